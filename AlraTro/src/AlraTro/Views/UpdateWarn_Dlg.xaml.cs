/*
 * A confirmation dialog whose OK and cancel buttons close it with a true or false result, and
 * which sizes its height on load to fit two text blocks and a button.
 */
using CoffeeBlueToothPC;
using System.Windows;
using System.Windows.Controls;

namespace AlraTro.Views
{
    /// <summary>
    /// UpdateWarn_Dlg.xaml 的交互逻辑
    /// </summary>
    public partial class UpdateWarn_Dlg : WindowBase
    {
        public UpdateWarn_Dlg()
        {
            InitializeComponent();
        }

        private void btn_cancle_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window opened with ShowDialog, which then returns
            // false.
            this.DialogResult = false;
        }

        private void btn_ok_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs after layout so ActualHeight values are measured; the fixed terms add 102
            // pixels to the three measured heights.
            this.Height = 68 + tb_0001.ActualHeight + 12 + 20 + tb_0002.ActualHeight + btn_cancle.ActualHeight + 2;
        }
    }
}
