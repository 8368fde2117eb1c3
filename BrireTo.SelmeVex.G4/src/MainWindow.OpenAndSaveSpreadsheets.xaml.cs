/*
 * Opens data files into tabs, saves changed data records, and exports tab contents to xlsx
 * spreadsheets for the main window. OpenFile first looks in MainWindowVM.MeterCollection for a tab
 * already showing the path. If none is found, .xlsx files get an XlsxFileViewModel added directly,
 * and the other listed extensions are passed to a new MeterViewModel for translation. Closing and
 * manual saves go through SaveDataFile, which commits pending grid edits, merges the modified and
 * read-only flags of the record, prompts the user, and then writes the record or calls
 * ExportSpreadsheet. ExportSpreadsheet takes its default target path from GenerateXlsxPathFileName
 * and updates lastXlsxFilePath when the user confirms the save dialog.
 */
using Microsoft.Win32;
using Syncfusion.Windows.Tools.Controls;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.Models;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.G4.ViewModels;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Models;
using BrireTo.SDK.PrileNix;
using BrireTo.SDK.ObviRa.Models;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.LDDialogServiceStd.Interface;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.SyleTo.Interface;
using BrireTo.SDK.LDViewModelsStd;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.ViewModels;
using BrireTo.Tools.WinSpecific.Utilities;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Collections.Concurrent;
using CommunityToolkit.Mvvm.DependencyInjection;
using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.Helpers;
using System.Windows.Controls;
using System.Windows.Input;

namespace BrireTo.SelmeVex.G4
{
    /// <summary>
    /// Main window for the G4 aplication
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Creates a view model instance for a given file name.
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public XlsxFileViewModel CreateViewModel(string filename)
        {
            // Stays null if construction throws, so callers receive null after the error box has
            // been shown.
            XlsxFileViewModel ret = null;

            try
            {
                // The file name is passed as both of the first two arguments and paired with a
                // fresh, empty XlsxFileModel.
                ret = new XlsxFileViewModel(filename, filename, 0, new XlsxFileModel());
                var toolTipText = filename;
                // If Path.GetFileName throws on a malformed path, the tooltip keeps the full path
                // instead of dropping the tab.
                try
                {
                    toolTipText = Path.GetFileName(filename);
                }
                catch { }
                ret.ToolTipText = toolTipText;

            }
            catch (Exception ex)
            {
                // Shows the formatted component error resource followed by the exception text; the
                // exception is not rethrown.
                MsgBox.Show(string.Format(BrireTo.SDK.MimeMex.Properties.Resources.GIDS_ERROR_SOFTWARE_COMPONENT, 8711) + ex.Message);
            }

            return ret;
        }
        /// <summary>
        /// Any exception here is logged and removes the path from the recent-file list, so a file
        /// that fails to open is not offered again.
        /// </summary>
        public async Task OpenFile(string filename)
        {
            try
            {
                // See if we already have this file open
                XlsxFileViewModel fileVM = MainWindowVM.MeterCollection.Select((m) => { return m as XlsxFileViewModel; }).FirstOrDefault(f => f?.FileRecord?.FilePath == filename);
                if (fileVM != null)
                {
                    // A second open of the same path only brings its existing tab forward and
                    // never adds a duplicate tab.
                    SelectTheTab(fileVM);
                    return;
                }
                MeterViewModel meter = new MeterViewModel(Ioc.Default.GetService<ICommonUtilities>());
                // The extension is lower-cased, so ".XLSX" and ".xlsx" take the same branch; any
                // extension not listed falls through with no action.
                switch (Path.GetExtension(filename).ToLower())
                {
                    case ".ldbin":
                        lastFilesPath = Path.GetDirectoryName(filename);
                        // Each translated format remembers its folder in lastFilesPath and hands
                        // the file to the meter view model with the same fixed flags.
                        meter.OnTranslateAndProcessFile(filename, false, false, true);
                        break;
                    case ".slmdl":
                        lastFilesPath = Path.GetDirectoryName(filename);
                        meter.OnTranslateAndProcessFile(filename, false, false, true);
                        break;
                    case ".xlsx":
                        {
                            // The processing indicator is shown before the tab is built and hidden
                            // by its returned id once the tab is added.
                            int procID = await ShowProcGears();
                            lastFilesPath = Path.GetDirectoryName(filename);
                            XlsxFileViewModel xlsxVM = CreateViewModel(filename);
                            // Adding to MeterCollection is what creates the new tab; the path is
                            // then pushed onto the recent-file list.
                            MainWindowVM.MeterCollection.Add(xlsxVM);
                            RecentFileList.InsertFile(filename);
                            HideProcGears(procID);
                        }
                        break;
                    case ".hvm2":
                        lastFilesPath = Path.GetDirectoryName(filename);
                        meter.OnTranslateAndProcessFile(filename, false, false, true);
                        break;
                    case ".hvm1":
                        lastFilesPath = Path.GetDirectoryName(filename);
                        meter.OnTranslateAndProcessFile(filename, false, false, true);
                        break;
                    case ".ld7":
                        lastFilesPath = Path.GetDirectoryName(filename);
                        meter.OnTranslateAndProcessFile(filename, false, false, true);
                        break;
                }
            }
            catch (Exception ex)
            {
                RecentFileList.RemoveFile(filename);
                _logGeneral.Error(ex);
            }
        }
        /// <summary>
        /// Disables the file menu while a translation process is in taking place.
        /// </summary>
        /// <param name="disable"></param>
        public void DisableFileMenuItems(bool disable)
        {
            MenuOpenFile.IsEnabled = !disable;
        }
        private void DeletePreviousSessionTempFiles()
        {
            // The temp folder is taken from the directory of a temp file name returned by LDCore,
            // and files there that match the G4@ prefix are removed.
            string prgData = Path.GetDirectoryName(LDCore.GetTempFileName(".tmp"));
            string files = "G4@*.*";

            DirectoryInfo di = new DirectoryInfo(prgData);
            var fileList = di.GetFiles(files);
            foreach (var file in fileList)
            {
                try
                {
                    // Files that cannot be deleted, such as ones still locked, are skipped
                    // silently so that cleanup never stops start-up.
                    file.Delete();
                }
                catch { }
            }
        }
        private void ExportToSpreadsheet_Click(object sender, RoutedEventArgs e)
        {
            // Runs only when the selected tab item is a BaseViewModel; a failed export shows
            // nothing here because ExportSpreadsheet has already logged it.
            if (MainWindowTabs.SelectedItem is BaseViewModel spreadsheet)
            {
                var result = ExportSpreadsheet(spreadsheet);
                if (result.Failure == false)
                {
                    // Builds a two-button dialog in which OK is the default and the second button
                    // returns Yes to mean "open the export folder".
                    List<ButtonDescription> _buttons = [new ButtonDescription() { Text = BrireTo.SDK.MimeMex.Properties.Resources.GIDS_OKAY, IsDefault = true, Result = LDMessageBoxResult.OK }, new ButtonDescription() { Text = BrireTo.SDK.MimeMex.Properties.Resources.GIDS_OpenExportFolder, Result = LDMessageBoxResult.Yes }];
                    var dialogResults = MsgBox.ShowCustom(
                        $"{string.Format(BrireTo.SDK.MimeMex.Properties.Resources.GIDS_SuccessExport, "xlsx")}\r\n{result.Filename}", string.Empty, _buttons);
                    if (LDMessageBoxResult.Yes == (LDMessageBoxResult)dialogResults)
                    {
                        // The /select switch makes Explorer open the containing folder with the
                        // exported file highlighted.
                        Process.Start(new ProcessStartInfo() { FileName = "explorer.exe", Arguments = $"/select,\"{result.Filename}\"", UseShellExecute = true });
                    }
                }
            }
        }
        /// <summary>
        /// Starts the saving or spreadsheet export of data during programm shutdown
        /// </summary>
        /// <param name="spreadsheet">Spreadsheet being checked</param>
        /// <returns>True if the user wants to cancel the programm exit</returns>
        private bool SaveSpreadsheetBeforeClosing(BaseViewModel spreadsheet)
        {
            bool cancelClosing = false;

            // Check if the spreadsheet has finished loading. If not, don't save the workbook.
            if (!spreadsheet.Header.Contains(BrireTo.SDK.MimeMex.Properties.Resources.GIDS_BUILDING_SPREADSHEETS))
            {
                cancelClosing = SaveDataFile(spreadsheet, true, FileSaveMode.Closing);
            }

            return cancelClosing;
        }

        /// <summary>
        /// Synchronizes the file saving process
        /// </summary>
        /// <param name="spreadsheet"></param>
        /// <param name="confirmClose"></param>
        /// <param name="saveMode"></param>
        /// <returns></returns>
        private bool SaveDataFile(BaseViewModel spreadsheet, bool confirmClose = true, FileSaveMode saveMode = FileSaveMode.None)
        {
            bool cancelClosing = false;
            bool workbookModified = false;
            if (spreadsheet is XlsxFileViewModel xlsxFile)
            {
                // EndEdit commits any cell edit still in progress, so IsModified below also covers
                // changes the user has not yet confirmed.
                xlsxFile.DrasaVex?.EndEdit(xlsxFile.CSharpVisible);
                workbookModified = xlsxFile.DrasaVex?.IsModified ?? false;
            }
            else if (spreadsheet is FftFileViewModel fft)
            {
                fft.DrasaVex?.EndEdit(true);
                workbookModified = fft.DrasaVex?.IsModified ?? false;
            }

            bool slmMdfd = spreadsheet?.SlmRec?.MetaRec?.IsModified ?? false;
            bool slmReadOnly = spreadsheet?.SlmRec?.MetaRec?.IsReadOnlyFile ?? false;
            bool hvmMdfd = spreadsheet?.HvmRec?.IsModified ?? false;
            bool hvmReadOnly = spreadsheet?.HvmRec?.IsReadOnlyFile ?? false;
            bool spartanMdfd = spreadsheet?.SpartanRec?.MetaRec?.IsModified ?? false;
            bool spartanReadOnly = spreadsheet?.SpartanRec?.MetaRec?.IsReadOnlyFile ?? false;
            
            // The workbook counts as changed if the grid or any attached SLM, HVM or Spartan
            // record reports a modification.
            workbookModified = workbookModified || slmMdfd || hvmMdfd || spartanMdfd;
            bool fileReadOnly = hvmReadOnly || slmReadOnly || spartanReadOnly;
            // Example: a manual save of an unmodified read-only SLM file still enters this block,
            // while an unmodified writable file with mode None does nothing and returns false.
            if (workbookModified || saveMode == FileSaveMode.SaveAs || (saveMode == FileSaveMode.Manual && fileReadOnly))
            {
                bool showSaveMessage = false;
                // When HvmRec's DeviceType equals default(HvmType), the user is asked to export to
                // xlsx instead of saving the raw record, and the raw save below is skipped.
                if (spreadsheet != null && spreadsheet.HvmRec?.DeviceType == default(HvmType))
                {
                    var result = MsgBox.Show(BrireTo.SDK.MimeMex.Properties.Resources.GIDS_wantToExportChanges, BrireTo.SDK.MimeMex.Properties.Resources.GIDS_SAVE_FILE, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                    if (MessageBoxResult.Yes == result) ExportSpreadsheet(spreadsheet);
                    else if (MessageBoxResult.Cancel == result) cancelClosing = true;
                    showSaveMessage = true;
                }

                if (showSaveMessage == false)
                {
                    string nl = Environment.NewLine;
                    // Picks the first non-null record path in SLM, HVM, Spartan order and falls
                    // back to the tab's tooltip text.
                    string filename = spreadsheet?.SlmRec?.FilePath ?? spreadsheet?.HvmRec?.FilePath ?? spreadsheet?.SpartanRec?.FilePath ?? spreadsheet.ToolTipText;
                    MessageBoxResult dlgResult = MessageBoxResult.Yes;
                    if (fileReadOnly || saveMode == FileSaveMode.SaveAs)
                    {
                        // Save As goes straight to the file dialog, while a read-only file first
                        // asks whether to save to a new location.
                        if (fileReadOnly && saveMode != FileSaveMode.SaveAs)
                        {
                            dlgResult = MsgBox.Show($"{Path.GetFileName(filename)} {BrireTo.SDK.MimeMex.Properties.Resources.GIDS_isReadOnlySelectNewLocation}{nl}{nl}{BrireTo.SDK.MimeMex.Properties.Resources.GIDS_saveToNewFile}", BrireTo.SDK.MimeMex.Properties.Resources.GIDS_SAVE_FILE, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                        }
                        if (dlgResult == MessageBoxResult.Yes)
                        {
                            SaveFileDialog dlgSaveRaw = new SaveFileDialog();
                            dlgSaveRaw.AddExtension = true;
                            dlgSaveRaw.DefaultExt = Path.GetExtension(filename);
                            dlgSaveRaw.FileName = Path.GetFileName(filename);
                            dlgSaveRaw.InitialDirectory = Path.GetDirectoryName(filename);
                            dlgSaveRaw.Filter = FileTypes.GetFilter(dlgSaveRaw.DefaultExt);
                            if (dlgSaveRaw.ShowDialogSafe() == true)
                            {
                                // A read-only source is copied byte by byte into a freshly created
                                // file instead of using File.Copy, which also copies the source's
                                // file attributes, including read-only.
                                if (fileReadOnly)
                                {
                                    using (FileStream source = File.OpenRead(filename))
                                    using (FileStream dest = File.Create(dlgSaveRaw.FileName))
                                        source.CopyTo(dest);
                                }
                                else File.Copy(filename, dlgSaveRaw.FileName, true);
                                // The record is repointed to the new file and its read-only flag
                                // is cleared, so the write below goes to the copy.
                                if (spreadsheet?.SlmRec != null)
                                {
                                    spreadsheet.SlmRec.FilePath = dlgSaveRaw.FileName;
                                    spreadsheet.SlmRec.MetaRec.FileName = dlgSaveRaw.FileName;
                                    spreadsheet.SlmRec.MetaRec.IsReadOnlyFile = false;
                                }
                                else if (spreadsheet?.HvmRec != null)
                                {
                                    spreadsheet.HvmRec.FilePath = dlgSaveRaw.FileName;
                                    spreadsheet.HvmRec.IsReadOnlyFile = false;
                                }
                                else if (spreadsheet?.SpartanRec != null)
                                {
                                    spreadsheet.SpartanRec.FilePath = dlgSaveRaw.FileName;
                                    spreadsheet.SpartanRec.MetaRec.FileName = dlgSaveRaw.FileName;
                                    spreadsheet.SpartanRec.MetaRec.IsReadOnlyFile = false;
                                }
                                // Leaving dlgResult at Yes carries this path into the save block
                                // below.
                                fileReadOnly = false;
                            }
                            else dlgResult = MessageBoxResult.Cancel;
                        }
                    }
                    else
                    {
                        string msg = BrireTo.SDK.MimeMex.Properties.Resources.GIDS_wantToSaveChangesTo + $"{nl}    \"{Path.GetFileName(filename)}"
                                         + $"\"{nl}{nl}" + BrireTo.SDK.MimeMex.Properties.Resources.GIDS_inTheFolder + $"{nl}    \"" + Path.GetDirectoryName(filename) + "\"";

                        // With confirmClose false the prompt is skipped and dlgResult stays Yes,
                        // so the data is saved without asking.
                        if (confirmClose)
                        {
                            dlgResult = MsgBox.Show(msg, BrireTo.SDK.MimeMex.Properties.Resources.GIDS_SAVE_FILE, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                        }
                    }

                    if (MessageBoxResult.Yes == dlgResult)
                    {
                        FileManagerModel fmModel = Ioc.Default.GetService<FileManagerModel>();
                        if (spreadsheet?.SlmRec != null)
                        {
                            // The modified flag is cleared before AppendMetaBlocks writes the
                            // metadata; the file manager record is then updated or added.
                            spreadsheet.SlmRec.MetaRec.IsModified = false;
                            spreadsheet.SlmRec.MetaRec.AppendMetaBlocks();
                            fmModel.UpdateOrAddRecord(spreadsheet.SlmRec);
                        }
                        else if (spreadsheet?.HvmRec != null)
                        {
                            string file = spreadsheet.HvmRec.FilePath;
                            string path = Path.GetDirectoryName(file);
                            string name = Path.GetFileName(file);

                            // An HVM record that has no folder or no file name asks for a target
                            // through SelectExportFile before it is saved.
                            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(name))
                            {
                                file = SelectExportFile(path, name, MainWindow.SaveType.Save, MeterType.HVM200);
                            }
                            (spreadsheet as XlsxFileViewModel)?.SaveHvmFile(file);
                            spreadsheet.HvmRec.IsModified = false;
                            fmModel.UpdateOrAddRecord(spreadsheet.HvmRec);
                        }
                        else if (spreadsheet?.SpartanRec != null)
                        {
                            spreadsheet.SpartanRec.MetaRec.IsModified = false;
                            var meta = spreadsheet.SpartanRec.MetaRec;
                            if(meta != null)
                            {
                                // The stored version is set to the running application's version
                                // before the metadata is written back to the file.
                                meta.Version = meta.AppVersion;
                                meta.WriteToFile();
                            }
                            fmModel.UpdateOrAddRecord(spreadsheet.SpartanRec);
                        }

                        // Refreshes the tab header so it reflects the state after the save.
                        if (spreadsheet is XlsxFileViewModel xlsx)
                            xlsx.RefreshTabHeader();
                        // After a save without confirmation, other than Save As, the user is told
                        // the folder and file the changes went to.
                        if (confirmClose == false && saveMode != FileSaveMode.SaveAs)
                        {
                            filename = spreadsheet?.SlmRec?.FilePath ?? spreadsheet?.HvmRec?.FilePath ?? spreadsheet?.SpartanRec?.FilePath ?? spreadsheet.ToolTipText;
                            dlgResult = MsgBox.Show(BrireTo.SDK.MimeMex.Properties.Resources.GIDS_changesWereSavedTo + $"{nl}    \"{Path.GetFileName(filename)}"
                                            + $"\"{nl}{nl}" + BrireTo.SDK.MimeMex.Properties.Resources.GIDS_inTheFolder + $"{nl}    \"" + Path.GetDirectoryName(filename) + "\"", BrireTo.SDK.MimeMex.Properties.Resources.GIDS_SAVE, MessageBoxButton.OK, MessageBoxImage.Information);
                        }

                    }
                    else cancelClosing = MessageBoxResult.Cancel == dlgResult ? true : cancelClosing;

                }

            }
            return cancelClosing;
        }

        /// <summary>
        /// Returns Failure true when spreadsheet is null, when the save dialog is cancelled, or
        /// when the write throws; Filename still holds the generated default path in the first two
        /// of those cases.
        /// </summary>
        private (bool Failure, string Filename) ExportSpreadsheet(BaseViewModel spreadsheet, bool thread = true, bool forceWrite = false)
        {
            bool failure = true;
            string destFilename = string.Empty;
            if (spreadsheet != null)
            {
                if (spreadsheet is XlsxFileViewModel xlsxFile)
                {
                    // Pending edits are committed before writing; unlike SaveDataFile, DrasaVex is
                    // accessed without a null check here.
                    xlsxFile.DrasaVex.EndEdit(xlsxFile.CSharpVisible);
                }
                else if (spreadsheet is FftFileViewModel fft)
                {
                    fft.DrasaVex.EndEdit(true);
                }


                // The record used to name the file is chosen in HVM, Spartan, SLM order; if none
                // exists, the tooltip text is used instead.
                var record = spreadsheet.HvmRec as ILDRecord ?? spreadsheet.SpartanRec ?? spreadsheet.SlmRec as ILDRecord;
                var xlsxPathFileName = GenerateXlsxPathFileName(record, spreadsheet.ToolTipText);
                bool? result = true;

                destFilename = xlsxPathFileName;
                // In the command-line CSV-export mode no dialog is shown and the file is written
                // to the generated path.
                if (!_cmdLine.ExportCsvRecords)
                {
                    SaveFileDialog saveFileDlg = new()
                    {
                        AddExtension = true,
                        Title = BrireTo.SDK.MimeMex.Properties.Resources.GIDS_SAVE_YOUR_DATA_FILE,
                        InitialDirectory = Path.GetDirectoryName(xlsxPathFileName),
                        Filter = "Exported Spreadsheet Data Files|*.xlsx",
                        DefaultExt = ".xlsx",
                        FileName = Path.GetFileName(xlsxPathFileName)
                    };

                    result = saveFileDlg.ShowDialogSafe();
                    if (result == true)
                    {
                        // The chosen folder is kept in lastXlsxFilePath for later exports.
                        lastXlsxFilePath = Path.GetDirectoryName(saveFileDlg.FileName);
                        destFilename = saveFileDlg.FileName;
                    }
                }
                if (result == true)
                {
                    try
                    {
                        // A modified SLM record has its metadata appended before the workbook is
                        // written, and its modified flag is cleared.
                        if (spreadsheet?.SlmRec?.MetaRec?.IsModified == true)
                        {
                            spreadsheet.SlmRec.MetaRec.IsModified = false;
                            spreadsheet.SlmRec.MetaRec.AppendMetaBlocks();
                        }

                        forceWrite = true;
                        // With thread set, the write runs on the UI dispatcher and is waited
                        // for, so an exception thrown in the write is caught here.
                        if (thread)
                            Dispatcher.Invoke(new Action(() =>
                            {
                                spreadsheet.DrasaVex.SaveSpreadsheetToFile(spreadsheet.TmpFolderFileName, destFilename, forceWrite);
                                // The cursor is reset to the arrow after the write, and it is also
                                // reset in the catch block if the write fails.
                                this.Cursor = Cursors.Arrow;
                            }));
                        else
                        {
                            spreadsheet.DrasaVex.SaveSpreadsheetToFile(spreadsheet.TmpFolderFileName, destFilename, forceWrite);
                            this.Cursor = Cursors.Arrow;
                        }
                        // Reached only if the write returned without throwing.
                        failure = false;
                    }
                    catch (Exception ex)
                    {
                        // Write errors are logged, not shown, and the method then reports failure
                        // through the returned tuple.
                        _logGeneral.Error(ex);
                        this.Cursor = Cursors.Arrow;
                    }
                }
            }
            return (failure, destFilename);
        }

        /// <summary>
        /// Generates the path file name for the xlsx file
        /// </summary>
        /// <param name="record">data file record</param>
        /// <param name="toolTipText">Tool tip text from the tab</param>
        /// <returns></returns>
        private string GenerateXlsxPathFileName(ILDRecord record, string toolTipText = "")
        {
            // Default target is the program-data "Xlsx" folder with a trailing backslash, which is
            // returned when no record is available.
            var xlsxFilePath = GetPathProgData.Data("Xlsx") + "\\";

            if (record != null)
            {
                // Example: a record path of C:\data\run1.slmdl gives C:\data\run1.xlsx, which
                // VerifyFileName then receives with the model, serial number, data file name and
                // start time.
                xlsxFilePath = Path.Combine(Path.GetDirectoryName(record.FilePath), Path.GetFileNameWithoutExtension(record.FilePath) + ".xlsx");
                xlsxFilePath = VerifyFileName(xlsxFilePath, string.Empty, record.Model,
                    record.SerialNumber, record.DataFileName, record.StartTimeSeconds);
            }
            else
            {
                try
                {
                    string destination = toolTipText;
                    if (Path.GetDirectoryName(destination) == string.Empty)
                    {
                        destination = Path.Combine(xlsxFilePath, destination);
                    }
                }
                catch { }
            }
            return xlsxFilePath;
        }
    }
}
