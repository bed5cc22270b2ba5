/*
 * Maps a file name to its lower-case extension, MIME content type and broad file type through one
 * lookup table. Unknown extensions fall back to application/octet-stream and "Other".
 */
namespace GALREVAN.FileManagementService.Common
{
    public static class FileUtils
    {
        /// <summary>
        /// Keys are lower-case and have no dot, because lookups use GetFileExtension's output and
        /// the default string comparer is case-sensitive.
        /// </summary>
        private static readonly Dictionary<string, (string ContentType, string FileType)> KnownExtensions = new()
        {
            ["txt"] = ("text/plain", "Document"),
            ["pdf"] = ("application/pdf", "Document"),
            ["doc"] = ("application/msword", "Document"),
            ["docx"] = ("application/vnd.openxmlformats-officedocument.wordprocessingml.document", "Document"),
            ["xls"] = ("application/vnd.ms-excel", "Document"),
            ["xlsx"] = ("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "Document"),
            ["ppt"] = ("application/vnd.ms-powerpoint", "Document"),
            ["pptx"] = ("application/vnd.openxmlformats-officedocument.presentationml.presentation", "Document"),
            ["jpg"] = ("image/jpeg", "Image"),
            ["jpeg"] = ("image/jpeg", "Image"),
            ["png"] = ("image/png", "Image"),
            ["gif"] = ("image/gif", "Image"),
            ["mp3"] = ("audio/mpeg", "Audio"),
            ["mp4"] = ("video/mp4", "Video"),
            ["zip"] = ("application/zip", "Archive"),
        };

        /// <summary>The extension in lower case, without the dot ("pdf"); empty when there is none.</summary>
        public static string GetFileExtension(this string fileName)
        {
            // "Report.PDF" gives "pdf" and "a.tar.gz" gives "gz"; a null name is turned into an
            // empty string first, so it gives "".
            return Path.GetExtension(fileName ?? string.Empty).TrimStart('.').ToLowerInvariant();
        }

        public static string GetContentType(this string fileName)
        {
            // "photo.JPG" gives "image/jpeg"; a name with no extension or an unlisted one gives
            // "application/octet-stream".
            return KnownExtensions.TryGetValue(fileName.GetFileExtension(), out var known)
                ? known.ContentType
                : "application/octet-stream";
        }

        /// <summary>Document, Image, Audio, Video, Archive or Other.</summary>
        public static string GetFileType(this string fileName)
        {
            // "clip.mp4" gives "Video" and "data.csv" gives "Other".
            return KnownExtensions.TryGetValue(fileName.GetFileExtension(), out var known) ? known.FileType : "Other";
        }
    }
}
