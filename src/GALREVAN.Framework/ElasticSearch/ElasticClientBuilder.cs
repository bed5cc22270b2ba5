/*
 * Implements IElasticClientBuilder by delegating to ElasticUtils; BuildClient returns an already
 * completed task holding the cached client.
 */
using GALREVAN.Framework.ElasticSearch.Configs;
using Nest;

namespace GALREVAN.Framework.ElasticSearch
{
    public class ElasticClientBuilder : IElasticClientBuilder
    {
        public virtual Task<ElasticClient> BuildClient(ElasticSearchSettings settings)
        {
            return Task.FromResult(ElasticUtils.BuildClient(settings));
        }

        public virtual string BuildIndexName(ElasticSearchSettings settings)
        {
            return ElasticUtils.BuildIndexName(settings);
        }
    }
}
