/*
 * Wraps one Manager object in a process-wide singleton so the rest of the program can scan for
 * Bluetooth devices, connect to one, share a network or files, and read connection details. Most
 * calls pass straight through to Manager, and many operation calls first stamp the static
 * OperationTime. Manager reports results back through OnNotify, which the constructor registers.
 * OnNotify forwards each event code to the matching NotifyCenter callback. Convert turns Manager's
 * device list into devitem rows with change notification, and the static hotspot flags are cleared
 * on disconnect.
 */
using ContralChannelLibrary;
using CoffeeShare.Common;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows.Forms;

namespace SylaNia.DataLayer
{
    class ConnectManagers
    {
        Manager _manager;
        /// <summary>
        /// One device row: the three text properties raise PropertyChanged when set, while the
        /// image properties and Device are plain members.
        /// </summary>
        public class devitem : INotifyPropertyChanged
        {

            private string myname = "";
            private string myshowname = "";
            private string mystatus = "";

            public string devname
            {
                set
                {

                    myname = value;
                    this.OnPropertyChanged("devname");

                }
                get
                {

                    return myname;
                }
            }
            public string devshowname
            {
                set
                {

                    myshowname = value;
                    this.OnPropertyChanged("devshowname");

                }
                get
                {

                    return myshowname;
                }
            }
            /// <summary>
            /// Auto-properties with no notification, so setting one after the row is in use raises
            /// no PropertyChanged event.
            /// </summary>
            public ImageSource headimg { get; set; }
            public ImageSource devconnecttype { get; set; }
            public ImageSource devtypeimg { get; set; }
            public string devstatus
            {
                set
                {
                    mystatus = value;
                    this.OnPropertyChanged("devstatus");

                }
                get
                {
                    return mystatus;
                }
            }
            /// <summary>
            /// The identity that both Equals overloads compare. It must be set before Equals is
            /// called, or the call throws NullReferenceException.
            /// </summary>
            public BTDeviceInfo Device;

            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// The null check skips raising the event when nothing has subscribed.
            /// </summary>
            protected void OnPropertyChanged(string key)
            {
                if (this.PropertyChanged != null)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs(key));
                }
            }
            public override string ToString()
            {
                return string.Format("devname: {0}, devshowname:{1}, devstatus:{2}", devname, devshowname, devstatus);
            }

            /// <summary>
            /// Overloads rather than overrides object.Equals, so List&lt;devitem&gt;.Contains and
            /// IndexOf still compare references. Two rows built from the same BTDeviceInfo are
            /// equal here even if their names or statuses differ.
            /// </summary>
            public bool Equals(devitem x)
            {
                return Device.Equals(x.Device);
            }
            public bool Equals(BTDeviceInfo x)
            {
                return Device.Equals(x);
            }
        }

       /// <summary>
       /// Static, and the private setter limits writes to this class. It is set to DateTime.Now at
       /// the start of scan, connect, share and disconnect calls.
       /// </summary>
       public static DateTime OperationTime { get; private set; }
        /// <summary>
        /// Read from Manager on every access; this class keeps no copy.
        /// </summary>
        public byte[] EncryptKey { get { return _manager.EncryptKey; } }
        public byte[] DecryptKey { get { return _manager.DecryptKey; } }
        List<devitem> mDevices;
        /// <summary>
        /// Private, so CreateInstance is the only way to build one. Registering OnNotify here
        /// routes every Manager event through this instance.
        /// </summary>
        private ConnectManagers()
        {
            mDevices = new List<devitem>();
            _manager = new Manager();
            _manager.Register(OnNotify);
        }

        static ConnectManagers instance;
        /// <summary>
        /// This class never sets these flags to true; both disconnect methods reset them to false.
        /// </summary>
        public static bool HotSpotOpened;
        public static bool HotSpotInternet;

        /// <summary>
        /// Created lazily on first access when no instance exists yet.
        /// </summary>
        public static ConnectManagers Instance
        {
            get
            {
                if (instance == null)
                {
                    CreateInstance();
                }
                return instance;
            }
        }

        /// <summary>
        /// Each call builds a new ConnectManagers with its own new Manager and replaces the
        /// singleton. Code still holding the old instance keeps using the old Manager.
        /// </summary>
        public static void CreateInstance()
        {
            instance = new ConnectManagers();
        }

        public bool EnableHotData()
        {
            return _manager.EnableHotData();
        }

        public bool SendHotDataState(bool isOpened)
        {
            return _manager.SendHotDataState(isOpened);
        }

        /// <summary>
        /// Pure dispatch: each known event code invokes its NotifyCenter delegate with ret and
        /// description, and the null-conditional call does nothing when that delegate has no
        /// handler.
        /// </summary>
        public async void OnNotify(EventCode action, ActionStatus ret, object description)
        {
            switch (action)
            {
                case EventCode.NM_SCAN:
                    NotifyCenter.Instance.OnNM_SCAN?.Invoke(ret, description);
                    break;

                case EventCode.NM_OPENCONTROLCHANNEL:
                    NotifyCenter.Instance.OnNM_OPENCONTROLCHANNEL?.Invoke(ret, description);
                    break;

                case EventCode.NM_CLOSECONTROLCHANNEL:
                    NotifyCenter.Instance.OnNM_CLOSECONTROLCHANNEL?.Invoke(ret, description);
                    break;

                case EventCode.NM_OPENNETSHARE_REMOTE_HOTSPOT:
                    NotifyCenter.Instance.OnNM_OPENNETSHARE_REMOTE_HOTSPOT?.Invoke(ret, description);
                    break;

                case EventCode.NM_OPENNETSHARE_CONNECT_HOTSPOT:
                    NotifyCenter.Instance.OnNM_OPENNETSHARE_CONNECT_HOTSPOT?.Invoke(ret, description);
                    break;

                case EventCode.NM_HOTDATA_CLOSE:
                    NotifyCenter.Instance.OnHotDataClose?.Invoke(ret, description);
                    break;

                case EventCode.NM_CONTROLCHANNELSTATUS:
                    NotifyCenter.Instance.OnNM_CONTROLCHANNELSTATUS?.Invoke(ret, description);

                    break;

                // NM_UPGRADETOHOTDATA and NM_DEVSTATUS are dropped, the same as codes not listed.
                case EventCode.NM_UPGRADETOHOTDATA:
                    break;

                case EventCode.NM_FILESHARESTATUS:
                    NotifyCenter.Instance.OnFileShareStatus?.Invoke(ret, description);
                    break;

                case EventCode.NM_CANCELED:
                    // This case ignores ret and description and always reports
                    // ConnectionState.Connecting to the cancel handler.
                    NotifyCenter.Instance.OnCancelConnect?.Invoke(CoffeeShare.Common.ConnectionState.Connecting);
                    break;

                case EventCode.NM_DEVSTATUS:
                    break;

                case EventCode.HOTDATA_OPEN:
                    NotifyCenter.Instance.OnEnableHotData?.Invoke(ret, description);
                    break;
                default:
                    break;
            }

        }

        public uint SessionID { get { return _manager.SessionID; } }
        /// <summary>
        /// Falls back to the literal "Unknown" when Manager reports no connected device.
        /// </summary>
        public string GetCurConnectedDevname()
        {
            var device = _manager.GetConnectedDeviceInfo();
            if (device != null) return device.Name;
            return "Unknown";
        }

        public string GetLocalName()
        {
            return _manager.GetLocalName();
        }
        public string GetCurConnectedWifi()
        {
            return _manager.GetConnectedSSID();
        }

        public string GetCurConnectedWifiPwd()
        {
            return _manager.RemotePwd;
        }

        public void Scan(bool bRefresh = false)
        {
            OperationTime = DateTime.Now;
            // ToShortDateString logs only the date part, so the time of the operation does not
            // appear in this entry.
            Logger.Instance.Info("ConnectManager:Scan", OperationTime.ToShortDateString());
            _manager.Scan(bRefresh);
        }

        /// <summary>
        /// A null list gives an empty list rather than an exception. Each device becomes one row
        /// whose display name comes from device.Name and whose devname and devstatus start empty.
        /// </summary>
        public List<devitem> Convert(List<BTDeviceInfo> devices)
        {
            List<devitem> ret = new List<devitem>();
            if (devices == null) return ret;
            foreach (var device in devices)
            {
                devitem it = new devitem();
                it.Device = device;
                it.devshowname = device.Name;
                it.devname = "";
                it.devstatus = "";
                // Every row gets the same Bluetooth connection icon, loaded from the application's
                // resources through a pack URI.
                it.devconnecttype = new BitmapImage(new Uri("pack://application:,,,/Resources/SL_BLUETOOTH_ICON.png", UriKind.RelativeOrAbsolute));
                // Only Phone and Pad devices get a head image. For example, a list of one Phone
                // and one other type yields two rows, and the second row's headimg stays null.
                if (device.DeviceType == BlueTootheDeviceType.Phone)
                {
                    it.headimg = new BitmapImage(new Uri("pack://application:,,,/Resources/SL_DEV_HEAD_PHONE.png", UriKind.RelativeOrAbsolute));
                }
                else if (device.DeviceType == BlueTootheDeviceType.Pad)
                {
                    it.headimg = new BitmapImage(new Uri("pack://application:,,,/Resources/SL_DEV_HEAD_PAD.png", UriKind.RelativeOrAbsolute));
                }

                ret.Add(it);
            }
            return ret;
        }


        public void ConnectToDev(BTDeviceInfo device)
        {
            OperationTime = DateTime.Now;
            Logger.Instance.Info("ConnectManager:ConnectToDev", OperationTime.ToShortDateString());
            _manager.Open(device);
        }

        public void OpenWifi()
        {
          // Exceptions are caught and only their message is logged, so callers never learn that
          // opening Wi-Fi failed.
          try {  _manager.OpenWifi(); }
            catch (Exception e)
            {
                Logger.Instance.Error("ConnectManagers.OpenWifi:", e.Message);
            }
        }

        public void OpenFileShare(bool bEncrypt)
        {
            OperationTime = DateTime.Now;
            Logger.Instance.Info("ConnectManager:OpenFileShare", OperationTime.ToShortDateString());
            _manager.OpenFileShare(bEncrypt);
        }

        public void ReConnect()
        {
            OperationTime = DateTime.Now;
            Logger.Instance.Info("ConnectManager:ReConnect", OperationTime.ToShortDateString());
            _manager.ReOpen();
        }

        /// <summary>
        /// async void means callers cannot await this method or observe its exceptions.
        /// </summary>
        public async void ConnecttoWifi(bool bOpen, bool bInternet)
        {
            OperationTime = DateTime.Now;
            Logger.Instance.Info("ConnectManager:ConnecttoWifi", OperationTime.ToShortDateString());
            await _manager.OpenNetworkShare(bOpen, bInternet);
            
       
                // Runs only after OpenNetworkShare completes. If that await throws, the session
                // detector is not started.
                StartSessionDetector();
        }

        public void StartSessionDetector()
        {
             _manager.StartSessionDetector();
            
        }

        public string GetRemoteMac()
        {
            return _manager.GetRemoteMac();
        }
       
        /// <summary>
        /// Clears both hotspot flags before asking Manager to close.
        /// </summary>
        public async void DisconnectFromDev()
        {
            OperationTime = DateTime.Now;
            Logger.Instance.Info("ConnectManager:DisconnectFromDev", OperationTime.ToShortDateString());
            HotSpotOpened = false;
            HotSpotInternet = false;
            _manager.CloseNoProtect();
        }
        /// <summary>
        /// Resets the hotspot flags like DisconnectFromDev, then hands the Wi-Fi disconnect to
        /// Manager.
        /// </summary>
        public void DisconnectWifi()
        {
            Logger.Instance.Info("ConnectManager:DisconnectWifi", OperationTime.ToShortDateString());
            OperationTime = DateTime.Now;
            HotSpotOpened = false;
            HotSpotInternet = false;
            _manager.DisconnectWifi();
        }


        public string GetRemoteIpAddress()
        {
           return _manager.RemoteIP;

        }

        public int GetRemotePort()
        {
            return _manager.RemotePort;

        }
        /// <summary>
        /// Always returns two entries, RemotePort first and then RemotePort1.
        /// </summary>
        public List<int> GetRemotePorts()
        {
            return new List<int>() { _manager.RemotePort, _manager.RemotePort1 };
        }


        public async Task<bool> IsSameWlan()
        {
            return await _manager.IsSameWlan();
        }

        public bool IsRemoteHotspot()
        {
            return _manager.IsRemoteHotspot();
        }

        public bool IsVersionMatch(Version ver)
        {
            return _manager.IsVersionMatch(ver);
        }
        public BTDeviceInfo GetCanAutoConnectedDevice()
        {
            return _manager.GetCanAutoConnectedDevice();
        }

        /// <summary>
        /// Stamps OperationTime like the other operations but writes no log entry.
        /// </summary>
        public async Task<bool> DisableNetShare()
        {
            OperationTime = DateTime.Now;
            return await _manager.DisableNetShare();
        }

        public bool IsBluetoothDeviceOn() { return  _manager.IsBluetoothOn(); }

        public bool IsWiFiOn() { return _manager.IsWiFiOn(); }

        public ulong TransferedBytes { get { return _manager.TransferedBytes; } }

        /// <summary>
        /// Static, so it can be called without creating the singleton or its Manager.
        /// </summary>
        public static bool IsWiFiConnected() { return Manager.IsWiFiConnected(); }

        public bool IsConnectedAp() { return _manager.IsConnectedAp(); }

        public Task CheckUpdate(Action<UpgradeInfo> OnFoundNewVer, Version ver)
        {
           return _manager.CheckUpdate(OnFoundNewVer, ver);
        }

        public Task DownloadNewVer(Action<UpgradeInfo> OnDownloadCompleted, System.Net.DownloadProgressChangedEventHandler onChanged)
        {
            return _manager.DownloadNewVer(OnDownloadCompleted, onChanged);
        }

        /// <summary>
        /// Exposes Manager's VersiongCode under this name.
        /// </summary>
        public int VersionCode { get { return _manager.VersiongCode; } }

        /// <summary>
        /// Static pass-through to Manager.RemoveDevice, which needs no instance.
        /// </summary>
        public static void RemoveDevice(BTDeviceInfo device)
        {
            Manager.RemoveDevice(device);
        }
    }
}
