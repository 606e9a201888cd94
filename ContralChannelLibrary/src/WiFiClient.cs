/*
 * Connects the machine's first Wi-Fi interface to a given SSID by installing a WLAN profile and
 * connecting with it, then waits until the local address is on the same network as a remote IP.
 * Connect is serialized by an auto-reset event; it saves the current connection, tries four
 * profile variants through ConnectTo, and rescans through WiFiFinder when a first attempt fails.
 * DisConnect disconnects, deletes the installed profile and reconnects to the saved previous
 * profile. A Disconnected notification for the SSID clears Connected and runs the registered
 * callback on a worker task, and an exception in ConnectTo rebuilds the native client.
 */
using NativeWifi;
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ContralChannelLibrary
{
    class WiFiClient
    {
        /// <summary>
        /// First interface of mClient. It is null when initialization threw or ReInitAdapter found
        /// no adapter; Connect retries initialization then.
        /// </summary>
        private WlanClient.WlanInterface mAdapter;

        /// <summary>
        /// Created lazily by Connect or by ReInitAdapter and subscribed to the adapter's
        /// WlanNotification, so its scan wait ends on ScanComplete or ScanFail instead of running
        /// to its timeout.
        /// </summary>
        private WiFiFinder mWiFiFinder;

        /// <summary>
        /// Milliseconds a Connect waits for a running Connect to finish before returning false.
        /// </summary>
        private const int TIME_OUT = 30000;

        /// <summary>
        /// SSID of the latest Connect. Both templates put it in the name element, so it is also the
        /// profile name that DeleteProfile removes and that the Disconnected check compares with.
        /// </summary>
        private string mSsid;

        /// <summary>
        /// Connection captured at the start of Connect; RecoverConnection reconnects to its profile
        /// after DisConnect deletes the temporary one.
        /// </summary>
        private Wlan.WlanConnectionAttributes mPreConnection;

        /// <summary>
        /// Template for a network without a key: {0} is the XML-escaped SSID and {1} its UTF-8
        /// bytes in hex.
        /// </summary>
        private const string STRING_PROFILE_OPEN = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n        <WLANProfile xmlns =\"http://www.microsoft.com/networking/WLAN/profile/v1\">\r\n          <name>{0}</name>\r\n          <SSIDConfig>\r\n            <SSID>\r\n              <hex>{1}</hex>\r\n              <name>{0}</name>\r\n            </SSID>\r\n            <nonBroadcast>false</nonBroadcast>\r\n          </SSIDConfig>\r\n          <connectionType>ESS</connectionType>\r\n          <connectionMode>manual</connectionMode>\r\n          <MSM>\r\n            <security>\r\n              <authEncryption>\r\n                <authentication>open</authentication>\r\n                <encryption>none</encryption>\r\n                <useOneX>false</useOneX>\r\n              </authEncryption>\r\n            </security>\r\n          </MSM>\r\n        </WLANProfile>";

        /// <summary>
        /// Template for a keyed network: {0} escaped SSID, {1} hex SSID, {2} escaped key, {3}
        /// authentication, {4} encryption, {5} key type; the key is written as plain text, since
        /// protected is false.
        /// </summary>
        private const string STRING_PROFILE_WPA2 = "<?xml version=\"1.0\" encoding=\"us-ascii\"?>\r\n        <WLANProfile xmlns =\"http://www.microsoft.com/networking/WLAN/profile/v1\">\r\n          <name>{0}</name>\r\n          <SSIDConfig>\r\n            <SSID>\r\n              <hex>{1}</hex>\r\n              <name>{0}</name>\r\n            </SSID>\r\n          </SSIDConfig>\r\n          <connectionType>ESS</connectionType>\r\n          <connectionMode>manual</connectionMode>\r\n          <MSM>\r\n            <security>\r\n              <authEncryption>\r\n                <authentication>{3}</authentication>\r\n                <encryption>{4}</encryption>\r\n                <useOneX>false</useOneX>\r\n              </authEncryption>\r\n              <sharedKey>\r\n\t        <keyType>{5}</keyType>\r\n\t        <protected>false</protected>\r\n\t        <keyMaterial>{2}</keyMaterial>\r\n              </sharedKey>\r\n            </security>\r\n          </MSM>\r\n          <MacRandomization xmlns=\"http://www.microsoft.com/networking/WLAN/profile/v3\">\r\n\t\t    <enableRandomization>false</enableRandomization>\r\n\t      </MacRandomization>\r\n        </WLANProfile>";

        /// <summary>
        /// Set once SetProfile completes without throwing; DisConnect deletes the profile and
        /// restores the old connection only while this is true.
        /// </summary>
        public bool ProfileSetted { get; private set; }

        /// <summary>
        /// True only after a ConnectTo attempt returned true. It is cleared at the start of each
        /// Connect, by DisConnect and by a Disconnected notification for mSsid.
        /// </summary>
        public bool Connected { get; private set; }

        /// <summary>
        /// Starts signaled, so the first Connect does not wait. Each Connect that got it sets it
        /// again in its finally block.
        /// </summary>
        private AutoResetEvent mSignal = new AutoResetEvent(true);


        /// <summary>
        /// Single callback run on a worker task when mSsid reports Disconnected; Register replaces
        /// it.
        /// </summary>
        private Action  OnWifiDisconnected;
        /// <summary>
        /// Result of the rescan in ConnectTo, reused by the later attempts of the same Connect; an
        /// empty profileName makes the next failed attempt scan again.
        /// </summary>
        private Wlan.WlanAvailableNetwork mCurNetwork;
        private WlanClient mClient;

        /// <summary>
        /// Initializes the adapter at once; if none is found here, Connect tries again.
        /// </summary>
        public WiFiClient(IContext c)
        {
            InitWifiAdapter();
        }

        /// <summary>
        /// Only one callback is held; a later Register replaces the earlier one.
        /// </summary>
        public void Register(Action onDisconnected)
        {
            OnWifiDisconnected = onDisconnected;
        }

        /// <summary>
        /// Clears the stored callback, whichever delegate is passed in.
        /// </summary>
        public void Unregister(Action onDisconnected)
        {
            OnWifiDisconnected = null;
        }

        /// <summary>
        /// Returns true once one of four attempts connects and the local address shares a network
        /// with remoteIP. Attempt i is passed to ConnectTo as the profile variant index, and
        /// cancellation is checked before each attempt, so a canceled token returns false between
        /// attempts. Any exception is logged and becomes false; the finally block releases the
        /// signal on every path that got past the wait.
        /// </summary>
        public async Task<bool> Connect(string ssid, string pwd, string remoteIP, CancellationToken token )
		{
            // Outside the try, so that a Connect that timed out here does not set the signal that the
            // running Connect holds.
            if (!this.mSignal.WaitOne(TIME_OUT))
            {
                return false;
            }
            try
            {
                // The adapter can be null after a failed construction or after ReInitAdapter found
                // none, so initialization is tried once more.
                if (this.mAdapter == null)
                    this.InitWifiAdapter();

                if (this.mAdapter == null)
                {
                    return false;
                }


                // The finder must be subscribed before ConnectTo can call Find, otherwise Find
                // would always wait its full ten seconds.
                if (this.mWiFiFinder == null)
                {
                    this.mWiFiFinder = new WiFiFinder(this.mAdapter);
                    this.mAdapter.WlanNotification += this.mWiFiFinder.OnScanNotified;
                }

                this.mSsid = ssid;

                // Reset so that DisConnect acts only on the profile and connection of this
                // Connect.
                this.ProfileSetted = false;
                this.Connected = false;


                // Captured before the new profile replaces the current connection, so DisConnect
                // can restore it.
                SavePreConnection();
                // Only logs any stored profile XML for this SSID; a failure is logged and ignored.
                PrintExistedProfile(mSsid);

                // An empty network has no profileName, so the first failed attempt triggers a
                // rescan and later attempts reuse its result.
                this.mCurNetwork = new Wlan.WlanAvailableNetwork();
                // Four tries cover the four entries of the authentication and cipher lists used
                // when no scan data applies.
                for (var i = 0; i < 4; i++)
                {
                    if (token.IsCancellationRequested)
                    {
                        return false;
                    }

                    Log.Instance().Info(this.GetType().Name + ":Connect", "start connectto");
                    if (this.ConnectTo(i, pwd, remoteIP, token))
                    {
                        Log.Instance().Info(this.GetType().Name + ":Connect", "connectto done");
                        this.Connected = true;
                        return true;
                    }
                }
                return false;
            }
            catch (Exception e)
            {
                Log.Instance().Error(this.GetType().Name + ":Connect", e.Message);
                return false;
            }
            finally
            {
                // Lets the next waiting Connect run, including after early returns and exceptions.
                mSignal.Set();
            }
        }

        /// <summary>
        /// Reuses mClient when it exists and takes its first interface; connection notifications
        /// are subscribed here so OnConnectionNotified sees disconnects. When there is no
        /// interface, mAdapter keeps its previous value; when anything throws, it is set to null.
        /// </summary>
        private void InitWifiAdapter()
        {
            try
            {
                if (this.mClient == null)
                {
                    this.mClient = new WlanClient();
                }
                WlanClient.WlanInterface[] interfaces = this.mClient.Interfaces;
                if (interfaces == null || interfaces.Length < 1)
                {
                    Log.Instance().Error(this.GetType().Name + ":InitWifiAdapter", "No WiFi Adapter!!!");
                    return;
                }

                // Only the first interface is used, even on machines with several adapters.
                this.mAdapter = interfaces[0];

                this.mAdapter.WlanConnectionNotification +=
                    new WlanClient.WlanInterface.WlanConnectionNotificationEventHandler(
                        this.OnConnectionNotified);

            }
            catch (Exception e)
            {
                Log.Instance().Error(this.GetType().Name + ":InitWifiAdapter", e);
                this.mAdapter = null;
            }
        }

        /// <summary>
        /// Disposes a possibly null resource and logs rather than throws, so ReInitAdapter can go
        /// on to build a new client.
        /// </summary>
        private void DisposeResource(IDisposable res)
        {
            try
            {
                if (null != res)
                {
                    res.Dispose();
                }
            }
            catch (Exception e)
            {
                Log.Instance().Error(this.GetType().Name + ":DisposeResource", e);
            }
        }

        /// <summary>
        /// False when there is no adapter, when its radio state is off, or when reading the state
        /// throws.
        /// </summary>
        public bool IsWiFiOn()
        {
            try
            {
                return this.mAdapter != null
                    && this.mAdapter.RadioState != Wlan.DOT11_RADIO_STATE.dot11_radio_state_off;
            }
            catch (Exception e)
            {
                Log.Instance().Error("WiFiClient:IsWiFiOn", e);
                return false;
            }
        }


        /// <summary>
        /// Does nothing when the radio is already on. Otherwise it passes a WLAN_PHY_RADIO_STATE
        /// for PHY index 0, with hardware and software states both on, to WlanSetInterface with the
        /// RadioState opcode. The struct is copied into unmanaged memory, which finally frees even
        /// when the call throws.
        /// </summary>
        public void OpenWifi()
        {
            if (!this.IsWiFiOn() && this.mAdapter != null)
            {
                Log.Instance().Info("WiFiClient:OpenWifi:", "Wifi is off, will open it");

                IntPtr radioPtr = new IntPtr(0);
                Wlan.WLAN_PHY_RADIO_STATE radioState = new Wlan.WLAN_PHY_RADIO_STATE();
                radioState.dwPhyIndex = 0;
                radioState.dot11HardwareRadioState = Wlan.DOT11_RADIO_STATE.dot11_radio_state_on;
                radioState.dot11SoftwareRadioState = Wlan.DOT11_RADIO_STATE.dot11_radio_state_on;
                radioPtr = Marshal.AllocHGlobal(Marshal.SizeOf(radioState));
                try
                {
                    Marshal.StructureToPtr(radioState, radioPtr, false);

                    Wlan.WlanSetInterface(this.mClient.ClientHandle, this.mAdapter.InterfaceGuid,
                    Wlan.WlanIntfOpcode.RadioState,
                    (uint)Marshal.SizeOf(typeof(Wlan.WLAN_PHY_RADIO_STATE)),
                    radioPtr, IntPtr.Zero);
                }
                finally
                {
                    Marshal.FreeHGlobal(radioPtr);
                }
            }
            else if (this.mAdapter == null)
            {
                //网卡模块出问题，初始化没有完成
                Log.Instance().Info("WiFiClient.OpenWifi:", "没有找到WIFI模块");
            }
        }

        /// <summary>
        /// Builds a keyed profile. From attempt 2 on, when the scanned network reports security
        /// enabled, authentication and cipher come from its default algorithms; otherwise they come
        /// from the two lists by idx % 4. An unknown algorithm keeps WPA2PSK or AES, a WEP cipher
        /// switches the key type to networkKey, and the logged copy shows ****** instead of the
        /// key.
        /// </summary>
        private static string CreateProfileEncrypt(int idx, Wlan.WlanAvailableNetwork network, string ssid, string key)
        {
            string profile = "";
            string hex = ToUtf8HexString(ssid);
            var name = SecurityElement.Escape(ssid);
            var keyMaterial = SecurityElement.Escape(key);

            //如果是个wpa2的加密方式
            string[] authList ={"WPAPSK", "WPAPSK", "WPA2PSK", "WPA2PSK"};
            // Paired by index with authList: idx 0 gives WPAPSK/TKIP, 1 WPAPSK/AES, 2 WPA2PSK/AES
            // and 3 WPA2PSK/TKIP.
            string[] cipherList = { "TKIP", "AES", "AES", "TKIP" };
            
            // A default WlanAvailableNetwork has securityEnabled false, so an attempt without a
            // scan result always takes the list branch.
            if (idx >= 2 && network.securityEnabled)
            {
                Log.Instance().Info("CreateProfileEncrypt", "using wpa2.xml");

                var auth = "WPA2PSK";
                var cipher = "AES";
                var keyType = "passPhrase";

                switch(network.dot11DefaultAuthAlgorithm)
                {
                    case Wlan.Dot11AuthAlgorithm.WPA_PSK:
                        auth = "WPAPSK";
                        break;
                    case Wlan.Dot11AuthAlgorithm.RSNA_PSK:
                        auth = "WPA2PSK";
                        break;
                    default:
                        Log.Instance().Debug("WiFiClient:CreateProfileEncrypt", string.Format("auth algorithm not support: {0}", network.dot11DefaultAuthAlgorithm));
                        break;

                }

                switch(network.dot11DefaultCipherAlgorithm)
                {
                    case Wlan.Dot11CipherAlgorithm.TKIP:
                        cipher = "TKIP";
                        break;
                    case Wlan.Dot11CipherAlgorithm.CCMP:
                        cipher = "AES";
                        break;
                    case Wlan.Dot11CipherAlgorithm.WEP:
                        cipher = "WEP";
                        keyType = "networkKey";
                        break;
                    default:
                        Log.Instance().Debug("WiFiClient:CreateProfileEncrypt", string.Format("cipher algorithm not support: {0}", network.dot11DefaultCipherAlgorithm));
                        break;
                }

                profile = string.Format(STRING_PROFILE_WPA2, name, hex, keyMaterial, auth, cipher, keyType);

                Log.Instance().Debug("WiFiClient:CreateProfileEncrypt", string.Format(STRING_PROFILE_WPA2, name, hex, "******", auth, cipher, keyType));
            }
            else
            {
                Log.Instance().Info("WiFiClient:CreateProfileEncrypt", "using wpa2.xml with default security parameters: "
                    + network.securityEnabled.ToString() + " - " + network.profileName);
                // Connect passes 0 to 3, and the modulo keeps any larger index inside the
                // four-entry lists as well.
                var auth = authList[idx % 4];
                var cipher = cipherList[idx % 4];
                var keyType = "passPhrase";

                profile = string.Format(STRING_PROFILE_WPA2, name, hex, keyMaterial, auth, cipher, keyType);

                Log.Instance().Debug("WiFiClient:CreateProfileEncrypt", string.Format(STRING_PROFILE_WPA2, name, hex, "******", auth, cipher, keyType));
            }
            return profile;
        }

        /// <summary>
        /// Returns upper-case hex of the UTF-8 bytes, two digits per byte; for example "AB" gives
        /// 4142, and an empty SSID gives an empty string.
        /// </summary>
        private static string ToUtf8HexString(string s)
        {
            var ba = Encoding.UTF8.GetBytes(s);
            var hex = "";
            for (var i = 0; i < ba.Length; i++)
            {
                hex += String.Format("{0:X2}", ba[i]);
            }
            return hex;
        }

        /// <summary>
        /// A null or empty key selects the open template; any other key goes to
        /// CreateProfileEncrypt with the same idx and network.
        /// </summary>
        private static string CreateProfile(int idx, Wlan.WlanAvailableNetwork network, string ssid, string key)
        {
            string profile = "";
            string hex = ToUtf8HexString(ssid);

            if (!string.IsNullOrEmpty(key))
            {
                profile = CreateProfileEncrypt(idx, network, ssid, key);
            }
            else
            {
                Log.Instance().Info("WiFiClient:CreateProfile", "using Open");
                profile = string.Format(STRING_PROFILE_OPEN, SecurityElement.Escape(ssid), hex);

                Log.Instance().Debug("WiFiClient:CreateProfile", profile);
            }
            return profile;
        }

        /// <summary>
        /// Polls NetworkDetector.IsSameWlan up to 15 times with 2 seconds between polls, so it
        /// gives up after about 30 seconds. Cancellation is checked before each poll and returns
        /// false.
        /// </summary>
        private bool WaitForIpAllocated(string remoteIP, CancellationToken token)
        {

            Log.Instance().Error(this.GetType().Name + ":WaitForIpAllocated", "start WaitForIpAllocated: " + remoteIP);
            for (var i = 0; i < 15; i++)
            {

                if (token.IsCancellationRequested)
                {
                    Log.Instance().Error(this.GetType().Name + ":WaitForIpAllocated", "WaitForIpAllocated canceled");
                    return false;
                }

                if (NetworkDetector.IsSameWlan(remoteIP))
                {
                    Log.Instance().Error(this.GetType().Name + ":WaitForIpAllocated", "WaitForIpAllocated done");
                    return true;
                }

                Thread.Sleep(2000);
            }
            Log.Instance().Error(this.GetType().Name + ":WaitForIpAllocated", "end WaitForIpAllocated,not int the same wlan: " + remoteIP);
            return false;
        }

        /// <summary>
        /// If reading CurrentConnection throws, the error is logged and mPreConnection keeps
        /// whatever an earlier Connect stored.
        /// </summary>
        private void SavePreConnection()
        {
            try
            {
                if(this.mAdapter != null)
                {
                    this.mPreConnection = this.mAdapter.CurrentConnection;

                    Log.Instance().Info(this.GetType().Name + ":SavePreConnection", "profile: " + this.mPreConnection.profileName);
                }
            }
            catch(Exception e)
            {
                Log.Instance().Error(this.GetType().Name + ":SavePreConnection", e);
            }
        }

        /// <summary>
        /// Reconnects with the saved profile only when it had a name and was not disconnected,
        /// disconnecting or not ready when it was saved. A null adapter or a failing call is
        /// logged, not thrown.
        /// </summary>
        private void RecoverConnection()
        {
            try
            {
                if(!string.IsNullOrEmpty(this.mPreConnection.profileName)
                    && this.mPreConnection.isState != Wlan.WlanInterfaceState.Disconnected
                    &&this.mPreConnection.isState != Wlan.WlanInterfaceState.Disconnecting
                    && this.mPreConnection.isState != Wlan.WlanInterfaceState.NotReady)
                    this.mAdapter.Connect(Wlan.WlanConnectionMode.Profile, Wlan.Dot11BssType.Any, this.mPreConnection.profileName);

            }catch(Exception e)
            {
                Log.Instance().Error(this.GetType().Name + ":RecoverConnection", e);
            }
        }

        /// <summary>
        /// Counts as connected when the current SSID matches and the state is Connected or
        /// Associating, and then only after WaitForIpAllocated sees remoteIP on the same network;
        /// any exception gives false.
        /// </summary>
        private bool IsConnected(string ssid, string remoteIP, CancellationToken token)
        {
            try
            {
                var current = this.mAdapter.CurrentConnection;
                if (WiFiFinder.GetStringForSSID(current.wlanAssociationAttributes.dot11Ssid) ==ssid)
                {
                    if (current.isState == Wlan.WlanInterfaceState.Connected ||
                         current.isState == Wlan.WlanInterfaceState.Associating)
                    {
                        Log.Instance().Info("IsConnected:ConnectTo",
                           string.Format("network {0} already connected", this.mSsid));
                        return this.WaitForIpAllocated(remoteIP, token);
                    }
                }
                return false;
            }
            catch (Exception e)
            {
                Log.Instance().Error(this.GetType().Name + ":CurrentConnection", e);
                return false;
            }
        }

        /// <summary>
        /// Logs the XML of a stored profile named after the SSID; when none can be read it logs the
        /// error and returns false.
        /// </summary>
        private bool PrintExistedProfile(string ssid)
        {
            try
            {
                var profile = mAdapter.GetProfileXml(ssid);
                Log.Instance().Info(this.GetType().Name + ":PrintExistedProfile", profile);
                return true;
            }
            catch (Exception e)
            {
                Log.Instance().Error(this.GetType().Name + ":PrintExistedProfile", e);
                return false;
            }
        }

        /// <summary>
        /// Returns true at once if already connected to mSsid. Otherwise it installs a profile
        /// built without scan data and connects synchronously; on failure it rescans, rebuilds the
        /// profile from the found network and connects once more. A successful connect still needs
        /// IsConnected to see the SSID and the shared network. An exception rebuilds the WLAN
        /// client and returns false, so the next attempt starts on a new adapter.
        /// </summary>
        private bool ConnectTo(int idx, string pwd, string remoteIP, CancellationToken token)
        {
            try
            {
                if (this.IsConnected(this.mSsid, remoteIP, token))
                {
                    return true;
                }
                // The default network makes CreateProfileEncrypt pick authentication and cipher
                // from its lists by idx.
                var profile = CreateProfile(idx, new Wlan.WlanAvailableNetwork(), this.mSsid, pwd);
                this.SetProfile(this.mSsid, profile);

                if (this.mAdapter.ConnectSynchronously(Wlan.WlanConnectionMode.TemporaryProfile, Wlan.Dot11BssType.Any, profile, 15000, this.mSsid))
                {
                    return this.IsConnected(this.mSsid, remoteIP, token);
                }
                else
                {
                    //重新扫描确认加密方式
                    if (string.IsNullOrEmpty(this.mCurNetwork.profileName))
                    {
                        Log.Instance().Info(this.GetType().Name + ":ConnectTo", "rescan");
                        // Find returns an empty network when the SSID is not seen, which keeps
                        // profileName empty so the next failed attempt scans again.
                        this.mCurNetwork = this.mWiFiFinder.Find(this.mSsid, token);
                    }

                    // Find can return early on cancellation, so a canceled token stops here before
                    // another connect is tried.
                    if(token.IsCancellationRequested)
                    {
                        return false;
                    }
                    //再次构建profile连接
                    profile = CreateProfile(idx, this.mCurNetwork, this.mSsid, pwd);
                    this.SetProfile(this.mSsid, profile);
                    if (this.mAdapter.ConnectSynchronously(Wlan.WlanConnectionMode.TemporaryProfile, Wlan.Dot11BssType.Any, profile, 15000, this.mSsid))
                    {
                        return this.IsConnected(this.mSsid, remoteIP, token);
                    }
                }
                return false;
            }
            catch (Exception e)
            {
                this.ReInitAdapter();
                Log.Instance().Error(this.GetType().Name + ":ConnectTo", e);
                return false;
            }
        }

        /// <summary>
        /// Unsubscribes the connection handler, disposes the client and starts over with a new
        /// client, its first adapter and a new finder subscribed to scan notifications. With no
        /// adapter found, mAdapter and the finder stay null.
        /// </summary>
        private void ReInitAdapter()
        {
            try
            {
                if(this.mAdapter != null)
                {
                    this.mAdapter.WlanConnectionNotification -= new WlanClient.WlanInterface.WlanConnectionNotificationEventHandler(
                        this.OnConnectionNotified);
                    this.mAdapter = null;
                    this.mWiFiFinder = null;
                }

                if(this.mClient != null)
                {
                    this.DisposeResource(this.mClient);
                    this.mClient = null;
                }

                this.InitWifiAdapter();
                if (this.mAdapter != null)
                {
                    this.mWiFiFinder = new WiFiFinder(this.mAdapter);
                    this.mAdapter.WlanNotification += this.mWiFiFinder.OnScanNotified;
                }
            }
            catch(Exception e)
            {
                Log.Instance().Error(this.GetType().Name + ":ReInitAdapter", e);
            }
        }

        /// <summary>
        /// Runs the callback on a pool thread, so the notification handler returns without waiting
        /// for it; exceptions thrown by the callback are logged.
        /// </summary>
        private void ExecuteDisconnectedDelegate()
        {
            Task.Run(() =>
            {
                try
                {
                    if (OnWifiDisconnected != null)
                        OnWifiDisconnected();
                }
                catch(Exception e)
                {
                    Log.Instance().Error(this.GetType().Name + ":ExecuteRecovery", e);
                }
            });
        }

        /// <summary>
        /// Profiles are named after the SSID, so a Disconnected event for mSsid clears Connected and
        /// runs the registered callback. DisConnect then skips calling Disconnect again.
        /// </summary>
        public void OnConnectionNotified(Wlan.WlanNotificationData notifyData, 
                                                                Wlan.WlanConnectionNotificationData connNotifyData)
        {
            try
            {
                switch ((Wlan.WlanNotificationCodeAcm)notifyData.notificationCode)
                {
                    case Wlan.WlanNotificationCodeAcm.ConnectionAttemptFail:
                        Log.Instance().Info("WiFiFinder:OnConnectionNotified", connNotifyData.profileName + "ConnectionAttemptFail");
                        break;
                    case Wlan.WlanNotificationCodeAcm.ConnectionComplete:
                        Log.Instance().Info("WiFiFinder:OnConnectionNotified", connNotifyData.profileName + " ConnectionComplete: " + this.mAdapter.InterfaceState);
                        break;
                    case Wlan.WlanNotificationCodeAcm.ConnectionStart:
                        Log.Instance().Info("WiFiFinder:OnConnectionNotified", connNotifyData.profileName + " ConnectionStart");
                        break;
                    case Wlan.WlanNotificationCodeAcm.Disconnected:
                        Log.Instance().Info("WiFiFinder:OnConnectionNotified", connNotifyData.profileName + " Disconnected");
                        if (connNotifyData.profileName == this.mSsid)
                        {
                            Connected = false;
                            ExecuteDisconnectedDelegate();
                        }
                        break;
                }
            }
            catch(Exception e)
            {
                Log.Instance().Error(this.GetType().Name + ":OnConnectionNotified", e.Message);
            }
        }

        /// <summary>
        /// Stores the profile for all users and overwrites an existing one of the same name; the
        /// name comes from the XML. ProfileSetted turns true only when the call does not throw.
        /// </summary>
        private void SetProfile(string name, string profile)
        {
            try
            {
                if (this.mAdapter != null)
                {
                    this.mAdapter.SetProfile(Wlan.WlanProfileFlags.AllUser, profile, true);
                    this.ProfileSetted = true;
                }
            }
            catch (Exception e)
            {
                Log.Instance().Error(this.GetType().Name + ":SetProfile", e.Message);
            }
        }

        /// <summary>
        /// Skips a null or empty name and logs any failure.
        /// </summary>
        private void DeleteProfile(string name)
        {
            try
            {
                if (this.mAdapter != null && !string.IsNullOrEmpty(name))
                {
                    this.mAdapter.DeleteProfile(name);

                }
            }
            catch (Exception e)
            {
                Log.Instance().Error(this.GetType().Name + ":DeleteProfile", e.Message);
            }
        }

        /// <summary>
        /// Disconnects only when this client both connected and installed a profile, then deletes
        /// the profile named after mSsid and reconnects to the connection saved at the start of
        /// Connect. If a Disconnected notification already cleared Connected, only the deletion and
        /// the recovery run.
        /// </summary>
        public void DisConnect()
        {
            try
            {
                lock (this)
                {
                    if (this.mAdapter != null)
                    {
                        if (this.Connected && ProfileSetted)
                        {
                            Log.Instance().Error(this.GetType().Name + ":DisConnect", "disconnect wifi");
                            this.mAdapter.Disconnect();
                            this.Connected = false;
                        }

                        if (ProfileSetted)
                        {
                            //删除profile
                            Log.Instance().Error(this.GetType().Name + ":DisConnect", "delete profile");
                            this.DeleteProfile(mSsid);
                            ProfileSetted = false;
                            this.RecoverConnection();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Instance().Error(this.GetType().Name + ":DisConnect", e.Message);
            }
        }

        /// <summary>
        /// SSID of the latest Connect, or null before any Connect.
        /// </summary>
        public string GetSsid()
        {
            return this.mSsid;
        }
    }
}
