/*
 * Extends the work content service so that listing, saving and deleting also involve an
 * Elasticsearch index. Reads use the search engine only when the query sets UseSearchEngine to
 * true and a search setting exists for the application; otherwise they fall back to the base
 * repository path. A search builds a filter from the node query helper plus node-id and text
 * clauses, then turns the returned document ids back into GUIDs. Writes go through the base class
 * first and then enqueue a Hangfire job that updates or removes the index entry, so the index
 * catches up after the call returns.
 */
using Elasticsearch.Net;
using Hangfire;
using Nest;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.ElasticSearch;
using GALREVAN.Framework.ElasticSearch.Configs;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Common;

namespace GALREVAN.FileManagementService.Business
{
    public class IndexWorkContentService : WorkContentService, IWorkContentService
    {
        /// <summary>
        /// Target of the background jobs queued after save and delete.
        /// </summary>
        private readonly INodeMngIndexer _nodeMngIndexer;
        /// <summary>
        /// Gives the Elasticsearch settings for an application id; a null result sends reads down
        /// the base repository path.
        /// </summary>
        private readonly IElasticSearchSettingResolver _searchSettingResolver;
        private readonly IEsQueryHelper _esQueryHelper;
        private readonly INodeEsQueryHepper _nodeEsQueryHepper;

        public IndexWorkContentService(IWorkContentRepository workContentRepository,INodeMngIndexer nodeMngIndexer, IElasticSearchSettingResolver searchSettingResolver, IEsQueryHelper esQueryHelper, INodeEsQueryHepper nodeEsQueryHepper) : base(workContentRepository)
        {
            _nodeMngIndexer = nodeMngIndexer;
            _searchSettingResolver = searchSettingResolver;
            _esQueryHelper = esQueryHelper;
            _nodeEsQueryHepper = nodeEsQueryHepper;
        }

        public override async Task<Pagination<WorkContentEntity>> GetAllAsync(Guid applicationId, WorkContentQueryModel query)
        {
            // A null or false UseSearchEngine both mean the base repository query.
            if (!(query.UseSearchEngine.HasValue && query.UseSearchEngine.Value))
            {
                return await base.GetAllAsync(applicationId, query);
            }

            var searchConfig = _searchSettingResolver.GetSetting(applicationId.ToString());
            if (searchConfig == null)
            {
                return await base.GetAllAsync(applicationId, query);
            }

            var res = await GetAllSearchDocumentAsync(applicationId, query, searchConfig);

            // Document ids that are not GUIDs are dropped, and the matching entities are then
            // loaded by id. The page numbers and total count come from the search result, not from
            // the loaded list. For example, a page of 10 hits with one non-GUID id loads at most 9
            // entities, while TotalRecords stays the search total.
            var workContentIds = res.Content.Where(x => Guid.TryParse(x.Id, out _)).Select(x => Guid.Parse(x.Id)).ToList();
            var workContents = await ListByIdsAsync(applicationId, workContentIds);

            return new Pagination<WorkContentEntity>(workContents, res.TotalRecords, res.CurrentPage, res.PageSize);
        }

        public override async Task<IEnumerable<WorkContentIdObject>> ListIdObjectsAsync(Guid applicationId, WorkContentQueryModel query)
        {
            if (!(query.UseSearchEngine.HasValue && query.UseSearchEngine.Value))
            {
                return await base.ListIdObjectsAsync(applicationId, query);
            }

            // The settings lookup uses query.ApplicationId when it is set and the caller's
            // applicationId otherwise; the search below still receives applicationId.
            var useAppId = query.ApplicationId.GetValueOrDefault(applicationId);
            var searchConfig = _searchSettingResolver.GetSetting(useAppId.ToString());
            if (searchConfig == null)
            {
                return await base.ListIdObjectsAsync(applicationId, query);
            }

            BuildSimpleQuery(applicationId, query);
            _esQueryHelper.BuildSimpleBaseSorts(query.Sort);

            var res = await GetAllSearchDocumentAsync(applicationId, query, searchConfig);
            // Hits are kept only when both Id and ApplicationId parse as GUIDs. Where and Select
            // are deferred, so filtering and parsing run when the caller enumerates the result.
            return res.Content.Where(x => Guid.TryParse(x.Id, out _) && Guid.TryParse(x.ApplicationId, out _)).Select(x =>
            new WorkContentIdObject
            {
                Id = Guid.Parse(x.Id),
                ApplicationId = Guid.Parse(x.ApplicationId),
            });
        }

        public override async Task<IEnumerable<WorkContentEntity>> SaveAsync(Guid applicationId, IEnumerable<WorkContentEntity> workContents, Guid? actorId)
        {
            // The base save completes before indexing is queued, so the job receives the saved
            // entities as the base returns them.
            var res = await base.SaveAsync(applicationId, workContents, actorId);

            // Hangfire stores this call with its arguments and runs it later in a worker. It is
            // not awaited, so the caller gets the result before the index is updated.
            BackgroundJob.Enqueue(() => _nodeMngIndexer.IndexWorkContents(applicationId, res));

            return res;
        }

        public override async Task<WorkContentEntity> SaveAsync(Guid applicationId, WorkContentEntity workContent, Guid actorId)
        {
            // Wraps the entity in a one-element array so single saves take the same path and also
            // queue indexing; FirstOrDefault yields null if the base returns nothing.
            return (await SaveAsync(applicationId, new[] { workContent }, actorId)).FirstOrDefault();
        }

        public override async Task<WorkContentEntity> DeleteAsync(Guid applicationId, Guid workContentId, Guid actorId)
        {
            var workcontent = await base.DeleteAsync(applicationId, workContentId, actorId);

            // Removal from the index is queued with the entity returned by the base delete, after
            // that delete has completed.
            BackgroundJob.Enqueue(() => _nodeMngIndexer.DeleteIndexedNode(applicationId, workcontent));

            return workcontent;
        }

        /// <summary>
        /// Runs one search for the given settings. A client and index name are built from the
        /// settings on each call, the filter and sorts come from the query, and GetPagedAsync takes
        /// its paging from the same query object.
        /// </summary>
        public virtual async Task<Pagination<GALREVAN.SearchService.Entities.SearchDocumentResponseModel>> GetAllSearchDocumentAsync(Guid applicationId, WorkContentQueryModel query, ElasticSearchSettings settings)
        {
            var client = ElasticUtils.BuildClient(settings);

            var filterQuery = BuildSimpleQuery(applicationId, query);
            var sorts = _esQueryHelper.BuildSimpleBaseSorts(query.Sort);

            var searchRequest = new SearchRequest<GALREVAN.SearchService.Entities.SearchDocumentResponseModel>(ElasticUtils.BuildIndexName(settings))
            {
                Query = filterQuery,
                Sort = sorts,
            };
            return await client.GetPagedAsync(searchRequest, query);
        }

        public virtual QueryContainer BuildSimpleQuery(Guid applicationId, WorkContentQueryModel query)
        {
            var baseQuery = _nodeEsQueryHepper.BuildSimpleNodeQuery(query, applicationId);

            // NodeId
            if (query.NodeId != null)
            {
                // &= joins this clause with the base query so both must hold; the term matches the
                // keyword subfield of the FkNodeId addition property exactly.
                baseQuery &= new TermQuery()
                {
                    Field = Infer.Field<GALREVAN.SearchService.Entities.SearchDocumentResponseModel>(x => x.AdditionProperties["FkNodeId"].Suffix("keyword")),
                    Value = query.NodeId.Value,
                };
            }

            // An empty or null list adds no clause.
            if (query.ListNodeId != null && query.ListNodeId.Any())
            {
                var should = new List<QueryContainer>();
                foreach (var nodeId in query.ListNodeId)
                {
                    should.Add(new TermQuery()
                    {
                        Field = Infer.Field<GALREVAN.SearchService.Entities.SearchDocumentResponseModel>(x => x.AdditionProperties["FkNodeId"].Suffix("keyword")),
                        Value = nodeId,
                    });
                }
                // A bool query with only should clauses needs at least one of them to match. So
                // ListNodeId [A, B] limits hits to FkNodeId A or B, and this is ANDed with NodeId
                // when both are set.
                baseQuery &= new BoolQuery
                {
                    Should = should
                };
            }

            // The text-search clause is added last, through an overridable hook.
            baseQuery &= BuildTextSearchQuery(query);

            return baseQuery;
        }

        /// <summary>
        /// Hook for subclasses to change text matching; by default it delegates to the node query
        /// helper.
        /// </summary>
        protected virtual QueryContainer BuildTextSearchQuery(NodeQueryModel query)
        {
            return _nodeEsQueryHepper.BuildTextSearchQuery(query);
        }
    }
}
