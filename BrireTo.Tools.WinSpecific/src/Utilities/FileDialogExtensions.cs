/*
 * Tracks whether any dialog shown through these helpers is still open, so other code can check
 * FileDialogOpen. Each ShowDialogSafe overload raises a shared counter before calling ShowDialog
 * and lowers it in a finally block, so the count drops back even when ShowDialog throws. A counter
 * rather than a flag keeps the state true for nested or overlapping dialogs until the last one
 * closes.
 */
using Microsoft.Win32;
using System.Windows;

namespace BrireTo.Tools.WinSpecific.Utilities
{
    public static class FileDialogExtensions
    {
        private static object _lock = new object();
        /// <summary>
        /// Number of dialogs currently shown by the helpers below; setting FileDialogOpen to true
        /// adds one and setting it to false subtracts one.
        /// </summary>
        private static int _count = 0;
        public static bool FileDialogOpen
        {
            get
            {
                return _count > 0;
            }
            set
            {
                // The lock keeps increments and decrements made on different threads from losing
                // updates to the shared count.
                lock (_lock)
                {
                    if (value)
                        _count++;
                    else
                        _count--;
                }
            }
        }
        public static bool? ShowDialogSafe(this Window dialog)
        {
            try
            {
                FileDialogOpen = true;
                return dialog.ShowDialog();
            }
            finally
            {
                FileDialogOpen = false;
            }
        }
        public static bool? ShowDialogSafe(this FileDialog dialog)
        {
            try
            {
                FileDialogOpen = true;
                return dialog.ShowDialog();
            }
            finally
            {
                FileDialogOpen = false;
            }
        }
        public static bool? ShowDialogSafe(this FileDialog dialog, Window window)
        {
            try
            {
                FileDialogOpen = true;
                return dialog.ShowDialog(window);
            }
            finally
            {
                FileDialogOpen = false;
            }
        }
        public static bool? ShowDialogSafe(this CommonItemDialog dialog)
        {
            try
            {
                FileDialogOpen = true;
                return dialog.ShowDialog();
            }
            finally
            {
                FileDialogOpen = false;
            }
        }
        public static bool? ShowDialogSafe(this CommonItemDialog dialog, Window window)
        {
            try
            {
                FileDialogOpen = true;
                return dialog.ShowDialog(window);
            }
            finally
            {
                FileDialogOpen = false;
            }
        }
    }
}
