/*
 * Converts each object to a search document through the converter and sends the whole batch to
 * ESSearchService under the given application id. Deletion passes the id on as its string form.
 */
namespace GALREVAN.SearchService.Business
{
    /// <summary>
    /// Converts objects to search documents and hands them to <see cref="ESSearchService"/>.
    /// </summary>
    public class DefaultSearchObjectService<T> : ISearchObjectService<T>
    {
        private readonly ISearchDocumentConverter<T> _searchDocumentConverter;
        private readonly ESSearchService _searchService;

        public DefaultSearchObjectService(ISearchDocumentConverter<T> searchDocumentConverter, ESSearchService searchService)
        {
            _searchDocumentConverter = searchDocumentConverter;
            _searchService = searchService;
        }

        public async Task<string> IndexAsync(Guid applicationId, T searchObject)
        {
            // The object becomes a one-element batch. A failed batch returns null, which stays
            // null through the ?. operator. An empty result, when no search engine is set, gives
            // null through FirstOrDefault.
            return (await IndexAsync(applicationId, new[] { searchObject }))?.FirstOrDefault();
        }

        public async Task<IEnumerable<string>> IndexAsync(Guid applicationId, IEnumerable<T> searchObjects)
        {
            var documents = new List<Entities.SearchDocumentResponseModel>();
            foreach (var searchObject in searchObjects)
            {
                // Each conversion is awaited before the next starts, so the documents keep the
                // order of the input.
                documents.Add(await _searchDocumentConverter.ConvertAsync(searchObject));
            }

            return await _searchService.IndexAsync(applicationId, documents);
        }

        public Task<string> DeleteAsync(Guid applicationId, Guid id)
        {
            return _searchService.DeleteAsync(applicationId, id.ToString());
        }
    }
}
