using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Timers;
using System.Threading;
using System.Diagnostics;
using System.Runtime.InteropServices;
using AlraTro.DataLayer;
using SylaNia.DataLayer;
using AlraTro.Views;
using CoffeeShare.Common;
using ContralChannelLibrary;
using BelsaNex.Storage;
using ZXing;
using Util.WPF;
using System.Windows.Interop;
using System.Threading.Tasks;
using Timer = System.Timers.Timer;

namespace AlraTro
{
    public partial class MainWindow : WindowBase
    {
        /// <summary>
        /// Binary multiples in bytes. The flow tick compares the transferred byte count with
        /// SIZE_GB and SIZE_TB to decide whether the usage figure is shown in MB, GB or TB.
        /// </summary>
        private const UInt64 SIZE_KB = 1024L;
        private const UInt64 SIZE_MB = 1024L * 1024L;
        private const UInt64 SIZE_GB = 1024L * 1024L * 1024L;
        private const UInt64 SIZE_TB = 1024L * 1024L * 1024L * 1024L;

        /// <summary>
        /// One-shot timer created by CheckUpdate. It fires once, 3 seconds after it is started, and
        /// is not started again.
        /// </summary>
        private Timer mUpdateTimer;
        /// <summary>
        /// Idle-use check timer, null whenever no check is scheduled. AutoDetectLive creates it
        /// only while it is null, and StopDetectLive disposes it and sets it back to null.
        /// </summary>
        private System.Threading.Timer mLiveDetectTimer;
        /// <summary>
        /// Delegates that the constructor registers with SystemEvents for power and session
        /// changes. Both handlers only write log entries.
        /// </summary>
        private Microsoft.Win32.PowerModeChangedEventHandler mPowerHandler;
        private Microsoft.Win32.SessionSwitchEventHandler mSessionSwitchHandler;
        /// <summary>
        /// Timer for the surf-internet tip, created at the end of the constructor with a 5 second
        /// interval and started by ShowSurfInternetTips.
        /// </summary>
        private Timer m_surfinternettimer;
        /// <summary>
        /// Worker thread that runs CartoonConnecting, or null when no connect animation is running.
        /// OpenConnectThread, CloseConnectThread and BeforeClose each abort the old thread before
        /// they replace or clear this field.
        /// </summary>
        private Thread m_connectingthread;
        private int curtabindex = -1;

        /// <summary>
        /// Static handle to the window, assigned in the constructor. It stays null until that
        /// assignment, so any code that reaches the window through it must not run earlier.
        /// </summary>
        public static MainWindow Current { get; private set; }

        #region  二维码

        //创建二维码
        public ImageSource createQRCode(string content, int width, int height)
        {
            // Empty content returns null without creating an encoder. UISwitch assigns the result
            // straight to img_qrcode.Source, so null just leaves the image blank.
            if (content.Equals(""))
            {
                return null;
            }

            // The ZXing bitmap is a System.Drawing object, so it reaches WPF as a BitmapSource
            // through a GDI handle. GetHbitmap allocates a GDI object that garbage collection does
            // not free, which is why DeleteObject follows the conversion and the Bitmap is
            // disposed last. Margin 0 lets the code fill the whole requested width and height, and
            // UTF-8 allows non-ASCII text in the address.
            try
            {
                //构造编码配置内容
                ZXing.QrCode.QrCodeEncodingOptions qrCodeEncodingOptions = new ZXing.QrCode.QrCodeEncodingOptions
                {
                    DisableECI = true,
                    CharacterSet = "UTF-8",
                    Width = width,
                    Height = height,
                    Margin = 0,
                };
                //构造条形码写入器。
                BarcodeWriter bc = new BarcodeWriter();
                //设置 条码的 类型
                bc.Format = BarcodeFormat.QR_CODE;
                //设置封装好的  编码配置结构
                bc.Options = qrCodeEncodingOptions;
                //根据 编码后的 字符串 要多少，构造 多大的图片
                System.Drawing.Bitmap btmap = bc.Write(content);
                //构造 返回
                IntPtr intPtr = btmap.GetHbitmap();
                //从句柄创建图片
                BitmapSource bitmapSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(intPtr, IntPtr.Zero,
                                    Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                //并删除原 底层基于维的图
                DeleteObject(intPtr);
                //消掉 基于本地 的 图形辅助
                btmap.Dispose();
                // The BitmapSource is returned after the handle is deleted and the Bitmap
                // disposed, and it depends on neither of them.
                return bitmapSource;
            }
            catch (Exception ex)
            {
                // Any failure during encoding or conversion gives null, the same result as empty
                // content. The caller then shows no QR image and the page switch still goes ahead.
                return null;
            }
        }

        #endregion

        /// <summary>
        /// Stops the connect animation thread and the two usage timers. Each group has its own try
        /// block, so a failing abort does not keep the timers from being stopped.
        /// </summary>
        public void BeforeClose()
        {
            try
            {
                if (m_connectingthread != null)
                {
                    // CartoonConnecting loops forever on a foreground thread, so aborting it here
                    // is what lets the process end when the window closes.
                    m_connectingthread.Abort();
                }
                m_connectingthread = null;
            }
            catch (Exception ex)
            {

            }
            try
            {
                // After Dispose these two field-initialized timers cannot be started again, and
                // nothing creates new ones. This block therefore belongs at the end of the
                // window's life, which is where CloseThisMainWindow calls it.
                if (m_flowtimer != null)
                {
                    m_flowtimer.Stop();
                    m_flowtimer.Dispose();
                }
                if (m_lbfowtimer != null)
                {
                    m_lbfowtimer.Stop();
                    m_lbfowtimer.Dispose();
                }
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Resets every page and the help text to the searching layout, then shows only the page
        /// for iflag. Every switch goes through this method, so a page shown here must also be
        /// hidden at the top. The disconnect menu item is enabled only on the connected and
        /// file-browse pages.
        /// </summary>
        public void UISwitch(int iflag, object parms = null)
        {
            // A new 100 x 100 QR image of the help address is built on every page switch, so after
            // a language change the next switch shows the matching address.
            string strurl = ConfigManager.Instance.GetEnUrl();
            // A language flag of 56 selects the address from GetZhUrl, and every other value uses
            // GetEnUrl.
            if ((int)ConfigManager.em_LanguageSetting.zh_CN == ConfigManager.Instance.GetLanguageFlag())
            {
                strurl = ConfigManager.Instance.GetZhUrl();
            }
            img_qrcode.Source = createQRCode(strurl, 100, 100);

            // Every page change stops the connect animation. UI_Connectfailed stops it again before
            // it sets the failed image.
            CloseConnectThread();

            mi_diconnect.IsEnabled = false;
            GRD_MAIN.Visibility = System.Windows.Visibility.Collapsed;
            FSF_page.Visibility = Visibility.Collapsed;
            this.GRD_CONNECTTING.Visibility = System.Windows.Visibility.Collapsed;

            this.GRD_CONNECTED.Visibility = System.Windows.Visibility.Collapsed;
            pg_searching.Visibility = System.Windows.Visibility.Collapsed;
            pg_searchfailed.Visibility = System.Windows.Visibility.Collapsed;
            pg_devices.Visibility = System.Windows.Visibility.Collapsed;
            pg_connectfailed.Visibility = System.Windows.Visibility.Collapsed;

            // The idle frame is also set here directly, because CloseConnectThread restores it
            // only when an animation thread was running.
            img_connecting.Source = new BitmapImage(new System.Uri(@"..\Resources\SL_CONNECT_00.png", UriKind.RelativeOrAbsolute));

            this.tb_connectedfailed.Visibility = System.Windows.Visibility.Collapsed;

            // The second help line is made of two Runs: plain black text, then an underlined blue
            // link whose click opens the QR page. Each switch creates new Runs and attaches a new
            // handler. Inlines.Clear below drops the old ones, so handlers do not pile up on one
            // element.
            Run run0 = new Run();
            run0.FontFamily = new FontFamily("Arial,Microsoft YaHei");
            run0.FontSize = 13.3;
            run0.Foreground = new SolidColorBrush(Color.FromArgb(255, 0, 0, 0));
            run0.Text = Application.Current.TryFindResource("home_page_help_desc_1") as string;

            Run run = new Run();
            run.FontFamily = new FontFamily("Arial,Microsoft YaHei");
            run.FontSize = 13.3;
            // The link copies its font weight from tb_fuel so the two texts match.
            run.FontWeight = TextBlock.GetFontWeight(tb_fuel);
            run.Foreground = new SolidColorBrush(Color.FromArgb(255, 35, 150, 226));
            run.MouseLeftButtonDown += Run_MouseLeftButtonDown;
            run.TextDecorations = TextDecorations.Underline;
            run.Text = Application.Current.TryFindResource("imgtitle1_3") as string;

            // Cleared first, so that repeated switches replace the help line instead of appending
            // to it.
            this.tb_tl2.Inlines.Clear();
            this.tb_tl2.Inlines.Add(run0);
            this.tb_tl2.Inlines.Add(run);

            this.tb_tl1.Foreground = new SolidColorBrush(Color.FromArgb(255, 35, 150, 226));
            this.tb_tl1.Text = Application.Current.TryFindResource("imgtitle1_1") as string;

            // The resource text is a format string, and the line break is passed in as {0}.
            this.tb_tl3.Text = string.Format(Application.Current.TryFindResource("home_page_help_desc_2") as string, System.Environment.NewLine);
            this.tb_tl4.Text = Application.Current.TryFindResource("home_page_help_desc_3") as string;
            // The fifth help line is hidden on every page except the connect-failed page, which
            // shows it again.
            this.tb_tl5.Visibility = System.Windows.Visibility.Collapsed;

            // These are the normal help-layout margins. UI_Connectfailed overwrites all five with
            // 2-unit top and bottom margins, and the next switch puts these values back.
            this.tb_tl1.Margin = new Thickness(0, 0, 0, 0);
            this.tb_tl2.Margin = new Thickness(0, 12, 0, 12);
            this.tb_tl3.Margin = new Thickness(0, 0, 0, 12);
            this.tb_tl4.Margin = new Thickness(0, 0, 0, 0);
            this.tb_tl5.Margin = new Thickness(12, 0, 0, 18);

            // By default the failure panel is hidden and the scrolling help detail is shown;
            // UI_Connectfailed swaps the two.
            this.grd_connectfailed.Visibility = System.Windows.Visibility.Collapsed;
            this.scrll_detail.Visibility = System.Windows.Visibility.Visible;
            switch (iflag)
            {
                case (int)em_pages.em_searching:
                    UI_Searching();
                    break;
                case (int)em_pages.em_searchfailed:
                    UI_Searchfailed();
                    break;
                case (int)em_pages.em_devices:
                // Both flags go to UI_Devices, which uses the flag to choose between auto-connect
                // and a normal list or state.
                case (int)em_pages.em_devices_auto_conn:
                    UI_Devices(parms, iflag);
                    break;
                case (int)em_pages.em_connectfailed:
                    UI_Connectfailed(parms);
                    break;
                case (int)em_pages.em_connected:
                    UI_Connected(parms);
                    mi_diconnect.IsEnabled = true;
                    break;
                case (int)em_pages.em_filebrowse:
                    // parms is cast directly to CoffeeFile. Callers of the file-browse page must
                    // pass a CoffeeFile or null, because any other type throws
                    // InvalidCastException.
                    UI_FileBrowse((CoffeeFile)parms);
                    mi_diconnect.IsEnabled = true;
                    break;
                // An unknown page code falls back to the searching page.
                default:
                    UI_Searching();
                    break;
            }

        }

        /// <summary>
        /// Length of the usage arc currently drawn, in stroke-thickness units. CircleTurning resets
        /// it to 0, and each flow tick that is behind the target adds 0.1. It is read both on the
        /// timer thread and on the UI thread.
        /// </summary>
        public double dbindex = 0;
        private void UI_Searching()
        {
            // InitUI resets the ring and the button first. The QR guide overlay appears while its
            // flag is still 0; step1click hides it and records 1.
            InitUI();
            if (ConfigManager.Instance.GetQRCodeUGFlag() == 0)
            {
                grd_step1_guid.Visibility = Visibility.Visible;
            }
            this.GRD_MAIN.Visibility = System.Windows.Visibility.Visible;
            this.GRD_CONNECTTING.Visibility = System.Windows.Visibility.Visible;
            pg_searching.Visibility = Visibility.Visible;
        }

        private void UI_Searchfailed()
        {
            InitUI();
            this.GRD_MAIN.Visibility = System.Windows.Visibility.Visible;
            this.GRD_CONNECTTING.Visibility = System.Windows.Visibility.Visible;
            pg_searchfailed.Visibility = Visibility.Visible;
            // Unlike the other page builders, this one also calls Stop on the device page after
            // the failed-search page is shown.
            pg_devices.Stop();
        }

        private void UI_Devices(object parms, int flag)
        {
            // GRD_MAIN and GRD_CONNECTTING are shown for every device-page variant, the same way
            // as for the searching and search-failed pages.
            InitUI();
            this.GRD_MAIN.Visibility = System.Windows.Visibility.Visible;
            this.GRD_CONNECTTING.Visibility = System.Windows.Visibility.Visible;

            // parms can take three forms. For auto-connect it is a device list, for a search
            // result it is a list or null, and otherwise it is an em_devices code.
            if (flag == (int)em_pages.em_devices_auto_conn)
            {
                pg_devices.AutoConnect((List<BTDeviceInfo>)parms);
            }
            else if (parms == null)
            {
                // Casting null to the list type is valid, so LoadData receives null here.
                pg_devices.LoadData((List<BTDeviceInfo>)parms);
            }
            else if (parms is List<BTDeviceInfo>)
            {
                pg_devices.LoadData((List<BTDeviceInfo>)parms);
            }
            else
            {
                // Unboxing needs a boxed int, and callers box an em_devices value as int. A code
                // outside the five cases makes no state call and only shows the device page.
                int sw = (int)parms;
                switch (sw)
                {
                    case (int)em_devices.re_connect:
                        pg_devices.ReConnect();
                        break;
                    case (int)em_devices.bt_disabled:
                        pg_devices.BluetoothDisabled();
                        break;
                    case (int)em_devices.wifi_disabled:
                        pg_devices.WiFiDisabled();
                        break;
                    case (int)em_devices.remote_rejected:
                        pg_devices.RemoteRefused();
                        break;
                    case (int)em_devices.disabled:
                        pg_devices.Disabled();
                        break;
                }
            }

            // The grid and page become visible after the state call, so the page already shows its
            // new state when it appears.
            gridDevices.Visibility = Visibility.Visible;
            pg_devices.Visibility = Visibility.Visible;
        }

        #region 上网提示

        /// <summary>
        /// The tip hides after the 5 s surf-tips timer fires. Hiding it also marks the hotspot
        /// guide as seen.
        /// </summary>
        private void ShowSurfInternetTips()
        {
            // Only the visibility change is queued; the timer starts at once on the calling
            // thread. The 5 second countdown therefore begins slightly before the tip is drawn.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                grd_surfguid.Visibility = Visibility.Visible;
            }));

            m_surfinternettimer.Start();
        }

        private void HideSurfInternetTips()
        {
            // Called from the surf-tips timer on a pool thread, so both the visibility change and
            // the flag update are queued to the UI thread. Setting the flag to 1 stops
            // CircleButtonUISwitch from showing the tip again, because it only shows the tip while
            // the flag is 0.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                grd_surfguid.Visibility = Visibility.Collapsed;
                ConfigManager.Instance.SetHotpotUGFlag(1);
            }));
        }

        #endregion

        private void UI_Connectfailed(object parms)
        {
            // InitUI first resets the ring and the round button, so the usage display is never
            // left on screen after a failed connection.
            InitUI();
            this.grd_connectfailed.Visibility = System.Windows.Visibility.Visible;
            this.scrll_detail.Visibility = System.Windows.Visibility.Collapsed;
            // On this page all five help lines get tight 2-unit margins; UISwitch restores the
            // normal layout on the next switch.
            this.tb_tl1.Margin = new Thickness(0, 2, 0, 2);
            this.tb_tl2.Margin = new Thickness(0, 2, 0, 2);
            this.tb_tl3.Margin = new Thickness(0, 2, 0, 2);
            this.tb_tl4.Margin = new Thickness(0, 2, 0, 2);
            this.tb_tl5.Margin = new Thickness(0, 2, 0, 2);

            this.GRD_MAIN.Visibility = Visibility.Visible;
            this.GRD_CONNECTTING.Visibility = Visibility.Visible;
            pg_connectfailed.Visibility = Visibility.Visible;

            tb_tl1.Foreground = new SolidColorBrush(Color.FromArgb(255, 0, 0, 0));
            // Clears any earlier content of the first line before the failure text is set.
            tb_tl1.Text = null;
            tb_tl1.Inlines.Clear();
            // The first line takes connectfailed5desc, and lines two to five take
            // connectfailed1desc to connectfailed4desc in that order.
            tb_tl1.Text = Application.Current.TryFindResource("connectfailed5desc") as string;
            tb_tl2.Text = Application.Current.TryFindResource("connectfailed1desc") as string;
            tb_tl3.Text = Application.Current.TryFindResource("connectfailed2desc") as string;
            tb_tl4.Text = Application.Current.TryFindResource("connectfailed3desc") as string;
            tb_tl5.Text = Application.Current.TryFindResource("connectfailed4desc") as string;
            tb_tl4.Visibility = System.Windows.Visibility.Visible;
            tb_tl5.Visibility = System.Windows.Visibility.Visible;

            // The failed caption and the failed image appear only on this page. UISwitch hides the
            // caption and resets the image on every other switch.
            this.tb_connectedfailed.Visibility = System.Windows.Visibility.Visible;
            CloseConnectThread();
            img_connecting.Source = new BitmapImage(new System.Uri(@"..\Resources\SL_CONNECT_FAILED.png", UriKind.RelativeOrAbsolute));

            // Only em_faild_reason.network_fail (value 1) opens the disconnected panel. Any other
            // value, or null, opens the connect-failed panel.
            if (parms != null && parms is em_faild_reason
                && (int)em_faild_reason.network_fail == (int)parms)
            {
                FailedReason_Disconected_Default();
            }
            else
            {
                FailedReason_ConnectedFailed_Default();
            }
        }

        private void UI_Connected(object parms = null)
        {
            // The drag guide overlay stays visible until step4click records its flag as 1.
            if (ConfigManager.Instance.GetFirstLanchMainDragUGFlag() == 0)
            {
                grd_step4_guid.Visibility = Visibility.Visible;
            }
            // The page title shows the name of the connected device, as reported by
            // ConnectManagers.
            tb_title_dev.Text = ConnectManagers.Instance.GetCurConnectedDevname();
            // Turns on Tab switching in Window_KeyUp; SetTabflag can turn it off again.
            m_tabflag = true;
            this.GRD_MAIN.Visibility = System.Windows.Visibility.Visible;
            this.GRD_CONNECTED.Visibility = System.Windows.Visibility.Visible;

            // parms must be a boxed int em_fileshare code; null is treated as em_success.
            if (parms != null)
            {
                FileShareSwitch((int)parms);
            }
            else
            {
                FileShareSwitch((int)em_fileshare.em_success);
            }
            // Keeps the round button in the state it had before the page switch, closed or open.
            if ((int)em_circlebtnstate.em_close == m_circlebtnstatu)
            {
                CircleButtonUISwitch((int)em_cirrclebtn.em_open_normal);
            }
            else if ((int)em_circlebtnstate.em_open == m_circlebtnstatu)
            {
                CircleButtonUISwitch((int)em_cirrclebtn.em_close_normal);
            }
        }

        #region 文件分享引导

        public void SplitGuid()
        {
            // Shown only while the split-file guide flag is 0; step2click hides it and records 1.
            // FileShareSuccess calls this after every successful share.
            if (ConfigManager.Instance.GetSplitFileUGFlag() == 0)
            {
                grd_step2_guid.Visibility = Visibility.Visible;
            }
        }

        #endregion

        private void UI_FileBrowse(CoffeeFile category)
        {
            // The file browser is the only container this branch shows. UISwitch has already
            // hidden GRD_MAIN and every other page.
            FSF_page.Visibility = Visibility.Visible;
            FSF_page.Load(category);
        }

        /// <summary>
        /// Only one animation thread exists at a time. The old one is aborted before a new one is
        /// started.
        /// </summary>
        public void OpenConnectThread()
        {
            if (m_connectingthread != null)
            {
                try
                {
                    m_connectingthread.Abort();
                }
                catch (Exception e)
                {

                }
            }

            try
            {
                m_connectingthread = null;
                m_connectingthread = new Thread(new ThreadStart(CartoonConnecting));
                m_connectingthread.Start();
            }
            catch (Exception e)
            {
                // If Start throws, the field stays null, so CloseConnectThread treats the
                // animation as not running.
                m_connectingthread = null;
            }
        }

        /// <summary>
        /// The thread is aborted before the idle image is restored. A frame already queued by the
        /// aborted thread may still replace the idle image on the dispatcher.
        /// </summary>
        public void CloseConnectThread()
        {
            if (m_connectingthread != null)
            {
                try
                {
                    m_connectingthread.Abort();


                    // The extra argument is ignored because the format string has no placeholders.
                    string strurl = string.Format(@"..\Resources\SL_CONNECT_00.png", new object());

                    // Set at once, not queued, so that an image the caller sets next (the failed
                    // image) is not replaced by this one later.
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        // On the UI thread, as when UISwitch calls this, Invoke runs the lambda at
                        // once. From another thread it would block until the UI thread has run it.
                        img_connecting.Source = new BitmapImage(new System.Uri(strurl, UriKind.RelativeOrAbsolute));
                    }));
                }
                catch (Exception e)
                {

                }
                // Cleared outside the try, so the field is null even when the abort or the image
                // reset threw.
                m_connectingthread = null;
            }
        }

        /// <summary>
        /// Loops forever, showing a new SL_CONNECT frame every 400 ms. It only ends when
        /// CloseConnectThread or BeforeClose aborts the thread.
        /// </summary>
        private void CartoonConnecting()
        {
            // outloopnum counts completed ten-frame cycles. innerloopnum is the next frame to
            // show, 0 to 9.
            int outloopnum = 0;
            int innerloopnum = 0;

            while (true)
            {
                // Frames cycle 0 to 9. Frame 0 is set and then cleared in UpdateUI, so each cycle
                // begins with a blank image.
                if (innerloopnum > 9)
                {
                    innerloopnum = 0;
                    outloopnum++;
                }

                try
                {
                    // A ThreadAbortException raised during the sleep is caught here but rethrown
                    // by the runtime at the end of the catch, so Abort still ends the loop. Any
                    // other interruption only skips one sleep.
                    Thread.Sleep(400);
                }
                catch
                {

                }
                // Copied into a local so that the queued lambda uses this iteration's frame
                // number, not the counter after later increments.
                int frame = innerloopnum;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    UpdateUI(frame);

                }));
                innerloopnum++;
            }
        }

        /// <summary>
        /// Builds the file name from a single digit, so only values 0 to 9 map to an existing
        /// SL_CONNECT_0x image.
        /// </summary>
        private void UpdateUI(int i)
        {
            string strurl = string.Format(@"..\Resources\SL_CONNECT_0{0}.png", i);

            // UpdateUI already runs on the dispatcher, so this queues the image change for one
            // more dispatcher turn. Each frame therefore appears slightly after its 400 ms tick;
            // for example, the tenth tick of a cycle passes 9 and loads SL_CONNECT_09.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                img_connecting.Source = new BitmapImage(new System.Uri(strurl, UriKind.RelativeOrAbsolute));
                if (i == 0)
                {
                    img_connecting.Source = null;
                }
            }));
        }

        //当前圆圈的转动动画状态，连接成功
        public int m_circlebtnstatu = 0;
        /// <summary>
        /// Connection state stored as an em_connectedstate int. CircleButtonUISwitch reads it to
        /// choose between the ring-background image and the plain close image. The open cases of
        /// that method reset it to disconnected, and CircleTurning sets it to connected only at the
        /// end of the intro.
        /// </summary>
        public int m_connectedstatu = 0;
        /// <summary>
        /// Current traffic icon frame, 1 to 26, advanced by M_lbfowtimer_Elapsed.
        /// </summary>
        private int flowbackgroudimgnum = 0;

        /// <summary>
        /// Counts the extra ticks that the last traffic frame is held before the icon switches
        /// between download and upload.
        /// </summary>
        private int flowbackgroudimgmaxnumTimes = 0;
        #region 发出速度动画
        /// <summary>
        /// Fake byte counter for flow-test mode. Being static, it is shared by all windows.
        /// CircleTurning resets it to 0, and every flow tick adds 100 KB whether or not test mode
        /// is on.
        /// </summary>
        static UInt64 test = 0;
        /// <summary>
        /// Runs on a worker thread and plays the connect sequence in three steps of one second
        /// each, blank spin, fast spin, then a fading faster spin, before the usage ring appears.
        /// The Thread.Sleep calls would freeze the window if this ran on the UI thread.
        /// </summary>
        private void CircleTurning()
        {
            // Clears the 75% warning mark so that the warning can fire once during the new
            // connection.
            ConfigManager.Instance.SetFlowControlFlag(0);
            test = 0;
            // The running flag is set to true first, so img_button_MouseLeftButtonUp ignores
            // clicks for the whole intro. Only the last queued step clears it.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                DataTransManager.Instance.SetCircleButtonRunningFlag(true);
                // A flow-start flag of 1 means the button click already started the blank spin.
                // The spin is stopped here and the flag cleared so that the next connection starts
                // it again.
                if (1 == ConfigManager.Instance.GetFlowStartFlag())
                {
                    m_turnningtimer.Stop();
                    ConfigManager.Instance.SetFlowStartFlag(0);
                }
                else
                {
                    m_turnningtimer.Start();//开启空白转动画
                }
                this.img_tunning_01.Visibility = Visibility.Collapsed;
                this.img_tunning.Visibility = Visibility.Visible;
                this.img_tunning_fast.Visibility = Visibility.Collapsed;
                this.img_tunning_faster.Visibility = Visibility.Collapsed;

                this.tb_normal.Visibility = Visibility.Collapsed;
                this.tb_connecting.Visibility = Visibility.Visible;
                this.sp_connectedwifi.Visibility = Visibility.Collapsed;

                CircleButtonUISwitch((int)em_cirrclebtn.em_close_normal);
                // The state becomes open in the first step, so the hover and press images already
                // show the close action during the intro.
                m_circlebtnstatu = (int)em_circlebtnstate.em_open;
            }));

            // The usage timers are paused during the intro, so the ring is not drawn under the
            // spin images.
            m_flowtimer.Stop();
            m_lbfowtimer.Stop();
            Thread.Sleep(1000);

            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Second step: every ring shape and the blank spin are hidden, and the fast spin
                // is shown.
                this.elp_cc_bkg.Visibility = Visibility.Collapsed;
                this.elp_standard.Visibility = Visibility.Collapsed;
                this.elp_cc_01.Visibility = Visibility.Collapsed;
                this.elp_cc_02.Visibility = Visibility.Collapsed;
                this.elp_cc_03.Visibility = Visibility.Collapsed;
                elp_standard_red.Visibility = Visibility.Collapsed;

                this.elp_cc_1.Visibility = Visibility.Collapsed;
                this.elp_cc_turn_1_2.Visibility = Visibility.Collapsed;
                this.elp_cc_turn_2_3.Visibility = Visibility.Collapsed;
                this.elp_cc_3.Visibility = Visibility.Collapsed;
                this.elp_cc_turn_3_4.Visibility = Visibility.Collapsed;
                this.elp_cc_4.Visibility = Visibility.Collapsed;
                this.elp_cc_turn_4_5.Visibility = Visibility.Collapsed;
                this.elp_cc_5.Visibility = Visibility.Collapsed;
                this.elp_cc_turn_5_6.Visibility = Visibility.Collapsed;
                this.elp_cc_turn_6_7.Visibility = Visibility.Collapsed;
                this.elp_cc_turn_7_8.Visibility = Visibility.Collapsed;
                this.elp_cc_turn_8_9.Visibility = Visibility.Collapsed;

                img_tunning.Visibility = Visibility.Collapsed;
                img_tunning_01.Visibility = Visibility.Collapsed;
                img_tunning_fast.Visibility = Visibility.Visible;
                img_tunning_faster.Visibility = Visibility.Collapsed;
            }));
            Thread.Sleep(1000);

            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Third step: the faster spin is shown at full opacity, and m_opactytimer fades it
                // out over about the next second.
                this.img_tunning_01.Visibility = Visibility.Collapsed;
                this.img_tunning.Visibility = Visibility.Collapsed;
                this.img_tunning_fast.Visibility = Visibility.Collapsed;
                this.img_tunning_faster.Visibility = Visibility.Visible;
                img_tunning_faster.Opacity = 1;
                m_opactytimer.Start();
            }));
            Thread.Sleep(1000);
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                this.img_tunning_01.Visibility = Visibility.Collapsed;
                this.img_tunning.Visibility = Visibility.Collapsed;
                this.img_tunning_fast.Visibility = Visibility.Collapsed;
                this.img_tunning_faster.Visibility = Visibility.Collapsed;

                // Once elp_cc_bkg is visible, M_turnningtimer_Elapsed stops the blank spin at its
                // next tick.
                this.elp_cc_bkg.Visibility = Visibility.Visible;
                this.elp_standard.Visibility = Visibility.Visible;


                // All segment arcs start at length 0 so that the first flow tick grows them from
                // empty.
                DoubleCollection d_collect_1 = new DoubleCollection();
                DoubleCollection d_collect_12 = new DoubleCollection();
                DoubleCollection d_collect_23 = new DoubleCollection();
                DoubleCollection d_collect_3 = new DoubleCollection();
                DoubleCollection d_collect_34 = new DoubleCollection();
                DoubleCollection d_collect_4 = new DoubleCollection();
                DoubleCollection d_collect_45 = new DoubleCollection();
                DoubleCollection d_collect_5 = new DoubleCollection();
                DoubleCollection d_collect_56 = new DoubleCollection();
                DoubleCollection d_collect_67 = new DoubleCollection();
                DoubleCollection d_collect_78 = new DoubleCollection();
                DoubleCollection d_collect_89 = new DoubleCollection();
                d_collect_1.Add(0);
                d_collect_1.Add(1000);

                d_collect_12.Add(0);
                d_collect_12.Add(1000);

                d_collect_23.Add(0);
                d_collect_23.Add(1000);

                d_collect_3.Add(0);
                d_collect_3.Add(1000);

                d_collect_34.Add(0);
                d_collect_34.Add(1000);

                d_collect_4.Add(0);
                d_collect_4.Add(1000);

                d_collect_45.Add(0);
                d_collect_45.Add(1000);

                d_collect_5.Add(0);
                d_collect_5.Add(1000);

                d_collect_56.Add(0);
                d_collect_56.Add(1000);

                d_collect_67.Add(0);
                d_collect_67.Add(1000);


                d_collect_78.Add(0);
                d_collect_78.Add(1000);

                d_collect_89.Add(0);
                d_collect_89.Add(1000);

                elp_cc_1.StrokeDashArray = d_collect_1;
                elp_cc_turn_1_2.StrokeDashArray = d_collect_12;
                elp_cc_turn_2_3.StrokeDashArray = d_collect_23;
                elp_cc_3.StrokeDashArray = d_collect_3;
                elp_cc_turn_3_4.StrokeDashArray = d_collect_34;
                elp_cc_4.StrokeDashArray = d_collect_4;
                elp_cc_turn_4_5.StrokeDashArray = d_collect_45;
                elp_cc_5.StrokeDashArray = d_collect_5;
                elp_cc_turn_5_6.StrokeDashArray = d_collect_56;
                elp_cc_turn_6_7.StrokeDashArray = d_collect_67;
                elp_cc_turn_7_8.StrokeDashArray = d_collect_78;

                elp_cc_turn_8_9.StrokeDashArray = d_collect_89;


                this.elp_cc_1.Visibility = Visibility.Visible;
                this.elp_cc_turn_1_2.Visibility = Visibility.Visible;
                this.elp_cc_turn_2_3.Visibility = Visibility.Visible;
                this.elp_cc_3.Visibility = Visibility.Visible;
                this.elp_cc_turn_3_4.Visibility = Visibility.Visible;
                this.elp_cc_4.Visibility = Visibility.Visible;
                this.elp_cc_turn_4_5.Visibility = Visibility.Visible;
                this.elp_cc_5.Visibility = Visibility.Visible;
                this.elp_cc_turn_5_6.Visibility = Visibility.Visible;
                this.elp_cc_turn_6_7.Visibility = Visibility.Visible;
                this.elp_cc_turn_7_8.Visibility = Visibility.Visible;
                this.elp_cc_turn_8_9.Visibility = Visibility.Visible;
                // elp_cc_01 to elp_cc_03 receive the same zero-length collections as the first
                // three segments, so they start empty too. The flow tick later gives elp_cc_03 its
                // own collection.
                elp_cc_01.StrokeDashArray = d_collect_1;
                elp_cc_02.StrokeDashArray = d_collect_12;
                elp_cc_03.StrokeDashArray = d_collect_23;
            }));

            // Reset on the worker thread; the queued drawing lambdas read it on the UI thread.
            dbindex = 0;

            // From here the usage ring refreshes every 100 ms and the traffic icon every 40 ms,
            // which replaces the 5 ms interval set in the constructor.
            m_flowtimer.Interval = 100;
            m_flowtimer.Start();

            m_lbfowtimer.Interval = 40;
            m_lbfowtimer.Start();

            // flowpreflue is reset here, and every flow tick overwrites it with the byte count.
            flowpreflue = 0;

            // Clears the running flag last, so that clicks on the round button are ignored until
            // the whole intro has been queued.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                //把动画播放完毕标志位置false
                DataTransManager.Instance.SetCircleButtonRunningFlag(false);
                // The state is set to open again, and the connection to connected, so the
                // CircleButtonUISwitch call below picks the ring-background image.
                m_circlebtnstatu = (int)em_circlebtnstate.em_open;
                m_connectedstatu = (int)em_connectedstate.em_connected;
                grd_successhotpot.Visibility = Visibility.Visible;
                grid_flow.Visibility = Visibility.Visible;
                FSF_page.ShowFlow();
                CircleButtonUISwitch((int)em_cirrclebtn.em_close_normal);
                // Reports hot data as on once the ring is shown. The over-limit path and the
                // button's close path report it as off.
                ConnectManagers.Instance.SendHotDataState(true);
                tb_normal.Visibility = Visibility.Collapsed;
                tb_connecting.Visibility = Visibility.Collapsed;

                this.tb_ConnectedWifi.Text = ConnectManagers.Instance.GetCurConnectedWifi();
                // The password is masked by default; bd_eye_click fetches and shows it when asked.
                this.tb_ConnectedWifiPasswd.Text = "********";
                if (!string.IsNullOrEmpty(tb_ConnectedWifi.Text))
                {
                    sp_connectedwifi.Visibility = Visibility.Visible;
                }
                else
                {
                    sp_connectedwifi.Visibility = Visibility.Collapsed;
                }
            }));

        }

        #endregion

        #region 定时器部分

        /// <summary>
        /// m_flowtimer draws the usage ring, m_opactytimer fades the faster spin, m_turnningtimer
        /// steps the blank spin and m_lbfowtimer animates the traffic icon. These are System.Timers
        /// timers with no synchronizing object, so their Elapsed handlers run on pool threads and
        /// must queue all UI work to the dispatcher.
        /// </summary>
        public Timer m_flowtimer = new Timer();
        public Timer m_opactytimer = new Timer();
        public Timer m_turnningtimer = new Timer();
        public Timer m_lbfowtimer = new Timer();
        /// <summary>
        /// True selects the download_N images and false the upload_N images. It flips after each
        /// hold on the last frame.
        /// </summary>
        private bool flowbackgroudimgdown = true;

        /// <summary>
        /// Values of 10 or more are shown as whole numbers, and smaller ones with one decimal
        /// place. For example, 123.7 shows as "123" because of the int cast, and 7.26 shows as
        /// "7.3".
        /// </summary>
        private string GetUsedTitle(double datain)
        {
            string alreadyusedtitlestr = "";
            // The cast truncates toward zero, and only temp decides the branch; the printed value
            // is taken from datain.
            int temp = (int)datain;
            // Integer division picks the branch. Values of 1000 or more and values from 100 to 999
            // both print the truncated whole number, while 10 to 99 and values below 10 print one
            // decimal. For example, 1234.9 gives "1234", 57.26 gives "57.3" and 0.04 gives "0.0".
            if (((temp) / (1000)) > 0)
            {
                alreadyusedtitlestr = string.Format("{0}", (int)datain);

                // For Arabic, the D format and the "0.0" pattern replace the composite formats.
                if (ConfigManager.em_LanguageSetting.ar_sa == ConfigManager.Instance.CurrentLanguageSetting)
                {
                    alreadyusedtitlestr = string.Format("{0:D}", (int)datain);
                }
            }
            else if (((temp) / (100)) > 0)
            {
                alreadyusedtitlestr = string.Format("{0}", (int)datain);

                if (ConfigManager.em_LanguageSetting.ar_sa == ConfigManager.Instance.CurrentLanguageSetting)
                {
                    alreadyusedtitlestr = string.Format("{0:D}", (int)datain);
                }
            }
            else if (((temp) / (10)) > 0)
            {
                alreadyusedtitlestr = string.Format("{0:F1}", datain);

                if (ConfigManager.em_LanguageSetting.ar_sa == ConfigManager.Instance.CurrentLanguageSetting)
                {
                    alreadyusedtitlestr = datain.ToString("0.0");
                }
            }
            else
            {
                alreadyusedtitlestr = string.Format("{0:F1}", datain);

                if (ConfigManager.em_LanguageSetting.ar_sa == ConfigManager.Instance.CurrentLanguageSetting)
                {
                    alreadyusedtitlestr = datain.ToString("0.0");
                }
            }

            return alreadyusedtitlestr;
        }
        /// <summary>
        /// Unit and figure strings written by the flow tick on a timer thread and read by the UI
        /// lambdas that the tick queues.
        /// </summary>
        public string unitsstr = "";
        public string db_alreadyusedtitlestr = "";
        private void M_flowtimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // db_alreadyused and db_flowused both hold the usage in MB, while db_mbused holds it
            // in the unit being displayed.
            double db_alreadyused = 0;
            double db_mbused = 0;
            double db_flowused = 0;

            //当前消耗字节数
            ulong realBytesUsed = ConnectManagers.Instance.TransferedBytes;
            // In flow-test mode the counter is replaced by a fake value that grows by 100 KB on
            // every tick, which makes the ring animation visible without real traffic.
            if (1 == ConfigManager.Instance.GetFlowTestFlag())
            {
                realBytesUsed = test;
            }

            // The shared session value gets the same byte count as the display, so in flow-test
            // mode it holds the fake value as well.
            SessionData.Instance.PhoneDataUsed = realBytesUsed;
            // At the 100 ms interval the fake counter grows by 102400 bytes per tick, about 1000
            // KB per second. A 100 MB limit is therefore reached after 1024 ticks, about 102
            // seconds.
            test += 1024 * 100;
            flowpreflue = realBytesUsed;
            unitsstr = FileTool.FormatFileSize(realBytesUsed);
            // Below 1 GB the value is shown in MB, so for example 1.5 GB of bytes reads as 1.46
            // GB. The Arabic UI uses its own unit strings, with a leading space.
            if (realBytesUsed > SIZE_TB)
            {
                // The comparisons are strict, so exactly 1 TB of bytes is still shown as 1024 GB,
                // and exactly 1 GB as 1024 MB.
                db_mbused = realBytesUsed / (1024.0 * 1024 * 1024 * 1024);
                unitsstr = "TB";
                if (ConfigManager.Instance.CurrentLanguageSetting == ConfigManager.em_LanguageSetting.ar_sa)
                {
                    unitsstr = " ت.ب";
                }
            }
            else if (realBytesUsed > SIZE_GB)
            {
                // Example: 3221225472 bytes is above SIZE_GB and gives 3.0 with the unit GB.
                db_mbused = realBytesUsed / (1024.0 * 1024 * 1024);
                unitsstr = "GB";

                if (ConfigManager.Instance.CurrentLanguageSetting == ConfigManager.em_LanguageSetting.ar_sa)
                {
                    unitsstr = " غ.ب";
                }
            }
            else
            {
                // Example: 5242880 bytes gives 5.0 MB, and zero bytes gives 0.0 MB.
                db_mbused = realBytesUsed / (1024.0 * 1024);
                unitsstr = "MB";

                if (ConfigManager.Instance.CurrentLanguageSetting == ConfigManager.em_LanguageSetting.ar_sa)
                {
                    unitsstr = " م.ب";
                }
            }

            if (db_mbused < 0)
            {
                db_mbused = 0;
            }

            // The figure string is built once here and used by every branch below, including
            // lbFlow in the over-limit branch.
            db_alreadyusedtitlestr = GetUsedTitle(db_mbused);

            // The ring works in MB whatever the display unit is, so it is compared with a limit in
            // MB.
            db_alreadyused = (realBytesUsed / (1.0 * 1024 * 1024));
            db_flowused = db_alreadyused;

            // The limit is in MB and is read from ConfigManager on every tick, so a change in the
            // settings takes effect on the next tick.
            double db_totalflow = ConfigManager.Instance.GetFlowControlData();

            // A limit of -1 means no limit. Only the text is updated, and the ring is not drawn.
            if (-1 == db_totalflow)
            {
                // In unlimited mode only the text is refreshed, and dbindex and the ring shapes
                // are left as they are.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    tb_units.Text = unitsstr;
                    tb_Maxflow.Text = (db_totalflow == -1) ? "" : "/" + db_totalflow.ToString();
                    tb_alreadyusedflowshow.Text = db_alreadyusedtitlestr;
                    lbFlow.Text = string.Format("{0}{1}", db_alreadyusedtitlestr, unitsstr);
                }));
                return;
            }



            // These twelve lengths split the ring into consecutive segments, each drawn by its own
            // ellipse. They add up to 129.1, a little more than the full circle of about 127.2, so
            // the last segment never runs short. ResetFlow repeats the same values, so a change
            // here must be made there too.
            double stop1 = 23.1;
            double stop12 = 9;
            double stop23 = 9;
            double stop3 = 5.5;
            double stop34 = 9;
            double stop4 = 10.8;
            double stop45 = 4.7;
            double stop5 = 7.9;
            double stop56 = 15.7;
            double stop67 = 12.9;
            double stop78 = 7.2;
            double stop89 = 14.3;

            double diameter_big = 166;
            double diameter_little = 4;
            // Converts the used share of the limit into a ring length in stroke-thickness units,
            // because WPF measures StrokeDashArray in multiples of StrokeThickness. The full
            // circle is (166 - 4) * 3.14 / 4, about 127.2 units. For example, 50 MB used of a 100
            // MB limit gives 162 * 3.14 * 0.5 / 4 = 63.585.
            double db_flag = (diameter_big - diameter_little) * 3.14 * (db_alreadyused / db_totalflow) / diameter_little;
            // Only advances the drawn arc while it is behind the target and the usage is within
            // the limit. dbindex grows by 0.1 per tick, so the ring creeps toward the target
            // rather than jumping.
            if (dbindex <= db_flag && db_flowused <= db_totalflow)
            {
                // If the arc lags the target by more than 3 units, for example after the limit
                // changes or right after connecting, it jumps to just below the target instead of
                // creeping for 30 or more ticks.
                if (Math.Abs(db_flag - dbindex) > 3)
                {
                    // Example: with a target of 63.585 and dbindex at 0, dbindex jumps to 63.485.
                    // That tick draws 63.485 and adds 0.1, the next tick draws about 63.585, and
                    // once dbindex passes the target a later tick sets it back to exactly the
                    // target.
                    dbindex = db_flag - 0.1;
                }

                //显示红色
                if (db_alreadyused / db_totalflow >= 0.75)
                {
                    // At 75% of the limit or more, the spin images are hidden and the red ring
                    // takes over. For example, 80 MB used of a 100 MB limit gives 0.8.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        img_tunning_01.Visibility = Visibility.Collapsed;
                        img_tunning.Visibility = Visibility.Collapsed;
                        img_tunning_fast.Visibility = Visibility.Collapsed;
                        img_tunning_faster.Visibility = Visibility.Collapsed;


                        //当前流量 流量提示
                        if (1 == ConfigManager.Instance.GetFlowWarning())
                        {
                            //判断是否已经提示过了
                            if (0 == ConfigManager.Instance.GetFlowControlFlag())
                            {
                                // The mark is set before the toast, so later ticks in the same
                                // connection skip the warning. InitUI and CircleTurning clear it.
                                ConfigManager.Instance.SetFlowControlFlag(1);

                                string alreadyused = Application.Current.TryFindResource("flowwarn1") as string;

                                string alreadyusecontent = Application.Current.TryFindResource("flowwarn2_1_1") as string;
                                ToastNotifyManager.Instance.ToastNotifyUser("", alreadyusecontent, null, alreadyused, @"..\Resources\SL_ICON.png");

                                //再次流量测试
                                db_totalflow = ConfigManager.Instance.GetFlowControlData();
                                if (db_alreadyused / db_totalflow < 0.75)
                                {
                                    ConfigManager.Instance.SetFlowControlFlag(0);
                                    db_flag = (diameter_big - diameter_little) * 3.14 * (db_alreadyused / db_totalflow) / diameter_little;
                                    ResetFlow(db_flag);
                                }
                                else
                                {
                                    // Red mode: elp_standard_red and elp_cc_03 are shown and the
                                    // twelve segment arcs are hidden. elp_cc_03 keeps receiving
                                    // the dbindex length from the drawing lambda below.
                                    elp_standard_red.Visibility = Visibility.Visible;

                                    elp_cc_03.Visibility = Visibility.Visible;
                                    elp_cc_1.Visibility = Visibility.Collapsed;
                                    this.elp_cc_turn_1_2.Visibility = Visibility.Collapsed;
                                    this.elp_cc_turn_2_3.Visibility = Visibility.Collapsed;
                                    this.elp_cc_3.Visibility = Visibility.Collapsed;
                                    this.elp_cc_turn_3_4.Visibility = Visibility.Collapsed;
                                    this.elp_cc_4.Visibility = Visibility.Collapsed;
                                    this.elp_cc_turn_4_5.Visibility = Visibility.Collapsed;
                                    this.elp_cc_5.Visibility = Visibility.Collapsed;
                                    this.elp_cc_turn_5_6.Visibility = Visibility.Collapsed;
                                    this.elp_cc_turn_6_7.Visibility = Visibility.Collapsed;
                                    this.elp_cc_turn_7_8.Visibility = Visibility.Collapsed;

                                    this.elp_cc_turn_8_9.Visibility = Visibility.Collapsed;
                                }
                            }
                        }
                        else
                        {

                            //再次流量测试
                            db_totalflow = ConfigManager.Instance.GetFlowControlData();
                            if (db_alreadyused / db_totalflow < 0.75)
                            {
                                ConfigManager.Instance.SetFlowControlFlag(0);
                                db_flag = (diameter_big - diameter_little) * 3.14 * (db_alreadyused / db_totalflow) / diameter_little;
                                ResetFlow(db_flag);
                            }
                            else
                            {
                                elp_standard_red.Visibility = Visibility.Visible;

                                elp_cc_03.Visibility = Visibility.Visible;
                                elp_cc_1.Visibility = Visibility.Collapsed;
                                this.elp_cc_turn_1_2.Visibility = Visibility.Collapsed;
                                this.elp_cc_turn_2_3.Visibility = Visibility.Collapsed;
                                this.elp_cc_3.Visibility = Visibility.Collapsed;
                                this.elp_cc_turn_3_4.Visibility = Visibility.Collapsed;
                                this.elp_cc_4.Visibility = Visibility.Collapsed;
                                this.elp_cc_turn_4_5.Visibility = Visibility.Collapsed;
                                this.elp_cc_5.Visibility = Visibility.Collapsed;
                                this.elp_cc_turn_5_6.Visibility = Visibility.Collapsed;
                                this.elp_cc_turn_6_7.Visibility = Visibility.Collapsed;
                                this.elp_cc_turn_7_8.Visibility = Visibility.Collapsed;

                                this.elp_cc_turn_8_9.Visibility = Visibility.Collapsed;
                            }


                        }
                    }));
                }
                else
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Below 75%, this lambda acts only if the red ring is showing, which
                        // happens after the limit has been raised past the usage. The segments
                        // then return and ResetFlow redraws them at the new target.
                        if (elp_standard_red.Visibility == Visibility.Visible)
                        {
                            this.elp_standard_red.Visibility = Visibility.Collapsed;

                            elp_cc_03.Visibility = Visibility.Collapsed;
                            elp_cc_1.Visibility = Visibility.Visible;
                            this.elp_cc_turn_1_2.Visibility = Visibility.Visible;
                            this.elp_cc_turn_2_3.Visibility = Visibility.Visible;
                            this.elp_cc_3.Visibility = Visibility.Visible;
                            this.elp_cc_turn_3_4.Visibility = Visibility.Visible;
                            this.elp_cc_4.Visibility = Visibility.Visible;
                            this.elp_cc_turn_4_5.Visibility = Visibility.Visible;
                            this.elp_cc_5.Visibility = Visibility.Visible;
                            this.elp_cc_turn_5_6.Visibility = Visibility.Visible;
                            this.elp_cc_turn_6_7.Visibility = Visibility.Visible;
                            this.elp_cc_turn_7_8.Visibility = Visibility.Visible;

                            this.elp_cc_turn_8_9.Visibility = Visibility.Visible;

                            // Clearing the mark lets the warning fire again if usage later crosses
                            // 75% of the new limit.
                            ConfigManager.Instance.SetFlowControlFlag(0);
                            db_flag = (diameter_big - diameter_little) * 3.14 * (db_alreadyused / db_totalflow) / diameter_little;
                            ResetFlow(db_flag);
                        }
                    }));
                }


                // All these lambdas capture the same local db_totalflow, and the red lambda queued
                // earlier may reassign it. This text can therefore show the limit that was read
                // again there.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    tb_units.Text = unitsstr;
                    tb_Maxflow.Text = (db_totalflow == -1) ? "" : "/" + db_totalflow.ToString();
                    tb_alreadyusedflowshow.Text = db_alreadyusedtitlestr;
                    lbFlow.Text = string.Format("{0}{1}", db_alreadyusedtitlestr, unitsstr);
                }));

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // d_collect_0 is for the red ring, which follows dbindex as a single arc
                    // whether or not it is visible.
                    DoubleCollection d_collect_0 = new DoubleCollection();
                    DoubleCollection d_collect_1 = new DoubleCollection();
                    DoubleCollection d_collect_12 = new DoubleCollection();
                    DoubleCollection d_collect_23 = new DoubleCollection();
                    DoubleCollection d_collect_3 = new DoubleCollection();
                    DoubleCollection d_collect_34 = new DoubleCollection();
                    DoubleCollection d_collect_4 = new DoubleCollection();
                    DoubleCollection d_collect_45 = new DoubleCollection();
                    DoubleCollection d_collect_5 = new DoubleCollection();
                    DoubleCollection d_collect_56 = new DoubleCollection();
                    DoubleCollection d_collect_67 = new DoubleCollection();
                    DoubleCollection d_collect_78 = new DoubleCollection();
                    DoubleCollection d_collect_89 = new DoubleCollection();

                    // Each dash array is [visible length, 1000]. The gap of 1000 units is longer
                    // than the whole circle, so only one arc from the start point is drawn and no
                    // dash repeats.
                    d_collect_0.Add(dbindex);
                    d_collect_0.Add(1000);
                    elp_cc_03.StrokeDashArray = d_collect_0;

                    // Segments before the one that holds dbindex are drawn at full length, the
                    // current one at the remainder, and the later ones keep whatever length they
                    // last had.
                    if (dbindex <= stop1)
                    {
                        // Segment ranges end at 23.1, 32.1, 41.1, 46.6, 55.6, 66.4, 71.1, 79.0,
                        // 94.7, 107.6, 114.8 and 129.1, and the first segment grows directly with
                        // dbindex up to 23.1. A dbindex above 129.1 matches no branch, so every
                        // segment keeps the length it last had.
                        d_collect_1.Add(dbindex);
                        d_collect_1.Add(1000);
                        elp_cc_1.StrokeDashArray = d_collect_1;
                    }

                    if (dbindex > stop1 && dbindex <= stop1 + stop12)
                    {
                        d_collect_1.Add(stop1);
                        d_collect_1.Add(1000);
                        elp_cc_1.StrokeDashArray = d_collect_1;


                        // Example: dbindex 28 lies in the second range, so elp_cc_1 is drawn full
                        // at 23.1 and elp_cc_turn_1_2 gets 28 - 23.1 = 4.9.
                        d_collect_12.Add(dbindex - stop1);
                        d_collect_12.Add(1000);
                        elp_cc_turn_1_2.StrokeDashArray = d_collect_12;
                    }

                    if (dbindex > stop1 + stop12 && dbindex <= stop1 + stop12 + stop23)
                    {
                        d_collect_1.Add(stop1);
                        d_collect_1.Add(1000);
                        elp_cc_1.StrokeDashArray = d_collect_1;

                        d_collect_12.Add(stop12);
                        d_collect_12.Add(1000);
                        elp_cc_turn_1_2.StrokeDashArray = d_collect_12;

                        d_collect_23.Add(dbindex - (stop1 + stop12));
                        d_collect_23.Add(1000);
                        elp_cc_turn_2_3.StrokeDashArray = d_collect_23;
                    }

                    if (dbindex > stop1 + stop12 + stop23 && dbindex <= stop1 + stop12 + stop23 + stop3)
                    {
                        d_collect_1.Add(stop1);
                        d_collect_1.Add(1000);
                        elp_cc_1.StrokeDashArray = d_collect_1;

                        d_collect_12.Add(stop12);
                        d_collect_12.Add(1000);
                        elp_cc_turn_1_2.StrokeDashArray = d_collect_12;

                        d_collect_23.Add(stop23);
                        d_collect_23.Add(1000);
                        elp_cc_turn_2_3.StrokeDashArray = d_collect_23;


                        // Example: dbindex 44 is past 41.1, so the first three segments are full
                        // and elp_cc_3 gets 44 - 41.1 = 2.9.
                        d_collect_3.Add(dbindex - (stop1 + stop12 + stop23));
                        d_collect_3.Add(1000);
                        elp_cc_3.StrokeDashArray = d_collect_3;
                    }

                    if (dbindex > stop1 + stop12 + stop23 + stop3 && dbindex <= stop1 + stop12 + stop23 + stop3 + stop34)
                    {
                        d_collect_1.Add(stop1);
                        d_collect_1.Add(1000);
                        elp_cc_1.StrokeDashArray = d_collect_1;

                        d_collect_12.Add(stop12);
                        d_collect_12.Add(1000);
                        elp_cc_turn_1_2.StrokeDashArray = d_collect_12;

                        d_collect_23.Add(stop23);
                        d_collect_23.Add(1000);
                        elp_cc_turn_2_3.StrokeDashArray = d_collect_23;


                        d_collect_3.Add(stop3);
                        d_collect_3.Add(1000);
                        elp_cc_3.StrokeDashArray = d_collect_3;


                        d_collect_34.Add(dbindex - (stop1 + stop12 + stop23 + stop3));
                        d_collect_34.Add(1000);
                        elp_cc_turn_3_4.StrokeDashArray = d_collect_34;
                    }

                    if (dbindex > stop1 + stop12 + stop23 + stop3 + stop34 && dbindex <= stop1 + stop12 + stop23 + stop3 + stop34 + stop4)
                    {
                        d_collect_1.Add(stop1);
                        d_collect_1.Add(1000);
                        elp_cc_1.StrokeDashArray = d_collect_1;

                        d_collect_12.Add(stop12);
                        d_collect_12.Add(1000);
                        elp_cc_turn_1_2.StrokeDashArray = d_collect_12;

                        d_collect_23.Add(stop23);
                        d_collect_23.Add(1000);
                        elp_cc_turn_2_3.StrokeDashArray = d_collect_23;


                        d_collect_3.Add(stop3);
                        d_collect_3.Add(1000);
                        elp_cc_3.StrokeDashArray = d_collect_3;


                        d_collect_34.Add(stop34);
                        d_collect_34.Add(1000);
                        elp_cc_turn_3_4.StrokeDashArray = d_collect_34;


                        // Example: dbindex 60 lies between 55.6 and 66.4, so elp_cc_4 gets 60 -
                        // 55.6 = 4.4.
                        d_collect_4.Add(dbindex - (stop1 + stop12 + stop23 + stop3 + stop34));
                        d_collect_4.Add(1000);
                        elp_cc_4.StrokeDashArray = d_collect_4;
                    }

                    if (dbindex > stop1 + stop12 + stop23 + stop3 + stop34 + stop4 && dbindex <= stop1 + stop12 + stop23 + stop3 + stop34 + stop4 + stop45)
                    {
                        d_collect_1.Add(stop1);
                        d_collect_1.Add(1000);
                        elp_cc_1.StrokeDashArray = d_collect_1;

                        d_collect_12.Add(stop12);
                        d_collect_12.Add(1000);
                        elp_cc_turn_1_2.StrokeDashArray = d_collect_12;

                        d_collect_23.Add(stop23);
                        d_collect_23.Add(1000);
                        elp_cc_turn_2_3.StrokeDashArray = d_collect_23;


                        d_collect_3.Add(stop3);
                        d_collect_3.Add(1000);
                        elp_cc_3.StrokeDashArray = d_collect_3;


                        d_collect_34.Add(stop34);
                        d_collect_34.Add(1000);
                        elp_cc_turn_3_4.StrokeDashArray = d_collect_34;


                        d_collect_4.Add(stop4);
                        d_collect_4.Add(1000);
                        elp_cc_4.StrokeDashArray = d_collect_4;

                        d_collect_45.Add(dbindex - (stop1 + stop12 + stop23 + stop3 + stop34 + stop4));
                        d_collect_45.Add(1000);
                        elp_cc_turn_4_5.StrokeDashArray = d_collect_45;
                    }



                    if (dbindex > stop1 + stop12 + stop23 + stop3 + stop34 + stop4 + stop45 && dbindex <= stop1 + stop12 + stop23 + stop3 + stop34 + stop4 + stop45 + stop5)
                    {
                        d_collect_1.Add(stop1);
                        d_collect_1.Add(1000);
                        elp_cc_1.StrokeDashArray = d_collect_1;

                        d_collect_12.Add(stop12);
                        d_collect_12.Add(1000);
                        elp_cc_turn_1_2.StrokeDashArray = d_collect_12;

                        d_collect_23.Add(stop23);
                        d_collect_23.Add(1000);
                        elp_cc_turn_2_3.StrokeDashArray = d_collect_23;


                        d_collect_3.Add(stop3);
                        d_collect_3.Add(1000);
                        elp_cc_3.StrokeDashArray = d_collect_3;


                        d_collect_34.Add(stop34);
                        d_collect_34.Add(1000);
                        elp_cc_turn_3_4.StrokeDashArray = d_collect_34;


                        d_collect_4.Add(stop4);
                        d_collect_4.Add(1000);
                        elp_cc_4.StrokeDashArray = d_collect_4;

                        d_collect_45.Add(stop45);
                        d_collect_45.Add(1000);
                        elp_cc_turn_4_5.StrokeDashArray = d_collect_45;


                        // Example: dbindex 75 lies between 71.1 and 79.0, so elp_cc_5 gets 75 -
                        // 71.1 = 3.9.
                        d_collect_5.Add(dbindex - (stop1 + stop12 + stop23 + stop3 + stop34 + stop4 + stop45));
                        d_collect_5.Add(1000);
                        elp_cc_5.StrokeDashArray = d_collect_5;
                    }


                    if (dbindex > stop1 + stop12 + stop23 + stop3 + stop34 + stop4 + stop45 + stop5 && dbindex <= stop1 + stop12 + stop23 + stop3 + stop34 + stop4 + stop45 + stop5 + stop56)
                    {
                        d_collect_1.Add(stop1);
                        d_collect_1.Add(1000);
                        elp_cc_1.StrokeDashArray = d_collect_1;

                        d_collect_12.Add(stop12);
                        d_collect_12.Add(1000);
                        elp_cc_turn_1_2.StrokeDashArray = d_collect_12;

                        d_collect_23.Add(stop23);
                        d_collect_23.Add(1000);
                        elp_cc_turn_2_3.StrokeDashArray = d_collect_23;


                        d_collect_3.Add(stop3);
                        d_collect_3.Add(1000);
                        elp_cc_3.StrokeDashArray = d_collect_3;


                        d_collect_34.Add(stop34);
                        d_collect_34.Add(1000);
                        elp_cc_turn_3_4.StrokeDashArray = d_collect_34;


                        d_collect_4.Add(stop4);
                        d_collect_4.Add(1000);
                        elp_cc_4.StrokeDashArray = d_collect_4;

                        d_collect_45.Add(stop45);
                        d_collect_45.Add(1000);
                        elp_cc_turn_4_5.StrokeDashArray = d_collect_45;


                        d_collect_5.Add(stop5);
                        d_collect_5.Add(1000);
                        elp_cc_5.StrokeDashArray = d_collect_5;


                        d_collect_56.Add(dbindex - (stop1 + stop12 + stop23 + stop3 + stop34 + stop4 + stop45 + stop5));
                        d_collect_56.Add(1000);
                        elp_cc_turn_5_6.StrokeDashArray = d_collect_56;
                    }
                    if (dbindex > stop1 + stop12 + stop23 + stop3 + stop34 + stop4 + stop45 + stop5 + stop56 && dbindex <= stop1 + stop12 + stop23 + stop3 + stop34 + stop4 + stop45 + stop5 + stop56 + stop67)
                    {
                        d_collect_1.Add(stop1);
                        d_collect_1.Add(1000);
                        elp_cc_1.StrokeDashArray = d_collect_1;

                        d_collect_12.Add(stop12);
                        d_collect_12.Add(1000);
                        elp_cc_turn_1_2.StrokeDashArray = d_collect_12;

                        d_collect_23.Add(stop23);
                        d_collect_23.Add(1000);
                        elp_cc_turn_2_3.StrokeDashArray = d_collect_23;


                        d_collect_3.Add(stop3);
                        d_collect_3.Add(1000);
                        elp_cc_3.StrokeDashArray = d_collect_3;


                        d_collect_34.Add(stop34);
                        d_collect_34.Add(1000);
                        elp_cc_turn_3_4.StrokeDashArray = d_collect_34;


                        d_collect_4.Add(stop4);
                        d_collect_4.Add(1000);
                        elp_cc_4.StrokeDashArray = d_collect_4;

                        d_collect_45.Add(stop45);
                        d_collect_45.Add(1000);
                        elp_cc_turn_4_5.StrokeDashArray = d_collect_45;


                        d_collect_5.Add(stop5);
                        d_collect_5.Add(1000);
                        elp_cc_5.StrokeDashArray = d_collect_5;


                        d_collect_56.Add(stop56);
                        d_collect_56.Add(1000);
                        elp_cc_turn_5_6.StrokeDashArray = d_collect_56;

                        // Example: dbindex 100 lies between 94.7 and 107.6, so elp_cc_turn_6_7
                        // gets 100 - 94.7 = 5.3.
                        d_collect_67.Add(dbindex - (stop1 + stop12 + stop23 + stop3 + stop34 + stop4 + stop45 + stop5 + stop56));
                        d_collect_67.Add(1000);
                        elp_cc_turn_6_7.StrokeDashArray = d_collect_67;
                    }
                    if (dbindex > stop1 + stop12 + stop23 + stop3 + stop34 + stop4 + stop45 + stop5 + stop56 + stop67 && dbindex <= stop1 + stop12 + stop23 + stop3 + stop34 + stop4 + stop45 + stop5 + stop56 + stop67 + stop78)
                    {
                        d_collect_1.Add(stop1);
                        d_collect_1.Add(1000);
                        elp_cc_1.StrokeDashArray = d_collect_1;

                        d_collect_12.Add(stop12);
                        d_collect_12.Add(1000);
                        elp_cc_turn_1_2.StrokeDashArray = d_collect_12;

                        d_collect_23.Add(stop23);
                        d_collect_23.Add(1000);
                        elp_cc_turn_2_3.StrokeDashArray = d_collect_23;


                        d_collect_3.Add(stop3);
                        d_collect_3.Add(1000);
                        elp_cc_3.StrokeDashArray = d_collect_3;


                        d_collect_34.Add(stop34);
                        d_collect_34.Add(1000);
                        elp_cc_turn_3_4.StrokeDashArray = d_collect_34;


                        d_collect_4.Add(stop4);
                        d_collect_4.Add(1000);
                        elp_cc_4.StrokeDashArray = d_collect_4;

                        d_collect_45.Add(stop45);
                        d_collect_45.Add(1000);
                        elp_cc_turn_4_5.StrokeDashArray = d_collect_45;


                        d_collect_5.Add(stop5);
                        d_collect_5.Add(1000);
                        elp_cc_5.StrokeDashArray = d_collect_5;


                        d_collect_56.Add(stop56);
                        d_collect_56.Add(1000);
                        elp_cc_turn_5_6.StrokeDashArray = d_collect_56;

                        d_collect_67.Add(stop67);
                        d_collect_67.Add(1000);
                        elp_cc_turn_6_7.StrokeDashArray = d_collect_67;

                        d_collect_78.Add(dbindex - (stop1 + stop12 + stop23 + stop3 + stop34 + stop4 + stop45 + stop5 + stop56 + stop67));
                        d_collect_78.Add(1000);
                        elp_cc_turn_7_8.StrokeDashArray = d_collect_78;
                    }
                    if (dbindex > stop1 + stop12 + stop23 + stop3 + stop34 + stop4 + stop45 + stop5 + stop56 + stop67 + stop78 && dbindex <= stop1 + stop12 + stop23 + stop3 + stop34 + stop4 + stop45 + stop5 + stop56 + stop67 + stop78 + stop89)
                    {
                        d_collect_1.Add(stop1);
                        d_collect_1.Add(1000);
                        elp_cc_1.StrokeDashArray = d_collect_1;

                        d_collect_12.Add(stop12);
                        d_collect_12.Add(1000);
                        elp_cc_turn_1_2.StrokeDashArray = d_collect_12;

                        d_collect_23.Add(stop23);
                        d_collect_23.Add(1000);
                        elp_cc_turn_2_3.StrokeDashArray = d_collect_23;


                        d_collect_3.Add(stop3);
                        d_collect_3.Add(1000);
                        elp_cc_3.StrokeDashArray = d_collect_3;


                        d_collect_34.Add(stop34);
                        d_collect_34.Add(1000);
                        elp_cc_turn_3_4.StrokeDashArray = d_collect_34;


                        d_collect_4.Add(stop4);
                        d_collect_4.Add(1000);
                        elp_cc_4.StrokeDashArray = d_collect_4;

                        d_collect_45.Add(stop45);
                        d_collect_45.Add(1000);
                        elp_cc_turn_4_5.StrokeDashArray = d_collect_45;


                        d_collect_5.Add(stop5);
                        d_collect_5.Add(1000);
                        elp_cc_5.StrokeDashArray = d_collect_5;


                        d_collect_56.Add(stop56);
                        d_collect_56.Add(1000);
                        elp_cc_turn_5_6.StrokeDashArray = d_collect_56;

                        d_collect_67.Add(stop67);
                        d_collect_67.Add(1000);
                        elp_cc_turn_6_7.StrokeDashArray = d_collect_67;

                        d_collect_78.Add(stop78);
                        d_collect_78.Add(1000);
                        elp_cc_turn_7_8.StrokeDashArray = d_collect_78;

                        // The last segment covers 114.8 to 129.1. Because usage at the full limit
                        // gives about 127.2, this arc ends near 12.4 of its 14.3 units.
                        d_collect_89.Add(dbindex - (stop1 + stop12 + stop23 + stop3 + stop34 + stop4 + stop45 + stop5 + stop56 + stop67 + stop78));
                        d_collect_89.Add(1000);
                        elp_cc_turn_8_9.StrokeDashArray = d_collect_89;
                    }

                    // This step runs on the UI thread after the range checks were made on the
                    // timer thread, so the next tick sees the increased value.
                    dbindex = dbindex + 0.1;
                }));
            }
            else if (dbindex > db_flag && db_flowused <= db_totalflow)
            {
                // If the target has fallen below the drawn length, dbindex snaps down to the
                // target, and the next tick draws the arcs from it.
                dbindex = db_flag;
            }
            else if (db_flowused > db_totalflow)
            {
                // Past the limit the share is torn down, and the ring is drawn full in red.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The unit is forced to MB and the figure shows the limit itself, so a 500 MB
                    // limit reads "500" over "/500". lbFlow still shows the real usage string.
                    tb_units.Text = "MB";
                    tb_Maxflow.Text = (db_totalflow == -1) ? "" : "/" + db_totalflow.ToString();
                    tb_alreadyusedflowshow.Text = db_totalflow.ToString();
                    lbFlow.Text = string.Format("{0}{1}", db_alreadyusedtitlestr, unitsstr);
                }));


                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    DoubleCollection d_collect_1 = new DoubleCollection();
                    // A dash of 1000 is longer than the circumference, so the red ring is drawn
                    // complete.
                    d_collect_1.Add(1000);
                    d_collect_1.Add(1000);
                    elp_cc_03.StrokeDashArray = d_collect_1;

                    Logger.Instance.Info("MainWindow:M_flowtimer_Elapsed", "bytes used > setting");
                    // The share is closed, Wi-Fi disconnected and hot data reported as off before
                    // the page switch, all within this one queued lambda.
                    FileShareManager.Instance.Close();
                    ConnectManagers.Instance.DisconnectWifi();
                    ConnectManagers.Instance.SendHotDataState(false);
                    UISwitch((int)em_pages.em_connectfailed, em_faild_reason.network_fail);
                    img_tunning_01.Visibility = Visibility.Collapsed;
                    img_tunning.Visibility = Visibility.Collapsed;
                    img_tunning_fast.Visibility = Visibility.Collapsed;
                    img_tunning_faster.Visibility = Visibility.Collapsed;

                    CircleButtonUISwitch((int)em_cirrclebtn.em_open_on);

                    //检查选项，并修改状态信息
                    if (1 == ConfigManager.Instance.GetCBtnFlag())
                    {
                        // Only when the CBtnFlag setting is 1 is the state set back to closed and
                        // the usage timers stopped. With any other value, m_circlebtnstatu stays
                        // open.
                        m_circlebtnstatu = (int)em_circlebtnstate.em_close;

                        m_flowtimer.Stop();
                        m_lbfowtimer.Stop();
                        InitUI();
                    }

                    //提示已关闭
                    string title1 = Application.Current.TryFindResource("onekeyhotautoclosed_toast_1") as string;
                    string body1 = Application.Current.TryFindResource("onekeyhotautoclosed_toast_2") as string;
                    ToastNotifyManager.Instance.ToastNotifyUser("", body1, null, title1, @"..\Resources\SL_ICON.png");
                }));
            }
        }

        /// <summary>
        /// Steps through the SL_CIRCLE_FK frames 01 to 23 on a 20 ms timer, then shows the static
        /// spin image and stops. It stops early once the usage ring background is visible, because
        /// the real ring has taken over.
        /// </summary>
        private void M_turnningtimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Runs on a pool thread every 20 ms. All of its work is queued to the UI thread, which
            // is where turnningcount is read and changed.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (elp_cc_bkg.Visibility == Visibility.Visible)
                {
                    this.img_tunning_01.Visibility = Visibility.Collapsed;
                    this.img_tunning.Visibility = Visibility.Collapsed;
                    this.img_tunning_fast.Visibility = Visibility.Collapsed;
                    this.img_tunning_faster.Visibility = Visibility.Collapsed;
                    m_turnningtimer.Stop();
                    return;
                }

                // turnningcount runs from 1 to 23 as frames are loaded. When it reaches 24 it is
                // reset to 1, the static spin image is shown and the timer stops, about half a
                // second after the start.
                if (24 == turnningcount)
                {
                    turnningcount = 1;
                    this.img_tunning_01.Visibility = Visibility.Collapsed;
                    this.img_tunning.Visibility = Visibility.Visible;
                    this.img_tunning_fast.Visibility = Visibility.Collapsed;
                    this.img_tunning_faster.Visibility = Visibility.Collapsed;
                    m_turnningtimer.Stop();

                    return;
                }



                if (turnningcount >= 0 && turnningcount <= 24)
                {
                    this.img_tunning_01.Visibility = Visibility.Visible;
                    this.img_tunning.Visibility = Visibility.Collapsed;
                    this.img_tunning_fast.Visibility = Visibility.Collapsed;
                    this.img_tunning_faster.Visibility = Visibility.Collapsed;

                    // D2 gives two-digit file names, for example frame 5 loads
                    // SL_CIRCLE_FK_05.png.
                    string strurl = string.Format(@"..\Resources\SL_CIRCLE_FK_{0:D2}.png", turnningcount);
                    turnningcount++;
                    // A nested queue: the frame image is set one dispatcher turn after the
                    // visibility change above.
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        img_tunning_01.Source = new BitmapImage(new System.Uri(strurl, UriKind.RelativeOrAbsolute));
                    }));
                }
            }));
        }

        /// <summary>
        /// Fades the faster spin by 0.1 every 100 ms until the opacity is at or below 0.08.
        /// Starting from 1, that takes about 1 second.
        /// </summary>
        private void M_opactytimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                this.img_tunning_01.Visibility = Visibility.Collapsed;
                this.img_tunning.Visibility = Visibility.Collapsed;
                this.img_tunning_fast.Visibility = Visibility.Collapsed;
                this.img_tunning_faster.Visibility = Visibility.Visible;

                double op = img_tunning_faster.Opacity;

                // Starting from 1, the opacity steps 0.9, 0.8 and so on down to about 0.1, then to
                // almost 0, and the tick after that stops the timer.
                if (op > 0.08)
                {
                    op = op - 0.1;
                    img_tunning_faster.Opacity = op;
                }
                else
                {
                    m_opactytimer.Stop();
                }
            }));
        }

        /// <summary>
        /// Last byte count seen by the flow tick, kept as a double.
        /// </summary>
        private double flowpreflue = 0;
        /// <summary>
        /// Round button sizes. The open images use 166 with tk_big, the close images use 142 with
        /// tk_small, and tk_small_click moves the pressed close image up by 2 units.
        /// </summary>
        public double ball_big = 166;
        public double ball_small = 142;
        public Thickness tk_big = new Thickness(0, 64, 0, 46);
        public Thickness tk_small = new Thickness(109, 78, 109, 59);
        public Thickness tk_small_click = new Thickness(109, 76, 109, 59);
        /// <summary>
        /// Next blank-spin frame number, 1 to 23; reset to 1 when the spin finishes.
        /// </summary>
        private int turnningcount = 1;//空白图片rotate
        /// <summary>
        /// Sets all twelve segment arcs to zero length. Because it touches UI elements, it must run
        /// on the UI thread. ResetFlow calls it first so that segments past the new length do not
        /// keep their old lengths.
        /// </summary>
        private void ResetCircleLen()
        {
            DoubleCollection d_collect_1 = new DoubleCollection();
            DoubleCollection d_collect_12 = new DoubleCollection();
            DoubleCollection d_collect_23 = new DoubleCollection();
            DoubleCollection d_collect_3 = new DoubleCollection();
            DoubleCollection d_collect_34 = new DoubleCollection();
            DoubleCollection d_collect_4 = new DoubleCollection();
            DoubleCollection d_collect_45 = new DoubleCollection();
            DoubleCollection d_collect_5 = new DoubleCollection();
            DoubleCollection d_collect_56 = new DoubleCollection();
            DoubleCollection d_collect_67 = new DoubleCollection();
            DoubleCollection d_collect_78 = new DoubleCollection();
            DoubleCollection d_collect_89 = new DoubleCollection();
            d_collect_1.Add(0);
            d_collect_1.Add(1000);

            d_collect_12.Add(0);
            d_collect_12.Add(1000);

            d_collect_23.Add(0);
            d_collect_23.Add(1000);

            d_collect_3.Add(0);
            d_collect_3.Add(1000);

            d_collect_34.Add(0);
            d_collect_34.Add(1000);

            d_collect_4.Add(0);
            d_collect_4.Add(1000);

            d_collect_45.Add(0);
            d_collect_45.Add(1000);

            d_collect_5.Add(0);
            d_collect_5.Add(1000);

            d_collect_56.Add(0);
            d_collect_56.Add(1000);

            d_collect_67.Add(0);
            d_collect_67.Add(1000);


            d_collect_78.Add(0);
            d_collect_78.Add(1000);

            d_collect_89.Add(0);
            d_collect_89.Add(1000);

            elp_cc_1.StrokeDashArray = d_collect_1;
            elp_cc_turn_1_2.StrokeDashArray = d_collect_12;
            elp_cc_turn_2_3.StrokeDashArray = d_collect_23;
            elp_cc_3.StrokeDashArray = d_collect_3;
            elp_cc_turn_3_4.StrokeDashArray = d_collect_34;
            elp_cc_4.StrokeDashArray = d_collect_4;
            elp_cc_turn_4_5.StrokeDashArray = d_collect_45;
            elp_cc_5.StrokeDashArray = d_collect_5;
            elp_cc_turn_5_6.StrokeDashArray = d_collect_56;
            elp_cc_turn_6_7.StrokeDashArray = d_collect_67;
            elp_cc_turn_7_8.StrokeDashArray = d_collect_78;

            elp_cc_turn_8_9.StrokeDashArray = d_collect_89;
        }

        /// <summary>
        /// Draws the ring at length ilen in one step, instead of growing it by 0.1 per tick. It
        /// uses the same segment ranges as the flow tick and does not touch the red ring; an ilen
        /// above 129.1 leaves every segment at zero.
        /// </summary>
        private void ResetFlow(double ilen)
        {
            ResetCircleLen();

            double stop1 = 23.1;
            double stop12 = 9;
            double stop23 = 9;
            double stop3 = 5.5;
            double stop34 = 9;
            double stop4 = 10.8;
            double stop45 = 4.7;
            double stop5 = 7.9;
            double stop56 = 15.7;
            double stop67 = 12.9;
            double stop78 = 7.2;
            double stop89 = 14.3;

            DoubleCollection d_collect_1 = new DoubleCollection();
            DoubleCollection d_collect_12 = new DoubleCollection();
            DoubleCollection d_collect_23 = new DoubleCollection();
            DoubleCollection d_collect_3 = new DoubleCollection();
            DoubleCollection d_collect_34 = new DoubleCollection();
            DoubleCollection d_collect_4 = new DoubleCollection();
            DoubleCollection d_collect_45 = new DoubleCollection();
            DoubleCollection d_collect_5 = new DoubleCollection();
            DoubleCollection d_collect_56 = new DoubleCollection();
            DoubleCollection d_collect_67 = new DoubleCollection();
            DoubleCollection d_collect_78 = new DoubleCollection();
            DoubleCollection d_collect_89 = new DoubleCollection();

            if (ilen <= stop1)
            {
                d_collect_1.Add(ilen);
                d_collect_1.Add(1000);
                elp_cc_1.StrokeDashArray = d_collect_1;
            }

            if (ilen > stop1 && ilen <= stop1 + stop12)
            {
                d_collect_1.Add(stop1);
                d_collect_1.Add(1000);
                elp_cc_1.StrokeDashArray = d_collect_1;


                // Example: ilen 30 draws elp_cc_1 full at 23.1 and elp_cc_turn_1_2 at 6.9.
                d_collect_12.Add(ilen - stop1);
                d_collect_12.Add(1000);
                elp_cc_turn_1_2.StrokeDashArray = d_collect_12;
            }

            if (ilen > stop1 + stop12 && ilen <= stop1 + stop12 + stop23)
            {
                d_collect_1.Add(stop1);
                d_collect_1.Add(1000);
                elp_cc_1.StrokeDashArray = d_collect_1;

                d_collect_12.Add(stop12);
                d_collect_12.Add(1000);
                elp_cc_turn_1_2.StrokeDashArray = d_collect_12;

                d_collect_23.Add(ilen - (stop1 + stop12));
                d_collect_23.Add(1000);
                elp_cc_turn_2_3.StrokeDashArray = d_collect_23;
            }

            if (ilen > stop1 + stop12 + stop23 && ilen <= stop1 + stop12 + stop23 + stop3)
            {
                d_collect_1.Add(stop1);
                d_collect_1.Add(1000);
                elp_cc_1.StrokeDashArray = d_collect_1;

                d_collect_12.Add(stop12);
                d_collect_12.Add(1000);
                elp_cc_turn_1_2.StrokeDashArray = d_collect_12;

                d_collect_23.Add(stop23);
                d_collect_23.Add(1000);
                elp_cc_turn_2_3.StrokeDashArray = d_collect_23;


                d_collect_3.Add(ilen - (stop1 + stop12 + stop23));
                d_collect_3.Add(1000);
                elp_cc_3.StrokeDashArray = d_collect_3;
            }

            if (ilen > stop1 + stop12 + stop23 + stop3 && ilen <= stop1 + stop12 + stop23 + stop3 + stop34)
            {
                d_collect_1.Add(stop1);
                d_collect_1.Add(1000);
                elp_cc_1.StrokeDashArray = d_collect_1;

                d_collect_12.Add(stop12);
                d_collect_12.Add(1000);
                elp_cc_turn_1_2.StrokeDashArray = d_collect_12;

                d_collect_23.Add(stop23);
                d_collect_23.Add(1000);
                elp_cc_turn_2_3.StrokeDashArray = d_collect_23;


                d_collect_3.Add(stop3);
                d_collect_3.Add(1000);
                elp_cc_3.StrokeDashArray = d_collect_3;


                d_collect_34.Add(ilen - (stop1 + stop12 + stop23 + stop3));
                d_collect_34.Add(1000);
                elp_cc_turn_3_4.StrokeDashArray = d_collect_34;
            }

            if (ilen > stop1 + stop12 + stop23 + stop3 + stop34 && ilen <= stop1 + stop12 + stop23 + stop3 + stop34 + stop4)
            {
                d_collect_1.Add(stop1);
                d_collect_1.Add(1000);
                elp_cc_1.StrokeDashArray = d_collect_1;

                d_collect_12.Add(stop12);
                d_collect_12.Add(1000);
                elp_cc_turn_1_2.StrokeDashArray = d_collect_12;

                d_collect_23.Add(stop23);
                d_collect_23.Add(1000);
                elp_cc_turn_2_3.StrokeDashArray = d_collect_23;


                d_collect_3.Add(stop3);
                d_collect_3.Add(1000);
                elp_cc_3.StrokeDashArray = d_collect_3;


                d_collect_34.Add(stop34);
                d_collect_34.Add(1000);
                elp_cc_turn_3_4.StrokeDashArray = d_collect_34;


                d_collect_4.Add(ilen - (stop1 + stop12 + stop23 + stop3 + stop34));
                d_collect_4.Add(1000);
                elp_cc_4.StrokeDashArray = d_collect_4;
            }

            if (ilen > stop1 + stop12 + stop23 + stop3 + stop34 + stop4 && ilen <= stop1 + stop12 + stop23 + stop3 + stop34 + stop4 + stop45)
            {
                d_collect_1.Add(stop1);
                d_collect_1.Add(1000);
                elp_cc_1.StrokeDashArray = d_collect_1;

                d_collect_12.Add(stop12);
                d_collect_12.Add(1000);
                elp_cc_turn_1_2.StrokeDashArray = d_collect_12;

                d_collect_23.Add(stop23);
                d_collect_23.Add(1000);
                elp_cc_turn_2_3.StrokeDashArray = d_collect_23;


                d_collect_3.Add(stop3);
                d_collect_3.Add(1000);
                elp_cc_3.StrokeDashArray = d_collect_3;


                d_collect_34.Add(stop34);
                d_collect_34.Add(1000);
                elp_cc_turn_3_4.StrokeDashArray = d_collect_34;


                d_collect_4.Add(stop4);
                d_collect_4.Add(1000);
                elp_cc_4.StrokeDashArray = d_collect_4;

                d_collect_45.Add(ilen - (stop1 + stop12 + stop23 + stop3 + stop34 + stop4));
                d_collect_45.Add(1000);
                elp_cc_turn_4_5.StrokeDashArray = d_collect_45;
            }



            if (ilen > stop1 + stop12 + stop23 + stop3 + stop34 + stop4 + stop45 && ilen <= stop1 + stop12 + stop23 + stop3 + stop34 + stop4 + stop45 + stop5)
            {
                d_collect_1.Add(stop1);
                d_collect_1.Add(1000);
                elp_cc_1.StrokeDashArray = d_collect_1;

                d_collect_12.Add(stop12);
                d_collect_12.Add(1000);
                elp_cc_turn_1_2.StrokeDashArray = d_collect_12;

                d_collect_23.Add(stop23);
                d_collect_23.Add(1000);
                elp_cc_turn_2_3.StrokeDashArray = d_collect_23;


                d_collect_3.Add(stop3);
                d_collect_3.Add(1000);
                elp_cc_3.StrokeDashArray = d_collect_3;


                d_collect_34.Add(stop34);
                d_collect_34.Add(1000);
                elp_cc_turn_3_4.StrokeDashArray = d_collect_34;


                d_collect_4.Add(stop4);
                d_collect_4.Add(1000);
                elp_cc_4.StrokeDashArray = d_collect_4;

                d_collect_45.Add(stop45);
                d_collect_45.Add(1000);
                elp_cc_turn_4_5.StrokeDashArray = d_collect_45;


                // Example: ilen 75 fills the first seven segments and draws elp_cc_5 at 3.9.
                d_collect_5.Add(ilen - (stop1 + stop12 + stop23 + stop3 + stop34 + stop4 + stop45));
                d_collect_5.Add(1000);
                elp_cc_5.StrokeDashArray = d_collect_5;
            }


            if (ilen > stop1 + stop12 + stop23 + stop3 + stop34 + stop4 + stop45 + stop5 && ilen <= stop1 + stop12 + stop23 + stop3 + stop34 + stop4 + stop45 + stop5 + stop56)
            {
                d_collect_1.Add(stop1);
                d_collect_1.Add(1000);
                elp_cc_1.StrokeDashArray = d_collect_1;

                d_collect_12.Add(stop12);
                d_collect_12.Add(1000);
                elp_cc_turn_1_2.StrokeDashArray = d_collect_12;

                d_collect_23.Add(stop23);
                d_collect_23.Add(1000);
                elp_cc_turn_2_3.StrokeDashArray = d_collect_23;


                d_collect_3.Add(stop3);
                d_collect_3.Add(1000);
                elp_cc_3.StrokeDashArray = d_collect_3;


                d_collect_34.Add(stop34);
                d_collect_34.Add(1000);
                elp_cc_turn_3_4.StrokeDashArray = d_collect_34;


                d_collect_4.Add(stop4);
                d_collect_4.Add(1000);
                elp_cc_4.StrokeDashArray = d_collect_4;

                d_collect_45.Add(stop45);
                d_collect_45.Add(1000);
                elp_cc_turn_4_5.StrokeDashArray = d_collect_45;


                d_collect_5.Add(stop5);
                d_collect_5.Add(1000);
                elp_cc_5.StrokeDashArray = d_collect_5;


                d_collect_56.Add(ilen - (stop1 + stop12 + stop23 + stop3 + stop34 + stop4 + stop45 + stop5));
                d_collect_56.Add(1000);
                elp_cc_turn_5_6.StrokeDashArray = d_collect_56;
            }
            if (ilen > stop1 + stop12 + stop23 + stop3 + stop34 + stop4 + stop45 + stop5 + stop56 && ilen <= stop1 + stop12 + stop23 + stop3 + stop34 + stop4 + stop45 + stop5 + stop56 + stop67)
            {
                d_collect_1.Add(stop1);
                d_collect_1.Add(1000);
                elp_cc_1.StrokeDashArray = d_collect_1;

                d_collect_12.Add(stop12);
                d_collect_12.Add(1000);
                elp_cc_turn_1_2.StrokeDashArray = d_collect_12;

                d_collect_23.Add(stop23);
                d_collect_23.Add(1000);
                elp_cc_turn_2_3.StrokeDashArray = d_collect_23;


                d_collect_3.Add(stop3);
                d_collect_3.Add(1000);
                elp_cc_3.StrokeDashArray = d_collect_3;


                d_collect_34.Add(stop34);
                d_collect_34.Add(1000);
                elp_cc_turn_3_4.StrokeDashArray = d_collect_34;


                d_collect_4.Add(stop4);
                d_collect_4.Add(1000);
                elp_cc_4.StrokeDashArray = d_collect_4;

                d_collect_45.Add(stop45);
                d_collect_45.Add(1000);
                elp_cc_turn_4_5.StrokeDashArray = d_collect_45;


                d_collect_5.Add(stop5);
                d_collect_5.Add(1000);
                elp_cc_5.StrokeDashArray = d_collect_5;


                d_collect_56.Add(stop56);
                d_collect_56.Add(1000);
                elp_cc_turn_5_6.StrokeDashArray = d_collect_56;

                d_collect_67.Add(ilen - (stop1 + stop12 + stop23 + stop3 + stop34 + stop4 + stop45 + stop5 + stop56));
                d_collect_67.Add(1000);
                elp_cc_turn_6_7.StrokeDashArray = d_collect_67;
            }
            if (ilen > stop1 + stop12 + stop23 + stop3 + stop34 + stop4 + stop45 + stop5 + stop56 + stop67 && ilen <= stop1 + stop12 + stop23 + stop3 + stop34 + stop4 + stop45 + stop5 + stop56 + stop67 + stop78)
            {
                d_collect_1.Add(stop1);
                d_collect_1.Add(1000);
                elp_cc_1.StrokeDashArray = d_collect_1;

                d_collect_12.Add(stop12);
                d_collect_12.Add(1000);
                elp_cc_turn_1_2.StrokeDashArray = d_collect_12;

                d_collect_23.Add(stop23);
                d_collect_23.Add(1000);
                elp_cc_turn_2_3.StrokeDashArray = d_collect_23;


                d_collect_3.Add(stop3);
                d_collect_3.Add(1000);
                elp_cc_3.StrokeDashArray = d_collect_3;


                d_collect_34.Add(stop34);
                d_collect_34.Add(1000);
                elp_cc_turn_3_4.StrokeDashArray = d_collect_34;


                d_collect_4.Add(stop4);
                d_collect_4.Add(1000);
                elp_cc_4.StrokeDashArray = d_collect_4;

                d_collect_45.Add(stop45);
                d_collect_45.Add(1000);
                elp_cc_turn_4_5.StrokeDashArray = d_collect_45;


                d_collect_5.Add(stop5);
                d_collect_5.Add(1000);
                elp_cc_5.StrokeDashArray = d_collect_5;


                d_collect_56.Add(stop56);
                d_collect_56.Add(1000);
                elp_cc_turn_5_6.StrokeDashArray = d_collect_56;

                d_collect_67.Add(stop67);
                d_collect_67.Add(1000);
                elp_cc_turn_6_7.StrokeDashArray = d_collect_67;

                d_collect_78.Add(ilen - (stop1 + stop12 + stop23 + stop3 + stop34 + stop4 + stop45 + stop5 + stop56 + stop67));
                d_collect_78.Add(1000);
                elp_cc_turn_7_8.StrokeDashArray = d_collect_78;
            }
            if (ilen > stop1 + stop12 + stop23 + stop3 + stop34 + stop4 + stop45 + stop5 + stop56 + stop67 + stop78 && ilen <= stop1 + stop12 + stop23 + stop3 + stop34 + stop4 + stop45 + stop5 + stop56 + stop67 + stop78 + stop89)
            {
                d_collect_1.Add(stop1);
                d_collect_1.Add(1000);
                elp_cc_1.StrokeDashArray = d_collect_1;

                d_collect_12.Add(stop12);
                d_collect_12.Add(1000);
                elp_cc_turn_1_2.StrokeDashArray = d_collect_12;

                d_collect_23.Add(stop23);
                d_collect_23.Add(1000);
                elp_cc_turn_2_3.StrokeDashArray = d_collect_23;


                d_collect_3.Add(stop3);
                d_collect_3.Add(1000);
                elp_cc_3.StrokeDashArray = d_collect_3;


                d_collect_34.Add(stop34);
                d_collect_34.Add(1000);
                elp_cc_turn_3_4.StrokeDashArray = d_collect_34;


                d_collect_4.Add(stop4);
                d_collect_4.Add(1000);
                elp_cc_4.StrokeDashArray = d_collect_4;

                d_collect_45.Add(stop45);
                d_collect_45.Add(1000);
                elp_cc_turn_4_5.StrokeDashArray = d_collect_45;


                d_collect_5.Add(stop5);
                d_collect_5.Add(1000);
                elp_cc_5.StrokeDashArray = d_collect_5;


                d_collect_56.Add(stop56);
                d_collect_56.Add(1000);
                elp_cc_turn_5_6.StrokeDashArray = d_collect_56;

                d_collect_67.Add(stop67);
                d_collect_67.Add(1000);
                elp_cc_turn_6_7.StrokeDashArray = d_collect_67;

                d_collect_78.Add(stop78);
                d_collect_78.Add(1000);
                elp_cc_turn_7_8.StrokeDashArray = d_collect_78;

                d_collect_89.Add(ilen - (stop1 + stop12 + stop23 + stop3 + stop34 + stop4 + stop45 + stop5 + stop56 + stop67 + stop78));
                d_collect_89.Add(1000);
                elp_cc_turn_8_9.StrokeDashArray = d_collect_89;
            }
        }
        #endregion

        /// <summary>
        /// These strings are read when the field initializers run, which is before the constructor
        /// body and InitializeComponent, so a later language change does not update them.
        /// dragtipstr is used as a format string with the device name as {0}.
        /// </summary>
        public string opttipstr = Application.Current.TryFindResource("opetion_tip") as string;
        public string mintipstr = Application.Current.TryFindResource("minsize_tip") as string;
        public string closetipstr = Application.Current.TryFindResource("close_tip") as string;
        public string dragtipstr = Application.Current.TryFindResource("drag_tip1desc") as string;

        #region 各悬浮提示控件
        /// <summary>
        /// Floating tip windows created together with the main window. ftw_drag is shown by
        /// DropOnEffect and hidden by DropLeaveEffect.
        /// </summary>
        FloatTipsWindow ftw_opt = new FloatTipsWindow();
        FloatTipsWindow ftw_min = new FloatTipsWindow();
        FloatTipsWindow ftw_close = new FloatTipsWindow();
        FloatTipsWindow ftw_drag = new FloatTipsWindow();
        #endregion

        /// <summary>
        /// The guide and user-agreement dialogs are modal and run before InitializeComponent, so
        /// the main window is not built until they close.
        /// </summary>
        public MainWindow()
        {
            Logger.Instance.Info("MainWindow", "Check Wifi is on and Open it");
            // Wi-Fi is switched on before anything else, including the first-launch dialogs.
            ConnectManagers.Instance.OpenWifi();
            if (1 == ConfigManager.Instance.GetFirstLaunch())
            {
                UserGuiding_Page ugp = new UserGuiding_Page();
                ugp.DataContext = PublicDefines.Instance.cbd;
                ugp.ShowDialog();
            }

            if (0 == ConfigManager.Instance.GetUserProtocolNomore())
            {
                //打开用户协议
                UserProtocol_page upg = new UserProtocol_page();
                upg.ShowDialog();
            }

            InitializeComponent();

            // The first-launch overlay stays visible until ug_img_MouseLeftButtonUp or
            // bd_ifk_MouseLeftButtonUp records its flag.
            if (0 != ConfigManager.Instance.GetFirstLanchUGFlag())
            {
                grd_first_guid.Visibility = Visibility.Collapsed;
            }


            //设置弹出窗口位置
            double ScreenWidth = SystemParameters.WorkArea.Width;
            double ScreenHeight = SystemParameters.WorkArea.Height;
            // Places the window 464 units from the right edge of the work area and 120 units from
            // the top. For example, a 1920-wide work area gives Left 1456.
            Left = ScreenWidth - 464;
            Top = 120;

            // Current must be set before the notify handlers are registered, because other pages
            // reach this window through it.
            Current = this;

            // The 5 ms interval is only a placeholder. CircleTurning sets 100 ms before it starts
            // the timer.
            m_flowtimer.Interval = 5;
            m_flowtimer.Elapsed += M_flowtimer_Elapsed;
            m_flowtimer.Stop();

            // At 40 ms per tick, the 26 traffic frames take about 1.04 seconds before the hold on
            // the last frame.
            m_lbfowtimer.Interval = 40;
            m_lbfowtimer.Elapsed += M_lbfowtimer_Elapsed;
            m_lbfowtimer.Stop();

            // 100 ms steps for the opacity fade, and below, 20 ms steps for the blank spin frames.
            m_opactytimer.Interval = 100;
            m_opactytimer.Elapsed += M_opactytimer_Elapsed;
            m_opactytimer.Stop();

            m_turnningtimer.Interval = 20;
            m_turnningtimer.Elapsed += M_turnningtimer_Elapsed;
            m_turnningtimer.Stop();

            //注册网络发现成功通知
            NotifyCenter.Instance.OnNM_OPENCONTROLCHANNEL += OnOpenContrlChanelMessage;

            //扫描蓝牙设备通知
            NotifyCenter.Instance.OnNM_SCAN += OnScanMessage;

            //控制通道状态
            NotifyCenter.Instance.OnNM_CONTROLCHANNELSTATUS += OnControlChanelStatusMessage;

            //打开文件分享，通知连接热点
            NotifyCenter.Instance.OnNM_OPENNETSHARE_CONNECT_HOTSPOT += OnOpenNetworkShare_ConnectMessage;

            //打开文件分享，通知远端连接
            NotifyCenter.Instance.OnNM_OPENNETSHARE_REMOTE_HOTSPOT += OnOpenNetworkShare_RemoteMessage;

            // OnCancelConnect is routed to the same handler, which acts on the state value it
            // receives.
            NotifyCenter.Instance.OnMtpConnectionChanged += OnMtpConnectionChanged;
            NotifyCenter.Instance.OnCancelConnect += OnMtpConnectionChanged;
            // These three callbacks are assigned with =, so each one replaces any delegate already
            // stored on NotifyCenter. Both hot data callbacks share OnHotDataStatus, which acts
            // only on the failure and closed statuses.
            NotifyCenter.Instance.OnFileShareStatus = OnFileShareStatus;
            NotifyCenter.Instance.OnEnableHotData = OnHotDataStatus;
            NotifyCenter.Instance.OnHotDataClose = OnHotDataStatus;


            // The handlers are kept in fields so that the same delegate instances could be removed
            // from SystemEvents, which would otherwise keep this window alive.
            mPowerHandler = new Microsoft.Win32.PowerModeChangedEventHandler(SystemEvents_PowerModeChanged);
            mSessionSwitchHandler = new Microsoft.Win32.SessionSwitchEventHandler(SystemEvents_SessionSwitch);
            Microsoft.Win32.SystemEvents.PowerModeChanged += mPowerHandler;
            Microsoft.Win32.SystemEvents.SessionSwitch += mSessionSwitchHandler;

            // InitUI runs before FirstPage, so the ring and button are in their reset state before
            // the first page is chosen.
            InitUI();

            FirstPage();

            menuitemstruct mtm_set = new menuitemstruct();
            menuitemstruct mtm_help = new menuitemstruct();
            menuitemstruct mtm_qrcode = new menuitemstruct();
            menuitemstruct mtm_Disconnect = new menuitemstruct();

            mtm_set.menuitemname = Application.Current.TryFindResource("opt_settingdesc") as string;
            mtm_help.menuitemname = Application.Current.TryFindResource("opt_helpdesc") as string;
            mtm_qrcode.menuitemname = Application.Current.TryFindResource("opt_qrcodedesc") as string;
            mtm_Disconnect.menuitemname = Application.Current.TryFindResource("opt_disconnectdesc") as string;

            // Each menu item is bound to a menuitemstruct that holds its translated label.
            mi_setting.DataContext = mtm_set;
            mi_help.DataContext = mtm_help;
            mi_diconnect.DataContext = mtm_Disconnect;

            //检查软件更新
            CheckUpdate();

            //生成悬浮提示窗口
            ftw_opt.SetTitle(opttipstr);
            ftw_min.SetTitle(mintipstr);
            ftw_close.SetTitle(closetipstr);
            ftw_drag.SetTitle(dragtipstr);

            //记录当前版本
            Logger.Instance.Info("MainWindow:Version", AlraTro.Views.Upgrade_dlg.GetAppVersion().ToString());

            //记录当前语言
            string cutstring = System.Globalization.CultureInfo.CurrentUICulture.DisplayName;
            Logger.Instance.Error("LANGRAGE ---- ", cutstring);


            // The surf-tips timer is created last. ShowSurfInternetTips must not be called before
            // the constructor finishes, or the field is still null.
            m_surfinternettimer = new Timer();
            m_surfinternettimer.Interval = 5000;
            m_surfinternettimer.Elapsed += M_surfinternettimer_Elapsed;
        }

        private void M_lbfowtimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // Frame numbers run from 1 to 26. The last frame is held for 10 more ticks, about
                // 400 ms at the 40 ms interval, and then the animation switches between the
                // download and upload image sets.
                if (flowbackgroudimgnum == (26) && flowbackgroudimgmaxnumTimes == 10)
                {
                    // The first hold starts with the counter at 0 and lasts ten ticks. Later holds
                    // start it at 1 and last nine ticks, because it is reset to 1 here.
                    flowbackgroudimgmaxnumTimes = 1;
                    flowbackgroudimgnum = 1;
                    flowbackgroudimgdown = !flowbackgroudimgdown;
                }
                else if (flowbackgroudimgnum == (26))
                {
                    flowbackgroudimgmaxnumTimes++;
                }
                else
                {
                    flowbackgroudimgnum++;
                }

                string strurl = "";
                if (flowbackgroudimgdown)
                {
                    // File names are not zero-padded: download_1 to download_26 and upload_1 to
                    // upload_26.
                    strurl = string.Format(@"..\Resources\download_{0}.png", flowbackgroudimgnum);
                }
                else
                {
                    strurl = string.Format(@"..\Resources\upload_{0}.png", flowbackgroudimgnum);
                }

                // The path is built on the pool thread, and only the image change is queued.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_flow.Source = new BitmapImage(new System.Uri(strurl, UriKind.RelativeOrAbsolute));
                }));
            }
            catch (Exception ex)
            {
                // An error is logged and that tick is skipped; the timer keeps running.
                Logger.Instance.Error("MainWindow.M_lbfowtimer_Elapsed异常", ex.Message);
                Logger.Instance.Error("MainWindow.M_lbfowtimer_Elapsed堆栈", ex.StackTrace);
            }
        }

        //上网提示结束后
        private void M_surfinternettimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Hides the tip and then stops the timer. Because AutoReset is on by default, the Stop
            // call is what keeps this handler from running again every 5 seconds.
            HideSurfInternetTips();
            m_surfinternettimer.Stop();
        }

        //第一页
        private void FirstPage()
        {
            //判断蓝牙是否开启，wifi是否开启
            if (!ConnectManagers.Instance.IsBluetoothDeviceOn()
                || !ConnectManagers.Instance.IsWiFiOn())
            {
                // If either radio is off, the device page opens in its disabled state and no scan
                // starts.
                UISwitch((int)em_pages.em_devices, (int)em_devices.disabled);
            }
            else
            {
                BTDeviceInfo device = null;
                //如果是可以自动连接的设备，会保存一份，可以走自动连接
                if (1 == ConfigManager.Instance.GetAutoConnect())
                {
                    // A saved device is used only when the auto-connect setting is 1. It is
                    // wrapped in a one-item list because the auto-connect page takes a list.
                    device = ConnectManagers.Instance.GetCanAutoConnectedDevice();
                }

                if (device == null)
                {
                    // The page is switched before the scan starts, so results that arrive through
                    // OnScanMessage replace a page that is already on screen.
                    UISwitch((int)em_pages.em_searching);
                    pg_searching.Scan();
                }
                else
                {
                    List<BTDeviceInfo> devices = new List<BTDeviceInfo>();
                    devices.Add(device);

                    UISwitch((int)em_pages.em_devices_auto_conn, devices);
                }
            }
        }

        /// <summary>
        /// No toast is shown for a connection made by the retry button, because the user started it
        /// from this window.
        /// </summary>
        private void ToastWhenConnected()
        {
            if (bRetry)
            {
                return;
            }
            // The subtitle joins toast1desc and the device name with a space. toast1bodydesc is a
            // format string that takes the device name as {0}.
            string subTitle = string.Format("{0} {1}", Application.Current.TryFindResource("toast1desc") as string,
                ConnectManagers.Instance.GetCurConnectedDevname());
            string title = Application.Current.TryFindResource("toast1bodydesc") as string;
            string content = string.Format(title, ConnectManagers.Instance.GetCurConnectedDevname());
            ToastNotifyManager.Instance.ToastNotifyUser("", content, null, subTitle, @"..\Resources\SL_ICON.png");
        }

        private void ToastWhenConnectedAp()
        {
            string subTitle = Application.Current.TryFindResource("connect_ap_toast_title_desc") as string;
            string content = Application.Current.TryFindResource("connect_ap_toast_body_desc") as string;
            ToastNotifyManager.Instance.ToastNotifyUser("", content, null, subTitle, @"..\Resources\SL_ICON.png");
        }

        private void OnHotDataStatus(ActionStatus actstatus, object transobj)
        {
            switch (actstatus)
            {
                case ActionStatus.EnableHotDataFailed:
                case ActionStatus.HotPositionClosed:
                    {
                        // Both statuses are handled alike: the hotspot flags are cleared, the
                        // blank spin is stopped and the flow-start mark is reset.
                        ConnectManagers.HotSpotOpened = false;
                        ConnectManagers.HotSpotInternet = false;
                        m_turnningtimer.Stop();
                        ConfigManager.Instance.SetFlowStartFlag(0);
                        // The hotspot state and the flow-start flag are cleared before the
                        // dispatcher call, so that a click in between cannot treat the spin as
                        // still running.
                        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(async () =>
                        {
                            // If the phone cannot turn off its share, the UI is left as it is and
                            // a no-internet warning is shown.
                            bool bResult = await ConnectManagers.Instance.DisableNetShare();
                            if (!bResult)
                            {
                                ServiceWarnDlg dlg = new ServiceWarnDlg(LYNX_RET_CODE.LYNX_ERR_NO_INTERNET);
                                dlg.Show();
                                return;
                            }
                            ConnectManagers.HotSpotInternet = false;
                            img_tunning_01.Visibility = Visibility.Collapsed;
                            img_tunning.Visibility = Visibility.Collapsed;
                            img_tunning_fast.Visibility = Visibility.Collapsed;
                            img_tunning_faster.Visibility = Visibility.Collapsed;

                            // The button returns to its open image. As in the other failure paths,
                            // the state and timers are reset only when CBtnFlag is 1.
                            CircleButtonUISwitch((int)em_cirrclebtn.em_open_on);
                            //检查选项，并修改状态信息
                            if (1 == ConfigManager.Instance.GetCBtnFlag())
                            {
                                m_circlebtnstatu = (int)em_circlebtnstate.em_close;

                                m_flowtimer.Stop();
                                m_lbfowtimer.Stop();
                                InitUI();
                            }
                            string subTitle = Application.Current.TryFindResource("not_allow_hot_data_01") as string;
                            string title = Application.Current.TryFindResource("not_allow_hot_data_02") as string;
                            string content = string.Format(title, ConnectManagers.Instance.GetCurConnectedDevname());
                            ToastNotifyManager.Instance.ToastNotifyUser("", content, null, subTitle, @"..\Resources\SL_ICON.png");

                        }));

                    }
                    break;
            }
        }

        private void OnFileShareStatus(ActionStatus actstatus, object transobj)
        {
            if (actstatus == ActionStatus.EnableFileShareSuccess)
            {
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(async () =>
                {
                    // A bool transobj picks the page: true opens the encrypted success page, and
                    // false opens the plain one and marks the hotspot as opened without internet.
                    // Any other transobj leaves the page unchanged, but the connect toast is still
                    // shown.
                    if (transobj is bool)
                    {
                        if ((bool)transobj)
                        {
                            UISwitch((int)em_pages.em_connected, (int)em_fileshare.em_success_encrypt);
                        }
                        else
                        {
                            UISwitch((int)em_pages.em_connected, (int)em_fileshare.em_success);
                            ConnectManagers.HotSpotOpened = true;
                            ConnectManagers.HotSpotInternet = false;
                        }

                    }

                    ToastWhenConnected();
                }));
            }
            else if (actstatus == ActionStatus.EnableFileShareFailed)
            {
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(async () =>
                {
                    // transobj is assumed to be a boxed int here. A user-not-authorized code keeps
                    // the connected page and shows file share as disabled.
                    if ((int)transobj == (int)LYNX_RET_CODE.LYNX_ERR_USER_NOT_AUTH)
                    {
                        UISwitch((int)em_pages.em_connected, (int)em_fileshare.em_disabled);
                        return;
                    }
                    UISwitch((int)em_pages.em_connectfailed);
                }));
            }
        }

        #region 更新提示
        //手动检查更新
        private void ManualCheckUpdate()
        {
            // Set before the request, so the delayed start-up check in CheckUpdate skips itself.
            Upgrade_dlg.ManualChecked = true;
            ConnectManagers.Instance.CheckUpdate(OnFoundNewVersionManual, Upgrade_dlg.GetAppVersion());
        }

        //手动 发现新版本
        private void OnFoundNewVersionManual(UpgradeInfo info)
        {
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                // Null update information shows setting_upgrade_7. A version not above VersionCode
                // shows setting_upgrade_4, and a newer version opens Upgrade_dlg unless one is
                // already showing.
                if (info == null)
                {
                    //提示已经是最新版本了
                    string title = Application.Current.TryFindResource("setting_upgrade_7") as string;
                    ToastNotifyManager.Instance.ToastNotifyUser("", title, null, "MateTrans", @"..\Resources\SL_ICON.png");
                }
                else if (info.Version <= ConnectManagers.Instance.VersionCode)
                {
                    //提示已经是最新版本了
                    string title = Application.Current.TryFindResource("setting_upgrade_4") as string;
                    ToastNotifyManager.Instance.ToastNotifyUser("", title, null, "MateTrans", @"..\Resources\SL_ICON.png");
                }
                else
                {
                    if (!Upgrade_dlg.Showing)
                    {
                        Upgrade_dlg dlg = new Upgrade_dlg(info);
                        dlg.Show();
                    }
                }
            }));
        }
        #endregion

        private void OnOpenContrlChanelMessage(ActionStatus actstatus, object transobj)
        {
            if (actstatus == ActionStatus.OpenControlChannelSuccess)
            {
                // A successful control channel starts the idle-use check. AutoDetectLive ignores
                // the call if a check is already scheduled.
                AutoDetectLive();
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(async () =>
                {
                    // A version mismatch blocks the connection. Accepting the dialog cancels the
                    // search and starts an update, and declining exits the application.
                    if (!ConnectManagers.Instance.IsVersionMatch(Upgrade_dlg.GetAppVersion()))
                    {
                        UpdateWarn_Dlg warndlg = new UpdateWarn_Dlg();
                        bool? result = warndlg.ShowDialog();
                        if (result == true)
                        {
                            // Calls the device page's search handler with null arguments, which is
                            // the same code path as its button.
                            pg_devices.btn_search_MouseLeftButtonUp(null, null);
                            //重新启动更新
                            ManualCheckUpdate();
                        }
                        else
                        {
                            Application.Current.Shutdown();
                        }
                        return;
                    }
                    // When PC and phone are on different networks, the PC joins the phone's
                    // hotspot, either at once when the setting allows it or after the user
                    // confirms. On the same network with a remote hotspot it also joins that
                    // hotspot. Otherwise file share is opened directly.
                    bool IsSameWlan = await ConnectManagers.Instance.IsSameWlan();
                    if (!IsSameWlan)
                    {
                        if (ConfigManager.Instance.GetOpenHotSpotCheck() == 1)
                        {
                            pg_devices.ConnectingToHotspot();
                            ConnectManagers.Instance.ConnecttoWifi(false, false);
                        }
                        else
                        {
                            SameLANWarn_dlg dlg = new SameLANWarn_dlg();
                            dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                            // rct_fill covers the window while the modal dialog is open and is
                            // hidden again after either answer.
                            rct_fill.Visibility = Visibility.Visible;
                            bool? result = dlg.ShowDialog();
                            if (result == true)
                            {
                                ConnectManagers.Instance.ConnecttoWifi(false, false);

                                pg_devices.ConnectingToHotspot();
                                rct_fill.Visibility = Visibility.Collapsed;
                            }
                            else
                            {
                                UISwitch((int)em_pages.em_connectfailed);
                                rct_fill.Visibility = Visibility.Collapsed;
                            }
                        }

                    }
                    else if (ConnectManagers.Instance.IsRemoteHotspot())
                    {
                        ConnectManagers.Instance.ConnecttoWifi(false, false);
                    }
                    else
                    {
                        ConnectManagers.Instance.OpenFileShare(true);
                    }

                }));
            }
            else if (actstatus == ActionStatus.OpenControlChannelRejected)
            {

            }
            else if (actstatus == ActionStatus.OpenControlChannelFailed)
            {
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                {
                    if (transobj != null)
                    {
                        // transobj is assumed to be a boxed int here. A refusal or a
                        // control-channel open error returns to the device page in its rejected
                        // state and skips the checks below.
                        if ((int)transobj == (int)LYNX_RET_CODE.LYNX_ERR_NEGO_DEV_REFUSED
                            || (int)transobj == (int)LYNX_RET_CODE.LYNX_ERR_OPENCONTROLCHANNEL)
                        {
                            //提示对方已经拒绝请求
                            UISwitch((int)em_pages.em_devices, (int)em_devices.remote_rejected);
                            return;
                        }
                    }

                    // A failure after the user cancelled is ignored. During auto-connect, a
                    // failure falls back to a normal scan.
                    if (Visibility.Visible == pg_devices.Visibility && pg_devices.Canceled)
                    {
                        return;
                    }
                    else if (Visibility.Visible == pg_devices.Visibility && pg_devices.AutoConnected)
                    {
                        ConnectManagers.Instance.Scan(false);
                    }
                    else if (transobj != null && (int)transobj == (int)LYNX_RET_CODE.LYNX_ERR_USER_NOT_AUTH)
                    {
                        UISwitch((int)em_pages.em_connected, (int)em_fileshare.em_disabled);
                    }
                    else
                    {
                        UISwitch((int)em_pages.em_connectfailed);
                    }

                }));
            }
        }

        public void ReConnect()
        {
            // InitUI resets the ring and the button before the device page enters its reconnect
            // state.
            InitUI();
            UISwitch((int)em_pages.em_devices, (int)em_devices.re_connect);
        }

        //扫描蓝牙设备结果回调
        private void OnScanMessage(ActionStatus actstatus, object transobj)
        {
            if (actstatus == ActionStatus.ScanSuccess)
            {
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                {
                    // ScanSuccess and ScanSuccessWithEnabledData both pass transobj to UI_Devices,
                    // so it must be a device list or null. Only ScanSuccess runs InitUI again
                    // afterwards.
                    UISwitch((int)em_pages.em_devices, transobj);
                    InitUI();
                }));
            }
            else if (actstatus == ActionStatus.ScanSuccessWithEnabledData)
            {
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                {
                    UISwitch((int)em_pages.em_devices, transobj);
                }));
            }
            else if (actstatus == ActionStatus.ScanFailed)
            {
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                {
                    UISwitch((int)em_pages.em_searchfailed);
                }));
            }
        }

        //控制通道状态 成功，失败 回调
        private void OnControlChanelStatusMessage(ActionStatus actstatus, object transobj)
        {
            // On a closed or failed control channel the device and share are closed first. Then
            // transobj chooses the page: Bluetooth off, Wi-Fi off, network off (with a toast), or
            // a generic network failure.
            if (actstatus == ActionStatus.ControlChannelClosed ||
                actstatus == ActionStatus.ControlChannelFailed)
            {
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                {
                    // On every closed or failed status, the device link and the file share are
                    // closed before a page is chosen.
                    ConnectManagers.Instance.DisconnectFromDev();
                    FileShareManager.Instance.Close();
                    if (transobj != null)
                    {
                        if ((int)transobj == (int)ChannelFailedCode.BT_DISABLED)
                        {
                            UISwitch((int)em_pages.em_devices, (int)em_devices.bt_disabled);
                        }
                        else if ((int)transobj == (int)ChannelFailedCode.WIFI_DISABLED)
                        {
                            UISwitch((int)em_pages.em_devices, (int)em_devices.wifi_disabled);
                        }
                        else if ((int)transobj == (int)ChannelFailedCode.INTERNET_INTERRUPTED)
                        {
                            UISwitch((int)em_pages.em_connectfailed, em_faild_reason.network_fail);

                            string title = Application.Current.TryFindResource("service_warn_title_toast_1") as string;
                            string content = Application.Current.TryFindResource("service_warn_body_toast_1") as string;
                            ToastNotifyManager.Instance.ToastNotifyUser("", content, null, title, @"..\Resources\SL_ICON.png");
                        }
                        else //其它情况
                        {
                            UISwitch((int)em_pages.em_connectfailed, em_faild_reason.network_fail);
                        }
                        return;
                    }

                    // A null transobj also ends on the disconnected reason.
                    UISwitch((int)em_pages.em_connectfailed, em_faild_reason.network_fail);
                }));
            }
            else if (actstatus == ActionStatus.ControlChannelFailed)
            {

            }
        }

        //判断热点通知
        private void OnOpenNetworkShare_ConnectMessage(ActionStatus actstatus, object transobj)
        {
            if (actstatus == ActionStatus.OpenNetShareSuccess)
            {
                AutoDetectLive();
                // While both hotspot flags are true, PeriodDetectLive skips its idle check.
                ConnectManagers.HotSpotOpened = true;
                ConnectManagers.HotSpotInternet = true;
                try
                {
                    // The intro sleeps between its steps, so it runs on its own thread. A failure
                    // to start that thread is ignored, and the UI updates below still run.
                    Thread circleThread = new Thread(new ThreadStart(CircleTurning));
                    circleThread.Start();
                }
                catch (Exception e)
                {

                }

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    FirstLaunchHotPotGuid();
                    tb_normal.Visibility = Visibility.Collapsed;
                    tb_connecting.Visibility = Visibility.Visible;
                    sp_connectedwifi.Visibility = Visibility.Collapsed;
                    // transobj is cast to int without a type check, so this status must carry a
                    // boxed int code.
                    if ((int)transobj == (int)LYNX_RET_CODE.LYNX_ERR_USER_NOT_AUTH)
                    {
                        UISwitch((int)em_pages.em_connected, (int)em_fileshare.em_disabled);
                    }
                    else
                    {
                        // A code of 1003 shows the access-point toast and leaves the page
                        // unchanged.
                        if ((int)transobj == (int)LYNX_RET_CODE.SUCESS_INTERNET_ENABLED)
                        {
                            ToastWhenConnectedAp();
                        }
                        else if ((int)transobj == (int)LYNX_RET_CODE.OK)
                        {
                            UISwitch((int)em_pages.em_connected, (int)em_fileshare.em_success);
                            ToastWhenConnected();
                        }
                        else
                        {
                            UISwitch((int)em_pages.em_connectfailed);
                        }
                    }
                }));
                // Cleared at once on the calling thread. CircleTurning's queued steps then set it
                // to true and clear it again when the intro ends.
                DataTransManager.Instance.SetCircleButtonRunningFlag(false);

            }
            else if (actstatus == ActionStatus.OpenNetShareRejected)
            {

            }
            else if (actstatus == ActionStatus.OpenNetShareFailed)
            {
                // The flags, the blank spin and the flow-start mark are reset before the queued UI
                // work, as in OnHotDataStatus.
                ConnectManagers.HotSpotOpened = false;

                ConnectManagers.HotSpotInternet = false;
                m_turnningtimer.Stop();
                ConfigManager.Instance.SetFlowStartFlag(0);
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // A failure that arrives after the user cancelled on the device page is
                    // ignored.
                    if (Visibility.Visible == pg_devices.Visibility && pg_devices.Canceled)
                    {
                        return;
                    }

                    int errcode = (int)LYNX_RET_CODE.LYNX_ERR_OPENNETSHARE_FAILED;
                    // The error code is read only when transobj is an int or an LYNX_RET_CODE.
                    // During a retry, service-not-available is reported as no internet.
                    if (transobj is int || transobj is LYNX_RET_CODE)
                    {
                        errcode = (int)transobj;
                        if (bRetry && errcode == (int)LYNX_RET_CODE.LYNX_ERR_SERIVCE_NOT_AVAILD)
                        {
                            errcode = (int)LYNX_RET_CODE.LYNX_ERR_NO_INTERNET;
                        }
                    }

                    // No internet shows only the warning dialog, and the page is not switched to
                    // the connect-failed page.
                    if (errcode == (int)LYNX_RET_CODE.LYNX_ERR_NO_INTERNET)
                    {
                        ServiceWarnDlg dlg = new ServiceWarnDlg(LYNX_RET_CODE.LYNX_ERR_NO_INTERNET);
                        dlg.Show();
                    }
                    else
                    {
                        // Code 1007 gets the same dialog as service-not-available.
                        if (errcode == (int)LYNX_RET_CODE.LYNX_ERR_SERIVCE_NOT_AVAILD || errcode == (int)LYNX_RET_CODE.ERROR_TRAFFIC_STATISTIC_FAILED)
                        {
                            ServiceWarnDlg dlg = new ServiceWarnDlg(LYNX_RET_CODE.LYNX_ERR_SERIVCE_NOT_AVAILD);
                            dlg.Show();
                        }


                        string subTitle = Application.Current.TryFindResource("onekyhotfailed_toast_1") as string;
                        string title = Application.Current.TryFindResource("onekyhotfailed_toast_2") as string;
                        string content = string.Format(title, ConnectManagers.Instance.GetCurConnectedWifi());
                        // The body text is onekyhotfailed_toast_2 with the current Wi-Fi name as
                        // {0}.
                        ToastNotifyManager.Instance.ToastNotifyUser("", content, null, subTitle, @"..\Resources\SL_ICON.png");

                        UISwitch((int)em_pages.em_connectfailed);
                    }
                    DataTransManager.Instance.SetCircleButtonRunningFlag(false);
                    // Marked as disconnected. If the button was open it returns to its open image,
                    // and the state and timers are reset only when CBtnFlag is 1.
                    m_connectedstatu = (int)em_connectedstate.em_disconnected;
                    //改变连接图标状态
                    if ((int)em_circlebtnstate.em_open == m_circlebtnstatu)
                    {
                        img_tunning_01.Visibility = Visibility.Collapsed;
                        img_tunning.Visibility = Visibility.Collapsed;
                        img_tunning_fast.Visibility = Visibility.Collapsed;
                        img_tunning_faster.Visibility = Visibility.Collapsed;

                        CircleButtonUISwitch((int)em_cirrclebtn.em_open_on);
                        //检查选项，并修改状态信息
                        if (1 == ConfigManager.Instance.GetCBtnFlag())
                        {
                            m_circlebtnstatu = (int)em_circlebtnstate.em_close;

                            m_flowtimer.Stop();
                            m_lbfowtimer.Stop();
                            InitUI();
                        }
                    }

                }));
            }


        }

        //打开热点 操作被拒绝
        private void OnOpenNetworkShare_RemoteMessage(ActionStatus actstatus, object transobj)
        {
            if (actstatus == ActionStatus.OpenNetShareSuccess)
            {
            }
            else if (actstatus == ActionStatus.OpenNetShareFailed)
            {
                // Only a failure acts here: the running flag and the connected state are cleared
                // and the connect-failed page is shown before the button is reset.
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                {
                    DataTransManager.Instance.SetCircleButtonRunningFlag(false);
                    m_connectedstatu = (int)em_connectedstate.em_disconnected;
                    UISwitch((int)em_pages.em_connectfailed);
                    //改变连接图标状态
                    if ((int)em_circlebtnstate.em_open == m_circlebtnstatu)
                    {
                        img_tunning_01.Visibility = Visibility.Collapsed;
                        img_tunning.Visibility = Visibility.Collapsed;
                        img_tunning_fast.Visibility = Visibility.Collapsed;
                        img_tunning_faster.Visibility = Visibility.Collapsed;

                        CircleButtonUISwitch((int)em_cirrclebtn.em_open_on);
                        //检查选项，并修改状态信息
                        if (1 == ConfigManager.Instance.GetCBtnFlag())
                        {
                            m_circlebtnstatu = (int)em_circlebtnstate.em_close;

                            m_flowtimer.Stop();
                            m_lbfowtimer.Stop();
                            InitUI();
                        }
                    }

                }));
            }
        }

        //关闭热点按钮
        private void CloseCircule()
        {
            //改变连接图标状态
            if ((int)em_circlebtnstate.em_open == m_circlebtnstatu)
            {
                // Acts only when the button is open, using the same rule as the failure handlers.
                // The four spin images are hidden before the button image changes, and the state
                // and timers are reset only when CBtnFlag is 1.
                img_tunning_01.Visibility = Visibility.Collapsed;
                img_tunning.Visibility = Visibility.Collapsed;
                img_tunning_fast.Visibility = Visibility.Collapsed;
                img_tunning_faster.Visibility = Visibility.Collapsed;

                CircleButtonUISwitch((int)em_cirrclebtn.em_open_on);
                //检查选项，并修改状态信息
                if (1 == ConfigManager.Instance.GetCBtnFlag())
                {
                    m_circlebtnstatu = (int)em_circlebtnstate.em_close;

                    m_flowtimer.Stop();
                    m_lbfowtimer.Stop();
                    InitUI();
                }
            }
        }

        //MTP网络连接状态改变
        private void OnMtpConnectionChanged(ConnectionState state)
        {
            // Any state other than Connected (a disconnect, or the phone's cancel, which comes as
            // Connecting) is treated as disconnected; Connected shows the success page.
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                if (state != ConnectionState.Connected)
                {
                    // An open file-browser operation is cancelled first, before the device link
                    // and share are closed.
                    if (Visibility.Visible == FSF_page.Visibility)
                    {
                        FSF_page.CancelOperation();
                    }
                    ConnectManagers.Instance.DisconnectFromDev();
                    FileShareManager.Instance.Close();
                    UISwitch((int)em_pages.em_connectfailed, em_faild_reason.network_fail);

                    string body = string.Format("{0}", Application.Current.TryFindResource("toast2desc") as string);
                    ToastNotifyManager.Instance.ToastNotifyUser("", body, null, "MateTrans", @"..\Resources\SL_ICON.png");
                    // UISwitch has already reset the button through InitUI. CloseCircule then
                    // applies the open image and, when CBtnFlag is 1, the closed state.
                    CloseCircule();
                }
                else
                {
                    // A Connected state shows the success page without the connect toast.
                    UISwitch((int)em_pages.em_connected, (int)em_fileshare.em_success);
                }
            }));
        }

        //界面初始化
        public void InitUI()
        {
            // Clears the 75% warning mark, so that the warning can show again in the next session.
            ConfigManager.Instance.SetFlowControlFlag(0);
            // The usage figure is reset to "0".
            tb_alreadyusedflowshow.Text = string.Format("{0:D}", 0);
            tb_normal.Visibility = Visibility.Visible;
            // hotpotbodydesc is a format string, and the line break is passed in as {0}.
            tb_normal.Text = string.Format(Application.Current.TryFindResource("hotpotbodydesc") as string, System.Environment.NewLine);
            tb_connecting.Visibility = Visibility.Collapsed;
            sp_connectedwifi.Visibility = Visibility.Collapsed;
            img_tunning_01.Visibility = Visibility.Collapsed;
            img_tunning.Visibility = Visibility.Collapsed;
            img_tunning_fast.Visibility = Visibility.Collapsed;
            img_tunning_faster.Visibility = Visibility.Collapsed;


            // Hiding the ring background lets M_turnningtimer_Elapsed run its blank spin next
            // time, since that handler stops as soon as the background is visible.
            elp_cc_bkg.Visibility = Visibility.Collapsed;

            elp_standard.Visibility = Visibility.Collapsed;
            elp_cc_1.Visibility = Visibility.Collapsed;
            this.elp_cc_turn_1_2.Visibility = Visibility.Collapsed;
            this.elp_cc_turn_2_3.Visibility = Visibility.Collapsed;
            this.elp_cc_3.Visibility = Visibility.Collapsed;
            this.elp_cc_turn_3_4.Visibility = Visibility.Collapsed;
            this.elp_cc_4.Visibility = Visibility.Collapsed;
            this.elp_cc_turn_4_5.Visibility = Visibility.Collapsed;
            this.elp_cc_5.Visibility = Visibility.Collapsed;
            this.elp_cc_turn_5_6.Visibility = Visibility.Collapsed;
            this.elp_cc_turn_6_7.Visibility = Visibility.Collapsed;
            this.elp_cc_turn_7_8.Visibility = Visibility.Collapsed;

            this.elp_cc_turn_8_9.Visibility = Visibility.Collapsed;

            elp_cc_01.Visibility = Visibility.Collapsed;
            elp_cc_02.Visibility = Visibility.Collapsed;
            elp_cc_03.Visibility = Visibility.Collapsed;
            elp_standard_red.Visibility = Visibility.Collapsed;


            grd_successhotpot.Visibility = Visibility.Collapsed;

            grid_flow.Visibility = Visibility.Collapsed;

            // Hides the usage readout on the file browser page; CircleTurning shows it again.
            FSF_page.HideFlow();

            // Switching to em_open_normal also marks the connection as disconnected, clears the
            // running flag and may start the surf tip. It does not change m_circlebtnstatu, which
            // callers set themselves.
            CircleButtonUISwitch((int)em_cirrclebtn.em_open_normal);
        }

        private void tb_title_MouseLeftButtonDown(object sender, System.EventArgs e)
        {
            try
            {
                // DragMove throws when the left button is no longer down, and that exception is
                // ignored, so a late event has no effect.
                DragMove();
            }
            catch (Exception ec)
            {
            }

        }

        //改变按钮状态，鼠标进入
        private void img_button_MouseEnter(object sender, MouseEventArgs e)
        {
            // The image shows the action a click would take: the open image when the state is
            // closed, and the close image when it is open.
            img_button.Opacity = 0.7;
            //鼠标悬浮，显示
            if ((int)em_circlebtnstate.em_close == m_circlebtnstatu)
            {
                //关闭
                CircleButtonUISwitch((int)em_cirrclebtn.em_open_on);
            }
            else if ((int)em_circlebtnstate.em_open == m_circlebtnstatu)
            {
                //开启
                CircleButtonUISwitch((int)em_cirrclebtn.em_close_on);
            }
        }
        //改变按钮状态，鼠标离开
        private void img_button_MouseLeave(object sender, MouseEventArgs e)
        {
            // Leaving the button restores full opacity and the normal image for the current state.
            img_button.Opacity = 1;
            if ((int)em_circlebtnstate.em_close == m_circlebtnstatu)
            {
                //关闭
                CircleButtonUISwitch((int)em_cirrclebtn.em_open_normal);
            }
            else if ((int)em_circlebtnstate.em_open == m_circlebtnstatu)
            {
                //开启
                CircleButtonUISwitch((int)em_cirrclebtn.em_close_normal);
            }
        }
        //改变按钮状态，鼠标按下
        private void img_button_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Pressing shows the click variant at full opacity; the release handler does the
            // actual work.
            img_button.Opacity = 1;
            if ((int)em_circlebtnstate.em_close == m_circlebtnstatu)
            {
                //关闭
                CircleButtonUISwitch((int)em_cirrclebtn.em_open_click);
            }
            else if ((int)em_circlebtnstate.em_open == m_circlebtnstatu)
            {
                //开启
                CircleButtonUISwitch((int)em_cirrclebtn.em_close_click);
            }
        }

        /// <summary>
        /// Runs on a pool thread from the Task started by the button. EnableHotData is called
        /// synchronously there, and the UI work is queued only after it succeeds.
        /// </summary>
        private async void ReConnectWithHotport()
        {
            // File share is cleared and closed before reconnecting through Wi-Fi, so that the old
            // share session does not overlap the new one.
            if (ConnectManagers.Instance.EnableHotData())
            {
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(async () =>
                {
                    FileShareSwitch((int)em_fileshare.em_clean);
                    ConnectManagers.Instance.DisconnectFromDev();
                    await FileShareManager.Instance.Close();
                    ConnectManagers.Instance.ConnecttoWifi(true, true);
                }));
            }
            else
            {
                // On failure the handler is called directly from the pool thread; it queues its
                // own UI work.
                OnHotDataStatus(ActionStatus.EnableHotDataFailed, null);
            }
        }

        //改变按钮状态，鼠标弹起
        private async void img_button_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            img_button.Opacity = 0.7;
            // Clicks are ignored while the connect animation runs. In that case only the button
            // image is refreshed.
            if (false == DataTransManager.Instance.GetCircleButtonRunningFlag())//如果动画已经播放完毕，则进行下面动作
            {
                if ((int)em_circlebtnstate.em_close == m_circlebtnstatu)
                {
                    //关闭状态
                    //检查选项
                    if (ConfigManager.Instance.GetOpenHotSpotCheck() == 0)
                    {
                        WlanWarning_dlg wlanwaring = new WlanWarning_dlg();
                        wlanwaring.Owner = this;
                        rct_fill.Visibility = Visibility.Visible;
                        bool? hotdateresult = wlanwaring.ShowDialog();
                        if (hotdateresult != true)
                        {
                            rct_fill.Visibility = Visibility.Collapsed;
                            return;
                        }
                        rct_fill.Visibility = Visibility.Collapsed;
                    }
                    //检查连接状态,是否已连接
                    bRetry = false;
                    // With the access point already joined, the PC connects directly. Otherwise
                    // the phone is asked to enable hot data first, on a task, because
                    // EnableHotData is called synchronously.
                    if (ConnectManagers.Instance.IsConnectedAp())
                    {
                        ConnectManagers.Instance.ConnecttoWifi(false, true);
                    }
                    else
                    {
                        Task task = new Task(ReConnectWithHotport);
                        task.Start();
                    }
                    // Set before the share is up. CircleTurning, the failure handlers and the open
                    // cases of CircleButtonUISwitch clear it.
                    DataTransManager.Instance.SetCircleButtonRunningFlag(true);
                    //开启空白转动画
                    m_turnningtimer.Start();
                    ConfigManager.Instance.SetFlowStartFlag(1);

                    this.tb_normal.Visibility = Visibility.Collapsed;
                    this.tb_connecting.Visibility = Visibility.Visible;
                    this.sp_connectedwifi.Visibility = Visibility.Collapsed;

                    CircleButtonUISwitch((int)em_cirrclebtn.em_close_on);
                    // The state counts as open from the click onward. Failure handlers return it
                    // to closed only when CBtnFlag is 1.
                    m_circlebtnstatu = (int)em_circlebtnstate.em_open;
                }
                else if ((int)em_circlebtnstate.em_open == m_circlebtnstatu)
                {
                    // Closing: the share is disabled first. If that fails, the warning is shown
                    // and the button stays open.
                    bool bResult = await ConnectManagers.Instance.DisableNetShare();
                    if (!bResult)
                    {
                        ServiceWarnDlg dlg = new ServiceWarnDlg(LYNX_RET_CODE.LYNX_ERR_NO_INTERNET);
                        dlg.Show();
                        return;
                    }

                    // Hot data is reported as off before the spin images are hidden and the button
                    // image is reset.
                    ConnectManagers.Instance.SendHotDataState(false);
                    ConnectManagers.HotSpotInternet = false;
                    img_tunning_01.Visibility = Visibility.Collapsed;
                    img_tunning.Visibility = Visibility.Collapsed;
                    img_tunning_fast.Visibility = Visibility.Collapsed;
                    img_tunning_faster.Visibility = Visibility.Collapsed;

                    CircleButtonUISwitch((int)em_cirrclebtn.em_open_on);
                    //检查选项，并修改状态信息
                    if (1 == ConfigManager.Instance.GetCBtnFlag())
                    {
                        m_circlebtnstatu = (int)em_circlebtnstate.em_close;

                        m_flowtimer.Stop();
                        m_lbfowtimer.Stop();
                        InitUI();
                    }
                }
            }
            else
            {
                // While the intro runs, a release only restores the hover image for the current
                // state.
                if ((int)em_circlebtnstate.em_close == m_circlebtnstatu)
                {
                    CircleButtonUISwitch((int)em_cirrclebtn.em_open_on);
                }
                else if ((int)em_circlebtnstate.em_open == m_circlebtnstatu)
                {
                    CircleButtonUISwitch((int)em_cirrclebtn.em_close_on);
                }
            }
        }

        private void img_opetions_MouseEnter(object sender, MouseEventArgs e)
        {
            img_opetions.Source = new BitmapImage(new System.Uri(@"..\Resources\btn_setting_on.png", UriKind.RelativeOrAbsolute));
        }

        private void img_opetions_MouseLeave(object sender, MouseEventArgs e)
        {
            img_opetions.Source = new BitmapImage(new System.Uri(@"..\Resources\btn_setting_normal.png", UriKind.RelativeOrAbsolute));
        }

        private void img_opetions_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            img_opetions.Source = new BitmapImage(new System.Uri(@"..\Resources\btn_setting_click.png", UriKind.RelativeOrAbsolute));
        }

        private void img_opetions_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            img_opetions.Source = new BitmapImage(new System.Uri(@"..\Resources\btn_setting_on.png", UriKind.RelativeOrAbsolute));
            // The menu opens on release, after the hover image has been restored.
            menu.IsOpen = true;
        }

        private void mi_setting_Click(object sender, RoutedEventArgs e)
        {
            double ScreenWidth = SystemParameters.WorkArea.Width;
            double ScreenHeight = SystemParameters.WorkArea.Height;

            // Centres the shared settings window using its current size. For example, a 1920 x
            // 1040 work area and a 600 x 400 window give Left 660 and Top 320.
            double thiswidth = PublicDefines.Instance.m_settingpage.ActualWidth;

            double thisheight = PublicDefines.Instance.m_settingpage.ActualHeight;
            PublicDefines.Instance.m_settingpage.Left = (ScreenWidth - thiswidth) / 2;
            PublicDefines.Instance.m_settingpage.Top = (ScreenHeight - thisheight) / 2;

            // The settings page reloads its state through InitUI before every show.
            PublicDefines.Instance.m_settingpage.InitUI();
            PublicDefines.Instance.m_settingpage.Show();
        }

        private void mi_help_Click(object sender, RoutedEventArgs e)
        {
            double ScreenWidth = SystemParameters.WorkArea.Width;
            double ScreenHeight = SystemParameters.WorkArea.Height;

            // The help window is centred by the same rule.
            double thiswidth = PublicDefines.Instance.m_helppage.ActualWidth;

            double thisheight = PublicDefines.Instance.m_helppage.ActualHeight;
            PublicDefines.Instance.m_helppage.Left = (ScreenWidth - thiswidth) / 2;
            PublicDefines.Instance.m_helppage.Top = (ScreenHeight - thisheight) / 2;

            PublicDefines.Instance.m_helppage.Show();
        }

        private void mi_qrcode_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// The UI is reset and the timers stopped before closing the share and device, so that a
        /// late flow tick cannot redraw the ring. After that the window starts a fresh scan.
        /// </summary>
        private async void mi_diconnect_Click(object sender, RoutedEventArgs e)
        {
            Logger.Instance.Info("MainWindown:mi_disconnect_click", "disconnect start");
            InitUI();

            DataTransManager.Instance.SetCircleButtonRunningFlag(false);
            m_connectedstatu = (int)em_connectedstate.em_disconnected;
            // The button state is forced to closed here, whereas InitUI above only reset its
            // image.
            m_circlebtnstatu = (int)em_circlebtnstate.em_close;
            m_flowtimer.Stop();
            m_lbfowtimer.Stop();

            Logger.Instance.Info("MainWindown:mi_disconnect_click", "disconnect 1");
            FileShareManager.Instance.Close();
            ConnectManagers.Instance.DisconnectFromDev();
            bRetry = false;
            UISwitch((int)em_pages.em_searching);
            // The scan starts after the searching page is shown, so scan results replace that
            // page.
            ConnectManagers.Instance.Scan(false);
            Logger.Instance.Info("MainWindown:mi_disconnect_click", "disconnect end");
        }

        #region 窗口最小化操作

        private void img_min_MouseEnter(object sender, MouseEventArgs e)
        {
            img_min.Source = new BitmapImage(new System.Uri(@"..\Resources\btn_min_on.png", UriKind.RelativeOrAbsolute));
        }

        private void img_min_MouseLeave(object sender, MouseEventArgs e)
        {
            img_min.Source = new BitmapImage(new System.Uri(@"..\Resources\btn_min_normal.png", UriKind.RelativeOrAbsolute));
        }

        private void img_min_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            img_min.Source = new BitmapImage(new System.Uri(@"..\Resources\btn_min_on.png", UriKind.RelativeOrAbsolute));
        }

        private void img_min_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            img_min.Source = new BitmapImage(new System.Uri(@"..\Resources\btn_min_normal.png", UriKind.RelativeOrAbsolute));
            // Window_StateChanged reacts to this by setting the content opacity to 0.
            this.WindowState = System.Windows.WindowState.Minimized;
        }

        #endregion

        #region 窗口关闭操作

        private void img_close_MouseEnter(object sender, MouseEventArgs e)
        {
            img_close.Source = new BitmapImage(new System.Uri(@"..\Resources\btn_close_on.png", UriKind.RelativeOrAbsolute));
        }

        private void img_close_MouseLeave(object sender, MouseEventArgs e)
        {
            img_close.Source = new BitmapImage(new System.Uri(@"..\Resources\btn_close_normal.png", UriKind.RelativeOrAbsolute));
        }

        private void img_close_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            img_close.Source = new BitmapImage(new System.Uri(@"..\Resources\btn_close_click.png", UriKind.RelativeOrAbsolute));
        }

        private void img_close_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            img_close.Source = new BitmapImage(new System.Uri(@"..\Resources\btn_close_on.png", UriKind.RelativeOrAbsolute));
            // With the close-warn flag at 1 the stored choice applies: 1 shuts the program down
            // and 0 hides the window. With the flag at 0 the CloseWarn dialog is shown; any other
            // value does nothing.
            int flag = ConfigManager.Instance.GetCloseWarnFlag();

            if (1 == flag)
            {
                if (1 == ConfigManager.Instance.GetCloseFlage())
                {
                    CloseThisMainWindow();
                }
                else if (0 == ConfigManager.Instance.GetCloseFlage())
                {
                    MinSizeThisMainWindow();
                }
            }
            else if (0 == flag)
            {
                CloseWarn closedlg = new CloseWarn();
                closedlg.ShowDialog();
            }
        }

        /// <summary>
        /// Set on the first call to CloseThisMainWindow, so the later Closed event and any repeated
        /// call return at once.
        /// </summary>
        private bool m_closing = false;
        /// <summary>
        /// Each step runs inside its own try block so that a failing step does not stop Shutdown.
        /// Close is called even if Shutdown throws, unless this runs from Closed. It runs once:
        /// the Closed event that Close and Shutdown raise returns at once.
        /// </summary>
        public void CloseThisMainWindow(bool closed = false)
        {
            if (m_closing) return;
            m_closing = true;
            try
            {
                NotifyIconManager.Instance.Release();
                App.DisposeMutex();
                // BeforeClose stops the animation thread and the usage timers before the device
                // link and the file share are closed.
                BeforeClose();
                ConnectManagers.Instance.DisconnectFromDev();
                FileShareManager.Instance.Close();
            }
            catch (Exception e)
            {

            }

            try
            {
                System.Windows.Application.Current.Shutdown();
            }
            catch (Exception e)
            { }
            // Window_Closed passes true, because the window is already closing at that point.
            if (!closed) Close();
        }

        /// <summary>
        /// Opacity 0 hides the window during minimize. Window_StateChanged and BackToNormal fade it
        /// back in.
        /// </summary>
        public void MinSizeThisMainWindow()
        {
            // The window is hidden and removed from the taskbar. BackToNormal and the WM_COPYDATA
            // message show it again.
            Hide();
            this.ShowInTaskbar = false;
            this.WindowState = System.Windows.WindowState.Minimized;
            wd_main.Opacity = 0;
        }

        #endregion

        #region 容器点击改变

        /// <summary>
        /// Direct page jumps that pass no parms: the device page gets no list, and the failed page
        /// uses the connect-failed reason.
        /// </summary>
        private void mi_searching_Click(object sender, RoutedEventArgs e)
        {
            UISwitch((int)em_pages.em_searching);
        }

        private void mi_searchfailed_Click(object sender, RoutedEventArgs e)
        {
            UISwitch((int)em_pages.em_searchfailed);
        }

        private void mi_devices_Click(object sender, RoutedEventArgs e)
        {
            UISwitch((int)em_pages.em_devices);
        }

        private void mi_connectfailed_Click(object sender, RoutedEventArgs e)
        {
            UISwitch((int)em_pages.em_connectfailed);
        }

        #endregion

        /// <summary>
        /// Runs the connect intro without a real connection. With flow-test mode on, the fake
        /// counter then drives the ring.
        /// </summary>
        private void mi_flowtest_Click(object sender, RoutedEventArgs e)
        {

            try
            {
                Thread circleThread = new Thread(new ThreadStart(CircleTurning));
                circleThread.Start();
            }
            catch (Exception ex)
            {

            }
            tb_ConnectedWifi.Text = ConnectManagers.Instance.GetCurConnectedWifi();

            tb_normal.Visibility = Visibility.Collapsed;
            tb_connecting.Visibility = Visibility.Visible;
            sp_connectedwifi.Visibility = Visibility.Collapsed;
            // The flag is cleared here, but the intro's first queued step sets it to true again
            // until the intro completes.
            DataTransManager.Instance.SetCircleButtonRunningFlag(false);
        }

        private void mi_toastetest_Click(object sender, RoutedEventArgs e)
        {
        }

        private void mi_en_Click(object sender, RoutedEventArgs e)
        {
        }

        private void mi_zh_Click(object sender, RoutedEventArgs e)
        {
        }

        #region 文件分享界面

        public void FileShareSwitch(int iflag)
        {
            // Every switch starts with the success page visible and enabled and the failure panel
            // hidden. The branch then loads the page, clears it or marks it failed.
            pg_filesharefailed.Visibility = Visibility.Collapsed;
            pg_filesharesuccess.Visibility = Visibility.Visible;
            pg_filesharesuccess.IsEnabled = true;


            switch (iflag)
            {
                case (int)em_fileshare.em_success:
                    {
                        FileShareSuccess(false);
                    }
                    break;
                case (int)em_fileshare.em_success_encrypt:
                    {
                        FileShareSuccess(true);
                    }
                    break;
                case (int)em_fileshare.em_failed:
                    {
                        FileShareFailed((int)em_fileshare.em_failed);
                    }
                    break;
                case (int)em_fileshare.em_clean:
                    {
                        FileShareClean();
                    }
                    break;
                case (int)em_fileshare.em_disabled:
                    {
                        FileShareFailed((int)em_fileshare.em_disabled);
                    }
                    break;
                case (int)em_fileshare.em_not_in_wlan:
                    {
                        FileShareFailed((int)em_fileshare.em_not_in_wlan);
                    }
                    break;
                // em_none and any unknown code only refresh the success page.
                default:
                    {
                        pg_filesharesuccess.Visibility = Visibility.Visible;
                        pg_filesharesuccess.Refresh(false);
                    }
                    break;

            }

        }

        private void FileShareSuccess(bool bEncrypt)
        {
            this.GRD_NetFailue.Visibility = Visibility.Collapsed;
            // Load receives whether the share is encrypted; SplitGuid then shows the split-file
            // guide on first use.
            pg_filesharesuccess.Load(bEncrypt);

            SplitGuid();
        }

        private void FileShareClean()
        {
            this.GRD_NetFailue.Visibility = Visibility.Collapsed;
            pg_filesharesuccess.Clear();
        }

        private void FileShareFailed(int reason)
        {
            this.GRD_NetFailue.Visibility = Visibility.Visible;
            // em_disabled and em_not_in_wlan have their own messages. Every other reason, such as
            // em_failed, gets the generic message.
            if ((int)em_fileshare.em_disabled == reason)
            {
                txtFileShareFaildMsg.Text = Application.Current.TryFindResource("filesharefailedremotedevice") as string;
            }
            else if ((int)em_fileshare.em_not_in_wlan == reason)
            {
                txtFileShareFaildMsg.Text = Application.Current.TryFindResource("fileshare_failed_notinwlan") as string;
            }
            else
            {
                txtFileShareFaildMsg.Text = Application.Current.TryFindResource("filesharefailednoticedesc") as string;
            }
            // The success page is told about the failure after the message has been set.
            pg_filesharesuccess.OnFailed();
        }

        #endregion

        #region 控制连接按钮UI切换

        public void CircleButtonUISwitch(int iflag)
        {
            // The button area is shown and both hint texts are hidden first; each case then shows
            // the hint for its own action.
            this.grd_btnstatus.Visibility = Visibility.Visible;
            this.tb_clicktoclose.Visibility = Visibility.Collapsed;
            this.tb_clicktoopen.Visibility = Visibility.Collapsed;
            switch (iflag)
            {
                case (int)em_cirrclebtn.em_open_normal:
                    {
                        // Open images use the large 166 ball. The normal, click and hover variants
                        // also mark the connection as disconnected and clear the running flag.
                        img_button.Source = new BitmapImage(new Uri(@"Resources\SL_BALL_NORMAL_OPEN.png", UriKind.RelativeOrAbsolute));
                        this.tb_clicktoopen.Visibility = Visibility.Visible;
                        m_connectedstatu = (int)em_connectedstate.em_disconnected;
                        DataTransManager.Instance.SetCircleButtonRunningFlag(false);
                        this.img_button.Width = ball_big;
                        this.img_button.Height = ball_big;
                        this.img_button.Margin = tk_big;
                        // The surf tip appears only while the connected page is visible and only
                        // until its flag is 1.
                        if (0 == ConfigManager.Instance.GetHotpotUGFlag() && Visibility.Visible == GRD_CONNECTED.Visibility) ShowSurfInternetTips();
                    }
                    break;
                case (int)em_cirrclebtn.em_open_click:
                    {
                        img_button.Source = new BitmapImage(new Uri(@"Resources\SL_BALL_CLICK_OPEN.png", UriKind.RelativeOrAbsolute));
                        this.tb_clicktoopen.Visibility = Visibility.Visible;
                        m_connectedstatu = (int)em_connectedstate.em_disconnected;
                        DataTransManager.Instance.SetCircleButtonRunningFlag(false);
                        this.img_button.Width = ball_big;
                        this.img_button.Height = ball_big;
                        this.img_button.Margin = tk_big;
                    }
                    break;
                case (int)em_cirrclebtn.em_open_on:
                    {
                        // The hover variant uses the same image as the normal variant.
                        img_button.Source = new BitmapImage(new Uri(@"Resources\SL_BALL_NORMAL_OPEN.png", UriKind.RelativeOrAbsolute));
                        this.tb_clicktoopen.Visibility = Visibility.Visible;
                        m_connectedstatu = (int)em_connectedstate.em_disconnected;
                        DataTransManager.Instance.SetCircleButtonRunningFlag(false);

                        this.img_button.Width = ball_big;
                        this.img_button.Height = ball_big;
                        this.img_button.Margin = tk_big;
                    }
                    break;
                case (int)em_cirrclebtn.em_close_normal:
                    {
                        // Close images use the small 142 ball.
                        this.tb_clicktoclose.Visibility = Visibility.Visible;
                        // Shows the ring-background image once connected or while the usage text
                        // is visible, and the plain close image otherwise.
                        if ((int)em_connectedstate.em_connected == m_connectedstatu || Visibility.Visible == this.grd_successhotpot.Visibility)
                        {
                            img_button.Source = new BitmapImage(new Uri(@"Resources\SL_BALL_BKG.png", UriKind.RelativeOrAbsolute));
                        }
                        else if ((int)em_connectedstate.em_disconnected == m_connectedstatu)
                        {
                            img_button.Source = new BitmapImage(new Uri(@"Resources\SL_BALL_NORMAL_CLOSE.png", UriKind.RelativeOrAbsolute));
                        }
                        this.img_button.Width = ball_small;
                        this.img_button.Height = ball_small;
                        this.img_button.Margin = tk_small;
                    }
                    break;
                case (int)em_cirrclebtn.em_close_click:
                    {
                        // The pressed close image uses tk_small_click, which sits 2 units higher
                        // than tk_small.
                        this.img_button.Margin = tk_small_click;
                        this.tb_clicktoclose.Visibility = Visibility.Visible;
                        // A connection state other than 0 or 1, with the usage text hidden, leaves
                        // the previous image in place.
                        if ((int)em_connectedstate.em_connected == m_connectedstatu || Visibility.Visible == this.grd_successhotpot.Visibility)
                        {
                            img_button.Source = new BitmapImage(new Uri(@"Resources\SL_BALL_BKG_CLICK.png", UriKind.RelativeOrAbsolute));
                        }
                        else if ((int)em_connectedstate.em_disconnected == m_connectedstatu)
                        {
                            img_button.Source = new BitmapImage(new Uri(@"Resources\SL_BALL_CLICK_CLOSE.png", UriKind.RelativeOrAbsolute));
                        }
                        this.img_button.Width = ball_small;
                        this.img_button.Height = ball_small;
                    }
                    break;
                case (int)em_cirrclebtn.em_close_on:
                    {
                        this.tb_clicktoclose.Visibility = Visibility.Visible;
                        if ((int)em_connectedstate.em_connected == m_connectedstatu || Visibility.Visible == this.grd_successhotpot.Visibility)
                        {
                            img_button.Source = new BitmapImage(new Uri(@"Resources\SL_BALL_BKG.png", UriKind.RelativeOrAbsolute));
                        }
                        else if ((int)em_connectedstate.em_disconnected == m_connectedstatu)
                        {
                            img_button.Source = new BitmapImage(new Uri(@"Resources\SL_BALL_NORMAL_CLOSE.png", UriKind.RelativeOrAbsolute));
                        }
                        this.img_button.Width = ball_small;
                        this.img_button.Height = ball_small;
                        this.img_button.Margin = tk_small;
                    }
                    break;
                // An unknown code only hides both hint texts.
                default:
                    break;
            }
        }
        #endregion

        #region 重新连接继续验证 未连接互联网成功

        /// <summary>
        /// bRetry stays set until the next button press or disconnect. Error codes and toasts read
        /// it in the meantime.
        /// </summary>
        private void btn_retry_Click(object sender, RoutedEventArgs e)
        {
            bRetry = true;
            // The share page is cleared while ConnectManagers reconnects.
            UISwitch((int)em_pages.em_connected, (int)em_fileshare.em_clean);
            ConnectManagers.Instance.ReConnect();
        }

        #endregion


        private void Window_LocationChanged(object sender, EventArgs e)
        {
        }

        #region 更新提示

        //通知 发现新版本
        private void OnFoundNewVersion(UpgradeInfo info)
        {
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {

                // A silent check: missing update information or a version that is not newer shows
                // nothing at all.
                if (info == null || info.Version <= ConnectManagers.Instance.VersionCode)
                {
                    return;
                }

                if (!Upgrade_dlg.Showing)
                {
                    Upgrade_dlg dlg = new Upgrade_dlg(info);
                    dlg.Show();
                }
            }));
        }

        //触发检查更新
        public void CheckUpdate()
        {
            // A one-shot check 3 seconds after start-up. It is skipped if the user has already
            // started a manual check, so that two update dialogs are not opened.
            mUpdateTimer = new System.Timers.Timer();
            mUpdateTimer.AutoReset = false;
            mUpdateTimer.Interval = 3000;
            // Elapsed runs on a pool thread; OnFoundNewVersion queues its own UI work.
            mUpdateTimer.Elapsed += (obj, arg) => {
                if(Upgrade_dlg.ManualChecked)
                {
                    return;
                }
                
                ConnectManagers.Instance.CheckUpdate(OnFoundNewVersion, Upgrade_dlg.GetAppVersion());
            };
            mUpdateTimer.Start();
        }

        #endregion


        #region 打开用户手册页面
        /// <summary>
        /// Uses the same language rule as UISwitch to choose which address the QR page shows.
        /// </summary>
        private void Run_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            string strurl = ConfigManager.Instance.GetEnUrl();
            if ((int)ConfigManager.em_LanguageSetting.zh_CN == ConfigManager.Instance.GetLanguageFlag())
            {
                strurl = ConfigManager.Instance.GetZhUrl();
            }
            // The QR page is filled in before it is centred and shown.
            PublicDefines.Instance.m_qrcodepage.SetQRCode(strurl);

            //打开二维码
            double ScreenWidth = SystemParameters.WorkArea.Width;
            double ScreenHeight = SystemParameters.WorkArea.Height;

            double thiswidth = PublicDefines.Instance.m_qrcodepage.ActualWidth;

            double thisheight = PublicDefines.Instance.m_qrcodepage.ActualHeight;
            PublicDefines.Instance.m_qrcodepage.Left = (ScreenWidth - thiswidth) / 2;
            PublicDefines.Instance.m_qrcodepage.Top = (ScreenHeight - thisheight) / 2;
            PublicDefines.Instance.m_qrcodepage.Show();
        }

        #endregion
        /// <summary>
        /// Runs once a minute. If neither hot data nor file sharing has been active for 10 minutes,
        /// the user is prompted once and the timer stops. Any active transfer resets nothing here,
        /// it only skips the check.
        /// </summary>
        private void PeriodDetectLive(object state)
        {
            //存在数据传输则直接返回
            if ((ConnectManagers.HotSpotOpened && ConnectManagers.HotSpotInternet) || FileShareManager.FileTransfering)
            {
                Logger.Instance.Info("PeriodDetectLive", "HotSpot: " + ConnectManagers.HotSpotOpened.ToString() + " FileTransing: " + FileShareManager.FileTransfering.ToString());
                return;
            }

            DateTime now = DateTime.Now;

            // Both spans are measured from static last-operation times. For example, hot data idle
            // for 12 minutes and file share idle for 9 minutes gives no prompt, because both spans
            // must reach 10.
            TimeSpan hotDataSpan = now - ConnectManagers.OperationTime;
            TimeSpan fileShareSpan = now - FileShareManager.OperationTime;

            Logger.Instance.Info("PeriodDetectLive", "Connect TimeSpan: " + hotDataSpan.TotalMinutes + " FileShare TimeSpan: " + fileShareSpan.TotalMinutes);

            if (hotDataSpan.TotalMinutes >= 10 && fileShareSpan.TotalMinutes >= 10)//无任何数据传输10分钟，提示关闭射频
            {
                // The timer is disposed before the toast is queued, so the prompt appears once.
                // The next successful connection restarts the check.
                StopDetectLive();
                // This runs on a System.Threading.Timer pool thread, so the toast is queued to the
                // UI thread.
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                {
                    string subTitle = Application.Current.TryFindResource("hotspot_no_internet_title_toast") as string;
                    string title = Application.Current.TryFindResource("hotspot_no_internet_body_toast") as string;

                    ToastNotifyManager.Instance.ToastNotifyUser("", title, null, subTitle, @"..\Resources\SL_ICON.png");
                }));

            }
        }

        public void AutoDetectLive()
        {
            if (mLiveDetectTimer == null)
            {
                // The first check runs 60 s after the connection and repeats every 60 s. A second
                // call while the timer exists does nothing.
                mLiveDetectTimer = new System.Threading.Timer(PeriodDetectLive, null, 60000, 60000);
            }
        }


        public void StopDetectLive()
        {
            try
            {
                if(mLiveDetectTimer!=null)
                {
                    mLiveDetectTimer.Dispose();
                }
                
            }
            catch(Exception exp)
            {
                Logger.Instance.Info("StopDetectLive", exp.Message);
            }

            // Setting the field to null lets AutoDetectLive create a new timer after the next
            // successful connection.
            mLiveDetectTimer = null;
        }
        private void Window_StateChanged(object sender, EventArgs e)
        {

            if (WindowState == System.Windows.WindowState.Minimized)
            {
                // Minimizing hides the content through its opacity, so that a restore can fade it
                // in.
                wd_main.Opacity = 0;
            }
            else
            {
                // Fades in over 0.5 s, staying transparent for the first 0.3 s. Restores from a
                // sub-window skip the fade.
                if (!IsOpenFromSubWindow)
                {
                    //标记动画已经播放过
                    hasExcecuteDisplayAnimation = true;

                    wd_main.Opacity = 0;
                    Storyboard storyboard = new Storyboard();

                    //创建动画
                    DoubleAnimationUsingKeyFrames animationb1 = new DoubleAnimationUsingKeyFrames();
                    // Key frames: opacity 0 at 0 s, still 0 at 0.3 s, then a linear rise to 1 at
                    // 0.5 s.
                    LinearDoubleKeyFrame linearStart = new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0)));
                    LinearDoubleKeyFrame linearMiddle = new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.3)));
                    LinearDoubleKeyFrame linearEnd = new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.5)));

                    animationb1.KeyFrames.Add(linearStart);
                    animationb1.KeyFrames.Add(linearMiddle);
                    animationb1.KeyFrames.Add(linearEnd);

                    storyboard.Children.Add(animationb1);

                    Storyboard.SetTarget(animationb1, wd_main); //为动画定义显示对象
                    Storyboard.SetTargetProperty(animationb1, new PropertyPath("Opacity")); //指定动画改变对象的属性为 Opacity


                    // With FillBehavior.Stop the animated opacity is dropped at the end. The
                    // Completed handler sets opacity to 1 so that the window does not snap back to
                    // 0.
                    storyboard.FillBehavior = FillBehavior.Stop;
                    storyboard.Completed += Storyboard_imgs_Completed;
                    storyboard.Begin();
                }
                else
                {
                    // A restore from a sub-window sets full opacity at once and clears
                    // IsOpenFromSubWindow, so only that one restore skips the fade.
                    wd_main.Opacity = 1;
                    IsOpenFromSubWindow = false;
                }

                CheckDynamicResource();
                this.Activate();
            }
        }

        private void Storyboard_imgs_Completed(object sender, EventArgs e)
        {
            // Sets the final opacity, shows the window in case it was hidden, and ends the fade
            // mark.
            wd_main.Opacity = 1;
            Show();
            hasExcecuteDisplayAnimation = false;
        }

        public void BackToNormal()
        {
            // Puts the window back in the taskbar and fades the content in with the same key
            // frames as Window_StateChanged.
            this.WindowState = System.Windows.WindowState.Normal;

            wd_main.Opacity = 0;
            this.ShowInTaskbar = true;

            wd_main.Opacity = 0;

            // Brings a window titled "ProcessPage", if one exists, to the front together with this
            // one.
            IntPtr handle = FindWindow(null, "ProcessPage");
            // nCmdShow 1 is SW_SHOWNORMAL.
            ShowWindowAsync(handle, 1);
            SetForegroundWindow(handle);

            wd_main.Opacity = 0;
            Storyboard storyboard = new Storyboard();

            //创建动画
            DoubleAnimationUsingKeyFrames animationb1 = new DoubleAnimationUsingKeyFrames();
            LinearDoubleKeyFrame linearStart = new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0)));
            LinearDoubleKeyFrame linearMiddle = new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.3)));
            LinearDoubleKeyFrame linearEnd = new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.5)));

            animationb1.KeyFrames.Add(linearStart);
            animationb1.KeyFrames.Add(linearMiddle);
            animationb1.KeyFrames.Add(linearEnd);

            storyboard.Children.Add(animationb1);

            Storyboard.SetTarget(animationb1, wd_main); //为动画定义显示对象
            Storyboard.SetTargetProperty(animationb1, new PropertyPath("Opacity")); //指定动画改变对象的属性为 Opacity


            storyboard.FillBehavior = FillBehavior.Stop;
            storyboard.Completed += Storyboard_imgs_Completed;
            storyboard.Begin();
            this.Activate();
        }

        public void DropEnterEffect()
        {
        }

        public void DropLeaveLeaveEffect()
        {
        }

        public void DropOnEffect(System.Windows.Point point)
        {
            // dragtipstr takes the connected device name as {0}.
            string content = string.Format(dragtipstr, ConnectManagers.Instance.GetCurConnectedDevname());
            System.Drawing.PointF scale = WebBrowserZoomInvoker.GetCurrentDIPScale();
            ftw_drag.SetTitle(content);
            // The point is in device pixels, while window coordinates are in device-independent
            // units, so the value is divided by the DIP scale. For example, X = 300 at 150% scale
            // gives (300 + 15) / 1.5 = 210.
            ftw_drag.Left = (point.X + 15) / scale.X;
            ftw_drag.Top = (point.Y + 3) / scale.Y;
            ftw_drag.Show();
            // A 2-unit border marks the window as a drop target. DropLeaveEffect sets it back to 0
            // and hides the tip.
            bd_main.BorderThickness = new Thickness(2);
        }

        public void DropLeaveEffect()
        {
            bd_main.BorderThickness = new Thickness(0);
            ftw_drag.Hide();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // true tells CloseThisMainWindow not to call Close again.
            CloseThisMainWindow(true);
        }

        private void scrll_detail_TouchEnter(object sender, TouchEventArgs e)
        {
            // The touch start point is kept for the swipe-direction test when the touch leaves.
            m_startpoint = e.GetTouchPoint(scrll_detail).Position;
        }

        private void scrll_detail_TouchLeave(object sender, TouchEventArgs e)
        {
            System.Windows.Point p = e.GetTouchPoint(scrll_detail).Position;
            // A downward swipe scrolls to the top and an upward swipe scrolls to the end. Zero
            // movement leaves the scroll position unchanged.
            if (p.Y - m_startpoint.Y > 0)
            {
                scrll_detail.ScrollToTop();
            }
            else if (p.Y - m_startpoint.Y < 0)
            {
                scrll_detail.ScrollToEnd();
            }
        }

        private void ug_img_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Dismisses the first-launch overlay, records it as seen and opens the options menu.
            // bd_ifk_MouseLeftButtonUp does the same without opening the menu.
            grd_first_guid.Visibility = Visibility.Collapsed;
            ConfigManager.Instance.SetFirstLanchUGFlag(1);
            menu.IsOpen = true;
        }

        private void bd_ifk_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            grd_first_guid.Visibility = Visibility.Collapsed;
            ConfigManager.Instance.SetFirstLanchUGFlag(1);
        }

        private void SystemEvents_PowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            // Power events are only logged. Resume and suspend get fixed messages, and every other
            // mode logs its name.
            switch (e.Mode)
            {
                case Microsoft.Win32.PowerModes.Resume:
                    {
                        Logger.Instance.Info("MainWindow:SystemEvents_PowerModeChanged", "system resume");
                    }
                    break;

                case Microsoft.Win32.PowerModes.Suspend:
                    {
                        Logger.Instance.Info("MainWindow:SystemEvents_PowerModeChanged", "system suspend");
                    }
                    break;

                case Microsoft.Win32.PowerModes.StatusChange:
                default:
                    Logger.Instance.Info("MainWindow:SystemEvents_PowerModeChanged", e.Mode.ToString());
                    break;
            }
        }

        private void SystemEvents_SessionSwitch(object sender, Microsoft.Win32.SessionSwitchEventArgs e)
        {
            // Session changes are only logged, with their reason.
            switch (e.Reason)
            {
                case Microsoft.Win32.SessionSwitchReason.SessionLock:
                    Logger.Instance.Info("MainWindow:SystemEvents_SessionSwitch", e.Reason.ToString());
                    break;
                case Microsoft.Win32.SessionSwitchReason.SessionUnlock:
                    Logger.Instance.Info("MainWindow:SystemEvents_SessionSwitch", e.Reason.ToString());
                    break;
                default:
                    Logger.Instance.Info("MainWindow:SystemEvents_SessionSwitch", e.Reason.ToString());
                    break;
            }
        }

        private void Window_MouseMove(object sender, MouseEventArgs e)
        {
            //cover to deafult;
            FileShareSucceed_page.Current.TabOn(-1);

            // While the title bar is being touched, the edge checks are skipped.
            if (m_touchflag)
            {
            }
            else
            {
                // GetWorkingArea takes pixels, so the work area is divided by the DIP scale to
                // compare it with Left and Top.
                System.Drawing.Rectangle rect = new System.Drawing.Rectangle((int)this.Left, (int)this.Top, (int)this.Width, (int)this.Height);
                rect = System.Windows.Forms.Screen.GetWorkingArea(rect);
                System.Drawing.PointF scale = WebBrowserZoomInvoker.GetCurrentDIPScale();
                double ScreenWidth = rect.Width / scale.X;
                double ScreenHeight = rect.Height / scale.Y;

                // 394 x 693 is the window size used in the edge tests. For example, a 1920-pixel
                // work area at 125% scale is 1536 units wide, so a Left of 1142 or more sets
                // m_moveflag.
                double thiswidth = 394;
                double thisheight = 693;


                if (Left >= ScreenWidth - thiswidth)
                {
                    m_moveflag = true;
                }
                else if (Left <= -10)
                {
                    m_moveflag = true;
                }

                if (Top >= ScreenHeight - thisheight)
                {
                    m_moveflag = true;
                    return;
                }
                else if (Top <= -10)
                {
                    m_moveflag = true;
                }
            }
        }

        private void step1click(object sender, MouseButtonEventArgs e)
        {
            // Hides the QR guide and records its flag, so UI_Searching does not show it again.
            grd_step1_guid.Visibility = Visibility.Collapsed;
            ConfigManager.Instance.SetQRCodeUGFlag(1);
        }

        private void step2click(object sender, MouseButtonEventArgs e)
        {
            // Hides the split-file guide and records its flag, so SplitGuid does not show it
            // again.
            grd_step2_guid.Visibility = Visibility.Collapsed;
            ConfigManager.Instance.SetSplitFileUGFlag(1);

        }

        private void step3click(object sender, MouseButtonEventArgs e)
        {
            // Hides the hotpot guide and records its flag. The same flag also stops the surf tip
            // in CircleButtonUISwitch.
            grd_step3_guid.Visibility = Visibility.Collapsed;
            ConfigManager.Instance.SetHotpotUGFlag(1);

        }

        public void SetTouch(bool iflag)
        {
            // Lets other code mark a touch in progress, which suspends the edge checks in
            // Window_MouseMove.
            m_touchflag = iflag;
        }

        private void tb_title_TouchDown(object sender, TouchEventArgs e)
        {
            // A touch on the title bar suspends the mouse edge checks until a touch-up or a touch
            // leave.
            m_touchflag = true;
        }

        private void tb_title_TouchUp(object sender, TouchEventArgs e)
        {
            m_touchflag = false;

            double ScreenWidth = SystemParameters.WorkArea.Width;
            double ScreenHeight = SystemParameters.WorkArea.Height;

            double thiswidth = 394;

            double thisheight = 693;
            // After a touch drag the window is clamped so that it never goes more than 10 units
            // past the top or left edge, and its 394 x 693 area stays inside the work area.
            if (Left <= -10)
            {
                m_moveflag = true;
                Left = -10;
            }

            if (Top <= -10)
            {
                m_moveflag = true;
                Top = -10;
            }

            if (Left >= ScreenWidth - thiswidth)
            {
                m_moveflag = true;
                // Example: with a 1366-unit wide work area, a Left of 1000 is clamped to 1366 -
                // 394 = 972.
                Left = ScreenWidth - thiswidth;
            }

            if (Top >= ScreenHeight - thisheight)
            {
                m_moveflag = true;
                Top = ScreenHeight - thisheight;
            }
        }

        private void tb_title_TouchLeave(object sender, TouchEventArgs e)
        {
            // The same clamp runs when the touch leaves the title bar, so a drag that ends outside
            // it still keeps the window on screen.
            m_touchflag = false;
            Logger.Instance.Error("TOUCH***** leacve ctrl", "touch false");
            double ScreenWidth = SystemParameters.WorkArea.Width;
            double ScreenHeight = SystemParameters.WorkArea.Height;

            double thiswidth = 394;

            double thisheight = 693;
            if (Left <= -10)
            {
                m_moveflag = true;
                Left = -10;
            }

            if (Top <= -10)
            {
                m_moveflag = true;
                Top = -10;
            }

            if (Left >= ScreenWidth - thiswidth)
            {
                m_moveflag = true;
                Left = ScreenWidth - thiswidth;
            }

            if (Top >= ScreenHeight - thisheight)
            {
                m_moveflag = true;
                Top = ScreenHeight - thisheight;
            }
        }

        private void Window_MouseLeave(object sender, MouseEventArgs e)
        {
            // When the mouse leaves the window, the touch flag is cleared and the same edge clamp
            // is applied.
            m_touchflag = false;
            Logger.Instance.Error("TOUCH***** mouseleave", "touch false");
            double ScreenWidth = SystemParameters.WorkArea.Width;
            double ScreenHeight = SystemParameters.WorkArea.Height;

            double thiswidth = 394;

            double thisheight = 693;
            if (Left <= -10)
            {
                m_moveflag = true;
                Left = -10;
            }

            if (Top <= -10)
            {
                m_moveflag = true;
                Top = -10;
            }

            if (Left >= ScreenWidth - thiswidth)
            {
                m_moveflag = true;
                Left = ScreenWidth - thiswidth;
            }

            if (Top >= ScreenHeight - thisheight)
            {
                m_moveflag = true;
                Top = ScreenHeight - thisheight;
            }
        }

        private void Window_TouchLeave(object sender, TouchEventArgs e)
        {
            // A touch leaving the window clears the flag and clamps the position in the same way.
            m_touchflag = false;
            Logger.Instance.Error("TOUCH***** leave window", "touch false");
            double ScreenWidth = SystemParameters.WorkArea.Width;
            double ScreenHeight = SystemParameters.WorkArea.Height;

            double thiswidth = 394;

            double thisheight = 693;
            if (Left <= -10)
            {
                m_moveflag = true;
                Left = -10;
            }

            if (Top <= -10)
            {
                m_moveflag = true;
                Top = -10;
            }

            if (Left >= ScreenWidth - thiswidth)
            {
                m_moveflag = true;
                Left = ScreenWidth - thiswidth;
            }

            if (Top >= ScreenHeight - thisheight)
            {
                m_moveflag = true;
                Top = ScreenHeight - thisheight;
            }

        }

        private void Window_TouchUp(object sender, TouchEventArgs e)
        {
            // A touch released anywhere on the window clamps the position the same way as a
            // release on the title bar.
            m_touchflag = false;

            double ScreenWidth = SystemParameters.WorkArea.Width;
            double ScreenHeight = SystemParameters.WorkArea.Height;

            double thiswidth = 394;

            double thisheight = 693;
            if (Left <= -10)
            {
                m_moveflag = true;
                Left = -10;
            }

            if (Top <= -10)
            {
                m_moveflag = true;
                Top = -10;
            }

            if (Left >= ScreenWidth - thiswidth)
            {
                m_moveflag = true;
                Left = ScreenWidth - thiswidth;
            }

            if (Top >= ScreenHeight - thisheight)
            {
                m_moveflag = true;
                Top = ScreenHeight - thisheight;
            }
        }

        private void grd_step3_guid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
        }

        private void tb_surfinternet_click(object sender, MouseButtonEventArgs e)
        {
            // Opens the help window on its surf-internet section, centred in the work area.
            double ScreenWidth = SystemParameters.WorkArea.Width;
            double ScreenHeight = SystemParameters.WorkArea.Height;

            double thiswidth = PublicDefines.Instance.m_helppage.ActualWidth;

            double thisheight = PublicDefines.Instance.m_helppage.ActualHeight;
            PublicDefines.Instance.m_helppage.Left = (ScreenWidth - thiswidth) / 2;
            PublicDefines.Instance.m_helppage.Top = (ScreenHeight - thisheight) / 2;
            PublicDefines.Instance.m_helppage.SwitchToSurfInternet();
            PublicDefines.Instance.m_helppage.Show();
        }

        private void bd_eye_click(object sender, MouseButtonEventArgs e)
        {
            // The current image path decides the toggle. The real password is fetched only when
            // the user reveals it, and hiding it restores the mask.
            if (img_eye.Source.ToString().Contains("ic_eye_unchecked.png"))
            {
                img_eye.Source = new BitmapImage(new Uri(@"Resources/ic_eye_checked.png", UriKind.RelativeOrAbsolute));

                //显示当前wifi密码
                tb_ConnectedWifiPasswd.Text = ConnectManagers.Instance.GetCurConnectedWifiPwd();
            }
            else
            {
                img_eye.Source = new BitmapImage(new Uri(@"Resources/ic_eye_unchecked.png", UriKind.RelativeOrAbsolute));

                tb_ConnectedWifiPasswd.Text = "********";
            }
        }

        private void step3konwmoreclick(object sender, MouseButtonEventArgs e)
        {
            // Same as tb_surfinternet_click, reached from the step-three guide.
            double ScreenWidth = SystemParameters.WorkArea.Width;
            double ScreenHeight = SystemParameters.WorkArea.Height;

            double thiswidth = PublicDefines.Instance.m_helppage.ActualWidth;

            double thisheight = PublicDefines.Instance.m_helppage.ActualHeight;
            PublicDefines.Instance.m_helppage.Left = (ScreenWidth - thiswidth) / 2;
            PublicDefines.Instance.m_helppage.Top = (ScreenHeight - thisheight) / 2;
            PublicDefines.Instance.m_helppage.SwitchToSurfInternet();
            PublicDefines.Instance.m_helppage.Show();
        }


        //首次启动主机连接界面
        public void FirstLaunchHotPotGuid()
        {
            // Shown only while the hotpot guide flag is 0; step3click and HideSurfInternetTips
            // record 1.
            if (ConfigManager.Instance.GetHotpotUGFlag() == 0)
            {
                this.grd_step3_guid.Visibility = Visibility.Visible;
            }
        }

        private void bd_01_img_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Collapsing the panel moves the title border down by one unit, so that its bottom
            // edge stays visible.
            if (Visibility.Visible == this.bd_01_content.Visibility)
            {
                this.bd_01_content.Visibility = Visibility.Collapsed;
                bd_01_img.Source = new BitmapImage(new Uri(@"Resources/sl_failed_down.png", UriKind.RelativeOrAbsolute));
                this.bd_maintitle.Margin = new Thickness(-1, 0, -1, -1);
            }
            else
            {
                this.bd_01_content.Visibility = Visibility.Visible;
                bd_01_img.Source = new BitmapImage(new Uri(@"Resources/sl_failed_up.png", UriKind.RelativeOrAbsolute));
                this.bd_maintitle.Margin = new Thickness(-1, 0, -1, 0);
            }
        }

        private void bd_02_img_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The second section toggles the same way, without moving the title border.
            if (Visibility.Visible == this.bd_02_content.Visibility)
            {
                this.bd_02_content.Visibility = Visibility.Collapsed;
                bd_02_img.Source = new BitmapImage(new Uri(@"Resources/sl_failed_down.png", UriKind.RelativeOrAbsolute));
            }
            else
            {
                this.bd_02_content.Visibility = Visibility.Visible;
                bd_02_img.Source = new BitmapImage(new Uri(@"Resources/sl_failed_up.png", UriKind.RelativeOrAbsolute));
            }

        }

        public void FailedReason_ConnectedFailed_Default()
        {
            // Connect-failed layout: the first section is expanded and the second collapsed, the
            // failed group is shown and the disconnected group hidden.
            this.bd_01_content.Visibility = Visibility.Visible;
            bd_01_img.Source = new BitmapImage(new Uri(@"Resources/sl_failed_up.png", UriKind.RelativeOrAbsolute));
            this.bd_02_content.Visibility = Visibility.Collapsed;
            bd_02_img.Source = new BitmapImage(new Uri(@"Resources/sl_failed_down.png", UriKind.RelativeOrAbsolute));
            this.grd_connectfailed.Visibility = Visibility.Visible;
            this.grd_connected_failed.Visibility = Visibility.Visible;
            this.grd_connected_disconnected.Visibility = Visibility.Collapsed;
        }

        //断开连接
        public void FailedReason_Disconected_Default()
        {
            // Disconnected layout, the reverse of FailedReason_ConnectedFailed_Default.
            this.bd_01_content.Visibility = Visibility.Collapsed;
            bd_01_img.Source = new BitmapImage(new Uri(@"Resources/sl_failed_down.png", UriKind.RelativeOrAbsolute));
            this.bd_02_content.Visibility = Visibility.Visible;
            bd_02_img.Source = new BitmapImage(new Uri(@"Resources/sl_failed_up.png", UriKind.RelativeOrAbsolute));
            this.grd_connectfailed.Visibility = Visibility.Visible;
            this.grd_connected_failed.Visibility = Visibility.Collapsed;
            this.grd_connected_disconnected.Visibility = Visibility.Visible;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
            // The hook lets WndProc see the WM_COPYDATA messages sent to this window.
            source.AddHook(new HwndSourceHook(WndProc));

            // The QR row height is the space left in the scroll area minus 36, and it is set to
            // 170 once that exceeds 165.
            double col420height = scrll_detail.ActualHeight - 36;
            // Examples: an ActualHeight of 180 gives 144, while 250 gives 214, which is above 165
            // and becomes 170.
            if (col420height > 165)
            {
                col420height = 170;
            }
            this.row_qrcode.Height = new GridLength(col420height);
        }

        /// <summary>
        /// WM_COPYDATA (0x004A) carries a pointer to a CopyDataStruct in lParam.
        /// </summary>
        const int WM_COPYDATA = 0x004A;
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // A second start of the application sends the text "moreprocess" through WM_COPYDATA,
            // and this instance then shows itself again.
            if (msg == WM_COPYDATA)
            {
                // The struct is read from lParam, and its lpData text is compared with
                // "moreprocess".
                ProcessMessageHelper.CopyDataStruct mystr = (ProcessMessageHelper.CopyDataStruct)System.Runtime.InteropServices.Marshal.PtrToStructure(lParam, typeof(ProcessMessageHelper.CopyDataStruct));
                string ss = mystr.lpData;
                //正常启动进程，检查是否已有实例，如有，发消息给已启动进程，报告在启动状态下再次被启动：
                if (ss.Equals("moreprocess"))
                {
                    this.ShowInTaskbar = true;
                    this.WindowState = System.Windows.WindowState.Normal;
                    this.Show();
                }
            }

            // Returns hwnd rather than IntPtr.Zero, and handled is never set, so WPF still
            // processes every message.
            return hwnd;
        }

        public void SetTabflag(bool flag)
        {
            m_tabflag = flag;
        }

        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            // Tab switches the file share tabs only after UI_Connected has set m_tabflag.
            if (m_tabflag)
            {
                if (e.Key == Key.Tab)
                {
                    FileShareSucceed_page.Current.TabSwitch();
                }
            }
            // Escape and Backspace act only while the file browser is visible: Escape returns to
            // the root and Backspace goes up one level.
            if (e.Key == Key.Escape)
            {
                if (Visibility.Visible == FSF_page.Visibility)
                {
                    FSF_page.BacktoRoot();
                }
            }
            else if (e.Key == Key.Back)
            {
                if (Visibility.Visible == FSF_page.Visibility)
                {
                    FSF_page.BacktoUpLevel();
                }
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {

        }

        //打开蓝牙设备
        private void run_cancel_bluetooth(object sender, MouseButtonEventArgs e)
        {
            Task.Run(() =>
            {
                try
                {
                    // Opens the Bluetooth settings panel on a pool thread, so that the UI does not
                    // wait for the process to start.
                    Process.Start("control", @"bthprops.cpl");
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("MainWindow:run_cancel_bluetooth", ex.Message);
                }
            });
        }


        //视图激活后操作
        private void Window_Activated(object sender, EventArgs e)
        {
            // Activating a minimized window restores it, and the restore goes through
            // Window_StateChanged.
            if (this.WindowState == System.Windows.WindowState.Minimized)
            {
                this.WindowState = System.Windows.WindowState.Normal;
            }

            // A window titled "ProcessPage" is raised together with this one on every activation.
            IntPtr handle = FindWindow(null, "ProcessPage");
            ShowWindowAsync(handle, 1);
            SetForegroundWindow(handle);

            // If no fade is running, the content is made fully opaque at once.
            if (!hasExcecuteDisplayAnimation)
            {
                wd_main.Opacity = 1;
            }
        }

        //文件拖入
        private void step4click(object sender, MouseButtonEventArgs e)
        {
            // Hides the drag guide and records its flag, so UI_Connected does not show it again.
            grd_step4_guid.Visibility = Visibility.Collapsed;
            ConfigManager.Instance.SetFirstLanchMainDragUGFlag(1);
        }

        private void mi_test_Click(object sender, RoutedEventArgs e)
        {

        }

        private void menu_Loaded(object sender, RoutedEventArgs e)
        {
            double temp = 0;
            // The height is fixed at 140; only the width follows the labels.
            double menuheigth = 140;

            string settingDesc = Application.Current.TryFindResource("opt_settingdesc") as string;

            string helpDesc = Application.Current.TryFindResource("opt_helpdesc") as string;

            string disconnectDesc = Application.Current.TryFindResource("opt_disconnectdesc") as string;


            // The menu width follows the widest of its three labels measured at 15 points, plus 60
            // for padding and icon space, so translated labels are not cut off.
            FormattedText settingText = new FormattedText(settingDesc, System.Globalization.CultureInfo.InvariantCulture, System.Windows.FlowDirection.LeftToRight, new Typeface("Arial,Microsoft YaHei"), 15, Brushes.Black);

            double settingWidth = settingText.WidthIncludingTrailingWhitespace;

            FormattedText helpText = new FormattedText(helpDesc, System.Globalization.CultureInfo.InvariantCulture, System.Windows.FlowDirection.LeftToRight, new Typeface("Arial,Microsoft YaHei"), 15, Brushes.Black);

            double helpWidth = helpText.WidthIncludingTrailingWhitespace;

            FormattedText disconnectText = new FormattedText(disconnectDesc, System.Globalization.CultureInfo.InvariantCulture, System.Windows.FlowDirection.LeftToRight, new Typeface("Arial,Microsoft YaHei"), 15, Brushes.Black);

            double disconnectWidth = disconnectText.WidthIncludingTrailingWhitespace;

            if (settingWidth > helpWidth)
            {
                temp = settingWidth;
            }
            else
            {
                temp = helpWidth;
            }

            if (temp < disconnectWidth)
            {
                temp = disconnectWidth;
            }

            // Example: label widths of 80, 95 and 110 give a menu 170 wide.
            this.menu.Width = temp + 60;
            this.menu.Height = menuheigth;
        }

        /// <summary>
        /// Frees the HBITMAP that GetHbitmap created in createQRCode.
        /// </summary>
        [DllImport("gdi32", EntryPoint = "DeleteObject")]
        private static extern int DeleteObject(IntPtr o);

        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "ShowWindowAsync")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        [DllImport("User32.dll", EntryPoint = "FindWindow")]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// mypt matches the Win32 POINT layout of two ints, X then Y.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        public static extern bool GetCursorPos(out mypt pt);
        public struct mypt
        {
            public int X;

            public int Y;

            public mypt(int x, int y)
            {
                X = x;
                Y = y;
            }
        }

        #region 流量显示
        private void grid_flow_MouseEnter(object sender, MouseEventArgs e)
        {
            // The full usage text appears only while the pointer is over the flow area.
            lbFlow.Visibility = Visibility.Visible;
        }

        private void grid_flow_MouseLeave(object sender, MouseEventArgs e)
        {
            lbFlow.Visibility = Visibility.Collapsed;
        }
        #endregion

        /// <summary>
        /// em_circlebtnstate holds the saved on/off state of the round button, and em_cirrclebtn
        /// selects the image shown in that state. Both are compared with m_circlebtnstatu as plain
        /// ints.
        /// </summary>
        public enum em_circlebtnstate
        {
            em_close = 0,
            em_open = 1
        }

        public enum em_cirrclebtn
        {
            /// <summary>
            /// The cases of CircleButtonUISwitch: the open codes use the large ball and the close
            /// codes the small one.
            /// </summary>
            em_open_normal = 0,
            em_open_click = 1,
            em_open_on = 2,
            em_close_normal = 3,
            em_close_click = 4,
            em_close_on = 5
        }

        public enum em_connectedstate
        {
            /// <summary>
            /// Values stored in m_connectedstatu.
            /// </summary>
            em_disconnected = 0,
            em_connected = 1
        }


        private bool bRetry = false;

        /// <summary>
        /// Set to true by the edge checks whenever the window is at or past a work-area edge.
        /// </summary>
        private bool m_moveflag = false;
        /// <summary>
        /// Start point of the last touch on the detail scroll area, in that control's coordinates.
        /// </summary>
        public Point m_startpoint = new Point(0, 0);

        /// <summary>
        /// True while the title bar is touched; Window_MouseMove skips its edge checks while it is
        /// set.
        /// </summary>
        private bool m_touchflag = false;

        /// <summary>
        /// Set by UI_Connected and SetTabflag; turns on the Tab key in Window_KeyUp.
        /// </summary>
        private bool m_tabflag = false;

        //页面
        public enum em_pages
        {
            /// <summary>
            /// Page codes passed to UISwitch as ints; em_devices_auto_conn shares UI_Devices with
            /// em_devices.
            /// </summary>
            em_searching = 0,
            em_searchfailed = 1,
            em_devices = 2,
            em_connectfailed = 3,
            em_connected = 4,
            em_filebrowse = 5,
            em_devices_auto_conn = 6
        }


        private enum em_devices
        {
            /// <summary>
            /// Device-page states passed as boxed int parms with em_devices; the values run from 0
            /// to 4.
            /// </summary>
            re_connect = 0,
            bt_disabled,
            wifi_disabled,
            remote_rejected,
            disabled
        }

        public enum em_fileshare
        {
            /// <summary>
            /// em_none and unknown codes make FileShareSwitch only refresh the success page.
            /// </summary>
            em_none = 0,
            em_success = 1,
            em_failed,
            em_clean,
            em_disabled,
            em_success_encrypt,
            em_not_in_wlan
        }

        private enum em_faild_reason
        {
            /// <summary>
            /// connect_fail is 0; UI_Connectfailed handles it the same way as a missing reason.
            /// </summary>
            connect_fail = 0,
            network_fail
        }

        // 控制当前窗口是否已经执行了弹出操作
        private bool hasExcecuteDisplayAnimation;

    }

}
