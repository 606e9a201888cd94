/*
 * The code-behind draws a two-tab header and sends a retry. Each click on a tab grid recolours the
 * headers through TabSwitch. The constructor selects the split-file tab.
 */
using SylaNia.DataLayer;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace AlraTro.Views
{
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

        /// <summary>
        /// The method first resets both tabs to black text and a transparent marker, so only one
        /// tab is ever highlighted. A flag that matches neither case leaves both tabs plain.
        /// </summary>
        private void TabSwitch(int iflag)
        {
            this.tb_splitfile.Foreground = new SolidColorBrush(Colors.Black);
            this.choosebkg_1.Fill = new SolidColorBrush(Colors.Transparent);
            this.tb_allfile.Foreground = new SolidColorBrush(Colors.Black);
            this.choosebkg_2.Fill = new SolidColorBrush(Colors.Transparent);
            switch (iflag)
            {
                case (int)em_tab.em_splitfile:
                    // Tab text and marker use the same opaque colour, so the selected header reads
                    // as one unit.
                    this.tb_splitfile.Foreground = new SolidColorBrush(Color.FromArgb(255, 24, 151, 225));
                    this.choosebkg_1.Fill = new SolidColorBrush(Color.FromArgb(255, 24, 151, 225));
                    break;
                case (int)em_tab.em_allfile:
                    this.tb_allfile.Foreground = new SolidColorBrush(Color.FromArgb(255, 24, 151, 225));
                    this.choosebkg_2.Fill = new SolidColorBrush(Color.FromArgb(255, 24, 151, 225));
                    break;
            }
        }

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
            // This runs after InitializeComponent, because the named elements it colours are
            // created there.
            TabSwitch((int)em_tab.em_splitfile);
        }

        /// <summary>
        /// button click listen
        /// </summary>
        async private void btn_retry_Click(object sender, RoutedEventArgs e)
        {
            // Retry only reports the Connected state through NotifyCenter. The page itself does
            // nothing more.
            NotifyCenter.Instance.NotifyMtpConnectionChanged(CoffeeShare.Common.ConnectionState.Connected);
        }

    }
}
