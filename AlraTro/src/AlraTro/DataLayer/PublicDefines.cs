/*
 * Singleton that holds the settings, help and QR code windows, plus a clsbd object. The windows
 * are created with the instance, centred on screen and hidden until shown. SetCBDtrue and
 * SetCBDfalse switch the clsbd object's isneedborder flag, which starts as true. MeasureTextWidth
 * measures the width of rendered text.
 */
using SylaNia;
using AlraTro.Views;
using System.Windows;
using System.Windows.Media;

namespace AlraTro.DataLayer
{
    class PublicDefines
    {
        private static PublicDefines instance;
        private PublicDefines()
        {
            m_settingpage.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            m_settingpage.Hide();
            m_helppage.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            m_helppage.Hide();
            m_qrcodepage.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            m_qrcodepage.Hide();
            cbd.isneedborder = true;
        }
        /// <summary>
        /// 获取单例
        /// </summary>
        public static PublicDefines Instance
        {
            get
            {
                if (instance == null)
                {
                    CreateInstance();
                }
                return instance;
            }
        }
        /// <summary>
        /// 创建单例
        /// </summary>
        public static void CreateInstance()
        {
            instance = new PublicDefines();
        }

        /// <summary>
        /// Field initializers run before the constructor body, so these windows already exist when
        /// the constructor positions and hides them.
        /// </summary>
        public Setting_Page m_settingpage = new Setting_Page();
        public Help_page m_helppage = new Help_page();
        public QRCode_page m_qrcodepage = new QRCode_page();
        public clsbd cbd = new clsbd();

        /// <summary>
        /// Lays out the text as one line in the given font and size, using the invariant culture.
        /// The returned width includes trailing spaces, so "a " measures wider than "a".
        /// </summary>
        public double MeasureTextWidth(string text, double fontSize, string fontFamily)
        {
            FormattedText ft = new FormattedText(
            text,
            System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            new Typeface(fontFamily.ToString()),
            fontSize,
            Brushes.Black);
            return ft.WidthIncludingTrailingWhitespace;
        }
        public void SetCBDtrue()
        {
            cbd.isneedborder = true;
        }
        public void SetCBDfalse()
        {
            cbd.isneedborder = false;
        }
    }
}
