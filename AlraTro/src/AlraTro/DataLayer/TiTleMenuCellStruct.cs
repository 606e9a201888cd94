/*
 * Pairs a folder cell's display name with its integer nesting level.
 */
using System.Windows;

namespace AlraTro.DataLayer
{
    public class TiTleMenuCellStruct
    {
        public string foldercell_name
        {
            get;
            set;
        }
        public int foldercell_level
        {
            get;
            set;
        }

    }
}
