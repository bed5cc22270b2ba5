/*
 * Checks that the search index follows writes. Node and work content saves and deletes reach the
 * index once the queued background jobs have run, and a metadata save makes its node match a
 * metadata filter. A job already waiting in Hangfire storage is not queued again until it has run.
 * The tests share the TestHost fixture through an xUnit collection, so they don't run in parallel
 * with each other.
 */
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Metadata.Models.Query;
using Hangfire;
using Hangfire.AspNetCore;
using Hangfire.InMemory;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GALREVAN.IndexedFileService.Business.Tests;

[Collection(nameof(TestHost))]
public class BackgroundReindexTests : HostTest
{
    public BackgroundReindexTests(TestHost host) : base(host)
    {
    }

    [Fact]
    public async Task A_saved_node_is_found_once_its_job_ran_and_a_deleted_one_leaves_the_index()
    {
        var nodeService = Services.GetRequiredService<INodeService>();
        // The name carries Vietnamese diacritics while the query below has none, so the match
        // needs the search engine to fold them.
        var node = await nodeService.SaveAsync(_appId, new NodeEntity { Name = "Báo cáo năm" }, new RequestUser());
        // Indexing runs as a background job, so the search is checked only after the queued jobs
        // have finished.
        await TestHost.WaitForJobsAsync();

        var found = await nodeService.GetAllAsync(_appId, new NodeQueryModel { UseSearchEngine = true, FullTextSearch = "bao cao nam" });
        Assert.Equal(new[] { node.Id }, found.Content.Select(x => x.Id));

        await nodeService.DeleteAsync(_appId, node.Id, new RequestUser());
        await TestHost.WaitForJobsAsync();
        Assert.Null(await _host.GetDocumentAsync(node.Id));
    }

    [Fact]
    public async Task Saved_metadata_reindexes_its_node_for_the_metadata_filter()
    {
        // The node is saved through the repository and indexed by hand, so the index holds it
        // before any metadata exists and the first query must come back empty.
        var node = (await Services.GetRequiredService<INodeRepository>().SaveAsync(_appId, new[] { new NodeEntity { Name = "contract" } })).Single();
        await Services.GetRequiredService<INodeMngIndexer>().IndexNode(_appId, node);
        var query = new NodeQueryModel
        {
            UseSearchEngine = true,
            MetaDataQueries = new()
            {
                new MetadataFilterQuery { Filters = new() { new MetadataFilterObject { FieldName = "Status", Compare = new() { new MetadataCompareObject { FieldOperator = "EQ", FieldValues = "approved", DataType = "TEXT" } } } } }
            }
        };
        var nodeService = Services.GetRequiredService<INodeService>();
        Assert.Empty((await nodeService.GetAllAsync(_appId, query)).Content);

        await Services.GetRequiredService<IMetadataService>().SaveAsync(_appId,
            new MetadataEntity { NodeId = node.Id, FieldName = "Status", FieldValues = "approved" }, new RequestUser());

        // No job wait comes before this query, so the reindex caused by the metadata save has to
        // be visible by the time SaveAsync returns.
        Assert.Equal(new[] { node.Id }, (await nodeService.GetAllAsync(_appId, query)).Content.Select(x => x.Id));
    }

    [Fact]
    public async Task Saved_work_contents_are_indexed_and_deleted_ones_leave_the_index()
    {
        var service = Services.GetRequiredService<IWorkContentService>();
        var saved = await service.SaveAsync(_appId, new WorkContentEntity { Name = "draft review", FkNodeId = Guid.NewGuid() }, Guid.NewGuid());
        await TestHost.WaitForJobsAsync();
        // The work content's Name is expected in the document's title field.
        Assert.Equal("draft review", (string)(await _host.GetDocumentAsync(saved.Id))["title"]);

        await service.DeleteAsync(_appId, saved.Id, Guid.NewGuid());
        await TestHost.WaitForJobsAsync();
        Assert.Null(await _host.GetDocumentAsync(saved.Id));
    }

    [Fact]
    public async Task The_same_job_is_queued_once_until_it_has_run()
    {
        // A private in-memory storage keeps these jobs apart from the ones the shared host queues.
        using var storage = new InMemoryStorage();
        var client = new BackgroundJobClient(storage);
        var indexer = Services.GetRequiredService<INodeMngIndexer>();

        Assert.NotNull(client.Enqueue(() => indexer.IndexNodes(_appId)));
        // Null means the identical call, with the same method and the same application id, was
        // refused while the first is still pending; a different application id below is accepted
        // as a separate job.
        Assert.Null(client.Enqueue(() => indexer.IndexNodes(_appId)));
        Assert.NotNull(client.Enqueue(() => indexer.IndexNodes(Guid.NewGuid())));

        var options = new BackgroundJobServerOptions
        {
            Activator = new AspNetCoreJobActivator(Services.GetRequiredService<IServiceScopeFactory>()),
            SchedulePollingInterval = TimeSpan.FromMilliseconds(100)
        };
        using (new BackgroundJobServer(options, storage))
        {
            var monitoring = storage.GetMonitoringApi();
            // Polls every 50 ms and gives up after 200 rounds (about 10 s), stopping early once
            // both queued jobs have succeeded.
            for (var i = 0; i < 200 && monitoring.SucceededListCount() < 2; i++)
            {
                await Task.Delay(50);
            }
        }

        // Once the first job has run, the same call is accepted again.
        Assert.NotNull(client.Enqueue(() => indexer.IndexNodes(_appId)));
    }
}
