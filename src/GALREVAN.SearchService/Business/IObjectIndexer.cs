/*
 * A generic interface with no members, implemented by DefaultObjectIndexer.
 */
namespace GALREVAN.SearchService.Business
{
    public interface IObjectIndexer<T>
    {
    }
}
