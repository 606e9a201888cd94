/*
 * Shows the connection-failed page: quit marks the page as canceled, disconnects from the device
 * and calls Scan(false), while reconnect hands off to MainWindow.Current.ReConnect.
 */
using SylaNia.DataLayer;
using System.Windows;
using System.Windows.Controls;

namespace AlraTro.Views
{
    /// <summary>
    /// Connect_failed_page.xaml 的交互逻辑
    /// </summary>
    public partial class Connect_failed_page : UserControl
    {        
        /// <summary>
        /// Starts false, and only the quit button sets it to true for the life of this instance.
        /// </summary>
        public bool Canceled
        {
            get;
            private set;
        }

        public Connect_failed_page()
        {
            this.Canceled = false;
            InitializeComponent();
        }

        private void btn_quit_Click(object sender, RoutedEventArgs e)
        {
            this.Canceled = true;
            ConnectManagers.Instance.DisconnectFromDev();
            ConnectManagers.Instance.Scan(false);
        }

        private void btn_reconnect_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.Current.ReConnect();
        }
    }
}
