/*
 * Pulls node content entities for one application from the repository, page by page, and hands
 * each page to the search object service for indexing. The public overloads chain into one
 * another. The shorter ones fill in a start page of 1 and a new query model. The paged one counts
 * matching rows and loops over page numbers, and each page is then fetched and indexed by the next
 * two overloads in turn. One query model is shared across the loop, and its current page is
 * changed before each fetch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Hangfire;
using Microsoft.Extensions.Logging;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Hangfire;
using GALREVAN.SearchService.Business;

namespace GALREVAN.IndexedFileService.Business
{
    public class NodeContentIndexer : INodeContentIndexer
    {
        private readonly INodeContentRepository _nodeContentRepository;

        private readonly ISearchObjectService<NodeContentEntity> _nodeContentSearchService;

        private readonly ILogger<NodeContentIndexer> _logger;

        #region C_tor

        public NodeContentIndexer(
            INodeContentRepository nodeContentRepository,
            ISearchObjectService<NodeContentEntity> nodeContentSearchService,
            ILogger<NodeContentIndexer> logger)
        {
            _nodeContentRepository = nodeContentRepository;
            _logger = logger;
            _nodeContentSearchService = nodeContentSearchService;
        }

        #endregion

        #region IndexNodeContents

        [DisableMultipleQueuedItemsFilter]
        public virtual Task IndexNodeContents(Guid applicationId)
        {
            // Starting at page 1 indexes every page.
            return IndexNodeContents(applicationId, 1);
        }

        [DisableMultipleQueuedItemsFilter]
        public virtual Task IndexNodeContents(Guid applicationId, int startPage)
        {
            var queryModel = new NodeContentQueryModel()
            {
                CurrentPage = 1
            };
            return IndexNodeContents(applicationId, startPage, queryModel);
        }

        [DisableMultipleQueuedItemsFilter]
        public virtual async Task IndexNodeContents(Guid applicationId, int startPage, NodeContentQueryModel queryModel)
        {
            _logger.LogInformation("Indexing the NodeContentEntity...");

            try
            {
                int pageSize = 100;
                // Written into the caller's query model, so the count, every page fetch and the
                // log lines all use 100 rows per page.
                queryModel.PageSize = pageSize;

                var totalCount = await _nodeContentRepository.GetCountAsync(applicationId, queryModel);

                // Rounds up so a partial last page is included. For example, 250 rows gives 250 /
                // 100.0 = 2.5, which becomes 3 pages, and 0 rows gives 0 pages, so the loop does
                // not run.
                var totalPages = (int)Math.Ceiling(totalCount / (double)pageSize);

                _logger.LogInformation($"Found {totalPages} pages for {totalCount} {nameof(NodeContentEntity)}.");

                // Pages before startPage are skipped, so a run can resume partway through; a
                // startPage above totalPages indexes nothing.
                for (int currentPage = startPage; currentPage <= totalPages; currentPage++)
                {
                    queryModel.CurrentPage = currentPage;

                    // This overload catches its own exceptions, so a failing page is logged and
                    // the loop goes on to the next one.
                    await IndexNodeContents(applicationId, queryModel);

                    _logger.LogInformation($"Finish indexing nodes. Current page: {queryModel.CurrentPage}/{totalPages}, page size {queryModel.PageSize ?? pageSize}.");
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the count are logged and not rethrown, and the finish message
                // below is still written.
                _logger.LogError(ex, "Failed to index the NodeContentEntity.");
            }

            _logger.LogInformation("Finish indexing NodeContentEntity.");
        }

        [DisableMultipleQueuedItemsFilter]
        public virtual async Task IndexNodeContents(Guid applicationId, NodeContentQueryModel queryModel)
        {
            try
            {
                // A null query model fetches and indexes nothing.
                if (queryModel != null)
                {
                    var entities = await _nodeContentRepository.ListAllAsync(applicationId, queryModel);

                    // The page number passed on is used only in log messages.
                    await IndexNodeContents(applicationId, entities, queryModel.CurrentPage ?? 1);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to index the {nameof(NodeContentEntity)}. Current page: {queryModel.CurrentPage ?? 1}, page size {queryModel.PageSize ?? 100}.");
            }
        }
        #endregion

        [DisableMultipleQueuedItemsFilter]
        public async Task IndexNodeContents(Guid applicationId, IEnumerable<NodeContentEntity> nodeContents, int currentPage)
        {
            // Materialized once, so the logged count and the indexing call work on the same items
            // without enumerating the source twice.
            var nodeContentList = nodeContents.ToList();

            _logger.LogInformation($"-- Indexing {nameof(NodeContentEntity)} page {currentPage}, {nodeContentList.Count()} {nameof(NodeContentEntity)}(s).");

            var indexingResult = await _nodeContentSearchService.IndexAsync(applicationId, nodeContentList);

            _logger.LogInformation("--    " + string.Join("|", indexingResult));

            _logger.LogInformation($"-- Finish indexing {nameof(NodeContentEntity)} page {currentPage}");
        }

        [DisableMultipleQueuedItemsFilter]
        public Task IndexNodeContent(Guid applicationId, NodeContentEntity nodeContent)
        {
            // Indexes one entity directly, without the repository or paging.
            return _nodeContentSearchService.IndexAsync(applicationId, nodeContent);
        }
    }
}
