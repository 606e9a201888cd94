/*
 * Mouse, touch and selection event kinds, with fixed codes from zero to seven.
 */
namespace AlraTro.Views
{
    public enum EventTypeName
    {
        PreviewMouseLeftButtonDown = 0,
        PreviewMouseMove = 1,
        PreviewMouseLeftButtonUp = 2,
        MouseDoubleClick = 3,
        PreviewTouchDown = 4,
        PreviewTouchMove = 5,
        PreviewTouchUp = 6,
        SelectionChanged = 7,
    }

}
