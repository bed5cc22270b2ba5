/*
 * Declares file storage for one application: finding one file, paged listing by a file query,
 * loading by ids with an optional query, and saving a batch.
 */
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Common;

namespace GALREVAN.FileManagementService.Business
{
    public interface IFileRepository
    {
        Task<FileEntity> FindAsync(Guid applicationId, Guid id);

        Task<Pagination<FileEntity>> GetAllAsync(Guid applicationId, FileQueryModel query);

        Task<IEnumerable<FileEntity>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> ids, FileQueryModel query = null);

        Task<IEnumerable<FileEntity>> SaveAsync(Guid applicationId, IEnumerable<FileEntity> files);
    }
}
