/*
 * Fits or centres a WPF window inside a monitor's working area. Both public methods convert that
 * area from device pixels to device-independent units through WorkingArea before comparing it with
 * the window's position and size, then log at debug level when a log was given.
 */
using System.Windows;
using System.Windows.Media;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Utilities;
using Forms = System.Windows.Forms;

namespace BrireTo.SelmeVex.G4.Utilities
{
    /// <summary>
    /// Keeps the main window on one monitor: shrinks it to fit the monitor's working area, and
    /// centres it on the monitor the mouse cursor is on.
    /// </summary>
    public class WindowPlacementHelper
    {
        private readonly ILogFile? _log;

        public WindowPlacementHelper(ILogFile? log) => _log = log;

        /// <summary>The working area (device-independent units) of the monitor holding the window's centre.</summary>
        private static Rect WorkingArea(Window window, Forms.Screen screen)
        {
            var area = screen.WorkingArea;
            // When the window has no presentation source yet, the identity matrix treats pixels as
            // units.
            var toDip = PresentationSource.FromVisual(window)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
            var topLeft = toDip.Transform(new Point(area.Left, area.Top));
            var bottomRight = toDip.Transform(new Point(area.Right, area.Bottom));
            return new Rect(topLeft, bottomRight);
        }

        public void FitWindowToMonitor(Window window)
        {
            // The monitor is the one containing the window's centre, truncated to whole numbers.
            var center = new System.Drawing.Point((int)(window.Left + window.ActualWidth / 2), (int)(window.Top + window.ActualHeight / 2));
            var area = WorkingArea(window, Forms.Screen.FromPoint(center));
            if (window.Width > area.Width) window.Width = area.Width;
            if (window.Height > area.Height) window.Height = area.Height;
            // A window sticking out on either side is pushed flush with the right edge, but never
            // past the left edge. Example: for an area from 0 to 1920, a width of 1000 at Left
            // 1500 gives Left 920.
            if (window.Left < area.Left || window.Left + window.Width > area.Right)
                window.Left = Math.Max(area.Left, area.Right - window.Width);
            if (window.Top < area.Top || window.Top + window.Height > area.Bottom)
                window.Top = Math.Max(area.Top, area.Bottom - window.Height);
            _log?.Write(LogLevel.Debug, () => $"Window fitted to monitor area {area}");
        }

        public void CenterWindowOnCursorMonitor(Window window)
        {
            var area = WorkingArea(window, Forms.Screen.FromPoint(Forms.Cursor.Position));
            // An unset (NaN) Width or Height falls back to the rendered size, capped at the area,
            // so an oversized window is placed at the area's left or top edge.
            double width = Math.Min(double.IsNaN(window.Width) ? window.ActualWidth : window.Width, area.Width);
            double height = Math.Min(double.IsNaN(window.Height) ? window.ActualHeight : window.Height, area.Height);
            window.Left = area.Left + (area.Width - width) / 2;
            window.Top = area.Top + (area.Height - height) / 2;
            _log?.Write(LogLevel.Debug, () => $"Window centred on cursor monitor area {area}");
        }
    }
}
