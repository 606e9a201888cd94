/*
 * Acts as the program-facing facade that coordinates the Bluetooth control channel
 * (ChannelHelper), the Wi-Fi client, the device scanner, the session-liveness detector, traffic
 * statistics, the router proxy and upgrades. Most public operations run on Task.Run and report
 * their outcome through Notify to registered OnNotify listeners rather than through return values.
 * Gated operations pass through Enter/Exit, which lets one run at a time, and they share the
 * cancellation source mCts. Close cancels and discards that source, and Enter creates a new one.
 * Session loss comes back from the detector into OnSessionClosed, which tears down without the
 * gate and then notifies.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using com.galvorio.lynx.adapter.api;
using InTheHand.Net.Bluetooth;

namespace ContralChannelLibrary
{
    public class Manager : IContext
    {
        /// <summary>
        /// Starts signaled so the first Enter passes. Each successful WaitOne consumes the signal
        /// until Exit sets it again. AutoResetEvent has no thread affinity, so Exit may run on a
        /// different thread than Enter, which matters after an await.
        /// </summary>
        private AutoResetEvent mEntrySignal = new AutoResetEvent(true);
        private CancellationTokenSource mCts = new CancellationTokenSource();

        Scanner mBtScanner;
        ChannelHelper mChannel;
        WiFiClient mWiFiClient;
        OnNotify mDelegateNotify;
        ServiceProxy mRouter;
        TrafficStatistics mStatistics;

        UpgradeManager mUpgradeMgr;
        SessionLiveDetector mSessionDetecter;

        /// <summary>
        /// These properties read whatever mChannel currently holds, without the gate, so they can
        /// change while a gated operation is running.
        /// </summary>
        public string RemoteIP
        {
            get { return mChannel.RemoteIP; }
        }

        public int RemotePort
        {
            get { return mChannel.RemotePort; }
        }

        public int RemotePort1
        {
            get { return mChannel.RemotePort1; }
        }

        public int RemoteFileTransPort
        {
            get { return mChannel.RemoteFileTransPort; }
        }

        public string RemoteSSID
        {
            get { return mChannel.RemoteSSID; }
        }

        public uint SessionID
        {
            get { return mChannel.SessionID; }
        }

        public byte[] EncryptKey
        {
            get { return mChannel.EncryptKey; }
        }

        public byte[] DecryptKey
        {
            get { return mChannel.DecryptKey; }
        }

        public string RemotePwd
        {
            get { return mChannel.RemotePwd; }
        }

        public Manager()
        {
            mChannel = new ChannelHelper();
            // The three channel handlers notify listeners only when msg.retCode is 0. Any other
            // code is dropped without a notification.
            mChannel.EnableHotDataChanged += new ChannelHelper.EnableHotDataChangedHandle(MChannel_EnableHotDataChanged);
            mChannel.CancelConnectChanged += new ChannelHelper.CancelConnectHandle(MChannel_CancelConnectChanged);
            mChannel.onHotDataClosed += new ChannelHelper.CloseHotData(Mchannel_CloseHotData);

            mWiFiClient = new WiFiClient(this);
            mBtScanner = new Scanner(this);

            mStatistics = new TrafficStatistics();

            mRouter = new ServiceProxy();
            mUpgradeMgr = new UpgradeManager();

            // The detector is given the Wi-Fi client and is started separately by
            // StartSessionDetector, with OnSessionClosed as its callback.
            mSessionDetecter = new SessionLiveDetector(mWiFiClient);
            // A dropped Bluetooth link ends the session like lost heartbeats, while the detector runs.
            mChannel.Register(() => mSessionDetecter.ExecuteDisconnectedDelegate(ChannelFailedCode.UNKNOWN));
        }

        private void MChannel_CancelConnectChanged(Message msg)
        {
            if (msg.retCode == 0)
            {
                Notify(EventCode.CANCELCONNECTED, ActionStatus.DISABLED, null);
            }
        }

        private void MChannel_EnableHotDataChanged(Message msg)
        {
            if (msg.retCode == 0)
            {
                Notify(EventCode.OPENNETSHARE_ENABLE_HOTDATA, ActionStatus.DISABLED, null);
            }
        }

        private void Mchannel_CloseHotData(Message msg)
        {
            if (msg.retCode == 0)
            {
                Notify(EventCode.CLOSENETSHARE, ActionStatus.CLOSED, null);
            }
        }


        public void SetNewVerDownloadedHandler(OnNewVersionDownloadCompleteDelegate d)
        {
            mUpgradeMgr.Register(d);
        }

        public Task CheckUpdate(Action<UpgradeInfo> OnFoundNewVer, Version ver)
        {
            return mUpgradeMgr.CheckUpdate(OnFoundNewVer, ver);
        }

        public void OpenWifi()
        {
            mWiFiClient.OpenWifi();
        }

        public int VersiongCode
        {
            get
            {
                return mUpgradeMgr.VersionCode;
            }
        }

        public Task DownloadNewVer(Action<UpgradeInfo> OnDownloadCompleted, DownloadProgressChangedEventHandler onChanged)
        {
            return mUpgradeMgr.Download(OnDownloadCompleted, onChanged);
        }

        /// <summary>
        /// Close disposes and nulls mCts and CloseNoProtect cancels it, so the first operation after
        /// a close gets a fresh token here. Returns false if the gate is still held after ms milliseconds.
        /// </summary>
        bool Enter(string info, int ms = 15000)
        {
            if (mEntrySignal.WaitOne(ms))
            {
                if (mCts == null || mCts.IsCancellationRequested)
                {
                    mCts = new CancellationTokenSource();
                }

                Log.Instance().Info("Manager:Enter", info + " enter succ");
                return true;
            }

            Log.Instance().Info("Manager:Enter", info + " enter fail");
            return false;
        }

        /// <summary>
        /// Every path that got true from Enter must reach Exit, which is why callers put it in
        /// finally. Otherwise the next caller waits out its full timeout and fails.
        /// </summary>
        void Exit(string info)
        {
            Log.Instance().Info("Manager:Exit", info + " exit");
            mEntrySignal.Set();
        }

        /// <summary>
        /// Uses multicast delegate combination. The same delegate registered twice is called twice,
        /// and UnRegister removes one occurrence.
        /// </summary>
        public void Register(OnNotify d)
        {
            mDelegateNotify += d;
        }

        public void UnRegister(OnNotify d)
        {
            mDelegateNotify -= d;
        }

        /// <summary>
        /// Passed to the detector as its close callback. It uses CloseNoProtect rather than Close,
        /// and that returns before the teardown finishes, so listeners may receive this error
        /// before the channel is actually closed.
        /// </summary>
        void OnSessionClosed(ChannelFailedCode code)
        {
            CloseNoProtect();

            // The three known codes are forwarded as they are. Any other code, including one the
            // detector passes for a dropped Bluetooth link, is reported as UNKNOWN.
            if (code == ChannelFailedCode.BT_DISABLED)
            {
                Notify(EventCode.CONTROLCHANNELSTATUS, ActionStatus.ERROR, ChannelFailedCode.BT_DISABLED);
            }
            else if (code == ChannelFailedCode.WIFI_DISABLED)
            {
                Notify(EventCode.CONTROLCHANNELSTATUS, ActionStatus.ERROR, ChannelFailedCode.WIFI_DISABLED);
            }
            else if (code == ChannelFailedCode.INTERNET_INTERRUPTED)
            {
                Notify(EventCode.CONTROLCHANNELSTATUS, ActionStatus.ERROR, ChannelFailedCode.INTERNET_INTERRUPTED);
            }
            else
            {
                Notify(EventCode.CONTROLCHANNELSTATUS, ActionStatus.ERROR, ChannelFailedCode.UNKNOWN);
            }
        }

        /// <summary>
        /// Bluetooth and Wi-Fi are checked before taking the gate, so a disabled radio is reported
        /// at once. A busy gate, by contrast, makes this return with no notification.
        /// </summary>
        void OpenSafe(BTDeviceInfo device)
        {
            if (!IsBluetoothOn())
            {
                Notify(EventCode.CONTROLCHANNELSTATUS, ActionStatus.ERROR, ChannelFailedCode.BT_DISABLED);
                return;
            }

            if (!mWiFiClient.IsWiFiOn())
            {
                Notify(EventCode.CONTROLCHANNELSTATUS, ActionStatus.ERROR, ChannelFailedCode.WIFI_DISABLED);
                return;
            }

            if (!Enter("OpenSafe", 15000))
            {
                return;
            }

            try
            {
                // Scanning and liveness detection stop before the channel is opened, and this
                // method does not restart the detector.
                mBtScanner.Stop();
                mSessionDetecter.Stop();
                if (mChannel.OpenChannel(device, mCts.Token))
                {
                    // If Close or CloseNoProtect cancelled mCts during OpenChannel, the result is
                    // dropped without notifying, so a late open is not reported after a close.
                    if (mCts.IsCancellationRequested)
                    {
                        Log.Instance().Info("Manager:OpenSafe", "operation1 canceled");
                        return;
                    }

                    Notify(EventCode.OPENCONTROLCHANNEL, ActionStatus.COMPLETED, LYNX_RET_CODE.SUCESS_CODE_NUMBER_OK);
                }
                else
                {
                    if (mCts.IsCancellationRequested)
                    {
                        Log.Instance().Info("Manager:OpenSafe", "operation2 canceled");
                        return;
                    }

                    Notify(EventCode.OPENCONTROLCHANNEL, ActionStatus.ERROR, mChannel.EventReasonCode);
                }
            }
            catch (Exception e)
            {
                Notify(EventCode.OPENCONTROLCHANNEL, ActionStatus.ERROR, LYNX_RET_CODE.ERROR_CODE_NUMBER_UNKNOW);
                Log.Instance().Error("Manager:OpenSafe", e.Message);
            }
            finally
            {
                Exit("OpenSafe");
            }
        }

        /// <summary>
        /// Ungated. Traffic statistics are handed to the detector only while the Wi-Fi client is
        /// connected; otherwise it gets null.
        /// </summary>
        public void StartSessionDetector()
        {
            try
            {
                if (mWiFiClient.Connected)
                {
                    mSessionDetecter.Start(OnSessionClosed, RemoteIP, mChannel.RemoteTestPort, mStatistics);
                }
                else
                {
                    mSessionDetecter.Start(OnSessionClosed, RemoteIP, mChannel.RemoteTestPort, null);
                }
            }
            catch (Exception e)
            {
                Log.Instance().Error("Manager:StartSessionDetector", e.Message);
            }
        }

        public void OpenFileShare(bool bEncrypt)
        {
            if (!Enter("OpenFileShare", 15000))
            {
                return;
            }

            try
            {
                if (mChannel.EnableFileShare(bEncrypt, mCts.Token))
                {
                    // The success notification carries the requested encryption flag as its
                    // parameter.
                    Notify(EventCode.FILESHARESTATUS, ActionStatus.COMPLETED, bEncrypt);
                }
                else
                {
                    Notify(EventCode.FILESHARESTATUS, ActionStatus.ERROR, mChannel.EventReasonCode);
                }
            }
            catch (Exception e)
            {
                Notify(EventCode.FILESHARESTATUS, ActionStatus.ERROR, LYNX_RET_CODE.ERROR_CODE_NUMBER_UNKNOW);
                Log.Instance().Error("Manager:OpenFileShare", e.Message);
            }
            finally
            {
                Exit("OpenFileShare");
            }
        }

        /// <summary>
        /// The returned task completes after OpenSafe has finished. The outcome itself reaches
        /// callers only through Notify.
        /// </summary>
        public Task Open(BTDeviceInfo device)
        {
            return Task.Run(() =>
            {
                OpenSafe(device);
            });
        }

        public bool IsBluetoothOn()
        {
            return ChannelHelper.IsBluetoothOn;
        }

        public bool IsWiFiOn()
        {
            return mWiFiClient.IsWiFiOn();
        }

        /// <summary>
        /// Reconnects to mChannel.RemoteDevice, the remote device the channel last recorded,
        /// through the same path as Open.
        /// </summary>
        public Task ReOpen()
        {
            BTDeviceInfo device = new BTDeviceInfo();
            device.DeviceInfo = mChannel.RemoteDevice;
            return Open(device);
        }

        /// <summary>
        /// Because Close waits for the gate, any running gated operation has already exited before
        /// mCts is cancelled. Interrupting one midway is left to CloseNoProtect, which does not
        /// wait. The disposed source is nulled so that Enter builds a new one.
        /// </summary>
        public Task Close()
        {
            return Task.Run(() =>
                {
                    if (!Enter("Close", 15000))
                    {
                        return;
                    }

                    try
                    {
                        if (mCts != null)
                        {
                            mCts.Cancel();
                            mCts.Dispose();
                            mCts = null;
                        }
                        // DisconnectWifiNative may call mChannel.CloseHotSpot, so it runs while
                        // the channel is still open, before mChannel.Close.
                        DisconnectWifiNative();

                        mStatistics.Stop();

                        mChannel.Close();

                        mSessionDetecter.Stop();
                    }
                    catch (Exception e)
                    {
                        Log.Instance().Error("Manager:Close", e.Message);
                    }
                    finally
                    {
                        Exit("Close");
                    }
                });
        }
        /// <summary>
        /// Runs without the gate and isn't awaited, so it can overlap a gated operation.
        /// OnSessionClosed uses it. It only cancels mCts, which that operation may still read.
        /// </summary>
        public void CloseNoProtect()
        {
            Task.Run(() =>
            {
                try
                {
                    if (mCts != null)
                    {
                        mCts.Cancel();
                    }

                    // Same order as Close: Wi-Fi and hotspot teardown happen before the channel is
                    // closed.
                    DisconnectWifiNative();
                    mChannel.Close();
                }
                catch (Exception e)
                {
                    Log.Instance().Error("Manager:Close", e.Message);
                    return;
                }
            }
            );
        }

        /// <summary>
        /// Every notification from this method carries the same empty list, so listeners get a list
        /// rather than null. The gate is held until mBtScanner.Scan returns, so other gated
        /// operations wait on it up to their timeout. Passing CancellationToken.None means
        /// cancelling mCts does not stop a scan.
        /// </summary>
        public void Scan(bool bRefresh)
        {
            Task.Run(() =>
                {
                    List<BTDeviceInfo> ins = new List<BTDeviceInfo>();
                    if (!Enter("Scan", 15000))
                    {
                        Notify(EventCode.SCAN, ActionStatus.ERROR, ins);
                        return;
                    }

                    try
                    {
                        if (!IsBluetoothOn())
                        {
                            Notify(EventCode.SCAN, ActionStatus.ERROR, ins);
                            return;
                        }

                        Log.Instance().Debug("Manager:Scan", "notify new scan is start");
                        Notify(EventCode.SCAN, ActionStatus.RUNNING, ins);

                        mBtScanner.Scan(bRefresh, CancellationToken.None);
                    }
                    catch (Exception e)
                    {
                        Log.Instance().Error("Manager:Scan", e.Message);
                        Notify(EventCode.SCAN, ActionStatus.ERROR, ins);
                    }
                    finally
                    {
                        Exit("Scan");
                    }
                }
                );

        }

        public ulong TransferedBytes
        {
            get
            {
                return mStatistics.TransferedBytes;
            }
        }

        public BTDeviceInfo GetConnectedDeviceInfo()
        {
            return mChannel.GetConnectedDeviceInfo();
        }

        public BTDeviceInfo GetCanAutoConnectedDevice()
        {
            return mBtScanner.GetCanAutoConnectedDevice();
        }

        public string GetLocalName()
        {
            return mChannel.GetLocalName();
        }

        /// <summary>
        /// Uses the SSID, password and IP that mChannel holds, so in OpenNetworkShareSafe it runs
        /// only after mChannel.OpenHotSpot. It returns the result of Connect unchanged.
        /// </summary>
        async Task<bool> ConnectToHotSpot(CancellationToken token)
        {
            bool connected = await mWiFiClient.Connect(RemoteSSID, mChannel.RemotePwd, RemoteIP, token);
            if (connected)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Listeners are called synchronously on the caller's thread, often while the gate is held.
        /// A listener that waits for another gated operation therefore stalls until that
        /// operation's Enter times out. A listener's exception is logged here, and with a multicast
        /// delegate any listeners after the one that threw are skipped.
        /// </summary>
        public void Notify(EventCode action, ActionStatus ret, object parms)
        {
            try
            {
                if (parms != null && parms is string)
                    Log.Instance().Info("Notify", action + " , " + ret + " , " + parms);
                else
                    Log.Instance().Info("Notify", action + " , " + ret + " , " + parms);

                if (mDelegateNotify != null)
                {
                    mDelegateNotify(action, ret, parms);
                }
            }
            catch (Exception e)
            {
                Log.Instance().Error("Manager;Notify", e.Message);
            }
        }

        public string GetConnectedSSID()
        {
            return RemoteSSID;
        }

        /// <summary>
        /// Ungated. After Close has nulled mCts, it falls back to CancellationToken.None.
        /// </summary>
        public bool EnableHotData()
        {
            return mChannel.EnableHotData(mCts?.Token ?? CancellationToken.None);
        }

        public bool SendHotDataState(bool isOpend)
        {
            return mChannel.SendHotDataState(isOpend);
        }

        /// <summary>
        /// Follows one of two paths. If Wi-Fi is already connected and bInternet is set, it only
        /// enables hot data and internet on the remote and restarts statistics. Otherwise it
        /// optionally reopens the channel, opens the remote hotspot, enables unencrypted file
        /// share, joins the hotspot, and then sets up either internet mode or local-only mode.
        /// </summary>
        async Task OpenNetworkShareSafe(bool bOpen, bool bInternet)
        {
            if (!IsBluetoothOn())
            {
                Notify(EventCode.CONTROLCHANNELSTATUS, ActionStatus.ERROR, ChannelFailedCode.BT_DISABLED);
                return;
            }

            if (!mWiFiClient.IsWiFiOn())
            {
                Notify(EventCode.CONTROLCHANNELSTATUS, ActionStatus.ERROR, ChannelFailedCode.WIFI_DISABLED);
                return;
            }

            // Unlike OpenSafe, a busy gate here is reported to listeners as SYSTEM_BUSY.
            if (!Enter("OpenNetworkShareSafe", 15000))
            {
                Notify(EventCode.OPENNETSHARE_CONNECT_HOTSPOT, ActionStatus.ERROR, LYNX_RET_CODE.ERROR_CODE_NUMBER_SYSTEM_BUSY);
                return;
            }

            try
            {
                if (mWiFiClient.Connected & bInternet)
                {
                    if (!mChannel.EnableHotData(mCts.Token))
                    {
                        // Reported the same way as the channel's own EnableHotDataChanged event.
                        Notify(EventCode.OPENNETSHARE_ENABLE_HOTDATA, ActionStatus.DISABLED, null);
                        return;
                    }

                    if (!mRouter.EnableInternet(RemoteIP))
                    {
                        Notify(EventCode.OPENNETSHARE_CONNECT_HOTSPOT, ActionStatus.ERROR, (int)LYNX_RET_CODE.ERROR_INTERNET_OPERATION_FAILED);
                        return;
                    }
                    else
                    {
                        // WarnTraffic is false on both internet paths and true on the local-only
                        // path and after DisableNetShare.
                        mSessionDetecter.WarnTraffic = false;
                        // Internet has already been enabled at this point, yet a failure to start
                        // statistics is still reported as an error.
                        if (!mStatistics.Start(RemoteIP, true, 4500))
                        {
                            Notify(EventCode.OPENNETSHARE_CONNECT_HOTSPOT, ActionStatus.ERROR, (int)LYNX_RET_CODE.ERROR_TRAFFIC_STATISTIC_FAILED);
                        }
                        else
                        {
                            Notify(EventCode.OPENNETSHARE_CONNECT_HOTSPOT, ActionStatus.COMPLETED, LYNX_RET_CODE.SUCESS_INTERNET_ENABLED);
                        }
                        return;
                    }
                }

                mSessionDetecter.Stop();

                // With bOpen set, the control channel is reopened to the last remote device, as
                // ReOpen does, but inside this gate.
                if (bOpen)
                {
                    BTDeviceInfo dev = new BTDeviceInfo();
                    dev.DeviceInfo = mChannel.RemoteDevice;
                    if (!mChannel.OpenChannel(dev, mCts.Token))
                    {
                        Log.Instance().Info("Manager:OpenNetworkShareSafe", "open controlchannel error.");
                        Notify(EventCode.OPENNETSHARE_CONNECT_HOTSPOT, ActionStatus.ERROR, mChannel.EventReasonCode);
                        return;
                    }
                }

                if (!mChannel.OpenHotSpot(mCts.Token))
                {
                    Notify(EventCode.OPENNETSHARE_CONNECT_HOTSPOT, ActionStatus.ERROR, mChannel.EventReasonCode);
                    return;
                }

                // A cancellation during the hotspot or file-share step ends the method without any
                // notification.
                if (mCts.IsCancellationRequested)
                {
                    Log.Instance().Info("Manager:OpenNetworkShareSafe", "operation canceled_1");
                    return;
                }

                // A failed file share does not abort. Its reason code is kept and reported at the
                // end: on the internet path as the COMPLETED parameter, and on the local path
                // through FILESHARESTATUS. For example, if EnableFileShare fails with reason code
                // 7, the internet path sends COMPLETED with 7.
                int filesharecode = (int)LYNX_RET_CODE.SUCESS_CODE_NUMBER_OK;
                if (!mChannel.EnableFileShare(false, mCts.Token))
                {
                    filesharecode = mChannel.EventReasonCode;
                }

                if (mCts.IsCancellationRequested)
                {
                    Log.Instance().Info("Manager:OpenNetworkShareSafe", "operation canceled_2");
                    return;
                }
                // The gate stays held across this await. Exit in finally may then run on another
                // thread, which AutoResetEvent allows.
                bool bRet = await ConnectToHotSpot(mCts.Token);
                if (!bRet)
                {
                    Notify(EventCode.OPENNETSHARE_CONNECT_HOTSPOT, ActionStatus.ERROR, LYNX_RET_CODE.ERROR_CODE_NUMBER_UNKNOW);
                    return;
                }
                // Runs only after the hotspot has been joined successfully.
                ScriptTool.DisableAutoUpdate(RemoteSSID);

                if (bInternet)
                {
                    mSessionDetecter.WarnTraffic = false;

                    if (!mStatistics.Start(RemoteIP, true, 4500))
                    {
                        Notify(EventCode.OPENNETSHARE_CONNECT_HOTSPOT, ActionStatus.ERROR, (int)LYNX_RET_CODE.ERROR_TRAFFIC_STATISTIC_FAILED);
                    }
                    else
                    {
                        Notify(EventCode.OPENNETSHARE_CONNECT_HOTSPOT, ActionStatus.COMPLETED, filesharecode);
                    }
                    return;
                }

                // On the local-only path, failing to disable internet on the remote also drops the
                // Wi-Fi connection that was just made.
                if (!mRouter.DisableInternet(RemoteIP))
                {
                    Notify(EventCode.OPENNETSHARE_CONNECT_HOTSPOT, ActionStatus.ERROR, (int)LYNX_RET_CODE.ERROR_INTERNET_CONNECTING_FAILED);
                    DisconnectWifiNative();
                    return;
                }
                else
                {
                    mSessionDetecter.WarnTraffic = true;

                    if (!mStatistics.Start(RemoteIP, true, 4500))
                    {
                        Notify(EventCode.OPENNETSHARE_CONNECT_HOTSPOT, ActionStatus.ERROR, (int)LYNX_RET_CODE.ERROR_TRAFFIC_STATISTIC_FAILED);
                    }
                    else
                    {
                        // On success, the local-only path reports FILESHARESTATUS instead of
                        // OPENNETSHARE_CONNECT_HOTSPOT.
                        if (filesharecode == (int)LYNX_RET_CODE.SUCESS_CODE_NUMBER_OK)
                        {
                            Notify(EventCode.FILESHARESTATUS, ActionStatus.COMPLETED, false);
                        }
                        else
                        {
                            Notify(EventCode.FILESHARESTATUS, ActionStatus.ERROR, filesharecode);
                        }
                    }
                    return;
                }
            }
            catch (Exception e)
            {
                Log.Instance().Error("Manager:OpenNetworkShareSafe", e.Message);
                Notify(EventCode.OPENNETSHARE_CONNECT_HOTSPOT, ActionStatus.ERROR, LYNX_RET_CODE.ERROR_CODE_NUMBER_UNKNOW);
            }
            finally
            {
                Exit("OpenNetworkShareSafe");
            }
        }

        public bool IsConnectedAp()
        {
            return mWiFiClient.Connected;
        }

        /// <summary>
        /// Task.Run with an async lambda unwraps the inner task, so the returned task completes
        /// only when OpenNetworkShareSafe has finished.
        /// </summary>
        public Task OpenNetworkShare(bool bOpen, bool bInternet)
        {
            return Task.Run(async () =>
                {
                    await OpenNetworkShareSafe(bOpen, bInternet);
                });
        }

        /// <summary>
        /// Returns false when the gate stays busy, when DisableInternet fails, or when an exception
        /// is thrown. On success, statistics are cleared but not stopped.
        /// </summary>
        public async Task<bool> DisableNetShare()
        {
            return await Task.Run<bool>(() =>
                {
                    if (!Enter("DisableNetShare", 15000))
                    {
                        return false;
                    }

                    try
                    {
                        if (!mRouter.DisableInternet(RemoteIP))
                        {
                            return false;
                        }

                        mSessionDetecter.WarnTraffic = true;

                        mStatistics.Clear();

                        return true;
                    }
                    catch (Exception e)
                    {
                        Log.Instance().Error("Manager:DisableNetShare", e.Message);
                        return false;
                    }
                    finally
                    {
                        Exit("DisableNetShare");
                    }
                }
            );
        }

        public string GetRemoteMac()
        {
            return mChannel.GetRemoteMac();
        }

        /// <summary>
        /// Ungated helper shared by Close, CloseNoProtect, DisconnectWifi and OpenNetworkShareSafe.
        /// All exceptions are swallowed, so if one step throws, the remaining steps are skipped;
        /// for example, an exception from CloseHotSpot means DisConnect is not called.
        /// </summary>
        void DisconnectWifiNative()
        {
            try
            {
                mSessionDetecter.Stop();

                mStatistics.Stop();

                // The remote hotspot is closed only when the Wi-Fi client reports that a profile
                // was set.
                if (mWiFiClient.ProfileSetted)
                {
                    mChannel.CloseHotSpot();
                }
                mWiFiClient.DisConnect();
            }
            catch (Exception e)
            {
                Log.Instance().Error("Manager:DisconnectWifiNative", e.Message);
            }
        }

        public void DisconnectWifi()
        {
            Task.Run(() =>
                {
                    if (!Enter("DisconnectWifi", 15000))
                    {
                        return;
                    }

                    // DisconnectWifiNative catches every exception itself, so Exit is reached even
                    // though it is not in a finally block.
                    DisconnectWifiNative();

                    Exit("DisconnectWifi");
                }
                );
        }

        public async Task<bool> IsSameWlan()
        {
            // Compares using the detector's ConnectTo, the remote IP and the test port that the
            // channel reported.
            return await NetworkDetector.IsSameWlan(mSessionDetecter.ConnectTo, RemoteIP, mChannel.RemoteTestPort);
        }

        public bool IsRemoteHotspot()
        {
            return mChannel.IsRemoteHotspot;
        }

        public static bool IsWiFiConnected()
        {
            return NetworkDetector.IsWiFiConnected();
        }

        /// <summary>
        /// Only the first two dot-separated parts are compared. For example, a remote version of
        /// "2.3.7" matches 2.3.0, but "2.4" does not match 2.3. A null version, a single part such
        /// as "2", or a non-numeric part throws, and the method returns false.
        /// </summary>
        public bool IsVersionMatch(Version ver)
        {
            try
            {
                string[] parts = mChannel.RemoteVersion.Split(new char[] { '.' });
                int major = int.Parse(parts[0]);
                int minor = int.Parse(parts[1]);
                if (major != ver.Major)
                {
                    return false;
                }
                if (minor != ver.Minor)
                {
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Instance().Error("Manager:IsVersionMatch", e.Message);
                return false;
            }
        }

        /// <summary>
        /// Static and independent of any session. It removes the device by address through
        /// BluetoothSecurity and only logs exceptions.
        /// </summary>
        public static void RemoveDevice(BTDeviceInfo device)
        {
            try
            {
                BluetoothSecurity.RemoveDevice(device.DeviceInfo.DeviceAddress);
            }
            catch (Exception e)
            {
                Log.Instance().Error("Manager:RemoveDevice", e.Message);
            }
        }
    }

    /// <summary>
    /// Manager's handlers read only retCode from this class and treat 0 as the case to report.
    /// </summary>
    public class Message
    {
        public int cmd;
        public int retCode;

        public string ssid;
        public string pwd;
        public string info;
        public string ip;
        public int port;
        public int port1;
        public int fileTransPort;

        public int fileshare;
        public int networkshare;
        public int notifyid;
        public int testport;

        public uint sessionid;
        public int reasoncode;
        public string encryptKey;
        public string version;
        public bool is_hotspot;
    }

    class RouteInfo
    {
        public string Dest;
        public string Mask;
        public string GateWay;
        public string Interface;
        public string Metric;
        public int idx;

        public RouteInfo()
        {

        }

        /// <summary>
        /// Copies all six fields, so the new object holds the same string references and index as
        /// x.
        /// </summary>
        public RouteInfo(RouteInfo x)
        {
            Dest = x.Dest;
            Mask = x.Mask;
            GateWay = x.GateWay;
            Interface = x.Interface;
            Metric = x.Metric;
            idx = x.idx;
        }
    }
}
