/*
 * Stores one metadata row per application, node and field name. When a row for that key exists,
 * the given entity takes over its Id and replaces it; otherwise the entity is added with its own
 * Id, or a new one when it has none.
 */
using GALREVAN.FileManagementService.Entities;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.FileManagementService.Business
{
    public class MetadataRepository : IMetadataRepository
    {
        private readonly FileManagementDbContext _dbContext;

        public MetadataRepository(FileManagementDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        public virtual async Task<MetadataEntity> SaveAsync(Guid applicationId, MetadataEntity metadata)
        {
            var stored = await _dbContext.Metadata.FirstOrDefaultAsync(x => x.ApplicationId == applicationId
                && x.NodeId == metadata.NodeId && x.FieldName == metadata.FieldName);
            metadata.ApplicationId = applicationId;
            // The stored Id wins over the caller's, so saving the same field again replaces its
            // row instead of adding a second one.
            metadata.Id = stored?.Id ?? (metadata.Id == Guid.Empty ? Guid.NewGuid() : metadata.Id);
            if (stored == null)
            {
                _dbContext.Add(metadata);
            }
            else
            {
                _dbContext.Update(metadata);
            }

            await _dbContext.SaveChangesAsync();
            // Clearing the tracker detaches the saved entity, so a later Add or Update of the same
            // Id in this context does not clash with it.
            _dbContext.ChangeTracker.Clear();
            return metadata;
        }
    }
}
