/*
 * Drives a Bluetooth control session with one remote device. Open pairs the device if needed,
 * connects through the Lynx stack and then sends a Wi-Fi ping. The file-share and hotspot methods
 * only send requests; their results arrive later as Message objects through the two nested
 * notifiers. The stack reports the connected device through onDeviceListChanged, which sets
 * HwRemoteDevice; the connect code waits for that field, and the requests use it as their target.
 * DisconnectSocket tears the link down and, through Dispose, clears HwRemoteDevice, which is why
 * Close sends its disable request first. Shared fields are guarded by lock(this), which Open and
 * Close also take.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using com.galvorio.lynx.adapter.api;
using com.galvorio.lynx.connection;
using com.galvorio.lynx.security;
using com.galvorio.lynx.service.common;
using com.galvorio.lynx.service.fileshare;
using com.galvorio.lynx.service.hotsport;
using System.Collections.Generic;

namespace ContralChannelLibrary
{
    /// <summary>
    /// Implements IHwDeviceListener so that the stack built in the constructor can call
    /// onDeviceListChanged and onConnecting back on this instance.
    /// </summary>
    class HwControlChannel : IHwDeviceListener, IHwSecurityListener, IDisposable
    {
        private OnReceivedHwMessage mDelegateOnReceiverMessage;

        /// <summary>
        /// Holds the device passed to the last Open and is not cleared afterwards. ConnectTo takes
        /// its address from here, and the reconnect paths pass this value back into ConnectNative.
        /// </summary>
        private BluetoothDeviceInfo mRemoteDevice;
        public BluetoothDeviceInfo RemoteDevice
        {
            get { lock (this) { return mRemoteDevice; } }
            private set { lock (this) { this.mRemoteDevice = value; } }
        }
        /// <summary>
        /// Fired only by onDeviceListChanged when the stack reports an empty device list. Close and
        /// DisconnectSocket do not fire it.
        /// </summary>
        private Action OnDisconnected;
        private HwLynxStack mStack;
        private HwHotsportClient mHotspotClient;
        private HwFileShareClient mFileShareClient;
        private HwDeviceManager mDeviceManager;
        private CommandConnector mConnector;

        private bool bNotified;

        protected bool Notified
        {
            get { lock (this) { return bNotified; } }
            set { lock (this) { bNotified = value; } }
        }

        /// <summary>
        /// The stack's handle for the connected device. onDeviceListChanged sets it; Dispose (and
        /// so every DisconnectSocket), OpenNative and an empty device list clear it. Null means
        /// there is no usable link.
        /// </summary>
        private HwDevice mHwRemoteDevice;
        public HwDevice HwRemoteDevice
        {
            get { lock (this) { return mHwRemoteDevice; } }
            private set { lock (this) { mHwRemoteDevice = value; } }
        }
        public byte[] EncryptKey { get; set; }
        public byte[] DecryptKey { get; set; }
        /// <summary>
        /// Builds one stack that listens on this instance and gives the callback to both notifiers,
        /// so file-share and hotspot results reach the caller without Register. The connector is
        /// installed as the adapter factory's Bluetooth connector before any connect happens.
        /// </summary>
        public HwControlChannel(OnReceivedHwMessage callback)
        {
            HwSessionUtil.init();
            mStack = new HwLynxStack(this);
            mDeviceManager = new HwDeviceManager();
            mHotspotClient = new HwHotsportClient(new HotspotNotifier(callback));
            mFileShareClient = new HwFileShareClient(new FileShareNotifier(callback));
            this.mConnector = new CommandConnector();
            HwLynxPlatformAdapterFactory.getInstance().setBluetoothConnector(mConnector);
        }

        /// <summary>
        /// Returns the first local radio, or logs and returns null when reading it throws.
        /// </summary>
        public static BluetoothRadio GetBlueToothRadio()
        {
            try
            {
                return BluetoothRadio.PrimaryRadio;//取第一个蓝牙设备
            }
            catch (Exception ex)
            {
                Log.Instance().Error("ControlChannel:Initialize", ex.Message);
                return null;
            }
        }

        public void Register(OnReceivedHwMessage o)
        {
            mDelegateOnReceiverMessage += o;
        }

        /// <summary>
        /// Adds a listener for a lost link; see OnDisconnected for when it fires.
        /// </summary>
        public void Register(Action OnDisConned)
        {
            OnDisconnected += OnDisConned;
        }

        public void UnRegiser(OnReceivedHwMessage o)
        {
            mDelegateOnReceiverMessage -= o;
        }

        public void UnRegiser(Action OnDisConned)
        {
            OnDisconnected -= OnDisConned;
        }

        /// <summary>
        /// Returns true only when pingWifi returns 0, meaning the request was sent. The ping result
        /// itself comes later through FileShareNotifier as a PingWifi message.
        /// </summary>
        private bool RequestPing(bool bEncrypt)
        {
            try
            {
                Log.Instance().Info("HwControlChannel:RequestPing", "PingWiFi start");


                if (0 == mFileShareClient.pingWifi(HwRemoteDevice))
                {
                    Log.Instance().Info("HwControlChannel:RequestPing", "Enable PingWiFi send succ");
                    return true;
                }
                else
                {
                    Log.Instance().Info("HwControlChannel:RequestPing", "Enable PingWiFi send failed");
                }
                return false;
            }
            catch (Exception ex)
            {
                Log.Instance().Error("HwControlChannel:RequestPing", ex);
                return false;
            }
        }

        /// <summary>
        /// Asks the remote side to turn file sharing off. The return value of setServerEnabled is
        /// ignored, so true only means a device handle was known.
        /// </summary>
        private bool RequestClose(bool bEncrypt = false)
        {
            try
            {
                if (null != HwRemoteDevice)
                {
                    mFileShareClient.setServerEnabled(false, HwRemoteDevice, bEncrypt);
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Log.Instance().Error("HwControlChannel:RequestClose", ex);
                return false;
            }
        }

        /// <summary>
        /// Sends the enable request with the given encryption flag; true means setServerEnabled
        /// returned 0. The share's address, ports and key arrive later as an OpenFileShare message.
        /// </summary>
        private bool RequestEnableFileShare(bool bEncrypt)
        {
            try
            {
                Log.Instance().Info("HwControlChannel:RequestEnableFileShare", "Enable FileShare");


                if (0 == this.mFileShareClient.setServerEnabled(true, this.HwRemoteDevice, bEncrypt))
                {
                    Log.Instance().Info("HwControlChannel:RequestEnableFileShare", "Enable FileShare Request send succ");
                    return true;
                }
                else
                {
                    Log.Instance().Info("HwControlChannel:RequestEnableFileShare", "Enable FileShare Request send failed");
                }
                return false;
            }
            catch (Exception ex)
            {
                Log.Instance().Error("HwControlChannel:RequestEnableFileShare", ex);
                return false;
            }
        }
        /// <summary>
        /// Uses the same send-and-check pattern against the hotspot client. The SSID, password and
        /// IP arrive later through HotspotNotifier.
        /// </summary>
        private bool RequestOpenHotPot(bool bRetry)
        {
            try
            {
                Log.Instance().Info("HwControlChannel:RequestOpenHotPot", "Open Hotspot");


                if (0 == this.mHotspotClient.setServerEnabled(true, this.HwRemoteDevice))
                {
                    Log.Instance().Info("HwControlChannel:RequestOpenHotPot", "Open Hotspot Request send succ");
                    return true;
                }
                else
                {
                    Log.Instance().Info("HwControlChannel:RequestOpenHotPot", "Open Hotspot Request send failed");
                }
                return false;
            }
            catch (Exception ex)
            {
                Log.Instance().Error("HwControlChannel:RequestOpenHotPot", ex);
                return false;
            }
        }
        /// <summary>
        /// Sends the disable request without checking its result. It returns false only when no
        /// handle is known or the call throws.
        /// </summary>
        private bool RequestCloseHotPot()
        {
            try
            {
                if (null != this.HwRemoteDevice)
                {
                    Log.Instance().Info("HwControlChannel:RequestCloseHotPot", "Disable NetworkShare");
                    this.mHotspotClient.setServerEnabled(false, this.HwRemoteDevice);
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Log.Instance().Error("HwControlChannel:RequestCloseHotPot", ex);
                return false;
            }
        }

        /// <summary>
        /// Sends the hot-data enable request without checking its result. The outcome comes back as
        /// an EnableHotData message.
        /// </summary>
        private bool RequestEnableHotData()
        {
            try
            {
                if (null != this.HwRemoteDevice)
                {
                    Log.Instance().Info("HwControlChannel:RequestEnableHotData", "RequestEnableHotData");
                    this.mHotspotClient.setHotDataEnabled(true, this.HwRemoteDevice);
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Log.Instance().Error("HwControlChannel:RequestEnableHotData", ex);
                return false;
            }
        }

        /// <summary>
        /// Sends the hot-data on/off state to the remote device. True means a handle was known and
        /// the call did not throw.
        /// </summary>
        public bool SendHotDataOpenedData(bool isopend)
        {
            try
            {
                if (null != this.HwRemoteDevice)
                {
                    Log.Instance().Info("HwControlChannel:SendHotDataOpenedData", "SendHotDataOpenedData");
                    this.mHotspotClient.sendHotDataState(isopend, this.HwRemoteDevice);
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Log.Instance().Error("HwControlChannel:SendHotDataOpenedData", ex);
                return false;
            }
        }

        private bool RequestEnableNetShare(bool bRetry)
        {
            return false;
        }

        private bool RequestDisableNetShare(bool bRetry)
        {
            return false;
        }

        /// <summary>
        /// Brings up the stack link to service and then waits for the device handle. It tries
        /// pairing only when bNeedPair is set and the device is not yet authenticated, which lets
        /// the reconnect paths skip pairing. reason keeps the unknown code on every failure except
        /// a remote refusal.
        /// </summary>
        private bool ConnectNative(BluetoothDeviceInfo service, CancellationToken token, bool bNeedPair, out int reason)
        {
            reason = (int)LYNX_RET_CODE.ERROR_CODE_NUMBER_UNKNOW;
            try
            {
                if (null == service)
                {
                    Log.Instance().Info("HwControlChannel:ConnectNative", "service is null");
                    return false;
                }
                //刷新设备的信息
                service.Refresh();
                //判断是否已配对合
                if (!service.Authenticated && bNeedPair && !RequestPair(service))
                {
                    Log.Instance().Info("HwControlChannel:ConnectNative", "RequestPair Failed.");
                    return false;
                }


                // Takes a shortcut when the handle's MAC matches the device address (compared
                // case-insensitively) and the device reports itself connected. After
                // DisconnectSocket the handle is null, so reconnects never take this path.
                if (HwRemoteDevice != null && service.Connected && HwRemoteDevice.BtMacAddr.ToLower() == service.DeviceAddress.ToString().ToLower())
                {
                    Log.Instance().Info("HwControlChannel:ConnectNative", "already connected.");
                    return true;
                }

                // retry-- > 0 starting from 3 runs ConnectTo three times (3, 2, 1). A result of 0
                // ends the loop, and a result of 1 means the remote refused, which is not retried.
                int retry = 3;
                int ret = -1;
                while (retry-- > 0)
                {
                    if (token.IsCancellationRequested)
                        return false;
                    ret = ConnectTo(service, token);
                    if (ret == 0) break;
                    if (ret == 1)
                    {
                        reason = (int)LYNX_RET_CODE.ERROR_CODE_NUMBER_ALL_FUNCTION_FORBIDDEN;
                        break;
                    }
                }

                // ret is still -1 after three plain failures, or 1 after a refusal.
                if (ret != 0)
                {
                    Log.Instance().Info("HwControlChannel:ConnectNative", "connect to raltero service failed");
                    return false;
                }

                // retry++ < 20 allows twenty sleeps of 100 ms, so the handle has about two seconds
                // to arrive through onDeviceListChanged.
                retry = 0;
                while (null == HwRemoteDevice && retry++ < 20)
                {
                    if (token.IsCancellationRequested)
                    {
                        Log.Instance().Info("HwControlChannel:ConnectNative", "Open canceled.");
                        // No handle has arrived at this point, so DisconnectSocket takes the
                        // connector branch and closes the raw client.
                        DisconnectSocket();
                        return false;
                    }
                    Thread.Sleep(100);
                }

                Log.Instance().Info("HwControlChannel:ConnectNative", "HwRemoteDevice: " + (HwRemoteDevice != null));
                return null != HwRemoteDevice;

            }
            catch (Exception ex)
            {
                Log.Instance().Error(GetType().Name + ":ConnectNative", ex);
                return false;
            }
        }

        /// <summary>
        /// Serializes opens with the other locked members. The monitor is reentrant, so the nested
        /// locks in ConnectTo and DisconnectSocket on the same thread do not block.
        /// </summary>
        public bool Open(BluetoothDeviceInfo service, out int reason, CancellationToken token)
        {
            lock (this)
            {
                return OpenNative(service, out reason, token);
            }
        }

        /// <summary>
        /// Resets the session before connecting. DisconnectSocket drops any earlier link, then
        /// RemoteDevice, Notified and HwRemoteDevice are set fresh, so a stale handle cannot
        /// satisfy the wait in ConnectNative.
        /// </summary>
        private bool OpenNative(BluetoothDeviceInfo service, out int reason, CancellationToken token)
        {
            reason = (int)LYNX_RET_CODE.ERROR_CODE_NUMBER_UNKNOW;
            try
            {
                Log.Instance().Info("HwControlChannel:Open", "start open ");


                DisconnectSocket();
                RemoteDevice = service;
                Notified = false;
                HwRemoteDevice = null;

                Log.Instance().Info("HwControlChannel:Open", "start connectnative");
                if (!ConnectNative(service, token, true, out reason))
                {
                    Log.Instance().Info("HwControlChannel:Open", "connectnative false");
                    return false;
                }

                Log.Instance().Info("HwControlChannel:Open", "end connectnative");

                if (null != HwRemoteDevice)
                {
                    Log.Instance().Info("HwControlChannel:Open", "remote device: " + HwRemoteDevice.Name);
                    // A successful open ends with a ping request; true means the request was sent,
                    // not that the ping was answered.
                    return RequestPing(false);
                }
                return false;
            }
            catch (Exception ex)
            {
                Log.Instance().Error(GetType().Name + ":Open", ex);
                return false;
            }
        }

        /// <summary>
        /// Logs every field of a pairing request and then confirms it. Confirm is set after the
        /// catch, so an error while building the log text still leaves the pairing accepted.
        /// </summary>
        private void HandleRequests(object sender, BluetoothWin32AuthenticationEventArgs e)
        {
            try
            {
                StringBuilder strbui = new StringBuilder();
                strbui.AppendLine(string.Format("AttemptNumber:{0}", e.AttemptNumber));
                strbui.AppendLine(string.Format("BluetoothAuthenticationMethod:{0}", e.AuthenticationMethod));
                strbui.AppendLine(string.Format("BluetoothAuthenticationRequirementss:{0}", e.AuthenticationRequirements));
                strbui.AppendLine(string.Format("CallbackWithResults:{0}", e.CallbackWithResult));
                strbui.AppendLine(string.Format("CannotSendAnotherResponse:{0}", e.CannotSendAnotherResponse));
                strbui.AppendLine(string.Format("Confirms:{0}", e.Confirm));
                strbui.AppendLine(string.Format("BluetoothDeviceInfo:{0}", e.Device.DeviceName));
                strbui.AppendLine(string.Format("BluetoothIoCapability:{0}", e.IoCapability));
                strbui.AppendLine(string.Format("JustWorksNumericComparison:{0}", e.JustWorksNumericComparison));
                strbui.AppendLine(string.Format("NumberOrPasskey:{0}", e.NumberOrPasskey));
                strbui.AppendLine(string.Format("NumberOrPasskeyAsString:{0}", e.NumberOrPasskeyAsString));
                strbui.AppendLine(string.Format("Pin:{0}", e.Pin));
                strbui.AppendLine(string.Format("PreviousNativeErrorCode:{0}", e.PreviousNativeErrorCode));
                strbui.AppendLine(string.Format("PreviousNativeErrorCodeAsUnsigned:{0}", e.PreviousNativeErrorCodeAsUnsigned));
                strbui.AppendLine(string.Format("ResponseNumberOrPasskey:{0}", e.ResponseNumberOrPasskey));
                Log.Instance().Info(GetType().Name + ":HandleRequests", "receive pair request: " + strbui.ToString());
            }
            catch (Exception ex)
            {
                Log.Instance().Error("ControlChannel:HandleRequests", ex);

            }
            e.Confirm = true;
        }
        /// <summary>
        /// Created once and reused; mAuth wraps it only for the duration of one RequestPair.
        /// </summary>
        EventHandler<BluetoothWin32AuthenticationEventArgs> mHandler;
        BluetoothWin32Authentication mAuth;

        /// <summary>
        /// Pairs with device while a temporary authentication handler confirms the prompts. The
        /// system pairing notification is turned off only when the registry value is missing or
        /// positive, and notifyState makes the finally turn it back on only in that case. A
        /// registry value that is not an int throws on the cast, and the method returns false.
        /// </summary>
        private bool RequestPair(BluetoothDeviceInfo device)
        {
            bool notifyState = false;
            object value = null;
            try
            {

                Log.Instance().Info("HwControlChannel:RequestPair", "RequestPair :" + device.DeviceName);
                //关闭蓝牙配对过程的气泡提示
                //获取 BT配对气泡通知的注册表值
                value = BluetoothRegedit.GetBTAuthenticationAgentValue();
                Log.Instance().Info("HwControlChannel: RequestPair", "btAuthenticationAgentValue=" + value);
                //当为0时不执行任何操作，气泡提示被关闭，pair时不会提示输入pin；注册表设置，免提示认证
                if (value == null || (int)value > 0)
                {
                    //disable bt 气泡提示
                    Log.Instance().Info("HwControlChannel: RequestPair", "BluetoothRegedit.DisableBluetoothNotify");
                    notifyState = true;
                    BluetoothRegedit.DisableBluetoothNotify();
                }
                //使用事件响应方式
                if (mHandler == null)
                {
                    mHandler = new EventHandler<BluetoothWin32AuthenticationEventArgs>(HandleRequests);
                }
                if (mAuth == null)
                {
                    mAuth = new BluetoothWin32Authentication(mHandler);
                }

                if (BluetoothSecurity.PairRequest(device.DeviceAddress, null))
                {
                    return true;
                }
                Log.Instance().Info("HwControlChannel:RequestPair", "RequestPair failed:" + device.DeviceName);
                return false;
            }
            catch (Exception ex)
            {
                Log.Instance().Error(GetType().Name + ":RequestPair", ex.Message);
                return false;
            }
            finally
            {
                // The handler confirms every request, so it is removed once this pairing is done.
                mAuth?.Dispose();
                mAuth = null;
                //如果之前有打开“蓝牙配对过程中气泡提示”则在此重新打开
                if (notifyState)
                {
                    Log.Instance().Info("HwControlChannel: RequestPair", "BluetoothRegedit.EnableBluetoothNotify");
                    BluetoothRegedit.EnableBluetoothNotify();
                }
            }
        }

        /// <summary>
        /// Tries the request once. On failure it drops the link, reconnects to RemoteDevice without
        /// pairing and without cancellation, and tries exactly once more. The reconnect's reason
        /// code is discarded.
        /// </summary>
        public bool EnableFileShare(bool bEncrypt)
        {
            try
            {
                if (RequestEnableFileShare(bEncrypt))
                {
                    return true;
                }
                Log.Instance().Error("HwControlChannel:EnableFileShare", "RequestEnableFileShare send error,reconnect");
                // DisconnectSocket also clears HwRemoteDevice, so ConnectNative cannot take its
                // already-connected shortcut and has to wait for a fresh device list.
                DisconnectSocket();
                int reason = (int)LYNX_RET_CODE.ERROR_CODE_NUMBER_UNKNOW;
                if (!ConnectNative(RemoteDevice, CancellationToken.None, false, out reason))
                {
                    return false;
                }
                return RequestEnableFileShare(bEncrypt);
            }
            catch (Exception ex)
            {
                Log.Instance().Error("Open bluetooth failed!", ex);
                return false;
            }
        }
        /// <summary>
        /// Applies the same one-retry reconnect pattern as EnableFileShare to the hotspot request.
        /// </summary>
        public bool OpenHotSpot(bool bRetry = true)
        {
            try
            {
                if (RequestOpenHotPot(bRetry))
                {
                    return true;
                }
                Log.Instance().Error("HwControlChannel:OpenHotSpot", "RequestOpenHotPot send error,reconnect");
                DisconnectSocket();
                int reason = (int)LYNX_RET_CODE.ERROR_CODE_NUMBER_UNKNOW;
                if (!ConnectNative(RemoteDevice, CancellationToken.None, false, out reason))
                {
                    return false;
                }
                return RequestOpenHotPot(bRetry);
            }
            catch (Exception ex)
            {
                Log.Instance().Error("Open bluetooth failed!", ex);
                return false;
            }
        }
        /// <summary>
        /// There is no reconnect here, so a failed send just returns false. The Request methods
        /// already catch exceptions, so this outer catch is a second layer.
        /// </summary>
        public bool CloseHotSpot()
        {
            try
            {
                return RequestCloseHotPot();
            }
            catch (Exception ex)
            {
                Log.Instance().Error("Open bluetooth failed!", ex);
                return false;
            }
        }

        /// <summary>
        /// Thin wrapper with no reconnect; the result comes from RequestEnableHotData.
        /// </summary>
        public bool EnableHotData()
        {
            try
            {
                return RequestEnableHotData();
            }
            catch (Exception ex)
            {
                Log.Instance().Error("Open EnableHotData failed!", ex);
                return false;
            }
        }

        public bool SendHotDataState(Boolean isOpen)
        {
            try
            {
                return SendHotDataOpenedData(isOpen);
            }
            catch (Exception ex)
            {
                Log.Instance().Error("HotDataOpened failed!", ex);
                return false;
            }
        }
        public bool EnableNetworkShare()
        {
            try
            {
                return RequestEnableNetShare(true);
            }
            catch (Exception ex)
            {
                Log.Instance().Error("ControlChannel:EnableNetworkShare", ex);
                return false;
            }
        }
        public bool DisableNetShare()
        {
            try
            {
                return RequestDisableNetShare(true);
            }
            catch (Exception ex)
            {
                Log.Instance().Error("ControlChannel:DisableNetworkShare", ex);
                return false;
            }
        }
        /// <summary>
        /// Sends the file-share disable request before disconnecting, because DisconnectSocket
        /// clears HwRemoteDevice and RequestClose needs it as its target.
        /// </summary>
        public void Close()
        {
            lock (this)
            {
                Log.Instance().Info("HwControlChannel:Close", "close");
                RequestClose();
                DisconnectSocket();
            }
        }
        /// <summary>
        /// Drops the link without telling the remote side to stop sharing. The lock is taken inside
        /// DisconnectSocket rather than here.
        /// </summary>
        public void CloseWithoutNotify()
        {
            Log.Instance().Info("HwControlChannel:CloseWithoutNotify", "CloseWithoutNotify");
            DisconnectSocket();
        }

        /// <summary>
        /// Returns 0 when the stack connects, 1 when the remote refuses and -1 otherwise. The
        /// address comes from RemoteDevice, which both callers keep equal to service.
        /// </summary>
        private int ConnectTo(BluetoothDeviceInfo service, CancellationToken token)
        {
            try
            {
                lock (this)
                {
                    if (null == service)
                    {
                        Log.Instance().Error(GetType().Name + ":ConnectTo", "device is null");
                        return -1;
                    }
                    Log.Instance().Info(GetType().Name + ":ConnectTo", service.DeviceName + " , " + service.DeviceAddress);


                    int ret = mStack.connectBluetooth(RemoteDevice.DeviceAddress.ToString());
                    // Cancellation is checked only after the blocking call, so a link that did
                    // come up is still reported as -1 if the token fired in the meantime.
                    if (token.IsCancellationRequested)
                    {
                        Log.Instance().Info("HwControlChannel:ConnectTo", "connect canceled ");
                        return -1;
                    }
                    if (0 == ret)
                    {
                        Log.Instance().Info("HwControlChannel:ConnectTo", "connect success");

                        // The device is recorded only after a successful connect.
                        new DeviceDatabase().Store(service);
                        return 0;
                    }
                    else if (1 == ret)
                    {
                        Log.Instance().Info("HwControlChannel:ConnectTo", "remote refused");
                        return 1;
                    }
                    else
                    {
                        Log.Instance().Info("HwControlChannel:ConnectTo", "connect failed");
                        return -1;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance().Error(GetType().Name + ":Connect", ex);
                DisconnectSocket();
                return -1;
            }
        }


        /// <summary>
        /// Ends every DisconnectSocket by calling Dispose, which clears HwRemoteDevice.
        /// OnDisconnected is not invoked here.
        /// </summary>
        private void ExecuteDisConnectedDelegate()
        {
            try
            {
            }
            finally
            {
                Dispose();
            }
        }

        /// <summary>
        /// Uses the stack to disconnect when a device handle exists; otherwise it closes the
        /// connector's raw client, which covers links whose handle never arrived. Errors are logged
        /// and swallowed, and ExecuteDisConnectedDelegate runs afterwards in every case, so the
        /// handle ends up cleared.
        /// </summary>
        private void DisconnectSocket()
        {
            try
            {
                lock (this)
                {
                    Log.Instance().Error("HwControlChannel:DisconnectSocket", "disconnect bluetooth channel");

                    if (null != mStack && null != HwRemoteDevice)
                    {
                        Log.Instance().Error("HwControlChannel:DisconnectSocket", "disconnect HwRemoteDevice");
                        mStack.disconnectBluetooth(HwRemoteDevice);
                    }
                    else if (null != mConnector)
                    {
                        Log.Instance().Error("HwControlChannel:DisconnectSocket", "disconnect mConnector");
                        mConnector.close();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance().Error("HwControlChannel:DisconnectSocket", ex.Message);
            }
            finally
            {
                Log.Instance().Info("HwControlChannel:DisconnectSocket", "channel disconnected");
            }
            ExecuteDisConnectedDelegate();
        }

        /// <summary>
        /// Only clears HwRemoteDevice. The stack, the clients and the connector remain, so a later
        /// Open can reuse this instance.
        /// </summary>
        public void Dispose()
        {
            try
            {
                HwRemoteDevice = null;
            }
            catch (Exception ex)
            {
                Log.Instance().Error("ControlChannel:Dispose", ex.Message);
            }

        }

        /// <summary>
        /// Describes RemoteDevice, which stays set after a disconnect. It therefore returns the
        /// last opened device even after the link drops, and null only before the first Open.
        /// </summary>
        public BTDeviceInfo GetConnectedDeviceInfo()
        {
            if (RemoteDevice == null)
                return null;
            return new BTDeviceInfo
            {
                Name = RemoteDevice.DeviceName,
                DeviceType = Scanner.GetBtDeviceType(RemoteDevice.ClassOfDevice),
                DeviceInfo = RemoteDevice
            };

        }

        /// <summary>
        /// Returns an empty string when no radio is available.
        /// </summary>
        public string GetLocalName()
        {
            BluetoothRadio br = GetBlueToothRadio();
            if (null != br)
            {
                return br.Name;
            }
            else
            {
                return "";
            }
        }

        #region IHwDeviceListener Methods
        /// <summary>
        /// Picks the handle whose MAC matches RemoteDevice (case-insensitive), or else the first
        /// entry; with devices A and B where only B's address matches, B is chosen. A null list is
        /// ignored, and an empty list clears the handle and fires OnDisconnected.
        /// </summary>
        public void onDeviceListChanged(List<HwDevice> devices)
        {
            if (devices == null)
            {
                return;
            }
            Log.Instance().Info("CommandReceiver:onDeviceListChanged", devices.Count.ToString());
            if (devices.Count < 1)
            {
                // The link is gone (closed or dropped).
                HwRemoteDevice = null;
                OnDisconnected?.Invoke();
                return;
            }
            try
            {
                foreach (HwDevice r in devices)
                {
                    if (r.BtMacAddr.ToLower() == RemoteDevice.DeviceAddress.ToString().ToLower())
                    {
                        HwRemoteDevice = r;
                        return;
                    }
                }
                // With no match, it falls back to the first device rather than leaving the handle
                // null, which is what the wait in ConnectNative looks for.
                HwRemoteDevice = devices[0];
            }
            catch (Exception ex)
            {
                // An exception during matching, such as RemoteDevice or a MAC being null, also
                // falls back to the first device.
                HwRemoteDevice = devices[0];
                Log.Instance().Error("HwControlChannel:onDeviceListChanged", ex.Message);
            }
        }

        /// <summary>
        /// Accepts every incoming connection attempt, whatever the auth and channel type; it only
        /// logs them.
        /// </summary>
        public bool onConnecting(HwDevice device, int authType, int channelType)
        {
            Log.Instance().Info("CommandReceiver:onConnecting", $"{device.Name} : {authType} : {channelType}");
            return true;
        }
        #endregion

        /// <summary>
        /// Turns hotspot events into Message objects for the callback given to the constructor.
        /// retCode 1 marks success and 0 failure, and failure events carry their payload as
        /// reasoncode.
        /// </summary>
        private class HotspotNotifier : IHwNotifier
        {
            private OnReceivedHwMessage mHandler;
            public HotspotNotifier(OnReceivedHwMessage handler)
            {
                mHandler = handler;
            }
            public void onNotify(HwDevice device, int eventType, object obj)
            {

                Message msg = new Message();
                Log.Instance().Info("HotspotNotifier:onNotify", "eventType:" + eventType);
                if (HwHotsportEventType.EVENT_TYPE_HOTSPORT_ENABLE_SUCCESSFULL == eventType)
                {
                    Log.Instance().Info("HotspotNotifier:onNotify", "receive: " + 1);
                    msg.cmd = (int)MessageCmdWord.OpenHotSpot;
                    msg.retCode = 1;
                    // SSID, password and IP are filled only when the payload is a HotsportInfo;
                    // otherwise the success message is sent without them.
                    HotsportInfo info = obj as HotsportInfo;
                    if (null != info)
                    {
                        msg.ssid = info.mSSID;
                        msg.pwd = info.mPassword;
                        msg.ip = info.mHotspotIp;
                    }
                }
                else if (HwHotsportEventType.EVENT_TYPE_HOTSPORT_ENABLE_FAILED == eventType)
                {
                    msg.cmd = (int)MessageCmdWord.OpenHotSpot;
                    msg.retCode = 0;
                    if (null != obj)
                    {
                        // The payload must be a boxed int here; any other type throws
                        // InvalidCastException out of onNotify.
                        msg.reasoncode = (int)obj;
                    }
                }
                else if (HwHotsportEventType.EVENT_TYPE_HOTSPORT_DISABLE_SUCCESSFULL == eventType)
                {
                    msg.cmd = (int)MessageCmdWord.CloseHotSpot;
                    msg.retCode = 1;
                }
                else if (HwHotsportEventType.EVENT_TYPE_HOTSPORT_DISABLE_FAILED == eventType)
                {
                    msg.cmd = (int)MessageCmdWord.CloseHotSpot;
                    msg.retCode = 0;
                    if (null != obj)
                    {
                        msg.reasoncode = (int)obj;
                    }
                }
                else if (HwHotsportEventType.EVENT_TYPE_HOTDATA_ENABLED == eventType)
                {
                    // Enabled and disabled hot data both report as EnableHotData and are told
                    // apart by retCode.
                    msg.cmd = (int)MessageCmdWord.EnableHotData;
                    msg.retCode = 1;
                }
                else if (HwHotsportEventType.EVENT_TYPE_HOTDATA_DISABLED == eventType)
                {
                    msg.cmd = (int)MessageCmdWord.EnableHotData;
                    msg.retCode = 0;
                    if (null != obj)
                    {
                        msg.reasoncode = (int)obj;
                    }
                }
                else if (HwHotsportEventType.CANCEL_CONNECT == eventType)
                {
                    // A cancelled connect reports as HotDataStatuChange with retCode 0.
                    msg.cmd = (int)MessageCmdWord.HotDataStatuChange;
                    msg.retCode = 0;
                    if (null != obj)
                    {
                        msg.reasoncode = (int)obj;
                    }
                }
                else if (HwHotsportEventType.EVENT_TYPE_HOTDATA_CLOSE == eventType)
                {
                    // Hot-data close reports as OpenedHotData with retCode 0.
                    msg.cmd = (int)MessageCmdWord.OpenedHotData;
                    msg.retCode = 0;
                    if (null != obj)
                    {
                        msg.reasoncode = (int)obj;
                    }
                }
                else
                {
                    // Unmapped event types return before the handler, so the callback only ever
                    // sees the commands above.
                    return;
                }
                if (null != mHandler)
                {
                    mHandler(msg);
                }
            }
        }


        /// <summary>
        /// Applies the same mapping to file-share and Wi-Fi ping events. Success messages copy the
        /// address, ports, session id and key out of the payload.
        /// </summary>
        private class FileShareNotifier : IHwNotifier
        {
            private OnReceivedHwMessage mHandler;
            public FileShareNotifier(OnReceivedHwMessage handler)
            {
                mHandler = handler;
            }
            public void onNotify(HwDevice device, int eventType, object obj)
            {
                Message msg = new Message();

                Log.Instance().Info("FileShareNotifier:onNotify", "FileShareNotifier onNotify.");
                if (HwFileShareEventType.EVENT_TYPE_FILESHARE_ENABLE_SUCCESSFULL == eventType)
                {
                    Log.Instance().Info("FileShareNotifier:onNotify", "OpenFileShare done.");
                    msg.cmd = (int)MessageCmdWord.OpenFileShare;
                    msg.retCode = 1;
                    FileShareInfo info = obj as FileShareInfo;
                    if (null != info)
                    {
                        Log.Instance().Info("FileShareNotifier:FileShareInfo", string.Format("IP={0},Port={1},Port1={2},FileTransPort={3}", info.mIP, info.mPort, info.mPort1, info.mFileTransPort));
                        msg.ip = info.mIP;
                        // 12121 is the fallback when mPort does not parse. For example, "8080"
                        // gives 8080, while "abc" leaves 12121.
                        msg.port = 12121;
                        if (int.TryParse(info.mPort, out int port))
                            msg.port = port;
                        // TryParse writes 0 on failure, so an mPort1 or mFileTransPort that does
                        // not parse yields 0, unlike port.
                        int.TryParse(info.mPort1, out msg.port1);
                        int.TryParse(info.mFileTransPort, out msg.fileTransPort);
                        msg.sessionid = 0;
                        // mUUID is parsed as an unsigned session id. A failed parse, a negative
                        // value or an oversized value all yield 0.
                        uint.TryParse(info.mUUID, out msg.sessionid);
                        msg.encryptKey = info.mKey;
                    }
                }
                else if (HwFileShareEventType.EVENT_TYPE_FILESHARE_ENABLE_FAILED == eventType)
                {
                    msg.cmd = (int)MessageCmdWord.OpenFileShare;
                    msg.retCode = 0;
                    if (null != obj)
                    {
                        msg.reasoncode = (int)obj;
                    }
                }
                else if (HwFileShareEventType.EVENT_TYPE_FILESHARE_DISABLE_SUCCESSFULL == eventType)
                {
                    msg.cmd = (int)MessageCmdWord.CloseFileShare;
                    msg.retCode = 1;
                }
                else if (HwFileShareEventType.EVENT_TYPE_FILESHARE_DISABLE_FAILED == eventType)
                {
                    msg.cmd = (int)MessageCmdWord.CloseFileShare;
                    msg.retCode = 0;
                    if (null != obj)
                    {
                        msg.reasoncode = (int)obj;
                    }
                }
                else if (HwFileShareEventType.EVENT_TYPE_WIFI_PING_SUCCESSFULL == eventType)
                {
                    Log.Instance().Info("FileShareNotifier:onNotify", "PingWiFi done.");
                    msg.cmd = (int)MessageCmdWord.PingWifi;
                    msg.retCode = 1;
                    // The ping payload supplies the device's IP, version, hotspot flag and test
                    // port. testport falls back to 0 when mPort does not parse.
                    PingInfo info = obj as PingInfo;
                    if (null != info)
                    {
                        Log.Instance().Info("FileShareNotifier:PingInfo", string.Format("IP={0},Port={1}", info.mIP, info.mPort));
                        msg.ip = info.mIP;
                        msg.testport = 0;
                        msg.version = info.mVersion;
                        msg.is_hotspot = info.mIsHotSpot;
                        int.TryParse(info.mPort, out msg.testport);
                    }
                }
                else if (HwFileShareEventType.EVENT_TYPE_WIFI_PING_FAILED == eventType)
                {
                    msg.cmd = (int)MessageCmdWord.PingWifi;
                    msg.retCode = 0;
                    if (null != obj)
                    {
                        msg.reasoncode = (int)obj;
                    }
                }
                else
                {
                    return;
                }
                if (null != mHandler)
                {
                    mHandler(msg);
                }
            }
        }
    }
}
