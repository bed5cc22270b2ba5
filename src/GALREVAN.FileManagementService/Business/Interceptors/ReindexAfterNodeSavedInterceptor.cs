/*
 * After a node is saved, queues a Hangfire background job that reindexes the updated node, then
 * returns at once, so the save is not held up by indexing.
 */
using GALREVAN.FileManagementService.Business.Nodes;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities.Metadata;
using Hangfire;

namespace GALREVAN.FileManagementService.Business.Interceptors
{
    public class ReindexAfterNodeSavedInterceptor : INodeAfterSavedInterceptor
    {
        public int Order { get; set; } = 99;
        private readonly INodeMngIndexer _nodeMngIndexer;

        public ReindexAfterNodeSavedInterceptor(INodeMngIndexer nodeMngIndexer)
        {
            _nodeMngIndexer = nodeMngIndexer;
        }

        public virtual Task Intercept(Guid applicationId, NodeEntity oldNodeEntity, NodeEntity updatedNodeEntity, RequestUser actor)
        {
            // Hangfire serializes the call's arguments when the job is enqueued, so the job
            // indexes the entity as it was at this moment.
            BackgroundJob.Enqueue(() => _nodeMngIndexer.IndexNode(applicationId, updatedNodeEntity));
            return Task.CompletedTask;
        }
    }
}
