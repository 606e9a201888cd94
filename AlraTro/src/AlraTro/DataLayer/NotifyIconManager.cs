/*
 * Creates one system tray icon the first time Instance is read. The icon takes its tooltip and
 * balloon text from the "maintitle" resource and its image from the running executable. Clicking
 * the icon toggles the main window between normal and minimized. The Exit menu item closes the
 * window, releases the icon, disposes the application mutex and shuts down. Failures in the
 * main-window calls are caught and ignored.
 */
using System;
using System.Windows;
using System.Windows.Forms;


namespace AlraTro.DataLayer
{
    public class NotifyIconManager
    {
        private NotifyIcon notifyIcon;

        /// <summary>
        /// Created lazily by Instance. CreateInstance overwrites this field on every call and
        /// builds another NotifyIcon each time.
        /// </summary>
        private static NotifyIconManager instance;
        private NotifyIconManager()
        {
            notifyIcon = new NotifyIcon();
            notifyIcon.BalloonTipText = System.Windows.Application.Current.TryFindResource("maintitle") as string;
            notifyIcon.Text = System.Windows.Application.Current.TryFindResource("maintitle") as string;
            // Reuses the icon embedded in the program's own executable file, so no separate icon
            // resource is needed.
            notifyIcon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);
            notifyIcon.Visible = true;
            // Shown once the icon is in the tray; before that the balloon has nowhere to appear.
            notifyIcon.ShowBalloonTip(2000);
            System.Windows.Forms.MenuItem exit = new System.Windows.Forms.MenuItem("Exit");
            exit.Click += new EventHandler(Close);
            System.Windows.Forms.MenuItem[] childen = new System.Windows.Forms.MenuItem[] { exit };
            notifyIcon.ContextMenu = new System.Windows.Forms.ContextMenu(childen);
            // MouseClick is raised for any mouse button. A maximized window matches neither branch
            // and is left as it is.
            notifyIcon.MouseClick += new System.Windows.Forms.MouseEventHandler((o, e) => 
            {
                try
                {
                    if (MainWindow.Current.WindowState == WindowState.Normal)
                    {
                        MainWindow.Current.MinSizeThisMainWindow();
                    }
                    else if (MainWindow.Current.WindowState == WindowState.Minimized)
                    {
                        MainWindow.Current.BackToNormal();
                    }
                }
                catch (Exception ex)
                {

                }  
            }
            );
        }
        /// <summary>
        /// 获取单例
        /// </summary>
        public static NotifyIconManager Instance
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
        /// <summary>
        /// 创建单例
        /// </summary>
        public static void CreateInstance()
        {
            instance = new NotifyIconManager();
        }
        /// <summary>
        /// Each stage is wrapped separately so that a failure while closing the window does not
        /// stop the icon release, the mutex disposal or the shutdown.
        /// </summary>
        private void Close(object sender, EventArgs e)
        {
            try
            {
                MainWindow.Current.CloseThisMainWindow();
            }
            catch (Exception ex)
            {

            }
            try
            {
                Instance.Release();
                App.DisposeMutex();
                System.Windows.Application.Current.Shutdown();
            }
            catch (Exception ex)
            {

            }

        }
        /// <summary>
        /// The icon is disposed before BeforeClose runs. Exceptions from BeforeClose are swallowed,
        /// but exceptions from Dispose reach the caller.
        /// </summary>
        public void Release()
        {
            notifyIcon.Dispose();
            try
            {
                MainWindow.Current.BeforeClose();
            }
            catch (Exception ex)
            {

            }
            
        }
    }
}
