/*
 * Backs a device panel that shows known meters in tab and project collections and keeps them in
 * step with the connection service. The constructor gathers its dependencies, mostly from the
 * common utilities object. On Windows, when a meter reader and persistence manager are supplied,
 * it also subscribes to known-meter store changes and option changes. It then starts
 * InitializeAsync, whose task is exposed as Initialization. ViewModelDictionary maps each meter
 * entry Id to its view model and is shared by every handler here: store changes push AutoDownload
 * flags into it, Resolved moves entries out to _oldVms, and duplicate handling removes the
 * duplicate.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using DynamicData;
using DynamicData.Binding;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MVVM;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LDConnectionStd.Utilities;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.LDDialogServiceStd.ViewModels;
using BrireTo.SDK.ObviRa.Models;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.TelvoTec;
using BrireTo.SDK.LDViewModelsStd.Base;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.Utilities;
using BrireTo.SDK.LDViewModelsStd.ViewModels.Dialogs;
using Newtonsoft.Json.Linq;
using NeoSmart.AsyncLock;
using ReactiveUI;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;


namespace BrireTo.SDK.LDViewModelsStd.ViewModels
{
    public partial class DevicePanelViewModel :
        ReactiveObservableBase,
        IDevicePanelViewModel,
        IDeviceContainer,
        IDisposable,
        IShowMessage
    {
        /// <summary>
        /// Default day count and persisted option keys for the setting that hides known offline
        /// meters by age.
        /// </summary>
        private const int DefaultRecentOfflineMeterDays = 30;
        private const string HideOldOfflineMetersOptionName = "HideKnownMetersOlderThan30Days";
        private const string HideOldOfflineMetersDaysOptionName = "HideKnownMetersOlderThanDays";

        #region View Model Properties
        /// <summary>
        /// Task started once by the constructor; it is readonly, so it is never replaced after
        /// construction.
        /// </summary>
        private readonly Task _initialization;
        private bool _recentOfflineMetersLoadQueued;
        /// <summary>
        /// Cached result of ShouldHideOldOfflineMeters. _options_OptionsChanged compares a fresh
        /// reading against it, so ApplyOfflineMeterAgeSettingChange runs only when the setting
        /// actually flips, not on every option change.
        /// </summary>
        private bool _hideOldOfflineMeters;

        private bool _isDisposed;
        private ObservableCollection<CollectionTabViewModel> _tabHeaderList;

        private ObservableCollection<KnownMeterEntry> _copyOfHiddenMeterList;

        private bool _isOverlayVisible;

        private IList<UpdateMeter> _updatingMeters;
        private IList<int> _excludeOnUpdateComplete;

        #region Scroll Arrows
        private bool _scrollArrowsVisible;
        private ObservableObject _meterViewContext;
        #endregion Scroll Arrows
        #endregion View Model Properties

        #region Backing fields
        private ITabViewModel _selectedDevice;

        private bool _isBusy;

        private bool _isMultiSelectColumnVisible;

        private MultiSelectEvent _multiSelectEvent;

        private int _multiSelectSelectedMeterId;

        private string _multiSelectSelectedMeterKey;

        private IMeterViewModel _multiSelectSelectedMeterVm;

        private string _multiSelectFirmwareFile;
        private string _multiSelectCurrentFirmwareVersion;
        private string _multiSelectPreparedFirmwareFile;
        private bool _isMultiSelectPreparedFileReady;
        public string LastDfuFilePath { get; set; } = string.Empty;

        private ExtractedFiles _multiSelectExtractedFiles;
        private bool _isMultiSelectExtractedFilesReady;

        private IList<string> _zipArchiveFileList;
        private ExtractedFiles _zipArchiveExtractedFiles;
        public ReactiveCommand<string, ExtractedFiles> GetFilesFromZipArchiveCommand;
        public ReactiveCommand<(ExtractedFiles, string), ExtractedFiles> GetUpdateFileCommand;

        private bool _dfuModeUpdateInProgress;
        private bool _isAnyMeterUpdateInProgress;

        private UpdateKind _updateKind;
        #endregion Backing fields


        #region Commands
        public ReactiveCommand<Unit, Unit> TriggerDfuScanCommand;

        private RelayCommand<ProjectTabViewModel> _removeProjectCommand;
        private RelayCommand<CollectionTabViewModel> _hideInactive;
        private RelayCommand<CollectionTabViewModel> _showAllCommand;
        private RelayCommand _loadAllOfflineMetersCommand;
        private RelayCommand<CollectionTabViewModel> _sortAscendingCommand;
        private RelayCommand<CollectionTabViewModel> _sortDescendingCommand;
        private RelayCommand<CollectionTabViewModel> _addNewMeterDlgCommand;
        private RelayCommand<MeterViewModelBase> _modifyMeterConnectionDlgCommand;
        private RelayCommand<CollectionTabViewModel> _addNewProjectDlgCommand;
        private RelayCommand _unhideMeterDlgCommand;
        private RelayCommand<object> _renameCommand;
        private RelayCommand<bool> _textBoxLostFocusCommand;
        private RelayCommand<string> _textBoxLostFocusCommandMobile;
        private RelayCommand<TabViewModelBase> _toggleAutoDownloadCommand;
        private RelayCommand<MeterViewModelBase> _hideMeterCommand;
        private RelayCommand<MeterViewModelBase> _forgetMeterCommand;
        private RelayCommand<MeterViewModelBase> _pushSettingsCommand;
        #endregion Commands
        #region RxInteractions
        private Interaction<string, bool> _confirmUpdateDirection;
        private Interaction<string, bool> _confirmUpdateStopsMeter;
        private Interaction<string, bool> _confirmAgencyUpdate;
        private Interaction<string, bool> _confirmUpdateDfuMeter;
        private Interaction<string, bool> _displayMessageNoResponse;
        #endregion RxInteractions

        #region Dependencies
        private IPersistenceManager _options;
        private readonly IDataStoreProvider _dataStoreProvider;
        private readonly IPortProvider _portProvider;
        protected readonly IConnectionService _connectionService;
        private DownloadEvent _autoDownloadDefault;
        public object SyncLock { get; private set; } = new object();
        private CompositeDisposable _disposables;
        private IModelFactory _modelFactory;
        private PushSettingsDialogViewModel _pushSettingsToAllDlgVM;
        /// <summary>
        /// Keyed by KnownMeterEntry.Id. The handlers below use TryGetValue and TryRemove, which
        /// simply return false for an Id with no view model instead of throwing.
        /// </summary>
        public ConcurrentDictionary<int, IMeterViewModel> ViewModelDictionary { get; set; } = new ConcurrentDictionary<int, IMeterViewModel>();
        /// <summary>
        /// View models taken off the panel when their meter is resolved. TryAdd leaves an existing
        /// entry in place, so for a given Id only the first displaced view model is kept.
        /// </summary>
        private Dictionary<int, IMeterViewModel> _oldVms = new Dictionary<int, IMeterViewModel>();
        private List<ProjectEntry> _projectList;
        private AsyncLock _lock;
        private bool _isActivated;
        private bool _allOfflineMetersLoaded;
        private int _statusInterval = 2;
        private MeterType _multiSelectMeterType = MeterType.Unknown;
        private bool _isStatusUpdateAllowed = true;
        public bool IsWindowsOS { get; set; } = true;
        private DateTime _dfuRecoveryPendingUntilUtc = DateTime.MinValue;
        private bool _multiMeterFirmwareUpdateBatchActive;
        private readonly object _multiMeterFirmwareUpdateBatchLock = new object();
        /// <summary>
        /// Both collections compare keys ordinally, so keys that differ only in case are kept
        /// apart.
        /// </summary>
        private readonly Dictionary<string, MultiMeterFirmwareUpdateResult> _multiMeterFirmwareUpdateBatchResults
            = new Dictionary<string, MultiMeterFirmwareUpdateResult>(StringComparer.Ordinal);
        private readonly HashSet<string> _multiMeterFirmwareUpdateClearedPanelKeys
            = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Each semaphore starts with one free slot and a maximum of one, so at most one holder is
        /// inside its section at a time.
        /// </summary>
        private readonly SemaphoreSlim _spartanUpdateSemaphore = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim _offlineMeterLoadSemaphore = new SemaphoreSlim(1, 1);
        private readonly IOwnMeterCollection _meterCollection;
        private readonly IRemoteResourceCache _remoteResourceCache;
        private readonly ICommonUtilities _commonUtilities;
        private readonly ISpartanConnectedDeviceHelper _spartanConnectedDeviceHelper;
        #endregion Dependencies

        #region Public Properties
        /// <summary>
        /// Awaiting this means the constructor-started setup has finished, including tab restore,
        /// event subscription, messenger registration and the refresh command.
        /// </summary>
        public virtual Task Initialization { get => _initialization; }

        public FileManagerModel fileManagerModel { get; set; }
        #endregion Public Properties
        #region Public Methods and Constructors
        /// <param name="persistenceManager">persistence manager</param>
        /// <param name="connService">connection event manager</param>
        public DevicePanelViewModel(KnownMeterReader meterReader,
                                    IConnectionService connService,
                                    IModelFactory modelFactory,
                                    IPersistenceManager persistenceManager,
                                    IAutomatedDownloadManager automatedDownloadManager,
                                    IPortProvider portProvider,
                                    IDependencyWrapper<IOwnMeterCollection> meterCollection,
                                    IRemoteResourceCache remoteResourceCache,
                                    ISpartanConnectedDeviceHelper spartanConnectedDeviceHelper,
                                    ICommonUtilities commonUtilities)
        {
            _lock = new AsyncLock();
            DeviceSource = meterReader;
            _connectionService = connService;
            _modelFactory = modelFactory;
            _options = persistenceManager;
            // commonUtilities is dereferenced without a null check and must be supplied, while
            // meterCollection is optional and leaves _meterCollection null when absent.
            _dataStoreProvider = commonUtilities.DataStoreProvider;
            LDEnvironment = commonUtilities.Environment;
            _portProvider = portProvider;
            _meterCollection = meterCollection?.Instance;
            LogProvider = commonUtilities.LogProvider;
            _remoteResourceCache = remoteResourceCache;
            _dispatcherHelper = commonUtilities.DispatcherHelper;
            _spartanConnectedDeviceHelper = spartanConnectedDeviceHelper;
            _commonUtilities = commonUtilities;

            _disposables = new CompositeDisposable();
            // Replaces the property's default of true with the real platform check, before the
            // Windows-only wiring below relies on it.
            IsWindowsOS = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
            // Elsewhere, or when the meter reader or persistence manager is null, DownloadManager
            // stays unset, no store or option changes are observed, and AutoDownloadDefault and
            // _hideOldOfflineMeters keep their defaults. Initialization still runs.
            if (IsWindowsOS && DeviceSource != null && _options != null)
            {
                DownloadManager = automatedDownloadManager;
                DeviceSource.DataSource.Changed += KnownMeterList_Changed;
                _options.OptionsChanged += _options_OptionsChanged;
                AutoDownloadDefault = _options.Get("Options", "AutoDownloadDefault", DownloadEvent.OnMeterChange);
                _hideOldOfflineMeters = ShouldHideOldOfflineMeters();
            }
            // Started only after every field is assigned, since InitializeAsync uses
            // _connectionService and _dispatcherHelper. Its code up to the first await runs inside
            // this constructor.
            _initialization = InitializeAsync();
        }

        /// <summary>
        /// Runs on any store change. It copies each stored entry's AutoDownload flag onto the view
        /// model with the same Id and skips entries that have no view model yet. It completes
        /// synchronously.
        /// </summary>
        private Task KnownMeterList_Changed(IDataStore dataStore)
        {
            foreach (KnownMeterEntry entry in DeviceSource.GetEntries())
            {
                if (ViewModelDictionary.TryGetValue(entry.Id, out IMeterViewModel vm))
                {
                    vm.AutoDownload = entry.AutoDownload;
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Bitwise flag test: a change value that combines ProjectMeter with other flags still
        /// rebuilds the tab list. The rebuild happens before the defaults are re-read, and
        /// AutoDownloadDefault falls back to OnMeterChange when no value is stored.
        /// </summary>
        private async void _options_OptionsChanged(object sender, OptionChangeType e)
        {
            if ((e & OptionChangeType.ProjectMeter) == OptionChangeType.ProjectMeter)
            {
                await RestoreTabHeaderList();
            }
            AutoDownloadDefault = _options.Get<DownloadEvent>("Options", "AutoDownloadDefault", DownloadEvent.OnMeterChange);
            bool hideOldOfflineMeters = ShouldHideOldOfflineMeters();
            if (hideOldOfflineMeters != _hideOldOfflineMeters)
            {
                _hideOldOfflineMeters = hideOldOfflineMeters;
                await ApplyOfflineMeterAgeSettingChange();
            }
        }



        /// <summary>
        /// Working lists are created before the tab list is restored. The connection events are
        /// subscribed only after RestoreTabHeaderList finishes, so no Resolved, Discovered or
        /// DuplicateFound event reaches these handlers earlier. Listening is switched on near the
        /// end.
        /// </summary>
        private async Task InitializeAsync()
        {
            UpdatingMeters = new List<UpdateMeter>();
            ChangeList = new List<IMeterViewModel>();
            ExcludeOnUpdateComplete = new List<int>();
            MultiSelectMeterType = MeterType.Spartan;
            MultiSelectEvent = MultiSelectEvent.None;
            await InitTabLists();
            _connectionService.Resolved += _connectionService_Resolved;
            _connectionService.Discovered += _connectionService_Discovered;
            _connectionService.DuplicateFound += _connectionService_DuplicateFound;

            #region Messenger
            // WeakReferenceMessenger holds the recipient weakly, so this registration by itself
            // does not keep the view model alive.
            WeakReferenceMessenger.Default.Register<MessagePayload>(this, ProcessMessage);
            #endregion Messenger

            #region Commands
            RefreshCommand = new RelayCommand(() =>
            {
                // The refresh is routed through the dispatcher helper rather than being called
                // directly from the command.
                _dispatcherHelper.CheckBeginInvokeOnUi(() => _connectionService.RefreshConnections());
            });
            #endregion Commands

            // Ioc.Default.GetService returns null when no FileManagerModel is registered, so
            // fileManagerModel can be null.
            fileManagerModel = Ioc.Default.GetService<FileManagerModel>();
            _connectionService.Listening = true;

            // ReactiveUI calls this on every activation and passes a CompositeDisposable that is
            // disposed on deactivation, so OnActivated can tie per-activation resources to it.
            this.WhenActivated(async (CompositeDisposable d) =>
            {
                await OnActivated(d);
            });
        }

        /// <summary>
        /// Hands the event arguments to ProcessDuplicateMeterEntry.
        /// </summary>
        private void _connectionService_DuplicateFound(object sender, DuplicateResolutionEventArgs e)
        {
            ProcessDuplicateMeterEntry(e);
        }

        /// <summary>
        /// Both parents are looked up before anything is removed, so the duplicate's parent is
        /// still known when its item is dropped later. Nothing happens unless the duplicate has a
        /// view model and the original entry exists. In that case the duplicate leaves the store
        /// and the dictionary, and the original takes over the duplicate's active host, port and
        /// secure flag.
        /// </summary>
        private async Task ProcessDuplicateMeterEntry(DuplicateResolutionEventArgs e)
        {
            CollectionTabViewModel dupParent = GetMeterParent(e.DuplicateID);
            CollectionTabViewModel origParent = GetMeterParent(e.OriginalID);
            KnownMeterEntry origEntry = DeviceSource.GetEntry(e.OriginalID);
            if (ViewModelDictionary.TryGetValue(e.DuplicateID, out IMeterViewModel duplicate) && origEntry != null)
            {
                KnownMeterEntry copy = DeviceSource.GetEntry(e.DuplicateID);
                DeviceSource.Remove(copy);
                _ = ViewModelDictionary.TryRemove(e.DuplicateID, out IMeterViewModel tempVm);
                if (copy != null)
                {
                    origEntry.ActiveHost = copy.ActiveHost;
                    origEntry.ActivePort = copy.ActivePort;
                    origEntry.ActiveSecure = copy.ActiveSecure;
                }

                MessageDialogViewModel dlgVM = new MessageDialogViewModel();
                // Message choice: a hidden original gives the hidden text with an OK button.
                // Otherwise, if the original has a parent, parent Id 0 selects the meters-list
                // text and any other Id the project text naming that project, and the tree is
                // expanded to it. An original that is neither hidden nor parented gets no message
                // text.
                if (origEntry.Hidden)
                {
                    dlgVM.Message = String.Format(Resources.GIDS_DUPLICATE_HIDDEN
                                                , duplicate.HeaderText
                                                , origEntry.DisplayName);
                    dlgVM.Button = LDMessageBoxButton.OK;
                }
                else if (origParent != null)
                {
                    dlgVM.Message = origParent.Id != 0
                        ? String.Format(Resources.GIDS_DUPLICATE_IN_PROJ
                                      , duplicate.HeaderText
                                      , origEntry.DisplayName
                                      , origParent.HeaderText)
                        : string.Format(Resources.GIDS_DUPLICATE_IN_METERS
                                      , duplicate.HeaderText
                                      , origEntry.DisplayName);
                    ExpandToNode(origParent);
                }
                await DialogService.InvokeDialog(dlgVM);

                // Runs after the dialog closes, so dlgVM.Result holds the user's answer when it is
                // checked.
                await _dispatcherHelper.CheckBeginInvokeOnUi<Task>(async () =>
                {
                    // get rid of the offending entry in the list
                    dupParent.Items.Remove(duplicate);
                    if (dlgVM.Result == LDMessageBoxResult.Yes || dlgVM.Result == LDMessageBoxResult.OK)
                    {
                        if (origEntry.Hidden)
                        {
                            // Unhiding can move the meter, so its parent is fetched again before
                            // expanding.
                            await UnhideMeter(e.OriginalID);
                            origParent = GetMeterParent(e.OriginalID);
                        }
                        ExpandToNode(origParent);
                    }
                });
            }
        }
        /// <summary>
        /// Walks up the Parent chain and expands every collection node it passes. Non-collection
        /// nodes are skipped but the walk continues to the root. The node passed in must not be
        /// null.
        /// </summary>
        private void ExpandToNode(ITabViewModel node)
        {
            if (node is ICollectionViewModel cvm)
                cvm.IsExpanded = true;
            if (node.Parent != null)
                ExpandToNode(node.Parent);
        }
        /// <summary>
        /// Adds each newly discovered entry to the known-meter store as it arrives.
        /// </summary>
        private void _connectionService_Discovered(object sender, KnownMeterEntry e)
        {
            DeviceSource.Add(e);
        }
        protected readonly IDispatcherHelper _dispatcherHelper;
        /// <summary>
        /// Replaces any stored entry with the resolved one under the same Id, moving the previous
        /// view model off the panel into _oldVms, so the meter's next connection builds one for its
        /// resolved type; TryAdd keeps the first old view model if one is already stored for that Id.
        /// </summary>
        private void _connectionService_Resolved(object sender, KnownMeterEntry e)
        {
            try
            {
                // The existing entry under this Id is removed before the resolved one is added, so
                // the store holds one entry per Id.
                KnownMeterEntry source = DeviceSource.GetEntry(e.Id);
                if (null != source)
                    DeviceSource.Remove(source);
                DeviceSource.Add(e);
                if (ViewModelDictionary.TryRemove(e.Id, out IMeterViewModel oldVm))
                {
                    _oldVms.TryAdd(e.Id, oldVm);
                    // The tab list change is queued through the dispatcher helper rather than made
                    // inline in this handler.
                    _dispatcherHelper.CheckBeginInvokeOnUi(() => RemoveFromTabHeaderList(oldVm));
                }

                // Check if an old unresolved site needs to be purged from the list.
                KnownMeterEntry staleVersionOfMeter = e.FixedSite
                    ? DeviceSource.GetUnresolvedFixedSite(e.ActiveHost, e.ActivePort)
                    : DeviceSource.GetUnresolvedNonFixedSite(e.ActiveHost, e.ActivePort);
                // A fixed site is matched with GetUnresolvedFixedSite and any other site with
                // GetUnresolvedNonFixedSite, both by the resolved entry's active host and port.
                if (staleVersionOfMeter != null)
                {
                    // Remove from UI
                    DeviceSource.Remove(staleVersionOfMeter);
                    // The stale entry leaves the store even when it has no view model. When it has
                    // one, that view model is dropped from the dictionary and from the tab list.
                    if (ViewModelDictionary.TryGetValue(staleVersionOfMeter.Id, out IMeterViewModel removeMe))
                    {
                        _ = ViewModelDictionary.TryRemove(removeMe.Id, out IMeterViewModel vm);
                        _dispatcherHelper.CheckBeginInvokeOnUi(() =>
                        {
                            RemoveFromTabHeaderList(removeMe);
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                ex.ToFullExceptionString();
            }
        }
        private void _downloadManager_DownloadProgress(object sender, JObject json)
        {
        }

        /// <summary>
        /// Exceptions from RestoreTabHeaderList are caught here, so InitializeAsync still goes on
        /// to subscribe events and start listening when the restore fails.
        /// </summary>
        private async Task InitTabLists()
        {
            try
            {
                await RestoreTabHeaderList();
            }
            catch (Exception ex)
            {
                ex.ToFullExceptionString();
            }
        }
        #endregion Public Methods and Constructors
    }
}
