/*
 * Unit tests for the lynx layer: TLV length parsing and encoding, the hex helpers, pack/unpack
 * round trips of the hotspot and file-share packagers, and CommandRouter delivering framed replies
 * only to the client of the matching service. The routing test feeds the router from a
 * ScriptedChannel, so it runs without a socket.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using com.galvorio.lynx.adapter.api;
using com.galvorio.lynx.connection;
using com.galvorio.lynx.service.common;
using com.galvorio.lynx.service.fileshare;
using com.galvorio.lynx.service.hotsport;
using com.galvorio.lynx.util;
using Xunit;

namespace MateTrans.Tests.Lynx
{
    public class LynxProtocolTests
    {
        /// <summary>
        /// The lengths use 7-bit groups, with a set high bit meaning another byte follows. "03"
        /// gives 3. "8102" gives 1*128+2 = 130. "818205" gives 130*128+5 = 16645.
        /// </summary>
        [Theory]
        [InlineData("03", 3)]
        [InlineData("8102", 130)]
        [InlineData("818205", 16645)]
        public void TlvLengthFormsParse(string lengthHex, int length)
        {
            // Tag "01", then the length, then length*2 hex characters, because each byte is two
            // hex digits. Single also checks that exactly one TLV was parsed.
            TLV tlv = new TlvUtils().builderTlvList("01" + lengthHex + new string('A', length * 2)).tlvs.Single();
            Assert.Equal(length, tlv.Length);
            Assert.Equal(length * 2, tlv.Value.Length);
        }

        [Fact]
        public void ValuePastTheEndFailsAndEncodedLengthsRoundTrip()
        {
            // The header claims 5 value bytes but only 2 follow, so parsing must throw.
            Assert.ThrowsAny<Exception>(() => new TlvUtils().builderTlvList("0105AABB"));
            // 300 = 2*128+44 gives 0x82 then 0x2c. 127 is the largest value that fits one byte.
            Assert.Equal("822c", TlvUtils.getTLVFormatLenght(300));
            Assert.Equal("7f", TlvUtils.getTLVFormatLenght(127));
        }

        [Fact]
        public void HexConversionsUsedByThePackagers()
        {
            // Pinned forms: 100000 is 0x186a0 padded to 8 digits, -1 keeps only its low byte "ff",
            // and byteToInt treats -1 as unsigned 255.
            Assert.Equal("000186a0", HEXUtils.int2Uint32Hex(100000));
            Assert.Equal("ff", HEXUtils.intToHex(-1));
            Assert.Equal(new byte[] { 0x65, 0x01 }, HEXUtils.hexToBytes("6501"));
            Assert.Equal("6501", HEXUtils.byteToHex(new byte[] { 0x65, 0x01 }));
            // Non-ASCII and control characters must survive both the hex and the unicode round
            // trips.
            Assert.Equal("热点-AP", HEXUtils.hexToString(HEXUtils.stringToHex("热点-AP")));
            Assert.Equal(100000, HEXUtils.hexToInt("000186A0"));
            Assert.Equal("é\n中", HEXUtils.unicodeToString(HEXUtils.stringToUnicode("é\n中")));
            Assert.Equal(255, HEXUtils.byteToInt(-1));
        }

        [Fact]
        public void HotspotRepliesRoundTrip()
        {
            var packager = new HwHotsportCommandPackager();
            // Code 100000 unpacks as success with every hotspot field intact. Code 100011 with
            // null info unpacks as failure and keeps the code.
            var ok = packager.unpackSetServerStateRespond(packager.packSetServerStateRespond(true, 100000, new HotsportInfo("手机AP", "secret12", 1, "192.0.2.1")));
            Assert.True(ok.mResult);
            Assert.Equal(("手机AP", "secret12", 1, "192.0.2.1"), (ok.mHotsportInfo.mSSID, ok.mHotsportInfo.mPassword, ok.mHotsportInfo.mMoblieDataState, ok.mHotsportInfo.mHotspotIp));
            var failed = packager.unpackSetServerStateRespond(packager.packSetServerStateRespond(true, 100011, null));
            Assert.False(failed.mResult);
            Assert.Equal(100011, failed.mCode);
            Assert.Equal(7, packager.getOperationType(packager.packNotifyServerStateChanged(5)));
        }

        [Fact]
        public void FileShareRequestsAndRepliesRoundTrip()
        {
            var packager = new HwFileShareCommandPackager();
            // Pins the exact request bytes, so a change in the packager's byte layout fails here.
            Assert.Equal(new byte[] { 102, 1, 1, 1, 1 }, packager.packSetServerEnable(true, true));
            Assert.Equal(5, packager.getOperationType(packager.packPingWifi()));
            var info = new FileShareInfo("5000", "192.0.2.7", "42", "00112233445566778899AABBCCDDEEFF") { mPort1 = "5001", mFileTransPort = "5002" };
            var ok = packager.unpackSetServerStateRespond(packager.packSetServerEnableRespond(true, 100000, info));
            Assert.True(ok.mResult);
            Assert.Equal((info.mIP, info.mPort, info.mPort1, info.mFileTransPort, info.mUUID, info.mKey),
                (ok.mFileShareInfo.mIP, ok.mFileShareInfo.mPort, ok.mFileShareInfo.mPort1, ok.mFileShareInfo.mFileTransPort, ok.mFileShareInfo.mUUID, ok.mFileShareInfo.mKey));
            var failed = packager.unpackSetServerStateRespond(packager.packSetServerEnableRespond(true, 100008, null));
            Assert.False(failed.mResult);
            Assert.Equal(100008, failed.mCode);
            // A failed reply still yields a non-null mFileShareInfo, so callers need no null
            // check.
            Assert.NotNull(failed.mFileShareInfo);
            var ping = packager.unpackPingWifiRespond(packager.packPingWifiRespond(100000, new PingInfo { mIP = "192.0.2.7", mPort = "6000", mVersion = "1.2", mIsHotSpot = true }));
            Assert.True(ping.mResult && ping.mPingInfo.mIsHotSpot);
            Assert.Equal(("6000", "1.2"), (ping.mPingInfo.mPort, ping.mPingInfo.mVersion));
        }

        /// <summary>
        /// Records (eventType, payload) only for its own device, under a lock in case notifications
        /// come from another thread.
        /// </summary>
        private class Notifier : IHwNotifier
        {
            public readonly HwDevice Device;
            public readonly List<(int, object)> Events = new List<(int, object)>();
            public Notifier(HwDevice device) { Device = device; }
            public void onNotify(HwDevice device, int eventType, object obj)
            {
                if (device == Device) lock (Events) Events.Add((eventType, obj));
            }
        }

        /// <summary>Gives its bytes back in small pieces, then reports the remote closed; records what is sent.</summary>
        private class ScriptedChannel : ICommandChannel
        {
            /// <summary>
            /// receive hands back at most 3 bytes per call, so the router must join frames across
            /// reads. It returns 0 once the queue is empty, and the synchronous pump call below
            /// relies on that ending the pump.
            /// </summary>
            private readonly Queue<byte> mIncoming;
            public readonly List<byte[]> Sent = new List<byte[]>();
            public ScriptedChannel(IEnumerable<byte> incoming) { mIncoming = new Queue<byte>(incoming); }
            public string getMacString() => "001122334455";
            public string getName() => "phone";
            public int getType() => 1;
            public void close() { }
            public int send(byte[] buffer) { Sent.Add(buffer); return 0; }
            public int receive(byte[] buffer)
            {
                int n = 0;
                while (n < Math.Min(3, buffer.Length) && mIncoming.Count > 0) buffer[n++] = mIncoming.Dequeue();
                return n;
            }
        }

        /// <summary>
        /// Puts a 4-byte header before each message: two zero bytes, then the length as big-endian
        /// 16 bits. A 2-byte message gets 0,0,0,2, as the request at the Sent check shows.
        /// </summary>
        private static IEnumerable<byte> Frame(byte[] message) =>
            new byte[] { 0, 0, (byte)(message.Length >> 8), (byte)message.Length }.Concat(message);

        [Fact]
        public void RouterDeliversEachReplyOnlyToTheClientOfItsService()
        {
            var device = new HwDevice("phone", "001122334455");
            var hotspot = new Notifier(device);
            var fileShare = new Notifier(device);
            var hotspotClient = new HwHotsportClient(hotspot);
            var fileShareClient = new HwFileShareClient(fileShare);
            byte[] hotspotReply = new HwHotsportCommandPackager().packSetServerStateRespond(true, 100000, new HotsportInfo("AP", "pw", 0, "192.0.2.1"));
            // A file-share disable reply mixed into the same stream. Only the file-share notifier
            // may receive it.
            byte[] fileShareReply = new HwFileShareCommandPackager().packSetServerEnableRespond(false, 100000, null);
            var channel = new ScriptedChannel(Frame(hotspotReply).Concat(Frame(fileShareReply)));

            CommandRouter.Instance.attach(device, channel);
            Assert.Equal(0, hotspotClient.setServerEnabled(true, device));
            Assert.Equal(new byte[] { 0, 0, 0, 2, 101, 1 }, channel.Sent.Single());
            // Runs on the test thread and returns after both frames are read and the channel
            // drains.
            CommandRouter.Instance.pump(device, channel);
            CommandRouter.Instance.detach(device);

            // Each notifier got exactly one event, so neither reply leaked to the other service's
            // client.
            var (type, info) = Assert.Single(hotspot.Events);
            Assert.Equal(HwHotsportEventType.EVENT_TYPE_HOTSPORT_ENABLE_SUCCESSFULL, type);
            Assert.Equal("AP", ((HotsportInfo)info).mSSID);
            Assert.Equal((HwFileShareEventType.EVENT_TYPE_FILESHARE_DISABLE_SUCCESSFULL, (object)100000), Assert.Single(fileShare.Events));
            // After detach the device has no channel, and the client's send reports -1.
            Assert.Equal(-1, fileShareClient.pingWifi(device));
        }
    }
}
