/*
 * Builds the Elasticsearch client and index name from ElasticSearchSettings; ElasticClientBuilder
 * is an implementation.
 */
using GALREVAN.Framework.ElasticSearch.Configs;
using Nest;

namespace GALREVAN.Framework.ElasticSearch
{
    public interface IElasticClientBuilder
    {
        Task<ElasticClient> BuildClient(ElasticSearchSettings settings);

        string BuildIndexName(ElasticSearchSettings settings);
    }
}
