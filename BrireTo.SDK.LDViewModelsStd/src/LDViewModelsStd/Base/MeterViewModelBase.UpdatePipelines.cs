/*
 * Builds, on each activation of the meter view model, the commands and reactive subscriptions that
 * drive firmware, options and IntEt updates, periodic status polling and unbundle progress. The
 * commands are created first and announced through property-change notifications, and their
 * exceptions are merged into one handler. Two shared boolean streams, CheckStatusUpdate and
 * CheckUnbundleUpdate, set the command guards and then start or stop polling and unbundling. Other
 * subscriptions copy model state into view-model properties, write the polling interval to the
 * cache, parse status and panel JSON, and recompute update availability. Everything attached with
 * DisposeWith(d) is released on deactivation, and the serial disposables are created last, after
 * all pipelines exist.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using BrireTo.SDK.LorvaDex;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Models;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.SyleTo;
using BrireTo.SDK.LDViewModelsStd.Interface;
using NodaTime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using Splat;
using static BrireTo.SDK.LorvaDex.Core.SlmConstants;
using static BrireTo.SDK.LDDialogServiceStd.DialogService;

namespace BrireTo.SDK.LDViewModelsStd.Base
{
    /// <summary>
    /// Base View model for connection meter. This class provide common functionality for the
    /// derived view models.
    /// </summary>
    public abstract partial class MeterViewModelBase : TabViewModelBase, IMeterViewModel
    {
        /// <summary>
        /// Wires the update and status pipelines on each activation; registered by InitializeAsync.
        /// </summary>
        private void RegisterUpdatePipelines()
        {
            // WhenActivated runs this async lambda on every activation, and everything added to d
            // is disposed on deactivation. Commands and subscriptions are therefore rebuilt each
            // time rather than carried over.
            this.WhenActivated(async (CompositeDisposable d) =>
            {
                try
                {
                    // Each command takes its guard observable as it is at creation, so the Can...
                    // property must already hold the stream the command should follow when this
                    // line runs.
                    _updateFirmwareCommand = ReactiveCommand.CreateFromObservable(OnFirmwareUpdate, CanUpdateFirmware)
                        .DisposeWith(d);

                    _updateOptionsCommand = ReactiveCommand.CreateFromObservable(OnOptionsUpdate, CanUpdateOptions)
                        .DisposeWith(d);

                    _updateIntEtCommand = ReactiveCommand.CreateFromObservable(OnIntEtUpdate, CanUpdateIntEt)
                        .DisposeWith(d);

                    _startStatusUpdateCommand = ReactiveCommand.CreateFromObservable(OnStartStatusUpdate, CanStartStatusUpdate)
                        .DisposeWith(d);

                    _stopStatusUpdateCommand = ReactiveCommand.CreateFromObservable(OnStopStatusUpdate, CanStopStatusUpdate)
                        .DisposeWith(d);

                    _startUnbundleUpdateCommand = ReactiveCommand.CreateFromObservable(OnStartUnbundleUpdate, CanStartUnbundleUpdate)
                        .DisposeWith(d);

                    // Stop is allowed only while the start command is executing. This line must
                    // come after the start command is created, otherwise IsExecuting is read from
                    // a null command, and before the stop command, which takes it as its guard.
                    CanStopUnbundleUpdate = this.StartUnbundleUpdateCommand.IsExecuting;

                    _stopUnbundleUpdateCommand = ReactiveCommand.CreateFromObservable(OnStopUnbundleUpdate, CanStopUnbundleUpdate)
                        .DisposeWith(d);
                    // The backing fields are assigned directly rather than through setters, so
                    // these notifications are what make bindings pick up the new command
                    // instances.
                    this.RaisePropertyChanged(nameof(UpdateFirmwareCommand));
                    this.RaisePropertyChanged(nameof(UpdateOptionsCommand));
                    this.RaisePropertyChanged(nameof(UpdateIntEtCommand));
                    this.RaisePropertyChanged(nameof(StartStatusUpdateCommand));
                    this.RaisePropertyChanged(nameof(StopStatusUpdateCommand));
                    this.RaisePropertyChanged(nameof(StartUnbundleUpdateCommand));
                    this.RaisePropertyChanged(nameof(StopUnbundleUpdateCommand));

                    // Subscribing to ThrownExceptions routes every command failure into
                    // ShowReactiveUnhandledException instead of ReactiveUI's default handler.
                    // SelectMany runs each returned observable.
                    Observable.Merge(
                        _updateFirmwareCommand.ThrownExceptions,
                        _updateOptionsCommand.ThrownExceptions,
                        _updateIntEtCommand.ThrownExceptions,
                        _startStatusUpdateCommand.ThrownExceptions,
                        _stopStatusUpdateCommand.ThrownExceptions,
                        _startUnbundleUpdateCommand.ThrownExceptions,
                        _stopUnbundleUpdateCommand.ThrownExceptions)
                         .Do(ex => { })
                         .SelectMany(ShowReactiveUnhandledException)
                         .Subscribe()
                         .DisposeWith(d);

                    #region Status update setting
                    // When the cache is null, the null-conditional gives null and the defaults
                    // apply: polling enabled and an interval of 2 seconds.
                    var enabled = _cache?.Get("Options", "StatusUpdateEnabled", true) ?? true;
                    var time = _cache?.Get("Options", "StatusInterval", 2) ?? 2;
                    IsStatusUpdateEnabled = enabled;
                    // The cache stores seconds, while StatusInterval holds the value after
                    // conversion by ConvertSecondsToMilliSeconds.
                    StatusInterval = (int)TaldeFen.ConvertSecondsToMilliSeconds(time);
                    #endregion

                    #region Top level status fields from IsOnLine, IsActive, IsBleConnection
                    // Any change to these three flags builds a setup observable. Concat runs each
                    // one only after the previous one completes, so setups never overlap.
                    this.WhenAnyValue(x => x.IsOnline,
                                      x => x.IsActive,
                                      x => x.Model.IsBleConnection)
                        .Select(InvokeSetupStatusInfoManager)
                        .Concat()
                        .Subscribe()
                        .DisposeWith(d);
                    #endregion

                    #region Status udpate state machine
                    // Polling is allowed only when the meter is online, polling is requested and
                    // enabled, and neither an update nor the live data loop is running. For
                    // example, if the live data loop is running and every other flag allows
                    // polling, the result is false. DistinctUntilChanged stops repeated equal
                    // results from re-triggering start or stop. Publish().RefCount() shares one
                    // upstream subscription among the subscribers below.
                    CheckStatusUpdate = this.WhenAnyValue(x => x.IsOnline, x => x.DoStatusUpdate,
                                                                    x => x.IsStatusUpdateEnabled,
                                                                    x => x.IsUpdateInProgress,
                                                                    x => x.Model.IsLiveDataLoopRunning,
                                                                    (a, b, c, e, f) =>
                                                                        a && b && c && !e && !f)
                                                                    .DistinctUntilChanged()
                                                                    .Do(y => { })
                                                                    .Publish()
                                                                    .RefCount();

                    // This subscription is made before the invoke pipelines, so the start guard is
                    // updated for each value before those pipelines act on it.
                    CheckStatusUpdate
                        .Subscribe(SetCanStartStatusUpdate)
                        .DisposeWith(d);

                    // The stop guard follows IsStatusUpdateActive, so stopping is possible only
                    // while polling is active.
                    this.WhenAnyValue(x => x.IsStatusUpdateActive)
                        .Subscribe(SetCanStopStatusUpdate);

                    // WhenAnyObservable follows the CheckStatusUpdate property, so it switches to
                    // whichever stream is currently assigned. A true value starts polling, and
                    // InvokeCommand checks the guard before it executes.
                    this.WhenAnyObservable(x => x.CheckStatusUpdate)
                                            .Where(y => y)
                                            .Do(s => { })
                                            .Select(_ =>  Unit.Default)
                                            .InvokeCommand(StartStatusUpdateCommand)
                                            .DisposeWith(d);

                    // A false value from the same stream stops polling.
                    this.WhenAnyObservable(x => x.CheckStatusUpdate)
                                            .Where(y => !y)
                                            .Do(s => { })
                                            .Select(_ => Unit.Default)
                                            .InvokeCommand(StopStatusUpdateCommand)
                                            .DisposeWith(d);
                    #endregion

                    #region Unbundle update state machine

                    // Unbundle tracking runs only while progress is shown, unbundling is active
                    // and an update is in progress. If any of these becomes false, the stop
                    // pipeline below runs.
                    CheckUnbundleUpdate = this.WhenAnyValue(x => x.ShowUnbundleProgress,
                                                                        x => x.IsUnbundleUpdateActive,
                                                                        x => x.IsUpdateInProgress,
                                                                        (x, y, z) => x && y && z)
                                                                        .DistinctUntilChanged()
                                                                        .Do(y => { })
                                                                        .Publish()
                                                                        .RefCount();
                    CheckUnbundleUpdate
                        .Subscribe(SetCanStartUnbundleUpdate)
                        .DisposeWith(d);

                    // A true value starts unbundle tracking through its command. The guard
                    // subscription above is made earlier, so it is set first.
                    this.WhenAnyObservable(x => x.CheckUnbundleUpdate)
                                            .Where(y => y)
                                            .Do(s => { })
                                            .Select(_ => Unit.Default)
                                            .InvokeCommand(StartUnbundleUpdateCommand)
                                            .DisposeWith(d);

                    // A false value stops unbundle tracking. Its guard is the start command's
                    // IsExecuting stream.
                    this.WhenAnyObservable(x => x.CheckUnbundleUpdate)
                                            .Where(y => !y)
                                            .Do(s => { })
                                            .Select(_ => Unit.Default)
                                            .InvokeCommand(StopUnbundleUpdateCommand)
                                            .DisposeWith(d);
                    #endregion

                    // Each interval change is written back to the cache. Concat completes each
                    // write before the next one starts, so the cache ends up with the latest
                    // value.
                    this.WhenAnyValue(x => x.StatusInterval)
                        .Select(x => StatusIntervalSubject.Write(this))
                        .Concat()
                        .Subscribe()
                        .DisposeWith(d);

                    // Null status JSON is skipped. Each non-null document is parsed and checked in
                    // arrival order.
                    this.WhenAnyValue(x => x.Model.StatusJson)
                        .Where(y => y != null)
                        .Select(ParseJsonAndCheckAuthLevel)
                        .Concat()
                        .Subscribe()
                        .DisposeWith(d);

                    // Panel info is handled the same way, except that parsing resets
                    // authentication instead of checking it.
                    this.WhenAnyValue(x => x.Model.PanelInfoJson)
                        .Where(y => y != null)
                        .Select(ParseJsonResetAuth)
                        .Concat()
                        .Subscribe()
                        .DisposeWith(d);

                    // The meter counts as online whenever its connection is not an
                    // OfflineConnection. A null connection also yields true.
                    this.WhenAnyValue(x => x.Model.Connection)
                        .Select(y => y is not OfflineConnection)
                        .Do(s => { })
                        .Subscribe(SetOnline)
                        .DisposeWith(d);

                    this.WhenAnyValue(x => x.Model.SuspendStatus)
                        .Select(x => IsSelected & x)
                        .Subscribe()
                        .DisposeWith(d);

                    // Each new download timestamp is checked by CheckDownloading, and the results
                    // are applied in order to the downloading state.
                    this.WhenAnyValue(x => x.LastDownloadTimeStamp)
                        .Select(CheckDownloading)
                        .Concat()
                        .Subscribe(SetDownloading)
                        .DisposeWith(d);

                    // A command that is null contributes a constant false, so the merge still
                    // works if a command was never created.
                    Observable.Merge(
                        UpdateFirmwareCommand?.IsExecuting ?? Observable.Return(false),
                        UpdateOptionsCommand?.IsExecuting ?? Observable.Return(false),
                        UpdateIntEtCommand?.IsExecuting ?? Observable.Return(false))
                        .Subscribe(AnyUpdateExecuting)
                        .DisposeWith(d);

                    NoUpdateExecuting = AnyUpdateExecuting.Select(ae => !ae);

                    // The event observable is cold. The handler is attached when a subscriber
                    // arrives and detached when that subscription is disposed.
                    _updateProgressObservable = Observable.FromEventPattern<ProgressEventArgs>(
                        AttachToUpdateProgress,
                        DetachFromUpdateProgress);

                    // Each change to firmware availability subscribes to the current
                    // CanUpdateFirmware stream. Values are moved to the main thread before the
                    // handler runs, because it changes UI-bound state.
                    this.WhenAnyValue(x => x.FirmwareUpdateAvailable)
                        .Select(x => this.WhenAnyObservable(y => y.CanUpdateFirmware))
                        .Concat()
                        .ObserveOn(RxApp.MainThreadScheduler)
                        .Subscribe(HandleFirmwareUpdateAvailableChanged)
                        .DisposeWith(d);

                    this.WhenAnyObservable(x => x.CanUpdateFirmware)
                        .Do(y => { })
                        .Subscribe()
                        .DisposeWith(d);

                    // Options availability is wired the same way as firmware availability.
                    this.WhenAnyValue(x => x.OptionsUpdateAvailable)
                        .Select(x => this.WhenAnyObservable(y => y.CanUpdateOptions))
                        .Concat()
                        .ObserveOn(RxApp.MainThreadScheduler)
                        .Subscribe(HandleOptionsUpdateAvailableChanged)
                        .DisposeWith(d);

                    this.WhenAnyObservable(x => x.CanUpdateOptions)
                        .Do(y => { })
                        .Subscribe()
                        .DisposeWith(d);

                    // IntEt has no separate guard lookup. The availability value itself is wrapped
                    // as a one-value observable and handed to SetCanUpdateIntEt.
                    this.WhenAnyValue(x => x.IntEtUpdateAvailable)
                        .Select(y => Observable.Return(y))
                        .ObserveOn(RxApp.MainThreadScheduler)
                        .Subscribe(SetCanUpdateIntEt)
                        .DisposeWith(d);

                    this.WhenAnyObservable(x => x.CanUpdateIntEt)
                        .Do(y => { })
                        .Subscribe()
                        .DisposeWith(d);


                    // The container interval is in seconds. Values of zero or below are ignored,
                    // so a shared zero never overwrites the meter's interval; positive values are
                    // converted before SetInterval.
                    this.WhenAnyValue(x => x.Container.StatusInterval)
                        .Where(y => y > 0)
                        .Select(y => (int)TaldeFen.ConvertSecondsToMilliSeconds(y))
                        .Do((int s) => { })
                        .Subscribe(SetInterval)
                        .DisposeWith(d);

                    #region Unbundle Progress
                    // Only the None view hides the progress panel. Other views leave its
                    // visibility to their own code.
                    this.WhenAnyValue(x => x.UpdateView)
                        .Select(y => y == UpdateProgressView.None)
                        .Subscribe(HandleNoneUpdateView)
                        .DisposeWith(d);


                    // These subscriptions copy the unbundle progress properties into the general
                    // progress display setters: message, bar value, rate and visibility.
                    this.WhenAnyValue(x => x.UnbundleProgressMessage)
                        .Subscribe(SetProgressMessage)
                        .DisposeWith(d);

                    this.WhenAnyValue(x => x.UnbundleProgressBar)
                        .Subscribe(SetProgressValue)
                        .DisposeWith(d);

                    this.WhenAnyValue(x => x.UnbundleProgressSpeed)
                        .Subscribe(SetProgressRate)
                        .DisposeWith(d);

                    this.WhenAnyValue(x => x.UnbundleProgressVisibility)
                        .Subscribe(SetProgressBarVisibility)
                        .DisposeWith(d);

                    this.WhenAnyValue(x => x.ResultMessage)
                        .Subscribe(SetUpdateProgressMessage)
                        .DisposeWith(d);

                    this.WhenAnyValue(x => x.UpdateMessage)
                        .DistinctUntilChanged()
                        .Do(y => { })
                        .Subscribe();

                    this.WhenAnyValue(x => x.HasGoneOffline)
                        .DistinctUntilChanged()
                        .Do(y => { })
                        .Subscribe();


                    #endregion

                    #region Update progress bar
                    // Each distinct update bar value is handled by InvokeOnUpdateBarChanged.
                    // Concat keeps these handlers in value order.
                    this.WhenAnyValue(x => x.UpdateBar)
                        .DistinctUntilChanged()
                        .Do(y => { })
                        .Select(InvokeOnUpdateBarChanged)
                        .Concat()
                        .Subscribe()
                        .DisposeWith(d);
                    #endregion

                    #region Observable
                    // Fires when the connection type or any of the container's multi-select
                    // settings changes. Equal combinations are filtered out.
                    var firmwareObs = this.WhenAnyValue(
                        x => x.Model.Connection.ConnectionType, x => x.Container.IsMultiSelectColumnVisible, x => x.Container.MultiSelectMeterType, x => x.Container.MultiSelectEvent,
                            (x, y, m, n) => new { ct = x, isColumnVisible = y, mt = m, e = n })
                        .DistinctUntilChanged()
                        .ToSignal();

                    // Fires when the user, authentication, online state or parent expansion
                    // changes.
                    var globalObs = this.WhenAnyValue(
                        x => x.UserInfo, x => x.IsAuthenticated, x => x.IsOnline, x => x.IsParentExpanded,
                            (x, y, z, r) => new { userinfo = x, isAuthenitcated = y, isOnline = z, isParentExpanded = r })
                            .DistinctUntilChanged()
                            .ToSignal();

                    // Either signal recomputes multi-select check visibility. Concat runs one
                    // computation at a time, in signal order.
                    Observable.Merge(firmwareObs, globalObs)
                        .Select(InvokeSetMultiSelectCheckVisibilityAsync)
                        .Concat()
                        .Subscribe()
                        .DisposeWith(d);

                    // SetUserInfo is called as a side effect of Select for each login user value,
                    // so the trailing Subscribe is what makes it run.
                    this.WhenAnyValue(x => x.Model.Connection.LoginUserInfo)
                        .Select(SetUserInfo)
                        .Subscribe()
                        .DisposeWith(d);


                    // Shared so that every listener to UserInfoChanged uses one WhenAnyValue
                    // subscription while at least one is attached.
                    this.UserInfoChanged = this.WhenAnyValue(x => x.UserInfo)
                                                    .Publish()
                                                    .RefCount();

                    this.WhenAnyValue(x => x.AutoDownload, x => x.Container.AutoDownloadDefault)
                        .Subscribe(OnAutoDownloadChanged)
                        .DisposeWith(d);

                    // Buffer(2, 1) pairs each distinct stage with the one before it. Stages A, B,
                    // C give [A,B] and then [B,C], so OnUpdateStageChanged sees transitions, and
                    // the first stage alone yields nothing until a second arrives.
                    this.WhenAnyValue(x => x.UpdateStage)
                        .DistinctUntilChanged()
                        .Buffer(2, 1)
                        .Do(b => { })
                        .Select(OnUpdateStageChanged)
                        .Concat()
                        .Subscribe()
                        .DisposeWith(d);


                    // A change to any of these six values recomputes update availability.
                    // Including the kind of update in progress and other meters' progress means
                    // availability also reacts to updates on other meters.
                    var updateObservable = new[]
                            {
                            this.WhenAnyValue(x => x.IsOnline, x => x.Model.IsBleConnection, x => x.IsFirmwareAgencyApproved, x => x.IsUpdateInProgress, x => x.InProgressUpdateKind, x=>x.IsAnyMeterUpdateInProgress,(w, x, y, z, r, s) => new { isOnline = w, isbleconnected = x, isFirmwareAgencyApproved = y, isUpdateInProgress = z, whichUpdate = r, isAnyMeterInProgress = s }).DistinctUntilChanged().ToSignal()
                    };

                    // FromAsync defers each SetUpdateAvailability call until Concat subscribes to
                    // it, so calls run one at a time and never overlap.
                    Observable.Merge(updateObservable)
                                    .Select(_ => Observable.FromAsync(() => SetUpdateAvailability()))
                                    .Concat()
                                    .Subscribe()
                                    .DisposeWith(d);

                    // The model's approval flag is mapped to an agency type: LDA when approved and
                    // None otherwise.
                    this.WhenAnyValue(x => x.Model.IsFirmwareAgencyApproved)
                        .Subscribe(x => Model.SetFirmware = x ? AgencyType.LDA : AgencyType.None)
                        .DisposeWith(d);

                    // Watch for the model being set to LDA then udpate vm
                    this.WhenAnyValue(x => x.Model.Agency)
                        .Subscribe(x => IsFirmwareAgencyApproved = Model.Agency == AgencyType.LDA)
                        .DisposeWith(d);

                    // The model may connect only while the view model reports being online.
                    this.WhenAnyValue(x => x.IsOnline)
                        .Subscribe(x => Model.CanConnect = x)
                        .DisposeWith(d);

                    this.WhenAnyValue(x => x.IsActive)
                        .Subscribe(UpdateIsConnected)
                        .DisposeWith(d);

                    this.WhenAnyValue(x => x.Model.FileCount)
                        .Subscribe(SetFileCount)
                        .DisposeWith(d);

                    this.WhenAnyValue(x => x.FileOpInProgress)
                        .Subscribe(SetFilesFileOp)
                        .DisposeWith(d);

                    // These awaits run after every pipeline above is subscribed. The three serial
                    // disposables each hold one inner subscription, and assigning a new one
                    // disposes the previous one.
                    await SetStatusUpdateFunc();
                    StatusSub = await CreateSerialDisposable();
                    UnbundleSub = await CreateSerialDisposable();
                    UpdateTimeoutSub = await CreateSerialDisposable();
                    #endregion

                    Disposable.Create(() =>
                    {

                    }).DisposeWith(d);
                }
                catch (Exception ex) { ex.ToFullExceptionString(); }

                await Task.FromResult(Task.CompletedTask);
            });
        }

        /// <summary>
        /// FirmwareUpdateAvailableChanged returns an observable that does nothing until it is
        /// subscribed, so it is subscribed here to run it.
        /// </summary>
        private void HandleFirmwareUpdateAvailableChanged(bool _) => FirmwareUpdateAvailableChanged(_).Subscribe();

        private void HandleOptionsUpdateAvailableChanged(bool _) => OptionsUpdateAvailableChanged(_).Subscribe();

        /// <summary>
        /// No update view selected means no update progress to show.
        /// </summary>
        private void HandleNoneUpdateView(bool isNone)
        {
            // Only true acts. A false value leaves progress visibility unchanged.
            if (isNone)
            {
                SetUpdateProgressVisible(false);
            }
        }

        /// <summary>
        /// Writes the polling interval out to the cache, in the seconds it is read back in.
        /// </summary>
        private static class StatusIntervalSubject
        {
            public static IObservable<Unit> Write(MeterViewModelBase vm) => Observable.Start(() =>
                vm._cache?.Set("Options", "StatusInterval", (int)TaldeFen.ConvertMilliToSeconds((uint)vm.StatusInterval)));
        }
    }
}
