namespace GALREVAN.SearchService.Business
{
    public interface ISearchIndexer
    {
        /// <summary>Indexes every object of the application.</summary>
        Task Index(string applicationId);
    }
}
