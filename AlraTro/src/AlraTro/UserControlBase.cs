/*
 * Gives derived user controls a left or right alignment view model, chosen once at construction
 * from the environment's reported alignment, and makes it their data context so XAML bindings such
 * as FlowDirection resolve against it.
 */
using System.Windows;
using System.Windows.Controls;
using AlraTro.ViewModel;

namespace AlraTro
{
    /// <summary>
    /// UserControl基類,實作以下功能:
    /// 佈景中,綁定 UIAlignmentVM.FlowDirection ,可以對介面中Object的 FlowDirection 做Layout版面呈現
    /// 
    /// 舉例X:
    /// 若你不從 UserControlBase繼承,佈局會依ControlLibrary中佈景的設計為主,
    /// 從 UserControlBase 繼承,執行時UIAlignment.FlowDirection會參考PC系統的顯示語器版型,做左右對調
    /// 
    /// </summary>
    public class UserControlBase : UserControl
    {
        public UIAlignmentVM UIAlignment { get; set; }

        public UserControlBase()
        {
            UIAlignment alignment = EnvironmentVM.GetUIAlignment();
            // Only Right maps to Right; any other reported value falls back to Left.
            if (alignment == AlraTro.UIAlignment.Right)
            {
                this.UIAlignment = new UIAlignmentVM(AlraTro.UIAlignment.Right);
            }
            else
            {
                this.UIAlignment = new UIAlignmentVM(AlraTro.UIAlignment.Left);
            }

            this.DataContext = this.UIAlignment;
        }
    }
}
