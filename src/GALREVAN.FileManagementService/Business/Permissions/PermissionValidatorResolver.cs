/*
 * Implements the permission validator resolver contract, which has no members.
 */
namespace GALREVAN.FileManagementService.Business.Permissions
{
    public class PermissionValidatorResolver : IPermissionValidatorResolver
    {
    }
}
