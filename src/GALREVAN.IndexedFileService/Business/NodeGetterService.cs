/*
 * Loads a node entity for the search layer from string ids, asking the node repository only when
 * both ids parse as Guids and otherwise completing with null.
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
    public class NodeGetterService : ISearchObjectGetterService<NodeEntity>
    {
        private readonly INodeRepository _nodeRepository;

        public NodeGetterService(INodeRepository nodeRepository)
        {
            _nodeRepository = nodeRepository;
        }
        public Task<NodeEntity> FindSearchObjectAsync(string applicationId, string id)
        {
            if (Guid.TryParse(applicationId, out var appId) && Guid.TryParse(id, out var sid))
            {
                // The third argument is a fixed true flag passed to the repository lookup.
                return _nodeRepository.FindAsync(appId, sid, true);
            }
            else
            {
                return Task.FromResult<NodeEntity>(null);
            }
        }
    }
}
