/*
 * Node query criteria: the base criteria plus application, name, parent, node kind, ACL users and
 * roles, and access-level switches.
 */
using GALREVAN.FileManagementService.Entities.Enums;

namespace GALREVAN.FileManagementService.Models
{
    public class NodeQueryModel : NodeBaseQueryModel
    {
        /// <summary>
        /// WorkContentRepository scopes its queries by its own applicationId argument, not by this
        /// property.
        /// </summary>
        public Guid? ApplicationId { get; set; }

        /// <summary>
        /// WorkContentRepository.Filter applies this through FilterText after FullTextSearch.
        /// </summary>
        public string Name { get; set; }

        public Guid? ParentId { get; set; }

        /// <summary>With <see cref="ParentId"/>: all descendants instead of the children.</summary>
        public bool? GetRecursive { get; set; }

        public bool? UseSearchEngine { get; set; }

        public string WorkflowStatus { get; set; }

        public NodeTypeEnum? NodeTypeObj { get; set; }

        public List<string> Users { get; set; }

        public List<string> Roles { get; set; }

        public bool IncludeEmptyACL { get; set; }

        public bool IncludeEditableOnly { get; set; }

        public bool IncludeManageOnly { get; set; }
    }
}
