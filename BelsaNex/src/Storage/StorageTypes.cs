/*
 * Types shared by the storage layer: file properties, the category handles, transfer records and
 * callbacks, and the two containers for the phone's data. CoffeeStorage turns MTP storage info
 * into a root CoffeeFile with preformatted size text. CoffeeFileSystem holds the storages and a
 * handle-to-file map under one lock; Delete uses the map and the storage roots to unhook a file
 * from every loaded parent.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BelsaNex.Mtp;
using CoffeeShare.Common;

namespace BelsaNex.Storage
{
    public class CoffeeFileBasicProperties
    {
        public string Name { get; set; }
        public ulong Size { get; set; }
        public bool IsFolder { get; set; }
        public byte[] Thumbnail { get; set; }
        public int ChildNum { get; set; }
        public int ChildNum_No_Cate { get; set; }
        public string MimeType { get; set; }
        /// <summary>Playing time in milliseconds.</summary>
        public uint Duration { get; set; }
        public string DateCreated { get; set; }
        public uint StorageID { get; set; }
    }

    /// <summary>The category folders of the virtual storage; each value is its folder's handle.</summary>
    public enum CoffeeFileCategory : uint
    {
        /// <summary>
        /// The six values run down from 0x7FFFFFFF to 0x7FFFFFFA with no gaps, which
        /// CoffeeFile.IsRootHandle checks as a range.
        /// </summary>
        CATEGORY_PICTURE = 0x7FFFFFFF,
        CATEGORY_AUDIO = 0x7FFFFFFE,
        CATEGORY_VIDEO = 0x7FFFFFFD,
        CATEGORY_DOCUMENT = 0x7FFFFFFC,
        CATEGORY_COMPRESS = 0x7FFFFFFB,
        CATEGORY_APPLICATION = 0x7FFFFFFA
    }

    /// <summary>The browse page's names for the CoffeeFileCategory values.</summary>
    public enum FileCategory : uint
    {
        /// <summary>
        /// Same values as CoffeeFileCategory, so a cast between the two keeps the handle.
        /// </summary>
        PicCategory = CoffeeFileCategory.CATEGORY_PICTURE,
        MusicCategory = CoffeeFileCategory.CATEGORY_AUDIO,
        VideoCategogy = CoffeeFileCategory.CATEGORY_VIDEO,
        FileOrDocumentCategory = CoffeeFileCategory.CATEGORY_DOCUMENT,
        Zip = CoffeeFileCategory.CATEGORY_COMPRESS,
        App = CoffeeFileCategory.CATEGORY_APPLICATION
    }

    public enum TransferDirect
    {
        RECEIVE,
        SEND,
        /// <summary>
        /// Aliases of the two values above, not further directions.
        /// </summary>
        TransferReceive = RECEIVE,
        TransferSend = SEND
    }

    public class TransferRecord
    {
        public TransferRecord(CoffeeFile file, TransferDirect direct)
        {
            File = file;
            Direct = direct;
        }

        public CoffeeFile File { get; private set; }
        public TransferDirect Direct { get; private set; }
    }

    public interface IFileTransfer
    {
        void OnFileTransfered(TransferRecord record, DataProgress progress);
    }

    public interface ICoffeeFileChanged
    {
        void OnFileAdded(CoffeeFile file);
        void OnFileDeleted(CoffeeFile file);
    }

    /// <summary>Called for each file of a listing, then once with null at its end.</summary>
    public delegate void OnCoffeeFileReceived(CoffeeFile f, CancellationToken token);

    public class PhysicalFile
    {
        public string Path { get; set; }
        public bool IsFolder { get; set; }
    }

    /// <summary>
    /// A storage of the phone. The one whose StorageType is 0 (undefined) is the virtual storage
    /// that holds the category folders and the inbox; the others are physical.
    /// </summary>
    public class CoffeeStorage
    {
        internal CoffeeStorage(uint id, MtpStorageInfo info, bool isArabic)
        {
            // StorageType 0 marks the virtual storage; any other value is physical.
            IsVirtual = info.StorageType == 0;
            // Each root uses handle 0xFFFFFFFF and the storage description as its name, so roots
            // are told apart by StorageID, not by handle.
            Root = new CoffeeFile(null, id, 0xFFFFFFFF, new CoffeeFileBasicProperties { Name = info.StorageDescription, IsFolder = true, StorageID = id });
            // Sizes are kept only as text, formatted once here, with Arabic-Indic digits when
            // isArabic; the byte counts themselves are not kept.
            Total = isArabic ? FileTool.FormatFileSizeAr(info.MaxCapacity) : FileTool.FormatFileSize(info.MaxCapacity);
            Free = isArabic ? FileTool.FormatFileSizeAr(info.FreeSpaceInBytes) : FileTool.FormatFileSize(info.FreeSpaceInBytes);
        }

        public CoffeeFile Root { get; private set; }
        public bool IsVirtual { get; private set; }
        public string Total { get; private set; }
        public string Free { get; private set; }
        public string SpaceInfo { get; set; }
    }

    /// <summary>The phone's storages and every file loaded so far, by handle. Thread-safe.</summary>
    public class CoffeeFileSystem
    {
        private readonly Dictionary<uint, CoffeeFile> mFiles = new Dictionary<uint, CoffeeFile>();
        private readonly List<CoffeeStorage> mStorages = new List<CoffeeStorage>();

        public CoffeeFile InBox { get; set; }

        public void AddStorage(CoffeeStorage storage)
        {
            lock (this) mStorages.Add(storage);
        }

        public void Clear()
        {
            lock (this)
            {
                mStorages.Clear();
                mFiles.Clear();
                InBox = null;
            }
        }

        public CoffeeStorage GetVirtualStorage()
        {
            lock (this) return mStorages.Find(s => s.IsVirtual);
        }

        public uint GetVirtualStorageID()
        {
            CoffeeStorage s = GetVirtualStorage();
            // 0 when no virtual storage has been added.
            return s == null ? 0 : s.Root.StorageID;
        }

        public List<CoffeeStorage> GetPhysicalStorages()
        {
            // FindAll returns a new list, so callers may change it without touching mStorages.
            lock (this) return mStorages.FindAll(s => !s.IsVirtual);
        }

        /// <summary>Maps the file by handle; an existing mapping is kept unless replace.</summary>
        public void Add(CoffeeFile file, bool replace)
        {
            lock (this)
            {
                // Without replace, the first file mapped for a handle wins.
                if (replace || !mFiles.ContainsKey(file.Handle))
                    mFiles[file.Handle] = file;
            }
        }

        public void Add(CoffeeFile file, uint categoryID)
        {
            // Sets the category before mapping, and always replaces an existing mapping.
            file.CategoryID = categoryID;
            Add(file, true);
        }

        public CoffeeFile Get(uint handle)
        {
            CoffeeFile f;
            lock (this) return mFiles.TryGetValue(handle, out f) ? f : null;
        }

        /// <summary>Unmaps the file and takes it out of every loaded parent.</summary>
        public void Delete(CoffeeFile file)
        {
            lock (this)
            {
                mFiles.Remove(file.Handle);
                // Candidates are all mapped files plus each storage root, so a top-level file
                // listed under 0xFFFFFFFF is also taken out of the roots' children. parent.Remove
                // takes the parent's Children lock while this lock is held.
                foreach (CoffeeFile parent in mFiles.Values.Concat(mStorages.Select(s => s.Root)).Where(p => file.Parent(p.Handle)))
                    parent.Remove(file);
            }
        }
    }
}
