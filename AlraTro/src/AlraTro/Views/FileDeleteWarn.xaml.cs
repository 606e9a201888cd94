using Microsoft.Win32;
using SylaNia.DataLayer;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Threading;

namespace AlraTro.Views
{
    /// <summary>
    /// FileDeleteWarn.xaml 的交互逻辑
    /// </summary>
    public partial class FileDeleteWarn : WindowBase
    {

        public FileDeleteWarn()
        {
            InitializeComponent();
            this.Loaded += FileDeleteWarn_Loaded;
        }

        /// <summary>
        /// initial check status as configuration
        /// </summary>
        private void FileDeleteWarn_Loaded(object sender, RoutedEventArgs e)
        {
            // Any stored value other than 1 counts as unchecked. Setting IsChecked to true raises
            // cb_nomore_Checked, which writes 1 back.
            if (1 == ConfigManager.Instance.GetDeleteFileCheck())
            {
                cb_nomore.IsChecked = true;
            }
            else
            {
                cb_nomore.IsChecked = false;
            }
        }

        private void cb_nomore_Checked(object sender, RoutedEventArgs e)
        {
            ConfigManager.Instance.SetDeleteFileCheck(1);
        }

        private void cb_nomore_Unchecked(object sender, RoutedEventArgs e)
        {
            ConfigManager.Instance.SetDeleteFileCheck(0);
        }

        /// <summary>
        /// cancle button accept to close dialog window
        /// </summary>
        private void btn_cancle_Click(object sender, RoutedEventArgs e)
        {
            // Cancel always clears the "don't ask again" setting, even when the box is ticked.
            // Only the confirm path keeps a stored 1.
            ConfigManager.Instance.SetDeleteFileCheck(0);
            this.DialogResult = false;
            this.Close();
        }

        private void btn_disconnect_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            double extraHeight = 0;
            // Only one extra text block counts toward the height. If both are visible, tb_sanmelan
            // wins and tb_nothavelan is ignored.
            if (this.tb_sanmelan.Visibility == Visibility.Visible)
            {
                extraHeight = this.tb_sanmelan.ActualHeight;
            }
            else if (this.tb_nothavelan.Visibility == Visibility.Visible)
            {
                extraHeight = this.tb_nothavelan.ActualHeight;
            }

            // The height is rebuilt from fixed spacing plus the measured heights, and is applied
            // only when it exceeds the XAML height of 207, so the dialog grows but never shrinks.
            // For example, 68 + 40 + 32 + 20 + 20 + 24 + 30 = 234, which sets Height to 234.
            double totalHeight = 68 + this.tb_r1.ActualHeight + 32 + extraHeight + this.sp_r2.ActualHeight + 24 + this.btn_cancle.ActualHeight;
            if (totalHeight > 207)
            {
                this.Height = totalHeight;
            }
        }


    }

    /// <summary>
    /// FileShareFailed_page.xaml 的交互逻辑
    /// </summary>
    public partial class FileShareFailed_page : UserControl
    {
        private enum em_tab
        {
            em_splitfile = 0,
            em_allfile = 1,
        }

        private void TabSwitch(int iflag)
        {
            // Both tabs are reset first so that only one stays highlighted. A flag outside em_tab
            // leaves both tabs unselected.
            this.tb_splitfile.Foreground = new SolidColorBrush(Colors.Black);
            this.choosebkg_1.Fill = new SolidColorBrush(Colors.Transparent);
            this.tb_allfile.Foreground = new SolidColorBrush(Colors.Black);
            this.choosebkg_2.Fill = new SolidColorBrush(Colors.Transparent);
            switch (iflag)
            {
                case (int)em_tab.em_splitfile:
                    this.tb_splitfile.Foreground = new SolidColorBrush(Color.FromArgb(255, 24, 151, 225));
                    this.choosebkg_1.Fill = new SolidColorBrush(Color.FromArgb(255, 24, 151, 225));
                    break;
                case (int)em_tab.em_allfile:
                    this.tb_allfile.Foreground = new SolidColorBrush(Color.FromArgb(255, 24, 151, 225));
                    this.choosebkg_2.Fill = new SolidColorBrush(Color.FromArgb(255, 24, 151, 225));
                    break;
            }
        }

        /// <summary>
        /// The text and the underline raise this handler too, and the event also bubbles to the
        /// grid. One click can call TabSwitch more than once, which gives the same result.
        /// </summary>
        private void GRD_SPLITFILE_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            TabSwitch((int)em_tab.em_splitfile);
        }

        private void GRD_ALLFILE_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            TabSwitch((int)em_tab.em_allfile);
        }

        /// <summary>
        /// constructor 
        /// </summary>
        public FileShareFailed_page()
        {
            InitializeComponent();
            // The page always opens on the split-file tab.
            TabSwitch((int)em_tab.em_splitfile);
        }

        /// <summary>
        /// button click listen
        /// </summary>
        async private void btn_retry_Click(object sender, RoutedEventArgs e)
        {
            // Retry only broadcasts that the connection state is Connected. It does nothing else
            // here.
            NotifyCenter.Instance.NotifyMtpConnectionChanged(CoffeeShare.Common.ConnectionState.Connected);
        }

    }
}
