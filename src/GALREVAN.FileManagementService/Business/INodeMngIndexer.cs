/*
 * Declares indexing of nodes and work contents into the search engine, on top of the generic
 * per-entity indexer it extends. Callers can index a whole application, or pick nodes by a start
 * page, a query model, a page number with size and sort, explicit ids, or entities already loaded.
 * A single indexed node can also be removed.
 */
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.SearchService.Business;

namespace GALREVAN.FileManagementService.Business
{
    /// <summary>
    /// Indexes nodes (file nodes as their files) and work contents into the search engine.
    /// </summary>
    public interface INodeMngIndexer : ISearchObjectIndexer<NodeEntity>
    {
        Task Index(Guid applicationId);

        Task IndexNodes(Guid applicationId);

        Task IndexNodes(Guid applicationId, int startPage);

        Task IndexNodes(Guid applicationId, int startPage, NodeQueryModel queryModel);

        Task IndexNodes(Guid applicationId, NodeQueryModel queryModel);

        Task IndexNodes(Guid applicationId, int currentPage, int pageSize, string sort);

        /// <summary>
        /// Two ways to name the nodes: by ids the indexer loads itself, or by entities the caller
        /// has already loaded.
        /// </summary>
        Task IndexNodes(Guid applicationId, IEnumerable<Guid> nodeIds);

        Task IndexNodes(Guid applicationId, IEnumerable<NodeEntity> nodes);

        Task IndexNode(Guid applicationId, Guid nodeId);

        Task IndexNode(Guid applicationId, NodeEntity node);

        Task IndexFiles(Guid applicationId);

        Task IndexWorkContent(Guid applicationId, WorkContentEntity content);

        Task IndexWorkContents(Guid applicationId, IEnumerable<WorkContentEntity> contents);

        Task IndexWorkContents(Guid applicationId, WorkContentQueryModel queryModel);

        Task IndexWorkContents(Guid applicationId, int currentPage, int pageSize, string sort);

        /// <summary>
        /// Removal takes a NodeBase, so a file entity and a node entity can both be passed.
        /// </summary>
        Task DeleteIndexedNode(Guid applicationId, NodeBase nodeBase);
    }
}
