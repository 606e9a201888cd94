/*
 * Holds a vertical list of TitleMenuCell entries in sp_main. The constructor publishes the
 * instance as the static Current, so cells can call back into it, and then adds a single root cell
 * of level 0 whose text comes from an application resource. GetInFolder appends a cell by name.
 * ReLoadMenu clears the list and rebuilds only the root.
 */
using AlraTro.Views;
using CoffeeShare.Common;
using System;
using System.Windows;
using System.Windows.Controls;
using SylaNia.DataLayer;

namespace AlraTro.Views
{
    public partial class TitleMenu : UserControl
    { 
        public TitleMenu()
        {
            InitializeComponent();
            // Each newly constructed TitleMenu replaces Current, so with several instances it
            // points at the most recent one.
            TitleMenu.Current = this;
            InitMenu();
        }

        public static TitleMenu Current { get; private set; }

        public void GetInFolder(string menuname)
        {
            // Only the name is assigned here; foldercell_level is left unset.
            AlraTro.DataLayer.TiTleMenuCellStruct ttc = new DataLayer.TiTleMenuCellStruct();
            ttc.foldercell_name = menuname;

            TitleMenuCell tmc = new TitleMenuCell();
            tmc.SetTitle(ttc);
            this.sp_main.Children.Add(tmc);
        }
        
        void InitMenu()
        {
            // If the resource key is missing or its value is not a string, TryFindResource and the
            // as-cast yield null, and the root cell gets a null title.
            String title = Application.Current.TryFindResource("titlemenu_01desc") as string;

            AlraTro.DataLayer.TiTleMenuCellStruct ttc = new DataLayer.TiTleMenuCellStruct();
            ttc.foldercell_name = title;
            ttc.foldercell_level = 0;
            TitleMenuCell tmc = new TitleMenuCell();
            tmc.SetTitle(ttc);
            this.sp_main.Children.Add(tmc);
        }

        public void ReLoadMenu()
        {
            this.sp_main.Children.Clear();
            InitMenu();
        }
    }
}
