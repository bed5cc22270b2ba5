/*
 * Extends the base node service so that listing can be answered from an Elasticsearch index when
 * the caller opts in, and refreshes the index after keyword, content or searchable-flag saves.
 * ListIdObjectsAsync and GetAllAsync use the base database path unless UseSearchEngine is true and
 * a search setting resolves for the application. Otherwise GetAllSearchDocumentAsync builds a NEST
 * client, takes its query from BuildSimpleNodeQuery and pages the hits. GetAllAsync turns hits
 * into entities through ConvertSearchDocumentsToNodeEntities, which here reloads them by id from
 * the database. Each save override calls the base first and the indexer second, so indexing runs
 * after the base save has completed.
 */
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.ElasticSearch.Configs;
using GALREVAN.FileManagementService.Business.Permissions;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Common;
using GALREVAN.SearchService.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.FileManagementService.Business.Nodes.Interceptors;
using GALREVAN.FileManagementService.Business.Nodes;
using GALREVAN.Framework.Entities;
using GALREVAN.FileManagementService.Business;
using Nest;
using System.Linq.Expressions;
using GALREVAN.Framework.ElasticSearch;

namespace GALREVAN.FileManagementService.Business.Nodes
{
    public class DbIndexNodeService : NodeService, INodeService
    {
        /// <summary>
        /// Looked up per application id on every search call; a null result sends the call back to
        /// the database path.
        /// </summary>
        private readonly IElasticSearchSettingResolver _searchSettingResolver;
        private readonly IEsQueryHelper _esQueryHelper;
        private readonly INodeEsQueryHepper _nodeEsQueryHepper; 
        private readonly INodeMngIndexer _nodeMngIndexer;

        public DbIndexNodeService(FileSettings fileSettings,
                                            INodeRepository nodeRepository,
                                            IWorkContentService workContentService,
                                            IFileRepository fileRepository,
                                            IPermissionValidatorResolver permissionValidatorResolver,
                                            IEnumerable<INodeBeforeSavedInterceptor> nodeBeforeSavedInterceptors,
                                            IEnumerable<INodeAfterSavedInterceptor> nodeAfterSavedInterceptors,
                                            IEnumerable<INodeAfterDeletedInterceptor> nodeAfterDeletedInterceptors,
                                            IEnumerable<INodeBeforeDeletedInterceptor> nodeBeforeDeletedInterceptors,
                                            INodeMngIndexer nodeMngIndexer,
                                            IElasticSearchSettingResolver searchSettingResolver,
                                            IEsQueryHelper esQueryHelper,
                                           INodeEsQueryHepper nodeEsQueryHepper)
              : base(fileSettings,
                  nodeRepository,
                  workContentService,
                  fileRepository,
                  permissionValidatorResolver,
                  nodeBeforeSavedInterceptors,
                  nodeAfterSavedInterceptors,
                  nodeAfterDeletedInterceptors,
                    nodeBeforeDeletedInterceptors)
        {
            this._searchSettingResolver = searchSettingResolver;
            this._esQueryHelper = esQueryHelper;
            this._nodeMngIndexer = nodeMngIndexer;
            this._nodeEsQueryHepper = nodeEsQueryHepper;
        }
        public override async Task<IEnumerable<BaseIdEntity>> ListIdObjectsAsync(Guid applicationId, NodeQueryModel query)
        {
            // A null flag counts as false, so the index is used only on an explicit true.
            if (query.UseSearchEngine == null || !query.UseSearchEngine.Value)
            {
                return await base.ListIdObjectsAsync(applicationId, query);
            }

            var searchSetting = this._searchSettingResolver.GetSetting(applicationId.ToString());
            // No setting for this application means no index is configured for it, so the database
            // answers instead.
            if (searchSetting == null)
            {
                return await base.ListIdObjectsAsync(applicationId, query);
            }

            var res = await GetAllSearchDocumentAsync(applicationId, query, searchSetting);
            // Hits whose Id or ApplicationId is not a GUID are dropped without error, so a page
            // can hold fewer ids than the page size, e.g. a hit with Id "abc" is skipped.
            return res.Content.Where(x => Guid.TryParse(x.Id, out _) && Guid.TryParse(x.ApplicationId, out _)).Select(x => new BaseIdEntity { Id = Guid.Parse(x.Id), ApplicationId = Guid.Parse(x.ApplicationId) });
        }
        public override async Task<Pagination<NodeEntity>> GetAllAsync(Guid applicationId, NodeQueryModel query)
        {
            if (query.UseSearchEngine == null || !query.UseSearchEngine.Value)
            {
                return await base.GetAllAsync(applicationId, query);
            }

            var searchSetting = this._searchSettingResolver.GetSetting(applicationId.ToString());
            if (searchSetting == null)
            {
                return await base.GetAllAsync(applicationId, query);
            }

            var res = await GetAllSearchDocumentAsync(applicationId, query, searchSetting);
            // Total count and paging come from the search response, so they can differ from the
            // number of entities returned when the conversion drops or fails to find documents.
            return new Pagination<NodeEntity>(await this.ConvertSearchDocumentsToNodeEntities(applicationId, res.Content), res.TotalRecords, res.CurrentPage, res.PageSize);
        }
        public virtual async Task<Pagination<SearchDocumentResponseModel>> GetAllSearchDocumentAsync(Guid applicationId, NodeQueryModel query, ElasticSearchSettings settings)
        {
            // A new client is built from the settings on each call; the target index name is
            // derived from the same settings.
            var client = ElasticUtils.BuildClient(settings);
            QueryContainer queryContainer = this.BuildSimpleNodeQuery(applicationId, query);

            var sorts = this._esQueryHelper.BuildSimpleBaseSorts(query.Sort);
            var searchRequest = new SearchRequest<SearchDocumentResponseModel>(ElasticUtils.BuildIndexName(settings))
            {
                Query = queryContainer,
                Sort = sorts
            };

            // The query model is passed along so the helper can apply its paging to the request.
            var res = await client.GetPagedAsync(searchRequest, query);
            return res;
        }

        /// <summary>
        /// Clauses are joined with the NEST &amp; operator, which makes them all required; in NEST
        /// an &amp; with a conditionless or null container keeps the other side, so a helper that
        /// returns nothing adds no filter.
        /// </summary>
        public virtual QueryContainer BuildSimpleNodeQuery(Guid applicationId, NodeQueryModel query)
        {
            var queryContainer = _nodeEsQueryHepper.BuildSimpleNodeQuery(query, applicationId);

            // The access filter is added only when users or roles are given; either list being
            // non-null is enough.
            if (query.Roles != null || query.Users != null)
            {
                queryContainer = queryContainer & _esQueryHelper.BuildUserRoleExpression(query.Users, query.Roles, query.IncludeEmptyACL, query.IncludeEditableOnly, query.IncludeManageOnly, query.MinimumShouldMatch);
            }

            queryContainer = queryContainer & this.BuildTextSearchQuery(query);
            queryContainer = queryContainer & _nodeEsQueryHepper.BuildParentIdExpression(query);

            // Restricts hits to documents whose originalType keyword equals "NodeEntity", so
            // documents of other entity types in the same index are excluded.
            queryContainer = queryContainer & new TermQuery() { Field = Infer.Field<SearchDocumentResponseModel>(x => x.Suffix("originalType").Suffix("keyword")), Value = typeof(NodeEntity).Name };
            return queryContainer;
        }

        public override async Task<NodeEntity?> SaveKeywordsAsync(Guid applicationId, Guid nodeId, string content, RequestUser actor)
        {
            // Indexing runs after the base save even if it returns null, so the index is refreshed
            // from whatever state the save left.
            var res = await base.SaveKeywordsAsync(applicationId, nodeId, content, actor);
            await this._nodeMngIndexer.IndexNode(applicationId, nodeId);
            return res;
        }
        public override async Task<NodeEntity?> SaveContentAsync(Guid applicationId, Guid nodeId, string content, RequestUser actor)
        {
            var res = await base.SaveContentAsync(applicationId, nodeId, content, actor);
            await this._nodeMngIndexer.IndexNode(applicationId, nodeId);
            return res;
        }

        public override async Task<int> SaveIsSearchableAsync(Guid applicationId, List<Guid> nodeIds, bool isSearchable, RequestUser actor)
        {
            var res = await base.SaveIsSearchableAsync(applicationId, nodeIds, isSearchable, actor);
            // All requested ids are re-indexed, not only the count the base reports as updated.
            await this._nodeMngIndexer.IndexNodes(applicationId, nodeIds);
            return res;
        }

        /// <summary>
        /// Override point for subclasses that need a different full-text clause.
        /// </summary>
        protected virtual QueryContainer BuildTextSearchQuery(NodeQueryModel query)
        {
            return this._nodeEsQueryHepper.BuildTextSearchQuery(query);
        }

        protected virtual async Task<IEnumerable<NodeEntity>> ConvertSearchDocumentsToNodeEntities(Guid applicationId, IEnumerable<SearchDocumentResponseModel> searchDocuments)
        {
            // Ids that are not GUIDs are skipped; the remaining ids are reloaded from the
            // database, so the returned entities reflect stored data rather than the indexed copy.
            var nodeIds = searchDocuments.Where(x => Guid.TryParse(x.Id, out _)).Select(x => Guid.Parse(x.Id)).ToList();

            return await base.ListByIdsAsync(applicationId, nodeIds);
        }
    }
}
