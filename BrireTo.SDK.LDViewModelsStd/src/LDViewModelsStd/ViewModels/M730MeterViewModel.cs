/*
 * Drives one M730 meter on a device panel: it builds itself through an async factory, and on
 * activation it starts or stops live data when suspended and triggers file auto-download. Firmware
 * and options updates share one path. The meter is brought to a stopped run state, the files are
 * checked, an UpdateMeter record is registered with the container, and for firmware a
 * SpartanFirmwareUpgradeCoordinator is run whose progress callbacks push UpdateStage and UpdateBar
 * forward. Changes to the stage and the bar arm the timeout subscriptions. EvaluateUpdateSuccess
 * then moves the record from stage to stage. At ReportResults it reads the coordinator request and
 * result saved by UpdateMeterFirmwareAsync, builds the message from them and clears them, so the
 * firmware run must come before that evaluation.
 */
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Threading;
using System.Timers;
using Newtonsoft.Json;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using NodaTime;
using NodaTime.Extensions;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LDConnectionStd.Models;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LDViewModelsStd.Base;
using BrireTo.SDK.LDViewModelsStd.FirmwareUpgrade;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.Utilities;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using CommunityToolkit.Mvvm.Input;
using BrireTo.SDK.LDConnectionStd;
using Splat;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;

namespace BrireTo.SDK.LDViewModelsStd.ViewModels
{
    /// <summary>
    /// Binds the M730 model to the Spartan meter base and adds update-progress and suspend handling
    /// for the device panel container.
    /// </summary>
    public class M730MeterViewModel : SpartanMeterViewModelBase<IM730MeterModel>, IM730MeterViewModel, IUpdateProgress, ISuspendable
    {
        /// <summary>
        /// Started by the constructor and exposed through Initialization, so the factory can hand
        /// out the instance only after it completes.
        /// </summary>
        private readonly Task _initialization;
        private bool _isDisposed = false;
        private CompositeDisposable _disposables;
        private int _activatedCount = 0;

        /// <summary>
        /// Set only while coordinator.RunAsync is in flight and cleared in its finally. While
        /// either this or the last result is set, the AwaitingConnect evaluation defers to the
        /// coordinator.
        /// </summary>
        private SpartanFirmwareUpgradeRequest _activeM730CoordinatorRequest;
        /// <summary>
        /// Kept after the run so that ReportResults can build its message from the expected
        /// combined version. Cleared together with the last result when that message is built.
        /// </summary>
        private SpartanFirmwareUpgradeRequest _lastM730CoordinatorRequest;
        /// <summary>
        /// Null until a coordinator run returns. When set, its Success overrides the validity
        /// computed earlier in EvaluateUpdateSuccess.
        /// </summary>
        private SpartanFirmwareUpgradeResult _lastM730CoordinatorResult;

        /// <summary>
        /// The constructor starts InitializeAsync, and the returned task resolves to the view model
        /// only once that initialization has finished.
        /// </summary>
        public static Task<IM730MeterViewModel> FactoryCreateAsync(IM730MeterModel model,
                                                    ICommonUtilities commonUtilities,
                                                    IDevicePanelViewModel container)
        {
            var vm = new M730MeterViewModel(model, commonUtilities, container);
            return vm.FactoryInitializeAsync();
        }

        private async Task<IM730MeterViewModel> FactoryInitializeAsync()
        {
            await Initialization;
            return this;
        }

        /// <summary>
        /// Overrides the base task with this class's own initialization, which itself awaits the
        /// base initialization first.
        /// </summary>
        public override Task Initialization => _initialization;

        /// <summary>
        /// Waits for the base initialization so that ContextViewModel and the activation hook are
        /// only set up on a fully prepared base.
        /// </summary>
        private async Task InitializeAsync()
        {
            // ContinueOnCapturedContext resumes on the context that started the constructor, so
            // the assignments that follow run there.
            await base.Initialization.ConfigureAwait(ConfigureAwaitOptions.ContinueOnCapturedContext);

            // Context VM initialization
            ContextViewModel = this;

            // OnActivated does not await anything and returns a completed task, so every
            // subscription is added to the activation disposables before this lambda returns.
            this.WhenActivated(
                async (CompositeDisposable disposables) =>
                {
                    await OnActivated(disposables);
                });
        }

        /// <summary>
        /// Creates the disposables before the initialization task starts, because InitializeAsync
        /// runs synchronously up to its first await.
        /// </summary>
        public M730MeterViewModel(IM730MeterModel model,
                                        ICommonUtilities commonUtilities,
                                        IDevicePanelViewModel container)
                                        : base(model, commonUtilities, container)
        {
            _disposables = new CompositeDisposable();
            _initialization = InitializeAsync();
        }

        /// <summary>
        /// Sets up the subscriptions that live only while the view is active. Each one is added to
        /// d, so deactivation tears them down.
        /// </summary>
        private Task OnActivated(CompositeDisposable d)
        {
            try
                {
                    // The model's own activation is tied to this view's activation and ends when d
                    // is disposed.
                    if (Model is IActivatableReactiveObject activatable)
                        activatable.Activator.Activate().DisposeWith(d);

                    // Suspended handler
                    this.WhenAnyValue(x => x.Suspended)
                        .Select(y =>
                        {
                            if (y)
                            {
                                MyModel?.StopLiveDataUpdates();
                            }
                            else if (IsActive)
                            {
                                MyModel?.StartLiveDataUpdates();
                            }

                            return y;
                        })
                    .Subscribe()
                    .DisposeWith(d);

                    // FileCountInd updater
                    this.WhenAnyValue(x => x.FileCountInd)
                        .Subscribe(ind =>
                        {
                            if (IsActive || AutoDownload.IsAutoDownloadOn(Container?.AutoDownloadDefault ?? DownloadEvent.Default))
                                FileMgr.TriggerAuto(true);
                        }).DisposeWith(d);

                    Disposable
                        .Create(() =>
                        {
                        })
                        .DisposeWith(d);
                }
                catch (Exception ex)
                {
                    // Failures are turned into a string and dropped, so activation never throws to
                    // ReactiveUI.
                    _ = ex.ToFullExceptionString();
                }

            return Task.CompletedTask;
        }

        public override bool IsDisposed
        {
            get => _isDisposed;
            set
            {
                // Raises a property change, so bindings see disposal.
                this.RaiseAndSetIfChanged(ref _isDisposed, value);
            }
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                // The guard makes a second call skip stopping live data and disposing again. The
                // finally still passes every call on to the base.
                if(!_isDisposed)
                {
                    if (disposing)
                    {
                        // Live data is stopped before the disposables are released, and only on
                        // the managed disposal path. With disposing false, only the flag is set.
                        MyModel?.StopLiveDataUpdates();

                        _disposables?.Dispose();
                        _disposables = null;
                    }
                
                    IsDisposed = true;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Stop the meter, then perform the firmware or options update.
        /// Special updating cases are handled in UpdateMeterOptionsAsync and UpdateMeterFirmwareAsync
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"></exception>
        public override async Task UpdateMeterAsync(string filePath, UpdateFileType uft, CancellationToken token)
        {
            // A missing or nonexistent path throws before the run state is touched. The same
            // message resource is reused for any later extraction error.
            var errorMsg = Resources.GIDS_CannotBeNullOrEmpty;
            var proceed = !string.IsNullOrEmpty(filePath) && File.Exists(filePath);
            if (!proceed)
                throw new ArgumentNullException(nameof(filePath), errorMsg);

            // If the meter is not already in a state that allows updating, the user is asked
            // whether to stop it. Declining, or having no container, leaves proceed false and goes
            // to the branch that resets the flags.
            proceed = CheckValidUpdateRunState();
            if (!proceed)
            {
                proceed = Container?.ShowConfirmUpdateStopsMeter(Resources.GIDS_stopStoreRebootYesNo) ?? false;
                if (proceed)
                {
                    using (var resp = await SetRunStateForUpdateAsync().ConfigureAwait(false))
                    {
                        // Stopping only counts as done when the response succeeded and its text
                        // contains "Stop". Any other response shows the error and skips the
                        // update.
                        if (resp?.Success ?? false)
                            proceed = resp.ToString().Contains("Stop");

                        if (!proceed)
                            await ShowUpdateError(string.Format(Resources.GIDS_UnableToSetMeterStateTo, RunState.Stopped) ?? "");
                    }
                }
            }

            if (proceed)
            {
                try
                {
                    try
                    {
                        UpdateMeter updated;

                        // Only the M730 firmware and options file types do any work. Either one
                        // then falls through to setting the bar to 100 and the 3-second delay.
                        switch (uft)
                        {
                            case UpdateFileType.M730Firmware:
                                // An archive with no DFU file throws here; the inner catch
                                // reports it and the finally still clears the flags.
                                var extracted = await GetUpdateFileFromArchiveAsync(filePath).ConfigureAwait(false);
                                // An extracted archive without a DFU path is an error. The
                                // ArgumentNullException goes to the general catch, which shows it
                                // and marks the stage as Error.
                                if (string.IsNullOrWhiteSpace(extracted.UpdateOrDfuFile))
                                {
                                    errorMsg = Resources.GIDS_FailedToExtract;
                                    throw new ArgumentNullException(nameof(ExtractedFiles.UpdateOrDfuFile), errorMsg);
                                }

                                (extracted, var newBleVersion, var fileVersions) = await ValidateFromToVersionAsync(extracted).ConfigureAwait(false);
                                // Stores the validated files and the file-name version on the
                                // base, for use by later stages and the UI.
                                Extracted = extracted;
                                FileNameVersion = fileVersions.Item2;

                                // The in-progress flags are raised only after validation has
                                // passed. Every exit path lowers them again in the finally below.
                                LDStateFlags.IsAnyMeterUpgrading = true;
                                IsUpdateInProgress = true;
                                IsUpdatePanelVisible = true;
                                UpdateStage = UpdateProgressStage.TransferUpdate;
                                // The handler feeds model progress into this view model, and the
                                // finally detaches it on every exit.
                                Model.UpdateProgress += OnUpdateProgress;

                                // When BLE is enabled, both versions are combined through
                                // MungeDfuBleVersions, so that evaluation later compares values in
                                // the same form. When BLE is disabled, the plain firmware versions
                                // are used.
                                updated = new UpdateMeter(this, UpdateType.Firmware)
                                {
                                    OldVersion = IsBleDisabled ? Model.FirmwareVersion : MungeDfuBleVersions(Model.FirmwareVersion, MyModel.BleFwVersion),
                                    NewVersion = IsBleDisabled ? extracted.UpdateOrDfuVersion : MungeDfuBleVersions(extracted.UpdateOrDfuVersion, newBleVersion),
                                    UpdateStage = UpdateStage,
                                    UpdateKind = UpdateKind.Local
                                };
                                updated.MeterType = TaldeFen.GetMeterTypeFromModel(Model.ModelName);
                                // The container is dereferenced with no null check. A null
                                // container throws here, and the general catch reports it as an
                                // update error.
                                await Container!.AddUpdatingMeter(updated).ConfigureAwait(false);

                                UpdateProgressSpeed = 1d;
                                using (var resp = await UpdateMeterFirmwareAsync(extracted, uft, token).ConfigureAwait(false))
                                {
                                    // A failed response is only shown here. The stage is left as
                                    // the coordinator's progress set it, so ReportResults or an
                                    // Error transition happens elsewhere.
                                    if (resp != null && !resp.Success)
                                        await ShowUpdateError(resp.ErrorMsg);
                                }
                                break;
                            case UpdateFileType.M730Options:
                                LDStateFlags.IsAnyMeterUpgrading = true;
                                IsUpdateInProgress = true;
                                IsUpdatePanelVisible = true;
                                // Options transfers report no percentage, so the bar is
                                // indeterminate until the options call returns.
                                IsProgressIndeterminate = true;
                                UpdateStage = UpdateProgressStage.TransferUpdate;
                                Model.UpdateProgress += OnUpdateProgress;

                                updated = new UpdateMeter(this, UpdateType.Options)
                                {
                                    OldVersion = OptionFlags.ToString(),
                                    UpdateStage = UpdateStage,
                                    UpdateKind = UpdateKind.Local
                                };
                                await Container!.AddUpdatingMeter(updated).ConfigureAwait(false);

                                UpdateProgressSpeed = 9d;
                                using (var resp = await UpdateMeterOptionsAsync(filePath, uft, token).ConfigureAwait(false))
                                {
                                    if (resp != null && !resp.Success)
                                        await ShowUpdateError(resp.ErrorMsg);
                                }

                                IsProgressIndeterminate = false;
                                break;
                        }

                        // Forcing the bar to 100 lets OnUpdateBarChanged run its completion
                        // branch. The delay keeps the full bar on screen and ends early when the
                        // token is cancelled.
                        UpdateBar = 100;
                        await Task.Delay(3000, token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException ex)
                    {
                        // Cancellation is recorded only. No error is shown and the stage is not
                        // marked Error.
                        _ = ex.ToFullExceptionString();
                    }
                    catch (Exception ex)
                    {
                        _ = ex.ToFullExceptionString();
                        await ShowUpdateError(ex.Message ?? "");
                        // Any other failure is shown to the user and the stage is moved to Error,
                        // which the finally then reports to the container.
                        await MarkUpdateStageErrorAsync().ConfigureAwait(false);
                    }
                }
                finally
                {
                    // Runs on every exit from the update: it stops the pending timeout and
                    // detaches the progress handler.
                    await StopUpdateTimeout();
                    Model.UpdateProgress -= OnUpdateProgress;

                    // When the container is running a multi-meter firmware update that includes
                    // this view model, the panel flags are left to that flow.
                    if (!(Container?.IsMultiMeterFirmwareUpdateActiveFor(this) ?? false))
                    {
                        IsUpdateInProgress = false;
                        IsUpdatePanelVisible = false;
                    }

                    // The global upgrading flag is always cleared, even while a multi-meter run
                    // continues.
                    LDStateFlags.IsAnyMeterUpgrading = false;

                    // An Error stage makes the container re-check the updating meters.
                    if (UpdateStage == UpdateProgressStage.Error)
                        await Container!.CheckUpdatingMeters(this).ConfigureAwait(false);
                }
            }
            else
            {
                // When the meter could not be stopped or the user declined, the update UI is reset
                // and no file is touched.
                IsUpdateInProgress = false;
                IsUpdatePanelVisible = false;
                LDStateFlags.IsAnyMeterUpgrading = false;
            }
        }

        /// <summary>
        /// The multi-select variant receives files that have already been extracted. It stops the
        /// meter without asking and always runs a firmware transfer. Unlike the single path, it
        /// marks Error on a failed response, shows no dialog for exceptions, and always clears the
        /// panel flags.
        /// </summary>
        public override async Task MultiSelectUpdateMeterAsync(ExtractedFiles extracted, UpdateFileType uft, CancellationToken token)
        {
            var proceed = CheckValidUpdateRunState();
            if (!proceed)
            {
                // Uses the plain Stopped run state rather than the update-specific setter. Success
                // is checked by the same "Stop" text test.
                using (var resp = await SetRunStateAsync(RunState.Stopped).ConfigureAwait(false))
                {
                    if (resp?.Success ?? false)
                        proceed = resp.ToString().Contains("Stop");

                    if (!proceed)
                        await ShowUpdateError(string.Format(Resources.GIDS_UnableToSetMeterStateTo, RunState.Stopped) ?? "");
                }
            }

            if (proceed)
            {
                try
                {
                    try
                    {
                        // An empty DFU path is caught by the ArgumentNullException handler, which
                        // marks Error without showing a dialog.
                        if (string.IsNullOrWhiteSpace(extracted.UpdateOrDfuFile))
                        {
                            var errorMsg = Resources.GIDS_FailedToExtract;
                            throw new ArgumentNullException(nameof(ExtractedFiles.UpdateOrDfuFile), errorMsg);
                        }

                        (extracted, var newBleVersion, var fileVersions) = await ValidateFromToVersionAsync(extracted).ConfigureAwait(false);
                        Extracted = extracted;
                        FileNameVersion = fileVersions.Item2;

                        LDStateFlags.IsAnyMeterUpgrading = true;
                        IsUpdateInProgress = true;
                        IsUpdatePanelVisible = true;
                        UpdateStage = UpdateProgressStage.TransferUpdate;
                        Model.UpdateProgress += OnUpdateProgress;

                        var updated = new UpdateMeter(this, UpdateType.Firmware)
                        {
                            OldVersion = IsBleDisabled ? Model.FirmwareVersion : MungeDfuBleVersions(Model.FirmwareVersion, MyModel.BleFwVersion),
                            NewVersion = IsBleDisabled ? extracted.UpdateOrDfuVersion : MungeDfuBleVersions(extracted.UpdateOrDfuVersion, newBleVersion),
                            UpdateStage = UpdateStage,
                            UpdateKind = UpdateKind.Local
                        };
                        updated.MeterType = TaldeFen.GetMeterTypeFromModel(Model.ModelName);
                        await Container!.AddUpdatingMeter(updated).ConfigureAwait(false);

                        UpdateProgressSpeed = 1d;
                        using (var resp = await UpdateMeterFirmwareAsync(extracted, uft, token).ConfigureAwait(false))
                        {
                            if (resp != null && !resp.Success)
                            {
                                await ShowUpdateError(resp.ErrorMsg);
                                // A failed coordinator response is shown to the user and also
                                // moves the stage to Error, so the finally reports it to the
                                // container.
                                await MarkUpdateStageErrorAsync().ConfigureAwait(false);
                            }
                        }

                        // Forcing the bar to 100 triggers the completion branch in
                        // OnUpdateBarChanged. A cancelled delay throws OperationCanceledException,
                        // which the general catch treats as an error.
                        UpdateBar = 100;
                        await Task.Delay(3000, token).ConfigureAwait(false);
                    }
                    catch (ArgumentNullException ex)
                    {
                        _ = ex.ToFullExceptionString();
                        await MarkUpdateStageErrorAsync().ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _ = ex.ToFullExceptionString();
                        await MarkUpdateStageErrorAsync().ConfigureAwait(false);
                    }
                }
                finally
                {
                    await StopUpdateTimeout();
                    Model.UpdateProgress -= OnUpdateProgress;
                    // Unlike the single path, the panel flags are cleared here whatever the
                    // container is doing, because this method is itself the multi-select worker.
                    IsUpdateInProgress = false;
                    IsUpdatePanelVisible = false;
                    LDStateFlags.IsAnyMeterUpgrading = false;

                    if (UpdateStage == UpdateProgressStage.Error)
                        await Container!.CheckUpdatingMeters(this).ConfigureAwait(false);
                }
            }
            else
            {
                IsUpdateInProgress = false;
                IsUpdatePanelVisible = false;
                LDStateFlags.IsAnyMeterUpgrading = false;
            }
        }

        #region update firmware status handlers

        /// <summary>
        /// Responds to progress bar values. The first value strictly between 0 and 100, while the
        /// stage is still before PostDfuStart, moves the stage to PostDfuStart. After that, values
        /// from 1 to 99 match neither branch, and 0 matches none.
        /// </summary>
        protected override async Task OnUpdateBarChanged(int val)
        {
            if ( val > 0 && val < 100 && UpdateStage < UpdateProgressStage.PostDfuStart)
            {
                var dpvm = Container;

                if (dpvm != null)
                {
                    // The container is told about the new stage and the meter Id is excluded
                    // before the timeout is re-armed.
                    UpdateStage = UpdateProgressStage.PostDfuStart;
                    await dpvm.SetUpdateStage(this, UpdateStage);
                    await dpvm.ExcludeMeter(Id);

                    // The old timeout is stopped first and a 1.5-second pause follows, so at most
                    // one timeout subscription is assigned.
                    await StopUpdateTimeout();
                    await Task.Delay(TimeSpan.FromMilliseconds(1500)).ConfigureAwait(false);

                    // If the bar timeout fires and the observer leaves a nonempty TimeoutResult,
                    // that text is shown as an update error.
                    UpdateTimeoutSub!.Disposable = StartUpdateBarTimeout()
                            .Do(new UpdateBarTimeoutObserver<int>(this, $"{nameof(OnUpdateBarChanged)}: Stage = {UpdateStage}"))
                            .Select(async _ =>
                            {
                                if (!string.IsNullOrEmpty(TimeoutResult))
                                    await ShowUpdateError(TimeoutResult).ConfigureAwait(false);
                            })
                            .Subscribe();
                }
            }
            else if (val >= 100 && UpdateStage <= UpdateProgressStage.AwaitingConnect)
            {
                UpdateMessage = Resources.GIDS_waitingForConnection;
                await Task.Delay(TimeSpan.FromSeconds(5));

                var dpvm = Container;

                if (dpvm != null)
                    await dpvm.IncludeMeter(Id);
            }
        }

        /// <summary>
        /// Re-arms the stage timeout on each stage change. The transfer, apply, reboot and BLE DFU
        /// stages arm it only for firmware updates. PostDfuStart is left alone because the bar
        /// handler owns its timeout. Any stage not listed turns off the unbundle progress.
        /// </summary>
        public override async Task OnUpdateStageChanged()
        {
            switch(UpdateStage)
            {
                case UpdateProgressStage.WaitingMeterSend:
                case UpdateProgressStage.FirmwareOnly:
                case UpdateProgressStage.TransferUpdate:
                case UpdateProgressStage.UpdateApplyStart:
                case UpdateProgressStage.Reboot:
                case UpdateProgressStage.BleDfuStarted:
                case UpdateProgressStage.BleDfuEnd:
                    if (UpdateType != UpdateType.Firmware)
                        break;

                    // The existing timeout is stopped and a 1.5-second pause follows before the
                    // new one is created, so the old and new timers do not overlap.
                    await StopUpdateTimeout();
                    await Task.Delay(TimeSpan.FromMilliseconds(1500)).ConfigureAwait(false);
                    UpdateTimeoutSub!.Disposable = StartStageTimeout()
                            .Do(new StageTimeoutObserver<int>(this, $"{nameof(OnUpdateStageChanged)}: Stage = {UpdateStage}"))
                            .Select(async _ =>
                            {
                                if (!string.IsNullOrEmpty(TimeoutResult))
                                    await ShowUpdateError(TimeoutResult).ConfigureAwait(false);
                            })
                            .Subscribe();
                    break;
                case UpdateProgressStage.PostDfuStart:
                    break;
                case UpdateProgressStage.Error:
                case UpdateProgressStage.AwaitingConnect:
                    // Error and AwaitingConnect use the stage timeout, observed by the bar-timeout
                    // observer. Its message is shown the same way.
                    await StopUpdateTimeout();
                    await Task.Delay(TimeSpan.FromMilliseconds(1500)).ConfigureAwait(false);
                    UpdateTimeoutSub!.Disposable = StartStageTimeout()
                            .Do(new UpdateBarTimeoutObserver<int>(this, $"{nameof(OnUpdateStageChanged)}: Stage = {UpdateStage}"))
                            .Select(async _ =>
                            {
                                if (!string.IsNullOrEmpty(TimeoutResult))
                                    await ShowUpdateError(TimeoutResult).ConfigureAwait(false);
                            })
                            .Subscribe();
                    break;
                default:
                    ShowUnbundleProgress = false;
                    break;
            }
        }
        #endregion

        /// <summary>
        /// Get the latest available local file full path by file type.
        /// </summary>
        /// <returns></returns>
        public override string GetLatestFirmwareUpdateFilePath()
        {
            // Firmware files are looked up by the ".fw730" pattern through GetPathProgData.
            return GetPathProgData.Firmware("*.fw730");
        }

        /// <summary>
        /// Get the latest available local file full path by file type.
        /// </summary>
        /// <returns></returns>
        public override string GetLatestOptionsUpdateFilePath()
        {
            // Options files are looked up only on the current user's desktop, matching the
            // ".op730" pattern.
            var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            var filter = "*.op730";

            return GetUpdateFilePath(desktopPath, filter);
        }

        /// <summary>
        /// Validates successful or failed meter update results, including downloading post-update meter info, 
        /// and comparing against expected results for update validation.
        /// </summary>
        /// <param name="updated"></param>
        /// <returns></returns>
        public override async Task<(bool, string)> EvaluateUpdateSuccess(UpdateMeter updated)
        {
            // The result starts as valid with an empty message and is returned unchanged when the
            // record belongs to another view model. Each call handles the record's current stage
            // and may advance it. Repeated calls therefore move it from PostDfuStart through
            // AwaitingConnect to ReportResults.
            var result = (isValid: true, resultMsg: string.Empty);

            // Used as the line separator in the result text, not as the message itself.
            var resultMsg = Environment.NewLine;

            var device = Model.Connection;
            if (updated.UpdateViewModel == this)
            {
                try
                {
                    // An offline connection, or a USB or BLE link, is treated as pending, because
                    // the meter has not yet come back on a usable connection.
                    var isPendingConnection = device is OfflineConnection
                                              || device?.ConnectionType == ConnectionType.USB
                                              || device?.ConnectionType == ConnectionType.BLE;

                    switch (updated.UpdateStage)
                    {
                        case UpdateProgressStage.PostDfuStart:
                            // Moves to AwaitingConnect once the meter is pending or has already
                            // been seen offline. Otherwise the stage stays PostDfuStart until a
                            // later call.
                            if (isPendingConnection || HasGoneOffline)
                            {
                                updated.UpdateStage = UpdateStage = UpdateProgressStage.AwaitingConnect;
                                HasGoneOffline = true;
                            }
                            break;
                        case UpdateProgressStage.Error:
                            // Reports the failure, jumps straight to ReportResults and, after a
                            // one-second pause, has the container re-check the updating meters.
                            result.isValid = false;
                            result.resultMsg = Resources.GIDS_FirmwareUpdateFailedSimple;
                            updated.UpdateStage = UpdateStage = UpdateProgressStage.ReportResults;
                            IsProgressIndeterminate = false;
                            IsProgressBarVisible = false;
                            await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
                            await Container!.CheckUpdatingMeters(this).ConfigureAwait(false);
                            break;
                        case UpdateProgressStage.AwaitingConnect:
                            // While the connection is still pending, only the waiting message is
                            // set and the stage is left as it is for the next call.
                            if (isPendingConnection)
                            {
                                UpdateMessage = Resources.GIDS_waitingForConnection;
                                break;
                            }

                            // Firmware updates driven by the coordinator skip the direct version
                            // check here. Their result is judged at ReportResults from the saved
                            // coordinator result.
                            if (updated.UpdateType == UpdateType.Firmware
                                && (_activeM730CoordinatorRequest != null || _lastM730CoordinatorResult != null))
                            {
                                UpdateMessage = Resources.GIDS_waitingForConnection;
                                break;
                            }

                            HasGoneOffline = true;

                            // A serial number in the about info, with "Error" as the fallback,
                            // shows the meter answers again. Without one, nothing advances and a
                            // later call retries.
                            var about = await GetAboutInfo().ConfigureAwait(false);
                            await Task.Delay(TimeSpan.FromMilliseconds(500)).ConfigureAwait(false);
                            if ((about?["Serial Number"]?.ToString() ?? "Error") != "Error")
                            {
                                switch (updated.UpdateType)
                                {
                                    case UpdateType.Firmware:
                                        // Rebuilds the meter's current version in the same
                                        // combined form used for NewVersion, then checks the two
                                        // with an exact string equality.
                                        string oldVersion = Model.FirmwareVersion;
                                        string realDfuBle = IsBleDisabled ? string.Empty : MyModel.BleFwVersion;
                                        string mungedValue = IsBleDisabled ? oldVersion : MungeDfuBleVersions(oldVersion, realDfuBle);

                                        string newVersion = updated.NewVersion;
                                        result.isValid = newVersion == mungedValue;

                                        result.resultMsg = newVersion == mungedValue ? $"{Resources.GIDS_firmwareUpdateSuccessful}{resultMsg}\t" +
                                            $"{Resources.GIDS_MODEL}: {Model.MeterType.GetFullModelString()}{resultMsg}\t" +
                                            $"{Resources.GIDS_SERIAL_NUMBER}: {SerialNumber}{resultMsg}\t" +
                                            $"{Resources.GIDS_firmware}: {string.Format(Resources.GIDS_fromVersionToVersion, updated.OldVersion, mungedValue)}" :
                                            $"{Resources.GIDS_firmwareFailedToUpdate}{resultMsg}{resultMsg}\t" +
                                            $"{Resources.GIDS_Expected}: {newVersion},\t{Resources.GIDS_actual}: {mungedValue}";

                                        // Adds the battery-runtime note only on success, and only
                                        // when the M730IS check finds the update crossed the
                                        // improved version.
                                        if (result.isValid && await ShowImprovedBatteryRuntime730IS(updated))
                                        {
                                            result.resultMsg += resultMsg + resultMsg + Resources.GIDS_FirmwareImprovesBatteryRuntime730IS;
                                        }
                                        break;
                                    case UpdateType.Options:
                                        // Clears the default-option bits before building the text,
                                        // so only non-default options are listed. For example,
                                        // flags 0b1011 with mask 0b0001 give 0b1010.
                                        var mask = GetDefaultOptionMask();
                                        var textFlags = OptionFlags;
                                        textFlags &= ~mask;
                                        var optionsText = OptionsToText(textFlags);
                                        result.resultMsg = Resources.GIDS_optionsUpdateCompleted + resultMsg + optionsText;
                                        break;
                                }

                                // Run flags are cleared and the meter is returned to Stopped
                                // before the stage moves to ReportResults.
                                Model.MeterRunFlags = 0;
                                await SetRunStateAsync(RunState.Stopped); // set the state back to Stop
                                updated.UpdateStage = UpdateStage = UpdateProgressStage.ReportResults;
                            }

                            about = null;
                            break;
                        case UpdateProgressStage.ReportResults:
                            // Read before anything else, because it decides below whether the
                            // panel is hidden.
                            var isMultiSelectActive = Container?.IsMultiMeterFirmwareUpdateActiveFor(this) ?? false;

                            UpdateBar = 100;
                            IsProgressIndeterminate = false;
                            IsProgressBarVisible = false;

                            // result from the firmware upgrade coordinator, or inferred fw only failure
                            result.isValid = _lastM730CoordinatorResult?.Success ?? result.isValid;
                            // The message is replaced by the coordinator message. That message is
                            // empty when there is no successful coordinator result or when this
                            // was an options update.
                            result.resultMsg = await BuildM730CoordinatorCompletionMessage(updated, _lastM730CoordinatorRequest, _lastM730CoordinatorResult).ConfigureAwait(false);

                            // Clearing both saved fields lets the next update start fresh and
                            // stops the AwaitingConnect branch from deferring.
                            _lastM730CoordinatorRequest = null;
                            _lastM730CoordinatorResult = null;

                            // Show result
                            if (!isMultiSelectActive)
                                _commonUtilities.DispatcherHelper.CheckBeginInvokeOnUi(() =>
                                {
                                    IsUpdateInProgress = false;
                                    IsUpdatePanelVisible = false;
                                }).SafeFireAndForget();

                            await StopUpdateTimeout();
                            break;
                        default:
                            // Set stage to whatever it was on exit
                            if (updated.UpdateStage < UpdateStage)
                                updated.UpdateStage = UpdateStage;
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Failures are recorded and dropped, and the result built so far is returned.
                    _ = ex.ToFullExceptionString();
                }
            }

            return result;
        }

        public override async Task GetUpdateDependencies()
        {
            // Each command is sent in order. Only a successful response whose JSON is an object
            // replaces Model.StatusJson, so a failed or non-object reply keeps the previous
            // status.
            var commands = new[]{
                "R110!NVjb"
            };

            foreach (var command in commands)
            {
                using var resp = await MyModel.SendSpartanCommand(command, false).ConfigureAwait(false);

                if (resp is { Success: true })
                {
                    if (resp.Json is JObject json)
                    {
                        Model.StatusJson = json;
                    }
                }
            }
        }

        protected override bool UseLegacyBleFile()
        {
            var hardwareVersion = MyModel?.HardwareVersion;

            // Uses the legacy BLE file when the hardware version is missing or empty, or contains
            // any of the letters A to D. For example, "C2" gives true and "E1" gives false.
            return string.IsNullOrEmpty( hardwareVersion) || hardwareVersion.IndexOfAny(new[] { 'D', 'C', 'B', 'A' }) > -1;
        }

        private async Task<bool> ShowImprovedBatteryRuntime730IS(UpdateMeter updated)
        {
            var result = false;

            // Only M730IS records qualify. The DFU parts of the old and new combined versions are
            // compared with the improved-battery version.
            if (MeterType.M730IS == updated.MeterType)
            {
                var oldDfu = UnMungeDfuBleVersions(updated.OldVersion).Dfu;
                var newDfu = UnMungeDfuBleVersions(updated.NewVersion).Dfu;
                var oldDfuValid = !await VersionGreaterOrEqualTo(oldDfu, SpartanConstants.M730ISImprovedBatteryVersion);
                var newDfuValid = await VersionGreaterOrEqualTo(newDfu, SpartanConstants.M730ISImprovedBatteryVersion);
                // True only when the old DFU version is not at or above the threshold and the new
                // one is, that is, when this update crosses it.
                result = oldDfuValid && newDfuValid;
            }

            return result;
        }

        /// <summary>
        /// Set icon and color based on alert state
        /// legend
        ///   16 Alert
        ///   15 Alert with Breadcrumb
        ///   14 Normal
        ///   17 USB
        /// </summary>
        /// <returns></returns>
        protected override Task SetAlertStateColor()
        {
            // AlertState 2, 1 and 0 map to red, yellow and standard colors. Any other value leaves
            // the color empty, so nothing is updated.
            string color = string.Empty;
            ImageId icon = ImageId.None;

            try
            {
                switch (AlertState)
                {
                    case 2:
                        color = "RedColorBrush";
                        icon = ImageId.Spartan_Red;
                        break;
                    case 1:
                        color = "YellowColorBrush";
                        icon = ImageId.Spartan_Yellow;
                        break;
                    case 0:
                        color = "StandardLightBlueBrush";
                        icon = ImageId.Spartan;
                        break;
                }

                // A USB connection overrides the icon with gray, but this only takes effect when
                // one of the three alert states set a color.
                if (Model?.Connection?.ConnectionType == ConnectionType.USB)
                    icon = ImageId.Spartan_Gray;

                if (!string.IsNullOrEmpty(color))
                {
                    _ = _commonUtilities?.DispatcherHelper.CheckBeginInvokeOnUi(() =>
                    {
                        // The brush is looked up by resource key on the UI thread. When Resources
                        // is null, the current InfoPanelColor is kept.
                        InfoPanelColor = ResourceMgr.Resources?[color].ToString() ?? InfoPanelColor;
                        MeterIcon = icon;
                    });
                }
            }
            catch (Exception ex)
            {
                _ = ex.ToFullExceptionString();
            }

            return Task.CompletedTask;
        }

        public override async Task<bool> ShowMultiSelectCheckForEventAsync(MultiSelectEvent eventType)
        {
            var isAuthenticated = IsAuthenticated;
            var permissionMask = isAuthenticated ? (int?)UserInfo?["Perm"] ?? 0 : 0;

            var isUsb = ConnectionType.USB == Model.Connection.ConnectionType;
            // Enabling needs a USB connection and firmware at or above 1.110, as judged by
            // VersionGreaterOrEqualTo.
            var isDisableBleSupported = await VersionGreaterOrEqualTo(Model.FirmwareVersion, "1.110").ConfigureAwait(false);

            bool result;
            switch (eventType)
            {
                case MultiSelectEvent.Enable:
                    result = isDisableBleSupported && isUsb;
                    // The tooltip follows the connection alone, so a USB meter with older firmware
                    // gets the credential message, not the DFU-from-BLE one.
                    MultiSelectWarningTooltip = isUsb ? Resources.GIDS_suppliedCredNotOnMeter : Resources.GIDS_UnableToEnterDFUFromBLE;
                    break;
                default:
                    // Every other event type falls back to the base checks.
                    result = await base.ShowMultiSelectCheckForEventAsync(eventType).ConfigureAwait(false);
                    break;
            }

            return result;
        }

        /// <summary>
        /// Closes the meter tab, marks DFU mode on the panel and gets an update manager for this
        /// meter type. Then it runs the coordinator with an adapter around the model. Exceptions,
        /// cancellation included, become a failed response rather than escaping to the caller.
        /// </summary>
        protected override async Task<JsonResponse> UpdateMeterFirmwareAsync(ExtractedFiles extracted, UpdateFileType uft, CancellationToken token)
        {
            JsonResponse result = null!;

            try
            {
                IUpdateManager updateManager = null!;
                bool proceed = true;

                if (DevPanelVM != null)
                {
                    DevPanelVM?.SendCloseMeterTab(this, true);
                    DevPanelVM!.DfuModeUpdateInProgress = true;
                    // Without a panel view model, the adapter receives a null update manager.
                    updateManager = await DevPanelVM.UpdaterFactory.GetUpdateManagerAsync(Model.MeterType).ConfigureAwait(false);
                }

                UpdateMessage = Resources.GIDS_PrepMeterForUpdate ?? "";

                if (proceed)
                {
                    using var adapter = new SpartanMeterFirmwareUpgradeDeviceAdapter(
                        MyModel,
                        uft,
                        updateManager,
                        nameof(M730MeterViewModel));
                    var coordinator = new SpartanFirmwareUpgradeCoordinator();

                    var request = CreateM730FirmwareUpgradeRequest(extracted);
                    // Saves the request as both active and last, and clears any previous result,
                    // before the run starts. Progress callbacks and later evaluation read these
                    // fields.
                    _activeM730CoordinatorRequest = request;
                    _lastM730CoordinatorRequest = request;
                    _lastM730CoordinatorResult = null;

                    try
                    {
                        LogM730CoordinatorRequest(request);
                        // Progress<T> posts callbacks to the synchronization context current when
                        // it is created, and each one goes to OnM730CoordinatorProgress.
                        var progress = new Progress<SpartanFirmwareUpgradeProgress>(OnM730CoordinatorProgress);
                        var result1 = await coordinator.RunAsync(request, adapter, progress, token).ConfigureAwait(false);
                        _lastM730CoordinatorResult = result1;
                        LogM730CoordinatorResult(result1);

                        result = ToJsonResponse(result1);
                        // Success moves straight to ReportResults and asks the container to
                        // re-check the meters. A failure leaves the stage for the caller.
                        if (result1.Success)
                        {
                            UpdateStage = UpdateProgressStage.ReportResults;
                            await Container!.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);
                            await Container.CheckUpdatingMeters(this).ConfigureAwait(false);
                        }
                    }
                    finally
                    {
                        // The active request is cleared on every exit, while the last request
                        // stays for the completion message.
                        _activeM730CoordinatorRequest = null!;
                    }
                }
            }
            catch (Exception ex)
            {
                var exMsg = ex.ToFullExceptionString();
                // Creates a response if the exception came before one was assigned, then marks it
                // failed and appends the full exception text.
                result ??= new();
                result.Success = false;
                result.ErrorMsg = result.ErrorMsg.AppendMessage(exMsg);
            }
            finally
            {
                if (DevPanelVM != null)
                {
                    // Always lowers the DFU-mode flag, whether the run succeeded, failed or threw.
                    DevPanelVM.DfuModeUpdateInProgress = false;
                }
            }

            return result;
        }

        private SpartanFirmwareUpgradeRequest CreateM730FirmwareUpgradeRequest(ExtractedFiles extracted)
        {
            // Builds the extra files sent with the DFU image. In each payload the source and
            // destination are the same path.
            var sidePayloads = new List<SpartanFirmwarePayload>();

            // BLE files are added only when the extracted BLE set is valid, and each one only when
            // its path is present. Both are required.
            if (extracted.BleValid)
            {
                if (!string.IsNullOrEmpty(extracted.PatchOrBleFile))
                    sidePayloads.Add(new SpartanFirmwarePayload
                    {
                        Kind = SpartanFirmwarePayloadKind.BleApp,
                        SourceFile = extracted.PatchOrBleFile,
                        DestinationFile = extracted.PatchOrBleFile,
                        Required = true
                    });

                if (!string.IsNullOrEmpty(extracted.Bmd360BleFile))
                    sidePayloads.Add(new SpartanFirmwarePayload
                    {
                        Kind = SpartanFirmwarePayloadKind.Bmd360Ble,
                        SourceFile = extracted.Bmd360BleFile,
                        DestinationFile = extracted.Bmd360BleFile,
                        Required = true
                    });
            }

            // A valid flash set adds the external-flash image as required. It also adds the
            // install-date file as optional, when that file was created on disk.
            if (extracted.FlashValid)
            {
                sidePayloads.Add(new SpartanFirmwarePayload
                {
                    Kind = SpartanFirmwarePayloadKind.ExtFlash,
                    SourceFile = extracted.FactoryOrFlashFile,
                    DestinationFile = extracted.FactoryOrFlashFile,
                    Required = true
                });

                var installDateFile = CreateFirmwareInstalledDateFile();
                if (File.Exists(installDateFile))
                {
                    sidePayloads.Add(new SpartanFirmwarePayload
                    {
                        Kind = SpartanFirmwarePayloadKind.FirmwareInstallDate,
                        SourceFile = installDateFile,
                        DestinationFile = installDateFile,
                        Required = false
                    });
                }
            }

            // A BLE downgrade expects the meter's current BLE version to remain. Otherwise the
            // legacy setting picks the base or BLE version over the BMD360 version. For example,
            // with no downgrade and legacy BLE, it is BaseOrBleVersion.
            var expectedBle = IsBleDowngrade
                ? MyModel.BleFwVersion
                : UseLegacyBle
                    ? extracted.BaseOrBleVersion
                    : extracted.Bmd360BleVersion;
            // The combined expected version uses the same munging as the UpdateMeter record, so
            // the completion message can compare like with like.
            var firmwareMunge = IsBleDisabled ? extracted.UpdateOrDfuVersion : MungeDfuBleVersions(extracted.UpdateOrDfuVersion, expectedBle);

            return new SpartanFirmwareUpgradeRequest
            {
                MeterKey = Model.ModelKey,
                SerialNumber = SerialNumber,
                MeterType = Model.MeterType,
                DfuFile = extracted.UpdateOrDfuFile,
                ExpectedFirmwareVersion = extracted.UpdateOrDfuVersion,
                ExpectedBleVersion = expectedBle,
                ExpectedCombinedVersion = firmwareMunge,
                IsBleDisabled = IsBleDisabled,
                ExpectPostDfuProcessing = false,
                ExpectBlePostDfuProcessing = false,
                CompleteAfterDfuTransfer = false,
                CompleteAfterPostDfuProcessing = false,
                ExistingModelOwnsDfuStageProgress = true,
                ExistingModelOwnsPostDfuStageProgress = true,
                SidePayloads = sidePayloads
            };
        }

        /// <summary>
        /// Turns coordinator progress into stage and bar updates. The stage only ever moves
        /// forward, and percentages are applied only for DFU transfer and final-version
        /// verification.
        /// </summary>
        private void OnM730CoordinatorProgress(SpartanFirmwareUpgradeProgress progress)
        {
            // Post-DFU milestones are dropped unless the active request expects them. With no
            // active request the comparison is not true either, so they are dropped then too.
            if (SpartanFirmwareUpgradeMilestone.PostDfuProcessing == progress.Milestone && _activeM730CoordinatorRequest?.ExpectPostDfuProcessing != true)
                return;

            // A late transfer report, arriving after the stage has passed TransferUpdate, updates
            // only the bar and does not pull the stage back.
            if (SpartanFirmwareUpgradeMilestone.TransferDfu == progress.Milestone
                && UpdateProgressStage.TransferUpdate == progress.UiStage
                && UpdateStage > UpdateProgressStage.TransferUpdate)
            {
                if (progress.Percent != null)
                    UpdateBar = progress.Percent.Value;
                return;
            }

            // Takes the reported stage only when it is at or after the current one, and tells the
            // container without waiting for it.
            if (UpdateStage != progress.UiStage
                && progress.UiStage >= UpdateStage)
            {
                UpdateStage = progress.UiStage;
                Container?.SetUpdateStage(this, UpdateStage).SafeFireAndForget();
            }

            if (progress.Percent != null && SpartanFirmwareUpgradeMilestone.TransferDfu == progress.Milestone)
            {
                UpdateBar = progress.Percent.Value;
            }
            else if (progress.Percent != null && SpartanFirmwareUpgradeMilestone.VerifyFinalVersion == progress.Milestone)
            {
                UpdateBar = progress.Percent.Value;
            }
        }

        private void LogM730CoordinatorRequest(SpartanFirmwareUpgradeRequest request)
        {
            foreach (var payload in request.SidePayloads)
            {
            }
        }

        private void LogM730CoordinatorResult(SpartanFirmwareUpgradeResult result)
        {
            foreach (var warning in result.Warnings)
            {
            }

            _ = result.FinalVersions;
        }

        /// <summary>
        /// Copies only the success flag. The coordinator's message is carried over as ErrorMsg only
        /// when the run failed.
        /// </summary>
        private static JsonResponse ToJsonResponse(SpartanFirmwareUpgradeResult result)
        {
            var response = new JsonResponse
            {
                Success = result.Success
            };

            if (!result.Success)
                response.ErrorMsg = result.Message;

            return response;
        }

        private async Task<string> BuildM730CoordinatorCompletionMessage(UpdateMeter updated,
                                                                          SpartanFirmwareUpgradeRequest? request,
                                                                          SpartanFirmwareUpgradeResult? result)
        {
            // Returns an empty message unless the coordinator reported success for a firmware
            // update.
            if (result?.Success != true || updated.UpdateType != UpdateType.Firmware)
                return string.Empty;

            var resultMsg = Environment.NewLine;
            // Prefers the coordinator's final versions and falls back to the model's current ones.
            // When BLE is disabled, the BLE part is left out.
            var actualFw = result.FinalVersions?.FirmwareVersion ?? Model.FirmwareVersion;
            var actualBleOrBmd = IsBleDisabled
                ? string.Empty
                : result.FinalVersions?.BleFirmwareVersion ?? MyModel.BleFwVersion;
            var actualDfu = IsBleDisabled ? actualFw : MungeDfuBleVersions(actualFw, actualBleOrBmd);
            var expectedDfu = request?.ExpectedCombinedVersion ?? updated.NewVersion;
            // The comparison ignores case, so an expected "1.10A" matches an actual "1.10a".
            // Without a request, the record's NewVersion is the expected value.
            var success = string.Equals(expectedDfu, actualDfu, StringComparison.OrdinalIgnoreCase);

            var message = success
                ? $"{Resources.GIDS_firmwareUpdateSuccessful}{resultMsg}\t" +
                  $"{Resources.GIDS_MODEL}: {Model.MeterType.GetFullModelString()}{resultMsg}\t" +
                  $"{Resources.GIDS_SERIAL_NUMBER}: {SerialNumber}{resultMsg}\t" +
                  $"{Resources.GIDS_firmware}: {string.Format(Resources.GIDS_fromVersionToVersion, updated.OldVersion, actualDfu)}"
                : $"{Resources.GIDS_firmwareFailedToUpdate}{resultMsg}{resultMsg}\t" +
                  $"{Resources.GIDS_Expected}: {expectedDfu},\t{Resources.GIDS_actual}: {actualDfu}";

            // Adds the battery note only on success, using the same M730IS crossing check as the
            // direct evaluation path.
            if (success && await ShowImprovedBatteryRuntime730IS(updated).ConfigureAwait(false))
            {
                message += resultMsg + resultMsg + Resources.GIDS_FirmwareImprovesBatteryRuntime730IS;
            }

            return message;
        }
    }
}
