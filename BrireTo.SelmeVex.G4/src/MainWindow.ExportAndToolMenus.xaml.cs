/*
 * Carries out the main window's export and tool menu commands. To export JSON, the handler takes
 * the record from the selected tab, asks for a target file, passes it to SerializeILDRecordToXml,
 * and then offers to show the file in Explorer. That method picks record-type-specific converters
 * and writes either XML or JSON. CSV export first makes sure a sibling .xlsx exists, creating it
 * if needed, and then asks the view model to write the CSV. The remaining handlers open meter,
 * calibration, options and import dialogs, pass device-panel selections on to the view model and
 * messenger, and start background spreadsheet saves.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.Helpers;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.G4.ViewModels;
using BrireTo.SelmeVex.G4.Views.Dialogs;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LorvaDex.Utilities.AudCal;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.LDDialogServiceStd.Interface;
using BrireTo.SDK.ObviRa.Models;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LDViewModelsStd.ViewModels.Dialogs;
using BrireTo.Tools.WinSpecific.Utilities;
using RalmeVia;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls.Ribbon;
using BrireTo.SDK.LDViewModelsStd.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Syncfusion.Windows.Shared;
using MessageBox = System.Windows.MessageBox;
using LDResources = BrireTo.SDK.MimeMex.Properties.Resources;

namespace BrireTo.SelmeVex.G4
{
    [SupportedOSPlatform("windows10.0.19041")]
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Static, so every MainWindow instance shares it, and the private setter means only
        /// MainWindow code can assign it.
        /// </summary>
        public static MainWindow? StaticMainWindow { get; private set; } = null;
        public static bool MainWindowSizeChanged = false;
        public static SlmStatusCollection? MasterStatusObjectList = new SlmStatusCollection();
        public static bool tabMoveSuspendUnload = false;
        /// <summary>
        /// Static lock object shared by all MainWindow instances, paired with the static id counter
        /// and id set below.
        /// </summary>
        private static readonly object s_thisLock = new object();
        private static int s_nextProcGearId = 0;
        private static HashSet<int> s_procGearIds = new HashSet<int>();

        /// <summary>
        /// Gets the file extension of the passed in filename, or string.empty
        /// if the filename is not valid.
        /// </summary>
        private string GetExtension(string fileName)
        {
            // Stays empty when Path.GetExtension throws; in that case the exception is logged
            // rather than passed to the caller.
            string ret = string.Empty;
            try
            {
                ret = Path.GetExtension(fileName);
            }
            catch (Exception oe)
            {
                var exMsg = oe.ToFullExceptionString();
                _logCommandLine.Write(LogLevel.Error, $"ERROR: Invalid input path: {fileName}.{Environment.NewLine}Exception: {exMsg}");
            }

            return ret;
        }

        /// <summary>
        /// returns true if OK else false
        /// </summary>
        private bool SerializeILDRecordToXml(string fileName, ILDRecord rec, bool exportAudio = true, bool? asXml = null)
        {
            // Stays false unless the XML or JSON branch finishes writing; every exception is
            // caught below, so callers learn of failure only through this value.
            bool ret = false;
            try
            {
                // Opening the writer creates or truncates the target before any serialization, so
                // a failed export can leave a partial or empty file.
                using (var sw = new StreamWriter(fileName))
                {
                    // Stays empty for record types other than SlmRecord and SpartanRecord, which
                    // are then serialized with default Json.NET handling.
                    List<JsonConverter> converters = new();
                    // Build array of audio descriptions and visual obs data for this session
                    if (rec is SlmRecord slmRec)
                    {
                        // Determine how many records there are for measurements, events, and visual obs data
                        (string? AudioRecCause, string? Timestamp, int Index)[] AudioRecordDescriptionArray =
                                            new (string, string, int)[slmRec.SessionLog.RunRecords.Count];

                        (string Timestamp, int Index)[] VisualObsDescriptionArray =
                                            new (string, int)[slmRec.SessionLog.VoiceData.Count];

                        // Map the description records
                        foreach (RunRecord rr in slmRec.SessionLog.RunRecords)
                        {
                            // RecordDate counts seconds from SlmConstants.Epoch. Only the time of
                            // day is kept, with dots as separators, e.g. "14.05.09".
                            string xmlTime = SlmConstants.Epoch.AddSeconds(rr.RecordDate).ToString("HH.mm.ss");
                            // Only audio and voice run records feed the description arrays; other
                            // action types are skipped.
                            if (rr.Type == ActionCause.ActionAudio)
                            {
                                // Measurement and event causes get a text label; any other audio
                                // cause leaves the label null.
                                if (rr.Cause == ActionCause.CauseSRMeasurement)
                                {
                                    AudioRecordDescriptionArray[rr.AudioDataIndex].AudioRecCause = "measurement";
                                }
                                else if (rr.Cause == ActionCause.CauseSREvent)
                                {
                                    AudioRecordDescriptionArray[rr.AudioDataIndex].AudioRecCause = "event";
                                }

                                // Timestamp and Index are set only when the audio index falls
                                // inside the array, which is sized by RunRecords.Count. Index is
                                // 1-based, so AudioDataIndex 0 is exported as Index 1.
                                if (AudioRecordDescriptionArray.Count() > rr.AudioDataIndex)
                                {
                                    AudioRecordDescriptionArray[rr.AudioDataIndex].Timestamp = xmlTime;
                                    AudioRecordDescriptionArray[rr.AudioDataIndex].Index = rr.AudioDataIndex + 1;
                                }
                            }
                            else if (rr.Type == ActionCause.ActionVoice)
                            {
                                // Same bounds check and 1-based numbering for voice records,
                                // against an array sized by VoiceData.Count.
                                if (VisualObsDescriptionArray.Count() > rr.VoiceDataIndex)
                                {
                                    VisualObsDescriptionArray[rr.VoiceDataIndex].Timestamp = xmlTime;
                                    VisualObsDescriptionArray[rr.VoiceDataIndex].Index = rr.VoiceDataIndex + 1;
                                }
                            }
                        }

                        // The data-store provider comes from the IoC container; the converter
                        // needs it together with the target file name and the exportAudio flag.
                        IDataStoreProvider dp = Ioc.Default.GetService<IDataStoreProvider>()!;
                        converters.Add(new SoundRecordConverter(dp, fileName, exportAudio, AudioRecordDescriptionArray, VisualObsDescriptionArray));
                    }
                    else if (rec is SpartanRecord spartanRec)
                    {
                        // Get the audio records
                        string[] timestampsXml = SpartanSoundRecordConverter.CreateAudioRecordTimeStampsArray(spartanRec);
                        // Spartan records use their own converter, which takes a flat timestamp
                        // array instead of the audio/visual description tuples.
                        IDataStoreProvider dp = Ioc.Default.GetService<IDataStoreProvider>()!;
                        converters.Add(new SpartanSoundRecordConverter(dp, fileName, exportAudio, timestampsXml));
                    }

                    // A caller that names the format (asXml) decides it. Otherwise the comparison is
                    // case-sensitive, so a name ending in ".XML" is written as JSON. Every other
                    // extension, including ".json", also takes the JSON branch.
                    if (asXml ?? Path.GetExtension(fileName) == ".xml")
                    {
                        // Json.NET's XML conversion needs exactly one root property. Wrapping the
                        // record under "root" meets that, and the '?xml' property with '@'
                        // attributes becomes the XML declaration (version 1.0, standalone no).
                        var iamxml = "{'?xml': {'@version': '1.0','@standalone': 'no'},'root': " + JsonConvert.SerializeObject(rec, converters.ToArray()) + "}";
                        var xmlFile = JsonConvert.DeserializeXmlNode(iamxml);

                        // InnerXml of the whole document keeps the declaration as well as the root
                        // element.
                        var final = xmlFile!.InnerXml;

                        sw.Write(final); //writes it to the file
                        _logCommandLine.Write(LogLevel.Error, $"Finished writing {fileName} as an XML file");
                        ret = true;
                    }
                    else
                    {
                        // Disposing the JsonTextWriter flushes the JSON and, by Json.NET's
                        // default, closes the StreamWriter beneath it.
                        using (JsonWriter writer = new JsonTextWriter(sw))
                        {
                            // A fresh serializer with default settings is used, so the
                            // record-specific converters added here are the only customization.
                            JsonSerializer serializer = new JsonSerializer();
                            foreach (var conv in converters)
                            {
                                serializer.Converters.Add(conv);
                            }
                            serializer.Serialize(writer, rec);
                            ret = true;
                        }
                    }
                }
            }
            catch (OutOfMemoryException oome)
            {
                // The advice depends on process bitness: a 64-bit process points at file size, and
                // a 32-bit one suggests a 64-bit PC.
                var exMsg = oome.ToFullExceptionString();
                var msg = $"An 'Out of Memory' error occurred while processing file '{fileName}'. Please reboot your PC to free up memory and try again. ";
                msg += Environment.Is64BitProcess ? "The file may be too large to export to an XML or JSON file." : "You may need a 64-bit PC to process this file.";
                _logCommandLine.Write(LogLevel.Warning, $"{msg}{Environment.NewLine}Exception: {exMsg}");
            }
            catch (Exception ex)
            {
                var exMsg = ex.ToFullExceptionString();
                _logCommandLine.Write(LogLevel.Warning, $"An error occurred while processing file '{fileName}'{Environment.NewLine}Exception: {exMsg}");
            }

            return ret;
        }

        // Import Audit database
        private void MenuImportAuditDatabase_Click(object sender, RoutedEventArgs e)
        {
            ImportAuditDatabase();
        }

        public static void ImportAuditDatabase()
        {
            // Static, so it can run without a window instance; the dialog's result is read but
            // nothing acts on it.
            var updateUserSettingsVm = new ImportAuditDbDlg();
            var res = updateUserSettingsVm.ShowDialogSafe().Value;
        }

        // View Audiometer calibration overdue
        private async void MenuViewAudCalDue_Click(object sender, RoutedEventArgs e)
        {
            // Needed because this is an async void handler. An exception escaping it would reach
            // the dispatcher instead of being logged here.
            try
            {
                await HandleViewAudCalDueReport();
            }
            catch (Exception oe)
            {
                var exMsg = oe.ToFullExceptionString();
                _logCommandLine.Write(LogLevel.Warning, $"Exception: {exMsg}");
            }
        }

        private async Task HandleViewAudCalDueReport()
        {
            //Create Muilti-meter model
            IMeterModel meterModel = await NewMeterModel.CreateLocalHostMeterModel(_logProvider, MainWindowViewModel.SetupManager.Port);

            AudCalDataBaseSync audCalSyncService = Ioc.Default.GetService<AudCalDataBaseSync>()!;
            AudCalDatabaseComm dbComm = new AudCalDatabaseComm(meterModel, App.Options);
            CalDueReport report = await audCalSyncService.GenerateCalDueReport(dbComm, true);
            // The due-report dialog appears only when at least one customer is listed; otherwise a
            // short "none due" message is shown.
            if (report.Customers.Count > 0)
            {
                var view = new AudCalDueNotificationDlg
                {
                    DataContext = report,
                    Owner = Application.Current.MainWindow,
                };
                var viewResult = view.ShowDialogSafe();
            }
            else
            {
                MsgBox.Show(LDResources.GIDS_No_Audiometers_Due);
            }
        }

        private void MenuExportToJSON_Click(object sender, RoutedEventArgs e)
        {
            // The dialog's default folder and name come from the record path first, then the view
            // model's FileName, then an empty string.
            BaseViewModel? activeViewModel = null; // Note: activeViewModel only used to set the default filename

            if (MainWindowTabs.SelectedItem is not null)
            {
                activeViewModel = MainWindowTabs.SelectedItem as BaseViewModel;

                if (activeViewModel is not null)
                {
                    // SlmRec is tried first, then SpartanRec, then HvmRec; the first non-null one
                    // is exported.
                    ILDRecord? commonRec = activeViewModel.SlmRec ?? ((ILDRecord?)activeViewModel.SpartanRec ?? activeViewModel.HvmRec);
                    string tabFilename = commonRec?.FilePath ?? activeViewModel.FileName ?? string.Empty;

                    SaveFileDialog exportJSON = new SaveFileDialog();
                    exportJSON.Filter = "JSON File|*.json";
                    exportJSON.AddExtension = true;
                    exportJSON.OverwritePrompt = true;

                    exportJSON.InitialDirectory = Path.GetDirectoryName(tabFilename);
                    // For a record at "run7.dat" the proposed name is "run7.json", placed in that
                    // record's folder.
                    exportJSON.FileName = Path.GetFileNameWithoutExtension(tabFilename) + ".json";

                    var res = exportJSON.ShowDialogSafe();
                    if (res == true)
                    {
                        // exportAudio is true and asXml is left null, so the format follows the
                        // chosen name. A typed name ending in lowercase ".xml" keeps that
                        // extension and is written as XML.
                        var success = SerializeILDRecordToXml(exportJSON.FileName, commonRec!, true);
                        var strMessage = (success == true ? String.Format(LDResources.GIDS_SuccessExport, "json") + Environment.NewLine + exportJSON.FileName : LDResources.GIDS_FAILED_TO_SAVE);
                        List<ButtonDescription> buttons = new()
                        {
                            new ButtonDescription { Text = LDResources.GIDS_OKAY, IsDefault = true, Result = LDMessageBoxResult.OK },
                            new ButtonDescription { Text = LDResources.GIDS_OpenExportFolder, Result = LDMessageBoxResult.Yes },
                        };
                        var ret = MsgBox.ShowCustom(strMessage, string.Empty, buttons);
                        // Yes comes from the "open export folder" button; Explorer's /select
                        // argument opens the folder with the exported file highlighted.
                        if (LDMessageBoxResult.Yes == (LDMessageBoxResult)ret)
                        {
                            Process.Start(new ProcessStartInfo
                            {
                                FileName = "explorer.exe",
                                Arguments = $"/select,\"{exportJSON.FileName}\"",
                                UseShellExecute = true,
                            });
                        }
                    }
                }
            }
        }

        private void ExportToCSV_Click(object sender, RoutedEventArgs e)
        {
            if (MainWindowTabs.SelectedItem is null)
                return;

            XlsxFileViewModel? spreadsheet = null;
            // The CSV-records flag is set before any early return, so it stays set even when no
            // record is found.
            _cmdLine.ExportCsvRecords = true;
            ILDRecord? fileRecord = null;

            // Records come only from spreadsheet tabs or FFT tabs (via SlmRec); any other tab type
            // returns at the null check.
            spreadsheet = MainWindowTabs.SelectedItem as XlsxFileViewModel;
            if (spreadsheet is not null)
                fileRecord = spreadsheet.FileRecord;
            else if (MainWindowTabs.SelectedItem is FftFileViewModel fftFileVM)
                fileRecord = fftFileVM.SlmRec;

            if (fileRecord is null) return;

            // Check if the spreadsheet exists. If not, make it
            string targFileNoExt = Path.Combine(Path.GetDirectoryName(fileRecord.FilePath)!, Path.GetFileNameWithoutExtension(fileRecord.FilePath));
            if (File.Exists(targFileNoExt + ".xlsx") == false)
            {
                // For an FFT tab, spreadsheet is null here; the CSV step below needs the .xlsx on
                // disk.
                ExportSpreadsheet(spreadsheet, false, true);
            }

            // The check is repeated so a failed spreadsheet export falls through to the "xlsx not
            // written" message instead of attempting the CSV.
            if (File.Exists(targFileNoExt + ".xlsx"))
            {
                var success = MainWindowViewModel.ExportToCSV(targFileNoExt + ".csv", true, false);
                string strMessage = "";
                if (success)
                    strMessage = String.Format(LDResources.GIDS_SuccessExport, "csv") + "\r\n" + targFileNoExt;
                else
                    strMessage = LDResources.GIDS_FAILED_TO_SAVE;
                List<ButtonDescription> buttons = new()
                {
                    new ButtonDescription { Text = LDResources.GIDS_OKAY, IsDefault = true, Result = LDMessageBoxResult.OK },
                    new ButtonDescription { Text = LDResources.GIDS_OpenExportFolder, Result = LDMessageBoxResult.Yes },
                };
                var result = MsgBox.ShowCustom(strMessage, string.Empty, buttons);
                if (LDMessageBoxResult.Yes == (LDMessageBoxResult)result)
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "explorer.exe",
                        Arguments = $"/select,\"{targFileNoExt + "_CSV"}\"",
                        UseShellExecute = true,
                    });
                }
            }
            else
            {
                MsgBox.Show(LDResources.GIDS_failedToWriteXlsxFileSoCsvNotCreated);
            }
        }

        /// <summary>
        /// Opens up the import Options dialog box with the Multi-Meter Upload Options already filtered.
        /// </summary>
        private void MenuMultiMeterOptionsUploader(object sender, RoutedEventArgs e)
        {
            // The device panel view model is cast to the SDK container interface that the uploader
            // dialog expects, and this window becomes the owner.
            MultiMeterOptionsUploader.ShowDialog((BrireTo.SDK.LDViewModelsStd.Interface.IDeviceContainer)MainWindowVM.DevicePanelVM, this);
        }

        /// <summary>
        /// The Meter menu: opens the dialog its item's Tag names, the meter ones for the meter in the
        /// selected tab (nothing opens while the selected tab is not a meter).
        /// </summary>
        private void MeterDialog_Click(object sender, RoutedEventArgs e)
        {
            var mvm = MainWindowTabs.SelectedItem as MeterViewModel;
            // The when guards make meter-only tags fall through to null on a non-meter tab. For
            // example, "SyncClocks" with a project tab selected opens nothing. OpenNewMeter,
            // DownloadInfo, AddNewProject, ImportHostNames and ExplorerTree need no meter.
            Window? dlg = (e.OriginalSource as System.Windows.Controls.MenuItem)?.Tag switch
            {
                "OpenNewMeter" => new OpenNewMeterDialog(),
                "Upgrade" when mvm != null => new UpgradeDialog(mvm),
                "SyncClocks" when mvm != null => new SyncClocksDlg(mvm),
                "LockMeter" when mvm != null => new LockMeterDlg(mvm),
                "CalCertReminders" when mvm != null => new CalCertRemindersDlg(mvm),
                "Hvm100Recovery" when mvm != null => new HVM100RecoveryDlg(mvm),
                "DownloadInfo" => new DownloadInfoDialog(string.Empty),
                "EditCombinedName" when mvm != null => new EditCombinedMeterName(mvm.ModelNumber, mvm.SerialNumber),
                "AddNewProject" => new AddNewProjectDlg(),
                "ImportHostNames" => new ImportHostNames(),
                "ExplorerTree" => new ExplorerTreeDlg(),
                _ => null
            };
            if (dlg != null)
            {
                // Owner is set so the dialog is modal over and centered on this window.
                dlg.Owner = this;
                dlg.ShowDialogSafe();
            }
        }

        /// <summary>
        /// A project or meter picked in the device panel becomes its selected device; a meter is shown
        /// in its tab.
        /// </summary>
        private void DevicePanel_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // A selection that is not an ITabViewModel sets SelectedDevice to null, which clears
            // the previous selection.
            MainWindowVM.DevicePanelVM.SelectedDevice = e.NewValue as BrireTo.SDK.LDViewModelsStd.Interface.ITabViewModel;
            // Only meters are announced. The message goes through the weak-reference messenger, so
            // any registered recipient can show the meter's tab.
            if (e.NewValue is BrireTo.SDK.LDViewModelsStd.Interface.IMeterViewModel)
                WeakReferenceMessenger.Default.Send(new MessagePayload("ShowMeterInOrgG4", e.NewValue));
        }

        private void CommandBinding_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Starts the open dialog in the last-used folder with the standard filter;
            // ExportFileType.Unknown leaves the type to be worked out from the chosen file.
            OpenFile(lastFilesPath!, LDResources.GIDS_STANDARD_FILE_FILTER, ExportFileType.Unknown);
        }

        private void ShowCommandLineParamsError()
        {
            IPathProvider pathProvider = Ioc.Default.GetService<IPathProvider>()!;
            string newLine = Environment.NewLine;
            // The message ends with the full path of CommandLineLog.txt from the path provider, so
            // the user can find the details.
            MsgBox.Show($"{LDResources.GIDS_commandLineParmsIncorrect}{newLine}{newLine}{LDResources.GIDS_seeLogFileForDetails}{newLine}{newLine}{pathProvider.Logs("CommandLineLog.txt")}",
                LDResources.GIDS_commandLineParmError, MessageBoxButton.OK, MessageBoxImage.Warning);
            // The flag is set before Close() so it is already in effect while the window shuts
            // down.
            _closeSilently = true;
            Close();
        }

        private void RecentFileList_MenuClick(object sender, RecentFileList.MenuClickEventArgs e)
        {
            // OpenFile is not awaited; SafeFireAndForget lets the menu handler return at once
            // while the file loads.
            OpenFile(e.Filepath).SafeFireAndForget(false, null);
        }

        private void ShowOptions()
        {
            OpenOptionsDlg();
        }

        private void ShowMarineMammalsDialog(MarineMammalsDialogViewModel vm)
        {
            // The view model is given from outside, and the dialog is modal with this window as
            // owner.
            var view = new MarineMammalsDialog
            {
                ViewModel = vm,
                Owner = this,
            };
            view.ShowDialogSafe();
        }

        private void SpreadsheetThreadCreator(BaseViewModel spreadsheet, string destFilename, bool forceWrite = false, bool archive = false)
        {
            // The save runs on a thread-pool thread and the returned task is discarded, so the
            // caller returns before the file is written.
            _ = Task.Run(() =>
            {
                spreadsheet.DrasaVex.SaveSpreadsheetToFile(spreadsheet.TmpFolderFileName, destFilename, forceWrite);
                // Cursor is a UI property, so it is reset to the arrow through the Dispatcher once
                // the save finishes.
                Dispatcher.Invoke(() => Cursor = Cursors.Arrow);
            });
        }
    }
}
