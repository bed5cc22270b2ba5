using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Business;

namespace GALREVAN.FileManagementService.Business
{
    /// <summary>
    /// Runs, in <see cref="Order"/>, before <see cref="INodeService.SaveAsync"/> stores a node.
    /// </summary>
    public interface INodeBeforeSavedInterceptor
    {
        int Order { get; set; }

        Task Intercept(Guid applicationId, NodeEntity oldNodeEntity, NodeEntity updatedNodeEntity, RequestUser actor);
    }
}
