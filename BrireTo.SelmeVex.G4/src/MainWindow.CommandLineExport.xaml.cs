/*
 * Handles main-window menu actions and the command-line export modes. The menu handlers save the
 * selected data file under a new name, start a database sync for the selected meter, or close the
 * data tabs that are returned for closing. The command-line exports all begin with
 * PrepareForExport. It turns the parameter list into a checked list of input files or archive
 * folders plus a destination path, where parameter 0 holds the mode, parameter 1 the input spec
 * and an optional parameter 2 the output. ExportArchiveToXml converts archive folders into LDBIN
 * files one at a time and then feeds each one to ExportLdbinFile, which runs up to eight exports
 * at once. Every step writes to the shared _logCommandLine and reads its folders and patterns from
 * _cmdLine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.Models;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.G4.ViewModels;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LDConnectionStd.Utilities;

using CommunityToolkit.Mvvm.DependencyInjection;

using LogLevel = BrireTo.SDK.LorvaDex.Core.LogLevel;
using MarineMammalsProtection = BrireTo.SDK.LorvaDex.Utilities.MarineMammalsProtection;
using SlmRecord = BrireTo.SDK.LorvaDex.Legacy.SlmRecord;
using SPANRecord4 = BrireTo.SDK.LorvaDex.Legacy.SpartanRecord;
using BrireTo.Modules.LDAudioPlayer;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.TelvoTec.Base;

namespace BrireTo.SelmeVex.G4;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
    #region Methods
    // ReSharper disable once InconsistentNaming
    /// <summary>
    /// Saves the selected data file under a new name.
    /// </summary>
    private void MenuSaveDataFileAs_Click(object sender, RoutedEventArgs e)
    {
        // The tab type picks which view model is saved; any other kind of selected tab makes this
        // click do nothing.
        if (MainWindowTabs.SelectedItem is XlsxFileViewModel xlsxVM)
        {
            SaveDataFile(xlsxVM, false, FileSaveMode.SaveAs);
        }
        else if (MainWindowTabs.SelectedItem is FftFileViewModel fftVM)
        {
            SaveDataFile(fftVM, false,  FileSaveMode.SaveAs);
        }
    }

    private void TriggerSync_Click(object sender, RoutedEventArgs e)
    {
        // The cast uses "as", so an item at SelectedIndex that is not a MeterViewModel reaches
        // SyncDatabases as null. The sync task is not awaited, so the handler returns before the
        // sync finishes.
        MeterViewModel svm = MainWindowVM.MeterCollection[MainWindowVM.SelectedIndex] as MeterViewModel;
        MainWindowVM.SyncDatabases(svm, false, true).SafeFireAndForget();
    }

    private void CloseAllDataFiles_Click(object sender, RoutedEventArgs e)
    {
        // Tabs are gathered on the UI thread before any are removed, so MeterCollection is not
        // changed while it is being enumerated.
        var tabsToClose = new List<BaseViewModel>();
        foreach (var item in MainWindowVM.MeterCollection)
        {
            if (item is BaseViewModel bvm)
            {
                // A tab is queued only when its DrasaVex is set and SaveSpreadsheetBeforeClosing
                // returns false for it. Every other tab stays open.
                if (bvm.DrasaVex != null)
                    if (!SaveSpreadsheetBeforeClosing(bvm))
                        tabsToClose.Add(bvm);
            }
        }

        //- Ensure this is run on the UI thread!
        Task.Run(() =>
        {
            // Task.Run runs this body on a pool thread, where CheckAccess is normally false, so
            // the close is queued to the UI thread through BeginInvoke.
            if (StaticMainWindow.Dispatcher.CheckAccess())
            {
                CloseAllFileTabs(tabsToClose);
            }
            else
            {
                StaticMainWindow.Dispatcher.BeginInvoke(new Action(() => { CloseAllFileTabs(tabsToClose); }));
            }
        }).SafeFireAndForget();

    }

    private void CloseAllFileTabs(List<BaseViewModel> tabsToClose)
    {
        for (int i = 0; i < tabsToClose.Count; ++i)
        {
            // Each tab is removed from MeterCollection before it is disposed, so the bound
            // collection never holds a disposed view model.
            MainWindowVM.MeterCollection.Remove(tabsToClose[i]);

            if (i < tabsToClose.Count)
                tabsToClose[i].Dispose();
        }

        if (tabsToClose.Count > 0)
        {
            // This runs only when at least one tab closed. The second Collect reclaims objects
            // whose finalizers ran during WaitForPendingFinalizers.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }
    }
    #endregion

    #region CommandLine methods

    private void ExportSoundRecords(IList<Tuple<string, string>> parms)
    {
        // The mode value in parameter 0 is passed on to ExportAllAudio for each SLM record.
        string parms1 = parms[0].Item2;
        string inFilePath = parms[1].Item2;
        string outFilePath = (parms.Count >= 3 && !string.IsNullOrEmpty(parms[2].Item2)) ? parms[2].Item2 : _cmdLine.CmdLineOutputFolder;
        bool b1Stay = false;
        bool multipleFolders = false;
        string fileName = string.Empty;
        IList<ILDRecord> recordList = null;

        // The proceed flag is not checked here. An empty file list simply skips the loop below.
        PrepareForExport(parms, out outFilePath, out List<string> fileList, out var proceed);

        var dsProvider = Ioc.Default.GetService<IDataStoreProvider>();
        var marineProt = Ioc.Default.GetService<MarineMammalsProtection>();
        // One TranslatorModel is reused for every input file, and b1Stay and multipleFolders are
        // passed by ref, so values set while reading one file carry over to the next.
        var transModel = new TranslatorModel(MainWindowVM.MeterCollection, App.DefFilesPath, dsProvider, marineProt);

        _logCommandLine.Write(LogLevel.Info, "===== Beginning Audio Record Export =====");

        try
        {
            foreach (var inputFile in fileList)
            {
                // A bare file name is joined to the command-line input folder. Example: "a.ldbin"
                // with input folder "C:\in\" gives "C:\in\a.ldbin".
                inFilePath = (string.IsNullOrEmpty(Path.GetDirectoryName(inputFile)))
                    ? _cmdLine.CmdLineInputFolder.TrimEnd('\\') + "\\" + inputFile
                    : inputFile;

                if (File.Exists(inFilePath))
                {
                    _logCommandLine.Write(LogLevel.Info, $"Exporting sound records from: {inFilePath}");
                    string name = Path.GetFileName(inFilePath);
                    // A two-character prefix is taken only when the first underscore sits at index
                    // 2. Example: "07_run.ldbin" gives "07", while "7_run.ldbin" gives an empty
                    // string.
                    string idStr = (name.IndexOf("_") == 2) ? name.Substring(0, 2) : string.Empty;

                    bool populate = false;
                    // This fills recordList, which the loop below walks, with one entry per record
                    // found in the file.
                    transModel.TranslateFile(inFilePath, ExportFileType.xlsx,
                        out recordList, out populate,
                        ref b1Stay, ref multipleFolders, false, false);
                    foreach (var record in recordList)
                    {
                        if (record is SlmRecord slmRecord)
                        {
                            // SLM audio goes to outFilePath, which holds the destination from
                            // PrepareForExport until a Spartan record replaces it.
                            BaseViewModel.ExportAllAudio(slmRecord, outFilePath, parms1, _cmdLine, idStr);
                        }
                        else if (record is SPANRecord4 spanRecord)
                        {
                            // ".LD7" is matched in any case. Example: "C:\d\f.LD7" gives
                            // the folder "C:\d\f_SR\". This also overwrites outFilePath for any
                            // later SLM records.
                            outFilePath = inFilePath.Replace(".LD7", "_SR\\", StringComparison.OrdinalIgnoreCase);
                            var laudloud = new LDAudioPlayer(spanRecord);
                            if (!laudloud.SaveAllSoundRecords(outFilePath))
                            {
                                // This shows a dialog box even during a command-line run. The loop
                                // then moves on to the next record.
                                MsgBox.Show("Failed to save Spartan Audio files", "Failed to Save", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, WindowStyle.None);
                            }
                        }
                    }
                }
                else
                {
                    // A missing input file is logged at Info level and the loop continues with the
                    // next file.
                    _logCommandLine.Write(LogLevel.Info, $"ExportAllSoundRecords() failed to export because input file was not found: {inFilePath}.");
                }
            }
        }
        catch (Exception ex)
        {
            // One exception ends the whole loop, so files after the failing one are not exported.
            _logCommandLine.Write(LogLevel.Info, $"ExportAllSoundRecords() failed to export because an exception occurred: {ex.Message}.");
        }
    }

    private async Task ExportLdbinFile(IList<Tuple<string, string>> parms)
    {
        _logCommandLine.Write(LogLevel.Info, "===== Beginning XLSX Record Export =====" + Environment.NewLine);

        string destPathAndFile = string.Empty;
        string fileName = string.Empty;
        string outFileExtension = string.Empty;
        bool exportToCsv = false;
        bool multipleFolders = false;

        OutFileType outFileType = OutFileType.xlsx;
        // A null mode value falls back to "xlsx", and any unknown value reaches the default
        // branch, which also exports xlsx.
        switch (parms[0]?.Item2?.ToLower() ?? "xlsx")
        {
            case "xml":
                outFileType = OutFileType.xml;
                outFileExtension = ".xml";
                break;
            case "json":
                outFileType = OutFileType.json;
                outFileExtension = ".json";
                break;
            case "ldbin":
                outFileType = OutFileType.ldbin;
                outFileExtension = ".ldbin";
                break;
            // CSV output goes through the xlsx path with exportToCsv set. The remaining parameters
            // are scanned for folderType=multiple, and the first match stops the scan.
            case "csv":
                outFileType = OutFileType.xlsx;
                outFileExtension = ".xlsx";
                exportToCsv = true;

                for (int i = 1; i < parms.Count; i++)
                {
                    if (parms[i].Item1 == "folderType" && parms[i].Item2 == "multiple")
                    {
                        multipleFolders = true;
                        break;
                    }
                }
                break;
            default:
                outFileType = OutFileType.xlsx;
                outFileExtension = ".xlsx";
                break;
        }

        // These fixed flags are what every xlsx or CSV export passes to TranslateAndExportFile.
        bool exportToXlsx = true; // default
        bool exportToJson = false;
        bool exportSoundRecords = false;

        string p1 = parms[0].Item2;

        // The proceed flag from PrepareForExport decides whether any export runs at all.
        PrepareForExport(parms, out destPathAndFile, out List<string> fileList, out var proceed);

        string inFilePath = fileList?.FirstOrDefault() ?? "none";
        _logCommandLine.Write(LogLevel.Info, $"ExportLdbinFile(): after PrepareForExport(): Input: {inFilePath}  Dest: {destPathAndFile}");


        // Despite its name, this is the proceed flag, so a list of a single file also goes through
        // the loop below.
        bool multipleFiles = proceed;

        if (multipleFiles)
        {
            int len = fileList.Count;

            // destPathAndFile is the output directory joined with the user's file name. When no
            // file name was given, it ends in a separator, so outName is empty and the pattern
            // below is used. Example: "C:\out\" gives outName "" and outpath "C:\out".
            string outName = Path.GetFileName(destPathAndFile);
            string orgOutName = outName;
            string outpath = Path.GetDirectoryName(destPathAndFile);
            var exportTasks = new Task[len];
            // The semaphore allows at most eight exports to run at once.
            var semaphore = new SemaphoreSlim(8);

            for (int i = 0; i < len; i++)
            {
                // idx is copied per iteration so that each lambda below sees its own index.
                int idx = i;
                // The name is reset for every file, so a name resolved from one file's tokens is
                // not reused for the next file.
                outName = orgOutName;

                if (string.IsNullOrEmpty(outName))
                {
                    // The command-line pattern wins when it is set. Otherwise the default pattern
                    // is used, and the format's extension is appended.
                    var tmpFilenamePattern = string.IsNullOrEmpty(_cmdLine.CmdLineFileNamePattern)
                        ? _cmdLine.DefCmdLineFileNamePattern
                        : _cmdLine.CmdLineFileNamePattern;

                    outName = tmpFilenamePattern + outFileExtension;
                }

                Tuple<ServiceReply, IList<ILDRecord>> recordPacket = null;
                IList<ILDRecord> recordList = null;
                try
                {
                    // Translation runs on the calling thread before the export is queued. Its
                    // records feed the token processing and the XML or JSON output.
                    var translateManager = new BrireTo.SDK.SyleTo.TranslateManager();
                    TranslateType translateType = TranslatorBase.GetTranslateFileType(fileList[idx]);
                    recordPacket = translateManager.TranslateBinaryData(translateType, fileList[idx], false, false, false, false);
                    recordList = recordPacket.Item2;
                }
                catch (Exception ex)
                {
                    // A failed translation only logs the error. recordList stays null, and the
                    // export below is still launched.
                    _logCommandLine.Error(ex, LogLevel.Warning);
                }

                if (!string.IsNullOrEmpty(outName))
                {
                    //---If the fileName has tokens in it, we need to process them,,,
                    if (outName.Contains("$"))
                    {
                        // Tokens marked with "$" are resolved from the output path, the records
                        // and the input file name.
                        outName = BaseViewModel.ProcessTokenizedFileName(outpath, recordList, 0, fileList[idx], outName);
                    }
                    else if (outName.Contains("*"))
                    {
                        // Each "*" becomes the input file's name without its extension. Example:
                        // "*_out.json" with "C:\in\a.ldbin" gives "a_out.json".
                        outName = outName.Replace("*", Path.GetFileNameWithoutExtension(fileList[idx]));
                    }
                    else
                    {
                        // This keeps only the last path segment of a plain name, dropping any
                        // folder part the user gave.
                        outName = Path.GetFileName(outName);
                        outName = Path.GetFileName(outName);
                    }

                    //---Make sure the correct extension is applied
                    if (Path.GetExtension(outName) == string.Empty)
                    {
                        // The format's extension is added only when the name has none. An existing
                        // extension is kept even if it does not match the format.
                        outName += outFileExtension;
                    }

                    // Trims a trailing separator before joining. Example: "C:\out\"
                    // becomes "C:\out", so the result is "C:\out\report.json".
                    outpath = outpath.TrimEnd('\\'); // This is just in case the user already added the "\\"
                    destPathAndFile = outpath + "\\" + outName;
                }

                _logCommandLine.Write(LogLevel.Info, $"Exporting LDBIN file {fileList[idx]}");

                // These copies are captured by the task, because destPathAndFile and outName are
                // reassigned on the next iteration while the task may still be running.
                string taskDestPathAndFile = destPathAndFile;
                string taskOutName = outName;

                // WaitAsync comes before Task.Run, so the loop pauses once eight exports are
                // running.
                await semaphore.WaitAsync();

                exportTasks[idx] = Task.Run(async () =>
                {
                    try
                    {
                        // Exporting a file using TranslateAndExportFile()
                        if (OutFileType.xlsx == outFileType)
                        {
                            // The xlsx path, which includes CSV, hands the input file path to
                            // TranslateAndExportFile rather than the records translated above.
                            _logCommandLine.Write(LogLevel.Info, $"ExportLdbinFile(): About to TranslateAndExportFile(): Input: {fileList[idx]}  Dest: {taskDestPathAndFile}");
                            await TranslateAndExportFile(fileList[idx], exportToXlsx, exportToJson, exportToCsv, exportSoundRecords,
                                false, false, false, true, taskDestPathAndFile, multipleFolders);
                        }
                        // Export as XML or Json file...
                        else
                        {
                            // Only the directory is used here. The file name goes to
                            // CreateXmlOrJsonFile separately as taskOutName.
                            string destPath = Path.GetDirectoryName(taskDestPathAndFile);
                            _logCommandLine.Write(LogLevel.Info, $"ExportLdbinFile(): About to CreateXmlOrJsonFile(): Input: {fileList[idx]}  Dest: {destPath}");
                            await CreateXmlOrJsonFile(destPath, taskOutName, outFileType, recordList);
                        }
                    }
                    finally
                    {
                        // Releasing in finally frees the slot even when an export throws, so later
                        // waits cannot stall.
                        semaphore.Release();
                    }
                });

            }
            _logCommandLine.Write(LogLevel.Info, "=== Launched all exports, awaiting completion... ===" + Environment.NewLine);
            // Every slot of exportTasks is filled by the loop above. An exception thrown inside an
            // export task surfaces here.
            await Task.WhenAll(exportTasks);
            _logCommandLine.Write(LogLevel.Info, "=== All exports have completed ===");
        }
        else
        {
            _logCommandLine.Write(LogLevel.Info, "Terminating export process");
        }

    }

    #region - CreateXmlOrJsonFile
    /// <summary>
    /// Writes one file per non-null record. The first record uses destFile as given; later ones get
    /// a two-digit suffix after the full name. Example: "a.xml" gives "a.xml", "a.xml_01",
    /// "a.xml_02". Each file is written as XML or JSON as outFileType says. An empty record list
    /// writes nothing. The work is synchronous, and the returned task is already complete.
    /// </summary>
    private Task CreateXmlOrJsonFile(string destPath, string destFile, OutFileType outFileType, IList<ILDRecord> dataRecords)
    {
        // A null record list counts as zero records, so nothing is written.
        int len = dataRecords?.Count ?? 0;
        for (int records = 0; records < len; records++)
        {
            _logCommandLine.Write(LogLevel.Info, "CreateXmlOrJsonFile(): Output file Name: " + destFile);
            string outPathAndFile = Path.Combine(destPath, destFile);
            if (records > 0)
            {
                // "D2" pads to at least two digits. Example: index 5 gives "_05", and index 100
                // gives "_100".
                outPathAndFile = outPathAndFile + "_" + records.ToString("D2");
            }

            if (records < dataRecords.Count && dataRecords[records] != null)
            {
                _logCommandLine.Write(LogLevel.Info, "CreateXmlOrJsonFile(): About to SerializeSlmRecordToXml(): OutFileName: " + outPathAndFile);
                // The sound-record option is read again for every record written.
                bool exportSoundRecords = App.Options.Get<bool>("Options", "ExportSoundRecords", false);
                SerializeILDRecordToXml(outPathAndFile, dataRecords[records], exportSoundRecords, outFileType == OutFileType.xml);
            }
        }
        return Task.CompletedTask;
    }
    #endregion

    #region - ExportArchiveToXml

    /// <summary>
    /// Parameter 0 names the final format. The value "ldbin" stops the work after the archive
    /// conversion.
    /// </summary>
    public async Task ExportArchiveToXml(IList<Tuple<string, string>> parms)
    {
        string destFolder = string.Empty;
        string destFile = string.Empty;
        List<string> ldbinFileList = new List<string>();

        string b1 = Environment.NewLine;
        string outFileType = parms[0].Item2;

        // The final true argument makes PrepareForExport check the list as folders, so srcFileList
        // holds archive folders rather than files.
        PrepareForExport(parms, out destFolder, out var srcFileList, out var proceed, true);
        string status = $"ExportArchiveToXml ==>  Exporting Archive files to {outFileType}{b1}";
        _logCommandLine.Write(LogLevel.Info, status);

        if (proceed)
        {
            // One port is taken once and shared by every conversion in this run.
            ushort port = App.GetNextAvailablePort();
            string processId = string.Empty;
            var startProcess = Ioc.Default.GetService<IStartProcess>();
            var cmdLineApp = Ioc.Default.GetService<CommandLineApp>();
            var persistenceManager = Ioc.Default.GetService<IPersistenceManager>();
            var knownReader = Ioc.Default.GetService<KnownMeterReader>();
            // The ImportViewModel is disposed when the using block ends, after all conversions and
            // exports are done.
            using (var viewModel = new ImportViewModel(processId, _logProvider, startProcess, persistenceManager, MainWindowVM.DevicePanelVM, cmdLineApp, knownReader))
            {
                if (!string.IsNullOrEmpty(destFolder))
                {
                    // This changes App.DefFilesPath for the whole application, not just for this
                    // export.
                    App.DefFilesPath = destFolder.AppendTrailingSlash();
                }

                List<Task<(bool processing, string destFile)>> tasks = new List<Task<(bool, string)>>();

                //===============  Make LDBIN input files from Archive
                foreach (string pathFile in srcFileList)
                {
                    _logCommandLine.Write(LogLevel.Info, $"Creating LDBIN file from {pathFile}");
                    // The source path is added and then either replaced by result.Message on
                    // success or removed on failure. The list ends up holding only the LDBIN paths
                    // returned by successful conversions.
                    ldbinFileList.Add(pathFile);
                    // Conversions are awaited one at a time, in the order of srcFileList.
                    var result = await viewModel.CreateLdbinFile(pathFile, port, destFolder);
                    if (result.Success)
                    {
                        _logCommandLine.Write(LogLevel.Info, $"   => Successfully converted Archive file {Path.GetFileName(pathFile)} to LDBin file");
                        ldbinFileList.Remove(pathFile);
                        ldbinFileList.Add(result.Message);
                    }
                    else
                    {
                        _logCommandLine.Write(LogLevel.Info, $"   => Failed to convert Archive file {Path.GetFileName(pathFile)} to LDBin file");
                        ldbinFileList.Remove(pathFile);
                    }
                }

                _logCommandLine.Write(LogLevel.Info, "=== All archive exports to LDBin files have completed ===");

                // For any format other than "ldbin", each new LDBIN file is exported on to the
                // requested format.
                if (outFileType != "ldbin")
                {
                    //    ============  Make XML files from LDBIN
                    foreach (string ldbinFile in ldbinFileList)
                    {
                        var name = Path.GetDirectoryName(ldbinFile);
                        // This builds a parameter list shaped like the command line. The "-df"
                        // entry is the LDBIN file's own folder, so the output lands next to it.
                        List<Tuple<string, string>> xmlParms = new List<Tuple<string, string>>
                        {
                            new("-el", outFileType),
                            new("-if", ldbinFile),
                            new("-df", name)
                        };

                        // Each call runs PrepareForExport again on this single file and is awaited
                        // before the next one starts.
                        await ExportLdbinFile(xmlParms);
                    }

                }
            }
        }
    }
    #endregion
    #endregion

    #region File_Input_Output methods

    private void PrepareForExport(IList<Tuple<string, string>> parms,
                                  out string destPath, out List<string> fileList,
                                  out bool proceed, bool usbFile = false)
    {
        string userFileName = string.Empty;
        destPath = string.Empty;
        fileList = new List<string>();

        string endl = Environment.NewLine;
        // The key check is case-insensitive. In USB mode, wildcard specs match directories instead
        // of files.
        bool isExportUsb = parms[0].Item1.ToLower().Contains("eu") || parms[0].Item1.ToLower().Contains("exportusb");

        _logCommandLine.Write(LogLevel.Info, $"===== Beginning processing of command-line parameters ====={Environment.NewLine}");

        // proceed starts true. Only a missing single file, an empty folder listing or an
        // output-setup error sets it to false.
        proceed = true;

        _logCommandLine.Write(LogLevel.Info, "Passed in Parms");
        _logCommandLine.Write(LogLevel.Info, "     Parms[0]: " + parms[0].Item1 + ", " + parms[0].Item2);
        _logCommandLine.Write(LogLevel.Info, "     Parms[1]: " + parms[1].Item1 + ", " + parms[1].Item2);
        if (parms.Count >= 3 && !string.IsNullOrEmpty(parms[2].Item2))
        {
            _logCommandLine.Write(LogLevel.Info, "     Parms[2]: " + parms[2].Item1 + ", " + parms[2].Item2);
        }

        // Cross Platform Concerns: expects that '\' is employed as the path separator
        string inFolder = parms[1].Item2.TrimEnd('\\');
        // A path is detected only by a backslash, so a spec with forward slashes is treated as a
        // bare name.
        bool pathRequested = inFolder.Contains('\\');

        // Only an extension on the last segment counts. Example: "C:\in\*.ldbin" sets path,
        // extension and wildcard, and the pattern below becomes "*.ldbin".
        bool fileExtRequested = !string.IsNullOrEmpty(Path.GetExtension(Path.GetFileName(inFolder)));

        bool wildcardRequest = inFolder.Contains('*');
        // The pattern runs from the first "*" to the end of the spec.
        string wildcardPattern = wildcardRequest ? inFolder.Substring(inFolder.IndexOf("*")) : string.Empty;
        string extension = fileExtRequested ? GetExtension(inFolder) : string.Empty;

        // When GetExtension yields nothing for a spec that has an extension, the method returns
        // with an empty file list and an empty destPath while proceed is still true.
        if (fileExtRequested && string.IsNullOrEmpty(extension))
        {
            return;
        }

        // An input spec naming an existing directory switches to folder mode, whatever the caller
        // passed.
        if (Directory.Exists(inFolder))
        {
            usbFile = true;
        }

        try
        {
            // Populate fileList
            if (pathRequested & fileExtRequested && !wildcardRequest)
            {
                // A full path with an extension in folder mode names one archive folder, such as
                // "C:\in\x.s".
                if (usbFile)
                {
                    if (Directory.Exists(inFolder))
                    {
                        fileList.Add(inFolder);
                    }
                    else
                    {
                        _logCommandLine.Write(LogLevel.Info, $"### Specified Archive does not exist or incorrect input file was specified: {inFolder}.");
                    }
                }
                else
                {
                    if (File.Exists(inFolder))
                    {
                        fileList = new List<string> { inFolder };
                    }
                    else
                    {
                        _logCommandLine.Write(LogLevel.Info, $"### Specified file does not exist: {inFolder}.");
                        proceed = false;
                    }
                }
            }
            else if (pathRequested && !fileExtRequested && !wildcardRequest)
            {
                // A path with no extension and no wildcard lists the folder through
                // GetFilesListFromPath, which can set proceed to false.
                fileList = GetFilesListFromPath(ref proceed, usbFile, inFolder);
            }
            else if (!pathRequested & fileExtRequested && !wildcardRequest)
            {
                // A bare file name is placed in the input folder without an existence check here.
                // The check loop below removes it if it is missing.
                string fileFullName = Path.Combine(_cmdLine.CmdLineInputFolder, inFolder);
                fileList = new List<string> { fileFullName };
            }
            else if (!pathRequested & fileExtRequested & wildcardRequest)
            {
                if (isExportUsb)
                {
                    // A bare wildcard spec is searched in the command-line input folder.
                    fileList = Directory.GetDirectories(_cmdLine.CmdLineInputFolder, wildcardPattern).ToList();
                }
                else
                {
                    // Match the specified wildcard and file extensions
                    fileList = Directory.GetFiles(_cmdLine.CmdLineInputFolder, wildcardPattern).ToList();
                }
            }
            else if (pathRequested & fileExtRequested & wildcardRequest)
            {
                if (isExportUsb)
                {
                    // A wildcard spec with a path is searched in the directory part of that path.
                    fileList = Directory.GetDirectories(Path.GetDirectoryName(inFolder), wildcardPattern).ToList();
                }
                else
                {
                    fileList = Directory.GetFiles(Path.GetDirectoryName(inFolder), wildcardPattern).ToList();
                }
            }
        }
        catch (Exception ex)
        {
            // Errors from the listing are logged, and fileList keeps whatever it held before the
            // exception.
            var mssg = ex.ToFullExceptionString();
            _logCommandLine.Write(LogLevel.Warning, $"Exception occurred during input file processing:{endl}{mssg}");
        }

        // check the fileList to ensure each file still exists
        for (int i = fileList.Count - 1; i >= 0; i--)
        {
            // Folder mode checks directories and file mode checks files. The loop runs backwards
            // so that RemoveAt does not skip entries.
            if (usbFile)
            {
                if (!Directory.Exists(fileList[i]))
                {
                    _logCommandLine.Write(LogLevel.Info, "Invalid archive file was found in the input list: " + fileList[i]);
                    fileList.RemoveAt(i);
                }
            }
            else
            {
                if (!File.Exists(fileList[i]))
                {
                    _logCommandLine.Write(LogLevel.Info, "Invalid file was found in the input list: " + fileList[i]);
                    fileList.RemoveAt(i);
                }
            }
        }

        // Any file left in the list sets proceed back to true, overriding a false set earlier by
        // the listing.
        if (fileList.Count > 0)
        {
            proceed = true;
        }

        if (proceed)
        {
            string destDir = string.Empty;

            // Parameter 2 wins when it is present and not empty. Otherwise the command-line output
            // folder is used.
            string userOutput = (parms.Count >= 3 && !string.IsNullOrEmpty(parms[2].Item2))
                                 ? parms[2].Item2 : _cmdLine.CmdLineOutputFolder;

            // Only a trailing quote is removed, so a leading quote stays in the output path.
            userOutput = userOutput.TrimEnd('"');
            bool pathRequest = userOutput.Contains('\\');
            bool extensionRequested = !string.IsNullOrEmpty(Path.GetExtension(Path.GetFileName(userOutput)));
            // Only an extension on the last segment counts. Then the last segment is
            // taken as the file name.
            bool extensionProvided = extensionRequested;

            if(extensionProvided)
            {
                userFileName = Path.GetFileName(userOutput);
            }

            try
            {
                // A bare file name with an extension is placed in the default output folder.
                // Example: "r.json" gives the output folder joined with "r.json".
                if (!pathRequest & extensionProvided)
                {
                    userOutput = Path.Combine(_cmdLine.CmdLineOutputFolder, userOutput);
                }
            }
            catch (Exception ex)
            {
                proceed = false;
                string mssg = ex.ToFullExceptionString();
                _logCommandLine.Write(LogLevel.Warning, $"WARNING: Error occurred when setting up Output path: {userOutput}.{endl}Exception: {mssg}");
            }

            // Check existence of destination folder
            string destinationFile = string.Empty;
            try
            {
                // At this point, we have a sanitized destPath...
                destPath = userOutput;
                // Example: "C:\out\r.json" gives "C:\out\", and "C:\out" gives "C:\out\".
                destDir = (extensionProvided) ? Path.GetDirectoryName(destPath).TrimEnd('\\') + "\\" : destPath.TrimEnd('\\') + "\\";
                _logCommandLine.Write(LogLevel.Info, "About to Create Output Directory: " + destDir);
                // CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(destDir);

                // With no user file name, Path.Combine keeps only destDir, so destPath ends in a
                // separator. ExportLdbinFile relies on that to choose its naming pattern.
                destPath = Path.Combine(destDir, userFileName);
            }
            catch (Exception ex)
            {
                // A failure here sets proceed to false, so the callers skip every export.
                proceed = false;
                string mssg = ex.ToFullExceptionString();
                _logCommandLine.Write(LogLevel.Warning, $"WARNING: Unable to create destination folder: {destDir}.{endl}Exception: {mssg}");
            }
        }
    }

    /// <summary>
    /// GetFilesListFromPath() : Get the archive folders or LDBIN files found in the input path.
    /// </summary>
    private List<string> GetFilesListFromPath(ref bool proceed, bool usbFile, string inFolder)
    {
        List<string> outList;
        if (usbFile)
        {
            // Only subfolders whose names end in ".s", ".r" or ".f", in any case, are kept, and
            // plain files are ignored.
            outList = Directory.GetDirectories(inFolder).ToList();
            outList.RemoveAll(elem =>
            !elem.ToLower().EndsWith(".s") &&
            !elem.ToLower().EndsWith(".r") &&
            !elem.ToLower().EndsWith(".f"));

            _logCommandLine.Write(LogLevel.Info, $"Removed any folders from the input list that do not end in '.r', '.s', or '.f' and removed all files.");
        }
        else
        {
            // Only files ending in ".ldbin", in any case, are kept.
            outList = Directory.GetFiles(inFolder).ToList();
            outList.RemoveAll(elem => !elem.ToLower().EndsWith(".ldbin"));

            _logCommandLine.Write(LogLevel.Info, $"Removed all files from the input list that do not end in '.ldbin'.");
        }

        // An empty result sets proceed to false. PrepareForExport keeps that value because its
        // file list is then empty too.
        if (outList.Count == 0)
        {
            _logCommandLine.Write(LogLevel.Info, $"### No files with '.ldbin' or archive extensions could be found in path: {inFolder}.");
            proceed = false;
        }

        return outList;
    }

    #endregion
}
