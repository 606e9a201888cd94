/*
 * Runs the phone stub as a child process that shares a new temp folder, reads its lynx port from
 * stdout, then turns file share on over a raw TCP link and opens CoffeeDevices with the reply.
 * ShareOn attaches a TcpChannel to CommandRouter, pumps it on a background thread and waits for
 * Reply to capture the FileShareInfo. Open reuses that info after the first call. Dispose closes
 * the opened devices, stops the process, detaches the router and deletes the shared folder and the
 * per-MAC cache.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using BelsaNex.Storage;
using com.galvorio.lynx.adapter.api;
using com.galvorio.lynx.connection;
using com.galvorio.lynx.security;
using com.galvorio.lynx.service.common;
using com.galvorio.lynx.service.fileshare;
using Xunit;

namespace MateTrans.Tests.FileShare
{
    /// <summary>
    /// The phone stand-in (stubs/Phone) as its own process, sharing a fresh temp folder; opens CoffeeDevices on it
    /// with the file-share reply, as FileShareManager.OpenNew does with what the control channel kept.
    /// </summary>
    internal sealed class PhoneProcess : IDisposable
    {
        /// <summary>
        /// Created with a new GUID when the object is built, so each instance shares an empty
        /// folder of its own; Dispose deletes it.
        /// </summary>
        public readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "phone-" + Guid.NewGuid().ToString("N"))).FullName;
        /// <summary>
        /// Twelve upper-case hex characters from a new GUID; used as the stub's --mac, the HwDevice
        /// MAC and the cache folder name, so parallel instances do not collide.
        /// </summary>
        public readonly string Mac = Guid.NewGuid().ToString("N").Substring(0, 12).ToUpperInvariant();
        /// <summary>
        /// Null until ShareOn sets it; Open checks it so the share is turned on only once per
        /// instance.
        /// </summary>
        public FileShareInfo Info;
        private readonly Process mProcess;
        private readonly int mLynxPort;
        /// <summary>
        /// Every device from Open is added here before it opens, so Dispose closes it even when the
        /// open assertion fails.
        /// </summary>
        private readonly List<CoffeeDevice> mDevices = new List<CoffeeDevice>();
        private TcpClient mLink;
        private HwDevice mDevice;

        public PhoneProcess()
        {
            mProcess = ControlChannel.PhoneRig.StartStub("Phone", new[] { "--folder", Folder, "--mac", Mac });
            string line;
            // Skips stdout lines until one starting with "lynx ". If the stub exits first, line is
            // null and the parse below throws.
            while ((line = mProcess.StandardOutput.ReadLine()) != null && !line.StartsWith("lynx "))
            {
            }
            mLynxPort = int.Parse(line.Substring(line.LastIndexOf(':') + 1));
        }

        /// <summary>
        /// Writes size pseudo-random bytes to name under Folder and returns the full path. Names
        /// may hold subfolders. Random is seeded with size, so a given size always gives the same
        /// bytes and a test can rebuild the expected content.
        /// </summary>
        public string Put(string name, int size)
        {
            string path = Path.Combine(Folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            byte[] data = new byte[size];
            new Random(size).NextBytes(data);
            File.WriteAllBytes(path, data);
            return path;
        }

        /// <summary>File share on through the lynx link (the one place the tests speak lynx): the phone's reply info.</summary>
        public FileShareInfo ShareOn(bool encrypt)
        {
            mLink = new TcpClient();
            mLink.Connect(IPAddress.Loopback, mLynxPort);
            TcpChannel channel = new TcpChannel(mLink);
            mDevice = new HwDevice("Phone", Mac);
            Reply reply = new Reply(mDevice);
            // Attached before the pump starts and before the request is sent, so the reply reaches
            // this device.
            CommandRouter.Instance.attach(mDevice, channel);
            // Background thread, so a pump still blocked in receive does not keep the test host
            // alive.
            new Thread(() => CommandRouter.Instance.pump(mDevice, channel)) { IsBackground = true }.Start();
            // A return of 0 only means the request went out. The FileShareInfo arrives later
            // through Reply.onNotify.
            Assert.Equal(0, new HwFileShareClient(reply).setServerEnabled(true, mDevice, encrypt));
            Assert.True(reply.Info.Task.Wait(5000));
            return Info = reply.Info.Task.Result;
        }

        /// <summary>A CoffeeDevice opened on the share's ports (or the given ones), keys as ChannelHelper derives them.</summary>
        public async Task<CoffeeDevice> Open(bool encrypt, List<int> ports = null, bool expected = true)
        {
            FileShareInfo info = Info ?? ShareOn(encrypt);
            // An empty mKey means no AES key. Otherwise the derived key is passed for both
            // directions.
            byte[] key = string.IsNullOrEmpty(info.mKey) ? null : HwSessionUtil.getTransAesKey(info.mKey);
            CoffeeDevice device = new CoffeeDevice();
            lock (mDevices) mDevices.Add(device);
            // ports overrides the default pair of mPort and mPort1. expected lets a test assert
            // that an open fails.
            Assert.Equal(expected, await device.OpenAsyncNew(info.mIP, ports ?? new List<int> { int.Parse(info.mPort), int.Parse(info.mPort1) },
                uint.Parse(info.mUUID), encrypt, key, key, Mac, false));
            return device;
        }

        public void Kill()
        {
            mProcess.Kill();
            mProcess.WaitForExit();
        }

        public void Dispose()
        {
            mDevices.ForEach(d => d.Close());
            if (!mProcess.HasExited)
                Kill();
            if (mDevice != null)
                CommandRouter.Instance.detach(mDevice);
            mLink?.Close();
            Directory.Delete(Folder, true);
            string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MateTrans", Mac);
            if (Directory.Exists(cache))
                Directory.Delete(cache, true);
        }

        /// <summary>
        /// Completes Info on the first notification for its own device. TrySetResult ignores later
        /// ones. A payload that is not a FileShareInfo completes Info with null.
        /// </summary>
        private sealed class Reply : IHwNotifier
        {
            public readonly TaskCompletionSource<FileShareInfo> Info = new TaskCompletionSource<FileShareInfo>();
            private readonly HwDevice mDevice;
            public Reply(HwDevice device) { mDevice = device; }
            public void onNotify(HwDevice device, int eventType, object obj) { if (device == mDevice) Info.TrySetResult(obj as FileShareInfo); }
        }

        /// <summary>
        /// Adapts the TcpClient to ICommandChannel. receive returns the byte count or -1 on any
        /// exception, and send returns 0 or -1.
        /// </summary>
        private sealed class TcpChannel : ICommandChannel
        {
            private readonly TcpClient mClient;
            public TcpChannel(TcpClient client) { mClient = client; }
            public string getMacString() => "";
            public string getName() => "Phone";
            public int getType() => 1;
            public void close() => mClient.Close();
            public int receive(byte[] buffer) { try { return mClient.GetStream().Read(buffer, 0, buffer.Length); } catch (Exception) { return -1; } }
            public int send(byte[] buffer) { try { mClient.GetStream().Write(buffer, 0, buffer.Length); return 0; } catch (Exception) { return -1; } }
        }
    }
}
