/*
 * User control for a device-search page. Scan asks the ConnectManagers singleton to scan, passing
 * false. Its Loaded and list-selection handlers are empty, so loading the page or selecting a
 * device does nothing here.
 */
using System.Windows;
using System.Windows.Controls;
using SylaNia.DataLayer;

namespace AlraTro.Views
{
    /// <summary>
    /// Searching_page.xaml 的交互逻辑
    /// </summary>
    public partial class Searching_page : UserControl
    {
        public Searching_page()
        {
            InitializeComponent();

            this.Loaded += Searching_page_Loaded;
        }

        private void Searching_page_Loaded(object sender, RoutedEventArgs e)
        {
        }

        public void Scan()
        {
            SylaNia.DataLayer.ConnectManagers.Instance.Scan(false);
        }

        private void list_devices_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            
        }
    }
}
