/*
 * Lists the files of one category on a connected device, lets the user move into folders and back,
 * and offers refresh, upload, export, delete, multi-select, drag-out with mouse or touch, and
 * drag-in upload. Load sets the category root and calls LoadFiles. LoadFiles cancels any running
 * load, resets the panels, makes a new CancellationTokenSource and runs Navigate on the thread
 * pool. Navigate waits on mSignal, then starts FileShareManager.NavigateFolder with a callback
 * that sends each file to AddFile and the final null to OnLoadEnd on the UI thread; OnLoadEnd
 * releases mSignal. Items are kept both in the visible list (FileList, or PictureList for picture
 * folders) and in mFilesSet by handle, which removes duplicates and serves later refreshes and
 * deletes. A Sp_Loading panel that is still visible marks a load that never finished, and
 * ResumeLoading restarts such a load after dialogs and multi-select end.
 */
using CoffeeShare.Common;
using BelsaNex.Storage;
using AlraTro.DataLayer;
using SylaNia.DataLayer;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace AlraTro.Views
{
    /// <summary>
    /// FileBrowse_page.xaml 的交互逻辑
    /// </summary>
    public partial class FileBrowse_page : UserControlBase , ICoffeeFileChanged
    {
        /// <summary>
        /// Last item accepted in single-select mode. The SelectionChanged handlers put it back when
        /// a selection change did not come from a left-button press, so a move or touch over the
        /// list cannot change the selection.
        /// </summary>
        private Object PreSelectItem = null ; 
        /// <summary>
        /// Frame index for the transfer animation. M_lbfowtimer_Elapsed counts it from 1 to 26,
        /// holds it at 26 while flowbackgroudimgmaxnumTimes counts up, and then flips
        /// flowbackgroudimgdown to switch between the download_ and upload_ image sets.
        /// </summary>
        private int flowbackgroudimgnum = 0;
        private int flowbackgroudimgmaxnumTimes = 0;
        private bool flowbackgroudimgdown = true;
        /// <summary>
        /// True while every item of the visible list is selected. It decides whether the select-all
        /// button selects all items or clears them, and ExitExportMode resets it.
        /// </summary>
        private Boolean bFullSelected = false;
        //提示标题
        public static String STR_INBOX_TIPS = Application.Current.TryFindResource("inboxtips") as String;//"该文件来自Synergy Lynx用户！文件保留3天!";
        public static String STR_INBOX_RECVED_TIPS = Application.Current.TryFindResource("inboxreceivedtips") as String;//"文件来自收到的数据，保留3天！";
        public static String STR_SELECTED_FILES_INFO = Application.Current.TryFindResource("choose1desc") as String; //"已选择{0}项";
        private static String STR_LOADING = Application.Current.TryFindResource("loaddingfiledesc") as String;//"正在加载文件…";
        private static String STR_SUSUPEND_LOAD = Application.Current.TryFindResource("suspendloaddfiles") as String;//"正在切换…";
        private static String STR_INBOX_NAME = Application.Current.TryFindResource("inboxtips") as String;//"收到的文件";

        /// <summary>
        /// Per-instance resource text. The constructor uses these strings as the titles of the
        /// matching FloatTipsWindow fields below.
        /// </summary>
        public String fbstr_refresh = Application.Current.TryFindResource("fbstr_refresh") as String;
        public String fbstr_multisel = Application.Current.TryFindResource("fbstr_multisel") as String;
        public String fbstr_import = Application.Current.TryFindResource("fbstr_import") as String;
        public String fbstr_export = Application.Current.TryFindResource("fbstr_export") as String;
        public String fbstr_delete = Application.Current.TryFindResource("fbstr_delete") as String;
        public String fbstr_selall = Application.Current.TryFindResource("fbstr_selall") as String;
        public String fbstr_unselall = Application.Current.TryFindResource("fbstr_unselall") as String;                  
        /// <summary>
        /// One tip window per toolbar action. The constructor gives each a title, except
        /// fbwd_inbox, which gets none in this code.
        /// </summary>
        private FloatTipsWindow fbwd_refresh = new FloatTipsWindow();
        private FloatTipsWindow fbwd_multisel = new FloatTipsWindow();
        private FloatTipsWindow fbwd_import = new FloatTipsWindow();
        private FloatTipsWindow fbwd_export = new FloatTipsWindow();
        private FloatTipsWindow fbwd_delete = new FloatTipsWindow();
        private FloatTipsWindow fbwd_selall = new FloatTipsWindow();
        private FloatTipsWindow fbwd_unselall = new FloatTipsWindow();
        private FloatTipsWindow fbwd_inbox = new FloatTipsWindow();

        /// <summary>
        /// Pointer events seen since the last left-button up or touch up, which clear it. The
        /// SelectionChanged handlers look only at the top entry to decide whether a selection
        /// change came from a real press.
        /// </summary>
        private Stack<EventTypeName> stackEvent = new Stack<EventTypeName>();

        /// <summary>
        /// A System.Timers.Timer raises Elapsed on a thread-pool thread, so its handler reaches the
        /// controls only through Dispatcher.BeginInvoke. It is started and stopped by ShowFlow and
        /// HideFlow.
        /// </summary>
        public System.Timers.Timer m_lbfowtimer = new System.Timers.Timer();

        /// <summary>
        /// Set by the constructor, so it refers to the most recently constructed page.
        /// </summary>
        public static FileBrowse_page Current { get; private set; }

        /// <summary>
        /// Back stack of parent folders. A double-click into a folder, or opening the inbox, pushes
        /// the current folder, and BacktoUpLevel pops it. IsInboxDescendent searches this stack to
        /// tell whether the view is inside the inbox.
        /// </summary>
        private Stack<CoffeeFile> mTree = new Stack<CoffeeFile>();

        /// <summary>
        /// Category root given to Load. Its Handle is compared with FileCategory values to pick the
        /// category and the picture view.
        /// </summary>
        private CoffeeFile mRoot = null;
        private CoffeeFile mCurrentFolder = null;

        #region Operation Existing

        /// <summary>
        /// Async operation currently running, either a navigation or a single delete.
        /// CancelOperation cancels it, and ClearOperation drops it under lock(this).
        /// </summary>
        private IAsyncOperation<bool> mOperation = null;
        /// <summary>
        /// Cancels the load that is running now. LoadFiles makes a new one for every load, and
        /// CancelOperation cancels it and sets it to null.
        /// </summary>
        private CancellationTokenSource mCts = null;
        
        #endregion Operation Existing

        /// <summary>
        /// Lets only one navigation run at a time. Navigate waits on it before calling
        /// NavigateFolder, and OnLoadEnd exits it. A new load therefore waits until the previous
        /// load reaches OnLoadEnd, unless its own token is cancelled first.
        /// </summary>
        private SimpleMonitor mSignal = new SimpleMonitor();

        /// <summary>
        /// Maps CoffeeFile.Handle to the FileItem shown for it. AddFile skips a handle that is
        /// already here, which lets loads that do not clear the lists, and the refresh paths, merge
        /// children without showing an item twice.
        /// </summary>
        private Dictionary<UInt32, FileItem> mFilesSet = new Dictionary<uint, FileItem>();
        /// <summary>
        /// Placeholder picture for an empty category, set as a side effect of GetPageTypeString. It
        /// is null for the all-files category, and then OnLoadEnd shows no empty-folder panel.
        /// </summary>
        private BitmapImage mBlankImage = null;
        /// <summary>
        /// Folder that was open before the current load. Child items that equal it are scrolled
        /// into view, so after going back up the list shows the folder just left.
        /// </summary>
        private CoffeeFile mSelectedFile = null;

        /// <summary>
        /// Export folder chosen last time, offered again as the starting folder of the next export
        /// dialog.
        /// </summary>
        private String mPreviousDownloadDir = null;

        /// <summary>
        /// Builds the page, hooks the Loaded event and the animation timer, and sets tip titles,
        /// the guide overlay and the default select-all text.
        /// </summary>
        public FileBrowse_page()
        {
            this.InitializeComponent();
            Current = this;
            this.Loaded += FileBrowserPage_Loaded;
            m_lbfowtimer.Elapsed += M_lbfowtimer_Elapsed;

            fbwd_refresh.SetTitle(fbstr_refresh);
            fbwd_multisel.SetTitle(fbstr_multisel);
            fbwd_import.SetTitle(fbstr_import);
            fbwd_export.SetTitle(fbstr_export);
            fbwd_delete.SetTitle(fbstr_delete);
            fbwd_selall.SetTitle(fbstr_selall);
            fbwd_unselall.SetTitle(fbstr_unselall);

            // The first guide step shows only while the stored flag is 0. step1click stores 1, so
            // the guide does not show again on later starts.
            if (ConfigManager.Instance.GetInSplitFileUGFlag() == 0)
            {
                grd_step1_guid.Visibility = Visibility.Visible;
            }
            st_sel st = new st_sel();
            st.img_multisel_tb = Application.Current.TryFindResource("fbstr_selall") as String;
            img_mulitisel.DataContext = st;
            st_sel st2 = new st_sel();
            st2.img_multisel_tb = Application.Current.TryFindResource("fbstr_selall") as String;
            img_recvbox.DataContext = st2;
            // The sl_ug_005 resource is a format string whose {0} is replaced by a line break.
            txtb_slug005.Text = String.Format(Application.Current.TryFindResource("sl_ug_005") as String, Environment.NewLine);

            // A 40 ms interval gives 25 animation ticks per second.
            m_lbfowtimer.Interval = 40;
        }

        /// <summary>
        /// Moves the transfer animation forward one frame on each timer tick. Starting from 0,
        /// ticks 1–26 show frames 1–26. Frame 26 then stays for 10 more ticks while the counter
        /// goes from 0 to 10. On tick 37 the frame returns to 1, the counter to 1, and the
        /// direction flips. Later cycles show frames 2–26 over 25 ticks and hold frame 26 for 9
        /// ticks.
        /// </summary>
        private void M_lbfowtimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                if (flowbackgroudimgnum == 26 && flowbackgroudimgmaxnumTimes ==10)
                {
                    flowbackgroudimgmaxnumTimes = 1;
                    flowbackgroudimgnum = 1;
                    flowbackgroudimgdown = !flowbackgroudimgdown;
                }
                else if (flowbackgroudimgnum == 26)
                {
                    flowbackgroudimgmaxnumTimes++;
                }
                else
                {
                    flowbackgroudimgnum++;
                }
                // Only the path string is built on the timer thread. The BitmapImage and the text
                // are created inside the dispatched action, because img_flow and lbFlow belong to
                // the UI thread.
                String strurl = "";
                if (flowbackgroudimgdown)
                {
                    strurl = String.Format (@"..\Resources\download_{0}.png",flowbackgroudimgnum);
                }
                else
                {
                    strurl = String.Format(@"..\Resources\upload_{0}.png", flowbackgroudimgnum);
                }
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    img_flow.Source = new BitmapImage(new Uri(strurl, UriKind.Relative));
                    // The text joins two strings that MainWindow holds, with no separator between
                    // them.
                    lbFlow.Text = String.Format("{0}{1}", MainWindow.Current.db_alreadyusedtitlestr, MainWindow.Current.unitsstr);
                }));
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("FileBrowse_page.M_lbfowtimer_Elapsed异常", ex.Message);
                Logger.Instance.Error("FileBrowse_page.M_lbfowtimer_Elapsed堆栈", ex.StackTrace);
            }
        }

        /// <summary>
        /// Reads and writes go through lock(this), the same monitor that guards mFilesSet and
        /// mOperation, because load callbacks and FileShareManager notifications read this value.
        /// </summary>
        private CoffeeFile CurrentFolder
        {
            get { lock (this) { return mCurrentFolder; } }
            set { lock (this) { mCurrentFolder = value; } }
        }

        /// <summary>
        /// Sets the item template selector, then registers the page with FileShareManager, which
        /// from then on calls OnFileAdded and OnFileDeleted.
        /// </summary>
        private void FileBrowserPage_Loaded(object sender, RoutedEventArgs e)
        {
            FileList.ItemTemplateSelector = new FileTimeDataTemplateSelector(this);
            FileShareManager.Instance.Register(this);
        }

        /// <summary>
        /// Entry point for showing a category. It resets the root, the current folder, the back
        /// stack and the scroll target before loading. GetPageTypeString also sets mBlankImage,
        /// which OnLoadEnd later needs.
        /// </summary>
        public void Load(CoffeeFile f)
        {
            Tbk_Title.Text = GetPageTypeString(f.Handle);
            mRoot = f;
            CurrentFolder = f;
            mTree.Clear();
            mSelectedFile = null;
            Logger.Instance.Debug("FileBrowsePage:Load", "Load");
            LoadFiles(mRoot);
        }
        /// <summary>
        /// Shortens titles to 12 characters plus an ellipsis. A 16-character name such as
        /// "abcdefghijklmnop" becomes "abcdefghijkl...", a name of 12 characters or fewer is kept
        /// as it is, and null or empty gives "".
        /// </summary>
        private String LimitStringLength(String s)
        {
            if (String.IsNullOrEmpty(s)) { return ""; }
            const Int32 limitLength = 12;
            return s.Length <= limitLength ? s : s.Substring(0, limitLength) + "...";
        }
        /// <summary>
        /// Picks the title for a folder: the category name for a root handle, the inbox text for
        /// the inbox, otherwise the shortened folder name. When BasicProperties is null the title
        /// stays as it was.
        /// </summary>
        private void SetTitle(CoffeeFile f)
        {
            if (CoffeeFile.IsRootHandle(f.Handle))
            {
                Tbk_Title.Text = GetPageTypeString(f.Handle);
                return;
            }

            if (IsInBoxFolder(f))
            {
                Tbk_Title.Text = STR_INBOX_NAME;
                return;
            }

            if (f.BasicProperties != null)
            {
                Tbk_Title.Text = LimitStringLength(f.BasicProperties.Name);
            }
        }

        /// <summary>
        /// Treats the handle as a FileCategory, because root folders use category values as
        /// handles. Every case also sets mBlankImage, so this call changes the empty-folder
        /// placeholder as well as returning the name.
        /// </summary>
        private String GetPageTypeString(UInt32 type)
        {
            String category = "";

            switch ((FileCategory)type)
            {
                case FileCategory.PicCategory:
                    category = Application.Current.TryFindResource("picturedesc") as String;//"图片";
                    mBlankImage = new BitmapImage(new Uri(@"..\Resources\SL_PIC_DIS.png", UriKind.Relative));                   
                    break;
                case FileCategory.MusicCategory:
                    category = Application.Current.TryFindResource("musicdesc") as String;//"音乐";
                    mBlankImage = new BitmapImage(new Uri(@"..\Resources\SL_MUSIC_DIS.png", UriKind.Relative));
                    break;
                case FileCategory.VideoCategogy:
                    category = Application.Current.TryFindResource("videodesc") as String;//"视频";
                    mBlankImage = new BitmapImage(new Uri(@"..\Resources\SL_VEDIO_DIS.png", UriKind.Relative));
                    break;
                case FileCategory.FileOrDocumentCategory:
                    category = Application.Current.TryFindResource("filedesc") as String;//"文档";
                    mBlankImage = new BitmapImage(new Uri(@"..\Resources\SL_DOCUMENT_DIS.png", UriKind.Relative));
                    break;
                case FileCategory.Zip:
                    category = Application.Current.TryFindResource("zipdesc") as String;//"压缩";
                    mBlankImage = new BitmapImage(new Uri(@"..\Resources\SL_ZIP_DIS.png", UriKind.Relative));
                    break;
                case FileCategory.App:
                    category = Application.Current.TryFindResource("appdesc") as String;//"应用";
                    mBlankImage = new BitmapImage(new Uri(@"..\Resources\SL_APP_DIS.png", UriKind.Relative));
                    break;
                // Any handle that matches no category, including a non-root handle, is shown as
                // all files with no placeholder.
                default:
                    mBlankImage = null;
                    category = Application.Current.TryFindResource("allfiledesc") as String;//"全部文件";
                    break;
            }

            return category;
        }

        private Boolean IsInBoxFolder(CoffeeFile f)
        {
            return FileShareManager.Instance.InBox != null && FileShareManager.Instance.InBox.Equals(f);
        }

        /// <summary>
        /// Shows the picture grid only inside the picture category, below its root, and outside the
        /// inbox and its subfolders. Every other case uses the file list. It reads CurrentFolder,
        /// so callers set that first.
        /// </summary>
        private void ShowContent()
        {
            if (IsPicCategory() && CurrentFolder.Handle != mRoot.Handle && !IsInboxDescendent() && !IsInBoxFolder(CurrentFolder))
            {
                FileList.Visibility = Visibility.Collapsed;
                PictureList.Visibility = Visibility.Visible;
            }
            else
            {
                FileList.Visibility = Visibility.Visible;
                PictureList.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Prepares the panels for a new load. With bClear false the current items and mFilesSet
        /// stay, and the new results merge into them through AddFile's duplicate check.
        /// </summary>
        private void OnStartLoading(CoffeeFile folder, Boolean bClear, Boolean isrefresh = false)
        {
            if (bClear)
            {
                PictureList.Items.Clear();
                FileList.Items.Clear();
                mFilesSet.Clear();
                mSelectedFile = null;
            }
            // The previous folder becomes the scroll target before CurrentFolder is replaced, so
            // when going back up, the folder just left is scrolled into view while its parent
            // fills.
            mSelectedFile = CurrentFolder;
            CurrentFolder = folder;
            SetTitle(folder);
            // Disables the refresh button until OnLoadEnd turns it back on.
            EnableImportExportMode(false);
            // Sp_Loading stays visible until OnLoadEnd hides it. CancelOperation and ResumeLoading
            // both treat a visible loading panel as an unfinished load.
            LoadingUI(false, isrefresh);
            Logger.Instance.Info("FileBrowserPage:OnStartLoading", "LoadingUI(false)");
            Sp_Loading.Visibility = Visibility.Visible;
            Sp_NoFiles.Visibility = Visibility.Collapsed;
            Sp_Inbox.Visibility = Visibility.Collapsed;
            ShowContent();
        }

        /// <summary>
        /// Tells whether the inbox is one of the folders on the back stack, meaning the view is
        /// somewhere under the inbox. It loops over a ToArray snapshot of the stack.
        /// </summary>
        private Boolean IsInboxDescendent()
        {
            foreach (CoffeeFile f in mTree.ToArray())
            {
                if (f.Equals(FileShareManager.Instance.InBox))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs on the UI thread when a load finishes. For a load that was cancelled it leaves the
        /// panels as they are, because a newer load owns them, but it still exits mSignal so that a
        /// waiting Navigate can go on.
        /// </summary>
        private void OnLoadEnd(CoffeeFile folder, CancellationToken token)
        {
            if (!token.IsCancellationRequested)
            {
                this.ClearOperation();
                EnableImportExportMode(true);

                int itemCnt = 0;
                // Counts the list that ShowContent made visible. The other list was cleared when
                // the load started, or was never filled.
                if (PictureList.Visibility == Visibility.Visible)
                {
                    itemCnt = PictureList.Items.Count;
                }
                else
                {
                    itemCnt = FileList.Items.Count;
                }
                if (itemCnt > 0)
                {
                    Sp_Loading.Visibility = Visibility.Collapsed;
                    Sp_NoFiles.Visibility = Visibility.Collapsed;

                    if (IsInBoxFolder(CurrentFolder))
                    {
                        Sp_Inbox.Visibility = Visibility.Visible;
                    }
                }
                else
                {
                    // Empty folder: shows the category placeholder, or hides the empty panel when
                    // there is none (all files). Inside the inbox tree the empty panel is never
                    // shown.
                    this.Img_NoFils.Source = mBlankImage;
                    if (mBlankImage == null)
                    {
                        Sp_NoFiles.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        if (!IsInboxDescendent() && !IsInBoxFolder(CurrentFolder))
                        {
                            Sp_NoFiles.Visibility = Visibility.Visible;
                        }
                    }
                    Sp_Loading.Visibility = Visibility.Collapsed;
                }
            }
            try
            {
                if (CurrentFolder != null)
                {
                    // Logs the folder that was loaded; a failure while building the message is
                    // ignored.
                    Logger.Instance.Info("FileBrowserPage:LoadFiles", "Load Folder End: " + folder.BasicProperties.Name + ":" + folder.Handle);
                }
            }
            catch { };

            // Must run on every path, including cancelled loads and calls from LocalRefresh.
            // Without it the next Navigate would block in mSignal.Wait until its token is
            // cancelled.
            mSignal.Exit();
        }

        /// <summary>
        /// Builds the item for a file and adds it to the visible list. Items in the inbox get
        /// category handle 0, and all other items get the root's handle; DeleteFiles later copies
        /// this value into CategoryID. The thumbnail is loaded before the lock. When the handle is
        /// already in mFilesSet, the list does not change and the caller gets the newly built item.
        /// </summary>
        private FileItem AddFile(CoffeeFile f)
        {
            UInt32 categoryHandle = mRoot.Handle;
            if (IsInBoxFolder(CurrentFolder)) { categoryHandle = 0; }

            FileItem fitem = new FileItem(f, categoryHandle);
            fitem.LoadThumbnail();

            lock (this)
            {
                if (!mFilesSet.ContainsKey(f.Handle))
                {
                    mFilesSet.Add(f.Handle, fitem);
                    if (PictureList.Visibility == Visibility.Visible)
                    {
                        PictureList.Items.Add(fitem);
                    }
                    else { FileList.Items.Add(fitem); }
                }
            }

            return fitem;
        }

        /// <summary>
        /// Removes a file's item from the list that holds it. ItemCollection.Remove does nothing
        /// when the item is not in a list, so both lists can be tried.
        /// </summary>
        private void DeleteFile(CoffeeFile f)
        {
            lock (this)
            {
                if (mFilesSet.ContainsKey(f.Handle))
                {
                    FileItem item = mFilesSet[f.Handle];

                    PictureList.Items.Remove(item);

                    FileList.Items.Remove(item);
                }

            }
        }

        /// <summary>
        /// Callback path for one navigated file. Files that arrive after their load was cancelled,
        /// and files whose parent is not the folder being loaded, are dropped. A new item that
        /// equals mSelectedFile is scrolled into view.
        /// </summary>
        private void AddFile(CoffeeFile f, CoffeeFile parent, CancellationToken token)
        {
            if (token.IsCancellationRequested)
            {
                Logger.Instance.Info("FileBrowsePage:LoadFiles:AddFile", "xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx no in operation: is canceled");
                return;   // 有上一个操作，新的操作的回调中，已取消。
            }

            if (!f.Parent(parent.Handle))
            {
                Logger.Instance.Info("FileBrowsePage:LoadFiles:AddFile", f.BasicProperties.Name + " parent is not " + parent.BasicProperties.Name + ":" + parent.Handle);
                return;
            }
               FileItem fitem = AddFile(f);
                if (mSelectedFile != null && f.Equals(mSelectedFile))
                {
                    if (FileList.Visibility == Visibility.Visible)
                    {
                        FileList.ScrollIntoView(fitem);
                    }
                    else
                    {
                        PictureList.ScrollIntoView(fitem);
                    }
                }
        }

        /// <summary>
        /// May be called from any thread, because the work is queued on the dispatcher. bRefresh
        /// chooses the UpdateAll navigation policy instead of Lazy, bClear empties the lists first,
        /// and isrefresh switches the loading text. The old load is cancelled before the panels are
        /// reset, and Navigate runs only after the new CancellationTokenSource exists.
        /// </summary>
        private void LoadFiles(CoffeeFile folder,Boolean bRefresh = false,Boolean bClear = true,Boolean isrefresh = false)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                Logger.Instance.Info("FileBrowserPage:LoadFiles", "Load Folder: " + folder.BasicProperties.Name + ":" + folder.Handle); 
                CancelOperation();
                OnStartLoading(folder, bClear, isrefresh);
                this.mCts = new CancellationTokenSource();
            Task.Run(() => { Navigate(folder, bRefresh); });    /*After ui refresh*/
            }));
        }

        /// <summary>
        /// Runs on the thread pool. It waits for the previous load to release mSignal, and returns
        /// without entering when this load's token is cancelled first, so no Exit is owed in that
        /// case. Then it starts navigation with a callback that sends every result to the UI
        /// thread.
        /// </summary>
        private void Navigate(CoffeeFile folder,Boolean bRefresh)
        {
            try
            {

                if (!mSignal.Wait(this.mCts.Token))
                {
                    Logger.Instance.Info("FileBrowserPage:LoadFiles", folder.BasicProperties.Name + ":" + folder.Handle + " : caneled");
                    return;  // If go to here means, this operation is Canceled.
                }

                CoffeeFile current = folder;
                // NavigateFolder calls this for each child and once with null at the end. Each
                // call is queued on the dispatcher, so AddFile and OnLoadEnd run in the order of
                // the calls and on the UI thread.
                OnCoffeeFileReceived callback = (f, token) =>
                {
                   Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        if (f == null)
                        {
                            OnLoadEnd(current, token);
                        }
                        else
                        {
                            AddFile(f, folder, token);
                        }
                    }));
                };
                Logger.Instance.Info("FileBrowserPage:LoadFiles", "Navigate Folder: " + folder.BasicProperties.Name + ":" + folder.Handle);
                // Refresh asks for UpdateAll, and ordinary navigation uses Lazy.
                CoffeeDevice.NavigatePolicy policy = bRefresh ? CoffeeDevice.NavigatePolicy.UpdateAll : CoffeeDevice.NavigatePolicy.Lazy;
               
                // Folders inside the picture category, except the inbox itself, are navigated
                // virtually, which matches the picture grid that ShowContent chooses for them.
                if (IsPicCategory() && !IsInBoxFolder(folder))
                {
                    folder.IsVirtualNavigate = true;
                }
                else
                {
                    folder.IsVirtualNavigate = false;
                }

                // Keeps the operation so that CancelOperation can stop it, and OnLoadEnd clears it
                // when the load ends.
                mOperation = FileShareManager.Instance.NavigateFolder(folder, policy, callback);
            }
            catch (System.ObjectDisposedException)
            {

            }
            catch (Exception exp)
            {
                Logger.Instance.Error("FileBrowserPage:Navigate", exp.Message);
            }
        }
        private void img_min_MouseEnter(object sender, MouseEventArgs e)
        {
            img_min.Source = new BitmapImage(new Uri(@"..\Resources\btn_min_on.png", UriKind.Relative));
        }

        private void img_min_MouseLeave(object sender, MouseEventArgs e)
        {
            img_min.Source = new BitmapImage(new Uri(@"..\Resources\btn_min_normal.png", UriKind.Relative));
        }

        private void img_min_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            img_min.Source = new BitmapImage(new Uri(@"..\Resources\btn_min_on.png", UriKind.Relative));
        }

        /// <summary>
        /// On release, resets the button image and minimises the main window.
        /// </summary>
        private void img_min_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            img_min.Source = new BitmapImage(new Uri(@"..\Resources\btn_min_normal.png", UriKind.Relative));
            MainWindow.Current.WindowState = WindowState.Minimized;
        }

        private void img_close_MouseEnter(object sender, MouseEventArgs e)
        {
            img_close.Source = new BitmapImage(new Uri(@"..\Resources\btn_close_on.png", UriKind.Relative));
        }

        private void img_close_MouseLeave(object sender, MouseEventArgs e)
        {
            img_close.Source = new BitmapImage(new Uri(@"..\Resources\btn_close_normal.png", UriKind.Relative));
        }

        private void img_close_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            img_close.Source = new BitmapImage(new Uri(@"..\Resources\btn_close_click.png", UriKind.Relative));
        }

        /// <summary>
        /// On release, the close button image is set back to its hover state before the stored
        /// preferences decide what happens.
        /// </summary>
        private void img_close_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            img_close.Source = new BitmapImage(new Uri(@"..\Resources\btn_close_on.png", UriKind.Relative));

            // The close button follows saved preferences once the warning has been answered: 1
            // closes and 0 minimises, as in MainWindow. Without an answer, the warning dialog is shown.
            if (ConfigManager.Instance.GetCloseWarnFlag() == 1)
            {
                if (ConfigManager.Instance.GetCloseFlage() == 1)
                {
                    MainWindow.Current.CloseThisMainWindow();
                }
                else if (ConfigManager.Instance.GetCloseFlage() == 0)
                {
                    MainWindow.Current.MinSizeThisMainWindow();
                }
            }
            else
            {
                // ShowDialog blocks until the warning dialog closes, and this method takes no
                // further action afterwards.
                CloseWarn closewarn = new CloseWarn();
                closewarn.ShowDialog();
            }
        }

        /// <summary>
        /// Releases mSignal. An error during disposal is logged and not rethrown.
        /// </summary>
        public void Dispose()
        {
            try { mSignal.Dispose(); }
            catch (Exception exp)
            {
                Logger.Instance.Error("FileBrowserPage:Dispose", exp.Message);
            }
        }


        /// <summary>
        /// Lets the title bar drag the main window. Window.DragMove throws when the left button is
        /// not down, which is ignored here.
        /// </summary>
        private void tb_title_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                MainWindow.Current.DragMove();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Callback given to uploads, which runs on the UI thread. When files were sent, the inbox
        /// badge is shown first. If a load is still unfinished, that folder is loaded again without
        /// clearing. Otherwise the current folder's children are merged into the list, known
        /// folders are refreshed to show new child counts, and OnLoadEnd updates the panels.
        /// </summary>
        private void LocalRefresh(Boolean filessended)
        {
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                try
                {
                    if (filessended)
                    {
                        FileInbox();
                    }
                    // 刷新期间，如果有加载就重新全新加载。
                    if (this.Sp_Loading.Visibility == Visibility.Visible)
                    {
                        LoadFiles(CurrentFolder,false,false);
                        return;
                    }
                    // Hides the empty panel and picks the list again, so that newly added children
                    // become visible.
                    if (this.Sp_NoFiles.Visibility == Visibility.Visible ) {  Sp_NoFiles.Visibility = Visibility.Collapsed; this.ShowContent(); }
                    foreach (var item in CurrentFolder.Children)
                    {
                        if (!mFilesSet.ContainsKey(item.Handle))
                        {
                            AddFile(item, CurrentFolder, CancellationToken.None);
                        }
                        else
                        {
                            if (item.BasicProperties.IsFolder)
                            {
                                Logger.Instance.Debug("FileBrowserPage:LocalRefresh", item.BasicProperties.Name + " : " + item.BasicProperties.ChildNum);
                                mFilesSet[item.Handle].Refresh();
                            }
                        }
                    }
                    OnLoadEnd(CurrentFolder, CancellationToken.None);
                }
                catch (Exception exp)
                {
                    Logger.Instance.Error("FileBrowserPage:LocalRefresh", exp.Message);
                }
            }));
        }

        /// <summary>
        /// Full reload of the current folder with the UpdateAll policy, cleared lists and the
        /// refresh text. The loading panel is shown right away, before the queued load starts.
        /// </summary>
        private void ReloadFiles(object sender, MouseButtonEventArgs e,Boolean isrefresh = false)
        {
            this.TbkMessage.Text = Application.Current.TryFindResource("refreshingdesc") as String;
            this.Sp_Loading.Visibility = Visibility.Visible;
            LoadFiles(CurrentFolder,true,true,true);
        }

        /// <summary>
        /// Pauses the running load while the file dialog is open. The chosen files are uploaded,
        /// and LocalRefresh updates the list afterwards. When the dialog is cancelled or nothing is
        /// chosen, the interrupted load starts again.
        /// </summary>
        private void ImportFiles(object sender, MouseButtonEventArgs e)
        {
            Logger.Instance.Error("FileBrowserPage:ImportFiles", "ImportFiles");
            CancelOperation();
            List<String> filePaths = new List<String>();
            System.Windows.Forms.OpenFileDialog fileDlg = new System.Windows.Forms.OpenFileDialog();
            fileDlg.Multiselect = true;
            if (fileDlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                filePaths.AddRange(fileDlg.FileNames);
            }
            if (filePaths.Count > 0)
            {
                UploadFiles(this.Dispatcher, filePaths.ToArray(), LocalRefresh);
            }
            else
            {
                ResumeLoading();
            }
            DisposeResource(fileDlg);
        }

        /// <summary>
        /// Disposes an object and logs any error. A null argument is skipped.
        /// </summary>
        private void DisposeResource(IDisposable res)
        {
            try
            {
                if (res != null)
                {
                    res.Dispose();
                }
            }
            catch (Exception exp)
            {
                Logger.Instance.Error("FileBrowsePage:DisposeResource", exp.Message);
            }
        }

        #region Export

        /// <summary>
        /// When multi-select starts, makes each item's own look match the list: the item that was
        /// selected is marked, and all others are unmarked. Items that are not FileItems are
        /// skipped.
        /// </summary>
        private void FileList_EnterSelectionMode()
        {
            FileItem si = FileList.SelectedItem as FileItem;
            foreach (var item in FileList.Items)
            {
                FileItem fitem = item as FileItem;
                if (fitem != null)
                {
                    if (si != null && si.File.Equals(fitem.File))
                    {
                        fitem.Selected();
                    }
                    else
                    {
                        fitem.UnSelected();
                    }
                }
            }
        }

        /// <summary>
        /// Returns every item in the file list to its normal look.
        /// </summary>
        private void FileList_ExitSelectionMode()
        {
            foreach (var item in FileList.Items)
            {
                (item as FileItem).ExitSelectionMode();
            }
        }

        /// <summary>
        /// Does the same for the picture grid as FileList_EnterSelectionMode does for the file
        /// list.
        /// </summary>
        private void PictureList_EnterSelectionMode()
        {
            FileItem si = PictureList.SelectedItem as FileItem;
            foreach (var item in PictureList.Items)
            {
                FileItem fitem = item as FileItem;
                if (fitem != null)
                {
                    if (si != null && si.File.Equals(fitem.File))
                    {
                        fitem.Selected();
                    }
                    else
                    {
                        fitem.UnSelected();
                    }
                }
            }
        }

        private void PictureList_ExitSelectionMode()
        {
            foreach (var item in PictureList.Items)
            {
                (item as FileItem).ExitSelectionMode();
            }
        }

        /// <summary>
        /// Switches the visible list to multiple selection and shows the selection toolbar. The
        /// running load is cancelled here and resumes when multi-select ends. The SelectionChanged
        /// handler is detached while the mode changes and the selection is cleared, so those
        /// changes do not reach it. The counter then shows 0.
        /// </summary>
        private void EnterMultiSelectMode()
        {
            Logger.Instance.Info("FileBrowsePage:EnterMultiSelectMode", "EnterMultiSelectMode");
            this.CancelOperation();
            Grid_Import_Export.Visibility = Visibility.Collapsed;
            Grid_Chose.Visibility = Visibility.Visible;
            if (FileList.Visibility == Visibility.Visible)
            {
                // Cancel Binding.
                this.FileList.SelectionChanged -= FileList_SelectionChanged;
                FileList.SelectionMode = SelectionMode.Multiple;
                FileList.SelectedItem = null;
                tb_count.Text = String.Format(FileBrowse_page.STR_SELECTED_FILES_INFO, FileList.SelectedItems.Count);
                FileList_EnterSelectionMode();
                this.FileList.SelectionChanged += FileList_SelectionChanged;
            }
            else
            {
                this.PictureList.SelectionChanged -= PictureList_SelectionChanged;
                PictureList.SelectionMode = SelectionMode.Multiple;
                PictureList.SelectedItem = null;
                tb_count.Text = String.Format(FileBrowse_page.STR_SELECTED_FILES_INFO, PictureList.SelectedItems.Count);
                PictureList_EnterSelectionMode();
                this.PictureList.SelectionChanged += PictureList_SelectionChanged;
            }
        }

        private void EnterExportMode(object sender, MouseButtonEventArgs e)
        {
            EnterMultiSelectMode();
        }

        private void list_files_DragEnter(object sender, DragEventArgs e)
        {

        }

        private void list_files_DragOver(object sender, DragEventArgs e)
        {

        }

        private void list_files_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                int itemCnt = ((string[])e.Data.GetData(DataFormats.FileDrop)).Length;
                foreach (string item in (string[])e.Data.GetData(DataFormats.FileDrop))
                {
                    string filepath = item;
                }
            }
        }

        private void list_files_DragLeave(object sender, DragEventArgs e)
        {

        }

        /// <summary>
        /// Marks an item as selected, ignoring anything that is not a FileItem.
        /// </summary>
        private void SelectItem(Object x)
        {
            FileItem fitem = x as FileItem;

            if (fitem != null)
            {
                fitem.Selected();
            }
        }

        /// <summary>
        /// Unmarks an item, ignoring anything that is not a FileItem.
        /// </summary>
        private void UnSelectItem(Object x)
        {
            FileItem fitem = x as FileItem;
            if (fitem != null)
            {
                fitem.UnSelected();
            }
        }

        /// <summary>
        /// In multi-select mode it updates the counter, marks added items, unmarks removed ones and
        /// sets the select-all button. With an empty list both counts are 0, so the button shows
        /// the full state. In single mode a change is accepted only when the last pointer event was
        /// a left-button press, or no event has been recorded since the last button up. Otherwise
        /// the previous item is selected again.
        /// </summary>
        private void FileList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.Grid_Chose.Visibility == Visibility.Visible)
            {
                tb_count.Text = String.Format(FileBrowse_page.STR_SELECTED_FILES_INFO, FileList.SelectedItems.Count);

                foreach (var item in e.AddedItems)
                {
                    SelectItem(item);
                }

                foreach (var item in e.RemovedItems)
                {
                    UnSelectItem(item);
                }
                if (FileList.SelectedItems.Count == FileList.Items.Count)
                {
                    UIFullSelected();
                }
                else
                {
                    UIUnFullSelected();
                }
            }
            else
            {
                if (stackEvent.Count > 0)
                {
                    var stackTopEvent = stackEvent.Peek();
                    if (stackTopEvent != EventTypeName.PreviewMouseLeftButtonDown)
                    {
                        if (this.PreSelectItem != null)
                        {
                            // Setting SelectedItem raises SelectionChanged again. That call
                            // reaches this line with the item already selected, which raises no
                            // further event, so the restore ends after one extra call.
                            FileList.SelectedItem = PreSelectItem;
                            return;
                        }
                    }
                }
                this.PreSelectItem = FileList.SelectedItem;
            }
        }

        /// <summary>
        /// Same rules as FileList_SelectionChanged, applied to the picture grid.
        /// </summary>
        private void PictureList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.Grid_Chose.Visibility == Visibility.Visible)
            {
                tb_count.Text = String.Format(FileBrowse_page.STR_SELECTED_FILES_INFO, PictureList.SelectedItems.Count);

                foreach (var item in e.AddedItems)
                {
                    SelectItem(item);
                }

                foreach (var item in e.RemovedItems)
                {
                    UnSelectItem(item);
                }
                if (PictureList.SelectedItems.Count == PictureList.Items.Count)
                {
                    UIFullSelected();
                }
                else
                {
                    UIUnFullSelected();
                }
            }
            else
            {
                if (stackEvent.Count > 0)
                {
                    var stackTopEvent = stackEvent.Peek();
                    if (stackTopEvent != EventTypeName.PreviewMouseLeftButtonDown)
                    {
                        if (this.PreSelectItem != null)
                        {
                            PictureList.SelectedItem = PreSelectItem;
                            return;
                        }
                    }

                }
                this.PreSelectItem = PictureList.SelectedItem;
            }
        }

        private void FileShareMenuItem_SaveFile_Click(object sender, RoutedEventArgs e)
        {
            MenuItem menuItem = sender as MenuItem;
            if (menuItem == null)
            {
                return;
            }
            Object data = menuItem.DataContext;
        }

        /// <summary>
        /// True only when a root has been loaded and that root is the picture category.
        /// </summary>
        private Boolean IsPicCategory()
        {
            return this.mRoot != null && mRoot.Handle == (UInt32)FileCategory.PicCategory;
        }

        /// <summary>
        /// Collects the files behind the selected items of the visible list. Folders are left out
        /// unless bIncludeDir is true. Export and drag-out use the default, and delete passes true.
        /// </summary>
        private List<CoffeeFile> GetSelectedFiles(Boolean bIncludeDir = false)
        {
            List<CoffeeFile> selected = new List<CoffeeFile>();
            if (FileList.Visibility == Visibility.Visible)
            {
                foreach (var item in FileList.SelectedItems)
                {
                    FileItem fi = item as FileItem;
                    if (fi != null)
                    {
                        if (bIncludeDir)
                        {
                            selected.Add(fi.File);
                        }
                        else
                        {
                            if (!fi.File.BasicProperties.IsFolder)
                            {
                                selected.Add(fi.File);
                            }
                        }
                    }
                }
            }
            else
            {
                foreach (var item in PictureList.SelectedItems)
                {
                    FileItem fi = item as FileItem;
                    if (fi != null)
                    {
                        if (bIncludeDir)
                        {
                            selected.Add(fi.File);
                        }
                        else
                        {
                            if (!fi.File.BasicProperties.IsFolder)
                            {
                                selected.Add(fi.File);
                            }
                        }
                    }
                }
            }
            return selected;
        }

        /// <summary>
        /// SelectAll raises SelectionChanged, which marks each item in multi-select mode. The
        /// counter is set to the item count directly.
        /// </summary>
        private void FullSelectFile()
        {
            if (FileList.Visibility == Visibility.Visible)
            {
                FileList.SelectAll();
                tb_count.Text = String.Format(FileBrowse_page.STR_SELECTED_FILES_INFO, FileList.Items.Count);
            }
            else
            {
                PictureList.SelectAll();
                tb_count.Text = String.Format(FileBrowse_page.STR_SELECTED_FILES_INFO, PictureList.Items.Count);
            }
        }

        /// <summary>
        /// Unmarks every item before clearing the list's selection, then sets the counter to 0.
        /// </summary>
        private void UnFullSelectFile()
        {
            if (FileList.Visibility == Visibility.Visible)
            {
                foreach (var item in FileList.Items)
                {
                    UnSelectItem(item);
                }
                FileList.UnselectAll();
            }
            else
            {
                foreach (var item in PictureList.Items)
                {
                    UnSelectItem(item);
                }
                PictureList.UnselectAll();
            }
            tb_count.Text = String.Format(FileBrowse_page.STR_SELECTED_FILES_INFO, 0);
        }

        #endregion Export

        /// <summary>
        /// Folders are never opened. A file is opened from its local path when that file exists,
        /// otherwise from its cache path. When neither exists, the load is paused while a modal
        /// ProcessPage runs for the cache path, and it resumes afterwards.
        /// </summary>
        private void OpenFile(CoffeeFile f)
        {
            if (f.BasicProperties.IsFolder) { return; }
            String CachePath = FileShareManager.Instance.GetCachePath(f);
            if (!String.IsNullOrEmpty(f.LocalPath) && FileTool.FileExist(f.LocalPath))
            {
                FileShareManager.OpenFile(f.LocalPath);
            }
            else if (FileTool.FileExist(CachePath))
            {
                FileShareManager.OpenFile(CachePath);
            }
            else
            {
                CancelOperation();

                List<CoffeeFile> files = new List<CoffeeFile>();
                files.Add(f);
                ProcessPage pp = new ProcessPage(CachePath, files, true);
                pp.ShowDialog();

                ResumeLoading();
            }


        }

        /// <summary>
        /// Exports the selected files to a chosen folder. Folders are not exported, and with no
        /// files selected the method returns before any dialog, still in multi-select mode. For a
        /// single file the target path includes the file name, so "C:\\Out" and "a.jpg" give
        /// "C:\\Out\\a.jpg". More than one file gets the folder alone. Multi-select ends whether or
        /// not the dialog was confirmed.
        /// </summary>
        private void ExportFiles(object sender, MouseButtonEventArgs e)
        {
            String path = null;
            List<CoffeeFile> selected = GetSelectedFiles();
            if (selected.Count < 1)
            {
                return;
            }
            System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog();
            if (!String.IsNullOrEmpty(mPreviousDownloadDir)) { dlg.SelectedPath = mPreviousDownloadDir; }
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                path = dlg.SelectedPath;
                mPreviousDownloadDir = path;
                if (selected.Count == 1)
                {
                    path = path + "\\" + selected[0].BasicProperties.Name;
                }
                ProcessPage pp = new ProcessPage(path, selected, false);
                pp.ShowDialog();
            }
            DisposeResource(dlg);
            ExitMultiSelectMode();
        }

        /// <summary>
        /// Leaves multi-select and then starts again any load that was cancelled when multi-select
        /// began.
        /// </summary>
        private void ExitMultiSelectMode()
        {
            ExitExportMode();
            ResumeLoading();
        }

        private void QuitExportMode(object sender, MouseButtonEventArgs e)
        {
            this.ExitMultiSelectMode();
        }

        /// <summary>
        /// Drops the operation reference under the same lock that CancelOperation uses.
        /// </summary>
        private void ClearOperation()
        {
            lock (this)
            {
                mOperation = null;
            }
        }

        /// <summary>
        /// Returns the visible list to single selection and shows the import/export toolbar again.
        /// The handler is detached while the selection is cleared, as in EnterMultiSelectMode. Only
        /// the visible list is reset.
        /// </summary>
        private void ExitExportMode()
        {
            if (PictureList.Visibility == Visibility.Visible)
            {
                PictureList.SelectionChanged -= PictureList_SelectionChanged;
                PictureList.SelectionMode = SelectionMode.Single;
                PictureList.SelectedItem = null;
                PictureList_ExitSelectionMode();
                PictureList.SelectionChanged += PictureList_SelectionChanged;
            }
            else
            {
                FileList.SelectionChanged -= FileList_SelectionChanged;
                FileList.SelectionMode = SelectionMode.Single;
                FileList.SelectedItem = null;
                FileList_ExitSelectionMode();
                FileList.SelectionChanged += FileList_SelectionChanged;
            }
            Grid_Import_Export.Visibility = Visibility.Visible;
            Grid_Chose.Visibility = Visibility.Collapsed;

            bFullSelected = false;
            img_mulitisel.Source = new BitmapImage(new Uri(@"..\Resources\SL_CHECK_BLUE_0.png", UriKind.Relative));
        }

        /// <summary>
        /// Only the refresh button is switched; the other toolbar buttons keep their state.
        /// </summary>
        private void EnableImportExportMode(Boolean bEnable)
        {
            img_refresh.IsEnabled = bEnable;
        }

        /// <summary>
        /// bSuspend shows the switching text and hides the spinner. Otherwise the loading text and
        /// the spinner are shown. isrefresh replaces either text with the refreshing text.
        /// </summary>
        private void LoadingUI(Boolean bSuspend,Boolean isrefresh = false)
        {
            TbkMessage.Text = bSuspend ? FileBrowse_page.STR_SUSUPEND_LOAD : FileBrowse_page.STR_LOADING;
            if (isrefresh) {
                TbkMessage.Text = Application.Current.TryFindResource("refreshingdesc") as String;
            }
            Img_Loading.Visibility = bSuspend ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Stops the current load and operation. A visible loading panel is switched to the
        /// suspended text but stays visible, which is what ResumeLoading later checks. The token
        /// source is cancelled and set to null, the operation is cancelled, and the finally block
        /// clears the reference even when cancelling throws.
        /// </summary>
        public void CancelOperation()
        {
            try
            {
                lock (this)
                {
                    if (Sp_Loading.Visibility == Visibility.Visible)
                    {
                        LoadingUI(true);
                        Logger.Instance.Info("FileBrowserPage:CancelOperation", "LoadingUI(true)");
                    }
                    if (mCts != null)
                    {
                        mCts.Cancel();
                        mCts = null;
                    }
                    if (this.mOperation != null)
                    {
                        mOperation.Cancel();
                    }

                }
            }
            catch (Exception exp)
            {
                Logger.Instance.Error("FileBrowserPage:CancelOperation", exp.Message);
            }
            finally
            {
                this.ClearOperation();
            }
        }

        /// <summary>
        /// Serves both mouse-up and touch-up, which the type name of e tells apart. The Tag set in
        /// ImgBack_MouseEnter records which kinds arrived since the pointer entered. The first
        /// release goes up one level. When a release of the other kind follows, such as the mouse
        /// event raised from the same touch, only the image is reset.
        /// </summary>
        private void ImgBack_MouseUp(object sender, EventArgs e)
        {
            ImgBack.Source = new BitmapImage(new Uri(@"..\Resources\SL_BACKIMG_ON.png", UriKind.Relative));
            
            var mouseAndTouch = ((Image)sender).Tag as MouseAndTouch;
            var typpe = e.GetType();
            if (typpe.Name.Equals("TouchEventArgs"))
            {
                mouseAndTouch.touchflag = 1;
            }
            else if (typpe.Name.Equals("MouseButtonEventArgs"))
            {
                mouseAndTouch.mouseflag = 1;
            }

            if (mouseAndTouch.mouseflag == 1 && mouseAndTouch.touchflag == 1)
            {
                ImgBack.Source = new BitmapImage(new Uri(@"..\Resources\SL_BACKIMG.png", UriKind.Relative));
            }
            else
            {
                BacktoUpLevel();
            }
        }
        //回到文件页的根目录
        public void BacktoRoot()
        {
            // Leaves the page whatever the depth: it ends multi-select, empties the back stack,
            // cancels the load and switches the main window to the connected page.
            try
            {
                ExitExportMode();
                mTree.Clear();
                Logger.Instance.Info("FileBrowsePage:ImgBack_MouseUp", "ImgBack_MouseUp Root Folder");
                CancelOperation();
                MainWindow.Current.UISwitch((int)MainWindow.em_pages.em_connected, 0);
                MainWindow.Current.SetTabflag(false); //设置操作标志  
            }
            catch (Exception exp)
            {
                Logger.Instance.Info("BacktoRoot", exp.Message);
            }
        }
        public void BacktoUpLevel()
        {
            // At the root, or with an empty back stack, this leaves the page like BacktoRoot but
            // keeps the stack. Otherwise it pops the parent and loads it, and OnStartLoading then
            // makes the folder just left the scroll target.
            try
            {
                ExitExportMode();
                if (CurrentFolder.Equals(mRoot) || mTree.Count < 1)
                {
                    Logger.Instance.Info("FileBrowsePage:BacktoUpLevel", "ImgBack_MouseUp Root Folder");
                    CancelOperation();
                    MainWindow.Current.UISwitch((int)MainWindow.em_pages.em_connected, 0);
                    MainWindow.Current.SetTabflag(false); //设置操作标志  
                }
                else
                {
                    CoffeeFile folder = mTree.Pop();
                    LoadFiles(folder);
                }
            }
            catch (Exception exp)
            {
                Logger.Instance.Info("BacktoUpLevel", exp.Message);
            }
        }
        /// <summary>
        /// Resets both flags each time the pointer enters, so ImgBack_MouseUp starts counting
        /// again.
        /// </summary>
        private void ImgBack_MouseEnter(object sender, EventArgs e)
        {
            ImgBack.Source = new BitmapImage(new Uri(@"..\Resources\SL_BACKIMG_ON.png", UriKind.Relative));
            MouseAndTouch mouseAndTouch = new MouseAndTouch();
            mouseAndTouch.mouseflag = 0;
            mouseAndTouch.touchflag = 0;
            ((Image)sender).Tag = mouseAndTouch;
        }

        private void ImgBack_MouseLeave(object sender, EventArgs e)
        {
            ImgBack.Source = new BitmapImage(new Uri(@"..\Resources\SL_BACKIMG.png", UriKind.Relative));
        }

        private void ImgBack_MouseLeftButtonDown(object sender, EventArgs e)
        {
            ImgBack.Source = new BitmapImage(new Uri(@"..\Resources\SL_BACKIMG_CLICK.png", UriKind.Relative));
        }
        /// <summary>
        /// Instance version of UploadFiles. It also reloads the file list after the upload when the
        /// list, not the picture grid, is visible. All work runs later on the given dispatcher, and
        /// the caller does not wait for it.
        /// </summary>
        public void UploadFilesNew(Dispatcher disp, String[] paths, Action<Boolean> RefreshUI)
        {

            disp.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                try
                {
                    if (paths == null || paths.Length < 1)
                    {
                        return;
                    }
                    // When Utils.Tools.ContainsDisk reports true for the paths, nothing is
                    // uploaded.
                    if (Utils.Tools.ContainsDisk(paths))
                    {
                        return;
                    }
                    List<PhysicalFile> allfiles = new List<PhysicalFile>();
                    foreach (var path in paths)
                    {
                        PhysicalFile f = new PhysicalFile();
                        f.Path = path;
                        // Any path that FileTool.IsFile does not accept as a file is sent as a
                        // folder.
                        f.IsFolder = !FileTool.IsFile(f.Path);
                        allfiles.Add(f);
                    }
                    if (allfiles.Count < 1) { return; }
                    ProcessPage pp = new ProcessPage(null, allfiles);
                    pp.ShowDialog();

                    if (RefreshUI != null)
                    {
                        // ProcessPage is modal, so this runs after it closes. It blocks the UI
                        // thread until FileShareManager's current operation is done, then passes
                        // FilesSended to the callback.
                        FileShareManager.Instance.WaitCurrentOperationDone();
                        RefreshUI(pp.FilesSended);
                    }
                    if (this.FileList.Visibility == Visibility.Visible)  //列表形式 回列表范围
                    {
                        // Passing nulls reaches the same check as the toolbar button, so a reload
                        // starts only when no load is showing.
                        img_refresh_MouseLeftButtonUp(null,null);
                    }
                }
                catch (Exception exp)
                {
                    Logger.Instance.Error("FileBrowsePage:GridDragArea_Drop", exp.Message);
                }
            }));
        }

        /// <summary>
        /// Static, so it can be used without a page instance. It works like UploadFilesNew but does
        /// not reload the list at the end.
        /// </summary>
        public static void UploadFiles(Dispatcher disp, String[] paths, Action<Boolean> RefreshUI)
        {

            disp.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                try
                {
                    if (paths == null || paths.Length < 1)
                    {
                        return;
                    }
                    if (Utils.Tools.ContainsDisk(paths))
                    {
                        return;
                    }
                    List<PhysicalFile> allfiles = new List<PhysicalFile>();
                    foreach (var path in paths)
                    {
                        PhysicalFile f = new PhysicalFile();
                        f.Path = path;
                        f.IsFolder = !FileTool.IsFile(f.Path);
                        allfiles.Add(f);
                    }
                    if (allfiles.Count < 1) { return; }
                    ProcessPage pp = new ProcessPage(null, allfiles);
                    pp.ShowDialog();

                    if (RefreshUI != null)
                    {
                        FileShareManager.Instance.WaitCurrentOperationDone();
                        RefreshUI(pp.FilesSended);
                    }
                } catch (Exception exp)
                {
                    Logger.Instance.Error("FileBrowsePage:GridDragArea_Drop", exp.Message);
                }
            }));
        }

        /// <summary>
        /// Clears the main window's drop effects first, then uploads the dropped files or folders.
        /// The load is cancelled first, and LocalRefresh merges the results afterwards.
        /// </summary>
        private void GridDragArea_Drop(object sender, DragEventArgs e)
        {
            try
            {
                MainWindow.Current.DropLeaveEffect();
                MainWindow.Current.DropLeaveLeaveEffect();
                if (!e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    return;
                }
                String[] s = e.Data.GetData(DataFormats.FileDrop, true) as String[];
                if (s == null || s.Length < 1)
                {
                    return;
                }
                Logger.Instance.Info("FileBrowsePage:GridDragArea_Drop", "GridDragArea_Drop");
                CancelOperation();
                UploadFilesNew(this.Dispatcher, s, LocalRefresh);
            }
            catch (Exception exp)
            {
                Logger.Instance.Error("FileBrowsePage:GridDragArea_Drop", exp.Message);
            }
        }

        /// <summary>
        /// Starts every drag with no effect. Handled is set in finally, so parent elements do not
        /// handle the enter event whatever path is taken.
        /// </summary>
        private void GridDragArea_DragEnter(object sender, DragEventArgs e)
        {
            try
            {
                e.Effects = DragDropEffects.None;

                if (!e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    return;
                }

                String[] s = e.Data.GetData(DataFormats.FileDrop, true) as String[];
                if (s == null || s.Length < 1)
                {
                    return;
                }
            }
            catch (Exception exp)
            {
                Logger.Instance.Error("FileBrowsePage:GridDragArea_Drop", exp.Message);
            }
            finally
            {
                e.Handled = true;
            }
        }

        private void GridDragArea_DragLeave(object sender, DragEventArgs e)
        {
            MainWindow.Current.DropLeaveEffect();
            MainWindow.Current.DropLeaveLeaveEffect();
        }

        /// <summary>
        /// Offers Copy only for a non-empty file drop while FileShareManager is not transferring
        /// and ContainsDisk reports false. The main window's drop effect is placed at the pointer's
        /// screen position before the file list is checked.
        /// </summary>
        private void GridDragArea_DragOver(object sender, DragEventArgs e)
        {
            try
            {
                e.Effects = DragDropEffects.Copy;
                if (!e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    e.Effects = DragDropEffects.None;
                    return;
                }

                if (FileShareManager.FileTransfering)
                {
                    e.Effects = DragDropEffects.None;
                    return;
                }
                MainWindow.Current.DropOnEffect(PointToScreen(e.GetPosition(this)));
                String[] s = e.Data.GetData(DataFormats.FileDrop, true) as String[];
                if (s == null || s.Length < 1)
                {
                    e.Effects = DragDropEffects.None;
                    return;
                }

                if(Utils.Tools.ContainsDisk(s))
                {
                    e.Effects = DragDropEffects.None;
                    return;
                }
            }
            catch (Exception exp)
            {
                Logger.Instance.Error("FileBrowsePage:GridDragArea_Drop", exp.Message);
            }
            finally
            {
                e.Handled = true;
            }
        }
        /// <summary>
        /// Shows the transfer panel and starts the frame timer. HideFlow stops it, and the frame
        /// counters keep their values in between.
        /// </summary>
        public void ShowFlow()
        {
            grid_flow.Visibility = Visibility.Visible;
            m_lbfowtimer.Start();
        }
        public void HideFlow()
        {
            grid_flow.Visibility = Visibility.Collapsed;
            m_lbfowtimer.Stop();
        }

        private void FileList_DragLeave(object sender, DragEventArgs e)
        {
            Logger.Instance.Error("FileBrowsePage:FileList_DragLeave", "DragLeave");
        }

        /// <summary>
        /// Starts the drag and logs any error instead of letting it reach the event handler.
        /// </summary>
        private void DoDragDrop(DependencyObject dragSource,VirtualFileDataObject virtualFileDataObject,DragDropEffects allowedEffects,Boolean touch,Cursor cursor)
        {
            try
            {
                VirtualFileDataObject.DoDragDrop(dragSource, virtualFileDataObject, allowedEffects, touch, cursor);
            }
            catch(Exception exp)
            {
                Logger.Instance.Error("FileBrowsePage:DoDragDrop", exp.Message);
            }
        }

        /// <summary>
        /// Walks up the visual tree from the element itself and returns the first element of type
        /// T, or default when none is found. A press on a TextBlock inside a ListBoxItem template
        /// returns that ListBoxItem.
        /// </summary>
        private static T FindAnchestor<T>(DependencyObject current) where T : DependencyObject
        {
            if (current == null)
            {
                return default(T);
            }
            do
            {
                if (current is T)
                {
                    return (T)current;
                }
                current = VisualTreeHelper.GetParent(current);
            } while (current != null);
            return default(T);
        }

        /// <summary>
        /// Records a mouse press with its source element and window position. This lets
        /// FileList_MouseMove start a drag and marks the press as the top event for
        /// SelectionChanged.
        /// </summary>
        private void FileList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            stackEvent.Push(EventTypeName.PreviewMouseLeftButtonDown);
            mTouchState.Presse(e.OriginalSource as DependencyObject, e.GetPosition(null), false);
        }

        /// <summary>
        /// Builds the set of files to drag out. It starts from the selected files. When the item
        /// under the press is not among them, multi-select mode adds it to the selection, and
        /// single mode drags that item alone. Folders are removed, and with no files left nothing
        /// is dragged. The two callbacks go back to the UI thread: the first pauses the load and
        /// shows the ProcessPage, the second releases the press, closes the page and ends
        /// multi-select.
        /// </summary>
        private void DragDropToTarget(Object sender, DependencyObject srcElement,Boolean touch)
        {
            try
            {
                Logger.Instance.Info("FileBrowsePage:DragDropToTarget", "start drag " + (sender is ListBox).ToString()+" Touch:"+touch.ToString());
                List<CoffeeFile> exportFiles = GetSelectedFiles();
                   FileItem fitem = null;
                    if (sender is ListBox)
                    {
                        ListBoxItem src = FindAnchestor<ListBoxItem>(srcElement);
                        if (src != null)
                        {
                            fitem = src.DataContext as FileItem;
                        }
                        else
                        {
                        Logger.Instance.Info("FileBrowsePage:DragDropToTarget", "can't find item to drag");
                       }
                    }
                    else
                    {
                        if (sender is ListView)
                        {
                            ListViewItem src = FindAnchestor<ListViewItem>(srcElement);
                            if (src != null)
                            {
                                fitem = src.DataContext as FileItem;
                            }
                            else
                            {
                            Logger.Instance.Info("FileBrowsePage:DragDropToTarget", "can't find item to drag");
                        }
                        }
                    }

                if (fitem == null)
                {
                    Logger.Instance.Info("FileBrowsePage:DragDropToTarget", "illegal item");
                }
                else if(exportFiles.Find(x=> x.Equals(fitem.File)) == null)
                {
                    if (Grid_Chose.Visibility == Visibility.Visible)
                    {
                        fitem.Selected();
                        if (FileList.Visibility == Visibility.Visible)
                        {
                            FileList.SelectedItems.Add(fitem);
                        }
                        else
                        {
                            PictureList.SelectedItems.Add(fitem);
                        }
                        exportFiles.Add(fitem.File);
                    }
                    else
                    {
                        exportFiles.Clear();
                        exportFiles.Add(fitem.File);
                    }
                }
                // Only files are dragged out. A folder under the pointer or in the selection is
                // left out here.
                List<CoffeeFile> files = new List<CoffeeFile>();
                foreach(var item in exportFiles)
                {
                    if (!item.BasicProperties.IsFolder)
                    {
                        files.Add(item);
                    }
                }
                if (files.Count < 1)
                {
                    Logger.Instance.Info("FileBrowsePage:DragDropToTarget", "files count < 1");
                    return;
                }
                ProcessPage pp = new ProcessPage(files);
                VirtualFileDataObject vfgo = new VirtualFileDataObject(
                (VirtualFileDataObject vfdo) =>
                {
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        CancelOperation();
                        pp.ShowDialog();
                    }));
                },
                (VirtualFileDataObject vfdo) =>
                {
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        mTouchState.Release();
                        pp.CloseDialog(0);
                        ExitMultiSelectMode();
                    }));
                });
                // Links the ProcessPage to the data object before the drag starts, so both
                // callbacks have a page to act on.
                pp.InitDropFiles(vfgo);
                DoDragDrop(sender as DependencyObject, vfgo, DragDropEffects.Copy,touch,DragCursor(fitem));
            }
            catch (Exception exp)
            {
                Logger.Instance.Info("FileBrowsePage:DragDropToTarget", exp.Message);
                return;
            }
            finally
            {
                Logger.Instance.Info("FileBrowsePage:DragDropToTarget", "end drag");
            }

        }

        /// <summary>
        /// Builds a cursor from the item's thumbnail with a hand image at its bottom centre, and
        /// puts the hotspot at the hand's top-left corner. With a 96×96 thumbnail and a 30×30 hand,
        /// the hand is drawn at (33, 66) and the hotspot is (33, 66), using integer division.
        /// Without a thumbnail, or on error, it returns null. The finally block calls GC.Collect on
        /// every path.
        /// </summary>
        private System.Windows.Input.Cursor DragCursor(FileItem fitem)
        {
            try
            {
                NativeMethods.IconInfo iconInfo = new NativeMethods.IconInfo();
                if (fitem != null && fitem.Thumbnail != null)
                {
                    using (System.Drawing.Bitmap finalbitmap = new System.Drawing.Bitmap((Int32)Math.Round(fitem.Thumbnail.Width), (Int32)Math.Round(fitem.Thumbnail.Height)))
                    {
                        System.Drawing.Bitmap bodypigment = BitmapImage2Bitmap(fitem.Thumbnail);
                        System.Drawing.Bitmap handsqure = GetHandeBitmap();
                        System.Drawing.Graphics fg = System.Drawing.Graphics.FromImage(finalbitmap);
                        fg.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                        fg.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        fg.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                        fg.Clear(System.Drawing.Color.Transparent);
                        fg.DrawImage(finalbitmap, 0, 0, bodypigment.Width, bodypigment.Height);
                        fg.DrawImage(bodypigment, 0, 0, bodypigment.Width, bodypigment.Height);
                        System.Drawing.PointF upleft = new System.Drawing.PointF((bodypigment.Width - handsqure.Width) / 2, bodypigment.Height - handsqure.Height);
                        fg.DrawImage(handsqure, upleft);
                        fg.Dispose();
                        IntPtr hicon = finalbitmap.GetHicon();
                        NativeMethods.GetIconInfo(hicon, ref iconInfo);
                        iconInfo.xHotspot = (bodypigment.Width - handsqure.Width) / 2;
                        iconInfo.yHotspot = bodypigment.Height - handsqure.Height;
                        // fIcon false makes CreateIconIndirect produce a cursor that uses the
                        // hotspot set above, not an icon.
                        iconInfo.fIcon = false;
                        System.Windows.Input.Cursor cursor = System.Windows.Interop.CursorInteropHelper.Create(NativeMethods.CreateIconIndirect(ref iconInfo));
                        // CreateIconIndirect copies the bitmaps, so the icon, the two bitmaps that
                        // GetIconInfo made and the two GDI+ bitmaps are released here.
                        NativeMethods.DestroyIcon(hicon);
                        NativeMethods.DeleteObject(iconInfo.hbmMask);
                        NativeMethods.DeleteObject(iconInfo.hbmColor);
                        bodypigment.Dispose();
                        handsqure.Dispose();
                        return cursor;
                    }
                }
                return null;

            }
            catch (Exception ecp)
            {
                Logger.Instance.Error("FileBrowsePage.DragCursor", ecp.Message);
                Logger.Instance.Error("FileBrowsePage.DragCursor", ecp.StackTrace);
            }
            finally
            {
                System.GC.Collect();
            }
            return null;
        }
        /// <summary>
        /// Converts a WPF image by encoding it as BMP into memory and reading that back with GDI+.
        /// </summary>
        System.Drawing.Bitmap BitmapImage2Bitmap(System.Windows.Media.Imaging.BitmapImage bitmapImage)
        {
            using (MemoryStream outStream = new MemoryStream())
            {
                System.Windows.Media.Imaging.BmpBitmapEncoder enc = new System.Windows.Media.Imaging.BmpBitmapEncoder();
                enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmapImage));
                enc.Save(outStream);
                // Copied, because a bitmap read from a stream needs the stream for as long as it
                // lives, and this one is disposed on return.
                using (System.Drawing.Bitmap streamed = new System.Drawing.Bitmap(outStream, true)) { return new System.Drawing.Bitmap(streamed); }
          }     
        }
        /// <summary>
        /// Loads the hand image from the application resources through a BMP round trip, and makes
        /// its red pixels transparent so that the hand is drawn without its background.
        /// </summary>
        System.Drawing.Bitmap GetHandeBitmap()
        {
            using (MemoryStream outStream = new MemoryStream())
            {
                System.Windows.Media.Imaging.BmpBitmapEncoder enc = new System.Windows.Media.Imaging.BmpBitmapEncoder();
                System.Windows.Media.Imaging.BitmapFrame bf = System.Windows.Media.Imaging.BitmapFrame.Create(
                    new Uri(@"pack://application:,,,/Resources/30.png"), 
                    System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat, 
                    System.Windows.Media.Imaging.BitmapCacheOption.None);
                enc.Frames.Add(bf);
                enc.Save(outStream);
                System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(outStream, true);
                bitmap.MakeTransparent(System.Drawing.Color.Red);
                return bitmap;
            }
        }

        /// <summary>
        /// Pushes a move event for every mouse move. The first move with the left button down after
        /// a recorded mouse press starts a drag, and there is no minimum distance. Moving stays
        /// true until the button is released, and the double-click handlers check it to ignore
        /// clicks that ended a drag.
        /// </summary>
        private void FileList_MouseMove(object sender, MouseEventArgs e)
        {
            stackEvent.Push(EventTypeName.PreviewMouseMove);
            if (!mTouchState.MouseDown)
            {
                return;
            }
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                mTouchState.StartMove();
                DragDropToTarget(sender,  mTouchState.StartSource,false);
            }
        }

        /// <summary>
        /// Ends the press: clears the event history, so the next selection change is accepted, and
        /// resets the press and move state.
        /// </summary>
        private void FileList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.stackEvent.Clear();
            mTouchState.Release();
        }

        private void img_refresh_MouseEnter(object sender, MouseEventArgs e)
        {
        }

        private void img_refresh_MouseLeave(object sender, MouseEventArgs e)
        {
        }

        /// <summary>
        /// Reloads only when no load is showing, so a refresh never restarts a load that is already
        /// running.
        /// </summary>
        private void img_refresh_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (this.Sp_Loading.Visibility == Visibility.Collapsed)
            {
                this.ReloadFiles(null, null, true);
            }
        }

        private void img_multisel_MouseEnter(object sender, MouseEventArgs e)
        {
        }

        private void img_multisel_MouseLeave(object sender, MouseEventArgs e)
        {
        }

        private void img_multisel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void img_multisel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            EnterMultiSelectMode();
        }

        private void img_import_MouseEnter(object sender, MouseEventArgs e)
        {
        }

        private void img_import_MouseLeave(object sender, MouseEventArgs e)
        {
        }

        private void img_import_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ImportFiles(null, null);
        }

        private void img_export_done_MouseEnter(object sender, MouseEventArgs e)
        {
        }

        private void img_export_done_MouseLeave(object sender, MouseEventArgs e)
        {
        }

        private void img_export_done_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void img_export_done_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Logger.Instance.Debug("FileBrowsePage:img_export_done_MouseLeftButtonUp", "MouseButtonUp");
            ExportFiles(null, null);
        }

        private void img_delete_MouseEnter(object sender, MouseEventArgs e)
        {
        }

        private void img_delete_MouseLeave(object sender, MouseEventArgs e)
        {
        }

        private void img_delete_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Deletes the selected items, folders included. When the stored delete-check flag is 1, no
        /// confirmation is asked. Otherwise the warning dialog must return true, and a null or
        /// false result cancels. DeleteFiles runs on the thread pool because it waits for each
        /// delete in turn.
        /// </summary>
        private void img_delete_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            List<CoffeeFile> files = GetSelectedFiles(true);
            if (files.Count < 1) { return; }

            if(ConfigManager.Instance.GetDeleteFileCheck() == 1)
            {
                Task.Run(() => { DeleteFiles(files); });
            }
            else
            {
                FileDeleteWarn filedeletewarm = new FileDeleteWarn();

                filedeletewarm.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                bool? r = true;
                r = filedeletewarm.ShowDialog();

                if (r == true)
                {
                    Task.Run(() => { DeleteFiles(files); });
                }
            }
        }

        private void img_mulitisel_MouseEnter(object sender, MouseEventArgs e)
        {
        }

        private void img_mulitisel_MouseLeave(object sender, MouseEventArgs e)
        {
        }

        private void img_mulitisel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Toggles between selecting all items and clearing the selection, based on bFullSelected.
        /// </summary>
        private void img_mulitisel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (bFullSelected)
            {
                UnFullSelectFile();
                UIUnFullSelected();
                tb_count.Text = String.Format(FileBrowse_page.STR_SELECTED_FILES_INFO, FileList.SelectedItems.Count);
            }
            else
            {
                FullSelectFile();
                UIFullSelected();
            }
        }
        /// <summary>
        /// Clears bFullSelected, shows the unchecked icon, and sets the button's text to the
        /// select-all string through a new st_sel data context.
        /// </summary>
        private void UIUnFullSelected()
        {
            bFullSelected = false;
            BitmapImage bi = new BitmapImage();
            bi.BeginInit();
            bi.UriSource = new Uri(@"..\Resources\SL_CHECK_BLUE_0.png", UriKind.Relative);
            bi.EndInit();
            img_mulitisel.Source = bi;
            st_sel st = new st_sel();
            st.img_multisel_tb = Application.Current.TryFindResource("fbstr_selall") as String;
            img_mulitisel.DataContext = st;
        }
        /// <summary>
        /// Sets bFullSelected, shows the checked icon, and sets the button's text to the clear-all
        /// string.
        /// </summary>
        private void UIFullSelected()
        {
            bFullSelected = true;
            BitmapImage bi = new BitmapImage();
            bi.BeginInit();
            bi.UriSource = new Uri(@"..\Resources\SL_CHECK_BLUE_1.png", UriKind.Relative);
            bi.EndInit();
            img_mulitisel.Source = bi;
            st_sel st = new st_sel();
            st.img_multisel_tb = Application.Current.TryFindResource("fbstr_unselall") as String;
            img_mulitisel.DataContext = st;
        }

        /// <summary>
        /// Runs on a worker thread and deletes one file at a time, waiting for each. The first
        /// delete that does not succeed stops the rest. Inbox folders that IfInbox accepts stay in
        /// the list and are only refreshed. Other items are removed from the list on the UI thread
        /// and from the map under the lock. Multi-select ends afterwards on the UI thread.
        /// </summary>
        private void DeleteFiles(List<CoffeeFile> files)
        {
            if (files.Count < 1) { return; }

            foreach (var f in files)
            {
                FileItem item = null;
                // The map is read and changed here off the UI thread, so under the lock AddFile uses.
                lock (this) { mFilesSet.TryGetValue(f.Handle, out item); }
                if (item != null)
                {
                    // Gives the file the category its item was loaded under: 0 inside the inbox,
                    // the root's handle elsewhere.
                    item.File.CategoryID = item.CategoryHandle;
                    mOperation = FileShareManager.Instance.DeleteFileAsync(item.File);
                    if (!mOperation.Wait())
                    {
                        break;
                    }
                    if (IfInbox(f))
                    {
                        item.Refresh();
                    }
                    else
                    {
                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                        {
                            if (FileList.Visibility == Visibility.Visible)
                            {
                                FileList.Items.Remove(item);
                            }
                            else
                            {
                                PictureList.Items.Remove(item);
                            }
                        }));

                        lock (this) { mFilesSet.Remove(f.Handle); }
                    }
                }
            }

            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                ExitMultiSelectMode();
            }));
        }

        /// <summary>
        /// True for the inbox itself and for its direct subfolders named exactly "audio",
        /// "picture", "video" or "others". Names are compared case-sensitively. DeleteFiles keeps
        /// these items in the list after deleting them.
        /// </summary>
        private Boolean IfInbox(CoffeeFile f)
        {
            CoffeeFile inbox = FileShareManager.Instance.InBox;
            if(inbox == null) { return false; }
            if (f.Equals(inbox)) { return true; }
            if (f.Parent(inbox.Handle)&& f.BasicProperties.IsFolder)
            {
                if(f.BasicProperties.Name == "audio"|| f.BasicProperties.Name == "picture" ||f.BasicProperties.Name == "video" || f.BasicProperties.Name == "others")
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Merges the current folder's children into the list, as LocalRefresh does, but without
        /// calling OnLoadEnd, so the panels are left unchanged.
        /// </summary>
        private void CurrentFolderRefresh()
        {
            foreach (var item in CurrentFolder.Children)
            {
                if (!mFilesSet.ContainsKey(item.Handle))
                {
                    AddFile(item, CurrentFolder, CancellationToken.None);
                }
                else
                {
                    if (item.BasicProperties.IsFolder)
                    {
                        Logger.Instance.Debug("FileBrowserPage:LocalRefresh", item.BasicProperties.Name + " : " + item.BasicProperties.ChildNum);
                        mFilesSet[item.Handle].Refresh();
                    }
                }
            }
        }
        /// <summary>
        /// Change notification from FileShareManager, which may arrive on any thread and is
        /// therefore queued on the dispatcher. It applies to a picture-category file while the
        /// picture root is shown, or to a direct child of the current folder. The whole current
        /// folder is then merged, not only this file. Errors, such as having no current folder
        /// before Load, are logged.
        /// </summary>
        public void OnFileAdded(CoffeeFile file)
        {
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
         {
             try
             {
                 if ((file.CategoryID == (UInt32)FileCategory.PicCategory && CurrentFolder.Handle == file.CategoryID) || file.Parent(CurrentFolder.Handle))
                 {
                     CurrentFolderRefresh();
                 }
                     
             }
             catch (Exception exp)
             {
                 Logger.Instance.Error("FileBrowsePage:OnFileAdded", exp.Message);
             }
         }));

        }

        /// <summary>
        /// Uses the same test as OnFileAdded and removes the matching item from the list.
        /// </summary>
        public void OnFileDeleted(CoffeeFile file)
        {
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                try
                {
                    if ((file.CategoryID == (UInt32)FileCategory.PicCategory && CurrentFolder.Handle == file.CategoryID) || file.Parent(CurrentFolder.Handle))
                    {
                        DeleteFile(file);
                    }
                }
                catch (Exception exp)
                {
                    Logger.Instance.Error("FileBrowsePage:OnFileDeleted", exp.Message);
                }
            }));
        }

        private Boolean IsMultiSelectMode()
        {
            return Grid_Chose.Visibility == Visibility.Visible;
        }

        /// <summary>
        /// Ignored in multi-select mode or right after a drag. It acts on the list's selected item,
        /// not on the clicked element, which lets the Return key call it with null arguments. A
        /// folder is opened in place, with the current folder pushed for going back. A file is
        /// handled on a later dispatcher pass: a direct child of the picture category opens the
        /// image viewer, and any other file goes to OpenFile.
        /// </summary>
        private void FileList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (IsMultiSelectMode() || mTouchState.Moving)
            {
                Logger.Instance.Error("FileBrowsePage:FileList_MouseDoubleClick", "not in select mode or " + mTouchState.Moving.ToString());
                return;
            }
            FileItem fitem = FileList.SelectedItem as FileItem;
            if (fitem == null) {
                Logger.Instance.Error("FileBrowsePage:FileList_MouseDoubleClick", "no data context");
                return;
            }
            if (fitem != null && fitem.File.BasicProperties.IsFolder)
            {
                mTree.Push(CurrentFolder);
                LoadFiles(fitem.File);
                return;
            }

            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (!fitem.File.BasicProperties.IsFolder && fitem.File.Parent((UInt32)FileCategory.PicCategory))
                {
                    BrowseImages(fitem);
                    return ;
                }
                OpenFile(fitem.File);
            }));

        }

        /// <summary>
        /// Opens the image viewer on f with a set of pictures. In the picture grid that set is
        /// every item. In the file list it is only picture-category items that are not folders. The
        /// load is paused while the viewer is modal and resumed afterwards.
        /// </summary>
        private void BrowseImages(FileItem f)
        {
            List<FileItem> picitems = new List<FileItem>();
            if (PictureList.Visibility == Visibility.Visible)
            {
                foreach (var item in PictureList.Items)
                {
                    FileItem fitem = item as FileItem;
                    if (fitem != null)
                    {
                        picitems.Add(fitem);
                    }
                }
            }
            else
            {
                foreach (var item in FileList.Items)
                {
                    FileItem fitem = item as FileItem;
                    if (fitem != null && fitem.IsPictureCategofy && !fitem.File.BasicProperties.IsFolder)
                    {
                        picitems.Add(fitem);
                    }
                }
            }

            if (picitems.Count < 1) { return; }

            CancelOperation();
            ShowImage_Page sp = new ShowImage_Page(picitems, f);
            sp.ShowDialog();
            ResumeLoading();
        }

        /// <summary>
        /// Opens folders like the file list does. Among other items only picture-category ones are
        /// opened, in the image viewer, and everything else is ignored.
        /// </summary>
        private void PictureList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (this.IsMultiSelectMode() || mTouchState.Moving) { return; }
            FileItem fitem = PictureList.SelectedItem as FileItem;
            if (fitem == null) { return; }
            if (fitem != null && fitem.File.BasicProperties.IsFolder)
            {
                mTree.Push(CurrentFolder);
                LoadFiles(fitem.File);
                return;
            }
            if (!fitem.IsPictureCategofy) { return; }

            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                BrowseImages(fitem);
            }));
        }
        /// <summary>
        /// A visible loading panel means a load was cancelled before it finished. It is run again
        /// without clearing, and items that are already shown are kept through the map's duplicate
        /// check.
        /// </summary>
        private void ResumeLoading()
        {
            if (Sp_Loading.Visibility == Visibility.Visible)
            {
                LoadFiles(CurrentFolder,false,false);
            }
        }

        /// <summary>
        /// Handles the quit button: sets the unchecked icon, cancels any load and leaves
        /// multi-select.
        /// </summary>
        private void img_quit_MouseUp(object sender, MouseButtonEventArgs e)
        {
            img_mulitisel.Source = new BitmapImage(new Uri(@"..\Resources\SL_CHECK_BLUE_0.png", UriKind.Relative));
            CancelOperation();
            ExitMultiSelectMode();
        }

        /// <summary>
        /// Shared press state for mouse and touch drags. mPressedState is 0 for no press, 1 for a
        /// mouse press and 2 for a touch press. Moving is true from the start of a drag until
        /// Release. The members lock on the instance.
        /// </summary>
        private class TouchState
        {
            public TouchState()
            {
            }

            private Point mStartPoint;
            private DependencyObject mStartSrc;
            private Int32 mPressedState = 0;
            private Boolean bMoving = false;   // Items Move Operation(Drag and Drop Operation)

            public Boolean Moving
            {
                get { lock (this) { return bMoving; } }
                private set { bMoving = value; }
            }

            public Point PressedStartedPoint
            {
                get { lock (this) { return mStartPoint; } }
                private set { lock (this) { mStartPoint = value; } }
            }

            public DependencyObject StartSource
            {
                get { lock (this) { return mStartSrc; } }
                private set { lock (this) { mStartSrc = value; } }
            }

            /// <summary>
            /// Stores the press kind, the pressed element and the press point as one update under
            /// the lock.
            /// </summary>
            public void Presse(DependencyObject d, Point p, Boolean touch)
            {
                lock (this)
                {
                    if (touch)
                    {
                        mPressedState = 2;
                    }
                    else
                    {
                        mPressedState = 1;
                    }
                    mStartSrc = d;
                    mStartPoint = p;
                }
            }

            public Boolean MouseDown
            {
                get { lock (this) { return mPressedState == 1; } }
            }

            public Boolean Touched
            {
                get { lock (this) { return mPressedState == 2; } }
            }

            /// <summary>
            /// Clears the press and the drag flag, so MouseDown, Touched and Moving all become
            /// false.
            /// </summary>
            public void Release()
            {
                lock (this)
                {
                    mPressedState = 0;
                    this.Moving = false;
                }
            }

            public void StartMove()
            {
                lock (this)
                {
                    this.Moving = true;
                }
            }

            public Boolean CanDrag(Point cursor, Double width, Double height)
            {
                // Disable Click After Move.
                if (Moving) { return false; }

                lock (this)
                {
                    if (cursor.X < 0 || cursor.Y < 0 || cursor.X > width || cursor.Y > height)
                    {
                        Logger.Instance.Info("FileBrowsePage:CanDrag", "Mouse Position:" + cursor.X + ":" + cursor.Y);
                        return true;
                    }
                    return false;
                }
            }
        }

        private TouchState mTouchState = new TouchState();
        /// <summary>
        /// Intermediate touch points collected during one press, cleared at each touch down.
        /// FileList_TouchMove compares entries 0 and 9 to tell a drag from a scroll.
        /// </summary>
        private TouchPointCollection touchMovePoints = new TouchPointCollection();
        /// <summary>
        /// Records a touch press only when the touch landed on a list item, so a touch on empty
        /// space never starts a drag.
        /// </summary>
        private void FileList_TouchDown(object sender, TouchEventArgs e)
        {
            stackEvent.Push(EventTypeName.PreviewTouchDown);

            try
            {
                touchMovePoints.Clear();
                FileItem fitem = null;
                List<CoffeeFile> selectedItems = GetSelectedFiles();
                if (sender is ListBox)
                {
                    ListBoxItem lbitem = FindAnchestor<ListBoxItem>(e.OriginalSource as DependencyObject);
                    if (lbitem != null)
                    {
                        fitem = lbitem.DataContext as FileItem;
                    }
                }
                else if (sender is ListView)
                {
                    ListViewItem lbitem = FindAnchestor<ListViewItem>(e.OriginalSource as DependencyObject);
                    if (lbitem != null)
                    {
                        fitem = lbitem.DataContext as FileItem;
                    }
                }

                if (fitem != null)
                {
                    mTouchState.Presse(e.OriginalSource as DependencyObject, e.GetTouchPoint(null).Position, true);
                }
            }
            catch (Exception exp)
            {
                Logger.Instance.Info("FileList_TouchDown  Error:", exp.Message);
                Logger.Instance.Info("FileList_TouchDown  Error:", exp.StackTrace);
            }
        }

        /// <summary>
        /// Pushes a touch-move event only when the top entry is not already one. It acts only
        /// during a touch press before a drag has started. Once more than 10 points are collected,
        /// a short list starts the drag on any move: 1–7 file items or 1–24 picture items, counting
        /// either list. A longer list starts it only when points 0 and 9 differ more across than
        /// down, so vertical moves are left to scrolling.
        /// </summary>
        private void FileList_TouchMove(object sender, TouchEventArgs e)
        {
            try
            {

                if (stackEvent.Count == 0 || stackEvent.Peek() != EventTypeName.PreviewTouchMove)
                {
                    stackEvent.Push(EventTypeName.PreviewTouchMove);
                }
                if (!mTouchState.Touched) { return; }
                if (mTouchState.Moving) { return; }
                TouchPointCollection touchPoints = null;
                if (sender is ListBox)
                {
                    touchPoints = e.GetIntermediateTouchPoints(this.FileList);
                }
                else
                {
                    touchPoints = e.GetIntermediateTouchPoints(this.PictureList);
                }
                if (touchPoints != null && touchPoints.Count > 1)
                {
                    touchMovePoints.Add(touchPoints[1]);
                }
                // Example for a long list: point 0 at (100, 200) and point 9 at (160, 215) give a
                // horizontal offset of 60 against a vertical offset of 15, so the drag starts.
                if (touchMovePoints.Count > 10 )
                {
                    if ((this.FileList.Items.Count > 0 && this.FileList.Items.Count <= 7) || (this.PictureList.Items.Count > 0 && this.PictureList.Items.Count <= 24))
                    {
                        mTouchState.StartMove();
                        DragDropToTarget(sender, mTouchState.StartSource,true);
                    }
                    else if (this.FileList.Items.Count > 7 || this.PictureList.Items.Count > 24)
                    {

                        TouchPoint p1 = touchMovePoints[0];
                        TouchPoint p2 = touchMovePoints[9];
                        double widthOffset = p2.Position.X - p1.Position.X;
                        double heightOffset = p2.Position.Y - p1.Position.Y;
                        if (Math.Abs(heightOffset) < Math.Abs(widthOffset))
                        {
                            mTouchState.StartMove();
                            DragDropToTarget(sender, mTouchState.StartSource, true);
                        }
                    }


                }
            }
            catch (Exception exp)
            {
                Logger.Instance.Info("FileList_TouchMove  Error:", exp.Message);
                Logger.Instance.Info("FileList_TouchMove  Error:", exp.StackTrace);
            }

        }
        /// <summary>
        /// Ends a touch press: clears the event history, tells VirtualFileDataObject that a touch
        /// drag has dropped, and resets the press state.
        /// </summary>
        private void FileList_TouchUp(object sender, TouchEventArgs e)
        {
            this.stackEvent.Clear();
            Logger.Instance.Info("FileBrowsePage:FileList_TouchUp", "TouchUp");
            VirtualFileDataObject.Drop();
            mTouchState.Release();
        }

        private void FileList_TouchEnter(object sender, TouchEventArgs e)
        {
            Logger.Instance.Info("FileBrowsePage:FileList_TouchEnter", "TouchEnter");
        }

        private void FileList_TouchLeave(object sender, TouchEventArgs e)
        {
            Logger.Instance.Info("FileBrowsePage:FileList_TouchLeave", "TouchLeave");
        }

        private void Grid_MouseMove(object sender, MouseEventArgs e)
        {
           
        }

        private void Grid_MouseLeave(object sender, MouseEventArgs e)
        {
            Logger.Instance.Info("FileBrowsePage:Grid_MouseLeave", "Grid_MouseLeave");
        }

        private void FileList_MouseLeave(object sender, MouseEventArgs e)
        {
        }

        private void ltm_head_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                MainWindow.Current.DragMove();
            }
            catch { }
        }

        /// <summary>
        /// The tip depends on the red badge: it says files were received when the badge is visible,
        /// and gives the general inbox text when it is not.
        /// </summary>
        private void bd_recvbox_MouseEnter(object sender, MouseEventArgs e)
        {
            String tip = "";
            if(img_recv_msg.Visibility == Visibility.Visible)
            {
                tip = FileBrowse_page.STR_INBOX_RECVED_TIPS;
                st_sel st = new st_sel();
                st.img_multisel_tb = tip;
                img_recvbox.DataContext = st;
            }
            else
            {
                tip = FileBrowse_page.STR_INBOX_TIPS;
                st_sel st = new st_sel();
                st.img_multisel_tb = tip;
                img_recvbox.DataContext = st;
            }
        }

        private void bd_recvbox_MouseLeave(object sender, MouseEventArgs e)
        {
        }

        private void bd_recvbox_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {

        }

        /// <summary>
        /// Clears the badge and opens the inbox. The current folder is pushed so that Back returns
        /// to it. Nothing loads when there is no inbox or it is already open.
        /// </summary>
        private void bd_recvbox_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Logger.Instance.Debug("FileBrowsePage:bd_recvbox_MouseLeftButtonUp", "navigate inbox");
            ViewedFilesInBox();
            if (FileShareManager.Instance.InBox != null && !FileShareManager.Instance.InBox.Equals(CurrentFolder))
            {
                mTree.Push(CurrentFolder);
                LoadFiles(FileShareManager.Instance.InBox);
            }
        }
        /// <summary>
        /// Badge appearance: width and height both go from 0 to 10 in 1 s and settle at 8 at 1.6 s.
        /// Begin(this) finds img_recv_msg by name in this control's name scope.
        /// </summary>
        public void RedPointShowInSlowly()
        {
            try
            {
                SplineDoubleKeyFrame dbFrame1 = new SplineDoubleKeyFrame();
                dbFrame1.KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0));
                dbFrame1.Value = 0;
                SplineDoubleKeyFrame dbFrame2 = new SplineDoubleKeyFrame();
                dbFrame2.KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1));
                dbFrame2.Value = 10;
                SplineDoubleKeyFrame dbFrame3 = new SplineDoubleKeyFrame();
                dbFrame3.KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1.6));
                dbFrame3.Value = 8;

                DoubleAnimationUsingKeyFrames db = new DoubleAnimationUsingKeyFrames();
                db.BeginTime = TimeSpan.FromSeconds(0);
                db.KeyFrames.Add(dbFrame1);
                db.KeyFrames.Add(dbFrame2);
                db.KeyFrames.Add(dbFrame3);
                Storyboard.SetTargetName(db, "img_recv_msg");
                Storyboard.SetTargetProperty(db, new PropertyPath(WidthProperty));

                DoubleAnimationUsingKeyFrames db2 = new DoubleAnimationUsingKeyFrames();
                db2.BeginTime = TimeSpan.FromSeconds(0);
                db2.KeyFrames.Add(dbFrame1);
                db2.KeyFrames.Add(dbFrame2);
                db2.KeyFrames.Add(dbFrame3);
                Storyboard.SetTargetName(db2, "img_recv_msg");
                Storyboard.SetTargetProperty(db2, new PropertyPath(HeightProperty));
                Storyboard sb = new Storyboard();
                sb.AutoReverse = false;
                sb.Children.Add(db);
                sb.Children.Add(db2);
                sb.Begin(this);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Pulses the badge between 8 and 10. AutoReverse doubles each 1 s animation into a 2 s
        /// cycle, which repeats until something else changes the badge.
        /// </summary>
        public void RedPointBreath()
        {
            try
            {
                DoubleAnimation db = new DoubleAnimation();
                db.From = 8;
                db.To = 10;
                db.Duration = new Duration(TimeSpan.FromSeconds(1));
                Storyboard.SetTargetName(db, "img_recv_msg");
                Storyboard.SetTargetProperty(db, new PropertyPath(WidthProperty));

                DoubleAnimation db2 = new DoubleAnimation();
                db2.From = 8;
                db2.To = 10;
                db2.Duration = new Duration(TimeSpan.FromSeconds(1));
                Storyboard.SetTargetName(db2, "img_recv_msg");
                Storyboard.SetTargetProperty(db2, new PropertyPath(HeightProperty));
                Storyboard sb = new Storyboard();
                sb.AutoReverse = true;
                sb.RepeatBehavior = RepeatBehavior.Forever;
                sb.Children.Add(db);
                sb.Children.Add(db2);
                sb.Begin(this);
            }
            catch
            {
            }
        }
        /// <summary>
        /// A badge that is hidden first grows in. A badge that is already showing starts the pulse
        /// instead.
        /// </summary>
        public void FileInbox()
        {
            if(img_recv_msg.Visibility == Visibility.Visible)
            {
                RedPointBreath();
            }
            else
            {
                img_recv_msg.Visibility = Visibility.Visible;
                RedPointShowInSlowly();
            }          
        }
        public void ViewedFilesInBox()
        {
            img_recv_msg.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Marking drag events handled over the picture grid stops them here, so handlers on
        /// ancestor elements that use normal registration do not receive them.
        /// </summary>
        private void PictureList_DragOver(object sender, DragEventArgs e)
        {
            e.Handled = true;
        }
        private void PictureList_DragEnter(object sender, DragEventArgs e)
        {
            e.Handled = true;
        }
        private void PictureList_DragLeave(object sender, DragEventArgs e)
        {
            e.Handled = true;
        }
        /// <summary>
        /// Closing the guide from any step hides every step and stores flag 1, so the constructor
        /// no longer shows it.
        /// </summary>
        private void step1click(object sender, MouseButtonEventArgs e)
        {
            grd_step1_guid.Visibility = Visibility.Collapsed;
            grd_step2_guid.Visibility = Visibility.Collapsed;
            grd_step3_guid.Visibility = Visibility.Collapsed;
            grd_step4_guid.Visibility = Visibility.Collapsed;
            ConfigManager.Instance.SetInSplitFileUGFlag(1);
        }
        /// <summary>
        /// Each click on a guide step shows only the next step.
        /// </summary>
        private void grd_step1_guid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            grd_step1_guid.Visibility = Visibility.Collapsed;
            grd_step2_guid.Visibility = Visibility.Visible;
            grd_step3_guid.Visibility = Visibility.Collapsed;
            grd_step4_guid.Visibility = Visibility.Collapsed;
        }

        private void grd_step2_guid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            grd_step1_guid.Visibility = Visibility.Collapsed;
            grd_step2_guid.Visibility = Visibility.Collapsed;
            grd_step3_guid.Visibility = Visibility.Visible;
            grd_step4_guid.Visibility = Visibility.Collapsed;
        }

        private void grd_step3_guid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
        }

        private void Grid_DragArea_DragEnter(object sender, DragEventArgs e)
        {
            MainWindow.Current.DropEnterEffect();
        }

        /// <summary>
        /// Tells the main window when a touch on the title starts and ends. Errors are ignored.
        /// </summary>
        private void Tbk_Title_TouchDown(object sender, TouchEventArgs e)
        {
            try
            {
                MainWindow.Current.SetTouch(true);
                Logger.Instance.Error("Fb", "set touch true");
            }
            catch
            {

            }
        }

        private void Tbk_Title_TouchUp(object sender, TouchEventArgs e)
        {
            try
            {
                MainWindow.Current.SetTouch(false);
                Logger.Instance.Error("Fb", "set touch false");
            }
            catch
            {

            }
        }

        /// <summary>
        /// Return acts like a double-click on the selected item, but only outside multi-select.
        /// Delete uses the same path as the delete button, so it also works on a single selection
        /// in normal mode.
        /// </summary>
        private void FileList_KeyUp(object sender, KeyEventArgs e)
        {
            if(e.Key == Key.Return)
            {
                if (Grid_Chose.Visibility == Visibility.Collapsed)
                {
                    FileList_MouseDoubleClick(null, null);
                }
            }
            else if(e.Key == Key.Delete)
            {
                img_delete_MouseLeftButtonUp(null, null);
            }

        }

        /// <summary>
        /// Keyboard handling for the picture grid, with the same rules as FileList_KeyUp.
        /// </summary>
        private void PictureList_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                if (Grid_Chose.Visibility == Visibility.Collapsed)
                {
                    PictureList_MouseDoubleClick(null, null);
                }
            }
            else if (e.Key == Key.Delete)
            {
                img_delete_MouseLeftButtonUp(null, null);
            }
        }

        /// <summary>
        /// Shows the guide again from the first step, whatever the stored flag is.
        /// </summary>
        public void ShowUG()
        {
            grd_step1_guid.Visibility = Visibility.Visible;
        }

        private void grid_flow_MouseLeave(object sender, MouseEventArgs e)
        {
            lbFlow.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The usage text appears only while the pointer is over the transfer panel.
        /// </summary>
        private void grid_flow_MouseEnter(object sender, MouseEventArgs e)
        {
            lbFlow.Visibility = Visibility.Visible;
        }

        private void FileList_GiveFeedback(object sender, GiveFeedbackEventArgs e)
        {
            Logger.Instance.Info("FileList_GiveFeedback", "");
        }
    }
}
