using System;
using System.Runtime.InteropServices;
using System.Windows;

namespace BrireTo.SelmeVex.GalviLia.Utilities;

/// <summary>
/// Win32 cursor clipping, used to keep the mouse inside the chart while a band is dragged.
/// </summary>
public static class WinAPI
{
    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    [DllImport("user32.dll")]
    private static extern bool ClipCursor(ref RECT rect);

    [DllImport("user32.dll", EntryPoint = "ClipCursor")]
    private static extern bool ClipCursorNone(IntPtr rect);

    /// <summary>Confines the cursor to the element's area on the screen.</summary>
    public static void ConfineMouse(FrameworkElement element)
    {
        var topLeft = element.PointToScreen(new Point(0, 0));
        var bottomRight = element.PointToScreen(new Point(element.ActualWidth, element.ActualHeight));
        var rect = new RECT { Left = (int)topLeft.X, Top = (int)topLeft.Y, Right = (int)bottomRight.X, Bottom = (int)bottomRight.Y };
        ClipCursor(ref rect);
    }

    /// <summary>Lets the cursor move over the whole screen again.</summary>
    public static void ReleaseMouse() => ClipCursorNone(IntPtr.Zero);
}
