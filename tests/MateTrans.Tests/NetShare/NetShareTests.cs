using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using ContralChannelLibrary;
using MateTrans.Tests.ControlChannel;
using NativeWifi;
using Xunit;

namespace MateTrans.Tests.NetShare
{
    /// <summary>
    /// Sharing the phone's internet through Manager: the phone stand-in's hotspot, the NativeWifi stand-in's join, the
    /// route service stand-in and the TrafficStatistics stand-in (a packet socket: the tests run as root). The phone is at
    /// 127.0.0.1, so its traffic is this machine's loopback traffic.
    /// </summary>
    [Collection(PhoneCollection.Name)]
    public class NetShareTests
    {
        /// <summary>
        /// The route service stand-in, named by MATETRANS_ROUTE_SERVICE while it runs.
        /// </summary>
        private sealed class RouteService : IDisposable
        {
            private readonly Process mService = PhoneRig.StartStub("RouteService", new string[0]);

            public RouteService()
            {
                Environment.SetEnvironmentVariable("MATETRANS_ROUTE_SERVICE", mService.StandardOutput.ReadLine().Split(' ')[1]);
            }

            /// <summary>
            /// The routes it keeps after the next change.
            /// </summary>
            public string Routes() => mService.StandardOutput.ReadLine();

            /// <summary>
            /// The service runs until its stdin closes. The variable is cleared first, so a later
            /// rig finds no service named.
            /// </summary>
            public void Dispose()
            {
                Environment.SetEnvironmentVariable("MATETRANS_ROUTE_SERVICE", null);
                mService.StandardInput.Close();
                mService.WaitForExit();
            }
        }

        /// <summary>
        /// setenv changes the C library's environment, which Environment.SetEnvironmentVariable
        /// does not write on Unix. MATETRANS_CAPTURE_IF is set this way.
        /// </summary>
        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        [DllImport("libc")]
        private static extern int unsetenv(string name);

        /// <summary>
        /// Events is a copy of the events not yet taken by Wait, so this is the newest of them. It
        /// throws when there are none.
        /// </summary>
        private static (EventCode, ActionStatus, object) Last(PhoneRig rig) => rig.Events.Last();

        /// <summary>
        /// Sends bytes over loopback (to and from the phone's address) until the count passes the limit, or 15 s: bytes
        /// count once the phone's heartbeat has switched counting on.
        /// </summary>
        private static void Traffic(Manager manager, ulong limit)
        {
            // Port 0 lets the system choose a free loopback port.
            TcpListener sink = new TcpListener(IPAddress.Loopback, 0);
            sink.Start();
            using (TcpClient client = new TcpClient())
            {
                client.Connect((IPEndPoint)sink.LocalEndpoint);
                // The peer drains everything into Stream.Null, so the client's writes never block
                // on a full receive buffer.
                Task.Run(() => { using (TcpClient peer = sink.AcceptTcpClient()) peer.GetStream().CopyTo(Stream.Null); });
                // The loop writes 64 KiB every 10 ms until the counter passes the limit or 15 s
                // have gone by. For 1 MiB that takes at least 16 counted writes.
                for (Stopwatch time = Stopwatch.StartNew(); manager.TransferedBytes <= limit && time.ElapsedMilliseconds < 15000; Thread.Sleep(10))
                    client.GetStream().Write(new byte[65536], 0, 65536);
            }
            sink.Stop();
        }

        [Fact]
        public async Task InternetOnJoinsTheHotspotRoutesAndCounts()
        {
            using (RouteService route = new RouteService())
            using (PhoneRig rig = new PhoneRig())
            {
                rig.Connect();
                // The first call joins the phone's hotspot. The expected parameter is 100000, and
                // the phone's hotspot file carries the SSID built from the rig's name "Mate".
                await rig.Manager.OpenNetworkShare(false, true);
                Assert.Equal((EventCode.OPENNETSHARE_CONNECT_HOTSPOT, ActionStatus.COMPLETED, (object)100000), Last(rig));
                Assert.True(rig.Manager.IsConnectedAp());
                Assert.Contains("ssid=Mate-hotspot", File.ReadAllText(Path.Combine(rig.WifiDir, PhoneRig.Mac + ".hotspot")));

                // Already joined: hot data and the route through the phone.
                await rig.Manager.OpenNetworkShare(false, true);
                // The second call takes the already-joined path. Routes() blocks until the service
                // prints the line that follows the ENABLE for the phone's address 127.0.0.1.
                Assert.Equal((EventCode.OPENNETSHARE_CONNECT_HOTSPOT, ActionStatus.COMPLETED, (object)LYNX_RET_CODE.SUCESS_INTERNET_ENABLED), Last(rig));
                Assert.Equal("routes: 0.0.0.0 0.0.0.0 127.0.0.1", route.Routes());

                // The heartbeat must be running before Traffic, or no bytes are counted.
                rig.Manager.StartSessionDetector();
                // 1 << 20 is 1048576 bytes.
                Traffic(rig.Manager, 1 << 20);
                Assert.True(rig.Manager.TransferedBytes > 1 << 20, "counted " + rig.Manager.TransferedBytes);
            }
        }

        /// <summary>
        /// Internet off drops the route; past 2 MiB of the phone's data while it is off, the session ends.
        /// </summary>
        [Fact]
        public async Task InternetOffDropsTheRouteAndWarnsPastTheLimit()
        {
            using (RouteService route = new RouteService())
            using (PhoneRig rig = new PhoneRig())
            {
                rig.Connect();
                await rig.Manager.OpenNetworkShare(false, true);
                Assert.True(rig.Manager.EnableHotData());

                // DisableNetShare sends DISABLE. The service then prints "routes:" with nothing
                // after it, because its set is empty.
                Assert.True(await rig.Manager.DisableNetShare());
                Assert.Equal("routes:", route.Routes());

                rig.Manager.StartSessionDetector();
                // 2 << 20 is 2 MiB. Traffic stops once the counter passes it, and the interruption
                // event is then awaited for up to 15 s.
                Traffic(rig.Manager, 2 << 20);
                Assert.Equal(ChannelFailedCode.INTERNET_INTERRUPTED, rig.Wait(EventCode.CONTROLCHANNELSTATUS, ActionStatus.ERROR, 15000));
            }
        }

        [Fact]
        public async Task WithoutInternetReopensJoinsAndKeepsNoRoute()
        {
            using (RouteService route = new RouteService())
            using (PhoneRig rig = new PhoneRig())
            {
                rig.Connect();
                // This opens with file share on and internet off. The route line read next shows
                // that no gateway is kept.
                await rig.Manager.OpenNetworkShare(true, false);

                Assert.Equal((EventCode.FILESHARESTATUS, ActionStatus.COMPLETED, (object)false), Last(rig));
                Assert.Equal("routes:", route.Routes());
                Assert.True(rig.Manager.IsConnectedAp());
            }
        }

        [Fact]
        public void HotDataAndThePhoneNotices()
        {
            using (PhoneRig rig = new PhoneRig())
            {
                rig.Connect();
                Assert.True(rig.Manager.EnableHotData());
                // Each WaitPhoneSays reads the phone's output until the line appears, so it also
                // consumes the lines printed before it.
                rig.WaitPhoneSays("hotdata on");
                Assert.True(rig.Manager.SendHotDataState(false));
                rig.WaitPhoneSays("autoconnect off");

                // The phone sends these inputs as hotspot notices 9, 10 and 12. They reach the
                // Manager as the three events awaited below.
                rig.Tell("hotdata-off");
                rig.Wait(EventCode.OPENNETSHARE_ENABLE_HOTDATA, ActionStatus.DISABLED);
                rig.Tell("cancel");
                rig.Wait(EventCode.CANCELCONNECTED, ActionStatus.DISABLED);
                rig.Tell("hotdata-close");
                rig.Wait(EventCode.CLOSENETSHARE, ActionStatus.CLOSED);
            }
        }

        /// <summary>
        /// The phone closes its hotspot, the profile goes, and the PC is back on the network it was on.
        /// </summary>
        [Fact]
        public async Task DisconnectWifiBringsThePreviousNetworkBack()
        {
            using (PhoneRig rig = new PhoneRig())
            {
                WlanClient.WlanInterface wifi = new WlanClient().Interfaces[0];
                // This writes a Home network's file beside the phone's own .hotspot file, in the
                // same ssid= and key= line format. It then saves and joins a WPA2 profile for it,
                // so a previous network exists to return to.
                File.WriteAllText(Path.Combine(rig.WifiDir, "home.hotspot"), "ssid=Home\nkey=homekey12\n");
                wifi.SetProfile(Wlan.WlanProfileFlags.AllUser, "<WLANProfile><name>Home</name><SSIDConfig><SSID><hex>486F6D65</hex></SSID></SSIDConfig>"
                    + "<MSM><security><authEncryption><authentication>WPA2PSK</authentication><encryption>AES</encryption></authEncryption>"
                    + "<sharedKey><keyMaterial>homekey12</keyMaterial></sharedKey></security></MSM></WLANProfile>", true);
                wifi.Connect(Wlan.WlanConnectionMode.Profile, Wlan.Dot11BssType.Any, "Home");
                rig.Connect();
                await rig.Manager.OpenNetworkShare(false, true);
                Assert.Equal("Mate-hotspot", wifi.CurrentConnection.profileName);
                Assert.True(await rig.Manager.IsSameWlan());

                // After this call the phone reports its hotspot off, the PC rejoins Home within 5
                // s, and the phone's hotspot file and the Mate-hotspot profile are gone.
                rig.Manager.DisconnectWifi();

                rig.WaitPhoneSays("hotspot off");
                Assert.True(SpinWait.SpinUntil(() => wifi.CurrentConnection.profileName == "Home", 5000));
                Assert.False(File.Exists(Path.Combine(rig.WifiDir, PhoneRig.Mac + ".hotspot")));
                Assert.Throws<Win32Exception>(() => wifi.GetProfileXml("Mate-hotspot"));
                // This removes the network this test added.
                wifi.Disconnect();
                wifi.DeleteProfile("Home");
            }
        }

        /// <summary>
        /// Without the route service (1005 when internet is asked on an open share, 1004 without internet), with the packet
        /// capture failing (1007), with a phone that has no hotspot or no mobile data.
        /// </summary>
        [Theory]
        [InlineData("", true, true, false, EventCode.OPENNETSHARE_CONNECT_HOTSPOT, ActionStatus.ERROR, 1005)]
        [InlineData("", false, false, false, EventCode.OPENNETSHARE_CONNECT_HOTSPOT, ActionStatus.ERROR, 1004)]
        [InlineData("", true, false, true, EventCode.OPENNETSHARE_CONNECT_HOTSPOT, ActionStatus.ERROR, 1007)]
        [InlineData("--no-hotspot", true, false, false, EventCode.OPENNETSHARE_CONNECT_HOTSPOT, ActionStatus.ERROR, 100002)]
        [InlineData("--mobile-data off", true, true, false, EventCode.OPENNETSHARE_ENABLE_HOTDATA, ActionStatus.DISABLED, null)]
        public async Task NetShareFailures(string phone, bool internet, bool again, bool noCapture, EventCode code, ActionStatus status, object parm)
        {
            // RemoveEmptyEntries turns "" into no arguments and "--mobile-data off" into two.
            using (PhoneRig rig = new PhoneRig(phone.Split(' ', StringSplitOptions.RemoveEmptyEntries)))
            {
                // No route service runs in these cases. Clearing the variable keeps the Manager
                // from being given an endpoint.
                Environment.SetEnvironmentVariable("MATETRANS_ROUTE_SERVICE", null);
                rig.Connect();
                // When set, the first call joins the hotspot, so the call under test takes the
                // already-joined path. In the 1005 case that path needs the route service.
                if (again)
                    await rig.Manager.OpenNetworkShare(false, internet);
                if (noCapture)
                    setenv("MATETRANS_CAPTURE_IF", "none0", 1);
                try
                {
                    await rig.Manager.OpenNetworkShare(false, internet);
                }
                finally
                {
                    // The finally block clears the variable even when the call throws, so later
                    // tests capture normally.
                    unsetenv("MATETRANS_CAPTURE_IF");
                }

                // The tuple compares its object member with Equals against the boxed int from the
                // data row. In the mobile-data row that value is null.
                Assert.Equal((code, status, parm), Last(rig));
            }
        }
    }
}
