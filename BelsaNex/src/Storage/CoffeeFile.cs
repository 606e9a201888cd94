/*
 * Models a phone object together with its place in the tree and its transfer state. A file's
 * category is inherited from its parent when built, children are added by handle, and navigation
 * state is kept beside them. For a transfer, SetSaveParameter or SetSendParameter builds a Writer
 * or Reader; MtpTransaction then feeds the Writer chunk by chunk or pulls the Reader, and both
 * report progress to the given IFileTransfer. Children and the parent set have their own locks
 * because listings, events and transfers touch them from different threads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using CoffeeShare.Common;

namespace BelsaNex.Storage
{
    /// <summary>
    /// One object on the phone: its handles, properties, children as navigated so far, and the
    /// local file it is saved to or sent from (Writer / Reader report to an IFileTransfer).
    /// </summary>
    public class CoffeeFile
    {
        /// <summary>
        /// A file may be reached from several parents; every handle added stays here, and Parent
        /// checks it when CoffeeFileSystem.Delete looks for the folders to remove the file from.
        /// </summary>
        private readonly HashSet<uint> mParents = new HashSet<uint>();
        /// <summary>
        /// Empty until SetChildHandles; Clear resets it.
        /// </summary>
        private uint[] mChildHandles = new uint[0];

        public CoffeeFile(CoffeeFile parent, uint storageID, uint handle, CoffeeFileBasicProperties properties)
        {
            StorageID = storageID;
            Handle = handle;
            BasicProperties = properties ?? new CoffeeFileBasicProperties();
            Children = new List<CoffeeFile>();
            if (parent != null)
            {
                mParents.Add(parent.Handle);
                // A child of a root handle takes that handle as its category, e.g. a child of
                // 0x7FFFFFFF gets 0x7FFFFFFF; deeper children copy the parent's category, so the
                // whole subtree shares it.
                CategoryID = IsRootHandle(parent.Handle) ? parent.Handle : parent.CategoryID;
            }
        }

        /// <summary>
        /// properties is dereferenced here before the null fallback of the main constructor, so it
        /// must not be null.
        /// </summary>
        public CoffeeFile(CoffeeFile parent, uint handle, CoffeeFileBasicProperties properties)
            : this(parent, properties.StorageID, handle, properties)
        {
        }

        public CoffeeFile(uint storageID, uint categoryID, uint parentHandle, uint handle, CoffeeFileBasicProperties properties)
            : this(null, storageID, handle, properties)
        {
            // Overrides the 0 left by the chained constructor, which had no parent to inherit
            // from.
            CategoryID = categoryID;
            mParents.Add(parentHandle);
        }

        /// <summary>A file or folder just sent from localPath.</summary>
        public CoffeeFile(uint storageID, uint categoryID, uint parentHandle, uint handle, string localPath, bool isFolder)
            : this(storageID, categoryID, parentHandle, handle, new CoffeeFileBasicProperties
            {
                Name = Path.GetFileName(localPath),
                IsFolder = isFolder,
                Size = isFolder ? 0 : (ulong)new FileInfo(localPath).Length,
                StorageID = storageID
            })
        {
            LocalPath = localPath;
        }

        /// <summary>Category pseudo-handles (0x7FFFFFFA..0x7FFFFFFF) and the storage root 0xFFFFFFFF.</summary>
        public static bool IsRootHandle(uint handle)
        {
            // The range test needs CATEGORY_APPLICATION to be the lowest category value and
            // CATEGORY_PICTURE the highest.
            return handle == 0xFFFFFFFF || (handle >= (uint)CoffeeFileCategory.CATEGORY_APPLICATION && handle <= (uint)CoffeeFileCategory.CATEGORY_PICTURE);
        }

        public uint Handle { get; private set; }

        public uint StorageID { get; private set; }

        public uint CategoryID { get; set; }

        public CoffeeFileBasicProperties BasicProperties { get; private set; }

        public List<CoffeeFile> Children { get; private set; }

        public bool Navigated { get; private set; }

        private bool mIsVirtualNavigate;
        /// <summary>
        /// Changing the mode drops children, child handles and Navigated, so a listing made in the
        /// other mode is not reused; setting the same value keeps them.
        /// </summary>
        public bool IsVirtualNavigate { get { return mIsVirtualNavigate; } set { if (value != mIsVirtualNavigate) Clear(); mIsVirtualNavigate = value; } }

        public IEnumerable<uint> ChildHandles { get { return mChildHandles; } }

        public string LocalPath { get; private set; }

        public IDataReceiver Writer { get; private set; }

        public IDataReader Reader { get; private set; }

        public void Add(CoffeeFile child)
        {
            lock (Children)
            {
                // Find takes the same lock again, which a Monitor allows on one thread; a child
                // whose handle is already present is ignored and the first one stays.
                if (Find(child.Handle) == null)
                    Children.Add(child);
            }
        }

        internal void Remove(CoffeeFile child)
        {
            lock (Children)
            {
                Children.Remove(child);
            }
        }

        public void Clear()
        {
            lock (Children)
            {
                Children.Clear();
            }
            // Child handles and Navigated are reset outside the lock, so another thread may
            // briefly see them before the reset.
            mChildHandles = new uint[0];
            Navigated = false;
        }

        public void UnNavigate()
        {
            Navigated = false;
        }

        public void SetChildHandles(uint[] handles)
        {
            // The array is kept as given, not copied.
            mChildHandles = handles;
            Navigated = true;
        }

        public CoffeeFile Find(uint handle)
        {
            lock (Children)
            {
                return Children.Find(f => f.Handle == handle);
            }
        }

        public void AddParent(uint handle)
        {
            lock (mParents)
                mParents.Add(handle);
        }

        public bool Parent(uint handle)
        {
            lock (mParents)
                return mParents.Contains(handle);
        }

        /// <summary>A folder saved under path: only the path is kept.</summary>
        public void SetSaveParameter(string path)
        {
            LocalPath = path;
        }

        /// <summary>
        /// Prepares Writer to save into path (null: only forward the chunks to cb). False when the
        /// file cannot be created.
        /// </summary>
        public bool SetSaveParameter(string path, IFileTransfer cb, CancellationToken token)
        {
            FileStream stream = null;
            try
            {
                // With a null path no file is opened, and the Writer only forwards chunks to cb.
                if (path != null)
                    stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
            }
            catch (Exception e)
            {
                Logger.Instance.Error("CoffeeFile:SetSaveParameter", e.Message);
                return false;
            }
            Writer = new FileWriter(this, path, stream, cb, token);
            return true;
        }

        public bool SetSendParameter(IFileTransfer cb, CancellationToken token)
        {
            // Folders need no Reader and count as ready.
            if (BasicProperties.IsFolder)
                return true;
            try
            {
                // A null or missing LocalPath throws and ends in false.
                Reader = new FileReader(this, new FileStream(LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read), cb, token);
                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("CoffeeFile:SetSendParameter", e.Message);
                return false;
            }
        }

        public bool SetSendParameterNew(IFileTransfer cb, CancellationToken token)
        {
            return SetSendParameter(cb, token);
        }

        public override bool Equals(object obj)
        {
            CoffeeFile other = obj as CoffeeFile;
            // Equality and hash use the handle alone, so List.Remove and Children.Find match any
            // CoffeeFile with the same handle.
            return other != null && other.Handle == Handle;
        }

        public override int GetHashCode()
        {
            return (int)Handle;
        }

        /// <summary>
        /// Writes each chunk and forwards it to cb. At the end the file is closed and LocalPath set
        /// before the last callback; on cancel or a write failure the partial file is deleted and
        /// cb gets Cancled.
        /// </summary>
        private sealed class FileWriter : IDataReceiver
        {
            private readonly CoffeeFile mFile;
            private readonly string mPath;
            private readonly IFileTransfer mCallback;
            private FileStream mStream;
            private bool mEnded;
            private CancellationTokenRegistration mRegistration;

            public FileWriter(CoffeeFile file, string path, FileStream stream, IFileTransfer cb, CancellationToken token)
            {
                mFile = file;
                mPath = path;
                mStream = stream;
                mCallback = cb;
                // If the token is already cancelled, Register runs Abort at once, inside this
                // constructor, deleting the file just created.
                mRegistration = token.Register(() => Abort(new DataProgress()));
            }

            public void OnDataReceived(DataProgress progress)
            {
                lock (this)
                {
                    // After completion or abort, late chunks are ignored.
                    if (mEnded)
                        return;
                    try
                    {
                        if (mStream != null && progress.Length > 0)
                            mStream.Write(progress.Data, progress.Offset, progress.Length);
                    }
                    catch (Exception e)
                    {
                        Logger.Instance.Error("CoffeeFile:Writer", e.Message);
                        // A null progress marks the failed write; Abort is called below, outside
                        // this lock.
                        progress = null;
                    }
                    // The last chunk is the one whose Transfered reaches Count; with Count 0, the
                    // first call completes at once. The stream is closed before LocalPath is set,
                    // so the saved file is complete when it appears.
                    if (progress != null && progress.Transfered >= progress.Count)
                    {
                        End();
                        if (mPath != null)
                            mFile.LocalPath = mPath;
                    }
                }
                // Callbacks run outside the lock, so a callback that calls back into the writer
                // cannot deadlock on it.
                if (progress == null)
                    Abort(new DataProgress());
                else
                    mCallback?.OnFileTransfered(new TransferRecord(mFile, TransferDirect.RECEIVE), progress);
            }

            private void Abort(DataProgress progress)
            {
                lock (this)
                {
                    if (mEnded)
                        return;
                    End();
                    try
                    {
                        if (mPath != null)
                            File.Delete(mPath);
                    }
                    catch (Exception e)
                    {
                        Logger.Instance.Error("CoffeeFile:Writer", e.Message);
                    }
                }
                // Abort reports a fresh DataProgress flagged as cancelled, not the chunk that
                // failed.
                progress.Cancled = true;
                mCallback?.OnFileTransfered(new TransferRecord(mFile, TransferDirect.RECEIVE), progress);
            }

            private void End()
            {
                mEnded = true;
                mStream?.Dispose();
                mStream = null;
                // Once finished, a later cancel no longer reaches Abort, so a completed file is
                // not deleted.
                mRegistration.Dispose();
            }
        }

        /// <summary>Reads the local file for a send; closed at its end or on cancel.</summary>
        private sealed class FileReader : IDataReader
        {
            private readonly CoffeeFile mFile;
            private readonly IFileTransfer mCallback;
            private readonly ulong mLength;
            private FileStream mStream;

            public FileReader(CoffeeFile file, FileStream stream, IFileTransfer cb, CancellationToken token)
            {
                mFile = file;
                mStream = stream;
                // The length is taken when the file is opened; MtpTransaction sends exactly this
                // many bytes whatever the file holds later.
                mLength = (ulong)stream.Length;
                mCallback = cb;
                // A cancel closes the stream, so the next Read returns 0 and the sender zero-fills
                // the rest.
                token.Register(Close);
            }

            public int Read(byte[] buf, int offset, int count)
            {
                lock (this)
                {
                    // After Close, reads return 0.
                    int n = mStream == null ? 0 : mStream.Read(buf, offset, count);
                    // End of file closes the stream at once, without waiting for cancel.
                    if (n == 0)
                        Close();
                    return n;
                }
            }

            public ulong GetLength()
            {
                return mLength;
            }

            public void OnDataReaded(DataProgress progress)
            {
                mCallback?.OnFileTransfered(new TransferRecord(mFile, TransferDirect.SEND), progress);
            }

            private void Close()
            {
                lock (this)
                {
                    mStream?.Dispose();
                    mStream = null;
                }
            }
        }
    }
}
