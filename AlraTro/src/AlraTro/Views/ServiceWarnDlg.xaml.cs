/*
 * Warns that connecting to or operating a service failed, and offers to reboot the computer now or
 * later. The constructor stores the return code and hooks Loaded, where the title is chosen from
 * two resource strings. The reboot button closes the dialog and runs shutdown /r, logging any
 * exception it raises.
 */
using ContralChannelLibrary;
using SylaNia.DataLayer;
using System;
using System.Windows;
using System.Windows.Controls;

namespace AlraTro.Views
{
    /// <summary>
    /// ServiceWarnDlg.xaml 的交互逻辑
    /// </summary>
    public partial class ServiceWarnDlg : WindowBase
    {

        private LYNX_RET_CODE _reason = LYNX_RET_CODE.ERROR_CANADA_CONNECT_SERVICE_2;

        /// <summary>
        /// Both strings are read once from application resources when the type is first used;
        /// TryFindResource gives null for a missing key, so the title would then be null.
        /// </summary>
        static string STR_OPERATION_FAILED = (Application.Current.TryFindResource("service_warn_title_2") as string);
        static string STR_CONNECTING_FAILED = (Application.Current.TryFindResource("service_warn_title_1") as string);
        public ServiceWarnDlg(LYNX_RET_CODE code)
        {
            InitializeComponent();

            this.Loaded += new RoutedEventHandler(ServiceWarnDlg_Loaded);

            _reason = code;

            // The resource text receives Environment.NewLine as argument {0}, which splits the
            // button label over two lines.
            btn_cancle.Content = string.Format(Application.Current.TryFindResource("service_warn_btn_reboot_later") as string, Environment.NewLine);

        }

        private void ServiceWarnDlg_Loaded(object sender, RoutedEventArgs e)
        {
            if (_reason == LYNX_RET_CODE.ERROR_CANADA_OPERATION_SERVICE)
            {
                txtTitle.Text = STR_OPERATION_FAILED;
            }
            else
            {
                txtTitle.Text = STR_CONNECTING_FAILED;
            }
        }

        private void btn_cancle_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void btn_reboot_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.Close();

                ScriptTool.RunCmd("shutdown", "/r");
            }
            catch (Exception ex)
            {
                CoffeeShare.Common.Logger.Instance.Error("ServiceWarnDlg:btn_reboot_Click", ex.Message);
            }

        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Double deFontH = 0;
            if (tb_sanmelan.Visibility == Visibility.Visible)
                deFontH = this.tb_sanmelan.ActualHeight;
            else if (tb_nothavelan.Visibility == Visibility.Visible)
                deFontH = this.tb_nothavelan.ActualHeight;
            // The fixed spacing totals 134. A title of 20, text of 40 and button of 30 give 224,
            // which exceeds 210 and is applied, whereas a total of 184 keeps the designed height.
            Double deHeight = 68 + txtTitle.ActualHeight + 32 + deFontH + 34 + btn_cancle.ActualHeight;
            if (deHeight > 210)
                this.Height = deHeight;
        }
    }
}
