/*
 * Declares builders of NEST search-engine queries for nodes: application-scoped filters for the
 * base and the full node query models, a text search, a parent-id expression, and sorts parsed
 * from a sort string.
 */
using GALREVAN.FileManagementService.Models;
using Nest;

namespace GALREVAN.FileManagementService.Business
{
    public interface INodeEsQueryHepper
    {
        QueryContainer BuildSimpleNodeBaseQuery(NodeBaseQueryModel query, Guid applicationId);

        QueryContainer BuildSimpleNodeQuery(NodeQueryModel query, Guid applicationId);

        QueryContainer BuildTextSearchQuery(NodeBaseQueryModel query);

        QueryContainer BuildParentIdExpression(NodeQueryModel query);

        List<ISort> BuildSimpleSorts(string sortExpression);
    }
}
