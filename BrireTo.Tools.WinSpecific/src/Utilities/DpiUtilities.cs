/*
 * Reads the screen's horizontal DPI through GDI, anew on each access, and derives the scale
 * against 96 dpi; at 144 dpi, PixelsPerDip is 144 / 96 = 1.5.
 */
using System;
using System.Runtime.InteropServices;

namespace BrireTo.Tools.WinSpecific.Utilities
{
    /// <summary>
    /// The screen's horizontal DPI, and device pixels per 96-dpi unit (what FormattedText takes as pixelsPerDip).
    /// </summary>
    public static class DpiUtilities
    {
        private const int LOGPIXELSX = 88;

        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [DllImport("gdi32.dll")]
        private static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

        public static int DpiX
        {
            get
            {
                // A null window gives the whole screen's device context, and the finally block
                // returns it even when GetDeviceCaps throws.
                IntPtr hdc = GetDC(IntPtr.Zero);
                try
                {
                    return GetDeviceCaps(hdc, LOGPIXELSX);
                }
                finally
                {
                    ReleaseDC(IntPtr.Zero, hdc);
                }
            }
        }

        public static float PixelsPerDip => DpiX / 96f;
    }
}
