/*
 * Wraps the folder service so that saves, patches and deletes also update the search index. Each
 * override first lets the base FolderService do the stored change. It then maps the result to a
 * VirtualFolder and sends it to the search service, or removes the folder's index entry by id on
 * delete. Any indexing failure, including a null reply, is only logged, so the caller still gets
 * the result and the stored change stands.
 */
using GALREVAN.FileManagementService.Business;
using System;
using GALREVAN.FileManagementService.Business.Configs;
using GALREVAN.FileManagementService.Business.Permissions;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using GALREVAN.Framework.Common;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Configuration;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.SearchService.Business;

namespace GALREVAN.IndexedFileService.Business
{
    public class IndexFolderService : FolderService, IFolderService
    {
        private readonly ISearchObjectService<VirtualFolder> _searchService;
        private readonly ILogger<IndexFolderService> _logger;
        #region Constructor
        public IndexFolderService(FileSettings fileSettings, IFolderRepository folderRepository, IFileRepository fileRepository, IPermissionValidation permissionValidation,
            ISearchObjectService<VirtualFolder> searchService,
             ILogger<IndexFolderService> logger) : base(fileSettings, folderRepository, fileRepository, permissionValidation)
        {
            _searchService = searchService;
            _logger = logger;
        }
        #endregion

        #region SaveAsync
        /// <summary>
        /// Indexes the folder as the base save returned it, mapped back from the response model, so
        /// the index holds the stored values rather than the caller's input.
        /// </summary>
        public override async Task<VirtualFolderResponseModel> SaveAsync(Guid applicationId, VirtualFolder folderInfo, Framework.ApiUtils.RequestUser actor)
        {
            var model = await base.SaveAsync(applicationId, folderInfo, actor);
            var virtualFolder = AutoMapperUtils.AutoMap<VirtualFolderResponseModel, VirtualFolder>(model);

            try
            {
                var indexDto = await _searchService.IndexAsync(applicationId, virtualFolder);
                // A null reply is turned into an exception so it reaches the same log path as a
                // thrown error.
                if (indexDto == null)
                {
                    throw new Exception($"Cannot index folder {model.Name}");
                }
            }
            catch (Exception ex)
            {
                // Swallowing the error keeps the save result, but the index then lags behind
                // storage until the folder is indexed again.
                _logger.LogError(ex, "FailedToIndexFolder");
            }
            return model;
        }

        public override async Task<IEnumerable<VirtualFolderResponseModel>> SaveAsync(Guid applicationId, IEnumerable<VirtualFolder> folders, Framework.ApiUtils.RequestUser actor)
        {
            var model = await base.SaveAsync(applicationId, folders, actor);
            // The whole batch goes to the index in one call, so one failure leaves every folder in
            // the batch unindexed.
            var virtualFolders = AutoMapperUtils.AutoMap<VirtualFolderResponseModel, VirtualFolder>(model.ToList());
            try
            {
                var indexDto = await _searchService.IndexAsync(applicationId, virtualFolders);
                if (indexDto == null)
                {
                    // Only the first folder's name goes into the message, and with an empty result
                    // the name part is blank.
                    throw new Exception($"Cannot index folder {model.FirstOrDefault()?.Name}");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "FailedToIndexFolder");
            }
            return model;
        }
        #endregion

        #region PatchUpdateInfoAsync
        public override async Task<VirtualFolderResponseModel> PatchUpdateInfoAsync(Guid applicationId, Guid folderId, VirtualFolder folderInfo, Framework.ApiUtils.RequestUser actor)
        {
            var model = await base.PatchUpdateInfoAsync(applicationId, folderId, folderInfo, actor);
            var virtualFolder = AutoMapperUtils.AutoMap<VirtualFolderResponseModel, VirtualFolder>(model);

            try
            {
                var indexDto = await _searchService.IndexAsync(applicationId, virtualFolder);
                if (indexDto == null)
                {
                    throw new Exception($"Cannot index folder {model.Name}");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "FailedToIndexFolder");
            }
            return model;
        }
        #endregion

        #region DeleteAsync
        /// <summary>
        /// The index entry is removed by the requested id only after the base delete returns, so if
        /// the base delete throws, the index is left untouched.
        /// </summary>
        public override async Task<VirtualFolder> DeleteAsync(Guid applicationId, Guid id, Guid actorId)
        {
            var folder = await base.DeleteAsync(applicationId, id, actorId);

            try
            {
                var indexDto = await _searchService.DeleteAsync(applicationId, id);
                if (indexDto == null)
                {
                    throw new Exception($"Cannot index folder {folder.Name}");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "FailedToIndexFolder");
            }

            return folder;
        }

        /// <summary>
        /// Same flow as the other delete: the type argument goes only to the base delete, and the
        /// index entry is removed by id alone.
        /// </summary>
        public override async Task<VirtualFolder> DeleteAsync(Guid applicationId, string type, Guid id, Guid actorId)
        {
            var folder = await base.DeleteAsync(applicationId, type, id, actorId);

            try
            {
                var indexDto = await _searchService.DeleteAsync(applicationId, id);
                if (indexDto == null)
                {
                    throw new Exception($"Cannot index folder {folder.Name}");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "FailedToIndexFolder");
            }

            return folder;
        }
        #endregion
    }
}
