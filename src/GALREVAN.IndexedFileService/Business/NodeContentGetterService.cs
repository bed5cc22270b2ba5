/*
 * Loads a node content entity for the search layer from string application and record ids, and
 * parses both as Guids before asking the node content repository.
 */
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Common;
using GALREVAN.SearchService.Business;
using System;
using System.Threading.Tasks;

namespace GALREVAN.IndexedFileService.Business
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
            if (Guid.TryParse(applicationId, out var appId) && Guid.TryParse(id, out var sid))
            {
                return _nodeContentRepository.FindAsync(appId, sid);
            }
            else
            {
                // If either id fails to parse, the repository is not called and the task completes
                // with null instead of throwing.
                return Task.FromResult<NodeContentEntity>(null);
            }
        }
    }
}
