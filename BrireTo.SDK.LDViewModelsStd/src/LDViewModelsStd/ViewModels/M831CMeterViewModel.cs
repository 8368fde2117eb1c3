/*
 * Presents one meter model as a ReactiveUI view model: it turns JSON properties read from the
 * meter into typed values and short info-panel strings, runs the periodic panel poll, and drives
 * firmware, option and other file updates. Creation goes through FactoryCreateAsync, which hands
 * out the instance only after the base initialization and then InitializeAsync have finished; each
 * activation then resets the device view and adds message-bus listeners. An update starts in
 * OnFirmwareUpdate, OnOptionsUpdate or OnIntEtUpdate and runs through UpdateProcess into one of
 * the update methods. Those methods stop the panel poll, run an UpdateMeter while mapping its
 * progress events onto UpdateStatus and bus messages, and restart the poll according to the
 * connection type. State shared along that path lives in UpdateType, _rebootConnType,
 * IsRebootComplete and PanelSub.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.MimeMex;
using BrireTo.SDK.SyleTo.Interface;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.Utilities;

using Newtonsoft.Json.Linq;

using ReactiveUI;
using System.Reactive.Threading.Tasks;
using Humanizer;
using BrireTo.SDK.MimeMex.Properties;
using LDConstants = BrireTo.SDK.LorvaDex.Core.SlmConstants;

namespace BrireTo.SDK.LDViewModelsStd.ViewModels
{
    [LegacyCompliant("lwdo_831CMeter.js")]
    public partial class M831CMeterViewModel :
        M831AMeterViewModel,
        I831CMeterViewModel
    {
        #region Private Fields
        /// <summary>
        /// Task of InitializeAsync, started as the last step of the constructor; Initialization
        /// exposes it so FactoryInitializeAsync and other callers can await it.
        /// </summary>
        private readonly Task _initialization;
        private bool _isDisposed;
        private string _infoTag1;
        private string _infoTag2;
        private string _infoTag3;
        private string _infoTag4;
        /// <summary>
        /// Read-only ReactiveUI helpers built in the constructor from the Block strings and
        /// registered with _disposables.
        /// </summary>
        private readonly ObservableAsPropertyHelper<string> _infoBlock1;
        private readonly ObservableAsPropertyHelper<string> _infoBlock2;
        private readonly ObservableAsPropertyHelper<string> _infoBlock3;
        private readonly ObservableAsPropertyHelper<string> _infoBlock4;
        private float _runTime;
        private int _numEvents;
        private float _leq;
        private float _lpeak;
        private int _rmsWeight;
        private int _peakWeight;
        /// <summary>
        /// Set to true by the WithdrawAccountPasswordRequest listener that UpdateProcess adds.
        /// </summary>
        private bool _cancelUpdate;
        private IObservable<bool> _canStartPanelUpdate;
        private IObservable<bool> _canStopPanelUpdate;
        /// <summary>
        /// Holds the current panel-poll subscription; OnStartPanelUpdate creates it on first use,
        /// and assigning a new inner disposable to it disposes the previous poll.
        /// </summary>
        private SerialDisposable _panelSub;
        private bool _isPanelUpdateActive;
        /// <summary>
        /// Set to true when an update reports WaitingReconnect; WaitForSecurityDisconnect polls it.
        /// </summary>
        private bool _isRebootComplete;
        private bool _isAudCalMode;
        private CompositeDisposable _disposables;
        private int _activatedCount;
        /// <summary>
        /// The UpdateMeter of the latest update call; each update method replaces it with a new one
        /// and attaches its own ProgressChanged handler to that instance.
        /// </summary>
        private UpdateMeter _updateMeter;
        /// <summary>
        /// Connection type recorded when an update reports WaitingDisconnect; the restart step
        /// after each update compares it with the link type in use at the start, and
        /// WaitForSecurityDisconnect stops waiting once it is TCPIP.
        /// </summary>
        private ConnectionType _rebootConnType;
        private bool _isTimerStarted;
        private ReactiveCommand<Unit, Unit> _startPanelUpdateCommand;
        private ReactiveCommand<Unit, Unit> _stopPanelUpdateCommand;
        #endregion Private Fields

        #region Factory Methods
        /// <summary>
        /// Forwards to the three-argument overload with a null container.
        /// </summary>
        public static Task<I831CMeterViewModel> FactoryCreateAsync(IMeterModel model, ICommonUtilities commonUtilities)
        {
            return FactoryCreateAsync(model, commonUtilities, null);
        }

        /// <summary>
        /// Builds the instance and returns a task that completes with it only once Initialization
        /// has finished; if initialization throws, the returned task faults with that exception
        /// instead of yielding the instance.
        /// </summary>
        public static Task<I831CMeterViewModel> FactoryCreateAsync(IMeterModel model, ICommonUtilities commonUtilities, IDevicePanelViewModel container)
        {
            var instance = new M831CMeterViewModel(model, commonUtilities, container);
            return instance.FactoryInitializeAsync();
        }

        private async Task<I831CMeterViewModel> FactoryInitializeAsync()
        {
            await Initialization;
            return this;
        }
        #endregion Factory Methods

        #region Initialization Support
        /// <summary>
        /// Returns the task started in the constructor, so awaiting it covers both the base
        /// initialization and InitializeAsync.
        /// </summary>
        public override Task Initialization => _initialization;

        private async Task InitializeAsync()
        {
            // base.Initialization must be named here: the overriding Initialization reads
            // _initialization, which the constructor assigns only after this method hands back its
            // task, so awaiting it here would await null.
            await base.Initialization;
            Location = "Awesome.html?meter&831C";
            Nickname = "";
            // Info Panels
            InfoTag1 = "fSpl";
            InfoTag2 = "TAG_IO_NUM_EVENT_RECORDS";
            InfoTag3 = "fPeak";
            InfoTag4 = "fPeak";
            InfoPanelInterval = 1000;
            ContextViewModel = this;
            IsUpdateInProgress = false;
            UpdateView = UpdateProgressView.None;
            _ = UpdateNotice;
            // The reboot warning goes in front of whatever notice the base set, separated by
            // Environment.NewLine, so the base text is kept after it.
            UpdateNotice = Resources.GIDS_meterWillRebootTwice + Environment.NewLine + UpdateNotice; // meter reboots twice
            // Registered last, so OnActivated runs on each activation; the disposable handed in is
            // disposed on deactivation, which removes the listeners OnActivated added.
            this.WhenActivated(async d => await OnActivated(d));
        }

        /// <summary>
        /// Unlike FactoryCreateAsync, this constructor returns before initialization finishes;
        /// callers must await Initialization before relying on the values set in InitializeAsync.
        /// </summary>
        public M831CMeterViewModel(IMeterModel model, ICommonUtilities commonUtilities) : this(model, commonUtilities, null) { }

        /// <summary>
        /// Field initializers run before the base constructor, so these strings are already empty,
        /// never null, even if read during base construction.
        /// </summary>
        private string _block1String = string.Empty;
        private string _block2String = string.Empty;
        private string _block3String = string.Empty;
        private string _block4String = string.Empty;
        private DateTime _timerStartTime = LDConstants.Epoch;

        /// <summary>
        /// Builds the four info-block helpers, then starts InitializeAsync; the base constructor
        /// has already run when this body starts.
        /// </summary>
        public M831CMeterViewModel(IMeterModel model, ICommonUtilities commonUtilities, IDevicePanelViewModel container) : base(model, commonUtilities, container)
        {
            _disposables = new CompositeDisposable();
            // InfoBlock1 follows Block1String and starts with the connect prompt as its initial
            // value.
            _infoBlock1 = this.WhenAnyValue(x => x.Block1String)
                .ToProperty(this, x => x.InfoBlock1, "Please connect for status")
                .DisposeWith(_disposables);
            // Every Block2String value is mapped to an empty string, so InfoBlock2 stays empty
            // whatever Block2String holds; InfoBlock4 is built the same way from Block4String.
            _infoBlock2 = this.WhenAnyValue(x => x.Block2String)
                .Select(y => string.Empty)
                .ToProperty(this, x => x.InfoBlock2, string.Empty)
                .DisposeWith(_disposables);
            // InfoBlock3 mirrors Block3String unchanged and starts empty.
            _infoBlock3 = this.WhenAnyValue(x => x.Block3String)
                .ToProperty(this, x => x.InfoBlock3, string.Empty)
                .DisposeWith(_disposables);
            _infoBlock4 = this.WhenAnyValue(x => x.Block4String)
                .Select(y => string.Empty)
                .ToProperty(this, x => x.InfoBlock4, string.Empty)
                .DisposeWith(_disposables);
            // Started after the helpers exist, because InitializeAsync runs synchronously up to
            // its first incomplete await and may touch the bound properties.
            _initialization = InitializeAsync();
        }

        /// <summary>
        /// Runs on each activation and maps IdTimerComplete messages to CancelUpdateCommand and
        /// ProcessReboot messages to AttemptProcessReboot.
        /// </summary>
        private async Task OnActivated(CompositeDisposable d)
        {
            // Awaited first, so the reset has finished before either listener below can fire.
            await ResetDeviceViewModel().ConfigureAwait(false);
            // The filter accepts a sender that is any M831CMeterViewModel, not only this instance;
            // InvokeCommand runs the command only while it can execute.
            MessageBus.Current.Listen<MessagePayload>("IdTimerComplete").Where(x => x.Sender is M831CMeterViewModel).InvokeCommand(this, x => x.CancelUpdateCommand).DisposeWith(d);
            MessageBus.Current.Listen<MessagePayload>("ProcessReboot").Where(x => x.Sender is M831CMeterViewModel).InvokeCommand(this, x => x.AttemptProcessReboot).DisposeWith(d);
        }
        #endregion Initialization Support
        #region Properties

        #region From IViewControl
        public override bool IsDisposed
        {
            get => _isDisposed;
            set => this.RaiseAndSetIfChanged(ref _isDisposed, value);
        }
        #endregion From IViewControl

        #region From IMeterViewModel
        public override string InfoTag1
        {
            get => _infoTag1;
            set => this.RaiseAndSetIfChanged(ref _infoTag1, value);
        }

        public override string InfoTag2
        {
            get => _infoTag2;
            set => this.RaiseAndSetIfChanged(ref _infoTag2, value);
        }

        public override string InfoTag3
        {
            get => _infoTag3;
            set => this.RaiseAndSetIfChanged(ref _infoTag3, value);
        }

        public override string InfoTag4
        {
            get => _infoTag4;
            set => this.RaiseAndSetIfChanged(ref _infoTag4, value);
        }

        /// <summary>
        /// The null-conditional returns null when the getter runs before the constructor body has
        /// assigned the helper, for example when the base constructor reads it; the same holds for
        /// the other three blocks.
        /// </summary>
        public override string InfoBlock1 => _infoBlock1?.Value;

        public override string InfoBlock2 => _infoBlock2?.Value;

        public override string InfoBlock3 => _infoBlock3?.Value;

        public override string InfoBlock4 => _infoBlock4?.Value;
        #endregion From IMeterViewModel

        #region From IModel831C
        /// <summary>
        /// Setting this feeds InfoBlock1 through the helper built in the constructor; Block2String
        /// and Block4String reach their blocks only as empty strings.
        /// </summary>
        public string Block1String
        {
            get => _block1String;
            set => this.RaiseAndSetIfChanged(ref _block1String, value);
        }

        public string Block2String
        {
            get => _block2String;
            set => this.RaiseAndSetIfChanged(ref _block2String, value);
        }

        public string Block3String
        {
            get => _block3String;
            set => this.RaiseAndSetIfChanged(ref _block3String, value);
        }

        public string Block4String
        {
            get => _block4String;
            set => this.RaiseAndSetIfChanged(ref _block4String, value);
        }

        public float RunTime
        {
            get => _runTime;
            set => this.RaiseAndSetIfChanged(ref _runTime, value);
        }

        public int NumEvents
        {
            get => _numEvents;
            set => this.RaiseAndSetIfChanged(ref _numEvents, value);
        }

        public float Leq
        {
            get => _leq;
            set => this.RaiseAndSetIfChanged(ref _leq, value);
        }
        public float Lpeak
        {
            get => _lpeak;
            set => this.RaiseAndSetIfChanged(ref _lpeak, value);
        }
        public int RmsWeight
        {
            get => _rmsWeight;
            set => this.RaiseAndSetIfChanged(ref _rmsWeight, value);
        }

        public int PeakWeight
        {
            get => _peakWeight;
            set => this.RaiseAndSetIfChanged(ref _peakWeight, value);
        }

        /// <summary>
        /// Raised by the WithdrawAccountPasswordRequest listener in UpdateProcess; it is not reset
        /// back to false within this class.
        /// </summary>
        public bool CancelUpdate
        {
            get => _cancelUpdate;
            set => this.RaiseAndSetIfChanged(ref _cancelUpdate, value);
        }

        public virtual IObservable<bool> CanStartPanelUpdate
        {
            get => _canStartPanelUpdate;
            set => this.RaiseAndSetIfChanged(ref _canStartPanelUpdate, value);
        }

        public virtual IObservable<bool> CanStopPanelUpdate
        {
            get => _canStopPanelUpdate;
            set => this.RaiseAndSetIfChanged(ref _canStopPanelUpdate, value);
        }

        public SerialDisposable PanelSub
        {
            get => _panelSub;
            set => this.RaiseAndSetIfChanged(ref _panelSub, value);
        }

        /// <summary>
        /// Set by OnStartPanelUpdate and OnStopPanelUpdate; the update methods stop the poll only
        /// while it is true.
        /// </summary>
        public bool IsPanelUpdateActive
        {
            get => _isPanelUpdateActive;
            set => this.RaiseAndSetIfChanged(ref _isPanelUpdateActive, value);
        }

        /// <summary>
        /// Set to true by the WaitingReconnect progress case; WaitForSecurityDisconnect ends its
        /// USB wait on it.
        /// </summary>
        public bool IsRebootComplete
        {
            get => _isRebootComplete;
            set => this.RaiseAndSetIfChanged(ref _isRebootComplete, value);
        }

        private UpdateStatus _updateStatus;
        public UpdateStatus UpdateStatus
        {
            get => _updateStatus;
            set => this.RaiseAndSetIfChanged(ref _updateStatus, value);
        }

        private string _updateStatusText;
        public string UpdateStatusText
        {
            get => _updateStatusText;
            set => this.RaiseAndSetIfChanged(ref _updateStatusText, value);
        }

        private string _updateResultText;
        public string UpdateResultText
        {
            get => _updateResultText;
            set => this.RaiseAndSetIfChanged(ref _updateResultText, value);
        }

        public bool IsAudCalMode
        {
            get => _isAudCalMode;
            set => this.RaiseAndSetIfChanged(ref _isAudCalMode, value);
        }

        /// <summary>
        /// Null when Model does not implement I831CMeterModel; the update entry points read
        /// MyModel.IsRecoveryImageSet only after the IsAuthRequired and connection checks pass,
        /// through short-circuit evaluation.
        /// </summary>
        public I831CMeterModel MyModel => Model as I831CMeterModel;

        #region Check Properties
        public IObservable<bool> CheckInfoBlock1 { get; private set; }
        public IObservable<bool> CheckInfoBlock2 { get; private set; }
        public IObservable<bool> CheckInfoBlock3 { get; private set; }
        public IObservable<bool> CheckInfoBlock4 { get; private set; }
        public IObservable<bool> CheckPanelUpdate { get; private set; }
        #endregion Check Properties
        #endregion From I831CMeterViewModel

        #region From IUsePanelUpdate
        public string Location { get; set; }
        #endregion From IUsePanelUpdate

        #region From IUpdateMeter
        /// <summary>
        /// Set by each entry point before UpdateProcess runs, which switches on it to pick the
        /// update method.
        /// </summary>
        public UpdateType UpdateType { get; private set; }
        /// <summary>
        /// Filled from the User and Pass entries by UpdateUserInfo.
        /// </summary>
        public string UpdateUserEmail { get; set; }
        public string UpdateUserPass { get; set; }
        public bool UpdateRequiresLogin { get; set; }
        #endregion From IUpdateMeter
        #endregion Properties
        #region Commands
        #region Panel Update
        public virtual ReactiveCommand<Unit, Unit> StartPanelUpdateCommand => _startPanelUpdateCommand;

        public virtual ReactiveCommand<Unit, Unit> StopPanelUpdateCommand => _stopPanelUpdateCommand;

        /// <summary>
        /// Sets IsPanelUpdateActive before subscribing, so the flag is true even when the model
        /// does not support ISupportInfoPanelUpdate and panel is null. Assigning to the
        /// SerialDisposable disposes the previous subscription, so a restart never leaves two polls
        /// running. All the work is done before it returns; the sequence gives one Unit, so callers
        /// that await it through ToTask() go on.
        /// </summary>
        public virtual IObservable<Unit> OnStartPanelUpdate()
        {
            IsPanelUpdateActive = true;
            // The poll exists only when MyModel implements ISupportInfoPanelUpdate; otherwise
            // panel is null and the SerialDisposable receives null, which only disposes the
            // previous subscription.
            var panel = (MyModel as ISupportInfoPanelUpdate)?.StartPanelUpdateRx(StatusInterval);
            // Created once and then reused; starting from Disposable.Empty gives the first
            // assignment nothing real to dispose.
            PanelSub ??= new SerialDisposable() { Disposable = Disposable.Empty };
            PanelSub.Disposable = panel?.Subscribe(x =>
            {
                // Only JsonResponse items with a non-null Json change state; any other item is
                // ignored.
                if (x is JsonResponse r)
                {
                    if (r.Json is not null)
                    {
                        // The as cast writes null to PanelInfoJson when Json is not a JObject, for
                        // example an array.
                        Model.PanelInfoJson = r.Json as JObject;
                    }
                }
            }, ex =>
            {
            }, () =>
            {
                return;
            });
            return Observable.Return(Unit.Default);
        }

        /// <summary>
        /// Clears the flag and swaps in Disposable.Empty, which disposes the running poll but keeps
        /// PanelSub for the next start; when no poll was ever started PanelSub is null and only the
        /// flag changes. It returns one Unit at once, so callers can await ToTask().
        /// </summary>
        public virtual IObservable<Unit> OnStopPanelUpdate()
        {
            IsPanelUpdateActive = false;
            if (PanelSub is not null)
            {
                PanelSub.Disposable = Disposable.Empty;
            }
            return Observable.Return(Unit.Default);
        }
        #endregion Panel Update
        #endregion Commands
        #region Methods
        #region JSON
        #region IndividualPropertyCalls
        /// <summary>
        /// Maps one meter JSON property onto typed properties. The key is lowercased before the
        /// switch, so fSpl, FSPL and fspl all set Leq, and keys not listed go to the base
        /// implementation. Tokens of type Undefined are skipped, and a value that cannot be cast to
        /// the target number type throws inside the try, so no property changes.
        /// </summary>
        public override async Task ExtractJsonProperty(KeyValuePair<string, JToken> pair)
        {
            try
            {
                if (JTokenType.Undefined != pair.Value?.Type)
                {
                    switch (pair.Key.ToLower())
                    {
                        case "tag_io_run_time":
                            RunTime = (float)pair.Value;
                            break;
                        case "tag_io_num_event_records":
                            NumEvents = (int)pair.Value;
                            break;
                        case "tag_freq_weighting":
                            RmsWeight = (int)pair.Value;
                            break;
                        case "tag_peak_weighting":
                            PeakWeight = (int)pair.Value;
                            break;
                        case "fspl":
                        case "spl":
                            // Both spl and fspl pass through SlmConvert.ToDecibels with true
                            // before landing in Leq; peak and fpeak do the same for Lpeak.
                            Leq = SlmConvert.ToDecibels((float)pair.Value, true);
                            break;
                        case "peak":
                        case "fpeak":
                            Lpeak = SlmConvert.ToDecibels((float)pair.Value, true);
                            break;
                        default:
                            await base.ExtractJsonProperty(pair);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                var warning = ex.ToFullExceptionString();
            }
        }
        #endregion IndividualPropertyCalls
        #endregion JSON

        #region Information Update Methods
        /// <summary>
        /// Formats an integer metric for an info panel by exact, case-sensitive tag, unlike the
        /// lowercased keys in ExtractJsonProperty; unknown tags give an empty string.
        /// </summary>
        public string TransformMetric(string tag, int metric)
        {
            var result = string.Empty;
            switch (tag)
            {
                case "TAG_IO_NUM_EVENT_RECORDS":
                    // The count comes from NumEvents, not from metric; Humanizer turns 1 into 1
                    // Event and 3 into 3 Events.
                    result = "Event".ToQuantity(NumEvents, ShowQuantityAs.Numeric);
                    break;
                case "TAG_FREQ_WEIGHTING":
                    var weight = string.Empty;
                    // An index out of range, such as -1 or Weights.Length, leaves weight empty, so
                    // the text is Weight: with nothing after it.
                    if (metric >= 0 && metric < SlmConstants.Weights.Length)
                    {
                        weight = SlmConstants.Weights[metric];
                    }
                    result = $"Weight: {weight}";
                    break;
                default:
                    break;
            }
            return result;
        }

        /// <summary>
        /// Formats a float metric by exact tag; TAG_IO_BATTERY_PERCENT and unknown tags return an
        /// empty string.
        /// </summary>
        public string TransformMetric(string tag, float metric)
        {
            var result = string.Empty;
            var r = int.MinValue;
            var c = int.MinValue;
            try
            {
                switch (tag)
                {
                    case "TAG_IO_RUN_TIME":
                        // metric is taken as seconds, and hh is the hours within a day, so 3725
                        // gives 01:02:05 while 90000 gives 01:00:00, because the day part is not
                        // printed.
                        result = $"{Resources.GIDS_Run}: {TimeSpan.FromSeconds(metric):hh':'mm':'ss}";
                        break;
                    case "fSpl":
                        r = -1;
                        c = -1;
                        // The format 0.0 rounds to one decimal under the current culture, so 94.26
                        // prints as 94.3 dB; both labels here pass -1 for r and c and differ only
                        // in eq versus pk.
                        result = $"{SlmLegacy.MakeLWeightDetectorString(r, c, "eq")}: {metric:0.0} dB";
                        break;
                    case "fPeak":
                        r = -1;
                        c = -1;
                        result = $"{SlmLegacy.MakeLWeightDetectorString(r, c, "pk")}: {metric:0.0} dB";
                        break;
                    case "TAG_IO_BATTERY_PERCENT":
                        break;
                }
            }
            catch (Exception ex)
            {
                var crap = ex.ToFullExceptionString();
            }
            return result;
        }

        /// <summary>
        /// Always returns an empty string, whatever tag and metric are.
        /// </summary>
        public string TransformMetric(string tag, string metric)
        {
            return string.Empty;
        }
        #endregion Information Update Methods

        #region Begin Update Commands
        /// <summary>
        /// Records the update kind, then either asks for a login or starts UpdateProcess. A login
        /// is needed only when IsAuthRequired is true, the link is not USB and MyModel has no
        /// recovery image set; then LoginBeforeUpgrade goes out through WeakReferenceMessenger and
        /// nothing else runs here. Otherwise UpdateProcess starts and the method does not wait for
        /// it, so the returned Unit arrives while the update is still running.
        /// </summary>
        public override IObservable<Unit> OnFirmwareUpdate()
        {
            UpdateType = UpdateType.Firmware;
            if (IsAuthRequired && Model.Connection.ConnectionType != ConnectionType.USB && !MyModel.IsRecoveryImageSet)
            {
                UpdateRequiresLogin = true;
                WeakReferenceMessenger.Default.Send(new MessagePayload("LoginBeforeUpgrade", this));
            }
            else
            {
                UpdateRequiresLogin = false;
                UpdateProcess().ToObservable();
            }
            return Observable.Return(Unit.Default);
        }

        /// <summary>
        /// Same login gate as OnFirmwareUpdate; the Options kind makes UpdateProcess call
        /// KeyGenOptionUpdateAsync with the M831COptions file type.
        /// </summary>
        public override IObservable<Unit> OnOptionsUpdate()
        {
            UpdateType = UpdateType.Options;
            if (IsAuthRequired && Model.Connection.ConnectionType != ConnectionType.USB && !MyModel.IsRecoveryImageSet)
            {
                UpdateRequiresLogin = true;
                WeakReferenceMessenger.Default.Send(new MessagePayload("LoginBeforeUpgrade", this));
            }
            else
            {
                UpdateRequiresLogin = false;
                UpdateProcess().ToObservable();
            }
            return Observable.Return(Unit.Default);
        }

        /// <summary>
        /// Same login gate; the IntEt kind makes UpdateProcess call UpdateMeterAsync with
        /// IntEtFirmware.
        /// </summary>
        public override IObservable<Unit> OnIntEtUpdate()
        {
            UpdateType = UpdateType.IntEt;
            if (IsAuthRequired && Model.Connection.ConnectionType != ConnectionType.USB && !MyModel.IsRecoveryImageSet)
            {
                UpdateRequiresLogin = true;
                WeakReferenceMessenger.Default.Send(new MessagePayload("LoginBeforeUpgrade", this));
            }
            else
            {
                UpdateRequiresLogin = false;
                UpdateProcess().ToObservable();
            }
            return Observable.Return(Unit.Default);
        }

        /// <summary>
        /// Runs one update end to end: it stops intensive comms, marks the update in progress, adds
        /// the cancel listeners, pauses 4000 ms on any link but TCPIP, calls the method chosen by
        /// UpdateType with UpdateFilePath, then clears the flag and restarts comms. An UpdateType
        /// outside the three listed cases runs nothing between the stop and the restart.
        /// </summary>
        public async Task UpdateProcess()
        {
            // Hard stop intensive comms (i.e. panel updates, setup gets)
            // Only update comms will be allowed after this point
            await StopComms(4000).ConfigureAwait(false);
            IsUpdateInProgress = true;
            // A fresh source for this update, so a cancel left over from an earlier one does not
            // end it at once; the cancel listeners below cancel this source.
            UpdateCts = new CancellationTokenSource();
            // A CancelUpdateProcess message from an M831CMeterViewModel sender invokes
            // CancelUpdateCommand only when its payload is the boolean true; any other payload is
            // dropped.
            _ = MessageBus.Current.Listen<MessagePayload>("CancelUpdateProcess")
                .Where(x => x.Sender is M831CMeterViewModel && x.MessageObj is bool i && i)
                .InvokeCommand(this, x => x.CancelUpdateCommand);
            // The first CancelUpdateTask from such a sender is sent on as a CancelUpdateProcess
            // payload carrying true and the same sender; Take(1) ends this relay after that one
            // message.
            _ = MessageBus.Current.Listen<MessagePayload>("CancelUpdateTask")
                .Where(x => x.Sender is M831CMeterViewModel)
                .Take(1)
                .Subscribe(x => MessageBus.Current.SendMessage(new MessagePayload("CancelUpdateProcess", true, x.Sender)));
            // The first WithdrawAccountPasswordRequest, from any sender, sets CancelUpdate;
            // Take(1) ends the listener after it.
            _ = MessageBus.Current.Listen<MessagePayload>("WithdrawAccountPasswordRequest").Take(1).Subscribe(_ =>
            {
                CancelUpdate = true;
            });
            if (Model.Connection.ConnectionType != ConnectionType.TCPIP) { await Task.Delay(4000); }
            // The token is read after the delay, so it comes from whatever UpdateCts holds at that
            // moment.
            var cToken = UpdateCts.Token;
            switch (UpdateType)
            {
                case UpdateType.Firmware:
                    await UpdateMeterAsync(UpdateFilePath, UpdateFileType.M831CFirmware, cToken).ConfigureAwait(false);
                    break;
                case UpdateType.Options:
                    await KeyGenOptionUpdateAsync(UpdateFilePath, UpdateFileType.M831COptions, cToken).ConfigureAwait(false);
                    break;
                case UpdateType.IntEt:
                    await UpdateMeterAsync(UpdateFilePath, UpdateFileType.IntEtFirmware, cToken).ConfigureAwait(false);
                    break;
                default:
                    break;
            }

            // The chosen methods catch exceptions from their update run, so this flag is cleared
            // and comms restart after a failed update too.
            IsUpdateInProgress = false;

            // Restart intensive comms
            await StartComms().ConfigureAwait(false);
        }

        /// <summary>
        /// Asks the UI to close the meter tab quietly through WeakReferenceMessenger and returns an
        /// already-completed task; nothing here waits for the reboot.
        /// </summary>
        public Task<JObject> CloseAndWaitForReconnect()
        {
            var message = "CloseMeterTabQuietly";
            WeakReferenceMessenger.Default.Send(new MessagePayload(message, this));
            // Fake response to allow update scripts to exit
            return Task.FromResult(new JObject { ["Result"] = "Should Close and Wait for Reboot" });
        }

        /// <summary>
        /// Polls every 500 ms until IsRebootComplete is true or _rebootConnType is TCPIP. After a
        /// TCPIP reboot the second condition already holds, so it returns at once; after a USB
        /// reboot it waits until a WaitingReconnect progress event sets IsRebootComplete.
        /// </summary>
        public async Task WaitForSecurityDisconnect()
        {
            while (!IsRebootComplete && _rebootConnType != ConnectionType.TCPIP)
            {
                await Task.Delay(500).ConfigureAwait(false);
            }
        }
        #endregion Begin Update Commands

        #region Update Commands
        /// <summary>
        /// Stores the login object, copies its User and Pass entries into the update properties and
        /// sets it on the connection. A missing key gives null through the JObject indexer and the
        /// string cast, while a null info throws at the first indexer. The completed task carries
        /// the same object.
        /// </summary>
        public Task<JObject> UpdateUserInfo(JObject info)
        {
            UserInfo = info;
            UpdateUserEmail = (string)UserInfo["User"];
            UpdateUserPass = (string)UserInfo["Pass"];
            Model.Connection.LoginUserInfo = info;
            return Task.FromResult(UserInfo);
        }

        /// <summary>
        /// Runs one file update through UpdateMeter: it stops the poll on TCPIP and USB, builds the
        /// update task for uft, maps progress events onto properties and bus messages, awaits the
        /// background run, then restarts the poll in a way that depends on the link type. Failures
        /// inside the try go to debug output and the restart still runs.
        /// </summary>
        public override async Task UpdateMeterAsync(string filePath, UpdateFileType uft, CancellationToken token)
        {
            // The progress handler captures these locals and carries them from one event to the
            // next: lastResultType and previousStatus hold the previous event's values.
            var resultType = UpdateResultType.None;
            var lastResultType = UpdateResultType.None;
            var previousStatus = UpdateStatus.NotReady;
            var useDownloader = false;
            // Captured before the update, so the restart switch uses the link type from the start
            // even if the connection changes during a reboot.
            var cConnType = Model.Connection.ConnectionType;
            try
            {
                #region Stop Panel Updates
                // Only TCPIP and USB stop an active poll here; BLE, Modem and other links leave it
                // running.
                switch (Model.Connection.ConnectionType)
                {
                    case ConnectionType.TCPIP:
                        if (IsPanelUpdateActive)
                        {
                            await OnStopPanelUpdate().ToTask().ConfigureAwait(false);
                        }
                        break;
                    case ConnectionType.BLE:
                        break;
                    case ConnectionType.USB:
                        if (IsPanelUpdateActive)
                        {
                            await OnStopPanelUpdate().ToTask().ConfigureAwait(false);
                        }
                        break;
                    case ConnectionType.Modem:
                        break;
                    default:
                        break;
                }
                #endregion Stop Panel Updates

                #region Setup Update Tasks
                // Each file type maps to one DefaultUpdateTask factory, with IntEtFirmware using
                // GetUpdateSlm here; any type not in the chain gives null.
                var updateTask = uft == UpdateFileType.M831CFirmware ? DefaultUpdateTask.GetUpdateFirmware(Model, filePath) : uft == UpdateFileType.M831COptions ? DefaultUpdateTask.GetUpdateOptions(Model, filePath) : uft == UpdateFileType.AnalogTransfer ? DefaultUpdateTask.GetUpdateAnalogTransfer(Model, filePath) : uft == UpdateFileType.Eula ? DefaultUpdateTask.GetUpdateEula(Model, filePath) : uft == UpdateFileType.AudioReportMemory ? DefaultUpdateTask.GetUpdateAudioReportMemory(Model, filePath) : uft == UpdateFileType.Nr831Support ? DefaultUpdateTask.GetUpdateNr831Support(Model, filePath) : uft == UpdateFileType.PowerReset ? DefaultUpdateTask.GetUpdatePowerReset(Model, filePath) : uft == UpdateFileType.IntEtFirmware ? DefaultUpdateTask.GetUpdateSlm(Model, filePath) : uft == UpdateFileType.Sp130 ? DefaultUpdateTask.GetUpdateSp130(Model, filePath) : uft == UpdateFileType.ShortRepAndTOF ? DefaultUpdateTask.GetUpdateShortReportAndOutputFifoFiles(Model, filePath) : uft == UpdateFileType.Language ? DefaultUpdateTask.GetUpdateLanguage(Model, filePath) : null;
                // On a Modem link the SD firmware task replaces whatever was chosen, for any uft,
                // and the downloader is turned on.
                if (Model.Connection.ConnectionType == ConnectionType.Modem)
                {
                    updateTask = DefaultUpdateTask.GetUpdateFirmwareViaSd(Model, filePath);
                    useDownloader = true;
                }
                // A return inside the try skips the restart switch below, so a poll stopped above
                // stays stopped.
                if (updateTask == null)
                {
                    return;
                }
                updateTask.UseLegacy = false;
                updateTask.UseDownloader = useDownloader;
                // Only the Modem path copies IsAuthRequired onto the task, and it relies on the SD
                // task being a FirmwareSdUpdateTask.
                if (Model.Connection.ConnectionType == ConnectionType.Modem)
                {
                    (updateTask as FirmwareSdUpdateTask).AuthRequired = IsAuthRequired;
                }
                _updateMeter = new UpdateMeter(Model, updateTask);
                _updateMeter.ProgressChanged += (s, e) =>
                {
                    var progress = e.UpdateProgress;
                    var status = progress.UpdateStatus;
                    var resultString = progress.UpdateResult;
                    var nextStatus = status;
                    // UpdateStatus gets the raw status first and nextStatus at the end, so
                    // bindings may see two changes per event; nextStatus equals status unless a
                    // case below changes it.
                    UpdateStatus = status;
                    resultType = progress.UpdateResultType;
                    var notify = new MessagePayload("UpdateStatus", progress, this);
                    switch (resultType)
                    {
                        // Warnings and errors copy their text into UpdateResultText; other result
                        // types leave the last text in place.
                        case UpdateResultType.Warning:
                        case UpdateResultType.Error:
                            UpdateResultText = progress.UpdateResult;
                            break;
                        default:
                            break;
                    }
                    switch (status)
                    {
                        case UpdateStatus.NotReady:
                            break;
                        case UpdateStatus.Begin:
                            // Begin, download results, transfer-file and recovery statuses send
                            // the progress on the bus with its result text as Nickname; the
                            // download and recovery ones also show that text in UpdateStatusText.
                            notify.Nickname = resultString;
                            MessageBus.Current.SendMessage(notify);
                            break;
                        case UpdateStatus.SubBeginDownload:
                            break;
                        case UpdateStatus.SubDownloadSuccess:
                            notify.Nickname = resultString;
                            MessageBus.Current.SendMessage(notify);
                            UpdateStatusText = resultString;
                            break;
                        case UpdateStatus.SubDownloadFail:
                            notify.Nickname = resultString;
                            MessageBus.Current.SendMessage(notify);
                            UpdateStatusText = resultString;
                            break;
                        case UpdateStatus.SubBeginStartComm:
                            break;
                        case UpdateStatus.SubBeginStopLogging:
                            // After a begin-stop-logging event, UpdateStatus is left at
                            // SubEndStopLogging when the handler ends.
                            nextStatus = UpdateStatus.SubEndStopLogging;
                            break;
                        case UpdateStatus.SubEndStopLogging:
                            // Traced: Begin then SubEndStopLogging leaves UpdateStatus at
                            // SubBeginStopLogging, since the previous status was not the begin;
                            // SubBeginStopLogging then SubEndStopLogging leaves it at
                            // SubEndStopLogging.
                            if (previousStatus != UpdateStatus.SubBeginStopLogging)
                            {
                                nextStatus = UpdateStatus.SubBeginStopLogging;
                            }
                            break;
                        case UpdateStatus.SubTransferFile:
                            resultString = progress.UpdateResult;
                            notify.Nickname = resultString;
                            MessageBus.Current.SendMessage(notify);
                            break;
                        case UpdateStatus.SubSuccessTransferFile:
                            // The verdict comes from the previous event's result type, so an Error
                            // just before gives Fail and anything else gives Success. The verdict
                            // name goes out as the Nickname; nextStatus was not changed, so
                            // UpdateStatus reads SubSuccessTransferFile again when the handler
                            // ends.
                            UpdateStatus = lastResultType == UpdateResultType.Error ? UpdateStatus.Fail : UpdateStatus.Success;
                            notify.Nickname = UpdateStatus.ToString();
                            MessageBus.Current.SendMessage(notify);
                            break;

                        case UpdateStatus.SubBeginAuthentication:
                            break;
                        case UpdateStatus.SubEndAuthentication:
                            break;

                        case UpdateStatus.WaitingDisconnect:
                            // Recorded for the restart step, where it decides whether
                            // WaitForSecurityDisconnect is awaited.
                            _rebootConnType = Model.Connection.ConnectionType;
                            break;
                        case UpdateStatus.WaitingReconnect:
                            // This flag ends the USB wait in WaitForSecurityDisconnect.
                            IsRebootComplete = true;
                            MessageBus.Current.SendMessage(notify);
                            break;
                        case UpdateStatus.Success:
                            // Success and Fail messages go out with no Nickname set here.
                            MessageBus.Current.SendMessage(notify);
                            break;
                        case UpdateStatus.Fail:
                            MessageBus.Current.SendMessage(notify);
                            break;
                        case UpdateStatus.AttemptRecovery:
                            UpdateStatusText = resultString;
                            notify.Nickname = resultString;
                            MessageBus.Current.SendMessage(notify);
                            break;
                        case UpdateStatus.RecoveryConnectAttempt:
                            UpdateStatusText = resultString;
                            notify.Nickname = resultString;
                            MessageBus.Current.SendMessage(notify);
                            break;
                        case UpdateStatus.RecoveryConnectSuccess:
                            UpdateStatusText = resultString;
                            notify.Nickname = resultString;
                            MessageBus.Current.SendMessage(notify);
                            break;
                        case UpdateStatus.RecoveryConnectFail:
                            UpdateStatusText = resultString;
                            notify.Nickname = resultString;
                            MessageBus.Current.SendMessage(notify);
                            break;
                        default:
                            break;
                    }
                    UpdateStatus = nextStatus;
                    lastResultType = resultType;
                    previousStatus = status;
                };
                // Awaits the whole run with the caller's token; the progress handler above fires
                // during this await.
                await _updateMeter.BackgroundUpdateAsync(token).ConfigureAwait(false);
                #endregion Setup Update Tasks
            }
            catch (Exception ex)
            {
                // Any failure from setup or from the run ends up here; execution then continues to
                // the restart switch.
                var warning = $"{ex.ToFullExceptionString()}";
                Debug.WriteLine(warning);
            }
            #region Start Panel Update
            // Restart by the link type captured at the start: TCPIP waits 5 s and USB 6 s, each
            // then waiting for the reboot when the recorded reboot link matches; Modem and other
            // types restart at once, and BLE does not restart the poll.
            switch (cConnType)
            {
                case ConnectionType.TCPIP:
                    await Task.Delay(5000);
                    // With TCPIP recorded, WaitForSecurityDisconnect returns at once, so this
                    // branch adds no wait beyond the 5 s.
                    if (_rebootConnType == ConnectionType.TCPIP)
                    {
                        await WaitForSecurityDisconnect().ConfigureAwait(false);
                    }
                    await OnStartPanelUpdate().ToTask().ConfigureAwait(false);
                    break;
                case ConnectionType.BLE:
                    break;
                case ConnectionType.USB:
                    await Task.Delay(6000);
                    // When the reboot was recorded on USB, this waits for the WaitingReconnect
                    // event; otherwise the poll restarts right after the 6 s pause.
                    if (_rebootConnType == ConnectionType.USB)
                    {
                        await WaitForSecurityDisconnect().ConfigureAwait(false);
                    }
                    await OnStartPanelUpdate().ToTask().ConfigureAwait(false);
                    break;
                case ConnectionType.Modem:
                    await OnStartPanelUpdate().ToTask().ConfigureAwait(false);
                    break;
                default:
                    await OnStartPanelUpdate().ToTask().ConfigureAwait(false);
                    break;
            }
            #endregion Start Panel Update
        }

        /// <summary>
        /// Forwards the selected file path of the extracted set to the path overload.
        /// </summary>
        public virtual Task MultiSelectUpdateMeterAsync(ExtractedFiles extracted, UpdateFileType uft, CancellationToken token)
        {
            return MultiSelectUpdateMeterAsync(extracted.SelectedFilePath, uft, token);
        }

        /// <summary>
        /// Same flow as UpdateMeterAsync with three differences: the task is marked IsMultiSelect,
        /// IntEtFirmware builds its task with GetUpdateIntEt, and the progress handler has no
        /// recovery cases. AttemptRecovery and the RecoveryConnect statuses therefore fall to
        /// default, so they neither set UpdateStatusText nor send a message.
        /// </summary>
        public virtual async Task MultiSelectUpdateMeterAsync(string filePath, UpdateFileType uft, CancellationToken token)
        {
            var resultType = UpdateResultType.None;
            var lastResultType = UpdateResultType.None;
            var previousStatus = UpdateStatus.NotReady;
            var useDownloader = false;
            var cConnType = Model.Connection.ConnectionType;
            try
            {
                #region Stop Panel Updates
                switch (Model.Connection.ConnectionType)
                {
                    case ConnectionType.TCPIP:
                        if (IsPanelUpdateActive)
                        {
                            await OnStopPanelUpdate().ToTask().ConfigureAwait(false);
                        }
                        break;
                    case ConnectionType.BLE:
                        break;
                    case ConnectionType.USB:
                        if (IsPanelUpdateActive)
                        {
                            await OnStopPanelUpdate().ToTask().ConfigureAwait(false);
                        }
                        break;
                    case ConnectionType.Modem:
                        break;
                    default:
                        break;
                }
                #endregion Stop Panel Updates

                #region Setup Update Tasks
                var updateTask = uft == UpdateFileType.M831CFirmware ? DefaultUpdateTask.GetUpdateFirmware(Model, filePath) : uft == UpdateFileType.M831COptions ? DefaultUpdateTask.GetUpdateOptions(Model, filePath) : uft == UpdateFileType.AnalogTransfer ? DefaultUpdateTask.GetUpdateAnalogTransfer(Model, filePath) : uft == UpdateFileType.Eula ? DefaultUpdateTask.GetUpdateEula(Model, filePath) : uft == UpdateFileType.AudioReportMemory ? DefaultUpdateTask.GetUpdateAudioReportMemory(Model, filePath) : uft == UpdateFileType.Nr831Support ? DefaultUpdateTask.GetUpdateNr831Support(Model, filePath) : uft == UpdateFileType.PowerReset ? DefaultUpdateTask.GetUpdatePowerReset(Model, filePath) : uft == UpdateFileType.IntEtFirmware ? DefaultUpdateTask.GetUpdateIntEt(Model, filePath) : uft == UpdateFileType.Sp130 ? DefaultUpdateTask.GetUpdateSp130(Model, filePath) : uft == UpdateFileType.ShortRepAndTOF ? DefaultUpdateTask.GetUpdateShortReportAndOutputFifoFiles(Model, filePath) : uft == UpdateFileType.Language ? DefaultUpdateTask.GetUpdateLanguage(Model, filePath) : null;
                if (Model.Connection.ConnectionType == ConnectionType.Modem)
                {
                    updateTask = DefaultUpdateTask.GetUpdateFirmwareViaSd(Model, filePath);
                    useDownloader = true;
                }
                // As in UpdateMeterAsync, returning here skips the restart switch, so a poll
                // stopped above stays stopped.
                if (updateTask == null)
                {
                    return;
                }
                // Set before UpdateMeter is built, so the task carries the flag for the whole run.
                updateTask.IsMultiSelect = true;
                updateTask.UseLegacy = false;
                updateTask.UseDownloader = useDownloader;
                if (Model.Connection.ConnectionType == ConnectionType.Modem)
                {
                    (updateTask as FirmwareSdUpdateTask).AuthRequired = IsAuthRequired;
                }
                _updateMeter = new UpdateMeter(Model, updateTask);
                _updateMeter.ProgressChanged += (s, e) =>
                {
                    var progress = e.UpdateProgress;
                    var status = progress.UpdateStatus;
                    var resultString = progress.UpdateResult;
                    var nextStatus = status;
                    UpdateStatus = status;
                    resultType = progress.UpdateResultType;
                    var notify = new MessagePayload("UpdateStatus", progress, this);
                    switch (resultType)
                    {
                        case UpdateResultType.Warning:
                        case UpdateResultType.Error:
                            UpdateResultText = progress.UpdateResult;
                            break;
                        default:
                            break;
                    }
                    switch (status)
                    {
                        case UpdateStatus.NotReady:
                            break;
                        case UpdateStatus.Begin:
                            notify.Nickname = resultString;
                            MessageBus.Current.SendMessage(notify);
                            break;
                        case UpdateStatus.SubBeginDownload:
                            break;
                        case UpdateStatus.SubDownloadSuccess:
                            notify.Nickname = resultString;
                            MessageBus.Current.SendMessage(notify);
                            UpdateStatusText = resultString;
                            break;
                        case UpdateStatus.SubDownloadFail:
                            notify.Nickname = resultString;
                            MessageBus.Current.SendMessage(notify);
                            UpdateStatusText = resultString;
                            break;
                        case UpdateStatus.SubBeginStartComm:
                            break;
                        case UpdateStatus.SubBeginStopLogging:
                            nextStatus = UpdateStatus.SubEndStopLogging;
                            break;
                        case UpdateStatus.SubEndStopLogging:
                            if (previousStatus != UpdateStatus.SubBeginStopLogging)
                            {
                                nextStatus = UpdateStatus.SubBeginStopLogging;
                            }
                            break;
                        case UpdateStatus.SubTransferFile:
                            resultString = progress.UpdateResult;
                            notify.Nickname = resultString;
                            MessageBus.Current.SendMessage(notify);
                            break;
                        case UpdateStatus.SubSuccessTransferFile:
                            // Same verdict rule as UpdateMeterAsync: an Error on the previous
                            // event gives Fail in the Nickname.
                            UpdateStatus = lastResultType == UpdateResultType.Error ? UpdateStatus.Fail : UpdateStatus.Success;
                            notify.Nickname = UpdateStatus.ToString();
                            MessageBus.Current.SendMessage(notify);
                            break;

                        case UpdateStatus.SubBeginAuthentication:
                            break;
                        case UpdateStatus.SubEndAuthentication:
                            break;

                        case UpdateStatus.WaitingDisconnect:
                            _rebootConnType = Model.Connection.ConnectionType;
                            break;
                        case UpdateStatus.WaitingReconnect:
                            IsRebootComplete = true;
                            MessageBus.Current.SendMessage(notify);
                            break;
                        case UpdateStatus.Success:
                            MessageBus.Current.SendMessage(notify);
                            break;
                        case UpdateStatus.Fail:
                            MessageBus.Current.SendMessage(notify);
                            break;
                        default:
                            break;
                    }
                    UpdateStatus = nextStatus;
                    lastResultType = resultType;
                    previousStatus = status;
                };
                await _updateMeter.BackgroundUpdateAsync(token).ConfigureAwait(false);
                #endregion Setup Update Tasks
            }
            catch (Exception ex)
            {
                var warning = $"{ex.ToFullExceptionString()}";
                Debug.WriteLine(warning);
            }
            #region Start Panel Update
            // Same restart rules as UpdateMeterAsync, keyed on the link type captured at the
            // start.
            switch (cConnType)
            {
                case ConnectionType.TCPIP:
                    await Task.Delay(5000);
                    if (_rebootConnType == ConnectionType.TCPIP)
                    {
                        await WaitForSecurityDisconnect().ConfigureAwait(false);
                    }
                    await OnStartPanelUpdate().ToTask().ConfigureAwait(false);
                    break;
                case ConnectionType.BLE:
                    break;
                case ConnectionType.USB:
                    await Task.Delay(6000);
                    if (_rebootConnType == ConnectionType.USB)
                    {
                        await WaitForSecurityDisconnect().ConfigureAwait(false);
                    }
                    await OnStartPanelUpdate().ToTask().ConfigureAwait(false);
                    break;
                case ConnectionType.Modem:
                    await OnStartPanelUpdate().ToTask().ConfigureAwait(false);
                    break;
                default:
                    await OnStartPanelUpdate().ToTask().ConfigureAwait(false);
                    break;
            }
            #endregion Start Panel Update
        }

        /// <summary>
        /// Sends an options key through UpdateMeter using GetSetKeyGen. Only M831COptions builds a
        /// task; any other type returns before the restart and leaves a stopped poll stopped. There
        /// is no Modem override or downloader here, and the handler has no stop-logging remapping,
        /// transfer-file message or recovery cases; the transaction statuses arrive and do nothing.
        /// </summary>
        public override async Task KeyGenOptionUpdateAsync(string filePath, UpdateFileType uft, CancellationToken token = default)
        {
            var resultType = UpdateResultType.None;
            var lastResultType = UpdateResultType.None;
            var previousStatus = UpdateStatus.NotReady;
            var cConnType = Model.Connection.ConnectionType;
            try
            {
                #region Stop Panel Updates
                switch (Model.Connection.ConnectionType)
                {
                    case ConnectionType.TCPIP:
                        if (IsPanelUpdateActive)
                        {
                            await OnStopPanelUpdate().ToTask().ConfigureAwait(false);
                        }
                        break;
                    case ConnectionType.BLE:
                        break;
                    case ConnectionType.USB:
                        if (IsPanelUpdateActive)
                        {
                            await OnStopPanelUpdate().ToTask().ConfigureAwait(false);
                        }
                        break;
                    case ConnectionType.Modem:
                        break;
                    default:
                        break;
                }
                #endregion Stop Panel Updates

                #region Setup Update Tasks
                var updateTask = uft == UpdateFileType.M831COptions ? DefaultUpdateTask.GetSetKeyGen(Model, filePath) : null;
                if (updateTask == null)
                {
                    return;
                }
                updateTask.UseLegacy = false;
                _updateMeter = new UpdateMeter(Model, updateTask);
                _updateMeter.ProgressChanged += (s, e) =>
                {
                    var progress = e.UpdateProgress;
                    var status = progress.UpdateStatus;
                    var resultString = progress.UpdateResult;
                    var nextStatus = status;
                    UpdateStatus = status;
                    resultType = progress.UpdateResultType;
                    var notify = new MessagePayload("UpdateStatus", progress, this);
                    switch (resultType)
                    {
                        case UpdateResultType.Warning:
                        case UpdateResultType.Error:
                            UpdateResultText = progress.UpdateResult;
                            break;
                        default:
                            break;
                    }
                    switch (status)
                    {
                        case UpdateStatus.NotReady:
                            break;
                        case UpdateStatus.Begin:
                            notify.Nickname = resultString;
                            MessageBus.Current.SendMessage(notify);
                            break;
                        case UpdateStatus.SubBeginDownload:
                            break;
                        case UpdateStatus.SubDownloadSuccess:
                            notify.Nickname = resultString;
                            MessageBus.Current.SendMessage(notify);
                            UpdateStatusText = resultString;
                            break;
                        case UpdateStatus.SubDownloadFail:
                            notify.Nickname = resultString;
                            MessageBus.Current.SendMessage(notify);
                            UpdateStatusText = resultString;
                            break;
                        case UpdateStatus.SubBeginStartComm:
                            break;
                        case UpdateStatus.SubBeginTransaction:
                            break;
                        case UpdateStatus.SubSuccessTransferFile:
                            // Same verdict rule as UpdateMeterAsync: an Error on the previous
                            // event gives Fail in the message, and UpdateStatus returns to
                            // SubSuccessTransferFile at the end of the handler.
                            UpdateStatus = lastResultType == UpdateResultType.Error ? UpdateStatus.Fail : UpdateStatus.Success;
                            notify.Nickname = UpdateStatus.ToString();
                            MessageBus.Current.SendMessage(notify);
                            break;

                        case UpdateStatus.SubEndTransaction:
                            break;
                        case UpdateStatus.WaitingDisconnect:
                            // Recorded so the restart step below can decide whether to wait for
                            // the reboot.
                            _rebootConnType = Model.Connection.ConnectionType;
                            break;
                        case UpdateStatus.WaitingReconnect:
                            IsRebootComplete = true;
                            MessageBus.Current.SendMessage(notify);
                            break;
                        case UpdateStatus.Success:
                            MessageBus.Current.SendMessage(notify);
                            break;
                        case UpdateStatus.Fail:
                            MessageBus.Current.SendMessage(notify);
                            break;
                        default:
                            break;
                    }
                    UpdateStatus = nextStatus;
                    lastResultType = resultType;
                    previousStatus = status;
                };
                await _updateMeter.BackgroundUpdateAsync(token).ConfigureAwait(false);
                #endregion Setup Update Tasks
            }
            catch (Exception ex)
            {
                var warning = $"{ex.ToFullExceptionString()}";
                Debug.WriteLine(warning);
            }
            #region Start Panel Update
            // Same restart rules as UpdateMeterAsync, keyed on the link type captured before the
            // key was sent.
            switch (cConnType)
            {
                case ConnectionType.TCPIP:
                    await Task.Delay(5000);
                    if (_rebootConnType == ConnectionType.TCPIP)
                    {
                        await WaitForSecurityDisconnect().ConfigureAwait(false);
                    }
                    await OnStartPanelUpdate().ToTask().ConfigureAwait(false);
                    break;
                case ConnectionType.BLE:
                    break;
                case ConnectionType.USB:
                    await Task.Delay(6000);
                    if (_rebootConnType == ConnectionType.USB)
                    {
                        await WaitForSecurityDisconnect().ConfigureAwait(false);
                    }
                    await OnStartPanelUpdate().ToTask().ConfigureAwait(false);
                    break;
                case ConnectionType.Modem:
                    await OnStartPanelUpdate().ToTask().ConfigureAwait(false);
                    break;
                default:
                    await OnStartPanelUpdate().ToTask().ConfigureAwait(false);
                    break;
            }
            #endregion Start Panel Update
        }
        #endregion Update Commands
        #endregion Methods
    }
}
