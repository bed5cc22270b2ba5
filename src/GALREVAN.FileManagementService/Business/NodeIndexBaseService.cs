/*
 * Adds no behaviour of its own: it exposes the NodeBaseService logic as an INodeBaseService and
 * passes every dependency through to that base constructor.
 */
using GALREVAN.FileManagementService.Business.Permissions;

namespace GALREVAN.FileManagementService.Business;

public class NodeIndexBaseService : NodeBaseService, INodeBaseService
{
    public NodeIndexBaseService(FileSettings fileSettings,
        INodeService nodeService,
        INodeRepository nodeRepository,
        IFileRepository fileRepository,
        IPermissionValidatorResolver permissionValidatorResolver)
        : base(fileSettings, nodeService, nodeRepository, fileRepository, permissionValidatorResolver)
    {
    }
}
