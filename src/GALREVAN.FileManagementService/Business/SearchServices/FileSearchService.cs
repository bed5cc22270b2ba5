/*
 * Runs Elasticsearch searches over file documents, one application at a time. The application id
 * is used to resolve a setting, and from that setting both an Elasticsearch client and an index
 * name are built. FilterAsync turns each filled-in field of a FileSearchQueryModel into a query
 * clause and ANDs them together. It adds a separate user/role access query and returns a page of
 * results. FindAsync reads a single document by its id. Both methods return null instead of
 * querying when no setting is found for the application.
 */
using Microsoft.Extensions.Logging;
using Nest;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.FileManagementService.Common;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.ElasticSearch;
using GALREVAN.Framework.ElasticSearch.Configs;
using GALREVAN.Metadata.Models.Query;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Common;
using GALREVAN.SearchService.Entities;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.FileManagementService.Business.SearchServices
{
    /// <summary>
    /// Passes its shared dependencies to the ESSearchService base and also keeps its own references
    /// to them, so these methods can use them directly.
    /// </summary>
    public class FileSearchService : ESSearchService, IFileSearchService
    {
        private readonly IElasticSearchSettingResolver _searchSettingResolver;
        private readonly IElasticClientBuilder _elasticClientBuilder;
        private readonly GALREVAN.SearchService.Common.IEsQueryHelper _esQueryHelper;
        private readonly INodeEsQueryHepper _nodeEsQueryHepper;
        private readonly ILogger<FileSearchService> _logger;


        public FileSearchService(
            IElasticSearchSettingResolver searchServiceSettingsResolver,
            IElasticClientBuilder elasticClientBuilder,
            GALREVAN.SearchService.Common.IEsQueryHelper esQueryHelper,
            INodeEsQueryHepper nodeEsQueryHepper,
            ILogger<FileSearchService> logger) : base(searchServiceSettingsResolver, elasticClientBuilder, esQueryHelper, logger)
        {
            _esQueryHelper = esQueryHelper;
            _nodeEsQueryHepper = nodeEsQueryHepper;
            _logger = logger;
            _searchSettingResolver = searchServiceSettingsResolver;
            _elasticClientBuilder = elasticClientBuilder;
        }

        //Fetch node base on QueryString
        public virtual async Task<Pagination<SearchDocumentResponseModel>> FilterAsync(FileSearchQueryModel query)
        {
            // Forwards to the two-argument overload with no actor.
            return await FilterAsync(query, null);
        }

        /// <summary>
        /// Full text search method
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public virtual async Task<Pagination<SearchDocumentResponseModel>> FilterAsync(FileSearchQueryModel query, RequestUser? actor)
        {
            // This one string is used twice: as the key for looking up settings and as the exact
            // value matched against ApplicationId.keyword.
            var applicationId = query.ApplicationId.ToString();
            var setting = _searchSettingResolver.GetSetting(applicationId);

            if (setting is null)
            {
                // The result is null, not an empty page, so callers must check for null.
                return null;
            }

            var client = await _elasticClientBuilder.BuildClient(setting);
            // Starting from null works because NEST's & operator treats a null side as absent. The
            // first clause then becomes the whole query, and it limits every search to the
            // application's exact keyword id.
            QueryContainer fullIndentifierQuery = null;
            fullIndentifierQuery &= new MatchQuery() { Field = Infer.Field<SearchDocumentResponseModel>(x => x.ApplicationId.Suffix("keyword")), Query = applicationId };


            if (!string.IsNullOrEmpty(query.Name))
            {
                // MinimumShouldMatch is a percentage of the name's terms. For example, 75 with a
                // four-term name means at least three terms must match the title.
                fullIndentifierQuery &= new MatchQuery() { Field = Infer.Field<SearchDocumentResponseModel>(x => x.Title), Query = query.Name, MinimumShouldMatch = MinimumShouldMatch.Percentage(query.MinimumShouldMatch) };
            }

            if (query.Id != null)
            {
                // With 100 percent, every term analysed from the id string must match.
                fullIndentifierQuery &= new MatchQuery() { Field = Infer.Field<SearchDocumentResponseModel>(x => x.Id), Query = query.Id.Value.ToString(), MinimumShouldMatch = MinimumShouldMatch.Percentage(100) };
            }

            if (query.ListId != null && query.ListId.Any())
            {
                // All ids are joined into one space-separated string with no MinimumShouldMatch
                // set. The match query's default operator is used, so not every term is required.
                fullIndentifierQuery &= new MatchQuery() { Field = Infer.Field<SearchDocumentResponseModel>(x => x.Id), Query = string.Join(" ", query.ListId) };
            }

            if (!string.IsNullOrWhiteSpace(query.FullTextSearch))
            {
                // The full-text clause is built by the node query helper, which gets the whole
                // query model.
                fullIndentifierQuery &= _nodeEsQueryHepper.BuildTextSearchQuery(query);
            }

            if (query.IsPublish != null)
            {
                // bool.ToString sends "True" or "False", matched against the analysed IsPublish
                // property.
                fullIndentifierQuery &= new MatchQuery() { Field = Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties.Suffix("IsPublish")), Query = query.IsPublish.Value.ToString() };
            }

            if (query.IsSearchable != null)
            {
                // Unlike IsPublish, this targets the keyword subfield, so the indexed text must
                // equal "True" or "False" exactly.
                fullIndentifierQuery &= new MatchQuery() { Field = Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties.Suffix("IsSearchable").Suffix("keyword")), Query = query.IsSearchable.Value.ToString() };
            }

            if (query.OwnerId != null)
            {
                fullIndentifierQuery &= new MatchQuery() { Field = Infer.Field<SearchDocumentResponseModel>(x => x.OwnerId), Query = query.OwnerId.Value.ToString(), MinimumShouldMatch = MinimumShouldMatch.Percentage(100) };
            }

            if (!string.IsNullOrWhiteSpace(query.Type))
            {
                fullIndentifierQuery &= new MatchQuery() { Field = Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties.Suffix("Type")), Query = query.Type, MinimumShouldMatch = MinimumShouldMatch.Percentage(100) };
            }

            /// <summary>
            /// Query the folder, build the query follow the folder.
            /// </summary>
            if (query.ParentId != null)
            {
                // Matches the parent id against the document's ParentIds field, which restricts
                // results to items found under that folder.
                fullIndentifierQuery &= new MatchQuery() { Field = Infer.Field<SearchDocumentResponseModel>(x => x.ParentIds), Query = query.ParentId.Value.ToString(), MinimumShouldMatch = MinimumShouldMatch.Percentage(100) };
            }

            /// <summary>
            /// Property search
            /// </summary>
            if (query.Property != null && query.Property.Any())
            {
                foreach (var keyValuePair in query.Property)
                {
                    // Each key becomes the field AdditionProperties.<key>. Since every pair is
                    // ANDed, a document must match all of the given properties.
                    fullIndentifierQuery &= new MatchQuery() { Field = Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties.Suffix(keyValuePair.Key)), Query = keyValuePair.Value };
                }
            }


            /// <summary>
            /// Take metadata search
            /// </summary>
            if (query.Metadata != null && query.Metadata.Any())
            {
                foreach (var keyValuePair in query.Metadata)
                {
                    // Works like the property loop, but on Metadata.<key> fields.
                    fullIndentifierQuery &= new MatchQuery() { Field = Infer.Field<SearchDocumentResponseModel>(x => x.Metadata.Suffix(keyValuePair.Key)), Query = keyValuePair.Value };
                }
            }

            /// <summary>
            /// Metadata Search Query
            /// </summary>
            if (query.MetaDataQueries != null && query.MetaDataQueries.Any())
            {
                // Structured metadata conditions are built by the helper, using the same
                // MinimumShouldMatch percentage as the name search.
                fullIndentifierQuery &= _esQueryHelper.BuildMetadataSearch(query.MetaDataQueries, query.MinimumShouldMatch);
            }

            /// <summary>
            /// Labels search
            /// </summary>
            if (query.Labels != null && query.Labels.Any())
            {
                // Labels are joined with spaces into one match query, just as ListId is.
                fullIndentifierQuery &= new MatchQuery() { Field = Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties.Suffix("Labels")), Query = string.Join(" ", query.Labels) };
            }


            // The date filter applies only when DateFrom is strictly earlier than DateTo. Equal
            // values, including two unset defaults, skip it.
            if (query.DateFrom < query.DateTo)
            {
                string format = "yyyy-MM-dd";
                // Both bounds are cut to whole days and are inclusive, so a range from one day to
                // the next covers both days completely.
                fullIndentifierQuery &= new DateRangeQuery()
                {
                    Name = "create_query",
                    Field = Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties.Suffix("CreatedOnDate")),
                    GreaterThanOrEqualTo = query.DateFrom.ToString(format), // yyyy-MM-dd is required format for DateMath
                    LessThanOrEqualTo = query.DateTo.ToString(format), // yyyy-MM-dd is required format for DateMath
                    Format = format
                };
            }

            // Stays null when neither Roles nor Users is given. The request then has no access
            // clause, only the filters above.
            QueryContainer securedQuery = null;
            if (query.Roles != null || query.Users != null)
            {
                // The access query is built from users, roles, the empty-ACL, editable-only and
                // manage-only flags, and the same MinimumShouldMatch value.
                securedQuery = _esQueryHelper.BuildUserRoleExpression(query.Users, query.Roles, query.IncludeEmptyACL, query.IncludeEditableOnly, query.IncludeManageOnly, query.MinimumShouldMatch);
            }

            // The index name comes from the same setting as the client, so the request and the
            // client refer to the same index.
            var request = new SearchRequest<SearchDocumentResponseModel>(_elasticClientBuilder.BuildIndexName(setting))
            {
                Query = new BoolQuery { Must = new QueryContainer[] { fullIndentifierQuery, securedQuery } },
            };

            // The query model is passed on as well, presumably to supply the paging values.
            return await client.GetPagedAsync(request, query);
        }

        /// <summary>
        /// Reads a single document by id from the application's index, not through a search.
        /// </summary>
        public async Task<SearchDocumentResponseModel> FindAsync(Guid applicationId, Guid id)
        {
            var appIdStr = applicationId.ToString();
            var setting = _searchSettingResolver.GetSetting(appIdStr);
            // Like FilterAsync, this returns null when the application has no setting.
            if (setting == null)
            {
                return null;
            }
            var indexName = _elasticClientBuilder.BuildIndexName(setting);
            var client = await _elasticClientBuilder.BuildClient(setting);
            var response = await client.GetAsync<SearchDocumentResponseModel>(id, d => d.Index(indexName));
            // Returns the stored source as it is. NEST leaves Source null when the document does
            // not exist.
            return response.Source;
        }
    }
}
