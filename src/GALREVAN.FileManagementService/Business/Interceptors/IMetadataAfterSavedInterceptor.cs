using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Business;

namespace GALREVAN.FileManagementService.Business.Interceptors
{
    /// <summary>
    /// Runs, in <see cref="Order"/>, after <see cref="IMetadataService.SaveAsync"/> stored a metadata field.
    /// </summary>
    public interface IMetadataAfterSavedInterceptor
    {
        /// <summary>
        /// Interceptors run in ascending Order after a save.
        /// </summary>
        int Order { get; set; }

        Task Intercept(Guid applicationId, MetadataEntity updatedMetadataEntity, RequestUser actor);

        /// <summary>
        /// Receives the ids of the nodes whose metadata changed, so they can be reindexed.
        /// </summary>
        Task Intercept(Guid applicationId, IEnumerable<Guid> changedNodeIds, RequestUser actor);
    }
}
