/*
 * Runs a four-step first-launch guide window, placed near the right edge of the work area.
 * UISwitch(index) sets m_curstep and rebuilds the title, body text, picture, step indicators and
 * button states for that step. The buttons, pointer-up handlers and horizontal swipes move between
 * steps through PreGo and NextGo. These switch the content, slide grd_run 394 pixels over
 * eslaptimer milliseconds and block more input through m_cartoonflag until Storyboard_Completed
 * clears the block. Finishing the last step records the first launch and closes the window with
 * closeflag set; any other close shuts the whole application down.
 */
using SylaNia.DataLayer;
using AlraTro.DataLayer;
using AlraTro.Views.UserGuiding;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using ZXing;
using ZXing.Common;

namespace AlraTro.Views
{
    /// <summary>
    /// UserGuiding_Page.xaml 的交互逻辑
    /// </summary>
    public partial class UserGuiding_Page : WindowBase
    {

        /// <summary>
        /// Set before every close this class makes itself, so Window_Closed can tell those closes
        /// from other ones, which end the application.
        /// </summary>
        bool closeflag;
        /// <summary>
        /// Touch position recorded by grd_mainbody_TouchEnter, relative to grd_mainbody;
        /// grd_mainbody_TouchLeave compares against it to choose the swipe direction.
        /// </summary>
        public Point m_startpoint;
        public enum em_Step
        {
            em_step1 = 0,
            em_step2,
            em_step3,
            em_step4
        }
        /// <summary>
        /// Its Elapsed handler runs on a thread-pool thread, not the UI thread, so that handler
        /// reaches the controls only through the Dispatcher. In this class it is only given an
        /// interval, a handler and Stop calls.
        /// </summary>
        System.Timers.Timer m_cartoontimer = new System.Timers.Timer();

        /// <summary>
        /// Current step index, 0 to 3 once the constructor has called UISwitch(0). The -394
        /// offsets, the back/next limits and the finish check all read it.
        /// </summary>
        int m_curstep = -1;

        /// <summary>
        /// Guards the clearing of m_cartoonflag in PreGo and NextGo against the stop-and-reschedule
        /// in the two completion handlers, which may run on another thread.
        /// </summary>
        object m_lockobj = new object();
        /// <summary>
        /// True while no slide animation is running; pointer-up and swipe handlers only navigate
        /// while it is true.
        /// </summary>
        public bool m_cartoonflag = true;

        public bool isneedfk { get; set; }
        /// <summary>
        /// Same blue (0x23, 0x96, 0xE2) that UISwitch uses to highlight the current step indicator.
        /// </summary>
        SolidColorBrush m_nextnormalbrush = new SolidColorBrush(Color.FromArgb(255, 35, 150, 226));
        SolidColorBrush m_prenormalbrush = new SolidColorBrush(Color.FromArgb(255, 204, 204, 204));
        /// <summary>
        /// True between a touch-down and touch-up on the drag rectangle, so Rectangle_MouseMove
        /// leaves clamping to Rectangle_TouchUp while a touch drag is in progress.
        /// </summary>
        bool m_touchflag = false;
        /// <summary>
        /// Milliseconds used both as the timer interval and as the duration of each slide
        /// animation.
        /// </summary>
        int eslaptimer = 160;

        #region 生成二维码
        /// <summary>
        /// gdi32 DeleteObject frees the GDI bitmap handle that Bitmap.GetHbitmap allocates; WPF
        /// does not release that handle.
        /// </summary>
        [DllImport("gdi32", CharSet = CharSet.Auto, SetLastError = true)]
        static extern int DeleteObject(IntPtr o);

        /// <summary>
        /// Builds a QR code of the given pixel size from a text, with no quiet-zone margin. An
        /// empty string gives null, and so does any exception thrown inside the try block.
        /// </summary>
        public ImageSource createQRCode(string content, int width, int height)
        {
            if (content.Equals(""))return null;
            try
            {
                // UTF-8 with ECI disabled encodes the text bytes without an extra character-set
                // marker, and Margin 0 lets the symbol fill the whole width and height.
                EncodingOptions options = new ZXing.QrCode.QrCodeEncodingOptions
                {
                    DisableECI = true, CharacterSet = "UTF-8", Width = width, Height = height, Margin = 0
                };//这里是生成的条码的宽高还有边距，边距大小可以修改

                ZXing.BarcodeWriter writer = new BarcodeWriter();
                writer.Format = BarcodeFormat.QR_CODE;
                writer.Options = options;
                System.Drawing.Bitmap map = writer.Write(content);  //bitmap就是我们要的条码了
                // The System.Drawing bitmap is turned into a WPF BitmapSource through an HBITMAP.
                // CreateBitmapSourceFromHBitmap copies the pixels, so the handle and the bitmap
                // can be freed right after.
                IntPtr ip = map.GetHbitmap();

                BitmapSource bitmapSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(ip, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions()); ;
                DeleteObject(ip);
                map.Dispose();
                return bitmapSource;
            }
            catch (Exception ) { return null; }
        }
        #endregion
        /// <summary>
        /// Shows step 0, then pins the window 464 pixels in from the right of the work area and 120
        /// from the top; for a 1920-wide work area, Left becomes 1456.
        /// </summary>
        public UserGuiding_Page()
        {
            InitializeComponent();

            closeflag = false;

            UISwitch(0);
            double ileft = System.Windows.SystemParameters.WorkArea.Width;
            double itop = System.Windows.SystemParameters.WorkArea.Height;
            this.Left = ileft - 464; //424 + 24 +16;
            this.Top = 120;


            // The handler is attached here, but the timer is not started in the constructor.
            m_cartoontimer.Interval = eslaptimer;
            m_cartoontimer.Elapsed += M_cartoontimer_Elapsed;
        }

        /// <summary>
        /// Ends a slide the same way Storyboard_Completed does: it restores the PublicDefines flag,
        /// stops the timer and, on the UI thread, sets grd_run's stored Canvas.Left to (m_curstep -
        /// 1) * -394 before re-enabling navigation.
        /// </summary>
        private void M_cartoontimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            
            lock (m_lockobj)
            {
                PublicDefines.Instance.SetCBDtrue();

                m_cartoontimer.Stop();
                // Elapsed arrives off the UI thread, so the control changes and the flag reset are
                // queued to the Dispatcher; they run after the lock is released.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {

                    Canvas.SetLeft(grd_run, (m_curstep - 1) * -394);
                    Canvas.SetTop(grd_run, 0);
                    m_cartoonflag = true;
                    
                }
                ));
            }
            
        }
        /// <summary>
        /// Redraws the window for step iindex and stores it in m_curstep. It first resets the
        /// shared state: all four indicators go black at 0.2 opacity, the back button is enabled in
        /// blue and the QR image is hidden. The case for the step then highlights its own
        /// indicator. An index outside 0 to 3 still changes m_curstep but leaves only that reset
        /// state.
        /// </summary>
        private void UISwitch(int iindex)
        {
            this.Height = 560 + 143;
            m_curstep = iindex;
            string title = "";
            string body1 = "";
            string body2 = "";
            // TryFindResource looks the localized strings up in the application resources; a
            // missing key gives null rather than an exception.
            string basicnext = System.Windows.Application.Current.TryFindResource("userguid_11") as string;// "下一步";
            tb_next.Text = basicnext;
            this.btn_pre.IsEnabled = true;
            this.tb_body.Inlines.Clear();
            Run erun = new Run();
            erun.FontFamily = new FontFamily("FZLTHK GBK1 0");
            erun.FontSize = 12;
            erun.Foreground = new SolidColorBrush(Color.FromArgb(255, 0x0, 0x0, 0x0));

            this.bd_first.Background = new SolidColorBrush(Color.FromArgb(255, 0x0, 0x0, 0x0));
            this.bd_first.Opacity = 0.2;
            this.bd_sec.Background = new SolidColorBrush(Color.FromArgb(255, 0x0, 0x0, 0x0));
            this.bd_sec.Opacity = 0.2;
            this.bd_third.Background = new SolidColorBrush(Color.FromArgb(255, 0x0, 0x0, 0x0));
            this.bd_third.Opacity = 0.2;
            this.bd_forth.Background = new SolidColorBrush(Color.FromArgb(255, 0x0, 0x0, 0x0));
            this.bd_forth.Opacity = 0.2;
            this.btn_pre_text.Opacity = 1;
            this.btn_pre.Background = new SolidColorBrush(Color.FromArgb(255, 0x25, 0x9b, 0xe3));
            this.btn_pre_text.Foreground = new SolidColorBrush(Color.FromArgb(255, 0xff, 0xff, 0xff));
            img_qrcode.Visibility = Visibility.Hidden;
            switch (iindex)
            {
                case 0:
                    title = System.Windows.Application.Current.TryFindResource("userguid_6") as string;// "扫描二维码";
                    body1 = System.Windows.Application.Current.TryFindResource("userguid_7") as string;//"扫描下方二维码，获取使用教程";
                    body2 = "";
                    erun.Text = body1;
                    tb_body.Inlines.Add(erun);
                    tb_title.Text = title;
                    img_src.Source = new BitmapImage(new Uri(@"..\Resources\sl_userguid_3.png", UriKind.RelativeOrAbsolute));

                    // Step 0 has no previous step, so the back button is greyed out and disabled.
                    this.btn_pre.Background = new SolidColorBrush(Color.FromArgb(255, 0xcc, 0xcc, 0xcc));
                    this.btn_pre_text.Foreground = new SolidColorBrush(Color.FromArgb(255, 0x79, 0x79, 0x79));
                    this.btn_pre_text.Opacity = 0.3;
                    this.btn_pre.IsEnabled = false;
                    this.bd_first.Background = new SolidColorBrush(Color.FromArgb(255, 0x23, 0x96, 0xe2));
                    this.bd_first.Opacity = 1;
                    break;
                case 1:
                    title = System.Windows.Application.Current.TryFindResource("userguid_8") as string;//"玩转卫星导航";
                    body1 = System.Windows.Application.Current.TryFindResource("userguid_9") as string;//"1.点击启动按钮 2.在移动设备选择设备配对 3.开始体验卫星导航所有功能";
                    body2 = "";
                    erun.Text = body1;
                    tb_body.Inlines.Add(erun);
                    tb_title.Text = title;
                    img_src.Source = new BitmapImage(new Uri(@"..\Resources\sl_userguid_4.png", UriKind.RelativeOrAbsolute));
                    this.bd_sec.Background = new SolidColorBrush(Color.FromArgb(255, 0x23, 0x96, 0xe2));
                    this.bd_sec.Opacity = 1;
                    break;
                case 2:
                    // Step 2 adds a second run, underlined and in the link colour, whose click
                    // opens the tutorial address.
                    title = System.Windows.Application.Current.TryFindResource("userguid_3") as string;//"关于燃油统计";
                    body1 = System.Windows.Application.Current.TryFindResource("userguid_4") as string;//"燃油统计为测值，详情请参阅使用教程";
                    body2 = System.Windows.Application.Current.TryFindResource("userguid_5") as string;//"使用教程";
                    erun.Text = body1;
                    Run erun2 = new Run();
                    erun2.Text = body2;
                    erun2.FontFamily = new FontFamily("FZLTHK GBK1 0");
                    erun2.FontSize = 12;
                    erun2.FontWeight = TextBlock.GetFontWeight(tb_fuel);
                    erun2.TextDecorations = TextDecorations.Underline;
                    erun2.Foreground = new SolidColorBrush(Color.FromArgb(255, 0x23, 0x96, 0xe2));
                    erun2.MouseLeftButtonDown += Temprun2_MouseLeftButtonDown;
                    tb_body.Inlines.Add(erun);
                    tb_body.Inlines.Add(erun2);
                    tb_title.Text = title;
                    img_src.Source = new BitmapImage(new Uri(@"..\Resources\sl_userguid_2.png", UriKind.RelativeOrAbsolute));

                    // The English address is the default; the Chinese one is used only when the
                    // stored language flag equals zh_CN. Temprun2_MouseLeftButtonDown and
                    // img_qrcode_MouseEnter make the same choice.
                    string changurl = ConfigManager.Instance.GetEnUrl();
                    if ((int)ConfigManager.em_LanguageSetting.zh_CN == ConfigManager.Instance.GetLanguageFlag())
                    {
                        changurl = ConfigManager.Instance.GetZhUrl();
                    }

                    // Encodes that address as a 65 by 65 QR image; an empty address leaves the
                    // source null.
                    img_qrcode.Source = createQRCode(changurl, 65, 65);
                    grd_cl_03.SerQrCode();
                    this.bd_third.Background = new SolidColorBrush(Color.FromArgb(255, 0x23, 0x96, 0xe2));
                    this.bd_third.Opacity = 1;
                    break;
                case 3:
                    title = System.Windows.Application.Current.TryFindResource("userguid_1") as string;//"设备使用方法";
                    body1 = System.Windows.Application.Current.TryFindResource("userguid_2") as string;//"以下是MateTrans车手机互联，智能信息系统查看";
                    body2 = "";
                    erun.Text = body1;
                    tb_body.Inlines.Add(erun);
                    tb_title.Text = title;
                    img_src.Source = new BitmapImage(new Uri(@"..\Resources\sl_userguid_1.png", UriKind.RelativeOrAbsolute));

                    // On the last step the next button reads as the finish text; btn_next_Click
                    // and NextGo close the window from this step.
                    basicnext = System.Windows.Application.Current.TryFindResource("userguid_12") as string;//"完成";
                    tb_next.Text = basicnext;
                    this.bd_forth.Background = new SolidColorBrush(Color.FromArgb(255, 0x23, 0x96, 0xe2));
                    this.bd_forth.Opacity = 1;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Opens the language-specific tutorial address with Process.Start, letting the shell
        /// choose the program; any failure is swallowed.
        /// </summary>
        private void Temprun2_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                string changurl = ConfigManager.Instance.GetEnUrl();
                if ((int)ConfigManager.em_LanguageSetting.zh_CN == ConfigManager.Instance.GetLanguageFlag())
                {
                    changurl = ConfigManager.Instance.GetZhUrl();
                }

                Process.Start(changurl);
            }
            catch 
            {
                ///ignore ...
            }
        }

        /// <summary>
        /// Steps back without animation. At step 0 nothing happens, and UISwitch also disables the
        /// button there.
        /// </summary>
        private void btn_pre_Click(object sender, RoutedEventArgs e)
        {
            if (m_curstep == 0)
            {

            }
            else
            {
                int itvalue = m_curstep - 1;
                UISwitch(itvalue);
            }
        }

        /// <summary>
        /// At step 3, clears the first-launch setting and closes with closeflag set, so the
        /// application keeps running; otherwise moves to the next step without animation.
        /// </summary>
        private void btn_next_Click(object sender, RoutedEventArgs e)
        {
            

            if (m_curstep == 3)
            {
                ConfigManager.Instance.SetFirstLaunch(0);
                closeflag = true;
                this.Close();
            }
            else
            {
                int itvalue = m_curstep + 1;
                UISwitch(itvalue);
            }
        }

        #region Click Event
        /// <summary>
        /// Closes the guide without changing the first-launch setting. closeflag stops
        /// Window_Closed from shutting the application down.
        /// </summary>
        private void Skip_Event(object sender, MouseButtonEventArgs e)
        {
            this.Cursor = Cursors.Arrow;
            closeflag = true;
            this.Close();
        }
        private void Rectangle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws unless the left button is down, so the exception is swallowed
                // instead of ending the handler with an error.
                DragMove();
            }
            catch (Exception) { }
        }
        private void img_close_MouseEnter(object sender, MouseEventArgs e)
        {
            img_close.Source = new BitmapImage(new Uri(@"..\Resources\SL_CLOSE_UG_ON.png", UriKind.RelativeOrAbsolute));
        }

        private void img_close_MouseLeave(object sender, MouseEventArgs e)
        {

            img_close.Source = new BitmapImage(new Uri(@"..\Resources\SL_CLOSE_UG_NORMAL.png", UriKind.RelativeOrAbsolute));
        }

        private void img_close_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            img_close.Source = new BitmapImage(new Uri(@"..\Resources\SL_CLOSE_UG_Click.png", UriKind.RelativeOrAbsolute));
        }

        /// <summary>
        /// Restores the hover image and then shuts down the whole application: it releases the tray
        /// icon, disposes the application mutex and calls Shutdown. Any exception on the way is
        /// ignored.
        /// </summary>
        private void img_close_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {

            img_close.Source = new BitmapImage(new Uri(@"..\Resources\SL_CLOSE_UG_ON.png", UriKind.RelativeOrAbsolute));

            try
            {
                NotifyIconManager.Instance.Release();
                App.DisposeMutex();
                App.Current.Shutdown();
            }
            catch (Exception) { }
        }

        private void img_minsize_MouseEnter(object sender, MouseEventArgs e)
        {
            img_minsize.Source = new BitmapImage(new Uri(@"..\Resources\SL_MIN_UG_ON.png", UriKind.RelativeOrAbsolute));
        }

        private void img_minsize_MouseLeave(object sender, MouseEventArgs e)
        {
            img_minsize.Source = new BitmapImage(new Uri(@"..\Resources\SL_MIN_UG_NORMAL.png", UriKind.RelativeOrAbsolute));
        }
        private void img_minsize_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            img_minsize.Source = new BitmapImage(new Uri(@"..\Resources\SL_MIN_UG_Click.png", UriKind.RelativeOrAbsolute));
        }

        private void img_minsize_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            img_minsize.Source = new BitmapImage(new Uri(@"..\Resources\SL_MIN_UG_ON.png", UriKind.RelativeOrAbsolute));
            this.WindowState = WindowState.Minimized;
        }


        #endregion


        #region MouseEvenet

        /// <summary>
        /// Resets both pointer flags to 0 and stores them in the Border's Tag; the matching
        /// MouseLeftButtonUp handler casts that Tag back, so it relies on this having run first.
        /// </summary>
        private void btn_pre_MouseEnter(object sender, EventArgs e)
        {
            btn_pre.Opacity = 0.85;

            MouseAndTouch emstruct = new MouseAndTouch();
            emstruct.mouseflag = 0;
            emstruct.touchflag = 0;
            ((Border)sender).Tag = emstruct;
        }
        private void btn_pre_MouseLeave(object sender, EventArgs e)
        {
            btn_pre.Opacity = 1;

        }
        private void btn_pre_MouseLeftButtonDown(object sender, EventArgs e)
        {
            btn_pre.Opacity = 0.7;

        }
        /// <summary>
        /// Handles both mouse and touch release, told apart by the runtime type name of the
        /// arguments. If the object read from Tag has both flags set, the press is treated as a
        /// duplicate: it restores opacity and goes no further. Otherwise it calls PreGo. Nothing
        /// happens while a slide animation is running.
        /// </summary>
        private void btn_pre_MouseLeftButtonUp(object sender, EventArgs e)
        {

            if (m_cartoonflag)
            {
                btn_pre.Opacity = 0.85;

                MouseAndTouch emstruct = (MouseAndTouch)((Border)sender).Tag;
                var emargstype = e.GetType();
                if (emargstype.Name.Equals("TouchEventArgs"))
                {
                    emstruct.touchflag = 1;
                }
                else if (emargstype.Name.Equals("MouseButtonEventArgs"))
                {
                    emstruct.mouseflag = 1;
                }

                if (1 == emstruct.mouseflag && 1 == emstruct.touchflag)
                {
                    btn_pre.Opacity = 1;
                    return;
                }

                this.PreGo();
            }
        }

        /// <summary>
        /// Same flag setup as btn_pre_MouseEnter, with each pointer event traced through the shared
        /// logger.
        /// </summary>
        private void btn_next_MouseEnter(object sender, EventArgs e)
        {
            btn_next.Opacity = 0.85;

            MouseAndTouch emstruct = new MouseAndTouch();
            emstruct.mouseflag = 0;
            emstruct.touchflag = 0;
            ((Border)sender).Tag = emstruct;
            CoffeeShare.Common.Logger.Instance.Error("Enter", "InitFlag");
        }
        private void btn_next_MouseLeave(object sender, EventArgs e)
        {
            btn_next.Opacity = 1;
            CoffeeShare.Common.Logger.Instance.Error("Leave", "Leave");

        }
        private void btn_next_MouseLeftButtonDown(object sender, EventArgs e)
        {
            btn_next.Opacity = 0.7;
            CoffeeShare.Common.Logger.Instance.Error("Down", "Down");

        }

        /// <summary>
        /// Mirrors btn_pre_MouseLeftButtonUp for the next button, but ends in NextGo, which at step
        /// 3 closes the guide instead of sliding.
        /// </summary>
        private void btn_next_MouseLeftButtonUp(object sender, EventArgs e)
        {

            if (m_cartoonflag)
            {
                btn_next.Opacity = 0.85;

                MouseAndTouch emstruct = (MouseAndTouch)((Border)sender).Tag;
                var emargstype = e.GetType();
                if (emargstype.Name.Equals("TouchEventArgs"))
                {
                    emstruct.touchflag = 1;
                    CoffeeShare.Common.Logger.Instance.Error("Up", "TouchEventArgs");
                }
                else if (emargstype.Name.Equals("MouseButtonEventArgs"))
                {
                    emstruct.mouseflag = 1;
                    CoffeeShare.Common.Logger.Instance.Error("Up", "MouseButtonEventArgs");
                }

                if (1 == emstruct.mouseflag && 1 == emstruct.touchflag)
                {
                    
                    btn_next.Opacity = 1; 
                    CoffeeShare.Common.Logger.Instance.Error("Up", "Both");
                    return;
                }
                this.NextGo();
            }
        }
        /// <summary>
        /// Moves one step back with a slide. It returns at step 0, blocks navigation, redraws for
        /// the new step and moves grd_run's Canvas.Left 394 pixels to the right. For example, going
        /// from step 2 to step 1 sets Left to 0 and animates it from 0 to 394 over 160 ms.
        /// </summary>
        public void PreGo()
        {

            if (m_curstep <= 0) return;
            lock (m_lockobj)
            {
                // Only the flag change is under the lock; the redraw and the animation setup below
                // run outside it, on the UI thread.
                m_cartoonflag = false;
            }
            

            int itvalue = m_curstep - 1;
            UISwitch(itvalue);
            Canvas.SetLeft(grd_run, (m_curstep - 1) * -394);
            Canvas.SetTop(grd_run, 0);

            Point pt = new Point();
            pt.X = Canvas.GetLeft(grd_run);
            pt.Y = Canvas.GetTop(grd_run);

            double istoryboardtime = eslaptimer;

            Storyboard storyboard = new Storyboard();
            // Each call makes a new storyboard and attaches Storyboard_Completed to it; that
            // handler is what sets m_cartoonflag back to true.
            storyboard.Completed += Storyboard_Completed;

            DoubleAnimation moveAnimation = new DoubleAnimation(Canvas.GetLeft(grd_run), Canvas.GetLeft(grd_run) + 394, new Duration(TimeSpan.FromMilliseconds(istoryboardtime)));

            Storyboard.SetTarget(moveAnimation, grd_run);
            Storyboard.SetTargetProperty(moveAnimation, new PropertyPath("(Canvas.Left)"));
            storyboard.Children.Add(moveAnimation);
            


            // The PublicDefines flag is cleared for the slide and set again by
            // Storyboard_Completed or the timer handler.
            PublicDefines.Instance.SetCBDfalse();
            // Compose layers this animation on top of any one still running on Canvas.Left instead
            // of replacing it.
            storyboard.Begin(grd_run, HandoffBehavior.Compose);

            

        }
        /// <summary>
        /// Runs when a slide storyboard finishes. It restores the PublicDefines flag, stops the
        /// timer and queues a Dispatcher call that sets grd_run's stored Canvas.Left and top and
        /// re-enables navigation.
        /// </summary>
        private void Storyboard_Completed(object sender, EventArgs e)
        {
           
            lock (m_lockobj)
            {
                PublicDefines.Instance.SetCBDtrue();
                m_cartoontimer.Stop();
                this.Dispatcher.BeginInvoke(new Action(() =>
                {

                    Canvas.SetLeft(grd_run, (m_curstep - 1) * -394);
                    Canvas.SetTop(grd_run, 0);
                    m_cartoonflag = true;
                    
                }
                ));
            }
        }
        /// <summary>
        /// Moves one step forward with a slide, or finishes the guide at step 3. For example, going
        /// from step 1 to step 2 sets Left to (2 - 1) * -394 = -394, then animates it to -788 over
        /// 160 ms. A value above 3 does nothing.
        /// </summary>
        public void NextGo()
        {
            if (m_curstep < 3)
            {
                lock (m_lockobj)
                {
                    m_cartoonflag = false;
                }
                int itvalue = m_curstep + 1;

                UISwitch(itvalue);

                Canvas.SetLeft(grd_run, (m_curstep-1) * -394);
                Canvas.SetTop(grd_run, 0);

                Point pt = new Point();
                pt.X = Canvas.GetLeft(grd_run);
                pt.Y = Canvas.GetTop(grd_run);

                double istoryboardtime = eslaptimer;

                Storyboard storyboard = new Storyboard();
                storyboard.Completed +=    Storyboard_Completed;

                DoubleAnimation moveAnimation = new DoubleAnimation(Canvas.GetLeft(grd_run), Canvas.GetLeft(grd_run) - 394, new Duration(TimeSpan.FromMilliseconds(istoryboardtime)));
                
                Storyboard.SetTarget(moveAnimation, grd_run);
                Storyboard.SetTargetProperty(moveAnimation, new PropertyPath("(Canvas.Left)"));
                storyboard.Children.Add(moveAnimation);

                PublicDefines.Instance.SetCBDfalse();
                storyboard.Begin(grd_run, HandoffBehavior.Compose);

            }
            else if (m_curstep == 3)
            {
                // Same finish as btn_next_Click: it clears the first-launch setting and closes
                // with closeflag set, so Window_Closed does not end the application.
                ConfigManager.Instance.SetFirstLaunch(0);
                closeflag = true;
                this.Close();
            }
        }

        /// <summary>
        /// Every close path in this class sets closeflag first, so a close that did not set it (for
        /// example, one from the system) shuts the whole application down. Exceptions from Shutdown
        /// are ignored.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            try
            {
                if (!closeflag)
                {
                    App.Current.Shutdown();
                }
            }
            catch (Exception) { }
        }

        private void grd_mainbody_TouchEnter(object sender, TouchEventArgs e)
        {
            TouchPoint touch = e.GetTouchPoint(grd_mainbody);
            m_startpoint = touch.Position;
        }

        /// <summary>
        /// Treats the touch as a swipe by the horizontal distance alone: rightwards goes back,
        /// leftwards goes forward, and no movement does nothing. For example, start X 300 and end X
        /// 120 give -180, which calls NextGo. Ignored while a slide is running.
        /// </summary>
        private void grd_mainbody_TouchLeave(object sender, TouchEventArgs e)
        {
            TouchPoint touch = e.GetTouchPoint(grd_mainbody);
            Point _end = touch.Position;
            if (m_cartoonflag)
            {

                if (_end.X - m_startpoint.X > 0)
                {
                    
                    this.PreGo();
                }
                else if (_end.X - m_startpoint.X < 0)
                {
                    this.NextGo();
                }
                return;
            }
        }
        #endregion

        /// <summary>
        /// Fills the shared QR popup from PublicDefines with the language-specific address and
        /// shows it 424 pixels left of this window's default spot, at Top 140. With a 1920-wide
        /// work area, Left is 1920 - 464 - 424 = 1032.
        /// </summary>
        private void img_qrcode_MouseEnter(object sender, MouseEventArgs e)
        {
            string changurl = ConfigManager.Instance.GetEnUrl();
            if ((int)ConfigManager.em_LanguageSetting.zh_CN == ConfigManager.Instance.GetLanguageFlag())
            {
                changurl = ConfigManager.Instance.GetZhUrl();
            }
            PublicDefines.Instance.m_qrcodepage.SetQRCode(changurl);
            double ileft = System.Windows.SystemParameters.WorkArea.Width;
            double itop = System.Windows.SystemParameters.WorkArea.Height;
            double w = PublicDefines.Instance.m_qrcodepage.ActualWidth;
            double h = PublicDefines.Instance.m_qrcodepage.ActualHeight;
            PublicDefines.Instance.m_qrcodepage.Left = ileft - 464 - 424; //424 + 24 +16;
            PublicDefines.Instance.m_qrcodepage.Top = 120+20;
            PublicDefines.Instance.m_qrcodepage.Show();
            // The same position is assigned again after Show, so the popup stays at these
            // coordinates whatever Show does to them.
            PublicDefines.Instance.m_qrcodepage.Left = ileft - 464 - 424; //424 + 24 +16;
            PublicDefines.Instance.m_qrcodepage.Top = 120 + 20;
        }

        /// <summary>
        /// Hides the shared popup instead of closing it, so img_qrcode_MouseEnter can show the same
        /// instance again.
        /// </summary>
        private void img_qrcode_MouseLeave(object sender, MouseEventArgs e)
        {
            PublicDefines.Instance.m_qrcodepage.Hide();
        }

        private void TextBlock_MouseEnter(object sender, MouseEventArgs e)
        {
            this.Cursor = Cursors.Hand;
        }
        private void TextBlock_MouseLeave(object sender, MouseEventArgs e)
        {
            this.Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// An HwndSource exists only after the window has a handle, which is why the message hook
        /// is added on Loaded rather than in the constructor.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            (HwndSource.FromVisual(this) as HwndSource).AddHook(WndProc);   //就这一句是增加钩子函数。
        }

        /// <summary>
        /// Looks only at WM_COPYDATA. It copies the COPYDATASTRUCT that lParam points to into the
        /// helper's managed struct, and when its text is exactly "moreprocess" it restores and
        /// shows this window. Every other message passes through with handled left unchanged.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == ProcessMessageHelper.WM_COPYDATA)  //这个就是判断是否是第二次打开的程序发送过来的激活窗口的命令（如果没有别的窗口也发送了这个命令这个语句会很安全）
            {
                AlraTro.DataLayer.ProcessMessageHelper.CopyDataStruct cds = (AlraTro.DataLayer.ProcessMessageHelper.CopyDataStruct)
                          Marshal.PtrToStructure(lParam, typeof(AlraTro.DataLayer.ProcessMessageHelper.CopyDataStruct));
                string message = cds.lpData;
                if (message.Equals("moreprocess"))
                {
                    this.WindowState = WindowState.Normal;
                    this.Show();
                }
            }
            return hwnd;

        }

        private void Rectangle_TouchDown(object sender, TouchEventArgs e)
        {
            this.m_touchflag = true;
        }

        /// <summary>
        /// Keeps a mouse-dragged window near the work area: Left stays between -10 and width - 394,
        /// and Top between -10 and height - 703. A touch drag is skipped here and clamped in
        /// Rectangle_TouchUp instead.
        /// </summary>
        private void Rectangle_MouseMove(object sender, MouseEventArgs e)
        {
            if (!m_touchflag)
            {
                double Width = System.Windows.SystemParameters.WorkArea.Width;
                double Height = System.Windows.SystemParameters.WorkArea.Height;
                double mainwidth = 394;
                // The clamp height is the window height, 560 + 143 (703).
                double mainheight = 560 + 143;
                if (this.Left <= -10)
                {
                    this.Left = -10;
                }
                if (this.Top <= -10)
                {
                    this.Top = -10;
                }
                if (this.Left >= Width - mainwidth)
                {
                    this.Left = Width - mainwidth;
                }
                if (this.Top >= Height - mainheight)
                {
                    this.Top = Height - mainheight;
                }
            }
        }

        /// <summary>
        /// Ends a touch drag and applies the same clamp once. For example, on a 1920 by 1080 work
        /// area a Top of 500 becomes 1080 - 703 = 377, and a Left of 1700 becomes 1920 - 394 =
        /// 1526.
        /// </summary>
        private void Rectangle_TouchUp(object sender, TouchEventArgs e)
        {
            this.m_touchflag = false;
            double Width = System.Windows.SystemParameters.WorkArea.Width;
            double Height = System.Windows.SystemParameters.WorkArea.Height;
            double mainwidth = 394;
            double mainheight = 560 + 143;
            if (this.Left <= -10)
            {
                this.Left = -10;
            }
            if (this.Top <= -10)
            {
                this.Top = -10;
            }
            if (this.Left >= Width - mainwidth)
            {
                this.Left = Width - mainwidth;
            }
            if (this.Top >= Height - mainheight)
            {
                this.Top = Height - mainheight;
            }
        }
    }
}
