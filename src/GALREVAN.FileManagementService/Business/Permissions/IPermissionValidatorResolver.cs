/*
 * Declares a permission validator resolver contract with no members.
 */
namespace GALREVAN.FileManagementService.Business.Permissions
{
    public interface IPermissionValidatorResolver
    {
    }
}
