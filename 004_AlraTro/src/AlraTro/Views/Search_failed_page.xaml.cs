using SylaNia.DataLayer;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AlraTro.Views
{
    /// <summary>
    /// Search_failed_page.xaml 的交互逻辑
    /// </summary>
    public partial class Search_failed_page : UserControl
    {
        public Search_failed_page()
        {
            InitializeComponent();
        }

        private void grd_searched_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The rectangle and its parent grid both handle the bubbling mouse-up, so one click
            // can start Scan twice.
            ConnectManagers.Instance.Scan(false);
        }
    }
}
