/*
 * Node service that rebuilds NodeEntity objects from search documents by copying fields one to
 * one, overriding the base conversion hook. The override ignores the application id it receives
 * and delegates to an overload that maps each document through ConvertSearchDocumentToNodeEntity.
 * Fixed document fields are copied first. Optional values in AdditionProperties are then parsed
 * and, when valid, fill or overwrite properties. The metadata lists come from two virtual hooks,
 * which here return empty lists.
 */
using System.Linq.Expressions;

using Microsoft.Extensions.Logging;

using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.SearchService.Common;
using GALREVAN.SearchService.Entities;

namespace GALREVAN.FileManagementService.Business.Nodes
{
    public class DirectMappingIndexNodeService : DbIndexNodeService
    {
        /// <summary>
        /// Takes the same dependencies as DbIndexNodeService and passes them straight through; this
        /// class changes only how search documents become entities.
        /// </summary>
        public DirectMappingIndexNodeService(FileSettings fileSettings,
            INodeRepository nodeRepository, IWorkContentService workContentService,
            IFileRepository fileRepository, Permissions.IPermissionValidatorResolver permissionValidatorResolver,
            IEnumerable<INodeBeforeSavedInterceptor> nodeBeforeSavedInterceptors,
            IEnumerable<INodeAfterSavedInterceptor> nodeAfterSavedInterceptors,
            IEnumerable<Nodes.Interceptors.INodeAfterDeletedInterceptor> nodeAfterDeletedInterceptors,
            IEnumerable<Nodes.Interceptors.INodeBeforeDeletedInterceptor> nodeBeforeDeletedInterceptors,
            INodeMngIndexer nodeMngIndexer, SearchService.Business.IElasticSearchSettingResolver searchSettingResolver,
            IEsQueryHelper esQueryHelper, INodeEsQueryHepper nodeEsQueryHepper) : base(fileSettings, nodeRepository, workContentService,
                fileRepository, permissionValidatorResolver, nodeBeforeSavedInterceptors, nodeAfterSavedInterceptors, nodeAfterDeletedInterceptors,
                nodeBeforeDeletedInterceptors, nodeMngIndexer, searchSettingResolver, esQueryHelper, nodeEsQueryHepper)
        {
        }

        /// <summary>
        /// The applicationId argument is not used; each entity's ApplicationId is read from its own
        /// document instead.
        /// </summary>
        protected override Task<IEnumerable<NodeEntity>> ConvertSearchDocumentsToNodeEntities(Guid applicationId, IEnumerable<SearchDocumentResponseModel> searchDocuments)
        {
            return ConvertSearchDocumentsToNodeEntities(searchDocuments);
        }

        protected virtual Task<IEnumerable<NodeEntity>> ConvertSearchDocumentsToNodeEntities(IEnumerable<SearchDocumentResponseModel> searchDocuments)
        {
            // Select is deferred, so the task completes immediately and each document is converted
            // only when the result is enumerated. Enumerating twice builds new entities twice, and
            // a parse exception surfaces at enumeration, not here.
            return Task.FromResult(searchDocuments.Select(ConvertSearchDocumentToNodeEntity));
        }

        protected virtual NodeEntity ConvertSearchDocumentToNodeEntity(SearchDocumentResponseModel document)
        {
            // Id and ApplicationId use Guid.Parse, so a missing or malformed value throws. Type
            // takes the document's ObjectType, while the separate ObjectType property is set later
            // from AdditionProperties.
            var entity = new NodeEntity
            {
                Id =  Guid.Parse(document.Id),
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

            // OwnerId is optional: an empty or unparseable value leaves it at its default instead
            // of failing.
            if(!string.IsNullOrEmpty(document.OwnerId) && Guid.TryParse(document.OwnerId, out var ownerId))
            {
                entity.OwnerId = ownerId;
            }    
            // Both metadata lists come from the virtual hooks below, which subclasses can override
            // to fill them.
            entity.MetadataContentObj = ConvertToMetadataContentObjs(document);
            entity.MetadataObj = ConvertToMetadataObjs(document);

            // Each flag is read as text and parsed with bool.TryParse, which accepts "true" or
            // "False" in any case but not "1". A null value or a failed parse leaves the property
            // untouched.
            if (document.AdditionProperties.TryGetValue("IsDeleted", out var isDeleted))
            {
                if (bool.TryParse(isDeleted?.ToString(), out var isDeletedResult))
                {
                    entity.IsDeleted = isDeletedResult;
                }
            }

            if (document.AdditionProperties.TryGetValue("IsPublish", out var isPublished))
            {
                if (bool.TryParse(isPublished?.ToString(), out var isPublishedResult))
                {
                    entity.IsPublish = isPublishedResult;
                }
            }

            if (document.AdditionProperties.TryGetValue("IsSearchable", out var isSearchable))
            {
                if (bool.TryParse(isSearchable?.ToString(), out var isSearchableResult))
                {
                    entity.IsSearchable = isSearchableResult;
                }
            }

            // A non-empty Code here overrides the Code copied from the document above: document
            // Code "A" with AdditionProperties Code "B" gives "B".
            if (document.AdditionProperties.TryGetValue("Code", out var code) && !string.IsNullOrEmpty(code?.ToString()))
            {
                entity.Code = code.ToString();
            }

            if (document.AdditionProperties.TryGetValue("ObjectId", out var objId) && Guid.TryParse(objId?.ToString(), out var objectId))
            {
                entity.ObjectId = objectId;
            }

            if (document.AdditionProperties.TryGetValue("ObjectType", out var objectTypeObj) && !string.IsNullOrEmpty(objectTypeObj?.ToString()))
            {
                entity.ObjectType = objectTypeObj.ToString();
            }

            // Unlike the other keys, NodeType is assigned whenever the key exists, so a null value
            // sets it to null.
            if (document.AdditionProperties.TryGetValue("NodeTypeObj", out var nodeTypeObj))
            {
                entity.NodeType = nodeTypeObj?.ToString();
            }

            if (document.AdditionProperties.TryGetValue("LastModifiedByUserId", out var lastModifiedByUserId) && Guid.TryParse(lastModifiedByUserId?.ToString(), out var lastModifiedByUserIdResult))
            {
                entity.LastModifiedByUserId = lastModifiedByUserIdResult;
            }

            if (document.AdditionProperties.TryGetValue("CreatedByUserId", out var createdByUserId) && Guid.TryParse(createdByUserId?.ToString(), out var createdByUserIdResult))
            {
                entity.CreatedByUserId = createdByUserIdResult;
            }

            if (document.AdditionProperties.TryGetValue("ParentId", out var parentIdObj) && Guid.TryParse(parentIdObj?.ToString(), out var parentId))
            {
                entity.ParentId = parentId;
            }

            // Dates are parsed with DateTime.TryParse using the current culture, so the same text
            // may parse differently, or not at all, under other culture settings. Failures keep
            // the default.
            if (document.AdditionProperties.TryGetValue("PublishStartDate", out var publishStartDate) && DateTime.TryParse(publishStartDate?.ToString(), out var publishStartDateResult))
            {
                entity.PublishStartDate = publishStartDateResult;
            }

            if (document.AdditionProperties.TryGetValue("PublishEndDate", out var publishEndDate) && DateTime.TryParse(publishEndDate?.ToString(), out var publishEndDateResult))
            {
                entity.PublishEndDate = publishEndDateResult;
            }

            if (document.AdditionProperties.TryGetValue("LastModifiedOnDate", out var lastModifiedOnDate) && DateTime.TryParse(lastModifiedOnDate?.ToString(), out var lastModifiedOnDateResult))
            {
                entity.LastModifiedOnDate = lastModifiedOnDateResult;
            }

            if (document.AdditionProperties.TryGetValue("CreatedOnDate", out var createdOnDate) && DateTime.TryParse(createdOnDate?.ToString(), out var createdOnDateResult))
            {
                entity.CreatedOnDate = createdOnDateResult;
            }

            return entity;
        }

        /// <summary>
        /// Returns a new empty list on each call; subclasses override this to map metadata content
        /// from the document.
        /// </summary>
        public virtual List<MetaField>? ConvertToMetadataContentObjs(SearchDocumentResponseModel document)
        {
            return new List<MetaField>();
        }

        /// <summary>
        /// Same as above for the metadata list; this version yields an empty list, never null.
        /// </summary>
        public virtual List<MetaField>? ConvertToMetadataObjs(SearchDocumentResponseModel document)
        {
            return new List<MetaField>();
        }
    }
}
