/*
 * Extends the base client setup so that each built client first ensures the index named from the
 * settings exists, creating it with field mappings inferred from SearchDocument when absent.
 */
using Microsoft.Extensions.Logging;
using Nest;
using GALREVAN.Framework.ElasticSearch.Configs;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Entities;
using System;
using System.Threading.Tasks;

namespace GALREVAN.IndexedFileService.Business.SearchServices
{
    public class ESSearchServiceEx : ESSearchService
    {
        public ESSearchServiceEx(IElasticSearchSettingResolver searchServiceSettingsResolver, ILogger<ESSearchService> logger) : base(searchServiceSettingsResolver, logger)
        {
        }

        protected override async Task<ElasticClient> BuildClient(ElasticSearchSettings settings)
        {
            var client = await base.BuildClient(settings);

            var indexName = this.BuildIndexName(settings);

            // Creation only happens when the index is missing, so repeated builds leave an
            // existing index and its mapping unchanged.
            if (!client.Indices.Exists(indexName).Exists)
            {
                // AutoMap derives field types from SearchDocument's properties.
                client.Indices.Create(indexName, c => c.Map<SearchDocument>(mm => mm.AutoMap()));
            }

            return client;
        }
    }
}
