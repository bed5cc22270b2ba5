/*
 * Stores nodes with the shared repository, and FilterAsync backs the counting and listing. It
 * applies the base Id filters, two text filters and the column filters of NodeQueryModel to the
 * application-scoped query. A parent filter may first walk the tree in the database one level at a
 * time, so the method is asynchronous. GetAllAsync lists live nodes with a total, while
 * ListAllAsync includes deleted nodes on request.
 */
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Entities.Enums;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Common;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.FileManagementService.Business
{
    public class NodeRepository : NodeBaseRepository<NodeEntity>, INodeRepository
    {
        public NodeRepository(FileManagementDbContext dbContext) : base(dbContext)
        {
        }

        public virtual async Task<int> GetCountAsync(Guid applicationId, NodeQueryModel query)
        {
            return await (await FilterAsync(Query(applicationId, true), query)).CountAsync();
        }

        public virtual async Task<IEnumerable<NodeEntity>> ListAllAsync(Guid applicationId, NodeQueryModel query, bool includeDeleted)
        {
            // Returns the page without counting; with includeDeleted true the pages cover the same
            // rows as GetCountAsync.
            return await Page(await FilterAsync(Query(applicationId, includeDeleted), query), query).ToListAsync();
        }

        public virtual async Task<Pagination<NodeEntity>> GetAllAsync(Guid applicationId, NodeQueryModel query)
        {
            return await GetPageAsync(await FilterAsync(Query(applicationId, false), query), query);
        }

        /// <summary>
        /// Id/ListId; ParentId: its children, or all its descendants with GetRecursive; IncludeFile false leaves out
        /// file nodes; and the filters on plain columns: FullTextSearch and Name (in Name, Code or Keywords), Type/Types,
        /// NodeTypeObj, OwnerId, IsPublish, IsSearchable, CreatedOnDate and LastModifiedOnDate from/to.
        /// </summary>
        protected virtual async Task<IQueryable<NodeEntity>> FilterAsync(IQueryable<NodeEntity> nodes, NodeQueryModel query)
        {
            // NodeType is stored as text, so the File value is compared by its enum name.
            var fileNodeType = NodeTypeEnum.File.ToString();
            // The two text filters apply one after the other, so FullTextSearch "plan" and Name
            // "q1" must both match, each one in the Name, Code or Keywords.
            nodes = FilterText(FilterText(Filter(nodes, query), query.FullTextSearch), query.Name);
            // Type and Types combine with AND, so Type "A" with Types ["B"] returns nothing.
            if (!string.IsNullOrWhiteSpace(query.Type))
            {
                nodes = nodes.Where(x => x.Type == query.Type);
            }

            if (query.Types != null && query.Types.Any())
            {
                nodes = nodes.Where(x => query.Types.Contains(x.Type));
            }

            if (query.NodeTypeObj != null)
            {
                // Any value other than File means every node that is not a file, not only nodes of
                // that exact type.
                nodes = query.NodeTypeObj == NodeTypeEnum.File ? nodes.Where(x => x.NodeType == fileNodeType) : nodes.Where(x => x.NodeType != fileNodeType);
            }

            if (query.OwnerId.HasValue)
            {
                nodes = nodes.Where(x => x.OwnerId == query.OwnerId);
            }

            if (query.IsPublish.HasValue)
            {
                nodes = nodes.Where(x => x.IsPublish == query.IsPublish.Value);
            }

            if (query.IsSearchable.HasValue)
            {
                nodes = nodes.Where(x => x.IsSearchable == query.IsSearchable.Value);
            }

            if (query.CreatedOnDateFrom != null)
            {
                // Each bound is turned into UTC before the comparison, and both ends of each range
                // are inclusive.
                var createdOnDateFrom = Utc(query.CreatedOnDateFrom.Value);
                nodes = nodes.Where(x => x.CreatedOnDate >= createdOnDateFrom);
            }

            if (query.CreatedOnDateTo != null)
            {
                var createdOnDateTo = Utc(query.CreatedOnDateTo.Value);
                nodes = nodes.Where(x => x.CreatedOnDate <= createdOnDateTo);
            }

            if (query.LastModifiedDateFrom != null)
            {
                var lastModifiedDateFrom = Utc(query.LastModifiedDateFrom.Value);
                nodes = nodes.Where(x => x.LastModifiedOnDate >= lastModifiedDateFrom);
            }

            if (query.LastModifiedDateTo != null)
            {
                var lastModifiedDateTo = Utc(query.LastModifiedDateTo.Value);
                nodes = nodes.Where(x => x.LastModifiedOnDate <= lastModifiedDateTo);
            }

            // An empty ParentId is treated as no parent filter at all.
            if (query.ParentId != null && query.ParentId != Guid.Empty)
            {
                var parentIds = new List<Guid> { query.ParentId.Value };
                if (query.GetRecursive == true)
                {
                    // Breadth-first walk: each round loads the children of the last level that are
                    // not yet collected, until a level is empty. With P, its child C and C's child
                    // G, the list grows to [P, C], then [P, C, G], and the third round finds
                    // nothing; skipping collected ids also ends the loop on a cycle.
                    var level = parentIds;
                    while (level.Any())
                    {
                        // Reads the Nodes set directly, without the application and deletion
                        // conditions, so a soft-deleted folder still passes on its descendants;
                        // the result still comes from the scoped query below.
                        level = await _dbContext.Nodes.Where(x => x.ParentId != null && level.Contains(x.ParentId.Value))
                            .Select(x => x.Id).Where(x => !parentIds.Contains(x)).ToListAsync();
                        parentIds.AddRange(level);
                    }
                }

                // Matches the children of every collected id, so the parent itself is not
                // returned, only its children or, with GetRecursive, all its descendants.
                nodes = nodes.Where(x => x.ParentId != null && parentIds.Contains(x.ParentId.Value));
            }

            // IncludeFile false drops file nodes even when NodeTypeObj asked for files, which then
            // leaves no rows.
            if (!query.IncludeFile)
            {
                nodes = nodes.Where(x => x.NodeType != fileNodeType);
            }

            return nodes;
        }

        /// <summary>A date of the query as the search engine reads it: without a kind, it is UTC.</summary>
        private static DateTime Utc(DateTime value)
        {
            // A date with no kind is read as UTC unchanged; a local date is converted, so 10:00
            // local at UTC+2 becomes 08:00 UTC.
            return value.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(value, DateTimeKind.Utc) : value.ToUniversalTime();
        }
    }
}
