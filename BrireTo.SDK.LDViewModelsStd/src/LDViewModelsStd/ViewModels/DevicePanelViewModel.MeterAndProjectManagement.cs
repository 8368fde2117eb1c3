using System.Collections.ObjectModel;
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
using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.LDDialogServiceStd.ViewModels;
using BrireTo.SDK.SyleTo;
using Splat;
using ReactiveUI;
using Newtonsoft.Json.Linq;
using BrireTo.SDK.LDDialogServiceStd.Utilities;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.MimeMex.Properties;
using static BrireTo.SDK.LorvaDex.Extension.EnumExtensions;
using static BrireTo.SDK.LorvaDex.Extension.ExceptionExtensions;
using static BrireTo.SDK.LDDialogServiceStd.DialogService;
using BrireTo.SDK.LDViewModelsStd.Base;
using BrireTo.SDK.LDViewModelsStd.ViewModels.Dialogs;
using BrireTo.SDK.LDConnectionStd.Interface;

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
                RestoreMultiSelectDefaults(MultiSelectEvent.FirmwareUpdate);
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
                        RestoreMultiSelectDefaults(MultiSelectEvent.FirmwareUpdate);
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
            if (ConnectionAggregationType.FoundConnection == type && ConnectionType.DFU == e.OldConnection?.ConnectionType &&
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

    #region Messages and confirmations

    public Task<LDMessageBoxResult> ShowMessageDialog(MessageDialogViewModel mdvm)
    {
        return InvokeDialog(mdvm);
    }

    /// <summary>
    /// An empty title is replaced by one chosen from the image, as the tab view models do.
    /// </summary>
    public Task<LDMessageBoxResult> ShowMessageAsync(string title, string message,
        LDMessageBoxButton button = LDMessageBoxButton.OK, LDMessageBoxImage image = LDMessageBoxImage.Information)
    {
        if (string.IsNullOrEmpty(title))
        {
            title = image switch
            {
                LDMessageBoxImage.Error => "Error",
                LDMessageBoxImage.Question => "Question",
                LDMessageBoxImage.Warning => "Warning",
                LDMessageBoxImage.Information => "Info",
                _ => string.Empty
            };
        }
        return ShowMessageDialog(new MessageDialogViewModel { Title = title, Message = message, Button = button, Image = image });
    }

    public Task<LDMessageBoxResult> ShowInfoMessageAsync(string title, string message, LDMessageBoxButton button = LDMessageBoxButton.OK)
        => ShowMessageAsync(title, message, button, LDMessageBoxImage.Information);

    public Task<LDMessageBoxResult> ShowWarningMessageAsync(string title, string message, LDMessageBoxButton button = LDMessageBoxButton.OK)
        => ShowMessageAsync(title, message, button, LDMessageBoxImage.Warning);

    public Task<LDMessageBoxResult> ShowErrorMessageAsync(string title, string message, LDMessageBoxButton button = LDMessageBoxButton.OK)
        => ShowMessageAsync(title, message, button, LDMessageBoxImage.Error);

    /// <summary>
    /// The answer is read as the interaction's handler gives it; with no handler, or one that has
    /// not answered when Subscribe returns, the answer is false (as UpdateMeterDialogViewModel
    /// reads its own confirmation).
    /// </summary>
    private static bool AskInteraction(Interaction<string, bool> interaction, string msg)
    {
        var result = false;
        try
        {
            interaction.Handle(msg).Subscribe(b => result = b);
        }
        catch (UnhandledInteractionException<string, bool> ex)
        {
            _ = ex.ToFullExceptionString();
        }
        return result;
    }

    public bool ShowConfirmUpdateDirection(string msg) => AskInteraction(ConfirmUpdateDirection, msg);

    public bool ShowConfirmUpdateStopsMeter(string msg) => AskInteraction(ConfirmUpdateStopsMeter, msg);

    public bool ShowConfirmAgencyUpdate(string msg) => AskInteraction(ConfirmAgencyUpdate, msg);

    public bool ShowMessageNoResponse(string msg) => AskInteraction(DisplayMessageNoResponse, msg);

    public async Task<bool> ShowConfirmUpdateDfuMeter(string msg)
    {
        try
        {
            return await ConfirmUpdateDfuMeter.Handle(msg);
        }
        catch (UnhandledInteractionException<string, bool> ex)
        {
            _ = ex.ToFullExceptionString();
            return false;
        }
    }

    /// <summary>
    /// The shared open-file interaction answers when a view handles it; otherwise the dialog
    /// service shows the picker and the same view model, holding the choice, is returned.
    /// </summary>
    public async Task<OpenFileDialogViewModel> ShowOpenFileDialog(OpenFileDialogViewModel ofvm)
    {
        try
        {
            return await SharedInteractions.ShowOpenFileDialog.Handle(ofvm);
        }
        catch (UnhandledInteractionException<OpenFileDialogViewModel, OpenFileDialogViewModel>)
        {
            await InvokeFile(ofvm).ConfigureAwait(false);
            return ofvm;
        }
    }

    /// <summary>
    /// Deferred, so nothing is shown until the result is subscribed. The shared interaction shows
    /// the error when a view handles it; otherwise an error box shows the exception text.
    /// </summary>
    public IObservable<Unit> ShowUnhandledException(Exception ex)
    {
        return Observable.Defer(() => SharedInteractions.UnhandledException.Handle(ex))
            .Catch<Unit, UnhandledInteractionException<Exception, Unit>>(_ =>
                Observable.FromAsync(() => ShowErrorMessageAsync(Resources.GIDS_ERROR, ex.ToFullExceptionString()))
                    .Select(_ => Unit.Default));
    }

    #endregion Messages and confirmations

    #region Meter list membership

    /// <summary>
    /// An excluded meter is left out of the monitored endpoints and the connection service stops
    /// watching it; IncludeMeter undoes both.
    /// </summary>
    public async Task ExcludeMeter(int id)
    {
        DeviceSource?.Excluded?.Add(id);
        await _connectionService.Exclude(id).ConfigureAwait(false);
    }

    public async Task ExcludeMeter(IEnumerable<int> ids)
    {
        var list = ids.ToList();
        foreach (var id in list)
        {
            DeviceSource?.Excluded?.Add(id);
        }
        await _connectionService.Exclude(list).ConfigureAwait(false);
    }

    public async Task IncludeMeter(int id)
    {
        DeviceSource?.Excluded?.Remove(id);
        await _connectionService.Include(id).ConfigureAwait(false);
    }

    public async Task IncludeMeters(IEnumerable<int> ids)
    {
        var list = ids.ToList();
        foreach (var id in list)
        {
            DeviceSource?.Excluded?.Remove(id);
        }
        await _connectionService.Include(list).ConfigureAwait(false);
    }

    public Task QueryUdp() => _connectionService.QueryUdp();

    /// <summary>
    /// The collection that holds the meter in the panel tree: its parent, or the meters tab when
    /// it has none.
    /// </summary>
    public virtual CollectionTabViewModel GetMeterParent(IMeterViewModel mvm)
    {
        if (mvm == null)
        {
            return null;
        }
        return (mvm as ITabViewModel)?.Parent as CollectionTabViewModel ?? TabHeaderList[0];
    }

    /// <summary>
    /// Null when no view model has that id.
    /// </summary>
    public CollectionTabViewModel GetMeterParent(int meterId)
    {
        return ViewModelDictionary.TryGetValue(meterId, out IMeterViewModel mvm) ? GetMeterParent(mvm) : null;
    }

    private void RemoveFromTabHeaderList(IMeterViewModel mvm)
    {
        if (mvm is ITabViewModel tab)
        {
            GetMeterParent(mvm)?.Items.Remove(tab);
        }
    }

    /// <summary>
    /// Index -1 (or any index past the end) appends; the change runs on the UI thread.
    /// </summary>
    private Task InsertIntoTabHeaderList(IMeterViewModel mvm, IList<ITabViewModel> items, int index = -1)
    {
        return _dispatcherHelper.CheckBeginInvokeOnUi(() =>
        {
            if (mvm is not ITabViewModel tab || items == null || items.Contains(tab))
            {
                return;
            }
            if (index < 0 || index >= items.Count)
            {
                items.Add(tab);
            }
            else
            {
                items.Insert(index, tab);
            }
        });
    }

    /// <summary>
    /// A hidden meter stays known but leaves the panel and is no longer monitored.
    /// </summary>
    public void HideMeter(IMeterViewModel mvm)
    {
        if (mvm == null)
        {
            return;
        }
        var entry = DeviceSource.GetEntry(mvm.Id);
        if (entry != null)
        {
            entry.Hidden = true;
        }
        _dispatcherHelper.CheckBeginInvokeOnUi(() => RemoveFromTabHeaderList(mvm));
        _connectionService.Hide(mvm.Id).SafeFireAndForget();
    }

    /// <summary>
    /// The meter shows again in the collection of its project (the meters tab for project 0).
    /// </summary>
    public async Task UnhideMeter(int id)
    {
        var entry = DeviceSource.GetEntry(id);
        if (entry != null)
        {
            entry.Hidden = false;
        }
        await _connectionService.Unhide(id).ConfigureAwait(false);
        if (ViewModelDictionary.TryGetValue(id, out IMeterViewModel mvm))
        {
            var items = GetMeterCollectionById(entry?.ProjectId ?? 0) ?? TabHeaderList[0].Items;
            await InsertIntoTabHeaderList(mvm, items).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The meter leaves the panel and the view model list; the connection service forgets it (on mobile
    /// it removes the entry from this same store, saves and tells the monitors) before the store drops it.
    /// </summary>
    public async Task ForgetMeter(int id)
    {
        if (ViewModelDictionary.TryRemove(id, out IMeterViewModel mvm))
        {
            await _dispatcherHelper.CheckBeginInvokeOnUi(() => RemoveFromTabHeaderList(mvm)).ConfigureAwait(false);
        }
        await _connectionService.Forget(id).ConfigureAwait(false);
        var entry = DeviceSource.GetEntry(id);
        if (entry != null)
        {
            DeviceSource.Remove(entry);
        }
    }

    public void RenameDevice(int id, string newName)
    {
        var entry = DeviceSource.GetEntry(id);
        if (entry != null)
        {
            entry.Nickname = newName;
        }
        _connectionService.SetNickname(id, newName).SafeFireAndForget();
    }

    public void UpdateTCPSettings(int id, string host, ushort port, bool? secure, bool fixedSite)
    {
        _connectionService.ChangeTcpSettings(id, host, port, secure, fixedSite).SafeFireAndForget();
    }

    /// <summary>
    /// A null autoDelete keeps the entry's current delete-stale-files setting.
    /// </summary>
    public async Task SetAutoDownload(int id, DownloadEvent autoDownload, bool? autoDelete = default(bool?))
    {
        var entry = DeviceSource.GetEntry(id);
        var delete = autoDelete ?? entry?.DeleteStaleFiles ?? false;
        await _connectionService.SetAutoDownload(id, autoDownload, delete).ConfigureAwait(false);
    }

    public void ClearSelectedDevice()
    {
        SelectedDevice = null;
    }

    /// <summary>
    /// The key is the model (or header text) followed by the serial number, as the meter keys of
    /// the panel are built.
    /// </summary>
    public string CreateKey(string modelOrHdrTxt, string serNum = "")
    {
        return MeterKeyProvider.GetMeterKey(modelOrHdrTxt, serNum);
    }

    /// <summary>
    /// The connection service starts monitoring the endpoint in the given project; once the view
    /// model is there it is placed at index (-1 appends).
    /// </summary>
    public async Task InsertNewMeter(string meterName, string host, ushort port, int project = 0, int index = -1)
    {
        int id = await _connectionService.AddToMonitoring(host, port, null, project, false, meterName ?? string.Empty).ConfigureAwait(false);
        if (index >= 0 && ViewModelDictionary.TryGetValue(id, out IMeterViewModel mvm))
        {
            var items = GetMeterCollectionById(project) ?? TabHeaderList[0].Items;
            await InsertIntoTabHeaderList(mvm, items, index).ConfigureAwait(false);
        }
    }

    public async Task InsertNewMeter(AddModifyConnParams addParams, int parentId = 0)
    {
        await _connectionService.AddToMonitoring(addParams.newHost, addParams.newPort, addParams.useSecure, parentId,
            addParams.fixedSite, addParams.nickName ?? string.Empty).ConfigureAwait(false);
    }

    /// <summary>
    /// The connection dialog opens empty; an accepted endpoint is added to the given collection's
    /// project (the meters tab for none).
    /// </summary>
    public async Task AddNewTcpMeter(CollectionTabViewModel parent = null)
    {
        var dlg = await ModifyConnectionDialogViewModel.FactoryCreateAsync(this, Locator.Current.GetService<IDeviceInfoQueryService>()).ConfigureAwait(false);
        dlg.IsModifying = false;
        dlg.UseDefaultPort = true;
        if (await InvokeCustom(dlg).ConfigureAwait(false) == true)
        {
            await InsertNewMeter(new AddModifyConnParams
            {
                newHost = dlg.Host,
                newPort = dlg.Port,
                useSecure = dlg.UseSecure,
                useDefaultPort = dlg.UseDefaultPort,
                fixedSite = dlg.FixedSite,
                nickName = dlg.MeterName
            }, (parent as ProjectTabViewModel)?.Id ?? 0).ConfigureAwait(false);
        }
        dlg.Dispose();
    }

    /// <summary>
    /// The connection dialog opens on the meter's endpoint; an accepted change goes to the
    /// connection service, and a fixed-site conflict the user chose to settle removes that entry.
    /// </summary>
    public async Task ModifyConnection(MeterViewModelBase meter)
    {
        if (meter == null)
        {
            return;
        }
        var entry = DeviceSource.GetEntry(meter.Id);
        var dlg = await ModifyConnectionDialogViewModel.FactoryCreateAsync(this, Locator.Current.GetService<IDeviceInfoQueryService>()).ConfigureAwait(false);
        dlg.IsModifying = true;
        dlg.Id = meter.Id;
        dlg.Type = meter.Model?.MeterType ?? MeterType.Unknown;
        dlg.SerialNumber = meter.Model?.SerialNumber;
        dlg.MeterName = entry?.DisplayName ?? meter.HeaderText;
        dlg.Host = entry?.ActiveHost;
        dlg.Port = entry?.ActivePort ?? 0;
        dlg.UseSecure = entry?.ActiveSecure ?? false;
        dlg.FixedSite = entry?.FixedSite ?? false;
        if (await InvokeCustom(dlg).ConfigureAwait(false) == true)
        {
            if (dlg.Resolution == FixedSiteConflictResolution.RemoveOther)
            {
                var other = DeviceSource.GetNonFixedSite(dlg.Type, dlg.SerialNumber);
                if (other != null && other.Id != meter.Id)
                {
                    await ForgetMeter(other.Id).ConfigureAwait(false);
                }
            }
            else if (dlg.Resolution == FixedSiteConflictResolution.RemoveThis)
            {
                await ForgetMeter(meter.Id).ConfigureAwait(false);
                dlg.Dispose();
                return;
            }
            UpdateTCPSettings(meter.Id, dlg.Host, dlg.Port, dlg.UseSecure, dlg.FixedSite);
        }
        dlg.Dispose();
    }

    /// <summary>
    /// The hidden meters are listed; those picked are shown again, or forgotten when the dialog's
    /// forget option is set.
    /// </summary>
    public async Task DoUnhideForget()
    {
        var hidden = DeviceSource.GetEntries().Where(e => e.Hidden).ToList();
        var dlg = new UnhideMeterDialogViewModel(hidden);
        if (await InvokeCustom(dlg).ConfigureAwait(false) == true)
        {
            foreach (var entry in dlg.SelectedItems.ToList())
            {
                if (dlg.ForgetMeter)
                {
                    await ForgetMeter(entry.Id).ConfigureAwait(false);
                }
                else
                {
                    await UnhideMeter(entry.Id).ConfigureAwait(false);
                }
            }
        }
        dlg.Dispose();
    }

    /// <summary>
    /// Every meter of the type is sent the credentials; the result holds each meter's answer by id.
    /// </summary>
    public async Task<JObject> LoginAll(JObject cred, MeterType type)
    {
        var result = new JObject();
        foreach (var mvm in ViewModelDictionary.Values.Where(m => m.Model?.MeterType == type).ToList())
        {
            using var resp = await mvm.Model.SendLoginCredentials(cred).ConfigureAwait(false);
            result[mvm.Id.ToString()] = resp?.Success == true ? "Success" : "Failed";
        }
        return result;
    }

    /// <summary>
    /// The meter id is the first run of digits in the message; -1 when there is none.
    /// </summary>
    public int GetIdFromMsg(string msg)
    {
        var digits = new string((msg ?? string.Empty).SkipWhile(c => !char.IsDigit(c)).TakeWhile(char.IsDigit).ToArray());
        return int.TryParse(digits, out int id) ? id : -1;
    }

    /// <summary>
    /// Meters ticked in the multi-select column.
    /// </summary>
    private List<IMeterViewModel> GetSelectedMeters() =>
        ViewModelDictionary.Values.Where(m => m.IsMultiSelectChecked && m.IsMultiSelectCheckVisible).ToList();

    public void GetListOfSelectedMeters(List<string> listOfMeters)
    {
        listOfMeters.AddRange(GetSelectedMeters().Select(m => m.HeaderText));
    }

    /// <summary>
    /// Runs job on each selected 831C but the source in the background; sendKeyAndState gets the
    /// meter's id as key, first with its start state, then with its result. The returned object
    /// lists the meters started.
    /// </summary>
    private JObject RunOnSelectedMeters(Action<string, string, bool> sendKeyAndState, IMeterViewModel source,
        Func<M831CMeterViewModel, Task<JObject>> job)
    {
        var meters = GetSelectedMeters().OfType<M831CMeterViewModel>().Where(m => !ReferenceEquals(m, source)).ToList();
        foreach (var vm in meters)
        {
            var key = vm.Id.ToString();
            sendKeyAndState?.Invoke(key, new JObject { ["Meter"] = vm.HeaderText }.ToString(Newtonsoft.Json.Formatting.None), false);
            Task.Run(async () =>
            {
                JObject res;
                try
                {
                    res = await job(vm).ConfigureAwait(false) ?? new JObject { ["Result"] = "Failed" };
                }
                catch (Exception ex)
                {
                    res = new JObject { ["Result"] = "Failed", ["Message"] = ex.Message };
                }
                sendKeyAndState?.Invoke(key, res.ToString(Newtonsoft.Json.Formatting.None), true);
            }).SafeFireAndForget();
        }
        return new JObject
        {
            ["Result"] = meters.Count > 0 ? "Success" : "Failed",
            ["Meters"] = new JArray(meters.Select(m => m.Id))
        };
    }

    public JObject CrudUserToSelectedMeters(Action<string, string, bool> sendKeyAndState, JObject userInfo, string cmd) =>
        RunOnSelectedMeters(sendKeyAndState, null, vm => vm.CrudUser(userInfo, cmd));

    /// <summary>
    /// schedEn is the source meter's scheduling-enable bits; no writer for that setting is held
    /// here, so only the database goes across.
    /// </summary>
    public JObject CopyDatabaseToSelectedMeters(Action<string, string, bool> sendKeyAndState, string filePath, int schedEn,
        IMeterViewModel source) =>
        RunOnSelectedMeters(sendKeyAndState, source, vm => vm.CopyDatabaseToMeter(filePath));

    public async Task<string> PickDatabaseFileToCopy()
    {
        var dlg = new OpenFileDialogViewModel
        {
            Filter = "Database (*.lddb)|*.lddb",
            DefaultExt = ".lddb"
        };
        return await InvokeFile(dlg).ConfigureAwait(false) == true
            ? dlg.FileName ?? dlg.FilePath ?? string.Empty
            : string.Empty;
    }

    public async Task<JObject> UploadDatabaseWithFilePick(Action<string, string, bool> sendKeyAndState)
    {
        var filePath = await PickDatabaseFileToCopy().ConfigureAwait(false);
        return string.IsNullOrEmpty(filePath)
            ? new JObject { ["Result"] = "Canceled" }
            : CopyDatabaseToSelectedMeters(sendKeyAndState, filePath, 0, null);
    }

    #endregion Meter list membership

    #region Updating meters

    /// <summary>
    /// The meter joins the list of meters being updated, which raises IsAnyMeterUpdateInProgress.
    /// </summary>
    public Task AddUpdatingMeter(UpdateMeter updateMeter)
    {
        if (updateMeter != null && !UpdatingMeters.Contains(updateMeter))
        {
            UpdatingMeters.Add(updateMeter);
        }
        IsAnyMeterUpdateInProgress = UpdatingMeters.Any();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Asks the main window to close the meter's tab; quietly closes it without asking the user.
    /// </summary>
    public void SendCloseMeterTab(IMeterViewModel mvm, bool quietly = false)
    {
        WeakReferenceMessenger.Default.Send(new MessagePayload(quietly ? Messages.CloseMeterTabQuietly : Messages.CloseMeterTab, mvm));
    }

    private static string GetMultiMeterFirmwareUpdateKey(IMeterViewModel mvm) => mvm?.Model?.ModelKey ?? string.Empty;

    /// <summary>
    /// True while a multi-meter firmware batch runs and this meter is part of it.
    /// </summary>
    public bool IsMultiMeterFirmwareUpdateActiveFor(IMeterViewModel mvm)
    {
        lock (_multiMeterFirmwareUpdateBatchLock)
        {
            return _multiMeterFirmwareUpdateBatchActive
                && _multiMeterFirmwareUpdateBatchResults.ContainsKey(GetMultiMeterFirmwareUpdateKey(mvm));
        }
    }

    /// <summary>
    /// A meter in a running batch reports its result in the batch summary, not in its own dialog.
    /// </summary>
    private bool ShouldSuppressMultiMeterFirmwareUpdateDialog(IMeterViewModel mvm) => IsMultiMeterFirmwareUpdateActiveFor(mvm);

    /// <summary>
    /// The first completed result of a meter is kept; later reports for it change nothing.
    /// </summary>
    private void RecordMultiMeterFirmwareUpdateResult(IMeterViewModel mvm, bool success, string message, UpdateMeter updated)
    {
        var key = GetMultiMeterFirmwareUpdateKey(mvm);
        lock (_multiMeterFirmwareUpdateBatchLock)
        {
            if (!_multiMeterFirmwareUpdateBatchResults.TryGetValue(key, out var result))
            {
                result = new MultiMeterFirmwareUpdateResult();
                _multiMeterFirmwareUpdateBatchResults[key] = result;
            }
            if (result.Completed)
            {
                return;
            }
            result.Meter = mvm;
            result.Completed = true;
            result.Success = success;
            result.Message = message ?? string.Empty;
            result.ModelName = GetMultiMeterFirmwareUpdateModelName(mvm);
            result.SerialNumber = mvm?.Model?.SerialNumber ?? updated?.SerialNumber ?? string.Empty;
            result.FromVersion = FirstNonEmpty(result.FromVersion, updated?.OldVersion);
            result.ToVersion = FirstNonEmpty(result.ToVersion, updated?.NewVersion);
        }
    }

    private MultiMeterFirmwareUpdateResult GetMultiMeterFirmwareUpdateResult(IMeterViewModel mvm)
    {
        lock (_multiMeterFirmwareUpdateBatchLock)
        {
            return _multiMeterFirmwareUpdateBatchResults.TryGetValue(GetMultiMeterFirmwareUpdateKey(mvm), out var result) ? result : null;
        }
    }

    #endregion Updating meters

    #region Projects

    /// <summary>
    /// Keeps the saved entry in step with the project tab: its name, expansion and parent project.
    /// </summary>
    public void UpdateProjectEntry(ProjectTabViewModel project)
    {
        var entry = project == null ? null : GetProject(project.Id);
        if (entry == null)
        {
            return;
        }
        entry.Name = project.HeaderText;
        entry.IsExpanded = project.IsExpanded;
        entry.ParentId = (project.Parent as ProjectTabViewModel)?.Id ?? 0;
        _projectList.WriteAsJson(ProjectSource);
    }

    public void RenameProject(ProjectTabViewModel project, string newName)
    {
        var entry = project == null ? null : GetProject(project.Id);
        if (entry == null)
        {
            return;
        }
        entry.Name = newName;
        _projectList.WriteAsJson(ProjectSource);
    }

    /// <summary>
    /// The project leaves the panel and the saved list; the meters it held go back to the meters
    /// tab, so none is lost with it.
    /// </summary>
    public async Task RemoveProject(ProjectTabViewModel project)
    {
        if (project == null)
        {
            return;
        }
        var meters = project.Items.OfType<IMeterViewModel>().ToList();
        foreach (var mvm in meters)
        {
            var entry = DeviceSource.GetEntry(mvm.Id);
            if (entry != null)
            {
                entry.ProjectId = 0;
            }
            await _connectionService.MoveItem(mvm.Id, 0, -1).ConfigureAwait(false);
        }
        await _dispatcherHelper.CheckBeginInvokeOnUi(() =>
        {
            foreach (var mvm in meters)
            {
                project.Items.Remove(mvm);
                mvm.Parent = TabHeaderList[0];
                TabHeaderList[0].Items.Add(mvm);
            }
            (project.Parent as CollectionTabViewModel ?? TabHeaderList[1]).Items.Remove(project);
        }).ConfigureAwait(false);
        _projectList.RemoveAll(p => p.Id == project.Id);
        _projectList.WriteAsJson(ProjectSource);
    }

    /// <summary>
    /// A new project is named after the next free number and goes under parent when it is a
    /// project, else at the top of the projects tab; it is saved straight away.
    /// </summary>
    public async Task AddNewProject(CollectionTabViewModel parent = null)
    {
        var parentProject = parent as ProjectTabViewModel;
        int id = (_projectList.Count == 0 ? 0 : _projectList.Max(p => p.Id)) + 1;
        var entry = new ProjectEntry { Id = id, ParentId = parentProject?.Id ?? 0, Name = $"Project {id}" };
        _projectList.Add(entry);
        _projectList.WriteAsJson(ProjectSource);
        var target = (CollectionTabViewModel)parentProject ?? TabHeaderList[1];
        await _dispatcherHelper.CheckBeginInvokeOnUi(() => target.InsertItem(CreateProject(entry).Item2, int.MaxValue)).ConfigureAwait(false);
    }

    #endregion Projects

    #region Moving items

    /// <summary>
    /// Dropped on a collection, the meter goes to its end; dropped on a meter, it goes just before
    /// that meter in the same collection. The known-meter list follows with the meter's project
    /// (0 for the meters tab).
    /// </summary>
    public void MoveMeter(ITabViewModel sourceVm, ITabViewModel targetVm)
    {
        if (sourceVm is not IMeterViewModel mvm || targetVm == null || sourceVm == targetVm)
        {
            return;
        }
        var targetCollection = targetVm as CollectionTabViewModel ?? targetVm.Parent as CollectionTabViewModel ?? TabHeaderList[0];
        var projectId = targetCollection is ProjectTabViewModel ? targetCollection.Id : 0;
        var targetId = targetVm is IMeterViewModel ? targetVm.Id : -1;

        GetMeterParent(mvm)?.Items.Remove(sourceVm);
        var index = targetId >= 0 ? targetCollection.Items.IndexOf(targetVm) : -1;
        if (index < 0)
        {
            targetCollection.Items.Add(sourceVm);
        }
        else
        {
            targetCollection.Items.Insert(index, sourceVm);
        }
        sourceVm.Parent = targetCollection;

        var entry = DeviceSource.GetEntry(mvm.Id);
        if (entry != null)
        {
            entry.ProjectId = projectId;
        }
        _connectionService.MoveItem(mvm.Id, projectId, targetId).SafeFireAndForget();
    }

    /// <summary>
    /// With insideIfPossible and a project as target, the project becomes the target's last child;
    /// otherwise it is placed just before the target in the target's collection. The saved
    /// project list is rewritten in the new order.
    /// </summary>
    public void MoveProject(IProjectViewModel sourceVm, ITabViewModel targetVm, bool insideIfPossible)
    {
        if (sourceVm is not ProjectTabViewModel project || targetVm == null || sourceVm == targetVm)
        {
            return;
        }
        var inside = insideIfPossible && targetVm is ProjectTabViewModel;
        var targetCollection = inside
            ? (CollectionTabViewModel)targetVm
            : targetVm.Parent as CollectionTabViewModel ?? TabHeaderList[1];

        (project.Parent as CollectionTabViewModel ?? TabHeaderList[1]).Items.Remove(project);
        var index = inside ? -1 : targetCollection.Items.IndexOf(targetVm);
        if (index < 0)
        {
            targetCollection.Items.Add(project);
        }
        else
        {
            targetCollection.Items.Insert(index, project);
        }
        project.Parent = targetCollection;

        UpdateProjectEntry(project);
        UpdateProjectList(targetCollection);
    }

    #endregion Moving items

    /// <summary>
    /// Stores a collection's new order: the saved project list follows the project tabs, and each
    /// meter is placed in the known-meter list just before the meter that now follows it.
    /// </summary>
    private async Task WriteSorting(CollectionTabViewModel vm)
    {
        if (vm == null)
        {
            return;
        }
        UpdateProjectList(vm);
        var projectId = vm is ProjectTabViewModel ? vm.Id : 0;
        var meters = vm.Items.OfType<IMeterViewModel>().ToList();
        for (int i = meters.Count - 2; i >= 0; i--)
        {
            await _connectionService.MoveItem(meters[i].Id, projectId, meters[i + 1].Id).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Empties the meters tab and the projects tab; on first use it creates them (meters first,
    /// projects second).
    /// </summary>
    private async Task RemoveAllFromTabHeaderList()
    {
        if (TabHeaderList == null || TabHeaderList.Count < 2)
        {
            var meters = (CollectionTabViewModel)await CollectionTabViewModel.FactoryCreateAsync(this);
            var projects = (CollectionTabViewModel)await CollectionTabViewModel.FactoryCreateAsync(this);
            await _dispatcherHelper.CheckBeginInvokeOnUi(() => TabHeaderList = new ObservableCollection<CollectionTabViewModel> { meters, projects });
            return;
        }
        await _dispatcherHelper.CheckBeginInvokeOnUi(() =>
        {
            foreach (var tab in TabHeaderList)
            {
                tab.Items.Clear();
            }
        });
    }

    /// <summary>
    /// Rebuilds the project tabs from the saved project list, then moves each meter whose known
    /// entry names a project from the meters tab into that project.
    /// </summary>
    private async Task RestoreProjects()
    {
        ProjectSource ??= _dataStoreProvider?.Misc("projectList.json");
        _projectList = new List<ProjectEntry>();
        try
        {
            string json = ProjectSource?.Read();
            if (!string.IsNullOrWhiteSpace(json))
            {
                _projectList = JArray.Parse(json).ToObject<List<ProjectEntry>>() ?? _projectList;
            }
        }
        catch (Exception ex)
        {
            ex.ToFullExceptionString();
        }

        var projects = TabHeaderList[1];
        await _dispatcherHelper.CheckBeginInvokeOnUi(() =>
        {
            // Parents come before their children in the saved order, so each ParentId is found.
            foreach (var p in _projectList)
            {
                projects.InsertItem(CreateProject(p).Item2, int.MaxValue);
            }
            foreach (var mvm in ViewModelDictionary.Values)
            {
                int projectId = DeviceSource?.GetEntry(mvm.Id)?.ProjectId ?? 0;
                if (projectId != 0 && mvm is ITabViewModel tab && projects.FindItem(projectId) is CollectionTabViewModel project && tab.Parent != project)
                {
                    RemoveFromTabHeaderList(mvm);
                    tab.Parent = project;
                    project.Items.Add(tab);
                }
            }
        });
    }

    /// <summary>
    /// Every meter view model follows the panel's status-update switch.
    /// </summary>
    private void SetDoStatusUpdates(bool doStatusUpdates)
    {
        foreach (var mvm in ViewModelDictionary.Values)
        {
            mvm.DoStatusUpdate = doStatusUpdates;
        }
    }

    /// <summary>
    /// A temporary meter view model (one made only for a recovery update) is deactivated and
    /// disposed; it never entered the panel.
    /// </summary>
    private void CleanUpVmEntity(IMeterViewModel vm)
    {
        if (vm == null)
        {
            return;
        }
        vm.Activator?.Deactivate();
        (vm as IDisposable)?.Dispose();
    }
}
