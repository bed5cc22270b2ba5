/*
 * Integration tests for the indexing side: every registered service must resolve, and a full
 * reindex through ISearchIndexer must write folders and file-node files as documents. Nodes can be
 * indexed and deleted one at a time, and the stored row wins over a passed entity. Paragraphs and
 * work contents have to land with their parent ids, and a missing index has to be created with its
 * mappings. Documents are read back raw through the host's HTTP client and GetDocumentAsync, which
 * the tests expect to return null when an id has no document.
 */
using System.Text.Json.Nodes;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Entities.Enums;
using GALREVAN.IndexedFileService.Business;
using GALREVAN.SearchService.Business;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace GALREVAN.IndexedFileService.Business.Tests;

[Collection(nameof(TestHost))]
public class IndexingTests : HostTest
{
    public IndexingTests(TestHost host) : base(host)
    {
    }

    [Fact]
    public void Every_registered_service_resolves_from_a_scope()
    {
        // Open generic registrations are skipped because GetRequiredService cannot build a type
        // definition that has no type arguments.
        foreach (var descriptor in _host.Registered.Where(x => !x.ServiceType.IsGenericTypeDefinition))
        {
            Assert.NotNull(Services.GetRequiredService(descriptor.ServiceType));
        }
    }

    [Fact]
    public async Task Full_reindex_indexes_folders_as_nodes_and_file_nodes_as_their_files()
    {
        var root = new NodeEntity { Id = Guid.NewGuid(), Name = "Hồ sơ" };
        // One root plus 104 folders, together with the one file document, gives the 106 hits
        // counted after the reindex.
        var folders = Enumerable.Range(1, 104).Select(i => new NodeEntity { Name = "folder " + i, ParentId = root.Id }).ToList();
        var file = new FileEntity
        {
            Id = Guid.NewGuid(), Name = "Hợp đồng.pdf", FileContent = "Nội dung",
            FileMetadataObject = new FileMetadata { FileName = "Hợp đồng.pdf", FileSize = 2048 }
        };
        // The file node points to the file through RelatedFileId; the reindex is expected to index
        // the file under file.Id and write no document for the node itself.
        var fileNode = new NodeEntity { Name = "Hợp đồng.pdf", ParentId = root.Id, NodeTypeObj = NodeTypeEnum.File, RelatedFileId = file.Id };
        // This file has no node pointing to it, so the full reindex leaves it out until IndexFiles
        // runs.
        var looseFile = new FileEntity { Id = Guid.NewGuid(), Name = "loose.txt" };
        await Services.GetRequiredService<INodeRepository>().SaveAsync(_appId, folders.Prepend(root).Append(fileNode));
        await Services.GetRequiredService<IFileRepository>().SaveAsync(_appId, new[] { file, looseFile });

        await Services.GetRequiredService<ISearchIndexer>().Index(_appId.ToString());

        // The term query on applicationId.keyword counts only this application's documents: root,
        // 104 folders and one file make 106.
        var search = await _host.Http.PostAsync($"{_host.ElasticsearchUrl}/{TestHost.IndexName}/_search", new StringContent(
            $"{{\"query\":{{\"term\":{{\"applicationId.keyword\":\"{_appId}\"}}}}}}", System.Text.Encoding.UTF8, "application/json"));
        Assert.Equal(106, (int)JsonNode.Parse(await search.Content.ReadAsStringAsync())["hits"]["total"]["value"]);

        var folder = await _host.GetDocumentAsync(folders.Last().Id);
        Assert.Equal(("NodeEntity", "folder 104", "NodeEntity"), ((string)folder["originalType"], (string)folder["title"], (string)folder["objectType"]));
        Assert.Equal(root.Id.ToString(), (string)folder["parentIds"][0]);
        Assert.Equal(("Folder", false, "Folder"), ((string)folder["additionProperties"]["NodeTypeObj"],
            (bool)folder["additionProperties"]["IsDeleted"], (string)folder["additionProperties"]["Type"]));
        // searchKeyword holds the unaccented name followed by the original, "Ho so Hồ sơ".
        Assert.Equal("Ho so Hồ sơ", (string)(await _host.GetDocumentAsync(root.Id))["searchKeyword"]);
        var fileDocument = await _host.GetDocumentAsync(file.Id);
        // The file content is stored without diacritics, so "Nội dung" becomes "Noi dung".
        Assert.Equal(("FileEntity", "Hợp đồng.pdf", "Noi dung"), ((string)fileDocument["originalType"], (string)fileDocument["title"], (string)fileDocument["content"]));
        // In additionProperties the file size is the string "2048", and the extension and content
        // type are expected to follow the ".pdf" name.
        Assert.Equal(("Hợp đồng.pdf", "pdf", "2048", "application/pdf"), ((string)fileDocument["additionProperties"]["FileName"],
            (string)fileDocument["additionProperties"]["FileExtension"], (string)fileDocument["additionProperties"]["FileSize"],
            (string)fileDocument["additionProperties"]["ContentType"]));
        Assert.Null(await _host.GetDocumentAsync(fileNode.Id));
        Assert.Null(await _host.GetDocumentAsync(looseFile.Id));

        // IndexFiles covers every stored file of the application, including the one that no node
        // points to.
        await Services.GetRequiredService<INodeMngIndexer>().IndexFiles(_appId);
        Assert.Equal("loose.txt", (string)(await _host.GetDocumentAsync(looseFile.Id))["title"]);

        await _host.Http.DeleteAsync($"{_host.ElasticsearchUrl}/{TestHost.IndexName}/_doc/{folders.Last().Id}");
        await _host.Http.DeleteAsync($"{_host.ElasticsearchUrl}/{TestHost.IndexName}/_doc/{file.Id}");
        // After the two documents are deleted, FileMngIndexer (created through ActivatorUtilities
        // instead of resolved) rebuilds them, and the deep-equality checks require the results to
        // match the ISearchIndexer documents exactly.
        await ActivatorUtilities.CreateInstance<FileMngIndexer>(Services).IndexNodes(_appId);
        Assert.True(JsonNode.DeepEquals(folder, await _host.GetDocumentAsync(folders.Last().Id)));
        Assert.True(JsonNode.DeepEquals(fileDocument, await _host.GetDocumentAsync(file.Id)));
    }

    [Fact]
    public async Task One_node_is_indexed_by_id_entity_or_ids_and_deleted_from_the_index()
    {
        var nodes = (await Services.GetRequiredService<INodeRepository>()
            .SaveAsync(_appId, new[] { new NodeEntity { Name = "one" }, new NodeEntity { Name = "two" }, new NodeEntity { Name = "three" } })).ToList();
        var indexer = Services.GetRequiredService<INodeMngIndexer>();

        // Three entry points are checked: by id, by entity, and by a list of ids.
        await indexer.IndexNode(_appId, nodes[0].Id);
        await indexer.IndexNode(_appId, nodes[1]);
        await indexer.IndexNodes(_appId, new[] { nodes[2].Id });
        Assert.Equal(new[] { "one", "two", "three" }, await TitlesAsync(nodes));

        await indexer.DeleteIndexedNode(_appId, nodes[0]);
        await indexer.DeleteIndexedObject(_appId, nodes[1]);
        // Deleting through either method removes the document, so TitlesAsync gives null for the
        // first two nodes.
        Assert.Equal(new[] { null, null, "three" }, await TitlesAsync(nodes));
    }

    [Fact]
    public async Task The_converter_reloads_the_item_and_keeps_the_given_one_when_none_is_stored()
    {
        var stored = (await Services.GetRequiredService<INodeRepository>()
            .SaveAsync(_appId, new[] { new NodeEntity { Name = "stored name" } })).Single();
        var notStored = new NodeEntity { Id = Guid.NewGuid(), ApplicationId = _appId, Name = "only given" };
        var indexer = Services.GetRequiredService<INodeMngIndexer>();

        // The stored row's "stored name" is expected in place of the "stale name" on the entity
        // passed in, which shows the indexer reloads by id.
        await indexer.IndexNode(_appId, new NodeEntity { Id = stored.Id, ApplicationId = _appId, Name = "stale name" });
        // This entity has no stored row, so it is indexed exactly as given.
        await indexer.IndexNode(_appId, notStored);

        Assert.Equal(new[] { "stored name", "only given" }, await TitlesAsync(new[] { stored, notStored }));
    }

    [Fact]
    public async Task Node_paragraphs_are_indexed_under_their_node()
    {
        var nodeId = Guid.NewGuid();
        var paragraph = new NodeContentEntity { Id = Guid.NewGuid(), ApplicationId = _appId, NodeId = nodeId, ParagraphContent = "first paragraph" };
        var dbContext = Services.GetRequiredService<FileManagementDbContext>();
        // The paragraph is written straight through the DbContext because no repository is used
        // for it here.
        dbContext.Add(paragraph);
        await dbContext.SaveChangesAsync();

        await Services.GetRequiredService<INodeContentIndexer>().IndexNodeContents(_appId);

        var document = await _host.GetDocumentAsync(paragraph.Id);
        // The paragraph's document has objectType "node-paragraph" and carries its node id as the
        // first parentIds entry.
        Assert.Equal(("node-paragraph", nodeId.ToString(), "first paragraph", "NodeContentEntity"), ((string)document["objectType"],
            (string)document["parentIds"][0], (string)document["content"], (string)document["originalType"]));
    }

    [Fact]
    public async Task Work_contents_carry_their_node_id()
    {
        var nodeId = Guid.NewGuid();
        var contents = await Services.GetRequiredService<IWorkContentRepository>()
            .SaveAsync(_appId, new[] { new WorkContentEntity { Name = "review", FkNodeId = nodeId } });

        await Services.GetRequiredService<INodeMngIndexer>().IndexWorkContents(_appId, contents);

        var document = await _host.GetDocumentAsync(contents.Single().Id);
        // FkNodeId is written to additionProperties as a string form of the Guid.
        Assert.Equal(("review", nodeId.ToString()), ((string)document["title"], (string)document["additionProperties"]["FkNodeId"]));
    }

    [Fact]
    public async Task ESSearchServiceEx_creates_the_mapped_index_when_it_is_missing()
    {
        // A fresh index name means the index cannot exist yet, which the 404 check confirms before
        // anything is indexed.
        var indexName = "mapped-" + Guid.NewGuid().ToString("N");
        using var host = _host.BuildHost(new() { ["ElasticSearchSettings:IndexName"] = indexName });
        using var scope = host.Services.CreateScope();
        Assert.Equal(404, (int)(await _host.Http.GetAsync($"{_host.ElasticsearchUrl}/{indexName}")).StatusCode);

        // The first IndexNode against the missing index is expected to create it along with its
        // mappings.
        await scope.ServiceProvider.GetRequiredService<INodeMngIndexer>().IndexNode(_appId, new NodeEntity { Id = Guid.NewGuid(), Name = "first" });

        var index = JsonNode.Parse(await _host.Http.GetStringAsync($"{_host.ElasticsearchUrl}/{indexName}"));
        var properties = index[indexName]["mappings"]["properties"];
        // title is mapped as text with a keyword subfield.
        Assert.Equal(("text", "keyword"), ((string)properties["title"]["type"], (string)properties["title"]["fields"]["keyword"]["type"]));
        Assert.NotNull(properties["parentIds"]);
    }

    private async Task<IEnumerable<string>> TitlesAsync(IEnumerable<NodeEntity> nodes)
    {
        var titles = new List<string>();
        foreach (var node in nodes)
        {
            // The null-conditional turns a missing document into a null title, so the list keeps
            // one entry per node, in order.
            titles.Add((string)(await _host.GetDocumentAsync(node.Id))?["title"]);
        }

        return titles;
    }
}
