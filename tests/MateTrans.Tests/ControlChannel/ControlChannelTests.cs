/*
 * Checks four parts of the control channel without the phone process: the subnet test behind the
 * same-network check, a Bluetooth scan whose results come from the MATETRANS_BT_DEVICES list, the
 * device database's name handling, and a lynx connect against a loopback TCP listener that plays
 * the phone. Devices in that list are written as Name=MAC@host:port entries separated by
 * semicolons. Each test sets the variables it depends on before the calls that read them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using com.galvorio.lynx.adapter.api;
using com.galvorio.lynx.connection;
using ContralChannelLibrary;
using InTheHand.Net;
using InTheHand.Net.Sockets;
using Xunit;

namespace MateTrans.Tests.ControlChannel
{
    [Collection(PhoneCollection.Name)]
    public class ControlChannelTests
    {
        [Theory]
        [InlineData("192.168.43.10", "255.255.255.0", "192.168.43.1", true)]
        [InlineData("192.168.1.10", "255.255.255.0", "192.168.43.1", false)]
        public void SameWlanIsTheSubnetOfALocalAddress(string local, string mask, string phone, bool same)
        {
            Assert.Equal(same, NetworkDetector.InSubnet(IPAddress.Parse(local), IPAddress.Parse(mask), IPAddress.Parse(phone)));
        }

        /// <summary>
        /// With the radio variable unset, both listed devices are expected by name with COMPLETED;
        /// set to off, the scan must end in ERROR with no named device.
        /// </summary>
        [Theory]
        [InlineData(null, "A=C1B2C3D4E5F6@127.0.0.1:1;B=D1B2C3D4E5F6@127.0.0.1:2", ActionStatus.COMPLETED, "A,B")]
        [InlineData("off", "A=C1B2C3D4E5F6@127.0.0.1:1", ActionStatus.ERROR, "")]
        public void ScanListsThePhonesInRangeOrFailsWithTheRadioOff(string radio, string devices, ActionStatus status, string names)
        {
            Environment.SetEnvironmentVariable("MATETRANS_BT_RADIO", radio);
            Environment.SetEnvironmentVariable("MATETRANS_BT_DEVICES", devices);
            BlockingCollection<(ActionStatus, List<BTDeviceInfo>)> scans = new BlockingCollection<(ActionStatus, List<BTDeviceInfo>)>();
            Manager manager = new Manager();
            // Only SCAN events past RUNNING are queued, so the first item taken is the scan's
            // final status and its device list.
            manager.Register((code, st, parm) => { if (code == EventCode.SCAN && st != ActionStatus.RUNNING) scans.Add((st, (List<BTDeviceInfo>)parm)); });

            manager.Scan(true);

            // Fails if no final SCAN event arrives within 10 seconds.
            Assert.True(scans.TryTake(out var scan, 10000));
            Assert.Equal(status, scan.Item1);
            // Besides the phones in range, the list holds the devices paired or seen before.
            Assert.Equal(names, string.Join(",", scan.Item2.Select(d => d.Name).Where(n => !n.Contains(':')).OrderBy(n => n)));
            // An ERROR result must carry an empty list.
            Assert.True(status == ActionStatus.COMPLETED || scan.Item2.Count == 0);
            // Only the radio variable is reset; the device list stays as set, and the other tests
            // here that depend on it set it first.
            Environment.SetEnvironmentVariable("MATETRANS_BT_RADIO", null);
        }

        [Fact]
        public void DeviceRecordIsReadBackWithItsNameUnlessTheNameIsTheAddress()
        {
            // Empties the simulated device list before the database is used.
            Environment.SetEnvironmentVariable("MATETRANS_BT_DEVICES", "");
            BluetoothAddress address = new BluetoothAddress(0xA1B2C3D4E5F6);
            DeviceDatabase database = new DeviceDatabase();

            database.Store(new BluetoothDeviceInfo(address) { DeviceName = "Mate" });
            Assert.Equal("Mate", database.Read().DeviceName);

            // A name equal to the address written as a decimal number is not kept: the read-back
            // name must be whatever a fresh BluetoothDeviceInfo for the address reports.
            database.Store(new BluetoothDeviceInfo(address) { DeviceName = address.ToInt64().ToString() });
            Assert.Equal(new BluetoothDeviceInfo(address).DeviceName, database.Read().DeviceName);
        }

        /// <summary>
        /// Records every device list the stack reports; the lock keeps a callback on another thread
        /// from changing the list while the test counts or reads it.
        /// </summary>
        private class DeviceLists : IHwDeviceListener
        {
            public readonly List<List<HwDevice>> Seen = new List<List<HwDevice>>();
            public void onDeviceListChanged(List<HwDevice> devices) { lock (Seen) Seen.Add(devices); }
        }

        /// <summary>
        /// A phone on 127.0.0.1 answers the connect request with the given code, then drops the link.
        /// </summary>
        [Theory]
        [InlineData(100000, 0)]
        [InlineData(100011, 1)]
        public async Task LynxLinkAcceptedRefusedAndDropped(int answer, int expected)
        {
            // Port 0 lets the system pick a free port, read back from LocalEndpoint after Start.
            TcpListener phone = new TcpListener(IPAddress.Loopback, 0);
            phone.Start();
            Environment.SetEnvironmentVariable("MATETRANS_BT_DEVICES", "Phone=A1B2C3D4E5F6@127.0.0.1:" + ((IPEndPoint)phone.LocalEndpoint).Port);
            // The shared factory is given a CommandConnector before HwLynxStack is created.
            HwLynxPlatformAdapterFactory.getInstance().setBluetoothConnector(new CommandConnector());
            // Keeps the accepted link open until connectBluetooth has returned; releasing it lets
            // the using block close the socket, which is the drop the listener is expected to
            // report.
            SemaphoreSlim drop = new SemaphoreSlim(0);
            Task<byte[]> request = Task.Run(() =>
            {
                using (TcpClient link = phone.AcceptTcpClient())
                {
                    byte[] got = new byte[6];
                    // Read may return fewer bytes than asked, so the loop keeps reading until all
                    // six request bytes are in.
                    for (int n = 0; n < got.Length;) n += link.GetStream().Read(got, n, got.Length - n);
                    byte[] reply = new HwConnectCommandPackager().packConnectRespond(answer);
                    // The reply goes out behind a four-byte length prefix whose last byte carries
                    // the packaged reply's length.
                    link.GetStream().Write(new byte[] { 0, 0, 0, (byte)reply.Length }.Concat(reply).ToArray(), 0, reply.Length + 4);
                    drop.Wait(5000);
                    return got;
                }
            });
            DeviceLists lists = new DeviceLists();

            Assert.Equal(expected, new HwLynxStack(lists).connectBluetooth("A1B2C3D4E5F6"));
            drop.Release();

            Assert.Equal(new byte[] { 0, 0, 0, 2, 100, 1 }, await request);
            // An accepted link must produce 2 × (1 − 0) = 2 list changes and a refused one 2 × (1
            // − 1) = 0, so for the refused row the wait ends at once.
            SpinWait.SpinUntil(() => { lock (lists.Seen) return lists.Seen.Count == 2 * (1 - expected); }, 5000);
            // For an accepted link the first list holds only the phone's MAC, and the second, sent
            // after the drop, is empty.
            Assert.Equal(expected == 0 ? new[] { "A1B2C3D4E5F6:1", ":0" } : new string[0],
                lists.Seen.Select(l => string.Concat(l.Select(d => d.BtMacAddr)) + ":" + l.Count));
            phone.Stop();
        }
    }
}
