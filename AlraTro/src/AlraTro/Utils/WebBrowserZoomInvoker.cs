using System.Drawing;

namespace Util.WPF
{
    public static class WebBrowserZoomInvoker
    {
        /// <summary>
        /// The system scale of device pixels to device-independent units (1.0 at 96 DPI, 1.5 at 144 DPI).
        /// </summary>
        public static PointF GetCurrentDIPScale()
        {
            using (Graphics g = Graphics.FromHwnd(System.IntPtr.Zero))
            {
                return new PointF(g.DpiX / 96f, g.DpiY / 96f);
            }
        }
    }
}
