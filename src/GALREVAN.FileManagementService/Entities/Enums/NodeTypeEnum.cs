/*
 * Node kinds; Folder, value 0, is the default and NodeTypeObj's fallback.
 */
namespace GALREVAN.FileManagementService.Entities.Enums
{
    public enum NodeTypeEnum
    {
        Folder,
        File
    }
}
