using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Text;
using BrireTo.SDK.LDViewModelsStd.Utilities;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LorvaDex.MVVM;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LDConnectionStd.Utilities;
using CommunityToolkit.Mvvm.Input;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.LDDialogServiceStd.ViewModels;
using BrireTo.SDK.SyleTo;
using Splat;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.MimeMex.Properties;
using static BrireTo.SDK.LorvaDex.Extension.EnumExtensions;
using static BrireTo.SDK.LorvaDex.Extension.ExceptionExtensions;
using static BrireTo.SDK.LDDialogServiceStd.DialogService;
using static BrireTo.SDK.LorvaDex.Extension.JsonHelper;

namespace BrireTo.SDK.LDViewModelsStd.ViewModels;

public partial class DevicePanelViewModel
    : ReactiveObservableBase, IDevicePanelViewModel, IDisposable, IShowMessage {

    private static string BuildMultiMeterFirmwareUpdateVersionSummary(IEnumerable<MultiMeterFirmwareUpdateResult> results)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"{Resources.GIDS_meters}:");

        foreach (var result in results)
        {
            var model = FirstNonEmpty(result.ModelName, result.Meter?.HeaderText, Resources.GIDS_UNKNOWN);
            var serial = FirstNonEmpty(result.SerialNumber, result.Meter?.Model?.SerialNumber, Resources.GIDS_UNKNOWN);
            var fromVer = FirstNonEmpty(result.FromVersion, Resources.GIDS_UNKNOWN);
            // On a completed failure the meter's live version is preferred over the requested
            // target, so the summary shows what the meter actually runs; otherwise the target is
            // shown first and the live version is only a fallback.
            var toVer = FirstNonEmpty(
                result.Completed && !result.Success
                    ? GetMultiMeterFirmwareUpdateActualVersion(result.Meter)
                    : result.ToVersion,
                result.Completed && !result.Success
                    ? result.ToVersion
                    : GetMultiMeterFirmwareUpdateActualVersion(result.Meter),
                Resources.GIDS_UNKNOWN);
            var status = BuildMultiMeterFirmwareUpdateSummaryStatus(result);

            sb.AppendLine(
                string.Format(
                    Resources.GIDS_FirmwareUpdateSummaryMeterLine,
                    model,
                    serial,
                    fromVer,
                    toVer,
                    status));
        }

        return sb.ToString().TrimEnd();
    }

    private static string BuildMultiMeterFirmwareUpdateSummaryStatus(MultiMeterFirmwareUpdateResult result)
    {
        if (!result.Completed)
        {
            return Resources.GIDS_Incomplete;
        }

        if (result.Success)
        {
            return Resources.GIDS_OKAY;
        }

        var expected = result.ToVersion;
        var actual = GetMultiMeterFirmwareUpdateActualVersion(result.Meter);
        // The expected and actual versions are added to the text only when both are known and
        // differ, ignoring case; otherwise the status is plain Failed.
        if (!string.IsNullOrWhiteSpace(expected) && !string.IsNullOrWhiteSpace(actual)
            && !string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase))
        {
            return $"{Resources.GIDS_Failed} - {Resources.GIDS_Expected}: {expected}, {Resources.GIDS_actual}: {actual}";
        }

        return Resources.GIDS_Failed;
    }

    private static string GetMultiMeterFirmwareUpdateActualVersion(IMeterViewModel mvm)
    {
        var topVersion = mvm?.Model?.FirmwareVersion;
        var bleVersion = mvm?.Model?.BleFwVersion;

        if (string.IsNullOrWhiteSpace(topVersion))
        {
            return string.Empty;
        }

        // For X21 and 730 meters the BLE firmware version is appended, for example "1.2" and "3.4"
        // give "1.2-3.4"; with no main version the result is empty even if a BLE version exists.
        if ((mvm?.Model?.IsSpartanX21 == true || mvm?.Model?.MeterType.Is730() == true)
            && !string.IsNullOrWhiteSpace(bleVersion))
        {
            return $"{topVersion}-{bleVersion}";
        }

        return topVersion;
    }

    private static string GetMultiMeterFirmwareUpdateModelName(IMeterViewModel mvm)
    {
        return FirstNonEmpty(mvm?.Model?.ModelName, mvm?.HeaderText, Resources.GIDS_UNKNOWN);
    }

    private static string FirstNonEmpty(params string[] values)
    {
        // Returns the first value that is not null, empty or whitespace, or an empty string when
        // there is none.
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
    }

    private async Task ClearQueuedSpartanUpdateAsync(IMeterViewModel mvm, bool keepPanelVisible = false)
    {
        UpdateMeter updated =
            UpdatingMeters?.FirstOrDefault(um => um.UpdateViewModel == mvm);

        if (updated is not null)
        {
            UpdatingMeters.Remove(updated);
            // The update-in-progress flag follows the list, so emptying it restores the
            // multi-select defaults.
            IsAnyMeterUpdateInProgress = UpdatingMeters.Any();

            if (!IsAnyMeterUpdateInProgress)
            {
                RestoreMultiSelectDefaults(MultiSelectEvent.Firmware);
                UpdateKind = UpdateKind.None;
            }
        }

        await _dispatcherHelper
            .CheckBeginInvokeOnUi(() =>
            {
            })
            .ConfigureAwait(false);
    }

    private void ObserveSpartanUpdateCompletion(Task updateTask, string modelKey, bool showDebug)
    {
        _ = updateTask.ContinueWith(task =>
        {
            if (!task.IsFaulted)
            {
                _ = task.IsCanceled;
            }
        }, TaskScheduler.Default);
    }


    private IObservable<bool> ObserveExtractedFileReady(int timeout = 10) =>
        Observable.Create<bool>(ob =>
        {
            var timer = Observable.Timer(TimeSpan.FromSeconds(timeout)).Select(_ => false);

            // Only a true value from the flag is taken; Amb lets whichever comes first win, the
            // flag or the timeout that emits false, and the other is dropped.
            return this.WhenAnyValue(x => x.IsMultiSelectExtractedFilesReady)
                       .Where(ready => ready) //listen for only true
                       .Select(_ => true)
                       .Take(1)
                       .Amb(timer) // wait for one of true or false
                       .Subscribe(ready =>
                       {
                           ob.OnNext(ready);
                           ob.OnCompleted();
                       }, ob.OnError, ob.OnCompleted);
        });

    private IObservable<bool> ObserveUpdateTransition(
        IMultiSelectFirmwareUpdate meter,
        UpdateProgressStage targetStage,
        int timeout = 300,
        CancellationToken token = default) =>
        Observable.Create<bool>(ob =>
        {
            var mvm = meter as IMeterViewModel;
            if (mvm is null)
            {
                ob.OnNext(false);
                ob.OnCompleted();
                return Disposable.Empty;
            }

            var showDebug = mvm.ShowDebug;
            var modelKey = mvm.Model.ModelKey;

            var timer = Observable.Timer(TimeSpan.FromSeconds(timeout)).Select(_ => false);

            // Polls once per second, checking immediately at subscribe time; Amb races the first
            // success against the timeout timer, so the result is true on reaching the stage and
            // false after the timeout.
            return Observable.Timer(TimeSpan.Zero, TimeSpan.FromSeconds(1))
                             .Where(_ => HasReachedUpdateStage(mvm, targetStage))
                             .Select(_ => true)
                             .Take(1)
                             .Do(_ =>{})
                             .Amb(timer)
                             .TakeUntil(
                                 Observable.Create<Unit>(obs =>
                                                         {
                                                             // Cancelling the token completes the sequence with
                                                             // no value, so a subscriber may see completion
                                                             // without ever receiving true or false.
                                                             token.Register(obs.OnCompleted);
                                                             return Disposable.Empty;
                                                         })
                             )
                             .Subscribe(success =>
                             {
                                 ob.OnNext(success);
                                 ob.OnCompleted();
                             }, ob.OnError, ob.OnCompleted);
        });

    private bool HasReachedUpdateStage(IMeterViewModel mvm, UpdateProgressStage targetStage)
    {
        // Either the tracked UpdateMeter entry or the meter's own stage may advance first, so the
        // target counts as reached if either of them gets there.
        return HasReachedNonErrorStage(CheckForUpdatingMeter(mvm)?.UpdateStage, targetStage) ||
               HasReachedNonErrorStage(mvm?.UpdateStage, targetStage);
    }

    /// <summary>
    /// Equal or later stages count as reached, which relies on the enum values being ordered by
    /// progress; ErrorOnUpdate is excluded explicitly so an error value never satisfies the wait.
    /// </summary>
    private static bool HasReachedNonErrorStage(
        UpdateProgressStage? stage,
        UpdateProgressStage targetStage) =>
        stage.HasValue
        && UpdateProgressStage.Error != stage
        && stage >= targetStage;

    public async Task CheckUpdatingMeters(IMeterViewModel mvm)
    {
        var updated = CheckForUpdatingMeter(mvm);
        await EvaluateUpdatingMeter(mvm, updated);
    }

    private UpdateMeter CheckForUpdatingMeter(IMeterViewModel mvm)
        => UpdatingMeters?.FirstOrDefault(um => um.UpdateViewModel == mvm);

    private async Task EvaluateUpdatingMeter(IMeterViewModel mvm, UpdateMeter updated)
    {
        _ = updated;
        if (mvm is not null && updated is not null)
        {
            bool lc;
            switch(updated.UpdateStage)
            {
                case UpdateProgressStage.Present1:
                case UpdateProgressStage.Present2:
                    // In the Present stages the result is only evaluated for Spartan X21 meters or
                    // for meters not on WiFi; a WiFi meter in these stages is left in the list
                    // untouched until a later call.
                    lc = (mvm.Model?.IsSpartanX21 ?? false) ||
                         ((int)ConnectionType.WiFi != (int)(mvm.Model?.Connection?.ConnectionType).GetValueOrDefault());
                    break;
                default:
                    lc = true;
                    break;
            }
            if(lc)
            {
                var (success, message) = await mvm.EvaluateUpdateSuccess(updated);
                var suppressDialog = ShouldSuppressMultiMeterFirmwareUpdateDialog(mvm);
                // The meter is removed from the list only at Finished; the panel defaults and
                // update kind are reset once the last updating meter is gone.
                if(UpdateProgressStage.Finished == updated.UpdateStage)
                {
                    UpdatingMeters.Remove(updated);
                    IsAnyMeterUpdateInProgress = UpdatingMeters.Any();
                    if(!IsAnyMeterUpdateInProgress)
                    {
                        RestoreMultiSelectDefaults(MultiSelectEvent.Firmware);
                        UpdateKind = UpdateKind.None;
                    }
                    mvm.OnOptionUploadFinished(success);
                    if(suppressDialog)
                    {
                        RecordMultiMeterFirmwareUpdateResult(mvm, success, message, updated);
                        var result = GetMultiMeterFirmwareUpdateResult(mvm);
                        // A result already recorded as completed takes precedence over the freshly
                        // evaluated success flag.
                        var effectiveSuccess = result?.Completed == true ? result.Success : success;
                        await SetSpartanUpdatePanelStatusAsync(
                            mvm,
                            BuildMultiMeterFirmwareUpdatePanelMessage(effectiveSuccess, result?.Message ?? message),
                            keepPanelVisible: false)
                            .ConfigureAwait(false);
                    }
                }

                // The dialog is skipped when multi-meter reporting is suppressing it, since that
                // path shows the result in the panel instead.
                if (!string.IsNullOrEmpty(message) && !suppressDialog)
                {
                    var dlgVM = new MessageDialogViewModel
                                {
                                    Title = Resources.GIDS_INFO + $" Meter: {mvm.HeaderText}",
                                    Message = message,
                                    Button = LDMessageBoxButton.OK,
                                    Image = success
                                                ? LDMessageBoxImage.Information
                                                : LDMessageBoxImage.Warning
                                };

                    ShowMessageDialog(dlgVM);
                }
            }
        }
    }

    #region IMeterService Members

    public Task AddExcludeOnUpdateComplete(int id)
    {
        if (!ExcludeOnUpdateComplete.Contains(id))
        {
            ExcludeOnUpdateComplete.Add(id);
        }
        return Task.CompletedTask;
    }


    /// <summary>
    /// Unlike the single-id overload this does not check for existing entries, so an id may be
    /// added more than once.
    /// </summary>
    public Task AddExcludeOnUpdateComplete(IList<int> ids)
    {
        foreach (var id in ids)
        {
            ExcludeOnUpdateComplete.Add(id);
        }
        return Task.CompletedTask;
    }


    public async Task CheckExcludeOnUpdateComplete(int id)
    {
        // The id is removed from the list only after the meter has been excluded.
        if (ExcludeOnUpdateComplete.Contains(id))
        {
            await ExcludeMeter(id);
            await RemoveExcludeOnUpdateComplete(id);
        }
    }


    public Task RemoveExcludeOnUpdateComplete(int id)
    {
        ExcludeOnUpdateComplete.Remove(id);
        return Task.CompletedTask;
    }


    public Task RemoveExcludeOnUpdateComplete(IList<int> ids)
    {
        foreach (var id in ids)
        {
            ExcludeOnUpdateComplete.Remove(id);
        }
        return Task.CompletedTask;
    }


    public Task<IMeterViewModel> CheckUpdatingMetersExpectingDfuMode()
    {
        IMeterViewModel mvm = null;
        // Returns the first updating meter in the BLEDFU_FU or WaitForComplete stage, or null when
        // there is none.
        var updatingMeter = UpdatingMeters?.FirstOrDefault(um =>
            UpdateProgressStage.BLEDFU_FU == um.UpdateStage
            || UpdateProgressStage.WaitForComplete == um.UpdateStage);

        if (updatingMeter is not null)
        {
            mvm = updatingMeter.UpdateViewModel;
        }

        return Task.FromResult(mvm);
    }

    private Task<ConnectionAggregationType> CheckForDfuMeter(ConnectionAggregationEventArgs e, IMeterViewModel mvm)
    {
        var type = e.Type;
        try
        {
            var updatingMeter = CheckForUpdatingMeter(mvm);
            var updatingMeterVM = UpdateProgressStage.BLEDFU_FU == updatingMeter?.UpdateStage
                                      ? updatingMeter.UpdateViewModel
                                      : null;

            // A meter reconnecting right after being on a BLEDFU connection, while its tracked
            // update is in BLEDFU_FU with the same model key, is reported as DfuMode instead of a
            // plain connect.
            if (ConnectionAggregationType.FoundConnection == type && ConnectionType.BLEDFU == e.OldConnection?.ConnectionType &&
                mvm?.Model?.ModelKey == updatingMeterVM?.Model?.ModelKey)
            {
                type = ConnectionAggregationType.DfuMode;
            }
        }
        catch (Exception ex)
        {
            // Any failure during the check leaves the original event type unchanged.
            ex.ToFullExceptionString();
        }

        return Task.FromResult(type);
    }

    public Task SetUpdateStage(IMeterViewModel mvm, UpdateProgressStage stage)
    {
        var um = UpdatingMeters?.FirstOrDefault(um => um.UpdateViewModel == mvm);
        if (um is not null)
        {
            um.UpdateStage = stage;
        }

        return Task.CompletedTask;
    }

    #endregion

    #region ProjectPanel

    private int GetNextOneUpCnt()
    {
        var lenNewPrj = Resources.GIDS_newProject.Length;
        var usedValues = new List<int> { 0 };
        foreach (var pj in _projectList.Where(x => x.Name.StartsWith(Resources.GIDS_newProject)).Select(x => x.Name.Substring(lenNewPrj)))
        {
            if (int.TryParse(pj, out var cnt))
            {
                usedValues.Add(cnt);
            }
            else if (pj.Trim() == "")
            {
                usedValues.Add(1);
            }
        }

        // Slot 0 is pre-seeded so numbering starts at 1, and a bare project name with no suffix
        // counts as number 1. Example: names with suffixes "", "2" and "4" give used {0,1,2,4}, so
        // 3 is returned.
        var nextAvailableOneUp = Enumerable.Range(1, int.MaxValue).Except(usedValues).FirstOrDefault();
        return nextAvailableOneUp;
    }

    #endregion

    #region TabPanel

    private int GetNextAvailableId()
    {
        var usedIds = new List<int> { 0 };

        foreach (var tab in TabHeaderList)
        {
            if (!usedIds.Contains(tab.TabId))
            {
                usedIds.Add(tab.TabId);
            }
        }

        // Unlike project numbering this range starts at 0, but 0 is pre-seeded as used, so the
        // first tab id handed out is 1. Example: tabs with ids 1 and 2 yield 3.
        var nextAvailableId = Enumerable.Range(0, int.MaxValue).Except(usedIds).FirstOrDefault();
        return nextAvailableId;
    }
    #endregion

    private async Task<bool> CloseAllSpartans<T, M>()
        where T : ISpartanMeterViewModel<M>
        where M : class, ISpartanMeterModel
    {
        var result = true;
        // Asks only when a meter of type T is open; with none open, or after Yes closes them all,
        // the result is true, and No returns false.
        if (_meterCollection?.MeterCollection?.Where(x => x is T)?.Any() ?? false)
        {
            var dlgVM = new MessageDialogViewModel();
            dlgVM.Message = Resources.GIDS_spartansMustBeClosed
                            + Environment.NewLine
                            + Environment.NewLine
                            + Resources.GIDS_closeMetersAndProceed;
            dlgVM.Button = LDMessageBoxButton.YesNo;

            await InvokeDialog(dlgVM);

            if (LDMessageBoxResult.Yes == dlgVM.Result)
            {
                _meterCollection?.CloseAll<T>();
            }
            else
            {
                result = false;
            }
        }

        return result;
    }
}
