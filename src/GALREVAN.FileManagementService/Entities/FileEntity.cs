/*
 * A file node with its URL, text content and metadata, kept as JSON text in FileMetadataJson.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace GALREVAN.FileManagementService.Entities
{
    public class FileEntity : NodeBase
    {
        public string FileUrl { get; set; }

        public string FileContent { get; set; }

        public string FileMetadataJson { get; set; }

        [NotMapped]
        public FileMetadata FileMetadataObject
        {
            // Each get deserializes a new object, so edits to it are lost unless it is assigned
            // back.
            get => FromJson<FileMetadata>(FileMetadataJson);
            set => FileMetadataJson = ToJson(value);
        }
    }
}
