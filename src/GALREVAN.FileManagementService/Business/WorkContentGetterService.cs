/*
 * Loads a work content entity for the search layer from string ids, parsing the application id and
 * object id as GUIDs before calling the work content repository.
 */
using GALREVAN.FileManagementService.Entities;
using GALREVAN.SearchService.Business;

namespace GALREVAN.FileManagementService.Business
{
    public class WorkContentGetterService : ISearchObjectGetterService<WorkContentEntity>
    {
        private readonly IWorkContentRepository _workContentRepository;

        public WorkContentGetterService(IWorkContentRepository workContentRepository)
        {
            _workContentRepository = workContentRepository;
        }

        public Task<WorkContentEntity> FindSearchObjectAsync(string applicationId, string id)
        {
            // If either id is not a valid GUID, the repository is not called and a completed task
            // holding null is returned.
            if (Guid.TryParse(applicationId, out Guid useAppId) && Guid.TryParse(id, out Guid useId))
            {
                return _workContentRepository.FindAsync(useAppId, useId);
            }

            return Task.FromResult<WorkContentEntity>(null);
        }
    }
}
