using System.Windows.Controls;

namespace AlraTro.Views.UserGuiding
{
    // A page of the first-run guide that slides in UserGuiding_Page.
    public partial class UG_02 : UserControl { public UG_02() { InitializeComponent(); } }
}
