/*
 * The code asks the Windows shell for an 80×80 image of a path and returns it as a GDI+ Bitmap.
 * Both native resources are released before the call returns. Dispose holds nothing to free.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace SylaNia.Utils
{
    /// <summary>
    /// The shell's thumbnail of a file (the frame Explorer shows for a video), 80 pixels, through IShellItemImageFactory.
    /// </summary>
    class ShellThumbnail : IDisposable
    {
        [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IShellItemImageFactory
        {
            void GetImage(Size size, int flags, out IntPtr phbm);
        }

        /// <summary>
        /// With PreserveSig false, a failed HRESULT is thrown as an exception, so a path that
        /// cannot be parsed never reaches GetImage.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        static extern void SHCreateItemFromParsingName(string path, IntPtr pbc, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IShellItemImageFactory factory);

        [DllImport("gdi32.dll")]
        static extern bool DeleteObject(IntPtr o);

        public Bitmap GetThumbnail(string path)
        {
            SHCreateItemFromParsingName(path, IntPtr.Zero, typeof(IShellItemImageFactory).GUID, out IShellItemImageFactory factory);
            try
            {
                // Flag 0 asks for the default behaviour, which is an image resized to fit the
                // requested size.
                factory.GetImage(new Size(80, 80), 0, out IntPtr hbm);
                // FromHbitmap builds a managed copy, so the HBITMAP can be deleted in finally even
                // though the Bitmap is returned.
                try { return Image.FromHbitmap(hbm); }
                finally { DeleteObject(hbm); }
            }
            finally { Marshal.ReleaseComObject(factory); }
        }

        public void Dispose() { }
    }
}
