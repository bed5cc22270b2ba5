/*
 * Declares saving one metadata field of a node within an application, on behalf of a user.
 */
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Business;

namespace GALREVAN.FileManagementService.Business
{
    public interface IMetadataService
    {
        Task<MetadataEntity> SaveAsync(Guid applicationId, MetadataEntity metadata, RequestUser actor);
    }
}
