/*
 * Writes spreadsheet cells to an xlsx file and, unless the save is silent, lets the user choose
 * where. A non-silent SaveXlsx moves the work onto the main window's dispatcher. There,
 * SaveXlsxInternal builds a dialog through CreateXlsxSaveDialog, stores the chosen folder in
 * App.Options under the xlsxReportDir key, and passes the chosen path to the base class to write.
 * The stored folder becomes the dialog's starting directory on the next save.
 */
using BrireTo.Tools.WinSpecific.Utilities;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.PrileNix;
using Microsoft.Win32;
using System;
using System.IO;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SDK.MimeMex.Properties;

namespace BrireTo.SelmeVex.G4.Core
{
    /// <summary>
    /// modified version of XlsxBridge that allows 
    /// user to specify where to save xlsx to.
    /// </summary>
    [SupportedOSPlatform("windows10.0.19041")]
    public class SaveXlsxBridge : XlsxBridge
    {
        private readonly IPersistenceManager _options;
        private readonly string _directoryKey = "xlsxReportDir";
        private readonly Window _owner;
        public SaveXlsxBridge(IPersistenceManager options)
        {
            _options = options;
            // Captured once at construction: the dialog is parented to this window, and its
            // dispatcher is used to show the dialog.
            _owner = Application.Current.MainWindow;
        }

        private string SaveXlsxInternal(string[][] cells, string name, TaskCompletionSource<string> tcs, bool silent)
        {
            string result = "";
            try
            {
                var fileDialog = CreateXlsxSaveDialog(name);
                // Only a true result saves; cancelling leaves result as an empty string, which is
                // what the caller's task receives.
                if (fileDialog.ShowDialogSafe(_owner) == true)
                {
                    // The folder is stored before the write, so it is remembered even if the base
                    // save then throws.
                    App.Options.Set("Options", _directoryKey, Path.GetDirectoryName(fileDialog.FileName));
                    base.SaveXlsx(cells, fileDialog.FileName, silent);
                    result = fileDialog.FileName;
                }
            }
            catch (Exception ex)
            {
                // Failures are shown to the user and swallowed, so the caller gets an empty string
                // rather than a faulted task.
                MsgBox.Show(Resources.GIDS_FAILED_TO_SAVE + ":" + ex.Message);
            }
            return result;
        }

        public override Task<string> SaveXlsx(string[][] cells, string name, bool silent)
        {
            if (silent)
            {
                // Silent saves skip the dialog and pass name straight to the base class as the
                // target.
                return base.SaveXlsx(cells, name, silent);
            }

            //must show save as dialog on STA thread.
            //use dispatcher to invoke it on main STA.
            var tcs = new TaskCompletionSource<string>();
            _owner?.Dispatcher.InvokeAsync(() =>
            {
                // The returned task completes only after the dialog has closed and any save has
                // finished on the dispatcher thread.
                tcs.SetResult(SaveXlsxInternal(cells, name, tcs, silent));
            });


            return tcs.Task;
        }

        private SaveFileDialog CreateXlsxSaveDialog(string defaultFileName)
        {
            string directory = App.Options.GetPath("Options", _directoryKey, "");
            // Falls back to the default folder when nothing is stored or the stored folder no
            // longer exists; the fallback is created if missing so the dialog can open there.
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
            {
                directory = App.DefAudCalFilePath;
            }
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            //save file dialog
            var fileDialog = new SaveFileDialog();
            fileDialog.Filter = "Excel Spreadsheet|*.xlsx|CSV|*.csv";
            fileDialog.FileName = defaultFileName;
            fileDialog.DefaultExt = ".xlsx";
            fileDialog.AddExtension = true; //add default extension when saving file.
            fileDialog.OverwritePrompt = true;
            fileDialog.InitialDirectory = directory;

            return fileDialog;

        }
    }
}
