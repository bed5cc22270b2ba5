/*
 * Turns one item of type T into a search document asynchronously.
 */
using GALREVAN.SearchService.Entities;

namespace GALREVAN.SearchService.Business
{
    public interface ISearchDocumentConverter<T>
    {
        Task<SearchDocumentResponseModel> ConvertAsync(T item);
    }
}
