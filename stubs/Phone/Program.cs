// Stand-in for the phone (a device): one program that answers the lynx protocol as the phone side over TCP on
// this machine (the Bluetooth stand-in's BluetoothClient.Connect opens that stream), runs the heartbeat peer of
// SessionLiveDetector and serves an MTP session for a folder.
// Usage: Phone [--name N] [--mac AABBCCDDEEFF] [--refuse] [--ip ADDRESS] [--version 1.0] [--folder DIR]
//              [--ssid NAME] [--no-hotspot] [--mobile-data off]
// It prints "lynx 127.0.0.1:PORT" and the other endpoints it listens on, then runs until stdin closes. A line on stdin
// sends a notice of the phone's own: "hotdata-off" (hotspot op 9), "cancel" (10), "hotdata-close" (12).
using System;
using System.Collections.Generic;

namespace Phone
{
    internal static class Program
    {
        internal static Dictionary<string, string> Options = new Dictionary<string, string>();

        internal static string Option(string name, string defaultValue)
        {
            return Options.TryGetValue(name, out string value) ? value : defaultValue;
        }

        private static void Main(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                bool flag = i + 1 == args.Length || args[i + 1].StartsWith("--");
                Options[args[i].TrimStart('-')] = flag ? "true" : args[++i];
            }
            LynxSide lynx = new LynxSide();
            Console.WriteLine("lynx 127.0.0.1:" + lynx.Port);
            Console.WriteLine("heartbeat 127.0.0.1:" + lynx.TestPort);
            Console.Out.Flush();
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                switch (line.Trim())
                {
                    case "hotdata-off": LynxSide.Notice(9); break;
                    case "cancel": LynxSide.Notice(10); break;
                    case "hotdata-close": LynxSide.Notice(12); break;
                }
                Console.Out.Flush();
            }
        }
    }
}
