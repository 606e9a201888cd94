/*
 * Manages a Bluetooth device list view that moves between searching, result-list, disabled and
 * cancelling layouts. Scan results come in through LoadData or AutoConnect and are converted,
 * sorted and merged into list_devices. Choosing an entry starts a connection through
 * ConnectManagers and turns the button into a cancel button, and the button's text then serves as
 * the page's state. Connection outcomes come back through ReConnect, ConnectingToHotspot,
 * BluetoothDisabled, WiFiDisabled and RemoteRefused, which reset or relabel the chosen entry. A
 * cancel shows a cancelling layout and uses a one-shot timer to return to the list after 15
 * seconds.
 */
namespace AlraTro.Views
{
    using ContralChannelLibrary;
    using CoffeeShare.Common;
    using SylaNia.DataLayer;
    using static SylaNia.DataLayer.ConnectManagers;
    using System;
    using System.Collections.Generic;
    using System.Timers;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Threading;

    /// <summary>
    /// Devices_page.xaml 的交互逻辑
    /// </summary>
    public partial class Devices_page : UserControl
    {
        /// <summary>
        /// These texts are looked up in the application resources once, when the class is first
        /// used, and each is null if its key is missing. The button logic compares tb_btn.Text
        /// against STR_SEARCH and STR_CANCEL, so these values also define the page state.
        /// </summary>
        private static string STR_SEARCH = Application.Current.TryFindResource("searchbuttondesc") as string;
        private static string STR_CANCEL = Application.Current.TryFindResource("cancelconnect") as string;
        private static string STR_CACNEL_CONNECT = Application.Current.TryFindResource("cancelconnectingdesc") as string;
        private static string STR_SEARCHING = Application.Current.TryFindResource("searchingdesc") as string;
        private static string STR_SEARCH_TOAST_TITLE = Application.Current.TryFindResource("scan_devices_toast_title_desc") as string;
        private static string STR_SEARCH_TOAST_BODY = Application.Current.TryFindResource("scan_devices_toast_body_desc") as string;

        /// <summary>
        /// Set to true only when the user cancels a connection from the button. Starting a search,
        /// choosing a device or reconnecting sets it back to false.
        /// </summary>
        public bool Canceled { get; private set; }
        /// <summary>
        /// True after AutoConnect has filled and selected the list. Any run of the selection
        /// handler clears it.
        /// </summary>
        public bool AutoConnected { get; private set; }

        /// <summary>
        /// One-shot timer started by DelayRefreshUI. ChangeToSearched closes it and sets this field
        /// back to null on the UI thread.
        /// </summary>
        private Timer mDelayTimer;

        /// <summary>
        /// The last entry a connection was started for, which ReConnect reuses. It is only ever
        /// assigned, never cleared, in this class.
        /// </summary>
        private devitem mSelectedItem;

        /// <summary>
        /// The page starts in the searching layout before any scan results arrive.
        /// </summary>
        public Devices_page()
        {
            InitializeComponent();
            UiSearching();
        }

        /// <summary>
        /// IsEnabled also serves as a flag: the selection handler disables the list while a
        /// connection runs, and AddItems and RefreshDeviceList check it.
        /// </summary>
        public void EnableList(bool iflag)
        {
            this.list_devices.IsEnabled = iflag;
        }

        /// <summary>
        /// Shows the result list with an active search button but leaves grd_searching as it is.
        /// </summary>
        private void InitUI()
        {
            try
            {
                this.grd_searched.Visibility = Visibility.Visible;
                this.tb_btn.Text = STR_SEARCH;
                this.tb_btn.Opacity = 1.0;
                EnableList(true);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns the entry whose Device equals the manager's auto-connect candidate. It returns
        /// null when there is no candidate, no match or an exception.
        /// </summary>
        private devitem GetAutoConnectedDevice(List<devitem> devices)
        {
            try
            {
                var dev = ConnectManagers.Instance.GetCanAutoConnectedDevice();
                if (dev == null) return null;
                foreach (var item in devices)
                {
                    if (item.Device.Equals(dev))
                    {
                        return item;
                    }
                }
            }
            catch (Exception)
            {
                // empty
            }
            return null;
        }

        /// <summary>
        /// The searching, searched and disabled layouts differ only in which grid is visible, the
        /// status text and the button opacity. Disabled uses an opacity of 0.5 instead of 1.0.
        /// </summary>
        private void UiSearching()
        {
            try
            {
                this.grd_searching.Visibility = Visibility.Visible;
                this.txtDoing.Text = STR_SEARCHING;
                this.grd_searched.Visibility = Visibility.Hidden;
            }
            catch (Exception)
            {
            }
        }

        private void UiSearched()
        {
            try
            {
                this.grd_searching.Visibility = Visibility.Hidden;
                this.grd_searched.Visibility = Visibility.Visible;
                this.tb_btn.Text = STR_SEARCH;
                this.tb_btn.Opacity = 1.0;
            }
            catch (Exception)
            {
            }
        }

        private void UiDisabled()
        {
            try
            {
                this.grd_searching.Visibility = Visibility.Hidden;
                this.grd_searched.Visibility = Visibility.Visible;
                this.tb_btn.Text = STR_SEARCH;
                this.tb_btn.Opacity = 0.5;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Unlike LoadData, this runs synchronously and does not check which layout is showing.
        /// </summary>
        public void AutoConnect(List<BTDeviceInfo> devices)
        {
            try
            {
                if (null != devices && devices.Count > 0)
                {
                    var listtable = SylaNia.DataLayer.ConnectManagers.Instance.Convert(devices);
                    var sortTable = SortList(listtable);
                    if (null != sortTable) this.AddItems(sortTable);
                    // Selecting index 0 starts a connection for the first entry. SortList put the
                    // auto-connect device first in the batch, so it is at index 0 when the list
                    // was empty.
                    this.list_devices.SelectedIndex = 0;
                }
                // This is set last because the selection handler clears AutoConnected when it runs
                // for the selection above.
                AutoConnected = true;
            }
            catch (Exception)
            {
                // empty
            }
        }

        /// <summary>
        /// The argument carries the scan phase: null means the scan finished, an empty list means
        /// it started, and a non-empty list is a batch of results. All work is queued onto the UI
        /// thread.
        /// </summary>
        public void LoadData(List<BTDeviceInfo> devices)
        {
            try
            {
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                {
                    lock (this)
                    {
                        // When the scan finishes, the list is shown only if the searching layout
                        // is still visible, so a connecting or cancelling layout is left alone.
                        if (null == devices)
                        {
                            Logger.Instance.Debug("Devices_Page:LoadData", "scan is completed");
                            if (this.grd_searching.Visibility == Visibility.Visible)
                                UiSearched();
                            return;
                        }

                        // At scan start the old entries are dropped. The auto-connect candidate,
                        // if any, is appended to the caller's own list, so it appears before any
                        // real results arrive.
                        if (devices.Count < 1)
                        {
                            Logger.Instance.Debug("Devices_Page:LoadData", "scan is started");
                            this.list_devices.Items.Clear();
                            this.EnableList(true);
                            UiSearching();
                            var dev = ConnectManagers.Instance.GetCanAutoConnectedDevice();
                            if (null != dev) devices.Add(dev);
                        }
                        else
                        {
                            // Result batches that arrive after the searching layout is gone are
                            // discarded.
                            if (this.grd_searching.Visibility != Visibility.Visible)
                                return;
                        }

                        var listtable = SylaNia.DataLayer.ConnectManagers.Instance.Convert(devices);

                        var sortTable = SortList(listtable);

                        if (null != sortTable) this.AddItems(sortTable);
                    }
                }));
            }
            catch (Exception)
            {
                // empty
            }
        }

        /// <summary>
        /// Merges by Device equality, so a device already listed is never added twice. Example: the
        /// list holds A and B, and the batch holds B and C; only C is appended.
        /// </summary>
        private void AddItems(List<devitem> ds)
        {
            try
            {
                var found = false;
                foreach (var item in ds)
                {
                    found = false;
                    foreach (devitem citem in this.list_devices.Items)
                    {
                        if (null != citem && citem.Device.Equals(item.Device))
                        {
                            // An existing entry takes the new name and status only while the list
                            // is disabled, meaning during a connection. Otherwise its current
                            // display is kept.
                            if (!this.list_devices.IsEnabled)
                            {
                                citem.devname = item.Device.Name;
                                citem.devshowname = "";
                                citem.devstatus = item.devstatus;
                            }
                            found = true;
                            break;
                        }
                    }
                    if (!found) this.list_devices.Items.Add(item);
                }
            }
            catch (Exception)
            {
                // empty
            }
        }

        /// <summary>
        /// Replaces ItemsSource with a sorted conversion of the devices, but only while the list is
        /// enabled. An empty list is ignored while Bluetooth is on. When Bluetooth is off, a
        /// BLUETOOTH_DISABLED status is raised before the source is replaced.
        /// </summary>
        private void RefreshDeviceList(List<BTDeviceInfo> devices)
        {
            try
            {
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                {
                    if (!this.list_devices.IsEnabled) return;
                    if (devices.Count < 1 && ConnectManagers.Instance.IsBluetoothDeviceOn()) return;
                    if (!ConnectManagers.Instance.IsBluetoothDeviceOn())
                        NotifyCenter.Instance.OnNM_CONTROLCHANNELSTATUS?.Invoke(ActionStatus.ACTION_STATUS_BLUETOOTH_DISABLED, "bluetooth is closed");
                    var ds = ConnectManagers.Instance.Convert(devices);
                    lock (this)
                    {
                        list_devices.ItemsSource = SortList(ds);
                    }
                }));
            }
            catch
            {
                // empty
            }
        }

        /// <summary>
        /// Moves the first entry matching the auto-connect candidate to the front and labels it
        /// pre-connected. The list passed in is changed in place and returned. Example: [A, B, C]
        /// with C as the candidate becomes [C, A, B].
        /// </summary>
        private List<devitem> SortList(List<devitem> table)
        {
            try
            {
                var autodev = SylaNia.DataLayer.ConnectManagers.Instance.GetCanAutoConnectedDevice();

                for (int i = 0; i < table.Count; i++)
                {
                    var item = table[i];
                    if (item.Device.Equals(autodev))
                    {
                        table.RemoveAt(i);
                        // Entries use either devname or devshowname for the name and empty the
                        // other. Pre-connected and connecting entries use devname.
                        item.devname = item.Device.Name;
                        item.devshowname = "";
                        item.devstatus = Application.Current.TryFindResource("pre_connected_desc") as string;
                        table.Insert(0, item);
                        break;
                    }
                }

                return table;
            }
            catch
            {
                // empty
            }
            // A null table, or any failure, yields an empty list, so callers never get null.
            return new List<devitem>();
        }

        /// <summary>
        /// Also called directly with null arguments by a double-click, the Enter key and ReConnect,
        /// so it must not read sender or e.
        /// </summary>
        private void list_devices_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // These two steps run even when nothing is selected, for example after
                // CancelSelected sets the selection to null.
                MainWindow.Current.InitUI();
                AutoConnected = false;
                BTDeviceInfo dev = null;
                devitem item = null;
                lock (this)
                {
                    item = (devitem)this.list_devices.SelectedItem;
                    if (item == null)
                    {
                        return;
                    }
                    dev = item.Device;
                }

                // Disabling the list and switching the button to STR_CANCEL makes Connecting true,
                // so the next button click cancels instead of scanning.
                this.EnableList(false);
                UiSearched();
                this.tb_btn.Text = STR_CANCEL;
                this.mSelectedItem = item;
                Logger.Instance.Info("DevicesPage:SelectionChanged", item.Device.Name + " selected to connect");
                ConnectManagers.Instance.ConnectToDev(dev);
                item.devname = item.Device.Name;
                item.devshowname = "";
                item.devstatus = Application.Current.TryFindResource("connectingdesc") as string;
                Canceled = false;
                MainWindow.Current?.OpenConnectThread();
            }
            catch
            {
                // empty
            }
        }

        /// <summary>
        /// The remembered entry is reset to the plain name display before a new attempt. Without a
        /// remembered entry, the page falls back to the idle list.
        /// </summary>
        public void ReConnect()
        {
            MainWindow.Current.InitUI();
            Canceled = false;
            Logger.Instance.Error("DevicesPage:ReConnect", null == this.mSelectedItem ? "true" : "false");
            if (null != this.mSelectedItem)
            {
                this.mSelectedItem.devshowname = this.mSelectedItem.Device.Name;
                this.mSelectedItem.devname = "";
                var selitem = this.list_devices.SelectedItem as devitem;
                // Setting SelectedItem to the item that is already selected raises no change, so
                // the handler is called directly in that case.
                if (null != selitem && selitem.Device.Equals(this.mSelectedItem.Device))
                {
                    list_devices_SelectionChanged(null, null);
                }
                else
                {
                    this.list_devices.SelectedItem = this.mSelectedItem;
                }
                Logger.Instance.Info("DevicesPage:ReConnect", mSelectedItem.Device.Name + " reconnect ");
            }
            else
            {
                CancelSelected();
                EnableList(true);
                UiSearched();
            }
        }

        /// <summary>
        /// Empties every entry's status line and keeps names and selection as they are.
        /// </summary>
        private void ClearStatus()
        {
            foreach (devitem item in this.list_devices.Items)
            {
                if (null != item)
                {
                    item.devstatus = "";
                }
            }
        }

        /// <summary>
        /// After clearing all statuses, the selected entry gets its idle look back: pre-connected
        /// if it is the auto-connect candidate, plain otherwise.
        /// </summary>
        private void CancelSelected()
        {
            try
            {
                ClearStatus();
                devitem item = (devitem)this.list_devices.SelectedItem;
                if (null != item)
                {
                    var autoconndev = ConnectManagers.Instance.GetCanAutoConnectedDevice();
                    if (item.Device.Equals(autoconndev))
                    {
                        item.devname = item.Device.Name;
                        item.devshowname = "";
                        item.devstatus = Application.Current.TryFindResource("pre_connected_desc") as string;
                    }
                    else
                    {
                        item.devshowname = item.Device.Name;
                        item.devname = "";
                        item.devstatus = "";
                    }
                    // Clearing the selection lets the same entry be chosen again as a fresh
                    // change. The handler returns early for the null selection.
                    this.list_devices.SelectedItem = null;
                }
            }
            catch
            {
                // empty
            }
        }

        /// <summary>
        /// Only relabels the selected entry; the list stays disabled and the button still shows
        /// cancel.
        /// </summary>
        public void ConnectingToHotspot()
        {
            try
            {
                var item = (devitem)this.list_devices.SelectedItem;
                if (null != item)
                {
                    item.devstatus = Application.Current.TryFindResource("connectingtohotspotdesc") as string;
                    MainWindow.Current.InitUI();
                }
            }
            catch
            {
                // empty
            }
        }

        /// <summary>
        /// The specific status is written after ClearStatus, so it stays visible on the entry after
        /// the selection is cleared. WiFiDisabled and RemoteRefused follow the same steps with
        /// their own messages.
        /// </summary>
        public void BluetoothDisabled()
        {
            ClearStatus();
            EnableList(true);
            UiSearched();
            try
            {
                var item = (devitem)this.list_devices.SelectedItem;
                if (null != item)
                {
                    item.devstatus = Application.Current.TryFindResource("bluetoothdisableddesc") as string;
                    this.list_devices.SelectedItem = null;
                }
            }
            catch
            {
                // empty
            }
        }

        public void WiFiDisabled()
        {
            ClearStatus();
            EnableList(true);
            UiSearched();
            try
            {
                var item = (devitem)this.list_devices.SelectedItem;
                if (null != item)
                {
                    item.devstatus = Application.Current.TryFindResource("wifidisableddesc") as string;
                    this.list_devices.SelectedItem = null;
                }
            }
            catch
            {
                // empty
            }
        }

        /// <summary>
        /// Unlike the other failure handlers, this one removes every entry and dims the search
        /// button.
        /// </summary>
        public void Disabled()
        {
            ClearStatus();
            list_devices.Items.Clear();
            EnableList(true);
            UiDisabled();
        }

        public void RemoteRefused()
        {
            ClearStatus();
            EnableList(true);
            UiSearched();
            try
            {
                var item = (devitem)this.list_devices.SelectedItem;
                if (null != item)
                {
                    item.devstatus = Application.Current.TryFindResource("remoterefuseddesc") as string;
                    this.list_devices.SelectedItem = null;
                }
            }
            catch
            {
                // empty
            }
        }

        private void btn_search_Click(object sender, RoutedEventArgs e)
        {

        }

        public void Stop()
        {
        }

        /// <summary>
        /// Shows the same toast that the search button shows when Bluetooth or Wi-Fi is off.
        /// </summary>
        private void ToastNotify()
        {
            ToastNotifyManager.Instance.ToastNotifyUser("", STR_SEARCH_TOAST_BODY, null, STR_SEARCH_TOAST_TITLE, @"..\Resources\SL_ICON.png");
        }

        /// <summary>
        /// The button text selects the action: STR_SEARCH starts a scan, and any other text cancels
        /// the current connection.
        /// </summary>
        public void btn_search_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The connect thread is closed first, on both the search path and the cancel path.
            MainWindow.Current.CloseConnectThread();
            if (this.tb_btn.Text == STR_SEARCH)
            {
                // A scan needs both Bluetooth and Wi-Fi. If either is off, the page shows the
                // dimmed layout and a toast and returns without scanning.
                if ((!ConnectManagers.Instance.IsBluetoothDeviceOn() ||
                    !ConnectManagers.Instance.IsWiFiOn()))
                {
                    UiDisabled();
                    ToastNotifyManager.Instance.ToastNotifyUser("", STR_SEARCH_TOAST_BODY, null, STR_SEARCH_TOAST_TITLE, @"..\Resources\SL_ICON.png");
                    return;
                }
                Canceled = false;
                UiSearching();
                ConnectManagers.Instance.Scan(true);
                EnableList(true);
            }
            else
            {
                // The labels are reset before the cancelling layout appears. The list only comes
                // back through the timer, which fires after 15 seconds.
                ConnectManagers.Instance.DisconnectFromDev();
                Logger.Instance.Error("DevicesPage:btn_search_MouseLeftButtonUp", "start cancel");

                Canceled = true;
                CancelSelected();
                this.tb_btn.Text = STR_SEARCH;
                UiCanceling();
                DelayRefreshUI();
            }
        }

        /// <summary>
        /// Reuses the searching grid to show the cancel-in-progress text.
        /// </summary>
        private void UiCanceling()
        {
            this.grd_searching.Visibility = Visibility.Visible;
            this.grd_searched.Visibility = Visibility.Hidden;
            this.txtDoing.Text = STR_CACNEL_CONNECT;
        }

        /// <summary>
        /// True only while the list grid is visible and the button reads STR_CANCEL, which is the
        /// state the selection handler sets.
        /// </summary>
        private bool Connecting
        {
            get
            {
                return this.grd_searched.Visibility == Visibility.Visible && this.tb_btn.Text == STR_CANCEL;
            }
        }

        /// <summary>
        /// Runs on a System.Timers thread, so the UI work is queued through the Dispatcher before
        /// it touches any controls.
        /// </summary>
        private void ChangeToSearched()
        {
            try
            {
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                {
                    Logger.Instance.Error("DevicesPage:btn_search_MouseLeftButtonUp", "start cancel 1");
                    EnableList(true);
                    UiSearched();
                    Logger.Instance.Error("DevicesPage:btn_search_MouseLeftButtonUp", "end cancel");
                    try
                    {
                        // A failure here is swallowed, so the timer field may already be null or
                        // closed without stopping the UI reset.
                        this.mDelayTimer.Close();
                        this.mDelayTimer = null;
                    }
                    catch
                    {
                        // empty
                    }
                }));
            }
            catch
            {
                // empty
            }
        }

        /// <summary>
        /// With AutoReset set to false, the timer fires once, 15 × 1000 = 15000 ms after the
        /// cancel.
        /// </summary>
        private void DelayRefreshUI()
        {
            mDelayTimer = new Timer();
            mDelayTimer.AutoReset = false;
            mDelayTimer.Interval = 15 * 1000; // 15 sec
            mDelayTimer.Elapsed += (obj, arg) =>
            {
                ChangeToSearched();
            };
            mDelayTimer.Start();
        }

        /// <summary>
        /// Clearing the selection on focus means that picking any entry, even the one last picked,
        /// is a new selection change.
        /// </summary>
        private void list_devices_GotFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                list_devices.SelectedIndex = -1;
            }
            catch
            {
                // empty
            }
        }

        private void list_devices_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            list_devices_SelectionChanged(null, null);
        }

        /// <summary>
        /// Enter re-runs the handler for the current selection. Tab moves the selection forward and
        /// wraps around.
        /// </summary>
        private void list_devices_KeyUp(object sender, KeyEventArgs e)
        {
            if (Key.Return == e.Key)
            {
                list_devices_SelectionChanged(null, null);
            }
            if (Key.Tab == e.Key)
            {
                try
                {
                    // With no selection, Tab goes to the first entry. Otherwise it moves by one,
                    // so with three entries index 2 becomes 3, which is past the end, so it wraps
                    // to 0.
                    if (-1 == list_devices.SelectedIndex)
                    {
                        list_devices.SelectedIndex = 0;
                    }
                    else
                    {
                        var index = list_devices.SelectedIndex + 1;
                        if (index > list_devices.Items.Count - 1)
                        {
                            index = 0;
                        }
                        list_devices.SelectedIndex = index;
                        list_devices.ScrollIntoView(list_devices.SelectedItem);
                    }
                }
                catch { }
            }
        }
    }

    public struct st_sel
    {
        public string img_multisel_tb { get; set; }
    }
}
