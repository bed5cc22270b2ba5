/*
 * Sits in front of IWorkContentRepository for reads, saves and deletes of work contents. Saves
 * stamp the acting user before handing the list to the repository. Delete loads the row, flags it
 * as deleted and saves it through the same repository SaveAsync.
 */
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Common;

namespace GALREVAN.FileManagementService.Business
{
    /// <summary>
    /// Work contents in the database; DeleteAsync is a soft delete.
    /// </summary>
    public class WorkContentService : IWorkContentService
    {
        private readonly IWorkContentRepository _workContentRepository;

        public WorkContentService(IWorkContentRepository workContentRepository)
        {
            _workContentRepository = workContentRepository;
        }

        public virtual Task<Pagination<WorkContentEntity>> GetAllAsync(Guid applicationId, WorkContentQueryModel query)
        {
            return _workContentRepository.GetAllAsync(applicationId, query);
        }

        public virtual async Task<IEnumerable<WorkContentIdObject>> ListIdObjectsAsync(Guid applicationId, WorkContentQueryModel query)
        {
            // Only the requested page is turned into id objects, so callers wanting every match
            // must ask for each page.
            var page = await _workContentRepository.GetAllAsync(applicationId, query);
            return page.Content.Select(x => new WorkContentIdObject { Id = x.Id, ApplicationId = x.ApplicationId }).ToList();
        }

        public virtual Task<IEnumerable<WorkContentEntity>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            return _workContentRepository.ListByIdsAsync(applicationId, ids);
        }

        public virtual Task<IEnumerable<WorkContentEntity>> SaveAsync(Guid applicationId, IEnumerable<WorkContentEntity> workContents, Guid? actorId)
        {
            // The input is materialized once, so the stamped objects are the same ones the
            // repository saves; a lazy sequence enumerated twice could yield fresh, unstamped
            // objects.
            var list = workContents.ToList();
            foreach (var workContent in list)
            {
                // ??= keeps the creator of an existing record, while new records get the actor; a
                // null actorId leaves CreatedByUserId null and clears LastModifiedByUserId.
                workContent.CreatedByUserId ??= actorId;
                workContent.LastModifiedByUserId = actorId;
            }

            return _workContentRepository.SaveAsync(applicationId, list);
        }

        public virtual async Task<WorkContentEntity> SaveAsync(Guid applicationId, WorkContentEntity workContent, Guid actorId)
        {
            // The single entity is wrapped in an array, and First throws if the repository returns
            // an empty sequence.
            return (await SaveAsync(applicationId, new[] { workContent }, actorId)).First();
        }

        public virtual async Task<WorkContentEntity> DeleteAsync(Guid applicationId, Guid workContentId, Guid actorId)
        {
            var workContent = await _workContentRepository.FindAsync(applicationId, workContentId);
            if (workContent == null)
            {
                // A missing id gives null rather than an exception, so callers must check the
                // result.
                return null;
            }

            workContent.IsDeleted = true;
            workContent.LastModifiedByUserId = actorId;
            // The repository is called directly, skipping this class's SaveAsync, so
            // CreatedByUserId is left as loaded; the repository's return value is ignored and the
            // local entity is returned.
            await _workContentRepository.SaveAsync(applicationId, new[] { workContent });
            return workContent;
        }
    }
}
