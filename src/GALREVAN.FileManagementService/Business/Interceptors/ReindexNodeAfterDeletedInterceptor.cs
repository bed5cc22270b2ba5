/*
 * After a node is deleted, queues a Hangfire job that removes it from the index, and returns a
 * completed task without waiting for that job.
 */
using GALREVAN.FileManagementService.Business.Nodes;
using GALREVAN.FileManagementService.Business.Nodes.Interceptors;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Business;
using Hangfire;

namespace GALREVAN.FileManagementService.Business.Interceptors
{
    public class ReindexNodeAfterDeletedInterceptor : INodeAfterDeletedInterceptor
    {
        public int Order { get; set; } = 98;
        private readonly INodeMngIndexer _nodeMngIndexer;

        public ReindexNodeAfterDeletedInterceptor(INodeMngIndexer nodeMngIndexer)
        {
            _nodeMngIndexer = nodeMngIndexer;
        }

        public virtual Task Intercept(Guid applicationId, NodeEntity deletedNode, RequestUser actor)
        {
            // The deleted entity is serialized into the job, so the removal works from this
            // snapshot even though the node itself is gone.
            BackgroundJob.Enqueue(() => _nodeMngIndexer.DeleteIndexedNode(applicationId, deletedNode));
            return Task.CompletedTask;
        }
    }
}
