using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Business;

namespace GALREVAN.FileManagementService.Business.Nodes.Interceptors
{
    /// <summary>
    /// Runs, in <see cref="Order"/>, before <see cref="INodeService.DeleteAsync"/> deletes a node.
    /// </summary>
    public interface INodeBeforeDeletedInterceptor
    {
        /// <summary>
        /// Settable, so the running sequence can be changed after the interceptor is created.
        /// </summary>
        int Order { get; set; }

        /// <summary>
        /// Runs while the node is still present, before DeleteAsync removes it.
        /// </summary>
        Task Intercept(Guid applicationId, NodeEntity node, RequestUser actor);
    }
}
