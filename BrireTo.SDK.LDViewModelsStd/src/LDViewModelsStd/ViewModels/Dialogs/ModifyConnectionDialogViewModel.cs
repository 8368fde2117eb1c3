/*
 * Backs a modal dialog for editing a meter connection's host, port, secure flag and fixed-site
 * setting, then reporting the outcome through Result. The constructor builds throttled validity
 * properties for host and port, and InitializeAsync registers OnActivated, which creates the
 * commands and wires how the secure and default-port toggles drive Port. OkayEnabled carries the
 * host-and-port validity into the command gate, so Okay and Test Connection stay disabled until
 * both validators pass. OnOkay settles any fixed-site conflict through an interaction, then
 * refuses an endpoint that a visible device-source entry already uses, setting Result true only
 * when accepting.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MVVM;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LDConnectionStd.Utilities;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.LDDialogServiceStd.Interface;
using BrireTo.SDK.LDDialogServiceStd.Utilities;
using BrireTo.SDK.LDDialogServiceStd.ViewModels;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LDViewModelsStd.Interface;
using ReactiveUI;
using LDConstants = BrireTo.SDK.LorvaDex.Core.SlmConstants;

namespace BrireTo.SDK.LDViewModelsStd.ViewModels.Dialogs
{
    /// <summary>
    /// Result set to true or false ends the dialog. RequestReset and Resolution tell the caller
    /// which path was taken.
    /// </summary>
    public class ModifyConnectionDialogViewModel : ReactiveObservableBase, ICustomDialogViewModel
    {
        /// <summary>
        /// Started by the constructor and awaited by FactoryCreateAsync, so the factory hands back
        /// an instance whose text and activation hook are already set up.
        /// </summary>
        private readonly Task _initialization;
        private bool _fixedSite;
        private bool _useSecureEnabled;
        private bool _useSecure;
        private bool _useDefaultPort;
        private IObservable<bool> _okayEnabled;
        private readonly ObservableAsPropertyHelper<bool> _isPortEnabled;
        private readonly ObservableAsPropertyHelper<bool> _isHostValid;
        private readonly ObservableAsPropertyHelper<bool> _isPortValid;
        private readonly ObservableAsPropertyHelper<bool> _isHostAndPortValid;
        private bool? _result;
        private IDevicePanelViewModel _devPanel;
        private readonly IDeviceInfoQueryService _deviceInfoQueryService;
        private CompositeDisposable _disposables;
        /// <summary>
        /// The activation count and the fixed-site flag snapshot are fields the activation handler
        /// relies on alongside the original host and port below.
        /// </summary>
        private int _activatedCount;
        private bool _isModifying;
        private bool _origFixedSite;
        private KnownMeterReader _knownMeterList;
        private ushort _origPort;
        private string _origHost;
        private ReactiveCommand<Unit, Unit> _testConnectionCommand;
        private ReactiveCommand<Unit, Unit> _cancelCommand;
        private ReactiveCommand<Unit, Unit> _okayCommand;
        private ReactiveCommand<Unit, Unit> _resetCommand;
        private bool _isDisposed;
        private string _title = Resources.GIDS_modifyConnection;
        private string _meterName = "This is the Meter Name";
        private string _host = "123.456.789";
        private ushort _port = 80;
        private ushort _customPortOverride = LDConstants.DefaultSecurePort;
        private string _useSecureContent = string.Empty;
        private string _useSecureToolTip = string.Empty;
        private string _useDefaultPortContent = string.Empty;
        private string _useDefaultPortToolTip = string.Empty;
        private string _password = string.Empty;
        private string _testConnectionResult = string.Empty;
        private string _okToolTip = "";

        /// <summary>
        /// Builds the view model and waits for its initialization before returning it. The
        /// dependencies are passed straight to the constructor.
        /// </summary>
        public static async Task<ModifyConnectionDialogViewModel> FactoryCreateAsync(IDevicePanelViewModel devPanel,
            IDeviceInfoQueryService deviceInfoQueryService)
        {
            var vm = new ModifyConnectionDialogViewModel(devPanel, deviceInfoQueryService);
            return await vm.FactoryInitializeAsync();
        }

        private async Task<ModifyConnectionDialogViewModel> FactoryInitializeAsync()
        {
            await Initialization;
            return this;
        }

        public virtual Task Initialization => _initialization;

        private async Task InitializeAsync()
        {
            // Task.Delay(0) returns an already completed task, so the rest of this method runs
            // synchronously inside the constructor call.
            await Task.Delay(0);

            UseSecureContent = Resources.GIDS_UseSecureConnection;
            UseDefaultPortContent = Resources.GIDS_UseDefaultPort;

            // Commands are created only when a view activates this model. Until then the command
            // properties return null.
            this.WhenActivated(async d => await OnActivated(d));
        }

        public ModifyConnectionDialogViewModel(IDevicePanelViewModel devPanel,
            IDeviceInfoQueryService deviceInfoQueryService)
        {
            IsModal = true;
            _devPanel = devPanel;
            // No program registers the query service with the locator the panel asks.
            _deviceInfoQueryService = deviceInfoQueryService ?? new DeviceInfoQueryService();
            _disposables = new CompositeDisposable();

            // Update the validity of the host value every time the host 
            // value changes.
            _isHostValid = this.WhenAnyValue(x => x.Host)
                .Throttle(TimeSpan.FromMilliseconds(500), RxApp.MainThreadScheduler)
                .Select(y =>
                {
                    // The first host value that survives the 500 ms throttle becomes the original
                    // host. If Host is set within 500 ms of construction, the initial field value
                    // is dropped and the new value is recorded instead. OnOkay compares against
                    // this value.
                    if (_origHost == null)
                        _origHost = y;
                    // Any new host invalidates an earlier test outcome, so the shown result is
                    // cleared before validating.
                    TestConnectionResult = string.Empty;
                    return ValidateHost(y);
                })
                .Do(y => { })
                .ToProperty(this, x => x.IsHostValid, initialValue: false);

            // Update the validity of the port value every time the port value changes.
            _isPortValid = this.WhenAnyValue(x => x.Port)
                .Throttle(TimeSpan.FromMilliseconds(500), RxApp.MainThreadScheduler)
                .Select(y =>
                {
                    // A zero port is not recorded as the original, so capture keeps waiting until
                    // a non-zero value arrives.
                    if (_origPort == 0)
                        _origPort = y;
                    return ValidatePort(y);
                })
                .Do(y => { })
                .ToProperty(this, x => x.IsPortValid, initialValue: false);

            // Enable/disable port value entry every time the UseDefaultPort setting changes.
            _isPortEnabled = this.WhenAnyValue(x => x.UseDefaultPort)
                .Select(y => !y)
                .ToProperty(this, x => x.IsPortEnabled, initialValue: false);

            // Enable the ok button only when both the host and port contain valid information.
            _isHostAndPortValid = this.WhenAnyValue(x => x.IsHostValid, x => x.IsPortValid)
                .Select(y => IsHostValid && IsPortValid)
                .Do(y => { })
                .ToProperty(this, x => x.IsHostAndPortValid, initialValue: true);

            // Runs after every property helper exists, so the activation hook is registered
            // against a fully built object.
            _initialization = InitializeAsync();
        }

        private Task OnActivated(CompositeDisposable d)
        {
            // Snapshot of the fixed-site flag at activation. OnOkay checks a change from fixed to
            // non-fixed against this copy.
            _origFixedSite = _fixedSite;
            // Keeps the panel's device source as known when the dialog activated.
            _knownMeterList = _devPanel.DeviceSource;

            try
            {
                // Testing shares the Okay gate, so a connection test needs a non-empty host and a
                // non-zero port. The gate follows each observable OkayEnabled is given below.
                var okayEnabled = this.WhenAnyValue(x => x.OkayEnabled).Where(o => o != null).Switch();
                // Test Connection and Okay share the same gate, so both turn on and off together.
                _testConnectionCommand =
                    ReactiveCommand.CreateFromTask(async () => await OnTestConnection(), okayEnabled);
                _cancelCommand = ReactiveCommand.Create(OnCancel);
                _okayCommand = ReactiveCommand.CreateFromTask(OnOkay, okayEnabled);
                _resetCommand = ReactiveCommand.Create(OnReset);
                // Commands are assigned after the view may already be bound, so change
                // notifications are raised so bindings pick up the new instances.
                this.RaisePropertyChanged(nameof(TestConnectionCommand));
                this.RaisePropertyChanged(nameof(CancelCommand));
                this.RaisePropertyChanged(nameof(OkayCommand));
                this.RaisePropertyChanged(nameof(ResetCommand));

                // Set the CustomPortOverride from the port value from the device.
                CustomPortOverride = UseDefaultPort
                    ? UseSecure
                        ? LDConstants.DefaultSecurePort
                        : LDConstants.DefaultNonSecurePort
                    : Port;

                // If the command throws an exception put up an error dialog.
                Observable.Merge(_testConnectionCommand.ThrownExceptions, _cancelCommand.ThrownExceptions,
                        _okayCommand.ThrownExceptions)
                    .Do(ex => { })
                    .SelectMany(ex => SharedInteractions.UnhandledException.Handle(ex))
                    .Subscribe()
                    .DisposeWith(d);

                // Update the ok button states only when everything check out right.
                this.WhenAnyValue(x => x.IsHostAndPortValid)
                    .Select(y => Observable.Return(y))
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(z => OkayEnabled = z)
                    .DisposeWith(d);

                // Handle the toggling of the UseSecure and UseDefaultPort properties.
                this.WhenAnyValue(x => x.UseSecure, x => x.UseDefaultPort)
                    .Select(y => UseDefaultPort
                        ? UseSecure
                            ? LDConstants.DefaultSecurePort
                            : LDConstants.DefaultNonSecurePort
                        : CustomPortOverride)
                    .Subscribe(p => Port = p)
                    .DisposeWith(d);

                // Save changes to the custom port when the UseDefaultPort toggle is off.
                this.WhenAnyValue(x => x.Port).Select(y =>
                {
                    // Only a port typed while default-port is off is remembered. For example, with
                    // a custom port of 8443, turning default on moves Port to the secure default
                    // but leaves the override at 8443. Turning default off again restores Port to
                    // 8443 through the toggle subscription above.
                    if (!UseDefaultPort)
                        CustomPortOverride = y;
                    return y;
                }).Subscribe().DisposeWith(d);

                // Clear the test connection result when something changes.
                this.WhenAnyValue(x => x.IsHostValid, x => x.IsPortValid, x => x.UseSecure, x => x.UseDefaultPort)
                    .Select(y => TestConnectionResult = string.Empty).Subscribe().DisposeWith(d);

                Disposable.Create(() => { }).DisposeWith(d);
            }
            catch (Exception ex)
            {
                ex.ToFullExceptionString();
            }

            // All wiring runs synchronously, so a completed task is returned.
            return Task.CompletedTask;
        }

        public string Title
        {
            get => _title;
            set => this.RaiseAndSetIfChanged(ref _title, value);
        }

        public string MeterName
        {
            get => _meterName;
            set => this.RaiseAndSetIfChanged(ref _meterName, value);
        }

        public bool IsModifying
        {
            get => _isModifying;
            set => this.RaiseAndSetIfChanged(ref _isModifying, value);
        }

        public string Host
        {
            get => _host;
            set => this.RaiseAndSetIfChanged(ref _host, value);
        }

        public ushort Port
        {
            get => _port;
            set => this.RaiseAndSetIfChanged(ref _port, value);
        }

        public bool FixedSite
        {
            get => _fixedSite;
            set => this.RaiseAndSetIfChanged(ref _fixedSite, value);
        }

        public ReactiveUI.Interaction<KnownMeterEntry, FixedSiteConflictResolution> RequestFixedSiteChangeResolution
        {
            get;
        } = new ReactiveUI.Interaction<KnownMeterEntry, FixedSiteConflictResolution>();

        public ushort CustomPortOverride
        {
            get => _customPortOverride;
            set => this.RaiseAndSetIfChanged(ref _customPortOverride, value);
        }

        public bool UseSecureEnabled
        {
            get => _useSecureEnabled;
            set => this.RaiseAndSetIfChanged(ref _useSecureEnabled, value);
        }

        public bool UseSecure
        {
            get => _useSecure;
            set => this.RaiseAndSetIfChanged(ref _useSecure, value);
        }

        public string UseSecureContent
        {
            get => _useSecureContent;
            set => this.RaiseAndSetIfChanged(ref _useSecureContent, value);
        }

        public string UseSecureToolTip
        {
            get => _useSecureToolTip;
            set => this.RaiseAndSetIfChanged(ref _useSecureToolTip, value);
        }

        public bool UseDefaultPort
        {
            get => _useDefaultPort;
            set => this.RaiseAndSetIfChanged(ref _useDefaultPort, value);
        }

        public string UseDefaultPortContent
        {
            get => _useDefaultPortContent;
            set => this.RaiseAndSetIfChanged(ref _useDefaultPortContent, value);
        }

        public string UseDefaultPortToolTip
        {
            get => _useDefaultPortToolTip;
            set => this.RaiseAndSetIfChanged(ref _useDefaultPortToolTip, value);
        }

        public string Password
        {
            get => _password;
            set => this.RaiseAndSetIfChanged(ref _password, value);
        }

        public string TestConnectionResult
        {
            get => _testConnectionResult;
            set => this.RaiseAndSetIfChanged(ref _testConnectionResult, value);
        }

        public string OkToolTip
        {
            get => _okToolTip;
            set => this.RaiseAndSetIfChanged(ref _okToolTip, value);
        }

        /// <summary>
        /// Port entry is enabled only while the default-port toggle is off.
        /// </summary>
        public bool IsPortEnabled => _isPortEnabled.Value;

        /// <summary>
        /// Holds an observable rather than a bool. Each validity change replaces it with a
        /// one-value observable, and the command gate switches to the newest one.
        /// </summary>
        public IObservable<bool> OkayEnabled { get => _okayEnabled; set => this.RaiseAndSetIfChanged(ref _okayEnabled, value); }

        public bool IsHostValid => _isHostValid.Value;

        public bool IsPortValid => _isPortValid.Value;

        public bool IsHostAndPortValid => _isHostAndPortValid.Value;

        public bool? Result
        {
            get => _result;
            set => this.RaiseAndSetIfChanged(ref _result, value);
        }

        public bool IsModal { get; set; }

        /// <summary>
        /// Set to true only when the user confirms a reset in OnReset.
        /// </summary>
        public bool RequestReset { get; set; }

        public int Id { get; set; }

        public MeterType Type { get; set; }

        public string SerialNumber { get; set; }

        /// <summary>
        /// Records the conflict choice from OnOkay, and only when it is RemoveThis or RemoveOther.
        /// </summary>
        public FixedSiteConflictResolution Resolution { get; private set; }
        
        public IDevicePanelViewModel DevicePanel => _devPanel;

        public ReactiveCommand<Unit, Unit> TestConnectionCommand => _testConnectionCommand;

        public ReactiveCommand<Unit, Unit> CancelCommand => _cancelCommand;

        public ReactiveCommand<Unit, Unit> OkayCommand => _okayCommand;

        public ReactiveCommand<Unit, Unit> ResetCommand => _resetCommand;

        private bool ValidateHost(string host)
        {
            // A null, empty or whitespace-only host fails. Only a failing value writes OkToolTip,
            // so a later valid value leaves the last message in place.
            var retVal = !string.IsNullOrWhiteSpace(host);
            if (!retVal)
                OkToolTip = Resources.GIDS_MUST_ENTER_HOST;

            return retVal;
        }

        private bool ValidatePort(ushort port)
        {
            var retVal = true;
            // Zero is the only rejected value, so any port from 1 to 65535 passes.
            if (port == 0)
            {
                OkToolTip = Resources.GIDS_MUST_ENTER_VALID_PORT;
                retVal = false;
            }

            return retVal;
        }

        private async Task<Unit> OnTestConnection()
        {
            var meterType = MeterType.Unknown;
            // Endpoint is formed as host:port, so host meter1 with port 443 gives meter1:443. The
            // secure flag is read once so the query uses the values from when the test started.
            var ep = $"{Host}:{Port}";
            var secure = UseSecure;

            // The service call is wrapped as an observable and the first result is awaited.
            meterType = await Observable
                .StartAsync(async () => await _deviceInfoQueryService.GetMeterType(ep, secure))
                .FirstAsync();

            // An Unknown meter type is reported as a failed connection. Any other type counts as
            // success.
            TestConnectionResult = meterType == MeterType.Unknown
                ? Resources.GIDS_UnableToConnect
                : Resources.GIDS_ConnectionSucceeded;

            return Unit.Default;
        }

        private void OnCancel()
        {
            // False ends the dialog without applying changes.
            Result = false;
        }

        private void OnReset()
        {
            // Asks for confirmation first. Only a Yes answer sets RequestReset and then Result to
            // true, and the continuation runs after the message dialog completes.
            DialogService.InvokeDialog(new MessageDialogViewModel
            {
                Title = Resources.GIDS_CLEAR_TCP_CONFIRM_TITLE,
                Message = Resources.GIDS_CLEAR_TCP_CONFIRM_TEXT,
                Button = LDMessageBoxButton.YesNo
            }, this)
                .ContinueWith(async t =>
                {
                    if (await t == LDMessageBoxResult.Yes)
                    {
                        RequestReset = true;
                        Result = true;
                    }
                });
        }

        private async Task OnOkay()
        {
            // The single-pass loop lets a Cancel resolution break out before Result is set, so the
            // dialog stays open.
            do
            {
                // Conflict handling applies only when fixed-site was on at activation and is now
                // off.
                if (_origFixedSite && !_fixedSite)
                {
                    // A non-null entry means another non-fixed-site entry exists for this meter
                    // type and serial number, so the view is asked how to resolve it.
                    var knownMeterEntry = _devPanel.DeviceSource.GetNonFixedSite(Type, SerialNumber);
                    if (knownMeterEntry != null)
                    {
                        var resolution = await RequestFixedSiteChangeResolution.Handle(knownMeterEntry);
                        if (resolution == FixedSiteConflictResolution.Cancel)
                        {
                            break;
                        }

                        // Any other non-Cancel choice continues without recording a resolution.
                        if (resolution == FixedSiteConflictResolution.RemoveThis ||
                            resolution == FixedSiteConflictResolution.RemoveOther)
                        {
                            Resolution = resolution;
                        }
                    }
                }

                // An unchanged host accepts immediately. The comparison uses the host captured by
                // the validator, and the port plays no part here.
                Result = _origHost == _host;

                if (Result == false)
                {
                    // Only visible entries whose host and port both match the new endpoint count
                    // as clashes.
                    var entries = _devPanel.DeviceSource.GetEntries()
                        .Where(m => m.ActiveHost == _host &&
                                    m.Hidden == false &&
                                    m.ActivePort == _port).ToList();
                    // No clash accepts with Result true. One clash names the meter, plus its
                    // project when the panel finds one. More clashes show a general message. In
                    // both clash cases Result stays false and the message is shown through the
                    // test result text.
                    switch (entries.Count)
                    {
                        case 0:
                            Result = true;
                            break;

                        case 1:
                            {
                                var me = entries[0];
                                var pe = _devPanel.GetProject(me.ProjectId);
                                var strMeterInUse = pe == null
                                    ? string.Format(Resources.GIDS_EP_ALREADY_IN_USE, me)
                                    : string.Format(Resources.GIDS_EP_ALREADY_IN_USE_PROJ, me, pe.Name);
                                TestConnectionResult = strMeterInUse;
                                break;
                            }

                        default:
                            TestConnectionResult = Resources.GIDS_EP_ALREADY_IN_USE_MULTI;
                            break;
                    }
                }
            } while (false);
        }

        public bool IsDisposed
        {
            get => _isDisposed;
            set => this.RaiseAndSetIfChanged(ref _isDisposed, value);
        }

        /// <summary>
        /// Guarded by _isDisposed, so a second call skips the cleanup and only reaches the base
        /// call. The base Dispose runs in finally, even if releasing the subscriptions throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!_isDisposed)
                {
                    if (disposing)
                    {
                        // Subscriptions are released only on an explicit dispose, and the field is
                        // nulled so later calls find nothing to release.
                        _disposables?.Dispose();
                        _disposables = null;
                    }

                    IsDisposed = true;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }
}
