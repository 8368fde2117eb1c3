/*
 * Builds and serves the file list for one target (a meter, project or collection) and downloads,
 * opens, merges and deletes its data files, answering the page script with JSON objects. All views
 * share a token-keyed cache of FileNode objects. Refresh rebuilds that cache from the meter's
 * listing in EnumerateMeterFiles, merges the local index into it in EnumerateLocalFiles, and
 * publishes it through RefreshFileList. Downloads run one at a time: DownloadWithCause claims the
 * in-progress slot or queues the node, DoDownload opens a notifying stream, Stream_Written tracks
 * progress, and Stream_Closed handles retries and post-processing and starts the next queued file.
 * Changed nodes are batched into FileListChanges and announced by FileListChangesTimer.
 */
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.MVVM;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.LDDialogServiceStd.ViewModels;
using BrireTo.SDK.ObviRa.Base;
using BrireTo.SDK.ObviRa.Models;
using BrireTo.SDK.SyleTo;
using BrireTo.SDK.TelvoTec;
using BrireTo.SDK.TelvoTec.Base;
using BrireTo.SDK.TelvoTec.Interface;
using BrireTo.SDK.TelvoTec.Utilities;
using BrireTo.SDK.LDViewModelsStd.Base;
using BrireTo.SDK.LDViewModelsStd.Interface;
using NeoSmart.AsyncLock;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ReactiveUI;
using System.Runtime.InteropServices;
using LDConstants = BrireTo.SDK.LorvaDex.Core.SlmConstants;

namespace BrireTo.SDK.LDViewModelsStd.ViewModels.FileManagement
{
    /// <summary>
    /// FileManagerViewModel class.
    /// </summary>
    public class FileManagerViewModel : ReactiveObservableBase, IFileManagerViewModel
    {
        /// <summary>
        /// Set in the constructor only for Spartan targets whose meter type is 730 or LxT; for any
        /// other target it stays null, and the three settings methods return empty results instead
        /// of calling it.
        /// </summary>
        private ISettingsFileIO _settingsFileInteraction;
        /// <summary>
        /// OpenFileAndExport throws when this is null; it is created here and can be replaced
        /// through the setter.
        /// </summary>
        public TranslateManager TranslateManager { get; set; } = new TranslateManager();

        /// <summary>
        /// The shared file index, resolved from SimpleIoc in the constructor; indexing, index
        /// queries, record updates and index removals all go through it.
        /// </summary>
        private FileManagerModel _fileManagerModel;

        /// <summary>
        /// Raised by UpdateFileCount only when the count rises, and by TriggerAuto every time it
        /// runs.
        /// </summary>
        public event EventHandler FileCountChanged;
        /// <summary>
        /// Carries Target.Id; raised when Stream_Closed finds the queue empty, and from the finally
        /// block of CancelDownloads.
        /// </summary>
        public event EventHandler<int> DownloadsComplete;
        /// <summary>
        /// Raised from Stream_Closed on every close, failed or not, with the generated download
        /// file name rather than a full path.
        /// </summary>
        public event EventHandler<string> FileFinishedDownload;

        /// <summary>
        /// These two flags let FileListChangesTimer fold bursts of change notifications into one
        /// pass.
        /// </summary>
        private bool _fileListTimerInProgress = false;
        private bool _newFileListChange = false;
        private bool _downloading = false;
        /// <summary>
        /// The stream of the download in progress; CancelDownloads and CancelDownload close it to
        /// stop the transfer.
        /// </summary>
        private INotifyingStream _downloadFileStream;
        /// <summary>
        /// Passed to ImportSpartanSettingsFile; it keeps its default value when the target matches
        /// none of the constructor's cases.
        /// </summary>
        private DeviceType _deviceType;
        /// <summary>
        /// Non-null while a Refresh enumeration is running; concurrent Refresh calls return its
        /// task instead of starting another pass.
        /// </summary>
        private TaskCompletionSource<JArray> _tcs;
        private bool _keepCheckingStatus;
        /// <summary>
        /// Holds the cause given to the latest DoDownload, so a queued file started from
        /// Stream_Closed reuses it.
        /// </summary>
        private DownloadCause _lastCause;
        /// <summary>
        /// An async lock used by the failure path of DownloadWithCause and by CancelDownload; the
        /// queue itself is also guarded by lock statements on _downloadsToDo, which is a different
        /// lock.
        /// </summary>
        private AsyncLock _downloadGate = new AsyncLock();

        /// <summary>
        /// The batch of changed nodes as JSON objects; FileListChangesTimer announces it and then
        /// swaps in a fresh array.
        /// </summary>
        private JArray _fileListChanges;
        public JArray FileListChanges {
            get { return _fileListChanges; }
            set {
                this.RaiseAndSetIfChanged(ref _fileListChanges, value, nameof(FileListChanges));
            }
        }

        /// <summary>
        /// A serialized snapshot of every cached node, rebuilt by RefreshFileList; edits to nodes
        /// do not show here until the next rebuild.
        /// </summary>
        private JArray _fileList;
        public JArray FileList {
            get { return _fileList; }
            set {
                this.RaiseAndSetIfChanged(ref _fileList, value, nameof(FileList));
            }
        }

        [JsonIgnore]
        private ConcurrentDictionary<string, FileNode> _fileListCache = new ConcurrentDictionary<string, FileNode>();
        public IReadOnlyDictionary<string, FileNode> FileListCache {
            get { return _fileListCache; }
        }

        /// <summary>
        /// Line break used only inside log messages.
        /// </summary>
        private readonly string CR = Environment.NewLine;

        /// <summary>
        /// Pending downloads in FIFO order; the node being transferred is never in here, it sits in
        /// _downloadInProgress.
        /// </summary>
        private Queue<FileNode> _downloadsToDo = new Queue<FileNode>();

        /// <summary>
        /// The node that owns the single download slot; null means no download is running.
        /// Stream_Written and Stream_Closed both read it to know which node a stream belongs to.
        /// </summary>
        private FileNode _downloadInProgress = null;
        public FileNode DownloadInProgress {
            get { return _downloadInProgress; }
        }

        /// <summary>
        /// Set after each refresh to a node whose token and name are both the target's nickname.
        /// </summary>
        private JObject _filePath = new JObject();
        public JObject FilePath {
            get { return _filePath; }
            set {
                this.RaiseAndSetIfChanged(ref _filePath, value, nameof(FilePath));
            }
        }

        private JObject _lastUpdate;
        public JObject LastUpdate {
            get { return _lastUpdate; }
            set {
                this.RaiseAndSetIfChanged(ref _lastUpdate, value, nameof(LastUpdate));
            }
        }

        /// <summary>
        /// Starts at -1, the unknown value, so the first real count raises FileCountChanged: for
        /// example 0 is greater than -1, so the event fires and FileCount becomes 0.
        /// </summary>
        private int _fileCount = -1;
        public int FileCount {
            get { return _fileCount; }
            set {
                this.RaiseAndSetIfChanged(ref _fileCount, value, nameof(FileCount));
            }
        }

        /// <summary>
        /// The four export flags are read from options in GetExportCheckboxesStates and again in
        /// Stream_Closed; OpenFileAndExport only applies them when doExport is true.
        /// </summary>
        private bool _exportXlsx;
        public bool ExportXlsx {
            get { return _exportXlsx; }
            set {
                this.RaiseAndSetIfChanged(ref _exportXlsx, value, nameof(ExportXlsx));
            }
        }

        private bool _exportJson;
        public bool ExportJson {
            get { return _exportJson; }
            set {
                this.RaiseAndSetIfChanged(ref _exportJson, value, nameof(ExportJson));
            }
        }

        private bool _exportCsv;
        public bool ExportCsv {
            get { return _exportCsv; }
            set {
                this.RaiseAndSetIfChanged(ref _exportCsv, value, nameof(ExportCsv));
            }
        }

        private bool _exportSoundRecords;
        public bool ExportSoundRecords
        {
            get { return _exportSoundRecords; }
            set
            {
                this.RaiseAndSetIfChanged(ref _exportSoundRecords, value, nameof(ExportSoundRecords));
            }
        }

        /// <summary>
        /// Read from the OpenFilesAfterDownload option; together with a node's ExtraDownloadOptions
        /// it decides whether a finished download is opened and exported.
        /// </summary>
        private bool _openOnDownload;
        public bool OpenOnDownload {
            get { return _openOnDownload; }
            set {
                this.RaiseAndSetIfChanged(ref _openOnDownload, value, nameof(OpenOnDownload));
            }
        }

        /// <summary>
        /// Mirrors the meter view model's FileOpInProgress; while true, Refresh starts no
        /// enumeration and UpdateFileCount ignores new counts.
        /// </summary>
        private bool _fileOpInProgress = false;
        public bool FileOpInProgress {
            get { return _fileOpInProgress; }
            set {
                this.RaiseAndSetIfChanged(ref _fileOpInProgress, value, nameof(FileOpInProgress));
            }
        }

        /// <summary>
        /// Loaded from the SendFilesToRecycleBin option in GetG4FileOptions; the delete methods
        /// here take their own sendToRecycleBin argument instead.
        /// </summary>
        private bool _enableSendToRecycleBin = true;
        public bool EnableSendToRecycleBin {
            get { return _enableSendToRecycleBin; }
            set
            {
                this.RaiseAndSetIfChanged(ref _enableSendToRecycleBin, value, nameof(EnableSendToRecycleBin));
            }
        }

        private bool _useCmdLineFileNames = false;
        public bool UseCmdLineFileNames {
            get { return _useCmdLineFileNames; }
            set
            {
                this.RaiseAndSetIfChanged(ref _useCmdLineFileNames, value, nameof(UseCmdLineFileNames));
            }
        }

        /// <summary>
        /// Loaded from the DefaultAudioSaveFileName option with its ".##" and "_##" placeholders
        /// removed.
        /// </summary>
        private string _cmdLineFileNamePattern;
        public string CmdLineFileNamePattern {
            get { return _cmdLineFileNamePattern; }
            set
            {
                this.RaiseAndSetIfChanged(ref _cmdLineFileNamePattern, value, nameof(CmdLineFileNamePattern));
            }
        }

        /// <summary>
        /// The root data folder from the path provider; ReadMeterDataPathOption sets it, creates
        /// the folder when missing, and runs again when the DataFolder option changes.
        /// </summary>
        public DirectoryInfo MetersRoot { get; private set; }

        /// <summary>
        /// Returns null when Target or its FolderPath is empty, or when building the path throws;
        /// callers that use .FullName or .Name directly will throw in that case.
        /// </summary>
        public DirectoryInfo MeterRoot {
            get {
                DirectoryInfo di = null;
                try
                {
                    string path = "";
                    if (!string.IsNullOrEmpty(Target?.FolderPath))
                    {
                        if (Target is MeterViewModelBase vb)
                        {
                            var parentId = Target.ParentId;
                            // For a meter target the folder path is joined to the root whatever
                            // the Id; for example a root of "/data" and a FolderPath of "P/M"
                            // gives "/data/P/M".
                            path = Path.Combine(MetersRoot.FullName, Target.FolderPath);
                        }
                        else
                        {
                            var id = Target.Id;
                            // A non-meter target with Id 0 maps to MetersRoot itself instead of
                            // its own subfolder.
                            string folder = (Target.Id != 0) ? Target.FolderPath : "";
                            path = Path.Combine(MetersRoot.FullName, folder);
                        }
                        // A new DirectoryInfo is built on every read and the folder is not created
                        // here; MergeFiles creates it before writing.
                        di = new DirectoryInfo(path);
                    }
                }
                catch (Exception ex)
                {
                    ex.ToFullExceptionString();
                }

                return di;
            }
        }

        /// <summary>
        /// Set by AddMetaToFiles; a .meta file or Spartan metadata is written only when both this
        /// and the node's own AddMeta flag are true.
        /// </summary>
        private bool _addMeta;
        public bool AddMeta {
            get { return _addMeta; }
            set {
                this.RaiseAndSetIfChanged(ref _addMeta, value, nameof(AddMeta));
            }
        }

        /// <summary>
        /// User, Location, JobDescription and Note are copied into the metadata of each download;
        /// Note is URI-unescaped for .meta files but written as stored into Spartan metadata
        /// records.
        /// </summary>
        private string _user;
        public string User {
            get { return _user; }
            set {
                this.RaiseAndSetIfChanged(ref _user, value, nameof(User));
            }
        }

        private string _location;
        public string Location {
            get { return _location; }
            set {
                this.RaiseAndSetIfChanged(ref _location, value, nameof(Location));
            }
        }

        private string _jobDescription;
        public string JobDescription {
            get { return _jobDescription; }
            set {
                this.RaiseAndSetIfChanged(ref _jobDescription, value, nameof(JobDescription));
            }
        }

        private string _note;
        public string Note {
            get { return _note; }
            set {
                this.RaiseAndSetIfChanged(ref _note, value, nameof(Note));
            }
        }

        /// <summary>
        /// Supplies the path provider that ReadMeterDataPathOption asks for the meter data folder.
        /// </summary>
        private IDataStoreProvider _provder;
        private IPersistenceManager _options;
        /// <summary>
        /// All local file and folder deletions go through this service, which either moves items to
        /// the recycle bin or deletes them outright.
        /// </summary>
        private IRecycleBin _recycleBin;

        /// <summary>
        /// Fixed at construction; most methods choose their behavior by testing its runtime type.
        /// </summary>
        [JsonIgnore]
        public IHasFiles Target { get; }

        public bool Downloading {
            get { return _downloading; }
            private set {
                // The message goes out on every set, even when the value does not change, and
                // before the property change is raised.
                Messenger.Default.Send(new MessagePayload("Downloading", Target?.HeaderText));
                this.RaiseAndSetIfChanged(ref _downloading, value, nameof(Downloading));
                LogFileStd.WriteLog($"File Manager Downloading marked as {_downloading}", LogType.GeneralLog, LogLevel.Info);
            }
        }

        /// <summary>
        /// True only when the target is a MeterViewModelBase, which is also the only case where
        /// file counts and file operations are followed.
        /// </summary>
        private bool _hasMeter;
        public bool HasMeter
        {
            get { return _hasMeter; }
            private set
            {
                this.RaiseAndSetIfChanged(ref _hasMeter, value, nameof(HasMeter));
            }
        }

        /// <summary>
        /// Refreshed by Stream_Written on each block written to the current download.
        /// </summary>
        public DateTime LastDownloadBlockTime { get; private set; }

        /// <summary>
        /// The provider must be stored before ReadMeterDataPathOption runs, because that method
        /// reads the path provider from it.
        /// </summary>
        public FileManagerViewModel(IDataStoreProvider provider, IHasFiles target )
        {
            _recycleBin = SimpleIoc.Default.GetInstance<IRecycleBin>();
            _options = SimpleIoc.Default.GetInstance<IPersistenceManager>();
            _options.OptionsChanged += _options_OptionsChanged;
            _provder = provider;
            Target = target;

            if (Target is MeterViewModelBase mvb) {
                HasMeter = true;
                // WhenAnyValue emits the current value on subscription, so the meter's present
                // file count and file-operation state reach this view model straight away.
                mvb.WhenAnyValue(vm => vm.Model.FileCount).Subscribe(count => UpdateFileCount(count));
                mvb.WhenAnyValue(vm => vm.FileOpInProgress).Subscribe(y => UpdateFileOp(y));
            }
            ReadMeterDataPathOption();
            _fileManagerModel = SimpleIoc.Default.GetInstance<FileManagerModel>();
            if (target is ISpartanMeterViewModel vm)
            {
                // 730 meters keep setups under the "spartan" setups folder with the "sps"
                // extension; LxT meters use the "X21" folder and "sls".
                if (vm.Model.MeterType.Is730())
                {
                    var settingsPath = provider.GetPathToSetups("spartan");
                    _settingsFileInteraction = new JsonSettingsFileIO(settingsPath, "Spartan Setup", "sps");
                    _deviceType = DeviceType.Spartan;
                }
                else if (vm.Model.MeterType.IsSpartanLxT())
                {
                    var settingsPath = provider.GetPathToSetups("X21");
                    _settingsFileInteraction = new JsonSettingsFileIO(settingsPath, "X21 Settings", "sls");
                    _deviceType = DeviceType.X21;
                }
            }
            else if(target is IHvm200MeterViewModel)
            {
                _deviceType = DeviceType.Hvm;
            }
            else if(target is ISlmMeterViewModel)
            {
                _deviceType = DeviceType.Spartan;
            }

            // The registration lets ProcessMessage reload the export options when the G4 checkbox
            // message arrives.
            Messenger.Default.Register<MessagePayload>(this, ProcessMessage, false);
        }

        public static void CreateMetaFile(string metaFilePathName, FileGeneralInfoClass fileGeneralInfo)
        {
            // Serialized with Json.NET defaults and written with WriteAllText, which replaces any
            // existing file at that path.
            var s = JsonConvert.SerializeObject(fileGeneralInfo);
            File.WriteAllText(metaFilePathName, s);
        }

        /// <summary>
        /// For example, with FileCount 5 a count of 7 raises FileCountChanged and stores 7, while a
        /// count of 3 only stores 3.
        /// </summary>
        public void UpdateFileCount(int fileCount)
        {
            // -1 marks an unknown count and is ignored; counts are also ignored while a file
            // operation runs, and FileCountChanged fires only when the count goes up.
            if (-1 != fileCount && !FileOpInProgress)
            {
                if (fileCount > FileCount)
                {
                    FileCountChanged?.Invoke(this, new EventArgs());
                }
                FileCount = fileCount;
            }
        }

        public void UpdateFileOp(bool fileOp)
        {
            FileOpInProgress = fileOp;
        }

        /// <summary>
        /// Only the meter listing is refreshed here; local files are not re-indexed, and the event
        /// fires whether or not refreshList is true.
        /// </summary>
        public async Task TriggerAuto(bool refreshList)
        {
            if (refreshList) {
                await this.EnumerateMeterFiles(true);
            }
            this.FileCountChanged?.Invoke(this, new EventArgs());
        }

        public JObject AddMetaToFiles(JObject info)
        {
            // info must hold AddMeta as a boolean; the string fields may be missing, which leaves
            // those properties null. The same object is returned unchanged.
            if (null != info)
            {
                AddMeta = (bool)info["AddMeta"];
                User = (string)info["User"];
                Location = (string)info["Location"];
                JobDescription = (string)info["JobDescription"];
                Note = (string)info["Note"];
            }
            return info;
        }

        public Task<JObject> IndexDirectory(string folderPath)
        {
            // A folder that does not exist is not indexed; either way the result is an empty
            // object.
            if (Directory.Exists(folderPath))
            {
                // Indexing is started without awaiting it, so the empty result comes back before
                // indexing finishes.
                Task.Run(async () => await _fileManagerModel.IndexDirectoryRecursively(folderPath));
            }

            return Task.FromResult(new JObject());
        }

        public async Task<JObject> MergeFiles(string file1, string file2, string outFile)
        {
            var resultObj = new JObject();

            try
            {
                // Both tokens must be in the cache and both nodes fully downloaded; otherwise a
                // Failed result with a message is returned and no file is written.
                if (this._fileListCache.ContainsKey(file1) && this._fileListCache.ContainsKey(file2))
                {
                    var fileNode1 = _fileListCache[file1];
                    var fileNode2 = _fileListCache[file2];

                    if (fileNode1.downloadPercent >= 100 && fileNode2.downloadPercent >= 100)
                    {
                        // Creates the meter folder if needed, so the merged output has somewhere
                        // to go.
                        Directory.CreateDirectory(MeterRoot.FullName);

                        // localFileName normally holds a full path after a download, and
                        // Path.Combine then returns it as it is.
                        string inFilePathName1 = Path.Combine(MeterRoot.FullName, fileNode1.localFileName);
                        string inFilePathName2 = Path.Combine(MeterRoot.FullName, fileNode2.localFileName);
                        // The merged file always gets the .LD7 extension, whatever extension
                        // outFile had.
                        string outFilePathName = Path.Combine(MeterRoot.FullName, Path.GetFileNameWithoutExtension(outFile) + ".LD7");

                        IFileMerge fileMerger;
                        // Any model without "730" in its name is merged with the Mx21 merger.
                        if (!fileNode1.model.Contains("730"))
                        {
                            fileMerger = new Mx21FileMerge();
                        } else 
                        { 
                            fileMerger = new M730FileMerge();
                        }

                        // The merger's own result object is returned to the caller unchanged.
                        resultObj = await fileMerger.MergeFiles(inFilePathName1, inFilePathName2, outFilePathName);

                        // Only the local index is reread, so the new merged file joins the cache;
                        // the meter listing is not requested again.
                        await EnumerateLocalFiles();
                        RefreshFileList();
                    }
                    else
                    {
                        resultObj["Result"] = "Failed";
                        resultObj["Message"] = "Input files must both be downloaded";
                    }
                } else
                {
                    resultObj["Result"] = "Failed";
                    resultObj["Message"] = "Input file does not exist";
                }

            } catch (Exception ex)
            {
                var exceptionString = ex.ToFullExceptionString();

                resultObj["Result"] = "Failed";
                resultObj["Message"] = "Exception: " + exceptionString;
            }

            return resultObj;
        }

        /// <summary>
        /// OpenFile never exports, because every export flag is ANDed with doExport, which is false
        /// here.
        /// </summary>
        public async Task<JObject> OpenFile(string token) => await OpenFileAndExport(token, false);

        /// <summary>
        /// Returns null when the token is not in the cache, and also when the work inside Task.Run
        /// throws, since that exception is logged and resultObj is never set.
        /// </summary>
        public async Task<JObject> OpenFileAndExport(string token, bool doExport)
        {
            FileNode file;

            // On Windows, opening is handed off through a TranslateMeterFile message and reported
            // as ProcessingFile; other platforms parse the file here.
            bool runningG4 = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
            Console.WriteLine($"IS Windows: {runningG4}");

            JObject resultObj = null;

            if (TranslateManager != null)
            {
                if (this._fileListCache.ContainsKey(token))
                {
                    // The cache node is taken by token; its localFileName must name an existing
                    // file for the open to go ahead.
                    file = this._fileListCache[token];
                    // A node that is not fully downloaded, or whose file is missing, is removed
                    // from the index and the list is refreshed instead of being opened.
                    if (file.downloadPercent >= 100 && File.Exists(file.localFileName))
                    {
                        await Task.Run(async () => {
                            try
                            {
                                if (runningG4)
                                {
                                    string pathName = file.localFileName;
                                    var obj = new JObject()
                                    {
                                        ["PathName"] = pathName,
                                        ["OpenFile"] = true,
                                        ["CommandLine"] = false,
                                        ["ExportXlsx"] = ExportXlsx && doExport,
                                        ["ExportJson"] = ExportJson && doExport,
                                        ["ExportCsv"] = ExportCsv && doExport,
                                        ["ExportSoundRecords"] = ExportSoundRecords && doExport
                                    };

                                    Messenger.Default.Send(new MessagePayload("TranslateMeterFile", obj));
                                    resultObj = new JObject()
                                    {
                                        {"Result", "ProcessingFile"}
                                    };
                                }
                                else
                                {
                                    // Parses the file in place; only the first record decides
                                    // whether the index is updated.
                                    var (service, records) = TranslateManager.TranslateBinaryData(TranslateType.Parse, file.localFileName, false, false, false, false);

                                    var fileRecord = records.FirstOrDefault();

                                    // Only Spartan records are written back to the index, stamped
                                    // with the local data file name.
                                    if (fileRecord is SpartanRecord sparRec)
                                    {
                                        await _fileManagerModel.UpdateOrAddRecord(sparRec, "OpenFileAndExport");
                                        sparRec.LocalDataFileName = file.localFileName;
                                    }
                                    // Success and partial success both send the records out for
                                    // display; a partial result or a failure first shows the
                                    // service message in a dialog.
                                    if (service.Response == ServiceResponse.Success)
                                    {
                                        Messenger.Default.Send(new MessagePayload("OpenDataFileSuccess", records));
                                        resultObj = new JObject()
                                        {
                                            {"Result", "Success"},
                                            {"Message", service.Message}
                                        };
                                    }
                                    else if (service.Response == ServiceResponse.FinishedWithPartialRecord)
                                    {
                                        await DialogService.InvokeDialog(new MessageDialogViewModel() { Message = service.Message }, null);
                                        Messenger.Default.Send(new MessagePayload("OpenDataFileSuccess", records));
                                        resultObj = new JObject()
                                        {
                                            { "Result", "Partial Success"
                                        },
                                            {"Message", service.Message }
                                        };
                                    } else
                                    {
                                        await DialogService.InvokeDialog(new MessageDialogViewModel() { Message = service.Message }, null);
                                        resultObj = new JObject() { { "Result", "Failure" }, { "Response", service.Json }, { "Message", service.Message } };
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                ex.ToFullExceptionString();
                            }
                        });
                    }
                    else
                    {
                        // The index record is removed and a refresh is requested; that refresh
                        // returns the current list without enumerating while a download or file
                        // operation is running.
                        await _fileManagerModel.RemoveFromDatabase(file.localFileName);
                        await Refresh();
                        resultObj = new JObject() { { "Result", "File not completely downloaded" } };
                    }
                }
            } else
            {
                throw (new Exception("TranslateManager is not initialized"));
            }
            return await Task.FromResult(resultObj);
        }

        public async Task<JObject> ShowMessage(string msg)
        {
            // The dialog is awaited, so the empty result comes back only after the user closes it.
            await DialogService.InvokeDialog(new MessageDialogViewModel() { Message = msg, Title = "From JS" }, null);
            return await Task.FromResult(new JObject());
        }

        /// <summary>
        /// Each of these three calls falls back to an empty result when no settings file handler
        /// was created for the target.
        /// </summary>
        public Task<JObject> ImportSpartanSetup(string title) => _settingsFileInteraction?.ImportSpartanSettingsFile(_deviceType, title) ?? Task.FromResult(new JObject());

        public Task<JArray> GetSettingsFileList() => _settingsFileInteraction?.GetSettingsFileList() ?? Task.FromResult(new JArray());

        public Task<JObject> ExportSpartanSetup(JObject setup) => _settingsFileInteraction?.ExportSettingsFile(setup) ?? Task.FromResult(new JObject());

        /// <summary>
        /// Search queries the local index only, never the meter; a result whose token is already
        /// cached is merged into the cached node and that node is returned.
        /// </summary>
        public async Task<JArray> Search(string searchString)
        {
            var result = new JArray();
            var nodes = new List<FileNode>();

            string model;
            string serialNumber;
            if (Target is IMeterViewModel vm)
            {
                model = vm.Model.ModelName;
                serialNumber = vm.Model.SerialNumber;
            } else
            {
                model = "";
                serialNumber = "";
            }

            // Only a collection with a non-zero Id restricts the search to its folder; meters and
            // the top-level collection pass an empty folder.
            string folder = (Target is CollectionTabViewModel collTVM && collTVM.Id != 0) ? MeterRoot.FullName : "";

            var fileList = await _fileManagerModel.GetFileList(model, serialNumber, searchString, folder);

            foreach (var file in fileList)
            {
                var node = FileNode.FromFileSummaryJObject(MeterRoot.Name, (JObject)file);
                // Indexed files are already on disk, so they are reported as fully downloaded.
                node.downloaded = node.size;
                if (_fileListCache.ContainsKey(node.token))
                {
                    _fileListCache[node.token].Merge(node);
                    node = _fileListCache[node.token];
                }
                nodes.Add(node);
            }

            return JArray.FromObject(nodes);
        }


        public Task<JArray> Refresh(bool forceMeterRefresh = false)
        {
            // Export and G4 options are reloaded on every call, before the busy check, so they are
            // fresh even when no enumeration starts.
            GetExportCheckboxesStates();
            this.GetG4FileOptions();
            // The current list is the default result; for example a second caller arriving
            // mid-refresh gets the shared _tcs task and sees the new list when the first pass
            // completes.
            Task<JArray> tsk = Task.FromResult(FileList);
            TaskCompletionSource<JArray> tcs = null;

            // No refresh starts while a download or file operation is running; the caller gets the
            // current FileList instead.
            if (Target != null && !Downloading && !FileOpInProgress)
            {
                LogFileStd.WriteLog($"Good to refresh files from {Target.Id}.", LogType.GeneralLog, LogLevel.Info);
                // Concurrent callers share one TaskCompletionSource, so only one meter and disk
                // enumeration runs and everyone waits on the same result.
                lock (Target)
                {
                    if (_tcs == null)
                    {
                        _tcs = tcs = new TaskCompletionSource<JArray>();
                        tsk = tcs.Task;
                    }
                    else
                    {
                        tcs = null;
                        LogFileStd.WriteLog($"Already have refresh from {Target.Id} in progress.", LogType.GeneralLog, LogLevel.Info);
                        tsk = _tcs.Task;
                    }
                }

                if (tcs != null)
                {
                    string subDirName = Target.Nickname;
                    // Announces the refresh with the target's nickname before the enumeration
                    // starts.
                    Messenger.Default.Send(new MessagePayload("FileListRefresh", subDirName));
                    try
                    {
                        LogFileStd.WriteLog($"Getting files from {Target.Id}.", LogType.GeneralLog, LogLevel.Info);
                        // The continuation runs whether or not the meter listing succeeded, so
                        // local files are still merged after a meter error.
                        _ = EnumerateMeterFiles(forceMeterRefresh).ContinueWith(async (meterTask) =>
                        {
                            try
                            {
                                LogFileStd.WriteLog($"Got files from {Target.Id}.", LogType.GeneralLog, LogLevel.Info);
                                try
                                {
                                    await EnumerateLocalFiles();
                                }
                                catch (Exception exc)
                                {
                                    LogFileStd.WriteLog(() => $"EXCEPTION in EnumerateLocalFiles()... Exc: {exc.Message}");
                                }
                                // Points the displayed path at the target's own folder node.
                                FilePath = JObject.FromObject(new FileNode() { token = subDirName, name = subDirName });
                                RefreshFileList();
                                // If anything throws before this line, the task is never completed
                                // and _tcs stays set, so later Refresh calls wait on the same
                                // task.
                                tcs.SetResult(FileList);
                                _tcs = null;
                            }
                            catch (Exception ex)
                            {
                                string CR = Environment.NewLine;
                                LogFileStd.WriteLog(() => $"EXCEPTION in Refresh-ContinueWith(){CR}     Msg: {ex.Message}{CR}     StkTrc: {ex.StackTrace}");
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        string exString = ex.ToFullExceptionString();
                        LogFileStd.WriteLog(() => $"EXCEPTION in Refresh(){CR}     Msg: {ex.Message}{CR}     StkTrc: {ex.StackTrace}");
                        Console.WriteLine(exString);
                        tcs.SetResult(FileList);
                        _tcs = null;
                    }
                }
            }
            else
            {
                // Target is read without a null check here, so a null Target throws in this
                // branch.
                LogFileStd.WriteLog($"Not going to refresh files from {Target.Id}.", LogType.GeneralLog, LogLevel.Info);
            }
            return tsk;
        }

        private void RefreshFileList()
        {
            LogFileStd.WriteLog($"Refreshing file cache for {Target.Id}.", LogType.GeneralLog, LogLevel.Info);
            try
            {
                // An empty cache gives a new empty array; otherwise every node is serialized, so
                // FileList is a copy and not live nodes.
                FileList = (_fileListCache.Count > 0) ? JArray.FromObject(_fileListCache.Values) : new JArray();
                LogFileStd.WriteLog($"Refreshed file cache for {Target.Id}.", LogType.GeneralLog, LogLevel.Info);
            } catch (Exception ex) {
                Console.WriteLine(ex.ToFullExceptionString());
                LogFileStd.WriteLog($"Error occured while refreshing file cache for {Target.Id}.", LogType.GeneralLog, LogLevel.Info);
            }
        }

        /// <summary>
        /// Needs MeterRoot; only meter targets are listed, and a project or collection target
        /// leaves the cache untouched.
        /// </summary>
        async Task EnumerateMeterFiles(bool forceMeterRefresh = false)
        {
            if (MeterRoot != null)
            {
                var subDirName = MeterRoot.Name;

                // A forced refresh marks the model's list as stale; Spartan models also get
                // FileCount -1, which UpdateFileCount ignores.
                if (Target is MeterViewModelBase mvb && mvb.Model is MeterModelBase model && forceMeterRefresh)
                {
                    model.IsFileListUpdateNeeded = true;
                    if(model is SpartanMeterModelBase)
                        model.FileCount = -1;
                }

                IHasFiles target = Target;

                if (target is IMeterViewModel vm)
                {
                    LogFileStd.WriteLog(() => $"Requesting file list from {Target.Id}. Old list length {_fileListCache.Count}", LogType.GeneralLog, LogLevel.Info);
                    // When the meter returns null the cache is still cleared below, so only the
                    // later local merge refills it.
                    var rawList = await target.GetDataFileList();
                    LogFileStd.WriteLog(() => $"File list from {Target.Id} contains {rawList?.Count ?? 0} file entries.", LogType.GeneralLog, LogLevel.Info);
                    // The cache is rebuilt from the meter list alone; local-only entries come back
                    // when EnumerateLocalFiles merges the index.
                    _fileListCache.Clear();
                    if (null != rawList)
                    {
                        foreach (var file in rawList)
                        {
                            // The name without its extension becomes the base of the token that
                            // FromJObject builds.
                            var filename = Path.GetFileNameWithoutExtension((string)file["name"]);
                            // Each entry is converted with the meter's model, serial number and
                            // metric labels.
                            var node = FromJObject(filename, vm, (JObject)file);
                            // Entries with an empty token are dropped. When two meter entries give
                            // the same token, the first one stays; renaming the later node has no
                            // effect because that node is never stored.
                            if (!string.IsNullOrEmpty(node.token) && !_fileListCache.ContainsKey(node.token))
                            {
                                _fileListCache.AddOrUpdate(node.token, node, (s, n) => node);
                            }
                            else if (!string.IsNullOrEmpty(node.token))
                            {
                                node.token += "(Duplicate)";
                            }
                        }
                        LogFileStd.WriteLog(() => $"After processing file list from {Target.Id}, file list cache now contains {_fileListCache.Count} files.", LogType.GeneralLog, LogLevel.Info);
                    }
                }
            }
        }

        async Task EnumerateLocalFiles()
        {
            try
            {
                if (MeterRoot != null)
                {
                    LogFileStd.WriteLog($"Enumerating local files for {Target.Id}.", LogType.GeneralLog, LogLevel.Info);

                    var subDirName = MeterRoot.Name;

                    string model;
                    string serial;
                    if (Target is IMeterViewModel vm)
                    {
                        model = vm.Model.ModelName;
                        serial = vm.Model.SerialNumber;
                    }
                    else
                    {
                        model = "";
                        serial = "";
                    }

                    // As in Search, only a collection with a non-zero Id narrows the index query
                    // to its folder.
                    string folder = (Target is CollectionTabViewModel collTVM && collTVM.Id != 0) ? MeterRoot.FullName : "";

                    LogFileStd.WriteLog($"Updating file index for {Target.Id} in {MeterRoot.FullName}.", LogType.GeneralLog, LogLevel.Info);
                    // The folder is re-indexed first, so the index query below sees files added or
                    // removed on disk.
                    await _fileManagerModel.IndexDirectoryRecursively(MeterRoot.FullName);
                    LogFileStd.WriteLog($"Finished file indexing for {Target.Id} in {MeterRoot.FullName}.", LogType.GeneralLog, LogLevel.Info);

                    LogFileStd.WriteLog($"Getting file list from index for {Target.Id}.", LogType.GeneralLog, LogLevel.Info);
                    var fileList = await _fileManagerModel.GetFileList(model, serial, "", folder);
                    LogFileStd.WriteLog($"Got file list from index for {Target.Id} iterating over the list to merge with the meter's file list.", LogType.GeneralLog, LogLevel.Info);
                    // The index can hold several records for one token; only the most recently
                    // modified copy is kept for each token. For example, two copies with the same
                    // token reduce to the newer one.
                    var condensed = fileList.Select(n => FileNode.FromFileSummaryJObject(subDirName, (JObject)n))
                        .GroupBy(n => n.token)
                        .Select(g => g.OrderByDescending(n => n.localDateModified).First())
                        .ToList();
                    // Grouping by token above guarantees unique keys, so ToDictionary does not hit
                    // duplicates.
                    var present = condensed.ToDictionary(n => n.token);

                    // A cached node missing on disk is reset to 0 bytes if it is still on the
                    // meter, otherwise it is dropped. ConcurrentDictionary allows removal while
                    // this loop enumerates it.
                    foreach (var p in _fileListCache.Where(p => !present.ContainsKey(p.Key)))
                    {
                        if (_fileListCache.TryGetValue(p.Key, out var cacheNode))
                        {
                            if (cacheNode.onMeter)
                            {
                                // p.Value and cacheNode are the same node, so this marks the
                                // cached entry as not downloaded.
                                p.Value.downloaded = 0;
                            }
                            else
                            {
                                _fileListCache.TryRemove(p.Key, out var node);
                            }
                        }
                    }

                    foreach (var (token, newNode) in present)
                    {
                        if(_fileListCache.ContainsKey(token)) {
                            // A node known from both the meter and the disk keeps its cached
                            // instance and takes the index details through Merge.
                            _fileListCache[token].Merge(newNode);
                        }
                        else
                        {
                            // Files found only in the index are already on disk, so they count as
                            // fully downloaded.
                            newNode.downloaded = newNode.size;  // This is only files in the app's data folder so they must all be 100% downloaded
                            _fileListCache.AddOrUpdate(token, newNode, (s, n) => newNode);
                        }
                    }
                    LogFileStd.WriteLog(() => $"{_fileListCache.Count(f => f.Value.downloadPercent < 100)} of {_fileListCache.Count} files not fully downloaded.", LogType.GeneralLog, LogLevel.Info);
                }
                else
                {
                    LogFileStd.WriteLog($"Meter root folder not set for {Target.Id}, can't enumerate local files.", LogType.GeneralLog, LogLevel.Info);
                }
            } catch (Exception ex) {
                LogFileStd.WriteLog(ex.Message??"", LogType.GeneralLog, LogLevel.Info);
            }
        }

        public JObject SetExportXlsx(bool val)
        {
            // The property changes at once; saving the option runs on the thread pool and is not
            // awaited, so the empty result can return before it is stored.
            ExportXlsx = val;
            Task.Run(() => {
                SimpleIoc.Default.GetInstance<IPersistenceManager>().Set("Options", "ExportFilesToXlsx", val);
            });
            return new JObject();
        }

        public JObject SetOpenOnDownload(bool val)
        {
            OpenOnDownload = val;
            Task.Run(() => {
                SimpleIoc.Default.GetInstance<IPersistenceManager>().Set("Options", "OpenFilesAfterDownload", val);
            });

            return new JObject();
        }

        public void GetExportCheckboxesStates() {
            // Defaults when nothing is stored: Excel export on; JSON, CSV and sound-record export
            // off.
            ExportXlsx = SimpleIoc.Default.GetInstance<IPersistenceManager>().Get("Options", "ExportFilesToXlsx", true);
            ExportJson = SimpleIoc.Default.GetInstance<IPersistenceManager>().Get("Options", "ExportFilesToJson", false);
            ExportCsv = SimpleIoc.Default.GetInstance<IPersistenceManager>().Get("Options", "ExportFilesToCsv", false);
            ExportSoundRecords = SimpleIoc.Default.GetInstance<IPersistenceManager>().Get("Options", "ExportSoundRecords", false);
        }

        public void GetG4FileOptions() {
            // Defaults when nothing is stored: open after download on, recycle bin on,
            // command-line names off, empty pattern.
            OpenOnDownload = SimpleIoc.Default.GetInstance<IPersistenceManager>().Get("Options", "OpenFilesAfterDownload", true);
            EnableSendToRecycleBin = SimpleIoc.Default.GetInstance<IPersistenceManager>().Get("Options", "SendFilesToRecycleBin", true);
            UseCmdLineFileNames = SimpleIoc.Default.GetInstance<IPersistenceManager>().Get("Options", "UseCmdLineFileNames", false);
            CmdLineFileNamePattern = SimpleIoc.Default.GetInstance<IPersistenceManager>().Get("Options", "DefaultAudioSaveFileName", "");
            // The ".##" and "_##" placeholders are stripped from the stored pattern.
            CmdLineFileNamePattern = CmdLineFileNamePattern.Replace(".##", "").Replace("_##", "");
        }

        /// <summary>
        /// Always reports Success, even when nothing was pending or the meter was not connected and
        /// nothing was started.
        /// </summary>
        public async Task<JObject> DownloadAll()
        {
            var result = new JObject();
            // The file already being downloaded is left out so it is not queued a second time.
            var fileList = FileListCache.Values.Where(f => f.downloadPercent < 100 && f != DownloadInProgress).ToArray();
            if (fileList.Any())
            {
                if (Target is IMeterViewModel meterViewModelBase)
                {
                    if (meterViewModelBase.Model.Connection.IsConnected)
                    {
                        lock (_downloadsToDo)
                        {
                            // The first file is skipped when queuing because Download below starts
                            // it directly; if a download is already running, that first file is
                            // queued there instead.
                            foreach (FileNode node in fileList.Skip(1))
                            {
                                _downloadsToDo.Enqueue(node);
                            }
                        }

                        // extraDownloadOptions is false here, so files downloaded in bulk are
                        // never opened automatically when they finish.
                        await Download(fileList.First().token,false);
                    }
                }
            }

            result["Result"] = "Success";
            return result;
        }

        public Task<JObject> OpenInFolder(string token) {
            if (FileListCache.ContainsKey(token))
            {
                var fileNode = FileListCache[token];
                Console.WriteLine("Opening Containing Folder " + fileNode.localFileName);
                // The open is requested through a message; an unknown token still gets the Opening
                // result.
                Messenger.Default.Send(new MessagePayload("OpenContainingFolder", fileNode.localFileName));
            }
            return Task.FromResult(new JObject() {["Result"] = "Opening"});
        }

        public JObject GetSavedLimitLevel()
        {
            var result = new JObject();
            var persistenceManager = SimpleIoc.Default.GetInstance<IPersistenceManager>();
            // Defaults when nothing is stored: a limit level of 100.0 with the limit turned off.
            result["LimitLevel"] = persistenceManager.Get("ChartSettings", "LimitLevel", 100.0);
            result["HasLimitLevel"] = persistenceManager.Get("ChartSettings", "HasLimitLevel", false);
            return result;
        }

        public async Task<JObject> Download(string token, bool extraDownloadOptions, bool addMeta = true)
        {
            // Uses the Automatic cause by default, which DoDownload records in _lastCause for the
            // queued files that follow.
            return await DownloadWithCause(token, extraDownloadOptions, addMeta);
        }

        /// <summary>
        /// Results: Enqueued, the DoDownload result, Failed, Already Downloaded, or Token does not
        /// represent a file; an exception outside the inner handlers leaves the result null.
        /// </summary>
        public async Task<JObject> DownloadWithCause(string token, bool extraDownloadOptions, bool addMeta = true, DownloadCause cause = DownloadCause.Automatic) {
            LogFileStd.WriteLog("Wanting to download " + token + ".", LogType.GeneralLog, LogLevel.Info);
            JObject resultObj = null;
            try
            {
                if (this._fileListCache.ContainsKey(token))
                {
                    var fileNode = this._fileListCache[token];
                    if (fileNode.downloadPercent < 100)
                    {
                        // Clearing canceled lets a file that was canceled earlier be requested
                        // again.
                        fileNode.canceled = false;
                        fileNode.ExtraDownloadOptions = extraDownloadOptions;
                        fileNode.AddMeta = addMeta;

                        var doDownload = false;
                        // Only one download runs at a time: whoever finds _downloadInProgress null
                        // claims it, and every other request is queued unless the token is already
                        // waiting.
                        lock (_downloadsToDo)
                        {
                            LogFileStd.WriteLog("Downloading " + token + ".", LogType.GeneralLog, LogLevel.Info);
                            if (_downloadInProgress == null)
                            {
                                doDownload = true;
                                _downloadInProgress = fileNode;
                                LogFileStd.WriteLog("Downloading " + token + " next.", LogType.GeneralLog, LogLevel.Info);
                            }
                            else
                            {
                                if (!_downloadsToDo.Any(f => f.token == fileNode.token))
                                {
                                    LogFileStd.WriteLog("Enquing " + token + " for download.", LogType.GeneralLog, LogLevel.Info);
                                    _downloadsToDo.Enqueue(fileNode);
                                }
                                else
                                {
                                    LogFileStd.WriteLog(token + " already enqued for download.", LogType.GeneralLog, LogLevel.Info);
                                }

                                // A queued node is flagged as downloading right away so the UI
                                // shows it as pending before its transfer begins.
                                fileNode.downloading = true;
                                resultObj = new JObject() { { "Result", "Enqueued" } };
                            }
                        }

                        if (doDownload)
                        {
                            try
                            {
                                resultObj = await DoDownload(fileNode, cause);
                            }
                            catch (Exception ex)
                            {
                                ex.ToFullExceptionString();
                                resultObj = new JObject() { { "Result", "Failed" } };
                                // After a failure, the next queued file is started inline, but
                                // only if this node still owns the in-progress slot; a cancel may
                                // have cleared it already.
                                using (await _downloadGate.LockAsync())
                                {
                                    if (_downloadInProgress == fileNode)
                                    {
                                        if (_downloadsToDo.Count > 0)
                                        {
                                            _downloadInProgress = _downloadsToDo.Dequeue();
                                            resultObj = await DoDownload(_downloadInProgress, cause);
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

                        if (FileListChanges == null)
                        {
                            FileListChanges = new JArray();
                        }

                        // The requested node is published as changed whether it started, was
                        // queued, or failed.
                        FileListChanges.Add(JObject.FromObject(fileNode));
                        FileListChangesTimer();
                    } else {
                        LogFileStd.WriteLog(token + " has already been downloaded.", LogType.GeneralLog, LogLevel.Info);
                        resultObj = new JObject() { { "Result", "Already Downloaded" } };
                    }
                } else {
                    LogFileStd.WriteLog(token + " isn't a file.", LogType.GeneralLog, LogLevel.Info);
                    resultObj = new JObject() { { "Result", "Token does not represent a file" } };
                }
            } catch (Exception ex) {
                Console.WriteLine(ex.ToFullExceptionString());
            }
            return resultObj;
        }

        private async Task<JObject> DoDownload(FileNode file, DownloadCause cause)
        {
            // Stored so queued files started from Stream_Closed carry on with the same cause.
            _lastCause = cause;
            JObject resultObj;
            if (Target is IMeterViewModel vm) {
                // The download name is rebuilt from the meter folder, type, serial number, name,
                // extension, start time and storage, so the path does not depend on the name
                // listed from the meter.
                file.filename = CreateDownloadPath.GenerateDownloadFileName(((IHasFiles)vm).FolderPath, vm.Model.MeterType.ToString(), 
                    vm.Model.SerialNumber, file.name, Path.GetExtension(file.filename), file.startDate, file.storage);
                string localFileName = Path.Combine(MeterRoot.FullName, file.filename);
                LogFileStd.WriteLog("Downloading " + file.token + " to " + localFileName + ".", LogType.GeneralLog, LogLevel.Info);
                file.localFileName = localFileName;

                // Spartan targets get their metadata written into the data file after download, in
                // Stream_Closed, so no separate .meta file is made for them.
                if (AddMeta && file.AddMeta && !(Target is SpartanMeterViewModelBase))
                {
                    // The .meta file sits beside the data file; for example "/d/x.ld7" gets
                    // "/d/x.meta".
                    var metaFilePathName = Path.Combine(Path.GetDirectoryName(localFileName),Path.GetFileNameWithoutExtension(localFileName) + ".meta");
                    var generalInfo = new FileGeneralInfoClass
                    {
                        User=User,
                        Location=Location,
                        JobDescription=JobDescription,
                        Note=System.Uri.UnescapeDataString(Note),
                        SerialNumber=vm.Model.SerialNumber,
                        Model=vm.Model.ModelName,
                        FirmwareVersion=vm.Model.FirmwareVersion
                    };
                    CreateMetaFile(metaFilePathName, generalInfo);
                }

                // dateCreated must parse as a DateTime or an exception is thrown;
                // DownloadWithCause catches it, reports Failed, and moves the queue on.
                double epoch = (DateTime.Parse(file.dateCreated) - LDConstants.Epoch).TotalSeconds;

                ulong size = 0;
                // An existing local file counts as bytes already received, so its length decides
                // whether any of the file still has to be fetched.
                if (File.Exists(localFileName))
                {
                    FileInfo fi = new FileInfo(localFileName);
                    // For example, a node of 1000 bytes with a 400-byte local file is fetched;
                    // with a 1000-byte local file it takes the already-downloaded branch and
                    // records 1000 bytes.
                    size = (ulong)fi.Length;
                    var ext = Path.GetExtension(localFileName);
                    switch (ext.ToLower())
                    {
                        // Metadata already in a partial local file is cleared before the transfer
                        // resumes, so it does not end up mixed into the downloaded data.
                        case ".ldbin":
                            TranslatorBase m21Translator = new SlmTranslator(true);
                            m21Translator.ClearExistingMetadata(localFileName);
                            break;
                        case ".ld7":
                            TranslatorBase m730Translator = new SpartanTranslator();
                            m730Translator.ClearExistingMetadata(localFileName);
                            break;
                    }
                }

                // The file is only fetched when it is still on the meter, larger than the local
                // copy, and not canceled; otherwise the node is finished here and the next queued
                // file starts.
                if (file.onMeter && file.size > size && !file.canceled)
                {
                    LogFileStd.WriteLog($"{file.size - size} bytes still to download for {file.token}.", LogType.GeneralLog, LogLevel.Info);
                    // OpenOrCreate with ReadWrite sharing keeps an existing partial file; the
                    // write and close events drive progress and the queue.
                    var stream = new NotifyingFileStream(localFileName, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                        FileShare.ReadWrite);
                    stream.NotifyWrite += Stream_Written;
                    stream.NotifyClose += Stream_Closed;
                    _downloadFileStream = stream;
                    file.downloading = true;
                    Downloading = true;
                    // Completion is signalled through Stream_Closed and not by this await
                    // returning, so the queue is advanced there.
                    resultObj = await Target.StartFileDownload(file.name, file.type, file.storage, stream, cause);

                    // The list is republished so the node's downloading state shows while the
                    // transfer runs.
                    RefreshFileList();
                }
                else {
                    if (!file.onMeter) {
                        LogFileStd.WriteLog($"{file.token} not on {Target.Id}.", LogType.GeneralLog, LogLevel.Info);
                        resultObj = new JObject() { { "Result", "File not on meter" } };
                    } else {
                        // A file the meter reports no larger than the local copy is treated as
                        // complete, using the local length.
                        file.downloaded = size;
                        LogFileStd.WriteLog($"{file.token} already downloaded (size: {file.size}, downloaded: {size}.", LogType.GeneralLog, LogLevel.Info);
                        resultObj = new JObject() { { "Result", "File already downloaded" } };
                    }
                    file.downloading = false; // Downloading already done
                    lock (_downloadsToDo)
                    {
                        // The queue is advanced here because no stream is opened, so Stream_Closed
                        // will not run for this node.
                        if (_downloadsToDo.Count > 0) {
                            _downloadInProgress = _downloadsToDo.Dequeue();
                            // The next file is started without awaiting inside the lock; that
                            // keeps the lock short, but the chain recurses through skipped files
                            // one by one.
                            _ = DoDownload(_downloadInProgress, cause);
                        }
                        else {
                            LogFileStd.WriteLog($"Done downloading from {Target.Id}", LogType.GeneralLog, LogLevel.Info);
                            _downloadInProgress = null;
                            Downloading = false;
                        }
                    }

                    if (FileListChanges == null) {
                        FileListChanges = new JArray();
                    }
                    FileListChanges.Add(JObject.FromObject(file));
                    FileListChangesTimer();
                }
            } else {
                // Only meter targets can download; the slot and Downloading are left as they are.
                LogFileStd.WriteLog($"Not connected to {Target.Id}", LogType.GeneralLog, LogLevel.Info);
                resultObj = new JObject() { { "Result", "Unable to download without a meter" } };
            }

            return resultObj;
        }

        private void Stream_Closed(object sender, FileEventArgs e)
        {
            if (sender is INotifyingStream stream)
            {
                // Unsubscribing first keeps the closed stream from raising further events into
                // this view model.
                stream.NotifyWrite -= Stream_Written;
                stream.NotifyClose -= Stream_Closed;

                // Stream_Closed reads the current _downloadInProgress rather than anything on the
                // stream, so it relies on that field still naming the file whose stream just
                // closed.
                var file = _downloadInProgress;

                try {
                    LogFileStd.WriteLog($"{file.name} closed with a length of {file.downloaded}.", LogType.GeneralLog, LogLevel.Info);

                    FileInfo fi;
                    // Setting CreationTimeUtc on a FileInfo writes the timestamp to the file
                    // itself, using startDate as seconds after the constant epoch.
                    fi = new FileInfo(file.localFileName)
                    {
                        CreationTimeUtc = LDConstants.Epoch.AddSeconds(file.startDate),
                    };
                    // The file is stamped with the time from startDate; adding the gap between
                    // CreationTimeUtc and local CreationTime moves the stored value by the local
                    // UTC offset.
                    fi.CreationTimeUtc = fi.CreationTimeUtc + (fi.CreationTimeUtc - fi.CreationTime);
                    var win = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

                    if (e.Failed)
                    {
                        if (e.Cause == FileEventCause.Precondition)
                        {
                            LogFileStd.WriteLog("Downloading is not allowed at this time, try again later.", LogType.GeneralLog, LogLevel.Info);
                            var messageViewModel = new MessageDialogViewModel()
                            {
                                Button = LDMessageBoxButton.OK,
                                Title = MimeMex.Properties.Resources.GIDS_DownloadFailed,
                                Message = e.Message,
                                DontShowType = DontShowList.Download,

                            };
                            // A precondition failure clears the node's downloading flag, shows the
                            // message without waiting, and is never retried.
                            file.downloading = false;
                            DialogService.InvokeDialog(messageViewModel, null)
                                .SafeFireAndForget();
                            // A BadState failure is not retried, and this return skips Tries, but
                            // the finally block below still dequeues the next file or clears the
                            // download state.
                            return;
                        }

                        // A failed transfer is re-queued while Tries is 3 or less, so a file gets
                        // at most four attempts in all: the first plus three retries. After that
                        // it is left unqueued, and the finally block moves on to the next file.
                        file.Tries++;
                        // For example, the first failure takes Tries from 0 to 1 and the node goes
                        // back into the queue behind any files already waiting.
                        if (file.Tries <= 3)
                        {
                            LogFileStd.WriteLog($"Retrying to download {file.name} since it failed at {file.downloadPercent}%.", LogType.GeneralLog, LogLevel.Info);
                            lock (_downloadsToDo)
                            {
                                _downloadsToDo.Enqueue(file);
                            }

                            return;
                        }

                        LogFileStd.WriteLog("Giving up trying to download " + file.name + ".", LogType.GeneralLog, LogLevel.Info);
                        return;
                    }

                    file.downloading = false;

                    // The export options are reread from storage here so a change made during the
                    // download applies to the post-processing.
                    ExportXlsx = _options.Get($"Options", "ExportFilesToXlsx", true);
                    ExportJson = _options.Get($"Options", "ExportFilesToJson", false);
                    ExportCsv = _options.Get($"Options", "ExportFilesToCsv", false);
                    ExportSoundRecords = _options.Get($"Options", "ExportSoundRecords", false);

                    LogFileStd.WriteLog("Performing post download operations on " + file.name + ".", LogType.GeneralLog, LogLevel.Info);
                    // Post-processing runs only on Windows and only when the whole file arrived.
                    if (win && file.downloadPercent >= 100)
                    {
                        if (Target is SpartanMeterViewModelBase)
                        {
                            // Spartan files get their metadata record appended to the data file;
                            // user fields are filled only when AddMeta is true.
                            var rec = new SpartanMetaRecord();
                            rec.Version = rec.AppVersion;
                            rec.Issue20389 = true;
                            if (AddMeta)
                            {
                                rec.GeneralBlock.GeneralInfo.User = User;
                                rec.GeneralBlock.GeneralInfo.JobDescription = JobDescription;
                                rec.GeneralBlock.GeneralInfo.Location = Location;
                                rec.GeneralBlock.GeneralInfo.Note = Note;
                            }
                            rec?.WriteToFile(file.localFileName);
                        }
                        // Indexing must finish before the file is opened or exported, so the
                        // follow-up work is chained onto IndexFile instead of running alongside
                        // it; the chain is fire-and-forget, so Stream_Closed does not wait for it.
                        _fileManagerModel.IndexFile(new FileInfo(file.localFileName)).ContinueWithAsync(async () => {
                            if (file.ExtraDownloadOptions && OpenOnDownload) {
                                _fileListCache[file.token] = file;
                                await OpenFileAndExport(file.token, true);
                            } else if (ExportXlsx || ExportJson || ExportCsv || ExportSoundRecords ) {
                                SendDownloadFinishedMsg(file);
                            }
                        }).SafeFireAndForget();

                    }
                }
                finally
                {
                    // This finally block always runs, even after the early returns for a retry or
                    // a give-up; it is what hands the next queued file to DoDownload, so a failed
                    // download still lets the queue move on.
                    lock (_downloadsToDo)
                    {
                        // Any queued node, including a retried one, is started here; with an empty
                        // queue the slot is freed and completion is reported.
                        LogFileStd.WriteLog($"Got lock to be set for {Target.Id}.", LogType.GeneralLog, LogLevel.Info);

                        if (_downloadsToDo.Count > 0)
                        {
                            LogFileStd.WriteLog($"Proceeding to download next file (of {_downloadsToDo.Count}) for {Target.Id}.", LogType.GeneralLog, LogLevel.Info);
                            _downloadInProgress = _downloadsToDo.Dequeue();
                            // _lastCause is reused because the close event does not carry the
                            // cause that started this chain of downloads.
                            _ = DoDownload(_downloadInProgress, _lastCause);
                        }
                        else
                        {
                            LogFileStd.WriteLog($"No more files to download from {Target.Id}.", LogType.GeneralLog, LogLevel.Info);
                            _downloadInProgress = null;
                            DownloadsComplete?.Invoke(this, Target.Id);
                            Downloading = false;
                        }
                    }

                    // Once nothing is downloading, an active Spartan meter gets its live data
                    // updates restarted.
                    if (!Downloading)
                    {
                        if (Target is ISpartanMeterViewModel spartanTarget && spartanTarget.IsActive)
                        {
                            spartanTarget.StartLiveDataUpdates().SafeFireAndForget();
                        }
                    }

                    if (FileListChanges == null) {
                        FileListChanges = new JArray();
                    }

                    // The handler gets file.filename while localFileName still holds the full
                    // path; right after this, localFileName is set again to the full path of the
                    // generated file name.
                    FileFinishedDownload?.Invoke(this, file.filename);
                    // The final size comes from the close event, so a partial or failed transfer
                    // leaves downloadPercent below 100, and the next local enumeration treats it
                    // as not downloaded.
                    file.downloaded = (ulong)e.Size;
                    // localFileName is set again from the generated name so later deletes and
                    // opens find the file.
                    file.localFileName = Path.Combine(MeterRoot.FullName, file.filename);
                    FileListChanges.Add(JObject.FromObject(file));
                    FileListChangesTimer();
                    // The cache entry for this token is replaced by this node instance before the
                    // list is republished.
                    _fileListCache[file.token] = file;
                    RefreshFileList();

                    LogFileStd.WriteLog($"Successfully finished closing {file.name} (from {Target.Id}.", LogType.GeneralLog, LogLevel.Info);
                }
            }
        }

        /// <summary>
        /// Asks for a command-line style translation: the file is not opened, only exported with
        /// the current options.
        /// </summary>
        private void SendDownloadFinishedMsg(FileNode node) {
            var obj = new JObject()
            {
                ["PathName"] = node.localFileName,
                ["OpenFile"] = false,
                ["CommandLine"] = true,
                ["ExportXlsx"] = ExportXlsx,
                ["ExportJson"] = ExportJson,
                ["ExportCsv"] = ExportCsv,
                ["ExportSoundRecords"] = ExportSoundRecords
            };

            Messenger.Default.Send(new MessagePayload("TranslateMeterFile", obj));
        }

        /// <summary>
        /// Handles each write to a download stream; e.Size is stored as the node's downloaded byte
        /// count.
        /// </summary>
        private void Stream_Written(object sender, FileWriteEventArgs e)
        {
            if (sender is INotifyingStream file)
            {
                // Progress is only counted when the stream belongs to the current download, so a
                // stream still closing after a cancel cannot update another file's node.
                if (_downloadInProgress != null && file.Name == _downloadInProgress.localFileName)
                {
                    var fileNode = _downloadInProgress;
                    // The percentage is taken before the byte count changes so the two values can
                    // be compared.
                    var oldPercent = fileNode.downloadPercent;
                    fileNode.downloaded = (ulong)e.Size;


                    if (FileListChanges == null) {
                        FileListChanges = new JArray();
                    }

                    // A change is only published when the whole percentage changes, which stops
                    // every written block from adding an entry to FileListChanges.
                    if (oldPercent != fileNode.downloadPercent) {
                        FileListChanges.Add(JObject.FromObject(fileNode));
                        FileListChangesTimer();
                    }
                    LastDownloadBlockTime = DateTime.Now;
                    LogFileStd.WriteLog(() => $"Wrote {e.Size} bytes ({fileNode.downloadPercent}%) to {file.Name}.", LogType.GeneralLog, LogLevel.DebugHigh);
                }
            }
        }

        /// <summary>
        /// Only a notification that is exactly DataFolder rereads the data path; other options are
        /// reread where they are used.
        /// </summary>
        private void _options_OptionsChanged(object sender, OptionChangeType e)
        {
            if(e == OptionChangeType.DataFolder)
            {
                ReadMeterDataPathOption();
            }
        }

        private void ReadMeterDataPathOption()
        {
            var r = _provder.GetPathProvider();
            var d = r.GetPathToMeterData();

            // The root is replaced and created when missing; MeterRoot builds on it the next time
            // it is read.
            MetersRoot = new DirectoryInfo(d);

            if (!MetersRoot.Exists)
            {
                MetersRoot.Create();
            }
        }

        /// <summary>
        /// This batches change notifications: while one pass is running, later calls only set
        /// _newFileListChange, and they are folded into the same pass instead of starting another.
        /// </summary>
        private async Task FileListChangesTimer() {
            _newFileListChange = true;
            if (!_fileListTimerInProgress) {
                _fileListTimerInProgress = true;
                if (_newFileListChange) {
                    _newFileListChange = false;
                    // Each batch stamps the target's last download time.
                    Target.LastDownloadTimeStamp = DateTime.Now;
                    if (Target is IMeterViewModel mvm)
                    {
                        var model = mvm.Model as SpartanMeterModelBase;
                        // For an active Spartan meter, live data stops while files are changing;
                        // StartUpdatesTimer restarts it, but only for an M730 view model.
                        if (model!=null && mvm.Model.IsActiveMeter)
                        {
                            await model.StopLiveDataUpdates();
                            StartUpdatesTimer();
                        }
                    }
                    // The 100 ms pause lets more changes collect in FileListChanges before a
                    // single PropertyChanged is raised for the whole batch.
                    await Task.Delay(100);

                    Console.WriteLine("Notifying FileListChanges for " + Target.Nickname);
                    this.RaisePropertyChanged(nameof(FileListChanges));
                }
                // The batch is replaced after it is announced; changes added after the
                // notification but before this line end up in the dropped array.
                FileListChanges = new JArray();
                _fileListTimerInProgress = false;
                // This wait happens after _fileListTimerInProgress is cleared, so it does not
                // block the next pass; it only delays this task from completing.
                await Task.Delay(1000);
            }
        }

        /// <summary>
        /// This loop polls every 100 ms. Once Target.IsDownloading has been false for more than 10
        /// seconds, it restarts live data on an M730 target and exits. _keepCheckingStatus makes
        /// sure only one loop runs at a time.
        /// </summary>
        private async Task StartUpdatesTimer() {
            // For example, if IsDownloading was last true at time t, the loop restarts live data
            // shortly after t plus 10 seconds and stops.
            if (!_keepCheckingStatus)
            {
                _keepCheckingStatus = true;
                DateTime lastUpdate = DateTime.Now;
                while (_keepCheckingStatus)
                {
                    if (Target.IsDownloading)
                    {
                        lastUpdate = DateTime.Now;
                    } else if((DateTime.Now - lastUpdate).TotalSeconds > 10)
                    {
                        _keepCheckingStatus = false;
                        if (Target is M730MeterViewModel mvm)
                        {
                            if(mvm.Model is SpartanMeterModelBase smm)
                            {
                                smm.StartLiveDataUpdates();
                            }
                        }
                    }
                    await Task.Delay(100);
                }
            }
        }

        /// <summary>
        /// Returns an Error result when the type is neither "Meter" nor "Local", or when the meter
        /// call gives nothing back.
        /// </summary>
        public async Task<JObject> DeleteAllFiles(string type, bool deleteOtherFiles, bool sendToRecycleBin)
        {
            Console.WriteLine("Delete All Files " + type);

            JObject result = null;

            switch (type)
            {
                case "Meter":
                    if (Target != null)
                    {
                        result = await Target.DeleteAllFiles();
                    }
                    break;
                case "Local":
                    // Every cached token is passed, so the result is only the one recorded for the
                    // last token.
                    result = await DeleteLocalFiles(JArray.FromObject(_fileListCache.Keys), deleteOtherFiles, sendToRecycleBin);
                    RefreshFileList();
                    // FileCount is announced again so views reread it after the local files are
                    // gone.
                    this.RaisePropertyChanged(nameof(FileCount));
                    break;
            }

            if (result == null)
            {
                result = new JObject();
                result["Result"] = "Error";
            }

            return result;
        }

        /// <summary>
        /// Deletes one local data file, its .meta file and, when deleteOtherFiles is true, the
        /// Excel, JSON and two sound-record items beside it.
        /// </summary>
        public Task<JObject> DeleteLocalFile(string token, bool deleteOtherFiles, bool sendToRecycleBin)
        {
            JObject resultObj = null;
            if (this._fileListCache.ContainsKey(token))
            {
                var file = this._fileListCache[token];
                // Both paths are combined with MeterRoot, but when localFileName is already
                // absolute Path.Combine returns it unchanged.
                string fileToDelete = Path.Combine(MeterRoot.FullName, file.filename);
                if (file.localFileName != null)
                {
                    fileToDelete = Path.Combine(MeterRoot.FullName, file.localFileName);
                }
                if (File.Exists(fileToDelete))
                {
                    try
                    {
                        // The data file is removed first; the .meta sibling is removed next, and
                        // is asked for even when no such file was created.
                        _recycleBin.DeleteFile(fileToDelete, sendToRecycleBin);
                        var associatedMetaFile = Path.Combine(Path.GetDirectoryName(fileToDelete), Path.GetFileNameWithoutExtension(fileToDelete) + ".meta");
                        _recycleBin.DeleteFile(associatedMetaFile, sendToRecycleBin);
                        // The extra items share the data file's base name: for example "x.ld7" has
                        // "x.xlsx", "x.json", "x_SR" and "x_csv" beside it, each deleted as a file
                        // or a folder.
                        if (deleteOtherFiles)
                        {
                            var associatedXlsxFile = Path.Combine(Path.GetDirectoryName(fileToDelete), Path.GetFileNameWithoutExtension(fileToDelete) + ".xlsx");
                            DeleteOtherFiles(associatedXlsxFile, sendToRecycleBin);
                            var associatedJsonFile =  Path.Combine(Path.GetDirectoryName(fileToDelete), Path.GetFileNameWithoutExtension(fileToDelete) + ".json");
                            DeleteOtherFiles(associatedJsonFile, sendToRecycleBin);
                            var associatedSoundFolderM21 =  Path.Combine(Path.GetDirectoryName(fileToDelete), Path.GetFileNameWithoutExtension(fileToDelete) + "_SR");
                            DeleteOtherFiles(associatedSoundFolderM21, sendToRecycleBin);
                            var associatedSoundFolderM730 =  Path.Combine(Path.GetDirectoryName(fileToDelete), Path.GetFileNameWithoutExtension(fileToDelete) + "_csv");
                            DeleteOtherFiles(associatedSoundFolderM730, sendToRecycleBin);
                        }

                        // Checking again after deleting catches a delete that raised no exception
                        // but left the file in place.
                        if (File.Exists(fileToDelete))
                        {
                            resultObj = new JObject() { { "Result", "Failure" } };
                        }
                        else
                        {
                            resultObj = new JObject() { { "Result", "Success" } };
                            // The index removal is started without being awaited, so the result
                            // returns before the index is updated.
                            _fileManagerModel.RemoveFromDatabase(fileToDelete);
                        }
                    }
                    catch (IOException ex)
                    {
                        ex.ToFullExceptionString();
                        // An IOException is reported as a busy file, with the node's name included
                        // in the result.
                        resultObj = new JObject() { { "Result", "Failure" }, { "Message", "File Busy" }, { "File", file.name } };
                    }
                    catch (Exception ex)
                    {
                        string errorMsg = ex.ToFullExceptionString();
                        resultObj = new JObject() { { "Result", "Failure" }, { "Message", errorMsg } };
                    }
                }
                else
                {
                    resultObj = new JObject() { { "Result", "File does not exist locally" } };
                }

                // Whether or not the delete worked, a node still on the meter is reset to not
                // downloaded, and a node only on disk leaves the cache.
                if (file.onMeter)
                {
                    file.downloaded = 0;
                }
                else
                {
                    this._fileListCache.TryRemove(token, out FileNode node);
                }
                RefreshFileList();
            } else
            {
                resultObj = new JObject() { { "Result", "Token does not represent a file" } };
            }

            return Task.FromResult(resultObj);
        }

        /// <summary>
        /// Same per-file steps as DeleteLocalFile, plus the per-worksheet CSV files; the list is
        /// republished once after all tokens are handled.
        /// </summary>
        public Task<JObject> DeleteLocalFiles(JArray tokens, bool deleteOtherFiles, bool sendToRecycleBin)
        {
            JObject resultObj = null;
            // Only the result of the last token is returned; results for earlier tokens are
            // overwritten.
            foreach (var t in tokens)
            {
                var token = (string)t;
                if (this._fileListCache.TryGetValue(token, out FileNode file))
                {
                    // As in DeleteLocalFile, an absolute localFileName takes over from the
                    // MeterRoot-based name.
                    string fileToDelete = Path.Combine(MeterRoot.FullName, file.filename);
                    if (file.localFileName != null)
                    {
                        fileToDelete = Path.Combine(MeterRoot.FullName, file.localFileName);
                    }
                    if (File.Exists(fileToDelete))
                    {
                        try
                        {
                            _recycleBin.DeleteFile(fileToDelete, sendToRecycleBin);
                            var associatedMetaFile = Path.Combine(Path.GetDirectoryName(fileToDelete), Path.GetFileNameWithoutExtension(fileToDelete) + ".meta");
                            _recycleBin.DeleteFile(associatedMetaFile, sendToRecycleBin);
                            if (deleteOtherFiles)
                            {
                                var associatedXlsxFile = Path.Combine(Path.GetDirectoryName(fileToDelete), Path.GetFileNameWithoutExtension(fileToDelete) + ".xlsx");
                                DeleteOtherFiles(associatedXlsxFile, sendToRecycleBin);
                                var associatedJsonFile =  Path.Combine(Path.GetDirectoryName(fileToDelete), Path.GetFileNameWithoutExtension(fileToDelete) + ".json");
                                DeleteOtherFiles(associatedJsonFile, sendToRecycleBin);
                                var associatedSoundFolderM21 =  Path.Combine(Path.GetDirectoryName(fileToDelete), Path.GetFileNameWithoutExtension(fileToDelete) + "_SR");
                                DeleteOtherFiles(associatedSoundFolderM21, sendToRecycleBin);
                                var associatedSoundFolderM730 =  Path.Combine(Path.GetDirectoryName(fileToDelete), Path.GetFileNameWithoutExtension(fileToDelete) + "_csv");
                                DeleteOtherFiles(associatedSoundFolderM730, sendToRecycleBin);
                                // The per-worksheet CSV folders are only cleaned up when a
                                // Summary_CSV folder exists next to the data file.
                                var associatedXLGFolder = Path.Combine(Path.GetDirectoryName(fileToDelete), "Summary_CSV");
                                if (Directory.Exists(associatedXLGFolder))
                                {
                                    RemoveCSVFileFromWorksheetNamedFolder(fileToDelete, "Summary_CSV", sendToRecycleBin);
                                    RemoveCSVFileFromWorksheetNamedFolder(fileToDelete, "Event History_CSV", sendToRecycleBin);
                                    RemoveCSVFileFromWorksheetNamedFolder(fileToDelete, "OBA_CSV", sendToRecycleBin);
                                    RemoveCSVFileFromWorksheetNamedFolder(fileToDelete, "Session Log_CSV", sendToRecycleBin);
                                    RemoveCSVFileFromWorksheetNamedFolder(fileToDelete, "Statistics_CSV", sendToRecycleBin);
                                    RemoveCSVFileFromWorksheetNamedFolder(fileToDelete, "Time History_CSV", sendToRecycleBin);
                                }
                            }

                            if (File.Exists(fileToDelete))
                            {
                                resultObj = new JObject() { { "Result", "Failure" } };
                            }
                            else
                            {
                                resultObj = new JObject() { { "Result", "Success" } };
                                // The index removal is not awaited here either.
                                _fileManagerModel.RemoveFromDatabase(fileToDelete);
                            }
                        }
                        catch (IOException ex)
                        {
                            ex.ToFullExceptionString();
                            resultObj = new JObject() { { "Result", "Failure" }, { "Message", "File Busy" }, { "File", file.name } };
                        }
                        catch (Exception ex)
                        {
                            string errorMsg = ex.ToFullExceptionString();
                            resultObj = new JObject() { { "Result", "Failure" }, { "Message", errorMsg } };
                        }
                    }
                    else
                    {
                        resultObj = new JObject() { { "Result", "File does not exist locally" } };
                    }

                    if (file.onMeter)
                    {
                        file.downloaded = 0;
                    }
                    else
                    {
                        _fileListCache.TryRemove(token, out var node);
                    }
                } else
                {
                    resultObj = new JObject() { { "Result", "Token does not represent a file" } };
                }
            } 

            RefreshFileList();
            return Task.FromResult(resultObj);
        }

        private void RemoveCSVFileFromWorksheetNamedFolder(string fullPath, string fileSuffix, bool sendToRecycleBin)
        {
            // For example, fullPath "d/A.ld7" with suffix "OBA_CSV" gives "d/OBA_CSV/A_OBA.CSV".
            var associatedFilePath = Path.Combine(Path.Combine(Path.GetDirectoryName(fullPath), fileSuffix), (Path.GetFileNameWithoutExtension(fullPath) + "_" + fileSuffix.Replace("_", ".")));
            _recycleBin.DeleteFile(associatedFilePath, sendToRecycleBin);
        }

        /// <summary>
        /// Only tokens still on the meter are sent, all in a single meter call; the meter's result
        /// is returned.
        /// </summary>
        public async Task<JObject> DeleteMeterFiles(JArray tokens)
        {
            JObject resultObj = null;

            List<FileNode> nodesToDelete = new List<FileNode>();

            foreach (var t in tokens)
            {
                var token = (string)t;

                if (this._fileListCache.ContainsKey(token) && this._fileListCache[token].onMeter)
                {
                    nodesToDelete.Add(this._fileListCache[token]);
                }
            }

            if (Target is IMeterViewModel mvm && nodesToDelete.Count > 0)
            {
                resultObj = await mvm.DeleteFiles(nodesToDelete);

                foreach (var file in nodesToDelete)
                {
                    // Only a zero-length local file is deleted; any data already received is kept.
                    string fileToDelete = Path.Combine(MeterRoot.FullName, file.localFileName);
                    if (File.Exists(fileToDelete))
                    {
                        var length = new FileInfo(fileToDelete).Length;
                        // Only an empty local file is removed, since a partial download that never
                        // received data has nothing worth keeping.
                        if (length == 0)
                        {
                            File.Delete(fileToDelete);
                        }
                    }

                    // A node that has local data stays in the list as local-only; one with no data
                    // is removed from the cache.
                    if (file.downloaded > 0)
                    {
                        file.onMeter = false;
                    }
                    else
                    {
                        this._fileListCache.TryRemove(file.token, out FileNode node);
                    }
                }

                RefreshFileList();
            } else
            {
                // Returned when no requested token is on the meter or when the target is not a
                // meter.
                resultObj = new JObject() { { "Result", "File not on meter" } };
            }

            return resultObj;
        }

        /// <summary>
        /// A token that is local only, or a target that is not a meter, gets the File not on meter
        /// result.
        /// </summary>
        public async Task<JObject> DeleteMeterFile(string token)
        {
            JObject resultObj = null;
            if (this._fileListCache.ContainsKey(token))
            {
                var file = this._fileListCache[token];
                if (file.onMeter)
                {
                    if (Target is IMeterViewModel mvm)
                    {
                        // The meter deletes the file by name, type and storage location, the same
                        // values used to download it.
                        resultObj = await mvm.DeleteFile(file.name, file.type, file.storage);

                        string fileToDelete = Path.Combine(MeterRoot.FullName, file.localFileName);
                        if (File.Exists(fileToDelete))
                        {
                            var length = new FileInfo(fileToDelete).Length;
                            if (length == 0)
                            {
                                File.Delete(fileToDelete);
                            }
                        }

                        if (file.downloaded > 0)
                        {
                            file.onMeter = false;
                        }
                        else
                        {
                            this._fileListCache.TryRemove(token, out FileNode node);
                        }

                        RefreshFileList();
                        return resultObj;
                    }
                }

                resultObj = new JObject() { { "Result", "File not on meter" } };
            } else
            {
                resultObj = new JObject() { { "Result", "Token does not represent a file" } };
            }

            return resultObj;
        }

        /// <summary>
        /// Does nothing but raise Downloading when no download is running; otherwise it clears the
        /// whole queue and closes the current stream.
        /// </summary>
        public async Task CancelDownloads()
        {
            if (Downloading)
            {
                try
                {
                    lock(_downloadsToDo)
                    {
                        foreach (FileNode node in _downloadsToDo.ToList())
                        {
                            if (node != null)
                            {
                                node.downloading = false;
                                // Queued nodes are published with downloading false so the views
                                // stop showing them as pending.
                                FileListChanges.Add(JObject.FromObject(node));
                            }
                        }
                        _downloadsToDo.Clear();
                        if (_downloadInProgress != null)
                        {
                            // Closing the stream raises Stream_Closed, which runs while this lock
                            // is held; the queue is cleared first so the close handler finds
                            // nothing left to start.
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
                    // Listeners hear that downloads completed even if clearing the queue threw.
                    DownloadsComplete?.Invoke(this, Target.Id);
                }
                // SLM meters are also told on the meter side that downloading has ended.
                if (Target is SlmMeterViewModelBase mvm)
                {
                    await mvm.EndDownload();
                }

                RefreshFileList();
            }

            // Raised on every call so views reread the Downloading state.
            this.RaisePropertyChanged(nameof(Downloading));
        }

        /// <summary>
        /// Canceled queued nodes stay in the queue: when DoDownload reaches one, the canceled flag
        /// skips the transfer and it is treated as already downloaded at its local size.
        /// </summary>
        public void CancelDownload(string token)
        {
            if (Downloading)
            {
                using (_downloadGate.Lock())
                {
                    var canceledList = _downloadsToDo.Where(d => d.token == token).ToList();
                    if (canceledList.Any())
                    {
                        foreach (var node in canceledList)
                        {
                            if (node != null)
                            {
                                node.canceled = true;
                                FileListChanges.Add(JObject.FromObject(node));
                            }
                        }
                    }

                    if (_downloadInProgress?.token == token)
                    {
                        // The stream is closed before the fields are cleared, so Stream_Closed may
                        // still read _downloadInProgress as this node.
                        var canceledNode = _downloadInProgress;
                        _downloadFileStream.Close();
                        if (_downloadInProgress == canceledNode)
                        {
                            _downloadInProgress = null;
                            _downloadFileStream = null;
                        }
                    }
                    // Downloading is only cleared when every remaining queued entry was canceled
                    // and nothing is in progress.
                    if (_downloadsToDo.Count - canceledList.Count == 0 && _downloadInProgress == null)
                    {
                        Downloading = false;
                    }
                }

                RefreshFileList();
            }
        }

        public FileNode FromJObject(string token, IMeterViewModel meter, JObject data)
        {
            var node = new FileNode();
            try
            {
                // If any field fails to parse, the node is still returned half-filled; a node
                // without a token is dropped by EnumerateMeterFiles.
                node.name = Path.GetFileNameWithoutExtension((string)data["name"]);
                // A missing size counts as 0 bytes, so the node never looks larger than its local
                // copy.
                node.size = (ulong?)data["size"] ?? 0;
                // When the meter gives no type, the extension of the name, dot included, is used
                // instead.
                node.type = (string)data["type"] ?? Path.GetExtension((string) data["name"]);
                node.parent = meter.HeaderText;
                node.isFile = true;
                node.onMeter = true;
                node.downloading = false;
                try
                {
                    // startTime may come as a negative number that does not fit a uint; in that
                    // case it is read as an int and cast.
                    node.startDate = data.Value<uint?>("startTime")??0;
                }
                catch
                {
                    node.startDate = (uint) (data.Value<int?>("startTime")??0);
                }

                // -99.9 is the metric value used when the meter gives none; for .f files without
                // units it is set again.
                node.metric = (float?)data["m"] ?? -99.9f;
                // A missing metric type code is treated as 0 and turned into a label by the meter
                // view model.
                node.metricType = meter.GetMetricTypeLabel((int?)data["t"] ?? 0);
                node.storage = (int?)data["storage"] ?? 0;
                node.model = meter.Model.ModelName;
                node.serialNumber = meter.Model.SerialNumber;
                node.runTime = (int?)data["runTime"] ?? 0;
                var name = (string) data["name"];
                var ext = Path.GetExtension(name);

                if (ext == ".f")
                {
                    if (data.TryGetValue("units", out var t))
                    {
                        node.metricType = t.Value<string>().Replace('²', '²');
                    }
                    else
                    {
                        node.metric = -99.9f;
                    }
                } else if (ext == ".raw")
                {
                    // Only the token changes for .raw files; the name and file name keep their own
                    // values.
                    token += "-raw";
                }

                node.filename = CreateDownloadPath.GenerateDownloadFileName(((IHasFiles)meter).FolderPath, meter.Model.MeterType.ToString(), 
                    meter.Model.SerialNumber, Path.GetFileNameWithoutExtension(name), ext, node.startDate, node.storage);
                // localFileName starts as the bare generated name; DoDownload replaces it with a
                // full path under MeterRoot.
                node.localFileName = node.filename;
                // The token is model-serial-name-startTime, with "-raw" for .raw files and "-usb"
                // for storage 3, so the same name stored at different times or places gets
                // distinct keys.
                node.token = meter.Model.ModelName + "-" + meter.Model.SerialNumber + "-" + token + "-" + node.startDate.ToString();
                if (3 == node.storage)
                {
                    node.token += "-usb";
                }
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex.ToFullExceptionString());
            }

            return node;
        }

        /// <summary>
        /// Esentially just a wrapper around a call to FileManagerModel.UpdateOrAddRecord
        /// </summary>
        /// <param name="record"></param>
        /// <returns></returns>
        public Task UpdateOrAddRecord(ILDRecord record)
        {
            // The label passed alongside the record names this method as the caller.
            return _fileManagerModel.UpdateOrAddRecord(record, "UpdateOrAddRecord");
        }

        /// <summary>
        /// Esentially just a wrapper around a call to FileManagerModel.MoveDirectory
        /// </summary>
        /// <param name="oldPath"></param>
        /// <param name="newPath"></param>
        /// <returns></returns>
        public Task MoveDirectory(string oldPath, string newPath)
        {
            return _fileManagerModel.MoveDirectory(oldPath, newPath);
        }

        /// <summary>
        /// Only the G4 checkbox notification is handled; every other message is ignored.
        /// </summary>
        private void ProcessMessage(MessagePayload notificationMessage)
        {
            if (notificationMessage.Notification == "G4OptionXlsxCheckboxChanged")
            {
                GetExportCheckboxesStates();
            }
        }

        /// <summary>
        /// A folder is removed with all its contents, a file directly, and a path that is neither
        /// is left alone.
        /// </summary>
        private void DeleteOtherFiles(string path, bool sendToRecycleBin)
        {
            if (Directory.Exists(path))
            {
                DeleteFolderAndContents(path, sendToRecycleBin);
                return;
            }

            if (File.Exists(path))
            {
                _recycleBin.DeleteFile(path, sendToRecycleBin);
            }
        }

        /// <summary>
        /// Files are deleted first, then each subdirectory, then the folder. Returns false if any
        /// file could not be deleted; a failure to delete the folder itself is not counted.
        /// </summary>
        private bool DeleteFolderAndContents(string path, bool sendToRecycleBin)
        {
            var result = true;
            DirectoryInfo dir = new DirectoryInfo(path);
            // Both enumerations are lazy, so every pass below reads the disk again.
            var files = dir.EnumerateFiles("*.*", SearchOption.AllDirectories);
            var dirs = dir.EnumerateDirectories("*.*", SearchOption.AllDirectories);
            // These counts enumerate the disk, and the loops below enumerate it a second time.
            int fileCount = files.Count();
            int dirCount = dirs.Count();

            if (fileCount > 0)
            {
                foreach (var file in files)
                {
                    try
                    {
                        // Each file is handed to the recycle-bin service; a failure is logged and
                        // recorded in the result, and the remaining files are still tried.
                        _recycleBin.DeleteFile(file.FullName, sendToRecycleBin);
                    }
                    catch (Exception ex)
                    {
                        ex.ToFullExceptionString();
                        result = false;
                    }
                }
            }

            if (dirCount > 0)
            {
                foreach (var f in dirs)
                {
                    // dirs already covers every level below this folder, so deeper folders are
                    // visited more than once; the && keeps any earlier false.
                    result = DeleteFolderAndContents(f.FullName, sendToRecycleBin) && result;
                }
            }

            try
            {
                // The folder itself goes last, after its files and subfolders; a failure here is
                // only logged.
                _recycleBin.DeleteFolder(dir.FullName, sendToRecycleBin);
            } catch (Exception ex)
            {
                ex.ToFullExceptionString();
            }
            return result;
        }
    }
}
