/*
 * Turns a file into small PNG thumbnail bytes and can wrap them as a WPF BitmapImage.
 * GetThumbBytes chooses the route from the MIME type looked up by file name: images are scaled
 * with System.Drawing, and videos get a shell thumbnail built on the WPF dispatcher thread. Every
 * failure route returns null instead of throwing, and ConvertToImage turns null or empty bytes
 * into a null image. Native resources are released through DisposeResource, which ignores disposal
 * errors.
 */
using System;
using System.Linq;
using System.Windows.Media.Imaging;
using System.IO;
using System.Drawing;

namespace SylaNia.Utils
{
    class ThumbCreator
    {
        /// <summary>
        /// The result stays null for MIME types containing neither "image" nor "video". Because
        /// "image" is tested first, a type containing both goes to CreateImageThumb.
        /// </summary>
        public static byte[] GetThumbBytes(string path)
        {
            var mt = BelsaNex.Storage.FileTool.GetMimeTypeByName(path);
            byte[] ret = null;
            if (mt.Contains("image"))
            {
                ret = CreateImageThumb(path);
            }

            else if (mt.Contains("video"))
            {
                ret = LoadFileThumbInUI(path);
            }
            return ret;
        }

        public static BitmapImage GetThumbImage(string path)
        {
            return ConvertToImage(GetThumbBytes(path));
        }


        public static BitmapImage ConvertToImage(byte[] data)
        {
            try
            {

                if (data == null || data.Length < 1)
                    return null;
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes the whole stream during EndInit, so the returned image no longer
                // reads from the memory stream.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = new MemoryStream(data);
                image.EndInit();
                return image;
            }
            catch (Exception ex)
            {
                CoffeeShare.Common.Logger.Instance.Error("FileTool:ConvertToImage", " error: " + ex.ToString());
                return null;

            }
        }

        public static byte[] LoadFileThumbInUI(string path)
        {
            byte[] data = null;
            // Invoke is synchronous, so the caller waits until the lambda has run at
            // ApplicationIdle priority. The data captured here is read below only after Invoke
            // returns.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                ShellThumbnail shellThumb = null;
                System.Drawing.Bitmap bitmap = null;
                MemoryStream stream = null;

                try
                {
                    // This return leaves only the lambda, so data stays null, and the finally
                    // block receives only nulls, which DisposeResource skips.
                    if (path == null)
                        return;
                    shellThumb = new ShellThumbnail();

                    bitmap = shellThumb.GetThumbnail(path);
                    stream = null;
                    if (bitmap != null)
                    {
                        stream = new MemoryStream();
                        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                        data = new byte[stream.Length];
                        // Save leaves the position at the end, so the stream is rewound before its
                        // Length bytes are copied into data.
                        stream.Seek(0, SeekOrigin.Begin);
                        stream.Read(data, 0, data.Length);
                        CoffeeShare.Common.Logger.Instance.Info("ThumbCreator:LoadFileThumbInUI", "ret=" + data.Length);
                    }
                    return;
                }
                catch (Exception ex)
                {
                    CoffeeShare.Common.Logger.Instance.Debug("ThumbCreator:LoadFileThumbInUI", ex.Message + ex.StackTrace);
                    return;
                }
                finally
                {

                    DisposeResource(stream);
                    DisposeResource(bitmap);
                    DisposeResource(shellThumb);


                }

            }
            , System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            return data;
        }

        public static byte[] CreateImageThumb(string path)
        {
            System.Drawing.Image image = null;
            System.Drawing.Image thumb = null;
            MemoryStream ms = null;
            try
            {
                image = System.Drawing.Image.FromFile(path);
                // The height is capped at 80 and at the source height, while the width is always
                // 80. For example, 400x200 gives 80x80 and 400x50 gives 80x50.
                int thumbHeight = 80;
                if (thumbHeight > image.Height)
                {
                    thumbHeight = image.Height;
                }
                int thumbWidth = 80;
                // GetThumbnailImage requires this abort delegate, and the one used here always
                // returns false.
                Image.GetThumbnailImageAbort callb = new Image.GetThumbnailImageAbort(ThumbnailCallback);
                thumb = image.GetThumbnailImage(thumbWidth, thumbHeight, callb, IntPtr.Zero);

                ms = new MemoryStream();
                thumb.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                // ToArray copies the buffer, so the returned bytes outlive the stream disposed in
                // finally.
                return ms.ToArray();

            }
            catch 
            {
                // Any failure, such as an unreadable file or an unsupported format, gives null
                // without logging.
                return null;

            }
            finally
            {
                DisposeResource(image);
                DisposeResource(thumb);
                DisposeResource(ms);

            }
        }

        /// <summary>
        /// Disposes a possibly null resource and discards any exception, so the later releases in
        /// the same finally block still run.
        /// </summary>
        static void DisposeResource(IDisposable res)
        {
            try
            {
                if (res != null)
                {
                    res.Dispose();
                }
            }
            catch
            {

            }
        }


        private static bool ThumbnailCallback()
        {
            return false;
        }

    }
}
