/*
 * Metadata service that adds nothing to MetadataService. It takes the metadata and node
 * repositories plus the before-saved, after-saved and after-deleted interceptor collections and
 * passes them unchanged to the base constructor, so saving and deleting behave exactly as the base
 * class defines.
 */
using GALREVAN.FileManagementService.Business.Interceptors;
using GALREVAN.FileManagementService.Common.Constants;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models.Metadata.Responses;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Constants;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Framework.Exceptions;
using GALREVAN.Framework.Models;
using GALREVAN.Framework.Models.Queries;
using GALREVAN.Framework.Utils;

namespace GALREVAN.FileManagementService.Business.Metadata
{
    public class IndexMetadataService : MetadataService, IMetadataService
    {
        /// <summary>
        /// Whatever after-saved interceptors are supplied reach the base class here, for example
        /// one that reindexes changed nodes.
        /// </summary>
        public IndexMetadataService(IMetadataRepository metadataRepository, INodeRepository nodeRepository,
            IEnumerable<IMetadataAfterSavedInterceptor> metadataAfterSavedInterceptors,
            IEnumerable<IMetadataAfterDeletedInterceptor> metadataAfterDeletedInterceptors,
            IEnumerable<IMetadataBeforeSavedInterceptor> metadataBeforeSavedInterceptors) : 
            base(metadataRepository, nodeRepository, metadataAfterSavedInterceptors, metadataAfterDeletedInterceptors, metadataBeforeSavedInterceptors)
        {
        }
    }
}
