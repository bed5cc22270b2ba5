/*
 * Integration tests that store files and work contents through the repositories, index them with
 * INodeMngIndexer, and check what the search-backed services return. Saving has to come before
 * indexing because the indexer reads from the store. The work-content test compares search-engine
 * answers with database answers. The file tests cover IFileSearchService filters, paging and
 * lookup, then send FileEsQueryHepper's query parts straight to Elasticsearch through NEST. One
 * test builds a second host with an empty search URL to check the null answers.
 */
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Business.Helpers;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.ElasticSearch;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Enums;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Metadata.Models.Query;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Common;
using GALREVAN.SearchService.Entities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Nest;
using Xunit;

namespace GALREVAN.IndexedFileService.Business.Tests;

/// <summary>
/// Placing the class in the TestHost collection makes xUnit share one host fixture with the other
/// classes in that collection and run them one after another rather than in parallel.
/// </summary>
[Collection(nameof(TestHost))]
public class FileAndWorkContentSearchTests : HostTest
{
    public FileAndWorkContentSearchTests(TestHost host) : base(host)
    {
    }

    [Fact]
    public async Task Work_contents_are_searched_by_node_and_text_or_read_from_the_database()
    {
        // Two fresh node ids keep this test's rows apart from anything else in the shared store.
        Guid nodeA = Guid.NewGuid(), nodeB = Guid.NewGuid();
        // The test treats contents[2] as the item saved under nodeB, which the id assertion
        // further down depends on.
        var contents = (await Services.GetRequiredService<IWorkContentRepository>().SaveAsync(_appId, new[]
        {
            new WorkContentEntity { Name = "kiểm tra hồ sơ", FkNodeId = nodeA },
            new WorkContentEntity { Name = "phê duyệt", FkNodeId = nodeA },
            new WorkContentEntity { Name = "kiểm tra", FkNodeId = nodeB }
        })).ToList();
        await Services.GetRequiredService<INodeMngIndexer>().IndexWorkContents(_appId, contents);
        // This row is saved after indexing, so it exists only in the database; it should appear in
        // the database read and stay out of every search-engine result.
        await Services.GetRequiredService<IWorkContentRepository>().SaveAsync(_appId, new[] { new WorkContentEntity { Name = "not indexed", FkNodeId = nodeA } });
        var service = Services.GetRequiredService<IWorkContentService>();

        // Only the two nodeA rows indexed earlier should come back; the later "not indexed" row
        // must be missing.
        Assert.Equal(new[] { "kiểm tra hồ sơ", "phê duyệt" }, await NamesAsync(new WorkContentQueryModel { NodeId = nodeA, UseSearchEngine = true }));
        // ListNodeId is expected to narrow the results the same way a single NodeId does.
        Assert.Equal(new[] { "kiểm tra" }, await NamesAsync(new WorkContentQueryModel { ListNodeId = new() { nodeB }, UseSearchEngine = true }));
        // The unaccented "kiem tra" has to match the accented name, and with MinimumShouldMatch at
        // 100 only the name holding both words is expected, so "phê duyệt" drops out.
        Assert.Equal(new[] { "kiểm tra hồ sơ" }, await NamesAsync(new WorkContentQueryModel
        {
            NodeId = nodeA, FullTextSearch = "kiem tra", MinimumShouldMatch = 100, UseSearchEngine = true
        }));
        // ListIdObjectsAsync takes the same search path but yields id objects only.
        var ids = await service.ListIdObjectsAsync(_appId, new WorkContentQueryModel { NodeId = nodeB, UseSearchEngine = true });
        Assert.Equal(new[] { contents[2].Id }, ids.Select(x => x.Id));
        // Without UseSearchEngine the database answers, so the row saved after indexing now
        // appears between the other two in ordinal order.
        Assert.Equal(new[] { "kiểm tra hồ sơ", "not indexed", "phê duyệt" }, await NamesAsync(new WorkContentQueryModel { NodeId = nodeA }));

        async Task<IEnumerable<string>> NamesAsync(WorkContentQueryModel query)
        {
            // Names are sorted ordinally, so the assertions do not depend on the order in which
            // hits or rows come back.
            return (await service.GetAllAsync(_appId, query)).Content.Select(x => x.Name).OrderBy(x => x, StringComparer.Ordinal);
        }
    }

    [Fact]
    public async Task FileSearchService_filters_the_file_documents()
    {
        // report and contract are kept to supply the ParentId and Id used by later assertions.
        var (report, contract) = await IndexFilesAsync();
        var fileSearch = Services.GetRequiredService<IFileSearchService>();

        async Task<IEnumerable<string>> TitlesAsync(Action<FileSearchQueryModel> filter)
        {
            // Every call starts from a query that holds only the application id, so each lambda
            // tests one filter alone against the two indexed files.
            var query = new FileSearchQueryModel { ApplicationId = _appId };
            filter(query);
            return (await fileSearch.FilterAsync(query)).Content.Select(x => x.Title).OrderBy(x => x, StringComparer.Ordinal);
        }

        // An empty filter returns both files, which is the baseline for the narrower cases below.
        Assert.Equal(new[] { "Báo cáo quý.pdf", "Hợp đồng.docx" }, await TitlesAsync(_ => { }));
        Assert.Equal(new[] { "Hợp đồng.docx" }, await TitlesAsync(q => q.Name = "Hợp đồng"));
        // "bao cao" without diacritics is expected to match "Báo cáo quý.pdf".
        Assert.Equal(new[] { "Báo cáo quý.pdf" }, await TitlesAsync(q => q.FullTextSearch = "bao cao"));
        Assert.Equal(new[] { "Hợp đồng.docx" }, await TitlesAsync(q => q.Type = "Contract"));
        // The label is matched by its ObjectCode "urgent", which only the report carries.
        Assert.Equal(new[] { "Báo cáo quý.pdf" }, await TitlesAsync(q => q.Labels = new() { "urgent" }));
        // Property filters on a document property; only the contract's .docx name should give
        // FileExtension "docx".
        Assert.Equal(new[] { "Hợp đồng.docx" }, await TitlesAsync(q => q.Property = new() { ["FileExtension"] = "docx" }));
        Assert.Equal(new[] { "Báo cáo quý.pdf" }, await TitlesAsync(q => q.Metadata = new() { ["Year"] = "2024" }));
        // The LT comparison keeps the contract, whose Year is "2023", and drops the report's
        // "2024".
        Assert.Equal(new[] { "Hợp đồng.docx" }, await TitlesAsync(q => q.MetaDataQueries = new()
        {
            new MetadataFilterQuery { Filters = new() { new MetadataFilterObject { FieldName = "Year", Compare = new() { new MetadataCompareObject { FieldOperator = "LT", FieldValues = "2024" } } } } }
        }));
        // The range runs from 1 May to 10 June, so the report from 10 January is out; the test
        // expects the contract created at 10:00 UTC on 10 June to be included.
        Assert.Equal(new[] { "Hợp đồng.docx" }, await TitlesAsync(q => (q.DateFrom, q.DateTo) = (new DateTime(2024, 5, 1), new DateTime(2024, 6, 10))));
        // Each file got its own fresh ParentId, so filtering by the report's parent finds only the
        // report.
        Assert.Equal(new[] { "Báo cáo quý.pdf" }, await TitlesAsync(q => q.ParentId = report.ParentId));
        // Users matches the ACL objectId "u1", which only the report has.
        Assert.Equal(new[] { "Báo cáo quý.pdf" }, await TitlesAsync(q => q.Users = new() { "u1" }));

        var page = await fileSearch.FilterAsync(new FileSearchQueryModel { ApplicationId = _appId, PageSize = 1, CurrentPage = 2 });
        // With page size 1, page 2 holds one item, and TotalRecords still counts both files.
        Assert.Equal((2, 2, 1), (page.TotalRecords, page.CurrentPage, page.Content.Count()));
        Assert.Equal("Hợp đồng.docx", (await fileSearch.FindAsync(_appId, contract.Id)).Title);
    }

    [Fact]
    public async Task FileSearchService_answers_null_without_a_search_engine()
    {
        // A second host built with an empty search URL has no search engine to query.
        using var host = _host.BuildHost(new() { ["ElasticSearchSettings:Url"] = "" });
        var fileSearch = host.Services.GetRequiredService<IFileSearchService>();

        // Both calls are expected to return null rather than throw when no engine is configured.
        Assert.Null(await fileSearch.FilterAsync(new FileSearchQueryModel { ApplicationId = _appId }));
        Assert.Null(await fileSearch.FindAsync(_appId, Guid.NewGuid()));
    }

    [Fact]
    public async Task FileEsQueryHepper_queries_find_the_expected_files()
    {
        await IndexFilesAsync();
        // The helper is constructed directly around IEsQueryHelper, and the settings come from the
        // resolver keyed by the application id as a string.
        var helper = new FileEsQueryHepper(Services.GetRequiredService<IEsQueryHelper>());
        var settings = Services.GetRequiredService<IElasticSearchSettingResolver>().GetSetting(_appId.ToString());

        async Task<IEnumerable<string>> TitlesAsync(FileQueryModel query)
        {
            // The request targets the index name built from the same settings, and NEST's &
            // operator joins the file filter and the text query so that both must match.
            var request = new SearchRequest<SearchDocumentResponseModel>(ElasticUtils.BuildIndexName(settings))
            {
                Query = helper.BuildSimpleFileQuery(query, _appId) & helper.BuildTextSearchQuery(query),
                Sort = helper.BuildSimpleSorts(query.Sort)
            };
            // Titles stay in hit order without sorting, which lets the sort assertion check the
            // order the engine applied.
            return (await ElasticUtils.BuildClient(settings).SearchAsync<SearchDocumentResponseModel>(request)).Documents.Select(x => x.Title);
        }

        Assert.Equal(new[] { "Báo cáo quý.pdf" }, await TitlesAsync(new FileQueryModel { FileExtension = "pdf" }));
        Assert.Equal(new[] { "Hợp đồng.docx" }, await TitlesAsync(new FileQueryModel { FullTextSearch = "hop dong" }));
        // Types matches any listed value; "Other" fits neither file, so only the contract is
        // expected.
        Assert.Equal(new[] { "Hợp đồng.docx" }, await TitlesAsync(new FileQueryModel { Types = new() { "Contract", "Other" } }));
        // The leading "-" sorts CreatedOnDate in descending order, so the June contract comes
        // before the January report.
        Assert.Equal(new[] { "Hợp đồng.docx", "Báo cáo quý.pdf" }, await TitlesAsync(new FileQueryModel { Sort = "-CreatedOnDate" }));
    }

    /// <summary>
    /// Saves two files that differ in every field the filter tests use, then indexes all of the
    /// application's stored files, so each filter can single out one of them.
    /// </summary>
    private async Task<(FileEntity Report, FileEntity Contract)> IndexFilesAsync()
    {
        var report = new FileEntity
        {
            Name = "Báo cáo quý.pdf", Type = "Report", ParentId = Guid.NewGuid(),
            CreatedOnDate = new DateTime(2024, 1, 10, 0, 0, 0, DateTimeKind.Utc),
            FileMetadataObject = new FileMetadata { FileName = "Báo cáo quý.pdf", FileSize = 1000 },
            LabelsObjs = new() { new LabelObject { ObjectCode = "urgent", ObjectName = "Khẩn" } },
            ACLObject = new ACLObject { ACLItems = new() { new ACLItem { objectId = "u1", objectType = ObjectType.USER, accessType = AccessType.Editable } } },
            MetadataContentObj = new() { new MetaField { FieldName = "Year", FieldValues = "2024" } }
        };
        var contract = new FileEntity
        {
            Name = "Hợp đồng.docx", Type = "Contract", ParentId = Guid.NewGuid(),
            CreatedOnDate = new DateTime(2024, 6, 10, 10, 0, 0, DateTimeKind.Utc),
            FileMetadataObject = new FileMetadata { FileName = "Hợp đồng.docx", FileSize = 2000 },
            MetadataContentObj = new() { new MetaField { FieldName = "Year", FieldValues = "2023" } }
        };
        await Services.GetRequiredService<IFileRepository>().SaveAsync(_appId, new[] { report, contract });
        // IndexFiles takes only the application id, so it can index these files only after
        // SaveAsync has stored them.
        await Services.GetRequiredService<INodeMngIndexer>().IndexFiles(_appId);
        return (report, contract);
    }
}
