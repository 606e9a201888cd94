/*
 * Two view-model classes turn a stored config flag into WPF alignment settings, and a shared base
 * class raises PropertyChanged for bindings. GetUIAlignment reads the flag through ConfigManager,
 * and UIAlignmentVM turns the resulting enum value into the three values that controls bind to.
 */
using System.ComponentModel;
using System.Windows;
using SylaNia.DataLayer;

namespace AlraTro.ViewModel
{
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// The UI alignment of the selected language: Right for a right-to-left language, else Left.
    /// </summary>
    public class EnvironmentVM : ViewModelBase
    {
        public UIAlignmentVM UIAlignment { get; set; }

        /// <summary>
        /// When the config flag is true this returns Right, and otherwise it returns Left.
        /// </summary>
        public static UIAlignment GetUIAlignment()
        {
            return ConfigManager.Instance.GetReversalFlag() ? AlraTro.UIAlignment.Right : AlraTro.UIAlignment.Left;
        }
    }

    public class UIAlignmentVM : ViewModelBase
    {
        public FlowDirection FlowDirection { get; }
        public TextAlignment TextAlignment { get; }
        public HorizontalAlignment HorizontalAlignment { get; }

        public UIAlignmentVM(UIAlignment alignment)
        {
            // Any value other than Right gives left-to-right flow and left alignment.
            bool right = alignment == AlraTro.UIAlignment.Right;
            FlowDirection = right ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            TextAlignment = right ? TextAlignment.Right : TextAlignment.Left;
            HorizontalAlignment = right ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        }
    }
}
