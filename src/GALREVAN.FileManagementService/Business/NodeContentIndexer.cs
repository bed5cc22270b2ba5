/*
 * Pushes an application's node content entities into a search index in pages of 100. The overloads
 * chain from applicationId alone, to a start page, to a query model, then into a loop. For each
 * page from the start page up to the computed page count, the loop loads that page from the
 * repository and hands the list to the search service. One query model instance is mutated across
 * the whole run. Errors are logged, not rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using GALREVAN.Framework.Hangfire;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.SearchService.Business;

namespace GALREVAN.FileManagementService.Business;

public class NodeContentIndexer: INodeContentIndexer
{
    private readonly INodeContentRepository _nodeContentRepository;
    private readonly ISearchObjectService<NodeContentEntity> _nodeContentSearchService;
    private readonly ILogger<NodeContentIndexer> _logger;

    public NodeContentIndexer(INodeContentRepository nodeContentRepository,
        ISearchObjectService<NodeContentEntity> nodeContentSearchService,
        ILogger<NodeContentIndexer> logger)
    {
        _nodeContentRepository = nodeContentRepository;
        _logger = logger;
        _nodeContentSearchService = nodeContentSearchService;
    }
    
    /// <inheritdoc />
    [DisableMultipleQueuedItemsFilter]
    public virtual Task IndexNodeContents(Guid applicationId)
    {
        return IndexNodeContents(applicationId, startPage: 1);
    }

    /// <inheritdoc />
    [DisableMultipleQueuedItemsFilter]
    public virtual Task IndexNodeContents(Guid applicationId, int startPage)
    {
        // Passes a fresh query model with no filters set, so the repository counts and lists every
        // node content of the application.
        return IndexNodeContents(applicationId, startPage,
            new NodeContentQueryModel {CurrentPage = 1});
    }

    /// <inheritdoc />
    [DisableMultipleQueuedItemsFilter]
    public virtual async Task IndexNodeContents(Guid applicationId, int startPage, NodeContentQueryModel queryModel)
    {
        _logger.LogInformation("Indexing the NodeContentEntity...");
        try
        {
            var pageSize = 100;
            // Sets the page size on the caller's model before counting, so the repository list
            // calls inside the loop use the same size of 100 that totalPages is computed from.
            queryModel.PageSize = pageSize;
            var totalCount = await _nodeContentRepository.GetCountAsync(applicationId, queryModel);
            // Rounds up so a partial last page is still fetched; for example 250 entities give 3
            // pages and 0 entities give 0, so the loop is skipped. A startPage above totalPages
            // also indexes nothing.
            var totalPages = (int)Math.Ceiling((double)totalCount / pageSize);
            _logger.LogInformation($"Found {totalPages} pages for {totalCount} {nameof(NodeContentEntity)}.");
            for (var currentPage = startPage; currentPage <= totalPages; currentPage++)
            {
                queryModel.CurrentPage = currentPage;
                // The per-page overload catches and logs its own exceptions, so one failing page
                // does not stop the later pages.
                await IndexNodeContents(applicationId, queryModel);

                _logger.LogInformation($"Finish indexing node paragraphs/contents. Current page: {queryModel.CurrentPage}/{totalPages}, page size {queryModel.PageSize.GetValueOrDefault(pageSize)}.");
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Failed to index the NodeContentEntity.");
        }
        _logger.LogInformation($"Finish indexing NodeContentEntity.");
    }

    /// <inheritdoc />
    [DisableMultipleQueuedItemsFilter]
    public virtual async Task IndexNodeContents(Guid applicationId, NodeContentQueryModel queryModel)
    {
        try
        {
            // A null query model is silently ignored and nothing is indexed.
            if (queryModel != null)
            {
                var entities = await _nodeContentRepository.ListAllAsync(applicationId, queryModel);
                await IndexNodeContents(applicationId, entities, queryModel.CurrentPage.GetValueOrDefault(1));
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Failed to index the {nameof(NodeContentEntity)}. Current page: {queryModel.CurrentPage.GetValueOrDefault(1)}, page size {queryModel.PageSize.GetValueOrDefault(100)}.");
        }
    }

    /// <inheritdoc />
    [DisableMultipleQueuedItemsFilter]
    public async Task IndexNodeContents(Guid applicationId,
        IEnumerable<NodeContentEntity> nodeContents,
        int currentPage)
    {
        // Materialises the sequence once, so counting for the log and indexing do not enumerate
        // the source twice.
        var nodeContentList = nodeContents.ToList();
        _logger.LogInformation($"-- Indexing {nameof(NodeContentEntity)} page {currentPage}, {nodeContentList.Count()} {nameof(NodeContentEntity)}(s).");
        var result = await _nodeContentSearchService.IndexAsync(applicationId, nodeContentList);
        // Logs every element of the search service result joined by "|".
        _logger.LogInformation("--    " + string.Join("|", result));
        
        _logger.LogInformation($"-- Finish indexing {nameof(NodeContentEntity)} page {currentPage}");
    }

    /// <inheritdoc />
    [DisableMultipleQueuedItemsFilter]
    public Task IndexNodeContent(Guid applicationId, NodeContentEntity nodeContent)
    {
        // Indexes one entity directly, without the logging or exception handling of the paged
        // overloads.
        return _nodeContentSearchService.IndexAsync(applicationId, nodeContent);
    }
}
