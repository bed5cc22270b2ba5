using GALREVAN.Framework.Common;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Entities;

namespace GALREVAN.FileManagementService.Business.SearchServices;

/// <summary>
/// Convert giá trị của die thành searchmodel
/// </summary>
public class NodeSearchDocumentConverter : NodeBaseDocumentConverter<NodeEntity>, ISearchDocumentConverter<NodeEntity>
{
    

    /// <summary>
    /// gàh tạo document convert
    /// </summary>
    /// <param name="searchDocumentBuilder"></param>
    /// <param name="searchObjectGetterService"></param>
    public NodeSearchDocumentConverter(ISearchDocumentBuilder<NodeEntity> searchDocumentBuilder, ISearchObjectGetterService<NodeEntity> searchObjectGetterService) : base(searchDocumentBuilder, searchObjectGetterService)
    {
    }

    /// <inheritdoc />
    protected override async Task BuildAdditionProperties(SearchDocumentResponseModel document, NodeEntity item)
    {
        await base.BuildAdditionProperties(document, item);

        var props = document.AdditionProperties;
        var propName = string.Empty;
        // The Type has its diacritics and special characters removed before it is stored.
        var type = Utils.RemoveSpecialCharacters(Utils.RemoveVietnameseSign(item.Type));
        propName = "Type";
        // An empty Type is recorded as "Folder", but ObjectType then keeps the base's value.
        TryAddProps(props, propName,  string.IsNullOrWhiteSpace(type)? "Folder" :  type);
        if (!string.IsNullOrWhiteSpace(type))
        {
            document.ObjectType = type;
        }

    }

    /// <summary>
    /// add giá trị cho trường tìm kiếm
    /// </summary>
    /// <param name="document"></param>
    /// <param name="item"></param>
    /// <returns></returns>
    protected override async Task<string> BuildSearchKeyword(SearchDocumentResponseModel document, NodeEntity item)
    {
       
        // The base returns early when Keywords is set, but MetadataObj text is still appended here
        // in that case.
        var keywords = await base.BuildSearchKeyword(document, item);
        
        var meta = string.Empty;
        if (item.MetadataObj != null && item.MetadataObj.Any())
        {
            foreach (var metaField in item.MetadataObj)
            {
                meta += " " + metaField.FieldValues;
                if (!Utils.RemoveVietnameseSign(metaField.FieldValues).Equals(metaField.FieldValues))
                {
                    meta += " " + Utils.RemoveVietnameseSign(metaField.FieldValues);
                }
            }
        }
        

        if (string.IsNullOrWhiteSpace(meta)) return keywords;
        keywords = keywords + " " + meta;
        return keywords;
    }

    /// <inheritdoc />
    protected override async Task BuildMetadataContent(SearchDocumentResponseModel document, NodeEntity item)
    {
        // Runs after the base, so MetadataContentObj fields reach document.Metadata before
        // MetadataObj fields.
        await base.BuildMetadataContent(document, item);
        if (item.MetadataObj != null && item.MetadataObj.Any())
        {
            foreach (var kv in item.MetadataObj)
            {
                TryAddProps(document.Metadata, kv.FieldName, kv.FieldValues);
            }
        }
    }
}
