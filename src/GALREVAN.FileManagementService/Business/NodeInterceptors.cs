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

    /// <summary>
    /// Runs, in <see cref="Order"/>, after <see cref="INodeService.SaveAsync"/> stored a node.
    /// </summary>
    public interface INodeAfterSavedInterceptor
    {
        int Order { get; set; }

        Task Intercept(Guid applicationId, NodeEntity oldNodeEntity, NodeEntity updatedNodeEntity, RequestUser actor);
    }
}

namespace GALREVAN.FileManagementService.Business.Nodes.Interceptors
{
    /// <summary>
    /// Runs, in <see cref="Order"/>, before <see cref="INodeService.DeleteAsync"/> deletes a node.
    /// </summary>
    public interface INodeBeforeDeletedInterceptor
    {
        int Order { get; set; }

        Task Intercept(Guid applicationId, NodeEntity node, RequestUser actor);
    }

    /// <summary>
    /// Runs, in <see cref="Order"/>, after <see cref="INodeService.DeleteAsync"/> deleted a node.
    /// </summary>
    public interface INodeAfterDeletedInterceptor
    {
        int Order { get; set; }

        Task Intercept(Guid applicationId, NodeEntity deletedNode, RequestUser actor);
    }
}

namespace GALREVAN.FileManagementService.Business.Interceptors
{
    /// <summary>
    /// Runs, in <see cref="Order"/>, after <see cref="IMetadataService.SaveAsync"/> stored a metadata field.
    /// </summary>
    public interface IMetadataAfterSavedInterceptor
    {
        int Order { get; set; }

        Task Intercept(Guid applicationId, MetadataEntity updatedMetadataEntity, RequestUser actor);

        Task Intercept(Guid applicationId, IEnumerable<Guid> changedNodeIds, RequestUser actor);
    }

    public interface IMetadataAfterDeletedInterceptor
    {
    }
}
