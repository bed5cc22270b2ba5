/*
 * Copies node, file and work-content records from repositories into search indexes, either one
 * item at a time or page by page. The many public overloads build or adjust a query model and pass
 * it to a few core routines. Paged node indexing counts the matching nodes and walks the pages
 * from a start page. Each page of nodes is split so that ordinary nodes go to the node search
 * service, while file-type nodes are resolved to file records and go to the file search service.
 * File indexing instead walks the file repository using the page count returned with the first
 * page, and work contents go straight to their own search service.
 */
using Microsoft.Extensions.Logging;
using GALREVAN.Framework.Common;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Entities.Enums;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Hangfire;
using GALREVAN.SearchService.Business;

namespace GALREVAN.FileManagementService.Business;

/// <summary>
/// Holds only the injected collaborators and no mutable state, so each call reads fresh data from a
/// repository and writes it to a search service.
/// </summary>
public class NodeMngIndexer : INodeMngIndexer
{
    private readonly ISearchObjectService<NodeEntity> _nodeSearchService;
    private readonly ISearchObjectService<FileEntity> _fileSearchService;
    private readonly ISearchObjectService<WorkContentEntity> _workContentSearchService;

    private readonly INodeRepository _nodeRepository;
    private readonly IFileRepository _fileRepository;
    private readonly IWorkContentRepository _workContentRepository;
    private readonly ILogger<NodeMngIndexer> _logger;

    public NodeMngIndexer(ISearchObjectService<NodeEntity> folderSearchService,
        ISearchObjectService<FileEntity> fileSearchService,
        ISearchObjectService<WorkContentEntity> workContentSearchService,
        INodeRepository folderRepository,
        IFileRepository fileRepository,
        IWorkContentRepository workContentRepository,
        ILogger<NodeMngIndexer> logger)
    {
        // The folder-named constructor parameters fill the node fields; assignment order has no
        // effect.
        _nodeSearchService = folderSearchService;
        _fileSearchService = fileSearchService;
        _nodeRepository = folderRepository;
        _fileRepository = fileRepository;
        _workContentSearchService = workContentSearchService;
        _logger = logger;
        _workContentRepository = workContentRepository;
    }

    [DisableMultipleQueuedItemsFilter]
    public virtual async Task IndexNodes(Guid applicationId)
    {
        // Starting at page 1 makes this a full reindex of every node that matches the default
        // query.
        await IndexNodes(applicationId, 1);
    }

    [DisableMultipleQueuedItemsFilter]
    public virtual Task IndexNodes(Guid applicationId, int startPage)
    {
        // The loop in the next overload overwrites CurrentPage. The recursive and include-file
        // flags are used for both the count and the page listing, so the page total and the pages
        // actually read come from the same filter.
        NodeQueryModel queryModel = new NodeQueryModel
        {
            CurrentPage = 1,
            GetRecursive = true,
            IncludeFile = true
        };

        return IndexNodes(applicationId, startPage, queryModel);
    }

    [DisableMultipleQueuedItemsFilter]
    public virtual async Task IndexNodes(Guid applicationId, int startPage, NodeQueryModel queryModel)
    {
        _logger.LogInformation("Indexing the NodeContentEntity...");
        try
        {
            const int pageSize = 100;
            // Any page size the caller set is replaced, so the page total computed below matches
            // the pages that are fetched.
            queryModel.PageSize = pageSize;
            int count = await _nodeRepository.GetCountAsync(applicationId, queryModel);
            // Example: 250 nodes gives ceiling(2.5) = 3 pages. A count of 0 gives 0 pages and the
            // loop never runs, and a startPage above the total also indexes nothing.
            var totalPages = (int)Math.Ceiling((double)count / pageSize);
            _logger.LogInformation($"Found {totalPages} pages for {count} {nameof(NodeContentEntity)}(s).");

            for (int currentPage = startPage; currentPage <= totalPages; currentPage++)
            {
                queryModel.CurrentPage = currentPage;
                // The per-page overload catches and logs its own errors, so a failing page is
                // skipped and later pages still run. This outer catch only sees failures from the
                // count query or the loop itself.
                await IndexNodes(applicationId, queryModel);
                _logger.LogInformation($"Finish indexing {nameof(NodeEntity)}. Current page: {queryModel.CurrentPage}/{totalPages}, page size {queryModel.PageSize ?? pageSize}.");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Failed to index the {nameof(NodeEntity)}.");
        }

        // Written even after the catch above has logged a failure.
        _logger.LogInformation("Finish indexing NodeEntity.");
    }

    [DisableMultipleQueuedItemsFilter]
    public virtual async Task IndexNodes(Guid applicationId, NodeQueryModel queryModel)
    {
        try
        {
            // A null query model does nothing and logs nothing.
            if (queryModel != null)
            {
                IEnumerable<NodeEntity> items = await _nodeRepository.ListAllAsync(applicationId, queryModel, true);
                // The page number is used only in log lines and defaults to 1 when the model
                // leaves it unset.
                await IndexNodes(applicationId, items, queryModel.CurrentPage ?? 1);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Failed to index the {nameof(NodeContentEntity)}. Current page: {queryModel.CurrentPage ?? 1}, page size {queryModel.PageSize ?? 100}.");
        }
    }

    [DisableMultipleQueuedItemsFilter]
    public virtual async Task IndexNodes(Guid applicationId, int currentPage, int pageSize, string sort)
    {
        // Uses the same flags as the paged run but indexes only the single page and sort order the
        // caller picks.
        NodeQueryModel queryModel = new NodeQueryModel()
        {
            PageSize = pageSize,
            CurrentPage = currentPage,
            GetRecursive = true,
            IncludeFile = true,
            Sort = sort
        };

        await IndexNodes(applicationId, queryModel);
    }

    [DisableMultipleQueuedItemsFilter]
    public async Task IndexNode(Guid applicationId, Guid nodeId)
    {
        NodeEntity? nodeEntity = await _nodeRepository.FindAsync(applicationId, nodeId);
        await IndexNode(applicationId, nodeEntity);
    }

    [DisableMultipleQueuedItemsFilter]
    public async Task IndexNodes(Guid applicationId, IEnumerable<Guid> nodeIds)
    {
        // Goes through the batch overload, so these logs show page 0.
        IEnumerable<NodeEntity> nodeEntities = await _nodeRepository.ListByIdsAsync(applicationId, nodeIds);
        await IndexNodes(applicationId, nodeEntities);
    }

    [DisableMultipleQueuedItemsFilter]
    public virtual async Task IndexNode(Guid applicationId, NodeEntity node)
    {
        try
        {
            // A file-type node is indexed as its file record, looked up by RelatedFileId or by the
            // node's own id. If no file record exists, control falls through and the node is
            // indexed as an ordinary node.
            if (node.NodeTypeObj == NodeTypeEnum.File)
            {
                // Special case for node type = file
                Guid nodeId = node.RelatedFileId ?? node.Id;
                FileEntity? fileEntity = await _fileRepository.FindAsync(applicationId, nodeId);
                if (fileEntity != null)
                {
                    await _fileSearchService.IndexAsync(applicationId, fileEntity);
                    return;
                }
            }

            var ids = await _nodeSearchService.IndexAsync(applicationId, node);

            // A null result from the search service counts as a failure. The exception is caught
            // just below and only logged, so callers never see it.
            if (ids == null)
            {
                throw new Exception("Cannot index NodeContentEntity " + node.Name);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "FailedToIndexFolder");
        }
    }

    [DisableMultipleQueuedItemsFilter]
    public virtual async Task IndexNodes(Guid applicationId, IEnumerable<NodeEntity> nodes)
    {
        // Page 0 marks log lines that do not come from a paged run.
        await IndexNodes(applicationId, nodes, 0);
    }

    [DisableMultipleQueuedItemsFilter]
    public virtual async Task IndexFiles(Guid applicationId)
    {
        _logger.LogInformation($"Indexing the Node entities...");
        try
        {
            int currentPage = 1;
            const int pageSize = 100;
            FileQueryModel queryModel = new FileQueryModel()
            {
                PageSize = pageSize,
                CurrentPage = currentPage
            };

            // The first page is fetched before the loop because its TotalPages sets the loop
            // bound. Example: 3 pages means page 1 is indexed here and pages 2 and 3 in the loop,
            // while 0 or 1 pages skips the loop.
            var page = await _fileRepository.GetAllAsync(applicationId, queryModel);
            // init page count
            var totalPages = page.TotalPages;
            _logger.LogInformation($"-- Found {totalPages} pages.");

            // init first page
            _logger.LogInformation($"-- Indexing {nameof(FileEntity)} page {currentPage}");
            await _fileSearchService.IndexAsync(applicationId, page.Content.ToList());
            _logger.LogInformation($"-- Finish indexing {nameof(FileEntity)} page {currentPage}");

            // re-init other pages
            currentPage = 2;
            while (currentPage <= totalPages)
            {
                // The same query model is reused and only CurrentPage changes between requests.
                queryModel.CurrentPage = currentPage;
                _logger.LogInformation($"-- Getting {nameof(FileEntity)} page {currentPage}");
                page = await _fileRepository.GetAllAsync(applicationId, queryModel);
                var items = page.Content.ToList();

                _logger.LogInformation($"-- Indexing {nameof(FileEntity)} page {currentPage}");
                await _fileSearchService.IndexAsync(applicationId, items);
                _logger.LogInformation($"-- Finish indexing {nameof(FileEntity)} page {currentPage}");

                currentPage++;
            }
        }
        catch (Exception ex)
        {
            // A failure on any page ends the whole run, unlike the node run, where each page
            // catches its own errors.
            _logger.LogError(ex, "Failed to index the NodeEntity.");
        }

        _logger.LogInformation("Finish indexing NodeEntity.");
    }

    [DisableMultipleQueuedItemsFilter]
    public Task IndexWorkContent(Guid applicationId, WorkContentEntity content)
    {
        // Wraps the single item in a list so it takes the batch path and logs as page 0.
        return this.IndexWorkContents(applicationId, new List<WorkContentEntity> { content });
    }

    [DisableMultipleQueuedItemsFilter]
    public async Task IndexWorkContents(Guid applicationId, IEnumerable<WorkContentEntity> contents)
    {
        await IndexWorkContents(applicationId, contents, 0);
    }

    [DisableMultipleQueuedItemsFilter]
    public virtual async Task DeleteIndexedNode(Guid applicationId, NodeBase nodeBase)
    {
        try
        {
            // Removes the document by id only. A null response is treated as a failure and logged
            // without rethrowing.
            var response = await _nodeSearchService.DeleteAsync(applicationId, nodeBase.Id);

            if (response == null)
            {
                throw new Exception("Cannot delete index " + nodeBase.Name);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "FailedToDeleteIndexFolder");
        }
    }

    private async Task IndexNodes(Guid applicationId, IEnumerable<NodeEntity> nodes, int currentPage)
    {
        // The nodes are split into two groups: ordinary nodes are indexed first, then the file
        // records behind file-type nodes.
        var nodeEntities = nodes.Where(x => x.NodeTypeObj != NodeTypeEnum.File).ToList();
        // Uses the same id rule as IndexNode. Example: file nodes A with RelatedFileId R, plus B
        // and C without one, give R, B.Id and C.Id. Because of AsParallel without ordering, the
        // order of this list is not guaranteed.
        List<Guid> fileIds = nodes.Where(x => x.NodeTypeObj == NodeTypeEnum.File).AsParallel().Select(x =>
        {
            if (x.RelatedFileId == null)
            {
                return x.Id;
            }

            return x.RelatedFileId.Value;
        }).ToList();

        // Each group is sent to its search service only when it is non-empty, so an empty page
        // makes no index calls.
        if (nodeEntities.Any())
        {
            _logger.LogInformation(
                $"-- Indexing {nameof(NodeEntity)} page {currentPage}, {nodeEntities.Count()} {nameof(NodeContentEntity)}(s).");
            var ids = await _nodeSearchService.IndexAsync(applicationId, nodeEntities);
            _logger.LogInformation("--    " + string.Join("|", ids));
        }

        if (fileIds.Any())
        {
            // A 999-item page is enough for one lookup to cover every file id from the 100-node
            // pages of the paged run. The log reports found versus requested counts, e.g. 37/40.
            // Unlike IndexNode, file-type nodes with no file record are not indexed as nodes here.
            FileQueryModel queryModel = new FileQueryModel()
            {
                PageSize = 999
            };
            IEnumerable<FileEntity> items = await _fileRepository.ListByIdsAsync(applicationId, fileIds, queryModel);
            _logger.LogInformation(
                $"-- Indexing {nameof(NodeEntity)} page {currentPage}, {items.Count()}/{fileIds.Count()} file(s).");
            var ids = await _fileSearchService.IndexAsync(applicationId, items);
            _logger.LogInformation("--    " + string.Join("|", ids));
        }

        _logger.LogInformation($"-- Finish indexing {nameof(NodeEntity)} page {currentPage}");
    }

    private async Task IndexWorkContents(Guid applicationId, IEnumerable<WorkContentEntity> contents, int currentPage)
    {
        // The contents are enumerated twice, once to count them for this log and again by the
        // search service.
        _logger.LogInformation($"-- Indexing {nameof(WorkContentEntity)} page {currentPage}:, {contents.Count()} node(s).");

        var ids = await _workContentSearchService.IndexAsync(applicationId, contents);
        _logger.LogInformation("--    " + string.Join("|", ids));

        _logger.LogInformation($"-- Finish indexing  {nameof(WorkContentEntity)} page {currentPage}");
    }

    [DisableMultipleQueuedItemsFilter]
    public virtual async Task IndexWorkContents(Guid applicationId, WorkContentQueryModel queryModel)
    {
        try
        {
            var entities = await _workContentRepository.ListAllAsync(applicationId, queryModel, true);
            // The page number is passed on only for the log lines.
            await IndexWorkContents(applicationId, entities, queryModel.CurrentPage ?? 1);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Failed to index {nameof(WorkContentEntity)}. Current page: {queryModel.CurrentPage ?? 1}, page size {queryModel.PageSize ?? 100}.");
        }

        // Logged whether or not the catch above ran.
        _logger.LogInformation($"Finish indexing {nameof(WorkContentEntity)}. Current page: {queryModel.CurrentPage ?? 1}, page size {queryModel.PageSize ?? 100}.");
    }

    [DisableMultipleQueuedItemsFilter]
    public virtual async Task IndexWorkContents(Guid applicationId, int currentPage, int pageSize, string sort)
    {
        // Has the same shape as the node overload for a single page: the caller picks paging and
        // sort, and the recursive and include-file flags are set.
        WorkContentQueryModel queryModel = new WorkContentQueryModel
        {
            PageSize = pageSize,
            CurrentPage = currentPage,
            GetRecursive = true,
            IncludeFile = true,
            Sort = sort
        };

        await IndexWorkContents(applicationId, queryModel);
    }

    [DisableMultipleQueuedItemsFilter]
    public Task IndexObject(Guid applicationId, NodeEntity node)
    {
        // These generic-named entry points hand straight over to the node methods.
        return this.IndexNode(applicationId, node);
    }

    [DisableMultipleQueuedItemsFilter]
    public Task IndexObjects(Guid applicationId, PaginationRequest queryModel)
    {
        // Maps the paging request onto a node query. Unlike the other node overloads, GetRecursive
        // and IncludeFile are not set here.
        var nodeQueryModel = AutoMapperUtils.AutoMap<PaginationRequest, NodeQueryModel>(queryModel);
        return IndexNodes(applicationId, nodeQueryModel);
    }

    [DisableMultipleQueuedItemsFilter]
    public Task IndexObjects(Guid applicationId, int currentPage, int pageSize, string sort)
    {
        return IndexNodes(applicationId, currentPage, pageSize, sort);
    }

    [DisableMultipleQueuedItemsFilter]
    public Task Index(Guid applicationId)
    {
        // Goes through the string overload. The string form of a Guid always parses back, so this
        // always reaches the full node reindex.
        return this.Index(applicationId.ToString());
    }

    [DisableMultipleQueuedItemsFilter]
    public Task Index(string applicationId)
    {
        // A string that does not parse as a Guid ends in a completed task with nothing indexed or
        // logged. A valid one starts a full node reindex from page 1.
        if (Guid.TryParse(applicationId, out var appId))
        {
            return IndexNodes(appId);
        }

        return Task.CompletedTask;
    }

    [DisableMultipleQueuedItemsFilter]
    public async Task DeleteIndexedObject(Guid applicationId, NodeEntity searchObject)
    {
        try
        {
            // Behaves like DeleteIndexedNode, except that the error log message has the object's
            // name appended directly to the fixed text.
            var response = await _nodeSearchService.DeleteAsync(applicationId, searchObject.Id);

            if (response == null)
            {
                throw new Exception("Cannot delete index " + searchObject.Name);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"FailedToDeleteIndex" + searchObject.Name);
        }
    }
}
