/*
 * Drives a meter firmware or options update once its bundle has been uploaded.
 * ShowUnbundlingMessagesAsync polls the update status, turns the newest status line into a stage
 * (decrypt, extract, reboot or error), and drives the shared progress, message and result
 * properties. For the progress bar it uses time-based estimates from GetUpdateProgressMetrics.
 * CheckRebootComplete and ObserveRebootComplete then wait for IsRebootComplete to turn true, by
 * polling or reactively, and can prompt the meter with UDP queries while they wait. Dispose
 * releases the update and serial resources before handing off to the base class.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using DynamicData;
using DynamicData.Binding;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.MimeMex;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.Utilities;
using BrireTo.SDK.LDViewModelsStd.ViewModels.Dialogs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NodaTime;
using ReactiveUI;
using WeakReferenceMessenger = CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger;

namespace BrireTo.SDK.LDViewModelsStd.ViewModels;

public partial class M831CMeterViewModel : M831AMeterViewModel, I831CMeterViewModel
{
    #region Utility Methods & Tasks

    /// <summary>
    /// Returns the last status response it fetched, and the caller owns it; earlier responses are
    /// disposed as the loop replaces them. The outcome is reported through UpdateSucceeded and
    /// ResultMessage rather than the return value.
    /// </summary>
    private async Task<JsonResponse?> ShowUnbundlingMessagesAsync(UpdateFileType uft)
    {
        // If the file type is not handled, the loop never runs and this empty response is what
        // gets returned.
        JsonResponse? result = new JsonResponse();
        bool finished = false;
        string utype = string.Empty;
        string estimatedTime = string.Empty;
        string lastMsg = string.Empty;
        string stage = string.Empty;
        string statusMessage = string.Empty;
        // The loop's pre-decrement takes retryCnt 5 to 4 on entry, so four polls in a row that
        // fail, with no success between them, end the wait.
        int retryCnt = 5;
        int ignoredMessageCount = 0;
        int prevLineCount = 0;
        int lineCount = 0;
        DateTime stageStart = DateTime.Now;
        TimeSpan stageTotal = DateTime.Now - stageStart;

        // Resets the progress UI so that a previous run's bar and result text are not shown at the
        // start.
        UnbundleProgressBar = 0;
        UnbundleProgressSpeed = 1;
        UnbundleProgressVisibility = true;
        ResultMessage = string.Empty;
        LogFileStd.WriteUpgradeLog("Unbundling messages...");
        switch (uft)
        {
            case UpdateFileType.M831CFirmware:
                utype = "fw";
                break;
            case UpdateFileType.M831COptions:
                UnbundleProgressMessage = Resources.GIDS_decrypting;
                utype = "op";
                break;
            // Only the two 831C types have a status channel; any other type counts as succeeded
            // without polling.
            default:
                UpdateSucceeded = true;
                finished = true;
                break;
        }

        while (!finished && !CancelUpdate && --retryCnt > 0)
        {
            // Disposes the previous poll's response before replacing it, so only the final one
            // survives to be returned.
            result?.Dispose();
            result = await Model.GetUpdateStatusAsync(utype);
            if (result?.Success ?? false)
            {
                // Makes up for the loop's pre-decrement, so a successful poll does not use up an
                // attempt; only failed responses and exceptions count.
                retryCnt++;
                try
                {
                    // Find the message array count
                    JToken? jMessageArray = result.Json?["Status"] ?? result?.Json?["status"];
                    // The Flags value is used only in the error text, as the message count.
                    int messageCount = jMessageArray != null && jMessageArray.Count() > 0 ? (int) (jMessageArray?["Flags"] ?? 0) : 0;
                    // A missing or blank Last entry skips all stage handling for this poll, but
                    // the poll still counts as a success.
                    lastMsg = jMessageArray?["Last"]?.ToString();
                    if (!string.IsNullOrWhiteSpace(lastMsg))
                    {
                        var lines = jMessageArray?["Lines"]?.Values().Select(x => x.ToString()).ToList();
                        // If Lines is absent, lines is null and this throws into the outer catch,
                        // which counts as a failed attempt.
                        lineCount = lines.Count;
                        ignoredMessageCount = lineCount - 1;
                        if ((ignoredMessageCount >= 0) && (ignoredMessageCount < lines.Count))
                        {
                            lastMsg = lines[ignoredMessageCount];
                        }

                        // Status lines build up between polls, so a stage is only re-evaluated
                        // when new lines have arrived, or on the first single line.
                        if ((1 == lineCount) || lineCount > prevLineCount)
                        {
                            if (ShowDebug)
                            {
                                int rt = 0;
                                foreach (string line in lines)
                                {
                                    rt++;
                                }
                            }

                            // Takes the text after the first colon when there is one. For example,
                            // "upg:decrypting" gives "decrypting", while a line without a colon is
                            // used whole.
                            string[] lastMessages = lines[ignoredMessageCount].Split(':');
                            statusMessage = lastMessages.Length > 1 ? lastMessages[1] : lastMessages[0];
                            if (ShowDebug)
                            {
                                LogFileStd.WriteUpgradeLog(statusMessage);
                            }

                            // Using the upg/dfu Last message can tell us what stage of the process we are in
                            switch (statusMessage)
                            {
                                // The cases are tested in order, so a line that mentions both
                                // "decrypt" and "error" is treated as decrypt.
                                case { } s when s.Contains("decrypt", StringComparison.CurrentCultureIgnoreCase):
                                    if (stage != "decrypt")
                                    {
                                        stage = "decrypt";
                                        // Measures how long the stage that is ending ran, then
                                        // restarts the clock so the progress estimate measures
                                        // only the new stage.
                                        stageTotal = DateTime.Now - stageStart;
                                        stageStart = DateTime.Now;
                                        statusMessage = $"Starting [{stage}] stage, previous stage ran for {stageTotal.TotalSeconds} seconds.";
                                        LogFileStd.WriteUpgradeLog(statusMessage);
                                        UpdateBar = 0;
                                        // Starts the bar again from zero, which Math.Max below
                                        // would otherwise refuse to lower.
                                        UnbundleProgressBar = 0;
                                        UnbundleProgressMessage = Resources.GIDS_decrypting;
                                    }

                                    break;
                                case { } s when s.Contains("extract", StringComparison.CurrentCultureIgnoreCase):
                                    if (stage != "extract")
                                    {
                                        stage = "extract";
                                        stageTotal = DateTime.Now - stageStart;
                                        stageStart = DateTime.Now;
                                        statusMessage = $"Starting [{stage}] stage, previous stage ran for {stageTotal.TotalSeconds} seconds.";
                                        LogFileStd.WriteUpgradeLog(statusMessage);
                                        UnbundleProgressMessage = Resources.GIDS_extracting;
                                    }

                                    break;
                                case { } s when s.Contains("reboot", StringComparison.CurrentCultureIgnoreCase):
                                    if (stage != "reboot")
                                    {
                                        stage = "reboot";
                                        stageTotal = DateTime.Now - stageStart;
                                        stageStart = DateTime.Now;
                                        statusMessage = $"Starting [{stage}] stage, previous stage ran for {stageTotal.TotalSeconds} seconds.";
                                        LogFileStd.WriteUpgradeLog(statusMessage);
                                        finished = true;
                                        UpdateSucceeded = true;
                                        UnbundleProgressBar = 100;
                                        // Keeps the full bar on screen for 1.5 seconds before it
                                        // is hidden and the reboot notice takes its place.
                                        await Task.Delay(1500);
                                        UnbundleProgressVisibility = false;
                                        UnbundleProgressMessage = Resources.GIDS_meterWillRebootShortly;
                                    }

                                    break;
                                case { } s when s.Contains("error", StringComparison.CurrentCultureIgnoreCase):
                                    if (stage != "error")
                                    {
                                        stage = "error";
                                        stageTotal = DateTime.Now - stageStart;
                                        stageStart = DateTime.Now;
                                        // Error lines carry their detail in a third
                                        // colon-separated part. When there is none, the stage text
                                        // is kept.
                                        statusMessage = lastMessages.Length > 2 ? lastMessages[2] : statusMessage;
                                        statusMessage = $"Error Message - {statusMessage}, Flags - [{messageCount}]";
                                        LogFileStd.WriteUpgradeLog(statusMessage);
                                        finished = true;
                                        UpdateSucceeded = false;
                                        UnbundleProgressVisibility = false;
                                        ResultMessage = Resources.GIDS_firmwareUpdateFailed;
                                        // For an options bundle, a "mismatch" error is reported as
                                        // a serial mismatch instead of the generic failure.
                                        if (UpdateFileType.M831COptions == uft && statusMessage.Contains("mismatch", StringComparison.CurrentCultureIgnoreCase))
                                        {
                                            ResultMessage = Resources.GIDS_OptionsSerialMismatch;
                                        }

                                        string msg = string.Empty;
                                        if (ShowDebug) msg = $"{Environment.NewLine}Error Message: {lastMsg}, Flags: [{messageCount}]";
                                        await ShowErrorMessageAsync($"{Resources.GIDS_firmwareUpdateFailed} : {Model?.ModelKey}",
                                            $"{Resources.GIDS_firmwareProcessingFailure}.{Environment.NewLine}" +
                                            $"Meter has NOT been updated." +
                                            $"{Environment.NewLine}{msg}");
                                        // Runs after the user has been shown the error, and tells
                                        // the meter to abort the half-finished upload of this
                                        // type.
                                        await CleanupUnfinishedUpload(utype, "abort");
                                    }

                                    break;
                            }

                            prevLineCount = lineCount;
                        }

                        // Time spent so far in the current stage, recomputed on every poll that
                        // has a Last entry.
                        stageTotal = DateTime.Now - stageStart;
                        // Added if guard clause to prevent a hidden progress bar from updating
                        if (UnbundleProgressVisibility && UnbundleProgressBar < 100)
                        {
                            try
                            {
                                int completePercent = 0;
                                (completePercent, float estimatedStageTotalSeconds, float estimatedStageTotalPercent, int completedPercentPreviousStage)
                                    = GetUpdateProgressMetrics(utype, stageTotal, stage);
                                // Math.Max keeps the bar from moving backward within a stage if
                                // the estimate dips.
                                UnbundleProgressBar = Math.Max(completePercent, UnbundleProgressBar);
                            }
                            catch (DivideByZeroException dbz)
                            {
                                dbz.ToFullExceptionString();
                            }
                            catch (Exception ex)
                            {
                                ex.ToFullExceptionString();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception counts against the attempts: the increment above, this
                    // decrement and the loop's pre-decrement leave a net loss of one.
                    ex.ToFullExceptionString();
                    UpdateSucceeded = false;
                    retryCnt--;
                }
            }

            // Polls are spaced 500 ms apart, after a failed response as after a successful one, so
            // a meter too busy to answer for a moment does not use up every attempt at once.
            await Task.Delay(500);
        }

        // Only an exhausted retry count reaches here; a finished stage or a cancellation leaves
        // retryCnt above zero and this block is skipped.
        if (retryCnt <= 0)
        {
            UpdateSucceeded = false;
            finished = true;
            UnbundleProgressVisibility = false;
            UnbundleProgressMessage = Resources.GIDS_FIRMUPG_FAIL;
            ResultMessage = Resources.GIDS_FIRMUPG_FAIL;
        }

        return result;
    }

    /// <summary>
    /// Estimates progress as elapsed time divided by the stage's expected length, scaled to the
    /// stage's share of the bar and added to the share of earlier stages. The estimate is not
    /// capped, so a stage that runs long climbs past its own share.
    /// </summary>
    private (int completePercent, float estimatedStageTotalSeconds, float estimatedStageTotalPercent, int completedPercentPreviousStage)
        GetUpdateProgressMetrics(string utype, TimeSpan stageTime, string stage)
    {
        float estimatedStageTotalSeconds = 0;
        float estimatedStageTotalPercent = 0;
        float stageSeconds = (float) stageTime.TotalSeconds;
        int completedPercentPreviousStage = 0;
        // Update file names that contain "patch", in any case, use shorter stage times and a 33/67
        // split instead of 27/73.
        bool isPatch = Extracted.UpdateOrDfuFile.ToLower().Contains("patch");

        switch (utype)
        {
            case "fw":
                //We will have three stages decrypt, extract, and reboot
                switch (stage)
                {
                    case "decrypt":
                        estimatedStageTotalSeconds = isPatch ? 30.0f : 65.0f;
                        estimatedStageTotalPercent = isPatch ? 33.0f : 27.0f;
                        completedPercentPreviousStage = 0;
                        break;
                    case "extract":
                        estimatedStageTotalSeconds = isPatch ? 60.0f : 165.0f;
                        estimatedStageTotalPercent = isPatch ? 67.0f : 73.0f;
                        completedPercentPreviousStage = isPatch ? 33 : 27;
                        break;
                    case "reboot":
                    default:
                        // Reboot is forced to one second out of one second at 100 percent, so the
                        // result is exactly 100.
                        estimatedStageTotalSeconds = 1.0f;
                        estimatedStageTotalPercent = 100.0f;
                        completedPercentPreviousStage = 0;
                        stageSeconds = 1.0f;
                        break;
                }

                break;
            case "op":
                //We will have three stages decrypt, extract, and reboot
                switch (stage)
                {
                    case "decrypt":
                        estimatedStageTotalSeconds = 65.0f;
                        estimatedStageTotalPercent = 27.0f;
                        completedPercentPreviousStage = 0;
                        break;
                    case "extract":
                        estimatedStageTotalSeconds = 165.0f;
                        estimatedStageTotalPercent = 73.0f;
                        completedPercentPreviousStage = 27;
                        break;
                    case "reboot":
                    default:
                        estimatedStageTotalSeconds = 1.0f;
                        estimatedStageTotalPercent = 100.0f;
                        completedPercentPreviousStage = 0;
                        stageSeconds = 1.0f;
                        break;
                }

                break;
        }

        // Worked example: a full firmware update 82.5 s into extract gives 82.5 / 165 × 100 × 0.73
        // = 36.5. The cast truncates this to 36, and adding 27 gives 63.
        return (
            (int) (stageSeconds / estimatedStageTotalSeconds * 100.0 * (estimatedStageTotalPercent / 100.0)) + completedPercentPreviousStage,
            estimatedStageTotalSeconds, estimatedStageTotalPercent, completedPercentPreviousStage);
    }

    /// <summary>
    /// Pre-boot is needed only when no recovery image is recorded, with a null model counting as
    /// none, and the legacy skip flag is off. The check is synchronous and only wrapped in a Task.
    /// </summary>
    private Task<bool> CheckIfPreBootIsRequired()
    {
        return Task.FromResult(!(MyModel?.IsRecoveryImageSet ?? false)
                               && !LDEnvironmentLegacy.SkipPreBoot);
    }

    /// <summary>
    /// Polls IsRebootComplete once a second, up to timeout minus one waits. When isUdp is set it
    /// also queries UDP on about every fifth wait, whenever the remaining count is a multiple of
    /// five. For example, with 360 the first wait queries, then the one after the count reaches
    /// 355.
    /// </summary>
    private async Task<bool> CheckRebootComplete(bool isUdp = false, int timeout = 360)
    {
        bool result = IsRebootComplete;
        int delay = 1000;
        bool checkUdp = timeout % 5 == 0;
        while (!result && (--timeout > 0))
        {
            await Task.Delay(delay);
            result = IsRebootComplete;
            if (!result && isUdp && checkUdp)
            {
                await DevPanelVM.QueryUdp();
            }

            checkUdp = timeout % 5 == 0;
        }

        return result;
    }

    private IObservable<bool> ObserveRebootComplete(bool isUdp = false, int timeout = 360, CancellationToken token = default)
    {
        // Each subscription starts its own timer and watchers, and emits a single value before
        // completing. True means IsRebootComplete turned true; false means the timeout ran out
        // first.
        return Observable.Create<bool>(observer =>
        {
            IObservable<bool> timerObs = Observable
                .Timer(TimeSpan.FromSeconds(timeout))
                .Select(_ => false);

            // WhenAnyValue emits the current value first, so a reboot that is already complete
            // yields true right away.
            IObservable<bool> modelObs = this.WhenAnyValue(x => x.IsRebootComplete).Where(complete => complete).Select(_ => true).Take(1);

            // UDP polling runs only when a Container exists, and stops once either outcome fires.
            // Concat runs the queries one after another, so a slow query never overlaps the next.
            IDisposable udpSub = isUdp && Container != null
                ? Observable.Interval(TimeSpan.FromSeconds(5))
                    .TakeUntil(Observable // Get and Push values until either the IsRebootComplete is successful, or the timer runs to zero
                        .Merge(modelObs, timerObs))
                    .Select(_ =>
                        Observable.FromAsync(async () =>
                            await Container.QueryUdp())) //Call the UDP page query every 5 seconds from page model
                    .Concat() //Flatten for subscription
                    .Subscribe() //Subscribe to enable
                : Disposable.Empty;

            IDisposable statusSub = Observable
                .Amb(modelObs, timerObs) // Use only whichever observable responded first
                .TakeUntil(Observable.Create<Unit>(obs =>
                {
                    token.Register(obs.OnCompleted);
                    return Disposable.Empty;
                }))
                .Subscribe(success =>
                {
                    observer.OnNext(success);
                    observer.OnCompleted();
                }, observer.OnError, observer.OnCompleted);
            // Disposing the subscription stops both the status watch and the UDP polling.
            return new CompositeDisposable(statusSub, udpSub);
        });
    }

    #endregion

    #region Function Overrides

    protected override void Dispose(bool disposing)
    {
        try
        {
            // The flag makes repeated Dispose calls do nothing after the first.
            if (!_isDisposed)
            {
                // Managed members are released only on an explicit dispose; the flag is set on
                // either path.
                if (disposing)
                {
                    Model?.Logout();
                    UpdateCts?.Dispose();
                    UpdateVm?.Dispose();
                    UpdateVm = null;
                    // The call returns an observable, and nothing happens until it is subscribed
                    // here. Dispose does not wait on its completion.
                    DisposeSerialSubscription(PanelSub)
                        .Subscribe();
                    _disposables?.Dispose();
                    _disposables = null;
                }

                IsDisposed = true;
            }
        }
        finally
        {
            // Sits in finally so the base class always gets cleaned up, even if one of the
            // releases above throws.
            base.Dispose(disposing);
        }
    }

    #endregion
}
