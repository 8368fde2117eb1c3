/*
 * Drives an update's progress stages for one meter view model. CompleteUpdateAsync acts only when
 * the UpdateMeter targets this view model. Its stages run from refreshing status flags, to waiting
 * for a reconnection, to completed. A move forward is copied to both this.UpdateStage and
 * updated.UpdateStage, so the two stay in step. HasGoneOffline carries state between calls: it
 * records that the connection dropped, so a later live connection counts as reconnection.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LDConnectionStd.Models;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.Utilities;
using System;
using System.Threading.Tasks;

namespace BrireTo.SDK.LDViewModelsStd.Base;

public abstract partial class MeterViewModelBase : TabViewModelBase, IMeterViewModel
{
    /// <summary>
    /// Turns status updates off for 100 ms, then leaves them at the given value.
    /// </summary>
    public async Task UnselectMeterAsync(bool enabled)
    {
        IsStatusUpdateEnabled = false;
        await Task.Delay(100);
        IsStatusUpdateEnabled = enabled;
    }

    public async Task<(bool Success, string? Message)> CompleteUpdateAsync(UpdateMeter updated)
    {
        var success = true;
        var message = string.Empty;
        var newline = Environment.NewLine;

        _ = Model.Connection;
        // Updates aimed at another view model are ignored and reported as success with an empty
        // message.
        if (updated.UpdateViewModel != this)
        {
            return (success, message);
        }

        try
        {
            var isOffline = this.Model.Connection is OfflineConnection;
            switch (updated.UpdateStage)
            {
                case UpdateProgressStage.RefreshingStatusFlags:
                    // HasGoneOffline is set here because AwaitingConnect completes only after the
                    // connection has first been seen offline.
                    if (isOffline)
                    {
                        this.UpdateStage = UpdateProgressStage.AwaitingConnect;
                        updated.UpdateStage = UpdateStage;
                        this.HasGoneOffline = true;
                    }
                    break;

                case UpdateProgressStage.AwaitingConnect:
                    if (isOffline)
                    {
                        this.UpdateMessage = Resources.GIDS_waitingForConnection;
                        break;
                    }
                    // A live connection with no earlier drop leaves the stage at AwaitingConnect.
                    if (this.HasGoneOffline)
                    {
                        // Communication firmware updates still complete, but skip the summary
                        // message, the status refresh and the error-flag clearing.
                        if (UpdateType.CommunicationFirmware != updated.UpdateType)
                        {
                            message += $"Update for {Model.ModelName}: {Model.ModelKey} is complete.{newline}{newline}";
                            await Model.RefreshStatus(StatusInfo.StatusFlagsChanged);
                            message = message.AppendMessage(await Model.CheckUpdateStatusFlagsAsync().ConfigureAwait(false));
                            var keepTheseErrors = 0x3C000000u;
                            await Model.ClearErrorFlagsAsync(keepTheseErrors).ConfigureAwait(false);
                        }

                        this.UpdateView = UpdateProgressView.StatusFlags;
                        this.UpdateStage = UpdateProgressStage.Completed;
                        updated.UpdateStage = UpdateStage;
                    }
                    break;

                case UpdateProgressStage.Completed:
                    this.IsUpdatePanelVisible = false;
                    break;

                default:
                    // For other stages, updated.UpdateStage is only ever raised to this view
                    // model's stage, never lowered.
                    if (updated.UpdateStage < this.UpdateStage)
                    {
                        updated.UpdateStage = this.UpdateStage;
                    }
                    break;
            }
        }
        catch (Exception ex)
        {
            // Exceptions don't propagate; they return failure with the full exception text
            // appended.
            success = false;
            message = message.AppendMessage(ex.ToFullExceptionString());
        }

        return (success, message);
    }
}
