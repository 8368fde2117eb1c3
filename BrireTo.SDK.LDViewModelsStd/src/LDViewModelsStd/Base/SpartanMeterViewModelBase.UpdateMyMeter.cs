/*
 * Updates one meter from a file. The file is checked first. The meter must be in a valid run
 * state, or it is asked to stop, and it must show no SD card error. Only then does the method
 * close the meter's tab, show the update panel and get an update manager for the meter type from
 * the container's factory. For settings-and-firmware updates it installs the file through the
 * model and reboots the meter. After each step it reports an update stage to the container. The
 * progress handler stays attached only while the attempt runs, and the finally block reports the
 * last stage and asks the container to recheck its updating meters.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using ReactiveUI;
using Splat;
using System.Reactive.Disposables;
using System.Runtime.ExceptionServices;

using Newtonsoft.Json.Linq;

using NodaTime;

using GalaSoft.MvvmLight.Messaging;

using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Exceptions;
using BrireTo.SDK.LorvaDex.Legacy;

using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.Utilities;
using BrireTo.SDK.LDDialogServiceStd;


using BaseRes = BrireTo.SDK.MimeMex.Properties.Resources;

namespace BrireTo.SDK.LDViewModelsStd.Base
{
    public abstract partial class SpartanMeterViewModelBase<T>
    {
        /// <summary>
        /// Runs one update of this meter from filePath. The update flags are cleared on every exit
        /// path, so a failed or skipped update never leaves the panel shown or IsAnyMeterUpgrading
        /// set. A failure of the install or reboot, cancellation included, reaches the caller.
        /// </summary>
        public async Task UpdateMyMeterAsync(string filePath, UpdateFileType uft, CancellationToken token)
        {
            // Used only as the message of the exception thrown for a bad path.
            string errorMsg = BaseRes.GIDS_CannotBeNullOrEmpty;

            // A path to a file that does not exist is rejected the same way as an empty one. The
            // flags are cleared by hand here because the try/finally below is never reached.
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                IsUpdateInProgress = false;
                IsUpdatePanelVisible = false;
                LDStateFlags.IsAnyMeterUpgrading = false;
                throw new ArgumentNullException(nameof(filePath), errorMsg);
            }

            bool isRunStateValid = CheckValidUpdateRunState();

            // The meter is asked to stop. The state then counts as valid only if the reply reports
            // success and its text contains "Stop".
            if (!isRunStateValid)
            {
                using (JsonResponse response = await SetRunStateAsync(RunState.Stopped).ConfigureAwait(false))
                {
                    if (((QueryResponse)response)?.Success == true) { isRunStateValid = response.ToString().Contains("Stop"); }
                }
            }

            // An SD card error blocks the update even when the meter is already stopped.
            if (isRunStateValid && HaveSdCardError()) { isRunStateValid = false; }

            if (isRunStateValid)
            {
                try
                {
                    UpdateMessage = BaseRes.GIDS_waitingForReboot;

                    IsProgressBarVisible = false;
                    IsUpdateInProgress = true;
                    IsUpdatePanelVisible = true;

                    // Detached again in the finally block, so repeated updates do not stack
                    // handlers on the model.
                    Model.UpdateProgress += OnUpdateProgress;

                    IUpdateManager iUpdateManager = null;

                    Messenger.Default.Send(new MessagePayload("CloseMeterTabQuietly", this));

                    // Gives the tab close a second to take effect. A cancelled token throws here;
                    // the finally block below cleans up and the cancellation reaches the caller.
                    await Task.Delay(1000, token).ConfigureAwait(false);

                    // With no container or no update manager, the try body does nothing more, but
                    // the finally block still runs and clears the update state.
                    if (Container != null)
                    {
                        iUpdateManager = await Container.UpdaterFactory
                                                        .GetUpdateManagerAsync(Model.MeterType)
                                                        .ConfigureAwait(false);
                    }

                    if (iUpdateManager != null)
                    {
                        UpdateStage = UpdateProgressStage.Stage1;

                        UpdateType updateType = FileTypes.GetUpdateType(uft);
                        // Cleared before a new attempt starts, so a value left over from an
                        // earlier update is not carried into this one.
                        HasGoneOffline = false;

                        UpdateMeter updateMeter = await UpdateMeter.FactoryCreateAsync(this, updateType).ConfigureAwait(false);

                        updateMeter.UpdateStage = UpdateStage;
                        updateMeter.UpdateKind = UpdateKind.Firmware;

                        // Only this update type installs and reboots. Any other type goes straight
                        // to the completion message with nothing installed.
                        if (updateType == UpdateType.SettingsAndFirmware)
                        {
                            // The current option flags are recorded as the old version before the
                            // meter is registered with the container as updating.
                            updateMeter.OldVersion = OptionFlags.ToString();
                            await Container.AddUpdatingMeter(updateMeter).ConfigureAwait(false);

                            UpdateProgressSpeed = 9;

                            await MyModel.UpdateMeterAsync(filePath, uft, iUpdateManager)
                                                         .ConfigureAwait(false);

                            // Stage4 marks a finished install and Stage5 a finished reboot. Each
                            // is passed to the container, which tracks this meter's progress.
                            UpdateStage = UpdateProgressStage.Stage4;
                            await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);

                            // NOTE: does not seem to work without setting connection type to USB
                            MyModel.Connection.ConnectionType = ConnectionType.USB;

                            await MyModel.RebootMeter("Restart for new options").ConfigureAwait(false);

                            UpdateStage = UpdateProgressStage.Stage5;
                            await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);
                        }

                        UpdateMessage = BaseRes.GIDS_updateComplete;

                        // The full bar and completion message stay on screen for three seconds.
                        // Cancelling during that wait throws into the handlers below.
                        UpdateBar = 100;

                        await Task.Delay(3000, token).ConfigureAwait(false);

                        UpdateMessage = string.Empty;
                    }
                }
                catch (ArgumentNullException aex)
                {
                    // Logged and rethrown, so argument errors reach the caller unchanged.
                    string ess = aex.ToFullExceptionString();
                    Debug.WriteLine(" { " + ess + " } ");
                    throw;
                }
                catch (Exception ex)
                {
                    string ess = ex.ToFullExceptionString();
                    Debug.WriteLine(" { " + ess + " } ");
                    // Rethrown, so the caller sees the failure once the finally block has cleaned up.
                    throw;
                }
                finally
                {
                    Model.UpdateProgress -= OnUpdateProgress;
                    IsUpdateInProgress = false;
                    IsUpdatePanelVisible = false;
                    LDStateFlags.IsAnyMeterUpgrading = false;

                    // Stage9 is set whether the update succeeded, failed or was cancelled. It
                    // reaches the container only when a container exists.
                    UpdateStage = UpdateProgressStage.Stage9;

                    if (Container != null)
                    {
                        await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);
                        // This wait takes no token, so a cancelled update still lets the container
                        // receive the final stage before it rechecks its updating meters.
                        await Task.Delay(500).ConfigureAwait(false);
                        await Container.CheckUpdatingMeters(this).ConfigureAwait(false);
                    }
                }
            }
            else
            {
                // A run state that is still invalid ends the call quietly: the flags are cleared
                // and no exception is raised.
                IsUpdateInProgress = false;
                IsUpdatePanelVisible = false;
                LDStateFlags.IsAnyMeterUpgrading = false;
            }
        }
    }
}
