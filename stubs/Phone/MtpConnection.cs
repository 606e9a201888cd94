// Stand-in for the phone (a device): one MTP connection of its MTP side. Runs the PC's commands in order; while
// it sends an object it watches for the PC's CancelTransaction event (0x4001), then fills the rest of the data
// container with zeros and answers Transaction_Cancelled. A cancel that follows SendObjectPropList/SendObject
// drops the object they made.
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using BelsaNex.Mtp;

namespace Phone
{
    internal class Connection
    {
        private const int CHUNK = 64 * 1024;

        private readonly MtpSide mSide;
        private readonly TcpClient mClient;
        private readonly NetworkStream mStream;
        private readonly MtpSecurity.Cipher mIn, mOut;
        private Container mStash;
        private string mPending;
        private ulong mPendingSize;

        private class Container
        {
            public ushort Type, Code;
            public uint Length, Tid;
            public uint[] P;
        }

        internal Connection(MtpSide side, TcpClient client)
        {
            mSide = side;
            mClient = client;
            mStream = client.GetStream();
            if (side.Key != null)
            {
                mIn = new MtpSecurity.Cipher(side.Key, 0);
                mOut = new MtpSecurity.Cipher(side.Key, 1);
            }
        }

        internal void Close() => mClient.Close();

        internal void Serve()
        {
            try
            {
                while (true)
                {
                    Container c = mStash ?? Read();
                    mStash = null;
                    if (c.Type == MtpCdec.TYPE_COMMAND)
                        Handle(c);
                    else if (c.Type == MtpCdec.TYPE_DATA)
                        Read(null, c.Length - (ulong)MtpCdec.HEADER_SIZE);
                    else if (c.Code == 0x4001 && mPending != null)
                        Drop();
                }
            }
            finally
            {
                mSide.Closed(this);
                mClient.Close();
            }
        }

        private void Handle(Container c)
        {
            uint[] p = c.P;
            if (c.Code != 0x100D)
                mPending = null;
            byte[] props = c.Code == 0x9808 ? ReadData() : null;
            string path = mSide.PathOf(p[0]);
            uint[] list;
            if (!mSide.Opened && c.Code != 0x1002 && c.Code != 0x100D)
            {
                Respond(c, 0x2003);
                return;
            }
            switch (c.Code)
            {
                case 0x1002:
                    Respond(c, mSide.Opened ? (ushort)0x2004 : (ushort)0x2001, mSide.SessionID);
                    mSide.Opened = true;
                    break;
                case 0x1004:
                    Data(c, MtpCdec.EncodeUIntArray(new[] { MtpSide.PHYSICAL, MtpSide.VIRTUAL }));
                    break;
                case 0x1005:
                    DriveInfo drive = new DriveInfo(mSide.Root);
                    bool physical = p[0] == MtpSide.PHYSICAL;
                    if (physical || p[0] == MtpSide.VIRTUAL)
                        Data(c, MtpCdec.Write(new MtpStorageInfo
                        {
                            StorageType = (ushort)(physical ? 3 : 0), FilesystemType = (ushort)(physical ? 2 : 0),
                            MaxCapacity = physical ? (ulong)drive.TotalSize : 0, FreeSpaceInBytes = physical ? (ulong)drive.AvailableFreeSpace : 0,
                            FreeSpaceInObjects = 0xFFFFFFFF, StorageDescription = physical ? Path.GetFileName(mSide.Root) : "", VolumeIdentifier = physical ? mSide.Root : ""
                        }.Encode));
                    else
                        Respond(c, 0x2008);
                    break;
                // GetNumObjects and GetObjectHandles ignore the second parameter, the MTP object
                // format filter, and list every format; in MTP only a zero there means all
                // formats.
                case 0x1006:
                    list = mSide.List(p[0], p[2]);
                    Respond(c, list == null ? (ushort)0x2009 : (ushort)0x2001, list == null ? 0 : (uint)list.Length);
                    break;
                case 0x1007:
                    list = mSide.List(p[0], p[2]);
                    if (list == null) Respond(c, 0x2009); else Data(c, MtpCdec.EncodeUIntArray(list));
                    break;
                case 0x9805:
                    if (path == null) Respond(c, 0x2009); else Data(c, MtpCdec.EncodePropertyList(mSide.Properties(p[0], path)));
                    break;
                case 0x100A:
                    byte[] thumb = path == null ? null : MtpSide.Thumbnail(path);
                    if (thumb == null) Respond(c, 0x2010); else Data(c, thumb);
                    break;
                case 0x1009:
                    if (path == null || Directory.Exists(path)) Respond(c, 0x2009); else SendObject(c, path);
                    break;
                case 0x9808:
                    Announce(c, MtpCdec.DecodePropertyList(props));
                    break;
                case 0x100D:
                    ReceiveObject(c);
                    break;
                case 0x100B:
                    if (path == null || path == mSide.Root)
                    {
                        Respond(c, path == null ? (ushort)0x2009 : (ushort)0x200D);
                        break;
                    }
                    mSide.Own(path, false);
                    if (Directory.Exists(path)) Directory.Delete(path, true); else File.Delete(path);
                    Respond(c, 0x2001);
                    break;
                default:
                    Respond(c, 0x2005);
                    break;
            }
        }

        /// <summary>
        /// SendObjectPropList: p1 parent (0: the inbox), p3/p4 size; the data names a folder (0xDC02 = 0x3001) or a
        /// file. Answers storage, parent, new handle and category.
        /// </summary>
        private void Announce(Container c, System.Collections.Generic.List<MtpProperty> props)
        {
            string name = (string)props.FirstOrDefault(x => x.ProperyCode == 0xDC44)?.PropertyValue ?? "";
            bool folder = props.Any(x => x.ProperyCode == 0xDC02 && Convert.ToUInt16(x.PropertyValue) == 0x3001);
            string parent = c.P[1] == 0 ? mSide.Root : mSide.PathOf(c.P[1]);
            ulong size = ((ulong)c.P[3] << 32) | c.P[4];
            if (parent == null || !Directory.Exists(parent))
                Respond(c, 0x201A);
            else if (name == "" || name == "." || name == ".." || name.IndexOfAny(new[] { '/', '\\' }) >= 0)
                Respond(c, 0x201D);
            else if (size > (ulong)new DriveInfo(mSide.Root).AvailableFreeSpace)
                Respond(c, 0x200C);
            else
            {
                mPending = Path.Combine(parent, name);
                mPendingSize = size;
                mSide.Own(mPending, true);
                if (folder)
                    Directory.CreateDirectory(mPending);
                Respond(c, 0x2001, MtpSide.PHYSICAL, mSide.Handle(parent), mSide.Handle(mPending), MtpSide.Category(mPending));
            }
        }

        /// <summary>SendObject: the data of the file last announced (0xFFFFFFFF length: the announced size).</summary>
        private void ReceiveObject(Container c)
        {
            Container d = Read();
            ulong count = d.Length == 0xFFFFFFFF ? mPendingSize : d.Length - (ulong)MtpCdec.HEADER_SIZE;
            if (mPending == null || Directory.Exists(mPending))
            {
                Read(null, count);
                Respond(c, 0x2015);
                return;
            }
            using (FileStream f = File.Create(mPending))
                Read(f, count);
            Respond(c, 0x2001);
        }

        private void Drop()
        {
            if (Directory.Exists(mPending)) Directory.Delete(mPending, true); else File.Delete(mPending);
            mPending = null;
        }

        /// <summary>GetObject: the file in one data container; a cancel event met on the way zero-fills the rest.</summary>
        private void SendObject(Container c, string path)
        {
            bool cancelled = false;
            using (FileStream f = File.OpenRead(path))
            {
                lock (this)
                {
                    Write(MtpCdec.EncodeHeader((uint)(f.Length + MtpCdec.HEADER_SIZE), MtpCdec.TYPE_DATA, c.Code, c.Tid));
                    for (long sent = 0; sent < f.Length;)
                    {
                        byte[] buf = new byte[Math.Min(CHUNK, f.Length - sent)];
                        if (!cancelled)
                            f.ReadExactly(buf);
                        Write(buf);
                        sent += buf.Length;
                        if (mStash == null && mClient.Available > 0)
                        {
                            Container e = Read();
                            cancelled |= e.Type == MtpCdec.TYPE_EVENT && e.Code == 0x4001;
                            mStash = e.Type == MtpCdec.TYPE_EVENT ? null : e;
                        }
                    }
                }
            }
            Respond(c, cancelled ? (ushort)0x201F : (ushort)0x2001);
        }

        private void Data(Container c, byte[] payload)
        {
            lock (this)
            {
                Write(MtpCdec.EncodeHeader((uint)(payload.Length + MtpCdec.HEADER_SIZE), MtpCdec.TYPE_DATA, c.Code, c.Tid));
                Write(payload);
            }
            Respond(c, 0x2001);
        }

        private void Respond(Container c, ushort code, params uint[] p)
        {
            Send(MtpCdec.Encode(MtpCdec.TYPE_RESPONSE, code, c.Tid, p));
        }

        internal void Send(byte[] container)
        {
            try
            {
                lock (this) Write(container);
            }
            catch (Exception)
            {
                mClient.Close();
            }
        }

        private void Write(byte[] data)
        {
            mOut?.Transform(data, 0, data.Length);
            mStream.Write(data, 0, data.Length);
        }

        /// <summary>The next container: its header, and for all but data its parameters.</summary>
        private Container Read()
        {
            byte[] h = new byte[MtpCdec.HEADER_SIZE];
            ReadFully(h, h.Length);
            MtpCdec.DecodeHeader(h, out uint length, out ushort type, out ushort code, out uint tid);
            Container c = new Container { Type = type, Code = code, Length = length, Tid = tid, P = new uint[5] };
            if (type != MtpCdec.TYPE_DATA)
            {
                byte[] payload = new byte[length - MtpCdec.HEADER_SIZE];
                ReadFully(payload, payload.Length);
                c.P = MtpCdec.DecodeParameters(payload, 5);
            }
            return c;
        }

        private byte[] ReadData()
        {
            MemoryStream m = new MemoryStream();
            Read(m, Read().Length - (ulong)MtpCdec.HEADER_SIZE);
            return m.ToArray();
        }

        /// <summary>Reads count payload bytes into target (null: skips them).</summary>
        private void Read(Stream target, ulong count)
        {
            byte[] buf = new byte[CHUNK];
            for (ulong done = 0; done < count;)
            {
                int n = (int)Math.Min(CHUNK, count - done);
                ReadFully(buf, n);
                target?.Write(buf, 0, n);
                done += (ulong)n;
            }
        }

        private void ReadFully(byte[] buf, int count)
        {
            for (int got = 0; got < count;)
            {
                int n = mStream.Read(buf, got, count - got);
                if (n <= 0)
                    throw new EndOfStreamException();
                got += n;
            }
            mIn?.Transform(buf, 0, count);
        }
    }
}
