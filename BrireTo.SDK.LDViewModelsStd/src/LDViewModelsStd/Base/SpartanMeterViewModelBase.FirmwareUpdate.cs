/*
 * Runs a meter firmware update from the view model and decides which extracted files should be
 * sent. UpdateMeterFirmware unpacks the archive and reads its version text. It then opens a
 * non-modal progress dialog and listens to the model's progress event while the DFU upload runs.
 * After the upload it moves the stage to Reboot and reports that to the container.
 * OnUpdateStageChanged shows or hides the unbundle progress and arms or stops a per-stage timeout
 * stored in UpdateTimeoutSub. ValidateFromToVersionAsync chooses the legacy or newer BLE file,
 * flags downgrades and sets BleValid and FlashValid.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.LDDialogServiceStd.Interface;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.Utilities;
using BrireTo.SDK.LDViewModelsStd.ViewModels;
using BrireTo.SDK.LDViewModelsStd.ViewModels.Dialogs;
using ReactiveUI;

namespace BrireTo.SDK.LDViewModelsStd.Base
{
    public abstract partial class SpartanMeterViewModelBase<T> : MeterViewModelBase, ISpartanMeterViewModel
    {
        /// <summary>
        /// The switch reads the UpdateStage property, not the stage argument. Each branch that arms
        /// a timeout first awaits StopUpdateTimeout, so the previous timer is stopped before the
        /// new subscription is stored.
        /// </summary>
        private async Task OnUpdateStageChanged(UpdateProgressStage stage)
        {
            switch (UpdateStage)
            {
                case UpdateProgressStage.UpgradingMeter:
                    ShowUnbundleProgress = false;
                    await StopUpdateTimeout();
                    // When the stage timeout emits, the upgrading-meter timeout message is shown
                    // on a thread-pool task. The Do step passes each notification to a
                    // StageTimeoutObserver labelled with this method and the current stage.
                    // Subscribe is given no error or completion handler.
                    UpdateTimeoutSub.Disposable = StartStageTimeout()
                        .Do(new StageTimeoutObserver<int>(this, nameof(OnUpdateStageChanged) + $": Stage = {UpdateStage}"))
                        .Select(_ => Task.Run(() =>
                        {
                            ShowUpgradingMeterTimeoutMessage();
                            return Task.CompletedTask;
                        }))
                        .Subscribe();
                    break;
                // Only the download and upload stages turn the unbundle progress display on.
                case UpdateProgressStage.DownloadingApplication:
                case UpdateProgressStage.UploadingApplication:
                    ShowUnbundleProgress = true;
                    break;
                // End states and UnbundleComplete hide the progress and stop any running timeout
                // without arming a new one.
                case UpdateProgressStage.Canceled:
                case UpdateProgressStage.CanceledByChild:
                case UpdateProgressStage.Completed:
                case UpdateProgressStage.Failed:
                case UpdateProgressStage.UnbundleComplete:
                    ShowUnbundleProgress = false;
                    await StopUpdateTimeout();
                    break;
                // Reboot arms a fresh timeout that shows the rebooting message instead of the
                // upgrading one.
                case UpdateProgressStage.Reboot:
                    ShowUnbundleProgress = false;
                    await StopUpdateTimeout();
                    UpdateTimeoutSub.Disposable = StartStageTimeout()
                    .Do(new StageTimeoutObserver<int>(this, nameof(OnUpdateStageChanged) + $": Stage = {UpdateStage}"))
                    .Select(_ => Task.Run(() =>
                    {
                        ShowRebootingTimeoutMessage();
                        return Task.CompletedTask;
                    }))
                    .Subscribe();
                    break;
                // DownloadComplete leaves both the progress flag and the timeout as they are.
                case UpdateProgressStage.DownloadComplete:
                    break;
                default:
                    ShowUnbundleProgress = false;
                    break;
            }
        }

        public async Task UpdateMeterFirmware(string filePath, UpdateFileType uft, CancellationToken token)
        {
            try
            {
                // Visible progress is reset before extraction, so the dialog opened later starts
                // from zero.
                UpdateMessage = $"{ Resources.GIDS_updatingFirmware}...";
                UpdateBar = 0;
                UpdateProgressSpeed = 2;

                // Extract archive.
                var extracted = await GetUpdateFileFromArchiveAsync(filePath).ConfigureAwait(false);

                // Get versions from the file.
                var versions = await GetFromToVersionString(extracted.SelectedFilePath).ConfigureAwait(false);
                extracted.DisplayMessage = versions.Item3;
                Extracted = extracted;
                FileNameVersion = versions.Item2;

                // A missing DFU file aborts before the dialog opens and before the progress
                // handler is attached. The finally block still runs and resets all flags.
                if (string.IsNullOrWhiteSpace(extracted.UpdateOrDfuFile))
                {
                    IsUpdatePanelVisible = false;
                    var msg = Resources.GIDS_FailedToExtract;
                    throw new ArgumentNullException(nameof(extracted.UpdateOrDfuFile), msg);
                }

                DialogService.InvokeCustom(new UpdateProgressDialogViewModel(this) { IsModal = false });
                IsUpdateInProgress = true;
                IsUpdatePanelVisible = true;
                // The container reports Dfu as the update kind from here until the finally block
                // sets it back to None.
                Container.UpdateKind = UpdateKind.Dfu;
                UpdateStage = UpdateProgressStage.UpgradingMeter;
                Model.UpdateProgress += OnUpdateProgress;
                await UpdateDfuModeAsync(extracted.UpdateOrDfuFile, uft, token).ConfigureAwait(false);
                // This point is reached only if the DFU upload returned without throwing. The
                // Reboot stage is then passed to the container.
                UpdateStage = UpdateProgressStage.Reboot;
                await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);
            }
            catch (ArgumentNullException ex)
            {
                // Both catch blocks build the full exception text and rethrow with a bare throw,
                // so callers get the original exception and stack trace.
                ex.ToFullExceptionString();
                throw;
            }
            catch (Exception ex)
            {
                var msg = ex.ToFullExceptionString();
                throw;
            }
            finally
            {
                // Runs on success and on failure. It detaches the progress handler, clears the
                // in-progress and panel flags and the global upgrading flag, sets UpdateKind to
                // None and stops any running timeout.
                Model.UpdateProgress -= OnUpdateProgress;
                IsUpdateInProgress = false;
                IsUpdatePanelVisible = false;
                LDStateFlags.IsAnyMeterUpgrading = false;
                Container.UpdateKind = UpdateKind.None;
                await StopUpdateTimeout();
            }
        }

        /// <summary>
        /// Returns the same ExtractedFiles instance after setting its flags, together with the BLE
        /// version that was chosen and the from/to version triple read from the selected file.
        /// </summary>
        public async Task<(ExtractedFiles extracted, string fileNameVersion, (string fromString, string uf2Version, string toString))>
            ValidateFromToVersionAsync(ExtractedFiles extracted)
        {
            try
            {
                // The legacy BLE file is used when UseLegacyBleFile says so, or when no Bmd360 BLE
                // file was extracted.
                UseLegacyBle = UseLegacyBleFile();
                UseLegacyBle = UseLegacyBle || string.IsNullOrEmpty(extracted.Bmd360BleFile);
                var fileNameVersion = UseLegacyBle ? extracted.BaseOrBleVersion : extracted.Bmd360BleVersion;
                var bleFile = UseLegacyBle ? extracted.PatchOrBleFile : extracted.Bmd360BleFile;
                // IsBleDowngrade is true when the file's version is not greater than or equal to
                // the meter's BLE version. In that case the meter's own version replaces
                // fileNameVersion in both the comparison and the returned tuple.
                IsBleDowngrade = !await VersionGreaterOrEqualTo(fileNameVersion, MyModel.BleFwVersion);
                fileNameVersion = IsBleDowngrade ? MyModel.BleFwVersion : fileNameVersion;
                // When BLE is disabled on a meter type that is not 730, the result is forced to
                // Different, so BleValid comes out false.
                var ver = IsBleDisabled && !(Model.MeterType.Is730())
                                    ? VerCompare.Different
                                    : await VersionGreaterLessOrEqualTo(fileNameVersion, MyModel.BleFwVersion).ConfigureAwait(false);
                // BleValid needs both a Same result and a non-empty BLE file path.
                extracted.BleValid = VerCompare.Same == ver && !string.IsNullOrEmpty(bleFile);
                // A "Debugging" option can override that result. Always makes BLE valid whenever a
                // BLE file exists, and Never clears it. Default, any other value, or no stored
                // option keeps the computed result.
                if (_commonUtilities.Options.TryGet("Debugging", nameof(ForceBleFwUpload), out ForceBleFwUpload forceBle))
                {
                    switch (forceBle)
                    {
                        case ForceBleFwUpload.Default:
                            break;
                        case ForceBleFwUpload.Always:
                            extracted.BleValid = !string.IsNullOrEmpty(bleFile);
                            break;
                        case ForceBleFwUpload.Never:
                            extracted.BleValid = false;
                            break;
                        default:
                            break;
                    }
                }
                // The flash part counts as valid whenever a factory or flash file was extracted,
                // whatever its version.
                extracted.FlashValid = !string.IsNullOrEmpty(extracted.FactoryOrFlashFile);
               
                // Get versions from the file.
                var versions = await GetFromToVersionString(extracted.SelectedFilePath).ConfigureAwait(false);
                extracted.DisplayMessage = versions.Item3;
                return (extracted, fileNameVersion, versions);
            }
            catch (Exception ex)
            {
                var msg = ex.ToFullExceptionString();
                throw;
            }
        }
    }
}
