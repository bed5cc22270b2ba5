using GALREVAN.FileManagementService.Entities;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.FileManagementService.Business
{
    /// <summary>
    /// The file-management tables on PostgreSQL; the schema comes from this model (EnsureCreated).
    /// </summary>
    public class FileManagementDbContext : DbContext
    {
        public FileManagementDbContext(DbContextOptions<FileManagementDbContext> options) : base(options)
        {
        }

        public DbSet<NodeEntity> Nodes => Set<NodeEntity>();

        public DbSet<FileEntity> Files => Set<FileEntity>();

        public DbSet<WorkContentEntity> WorkContents => Set<WorkContentEntity>();

        public DbSet<NodeContentEntity> NodeContents => Set<NodeContentEntity>();

        public DbSet<MetadataEntity> Metadata => Set<MetadataEntity>();

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Any text may be empty: the entities are compiled with nullable annotations.
            foreach (var property in modelBuilder.Model.GetEntityTypes().SelectMany(x => x.GetProperties())
                         .Where(x => x.ClrType == typeof(string)))
            {
                property.IsNullable = true;
            }
        }
    }
}
