/*
 * A notification window with an icon, a title and two comment lines. It closes itself once the
 * 5-second timer elapses, and the countdown pauses while the pointer is over the grid. Clicking
 * the window opens opendirpath in Explorer at most once. Window_Loaded sizes the window from the
 * measured text heights and places it against the right and bottom of the work area. Because the
 * timer fires off the UI thread, closing is marshalled through the Dispatcher.
 */
using CoffeeShare.Common;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using SylaNia.DataLayer;

namespace AlraTro.Views
{
    /// <summary>
    /// ToastNotifyWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ToastNotifyWindow : WindowBase
    {
        public ToastNotifyWindow(string strtitle , string strcomment , string strcomment1, String strimgurl, String opendirpath)
        {
            InitializeComponent();

            Rect mr = SystemParameters.WorkArea;
            double width = mr.Width;
            double height = mr.Height;

            // RelativeOrAbsolute lets strimgurl be either a full URI or a relative path.
            img_icon.Source = new BitmapImage(new Uri(strimgurl, UriKind.RelativeOrAbsolute));
            tb_title.Text = strtitle;
            tb_comment.Text = strcomment;
            tb_comment1.Text = strcomment1;

            // Under the ar_sa language setting, a first comment containing either of the two
            // Arabic phrases below is laid out left-to-right but aligned right.
            if (ConfigManager.em_LanguageSetting.ar_sa == ConfigManager.Instance.CurrentLanguageSetting)
            {
                if (tb_comment.Text.IndexOf("عدد الملفات التي تم تصديرها إلى") != -1 ||  tb_comment.Text.IndexOf("عدد الملفات التي تم استيرادها إلى") != -1 )
                {
                    tb_comment.FlowDirection = FlowDirection.LeftToRight;
                    tb_comment.TextAlignment = TextAlignment.Right;
                }
            }

            // A null strcomment1 also takes this first branch, because null != "" is true. With a
            // second line, the title is hidden and both comment lines are shown. With an empty
            // second line, the title and first line are shown.
            if (strcomment1 != "")
            {
                this.tb_title.Visibility = Visibility.Collapsed; 
                this.tb_comment.Visibility = Visibility.Visible; 
                this.tb_comment1.Visibility = Visibility.Visible;
            }
            else
            {
                this.tb_title.Visibility = Visibility.Visible;
                this.tb_comment.Visibility = Visibility.Visible;
                this.tb_comment1.Visibility = Visibility.Collapsed;
            }

            // System.Timers.Timer raises Elapsed on a thread-pool thread, not the UI thread.
            // Tm_Elapsed stops it so that it fires only once.
            tm = new System.Timers.Timer();
            tm.Interval = 5000;//设置发生的时间间隔 单位毫秒
            tm.Elapsed += Tm_Elapsed;
            tm.Start();

            m_opendirpath = opendirpath;
            m_openflag    = false; 
        }

        /// <summary>
        /// Set once the folder has been opened, so that later clicks do nothing.
        /// </summary>
        public bool m_openflag;
        public string m_opendirpath = "";

        public System.Timers.Timer tm;

        private void Tm_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // The timer is stopped before closing. Close must run on the window's thread, so it is
            // queued through the Dispatcher.
            tm.Stop();
            this.Dispatcher.BeginInvoke(new Action(() => {
                this.Close();
            }));
        }

        private void img_close_MouseEnter(object sender, MouseEventArgs e)
        {
            img_close.Source = new BitmapImage(new Uri("..\\Resources\\toast_close_on.png", UriKind.RelativeOrAbsolute));
        }

        private void img_close_MouseLeave(object sender, MouseEventArgs e)
        {
            img_close.Source = new BitmapImage(new Uri("..\\Resources\\toast_close_normal.png", UriKind.RelativeOrAbsolute));
        }

        private void img_close_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            img_close.Source = new BitmapImage(new Uri("..\\Resources\\toast_close_click.png", UriKind.RelativeOrAbsolute));
        }

        /// <summary>
        /// The hover image is restored before the window closes.
        /// </summary>
        private void img_close_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            img_close.Source = new BitmapImage(new Uri("..\\Resources\\toast_close_on.png", UriKind.RelativeOrAbsolute));
            this.Close();
        }

        /// <summary>
        /// Stop followed by Start restarts the full 5000 ms interval, so leaving the grid gives a
        /// fresh 5 seconds.
        /// </summary>
        private void Grid_MouseEnter(object sender, MouseEventArgs e)
        {
            tm.Stop();
        }

        private void Grid_MouseLeave(object sender, MouseEventArgs e)
        {
            tm.Start();
        }

        /// <summary>
        /// Opens the folder only if the path is non-null, exists and has not been opened yet. The
        /// path is quoted so spaces survive. Any exception is logged and not rethrown.
        /// </summary>
        private void Window_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try {

                if (m_opendirpath != null && System.IO.Directory.Exists(m_opendirpath) && m_openflag == false) {
                    
                    System.Diagnostics.Process.Start("explorer.exe ", "\"" + m_opendirpath + "\"");
                    m_openflag = true;
                }
            }catch(Exception ex)
            {
                Logger.Instance.Error("ToastNotifyWindow:Window_MouseLeftButtonUp", ex.Message);
            }
        }

        private void Window_MouseEnter(object sender, MouseEventArgs e)
        {
            img_close.Visibility = Visibility.Visible;
        }

        private void Window_MouseLeave(object sender, MouseEventArgs e)
        {
            img_close.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The height is 56 plus the actual heights of the three text blocks, with a floor of 100.
        /// A collapsed block measures 0. For example, a title of 20 and a comment of 18 give 94,
        /// which is raised to 100.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            double width  = SystemParameters.WorkArea.Width;
            double height = SystemParameters.WorkArea.Height;
            this.Height = 56 + tb_title.ActualHeight + tb_comment.ActualHeight + tb_comment1.ActualHeight;
            if (this.Height < 100)
                this.Height = 100;
                
            // The left edge sits 370 units in from the work-area width, and the bottom edge is
            // flush with the work-area height.
            this.Left   = width - 370;
            this.Top    = height - this.Height;

        }
    }
}
