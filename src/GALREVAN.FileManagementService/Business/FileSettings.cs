/*
 * Declares a settings type with no members, which the node service constructors receive.
 */
namespace GALREVAN.FileManagementService.Business
{
    public class FileSettings
    {
    }
}
