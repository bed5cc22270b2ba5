/*
 * Loads a file entity for the search layer from string application and object ids, parsing both as
 * GUIDs before asking the file repository.
 */
using GALREVAN.FileManagementService.Entities;
using GALREVAN.SearchService.Business;

namespace GALREVAN.FileManagementService.Business
{
    public class FileGetterService : ISearchObjectGetterService<FileEntity>
    {
        private readonly IFileRepository _fileRepository;

        public FileGetterService(IFileRepository fileRepository)
        {
            _fileRepository = fileRepository;
        }

        public Task<FileEntity> FindSearchObjectAsync(string applicationId, string id)
        {
            // Both ids must parse; if either is not a GUID, the repository is not called and a
            // completed task holding null is returned.
            if (Guid.TryParse(applicationId, out Guid useAppId) && Guid.TryParse(id, out Guid useId))
            {
                return _fileRepository.FindAsync(useAppId, useId);
            }

            return Task.FromResult<FileEntity>(null);
        }
    }
}
