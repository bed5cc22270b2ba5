/*
 * Resolves the search engine settings from configuration. It binds the ElasticSearchSettings
 * section again on every call and ignores the application id, so all applications share one engine
 * and one index.
 */
using GALREVAN.Framework.ElasticSearch.Configs;
using Microsoft.Extensions.Configuration;

namespace GALREVAN.SearchService.Business
{
    /// <summary>
    /// The "ElasticSearchSettings" configuration section, one index for all applications.
    /// </summary>
    public class ElasticSearchSettingResolver : IElasticSearchSettingResolver
    {
        private readonly IConfiguration _configuration;

        public ElasticSearchSettingResolver(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public virtual ElasticSearchSettings GetSetting(string applicationId)
        {
            var settings = _configuration.GetSection(nameof(ElasticSearchSettings)).Get<ElasticSearchSettings>();
            // A missing section, or a blank Url, gives null, which ESSearchService treats as no
            // search engine.
            return string.IsNullOrWhiteSpace(settings?.Url) ? null : settings;
        }
    }
}
