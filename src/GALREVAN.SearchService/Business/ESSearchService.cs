/*
 * Writes search documents to, and deletes them from, the search engine configured for an
 * application. Each call first resolves the settings by application id, then builds a client and
 * an index name through IElasticClientBuilder and sends one request. Missing settings make a call
 * return before any client is built. A response that is not valid is logged with its debug
 * information and turned into null. The client and the index name come from the helper methods at
 * the end.
 */
using GALREVAN.Framework.ElasticSearch;
using GALREVAN.Framework.ElasticSearch.Configs;
using GALREVAN.SearchService.Common;
using GALREVAN.SearchService.Entities;
using Microsoft.Extensions.Logging;
using Nest;

namespace GALREVAN.SearchService.Business
{
    /// <summary>
    /// Writes search documents into the index of the application's search engine.
    /// </summary>
    public class ESSearchService
    {
        private readonly IElasticSearchSettingResolver _searchServiceSettingsResolver;
        private readonly IElasticClientBuilder _elasticClientBuilder;
        private readonly ILogger<ESSearchService> _logger;

        /// <summary>
        /// Uses a new ElasticClientBuilder and passes no query helper.
        /// </summary>
        public ESSearchService(IElasticSearchSettingResolver searchServiceSettingsResolver, ILogger<ESSearchService> logger)
            : this(searchServiceSettingsResolver, new ElasticClientBuilder(), null, logger)
        {
        }

        public ESSearchService(IElasticSearchSettingResolver searchServiceSettingsResolver,
            IElasticClientBuilder elasticClientBuilder, IEsQueryHelper esQueryHelper, ILogger<ESSearchService> logger)
        {
            _searchServiceSettingsResolver = searchServiceSettingsResolver;
            _elasticClientBuilder = elasticClientBuilder;
            _logger = logger;
        }

        /// <summary>The ids of the indexed documents; empty when no search engine is set, null when the call failed.</summary>
        public virtual async Task<IEnumerable<string>> IndexAsync(Guid applicationId, IEnumerable<SearchDocumentResponseModel> documents)
        {
            var settings = _searchServiceSettingsResolver.GetSetting(applicationId.ToString());
            // The sequence is materialized once, so the emptiness check, the bulk request and the
            // logged count all see the same items without enumerating the input again.
            var list = documents.ToList();
            if (settings == null || !list.Any())
            {
                return new List<string>();
            }

            var client = await BuildClient(settings);
            // Every document goes into the single index named by the settings, with its own Id as
            // the engine id. Indexing an object with the same Id again therefore replaces the
            // stored document.
            var response = await client.BulkAsync(b => b.Index(BuildIndexName(settings))
                .IndexMany<SearchDocument>(list, (descriptor, document) => descriptor.Id(document.Id)));
            if (!response.IsValid)
            {
                _logger.LogError("Failed to index {Count} document(s): {Error}", list.Count, response.DebugInformation);
                return null;
            }

            // The returned ids follow the items of the bulk response.
            return response.Items.Select(x => x.Id).ToList();
        }

        /// <summary>The id of the deleted document; null when no search engine is set or the call failed.</summary>
        public virtual async Task<string> DeleteAsync(Guid applicationId, string id)
        {
            var settings = _searchServiceSettingsResolver.GetSetting(applicationId.ToString());
            if (settings == null)
            {
                return null;
            }

            var client = await BuildClient(settings);
            // Deletes by id from the same index that IndexAsync writes to.
            var response = await client.DeleteAsync<SearchDocument>(id, d => d.Index(BuildIndexName(settings)));
            if (!response.IsValid)
            {
                _logger.LogError("Failed to delete the document {Id}: {Error}", id, response.DebugInformation);
                return null;
            }

            return response.Id;
        }

        protected virtual Task<ElasticClient> BuildClient(ElasticSearchSettings settings)
        {
            return _elasticClientBuilder.BuildClient(settings);
        }

        protected string BuildIndexName(ElasticSearchSettings settings)
        {
            return _elasticClientBuilder.BuildIndexName(settings);
        }
    }
}
