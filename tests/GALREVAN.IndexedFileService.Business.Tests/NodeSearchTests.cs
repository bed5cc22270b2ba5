/*
 * Integration tests of node search through INodeService with UseSearchEngine set, covering
 * full-text matching, parent, type and file filters, ACL filters, and metadata filter groups. They
 * also cover sorting and paging, the database fallback when the search URL is empty, related
 * roles, workflow status, DirectMappingIndexNodeService, and the visibility of edits.
 * SaveAndIndexAsync stores nodes and indexes them before each search, and SearchAsync forces the
 * search engine and returns names sorted ordinally. Node, Filter and Group build entities and
 * metadata filters compactly.
 */
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Business.Nodes;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Entities.Enums;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Enums;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Metadata.Models.Query;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace GALREVAN.IndexedFileService.Business.Tests;

[Collection(nameof(TestHost))]
public class NodeSearchTests : HostTest
{
    public NodeSearchTests(TestHost host) : base(host)
    {
    }

    [Fact]
    public async Task Full_text_search_matches_without_signs_and_by_word_prefix()
    {
        var nodes = await SaveAndIndexAsync(Node("Báo cáo tài chính"), Node("Báo giá"), Node("Hợp đồng mua bán"));

        // "bao" without diacritics matches both "Báo" names as a whole word.
        Assert.Equal(new[] { "Báo cáo tài chính", "Báo giá" }, await SearchAsync(new NodeQueryModel { FullTextSearch = "bao" }));
        // With MinimumShouldMatch at 100 both terms must match, and "c" acts as a prefix of "cáo",
        // so "Báo giá" drops out.
        Assert.Equal(new[] { "Báo cáo tài chính" }, await SearchAsync(new NodeQueryModel { FullTextSearch = "bao c", MinimumShouldMatch = 100 }));
        // The trailing "d" is expected to match "đồng" as a prefix, with the đ treated as a plain
        // d.
        Assert.Equal(new[] { "Hợp đồng mua bán" }, await SearchAsync(new NodeQueryModel { FullTextSearch = "hop d" }));
        var ids = await Services.GetRequiredService<INodeService>().ListIdObjectsAsync(_appId,
            new NodeQueryModel { UseSearchEngine = true, FullTextSearch = "gia" });
        // "gia" finds only "Báo giá", which is nodes[1], and each id object also carries the
        // application id.
        Assert.Equal(new[] { (nodes[1].Id, _appId) }, ids.Select(x => (x.Id, x.ApplicationId)));
    }

    [Fact]
    public async Task Search_filters_by_parent_file_nodes_type_and_leaves_out_deleted_nodes()
    {
        var root = Node("root");
        var folder = Node("folder", root.Id);
        folder.Type = "Contract";
        var fileNode = Node("file node", root.Id);
        fileNode.NodeTypeObj = NodeTypeEnum.File;
        var deleted = Node("deleted", root.Id);
        deleted.IsDeleted = true;
        // The grandchild sits under folder, not under root, so it appears only in the recursive
        // search.
        await SaveAndIndexAsync(root, folder, Node("grandchild", folder.Id));
        // The file node and the deleted node are saved separately and indexed one at a time
        // through IndexNode.
        await Services.GetRequiredService<INodeRepository>().SaveAsync(_appId, new[] { fileNode, deleted });
        var indexer = Services.GetRequiredService<INodeMngIndexer>();
        await indexer.IndexNode(_appId, fileNode);
        await indexer.IndexNode(_appId, deleted);
        // The deleted node still has a document with IsDeleted true, so it is the search itself
        // that has to leave it out.
        Assert.True((bool)(await _host.GetDocumentAsync(deleted.Id))["additionProperties"]["IsDeleted"]);

        // IncludeFile adds the file node, while the deleted node stays out of every result.
        Assert.Equal(new[] { "file node", "folder" }, await SearchAsync(new NodeQueryModel { ParentId = root.Id, IncludeFile = true }));
        Assert.Equal(new[] { "folder" }, await SearchAsync(new NodeQueryModel { ParentId = root.Id }));
        // GetRecursive reaches the grandchild under folder.
        Assert.Equal(new[] { "folder", "grandchild" }, await SearchAsync(new NodeQueryModel { ParentId = root.Id, GetRecursive = true }));
        Assert.Equal(new[] { "folder" }, await SearchAsync(new NodeQueryModel { Type = "Contract" }));
        // This query sets IncludeFile together with NodeTypeObj File.
        Assert.Equal(new[] { "file node" }, await SearchAsync(new NodeQueryModel { NodeTypeObj = NodeTypeEnum.File, IncludeFile = true }));
    }

    [Fact]
    public async Task Users_and_roles_keep_the_nodes_whose_ACL_names_them()
    {
        await SaveAndIndexAsync(Node("user1 editable", acl: ("u1", ObjectType.USER, AccessType.Editable)),
            Node("user2 manage", acl: ("u2", ObjectType.USER, AccessType.Manage)),
            Node("role1 manage", acl: ("r1", ObjectType.ROLE, AccessType.Manage)),
            Node("no acl"));

        // Users matches USER entries only, so the role entry and the node without an ACL stay out.
        Assert.Equal(new[] { "user1 editable" }, await SearchAsync(new NodeQueryModel { Users = new() { "u1" } }));
        Assert.Equal(new[] { "role1 manage" }, await SearchAsync(new NodeQueryModel { Roles = new() { "r1" } }));
        // IncludeEmptyACL also lets through the node that has no ACL.
        Assert.Equal(new[] { "no acl", "user1 editable" }, await SearchAsync(new NodeQueryModel { Users = new() { "u1" }, IncludeEmptyACL = true }));
        // IncludeEditableOnly keeps u1's Editable entry and drops u2, whose access is Manage.
        Assert.Equal(new[] { "user1 editable" }, await SearchAsync(new NodeQueryModel { Users = new() { "u1", "u2" }, IncludeEditableOnly = true }));
        // IncludeManageOnly keeps the Manage entries for u2 and r1 and drops u1's Editable entry.
        Assert.Equal(new[] { "role1 manage", "user2 manage" }, await SearchAsync(new NodeQueryModel
        {
            Users = new() { "u1", "u2" }, Roles = new() { "r1" }, IncludeManageOnly = true
        }));
    }

    [Fact]
    public async Task Metadata_filters_compare_and_combine_with_AND_and_OR()
    {
        await SaveAndIndexAsync(Node("march signed", metadata: ("signed", "2024-03-01")),
            Node("june draft", metadata: ("draft", "2024-06-01")),
            Node("september signed", metadata: ("signed", "2024-09-01")));
        var signed = Filter("Status", "EQ", "signed", "TEXT");
        // signed compares Status as text for equality, while fromMay compares SignedOn as a date
        // at or after 1 May 2024, which matches June and September.
        var fromMay = Filter("SignedOn", "GE", "2024-05-01", "DATE");

        Assert.Equal(new[] { "march signed", "september signed" }, await MetadataSearchAsync(Group("AND", null, signed)));
        Assert.Equal(new[] { "june draft", "september signed" }, await MetadataSearchAsync(Group("AND", null, fromMay)));
        // Within one group, LinkCombineOperators "AND" requires both filters, leaving only
        // "september signed".
        Assert.Equal(new[] { "september signed" }, await MetadataSearchAsync(Group("AND", null, signed, fromMay)));
        // With "OR" either filter is enough, so "march signed" gets in through Status and "june
        // draft" through the date.
        Assert.Equal(new[] { "june draft", "march signed", "september signed" }, await MetadataSearchAsync(Group("OR", null, signed, fromMay)));
        // The first group's CombineOperators "AND" joins it to the next group, so a node must be
        // signed and dated before May, which leaves only "march signed".
        Assert.Equal(new[] { "march signed" }, await MetadataSearchAsync(Group("AND", "AND", signed),
            Group("AND", null, Filter("SignedOn", "LT", "2024-05-01", "DATE"))));
        // With "OR" between the groups, signed and fromMay together cover all three nodes.
        Assert.Equal(new[] { "june draft", "march signed", "september signed" }, await MetadataSearchAsync(Group("AND", "OR", signed),
            Group("AND", null, fromMay)));
        // The test expects INCLUDE with "Sign" to match "signed", so the check is a contains match
        // that ignores the capital letter.
        Assert.Equal(new[] { "march signed", "september signed" }, await MetadataSearchAsync(Group("AND", null, Filter("Status", "INCLUDE", "Sign", "TEXT"))));

        Task<IEnumerable<string>> MetadataSearchAsync(params MetadataFilterQuery[] groups)
        {
            return SearchAsync(new NodeQueryModel { MetaDataQueries = groups.ToList() });
        }
    }

    [Fact]
    public async Task Search_results_are_sorted_and_paged()
    {
        // The five names are saved out of order, so the results can only be in order if the search
        // applied the sort.
        await SaveAndIndexAsync(Node("c"), Node("a"), Node("e"), Node("b"), Node("d"));
        var nodeService = Services.GetRequiredService<INodeService>();

        // Page 2 of size 2 sorted by Name holds c and d, and 5 records make 3 pages.
        var page = await nodeService.GetAllAsync(_appId, new NodeQueryModel { UseSearchEngine = true, Sort = "Name", PageSize = 2, CurrentPage = 2 });
        Assert.Equal(new[] { "c", "d" }, page.Content.Select(x => x.Name));
        Assert.Equal((5, 2, 3), (page.TotalRecords, page.CurrentPage, page.TotalPages));
        // "-Name" sorts descending, so the first page is e then d.
        page = await nodeService.GetAllAsync(_appId, new NodeQueryModel { UseSearchEngine = true, Sort = "-Name", PageSize = 2 });
        Assert.Equal(new[] { "e", "d" }, page.Content.Select(x => x.Name));
    }

    [Fact]
    public async Task Without_the_search_engine_edits_complete_and_the_database_answers()
    {
        await SaveAndIndexAsync(Node("indexed"));
        // This confirms the main host's index works before the engine is turned off.
        Assert.Equal(new[] { "indexed" }, await SearchAsync(new NodeQueryModel()));

        // A second host with an empty search URL has no engine; the node saves, the searchable
        // flag update and the metadata save still have to complete.
        using var host = _host.BuildHost(new() { ["ElasticSearchSettings:Url"] = "" });
        using var scope = host.Services.CreateScope();
        var nodeService = scope.ServiceProvider.GetRequiredService<INodeService>();
        var contract = await nodeService.SaveAsync(_appId, Node("Hợp đồng mua bán"), new RequestUser());
        var report = await nodeService.SaveAsync(_appId, Node("Báo cáo"), new RequestUser());
        // SaveIsSearchableAsync returns the number of nodes it updated, here both.
        Assert.Equal(2, await nodeService.SaveIsSearchableAsync(_appId, new List<Guid> { contract.Id, report.Id }, true, new RequestUser()));
        await scope.ServiceProvider.GetRequiredService<IMetadataService>().SaveAsync(_appId,
            new MetadataEntity { NodeId = report.Id, FieldName = "Status", FieldValues = "draft" }, new RequestUser());

        // UseSearchEngine is set but no engine is configured, so the database answers and the
        // accented text matches the stored name.
        var found = await nodeService.GetAllAsync(_appId, new NodeQueryModel { UseSearchEngine = true, FullTextSearch = "hợp đồng" });
        Assert.Equal(new[] { ("Hợp đồng mua bán", true) }, found.Content.Select(x => (x.Name, x.IsSearchable)));
        // The count of 3 is the node indexed earlier plus the two saved here.
        Assert.Equal(3, (await nodeService.ListIdObjectsAsync(_appId, new NodeQueryModel { UseSearchEngine = true })).Count());
        // Pending jobs are awaited here, before the host and scope from the using declarations are
        // disposed at the end of the method.
        await TestHost.WaitForJobsAsync();
    }

    [Fact]
    public async Task Search_filters_by_related_role_and_workflow_status()
    {
        var director = Node("director");
        director.RelatedRoleCodeObjects = new() { "accountant", "director" };
        director.MetadataObj = new() { new MetaField { FieldName = "WorkflowStatus", FieldValues = "open" } };
        var clerk = Node("clerk");
        clerk.RelatedRoleCodeObjects = new() { "clerk" };
        clerk.MetadataObj = new() { new MetaField { FieldName = "WorkflowStatus", FieldValues = "closed" } };
        await SaveAndIndexAsync(director, clerk);

        // RelatedRoles matches any code in RelatedRoleCodeObjects, so "director" finds the node
        // that also lists "accountant".
        Assert.Equal(new[] { "director" }, await SearchAsync(new NodeQueryModel { RelatedRoles = new() { "director" } }));
        // WorkflowStatus matches the node's "WorkflowStatus" metadata field.
        Assert.Equal(new[] { "clerk" }, await SearchAsync(new NodeQueryModel { WorkflowStatus = "closed" }));
    }

    [Fact]
    public async Task DirectMapping_builds_the_nodes_from_the_documents_alone()
    {
        // The parent is never saved; only its Id is used as the ParentId of the mapped node.
        var parent = Node("parent");
        var node = Node("mapped", parent.Id);
        node.IsPublish = true;
        node.Code = "C-1";
        node.CreatedOnDate = new DateTime(2024, 2, 3, 4, 5, 6, DateTimeKind.Utc);
        node.PublishStartDate = new DateTime(2024, 3, 1, 0, 0, 0, DateTimeKind.Utc);
        await SaveAndIndexAsync(node);
        // Removing the row after indexing means any result has to come from the document alone.
        await Services.GetRequiredService<FileManagementDbContext>().Nodes.Where(x => x.Id == node.Id).ExecuteDeleteAsync();

        var service = ActivatorUtilities.CreateInstance<DirectMappingIndexNodeService>(Services);
        var mapped = (await service.GetAllAsync(_appId, new NodeQueryModel { UseSearchEngine = true, ParentId = parent.Id })).Content.Single();

        Assert.Equal((node.Id, "mapped", "C-1", parent.Id, true, false), (mapped.Id, mapped.Name, mapped.Code, mapped.ParentId, mapped.IsPublish, mapped.IsDeleted));
        // Both dates are converted to UTC before comparing with the UTC values that were saved.
        Assert.Equal((node.CreatedOnDate, node.PublishStartDate), (mapped.CreatedOnDate.ToUniversalTime(), mapped.PublishStartDate?.ToUniversalTime()));
        // The regular service finds nothing for the same parent once the row is gone, unlike the
        // direct mapping.
        Assert.Empty(await SearchAsync(new NodeQueryModel { ParentId = parent.Id }));

        // A root node's document as a writer that keeps null properties stores it.
        var root = (await SaveAndIndexAsync(Node("root")))[0];
        // The stored document is rewritten with an explicit null ParentId and posted back to _bulk
        // under the same id, replacing the earlier one.
        var document = await _host.GetDocumentAsync(root.Id);
        document["additionProperties"]!["ParentId"] = null;
        (await _host.Http.PostAsync($"{_host.ElasticsearchUrl}/{TestHost.IndexName}/_bulk",
            new StringContent($"{{\"index\":{{\"_id\":\"{root.Id}\"}}}}\n{document.ToJsonString()}\n"))).EnsureSuccessStatusCode();
        mapped = (await service.GetAllAsync(_appId, new NodeQueryModel { UseSearchEngine = true, Id = root.Id })).Content.Single();
        // The mapping has to turn the explicit null into a null ParentId.
        Assert.Equal(("root", null), (mapped.Name, mapped.ParentId));
    }

    [Fact]
    public async Task Keyword_content_and_searchable_edits_are_visible_to_the_next_search()
    {
        // [0] is "plain", the first node saved; "other" stays untouched as a control.
        var node = (await SaveAndIndexAsync(Node("plain"), Node("other")))[0];
        var nodeService = Services.GetRequiredService<INodeService>();
        // Before any edit, no node matches IsSearchable true.
        Assert.Empty(await SearchAsync(new NodeQueryModel { IsSearchable = true }));

        // The keyword becomes searchable right after the save, with no separate indexing call.
        await nodeService.SaveKeywordsAsync(_appId, node.Id, "zebra", new RequestUser());
        Assert.Equal(new[] { "plain" }, await SearchAsync(new NodeQueryModel { FullTextSearch = "zebra" }));
        await nodeService.SaveContentAsync(_appId, node.Id, "xylophone music", new RequestUser());
        Assert.Equal(new[] { "plain" }, await SearchAsync(new NodeQueryModel { FullTextSearch = "xylophone" }));
        Assert.Equal(1, await nodeService.SaveIsSearchableAsync(_appId, new List<Guid> { node.Id }, true, new RequestUser()));
        Assert.Equal(new[] { "plain" }, await SearchAsync(new NodeQueryModel { IsSearchable = true }));
        // An unknown node id is expected to make SaveKeywordsAsync return null.
        Assert.Null(await nodeService.SaveKeywordsAsync(_appId, Guid.NewGuid(), "none", new RequestUser()));
    }

    private async Task<List<NodeEntity>> SaveAndIndexAsync(params NodeEntity[] nodes)
    {
        // The saved list keeps the order of the arguments, which callers rely on when they take
        // [0] or nodes[1].
        var saved = (await Services.GetRequiredService<INodeRepository>().SaveAsync(_appId, nodes)).ToList();
        await Services.GetRequiredService<INodeMngIndexer>().IndexNodes(_appId, saved);
        return saved;
    }

    private async Task<IEnumerable<string>> SearchAsync(NodeQueryModel query)
    {
        // This changes the caller's query object so that every search goes through the engine.
        query.UseSearchEngine = true;
        var page = await Services.GetRequiredService<INodeService>().GetAllAsync(_appId, query);
        return page.Content.Select(x => x.Name).OrderBy(x => x, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Builds a node with a fresh Id so it can be named as a parent before saving; acl adds one ACL
    /// entry, and metadata adds Status and SignedOn fields for the filter tests.
    /// </summary>
    private static NodeEntity Node(string name, Guid? parentId = null, (string Id, string Type, string Access)? acl = null,
        (string Status, string SignedOn)? metadata = null)
    {
        return new NodeEntity
        {
            Id = Guid.NewGuid(),
            Name = name,
            ParentId = parentId,
            ACLObject = acl == null ? null : new ACLObject
            {
                ACLItems = new() { new ACLItem { objectId = acl.Value.Id, objectType = acl.Value.Type, accessType = acl.Value.Access } }
            },
            MetadataObj = metadata == null ? null : new List<MetaField>
            {
                new() { FieldName = "Status", FieldValues = metadata.Value.Status },
                new() { FieldName = "SignedOn", FieldValues = metadata.Value.SignedOn }
            }
        };
    }

    /// <summary>
    /// Builds a filter with one field and one comparison; dataType decides whether the value is
    /// compared as text or as a date.
    /// </summary>
    private static MetadataFilterObject Filter(string field, string fieldOperator, string value, string dataType)
    {
        return new MetadataFilterObject
        {
            FieldName = field,
            Compare = new() { new MetadataCompareObject { FieldOperator = fieldOperator, FieldValues = value, DataType = dataType } }
        };
    }

    /// <summary>
    /// link fills LinkCombineOperators, which joins the filters inside the group, and combine fills
    /// CombineOperators, which joins this group to the next one.
    /// </summary>
    private static MetadataFilterQuery Group(string link, string combine, params MetadataFilterObject[] filters)
    {
        return new MetadataFilterQuery { LinkCombineOperators = link, CombineOperators = combine, Filters = filters.ToList() };
    }
}
