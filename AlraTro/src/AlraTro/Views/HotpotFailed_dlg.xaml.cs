/*
 * Code-behind for a XAML view; adds no behavior beyond loading its markup.
 */
namespace AlraTro.Views {

    /// <summary>
    /// HotpotFailed_dlg
    /// </summary>
    public partial class HotpotFailed_dlg : WindowBase {

        public HotpotFailed_dlg() {
            // Builds the controls declared in the paired XAML file.
            InitializeComponent();
        }
    }
}
