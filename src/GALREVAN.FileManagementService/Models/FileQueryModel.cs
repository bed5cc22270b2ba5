/*
 * File query criteria: the node criteria plus an extension and a file name.
 */
namespace GALREVAN.FileManagementService.Models
{
    public class FileQueryModel : NodeBaseQueryModel
    {
        public string FileExtension { get; set; }

        public string FileName { get; set; }
    }
}
