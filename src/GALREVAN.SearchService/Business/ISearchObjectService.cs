using GALREVAN.Framework.Common;

namespace GALREVAN.SearchService.Business
{
    public interface ISearchObjectService<T>
    {
        /// <summary>The id of the indexed document; null when it could not be indexed.</summary>
        Task<string> IndexAsync(Guid applicationId, T searchObject);

        /// <summary>The ids of the indexed documents; empty when no search engine is set, null when they could not be indexed.</summary>
        Task<IEnumerable<string>> IndexAsync(Guid applicationId, IEnumerable<T> searchObjects);

        /// <summary>The id of the deleted document; null when it could not be deleted.</summary>
        Task<string> DeleteAsync(Guid applicationId, Guid id);
    }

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
            return (await IndexAsync(applicationId, new[] { searchObject }))?.FirstOrDefault();
        }

        public async Task<IEnumerable<string>> IndexAsync(Guid applicationId, IEnumerable<T> searchObjects)
        {
            var documents = new List<Entities.SearchDocumentResponseModel>();
            foreach (var searchObject in searchObjects)
            {
                documents.Add(await _searchDocumentConverter.ConvertAsync(searchObject));
            }

            return await _searchService.IndexAsync(applicationId, documents);
        }

        public Task<string> DeleteAsync(Guid applicationId, Guid id)
        {
            return _searchService.DeleteAsync(applicationId, id.ToString());
        }
    }

    public interface ISearchIndexer
    {
        /// <summary>Indexes every object of the application.</summary>
        Task Index(string applicationId);
    }

    public interface ISearchObjectIndexer<T> : ISearchIndexer
    {
        Task IndexObject(Guid applicationId, T searchObject);

        Task IndexObjects(Guid applicationId, PaginationRequest queryModel);

        Task IndexObjects(Guid applicationId, int currentPage, int pageSize, string sort);

        Task DeleteIndexedObject(Guid applicationId, T searchObject);
    }

    public interface IObjectIndexer<T>
    {
    }

    public class DefaultObjectIndexer<T> : IObjectIndexer<T>
    {
    }
}
