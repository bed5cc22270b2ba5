using GALREVAN.Framework.ElasticSearch.Configs;

namespace GALREVAN.SearchService.Business
{
    public interface IElasticSearchSettingResolver
    {
        /// <summary>The search engine of the application; null when none is configured.</summary>
        ElasticSearchSettings GetSetting(string applicationId);
    }
}
