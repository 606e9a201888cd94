/*
 * Displays one menu entry. It keeps the data passed to SetTitle and shows its name, with the arrow
 * image visible by default. On left-button release, a level-0 entry logs the event and asks
 * MainWindow to switch to the connected page with argument 0. Any release then reloads
 * TitleMenu.Current, leaving only the root entry.
 */
using AlraTro.DataLayer;
using CoffeeShare.Common;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AlraTro.Views
{
    /// <summary>
    /// TitleMenuCell.xaml 的交互逻辑
    /// </summary>
    public partial class TitleMenuCell : UserControlBase
    {
        /// <summary>
        /// Holds whatever SetTitle last stored, and the release handler reads its level. It is only
        /// meaningful once SetTitle has run.
        /// </summary>
        TiTleMenuCellStruct m_thisstruct;
        public TitleMenuCell()
        {
            InitializeComponent();
            ShowArrow(true);
        }

        public void SetTitle(TiTleMenuCellStruct tmc)
        {
            m_thisstruct = tmc;
            this.tb_title.Text = tmc.foldercell_name;
        }

        public void ShowArrow(bool flag)
        {
            if (flag)
            {
                img_arw.Visibility = Visibility.Visible;
            }
            else
            {
                this.img_arw.Visibility = Visibility.Collapsed;
            }
        }

        private void bd_main_MouseEnter(object sender, MouseEventArgs e)
        {
        }

        private void bd_main_MouseLeave(object sender, MouseEventArgs e)
        {
        }

        private void bd_main_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// ReLoadMenu removes this cell from the menu as well, so nothing should use the cell
        /// afterwards. TitleMenu.Current must already have been set by a constructed TitleMenu.
        /// </summary>
        private void bd_main_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (m_thisstruct.foldercell_level == 0)
            {
                 Logger.Instance.Info("FileBrowsePage:ImgBack_MouseUp", "ImgBack_MouseUp Root Folder");
                 MainWindow.Current.UISwitch((int)MainWindow.em_pages.em_connected, 0);
            }
            TitleMenu.Current.ReLoadMenu();
        }
    }
}
