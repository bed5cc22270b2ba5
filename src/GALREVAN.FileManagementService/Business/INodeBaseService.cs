/*
 * Declares a node-base service contract that has no members.
 */
namespace GALREVAN.FileManagementService.Business
{
    public interface INodeBaseService
    {
    }
}
