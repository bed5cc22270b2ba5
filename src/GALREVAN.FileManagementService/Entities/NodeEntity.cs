using System.ComponentModel.DataAnnotations.Schema;
using GALREVAN.Framework.Entities.Metadata;

namespace GALREVAN.FileManagementService.Entities
{
    /// <summary>
    /// A folder, or a file node (<see cref="NodeBase.NodeTypeObj"/> File) whose file is <see cref="RelatedFileId"/>.
    /// </summary>
    public class NodeEntity : NodeBase
    {
        public Guid? RelatedFileId { get; set; }

        public string MetadataJson { get; set; }

        [NotMapped]
        public List<MetaField> MetadataObj
        {
            get => FromJson<List<MetaField>>(MetadataJson);
            set => MetadataJson = ToJson(value);
        }
    }
}
