/*
 * Turns the asynchronous message flow of a HwControlChannel into blocking request-and-reply calls.
 * Each request method takes the single-slot entry gate and records which request is in flight. It
 * clears the reply signal, sends through the channel, then waits up to 60 s. MessageProcesser,
 * given to the channel as its receive callback, routes each incoming message to a handler. A
 * handler whose reply matches the current operation stores mResult and the reply fields, then sets
 * the signal. Callers read RemoteIP, the ports, the keys and EventReasonCode after a request
 * returns true or false.
 */
using System;
using System.Threading;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using com.galvorio.lynx.security;

namespace ContralChannelLibrary
{
    /// <summary>
    /// This class is NOT THREAD SAFE when concurrently invoking multiple methods. On the other hand, The Methods of HwControlChannel is THREAD SAFE.
    /// </summary>
    internal class ChannelHelper
    {
        public delegate void EnableHotDataChangedHandle(Message msg);

        /// <summary>
        /// Raised when an enable-hot-data reply arrives while no request is in flight, so the
        /// peer's unsolicited hot-data change reaches subscribers instead of a waiting caller.
        /// </summary>
        public event EnableHotDataChangedHandle EnableHotDataChanged;

        public delegate void CancelConnectHandle(Message msg);
        /// <summary>
        /// Raised for every CANCEL_CONNECT message, before the handler wakes any waiting request
        /// with a false result.
        /// </summary>
        public event CancelConnectHandle CancelConnectChanged;

        public delegate void CloseHotData(Message msg);
        /// <summary>
        /// Raised for every hot-data-close reply; it changes no state and wakes no waiting request.
        /// </summary>
        public event CloseHotData onHotDataClosed;

        //保证同一时刻只有一个主动消息请求在进行
        private HwControlChannel mChannel;
        /// <summary>
        /// Written by a reply handler before it sets mEventSignal, and read by the request method
        /// only after WaitEvent returns true, so it holds the outcome of the latest matching reply.
        /// </summary>
        private bool mResult;   //result from event
        /// <summary>
        /// Set while the entry gate is held and compared by each reply handler to decide whether a
        /// reply belongs to the waiting request; NONE means idle.
        /// </summary>
        private MessageType mCurrentOperaton = MessageType.NONE;    //当前正在处理的请求消息

        /// <summary>
        /// Entry gate, initially free so the first request can enter; only one request-and-wait runs
        /// at a time, and a caller that cannot get in within ENTRY_TIME_OUT gives up.
        /// </summary>
        private readonly SemaphoreSlim mEntrySignal = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Manual-reset, so a reply that arrives between sending and waiting stays signalled and is
        /// not lost; CleanEvent clears it before each send and WaitEvent clears it after a
        /// successful wait.
        /// </summary>
        private readonly ManualResetEventSlim mEventSignal = new ManualResetEventSlim(false);
        private const int ENTRY_TIME_OUT = 10000; // 10秒
        private const int EVENT_TIME_OUT = 60000; // 60秒

        private string mRemoteIP;
        /// <summary>
        /// Filled from the ip field of successful ping, open and hotspot replies; the lock covers
        /// the handler writing it while a caller reads it.
        /// </summary>
        public string RemoteIP   //主动返回请求消息中的对端IP
        {
            get
            {
                lock (this)
                {
                    return mRemoteIP;
                }
            }
            set
            {
                lock (this)
                {
                    mRemoteIP = value;
                }
            }
        }

        /// <summary>
        /// Set only by a successful open reply, as are RemotePort1, RemoteFileTransPort,
        /// NetworkShared and SessionID; a failed reply leaves their earlier values.
        /// </summary>
        public int RemotePort { get; private set; }
        public int RemotePort1 { get; private set; }
        public int RemoteFileTransPort { get; private set; }
        /// <summary>
        /// Set, together with RemotePwd, by a successful hotspot reply.
        /// </summary>
        public string RemoteSSID { get; private set; }
        public string RemotePwd { get; set; }
        public bool NetworkShared { get; private set; }
        /// <summary>
        /// Set, along with RemoteVersion and IsRemoteHotspot, by a successful ping reply.
        /// </summary>
        public int RemoteTestPort { get; private set; }
        public static bool IsBluetoothOn { get { return HwControlChannel.GetBlueToothRadio() != null; } }
        public uint SessionID { get; private set; }
        /// <summary>
        /// Holds the reason code of a failed reply, the out code of mChannel.Open, or the
        /// response-timeout code; a success does not reset it, so it keeps the last failure's
        /// value.
        /// </summary>
        public int EventReasonCode { get; private set; }
        /// <summary>
        /// Both keys are given the same value by a successful open reply that carries a non-empty
        /// key.
        /// </summary>
        public byte[] EncryptKey { get { return mChannel.EncryptKey; } }
        public byte[] DecryptKey { get { return mChannel.DecryptKey; } }
        public BluetoothDeviceInfo RemoteDevice
        {
            get
            {
                return mChannel.RemoteDevice;
            }
        }

        public string RemoteVersion { get; private set; } 
        public bool IsRemoteHotspot { get; private set; }
        public bool FileShare { get;private set; }
        
        /// <summary>
        /// Passing MessageProcesser as the channel's callback is what lets the reply handlers
        /// complete the blocking requests.
        /// </summary>
        public ChannelHelper()
        {
            mChannel = new HwControlChannel(new OnReceivedHwMessage(MessageProcesser));
        }

        /// <summary>
        /// Forwards the disconnect callback to the channel; UnRegiser removes it the same way.
        /// </summary>
        public void Register(Action OnDisConned)
        {
            mChannel.Register(OnDisConned);
        }
        public void UnRegiser(Action OnDisConned)
        {
            mChannel.UnRegiser(OnDisConned);
        }
        /// <summary>
        /// out current operation queue
        /// </summary>
        private bool EnterOperation(MessageType msg, CancellationToken token)
        {
            try
            {
                // Returns false on a 10 s timeout or cancellation; the entry gate is then left
                // as it was and no operation is recorded.
                if (mEntrySignal.Wait(ENTRY_TIME_OUT, token))
                {
                    // The wait took the gate, so a second caller blocks until ExitOperation
                    // releases it.
                    mCurrentOperaton = msg;
                    return true;
                }
            }
            catch (OperationCanceledException ex)
            {
                Log.Instance().Error("ChannelHelper:EnterOperation", ex);
            }
            catch (Exception ex)
            {
                Log.Instance().Error("ChannelHelper:EnterOperation", ex);
            }
            return false;
        }
        /// <summary>
        /// Without a token the entry wait is bounded only by the 10 s entry timeout.
        /// </summary>
        private bool EnterOperation(MessageType msg)
        {
            return EnterOperation(msg, CancellationToken.None);
        }

        /// <summary>
        /// The operation is reset before the gate is released, so a late reply arriving afterwards
        /// no longer matches and is dropped. Each successful EnterOperation needs exactly one call
        /// here; an extra Release would exceed the semaphore's maximum of 1 and throw, which is
        /// caught and logged.
        /// </summary>
        private void ExitOperation()
        {
            try
            {
                mCurrentOperaton = MessageType.NONE;
                mEntrySignal.Release();
            }
            catch (Exception ex)
            {
                Log.Instance().Error("ChannelHelper:ExitOperation", ex);
            }
        }

        /// <summary>
        /// Returns true only if a handler set the signal within ms, and then clears it for the next
        /// request. Cancellation throws OperationCanceledException, which is caught and logged, so
        /// a cancelled wait returns false and callers handle it like a timeout.
        /// </summary>
        private bool WaitEvent(int ms, CancellationToken token)
        {
            try
            {
                if (mEventSignal.Wait(ms, token))
                {
                    mEventSignal.Reset();
                    return true;
                }
            }
            catch (OperationCanceledException ex)
            {
                Log.Instance().Error("ChannelHelper:WaitEvent", ex);
            }
            catch (Exception ex)
            {
                Log.Instance().Error("ChannelHelper:WaitEvent", ex);
            }
            return false;
        }

        /// <summary>
        /// Defaults to the 60 s reply timeout.
        /// </summary>
        private bool WaitEvent(int ms = EVENT_TIME_OUT)
        {
            return WaitEvent(ms, CancellationToken.None);
        }


        /// <summary>
        /// Drops a signal left by an earlier message. For example, CANCEL_CONNECT sets the signal
        /// even when no request is waiting, and without this the next wait would return at once
        /// with a stale mResult.
        /// </summary>
        private bool CleanEvent()
        {
            try
            {
                mEventSignal.Reset();
                return true;
            }
            catch (Exception ex)
            {
                Log.Instance().Error("ChannelHelper:CleanEvent", ex);
            }
            return false;
        }

        /// <summary>
        /// Sets the signal only while the entry gate is taken, meaning CurrentCount is 0.
        /// </summary>
        private void PluseEvent()
        {
            try
            {
                // While the entry gate is free no operation is waiting, so there is nothing to
                // wake.
                if (mEntrySignal.CurrentCount > 0)
                {
                    return;
                }
                mEventSignal.Set();
            }
            catch (Exception ex)
            {
                Log.Instance().Error("ChannelHelper:PluseEvent", ex);
            }
        }

        /// <summary>
        /// Returns null while the channel has no remote device.
        /// </summary>
        public string GetRemoteMac()
        {
            if (mChannel.RemoteDevice != null)
            {
                return mChannel.RemoteDevice.DeviceAddress.ToString();
            }
            return null;
        }
        /// <summary>
        /// Registers as REQUEST_PING, so ProcessReplyPing completes it. The method returns true
        /// only if Open succeeds and a ping reply with retCode 1 arrives within 60 s.
        /// </summary>
        public bool OpenChannel(BTDeviceInfo device, CancellationToken token)
        {
            if (!EnterOperation(MessageType.REQUEST_PING, token))
            {
                return false;
            }
            try
            {
                // Cleared before Open, so a reply that arrives while Open is still running stays
                // signalled for the wait below.
                CleanEvent();

                int iRet = 0;
                // When Open fails, its out code becomes EventReasonCode and the reply wait is
                // skipped.
                if (!mChannel.Open(device.DeviceInfo, out iRet, token))
                {
                    EventReasonCode = iRet;
                    return false;
                }

                if (!WaitEvent(EVENT_TIME_OUT, token))
                {
                    EventReasonCode = (int)LYNX_RET_CODE.ERROR_CODE_NUMBER_RESPONSE_TIMEOUT;
                    Log.Instance().Error("ChannelHelper:OpenChannel", "OpenChannel timeout");
                    return false;
                }

                return mResult;
            }
            catch (Exception ex)
            {
                Log.Instance().Error("ChannelHelper:OpenChannel", ex.Message);
            }
            finally
            {
                // Runs on every exit once the gate is held, including the early returns and
                // exceptions.
                ExitOperation();
            }
            return false;
        }

        /// <summary>
        /// Records REPLY_ENABLE_HOTDATA because ProcessReplyEnableHotData compares the current
        /// operation against that value. A failed send returns false without changing
        /// EventReasonCode.
        /// </summary>
        public bool EnableHotData(CancellationToken token)
        {
            if (!EnterOperation(MessageType.REPLY_ENABLE_HOTDATA, token))
            {
                return false;
            }

            try
            {
                CleanEvent();

                if(!mChannel.EnableHotData())
                {
                    return false;
                }
                if (!WaitEvent(EVENT_TIME_OUT, token))
                {
                    EventReasonCode = (int)LYNX_RET_CODE.ERROR_CODE_NUMBER_RESPONSE_TIMEOUT;
                    Log.Instance().Error("ChannelHelper:EnableHotData", "EnableFileShare timeout");
                    return false;
                }

                return mResult;
            }
            catch (Exception ex)
            {
                Log.Instance().Error("ChannelHelper:EnableHotData", ex.Message);
            }
            finally
            {
                ExitOperation();
            }
            return false;
        }

        /// <summary>
        /// Sent directly, without the entry gate or a reply wait, so it can run while another
        /// request is waiting.
        /// </summary>
        public bool SendHotDataState(bool isopen)
        {
            return mChannel.SendHotDataState(isopen);
        }
        /// <summary>
        /// REQUEST_OPEN is matched by ProcessReplyOpen on REPLY_OPEN. FileShare is cleared first,
        /// so it reads true only after a successful reply to this call.
        /// </summary>
        public bool EnableFileShare(bool bEncrypt, CancellationToken token)
        {
            if (!EnterOperation(MessageType.REQUEST_OPEN, token))
            {
                return false;
            }

            try
            {
                CleanEvent();
                FileShare = false;
                if (!mChannel.EnableFileShare(bEncrypt))
                {
                    return false;
                }
                if (!WaitEvent(EVENT_TIME_OUT, token))
                {
                    EventReasonCode = (int)LYNX_RET_CODE.ERROR_CODE_NUMBER_RESPONSE_TIMEOUT;
                    Log.Instance().Error("ChannelHelper:EnableFileShare", "EnableFileShare timeout");
                    return false;
                }
                return mResult;
            }
            catch(Exception ex)
            {
                Log.Instance().Error("ChannelHelper:EnableFileShare", ex.Message);
            }
            finally
            {
                ExitOperation();
            }
            return false;
        }
 
        /// <summary>
        /// EnterOperation is called here without the token, so entry is bounded only by the 10 s
        /// timeout and the token affects only the reply wait. The reply is matched by
        /// ProcessReplyOpenHotPot.
        /// </summary>
        public bool OpenHotSpot(CancellationToken token)   //打开热点
        {
            if (!EnterOperation(MessageType.REQUEST_OPEN_NETWORKSHARE))
            {
                return false;
            }

            try
            {
                CleanEvent();

                if(!mChannel.OpenHotSpot(true))
                {
                    return false;
                }
                if(!WaitEvent(EVENT_TIME_OUT, token))
                {
                    EventReasonCode = (int)LYNX_RET_CODE.ERROR_CODE_NUMBER_RESPONSE_TIMEOUT;
                    Log.Instance().Error("ChannelHelper:EnableFileShare", "OpenHotSpot timeout");
                    return false;
                }

                return mResult;
            }
            catch(Exception ex)
            {
                Log.Instance().Error("ChannelHelper:OpenChannel", ex.Message);
            }
            finally
            {
                ExitOperation();
            }
            return false;
        }

        /// <summary>
        /// Sends the close without taking the gate or waiting for a reply.
        /// </summary>
        public void CloseHotSpot()  //被控端主动关闭热点，对端关闭
        {
            mChannel.CloseHotSpot();
        }

        public void Close()
        {
            mChannel.Close();
        }

        /// <summary>
        /// message proccessor interface implementation
        /// </summary>
        private void MessageProcesser(Message msg)
        {
            // Exceptions from the handlers, including those from subscriber event handlers, are
            // caught and logged here, so none propagate back into the channel's callback.
            try
            {
                Log.Instance().Error(GetType().Name + ":MessageProcesser", "received msg: " + msg.cmd.ToString());
                // The raw cmd value is cast to MessageType. Several reply types are only logged,
                // and unknown values fall to default and are logged as invalid.
                switch ((MessageType)msg.cmd)
                {
                    case MessageType.REPLY_OPEN:
                        Log.Instance().Error(GetType().Name + ":MessageProcesser", "received msg: REPLY_OPEN");
                        ProcessReplyOpen(msg);
                        break;
                    case MessageType.REPLY_OPEN_NETWORKSHARE:
                        Log.Instance().Error(GetType().Name + ":MessageProcesser", "received msg: REPLY_OPEN_NETWORKSHARE");
                        ProcessReplyOpenHotPot(msg);
                        break;
                    case MessageType.REPLY_CLOSE_NETWORKSHARE:
                        Log.Instance().Error(GetType().Name + ":MessageProcesser", "received msg: REPLY_CLOSE_NETWORKSHARE");
                        break;
                    case MessageType.REPLY_QUERY:
                        Log.Instance().Error(GetType().Name + ":MessageProcesser", "received msg: REPLY_QUERY");
                        break;
                    case MessageType.REPLY_CLOSE:
                        Log.Instance().Error(GetType().Name + ":MessageProcesser", "received msg: REPLY_CLOSE");
                        break;
                    case MessageType.NOTIFY:
                        Log.Instance().Error(GetType().Name + ":MessageProcesser", "received msg: NOTIFY");
                        break;
                    case MessageType.REPLY_ENABLE_NETSHARE:
                        Log.Instance().Error(GetType().Name + ":MessageProcesser", "received msg: REPLYA_ENABLE_NETSHARE");
                        break;
                    case MessageType.REPLY_DISABLE_NETSHARE:
                        Log.Instance().Error(GetType().Name + ":MessageProcesser", "received msg: REPLY_DISABLE_NETSHARE");
                        break;
                    case MessageType.REPLY_PING:
                        Log.Instance().Error(GetType().Name + ":MessageProcesser", "received msg: REPLY_PING");
                        ProcessReplyPing(msg);
                        break;
                    case MessageType.REPLY_ENABLE_HOTDATA:
                        Log.Instance().Error(GetType().Name + ":MessageProcesser", "received msg: REPLY_ENABLE_HOTDATA");
                        ProcessReplyEnableHotData(msg);
                        break;
                    // Handled whether or not a request is in flight; see
                    // ProcessReplyCancelConnected.
                    case MessageType.CANCEL_CONNECT:
                        Log.Instance().Error(GetType().Name + ":MessageProcesser", "received msg: REPLY_ENABLE_HOTDATA");
                        ProcessReplyCancelConnected(msg);
                        break;
                    case MessageType.REPLY_HOTDATA_CLOSE:
                        Log.Instance().Error(GetType().Name + ":MessageProcesser", "received msg: REPLAY_HOTDATA_CLOSE");
                        ProcessReplyCloseHotData(msg);
                        break;
                    default:
                        Log.Instance().Error(GetType().Name + ":MessageProcesser", "invalid cmd: " + msg.cmd);
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Instance().Error(GetType().Name + ":MessageProcesser", ex);
            }
        }

        /// <summary>
        /// 处理取消连接消息
        /// </summary>
        /// <param name="msg"></param>
        private void ProcessReplyCancelConnected(Message msg)
        {
            if (CancelConnectChanged != null)
            {
                CancelConnectChanged(msg);
            }
            // Sets a false result and signals without checking the current operation, so any
            // waiting request returns false at once. If no request is waiting, the signal stays
            // set until the next CleanEvent.
            mResult = false;
            mEventSignal.Set();
        }
        /// <summary>
        /// 处理关闭短数据消息
        /// </summary>
        /// <param name="msg"></param>
        private void ProcessReplyCloseHotData(Message msg)
        {
            if (onHotDataClosed != null)
            {
                onHotDataClosed(msg);
            }
        }

        private void ProcessReplyEnableHotData(Message msg)
        {
            // With no request in flight the reply is forwarded to EnableHotDataChanged
            // subscribers; with EnableHotData waiting it completes that call. Any other current
            // operation ignores it.
            if (mCurrentOperaton == MessageType.NONE)
            {
                if (EnableHotDataChanged != null)
                {
                    EnableHotDataChanged(msg);
                }
            }
            else if (mCurrentOperaton == MessageType.REPLY_ENABLE_HOTDATA)
            {
                // A retCode of 1 means success here and in the other handlers; any other value
                // copies reasoncode into EventReasonCode.
                if (msg.retCode == 1)
                {
                    mResult = true;
                }
                else
                {
                    EventReasonCode = msg.reasoncode;
                    mResult = false;
                }
                mEventSignal.Set();
            }
   
            return;
        }

        private void ProcessReplyPing(Message msg)
        {
            // Ignored unless OpenChannel is waiting. On success the peer's test port, version, IP
            // and hotspot flag are copied before the signal is set.
            if (mCurrentOperaton != MessageType.REQUEST_PING)
            {
                return;
            }
            if (msg.retCode == 1)
            {
                mResult = true;
                RemoteTestPort = msg.testport;
                RemoteVersion = msg.version;
                RemoteIP = msg.ip;
                IsRemoteHotspot = msg.is_hotspot;
            }
            else
            {
                EventReasonCode = msg.reasoncode;
                mResult = false;
            }
            mEventSignal.Set();
        }

        private void ProcessReplyEnableNetShare(Message msg)
        {
            // Only updates mResult and never sets mEventSignal, so this reply alone wakes no
            // waiting request.
            if (mCurrentOperaton != MessageType.REQUEST_ENABLE_NETSHARE)
            {
                return;
            }
            if (msg.retCode != 1)
            {
                mResult = true;
                return;
            }
            mResult = false;
        }

        private void ProcessReplyDisableNetShare(Message msg)
        {
            // Like the enable handler, it changes only mResult and signals nothing.
            if (mCurrentOperaton != MessageType.REQUEST_DISABLE_NETSHARE)
            {
                return;
            }
            if (msg.retCode != 1)
            {
                mResult = false;
                return;
            }
            mResult = true;
        }

        private void ProcessNotify(Message msg)
        {
            // None of the listed notify types changes any state.
            switch (msg.notifyid)
            {
                case NotifyType.DATA_STOPPED:
                    break;
                case NotifyType.DATA_STARTED:
                    break;
                case NotifyType.TUNNEL_BROKEN:
                    break;
                case NotifyType.REQUEST_FILE_LIST:
                    break;
            }
        }

        private void ProcessReplyOpen(Message msg)
        {
            // Ignored unless EnableFileShare is waiting. On retCode 1 it copies the addressing and
            // session fields before signalling; on any other code it records the reason and clears
            // FileShare.
            if (mCurrentOperaton != MessageType.REQUEST_OPEN)
            {
                return;
            }

            if (msg.retCode != 1)
            {
                EventReasonCode = msg.reasoncode;
                mResult = false;
                FileShare = false;
            }
            else
            {
                FileShare = true;
                RemoteIP = msg.ip;
                RemotePort = msg.port;
                RemotePort1 = msg.port1;
                RemoteFileTransPort = msg.fileTransPort;
                NetworkShared = msg.networkshare == 1;
                SessionID = msg.sessionid;
                // The key from the reply is turned into an AES key by HwSessionUtil and used for
                // both directions. When the reply carries no key, the channel's existing keys are
                // kept.
                if (!string.IsNullOrEmpty(msg.encryptKey))
                {
                    mChannel.DecryptKey = HwSessionUtil.getTransAesKey(msg.encryptKey);
                    mChannel.EncryptKey = mChannel.DecryptKey;
                }
                // RemoteTestPort in this log line comes from the earlier ping reply, not from this
                // message.
                Log.Instance().Info("ChannelHelper:ProcessReplyOpen", string.Format("OpenFileShare Success.IP={0},Port={1},TestPort={2}", RemoteIP, RemotePort, RemoteTestPort));
                mResult = true;
            }
            mEventSignal.Set();
        }

        private void ProcessReplyOpenHotPot(Message msg)
        {
            // Ignored unless OpenHotSpot is waiting. On success the SSID, password and IP come
            // from the reply; otherwise only the reason code is kept.
            if (mCurrentOperaton != MessageType.REQUEST_OPEN_NETWORKSHARE)
            {
                return;
            }
            if (msg.retCode != 1)
            {
                EventReasonCode = msg.reasoncode;
                mResult = false;
            }
            else
            {
                mResult = true;
                RemoteSSID = msg.ssid;
                RemotePwd = msg.pwd;
                RemoteIP = msg.ip;
            }
            mEventSignal.Set();
        }
        /// <summary>
        /// 为了返回连接时的设备信息
        /// </summary>
        /// <returns></returns>
        public BTDeviceInfo GetConnectedDeviceInfo()
        {
           // Forwards to the channel's record of the connected device.
           return mChannel.GetConnectedDeviceInfo();
        }

        /// <summary>
        /// 获取本端的蓝牙名称，主要用于和对端比较，如果和对端名称一样，则不写名称到数据库中
        /// </summary>
        /// <returns></returns>
        public string GetLocalName()
        {
            // Forwards to the channel to read the local Bluetooth name.
            return mChannel.GetLocalName();
        }

    }
}
