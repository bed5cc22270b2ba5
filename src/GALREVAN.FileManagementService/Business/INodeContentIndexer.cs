using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;

namespace GALREVAN.FileManagementService.Business
{
    /// <summary>
    /// Indexes the node paragraphs (<see cref="NodeContentEntity"/>) into the search engine.
    /// </summary>
    public interface INodeContentIndexer
    {
        /// <summary>Indexes every paragraph of the application, page by page.</summary>
        Task IndexNodeContents(Guid applicationId);

        /// <summary>Indexes the paragraphs from the given page on.</summary>
        Task IndexNodeContents(Guid applicationId, int startPage);

        /// <summary>Indexes the paragraphs the query finds, from the given page on.</summary>
        Task IndexNodeContents(Guid applicationId, int startPage, NodeContentQueryModel queryModel);

        /// <summary>Indexes one page of the paragraphs the query finds.</summary>
        Task IndexNodeContents(Guid applicationId, NodeContentQueryModel queryModel);

        /// <summary>Indexes the given paragraphs.</summary>
        Task IndexNodeContents(Guid applicationId, IEnumerable<NodeContentEntity> nodeContents, int currentPage);

        /// <summary>Indexes one paragraph.</summary>
        Task IndexNodeContent(Guid applicationId, NodeContentEntity nodeContent);
    }
}
