using System.Windows;
using SylaNia.DataLayer;

namespace AlraTro.Views
{
    /// <summary>
    /// Asks before the phone's hotspot is opened; true goes on. "Do not show again" is kept as OpenHotSpotCheck.
    /// </summary>
    public partial class WlanWarning_dlg : WindowBase
    {
        public WlanWarning_dlg()
        {
            InitializeComponent();
        }

        private void btn_continue_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void cb_nomore_Checked(object sender, RoutedEventArgs e)
        {
            ConfigManager.Instance.SetOpenHotSpotCheck(1);
        }

        private void cb_nomore_Unchecked(object sender, RoutedEventArgs e)
        {
            ConfigManager.Instance.SetOpenHotSpotCheck(0);
        }
    }
}
