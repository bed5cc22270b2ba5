/*
 * Declares node storage for one application: finding one node, soft-deleted ones included on
 * request, counting and listing pages for indexing, a paged listing with a total, loading by ids,
 * and saving a batch.
 */
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Common;

namespace GALREVAN.FileManagementService.Business
{
    public interface INodeRepository
    {
        Task<NodeEntity> FindAsync(Guid applicationId, Guid id, bool includeDeleted = false);

        /// <summary>Counts what <see cref="ListAllAsync"/> pages through for the indexer, deleted rows included.</summary>
        Task<int> GetCountAsync(Guid applicationId, NodeQueryModel query);

        /// <summary>
        /// includeDeleted chooses whether soft-deleted nodes can appear in the page.
        /// </summary>
        Task<IEnumerable<NodeEntity>> ListAllAsync(Guid applicationId, NodeQueryModel query, bool includeDeleted);

        Task<Pagination<NodeEntity>> GetAllAsync(Guid applicationId, NodeQueryModel query);

        Task<IEnumerable<NodeEntity>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> ids);

        Task<IEnumerable<NodeEntity>> SaveAsync(Guid applicationId, IEnumerable<NodeEntity> nodes);
    }
}
