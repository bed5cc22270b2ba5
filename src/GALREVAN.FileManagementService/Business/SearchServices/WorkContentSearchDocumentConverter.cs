using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Entities;
using GALREVAN.FileManagementService.Entities;

namespace GALREVAN.FileManagementService.Business.SearchServices;

/// <summary>
/// Convert giá trị của die thành searchmodel
/// </summary>
public class WorkContentSearchDocumentConverter : NodeBaseDocumentConverter<WorkContentEntity>, ISearchDocumentConverter<WorkContentEntity>
{
    /// <summary>
    /// gàh tạo document convert
    /// </summary>
    /// <param name="searchDocumentBuilder"></param>
    /// <param name="searchObjectGetterService"></param>
    public WorkContentSearchDocumentConverter(ISearchDocumentBuilder<WorkContentEntity> searchDocumentBuilder, ISearchObjectGetterService<WorkContentEntity> searchObjectGetterService) : base(searchDocumentBuilder, searchObjectGetterService)
    {
    }
}
