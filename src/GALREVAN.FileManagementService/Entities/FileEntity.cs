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
            get => FromJson<FileMetadata>(FileMetadataJson);
            set => FileMetadataJson = ToJson(value);
        }
    }

    public class FileMetadata
    {
        public string FileId { get; set; }

        public string FileName { get; set; }

        public string FileExtension { get; set; }

        public string ContentType { get; set; }

        public long FileSize { get; set; }

        public string Type { get; set; }

        public string FileType { get; set; }

        public string FilePath { get; set; }

        public string AbsoluteUri { get; set; }

        public string Container { get; set; }
    }
}
