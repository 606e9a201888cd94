/*
 * The tests cover the MTP codec from container bytes up to a whole transaction. They check
 * little-endian container headers and parameters, property-list and dataset encoding, and decoding
 * when input arrives in chunks. They also check that MtpSecurity's stream cipher gives the same
 * result however the bytes are split, and how MtpTransaction and MtpReceiver handle an encrypted
 * stream that is cut short. The collection attribute keeps these tests from running in parallel
 * with others in the same collection, since MtpSecurity.Init is called on the class rather than on
 * an instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BelsaNex.Mtp;
using CoffeeShare.Common;
using Xunit;

namespace MateTrans.Tests.BelsaNex
{
    [Collection("MtpSecurity")]
    public class MtpCodecTests
    {
        /// <summary>
        /// A fake link: every Send succeeds and appends to Sent, and only responses are recorded.
        /// </summary>
        private sealed class Wire : IMtpCommunication
        {
            public readonly MemoryStream Sent = new MemoryStream();
            public readonly List<MtpResponse> Responses = new List<MtpResponse>();
            public bool Send(byte[] d, int o, int n) { Sent.Write(d, o, n); return true; }
            public void OnDataReceived(DataProgress p) { }
            public void OnResponseReceived(MtpResponse r) { Responses.Add(r); }
            public void OnEventReceived(MtpEvent e) { }
        }

        /// <summary>
        /// The buffer arrives as two chunks split at split, with Transfered cumulative; with split
        /// 5 the second chunk is Offset 5 and Length data.Length-5.
        /// </summary>
        private static void Feed(MtpBuffer receiver, byte[] data, int split)
        {
            receiver.OnDataReceived(new DataProgress { Data = data, Length = split, Transfered = (ulong)split, Count = (ulong)data.Length });
            receiver.OnDataReceived(new DataProgress { Data = data, Offset = split, Length = data.Length - split, Transfered = (ulong)data.Length, Count = (ulong)data.Length });
        }

        [Fact]
        public void OperationContainerIsLittleEndianWithFiveParameters()
        {
            var op = new MtpOperation { Code = 0x1007, TransactionID = 0x01020304 };
            op.Parameters[0] = 0x00010001;
            op.Parameters[2] = 0xFFFFFFFF;
            byte[] c = MtpCdec.EncodeOperation(op);
            // The length is 32: a 12-byte header (length, type 1, code 0x1007 as 07 10,
            // transaction id 04 03 02 01) plus five 4-byte parameters, of which the first three
            // are compared here.
            Assert.Equal(new byte[] { 32, 0, 0, 0, 1, 0, 0x07, 0x10, 4, 3, 2, 1, 1, 0, 1, 0, 0, 0, 0, 0, 0xFF, 0xFF, 0xFF, 0xFF }, c.Take(24));
            MtpCdec.DecodeHeader(c, out uint len, out ushort type, out ushort code, out uint tid);
            Assert.Equal((32u, (ushort)1, (ushort)0x1007, 0x01020304u), (len, type, code, tid));
            // The parameters start right after the 12-byte header.
            Assert.Equal(op.Parameters, MtpCdec.DecodeParameters(c.Skip(12).ToArray(), 5));
            // A header that declares 11 bytes, fewer than the header itself, is rejected.
            Assert.Throws<InvalidDataException>(() => MtpCdec.DecodeHeader(new byte[] { 11, 0, 0, 0, 3, 0, 1, 0x20, 0, 0, 0, 0 }, out len, out type, out code, out tid));
        }

        [Fact]
        public void PropertyListRoundTripsStringsAndIntegers()
        {
            var list = new MtpPropertyList();
            list.AddNameProperty("Aé.jpg");
            list.AddFileTypeProperty(MtpFileType.FOLDER);
            list.AddMimeTypeProperty("");
            byte[] data = MtpCdec.EncodePropertyList(list.Properties);
            // count, then handle 0, code 0xDC44, type STR, 7 chars with NUL
            Assert.Equal(new byte[] { 3, 0, 0, 0, 0, 0, 0, 0, 0x44, 0xDC, 0xFF, 0xFF, 7, (byte)'A', 0 }, data.Take(15));
            // The empty MIME string is the last value, and it ends the data with a zero byte.
            Assert.Equal(0, data[data.Length - 1]);
            var back = new MtpPropertyList();
            back.OnDataReceived(new DataProgress { Data = data, Length = data.Length, Transfered = (ulong)data.Length, Count = (ulong)data.Length });
            Assert.Equal(new object[] { "Aé.jpg", (ushort)0x3001, "" }, back.Properties.Select(p => p.PropertyValue));
            // Data that stops 3 bytes short throws rather than yielding a partial list.
            Assert.Throws<EndOfStreamException>(() => MtpCdec.DecodePropertyList(data.Take(data.Length - 3).ToArray()));
        }

        [Fact]
        public void StorageInfoAndHandleArrayDecodeAcrossChunks()
        {
            var info = new MtpStorageInfo { StorageType = 3, MaxCapacity = 1UL << 36, FreeSpaceInBytes = 12345, StorageDescription = "Internal" };
            var storage = new MtpDataSetReceiver<MtpStorageInfo>();
            Feed(storage, MtpCdec.Write(info.Encode), 5);
            // MaxCapacity of 2^36 needs the full 64-bit field, and the unset VolumeIdentifier
            // decodes as an empty string.
            Assert.Equal((3, 1UL << 36, 12345UL, "Internal", ""), (storage.Object.StorageType, storage.Object.MaxCapacity, storage.Object.FreeSpaceInBytes, storage.Object.StorageDescription, storage.Object.VolumeIdentifier));
            var handles = new MtpUIntArray();
            // Splitting at 6 cuts the first element, which follows the 4-byte count.
            Feed(handles, MtpCdec.EncodeUIntArray(new uint[] { 0x7FFFFFFF, 42 }), 6);
            Assert.Equal(new uint[] { 0x7FFFFFFF, 42 }, handles.Vector);
        }

        [Fact]
        public void EncryptedResponseIsDecryptedAndTruncatedContainerReportsDisconnect()
        {
            byte[] key = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
            MtpSecurity.Init(key, key);
            var wire = new Wire();
            var transaction = new MtpTransaction(wire);
            var op = new MtpOperation { Code = 0x1006 };
            // Sending the operation without a data phase succeeds and assigns op a transaction id.
            Assert.True(transaction.Request(op, null, null, CancellationToken.None));
            // the phone's side: response to op, then a container cut short
            byte[] response = MtpCdec.Encode(MtpCdec.TYPE_RESPONSE, 0x2001, op.TransactionID, new uint[] { 7 });
            // A header that announces 40 bytes is followed by only 4, so the second container
            // never completes.
            byte[] stream = response.Concat(MtpCdec.EncodeHeader(40, MtpCdec.TYPE_RESPONSE, 0x2001, 9)).Concat(new byte[4]).ToArray();
            // The stream is encrypted in place with direction 1, the direction the receiving side
            // decrypts.
            new MtpSecurity.Cipher(key, 1).Transform(stream, 0, stream.Length);
            var receiver = new MtpReceiver();
            var lost = new ManualResetEventSlim();
            receiver.ConnectionNotifier += (s, e) => { if (e.State == ConnectionState.DISCONNECTED) lost.Set(); };
            receiver.BeginOperation();
            receiver.Run(new MemoryStream(stream), transaction, true);
            // Running out of input in the middle of a container is reported as DISCONNECTED, and
            // the test waits up to 5 s for it.
            Assert.True(lost.Wait(5000));
            // Only the complete response reaches the wire, and its parameter 7 becomes
            // transaction.Response.
            Assert.Equal((ushort)0x2001, Assert.Single(wire.Responses).Code);
            Assert.Equal(7u, transaction.Response.Parameters[0]);
        }

        [Fact]
        public void SecurityRoundTripsInAnyChunking()
        {
            byte[] key = new byte[32];
            byte[] plain = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray(), data = (byte[])plain.Clone();
            new MtpSecurity.Cipher(key, 0).Transform(data, 0, data.Length);
            Assert.NotEqual(plain, data);
            var decrypt = new MtpSecurity.Cipher(key, 0);
            // The cipher keeps its position between calls, so 7 then 93 bytes must match one
            // 100-byte call.
            decrypt.Transform(data, 0, 7);
            decrypt.Transform(data, 7, 93);
            Assert.Equal(plain, data);
        }

        /// <summary>
        /// This reader declares 100 bytes but returns 0 on the first Read.
        /// </summary>
        private sealed class ShortReader : IDataReader
        {
            public int Read(byte[] b, int o, int c) { return 0; }
            public ulong GetLength() { return 100; }
            public void OnDataReaded(DataProgress p) { }
        }

        [Fact]
        public void DataPhaseThatEndsEarlyIsZeroFilledToItsDeclaredLength()
        {
            var wire = new Wire();
            var op = new MtpOperation { Code = 0x100D };
            // A data phase that ends early makes Request return false.
            Assert.False(new MtpTransaction(wire).Request(op, null, new ShortReader(), CancellationToken.None));
            byte[] sent = wire.Sent.ToArray();
            // The 32-byte operation, the 12-byte data header and 100 payload bytes add up to 144
            // bytes on the wire; the missing bytes are sent zero-filled.
            Assert.Equal(32 + 12 + 100, sent.Length);
            // The data header still declares 112 bytes (12 + 100), with the operation's code and
            // transaction id.
            Assert.Equal(MtpCdec.EncodeHeader(112, MtpCdec.TYPE_DATA, 0x100D, op.TransactionID), sent.Skip(32).Take(12));
        }
    }
}
