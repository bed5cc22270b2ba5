using GALREVAN.Framework.Entities;

namespace GALREVAN.FileManagementService.Entities
{
    /// <summary>
    /// The value of one metadata field of a node.
    /// </summary>
    public class MetadataEntity : BaseIdEntity
    {
        public Guid NodeId { get; set; }

        public string FieldName { get; set; }

        public string FieldValues { get; set; }
    }
}
