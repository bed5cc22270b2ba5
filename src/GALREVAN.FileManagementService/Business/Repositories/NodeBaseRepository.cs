/*
 * Shared EF Core storage for node-like entities, scoped to one application. Query is the start of
 * every find, list and page: it keeps one application's rows and leaves out soft-deleted ones
 * unless asked. Filter and FilterText narrow that query, and Page or GetPageAsync sort it and cut
 * out one page. SaveAsync writes a whole batch in one SaveChangesAsync and then clears the change
 * tracker, so no entity stays tracked between calls.
 */
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Common;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.FileManagementService.Business
{
    /// <summary>
    /// Storage of one kind of <see cref="NodeBase"/>: rows of one application, soft-deleted rows left out unless
    /// asked for, paging and sorting by <see cref="PaginationRequest"/>.
    /// </summary>
    public abstract class NodeBaseRepository<T> where T : NodeBase
    {
        /// <summary>
        /// Protected so derived repositories can run their own queries, as the node repository does
        /// to walk descendants.
        /// </summary>
        protected readonly FileManagementDbContext _dbContext;

        protected NodeBaseRepository(FileManagementDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        public virtual Task<T> FindAsync(Guid applicationId, Guid id)
        {
            // Live rows only: a soft-deleted entity is not found.
            return FindAsync(applicationId, id, false);
        }

        public virtual Task<T> FindAsync(Guid applicationId, Guid id, bool includeDeleted)
        {
            return Query(applicationId, includeDeleted).FirstOrDefaultAsync(x => x.Id == id);
        }

        /// <summary>The stored entities of the given ids, in the order of the ids.</summary>
        public virtual async Task<IEnumerable<T>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            var idList = ids.ToList();
            // Ids of other applications, soft-deleted rows and unknown ids are left out of the
            // result, and duplicate ids load one entity.
            var entities = await Query(applicationId, false).Where(x => idList.Contains(x.Id)).ToListAsync();
            // Reorders in memory by each id's first position, so ids [b, a] return b and then a.
            return entities.OrderBy(x => idList.IndexOf(x.Id)).ToList();
        }

        /// <summary>
        /// Adds the entities without a stored row (a new Id when it has none), updates the others (keeping the stored
        /// CreatedOnDate when none is given).
        /// </summary>
        public virtual async Task<IEnumerable<T>> SaveAsync(Guid applicationId, IEnumerable<T> entities)
        {
            // One timestamp for the whole batch, so entities saved together get the same
            // LastModifiedOnDate, or the same CreatedOnDate when they are new and carry none.
            var now = DateTime.UtcNow;
            var list = entities.ToList();
            foreach (var entity in list)
            {
                entity.ApplicationId = applicationId;
                // Looks up the Id in the whole set rather than through Query, so a soft-deleted
                // row counts as stored and is updated; only its CreatedOnDate is read, with one
                // query per entity.
                var storedCreatedOnDate = await _dbContext.Set<T>().Where(x => x.Id == entity.Id)
                    .Select(x => (DateTime?)x.CreatedOnDate).FirstOrDefaultAsync();
                if (storedCreatedOnDate != null)
                {
                    // default(DateTime) means no date was given, so the stored date is kept
                    // instead of being replaced by year 1; a given date is written as it is.
                    entity.CreatedOnDate = entity.CreatedOnDate == default ? storedCreatedOnDate.Value : entity.CreatedOnDate;
                    entity.LastModifiedOnDate = now;
                    // Update marks every property as modified, so the entity is written as given,
                    // not merged with the stored row.
                    _dbContext.Update(entity);
                }
                else
                {
                    // A new row gets a fresh Guid only when the caller gave none; an Id the caller
                    // chose is kept.
                    entity.Id = entity.Id == Guid.Empty ? Guid.NewGuid() : entity.Id;
                    entity.CreatedOnDate = entity.CreatedOnDate == default ? now : entity.CreatedOnDate;
                    _dbContext.Add(entity);
                }
            }

            // All the batch's adds and updates go to the database in this one call.
            await _dbContext.SaveChangesAsync();
            // Clearing the tracker lets later calls on the same context Add or Update entities
            // with these Ids again without a tracking conflict.
            _dbContext.ChangeTracker.Clear();
            return list;
        }

        protected IQueryable<T> Query(Guid applicationId, bool includeDeleted)
        {
            // With includeDeleted true, deleted rows are returned as well; otherwise only rows
            // with IsDeleted false.
            return _dbContext.Set<T>().Where(x => x.ApplicationId == applicationId && (includeDeleted || !x.IsDeleted));
        }

        protected virtual IQueryable<T> Filter(IQueryable<T> items, NodeBaseQueryModel query)
        {
            // Id and ListId combine with AND, so an Id that is not in ListId gives no rows; an
            // empty ListId filters nothing.
            if (query.Id.HasValue)
            {
                items = items.Where(x => x.Id == query.Id.Value);
            }

            if (query.ListId != null && query.ListId.Any())
            {
                items = items.Where(x => query.ListId.Contains(x.Id));
            }

            return items;
        }

        /// <summary>Case-insensitive: the text is in the Name, the Code or the Keywords.</summary>
        protected static IQueryable<T> FilterText(IQueryable<T> items, string text)
        {
            // Null, empty or whitespace text filters nothing.
            if (string.IsNullOrWhiteSpace(text))
            {
                return items;
            }

            // Both sides are lowered, so "Report" matches a Name of "annual REPORT".
            text = text.ToLower();
            return items.Where(x => x.Name.ToLower().Contains(text) || x.Code.ToLower().Contains(text) || x.Keywords.ToLower().Contains(text));
        }

        protected async Task<Pagination<T>> GetPageAsync(IQueryable<T> items, PaginationRequest pagination)
        {
            // Counted on the filtered query before paging, so the total is the number of all
            // matches, not of this page.
            var total = await items.CountAsync();
            // A missing CurrentPage, or one below 1, is reported as page 1, the same page that
            // Page cuts out.
            return new Pagination<T>(await Page(items, pagination).ToListAsync(), total,
                Math.Max(pagination.CurrentPage ?? 1, 1), pagination.PageSize ?? PaginationRequest.DefaultPageSize);
        }

        /// <summary>
        /// Sorts by <see cref="PaginationRequest.Sort"/> ("Name,-CreatedOnDate"; CreatedOnDate when empty), then
        /// takes the page.
        /// </summary>
        protected static IQueryable<T> Page(IQueryable<T> items, PaginationRequest pagination)
        {
            // "Name, -CreatedOnDate, +Bogus" becomes Name ascending, then CreatedOnDate
            // descending; Bogus is dropped because T has no such property, and the names must
            // match the property names' case.
            var sorts = (string.IsNullOrWhiteSpace(pagination.Sort) ? nameof(NodeBase.CreatedOnDate) : pagination.Sort)
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(x => (Name: x.TrimStart('+', '-'), Descending: x.StartsWith('-')))
                .Where(x => typeof(T).GetProperty(x.Name) != null);

            // Stays null until the first valid key, which has to start the order with OrderBy;
            // every later key uses ThenBy.
            IOrderedQueryable<T> ordered = null;
            foreach (var (name, descending) in sorts)
            {
                ordered = ordered == null
                    ? descending ? items.OrderByDescending(x => EF.Property<object>(x, name)) : items.OrderBy(x => EF.Property<object>(x, name))
                    : descending ? ordered.ThenByDescending(x => EF.Property<object>(x, name)) : ordered.ThenBy(x => EF.Property<object>(x, name));
            }

            // Id is always the last key, so rows with equal sort values keep a fixed order across
            // pages; when no key is valid, the order is CreatedOnDate and then Id.
            ordered = ordered == null ? items.OrderBy(x => x.CreatedOnDate).ThenBy(x => x.Id) : ordered.ThenBy(x => x.Id);
            var pageSize = pagination.PageSize ?? PaginationRequest.DefaultPageSize;
            // CurrentPage 3 with PageSize 20 skips 40 rows and takes 20; CurrentPage 0 or null is
            // treated as page 1.
            return ordered.Skip((Math.Max(pagination.CurrentPage ?? 1, 1) - 1) * pageSize).Take(pageSize);
        }
    }
}
