/*
 * Declares work-content storage for one application: finding one, listing a page with or without
 * deleted rows, a paged listing with a total, loading by ids, and saving a batch.
 */
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Common;

namespace GALREVAN.FileManagementService.Business
{
    public interface IWorkContentRepository
    {
        Task<WorkContentEntity> FindAsync(Guid applicationId, Guid id);

        Task<IEnumerable<WorkContentEntity>> ListAllAsync(Guid applicationId, WorkContentQueryModel query, bool includeDeleted);

        Task<Pagination<WorkContentEntity>> GetAllAsync(Guid applicationId, WorkContentQueryModel query);

        Task<IEnumerable<WorkContentEntity>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> ids);

        Task<IEnumerable<WorkContentEntity>> SaveAsync(Guid applicationId, IEnumerable<WorkContentEntity> workContents);
    }
}
