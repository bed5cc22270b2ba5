/*
 * Finds an item of type T by its application id and its id.
 */
namespace GALREVAN.SearchService.Business
{
    public interface ISearchObjectGetterService<T>
    {
        Task<T> FindSearchObjectAsync(string applicationId, string id);
    }
}
