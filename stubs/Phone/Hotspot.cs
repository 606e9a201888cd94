// Stand-in for the phone (a device): its Wi-Fi hotspot, switched by the project's HwHotsportService (hotspot ops 1/2,
// answered with 3/4). An open hotspot is published as MAC.hotspot in MATETRANS_WIFI_DIR (ssid, key, auth, cipher), where
// the NativeWifi stand-in finds it, and the file is deleted when it closes. --ssid NAME (default NAME-hotspot), a fresh
// key each time; --no-hotspot: a phone without one (refused with 100002); --mobile-data off: its mobile data is off.
using System;
using System.IO;
using System.Linq;
using com.galvorio.lynx.connection;
using com.galvorio.lynx.service.hotsport;

namespace Phone
{
    internal class Hotspot : IHwHotsportHolder
    {
        internal static volatile bool Enabled;
        private static readonly Random sRandom = new Random();
        private readonly HwHotsportService mService;

        internal Hotspot()
        {
            mService = new HwHotsportService(this);
        }

        public HotsportInfo Info { get; private set; }

        internal static bool MobileData => Program.Option("mobile-data", "on") != "off";

        private static string FilePath => Path.Combine(Environment.GetEnvironmentVariable("MATETRANS_WIFI_DIR"), Program.Option("mac", "AABBCCDDEEFF") + ".hotspot");

        public void setEnabled(HwDevice remotDevice, bool enabled)
        {
            int failed = enabled ? HwHotsportEventType.EVENT_TYPE_HOTSPORT_ENABLE_FAILED : HwHotsportEventType.EVENT_TYPE_HOTSPORT_DISABLE_FAILED;
            if (enabled && Program.Options.ContainsKey("no-hotspot"))
            {
                mService.notify(remotDevice, failed, 100002);
                return;
            }
            try
            {
                if (enabled)
                {
                    string key = new string(Enumerable.Range(0, 12).Select(i => (char)('a' + sRandom.Next(26))).ToArray());
                    Info = new HotsportInfo(Program.Option("ssid", Program.Option("name", "Phone") + "-hotspot"), key, MobileData ? 1 : 0, Program.Option("ip", "127.0.0.1"));
                    File.WriteAllText(FilePath, "ssid=" + Info.mSSID + "\nkey=" + key + "\nauth=WPA2PSK\ncipher=AES\n");
                }
                else
                {
                    File.Delete(FilePath);
                    LynxSide.HotDataOn = false;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("hotspot failed: " + e.Message);
                mService.notify(remotDevice, failed, 100001);
                return;
            }
            Enabled = enabled;
            Console.WriteLine(enabled ? "hotspot on " + Info.mSSID : "hotspot off");
            mService.notify(remotDevice, enabled ? HwHotsportEventType.EVENT_TYPE_HOTSPORT_ENABLE_SUCCESSFULL : HwHotsportEventType.EVENT_TYPE_HOTSPORT_DISABLE_SUCCESSFULL, 100000);
        }
    }
}
