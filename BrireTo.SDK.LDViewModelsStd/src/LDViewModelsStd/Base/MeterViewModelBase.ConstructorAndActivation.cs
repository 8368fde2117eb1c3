/*
 * Wires a meter tab's reactive state in the constructor and starts its background work each time
 * the view is activated. The constructor turns model, container and user-permission changes into
 * read-only properties that drive visibility, menus, progress and permissions, all disposed
 * through one shared bag. Activation adds a status pipeline, a periodic update monitor and an
 * update-lock watcher, all tied to the activation's disposable so deactivation tears them down.
 * Several pipelines share side effects such as CheckShowInListOnline and CheckAllFilesState, and
 * both the constructor and activation call CheckMeterOnQueue and InitializeAsync-era state held in
 * other parts of this class.
 */
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using Humanizer.Localisation;
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LDConnectionStd.Base;
using BrireTo.SDK.LDConnectionStd.Interface;
using static BrireTo.SDK.LDConnectionStd.Constants.HeaderKeys;
using BrireTo.SDK.LDDialogServiceStd.Interface;
using BrireTo.SDK.MimeMex.Properties;
using Resources = BrireTo.SDK.MimeMex.Properties.Resources;
using BrireTo.SDK.LDViewModelsStd.Interface;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ReactiveUI;

namespace BrireTo.SDK.LDViewModelsStd.Base;

public abstract partial class MeterViewModelBase : TabViewModelBase, IMeterViewModel, ISupportMultiSelect, ISupportBrowser,
    IShowMessage, IActivatableViewModel, IUseUpdateMeterDialog, IUpdateProgress, IVersionSupport, ICommonMeterCommand,
    IAgencySupport, IHasStatus
{
    /// <summary>
    /// Starts false and replays its latest value to each new subscriber, so the browser-lock
    /// watcher in OnActivated can release at once when no update is running.
    /// </summary>
    private BehaviorSubject<bool> _anyUpdateExecuting = new(false);
    private string _updateMessage = string.Empty;
    private string _updateNotice = string.Empty;
    private string _unbundleProgressMessage = string.Empty;
    private string _resultMessage = string.Empty;
    public override string InfoBlock1 { get; } = "";
    public override string InfoBlock2 { get; } = "";
    public override string InfoBlock3 { get; } = "";
    public override string InfoBlock4 { get; } = "";
    public string UnsupportedMeterBlock { get; set; } = "";
    private readonly TimeSpan LAST_DOWNLOADED_TIME_LIMIT = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Poll period in milliseconds for the update monitor timer built in OnActivated.
    /// </summary>
    private int _statusInterval = 2000;
    private bool _isMultiSelectChecked= true;
    private VisibleState _isMultiSelectCheckVisibility = VisibleState.Hidden;
    private VisibleState _isMultiSelectWarningVisibility = VisibleState.Hidden;
    private string _multiSelectWarningTooltip = Resources.GIDS_suppliedCredNotOnMeter;
    private string _firmwareUpdateTooltip = string.Empty;
    private string _optionsUpdateTooltip = string.Empty;

    /// <summary>
    /// The log provider is passed as null when commonUtilities is null, and model and container are
    /// read with null-conditionals so a missing model leaves serial and host as empty strings.
    /// </summary>
    protected MeterViewModelBase(IMeterModel model, ICommonUtilities commonUtilities, IDevicePanelViewModel container) : base(container, commonUtilities?.LogProvider)
    {
        try
        {
            _commonUtilities = commonUtilities;
            _cache = container?.Options;
            Model = model;
            var serial = Model?.SerialNumber ?? string.Empty;
            var host = Model?.Connection?.TcpHost ?? string.Empty;
            var allowPoleAutoReset = container?.LDEnvironment?.AllowPoleAutoDownload == true;
            // Auto-download is off when the serial matches the fixed value or the host matches the
            // fixed host, since both inequalities must hold, unless the environment's
            // AllowPoleAutoDownload flag is true, which overrides both checks.
            CanAutoDownload = ((serial != "10123") && (host != "meter.host.example")) || allowPoleAutoReset;
            _disposables = [];
            // Properties built without deferSubscription subscribe immediately here; those with
            // deferSubscription true only start listening on the first read of their Value.
            _isConnected = this.WhenAnyValue(x => x.Model.Connection.IsConnected).ToProperty(this, x => x.IsConnected, scheduler: RxApp.MainThreadScheduler)
                .DisposeWith(_disposables);
            // The five observed values are ignored; any change just makes GetFileState recompute
            // the state from current members.
            _meterFileState = this.WhenAnyValue(x => x.Model.HasFiles, x => x.IsDownloading, x => x.IsConnected,
                    x => x.AutoDownload, x => x.Container.AutoDownloadDefault)
                .Select(y => GetFileState())
                .ToProperty(this, x => x.MeterFileState, scheduler: RxApp.MainThreadScheduler)
                .DisposeWith(_disposables);
            // Besides mirroring the container flag, each change triggers CheckAllFilesState so
            // file state follows update activity across meters.
            _isAnyMeterUpdateInProgress = this.WhenAnyValue(x => x.Container.IsAnyMeterUpdateInProgress)
                .Do(s => CheckAllFilesState())
                .ToProperty(this, x => x.IsAnyMeterUpdateInProgress, scheduler: RxApp.MainThreadScheduler)
                .DisposeWith(_disposables);
            _inProgressUpdateKind = this.WhenAnyValue(x => x.Container.UpdateKind)
                .Do(s => CheckAllFilesState())
                .ToProperty(this, x => x.InProgressUpdateKind, scheduler: RxApp.MainThreadScheduler)
                .DisposeWith(_disposables);
            _firmwareUpdateAvailable = this.WhenAnyValue(x=>x.IsFirmwareUpdateAvailable)
                .Do(s=>CheckShowInListOnline())
                .ToProperty(this,x=>x.FirmwareUpdateAvailable, deferSubscription: true, scheduler: RxApp.MainThreadScheduler)
                .DisposeWith(_disposables);
            _optionsUpdateAvailable = this.WhenAnyValue(x=>x.IsOptionsUpdateAvailable)
                .Do(s=>CheckShowInListOnline())
                .ToProperty(this,x=>x.OptionsUpdateAvailable, deferSubscription: true, scheduler: RxApp.MainThreadScheduler)
                .DisposeWith(_disposables);
            _intEtUpdateAvailable = this.WhenAnyValue(x => x.IsIntEtUpdateAvailable)
                .ToProperty(this, x => x.IntEtUpdateAvailable, deferSubscription: true, scheduler: RxApp.MainThreadScheduler)
                .DisposeWith(_disposables);
            _isConnectionModifiable = this.WhenAnyValue(x => x.Model.MeterType)
                .Select(y => y.MaySupportTCP())
                .Do(_ => CheckShowInListOnline())
                .ToProperty(this, x => x.IsConnectionModifiable, scheduler: RxApp.MainThreadScheduler)
                .DisposeWith(_disposables);
            // True only for an online M831C whose connection requires authentication; every other
            // meter type yields false regardless of the other two inputs.
            _isAuthRequired = this.WhenAnyValue(x => x.IsOnline, x => x.Model.Connection.IsAuthRequired, x => x.Model.MeterType,
                    (online, auth, type) => online && auth && MeterType.M831C == type)
                .Do(_ => CheckShowInListOnline())
                .ToProperty(this, vm => vm.IsAuthRequired, deferSubscription: true)
                .DisposeWith(_disposables);
            _isMultiSelectCheckVisible = this.WhenAnyValue(x=>x.MultiSelectCheckVisibility,
                    y => y == VisibleState.Visible)
                .ToProperty(this, x => x.IsMultiSelectCheckVisible)
                .DisposeWith(_disposables);
            // A missing Perm entry counts as 0, so Perm 3 gives authenticated but not admin (the
            // admin check below needs at least 4), and a null UserInfo gives false for both.
            _isAuthenticated = this.WhenAnyValue(x => x.UserInfo)
                .Select(y => y != null && (int)(y["Perm"] ?? 0) > 0)
                .ToProperty(this, x => x.IsAuthenticated)
                .DisposeWith(_disposables);
            _isAdminUser = this.WhenAnyValue(x => x.UserInfo)
                .Select(y => y != null && (int)(y["Perm"] ?? 0) >= 4)
                .ToProperty(this, x => x.IsAdminUser)
                .DisposeWith(_disposables);
            // DistinctUntilChanged drops repeated values and ObserveOn moves each change to the UI
            // thread before the property raises its notification; the next three progress
            // properties follow the same pattern.
            _updateProgressMessage = this.WhenAnyValue(x => x.UpdateMessage).DistinctUntilChanged()
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, x => x.UpdateProgressMessage, deferSubscription: true)
                .DisposeWith(_disposables);
            _updateProgressBar = this.WhenAnyValue(x => x.UpdateBar).DistinctUntilChanged()
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, x => x.UpdateProgressBar, deferSubscription: true)
                .DisposeWith(_disposables);
            _progressIsIndeterminate = this.WhenAnyValue(x => x.IsProgressIndeterminate).DistinctUntilChanged()
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, x => x.ProgressIsIndeterminate, deferSubscription: true)
                .DisposeWith(_disposables);
            _progressBarIsVisible = this.WhenAnyValue(x=>x.IsProgressBarVisible).DistinctUntilChanged()
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, x=>x.ProgressBarIsVisible, deferSubscription: true)
                .DisposeWith(_disposables);
            
            // Formatting needs Perm of at least 7 only when the connection requires auth and is
            // not BLE; in that case a null UserInfo makes the nullable comparison false. Otherwise
            // formatting is always allowed.
            _isFormatEnabled = this.WhenAnyValue(x=>x.UserInfo,x=>x.Model.Connection)
                .DistinctUntilChanged()
                .Select(y =>
                {
                    var (userInfo, connection) = y;
                    if (connection.IsAuthRequired &&
                        connection.ConnectionType != ConnectionType.BLE)
                    {
                        return (int?)userInfo?["Perm"] >= 7;
                    }

                    return true;
                })
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, x=>x.IsFormatEnabled, deferSubscription: true)
                .DisposeWith(_disposables);
            // The current Model.StatusJson is used as the initial value until the deferred
            // subscription delivers changes.
            _statusJson = this.WhenAnyValue(x => x.Model.StatusJson).DistinctUntilChanged()
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, x => x.StatusJson, Model.StatusJson, deferSubscription: true)
                .DisposeWith(_disposables);
            // A meter stays listed if it is online, updating, or the parent is not hiding inactive
            // meters; the two true arguments set the initial value to true and defer the
            // subscription.
            _showInList = this.WhenAnyValue(x => x.IsOnline
                    ,x=>x.IsUpdateInProgress
                    ,x=>x.Parent.HideInactive, (o,u,h) => o || u || !h)
                .DistinctUntilChanged()
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, x => x.ShowInList, true, true)
                .DisposeWith(_disposables);
            // The menu and calibrator flags are exact complements: the three MCAL types show the
            // calibrator menu, every other type the meter menu.
            _showMeterMenu = this.WhenAnyValue(x => x.Model.MeterType)
                .DistinctUntilChanged()
                .Select(y => y != MeterType.MCAL1150 && y != MeterType.MCAL1200 && y != MeterType.MCAL1250)
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, x => x.ShowMeterMenu, deferSubscription: true)
                .DisposeWith(_disposables);
            _showCalibratorMenu = this.WhenAnyValue(x => x.Model.MeterType)
                .DistinctUntilChanged()
                .Select(y => y is MeterType.MCAL1150 or MeterType.MCAL1200 or MeterType.MCAL1250)
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, x => x.ShowCalibratorMenu, deferSubscription: true)
                .DisposeWith(_disposables);
            // The operations button needs the meter online and showing the meter menu, not the
            // calibrator menu.
            _showOpsButton = this.WhenAnyValue(x=>x.IsOnline,x=>x.ShowMeterMenu,x=>x.ShowCalibratorMenu,
                    (o,m,c)=>o&&m&&!c)
                .DistinctUntilChanged()
                .ToProperty(this, x => x.ShowOpsButton, true, true)
                .DisposeWith(_disposables);
            // The initialization task is started and kept but not awaited, so the constructor
            // returns before it completes.
            _initialization = InitializeAsync();
        }
        catch (Exception e)
        {
            // A failure while wiring properties is converted to a string and swallowed, so
            // construction still finishes and CurrentViewModel is set below.
            e.ToFullExceptionString();
        }

        CurrentViewModel = this;
    }

    /// <summary>
    /// Runs on each activation; every subscription made here is registered with d and is disposed
    /// when the view deactivates.
    /// </summary>
    private async Task OnActivated(CompositeDisposable d)
    {
        await Task.Delay(10);
        IsTabConnectable = true;
        _serialSub = _serialSub.DisposeWith(d);
        // Triggers are the first CheckMeterOnQueue result and every change of connection type or
        // ConfigPresent; each trigger waits until the tab is selected, and Switch drops an older
        // wait when a newer trigger arrives. Once selected, each change of UpdateMessageNow or the
        // connection settings requests serial comms, reruns CheckMeterOnQueue, then watches
        // HttpStatusMessage for the reply.
        _serialSub = Observable.StartAsync(CheckMeterOnQueue)
            .Merge(this.WhenAnyValue(x => x.Model.Connection.ConnectionType, x => x.ConfigPresent))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Select(_ => this.WhenAnyValue(x => x.IsSelected)
                .StartWith(IsSelected)
                .Where(s=>s)
                .Take(1))
            .Switch()
            .Select(_ =>
                Observable.CombineLatest(UpdateMessageNow,
                    this.WhenAnyValue(x => x.Model.Connection.ConnectionType, x => x.Model.Connection.IsAuthRequired,
                        x => x.ConfigPresent), (anyUpdate, connectionTypeChanged) => new { anyUpdate, connectionTypeChanged }))
            .Switch()
            .Do(_ =>
            {
                Model.RequestSerialComms(_commonUtilities.DateTimeProvider.LocalNow, null);
            })
            .Select(_ =>
                Observable.StartAsync(CheckMeterOnQueue))
            .Switch()
            .Select(_ =>
                this.WhenAnyValue(x => x.Model.HttpStatusMessage))
            .Switch()
            .Where(y => y is MessageHttp
            {
                // Only non-plaintext status replies carrying exactly one packet pass, which makes
                // the cast and Packets[0] below valid.
                IsPlaintext: false, Message: GET.STAT,
                Packets.Count: 1
            })
            .Select(msg =>
            {
                var packet = ((MessageObject<NetworkPacket>)msg).Packets[0];
                var json = (JObject)JsonConvert.DeserializeObject(packet.BodyString);
                // A body that deserializes to null, or lacks the flag, gives false and so an empty
                // refresh list.
                bool canRefreshList = (bool?)json?[ResponseKeys.CanRefreshList] ?? false;
                List<MessageHttp> listRefresh = canRefreshList ? [(MessageHttp)msg] : [];
                return (json, listRefresh);
            })
            .SubscribeOn(RxApp.MainThreadScheduler)
            .Subscribe(s =>
            {
                var (json, list) = s;
                // The status JSON is parsed on every matching reply; the list refresh below only
                // runs when the reply allowed it.
                _ = ParseJson(json);
                if (list.Count <= 0)
                {
                    return;
                }

                // The refresh notification is pushed from a thread-pool task so SerialListRefresh
                // subscribers do not run inside this pipeline.
                Task.Factory.StartNew(() =>
                {
                    SerialListRefresh.OnNext(list);
                }, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default).ConfigureAwait(false);
            }).DisposeWith(d);
        _updateMonitor = _updateMonitor.DisposeWith(d);
        // OnUpdateMonitor runs once, then every _statusInterval ms (2000 by default) with an
        // immediate first tick; each tick reruns it only when disconnected or when the last status
        // was sent more than 2000 ms ago, otherwise the tick emits nothing.
        _updateMonitor = Observable.StartAsync(OnUpdateMonitor, RxApp.MainThreadScheduler)
            .Concat(Observable.Interval(TimeSpan.FromMilliseconds(_statusInterval))
                .StartWith(0)
                .SelectMany(s =>
                    Observable.If(
                        () => !IsConnected || _commonUtilities.DateTimeProvider.LocalNow - LastStatusSentAt() > TimeSpan.FromMilliseconds(2000),
                        Observable.StartAsync(OnUpdateMonitor, RxApp.MainThreadScheduler), Observable.Empty<Unit>())
                )
            ).Subscribe().DisposeWith(d);
        _statusMonitor = _statusMonitor.DisposeWith(d);
        _statusMonitor = Observable.Start(OnStatusMonitor, RxApp.MainThreadScheduler).Subscribe().DisposeWith(d);
        _updateLockDuringBrowserOpen = _updateLockDuringBrowserOpen.DisposeWith(d);
        // When no update is in progress the lock clears immediately; while one is in progress it
        // waits until _anyUpdateExecuting reports false before setting IsUpdateBlocked to false.
        _updateLockDuringBrowserOpen = this.WhenAnyValue(x => x.IsUpdateInProgress)
            .Select(s => s
                ? Observable.Create<Unit>(o => _anyUpdateExecuting.Subscribe(x =>
                {
                    if (!x)
                    {
                        o.OnNext(Unit.Default);
                    }
                }))
                : Observable.Return(Unit.Default))
            .Switch()
            .SubscribeOn(RxApp.MainThreadScheduler)
            .Subscribe(s => IsUpdateBlocked = false).DisposeWith(d);
        // A status older than 7 seconds at activation, for example one sent 9000 ms ago, forces
        // the configuration to be refreshed.
        if ((DateTime.Now - LastStatusSentAt()).TotalMilliseconds > 7 * 1000)
        {
            ForceRefreshConfig = true;
        }

        // Reconnects on activation only when the meter is both online and its connection reports
        // connected.
        if (IsOnline && Model.Connection.IsConnected)
        {
            Connect(null);
        }
    }
    /// <summary>
    /// The setter raises a property-changed notification only when the value actually changes.
    /// </summary>
    public override bool IsDisposed
    {
        get => _isDisposed;
        set => this.RaiseAndSetIfChanged(ref _isDisposed, value);
    }

}
