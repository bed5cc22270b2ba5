/*
 * Loads a file entity for the search layer from string application and file ids, and asks the
 * injected file repository only once both ids parse as Guids.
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
    public class FileGetterService : ISearchObjectGetterService<FileEntity>
    {
        private readonly IFileRepository _fileRepository;

        public FileGetterService(IFileRepository fileRepository)
        {
            _fileRepository = fileRepository;
        }
        public Task<FileEntity> FindSearchObjectAsync(string applicationId, string id)
        {
            if (Guid.TryParse(applicationId, out var appId) && Guid.TryParse(id, out var sid))
            {
                return _fileRepository.FindAsync(appId, sid);
            }
            else
            {
                // An unparsable id, for example "abc", yields a completed task carrying null
                // rather than an exception.
                return Task.FromResult<FileEntity>(null);
            }
        }
    }
}
