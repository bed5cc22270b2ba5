/*
 * Turns a NodeBase-derived entity into a SearchDocumentResponseModel by overriding the hooks of
 * DefaultSearchDocumentConverter, each calling the base first and then adding node data to the
 * same document. It replaces the description with HTML-stripped text and builds a keyword string
 * from code, name, metadata values and labels, adding unaccented Vietnamese copies. It also fills
 * AdditionProperties with flags, owner, labels and roles, and walks up the parent chain through
 * FindSearchObjectAsync to collect ancestor ids. Metadata fields are copied into
 * document.Metadata.
 */
using GALREVAN.Framework.Common;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Entities;

namespace GALREVAN.FileManagementService.Business.SearchServices;

/// <summary>
/// Convert giá trị của die thành searchmodel
/// </summary>
/// <typeparam name="T"></typeparam>
public class NodeBaseDocumentConverter<T> : DefaultSearchDocumentConverter<T>, ISearchDocumentConverter<T>
    where T : NodeBase
{
    /// <summary>
    /// gàh tạo document convert
    /// </summary>
    /// <param name="searchDocumentBuilder"></param>
    /// <param name="searchObjectGetterService"></param>
    public NodeBaseDocumentConverter(ISearchDocumentBuilder<T> searchDocumentBuilder,
        ISearchObjectGetterService<T> searchObjectGetterService) : base(searchDocumentBuilder,
        searchObjectGetterService)
    {
    }

    /// <summary>
    /// thêm thông tin cơ bản vào document
    /// </summary>
    /// <param name="document"></param>
    /// <param name="item"></param>
    protected override async Task BuildOriginal(SearchDocumentResponseModel document, T item)
    {
        await base.BuildOriginal(document, item);
    }

    /// <summary>
    /// thêm thông tin cơ bản vào document
    /// </summary>
    /// <param name="document"></param>
    /// <param name="item"></param>
    protected override async Task AddDocumentInfo(SearchDocumentResponseModel document, T item)
    {
        await base.AddDocumentInfo(document, item);
        // Runs after the base call, so any description the base set is overwritten by the
        // HTML-stripped item description.
        document.Description = Utils.StripHTML(item.Description);
    }

    /// <summary>
    /// add giá trị cho trường tìm kiếm
    /// </summary>
    /// <param name="document"></param>
    /// <param name="item"></param>
    /// <returns></returns>
    protected override async Task<string> BuildSearchKeyword(SearchDocumentResponseModel document, T item)
    {
        // A non-empty Keywords value wins outright: the base keywords, code, name, metadata and
        // labels are all skipped.
        if (!string.IsNullOrEmpty(item.Keywords))
        {
            return item.Keywords;
        }
        var keywords =  await base.BuildSearchKeyword(document, item);

        if (!string.IsNullOrWhiteSpace(item.Code))
        {
            // Splitting on '.', '-' and '_' makes each part searchable alone; for example, the
            // code "AB.12-x_y" appends " AB 12 x y".
            keywords += " " + string.Join(" ", item.Code.Split('.', '-', '_'));
        }
        if (!string.IsNullOrWhiteSpace(item.Name))
        {
            keywords += " " + string.Join(" ", item.Name.Split('.', '-', '_'));
        }
        var meta = string.Empty;
        if (item.MetadataContentObj != null && item.MetadataContentObj.Any())
        {
            foreach (var metaField in item.MetadataContentObj)
            {
                meta += " " + metaField.FieldValues;
                // The unaccented copy is added only when it differs, so queries typed without
                // diacritics still match, and plain ASCII values are not duplicated.
                if (!Utils.RemoveVietnameseSign(metaField.FieldValues).Equals(metaField.FieldValues))
                {
                    meta += " " + Utils.RemoveVietnameseSign(metaField.FieldValues);
                }
            }
        }

        if (item.LabelsObjs != null && item.LabelsObjs.Any())
        {
            foreach (var label in item.LabelsObjs)
            {
                // Both the label code and name are indexed, but only the name gets an unaccented
                // copy.
                meta += " " + label.ObjectCode + " " + label.ObjectName;
                if (!Utils.RemoveVietnameseSign(label.ObjectName).Equals(label.ObjectName))
                {
                    meta += " " + Utils.RemoveVietnameseSign(label.ObjectName);
                }
            }
        }

        // Each meta entry starts with a space, so a whitespace check tells if anything was
        // collected; with no metadata or labels the keywords are returned unchanged.
        if (string.IsNullOrWhiteSpace(meta)) return keywords;
        keywords = keywords + " " + meta;
        return keywords;
    }

    /// <inheritdoc />
    protected override async Task BuildAdditionProperties(SearchDocumentResponseModel document, T item)
    {
        await base.BuildAdditionProperties(document, item);

        var props = document.AdditionProperties;
        var propName = string.Empty;

        propName = nameof(item.NodeTypeObj);
        TryAddProps(props, propName, item.NodeTypeObj.ToString());

        propName = nameof(item.CreatedOnDate);
        TryAddProps(props, propName, item.CreatedOnDate);
        
        


        propName = nameof(item.IsPublish);
        this.TryAddProps(props, propName, item.IsPublish);

        propName = nameof(item.IsSearchable);
        TryAddProps(props, propName, item.IsSearchable);

        propName = nameof(item.Name);
        TryAddProps(props, propName, item.Name);


        // Parent data is written only for a non-null, non-empty ParentId, and ParentIds starts
        // with the direct parent.
        if (item.ParentId is not null && item.ParentId != Guid.Empty)
        {
            propName = nameof(item.ParentId);
            TryAddProps(props, propName, item.ParentId.ToString());
            document.ParentIds = new List<string> { item.ParentId.ToString() };
            // Looks up each ancestor's search object within the same ApplicationId. The walk stops
            // when the lookup returns null, when a parent has no ParentId, or when an id is
            // already listed, which also ends cyclic chains. For example, parent B whose parent is
            // A with an empty parent gives [B, A].
            for (var parent = await FindSearchObjectAsync(document.ApplicationId, item.ParentId.ToString());
                 parent?.ParentId is not null && parent.ParentId != Guid.Empty && !document.ParentIds.Contains(parent.ParentId.ToString());
                 parent = await FindSearchObjectAsync(document.ApplicationId, parent.ParentId.ToString()))
            {
                document.ParentIds.Add(parent.ParentId.ToString());
            }
        }

     
        if (item.LabelsObjs is not null && item.LabelsObjs.Any())
        {
            propName = "Labels";
            // Labels go into the properties as the JSON string under "Labels" and onto the
            // document as objects.
            TryAddProps(props, propName, item.LabelsJson);
            document.LabelsObjs = item.LabelsObjs ;
        }

        if (item.OwnerId is not null && item.OwnerId != Guid.Empty)
        {
            propName = nameof(item.OwnerId);
            TryAddProps(props, propName, item.OwnerId.ToString());
        }
        
        if (item.RelatedRoleCodeObjects != null)
        {
            // The key is the RelatedRoleCode name, but the stored value is RelatedRoleCodeObjects.
            propName = nameof(item.RelatedRoleCode);
            TryAddProps(props, propName, item.RelatedRoleCodeObjects);
        }

        propName = nameof(item.IsDeleted);
        TryAddProps(props, propName, item.IsDeleted);

    }

    /// <inheritdoc />
    protected override async Task BuildMetadataContent(SearchDocumentResponseModel document, T item)
    {
        await base.BuildMetadataContent(document, item);
        if (item.MetadataContentObj != null && item.MetadataContentObj.Any())
        {
            foreach (var kv in item.MetadataContentObj)
            {
                // Each metadata field is keyed by its FieldName through TryAddProps, so repeated
                // field names are handled the way that helper handles them.
                TryAddProps(document.Metadata, kv.FieldName, kv.FieldValues);
            }
        }
    }
}
