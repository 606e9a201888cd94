/*
 * Shows an upgrade prompt built from an UpgradeInfo, then downloads and launches the new
 * installer. The constructor stores the info and sets the static Showing flag, which the Unloaded
 * handler clears, so other code can tell whether a prompt is open. Clicking upgrade swaps the
 * buttons for a progress bar and passes two callbacks to ConnectManagers.Instance.DownloadNewVer.
 * Both callbacks update the window through the Dispatcher. When the download finishes, the dialog
 * either restores its buttons or closes and opens the downloaded file on a background task.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using SylaNia.DataLayer;
using CoffeeShare.Common;
using ContralChannelLibrary;

namespace AlraTro.Views
{
    /// <summary>
    /// Upgrade_dlg.xaml 的交互逻辑
    /// </summary>
    public partial class Upgrade_dlg : WindowBase
    {
        /// <summary>
        /// 升级内容
        /// </summary>
        private ContralChannelLibrary.UpgradeInfo mInfo = null;

        /// <summary>
        /// 是否有升级框在显示
        /// </summary>
        public static bool Showing { get; private set; }

        /// <summary>
        /// Looked up once, when the class is first used; Upgrade_dlg_Loaded formats it with the new
        /// version name as the only argument.
        /// </summary>
        private static string STR_UPDATE_INFO = Application.Current.TryFindResource("update_late_2") as string;

        /// <summary>
        /// 是否点击过手动检测更新
        /// </summary>
        public static bool ManualChecked { get; set; }
        /// <summary>
        /// TouchEnter records this position and TouchLeave compares against it to choose a scroll
        /// direction.
        /// </summary>
        public Point m_startpoint;
        public Upgrade_dlg(ContralChannelLibrary.UpgradeInfo info)
        {
            InitializeComponent();
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            mInfo = info;
            this.Loaded += Upgrade_dlg_Loaded;
            this.Unloaded += Upgrade_dlg_Unloaded;
            // Set in the constructor rather than on Loaded, so the flag is already true before the
            // window appears.
            Showing = true;
        }

        private void Upgrade_dlg_Unloaded(object sender, RoutedEventArgs e)
        {
            Showing = false;
        }

        private void Upgrade_dlg_Loaded(object sender, RoutedEventArgs e)
        {
            // Progress arrives as a percentage, so the bar runs from 0 to 100.
            Pgb_process.Maximum = 100;
            if (mInfo != null)
            {
                tb_body.Text = mInfo.Description;
                txtVersion.Text = mInfo.OldVersionName;
                txtNewVerInfo.Text = string.Format(STR_UPDATE_INFO, mInfo.VersionName);
            }
        }

        /// <summary>
        /// 拖动窗口
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void tb_title_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws when the left button is not pressed, and the exception is
                // swallowed so the click does no harm.
                this.DragMove();
            }
            catch (Exception)
            {
            }
        }

        private void btn_doupgrade_Click(object sender, RoutedEventArgs e)
        {
            // A failed download reverses these three steps in OnNewVerDownloadedCompleted.
            this.Height = 386;
            sp_buttons.Visibility = Visibility.Collapsed;
            Pgb_process.Visibility = Visibility.Visible;
            ConnectManagers.Instance.DownloadNewVer(this.OnNewVerDownloadedCompleted, OnProgressChanged);
        }
        public void OnProgressChanged(object sender, System.Net.DownloadProgressChangedEventArgs e)
        {
            // Progress events may arrive off the UI thread, so the value is set through the
            // Dispatcher. For example, 42 percent sets Value to 42.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => { Pgb_process.Value = e.ProgressPercentage; }));
        }
        private void btn_quit_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// 当安装文件下载完成
        /// </summary>
        /// <param name="info"></param>
        private void OnNewVerDownloadedCompleted(ContralChannelLibrary.UpgradeInfo info)
        {
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                // An unfinished download puts the prompt back so the user can retry or quit.
                if (info.DownloadCompleted == false)
                {
                    sp_buttons.Visibility = Visibility.Visible;
                    Pgb_process.Visibility = Visibility.Collapsed;
                    this.Height = 410;
                    return;
                }

                // The dialog closes before the file is opened. The open runs on a pool thread, and
                // any failure is only logged.
                this.Close();

                Task.Run(() =>
                {
                    try
                    {
                        FileShareManager.OpenFile(info.LocalPath);
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Error("UpdateDlg:OnNewVerDownloadedCompleted", ex.Message);
                    }
                });
            }));
        }

        /// <summary>
        /// 获取本程序的版本号
        /// </summary>
        /// <returns></returns>
        public static Version GetAppVersion()
        {
            try
            {
                // Reads the version of the assembly running this code and logs it on every call.
                // If this fails, null is returned, so callers must check for it.
                Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                Logger.Instance.Error("UpdateDlg:GetAppVersion", version.ToString());
                return version;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("UpgradeManager:GetCurrentVerson", ex.Message);
                return null;
            }
        }

        private void ScrollViewer_TouchEnter(object sender, TouchEventArgs e)
        {
            m_startpoint = e.GetTouchPoint(scroll_container).Position;
        }

        private void ScrollViewer_TouchLeave(object sender, TouchEventArgs e)
        {

            Point point = e.GetTouchPoint(scroll_container).Position;
            // A finger moving down jumps to the top, and one moving up jumps to the end. With no
            // vertical movement, the scroll position stays where it is.
            if (point.Y - m_startpoint.Y > 0)
            {
                scroll_container.ScrollToTop();
            }
            else if (point.Y - m_startpoint.Y < 0)
            {
                scroll_container.ScrollToEnd();
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Adds the measured heights of the title, info panel, scroll area and buttons to fixed
            // margins, so the window fits its laid-out content.
            this.Height = 68 + grd_title.ActualHeight + 24 + 24 + sp_info.ActualHeight + scroll_container.ActualHeight + 24 + 2 + sp_buttons.ActualHeight + 10;
        }
    }
}
