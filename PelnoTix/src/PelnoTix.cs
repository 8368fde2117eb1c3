/*
 * Runs as a Windows service that keeps the auto-download machinery alive and translates meter
 * files into XLSX, JSON, CSV and sound-record exports on request. The constructor fills a
 * SimpleIoc container and subscribes to messenger payloads. OnStart resolves the logs, checks the
 * service switches, then blocks while a background task connects to the connection server over a
 * local JSON TCP client and activates a device panel view model. Export requests arrive from the
 * messenger or from the connection service's ExportRequested event; both go through
 * ProcessExportReqest into TranslateAndExportFile, which chains translation, CreateExportFiles and
 * final logging. OnStop disposes the connection service and view model, waiting at most five
 * seconds.
 */
using BrireTo.SelmeVex.DrasaVex.Utilities;
using BrireTo.SelmeVex.G4.Models;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.Modules.LDAudioPlayer;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.MVVM;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LDConnectionStd.Services;
using BrireTo.SDK.LDConnectionStd.Utilities;
using BrireTo.SDK.LDDialogServiceStd.Utilities;
using BrireTo.SDK.LDDialogServiceStd.ViewModels;
using BrireTo.SDK.ObviRa.Base;
using BrireTo.SDK.ObviRa.Models;
using BrireTo.SDK.TeldeVex;
using BrireTo.SDK.TeldeVex.Interface;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.SyleTo;
using BrireTo.SDK.TelvoTec.Base;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.Utilities;
using BrireTo.SDK.LDViewModelsStd.ViewModels;
using BrireTo.Tools.WinSpecific;
using BrireTo.Tools.WinSpecific.Utilities;
using GalaSoft.MvvmLight.Ioc;
using JalbeLix;
using GalaSoft.MvvmLight.Messaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace PelnoTix
{
    /// <summary>
    /// Most working state lives in fields filled during OnStart; _connectionService and
    /// _devPanelViewModel stay null if the startup task fails before creating them, which is why
    /// ShutdownService tests them before use.
    /// </summary>
    public class PelnoTix : ServiceBase
    {
        /// <summary>
        /// Assigned inside OnStart's startup task; the container's IConnectionService registration
        /// is a lambda that reads this field when the container invokes it, so the value depends on
        /// whether startup has run.
        /// </summary>
        private ConnectionService                   _connectionService;
        /// <summary>
        /// Resolved in the constructor; read for the two service switches, the "Wait" flag in
        /// OnStart and the CSV multi-folder option.
        /// </summary>
        private IPersistenceManager                 _options;
        private DevicePanelViewModel                _devPanelViewModel;
        /// <summary>
        /// Resolved in OnStart, so CreateExportFiles depends on the service having started before
        /// any export runs.
        /// </summary>
        private MarineMammalsProtection             _mmProtection;
        private ILogFile                            _logGeneral;
        /// <summary>
        /// Log for translation and export messages; set in OnStart and used on every export path,
        /// including the error handlers.
        /// </summary>
        private ILogFile                            _logFileProcessing;
        /// <summary>
        /// Last observed G4 state; starts false, so the first update notice acts only if a G4
        /// process is already running.
        /// </summary>
        private bool                                _isG4Running;
        private readonly Dictionary<int, ILDConnection>        _connections = new Dictionary<int, ILDConnection>();
        private readonly Dictionary<int, IMeterViewModel>    _meters      = new Dictionary<int, IMeterViewModel>();
        private readonly SimpleIoc _container;
        /// <summary>
        /// Designer component container, disposed in Dispose only when it is non-null.
        /// </summary>
        private IContainer components = null;

        /// <summary>
        /// Every registration must come before the GetInstance call at the end, since resolving the
        /// options manager needs its dependencies to be registered.
        /// </summary>
        public PelnoTix(SimpleIoc container)
        {
            InitializeComponent();

            _container = container;

            _container.Register<IFileSystemHelper, FileSystemHelper>();
            _container.Register<ILdEnvironment, LdEnvironment>();
            _container.Register<IPersistenceManager, OptionsFileManager>();
            _container.RegisterLazy<IPersistenceManager>();
            _container.Register<IAudioStreamFactory, AudioStreamFactory>();
            _container.Register<IDispatcherHelper, ServiceDispatcherHelper>();
            _container.Register<GalaSoft.MvvmLight.Views.INavigationService, NavigationService>();
            _container.Register<IRecycleBin, RecycleBin>();
            _container.Register<IJobManager, JobManager>();

            _container.Register<ISpartanConnectedDeviceHelper, SpartanConnectedDeviceHelper>();
            _container.Register<IBuildConstants, BuildConstants>();
            _container.Register<IPathProvider, PathProvider>();
            _container.Register<ILogProvider, LogProvider>();
            _container.RegisterLazy<ILogProvider>();
            _container.Register<IHttpClientFactory, HttpClientFactoryPC>();
            _container.Register<IAutomatedDownloadManager, AutomatedDownloadManager>();
            // Registered as a lambda over the field rather than an instance, because the
            // connection service is created later, in OnStart.
            _container.Register<IConnectionService>(()=> _connectionService);
            _container.Register<KnownMeterReader>();
            _container.Register<IModelFactory, ModelFactory>();
            _container.Register<FileManagerModel>();
            _container.Register<IRepositoryProvider, RepositoryProvider>();
            _container.Register<IPortProvider, PortProvider>();

            _container.Register<IDataStoreProvider, DataStoreProvider>();
            _container.Register<DevicePanelViewModel>();
            // Anything that resolves IOwnMeterCollection from this container receives null.
            _container.Register<IOwnMeterCollection>(()=>null);
            _container.Register<IStartProcess, StartProcess>();
            _container.Register<IRemoteResourceCache, RemoteResourceCache>();
            _container.Register<MarineMammalsProtection>();
            _container.Register<ICommonUtilities, CommonUtilities>();
            _container.Register<IAsyncConditional, AsyncConditional>();
            _container.Register<INotes, Notes>();

            // Resolved here so that OnStart can read options before any other service is resolved.
            _options = _container.GetInstance<IPersistenceManager>();

            // Subscribes to every MessagePayload on the default messenger; the handler itself
            // picks the notifications it acts on.
            Messenger.Default.Register<MessagePayload>(this, ProcessMessage);
        }

        /// <summary>
        /// Only "TranslateMeterFile" payloads whose MessageObj is a JObject start an export; any
        /// other payload is ignored without a log entry.
        /// </summary>
        private async void ProcessMessage(MessagePayload notificationMessage)
        {
            if (notificationMessage.Notification == "TranslateMeterFile")
            {
                if (notificationMessage.MessageObj is JObject json)
                    await ProcessExportReqest(json);
            }
        }

        /// <summary>
        /// Builds a three-stage chain: translate on a pool thread, export the requested formats,
        /// then log the outcome. The returned task is the last stage, which runs whether or not
        /// earlier stages fault, so callers see faults only in the log.
        /// </summary>
        private Task TranslateAndExportFile(string fileToTranslate, bool exportToXlsx, bool exportToJson, 
            bool exportToCsv, bool exportSoundRecords, bool fileWasDownloaded = false, bool automergeHvm100 = false, 
            string destinationPathAndFile = "", bool multipleFolders = false)
        {                    
            var fileType = ExportFileType.Unknown;
            bool validFiles = false;
            // A fresh translator is built for each file, with an empty legacy list and the
            // definition-file path.
            var translatorModel = new TranslatorModel(new List<ILegacyCompliant>(), GetPathProgData.ConstDefFilesPath,
                _container.GetInstance<IDataStoreProvider>(), _container.GetInstance<MarineMammalsProtection>());
            IList<string> xlsxFiles = null;
            IList<ILDRecord> dataRecords = null;
            // The export type is worked out on the calling thread before the task starts, and both
            // stages read it.
            fileType = TranslatorBase.GetExportFileType(fileToTranslate);
            var task = Task.Factory.StartNew(() =>
            {
                bool result = false;
                // Factory-setup files are not translated here. The export step still runs, with
                // dataRecords left null, so the JSON, CSV and sound-record branches, which test
                // for null, are skipped.
                if (fileType != ExportFileType.ExportFactorySetup)
                {
                    var cancel = false;                        
                    // exportToXlsx is passed by ref, so the translator can change it, and the
                    // changed value is what the export stage sees. The result flag is logged as
                    // Cancel, and the stage succeeds only when the file is valid and the flag is
                    // false.
                    validFiles = translatorModel.TranslateFile(fileToTranslate, fileType, 
                                                        out dataRecords, out result, ref cancel, ref exportToXlsx, automergeHvm100);
                    // The diagnostic line is written only when translation produced no first
                    // record.
                    if (dataRecords?.FirstOrDefault() == null)
                        _logFileProcessing.Write(LogLevel.DebugHigh, $"...TranslateFile finished: Valid = {validFiles}  Cancel = {result}"); 
                    return validFiles && !result;
                }
                else
                {
                    return true;
                }
            }).ContinueWith(previous =>
            {
                bool result = previous.Result;
                // Export runs only after a successful first stage and when at least one format was
                // asked for; otherwise the first stage's result passes through unchanged.
                if (previous.Result && (exportToXlsx || exportToJson || exportToCsv || exportSoundRecords))
                {
                    _logFileProcessing.Write(LogLevel.DebugHigh, () => $"Exporting auxiliary files for {fileToTranslate}.");

                    // Reassigns the captured destination, so a defaulted path (source name with
                    // .xlsx) replaces the empty argument.
                    destinationPathAndFile = CreateExportFiles(fileToTranslate, exportToXlsx, exportToJson,
                        exportToCsv, exportSoundRecords, destinationPathAndFile, out xlsxFiles, dataRecords, translatorModel,
                        fileType, out result, multipleFolders: multipleFolders);
                }
                else
                    _logFileProcessing.Write(LogLevel.DebugHigh, () => $"No auxiliary files configured to be exported for {fileToTranslate}.");

                // When exporting, this is CreateExportFiles' result, which reflects only the
                // XLSX/CSV workbook step, not JSON, CSV or sound records.
                return result;
            }).ContinueWith(previous =>
            {
                // A fault in the first stage also shows up here, because reading previous.Result
                // in the second stage rethrows it and faults that stage.
                if (previous.IsFaulted)
                {
                    _logFileProcessing.Error(previous.Exception, LogLevel.Error);
                }
                _logFileProcessing.Write(LogLevel.DebugHigh, "Finished processing file: " + fileToTranslate + Environment.NewLine);                        
            });
            

            
            // The task returned is this final continuation, not the translation task.
            return task;
        }
        
        /// <summary>
        /// Returns the destination path actually used; result is true only when the workbook step
        /// succeeded, and xlsxFiles stays null unless that step ran.
        /// </summary>
        private string CreateExportFiles(string fileToTranslate, bool exportToXlsx, bool exportToJson, 
                                            bool exportToCsv, bool exportSoundRecords, string destinationPathAndFile, out IList<string> xlsxFiles, 
                                            IList<ILDRecord> dataRecords, TranslatorModel translatorModel, ExportFileType fileType, out bool result, bool multipleFolders=false)
        {
            result = false;
            xlsxFiles = null;
            // Example: for C:\data\run1.ldbin and no destination given, the destination becomes
            // C:\data\run1.xlsx, and the JSON, CSV and sound-record names are all built from it.
            if (string.IsNullOrEmpty(destinationPathAndFile))
            {
                destinationPathAndFile = Path.Combine(Path.GetDirectoryName(fileToTranslate),
                    Path.GetFileNameWithoutExtension(fileToTranslate) + ".xlsx");
            }
            string resultMsg;
            if (exportToXlsx || exportToCsv)
            {
                try
                {                    
                    // A null record list is treated as empty, so the workbook step still runs.
                    foreach (var irec in dataRecords ?? Enumerable.Empty<ILDRecord>())
                    {
                        var rec = irec as SlmRecord;
                        if (rec != null)
                        {
                            // Before the workbook is built, SLM records whose method comes back as
                            // ExtractEvents are run through marine-mammal sound-record processing.
                            var processingType = _mmProtection.GetMethod(rec, true);
                            if (processingType == ProcessingType.ExtractEvents)
                            {
                                //File is SLM (not 831c) modified by MMP
                                _mmProtection.ProcessMarineMammalsSoundRecords(rec, processingType);
                            }
                        }
                    }
                    // This is the only place where result can become true; XLSX and CSV both go
                    // through this workbook step.
                    result = translatorModel.CreateTempXlsxFile(fileToTranslate, fileType, dataRecords, out xlsxFiles, false, (exportToXlsx || exportToCsv), destinationPathAndFile);
                }
                catch (InsufficientMemoryException e)
                {
                    _logFileProcessing.Error(e, LogLevel.Error);
                }
                catch (Exception ex)
                {
                    _logFileProcessing.Write(LogLevel.Error, () => $"{Resources.GIDS_ERROR} {Resources.GIDS_errorWhileExporting}{Environment.NewLine}{ex.Message}{Environment.NewLine}{ex.StackTrace}");
                }                
            }
            else
            {
                xlsxFiles = null;
            }

            if (exportToJson && dataRecords != null && dataRecords.Count>0)
            {
                var path = Path.GetDirectoryName(destinationPathAndFile);
                // Replace changes every ".xlsx" in the name, e.g. run1.xlsx becomes run1.json in
                // the same folder.
                var fileName = Path.GetFileName(destinationPathAndFile).Replace(".xlsx", ".json");

                if (dataRecords != null)
                {
                    // CreateXmlOrJsonFile does all its work before returning a completed task, so
                    // dropping the returned task loses nothing.
                    CreateXmlOrJsonFile(path, fileName, OutFileType.json, dataRecords);
                }
                else
                {
                    var translateManager = new TranslateManager();
                    var type = TranslatorBase.GetTranslateFileType(fileToTranslate);
                    Tuple<ServiceReply, IList<ILDRecord>> dbData = translateManager.TranslateBinaryData(type, fileToTranslate);
                    CreateXmlOrJsonFile(path, fileName, OutFileType.json, dbData.Item2);
                }
            }
            if (exportToCsv && dataRecords != null)
            {
                // The caller's multipleFolders argument is overwritten here by the stored option,
                // which defaults to false.
                multipleFolders = _options.Get<bool>("Options", "CsvExportMultipleFolders", false);
                // Passes the .xlsx destination path with subfolder creation on; ExportToCSV uses
                // only its folder and base name.
                ExportToCSV(destinationPathAndFile, true, multipleFolders);                
            }

            // Sound records are taken from the first record only, and only from SLM or Spartan
            // records.
            if (exportSoundRecords && dataRecords != null && dataRecords[0] != null)
            {
                LDAudioPlayer saveSoundRecords = null;
                var destDir = Path.GetFullPath(destinationPathAndFile);
                string msg = string.Empty;
                // Example: C:\data\run1.xlsx gives the folder C:\data\run1_SR\.
                destDir = destDir.Replace(".xlsx", "_SR\\");
                if (dataRecords[0] is SlmRecord slmRec)
                {
                    // Only SLM-mode records whose model name contains "831" get an audio player;
                    // other SLM records export no sound.
                    if (slmRec.Mode == InstrumentMode.Slm && slmRec.Model.Contains("831"))//831 include 831c logs
                    {
                        saveSoundRecords = new LDAudioPlayer(slmRec);
                        msg = "Failed to save SLM audio files";
                    }
                }
                else if (dataRecords[0] is SpartanRecord spartanRec)
                {
                    saveSoundRecords = new LDAudioPlayer(spartanRec);
                    msg = "Failed to save Spartan Audio files";
                }

                // A failed save is logged at Debug level only and does not change result.
                if (saveSoundRecords != null && !saveSoundRecords.SaveAllSoundRecords(destDir))
                {
                    _logFileProcessing.Write(LogLevel.Debug, () => $"Failed to Save {msg}");
                }
            }

            // The summary reports only the workbook step's outcome.
            resultMsg = result ? "Success" : "Failed";
            _logFileProcessing.Write(LogLevel.DebugHigh, $"...CreateTempXlsxFile finished: Result = {resultMsg}");
            return destinationPathAndFile;
        }
        
        

        /// <summary>
        /// Both switches default to true; if either is off, the service stops itself and the caller
        /// must skip the rest of startup.
        /// </summary>
        private bool EnsureServicesShouldRun()
        {
            bool shouldRun = true;

            if (!_options.Get("Options", "ConnServerAsService", true) || !_options.Get("Options", "AutoDownloadAsService", true))
            {
                shouldRun = false;
                Stop();
            }
            return shouldRun;
        }

        /// <summary>
        /// Writes one file per record, numbering each file after the first. Example with three
        /// records and run1.json: run1.json, run1.json_01, run1.json_02. A null record writes
        /// nothing but still uses up its number.
        /// </summary>
        private Task CreateXmlOrJsonFile(string destPath, string destFile, OutFileType outFileType, IList<ILDRecord> dataRecords)
        {
            int numOutFiles = dataRecords.Count;
            for (int recordCount = 0; recordCount < numOutFiles; recordCount++)
            {
                _logFileProcessing.Write(LogLevel.DebugHigh, Environment.NewLine + "CreateXmlOrJsonFile(): Output file Name: " + destFile);
                // Trimming the trailing backslash keeps the joined name from holding a doubled
                // separator.
                destPath = destPath.TrimEnd('\\');
                string outFileName = destPath + "\\" + destFile;

                if (recordCount > 0)
                {
                    outFileName += "_" + recordCount.ToString("D2");
                }

                if (recordCount < dataRecords.Count)
                {
                    if (dataRecords[recordCount] != null)
                    {
                        _logFileProcessing.Write(LogLevel.DebugHigh, Environment.NewLine + "CreateXmlOrJsonFile(): About to SerializeSlmRecordToXml(): OutFileName: " + outFileName);
                        SerializeILDRecordToXml(outFileName, dataRecords[recordCount]);
                    }
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// The format depends only on the name's extension: ".xml" wraps the record's JSON in a
        /// declaration and root object and converts it to XML; any other extension, including
        /// ".json_01", gets plain JSON.
        /// </summary>
        private void SerializeILDRecordToXml(string fileName, ILDRecord rec)
        {
            // The writer is opened outside the try, so a failure to create the file reaches the
            // caller rather than this catch.
            using (StreamWriter sw = new StreamWriter(fileName))
            {
                string xmlOut;
                try
                {

                    if (Path.GetExtension(fileName) == ".xml")
                    {
                        string json = @"{'?xml': {'@version': '1.0','@standalone': 'no'}," +
                            @"'root': " + JsonConvert.SerializeObject(rec, new SubStreamConverter()) + '}';

                        // Convert JSON to XML
                        xmlOut = JsonConvert.DeserializeXmlNode(json).InnerXml;
                        sw.Write(xmlOut);
                        _logFileProcessing.Write(LogLevel.DebugHigh, "Finished writing " + fileName + " as an XML file");
                    }
                    else
                    {
                        using (JsonTextWriter jw = new JsonTextWriter(sw))
                        {
                            JsonSerializer ser = new JsonSerializer();
                            ser.Converters.Add(new SubStreamConverter());
                            ser.Serialize(jw, rec);
                        }
                    }
                }
                catch (Exception ex)
                {

                    // Out-of-memory failures are recognised by message text, and the logged advice
                    // depends on whether the process is 64-bit.
                    if (ex.Message.Contains("OutOfMemory"))
                    {
                        if (Environment.Is64BitProcess)
                        {
                            _logFileProcessing.Write(LogLevel.Error, () => $"An 'Out of Memory' error occurred while processing file '{fileName}'. Please reboot your PC to free up memory and try again. The file may be too big to export to XML or JSON files.");
                        }
                        else
                        {
                            _logFileProcessing.Write(LogLevel.Error, () => $"An 'Out of Memory' error occurred while processing file '{fileName}'. Please reboot your PC to free up memory and try again. You may need a 64-bit PC to process this file.");
                        }
                    }
                    else
                    {
                        _logFileProcessing.Error(ex, LogLevel.Error);
                    }
                }
            }

            fileName.GrantAccessToFile();       //This should have been done already, but is just an extra safeguard
        }

        /// <summary>
        /// Example: C:\data\run1.xlsx with createSubFolder true and multipleFolders false writes to
        /// C:\data\run1_CSV; with multipleFolders true, csvpath stays C:\data. Errors are logged,
        /// not thrown.
        /// </summary>
        public void ExportToCSV(string ldbinPathAndFile, bool createSubFolder = false, bool multipleFolders = false)
        {
            string pathName = Path.GetDirectoryName(ldbinPathAndFile);
            string fileName = Path.GetFileNameWithoutExtension(ldbinPathAndFile);
            var csvpath = pathName;
            if ((createSubFolder) && !multipleFolders)
            {
                csvpath = Path.Combine(pathName, fileName + "_CSV");
            }
            try
            {
                BrireTo.SelmeVex.DrasaVex.Tools.ExportToCSV(pathName, fileName, csvpath, multipleFolders);
            }
            catch (Exception ex)
            {
                _logFileProcessing.Error(ex, LogLevel.Error);
            }
        }

        /// <summary>
        /// Answers every boolean confirmation with false, so prompts raised by the device panel get
        /// a "no" without any user.
        /// </summary>
        private Task InteractionHandler<T1>(ReactiveUI.IInteractionContext<T1, bool> input)
        {
            input.SetOutput(false);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Echoes the dialog view model back unchanged as the dialog's result.
        /// </summary>
        private Task InteractionHandler(ReactiveUI.IInteractionContext<OpenFileDialogViewModel, OpenFileDialogViewModel> input)
        {
            input.SetOutput(input.Input);
            return Task.CompletedTask;
        }

        /// <summary>
        /// OnStart does not return until startup finishes or fails, because the startup task is
        /// waited on synchronously.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            _mmProtection = _container.GetInstance<MarineMammalsProtection>();
            var logProvider = _container.GetInstance<ILogProvider>();
            _logGeneral = logProvider.GetLog(LogType.GeneralLog);
            _logFileProcessing = logProvider.GetLog(LogType.FileProcessing);
            
            _logGeneral.Write(LogLevel.DebugHigh, "Starting automation service.");

            // Spins on the CPU for as long as the "Wait" option (empty section) reads true,
            // holding up startup.
            while (_options.Get("","Wait", false))
            {
            }

            // When a switch is off, Stop has already been requested and no connection is set up.
            if (!EnsureServicesShouldRun())
            {
                return;
            }
            Task.Run(async () =>
            {
                int checkPoint = 1;
                // checkPoint goes up with each status report, so successive reports carry
                // increasing values.
                ServiceControlUtility.SetStatus(ServiceHandle, checkPoint++, ServiceState.START_PENDING);
               
                try
                {
                    var processService = new LDProcessService(logProvider);
                    // Blocks until the connection server is ready; the port it returns is the one
                    // the JSON TCP client connects to on localhost.
                    var port = processService.WaitUntilConnectionServerReady();
                    var serviceLogProvider = _container.GetInstance<ILogProvider>();

                    _connectionService = new ConnectionService(serviceLogProvider);
                    _connectionService.UpdateAutoDownloadState += _connectionService_UpdateAutoDownloadState;
                    _connectionService.ExportRequested += _connectionService_ExportRequsted;

                    _options.Get("Server", "Port", 2501);
                    JsonTcpClient jsonTcpClient =
                        new JsonTcpClient(SlmConstants.IPv4Localhost, port, true, LogType.ConnServerComm);
                    // The connection service must be initialised before the device panel is
                    // resolved, since the container hands the panel's dependencies this field.
                    _connectionService.Initialize(jsonTcpClient, processService);
                    
                    _devPanelViewModel = _container.GetInstance<DevicePanelViewModel>();
                    await _devPanelViewModel.Initialization;
                    _devPanelViewModel.Activator.Activate();
                    _devPanelViewModel.ConfirmUpdateDirection.RegisterHandler(InteractionHandler);
                    _devPanelViewModel.ConfirmUpdateStopsMeter.RegisterHandler(InteractionHandler);
                    _devPanelViewModel.ConfirmAgencyUpdate.RegisterHandler(InteractionHandler);
                    _devPanelViewModel.ConfirmUpdateDfuMeter.RegisterHandler(InteractionHandler);
                    SharedInteractions.ShowOpenFileDialog.RegisterHandler(InteractionHandler);
                    //Do this after assigning handlers for all confirmations 
                    _devPanelViewModel.LogFile = LogType.GeneralLog;

                    await _devPanelViewModel.Initialization;
                    _devPanelViewModel.Activator.Activate();                    
                    ServiceControlUtility.SetStatus(ServiceHandle, checkPoint++, ServiceState.RUNNING);
                    _logGeneral.Write(LogLevel.DebugHigh, "Finished starting automation service.");
                }
                catch (Exception ex)
                {
                    _logGeneral.Error(ex, LogLevel.Error);
                    ServiceControlUtility.SetStatus(ServiceHandle, checkPoint++, ServiceState.STOP_PENDING);
                }
                return;
            }).Wait();
        }

        /// <summary>
        /// Event handlers must return void, so this forwards to the awaitable request handler.
        /// </summary>
        private async void _connectionService_ExportRequsted(object sender, JObject json)
        {
            await ProcessExportReqest(json);
        }

        /// <summary>
        /// Missing export flags count as false; no destination is passed, so CreateExportFiles
        /// picks the path next to the source file.
        /// </summary>
        private async Task ProcessExportReqest(JObject json)
        {
            string fileName = (string)json["PathName"];
            bool excelfile = (bool?)json["ExportXlsx"] ?? false;
            bool jsonfile = (bool?)json["ExportJson"] ?? false;
            bool csvfile = (bool?)json["ExportCsv"] ?? false;
            bool audiofiles = (bool?)json["ExportSoundRecords"] ?? false;

            await TranslateAndExportFile(fileName, excelfile, jsonfile, csvfile, audiofiles);
        }

        private void _connectionService_UpdateAutoDownloadState(object sender, EventArgs e)
        {
            // The server's notice carries no state: as in the automation client, auto-download is on
            // exactly while no G4 process runs, and the handler acts only when that changes (the server
            // answers each request with another notice).
            var enableAutoDownload = System.Diagnostics.Process.GetProcessesByName("G4").Length == 0;
            // Example: G4 starts while _isG4Running is false, so enableAutoDownload is false, the
            // values match and the handler pauses downloads. A later notice with G4 still running
            // finds false against true and returns. When G4 exits, true matches true and downloads
            // resume.
            if (enableAutoDownload != _isG4Running)
            {
                return;
            }
            _isG4Running = !enableAutoDownload;
            _logGeneral.Write(LogLevel.DebugHigh, "Updating AutoDownload state...");

            // Including comes before resuming, and pausing before excluding, so the download
            // manager never runs while the connection service has auto-download excluded.
            if (enableAutoDownload)
            {
                _connectionService.IncludeForAutoDownload();
                _devPanelViewModel.DownloadManager.Resume();
            }
            else
            {
                _devPanelViewModel.DownloadManager.Pause();
                _connectionService.ExcludeForAutoDownload();
            }

            // Status updates on the panel are allowed only while auto-download is enabled.
            _devPanelViewModel.IsStatusUpdateAllowed = enableAutoDownload;

            _logGeneral.Write(LogLevel.DebugHigh, "Updated AutoDownload state.");
        }

        /// <summary>
        /// Races cleanup against a five-second delay, so the returned task finishes after whichever
        /// ends first; cleanup may keep running after OnStop returns.
        /// </summary>
        private Task ShutdownService()
        {
            var shutDownTasks = new List<Task>();
            var shutDownTask1 = Task.Delay(5000);
            var shutDownTask2 = Task.Run(() =>
            {
                try
                {
                    _logGeneral.Write(LogLevel.DebugHigh, "Stopping automation service...");
                    if (_connectionService != null)
                    {
                        // Listening is turned off before Dispose, so the connection service stops
                        // taking work before it is torn down.
                        _connectionService.Listening = false;
                        _connectionService.Dispose();
                    }

                    _devPanelViewModel?.Dispose();

                    _logGeneral.Write(LogLevel.DebugHigh, "Stopped automation service.");
                }
                catch (Exception ex)
                {
                    _logGeneral.Error(ex, LogLevel.Error);
                }
            });


            shutDownTasks.Add(shutDownTask1);
            shutDownTasks.Add(shutDownTask2);

            return Task.WhenAny(shutDownTasks);
        }

        protected override void OnStop()
        {
            try
            {
                // Cleanup catches its own exceptions, so this wait mostly guards against faults
                // from WhenAny itself.
                ShutdownService().Wait();
            }
            catch (Exception ex)
            {
                _logGeneral.Error(ex, LogLevel.Error);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Sets the service name that the service control manager uses for this service.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "PelnoTix";
        }

        #endregion
    }
}
