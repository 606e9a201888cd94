/*
 * A WPF window that shows one image from a list of file items and lets the user step to the
 * neighbouring items with a swipe or the side buttons. ShowImage(FileItem) takes the first
 * available source in order: the thumbnail for an empty file, the file's local path, a non-empty
 * cached copy, or else the thumbnail with a progress ring while FileShareManager saves the file
 * into the cache. This window is passed in as the transfer listener, so OnFileTransfered moves the
 * ring and swaps in the full image once the transfer completes. The visible ring also acts as a
 * busy flag: navigation is refused while it shows. mFile and mOperation are shared between the
 * navigation handlers and the transfer callbacks.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.IO;
using SylaNia.DataLayer;
using BelsaNex.Storage;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using CoffeeShare.Common;
using System.Windows.Threading;

namespace AlraTro.Views
{
    /// <summary>
    /// Interaction logic for ShowImage_Page.xaml
    /// </summary>
    public partial class ShowImage_Page : WindowBase, IFileTransfer
    {
        /// <summary>
        /// Set on TouchEnter and read on TouchLeave, so the horizontal difference between the two
        /// points decides the swipe direction.
        /// </summary>
        public Point m_startpoint;
        /// <summary>
        /// The item currently shown; Next and Forward locate their position in mFiles by comparing
        /// its File with Equals.
        /// </summary>
        private FileItem mFile;
        /// <summary>
        /// Handle of the running save, or null when none is running; cleared under lock(this) when
        /// a transfer finishes and cleared unconditionally by CancelOperation.
        /// </summary>
        private IAsyncOperation<Boolean> mOperation;
        private List<FileItem> mFiles;
        public ShowImage_Page(List<FileItem> files, FileItem f)
        {
            InitializeComponent();
            this.Loaded += ShowImage_Page_Loaded;
            mFiles = files;
            mFile = f;
            Rect rect = SystemParameters.WorkArea;
            // Caps the height at the work area, the screen area outside the taskbar, so the window
            // never grows taller than the usable desktop.
            this.MaxHeight = rect.Height;
        }

        void ShowImage_Page_Loaded(object sender, RoutedEventArgs e)
        {
            // The first image is shown once the window has loaded rather than from the
            // constructor.
            ShowImage(mFile);
        }

        private void ShowImage(FileItem file)
        {
            try
            {
                FileShareManager.OperationTime = DateTime.Now;
                mFile = file;
                // A size below 1 means the file has no bytes, so the thumbnail is final and the
                // ring is hidden.
                if (file.File.BasicProperties.Size < 1)
                {
                    ShowImage(file.Thumbnail, true);
                    return;
                }

                // An existing local copy is shown directly, with the thumbnail as the fallback if
                // decoding fails.
                if (!string.IsNullOrEmpty(file.File.LocalPath) && FileTool.FileExist(file.File.LocalPath))
                {
                    ShowImage(file.File.LocalPath, file.Thumbnail, true);
                    return;
                }

                string path = FileShareManager.Instance.GetCachePath(file.File);
                // With no cache path there is nowhere to save, so the thumbnail is final and the
                // ring is hidden, as for a file with no content.
                if (path == null)
                {
                    ShowImage(file.Thumbnail, true);
                    return;
                }
                // A cached copy is used only when it has at least one byte; an empty or unreadable
                // cache file falls through and starts a new save.
                if (FileTool.FileExist(path))
                {
                    try
                    {
                        FileInfo fi = new FileInfo(path);
                        if (fi.Length > 0)
                        {
                            ShowImage(path, file.Thumbnail, true);
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Error("ShowImagePage:ShowImage(FileItem)", " open file error: " + path + " " + ex.Message);
                    }
                }

                // The thumbnail is shown as a placeholder, and flag false resets the ring to 0 and
                // makes it visible until OnFileTransfered reports completion.
                ShowImage(mFile.Thumbnail, false);
                Logger.Instance.Error("ShowImagePage:ShowImage(FileItem)", mFile.File.BasicProperties.Name + ":" + mFile.File.Handle + " save file start");
                // The handle is kept so CancelOperation can stop this save when the user navigates
                // away or closes the window.
                mOperation = FileShareManager.Instance.SaveFile(mFile.File, path, this);

            }
            catch (Exception ex)
            {
                Logger.Instance.Error("ShowImagePage:ShowImage", ex.Message);
            }
        }

        /// <summary>
        /// Loads the image at imgpath and falls back to defaultSource if construction throws. flag
        /// true hides the ring, while false resets it to 0 and shows it.
        /// </summary>
        private void ShowImage(string imgpath, BitmapSource defaultSource, bool flag = false)
        {
            try
            {
                try
                {
                    img_show.Source = new BitmapImage(new Uri(imgpath, UriKind.RelativeOrAbsolute));
                }
                catch (Exception e)
                {
                    Logger.Instance.Error("ShowImagePage:ShowImage(string, bool)", "set image source: " + imgpath + " : " + e.Message);
                    img_show.Source = defaultSource;
                }
                if (flag)
                {
                    grd_waiting.Visibility = Visibility.Collapsed;
                }
                else
                {
                    SetProgress(0);
                    grd_waiting.Visibility = Visibility.Visible;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("ShowImagePage:ShowImage(string, bool)", e.Message);
            }
        }

        /// <summary>
        /// Same ring handling as the path overload, but the caller supplies the image directly, so
        /// there is no decode fallback.
        /// </summary>
        public void ShowImage(BitmapImage imgsource, bool flag = false)
        {
            try
            {
                img_show.Source = imgsource;
                if (flag)
                {
                    grd_waiting.Visibility = Visibility.Collapsed;
                }
                else
                {
                    SetProgress(0);
                    grd_waiting.Visibility = Visibility.Visible;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("ShowImagePage:ShowImage(BitmapImage, bool)", e.Message);
            }
        }

        /// <summary>
        /// Draws the ring as a single dash followed by a 1000-unit gap, so only the dash is
        /// visible. Input is clamped: values at or above 1 become 2, giving the full 6.28 dash, and
        /// values at or below 0 become 0. For example, 0.5 gives a dash of 1.57. WPF measures dash
        /// lengths in multiples of the stroke thickness.
        /// </summary>
        public void SetProgress(double progress)
        {
            if (progress >= 1)
            {
                progress = 2;
            }
            else if (progress <= 0)
            {
                progress = 0;
            }
            double prectent = 3.14 * progress;
            DoubleCollection dc = new DoubleCollection();
            dc.Add(prectent);
            dc.Add(1000);

            elp_waiting.StrokeDashArray = dc;
            
        }

        public void OnFileTransfered(TransferRecord rec, DataProgress progress)
        {
            // Progress may be reported off the UI thread, so all work is queued to the window's
            // dispatcher before any element is touched.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    // The cast forces floating-point division; 300 of 1200 gives 0.25 instead of
                    // an integer 0.
                    SetProgress((double)(progress.Transfered) / progress.Count);
                    // A cancelled transfer returns before the completion check, so the image is
                    // not swapped and mOperation is left for CancelOperation to clear.
                    if (progress.Cancled)
                    {
                        Logger.Instance.Error("ShowImagePage:OnFileTransfered", rec.File.Handle + " save operation canceled");
                        return;
                    }
                    if (progress.Transfered >= progress.Count)
                    {
                        // On completion the image is reloaded from the file's LocalPath with the
                        // ring hidden, which also clears the busy flag that Next and Forward
                        // check.
                        ShowImage(mFile.File.LocalPath, mFile.Thumbnail, true);
                        Logger.Instance.Error("ShowImagePage:OnFileTransfered", rec.File.Handle + " save operation done");
                        lock (this)
                        {
                            mOperation = null;
                        }
                    }
                }));
        }

        #region 事件区域

        private void img_min_MouseEnter(object sender, MouseEventArgs e)
        {
            img_min.Source = new BitmapImage(new Uri("..\\Resources\\fb_btn_min_on.png", UriKind.RelativeOrAbsolute));
        }

        private void img_min_MouseLeave(object sender, MouseEventArgs e)
        {
            img_min.Source = new BitmapImage(new Uri("..\\Resources\\fb_btn_min_normal.png", UriKind.RelativeOrAbsolute));
        }

        private void img_min_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            img_min.Source = new BitmapImage(new Uri("..\\Resources\\fb_btn_min_on.png", UriKind.RelativeOrAbsolute));
        }

        private void img_min_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            img_min.Source = new BitmapImage(new Uri("..\\Resources\\fb_btn_min_normal.png", UriKind.RelativeOrAbsolute));
            WindowState = WindowState.Minimized;
            // Minimizing this window also minimizes the main window, so both leave the screen
            // together.
            MainWindow.Current.WindowState = WindowState.Minimized;
        }

        private void img_max_MouseEnter(object sender, MouseEventArgs e)
        {
            img_max.Source = new BitmapImage(new Uri("..\\Resources\\fb_btn_max_on.png", UriKind.RelativeOrAbsolute));
            // While maximized, the _max icon variants are used, so the button's look matches the
            // restore action it now performs.
            if (WindowState == WindowState.Maximized)
            {
                img_max.Source = new BitmapImage(new Uri("..\\Resources\\fb_btn_max_on_max.png", UriKind.RelativeOrAbsolute));
            }
        }

        private void img_max_MouseLeave(object sender, MouseEventArgs e)
        {
            img_max.Source = new BitmapImage(new Uri("..\\Resources\\fb_btn_max_normal.png", UriKind.RelativeOrAbsolute));
            if (WindowState == WindowState.Maximized)
            {
                img_max.Source = new BitmapImage(new Uri("..\\Resources\\fb_btn_max_normal_max.png", UriKind.RelativeOrAbsolute));
            }
        }

        private void img_max_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            img_max.Source = new BitmapImage(new Uri("..\\Resources\\fb_btn_max_click.png", UriKind.RelativeOrAbsolute));
            if (WindowState == WindowState.Maximized)
            {
                img_max.Source = new BitmapImage(new Uri("..\\Resources\\fb_btn_max_click_max.png", UriKind.RelativeOrAbsolute));
            }
        }

        private void img_max_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            img_max.Source = new BitmapImage(new Uri("..\\Resources\\fb_btn_max_on.png", UriKind.RelativeOrAbsolute));
            if (WindowState == WindowState.Maximized)
            {
                img_max.Source = new BitmapImage(new Uri("..\\Resources\\fb_btn_max_on_max.png", UriKind.RelativeOrAbsolute));
            }
            // Toggles only between Normal and Maximized; in any other state the click just updates
            // the icon.
            if (WindowState == WindowState.Normal)
            {
                WindowState = WindowState.Maximized;
            }
            else if (WindowState == WindowState.Maximized)
            {
                WindowState = WindowState.Normal;
            }
        }

        private void img_close_MouseEnter(object sender, MouseEventArgs e)
        {
            img_close.Source = new BitmapImage(new Uri("..\\Resources\\fb_btn_close_on.png", UriKind.RelativeOrAbsolute));
        }

        private void img_close_MouseLeave(object sender, MouseEventArgs e)
        {
            img_close.Source = new BitmapImage(new Uri("..\\Resources\\fb_btn_close_normal.png", UriKind.RelativeOrAbsolute));
        }

        private void img_close_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            img_close.Source = new BitmapImage(new Uri("..\\Resources\\fb_btn_close_click.png", UriKind.RelativeOrAbsolute));
        }

        private void img_close_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            img_close.Source = new BitmapImage(new Uri("..\\Resources\\fb_btn_close_on.png", UriKind.RelativeOrAbsolute));
            // Stops any pending save before the window closes.
            CancelOperation();
            Close();
        }

        private void grd_img_container_TouchEnter(object sender, TouchEventArgs e)
        {
            m_startpoint = e.GetTouchPoint(grd_img_container).Position;
        }

        private void grd_img_container_TouchLeave(object sender, TouchEventArgs e)
        {
            Point point = e.GetTouchPoint(grd_img_container).Position;
            // A rightward swipe, a positive difference, goes to the previous item and a leftward
            // swipe goes to the next; a zero difference does nothing.
            if ((point.X - m_startpoint.X) > 0)
            {
                Forward();
            }
            else if ((point.X - m_startpoint.X) < 0)
            {
                Next();
            }
        }

        private void CancelOperation()
        {
            try
            {
                // The log line dereferences mFile.File, so a null there throws and lands in the
                // catch, while the finally still clears mOperation.
                Logger.Instance.Error("ShowImagePage:CancelOperation", mFile.File.Handle + " cancel operation" + (mOperation != null));
                if (mOperation != null)
                {
                    // The transaction cancel is started but not awaited, then the operation itself
                    // is cancelled under the same lock that OnFileTransfered uses when clearing
                    // the field.
                    FileShareManager.Instance.CancelTransactionAsync();
                }
                lock (this)
                {
                    if (mOperation != null)
                    {
                        mOperation.Cancel();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("ShowImagePage:CancelOperation", ex.Message);
            }
            finally
            {
                // Runs even if cancelling threw, so a later ShowImage never sees a stale
                // operation.
                mOperation = null;
            }
        }

        private void Next()
        {
            Predicate<FileItem> match = x =>
            {
                return x.File.Equals(mFile.File);
            };

            try
            {
                lock (this)
                {
                    // The visible ring marks a load in progress, so navigation is ignored until
                    // the current image finishes.
                    if (grd_waiting.Visibility == Visibility.Visible)
                    {
                        return;
                    }
                }
                CancelOperation();
                // FindIndex returns -1 when the current file is not in the list; the guard then
                // skips navigation, as it does at the last item.
                int i = mFiles.FindIndex(match);
                if (i >= 0 && i + 1 < mFiles.Count)
                {
                    lock (this)
                    {
                        // Marks the window busy before loading; ShowImage hides the ring again at
                        // once if the image is available locally or empty, or leaves it shown
                        // while a save runs.
                        grd_waiting.Visibility = Visibility.Visible;
                    }
                    var fileitem = mFiles[i + 1];
                    ShowImage(fileitem);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("ShowImagePage:Next", e.Message);
            }
        }

        /// <summary>
        /// Moves to the previous item, index i - 1, using the same busy guard and cancel-then-load
        /// order as Next; nothing happens at index 0 or when the file is not found.
        /// </summary>
        private void Forward()
        {
            Predicate<FileItem> match = x =>
            {
                return x.File.Equals(mFile.File);
            };

            try
            {
                lock (this)
                {
                    if (grd_waiting.Visibility == Visibility.Visible)
                    {
                        return;
                    }
                }
                CancelOperation();
                int i = mFiles.FindIndex(match);
                if (i >= 0 && i - 1 >= 0)
                {
                    lock (this)
                    {
                        grd_waiting.Visibility = Visibility.Visible;
                    }
                    var fileitem = mFiles[i - 1];
                    ShowImage(fileitem);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("ShowImagePage:Next", e.Message);
            }
        }

        /// <summary>
        /// When minimized, the main content is hidden and rct_fk is shown; any other state restores
        /// the main window to Normal and resets the maximize icon to its unhovered form for the new
        /// state.
        /// </summary>
        private void Window_StateChanged(object sender, EventArgs e)
        {
            if (WindowState == System.Windows.WindowState.Minimized)
            {
                grd_main.Visibility = Visibility.Collapsed;
                rct_fk.Visibility = Visibility.Visible;
                MainWindow.Current.WindowState = WindowState.Minimized;
                return;
            }
            MainWindow.Current.WindowState = WindowState.Normal;
            rct_fk.Visibility = Visibility.Collapsed;
            grd_main.Visibility = Visibility.Visible;
            if (WindowState == System.Windows.WindowState.Maximized)
            {
                img_max.Source = new BitmapImage(new Uri("..\\Resources\\fb_btn_max_normal_max.png", UriKind.RelativeOrAbsolute));
            }
            else
            {
                img_max.Source = new BitmapImage(new Uri("..\\Resources\\fb_btn_max_normal.png", UriKind.RelativeOrAbsolute));
            }
        }

        #endregion

        /// <summary>
        /// The side buttons use opacity as feedback: 0.8 when idle, 0.9 on hover and 1.0 while
        /// pressed.
        /// </summary>
        private void bd_left_MouseEnter(object sender, MouseEventArgs e)
        {
            bd_left.Opacity = 0.9;
        }

        private void bd_left_MouseLeave(object sender, MouseEventArgs e)
        {
            bd_left.Opacity = 0.8;
        }

        private void bd_left_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            bd_left.Opacity = 1.0;
        }

        private void bd_left_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            bd_left.Opacity = 0.9;
            // The left button steps to the previous image.
            Forward();
        }

        private void bd_right_MouseEnter(object sender, MouseEventArgs e)
        {
            bd_right.Opacity = 0.9;
        }

        private void bd_right_MouseLeave(object sender, MouseEventArgs e)
        {
            bd_right.Opacity = 0.8;
        }

        private void bd_right_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            bd_right.Opacity = 1;
        }

        private void bd_right_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            bd_right.Opacity = 0.9;
            // The right button steps to the next image.
            Next();
        }

        private void tb_title_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Logger.Instance.Info("ShowImage:tb_title_MouseDown", "tb_title_MouseDown");
            // A double-click toggles between Maximized and Normal and returns before DragMove;
            // from the Minimized state it does nothing.
            if (e.ClickCount == 2)
            {
                if (this.WindowState == System.Windows.WindowState.Maximized)
                {
                    this.WindowState = System.Windows.WindowState.Normal;
                    return;
                }
                else if (this.WindowState == System.Windows.WindowState.Normal)
                {
                    this.WindowState = WindowState.Maximized;
                    return;
                }
            }
            if (e.ClickCount == 1)
            {
                try
                {
                    // DragMove throws if the left button is no longer pressed, so the exception is
                    // logged instead of being allowed to propagate.
                    DragMove();
                }
                catch (Exception ew)
                {
                    Logger.Instance.Error("tb_title_MouseDown", ew.Message);
                }
            }
        }
    }
}
