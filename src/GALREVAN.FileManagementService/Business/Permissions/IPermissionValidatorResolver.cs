namespace GALREVAN.FileManagementService.Business.Permissions
{
    public interface IPermissionValidatorResolver
    {
    }

    public class PermissionValidatorResolver : IPermissionValidatorResolver
    {
    }
}
