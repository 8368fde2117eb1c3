/*
 * Holds the state of a view model for one connected meter: its WebSocket client, where its web
 * pages live and the secure-session details, running averages of command timing and PC-to-meter
 * clock deltas, run-state and mode flags, time-zone choices, and an embedded Chromium browser.
 * Callers create it through FactoryCreateAsync, which builds the object on the UI thread and then
 * awaits Initialization before handing it back. Assigning HtmlBrowser wires the browser's event
 * handlers on the UI thread and passes the browser to MeterTabVM. Once MeterTabVM is set,
 * Nickname, DownloadingFile and IsRunning read from it instead of local state. SetBrowsersSecure
 * switches Protocol to https and reloads the screen-grabber view under the new scheme.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Syncfusion.Windows.Shared;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Threading;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LDConnectionStd.Models;
using BrireTo.SDK.LDViewModelsStd.Base;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.Interface;
using BrireTo.SelmeVex.G4.Helpers;
using BrireTo.SelmeVex.LDWebSockets;
using IWebSocketLogger = BrireTo.SelmeVex.LDWebSockets.IWebSocketLogger;
using System.Windows.Threading;
using BrireTo.SelmeVex.G4.Models;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.ObviRa.Models;
using BrireTo.SDK.SyleTo;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SelmeVex.G4.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CefSharp.Wpf;
using static System.Collections.Specialized.BitVector32;
using CefSharp;
using System.Runtime.Versioning;
using BrireTo.SDK.LorvaDex.Legacy;
using System.Text.RegularExpressions;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using NodaTime;
using System.Windows.Interop;
using System.Net;
using System.Linq;
using System.Windows.Media.Media3D;
using Microsoft.Win32;

namespace BrireTo.SelmeVex.G4.ViewModels
{
    [SupportedOSPlatform("windows10.0.19041")]
    public partial class MeterViewModel : BaseViewModel, IAsyncInitialization, IHtmlViewLayout
    {
        #region Declare Class Variables
        /// <summary>
        /// Public object that code sharing this instance can lock on to serialize its work.
        /// </summary>
        public object mutext = new object();
        private bool _handleNotif = true;
        /// <summary>
        /// Starts as an empty JSON object, so a read before the first status arrives gets an empty
        /// object instead of null.
        /// </summary>
        private JObject _lastStatus = new JObject();

        private int _count;
        private IDisposable _connectionChangedDisposible;
        private IDisposable _sessionCookieUpdatedDisposible;
        private IDisposable _userInfoChangeDisposable;
        private WebSocket _webClient;
        private int _sockId;
        private IWebSocketLogger _logger;
        private LDChromiumWebBrowser _htmlBrowser;
        private bool _upgrading;
        private bool _timeSyncRequested;
        private bool _intEtConnected;
        private CancellationTokenSource _cts;
        private bool _enableDataMgrButtons;
        private bool _isQueryingFileList;
        private bool _isDataManagerTabVisible;
        private Visibility _isCalibrateTabVisible;
        private bool _isAudioStreamingActive;
        private string _singleFileProgressBarLabel;
        private string _allFilesProgressBarLabel;
        private double _progressAllFiles;
        private bool _isCalibratingWithScreengrabber;
        private bool _calibrateShowYesButton;
        private bool _calibrateShowNoButton;
        private bool _calibrateShowCancelButton;
        private bool _calibrateShowOkayButton;
        private string _calibrateDlgText;
        private bool _screengrabberZoomButtonEnabled;
        private bool _isLxT;
        private bool _isLxTse;
        private bool _is831;
        private bool _is831A;
        private bool _is831C;
        private bool _isHVM200;
        private bool _isHVM100;
        private bool _isHVM;
        private bool _isDosi;
        private bool _isMultiFileType;
        private bool _showTopNavPanel;
        private string _slmModeButtonTooltip;
        private string _fftModeButtonTooltip;
        private string _audCalModeButtonTooltip;
        private string _rt60ModeButtonTooltip;
        private string _loginNickname;
        private bool _isLoginReq;
        public MessageBoxResult calibratorResponse;
        public CalSettingsModel CalSettingsCache;
        private bool _isDisposed;
        /// <summary>
        /// Both tooltips start from the resource text; the UploadAdminVerificationTip and
        /// UploadCertTip setters replace them and raise change notification.
        /// </summary>
        private string _uploadCAdminVerificationTip = Resources.GIDS_UPLOAD_CSR_TOOLTIP;
        private string _uploadCertTip = Resources.GIDS_UPLOAD_CERT_TOOLTIP;

        #region DllImports
        /// <summary>
        /// Native import: strings are marshaled as ANSI LPStr, the bool as a 4-byte Win32 BOOL, and
        /// the call uses the cdecl convention.
        /// </summary>
        [DllImport("SlmUpload.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int UploadFirmwareWizardG4([MarshalAs(UnmanagedType.LPStr)] string connectionString, [MarshalAs(UnmanagedType.Bool)] bool bLoadMode);

        /// <summary>
        /// Same marshaling as the wizard import, but this entry point takes an upload type and a
        /// file name and is public.
        /// </summary>
        [DllImport("SlmUpload.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int UploadNoWizard(SBCUploadType type,
            [MarshalAs(UnmanagedType.LPStr)] string connectionString, [MarshalAs(UnmanagedType.LPStr)] string filename,
            [MarshalAs(UnmanagedType.Bool)] bool bLoadMode);

        #endregion
        #endregion

        /// <summary>
        /// Defaults to true for every new instance.
        /// </summary>
        public bool ContinueConnect { get; set; } = true;

        /// <summary>
        /// Creating an instance takes three steps. The log provider is looked up without requiring
        /// that one be registered. The constructor then runs on the UI thread through
        /// CheckBeginInvokeOnUi, whose awaited result is the new instance. Finally
        /// FactoryInitializeAsync waits for Initialization, so callers only ever receive a view
        /// model whose initialization has finished.
        /// </summary>
        public static async Task<MeterViewModel> FactoryCreateAsync(ILDConnection conn, MeterViewModelBase mvm, bool loginFirst = false)
        {
            Ioc.Default.TryGetInstance<ILogProvider>(out var logProvider);
            return await
                (await Ioc.Default.GetService<IDispatcherHelper>().CheckBeginInvokeOnUi(() => new MeterViewModel(conn, logProvider, mvm, loginFirst)))
                .FactoryInitializeAsync();
        }

        /// <summary>
        /// Any exception from Initialization is rethrown here by the await and so reaches the
        /// caller of FactoryCreateAsync.
        /// </summary>
        private async Task<MeterViewModel> FactoryInitializeAsync()
        {
            await Initialization;
            return this;
        }

        /// <summary>
        /// Task that FactoryInitializeAsync awaits before the factory returns the instance.
        /// </summary>
        public Task Initialization { get; private set; }

        /// <summary>
        /// Web Socket client connected to the meter
        /// </summary>
        public WebSocket WebClient
        {
            private set
            {
                _webClient = value;
            }
            get
            {
                return _webClient;
            }
        }

        /// <summary>
        /// Socket Id
        /// </summary>
        public int SockId
        {
            get { return _sockId; }
            set { _sockId = value; }
        }

        public IWebSocketLogger Log
        {
            get { return _logger; }
            set { _logger = value; }
        }

        public override string Nickname
        {
            // Uses the tab view model's nickname when MeterTabVM exists and its Nickname is not
            // null, otherwise the base value. The setter only writes the base value, so while the
            // tab view model supplies a nickname, a value set here is not what the getter returns.
            get => MeterTabVM?.Nickname ?? base.Nickname;
            set => base.Nickname = value;
        }

        public override bool DownloadingFile
        {
            // Reads the download flag from the tab view model's file manager when both exist,
            // otherwise from the base; the setter always writes the base.
            get => MeterTabVM?.FileMgr != null ? MeterTabVM.FileMgr.Downloading : base.DownloadingFile;
            set => base.DownloadingFile = value;
        }

        public bool HasEventTriggerConfigs { set; get; }

        /// <summary>
        /// Boolean that tracks whether this WebClient/session has connected
        /// to the meter's websocket. This is used for applying secure configs
        /// property to SBC as other cannot be applied if the socket is not connected.
        /// </summary>
        public bool HadConnectedWebSocket { get; private set; }
        /// <summary>
        /// Returns the connection status of this WebClient/session to the meter.
        /// Sets HadConnectedWebSocket to true to track meter sessions.
        /// </summary>
        public bool HasConnectedWebSocket
        {
            get
            {
                // The |= latches the flag: once a read sees a connected client,
                // HadConnectedWebSocket stays true after later disconnects. For example, a read
                // while connected gives Had=true and Has=true; a later read after disconnect gives
                // Had=true and Has=false. The flag is only updated when this getter is read.
                HadConnectedWebSocket |= WebClient is { IsConnected: true };
                return WebClient is { IsConnected: true };
            }
        }

        public InstrumentMode MeterInstrumentMode { get; set; }

        private bool _isAudCalMode;
        /// <summary>
        /// SetProperty raises PropertyChanged only when the value actually changes, so setting a
        /// mode flag to its current value notifies nobody. The same holds for the other mode flags
        /// below.
        /// </summary>
        public bool IsAudCalMode
        {
            get => _isAudCalMode;
            set => SetProperty<bool>(ref _isAudCalMode, value, "IsAudCalMode");
        }
        private bool _isFftMode;
        public bool IsFftMode
        {
            get => _isFftMode;
            set => SetProperty<bool>(ref _isFftMode, value, "IsFftMode");
        }
        private bool _isSlmMode;
        public bool IsSlmMode
        {
            get => _isSlmMode;
            set => SetProperty<bool>(ref _isSlmMode, value, "IsSlmMode");
        }
        private bool _isRaMode;
        public bool IsRaMode
        {
            get => _isRaMode;
            set => SetProperty<bool>(ref _isRaMode, value, "IsRaMode");
        }

        public string HtmlBrowserAddress
        {
            get => _htmlBrowserAddress;
            set => SetProperty<string>(ref _htmlBrowserAddress, value, "HtmlBrowserAddress");
        }
        /// <summary>
        /// Starts empty; the constructor then sets a relative error-page path.
        /// </summary>
        private string _htmlBrowserAddress = string.Empty;

        private bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            set => SetProperty<bool>(ref _isBusy, value, "IsBusy");
        }

        public event EventHandler<CalArgs> CalEvent;

        /// <summary>
        /// Raises CalEvent with a null sender and the given dialog result wrapped in CalArgs; the
        /// constructor subscribes CalResponseReceived to this event.
        /// </summary>
        public void RaiseCalEvent(MessageBoxResult result)
        {
            CalEvent?.Invoke(null, new CalArgs(result));
        }

        /// <summary>
        /// Static event, so one subscription receives raises from any instance of the class.
        /// </summary>
        public static event EventHandler<DisplayFileEventArgs?> TranslateAndLoadFile;

        public LDChromiumWebBrowser HtmlBrowser
        {
            get => _htmlBrowser;
            set
            {
                // All of the setter's work runs through the dispatcher helper so that property
                // change and event wiring happen on the UI thread.
                _dispatcherHelper.CheckBeginInvokeOnUi(() =>
                {
                    // SetProperty returns false when the same browser instance is assigned again,
                    // which keeps the handlers below from being attached twice.
                    if (SetProperty<LDChromiumWebBrowser>(ref _htmlBrowser, value, "HtmlBrowser"))
                    {
                        if (_htmlBrowser != null)
                        {
                            _htmlBrowser.ConsoleMessage += OnHtmlBrowserConsoleMessage;
                            _htmlBrowser.LoadingStateChanged += OnHtmlBrowserLoadingStateChanged;
                            _htmlBrowser.IsBrowserInitializedChanged += OnIsBrowserInitializedChanged;
                            // The WPF dispatcher is used because CefSharp raises FrameLoadEnd off
                            // the UI thread, and Focus must run on the browser's own thread. The
                            // IsDisposed check skips browsers that have already been torn down.
                            _htmlBrowser.FrameLoadEnd += (s, e) =>
                            {
                                var browser = s as LDChromiumWebBrowser;
                                if (browser != null && !browser.IsDisposed)
                                {
                                    browser.Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        browser.Focus();
                                    }));
                                }
                            };
                        }
                        // Runs whenever the reference changes, including to null. MeterTabVM must
                        // therefore already be set before a browser is assigned here.
                        MeterTabVM.Browser = value;
                    }
                });
            }
        }

        private void OnIsBrowserInitializedChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((sender as LDChromiumWebBrowser) is { } wpfbrowser)
            {
                var bInit = wpfbrowser.IsBrowserInitialized;
            }
        }

        private void OnHtmlBrowserConsoleMessage(object? sender, ConsoleMessageEventArgs e)
        {
        }

        /// <summary>
        /// Runs on every loading-state change, both when loading starts and when it finishes, but
        /// only while App.ShowKitCfg is set.
        /// </summary>
        private void OnHtmlBrowserLoadingStateChanged(object? sender, LoadingStateChangedEventArgs e)
        {
            var browser = sender as LDChromiumWebBrowser;
            if (browser != null && App.ShowKitCfg)
            {
                // CefSharp raises this event off the UI thread, so the script call is queued on
                // the browser's dispatcher.
                browser.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Checking for a main-frame JavaScript context first avoids executing script
                    // before the page's context exists. The script waits 3000 ms, then shows the
                    // '#configKitBtn' element and sets window.showKit.
                    if (browser.CanExecuteJavascriptInMainFrame)
                    {
                        browser.ExecuteScriptAsync("setTimeout(function () {$('#configKitBtn').show(); window.showKit=true; console.log('Calling Show Kit Button!!');}, 3000);");
                    }
                }));
            }
        }


        public string SerialNumber { get; set; }

        public string ModelNumber { get; set; }

        public bool DownloadCancelled { get; set; }

        public bool RefreshFileListPending { get; set; }

        public bool InPopulateStatus { get; set; }

        public bool FirstStatusUpdate { get; set; }

        /// <summary>
        /// The number of commands sent to the meter
        ///  </summary>
        public ulong CommandSum { get; set; }

        /// <summary>
        /// The number of commands responses received from the meter
        ///  </summary>
        public uint CommandCount { get; set; }

        public string MeterName { get; set; }

        public bool UpgradingIntEt { get; set; }
        /// <summary>
        /// Waiting, Paused and Running all count as running. The tab view model's model is
        /// preferred, with this view model's own Model as the fallback, so a Paused meter reports
        /// true.
        /// </summary>
        public bool IsRunning
        {
            get
            {
                bool running = false;

                if (MeterTabVM != null)
                {
                    running = (MeterTabVM.Model.MeterRunState == RunState.Waiting ||
                      MeterTabVM.Model.MeterRunState == RunState.Paused ||
                      MeterTabVM.Model.MeterRunState == RunState.Running);
                }
                else
                {
                    running = (Model.MeterRunState == RunState.Waiting ||
                      Model.MeterRunState == RunState.Paused ||
                       Model.MeterRunState == RunState.Running);
                }

                return running;
            }
        }
        private ulong _commandAvg;
        public ulong CommandAverage { get => _commandAvg; set => _commandAvg = value; }

        /// <summary>
        /// The PC Time when a command is sent to the meter
        /// </summary>
        public DateTime PcTime { get; set; }

        /// <summary>
        /// The duration between send command and receive meter response
        /// </summary>
        public TimeSpan LastDelta { get; set; }

        /// <summary>
        /// The accumulation of duration of each send/receive meter command
        /// </summary>
        public long DeltaSum { get; set; }

        /// <summary>
        /// The number of send/recieve meter commands
        ///  </summary>
        public uint DeltaCount { get; set; }

        /// <summary>
        /// Average PC-to-meter clock delta in ticks, kept up to date by UpdateDelta.
        /// </summary>
        public long DeltaAverage { get; set; }

        public long DeltaCheckCount { get; set; }

        /// <summary>Adds one PC-meter clock delta to the running average (in ticks).</summary>
        private void UpdateDelta(TimeSpan delta)
        {
            // Integer division truncates toward zero. For example, deltas of 10,000,000 and
            // 5,000,000 ticks give DeltaSum 15,000,000 and DeltaCount 2, so DeltaAverage is
            // 7,500,000 ticks (0.75 s). Because the count is incremented before the division, the
            // divisor is never zero here.
            DeltaSum += delta.Ticks;
            DeltaCount++;
            DeltaAverage = DeltaSum / DeltaCount;
        }

        /// <summary>Starts the running average of clock deltas afresh (the meter clock or zone changed).</summary>
        private void ResetDelta()
        {
            // After this reset, the next UpdateDelta makes the average equal to that single delta.
            DeltaSum = 0;
            DeltaCount = 0;
            DeltaAverage = 0;
        }

        public StateButtons meterOperationState { get; set; }

        public StatusType statusTileSize { get; set; }

        /// <summary>
        /// When set, Nickname, DownloadingFile and IsRunning read their values from this tab view
        /// model.
        /// </summary>
        public MeterViewModelBase MeterTabVM { get; set; }

        /// <summary>
        /// Starts as "http"; SetBrowsersSecure is what switches it to "https".
        /// </summary>
        private string _protocol = "http";
        /// <summary>Scheme of the meter's web pages, "http" or "https" once the session is secure.</summary>
        public string Protocol { get => _protocol; set => SetProperty(ref _protocol, value); }

        /// <summary>Host of the meter's connection, the base URL of its web pages and the password of its secure session.</summary>
        public string IpAddress { get; set; }
        public string BaseUrl { get; set; }
        public string Password { get; set; }

        /// <summary>The meter's indicator bits from its last status ("indicators").</summary>
        public Indicator Indicators { get; set; }

        /// <summary>Tooltips of the certificate and admin-verification uploads; CanManageCertificates switches them to the allowed text.</summary>
        public string UploadCertTip { get => _uploadCertTip; set => SetProperty(ref _uploadCertTip, value); }
        public string UploadAdminVerificationTip { get => _uploadCAdminVerificationTip; set => SetProperty(ref _uploadCAdminVerificationTip, value); }

        private bool _isClosing; 
        public bool IsClosing 
        {
            get => _isClosing; 
            set => _isClosing = value; 
        }

        private CommandResult _commandResult;
        public CommandResult CommandResult 
        { 
            get => _commandResult; 
            set => _commandResult = value; 
        }

        /// <summary>
        /// The browser whose address SetBrowsersSecure rewrites when the session turns secure.
        /// </summary>
        public LDChromiumWebBrowser vmScreengrabberWebView { get; set; }

        public string sLastCommandError { get; set; }
        public IMeterModel Model { get; set; }

        void UpdateBrowserAddress(IWpfWebBrowser browser)
        {
            // Does nothing until the browser has an address and has finished initializing, because
            // an address cannot be rewritten or reloaded before then.
            if (browser is { Address: not null, IsBrowserInitialized: true })
            {
                var newUrl = Regex.Replace(browser.Address,
                 "https?://[^/]+",
                 $"{Protocol}://{IpAddress}{(Port != SlmConstants.DefaultNonSecurePort ? $":{Port}" : "")}");

                // Only reloads when the rewrite changed the address, which avoids needless
                // reloads.
                if (newUrl != browser.Address)
                    browser.Load(newUrl);
            }
        }
        public void SetBrowsersSecure()
        {
            // Protocol is set first so that both SetToSecure and UpdateBrowserAddress see "https".
            // The connection is only told when MeterTabVM, its Model and the Connection are all
            // non-null.
            _dispatcherHelper.CheckBeginInvokeOnUi(() =>
            {
                Protocol = "https";

                if (this.MeterTabVM is { Model: { Connection: { } } })
                    this.MeterTabVM.Model.Connection.SetToSecure(Protocol);

                UpdateBrowserAddress(vmScreengrabberWebView);
            });
        }

        #region Fields
        private const int cmdDelay = 150;
        private bool _inGettingListing;
        public double CommsLatency { get; set; }
        public string previousMeterMode { get; set; }
        public int previousFileCount { get; set; }
        public string previousPreamp { get; set; }
        public LockMode lockMode { get; set; }
        public int lostConnectionCounter { get; set; }
        public bool runFlags_dataValid { get; set; }
        public bool runFlags_dataStored { get; set; }
        public bool runFlags_dataWait { get; set; }
        public bool runFlags_dataReset { get; set; }
        public bool runFlags_postRun { get; set; }
        /// <summary>
        /// Only this class can assign it.
        /// </summary>
        public JsonMount JsSettingsMount { get; private set; }

        public string MeterFirmwareVersion { get; set; }

        public bool Calibrating { get; set; }
        public bool CalibrationPending { get; set; }
        public bool UpgradeRequired { get; set; }

        private CalSettingsModel _calSettings = new CalSettingsModel();
        public CalSettingsModel CalSettings { get => _calSettings; set => SetProperty(ref _calSettings, value); }
        private bool _usingNtpGpsTimeSync;
        public bool UsingNtpGpsTimeSync
        {
            get => _usingNtpGpsTimeSync;
            set => SetProperty<bool>(ref _usingNtpGpsTimeSync, value, "UsingNtpGpsTimeSync");
        }

        /// <summary>
        /// A snapshot of the system time zones taken when the instance is created.
        /// </summary>
        public ReadOnlyCollection<TimeZoneInfo> TimeZones { get; } = TimeZoneInfo.GetSystemTimeZones();

        /// <summary>
        /// Defaults to the PC's local zone.
        /// </summary>
        private TimeZoneInfo _selectedTimeZone = TimeZoneInfo.Local;
        public TimeZoneInfo SelectedTimeZone
        {
            get => _selectedTimeZone;
            set => SetProperty<TimeZoneInfo>(ref _selectedTimeZone, value, "SelectedTimeZone");
        }

        private string _selectedWinZoneId = TimeZoneInfo.Local.Id;
        public string SelectedWinZoneId
        {
            get => _selectedWinZoneId;
            set
            {
                // On a real change, the zone is looked up by its Windows id and written straight
                // to the backing field, so no PropertyChanged is raised for SelectedTimeZone. An
                // unknown id makes FindSystemTimeZoneById throw TimeZoneNotFoundException after
                // the new id has already been stored.
                if (SetProperty<string>(ref _selectedWinZoneId, value, "SelectedWinZoneId"))
                {
                    this._selectedTimeZone = TimeZoneInfo.FindSystemTimeZoneById(_selectedWinZoneId);
                }
            }
        }

        /// <summary>
        /// Starts as the PC's local Windows zone id.
        /// </summary>
        public string MeterWinZoneId { get; set; } = TimeZoneInfo.Local.Id;

        public bool MeterTimeZoneChanged { get; set; }

        public bool NaggedOnConnect { get; set; }

        public bool ShowDebug { get; set; }

        public string ClassAndKey { get; set; }

        private bool _showWaitingText;
        public bool ShowWaitingText
        {
            get => _showWaitingText;
            set => SetProperty<bool>(ref _showWaitingText, value, "ShowWaitingText");
        }

        /// <summary>
        /// Keys are IANA zone ids and values are the matching "US/..." alias names.
        /// America/Los_Angeles and America/Tijuana both map to US/Pacific, so the mapping can't be
        /// reversed one-to-one.
        /// </summary>
        private IDictionary<string, string> _windowsToAltIanaMap = new Dictionary<string, string>()
        {
            { "America/New_York", "US/Eastern" },
            { "America/Chicago", "US/Central" },
            { "America/Denver", "US/Mountain" },
            { "America/Phoenix", "US/Arizona" },
            { "America/Los_Angeles", "US/Pacific" },
            { "America/Tijuana", "US/Pacific" },
            { "America/Anchorage", "US/Alaska" },
            { "Pacific/Pago_Pago", "US/Samoa" },
            { "Pacific/Honolulu", "US/Hawaii" },
        };

        public IDictionary<string, string> WindowsToAltIanaMap
        {
            set
            {
                // Compares references, so assigning the same dictionary instance again changes
                // nothing.
                if (this._windowsToAltIanaMap != value)
                {
                    this._windowsToAltIanaMap = value;
                }
            }
            get => this._windowsToAltIanaMap;
        }

        private string _intEtFwVersion = string.Empty;
        private string _hldVersion = string.Empty;

        /// <summary>
        /// Read-only view of the version string; only this class writes it.
        /// </summary>
        public string HLDVersion => _hldVersion;

        #region Post-v5.0 Run Values

        private object _timeLock = new object();
        #endregion //ClearedItems

        #region REL74 Vars and Props

        private uint _lastPropStatus;

        private bool _isMaintenanceTabVisible = true;
        private bool _isAudioStreamTabVisible = true;
        /// <summary>
        /// Page numbering starts at 1.
        /// </summary>
        private uint _currentPageNum = 1;

        #endregion //End REL74 Vars
        /// <summary>
        /// Needs to know if the INT_ET is attached... but that is not discovered
        /// until we get the first status update.
        /// </summary>
        private bool? _isINT_ET = null;
        /// <summary>
        /// Has three states: null means not yet known, and true or false is set once a status has
        /// revealed whether the unit is attached.
        /// </summary>
        public bool? IsINT_ET { get => _isINT_ET; private set => _isINT_ET = value; }
        #endregion

        #region Command Construction Delegates

        /// <summary>
        /// These are assigned only in a constructor and never replaced afterwards.
        /// </summary>
        private readonly IDispatcherHelper _dispatcherHelper;
        private readonly ILogProvider _logProvider;
        private readonly ILogFile _logGeneral;

        #endregion

        #region Properties
        private BitmapImage _sLMicon;
        private BitmapImage _fftIcon;
        private BitmapImage _audCalIcon;
        private BitmapImage _rt60Icon;
        private BitmapImage _errIcon;
        private BitmapImage _hvmIcon;
        private BitmapImage _rawIcon;
        private BitmapImage _dosiIcon;


        #endregion

        #region Commands
        private ICommand _mouseLeftButtonDownCommand;
        /// <summary>
        /// Created on first use and always executable; double-click handling lives in
        /// OnMouseLeftButtonDown.
        /// </summary>
        public ICommand MouseLeftButtonDownCommand
        {
            get
            {
                if (_mouseLeftButtonDownCommand == null)
                {
                    _mouseLeftButtonDownCommand = new DelegateCommand<MouseButtonEventArgs>(OnMouseLeftButtonDown, p => { return true; });
                }

                return _mouseLeftButtonDownCommand;
            }
        }

        private void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // Reacts only to double clicks. A ClickCount of 1 or 3 does nothing.
            if (e != null && e.ClickCount == 2)
            {
                bool isChecked = false;
                SlmStatusItem tmp = MainWindow.MasterStatusObjectList.StatusComponentList.Where(
                   x => x.ItemID == SlmStatusItem.ID.DELTA_TIME).FirstOrDefault();
                // The DELTA_TIME item is toggled, and the PC_TIME item is then set to the same
                // value rather than toggled, so the two always end up matching. For example, if
                // DELTA_TIME was shown, both items are now hidden.
                isChecked = tmp.ShowInMaxNormalView == false ? true : false;
                tmp.ShowInMaxNormalView = isChecked;

                tmp = MainWindow.MasterStatusObjectList.StatusComponentList.Where(
                   x => x.ItemID == SlmStatusItem.ID.PC_TIME).FirstOrDefault();
                tmp.ShowInMaxNormalView = isChecked;
            }
        }
        private RelayCommand? _uploadAdminVerifcationFileCommand;
        public ICommand UploadAdminVerifcationFileCommand
        {
            get
            {
                // The ??= creates the command once. Whether it can run is decided by
                // CanUploadHttpFile.
                _uploadAdminVerifcationFileCommand ??= new RelayCommand(UploadAdminVerificationFile, CanUploadHttpFile);
                return _uploadAdminVerifcationFileCommand;
            }
        }

        private RelayCommand<string>? _uploadCertifcateCommand;
        /// <summary>
        /// Sets CSharpVisible to false and points the browser at the login-only tools page under
        /// BaseUrl.
        /// </summary>
        public void ShowLoginOnly()
        {
            CSharpVisible = false;
            var toolsurl = "/Tools/ldUniverseLoginOnly.html?g4=true&meter&831c";
            HtmlBrowserAddress = BaseUrl + toolsurl;
        }

        private ICommand _screenGrabberCopyCommand;
        public ICommand ScreenGrabberCopyCommand
        {
            get
            {
                if (_screenGrabberCopyCommand == null)
                {
                    // Built once on first read and always enabled; the same applies to the save
                    // command below.
                    _screenGrabberCopyCommand = new RelayCommand(OnScreenGrabberCopyCommand, () => { return true; });
                }

                return _screenGrabberCopyCommand;
            }
        }

        private ICommand _screenGrabberSaveCommand;
        public ICommand ScreenGrabberSaveCommand
        {
            get
            {
                if (_screenGrabberSaveCommand == null)
                {
                    _screenGrabberSaveCommand = new RelayCommand(OnScreenGrabberSaveCommand, () => { return true; });
                }

                return _screenGrabberSaveCommand;
            }
        }

        private ICommand _audCalTileStateChangingCommand;
        public ICommand AudCalTileStateChangingCommand
        {
            get
            {
                if (_audCalTileStateChangingCommand == null)
                {
                    // Unlike the other commands, this one has a setter, so a binding or caller can
                    // swap in its own command; the same applies to MaximizeAudCalCommand.
                    _audCalTileStateChangingCommand = new RelayCommand<object>(OnAudCalTileStateChanging, p => { return true; });
                }

                return _audCalTileStateChangingCommand;
            }
            set { _audCalTileStateChangingCommand = value; }
        }

        private void OnAudCalTileStateChanging(object e)
        {
        }

        private ICommand _maximizeAudCalCommand;
        public ICommand MaximizeAudCalCommand
        {
            get
            {
                if (_maximizeAudCalCommand == null)
                {
                    _maximizeAudCalCommand = new RelayCommand<object>(OnMaximizeAudCal, p => { return true; });
                }

                return _maximizeAudCalCommand;
            }
            set { _maximizeAudCalCommand = value; }
        }

        private void OnMaximizeAudCal(object e)
        {
        }

        private IList<string> _tmpFileList;

        #endregion

        #region CTOR
        /// <summary>
        /// This constructor exists for file processing only. It fills every field with an offline
        /// default and does not connect to a meter.
        /// </summary>
        [Obsolete("Only used by file processing")]
        public MeterViewModel(ICommonUtilities commonUtilities)
        {
            _logProvider = commonUtilities.LogProvider;
            // The general log comes from the provider supplied by commonUtilities rather than from
            // the container.
            _logGeneral = _logProvider.GetLog(LogType.GeneralLog);
            #region Command Setup

            #endregion

            MeterInstrumentMode = InstrumentMode.Unknown;
            SerialNumber = string.Empty;
            ModelNumber = string.Empty;
            DownloadCancelled = false;
            RefreshFileListPending = false;
            InPopulateStatus = false;
            FirstStatusUpdate = true;
            CommandCount = 0;
            CommandSum = 0;
            CommandAverage = 0;
            DeltaSum = 0;
            DeltaCount = 0;
            DeltaAverage = 0;
            meterOperationState = StateButtons.Initializing;
            statusTileSize = StatusType.Slow;
            sLastCommandError = string.Empty;
            // An offline 831C model is used so that Model is never null; IsRunning falls back to
            // this model when MeterTabVM is not set.
            Model = new M831CMeterModel(new OfflineConnection(), commonUtilities);
            CommsLatency = 0;
            previousMeterMode = "SLM";
            previousFileCount = 0;
            previousPreamp = "";
            lockMode = LockMode.Unlocked;
            lostConnectionCounter = 0;
            Calibrating = false;
            CalibrationPending = false;
            IsAudCalMode = false;

            #region Post-v5.0 Vars and Props
            runFlags_dataValid = false;
            runFlags_dataStored = false;
            runFlags_dataWait = false;
            runFlags_dataReset = false;
            runFlags_postRun = false;

            #endregion //ClearedItems
            
            _tmpFileList = new List<string> { };

            _sLMicon = new BitmapImage(new Uri(@"..\Images\SlmIcon.png", UriKind.RelativeOrAbsolute));
            _fftIcon = new BitmapImage(new Uri(@"..\Images\FftIcon.png", UriKind.RelativeOrAbsolute));
            _audCalIcon = new BitmapImage(new Uri(@"..\Images\AudCalIcon.png", UriKind.RelativeOrAbsolute));
            _rt60Icon = new BitmapImage(new Uri(@"..\Images\RT60Icon.png", UriKind.RelativeOrAbsolute));
            _errIcon = new BitmapImage(new Uri(@"..\Images\ErrIcon.bmp", UriKind.RelativeOrAbsolute));
            _hvmIcon = new BitmapImage(new Uri(@"..\Images\HvmIcon.png", UriKind.RelativeOrAbsolute));
            _rawIcon = new BitmapImage(new Uri(@"..\Images\RawIcon.png", UriKind.RelativeOrAbsolute));
            // The dosimeter icon loads the same image file as the SLM icon.
            _dosiIcon = new BitmapImage(new Uri(@"..\Images\SlmIcon.png", UriKind.RelativeOrAbsolute));

            // IDispatcherHelper must already be registered in Ioc.Default, because the HtmlBrowser
            // setter and SetBrowsersSecure call it without a null check.
            _dispatcherHelper = Ioc.Default.GetService<IDispatcherHelper>();
            TabType = Core.TabType.Meter;

            var nonloginururl = "/AuthError.html";
            // If BaseUrl is still null at this point, concatenating with null yields only the
            // relative path.
            HtmlBrowserAddress = BaseUrl + nonloginururl;

            // The list is only created when it is missing, so an existing collection is kept.
            if (MeasDataFileList == null)
            {
                MeasDataFileList = new ObservableCollection<DataFileInfo>();
            }

            // The default messenger holds this recipient weakly, so the registration does not keep
            // the view model alive. Every MessagePayload sent on the default messenger is routed
            // to ProcessMessage.
            WeakReferenceMessenger.Default.Register<MessagePayload>(this, ProcessMessage);

            // Connects RaiseCalEvent to CalResponseReceived, so raising a calibration result on
            // this instance reaches that handler.
            CalEvent += new EventHandler<CalArgs>(CalResponseReceived);
        }
        #endregion

        #region Diposable

        #endregion
    }
}
