namespace AlraTro.Views
{
    /// <summary>
    /// The "my device" panel of MainWindow (pg_mydevice); no code fills it.
    /// </summary>
    public partial class Name_Page : System.Windows.Controls.UserControl
    {
        public Name_Page()
        {
            InitializeComponent();
        }
    }
}
