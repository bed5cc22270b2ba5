using GALREVAN.FileManagementService.Entities;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Entities;

namespace GALREVAN.FileManagementService.Business.SearchServices;

/// <summary>
/// Convert giá trị của die thành searchmodel
/// </summary>
public class NodeContentSearchDocumentConverter : DefaultSearchDocumentConverter<NodeContentEntity>, ISearchDocumentConverter<NodeContentEntity>
{
    /// <summary>
    /// gàh tạo document convert
    /// </summary>
    /// <param name="searchDocumentBuilder"></param>
    /// <param name="searchObjectGetterService"></param>
    public NodeContentSearchDocumentConverter(ISearchDocumentBuilder<NodeContentEntity> searchDocumentBuilder, ISearchObjectGetterService<NodeContentEntity> searchObjectGetterService) : base(searchDocumentBuilder, searchObjectGetterService)
    {
    }

    /// <summary>
    /// thêm thông tin cơ bản vào document
    /// </summary>
    /// <param name="document"></param>
    /// <param name="item"></param>
    protected override async Task AddDocumentInfo(SearchDocumentResponseModel document, NodeContentEntity item)
    {
        await base.AddDocumentInfo(document, item);
        // Paragraphs share one fixed ObjectType and Type, so searches can select or exclude them.
        document.ObjectType = "node-paragraph";
        // Only the owning node is listed here, not its ancestors, so a ParentIds match on an
        // ancestor folder does not reach paragraphs.
        document.ParentIds = new List<string> { item.NodeId.ToString() };
        document.Content = item.ParagraphContent;
    }

    /// <inheritdoc />
    protected override async Task BuildAdditionProperties(SearchDocumentResponseModel document, NodeContentEntity item)
    {
        await base.BuildAdditionProperties(document, item);

        var props = document.AdditionProperties;
        var propName = string.Empty;
        
        propName = "Type";
        TryAddProps(props, propName, "node-paragraph");

    }

    /// <summary>
    /// add giá trị cho trường tìm kiếm
    /// </summary>
    /// <param name="document"></param>
    /// <param name="item"></param>
    /// <returns></returns>
    protected override Task<string> BuildSearchKeyword(SearchDocumentResponseModel document, NodeContentEntity item)
    {
        // The keyword text is the paragraph content alone; the base keywords are not used.
        return Task.FromResult(item.ParagraphContent);
    }
}
