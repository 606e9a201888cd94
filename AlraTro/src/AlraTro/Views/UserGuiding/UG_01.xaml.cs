using System.Windows.Controls;

namespace AlraTro.Views.UserGuiding
{
    // A page of the first-run guide that slides in UserGuiding_Page.
    public partial class UG_01 : UserControl { public UG_01() { InitializeComponent(); } }
}
