/*
 * Turns a FileEntity into a search document by extending the node-level converter. Each override
 * awaits the base implementation before doing its own work. As a result, the Title and Content
 * assigned here replace whatever the base wrote to those fields, and the file metadata entries are
 * added after the base's extra properties.
 */
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.ElasticSearch;
using GALREVAN.Framework.Entities;
using GALREVAN.FileManagementService.Business.SearchServices;

namespace GALREVAN.IndexedFileService.Business.SearchServices;

public class FileSearchDocumentConverter: NodeBaseDocumentConverter<FileEntity>, ISearchDocumentConverter<FileEntity>
{
    public FileSearchDocumentConverter(ISearchDocumentBuilder<FileEntity> searchDocumentBuilder, ISearchObjectGetterService<FileEntity> searchObjectGetterService) : base(searchDocumentBuilder, searchObjectGetterService)
    {
    }

    protected override async Task AddDocumentInfo(SearchDocumentResponseModel doc, FileEntity file)
    {
        await base.AddDocumentInfo(doc, file);
        // Title falls back from Name to the part of FileUrl after the last backslash, then to an
        // empty string. For FileUrl "D:\share\report.pdf" the title is "report.pdf". With no
        // backslash, LastIndexOf gives -1, so the start index is 0 and the whole URL is used.
        doc.Title = !string.IsNullOrWhiteSpace(file.Name)
         ? file.Name:!string.IsNullOrWhiteSpace(file.FileUrl) ? file.FileUrl.Substring(file.FileUrl.LastIndexOf("\\") + 1) : "";
        doc.Content = Utils.RemoveVietnameseSign(file.FileContent);
    }

   

    /// <summary>
    /// Adds nothing of its own and returns the base keyword unchanged.
    /// </summary>
    protected override async Task<string> BuildSearchKeyword(SearchDocumentResponseModel document, FileEntity item)
    {
        return await base.BuildSearchKeyword(document, item);
    }

    protected override async Task BuildAdditionProperties(SearchDocumentResponseModel document, FileEntity item)
    {
        await base.BuildAdditionProperties(document, item);
        var props = document.AdditionProperties;
        //fileMetadataObject
        var propertyName = string.Empty;
        // Metadata properties are added only when a metadata object exists. The keys come from
        // nameof, so they are the literal member names such as "FileSize".
        if (item.FileMetadataObject != null)
        {
            var fileCatalog = item.FileMetadataObject;
            propertyName = nameof(fileCatalog.FileName);
            TryAddProps(props, propertyName, fileCatalog.FileName);
            propertyName = nameof(fileCatalog.FileExtension);
            // Extension and content type are derived from the file name rather than read from
            // stored fields.
            TryAddProps(props, propertyName, FileManagementService.Common.FileUtils.GetFileExtension(fileCatalog.FileName));
            propertyName = nameof(fileCatalog.ContentType);
            TryAddProps(props, propertyName, FileManagementService.Common.FileUtils.GetContentType(fileCatalog.FileName));
            propertyName = nameof(fileCatalog.FileSize);
            TryAddProps(props, propertyName, fileCatalog.FileSize.ToString());
            propertyName = nameof(fileCatalog.Type);
            // Type prefers the entity's own Type, then the metadata's Type, and only then a type
            // computed from the file name.
            if (!string.IsNullOrWhiteSpace(item.Type))
            {
                TryAddProps(props, propertyName, item.Type);   
            }
            else if (!string.IsNullOrWhiteSpace(fileCatalog.Type))
            {
                TryAddProps(props, propertyName, fileCatalog.Type);
            }
            else
            {
                TryAddProps(props, propertyName, FileManagementService.Common.FileUtils.GetFileType(fileCatalog.FileName).ToString());
            }
           
        }
    }
}
