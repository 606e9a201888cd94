// Stand-in for the phone (a device): its control side. Answers the link handshake (refused with --refuse), file share on/off and the Wi-Fi ping with the
// project's own packager, hot data on/off (hotspot ops 8/9, refused while its mobile data is off) and the PC's
// auto-connect state (11/12), sends its own notices (Notice), and runs the heartbeat peer that SessionLiveDetector
// connects to on the test port (a beat every --heartbeat seconds, default 5). It prints what it was asked
// ("fileshare off" when the PC stops the file share, as its Close does; "hotdata on", "autoconnect off", ...).
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using com.galvorio.lynx.adapter.api;
using com.galvorio.lynx.connection;
using com.galvorio.lynx.service.fileshare;
using com.galvorio.lynx.service.hotsport;
using com.galvorio.lynx.util;

namespace Phone
{
    internal class LynxSide : IDataReceiver
    {
        private readonly TcpListener mLynx = new TcpListener(IPAddress.Loopback, 0);
        private readonly TcpListener mHeartbeat = new TcpListener(IPAddress.Loopback, 0);
        private readonly HwFileShareCommandPackager mPackager = new HwFileShareCommandPackager();
        private readonly HwConnectCommandPackager mConnectPackager = new HwConnectCommandPackager();
        private readonly HwHotsportCommandPackager mHotspotPackager = new HwHotsportCommandPackager();
        private readonly Hotspot mHotspot = new Hotspot();
        private static HwDevice sPc;

        internal int Port => ((IPEndPoint)mLynx.LocalEndpoint).Port;
        internal int TestPort => ((IPEndPoint)mHeartbeat.LocalEndpoint).Port;
        internal static volatile bool HotDataOn;

        internal LynxSide()
        {
            mLynx.Start();
            mHeartbeat.Start();
            CommandRouter.Instance.registerCommandReceiverObserver(this);
            Run(() => { while (true) { TcpClient client = mLynx.AcceptTcpClient(); Run(() => Serve(client)); } });
            Run(() => { while (true) { TcpClient client = mHeartbeat.AcceptTcpClient(); Run(() => Beat(client)); } });
        }

        internal static void Run(Action action)
        {
            new Thread(() => { try { action(); } catch (Exception) { } }) { IsBackground = true }.Start();
        }

        private void Serve(TcpClient client)
        {
            TcpChannel channel = new TcpChannel(client);
            HwDevice pc = new HwDevice("PC", ((IPEndPoint)client.Client.RemoteEndPoint).ToString());
            CommandRouter.Instance.attach(pc, channel);
            sPc = pc;
            CommandRouter.Instance.pump(pc, channel);
            CommandRouter.Instance.detach(pc);
            channel.close();
        }

        /// <summary>
        /// Sends a heartbeat (4 bytes, big-endian: 1 while hot data is on) every --heartbeat seconds and reads
        /// the PC's data-used reports until either side closes.
        /// </summary>
        private void Beat(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            int seconds = int.Parse(Program.Option("heartbeat", "5"));
            Run(() => { byte[] sink = new byte[64]; while (stream.Read(sink, 0, sink.Length) > 0) { } client.Close(); });
            while (client.Connected)
            {
                stream.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(HotDataOn ? 1 : 0)), 0, 4);
                Thread.Sleep(seconds * 1000);
            }
        }

        /// <summary>
        /// A hotspot message from the phone on its own (op 9 hot data off, 10 cancel connect, 12 hot data closed) to the
        /// PC last connected.
        /// </summary>
        internal static void Notice(int operation)
        {
            if (operation != 10)
                HotDataOn = false;
            Console.WriteLine("notice " + operation + ": " + CommandRouter.Instance.send(sPc, new byte[] { 101, (byte)operation }));
        }

        public void receive(HwDevice remotDevice, int length, byte[] buffer)
        {
            int hotspotOperation = mHotspotPackager.getOperationType(buffer);
            if (hotspotOperation == 8 || hotspotOperation == 9)
            {
                HotDataOn = hotspotOperation == 8 && Hotspot.MobileData;
                Console.WriteLine("hotdata " + (HotDataOn ? "on" : "off"));
                CommandRouter.Instance.send(remotDevice, mHotspotPackager.packSetHotDataState(HotDataOn));
            }
            else if (hotspotOperation == 11 || hotspotOperation == 12)
            {
                Console.WriteLine("autoconnect " + (hotspotOperation == 11 ? "on" : "off"));
            }
            if (mConnectPackager.getOperationType(buffer) == 1)
            {
                CommandRouter.Instance.send(remotDevice, mConnectPackager.packConnectRespond(Program.Options.ContainsKey("refuse") ? 100011 : HwConnectCommandPackager.ACCEPTED));
            }
            switch (mPackager.getOperationType(buffer))
            {
                case 1:
                    bool encrypt = new TlvUtils().builderTlvList(HEXUtils.byteToHex(buffer).Substring(4)).tlvs.Any(t => t.Tag == "01" && t.Value == "01");
                    CommandRouter.Instance.send(remotDevice, mPackager.packSetServerEnableRespond(true, 100000, FileShare.Start(encrypt)));
                    break;
                case 2:
                    Console.WriteLine("fileshare off");
                    FileShare.Stop();
                    CommandRouter.Instance.send(remotDevice, mPackager.packSetServerEnableRespond(false, 100000, null));
                    break;
                case 5:
                    PingInfo ping = new PingInfo { mIP = Program.Option("ip", "127.0.0.1"), mPort = TestPort.ToString(), mVersion = Program.Option("version", "1.0"), mIsHotSpot = Hotspot.Enabled };
                    CommandRouter.Instance.send(remotDevice, mPackager.packPingWifiRespond(100000, ping));
                    break;
            }
        }
    }

    /// <summary>
    /// The lynx stream as an ICommandChannel.
    /// </summary>
    internal class TcpChannel : ICommandChannel
    {
        private readonly TcpClient mClient;

        internal TcpChannel(TcpClient client)
        {
            mClient = client;
        }

        public string getMacString() => Program.Option("mac", "AABBCCDDEEFF");
        public string getName() => Program.Option("name", "Phone");
        public int getType() => 1;
        public void close() => mClient.Close();

        public int receive(byte[] buffer)
        {
            try { return mClient.GetStream().Read(buffer, 0, buffer.Length); } catch (Exception) { return -1; }
        }

        public int send(byte[] buffer)
        {
            try { mClient.GetStream().Write(buffer, 0, buffer.Length); return 0; } catch (Exception) { return -1; }
        }
    }
}
