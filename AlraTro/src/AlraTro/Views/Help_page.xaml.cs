/*
 * Code-behind for a help window that shows one of five help panes, picked from a side list of five
 * items. Each list item recolors itself on hover, press and release, depending on whether it is
 * the selected one. The constructor renders a QR code of a language-dependent URL and widens the
 * left column to fit the first item's text. The window can also be dragged by its grid, and a
 * touch swipe on a scroll viewer jumps it to the top or the end. m_curSelected is the shared state
 * for all of this. SwitchSelection resets every item's background, so each caller sets the
 * selected item's color after calling it.
 */
using System;

using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using SylaNia.DataLayer;


namespace AlraTro.Views
{
    /// <summary>
    /// Help_page.xaml 的交互逻辑
    /// </summary>
    public partial class Help_page : WindowBase
    {

        /// <summary>
        /// Touch-down position saved by scrlltouchenter; scrlltouchleave compares the lift-off
        /// point with it to pick the scroll direction.
        /// </summary>
        public Point m_startpoint;

        /// <summary>
        /// Opaque item backgrounds. The handlers pick one from two things: whether the item equals
        /// m_curSelected, and whether the pointer is over it, pressing it, or away from it.
        /// </summary>
        public Color MouseClick_Color = Color.FromArgb(255, 194, 194, 194);
        public Color MouseLeave_Selected_Color = Color.FromArgb(255, 145, 193, 231);
        public Color MouseLeave_UnSelected_Color = Color.FromArgb(255, 242, 242,242);
        public Color MouseOn_Selected_Color = Color.FromArgb(255, 97, 169,226);
        public Color MouseOn_UnSelected_Color = Color.FromArgb(255, 218, 218,218);

        /// <summary>
        /// Index of the visible pane, matching selectitems. It is -1 until the constructor's first
        /// SwitchSelection call, so no hover handler treats any item as selected before then.
        /// </summary>
        public int m_curSelected = -1;
        /// <summary>
        /// Pane indices 0 to 4, passed to SwitchSelection cast to int. An index outside this range
        /// hides every pane and shows none.
        /// </summary>
        private enum selectitems
        {  
            HELP_WAHTISTHIS =0,
            HELP_SEARCH ,
            HELP_CONNECT ,
            HELP_HOTPOT ,
            HELP_FILESHARE
        }


        /// <summary>
        /// Frees the GDI bitmap handle made in createQRCode; the garbage collector does not release
        /// that handle.
        /// </summary>
        [DllImport("gdi32")]
        private static extern int DeleteObject(IntPtr o);

        /// <summary>
        /// Returns a width x height QR image of content, or null for an empty string or any
        /// exception in encoding or conversion. A null content throws, because the Equals check
        /// runs before the try.
        /// </summary>
        public ImageSource createQRCode(String content, int width, int height)
        {
            if (content.Equals(""))
            {
                return null;
            }

            try
            {
                // UTF-8 lets non-ASCII text be encoded, DisableECI leaves out the ECI marker, and
                // Margin 0 adds no quiet-zone border around the symbol.
                ZXing.Common.EncodingOptions options = new ZXing.QrCode.QrCodeEncodingOptions
                {
                    DisableECI = true,
                    CharacterSet = "UTF-8",
                    Width = width,
                    Height = height,
                    Margin = 0
                };

                var writer = new ZXing.BarcodeWriter();
                writer.Format = ZXing.BarcodeFormat.QR_CODE;
                writer.Options = options;
                // Write returns a System.Drawing bitmap, which WPF cannot show directly, so it is
                // converted through a GDI handle below.
                var bitMap = writer.Write(content);

                // GetHbitmap creates a new GDI handle owned by the caller, and
                // CreateBitmapSourceFromHBitmap copies its pixels into a WPF BitmapSource. The
                // handle and the bitmap can therefore be freed at once; without DeleteObject, each
                // call would leak one GDI handle.
                IntPtr intPtr = bitMap.GetHbitmap();
                BitmapSource bitmapSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(intPtr, IntPtr.Zero, Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                DeleteObject(intPtr);
                bitMap.Dispose();
                return bitmapSource;
                
            }
            catch (Exception)
            {
                return null;
            }

        }

        public Help_page()
        {
            InitializeComponent();

            // The English URL is the default; it is replaced only when the language flag equals
            // zh_CN.
            string url = ConfigManager.Instance.GetEnUrl();
            if ((int)ConfigManager.em_LanguageSetting.zh_CN == ConfigManager.Instance.GetLanguageFlag())
            {
                url = ConfigManager.Instance.GetZhUrl();
            }
            // A null result from createQRCode leaves the image empty instead of throwing.
            img_qrcode.Source = this.createQRCode(url,160,160);

            // SwitchSelection resets every background, so the selected item's resting color must
            // be applied after it.
            SwitchSelection((int)selectitems.HELP_WAHTISTHIS);
            sp_whatisthis.Background = new SolidColorBrush(MouseLeave_Selected_Color);
            // Measures the first item's text at size 15, using Arial with Microsoft YaHei as
            // fallback. The left column becomes that width plus 40, with a floor of 207. For
            // example, text 120 wide gives 160, raised to 207; text 190 wide gives 230.
            FormattedText formattedText;
            formattedText = new FormattedText(
                this.tb_whatisthis.Text,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Windows.FlowDirection.LeftToRight,
                new Typeface("Arial,Microsoft YaHei".ToString()),
                15,
                Brushes.Black);
            double width = formattedText.WidthIncludingTrailingWhitespace + 40;
            if (width < 207)
            {
                width = 207;
            }
            sp_left.Width = width;
        }

        /// <summary>
        /// Lets other code open the window on the hotspot pane. It follows the constructor's order:
        /// select first, then color the item.
        /// </summary>
        public void SwitchToSurfInternet()
        {
            SwitchSelection((int)selectitems.HELP_HOTPOT);
            sp_hotpot.Background = new SolidColorBrush(MouseLeave_Selected_Color);
        }

        /// <summary>
        /// DragMove moves the window while the left button is held. It throws if the button is no
        /// longer pressed, and the empty catch ignores that.
        /// </summary>
        private void Grid_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {

            try
            {
                this.DragMove();
            }
            catch (Exception)
            {
                   
            }
        }

        /// <summary>
        /// Sets all five items to the unselected resting color; each call makes new brushes.
        /// </summary>
        private void ClearColor()
        {
            sp_whatisthis.Background = new SolidColorBrush(MouseLeave_UnSelected_Color);
            sp_search.Background = new SolidColorBrush(MouseLeave_UnSelected_Color);
            sp_connect.Background = new SolidColorBrush(MouseLeave_UnSelected_Color);
            sp_hotpot.Background = new SolidColorBrush(MouseLeave_UnSelected_Color);
            sp_fileshare.Background = new SolidColorBrush(MouseLeave_UnSelected_Color);
        }

        /// <summary>
        /// Stores the index, hides all five panes, then shows only the one that matches. Hidden,
        /// unlike Collapsed, keeps each pane's layout space.
        /// </summary>
        public void SwitchSelection(int iindex)
        {
            ClearColor();

            m_curSelected = iindex;
            SPLIT_WHATISTHIS_GRD.Visibility = System.Windows.Visibility.Hidden;
            SPLIT_SEARCH_GRD.Visibility = System.Windows.Visibility.Hidden;
            SPLIT_CONNECT_GRD.Visibility = System.Windows.Visibility.Hidden;
            SPLIT_HOTPOT_GRD.Visibility = System.Windows.Visibility.Hidden;
            SPLIT_FILESHARE_GRD.Visibility = System.Windows.Visibility.Hidden;
            switch(iindex)
            {
                case (int)selectitems.HELP_WAHTISTHIS:
                    {
                        SPLIT_WHATISTHIS_GRD.Visibility = System.Windows.Visibility.Visible;

                        break;
                    }
                case (int)selectitems.HELP_SEARCH:
                    {
                        SPLIT_SEARCH_GRD.Visibility = System.Windows.Visibility.Visible;
                        break;
                    }
                case (int)selectitems.HELP_CONNECT:
                    {
                        SPLIT_CONNECT_GRD.Visibility = System.Windows.Visibility.Visible;
                        break;
                    }
                case (int)selectitems.HELP_HOTPOT:
                    {
                        SPLIT_HOTPOT_GRD.Visibility = System.Windows.Visibility.Visible;
                        break;
                    }
                case (int)selectitems.HELP_FILESHARE:
                    {
                        SPLIT_FILESHARE_GRD.Visibility = System.Windows.Visibility.Visible;
                        break;
                    }
           }
            
        }

        /// <summary>
        /// Closes the window, unlike img_close, which only hides it.
        /// </summary>
        private void btn_close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        /// <summary>
        /// Each item has four handlers. Enter and Leave choose the hover or resting shade,
        /// depending on whether this item is m_curSelected. Down shows the press color, and Up
        /// makes the item the selection.
        /// </summary>
        private void sp_whatisthis_MouseEnter(object sender, MouseEventArgs e)
        {

            if (m_curSelected == (int)selectitems.HELP_WAHTISTHIS)
            {
                sp_whatisthis.Background = new SolidColorBrush(MouseOn_Selected_Color); ;
            }
            else
            {
                sp_whatisthis.Background = new SolidColorBrush(MouseOn_UnSelected_Color); ;

            }
        }

        private void sp_whatisthis_MouseLeave(object sender, MouseEventArgs e)
        {
            if (m_curSelected == (int)selectitems.HELP_WAHTISTHIS)
            {
                sp_whatisthis.Background = new SolidColorBrush(MouseLeave_Selected_Color); ;
            }
            else
            {
                sp_whatisthis.Background = new SolidColorBrush(MouseLeave_UnSelected_Color); ;

            }
        }

        /// <summary>
        /// The press color shows whether or not the item is selected; the selection changes only on
        /// button up.
        /// </summary>
        private void sp_whatisthis_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            sp_whatisthis.Background = new SolidColorBrush(MouseClick_Color); ;
            
        }

        /// <summary>
        /// The pointer is still over the item on release, so the hover-selected shade replaces the
        /// one SwitchSelection reset.
        /// </summary>
        private void sp_whatisthis_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            SwitchSelection((int)selectitems.HELP_WAHTISTHIS);
            sp_whatisthis.Background = new SolidColorBrush(MouseOn_Selected_Color);
        }

        /// <summary>
        /// Same pattern as sp_whatisthis, checked against HELP_SEARCH.
        /// </summary>
        private void sp_search_MouseEnter(object sender, MouseEventArgs e)
        {
            if (m_curSelected == (int)selectitems.HELP_SEARCH)
            {
                sp_search.Background = new SolidColorBrush(MouseOn_Selected_Color); ;
            }
            else
            {
                sp_search.Background = new SolidColorBrush(MouseOn_UnSelected_Color); ;

            }
        }

        private void sp_search_MouseLeave(object sender, MouseEventArgs e)
        {
            if (m_curSelected == (int)selectitems.HELP_SEARCH)
            {
                sp_search.Background = new SolidColorBrush(MouseLeave_Selected_Color); ;
            }
            else
            {
                sp_search.Background = new SolidColorBrush(MouseLeave_UnSelected_Color); ;

            }
        }

        /// <summary>
        /// Press feedback only; selection waits for button up.
        /// </summary>
        private void sp_search_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            sp_search.Background = new SolidColorBrush(MouseClick_Color); ;
        }

        /// <summary>
        /// Select, then reapply the hover-selected shade that SwitchSelection cleared.
        /// </summary>
        private void sp_search_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            SwitchSelection((int)selectitems.HELP_SEARCH);
            sp_search.Background = new SolidColorBrush(MouseOn_Selected_Color);;
        }

        /// <summary>
        /// Same pattern, checked against HELP_CONNECT.
        /// </summary>
        private void sp_connect_MouseEnter(object sender, MouseEventArgs e)
        {
            if (m_curSelected == (int)selectitems.HELP_CONNECT)
            {
                sp_connect.Background = new SolidColorBrush(MouseOn_Selected_Color); ;
            }
            else
            {
                sp_connect.Background = new SolidColorBrush(MouseOn_UnSelected_Color); ;

            }
        }

        private void sp_connect_MouseLeave(object sender, MouseEventArgs e)
        {
            if (m_curSelected == (int)selectitems.HELP_CONNECT)
            {
                sp_connect.Background = new SolidColorBrush(MouseLeave_Selected_Color); ;
            }
            else
            {
                sp_connect.Background = new SolidColorBrush(MouseLeave_UnSelected_Color); ;
            }
        }

        private void sp_connect_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            sp_connect.Background = new SolidColorBrush(MouseClick_Color); ;
        }

        /// <summary>
        /// Select, then recolor, in the same order as the other items.
        /// </summary>
        private void sp_connect_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            SwitchSelection((int)selectitems.HELP_CONNECT);
            sp_connect.Background = new SolidColorBrush(MouseOn_Selected_Color);
        }

        /// <summary>
        /// Same pattern, checked against HELP_HOTPOT.
        /// </summary>
        private void sp_hotpot_MouseEnter(object sender, MouseEventArgs e)
        {
            if (m_curSelected == (int)selectitems.HELP_HOTPOT)
            {
                sp_hotpot.Background = new SolidColorBrush(MouseOn_Selected_Color); ;
            }
            else
            {
                sp_hotpot.Background = new SolidColorBrush(MouseOn_UnSelected_Color); ;

            }
        }

        private void sp_hotpot_MouseLeave(object sender, MouseEventArgs e)
        {
            if (m_curSelected == (int)selectitems.HELP_HOTPOT)
            {
                sp_hotpot.Background = new SolidColorBrush(MouseLeave_Selected_Color); ;
            }
            else
            {
                sp_hotpot.Background = new SolidColorBrush(MouseLeave_UnSelected_Color); ;
            }
        }

        private void sp_hotpot_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            sp_hotpot.Background = new SolidColorBrush(MouseClick_Color); ;
        }

        /// <summary>
        /// Select, then recolor.
        /// </summary>
        private void sp_hotpot_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            SwitchSelection((int)selectitems.HELP_HOTPOT);
            sp_hotpot.Background = new SolidColorBrush(MouseOn_Selected_Color);
        }
        /// <summary>
        /// Same pattern, checked against HELP_FILESHARE.
        /// </summary>
        private void sp_fileshare_MouseEnter(object sender, MouseEventArgs e)
        {
            if (m_curSelected == (int)selectitems.HELP_FILESHARE)
            {
                sp_fileshare.Background = new SolidColorBrush(MouseOn_Selected_Color); ;
            }
            else
            {
                sp_fileshare.Background = new SolidColorBrush(MouseOn_UnSelected_Color); ;

            }
        }

        private void sp_fileshare_MouseLeave(object sender, MouseEventArgs e)
        {
            if (m_curSelected == (int)selectitems.HELP_FILESHARE)
            {
                sp_fileshare.Background = new SolidColorBrush(MouseLeave_Selected_Color); ;
            }
            else
            {
                sp_fileshare.Background = new SolidColorBrush(MouseLeave_UnSelected_Color); ;
            }
        }

        private void sp_fileshare_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            sp_fileshare.Background = new SolidColorBrush(MouseClick_Color); ;
        }

        /// <summary>
        /// Select, then recolor.
        /// </summary>
        private void sp_fileshare_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            SwitchSelection((int)selectitems.HELP_FILESHARE);
            sp_fileshare.Background = new SolidColorBrush(MouseOn_Selected_Color);
        }

        /// <summary>
        /// The close icon swaps between three resource images for hover, press and rest.
        /// </summary>
        private void img_close_MouseEnter(object sender, MouseEventArgs e)
        {
            this.img_close.Source = new BitmapImage(new Uri(@"..\Resources\btn_close_on1.png", UriKind.RelativeOrAbsolute));
        }

        private void img_close_MouseLeave(object sender, MouseEventArgs e)
        {
            this.img_close.Source = new BitmapImage(new Uri(@"..\Resources\btn_close_normal1.png", UriKind.RelativeOrAbsolute));
        }

        private void img_close_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.img_close.Source = new BitmapImage(new Uri(@"..\Resources\btn_close_click1.png", UriKind.RelativeOrAbsolute));
        }

        /// <summary>
        /// Restores the hover image before hiding, so the icon is not left showing the pressed
        /// image if the window is shown again. Hide keeps this instance open, unlike
        /// btn_close_Click.
        /// </summary>
        private void img_close_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.img_close.Source = new BitmapImage(new Uri(@"..\Resources\btn_close_on1.png", UriKind.RelativeOrAbsolute));
            this.Hide();
        }

        private void img_searchicon_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void tb_edit_GotFocus(object sender, RoutedEventArgs e)
        {

        }

        private void tb_edit_LostFocus(object sender, RoutedEventArgs e)
        {

        }


        private void tb_showsearch_GotFocus(object sender, RoutedEventArgs e)
        {

        }

        private void tb_showsearch_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void tb_edit_MouseEnter(object sender, MouseEventArgs e)
        {
        }

        private void tb_edit_MouseLeave(object sender, MouseEventArgs e)
        {
        }

        /// <summary>
        /// Saves the touch-down point relative to the ScrollViewer that raised the event.
        /// </summary>
        private void scrlltouchenter(object sender, TouchEventArgs e)
        {
            m_startpoint = e.GetTouchPoint(sender as ScrollViewer).Position;
        }

        /// <summary>
        /// Scrolls by swipe direction instead of by distance. A positive deltaY (finger moved down)
        /// jumps to the top, a negative one jumps to the end, and zero does nothing. For example, a
        /// touch from Y 300 lifted at Y 180 gives -120, which leads to ScrollToEnd.
        /// </summary>
        private void scrlltouchleave(object sender, TouchEventArgs e)
        {

            var currentpoint = e.GetTouchPoint(sender as ScrollViewer).Position;
            var deltaY = currentpoint.Y - m_startpoint.Y;
            if (deltaY > 0)
            {
                (sender as ScrollViewer).ScrollToTop();
            }
            else if (deltaY<0)
            {
                (sender as ScrollViewer).ScrollToEnd();
            }

        }
    }
}
