/*
 * Extends the base file service so that deletes also remove entries from a search index, and adds
 * two methods that push one or many files into that index. Create, update and patch calls pass
 * straight through to the base class. Each search step runs only after the base operation has
 * returned. Search failures, whether thrown or signalled by a null result, are only logged, so
 * when the base step succeeds the caller gets its result and the stored data can differ from the
 * index.
 */
using Hangfire;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using GALREVAN.SearchService.Business;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Hangfire;
using GALREVAN.Framework.Models;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Business.Files;
using GALREVAN.FileManagementService.Common.Exceptions;
using GALREVAN.FileManagementService.Common.Extensions;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Entities.Constants;
using GALREVAN.FileManagementService.Models;
using GALREVAN.FileManagementService.StorageProviders.Business;
using GALREVAN.Metadata.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.IndexedFileService.Business
{
    public class IndexFileService : FileService, IFileService
    {
        /// <summary>
        /// Search index gateway for file entities, used here only by the delete and index members.
        /// </summary>
        private readonly ISearchObjectService<FileEntity> _searchServices;
        public IndexFileService(IFileRepository fileManagementRepository
            , INodeService folderService
            , INodeRepository folderRepository
            , IStorageProviderResolver storageProviderResolver
            , IEnumerable<IFileUploadInterceptor> fileUploadInterceptors
            , IEnumerable<IFileUploadAfterSaveInterceptor> fileUploadAfterSaveInterceptors
            , ILogger<FileService> logger
            , IFileUploadService uploadFileService
            , ISearchObjectService<FileEntity> searchServices) : base(fileManagementRepository, folderService, folderRepository, storageProviderResolver, fileUploadInterceptors, fileUploadAfterSaveInterceptors, logger, uploadFileService)
        {
            _searchServices = searchServices;
        }

        /// <summary>
        /// Passes through to the base implementation unchanged; these overrides add no index work.
        /// </summary>
        public override async Task<FileEntity> CreateAsync(Guid applicationId, FileEntity fileInfo, IFormFile uploadFile, RequestUser actor)
        {
            return await base.CreateAsync(applicationId, fileInfo, uploadFile, actor);
        }

        public override async Task<FileEntity> UpdateAsync(Guid applicationId, Guid id, FileEntity fileInfo, RequestUser actor)
        {
            return await base.UpdateAsync(applicationId, id, fileInfo, actor);
        }

        public override async Task<FileEntity> PatchUpdateAsync(Guid applicationId, Guid id, FileEntity fileInfo, RequestUser actor)
        {
            return await base.PatchUpdateAsync(applicationId, id, fileInfo, actor);
        }
        public override async Task<IEnumerable<FileEntity>> PatchUpdateAsync(Guid applicationId, IEnumerable<FileEntity> files, RequestUser actor)
        {
            return await base.PatchUpdateAsync(applicationId, files, actor);
        }

        public override async Task<FileEntity> DeleteAsync(Guid applicationId, Guid id)
        {
            // The stored file is deleted first; if that throws, the index is not touched and the
            // exception reaches the caller.
            var file = await (base.DeleteAsync(applicationId, id));
            try
            {
                var result = await _searchServices.DeleteAsync(applicationId, id);
                // A null result is turned into an exception so the same catch block logs it
                // alongside thrown failures.
                if (result == null)
                {
                    throw new Exception("Cannot delete index file " + id);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "FailedToIndexFile");
            }
            return file;
        }
        public override async Task<IEnumerable<Guid>> DeleteManyAsync(Guid applicationId, Guid[] ids)
        {
            var files = await (base.DeleteManyAsync(applicationId, ids));
            try
            {
                // The index delete receives every requested id, converted to strings, not just the
                // ids the base call returned.
                var result = await _searchServices.DeleteManyAsync(applicationId.ToString(), ids.Select(x => x.ToString()));
                if (result == null)
                {
                    throw new Exception("Cannot index file " + files.FirstOrDefault());
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "FailedToIndexFile");
            }
            return files;
        }
        [DisableMultipleQueuedItemsFilter]
        public async Task IndexFile(Guid applicationId, FileEntity file)
        {
            try
            {
                // Errors are logged and swallowed, so this task completes normally even when
                // indexing fails.
                var result = await _searchServices.IndexAsync(applicationId, file);
                if (result == null)
                {
                    throw new Exception("Cannot index file " + file.Name);
                }
            }
            catch (Exception err)
            {
                _logger.LogError(err, "FailedToIndexFile");
            }
        }
        [DisableMultipleQueuedItemsFilter]
        public async Task IndexFiles(Guid applicationId, IEnumerable<FileEntity> files)
        {
            try
            {
                // ToList materialises the sequence once before it is handed to the index call.
                var result = await _searchServices.IndexAsync(applicationId, files.ToList());
                if (result == null)
                {
                    // The null-conditional keeps an empty sequence from throwing while the message
                    // is built; the message then ends without a name.
                    throw new Exception("Cannot index file " + files.FirstOrDefault()?.Name);
                }
            }
            catch (Exception err)
            {
                _logger.LogError(err, "FailedToIndexFile");
            }
        }
    }
}
