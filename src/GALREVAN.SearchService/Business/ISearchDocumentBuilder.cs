using GALREVAN.SearchService.Entities;

namespace GALREVAN.SearchService.Business
{
    public interface ISearchDocumentBuilder<T>
    {
        /// <summary>The document of the item, with what it holds under the usual property names.</summary>
        SearchDocumentResponseModel Build(T item);
    }
}
