/*
 * A search document with no members of its own, returned by the document builders and converters.
 */
namespace GALREVAN.SearchService.Entities
{
    public class SearchDocumentResponseModel : SearchDocument
    {
    }
}
