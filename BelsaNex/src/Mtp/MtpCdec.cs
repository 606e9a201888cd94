using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BelsaNex.Mtp
{
    /// <summary>
    /// MTP containers and datasets, little-endian as in the MTP specification. A container is
    /// u32 length (header included), u16 type (1 command, 2 data, 3 response, 4 event), u16 code,
    /// u32 transaction id, then the u32 parameters (commands carry all 5, events all 3) or the
    /// data payload. STR = u8 count of UTF-16LE chars including the NUL terminator, then the
    /// chars; an empty string is the single byte 0.
    /// </summary>
    static class MtpCdec
    {
        public const int HEADER_SIZE = 12;
        public const ushort TYPE_COMMAND = 1, TYPE_DATA = 2, TYPE_RESPONSE = 3, TYPE_EVENT = 4;
        public const ushort DATATYPE_STR = 0xFFFF;

        /// <summary>Bytes of the integer data types 0x1 (INT8) .. 0xA (UINT128); arrays are 0x4001..0x400A.</summary>
        private static readonly int[] sTypeSizes = { 0, 1, 1, 2, 2, 4, 4, 8, 8, 16, 16 };

        public static byte[] EncodeHeader(uint length, ushort type, ushort code, uint transactionID)
        {
            byte[] h = new byte[HEADER_SIZE];
            BitConverterLE(length, h, 0, 4);
            BitConverterLE(type, h, 4, 2);
            BitConverterLE(code, h, 6, 2);
            BitConverterLE(transactionID, h, 8, 4);
            return h;
        }

        public static void DecodeHeader(byte[] h, out uint length, out ushort type, out ushort code, out uint transactionID)
        {
            length = BitConverter.ToUInt32(h, 0);
            type = BitConverter.ToUInt16(h, 4);
            code = BitConverter.ToUInt16(h, 6);
            transactionID = BitConverter.ToUInt32(h, 8);
            if (length < HEADER_SIZE)
                throw new InvalidDataException("MTP container length " + length);
        }

        /// <summary>A command, response or event container: the header then the parameters.</summary>
        public static byte[] Encode(ushort type, ushort code, uint transactionID, uint[] parameters)
        {
            byte[] c = new byte[HEADER_SIZE + 4 * parameters.Length];
            Array.Copy(EncodeHeader((uint)c.Length, type, code, transactionID), c, HEADER_SIZE);
            for (int i = 0; i < parameters.Length; i++)
                BitConverterLE(parameters[i], c, HEADER_SIZE + 4 * i, 4);
            return c;
        }

        public static byte[] EncodeOperation(MtpOperation o)
        {
            return Encode(TYPE_COMMAND, o.Code, o.TransactionID, o.Parameters);
        }

        public static byte[] EncodeEvent(MtpEvent o)
        {
            return Encode(TYPE_EVENT, o.Code, o.TransactionID, o.Parameters);
        }

        /// <summary>The parameters of a container payload, padded with zeros to at least min.</summary>
        public static uint[] DecodeParameters(byte[] payload, int min)
        {
            uint[] p = new uint[Math.Max(min, payload.Length / 4)];
            for (int i = 0; i < payload.Length / 4; i++)
                p[i] = BitConverter.ToUInt32(payload, 4 * i);
            return p;
        }

        /// <summary>ObjectPropList: u32 count, then per entry u32 handle, u16 code, u16 type, value.</summary>
        public static byte[] EncodePropertyList(List<MtpProperty> list)
        {
            return Write(w =>
            {
                w.Write((uint)list.Count);
                foreach (MtpProperty p in list)
                {
                    w.Write(p.ObjectHandle);
                    w.Write(p.ProperyCode);
                    w.Write(p.DataType);
                    WriteValue(w, p.DataType, p.PropertyValue);
                }
            });
        }

        public static List<MtpProperty> DecodePropertyList(byte[] data)
        {
            BinaryReader r = new BinaryReader(new MemoryStream(data));
            uint n = r.ReadUInt32();
            List<MtpProperty> list = new List<MtpProperty>();
            for (uint i = 0; i < n; i++)
            {
                MtpProperty p = new MtpProperty { ObjectHandle = r.ReadUInt32(), ProperyCode = r.ReadUInt16(), DataType = r.ReadUInt16() };
                p.PropertyValue = ReadValue(r, p.DataType);
                list.Add(p);
            }
            return list;
        }

        /// <summary>AUINT32: u32 count, then the items.</summary>
        public static byte[] EncodeUIntArray(uint[] items)
        {
            return Write(w => WriteValue(w, 0x4006, items));
        }

        public static uint[] DecodeUIntArray(byte[] data)
        {
            return (uint[])ReadValue(new BinaryReader(new MemoryStream(data)), 0x4006);
        }

        /// <summary>
        /// A value of an MTP data type: integers as their .NET type (128-bit ones as 16 raw bytes),
        /// STR as string, AUINT32 as uint[], other arrays as their raw element bytes.
        /// </summary>
        internal static object ReadValue(BinaryReader r, ushort type)
        {
            if (type == DATATYPE_STR)
            {
                int chars = r.ReadByte();
                return chars == 0 ? "" : Encoding.Unicode.GetString(ReadExactly(r, 2 * chars)).TrimEnd('\0');
            }
            if (type == 0x4006)
            {
                uint[] items = new uint[r.ReadUInt32()];
                for (int i = 0; i < items.Length; i++)
                    items[i] = r.ReadUInt32();
                return items;
            }
            if (type > 0x4000 && type <= 0x400A)
                return ReadExactly(r, checked((int)r.ReadUInt32() * sTypeSizes[type - 0x4000]));
            switch (type)
            {
                case 0x1: return r.ReadSByte();
                case 0x2: return r.ReadByte();
                case 0x3: return r.ReadInt16();
                case 0x4: return r.ReadUInt16();
                case 0x5: return r.ReadInt32();
                case 0x6: return r.ReadUInt32();
                case 0x7: return r.ReadInt64();
                case 0x8: return r.ReadUInt64();
                case 0x9:
                case 0xA: return ReadExactly(r, 16);
            }
            throw new InvalidDataException("MTP data type 0x" + type.ToString("X4"));
        }

        internal static void WriteValue(BinaryWriter w, ushort type, object value)
        {
            if (type == DATATYPE_STR)
            {
                string s = (string)value ?? "";
                w.Write((byte)(s.Length == 0 ? 0 : s.Length + 1));
                if (s.Length > 0)
                    w.Write(Encoding.Unicode.GetBytes(s + "\0"));
            }
            else if (type == 0x4006)
            {
                uint[] items = (uint[])value;
                w.Write((uint)items.Length);
                foreach (uint i in items)
                    w.Write(i);
            }
            else if (type > 0x4000 && type <= 0x400A)
            {
                byte[] raw = (byte[])value;
                w.Write((uint)(raw.Length / sTypeSizes[type - 0x4000]));
                w.Write(raw);
            }
            else if (type == 0x9 || type == 0xA)
            {
                w.Write((byte[])value);
            }
            else
            {
                ulong v = value is ulong ? (ulong)value : unchecked((ulong)Convert.ToInt64(value));
                for (int i = 0; i < sTypeSizes[type]; i++)
                    w.Write((byte)(v >> (8 * i)));
            }
        }

        private static byte[] ReadExactly(BinaryReader r, int count)
        {
            byte[] b = r.ReadBytes(count);
            if (b.Length < count)
                throw new EndOfStreamException();
            return b;
        }

        internal static byte[] Write(Action<BinaryWriter> body)
        {
            MemoryStream m = new MemoryStream();
            body(new BinaryWriter(m));
            return m.ToArray();
        }

        private static void BitConverterLE(ulong value, byte[] buf, int offset, int size)
        {
            for (int i = 0; i < size; i++)
                buf[offset + i] = (byte)(value >> (8 * i));
        }
    }
}
