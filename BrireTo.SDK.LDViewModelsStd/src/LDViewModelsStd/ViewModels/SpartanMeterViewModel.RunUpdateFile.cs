/*
 * Runs meter updates from a file. RunUpdateFileAsync checks the file and the meter's run state,
 * asking to stop the meter if needed, then either applies an options ROM or expands a zip archive,
 * validates its version and starts a firmware update. RunDfuFileAsync expands a zip and drives a
 * DFU-mode update behind a non-modal progress dialog. Both attach OnUpdateProgress to
 * Model.UpdateProgress during the work, detach it in finally, and clear the shared
 * LDStateFlags.IsAnyMeterUpgrading flag. Exceptions are passed to ToFullExceptionString and not
 * rethrown, so callers see a normally completed task.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LDConnectionStd.Utilities;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.LDDialogServiceStd.Interface;
using BrireTo.SDK.ObviRa.Utilities;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LDViewModelsStd.Base;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.Utilities;
using BrireTo.SDK.LDViewModelsStd.ViewModels.Dialogs;
using NodaTime;
using NodaTime.Extensions;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using ReactiveUI;
using System.Reactive;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LDViewModelsStd.ViewModels
{
    public partial class SpartanMeterViewModel : MeterViewModelBase, ISpartanMeterViewModel
    {
        #region Methods
        public async Task RunUpdateFileAsync(string filePath, UpdateFileType uft, CancellationToken token)
        {
            var json = new JsonResponse();
            var msg = string.Empty;

            // Proceeds only if the path is non-empty, the file exists, and either the run state is
            // already valid or the user confirms stopping and SetRunStateAsync returns a state
            // whose text contains "Stop". Because of short-circuiting, the confirmation appears
            // only when CheckValidUpdateRunState is false, and a null Container counts as a
            // refusal.
            if (!(
                !string.IsNullOrEmpty(filePath) &&
                File.Exists(filePath) &&
                (CheckValidUpdateRunState() ||
                 ((Container?.ShowConfirmUpdateStopsMeter(Resources.GIDS_stopStoreRebootYesNo) ?? false) &&
                  (await SetRunStateAsync(RunState.Stopped)).ToString().Contains("Stop")))
            ))
            {
                // No handler has been attached yet, so rejection only resets the UI state and the
                // shared flag.
                UpdateStage = UpdateProgressStage.Canceled;
                IsUpdateInProgress = false;
                IsUpdatePanelVisible = false;
                LDStateFlags.IsAnyMeterUpgrading = false;
                return;
            }

            try
            {
                IsUpdateInProgress = true;
                IsUpdatePanelVisible = true;
                // Detached again in finally, so it stays attached only while this call runs.
                Model.UpdateProgress += OnUpdateProgress;

                var um = default(UpdateMeter);

                // Each handled branch registers an UpdateMeter with the Container before starting
                // work; any other uft value falls to default and updates nothing.
                switch (uft)
                {
                    case UpdateFileType.InjectionROM:
                        um = new UpdateMeter(this, UpdateType.Options)
                        {
                            OldVersion = OptionFlags.ToString(),
                            UpdateStage = UpdateStage
                        };

                        // With a null Container the meter is not registered with it and the
                        // update proceeds.
                        await (Container?.AddUpdatingMeter(um) ?? Task.CompletedTask);
                        // UpdateProgressSpeed differs per path: 9 here, 1 for firmware and 2 in
                        // RunDfuFileAsync.
                        UpdateProgressSpeed = 9;
                        await UpdateMeterOptionsAsync(filePath, token);
                        break;
                    case UpdateFileType.ZipArchive:
                        var targetDir = Path.GetTempPath();
                        // Expands into the system temp directory; the tuple gives the update file
                        // path, a header file name, and the version and firmware strings used for
                        // validation and display.
                        var (newUpdateFilePath, headerFileName, newVersion, newFirmware) = ExpandZippedFile(filePath, targetDir);

                        msg = "Failed to extract a valid file name from zip archive.";

                        // An empty or whitespace path means no usable file was found; the throw
                        // skips the completion message and lands in the ArgumentNullException
                        // catch.
                        if (string.IsNullOrWhiteSpace(newUpdateFilePath))
                        {
                            IsUpdatePanelVisible = false;
                            throw new ArgumentNullException(nameof(filePath), msg);
                        }

                        bool warningOnly = false;
                        // The second value is forwarded to UpdateMeterFirmwareAsync as
                        // warningOnly.
                        var (result, bypassStampCheck) = await ValidateUpdateVersion(newVersion, newFirmware);
                        warningOnly = bypassStampCheck;
                        
                        if (result)
                        {
                            um = new UpdateMeter(this, UpdateType.Firmware)
                            {
                                OldVersion = MungeDfuBleVersions(Model.FirmwareVersion, MyModel.BleFwVersion),
                                NewVersion = MungeDfuBleVersions(newVersion, newFirmware),
                                UpdateStage = UpdateStage
                            };

                            await (Container?.AddUpdatingMeter(um) ?? Task.CompletedTask);
                            UpdateProgressSpeed = 1;
                            await UpdateMeterFirmwareAsync(newUpdateFilePath, headerFileName, warningOnly, token);
                        }
                        else
                        {
                            // No update starts, and DfuSwitchboard stops expecting a device in DFU
                            // mode.
                            IsUpdatePanelVisible = false;
                            DfuSwitchboard.CancelExpectationOfDfuModeDevice();
                        }

                        newUpdateFilePath = null;
                        headerFileName = null;
                        newVersion = null;
                        newFirmware = null;

                        break;
                    default:
                        break;
                }

                // Reached whenever the switch completes without an exception.
                UpdateMessage = Resources.GIDS_updateComplete;
                UpdateBar = 100;

                // The completion message stays for 3000 ms, then is cleared.
                await Task.Delay(3000);
                UpdateMessage = string.Empty;
            }
            catch (ArgumentNullException argException)
            {
                argException.ToFullExceptionString();
            }
            catch (Exception e)
            {
                e.ToFullExceptionString();
            }
            finally
            {
                // Runs after success and after every caught exception, so IsOnline always ends
                // false here.
                IsOnline = false;
                Model.UpdateProgress -= OnUpdateProgress;
                IsUpdateInProgress = false;
                IsUpdatePanelVisible = false;
                LDStateFlags.IsAnyMeterUpgrading = false;
            }
        }

        /// <summary>
        /// Expands the archive, opens a non-modal UpdateProgressDialogViewModel, runs
        /// UpdateDfuModeAsync, then sets the stage to DeviceBootload and reports it to the
        /// Container. It makes no file or run-state checks and leaves IsOnline unchanged.
        /// </summary>
        public async Task RunDfuFileAsync(string updateFilePath, CancellationToken token)
        {
            try
            {
                var json = new JsonResponse();

                UpdateMessage = Resources.GIDS_updatingFirmware + "...";
                // Progress is reset before extraction, so a failed extraction leaves the bar at 0.
                UpdateBar = 0;
                UpdateProgressSpeed = 2;

                var targetDir = Path.GetTempPath();
                var (updateDfuFilePath, headerFileName, dfuVersion, dfuFirmware) = ExpandZippedFile(updateFilePath, targetDir);

                var msg = string.Empty;

                // Same rule as in RunUpdateFileAsync: a blank extracted path ends the run through
                // the ArgumentNullException catch.
                if (string.IsNullOrWhiteSpace(updateDfuFilePath))
                {
                    IsUpdatePanelVisible = false;
                    msg = "Failed to extract a valid file name from zip archive.";
                    throw new ArgumentNullException("filePath", msg);
                }

                // dialogResult is not read later.
                var dialogResult = DialogService.InvokeCustom(new UpdateProgressDialogViewModel(this){ IsModal = false });

                IsUpdatePanelVisible = true;
                UpdateStage = UpdateProgressStage.Dfu;
                Model.UpdateProgress += OnUpdateProgress;

                await UpdateDfuModeAsync(updateDfuFilePath, token);

                // Set only when UpdateDfuModeAsync completes without throwing.
                UpdateStage = UpdateProgressStage.DeviceBootload;
                await Container?.SetUpdateStage(this, UpdateStage);
            }
            catch (ArgumentNullException argException)
            {
                argException.ToFullExceptionString();
            }
            catch (Exception e)
            {
                e.ToFullExceptionString();
            }
            finally
            {
                // Cleanup runs whether the DFU update finished or threw.
                Model.UpdateProgress -= OnUpdateProgress;
                IsUpdateInProgress = false;
                IsUpdatePanelVisible = false;
                LDStateFlags.IsAnyMeterUpgrading = false;
            }
        }
        #endregion
    }
}
