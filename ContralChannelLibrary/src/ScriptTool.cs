using System;
using System.Diagnostics;

namespace ContralChannelLibrary
{
    public static class ScriptTool
    {
        /// <summary>
        /// Marks the hotspot's Wi-Fi profile as metered, so that Windows Update spares the phone's data.
        /// </summary>
        public static void DisableAutoUpdate(string ssid)
        {
            RunCmd("netsh", "wlan set profileparameter name=\"" + ssid + "\" cost=Fixed");
        }

        /// <summary>
        /// Starts a hidden process and does not wait for it; a failure to start is only logged.
        /// </summary>
        public static void RunCmd(string exe, string args)
        {
            try
            {
                Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
            }
            catch (Exception e)
            {
                Log.Instance().Error("ScriptTool:RunCmd", exe + " " + args + ": " + e.Message);
            }
        }
    }
}
