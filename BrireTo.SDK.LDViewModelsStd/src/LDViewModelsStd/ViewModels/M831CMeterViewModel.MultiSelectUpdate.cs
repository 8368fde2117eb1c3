/*
 * Runs a firmware update for one meter within a multi-meter selection. It clears any leftover
 * upload, sends the file through the model, then steps UpdateStage from setup to completion,
 * reboot wait and done, reporting each stage to Container. If the meter has not dropped offline
 * within ten seconds of the reboot notice, it is excluded from Container and marked offline for a
 * short wait before the reboot is observed. Any exception becomes a failed JsonResponse holding
 * the exception text, so callers get a response instead of an exception.
 */
using System;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.SyleTo;
using BrireTo.SDK.LDViewModelsStd.Base;
using BrireTo.SDK.LDViewModelsStd.Interface;

namespace BrireTo.SDK.LDViewModelsStd.ViewModels;

public partial class M831CMeterViewModel : M831AMeterViewModel, I831CMeterViewModel
{
    
    public new async Task<JsonResponse> MultiSelect_UpdateAsync(string fileName, CancellationToken token)
    {
        // Stays Unknown throughout; the same value goes to the model and to the unbundling
        // messages.
        var updateFileType = UpdateFileType.Unknown;
        var timeoutMinutes = 1;
        JsonResponse response;
        try
        {
            // First checks
            for (var x = 1; x < 30; x++)
            {
                using (var cleanupResponse = await CleanupUnfinishedUpload("fw", "abort").ConfigureAwait(false))
                {
                    // A null cleanup response counts as not cleaned up, so the loop retries.
                    var cleanedUp = cleanupResponse?.Success ?? false;
                    if (cleanedUp)
                    {
                        break;
                    }

                    await Task.Delay(1000, token).ConfigureAwait(false);
                }
            }

            // A null response takes the failure branch, where the Error check is also null-safe.
            response = await MyModel.UpdateMeterAsync(fileName, updateFileType, token, timeoutMinutes).ConfigureAwait(false);
            if (response?.Success == true)
            {
                UpdateStage = UpdateProgressStage.Setup;
                await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);
                IsUpdatePanelVisible = true;
                // CancelUpdate is read after Setup has been reported, so a cancel raised before
                // this point takes the cancel branch and cleans up with "cancel".
                if (!CancelUpdate)
                {
                    UpdateView = UpdateProgressView.ProgressUpgrade;
                    UpdateStage = UpdateProgressStage.Completed;
                    await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);
                    await ShowUnbundlingMessagesAsync(updateFileType).ConfigureAwait(false);
                    UpdateView = UpdateProgressView.ProgressNormal;
                    UpdateStage = UpdateProgressStage.WaitingForReboot;
                    await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);
                    // The outcome comes from instance state rather than from the upload response,
                    // which only reports whether the upload was accepted.
                    if (UpdateSucceeded)
                    {
                        // These flags are reset so that the checks below reflect only this reboot.
                        IsRebootComplete = false;
                        HasGoneOffline = false;
                        ResultMessage = Resources.GIDS_meterWillRebootShortly;

                        // reboot wait stage
                        UpdateStage = UpdateProgressStage.TurningMeterOn;
                        await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);

                        await Task.Delay(TimeSpan.FromSeconds(10), token).ConfigureAwait(false);
                        if (!HasGoneOffline)
                        {
                            // The id is captured once so that the meter that gets excluded is the
                            // same one included again.
                            var connectionId = Model.Connection.Id;
                            await Container.ExcludeMeter(connectionId).ConfigureAwait(false);

                            // it's back on when the Multi-select reboot is complete
                            await Container.SetToOffline(this, true).ConfigureAwait(false);

                            // The finally block re-includes the meter even if the token cancels
                            // the delay. The cancellation then still reaches the outer catch.
                            try
                            {
                                await Task.Delay(TimeSpan.FromSeconds(10), token).ConfigureAwait(false);
                            }
                            finally
                            {
                                await Container.CheckUpdatingMeters(this).ConfigureAwait(false);
                                await Container.IncludeMeter(connectionId).ConfigureAwait(false);
                            }
                        }

                        // Passes whether the reboot connection type is TCP/IP, together with the
                        // 360 limit. A false result leaves the stage at TurningMeterOn.
                        if (await ObserveRebootComplete(ConnectionType.TCPIP == _rebootConnType, 360, token))
                        {
                            UpdateView = UpdateProgressView.ProgressNormal;
                            UpdateStage = UpdateProgressStage.Done;
                            UpdateProgressSpeed = 0.8f;
                            await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);
                        }
                        else
                        {
                            await ShowWarningMessageAsync(Resources.GIDS_WARNING,
                                Resources.GIDS_UnableToConnectAfterReboot, LDMessageBoxButton.OK).ConfigureAwait(false);
                        }
                    }
                    else
                    {
                        // A message set earlier by other code is kept; the generic failure text is
                        // used only when it is empty.
                        ResultMessage = (string.IsNullOrEmpty(ResultMessage))
                            ? Resources.GIDS_firmwareUpdateFailed
                            : ResultMessage;
                        UpdateStage = UpdateProgressStage.Done;
                        await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);
                    }
                }
                else
                {
                    UpdateView = UpdateProgressView.ProgressNormal;
                    UpdateStage = UpdateProgressStage.Done;
                    await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);
                    // The cancel branch cleans up with "cancel", while failed uploads use "abort".
                    await CleanupUnfinishedUpload("fw", "cancel").ConfigureAwait(false);
                    if (string.IsNullOrEmpty(ResultMessage))
                    {
                        ResultMessage = Resources.GIDS_updateCancelled;
                    }
                }
            }
            else
            {
                UpdateView = UpdateProgressView.ProgressNormal;
                UpdateStage = UpdateProgressStage.Done;
                await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);
                // A user cancel keeps any existing message. Any other error overwrites it with the
                // upload-failed text.
                if (response?.Error == LDError.IoErrorCancelByUser)
                {
                    await CleanupUnfinishedUpload("fw", "cancel").ConfigureAwait(false);
                    if (string.IsNullOrEmpty(ResultMessage))
                    {
                        ResultMessage = Resources.GIDS_updateCancelled;
                    }
                }
                else
                {
                    ResultMessage = Resources.GIDS_firmwareFailedToUpload;
                    await CleanupUnfinishedUpload("fw", "abort").ConfigureAwait(false);
                }
            }

            // Every path reaches Done except a successful update whose reboot could not be
            // confirmed. In that case the updating meters are not rechecked here.
            if (UpdateStage == UpdateProgressStage.Done)
            {
                await Container.CheckUpdatingMeters(this).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            var err = ex.ToFullExceptionString(int.MaxValue);
            response = new JsonResponse {Success = false, ErrorMsg = err};
        }

        // Returns the upload response unchanged, so a failed reboot or a firmware failure after
        // upload still reports the model's success.
        return response;
    }
}
