/*
 * Asks the user whether closing the main window should exit the application or minimize it, and
 * whether to stop asking. When the dialog is constructed, the two radio buttons and the checkbox
 * are loaded from the ConfigManager flags. Each toggle writes its choice straight back, so the
 * settings are saved before OK is pressed. OK hides this dialog and then closes or minimizes
 * MainWindow.Current, depending on the close radio button. The quit button and the image close
 * button only dismiss the dialog. Once the window has loaded, its height is computed from the
 * measured text rows.
 */
using SylaNia.DataLayer;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using AlraTro;

namespace AlraTro.Views
{
    /// <summary>
    /// CloseWarn.xaml 的交互逻辑
    /// </summary>
    public partial class CloseWarn : WindowBase
    {
        public CloseWarn()
        {
            InitializeComponent();

            // Runs after InitializeComponent because it sets the named controls. Setting IsChecked
            // here raises the Checked handlers, which write the same flag values back to the
            // config.
            InitUI();
        }

        /// <summary>
        /// 初始化界面
        /// </summary>
        void InitUI()
        {
            int iCloseFlag = ConfigManager.Instance.GetCloseFlage();
            // A close flag of 1 selects exit and 0 selects minimize; any other value leaves the
            // radio buttons as the XAML set them.
            if (1 == iCloseFlag)
            {
                this.rb_close.IsChecked = true;
                this.rb_min.IsChecked = false;
            }
            else if (0 == iCloseFlag)
            {
                this.rb_close.IsChecked = false;
                this.rb_min.IsChecked = true;
            }

            int iCloseWarnFlag = ConfigManager.Instance.GetCloseWarnFlag();
            // A warn flag of 1 ticks the do-not-ask-again box and 0 clears it; anything else
            // leaves the XAML default.
            if (1 == iCloseWarnFlag)
            {
                this.ck_nomore.IsChecked = true;
            }
            else if (0 == iCloseWarnFlag)
            {
                this.ck_nomore.IsChecked = false;
            }

        }

        private void rb_min_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                // The null check covers the handler firing while InitializeComponent is still
                // connecting named fields. Unchecking rb_close raises rb_close_Unchecked, which
                // writes 0 again, so both paths agree.
                if (null != rb_close)
                {
                    this.rb_close.IsChecked = false;
                    ConfigManager.Instance.SetCloseFlage(0);
                }
            }
            catch (Exception ex)
            {
            }
        }

        private void rb_min_Unchecked(object sender, RoutedEventArgs e)
        {
            try
            {
                // Keeps one option ticked by checking the other button. This re-enters
                // rb_close_Checked, which stores 1 a second time.
                if (null != rb_close)
                {
                    this.rb_close.IsChecked = true;
                    ConfigManager.Instance.SetCloseFlage(1);
                }
            }
            catch (Exception ex)
            {
            }
        }

        private void rb_close_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                if (null != rb_min)
                {
                    this.rb_min.IsChecked = false;
                    ConfigManager.Instance.SetCloseFlage(1);
                }
            }
            catch (Exception ex)
            {
            }
        }

        private void rb_close_Unchecked(object sender, RoutedEventArgs e)
        {
            try
            {
                if (null != rb_min)
                {
                    this.rb_min.IsChecked = true;
                    ConfigManager.Instance.SetCloseFlage(0);
                }
            }
            catch (Exception ex)
            {
            }
        }

        private void ck_nomore_Checked(object sender, RoutedEventArgs e)
        {
            ConfigManager.Instance.SetCloseWarnFlag(1);
        }

        private void ck_nomore_Unchecked(object sender, RoutedEventArgs e)
        {
            ConfigManager.Instance.SetCloseWarnFlag(0);
        }

        private void btn_ok_Click(object sender, RoutedEventArgs e)
        {
            // Hiding first keeps the dialog off screen while the main window closes or minimizes;
            // Close follows once that call returns.
            this.Hide();
            if ((bool)this.rb_close.IsChecked)
            {
                MainWindow.Current.CloseThisMainWindow();
            }
            else
            {
                MainWindow.Current.MinSizeThisMainWindow();
            }
            this.Close();
        }

        private void btn_quit_Click(object sender, RoutedEventArgs e)
        {
            // Resets the do-not-ask flag so the prompt appears next time, and leaves the main
            // window as it is.
            ConfigManager.Instance.SetCloseWarnFlag(0);
            this.Close();
        }

        private void img_close_MouseEnter(object sender, MouseEventArgs e)
        {
            this.img_close.Source = new BitmapImage(new Uri("../Resources/closewarn_close_on.png", UriKind.RelativeOrAbsolute));
        }

        private void img_close_MouseLeave(object sender, MouseEventArgs e)
        {
            this.img_close.Source = new BitmapImage(new Uri("../Resources/closewarn_close_normal.png", UriKind.RelativeOrAbsolute));
        }

        private void img_close_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.img_close.Source = new BitmapImage(new Uri("../Resources/closewarn_close_click.png", UriKind.RelativeOrAbsolute));
        }

        private void img_close_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.img_close.Source = new BitmapImage(new Uri("../Resources/closewarn_close_on.png", UriKind.RelativeOrAbsolute));
            this.Close();
        }

        private void Rectangle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                this.DragMove();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// 窗口加载
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The fixed gaps add up to 119 (44+12+12+27+24). With rows measuring 20, 40, 30 and
            // 32, the height becomes 119+122 = 241.
            double hh = 44 + this.tb_r1.ActualHeight + 12 + this.tb_r2.ActualHeight + 12 + this.sp_r3.ActualHeight + 27 + 24 + this.grd_r4.ActualHeight;
            this.Height = hh;
        }

        /// <summary>
        /// 添加单击效果
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TextBlock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (false == this.rb_min.IsChecked.Value)
            {
                this.rb_min.IsChecked = true;
            }
        }

    }
}
