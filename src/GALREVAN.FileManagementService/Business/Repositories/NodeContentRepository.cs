/*
 * Reads the node contents of one application: one by id, a count, and one page ordered by NodeId
 * and then Id. The count covers all of the application's node contents, the same set that the
 * pages go through.
 */
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Common;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.FileManagementService.Business
{
    public class NodeContentRepository : INodeContentRepository
    {
        private readonly FileManagementDbContext _dbContext;

        public NodeContentRepository(FileManagementDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        public virtual Task<NodeContentEntity> FindAsync(Guid applicationId, Guid id)
        {
            return _dbContext.NodeContents.FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Id == id);
        }

        public virtual Task<int> GetCountAsync(Guid applicationId, NodeContentQueryModel query)
        {
            return _dbContext.NodeContents.CountAsync(x => x.ApplicationId == applicationId);
        }

        public virtual async Task<IEnumerable<NodeContentEntity>> ListAllAsync(Guid applicationId, NodeContentQueryModel query)
        {
            var pageSize = query.PageSize ?? PaginationRequest.DefaultPageSize;
            // Ordering by NodeId and then Id gives a fixed order, so while the data is unchanged
            // the pages neither repeat nor skip rows; page 2 of size 50 skips 50 rows.
            return await _dbContext.NodeContents.Where(x => x.ApplicationId == applicationId)
                .OrderBy(x => x.NodeId).ThenBy(x => x.Id)
                .Skip((Math.Max(query.CurrentPage ?? 1, 1) - 1) * pageSize).Take(pageSize).ToListAsync();
        }
    }
}
