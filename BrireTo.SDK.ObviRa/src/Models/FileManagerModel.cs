/*
 * Keeps a database index of measurement data files, one FileSummary row per file, stored in a file
 * under the program-data folder. The constructor reads the auto-delete options and starts
 * InitializeAsync, exposed as Initialized. That method opens the repository, may offer a re-export
 * dialog, and then, in the background, deletes stale files and prunes rows for missing or empty
 * files. Indexing runs from IndexDirectoryRecursively to IndexDirectory to IndexFile, and
 * IndexFile fills rows through UpdateOrAddRecord or UpdateOrAddPartialRecord. GetFileList reads
 * the index back through the SQL that GenerateQuery builds. _nodes stays null until initialization
 * finishes, and among the public methods only IndexDirectory awaits Initialized itself.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.LDDialogServiceStd.ViewModels;
using Newtonsoft.Json.Linq;
using System.Collections.ObjectModel;
using BrireTo.SDK.ObviRa.Entities;
using BrireTo.SDK.ObviRa.Utilities;
using BrireTo.SDK.TeldeVex.Interface;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.TelvoTec;
using BrireTo.SDK.SyleTo;
using NeoSmart.AsyncLock;
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using BrireTo.SDK.TelvoTec.Base;
using BrireTo.SDK.TelvoTec.Interface;


using LDConstants = BrireTo.SDK.LorvaDex.Core.SlmConstants;
namespace BrireTo.SDK.ObviRa.Models
{
    /// <summary>
    /// All reads and writes go through _nodes. Callers other than IndexDirectory must await
    /// Initialized before they call in, or they will hit a null repository.
    /// </summary>
    public class FileManagerModel
    {
        /// <summary>
        /// Set once in the constructor. Awaiting it guarantees _nodes has been assigned. A failure
        /// to open the repository surfaces here as a faulted task.
        /// </summary>
        public Task Initialized { get; private set; }

        private readonly IRepositoryProvider _repositoryProvider;
        /// <summary>
        /// Lower- and upper-case patterns are both listed. On a case-insensitive file system both
        /// patterns match the same file, which is why IndexDirectory groups its matches by full
        /// name ignoring case.
        /// </summary>
        private readonly string[] _extList = new string[] { "*.ldbin", "*.ld7", "*.hvm2", "*.raw", "*.LDBIN", "*.LD7", "*.HVM2", "*.RAW" };

        private readonly IPathProvider _pathProvider;
        private readonly IPersistenceManager _options;
        /// <summary>
        /// Path of the index database, fixed in the constructor and read by InitializeAsync.
        /// </summary>
        private readonly string _dbFilePath;
        private IRepository<FileSummary> _nodes;
        private readonly TranslateManager _transMgr = new TranslateManager();

        /// <summary>
        /// True only when the options hold a positive "LocalAutoDeleteAfterDays". It gates both
        /// RemoveStaleFilesAsync and the deletion branch in IndexDirectory.
        /// </summary>
        private bool _localAutoDeleteEnabled;
        /// <summary>
        /// Serializes only the get-or-insert step in UpdateOrAddRecord(ILDRecord). Two concurrent
        /// calls for the same path therefore cannot both insert a new row.
        /// </summary>
        private AsyncLock _lock = new AsyncLock();
        /// <summary>
        /// Both logs stay null when no log provider is given, so every use is null-conditional.
        /// </summary>
        private ILogFile _log, _generalLog;

        /// <summary>
        /// Read only together with _localAutoDeleteEnabled, so its value while disabled has no
        /// effect.
        /// </summary>
        private TimeSpan _localAutoDeleteAge = TimeSpan.Zero;


        public FileManagerModel(IRepositoryProvider repositoryProvider, IPathProvider pathProvider, IPersistenceManager options = null, ILogProvider logProvider = null)
        {
            _repositoryProvider = repositoryProvider;
            _pathProvider = pathProvider;

            // Without options, auto-delete stays disabled and the re-export dialog is never
            // suppressed by the HideDialogs setting.
            if (options != null)
            {
                _options = options;
                // This is fired after those classes update the options file
                _options.OptionsChanged += _options_OptionsChanged;
            }

            if (logProvider != null)
            {
                _log = logProvider.GetLog(LogType.FileProcessing);
                // Leaving logging in for this because it has been issue in the past
                _generalLog = logProvider.GetLog(LogType.GeneralLog);
            }

            // Must run before InitializeAsync starts, because the stale-file removal chained there
            // checks _localAutoDeleteEnabled.
            ReadLocalAutoDeleteOptions();

            _dbFilePath = _pathProvider.ProgDataMisc("FileIndex.lddb");
            Initialized = InitializeAsync();
        }

        /// <summary>
        /// Any kind of option change triggers a full re-read of the auto-delete settings.
        /// </summary>
        private void _options_OptionsChanged(object sender, OptionChangeType e)
        {
            ReadLocalAutoDeleteOptions();
        }

        private void ReadLocalAutoDeleteOptions()
        {
            _log?.Write(LogLevel.Debug, "Refreshing local auto delete settings due to options file update.");

            // Moved for use when options are changed post init of this class
            int localAutoDeleteDays = 0;
            // A value of 30 enables deletion with an age of 30 days. A missing value, or one of 0
            // or less, disables it.
            if (_options != null && _options.TryGet("Options", "LocalAutoDeleteAfterDays", out localAutoDeleteDays) && localAutoDeleteDays > 0)
            {
                _localAutoDeleteEnabled = true;
            }
            else
            {
                _localAutoDeleteEnabled = false;
            }

            _localAutoDeleteAge = TimeSpan.FromDays(localAutoDeleteDays);
        }

        /// <summary>
        /// Constructor should be simple and will not attempt to pull the data.
        /// </summary>
        private async Task InitializeAsync()
        {
            // Yields so the constructor returns before opening the repository; the rest of the
            // method runs asynchronously.
            await Task.Yield();

            _nodes = await _repositoryProvider.GetRepository<FileSummary>(_dbFilePath);

            // Must follow the assignment of _nodes, since the dialog check queries it. The check
            // runs on its own task and is not awaited.
            ShowFilesNeedingReExport();

            // Stale files under the data root are deleted first, and PruneFiles("") is chained
            // after it over all rows, so rows for the just-deleted files drop out. Neither step is
            // awaited, so Initialized can complete before they finish.
            RemoveStaleFilesAsync(_pathProvider.Data("")).ContinueWithAsync(async () => await PruneFiles("")).SafeFireAndForget();
        }

        /// <summary>
        /// Runs only on Windows, and only when the "ObaIncorrectOrderInMeasHist" entry under
        /// "HideDialogs" is not true. A missing entry defaults to false, so the dialog can show.
        /// </summary>
        private void ShowFilesNeedingReExport()
        {
            if (_pathProvider.LdEnvironment.IsWindows() && !(_options?.Get("HideDialogs", "ObaIncorrectOrderInMeasHist", false) ?? false))
            {
                Task.Run(async () =>
                {
                    // The model prefix filter runs in the repository query. The firmware version
                    // comparison runs afterwards in memory on the fetched rows.
                    var fs = await _nodes.AsQueryable().Where(f => f.Model.StartsWith("721") || f.Model.StartsWith("821")).ToListAsync();
                    fs = fs.Where(f => f.FwVersion.VersionGreaterOrEqualTo(SpartanConstants.X21MeasHistObaAvailableVersion)).ToList();
                    if (fs.Any())
                    {
                        ISpartanTranslator trans = new SpartanTranslator();
                        SpartanMetaRecord smr = new SpartanMetaRecord();
                        // For each file that still exists, the meta record is read and files
                        // flagged Issue20389 are dropped; a null meta record counts as not
                        // flagged. Only the RecordList18BData block is translated, and its first
                        // record is kept when measurement history is enabled, OBA is available and
                        // the run time is non-zero. The query is lazy, so Any() and the Select at
                        // 130 each re-read and re-translate the files.
                        var fsWithData = fs.Where(f => File.Exists(f.FilePath)).Select(f => (smr.ReadFromFile(f.FilePath), f)).Where(f => !(f.Item1?.Issue20389 ?? false)).Select(f => (recordList: trans.TranslateFileComplete(f.f.FilePath, SpartanFileBlock.RecordList18BData, 0, 1).Item2.RecordList.FirstOrDefault()?.Record as ISpartanRecord, f: f.f)).Where(f => f.recordList.IsMeasHistEnabled() && f.recordList.IsObaAvailable() && f.recordList.RunTimeSeconds != 0);
                        if (fsWithData.Any())
                        {
                            // The dialog blocks until answered. Its DontShowList entry is tied to
                            // the same hide option checked at 114.
                            var res = MessageDialogViewModel.Show(Resources.GIDS_DataExportIssueMsg, Resources.GIDS_DataExportIssue, LDMessageBoxButton.YesNo, LDMessageBoxImage.Warning, DontShowList.ObaIncorrectOrderInMeasHist);
                            if (res == LDMessageBoxResult.Yes)
                            {
                                var vm = new FileReExportViewModel() { Files = new ObservableCollection<FileReExportModel>(fsWithData.Select(f => new FileReExportModel(f.f, f.recordList))) };
                                DialogService.InvokeCustom(vm).SafeFireAndForget();
                            }
                        }
                    }
                }).SafeFireAndForget();
            }
        }

        // Add/updates the record in our database with a record object that Spartan/Slm can send us
        public async Task UpdateOrAddRecord(ILDRecord newRecord, [CallerMemberName]string name = null)
        {
            // The row is written only when the file is not read-only and can be opened for
            // writing; otherwise the method returns without touching the index. name is filled by
            // CallerMemberName and appears only in the debug log.
            var fi = new FileInfo(Path.GetFullPath(newRecord.FilePath));
            bool isReadOnly = fi.IsReadOnly;
            // Opening for write fails when another process holds the file, so a file still being
            // written elsewhere is skipped.
            bool hasWriteAccess = HasWriteAccessToFile(fi.FullName);

            // Readonly should never happen here, but leaving it in just in case.
            if (!isReadOnly & hasWriteAccess)
            {
                FileSummary node;
                // Only the lookup and the insert of an empty row happen under the lock. The field
                // updates and the Update call run after it is released.
                using (await _lock.LockAsync())
                {
                    node = await _nodes.Get(x => x.FilePath == newRecord.FilePath);
                    _log?.Write(LogLevel.Debug, () => $"Calling Add to Index. {newRecord.FilePath} {name}");

                    // Record not found.
                    if (node == null)
                    {
                        node = new FileSummary();
                        node.Id = 0;
                        // Add the node so it has an Id before it is updated below.
                        await _nodes.Insert(node);
                    }
                }

                if (node != null)
                {
                    node.FilePath = Path.GetFullPath(newRecord.FilePath);
                    node.FileSize = newRecord.FileSize;

                    // Use the folder names for project/file based data!
                    var dirs = Path.GetDirectoryName(node.FilePath).Split(Path.DirectorySeparatorChar);
                    // The test uses literal backslashes, so it matches Windows-style paths. Under
                    // the projects or meters header, the project is the second-to-last folder:
                    // "...\<header>\Alpha\Run1\a.ld7" gives dirs ending "Alpha","Run1", and
                    // reversing and skipping one yields "Alpha". Otherwise it is the immediate
                    // parent folder.
                    if (node.FilePath.Contains("\\" + LDConstants.ProjectsHeader + "\\") || node.FilePath.Contains("\\" + LDConstants.MetersHeader + "\\"))
                    {
                        node.Project = dirs.Reverse().Skip(1).FirstOrDefault();
                    }
                    else
                    {
                        node.Project = dirs.LastOrDefault();
                    }
                    

                    string langSpecificData = "";
                    // Slm records append their overall title after a space, so a job description
                    // "Survey" with title "Night" becomes "Survey Night". Other records get no
                    // suffix.
                    if (newRecord is SlmRecord slmBase)
                    {
                        langSpecificData = $" {slmBase.OverallTitle}";
                    }

                    node.User = newRecord.User;
                    node.JobDescription = $"{newRecord.JobDescription}{langSpecificData}";
                    node.Location = newRecord.Location;
                    node.Notes = newRecord.GenInfoNote;
                    node.Metric1Level = newRecord.Metric1Level;
                    node.Metric1Type = newRecord.Metric1Type;
                    node.Model = newRecord.Model;
                    node.SerialNumber = newRecord.SerialNumber;
                    node.StartTime = newRecord.StartTimeSeconds;
                    node.FwVersion = newRecord.FwVersion;
                    node.NumEvents = newRecord.NumEvents;
                    node.NumOverloads = newRecord.NumOverloads;
                    // Seconds between the file's write time and LDConstants.Epoch. IndexDirectory
                    // computes the same value to decide whether a file has changed, so both
                    // calculations must stay identical.
                    node.LastModifiedTime = (long)(fi.LastWriteTime - LDConstants.Epoch).TotalSeconds;

                    if (newRecord is SlmRecord slmRec)
                    {
                        // Slm files get a type code from their instrument mode instead of the path
                        // extension. Run time is pause plus run, rounded once; Math.Round rounds
                        // to even, so 12.5 gives 12 and 12.6 gives 13.
                        node.FileType = GetFileTypeFromInstMode(slmRec.Mode);
                        // So much better to round off from the getter instead of inside the logic, we get some dropped differences otherwise.
                        node.RunTime = (uint)Math.Round(slmRec.PauseTime + slmRec.RunTime);
                    }
                    else
                    {
                        // Other records take their run time as reported and use the file extension
                        // as the type.
                        node.RunTime = newRecord.RunTimeSeconds;
                        node.FileType = Path.GetExtension(node.FilePath);
                    }

                    await _nodes.Update(node);
                    Console.WriteLine("Updated node: " + node.FilePath);
                }
                else
                {
                    Console.WriteLine("Skipped updating the new FileIndex DB node because file is READONLY: file = " + Path.GetFileName(node.FilePath));
                }
            }
        }

        /// <summary>
        /// Opens and closes the file for writing without writing any data. A missing file raises
        /// FileNotFoundException, which is an IOException, so it also yields false. Exceptions of
        /// other types reach the caller.
        /// </summary>
        private bool HasWriteAccessToFile(string filePath)
        {
            try
            {
                using (File.Open(filePath, FileMode.Open, FileAccess.Write)) { }
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (IOException)
            {
                // File might be in use or locked
                return false;
            }
        }

        // Updates our file entry in the database using basic file infos if possible and the filename.
        public async Task UpdateOrAddRecord(FileInfo file)
        {
            // Fills a row from file-system data and the file name alone, without reading the
            // contents. It does nothing while _nodes is still null, and it takes no lock.
            bool isNewNode = false;
            if (_nodes != null)
            {
                FileSummary node = await _nodes.Get(x => x.FilePath == file.FullName);

                if (node == null)
                {
                    node = new FileSummary();
                    node.Id = 0;
                    isNewNode = true;
                }

                node.FilePath = Path.GetFullPath(file.FullName);
                // FileInfo.Length throws if the file no longer exists, so the file must be
                // present.
                node.FileSize = file.Length;

                // Use the folder names for project/file based data!
                var dirs = Path.GetDirectoryName(node.FilePath).Split(Path.DirectorySeparatorChar);
                // Same project-folder rule as in the record overload above.
                if (node.FilePath.Contains("\\" + LDConstants.ProjectsHeader + "\\") || node.FilePath.Contains("\\" + LDConstants.MetersHeader + "\\"))
                {
                    node.Project = dirs.Reverse().Skip(1).FirstOrDefault();
                }
                else
                {
                    node.Project = dirs.LastOrDefault();
                }

                node.LastModifiedTime = (long)(file.LastWriteTime - LDConstants.Epoch).TotalSeconds;
                node.FileType = Path.GetExtension(node.FilePath);

                // Without recorded data, the start time falls back to the file's creation time in
                // seconds since LDConstants.Epoch.
                node.StartTime = (uint)(file.CreationTime - LDConstants.Epoch).TotalSeconds;
                // A name such as "ABC-123_x.hvm2" splits into "ABC", "123" and "x.hvm2", giving
                // Model "ABC" and SerialNumber "123". A name with no separator gives the whole
                // name as Model and a null serial.
                var parts = file.Name.Split('-', '_', ' ');
                node.Model = parts.FirstOrDefault();
                node.SerialNumber = parts.Skip(1).FirstOrDefault();

                // A new row is inserted and an existing row is updated in place, keeping its Id.
                if (isNewNode)
                {
                    await _nodes.Insert(node);
                }
                else
                {
                    await _nodes.Update(node);
                }

                Console.WriteLine("Updated node: " + node.FilePath);
            }
        }

        /// <summary>
        /// Rewrites stored paths after a folder move. Matching and replacing work on substrings, so
        /// any row whose path contains oldPath anywhere is rewritten, and every occurrence in that
        /// path is replaced. Errors go to the general log and are swallowed; rows updated before
        /// the error keep their new paths.
        /// </summary>
        public async Task MoveDirectory(string oldPath, string newPath)
        {
            try
            {
                if (_nodes != null)
                {
                    List<FileSummary> nodes = await _nodes.Get<int>(f => f.FilePath.Contains(oldPath), f => f.Id);
                    foreach (FileSummary node in nodes)
                    {
                        node.FilePath = node.FilePath.Replace(oldPath, newPath);
                        await _nodes.Update(node);
                    }
                }
            }
            catch (Exception e)
            {
                _generalLog?.Error(e, LogLevel.Error);
            }
        }

        /// <summary>
        /// Maps the instrument mode to a type code: Report gives ".r", Fast gives ".f", and every
        /// other mode gives ".s".
        /// </summary>
        private string GetFileTypeFromInstMode(InstrumentMode mode)
        {
            string ext = ".s";
            switch (mode)
            {
                case InstrumentMode.Report:
                    ext = ".r";
                    break;
                case InstrumentMode.Fast:
                    ext = ".f";
                    break;
            }

            return ext;
        }

        // Trys to extract information from the filename which then makes it so we can use it for db lookups
        public (string model, string serialNumber, uint startTime) GetInfoFromFileName(string fileName)
        {
            // The extension is compared in lower case, so ".LD7" and ".ld7" are handled alike.
            // ".hvm2" yields model "hvm200" with no serial and a start time of 0. Any other
            // extension, ".raw" included, yields "", "" and 0.
            string model = "";
            string serialNum = "";
            uint startTime = 0;
            string extension = Path.GetExtension(fileName).ToLower();
            switch (extension)
            {
                case ".ld7":
                    (model, serialNum, startTime) = GetSpartanFileInfoFromName(fileName);
                    break;
                case ".ldbin":
                    (model, serialNum, startTime) = GetSlmFileInfoFromName(fileName);
                    break;
                case ".hvm2":
                    // HVM200 is the only supported model for HVM2 currently on the X1
                    model = "hvm200";
                    break;
            }

            return (model, serialNum, startTime);
        }

        /// <summary>
        /// The name is split on '-', ' ' and '_'. With five or more parts, model and serial are
        /// parts 0 and 1 and the start time comes from parts 2 and 3. Otherwise the result is
        /// "831C", an empty serial and 0.
        /// </summary>
        private (string model, string serialNumber, uint startTime) GetSlmFileInfoFromName(string fileName)
        {
            string model = "831C";
            string serialNum = "";
            uint startTime = 0;

            // Format this exactly like it will appears in the FileIndex files are 831C-LxxxxNN-YYYYMMDD-032346-0007-Leq.ldbin
            string[] parts = fileName.Split(new[] { '-', ' ', '_' });

            if (parts.Length >= 5)
            {
                model = parts[0];
                serialNum = parts[1];
                startTime = GetStartTime(parts);
            }

            return (model, serialNum, startTime);
        }

        /// <summary>
        /// Reads a yyyyMMdd date from part 2 and an HHmmss time from part 3, both in invariant
        /// culture. A name with fewer than four parts throws IndexOutOfRangeException, which the
        /// catch turns into 0. An unparsable time contributes nothing, because DateTime.MinValue
        /// has a zero time of day.
        /// </summary>
        private uint GetStartTime(string[] parts)
        {
            uint startTime = 0;
            try
            {
                string sDate = parts[2];
                string sTime = parts[3];

                DateTime dateTime = LDConstants.Epoch;
                DateTime.TryParseExact(sDate, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTime);
                DateTime tod = LDConstants.Epoch;
                DateTime.TryParseExact(sTime, "HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out tod);
                // For a date one day after the Epoch date and the time "032346", the result is
                // 86400 + (3*3600 + 23*60 + 46) = 86400 + 12226 = 98626.
                startTime = (uint)((dateTime - LDConstants.Epoch).TotalSeconds + tod.TimeOfDay.TotalSeconds);
            }
            catch (Exception e)
            {
                e.ToFullExceptionString();
            }

            return startTime;
        }

        /// <summary>
        /// The model is always "730". Serial and start time are filled only when the first '-' or '
        /// ' separated part is exactly "730"; otherwise they stay "" and 0. Underscores are not
        /// separators here.
        /// </summary>
        private (string model, string serialNumber, uint startTime) GetSpartanFileInfoFromName(string fileName)
        {
            string model = "730";
            string serialNum = "";
            uint startTime = 0;

            // Format this exactly like it will appear in the FileIndex files are 730-L987654-20211009-113840-00007.ld7
            string[] parts = fileName.Split('-', ' ');

            if (parts[0] == model)
            {
                serialNum = parts[1];
                startTime = GetStartTime(parts);
            }

            return (model, serialNum, startTime);
        }

        /// <summary>
        /// Indexes a file from its name and size alone, used when translation gave no record. It
        /// dereferences _nodes directly, so initialization must have finished.
        /// </summary>
        public async Task UpdateOrAddPartialRecord(FileInfo partial)
        {
            bool isNewNode = false;
            FileSummary node = await _nodes.Get(x => x.FilePath == partial.FullName);

            if (node == null)
            {
                node = new FileSummary();
                node.Id = 0;
                isNewNode = true;
            }

            node.FilePath = partial.FullName;
            node.FileSize = partial.Length;
            node.FileType = Path.GetExtension(node.FilePath);
            // Gleaned from the filename not ideal but should be good enough
            (node.Model, node.SerialNumber, node.StartTime) = GetInfoFromFileName(Path.GetFileName(partial.FullName));
            node.LastModifiedTime = (long)(partial.LastWriteTime - LDConstants.Epoch).TotalSeconds;

            // Do not put something in our index without a .ld7 that belongs to an older version if that data wasn't written
            if (node.FileSize > 0)
            {
                if (isNewNode)
                {
                    await _nodes.Insert(node);
                }
                else
                {
                    await _nodes.Update(node);
                }
            }
        }

        // Deletes files that hadn't been written to in a while.
        private async Task RemoveStaleFilesAsync(string rootFolder)
        {
            // When auto-delete is disabled, no files are examined at all.
            if (!_localAutoDeleteEnabled)
            {
                return;
            }

            // A concurrent bag because subfolders are searched on parallel tasks. failedToDelete
            // is filled but not used afterwards, and rows for the deleted files are removed later
            // by PruneFiles.
            ConcurrentBag<FileInfo> toDelete            = new ConcurrentBag<FileInfo>();
            List<FileInfo> failedToDelete               = new List<FileInfo>();
            DirectoryInfo rootDir                       = new DirectoryInfo(rootFolder);
            // A single timestamp is captured so every folder is judged against the same instant.
            DateTime now                                = DateTime.Now;

            await FindAllStaleFiles(rootDir, toDelete, now);
            DeleteFiles(toDelete, failedToDelete);
        }

        // Recursive function that spins up all files older than days in our directory structure.
        private async Task FindAllStaleFiles(DirectoryInfo rootDir, ConcurrentBag<FileInfo> toDelete, DateTime now)
        {
            // Each folder's files are enumerated inside Task.Run, where one recursive task per
            // subfolder is also started. All of them are awaited only after that Task.Run ends, so
            // the method completes once every descendant has been searched. An enumeration error
            // faults the whole search, so nothing is deleted.
            List<Task> subDirTasks = new List<Task>();
            await Task.Run(() =>
            {
                foreach (var f in _extList
                    .SelectMany(s => rootDir.EnumerateFiles(s))
                    .Where(f => f.LastWriteTime + _localAutoDeleteAge < now))
                {
                    toDelete.Add(f);
                }

                foreach (var subDir in rootDir.EnumerateDirectories())
                {
                    subDirTasks.Add(FindAllStaleFiles(subDir, toDelete, now));
                }
            });
            await Task.WhenAll(subDirTasks);
        }

        // Adds the index of just a directory instead of the entire directory tree
        public async Task IndexDirectory(string folderPath)
        {
            // Awaits initialization itself, so it can be called right after construction. Only the
            // folder's own files are handled; subfolders are the job of IndexDirectoryRecursively.
            await Initialized;
            try
            {
                if (Directory.Exists(folderPath))
                {
                    _log?.Write(LogLevel.Debug, "Indexing the files in " + folderPath + ".");

                    var toIndex = new DirectoryInfo(folderPath);
                    var matchedFiles = _extList.SelectMany(s => toIndex.EnumerateFiles(s));
                    // Removes the duplicate matches caused by listing both upper- and lower-case
                    // patterns.
                    var distinctFiles = matchedFiles.GroupBy(f => f.FullName, StringComparer.OrdinalIgnoreCase);
                    var fileList = distinctFiles.Select(g => g.First()).ToList();

                    _log?.Write(LogLevel.Debug, () => $"Indexing {fileList.Count} files in {folderPath}.");

                    var now = DateTime.Now;
                    var toDelete = new List<FileInfo>();
                    var toDeleteFromDb = new List<FileSummary>();

                    // Here we parse the files
                    foreach (var file in fileList)
                    {
                        bool needsIndex = true;
                        var node = await _nodes.Get(x => x.FilePath == file.FullName);
                        if (node != null)
                        {
                            // A file counts as unchanged when its write time in whole seconds
                            // equals the stored value. Two writes within the same second are not
                            // told apart.
                            long fileTime = (long)(file.LastWriteTime - LDConstants.Epoch).TotalSeconds;
                            if (node.LastModifiedTime == fileTime)
                            {
                                needsIndex = false;
                            }
                        }

                        // A file older than the auto-delete age is not indexed. The file, and its
                        // row if there is one, are queued so the row is removed only if the file
                        // is actually deleted.
                        if (_localAutoDeleteEnabled && file.LastWriteTime + _localAutoDeleteAge < now)
                        {
                            toDelete.Add(file);
                            if (node != null)
                            {
                                toDeleteFromDb.Add(node);
                            }

                            needsIndex = false;
                        }

                        if (needsIndex)
                        {
                            await IndexFile(file);
                        }
                    }

                    // Pruning matches by substring, so rows under subfolders of folderPath are
                    // checked too. Deletion of old files happens after pruning and removes their
                    // rows itself.
                    await PruneFiles(folderPath);
                    await RemoveOldPrunes(toDelete, toDeleteFromDb);
                }
                else
                {
                    _log?.Write(LogLevel.Debug, "The folder " + folderPath + " does not exist.");
                }
            }
            catch (Exception e)
            {
                // Any error ends this folder's pass. It is logged and swallowed, so recursive
                // callers continue with other folders.
                _log?.Error(e, LogLevel.Error);
            }
        }

        /// <summary>
        /// Deletes the queued files, then deletes only the rows whose file deletion succeeded. For
        /// example, with files A, B and C, rows for A and B, and a failed delete of B, only the row
        /// for A is removed. A failed file without a row maps to null, and removing null from the
        /// set has no effect.
        /// </summary>
        private async Task RemoveOldPrunes(IEnumerable<FileInfo> toDelete, IEnumerable<FileSummary> toDeleteFromDb)
        {
            // Yields so the file deletion runs after the caller's synchronous part has returned.
            await Task.Yield();

            List<FileInfo> failedToDelete = new List<FileInfo>();
            var map = toDeleteFromDb.ToDictionary(n => n.FilePath);
            DeleteFiles(toDelete, failedToDelete);
            var deleteFromDbFinal = failedToDelete.Select(f => map.TryGetValue(f.FullName, out var n) ? n : null);
            await _nodes.Delete(toDeleteFromDb.Except(deleteFromDbFinal));
        }


        /// <summary>
        /// Each failure is logged and added to failedToDelete, and the loop moves on to the next
        /// file.
        /// </summary>
        private void DeleteFiles(IEnumerable<FileInfo> toDelete, List<FileInfo> failedToDelete)
        {
            foreach (var f in toDelete)
            {
                try
                {
                    f.Delete();
                }
                catch (Exception e)
                {
                    _log?.Error(e, LogLevel.Error);
                    failedToDelete.Add(f);
                }
            }
        }

        // Indexes a single file for our database.
        // A special indexing function for one file to start and expand this databases knowledge.
        // .ld7/.ldbin/.hvm2 are the only types tracked here so far
        public async Task IndexFile(FileInfo file)
        {
            // The translator decides the file type from its path. Spartan types are fully
            // translated. X2WaveBinary files are indexed from file data, and the two Slm binary
            // types are skipped. A Spartan result that is not a success code, or any exception,
            // falls back to a partial record built from the file name.
            var type = TranslatorBase.GetTranslateFileType(file.FullName);

            // Add partial records for future use regardless of what happens
            bool isPartialRecord = false;
            try
            {
                switch (type)
                {
                    case TranslateType.Spartan:
                    case TranslateType.Spartan8xx:
                    case TranslateType.SpartanRaw7xx:
                        {
                            var res = _transMgr.TranslateBinaryData(type, file.FullName, false, false, true, false);

                            var (s, records) = res;
                            switch (s.Response)
                            {
                                case ServiceResponse.Success:
                                case ServiceResponse.Finished:
                                case ServiceResponse.FinishedWithPartialRecord:
                                    {
                                        // Only the first translated record is indexed. If the
                                        // result holds no records, the method returns with no row
                                        // added.
                                        ILDRecord rec = records.FirstOrDefault();
                                        if (rec != null)
                                        {
                                            await UpdateOrAddRecord(rec);
                                        }
                                        // The finally block still runs on this return, but
                                        // isPartialRecord is false, so nothing more is written.
                                        return;
                                    }
                            }

                            // Every response code not listed above falls through to the
                            // partial-record path.
                            isPartialRecord = true;
                        }
                        break;
                    case TranslateType.X2WaveBinary:
                        await UpdateOrAddRecord(file);
                        break;
                    case TranslateType.SlmEncryptedBinary:
                    case TranslateType.SlmRawBinary:
                        // Do nothing for now.
                        break;
                }
            }
            catch (Exception e)
            {
                e.ToFullExceptionString();
                _log?.Error(e, LogLevel.Error);
                // Errors from UpdateOrAddRecord are caught here as well, so an X2WaveBinary file
                // that failed to index still gets a partial row. Errors thrown by
                // UpdateOrAddPartialRecord inside finally reach the caller.
                isPartialRecord = true;
            }
            finally
            {
                if (isPartialRecord)
                {
                    await UpdateOrAddPartialRecord(file);
                }
            }
        }

        /// <summary>
        /// Removes index rows only and never touches files. An empty folderPath fetches rows
        /// without a predicate; otherwise rows whose path contains folderPath as a substring are
        /// checked.
        /// </summary>
        private async Task PruneFiles(string folderPath)
        {
            _log?.Write(LogLevel.Debug, "Removing files that are no longer present in " + folderPath + " from the file index.");

            // get all and then remove if it doesn't exist in the function
            var testNodes = string.IsNullOrEmpty(folderPath) ? await _nodes.Get<FileSummary>(null, null) : await _nodes.Get<FileSummary>(x => x.FilePath.Contains(folderPath), null);
            if (testNodes != null)
            {
                // A row goes when its file is missing or empty. File.Exists is checked first, so
                // FileInfo.Length is read only for files that were present.
                await _nodes.Delete(testNodes.Where((curNode) => !File.Exists(curNode.FilePath) || new FileInfo(curNode.FilePath).Length == 0));
            }
        }

        /// <summary>
        /// Matches the stored path exactly, with no normalization. An absent path is a no-op.
        /// </summary>
        public async Task RemoveFromDatabase(string filePath)
        {
            FileSummary node = await _nodes.Get(x => x.FilePath == filePath);
            if (node != null)
            {
                await _nodes.Delete(node);
            }
        }

        /// <summary>
        /// Empty arguments add no filter, so calling with none returns every row. Any error is
        /// logged and an empty array is returned.
        /// </summary>
        public async Task<JArray> GetFileList(string model = "", string serialNumber = "", string searchString = "", string project = "")
        {
            JArray results = new JArray();
            try
            {
                var (sql, args) = GenerateQuery(model, serialNumber, searchString, project);
                var tmpResults = await _nodes.QueryAsync(sql, args.ToArray());
                results = JArray.FromObject(tmpResults);
            }
            catch (Exception e)
            {
                e.ToFullExceptionString();
                _log?.Error(e, LogLevel.Error);
            }
            return results;
        }

        /// <summary>
        /// Builds a parameterized query, adding values to args in the same order as the ?
        /// placeholders. With model "831C" and serial "123" and nothing else, the text ends
        /// "(RTRIM(Model) = ?) AND (SerialNumber = ?) OR FilePath LIKE ?" with args "831C", "123"
        /// and "%831C_123%". Since AND binds tighter than OR, that reads as model-and-serial, or a
        /// path match.
        /// </summary>
        private (string sql, IList<string> args) GenerateQuery(string model, string serialNumber, string searchString, string project)
        {
            List<string> args = new List<string>();
            bool hasModel = !string.IsNullOrEmpty(model),
                 hasSerial = !string.IsNullOrEmpty(serialNumber),
                 hasSearch = !string.IsNullOrEmpty(searchString),
                 hasProject = !string.IsNullOrEmpty(project);

            Console.WriteLine("Search String is : " + searchString);

            // A '*' typed by the user becomes the SQL LIKE wildcard '%'. A search without '*' has
            // to match a whole field value.
            string tmpSearch = searchString?.Replace("*", "%");

            var sql = "select * from FileSummary";
            if (hasSearch | hasModel | hasSerial | hasProject)
            {
                sql += " WHERE ";
                // RTRIM makes stored models with trailing spaces still equal the requested model.
                sql += (hasModel ? "(RTRIM(Model) = ?) " : "");
                if (hasModel)
                {
                    args.Add(model);
                }

                sql += (hasModel & hasSerial ? " AND " : "");
                sql += (hasSerial ? "(SerialNumber = ?) " : "");
                if (hasSerial)
                {
                    args.Add(serialNumber);
                }

                sql += ((hasModel | hasSerial) & hasProject ? " AND " : "");
                sql += (hasProject ? " FilePath LIKE ?" : "");
                if (hasProject)
                {
                    // The project is matched as a substring anywhere in the full file path.
                    args.Add("%" + project + "%");
                }

                if (hasSearch)
                {
                    // The search term is tried against nine columns joined by OR. That group is
                    // ANDed with the model, serial and project filters, so "*bridge*" becomes
                    // "%bridge%" bound to all nine placeholders.
                    sql += (hasSerial | hasModel | hasProject ? " AND " : "");
                    sql += " (";
                    sql += "User LIKE ?";
                    args.Add(tmpSearch);
                    sql += " OR JobDescription LIKE ?";
                    args.Add(tmpSearch);
                    sql += " OR Notes LIKE ?";
                    args.Add(tmpSearch);
                    sql += " OR Location LIKE ?";
                    args.Add(tmpSearch);
                    sql += " OR FilePath LIKE ?";
                    args.Add(tmpSearch);
                    sql += " OR FwVersion LIKE ?";
                    args.Add(tmpSearch);
                    // StartTime is turned into text by the SQLite datetime function, so a search
                    // can match against that formatted string.
                    sql += " OR datetime(StartTime, 'unixepoch') LIKE ?";
                    args.Add(tmpSearch);
                    sql += " OR Model LIKE ?";
                    args.Add(tmpSearch);
                    sql += " OR SerialNumber LIKE ?";
                    args.Add(tmpSearch);
                    sql += ")";
                }
                else
                {
                    if (hasModel & hasSerial)
                    {
                        sql += " OR FilePath LIKE ?";
                        // In LIKE, '_' matches any single character, so this matches "831C-123"
                        // and "831C 123" as well as "831C_123" in the path.
                        args.Add("%" + model + "_" + serialNumber + "%");
                    }
                }
            }

            return (sql, args);
        }

        /// <summary>
        /// There was a bug (fixed as of June 20th, 2016) that needed this set of functions to
        /// fix it, but now are no longer needed.
        /// </summary>
        public async Task RefreshIndex()
        {
            // Re-indexes every row whose file still exists, starting all IndexFile calls at once
            // and waiting for all of them. Rows for missing files are left unchanged. Concurrent
            // Spartan re-indexing is serialized only at the get-or-insert step inside
            // UpdateOrAddRecord.
            var records = await _nodes.Get();
            List<Task> tasks = new List<Task>();
            foreach (var record in records)
            {
                if (File.Exists(record.FilePath))
                {
                    tasks.Add(IndexFile(new FileInfo(record.FilePath)));
                }
            }
            
            await Task.WhenAll(tasks);
        }

        /// <summary>
        /// Index the information in the directory (includes updating info in the database already existing and pruning old entries - recommend doing this after all indexing is complete).
        /// </summary>
        /// <param name="folderPath">The root directory</param>
        /// <returns></returns>
        public async Task IndexDirectoryRecursively(string folderPath)
        {
            // Depth-first and sequential: subfolders are indexed before the folder itself. Each
            // level's IndexDirectory prunes by substring, so rows under deeper folders are pruned
            // again at each parent level. A missing folder only logs the finish message, and
            // errors are logged at the level where they occur.
            _log?.Write(LogLevel.Debug, "Recursively indexing the folder " + folderPath + ".");
            try
            {
                Console.WriteLine("Indexing " + folderPath);
                if (Directory.Exists(folderPath))
                {
                    var toIndex = new DirectoryInfo(folderPath);
                    var dirs = toIndex.EnumerateDirectories();
                    foreach (var dir in dirs)
                    {
                        await IndexDirectoryRecursively(dir.FullName);
                    }

                    await IndexDirectory(folderPath);
                }

                _log?.Write(LogLevel.Debug, "Finished recursively indexing the folder " + folderPath + ".");
            }
            catch (Exception e)
            {
                _log?.Error(e, LogLevel.Error);
                e.ToFullExceptionString();
            }
        }
    }
}
