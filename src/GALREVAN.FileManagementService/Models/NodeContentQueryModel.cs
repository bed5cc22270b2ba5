/*
 * Adds nothing to PaginationRequest: a paragraph query is only paging and sorting.
 */
using GALREVAN.Framework.Common;

namespace GALREVAN.FileManagementService.Models
{
    public class NodeContentQueryModel : PaginationRequest
    {
    }
}
