/*
 * Sets up each window's environment view model at construction by picking a left or right
 * alignment, using it as the data context and the window's flow direction, then publishing the
 * alignment values in a merged resource dictionary under fixed keys. CheckDynamicResource rebuilds
 * whichever of these pieces is missing and reattaches the dictionary if it has been removed from
 * the merged list.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using AlraTro.ViewModel;

namespace AlraTro
{
    /// <summary>
    /// ACTION UI畫面介面BASE
    /// </summary>
    public class WindowBase : Window
    {
        /// <summary>
        /// 是否為從子視窗執行
        /// </summary>
        public bool IsOpenFromSubWindow = false;

        public EnvironmentVM EnvironmentVM { get; set; }

        public ResourceDictionary WindowResourceDict { get; set; }

        public WindowBase()
        {
            InitVM();
        }

        /// <summary>
        /// Reads EnvironmentVM.UIAlignment, so it must run after InitVM has assigned it; each call
        /// creates a new dictionary and adds it to the merged list.
        /// </summary>
        public void InitEnvironmentSource()
        {
            WindowResourceDict = new ResourceDictionary();

            WindowResourceDict.Add("UIAlignment_FlowDirection", EnvironmentVM.UIAlignment.FlowDirection);
            WindowResourceDict.Add("UIAlignment_TextAlignment", EnvironmentVM.UIAlignment.TextAlignment);
            WindowResourceDict.Add("UIAlignment_HorizontalAlignment", EnvironmentVM.UIAlignment.HorizontalAlignment);
            this.Resources.MergedDictionaries.Add(WindowResourceDict);
        }

        protected void InitVM()
        {

            EnvironmentVM = new EnvironmentVM();

            UIAlignment alignment = EnvironmentVM.GetUIAlignment();
            if (alignment == UIAlignment.Right)
            {
                EnvironmentVM.UIAlignment = new UIAlignmentVM(UIAlignment.Right);
            }
            else
            {
                EnvironmentVM.UIAlignment = new UIAlignmentVM(UIAlignment.Left);
            }

            this.DataContext = EnvironmentVM;
            this.FlowDirection = EnvironmentVM.UIAlignment.FlowDirection;

            // Runs last because the dictionary takes its values from the alignment chosen above.
            InitEnvironmentSource();
        }

        /// <summary>
        /// 檢查Resource是否DynamicResource有destroy,請於Windows_Load時檢查
        /// </summary>
        public void CheckDynamicResource()
        {
            if (this.EnvironmentVM == null)
            {
                InitVM();
            }

            if (this.WindowResourceDict == null)
            {
                InitEnvironmentSource();
            }
            else
            {
                // Re-adds only when absent, so repeated calls don't stack duplicate dictionaries.
                if (!this.Resources.MergedDictionaries.Contains(this.WindowResourceDict))
                {
                    this.Resources.MergedDictionaries.Add(this.WindowResourceDict);
                }
            }
        }
    }


}
