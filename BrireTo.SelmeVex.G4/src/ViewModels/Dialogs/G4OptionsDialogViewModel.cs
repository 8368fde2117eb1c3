using CommunityToolkit.Mvvm.Messaging;
using Humanizer;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MVVM;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Utilities;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.LDDialogServiceStd.Interface;
using BrireTo.SDK.LDDialogServiceStd.Utilities;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.Tools.WinSpecific.Utilities;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

using Unit = System.Reactive.Unit;

namespace BrireTo.SelmeVex.G4.ViewModels.Dialogs
{
    /// <summary>
    /// Contains logic for when a user clicks the 'Options' button in the G4 Utility
    /// </summary>
    [SupportedOSPlatform("windows10.0.19041")]
    public class G4OptionsDialogViewModel : ReactiveObservableBase, ICustomDialogViewModel, IDialogViewModel
    {
        /// <summary>
        /// Backing field for IsDisposed
        /// </summary>
        private bool _isDisposed;

        /// <summary>
        /// Backing field for ShowLogging
        /// </summary>
        private bool _showLogging;

        /// <summary>
        /// Backing field for ShowDebugging
        /// </summary>
        private bool _showDebugging;

        /// <summary>
        /// The task that performs the initialization of this view model
        /// </summary>
        private readonly Task _initialization;

        /// <summary>
        /// The auto-update manager used to check for and download updates
        /// </summary>
        private AutoUpdateManager _updateManager;

        /// <summary>
        /// The main window's view model
        /// </summary>
        private readonly MainWindowViewModel _mainWindowVm;

        /// <summary>
        /// This form's cache repository
        /// </summary>
        private IPersistenceManager _cache;

        /// <summary>
        /// Backing field for Title
         /// </summary>
         private string _title;
       
         /// <summary>
         /// Gets or sets the Native window's title
         /// </summary>
         public string Title
         {
             get => _title;
             set => this.RaiseAndSetIfChanged(ref _title, value);
         }


        /// <summary>
        /// Gets or sets the meters
        /// </summary>
        private ObservableCollection<MeterSelectionItem> _meters;

        /// <summary>
        /// Gets or sets the metric render-options
        /// </summary>
        private string _renderOptions;

        /// <summary>
        /// Gets or sets the Download Event
        /// </summary>
        private DownloadEvent _downloadEvent;

        /// <summary>
        /// Gets or sets a value indicating whether stale files are deleted automatically
        /// </summary>
        private bool _deleteStaleFiles;

        /// <summary>
        /// Gets or sets the maximum age of any file before being deleted
        /// </summary>
        private int _autoDeleteAge;

        /// <summary>
        /// Gets or sets a value indicating whether to hide Known Meters entries more than 30 days since last exported/downloaded
        /// </summary>
        private bool _hideKnownMetersOlderThan30Days;

        /// <summary>
        /// Gets or sets the number of days of Known Meter entries to retain.
        /// </summary>
        private int _hideKnownMetersOlderThanDays;

        /// <summary>
        /// Gets or sets an observer to manage the automatic deletion options visibility
        /// </summary>
        private int _showAutoDeleteMagic;

        /// <summary>
        /// Gets or sets an observer for when the 'Automatic Deletion' section of the dialog should be visible or not
        /// </summary>
        private readonly ObservableAsPropertyHelper<bool> _isShowingAutoDelete;

        /// <summary>
        /// Gets or sets if "Use file names from the command line" should be enabled
        /// </summary>
        private bool _useCmdLineFileNames;

        /// <summary>
        /// Gets or sets if "Export to JSON on Download" should be enabled
        /// </summary>
        private bool _exportToJsonOnDownload;

        /// <summary>
        /// Gets or sets if "Export to XLSX on Download" should be enabled
        /// </summary>
        private bool _exportToXlsxOnDownload;

        /// <summary>
        /// Gets or sets if "Export to CSV on Download" should be enabled
        /// </summary>
        private bool _exportToCsvOnDownload;
        /// <summary>
        /// Should CSV export files also post to the job folder
        /// </summary>
        private bool _csvExportMultipleFolders;

        /// <summary>
        /// Gets or sets if "Export Sound Records on Download" should be enabled
        /// </summary>
        private bool _exportSoundRecordsOnDownload;

        /// <summary>
        /// Gets or sets if "Send Files to Recycle Bin" should be enabled
        /// </summary>
        private bool _sendFilesToRecycleBin;

        /// <summary>
        /// Gets or sets a value indicating whether observation groups should be listed and used in the metric names 
        /// </summary>
        private bool _groupMetrics;

        /// <summary>
        /// Gets or sets a value indicating whether to pin metric column names 
        /// </summary>
        private bool _pinMetrics;

        /// <summary>
        /// Status Interval Update Interval (in seconds) for Connected LD 821/822/883 meters
        /// </summary>
        private int _statusInterval;

        /// <summary>
        /// Scan Period Update Interval (in seconds) for Known Meters List
        /// </summary>
        private int _scanPeriod;

        /// <summary>
        /// Contains the component logic to manage a selected ComboBox option for the view to use via the Dependency Properties
        /// </summary>
        private ComboBoxItem<int> _statusIntervalSelectedItem;

        /// <summary>
        /// Represents the contents within the list of possible ComboBox options for the choices a user can select 
        /// for the status interval the as "StatusIntervalSelectedItem"
        /// </summary>
        private IList<ComboBoxItem<int>> _statusIntervalOptions;

        /// <summary>
        /// Contains the component logic to manage a selected ComboBox option for the view to use via the Dependency Properties
        /// </summary>
        private ComboBoxItem<int> _scanPeriodSelectedItem;

        /// <summary>
        /// Represents the contents within the list of possible ComboBox options for the choices a user can select 
        /// for the status interval the as "ScanPeriodSelectedItem"
        /// </summary>
        private IList<ComboBoxItem<int>> _scanPeriodOptions;
       
        

        /// <summary>
        /// Contains the component logic for the view to use regarding the "Sampling" section top level header
        /// </summary>
        private string _statusIntervalText;

        /// <summary>
        /// Contains the component logic for the view to use regarding the intended tooltip for the "Sampling" statusIntervaltText Label-TextBlock control
        /// </summary>
        private string _statusintervalToolTip;

        /// <summary>
        /// Contains the component logic for the view to use regarding the "Scan" top level GroupBox control
        /// </summary>
        private string _scanPeriodText;

        /// <summary>
        /// Backing field for ScanPeriodToolTip
        /// </summary>
        private string _scanPeriodToolTip;


        /// <summary>
        /// Backing helper for IsEnableBleVisible, driven by CanEnableBle
        /// </summary>
        private readonly ObservableAsPropertyHelper<bool> _isEnableBleVisible;

        /// <summary>
        /// Number of seconds per minute used to build the interval options
        /// </summary>
        private const int _minutesPerHour = 60;

        /// <summary>
        /// Result of interaction if El Is Greater Or Equal To Win10
        /// </summary>
        private IObservable<bool> _canEnableBle;

        /// <summary>
        /// The Boolean calculated result of if the current OS is Win10 or greater or not
        /// </summary>
        private bool _isWindows10OrGreater;

        /// <summary>
        /// When checked, enables Secure Communication (Encryption) with SLMs
        /// </summary>
        private bool _isUseSecureCommChecked;

        /// <summary>
        /// Gets or sets a value indicating whether the connection server should be installed as a service or run as an administrator
        /// </summary>
        private bool _connServerAsService;

        /// <summary>
        /// Gets or sets a value indicating whether the connection server should be installed as a service or run as an administrator
        /// </summary>
        private bool _autoDownloadAsService;

       
        /// <summary>
        /// Gets or sets a value indicating whether to sync meter time automatically
        /// </summary>
        private bool _syncMeterTime;

        /// <summary>
        /// Gets or sets a value indicating whether to push the nickname to the meter
        /// </summary>
        private bool _pushNicknameToUserField;

        /// <summary>
        /// Gets or sets the UserField setting
        /// </summary>
        private int _userField;

        /// <summary>
        /// Gets or sets a value indicating whether to sync on a predetermined time of day
        /// </summary>
        private bool _syncOnTimeOfDay;

        /// <summary>
        /// Gets or sets the minutes to sync meter time
        /// </summary>
        private double _syncTimeMinutes;

        /// <summary>
        /// Gets or sets the hours to sync meter time
        /// </summary>
        private double _syncTimeHours;

        /// <summary>
        /// Gets or sets the Source of this form (the G4_Utilites)
        /// </summary>
        public KnownMeterReader Source { get; set; }

        /// <summary>
        /// Gets or sets the "User-Field" names
        /// </summary>
        private IList<ComboBoxItem<int>> _userFieldNames;

        /// <summary>
        /// SLM Metric search column
        /// </summary>
        private string _slmMetric;

        /// <summary>
        /// FFT Metric search column
        /// </summary>
        private string _fftMetric;

        /// <summary>
        /// Recording Attendant Metric search column
        /// </summary>
        private string _raMetric;

        /// <summary>
        /// Vibration Metric search column
        /// </summary>
        private string _vibrationMetric;

        /// <summary>
        /// Hand-Arm Metric search column
        /// </summary>
        private string _handArmMetric;

        /// <summary>
        /// Whole-Body Metric search column
        /// </summary>
        private string _wholeBodyMetric;

        /// <summary>
        /// X21 Metric search column
        /// </summary>
        private string _x21Metric;

        /// <summary>
        /// Gets or sets a value indicating whether to reduce client connect attempts to one simultaneous send/receive at a time
        /// </summary>
        private bool? _allowMultiClientStreaming;

        /// <summary>
        /// When checked, downloads a list of current documents from the server and updates any that are out-of-date
        /// </summary>
        private CheckForDocs _autoUpdateDocs;

        /// <summary>
        /// When checked, downloads a list of current the firmware from the server and determines if a new version is available
        /// </summary>
        private CheckForFw _autoUpdateFw;
        
        /// <summary>
        /// When checked, downloads a list of current client applications from the server and updated any that are out-of-date
        /// </summary>
        private CheckForApps _autoUpdateApp;

        /// <summary>
        /// When checked, update file(s) are retained in the STORAGE folder after update
        /// </summary>
        private bool _retainOldFw;
        

        /// <summary>
        /// Gets or sets the available Logging diagnostic levels to select
        /// </summary>
        private ObservableCollection<EnumValueSelection<LogLevel>> _logLevelSelections = new ObservableCollection<EnumValueSelection<LogLevel>>();

        /// <summary>
        /// Gets or sets the available Log retention options
        /// </summary>
        private ObservableCollection<LogRetentionSelection> _logRetentionSelections = new ObservableCollection<LogRetentionSelection>();

        /// <summary>
        /// Gets or sets the Logging Options available to select
        /// </summary>
        private ObservableCollection<LoggingOption> _loggingOptions = new ObservableCollection<LoggingOption>();

        /// <summary>
        /// Gets or sets the Selected diagnostic level
        /// </summary>
        private EnumValueSelection<LogLevel> _logLevelItem;

        /// <summary>
        /// Gets or sets the Selected Log Retention item
        /// </summary>
        private LogRetentionSelection _logRetentionItem;
        

        /// <summary>
        /// Gets or sets the port number of the connection server
        /// </summary>
        private ushort _serverPort;

        /// <summary>
        /// Gets or sets a value indicating whether the Connection Server Log View should be shown
        /// </summary>
        private bool _showConnServer;

        /// <summary>
        /// Gets or sets a value indicating whether the Humidity/Light/Dust Log View should be shown
        /// </summary>
        private bool _showHlds;

        /// <summary>
        /// The disposables owned by this view model
        /// </summary>
        private CompositeDisposable _disposables;

        /// <summary>
        /// Backing field for CancelCommand
        /// </summary>
        private ReactiveCommand<Unit, Unit> _cancelCommand;

        /// <summary>
        /// Backing field for EnableBleCommand
        /// </summary>
        private ReactiveCommand<Unit, Unit> _enableBleCommand;

        /// <summary>
        /// Backing field for ConfirmEnableBle
        /// </summary>
        private Interaction<string, bool> _confirmEnableBle;

        /// <summary>
        /// Backing field for CheckForUpdates
        /// </summary>
        private ReactiveCommand<Unit, Unit> _checkForUpdates;

        /// <summary>
        /// Backing field for DownloadingUpdates
        /// </summary>
        private bool _downloadingUpdates;

        /// <summary>
        /// Backing field for ForceBleFwUpdate
        /// </summary>
        private ForceBleFwUpload _forceBleFwUpdate;

        /// <summary>
        /// Backing field for EnableMultiMeterOptionUpload
        /// </summary>
        private bool _enableMultiMeterOptionUpload;

        /// <summary>
        /// Backing field for ShowOmittedData
        /// </summary>
        private bool showOmittedData;

        /// <summary>
        /// Line break used in composed tooltips
        /// </summary>
        private readonly string _cr = Environment.NewLine;

       

        /// <summary>
        /// Gets a value indicating whether this instance is disposed.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is disposed; otherwise, <c>false</c>.
        /// </value>
        public bool IsDisposed
        {
            get => _isDisposed;
            set => this.RaiseAndSetIfChanged(ref _isDisposed, value);
        }


        /// <summary>
        /// Gets a value indicating whether this instance can check for updates.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance can check for updates; otherwise, <c>false</c>.
        /// </value>
        public IObservable<bool> CanCheckForUpdates { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is downloading updates.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is downloading updates; otherwise, <c>false</c>.
        /// </value>
        public bool DownloadingUpdates { get => _downloadingUpdates; set => this.RaiseAndSetIfChanged(ref _downloadingUpdates, value); }

        #region Logging Source Lists

        /// <summary>
        /// Factory method to create an instance of G4OptionsDialogViewModel.
        /// </summary>
        /// <param name="cache"></param>
        /// <param name="autoUpdateManager"></param>
        /// <param name="meterReader"></param>
        /// <param name="serviceControl">The service control utility</param>
        /// <param name="mainWindowVm">The main window's view model</param>
        /// <returns>
        /// An initialized instance of G4OptionsDialogViewModel
        /// </returns>
        public static Task<G4OptionsDialogViewModel> FactoryCreateAsync(
            IPersistenceManager cache,
            AutoUpdateManager autoUpdateManager,
            KnownMeterReader meterReader,
            IServiceControlUtility serviceControl,
            MainWindowViewModel mainWindowVm
        )
        {
            var instance = new G4OptionsDialogViewModel(
                cache,
                autoUpdateManager,
                meterReader,
                serviceControl,
                mainWindowVm
            );

            // Callers get the instance only after the Initialization task has completed.
            return instance.FactoryInitializeAsync();
        }

        /// <summary>
        /// Factory method to create an instance of G4OptionsDialogViewModel.
        /// </summary>
        /// <returns>
        /// An initialized instance of G4OptionsDialogViewModel
        /// </returns>
        private async Task<G4OptionsDialogViewModel> FactoryInitializeAsync()
        {
            await Initialization;
            return this;
        }

        /// <summary>
        /// Gets a task that when await-ed for completion indicates semantically that the viewmodel is fully initialized, and ready to be activated
        /// </summary>
        public virtual Task Initialization => _initialization;

        /// <summary>
        /// Perform the internal ViewModel member variable initialization to ensure data integrity of the internal logic prior to display
        /// </summary>
        /// <returns>
        /// A task that completes when the initialization is done
        /// </returns>
        private async Task InitializeAsync()
        {
            await Task.Delay(0);
            Title = Resources.GIDS_SLM_UTILITY_G4_OPTIONS;

            StatusIntervalText = Resources.GIDS_StatusInterval;
            StatusintervalToolTip = Resources.GIDS_StatusIntervalToolTip;

            // Each value is the interval in seconds. The minute entries reduce to minutes × 60: (5
            // × 60 × 60) / 60 = 300 and (10 × 60 × 60) / 60 = 600. Any saved value is matched
            // against these values by GetSelectedItem.
            _statusIntervalOptions = new List<ComboBoxItem<int>>
            {
                new ComboBoxItem<int> (Resources.GIDS_second.ToQuantity(1), 1),
                new ComboBoxItem<int> (Resources.GIDS_second.ToQuantity(2), 2),
                new ComboBoxItem<int> (Resources.GIDS_second.ToQuantity(5), 5),
                new ComboBoxItem<int> (Resources.GIDS_second.ToQuantity(10), 10),
                new ComboBoxItem<int> (Resources.GIDS_second.ToQuantity(15), 15),
                new ComboBoxItem<int> (Resources.GIDS_second.ToQuantity(30), 30),
                new ComboBoxItem<int> (Resources.GIDS_minute.ToQuantity(1), _minutesPerHour),
                new ComboBoxItem<int> (Resources.GIDS_minute.ToQuantity(5), (5 * _minutesPerHour * _minutesPerHour) / _minutesPerHour),
                new ComboBoxItem<int> (Resources.GIDS_minute.ToQuantity(10), (10 * _minutesPerHour * _minutesPerHour) / _minutesPerHour)
            };

            ScanPeriodText = Resources.GIDS_ScanPeriod;
            ScanPeriodToolTip = Resources.GIDS_ScanPeriodToolTip;
            // Same set of seconds values as the status interval options, so a saved scan period
            // maps onto the same choices.
            _scanPeriodOptions = new List<ComboBoxItem<int>>
            {
                new ComboBoxItem<int> (Resources.GIDS_second.ToQuantity(1), 1),
                new ComboBoxItem<int> (Resources.GIDS_second.ToQuantity(2), 2),
                new ComboBoxItem<int> (Resources.GIDS_second.ToQuantity(5), 5),
                new ComboBoxItem<int> (Resources.GIDS_second.ToQuantity(10), 10),
                new ComboBoxItem<int> (Resources.GIDS_second.ToQuantity(15), 15),
                new ComboBoxItem<int> (Resources.GIDS_second.ToQuantity(30), 30),
                new ComboBoxItem<int> (Resources.GIDS_minute.ToQuantity(1), _minutesPerHour),
                new ComboBoxItem<int> (Resources.GIDS_minute.ToQuantity(5), (5 * _minutesPerHour * _minutesPerHour) / _minutesPerHour),
                new ComboBoxItem<int> (Resources.GIDS_minute.ToQuantity(10), (10 * _minutesPerHour * _minutesPerHour) / _minutesPerHour)
            };

            _userFieldNames = new List<ComboBoxItem<int>>
            {
                new ComboBoxItem<int>(Resources.GIDS_Field1, 0),
                new ComboBoxItem<int>(Resources.GIDS_Field2, 1),
                new ComboBoxItem<int>(Resources.GIDS_Field3, 2)
            };

            _meters = new ObservableCollection<MeterSelectionItem>();


            // Activation wiring is registered here, so commands and subscriptions are created only
            // when the view activates. The activation disposable d is handed to OnActivated.
            this.WhenActivated(async d =>
            {
                await OnActivated(d);
            });

        }


        /// <summary>
        /// Default constructor
        /// </summary>
        [Obsolete("For Xaml reference only!")]
        public G4OptionsDialogViewModel() : this(
                null!,
                null!,
                (KnownMeterReader)null!,
                null!,
                null!)
        { }


        /// <summary>
        /// Constructor
        /// </summary>
        public G4OptionsDialogViewModel(IPersistenceManager cache, AutoUpdateManager updateManager, KnownMeterReader meterReader, IServiceControlUtility serviceControl, MainWindowViewModel mainWindowVm)
        {
            _updateManager = updateManager;
            Cache = cache;
            Source = meterReader;
            ServiceControl = serviceControl;
            _mainWindowVm = mainWindowVm;

            // Only entries whose auto-download is not Disabled get a config here. Configs for
            // meters that are not listed in Meters are pruned on activation.
            AutoDownloadConfigs = new BatchObservableCollection<IndividualAutoDownloadCase>(
                    Source.GetEntries()
                        .Where(e => e.AutoDownload != DownloadEvent.ManualOnly)
                        .Select(e => new IndividualAutoDownloadCase(e))
                    );


            SlmMetrics = SlmRecord.GetMetrics(InstrumentMode.Slm);
            FftMetrics = SlmRecord.GetMetrics(InstrumentMode.Fft);
            RaMetrics = SlmRecord.GetMetrics(InstrumentMode.RT60);
            VibrationMetrics = HvmRecord.GetMetrics(OperatingMode.Vibration);
            HandArmMetrics = HvmRecord.GetMetrics(OperatingMode.HandArm);
            WholeBodyMetrics = HvmRecord.GetMetrics(OperatingMode.WholeBody);
            X21Metrics = SpartanRecord.GetMetrics();

            _disposables = [];
            // Must run before LoadOptions, which matches saved levels and retention against these
            // populated lists.
            PopulateLoggingItemsSources();

            _isEnableBleVisible = this.WhenAnyObservable(x => x.CanEnableBle)
                .Select(y => y)
                .ToProperty(this, x => x.IsEnableBleVisible, scheduler: null);

            if (Cache != null)
            {
                LoadOptions();
        
                var showAutoDelete = Cache.Get<bool>("Options", "ShowAutoDelete", false);
                // Auto-delete visibility is stored as a bool but driven through this counter. 6
                // passes the "> 5" test below and 0 does not, so the saved flag round-trips
                // through the magic value.
                ShowAutoDeleteMagic = showAutoDelete ? 6 : 0;
                // Only created when a cache exists. Without one the helper stays null and
                // IsShowingAutoDelete reports false.
                _isShowingAutoDelete = this.WhenAnyValue(x => x.ShowAutoDeleteMagic)
                    .Select(y => y > 5)
                    .ToProperty(this, x => x.IsShowingAutoDelete, showAutoDelete, scheduler: null);
            }

            // A check is allowed only when at least one of docs, firmware or apps is selected and
            // no download is in progress. The in-progress condition blocks a second check while
            // DownloadingUpdates is true.
            this.CanCheckForUpdates = this.WhenAnyValue(
                x => x.AutoUpdateDocs,
                x => x.AutoUpdateFw,
                x => x.AutoUpdateApp,
                x => x.DownloadingUpdates,
                (d, f, a, u) => (d || f || a) && !u);

            _checkForUpdates = ReactiveCommand.CreateFromTask(OnCheckForUpdates, CanCheckForUpdates, null);

            // Started last so that the cache, source, metric lists and logging sources are already
            // set when initialization reads them.
            _initialization = InitializeAsync(); // does most of the work carried out when this VM is constructed          
        }


        /// <summary>
        /// Loads the saved options from the persistent cache
        /// </summary>
        private void LoadOptions()
        {
            foreach (var option in LoggingOptions)
            {
                if (Cache!.TryGet<LogLevel>("Logging", option.Value.ToString(), out LogLevel savedLevel))
                {
                    option.Level = LogLevelSelections.Where(
                        i =>
                            i.Value == savedLevel).FirstOrDefault();
                } else {
                    option.Level = LogLevelSelections.Where(
                        i =>
                            i.Value == savedLevel).FirstOrDefault();
                }
            }

            // If nothing is saved, retention defaults to the last six months.
            if (Cache!.TryGet("Logging", "PurgeAgeMonths", out LogRetention savedRetention))
            {
                LogRetentionItem = LogRetentionSelections.Where(
                    i => 
                        i.Value == savedRetention).FirstOrDefault()!;
            } else {
                LogRetentionItem = LogRetentionSelections.Where(
                    i => 
                        i.Value == LogRetention.SixMonths).FirstOrDefault()!;
            }


            // If no overall log level is saved, Normal is selected.
            if (Cache!.TryGet("Logging", "LogLevel", out LogLevel savedLevelForDefault))
            {
                LogLevelItem = LogLevelSelections.Where(i => i.Value == savedLevelForDefault).FirstOrDefault()!;
            } else {
                LogLevelItem = LogLevelSelections.Where(i => i.Value == LogLevel.Info).FirstOrDefault()!;
            }

            DownloadEvent = Cache!.Get<DownloadEvent>("Options", "AutoDownloadDefault", DownloadEvent.OnConnect);
            DeleteStaleFiles = Cache!.Get<bool>("Options", "DeleteStaleFilesDefault", false);
            AutoDeleteAge = Cache.Get<int>("Options", "StaleFileAge", 30);
            HideKnownMetersOlderThan30Days  = Cache.Get<bool>("Options", "HideKnownMetersOlderThan30Days", false);
            HideKnownMetersOlderThanDays = Cache.Get<int>("Options", "HideKnownMetersOlderThanDays", 30);
        
            ShowLogging = Cache!.Get<bool>("Logging", "Show", false);
            ShowDebugging = Cache!.Get<bool>("Debugging", "Show", false);

            ShowHlds = _cache!.Get<bool>("Server", "ShowHLD", false);
            ShowConnServer = _cache!.Get<bool>("Server", "ShowConnServer", false);
            // Read as int and narrowed to ushort. 2501 is used when nothing is stored.
            ServerPort = (ushort)Cache!.Get<int>("Server", "Port", 2501);

            ForceBleFwUpdate = Cache!.Get<ForceBleFwUpload>("Debugging", "ForceBleFwUpload", ForceBleFwUpload.Default);
            EnableMultiMeterOptionUpload = Cache!.Get<bool>("Debugging", "EnableMultiMeterOptionUpload", false);
            ShowOmittedData = Cache!.Get<bool>("Debugging", "ShowOmittedData", false);
        }

        /// <summary>
        /// Programmatically populates the Logging Item Sources used in the options dialog
        /// </summary>
        private void PopulateLoggingItemsSources()
        {
            // UNKNOWN is excluded, so no logging option is offered for it.
            foreach (LogType type in Enum.GetValues(typeof(LogType)))
            {
                if (type != LogType.None)
                {
                    LoggingOptions.Add(new LoggingOption(type));
                }
            }

            foreach (LogRetention retentionPeriod in Enum.GetValues(typeof(LogRetention)))
            {
                // Only Forever gets an explicit localized display string; the other periods are
                // given null.
                if (retentionPeriod == LogRetention.Forever)
                {
                    LogRetentionSelections.Add(new LogRetentionSelection(retentionPeriod, retentionPeriod.GetLocalizedDisplayString(true)));
                }
                else
                {
                    LogRetentionSelections.Add(new LogRetentionSelection(retentionPeriod, null));
                }
            }

            foreach (LogLevel level in Enum.GetValues(typeof(LogLevel)))
            {
                LogLevelSelections.Add(new EnumValueSelection<LogLevel>(level));
            }
        }

        #endregion Logging Source Lists

        /// <summary>
        /// Handles when the ViewModel is being activated by the View binding to the framework via UI activation handling via the WPF Rx framework.
        /// </summary>
        private Task OnActivated(CompositeDisposable d)
        {
            try
            {
                _cancelCommand = ReactiveCommand.CreateFromObservable(OnCancel);
                _enableBleCommand = ReactiveCommand.CreateFromObservable(() => OnEnableBleForWin7(), CanEnableBle);
                _enableBleCommand.ThrownExceptions.SelectMany(ex => SharedInteractions.UnhandledException.Handle(ex)).Subscribe();
                _confirmEnableBle = new Interaction<string, bool>();

                // The default is 2 seconds when nothing is stored. The stored value is rounded up
                // to a listed option.
                int interval = Cache!.Get<int>("Options", "StatusInterval", 2); // default interval of two seconds
                StatusIntervalSelectedItem = GetSelectedItem(StatusIntervalOptions, interval);

                // The default is 15 seconds, which is itself one of the listed options.
                interval = Cache!.Get<int>("Options", "ScanPeriod", 15); // default interval of fifteen seconds
                ScanPeriodSelectedItem = GetSelectedItem(ScanPeriodOptions, interval);

                // setup the UI model-view hooks
                IsUseSecureCommChecked = Cache.Get<bool>("Security", "UseSecureComm", false);

                // WhenAnyValue emits the current value on subscribe. StatusInterval is still 0 at
                // this point, so the filter stops a 0 being broadcast and persisted before the
                // selected item is applied.
                this.WhenAnyValue(x => x.StatusInterval)
                    .Where(y => y > 0) 
                    .Do(y => WeakReferenceMessenger.Default.Send(new MessagePayload("SetStatusInterval", y)))
                    .Subscribe(y => Cache!.Set<int>("Options", "StatusInterval", y));

                // Same guard as the status interval: a scan period of 0 is never sent or stored.
                this.WhenAnyValue(x => x.ScanPeriod)
                    .Where(y => y > 0)
                    .Do(y => WeakReferenceMessenger.Default.Send(new MessagePayload("SetScanPeriod", y)))
                    .Subscribe(y => Cache!.Set<int>("Options", "ScanPeriod", y));

                // The selected combo item is what drives StatusInterval. Each selection therefore
                // both notifies listeners through the messenger and writes the "StatusInterval"
                // cache entry via the subscription above.
                this.WhenAnyValue(x => x.StatusIntervalSelectedItem)
                    .Where(y => y != null)
                    .Select(y => y.Value)    // use Rx to convert the enumeration to a valid integer available
                    .Subscribe(y => StatusInterval = y);

                this.WhenAnyValue(x => x.ScanPeriodSelectedItem)
                    .Where(y => y != null)
                    .Select(y => y.Value)    // use Rx to convert the enumeration to a valid integer available
                    .Subscribe(y => ScanPeriod = y);

                this.WhenAnyValue(x => x.IsUseSecureCommChecked)
                    .Subscribe(y => Cache!.Set("Security", "UseSecureComm", y));

                this.WhenAnyValue(x => x.HideKnownMetersOlderThan30Days)
                    .Subscribe(y => Cache!.Set("Options", "HideKnownMetersOlderThan30Days", y));

                this.WhenAnyValue(x => x.HideKnownMetersOlderThanDays)
                    .Where(y => y >= 0)
                    .Subscribe(y => Cache!.Set("Options", "HideKnownMetersOlderThanDays", y));

                this.WhenAnyValue(x => x.IsShowingAutoDelete)
                    .Subscribe(y => Cache.Set("Options", "ShowAutoDelete", y));

                // Turning the connection server service off also forces auto-download-as-service
                // off. Turning it on leaves auto-download unchanged, because true &= true keeps
                // the current value.
                this
                    .WhenAnyValue(x => x.ConnServerAsService)
                    .Subscribe(x => AutoDownloadAsService &= x)
                    .DisposeWith(d);

                // Yields true when the OS is below Windows 10 or when running in manufacturing.
                // That is the case in which the Windows 7 BLE enable command is offered.
                CheckEnableBle = this
                    .WhenAnyValue(x => x.IsWindows10OrGreater, a =>
                                !a ||
                                LDEnvironmentLegacy.InManufacturing)
                    .Publish()
                    .RefCount();

         

                // Subscribed before IsWindows10OrGreater is assigned, so the real OS result below
                // flows into CanEnableBle and on to IsEnableBleVisible and the command's
                // can-execute.
                this.CheckEnableBle.Subscribe(y => CanEnableBle = Observable.Return(y)).DisposeWith(d);

                // Must follow the subscription above. Otherwise CanEnableBle would only ever
                // reflect the default false value of IsWindows10OrGreater.
                IsWindows10OrGreater = OSHelpers.IsWindows10OrGreater();

                foreach (var meter in Source!.GetEntries()
                    .Where(
                        e => !(e.Type == MeterType.Spartan && e.SerialNumber == "10123")) //DTS002055 - Do not show AirWatch transfer
                    .Select(e => new MeterSelectionItem(e))
                    .OrderBy(m => m.Name))
                {
                    Meters!.Add(meter);
                }

                // remove orphaned auto-download configs
                for (int i = this.AutoDownloadConfigs.Count - 1; i >= 0; i--)
                {
                    var config = this.AutoDownloadConfigs[i];
                    if(!this.Meters!.Any(m => m.Id == config.Id))
                    {
                        this.AutoDownloadConfigs.Remove(config);
                    }
                }
            }
            catch (Exception ex)
            {
                var error = ex.ToFullExceptionString();
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Checks for updates.
        /// </summary>
        private async Task OnCheckForUpdates()
        {
            // Persists the current checkbox choices before checking, so the stored policy matches
            // what this manual check uses.
            SaveAutoUpdateSettings();
            var result = await _updateManager.CheckForUpdates(TypeOfCheck.Manual, _autoUpdateDocs, _autoUpdateFw, _autoUpdateApp);

            var success = result.Item1;
            var stage = result.Item2;

            if (success)
            {
                if (stage.HasUpdates)
                {
                    var response = MsgBox.Show(Resources.GIDS_AutoUpdateMessage + Environment.NewLine + stage.UpdateListMsg, 
                        Resources.GIDS_NewContentAvailable, MessageBoxButton.YesNo, MessageBoxImage.None);

                    if (response == MessageBoxResult.Yes)
                    {
                        // Stays 0 when there is no main window view model; the gears are then
                        // neither shown nor hidden.
                        int id = 0;
                        try
                        {
                            if (_mainWindowVm != null)
                            {
                                // Blocks closing the main window while content downloads. The
                                // finally block below always clears this again, even if the
                                // download throws.
                                _mainWindowVm.PreventClose = true;
                                id = await MainWindow.ShowProcGears(Resources.GIDS_DownloadingContent);
                            }

                            DownloadingUpdates = true;
                            var issues = new List<string>();
                            var downloadResult = await _updateManager.DownloadUpdates(stage, issues);

                            if (downloadResult)
                            {
                                MsgBox.Show(Resources.GIDS_DownloadingFinished, Resources.GIDS_DownloadComplete);
                            }
                            else
                            {
                                MsgBox.Show(string.Format(Resources.GIDS_UpdateDownloadFailure, string.Join("\n\t", issues)), Resources.GIDS_ERROR);
                            }
                        }
                        finally
                        {
                            if (_mainWindowVm != null)
                            {
                                MainWindow.HideProcGears(id);
                                _mainWindowVm.PreventClose = false;
                            }
                            // Resetting this re-enables the Check for Updates command through
                            // CanCheckForUpdates.
                            DownloadingUpdates = false;
                        }

                    }
                }
                else
                {
                    MsgBox.Show(Resources.GIDS_NoUpdatesAvailable, Resources.GIDS_UptoDate);
                }
            }
            else
            {
                MsgBox.Show(Resources.GIDS_UpdateCheckFailure, Resources.GIDS_ERROR);
            }
        }

       
        /// <summary>
        /// Gets or sets the Cache.
        /// </summary>
        /// <value>
        /// The Cache.
        /// </value>
        public IPersistenceManager Cache { get => _cache; set => this.RaiseAndSetIfChanged(ref _cache, value); }

       

        /// <summary>
        /// Gets or sets the meters.
        /// </summary>
        /// <value>
        /// The Meters.
        /// </value>
        public ObservableCollection<MeterSelectionItem> Meters { get => _meters; set => this.RaiseAndSetIfChanged(ref _meters, value); }

        /// <summary>
        /// Gets or sets the render options.
        /// </summary>
        /// <value>
        /// The render options.
        /// </value>
        public string RenderOptions { get => _renderOptions; set => this.RaiseAndSetIfChanged(ref _renderOptions, value); }

        /// <summary>
        /// Gets or sets the download.
        /// </summary>
        /// <value>
        /// The Download Event
        /// </value>
        public DownloadEvent DownloadEvent { get => _downloadEvent; set => this.RaiseAndSetIfChanged(ref _downloadEvent, value); }

        /// <summary>
        /// Gets or sets a value indicating whether [delete stale files].
        /// Files are deleted immediately after initial download prompt no files are priorly considered stale files...
        /// so do delete automatically moved to secondary option then when chosen, are deleted if more than { _autoDeleteAge } days old
        /// </summary>
        /// <value>
        ///   <c>true</c> if [delete stale files]; otherwise, <c>false</c>.
        /// </value>
        public bool DeleteStaleFiles { get => _deleteStaleFiles; set => this.RaiseAndSetIfChanged(ref _deleteStaleFiles, value); }
        
        /// <summary>
        /// Gets or sets the Age of the past before a file should be considered to delete
        /// </summary>
        public int AutoDeleteAge { get => _autoDeleteAge; set => this.RaiseAndSetIfChanged(ref _autoDeleteAge, value); }

        /// <summary>
        /// Gets or sets a value indicating whether known meters older than 30 days are hidden.
        /// </summary>
        public bool HideKnownMetersOlderThan30Days { get => _hideKnownMetersOlderThan30Days; set => this.RaiseAndSetIfChanged(ref _hideKnownMetersOlderThan30Days, value); }

        /// <summary>
        /// Gets or sets the Age of the known meter before a file should be considered to hide
        /// </summary>
        public int HideKnownMetersOlderThanDays { get => _hideKnownMetersOlderThanDays; set => this.RaiseAndSetIfChanged(ref _hideKnownMetersOlderThanDays, value); }

        /// <summary>
        /// Gets or sets a magic number...
        /// </summary>
        public int ShowAutoDeleteMagic { get => _showAutoDeleteMagic; set => this.RaiseAndSetIfChanged(ref _showAutoDeleteMagic, value); }

        /// <summary>
        /// Gets a value indicating whether this instance is showing auto delete.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is showing auto delete; otherwise, <c>false</c>.
        /// </value>
        public bool IsShowingAutoDelete => _isShowingAutoDelete?.Value ?? false;

        /// <summary>
        /// Gets or sets a value indicating whether to use the filename and start date/time as specified op the command line.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [Use Command Line File Name and Start Date/Time; otherwise, <c>false</c>.
        /// </value>
        public bool UseCmdLineFileNames { get => _useCmdLineFileNames; set => this.RaiseAndSetIfChanged(ref _useCmdLineFileNames, value); }

        /// <summary>
        /// Gets or sets a value indicating whether [export to json on download].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [export to json on download]; otherwise, <c>false</c>.
        /// </value>
        public bool ExportToJsonOnDownload
        {
            // Reads App.Options on every get, so the backing field only mirrors the shared
            // options. Changes made elsewhere show up on the next read.
            get 
            {
                // always get it fresh from the shared options...
                _exportToJsonOnDownload = App.Options.Get<bool>("Options", "ExportFilesToJson", true);
                return _exportToJsonOnDownload;
            }
            set
            {
                // Written to the shared options before raising, so any listener that re-reads the
                // property sees the new value.
                App.Options.Set<bool>("Options", "ExportFilesToJson", value);
                this.RaiseAndSetIfChanged(ref _exportToJsonOnDownload, value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [export to xlsx on download].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [export to xlsx on download]; otherwise, <c>false</c>.
        /// </value>
        public bool ExportToXlsxOnDownload
        {
            get
            {
                // always get it fresh from the shared options...
                _exportToXlsxOnDownload = App.Options.Get<bool>("Options", "ExportFilesToXlsx", false);
                return _exportToXlsxOnDownload;
            }
            set
            {
                App.Options.Set<bool>("Options", "ExportFilesToXlsx", value);
                this.RaiseAndSetIfChanged(ref _exportToXlsxOnDownload, value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [export to csv on download].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [export to csv on download]; otherwise, <c>false</c>.
        /// </value>
        public bool ExportToCsvOnDownload
        {
            get
            {
                // always get it fresh from the shared options...
                _exportToCsvOnDownload = App.Options.Get<bool>("Options", "ExportFilesToCsv", false);
                return _exportToCsvOnDownload;
            }
            set
            {
                App.Options.Set<bool>("Options", "ExportFilesToCsv", value);
                this.RaiseAndSetIfChanged(ref _exportToCsvOnDownload, value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [autoexport csv files to job folder].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [export csv files to job folder]; otherwise, <c>false</c>.
        /// </value>
        public bool CsvExportMultipleFolders
        {
            get
            {
                // always get it fresh from the shared options...
                _csvExportMultipleFolders = App.Options.Get<bool>("Options", "CsvExportMultipleFolders", false);
                return _csvExportMultipleFolders;
            }
            set
            {
                App.Options.Set<bool>("Options", "CsvExportMultipleFolders", value);
                this.RaiseAndSetIfChanged(ref _csvExportMultipleFolders, value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [autoexport sound records].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [autoexport sound records]; otherwise, <c>false</c>.
        /// </value>
        public bool ExportSoundRecordsOnDownload
        {
            get
            {
                // always get it fresh from the shared options...
                _exportSoundRecordsOnDownload = App.Options.Get<bool>("Options", "ExportSoundRecords", false);
                return _exportSoundRecordsOnDownload;
            }
            set
            {
                App.Options.Set<bool>("Options", "ExportSoundRecords", value);
                this.RaiseAndSetIfChanged(ref _exportSoundRecordsOnDownload, value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [send files to recycle bin].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [send files to recycle bin]; otherwise, <c>false</c>.
        /// </value>
        public bool SendFilesToRecycleBin
        {
            get
            {
                // always get it fresh from the shared options...
                _sendFilesToRecycleBin = Cache.Get<bool>("Options", "SendFilesToRecycleBin", true);
                return _sendFilesToRecycleBin;
            }
            set
            {
                Cache.Set<bool>("Options", "SendFilesToRecycleBin", value);
                this.RaiseAndSetIfChanged(ref _sendFilesToRecycleBin, value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [group metrics].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [group metrics]; otherwise, <c>false</c>.
        /// </value>
        public bool GroupMetrics
        {
            get => _groupMetrics;
            set
            {
                this.RaiseAndSetIfChanged(ref _groupMetrics, value);
                // Pinning requires grouping, so clearing grouping also clears pinning. The pair
                // cannot recurse endlessly, because setting PinMetrics to false does not touch
                // GroupMetrics.
                if (!value) // can't be pinned unless grouped first
                {
                    PinMetrics = false;
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [pin metrics].
        /// Pinned columns cannot be disabled and must be included in exports
        /// </summary>
        /// <value>
        ///   <c>true</c> if [pin metrics]; otherwise, <c>false</c>.
        /// </value>
        public bool PinMetrics
        {
            get => _pinMetrics;
            set
            {
                this.RaiseAndSetIfChanged(ref _pinMetrics, value);
                // The other half of the rule: pinning turns grouping on, and GroupMetrics set to
                // true does not change PinMetrics.
                if (value) // must be Grouped if pinned
                {
                    GroupMetrics = true;
                }
            }
        }

        /// <summary>
        /// Gets the marine mammals option tooltip.
        /// </summary>
        /// <value>
        /// The marine mammals option tooltip.
        /// </value>
        public string MarineMammalsOptionEnableTooltip =>
            Resources.GIDS_marineMammalsFeatureTooltip + _cr + Resources.GIDS_marineMammalsMustHaveELA;

        /// <summary>
        /// Gets the Pin Columns Tooltip.
        /// </summary>
        public string PinColumnsTooltip =>
            $"{Resources.GIDS_pinColumnsTooltip_1}{Environment.NewLine}{Resources.GIDS_pinColumnsTooltip_2}{Environment.NewLine}{Resources.GIDS_pinColumnsTooltip_3}"
            ;

        /// <summary>
        /// Gets or sets a value indicating whether [show logging].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [show logging]; otherwise, <c>false</c>.
        /// </value>
        public bool ShowLogging { get => _showLogging; set => this.RaiseAndSetIfChanged(ref _showLogging, value); }

        /// <summary>
        /// Gets or sets a value indicating whether [show debugging].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [show debugging]; otherwise, <c>false</c>.
        /// </value>
        public bool ShowDebugging { get => _showDebugging; set => this.RaiseAndSetIfChanged(ref _showDebugging, value); }

        /// <summary>
        /// Return some token info
        /// </summary>
        public string Token_L { get { return "$L = " + Resources.GIDS_meterLocation; } }
        /// <summary>
        /// Return some token info
        /// </summary>
        public string Token_T { get { return "$T = " + Resources.GIDS_soundRecordType; } }
        /// <summary>
        /// Return some token info
        /// </summary>
        public string Token_S { get { return "$S = " + Resources.GIDS_ldbinFileLegendSerialNumber; } }
        /// <summary>
        /// Return some token info
        /// </summary>
        public string Token_F { get { return "$F = " + Resources.GIDS_ldbinFileName; } }
        /// <summary>
        /// Return some token info
        /// </summary>
        public string Token_E { get { return "$E = " + Resources.GIDS_epochTime; } }
        /// <summary>
        /// Return some token info
        /// </summary>
        public string Token_N { get { return "$N = " + Resources.GIDS_ldbinFileLegendFileName; } }
        /// <summary>
        /// Return some token info
        /// </summary>
        public string Token_Y { get { return "$Y = " + Resources.GIDS_ldbinFileLegendYear; } }
        /// <summary>
        /// Return some token info
        /// </summary>
        public string Token_M { get { return "$M = " + Resources.GIDS_ldbinFileLegendMonth; } }
        /// <summary>
        /// Return some token info
        /// </summary>
        public string Token_D { get { return "$D = " + Resources.GIDS_ldbinFileLegendDay; } }
        /// <summary>
        /// Return some token info
        /// </summary>
        public string Token_h { get { return "$h = " + Resources.GIDS_ldbinFileLegendHours; } }
        /// <summary>
        /// Return some token info
        /// </summary>
        public string Token_m { get { return "$m = " + Resources.GIDS_ldbinFileLegendMinutes; } }
        /// <summary>
        /// Return some token info
        /// </summary>
        public string Token_s { get { return "$s = " + Resources.GIDS_ldbinFileLegendSeconds; } }

        /// <summary>
        /// Gets or sets the status interval update interval (in seconds).
        /// </summary>
        /// <value>
        /// The status interval, in seconds.
        /// </value>
        public int StatusInterval { get => _statusInterval; set => this.RaiseAndSetIfChanged(ref _statusInterval, value); }
      
        /// <summary>
        /// Gets or sets the scan period interval update interval (in seconds).
        /// </summary>
        /// <value>
        /// The scan period, in seconds.
        /// </value>
        public int ScanPeriod { get => _scanPeriod; set => this.RaiseAndSetIfChanged(ref _scanPeriod, value); }
       
        /// <summary>
        /// Gets or sets the status interval selected item.
        /// </summary>
        /// <value>The selected item.</value>
        public ComboBoxItem<int> StatusIntervalSelectedItem
        {
            get => _statusIntervalSelectedItem;
            set => this.RaiseAndSetIfChanged(ref _statusIntervalSelectedItem, value);
        }

        /// <summary>
        /// Gets or sets the status interval options.
        /// </summary>
        /// <value>The options.</value>
        public IList<ComboBoxItem<int>> StatusIntervalOptions
        {
            get => _statusIntervalOptions;
            set => this.RaiseAndSetIfChanged(ref _statusIntervalOptions, value);
        }

        /// <summary>
        /// Gets or sets the scan period selected item.
        /// </summary>
        /// <value>The selected item.</value>
        public ComboBoxItem<int> ScanPeriodSelectedItem
        {
            get => _scanPeriodSelectedItem;
            set => this.RaiseAndSetIfChanged(ref _scanPeriodSelectedItem, value);
        }

        /// <summary>
        /// Gets or sets the scan period options.
        /// </summary>
        /// <value>The options.</value>
        public IList<ComboBoxItem<int>> ScanPeriodOptions
        {
            get => _scanPeriodOptions;
            set => this.RaiseAndSetIfChanged(ref _scanPeriodOptions, value);
        }

        /// <summary>
        /// Gets or sets the main label text for the status interval area of the options dialog.
        /// </summary>
        /// <value>The text.</value>
        public string StatusIntervalText
        {
            get => _statusIntervalText;
            set => this.RaiseAndSetIfChanged(ref _statusIntervalText, value);
        }

        /// <summary>
        /// Gets or sets the status interval update interval Tool Tip.
        /// </summary>
        /// <value>
        /// The status interval update interval Tool Tip.
        /// </value>
        public string StatusintervalToolTip { get => _statusintervalToolTip; set => this.RaiseAndSetIfChanged(ref _statusintervalToolTip, value); }

        /// <summary>
        /// Gets or sets the scan period interval update interval Text.
        /// </summary>
        /// <value>
        /// The scan period interval update interval Text.
        /// </value>
        public string ScanPeriodText
        {
            get => _scanPeriodText;
            set => this.RaiseAndSetIfChanged(ref _scanPeriodText, value);
        }

        /// <summary>
        /// Gets or sets the scan period Tool Tip.
        /// </summary>
        /// <value>
        /// The scan period Tool Tip.
        /// </value>
        public string ScanPeriodToolTip { get => _scanPeriodToolTip; set => this.RaiseAndSetIfChanged(ref _scanPeriodToolTip, value); }

        /// <summary>
        /// Gets the is enable ble visible.
        /// </summary>
        /// <value>
        /// The is enable ble visible.
        /// </value>
        public bool IsEnableBleVisible => _isEnableBleVisible.Value;

        /// <summary>
        /// If the OS is Win10 or greater
        /// </summary>
        /// <value>
        /// This returns a boolean value if the OS detected during runtime was 
        /// determined to be running Win10 OS, versus Win7 or WinXp
        /// </value>
        public virtual IObservable<bool> CanEnableBle { get => _canEnableBle; set => this.RaiseAndSetIfChanged(ref _canEnableBle, value); }

        /// <summary>
        /// Gets and sets a local property for a viewmodel class control to store if the OS is Win10 or greater
        /// </summary>
        public bool IsWindows10OrGreater { get => _isWindows10OrGreater; set => this.RaiseAndSetIfChanged(ref _isWindows10OrGreater, value); }

        /// <summary>
        /// Gets and sets a local property for a viewmodel class control to store if Secure Communication should be enabled or not
        /// </summary>
        public bool IsUseSecureCommChecked { get => _isUseSecureCommChecked; set => this.RaiseAndSetIfChanged(ref _isUseSecureCommChecked, value); }

        /// <summary>
        /// Gets or sets the original connection server setting.
        /// </summary>
        /// <value>
        /// The original connection server setting.
        /// </value>
        public bool OriginalConnServerAsService { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the connection server should be installed as a service or run as an administrator
        /// </summary>
        public bool ConnServerAsService { get => _connServerAsService; set => this.RaiseAndSetIfChanged(ref _connServerAsService, value); }

        /// <summary>
        /// Gets a value indicating whether [connection server setting changed].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [connection server setting changed]; otherwise, <c>false</c>.
        /// </value>
        public bool ConnServerAsServiceChanged => !(ConnServerAsService == this.OriginalConnServerAsService);

        /// <summary>
        /// Gets or sets the original auto-download setting.
        /// </summary>
        /// <value>
        /// The original auto-download setting.
        /// </value>
        public bool OriginalAutoDownloadAsService { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether the auto-download procedure should be activated as a service or run as an administrator
        /// </summary>
        public bool AutoDownloadAsService { get => _autoDownloadAsService; set => this.RaiseAndSetIfChanged(ref _autoDownloadAsService, value); }

        /// <summary>
        /// Gets a value indicating whether [auto-download setting changed].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [auto-download setting changed]; otherwise, <c>false</c>.
        /// </value>
        public bool AutoDownloadAsServiceChanged => !(AutoDownloadAsService == this.OriginalAutoDownloadAsService);

        /// <summary>
        /// Gets or sets a value indicating whether to add the meter nickname to the User Field.
        /// </summary>
        public bool PushNicknameToUserField { get => _pushNicknameToUserField; set => this.RaiseAndSetIfChanged(ref _pushNicknameToUserField, value); }

        /// <summary>
        /// Gets or sets value indicating which User Field to populate.
        /// </summary>
        public int UserField { get => _userField; set => this.RaiseAndSetIfChanged(ref _userField, value); }

        /// <summary>
        /// Gets or sets a value indicating whether to sync meter time automatically
        /// </summary>
        public bool SyncMeterTime { get => _syncMeterTime; set => this.RaiseAndSetIfChanged(ref _syncMeterTime, value); }

        /// <summary>
        /// Gets or sets a value indicating whether to sync on a predetermined time of day
        /// </summary>
        public bool SyncOnTimeOfDay { get => _syncOnTimeOfDay; set => this.RaiseAndSetIfChanged(ref _syncOnTimeOfDay, value); }

        /// <summary>
        /// Gets or sets the sync time minutes.
        /// </summary>
        /// <value>
        /// The sync time minutes.
        /// </value>
        public double SyncTimeMinutes { get => _syncTimeMinutes; set => this.RaiseAndSetIfChanged(ref _syncTimeMinutes, value); }

        /// <summary>
        /// Gets or sets the sync time hours.
        /// </summary>
        /// <value>
        /// The sync time hours.
        /// </value>
        public double SyncTimeHours { get => _syncTimeHours; set => this.RaiseAndSetIfChanged(ref _syncTimeHours, value); }

        /// <summary>
        /// Gets or sets the Additional data fields a modem can read
        /// </summary>
        public IList<ComboBoxItem<int>> UserFieldNames { get => _userFieldNames; set => this.RaiseAndSetIfChanged(ref _userFieldNames, value); }

        /// <summary>
        /// Gets the is the current process running elevated as an administrator
        /// </summary>
        public bool IsElevated => App.IsElevated;

        /// <summary>
        /// Gets or sets the SLM Metric.
        /// </summary>
        /// <value>
        /// The SLM Metric.
        /// </value>
        public string SlmMetric { get => _slmMetric; set => this.RaiseAndSetIfChanged(ref _slmMetric, value); }

        /// <summary>
        /// Gets or sets the FFT Metric.
        /// </summary>
        /// <value>
        /// The FFT Metric.
        /// </value>
        public string FftMetric { get => _fftMetric; set => this.RaiseAndSetIfChanged(ref _fftMetric, value); }

        /// <summary>
        /// Gets or sets the Recording Attendant Metric.
        /// </summary>
        /// <value>
        /// The Recording Attendant Metric.
        /// </value>
        public string RaMetric { get => _raMetric; set => this.RaiseAndSetIfChanged(ref _raMetric, value); }

        /// <summary>
        /// Gets or sets the Vibration Metric.
        /// </summary>
        /// <value>
        /// The Vibration Metric.
        /// </value>
        public string VibrationMetric { get => _vibrationMetric; set => this.RaiseAndSetIfChanged(ref _vibrationMetric, value); }

        /// <summary>
        /// Gets or sets the Hand-Arm Metric.
        /// </summary>
        /// <value>
        /// The Hand-Arm Metric.
        /// </value>
        public string HandArmMetric { get => _handArmMetric; set => this.RaiseAndSetIfChanged(ref _handArmMetric, value); }

        /// <summary>
        /// Gets or sets the Whole-Body Metric.
        /// </summary>
        /// <value>
        /// The Whole-Body Metric.
        /// </value>
        public string WholeBodyMetric { get => _wholeBodyMetric; set => this.RaiseAndSetIfChanged(ref _wholeBodyMetric, value); }

        /// <summary>
        /// Gets or sets the X21 Metric.
        /// </summary>
        /// <value>
        /// The X21 Metric.
        /// </value>
        public string X21Metric { get => _x21Metric; set => this.RaiseAndSetIfChanged(ref _x21Metric, value); }

        /// <summary>
        /// Gets or sets a value indicating whether multiple clients may stream simultaneously.
        /// </summary>
        public bool? AllowMultiClientStreaming { get => _allowMultiClientStreaming; set => this.RaiseAndSetIfChanged(ref _allowMultiClientStreaming, value); }

        /// <summary>
        /// Gets a value indicating whether [automatic update documentation].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [automatic update documentation]; otherwise, <c>false</c>.
        /// </value>
        public bool AutoUpdateDocs
        {
            // The three-state update enums are exposed as bools: only Yes maps to true, and
            // setting false stores No.
            get => _autoUpdateDocs == CheckForDocs.Yes;
            set => this.RaiseAndSetIfChanged(ref _autoUpdateDocs, value ? CheckForDocs.Yes : CheckForDocs.No);
        }

        /// <summary>
        /// Gets a value indicating whether [automatic update firmware].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [automatic update firmware]; otherwise, <c>false</c>.
        /// </value>
        public bool AutoUpdateFw
        {
            get => _autoUpdateFw == CheckForFw.Yes;
            set => this.RaiseAndSetIfChanged(ref _autoUpdateFw, value ? CheckForFw.Yes : CheckForFw.No);
        }

        /// <summary>
        /// Gets or sets a value indicating whether [automatic update apps].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [automatic update apps]; otherwise, <c>false</c>.
        /// </value>
        public bool AutoUpdateApp
        {
            get => _autoUpdateApp == CheckForApps.Yes;  
            set => this.RaiseAndSetIfChanged(ref _autoUpdateApp, value ? CheckForApps.Yes : CheckForApps.No);
        }

        /// <summary>
        /// Gets or sets a value indicating whether [automatic update retain old firmware].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [automatic update retain old firmware]; otherwise, <c>false</c>.
        /// </value>
        public bool RetainOldFw { get => _retainOldFw; set => this.RaiseAndSetIfChanged(ref _retainOldFw, value); }

        
        /// <summary>
        /// Contains an observable collection of named Selections that provides a list of options for the view
        /// logic to use.
        /// </summary>
        public ObservableCollection<EnumValueSelection<LogLevel>> LogLevelSelections
        {
            get => _logLevelSelections;
            set => this.RaiseAndSetIfChanged(ref _logLevelSelections, value);
        }

        /// <summary>
        /// Contains an observable collection of named Selections that provides a list of options for the view
        /// logic to use.
        /// </summary>
        public ObservableCollection<LogRetentionSelection> LogRetentionSelections
        {
            get => _logRetentionSelections;
            set => this.RaiseAndSetIfChanged(ref _logRetentionSelections, value);
        }        

        /// <summary>
        /// Gets or sets the logging options, one per log type.
        /// </summary>
        /// <value>
        /// The logging options.
        /// </value>
        public ObservableCollection<LoggingOption> LoggingOptions
        {
            get => _loggingOptions;
            set => this.RaiseAndSetIfChanged(ref _loggingOptions, value);
        }

        /// <summary>
        /// Gets or sets the Selected Diagnostic Level Item.
        /// </summary>
        /// <value>
        /// The selected Diagnostic Level Item.
        /// </value>
        public EnumValueSelection<LogLevel> LogLevelItem
        {
            get => _logLevelItem;
            set => this.RaiseAndSetIfChanged(ref _logLevelItem, value);
        }

        /// <summary>
        /// Gets or sets the Selected Log Retention Item.
        /// </summary>
        /// <value>
        /// The selected Log Retention Item.
        /// </value>
        public LogRetentionSelection LogRetentionItem
        {
            get => _logRetentionItem;
            set => this.RaiseAndSetIfChanged(ref _logRetentionItem, value);
        }

        /// <summary>
        /// Gets or sets the connection server's port number.
        /// </summary>
        /// <value>The connection server's port number.</value>
        public ushort ServerPort { get => _serverPort; set => this.RaiseAndSetIfChanged(ref _serverPort, value); }

        /// <summary>
        /// Gets or sets a value indicating whether the conn server log view should be displayed.
        /// </summary>
        /// <value>
        ///   <c>true</c> if the conn server log view should be displayed; otherwise, <c>false</c>.
        /// </value>
        public bool ShowConnServer { get => _showConnServer; set => this.RaiseAndSetIfChanged(ref _showConnServer, value); }

        /// <summary>
        /// Gets or sets a value indicating whether the HLD log view should be displayed.
        /// </summary>
        /// <value>
        ///   <c>true</c> if the HLD log view should be displayed; otherwise, <c>false</c>.
        /// </value>
        public bool ShowHlds { get => _showHlds; set => this.RaiseAndSetIfChanged(ref _showHlds, value); }

        #region IDialogViewModel implementation 
        /// <summary>
        /// Gets or sets the result.
        /// </summary>
        /// <value>
        /// The result.
        /// </value>
        public bool? Result { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is modal.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is modal; otherwise, <c>false</c>.
        /// </value>
        public bool IsModal { get; set; }

        /// <summary>
        /// Gets or sets the request close.
        /// </summary>
        /// <value>
        /// The request close.
        /// </value>
        public Action? RequestClose { get; set; }
        #endregion

        /// <summary>
        /// Gets the automatic download configs.
        /// </summary>
        /// <value>
        /// The automatic download configs.
        /// </value>
        public BatchObservableCollection<IndividualAutoDownloadCase> AutoDownloadConfigs { get; private set; }

        public IObservable<bool> CheckEnableBle { get; private set; }

        /// <summary>
        /// Gets the available SLM metrics
        /// </summary>
        public IEnumerable<string> SlmMetrics { get; }

        /// <summary>
        /// Gets the available FFT metrics
        /// </summary>
        public IEnumerable<string> FftMetrics { get; }

        /// <summary>
        /// Gets the available Recording Attendant metrics
        /// </summary>
        public IEnumerable<string> RaMetrics { get; }

        /// <summary>
        /// Gets the available vibration metrics
        /// </summary>
        public IEnumerable<string> VibrationMetrics { get; }

        /// <summary>
        /// Gets the available Hand-Arm metrics
        /// </summary>
        public IEnumerable<string> HandArmMetrics { get; }

        /// <summary>
        /// Gets the available Whole-Body metrics
        /// </summary>
        public IEnumerable<string> WholeBodyMetrics { get; }

        /// <summary>
        /// Gets the available X21 metrics
        /// </summary>
        public IEnumerable<string> X21Metrics { get; }

        /// <summary>
        /// Gets the cancel command.
        /// </summary>
        /// <value>
        /// The cancel command.
        /// </value>
        public ReactiveCommand<Unit, Unit> CancelCommand { get => _cancelCommand; }
        public ReactiveCommand<Unit, Unit> EnableBleCommand { get => _enableBleCommand; }
        public Interaction<string, bool> ConfirmEnableBle { get => _confirmEnableBle; }

        /// <summary>
        /// Gets the check for update command.
        /// </summary>
        public ReactiveCommand<Unit, Unit> CheckForUpdates { get => _checkForUpdates; }

        /// <summary>
        /// A new command is created on every read of this property.
        /// </summary>
        public ReactiveCommand<Unit, Unit> TriggerGc
        {
            get => ReactiveCommand.Create(() => GC.Collect());
        }

        /// <summary>
        /// Gets or sets the service control.
        /// </summary>
        /// <value>
        /// The service control.
        /// </value>
        public IServiceControlUtility ServiceControl { get; internal set; }

        public void SaveChanges()
        {
            foreach (LoggingOption option in LoggingOptions)
            {
                // A level of None is stored as an absent key rather than a value. On load, the
                // TryGet for that log type then fails.
                if (option.Level.Value == LogLevel.Off)
                {
                    Cache.DeleteSubkeyValue("Logging", option.Value.ToString());
                }
                else
                {
                    Cache.Set<int>("Logging", option.Value.ToString(), (int)option.Level.Value);
                }
            }

            // Enums are stored as their int values. LoadOptions reads them back through TryGet of
            // the enum type.
            Cache!.Set<int>("Logging", "PurgeAgeMonths", (int)LogRetentionItem.Value);
            Cache!.Set<int>("Logging", "LogLevel", (int)LogLevelItem.Value);
            Cache!.Set<bool>("Logging", "Show", ShowLogging);
            Cache!.Set<bool>("Debugging", "Show", ShowDebugging);
            
            _cache.Set<bool>("Options", "GroupMetrics", GroupMetrics);
            _cache.Set<bool>("Options", "PinMetrics", PinMetrics);
            _cache.Set<DownloadEvent>("Options", "AutoDownloadDefault", DownloadEvent);
            _cache.Set<bool>("Options", "DeleteStaleFilesDefault", DeleteStaleFiles);
            _cache.Set<int>("Options", "StaleFileAge", AutoDeleteAge);
            _cache.Set<bool>("Options", "UseCmdLineFileNames", UseCmdLineFileNames);

            this.SetDisplayedMetricSettings();

            // The selected items are assumed non-null here. They are assigned during activation.
            _cache.Set<int>("Options", "StatusInterval", StatusIntervalSelectedItem.Value);
            _cache.Set<int>("Options", "ScanPeriod", ScanPeriodSelectedItem.Value);
            // Stored with no section name, unlike the other settings.
            _cache.Set<string>(null, "render-options", RenderOptions);
            _cache.Set<bool?>("Options", "AllowMultiClientStreaming", AllowMultiClientStreaming);
            SaveAutoUpdateSettings();

            // If checking for updates, reset the update prompt option
            if (AutoUpdateDocs || AutoUpdateFw || AutoUpdateApp)
            {
                _cache.DeleteSubkeyValue(@"HideDialogs", DontShowList.AutoUpdateG4Or821);
                _cache.DeleteSubkeyValue(@"HideDialogsResults", DontShowList.AutoUpdateG4Or821);
            }

            _cache.Set<bool>("Options", "SyncOnTimeOfDay", SyncOnTimeOfDay);
            _cache.Set<bool>("Options", "SyncMeterTime", SyncMeterTime);
            // Stored as a single total in minutes, hours × 60 + minutes, truncated to int. For
            // example, 2 hours and 30 minutes store 150.
            _cache.Set<int>("Options", "SyncTimeTotalMinutes", (int)((SyncTimeHours * 60) + SyncTimeMinutes));
            _cache.Set<bool>("Options", "PushNicknameToUserField", PushNicknameToUserField);
            _cache.Set<int>("Options", "NicknameUserField", UserField);

            _cache.Set<bool>("Options", "ConnServerAsService", ConnServerAsService);
            _cache.Set<bool>("Options", "AutoDownloadAsService", AutoDownloadAsService);

            _cache.Set<bool>("Server", "ShowHLD", ShowHlds);
            // Besides persisting it, the running application's flag is updated immediately.
            App.ShowHLD = ShowHlds;
            _cache.Set<bool>("Server", "ShowConnServer", ShowConnServer);
            _cache.Set<ushort>("Server", "Port", ServerPort);

            _cache.Set<ForceBleFwUpload>("Debugging", "ForceBleFwUpload", ForceBleFwUpdate);
            _cache.Set<bool>("Debugging", "EnableMultiMeterOptionUpload", EnableMultiMeterOptionUpload);
            _cache.Set<bool>("Debugging", "ShowOmittedData", ShowOmittedData);

            // The multi-meter upload flag is also pushed to the live main window when one exists,
            // in addition to being saved.
            if (_mainWindowVm != null)
            {
                _mainWindowVm.EnableMultiMeterOptionUpload = EnableMultiMeterOptionUpload;
            }
        }

        /// <summary>
        /// Saves the auto update setting.
        /// </summary>
        private void SaveAutoUpdateSettings()
        {
            _cache.Set<bool>("AutoUpdate", "DocUpdatePolicy", AutoUpdateDocs);
            _cache.Set<bool>("AutoUpdate", "FwUpdatePolicy", AutoUpdateFw);
            _cache.Set<bool>("AutoUpdate", "AppUpdatePolicy", AutoUpdateApp);
            _cache.Set<bool>("AutoUpdate", "RetainOldFw", RetainOldFw);
        }

        /// <summary>
        /// Sets the displayed metric settings.
        /// </summary>
        public void SetDisplayedMetricSettings()
        {
            _cache.Set<string>("Options/Metrics", InstrumentMode.Slm.ToString(), SlmMetric);
            _cache.Set<string>("Options/Metrics", InstrumentMode.Fft.ToString(), FftMetric);
            _cache.Set<string>("Options/Metrics", InstrumentMode.RT60.ToString(), RaMetric);
            _cache.Set<string>("Options/Metrics", OperatingMode.Vibration.ToString(), VibrationMetric);
            _cache.Set<string>("Options/Metrics", OperatingMode.HandArm.ToString(), HandArmMetric);
            _cache.Set<string>("Options/Metrics", OperatingMode.WholeBody.ToString(), WholeBodyMetric);
            _cache.Set<string>("Options/Metrics", "X21", X21Metric);
        }

        /// <summary>
        /// Called when [cancel].
        /// </summary>
        /// <returns></returns>
        private IObservable<Unit> OnCancel()
        {
            // OnClose assigns Result = false as well, so the assignment here repeats the same
            // value.
            Result = false;
            OnClose();

            // Completes without emitting, so the cancel command finishes without producing a
            // value.
            return Observable.Empty<Unit>(Unit.Default);
        }

        /// <summary>
        /// Called when [close].
        /// </summary>
        /// <returns></returns>
        private IObservable<Unit> OnClose()
        {
            Result = false;
            RequestClose?.Invoke();

            return Observable.Empty<Unit>(Unit.Default);
        }

        /// <summary>
        /// Called when enable ble device for win7.
        /// Detects the BLE dongle and, after confirmation, enables BLE
        /// </summary>
        /// <returns>A observable unit object from the system</returns>
        private IObservable<Unit> OnEnableBleForWin7()
        {
            // Only the BlueSoleil stack is probed. For any detection state not listed below, the
            // message stays an empty string.
            var detection = BLETools.DetectBleDongle(BleStack.BlueSoleil);
            string message = string.Empty;

            switch (detection)
            {
                case BleDetectionState.Missing:
                    message = Resources.GIDS_BLE_NOT_DETECTED;
                    break;
                case BleDetectionState.Detected:
                    message = Resources.GIDS_BLE_DETECTED;
                    break;
                case BleDetectionState.Configured:
                    message = Resources.GIDS_BLE_ALREADY_CONFIGURED;
                    break;
            }

            bool enable = false;
            // The confirmation result is captured into a local. BLE is enabled only if the handler
            // has supplied true by the time the check below runs.
            ConfirmEnableBle.Handle(message).Subscribe(b => enable = b).DisposeWith(_disposables);

            if(enable)
                BLETools.EnableBLEOnWindows7();

            return Observable.Return(Unit.Default);
        }

        /// <summary>
        /// Gets the selected item.
        /// </summary>
        /// <param name="list">The list.</param>
        /// <param name="val">The value.</param>
        /// <returns></returns>
        private ComboBoxItem<int> GetSelectedItem(IList<ComboBoxItem<int>> list, int val)
        {
            // Fallback when the option list is null or empty: an item with no text and value 0.
            // The interval subscriptions ignore a value of 0, so nothing is sent or saved for it.
            ComboBoxItem<int>? ret = new ComboBoxItem<int>(string.Empty, 0);
            if (list != null && list.Count > 0)
            {
                ret = list.First();

                // Picks the first option whose value is at least the saved value, so an unlisted
                // value rounds up. For example, 20 gives the 30-second option. A value above every
                // option, such as 900, matches nothing and falls back to the first option (1
                // second).
                foreach (var item in list)
                {
                    if (item.Value >= val)
                    {
                        ret = item;
                        break;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            try
            {
                // Makes Dispose idempotent. Repeat calls skip straight to the base disposal in the
                // finally block.
                if (_isDisposed)
                {
                    return;
                }

                if (disposing)
                {
                    // get rid of managed resources
                    this._disposables?.Dispose();
                    this._disposables = null;
                }

                IsDisposed = true;
            }
            finally
            {
                // Runs whether or not this instance was already disposed, so base cleanup is never
                // skipped.
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Gets or sets the force BLE FW update setting.
        /// </summary>
        /// <value>
        /// The force BLE FW update setting.
        /// </value>
        public ForceBleFwUpload ForceBleFwUpdate { get => _forceBleFwUpdate; set => this.RaiseAndSetIfChanged(ref _forceBleFwUpdate, value); }
        /// <summary>
        /// Gets or sets a value indicating whether [enable multi meter option upload].
        /// </summary>
        /// <value>
        /// <c>true</c> if [enable multi meter option upload]; otherwise, <c>false</c>.
        /// </value>
        public bool EnableMultiMeterOptionUpload { get => _enableMultiMeterOptionUpload; set => this.RaiseAndSetIfChanged(ref _enableMultiMeterOptionUpload, value); }

        /// <summary>
        /// Gets or sets a value indicating whether omitted data is shown.
        /// </summary>
        public bool ShowOmittedData { get => showOmittedData; set => this.RaiseAndSetIfChanged(ref showOmittedData, value); }
    }
}
