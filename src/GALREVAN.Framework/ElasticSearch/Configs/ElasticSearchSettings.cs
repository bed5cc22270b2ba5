namespace GALREVAN.Framework.ElasticSearch.Configs
{
    /// <summary>
    /// The "ElasticSearchSettings" configuration section.
    /// </summary>
    public class ElasticSearchSettings
    {
        public string Url { get; set; }

        public string IndexName { get; set; }
    }
}
