/*
 * Reindexes nodes after metadata is saved by passing changed node ids to the injected indexer and
 * awaiting it. The overload that receives a single metadata entity does no work.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Business;

namespace GALREVAN.FileManagementService.Business.Interceptors
{
    public class ReindexNodeAfterMetadataSavedInterceptor : IMetadataAfterSavedInterceptor
    {
        private readonly GALREVAN.FileManagementService.Business.INodeMngIndexer _nodeMngIndexer;

        public ReindexNodeAfterMetadataSavedInterceptor(
            GALREVAN.FileManagementService.Business.INodeMngIndexer nodeMngIndexer)
        {
            _nodeMngIndexer = nodeMngIndexer;
        }

        public int Order { get; set; }

        public Task Intercept(Guid applicationId, MetadataEntity updatedMetadataEntity, RequestUser actor)
        {
            // Finishes at once without indexing, so reindexing here runs only through the node-id
            // overload.
            return Task.CompletedTask;
        }
        public async Task Intercept(Guid applicationId, IEnumerable<Guid> changedNodeIds, RequestUser actor)
        {
            // Awaiting the indexer lets any failure reach the caller of this interceptor.
            await _nodeMngIndexer.IndexNodes(applicationId, changedNodeIds);
        }
    }
}
