using System.Windows;
using System.Windows.Controls;
using SylaNia.DataLayer;

namespace AlraTro.Views.UserGuiding
{
    // A page of the first-run guide that slides in UserGuiding_Page.
    public partial class UG_03 : UserControl
    {
        public UG_03() { InitializeComponent(); }

        /// <summary>
        /// Shows the QR code of the tutorial URL (the Chinese one when the language flag is 56, zh-CN).
        /// </summary>
        public void SerQrCode()
        {
            string url = (int)ConfigManager.em_LanguageSetting.zh_CN == ConfigManager.Instance.GetLanguageFlag() ? ConfigManager.Instance.GetZhUrl() : ConfigManager.Instance.GetEnUrl();
            img_qrcode.Source = ((UserGuiding_Page)Window.GetWindow(this)).createQRCode(url, 65, 65);
        }
    }
}
