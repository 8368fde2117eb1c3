using CommunityToolkit.Mvvm.Messaging;
#nullable enable
using System.IO;

using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;

using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Models;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LDViewModelsStd.Base;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.Utilities;
using BrireTo.SDK.LDViewModelsStd.ViewModels.Dialogs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using Splat;

namespace BrireTo.SDK.LDViewModelsStd.ViewModels;

public class CalSirenMeterViewModel :
    MeterViewModelBase,
    ICalSirenMeterViewModel
{
    #region Public and Private Fields

    // Private fields for the CalSirenMeterViewModel
    private readonly Task _initialization;
    private bool _isDisposed = false;

    // placeholder for anything we need to use with the dispose pattern
    private CompositeDisposable? _disposables;

    #endregion Public and Private Fields

    #region Factory Method Section

    // Factory method for creating an instance of the ICalSirenMeterViewModel
    public static Task<ICalSirenMeterViewModel> FactoryCreateAsync(IMeterModel model, ICommonUtilities commonUtilities, IDevicePanelViewModel container)
    {
        var result = new CalSirenMeterViewModel(model, commonUtilities, container);
        // Callers receive the view model only after InitializeAsync has finished.
        return result.FactoryInitializeAsync();
    }

    // Method to asynchronously initialize the CalSirenMeterViewModel
    private async Task<ICalSirenMeterViewModel> FactoryInitializeAsync()
    {
        await Initialization;
        return this;
    }

    // Property to get the initialization task
    public override Task Initialization => _initialization;

    #endregion Factory Method Section

    #region Inheritance Section
    private async Task InitializeAsync()
    {
        // We must wait until the base initialization process is complete
        await base.Initialization;

        // This allows to to reference meter specific properties and methods from the its base class
        ContextViewModel = this;

        // This method lets us know when the view is activate.
        this.WhenActivated(async (d) => await OnActivated(d));
    }

    public CalSirenMeterViewModel(IMeterModel model, ICommonUtilities commonUtilities, IDevicePanelViewModel container) : base(model, commonUtilities, container)
    {
        _disposables = [];

        // We asynchronously initialize this view model.
        _initialization = InitializeAsync();
    }

    #endregion Inheritance Section

    #region Added for Android Update

    private Task OnActivated(CompositeDisposable d)
    {
        try
        {
            // The reason why we have a dispose is to protect against a failure to release resources.
            if (Model is IActivatableReactiveObject activatableModel)
            {
                activatableModel.Activator.Activate().DisposeWith(d);
            }
            Disposable.Create(() => { })
                .DisposeWith(d);
        }
        catch (Exception e)
        {
            e.ToFullExceptionString();
        }

        return Task.CompletedTask;
    }
    #endregion Added for Android Update

    #region Dispose Pattern Section

    public override bool IsDisposed { get => _isDisposed; set => this.RaiseAndSetIfChanged(ref _isDisposed, value); }

    protected override void Dispose(bool disposing)
    {
        try
        {
            // This guard makes Dispose run its cleanup only once, but the base Dispose is still
            // called each time through the finally block.
            if (_isDisposed) return;

            if (disposing)
            {
                // Cleanup managed resources
                _disposables?.Dispose();
                _disposables = null;
            }
            IsDisposed = true;
        }
        finally
        {
            // Call base class implementation.
            base.Dispose(disposing);
        }
    }
    #endregion Dispose Pattern Section

    #region Model Props & Methods
    public ICalSirenMeterModel? MyModel => Model as ICalSirenMeterModel;
    #endregion Model Props & Methods

    #region'commonUpdateProcess' Section

    public UpdateType UpdateType { get; set; }

    public override IObservable<Unit> OnFirmwareUpdate()
    {
        UpdateType = UpdateType.Firmware;
        // Each dialog invocation gets a fresh cancellation source.
        UpdateCts = new();

        UpdateVm = new UpdateMeterDialogViewModel(this, _cache)
        {
            IsModal = false,
            IsFirmwareChecked = true,
            IsOptionsChecked = false,
            IsIntEtChecked = false,
            IsUpdateAllChecked = false,
            LastFirmwareFilePath = GetLatestFirmwareUpdateFilePath(),
            LastOptionsFilePath = string.Empty,
            LastIntEtFilePath = string.Empty,
            CanDoFirmwareUpdate = this.FirmwareUpdateAvailable,
            CanDoOptionsUpdate = false,
            CanDoIntEtUpdate = false,
            UpdateNotice = UpdateNotice
        };

        UpdateFilePath = UpdateVm.LastFirmwareFilePath;
        UpdateVm.IsFirmwareChecked = true;
        UpdateVm.IsUpdateAllChecked = false;
        UpdateVm.LastUpdateType = UpdateType.Firmware;

        ResetProgress();
        IsUpdateInProgress = true;
        UpdateStage = UpdateProgressStage.Idle;
        UpdateView = UpdateProgressView.Stages;

        // Show the update dialog without waiting for it to close.
        _ = Observable.StartAsync(async () => await DialogService.InvokeCustom(UpdateVm).ConfigureAwait(false));

        return Observable.Return(Unit.Default);
    }

    #endregion 'commonUpdateProcess' Section

    #region Override the Status Section

    public override string ToString() => $"{GetType().Name} {HeaderText}";
    /// <summary> Must be overridden and return empty object until it is removed completely. </summary>
    public override Task<JObject> SetRunState(int runState) => Task.FromResult(new JObject());
    /// <summary> Must be overridden and return empty object until it is removed completely. </summary>
    public override Task<JsonResponse> SetRunStateAsync(RunState state) => Task.FromResult(new JsonResponse());

    /// <summary>
    /// Sets the meter back to start state so we don't have two separate status monitors racing.
    /// </summary>
    /// <remarks>This method is called if a cancel is necessary. </remarks>
    public override async Task<JsonResponse> SetRunStateForUpdateAsync() => 
        await Model.StopAsync().ConfigureAwait(false);

    #endregion Override the Status Section

    #region Override the Properties & Methods from UpdateProcess

    public override Task SetTimeProperties(uint seconds, uint microseconds) => Task.CompletedTask;
    // CalSirenMeter doesn't remember the date and time, or know how to ask for them.
    public override Task<Tuple<string, string>> GetPcMeterStatusDateTime(uint secs, uint usecs) => 
        Task.FromResult(new Tuple<string, string>(string.Empty, string.Empty));

    #region Refresh Handling

    public override Task SetUpdateAvailability()
    {
        // isOtherUpdate is true while any of the three update kinds is in progress.
        var isOtherUpdate = UpdateKind.Firmware == InProgressUpdateKind
            || UpdateKind.Options == InProgressUpdateKind || UpdateKind.IntEt == InProgressUpdateKind;

        // Firmware updates are offered only when the meter is online, not agency approved, not
        // already updating, and not blocked by another meter's update of the same kinds.
        IsFirmwareUpdateAvailable = IsOnline && !IsFirmwareAgencyApproved && !IsUpdateInProgress
            && (!IsAnyMeterUpdateInProgress || !isOtherUpdate);

        // These update kinds are not supported by this meter type.
        IsOptionsUpdateAvailable = false;
        IsIntEtUpdateAvailable = false;

        return Task.CompletedTask;
    }

    public override Task SetStatusUpdateFunc()
    {
        // Status polling is suspended while the function and interval change, so no poll runs with
        // half-applied settings.
        Model.SuspendStatus = true;
        Model.StatusUpdateFunc = "getStatusInfo";
        StatusInterval = 15;
        Model.SuspendStatus = false;

        return Task.CompletedTask;
    }

    #endregion Refresh Handling

    #region Meter Update Handling

    public override async Task UpdateMeterAsync(string filePath, UpdateFileType uft, CancellationToken token)
    {
        string errorMsg = Resources.GIDS_CannotBeNullOrEmpty;

        // If the file doesn't exist or the file path isn't provided, aggressively back out.
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
        {
            // Every update flag is cleared before throwing, so the UI and the global upgrading
            // flag are not left stuck in an update state.
            IsUpdateInProgress = false;
            IsUpdatePanelVisible = false;
            LDStateFlags.IsAnyMeterUpgrading = false;

            // This is actually a terminal exception, as there is no other way to recover.
            throw new ArgumentNullException(nameof(filePath), errorMsg);
        }

        try
        {
            LDStateFlags.IsAnyMeterUpgrading = true;

            // Let the meter container know the update has just begun.
            IsUpdateInProgress = true;

            // Show the update panel while the update is in-progress.
            IsUpdatePanelVisible = true;

            // We indicate progress with 'pulses' during upload in addition to the progress bar.
            IsProgressIndeterminate = true;

            // Monitor meter.UpdateProgress event so we can update the user of the progress percent.
            Model.UpdateProgress += OnUpdateProgress;

            // Do what might be needed if we're asked to verify an archive.
            if (uft == UpdateFileType.ZipArchive)
            {
                var extracted = await GetUpdateFileFromArchiveAsync(filePath).ConfigureAwait(false);

                // Display the Calibrator From/To versions.
                var versions = await GetFromToVersionString(extracted.SelectedFilePath);
                extracted.DisplayMessage = versions.Item3;
                // The result is cached in Extracted, so a later call with the same path skips
                // extraction and decryption.
                Extracted = extracted;
                FileNameVersion = versions.Item2;

                // Remove the 'Connect/Disconnect' meter tab from the UI if the meter is updated.
                WeakReferenceMessenger.Default.Send(new MessagePayload("CloseMeterTabQuietly", this));

                HasGoneOffline = false;
                UpdateStage = UpdateProgressStage.UpdateStart;

                // NewVersion is the comparable form of the version from the file name.
                // EvaluateUpdateSuccess later compares it with the reconnected meter's comparable
                // firmware version to decide success.
                var updated = new UpdateMeter(this, UpdateType.Firmware)
                {
                    OldVersion = Model.FirmwareVersion,
                    NewVersion = FileNameVersion,
                    UpdateStage = UpdateStage,
                    UpdateKind = UpdateKind.Cal
                };
                await Container.AddUpdatingMeter(updated).ConfigureAwait(false);

                // Force the progress bar to update to 100% in the UpdateStage.Uploading case.
                UpdateProgressSpeed = 1.0;

                var resp = await UpdateMeterFirmwareAsync(extracted, uft, token).ConfigureAwait(false);
            }
        }
        catch (ArgumentNullException ane)
        {
            ane.ToFullExceptionString();
            IsUpdateInProgress = false;
            IsUpdatePanelVisible = false;
            LDStateFlags.IsAnyMeterUpgrading = false;
            await ShowUpdateError(ane.Message ?? "");
        }
        catch (Exception ex)
        {
            ex.ToFullExceptionString();
            IsUpdateInProgress = false;
            IsUpdatePanelVisible = false;
            LDStateFlags.IsAnyMeterUpgrading = false;
            if (ex is not OperationCanceledException)
                await ShowUpdateError(ex.Message ?? "");
        }
        finally
        {
            // Stop monitoring meter.UpdateProgress.
            Model.UpdateProgress -= OnUpdateProgress;

            // Only an upload failure is reported back to the container here. Successful paths
            // finish through the stage handlers.
            if (UpdateStage is UpdateProgressStage.UploadFailed)
            {
                await Container.CheckUpdatingMeters(this).ConfigureAwait(false);
            }
        }
    }

    public override async Task<ExtractedFiles> GetUpdateFileFromArchiveAsync(string filePath)
    {
        // Extraction and decryption are repeated only when nothing has been extracted yet or a
        // different archive was chosen. Otherwise the cached Extracted result is reused, so a
        // second pass over the same archive does no file work.
        var needToExtract = string.IsNullOrEmpty(Extracted.UpdateOrDfuFile) || Extracted.SelectedFilePath != filePath;

        ExtractedFiles extracted = needToExtract
            ? await ExtractFilesFromArchive(filePath).ConfigureAwait(false)
            : Extracted;

        // The cached result has already been through SelectCorrectUpdateFile, so it must not be
        // decrypted a second time.
        extracted = needToExtract
            ? await SelectCorrectUpdateFile(extracted, Model.FirmwareVersion).ConfigureAwait(false)
            : extracted;

        return extracted;
    }

    public override async Task<ExtractedFiles> ExtractFilesFromArchive(string filePath, string extractPath)
    {
        ExtractedFiles result = new() { SelectedFilePath = filePath, ExtractPath = extractPath };

        try
        {
            // Make sure we have a directory to which to extract the zip to.
            Directory.CreateDirectory(extractPath);

            var extracted = await ZipUtil.ExpandZipAsync(filePath, extractPath).ConfigureAwait(false);

            // Expect the encrypted update file and the versions file.
            if (extracted.Count > 0)
            {
                // Save the full paths to the update file and the versions file within the zip archive as a 'ExtractedFiles' instance.
                result.UpdateOrDfuFile = extracted.FirstOrDefault(
                    x => x.EndsWith(".uf2.cage", StringComparison.OrdinalIgnoreCase));

                result.VersionsFile = extracted.FirstOrDefault(
                    x => x.EndsWith(".txt", StringComparison.OrdinalIgnoreCase));

                // A non-empty extraction counts as success even when neither expected file was
                // found, so ErrorMessage stays unset in that case.
                return result;
            }

            // In case we fail to extract files from the zip archive, we return ErrorMsg as a failure reason.
            const string noFilesError = "Failed to extract any valid files from zip archive.";
            result.ErrorMessage = noFilesError;
        }
        catch (Exception ex)
        {
            var exceptionMessage = ex.ToFullExceptionString();
            result.ErrorMessage = exceptionMessage;
        }

        // One of the steps indicated an unknown or general failure reason.
        return result;
    }

    public override Task<ExtractedFiles> SelectCorrectUpdateFile(ExtractedFiles extracted) => SelectCorrectUpdateFile(extracted, Model.FirmwareVersion);
    
    public override async Task<ExtractedFiles> SelectCorrectUpdateFile(ExtractedFiles extracted, string currVersion)
    {
        var result = extracted;
        // The decrypted file replaces the encrypted path in place, so the upload step only ever
        // sees the decrypted file.
        result.UpdateOrDfuFile = CageEncrypt.DecryptCageFile(extracted.UpdateOrDfuFile);
        using var reader = new StreamReader(extracted.VersionsFile);
        var s = await reader.ReadLineAsync();
        // Only the first line of the versions file is read, and the version is the text after its
        // last tab. With no tab, LastIndexOf gives -1 and i becomes 0, so the whole line is taken;
        // an empty or missing first line gives an empty version.
        var i = s?.LastIndexOf('\t') + 1 ?? -1;
        // The range check keeps the slice in bounds: a line ending in a tab gives i equal to the
        // length, which yields an empty version rather than an exception.
        result.UpdateOrDfuVersion = (0 <= i && i < (s?.Length ?? 0)) ? s[i..] : string.Empty;

        return result;
    }
    
    public override string GetLatestFirmwareUpdateFilePath() => GetPathProgData.Firmware("*.fwcal");

    public override Task<string> ExtractVersionPartFromFilename(string filePath)
    {
        var versionString = string.Empty;
        try
        {
            // Separate the filename without its extension from the file path.
            versionString = Path.GetFileNameWithoutExtension(filePath);

            // The 'versionString' here is like this: 'CalSirenMeter_v1.92'. Turning it into this: '1.92'.
            var i = versionString.IndexOf("_v", StringComparison.OrdinalIgnoreCase);
            // Takes everything after the first "_v". For example, "CalSirenMeter_v1.92" gives an
            // index of 13 and a result of "1.92". A name with no "_v", or one ending in "_v", is
            // returned unchanged.
            versionString = (0 <= i && i + 2 < versionString.Length) ? versionString[(i + 2)..] : versionString;
        }
        catch (Exception ex)
        {
            ex.ToFullExceptionString();
        }
        return Task.FromResult(versionString);
    }

    public override async Task<(string, string, string)> GetFromToVersionString(string filePath, string firmwareVersion = null!)
    {
        (string, string, string) result = (string.Empty, string.Empty, string.Empty);
        try
        {
            // Collect the file version.
            var ver = await ExtractVersionPartFromFilename(filePath);
            var ver3 = await ComposeComparableVersionString(ver);

            // Collect the meter firmware version.
            result.Item2 = ver3;
            // The meter version comes from the optional argument. When a caller leaves it out, it
            // is null and the "from" part depends on how ComposeComparableVersionString handles
            // null.
            ver3 = await ComposeComparableVersionString(firmwareVersion);
            result.Item1 = ver3;
            result.Item3 = $"{string.Format(Resources.GIDS_fromVersionToVersion, result.Item1, result.Item2)}";
        }
        catch (Exception ex)
        {
            ex.ToFullExceptionString();
        }
        return result;
    }

    public override async Task<(UpdateDirection, string)> GetUpdateDirection(string toVersion, string fromVersion)
    {
        (UpdateDirection, string) result = (UpdateDirection.SameVersion, string.Empty);
        var fromToVersionString = $"{string.Format(Resources.GIDS_fromVersionToVersion, fromVersion, toVersion)}";
        var newline = Environment.NewLine;

        switch (await VersionGreaterLessOrEqualTo(toVersion, fromVersion))
        {
            case VerCompare.Greater:
                // Don't issue a warning to the user since they are updating naturally.
                result.Item1 = UpdateDirection.Upgrade;
                break;

            case VerCompare.Equal:
                // We issue a warning to them that they are updating with the same firmware and that is ok.
                result.Item1 = UpdateDirection.SameVersion;
                result.Item2 = string.Format(Resources.GIDS_sameVersionFirmware, fromToVersionString);
                break;

            case VerCompare.Less:
                result.Item1 = UpdateDirection.Downgrade;
                result.Item2 =
                    $"{string.Format(Resources.GIDS_downgradingFirmware, fromToVersionString)}";
                break;
        }
        return result;
    }

    public override async Task<(bool, string)> EvaluateUpdateSuccess(UpdateMeter updated)
    {
        (bool, string) result = (true, string.Empty);
        var newline = Environment.NewLine;
        var conn = this.Model.Connection;

        // We need to check if the UpdateMeter instance was created from this viewModel.
        if (updated.UpdateViewModel == this)
        {
            try
            {
                // The meter is treated as offline for an OfflineConnection, for a None or Offline
                // connection type, or when there is no connection at all, since the comparisons
                // are false when conn is null.
                var isOffline = conn is OfflineConnection
                    || conn?.ConnectionType == ConnectionType.Offline
                    || conn?.ConnectionType == ConnectionType.Offline;

                switch (updated.UpdateStage)
                {
                    case UpdateProgressStage.UpdateStart:
                        // Each stage advances one step per evaluation. The chained assignment
                        // keeps the UpdateMeter record and this view model on the same stage.
                        updated.UpdateStage = UpdateStage = UpdateProgressStage.Upload;
                        break;

                    case UpdateProgressStage.Upload:
                        await StopUpdateTimeout();
                        updated.UpdateStage = UpdateStage = UpdateProgressStage.UploadComplete;
                        HasGoneOffline = true;
                        break;

                    case UpdateProgressStage.OnlineOffline:
                        // HasGoneOffline lets the move to Reconnecting happen even when the
                        // offline state was missed between evaluations.
                        if (isOffline || HasGoneOffline)
                        {
                            updated.UpdateStage = UpdateStage = UpdateProgressStage.Reconnecting;
                            HasGoneOffline = true;

                            await StopUpdateTimeout();
                        }
                        break;

                    // A failed upload moves straight to UpdateComplete. After a one-second delay
                    // the container is asked to re-check its updating meters.
                    case UpdateProgressStage.UploadFailed:
                        updated.UpdateStage = UpdateStage = UpdateProgressStage.Completed;
                        IsProgressIndeterminate = false;
                        IsProgressBarVisible = false;

                        await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
                        await Container.CheckUpdatingMeters(this).ConfigureAwait(false);
                        break;

                    case UpdateProgressStage.Reconnecting:
                        // This returns without stopping the timeout, so the reconnect timeout
                        // keeps running while the meter is offline.
                        if (isOffline)
                        {
                            // Keep waiting until the meter is back online.
                            UpdateMessage = Resources.GIDS_waitingForConnection;
                            break;
                        }

                        HasGoneOffline = true;
                        await StopUpdateTimeout();

                        await RefreshStatus("getPageStatus", StatusInfo.Reconnect).ConfigureAwait(false);
                        await Task.Delay(TimeSpan.FromSeconds(2)).ConfigureAwait(false);

                        // At this point, we 'better' be back online, as checking our success depends on it.
                        var aboutInfos = await GetAboutInfo().ConfigureAwait(false);
                        // If about info cannot be read, the serial number falls back to "Error".
                        // In that case the stage stays Reconnecting and the check is retried on
                        // the next evaluation.
                        var sns = aboutInfos?["Serial Number"]?.ToString() ?? "Error";
                        var isSuccess = sns != "Error";
                        if (isSuccess)
                        {
                            if (updated.UpdateType is UpdateType.Firmware)
                            {
                                var fwv = await ComposeComparableVersionString(Model.FirmwareVersion);
                                var migrated = updated.NewVersion;
                                // Success is an exact string match between the expected version
                                // and the comparable form of the firmware the meter now reports.
                                result.Item1 = migrated == fwv;
                                // Beware, this is how we know which message to send to the Welcome view/window.
                                result.Item2 = migrated == fwv
                                    ? $"{Resources.GIDS_firmwareUpdateSuccessful}{newline}" +
                                        $"\t{Resources.GIDS_MODEL}: Calibrator {Model.ModelName}" +
                                        $"{newline}" +
                                        $"\t{Resources.GIDS_SERIAL_NUMBER}: {Model.SerialNumber}" +
                                        $"{newline}" +
                                        $"\t{Resources.GIDS_firmware}: " +
                                        $"{string.Format(Resources.GIDS_fromVersionToVersion, updated.OldVersion, Model.FirmwareVersion)}"
                                    : $"{Resources.GIDS_firmwareFailedToUpdate}" +
                                        $"{newline}{newline}" +
                                        $"\t{Resources.GIDS_Expected}: {migrated}," +
                                        $"\t{Resources.GIDS_actual}: {fwv}";
                            }

                            Model.MeterRunFlags = 0;

                            // Let the meter container know the update is completed.
                            updated.UpdateStage = UpdateStage = UpdateProgressStage.Completed;
                        }
                        break;

                    case UpdateProgressStage.Completed:
                        // The update is complete, regardless of whether it succeeded.
                        result.Item2 = string.Empty;
                        IsUpdateInProgress = false;
                        IsUpdatePanelVisible = false;

                        await StopUpdateTimeout();
                        break;

                    default:
                        // Unhandled stages only move the record forward to this view model's
                        // stage, never backward.
                        if (updated.UpdateStage < UpdateStage) updated.UpdateStage = UpdateStage;
                        break;
                }
            }
            catch (Exception ex)
            {
                ex.ToFullExceptionString();
            }
        }
        return result;
    }
    public async Task<JObject> GetAboutInfo()
    {
        // Calibrators only give us the status we want when requesting 'getPageStatus'.
        if (string.IsNullOrEmpty(Model.ModelName)
            || string.IsNullOrEmpty(Model.SerialNumber)
            || Model.SerialNumber.Contains("Syntax")
            || Model.SerialNumber.Contains("Error"))
        {
            await RefreshStatus("getPageStatus", StatusInfo.Clear).ConfigureAwait(false);
        }
        await RefreshStatus("getPageStatus", StatusInfo.Stop).ConfigureAwait(false);
        // This short pause gives the stopped status poll time to settle before about info is
        // requested.
        await Task.Delay(TimeSpan.FromMilliseconds(500)).ConfigureAwait(false);

        var aboutInfo = await MyModel.GetAboutInfo().ConfigureAwait(false);

        return aboutInfo;
    }

    private async Task<JsonResponse> UpdateMeterFirmwareAsync(ExtractedFiles extracted, UpdateFileType uft, CancellationToken token)
    {
        JsonResponse? result = null;

        try
        {
            // The upload starts only after the meter reports mass storage mode with its drive
            // available. Otherwise result stays null and the stage becomes UploadFailed.
            using (var resp = await MyModel.WaitForMassStorageModeAndDrive().ConfigureAwait(false))
            {
                if (resp?.Success ?? false)
                {
                    // Tell the container we're in an update operation state.
                    UpdateStage = UpdateProgressStage.Upload;
                    await Task.Delay(TimeSpan.FromMilliseconds(20), token).ConfigureAwait(false);
                    result = await MyModel.UpdateMeterAsync(extracted.UpdateOrDfuFile, uft, token).ConfigureAwait(false);
                }
            }

            // A null result or an unsuccessful result both count as a failed upload.
            if (!(result?.Success ?? false))
            {
                // Tell the container the upload has failed.
                UpdateStage = UpdateProgressStage.UploadFailed;
            }
        }
        catch (Exception ex)
        {
            var exceptionMessage = ex.ToFullExceptionString();
            result ??= new();
            result.Success = false;
            result.ErrorMsg = result.ErrorMsg.AppendMessage(exceptionMessage);
        }
        // This can return null when the mass storage wait threw before a result existed, although
        // the exception path fills one in.
        return result;
    }

    #endregion Meter Update Handling

    #region Update Progress Monitoring

    protected override async Task OnUpdateBarChanged(int val)
    {
        // The Update Meter Progress has Started and is ongoing.
        if (0 < val && val < 100 && UpdateStage < UpdateProgressStage.Upload)
        {
            UpdateStage = UpdateProgressStage.Upload;

            await Container.SetUpdateStage(this, UpdateStage);
            await StopUpdateTimeout();

            // Wait just a bit to allow that class' logger to start.
            await Task.Delay(TimeSpan.FromMilliseconds(500)).ConfigureAwait(false);
            UpdateTimeoutSub.Disposable = StartUpdateBarTimeout()
                .Do(new UpdateBarTimeoutObserver<int>(this, $"{nameof(OnUpdateBarChanged)}: Stage = {UpdateStage}"))
                .Select(async (x) => { if (!string.IsNullOrEmpty(TimeoutResult)) await ShowUpdateError(TimeoutResult).ConfigureAwait(false); })
                .Subscribe();
        }

        // The Uploading has Finished.
        else if (val >= 100 && UpdateStage < UpdateProgressStage.OnlineOffline)
        {
            UpdateMessage = Resources.GIDS_waitingForConnection;
            UpdateStage = UpdateProgressStage.OnlineOffline;
            await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);

            // Don't let meter go back online and still show in this devices meter list.
            await Container.ExcludeMeter(Id).ConfigureAwait(false);

            // Let the UI catch up.
            await Task.Delay(TimeSpan.FromMilliseconds(500)).ConfigureAwait(false);
        }
    }

    public override async Task OnUpdateStageChanged()
    {
        // Monitor for progress stages stalled for too long on ReactiveObject class PropertyChanged.
        switch (UpdateStage)
        {
            case UpdateProgressStage.UpdateStart:
                await StopUpdateTimeout();
                UpdateMessage = $"{Resources.GIDS_PrepMeterForUpdate}";
                // The preparing stage has 15 seconds to move on before the stage timeout observer
                // reacts.
                UpdateTimeoutSub.Disposable = StartStageTimeout(TimeSpan.FromSeconds(15))
                    .Do(new StageTimeoutObserver<int>(this, $"{nameof(OnUpdateStageChanged)}: Stage = {UpdateStage}"))
                    .Select(async (x) =>
                    {
                        if (!string.IsNullOrEmpty(TimeoutResult))
                            await Task.Yield();
                    })
                    .DebugSubscribe($"{nameof(OnUpdateStageChanged)}:{UpdateStage}", ShowDebug, ClassAndKey);
                break;

            case UpdateProgressStage.Upload:
                await StopUpdateTimeout();
                UpdateMessage = Resources.GIDS_UploadingFirmware;

                await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);
                // As this may be the displayed meter... We just don't want the timeout for other meters obscuring the update progress UI.
                await Container.ExcludeMeter(Id).ConfigureAwait(false);

                // Let the UI catch up.
                await Task.Delay(TimeSpan.FromMilliseconds(1500)).ConfigureAwait(false);
                break;

            case UpdateProgressStage.UploadComplete:
                await StopUpdateTimeout();
                UpdateMessage = Resources.GIDS_UploadComplete;
                await Task.Delay(TimeSpan.FromMilliseconds(1500)).ConfigureAwait(false);
                UpdateMessage = Resources.GIDS_waitingForConnection;

                // UploadComplete always moves on to Reconnecting after the message has been shown,
                // and the meter is included again so its reconnect is seen.
                UpdateStage = UpdateProgressStage.Reconnecting;
                await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);

                await Container.IncludeMeter(Id).ConfigureAwait(false);
                break;

            case UpdateProgressStage.Reconnecting:
                await StopUpdateTimeout();
                // Allow a brief time to allow the UI to catch up.
                await Task.Delay(TimeSpan.FromMilliseconds(100)).ConfigureAwait(false);

                UpdateTimeoutSub.Disposable = StartStageTimeout(10)
                    .Do(new StageTimeoutObserver<int>(this, $"{nameof(OnUpdateStageChanged)}: Stage = {UpdateStage}"))
                    .Select(async (x) =>
                    {
                        if (!string.IsNullOrEmpty(TimeoutResult))
                            await Task.Yield();
                    })
                    .DebugSubscribe($"{nameof(OnUpdateStageChanged)}:{UpdateStage}", ShowDebug, ClassAndKey);
                break;

            case UpdateProgressStage.Completed:
                await StopUpdateTimeout();

                await Task.Delay(TimeSpan.FromMilliseconds(100)).ConfigureAwait(false);

                // The container is told before the flags are cleared, so it still sees this meter
                // as updating during the check.
                await Container.CheckUpdatingMeters(this).ConfigureAwait(false);
                IsUpdateInProgress = false;
                IsUpdatePanelVisible = false;
                break;

            case UpdateProgressStage.Start:
            case UpdateProgressStage.OfflineTimeout:
            case UpdateProgressStage.OnlineTimeout:
            case UpdateProgressStage.TimeoutReconnecting:
            case UpdateProgressStage.OnlineOffline:
            case UpdateProgressStage.UploadFailed:
                break;

            default:
                ShowUnbundleProgress = false;
                break;
        }
    }

    public override void OnUpdateProgress(object sender, ProgressEventArgs e)
    {
        // Progress is passed to the bar only during active update stages. Events in other stages
        // are ignored.
        switch (this.UpdateStage)
        {
            case UpdateProgressStage.UpdateStart:
            case UpdateProgressStage.Upload:
            case UpdateProgressStage.OnlineOffline:
            case UpdateProgressStage.Reconnecting:
                int percent = e.Percent;
                UpdateBar = percent;
                break;
            default: break;
        }
    }
    #endregion Update Progress Monitoring
    #endregion Override the Properties & Methods from UpdateProcess
}
