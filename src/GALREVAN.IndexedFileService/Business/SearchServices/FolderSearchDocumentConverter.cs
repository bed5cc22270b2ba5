/*
 * Turns a VirtualFolder into a search document by adding the folder's type and metadata fields to
 * the node converter's output.
 */
using System;
using System.Linq;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.ElasticSearch;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Entities;

namespace GALREVAN.IndexedFileService.Business.SearchServices
{
    public class FolderSearchDocumentConverter : NodeBaseDocumentConverter<VirtualFolder>, ISearchDocumentConverter<VirtualFolder>
    {
        protected override void BuildAdditionProperties(SearchDocument document, VirtualFolder item)
        {
            base.BuildAdditionProperties(document, item);
            // A blank Type is indexed as "Folder", so Type "" stores "Folder".
            TryAddProps(document.AdditionProperties, "Type", string.IsNullOrWhiteSpace(item.Type) ? "Folder" : item.Type);
            // ObjectType is overwritten only when a real Type exists; otherwise the base
            // converter's value stays.
            if (!string.IsNullOrWhiteSpace(item.Type))
            {
                document.ObjectType = item.Type;
            }
        }

        protected override void BuildMetadataContent(SearchDocument document, VirtualFolder item)
        {
            base.BuildMetadataContent(document, item);

            var metadataValues = item.MetadataObj;
            // Null or empty metadata adds nothing beyond the base content.
            if (metadataValues != null && metadataValues.Any())
            {
                foreach (var metadataValue in metadataValues)
                {
                    // Each metadata entry becomes one property keyed by its field name, carrying
                    // all its values.
                    TryAddProps(document.Metadata, metadataValue.FieldName, metadataValue.FieldValues);
                }
            }
        }
    }
}
