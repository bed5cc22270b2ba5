/*
 * Metadata service for the indexed file service that adds no behaviour of its own; all work
 * happens in the base metadata service.
 */
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Business.Interceptors;
using System.Collections.Generic;

namespace GALREVAN.IndexedFileService.Business
{
    public class IndexMetadataService : MetadataService, IMetadataService
    {
        /// <summary>
        /// Forwards the repositories and both interceptor lists to the base unchanged.
        /// </summary>
        public IndexMetadataService(IMetadataRepository metadataRepository,
            INodeRepository nodeRepository,
            IEnumerable<IMetadataAfterSavedInterceptor> metadataAfterSavedInterceptors,
            IEnumerable<IMetadataAfterDeletedInterceptor> metadataAfterDeletedInterceptors) : 
            base(metadataRepository, nodeRepository, metadataAfterSavedInterceptors, metadataAfterDeletedInterceptors)
        {
        }
    }
}
