/*
 * Declares search over indexed documents: paged filtering by a file search query, with an overload
 * that also takes a requesting user who may be null, and lookup of one document by application and
 * id.
 */
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.SearchService.Entities;

namespace GALREVAN.FileManagementService.Business
{
    public interface IFileSearchService
    {
        Task<Pagination<SearchDocumentResponseModel>> FilterAsync(FileSearchQueryModel query);

        Task<Pagination<SearchDocumentResponseModel>> FilterAsync(FileSearchQueryModel query, RequestUser? actor);

        Task<SearchDocumentResponseModel> FindAsync(Guid applicationId, Guid id);
    }
}
