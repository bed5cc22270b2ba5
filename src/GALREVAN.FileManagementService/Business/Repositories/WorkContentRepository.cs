/*
 * Reads work contents of one application from the database. It takes the inherited base query,
 * narrows it first by the inherited filter and then by full text, name and owning node, and pages
 * the result. ListAllAsync can include soft-deleted rows and returns only the page's rows.
 * GetAllAsync excludes deleted rows and returns a Pagination with totals.
 */
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Common;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.FileManagementService.Business
{
    public class WorkContentRepository : NodeBaseRepository<WorkContentEntity>, IWorkContentRepository
    {
        public WorkContentRepository(FileManagementDbContext dbContext) : base(dbContext)
        {
        }

        public virtual async Task<IEnumerable<WorkContentEntity>> ListAllAsync(Guid applicationId, WorkContentQueryModel query, bool includeDeleted)
        {
            // Unlike GetAllAsync, only the rows of the requested page come back, with no totals,
            // and includeDeleted can let soft-deleted rows in.
            return await Page(Filter(Query(applicationId, includeDeleted), query), query).ToListAsync();
        }

        public virtual Task<Pagination<WorkContentEntity>> GetAllAsync(Guid applicationId, WorkContentQueryModel query)
        {
            // Deleted rows are always left out here, since false is passed as includeDeleted.
            return GetPageAsync(Filter(Query(applicationId, false), query), query);
        }

        /// <summary>Id/ListId, FullTextSearch and Name, and the node (NodeId, ListNodeId) the work contents belong to.</summary>
        protected virtual IQueryable<WorkContentEntity> Filter(IQueryable<WorkContentEntity> items, WorkContentQueryModel query)
        {
            // The inherited filter runs first, then FullTextSearch and then Name, each passed to
            // FilterText.
            items = FilterText(FilterText(base.Filter(items, query), query.FullTextSearch), query.Name);
            if (query.NodeId.HasValue)
            {
                items = items.Where(x => x.FkNodeId == query.NodeId.Value);
            }

            // An empty ListNodeId is treated like null, so no node-list filter is applied.
            if (query.ListNodeId != null && query.ListNodeId.Any())
            {
                // This can combine with NodeId, so a NodeId outside ListNodeId yields no rows;
                // rows with a null FkNodeId are dropped by either node filter.
                items = items.Where(x => x.FkNodeId != null && query.ListNodeId.Contains(x.FkNodeId.Value));
            }

            return items;
        }
    }
}
