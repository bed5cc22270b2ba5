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
}
