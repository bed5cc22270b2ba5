/*
 * Copies an application's node and file records from the repositories into the search indexes. The
 * two bulk jobs read 100 records per page and fetch page 1 first to learn the page count. Within
 * each node page, folder-like nodes go to the node search service, while file nodes are resolved
 * to their file records and go to the file search service. Single-node indexing and deletion
 * follow the same split. The single-node, bulk and delete methods catch and log their own
 * exceptions, but the overload taking a node list does not.
 */
using Microsoft.Extensions.Logging;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Entities.Enums;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Hangfire;
using GALREVAN.SearchService.Business;

namespace GALREVAN.IndexedFileService.Business
{
    public class FileMngIndexer : IFileMngIndexer
    {
        /// <summary>
        /// Repositories are the read side and search services the write side. Nodes and files are
        /// indexed through separate services, each keyed by application id.
        /// </summary>
        private readonly INodeRepository _nodeRepository;
        private readonly IFileRepository _fileRepository;
        private readonly ISearchObjectService<NodeEntity> _nodeSearchService;
        private readonly ISearchObjectService<FileEntity> _fileSearchService;
        private readonly ILogger<FileMngIndexer> _logger;

        public FileMngIndexer(
            ISearchObjectService<NodeEntity> folderSearchService,
            ISearchObjectService<FileEntity> fileSearchService,
            INodeRepository folderRepository,
            IFileRepository fileRepository,
            ILogger<FileMngIndexer> logger)
        {
            _nodeSearchService = folderSearchService;
            _fileSearchService = fileSearchService;
            _nodeRepository = folderRepository;
            _fileRepository = fileRepository;
            _logger = logger;
        }

        [DisableMultipleQueuedItemsFilter]
        public async Task IndexNodes(Guid applicationId)
        {
            _logger.LogInformation("Indexing the nodes...");
            try
            {
                // Page 1 is fetched before the loop because its TotalPages decides how many more
                // requests follow. If TotalPages is 3, for example, the loop fetches pages 2 and
                // 3.
                var currentPage = 1;
                var pageSize = 100;
                // The query asks for recursive results with files included, and the private helper
                // routes any file nodes among them to the file index.
                var queryModel = new NodeQueryModel
                {
                    PageSize = pageSize,
                    CurrentPage = currentPage,
                    GetRecursive = true,
                    IncludeFile = true,
                };

                var page = await _nodeRepository.GetAllAsync(applicationId, queryModel);
                var totalPages = page.TotalPages;

                _logger.LogInformation($"-- Found {totalPages} pages.");

                // Process the first page.
                await IndexNodes(applicationId, page.Content, currentPage);

                // Continue with the rest of the pages, if possible.
                currentPage = 2;
                // The same query object is reused with only CurrentPage changed, so page size and
                // flags stay identical across requests. An exception on any page ends the loop and
                // leaves later pages unindexed; it is only logged.
                while (currentPage <= totalPages)
                {
                    queryModel.CurrentPage = currentPage;
                    _logger.LogInformation($"-- Getting {typeof(NodeEntity).Name} page {currentPage}");
                    page = await _nodeRepository.GetAllAsync(applicationId, queryModel);

                    await IndexNodes(applicationId, page.Content, currentPage);
                    currentPage++;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to index the {typeof(FileEntity).Name}s.");
            }

            // This runs after the catch, so the message appears even when indexing stopped early.
            _logger.LogInformation($"Finish indexing {typeof(NodeEntity).Name}s.");
        }

        [DisableMultipleQueuedItemsFilter]
        public async Task IndexNode(Guid applicationId, NodeEntity node)
        {
            try
            {
                // A file node is indexed as its file record, looked up by RelatedFileId or by the
                // node's own Id when that is null. If no file is found, control falls through and
                // the node itself goes to the node index.
                if (node.NodeTypeObj == NodeTypeEnum.File)
                {
                    var fileId = node.RelatedFileId ?? node.Id;
                    var relatedFile = await _fileRepository.FindAsync(applicationId, fileId);

                    if (relatedFile is not null)
                    {
                        await _fileSearchService.IndexAsync(applicationId, relatedFile);
                        return;
                    }
                }

                var indexed = await _nodeSearchService.IndexAsync(applicationId, node);

                // A null result from the search service counts as a failure; the throw only routes
                // it to the catch below, which logs it.
                if (indexed is null)
                {
                    throw new Exception($"Cannot index folder {node.Name}");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "FailedToIndexFolder");
            }
        }

        /// <summary>
        /// Takes an in-memory list and passes page 0 for the log messages. Unlike the other public
        /// methods it has no try/catch, so repository or search failures reach the caller.
        /// </summary>
        [DisableMultipleQueuedItemsFilter]
        public async Task IndexNodes(Guid applicationId, IEnumerable<NodeEntity> nodes)
        {
            await IndexNodes(applicationId, nodes, 0);
        }

        [DisableMultipleQueuedItemsFilter]
        public async Task IndexFiles(Guid applicationId)
        {
            _logger.LogInformation($"Indexing the {typeof(FileEntity).Name}s...");
            try
            {
                // Uses the same paging scheme as the node job: page 1 reveals TotalPages, then
                // pages 2 through TotalPages follow. Files go straight to the file index with no
                // node splitting.
                var currentPage = 1;
                var pageSize = 100;
                var queryModel = new FileQueryModel
                {
                    PageSize = pageSize,
                    CurrentPage = currentPage,
                };

                // Load the first page.
                var page = await _fileRepository.GetAllAsync(applicationId, queryModel);
                var totalPages = page.TotalPages;

                _logger.LogInformation($"-- Found {totalPages} pages.");

                // Process the first page.
                _logger.LogInformation($"-- Indexing {typeof(FileEntity).Name} page {currentPage}");
                await _fileSearchService.IndexAsync(applicationId, page.Content.ToList());
                _logger.LogInformation($"-- Finish indexing {typeof(FileEntity).Name} page {currentPage}");

                // Continue with the rest of the pages, if found.
                currentPage = 2;
                while (currentPage <= totalPages)
                {
                    queryModel.CurrentPage = currentPage;
                    _logger.LogInformation($"-- Getting {typeof(FileEntity).Name} page {currentPage}");
                    page = await _fileRepository.GetAllAsync(applicationId, queryModel);
                    var pageFiles = page.Content.ToList();

                    _logger.LogInformation($"-- Indexing {typeof(FileEntity).Name} page {currentPage}");
                    await _fileSearchService.IndexAsync(applicationId, pageFiles);
                    _logger.LogInformation($"-- Finish indexing {typeof(FileEntity).Name} page {currentPage}");
                    currentPage++;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to index the {typeof(FileEntity).Name}s.");
            }

            _logger.LogInformation($"Finish indexing {typeof(FileEntity).Name}s.");
        }

        [DisableMultipleQueuedItemsFilter]
        public async Task DeleteIndexedNode(Guid applicationId, NodeEntity node)
        {
            try
            {
                // Removes only the entry keyed by node.Id from the node index. A file record that
                // IndexNode indexed for a file node is not touched here.
                var deleted = await _nodeSearchService.DeleteAsync(applicationId, node.Id);
                if (deleted is null)
                {
                    throw new Exception($"Cannot delete index {node.Name}");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "FailedToDeleteIndexFolder");
            }
        }

        private async Task IndexNodes(Guid applicationId, IEnumerable<NodeEntity> nodes, int currentPage)
        {
            // Both queries are deferred, so each Any, Count and IndexAsync call re-runs the filter
            // over nodes. File nodes map to RelatedFileId when it is set, or else to their own Id.
            var normalNodes = nodes.Where(x => x.NodeTypeObj != NodeTypeEnum.File);
            var fileIds = nodes.Where(x => x.NodeTypeObj == NodeTypeEnum.File).Select(x => x.RelatedFileId.HasValue ? x.RelatedFileId.Value : x.Id);

            // Index the normal nodes in the page.
            if (normalNodes.Any())
            {
                _logger.LogInformation($"-- Indexing {typeof(NodeEntity).Name} page {currentPage}:, {normalNodes.Count()} node(s).");
                await _nodeSearchService.IndexAsync(applicationId, normalNodes);
            }

            // Get all related files of the page's file nodes.
            // Index all files in the page.
            if (fileIds.Any())
            {
                // The lookup may return fewer files than ids, shown as found/requested in the log,
                // e.g. 3/5. File nodes without a returned file are not indexed here, whereas
                // IndexNode would index such a node itself.
                var files = await _fileRepository.ListByIdsAsync(applicationId, fileIds);
                _logger.LogInformation($"-- Indexing {typeof(NodeEntity).Name} page {currentPage}:, {files.Count()}/{fileIds.Count()} file(s).");
                await _fileSearchService.IndexAsync(applicationId, files);
            }

            _logger.LogInformation($"-- Finish indexing node page {currentPage}");
        }
    }
}
