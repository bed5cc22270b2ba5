using GALREVAN.Framework.Entities;

namespace GALREVAN.FileManagementService.Entities
{
    /// <summary>
    /// One paragraph of a node's content.
    /// </summary>
    public class NodeContentEntity : BaseIdEntity
    {
        public Guid NodeId { get; set; }

        public string ParagraphContent { get; set; }
    }
}
