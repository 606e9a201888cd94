using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AlraTro.Views
{
    /// <summary>
    /// FlowControlWarn.xaml 的交互逻辑
    /// </summary>
    public partial class FlowControlWarn : WindowBase
    {
        public FlowControlWarn()
        {
            InitializeComponent();
        }


        /// <summary>
        /// 复选框状态改变时的回调
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cb_nomore_Checked(object sender, RoutedEventArgs e)
        {


        }


        /// <summary>
        /// 复选框状态改变时的回调
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cb_nomore_Unchecked(object sender, RoutedEventArgs e)
        {


        }


        /// <summary>
        /// 取消按钮点击
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btn_close_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult requires that the window was opened with ShowDialog. It ends
            // the dialog and hands this value back to the caller, which reads true from this
            // button.
            this.DialogResult = true;
            this.Close();
        }


        /// <summary>
        /// 继续按钮点击
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btn_continue_Click(object sender, RoutedEventArgs e)
        {
            // The caller receives false from this button, the opposite of the other button.
            this.DialogResult = false;
            this.Close();

        }


        /// <summary>
        /// “设置”超链接点击
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Run_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The settings page opens modally on top of this warning. The warning stays open and
            // returns no result until one of the buttons is pressed.
            Setting_Page settingWindow = new Setting_Page();
            settingWindow.ShowDialog();
        }
    }
}
