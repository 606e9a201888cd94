/*
 * Shows a tip text in a window sized to fit it. SetTitle puts the text into tb_tips_show, then
 * MeasureTextWidth lays out that string as FormattedText and returns its width, which SetTitle
 * uses for the window width.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace AlraTro.Views
{
    /// <summary>
    /// FloatTipsWindow.xaml 的交互逻辑
    /// </summary>
    public partial class FloatTipsWindow : WindowBase
    {
        public FloatTipsWindow()
        {
            InitializeComponent();
        }


        /// <summary>
        /// 设置文本
        /// 根据文本长度调整窗口大小
        /// </summary>
        /// <param name="strshow"></param>
        public void SetTitle(string strshow)
        {
            tb_tips_show.Text = strshow;
            // The measured width gets 32 extra units of padding, so text measuring 100 gives a
            // window width of 132.
            this.Width = MeasureTextWidth(strshow, 12, "Arial,Microsoft YaHei")+20+12;
        }


        /// <summary>
        /// 测量字符串宽度
        /// </summary>
        /// <param name="text">文本</param>
        /// <param name="fontSize">文本大小</param>
        /// <param name="fontFamily">文本类型 "Arial,Microsoft YaHei"</param>
        /// <returns></returns>
        private double MeasureTextWidth(string text, double fontSize, string fontFamily)
        {
            // The comma-separated family string names fallback fonts for characters the first font
            // lacks.
            FormattedText formattedText = new FormattedText(
                text,
                System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                new Typeface(fontFamily.ToString()),
                fontSize,
                Brushes.Black);

            // Trailing spaces are counted, so they still widen the window.
            return formattedText.WidthIncludingTrailingWhitespace;
        }
    }
}
