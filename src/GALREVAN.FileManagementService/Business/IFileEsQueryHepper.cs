/*
 * Declares builders of NEST search-engine sorts and queries for files: sorts parsed from a sort
 * string, a filter query scoped to one application, and a text-search query built from the same
 * file query model.
 */
using GALREVAN.FileManagementService.Models;
using Nest;

namespace GALREVAN.FileManagementService.Business
{
    public interface IFileEsQueryHepper
    {
        List<ISort> BuildSimpleSorts(string sortExpression);

        QueryContainer BuildSimpleFileQuery(FileQueryModel query, Guid applicationId);

        QueryContainer BuildTextSearchQuery(FileQueryModel query);
    }
}
