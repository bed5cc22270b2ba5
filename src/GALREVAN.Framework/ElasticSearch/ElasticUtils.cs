/*
 * Builds and caches Elasticsearch clients and runs paged searches. Clients are cached per URL for
 * the life of the process. GetPagedAsync turns a PaginationRequest into from and size on the
 * request and wraps the hits in a Pagination.
 */
using System.Collections.Concurrent;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.ElasticSearch.Configs;
using Nest;

namespace GALREVAN.Framework.ElasticSearch
{
    public static class ElasticUtils
    {
        /// <summary>
        /// The cache is static and never cleared, so one client per distinct URL lives as long as
        /// the process.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ElasticClient> Clients = new();

        public static ElasticClient BuildClient(ElasticSearchSettings settings)
        {
            // Settings with the same Url share a client; a null Url makes GetOrAdd throw
            // ArgumentNullException.
            return Clients.GetOrAdd(settings.Url, url => new ElasticClient(new ConnectionSettings(new Uri(url))));
        }

        public static string BuildIndexName(ElasticSearchSettings settings)
        {
            // Elasticsearch index names must be lower case, so "FilesIndex" becomes "filesindex";
            // a null IndexName stays null.
            return settings.IndexName?.ToLowerInvariant();
        }

        public static async Task<Pagination<T>> GetPagedAsync<T>(this ElasticClient client, SearchRequest<T> request,
            PaginationRequest pagination) where T : class
        {
            // A page of 0 or less is raised to 1, and a missing page means page 1.
            var currentPage = Math.Max(pagination.CurrentPage ?? 1, 1);
            var pageSize = pagination.PageSize ?? PaginationRequest.DefaultPageSize;
            // Page 3 with a size of 20 gives From 40, skipping the first two pages.
            request.From = (currentPage - 1) * pageSize;
            request.Size = pageSize;
            // Without this, Elasticsearch caps the reported total at 10,000, which would make the
            // page counts wrong for large result sets.
            request.TrackTotalHits = true;

            var response = await client.SearchAsync<T>(request);
            if (!response.IsValid)
            {
                // An invalid response is raised as an exception with the client's debug text,
                // rather than returned as an empty page.
                throw new InvalidOperationException("The search failed: " + response.DebugInformation,
                    response.OriginalException);
            }

            // The total is a long and is cast to int here.
            return new Pagination<T>(response.Documents, (int)response.Total, currentPage, pageSize);
        }
    }
}
