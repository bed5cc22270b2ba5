/*
 * Turns a file entity into a search document by extending the node base converter. Each override
 * calls the base implementation first and then adds file-specific data, so node-level fields are
 * already filled when these steps run. The title and content come from the file's name, URL and
 * text. Extra properties are written through TryAddProps under fixed key names, some taken from
 * the file metadata object when it is present and some from the entity itself.
 */
using GALREVAN.FileManagementService.Common;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Common;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Common;
using GALREVAN.SearchService.Entities;

namespace GALREVAN.FileManagementService.Business.SearchServices
{

    /// <summary>
    /// Chuyển đổi từ đối tượng tệp sang đối tượng của tìm kiếm
    /// </summary>
    public class FileSearchDocumentConverter : NodeBaseDocumentConverter<FileEntity>, ISearchDocumentConverter<FileEntity>
    {
        public FileSearchDocumentConverter(
            ISearchDocumentBuilder<FileEntity> searchDocumentBuilder,
            ISearchObjectGetterService<FileEntity> searchObjectGetterService) : base(searchDocumentBuilder, searchObjectGetterService)
        {

        }

        protected override async Task AddDocumentInfo(SearchDocumentResponseModel doc, FileEntity file)
        {
            await base.AddDocumentInfo(doc, file);

            // The title falls back from the file name, to the last segment of FileUrl after the
            // final backslash or slash, to an empty string. For example, "docs/a/report.pdf" gives
            // "report.pdf". A URL with no separator gives the whole URL, because LastIndexOfAny
            // returns -1 and adding 1 starts at index 0.
            doc.Title = !string.IsNullOrWhiteSpace(file.Name) ? file.Name : (!string.IsNullOrWhiteSpace(file.FileUrl) ? file.FileUrl.Substring(file.FileUrl.LastIndexOfAny(new[] { '\\', '/' }) + 1) : "");
            doc.Content = file.FileContent.RemoveVietnameseSign();
        }
        /// <summary>
        /// Adds nothing to the base keyword; it only forwards to the base implementation.
        /// </summary>
        protected override async Task<string> BuildSearchKeyword(SearchDocumentResponseModel document, FileEntity item)
        {
            return await base.BuildSearchKeyword(document, item);
        }

        protected override async Task BuildAdditionProperties(SearchDocumentResponseModel document, FileEntity item)
        {
            await base.BuildAdditionProperties(document, item);

            var props = document.AdditionProperties;

            // Holds the key name for the next TryAddProps call and is reassigned before each one.
            var fileMetadata = string.Empty;
            // Thuộc tính file metadata
            if (item.FileMetadataObject != null)
            {
                var fileMetaObject = item.FileMetadataObject;
                fileMetadata = "FileExtension";
                TryAddProps(props, fileMetadata, fileMetaObject.FileName.GetFileExtension());
                fileMetadata = "ContentType";
                TryAddProps(props, fileMetadata, fileMetaObject.FileName.GetContentType());
                fileMetadata = "FileId";
                TryAddProps(props, fileMetadata, fileMetaObject.FileId);
                fileMetadata = "FileName";
                TryAddProps(props, fileMetadata, fileMetaObject.FileName);
                fileMetadata = "FileSize";
                TryAddProps(props, fileMetadata, fileMetaObject.FileSize.ToString());
                fileMetadata = "FileType";
                // A null FileType is passed on as null rather than being turned into a string.
                TryAddProps(props, fileMetadata, fileMetaObject.FileType != null ? fileMetaObject.FileType.ToString() : null);
                fileMetadata = "FilePath";
                TryAddProps(props, fileMetadata, fileMetaObject.FilePath);
                fileMetadata = "AbsoluteUri";
                TryAddProps(props, fileMetadata, fileMetaObject.AbsoluteUri);
                fileMetadata = "Container";
                TryAddProps(props, fileMetadata, fileMetaObject.Container);
            }

            // Thuộc tính Metadata
            fileMetadata = "ObjectId";
            // These entity properties are added whether or not file metadata exists.
            TryAddProps(props, fileMetadata, item.ObjectId);
            fileMetadata = "ObjectType";
            TryAddProps(props, fileMetadata, item.ObjectType);
            fileMetadata = "Type";
            // Type is chosen in order: the entity's Type if it is not blank, then the metadata
            // Type, then a type derived from the metadata file name with GetFileType. When the
            // metadata object is null, the file name handed to GetFileType is null.
            if (!string.IsNullOrWhiteSpace(item.Type))
            {
                TryAddProps(props, fileMetadata, item.Type);
            }
            else if (!string.IsNullOrWhiteSpace(item.FileMetadataObject?.Type))
            {
                TryAddProps(props, fileMetadata, item.FileMetadataObject?.Type);
            }
            else
            {
                TryAddProps(props, fileMetadata, (item.FileMetadataObject?.FileName).GetFileType().ToString());
            }
        }
    }
}
