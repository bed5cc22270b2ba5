using GALREVAN.FileManagementService.Entities;

namespace GALREVAN.FileManagementService.Business
{
    public interface IMetadataRepository
    {
        /// <summary>Stores the value of the node's field, replacing the one stored before.</summary>
        Task<MetadataEntity> SaveAsync(Guid applicationId, MetadataEntity metadata);
    }
}
