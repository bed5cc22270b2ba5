/*
 * Turns search-index documents into FileEntity objects by copying fields directly, overriding the
 * conversion step of DbIndexFileService. The fixed document fields are copied first, and Id and
 * ApplicationId must parse as GUIDs. Each optional value is then read from the AdditionProperties
 * bag by key, converted to text, and applied only when it is present and parses; otherwise the
 * entity keeps its default. File-storage keys go into a new FileMetadata that is always attached.
 * Metadata content comes from ConvertToMetadataContentObjs, which returns an empty list unless a
 * subclass overrides it.
 */
using Microsoft.Extensions.Logging;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Business.Files;
using GALREVAN.FileManagementService.Business.Helpers;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.StorageProviders.Business;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Entities;

namespace GALREVAN.IndexedFileService.Business.Files
{
    public class DirectMappingIndexFileService : DbIndexFileService
    {
        /// <summary>
        /// Passes every dependency to DbIndexFileService unchanged and adds no state of its own.
        /// </summary>
        public DirectMappingIndexFileService(
            IFileRepository fileManagementRepository, 
            INodeService folderService, 
            INodeRepository folderRepository, 
            IStorageProviderResolver storageProviderResolver, 
            IEnumerable<IFileUploadInterceptor> fileUploadInterceptors, 
            IEnumerable<IFileUploadAfterSaveInterceptor> fileUploadAfterSaveInterceptors, 
            ILogger<FileService> logger, 
            IFileUploadService uploadFileService, 
            ISearchObjectService<FileEntity> searchServices, 
            IFileEsQueryHepper fileEsQueryHepper, 
            IElasticSearchSettingResolver searchSettingResolver) 
            : base(fileManagementRepository, folderService, folderRepository, storageProviderResolver, fileUploadInterceptors, 
                  fileUploadAfterSaveInterceptors, logger, uploadFileService, searchServices, fileEsQueryHepper, 
                  searchSettingResolver)
        {
            
        }
        
        /// <summary>
        /// The application id is not used. The call binds to the SearchDocument overload, so every
        /// response model is converted as a plain SearchDocument.
        /// </summary>
        protected override Task<IEnumerable<FileEntity>> ConvertSearchDocumentsToFileEntities(Guid applicationId, IEnumerable<SearchDocumentResponseModel> searchDocuments)
        {
            return ConvertSearchDocumentsToFileEntities(searchDocuments);
        }
        
        protected virtual Task<IEnumerable<FileEntity>> ConvertSearchDocumentsToFileEntities(IEnumerable<SearchDocument> searchDocuments)
        {
            // Select is lazy: each document is converted only when the result is enumerated, and
            // again on every further enumeration. A bad Id therefore throws while the caller reads
            // the result, not when this task completes.
            return Task.FromResult(searchDocuments.Select(ConvertSearchDocumentToFileEntity));
        }

        protected virtual FileEntity ConvertSearchDocumentToFileEntity(SearchDocument document)
        {
            // Guid.Parse throws when Id or ApplicationId is not a valid GUID. These two fields are
            // mandatory, unlike the optional keys read below with TryParse.
            var target = new FileEntity
            {
                Id = Guid.Parse(document.Id),
                LabelsObjs = document.LabelsObjs,
                ACLObject = document.ACLObject,
                Name = document.Title,
                Code = document.Code,
                Content = document.Content,
                Description = document.Description,
                ImageUrl = document.ImageUrl,
                Type = document.ObjectType,
                ApplicationId = Guid.Parse(document.ApplicationId)
            };
            
            // An owner id that is absent or not a GUID leaves OwnerId at its default instead of
            // failing the conversion.
            if (!string.IsNullOrEmpty(document.OwnerId) && Guid.TryParse(document.OwnerId, out var ownerTarget))
            {
                target.OwnerId = ownerTarget;
            }

            target.MetadataContentObj = ConvertToMetadataContentObjs(document);

            // Flags parse with bool.TryParse, which accepts "true" or "false" in any letter case.
            // A value such as "1" leaves the flag unset.
            if (document.AdditionProperties.TryGetValue("IsDeleted", out var isDeleted)
                && bool.TryParse(isDeleted?.ToString(), out var isDel))
            {
                target.IsDeleted = isDel;
            }
            if (document.AdditionProperties.TryGetValue("IsPublish", out var isPublish)
                && bool.TryParse(isPublish?.ToString(), out var isPub))
            {
                target.IsPublish = isPub;
            }
            if (document.AdditionProperties.TryGetValue("IsSearchable", out var isSearchable)
                && bool.TryParse(isSearchable?.ToString(), out var isSea))
            {
                target.IsSearchable = isSea;
            }
            // A non-empty Code in the extra properties replaces the Code already copied from the
            // document itself.
            if (document.AdditionProperties.TryGetValue("Code", out var code) && !string.IsNullOrEmpty(code?.ToString()))
            {
                target.Code = code.ToString();
            }
            if (document.AdditionProperties.TryGetValue("ObjectId", out var objectId) && Guid.TryParse(objectId?.ToString(), out var oId))
            {
                target.ObjectId = oId;
            }
            // This fills ObjectType, a separate property from Type, which was set from
            // document.ObjectType above.
            if (document.AdditionProperties.TryGetValue("ObjectType", out var objectType) && !string.IsNullOrEmpty(objectType?.ToString()))
            {
                target.ObjectType = objectType.ToString();
            }
            // Unlike the other keys, the mere presence of NodeTypeObj is enough. A null value sets
            // NodeType to null, and no format check is made.
            if (document.AdditionProperties.TryGetValue("NodeTypeObj", out var nodeType))
            {
                target.NodeType = nodeType?.ToString();
            }
            if (document.AdditionProperties.TryGetValue("LastModifiedByUserId", out var lastUpdatedBy) && Guid.TryParse(lastUpdatedBy?.ToString(), out var luId))
            {
                target.LastModifiedByUserId = luId;
            }
            if (document.AdditionProperties.TryGetValue("CreatedByUserId", out var createdBy) && Guid.TryParse(createdBy?.ToString(), out var ccId))
            {
                target.CreatedByUserId = ccId;
            }
            if (document.AdditionProperties.TryGetValue("ParentId", out var parentFolderId) && Guid.TryParse(parentFolderId?.ToString(), out var pFolderId))
            {
                target.ParentId = pFolderId;
            }
            // Dates parse with DateTime.TryParse, which uses the current culture's formats.
            if (document.AdditionProperties.TryGetValue("PublishStartDate", out var publishStartDateObj) && DateTime.TryParse(publishStartDateObj?.ToString(), out var pStartDate))
            {
                target.PublishStartDate = pStartDate;
            }
            if (document.AdditionProperties.TryGetValue("PublishEndDate", out var publishEndDateObj) && DateTime.TryParse(publishEndDateObj?.ToString(), out var pEndDate))
            {
                target.PublishEndDate = pEndDate;
            }
            if (document.AdditionProperties.TryGetValue("LastModifiedOnDate", out var lastModifiedOnDateObj) && DateTime.TryParse(lastModifiedOnDateObj?.ToString(), out var lastModifiedOnDate))
            {
                target.LastModifiedOnDate = lastModifiedOnDate;
            }
            if (document.AdditionProperties.TryGetValue("CreatedOnDate", out var createdOnDateObj) && DateTime.TryParse(createdOnDateObj?.ToString(), out var createdOnDate))
            {
                target.CreatedOnDate = createdOnDate;
            }
            
            // The metadata object is attached even when none of the file keys are present, so
            // FileMetadataObject is not null after conversion.
            var meta = new FileMetadata();

            if (document.AdditionProperties.TryGetValue("FileExtension", out var fileExtension) && !string.IsNullOrEmpty(fileExtension?.ToString()))
            {
                meta.Type = fileExtension.ToString();
            }
            if (document.AdditionProperties.TryGetValue("FileName", out var fileName) && !string.IsNullOrEmpty(fileName?.ToString()))
            {
                meta.FileName = fileName.ToString();
            }
            if (document.AdditionProperties.TryGetValue("AbsoluteUri", out var absoluteUri) && !string.IsNullOrEmpty(absoluteUri?.ToString()))
            {
                meta.AbsoluteUri = absoluteUri.ToString();
            }
            if (document.AdditionProperties.TryGetValue("Container", out var container) && !string.IsNullOrEmpty(container?.ToString()))
            {
                meta.Container = container.ToString();
            }
            if (document.AdditionProperties.TryGetValue("FilePath", out var filePath) && !string.IsNullOrEmpty(filePath?.ToString()))
            {
                meta.FilePath = filePath.ToString();
            }
            if (document.AdditionProperties.TryGetValue("FileType", out var fileType) && !string.IsNullOrEmpty(fileType?.ToString()))
            {
                meta.FileType = fileType.ToString();
            }
            if (document.AdditionProperties.TryGetValue("FileId", out var fileId) && !string.IsNullOrEmpty(fileId?.ToString()))
            {
                meta.FileId = fileId.ToString();
            }
            // The size must be whole-number text. "2048" gives 2048, while "2 KB" leaves FileSize
            // at its default.
            if (document.AdditionProperties.TryGetValue("FileSize", out var fileSize) && long.TryParse(fileSize?.ToString(), out var length))
            {
                meta.FileSize = length;
            }
            target.FileMetadataObject = meta;

            return target;
        }

        /// <summary>
        /// Ignores the document and returns a new empty list on every call. A subclass can override
        /// it to fill MetadataContentObj.
        /// </summary>
        public virtual List<MetaField> ConvertToMetadataContentObjs(SearchDocument document)
        {
            return new List<MetaField>();
        }
    }
}
