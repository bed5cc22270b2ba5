/*
 * Loads a work content entity for the search layer from string application and record ids, and
 * parses both as Guids before asking the work content repository.
 */
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Common;
using GALREVAN.SearchService.Business;
using System;
using System.Threading.Tasks;

namespace GALREVAN.IndexedFileService.Business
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
            if (Guid.TryParse(applicationId, out var appId) && Guid.TryParse(id, out var sid))
            {
                return _workContentRepository.FindAsync(appId, sid);
            }
            else
            {
                // An unparsable id, such as "abc", yields a completed task with null instead of an
                // exception, and the repository is not called.
                return Task.FromResult<WorkContentEntity>(null);
            }
        }
    }
}
