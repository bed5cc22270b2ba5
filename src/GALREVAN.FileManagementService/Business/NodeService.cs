/*
 * Reads are passed straight to the node repository. SaveAsync first loads the stored node, or none
 * for a new one, and hands that old node to both saved chains so they can compare it with the new
 * values. DeleteAsync marks the row deleted and saves it, with the before-deleted chain before the
 * save and the after-deleted chain after it. UpdateAsync backs the keyword and content updates,
 * and SaveIsSearchableAsync sets the flag on a batch.
 */
using GALREVAN.FileManagementService.Business.Nodes.Interceptors;
using GALREVAN.FileManagementService.Business.Permissions;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities;

namespace GALREVAN.FileManagementService.Business
{
    /// <summary>
    /// Nodes in the database. SaveAsync and DeleteAsync (a soft delete) run the before and after interceptors in
    /// their Order; the Save*Async of one field store it without them.
    /// </summary>
    public class NodeService : INodeService
    {
        private readonly INodeRepository _nodeRepository;
        private readonly IEnumerable<INodeBeforeSavedInterceptor> _nodeBeforeSavedInterceptors;
        private readonly IEnumerable<INodeAfterSavedInterceptor> _nodeAfterSavedInterceptors;
        private readonly IEnumerable<INodeAfterDeletedInterceptor> _nodeAfterDeletedInterceptors;
        private readonly IEnumerable<INodeBeforeDeletedInterceptor> _nodeBeforeDeletedInterceptors;

        public NodeService(FileSettings fileSettings,
            INodeRepository nodeRepository,
            IWorkContentService workContentService,
            IFileRepository fileRepository,
            IPermissionValidatorResolver permissionValidatorResolver,
            IEnumerable<INodeBeforeSavedInterceptor> nodeBeforeSavedInterceptors,
            IEnumerable<INodeAfterSavedInterceptor> nodeAfterSavedInterceptors,
            IEnumerable<INodeAfterDeletedInterceptor> nodeAfterDeletedInterceptors,
            IEnumerable<INodeBeforeDeletedInterceptor> nodeBeforeDeletedInterceptors)
        {
            _nodeRepository = nodeRepository;
            // Each chain is sorted once by ascending Order and copied into a list; OrderBy is
            // stable, so interceptors with equal Order keep their registration order.
            _nodeBeforeSavedInterceptors = nodeBeforeSavedInterceptors.OrderBy(x => x.Order).ToList();
            _nodeAfterSavedInterceptors = nodeAfterSavedInterceptors.OrderBy(x => x.Order).ToList();
            _nodeAfterDeletedInterceptors = nodeAfterDeletedInterceptors.OrderBy(x => x.Order).ToList();
            _nodeBeforeDeletedInterceptors = nodeBeforeDeletedInterceptors.OrderBy(x => x.Order).ToList();
        }

        public virtual Task<Pagination<NodeEntity>> GetAllAsync(Guid applicationId, NodeQueryModel query)
        {
            return _nodeRepository.GetAllAsync(applicationId, query);
        }

        public virtual async Task<IEnumerable<BaseIdEntity>> ListIdObjectsAsync(Guid applicationId, NodeQueryModel query)
        {
            // Runs the same paged query as GetAllAsync, so only the ids of the requested page come
            // back, not every match.
            var page = await _nodeRepository.GetAllAsync(applicationId, query);
            return page.Content.Select(x => new BaseIdEntity { Id = x.Id, ApplicationId = x.ApplicationId }).ToList();
        }

        public virtual Task<IEnumerable<NodeEntity>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            return _nodeRepository.ListByIdsAsync(applicationId, ids);
        }

        public virtual async Task<NodeEntity> SaveAsync(Guid applicationId, NodeEntity node, RequestUser actor)
        {
            // An empty Id means a new node, so no lookup is made and the interceptors get null as
            // the old node; an Id with no live row, or only a soft-deleted one, also gives null.
            var oldNode = node.Id == Guid.Empty ? null : await _nodeRepository.FindAsync(applicationId, node.Id);
            foreach (var interceptor in _nodeBeforeSavedInterceptors)
            {
                // Before-saved interceptors get the caller's own object, so any change they make
                // to it is written by the save below.
                await interceptor.Intercept(applicationId, oldNode, node, actor);
            }

            // The repository sets ApplicationId, a new Id when none was given, and the dates, then
            // returns the objects it was handed, so savedNode is the same instance as node.
            var savedNode = (await _nodeRepository.SaveAsync(applicationId, new[] { node })).First();
            foreach (var interceptor in _nodeAfterSavedInterceptors)
            {
                // After-saved interceptors get the same old node as the before-saved ones, to
                // compare the earlier values with the stored ones.
                await interceptor.Intercept(applicationId, oldNode, savedNode, actor);
            }

            return savedNode;
        }

        public virtual async Task<NodeEntity?> DeleteAsync(Guid applicationId, Guid nodeId, RequestUser actor)
        {
            // Soft-deleted nodes are not found, so a second delete of the same id returns null and
            // runs no interceptor.
            var node = await _nodeRepository.FindAsync(applicationId, nodeId);
            if (node == null)
            {
                return null;
            }

            foreach (var interceptor in _nodeBeforeDeletedInterceptors)
            {
                await interceptor.Intercept(applicationId, node, actor);
            }

            // Soft delete: the row stays, but the base repository's queries leave it out from now
            // on.
            node.IsDeleted = true;
            // The row exists, so this save updates it and stamps LastModifiedOnDate.
            await _nodeRepository.SaveAsync(applicationId, new[] { node });
            foreach (var interceptor in _nodeAfterDeletedInterceptors)
            {
                await interceptor.Intercept(applicationId, node, actor);
            }

            return node;
        }

        /// <summary>
        /// Stores the keywords without running any interceptor.
        /// </summary>
        public virtual Task<NodeEntity?> SaveKeywordsAsync(Guid applicationId, Guid nodeId, string content, RequestUser actor)
        {
            return UpdateAsync(applicationId, nodeId, node => node.Keywords = content);
        }

        public virtual Task<NodeEntity?> SaveContentAsync(Guid applicationId, Guid nodeId, string content, RequestUser actor)
        {
            return UpdateAsync(applicationId, nodeId, node => node.Content = content);
        }

        /// <summary>
        /// Ids without a live node are skipped and duplicate ids load one node, so ids [a, a, b]
        /// with a and b stored set and count 2; no interceptor runs.
        /// </summary>
        public virtual async Task<int> SaveIsSearchableAsync(Guid applicationId, List<Guid> nodeIds, bool isSearchable, RequestUser actor)
        {
            var nodes = (await _nodeRepository.ListByIdsAsync(applicationId, nodeIds)).ToList();
            nodes.ForEach(node => node.IsSearchable = isSearchable);
            await _nodeRepository.SaveAsync(applicationId, nodes);
            return nodes.Count;
        }

        /// <summary>
        /// Shared load, change and save step for the single-field updates: the change is applied to
        /// the loaded entity, which the save writes back with a new LastModifiedOnDate.
        /// </summary>
        private async Task<NodeEntity?> UpdateAsync(Guid applicationId, Guid nodeId, Action<NodeEntity> update)
        {
            var node = await _nodeRepository.FindAsync(applicationId, nodeId);
            if (node == null)
            {
                return null;
            }

            update(node);
            await _nodeRepository.SaveAsync(applicationId, new[] { node });
            return node;
        }
    }
}
