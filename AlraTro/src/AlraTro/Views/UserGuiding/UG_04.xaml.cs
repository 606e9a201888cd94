using System.Windows.Controls;

namespace AlraTro.Views.UserGuiding
{
    // A page of the first-run guide that slides in UserGuiding_Page.
    public partial class UG_04 : UserControl { public UG_04() { InitializeComponent(); } }
}
