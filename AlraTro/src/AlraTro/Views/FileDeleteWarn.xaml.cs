/*
 * Shows a delete warning dialog whose "no more" checkbox writes a 1 or 0 flag through
 * ConfigManager, and whose two buttons close it with DialogResult true or false. Cancel clears
 * that flag, so a checked box only stays saved when the user confirms. On load the window grows
 * taller to fit its text.
 */
using Microsoft.Win32;
using SylaNia.DataLayer;
using System.Windows;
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
            // Only the value 1 counts as checked; any other stored value shows the box unchecked.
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
            // Clears the flag even if the box was checked, so the choice is saved only on confirm.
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
            if (this.tb_sanmelan.Visibility == Visibility.Visible)
            {
                extraHeight = this.tb_sanmelan.ActualHeight;
            }
            else if (this.tb_nothavelan.Visibility == Visibility.Visible)
            {
                extraHeight = this.tb_nothavelan.ActualHeight;
            }

            // Fixed gaps add 124 to the measured heights; for example 40 + 0 + 30 + 30 gives 224,
            // which exceeds 207.
            double totalHeight = 68 + this.tb_r1.ActualHeight + 32 + extraHeight + this.sp_r2.ActualHeight + 24 + this.btn_cancle.ActualHeight;
            // 207 acts as the minimum height.
            if (totalHeight > 207)
            {
                this.Height = totalHeight;
            }
        }


    }
}
