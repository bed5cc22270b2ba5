using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Business;

namespace GALREVAN.FileManagementService.Business
{
    /// <summary>
    /// Runs, in <see cref="Order"/>, after <see cref="INodeService.SaveAsync"/> stored a node.
    /// </summary>
    public interface INodeAfterSavedInterceptor
    {
        int Order { get; set; }

        Task Intercept(Guid applicationId, NodeEntity oldNodeEntity, NodeEntity updatedNodeEntity, RequestUser actor);
    }
}
