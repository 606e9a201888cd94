using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace ContralChannelLibrary
{
    /// <summary>
    /// Whether this PC shares a network with the phone.
    /// </summary>
    internal static class NetworkDetector
    {
        /// <summary>
        /// Some working IPv4 interface is in the same subnet as ip. Linux reports loopback and tunnels as Unknown, not Up.
        /// </summary>
        public static bool IsSameWlan(string ip)
        {
            IPAddress target;
            if (!IPAddress.TryParse(ip ?? "", out target) || target.AddressFamily != AddressFamily.InterNetwork)
            {
                return false;
            }
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up || n.OperationalStatus == OperationalStatus.Unknown)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Any(u => u.Address.AddressFamily == AddressFamily.InterNetwork && InSubnet(u.Address, u.IPv4Mask, target));
        }

        /// <summary>
        /// In the same subnet, and the phone answers on its test port.
        /// </summary>
        public static async Task<bool> IsSameWlan(Func<string, int, Task<bool>> connect, string ip, int port)
        {
            return IsSameWlan(ip) && await connect(ip, port);
        }

        public static bool IsWiFiConnected()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Any(n => n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 && n.OperationalStatus == OperationalStatus.Up);
        }

        internal static bool InSubnet(IPAddress local, IPAddress mask, IPAddress ip)
        {
            byte[] a = local.GetAddressBytes(), m = mask.GetAddressBytes(), b = ip.GetAddressBytes();
            return Enumerable.Range(0, 4).All(i => (a[i] & m[i]) == (b[i] & m[i]));
        }
    }
}
