using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Business;

namespace GALREVAN.FileManagementService.Business.Nodes.Interceptors
{
    /// <summary>
    /// Runs, in <see cref="Order"/>, after <see cref="INodeService.DeleteAsync"/> deleted a node.
    /// </summary>
    public interface INodeAfterDeletedInterceptor
    {
        int Order { get; set; }

        /// <summary>
        /// The actor is the RequestUser on whose behalf the deletion runs.
        /// </summary>
        Task Intercept(Guid applicationId, NodeEntity deletedNode, RequestUser actor);
    }
}
