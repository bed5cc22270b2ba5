/*
 * Declares read access to the node contents of one application: finding one by id, counting, and
 * listing one page by a node-content query.
 */
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;

namespace GALREVAN.FileManagementService.Business
{
    public interface INodeContentRepository
    {
        Task<NodeContentEntity> FindAsync(Guid applicationId, Guid id);

        Task<int> GetCountAsync(Guid applicationId, NodeContentQueryModel query);

        Task<IEnumerable<NodeContentEntity>> ListAllAsync(Guid applicationId, NodeContentQueryModel query);
    }
}
