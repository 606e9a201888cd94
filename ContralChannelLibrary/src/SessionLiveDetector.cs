/*
 * Keeps a TCP heartbeat session with a peer alive, reports its loss, and counts captured traffic
 * through a native capture library. Start stores the disconnect callback and a fresh cancellation
 * source, then connects or reuses an existing TcpClient, runs MainLoop on a pool task to read
 * 4-byte frames, and arms a 10-second timer that runs CheckSessionStatus. Each tick checks
 * Bluetooth, Wi-Fi, the traffic count and the time since bytes last arrived; a failed check
 * disposes the timer and raises the callback on a pool thread. Each complete frame switches the
 * IWatcher's counting on or off, and TrafficStatistics is one such watcher, adding byte counts
 * from the native loop only while switched on.
 */
using System;
using System.Text;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using Util;
using System.Threading.Tasks;
using System.Runtime.InteropServices;

namespace ContralChannelLibrary
{
    /// <summary>
    /// Shared state is guarded by lock(this); the CheckTimer and NetworkChannel wrappers take the
    /// same monitor, which is re-entrant, so they can be used inside the lock blocks in Start and
    /// PeriodCheck without deadlock.
    /// </summary>
    class SessionLiveDetector
    {
        /// <summary>
        /// Used as both due time and period, so the first check runs 10 seconds after the timer is
        /// created.
        /// </summary>
        const int PERIOD_MS = 10000;        //10秒
        Timer CheckTimer
        {
            get
            {
                lock(this)
                {
                    return mTimer;
                }
            }
            set
            {
                lock(this)
                {
                    mTimer = value;
                }
            }
        }
        Timer mTimer;
        TcpClient Client;  
        /// <summary>
        /// 当连接断开时调用
        /// </summary>
        Action<ChannelFailedCode> OnDisconnected;
        CancellationTokenSource mCts;

        NetworkStream NetworkChannel
        {
            get
            {
                lock(this)
                {
                    return mStream;
                }
            }
            set
            {
                lock(this)
                {
                    mStream = value;
                }
            }
        }
        NetworkStream mStream;

        /// <summary>
        /// Set when MainLoop starts and on every read that returns bytes; CheckSessionStatus
        /// measures the gap from now against 120 seconds.
        /// </summary>
        DateTime mLastReceived;     //上次收到心跳的时间，如果超过一定时间没有收到心跳包，则认为连接已经断开

        /// <summary>
        /// Used only to ask whether Wi-Fi is on during each timer tick.
        /// </summary>
        WiFiClient mClient;         //通过WIFI通道检测连接状态

        /// <summary>
        /// When true, each tick compares the watcher's byte count with TRAFFIC_LIMITED; Stop resets
        /// it to false.
        /// </summary>
        public bool WarnTraffic
        {
            get;
            set;
        }
        /// <summary>
        /// Byte threshold; only a count strictly greater than it raises INTERNET_INTERRUPTED.
        /// </summary>
        const ulong TRAFFIC_LIMITED = 2097152;

        /// <summary>
        /// Set by Start; MainLoop switches it on received frames and CheckSessionStatus reads its
        /// byte count.
        /// </summary>
        IWatcher mSwitcher;

        public SessionLiveDetector(WiFiClient client)
        {
            mClient = client;
        }
        /// <summary>
        /// The timer is created only after InitTcp finishes, whether or not the connection
        /// succeeded; with no stream the tick still runs the Bluetooth, Wi-Fi and traffic checks
        /// but skips the heartbeat branch. The null check under the lock keeps a single timer.
        /// </summary>
        private async Task PeriodCheck(string ip, int port)
        {
            await InitTcp(ip, port);

            lock (this)
            {
                if (CheckTimer == null)
                    CheckTimer = new Timer(CheckSessionStatus,null,PERIOD_MS,PERIOD_MS);
            }
        }


        /// <summary>
        /// PeriodCheck is not awaited, so Start returns at its first await while the connection and
        /// timer setup continue in the background.
        /// </summary>
        public void Start(Action<ChannelFailedCode> onDsiconned, string ip, int port,IWatcher sw)
        {
            lock (this)
            {
                // Already started. A Client alone may be the connection IsSameWlan left, which InitTcp reuses.
                if (OnDisconnected != null)
                    return;

                OnDisconnected = onDsiconned;

                // A new source per start; DisposeSocket cancels it, which ends MainLoop's loop
                // condition for this session.
                mCts = new CancellationTokenSource();

                mSwitcher = sw;
            }
            PeriodCheck(ip,port);
        }

        /// <summary>
        /// NetworkChannel is cleared first so a tick cannot use a stream from an earlier connection
        /// while this one is set up. An existing Client is reused as is, without reconnecting;
        /// MainLoop is started fire-and-forget in both branches, and any exception leaves the
        /// stream null.
        /// </summary>
        private async Task InitTcp(string ip, int port)
        {
            try
            {
                NetworkChannel = null;
                if (Client == null)
                {
                    if (await ConnectTo(ip, port))
                    {
                        NetworkChannel = Client.GetStream();
                        Task.Run(() => { MainLoop(); });
                    }
                }
                else
                {
                    NetworkChannel = Client.GetStream();
                    Task.Run(() => { MainLoop(); });
                }
                
            }
            catch (Exception e)
            {
                NetworkChannel = null;
                Log.Instance().Error("SessionLiveDetector:InitTcp", e.Message);
            }
        }
        /// <summary>
        /// The callback is cleared before anything is disposed, so a tick already in flight raises
        /// nothing, and the cleared callback lets a later Start pass its guard again.
        /// </summary>
        public void Stop()
        {
            lock (this)
            {
                OnDisconnected = null;

                WarnTraffic = false;
            }
            DisposeTimer();
            DisposeSocket();
            
        }

        /// <summary>
        /// Callback exceptions are caught and logged so they cannot escape into the pool task that
        /// runs this.
        /// </summary>
        internal void ExecuteDisconnectedDelegate(ChannelFailedCode code)
        {
            try
            {
                if (OnDisconnected != null)
                {
                    OnDisconnected(code);
                }
            }
            catch (Exception e)
            {
                Log.Instance().Error("HwControlChannel:ExecuteDisconnectedDelegate", e.Message);
            }
        }
        /// <summary>
        /// 定时检测连接状态
        /// </summary>
        private void CheckSessionStatus(object state)
        {
            try
            {
                if (!ChannelHelper.IsBluetoothOn)
                {
                    Log.Instance().Info("HwControlChannel:CheckSessionStatus", "PrimaryRadio is null");

                    DisposeTimer();
                    Task.Run(() =>
                    {
                        ExecuteDisconnectedDelegate(ChannelFailedCode.BT_DISABLED);
                    });
                    return;
                }

                if (!mClient.IsWiFiOn())
                {
                    Log.Instance().Info("HwControlChannel:CheckSessionStatus", "wifi is disabled");

                    DisposeTimer();
                    Task.Run(() =>
                        {

                            ExecuteDisconnectedDelegate(ChannelFailedCode.WIFI_DISABLED);
                        });
                    return;
                }

                // With WarnTraffic true, mSwitcher must be set; the comparison uses the watcher's
                // running byte count.
                if (WarnTraffic && mSwitcher.GetTrafficStatistics() > TRAFFIC_LIMITED)
                {
                    Log.Instance().Info("HwControlChannel:CheckSessionStatus", "traffice excessed.check route table");
                    DisposeTimer();
                    Task.Run(() =>
                    {
                        ExecuteDisconnectedDelegate(ChannelFailedCode.INTERNET_INTERRUPTED);
                    });
                    return;
                }

                if (NetworkChannel != null)     //WIFI链路还存在
                {
                    // The current usage value is written each tick as decimal text in the default
                    // encoding; if the write throws, SendData disposes the socket, which also ends
                    // MainLoop.
                    Task.Run(() =>
                        {
                            SendData(SessionData.Instance.PhoneDataUsed);
                        });

                    //pc和phone连接还在，检查是否收到心跳，如果收到心跳则认为连接
                    Log.Instance().Info("HwControlChannel:CheckSessionStatus", String.Format("FlowData={0}", SessionData.Instance.PhoneDataUsed));

                    // For example, bytes last received 125 seconds ago gives 125 > 120, so socket
                    // and timer are disposed and UNKNOWN is raised; at exactly 120 seconds nothing
                    // happens yet.
                    if ((DateTime.Now - mLastReceived).TotalSeconds > 120) //5个心跳以上没有收到
                    {
                        Log.Instance().Info("HwControlChannel:CheckSessionStatus", "lost 5 heart packets, disconnect");

                        DisposeSocket();
                        DisposeTimer();

                        Task.Run(() => ExecuteDisconnectedDelegate(ChannelFailedCode.UNKNOWN));
                    }
                    return;
                }
            }
            catch (Exception e)
            {
                Log.Instance().Error("HwControlChannel:CheckBluetoothDeviceStatus", e.Message);
            }
        }

        /// <summary>
        /// 释放Timer资源
        /// </summary>
        private void DisposeTimer()
        {
            try
            {
                if (CheckTimer != null)
                    CheckTimer.Dispose();
            }
            catch (Exception e)
            {
                Log.Instance().Error("ControlChannel:DisposeTimer", e);
            }
            finally
            {
                CheckTimer = null;
            }
        }
        /// <summary>
        /// 释放Socket资源
        /// </summary>
        private void DisposeSocket()
        {
            try
            {
                if (mCts != null)
                    mCts.Cancel();
                if (Client != null)
                    Client.Close();
                if (NetworkChannel != null)
                    NetworkChannel.Dispose();
            }
            catch (Exception e)
            {
                Log.Instance().Error("ControlChannel:DisposeSocket", e);
            }
            finally
            {
                Client = null;
            }
        }

        /// <summary>
        /// Any existing client is dropped first. The host must be an IP literal, since no name
        /// lookup is done. Up to three connect attempts use the same TcpClient, each failure
        /// followed by a blocking 500 ms sleep, so a full failure spends at least 1.5 seconds
        /// sleeping before the socket is disposed and false returned.
        /// </summary>
        public async Task<bool> ConnectTo(String hostname, int port)
        {
            try
            {
                        if (Client != null)
                            DisposeSocket();

                        // The initial value is overwritten by TryParse's out parameter in both
                        // outcomes.
                        IPAddress target = IPAddress.Any;
                        if (!IPAddress.TryParse(hostname, out target))
                        {
                            Log.Instance().Error("SessionLiveDetector:ConnectTo(cnt)", hostname + " is invalid ip address.");
                            return false;
                        }
                        Client = new TcpClient();

                        for (int i = 0; i < 3; i++)
                        {
                            if (await ConnectNative(target, port))
                                return true;

                            Thread.Sleep(500);     //重试一次
                        }
                        DisposeSocket();
            }
            catch (Exception e)
            {
                Log.Instance().Error("SessionLiveDetector:ConnectTo(cnt)", e.Message);
                DisposeSocket();
                return false;
            }
            return false;
        }
        /// <summary>
        /// 连接目的地
        /// </summary>
        private async Task<bool> ConnectNative(IPAddress target, int port)
        {
            try
            {
                if (Client == null)
                    return false;
                Log.Instance().Error("SessionLiveDetector:ConnectNative", "start heart connect to: " + target.ToString() + ":" + port + "...");

                await Client.ConnectAsync(target,port);

                return true;
            }
            catch (Exception e)
            {
                Log.Instance().Error("SessionLiveDetector:ConnectNative", e.Message);
                return false;
            }
            finally
            {
                Log.Instance().Error("SessionLiveDetector:ConnectNative", "end heart connect to: ");
            }
        }
        /// <summary>
        /// 发送心跳
        /// </summary>
        private void SendHeartBeat()
        {
            try
            {
                byte[] data = new byte[4];

                if (NetworkChannel != null)
                {
                    NetworkChannel.Write(data, 0, 4);
                    NetworkChannel.Flush();

                    Log.Instance().Debug("SessionLiveDetector:SendHeartBeat", "SendHeartBeat");
                }
            }
            catch (Exception e)
            {
                Log.Instance().Error("SessionLiveDetector:SendHeartBeat", e.Message);
                DisposeSocket();
            }
        }

        /// <summary>
        /// Sends the number as its decimal digits, for example 1536 becomes the four characters 1,
        /// 5, 3, 6, with no length prefix or terminator.
        /// </summary>
        private void SendData(ulong data)
        {
            try
            {
                byte[] bytes = Encoding.Default.GetBytes(data.ToString());

                if (NetworkChannel != null)
                {
                    NetworkChannel.Write(bytes, 0, bytes.Length);
                    NetworkChannel.Flush();

                    Log.Instance().Debug("SessionLiveDetector:SendData", "SendData");
                }
            }
            catch (Exception e)
            {
                Log.Instance().Error("SessionLiveDetector:SendData", e.Message);
                DisposeSocket();
            }
        }
        /// <summary>
        /// 循环监听网络回包
        /// </summary>
        private void MainLoop()
        {
            try
            {
                Log.Instance().Info("SessionLiveDetector:MainLoop", "SessionLiveDetector MainLoop");
                // Reset so the 120-second timeout counts from this loop's start, not from a
                // previous session.
                mLastReceived = DateTime.Now;
                
                byte[] respData = new byte[4];
                int offset = 0, remain = respData.Length;
                while (!mCts.IsCancellationRequested)
                {
                    int recv = NetworkChannel.Read(respData,offset,remain);
                    if (recv == 0)      // the phone closed the connection
                        break;
                    if (recv > 0)
                    {
                        mLastReceived = DateTime.Now;
                        offset += recv;
                        remain = respData.Length - offset;
                        if (offset >= respData.Length)       //收到心跳了
                        {
                            Log.Instance().Debug("SessionLiveDetector:MainLoop", "received heart beat.");
                            offset = 0;
                            remain = respData.Length;

                            // With no watcher, a frame only refreshes liveness.
                            if (mSwitcher == null)
                                continue;
                            // The frame is read as a big-endian Int32, so bytes 00 00 00 01 mean 1
                            // and switch counting on; any other value switches it off.
                            if (IPAddress.NetworkToHostOrder(BitConverter.ToInt32(respData, 0)) == 1)
                            {
                                Log.Instance().Debug("SessionLiveDetector:MainLoop", "data switch on");
                                mSwitcher.SwitchOn();
                            }
                            else
                            {
                                Log.Instance().Debug("SessionLiveDetector:MainLoop", "data switch off");
                                mSwitcher.SwitchOff();
                            }
                             
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Instance().Error("SessionLiveDetector:MainLoop", "mainloop exited: " + e.Message);
            }
            finally
            {
                // Every exit (peer close, read error or cancellation) disposes the socket;
                // mLastReceived then stops advancing, and the timer's 120-second check reports the
                // loss.
                Log.Instance().Error("SessionLiveDetector:MainLoop", "mainloop done");
                DisposeSocket();
            }
        }
    }
    /// <summary>
    /// 使用TrafficStatistics.dll做流量统计
    /// </summary>
    public class TrafficStatistics : IWatcher
    {
        /// <summary>
        /// Takes the address packed by IpToInt and a timeout; a zero return means capture did not
        /// start.
        /// </summary>
        [DllImport("TrafficStatistics.dll", EntryPoint = "StartCapture", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern int StartCaptureNative([In, MarshalAs(UnmanagedType.U4)] uint address,[In, MarshalAs(UnmanagedType.I4)] int timeout);

        [DllImport("TrafficStatistics.dll", EntryPoint = "StopCapture", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern void StopCaptureNative();

        /// <summary>
        /// Invoked on a pool task from StartCaptureSafe with DispathHandler as the callback that
        /// receives byte counts.
        /// </summary>
        [DllImport("TrafficStatistics.dll", EntryPoint = "RunLoop", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern void RunLoop([In, MarshalAs(UnmanagedType.FunctionPtr)]DispatchHandlerDelegate handler);

        /// <summary>
        /// Signature the native loop calls with a number of bytes.
        /// </summary>
        public delegate void DispatchHandlerDelegate(ulong receivedbytes);

        private bool bStarted;
        /// <summary>
        /// Set only after the native start succeeds and cleared before the native stop; Start uses
        /// it to avoid a second native start.
        /// </summary>
        private bool Started
        {
            get
            {
                lock (this)
                {
                    return bStarted;
                }
            }
            set
            {
                lock (this)
                {
                    bStarted = value;
                }
            }
        }

        private ulong mTransferedBytes;
        /// <summary>
        /// Running total of counted bytes; the private setter and DispathHandler share the instance
        /// lock.
        /// </summary>
        public ulong TransferedBytes
        {
            get
            {
                lock(this)
                {
                    return mTransferedBytes;
                }
            }
            private set
            {
                lock(this)
                {
                    mTransferedBytes = value;
                }
            }
        }

        /// <summary>
        /// Starts false, so nothing is counted until the first SwitchOn.
        /// </summary>
        private bool mPhoneDataSwitch;

        public TrafficStatistics()
        {
        }

        /// <summary>
        /// 开启监听
        /// </summary>
        /// <param name="address">要监控的IP地址（不支持同时监控多个地址）</param>
        /// <param name="bZero">是否将已统计的流量清零</param>
        /// <param name="timeout">抓包超时时间</param>
        /// <returns>启动成功则返回true，否则返回false</returns>
        public bool Start(string address,bool bZero = true,int timeout = 4500)
        {
            // Zeroing happens before the Started check, so calling Start again still resets the
            // count while an existing capture keeps running.
            try
            {
                Log.Instance().Info("TrafficStatiscics:StartCapture", "capture start: " + address);
                if (bZero)
                    TransferedBytes = 0;

                if (Started)
                    return true;

                return StartCaptureSafe(address, timeout);
            }
            catch (Exception e)
            {
                Log.Instance().Error("TrafficStatiscics:StartCapture", e.Message);
                return false;
            }
        }
        private bool StartCaptureSafe(string address, int timeout)
        {
            try
            {
                // An address without four dot-separated parts makes IpToInt throw; the catch turns
                // that into false with Started left false.
                int ret = StartCaptureNative(IpToInt(address), timeout);
                if (ret == 0)
                    return false;

                Started = true;
                // The loop runs on a pool task so Start returns at once.
                Task.Run(() => { RunLoop(DispathHandler); });   //开始循环监听数据包
                return true;

            }
            catch (Exception e)
            {
                Log.Instance().Error("TrafficStatiscics:StartCaptureSafe", e.Message);
                Started = false;
                return false;
            }
        }
        /// <summary>
        /// 停止监听
        /// </summary>
        public void Stop()
        {
            // Started is cleared before the native stop, so a concurrent Start may begin a new
            // capture; errors are only logged.
            try
            {
                Log.Instance().Info("TrafficStatiscics:StartCapture", "capture stop");

                if (Started)
                {
                    Started = false;
                    StopCaptureNative();
                }
            }
            catch (Exception e)
            {
                Log.Instance().Error("TrafficStatiscics:StopCapture", e.Message);
            }
        }
        public static uint IpToInt(string ip)
        {
            string[] items = ip.Split('.');
            return uint.Parse(items[3]) << 24
                    | uint.Parse(items[2]) << 16
                    | uint.Parse(items[1]) << 8 | uint.Parse(items[0]);
        }
        /// <summary>
        /// The switch test and the addition happen under one lock, so a SwitchOff that finishes
        /// first stops any later add; the nested lock in TransferedBytes is re-entrant.
        /// </summary>
        private void DispathHandler(ulong bytes)
        {
            //判断phone的数据消耗switch，如果on了，则更新mTransferedBytes
            //否则不更新
            lock(this)
            {
                if (mPhoneDataSwitch)
                    TransferedBytes += bytes;
            }
        }
        public void SwitchOn()
        {
            lock(this)
            {
                mPhoneDataSwitch = true;
            }
        }
        public void SwitchOff()
        {
            lock(this)
            {
                mPhoneDataSwitch = false;
            }
        }
        public ulong GetTrafficStatistics()
        {
            return TransferedBytes;
        }

        /// <summary>
        /// Resets the count without touching the switch or the capture.
        /// </summary>
        public void Clear()
        {
            TransferedBytes = 0;
        }
    }
}
