/*
 * A user control whose one action is to call Scan(false) on the shared ConnectManagers instance
 * when the left mouse button is released over grd_searched.
 */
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
            ConnectManagers.Instance.Scan(false);
        }
    }
}
