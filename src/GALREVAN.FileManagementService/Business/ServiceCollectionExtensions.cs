/*
 * Registers the file-management data layer in dependency injection. The PostgreSQL DbContext reads
 * without change tracking. Repositories and services are scoped, so each request scope gets its
 * own set sharing one DbContext. FileSettings and the permission validator resolver are
 * singletons.
 */
using GALREVAN.FileManagementService.Business.Permissions;
using GALREVAN.Framework.Common.Configs;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.FileManagementService.Business
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// The file-management data layer: the database (connection string from "DBSettings"), its repositories
        /// and services.
        /// </summary>
        public static IServiceCollection RegisterFileManagementComponents(this IServiceCollection services,
            IConfiguration configuration)
        {
            // A missing "DBSettings" section gives an empty DBSettings, so ConnectionString is
            // null rather than the Get call returning null.
            var dbSettings = configuration.GetSection(nameof(DBSettings)).Get<DBSettings>() ?? new DBSettings();
            // With NoTracking, entities that are read are not tracked by the context, so edits to
            // them are only written when a repository attaches or updates them explicitly.
            services.AddDbContext<FileManagementDbContext>(options => options
                .UseNpgsql(dbSettings.ConnectionString)
                .UseQueryTrackingBehavior(QueryTrackingBehavior.NoTracking));

            services.AddSingleton<FileSettings>();
            // As a singleton, the resolver cannot take scoped services such as the DbContext or
            // the repositories through its constructor.
            services.AddSingleton<IPermissionValidatorResolver, PermissionValidatorResolver>();
            // AddDbContext registers the context as scoped, which is why these repositories are
            // scoped and not singletons.
            services.AddScoped<INodeRepository, NodeRepository>();
            services.AddScoped<IFileRepository, FileRepository>();
            services.AddScoped<IWorkContentRepository, WorkContentRepository>();
            services.AddScoped<INodeContentRepository, NodeContentRepository>();
            services.AddScoped<IMetadataRepository, MetadataRepository>();
            services.AddScoped<INodeService, NodeService>();
            services.AddScoped<INodeBaseService, NodeBaseService>();
            services.AddScoped<IWorkContentService, WorkContentService>();
            services.AddScoped<IMetadataService, MetadataService>();

            return services;
        }
    }
}
