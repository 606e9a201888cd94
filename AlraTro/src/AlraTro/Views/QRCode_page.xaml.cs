/*
 * Shows a string as a QR code image in a borderless window, with the same text as a clickable link
 * beneath it. SetQRCode passes the text to createQRCode, which encodes it with ZXing into a GDI+
 * bitmap and converts that to a WPF ImageSource through an HBITMAP handle. The other handlers let
 * the user drag the window and style the link on hover. They also swap the close button's images
 * and hide the window when it is released.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZXing;

namespace AlraTro.Views
{
    /// <summary>
    /// QRCode_page.xaml 的交互逻辑
    /// </summary>
    public partial class QRCode_page : WindowBase
    {
        /// <summary>
        /// GetHbitmap creates a GDI handle that the caller must free with this call; without it,
        /// each QR code rendered would leak one handle.
        /// </summary>
        [DllImport("gdi32")]
        private static extern int DeleteObject(IntPtr o);

        /// <summary>
        /// Returns null for empty content or for any failure while encoding or converting, so the
        /// image control then shows nothing. A null content throws before the try block is reached.
        /// </summary>
        public ImageSource createQRCode(string content, int width, int height)
        {
            if (content.Equals(""))
                return null;

            try
            {

                // A margin of 0 drops the quiet zone, so the code fills the whole width by height
                // area. UTF-8 lets non-ASCII text encode.
                var options = new ZXing.QrCode.QrCodeEncodingOptions
                {
                    DisableECI = true,
                    CharacterSet = "UTF-8",
                    Width = width,
                    Height = height,
                    Margin = 0
                };

                var writer = new BarcodeWriter();
                writer.Format = ZXing.BarcodeFormat.QR_CODE;
                writer.Options = options;
                Bitmap map = writer.Write(content);

                // The handle is deleted only after CreateBitmapSourceFromHBitmap has read it, and
                // the bitmap is disposed last.
                IntPtr ptr = map.GetHbitmap();

                var bitmapSource = Imaging.CreateBitmapSourceFromHBitmap(
                    ptr,
                    IntPtr.Zero,
                    Int32Rect.Empty,
                    System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());

                DeleteObject(ptr);
                map.Dispose();
                return bitmapSource;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        public QRCode_page()
        {
            InitializeComponent();

        }

        public void SetQRCode(string codeurl)
        {
            // The code is rendered as a 231 by 231 pixel square.
            int wandh = 231;
            img_qrcode.Source = createQRCode(codeurl, wandh, wandh);
            run_url.Text = codeurl;
        }

        private void Rectangle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws if the left button is not pressed, and that exception is
                // swallowed here.
                DragMove();
            }
            catch (Exception ex)
            {

            }
        }

        private void img_close_MouseEnter(object sender, MouseEventArgs e)
        {
            img_close.Source = new BitmapImage(new Uri(@"..\Resources\btn_close_on2.png", UriKind.RelativeOrAbsolute));
        }

        private void img_close_MouseLeave(object sender, MouseEventArgs e)
        {
            img_close.Source = new BitmapImage(new Uri(@"..\Resources\btn_close_normal2.png", UriKind.RelativeOrAbsolute));
        }

        private void img_close_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.img_close.Source = new BitmapImage(new Uri(@"..\Resources\btn_close_click2.png", UriKind.RelativeOrAbsolute));
        }

        private void img_close_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            img_close.Source = new BitmapImage(new Uri(@"..\Resources\btn_close_on2.png", UriKind.RelativeOrAbsolute));
            // Hide keeps the instance alive, so SetQRCode can be called again and the window shown
            // once more.
            this.Hide();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // ActualHeight values are only valid after layout, which is why this runs on Loaded.
            // The 20 adds extra height beyond the four rows.
            this.Height = row_head.ActualHeight + row_1.ActualHeight + row_2.ActualHeight + row_tail.ActualHeight + 20;
        }

        private void run_url_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // A failure to open the text is ignored, and the link is then reset to the same
                // grey, non-underlined style used on MouseLeave.
                System.Diagnostics.Process.Start(run_url.Text);
            }
            catch { }
            this.Cursor = Cursors.Arrow;
            run_url.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 118, 118, 118));
            run_url.TextDecorations = null;
        }

        private void run_url_MouseEnter(object sender, MouseEventArgs e)
        {
            this.Cursor = Cursors.Hand;
            // The hover style is blue, underlined text with a hand cursor.
            run_url.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 35, 150, 226));
            run_url.TextDecorations = TextDecorations.Underline;
        }

        private void run_url_MouseLeave(object sender, MouseEventArgs e)
        {
            this.Cursor = Cursors.Arrow;
            run_url.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 118, 118, 118));
            run_url.TextDecorations = null;
        }
    }
}
