/*
 * Runs firmware and options updates for a meter from the UI, then tracks the meter through its
 * reboot and reconnection. The constructor starts the async setup, and the static factories hand
 * back the instance only once that setup has finished. OnFirmwareUpdate or OnOptionsUpdate records
 * the update type and shows the update dialog. UpdateMeterAsync and KeyGenOptionUpdateAsync check
 * the file, register an UpdateMeter with Container, upload through the model, reboot the meter and
 * switch its connection offline. Each later call to EvaluateUpdateSuccess moves the shared
 * UpdateStage forward as the connection drops and comes back. UpdateView, ResultMessage,
 * UpdateSucceeded and HasGoneOffline are shared by these steps and read by the UI and by
 * Container.
 */
using System;
using System.IO;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SDK.LorvaDex;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Models;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.LDDialogServiceStd.Interface;
using BrireTo.SDK.LDDialogServiceStd.ViewModels;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LDViewModelsStd.Base;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.Utilities;
using BrireTo.SDK.LDViewModelsStd.ViewModels.Dialogs;
using ReactiveUI;

namespace BrireTo.SDK.LDViewModelsStd.ViewModels;

/// <summary>
/// Adds the update workflow on top of HvmMeterViewModelBase, which supplies Model, Container,
/// DialogService, the progress properties and the file and version helpers used below.
/// </summary>
public class Hvm200MeterViewModel : HvmMeterViewModelBase, IHvm200MeterViewModel
{
    /// <summary>
    /// Started once in the constructor and never replaced, so every await of Initialization waits
    /// on the same run of InitializeAsync, including the base initialization it awaits first.
    /// </summary>
    private readonly Task _initialization;

    /// <summary>
    /// Backing field for CancelUpdate, which is read only after a successful upload to decide
    /// whether to stop before the reboot.
    /// </summary>
    private bool _cancelUpdate;

    /// <summary>
    /// Backing field for IsRebootComplete, which both update entry points reset to false and
    /// EvaluateUpdateSuccess sets to true.
    /// </summary>
    private bool _isRebootComplete;

    /// <summary>
    /// Created in the constructor, and disposed and set to null in Dispose(true), so it must not be
    /// used after disposal.
    /// </summary>
    private CompositeDisposable _disposables;
    private int _activatedCount;
    /// <summary>
    /// Replaced by each call to UpdateMeterAsync or KeyGenOptionUpdateAsync with a new UpdateMeter,
    /// which is then handed to Container.AddUpdatingMeter.
    /// </summary>
    private UpdateMeter _updateMeter;
    /// <summary>
    /// Records the connection type in use just before an update begins, falling back to the enum
    /// default when there is no model or connection.
    /// </summary>
    private ConnectionType _rebootConnType;
    /// <summary>
    /// Backing field for IsDisposed, checked in Dispose to skip a second cleanup.
    /// </summary>
    private bool _isDisposed;

    /// <summary>
    ///     <para>Use this Task to Wait for async work in the async construction of HmmMeterViewModel</para>
    /// </summary>
    public new static Task<IHvm200MeterViewModel> FactoryCreateAsync(IMeterModel model, ICommonUtilities commonUtilities)
    {
        // Forwards with a null container. The update paths call Container members, and most of
        // those calls are not guarded against null.
        return FactoryCreateAsync(model, commonUtilities, null);
    }

    public new static Task<IHvm200MeterViewModel> FactoryCreateAsync(IMeterModel model, ICommonUtilities commonUtilities, IDevicePanelViewModel container)
    {
        // The constructor has already started InitializeAsync, so the returned task completes with
        // the same instance once the base and local setup have run.
        var vm = new Hvm200MeterViewModel(model, commonUtilities, container);
        return vm.FactoryInitializeAsync();
    }

    private async Task<IHvm200MeterViewModel> FactoryInitializeAsync()
    {
        // Any exception from InitializeAsync, or from the base initialization, surfaces here to
        // the caller of the factory.
        await Initialization;
        return this;
    }

    public override Task Initialization => _initialization;

    private async Task InitializeAsync()
    {
        // Base setup must finish before the defaults below are applied, so the base cannot later
        // overwrite them.
        await base.Initialization;
        Nickname = "";
        ContextViewModel = this;
        IsUpdateInProgress = false;
        UpdateView = UpdateProgressView.None;
        // Activation work is registered last. OnActivated runs on each activation, and whatever it
        // adds to d is disposed when the view deactivates.
        this.WhenActivated(async (CompositeDisposable d) => await OnActivated(d));
    }

    public Hvm200MeterViewModel(IMeterModel model, ICommonUtilities commonUtilities) :
        this(model, commonUtilities, null)
    {
    }

    public Hvm200MeterViewModel(IMeterModel model, ICommonUtilities commonUtilities, IDevicePanelViewModel container) :
        base(model, commonUtilities, container)
    {
        // InitializeAsync runs synchronously only up to its first await, so the constructor can
        // return while base initialization is still pending. Callers should await Initialization
        // or use a factory.
        _disposables = new CompositeDisposable();
        _initialization = InitializeAsync();
    }

    private Task OnActivated(CompositeDisposable d)
    {
        try
        {
            // Ties the model's own activation to this view model's activation, so the model is
            // deactivated when d is disposed.
            if (Model is IActivatableReactiveObject activatable)
                // Active the models for the Parameters
                activatable.Activator.Activate().DisposeWith(d);
            Disposable.Create(() => { }).DisposeWith(d);
        }
        catch (Exception ex)
        {
            // Exceptions during activation are turned into a string and dropped, so activation
            // always finishes with a completed task.
            ex.ToFullExceptionString();
        }
        return Task.CompletedTask;
    }

    #region Models

    /// <summary>
    /// When true after a successful upload, both upload paths skip the reboot and go straight to
    /// InstallationIsDone with a cancelled message.
    /// </summary>
    public bool CancelUpdate
    {
        get => _cancelUpdate;
        set => this.RaiseAndSetIfChanged(ref _cancelUpdate, value);
    }

    /// <summary>
    /// False from the start of each update until EvaluateUpdateSuccess sees the connection return
    /// after it has gone offline.
    /// </summary>
    public bool IsRebootComplete
    {
        get => _isRebootComplete;
        set => this.RaiseAndSetIfChanged(ref _isRebootComplete, value);
    }

    /// <summary>
    /// Is null when Model does not implement IHvm200MeterModel. The two upload methods call through
    /// it, and any resulting exception is caught there.
    /// </summary>
    public IHvm200MeterModel MyModel => Model as IHvm200MeterModel;

    #endregion

    // True if the connection is to AccessPoint
    public bool IsAccessPoint { get; private set; }

    // (Options or Firmware only) The type of update, Options, Firmware, and either Options or Firmware
    public UpdateType UpdateType { get; private set; }

    /// <summary>
    ///     <para>Subscribe to this when pressing the firmware upload button or link</para>
    /// </summary>
    /// <returns></returns>
    public override IObservable<Unit> OnFirmwareUpdate()
    {
        // UpdateType must be set first because UpdateProcess chooses its dialog from it.
        // UpdateProcess is called right away, so the work starts even before anyone subscribes.
        UpdateType = UpdateType.Firmware;
        return UpdateProcess().ToObservable();
    }

    /// <summary />
    public override IObservable<Unit> OnOptionsUpdate()
    {
        // Same pattern as OnFirmwareUpdate, but the dialog is opened in options mode.
        UpdateType = UpdateType.Options;
        return UpdateProcess().ToObservable();
    }

    /// <summary>
    ///     <para>
    ///         This makes the entire process observable, but at the cost of not being able to queue updates. One update
    ///         needs to be allowed to complete entirely before the next update starts, but the observable model doesn't
    ///         provide a way to do that.
    ///     </para>
    /// </summary>
    public async Task UpdateProcess()
    {
        // Each call replaces UpdateCts with a new source, so only the most recent update can be
        // cancelled through this property.
        UpdateCts = new CancellationTokenSource();
        // The dialog starts with firmware checked and all other choices cleared. The last-used
        // paths come from the file search methods below, and the availability flags come from the
        // base.
        UpdateVm = new UpdateMeterDialogViewModel(this, _cache)
        {
            IsModal = false,
            IsFirmwareChecked = true,
            IsOptionsChecked = false,
            IsIntEtChecked = false,
            IsUpdateAllChecked = false,
            LastFirmwareFilePath = GetLatestFirmwareUpdateFilePath(),
            LastOptionsFilePath = GetLatestOptionsUpdateFilePath(),
            LastIntEtFilePath = GetLatestIntEtUpdateFilePath(),
            CanDoFirmwareUpdate = FirmwareUpdateAvailable,
            CanDoOptionsUpdate = OptionsUpdateAvailable,
            CanDoIntEtUpdate = IntEtUpdateAvailable,
            UpdateNotice = UpdateNotice
        };

        // Only Firmware and Options open a dialog. For any other UpdateType, UpdateCts and
        // UpdateVm are still replaced, but no progress state is set.
        switch (UpdateType)
        {
            case UpdateType.Firmware:
                // The firmware path is taken from the dialog's initial value, and the progress
                // view is switched on before the dialog appears.
                UpdateFilePath = UpdateVm.LastFirmwareFilePath;
                UpdateVm.IsFirmwareChecked = true;
                UpdateVm.IsUpdateAllChecked = false;
                UpdateVm.LastUpdateType = UpdateType.Firmware;
                ResetProgress();
                IsUpdateInProgress = true;
                UpdateStage = UpdateProgressStage.CheckingIsBeginning;
                UpdateView = UpdateProgressView.DisplayUpdateProgress;
                // StartAsync wraps the dialog task, and awaiting the observable waits until the
                // dialog returns its result.
                await Observable.StartAsync(ShowFwDialogAsync);
                break;
            case UpdateType.Options:
                // Options are prefilled from the newest options file on the desktop.
                // IsUpdateAllChecked stays at its initial false.
                UpdateFilePath = UpdateVm.LastOptionsFilePath;
                UpdateVm.IsOptionsChecked = true;
                UpdateVm.LastUpdateType = UpdateType.Options;
                ResetProgress();
                IsUpdateInProgress = true;
                UpdateStage = UpdateProgressStage.CheckingIsBeginning;
                UpdateView = UpdateProgressView.DisplayUpdateProgress;
                await Observable.StartAsync(ShowOpDialogAsync);
                break;
        }
    }

    /// <summary>
    ///     <para>Update meter Firmware</para>
    /// </summary>
    /// <param name="filePath"></param>
    /// <param name="uft"></param>
    /// <param name="token"></param>
    /// <returns></returns>
    /// <exception cref="ArgumentNullException"></exception>
    public override async Task UpdateMeterAsync(string filePath, UpdateFileType uft, CancellationToken token)
    {
        // Check that the file exists, before coming in here.
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
        {
            // The progress flags are cleared before the throw so the UI is not left in an
            // in-progress state. A path that is set but points to a missing file also ends up
            // here.
            IsUpdateInProgress = false;
            IsUpdatePanelVisible = false;
            LDStateFlags.IsAnyMeterUpgrading = false;
            throw new ArgumentNullException(nameof(filePath), Resources.GIDS_CannotBeNullOrEmpty);
        }

        // If Out of Service or Absent
        bool proceed = CheckValidUpdateRunState();
        if (!proceed)
        {
            // With no Container, nobody can be asked, so proceed becomes false and the update is
            // cancelled below.
            proceed = Container?.ShowConfirmUpdateStopsMeter(Resources.GIDS_stopStoreRebootYesNo) ?? false;
            if (proceed)
            {
                // Asks for maintenance mode. The response is disposed when this block ends.
                using (JsonResponse stateResponse = await SetRunStateAsync(RunState.Maintenance).ConfigureAwait(false))
                {
                    if (((QueryResponse)stateResponse)?.Success ?? false)
                        proceed = stateResponse.ToString().Contains("Stop");
                    if (!proceed)
                    {
                        string message = string.Format(Resources.GIDS_UnableToSetMeterStateTo, RunState.Maintenance);
                        await ShowUpdateError(message);
                    }
                }
            }
        }

        // The cancel path clears the flags and returns normally, so callers cannot tell it apart
        // from a completed update except by these flags.
        if (!proceed)
        {
            // The update has been cancelled
            IsUpdateInProgress = false;
            IsUpdatePanelVisible = false;
            LDStateFlags.IsAnyMeterUpgrading = false;
            return;
        }

        try
        {
            // The stage chosen here is copied into the UpdateMeter below. The UpdateProgress
            // handler added next is removed again in the finally block.
            IsUpdateInProgress = true;
            IsUpdatePanelVisible = true;
            UpdateStage = uft == UpdateFileType.Hvm200Firmware
                ? UpdateProgressStage.UpdatingFirmwareIsBeginning
                : UpdateProgressStage.InstallationIsBeginning;
            // Subscribe to meter update events
            Model.UpdateProgress += OnUpdateProgress;

            //Immediately close the meter tab and then proceed to handle all updates, etc from the transient meter view model
            WeakReferenceMessenger.Default.Send(new MessagePayload("CloseMeterTabQuietly", this));

            // Gives the tab-close message a moment to take effect. If the token is cancelled, the
            // resulting exception is caught below and the finally block still resets the flags.
            await Task.Delay(1000, token).ConfigureAwait(false);

            // Saved before the upload, because the reboot replaces the connection with an offline
            // one.
            _rebootConnType = Model?.Connection?.ConnectionType ?? default;
            // The host is compared with one fixed address. On a match the user is warned to
            // reconnect, and the result message later names access point mode.
            IsAccessPoint = Model?.Connection?.Host == "192.168.1.1";
            if (IsAccessPoint)
                await ShowWarningMessageAsync(Resources.GIDS_WARNING, Resources.GIDS_reconnectToAccessPoint, LDMessageBoxButton.OK)
                    .ConfigureAwait(false);

            // HasGoneOffline and IsRebootComplete are cleared here so EvaluateUpdateSuccess starts
            // a fresh offline-then-online check for this update.
            UpdateType updtype = FileTypes.GetUpdateType(uft);
            HasGoneOffline = false;
            IsRebootComplete = false;
            // The stage is copied in so Container starts tracking this update at its current
            // stage.
            _updateMeter = await UpdateMeter.FactoryCreateAsync(this, updtype).ConfigureAwait(false);
            _updateMeter.UpdateStage = UpdateStage;
            _updateMeter.UpdateKind = UpdateKind.Meter;
            await Container.AddUpdatingMeter(_updateMeter).ConfigureAwait(false);

            // Firmware uses a progress speed of 1.0 and options use 9.0. Any other file type is
            // registered with Container but nothing is uploaded.
            switch (uft)
            {
                case UpdateFileType.Hvm200Firmware:
                    UpdateProgressSpeed = 1.0;
                    await UpdateMeterFirmwareAsync(filePath, token).ConfigureAwait(false);
                    break;
                case UpdateFileType.Hvm200Options:
                    UpdateProgressSpeed = 9.0;
                    await UpdateMeterOptionsAsync(filePath, token).ConfigureAwait(false);
                    break;
            }
        }
        catch (ArgumentNullException)
        {
            // Only ArgumentNullException reaches the caller. Every other failure is logged to a
            // string and dropped, and the finally block runs in both cases.
            throw;
        }
        catch (Exception ex)
        {
            ex.ToFullExceptionString();
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so the progress handler never stays
            // attached and the global upgrading flag is always cleared.
            Model.UpdateProgress -= OnUpdateProgress;
            IsUpdateInProgress = false;
            IsUpdatePanelVisible = false;
            LDStateFlags.IsAnyMeterUpgrading = false;
        }
    }

    /// <summary>
    ///     <para>Check for pre-reqs, then update the meter options</para>
    /// </summary>
    /// <param name="filePath"></param>
    /// <param name="uft"></param>
    /// <param name="token"></param>
    /// <returns></returns>
    /// <exception cref="ArgumentNullException"></exception>
    public override async Task KeyGenOptionUpdateAsync(string filePath, UpdateFileType uft,
                                                       CancellationToken token = default)
    {
        // Check that the file exists, before coming in here.
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
        {
            // Same file check as UpdateMeterAsync. Unlike that method, the meter's run state is
            // not checked before this path uploads.
            IsUpdateInProgress = false;
            IsUpdatePanelVisible = false;
            LDStateFlags.IsAnyMeterUpgrading = false;
            throw new ArgumentNullException(nameof(filePath), Resources.GIDS_CannotBeNullOrEmpty);
        }

        try
        {
            // This path always starts at InstallationIsBeginning, whatever the file type.
            IsUpdateInProgress = true;
            IsUpdatePanelVisible = true;
            UpdateStage = UpdateProgressStage.InstallationIsBeginning;
            // Subscribe to meter update events: OnUpdateProgressMessage and OnUpdateProgressError
            Model.UpdateProgress += OnUpdateProgress;

            //Immediately close the meter tab and then proceed to handle all updates, etc from the transient meter view model
            WeakReferenceMessenger.Default.Send(new MessagePayload("CloseMeterTabQuietly", this));

            await Task.Delay(1000, token).ConfigureAwait(false);

            // Same setup as UpdateMeterAsync: reset the offline tracking, then create and register
            // a new UpdateMeter.
            UpdateType updtype = FileTypes.GetUpdateType(uft);
            HasGoneOffline = false;
            IsRebootComplete = false;
            _updateMeter = await UpdateMeter.FactoryCreateAsync(this, updtype).ConfigureAwait(false);
            _updateMeter.UpdateStage = UpdateStage;
            _updateMeter.UpdateKind = UpdateKind.Meter;
            await Container.AddUpdatingMeter(_updateMeter).ConfigureAwait(false);

            // Only an Options update type uploads anything. For other types the meter is
            // registered, and the finally block then marks it done.
            if (updtype == UpdateType.Options)
            {
                UpdateStage = UpdateProgressStage.InstallationIsBeginning;
                UpdateProgressSpeed = 9.0;
                // Container is told the stage before the upload, so its list of updating meters
                // shows this meter as installing.
                await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);
                await UpdateMeterOptionsAsync(filePath, token).ConfigureAwait(false);
            }
        }
        catch (ArgumentNullException)
        {
            throw;
        }
        catch (Exception ex)
        {
            ex.ToFullExceptionString();
        }
        finally
        {
            // After the flags are reset, the stage is forced to InstallationIsDone even after a
            // failure. The finally block awaits, so the method does not finish until Container has
            // been notified.
            Model.UpdateProgress -= OnUpdateProgress;
            IsUpdateInProgress = false;
            IsUpdatePanelVisible = false;
            LDStateFlags.IsAnyMeterUpgrading = false;
            // Regardless of outcome, the update is done.
            UpdateStage = UpdateProgressStage.InstallationIsDone;
            if (Container != null)
            {
                // The 500 ms pause comes between publishing the final stage and asking Container
                // to re-check its updating meters. Both calls are skipped when there is no
                // Container.
                await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);
                await Task.Delay(500).ConfigureAwait(false);
                await Container.CheckUpdatingMeters(this).ConfigureAwait(false);
            }
        }
    }

    #region UI Actions

    /// <summary>
    ///     <para>
    ///         Get the path to the most recent (date) firmware update file for THIS meter model. Will return an empty string if
    ///         the file could not be found.
    ///     </para>
    /// </summary>
    /// <remarks><seealso cref="BrireTo.SDK.LorvaDex.Utilities.GetPathProgData462"></seealso></remarks>
    public override string GetLatestFirmwareUpdateFilePath()
    {
        // The firmware file search is handed to GetPathProgData with the firmware file pattern.
        return GetPathProgData.Firmware("*.fwhvm2");
    }

    /// <summary>
    ///     <para>
    ///         Get the path to the most recent (date) options file update for THIS meter model. Will return an empty string if
    ///         the file could not be found.
    ///     </para>
    /// </summary>
    public override string GetLatestOptionsUpdateFilePath()
    {
        // Options files are looked for only on the current user's desktop, using the base
        // GetUpdateFilePath with the options pattern.
        string dirname = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);
        string searchpattern = "*.ophvm2";
        return GetUpdateFilePath(dirname, searchpattern);
    }

    #endregion

    #region IShowMessage

    /// <summary>
    ///     <para>
    ///         Pull out the version information from the filename.
    ///     </para>
    /// </summary>
    /// <param name="filePath"></param>
    /// <returns></returns>
    public override Task<string> ExtractVersionPartFromFilename(string filePath)
    {
        string vers = string.Empty;
        try
        {
            string filename = Path.GetFileNameWithoutExtension(filePath); // LDS_v6.4.0.0
            int index = filename.IndexOf("_v", StringComparison.OrdinalIgnoreCase);
            // If "_v" is missing, or is the last two characters of the name, the whole name
            // without extension is returned instead.
            vers = (index >= 0) && (index + 2 < filename.Length) ? filename.Substring(index + 2) : filename;
        }
        catch (Exception ex)
        {
            // A null path makes IndexOf throw. The exception is caught here, so the task returns
            // an empty string.
            ex.ToFullExceptionString();
        }
        return Task.FromResult(vers);
    }

    /// <summary>
    ///     <para>Build a string like: From version 8.6.0 to 8.6.0</para>
    /// </summary>
    /// <param name="filePath"></param>
    public override async Task<(string FromVersion, string ToVersion, string FullVersion)>
        GetFromToVersionString(string filePath, string firmwareVersion)
    {
        (string f, string t, string a) result = (string.Empty, string.Empty, string.Empty);
        try
        {
            // The target version comes from the file name and the current version from the meter's
            // firmware string. Both are parsed by base helpers into four numbers.
            var vers = await ExtractVersionPartFromFilename(filePath).ConfigureAwait(false);
            (int toMajor, int toMinor, int toBuild, int toDebug) = await ExtractFileVersion(vers).ConfigureAwait(false);
            (int fromMajor, int fromMinor, int fromBuild, int fromDebug) = await ExtractMeterVersion(firmwareVersion).ConfigureAwait(false);

            // Both parts are written as four-part dotted versions before being put into the
            // localized from-to message.
            result.f = $@"{fromMajor}.{fromMinor}.{fromBuild}.{fromDebug}";
            result.t = $@"{toMajor}.{toMinor}.{toBuild}.{toDebug}";
            result.a = string.Format(Resources.GIDS_fromVersionToVersion, result.f, result.t);
        }
        catch (Exception ex)
        {
            // If parsing or formatting throws, any field not yet set stays empty, and the tuple is
            // returned rather than the exception.
            ex.ToFullExceptionString();
        }
        return result;
    }

    public override async Task<(UpdateDirection Direction, string LogMessage)> GetUpdateDirection(string toVersion,
                                                                                                string fromVersion)
    {
        (UpdateDirection direction, string message) result = (direction: UpdateDirection.SameVersion, message: string.Empty);
        // The first argument is the target version. The message shows fromVersion first and
        // toVersion second.
        string fromToVersionString = string.Format(Resources.GIDS_fromVersionToVersion, fromVersion, toVersion);
        string cr = Environment.NewLine;
        // The comparison is target against current, so Less means the file is older than the
        // meter's version.
        var cmptype = await VersionGreaterLessOrEqualTo(toVersion, fromVersion).ConfigureAwait(false);
        switch (cmptype)
        {
            // A downgrade message adds a blank line and the download-first warning.
            case VerCompare.Less:
                result.direction = UpdateDirection.Downgrade;
                result.message = string.Format(Resources.GIDS_downgradingFirmware, fromToVersionString) + cr + cr +
                                 Resources.GIDS_WARNING_DOWNGRADE_DOWNLOAD_FIRST;
                break;
            case VerCompare.Equal:
                result.direction = UpdateDirection.SameVersion;
                result.message = string.Format(Resources.GIDS_sameVersionFirmware, fromToVersionString);

                break;
            // An upgrade gets an empty message. Any result not handled in the switch keeps the
            // default, SameVersion with an empty message.
            case VerCompare.Greater:
                result.direction = UpdateDirection.Upgrade;
                break;
        }
        return result;
    }

    /// <summary>
    ///     <para>Coming out of the firmware update, and evaluating the update success by checking for reboot, and upgrade.</para>
    /// </summary>
    /// <param name="updated"></param>
    public override async Task<(bool, string)> EvaluateUpdateSuccess(UpdateMeter updated)
    {
        // isSuccess starts true and is never changed below, so callers learn about progress only
        // from the message and from the stages set here.
        var result = (isSuccess: true, message: string.Empty);
        {
            var cr = Environment.NewLine;
            var conn = Model.Connection;
            // UpdateMeter objects owned by other view models are ignored, and the default result
            // is returned for them.
            if (updated.UpdateViewModel == this)
            {
                try
                {
                    // A null connection throws here, and the catch below swallows it, so nothing
                    // changes for that call.
                    bool conn_is_offline = conn is OfflineConnection ||
                                           conn.ConnectionType == ConnectionType.eUndefined;
                    //=================================== Begin Update View Section ===================================
                    switch (updated.UpdateStage)
                    {
                        // The stage stays at ResetIsDone until the connection is seen offline.
                        // Only then does it move to reconnecting and record that the drop
                        // happened.
                        case UpdateProgressStage.ResetIsDone:
                            if (conn_is_offline)
                            {
                                UpdateMessage = Resources.GIDS_waitingForConnection;
                                UpdateStage = UpdateProgressStage.ResetIsReconnecting;
                                updated.UpdateStage = UpdateStage;
                                HasGoneOffline = true;
                            }
                            break;
                        // Coming back online counts only after HasGoneOffline, so a connection
                        // that never dropped cannot finish the update.
                        case UpdateProgressStage.ResetIsReconnecting:
                            if (conn_is_offline)
                            {
                                UpdateMessage = Resources.GIDS_waitingForConnection;
                            }
                            else if (HasGoneOffline)
                            {
                                // IntEt updates skip the status refresh and the flag clearing, and
                                // go straight to marking the reboot complete.
                                if (UpdateType.IntEt != updated.UpdateType)
                                {
                                    result.message = $"Update for {Model.ModelName}: {Model.ModelKey} is complete.{cr}{cr}";
                                    await Model.RefreshStatus(StatusInfo.Full)
                                               .ConfigureAwait(false);

                                    result.message = result.message.AppendMessage(await Model.CheckUpdateStatusFlagsAsync().ConfigureAwait(false));
                                    bool upgradeSuccess;
                                    // tries starts at 1 and is incremented before the check, so
                                    // ClearErrorFlagsAsync is called at most 29 times, with a
                                    // one-second wait after each failure.
                                    uint upgradeBits = 0x3C000000;
                                    int tries = 1;
                                    // update info bit is cleared by the upload of the op file (see Do_UpFinish() at UploadFirmwareThread.cs) as well as 
                                    // by each reboot scenario.  The IsDone signal is generated by the final reboot here.... therefore--- the loop may 
                                    // can be skipped entirely.  However, if the last loop times out, then the IsDone signal may not occur, and we can 
                                    // capture the case here
                                    do
                                    {
                                        using (JsonResponse convert_response = await Model.ClearErrorFlagsAsync(upgradeBits).ConfigureAwait(false))
                                        {
                                            upgradeSuccess = ((QueryResponse)convert_response)?.Success ?? false;
                                            if (!upgradeSuccess)
                                                await Task.Delay(1000);
                                        }
                                    } while (!upgradeSuccess && ++tries < 30);
                                }
                                // Reached whether or not the flags were cleared. The UI switches
                                // to the result view, and both this view model and the UpdateMeter
                                // reach InstallationIsDone.
                                IsRebootComplete = true;
                                UpdateView = UpdateProgressView.DisplayUpdateResult;
                                UpdateStage = UpdateProgressStage.InstallationIsDone;
                                updated.UpdateStage = UpdateStage;
                            }
                            break;
                        case UpdateProgressStage.InstallationIsDone:
                            // Once installation is done, later calls only hide the update panel.
                            IsUpdatePanelVisible = false;
                            break;
                        default:
                            // For any other stage, the UpdateMeter copy only catches up to this
                            // view model's stage and never moves back. This relies on the enum
                            // order of UpdateProgressStage.
                            if (updated.UpdateStage < UpdateStage)
                                updated.UpdateStage = UpdateStage;
                            break;
                    }
                    //================================== End Update View Section =====================================
                }
                catch (Exception ex)
                {
                    ex.ToFullExceptionString();
                }
            }
        }
        return result;
    }

    #endregion

    #region Private Methods -------------------------------------------------------------

    /// <summary>
    ///     <para>HVM firmware update. Returns true if the meter is back online and has successfully updated</para>
    /// </summary>
    /// <param name="filePath"></param>
    /// <param name="token"></param>
    /// <returns></returns>
    protected async Task<JsonResponse> UpdateMeterFirmwareAsync(string filePath, CancellationToken token)
    {
        // Starts as an empty response, so a throw before the upload returns still gives the caller
        // a non-null result.
        var response = new JsonResponse();
        const UpdateFileType uft = UpdateFileType.Hvm200Firmware;
        try
        {
            // The stage moves to RebootIsBeginning whether or not the upload succeeded. The
            // branches below then overwrite it.
            response = await MyModel.UpdateMeterAsync(filePath, uft, token).ConfigureAwait(false);
            UpdateStage = UpdateProgressStage.RebootIsBeginning;
            await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);
            UpdateMessage = Resources.GIDS_meterWillRebootShortly;
            if (((QueryResponse)response)?.Success ?? false)
            {
                // A cancel after a good upload keeps any ResultMessage already set and returns
                // without rebooting.
                if (CancelUpdate)
                    // On immediate cancel or a connections-required condition
                {
                    UpdateStage = UpdateProgressStage.InstallationIsDone;
                    UpdateView = UpdateProgressView.DisplayUpdateResult;
                    if (string.IsNullOrEmpty(ResultMessage))
                        ResultMessage = Resources.GIDS_updateCancelled;
                    return response;
                }
                else
                {
                    // The unbundling view stays up while ShowUnbundlingMessagesAsync stops and
                    // reboots the meter. That call sets UpdateSucceeded, which is checked next.
                    UpdateView = UpdateProgressView.DisplayUnbundling;
                    UpdateStage = UpdateProgressStage.CompletingUnbundlingIsBeginning;
                    await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);
                    await ShowUnbundlingMessagesAsync(uft).ConfigureAwait(false);
                    UpdateView = UpdateProgressView.DisplayUpdateResult;
                    UpdateStage = UpdateProgressStage.CompletingUnbundlingIsDone;
                    await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);
                    if (UpdateSucceeded)
                    {
                        // On successful update.
                        ResultMessage = IsAccessPoint ? Resources.GIDS_meterRebootingToAccessPointMode : Resources.GIDS_meterWillRebootShortly;
                        // ResetIsDone is the stage EvaluateUpdateSuccess waits on. The connection
                        // is then switched to offline so the drop and reconnection can be tracked,
                        // followed by a cancellable 10-second wait.
                        UpdateStage = UpdateProgressStage.ResetIsDone;
                        await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);
                        // Switch to offline connection to manage/monitor this connection break/reconnection.
                        await this.Container.SetToOffline(this, true).ConfigureAwait(false);
                        await Task.Delay(10000, token).ConfigureAwait(false);
                    } // Update successful
                    else
                    {
                        // The reboot never succeeded, so the stage stays at
                        // CompletingUnbundlingIsDone and only the message changes.
                        ResultMessage = Resources.GIDS_FailedToReboot;
                    } // Reboot timeout failure
                } // Cancelling, Restarting, and Unbundling
            } // response succeeds
            else
            {
                UpdateView = UpdateProgressView.DisplayUpdateResult;
                UpdateStage = UpdateProgressStage.InstallationIsDone;
                await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);
                // Cancelled update by agency, run state change, or error (aborted)
                if ((response != null) && (-2147266535 == (int)response.Error))
                {
                    // This error code is handled as a cancellation. A ResultMessage that is
                    // already set is kept.
                    if (string.IsNullOrEmpty(ResultMessage))
                        ResultMessage = Resources.GIDS_updateCancelled;
                    return response;
                }
                // Failed vector/config file update
                string msg = "";
                // Uploads that fail over a non-serial connection to firmware older than 4.6.7 get
                // a dedicated message. All other failures get the generic upload-failed text.
                if (Model.Connection.ConnectionType != ConnectionType.Serial &&
                    !Model.FirmwareVersion.VersionGreaterOrEqualTo("4.6.7"))
                    msg = Resources.GIDS_HVM_UPGRADE_PRE_467;
                else
                    msg = Resources.GIDS_firmwareFailedToUpload;
                // The failure dialog is shown, and afterwards ResultMessage is set to the generic
                // failure text in both cases.
                MessageDialogViewModel.Show(msg,
                                            string.Format(Resources.GIDS_METER_FW_UPDATE_FAILED, HeaderText),
                                            LDMessageBoxButton.OK);
                ResultMessage = Resources.GIDS_firmwareFailedToUpload;
            } // response failed
        }
        catch (Exception ex)
        {
            ex.ToFullExceptionString();
        }

        return response;
    }

    /// <summary>
    ///     <para>HVM options update</para>
    /// </summary>
    /// <param name="fileName"></param>
    /// <param name="token"></param>
    /// <returns></returns>
    protected async Task<JsonResponse> UpdateMeterOptionsAsync(string fileName, CancellationToken token)
    {
        var response = new JsonResponse();
        const UpdateFileType uft = UpdateFileType.Hvm200Options;
        try
        {
            // Same sequence as the firmware path, but with the options file type and no access
            // point wording in the result message.
            response = await MyModel.UpdateMeterAsync(fileName, uft, token).ConfigureAwait(false);
            UpdateStage = UpdateProgressStage.RebootIsBeginning;
            await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);
            UpdateMessage = Resources.GIDS_meterWillRebootShortly;
            if (((QueryResponse)response)?.Success ?? false)
            {
                // A cancel after a good upload ends at InstallationIsDone and notifies Container,
                // without rebooting.
                if (CancelUpdate)
                {
                    UpdateView = UpdateProgressView.DisplayUpdateResult;
                    UpdateStage = UpdateProgressStage.InstallationIsDone;
                    await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);
                    if (string.IsNullOrEmpty(ResultMessage))
                        ResultMessage = Resources.GIDS_updateCancelled;
                    return response;
                }
                else
                {
                    UpdateView = UpdateProgressView.DisplayUnbundling;
                    UpdateStage = UpdateProgressStage.CompletingUnbundlingIsBeginning;
                    await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);
                    await ShowUnbundlingMessagesAsync(uft).ConfigureAwait(false);
                    UpdateView = UpdateProgressView.DisplayUpdateResult;
                    UpdateStage = UpdateProgressStage.CompletingUnbundlingIsDone;
                    await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);
                    // UpdateSucceeded here reflects only whether a reboot request succeeded during
                    // unbundling.
                    if (UpdateSucceeded)
                    {
                        ResultMessage = Resources.GIDS_meterWillRebootShortly;
                        UpdateStage = UpdateProgressStage.ResetIsDone;
                        await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);
                        // Switch to offline connection to manage/monitor this connection break/reconnection.
                        await Container.SetToOffline(this, true).ConfigureAwait(false);
                        await Task.Delay(10000, token).ConfigureAwait(false);
                    }
                    else
                    {
                        // A failed reboot after an options upload is reported with the firmware
                        // upload failure text.
                        ResultMessage = Resources.GIDS_firmwareFailedToUpload;
                    }
                }
            }
            else
            {
                UpdateView = UpdateProgressView.DisplayUpdateResult;
                UpdateStage = UpdateProgressStage.InstallationIsDone;
                await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);
                // Cancelled update (aborted)
                if ((response != null) && (-2147266535 == (int)response.Error))
                {
                    // Uses the same cancel error code check as the firmware path.
                    if (string.IsNullOrEmpty(ResultMessage))
                        ResultMessage = Resources.GIDS_updateCancelled;
                    return response;
                }
                ResultMessage = Resources.GIDS_firmwareFailedToUpload;
            }
        }
        catch (Exception ex)
        {
            ex.ToFullExceptionString();
        }

        return response;
    }

    /// <summary>
    /// Returns a new empty response. utype and reason do not affect the result.
    /// </summary>
    private Task<JsonResponse> CleanupUnfinishedUpload(string utype, string reason = "abort")
    {
        return Task.FromResult(new JsonResponse());
    }

    private async Task<JsonResponse> ShowUnbundlingMessagesAsync(UpdateFileType uft)
    {
        // Resets the unbundle progress display to hidden and zero speed, and shows a restarting
        // message.
        bool finished = false;
        int retryCnt = 5;
        UnbundleProgressSpeed = 0.0;
        UnbundleProgressVisibility = false;
        UnbundleProgressMessage = Resources.GIDS_restartingTheMeter;
        JsonResponse response;
        // Stop the meter, or try reboot directly
        // If the meter has crashed, then waiting for stop to complete is goint to always fail
        // as will the reboot, so proceed to start the meter afterwards.
        switch (Model.MeterRunState)
        {
            // Meters in Maintenance, Error or Initializing are not stopped first. Any other run
            // state is stopped, then given one second before the reboot.
            case RunState.Maintenance:
            case RunState.Error:
            case RunState.Initializing:
                break;
            default:
                // (The StopAsync() process should verify that the Meter is in the proper/expected state and respond appropriately)
                await Model.StopAsync();
                await Task.Delay(1000);
                break;
        }
        // Attempt a meter reboot.
        UpdateSucceeded = false;
        // Up to five reboot attempts with no delay between them. The loop stops at the first
        // success, which also sets UpdateSucceeded, and the last response is returned either way.
        do
        {
            response = await Model.RebootAsync();
            // The nullable cast means both a null response and a failed one count as unsuccessful.
            if (((QueryResponse?)response)?.Success == true)
            {
                finished = true;
                UpdateSucceeded = true;
            }

            if (finished)
                break;
        } while (--retryCnt > 0);

        return response;
    }

    #endregion

    #region IDisposable Support

    /// <summary>
    ///     To detect redundant calls
    /// </summary>
    public override bool IsDisposed
    {
        // Exposed as a notifying property so bindings can see when this view model has been
        // disposed.
        get => _isDisposed;
        set => this.RaiseAndSetIfChanged(ref _isDisposed, value);
    }

    // This code added to correctly implement the disposable pattern.
    /// <summary>
    ///     <para>Clean up resources</para>
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        // bool disposeUnmanaged can also be ignored because there is no unmanaged resource in this derived class itself.
        try
        {
            // A second call skips the local cleanup, but the finally block still passes every call
            // on to the base.
            if (!_isDisposed)
            {
                if (disposing)
                {
                    // Managed resources are released only when disposing is true. IsDisposed is
                    // set in either case.
                    _disposables?.Dispose();
                    _disposables = null;
                }
                IsDisposed = true;
            }
        }
        finally
        {
            // Runs even if the local cleanup throws, so the base always sees the dispose.
            base.Dispose(disposing); // call base
        }
    }

    #endregion

    private async Task<bool?> ShowFwDialogAsync()
    {
        // Shows the current UpdateVm as a custom dialog and returns its nullable result. Firmware
        // mode versus options mode depends only on how UpdateProcess prepared UpdateVm.
        return await DialogService.InvokeCustom<UpdateMeterDialogViewModel>(UpdateVm, null);
    }

    private async Task<bool?> ShowOpDialogAsync()
    {
        // Identical to ShowFwDialogAsync. The options-specific setup is done on UpdateVm before
        // this is called.
        return await DialogService.InvokeCustom<UpdateMeterDialogViewModel>(UpdateVm, null);
    }
}
