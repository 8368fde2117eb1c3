/*
 * Runs one update of an 831C meter from a chosen file: firmware, a key-gen options file or an
 * IntEt firmware image. It first validates the file and may ask the user to confirm, then marks
 * the update as running, listens to model progress, closes the meter tab through the messenger,
 * and registers an UpdateMeter with the Container. The firmware path may reboot the meter into
 * pre-boot and ride out its time offline. It then extracts the archive, waits for the meter to
 * come back, retries login if needed, and uploads. A finally block always unhooks progress, forces
 * the stage to Completed and clears the flags and the stored credentials.
 */
using CommunityToolkit.Mvvm.Messaging;
using Humanizer;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd;
using BrireTo.SDK.LDConnectionStd.Utilities;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.ObviRa;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.Utilities;
using Newtonsoft.Json.Linq;
using NodaTime;
using ReactiveUI;
using System;
using System.ComponentModel;
using System.IO;
using System.Reactive;
using System.Reactive.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace BrireTo.SDK.LDViewModelsStd.ViewModels
{
    public partial class M831CMeterViewModel : M831AMeterViewModel, I831CMeterViewModel
    {
        #region 831C Meter Firmware Update Methods

        /// <summary>
        /// Runs one update of the given file type. Throws ArgumentNullException when the path is
        /// empty, the file is missing or Container is null; every other failure reaches the caller
        /// too, and the update state is reset on all paths.
        /// </summary>
        public async Task UpdateMeterFirmwareAsync(string filePath, UpdateFileType uft, CancellationToken token)
        {
            // The same resource message is used for all three rejected inputs: an empty path, a
            // missing file and a null Container.
            var errorMsg = Resources.GIDS_CannotBeNullOrEmpty;
            // The flags are cleared before throwing because the finally block further down has not
            // been entered yet and would not reset them.
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath) || null == Container)
            {
                IsUpdateInProgress = false;
                IsUpdatePanelVisible = false;
                LDStateFlags.IsAnyMeterUpgrading = false;
                throw new ArgumentNullException(nameof(filePath), errorMsg);
            }
            // If it needs confirming, and the user says no, then we are done.
            if (!CheckValidUpdateRunState())
                if (!Container.ShowConfirmUpdateStopsMeter(Resources.GIDS_stopStoreRebootYesNo))
                {
                    // A refused confirmation ends the call quietly with the flags reset, without
                    // subscribing to progress or touching the Container.
                    IsUpdateInProgress = false;
                    IsUpdatePanelVisible = false;
                    LDStateFlags.IsAnyMeterUpgrading = false;
                    return;
                }
            // Every exception, including cancellation of the token, leaves this block after the
            // finally has run.
            try
            {
                // The inner try only rethrows, so every exception, cancellation included, reaches
                // the caller after the outer finally has done its cleanup.
                try
                {
                    IsUpdateInProgress = true;   // Freeze the Tab Drawer
                    IsUpdatePanelVisible = true; // Display the Update Panel
                    UpdateStage = UpdateProgressStage.StageNotStarted;

                    // This is a temporary interface to get some notification of progress.
                    Model.UpdateProgress += OnUpdateProgress;

                    // Close the tab, but let the model know it's being updated.
                    WeakReferenceMessenger.Default.Send(new MessagePayload("CloseMeterTabQuietly", this));

                    // The one-second pause gives the quiet tab close time to be handled before the
                    // update work starts; a cancelled token throws here.
                    await Task.Delay(1000, token).ConfigureAwait(false);
                    // The connection type is captured now because the reboot below can drop or
                    // replace the connection; a missing model or connection gives the enum
                    // default.
                    _rebootConnType = Model?.Connection?.ConnectionType ?? default;
                    // This flag is passed later to ObserveRebootComplete, so a USB meter waits for
                    // its reboot differently from a networked one.
                    bool usbRebootRequired = ConnectionType.USB == _rebootConnType;
                    var updateType = FileTypes.GetUpdateType(uft);
                    HasGoneOffline = false;
                    IsRebootComplete = false;
                    // The UpdateMeter is given the current stage and the LegacySlm kind before it
                    // is added to the Container, so the Container sees them from the start.
                    _updateMeter = await Utilities.UpdateMeter.FactoryCreateAsync(this, updateType).ConfigureAwait(false);
                    _updateMeter.UpdateStage = UpdateStage;
                    _updateMeter.UpdateKind = UpdateKind.LegacySlm;
                    await Container.AddUpdatingMeter(_updateMeter).ConfigureAwait(false);
                    switch (uft)
                    {
                        case UpdateFileType.M831CFirmware:
                            // When no pre-boot is required, the reboot phase is skipped and
                            // IsRebootComplete is set directly instead.
                            if (await CheckIfPreBootIsRequired().ConfigureAwait(false))
                            {
                                // The reboot is requested only while the stage is still the
                                // StageNotStarted value set at the start of this run.
                                if (UpdateProgressStage.StageNotStarted == UpdateStage)
                                {
                                    // After the reboot request, the wait depends on the firmware
                                    // version: a meter at 4.5.0 or later waits 60 s, and one at
                                    // 4.4.9 waits 90 s.
                                    var rebootResult = await MyModel.RebootForUpdateAsync().ConfigureAwait(false);
                                    using (rebootResult)
                                    {
                                        // Can be more aggressive accommodating delay time for newer models.
                                        int delaySecs = Model.FirmwareVersion.VersionGreaterOrEqualTo("4.5.0") ? 60 : 90;
                                        // The Container is told the stage is Reboot before the
                                        // long wait, so remaining-time estimates can use it.
                                        UpdateMessage = Resources.GIDS_waitingForReboot;
                                        UpdateStage = UpdateProgressStage.Reboot;   // Used to determine real quantity of update time residual.
                                        await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);
                                        await Task.Delay(TimeSpan.FromSeconds(delaySecs), token).ConfigureAwait(false);
                                    }
                                    // HasGoneOffline was cleared at the start of this run, so it
                                    // is true here only if it was set during the wait. If the
                                    // meter still looks online, it is excluded by its connection
                                    // ID, forced offline and included again.
                                    if (!HasGoneOffline)
                                    {
                                        // Use a temporary ID.
                                        int connId = Model.Connection.Id;
                                        await Container.ExcludeMeter(connId).ConfigureAwait(false);
                                        try
                                        {
                                            // This finally runs even if the ten-second wait is
                                            // cancelled, so the meter is never left excluded from
                                            // the Container.
                                            await Task.Delay(TimeSpan.FromSeconds(10), token).ConfigureAwait(false);
                                        }
                                        finally
                                        {
                                            await Container.SetToOffline(this, true).ConfigureAwait(false);
                                            await Container.CheckUpdatingMeters(this).ConfigureAwait(false);
                                            await Container.IncludeMeter(connId).ConfigureAwait(false);
                                        }
                                    }
                                }
                            }
                            else
                                IsRebootComplete = true;
                            // Extraction runs whether or not a reboot happened. The version text
                            // from the selected file is stored on the result, which is published
                            // through Extracted.
                            ExtractedFiles extracted = await GetUpdateFileFromArchiveAsync(filePath);
                            var (_, to, verString) = await GetFromToVersionString(extracted.SelectedFilePath);
                            extracted.DisplayMessage = verString;
                            Extracted = extracted;
                            // With no usable update or DFU file, a warning is shown and the switch
                            // is left; the outer finally still resets the state.
                            if (String.IsNullOrEmpty(extracted.UpdateOrDfuFile))
                            {
                                await ShowWarningMessageAsync(Resources.GIDS_WARNING, Resources.GIDS_UnableToDetectValidFirmwareFile).ConfigureAwait(false);
                                break;
                            }
                            // The meter must report a completed reboot within the 360 limit given
                            // here before anything is uploaded; otherwise a connection warning is
                            // shown.
                            var rebootSuccess = await ObserveRebootComplete(usbRebootRequired, 360, token);
                            if (rebootSuccess)
                            {
                                // If we need update login, the container should have already done this for us.
                                // of the first meter that needed login, so this is only a double check.
                                bool isSimpleUpdate = true;
                                // When login is needed, the upload goes ahead only if one of the
                                // login attempts below succeeds.
                                if (UpdateRequiresLogin)
                                {
                                    isSimpleUpdate = false;
                                    // Check and/or store Login Cookie to optimize lda login only once.
                                    LDCookie loginCookie = Model.Connection.SessionCookie;
                                    // The credentials come from UpdateUserEmail and
                                    // UpdateUserPass, which the finally block clears after every
                                    // run.
                                    JObject rdgCredentials = new JObject { { "User", UpdateUserEmail }, { "Pass", UpdateUserPass } };
                                    bool loginSuccess = false;
                                    // The loop makes at most 29 attempts, i = 1 to 29, with a
                                    // one-second pause after each failure, so it gives up after
                                    // about 29 seconds.
                                    for (int i = 1; i < 30; ++i)
                                    {
                                        JsonResponse? loginResponse = null;
                                        using (loginResponse = await Model.SendLoginCredentials(rdgCredentials).ConfigureAwait(false))
                                        {
                                            // A null response counts as a failed attempt.
                                            loginSuccess = null != loginResponse && loginResponse.Success;
                                            if (!loginSuccess)
                                                await Task.Delay(1000, token).ConfigureAwait(false);
                                        }
                                        if (loginSuccess)
                                            break;
                                    }
                                    // The session cookie captured before the loop is compared with
                                    // the current one, and only a changed cookie is saved to the
                                    // CookieJar, without waiting for it.
                                    if (loginSuccess)
                                    {
                                        // Maybe the cookie has got updated by the model, save it in the CookieJar
                                        if (!Model.Connection.SessionCookie.Equals(loginCookie))
                                            BribeLio.CookieJar.SetSessionCookie(Model.Connection.BaseUrl, Model.Connection.SessionCookie).SafeFireAndForget();
                                        isSimpleUpdate = true;
                                    }
                                }
                                if (isSimpleUpdate)
                                {
                                    UpdateView = UpdateProgressView.Progress;
                                    UpdateStage = UpdateProgressStage.Upload;
                                    UpdateProgressSpeed = 0.8F;
                                    await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);
                                    // This two-argument overload with the extracted file path is
                                    // the call that uploads the firmware; it is not this method.
                                    await UpdateMeterFirmwareAsync(extracted.UpdateOrDfuFile, token).ConfigureAwait(false);
                                }
                                else
                                {
                                    var warningResult = await ShowWarningMessageAsync(Resources.GIDS_WARNING, Resources.GIDS_UnableToLoginForUpdate).ConfigureAwait(false);
                                }
                            }
                            else
                            {
                                var warningResult = await ShowWarningMessageAsync(Resources.GIDS_WARNING, Resources.GIDS_UnableToConnectAfterReboot).ConfigureAwait(false);
                            }
                            break;

                        // The options path skips the reboot and login steps and goes straight to
                        // the Upload stage.
                        case UpdateFileType.M831COptions:
                            UpdateStage = UpdateProgressStage.Upload;
                            UpdateView = UpdateProgressView.Progress;
                            UpdateProgressSpeed = 9;
                            await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);
                            await KeyGenOptionUpdateAsync(filePath, UpdateFileType.M831COptions, token).ConfigureAwait(false);
                            break;

                        // The IntEt path passes the original file path to UpdateMeterIntEtAsync
                        // without extracting it.
                        case UpdateFileType.IntEtFirmware:
                            UpdateStage = UpdateProgressStage.Upload;
                            UpdateView = UpdateProgressView.Progress;
                            await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);
                            await UpdateMeterIntEtAsync(filePath, token).ConfigureAwait(false);
                            break;
                    }
                }
                catch (ArgumentNullException) { throw; }
                catch (Exception)
                {
                    throw;
                }
            }
            finally
            {
                // Unhooking here on every path keeps a later update from receiving progress events
                // for this run.
                Model.UpdateProgress -= OnUpdateProgress;
                await Container.CheckUpdatingMeters(this).ConfigureAwait(false);
                // If the run ended early, through cancellation, a failed reboot or an error, it
                // gets one more 60-limit reboot check before the stage is forced to Completed and
                // reported to the Container.
                if (UpdateProgressStage.Completed != UpdateStage)
                {
                    bool updateTimedOut = await ObserveRebootComplete(false, 60, token);
                    UpdateStage = UpdateProgressStage.Completed;
                    await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);
                    await Container.CheckUpdatingMeters(this).ConfigureAwait(false);
                }
                // These resets mirror the early-exit paths above, so any later update starts with
                // cleared flags and no stored credentials.
                IsUpdateInProgress = false;
                IsUpdatePanelVisible = false;
                LDStateFlags.IsAnyMeterUpgrading = false;
                UpdateUserEmail = String.Empty;
                UpdateUserPass = String.Empty;
                UpdateRequiresLogin = false;
            }
        }
        #endregion
    }
}
