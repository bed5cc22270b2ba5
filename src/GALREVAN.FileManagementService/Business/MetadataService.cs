/*
 * The node is looked up by the saved row's NodeId. When no live node matches, the row stays stored
 * and the interceptors still run, but with an empty list of changed node ids. The node's copy of
 * the field is written with the node repository alone, outside NodeService.
 */
using GALREVAN.FileManagementService.Business.Interceptors;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Entities.Metadata;

namespace GALREVAN.FileManagementService.Business
{
    /// <summary>
    /// Metadata fields of nodes: a saved field is stored, put into its node's MetadataObj, and handed to the
    /// after-saved interceptors in their Order.
    /// </summary>
    public class MetadataService : IMetadataService
    {
        private readonly IMetadataRepository _metadataRepository;
        private readonly INodeRepository _nodeRepository;
        private readonly IEnumerable<IMetadataAfterSavedInterceptor> _metadataAfterSavedInterceptors;

        public MetadataService(IMetadataRepository metadataRepository,
            INodeRepository nodeRepository,
            IEnumerable<IMetadataAfterSavedInterceptor> metadataAfterSavedInterceptors,
            IEnumerable<IMetadataAfterDeletedInterceptor> metadataAfterDeletedInterceptors)
        {
            _metadataRepository = metadataRepository;
            _nodeRepository = nodeRepository;
            // Sorted once here and copied into a list, so each save walks the interceptors in
            // ascending Order without sorting again; equal Orders keep their registration order
            // because OrderBy is stable.
            _metadataAfterSavedInterceptors = metadataAfterSavedInterceptors.OrderBy(x => x.Order).ToList();
        }

        public virtual async Task<MetadataEntity> SaveAsync(Guid applicationId, MetadataEntity metadata, RequestUser actor)
        {
            // Stored first, so the node copy and the interceptors see the Id the repository
            // settled on, which is the existing row's Id when the node already had this field.
            var saved = await _metadataRepository.SaveAsync(applicationId, metadata);
            var node = await _nodeRepository.FindAsync(applicationId, saved.NodeId);
            var changedNodeIds = new List<Guid>();
            if (node != null)
            {
                // A node without metadata starts from an empty list.
                var fields = node.MetadataObj ?? new List<MetaField>();
                // Replacing by FieldName keeps at most one entry per field: saving Color twice
                // leaves one Color entry, holding the newer values and moved to the end of the
                // list.
                fields.RemoveAll(x => x.FieldName == saved.FieldName);
                fields.Add(new MetaField { FieldName = saved.FieldName, FieldValues = saved.FieldValues });
                node.MetadataObj = fields;
                // Saved through the node repository rather than NodeService, so no node
                // before-saved or after-saved interceptor runs for this change.
                await _nodeRepository.SaveAsync(applicationId, new[] { node });
                changedNodeIds.Add(node.Id);
            }

            foreach (var interceptor in _metadataAfterSavedInterceptors)
            {
                await interceptor.Intercept(applicationId, saved, actor);
                // Each interceptor is called twice, first with the saved field and then with the
                // ids of the changed nodes, before the next interceptor starts.
                await interceptor.Intercept(applicationId, changedNodeIds, actor);
            }

            return saved;
        }
    }
}
