/*
 * Schedules automatic downloading of files from connected meters, running at most three meters at
 * once and queuing the rest. StartMonitoringFiles registers a meter's file manager and subscribes
 * to its file-count and downloads-complete events; those events, Resume and the start call itself
 * all lead to DownloadAll. DownloadAll claims a slot in _downloadsInProgress under a lock, waits
 * for the meter to settle, refreshes the file list, starts each incomplete download and can delete
 * old downloaded files. Finished, failed or removed downloads call AdvanceDownloadingQueue, which
 * frees the slot and lets CheckDownloadQueue start waiting meters, while Pause cancels everything
 * and blocks new work until Resume.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Utilities;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.ViewModels;
using Newtonsoft.Json.Linq;
using LDConstants = BrireTo.SDK.LorvaDex.Core.SlmConstants;

namespace BrireTo.SDK.LDViewModelsStd.Utilities;

public class AutomatedDownloadManager : IAutomatedDownloadManager
{
    /// <summary>
    /// Upper bound on entries in _downloadsInProgress; DownloadAll and CheckDownloadQueue both test
    /// against it before starting a meter.
    /// </summary>
    private const int MAX_SIMULTANIOUS_DOWNLOADERS = 3;
    /// <summary>
    /// A meter held in progress longer than this, with no downloaded block within this time either,
    /// is treated as stuck by DownloadAll and requeued.
    /// </summary>
    private static readonly TimeSpan s_staleDownloadThreashold = TimeSpan.FromSeconds(10);

    private readonly KnownMeterReader _deviceSource;
    private readonly ILdEnvironment? _environment;
    private readonly ILogFile? _logAutoDownload;

    /// <summary>
    /// Read at the start of DownloadAll, again under the lock and again after settling, so a Pause
    /// arriving partway through stops the work at the next check.
    /// </summary>
    private bool _paused;

    public AutomatedDownloadManager(IPersistenceManager options, KnownMeterReader deviceSource, ILdEnvironment environment, ILogProvider? logProvider)
    {
        Options = options;
        _deviceSource = deviceSource;
        _environment = environment;
        _logAutoDownload = logProvider?.GetLog(LogType.Autodownload);
    }

    public IPersistenceManager Options { get; }

    /// <summary>
    /// Monitored file managers keyed by meter id; the stored instance matters, because settling and
    /// TryDownloadAll compare against it and ignore a replaced manager.
    /// </summary>
    private Dictionary<int, IFileManagerViewModel> _fileManagers = [];


    /// <summary>
    /// Meter ids waiting for a free slot; EnqueMeterForDownload adds an id only if it is neither
    /// already waiting nor in progress.
    /// </summary>
    private readonly Queue<int> _downloadsWaiting = [];
    /// <summary>
    /// Maps meter id to the time its download slot was claimed; the same object is the lock for the
    /// slot and queue bookkeeping.
    /// </summary>
    private readonly Dictionary<int, DateTime> _downloadsInProgress = [];
    /// <summary>
    /// Time of the last start or stop of monitoring per meter, read by
    /// ShouldDownloadAfterMeterSettles to hold a download until the meter has been unchanged for
    /// _settlingTime.
    /// </summary>
    private readonly Dictionary<int, DateTime> _lastChanged = [];
    private readonly TimeSpan _settlingTime = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The entry is removed and its slot freed first, so queued meters can start at once, while
    /// cancelling and unsubscribing run on a background task; an id that is not present is only
    /// logged.
    /// </summary>
    private void Remove(Dictionary<int, IFileManagerViewModel> collection, int id)
    {
        if (collection.TryGetValue(id, out IFileManagerViewModel? manager))
        {
            _logAutoDownload?.Write(LogLevel.DebugHigh, () => $"Stopped monitoring {id} for autodownload.", LogOutputType.LogFile);
            collection.Remove(id);
            // A later dequeue of this id is skipped by CheckDownloadQueue because the id is no
            // longer in the collection.
            AdvanceDownloadingQueue(id, false);
            if (manager != null)
            {
                _ = Task.Run(async () =>
                {

                    _logAutoDownload?.Write(LogLevel.DebugHigh, () => $"Canceling downloads for {id}.");
                    await manager.CancelDownloads();
                    // Handlers are detached only after CancelDownloads finishes, so events raised
                    // while cancelling still arrive; TryDownloadAll then finds the manager
                    // unregistered and only logs.
                    manager.FileCountChanged -= FileManager_FileCountChanged;
                    manager.DownloadsComplete -= FileManager_DownloadsComplete;
                });

            }

        }
        else
        {
            _logAutoDownload?.Write(LogLevel.DebugHigh, () => $"{id} not found in collection.", LogOutputType.LogFile);
        }
    }

    /// <summary>
    /// Same stored instance means nothing happens; a different instance first has the old one
    /// detached and cancelled through Remove, so each manager is subscribed once.
    /// </summary>
    private void Add(Dictionary<int, IFileManagerViewModel> collection, IHasFiles? viewModel = null)
    {
        var vmId = viewModel.Id;
        if (!collection.TryGetValue(vmId, out var oldManager) || oldManager != viewModel.FileMgr)
        {
            if (oldManager != null)
            {
                Remove(collection, vmId);
            }
            _logAutoDownload?.Write(
                LogLevel.DebugHigh,
                () => $"Started monitoring {viewModel.Id} for autodownload.",
                LogOutputType.LogFile);

            viewModel.FileMgr.FileCountChanged += FileManager_FileCountChanged;
            viewModel.FileMgr.DownloadsComplete += FileManager_DownloadsComplete;

            collection[vmId] = viewModel.FileMgr;

        }
    }

    /// <summary>
    /// The event argument is the meter id; completion frees its slot without requeueing it.
    /// </summary>
    private void FileManager_DownloadsComplete(object? sender, int e)
    {
        AdvanceDownloadingQueue(e, false);
    }

    /// <summary>
    /// reEnqueue puts the meter back in the waiting queue after its slot is released; it is used
    /// for stuck downloads and for a manager replaced during settling.
    /// </summary>
    private void AdvanceDownloadingQueue(int id, bool reEnqueue)
    {
        lock (_downloadsInProgress)
        {
            _ = _downloadsInProgress.Remove(id);
            if (reEnqueue)
            {
                EnqueMeterForDownload(id);
            }
        }
        CheckDownloadQueue();
    }
    /// <summary>
    /// max limits the loop to the number of ids queued on entry, so an id put back during this pass
    /// is not dequeued again in the same pass.
    /// </summary>
    private void CheckDownloadQueue()
    {
        _logAutoDownload?.Write(LogLevel.DebugHigh, () => $"{_downloadsWaiting.Count} meters to be downloaded from.", LogOutputType.LogFile);
        lock (_downloadsInProgress)
        {
            var proceed = false;
            var max = _downloadsWaiting.Count;
            while (_downloadsWaiting.Count > 0 && _downloadsInProgress.Count < MAX_SIMULTANIOUS_DOWNLOADERS && max-- > 0)
            {
                proceed = true;
                try
                {
                    var id = _downloadsWaiting.Dequeue();
                    if (_fileManagers.TryGetValue(id, out var manager))
                    {
                        _logAutoDownload?.Write(LogLevel.DebugHigh, () => $"Dequeued file manager for auto download {manager.Target.Id}");
                        // DownloadAll runs synchronously up to its first await, so it claims its
                        // slot on this thread while the lock is held (the lock is reentrant) and
                        // the loop's count check already sees it.
                        DownloadAll(id, manager).SafeFireAndForget();
                    }
                    else
                    {
                        _logAutoDownload?.Write(LogLevel.DebugHigh, () => $"Dequeued meter is no longer being monitored {id}");
                    }
                }
                catch
                {
                    _logAutoDownload?.Write(LogLevel.DebugHigh, () => $"Error while dequeuing next file manager for auto download");
                }
            }
            if (proceed)
            {
                _logAutoDownload?.Write(LogLevel.Debug, () =>
                    $"Downloads waiting: {_downloadsWaiting.Count}, Downloads in progress: {_downloadsInProgress.Count}.");
            }
        }
    }

    /// <summary>
    /// A meter with autodownload on gets its start time stamped, so its first download waits the
    /// full settling time; with it off the manager is still monitored, and later file-count changes
    /// re-read the setting.
    /// </summary>
    public Task StartMonitoringFiles(IHasFiles? hasFiles)
    {
        var connection = _deviceSource.GetEntry(hasFiles.Id);

        // Meters of this model matching this host or serial number are not monitored at all unless
        // the environment allows it.
        if (hasFiles is M831CMeterViewModel pole && (
                (pole.Model.Connection.Host == "pole-meter.example") ||
                (pole.Model.SerialNumber == "10123"))
                && !_environment.AllowPoleAutoDownload)
        {
            Console.WriteLine("Will not download from pole-meter.example");
            return Task.CompletedTask;
        }

        Add(_fileManagers, hasFiles);

        if (connection is not null && connection.AutoDownload.IsAutoDownloadOn(Options))
        {
            var autoDownloadId = hasFiles.Id;
            _logAutoDownload?.Write(
                LogLevel.Debug,
                () => "AutoDownload is ON for " + hasFiles?.Nickname + " when starting to monitor its files.");
            if (!_lastChanged.ContainsKey(autoDownloadId))
            {
                _lastChanged.Add(autoDownloadId, DateTime.MinValue);
            }

            // Stamping the current time makes the DownloadAll below wait about 5 seconds before
            // refreshing the file list.
            _lastChanged[autoDownloadId] = DateTime.Now;

            Console.WriteLine($"Start tracking files from {autoDownloadId}");
            DownloadAll(hasFiles.Id, hasFiles.FileMgr).SafeFireAndForget();
        }
        else
        {
            _logAutoDownload?.Write(
                LogLevel.Debug,
                () => "AutoDownload is OFF for " + hasFiles?.Nickname + " when starting to monitor its files.");
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Only a file manager sender is handled; any other sender is ignored.
    /// </summary>
    private void FileManager_FileCountChanged(object? sender, EventArgs e)
    {

        if (sender is IFileManagerViewModel fmvm)
        {
            _logAutoDownload?.Write(LogLevel.Debug, () => $"File count changed on {fmvm.Target.Id}.");
            TryDownloadAll(fmvm);
        }
    }
    /// <summary>
    /// Acts only on a manager instance still registered, and re-reads the autodownload setting on
    /// every trigger, so turning it off stops downloads without unsubscribing.
    /// </summary>
    private void TryDownloadAll(IFileManagerViewModel fmvm)
    {
        if (_fileManagers.ContainsValue(fmvm))
        {
            var connection = _deviceSource.GetEntry(fmvm.Target.Id);
            if (connection?.AutoDownload.IsAutoDownloadOn(Options) ?? false)
            {
                _logAutoDownload?.Write(LogLevel.Debug, () => $"Triggering DownloadAll on {fmvm.Target.Id}.");
                Console.WriteLine("Triggering DownloadAll");
                DownloadAll(fmvm.Target.Id, fmvm).SafeFireAndForget();
            }
            else
            {
                _logAutoDownload?.Write(LogLevel.Debug, () => $"Autodownload is OFF for {fmvm.Target.Id} when file count changed.");
            }
        }
        else
        {
            _logAutoDownload?.Write(LogLevel.Debug, () => $"{fmvm?.Target?.Id} is not in the list of file managers.");
        }
    }

    /// <summary>
    /// Stamping the stop time restarts any settling wait for this meter; when that wait ends the
    /// manager is gone, so the download is aborted.
    /// </summary>
    public void StopMonitoring(IHasFiles? connection)
    {
        _logAutoDownload?.Write(LogLevel.Debug, () => $"Stop monitoring files for {connection.Id}.");
        var id = connection.Id;
        if (!_lastChanged.ContainsKey(id))
        {
            _lastChanged.Add(id, DateTime.MinValue);
        }

        _lastChanged[id] = DateTime.Now;


        Remove(_fileManagers, connection.Id);
    }

    /// <summary>
    /// Eligible means not already in progress, connected, not active and not paused; an eligible
    /// meter takes a free slot or is queued, and an ineligible one is only checked for a stuck
    /// download.
    /// </summary>
    public async Task DownloadAll(int id, IFileManagerViewModel fileManager)
    {
        if (!_paused)
        {
            var proceed = false;
            IMeterViewModel meter = null;
            lock (_downloadsInProgress)
            {
                meter = fileManager.Target as IMeterViewModel;
                if (!_downloadsInProgress.ContainsKey(id) &&
                    meter is { Model.Connection.IsConnected: true, IsActive: false } &&
                    !_paused)
                {
                    if (_downloadsInProgress.Count < MAX_SIMULTANIOUS_DOWNLOADERS)
                    {
                        _downloadsInProgress.Add(id, DateTime.Now);
                        proceed = true;
                    }
                    else
                    {
                        _logAutoDownload?.Write(
                            LogLevel.DebugHigh,
                            () =>
                                $"Enqueuing not downloading:\n\tInProgressCount: {_downloadsInProgress.Count}\n\tAlready In Progress {_downloadsInProgress.ContainsKey(id)}\n\tIs Connected: {meter?.Model?.Connection?.IsConnected ?? false}\n\tIs Tab Open: {meter?.IsActive ?? false}");
                        EnqueMeterForDownload(id);
                    }
                }
                else
                {
                    // Looks like there is a download stuck. Retry.
                    if (_downloadsInProgress.TryGetValue(id, out var timeOfDownload) &&
                        timeOfDownload + s_staleDownloadThreashold < DateTime.Now && fileManager.LastDownloadBlockTime + s_staleDownloadThreashold < DateTime.Now)
                    {
                        // Example: a slot claimed 15 seconds ago whose last block arrived 12
                        // seconds ago exceeds 10 seconds on both counts, so the slot is released,
                        // the meter requeued, and CheckDownloadQueue may start it again at once.
                        AdvanceDownloadingQueue(id, true);
                    }
                    else
                    {
                        _logAutoDownload?.Write(
                            LogLevel.DebugHigh,
                            () =>
                                $"Not enqueuing file manager for {id}, \n\tInProgressCount: {_downloadsInProgress.Count}\n\tAlready In Progress {_downloadsInProgress.ContainsKey(id)}\n\tIs Connected: {meter?.Model?.Connection?.IsConnected ?? false}\n\tIs Tab Open: {meter?.IsActive ?? false}");
                    }
                }
            }
            if (proceed)
            {
                _logAutoDownload?.Write(LogLevel.DebugHigh, $"Download all files from {id}.");
                // Awaiting this task ends DownloadAll once the files are started, not downloaded;
                // each file download is fire-and-forget, and the slot stays claimed until
                // DownloadsComplete or one of the release paths below.
                await Task.Run(async () =>
                   {
                       try
                       {
                           var proc = await ShouldDownloadAfterMeterSettles(id, fileManager);
                           if (proc && !_paused)
                           {
                               _logAutoDownload?.Write(LogLevel.DebugHigh, $"Refreshing file list for {id}.");
                               await fileManager.Refresh();
                               _logAutoDownload?.Write(LogLevel.DebugHigh, $"Done refreshing file list for {id} starting to download all files.");
                               var allFiles = fileManager.FileListCache.Values.Where(f => f.onMeter == true).ToArray();
                               var toDownload = allFiles.Where(f => f.downloadPercent < 100 && f != fileManager.DownloadInProgress).ToArray();
                               _logAutoDownload?.Write(LogLevel.DebugHigh, $"{toDownload.Length} files still to download from {id}");
                               if (_paused == false)
                               {
                                   for (var i = toDownload.Length - 1; i >= 0; i--)
                                   {
                                       var file = toDownload[i];

                                       if (meter.Model.Connection.IsConnected && !meter.IsActive)
                                       {
                                           fileManager.DownloadWithCause(file.token, false, false, DownloadCause.CachedFileListDownload).SafeFireAndForget();
                                       }
                                       else
                                       {
                                           _logAutoDownload?.Write(LogLevel.DebugHigh, $"{id} is {(!meter.Model.Connection.IsConnected ? "no longer connected" : "now open")}.");
                                           toDownload = [];
                                           break;
                                       }
                                   }
                                   // Deleting needs both the meter entry's DeleteStaleFiles flag
                                   // and the ShowAutoDelete option, and only fully downloaded
                                   // files are considered.
                                   if (_deviceSource.GetEntry(id).DeleteStaleFiles)
                                   {
                                       if (Options.Get<bool>("Options", "ShowAutoDelete", false) && allFiles.Length > 0)
                                       {
                                           _logAutoDownload?.Write(LogLevel.DebugHigh, $"Deleting stale files from {id}.");
                                           foreach (var file in allFiles)
                                           {
                                               if (file.downloadPercent == 100)
                                               {
                                                   var time = LDConstants.Epoch;
                                                   time = time.AddSeconds(file.startDate);
                                                   // Example: a file started at epoch second 0 with
                                                   // StaleFileAge 30 and a meter clock 40 days past the
                                                   // epoch is older than 30 days, so it is deleted.
                                                   if (time.AddDays(Options.Get<int>("Options", "StaleFileAge", 30)) < LDConstants.Epoch.AddSeconds(meter.MeterEpoch))
                                                   {
                                                       await meter.DeleteFile(file.name, file.type, file.storage);
                                                   }
                                               }

                                           }
                                       }
                                   }

                                   // With no download started the slot is released here; otherwise
                                   // it stays held until DownloadsComplete reports the meter.
                                   if (toDownload.Length == 0)
                                   {
                                       AdvanceDownloadingQueue(id, false);
                                   }
                               }
                               else
                               {
                                   _logAutoDownload?.Write(LogLevel.DebugHigh, $"Download all canceled for {id} becaused autodownloading it paused.");
                               }
                           }
                       }
                       catch (Exception ex)
                       {
                           // Any failure frees the slot without requeueing, so a failing meter
                           // does not block the queue.
                           _logAutoDownload?.Error(ex, LogLevel.Error);
                           AdvanceDownloadingQueue(id, false);
                       }
                   });
            }
        }
        else
        {
            _logAutoDownload?.Write(LogLevel.DebugHigh, $"Download all would trigger for {id} but autodownloading is paused.");
        }
    }

    /// <summary>
    /// Returns false when the manager was removed or replaced during the wait, after releasing the
    /// slot itself, so DownloadAll then does nothing more.
    /// </summary>
    private async Task<bool> ShouldDownloadAfterMeterSettles(int id, IFileManagerViewModel fileManager)
    {
        var result = true;
        _logAutoDownload?.Write(LogLevel.DebugHigh, $"Waiting for things to settle for {id}.");
        // Waits until no start or stop has been recorded for this meter for 5 seconds. Example: a
        // change recorded 2 seconds ago gives a 3 second delay, and the loop rechecks in case a
        // newer change was recorded meanwhile. A meter with no change recorded has nothing to wait for.
        while ((DateTime.Now - _lastChanged.GetValueOrDefault(id) < _settlingTime) && result)
        {
            await Task.Delay(_settlingTime - (DateTime.Now - _lastChanged[id]));
            if (!_fileManagers.TryGetValue(id, out var oldFileManager) || fileManager != oldFileManager)
            {
                _logAutoDownload?.Write(LogLevel.DebugHigh, $"The file manager is no longer available, aborting download from {id}.");
                result = false;
                // A non-null oldFileManager means a different manager is now registered for this
                // id, so the meter is requeued for it; a removed meter is not.
                AdvanceDownloadingQueue(id, oldFileManager != null);
            }
        }
        return result;
    }

    /// <summary>
    /// Callers hold the _downloadsInProgress lock, so the two checks and the enqueue see consistent
    /// state.
    /// </summary>
    private void EnqueMeterForDownload(int id)
    {
        if (!_downloadsWaiting.Contains(id) && !_downloadsInProgress.ContainsKey(id))
        {
            _logAutoDownload?.Write(LogLevel.DebugHigh, $"Enqueuing file manager for auto download {id}.");
            _downloadsWaiting.Enqueue(id);
        }
        else
        {
            _logAutoDownload?.Write(LogLevel.DebugHigh, $"File manager already enqued or being proccessed for auto download {id}.");
        }
    }

    /// <summary>
    /// Cancellations are started but not awaited; the waiting queue and all slots are cleared, so
    /// after Resume each meter starts from an empty schedule.
    /// </summary>
    public void Pause()
    {
        _logAutoDownload?.Write(LogLevel.DebugHigh, "Pausing autodownload.");
        _paused = true;
        foreach (var fileManager in _fileManagers)
        {
            fileManager.Value.CancelDownloads();
        }
        _downloadsWaiting.Clear();
        lock (_downloadsInProgress)
        {
            _downloadsInProgress.Clear();
        }
    }

    /// <summary>
    /// Only meters with autodownload on and a status to refresh are restarted; a meter with no known
    /// entry is skipped. The waiting queue is not rebuilt.
    /// </summary>
    public void Resume()
    {
        _logAutoDownload?.Write(LogLevel.DebugHigh, "Resuming autodownload.");
        _paused = false;
        foreach (var fileManager in _fileManagers)
        {
            var connection = _deviceSource.GetEntry(fileManager.Key);
            if (connection?.AutoDownload.IsAutoDownloadOn(Options) ?? false)
            {
                if (fileManager.Value.Target is IHasStatus hasStatus)
                {
                    _logAutoDownload?.Write(LogLevel.DebugHigh, "Resuming autodownload for " + fileManager.Value.Target.Nickname + ".");
                    // A fast status refresh is requested before TryDownloadAll, which checks the
                    // setting and registration again before calling DownloadAll.
                    hasStatus.RefreshStatus(StatusInfo.Fast);
                    TryDownloadAll(fileManager.Value);
                }
            }
        }
    }
}
