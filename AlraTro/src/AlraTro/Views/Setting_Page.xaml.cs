/*
 * Drives a settings window: it reads stored options from ConfigManager into switches and combo
 * boxes when the window is built, and writes each option back as soon as the user changes it. Four
 * side tiles (connect, hotspot, about, licence) each show one of four content grids, and
 * m_curselection holds the chosen tile. The tile mouse handlers and SwitchSelection share that
 * field to pick each tile's background. The licence text is loaded from an RTF file next to the
 * executable and can be scrolled by touch. The update check starts on a button click and reports
 * its result through toasts or an upgrade dialog.
 */
using CoffeeShare.Common;
using SylaNia.DataLayer;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace AlraTro.Views
{
    /// <summary>
    /// Setting_Page.xaml 的交互逻辑
    /// </summary>
    public partial class Setting_Page : WindowBase
    {
        /// <summary>
        /// Vertical offset that the touch handlers ask the licence box to scroll to. It is kept
        /// apart from the box's own VerticalOffset and is never allowed below 0.
        /// </summary>
        public double m_scrollprex = 0;
        /// <summary>
        /// Replaces the whole content of rtb with RTF read from a file in the application base
        /// directory. A missing or unreadable file is caught here and its message logged, so the
        /// box keeps whatever content it had before.
        /// </summary>
        private void LoadTFR(RichTextBox rtb, string rtfFileName)
        {
            try
            {
                // Plain string joining, so rtfFileName should be relative to the base directory
                // and have no leading separator.
                string file = AppDomain.CurrentDomain.BaseDirectory + rtfFileName;

                // The range spans the entire document, so Load overwrites every existing block
                // rather than appending.
                TextRange tr = new TextRange(rtb.Document.ContentStart, rtb.Document.ContentEnd);

                using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read))
                {
                    tr.Load(fs, DataFormats.Rtf);
                }


            }
            catch (System.Exception ex)
            {
                Logger.Instance.Error("Setting_Page:LoadTFR", ex.Message);


            }
        }

        /// <summary>
        /// Stays -1 until InitUI calls SwitchSelection, so before that no tile counts as selected
        /// in the hover handlers.
        /// </summary>
        private int m_curselection = -1;       //当前焦点
        /// <summary>
        /// Values match the switch in SwitchSelection; SETTING_LICENCE takes 3 implicitly.
        /// </summary>
        enum selectitems
        {
            SETTING_CONNECT = 0,
            SETTING_HOTPOT = 1,
            SETTING_ABOUT = 2,
            SETTING_LICENCE
        };
        public Point m_startpoint;


        /// <summary>
        /// 设置界面
        /// </summary>
        public Setting_Page()
        {
            // Must run first: InitUI and the width code below use the named elements that this
            // call creates.
            InitializeComponent();

            InitUI();
            //License  本地加载License文件
            string filename = "License.rtf";
            // The RichTextBox is filled once here; a failed load leaves it in its default state.
            LoadTFR(tb_show_licence, filename);

            //设置连接管理文本长度
            FormattedText txtformatted = new FormattedText(this.tb_licence.Text,   //你的文本 
                       System.Globalization.CultureInfo.InvariantCulture,
                       FlowDirection.LeftToRight,
                       new Typeface("Arial,Microsoft YaHei".ToString()),           //字体 
                       15d,                          //大小               
                       Brushes.Black);            //颜色             
            // Measured width plus 40 of padding. The panel is only ever widened: text 180 wide
            // gives 220 > 207, so sp_first.Width becomes 220, while text 150 wide gives 190 and
            // the XAML width stays.
            double txtLength = txtformatted.WidthIncludingTrailingWhitespace + 40;
            if (txtLength > 207)
            {
                this.sp_first.Width = txtLength;
            }
            
           //设置版本检查更新文本长度
            FormattedText updatetxt = new FormattedText((String)Application.Current.TryFindResource("setting_upgrade_2"),   //你的文本 
                  System.Globalization.CultureInfo.InvariantCulture,
                  FlowDirection.LeftToRight,
                  new Typeface("Arial,Microsoft YaHei".ToString()),           //字体 
                  15d,                          //大小               
                  Brushes.Black);            //颜色             
            // No padding is added here. The button grows to the bare text width only when that
            // width exceeds 154.
            double updatetxtLength = updatetxt.WidthIncludingTrailingWhitespace;

            if (updatetxtLength > 154)
            {
                this.btn_checkforupdate.Width = updatetxtLength;
            }
        }

        /// <summary>
        /// 初始化设置数据
        /// </summary>
        public void InitUI()
        {
            //版本
            this.tb_version.Text = String.Format("{0}.{1}.{2}", Upgrade_dlg.GetAppVersion().Major, Upgrade_dlg.GetAppVersion().Minor, Upgrade_dlg.GetAppVersion().Build);
            // For this language setting the version parts are joined with dashes instead of dots,
            // e.g. 2.1.5 shows as 2-1-5.
            if (ConfigManager.Instance.CurrentLanguageSetting == ConfigManager.em_LanguageSetting.ar_sa)
            {   
                 this.tb_version.Text = String.Format("{0}-{1}-{2}", Upgrade_dlg.GetAppVersion().Major, Upgrade_dlg.GetAppVersion().Minor, Upgrade_dlg.GetAppVersion().Build);
            }

            //断开文件传输自动连接
            if (ConfigManager.Instance.GetAutoConnect() == 0)
            {
                // Stored 0 means off; any other stored value turns the switch on. The same mapping
                // is used for the next two switches.
                this.swt_btn_autoconnect.SetCurState(false);
            }
            else
            {
                this.swt_btn_autoconnect.SetCurState(true);
            }

            //控制流量
            if (ConfigManager.Instance.GetFlowWarning() == 0)
            {
                this.swt_btn.SetCurState(false);
               
            }
            else
            {
                this.swt_btn.SetCurState(true);
            }

            //自动连接开启的热点
            if (ConfigManager.Instance.GetOpenHotSpotCheck() == 0)
            {
                this.swt_btn_hotpot.SetCurState(false);
            }
            else
            {
                this.swt_btn_hotpot.SetCurState(true);
            }
           
            //流量设置
            switch (ConfigManager.Instance.GetFlowControl())
            {
                // Stored flow values 0 to 4 map to cmbi_1 through cmbi_5. Any other value, such as
                // -1 or 7, falls back to cmbi_1.
                case 0:
                    this.cmb_flow.SelectedItem = this.cmbi_1;
                    break;
                case 1:
                    this.cmb_flow.SelectedItem = this.cmbi_2;
                    break;
                case 2:
                    this.cmb_flow.SelectedItem = this.cmbi_3;
                    break;
                case 3:
                    this.cmb_flow.SelectedItem = this.cmbi_4;
                    break;
                case 4:
                    this.cmb_flow.SelectedItem = this.cmbi_5;
                    break;
                default:
                    this.cmb_flow.SelectedItem = this.cmbi_1;
                    break;
            }

            //关闭痛盘选项
            int closeFlage = ConfigManager.Instance.GetCloseFlage();
            // Only 0 and 1 are handled. Any other stored value leaves the combo box with its XAML
            // selection.
            if (1 == closeFlage)
            {
                this.cmb_close_switch.SelectedIndex = 1;
            }
            else if (0 == closeFlage)
            {
                this.cmb_close_switch.SelectedIndex = 0;
            }

            //关闭痛盘不再询问
            int closeWarnFlag = ConfigManager.Instance.GetCloseWarnFlag();
            // As with the close option, a stored value other than 0 or 1 leaves the switch
            // unchanged.
            if (1 == closeWarnFlag)
            {
                this.swt_btn_nomore.SetCurState(true);
            }
            else if (0 == closeWarnFlag)
            {
                this.swt_btn_nomore.SetCurState(false);
            }


            //默认设置——–连接设备
            this.SwitchSelection((int)selectitems.SETTING_CONNECT);
            // SwitchSelection clears every tile to the idle colour, so the selected tile's colour
            // has to be set afterwards. 145,193,231 is the same value the MouseLeave handlers use
            // for the selected tile.
            this.sp_connect.Background = new SolidColorBrush(Color.FromArgb(255, 145, 193, 231));

        }


        /// <summary>
        /// 选项切换
        /// </summary>
        /// <param name="iindex"></param>
        public void SwitchSelection(int iindex)
        {
            // Clears all tile colours and hides all four grids, then shows only the grid for
            // iindex. Tile colours are left to the caller. An index outside 0 to 3 is still stored
            // in m_curselection but leaves every grid hidden.
            ColorClear();
            this.m_curselection = iindex;
            this.SPLIT_CONNECT_GRD.Visibility = Visibility.Hidden;
            this.SPLIT_HOTPOT_GRD.Visibility = Visibility.Hidden;
            this.SPLIT_ABOUT_GRD.Visibility = Visibility.Hidden;
            this.SPLIT_LICENCE_GRD.Visibility = Visibility.Hidden;

            switch (iindex)
            {
                
                case (int)selectitems.SETTING_CONNECT:
                    {
                        this.SPLIT_CONNECT_GRD.Visibility = Visibility.Visible;
                        break;
                    }
                  
                case (int)selectitems.SETTING_HOTPOT:
                    {
                        this.SPLIT_HOTPOT_GRD.Visibility = Visibility.Visible;
                        break;
                    }
                    
                case (int)selectitems.SETTING_ABOUT:
                    {
                        this.SPLIT_ABOUT_GRD.Visibility = Visibility.Visible;
                        break;
                    }
                   
                case (int)selectitems.SETTING_LICENCE:
                    {
                        this.SPLIT_LICENCE_GRD.Visibility = Visibility.Visible;
                        break;
                    }
                   
                default:
                    break;

            }

        }

        /// <summary>
        /// 清色
        /// </summary>
        private void ColorClear()
        {
            // 242,242,242 is the idle colour that the MouseLeave handlers restore on unselected
            // tiles.
            this.sp_about.Background = new SolidColorBrush(Color.FromArgb(255, 242, 242, 242));
            this.sp_connect.Background = new SolidColorBrush(Color.FromArgb(255, 242, 242, 242));
            this.sp_hotpot.Background = new SolidColorBrush(Color.FromArgb(255, 242, 242, 242));
            this.sp_licence.Background = new SolidColorBrush(Color.FromArgb(255, 242, 242, 242));

        }

        /// <summary>
        /// Closes the window, whereas the close image's MouseLeftButtonUp only hides it.
        /// </summary>
        private void btn_close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// The tile handlers below share one colour scheme. Selected and hovered is 97,169,226;
        /// selected and not hovered is 145,193,231; unselected and hovered is 218,218,218;
        /// unselected and idle is 242,242,242; pressed is 194,194,194.
        /// </summary>
        private void sp_connect_MouseEnter(object sender, MouseEventArgs e)
        {
            if (this.m_curselection == (int)selectitems.SETTING_CONNECT)
            {
                this.sp_connect.Background = new SolidColorBrush(Color.FromArgb(255, 97, 169, 226));
            }
            else
            {
                this.sp_connect.Background = new SolidColorBrush(Color.FromArgb(255, 218, 218, 218));
            }
        }

        private void sp_connect_MouseLeave(object sender, MouseEventArgs e)
        {
            if (this.m_curselection == (int)selectitems.SETTING_CONNECT)
            {
                this.sp_connect.Background = new SolidColorBrush(Color.FromArgb(255, 145, 193, 231));
            }
            else
            {
                this.sp_connect.Background = new SolidColorBrush(Color.FromArgb(255, 242, 242, 242));
            }
        }

        private void sp_connect_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Shows the pressed colour whether or not the tile is already selected.
            this.sp_connect.Background = new SolidColorBrush(Color.FromArgb(255, 194, 194, 194));
        }

        private void sp_connect_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // SwitchSelection resets this tile to idle, so the hovered-selected colour is set
            // next, since the pointer is still over the tile on release.
            this.SwitchSelection((int)selectitems.SETTING_CONNECT);
            this.sp_connect.Background = new SolidColorBrush(Color.FromArgb(255, 97, 169, 226));
        }

        private void sp_hotpot_MouseEnter(object sender, MouseEventArgs e)
        {
            if (this.m_curselection == (int)selectitems.SETTING_HOTPOT)
            {
                this.sp_hotpot.Background = new SolidColorBrush(Color.FromArgb(255, 97, 169, 226));
            }
            else
            {
                this.sp_hotpot.Background = new SolidColorBrush(Color.FromArgb(255, 218, 218, 218));
            }
        }

        private void sp_hotpot_MouseLeave(object sender, MouseEventArgs e)
        {
            if (this.m_curselection == (int)selectitems.SETTING_HOTPOT)
            {
                this.sp_hotpot.Background = new SolidColorBrush(Color.FromArgb(255, 145, 193, 231));
            }
            else
            {
                this.sp_hotpot.Background = new SolidColorBrush(Color.FromArgb(255, 242, 242, 242));
            }
        }

        private void sp_hotpot_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.sp_hotpot.Background = new SolidColorBrush(Color.FromArgb(255, 194, 194, 194));
        }

        private void sp_hotpot_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Same order as the connect tile: select first, then colour, because SwitchSelection
            // clears every tile.
            this.SwitchSelection((int)selectitems.SETTING_HOTPOT);
            this.sp_hotpot.Background = new SolidColorBrush(Color.FromArgb(255, 97, 169, 226));
        }



        private void sp_about_MouseEnter(object sender, MouseEventArgs e)
        {
            if (this.m_curselection == (int)selectitems.SETTING_ABOUT)
            {
                this.sp_about.Background = new SolidColorBrush(Color.FromArgb(255, 97, 169, 226));
            }
            else
            {
                this.sp_about.Background = new SolidColorBrush(Color.FromArgb(255, 218, 218, 218));
            }
        }

        private void sp_about_MouseLeave(object sender, MouseEventArgs e)
        {
            if (this.m_curselection == (int)selectitems.SETTING_ABOUT)
            {
                this.sp_about.Background = new SolidColorBrush(Color.FromArgb(255, 145, 193, 231));
            }
            else
            {
                this.sp_about.Background = new SolidColorBrush(Color.FromArgb(255, 242, 242, 242));
            }
        }

        private void sp_about_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.sp_about.Background = new SolidColorBrush(Color.FromArgb(255, 194, 194, 194));
        }

        private void sp_about_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Same order as the other tiles: select first, then colour, because SwitchSelection
            // clears every tile.
            this.SwitchSelection((int)selectitems.SETTING_ABOUT);
            this.sp_about.Background = new SolidColorBrush(Color.FromArgb(255, 97, 169, 226));

        }

        private void sp_licence_MouseEnter(object sender, MouseEventArgs e)
        {
            if (this.m_curselection == (int)selectitems.SETTING_LICENCE)
            {
                this.sp_licence.Background = new SolidColorBrush(Color.FromArgb(255, 97, 169, 226));
            }
            else
            {
                this.sp_licence.Background = new SolidColorBrush(Color.FromArgb(255, 218, 218, 218));
            }
        }

        private void sp_licence_MouseLeave(object sender, MouseEventArgs e)
        {
            if (this.m_curselection == (int)selectitems.SETTING_LICENCE)
            {
                this.sp_licence.Background = new SolidColorBrush(Color.FromArgb(255, 145, 193, 231));
            }
            else
            {
                this.sp_licence.Background = new SolidColorBrush(Color.FromArgb(255, 242, 242, 242));
            }
        }

        private void sp_licence_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.sp_licence.Background = new SolidColorBrush(Color.FromArgb(255, 194, 194, 194));
        }

        private void sp_licence_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Same order as the other tiles: select first, then colour, because SwitchSelection
            // clears every tile.
            this.SwitchSelection((int)selectitems.SETTING_LICENCE);
            this.sp_licence.Background = new SolidColorBrush(Color.FromArgb(255, 97, 169, 226));
        }





        /// <summary>
        /// Lets the user drag the borderless window by this grid.
        /// </summary>
        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {

            try
            {
                // DragMove throws when the left button is no longer pressed. That exception is
                // swallowed so a late or odd click does nothing.
                this.DragMove();

            }
            catch (System.Exception)
            {


            }

        }

        private void img_close_MouseEnter(object sender, MouseEventArgs e)
        {
           // The close image swaps between hover, normal and pressed bitmaps, each loaded from a
           // path relative to the application.
           this.img_close.Source = new BitmapImage(
                new Uri(@"..\Resources\btn_close_on1.png", UriKind.RelativeOrAbsolute));

        }

        private void img_close_MouseLeave(object sender, MouseEventArgs e)
        {
            this.img_close.Source = new BitmapImage(
                new Uri(@"..\Resources\btn_close_normal1.png", UriKind.RelativeOrAbsolute));
        }

        private void img_close_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.img_close.Source = new BitmapImage(
                new Uri(@"..\Resources\btn_close_click1.png", UriKind.RelativeOrAbsolute));

        }

        private void img_close_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Restores the hover image before hiding, because the pointer is still over the image
            // on release.
            this.img_close.Source = new BitmapImage(
               new Uri(@"..\Resources\btn_close_on1.png", UriKind.RelativeOrAbsolute));

            // Hide keeps this window instance alive, unlike Close in btn_close_Click.
            Hide();
        }

      

        

      
        /// <summary>
        /// 信任网络及自动连接
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cb_TrustedNetwork_Checked(object sender, RoutedEventArgs e)
        {
            // This handler and the cb_connecthotpot pair write the same setting, so either control
            // turns it on or off.
            ConfigManager.Instance.SetOpenHotSpotCheck(1);
        }

        private void cb_TrustedNetwork_Unchecked(object sender, RoutedEventArgs e)
        {
            ConfigManager.Instance.SetOpenHotSpotCheck(0);
        }

        private void cb_connecthotpot_Checked(object sender, RoutedEventArgs e)
        {
           
            ConfigManager.Instance.SetOpenHotSpotCheck(1);

        }

        private void cb_connecthotpot_Unchecked(object sender, RoutedEventArgs e)
        {
            ConfigManager.Instance.SetOpenHotSpotCheck(0);

        }

        /// <summary>
        /// The five radio handlers write flow values 0 to 4, the same range that InitUI maps onto
        /// cmbi_1 through cmbi_5.
        /// </summary>
        private void rb_0_Click(object sender, RoutedEventArgs e)
        {
            ConfigManager.Instance.SetFlowControl(0);

        }

        private void rb_1_Click(object sender, RoutedEventArgs e)
        {
            ConfigManager.Instance.SetFlowControl(1);

        }

        private void rb_2_Click(object sender, RoutedEventArgs e)
        {
            ConfigManager.Instance.SetFlowControl(2);

        }

        private void rb_3_Click(object sender, RoutedEventArgs e)
        {
            ConfigManager.Instance.SetFlowControl(3);

        }

        private void rb_ever_Click(object sender, RoutedEventArgs e)
        {
            ConfigManager.Instance.SetFlowControl(4);

        }

        private void cb_autoconnect_Checked(object sender, RoutedEventArgs e)
        {
            ConfigManager.Instance.SetAutoConnect(1);

        }

        private void cb_autoconnect_Unchecked(object sender, RoutedEventArgs e)
        {
            ConfigManager.Instance.SetAutoConnect(0);

        }


        /// <summary>
        /// 版本检查更新
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btn_checkforupdate_Click(object sender, RoutedEventArgs e)
        {
            // The setting_upgrade_2 text is shown as a toast right away, before any result
            // arrives. The same resource sizes the button in the constructor.
            string message = Application.Current.TryFindResource("setting_upgrade_2") as string;
            ToastNotifyManager.Instance.ToastNotifyUser(string.Empty, message, null, "MateTrans", @"..\Resources\SL_ICON.png");

            // ManualChecked is set before the check starts, so it is already true when
            // OnFoundNewVersion or the upgrade dialog runs.
            Upgrade_dlg.ManualChecked = true;
            ConnectManagers.Instance.CheckUpdate(OnFoundNewVersion, Upgrade_dlg.GetAppVersion());
        }

        /// <summary>
        /// Result callback for CheckUpdate, handled in three cases: no info, a version that is not
        /// newer, and a newer version.
        /// </summary>
        private void OnFoundNewVersion(ContralChannelLibrary.UpgradeInfo info)
        {
            // Posts the work to this window's dispatcher, so the toasts and any dialog are created
            // on the UI thread whatever thread delivers the callback.
            this.Dispatcher.BeginInvoke(
                DispatcherPriority.Normal, new Action(delegate
            {
                if (info == null)
                {
                    string message = Application.Current.TryFindResource("setting_upgrade_7") as string;
                    ToastNotifyManager.Instance.ToastNotifyUser(string.Empty, message, null, "MateTrans", @"..\Resources\SL_ICON.png");
                    return;

                }


                // A version equal to the current one also counts as up to date. For example, 12
                // against VersionCode 12 shows the setting_upgrade_4 toast and opens no dialog.
                if (info.Version <= ConnectManagers.Instance.VersionCode)
                {
                    string message = Application.Current.TryFindResource("setting_upgrade_4") as string;
                    ToastNotifyManager.Instance.ToastNotifyUser(string.Empty, message, null, "MateTrans", @"..\Resources\SL_ICON.png");
                    return;
                }


                // Only one upgrade dialog is opened at a time; while one is showing, a newer
                // result is dropped.
                if (!Upgrade_dlg.Showing)
                {
                    Upgrade_dlg upgradedlg = new Upgrade_dlg(info);
                    upgradedlg.Show();
                }
            }));
        }



        /// <summary>
        /// 自动连接受控设备
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void swt_btn_autoconnect_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The switch state is stored through Convert.ToInt32. InitUI reads 0 as off and any
            // other value as on, so the two stay in step.
            ConfigManager.Instance.SetAutoConnect(Convert.ToInt32(swt_btn_autoconnect.GetCurState()));

        }


        private void swt_btn_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Stored the same way as the auto-connect switch, and read back by InitUI through
            // GetFlowWarning.
            ConfigManager.Instance.SetFlowWarning(Convert.ToInt32(swt_btn.GetCurState()));
            
        }

        private void cmb_flow_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

            // The raw index is stored, so it agrees with InitUI only while cmbi_1 to cmbi_5 sit at
            // indices 0 to 4 in that order. An empty selection stores -1, which InitUI later shows
            // as cmbi_1.
            ConfigManager.Instance.SetFlowControl(this.cmb_flow.SelectedIndex);
            // Each change of the flow value also resets the flow-control flag to 0.
            ConfigManager.Instance.SetFlowControlFlag(0);
        }

        /// <summary>
        /// 自动连接信任的热点
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void swt_btn_hotpot_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Same 0 or non-zero meaning that InitUI reads through GetOpenHotSpotCheck.
            ConfigManager.Instance.SetOpenHotSpotCheck(Convert.ToInt32(swt_btn_hotpot.GetCurState()));
           
        }

        private void cmb_close_switch_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
           // The null check skips the handler whenever the combo box field is not yet assigned.
           if(null != cmb_close_switch)
            { 
                // The index is stored directly, matching InitUI, which maps 0 and 1 back to
                // SelectedIndex.
                ConfigManager.Instance.SetCloseFlage(cmb_close_switch.SelectedIndex);
                FormattedText txtformatted = new FormattedText(
                    (cmb_close_switch.SelectedItem as ComboBoxItem).Content.ToString(),
                    System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    new Typeface("Arial,Microsoft YaHei"),    //字体 
                    17d,                          //大小               
                    Brushes.Black);            //颜色 
                // The text of the selected item is measured at size 17 so the box can fit it.
                double wid = txtformatted.WidthIncludingTrailingWhitespace;
                // Widths at or below the limit keep the box at 280. For example, text 250 wide
                // gives 270, so the width is 280; text 270 wide gives 290 > 280, so the width
                // becomes 300. The test adds 20 but the new width adds 30.
                if(wid + 20 > 280)
                {
                    cmb_close_switch.Width = wid + 30;
                }
                else
                {
                    cmb_close_switch.Width = 280;
                }
                
            }

        }

        /// <summary>
        /// 关闭时不再询问
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void swt_btn_nomore_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ConfigManager.Instance.SetCloseWarnFlag(Convert.ToInt32(swt_btn_nomore.GetCurState()));

        }

        private void tb_show_licence_TouchEnter(object sender, System.Windows.Input.TouchEventArgs e)
        {
          
            // Records where the touch began, as the reference point for the first TouchMove.
            this.m_startpoint = e.GetTouchPoint(this.tb_show_licence).Position;

            Logger.Instance.Error("TB_SHOW","Enter");
           
        }

        /// <summary>
        /// Scrolls the licence box by the vertical distance moved since the last touch event, then
        /// makes the current point the new reference. Moving the finger down scrolls toward the
        /// top, and moving it up scrolls toward the end.
        /// </summary>
        private void tb_show_licence_TouchMove(object sender, System.Windows.Input.TouchEventArgs e)
        {

            Point tp = e.GetTouchPoint(this.tb_show_licence).Position;


            // The distance is per event, not from the first touch, because m_startpoint moves on
            // every call.
            double dis = Math.Abs(tp.Y - this.m_startpoint.Y);

            if (tp.Y - this.m_startpoint.Y > 0)
            {
               
                // Example: with m_scrollprex at 50, moving from Y 100 to 130 gives dis 30, so the
                // offset becomes 20. A further move to 160 gives -10, which is clamped to 0, and
                // the box scrolls home.
                this.m_scrollprex -= dis;

                if (this.m_scrollprex < 0)
                {
                    this.m_scrollprex = 0;
                    this.tb_show_licence.ScrollToHome();
                }
                else
                {
                    this.tb_show_licence.ScrollToVerticalOffset(this.m_scrollprex);
                }


            }
            else if (tp.Y - this.m_startpoint.Y < 0)
            {
              
                var verticalOffset = this.tb_show_licence.VerticalOffset;//滚动条当前位置
                var viewportHeight = this.tb_show_licence.ViewportHeight;//TextBoxt的可视高度
                var extentHeight = this.tb_show_licence.ExtentHeight;//TextBoxt的全部高度
                // Once the viewport reaches the bottom of the content, the box is pinned to the
                // end and m_scrollprex is not increased further.
                if (verticalOffset + viewportHeight >= extentHeight)
                {
                    this.tb_show_licence.ScrollToEnd();
                }
                else
                {
                    this.m_scrollprex += dis;
                    this.tb_show_licence.ScrollToVerticalOffset(this.m_scrollprex);
                }

            }
            // Runs after both branches, and also when Y did not change, so horizontal-only moves
            // still advance the reference point.
            this.m_startpoint = tp;
        }
    }
}
