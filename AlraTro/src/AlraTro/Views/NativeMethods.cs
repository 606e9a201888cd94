/*
 * The P/Invoke declarations read an icon's parts and build a new icon or cursor from them.
 * GetIconInfo yields mask and colour bitmaps that the caller must free with DeleteObject.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace AlraTro.Views
{
    /// <summary>
    /// user32 and gdi32 calls that build the drag cursor from a bitmap's icon and free what it used.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// The field order and types follow the Win32 ICONINFO layout. When fIcon is false the
        /// result is a cursor, and the hotspot fields take effect.
        /// </summary>
        public struct IconInfo
        {
            public bool fIcon;
            public int xHotspot;
            public int yHotspot;
            public IntPtr hbmMask;
            public IntPtr hbmColor;
        }

        public class SafeIconHandle : SafeHandleZeroOrMinusOneIsInvalid
        {
            public SafeIconHandle() : base(true) { }

            /// <summary>
            /// Disposing the handle, or letting it be finalized, destroys the icon that
            /// CreateIconIndirect returned.
            /// </summary>
            protected override bool ReleaseHandle() { return DestroyIcon(handle); }
        }

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetIconInfo(IntPtr hIcon, ref IconInfo pIconInfo);

        [DllImport("user32.dll")]
        public static extern SafeIconHandle CreateIconIndirect(ref IconInfo icon);

        [DllImport("user32.dll")]
        public static extern bool DestroyIcon(IntPtr hIcon);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);
    }
}
