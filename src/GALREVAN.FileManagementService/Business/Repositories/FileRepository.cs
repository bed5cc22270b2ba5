/*
 * Stores files with the shared node-base repository, adding a paged listing of one application's
 * live files, filtered by Id and ListId and sorted by the query's sort string.
 */
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Common;

namespace GALREVAN.FileManagementService.Business
{
    public class FileRepository : NodeBaseRepository<FileEntity>, IFileRepository
    {
        public FileRepository(FileManagementDbContext dbContext) : base(dbContext)
        {
        }

        public virtual Task<Pagination<FileEntity>> GetAllAsync(Guid applicationId, FileQueryModel query)
        {
            return GetPageAsync(Filter(Query(applicationId, false), query), query);
        }

        /// <summary>
        /// Loads through the base repository, returning live files in the order of the given ids.
        /// </summary>
        public virtual Task<IEnumerable<FileEntity>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> ids, FileQueryModel query = null)
        {
            return base.ListByIdsAsync(applicationId, ids);
        }
    }
}
