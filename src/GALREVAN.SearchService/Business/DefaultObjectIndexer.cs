/*
 * An empty generic class that implements IObjectIndexer<T> and adds no members of its own.
 */
namespace GALREVAN.SearchService.Business
{
    public class DefaultObjectIndexer<T> : IObjectIndexer<T>
    {
    }
}
