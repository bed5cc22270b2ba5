/*
 * Exercises the data layer behind the node, work content and metadata services on the database
 * path, without the search engine. It covers repository filtering by parent, file flag, deletion
 * and application; paging with sorting; the text and column filters; the ordered interceptor chain
 * around node saves and deletes; soft deletion; and the replacement of a metadata field inside its
 * node. Tests that need extra interceptors build a separate host so their registrations stay out
 * of the shared Services.
 */
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Business.Interceptors;
using GALREVAN.FileManagementService.Business.Nodes.Interceptors;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Entities.Enums;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace GALREVAN.IndexedFileService.Business.Tests;

[Collection(nameof(TestHost))]
public class DataLayerTests : HostTest
{
    public DataLayerTests(TestHost host) : base(host)
    {
    }

    [Fact]
    public async Task NodeRepository_filters_by_parent_file_and_deletion_and_pages_sorted()
    {
        var repository = Services.GetRequiredService<INodeRepository>();
        var root = Node("Root");
        var folder = Node("B-folder", root.Id);
        var file = Node("A-file", root.Id, NodeTypeEnum.File);
        var child = Node("C", folder.Id);
        var deleted = Node("D", root.Id);
        deleted.IsDeleted = true;
        await repository.SaveAsync(_appId, new[] { root, folder, file, child, deleted });
        // A node under the same parent but in another application must not show up in any of the
        // queries below.
        await repository.SaveAsync(Guid.NewGuid(), new[] { Node("Other application", root.Id) });

        Assert.Equal(new[] { "A-file", "B-folder" }, await NamesAsync(new NodeQueryModel { ParentId = root.Id, IncludeFile = true }));
        // Without IncludeFile the file drops out, and the deleted node D is absent from all of
        // these lists.
        Assert.Equal(new[] { "B-folder" }, await NamesAsync(new NodeQueryModel { ParentId = root.Id }));
        // GetRecursive reaches the grandchild C under B-folder.
        Assert.Equal(new[] { "A-file", "B-folder", "C" }, await NamesAsync(new NodeQueryModel { ParentId = root.Id, GetRecursive = true, IncludeFile = true }));

        // The trailing true lets deleted rows through, so D appears here.
        var withDeleted = await repository.ListAllAsync(_appId, new NodeQueryModel { ParentId = root.Id, IncludeFile = true, Sort = "Name" }, true);
        Assert.Equal(new[] { "A-file", "B-folder", "D" }, withDeleted.Select(x => x.Name));
        Assert.Equal(3, await repository.GetCountAsync(_appId, new NodeQueryModel { ParentId = root.Id, IncludeFile = true }));
        // FindAsync hides a soft-deleted node unless its flag is true.
        Assert.Null(await repository.FindAsync(_appId, deleted.Id));
        Assert.True((await repository.FindAsync(_appId, deleted.Id, true)).IsDeleted);

        // Four live nodes in this application, ordered by descending name as Root, C, B-folder,
        // A-file, with three per page leave only A-file on page 2, and TotalPages is ceil(4 / 3) =
        // 2. D and the other application's node are not counted.
        var page = await repository.GetAllAsync(_appId, new NodeQueryModel { IncludeFile = true, Sort = "-Name", PageSize = 3, CurrentPage = 2 });
        Assert.Equal(new[] { "A-file" }, page.Content.Select(x => x.Name));
        Assert.Equal((4, 2, 2), (page.TotalRecords, page.TotalPages, page.CurrentPage));

        async Task<IEnumerable<string>> NamesAsync(NodeQueryModel query)
        {
            // Sorting by Name keeps the expected order stable.
            query.Sort = "Name";
            return (await repository.GetAllAsync(_appId, query)).Content.Select(x => x.Name);
        }
    }

    [Fact]
    public async Task The_database_path_filters_the_text_and_the_plain_columns()
    {
        var owner = Guid.NewGuid();
        var contract = Node("Hợp đồng mua bán");
        (contract.Type, contract.OwnerId, contract.IsPublish) = ("Contract", owner, true);
        contract.CreatedOnDate = new DateTime(2024, 4, 10, 10, 0, 0, DateTimeKind.Utc);
        var lease = Node("Thuê nhà", type: NodeTypeEnum.File);
        (lease.Code, lease.Type, lease.IsSearchable) = ("HỢP ĐỒNG-02", "Lease", true);
        lease.CreatedOnDate = new DateTime(2024, 5, 1, 0, 0, 0, DateTimeKind.Utc);
        var report = Node("Báo cáo quý");
        (report.Keywords, report.Type) = ("tài chính", "Report");
        report.CreatedOnDate = new DateTime(2024, 6, 1, 0, 0, 0, DateTimeKind.Utc);
        await Services.GetRequiredService<INodeRepository>().SaveAsync(_appId, new[] { contract, lease, report });
        var nodeService = Services.GetRequiredService<INodeService>();

        // FullTextSearch matches the contract by its Name and the lease by its upper-case Code, so
        // the match ignores case and spans both columns.
        Assert.Equal(new[] { "Hợp đồng mua bán", "Thuê nhà" }, await NamesAsync(new NodeQueryModel { FullTextSearch = "hợp đồng" }));
        // The Name filter finds the report through its Keywords, again regardless of case.
        Assert.Equal(new[] { "Báo cáo quý" }, await NamesAsync(new NodeQueryModel { Name = "TÀI CHÍNH" }));
        // Types matches any listed value, and the lease, typed Lease, is left out.
        Assert.Equal(new[] { "Báo cáo quý", "Hợp đồng mua bán" }, await NamesAsync(new NodeQueryModel { Types = new() { "Contract", "Report" } }));
        // NodeTypeObj Folder leaves out the lease, the only File.
        Assert.Equal(new[] { "Báo cáo quý", "Hợp đồng mua bán" }, await NamesAsync(new NodeQueryModel { NodeTypeObj = NodeTypeEnum.Folder }));
        Assert.Equal(new[] { "Thuê nhà" }, await NamesAsync(new NodeQueryModel { Type = "Lease", NodeTypeObj = NodeTypeEnum.File, IsSearchable = true }));
        // Both conditions must hold, and only the contract has this owner and IsPublish set.
        Assert.Equal(new[] { "Hợp đồng mua bán" }, await NamesAsync(new NodeQueryModel { OwnerId = owner, IsPublish = true }));
        // The contract falls inside the range, and the lease, created exactly at the upper bound,
        // is still returned, so the end bound is inclusive; the report was created after the range
        // ends.
        Assert.Equal(new[] { "Hợp đồng mua bán", "Thuê nhà" }, await NamesAsync(new NodeQueryModel
        {
            CreatedOnDateFrom = new DateTime(2024, 4, 10), CreatedOnDateTo = new DateTime(2024, 5, 1)
        }));

        await Services.GetRequiredService<IWorkContentRepository>().SaveAsync(_appId, new[]
        {
            new WorkContentEntity { Name = "Thẩm định hồ sơ" }, new WorkContentEntity { Name = "Phê duyệt" }
        });
        // The work content search also runs on the database path and matches the lower-case phrase
        // with diacritics in the name.
        var contents = await Services.GetRequiredService<IWorkContentService>().GetAllAsync(_appId, new WorkContentQueryModel { FullTextSearch = "thẩm định" });
        Assert.Equal(new[] { "Thẩm định hồ sơ" }, contents.Content.Select(x => x.Name));

        async Task<IEnumerable<string>> NamesAsync(NodeQueryModel query)
        {
            (query.IncludeFile, query.Sort) = (true, "Name");
            return (await nodeService.GetAllAsync(_appId, query)).Content.Select(x => x.Name);
        }
    }

    [Fact]
    public async Task NodeService_runs_the_interceptors_in_order_and_deletes_softly()
    {
        var recorder = new List<string>();
        // A separate host carries the recording interceptors so the shared Services stay free of
        // them.
        using var host = _host.BuildHost(new(), services =>
        {
            // The after-saved interceptors are registered with order 2 first, yet the record lists
            // order 1 first, so they run by Order and not by registration.
            services.AddScoped<INodeAfterSavedInterceptor>(_ => new RecordingInterceptor(recorder, "after-saved-2", 2));
            services.AddScoped<INodeAfterSavedInterceptor>(_ => new RecordingInterceptor(recorder, "after-saved-1", 1));
            services.AddScoped<INodeBeforeSavedInterceptor>(_ => new RecordingInterceptor(recorder, "before-saved", 5));
            services.AddScoped<INodeBeforeDeletedInterceptor>(_ => new RecordingInterceptor(recorder, "before-deleted", 0));
            services.AddScoped<INodeAfterDeletedInterceptor>(_ => new RecordingInterceptor(recorder, "after-deleted", 0));
        });
        using var scope = host.Services.CreateScope();
        var nodeService = scope.ServiceProvider.GetRequiredService<INodeService>();

        var node = await nodeService.SaveAsync(_appId, new NodeEntity { Name = "first" }, new RequestUser());
        // Passing the saved Id makes this an update, so the interceptors see the old name first
        // and the new one second; on the first save the old entity is null and shows as -.
        await nodeService.SaveAsync(_appId, new NodeEntity { Id = node.Id, Name = "second" }, new RequestUser());
        Assert.Equal(new[]
        {
            "before-saved:-:first", "after-saved-1:-:first", "after-saved-2:-:first",
            "before-saved:first:second", "after-saved-1:first:second", "after-saved-2:first:second"
        }, recorder);

        recorder.Clear();
        await nodeService.DeleteAsync(_appId, node.Id, new RequestUser());
        // Both delete interceptors receive the node with its last saved name, with before-deleted
        // ahead of after-deleted.
        Assert.Equal(new[] { "before-deleted:second", "after-deleted:second" }, recorder);
        var repository = scope.ServiceProvider.GetRequiredService<INodeRepository>();
        // The delete is soft: the row stays, flagged IsDeleted, and only the lookup with the true
        // flag returns it.
        Assert.Null(await repository.FindAsync(_appId, node.Id));
        Assert.True((await repository.FindAsync(_appId, node.Id, true)).IsDeleted);
        // Waits for the jobs queued by the saves and the delete to finish before the test ends.
        await TestHost.WaitForJobsAsync();
    }

    [Fact]
    public async Task WorkContentService_saves_lists_by_node_and_deletes()
    {
        var service = Services.GetRequiredService<IWorkContentService>();
        var nodeId = Guid.NewGuid();
        var actorId = Guid.NewGuid();
        var saved = (await service.SaveAsync(_appId, new[]
        {
            new WorkContentEntity { Name = "task 1", FkNodeId = nodeId },
            new WorkContentEntity { Name = "task 2", FkNodeId = nodeId },
            new WorkContentEntity { Name = "elsewhere", FkNodeId = Guid.NewGuid() }
        }, actorId)).ToList();
        // The batch save stamps the actor passed in as the creator of every entity.
        Assert.All(saved, x => Assert.Equal(actorId, x.CreatedByUserId));

        // Only the two contents linked to nodeId match, because the third has its own node.
        var page = await service.GetAllAsync(_appId, new WorkContentQueryModel { NodeId = nodeId, Sort = "Name" });
        Assert.Equal(new[] { "task 1", "task 2" }, page.Content.Select(x => x.Name));

        await service.DeleteAsync(_appId, saved[0].Id, actorId);
        // After the first content is deleted, listing ids by node returns only the second.
        var ids = await service.ListIdObjectsAsync(_appId, new WorkContentQueryModel { ListNodeId = new List<Guid> { nodeId } });
        Assert.Equal(new[] { saved[1].Id }, ids.Select(x => x.Id));
        await TestHost.WaitForJobsAsync();
    }

    [Fact]
    public async Task MetadataService_stores_the_field_in_the_node_and_calls_the_interceptors()
    {
        var recorder = new List<string>();
        using var host = _host.BuildHost(new(), services =>
            services.AddScoped<IMetadataAfterSavedInterceptor>(_ => new RecordingInterceptor(recorder, "metadata", 0)));
        using var scope = host.Services.CreateScope();
        var repository = scope.ServiceProvider.GetRequiredService<INodeRepository>();
        var node = (await repository.SaveAsync(_appId, new[] { Node("contract") })).Single();

        var service = scope.ServiceProvider.GetRequiredService<IMetadataService>();
        await service.SaveAsync(_appId, new MetadataEntity { NodeId = node.Id, FieldName = "Status", FieldValues = "draft" }, new RequestUser());
        await service.SaveAsync(_appId, new MetadataEntity { NodeId = node.Id, FieldName = "Status", FieldValues = "signed" }, new RequestUser());

        // Two saves of the same field leave one entry holding the later value, so a save replaces
        // a field of the same name instead of appending.
        var field = Assert.Single((await repository.FindAsync(_appId, node.Id)).MetadataObj);
        Assert.Equal(("Status", "signed"), (field.FieldName, field.FieldValues));
        // Each save produces two records: the saved field and value, then the id of the changed
        // node.
        Assert.Equal(new[] { "metadata:Status=draft", $"metadata:{node.Id}", "metadata:Status=signed", $"metadata:{node.Id}" }, recorder);
    }

    private static NodeEntity Node(string name, Guid? parentId = null, NodeTypeEnum type = NodeTypeEnum.Folder)
    {
        // The Id is set here rather than by the repository, so children can point at a parent
        // before anything is saved; nodes default to folders.
        return new NodeEntity { Id = Guid.NewGuid(), Name = name, ParentId = parentId, NodeTypeObj = type };
    }

    /// <summary>
    /// One class serves all five interceptor interfaces. Each Intercept overload appends a line
    /// naming this instance and the entity it saw to the shared list, and Order feeds the ordering
    /// the save test checks.
    /// </summary>
    private class RecordingInterceptor : INodeBeforeSavedInterceptor, INodeAfterSavedInterceptor,
        INodeBeforeDeletedInterceptor, INodeAfterDeletedInterceptor, IMetadataAfterSavedInterceptor
    {
        private readonly List<string> _recorder;
        private readonly string _name;

        public RecordingInterceptor(List<string> recorder, string name, int order)
        {
            _recorder = recorder;
            _name = name;
            Order = order;
        }

        public int Order { get; set; }

        public Task Intercept(Guid applicationId, NodeEntity oldNodeEntity, NodeEntity updatedNodeEntity, RequestUser actor)
        {
            // A null old entity, as on a first save, is written as -.
            _recorder.Add($"{_name}:{oldNodeEntity?.Name ?? "-"}:{updatedNodeEntity.Name}");
            return Task.CompletedTask;
        }

        public Task Intercept(Guid applicationId, NodeEntity node, RequestUser actor)
        {
            _recorder.Add($"{_name}:{node.Name}");
            return Task.CompletedTask;
        }

        public Task Intercept(Guid applicationId, MetadataEntity updatedMetadataEntity, RequestUser actor)
        {
            _recorder.Add($"{_name}:{updatedMetadataEntity.FieldName}={updatedMetadataEntity.FieldValues}");
            return Task.CompletedTask;
        }

        public Task Intercept(Guid applicationId, IEnumerable<Guid> changedNodeIds, RequestUser actor)
        {
            _recorder.Add($"{_name}:{string.Join(",", changedNodeIds)}");
            return Task.CompletedTask;
        }
    }
}
