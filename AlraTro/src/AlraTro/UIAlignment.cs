/*
 * Alignment choices with fixed values, where None is zero.
 */
using System.Windows;

namespace AlraTro
{
    public enum UIAlignment
    {
        None = 0,
        Left = 1,
        Right = 2,
        Center = 3
    }
}
