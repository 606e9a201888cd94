/*
 * Acts as the single entry point between the UI and one CoffeeDevice, created lazily behind
 * Instance. OpenNew or Open reads the address, ports, session ID, keys and MAC from
 * ConnectManagers to open the device, and starts the session detector when that succeeds. Later
 * browse, save, send, delete and cancel calls are forwarded to the same device. Most of them stamp
 * the static OperationTime first, and the cancellable ones return the device task together with
 * the CancellationTokenSource whose token it was given. Disconnect events are logged and passed on
 * to NotifyCenter, and FileTransfering also switches PowerManager's constant display and power
 * mode.
 */
using CoffeeShare.Common;
using BelsaNex.Storage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;

namespace SylaNia.DataLayer
{
    class FileShareManager
    {

        /// <summary>
        /// The one device behind every operation. It is created in the private constructor, so it
        /// is never null once Instance has been read.
        /// </summary>
        CoffeeDevice mDevice = null;

        /// <summary>
        /// Set to DateTime.Now by Close, NavigateCategories and the navigate, save, send and delete
        /// calls. Open, OpenNew, GetStorages, the cancel calls and the other pass-through methods
        /// leave it unchanged.
        /// </summary>
        public static DateTime OperationTime { get; set; }

        /// <summary>
        /// Every assignment calls EnableConstantDisplayAndPower with the new value, even when the
        /// value is unchanged, so true and false should be set in pairs around a transfer.
        /// </summary>
        public static bool FileTransfering
        {
            set
            {
                _FileTransfering = value;
                PowerManager.Instance.EnableConstantDisplayAndPower( _FileTransfering);
            }

            get { return _FileTransfering; }
        }

        

        static bool _FileTransfering = false;

        private FileShareManager()
        {
            mDevice = new CoffeeDevice();
            // Subscribing here ties disconnect handling to the device for the whole life of the
            // singleton.
            mDevice.Register(OnConnectionChanged);
        }

        private static FileShareManager instance = null;
        
        public static FileShareManager Instance
        {
            get
            {
                if (instance == null)
                {
                    CreateInstance();
                }
                return instance;
            }
        }
        
        private static void CreateInstance()
        {
            instance = new FileShareManager();
        }


        private void OnConnectionChanged(object sender, ConnectionEventArgs args)
        {
            // Only RDisconnected is handled. Every other connection state is ignored without a log
            // entry or notification.
            if( args.State == ConnectionState.RDisconnected)
            {
                Logger.Instance.Error("FileShareManager:OnConnectionChanged", "connection disconnected.");
                NotifyCenter.Instance.NotifyMtpConnectionChanged(args.State);
            }
        }

        public async Task<bool> OpenNew(bool bEncrypt)
        {
            // True only when the language setting is ar_sa. The flag is passed through to the
            // device unchanged.
            bool is_rtl = (ConfigManager.Instance.CurrentLanguageSetting == ConfigManager.em_LanguageSetting.ar_sa);

            // Passes the full port collection from GetRemotePorts, while Open passes a single port
            // converted to a string.
            bool result = await mDevice.OpenAsyncNew(
                ConnectManagers.Instance.GetRemoteIpAddress(),
                ConnectManagers.Instance.GetRemotePorts(),
                ConnectManagers.Instance.SessionID,
                bEncrypt,
                ConnectManagers.Instance.EncryptKey,
                ConnectManagers.Instance.DecryptKey,
                ConnectManagers.Instance.GetRemoteMac(), is_rtl);

            // The session detector is started only after a successful open, so a failed attempt
            // leaves it untouched.
            if (result)
            {
                ConnectManagers.Instance.StartSessionDetector();
                return true;
            }
            else
            {
                return false;
            }

        }



        public async Task<bool> Open(bool bEncrypt)
        {
            bool is_rtl = (ConfigManager.Instance.CurrentLanguageSetting == ConfigManager.em_LanguageSetting.ar_sa);

            bool result = await mDevice.OpenAsync(
                ConnectManagers.Instance.GetRemoteIpAddress(),
                ConnectManagers.Instance.GetRemotePort().ToString(),
                ConnectManagers.Instance.SessionID,
                bEncrypt,
                ConnectManagers.Instance.EncryptKey,
                ConnectManagers.Instance.DecryptKey,
                ConnectManagers.Instance.GetRemoteMac(), is_rtl);

            if (result)
            {
                ConnectManagers.Instance.StartSessionDetector();
                return true;
            }
            else
            {
                return false;
            }
        }

        public async Task Close()
        {
            OperationTime = DateTime.Now;
            // Runs the device's synchronous Close on the thread pool, so the calling thread is not
            // blocked. Because it is awaited, the close has finished when this task completes.
            await Task.Run(() => { return mDevice.Close(); });
        }

        public async Task<bool> NavigateCategories(OnCoffeeFileReceived OnReceived)
        {
            OperationTime = DateTime.Now;
            return await mDevice.NavigateCategoriesAsync(OnReceived);
        }

        public CoffeeFile InBox
        {
            get
            {
                return mDevice.InBox;
            }
        }

        public IAsyncOperation<bool> NavigateFolder(CoffeeFile folder, CoffeeDevice.NavigatePolicy policy, OnCoffeeFileReceived OnRecived)
        {
            OperationTime = DateTime.Now;
            var cts = new CancellationTokenSource();
            // The token goes into the device call, and its source is stored with the task in the
            // returned operation, so that operation can signal that same token.
            return new AsyncOperation<bool>(mDevice.NavigateFolderAsync(folder, OnRecived, policy, cts.Token), cts);
        }

        public IAsyncOperation<bool> SaveFile(CoffeeFile file, String saved, IFileTransfer cb)
        {
            OperationTime = DateTime.Now;
            var cts = new CancellationTokenSource();
            return new AsyncOperation<bool>(mDevice.SaveFileAsync(file, saved, cb, cts.Token), cts);
        }

        public IAsyncOperation<bool> SaveFiles(List<CoffeeFile> files, String saved, IFileTransfer cb)
        {
            OperationTime = DateTime.Now;
            var cts = new CancellationTokenSource();
            return new AsyncOperation<bool>(mDevice.SaveFilesAsync(files, saved, cb, cts.Token), cts);
        }

        public IAsyncOperation<bool> SendFiles(CoffeeFile parent, IReadOnlyList<PhysicalFile> files, IFileTransfer cb)
        {
            OperationTime = DateTime.Now;
            var cts = new CancellationTokenSource();
            return new AsyncOperation<bool>(mDevice.SendFilesAsync(parent, files, cb, cts.Token), cts);
        }

        public IAsyncOperation<bool> DeleteFiles(List<CoffeeFile> files)
        {
            OperationTime = DateTime.Now;
            var cts = new CancellationTokenSource();
            return new AsyncOperation<bool>(mDevice.DeleteFilesAsync(files, cts.Token), cts);
        }

        public async Task<bool> DeleteFile(CoffeeFile f)
        {
            OperationTime = DateTime.Now;
            // Passes CancellationToken.None, so this delete cannot be cancelled by token.
            // DeleteFileAsync is the cancellable form.
            return await mDevice.DeleteFileAsync(f, CancellationToken.None);
        }

        public IAsyncOperation<bool> DeleteFileAsync(CoffeeFile f)
        {
            OperationTime = DateTime.Now;
            var cts = new CancellationTokenSource();
            return new AsyncOperation<bool>(mDevice.DeleteFileAsync(f, cts.Token), cts);
        }

        public List<CoffeeStorage> GetStorages()
        {
            return mDevice.GetPhysicalStorages();
        }

        public Task<bool> CancelTransactionAsync()
        {
            return mDevice.CancelTransactionAsync();
        }

        public bool CancelTransaction()
        {
            // The synchronous form also passes CancellationToken.None, so the cancel request
            // itself cannot be interrupted.
            return mDevice.CancelTransaction(CancellationToken.None);
        }

        public bool WaitCurrentOperationDone()
        {
            return mDevice.WaitCurrentOperationDone();
        }

        public void Register(ICoffeeFileChanged handler)
        {
            mDevice.Register(handler);
        }

        public string GetCachePath(CoffeeFile f)
        {
            return mDevice.GetCachePath(f);
        }

        static public void OpenFile(string path)
        {
            // Fire-and-forget: the task is not returned, so callers cannot learn whether the file
            // opened.
            Task.Run(() =>
            {
                try
                {
                    // An empty or null path, or a file that does not exist, is skipped silently
                    // with no log entry.
                    if (String.IsNullOrEmpty(path) || !File.Exists(path))
                    {
                        return;
                    }

                    Process.Start(path);
                }
                catch (Exception e)
                {
                    // Exceptions from Process.Start are logged by message only and are not
                    // rethrown.
                    Logger.Instance.Error("FileShare:OpenFile", e.Message);

                }
            });
        }
    }
}
