/*
 * Abstract base view model for one tab or tree node in a device panel. The constructor builds
 * ReactiveUI pipelines that derive read-only properties from other properties: tooltips, menu
 * visibility, depth, parent id and folder path. Every pipeline is added to one
 * CompositeDisposable, which Dispose releases. InitializeAsync sets the default state and hooks
 * activation so that InfoIconVisible follows the icon and the selection. Rename uses the derived
 * FolderPath to move the project directory through FileMgr. Message boxes go through the Container
 * when it implements IShowMessage and through DialogService otherwise, and the file and graph
 * methods are empty defaults for subclasses to override.
 */
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MVVM;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.LDDialogServiceStd.ViewModels;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.ViewModels;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Input;
using static BrireTo.SDK.LDDialogServiceStd.DialogService;
using static BrireTo.SDK.MimeMex.Properties.Resources;
using ObservableExt = System.ObservableExtensions;

namespace BrireTo.SDK.LDViewModelsStd.Base
{
    /// <summary>
    /// Subclasses must supply the four info-block strings and the multi-select check logic; every
    /// other member has a working default here.
    /// </summary>
    public abstract class TabViewModelBase : ReactiveObservableBase, ITabViewModel, IAsyncInitialization, ITabInfoPanel, IHasFiles, ILegacyCompliant, IDisposable, ISupportMultiSelect, ISupportBrowser, IShowMessage
    {
        public abstract string InfoBlock1 { get; }
        public abstract string InfoBlock2 { get; }
        public abstract string InfoBlock3 { get; }
        public abstract string InfoBlock4 { get; }

        public abstract Task SetMultiSelectCheckVisibilityAsync();
        public abstract Task<bool> ShowMultiSelectCheckForEventAsync(MultiSelectEvent eventType);

        /// <summary>
        /// Only this class can set it, and nothing shown here changes it, so it stays 50.
        /// </summary>
        public int MeterEntryHeight { get; private set; } = 50;

        /// <summary>
        /// Assigned at the end of the constructor from InitializeAsync, which finishes
        /// synchronously, so the task is already complete when construction returns.
        /// </summary>
        private readonly Task _initialization;
        public virtual Task Initialization => _initialization;

        /// <summary>
        /// Order matters: _disposables must exist before any DisposeWith call, and Container must
        /// be set before the auto-download pipeline reads it. logProvider may be null; _log is then
        /// null, and every log call below uses ?. for that reason.
        /// </summary>
        protected TabViewModelBase(IDevicePanelViewModel container, ILogProvider logProvider)
        {
            _disposables = new CompositeDisposable();

            Container = container;
            _logProvider = logProvider;
            _log = _logProvider?.GetLog(LogType.ConnServerComm);

            // WhenAnyValue emits the current value at once, so the tooltip has one of the two
            // resource strings from the start and switches whenever IsHeaderTextEditable changes.
            _headerTextTooltip = this.WhenAnyValue(
                    x => x.IsHeaderTextEditable,
                    y => y
                    ? BrireTo.SDK
                    .MimeMex
                    .Properties
                    .Resources.GIDS_editableHeaderTextTooltip
                    : BrireTo.SDK
                    .MimeMex
                    .Properties
                    .Resources.GIDS_headerTextTooltip)
                    .ToProperty(this, x => x.HeaderTextTooltip)
                    .DisposeWith(_disposables);

            // True only for VisibleState.ShowChecked; Collapsed and every other state give false.
            _isMultiSelectCheckVisible = this.WhenAnyValue(
                x => x.MultiSelectCheckVisibility,
                y => y == VisibleState.ShowChecked)
                .ToProperty(this, x => x.IsMultiSelectCheckVisible)
                .DisposeWith(_disposables);

            // Follows the property chain Parent.Depth, so a tab whose parent has depth 2 reports
            // 3, and it updates when the parent's depth or the parent itself changes.
            _depth = this.WhenAnyValue(x => x.Parent.Depth)
                .Select(parentDepth => parentDepth + 1)
                .ToProperty(this, nameof(Depth))
                .DisposeWith(_disposables);

            // Gives 0 when there is no Parent, so a 0 here means either a root tab or a parent
            // whose Id is 0.
            _parentId = this.WhenAnyValue(x => x.Parent)
                .Select(parent => parent?.Id ?? 0)
                .ToProperty(this, nameof(ParentId))
                .DisposeWith(_disposables);

            // With a parent folder the node's name is appended to it, for example folder "Root"
            // and nickname "Pump" give Path.Combine("Root", "Pump"). With no parent folder the
            // nickname alone is used, and with neither the result is "". The header fallback
            // matters only when Nickname is null, because the Nickname getter already falls back
            // to the header in most cases.
            _folderPath = this.WhenAnyValue(x => x.Parent.FolderPath, x => x.Nickname, x => x.HeaderText,
                (folder, nickname, header) => (folder, nickname, header))
                .Select(input => !string.IsNullOrEmpty(input.folder)
                    ? Path.Combine(input.folder, input.nickname ?? input.header ?? "")
                    : !string.IsNullOrEmpty(input.nickname)
                        ? input.nickname
                        : "")
                .ToProperty(this, nameof(FolderPath))
                .DisposeWith(_disposables);

            // The menu text offers the opposite of the current state: when auto-download is on,
            // the text is the disable string. The Container default is read on each change, and
            // ManualOnly is used when there is no Container.
            _autoDownloadHeader = this.WhenAnyValue(x => x.AutoDownload)
                .Select(val =>
                val.IsAutoDownloadOn(Container?.AutoDownloadDefault ?? DownloadEvent.ManualOnly) ?
                BrireTo.SDK.MimeMex.Properties.Resources.GIDS_DisableAutoDownload :
                BrireTo.SDK.MimeMex.Properties.Resources.GIDS_EnableAutoDownload
                )
                .ToProperty(this, x => x.AutoDownloadHeader)
                .DisposeWith(_disposables);
            // True only when the header equals the meters resource string. The check runs only
            // after the header has stayed unchanged for 800 ms, and repeated results are dropped.
            // Because Throttle emits on a timer scheduler, ObserveOn returns the value to the UI
            // thread. The value reads true until the first throttled result arrives.
            _metersMenuItemVisibility = this.WhenAnyValue(
                x => x.HeaderText)
                .Throttle(TimeSpan.FromMilliseconds(800))
                .Select(y => BrireTo.SDK.MimeMex.Properties.Resources.GIDS_meters == y)
                .DistinctUntilChanged()
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, x => x.MetersMenuItemVisibility, initialValue: true)
                .DisposeWith(_disposables);
            // Same pattern as the meters item, for the projects string, but the value reads false
            // until the first throttled result arrives.
            _projectsMenuItemVisibility = this.WhenAnyValue(
                x => x.HeaderText)
                .Throttle(TimeSpan.FromMilliseconds(800))
                .Select(y => BrireTo.SDK.MimeMex.Properties.Resources.GIDS_projects == y)
                .DistinctUntilChanged()
                .ObserveOn(RxApp.MainThreadScheduler)
                .ToProperty(this, x => x.ProjectsMenuItemVisibility, initialValue: false)
                .DisposeWith(_disposables);

            // Runs inside the base constructor, so these defaults are already set before a derived
            // constructor body runs, and a derived constructor can override them.
            this._initialization = this.InitializeAsync();
        }

        /// <summary>
        /// Sets the default UI state; the multi-select box starts checked while its check stays
        /// collapsed. It then registers OnActivated, which runs on every activation with a
        /// disposable that is released on deactivation.
        /// </summary>
        private Task InitializeAsync()
        {
            IsActive = false;
            IsSelected = false;
            IsHeaderTextEditable = false;
            IsInfoPanelVisible = false;
            IsUpdatePanelVisible = false;
            ContextPanelVisible = false;
            MultiSelectWarningIcon = ImageId.InfoRound;
            MultiSelectCheckVisibility = VisibleState.Collapsed;
            MultiSelectWarningVisibility = VisibleState.Collapsed;
            MultiSelectWarningTooltip = BrireTo.SDK.MimeMex.Properties.Resources.GIDS_suppliedCredNotOnMeter;
            IsMultiSelectChecked = true;

            this.WhenActivated(d =>
            {
                OnActivated(d);
            });

            return Task.CompletedTask;
        }

        /// <summary>
        /// Everything subscribed here is added to d, so it lives only while the view is activated
        /// and is rebuilt on the next activation.
        /// </summary>
        private Task OnActivated(CompositeDisposable d)
        {
            try
            {
                // close info panel if this tab isn't selected/active
                this.WhenAnyValue(x => x.InfoIcon, x => x.IsActive, x => x.IsSelected,
                    (x,y,z) =>{ var retVal = false;
                    // The icon shows only when InfoIcon is InfoInfo and the tab implements
                    // ISupportInfoPanel. For an ISpartanMeterViewModel<ISpartanMeterModel>, being
                    // selected or active hides it again: InfoInfo plus selected gives false, and
                    // InfoInfo with neither flag gives true. Any other icon always gives false.
                    if(InfoIcon == ImageId.InfoInfo && this is ISupportInfoPanel)
                    {
                        retVal = true;

                        if((this is ISpartanMeterViewModel<ISpartanMeterModel>))
                        {
                            if(IsSelected || IsActive)
                            {
                                retVal = false;
                            }
                        }
                    }
                    return retVal;})
                    .Subscribe(y => { InfoIconVisible = y; })
                    .DisposeWith(d);

                Disposable.Create(() => { })
                    .DisposeWith(d);
            }
            catch (Exception ex)
            {
                _ = ex.Message;
            }

            return Task.CompletedTask;
        }

        #region Properities
        /// <summary>
        /// Holds -1 until something assigns a value; the property names and the field name differ,
        /// but both read and write this one field.
        /// </summary>
        private int _hasAdminAccounts = -1;
        public int HasNoAdminAccounts
        {
            get => _hasAdminAccounts;
            set => this.RaiseAndSetIfChanged(ref _hasAdminAccounts, value);
        }

        protected bool _isOnline;
        /// <summary>
        /// Subclasses can write _isOnline directly, but that skips the change notification.
        /// </summary>
        public virtual bool IsOnline
        {
            get => _isOnline;
            set => this.RaiseAndSetIfChanged(ref _isOnline, value);
        }

        #region --- Boolean Properties ---

        protected bool _isActive;
        public bool IsActive
        {
            get => _isActive;
            set => this.RaiseAndSetIfChanged(ref _isActive, value);
        }

        protected bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set => this.RaiseAndSetIfChanged(ref _isSelected, value);
        }
        #endregion --- Boolean Properties ---

        #region --- Generic String Properties ---
        private TabType _tabType;
        public TabType TabType
        {
            get => _tabType;
            set => this.RaiseAndSetIfChanged(ref _tabType, value);
        }
        private string _headerText;
        public string HeaderText
        {
            get => _headerText;
            set => this.RaiseAndSetIfChanged(ref _headerText, value);
        }

        /// <summary>
        /// This is the same property as is in this class (_nickname) but it's got funkiness from this VM.
        /// Need to set it for use as part of device Project JSON file save to persist name from plugin.
        /// </summary>
        protected string _nickname = string.Empty;
        /// <summary>
        /// When the header is not editable, an empty nickname falls back to the header. When it is
        /// editable, only null falls back. For example, _nickname "" with header "Tank" gives
        /// "Tank" in the first case and "" in the second, so a user can clear the name while
        /// editing.
        /// </summary>
        public string Nickname
        {
            get
            {
                if (!_isHeaderTextEditable)
                {
                    return !string.IsNullOrEmpty(_nickname) ? _nickname : _headerText;
                }
                return _nickname ?? _headerText;
            }
            // The setter raises a change only when _nickname changes; a header change alone does
            // not raise Nickname, even though the getter may return the header.
            set { this.RaiseAndSetIfChanged(ref _nickname, value); }
        }

        private int _id;
        public int Id
        {
            get => _id;
            set => this.RaiseAndSetIfChanged(ref _id, value);
        }

        private string _meterCellBackground = "#FF444444";
        public string MeterCellBackground
        {
            get => _meterCellBackground;
            set => this.RaiseAndSetIfChanged(ref _meterCellBackground, value);
        }

        #endregion --- Generic String Properties ---

        #region --- Generic Downlaod Properties ---
        private DownloadEvent _autoDownload;
        public DownloadEvent AutoDownload
        {
            get => _autoDownload;
            set => this.RaiseAndSetIfChanged(ref _autoDownload, value);
        }

        private ObservableAsPropertyHelper<bool> _metersMenuItemVisibility;
        public bool MetersMenuItemVisibility => _metersMenuItemVisibility.Value;

        private ObservableAsPropertyHelper<bool> _projectsMenuItemVisibility;
        public bool ProjectsMenuItemVisibility => _projectsMenuItemVisibility.Value;

        private ObservableAsPropertyHelper<string> _autoDownloadHeader;
        public string AutoDownloadHeader => _autoDownloadHeader.Value;

        /// <summary>
        /// The full path to a Project devices root folder
        /// </summary>
        private ObservableAsPropertyHelper<string> _folderPath;
        public virtual string FolderPath => _folderPath.Value;

        private ObservableAsPropertyHelper<int> _parentId;
        /// <summary>
        /// The Id of the parent object to this tab.
        /// </summary>
        public int ParentId => _parentId.Value;

        private ObservableAsPropertyHelper<int> _depth;
        /// <summary>
        /// The depth of a tab/node in a 'tree'.
        /// </summary>
        public virtual int Depth => _depth.Value;

        private bool _isParentExpanded;
        /// <summary>
        /// Used when binding the tree node to a filter for display/hide status of tree items.
        /// Status is passed from the parent to its child notes.
        /// </summary>
        public bool IsParentExpanded
        {
            get => _isParentExpanded;
            set => this.RaiseAndSetIfChanged(ref _isParentExpanded, value);
        }

        #endregion --- Generic Downlaod Properties ---

        #region --- ImageId Properties ---
        private ImageId _meterIcon;
        public ImageId MeterIcon
        {
            get => _meterIcon;
            set => this.RaiseAndSetIfChanged(ref _meterIcon, value);
        }
        private ImageId _connectionIcon;
        public ImageId ConnectionIcon
        {
            get => _connectionIcon;
            set => this.RaiseAndSetIfChanged(ref _connectionIcon, value);
        }
        private ImageId _securityIcon;
        public ImageId SecurityIcon
        {
            get => _securityIcon;
            set => this.RaiseAndSetIfChanged(ref _securityIcon, value);
        }
        private ImageId _modeIcon;
        public ImageId ModeIcon
        {
            get => _modeIcon;
            set => this.RaiseAndSetIfChanged(ref _modeIcon, value);
        }

        private ImageId _infoIcon;
        public ImageId InfoIcon
        {
            get => _infoIcon;
            set => this.RaiseAndSetIfChanged(ref _infoIcon, value);
        }
        /// <summary>
        /// Written by the activation subscription in OnActivated; any other assignment is
        /// overwritten on the next change of InfoIcon, IsActive or IsSelected.
        /// </summary>
        private bool _infoIconVisible = false;
        public bool InfoIconVisible
        {
            get => _infoIconVisible;
            set => this.RaiseAndSetIfChanged(ref _infoIconVisible, value);
        }

        private ImageId _contextMenuIcon;
        public ImageId ContextMenuIcon
        {
            get => _contextMenuIcon;
            set => this.RaiseAndSetIfChanged(ref _contextMenuIcon, value);
        }
        private ImageId _contextMenuIconTall;
        public ImageId ContextMenuIconTall
        {
            get => _contextMenuIconTall;
            set => this.RaiseAndSetIfChanged(ref _contextMenuIconTall, value);
        }
        #endregion --- ImageId Properties ---

        #region --- Visibility Properties ---
        private bool _isInfoPanelVisible;
        public bool IsInfoPanelVisible
        {
            get => _isInfoPanelVisible;
            set => this.RaiseAndSetIfChanged(ref _isInfoPanelVisible, value);
        }

        private bool _isUpdatePanelVisible;
        public bool IsUpdatePanelVisible
        {
            get => _isUpdatePanelVisible;
            set => this.RaiseAndSetIfChanged(ref _isUpdatePanelVisible, value);
        }

        private bool _contextPanelVisible;
        public bool ContextPanelVisible
        {
            get => _contextPanelVisible;
            set => this.RaiseAndSetIfChanged(ref _contextPanelVisible, value);
        }
        #endregion --- Visibility Properties ---

        #region --- Generic Int Properties ---
        private int _tabId = 0;
        public int TabId
        {
            get => _tabId;
            set => this.RaiseAndSetIfChanged(ref _tabId, value);
        }
        #endregion --- Generic Int Properties ---

        #region --- Other Properties ---

        private bool _continuousStatus;
        public bool ContinuousStatus
        {
            get => _continuousStatus;
            set => this.RaiseAndSetIfChanged(ref _continuousStatus, value);
        }

        private bool _inhibitOpeningMeter = false;
        public bool InhibitOpeningMeter
        {
            get => _inhibitOpeningMeter;
            set => this.RaiseAndSetIfChanged(ref _inhibitOpeningMeter, value);
        }

        private bool _fileOpInProgress;
        public bool FileOpInProgress
        {
            get => _fileOpInProgress;
            set => this.RaiseAndSetIfChanged(ref _fileOpInProgress, value);
        }

        /// <summary>
        /// Nickname's getter depends on this flag, so the setter also raises Nickname. Without
        /// that, bindings and the FolderPath pipeline would keep the old nickname result.
        /// </summary>
        private bool _isHeaderTextEditable;
        public bool IsHeaderTextEditable
        {
            get => _isHeaderTextEditable;
            set
            {
                this.RaiseAndSetIfChanged(ref _isHeaderTextEditable, value);
                this.RaisePropertyChanged(nameof(Nickname));
            }
        }

        private bool _isDownloading;
        public bool IsDownloading
        {
            get => _isDownloading;
            set => this.RaiseAndSetIfChanged(ref _isDownloading, value);
        }

        /// <summary>
        /// Reads DateTime.MinValue until a download time is assigned.
        /// </summary>
        private DateTime _lastDownloadedTimeStamp;
        public DateTime LastDownloadTimeStamp
        {
            get => _lastDownloadedTimeStamp;
            set => this.RaiseAndSetIfChanged(ref _lastDownloadedTimeStamp, value);
        }

        private readonly ObservableAsPropertyHelper<string> _headerTextTooltip;
        public string HeaderTextTooltip => _headerTextTooltip.Value;

        private string _toolTipText;
        public string ToolTipText
        {
            get => _toolTipText;
            set => this.RaiseAndSetIfChanged(ref _toolTipText, value);
        }

        private bool _cSharpVisible;
        public bool CSharpVisible
        {
            get => _cSharpVisible;
            set => this.RaiseAndSetIfChanged(ref _cSharpVisible, value);
        }

        private string _infoPanelColor = "#75E591";
        /// <summary>
        /// currently only used by SpartanIM2 and SpartanMeter
        /// </summary>
        public virtual string InfoPanelColor
        {
            get => _infoPanelColor;
            set => this.RaiseAndSetIfChanged(ref _infoPanelColor, value);
        }

        private string _infoTag1;
        public virtual string InfoTag1
        {
            get => _infoTag1;
            set => this.RaiseAndSetIfChanged(ref _infoTag1, value);
        }

        private string _infoTag2;
        public virtual string InfoTag2
        {
            get => _infoTag2;
            set => this.RaiseAndSetIfChanged(ref _infoTag2, value);
        }
        private string _infoTag3;
        public virtual string InfoTag3
        {
            get => _infoTag3;
            set => this.RaiseAndSetIfChanged(ref _infoTag3, value);
        }
        private string _infoTag4;
        public virtual string InfoTag4
        {
            get => _infoTag4;
            set => this.RaiseAndSetIfChanged(ref _infoTag4, value);
        }

        private int _infoPanelInterval = 1000;
        /// <summary>
        /// currently only used by SpartanIM2 and SpartanMeter
        /// </summary>
        public virtual int InfoPanelInterval
        {
            get => _infoPanelInterval;
            set => this.RaiseAndSetIfChanged(ref _infoPanelInterval, value);
        }

        private bool _isMultiSelectChecked;
        public virtual bool IsMultiSelectChecked
        {
            get => _isMultiSelectChecked;
            set => this.RaiseAndSetIfChanged(ref _isMultiSelectChecked, value);
        }

        private readonly ObservableAsPropertyHelper<bool> _isMultiSelectCheckVisible;
        public virtual bool IsMultiSelectCheckVisible => _isMultiSelectCheckVisible.Value;

        private VisibleState _isMultiSelectCheckVisibility = VisibleState.Collapsed;
        public virtual VisibleState MultiSelectCheckVisibility
        {
            get => _isMultiSelectCheckVisibility;
            set => this.RaiseAndSetIfChanged(ref _isMultiSelectCheckVisibility, value);
        }

        private ImageId _multiSelectWarningIcon;
        public virtual ImageId MultiSelectWarningIcon
        {
            get => _multiSelectWarningIcon;
            set => this.RaiseAndSetIfChanged(ref _multiSelectWarningIcon, value);
        }

        private VisibleState _isMultiSelectWarningVisibility = VisibleState.Collapsed;
        public virtual VisibleState MultiSelectWarningVisibility
        {
            get => _isMultiSelectWarningVisibility;
            set => this.RaiseAndSetIfChanged(ref _isMultiSelectWarningVisibility, value);
        }

        private string _multiSelectWarningTooltip;
        public virtual string MultiSelectWarningTooltip
        {
            get => _multiSelectWarningTooltip;
            set => this.RaiseAndSetIfChanged(ref _multiSelectWarningTooltip, value);
        }
        #endregion Other Properties ---

        /// <summary>
        /// Created on first access of FileMgr and reused after that.
        /// </summary>
        private IFileManagerViewModel _fileMgr;

        /// <summary>
        /// Dispose sets this to null. FileMgr and ToggleAutoDownload read it without a null check,
        /// so they need it set; ShowMessageAsync and the auto-download header handle null.
        /// </summary>
        public IDevicePanelViewModel Container { get; set; }
        public IDevicePanelViewModel DevPanelVM { get => Container; }

        /// <summary>
        /// Owns every pipeline built in the constructor; Dispose releases it and sets it to null.
        /// </summary>
        private CompositeDisposable _disposables;
        #endregion Properities


        #region --- Other Properities ---
        #region ... Impl. ISupportActivation/IActivatable ...
        private int _activatedCount = 0;
        #endregion ... Impl. ISupportActivation/IActivatable ...

        protected readonly ILogProvider _logProvider;
        private readonly ILogFile _log;

        /// <summary>
        /// Created by SetupViewCommunicationTask; its 100 ms timeout cancels _viewCommunicatingTcs.
        /// </summary>
        protected CancellationTokenSource _cancelViewCommunicatingToken;
        protected TaskCompletionSource<bool> _viewCommunicatingTcs;

        /// <summary>
        /// Alias for HeaderText, so setting Header raises HeaderText change notifications and feeds
        /// the header-based pipelines.
        /// </summary>
        public string Header
        {
            get => HeaderText;
            set => HeaderText = value;
        }
        /// <summary>
        /// Lazily built from Container.DataStoreProvider with this tab as owner; Container must be
        /// non-null on first access, and later calls return the same instance.
        /// </summary>
        public IFileManagerViewModel FileMgr
        {
            get
            {
                if (_fileMgr == null)
                {
                    _fileMgr = new FileManagerViewModel(Container.DataStoreProvider, _logProvider, this);
                }
                return _fileMgr;
            }
        }
        public bool IsNewMeter { get; set; }

        public ILDWebBrowser Browser { get; set; }

        public object PopupBrowser { get; set; }

        #region --- ICollectionViewModel stuff ---
        public event EventHandler CloseRequested;
        /// <summary>
        /// Raised with this tab as sender; nothing happens if there are no subscribers.
        /// </summary>
        public void OnCloseRequested()
        {
            this.CloseRequested?.Invoke(this, EventArgs.Empty);
        }
        private ICommand _closeCommand;
        /// <summary>
        /// Created on first use and always executable; executing it raises CloseRequested.
        /// </summary>
        public ICommand CloseCommand =>
            _closeCommand ?? (_closeCommand = new RelayCommand(
               () => OnCloseRequested(),
               () => true));

        private ICollectionViewModel _parent;
        /// <summary>
        /// Changing the parent re-evaluates Depth, ParentId and FolderPath.
        /// </summary>
        public ICollectionViewModel Parent
        {
            get => _parent;
            set => this.RaiseAndSetIfChanged(ref _parent, value);
        }
        #endregion --- ICollectionViewModel stuff ---

        public string LocalizedURL { get; set; }

        /// <summary>
        /// SetupViewCommunicationTask replaces it with a new task on each call.
        /// </summary>
        public Task ViewCommunicating { get; set; }

        public bool ShowDebug { get; set; }

        private bool _isDisposed;
        /// <summary>
        /// Dispose tests the backing field, not this virtual property, so an override does not
        /// change whether Dispose runs.
        /// </summary>
        public virtual bool IsDisposed
        {
            get => _isDisposed;
            set => this.RaiseAndSetIfChanged(ref _isDisposed, value);
        }
        #endregion Other Properities

        #region Methods
        #region --- Generic Methods ---
        public void SetCSharpVisible(bool state)
        {
            CSharpVisible = state;
        }

        #region --- File Transfer Methods --- //
        /// <summary>
        /// The default implementations return empty JSON at once, so a tab without file support
        /// gives an empty result instead of failing.
        /// </summary>
        public virtual Task<JObject> StartFileDownload(string name, string type, int storage, Stream stream, DownloadCause cause) { return Task.FromResult(new JObject()); }
        public virtual Task<JArray> GetDataFileList() { return Task.FromResult(new JArray()); }
        public virtual Task<JObject> DeleteFile(string name, string type, int storage) { return Task.FromResult(new JObject()); }
        public virtual Task<JObject> DeleteFiles(List<FileNode> toDelete) { return Task.FromResult(new JObject()); }
        public virtual Task<JObject> DeleteAllFiles() { return Task.FromResult(new JObject()); }
        #endregion --- File Transfer Methods --- //

        #region --- Graph Methods --- //
        public virtual Task<JObject> GetTHGraphData(string filename, int offset, int metric) { return Task.FromResult(new JObject()); }
        #endregion --- Graph Methods --- //
        /// <summary>
        /// Broadcasts through the default WeakReferenceMessenger, whose Send runs registered
        /// handlers before it returns. The method itself returns an empty JObject.
        /// </summary>
        public Task<JObject> HideMulti()
        {
            JObject jo = new JObject
            {
                // the number here has to match the value in ledger.ts
                { "EventType", 2 } // HIDE
            };
            WeakReferenceMessenger.Default.Send(new MessagePayload("ResetMultiSelectColumn", jo));
            return Task.FromResult(new JObject());
        }

        /// <summary>
        /// The old FolderPath and nickname are captured before Nickname changes. FolderPath is then
        /// read again to get the path derived from the new name. RenameProjectFolder returns a
        /// tuple: Item1 is success, and Item2 and Item3 are a title and a message, shown only when
        /// the message is non-empty.
        /// </summary>
        public virtual async Task<bool> Rename(string newName)
        {
            _ = Environment.NewLine;
            var retResult = false;
            var originalPathName = FolderPath;
            var original = Nickname;

            try
            {
                Nickname = newName;
                var n = await CreateDownloadPath.RenameProjectFolder(originalPathName, FolderPath).ConfigureAwait(false);
                var result = n.Item1;
                if (!string.IsNullOrEmpty(n.Item3))
                {
                    await this.ShowInfoMessageAsync(n.Item2, n.Item3);
                }

                // On success the directory is moved and the file list refreshed; an error there is
                // only logged, and the method still returns true.
                if (result)
                {
                    try
                    {
                        await FileMgr.MoveDirectory(originalPathName, FolderPath);
                        await FileMgr.Refresh(false);
                    }
                    catch (Exception ex)
                    {
                        _log?.Error(ex, LogLevel.Info);
                    }
                }
                else
                {
                    // Restores the previous name so that FolderPath goes back to the old
                    // directory.
                    Nickname = original;
                }
                retResult = result;
            }
            catch (Exception ex)
            {
                _log?.Error(ex, LogLevel.Info);
            }
            return retResult;
        }

        /// <summary>
        /// Shows a Yes/No dialog and waits for it on the calling thread through .Result; only Yes
        /// returns true, and any other answer returns false.
        /// </summary>
        public bool AreAllDataFilesClosed() // (with graphs open
        {
            var result = false;

            var eol = Environment.NewLine;
            var opts = LDMessageBoxButton.YesNo;
            var img = LDMessageBoxImage.Information;
            var ttl = BrireTo.SDK.MimeMex.Properties.Resources.GIDS_renameProject;
            var txt = BrireTo.SDK.MimeMex.Properties.Resources.GIDS_closeFilesBeforeRename +
                eol + eol + BrireTo.SDK.MimeMex.Properties.Resources.GIDS_areAllFilesClosed;

            var dr = InvokeDialog(new MessageDialogViewModel()
            {
                Title = ttl,
                Message = txt,
                Button = opts,
                Image = img

            }, null).Result;

            if (dr == LDMessageBoxResult.Yes)
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// If stripping changed the name, an OK dialog shows the cleaned name; the dialog is not
        /// awaited. Trim always runs, so leading or trailing spaces alone never trigger the dialog.
        /// </summary>
        public string RemoveInvalidCharactersAndNotifyUser(string newName)
        {
            var s = newName.StripInvalidCharsFromName();
            if (s != newName)
            {
                InvokeDialog(new MessageDialogViewModel()
                {
                    Title = BrireTo.SDK.MimeMex.Properties.Resources.GIDS_invalidCharactersHdr,
                    Message = BrireTo.SDK.MimeMex.Properties.Resources.GIDS_charactersWereRemoved + " '" + s + "'",
                    Button = LDMessageBoxButton.OK,
                    Image = LDMessageBoxImage.Information
                }, null);

                newName = s;
            }

            return newName.Trim();
        }
        #endregion --- Generic Methods ---

        /// <summary>
        /// Completes ViewCommunicating with true; it does nothing if the task was never set up, and
        /// TrySetResult does nothing if the task already finished or was canceled.
        /// </summary>
        public void SetViewCommunicating()
        {
            if (_viewCommunicatingTcs != null)
            {
                _viewCommunicatingTcs.TrySetResult(true);
            }
        }

        /// <summary>
        /// Each call creates a fresh task that is canceled after 100 ms unless SetViewCommunicating
        /// completes it first. Awaiting ViewCommunicating therefore returns true or throws a
        /// cancellation exception within about 100 ms.
        /// </summary>
        public virtual void SetupViewCommunicationTask()
        {
            _viewCommunicatingTcs = new TaskCompletionSource<bool>();
            _cancelViewCommunicatingToken = new CancellationTokenSource(TimeSpan.FromMilliseconds(100));
            _cancelViewCommunicatingToken.Token.Register(() => _viewCommunicatingTcs.TrySetCanceled());
            this.ViewCommunicating = _viewCommunicatingTcs.Task;
        }

        /// <summary>
        /// For example, a subclass named TankTab with header "North" gives "TankTab North".
        /// </summary>
        public override string ToString() { return GetType().Name + " " + HeaderText; }

        /// <summary>
        /// The base treats no two meter types as the same group; subclasses override this to allow
        /// grouping.
        /// </summary>
        public virtual bool IsSameMultiGroupType(MeterType left, MeterType right)
        {
            return false;
        }

        /// <summary>
        /// These three wrappers differ only in the image they pass to ShowMessageAsync.
        /// </summary>
        public virtual Task<LDMessageBoxResult> ShowInfoMessageAsync(string title, string message, LDMessageBoxButton button = LDMessageBoxButton.OK)
        {
            return this.ShowMessageAsync(title, message, button, LDMessageBoxImage.Information);
        }
        public virtual Task<LDMessageBoxResult> ShowWarningMessageAsync(string title, string message, LDMessageBoxButton button = LDMessageBoxButton.OK)
        {
            return this.ShowMessageAsync(title, message, button, LDMessageBoxImage.Warning);
        }
        public virtual Task<LDMessageBoxResult> ShowErrorMessageAsync(string title, string message, LDMessageBoxButton button = LDMessageBoxButton.OK)
        {
            return this.ShowMessageAsync(title, message, button, LDMessageBoxImage.Error);
        }
        public virtual async Task<LDMessageBoxResult> ShowMessageAsync(string title, string message,
            LDMessageBoxButton button = LDMessageBoxButton.OK,
            LDMessageBoxImage image = LDMessageBoxImage.Information)
        {
            // A missing title is filled in from the image: Error, Question, Warning and
            // Information get fixed English titles, and any other image gets an empty title.
            if (string.IsNullOrEmpty(title))
            {
                switch (image)
                {
                    case LDMessageBoxImage.Error:
                        title = "Error";
                        break;
                    case LDMessageBoxImage.Question:
                        title = "Question";
                        break;
                    case LDMessageBoxImage.Warning:
                        title = "Warning";
                        break;
                    case LDMessageBoxImage.Information:
                        title = "Info";
                        break;
                    default:
                        title = string.Empty;
                        break;
                }
            }
            var mdvm = new MessageDialogViewModel
            {
                Title = title,
                Message = message,
                Button = button,
                Image = image
            };
            LDMessageBoxResult r = LDMessageBoxResult.None;

            // A null Container fails the is test, so it falls through to DialogService.
            if (this.Container is IShowMessage)
            {
                 r = await Container.ShowMessageDialog(mdvm);
            }
            else
            {
                // Observable.StartAsync starts the dialog call at once, and FirstAsync yields its
                // single result for the await.
                var task = System.Reactive.Linq.Observable
                    .StartAsync(async () =>
                    {
                        return await DialogService.InvokeDialog(mdvm, null);
                    })
                    .FirstAsync();

                r = await task;
            }

            return r;
        }

        /// <summary>
        /// When auto-download is on it is set to ManualOnly, and when it is off it is set to
        /// MeterDetailsPageVisit. The AutoDownloadHeader pipeline then switches the menu text.
        /// </summary>
        public void ToggleAutoDownload()
        {
            if (AutoDownload.IsAutoDownloadOn(Container.AutoDownloadDefault))
            {
                // turn off
                this.AutoDownload = DownloadEvent.ManualOnly;
            }
            else
            {
                // turn on
                this.AutoDownload = DownloadEvent.MeterDetailsPageVisit;
            }
        }

        /// <summary>
        /// Repeat calls do nothing because of _isDisposed. Pipelines and Container are released
        /// only when disposing is true, but IsDisposed is set in both cases. The finally block
        /// makes sure the base Dispose runs even if cleanup throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!_isDisposed)
                {
                    if (disposing)
                    {
                        _disposables?.Dispose();
                        _disposables = null;

                        Container = null;
                    }
                    IsDisposed = true;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
        #endregion Methods
    }
}
