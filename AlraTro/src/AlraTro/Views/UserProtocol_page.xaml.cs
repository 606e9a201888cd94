using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;
using SylaNia.DataLayer;

namespace AlraTro.Views
{
    /// <summary>
    /// The user agreement shown until it is accepted: Agree stores UserProtocolNomore = 1, Disagree ends the app.
    /// </summary>
    public partial class UserProtocol_page : WindowBase
    {
        public UserProtocol_page()
        {
            InitializeComponent();
            // Language flag 56 (zh-CN) uses the Chinese documents, as the QR codes do.
            bool zh = (int)ConfigManager.em_LanguageSetting.zh_CN == ConfigManager.Instance.GetLanguageFlag();
            hl_user.NavigateUri = new Uri(zh ? ConfigManager.Instance.GetZhUser() : ConfigManager.Instance.GetEnUser());
            hl_privacy.NavigateUri = new Uri(zh ? ConfigManager.Instance.GetZhDBHIDE() : ConfigManager.Instance.GetEnDBHIDE());
        }

        private void Link_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(e.Uri.AbsoluteUri);
        }

        private void btn_agree_Click(object sender, RoutedEventArgs e)
        {
            ConfigManager.Instance.SetUserProtocolNomore(1);
            this.DialogResult = true;
        }

        private void btn_disagree_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            Application.Current.Shutdown();
        }
    }
}
