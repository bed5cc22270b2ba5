/*
 * Declares the node operations of one application: paged listing, an id-only projection, loading
 * by ids, a full save, a delete, and updates of the keywords, the content or the searchable flag.
 * Every call that changes data takes the acting user.
 */
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities;

namespace GALREVAN.FileManagementService.Business
{
    public interface INodeService
    {
        Task<Pagination<NodeEntity>> GetAllAsync(Guid applicationId, NodeQueryModel query);

        Task<IEnumerable<BaseIdEntity>> ListIdObjectsAsync(Guid applicationId, NodeQueryModel query);

        Task<IEnumerable<NodeEntity>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> ids);

        Task<NodeEntity> SaveAsync(Guid applicationId, NodeEntity node, RequestUser actor);

        /// <summary>
        /// A null result means no node with the id was found.
        /// </summary>
        Task<NodeEntity?> DeleteAsync(Guid applicationId, Guid nodeId, RequestUser actor);

        Task<NodeEntity?> SaveKeywordsAsync(Guid applicationId, Guid nodeId, string content, RequestUser actor);

        Task<NodeEntity?> SaveContentAsync(Guid applicationId, Guid nodeId, string content, RequestUser actor);

        /// <summary>
        /// Returns how many nodes were updated.
        /// </summary>
        Task<int> SaveIsSearchableAsync(Guid applicationId, List<Guid> nodeIds, bool isSearchable, RequestUser actor);
    }
}
