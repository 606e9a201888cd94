using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ContralChannelLibrary;
using InTheHand.Net;
using InTheHand.Net.Sockets;
using Xunit;

namespace MateTrans.Tests.ControlChannel
{
    /// <summary>
    /// Tests that set the process-wide settings (MATETRANS_*) run one at a time in this collection.
    /// </summary>
    [CollectionDefinition(Name)]
    public class PhoneCollection
    {
        public const string Name = "Phone";
    }

    /// <summary>
    /// One phone stand-in (stubs/Phone, its own process) in Bluetooth range and Wi-Fi on, and a Manager that records
    /// its events. new PhoneRig("--refuse") passes arguments to the phone; the phone inherits the settings.
    /// </summary>
    public sealed class PhoneRig : IDisposable
    {
        public const string Mac = "A1B2C3D4E5F6";
        public readonly string WifiDir = Directory.CreateTempSubdirectory("matetrans-wifi").FullName;
        public readonly Dictionary<string, string> Endpoints = new Dictionary<string, string>();
        public readonly Manager Manager;
        public readonly BTDeviceInfo Device = new BTDeviceInfo { DeviceInfo = new BluetoothDeviceInfo(new BluetoothAddress(Convert.ToInt64(Mac, 16))) };
        private readonly List<(EventCode Code, ActionStatus Status, object Parm)> mEvents = new List<(EventCode, ActionStatus, object)>();
        private readonly Process mPhone;

        public PhoneRig(params string[] phoneArgs)
        {
            Environment.SetEnvironmentVariable("MATETRANS_WIFI_DIR", WifiDir);
            Environment.SetEnvironmentVariable("MATETRANS_BT_RADIO", null);
            mPhone = StartStub("Phone", new[] { "--name", "Mate", "--mac", Mac }.Concat(phoneArgs));
            for (string line; Endpoints.Count < 2 && (line = mPhone.StandardOutput.ReadLine()) != null;)
                Endpoints[line.Split(' ')[0]] = line.Split(' ')[1];
            Environment.SetEnvironmentVariable("MATETRANS_BT_DEVICES", "Mate=" + Mac + "@" + Endpoints["lynx"]);
            Manager = new Manager();
            Manager.Register(OnNotify);
        }

        /// <summary>
        /// The recorder, registered on Manager; register it on another Manager to record that one too.
        /// </summary>
        public void OnNotify(EventCode code, ActionStatus status, object parm)
        {
            lock (mEvents) { mEvents.Add((code, status, parm)); Monitor.PulseAll(mEvents); }
        }

        /// <summary>
        /// Opens the control channel to the phone and waits for OPENCONTROLCHANNEL COMPLETED.
        /// </summary>
        public void Connect()
        {
            Manager.Open(Device);
            Wait(EventCode.OPENCONTROLCHANNEL, ActionStatus.COMPLETED);
        }

        /// <summary>
        /// Takes the first such event not taken yet, waiting for it, and returns its parameter; fails with the events
        /// seen so far.
        /// </summary>
        public object Wait(EventCode code, ActionStatus status, int ms = 10000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            lock (mEvents)
            {
                do
                {
                    int i = mEvents.FindIndex(e => e.Code == code && e.Status == status);
                    if (i >= 0)
                    {
                        object parm = mEvents[i].Parm;
                        mEvents.RemoveAt(i);
                        return parm;
                    }
                } while (Monitor.Wait(mEvents, Max(end - DateTime.Now)));
                Assert.Fail($"no {code} {status} within {ms} ms; seen: {string.Join(", ", mEvents.Select(e => e.Code + " " + e.Status + " " + e.Parm))}");
                return null;
            }
        }

        /// <summary>
        /// The events seen and not taken so far.
        /// </summary>
        public List<(EventCode Code, ActionStatus Status, object Parm)> Events
        {
            get { lock (mEvents) return mEvents.ToList(); }
        }

        /// <summary>
        /// Waits until the phone prints the line (it tells what it was asked, e.g. "fileshare off").
        /// </summary>
        public void WaitPhoneSays(string line, int ms = 5000)
        {
            Task<bool> said = Task.Run(() => { for (string l; (l = mPhone.StandardOutput.ReadLine()) != null;) if (l == line) return true; return false; });
            Assert.True(said.Wait(ms) && said.Result, "the phone did not say " + line);
        }

        /// <summary>
        /// The phone goes away at once, as if switched off: its links close.
        /// </summary>
        public void KillPhone()
        {
            if (!mPhone.HasExited) mPhone.Kill();
            mPhone.WaitForExit();
        }

        /// <summary>
        /// Writes a line to the phone's input: it sends its own notices ("hotdata-off", "cancel", "hotdata-close").
        /// </summary>
        public void Tell(string line)
        {
            mPhone.StandardInput.WriteLine(line);
        }

        /// <summary>
        /// Starts the stand-in program stubs/NAME (built with the tests) with its input and output redirected.
        /// </summary>
        public static Process StartStub(string name, IEnumerable<string> args)
        {
            DirectoryInfo output = new DirectoryInfo(AppContext.BaseDirectory), root = output;
            while (!Directory.Exists(Path.Combine(root.FullName, "stubs", name))) root = root.Parent;
            ProcessStartInfo start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(root.FullName, "stubs", name, "bin", output.Parent.Name, output.Name, name + ".dll"));
            foreach (string arg in args) start.ArgumentList.Add(arg);
            return Process.Start(start);
        }

        public void Dispose()
        {
            Manager.Close().Wait();
            KillPhone();
            Directory.Delete(WifiDir, true);
        }

        private static TimeSpan Max(TimeSpan t) => t > TimeSpan.Zero ? t : TimeSpan.Zero;
    }
}
