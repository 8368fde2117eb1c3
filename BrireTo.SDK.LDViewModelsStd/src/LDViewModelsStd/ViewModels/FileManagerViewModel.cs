/*
 * Keeps the file list for one target, either a meter or a collection tab, and drives downloads and
 * deletions for it. Refresh fetches the meter's list into a concurrent cache keyed by token,
 * merges in the locally indexed files and publishes a JArray snapshot as FileList. Downloads run
 * one at a time. The node in _downloadInProgress owns the only open NotifyingFileStream, and
 * further nodes wait in _downloadsToDo. Stream_Written reports progress and Stream_Closed does the
 * post-download work and starts the next queued file, so the queue advances from the stream
 * callbacks rather than from a loop. Per-file updates collect in FileListChanges and are announced
 * in batches by FileListChangesTimer. Export, open and naming options are re-read from the
 * persistence manager before each refresh and after each finished download.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MVVM;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.LDDialogServiceStd.ViewModels;
using BrireTo.SDK.ObviRa.Base;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.ObviRa.Models;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.SyleTo;
using BrireTo.SDK.TelvoTec;
using BrireTo.SDK.TelvoTec.Base;
using BrireTo.SDK.TelvoTec.Interface;
using BrireTo.SDK.TelvoTec.Utilities;
using BrireTo.SDK.LDViewModelsStd.Base;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.ViewModels.FileManagement;
using BrireTo.SDK.LorvaDex.MetaData;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NeoSmart.AsyncLock;
using ReactiveUI;
using LDConstants = BrireTo.SDK.LorvaDex.Core.SlmConstants;

namespace BrireTo.SDK.LDViewModelsStd.ViewModels
{
    /// <summary>
    /// View model behind one file manager list. Its public methods return JObject results with a
    /// "Result" key that callers read as a status string.
    /// </summary>
    public class FileManagerViewModel : ReactiveObservableBase, IFileManagerViewModel
    {
        #region Private Members

        /// <summary>
        /// Assigned only in the constructor, and only for Spartan targets whose meter type is 730
        /// or X21. For every other target it stays null, and the setup import, export and list
        /// methods then return empty JSON instead.
        /// </summary>
        private ISettingsFileIO _settingsFileInteraction;
        /// <summary>
        /// Line separator used only to lay out the multi-line exception messages written to the
        /// general log.
        /// </summary>
        private readonly string CR = Environment.NewLine;
        /// <summary>
        /// Resolved from the Ioc container in the constructor. It is the index of local files that
        /// Search, EnumerateLocalFiles, MergeFiles and the delete methods query and update.
        /// </summary>
        private readonly FileManagerModel _fileManagerModel;
        /// <summary>
        /// True while FileListChangesTimer holds the current batch of FileListChanges. Calls that
        /// arrive meanwhile only add to that batch instead of starting another notification.
        /// </summary>
        private bool _fileListTimerInProgress = false;
        /// <summary>
        /// Set on every call to FileListChangesTimer and cleared once the batch holding the change
        /// is about to be announced.
        /// </summary>
        private bool _newFileListChange = false;
        /// <summary>
        /// Backing field for Downloading. It is set true when a stream is opened in DoDownload, and
        /// false when the queue empties or downloads are cancelled.
        /// </summary>
        private bool _downloading = false;
        /// <summary>
        /// The stream of the file being downloaded right now. The cancel methods close it to stop
        /// the transfer, and then clear it.
        /// </summary>
        private INotifyingStream? _downloadFileStream;
        /// <summary>
        /// Chosen once in the constructor from the target's interface. It is passed to the settings
        /// import so the correct setup format is read.
        /// </summary>
        private readonly DeviceType _deviceType;
        /// <summary>
        /// Batch of JObject snapshots of FileNodes changed since the last notification.
        /// FileListChangesTimer replaces it with a fresh array after raising the change.
        /// </summary>
        private JArray? _fileListChanges = null;
        private JArray? _fileList;
        /// <summary>
        /// The single node whose bytes are being written now, or null when idle. It is claimed and
        /// advanced under lock(_downloadsToDo) or _downloadGate.
        /// </summary>
        private FileNode? _downloadInProgress = null;
        /// <summary>
        /// FIFO of nodes waiting to download. It also serves as the lock object that guards changes
        /// to _downloadInProgress in most paths.
        /// </summary>
        private Queue<FileNode> _downloadsToDo = new Queue<FileNode>();
        /// <summary>
        /// Async-capable lock, used where the code must await while holding it (the failure path of
        /// DownloadWithCause) and in CancelDownload.
        /// </summary>
        private readonly AsyncLock _downloadGate = new AsyncLock();
        private JObject? _lastUpdate = null;
        /// <summary>
        /// The four export flags are reloaded from the "Options" section by
        /// GetExportCheckboxesStates, and again inside Stream_Closed before deciding whether to
        /// send a file for translation.
        /// </summary>
        private bool _exportXlsx;
        private bool _exportJson;
        private bool _exportCsv;
        private bool _exportSoundRecords;
        /// <summary>
        /// When true, a file downloaded with ExtraDownloadOptions is opened once it is indexed,
        /// instead of only being exported.
        /// </summary>
        private bool _openOnDownload;
        /// <summary>
        /// While true, UpdateFileCount ignores incoming counts and Refresh returns the current
        /// FileList without re-enumerating.
        /// </summary>
        private bool _fileOpInProgress = false;
        private bool _useCmdLineFileNames;
        /// <summary>
        /// Loaded by GetG4FileOptions, with the ".##" and "_##" fragments removed from the stored
        /// pattern.
        /// </summary>
        private string _cmdLineFileNamePattern;
        /// <summary>
        /// Source of the meter data root path (ReadMeterDataPathOption) and of the setup folders
        /// for the settings file IO.
        /// </summary>
        private IDataStoreProvider _provder;
        private readonly ILogFile _logGeneral;
        /// <summary>
        /// Most download and refresh tracing goes to this log; exceptions inside the Refresh
        /// continuation go to _logGeneral.
        /// </summary>
        private readonly ILogFile _logAutoDownload;
        /// <summary>
        /// Options store resolved from Ioc. The constructor subscribes to its OptionsChanged event,
        /// so the store holds a reference to this view model for as long as that subscription
        /// exists.
        /// </summary>
        private readonly IPersistenceManager _options;
        /// <summary>
        /// Every local deletion goes through this object. The sendToRecycleBin flag passed through
        /// the delete methods picks between recycling and deleting outright.
        /// </summary>
        private IRecycleBin _recycleBin;

        // Meta Fields
        private bool _addMeta;
        /// <summary>
        /// User, Location, JobDescription and Note are filled by AddMetaToFiles. DoDownload writes
        /// them into a .meta sidecar, or Stream_Closed writes them into the Spartan metadata
        /// record.
        /// </summary>
        private string _user;
        private string _location;
        private string _jobDescription;
        private string _note;

        [JsonIgnore]
        private ConcurrentDictionary<string, FileNode> _fileListCache = new ConcurrentDictionary<string, FileNode>();
        private bool _hasMeter;
        /// <summary>
        /// Shared completion source for concurrent Refresh calls. It is non-null only while a
        /// refresh worker is running, and every caller that arrives meanwhile awaits the same task.
        /// </summary>
        private TaskCompletionSource<JArray>? _tcs;
        /// <summary>
        /// Keeps the StartUpdatesTimer polling loop alive. It also stops a second loop from
        /// starting while one is running.
        /// </summary>
        private bool _keepCheckingStatus;
        /// <summary>
        /// Cause of the most recent DoDownload. Stream_Closed reuses it when it starts the next
        /// queued file, because the stream callback has no cause of its own.
        /// </summary>
        private DownloadCause _lastCause;
        /// <summary>
        /// Starts as an empty object. Each completed refresh replaces it with a node named after
        /// the target's Nickname.
        /// </summary>
        private JObject? _filePath = new JObject();
        /// <summary>
        /// -1 means the count is unknown. UpdateFileCount never stores -1, so once a real count
        /// arrives it can't be reset to unknown that way.
        /// </summary>
        private int _fileCount = -1;
        /// <summary>
        /// Defaults to true until GetG4FileOptions loads the stored "SendFilesToRecycleBin" option.
        /// </summary>
        private bool _enableSendToRecycleBin = true;

        #endregion Private Members

        #region Public Properties

        /// <summary>
        /// Raised by UpdateFileCount when the meter reports more files than before, and by every
        /// TriggerAuto call.
        /// </summary>
        public event EventHandler FileCountChanged;

        /// <summary>
        /// Carries Target.Id. It is raised when Stream_Closed finds the queue empty, and always at
        /// the end of CancelDownloads.
        /// </summary>
        public event EventHandler<int> DownloadsComplete;

        /// <summary>
        /// Carries node.filename, the path relative to MeterRoot, for every stream close, whether
        /// the transfer failed or not.
        /// </summary>
        public event EventHandler<string> FileFinishedDownload;

        /// <summary>
        /// Incremental updates for the view. Consumers read the batch when FileListChangesTimer
        /// raises the property change, before the batch is replaced.
        /// </summary>
        public JArray? FileListChanges
        {
            get { return _fileListChanges; }
            set { this.RaiseAndSetIfChanged(ref _fileListChanges, value); }
        }

        /// <summary>
        /// Full snapshot of the cache, rebuilt by RefreshFileList. Setting it raises the change
        /// that repopulates the bound list.
        /// </summary>
        public JArray? FileList
        {
            get { return _fileList; }
            set { this.RaiseAndSetIfChanged(ref _fileList, value); }
        }

        /// <summary>
        /// Exposes the live ConcurrentDictionary through a read-only interface, so readers see
        /// later additions and removals made by this class.
        /// </summary>
        public IReadOnlyDictionary<string, FileNode> FileListCache
        {
            get { return _fileListCache; }
        }

        /// <summary>
        /// Read-only to callers. DownloadAll uses it to exclude the file already transferring.
        /// </summary>
        public FileNode? DownloadInProgress
        {
            get { return _downloadInProgress; }
        }

        public JObject? FilePath
        {
            get { return _filePath; }
            set { this.RaiseAndSetIfChanged(ref _filePath, value); }
        }

        public JObject? LastUpdate
        {
            get { return _lastUpdate; }
            set { this.RaiseAndSetIfChanged(ref _lastUpdate, value); }
        }

        /// <summary>
        /// Backing for the meter's file count. It is written only through UpdateFileCount or direct
        /// assignment, and DeleteAllFiles re-raises it after a local wipe.
        /// </summary>
        public int FileCount
        {
            get { return _fileCount; }
            set { this.RaiseAndSetIfChanged(ref _fileCount, value); }
        }

        public bool ExportXlsx
        {
            get { return _exportXlsx; }
            set { this.RaiseAndSetIfChanged(ref _exportXlsx, value); }
        }

        public bool ExportJson
        {
            get { return _exportJson; }
            set { this.RaiseAndSetIfChanged(ref _exportJson, value); }
        }

        public bool ExportCsv
        {
            get { return _exportCsv; }
            set { this.RaiseAndSetIfChanged(ref _exportCsv, value); }
        }

        public bool ExportSoundRecords
        {
            get { return _exportSoundRecords; }
            set { this.RaiseAndSetIfChanged(ref _exportSoundRecords, value); }
        }

        public bool OpenOnDownload
        {
            get { return _openOnDownload; }
            set { this.RaiseAndSetIfChanged(ref _openOnDownload, value); }
        }

        /// <summary>
        /// Set by UpdateFileOp. It pauses count updates and refreshes while a file operation runs
        /// on the target.
        /// </summary>
        public bool FileOpInProgress
        {
            get { return _fileOpInProgress; }
            set { this.RaiseAndSetIfChanged(ref _fileOpInProgress, value); }
        }

        public bool EnableSendToRecycleBin
        {
            get { return _enableSendToRecycleBin; }
            // Mirrors the stored "SendFilesToRecycleBin" option for the view. The delete methods
            // take their own sendToRecycleBin argument rather than reading this property.
            set { this.RaiseAndSetIfChanged(ref  _enableSendToRecycleBin , value); }
        }

        public bool UseCmdLineFileNames
        {
            get { return _useCmdLineFileNames; }
            set { this.RaiseAndSetIfChanged(ref _useCmdLineFileNames, value); }
        }

        public string CmdLineFileNamePattern
        {
            get { return _cmdLineFileNamePattern; }
            set { this.RaiseAndSetIfChanged(ref _cmdLineFileNamePattern, value); }
        }

        /// <summary>
        /// Root folder of all meter data. It is set at construction and again whenever the data
        /// folder option changes, and is created on disk if missing.
        /// </summary>
        public DirectoryInfo? MetersRoot { get; private set; }

        /// <summary>
        /// Computed on every read, so a change to MetersRoot or to Target's folder takes effect at
        /// once. Example: MetersRoot "D:\Data" with a meter FolderPath "X-1" gives "D:\Data\X-1". A
        /// non-meter target with Id 0 uses an empty folder path and gets the root itself. The
        /// result is null when Target has no FolderPath or when building the path throws.
        /// </summary>
        public DirectoryInfo? MeterRoot
        {
            get
            {
                // If there is no meter/current tab, return the default machine path
                DirectoryInfo? di = null;
                try
                {
                    string fullPath = "";
                    // A target with no folder path yields null. Callers such as
                    // EnumerateMeterFiles and EnumerateLocalFiles check for null and skip their
                    // work.
                    if (!string.IsNullOrEmpty(Target?.FolderPath) )
                    {
                        // This handles taking the root data directory and appending the folderPath
                        // (which is modeltype-serial) to make the model directory for each model
                        if (Target is MeterViewModelBase)
                        {
                            var id = Target.ParentId;
                            fullPath = Path.Combine(MetersRoot.FullName, Target.FolderPath);
                        }
                        else
                        {
                            var id = Target.Id;
                            // A tab with Id 0 maps onto MetersRoot directly, so its files are the
                            // whole data tree rather than a subfolder.
                            var folderPath = Target.Id != 0 ? Target.FolderPath : "";
                            fullPath = Path.Combine(MetersRoot.FullName, folderPath);
                        }

                        di = new DirectoryInfo(fullPath);
                    }
                }
                catch (Exception e)
                {
                    // The exception is only formatted here. di is still null at that point, so the
                    // property returns null.
                    e.ToFullExceptionString();
                }
                return di;
            }
        }

        public bool AddMeta
        {
            get { return _addMeta; }
            set { this.RaiseAndSetIfChanged(ref _addMeta, value); }
        }

        public string User
        {
            get { return _user; }
            set { this.RaiseAndSetIfChanged(ref _user, value); }
        }

        public string Location
        {
            get { return _location; }
            set { this.RaiseAndSetIfChanged(ref _location, value); }
        }

        public string JobDescription
        {
            get { return _jobDescription; }
            set { this.RaiseAndSetIfChanged(ref _jobDescription, value); }
        }

        public string Note
        {
            get { return _note; }
            set { this.RaiseAndSetIfChanged(ref _note, value); }
        }

        /// <summary>
        /// If this is a meter's file manager, this property points to the meter,
        /// otherwise it points to the tab (window) that the file manager contained in
        /// </summary>
        [JsonIgnore]
        public IHasFiles? Target { get; }

        /// <summary>
        /// Every assignment, even one that leaves the value unchanged, first broadcasts a
        /// "Downloading" message carrying the target's header text, then raises the property change
        /// and logs the new state.
        /// </summary>
        public bool Downloading
        {
            get { return _downloading; }
            private set
            {
                WeakReferenceMessenger.Default.Send<MessagePayload>(
                    new MessagePayload("Downloading", Target?.HeaderText));
                this.RaiseAndSetIfChanged(ref _downloading, value);
                _logAutoDownload.Write(LogLevel.Debug, $"File Manager Downloading marked as {_downloading}");
            }
        }

        /// <summary>
        /// Set once in the constructor, from whether Target derives from MeterViewModelBase.
        /// </summary>
        public bool HasMeter
        {
            get => _hasMeter;
            private set
            {
                this.RaiseAndSetIfChanged(ref _hasMeter, value);
            }
        }

        /// <summary>
        /// Reference to the TranslateManager object. need to use the TranslateManager
        /// for getting the meter data and the external language options
        /// used when translating and creating output reports when a file finishes downloading
        /// </summary>
        public TranslateManager TranslateManager { get; set; } = new TranslateManager();
        /// <summary>
        /// Stamped with local time on each progress write that Stream_Written accepts for the
        /// current download. Readers can use it to tell how long the transfer has been silent.
        /// </summary>
        public DateTime LastDownloadBlockTime { get; private set; }

        #endregion

        #region Constructor

        /// <summary>
        /// The steps run in a fixed order: logs and options are resolved first, then _provder and
        /// Target are set, because ReadMeterDataPathOption needs the provider and the device switch
        /// needs the target. The messenger registration comes last, once every field it may touch
        /// is set.
        /// </summary>
        public FileManagerViewModel(IDataStoreProvider provider, ILogProvider logProvider, IHasFiles target)
        {
            _recycleBin = Ioc.Default.GetService<IRecycleBin>();
            _logGeneral = logProvider.GetLog(LogType.GeneralLog);
            _logAutoDownload = logProvider.GetLog(LogType.Autodownload);
            _options = Ioc.Default.GetService<IPersistenceManager>();
            // Keeps MetersRoot in step with later changes to the data folder option.
            _options.OptionsChanged += _options_OptionsChanged;
            _provder = provider;
            Target = target;
            HasMeter = Target is MeterViewModelBase;
            
            // Needs _provder, which is assigned two lines above. Calling this earlier would
            // dereference a null provider.
            ReadMeterDataPathOption();
            
            _fileManagerModel = Ioc.Default.GetService<FileManagerModel>();

            // Setup the settings interface
            switch (target)
            {
                case ISlmMeterViewModel:
                    _deviceType = DeviceType.Slm;
                    break;
                case IHvm200MeterViewModel:
                    _deviceType = DeviceType.Hvm;
                    break;
                // Only Spartan targets get settings file IO. A Spartan meter type that is neither
                // 730 nor X21 leaves both _deviceType and _settingsFileInteraction at their
                // defaults.
                case ISpartanMeterViewModel<ISpartanMeterModel> m:
                    if (m.Model.MeterType.Is730())
                    {
                        var dirSpartanSetups = provider.GetPathToSetups("spartan");
                        _settingsFileInteraction =
                            new JsonSettingsFileIO(dirSpartanSetups, "Spartan Setup", "sps");
                        _deviceType = DeviceType.Spartan;
                    }
                    else if (m.Model.MeterType.IsX21())
                    {
                        var dirSetups = provider.GetPathToSetups("X21");
                        _settingsFileInteraction =
                            new JsonSettingsFileIO(dirSetups, "X21 Settings", "sls");
                        _deviceType = DeviceType.X21;
                    }
                    break;
                case ICalSirenMeterViewModel:
                    _deviceType = DeviceType.Cal;
                    break;
                default:
                    break;
            }

            // Listen for option changes sent by other parts of the application
            WeakReferenceMessenger.Default.Register<MessagePayload>(this, ProcessMessage);
        }

        #endregion Constructor

        #region Public Methods

        /// <summary>
        /// Serializes the whole info object with Json.NET defaults and overwrites any existing file
        /// at that path.
        /// </summary>
        public static void CreateMetaFile(string metaFilePathName, FileGeneralInfoClass fileGeneralInfo)
        {
            string jsonData = JsonConvert.SerializeObject(fileGeneralInfo);
            File.WriteAllText(metaFilePathName, jsonData);
        }

        /// <summary>
        /// Example: FileCount 5 and incoming 7 raises FileCountChanged, then stores 7. Incoming 3
        /// stores 3 with no event. Incoming -1, or any value while FileOpInProgress is set, is
        /// ignored. The event fires before the new count is stored, so handlers still read the old
        /// FileCount.
        /// </summary>
        public void UpdateFileCount(int fileCount)
        {
            if (-1 != fileCount && FileOpInProgress == false)
            {
                if (fileCount > FileCount)
                {
                    FileCountChanged?.Invoke(this, EventArgs.Empty);
                }
                FileCount = fileCount;
            }
        }

        public void UpdateFileOp(bool fileOp)
        {
            FileOpInProgress = fileOp;
        }

        /// <summary>
        /// With refreshList set, the meter list is fetched again with a forced refresh. The event
        /// is raised either way, which lets listeners start auto-download logic.
        /// </summary>
        public async Task TriggerAuto(bool refreshList)
        {
            if (refreshList)
            {
                await EnumerateMeterFiles(true);
            }
            FileCountChanged?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        /// Parses the metadata being passed to app from the meter side.
        /// </summary>
        /// <param name="info"></param>
        /// <returns>The info object that was passed in</returns>
        public JObject? AddMetaToFiles(JObject? info)
        {
            if (info != null)
            {
                AddMeta = GetValue(info, "AddMeta", false);
                User = GetValue(info, "User", string.Empty);
                Location = GetValue(info, "Location", string.Empty);
                JobDescription = GetValue(info, "JobDescription", string.Empty);

                string noteLine = GetValue<string>(info, "Note", null);
                Note = string.IsNullOrEmpty(noteLine) ? string.Empty : Uri.UnescapeDataString(noteLine)
                    .Replace(@"\r\n", "\r\n")
                    .Replace(@"\n", "\n");
            }
            return info;
        }

        /// <summary>
        /// Returns defaultValue when the key is absent, when the token is JSON null, or when the
        /// conversion throws. Example: "AddMeta": "maybe" fails the bool conversion and gives
        /// false.
        /// </summary>
        private static T GetValue<T>(JObject obj, string key, T defaultValue)
        {
            JToken? value = obj[key];
            T returnValue = defaultValue;

            if (value != null && value.Type != JTokenType.Null)
            {
                try
                {
                    returnValue = value.Value<T>();
                }
                catch { }
            }

            return returnValue;
        }

        /// <summary>
        /// Indexes the directory.
        /// </summary>
        /// <param name="folderPath">The folder path.</param>
        /// <returns>Task for completion</returns>
        public Task<JObject?> IndexDirectory(string folderPath)
        {
            if (Directory.Exists(folderPath))
            {
                // Since full folder indexing can take time, 
                // we need it to happen off in the background. 
                Task.Run(async () =>
                {
                    // wait for IndexDirectory here..
                    await _fileManagerModel.IndexDirectoryRecursively(folderPath);
                });
            }

            return Task.FromResult(new JObject());
        }

        /// <summary>
        /// Merge two MX21 or M730 files together into one file.  Both input files must be on the local computer and fully downloaded
        /// </summary>
        /// <param name="file1">A token representing an MX21 file</param>
        /// <param name="file2">A token representing an MX21 file</param>
        /// <param name="outFile">The name of the file to create.  Meter root folder is added to the path</param>
        /// <returns></returns>
        public async Task<JObject> MergeFiles(string file1, string file2, string outFile)
        {
            JObject result = new JObject();

            try
            {
                if (_fileListCache.ContainsKey(file1) && _fileListCache.ContainsKey(file2))
                {
                    FileNode node1 = _fileListCache[file1];
                    FileNode node2 = _fileListCache[file2];

                    if ((node1.downloadPercent >= 100) && (node2.downloadPercent >= 100))
                    {
                        // Ensures the meter folder exists before the merger writes into it.
                        // Directory.CreateDirectory does nothing when it already exists.
                        Directory.CreateDirectory(MeterRoot.FullName);

                        string inputFile1 = Path.Combine(MeterRoot.FullName, node1.localFileName);
                        string inputFile2 = Path.Combine(MeterRoot.FullName, node2.localFileName);
                        string fileOut = Path.Combine(MeterRoot.FullName, Path.GetFileNameWithoutExtension(outFile) + ".LD7");

                        IFileMerge merge;

                        // Only node1's model is checked. Any model name without "730" goes to the
                        // Mx21 merger.
                        if (!node1.model.Contains("730")) //means MX21
                        {
                            merge = new Mx21FileMerge();
                        }
                        else
                        {
                            merge = new M730FileMerge();
                        }

                        result = await merge.MergeFiles(inputFile1, inputFile2, fileOut);

                        // Refresh the local files

                        await EnumerateLocalFiles();

                        RefreshFileList();

                    }
                    else
                    {
                        result["Result"] = "Failed";
                        result["Message"] = "Input files must both be downloaded";
                    }
                }
                else
                {
                    result["Result"] = "Failed";
                    result["Message"] = "Input file does not exist";
                }
            }
            catch (Exception e)
            {
                string exString = e.ToFullExceptionString();
                result["Result"] = "Failed";
                result["Message"] = "Exception: " + exString;
            }

            return result;
        }

        /// <summary>
        /// Opens the file and exports it to a CSV file
        /// </summary>
        /// <param name="token">The token that identifies the file and meter</param>
        public async Task<JObject> OpenFile(string token)
        {
            return await OpenFileAndExport(token, false);
        }

        /// <summary>
        /// Returns null for a token not in the cache, and throws when TranslateManager is null. On
        /// Windows it hands the file to the translator by message and returns "ProcessingFile" at
        /// once. On other platforms it translates in process and reports Success, Partial Success
        /// or Failure. A cached file that is incomplete or missing on disk is removed from the
        /// index and a refresh runs.
        /// </summary>
        public async Task<JObject> OpenFileAndExport(string token, bool doExport)
        {
            // See if this is running on Windows
            bool isWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

            // Console trace of the platform branch, used to see which open path ran.
            Console.WriteLine($"IS Windows: {isWindows}");
            // On Windows the file goes to the translator by message, while on other platforms it
            // is translated in process below.
            bool runningG4 = isWindows;
            JObject? result = null;

            // Now open the file and do CSV conversion

            if (TranslateManager != null)
            {
                // Only do this if the file exists and is downloaded
                if (_fileListCache.ContainsKey(token))
                {
                    FileNode file = _fileListCache[token];

                    if (file.downloadPercent >= 100 && File.Exists(file.localFileName))
                    {
                        // Translation runs on the thread pool and the method awaits it. An
                        // exception inside is only formatted, so result stays null and the caller
                        // receives null.
                        await Task.Run(async () =>
                        {
                            try
                            {
                                if (runningG4)
                                {
                                    string fileToOpen = file.localFileName;

                                    JObject fileNameJObject = new JObject
                                    {
                                        ["PathName"] = fileToOpen,
                                        ["OpenFile"] = true,
                                        ["CommandLine"] = false,
                                        ["ExportXlsx"] = ExportXlsx && doExport,
                                        ["ExportJson"] = ExportJson && doExport,
                                        ["ExportCsv"] = ExportCsv && doExport,
                                        ["ExportSoundRecords"] = ExportSoundRecords && doExport
                                    };

                                    WeakReferenceMessenger.Default.Send<MessagePayload>(new MessagePayload("TranslateMeterFile", fileNameJObject));

                                    result = new JObject()
                                    {
                                        {"Result", "ProcessingFile"}
                                    };
                                }
                                else
                                {
                                    (var service, var records) = TranslateManager.TranslateBinaryData(TranslatorBase.GetTranslateFileType(file.localFileName),
                                        file.localFileName, false, false, false, false);

                                    // Only the first record is checked. For a SpartanRecord the
                                    // database entry is refreshed from the opened file, because
                                    // the copy indexed at download time can be incomplete.
                                    var record = records.FirstOrDefault();
                                    if (record is SpartanRecord sparRec)
                                    {
                                        // Under some circumstances, the file doesn't have the complete record
                                        // at download time.  In those cases, we'll update the database when it
                                        // opens for viewing
                                        await _fileManagerModel.UpdateOrAddRecord(sparRec, nameof(OpenFileAndExport));
                                        // Set after the database update, so the stored record is
                                        // written before this local path is attached to the
                                        // in-memory record.
                                        sparRec.LocalDataFileName = file.localFileName;
                                    }

                                    if (service.Response == ServiceResponse.Success)
                                    {
                                        WeakReferenceMessenger.Default.Send<MessagePayload>(new MessagePayload("OpenDataFileSuccess", records));
                                        result = new JObject()
                                        {
                                            {"Result", "Success"},
                                            {"Message", service.Message}
                                        };
                                    }
                                    else if (service.Response == ServiceResponse.FinishedWithPartialRecord)
                                    {
                                        // A partial record still opens, but the dialog is awaited
                                        // first, so the view opens only after the user dismisses
                                        // it.
                                        await DialogService.InvokeDialog<MessageDialogViewModel>(
                                            new MessageDialogViewModel()
                                            {
                                                Message = service.Message
                                            }, null);

                                        WeakReferenceMessenger.Default.Send<MessagePayload>(new MessagePayload("OpenDataFileSuccess", records));
                                        result = new JObject()
                                        {
                                            {"Result", "Partial Success"},
                                            {"Message", service.Message}
                                        };
                                    }
                                    else
                                    {
                                        // On failure no OpenDataFileSuccess message is sent. The
                                        // service's Json goes back under "Response" for the caller
                                        // to inspect.
                                        await DialogService.InvokeDialog<MessageDialogViewModel>(
                                            new MessageDialogViewModel()
                                            {
                                                Message = service.Message
                                            }, null);

                                        result = new JObject()
                                        {
                                            {"Result", "Failure"},
                                            {"Response", service.Json},
                                            {"Message", service.Message}
                                        };
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                e.ToFullExceptionString();
                            }
                        });
                    }
                    else
                    {
                        // Remove it from the index if it doesn't exist
                        await _fileManagerModel.RemoveFromDatabase(file.localFileName);
                        await Refresh();
                        result = new JObject()
                            {
                                {"Result", "File not completely downloaded"}
                            };
                    }
                }
            }
            else
            {
                throw new Exception("TranslateManager is not initialized");
            }

            return result;
        }

        /// <summary>
        /// Shows msg in a modal dialog, awaits its closing and returns an empty object.
        /// </summary>
        public async Task<JObject?> ShowMessage(string msg)
        {
            await DialogService.InvokeDialog<MessageDialogViewModel>(new MessageDialogViewModel() { Message = msg, Title = "From JS" }, null);
            return new JObject();
        }

        /// <summary>
        /// Imports a spartan setup and sends it to the meter
        /// </summary>
        /// <param name="title">Title of the setup.  This is the same name as the .sps file</param>
        /// <returns>Spartan setup object</returns>
        public Task<JObject?> ImportSpartanSetup(string title)
        {
            return _settingsFileInteraction?.ImportSpartanSettingsFile(_deviceType, title) ??
                Task.FromResult(new JObject());
        }

        public Task<JArray?> GetSettingsFileList()
        {
            // Returns an empty array for targets without settings file IO.
            return _settingsFileInteraction?.GetSettingsFileList() ??
                Task.FromResult(new JArray());
        }

        public Task<JObject?> ExportSpartanSetup(JObject setup)
        {
            return _settingsFileInteraction?.ExportSettingsFile(setup) ??
                Task.FromResult(new JObject());
        }

        /// <summary>
        /// Searches for files that contain the supplied string
        /// Meter info is optionally included by supplying a JObject
        /// with "model" and "serialnumber" fields.  If neither field
        /// is supplied, there is no meter filter
        /// </summary>
        /// <param name="searchString"></param>
        public async Task<JArray> Search(string searchString)
        {
            JArray resultsList = new JArray();

            try
            {
                var nodes = new List<FileNode>();
                (var model, var sn) = Target is IMeterViewModel vm ? (vm.Model.ModelName, vm.Model.SerialNumber) : ("", "");
                string project = Target is CollectionTabViewModel collectionTab && collectionTab.Id != 0 ? MeterRoot.FullName : "";
                // Same filter values as EnumerateLocalFiles, so a search sees the same subset of
                // the index that the list shows.
                foreach (var node in await _fileManagerModel.GetFileList(model, sn, searchString, project))
                {
                    var fileSum = FileNode.FromFileSummaryJObject(MeterRoot.Name, node as JObject);

                    fileSum.downloaded = fileSum.size;
                    if (_fileListCache.ContainsKey(fileSum.token))
                    {
                        _fileListCache[fileSum.token].Merge(fileSum);
                        fileSum = _fileListCache[fileSum.token];
                    }

                    nodes.Add(fileSum);
                }

                resultsList = JArray.FromObject(nodes);
            }
            catch (Exception e)
            {
                e.ToFullExceptionString();
            }

            return resultsList;
        }

        /// <summary>
        /// Export and G4 options are reloaded on every call. With no target, an active download or
        /// a file operation, the current FileList comes back as a finished task. Otherwise the
        /// first caller creates _tcs and becomes the worker, and later callers get the same task
        /// until the worker completes it.
        /// </summary>
        public Task<JArray?> Refresh(bool forceMeterRefresh = false)
        {
            // Reload the download option values
            GetExportCheckboxesStates();
            GetG4FileOptions();

            Task<JArray?> workTask = Task.FromResult(FileList);

            bool isWorker = false;
            if (Target != null && !Downloading && !FileOpInProgress)
            {
                _logAutoDownload.Write(LogLevel.Debug, $"Good to refresh files from {Target.Id}.");

                // The lock makes the check and creation of _tcs atomic, so two concurrent callers
                // can't both become workers.
                lock (Target)
                {
                    if (_tcs == null)
                    {
                        _tcs = new TaskCompletionSource<JArray>();

                        isWorker = true;
                        workTask = _tcs.Task;
                    }
                    else
                    {
                        _logAutoDownload.Write(LogLevel.Debug, $"Already have refresh from {Target.Id} in progress.");
                        workTask = _tcs.Task;
                    }
                }

                if (isWorker)
                {
                    var subDirName = Target.Nickname;
                    // Broadcast before enumeration starts, carrying the target's Nickname.
                    WeakReferenceMessenger.Default.Send(new MessagePayload("FileListRefresh", subDirName));
                    try
                    {
                        _logAutoDownload.Write(LogLevel.Debug, $"Getting files from {Target.Id}.");

                        // The continuation runs whether meter enumeration succeeded or faulted,
                        // because tsk is not inspected, so local files are still merged after a
                        // meter failure. The returned task is not awaited here. Callers wait on
                        // _tcs instead.
                        EnumerateMeterFiles(forceMeterRefresh).ContinueWith(async (tsk) =>
                        {

                            try
                            { 
                                _logAutoDownload.Write(LogLevel.Debug, $"Got files from {Target.Id}.");

                                // Getting a blank listview because the _fileListCache is empty 
                                // call the Enumerate files outside of the database ending scope of the meter files. 
                                try
                                {
                                    // Must follow the meter enumeration. EnumerateMeterFiles
                                    // clears the cache, and this merge then marks which meter
                                    // files already exist locally and re-adds local-only files.
                                    await EnumerateLocalFiles();
                                }
                                catch (Exception e)
                                {
                                    _logGeneral.Error(e);
                                }

                                FilePath = JObject.FromObject(
                                    new FileNode() { token = subDirName, name = subDirName });

                                RefreshFileList();

                                // Completing the shared task hands every waiting caller the new
                                // FileList. Clearing _tcs afterwards lets the next call start a
                                // fresh refresh.
                                _tcs.SetResult(FileList);
                                _tcs = null;
                            }
                            catch(Exception ex)
                            {
                                _logGeneral.Write(LogLevel.Error,
                                () => $"EXCEPTION in Refresh-ContinueWith(){CR}" +
                                $"     Msg: {ex.Message}{CR}" +
                                $"     StkTrc: {ex.StackTrace}");
                            }
                        });
                    }
                    catch (Exception e)
                    {
                        string exString = e.ToFullExceptionString();

                        _logGeneral.Write(LogLevel.Error,
                            () => $"EXCEPTION in Refresh(){CR}" +
                                  $"     Msg: {e.Message}{CR}" +
                                  $"     StkTrc: {e.StackTrace}");

                        Console.WriteLine(exString);
                        // When starting the enumeration throws synchronously, waiters still get
                        // the current list and the next call can start over.
                        _tcs.SetResult(FileList);
                        _tcs = null;
                    }
                }
            }
            else
            {
                _logAutoDownload.Write(LogLevel.Debug, $"Not going to refresh files from {Target.Id}.");
            }

            return workTask;
        }

        /// <summary>
        /// Projects the cache values into a new JArray. An empty cache gives an empty array rather
        /// than null, so the bound view always has a list to show.
        /// </summary>
        private void RefreshFileList()
        {
            // This will use the contents of the _fileListCache to populate
            //  _filelist JArray in the FileManagerViewModel.  That JArray object is bound to the FileList listview
            // and the file count tally of downloaded files.
            _logAutoDownload.Write(LogLevel.Debug, $"Refreshing file cache for {Target.Id}.");

            try
            {
                // Setting FileList raises the property change that updates the file list view
                FileList = _fileListCache.Count > 0 ? JArray.FromObject(_fileListCache.Values) : new JArray();

                _logAutoDownload.Write(LogLevel.Debug, $"Refreshed file cache for {Target.Id}.");
            }
            catch (System.Exception e)
            {
                string exString = e.ToFullExceptionString();
                _logAutoDownload.Write(LogLevel.Error, $"Error occured while refreshing file cache for {Target.Id}.\n{exString}", LogOutputType.LogFile | LogOutputType.Console);
            }
        }

        /// <summary>
        /// A forced refresh flags the meter model to rebuild its list, and for Spartan models also
        /// resets the model's count to -1. Only IMeterViewModel targets are queried. The cache is
        /// cleared before the new list is read in, so local-only entries stay out until
        /// EnumerateLocalFiles restores them. A null list leaves the cache empty.
        /// </summary>
        private async Task EnumerateMeterFiles(bool forceMeterRefresh = false)
        {
            if (MeterRoot != null)
            {
                var meterFolderPath = MeterRoot.Name;

                if (Target is MeterViewModelBase viewModel
                    && viewModel.Model is MeterModelBase model
                    && forceMeterRefresh)
                {
                    model.IsFileListUpdateNeeded = true;

                    if (model is SpartanMeterModelBase)
                    {
                        model.FileCount = -1;
                    }
                }

                if (Target is IMeterViewModel vm)
                {
                    _logAutoDownload.Write(LogLevel.Debug, () => $"Requesting file list from {Target.Id}. Old list length {_fileListCache.Count}");
                    var filelist = await Target.GetDataFileList();

                    JArray? rawList = filelist;
                    _logAutoDownload.Write(LogLevel.Debug, () => $"File list from {Target.Id} contains {rawList?.Count ?? 0} file entries.");

                    _fileListCache.Clear();

                    if (rawList != null)
                    {
                        // The token passed in is the file name without its extension. FromJObject
                        // extends it with model, serial and start time, and with "-raw" or "-usb"
                        // where they apply.
                        foreach (JObject data in rawList)
                        {
                            string token = Path.GetFileNameWithoutExtension((string)data["name"]);
                            FileNode node = FromJObject(token, vm, data);

                            // If the token isn't empty, and it doesn't already exist in the list
                            // we'll add it
                            if (!string.IsNullOrEmpty(node.token))
                            {
                                // The first node with a given token wins. A later one gets
                                // "(Duplicate)" appended to its token but is never stored, so it
                                // does not appear in the list.
                                if (!_fileListCache.ContainsKey(node.token))
                                {
                                    _fileListCache.AddOrUpdate(node.token, node, (s, n) =>
                                    {
                                        return node;
                                    });
                                }
                                else
                                {
                                    // Duplicates are bad, so mark them
                                    node.token += "(Duplicate)";
                                }
                            }
                        }
                        _logAutoDownload.Write(LogLevel.Debug, () => $"After processing file list from {Target.Id}, file list cache now contains {_fileListCache.Count} files.");
                    }
                }
            }
        }

        /// <summary>
        /// Re-indexes MeterRoot recursively, then reads back the files for this target. Entries
        /// sharing a token collapse to the most recently modified one. Cached entries with no local
        /// file are reset to 0 downloaded when still on the meter, or dropped otherwise. Local
        /// files are merged into matching cache nodes or added with downloaded equal to size.
        /// Example: cache A (on meter) and B (not on meter), local A and C: A is merged, B removed,
        /// C added.
        /// </summary>
        private async Task EnumerateLocalFiles()
        {
            try
            {
                if (MeterRoot != null)
                {
                    _logAutoDownload.Write(LogLevel.Debug, $"Enumerating local files for {Target.Id}.");
                    var subDirName = MeterRoot.Name;

                    // First create a set of fileNodes for each file that is already present or downloaded
                    (var model, var sn) = Target is IMeterViewModel vm ? (vm.Model.ModelName, vm.Model.SerialNumber) : ("", "");
                    string project = Target is CollectionTabViewModel collectionTab && collectionTab.Id != 0 ? MeterRoot.FullName : "";
                    _logAutoDownload.Write(LogLevel.Debug, $"Updating file index for {Target.Id} in {MeterRoot.FullName}.");
                    await _fileManagerModel.IndexDirectoryRecursively(MeterRoot.FullName);
                    _logAutoDownload.Write(LogLevel.Debug, $"Finished file indexing for {Target.Id} in {MeterRoot.FullName}.");
                    _logAutoDownload.Write(LogLevel.Debug, $"Getting file list from index for {Target.Id}.");
                    var localFiles = await _fileManagerModel.GetFileList(model, sn, "", project);
                    _logAutoDownload.Write(LogLevel.Debug, $"Got file list from index for {Target.Id} iterating over the list to merge with the meter's file list.");

                    // Group the files by token so we only keep one entry per LD7/LDBIN file,
                    // picking the most recently modified one
                    var present = localFiles.Select(n => FileNode.FromFileSummaryJObject(subDirName, (JObject)n)).GroupBy(n => n.token)
                        .Select(g => g.OrderByDescending(n => n.localDateModified).First()).ToList()
                        .ToDictionary(n => n.token);
                    // Removing entries while enumerating is allowed here because
                    // ConcurrentDictionary enumeration tolerates concurrent changes.
                    foreach (var file in _fileListCache.Where(p => !present.ContainsKey(p.Key)))
                    {
                        if (_fileListCache.TryGetValue(file.Key, out FileNode existingNode))
                        {
                            if (existingNode.onMeter)
                            {
                                // file.Value and existingNode are the same object. Resetting
                                // downloaded marks a meter file whose local copy has disappeared
                                // as not downloaded.
                                file.Value.downloaded = 0;
                            }
                            else
                            {
                                _fileListCache.TryRemove(file.Key, out FileNode removedNode);
                            }
                        }
                    }

                    foreach ((var token, var newNode) in present)
                    {
                        if (_fileListCache.ContainsKey(token))
                        {
                            _fileListCache[token].Merge(newNode);
                        }
                        else
                        {
                            // A file known only locally is complete as far as this list is
                            // concerned, so its downloaded count equals its size.
                            newNode.downloaded = newNode.size;
                            _fileListCache.AddOrUpdate(token, newNode, (s, n) =>
                            {
                                return newNode;
                            });
                        }
                    }
                    // Lazily built trace that counts files below 100 percent, evaluated only when
                    // debug logging is on.
                    _logAutoDownload.Write(LogLevel.Debug, () => $"{_fileListCache.Count(f => f.Value.downloadPercent < 100)} of {_fileListCache.Count} files not fully downloaded.");
                }
                else
                {
                    _logAutoDownload.Write(LogLevel.Debug, $"Meter root folder not set for {Target.Id}, can't enumerate local files.");
                }
            }
            catch (Exception ex)
            {
                _logAutoDownload.Error(ex);
            }
        }

        /// <summary>
        /// Sets whether to export to XLSX when this file is downloaded
        /// </summary>
        /// <param name="val"></param>
        /// <returns>nothing</returns>
        public JObject? SetExportXlsx(bool val)
        {
            ExportXlsx = val;
            Task.Run(() =>
            {
                _options.Set("Options", "ExportFilesToXlsx", val);
            });
            return new JObject();
        }

        /// <summary>
        /// Sets whether to automatically open a downloaded file in the program
        /// </summary>
        /// <param name="val"></param>
        /// <returns>nothing</returns>
        public JObject? SetOpenOnDownload(bool val)
        {
            // Same pattern as SetExportXlsx: the view updates at once and persistence runs in the
            // background.
            OpenOnDownload = val;
            Task.Run(() =>
            {
                _options.Set("Options", "OpenFilesAfterDownload", val);
            });
            return new JObject();
        }

        /// <summary>
        /// Defaults when nothing is stored: XLSX export on, JSON, CSV and sound-record export off.
        /// </summary>
        public void GetExportCheckboxesStates()
        {
            ExportXlsx = _options.Get("Options", "ExportFilesToXlsx", true);
            ExportJson = _options.Get("Options", "ExportFilesToJson", false);
            ExportCsv = _options.Get("Options", "ExportFilesToCsv", false);
            ExportSoundRecords = _options.Get("Options", "ExportSoundRecords", false);
        }

        /// <summary>
        /// Defaults when nothing is stored: open after download on, send to recycle bin on,
        /// command-line file names off.
        /// </summary>
        public void GetG4FileOptions()
        {
            OpenOnDownload = _options.Get("Options", "OpenFilesAfterDownload", true);
            EnableSendToRecycleBin = _options.Get("Options", "SendFilesToRecycleBin", true);

            UseCmdLineFileNames = _options.Get("Options", "UseCmdLineFileNames", false);
            CmdLineFileNamePattern = _options.Get("Options", "DefaultAudioSaveFileName", "");
            // Drops the "##" placeholders together with their separator. Example: "Run_##.wav"
            // becomes "Run.wav".
            CmdLineFileNamePattern = CmdLineFileNamePattern.Replace(".##", "").Replace("_##", "");
        }

        /// <summary>
        /// Downloads all files from the meter
        /// </summary>
        /// <returns>whether the command worked</returns>
        public async Task<JObject> DownloadAll()
        {
            JObject result = new JObject();
            FileNode[] toDownload = FileListCache.Values
                .Where(f => (f.downloadPercent < 100) && (f != DownloadInProgress)).ToArray();

            if (toDownload.Any())
            {
                // Start the downloading of the first file immediately, this
                // will block the UI for a second while the meter is queried for more info
                if (Target is IMeterViewModel m && m.Model.Connection.IsConnected)
                {
                    // Queuing all but the first under the lock ensures the first Download call
                    // finds them queued when its transfer ends and the queue advances.
                    lock (_downloadsToDo)
                    {
                        foreach (FileNode file in toDownload.Skip(1))
                        {
                            _downloadsToDo.Enqueue(file);
                        }
                    }

                    await Download(toDownload.First().token, false);
                }
            }

            result["Result"] = "Success";

            return result;
        }

        /// <summary>
        /// Opens containing folder
        /// </summary>
        // ReSharper disable once UnusedMember.Global
        public Task<JObject> OpenInFolder(string token)
        {
            if (FileListCache.ContainsKey(token))
            {
                var file = FileListCache[token];
                Console.WriteLine("Opening Containing Folder " + file.localFileName);
                WeakReferenceMessenger.Default.Send(new MessagePayload("OpenContainingFolder", file.localFileName));
            }

            var result = new JObject() { ["Result"] = "Opening" };
            return Task.FromResult(result);
        }

        /// <summary>
        /// Defaults of 100.0 and false apply when no chart settings are stored.
        /// </summary>
        public JObject GetSavedLimitLevel()
        {
            return new JObject()
            {
                {"LimitLevel", _options.Get("ChartSettings", "LimitLevel", 100.0)},
                {"HasLimitLevel", _options.Get("ChartSettings", "HasLimitLevel", false)}
            };
        }

        /// <summary>
        /// Downloads a single file from the current target
        /// </summary>
        /// <returns>whether the command worked</returns>
        public async Task<JObject> Download(string token, bool extraDownloadOptions, bool addMeta = true)
        {
            return await DownloadWithCause(token, extraDownloadOptions, addMeta, DownloadCause.Manual);
        }
        
        /// <summary>
        /// Possible results: "Token does not represent a file", "Already Downloaded", "Enqueued",
        /// or whatever DoDownload returns for a transfer started now. If the current transfer
        /// throws, the queue moves on to the next file under the async lock. An exception outside
        /// that path is only written to the console, and the method returns null.
        /// </summary>
        public async Task<JObject> DownloadWithCause(string token, bool extraDownloadOptions, bool addMeta = true, DownloadCause cause = DownloadCause.Manual)
        {
            _logAutoDownload.Write(LogLevel.Debug, "Wanting to download " + token + ".");

            JObject result = null;

            try
            {
                if (_fileListCache.ContainsKey(token))
                {
                    FileNode file = _fileListCache[token];

                    // Don't break a fully downloaded file down into a smaller one
                    if (file.downloadPercent < 100)
                    {
                        // Clearing canceled lets a file cancelled earlier be requested again. The
                        // option flags are stored on the node because Stream_Closed reads them
                        // after the transfer.
                        file.canceled = false;
                        file.ExtraDownloadOptions = extraDownloadOptions;
                        file.AddMeta = addMeta;
                        bool newDownload = false;

                        // Claiming the free slot and queuing happen under the same lock, so two
                        // callers can't both see an idle slot and start two streams.
                        lock (_downloadsToDo)
                        {
                            _logAutoDownload.Write(LogLevel.Debug, "Downloading " + token + ".");
                            if (_downloadInProgress == null)
                            {
                                newDownload = true;
                                _downloadInProgress = file;
                                _logAutoDownload.Write(LogLevel.Debug, "Downloading " + token + " next.");
                            }
                            else
                            {
                                // The same token is queued at most once. Repeat requests still
                                // mark the node as downloading and report "Enqueued".
                                if (!_downloadsToDo.Any(f => f.token == file.token))
                                {
                                    _logAutoDownload.Write(LogLevel.Debug, "Enquing " + token + " for download.");
                                    _downloadsToDo.Enqueue(file);
                                }
                                else
                                {
                                    _logAutoDownload.Write(LogLevel.Debug, token + " already enqued for download.");
                                }
                                file.downloading = true;
                                result = new JObject()
                                {
                                    {"Result", "Enqueued"}
                                };
                            }
                        }

                        if (newDownload)
                        {
                            try
                            {
                                result = await DoDownload(file, cause);
                            }
                            catch (Exception e)
                            {
                                e.ToFullExceptionString();
                                result = new JObject()
                                {
                                    {"Result", "Failed"}
                                };

                                // The async lock is used because this block awaits DoDownload, and
                                // C# forbids await inside a lock statement.
                                using (await _downloadGate.LockAsync())
                                {
                                    // If we failed, move on to the next file
                                    if (_downloadInProgress == file)
                                    {
                                        if (_downloadsToDo.Count > 0)
                                        {
                                            _downloadInProgress = _downloadsToDo.Dequeue();
                                            result = await DoDownload(_downloadInProgress, cause);
                                        }
                                        else
                                        {
                                            _downloadInProgress = null;
                                            Downloading = false;
                                        }
                                    }
                                }
                            }
                        }

                        //Update the view
                        if (FileListChanges == null)
                        {
                            FileListChanges = new JArray();
                        }
                        FileListChanges.Add(JObject.FromObject(file));
                        // Started without awaiting. The call only schedules a batched property
                        // change for FileListChanges.
                        FileListChangesTimer();
                    }
                    else
                    {
                        _logAutoDownload.Write(LogLevel.Debug, token + " has already been downloaded.");

                        result = new JObject()
                        {
                            {"Result", "Already Downloaded"}
                        };
                    }
                }
                else
                {
                    _logAutoDownload.Write(LogLevel.Debug, token + " isn't a file.");
                    result = new JObject()
                    {
                        {"Result", "Token does not represent a file"}
                    };
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToFullExceptionString());
            }
            return result;
        }

        /// <summary>
        /// A downloaded file that exists on disk is opened at once, with exports if
        /// extraDownloadOptions is set. Otherwise ForceOpen makes Stream_Closed open it after
        /// indexing even when OpenOnDownload is off. The download always runs with extra options
        /// on, so that open step is reached.
        /// </summary>
        public async Task<JObject> DownloadAndOpen(string token, bool extraDownloadOptions, bool addMeta = true)
        {
            _logAutoDownload.Write(LogLevel.Debug, "DownloadAndOpen requested for " + token + ".");

            JObject result;
            if (_fileListCache.ContainsKey(token))
            {
                FileNode file = _fileListCache[token];
                if ((file.downloadPercent >= 100) && File.Exists(file.localFileName))
                {
                    _logAutoDownload.Write(LogLevel.Debug, token + ": already downloaded, you shouldn't have made a call to DownloadAndOpen!");
                    // If the file is already downloaded, just open it.
                    result = await OpenFileAndExport(token, extraDownloadOptions);
                }
                else
                {
                    _logAutoDownload.Write(LogLevel.Debug, token + ": downloading with forced auto-open.");
                    file.ExtraDownloadOptions = true;
                    file.ForceOpen = true;
                    result = await DownloadWithCause(token, true, addMeta);
                }
            }
            else
            {
                _logAutoDownload.Write(LogLevel.Debug, token + " is not a valid file.");
                result = new JObject()
                {
                    {"Result", "Token does not represent a file"}
                };
            }
            return result;
        }

        /// <summary>
        /// Not intended for public use.  Performs the actual file download operation.
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        private async Task<JObject> DoDownload(FileNode file, DownloadCause cause)
        {
            // Hold this in a class level variable, so the next queued
            // download can use it once this one finishes
            _lastCause = cause;

            JObject result;

            if (Target is IMeterViewModel mvm)
            {
                // These are filenames/paths that are relative to the file manager (foldername/modelname-serialnumber are not included at this point)
                // Example: file: J0AE8NID.LD7
                //          file.filename: CollectionTabViewModel-Long.File.Name.Path.File-1/J0AE8NID.LD7
                file.filename = CreateDownloadPath.GenerateDownloadFileName(
                    mvm.FolderPath,
                    mvm.Model.MeterType.ToString(),
                    mvm.Model.SerialNumber,
                    file.name,
                    Path.GetExtension(file.filename),
                    file.startDate,
                    file.storage); 

                // From here localFileName holds the full path. Stream_Written compares the
                // stream's name against it to accept progress.
                file.localFileName = Path.Combine(MeterRoot.FullName, file.filename);
                string fileSaveToPath = file.localFileName;

                _logAutoDownload.Write(LogLevel.Debug, () => $"Downloading {file.token} to {fileSaveToPath}.");

                // Requires both the global AddMeta flag, filled from meter metadata, and the
                // node's own AddMeta request from DownloadWithCause.
                if (AddMeta && file.AddMeta && !(Target is ISpartanMeterViewModel<ISpartanMeterModel>))
                {
                    string metafileName =
                        Path.Combine(Path.GetDirectoryName(fileSaveToPath),
                            Path.GetFileNameWithoutExtension(fileSaveToPath) + ".meta");

                    FileGeneralInfoClass fileGeneralInfo = new FileGeneralInfoClass()
                    {
                        User = User,
                        Location = Location,
                        JobDescription = JobDescription,
                        Note = Uri.UnescapeDataString(Note),
                        SerialNumber = mvm.Model.SerialNumber,
                        Model = mvm.Model.ModelName,
                        FirmwareVersion = mvm.Model.FirmwareVersion
                    };

                    CreateMetaFile(metafileName, fileGeneralInfo);
                }

                // DateTime.Parse throws on an unparsable dateCreated. The exception reaches the
                // caller's catch before any stream is opened.
                double epochTime = (DateTime.Parse(file.dateCreated) - LDConstants.Epoch).TotalSeconds;
                ulong fileSize = 0;

                // The size of an existing partial file decides whether more bytes remain. Example:
                // size 5000 with 2000 local leaves 3000 to fetch. With 5000 local the file counts
                // as already downloaded.
                if (File.Exists(fileSaveToPath))
                {
                    FileInfo info = new FileInfo(fileSaveToPath);
                    fileSize = (ulong)info.Length;

                    // Clear the metadata if we're downloading again
                    if (Path.GetExtension(fileSaveToPath).ToLower() == ".ldbin")
                    {
                        TranslatorBase trans = new SlmTranslator(true);
                        trans.ClearExistingMetadata(fileSaveToPath);
                    }
                }

                if ((file.onMeter) &&
                    (file.size > fileSize) &&
                    !file.canceled)
                {
                    // Downloading file because there is more data to download
                    _logAutoDownload.Write(LogLevel.Debug, $"{file.size - fileSize} bytes still to download for {file.token}.");

                    // OpenOrCreate keeps the existing bytes of a partial file. The handlers
                    // attached below are detached again in Stream_Closed.
                    var stream = new NotifyingFileStream(fileSaveToPath, FileMode.OpenOrCreate,
                        FileAccess.ReadWrite, FileShare.ReadWrite);
                    stream.NotifyWrite += Stream_Written;
                    stream.NotifyClose += Stream_Closed;
                    _downloadFileStream = stream;


                    file.downloading = true;
                    Downloading = true;
                    // From here on, progress and completion arrive through Stream_Written and
                    // Stream_Closed on this stream. Stream_Closed, not this method, moves the
                    // queue forward.
                    result = await Target.StartFileDownload(file.name, file.type,
                        file.storage, stream, cause);

                    RefreshFileList();
                }
                else
                {
                    if (false == file.onMeter)
                    {
                        _logAutoDownload.Write(LogLevel.Debug, $"{file.token} not on {Target.Id}.");
                        result = new JObject()
                        {
                            {"Result", "File not on meter"}
                        };
                    }
                    else
                    {
                        // The local copy is at least as large as the meter's, so its size is
                        // recorded as downloaded.
                        file.downloaded = fileSize;
                        _logAutoDownload.Write(LogLevel.Debug, $"{file.token} already downloaded (size: {file.size}, downloaded: {fileSize}.");
                        result = new JObject()
                        {
                            {"Result", "File already downloaded"}
                        };
                    }

                    file.downloading = false;

                    // The skip path moves the queue itself, because no stream will close for this
                    // file. The next DoDownload is started without awaiting and with the same
                    // cause.
                    lock (_downloadsToDo)
                    {
                        //Skip to the next download
                        if (_downloadsToDo.Count > 0)
                        {
                            _downloadInProgress = _downloadsToDo.Dequeue();
                            _ = DoDownload(_downloadInProgress, cause);
                        }
                        else
                        {
                            _logAutoDownload.Write(LogLevel.Debug, $"Done downloading from {Target.Id}");
                            _downloadInProgress = null;
                            Downloading = false;
                        }
                    }

                    if (FileListChanges == null)
                    {
                        FileListChanges = new JArray();
                    }
                    FileListChanges.Add(JObject.FromObject(file));
                    FileListChangesTimer();
                }
            }
            else
            {
                _logAutoDownload.Write(LogLevel.Debug, $"Not connected to {Target.Id}");
                result = new JObject()
                {
                    {"Result", "Unable to download without a meter"}
                };
            }

            return result;
        }

        /// <summary>
        /// Detaches both handlers first, so a stream reports into this instance only once. The node
        /// is whatever holds the slot at close time. The failure branch shows a dialog for
        /// DownloadNotAllowed or re-queues up to three retries. The success branch runs export,
        /// open and indexing work. The finally block always advances the queue and records the
        /// final size.
        /// </summary>
        private void Stream_Closed(object sender, FileEventArgs e)
        {
            if (sender is INotifyingStream file)
            {
                file.NotifyWrite -= Stream_Written;
                file.NotifyClose -= Stream_Closed;

                FileNode node = _downloadInProgress;
                try
                {
                    _logAutoDownload.Write(LogLevel.Debug, $"{node.name} closed with a length of {node.downloaded}.");
                    // The file's creation time is set from the node's start time, counted from the
                    // same epoch constant used in DoDownload.
                    FileInfo local = new FileInfo(node.localFileName)
                    {
                        CreationTimeUtc = LDConstants.Epoch.AddSeconds(node.startDate)
                    };
                    // Shifts the stamp by the local UTC offset so the local reading equals the
                    // meter's start time. Example at UTC-5: after setting T, CreationTime reads
                    // T-5h, the difference is +5h, and the UTC value becomes T+5h, whose local
                    // reading is T.
                    local.CreationTimeUtc += local.CreationTimeUtc - local.CreationTime;

                    bool windows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

                    if (e.Failed)
                    {
                        // A refusal from the meter is shown to the user and not retried. The
                        // dialog runs without being awaited.
                        if (e.Cause == FileEventCause.DownloadNotAllowed)
                        {
                            _logAutoDownload.Write(LogLevel.Debug, $"Downloading is not allowed at this time, try again later.");

                            MessageDialogViewModel message = new MessageDialogViewModel();
                            message.Button = LDMessageBoxButton.OK;
                            message.Title = Resources.GIDS_DownloadFailed;
                            message.Message = e.Message;
                            message.DontShowType = DontShowList.ConnectionIssues;
                            node.downloading = false;

                            DialogService.InvokeDialog<MessageDialogViewModel>(message, null).SafeFireAndForget();
                        }
                        else
                        {
                            // Tries counts failures. Failures 1 to 3 re-queue the node, and the
                            // fourth gives up. Example: with an empty queue, the re-queued node is
                            // dequeued at once in the finally block, so the retry starts
                            // immediately.
                            node.Tries++;
                            if (node.Tries <= 3)
                            {
                                _logAutoDownload.Write(LogLevel.Debug, $"Retrying to download {node.name} since it failed at {node.downloadPercent}%.");

                                lock (_downloadsToDo)
                                {
                                    // queue it up again to retry the download
                                    _downloadsToDo.Enqueue(node);
                                }
                            }
                            else
                            {
                                _logAutoDownload.Write(LogLevel.Debug, $"Giving up trying to download " + node.name + ".");
                            }
                        }
                    }
                    else
                    {
                        node.downloading = false;
                        
                        // See what options to open are enabled
                        ExportXlsx = _options.Get("Options", "ExportFilesToXlsx", true);
                        ExportJson = _options.Get("Options", "ExportFilesToJson", false);
                        ExportCsv = _options.Get("Options", "ExportFilesToCsv", false);
                        ExportSoundRecords = _options.Get("Options", "ExportSoundRecords", false);

                        _logAutoDownload.Write(LogLevel.Debug,
                            $"Performing post download operations on " + node.name + ".");

                        if (node.downloadPercent >= 100)
                        {
                            // Spartan files get a metadata record written beside the downloaded
                            // file after the transfer, rather than a .meta sidecar before it. The
                            // user fields are copied only when AddMeta is on.
                            if (Target is ISpartanMeterViewModel<ISpartanMeterModel>)
                            {
                                // We're going to write the meta data file myself for vMAE,
                                // since the version is wrong from the meter, we have to hardcode the one I want
                                SpartanMetaRecord meta = new SpartanMetaRecord();
                                meta.Version = meta.AppVersion;
                                meta.Issue20389 = true;

                                // Only add if the user wants to
                                if (AddMeta)
                                {
                                    // Set the fields based on the general info from the meter
                                    meta.GeneralBlock.GeneralInfo.User = User;
                                    meta.GeneralBlock.GeneralInfo.JobDescription = JobDescription;
                                    meta.GeneralBlock.GeneralInfo.Location = Location;
                                    meta.GeneralBlock.GeneralInfo.Note = Note;
                                }
                                meta?.WriteToFile(node.localFileName);
                            }

                            // Index the file once it's fully downloaded
                            _fileManagerModel.IndexFile(new FileInfo(node.localFileName))
                                .ContinueWithAsync(async () =>
                                {
                                    // Opening requires the node's extra options and either the
                                    // stored open setting or ForceOpen from DownloadAndOpen.
                                    // ForceOpen is cleared afterwards so later downloads of this
                                    // node don't reopen it.
                                    if (node.ExtraDownloadOptions && (OpenOnDownload || node.ForceOpen))
                                    {
                                        // Refresh the node for the final indexed values
                                        _fileListCache[node.token] = node;

                                        // Since we don't want to export, just open it to show in the UI
                                        await OpenFileAndExport(node.token, true);
                                        node.ForceOpen = false;
                                    }
                                    else
                                    {
                                        // Only send the file for translation if an export is enabled
                                        if (ExportXlsx || ExportJson || ExportCsv || ExportSoundRecords)
                                        {
                                            SendDownloadFinishedMsg(node);
                                        }
                                    }
                                }).SafeFireAndForget();
                        }
                    }
                }
                finally
                {
                    // After any error or success, no matter what.  Done at the "last step" always,
                    // this allows us to retry this file if it has another chunk of data to download
                    lock (_downloadsToDo)
                    {
                        // Continue downloading at least
                        _logAutoDownload.Write(LogLevel.Debug, $"Got lock to be set for {Target.Id}.");
                        if (_downloadsToDo.Count > 0)
                        {
                            _logAutoDownload.Write(LogLevel.Debug, $"Proceeding to download next file (of {_downloadsToDo.Count}) for {Target.Id}.");
                            _downloadInProgress = _downloadsToDo.Dequeue();
                            // The cause is the one stored by the last DoDownload, because a stream
                            // close carries none of its own.
                            _ = DoDownload(_downloadInProgress, _lastCause);
                        }
                        else
                        {
                            _logAutoDownload.Write(LogLevel.Debug, $"No more files to download from {Target.Id}.");
                            _downloadInProgress = null;
                            DownloadsComplete?.Invoke(this, Target.Id);
                            Downloading = false;
                        }
                    }

                    // Turn back on live data updates if it's applicable
                    if (!Downloading)
                    {
                        if (Target is ISpartanMeterViewModel<ISpartanMeterModel> spartanMeterVm)
                        {
                            if (spartanMeterVm.IsActive)
                            {
                                spartanMeterVm.StartLiveDataUpdates().SafeFireAndForget();
                            }
                        }
                    }

                    //Update the view
                    if (FileListChanges == null)
                    {
                        FileListChanges = new JArray();
                    }
                    FileFinishedDownload?.Invoke(this, node.filename);

                    // The final size comes from the close event. localFileName is rebuilt from the
                    // relative filename, and the node is stored back into the cache before
                    // FileList is republished.
                    node.downloaded = (ulong)e.Size;
                    // localFileName is set to the full path under the meter root, so later
                    // existence checks and opens find the downloaded file.
                    node.localFileName = Path.Combine(MeterRoot.FullName, node.filename);
                    FileListChanges.Add(JObject.FromObject(node));
                    FileListChangesTimer();
                    _fileListCache[node.token] = node;
                    RefreshFileList();

                    _logAutoDownload.Write(LogLevel.Debug, $"Successfully finished closing {node.name} (from {Target.Id}.");
                }
            }
        }

        /// <summary>
        /// Sends the file to the translator for export only. OpenFile false with CommandLine true
        /// asks for the enabled formats without displaying the file.
        /// </summary>
        private void SendDownloadFinishedMsg(FileNode node)
        {
            var fileNameJObject = new JObject
            {
                ["PathName"] = node.localFileName,
                ["OpenFile"] = false,
                ["CommandLine"] = true,
                ["ExportXlsx"] = ExportXlsx,
                ["ExportJson"] = ExportJson,
                ["ExportCsv"] = ExportCsv,
                ["ExportSoundRecords"] = ExportSoundRecords
            };

            WeakReferenceMessenger.Default.Send(
                new MessagePayload("TranslateMeterFile", fileNameJObject));
        }

        /// <summary>
        /// Ignores writes from any stream other than the current download's file. The node's
        /// downloaded count is replaced with the event's size on each write. A snapshot is queued
        /// only when the whole-number percentage moves, for example from 41 to 42, so small writes
        /// don't flood the view.
        /// </summary>
        private void Stream_Written(object sender, FileWriteEventArgs e)
        {
            if (sender is INotifyingStream file)
            {
                // Ensure that the file that is being written is the one
                // we are currently downloading
                if ((_downloadInProgress != null) && (file.Name == _downloadInProgress.localFileName))
                {
                    FileNode node = _downloadInProgress;
                    int oldPerc = node.downloadPercent;
                    node.downloaded = (ulong)e.Size;

                    // Update the view
                    if (FileListChanges == null)
                    {
                        FileListChanges = new JArray();
                    }

                    // Only update the view if the percentage has changed
                    // so we don't send out too many property updates to the UI
                    if (oldPerc != node.downloadPercent)
                    {
                        FileListChanges.Add(JObject.FromObject(node));
                        FileListChangesTimer();
                    }
                    LastDownloadBlockTime = DateTime.Now;
                    _logAutoDownload.Write(LogLevel.DebugHigh, () => $"Wrote {e.Size} bytes ({node.downloadPercent}%) to {file.Name}.");
                }
            }
        }

        /// <summary>
        /// Only a data folder change matters here. MetersRoot is re-read so MeterRoot resolves
        /// under the new folder from now on.
        /// </summary>
        private void _options_OptionsChanged(object sender, OptionChangeType e)
        {
            if (e == OptionChangeType.DataFolder)
            {
                ReadMeterDataPathOption();
            }
        }

        /// <summary>
        /// Creates the root folder if it is missing, so later path building and indexing don't fail
        /// on an absent directory.
        /// </summary>
        private void ReadMeterDataPathOption()
        {
            string metersDataRootPath = _provder.GetPathProvider().GetPathToMeterData();
            MetersRoot = new DirectoryInfo(metersDataRootPath);
            if (!MetersRoot.Exists)
            {
                MetersRoot.Create();
            }
        }

        /// <summary>
        /// Batches view notifications. The first caller claims the batch, stamps
        /// Target.LastDownloadTimeStamp and, for an active Spartan meter, stops live data and
        /// starts the watcher that restarts it. It then waits 100 ms so more changes can land in
        /// the same array. After that it raises FileListChanges once and swaps in a fresh array.
        /// The one-second delay runs after the flag is released, so it doesn't hold back the next
        /// batch.
        /// </summary>
        private async Task FileListChangesTimer()
        {
            // New file for download changes in progress
            _newFileListChange = true;

            if (!_fileListTimerInProgress)
            {
                _fileListTimerInProgress = true;

                // Tell the system that files were updated
                if (_newFileListChange)
                {
                    _newFileListChange = false;
                    Target.LastDownloadTimeStamp = DateTime.Now;

                    // If it's a meter file manager, turn off the meter's
                    // live data updates while a file download is running,
                    // which makes the download progress page much more responsive
                    if (Target is IMeterViewModel meterVM)
                    {
                        if (meterVM.Model is SpartanMeterModelBase meterModel)
                        {
                            if (meterVM.Model.IsActiveMeter)
                            {
                                await meterModel.StopLiveDataUpdates();
                                StartUpdatesTimer();
                            }
                        }
                    }

                    // Changes added during this wait go out with this batch rather than each
                    // raising its own change.
                    await Task.Delay(100);
                    Console.WriteLine("Notifying FileListChanges for " + Target.Nickname);
                    this.RaisePropertyChanged(nameof(FileListChanges));
                }

                // Reset the change for the next update
                FileListChanges = new JArray();
                _fileListTimerInProgress = false;

                await Task.Delay(1000);
            }
        }

        /// <summary>
        /// Only one polling loop runs at a time. Every 100 ms it checks Target.IsDownloading. Once
        /// the target has been idle for more than 10 seconds, the loop ends and live data restarts
        /// for M730 meter views only. Example: downloads stop at t=0, and live data returns at
        /// about 10.1 s.
        /// </summary>
        private async Task StartUpdatesTimer()
        {
            // Restart live updates once downloading has stopped
            if (!_keepCheckingStatus)
            {
                _keepCheckingStatus = true;

                DateTime lastUpdate = DateTime.Now;

                while (_keepCheckingStatus)
                {
                    // We're still in progress
                    if (Target.IsDownloading)
                    {
                        lastUpdate = DateTime.Now;
                    }
                    else if ((DateTime.Now - lastUpdate).TotalSeconds > 10)
                    {
                        _keepCheckingStatus = false;

                        if (Target is M730MeterViewModel vm)
                        {
                            vm.MyModel.StartLiveDataUpdates();
                        }
                    }

                    await Task.Delay(100);
                }
            }
        }

        /// <summary>
        /// Deletes all files either locally, remotely or both
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public async Task<JObject> DeleteAllFiles(string type, bool deleteOtherFiles, bool sendToRecycleBin)
        {
            System.Console.WriteLine("Delete All Files " + type);
            JObject? result = null;

            switch (type)
            {
                case ("Meter"):
                    if (Target != null)
                    {
                        result = await Target.DeleteAllFiles();
                    }
                    break;
                case ("Local"):
                    // Keys are copied into a JArray first, so removing cache entries during
                    // deletion doesn't disturb the list of tokens.
                    result = await DeleteLocalFiles(JArray.FromObject(_fileListCache.Keys), deleteOtherFiles, sendToRecycleBin);
                    RefreshFileList();
                    this.RaisePropertyChanged(nameof(FileCount));
                    break;
            }

            result = result ?? new JObject() { { "Result", "Error" } };

            return result;
        }
        
        /// <summary>
        /// deletes a single file locally
        /// </summary>
        /// <param name="token">unique identifier of the file</param>
        /// <param name="deleteOtherFiles">Additionally delete xlsx, csv, wav etc</param>
        public Task<JObject> DeleteLocalFile(string token, bool deleteOtherFiles, bool sendToRecycleBin)
        {
            JObject result = null;

            if (_fileListCache.ContainsKey(token))
            {
                FileNode node = _fileListCache[token];
                string fileName = Path.Combine(MeterRoot.FullName, node.filename);

                // this if statement, when negative will default to the "if(File.Exists(fileName))" statement.

                if (node.localFileName != null)
                {
                    fileName = Path.Combine(MeterRoot.FullName, node.localFileName);
                }

                if (File.Exists(fileName))
                {
                    try
                    {
                        // Delete the file
                        _recycleBin.DeleteFile(fileName, sendToRecycleBin);

                        // Also, delete the meta file
                        string metaFilePath =
                            Path.Combine(Path.GetDirectoryName(fileName),
                                Path.GetFileNameWithoutExtension(fileName) + ".meta");
                        // The .meta sidecar shares the data file's base name, so it is removed
                        // alongside it.
                        _recycleBin.DeleteFile(metaFilePath, sendToRecycleBin);

                        // Each sibling path may be a file or a folder. DeleteOtherFiles handles
                        // either and skips a path that doesn't exist.
                        if (deleteOtherFiles)
                        {
                            var directoryPath = Path.GetDirectoryName(fileName) ?? string.Empty;
                            var fileNameNoExt = Path.GetFileNameWithoutExtension(fileName);

                            string xlsxPath = Path.Combine(directoryPath, fileNameNoExt + ".xlsx");
                            DeleteOtherFiles(xlsxPath, sendToRecycleBin);

                            string jsonPath = Path.Combine(directoryPath, fileNameNoExt + ".json");
                            DeleteOtherFiles(jsonPath, sendToRecycleBin);

                            string csvPath = Path.Combine(directoryPath, fileNameNoExt + ".csv");
                            DeleteOtherFiles(csvPath, sendToRecycleBin);

                            string wavPath = Path.Combine(directoryPath, fileNameNoExt + ".wav");
                            DeleteOtherFiles(wavPath, sendToRecycleBin);
                        }

                        if (File.Exists(fileName))
                        {
                            result = new JObject() { { "Result", "Failure" } };
                        }
                        else
                        {
                            result = new JObject() { { "Result", "Success" } };

                            // Remove it from the database
                            _fileManagerModel.RemoveFromDatabase(fileName);
                        }
                    }
                    catch (IOException e)
                    {
                        e.ToFullExceptionString();
                        result = new JObject()
                        {
                            {"Result", "Failure"},
                            {"Message", "File Busy"},
                            {"File", node.name}
                        };
                    }
                    catch (Exception e)
                    {
                        string exString = e.ToFullExceptionString();
                        result = new JObject()
                        {
                            {"Result", "Failure"},
                            {"Message", exString}
                        };
                    }
                }
                else
                {
                    result = new JObject() { { "Result", "File does not exist locally" } };
                }

                if (node.onMeter)
                {
                    node.downloaded = 0;
                }
                else
                {
                    _fileListCache.TryRemove(token, out FileNode removedNode);
                }
                RefreshFileList();
            }
            else
            {
                result = new JObject() { { "Result", "Token does not represent a file" } };
            }

            return Task.FromResult(result);
        }

        /// <summary>
        /// Deletes multiple files locally from a JArray of tokens - the send file to recycle bin
        /// call with deleteOtherFiles deletes the "Generated" subfolders for csv, wav files
        /// </summary>
        /// <param name="tokens"></param>
        /// <returns></returns>
        public Task<JObject> DeleteLocalFiles(JArray tokens, bool deleteOtherFiles, bool sendToRecycleBin)
        {
            JObject? result = null;

            foreach (JToken j in tokens)
            {
                var token = (string)j;

                if (_fileListCache.TryGetValue(token, out FileNode node))
                {
                    // Create the filename from the path of the current file selected /path/
                    string fileName = Path.Combine(MeterRoot.FullName, node.filename);

                    // this if statement, when negative will default to the "if(File.Exists(fileName))" statement.
                    if (node.localFileName != null)
                    {
                        fileName = Path.Combine(MeterRoot.FullName, node.localFileName);
                    }

                    if (File.Exists(fileName))
                    {
                        try
                        {
                            // Delete the file
                            _recycleBin.DeleteFile(fileName, sendToRecycleBin);

                            // Also, delete the meta file
                            string metaFilePath =
                                Path.Combine(Path.GetDirectoryName(fileName),
                                    Path.GetFileNameWithoutExtension(fileName) + ".meta");
                            _recycleBin.DeleteFile(metaFilePath, sendToRecycleBin);

                            if (deleteOtherFiles)
                            {
                                // Delete the potential sister files
                                string xlsxPath = Path.Combine(Path.GetDirectoryName(fileName),
                                    Path.GetFileNameWithoutExtension(fileName) + ".xlsx");
                                DeleteOtherFiles(xlsxPath, sendToRecycleBin);

                                string jsonPath = Path.Combine(Path.GetDirectoryName(fileName),
                                    Path.GetFileNameWithoutExtension(fileName) + ".json");
                                DeleteOtherFiles(jsonPath, sendToRecycleBin);

                                string srFolder = Path.Combine(Path.GetDirectoryName(fileName),
                                    Path.GetFileNameWithoutExtension(fileName) + "_SR");
                                DeleteOtherFiles(srFolder, sendToRecycleBin);

                                // We are now going to delete the _csv.
                                string csvFolder = Path.Combine(Path.GetDirectoryName(fileName),
                                    Path.GetFileNameWithoutExtension(fileName) + "_csv");
                                DeleteOtherFiles(csvFolder, sendToRecycleBin);

                                //---------------------------------------------------------------------------------//
                                // handle summary folder
                                //---------------------------------------------------------------------------------//
                                // csv listed inside: ['Summary_CSV', 'Event History_CSV', 'OBA_CSV', 'Session Log_CSV', 'Statistics_CSV', 'Time History_CSV']
                                if (Directory.Exists(Path.Combine(Path.GetDirectoryName(fileName), "Summary_CSV")))
                                {
                                    // Remove this file's CSV from each worksheet named folder
                                    RemoveCSVFileFromWorksheetNamedFolder(fileName, "Summary_CSV", sendToRecycleBin);
                                    RemoveCSVFileFromWorksheetNamedFolder(fileName, "Event History_CSV", sendToRecycleBin);
                                    RemoveCSVFileFromWorksheetNamedFolder(fileName, "OBA_CSV", sendToRecycleBin);
                                    RemoveCSVFileFromWorksheetNamedFolder(fileName, "Session Log_CSV", sendToRecycleBin);
                                    RemoveCSVFileFromWorksheetNamedFolder(fileName, "Statistics_CSV", sendToRecycleBin);
                                    RemoveCSVFileFromWorksheetNamedFolder(fileName, "Time History_CSV", sendToRecycleBin);
                                }
                            }

                            if (File.Exists(fileName))
                            {
                                result = new JObject() { { "Result", "Failure" } };
                            }
                            else
                            {
                                result = new JObject() { { "Result", "Success" } };

                                // Remove it from the database
                                _fileManagerModel.RemoveFromDatabase(fileName);
                            }
                        }
                        catch (IOException e)
                        {
                            e.ToFullExceptionString();
                            result = new JObject()
                            {
                                {"Result", "Failure"},
                                {"Message", "File Busy"},
                                {"File", node.name}
                            };
                        }
                        catch (Exception e)
                        {
                            string exString = e.ToFullExceptionString();
                            result = new JObject()
                            {
                                {"Result", "Failure"},
                                {"Message", exString}
                            };
                        }
                    }
                    else
                    {
                        result = new JObject() { { "Result", "File does not exist locally" } };
                    }

                    if (node.onMeter)
                    {
                        node.downloaded = 0;
                    }
                    else
                    {
                        _fileListCache.TryRemove(token, out FileNode removedNode);
                    }
                }
                else
                {
                    result = new JObject() { { "Result", "Token does not represent a file" } };
                }
            }

            RefreshFileList();
            return Task.FromResult(result);
        }

        /// <summary>
        /// Example: fullPath "D:\M\A.LD7" with suffix "OBA_CSV" deletes "D:\M\OBA_CSV\A_OBA.CSV".
        /// The underscore in the suffix becomes a dot, so "Event History_CSV" names "A_Event
        /// History.CSV".
        /// </summary>
        private void RemoveCSVFileFromWorksheetNamedFolder(string fullPath, string fileSuffix, bool sendToRecycleBin)
        {
            var pathToFile = Path.Combine(Path.Combine(Path.GetDirectoryName(fullPath), fileSuffix),
                Path.GetFileNameWithoutExtension(fullPath) + "_" + fileSuffix.Replace("_", "."));
            _recycleBin.DeleteFile(pathToFile, sendToRecycleBin);
        }

        /// <summary>
        /// Deletes multiple files from the meter
        /// </summary>
        /// <param name="tokens"></param>
        /// <returns></returns>
        public async Task<JObject> DeleteMeterFiles(JArray tokens)
        {
            JObject? result = null;
            List<FileNode> nodesToDelete = new List<FileNode>();

            foreach (JToken j in tokens)
            {
                var token = (string)j;

                if (_fileListCache.ContainsKey(token) && _fileListCache[token].onMeter)
                {
                    nodesToDelete.Add(_fileListCache[token]);
                }
            }

            if (Target is IMeterViewModel mvm && nodesToDelete.Count > 0)
            {
                result = await mvm.DeleteFiles(nodesToDelete);
                foreach (FileNode fileNode in nodesToDelete)
                {
                    // localFileName is usually a full path by now, and Path.Combine then returns
                    // it unchanged.
                    string fullFilePath = Path.Combine(MeterRoot.FullName, fileNode.localFileName);
                    if (File.Exists(fullFilePath))
                    {
                        var fileInfo = new FileInfo(fullFilePath);
                        var fileSize = fileInfo.Length;
                        // Only empty files are removed, which clears placeholders left by a stream
                        // that never received data while keeping real local copies.
                        if (fileSize == 0)
                        {
                            File.Delete(fullFilePath);
                        }
                    }

                    if (fileNode.downloaded > 0)
                    {
                        fileNode.onMeter = false;
                    }
                    else
                    {
                        _fileListCache.TryRemove(fileNode.token, out FileNode removedFileNode);
                    }
                }

                RefreshFileList();
            }
            else
            {
                result = new JObject() { { "Result", "File not on meter" } };
            }
            return result;
        }

        /// <summary>
        /// Deletes a single file from the meter
        /// </summary>
        /// <param name="token">The file to delete</param>
        /// <returns>the result of the deletion</returns>
        public async Task<JObject> DeleteMeterFile(string token)
        {
            JObject result = null;

            if (_fileListCache.ContainsKey(token))
            {
                FileNode node = _fileListCache[token];

                if (node.onMeter && Target is IMeterViewModel mvm)
                {
                    result = await mvm.DeleteFile(node.name, node.type, node.storage);
                    string fullFilePath = Path.Combine(MeterRoot.FullName, node.localFileName);
                    if (File.Exists(fullFilePath))
                    {
                        var fileInfo = new FileInfo(fullFilePath);
                        var fileSize = fileInfo.Length;
                        if (fileSize == 0)
                        {
                            File.Delete(fullFilePath);
                        }
                    }

                    if (node.downloaded > 0)
                    {
                        node.onMeter = false;
                    }
                    else
                    {
                        _fileListCache.TryRemove(token, out FileNode removedNode);
                    }

                    RefreshFileList();
                }
                else
                {
                    result = new JObject() { { "Result", "File not on meter" } };
                }
            }
            else
            {
                result = new JObject() { { "Result", "Token does not represent a file" } };
            }

            return result;
        }

        /// <summary>
        /// Stops all downloads underway
        /// </summary>
        public async Task CancelDownloads()
        {
            if (Downloading)
            {
                try
                {
                    lock (_downloadsToDo)
                    {
                        foreach (var d in _downloadsToDo.ToList())
                        {
                            if (d != null)
                            {
                                d.downloading = false;
                                FileListChanges.Add(JObject.FromObject(d));
                            }

                        }
                        _downloadsToDo.Clear();
                        if (_downloadInProgress != null)
                        {
                            // Guarded only by _downloadInProgress, so this assumes a stream is
                            // open whenever a download holds the slot.
                            _downloadFileStream.Close();
                            _downloadInProgress = null;
                            _downloadFileStream = null;
                        }

                        FileListChangesTimer();
                        Downloading = false;
                    }
                }
                finally
                {
                    DownloadsComplete?.Invoke(this, Target.Id);
                }

                // Send the cancel command to the meter.  This ends
                // the download automatically when it gets to that point
                if (Target is SlmMeterViewModelBase vm)
                {
                    await vm.EndDownload();
                }

                RefreshFileList();
            }

            this.RaisePropertyChanged(nameof(Downloading));
        }

        /// <summary>
        /// Cancels a particular file if its queued for download
        /// </summary>
        public void CancelDownload(string token)
        {
            if (Downloading)
            {
                using (_downloadGate.Lock())
                {
                    var filesToCancel = _downloadsToDo
                        .Where(d => d.token == token).ToList();

                    // Canceling a file that isn't currently downloading
                    if (filesToCancel.Any())
                    {
                        foreach (var d in filesToCancel)
                        {
                            if (d != null)
                            {
                                d.canceled = true;
                                FileListChanges.Add(JObject.FromObject(d));
                            }
                        }
                    }

                    if (_downloadInProgress?.token == token)
                    {
                        var closingNode = _downloadInProgress;
                        var closingStream = _downloadFileStream;
                        closingStream.Close();
                        if (_downloadInProgress == closingNode)
                        {
                            _downloadInProgress = null;
                        }
                        if (_downloadFileStream == closingStream)
                        {
                            _downloadFileStream = null;
                        }
                    }

                    // Example: two queued entries, both for this token, leave zero live entries.
                    // With no current transfer, Downloading turns off even though the cancelled
                    // entries are still in the queue.
                    if (_downloadsToDo.Count - filesToCancel.Count == 0 && _downloadInProgress == null)
                    {
                        Downloading = false;
                    }
                }

                RefreshFileList();
            }
        }

        /// <summary>
        /// creates a file node from a file as returned by the meter or previously saved in the database
        /// </summary>
        /// <param name="token"></param>
        /// <param name="meter">The IMeterViewModel that is passing along the file list</param>
        /// <param name="data"></param>
        /// <returns></returns>
        public FileNode FromJObject(string token, IMeterViewModel meter, JObject data)
        {
            FileNode node = new FileNode();

            try
            {
                string name = data["name"]?.ToString() ?? string.Empty;
                string ext = Path.GetExtension(name);
                string fileNameNoExt = Path.GetFileNameWithoutExtension(name);

                node.name = fileNameNoExt;
                // Missing numeric fields fall back to 0 through the nullable casts, so a sparse
                // entry still produces a node.
                node.size = (ulong?)data["size"] ?? 0;
                node.type = data["type"]?.ToString() ?? ext;
                node.parent = meter.HeaderText;
                node.isFile = true;
                node.onMeter = true;
                node.downloading = false;
                // Reads the start time as unsigned first, then as signed and cast. A missing value
                // gives 0, which also ends up in the token and the file name.
                node.startDate = data.Value<uint?>("startTime") ?? (uint)(data.Value<int?>("startTime") ?? 0);
                node.runTime = (int?)data["runTime"] ?? 0;

                // The metric is kept only when runTime is positive and "m" is present. Otherwise
                // it is set to -99.9.
                node.metric = (node.runTime > 0) ? ((float?)data["m"] ?? (-99.9f)) : -99.9f;

                // The meter view model turns the numeric "t" code into the label text, with 0 when
                // the code is absent.
                node.metricType = meter.GetMetricTypeLabel((int?)data["t"] ?? 0);

                node.storage = (int?)data["storage"] ?? 0;

                node.model = meter.Model.ModelName;
                node.serialNumber = meter.Model.SerialNumber;

                // ".f" entries take their metric label from "units" when present. Otherwise the
                // metric is forced to -99.9 even if "m" had a value.
                if (ext == ".f")
                {
                    if (data.TryGetValue("units", out var units))
                    {
                        node.metricType = units.Value<string>().Replace('�', '²');
                    }
                    else
                    {
                        node.metric = -99.9f;
                    }
                }
                else if (ext == ".raw")
                {
                    // The scope app leaves the file type labels the same, but uses a .raw extension
                    // to describe a file more appropriately.  Since the old format for jumping and
                    // power spectrum OBA are the same, that will need to be resolved there so they
                    // can be downloaded at the same time.  The token needs to be unique here, so
                    // I'm adding '-raw' at the end, which will just get merged into the label tab
                    // in the files manager list below
                    token = token + "-raw";
                }

                node.filename = CreateDownloadPath.GenerateDownloadFileName(
                    meter.FolderPath,
                    meter.Model.MeterType.ToString(),
                    meter.Model.SerialNumber,
                    Path.GetFileNameWithoutExtension(name),
                    ext,
                    node.startDate,
                    node.storage);
                // Starts out relative. DoDownload and Stream_Closed later replace it with the full
                // path under MeterRoot.
                node.localFileName = node.filename;
                node.token = meter.Model.ModelName +
                             "-" +
                             meter.Model.SerialNumber +
                             "-" +
                             token +
                             "-" +
                             node.startDate.ToString();
                if (3 == node.storage)
                {
                    node.token += "-usb";
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToFullExceptionString());
            }

            return node;
        }

        /// <summary>
        /// Updates or adds a record from the meter to the database
        /// </summary>
        /// <param name="record"></param>
        /// <returns></returns>
        public Task UpdateOrAddRecord(ILDRecord record)
        {
            // Passes this method's name to the model as the caller tag.
            return _fileManagerModel.UpdateOrAddRecord(record, nameof(UpdateOrAddRecord));
        }

        /// <summary>
        /// Moves a directory from one root to another - for renaming objects
        /// </summary>
        /// <param name="oldPath">The current directory path</param>
        /// <param name="newPath">The directory path the save to</param>
        /// <returns></returns>
        public Task MoveDirectory(string oldPath, string newPath)
        {
            // Moves the folder through the file manager model, used when a target is renamed.
            return _fileManagerModel.MoveDirectory(oldPath, newPath);
        }

        /// <summary>
        /// Acts only on "G4OptionXlsxCheckboxChanged". It reloads the four export flags so this
        /// instance matches options changed elsewhere in the application.
        /// </summary>
        private void ProcessMessage(object other, MessagePayload notificationMessage)
        {
            if (notificationMessage.Notification == "G4OptionXlsxCheckboxChanged")
            {
                GetExportCheckboxesStates();
            }
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// A folder at the path wins over a file of the same name. If neither exists, nothing
        /// happens.
        /// </summary>
        private void DeleteOtherFiles(string path, bool sendToRecycleBin)
        {
            // Folder
            if (Directory.Exists(path))
            {
                DeleteFolderAndContents(path, sendToRecycleBin);
            }
            // File
            else if (File.Exists(path))
            {
                _recycleBin.DeleteFile(path, sendToRecycleBin);
            }
        }

        /// <summary>
        /// Deletes every file in the whole tree first, then handles each subfolder by a recursive
        /// call, then removes the folder itself. The result is false if any file deletion threw. A
        /// folder that fails to delete is only formatted and does not change the result. Count()
        /// walks each lazy enumeration once, and the foreach loops walk them again.
        /// </summary>
        private bool DeleteFolderAndContents(string path, bool sendToRecycleBin)
        {
            bool allDeleted = true;

            // Get the current directory info
            DirectoryInfo di = new DirectoryInfo(path);

            // Get all of the files and folders
            var files = di.EnumerateFiles("*.*", System.IO.SearchOption.AllDirectories);
            var folders = di.EnumerateDirectories("*.*", System.IO.SearchOption.AllDirectories);

            int fileCount = files.Count();
            int dirCount = folders.Count();

            // Delete the files first
            if (fileCount > 0)
            {
                foreach (FileInfo file in files)
                {
                    try
                    {
                        _recycleBin.DeleteFile(file.FullName, sendToRecycleBin);
                    }
                    catch (Exception e)
                    {
                        e.ToFullExceptionString();
                        allDeleted = false;
                    }
                }
            }

            // Now delete the the child directories, and their contents recursively
            if (dirCount > 0)
            {
                foreach (DirectoryInfo dir in folders)
                {
                    // The recursive call is the left operand, so it runs for every subfolder even
                    // after an earlier failure. Once any call returns false, the result stays
                    // false.
                    allDeleted = DeleteFolderAndContents(dir.FullName, sendToRecycleBin) & allDeleted;
                }
            }

            // Finally delete the directory itself
            try
            {
                _recycleBin.DeleteFolder(di.FullName, sendToRecycleBin);
            }
            catch (Exception e)
            {
                e.ToFullExceptionString();
            }

            return allDeleted;
        }


        #endregion Private Methods
    }
}
