/*
 * Implements the node-base contract, which has no members; its constructor takes the settings, the
 * node service, the node and file repositories and a permission resolver.
 */
using GALREVAN.FileManagementService.Business.Permissions;

namespace GALREVAN.FileManagementService.Business
{
    public class NodeBaseService : INodeBaseService
    {
        public NodeBaseService(FileSettings fileSettings,
            INodeService nodeService,
            INodeRepository nodeRepository,
            IFileRepository fileRepository,
            IPermissionValidatorResolver permissionValidatorResolver)
        {
        }
    }
}
