/*
 * Variant of the index-backed node service that builds node entities straight from search hits
 * instead of reloading them from the database, so search results carry the values as stored in the
 * index. Typed document fields fill the core properties, and the AdditionProperties dictionary
 * fills the rest through tolerant parsing, where a missing or unparsable value leaves the entity
 * default. The metadata lists stay empty unless a subclass overrides the two conversion hooks.
 */
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.ElasticSearch.Configs;
using GALREVAN.FileManagementService.Business.Permissions;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Common;
using GALREVAN.SearchService.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.FileManagementService.Business.Nodes.Interceptors;
using GALREVAN.FileManagementService.Business.Nodes;
using GALREVAN.Framework.Entities;
using GALREVAN.FileManagementService.Business;
using Nest;

namespace GALREVAN.FileManagementService.Business.Nodes
{
    public class DirectDbIndexNodeService : DbIndexNodeService
    {
        public DirectDbIndexNodeService(FileSettings fileSettings,
                                            INodeRepository nodeRepository,
                                            IWorkContentService workContentService,
                                            IFileRepository fileRepository,
                                            IPermissionValidatorResolver permissionValidatorResolver,
                                            IEnumerable<INodeBeforeSavedInterceptor> nodeBeforeSavedInterceptors,
                                            IEnumerable<INodeAfterSavedInterceptor> nodeAfterSavedInterceptors,
                                            IEnumerable<INodeAfterDeletedInterceptor> nodeAfterDeletedInterceptors,
                                            IEnumerable<INodeBeforeDeletedInterceptor> nodeBeforeDeletedInterceptors,
                                            INodeMngIndexer nodeMngIndexer,
                                            IElasticSearchSettingResolver searchSettingResolver,
                                            IEsQueryHelper esQueryHelper,
                                            INodeEsQueryHepper nodeEsQueryHepper)
              : base(fileSettings,
                  nodeRepository,
                  workContentService,
                  fileRepository,
                  permissionValidatorResolver,
                  nodeBeforeSavedInterceptors,
                  nodeAfterSavedInterceptors,
                  nodeAfterDeletedInterceptors,
                    nodeBeforeDeletedInterceptors,
                  nodeMngIndexer,
                  searchSettingResolver,
                  esQueryHelper,
                  nodeEsQueryHepper)
        {
        }

        /// <summary>
        /// Select is lazy, so each document is converted only when the result is enumerated, and
        /// any exception from the conversion surfaces at that point rather than here.
        /// </summary>
        protected override Task<IEnumerable<NodeEntity>> ConvertSearchDocumentsToNodeEntities(Guid applicationId, IEnumerable<SearchDocumentResponseModel> searchDocuments)
        {
            var res = searchDocuments.Select(this.ConvertSearchDocumentToNodeEntity);
            return Task.FromResult(res);
        }
        protected virtual NodeEntity ConvertSearchDocumentToNodeEntity(SearchDocument document)
        {
            // Guid.Parse throws FormatException when Id or ApplicationId is not a GUID, while the
            // database-backed conversion silently skips such hits.
            var node = new NodeEntity()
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

            // An empty or non-GUID OwnerId leaves OwnerId at its default.
            if (!string.IsNullOrEmpty(document.OwnerId))
            {
                if (Guid.TryParse(document.OwnerId, out var ownerId))
                {
                    node.OwnerId = ownerId;
                }
            }

            // Both hooks run before the dictionary values are read, so overrides see the document
            // but not the partly built entity.
            node.MetadataContentObj = this.ConvertToMetadataContentObjs(document);
            node.MetadataObj = this.ConvertToMetadataObjs(document);

            // Each key follows the same rule: value's string form is parsed and assigned only on
            // success; bool.TryParse ignores case, so "True" or "false" parse but "1" leaves the
            // default.
            if (document.AdditionProperties.TryGetValue("IsDeleted", out var isDeleted))
            {
                if (bool.TryParse(isDeleted?.ToString(), out var isDeletedBool))
                {
                    node.IsDeleted = isDeletedBool;
                }
            }
            if (document.AdditionProperties.TryGetValue("IsPublish", out var isPublish))
            {
                if (bool.TryParse(isPublish?.ToString(), out var isPublishBool))
                {
                    node.IsPublish = isPublishBool;
                }
            }

            if (document.AdditionProperties.TryGetValue("IsSearchable", out var isSearchable))
            {
                if (bool.TryParse(isSearchable?.ToString(), out var isSearchableBool))
                {
                    node.IsSearchable = isSearchableBool;
                }
            }
            // A non-empty dictionary Code replaces the Code already taken from the document's
            // typed field.
            if (document.AdditionProperties.TryGetValue("Code", out var code))
            {
                if (!string.IsNullOrEmpty(code?.ToString()))
                {
                    node.Code = code.ToString();
                }
            }
            if (document.AdditionProperties.TryGetValue("ObjectId", out var objectId))
            {
                if (Guid.TryParse(objectId?.ToString(), out var objectIdGuid))
                {
                    node.ObjectId = objectIdGuid;
                }
            }
            // Type comes from the document's ObjectType field, while ObjectType comes from this
            // dictionary entry, so the two can differ.
            if (document.AdditionProperties.TryGetValue("ObjectType", out var objectType))
            {
                if (!string.IsNullOrEmpty(objectType?.ToString()))
                {
                    node.ObjectType = objectType.ToString();
                }
            }
            // Unlike the other keys, a present key with a null value still assigns, setting
            // NodeType to null.
            if (document.AdditionProperties.TryGetValue("NodeTypeObj", out var nodeType))
            {
                node.NodeType =nodeType?.ToString();
            }
            if (document.AdditionProperties.TryGetValue("LastModifiedByUserId", out var lastModifiedByUserId))
            {
                if (Guid.TryParse(lastModifiedByUserId?.ToString(), out var lastModifiedByUserIdGuid))
                {
                    node.LastModifiedByUserId = lastModifiedByUserIdGuid;
                }
            }
            if (document.AdditionProperties.TryGetValue("CreatedByUserId", out var createdByUserId))
            {
                if (Guid.TryParse(createdByUserId?.ToString(), out var createdByUserIdGuid))
                {
                    node.CreatedByUserId = createdByUserIdGuid;
                }
            }
            if (document.AdditionProperties.TryGetValue("ParentId", out var parentId))
            {
                if (Guid.TryParse(parentId?.ToString(), out var parentIdGuid))
                {
                    node.ParentId = parentIdGuid;
                }
            }
            // DateTime.TryParse uses the current culture, and a value carrying a UTC marker or
            // offset is converted to local time.
            if (document.AdditionProperties.TryGetValue("PublishStartDate", out var publishStartDate))
            {
                if (DateTime.TryParse(publishStartDate?.ToString(), out var publishStartDateDate))
                {
                    node.PublishStartDate = publishStartDateDate;
                }
            }
            if (document.AdditionProperties.TryGetValue("PublishEndDate", out var publishEndDate))
            {
                if (DateTime.TryParse(publishEndDate?.ToString(), out var publishEndDateDate))
                {
                    node.PublishEndDate = publishEndDateDate;
                }
            }
            if (document.AdditionProperties.TryGetValue("LastModifiedOnDate", out var lastModifiedOnDate))
            {
                if (DateTime.TryParse(lastModifiedOnDate?.ToString(), out var lastModifiedOnDateDate))
                {
                    node.LastModifiedOnDate = lastModifiedOnDateDate;
                }
            }
            if (document.AdditionProperties.TryGetValue("CreatedOnDate", out var createdOnDate))
            {
                if (DateTime.TryParse(createdOnDate?.ToString(), out var createdOnDateDate))
                {
                    node.CreatedOnDate = createdOnDateDate;
                }
            }

            return node;
        }

        /// <summary>
        /// Returns an empty list; override to rebuild metadata content from the document.
        /// </summary>
        public virtual List<MetaField> ConvertToMetadataContentObjs(SearchDocument document)
        {
            return new List<MetaField>() { };
        }
        /// <summary>
        /// Returns an empty list; override to rebuild metadata fields from the document.
        /// </summary>
        public virtual List<MetaField> ConvertToMetadataObjs(SearchDocument document)
        {
            return new List<MetaField>() { };
        }
    }
}
