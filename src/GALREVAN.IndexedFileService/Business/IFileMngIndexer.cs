/*
 * Declares the indexing jobs: single-node, node-list and whole-application node indexing,
 * whole-application file indexing, and removing a node's index entry.
 */
using GALREVAN.FileManagementService.Entities;

namespace GALREVAN.IndexedFileService.Business
{
    public interface IFileMngIndexer
    {
        Task IndexNode(Guid applicationId, NodeEntity node);

        Task IndexNodes(Guid applicationId, IEnumerable<NodeEntity> nodes);

        Task IndexNodes(Guid applicationId);

        Task IndexFiles(Guid applicationId);

        Task DeleteIndexedNode(Guid applicationId, NodeEntity node);
    }
}
