/*
 * Loads a node content entity for the search layer from string ids, parsing the application id and
 * object id as GUIDs before calling the node content repository.
 */
using GALREVAN.FileManagementService.Entities;
using GALREVAN.SearchService.Business;

namespace GALREVAN.FileManagementService.Business
{
    public class NodeContentGetterService : ISearchObjectGetterService<NodeContentEntity>
    {

        private readonly INodeContentRepository _nodeContentRepository;

        public NodeContentGetterService(INodeContentRepository nodeContentRepository)
        {
            _nodeContentRepository = nodeContentRepository;
        }

        public Task<NodeContentEntity> FindSearchObjectAsync(string applicationId, string id)
        {
            // If either id fails to parse, the repository is skipped and a completed task holding
            // null is returned.
            if (Guid.TryParse(applicationId, out Guid useAppId) && Guid.TryParse(id, out Guid useId))
            {
                return _nodeContentRepository.FindAsync(useAppId, useId);
            }

            return Task.FromResult<NodeContentEntity>(null);
        }
    }
}
