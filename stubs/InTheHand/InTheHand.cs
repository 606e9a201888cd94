// Stand-in for InTheHand.Net (32feet.NET) and this PC's Bluetooth radio: the radio, discovery, pairing state and
// RFCOMM connect, with only the members MateTrans calls.
// MATETRANS_BT_DEVICES names the phones in range: "name=AABBCCDDEEFF@127.0.0.1:port;..."; Connect opens a TCP stream
// to the named endpoint (the phone stand-in). MATETRANS_BT_RADIO=off means there is no radio; any other value names
// it (default: the machine name). Pairings and remembered devices are kept, as the system keeps them, in the file
// MateTrans-bluetooth.txt in the local application data folder, and read back by the next process.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;

namespace InTheHand.Net
{
    public sealed class BluetoothAddress
    {
        private readonly long mValue;
        public BluetoothAddress(long address) { mValue = address; }
        public long ToInt64() => mValue;
        public override string ToString() => mValue.ToString("X12");
        public override bool Equals(object o) => o is BluetoothAddress a && a.mValue == mValue;
        public override int GetHashCode() => mValue.GetHashCode();
        public static bool operator ==(BluetoothAddress a, BluetoothAddress b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(BluetoothAddress a, BluetoothAddress b) => !(a == b);

        /// <summary>12 hex digits, with or without colons.</summary>
        public static bool TryParse(string s, out BluetoothAddress result)
        {
            string hex = (s ?? "").Replace(":", "");
            result = hex.Length == 12 && long.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out long v) ? new BluetoothAddress(v) : null;
            return result != null;
        }
    }

    public class BluetoothEndPoint
    {
        public BluetoothEndPoint(BluetoothAddress address, Guid service) { Address = address; Service = service; }
        public BluetoothAddress Address { get; }
        public Guid Service { get; }
    }
}

namespace InTheHand.Net.Bluetooth
{
    /// <summary>The air around this PC: the phones the setting names, and what this radio knows of them.</summary>
    internal static class Air
    {
        private static readonly string sStore = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "MateTrans-bluetooth.txt");
        private static readonly string[] sSaved = File.Exists(sStore) ? File.ReadAllLines(sStore) : new string[0];
        internal static readonly HashSet<long> Paired = Load(0), Remembered = Load(1);
        internal static readonly Dictionary<long, int> Links = new Dictionary<long, int>();

        internal static Dictionary<long, (string Name, string Host, int Port)> Phones()
        {
            var phones = new Dictionary<long, (string, string, int)>();
            foreach (string entry in (Environment.GetEnvironmentVariable("MATETRANS_BT_DEVICES") ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int at = entry.IndexOf('@'), colon = entry.LastIndexOf(':'), eq = at > 0 ? entry.LastIndexOf('=', at) : -1;
                if (eq > 0 && at > eq && colon > at && BluetoothAddress.TryParse(entry.Substring(eq + 1, at - eq - 1), out var a) && int.TryParse(entry.Substring(colon + 1), out int port))
                    phones[a.ToInt64()] = (entry.Substring(0, eq).Trim(), entry.Substring(at + 1, colon - at - 1), port);
            }
            return phones;
        }

        internal static bool Has(HashSet<long> set, BluetoothAddress a) { lock (set) return set.Contains(a.ToInt64()); }

        /// <summary>Line 0 of the store lists the paired devices, line 1 the remembered ones.</summary>
        private static HashSet<long> Load(int line) =>
            new HashSet<long>(sSaved.Skip(line).Take(1).SelectMany(l => l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).Select(a => long.Parse(a, NumberStyles.AllowHexSpecifier)));

        internal static void Save()
        {
            lock (Paired) lock (Remembered) File.WriteAllLines(sStore, new[] { string.Join(" ", Paired.Select(a => a.ToString("X12"))), string.Join(" ", Remembered.Select(a => a.ToString("X12"))) });
        }
    }

    public class BluetoothRadio
    {
        public static BluetoothRadio PrimaryRadio => Environment.GetEnvironmentVariable("MATETRANS_BT_RADIO") == "off" ? null : new BluetoothRadio();
        public string Name => Environment.GetEnvironmentVariable("MATETRANS_BT_RADIO") is string n && n.Length > 0 ? n : Environment.MachineName;
    }

    public enum DeviceClass { Miscellaneous = 0, Computer = 0x100, Phone = 0x200 }

    public class ClassOfDevice
    {
        public ClassOfDevice(uint cod) { Value = cod; }
        public uint Value { get; }
        public DeviceClass MajorDevice => (DeviceClass)(Value & 0x1F00);
    }

    public static class BluetoothSecurity
    {
        /// <summary>Pairs with a phone in range. Without a pin the registered authentication handlers must confirm.</summary>
        public static bool PairRequest(BluetoothAddress device, string pin)
        {
            if (!Air.Phones().ContainsKey(device.ToInt64()))
                return false;
            // A device not named in MATETRANS_BT_DEVICES fails at once, and a given pin is never
            // checked against anything, so any pin pairs a phone in range.
            if (pin == null)
            {
                var e = new BluetoothWin32AuthenticationEventArgs(new BluetoothDeviceInfo(device));
                BluetoothWin32Authentication.Raise(e);
                if (!e.Confirm)
                    return false;
            }
            lock (Air.Paired) Air.Paired.Add(device.ToInt64());
            Air.Save();
            return true;
        }

        public static bool RemoveDevice(BluetoothAddress device)
        {
            bool removed;
            lock (Air.Paired) removed = Air.Paired.Remove(device.ToInt64());
            Air.Save();
            return removed;
        }
    }

    public class BluetoothWin32AuthenticationEventArgs : EventArgs
    {
        internal BluetoothWin32AuthenticationEventArgs(BluetoothDeviceInfo device) { Device = device; }
        public BluetoothDeviceInfo Device { get; }
        public bool Confirm { get; set; }
        /// <summary>
        /// Every detail of the request is fixed: attempt 1, Just Works numeric comparison, and no
        /// passkey, pin or native error. 32feet fills these from the system's pairing request.
        /// </summary>
        public int AttemptNumber { get; } = 1;
        public string AuthenticationMethod => "NumericComparison";
        public string AuthenticationRequirements => "MITMProtectionNotRequired";
        public bool CallbackWithResult { get; }
        public bool CannotSendAnotherResponse { get; }
        public string IoCapability => "NoInputNoOutput";
        public bool JustWorksNumericComparison => true;
        public uint? NumberOrPasskey { get; }
        public string NumberOrPasskeyAsString => NumberOrPasskey?.ToString("D6");
        public string Pin { get; }
        public int PreviousNativeErrorCode { get; }
        public uint PreviousNativeErrorCodeAsUnsigned => (uint)PreviousNativeErrorCode;
        public uint? ResponseNumberOrPasskey { get; }
    }

    public class BluetoothWin32Authentication : IDisposable
    {
        private static readonly List<BluetoothWin32Authentication> sLive = new List<BluetoothWin32Authentication>();
        private readonly EventHandler<BluetoothWin32AuthenticationEventArgs> mHandler;
        public BluetoothWin32Authentication(EventHandler<BluetoothWin32AuthenticationEventArgs> handler) { mHandler = handler; lock (sLive) sLive.Add(this); }
        public void Dispose() { lock (sLive) sLive.Remove(this); }
        internal static void Raise(BluetoothWin32AuthenticationEventArgs e)
        {
            BluetoothWin32Authentication[] live;
            lock (sLive) live = sLive.ToArray();
            foreach (var a in live) a.mHandler(a, e);
        }
    }
}

namespace InTheHand.Net.Sockets
{
    public class BluetoothDeviceInfo
    {
        public BluetoothDeviceInfo(BluetoothAddress address)
        {
            DeviceAddress = address;
            // An unknown device is named by its address, as the radio shows it.
            DeviceName = string.Join(":", Enumerable.Range(0, 6).Select(i => address.ToString().Substring(i * 2, 2)));
            Refresh();
        }

        public BluetoothAddress DeviceAddress { get; }
        public string DeviceName { get; set; }
        public ClassOfDevice ClassOfDevice { get; private set; } = new ClassOfDevice(0);
        public bool Authenticated => Air.Has(Air.Paired, DeviceAddress);
        /// <summary>
        /// Counts only the links this process opened through BluetoothClient.Connect and has not
        /// yet disposed, so a phone linked by another program reads as not connected, while 32feet
        /// reports the system's connection state.
        /// </summary>
        public bool Connected { get { lock (Air.Links) return Air.Links.TryGetValue(DeviceAddress.ToInt64(), out int n) && n > 0; } }

        /// <summary>A phone in range tells its name and class (a smartphone).</summary>
        public void Refresh()
        {
            if (Air.Phones().TryGetValue(DeviceAddress.ToInt64(), out var p))
            {
                DeviceName = p.Name;
                ClassOfDevice = new ClassOfDevice(0x20C);
            }
        }
    }

    public class BluetoothClient : IDisposable
    {
        private TcpClient mTcp;
        private bool mLinked;

        public BluetoothEndPoint RemoteEndPoint { get; private set; }
        public string RemoteMachineName => new BluetoothDeviceInfo(RemoteEndPoint.Address).DeviceName;

        /// <summary>unknown: run an inquiry, which finds the phones in range; authenticated/remembered: the paired
        /// devices and those an earlier inquiry found.</summary>
        public BluetoothDeviceInfo[] DiscoverDevices(int maxDevices, bool authenticated, bool remembered, bool unknown)
        {
            var found = new List<long>();
            if (unknown)
            {
                // The inquiry returns at once with exactly the phones in the setting and adds them
                // to the remembered set that later calls and the next process read.
                lock (Air.Remembered) foreach (long a in Air.Phones().Keys) { found.Add(a); Air.Remembered.Add(a); }
                Air.Save();
            }
            if (authenticated) lock (Air.Paired) found.AddRange(Air.Paired);
            if (remembered) lock (Air.Remembered) found.AddRange(Air.Remembered);
            return found.Distinct().Take(maxDevices).Select(a => new BluetoothDeviceInfo(new BluetoothAddress(a))).ToArray();
        }

        /// <summary>A device out of range times out (WSAETIMEDOUT); a phone that does not listen refuses.</summary>
        public void Connect(BluetoothEndPoint remoteEP)
        {
            if (!Air.Phones().TryGetValue(remoteEP.Address.ToInt64(), out var p))
                throw new SocketException(10060);
            // The Guid in remoteEP.Service is ignored: the stream is plain TCP to the host and
            // port from the setting, where 32feet opens an RFCOMM channel to that service.
            mTcp = new TcpClient();
            mTcp.Connect(p.Host, p.Port);
            RemoteEndPoint = remoteEP;
            lock (Air.Links) Air.Links[remoteEP.Address.ToInt64()] = (Air.Links.TryGetValue(remoteEP.Address.ToInt64(), out int n) ? n : 0) + 1;
            mLinked = true;
        }

        public NetworkStream GetStream() => mTcp.GetStream();

        public void Close() => Dispose();

        public void Dispose()
        {
            lock (Air.Links)
                if (mLinked) { Air.Links[RemoteEndPoint.Address.ToInt64()]--; mLinked = false; }
            mTcp?.Close();
        }
    }
}
