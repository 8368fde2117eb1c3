/*
 * Runs the view-model side of a meter update and tracks its progress through reboot.
 * UpdateFirmwareAsync checks the file, sets the update flags, subscribes OnUpdateProgress to
 * Model.UpdateProgress, creates an UpdateMeter and registers it with Container, and for a Recovery
 * type hands the file to KeyGenOptionUpdateAsync. Its finally block unsubscribes, resets the
 * flags, sets the stage to Completed and reports to Container. UpdateMeterStatusAsync moves the
 * stage forward using whether the connection is offline: going offline sets HasGoneOffline, and
 * only a later reconnect marks the reboot complete. The two methods share HasGoneOffline,
 * IsRebootComplete, UpdateStage and _updateMeter.
 */
using System;
using System.IO;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Models;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.Utilities;
using ReactiveUI;
using LDConstants = BrireTo.SDK.LorvaDex.Core.SlmConstants;

namespace BrireTo.SDK.LDViewModelsStd.ViewModels {
    public partial class M831CMeterViewModel : M831AMeterViewModel,
            I831CMeterViewModel,
            I831AMeterViewModel,
            ISlmMeterViewModel,
            IMeterViewModel,
            ITabViewModel,
            IAsyncInitialization,
            ITabInfoPanel,
            IHasFiles,
            ILegacyCompliant,
            IDisposable,
            ISupportMultiSelect,
            ISupportBrowser,
            IShowMessage,
            IActivatableViewModel,
            IUseUpdateMeterDialog,
            IUpdateProgress,
            IVersionSupport,
            ICommonMeterCommand,
            IAgencySupport,
            ISupportSD2Flash,
            IKeyGenOptionUpdate,
            ISupportInfoPanel,
            IMultiSelectFirmwareUpdate {

        /// <summary>
        /// The bool in the result stays true on every path; the message is filled only when a
        /// non-firmware update finishes in the HwReboot stage.
        /// </summary>
        private async Task<(bool, string)> UpdateMeterStatusAsync(UpdateMeter updated)
        {
            (bool, string) result = (true, string.Empty);
            string e = Environment.NewLine;
            ILDConnection connection = Model?.Connection;
            // Reports for other view models return (true, empty) and leave this instance's state
            // unchanged.
            if (!ReferenceEquals(updated.UpdateViewModel, this))
                return result;

            try
            {
                // A null connection counts as online here.
                bool isOffline = connection is OfflineConnection;
                switch (updated.UpdateStage)
                {
                    case UpdateProgressStage.Initialization:
                        break;

                    case UpdateProgressStage.Completed:
                        IsUpdateInProgress = false;
                        IsUpdatePanelVisible = false;
                        LDStateFlags.IsAnyMeterUpgrading = false;
                        UpdateUserEmail = string.Empty;
                        UpdateUserPass = string.Empty;
                        UpdateRequiresLogin = false;
                        break;

                    case UpdateProgressStage.Update:
                        // Offline during Update keeps the Update stage but records HasGoneOffline,
                        // which the reconnect branch below needs.
                        if (isOffline)
                        {
                            UpdateStage = UpdateProgressStage.Update;
                            updated.UpdateStage = UpdateStage;
                            HasGoneOffline = true;
                        }
                        else if (HasGoneOffline && connection?.ConnectionType == _rebootConnType)
                        {
                            // This branch needs a prior offline report and a connection whose type
                            // equals _rebootConnType; _isTimerStarted is true only if a start time
                            // later than Epoch was recorded on an earlier reconnect.
                            _isTimerStarted = _timerStartTime > LDConstants.Epoch;
                            DoStatusUpdate = false;
                            IsUpdateInProgress = true;
                            IsUpdatePanelVisible = true;
                            // Firmware updates mark the reboot complete at once and skip the
                            // timer.
                            if (updated.UpdateType == UpdateType.Firmware)
                            {
                                IsRebootComplete = true;
                                break;
                            }
                            // Only the first reconnect records the start time; later reconnect
                            // reports keep it.
                            if (LDConstants.Epoch == _timerStartTime)
                            {
                                _timerStartTime = DateTime.Now;
                            }
                            // Other types wait 1 s when a recovery image is set, otherwise 15 s;
                            // the subscription is added to _disposables, so disposing them drops a
                            // pending timer.
                            Observable.Timer(TimeSpan.FromMilliseconds(MyModel.IsRecoveryImageSet ? 1000 : 15000))
                                .Subscribe(_ => IsRebootComplete = true)
                                .DisposeWith(_disposables);
                        }
                        break;

                    case UpdateProgressStage.HwBooting:
                        // While booting, going offline moves the stage on to HwReboot and records
                        // HasGoneOffline.
                        if (isOffline)
                        {
                            UpdateMessage = Resources.GIDS_waitingForConnection;
                            UpdateStage = UpdateProgressStage.HwReboot;
                            updated.UpdateStage = UpdateStage;
                            HasGoneOffline = true;
                        }
                        break;

                    // Offline only updates the waiting message; online without a prior offline
                    // report does nothing, so completion needs an offline-then-online sequence.
                    case UpdateProgressStage.HwReboot:
                        if (isOffline)
                        {
                            UpdateMessage = Resources.GIDS_waitingForConnection;
                            break;
                        }
                        if (!HasGoneOffline)
                            break;
                        if (updated.UpdateType != UpdateType.Firmware)
                        {
                            // The message starts with the model name and key, then appends the
                            // extracted display message and the update status flags after a full
                            // status refresh.
                            result.Item2 = $"Update for {Model.ModelName}: {Model.ModelKey} is complete.{e}{e}";
                            result.Item2 = StringExtensions.AppendMessage(result.Item2, Extracted.DisplayMessage + e + e);
                            await Model.RefreshStatus(StatusInfo.Full).ConfigureAwait(false);
                            string flags = await Model.CheckUpdateStatusFlagsAsync().ConfigureAwait(false);
                            result.Item2 = StringExtensions.AppendMessage(result.Item2, flags);

                            // The same mask is sent on every clearing attempt.
                            uint errorFlags = 1006632960u;
                            bool cleared;
                            int attempt = 1;
                            // attempt starts at 1 and is incremented before the check, so
                            // ClearErrorFlagsAsync is called at most 29 times; a null response
                            // counts as a failure, and each failure, including the last, waits 1
                            // s.
                            do
                            {
                                using (JsonResponse response = await Model.ClearErrorFlagsAsync(errorFlags))
                                {
                                    cleared = response?.Success ?? false;
                                    if (!cleared)
                                    {
                                        await Task.Delay(1000);
                                    }
                                }
                            } while (!cleared && ++attempt < 30);

                            // With debug display on, status is refreshed again so it shows the
                            // state after clearing.
                            if (ShowDebug)
                            {
                                await Model.RefreshStatus(StatusInfo.Full).ConfigureAwait(false);
                            }
                        }
                        // Firmware updates skip the status work above but still finish here.
                        IsRebootComplete = true;
                        UpdateView = UpdateProgressView.Small;
                        UpdateStage = UpdateProgressStage.Completed;
                        updated.UpdateStage = UpdateStage;
                        break;

                    default:
                        // Keeps the report from falling behind the view model's stage, relying on
                        // the enum order: a report earlier than UpdateStage is raised to it.
                        if (updated.UpdateStage < UpdateStage)
                        {
                            updated.UpdateStage = UpdateStage;
                        }
                        break;
                }
            }
            catch (Exception q)
            {
                // An exception ends processing, and whatever message was built so far is returned.
                _ = q.ToFullExceptionString(int.MaxValue);
            }
            return result;
        }

        private async Task UpdateFirmwareAsync(string filePath, UpdateFileType uft, CancellationToken token)
        {
            string errorMsg = Resources.GIDS_CannotBeNullOrEmpty;
            // The flags are cleared before throwing because the throw comes before the try, so the
            // finally block does not run on this path.
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                IsUpdateInProgress = false;
                IsUpdatePanelVisible = false;
                LDStateFlags.IsAnyMeterUpgrading = false;
                throw new ArgumentNullException(nameof(filePath), errorMsg);
            }

            try
            {
                try
                {
                    IsUpdateInProgress = true;
                    IsUpdatePanelVisible = true;
                    UpdateStage = UpdateProgressStage.Initialization;
                    // The finally block removes this handler whatever the outcome.
                    Model.UpdateProgress += OnUpdateProgress;
                    // Sends the message with this view model as payload, then waits 1 s; this
                    // delay honours the token, and its cancellation is caught by the general
                    // handler below.
                    WeakReferenceMessenger.Default.Send(new MessagePayload("CloseMeterTabQuietly", this));
                    await Task.Delay(1000, token).ConfigureAwait(false);

                    UpdateType updateType = FileTypes.GetUpdateType(uft);
                    // Clearing these before the update means UpdateMeterStatusAsync waits for a
                    // new offline transition.
                    HasGoneOffline = false;
                    IsRebootComplete = false;
                    // The new UpdateMeter gets the current Initialization stage before it is
                    // registered with Container.
                    _updateMeter = await Utilities.UpdateMeter.FactoryCreateAsync(this, updateType).ConfigureAwait(false);
                    _updateMeter.UpdateStage = UpdateStage;
                    _updateMeter.UpdateKind = UpdateKind.Firmware;
                    await Container.AddUpdatingMeter(_updateMeter).ConfigureAwait(false);

                    // For Recovery, the stage becomes Upload with the large view, Container is
                    // told, then the file is passed on as M831COptions.
                    if (updateType == UpdateType.Recovery)
                    {
                        UpdateStage = UpdateProgressStage.Upload;
                        UpdateView = UpdateProgressView.Large;
                        UpdateProgressSpeed = 9d;
                        await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);
                        await KeyGenOptionUpdateAsync(filePath, UpdateFileType.M831COptions, token).ConfigureAwait(false);
                    }
                }
                catch (ArgumentNullException)
                {
                    // Rethrown so the general handler below does not absorb it; the finally block
                    // still runs.
                    throw;
                }
                catch (Exception ex)
                {
                    _ = ex.ToFullExceptionString(int.MaxValue);
                }
            }
            finally
            {
                // Cleanup runs on success, failure and cancellation, leaving the stage at
                // Completed.
                Model.UpdateProgress -= OnUpdateProgress;
                IsUpdateInProgress = false;
                IsUpdatePanelVisible = false;
                LDStateFlags.IsAnyMeterUpgrading = false;
                UpdateUserEmail = string.Empty;
                UpdateUserPass = string.Empty;
                UpdateRequiresLogin = false;
                UpdateStage = UpdateProgressStage.Completed;
                // Without a Container, the state is reset but no stage report or updating-meter
                // check is made.
                if (Container != null)
                {
                    await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);
                    // This delay does not use the update's token, so a cancelled update still
                    // reaches CheckUpdatingMeters.
                    await Task.Delay(500).ConfigureAwait(false);
                    await Container.CheckUpdatingMeters(this).ConfigureAwait(false);
                }
            }
        }
    }
}
