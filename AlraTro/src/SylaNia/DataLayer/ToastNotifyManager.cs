/*
 * Shows a desktop toast: ToastNotifyUser builds a new ToastNotifyWindow from the texts, an icon
 * path and an optional open path, then displays it. A lazily created singleton gives callers
 * access to this method.
 */
using CoffeeShare.Common;
using BelsaNex.Storage;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using AlraTro.Views;

namespace SylaNia.DataLayer
{
    class ToastNotifyManager
    {
        private static ToastNotifyManager instance = null;
        private ToastNotifyManager()
        {

        }
        public static ToastNotifyManager Instance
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
        public static void CreateInstance()
        {
            instance = new ToastNotifyManager();
        }

        /// <summary>
        /// The header and icon parameters have defaults. OpenPath defaults to null and is passed to
        /// the window as given.
        /// </summary>
        public void ToastNotifyUser(string Notifybody1, string Notifybody, string OpenPath = null, string NodifyHeader = "MateTrans", string NotifyIcon = @"..\Resources\SL_ICON.png")
        {
            // Notifybody is passed before Notifybody1. The constructor's second argument is
            // therefore the second body parameter. A new window is created on every call, so
            // several toasts can be open at once.
            ToastNotifyWindow WSToastWindow = new ToastNotifyWindow(NodifyHeader, Notifybody, Notifybody1, NotifyIcon, OpenPath);
            WSToastWindow.Show();
        }

    }
}
