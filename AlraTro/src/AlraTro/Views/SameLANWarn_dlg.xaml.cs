/*
 * Warning dialog that shows one of two text blocks, depending on whether ConnectManagers reports a
 * Wi-Fi connection. It loads the stored OpenHotSpotCheck flag into cb_nomore and writes the flag
 * back as 1 or 0 whenever the box changes. The two buttons close the dialog with DialogResult true
 * or false, and Window_Loaded can enlarge the window to fit the visible text.
 */
using System.Windows;
using System.Windows.Controls;
using SylaNia.DataLayer;

namespace AlraTro.Views
{
    /// <summary>
    /// SameLANWarn_dlg.xaml 的交互逻辑
    /// </summary>
    public partial class SameLANWarn_dlg : WindowBase
    {
        public SameLANWarn_dlg()
        {
            InitializeComponent();

            this.Loaded += SameLANWarn_dlg_Loaded;

            var wifiConnected = ConnectManagers.IsWiFiConnected();

            ShowTip(wifiConnected);
        }

        public void ShowTip(bool bConnected)
        {
            // Both blocks are hidden first so that exactly one of them is visible after the branch
            // below.
            tb_sanmelan.Visibility = Visibility.Collapsed;
            tb_nothavelan.Visibility = Visibility.Collapsed;

            if (bConnected == true)
            {
                tb_nothavelan.Visibility = Visibility.Visible;
            }
            else
            {
                tb_sanmelan.Visibility = Visibility.Visible;
            }
        }

        private void SameLANWarn_dlg_Loaded(object sender, RoutedEventArgs e)
        {
            // Only a stored value of 1 checks the box; any other value leaves it unchecked.
            int _showHotspot = ConfigManager.Instance.GetOpenHotSpotCheck();
            if (_showHotspot == 1)
            {
                this.cb_nomore.IsChecked = true;
                return;
            }
            else
            {
                this.cb_nomore.IsChecked = false;
            }
        }      

        private void btn_disconnect_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void btn_cancle_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void cb_nomore_Checked(object sender, RoutedEventArgs e)
        {
            ConfigManager.Instance.SetOpenHotSpotCheck(1);
        }

        private void cb_nomore_Unchecked(object sender, RoutedEventArgs e)
        {
            ConfigManager.Instance.SetOpenHotSpotCheck(0);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            double tbHeight = 0;
            if (tb_sanmelan.Visibility == Visibility.Visible)
            {
                tbHeight = tb_sanmelan.ActualHeight;
            }
            else if (tb_nothavelan.Visibility == Visibility.Visible)
            {
                tbHeight = tb_nothavelan.ActualHeight;
            }
            // The fixed numbers are margins and spacing. For example, with tb_r1 at 20, text at
            // 40, sp_r2 at 30 and a 32-high button: 68+20+16+16+40+30+24+32 = 246.
            double height = 68 + tb_r1.ActualHeight + 8 * 2 + 8 * 2 + tbHeight + sp_r2.ActualHeight + 8 * 3 + btn_cancle.ActualHeight;
            // The window only grows; a sum of 257 or less, such as 246, keeps the height it
            // already has.
            if (height > 257)
            {
                this.Height = height;
            }
        }
    }
}
