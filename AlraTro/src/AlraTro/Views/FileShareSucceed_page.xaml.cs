/*
 * Shows the content shared by the connected device on two tabs: six category tiles, each with a
 * file count, and a list of storages with their capacity text. LoadData rebuilds this view in
 * order: it clears the view, closes and reopens the share through FileShareManager, collects the
 * categories through a callback, and then binds the storages. NavigateCategory takes the same
 * mCritical section, so a tile opens nothing while a reload holds it. The dictionaries built by
 * Initialize map each category value to its count TextBlock and waiting GifImage. Every method
 * that sets or clears counts relies on them, so it needs the Loaded handler to have run first.
 * Dropped files are uploaded, and added or deleted files trigger Refresh, which re-reads the
 * counts from the CoffeeFile objects kept in mCategories.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Threading.Tasks;
using GifLib;

using AlraTro.Utils;
using CoffeeShare.Common;
using BelsaNex.Storage;
using SylaNia.DataLayer;

namespace AlraTro.Views
{
    public partial class FileShareSucceed_page : UserControlBase, ICoffeeFileChanged
    {
        /// <summary>
        /// 绑定分类取得各元素
        /// </summary>
        private Dictionary<uint, TextBlock> mDictCategoryNum;

        /// <summary>
        /// 绑定分类取得各waiting元素
        /// </summary>
        private Dictionary<uint, GifImage> mDictCategoryWaitImage;

        /// <summary>
        /// 临界区
        /// </summary>
        private CriticalSection mCritical = new CriticalSection();

        /// <summary>
        /// 各分类
        /// </summary>
        private List<CoffeeFile> mCategories = new List<CoffeeFile>();

        // 控制区域颜色选定用绘图刷
        private SolidColorBrush m_tabbkg = new SolidColorBrush(Color.FromArgb(0xFF, 0xF0, 0xF0, 0xF0));
        /// <summary>
        /// Plain background for the six category tiles, used by TabTo and TabOn to reset every
        /// tile. m_tabbkg above is the brush for both the border and the background of the one tile
        /// TabOn marks. Both brushes are assigned to the tiles as they are, not cloned per tile.
        /// </summary>
        private SolidColorBrush m_nmbkg = new SolidColorBrush(Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF));

        /// <summary>
        /// 存储容量描述格式
        /// </summary>
        private static string STR_STORAGE_CAP_DESCRIPTION = Application.Current.TryFindResource("storage_capacity_description_format") as string;

        /// <summary>
        /// Set by each constructor call, so it refers to the most recently created page.
        /// </summary>
        public static FileShareSucceed_page Current { get; private set; }

        /// <summary>
        /// The resource string STR_STORAGE_CAP_DESCRIPTION is read once, when the type is first
        /// used. It is null if the resource is missing or is not a string, and LoadStorages then
        /// leaves SpaceInfo as it was.
        /// </summary>
        public FileShareSucceed_page()
        {
            InitializeComponent();

            // Publishes this instance through the static Current property.
            Current = this;
            // The tile dictionaries are built on Loaded, not here. Clear and OnFailed, which walk
            // those dictionaries, therefore depend on the page having loaded.
            Loaded += new RoutedEventHandler(FileShareSucceed_page_Loaded);

            // Passes this page to FileShareManager as an ICoffeeFileChanged; OnFileAdded and
            // OnFileDeleted are the members that interface requires.
            FileShareManager.Instance.Register(this);
        }

        void FileShareSucceed_page_Loaded(object sender, RoutedEventArgs e)
        {
            // Initialize already ends with ShowCategories, so the following call repeats that same
            // reset to the categories tab.
            Initialize();
            ShowCategories();
        }

        /// <summary>
        /// 加载数据
        /// </summary>
        public void Load(bool bEncrypt)
        {
            Logger.Instance.Error("FileShareSucceed:Load", "start load");

            // LoadData is not awaited, so Load returns as soon as the reload reaches its first
            // await. Callers cannot tell from Load whether the share opened.
            LoadData(bEncrypt);
        }

        /// <summary>
        /// 加载数据
        /// </summary>
        private async Task LoadData(bool bEncrypt)
        {
            Logger.Instance.Error("FileShareSucceed:Load", "start load1");
            // A reload that cannot enter mCritical is skipped and logged, not queued. The return
            // comes before the try, so Exit in the finally runs only after a successful Enter.
            if (!mCritical.Enter())
            {
                Logger.Instance.Error("FileShareSucceed:LoadData", "can't get signal");
                return;
            }

            Logger.Instance.Error("FileShareSucceed:LoadData", "LoadData Start");
            try
            {
                // Clear only queues its work on the Dispatcher, so the UI reset runs whenever the
                // dispatcher gets to it. The share is closed and reopened in the meantime.
                Clear();

                Logger.Instance.Error("FileShareSucceed:LoadData", "LoadData Close");
                // 关闭
                await FileShareManager.Instance.Close();

                Logger.Instance.Error("FileShareSucceed:LoadData", "LoadData Open start");
                // 重新开启
                bool bOpened = await FileShareManager.Instance.OpenNew(bEncrypt);
                Logger.Instance.Error("FileShareSucceed:LoadData", "LoadData Open end");
                // The early return still passes through the finally block, which releases
                // mCritical.
                if (!bOpened)
                {
                    Logger.Instance.Error("FileShareSucceed:LoadData", "LoadData Open failed");
                    // The disconnect notice is sent only while the page is not collapsed, so a
                    // hidden page whose reopen fails stays silent.
                    if (Visibility != Visibility.Collapsed)
                    {
                        // 断开通知
                        NotifyCenter.Instance.NotifyMtpConnectionChanged(ConnectionState.DISCONNECTED);
                    }
                    return;
                }

                // This returns when NavigateCategories completes. Each category found is added by
                // its own dispatcher call, so counts may appear after the storages are bound.
                await LoadCategories();

                // 加载各存储
                await this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    // The awaited BeginInvoke makes LoadStorages finish before drops are enabled
                    // on the next line.
                    LoadStorages();
                }));

                // Drops stay off from Clear until the share has reopened and both categories and
                // storages were requested.
                GridDragArea.AllowDrop = true;
            }
            catch (Exception e)
            {
                // 断开通知
                NotifyCenter.Instance.NotifyMtpConnectionChanged(ConnectionState.DISCONNECTED);

                // Every failure in the sequence, Close and OpenNew included, is reported as a
                // disconnect and logged by message only.
                Logger.Instance.Error("ShareFileSuccessPage:LoadData", e.Message);
            }
            finally
            {
                Logger.Instance.Error("FileShareSucceed:LoadData", "LoadData Done");
                // Release here is what lets NavigateCategory and later reloads run again; a
                // missing Exit would block them.
                mCritical.Exit();
            }
        }

        /// <summary>
        /// 得到分类信息
        /// </summary>
        private async Task LoadCategories()
        {
            // 创建回调函数
            OnCoffeeFileReceived cb = new OnCoffeeFileReceived((f, token) =>
            {
                // A null category delivered to the callback is dropped without any trace.
                if (f == null)
                {
                    return;
                }

                // Additions to mCategories are queued on the page's Dispatcher, the same way
                // Clear, OnFailed and Refresh change or read it.
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    // 保存各分类及其个数
                    mCategories.Add(f);

                    // 设定此分类的个数及可见性
                    SetCategoriesNumText(f);
                }));
            });
            await FileShareManager.Instance.NavigateCategories(cb);
        }

        /// <summary>
        /// 加载各存储
        /// </summary>
        private void LoadStorages()
        {
            // Each call re-reads the storage list from FileShareManager and rebinds it. Refresh
            // uses this to update capacity text after an upload or a change.
            List<CoffeeStorage> lstStorage = FileShareManager.Instance.GetStorages();
            if (STR_STORAGE_CAP_DESCRIPTION != null)
            {
                foreach (CoffeeStorage item in lstStorage)
                {
                    // The format gets Total as {0} and Free as {1}.
                    item.SpaceInfo = string.Format(STR_STORAGE_CAP_DESCRIPTION, item.Total, item.Free);
                }
            }
            // Assigning a new list replaces whatever ItemsSource held, including the null set by
            // Clear or OnFailed.
            StorageList.ItemsSource = lstStorage;
        }

        /// <summary>
        /// 初始化
        /// </summary>
        private void Initialize()
        {
            // The null checks build each dictionary only once. A second Loaded event would
            // otherwise call Add with the same keys and throw ArgumentException.
            if (mDictCategoryNum == null)
            {
                mDictCategoryNum = new Dictionary<uint, TextBlock>();
                // Keys are the category enum cast to uint, because incoming categories are matched
                // by comparing them with CoffeeFile.Handle.
                mDictCategoryNum.Add((uint)CoffeeFileCategory.CATEGORY_APPLICATION, this.Tbk_App_Num);
                mDictCategoryNum.Add((uint)CoffeeFileCategory.CATEGORY_PICTURE, this.Tbk_Pic_Num);
                mDictCategoryNum.Add((uint)CoffeeFileCategory.CATEGORY_VIDEO, this.Tbk_Video_Num);
                mDictCategoryNum.Add((uint)CoffeeFileCategory.CATEGORY_DOCUMENT, this.Tbk_Document_Num);
                mDictCategoryNum.Add((uint)CoffeeFileCategory.CATEGORY_COMPRESS, this.Tbk_Compress_Num);
                mDictCategoryNum.Add((uint)CoffeeFileCategory.CATEGORY_AUDIO, this.Tbk_Audio_Num);
            }

            if (mDictCategoryWaitImage == null)
            {
                // Uses the same six keys as mDictCategoryNum. SetCategoriesNumText relies on this
                // when it indexes this dictionary after checking only the other one.
                mDictCategoryWaitImage = new Dictionary<uint, GifImage>();
                mDictCategoryWaitImage.Add((uint)CoffeeFileCategory.CATEGORY_APPLICATION, this.Img_App_Waiting);
                mDictCategoryWaitImage.Add((uint)CoffeeFileCategory.CATEGORY_PICTURE, this.Img_Pic_Waiting);
                mDictCategoryWaitImage.Add((uint)CoffeeFileCategory.CATEGORY_VIDEO, this.Img_Video_Waiting);
                mDictCategoryWaitImage.Add((uint)CoffeeFileCategory.CATEGORY_DOCUMENT, this.Img_Document_Waiting);
                mDictCategoryWaitImage.Add((uint)CoffeeFileCategory.CATEGORY_COMPRESS, this.Img_Zip_Waiting);
                mDictCategoryWaitImage.Add((uint)CoffeeFileCategory.CATEGORY_AUDIO, this.Img_Sound_Waiting);
            }

            ShowCategories();
        }

        /// <summary>
        /// 设定分类个数显示
        /// </summary>
        /// <param name="f">分类</param>
        private void SetCategoriesNumText(CoffeeFile f)
        {
            // ChildNum 12, for example, gives the text "(12)".
            string strNum = string.Format("({0})", f.BasicProperties.ChildNum);
            // A category whose Handle matches none of the six tiles is kept in mCategories but
            // shown nowhere.
            if (mDictCategoryNum.ContainsKey(f.Handle))
            {
                mDictCategoryNum[f.Handle].Text = strNum;
                mDictCategoryNum[f.Handle].Visibility = Visibility.Visible;
                // Once a count is shown, the waiting animation for that tile is hidden.
                mDictCategoryWaitImage[f.Handle].Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// 清除
        /// </summary>
        public void Clear()
        {
            // Resets to the waiting state before a reload: counts hidden, waiting images shown,
            // drops off, both tab headers enabled and the categories tab showing.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                DisablePanel.Visibility = Visibility.Collapsed;
                GridDragArea.AllowDrop = false;
                ClearCategoriesNum(true);

                StorageList.ItemsSource = null;
                // Emptying mCategories makes NavigateCategory ignore tile clicks until the new
                // categories arrive.
                mCategories.Clear();
                GRD_ALLFILE.IsEnabled = true;
                GRD_SPLITFILE.IsEnabled = true;
                ShowCategories();
            }));
        }

        /// <summary>
        /// 失败
        /// </summary>
        public void OnFailed()
        {
            // Unlike Clear, this hides the waiting images too and disables both tab headers, so
            // the page shows an empty, dimmed categories tab.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                ClearCategoriesNum(false);
                StorageList.ItemsSource = null;
                mCategories.Clear();
                GRD_ALLFILE.IsEnabled = false;
                GRD_SPLITFILE.IsEnabled = false;
                // Sets visibility directly instead of calling ShowCategories, because that would
                // call SwitchTab without the dimmed flag.
                Categories.Visibility = Visibility.Visible;
                Storages.Visibility = Visibility.Collapsed;
                // The true second argument selects the dimmed styling in SwitchTab.
                SwitchTab(true, true);
            }));
        }

        /// <summary>
        /// 切换Tab
        /// </summary>
        private void SwitchTab(bool bCategories, bool isdiable = false)
        {
            // In the dimmed mode everything is drawn at half opacity, and the tab that is not
            // selected drops further, to 0.2.
            if (isdiable)
            {
                GRD_PIC.Opacity = 0.5;
                GRD_AUDIO.Opacity = 0.5;
                GRD_VEDIO.Opacity = 0.5;
                GRD_DOC.Opacity = 0.5;
                GRD_ZIP.Opacity = 0.5;
                GRD_APP.Opacity = 0.5;
                StorageList.Opacity = 0.5;

                //滤镜背景色
                Tbk_Categories_Title.Foreground = new SolidColorBrush(Colors.Black);
                // Both headers are first reset to black text on a transparent bar. Only then does
                // the selected one get the highlight color, so no earlier highlight remains.
                Rect_Categories.Fill = new SolidColorBrush(Colors.Transparent);

                Tbk_AllFiles_Title.Foreground = new SolidColorBrush(Colors.Black);
                Rect_AllFiles.Fill = new SolidColorBrush(Colors.Transparent);

                Tbk_Categories_Title.Opacity = 0.5;
                Rect_AllFiles.Opacity = 0.5;
                Rect_Categories.Opacity = 0.5;
                Tbk_AllFiles_Title.Opacity = 0.5;

                // The highlight is applied after the opacity values, so the selected header keeps
                // 0.5 while the other header is lowered to 0.2.
                if (bCategories)
                {
                    Tbk_Categories_Title.Foreground = new SolidColorBrush(Color.FromArgb(255, 24, 151, 225));
                    Rect_Categories.Fill = new SolidColorBrush(Color.FromArgb(255, 24, 151, 225));
                    Tbk_AllFiles_Title.Opacity = 0.2;
                    Rect_AllFiles.Opacity = 0.2;

                }
                else
                {
                    Tbk_AllFiles_Title.Foreground = new SolidColorBrush(Color.FromArgb(255, 24, 151, 225));
                    Rect_AllFiles.Fill = new SolidColorBrush(Color.FromArgb(255, 24, 151, 225));
                    Tbk_Categories_Title.Opacity = 0.2;
                    Rect_Categories.Opacity = 0.2;
                }
                // Returning here skips the full-opacity styling below.
                return;
            }

            // Normal mode: tiles and the storage list are fully opaque, and the unselected header
            // title is shown at 0.5.
            GRD_PIC.Opacity = 1;
            GRD_AUDIO.Opacity = 1;
            GRD_VEDIO.Opacity = 1;
            GRD_DOC.Opacity = 1;
            GRD_ZIP.Opacity = 1;
            GRD_APP.Opacity = 1;
            StorageList.Opacity = 1;

            //滤镜背景色
            Tbk_Categories_Title.Foreground = new SolidColorBrush(Colors.Black);
            Rect_Categories.Fill = new SolidColorBrush(Colors.Transparent);

            Tbk_AllFiles_Title.Foreground = new SolidColorBrush(Colors.Black);
            Rect_AllFiles.Fill = new SolidColorBrush(Colors.Transparent);

            Tbk_Categories_Title.Opacity = 1;
            Tbk_AllFiles_Title.Opacity = 1;
            Rect_AllFiles.Opacity = 1;
            Rect_Categories.Opacity = 1;

            if (bCategories)
            {
                Tbk_Categories_Title.Foreground = new SolidColorBrush(Color.FromArgb(255, 24, 151, 225));
                Rect_Categories.Fill = new SolidColorBrush(Color.FromArgb(255, 24, 151, 225));
                // Only the title of the other tab is dimmed; its bar stays transparent at full
                // opacity.
                Tbk_AllFiles_Title.Opacity = 0.5;
            }
            else
            {
                Tbk_AllFiles_Title.Foreground = new SolidColorBrush(Color.FromArgb(255, 24, 151, 225));
                Rect_AllFiles.Fill = new SolidColorBrush(Color.FromArgb(255, 24, 151, 225));
                Tbk_Categories_Title.Opacity = 0.5;
            }
        }

        /// <summary>
        /// 按钮点击事件
        /// </summary>
        private void GRD_SPLITFILE_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking the category header shows the category tiles.
            ShowCategories();
        }

        private void GRD_ALLFILE_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking the all-files header shows the storage list.
            ShowStorages();
        }

        /// <summary>
        /// 显示Categories
        /// </summary>
        private void ShowCategories()
        {
            // Only one of the two panels is visible at a time, and TabSwitch uses
            // Categories.Visibility to decide which one to show next.
            Categories.Visibility = Visibility.Visible;
            Storages.Visibility = Visibility.Collapsed;
            SwitchTab(true);
        }

        /// <summary>
        /// 显示Storages
        /// </summary>
        private void ShowStorages()
        {
            Categories.Visibility = Visibility.Collapsed;
            Storages.Visibility = Visibility.Visible;
            SwitchTab(false);
        }

        /// <summary>
        /// 清除分类个数
        /// </summary>
        private void ClearCategoriesNum(bool bWait)
        {
            // Counts are blanked and hidden whatever the flag is. The flag only decides whether
            // the waiting images are shown (true) or hidden (false).
            foreach (TextBlock tb in mDictCategoryNum.Values)
            {
                tb.Text = "";
                tb.Visibility = Visibility.Collapsed;
            }

            if (!bWait)
            {
                foreach (GifImage img in mDictCategoryWaitImage.Values)
                {
                    img.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                foreach (GifImage img in mDictCategoryWaitImage.Values)
                {
                    img.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// 照片
        /// </summary>
        private void ImgPicture_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Opacity 0.5 gives the pressed look; the button-up handler moves it back to the 0.7
            // hover value.
            this.ImgPicture.Opacity = 0.5;

            // A double-click raises a second press with ClickCount 2. Checking for 1 keeps that
            // press from navigating a second time.
            if (e.ClickCount == 1)
            {
                NavigateCategory(CoffeeFileCategory.CATEGORY_PICTURE);
            }
        }

        /// <summary>
        /// 音乐
        /// </summary>
        private void ImgAudio_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.ImgAudio.Opacity = 0.5;

            if (e.ClickCount == 1)
            {
                NavigateCategory(CoffeeFileCategory.CATEGORY_AUDIO);
            }
        }

        /// <summary>
        /// 视频
        /// </summary>
        private void ImgVideo_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.ImgVideo.Opacity = 0.5;

            if (e.ClickCount == 1)
            {
                NavigateCategory(CoffeeFileCategory.CATEGORY_VIDEO);
            }
        }

        /// <summary>
        /// 文档
        /// </summary>
        private void ImgDocument_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.ImgDocument.Opacity = 0.5;

            if (e.ClickCount == 1)
            {
                NavigateCategory(CoffeeFileCategory.CATEGORY_DOCUMENT);
            }
        }

        /// <summary>
        /// 压缩包
        /// </summary>
        private void ImgCompress_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.ImgCompress.Opacity = 0.5;

            if (e.ClickCount == 1)
            {
                NavigateCategory(CoffeeFileCategory.CATEGORY_COMPRESS);
            }
        }

        /// <summary>
        /// 应用
        /// </summary>
        private void ImgApp_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.ImgApp.Opacity = 0.5;

            if (e.ClickCount == 1)
            {
                NavigateCategory(CoffeeFileCategory.CATEGORY_APPLICATION);
            }
        }

        /// <summary>
        /// 指定分类浏览
        /// </summary>
        /// <param name="c">分类</param>
        private void NavigateCategory(CoffeeFileCategory c)
        {
            // Returns without opening anything while LoadData holds mCritical, so a tile cannot
            // open a category that a reload is replacing.
            if (!mCritical.Enter())
            {
                Logger.Instance.Error("FileShareSucceed:NavigateCategory", "can't get signal");
                return;
            }

            try
            {
                // Finds the received category whose Handle equals the enum value. Before
                // LoadCategories has delivered it, Find returns null and the click does nothing.
                CoffeeFile coffefile = mCategories.Find((f) => { return f.Handle == (uint)c; });
                if (coffefile != null)
                {
                    // The title bar is told about the folder only when the view goes into it.
                    TitleMenu.Current.GetInFolder(c.ToString());
                    // 画面跳转
                    MainWindow.Current.UISwitch((int)MainWindow.em_pages.em_filebrowse, coffefile);
                }
            }
            catch (Exception e)
            {
                // A failure while switching pages is only logged, and the finally block still
                // releases mCritical.
                Logger.Instance.Error("FileShareSucceed:NavigateCategory", e.Message);
            }
            finally
            {
                Logger.Instance.Error("FileShareSucceed:NavigateCategory", "NavigateCategory Exit");
                mCritical.Exit();
            }
        }

        /// <summary>
        /// 存储改变
        /// </summary>
        private void StorageList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The method does not use sender or e, which lets StorageList_KeyUp call it with nulls
            // to open the selected storage.
            CoffeeStorage storage = StorageList.SelectedItem as CoffeeStorage;
            if (storage != null)
            {
                // 画面跳转
                MainWindow.Current.UISwitch((int)MainWindow.em_pages.em_filebrowse, storage.Root);
                // Clearing the selection lets the same storage be picked again. The
                // SelectionChanged it raises finds SelectedItem null and does nothing.
                StorageList.SelectedItem = null;
            }
        }

        /// <summary>
        /// 复制文件到分享
        /// </summary>
        private void GridDragArea_Drop(object sender, DragEventArgs e)
        {
            try
            {
                // 判断类型    
                if (!e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    return;
                }
                else
                {
                    // Drops that arrive while a transfer is running are ignored with no message.
                    if (FileShareManager.FileTransfering)
                    {
                        return;
                    }
                    // 获取拖拽区域中的数据    
                    string[] sFileNames = e.Data.GetData(DataFormats.FileDrop, true) as string[];
                    if (sFileNames == null || sFileNames.Length < 1)
                    {
                        return;
                    }
                    // 复制文件
                    FileBrowse_page.UploadFiles(this.Dispatcher, sFileNames, Refresh);
                }
            }
            catch (Exception sysEx)
            {
                Logger.Instance.Error("FileBrowsePage:GridDragArea_Drop", sysEx.Message);
            }
        }

        /// <summary>
        /// 刷新
        /// </summary>
        public void Refresh(bool sended)
        {
            // Queued on the Dispatcher, so it can be called from any thread. The sended flag is
            // not used.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                // Re-reads ChildNum from the CoffeeFile objects already held. The category list
                // itself is not fetched again, so new counts appear only if those objects were
                // updated.
                foreach (CoffeeFile f in mCategories)
                {
                    SetCategoriesNumText(f);
                }
                LoadStorages();
            }));
        }

        /// <summary>
        /// 按钮滤镜有关
        /// </summary>
        private void Img_MouseEnter(object sender, MouseEventArgs e)
        {
            (sender as Image).Opacity = 0.7;
        }

        /// <summary>
        /// Pointer leave returns a tile image to full opacity; the enter handler above sets the 0.7
        /// hover value.
        /// </summary>
        private void Img_MouseLeave(object sender, MouseEventArgs e)
        {
            (sender as Image).Opacity = 1;
        }

        /// <summary>
        /// Release returns the tile from the 0.5 pressed look to 0.7, because the pointer is still
        /// over it.
        /// </summary>
        private void ImgPicture_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.ImgPicture.Opacity = 0.7;
        }

        private void ImgAudio_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.ImgAudio.Opacity = 0.7;
        }

        private void ImgVideo_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.ImgVideo.Opacity = 0.7;
        }

        private void ImgDocument_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.ImgDocument.Opacity = 0.7;
        }

        private void ImgCompress_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.ImgCompress.Opacity = 0.7;
        }

        private void ImgApp_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.ImgApp.Opacity = 0.7;
        }

        #region ICoffeeFileChanged 成员

        /// <summary>
        /// 文件增加
        /// </summary>
        public void OnFileAdded(CoffeeFile f)
        {
            // Any added file triggers a full count and storage refresh, whichever category it
            // belongs to.
            Refresh(false);
        }

        /// <summary>
        /// 文件删除
        /// </summary>
        public void OnFileDeleted(CoffeeFile f)
        {
            // Deletions are handled the same way as additions.
            Refresh(false);
        }

        #endregion

        /// <summary>
        /// Removes the border and highlight from every tile, then opens the category for the index.
        /// The order is 0 picture, 1 audio, 2 video, 3 document, 4 compress and 5 application, the
        /// same order TabOn uses.
        /// </summary>
        public void TabTo(int iindex)
        {
            //此page内部tab切换
            GRD_APP.BorderThickness = new Thickness(0);
            GRD_ZIP.BorderThickness = new Thickness(0);
            GRD_DOC.BorderThickness = new Thickness(0);
            GRD_VEDIO.BorderThickness = new Thickness(0);
            GRD_AUDIO.BorderThickness = new Thickness(0);
            GRD_PIC.BorderThickness = new Thickness(0);

            GRD_APP.Background = m_nmbkg;
            GRD_ZIP.Background = m_nmbkg;
            GRD_DOC.Background = m_nmbkg;
            GRD_VEDIO.Background = m_nmbkg;
            GRD_AUDIO.Background = m_nmbkg;
            GRD_PIC.Background = m_nmbkg;

            switch (iindex)
            {
                case 0:
                    {
                        NavigateCategory(CoffeeFileCategory.CATEGORY_PICTURE);
                    }
                    break;
                case 1:
                    {
                        NavigateCategory(CoffeeFileCategory.CATEGORY_AUDIO);
                    }
                    break;
                case 2:
                    {
                        NavigateCategory(CoffeeFileCategory.CATEGORY_VIDEO);

                    }
                    break;
                case 3:
                    {
                        NavigateCategory(CoffeeFileCategory.CATEGORY_DOCUMENT);
                    }
                    break;
                case 4:
                    {
                        NavigateCategory(CoffeeFileCategory.CATEGORY_COMPRESS);
                    }
                    break;
                case 5:
                    {
                        NavigateCategory(CoffeeFileCategory.CATEGORY_APPLICATION);
                    }
                    break;
                // Any other index only leaves all six tiles reset.
                default:
                    break;
            }
        }

        //右侧浏览按钮框架样式
        public void TabOn(int iindex)
        {
            // Every tile is reset first so that at most one tile stays marked. The marked tile
            // then gets a one-pixel border and background, both from m_tabbkg.
            GRD_APP.BorderThickness = new Thickness(0);
            GRD_ZIP.BorderThickness = new Thickness(0);
            GRD_DOC.BorderThickness = new Thickness(0);
            GRD_VEDIO.BorderThickness = new Thickness(0);
            GRD_AUDIO.BorderThickness = new Thickness(0);
            GRD_PIC.BorderThickness = new Thickness(0);

            GRD_APP.Background = m_nmbkg;
            GRD_ZIP.Background = m_nmbkg;
            GRD_DOC.Background = m_nmbkg;
            GRD_VEDIO.Background = m_nmbkg;
            GRD_AUDIO.Background = m_nmbkg;
            GRD_PIC.Background = m_nmbkg;
            switch (iindex)
            {
                case 0:
                    GRD_PIC.BorderThickness = new Thickness(1);
                    GRD_PIC.BorderBrush = this.m_tabbkg;
                    GRD_PIC.Background = this.m_tabbkg;
                    break;
                case 1:
                    GRD_AUDIO.BorderThickness = new Thickness(1);
                    GRD_AUDIO.BorderBrush = this.m_tabbkg;
                    GRD_AUDIO.Background = this.m_tabbkg;
                    break;
                case 2:
                    GRD_VEDIO.BorderThickness = new Thickness(1);
                    GRD_VEDIO.BorderBrush = this.m_tabbkg;
                    GRD_VEDIO.Background = this.m_tabbkg;
                    break;
                case 3:
                    GRD_DOC.BorderThickness = new Thickness(1);
                    GRD_DOC.BorderBrush = this.m_tabbkg;
                    GRD_DOC.Background = this.m_tabbkg;
                    break;
                case 4:
                    GRD_ZIP.BorderThickness = new Thickness(1);
                    GRD_ZIP.BorderBrush = this.m_tabbkg;
                    GRD_ZIP.Background = this.m_tabbkg;
                    break;
                case 5:
                    GRD_APP.BorderThickness = new Thickness(1);
                    GRD_APP.BorderBrush = this.m_tabbkg;
                    GRD_APP.Background = this.m_tabbkg;
                    break;
                // An index outside 0 to 5 leaves no tile marked.
                default:
                    break;
            }
        }

        //添加右侧存储页面的keyEvent()

        private void StorageList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {

        }

        /// <summary>
        /// Return reuses the selection handler, which opens the storage currently selected, if
        /// there is one.
        /// </summary>
        private void StorageList_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                StorageList_SelectionChanged(null, null);
            }

        }


        //右侧分类页面添加的keyEvent()
        private void ImgPicture_KeyUp(object sender, KeyEventArgs e)
        {
            // Only Return opens the focused tile's category, as on the storage list; the release
            // of Tab, which moved the focus here, does not.
            if (e.Key == Key.Return)
                NavigateCategory(CoffeeFileCategory.CATEGORY_PICTURE);
        }

        /// <summary>
        /// Each category tile's KeyUp handler follows the picture tile's rule: only Return opens
        /// its category.
        /// </summary>
        private void ImgAudio_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
                NavigateCategory(CoffeeFileCategory.CATEGORY_AUDIO);
        }

        private void ImgVideo_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
                NavigateCategory(CoffeeFileCategory.CATEGORY_VIDEO);
        }

        private void ImgDocument_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
                NavigateCategory(CoffeeFileCategory.CATEGORY_DOCUMENT);
        }

        private void ImgCompress_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
                NavigateCategory(CoffeeFileCategory.CATEGORY_COMPRESS);
        }

        private void ImgApp_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
                NavigateCategory(CoffeeFileCategory.CATEGORY_APPLICATION);
        }

        /// <summary>
        /// Flips between the category tiles and the storage list, using Categories.Visibility as
        /// the current state. Any exception is caught and ignored.
        /// </summary>
        public void TabSwitch()
        {
            try
            {
                if (Categories.Visibility == Visibility.Visible)
                {
                    ShowStorages();
                }
                else
                {
                    ShowCategories();
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// The effect starts as Copy and is set to None on each rejection, which decides the cursor
        /// shown during the drag.
        /// </summary>
        private void GridDragArea_DragOver(object sender, DragEventArgs e)
        {
            try
            {
                // 修改光标
                e.Effects = DragDropEffects.Copy;

                // 判断类型    
                if (!e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    e.Effects = DragDropEffects.None;
                    return;
                }

                // While a transfer is in progress, DragOver shows the no-drop cursor, matching the
                // Drop handler, which ignores the drop.
                if (FileShareManager.FileTransfering)
                {
                    e.Effects = DragDropEffects.None;
                    return;
                }

                // 获取拖拽区域中的数据    
                string[] dropFiles = e.Data.GetData(DataFormats.FileDrop, true) as string[];
                if (dropFiles == null || dropFiles.Length < 1)
                {
                    e.Effects = DragDropEffects.None;
                    return;
                }

                // 是否含有CD盘
                if (AlraTro.Utils.Tools.ContainsDisk(dropFiles))
                {
                    e.Effects = DragDropEffects.None;
                    return;
                }
            }
            catch (Exception sysEx)
            {
                // A failure here is only logged, and the event is still marked handled in the
                // finally block.
                Logger.Instance.Error("FileBrowsePage:GridDragArea_Drop", sysEx.Message);
            }
            finally
            {
                // 刷新
                e.Handled = true;
            }
        }
    }
}
