/*
 * Registers the search engine components in the container. The settings resolver, client builder,
 * query helper and document builder are singletons, and ESSearchService is scoped.
 */
using GALREVAN.Framework.ElasticSearch;
using GALREVAN.SearchService.Common;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.SearchService.Business
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// The search engine side: its settings ("ElasticSearchSettings"), clients, query helper and the service that
        /// writes documents.
        /// </summary>
        public static IServiceCollection RegisterSearchComponents(this IServiceCollection services,
            IConfiguration configuration)
        {
            // The resolver is created here with the given configuration, and that one instance is
            // shared.
            services.AddSingleton<IElasticSearchSettingResolver>(new ElasticSearchSettingResolver(configuration));
            services.AddSingleton<IElasticClientBuilder, ElasticClientBuilder>();
            services.AddSingleton<IEsQueryHelper, EsQueryHelper>();
            // An open generic registration, so ISearchDocumentBuilder<X> resolves to
            // DefaultSearchDocumentBuilder<X> for any X.
            services.AddSingleton(typeof(ISearchDocumentBuilder<>), typeof(DefaultSearchDocumentBuilder<>));
            // Scoped, so each scope gets its own instance, built over the singleton settings
            // resolver and client builder.
            services.AddScoped<ESSearchService>();

            return services;
        }
    }
}
