/*
 * Declares work-content operations of one application: paged listing, an id-object projection,
 * loading by ids, a batch or single save, and a delete.
 */
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Common;

namespace GALREVAN.FileManagementService.Business
{
    public interface IWorkContentService
    {
        Task<Pagination<WorkContentEntity>> GetAllAsync(Guid applicationId, WorkContentQueryModel query);

        Task<IEnumerable<WorkContentIdObject>> ListIdObjectsAsync(Guid applicationId, WorkContentQueryModel query);

        Task<IEnumerable<WorkContentEntity>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> ids);

        /// <summary>
        /// The batch save takes an optional actor id, while the single save and the delete require
        /// one.
        /// </summary>
        Task<IEnumerable<WorkContentEntity>> SaveAsync(Guid applicationId, IEnumerable<WorkContentEntity> workContents, Guid? actorId);

        Task<WorkContentEntity> SaveAsync(Guid applicationId, WorkContentEntity workContent, Guid actorId);

        Task<WorkContentEntity> DeleteAsync(Guid applicationId, Guid workContentId, Guid actorId);
    }
}
