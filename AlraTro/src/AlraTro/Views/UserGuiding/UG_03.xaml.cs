using System.Windows;
using System.Windows.Controls;
using SylaNia.DataLayer;

namespace AlraTro.Views.UserGuiding
{
    // The four pages of the first-run guide that slide in UserGuiding_Page.
    public partial class UG_01 : UserControl { public UG_01() { InitializeComponent(); } }
    public partial class UG_02 : UserControl { public UG_02() { InitializeComponent(); } }
    public partial class UG_04 : UserControl { public UG_04() { InitializeComponent(); } }

    public partial class UG_03 : UserControl
    {
        public UG_03() { InitializeComponent(); }

        /// <summary>
        /// Shows the QR code of the tutorial URL (the Chinese one when the language flag is 56, zh-CN).
        /// </summary>
        public void SerQrCode()
        {
            string url = 56 == ConfigManager.Instance.GetLanguageFlag() ? ConfigManager.Instance.GetZhUrl() : ConfigManager.Instance.GetEnUrl();
            img_qrcode.Source = ((UserGuiding_Page)Window.GetWindow(this)).createQRCode(url, 65, 65);
        }
    }
}
