/*
 * Describes one stored file: its name, extension, content type, size in bytes, types, path and
 * location. FileEntity keeps it as JSON.
 */
namespace GALREVAN.FileManagementService.Entities
{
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
