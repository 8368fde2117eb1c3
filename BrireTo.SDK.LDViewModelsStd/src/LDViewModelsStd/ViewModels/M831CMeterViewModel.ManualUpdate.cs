/*
 * Drives a manual firmware update of one meter, from checking the input file to the final cleanup
 * of the view model's update state. The steps share state: UpdateStage, the visibility and
 * progress flags, Model and its connection, and Container, which tracks the meters being updated
 * and is told of every stage change. The method registers an update tracker with Container,
 * optionally reboots the meter and cycles it offline and back, and extracts the firmware from the
 * archive. It then waits for the meter to return, retries a login when one is needed, and uploads.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Reactive.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Services;
using BrireTo.SDK.LDConnectionStd.Utilities;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.MimeMex;
using BrireTo.SDK.SyleTo;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using LDConstants = BrireTo.SDK.LorvaDex.Core.SlmConstants;

namespace BrireTo.SDK.LDViewModelsStd.ViewModels
{
    public partial class M831CMeterViewModel : M831AMeterViewModel, IUseUpdateMeterDialog, ISupportMultiSelect, ISupportSD2Flash, ISupportBrowser, IHasFiles, IVersionSupport
    {
        #region Methods

        /// <summary>
        /// Runs the manual firmware update: optional pre-reboot, wait for the meter to return,
        /// optional login retry, then upload. Every failure, cancellation included, reaches the
        /// caller, and the finally block always clears the progress flags and credentials.
        /// </summary>
        public async Task PerformManualUpdateAsync(string filePath, UpdateFileType uft, CancellationToken token)
        {
            string errorMsg = MimeMex.Properties.Resources.GIDS_CannotBeNullOrEmpty;

            // The check runs before the try block, so the finally block never runs for it; that is
            // why the three flags are reset here by hand. A missing file or a null Container also
            // raises ArgumentNullException, with the filePath parameter name.
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath) || Container == null)
            {
                IsUpdateInProgress = false;
                IsUpdatePanelVisible = false;
                LDStateFlags.IsAnyMeterUpgrading = false;

                throw new ArgumentNullException(nameof(filePath), errorMsg);
            }

            try
            {
                ResetProgress();

                _timerStartTime = LDConstants.Epoch;
                
                IsUpdateInProgress = true;
                IsUpdatePanelVisible = true;
                UpdateStage = UpdateProgressStage.StartingUpload;
                UpdateView = UpdateProgressView.Upload;

                // The handler stays attached for the whole update and is detached first thing in
                // the finally block, so it cannot outlive this call.
                Model.UpdateProgress += OnUpdateProgress;

                WeakReferenceMessenger.Default.Send(new MessagePayload("CloseMeterTabQuietly", this));

                // Cancelling the token during this or any later delay throws, which skips straight
                // to the finally block.
                await Task.Delay(1000, token).ConfigureAwait(false);

                // Reboot per SRS-3596 if required
                _rebootConnType = Model?.Connection?.ConnectionType ?? default;

                // Only an LD connection counts as having update focus; the flag is later passed to
                // CheckRebootComplete.
                bool hasUpdateFocus = (ConnectionType.LD == _rebootConnType);

                var updateType = FileTypes.GetUpdateType(uft);

                HasGoneOffline = false;
                IsRebootComplete = false;

                // The tracker starts with the current stage and the Firmware kind, and it is
                // registered with Container before any reboot so Container knows this meter is
                // updating while it goes offline.
                _updateMeter = await Utilities.UpdateMeter.FactoryCreateAsync(this, updateType).ConfigureAwait(false);
                _updateMeter.UpdateStage = UpdateStage;
                _updateMeter.UpdateKind = UpdateKind.Firmware;
                await Container.AddUpdatingMeter(_updateMeter).ConfigureAwait(false);
                
                if (await CheckIfPreBootIsRequired().ConfigureAwait(false))
                {
                    // The reboot is sent only while the stage is still StartingUpload.
                    if (UpdateProgressStage.StartingUpload == UpdateStage)
                    {
                        // The reboot response is disposed only after the wait below has finished.
                        using (var response = await MyModel.RebootForUpdateAsync().ConfigureAwait(false))
                        {
                            // The wait depends on firmware version: a meter reporting 4.5.0 or
                            // later waits 60 seconds, and an older one such as 4.4.2 waits 90.
                            int c = Model.FirmwareVersion.VersionGreaterOrEqualTo("4.5.0") ? 60: 90;

                            UpdateMessage = MimeMex.Properties.Resources.GIDS_waitingForReboot;
                            UpdateStage = UpdateProgressStage.WaitingForReboot;

                            await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);

                            await Task.Delay(TimeSpan.FromSeconds(c), token).ConfigureAwait(false);
                        }

                        // HasGoneOffline was cleared before the reboot; if it is still false, the
                        // meter is forced offline. The inner finally makes sure the meter is
                        // marked offline, checked and included again even if the 10-second wait is
                        // cancelled.
                        if (!HasGoneOffline)
                        {
                            // Force meter off line
                            var id = Model.Connection.Id;

                            await Container.ExcludeMeter(id).ConfigureAwait(false);

                            try
                            {
                                await Task.Delay(TimeSpan.FromSeconds(10), token).ConfigureAwait(false);
                            }
                            finally
                            {
                                await Container.SetToOffline(this, true).ConfigureAwait(false);
                            
                                await Container.CheckUpdatingMeters(this).ConfigureAwait(false);

                                await Container.IncludeMeter(id).ConfigureAwait(false);
                            }
                        }
                    }
                }
                else
                {
                    // With no pre-boot there is nothing to wait for, so the reboot counts as
                    // already complete.
                    IsRebootComplete = true;
                }

                var archive = await GetUpdateFileFromArchiveAsync(filePath);
                // Only the third value of the returned tuple is used, as the archive's display
                // text.
                var (_, _, fileDisplayInfo) = await GetFromToVersionString(archive.SelectedFilePath);

                archive.DisplayMessage = fileDisplayInfo;

                Extracted = archive;    // We may need this value for logging

                // A missing firmware file raises a warning and ends the update; finally still
                // runs cleanup.
                if (string.IsNullOrEmpty(archive.UpdateOrDfuFile))
                {
                    await ShowWarningMessageAsync(MimeMex.Properties.Resources.GIDS_WARNING,
                        MimeMex.Properties.Resources.GIDS_UnableToDetectValidFirmwareFile, LDMessageBoxButton.OK).ConfigureAwait(false);
                    return;
                }

                // This method returns when the meter is back on line
                if (await CheckRebootComplete(hasUpdateFocus, 360).ConfigureAwait(false))
                {
                    // loginSuccess starts as true, so a meter that needs no login goes straight to
                    // the upload.
                    bool loginSuccess = true;

                    if (UpdateRequiresLogin)
                    {
                        loginSuccess = false;

                        // The cookie is saved before logging in so a change made by the meter can
                        // be detected afterwards.
                        var sessionCookie = Model.Connection.SessionCookie;

                        JObject input = new()
                        {
                            { "User", UpdateUserEmail },
                            { "Pass", UpdateUserPass }
                        };

                        bool success;
                        // The counter starts at 1 and the loop stops once ++i reaches 30, so there
                        // are at most 29 attempts, each failure followed by a one-second delay.
                        int i = 1;

                        do
                        {
                            using (var response = await Model.SendLoginCredentials(input).ConfigureAwait(false))
                            {
                                // A null response counts as a failed attempt.
                                success = response?.Success ?? false;

                                if (!success)
                                {
                                    await Task.Delay(1000, token).ConfigureAwait(false);
                                }
                            }

                        } while (!success && ++i < 30);

                        if (success)
                        {
                            // There is an issue with the Meter 930 where it resets the cookie during
                            // update so we need to check for this condition and reset cookie
                            if (!Model.Connection.SessionCookie.Equals(sessionCookie))
                            {
                                // The new cookie is stored without being awaited, so the upload
                                // does not wait for it.
                                BribeLio.CookieJar.SetSessionCookie(Model?.Connection?.BaseUrl, Model?.Connection?.SessionCookie).SafeFireAndForget();
                            }

                            loginSuccess = true;
                        }

                    }

                    if (loginSuccess)
                    {
                        // The view switches to the progress display, and Container is told of the
                        // FirmwareUpload stage before the upload starts.
                        UpdateView = UpdateProgressView.Progress;
                        UpdateStage = UpdateProgressStage.FirmwareUpload;
                        UpdateProgressSpeed = .8f;

                        await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);

                        await UpdateMeterFirmwareAsync(archive.UpdateOrDfuFile, token).ConfigureAwait(false);
                    }
                    else
                    {
                        // A failed login only shows a warning; the method then returns normally
                        // through the finally block.
                        await ShowWarningMessageAsync($"{MimeMex.Properties.Resources.GIDS_WARNING} : {Model?.ModelKey}",
                            MimeMex.Properties.Resources.GIDS_UnableToLoginForUpdate,
                            LDMessageBoxButton.OK).ConfigureAwait(false);
                    }

                }
                else
                {
                    // Shown when the meter does not come back online; the method also returns
                    // normally.
                    await ShowWarningMessageAsync($"{MimeMex.Properties.Resources.GIDS_WARNING} : {Model?.ModelKey}",
                        MimeMex.Properties.Resources.GIDS_UnableToConnectAfterReboot,
                        LDMessageBoxButton.OK).ConfigureAwait(false);

                }

            } 
            catch (ArgumentNullException)
            {
                // Rethrown so argument errors reach the caller, as all other exceptions do below.
                throw;
            }
            catch (Exception)
            {
                // Rethrown, so the caller sees the failure once the finally block has cleaned up.
                throw;
            }
            finally
            {
                // These have to be set no matter what
                Model.UpdateProgress -= OnUpdateProgress;

                // Container re-checks its updating meters on every exit path: success, warning,
                // early return or exception.
                await Container.CheckUpdatingMeters(this).ConfigureAwait(false);

                // Unless the stage is already MeterUpdateFailed, the code waits on
                // ObserveRebootComplete with the same token, then sets the stage to
                // MeterUpdateFailed, reports it to Container and checks the updating meters again.
                if (UpdateStage != UpdateProgressStage.MeterUpdateFailed)
                {
                    // Observable timeout is 60 seconds
                    _ = await ObserveRebootComplete(false, 60, token);

                    UpdateStage = UpdateProgressStage.MeterUpdateFailed;
                    await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);

                    await Container.CheckUpdatingMeters(this).ConfigureAwait(false);
                }

                // IsAnyMeterUpgrading is a shared flag, not part of this view model, so clearing
                // it here affects every meter.
                IsUpdateInProgress = false;
                IsUpdatePanelVisible = false;
                LDStateFlags.IsAnyMeterUpgrading = false;
                UpdateUserEmail = string.Empty;
                UpdateUserPass = string.Empty;
                UpdateRequiresLogin = false;
            }
        }

        #endregion
        
    }
}
