/*
 * Extends ISearchIndexer with operations on objects of type T: indexing one object, indexing a
 * page of objects, and deleting an indexed object.
 */
using GALREVAN.Framework.Common;

namespace GALREVAN.SearchService.Business
{
    public interface ISearchObjectIndexer<T> : ISearchIndexer
    {
        Task IndexObject(Guid applicationId, T searchObject);

        Task IndexObjects(Guid applicationId, PaginationRequest queryModel);

        Task IndexObjects(Guid applicationId, int currentPage, int pageSize, string sort);

        Task DeleteIndexedObject(Guid applicationId, T searchObject);
    }
}
