/*
 * Query criteria shared by node, file and work content queries. It inherits paging and sorting
 * from PaginationRequest and carries metadata filter groups through IListMetadataFilterQuery.
 */
using GALREVAN.Framework.Common;
using GALREVAN.Metadata.Models.Query;

namespace GALREVAN.FileManagementService.Models
{
    public class NodeBaseQueryModel : PaginationRequest, IListMetadataFilterQuery
    {
        public Guid? Id { get; set; }

        /// <summary>
        /// A list of ids, next to the single Id above.
        /// </summary>
        public List<Guid> ListId { get; set; }

        public Guid? OwnerId { get; set; }

        public string Type { get; set; }

        public List<string> Types { get; set; }

        public List<string> Labels { get; set; }

        public List<string> WorkflowState { get; set; }

        public bool IncludeFile { get; set; }

        public bool? IsPublish { get; set; }

        public bool? IsSearchable { get; set; }

        public List<string> RelatedRoles { get; set; }

        /// <summary>
        /// This implements IListMetadataFilterQuery. Each item is one MetadataFilterQuery group,
        /// joined to the next group by its CombineOperators.
        /// </summary>
        public List<MetadataFilterQuery> MetaDataQueries { get; set; }

        /// <summary>Percent of the search words that must match.</summary>
        public double MinimumShouldMatch { get; set; }

        public DateTime? LastModifiedDateFrom { get; set; }

        public DateTime? LastModifiedDateTo { get; set; }

        public DateTime? CreatedOnDateFrom { get; set; }

        public DateTime? CreatedOnDateTo { get; set; }

        public DateTime? PublishDateFrom { get; set; }

        public DateTime? PublishDateTo { get; set; }

        public string RawQueryES { get; set; }

        public List<string> ListTextSearch { get; set; }

        /// <summary>
        /// WorkContentRepository.Filter passes this to FilterText before it applies Name.
        /// </summary>
        public string FullTextSearch { get; set; }
    }
}
