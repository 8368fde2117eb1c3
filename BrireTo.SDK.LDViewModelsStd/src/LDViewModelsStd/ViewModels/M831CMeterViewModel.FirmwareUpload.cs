/*
 * Runs a meter firmware update. It first clears any leftover upload and sends the file through the
 * model. It then moves the update stage through mounting, duplicating, reboot and done, reporting
 * each step to the container. Depending on the outcome it either waits for the meter to come back
 * after rebooting, or records a cancel or failure and tells the meter to cancel or abort the
 * upload. Exceptions raised along the way come back as a failed response instead of propagating.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.ObviRa.Models;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LDViewModelsStd.Interface;
using Newtonsoft.Json;

namespace BrireTo.SDK.LDViewModelsStd.ViewModels
{
    public partial class M831CMeterViewModel : M831AMeterViewModel, I831CMeterViewModel
    {
        /// <summary>
        /// Returns the model's upload response, or a failed response carrying the full exception
        /// text; it returns null when the model itself returned null.
        /// </summary>
        private async Task<JsonResponse> UpdateMeterFirmwareAsync(string fileName, CancellationToken token)
        {
            JsonResponse jsonResult = null;
            try
            {
                var updateType = UpdateFileType.M831CFirmware;
                // The flag is 1 when AllFilesDownloaded is true and 0 otherwise. It is passed to
                // the upload call and later decides whether StartUpdateAsync is sent.
                var noGps = AllFilesDownloaded ? 1 : 0;
                // Aborts any upload left from an earlier attempt before a new one is sent.
                await CleanupUnfinishedUpload("op", "abort").ConfigureAwait(false);

                jsonResult = await MyModel.UpdateMeterAsync(fileName, updateType, token, noGps).ConfigureAwait(false);
                UpdateStage = UpdateProgressStage.StatusSent;
                await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);

                // A null response counts as a failure here and goes to the final else branch.
                if (jsonResult?.Success ?? false)
                {
                    if (!CancelUpdate)
                    {
                        // Only when AllFilesDownloaded was false at the start is the explicit
                        // start command sent.
                        if (noGps == 0)
                        {
                            await MyModel.StartUpdateAsync("op").ConfigureAwait(false);
                        }
                        UpdateView = UpdateProgressView.Duplication;
                        UpdateStage = UpdateProgressStage.Mounting;


                        await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);
                        await ShowUnbundlingMessagesAsync(updateType).ConfigureAwait(false);
                        UpdateView = UpdateProgressView.Operation;
                        UpdateStage = UpdateProgressStage.Duplicating;
                        await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);
                        // UpdateSucceeded is read only after the unbundling messages finish, so
                        // whatever set it during that call decides the branch.
                        if (UpdateSucceeded)
                        {
                            IsRebootComplete = false;
                            HasGoneOffline = false;
                            ResultMessage = Resources.GIDS_meterWillRebootShortly;
                            UpdateStage = UpdateProgressStage.Reboot;
                            await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);
                            // Cancelling the token during this fixed ten-second wait throws, and
                            // the catch below turns that into a failed response.
                            await Task.Delay(TimeSpan.FromSeconds(10), token).ConfigureAwait(false);
                            // HasGoneOffline was reset just above, so it is still false unless
                            // something set it during the wait; in that case the meter is forced
                            // offline in the container.
                            if (!HasGoneOffline)
                            {
                                await Container.SetToOffline(this).ConfigureAwait(false);
                                await Container.CheckUpdatingMeters(this).ConfigureAwait(false);
                            }
                            // The stage only advances to Done when the reboot is observed;
                            // otherwise it stays at Reboot.
                            var _rebootComplete = await ObserveRebootComplete(_rebootConnType == ConnectionType.USB, 360, token);
                            if(_rebootComplete)
                            {
                                UpdateView = UpdateProgressView.Operation;
                                UpdateStage = UpdateProgressStage.Done;
                                await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);
                            }
                        }
                        else
                        {
                            // A message already set elsewhere is kept, and the generic failure
                            // text is used only when none exists.
                            ResultMessage = string.IsNullOrEmpty(ResultMessage) ? Resources.GIDS_firmwareUpdateFailed : ResultMessage;
                            UpdateStage = UpdateProgressStage.Done;
                            await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);
                        }
                    }
                    else
                    {
                        UpdateView = UpdateProgressView.Operation;
                        UpdateStage = UpdateProgressStage.Done;
                        await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);
                        if(string.IsNullOrEmpty(ResultMessage))
                            ResultMessage = Resources.GIDS_updateCancelled;
                        // A cancel sends "cancel" to the meter, while upload failures send
                        // "abort".
                        await CleanupUnfinishedUpload("op", "cancel").ConfigureAwait(false);
                    }
                }
                else
                {
                    UpdateView = UpdateProgressView.Operation;
                    UpdateStage = UpdateProgressStage.Done;
                    await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);
                    // This specific error code is treated as a cancellation, not an upload
                    // failure.
                    if (jsonResult != null && (int)jsonResult.Error == -2147266535)
                    {
                        if (string.IsNullOrEmpty(ResultMessage))
                            ResultMessage = Resources.GIDS_updateCancelled;
                        await CleanupUnfinishedUpload("op", "cancel").ConfigureAwait(false);
                    }
                    else
                    {
                        ResultMessage = Resources.GIDS_firmwareFailedToUpload;
                        await CleanupUnfinishedUpload("op", "abort").ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex)
            {
                var msg = ex.ToFullExceptionString();
                // The stage is not updated on this path, so it keeps whatever value it had when
                // the exception was raised.
                jsonResult = new JsonResponse { Success = false, ErrorMsg = msg };
            }
            return jsonResult;
        }
    }
}
