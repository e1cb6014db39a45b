using System;
using System.Collections.Generic;

namespace miriDor.Utilities
{
    /// <summary>
    /// MIME type of a file by its extension, used for uploads and attachments.
    /// </summary>
    static class MimeTypes
    {
        public const string Default = "application/octet-stream";

        /// <summary>
        /// Case-insensitive keys: "PNG" and "png" match. Keys carry no leading dot.
        /// </summary>
        private static readonly Dictionary<string, string> types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "txt", "text/plain" },
            { "log", "text/plain" },
            { "csv", "text/csv" },
            { "htm", "text/html" },
            { "html", "text/html" },
            { "css", "text/css" },
            { "xml", "text/xml" },
            { "ics", "text/calendar" },
            { "vcf", "text/x-vcard" },
            { "rtf", "application/rtf" },
            { "js", "application/javascript" },
            { "json", "application/json" },
            { "pdf", "application/pdf" },
            { "zip", "application/zip" },
            { "gz", "application/gzip" },
            { "7z", "application/x-7z-compressed" },
            { "rar", "application/x-rar-compressed" },
            { "exe", "application/octet-stream" },
            { "msg", "application/vnd.ms-outlook" },
            { "eml", "message/rfc822" },
            { "doc", "application/msword" },
            { "dot", "application/msword" },
            { "docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document" },
            { "xls", "application/vnd.ms-excel" },
            { "xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" },
            { "ppt", "application/vnd.ms-powerpoint" },
            { "pptx", "application/vnd.openxmlformats-officedocument.presentationml.presentation" },
            { "odt", "application/vnd.oasis.opendocument.text" },
            { "ods", "application/vnd.oasis.opendocument.spreadsheet" },
            { "png", "image/png" },
            { "jpg", "image/jpeg" },
            { "jpeg", "image/jpeg" },
            { "gif", "image/gif" },
            { "bmp", "image/bmp" },
            { "ico", "image/x-icon" },
            { "svg", "image/svg+xml" },
            { "tif", "image/tiff" },
            { "tiff", "image/tiff" },
            { "mp3", "audio/mpeg" },
            { "wav", "audio/wav" },
            { "mp4", "video/mp4" },
            { "avi", "video/x-msvideo" },
            { "mov", "video/quicktime" },
            { "wmv", "video/x-ms-wmv" }
        };

        /// <summary>
        /// The extension may be given with or without the leading dot (".png" or "png"); unknown
        /// or empty extensions give application/octet-stream.
        /// </summary>
        public static string GetMimeType(string extension)
        {
            // Null and empty both give Default.
            if (string.IsNullOrEmpty(extension))
                return Default;

            string type;
            // TrimStart removes every leading dot: "..png" finds "png", while "." becomes empty
            // and gives Default. A full file name such as "a.png" is not found; pass only the
            // extension, as Path.GetExtension returns it.
            if (types.TryGetValue(extension.TrimStart('.'), out type))
                return type;

            return Default;
        }
    }
}
