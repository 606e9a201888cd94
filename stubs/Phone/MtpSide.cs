// Stand-in for the phone (a device): its MTP side while file share is on. Serves the --folder on 127.0.0.1 as
// CoffeeDevice (002) speaks MTP: a physical storage for the folder, and a virtual storage (StorageType 0) whose root
// holds the category folders 0x7FFFFFFA..0x7FFFFFFF and the inbox (the folder itself, where sent objects land).
// Every answer is read off the folder; a file that appears in it is announced with ObjectAdded (0x4002).
// With a key the stream is encrypted as MtpSecurity describes (phone reads with direction 0, writes with 1).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using BelsaNex.Mtp;
using BelsaNex.Storage;

namespace Phone
{
    internal class MtpSide
    {
        internal const uint PHYSICAL = 0x00010001, VIRTUAL = 0x00020001, ROOT = 0xFFFFFFFF, PICTURES = 0x7FFFFFFF;
        private static readonly uint[] sCategories = { 0x7FFFFFFF, 0x7FFFFFFE, 0x7FFFFFFD, 0x7FFFFFFC, 0x7FFFFFFB, 0x7FFFFFFA };

        private readonly TcpListener mListener = new TcpListener(IPAddress.Loopback, 0);
        private readonly FileSystemWatcher mWatcher;
        private readonly Dictionary<uint, string> mPaths = new Dictionary<uint, string>();
        private readonly Dictionary<string, uint> mHandles = new Dictionary<string, uint>();
        private readonly HashSet<string> mOwn = new HashSet<string>();
        private readonly List<Connection> mConnections = new List<Connection>();
        private uint mNext = 1;
        internal readonly string Root;
        internal readonly uint SessionID;
        internal readonly byte[] Key;
        internal volatile bool Opened;

        internal int Port => ((IPEndPoint)mListener.LocalEndpoint).Port;

        internal MtpSide(string folder, uint sessionID, byte[] key)
        {
            Root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
            SessionID = sessionID;
            Key = key;
            mListener.Start();
            LynxSide.Run(() => { while (true) { Connection c = new Connection(this, mListener.AcceptTcpClient()); lock (mConnections) mConnections.Add(c); LynxSide.Run(c.Serve); } });
            mWatcher = new FileSystemWatcher(Root) { IncludeSubdirectories = true, EnableRaisingEvents = true };
            mWatcher.Created += (s, e) => Added(e.FullPath);
        }

        internal void Stop()
        {
            mWatcher.Dispose();
            mListener.Stop();
            lock (mConnections) mConnections.ForEach(c => c.Close());
        }

        internal void Closed(Connection c)
        {
            lock (mConnections) mConnections.Remove(c);
        }

        /// <summary>ObjectAdded to every connection: handle, parent, category, the storage id in the TID field.</summary>
        private void Added(string path)
        {
            lock (mOwn) if (mOwn.Contains(path)) return;
            byte[] evt = MtpCdec.Encode(MtpCdec.TYPE_EVENT, 0x4002, PHYSICAL, new[] { Handle(path), Handle(Path.GetDirectoryName(path)), Category(path), 0u });
            lock (mConnections) mConnections.ForEach(c => c.Send((byte[])evt.Clone()));
        }

        /// <summary>Marks a path the PC wrote or deleted, so the watcher does not announce it.</summary>
        internal void Own(string path, bool own)
        {
            lock (mOwn) if (own) mOwn.Add(path); else mOwn.Remove(path);
        }

        internal uint Handle(string path)
        {
            lock (mPaths)
            {
                if (!mHandles.TryGetValue(path, out uint h))
                {
                    h = mNext++;
                    mHandles[path] = h;
                    mPaths[h] = path;
                }
                return h;
            }
        }

        /// <summary>The path of a handle that still exists on disk, else null.</summary>
        internal string PathOf(uint handle)
        {
            lock (mPaths) return mPaths.TryGetValue(handle, out string p) && (File.Exists(p) || Directory.Exists(p)) ? p : null;
        }

        internal static bool IsPicture(string path) => Category(path) == PICTURES;

        /// <summary>The category folder of a file by its MIME type; 0 for folders and unknown types.</summary>
        internal static uint Category(string path)
        {
            if (Directory.Exists(path)) return 0;
            string m = FileTool.GetMimeTypeByName(path);
            return m.StartsWith("image/") ? 0x7FFFFFFF : m.StartsWith("audio/") ? 0x7FFFFFFE : m.StartsWith("video/") ? 0x7FFFFFFD
                : m.Contains("zip") || m.Contains("compressed") ? 0x7FFFFFFB : m.EndsWith("archive") ? 0x7FFFFFFA
                : m == "application/octet-stream" ? 0u : 0x7FFFFFFC;
        }

        /// <summary>
        /// The handles under parent: the virtual root lists the categories and the inbox; the picture category lists
        /// the albums (folders holding pictures), the others their files anywhere in the folder; on the virtual
        /// storage a folder lists its pictures (an album), on the physical one all its children. Null: no such parent.
        /// </summary>
        internal uint[] List(uint storage, uint parent)
        {
            IEnumerable<string> items;
            if (parent == ROOT)
                return storage == VIRTUAL ? sCategories.Concat(new[] { Handle(Root) }).ToArray() : Children(Root).Select(Handle).ToArray();
            if (sCategories.Contains(parent))
                items = parent == PICTURES ? new[] { Root }.Concat(Directory.EnumerateDirectories(Root, "*", SearchOption.AllDirectories)).Where(d => Directory.EnumerateFiles(d).Any(IsPicture))
                    : Directory.EnumerateFiles(Root, "*", SearchOption.AllDirectories).Where(f => Category(f) == parent);
            else if (Directory.Exists(PathOf(parent) ?? ""))
                items = Children(PathOf(parent)).Where(c => storage != VIRTUAL || IsPicture(c));
            else
                return null;
            return items.OrderBy(p => p, StringComparer.Ordinal).Select(Handle).ToArray();
        }

        internal static IEnumerable<string> Children(string dir) => Directory.EnumerateFileSystemEntries(dir).OrderBy(p => p, StringComparer.Ordinal);

        /// <summary>The basic property list of an object (group 1), as MtpBasicProperties reads it.</summary>
        internal List<MtpProperty> Properties(uint handle, string path)
        {
            bool dir = Directory.Exists(path);
            FileSystemInfo fi = dir ? new DirectoryInfo(path) : new FileInfo(path);
            List<MtpProperty> list = new List<MtpProperty>();
            void Add(ushort code, ushort type, object value) => list.Add(new MtpProperty { ObjectHandle = handle, ProperyCode = code, DataType = type, PropertyValue = value });
            Add(0xDC01, 6, PHYSICAL);
            Add(0xDC02, 4, (ushort)(dir ? 0x3001 : 0x3000));
            Add(0xDC04, 8, dir ? 0UL : (ulong)((FileInfo)fi).Length);
            Add(0xDC44, MtpCdec.DATATYPE_STR, fi.Name);
            Add(0xDC08, MtpCdec.DATATYPE_STR, fi.CreationTime.ToString("yyyyMMdd HHmmss"));
            Add(0xDC09, MtpCdec.DATATYPE_STR, fi.LastWriteTime.ToString("yyyyMMdd HHmmss"));
            Add(0xE003, MtpCdec.DATATYPE_STR, dir ? "" : FileTool.GetMimeTypeByName(path));
            if (dir)
            {
                Add(0xE001, 6, (uint)Directory.EnumerateFiles(path).Count(IsPicture));
                Add(0xE002, 6, (uint)Children(path).Count());
            }
            return list;
        }

        /// <summary>A picture's thumbnail: its first bytes (at most 64 KB); a folder's is its first picture's.</summary>
        internal static byte[] Thumbnail(string path)
        {
            if (Directory.Exists(path))
                path = Directory.EnumerateFiles(path).Where(IsPicture).OrderBy(p => p, StringComparer.Ordinal).FirstOrDefault();
            if (path == null || !IsPicture(path))
                return null;
            using (FileStream f = File.OpenRead(path))
            {
                byte[] thumb = new byte[Math.Min(f.Length, 64 * 1024)];
                f.ReadExactly(thumb);
                return thumb;
            }
        }
    }
}
