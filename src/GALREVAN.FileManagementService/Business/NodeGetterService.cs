/*
 * Loads a node entity for the search layer from string ids, parsing both as GUIDs and passing them
 * with a true flag to the node repository.
 */
using GALREVAN.FileManagementService.Entities;
using GALREVAN.SearchService.Business;

namespace GALREVAN.FileManagementService.Business
{
    public class NodeGetterService : ISearchObjectGetterService<NodeEntity>
    {
        private readonly INodeRepository _nodeRepository;

        public NodeGetterService(INodeRepository nodeRepository)
        {
            _nodeRepository = nodeRepository;
        }

        public Task<NodeEntity> FindSearchObjectAsync(string applicationId, string id)
        {
            // An id that does not parse skips the repository and yields a completed task holding
            // null.
            if (Guid.TryParse(applicationId, out Guid useAppId) && Guid.TryParse(id, out Guid useId))
            {
                return _nodeRepository.FindAsync(useAppId, useId, true);
            }

            return Task.FromResult<NodeEntity>(null);
        }
    }
}
