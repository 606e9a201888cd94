// Stand-in for NativeWifi (the Managed Wifi API over wlanapi.dll, in the fork MateTrans uses) and this PC's Wi-Fi
// adapter: interfaces, radio state, scan, profiles, connect/disconnect and their notifications.
// MATETRANS_WIFI_DIR names a folder that stands for the air: each phone stand-in publishes its hotspot there as a file
// "*.hotspot" of key=value lines: ssid, key (empty or missing: an open network), auth (WPAPSK or WPA2PSK, default
// WPA2PSK), cipher (TKIP or AES, default AES). A profile joins a hotspot only when its SSID, key, authentication and
// encryption all match. Without the setting there is no Wi-Fi adapter. MATETRANS_WIFI_RADIO=off starts the radio off.
// The adapter's state (radio, profiles, connection) is one per process; notifications go to the interface object
// through which the operation was called.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;

namespace NativeWifi
{
    public static class Wlan
    {
        public enum WlanNotificationSource { None = 0, ACM = 8 }
        public enum WlanNotificationCodeAcm { ScanComplete = 7, ScanFail = 8, ConnectionStart = 9, ConnectionComplete = 10, ConnectionAttemptFail = 11, Disconnected = 21 }
        public enum WlanInterfaceState { NotReady = 0, Connected = 1, Disconnecting = 3, Disconnected = 4, Associating = 5 }
        public enum WlanConnectionMode { Profile = 0, TemporaryProfile = 1 }
        public enum Dot11BssType { Any = 3 }
        [Flags] public enum WlanProfileFlags { AllUser = 0 }
        public enum Dot11AuthAlgorithm { IEEE80211_Open = 1, WPA_PSK = 4, RSNA_PSK = 7 }
        public enum Dot11CipherAlgorithm { None = 0, TKIP = 2, CCMP = 4, WEP = 0x101 }
        public enum DOT11_RADIO_STATE { dot11_radio_state_unknown = 0, dot11_radio_state_on = 1, dot11_radio_state_off = 2 }
        public enum WlanIntfOpcode { RadioState = 4 }

        public struct WlanNotificationData { public WlanNotificationSource notificationSource; public int notificationCode; }
        public struct WlanConnectionNotificationData { public string profileName; }
        public struct Dot11Ssid { public uint SSIDLength; public byte[] SSID; }
        public struct WlanAssociationAttributes { public Dot11Ssid dot11Ssid; }
        public struct WlanConnectionAttributes { public WlanInterfaceState isState; public string profileName; public WlanAssociationAttributes wlanAssociationAttributes; }
        public struct WlanAvailableNetwork
        {
            public string profileName;
            public Dot11Ssid dot11Ssid;
            public bool securityEnabled;
            public Dot11AuthAlgorithm dot11DefaultAuthAlgorithm;
            public Dot11CipherAlgorithm dot11DefaultCipherAlgorithm;
        }
        [StructLayout(LayoutKind.Sequential)]
        public struct WLAN_PHY_RADIO_STATE { public uint dwPhyIndex; public DOT11_RADIO_STATE dot11SoftwareRadioState; public DOT11_RADIO_STATE dot11HardwareRadioState; }

        /// <summary>Only the radio state is settable; returns 0, or ERROR_INVALID_PARAMETER (87).</summary>
        public static int WlanSetInterface(IntPtr clientHandle, Guid interfaceGuid, WlanIntfOpcode opCode, uint dataSize, IntPtr pData, IntPtr pReserved)
        {
            if (interfaceGuid != WlanClient.WlanInterface.Guid || opCode != WlanIntfOpcode.RadioState || dataSize < Marshal.SizeOf<WLAN_PHY_RADIO_STATE>())
                return 87;
            WlanClient.WlanInterface.Radio = Marshal.PtrToStructure<WLAN_PHY_RADIO_STATE>(pData).dot11SoftwareRadioState;
            return 0;
        }

        internal static Dot11Ssid Ssid(string s) { byte[] b = Encoding.UTF8.GetBytes(s ?? ""); return new Dot11Ssid { SSID = b, SSIDLength = (uint)b.Length }; }
    }

    public class WlanClient : IDisposable
    {
        /// <summary>
        /// This stub uses a fixed value here, while the Managed Wifi API holds the handle that
        /// WlanOpenHandle gave it. Dispose below releases nothing, while the library's Dispose
        /// closes that handle.
        /// </summary>
        public IntPtr ClientHandle { get; } = new IntPtr(1);
        public WlanInterface[] Interfaces => WlanInterface.Air == null ? new WlanInterface[0] : new[] { new WlanInterface() };
        public void Dispose() { }

        public class WlanInterface
        {
            internal static readonly Guid Guid = new Guid("b216d873-4596-4bbf-a963-37808e5afa9a");
            internal static volatile Wlan.DOT11_RADIO_STATE Radio = Environment.GetEnvironmentVariable("MATETRANS_WIFI_RADIO") == "off" ? Wlan.DOT11_RADIO_STATE.dot11_radio_state_off : Wlan.DOT11_RADIO_STATE.dot11_radio_state_on;
            private static readonly Dictionary<string, string> sProfiles = new Dictionary<string, string>();
            private static string sProfile, sSsid;   // the current connection, null when disconnected

            internal static string Air => Environment.GetEnvironmentVariable("MATETRANS_WIFI_DIR");

            public delegate void WlanNotificationEventHandler(Wlan.WlanNotificationData notifyData);
            public delegate void WlanConnectionNotificationEventHandler(Wlan.WlanNotificationData notifyData, Wlan.WlanConnectionNotificationData connNotifyData);
            public event WlanNotificationEventHandler WlanNotification;
            public event WlanConnectionNotificationEventHandler WlanConnectionNotification;

            public Guid InterfaceGuid => Guid;
            public Wlan.DOT11_RADIO_STATE RadioState => Radio;
            public Wlan.WlanInterfaceState InterfaceState { get { lock (sProfiles) return sSsid != null ? Wlan.WlanInterfaceState.Connected : Wlan.WlanInterfaceState.Disconnected; } }

            public Wlan.WlanConnectionAttributes CurrentConnection
            {
                get
                {
                    lock (sProfiles)
                        return new Wlan.WlanConnectionAttributes { isState = InterfaceState, profileName = sProfile ?? "", wlanAssociationAttributes = { dot11Ssid = Wlan.Ssid(sSsid) } };
                }
            }

            private bool On => Radio == Wlan.DOT11_RADIO_STATE.dot11_radio_state_on;

            /// <summary>
            /// This stub notifies at once on the calling thread, while the library's Scan returns
            /// first and the outcome arrives later on a native notification thread. Here a radio
            /// that is off gives ScanFail.
            /// </summary>
            public void Scan() => Notify(On ? Wlan.WlanNotificationCodeAcm.ScanComplete : Wlan.WlanNotificationCodeAcm.ScanFail, null);

            /// <summary>The published hotspots; profileName is that of a stored profile for the SSID, else empty.</summary>
            public Wlan.WlanAvailableNetwork[] GetAvailableNetworkList(int flags)
            {
                // This stub ignores the flags argument, while the library passes it on to
                // WlanGetAvailableNetworkList.
                lock (sProfiles)
                    return Hotspots().Select(h => new Wlan.WlanAvailableNetwork
                    {
                        profileName = sProfiles.Where(p => Profile(p.Value)["ssid"] == h["ssid"]).Select(p => p.Key).FirstOrDefault() ?? "",
                        dot11Ssid = Wlan.Ssid(h["ssid"]),
                        securityEnabled = h["auth"] != "open",
                        dot11DefaultAuthAlgorithm = h["auth"] == "WPAPSK" ? Wlan.Dot11AuthAlgorithm.WPA_PSK : h["auth"] == "open" ? Wlan.Dot11AuthAlgorithm.IEEE80211_Open : Wlan.Dot11AuthAlgorithm.RSNA_PSK,
                        dot11DefaultCipherAlgorithm = h["cipher"] == "TKIP" ? Wlan.Dot11CipherAlgorithm.TKIP : h["cipher"] == "none" ? Wlan.Dot11CipherAlgorithm.None : Wlan.Dot11CipherAlgorithm.CCMP,
                    }).ToArray();
            }

            /// <summary>
            /// This stub only reads the XML for its fields, never checks it, and always returns 0.
            /// The library hands the profile to WlanSetProfile, which can reject it and give a
            /// reason code.
            /// </summary>
            public int SetProfile(Wlan.WlanProfileFlags flags, string profileXml, bool overwrite)
            {
                string name = Profile(profileXml)["name"];
                lock (sProfiles)
                {
                    if (!overwrite && sProfiles.ContainsKey(name))
                        throw new Win32Exception(183);   // ERROR_ALREADY_EXISTS
                    sProfiles[name] = profileXml;
                }
                return 0;
            }

            public string GetProfileXml(string profileName) { lock (sProfiles) return sProfiles.TryGetValue(profileName, out string x) ? x : throw new Win32Exception(1168); }

            public void DeleteProfile(string profileName) { lock (sProfiles) if (!sProfiles.Remove(profileName)) throw new Win32Exception(1168); }

            /// <summary>Profile mode takes a stored profile's name, TemporaryProfile the profile XML.</summary>
            public void Connect(Wlan.WlanConnectionMode mode, Wlan.Dot11BssType bssType, string profile) => Join(mode, profile);

            /// <summary>
            /// In this stub, Connect and this method both finish joining before they return, and
            /// both raise their notifications on the caller's thread. In the library, Connect is
            /// asynchronous. This stub also ignores connectTimeout and bssType.
            /// </summary>
            public bool ConnectSynchronously(Wlan.WlanConnectionMode mode, Wlan.Dot11BssType bssType, string profile, int connectTimeout, string ssid)
            {
                Join(mode, profile);
                lock (sProfiles) return sSsid == ssid;
            }

            public void Disconnect()
            {
                string was;
                lock (sProfiles) { was = sProfile; sProfile = sSsid = null; }
                if (was != null)
                    Notify(Wlan.WlanNotificationCodeAcm.Disconnected, was);
            }

            private void Join(Wlan.WlanConnectionMode mode, string profile)
            {
                string xml;
                lock (sProfiles) xml = mode == Wlan.WlanConnectionMode.Profile ? (sProfiles.TryGetValue(profile, out string x) ? x : null) : profile;
                var p = xml == null ? null : Profile(xml);
                string name = p?["name"] ?? profile;
                Notify(Wlan.WlanNotificationCodeAcm.ConnectionStart, name);
                if (p == null || !On || !Hotspots().Any(h => new[] { "ssid", "key", "auth", "cipher" }.All(k => h[k] == p[k])))
                {
                    Notify(Wlan.WlanNotificationCodeAcm.ConnectionAttemptFail, name);
                    return;
                }
                Disconnect();
                lock (sProfiles) { sProfile = name; sSsid = p["ssid"]; }
                Notify(Wlan.WlanNotificationCodeAcm.ConnectionComplete, name);
            }

            private void Notify(Wlan.WlanNotificationCodeAcm code, string profileName)
            {
                var data = new Wlan.WlanNotificationData { notificationSource = Wlan.WlanNotificationSource.ACM, notificationCode = (int)code };
                WlanNotification?.Invoke(data);
                if (profileName != null)
                    WlanConnectionNotification?.Invoke(data, new Wlan.WlanConnectionNotificationData { profileName = profileName });
            }

            /// <summary>A hotspot whose file goes while it is read (the phone closing it) is not there: no ssid.</summary>
            private static Dictionary<string, string> ReadHotspot(string file)
            {
                string[] lines;
                try { lines = File.ReadAllLines(file); } catch (FileNotFoundException) { lines = new string[0]; }
                var h = lines.Select(l => l.Split(new[] { '=' }, 2)).Where(kv => kv.Length == 2).ToDictionary(kv => kv[0].Trim(), kv => kv[1].Trim());
                h.TryGetValue("key", out string key);
                h["key"] = key ?? "";
                if (key == null || key.Length == 0) { h["auth"] = "open"; h["cipher"] = "none"; }
                if (!h.ContainsKey("auth")) h["auth"] = "WPA2PSK";
                if (!h.ContainsKey("cipher")) h["cipher"] = "AES";
                return h;
            }

            private IEnumerable<Dictionary<string, string>> Hotspots() =>
                !On || !Directory.Exists(Air) ? new Dictionary<string, string>[0] : Directory.GetFiles(Air, "*.hotspot").Select(ReadHotspot).Where(h => h.ContainsKey("ssid")).ToList();

            /// <summary>The fields of a WLAN profile that decide whether it joins a hotspot; the SSID from its hex form.</summary>
            private static Dictionary<string, string> Profile(string xml)
            {
                var d = XDocument.Parse(xml);
                string Tag(string n) => d.Descendants().FirstOrDefault(e => e.Name.LocalName == n)?.Value;
                string hex = Tag("hex") ?? "";
                return new Dictionary<string, string>
                {
                    ["name"] = Tag("name"),
                    ["ssid"] = Encoding.UTF8.GetString(Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray()),
                    ["key"] = Tag("keyMaterial") ?? "",
                    ["auth"] = Tag("authentication"),
                    ["cipher"] = Tag("encryption"),
                };
            }
        }
    }
}
