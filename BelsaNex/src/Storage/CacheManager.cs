/*
 * Keeps cached copies and thumbnails of phone files on local disk, one folder per phone, keyed by
 * object handle. GetCachedPath only works out a path and creates its folder; writing to it is up
 * to the caller, while thumbnails are read, written and deleted here.
 */
using System;
using System.IO;
using System.Linq;

namespace BelsaNex.Storage
{
    /// <summary>
    /// Per-phone cache under %LocalAppData%\MateTrans\&lt;mac&gt;: files\&lt;handle&gt;\&lt;name&gt; and
    /// thumbs\&lt;handle&gt;. Folders are made when first needed.
    /// </summary>
    public class CacheManager
    {
        private readonly string mRoot;

        public CacheManager(string mac)
        {
            // Drops each character that is invalid in a file name, e.g. "AA:BB" on Windows becomes
            // "AABB"; a null mac gives an empty name, so the root is MateTrans itself.
            string folder = new string((mac ?? "").Where(c => Array.IndexOf(Path.GetInvalidFileNameChars(), c) < 0).ToArray());
            mRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MateTrans", folder);
        }

        /// <summary>Where the file's cached copy lives; null for a folder.</summary>
        public string GetCachedPath(CoffeeFile f)
        {
            try
            {
                if (f.BasicProperties.IsFolder || string.IsNullOrEmpty(f.BasicProperties.Name))
                    return null;
                // One folder per handle keeps two same-named files with different handles apart;
                // CreateDirectory also returns an existing folder.
                string dir = Directory.CreateDirectory(Path.Combine(mRoot, "files", f.Handle.ToString())).FullName;
                // GetFileName strips any directory part of the name, so the path stays inside the
                // handle's folder.
                return Path.Combine(dir, Path.GetFileName(f.BasicProperties.Name));
            }
            catch (Exception e)
            {
                CoffeeShare.Common.Logger.Instance.Error("CacheManager:GetCachedPath", e.Message);
                return null;
            }
        }

        public byte[] GetThumbnail(CoffeeFile f)
        {
            string path = ThumbPath(f);
            // Null when no thumbnail is cached for the handle.
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }

        public void StoreThumbnail(CoffeeFile f, byte[] thumb)
        {
            Directory.CreateDirectory(Path.Combine(mRoot, "thumbs"));
            File.WriteAllBytes(ThumbPath(f), thumb);
        }

        public void DeleteThumbnail(CoffeeFile f)
        {
            // File.Delete does not throw when the thumbnail is missing.
            File.Delete(ThumbPath(f));
        }

        private string ThumbPath(CoffeeFile f)
        {
            return Path.Combine(mRoot, "thumbs", f.Handle.ToString());
        }
    }
}
