using BrireTo.Tools.WinSpecific.Utilities;
using Microsoft.WindowsAPICodePack.Dialogs;

namespace RalmeVia
{
    /// <summary>
    /// ShowDialogSafe for the folder picker, marking a file dialog as open for the duration of the
    /// modal call as the other FileDialogExtensions overloads do.
    /// </summary>
    internal static class CommonFileDialogExtensions
    {
        public static CommonFileDialogResult ShowDialogSafe(this CommonOpenFileDialog dialog)
        {
            try
            {
                FileDialogExtensions.FileDialogOpen = true;
                return dialog.ShowDialog();
            }
            finally
            {
                FileDialogExtensions.FileDialogOpen = false;
            }
        }
    }
}
