/*
 * Wires the indexed file service into the dependency injection container. It first pulls in the
 * file management and search registrations, then adds per-entity search builders, converters,
 * getters and indexers, index-aware node, metadata and work content services, and reindexing
 * interceptors. These calls come after the two base registrations, so any service type registered
 * again here resolves to the implementation given here, because the container returns the last
 * registration.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Business.Interceptors;
using GALREVAN.FileManagementService.Business.Nodes.Interceptors;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.IndexedFileService.Business.SearchServices;
using GALREVAN.SearchService.Business;
using GALREVAN.FileManagementService.Business.Nodes;
using GALREVAN.FileManagementService.Business.SearchServices;

namespace GALREVAN.IndexedFileService.Business;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection RegisterFileIndexComponents(this IServiceCollection services,
        IConfiguration configuration)
    {
        services.RegisterFileManagementComponents(configuration);
        services.RegisterSearchComponents(configuration);
        services.AddSingleton<INodeEsQueryHepper, NodeEsQueryHepper>();
        services.AddScoped<ESSearchService, ESSearchServiceEx>();

        //register builders, converters, getter, indexer
        
        services.AddSingleton<ISearchDocumentBuilder<NodeEntity>,DefaultSearchDocumentBuilder<NodeEntity>>();
        // Builders are singletons shared by every scope, while the converters and getters that use
        // them are scoped.
        services.AddSingleton<ISearchDocumentBuilder<FileEntity>,DefaultSearchDocumentBuilder<FileEntity>>();
        services.AddSingleton<ISearchDocumentBuilder<WorkContentEntity>,DefaultSearchDocumentBuilder<WorkContentEntity>>();
        services.AddSingleton<ISearchDocumentBuilder<NodeContentEntity>,DefaultSearchDocumentBuilder<NodeContentEntity>>();
        services.AddScoped<ISearchDocumentConverter<NodeContentEntity>,
            NodeContentSearchDocumentConverter>();
        services.AddScoped<ISearchDocumentConverter<NodeEntity>,
            NodeSearchDocumentConverter>();
        // The converter bound here is the FileManagementService class. It is written with its full
        // name because a class with the same name in this project's SearchServices namespace is
        // also imported.
        services.AddScoped<ISearchDocumentConverter<FileEntity>,
            GALREVAN.FileManagementService.Business.SearchServices.FileSearchDocumentConverter>();
        services.AddScoped<ISearchDocumentConverter<WorkContentEntity>,
            WorkContentSearchDocumentConverter>();
        // Registered with object as the type argument, so it only answers requests for
        // ISearchDocumentConverter<object> and does not stand in for other entity types.
        services.AddScoped<ISearchDocumentConverter<object>,
            DefaultSearchDocumentConverter<object>>();
        services.AddScoped<ISearchObjectService<NodeEntity>,DefaultSearchObjectService<NodeEntity>>();
        services.AddScoped<ISearchObjectService<FileEntity>,DefaultSearchObjectService<FileEntity>>();
        services.AddScoped<ISearchObjectService<WorkContentEntity>,DefaultSearchObjectService<WorkContentEntity>>();
        services.AddScoped<ISearchObjectService<NodeContentEntity>,DefaultSearchObjectService<NodeContentEntity>>();
        // NodeMngIndexer is registered separately under three interfaces, so a single scope can
        // hold up to three distinct NodeMngIndexer instances rather than one shared object.
        services.AddScoped<ISearchIndexer,NodeMngIndexer>(); 
        services.AddScoped<ISearchObjectGetterService<NodeEntity>, NodeGetterService>();
        services.AddScoped<ISearchObjectGetterService<FileEntity>, FileGetterService>();
        services.AddScoped<ISearchObjectGetterService<WorkContentEntity>, WorkContentGetterService>();
        services.AddScoped<ISearchObjectGetterService<NodeContentEntity>, NodeContentGetterService>();
        services.AddScoped<ISearchObjectIndexer<NodeEntity>, NodeMngIndexer>();
        services.AddScoped<IObjectIndexer<NodeEntity>, DefaultObjectIndexer<NodeEntity>>();
        services.AddScoped<IObjectIndexer<FileEntity>, DefaultObjectIndexer<FileEntity>>();


        services.AddScoped<INodeService, DbIndexNodeService>();
        services.AddScoped<INodeBaseService, NodeIndexBaseService>();
        services.AddScoped<INodeMngIndexer, NodeMngIndexer>();
        services.AddScoped<INodeContentIndexer, NodeContentIndexer>();
        services.AddScoped<IMetadataService, IndexMetadataService>();
        // As a singleton, FileSearchService must not depend on any of the scoped services
        // registered here, or scope validation rejects it.
        services.AddSingleton<IFileSearchService,FileSearchService>();
        services.AddScoped<IWorkContentService, IndexWorkContentService>();

        // The interceptors are scoped, so each scope gets its own instances alongside the scoped
        // indexers they can use.
        services.AddScoped<INodeAfterDeletedInterceptor, ReindexNodeAfterDeletedInterceptor>();
        services.AddScoped<INodeAfterSavedInterceptor, ReindexAfterNodeSavedInterceptor>();
        services.AddScoped<IMetadataAfterSavedInterceptor, ReindexAfterMetadataSavedInterceptor>();

        return services;
    }
}
