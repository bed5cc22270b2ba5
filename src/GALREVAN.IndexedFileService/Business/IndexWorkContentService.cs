/*
 * Serves work-content listings from either the base database queries or an Elasticsearch index,
 * depending on a per-query flag and on whether search settings exist for the application. Search
 * hits supply only ids and paging figures; full entities are then loaded by id through the base
 * service. Saves and deletes go through the base service first and then enqueue a Hangfire
 * background job so the indexer updates the index later, outside the request.
 */
using Hangfire;
using Nest;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Common;
using GALREVAN.SearchService.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.ElasticSearch;
using GALREVAN.Framework.ElasticSearch.Configs;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Metadata.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.IndexedFileService.Business
{
    public class IndexWorkContentService : WorkContentService, IWorkContentService
    {
        private readonly INodeMngIndexer _nodeMngIndexer;
        private readonly IElasticSearchSettingResolver _searchSettingResolver;
        private readonly IEsQueryHelper _esQueryHelper;
        private readonly INodeEsQueryHepper _nodeEsQueryHepper;
        public IndexWorkContentService(IWorkContentRepository workContentRepository
            , INodeMngIndexer nodeMngIndexer
            , IElasticSearchSettingResolver searchSettingResolver
            , IEsQueryHelper esQueryHelper
            , INodeEsQueryHepper nodeEsQueryHepper
            ) : base(workContentRepository)
        {
            _nodeMngIndexer = nodeMngIndexer;
            _searchSettingResolver = searchSettingResolver;
            _esQueryHelper = esQueryHelper;
            _nodeEsQueryHepper = nodeEsQueryHepper;
        }
        public override async Task<Pagination<WorkContentEntity>> GetAllAsync(Guid applicationId, WorkContentQueryModel query)
        {
            // A missing or false UseSearchEngine flag keeps the query on the database path.
            if (!query.UseSearchEngine.HasValue || !query.UseSearchEngine.Value)
            {
                return await base.GetAllAsync(applicationId, query);
            }
            else
            {
                var settings = _searchSettingResolver.GetSetting(applicationId.ToString());
                // Without search settings for the application, the call falls back to the database
                // path.
                if (settings == null)
                {
                    return await base.GetAllAsync(applicationId, query);
                }
                var res = await GetAllSearchDocumentAsync(applicationId, query, settings);
                // Hits whose id does not parse as a Guid are dropped, yet total, page and page
                // size still come from the search response, so a page can hold fewer entities than
                // its page size.
                var ids = res.Content.Where(x => Guid.TryParse(x.Id, out _)).Select(x => Guid.Parse(x.Id)).ToList();
                return new Pagination<WorkContentEntity>(await ListByIdsAsync(applicationId, ids), res.TotalRecords, res.CurrentPage, res.PageSize);
            }
        }

        public override async Task<IEnumerable<WorkContentIdObject>> ListIdObjectsAsync(Guid applicationId, WorkContentQueryModel query)
        {
            if (!query.UseSearchEngine.HasValue || !query.UseSearchEngine.Value)
            {
                return await base.ListIdObjectsAsync(applicationId, query);
            }
            else
            {
                // Settings are looked up under query.ApplicationId when it is set, but the
                // fallback and the search itself use the applicationId argument.
                var appId = query.ApplicationId.GetValueOrDefault(applicationId);
                var settings = _searchSettingResolver.GetSetting(appId.ToString());
                if (settings == null)
                {
                    return await base.ListIdObjectsAsync(applicationId, query);
                }

                var res = await GetAllSearchDocumentAsync(applicationId, query, settings);
                // Both ids of a hit must parse as Guids; the projection is deferred and runs when
                // the caller enumerates the result.
                return res.Content.Where(x => Guid.TryParse(x.Id, out _) && Guid.TryParse(x.ApplicationId, out _)).Select(x => new WorkContentIdObject()
                {
                    ApplicationId = Guid.Parse(x.ApplicationId),
                    Id = Guid.Parse(x.Id)
                });
            }
        }

        public override async Task<IEnumerable<WorkContentEntity>> SaveAsync(Guid applicationId, IEnumerable<WorkContentEntity> workContents, Guid? actorId)
        {
            var result = await base.SaveAsync(applicationId, workContents, actorId);

            // Hangfire records the call and its arguments at enqueue time and runs it later, so
            // the index lags the saved data until the job has run.
            BackgroundJob.Enqueue(() => _nodeMngIndexer.IndexWorkContents(applicationId, result));

            return result;
        }
        public override async Task<WorkContentEntity> SaveAsync(Guid applicationId, WorkContentEntity workContent, Guid actorId)
        {
            // Wraps the entity in a one-element array so the batch overload does both the save and
            // the index job; an empty result gives null.
            return (await SaveAsync(applicationId, new WorkContentEntity[] { workContent }, actorId)).FirstOrDefault();
        }

        public override async Task<WorkContentEntity> DeleteAsync(Guid applicationId, Guid workContentId, Guid actorId)
        {
            var workcontent = await base.DeleteAsync(applicationId, workContentId, actorId);

            // The entity returned by the base delete, not just its id, is handed to the indexer
            // job.
            BackgroundJob.Enqueue(() => _nodeMngIndexer.DeleteIndexedNode(applicationId, workcontent));

            return workcontent;
        }

        public virtual async Task<Pagination<SearchDocumentResponseModel>> GetAllSearchDocumentAsync(Guid applicationId, WorkContentQueryModel query, ElasticSearchSettings settings)
        {
            // A client is built from the settings on every call, and the index name comes from the
            // same settings.
            var client = ElasticUtils.BuildClient(settings);
            var qr = BuildSimpleQuery(applicationId, query);

            var sorts = _esQueryHelper.BuildSimpleBaseSorts(query.Sort);

            var searchRequest = new SearchRequest<SearchDocumentResponseModel>(ElasticUtils.BuildIndexName(settings))
            {
                Query = qr,
                Sort = sorts
            };

            return await client.GetPagedAsync(searchRequest, query);
        }
        public virtual QueryContainer BuildSimpleQuery(Guid applicationId, WorkContentQueryModel query)
        {
            // Starts from the shared node query and ANDs on each filter that is set.
            var q = _nodeEsQueryHepper.BuildSimpleNodeQuery(query, applicationId);

            if (query.NodeId != null)
            {
                // Compares the FkNodeId entry of AdditionProperties through its keyword sub-field,
                // so the node id must match as an exact term.
                q &= new TermQuery
                {
                    Field = Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties[nameof(WorkContentEntity.FkNodeId)].Suffix("keyword")),
                    Value = query.NodeId.Value
                };
            }

            if (query.ListNodeId != null && query.ListNodeId.Any())
            {
                var nodeQueries = new List<QueryContainer>();
                foreach (var nodeId in query.ListNodeId)
                {
                    nodeQueries.Add(new TermQuery
                    {
                        Field = Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties[nameof(WorkContentEntity.FkNodeId)].Suffix("keyword")),
                        Value = nodeId
                    });
                }

                // With only Should clauses, a document passes if its node id equals any listed id;
                // with ListNodeId [A, B] and NodeId C, both filters apply, so a hit needs node C
                // and also A or B.
                q &= new BoolQuery
                {
                    Should = nodeQueries
                };
            }

            // The text search part is ANDed last, after the node filters.
            q &= BuildTextSearchQuery(query);

            return q;
        }

        /// <summary>
        /// Overridable hook; by default text search goes to the node query helper unchanged.
        /// </summary>
        protected virtual QueryContainer BuildTextSearchQuery(NodeQueryModel query)
        {
            return _nodeEsQueryHepper.BuildTextSearchQuery(query);
        }

    }
}
