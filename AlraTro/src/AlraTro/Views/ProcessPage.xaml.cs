/*
 * Shows a transfer window for sending local files to the connected device, or for receiving device
 * files to a chosen path or through a drag-and-drop data object. Each constructor sizes the
 * progress bar and counts files, and the Loaded handler starts the transfer through
 * FileShareManager. The page then gets OnFileTransfered callbacks, which update the bar and the
 * remaining-file count on the dispatcher. When nothing remains, on cancel, or when a connection
 * drops, CloseDialog runs once and shows a result toast. For drag receives, each virtual file's
 * content callback blocks on an AutoResetEvent until the progress handler writes the last chunk
 * into its stream and signals.
 */
namespace AlraTro.Views
{
    using CoffeeShare.Common;
    using BelsaNex.Storage;
    using Microsoft.Win32;
    using SylaNia.DataLayer;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Imaging;

    public partial class ProcessPage : WindowBase, IFileTransfer
    {
        /// <summary>
        /// Resource strings are looked up once, when the type is first used; a key that is missing
        /// or not a string leaves the field null, and String.Format then throws where it is used as
        /// a format.
        /// </summary>
        private static string STR_CONFIRM = System.Windows.Application.Current.TryFindResource("StringConfirm") as string;
        private static string STR_CANCEL = System.Windows.Application.Current.TryFindResource("StringCancel") as string;
        private static string STR_UPLOAD_SUCC_TOAST = System.Windows.Application.Current.TryFindResource("upload_files_succ_toast") as string;
        private static string STR_UPLOAD_SUCC_TOAST_SINGLE = System.Windows.Application.Current.TryFindResource("upload_files_succ_toast_single") as string;
        private static string STR_UPLOAD_FAIL_TOAST = System.Windows.Application.Current.TryFindResource("upload_files_fail_toast") as string;
        private static string STR_UPLOAD_TOAST_LINE2 = System.Windows.Application.Current.TryFindResource("upload_files_toast_line2") as string;
        private static string STR_UPLOAD_FILES_0_TOAST_LINE1 = System.Windows.Application.Current.TryFindResource("upload_files_0_toast_line1") as string;
        private static string STR_UPLOAD_FILES_0_TOAST_LINE2 = System.Windows.Application.Current.TryFindResource("upload_files_0_toast_line2") as string;
        private static string STR_UPLOAD_FILES_0_TOAST_LINE3 = System.Windows.Application.Current.TryFindResource("upload_files_0_toast_line3") as string;

        private static string STR_DOWNLOAD_SUCC_TOAST_SINGLE = System.Windows.Application.Current.TryFindResource("download_files_succ_toast_single") as string;
        private static string STR_DOWNLOAD_SUCC_TOAST = System.Windows.Application.Current.TryFindResource("download_files_succ_toast") as string;
        private static string STR_DOWNLOAD_FAIL_TOAST = System.Windows.Application.Current.TryFindResource("download_files_fail_toast") as string;
        private static string STR_DOWNLOAD_TOAST_LINE2 = System.Windows.Application.Current.TryFindResource("download_files_toast_line2") as string;
        private static string STR_DOWNLOAD_FILES_0_TOAST_LINE1 = System.Windows.Application.Current.TryFindResource("download_files_0_toast_line1") as string;
        private static string STR_DOWNLOAD_FILES_0_TOAST_LINE2 = System.Windows.Application.Current.TryFindResource("download_files_0_toast_line2") as string;

        /// <summary>
        /// Format strings for the header text, the remaining files and size, and the percentage
        /// label built in InitTitleInfo and the progress handlers.
        /// </summary>
        private static string STR_COPY_FILE_INFO = System.Windows.Application.Current.TryFindResource("process1desc") as string;
        private static string STR_COPY_FILE_INFO_SINGLE = System.Windows.Application.Current.TryFindResource("process2desc") as string;
        private static string STR_REST_FILE_INFO = System.Windows.Application.Current.TryFindResource("process5desc") as string;
        private static string STR_PROC_NUM_INFO = System.Windows.Application.Current.TryFindResource("process8desc") as string;

        /// <summary>
        /// Holds the running transfer or navigation operation; OnFileTransfered drops callbacks
        /// while it is null, and the cancel paths null it in their finally blocks.
        /// </summary>
        private IAsyncOperation<bool> mOperation;
        /// <summary>
        /// Device items to receive; they may be files or folders, and folders are expanded only for
        /// counting.
        /// </summary>
        private List<CoffeeFile> mFilesToReceive;

        /// <summary>
        /// Target path for a receive to disk; it stays null for drag receives, and UpdateReceiveUI
        /// and OnReceiveEnd use that to tell the two receive paths apart.
        /// </summary>
        private string mReservedPath;

        /// <summary>
        /// When true and exactly one item was received in full, OnReceiveEnd opens the saved path.
        /// </summary>
        private bool mAutoOpen;
        private VirtualFileDataObject mVfdo;

        /// <summary>
        /// Links a drag content callback, which waits here, with UpdateReceiveUI, which sets it
        /// when a file ends or is cancelled; DisposeSignal sets it one last time and then nulls it.
        /// </summary>
        private AutoResetEvent mSignal = new AutoResetEvent(false);
        /// <summary>
        /// Result handed back from a drag content callback: true only after UpdateReceiveUI sees
        /// Transfered reach Count without a cancel.
        /// </summary>
        private bool mCompleted = false;
        /// <summary>
        /// Target stream of the drag file being filled; UpdateReceiveUI writes each chunk to it
        /// under lock(this).
        /// </summary>
        private Stream mStream;
        private IReadOnlyList<PhysicalFile> mFilesToSend;
        private CoffeeFile mParent;
        /// <summary>
        /// Counts down from mFilesCount as progress reports a finished file; at zero or below the
        /// dialog closes, and the end toast compares it with mFilesCount.
        /// </summary>
        private int mRestFilesCount;
        /// <summary>
        /// Total counted at construction: on receive only files, on send files and folders alike.
        /// </summary>
        private int mFilesCount;
        /// <summary>
        /// Set under lock(this) by the first CloseDialog call so that cancel, close and toast
        /// happen only once.
        /// </summary>
        bool mClosed = false;

        /// <summary>
        /// After the dialog closes, true if at least one item was sent, false if none was.
        /// </summary>
        public bool FilesSended { get; private set; } = false;

        /// <summary>
        /// Fixes the size and restores the window from minimized so that it comes to the foreground
        /// when loaded.
        /// </summary>
        private void ShowForeGround()
        {
            this.ResizeMode = System.Windows.ResizeMode.NoResize;
            // show the window in normal state to get the foreground
            this.WindowState = System.Windows.WindowState.Normal;
        }
        /// <summary>
        /// One descriptor per dragged item, built in InitDropFiles and handed to the data object as
        /// an array.
        /// </summary>
        List<VirtualFileDataObject.FileDescriptor> mFilesToDrop = new List<VirtualFileDataObject.FileDescriptor>();

        /// <summary>
        /// Send mode: the parent is passed to SendFiles as the target and the list is sized right
        /// away by InitSendUINew.
        /// </summary>
        public ProcessPage(CoffeeFile parent, IReadOnlyList<PhysicalFile> list)
        {
            this.InitializeComponent();
            this.Loaded += new System.Windows.RoutedEventHandler(this.FileTransingSend_Loaded);
            this.Unloaded += new System.Windows.RoutedEventHandler(this.FileTransing_Unloaded);
            this.mFilesToSend = list;
            this.mParent = parent;
            // The Tag doubles as the mode flag; CloseDialog and OnTransferEnd compare it with
            // "send" and "receive" to choose the cancel and toast path.
            this.BtnCancel.Tag = "send";
            this.InitSendUINew();
        }

        /// <summary>
        /// Receive-to-path mode: SaveFile or SaveFiles starts in FileTransingReceive_Loaded with
        /// `saved` as target, and bOpen asks for the single file to be opened afterwards.
        /// </summary>
        public ProcessPage(string saved, List<CoffeeFile> files, bool bOpen = false)
        {
            this.InitializeComponent();
            this.Loaded += new System.Windows.RoutedEventHandler(this.FileTransingReceive_Loaded);
            this.Unloaded += new System.Windows.RoutedEventHandler(this.FileTransing_Unloaded);
            this.BtnCancel.Tag = "receive";
            this.mReservedPath = saved;
            this.mFilesToReceive = files;
            this.mAutoOpen = bOpen;
            this.InitReceiveUI();
            this.Activate();

        }
        /// <summary>
        /// Drag-receive mode: nothing starts on load; InitDropFiles must be called with the data
        /// object, and each file then starts when its content is requested.
        /// </summary>
        public ProcessPage(List<CoffeeFile> files)
        {
            this.InitializeComponent();
            this.Loaded += new System.Windows.RoutedEventHandler(this.FileTransingDragReceive_Loaded);
            this.Unloaded += new System.Windows.RoutedEventHandler(this.FileTransing_Unloaded);

            this.BtnCancel.Tag = "receive";
            this.mFilesToReceive = files;
            this.InitReceiveUI();
        }

        /// <summary>
        /// Disposes and always nulls mStream, so UpdateReceiveUI stops writing once a drag file's
        /// callback returns, even when Dispose throws.
        /// </summary>
        private void DisposeStream()
        {
            try 
            {
                mStream.Dispose();
            }
            catch (Exception e)
            {
                Logger.Instance.Error("ProcessPage:DisposeStream", e.Message);
            }
            finally
            {
                mStream = null;
            }
        }

        /// <summary>
        /// Builds a descriptor for each item in mFilesToReceive with name, length and a content
        /// callback, then gives the data object the whole list at once.
        /// </summary>
        public void InitDropFiles(VirtualFileDataObject vfdo)
        {
            mVfdo = vfdo;
            foreach (var file in this.mFilesToReceive)
            {
                VirtualFileDataObject.FileDescriptor fd = new VirtualFileDataObject.FileDescriptor();
                fd.Name = file.BasicProperties.Name;
                fd.Length = (long?)file.BasicProperties.Size;
                // Runs when a consumer asks for this file's content: it points mStream at the
                // given stream, starts SaveFile and blocks in Wait until UpdateReceiveUI signals
                // the end or a cancel.
                fd.StreamContents = (fs) =>
                {
                    Logger.Instance.Info("ProcessPage:StreamContents", "copy file action start: " + fd.Name + ":" + fd.Length);

                    // Activate is queued on the window's dispatcher rather than called directly
                    // from this callback.
                    this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                        () =>
                        {
                            this.Activate();
                        }
                    ));

                    // After DisposeSignal has run, the dialog is closing, so the file is reported
                    // as failed at once instead of starting a new transfer.
                    if (mSignal == null)
                    {
                        Logger.Instance.Info("ProcessPage:StreamContents", "mSignal is null");
                        return false;
                    }

                    // extend the VS to full length
                    fs.SetLength((long)file.BasicProperties.Size);
                    {
                        // contennts is the opposite for us, we download contents from device by streaming it
                        mStream = fs;
                        mCompleted = false;
                        // A null path makes the data arrive only through progress chunks, which
                        // UpdateReceiveUI writes into mStream; OnFileTransfered accepts them again
                        // because mOperation is set anew here.
                        mOperation = FileShareManager.Instance.SaveFile(file, null, this);
                        // Returns on the completion or cancel signal, or when DisposeSignal sets
                        // the event before disposing it.
                        this.Wait();


                        Logger.Instance.Info("ProcessPage:StreamContents", "copy file action done");
                        // The stream is released before returning so that late progress calls find
                        // mStream null and write nothing.
                        DisposeStream();
                        return this.mCompleted;
                    }
                };

                this.mFilesToDrop.Add(fd);
            }

            // Set only once all descriptors exist, so the data object receives every file in one
            // array.
            mVfdo.SetData(mFilesToDrop.ToArray());
        }

        /// <summary>
        /// Undoes the Loaded subscriptions and frees any waiting drag callback, then clears the
        /// global transferring flag and stamps the operation time.
        /// </summary>
        private void FileTransing_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            NotifyCenter.Instance.OnMtpConnectionChanged -= new Action<ConnectionState>(this.OnConnectionChanged);
            NotifyCenter.Instance.OnNM_CONTROLCHANNELSTATUS -= new NotifyCenter.NM_CONTROLCHANNELSTATUS(this.OnControlChanelStatusMessage);
            DisposeSignal();
            FileShareManager.FileTransfering = false;
            FileShareManager.OperationTime = DateTime.Now;
        }
        /// <summary>
        /// Receive-to-path start: several items go through SaveFiles to the target folder, a single
        /// item through SaveFile.
        /// </summary>
        private void FileTransingReceive_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            ShowForeGround();
            NotifyCenter.Instance.OnMtpConnectionChanged += new Action<ConnectionState>(this.OnConnectionChanged);
            NotifyCenter.Instance.OnNM_CONTROLCHANNELSTATUS += new NotifyCenter.NM_CONTROLCHANNELSTATUS(this.OnControlChanelStatusMessage);
            
            FileShareManager.FileTransfering = true;
            if (this.mFilesToReceive.Count > 1)
            {
                this.mOperation = FileShareManager.Instance.SaveFiles(this.mFilesToReceive, this.mReservedPath, this);
            }
            else
            {
                this.mOperation = FileShareManager.Instance.SaveFile(this.mFilesToReceive[0], this.mReservedPath, this);
            }
        }

        /// <summary>
        /// Blocks the calling thread until the event is set; a disposed event is logged and treated
        /// as released, and a null event returns at once.
        /// </summary>
        private void Wait()
        {
            try
            {
                if (mSignal != null)
                {
                    mSignal.WaitOne();
                }
            }
            catch (ObjectDisposedException)
            {
                Logger.Instance.Info("ProcessPage:Wait", "mSignal is disposed");
            }
            catch(Exception e)
            {
                Logger.Instance.Error("ProcessPage:Wait", e.Message);
            }
        }
        /// <summary>
        /// Sets the event to wake the single waiter in Wait; errors after disposal are ignored.
        /// </summary>
        private void Pluse()
        {
            try
            {
                if (mSignal != null)
                {
                    mSignal.Set();
                }
            }
            catch(ObjectDisposedException)
            {
            }
            catch (Exception e)
            {
                Logger.Instance.Error("ProcessPage:Pluse", e.Message);
            }
        }
        /// <summary>
        /// Tears down the event under lock(this) so that Pluse and Wait see either the live event
        /// or null.
        /// </summary>
        private void DisposeSignal()
        {
            try
            {
                lock (this)
                {
                    if (mSignal != null)
                    {
                        // Set before Dispose so that a content callback still blocked in Wait
                        // returns instead of waiting on a disposed handle.
                        mSignal.Set();
                        mSignal.Dispose();
                    }
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (Exception e)
            {
                Logger.Instance.Error("ProcessPage:DisposeSignal", e.Message);
            }
            finally
            {
                // Nulled even when Dispose throws, so later content callbacks return false at
                // their null check.
                lock (this)
                {
                    mSignal = null;
                }
            }
        }
        /// <summary>
        /// Drag-receive start only subscribes and marks the transfer as running; the transfer
        /// itself begins per file in the content callbacks.
        /// </summary>
        private void FileTransingDragReceive_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            this.ShowForeGround();
            this.Activate();
            NotifyCenter.Instance.OnMtpConnectionChanged += new Action<ConnectionState>(this.OnConnectionChanged);
            NotifyCenter.Instance.OnNM_CONTROLCHANNELSTATUS += new NotifyCenter.NM_CONTROLCHANNELSTATUS(this.OnControlChanelStatusMessage);
            FileShareManager.FileTransfering = true;
        }
        /// <summary>
        /// Send start: the operation is kept so that CancelSend can stop it and OnFileTransfered
        /// accepts its progress.
        /// </summary>
        private void FileTransingSend_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            ShowForeGround();
            NotifyCenter.Instance.OnMtpConnectionChanged += new Action<ConnectionState>(this.OnConnectionChanged);
            NotifyCenter.Instance.OnNM_CONTROLCHANNELSTATUS += new NotifyCenter.NM_CONTROLCHANNELSTATUS(this.OnControlChanelStatusMessage);
            mOperation = FileShareManager.Instance.SendFiles(this.mParent, this.mFilesToSend, this);
            FileShareManager.FileTransfering = true;
        }

        /// <summary>
        /// Only a lost control channel or an abnormal connection closes the dialog; other statuses
        /// are ignored. CloseDialog runs on the dispatcher.
        /// </summary>
        private void OnControlChanelStatusMessage(ContralChannelLibrary.ActionStatus actstatus, object transobj)
        {
            if (actstatus == ContralChannelLibrary.ActionStatus.ACTION_STARSTATUS_CONTROLCHANEELDISCONNECTED
                || actstatus == ContralChannelLibrary.ActionStatus.ACTION_STARSTATUS_CONNECTIONABNOMAL)
            {
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                    () =>
                    {
                        Logger.Instance.Error("ProcessPage:OnConnectionChanged", "controlchannel disconnected");
                        this.CloseDialog();
                    }
                ));
            }
        }

        /// <summary>
        /// Any connection state change closes the dialog, whatever the value of s.
        /// </summary>
        private void OnConnectionChanged(ConnectionState s)
        {
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                () =>
                {
                    Logger.Instance.Error("ProcessPage:OnConnectionChanged", "network disconnected");
                    {
                        this.CloseDialog();
                    }
                }
            ));
        }

        /// <summary>
        /// Fills the header, the remaining files and size line and a 0 percent label; the two
        /// device names fill format slots 1 and 2, and a send swaps them so the local name goes
        /// into slot 2.
        /// </summary>
        private void InitTitleInfo(int count, ulong size, bool bReceived)
        {
            String devName = ConnectManagers.Instance.GetLocalName();
            String curConnectDev = ConnectManagers.Instance.GetCurConnectedDevname();
            if (!bReceived)
            {
                devName = curConnectDev;
                curConnectDev = ConnectManagers.Instance.GetLocalName();
            }
            // A count of 0 or 1 picks the single-file wording.
            if (count <= 1)
            {
                this.txtInfo.Text = String.Format(STR_COPY_FILE_INFO_SINGLE, count, curConnectDev, devName);
            }
            else
            {
                this.txtInfo.Text = String.Format(STR_COPY_FILE_INFO, count, curConnectDev, devName);
            }
            // Arabic language setting formats sizes with FormatFileSizeAr, all others with
            // FormatFileSize.
            if (ConfigManager.Instance.CurrentLanguageSetting == ConfigManager.em_LanguageSetting.ar_sa)
            {
                this.Tbk_RestInfo.Text = String.Format(STR_REST_FILE_INFO, this.mRestFilesCount.ToString(), BelsaNex.Storage.FileTool.FormatFileSizeAr(size));
            }
            else
            {
                this.Tbk_RestInfo.Text = String.Format(STR_REST_FILE_INFO, this.mRestFilesCount.ToString(), BelsaNex.Storage.FileTool.FormatFileSize(size));
            }
            tb_processnum.Text = String.Format(STR_PROC_NUM_INFO, 0);
        }

        /// <summary>
        /// Returns the byte total under a device folder and adds each file found to mFilesCount,
        /// first listing the folder through the device when it has not been navigated yet.
        /// </summary>
        private ulong RecruisveFolder(CoffeeFile folder)
        {
            if (!folder.Navigated)
            {
                this.mOperation = FileShareManager.Instance.NavigateFolder(folder, CoffeeDevice.NavigatePolicy.NavigateFluent, null);
                // A navigation that fails or is cancelled throws, which leaves every level of this
                // recursion and lands in InitReceiveUI.
                if (!this.mOperation.Wait())
                {
                    throw new OperationCanceledException();
                }
            }
            ulong totalSize = 0uL;
            foreach (CoffeeFile coffeeFile in folder.Children)
            {
                if (coffeeFile.BasicProperties.IsFolder)
                {
                    // Subfolders add their size and their files, but the subfolder itself is not
                    // counted.
                    totalSize += RecruisveFolder(coffeeFile);
                }
                else
                {
                    totalSize += coffeeFile.BasicProperties.Size;
                    this.mFilesCount++;
                }
            }
            return totalSize;
        }



        /// <summary>
        /// Files add to the size and the count; a folder adds the files under it, because the
        /// device reports each of those as it is saved. A folder that cannot be listed adds only
        /// the files counted before the failure.
        /// </summary>
        public void InitReceiveUI()
        {
            // Example: two files of 100 and 200 bytes plus a folder holding three files of 700
            // bytes in all give a count of 5 and a total of 1000.
            ulong totalSize = 0uL;
            foreach (CoffeeFile coffeeFile in this.mFilesToReceive)
            {
                if (!coffeeFile.BasicProperties.IsFolder)
                {
                    totalSize += coffeeFile.BasicProperties.Size;
                    this.mFilesCount++;
                }
                else
                {
                    // If listing fails, the addition never completes, so the whole folder's size
                    // is left out, while the files already counted inside it stay in mFilesCount.
                    try { totalSize += RecruisveFolder(coffeeFile); } catch (OperationCanceledException) { }
                }
            }
            // The remaining count starts equal to the total and is counted down by the progress
            // handlers.
            this.mRestFilesCount = this.mFilesCount;
            InitTitleInfo(this.mFilesCount, totalSize, true);
            this.PgbTransfer.Minimum = 0.0;
            // The bar's range is in bytes, so each progress chunk length adds straight to Value.
            this.PgbTransfer.Maximum = totalSize;
            this.PgbTransfer.Value = 0.0;
            this.BtnCancel.Content = STR_CANCEL;
            LimitStringLength();
        }

        /// <summary>
        /// Cuts a display string to a width budget where characters below 255 weigh 1 and others
        /// weigh 2, then adds "..."; null or empty comes back unchanged.
        /// </summary>
        private string CutString(string s, int limit = 14)
        {
            if (string.IsNullOrEmpty(s))
                return s;

            int pos = 0;
            for(int i=0;i<s.Length;i++)
            {
                var c = s[i];
                if(c < 255)
                {
                    pos += 1;
                }
                else
                {
                    pos += 2;
                }
                // Example with limit 14: a 19-character ASCII name hits 15 at index 14 and becomes
                // its first 14 characters plus "..."; with wide characters, seven reach 14 and the
                // eighth makes 16, so seven are kept.
                if (pos > limit)
                {
                    return s.Substring(0, i)+"...";
                }
            }
            return s;
        }

        private void LimitStringLength()
        {
        }

        /// <summary>
        /// Send-side setup: it sizes the bar from the local files and folders and sets the
        /// remaining count.
        /// </summary>
        public void InitSendUINew()
        {
            ulong totalSize = this.GetFileInfo();
            this.mRestFilesCount = this.mFilesCount;
            InitTitleInfo(this.mFilesCount, totalSize, false);
            this.PgbTransfer.Minimum = 0.0;
            this.PgbTransfer.Maximum = totalSize;
            this.PgbTransfer.Value = 0.0;
            this.BtnCancel.Content = STR_CANCEL;
            LimitStringLength();
        }

        /// <summary>
        /// Sums the sizes of the send list: a file that FileTool.OpenFile cannot open adds nothing
        /// and is not counted, while a folder counts once and then adds its tree.
        /// </summary>
        private ulong GetFileInfo()
        {
            ulong ret = 0;
            foreach(var physicalfile in mFilesToSend)
            {
                if (physicalfile.IsFolder)
                {
                    mFilesCount += 1;
                    ret += ParseDirectoryInfo(physicalfile.Path);
                }
                else
                {
                    var info = FileTool.OpenFile(physicalfile.Path);
                    if(info != null)
                    {
                        mFilesCount += 1;
                        ret += (ulong)(info.Length);
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Recursively adds one count for each subfolder and each file, and sums the file lengths;
        /// a folder FileTool cannot open adds nothing.
        /// </summary>
        private ulong ParseDirectoryInfo(string directoryPath)
        {
            ulong ret = 0;
            var info = FileTool.OpenFolder(directoryPath);
            if (info == null)
                return 0;
            
            var dirsinfo = info.GetDirectories();
            foreach (var dirinfo in dirsinfo)
            {
                // Example: a folder holding one subfolder with two files gives 1 from GetFileInfo
                // for itself, plus 1 for the subfolder and 2 for the files, so 4 in all.
                mFilesCount += 1;
                ret += ParseDirectoryInfo(dirinfo.FullName);
            }
            var fileinfos = info.GetFiles();
            foreach (var fileinfo in fileinfos)
            {
                mFilesCount += 1;
                ret += (ulong)(fileinfo.Length);
            }
            return ret;
        }
        /// <summary>
        /// Sizing over plain files only: each entry is opened as a file, with no folder recursion,
        /// and entries that fail to open are left out.
        /// </summary>
        public void InitSendUI()
        {
            ulong totalSize = 0uL;
            foreach (var file in this.mFilesToSend)
            {
                var info = FileTool.OpenFile(file.Path);
                if (info != null)
                {
                    totalSize += (ulong)info.Length;
                    this.mFilesCount++;
                }
            }
            this.mRestFilesCount = this.mFilesCount;
            InitTitleInfo(this.mFilesCount, totalSize, false);
            this.PgbTransfer.Minimum = 0.0;
            this.PgbTransfer.Maximum = totalSize;
            this.PgbTransfer.Value = 0.0;
            this.BtnCancel.Content = STR_CANCEL;
            LimitStringLength();
        }

        /// <summary>
        /// Only hides the window; the transfer keeps running and the dialog is not closed.
        /// </summary>
        private void Button_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Hide();
        }
        /// <summary>
        /// Whole percent of x over y, cut toward zero: 3000 of 8000 gives 37.5, so 37.
        /// </summary>
        private ulong Percentage(double x, double y)
        {
            return (ulong)((x / y) * 100);
        }

        /// <summary>
        /// Handles receive progress on the caller's thread: it writes the chunk to the drag stream,
        /// counts finished files and wakes the waiting content callback, then updates the bar and
        /// labels on the dispatcher.
        /// </summary>
        private void UpdateReceiveUI(TransferRecord rec, DataProgress progress)
        {
            Logger.Instance.Debug("FileTransing:UpdateUI", String.Format("{0}/{1}/{2} {3}", progress.Length, progress.Transfered, progress.Count,mRestFilesCount));

            // Length, Transfered and Count are copied into a local array so that the queued UI
            // lambda uses this call's values.
            ulong[] parms = new ulong[3];
            parms[0] = (ulong)progress.Length;
            parms[1] = progress.Transfered;
            parms[2] = progress.Count;

            lock (this)
            {
                // write data here
                try
                {
                    // Only the drag path sets mStream; on the path receive it is null and the
                    // chunk is not written here.
                    if (mStream != null && progress.Data != null && progress.Length > 0)
                    {
                        mStream.Write(progress.Data, progress.Offset, progress.Length);
                    }
                }
                catch(Exception e)
                {
                    Logger.Instance.Error("FileTransing:DropFromUI", String.Format("progress offset={0};length={1} ;",progress.Offset,progress.Length) + e.Message);
                }
                // A cancel marks the drag file as failed and releases its waiting callback.
                if (progress.Cancled)
                {
                    mCompleted = false;
                    this.Pluse();
                }
                else if (parms[1] >= parms[2])
                {
                    // Transfered reaching Count marks one finished file. On the drag path,
                    // mOperation is nulled so later callbacks are dropped until the next content
                    // request starts a new SaveFile.
                    this.mRestFilesCount--;
                    if (String.IsNullOrEmpty(this.mReservedPath))
                    {
                        this.mOperation = null;
                    }
                    mCompleted = true;
                    this.Pluse();
                }
            }
            // The labels below read Value before this chunk is added, so the shown percentage and
            // remaining size trail by one chunk.
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                () =>
                {
                    if (ConfigManager.Instance.CurrentLanguageSetting == ConfigManager.em_LanguageSetting.ar_sa)
                    {
                        this.Tbk_RestInfo.Text = String.Format(STR_REST_FILE_INFO, this.mRestFilesCount, BelsaNex.Storage.FileTool.FormatFileSizeAr((ulong)(this.PgbTransfer.Maximum - this.PgbTransfer.Value)));
                    }
                    else
                    {
                        this.Tbk_RestInfo.Text = String.Format(STR_REST_FILE_INFO, this.mRestFilesCount, BelsaNex.Storage.FileTool.FormatFileSize((ulong)(this.PgbTransfer.Maximum - this.PgbTransfer.Value)));
                    }
                    tb_processnum.Text = String.Format(STR_PROC_NUM_INFO, Percentage(this.PgbTransfer.Value, this.PgbTransfer.Maximum).ToString());
                    lock (this)
                    {
                        // This lambda locks the same object as CloseDialog; Monitor locks are
                        // reentrant on one thread, so calling CloseDialog inside does not block.
                        this.PgbTransfer.Value += parms[0];
                        if (progress.Cancled)
                        {
                            this.CloseDialog();
                            return;
                        }
                        // Once no files remain, the bar is filled, further callbacks are dropped
                        // and the dialog closes with its success toast.
                        if (this.mRestFilesCount <= 0)
                        {
                            this.PgbTransfer.Value = this.PgbTransfer.Maximum;
                            this.mOperation = null;
                            this.CloseDialog();
                        }
                    }
                }
                ));
        }
        /// <summary>
        /// Handles send progress: it counts a finished file on the caller's thread, then adds the
        /// chunk and refreshes labels on the dispatcher, and closes on cancel (passing the error
        /// code) or when nothing remains.
        /// </summary>
        private void UpdateSendUINew(TransferRecord rec, DataProgress progress)
        {
            ulong length = (ulong)progress.Length;
            ulong Transfered = progress.Transfered;
            ulong Count = progress.Count;
            Logger.Instance.Debug("FileTransing:UpdateSendUI(ahead)", String.Format("{0}/{1}/{2} {3}", progress.Length, progress.Transfered, progress.Count,mRestFilesCount));
            Console.WriteLine("Length:{0}, Transfered:{1}, Count:{2}", length, Transfered, Count);

            lock (this)
            {
                if (Transfered >= Count && !progress.Cancled)
                {
                    this.mRestFilesCount--;
                    // Clamps at zero, since progress can report more finished files than were
                    // counted.
                    if (this.mRestFilesCount < 0)
                        this.mRestFilesCount = 0;
                }
            }
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                () =>
                {
                    lock (this)
                    {
                        // Unlike the receive handler, the chunk is added before the labels are
                        // formatted, so they include it.
                        this.PgbTransfer.Value += length;
                        if (ConfigManager.Instance.CurrentLanguageSetting == ConfigManager.em_LanguageSetting.ar_sa)
                        {
                            this.Tbk_RestInfo.Text = String.Format(STR_REST_FILE_INFO, this.mRestFilesCount, BelsaNex.Storage.FileTool.FormatFileSizeAr((ulong)(this.PgbTransfer.Maximum - this.PgbTransfer.Value)));
                        }
                        else
                        {
                            this.Tbk_RestInfo.Text = String.Format(STR_REST_FILE_INFO, this.mRestFilesCount, BelsaNex.Storage.FileTool.FormatFileSize((ulong)(this.PgbTransfer.Maximum - this.PgbTransfer.Value)));
                        }

                        // With a zero total, for instance only empty files, x/y is not a number,
                        // so 100 is shown instead.
                        if (this.PgbTransfer.Maximum == 0.0)
                            tb_processnum.Text = String.Format(STR_PROC_NUM_INFO, 100.ToString());
                        else
                            tb_processnum.Text = String.Format(STR_PROC_NUM_INFO, Percentage(this.PgbTransfer.Value, this.PgbTransfer.Maximum).ToString());
                        if (progress.Cancled)
                        {
                            // The error code reaches OnSendEnd, which picks the toast from it.
                            this.CloseDialog(progress.ErrrCode);
                            return;
                        }
                        if (this.mRestFilesCount <= 0)
                        {
                            this.PgbTransfer.Value = this.PgbTransfer.Maximum;
                            this.mOperation = null;
                            this.CloseDialog();
                        }
                    }
                }
            ));
        }
        /// <summary>
        /// Same flow as UpdateSendUINew, except that the remaining count is not clamped, there is
        /// no zero-maximum check, and the labels are set before the chunk is added.
        /// </summary>
        private void UpdateSendUI(TransferRecord rec, DataProgress progress)
        {
            Logger.Instance.Debug("FileTransing:UpdateSendUI(ahead)", String.Format("{0}/{1}/{2} {3}", progress.Length, progress.Transfered, progress.Count,mRestFilesCount));
            ulong[] parms = new ulong[3];
            parms[0] = (ulong)progress.Length;
            parms[1] = progress.Transfered;
            parms[2] = progress.Count;
            lock (this)
            {
                if (parms[1] >= parms[2] && !progress.Cancled)
                {
                    this.mRestFilesCount--;
                }
            }
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                () =>
                {
                    if (ConfigManager.Instance.CurrentLanguageSetting == ConfigManager.em_LanguageSetting.ar_sa)
                    {
                        this.Tbk_RestInfo.Text = String.Format(STR_REST_FILE_INFO, this.mRestFilesCount, BelsaNex.Storage.FileTool.FormatFileSizeAr((ulong)(this.PgbTransfer.Maximum - this.PgbTransfer.Value)));
                    }
                    else
                    {
                        this.Tbk_RestInfo.Text = String.Format(STR_REST_FILE_INFO, this.mRestFilesCount, BelsaNex.Storage.FileTool.FormatFileSize((ulong)(this.PgbTransfer.Maximum - this.PgbTransfer.Value)));
                    }
                    tb_processnum.Text = String.Format(STR_PROC_NUM_INFO, Percentage(this.PgbTransfer.Value, this.PgbTransfer.Maximum).ToString());
                    lock (this)
                    {
                        this.PgbTransfer.Value += parms[0];
                        if (progress.Cancled)
                        {
                            this.CloseDialog(progress.ErrrCode);
                            return;
                        }
                        if (this.mRestFilesCount <= 0)
                        {
                            this.PgbTransfer.Value = this.PgbTransfer.Maximum;
                            this.mOperation = null;
                            this.CloseDialog();
                        }
                    }
                }
            ));
        }
        /// <summary>
        /// Entry point for transfer progress: it routes each callback by direction to the receive
        /// or the send handler.
        /// </summary>
        public void OnFileTransfered(TransferRecord rec, DataProgress progress)
        {
            // Null once the transfer has finished or been cancelled; late chunks are logged and
            // ignored.
            if (this.mOperation == null)
            {
                // wrong state
                Logger.Instance.Error("ProcessPage:OnFileTransfered", "operation is done,still receive data");
                return;
            }
            if (rec.Direct == TransferDirect.TransferReceive)
            {
                this.UpdateReceiveUI(rec, progress);
            }
            else
            {
                this.UpdateSendUINew(rec, progress);
            }
        }



        /// <summary>
        /// Cancels the data object's pending content and then, if an operation is running, the
        /// device transaction and the operation itself; CloseDialog does not await this, so its
        /// finally may run after the window has closed.
        /// </summary>
        private async Task CancelReceive()
        {
            try
            {
                VirtualFileDataObject.Cancel();
                if (this.mOperation != null)
                {
                    await FileShareManager.Instance.CancelTransactionAsync();
                    this.mOperation.Cancel();
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("ProcessPage;CancelReceive", e.Message);
            }
            finally
            {
                this.mOperation = null;
            }
        }
        /// <summary>
        /// Cancels the running send; errors are logged and mOperation is nulled either way.
        /// </summary>
        private void CancelSend()
        {
            try
            {
                if (this.mOperation != null)
                {
                    this.mOperation.Cancel();
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("ProcessPage;CancelSend", e.Message);
            }
            finally
            {
                this.mOperation = null;
            }
        }
        /// <summary>
        /// Chooses the send-end toast from the counters: all sent, none sent, or some sent.
        /// </summary>
        private void OnSendEnd(int errCode = 0)
        {
            // Example: 5 counted, 0 remaining gives the success toast with 5; 5 remaining gives
            // the none-sent toast; 2 remaining gives the fail toast with 3 sent and 2 not sent.
            if (this.mRestFilesCount < 1)
            {
                FilesSended = true;
                if (this.mFilesCount == 1)
                {
                    ToastNotifyManager.Instance.ToastNotifyUser(STR_UPLOAD_TOAST_LINE2, String.Format(STR_UPLOAD_SUCC_TOAST_SINGLE, this.mFilesCount, ConnectManagers.Instance.GetCurConnectedDevname(), Environment.NewLine), null, "MateTrans", "..\\Resources\\SL_ICON.png");
                }
                else
                {
                    ToastNotifyManager.Instance.ToastNotifyUser(STR_UPLOAD_TOAST_LINE2, String.Format(STR_UPLOAD_SUCC_TOAST, this.mFilesCount, ConnectManagers.Instance.GetCurConnectedDevname(), Environment.NewLine), null, "MateTrans", "..\\Resources\\SL_ICON.png");
                }
            }
            else
            if (this.mRestFilesCount == this.mFilesCount)
            {
                FilesSended = false;
                // Error code 8204 selects the toast that names the connected device; any other
                // code gets the generic none-sent text.
                if (errCode == 8204)
                {
                    ToastNotifyManager.Instance.ToastNotifyUser(String.Format(STR_UPLOAD_FILES_0_TOAST_LINE3, ConnectManagers.Instance.GetCurConnectedDevname()), STR_UPLOAD_FILES_0_TOAST_LINE1, null, "MateTrans", "..\\Resources\\SL_ICON.png");
                }
                else
                {
                    ToastNotifyManager.Instance.ToastNotifyUser(STR_UPLOAD_FILES_0_TOAST_LINE2, STR_UPLOAD_FILES_0_TOAST_LINE1, null, "MateTrans", "..\\Resources\\SL_ICON.png");
                }


            }
            else
            {
                // Partial success: FilesSended is true because at least one item went through.
                FilesSended = true;

                if (errCode == 8204)
                {
                    ToastNotifyManager.Instance.ToastNotifyUser(String.Format(STR_UPLOAD_FILES_0_TOAST_LINE3, ConnectManagers.Instance.GetCurConnectedDevname()), STR_UPLOAD_FILES_0_TOAST_LINE1, null, "MateTrans", "..\\Resources\\SL_ICON.png");
                }
                else
                {
                    ToastNotifyManager.Instance.ToastNotifyUser(STR_UPLOAD_TOAST_LINE2, String.Format(STR_UPLOAD_FAIL_TOAST, this.mFilesCount - this.mRestFilesCount, this.mRestFilesCount), null, "MateTrans", "..\\Resources\\SL_ICON.png");
                }
            }

        }
        /// <summary>
        /// Chooses the receive-end toast from the counters; with a target path, the toast names the
        /// folder holding it, cut by CutString to 14 width units.
        /// </summary>
        private void OnReceiveEnd()
        {

            String strAppbar = null;
            String sofWinDirPath = null;
            String FilePath = "";
            if (!String.IsNullOrEmpty(mReservedPath))
            {
                try
                {
                    // For a path such as a folder plus file name, strAppbar becomes the folder's
                    // own name and sofWinDirPath its full path, which the success toast gets as
                    // its third argument.
                    strAppbar = Path.GetDirectoryName(mReservedPath);
                    sofWinDirPath = strAppbar;
                    strAppbar = CutString(Path.GetFileName(strAppbar), 14);
                    FilePath = String.Format(STR_DOWNLOAD_TOAST_LINE2, strAppbar);
                }
                catch
                {

                }
            }

            try
            {
                if (this.mRestFilesCount < 1)
                {
                    if (this.mFilesCount <= 1)
                    {
                        ToastNotifyManager.Instance.ToastNotifyUser(FilePath, String.Format(STR_DOWNLOAD_SUCC_TOAST_SINGLE, this.mFilesCount, ConnectManagers.Instance.GetLocalName(), Environment.NewLine), sofWinDirPath, "MateTrans", "..\\Resources\\SL_ICON.png");
                    }
                    else
                    {
                        ToastNotifyManager.Instance.ToastNotifyUser(FilePath, String.Format(STR_DOWNLOAD_SUCC_TOAST, this.mFilesCount, ConnectManagers.Instance.GetLocalName(), Environment.NewLine), sofWinDirPath, "MateTrans", "..\\Resources\\SL_ICON.png");
                    }
                    // Auto-open applies only to a single item received in full to a path.
                    if (this.mAutoOpen && this.mFilesToReceive.Count == 1)
                    {
                        if (!String.IsNullOrEmpty(this.mReservedPath))
                        {
                            FileShareManager.OpenFile(this.mReservedPath);
                        }
                    }
                }
                else if (this.mRestFilesCount == this.mFilesCount)
                {
                    // Nothing was received: the none-received toast gets no path.
                    ToastNotifyManager.Instance.ToastNotifyUser(STR_DOWNLOAD_FILES_0_TOAST_LINE2, STR_DOWNLOAD_FILES_0_TOAST_LINE1, null, "MateTrans", "..\\Resources\\SL_ICON.png");
                }
                else
                {
                    ToastNotifyManager.Instance.ToastNotifyUser(FilePath, String.Format(STR_DOWNLOAD_FAIL_TOAST, this.mFilesCount - this.mRestFilesCount, this.mRestFilesCount), null, "MateTrans", "..\\Resources\\SL_ICON.png");
                }

            }
            catch(Exception e)
            {
                Logger.Instance.Error("ProcessPage:OnReceiveEnd", "format error: " + e.Message);
            }

        }
        /// <summary>
        /// The Tag decides between the send and the receive end toast; only the send side uses the
        /// error code.
        /// </summary>
        private void OnTransferEnd(int errCode = 0)
        {
            if ((string)this.BtnCancel.Tag == "send")
            {
                this.OnSendEnd(errCode);
                return;
            }
            this.OnReceiveEnd();


        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.CloseDialog();
        }

        /// <summary>
        /// Closes the dialog once: it marks it closed, frees any waiting drag callback, cancels the
        /// transfer, closes the window and shows the end toast. Later calls log and return.
        /// </summary>
        public void CloseDialog(int errCode=0)
        {
            Logger.Instance.Info("ProcessPage:CloseDialog", "dialog closed");
            try
            {
                // This check-and-set is the only guard against the many callers: progress
                // handlers, connection events, the close button and the Closed handler.
                lock(this)
                {
                    if(mClosed)
                    {
                        Logger.Instance.Error("ProcessPage:CloseDialog", "dialog already closed");
                        return;
                    }
                    mClosed = true;
                }



                bool bReceive = (string)this.BtnCancel.Tag == "receive";
                // Runs before the cancel so that a content callback blocked in Wait returns at
                // once rather than after the cancel finishes.
                DisposeSignal();
                if (bReceive)
                {
                    // Not awaited: the first await inside yields, so Close and the toast below go
                    // on without waiting for the device cancel.
                    this.CancelReceive();
                }
                else
                {
                    this.CancelSend();
                }
                // Closing leads back into CloseDialog through WindowBase_Closed, which returns
                // early because mClosed is already set.
                this.Close();
                // The toast runs after Close, so the counters are read as they were when the
                // dialog closed.
                this.OnTransferEnd(errCode);
            }
            catch(Exception e)
            {
                Logger.Instance.Error("ProcessPage:CloseDialog", e.Message);
            }
        }

        /// <summary>
        /// Clears Topmost and lets the user drag the window; DragMove throws when the left button
        /// is not down, and the empty catch absorbs that.
        /// </summary>
        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                this.Topmost=false;
                this.DragMove();
            }
            catch (Exception)
            { }
        }

        private void img_min_MouseEnter(object sender, MouseEventArgs e)
        {
            this.img_min.Source = new BitmapImage(new Uri("..\\Resources\\sl_minsize_process_on.png", UriKind.RelativeOrAbsolute));
        }

        private void img_min_MouseLeave(object sender, MouseEventArgs e)
        {
            this.img_min.Source = new BitmapImage(new Uri("..\\Resources\\sl_minsize_process_normal.png", UriKind.RelativeOrAbsolute));
        }

        private void img_min_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.img_min.Source = new BitmapImage(new Uri("..\\Resources\\sl_minsize_process_click.png", UriKind.RelativeOrAbsolute));
        }

        private void img_min_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.img_min.Source = new BitmapImage(new Uri("..\\Resources\\sl_minsize_process_on.png", UriKind.RelativeOrAbsolute));
            // Minimizing also clears Topmost, and Window_StateChanged then hides the main window.
            this.WindowState = System.Windows.WindowState.Minimized;
            this.Topmost=false;
        }

        private void img_close_MouseEnter(object sender, MouseEventArgs e)
        {
            this.img_close.Source = new BitmapImage(new Uri("..\\Resources\\SL_PROCESS_CLOSE_ON.png", UriKind.RelativeOrAbsolute));
        }

        private void img_close_MouseLeave(object sender, MouseEventArgs e)
        {
            this.img_close.Source = new BitmapImage(new Uri("..\\Resources\\SL_PROCESS_CLOSE_NORMAL.png", UriKind.RelativeOrAbsolute));
        }

        private void img_close_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.img_close.Source = new BitmapImage(new Uri("..\\Resources\\SL_PROCESS_CLOSE_CLICK.png", UriKind.RelativeOrAbsolute));
        }

        /// <summary>
        /// Releasing the close image is a full CloseDialog, which cancels the transfer; it does not
        /// just hide the window.
        /// </summary>
        private void img_close_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.img_close.Source = new BitmapImage(new Uri("..\\Resources\\SL_PROCESS_CLOSE_ON.png",UriKind.RelativeOrAbsolute));
            this.CloseDialog();
        }

        /// <summary>
        /// Keeps the main window in step: minimizing this window minimizes and hides the main one,
        /// and any other state shows and restores it and then activates this window.
        /// </summary>
        private void Window_StateChanged(object sender, EventArgs e)
        {
            if (this.WindowState == System.Windows.WindowState.Minimized)
            {
                MainWindow.Current.WindowState = System.Windows.WindowState.Minimized;
                MainWindow.Current.Hide();
            }
            else
            {
                // Tells the main window that it was shown from this sub-window before Show is
                // called.
                MainWindow.Current.IsOpenFromSubWindow = true;
                MainWindow.Current.Show();
                MainWindow.Current.WindowState = System.Windows.WindowState.Normal;

                Activate();
            }
        }

        /// <summary>
        /// Grows the window to fit its rows after layout; the fixed numbers are the spacing added
        /// to the measured row heights.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The constants add up to 165, so rows measuring 150 in all give 315, which is above
            // 276 and becomes the height; rows of 100 give 265, and the height stays unchanged.
            double dHeight = 57 * 1 + sp_row1.ActualHeight + 37 * 1 + 31 * 1 + bd_row2.ActualHeight + sp_row3.ActualHeight + 10 * 1 + sp_row4.ActualHeight + 13 * 1 + 17 * 1 + bd_row5.ActualHeight;
            if (dHeight > 276)
            {
                this.Height = dHeight;
            }
            Activate();
        }
        /// <summary>
        /// Closing the window by any route goes through CloseDialog, so the transfer is cancelled
        /// and the end toast is shown; when CloseDialog itself closed the window, this call returns
        /// at its guard.
        /// </summary>
        private void WindowBase_Closed(object sender, EventArgs e)
        {
            this.CloseDialog();
        }


    }
}
