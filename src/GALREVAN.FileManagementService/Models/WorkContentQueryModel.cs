/*
 * Work content criteria: the owning node by NodeId or by any id in ListNodeId.
 */
namespace GALREVAN.FileManagementService.Models
{
    public class WorkContentQueryModel : NodeQueryModel
    {
        public Guid? NodeId { get; set; }

        public List<Guid> ListNodeId { get; set; }
    }
}
