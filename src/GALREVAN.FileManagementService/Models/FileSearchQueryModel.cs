/*
 * File search criteria: node criteria plus property and metadata name-value maps and a date range.
 */
namespace GALREVAN.FileManagementService.Models
{
    public class FileSearchQueryModel : NodeQueryModel
    {
        public Dictionary<string, string> Property { get; set; }

        public Dictionary<string, string> Metadata { get; set; }

        /// <summary>
        /// These dates are not nullable, so when unset they hold DateTime.MinValue.
        /// </summary>
        public DateTime DateFrom { get; set; }

        public DateTime DateTo { get; set; }
    }
}
