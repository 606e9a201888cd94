using System;
using System.IO;
using System.Runtime.InteropServices;
using CoffeeShare.Common;

namespace BelsaNex.Mtp
{
    /// <summary>A dataset that MtpDataSetReceiver decodes once its data phase is complete.</summary>
    interface IMtpDataSet
    {
        void Decode(BinaryReader r);
    }

    /// <summary>StorageInfo dataset (MTP specification 5.2.2).</summary>
    class MtpStorageInfo : IMtpDataSet
    {
        public ushort StorageType;
        public ushort FilesystemType;
        public ushort AccessCapability;
        public ulong MaxCapacity;
        public ulong FreeSpaceInBytes;
        public uint FreeSpaceInObjects;
        public string StorageDescription = "";
        public string VolumeIdentifier = "";

        public void Decode(BinaryReader r)
        {
            StorageType = r.ReadUInt16();
            FilesystemType = r.ReadUInt16();
            AccessCapability = r.ReadUInt16();
            MaxCapacity = r.ReadUInt64();
            FreeSpaceInBytes = r.ReadUInt64();
            FreeSpaceInObjects = r.ReadUInt32();
            StorageDescription = (string)MtpCdec.ReadValue(r, MtpCdec.DATATYPE_STR);
            VolumeIdentifier = (string)MtpCdec.ReadValue(r, MtpCdec.DATATYPE_STR);
        }

        public void Encode(BinaryWriter w)
        {
            w.Write(StorageType);
            w.Write(FilesystemType);
            w.Write(AccessCapability);
            w.Write(MaxCapacity);
            w.Write(FreeSpaceInBytes);
            w.Write(FreeSpaceInObjects);
            MtpCdec.WriteValue(w, MtpCdec.DATATYPE_STR, StorageDescription);
            MtpCdec.WriteValue(w, MtpCdec.DATATYPE_STR, VolumeIdentifier);
        }
    }

    /// <summary>Collects the chunks of one data phase and hands the whole payload to Decode.</summary>
    abstract class MtpBuffer : IDataReceiver, IDisposable
    {
        private MemoryStream mMemory = new MemoryStream();

        public void OnDataReceived(DataProgress progress)
        {
            if (progress.Length > 0)
                mMemory.Write(progress.Data, progress.Offset, progress.Length);
            if (progress.Transfered >= progress.Count)
            {
                byte[] data = mMemory.ToArray();
                mMemory.SetLength(0);
                Decode(data);
            }
        }

        protected abstract void Decode(byte[] data);

        public void Dispose()
        {
            mMemory.Dispose();
        }
    }

    class MtpDataSetReceiver<T> : MtpBuffer where T : IMtpDataSet, new()
    {
        public T Object = new T();

        protected override void Decode(byte[] data)
        {
            Object = new T();
            Object.Decode(new BinaryReader(new MemoryStream(data)));
        }
    }

    /// <summary>The raw payload as an array of T (e.g. the thumbnail bytes of GetThumb).</summary>
    class MtpArray<T> : MtpBuffer where T : struct
    {
        public T[] Vector = new T[0];

        protected override void Decode(byte[] data)
        {
            Vector = new T[data.Length / Marshal.SizeOf(typeof(T))];
            Buffer.BlockCopy(data, 0, Vector, 0, Vector.Length * Marshal.SizeOf(typeof(T)));
        }
    }

    /// <summary>An AUINT32 dataset (storage ids, object handles).</summary>
    class MtpUIntArray : MtpBuffer
    {
        public uint[] Vector = new uint[0];

        protected override void Decode(byte[] data)
        {
            Vector = MtpCdec.DecodeUIntArray(data);
        }
    }

    /// <summary>
    /// The basic properties of one object from its property list (group 1). Standard codes:
    /// 0xDC01 storage, 0xDC02 format (0x3001 folder), 0xDC04 size, 0xDC07 file name, 0xDC08
    /// created, 0xDC09 modified, 0xDC44 name, 0xDC89 duration (ms), 0xDC86 representative sample
    /// (thumbnail, AUINT8). Vendor codes: 0xE003 MIME type; 0xE001 child count and 0xE002 child
    /// count without category folders.
    /// </summary>
    class MtpBasicProperties
    {
        public string Name;
        public ulong ObjectSize;
        public ushort ObjectFormatCode;
        public byte[] Thumbnail;
        public uint ChildNum;
        public uint ChildNum_No_Cate;
        public string MimeType;
        public uint Duration;
        public uint StorageID;
        public string DateModified;
        public string DateCreated;

        public static MtpBasicProperties Parse(MtpPropertyList list)
        {
            MtpBasicProperties b = new MtpBasicProperties();
            foreach (MtpProperty p in list.Properties)
            {
                object v = p.PropertyValue;
                switch (p.ProperyCode)
                {
                    case 0xDC01: b.StorageID = Convert.ToUInt32(v); break;
                    case 0xDC02: b.ObjectFormatCode = Convert.ToUInt16(v); break;
                    case 0xDC04: b.ObjectSize = Convert.ToUInt64(v); break;
                    case 0xDC07: b.Name = b.Name ?? (string)v; break;
                    case 0xDC08: b.DateCreated = (string)v; break;
                    case 0xDC09: b.DateModified = (string)v; break;
                    case 0xDC44: b.Name = (string)v; break;
                    case 0xDC86: b.Thumbnail = (byte[])v; break;
                    case 0xDC89: b.Duration = Convert.ToUInt32(v); break;
                    case 0xE001: b.ChildNum = Convert.ToUInt32(v); break;
                    case 0xE002: b.ChildNum_No_Cate = Convert.ToUInt32(v); break;
                    case 0xE003: b.MimeType = (string)v; break;
                }
            }
            return b;
        }
    }
}
