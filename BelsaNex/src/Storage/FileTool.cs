/*
 * Local file helpers: folder and file lookups that return null rather than throw, MIME types
 * looked up by file extension, and text for sizes and durations. FormatFileSize gives
 * invariant-culture text, which FormatFileSizeAr then maps digit by digit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using CoffeeShare.Common;

namespace BelsaNex.Storage
{
    /// <summary>Local file helpers; the Open/Create calls give null instead of throwing.</summary>
    public static class FileTool
    {
        /// <summary>
        /// Keys compare ignoring case, so ".JPG" and ".jpg" give the same type.
        /// </summary>
        private static readonly Dictionary<string, string> sMimeTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".jpg", "image/jpeg" }, { ".jpeg", "image/jpeg" }, { ".png", "image/png" }, { ".gif", "image/gif" },
            { ".bmp", "image/bmp" }, { ".webp", "image/webp" }, { ".heic", "image/heic" },
            { ".mp3", "audio/mpeg" }, { ".wav", "audio/x-wav" }, { ".aac", "audio/aac" }, { ".flac", "audio/flac" },
            { ".amr", "audio/amr" }, { ".ogg", "audio/ogg" }, { ".m4a", "audio/mp4" },
            { ".mp4", "video/mp4" }, { ".3gp", "video/3gpp" }, { ".avi", "video/x-msvideo" }, { ".mkv", "video/x-matroska" },
            { ".wmv", "video/x-ms-wmv" }, { ".mov", "video/quicktime" },
            { ".txt", "text/plain" }, { ".pdf", "application/pdf" }, { ".doc", "application/msword" },
            { ".docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document" },
            { ".xls", "application/vnd.ms-excel" }, { ".xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" },
            { ".ppt", "application/vnd.ms-powerpoint" }, { ".pptx", "application/vnd.openxmlformats-officedocument.presentationml.presentation" },
            { ".zip", "application/zip" }, { ".rar", "application/x-rar-compressed" }, { ".7z", "application/x-7z-compressed" },
            { ".apk", "application/vnd.android.package-archive" }
        };

        public static DirectoryInfo CreateFolder(string parent, string name)
        {
            try
            {
                // Returns the existing folder too; any failure is logged and gives null.
                return Directory.CreateDirectory(Path.Combine(parent, name));
            }
            catch (Exception e)
            {
                Logger.Instance.Error("FileTool:CreateFolder", e.Message);
                return null;
            }
        }

        public static DirectoryInfo OpenFolder(string path)
        {
            return Directory.Exists(path) ? new DirectoryInfo(path) : null;
        }

        public static FileInfo OpenFile(string path)
        {
            return File.Exists(path) ? new FileInfo(path) : null;
        }

        public static bool FileExist(string path)
        {
            return File.Exists(path);
        }

        public static bool IsFile(string path)
        {
            return File.Exists(path);
        }

        public static void CreateFile(string path)
        {
            // Existing files are left untouched; Dispose releases the handle File.Create opens.
            if (!File.Exists(path))
                File.Create(path).Dispose();
        }

        /// <summary>The MIME type of the name's extension; "application/octet-stream" when unknown.</summary>
        public static string GetMimeTypeByName(string name)
        {
            string mime;
            // GetExtension keeps the dot, matching the keys; a name without an extension gives "",
            // which is not a key and falls to the default.
            return sMimeTypes.TryGetValue(Path.GetExtension(name ?? ""), out mime) ? mime : "application/octet-stream";
        }

        public static string FormatFileSize(ulong size)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double value = size;
            int unit = 0;
            // Divides by 1024 until below it or at TB, e.g. 1536 gives 1.5 KB and 1023 stays 1023
            // B; 2048 TB stays in TB.
            while (value >= 1024 && unit < units.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            // Bytes print as whole numbers, larger units with up to two decimals and trailing
            // zeros dropped; the invariant culture makes '.' the separator, which FormatFileSizeAr
            // relies on.
            return (unit == 0 ? value.ToString("0", CultureInfo.InvariantCulture) : value.ToString("0.##", CultureInfo.InvariantCulture)) + " " + units[unit];
        }

        /// <summary>FormatFileSize with Arabic-Indic digits, for the Arabic layout.</summary>
        public static string FormatFileSizeAr(ulong size)
        {
            char[] text = FormatFileSize(size).ToCharArray();
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] >= '0' && text[i] <= '9')
                    text[i] = (char)('\u0660' + (text[i] - '0'));
                else if (text[i] == '.')
                    text[i] = '\u066B';
            }
            return new string(text);
        }

        /// <summary>A duration in milliseconds as m:ss, or h:mm:ss from an hour on.</summary>
        public static string FormatDuration(uint duration)
        {
            TimeSpan t = TimeSpan.FromMilliseconds(duration);
            // Hours are not capped at 24, e.g. 3725000 ms gives 1:02:05 and 65000 ms gives 1:05.
            return t.TotalHours >= 1 ? string.Format("{0}:{1:00}:{2:00}", (int)t.TotalHours, t.Minutes, t.Seconds) : string.Format("{0}:{1:00}", t.Minutes, t.Seconds);
        }
    }
}
