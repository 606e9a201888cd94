/*
 * Holds one bindable flag that starts as true and raises PropertyChanged under the name
 * isneedborder whenever it is set, so bound views can react.
 */
using System.Windows.Forms;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Collections.Concurrent;
using System.Windows.Media.Animation;
using System.ComponentModel;
using System.Collections.Specialized;
using static System.Collections.Specialized.BitVector32;

namespace AlraTro.DataLayer
{
    public class clsbd : INotifyPropertyChanged
    {
        bool needborder = true;

        public bool isneedborder
        {
            get
            {
                return needborder;
            }

            set
            {
                needborder = value;
                // Raised on every assignment, even when the new value equals the old one.
                OnPropertyChanged("isneedborder");
            }
        }

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string key)
        {
            // Skips raising when no handler is subscribed; with a handler, listeners receive this
            // object as sender.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(key));
        }
        #endregion
    }
}
