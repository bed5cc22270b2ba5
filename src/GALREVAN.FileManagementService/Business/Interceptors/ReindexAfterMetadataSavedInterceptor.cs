/*
 * Reindexes nodes after metadata is saved. The per-entity hook does nothing, while the hook that
 * receives changed node ids awaits the indexer directly, so that indexing runs inside the save
 * call rather than as a queued background job.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.FileManagementService.Entities;

namespace GALREVAN.FileManagementService.Business.Interceptors
{
    public class ReindexAfterMetadataSavedInterceptor : IMetadataAfterSavedInterceptor
    {
        /// <summary>
        /// Ordering value for this interceptor, set to 109 and settable at runtime.
        /// </summary>
        public int Order { get; set; } = 109;
        private readonly INodeMngIndexer _nodeMngIndexer;

        public ReindexAfterMetadataSavedInterceptor(INodeMngIndexer nodeMngIndexer)
        {
            _nodeMngIndexer = nodeMngIndexer;
        }

        public virtual Task Intercept(Guid applicationId, MetadataEntity updatedMetadataEntity, RequestUser actor)
        {
            return Task.CompletedTask;
        }

        public virtual async Task Intercept(Guid applicationId, IEnumerable<Guid> changedNodeIds, RequestUser actor)
        {
            await _nodeMngIndexer.IndexNodes(applicationId, changedNodeIds);
        }
    }
}
