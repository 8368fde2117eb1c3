/*
 * Abstract, partial view model holding the state a meter or calibrator tab exposes: firmware,
 * options and IntEt update progress, status and unbundle streaming, connection and authentication
 * flags, and menu visibility. Most derived flags live in ObservableAsPropertyHelper fields fed by
 * reactive pipelines, and the user actions are ReactiveCommand or RelayCommand instances.
 * Initialization is asynchronous: InitializeAsync waits for the base tab view model, sets default
 * display values, hooks activation and then registers the update pipelines. Callers await
 * Initialization before using the instance, and derived classes supply the time and run-state
 * operations.
 */
using System;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDDialogServiceStd.Interface;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.Utilities;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using static BrireTo.SDK.MimeMex.Properties.Resources;

namespace BrireTo.SDK.LDViewModelsStd.Base
{
    /// <summary>
    /// View model backing meters and calibrators
    /// </summary>
    public abstract partial class MeterViewModelBase : TabViewModelBase, IMeterViewModel
    {
        #region Fields
        /// <summary>
        /// Task returned by the Initialization property, so every caller awaits the same
        /// initialization run.
        /// </summary>
        private readonly Task _initialization;
        bool _isDisposed;
        /// <summary>
        /// New tabs start visible and expanded until state changes these defaults.
        /// </summary>
        VisibleState _tabVisibility = VisibleState.Visible;
        bool _isExpanded = true;
        bool _meterStateChangeVisible;
        string _formattedPcTime;
        string _formattedMeterTime;
        uint _meterEpoch;
        bool _canAutoDownload;
        bool _isStreaming;
        bool _isClosing;
        IObservable<bool> _noUpdateExecuting;
        bool _meterUpdateAvailable;
        UpdateProgressStage _updateStage;
        UpdateProgressView _updateView;
        string _updateFilePath;
        bool _updateSucceeded;
        bool _isUpdateInProgress;
        bool _hasGoneOffline;
        int _updateBar;
        double _updateProgressSpeed;
        bool _isProgressBarVisible;
        int _unbundleProgressBar;
        double _unbundleProgressSpeed;
        bool _unbundleProgressVisibility;
        bool _allFilesDownloaded;
        MeterViewModelBase _currentViewModel;
        IMeterViewModel _contextViewModel;
        bool _isSelectedForSettingsPush;
        bool _doStatusUpdate;
        bool _enableStatusUpdate;
        bool _doLiveStatusUpdate;
        IObservable<EventPattern<ProgressEventArgs>> _updateProgressObservable;
        /// <summary>
        /// Each SerialDisposable holds one subscription at a time, and assigning a new one disposes
        /// the previous, so restarting a status, unbundle or timeout subscription never leaves the
        /// old one running.
        /// </summary>
        SerialDisposable _statusSub;
        SerialDisposable _unbundleSub;
        SerialDisposable _updateTimeoutSub;
        bool _isStatusUpdateActive;
        bool _isUnbundleUpdateActive;
        bool _isProgressIndeterminate;
        /// <summary>
        /// Each ObservableAsPropertyHelper publishes the latest value of its source observable
        /// through Value and raises property change for bindings, so these read-only fields are set
        /// once and then follow their pipelines.
        /// </summary>
        readonly ObservableAsPropertyHelper<bool> _isAuthenticated;
        readonly ObservableAsPropertyHelper<bool> _isAdminUser;
        readonly ObservableAsPropertyHelper<bool> _isFormatEnabled;
        JObject _userInfo;
        bool _showUnbundleProgress;
        ExtractedFiles _extracted;
        readonly ObservableAsPropertyHelper<bool> _isMultiSelectCheckVisible;
        ImageId _multiSelectWarningIcon;
        bool _isFirmwareUpdateAvailable;
        bool _isOptionsUpdateAvailable;
        bool _isIntEtUpdateAvailable;
        bool _isAgencySupportEnabled;
        bool _isFirmwareAgencyApproved;
        AgencyType _agency;
        readonly ObservableAsPropertyHelper<string> _updateProgressMessage;
        readonly ObservableAsPropertyHelper<int> _updateProgressBar;
        readonly ObservableAsPropertyHelper<bool> _progressIsIndeterminate;
        readonly ObservableAsPropertyHelper<bool> _progressBarIsVisible;
        readonly ObservableAsPropertyHelper<FileState> _meterFileState;
        readonly ObservableAsPropertyHelper<bool> _isConnected;
        readonly ObservableAsPropertyHelper<bool> _firmwareUpdateAvailable;
        readonly ObservableAsPropertyHelper<bool> _optionsUpdateAvailable;
        readonly ObservableAsPropertyHelper<bool> _intEtUpdateAvailable;
        readonly ObservableAsPropertyHelper<bool> _isAnyMeterUpdateInProgress;
        readonly ObservableAsPropertyHelper<UpdateKind> _inProgressUpdateKind;
        readonly ObservableAsPropertyHelper<bool> _isConnectionModifiable;
        readonly ObservableAsPropertyHelper<bool> _isAuthRequired;
        readonly ObservableAsPropertyHelper<JObject> _statusJson;
        readonly ObservableAsPropertyHelper<bool> _showInList;

        readonly ObservableAsPropertyHelper<bool> _showMeterMenu;
        readonly ObservableAsPropertyHelper<bool> _showCalibratorMenu;
        readonly ObservableAsPropertyHelper<bool> _showOpsButton;

        /// <summary>
        /// Can-execute streams gating the matching commands below; a command is enabled only while
        /// its stream's latest value is true.
        /// </summary>
        IObservable<bool> _canUpdateFirmware;
        IObservable<bool> _canUpdateOptions;
        IObservable<bool> _canUpdateIntEt;
        IObservable<bool> _canStartStatusUpdate;
        IObservable<bool> _canStopStatusUpdate;
        IObservable<bool> _canStartUnbundleUpdate;
        IObservable<bool> _canStopUnbundleUpdate;
        bool _firmwareVersionIssue;
        bool _displayUnsupported;
        CompositeDisposable _disposables;
        int _activatedCount;

        /// <summary>
        /// Protected so derived meter types share the same utilities and persistence cache.
        /// </summary>
        protected readonly ICommonUtilities _commonUtilities;
        protected readonly IPersistenceManager _cache;

        private ReactiveCommand<Unit, Unit> _updateFirmwareCommand;
        private ReactiveCommand<Unit, Unit> _updateOptionsCommand;
        private ReactiveCommand<Unit, Unit> _updateIntEtCommand;
        private ReactiveCommand<Unit, Unit> _startStatusUpdateCommand;
        private ReactiveCommand<Unit, Unit> _stopStatusUpdateCommand;
        /// <summary>
        /// Unlike the other reactive commands, starting an unbundle update yields a RawResponse to
        /// subscribers instead of Unit.
        /// </summary>
        private ReactiveCommand<Unit, RawResponse> _startUnbundleUpdateCommand;
        private ReactiveCommand<Unit, Unit> _stopUnbundleUpdateCommand;
        private CommunityToolkit.Mvvm.Input.RelayCommand _infoCommand;
        /// <summary>
        /// Run/stop command taking an int parameter, matching the int argument of SetRunState.
        /// </summary>
        private CommunityToolkit.Mvvm.Input.RelayCommand<int> _runStopCommand;
        #endregion

        #region Abstract Members
        /// <summary>
        /// Derived classes convert a seconds-plus-microseconds timestamp into the PC and meter time
        /// values, either setting properties or returning the pair as strings.
        /// </summary>
        public abstract Task SetTimeProperties(uint seconds, uint microseconds);
        public abstract Task<Tuple<string, string>> GetPcMeterStatusDateTime(uint seconds, uint microseconds);
        /// <summary>
        /// Two run-state entry points: one takes a raw int and returns the reply JSON, the other
        /// takes a RunState and returns a JsonResponse.
        /// </summary>
        public abstract Task<JObject> SetRunState(int runState);
        public abstract Task<JsonResponse> SetRunStateAsync(RunState state);
        #endregion

        #region Properties

        /// <summary>
        /// A Task property that Callers can await before using the created instance of <see cref="MeterViewModelBase"/>.
        /// </summary>
        public override Task Initialization => _initialization;

        #endregion

        #region Constructor (s)
        /// <summary>
        /// Instantiate a <see cref="MeterViewModelBase"/>
        /// </summary>
        /// <param name="model">An implementation of <see cref="IMeterModel"/></param>
        protected MeterViewModelBase(IMeterModel model,
            ICommonUtilities commonUtilities)
            : this(model, commonUtilities, (IDevicePanelViewModel)null)
        {}

        #endregion

        #region Async Init & Activation
        /// <summary>
        /// Runs the instance setup in order: base initialization first, then defaults, then
        /// activation and pipeline registration.
        /// </summary>
        private async Task InitializeAsync()
        {
            // Awaited first so the base tab state is ready before the properties below overwrite
            // or depend on it.
            await base.Initialization;

            Nickname = string.Empty;

            // The notice text comes from the statically imported resource strings.
            UpdateNotice = GIDS_UpdateCollapseProjectWarning;

            ShowDebug = false;
            // Builds a diagnostic label from the runtime type and model key; for a type named
            // MeterXViewModel with key A1 it is "MeterXViewModel(A1)", and if Model is null the
            // key concatenates as empty, giving "MeterXViewModel()".
            ClassAndKey = GetType().Name + "(" + Model?.ModelKey + ")";

            // The callback runs on every activation of the view model, while this registration
            // itself happens once during initialization.
            this.WhenActivated(async d =>
            {
                // d is the activation's disposable container, so subscriptions OnActivated adds to
                // it are disposed when the view model deactivates.
                await OnActivated(d);
            });
            // The update, status and unbundle pipelines are wired on each activation as well.
            RegisterUpdatePipelines();
        }
        #endregion
    }
}
