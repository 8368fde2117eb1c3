/*
 * Runs a headless client that registers the application's services in a dependency-injection
 * container, connects to a local connection server, and translates meter data files on request,
 * exporting them as spreadsheet, CSV, JSON and sound-record files. The constructor builds the
 * container, subscribes to messenger payloads and hooks the exit of an already running worker
 * process. Initialize must then be called to create the logs, start the connection service and
 * activate the device panel view model, and ShutdownClient disposes both. Export requests arrive
 * as a TranslateMeterFile messenger payload or as an ExportRequested event; both go through
 * ProcessExportReqest into TranslateAndExportFile, which chains translation, CreateExportFiles and
 * a final log line. Auto-download is switched off while a process named G4 runs and back on when
 * it stops.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SelmeVex.G4.Models;
using BrireTo.SelmeVex.DrasaVex.Utilities;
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
using BrireTo.SDK.LDDialogServiceStd.ViewModels;
using BrireTo.SDK.LDDialogServiceStd.Utilities;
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
using JalbeLix;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace LDAutomationClient
{
    public class LDAutomationClient
    {
        /// <summary>
        /// Assigned only inside the Initialize startup task, so it stays null if that task fails
        /// before resolving it; the checks after the task and in ShutdownClient depend on this.
        /// </summary>
        private IConnectionServiceExt _connectionService;
        private IPersistenceManager _options;
        /// <summary>
        /// Resolved and activated in Initialize; like _connectionService it stays null when startup
        /// fails early, and UpdateAutoDownloadState reads its DownloadManager without a null check.
        /// </summary>
        private DevicePanelViewModel _devPanelViewModel;
        private MarineMammalsProtection _mmProtection;
        /// <summary>
        /// The three logs are null until Initialize fetches them from the log provider, so every
        /// method that writes to them relies on Initialize having run; ServiceProcess_Exited uses a
        /// null-conditional write because the worker process can exit before that.
        /// </summary>
        private BrireTo.SDK.LorvaDex.Utilities.ILogFile _logGeneral;
        private BrireTo.SDK.LorvaDex.Utilities.ILogFile _logInitialization;
        private BrireTo.SDK.LorvaDex.Utilities.ILogFile _logFileProcessing;

        /// <summary>
        /// Shared container from the caller; the constructor configures it with the provider built
        /// from _services, and every later GetService call in this class resolves from that
        /// provider.
        /// </summary>
        private readonly Ioc _container;
        private readonly Process _serviceProcess;
        /// <summary>
        /// Fired once the watched worker process exits, letting the owner of this client end its
        /// run.
        /// </summary>
        private readonly TriggerContainer _exitTrigger;
        private readonly Dictionary<int, ILDConnection> _connections = new();
        private readonly Dictionary<int, IMeterViewModel> _meters = new();
        /// <summary>
        /// Registrations are copied when BuildServiceProvider runs, so entries added through
        /// Services after construction do not reach the already configured container.
        /// </summary>
        private readonly ServiceCollection _services;
        public ServiceCollection Services => _services;
        
        public LDAutomationClient(Ioc container, TriggerContainer exitTrigger)
        {
            _container = container;
            _exitTrigger = exitTrigger;
            _services = new ServiceCollection();

            // Create MVVM DI container
            
            _services.AddSingleton<IFileSystemHelper, FileSystemHelper>();
            _services.AddSingleton<ILdEnvironment, LdEnvironment>();
            _services.AddSingleton<IPlatformUtilities, NullPlatformUtilities>();
            _services.AddSingleton<IPersistenceManager, OptionsFileManager>();
            // RegisterLazy is called right after AddSingleton for the same interface, here and for
            // IJobManager and ILogProvider, and receives the container that is configured further
            // down.
            _services.RegisterLazy<IPersistenceManager>(_container);
            _services.AddSingleton<IAudioStreamFactory, AudioStreamFactory>();
            _services.AddSingleton<IDispatcherHelper, ServiceDispatcherHelper>();
            _services.AddSingleton<IRecycleBin, RecycleBin>();
            _services.AddSingleton<IJobManager, JobManager>();
            _services.RegisterLazy<IJobManager>(_container);
            _services.AddSingleton<ISpartanConnectedDeviceHelper, SpartanConnectedDeviceHelper>();
            _services.AddSingleton<IPathProvider, PathProvider>();
            _services.AddSingleton<ILogProvider, LogProvider>();
            _services.RegisterLazy<ILogProvider>(_container);
            _services.AddSingleton<IHttpClientFactory, HttpClientFactoryPC>();
            _services.AddSingleton<IAutomatedDownloadManager, AutomatedDownloadManager>();
            _services.AddSingleton<IConnectionServiceExt, ConnectionService>();
            // The factory resolves IConnectionServiceExt from the same provider, so both
            // interfaces hand out one shared ConnectionService singleton.
            _services.AddSingleton<IConnectionService>(c => c.GetService<IConnectionServiceExt>());
            _services.AddSingleton<KnownMeterReader>();
            _services.AddSingleton<IModelFactory, ModelFactory>();
            _services.AddSingleton<FileManagerModel>();
            _services.AddSingleton<IRepositoryProvider, RepositoryProvider>();
            _services.AddSingleton<IPortProvider, PortProvider>();
            _services.AddSingleton<IDataStoreProvider, DataStoreProvider>();
            _services.AddSingleton<DevicePanelViewModel>();
            _services.AddSingleton<IDependencyWrapper<IOwnMeterCollection>, DependencyWrapper<IOwnMeterCollection>>();
            _services.AddSingleton<IStartProcess, StartProcess>();
            _services.AddSingleton<IRemoteResourceCache, RemoteResourceCache>();
            _services.AddSingleton<MarineMammalsProtection>();
            _services.AddSingleton<ICommonUtilities, CommonUtilities>();
            _services.AddSingleton<IAsyncConditional, AsyncConditional>();
            _services.AddSingleton<INotes, Notes>();

            // If the 'ServiceProvider' never gets instantiated,
            // re-run this code to debug and check if an exception is thrown in the 'Service' constructor.
            _container.ConfigureServices(_services.BuildServiceProvider());

            // Read immediately after the container is configured; Initialize uses it for the Wait
            // and server port options, and CreateExportFiles for the CSV folder option.
            _options = _container.GetService<IPersistenceManager>();

            // AutomationClient will treat all G4 notifications that are not
            // actual trigger as string messages encoded in json payload.
            WeakReferenceMessenger.Default.Register<MessagePayload>(this, ProcessMessage);

            // The worker service (RalmeNia) that started this client: when it exits, so does the client.
            _serviceProcess = Process.GetProcessesByName("RalmeNia").FirstOrDefault();
            // Exited is raised only when EnableRaisingEvents is true. If no process with that name
            // is running, the null-conditional assignments leave the client without an exit hook;
            // if several exist, only the first match is watched.
            _serviceProcess?.EnableRaisingEvents = true;
            _serviceProcess?.Exited += ServiceProcess_Exited;
        }

        /// <summary>
        /// Last observed presence of the G4 process. It starts false, so the first check in
        /// Initialize changes the auto-download state only when G4 is already running.
        /// </summary>
        private bool IsG4Running { get; set; }

        /// <summary>
        /// Receives every MessagePayload sent through the default messenger; only the
        /// TranslateMeterFile notification carrying a JObject starts an export, any other
        /// notification or payload type is ignored.
        /// </summary>
        private async void ProcessMessage(object other, MessagePayload notificationMessage)
        {
            if (notificationMessage.Notification == "TranslateMeterFile")
            {
                // Support for a json payload that a message can carry
                if (notificationMessage.MessageObj is Newtonsoft.Json.Linq.JObject json)
                {
                    await ProcessExportReqest(json);
                }
            }
        }

        /// <summary>
        /// Translation runs on a task first, then export runs in a continuation, then a final log
        /// line. The returned task completes after all three. A fault of translation or export
        /// reaches the last continuation (previous.Result in the second one rethrows it as an
        /// AggregateException), which logs it; the returned task still completes, as its callers
        /// are async void handlers.
        /// </summary>
        private Task TranslateAndExportFile(string fileToTranslate, bool exportToXlsx, bool exportToJson, bool exportToCsv, bool exportSoundRecords, bool fileWasDownloaded = false, bool automergeHvm100 = false, string destinationPathAndFile = "", bool multipleFolders = false)
        {
            // Get a TranslatorModel to start the translate/extract process

            var exportFileType = ExportFileType.Unknown;
            // These locals are captured by the lambdas below: the first stage fills dataRecords,
            // and the second passes it on and receives xlsxFiles, so the continuation order is
            // what makes each value available to the next stage.
            var validFiles = false;
            TranslatorModel translatorModel;
            IList<ILDRecord> dataRecords = null;
            IList<string> xlsxFiles = null;

            var dbPath = _container.GetService<IDataStoreProvider>();
            var mmPro = _container.GetService<MarineMammalsProtection>();
            // Each call builds its own TranslatorModel from an empty legacy list, the definition
            // files path and the container's data store and marine-mammal services, then hands it
            // to CreateExportFiles for the spreadsheet step.
            translatorModel = new TranslatorModel(new List<ILegacyCompliant>(), GetPathProgData.ConstDefFilesPath, dbPath, mmPro);
            exportFileType = ExportFileType.Unknown;
            // The file type is derived from the path before the task starts; the translation stage
            // and CreateExportFiles both read this one value.
            exportFileType = TranslatorBase.GetExportFileType(fileToTranslate);
            // StartNew queues translation on the current task scheduler and returns at once; the
            // caller's await resumes only after the last continuation has logged.
            return Task<bool>.Factory.StartNew(() =>
            {
                var operationCanceled = false;

                // Factory-setup files skip translation and report success. In that case
                // dataRecords stays null, and CreateExportFiles iterates no records if Xlsx or CSV
                // export is requested.
                if (exportFileType != ExportFileType.ExportFactorySetup)
                {
                    // if this is a multi-file with multiple meterId, this call will return with validFles = True, 
                    // but the files will be handed off to other threads to be translated. 
                    var dontShowCompletionDialogs = false;
                    // exportToXlsx is passed by ref, so the translator can change it before the
                    // export stage reads the captured variable; dontShowCompletionDialogs is a
                    // local whose updated value is not read afterwards.
                    validFiles = translatorModel.TranslateFile(fileToTranslate, exportFileType, out dataRecords, out operationCanceled, ref dontShowCompletionDialogs, ref exportToXlsx, automergeHvm100, false);

                    // The summary line is written only when there is no first record, that is when
                    // dataRecords is null, empty or begins with a null entry.
                    if (dataRecords?.FirstOrDefault() is null)
                    {
                        _logFileProcessing.Write(LogLevel.Info, "...TranslateFile finished: Valid = " + validFiles.ToString() + "  Cancel = " + operationCanceled.ToString());
                    }
                    // Example: a valid file whose translation was cancelled gives true && !true =
                    // false, so the next stage logs that no auxiliary files are exported.
                    return (validFiles && !operationCanceled);
                }
                return true;
            }).ContinueWith(previous =>
            {
                // previous.Result rethrows a translation fault as an AggregateException, which
                // faults this continuation too. The variable first holds the success flag, then
                // CreateExportFiles overwrites it through its out parameter.
                var operationCanceled = previous.Result;
                // Export runs only when translation succeeded, or the file was a factory setup,
                // and at least one of the four export flags is set.
                if (previous.Result && (exportToXlsx || exportToJson || exportToCsv || exportSoundRecords))
                {
                    _logFileProcessing.Write(LogLevel.Info, () => $"Exporting auxiliary files for {fileToTranslate}.");
                    // The returned path replaces the captured destination; when none was given it
                    // becomes the source path with an .xlsx extension.
                    destinationPathAndFile = CreateExportFiles(fileToTranslate, exportToXlsx, exportToJson, exportToCsv, exportSoundRecords, destinationPathAndFile, out xlsxFiles, dataRecords, translatorModel, exportFileType, out operationCanceled, multipleFolders);
                }
                else
                {
                    _logFileProcessing.Write(LogLevel.Info, () => $"No auxiliary files configured to be exported for {fileToTranslate}.");
                }

                return operationCanceled;
            }).ContinueWith(previous =>
            {
                // This continuation runs whatever the earlier outcome, so a fault from either
                // stage ends here as previous.Exception and the returned task still completes
                // normally.
                if (previous.IsFaulted)
                {
                    _logFileProcessing.Error(previous.Exception);
                }
                _logFileProcessing.Write(LogLevel.Info, "Finished processing file: " + fileToTranslate + Environment.NewLine);
            });
        }

        /// <summary>
        /// Create XLSX and NoiseWorks PRO Data files
        /// </summary>
        /// <param name="fileToTranslate"></param>
        /// <param name="exportToXlsx"></param>
        /// <param name="exportToJson"></param>
        /// <param name="exportToCsv"></param>
        /// <param name="exportSoundRecords"></param>
        /// <param name="destinationPathAndFile"></param>
        /// <param name="xlsxFiles"></param>
        /// <param name="dataRecords"></param>
        /// <param name="translatorModel"></param>
        /// <param name="fileType"></param>
        /// <param name="result"></param>
        /// <param name="multipleFolders"></param>
        /// <returns></returns>
        private string CreateExportFiles(string fileToTranslate, bool exportToXlsx, bool exportToJson, bool exportToCsv, bool exportSoundRecords, string destinationPathAndFile, out IList<string> xlsxFiles, IList<ILDRecord> dataRecords, TranslatorModel translatorModel, ExportFileType fileType, out bool result, bool multipleFolders = false)
        {
            // result changes only when CreateTempXlsxFile returns, so a JSON-only or sound-only
            // export always logs Failed at the end.
            result = false;
            xlsxFiles = null;

            if (string.IsNullOrEmpty(destinationPathAndFile))
            {
                // Example: D:\data\run1.ldbin becomes D:\data\run1.xlsx. This path is the base for
                // the JSON, CSV and sound-record names below even when no spreadsheet is written.
                destinationPathAndFile = Path.Combine(Path.GetDirectoryName(fileToTranslate), Path.GetFileNameWithoutExtension(fileToTranslate) + ".xlsx");
            }

            if (exportToXlsx || exportToCsv)
            {
                // Both catch blocks only log, so a failed spreadsheet leaves result false and the
                // JSON, CSV and sound-record steps still run.
                try
                {
                    // Records whose marine-mammal method is ExtractEvents are processed in place before the
                    // spreadsheet is built, so both the Xlsx and the CSV output see the trimmed
                    // data.
                    foreach (var record in dataRecords ?? Enumerable.Empty<ILDRecord>())
                    {
                        if (record is SlmRecord slm)
                        {
                            var processType = _mmProtection.GetMethod(slm);
                            if (processType == ProcessingType.ExtractEvents)
                            {
                                _mmProtection.ProcessMarineMammalsSoundRecords(slm, processType);
                            }
                        }
                    }

                    // The sixth argument is always true here, since this call is reached only when
                    // Xlsx or CSV export was requested.
                    result = translatorModel.CreateTempXlsxFile(fileToTranslate, fileType, dataRecords, out xlsxFiles, false, exportToXlsx || exportToCsv, destinationPathAndFile, false);
                }
                catch (InsufficientMemoryException e)
                {
                    _logFileProcessing.Error(e);
                }
                catch (Exception ex)
                {
                    _logFileProcessing.Write(LogLevel.Error, () => $"{Resources.GIDS_ERROR} {Resources.GIDS_errorWhileExporting}{Environment.NewLine}{ex.Message}{Environment.NewLine}{ex.StackTrace}");
                }
            }

            else
            {
                xlsxFiles = null;    // If data was not downloaded we are not to export to Xlsx. 
            }

            // Create NoiseWorks PRO XML, JSON or GER File 
            if (exportToJson && dataRecords != null && dataRecords.Count > 0)
            {
                // Example: D:\out\run1.xlsx gives folder D:\out and file run1.json; Replace
                // changes every .xlsx in the name, not just the extension.
                var destPath = Path.GetDirectoryName(destinationPathAndFile);
                var destFile = Path.GetFileName(destinationPathAndFile).Replace(".xlsx", ".json");
                if (dataRecords != null)
                {
                    // The returned task is not awaited; CreateXmlOrJsonFile does all its writing
                    // synchronously before returning a completed task.
                    CreateXmlOrJsonFile(destPath, destFile, OutFileType.json, dataRecords);
                }
                else
                {
                    var translateManager = new TranslateManager();
                    var type = BrireTo.SDK.TelvoTec.Base.TranslatorBase.GetTranslateFileType(fileToTranslate);
                    var tup = translateManager.TranslateBinaryData(type, fileToTranslate, false, false, false, false);
                    CreateXmlOrJsonFile(destPath, destFile, OutFileType.json, tup.Item2);
                }
            }

            // Create CSV file from each Data File (xlsx)
            if (exportToCsv && dataRecords is not null)
            {
                // The incoming multipleFolders argument is replaced by the persisted
                // CsvExportMultipleFolders option, default false, before it reaches ExportToCSV.
                multipleFolders = _options.Get<bool>("Options", "CsvExportMultipleFolders", false);
                // createSubFolder is passed as true, so with the option off the CSV output goes to
                // a folder named after the spreadsheet with _CSV appended.
                ExportToCSV(destinationPathAndFile, true, multipleFolders);
            }
            
            // Create Sound Record files 
            if (exportSoundRecords && (dataRecords != null && dataRecords[0] is not null))
            {
                LDAudioPlayer? _audioPlayer = null;
                // Example: D:\out\run1.xlsx turns into D:\out\run1_SR\ below; the trailing
                // backslash makes it a folder path for the sound records.
                var destPath = Path.GetFullPath(destinationPathAndFile);
                var msg = string.Empty;
                destPath = destPath.Replace(".xlsx", "_SR\\");
                if (dataRecords[0] is SlmRecord activeRecord)
                {
                    // Only the first record is considered. For SLM records, audio is saved only in
                    // Slm mode when the model string contains "831". Spartan records are always
                    // saved.
                    if (activeRecord.Mode == InstrumentMode.Slm && activeRecord.Model.Contains("831"))
                    {
                        _audioPlayer = new LDAudioPlayer(activeRecord);
                        msg = "Failed to save SLM audio files";
                    }
                }
                else if (dataRecords[0] is SpartanRecord record)
                {
                    _audioPlayer = new LDAudioPlayer(record);
                    msg = "Failed to save Spartan Audio files";
                }

                // A false result from SaveAllSoundRecords is only logged as a warning and leaves
                // result unchanged.
                if (_audioPlayer is not null && !_audioPlayer.SaveAllSoundRecords(destPath))
                {
                    _logFileProcessing.Write(LogLevel.Warning, () => "Failed to Save " + msg);
                }
            }

            // result reflects the spreadsheet step alone; the JSON, CSV and sound-record steps do
            // not change it.
            var resString = result ? "Success" : "Failed";
            _logFileProcessing.Write(LogLevel.Info, "...CreateTempXlsxFile finished: Result = " + resString);
            return destinationPathAndFile;
        }

        private Task CreateXmlOrJsonFile(string destPath, string destFile, OutFileType outFileType, IList<ILDRecord> dataRecords)
        {
            // Writes one file per record. Record 0 uses destFile as given, and record i appends an
            // underscore and two digits after the whole name: run1.json, run1.json_01,
            // run1.json_02.
            int c = dataRecords.Count;

            for (int i = 0; i < c; i++)
            {
                _logFileProcessing.Write(LogLevel.Info, Environment.NewLine + "CreateXmlOrJsonFile(): Output file Name: " + destFile);
                // Trims trailing backslashes from destPath, so a UNC prefix such as \\server
                // keeps its leading slashes.
                destPath = destPath.TrimEnd('\\');

                string outFileName = destPath + "\\" + destFile;
                if (i > 0)
                    outFileName += "_" + i.ToString("D2");
                // i is always below Count inside the loop; a null record is skipped, leaving a gap
                // in the numbered names.
                if (i < dataRecords.Count && dataRecords[i] is not null)
                {
                    _logFileProcessing.Write(LogLevel.Info, Environment.NewLine + "CreateXmlOrJsonFile(): About to SerializeSlmRecordToXml(): OutFileName: " + outFileName);
                    SerializeILDRecordToXml(outFileName, dataRecords[i]);
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// The format is chosen by extension: only a name ending in .xml is written as XML, so
        /// every file from CreateXmlOrJsonFile, including the numbered ones, is written as JSON.
        /// </summary>
        private void SerializeILDRecordToXml(string fileName, ILDRecord rec)
        {
            using (var swr = new StreamWriter(fileName))
            {
                try
                {
                    if (System.IO.Path.GetExtension(fileName) == ".xml")
                    {
                        // The record is serialized to JSON, wrapped in an object with an ?xml
                        // declaration key and a single root key, and converted by
                        // DeserializeXmlNode, which needs that one root element to build the
                        // document.
                        var xd = "{'?xml': {'@version': '1.0','@standalone': 'no'},'root': " + JsonConvert.SerializeObject(rec, new SubStreamConverter()) + "}";
                        var xm = JsonConvert.DeserializeXmlNode(xd);
                        var xmString = xm.InnerXml;
                        swr.Write(xmString);
                        _logFileProcessing.Write(LogLevel.Info, "Finished writing " + fileName + " as an XML file");
                    }
                    else
                    {
                        // Disposing the JsonTextWriter also closes the StreamWriter beneath it;
                        // the outer using disposes it again, which has no further effect.
                        using (var jwr = new JsonTextWriter(swr))
                        {
                            var js = new Newtonsoft.Json.JsonSerializer();
                            js.Converters.Add(new SubStreamConverter());
                            js.Serialize(jwr, rec);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Out-of-memory failures are recognized by message text and logged with advice
                    // that depends on whether the process is 64-bit; any other exception is logged
                    // as it is.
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
                        _logFileProcessing.Error(ex);
                    }
                }
            }
            // Runs after the writer is closed, also when serialization failed, so a partly written
            // file is passed to GrantAccessToFile as well.
            fileName.GrantAccessToFile();
        }

        /// <summary>
        /// Answers every yes/no confirmation with false, so the headless client declines each
        /// prompt the device panel raises without waiting for a user.
        /// </summary>
        private Task InteractionHandler<T1>(IInteractionContext<T1, bool> input)
        {
            input.SetOutput(false);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns the dialog view model unchanged as the result, so the open-file interaction
        /// completes with its preset values and no user input.
        /// </summary>
        private Task InteractionHandler(IInteractionContext<OpenFileDialogViewModel, OpenFileDialogViewModel?> input)
        {
            input.SetOutput(input.Input);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Enabling includes the connection service before resuming downloads; disabling pauses
        /// downloads before excluding it, the same steps in reverse order.
        /// </summary>
        private void UpdateAutoDownloadState(bool enableAutoDownload)
        {
            _logGeneral.Write(LogLevel.Info, "Updating AutoDownload state...");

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

            // Status updates are allowed only while auto-download is enabled.
            _devPanelViewModel.IsStatusUpdateAllowed = enableAutoDownload;
            _logGeneral.Write(LogLevel.Info, $"Updated AutoDownload state. Enabled: {enableAutoDownload}.", LogOutputType.LogFile | LogOutputType.Console);
        }

        private void ServiceProcess_Exited(object sender, EventArgs e)
        {
            var p = sender as Process;
            if (p != null)
            {
                // The null-conditional write covers an exit that happens before Initialize has
                // created the log.
                _logGeneral?.Write(LogLevel.Info, $"Service {p.Id} exited.", LogOutputType.LogFile | LogOutputType.Console);
                _exitTrigger.Trigger();
            }
        }

        private async void ConnectionService_ExportRequested(object? sender, JObject json)
        {
            // Same path as the messenger route; async void because the event expects a void
            // handler.
            await ProcessExportReqest(json);
        }
        private async Task ProcessExportReqest(JObject json)
        {

            // Support an request that carries a json payload
            var fileToTranslate = (string)json["PathName"];
            // Missing or null flags read as false through the bool? casts; a missing PathName
            // casts to null and is passed on as it is.
            var exportToXlsx = (bool?)json["ExportXlsx"] ?? false;
            var exportToJson = (bool?)json["ExportJson"] ?? false;
            var exportToCsv = (bool?)json["ExportCsv"] ?? false;
            var exportSoundRecords = (bool?)json["ExportSoundRecords"] ?? false;
            // Always called with no download flag, no merge, an empty destination so
            // CreateExportFiles derives one, and multipleFolders false.
            await TranslateAndExportFile(fileToTranslate, exportToXlsx, exportToJson, exportToCsv, exportSoundRecords, false, false, "", false);
        }

        private void ConnectionService_UpdateAutoDownloadState(object sender, EventArgs e)
        {
            // Acts only on a change. Example: G4 starts, true differs from the stored false, and
            // auto-download is disabled; later checks while G4 keeps running do nothing until it
            // stops.
            var isG4Running = Process.GetProcessesByName("G4").ToList().Count != 0;
            if (isG4Running != IsG4Running)
            {
                IsG4Running = isG4Running;
                UpdateAutoDownloadState(!IsG4Running);
            }
        }

        public void Initialize()
        {
            // Must run after the constructor; the logs and _mmProtection resolved here are used by
            // every export path.
            var provider = _container.GetService<ILogProvider>();
            _mmProtection = _container.GetService<MarineMammalsProtection>();
            _logGeneral = provider.GetLog(LogType.GeneralLog);
            _logInitialization = provider.GetLog(LogType.Initialization);
            _logFileProcessing = provider.GetLog(LogType.FileProcessing);
            _logInitialization.Write(LogLevel.Info, "Starting automation client.", LogOutputType.LogFile | LogOutputType.Console);
            // Spins, re-reading the persisted Wait option, until it reads false; with the default
            // false the empty body runs once.
            do { } while (_options.Get<bool>("", "Wait", false));
            // The startup work runs through Task.Run and is blocked on with Wait, so Initialize
            // returns only when it has finished; its exceptions are caught and logged inside, so
            // Wait does not rethrow them.
            Task.Run(async () =>
            {
                try
                {
                    var processService = new LDProcessService(provider);
                    // The value returned once the connection server is ready is handed to the
                    // JsonTcpClient constructor below.
                    var connectionServerReady = processService.WaitUntilConnectionServerReady();

                    _options.Get<int>("Server", "Port", 2501);

                    // Connect to the connection service as early as possible to get potentially connected meters asap
                    var messageChannel = new JsonTcpClient(SlmConstants.IPv4Localhost, connectionServerReady, true, LogType.ConnServerComm);
                    _connectionService = _container.GetService<IConnectionServiceExt>();
                    // Both handlers are attached before Initialize is called on the concrete
                    // service, so they are in place when it starts listening.
                    _connectionService.UpdateAutoDownloadState += ConnectionService_UpdateAutoDownloadState;
                    _connectionService.ExportRequested += ConnectionService_ExportRequested;

                    // Only a ConnectionService instance receives the message channel and process
                    // service here.
                    if (_connectionService is ConnectionService concreteConnectionService)
                    {
                        concreteConnectionService.Initialize(messageChannel, processService, true, false);
                    }

                    _devPanelViewModel = _container.GetService<DevicePanelViewModel>();
                    // The view model is awaited and activated before the interaction handlers are
                    // registered, then awaited and activated a second time after LogFile is set.
                    await _devPanelViewModel.Initialization;
                    _devPanelViewModel.Activator.Activate();
                    // All four confirmations get the handler that answers false.
                    _devPanelViewModel.ConfirmUpdateDirection.RegisterHandler(InteractionHandler<string>);
                    _devPanelViewModel.ConfirmUpdateStopsMeter.RegisterHandler(InteractionHandler<string>);
                    _devPanelViewModel.ConfirmAgencyUpdate.RegisterHandler(InteractionHandler<string>);
                    _devPanelViewModel.ConfirmUpdateDfuMeter.RegisterHandler(InteractionHandler<string>);
                    SharedInteractions.ShowOpenFileDialog.RegisterHandler(InteractionHandler);
                    _devPanelViewModel.LogFile = LogType.GeneralLog;
                    await _devPanelViewModel.Initialization;
                    _devPanelViewModel.Activator.Activate();
                    _logInitialization.Write(LogLevel.Info, "Finished starting automation service.", LogOutputType.LogFile | LogOutputType.Console);
                }
                catch (Exception ex)
                {
                    _logInitialization.Error(ex);
                }
            }).Wait();
            // Both fields are null when startup failed early; otherwise the G4 check runs once to
            // set the starting auto-download state.
            if (_connectionService is not null && _devPanelViewModel is not null)
            {
                ConnectionService_UpdateAutoDownloadState(this, EventArgs.Empty);
            }
        }

        public void ShutdownClient()
        {
            // Assumes Initialize ran, since _logGeneral is written here without a null check.
            _logGeneral.Write(LogLevel.Info, "Stopping automation client...");

            if (_connectionService != null)
            {
                // Listening is turned off before the service is disposed.
                _connectionService.Listening = false;
                _connectionService.Dispose();
            }
            if (_devPanelViewModel is not null)
            {
                _devPanelViewModel.Dispose();
            }
            _logGeneral.Write(LogLevel.Info, "Stopped automation client.");
        }

        /// <summary>
        /// The 'merge enabled' mode will only handle a ldbin file specified in ldbinPathAndFile argument.
        /// Other ldbin files in the same folder will be ignored.
        /// All supported file types are detected and merged appropriately if the source file name pattern is
        /// recognized. Supported report types are Summary Data and Daily Profile.
        /// </summary>
        /// <param name="ldbinPathAndFile"></param>
        /// <param name="createSubFolder"></param>
        /// <param name="multipleFolders"></param>
        public void ExportToCSV(string ldbinPathAndFile, bool createSubFolder = false, bool multipleFolders = false)
        {
            // Example: D:\out\run1.xlsx with createSubFolder true and multipleFolders false gives
            // the output folder D:\out\run1_CSV; with multipleFolders true the output folder stays
            // D:\out.
            var pathName = Path.GetDirectoryName(ldbinPathAndFile);
            var fileName = Path.GetFileNameWithoutExtension(ldbinPathAndFile);
            var outputPath = pathName;

            if (createSubFolder && !multipleFolders)
            {
                outputPath = Path.Combine(pathName, fileName + "_CSV");
            }

            // Failures from the export tool are logged and not rethrown, so callers cannot tell
            // that CSV export failed.
            try
            {
                BrireTo.SelmeVex.DrasaVex.Tools.ExportToCSV(pathName, fileName, outputPath, multipleFolders);
            }
            catch (Exception ex)
            {
                _logFileProcessing.Error(ex);
            }
        }
    }
}
