namespace GALREVAN.FileManagementService.Entities
{
    public class WorkContentEntity : NodeBase
    {
        /// <summary>The node this work content belongs to.</summary>
        public Guid? FkNodeId { get; set; }
    }
}
