/*
 * Builds a search document from an object of any type by reflection. Build fills each field
 * through Read, which looks up a public property on the item's runtime type by name. A missing
 * property or a null item therefore gives null instead of throwing.
 */
using GALREVAN.Framework.Entities;
using GALREVAN.SearchService.Entities;

namespace GALREVAN.SearchService.Business
{
    /// <summary>
    /// Reads Id, ApplicationId, Name (as Title), Code, Description, Content, ImageUrl, OwnerId, ACLObject and
    /// LabelsObjs by property name, since T may be any type.
    /// </summary>
    public class DefaultSearchDocumentBuilder<T> : ISearchDocumentBuilder<T>
    {
        public virtual SearchDocumentResponseModel Build(T item)
        {
            // Id, ApplicationId and OwnerId go through ToString, so a Guid becomes its string
            // form. The other fields must already have the exact type, or the as cast leaves them
            // null. Both dictionaries start empty for later steps to fill.
            return new SearchDocumentResponseModel
            {
                Id = Read(item, nameof(SearchDocument.Id))?.ToString(),
                ApplicationId = Read(item, nameof(SearchDocument.ApplicationId))?.ToString(),
                Title = Read(item, "Name") as string,
                Code = Read(item, nameof(SearchDocument.Code)) as string,
                Description = Read(item, nameof(SearchDocument.Description)) as string,
                Content = Read(item, nameof(SearchDocument.Content)) as string,
                ImageUrl = Read(item, nameof(SearchDocument.ImageUrl)) as string,
                OwnerId = Read(item, nameof(SearchDocument.OwnerId))?.ToString(),
                ACLObject = Read(item, nameof(SearchDocument.ACLObject)) as ACLObject,
                LabelsObjs = Read(item, nameof(SearchDocument.LabelsObjs)) as List<LabelObject>,
                AdditionProperties = new Dictionary<string, object>(),
                Metadata = new Dictionary<string, object>()
            };
        }

        protected static object Read(T item, string propertyName)
        {
            // GetType reads the runtime type rather than T, so properties declared on a derived
            // class are found too.
            return item?.GetType().GetProperty(propertyName)?.GetValue(item);
        }
    }
}
