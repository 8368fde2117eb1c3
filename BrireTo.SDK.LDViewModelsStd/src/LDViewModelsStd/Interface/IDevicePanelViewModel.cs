/*
 * Contract for the panel that lists known meters and projects as tabs and drives meter management,
 * firmware updates, file downloads and user prompts. Meter view models are looked up by integer id
 * in ViewModelDictionary, while TabHeaderList holds the collection tabs. Update state is spread
 * over several exposed members, including UpdatingMeters, ExcludeOnUpdateComplete, the MultiSelect
 * properties and the DFU flags, and callers can both read and set them. Confirmations go through
 * ReactiveUI Interactions and through dialog methods that return a message box result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;

using BrireTo.SDK.LDConnectionStd.Utilities;

using BrireTo.SDK.ObviRa.Models;
using BrireTo.SDK.ObviRa.Interface;

using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.ViewModels;

using Newtonsoft.Json.Linq;

using ReactiveUI;

using CommunityToolkit.Mvvm.Input;
using BrireTo.SDK.LorvaDex.Interface;
using CommunityToolkit.Mvvm.ComponentModel;
using BrireTo.SDK.LDViewModelsStd.Utilities;
using System.Collections.Concurrent;

using BrireTo.SDK.LDViewModelsStd.Base;
using BrireTo.SDK.LDDialogServiceStd.ViewModels;

namespace BrireTo.SDK.LDViewModelsStd.Interface
{
    public interface IDevicePanelViewModel : IDisposable
    {
        /// <summary>
        /// CommunityToolkit's RelayCommand&lt;T&gt; passes its argument to the handler typed as T;
        /// here that argument is a collection tab.
        /// </summary>
        RelayCommand<CollectionTabViewModel> AddNewMeterDlgCommand { get; }

        RelayCommand<CollectionTabViewModel> AddNewProjectDlgCommand { get; }

        DownloadEvent AutoDownloadDefault { get; set; }

        /// <summary>
        /// This property is settable, so replacing it leaves existing subscribers on the old
        /// stream. Subscribe again after any reassignment.
        /// </summary>
        IObservable<bool> CanTriggerDfuScan { get; set; }

        List<IMeterViewModel> ChangeList { get; set; }

        /// <summary>
        /// A ReactiveUI Interaction takes a string as input and returns a bool as the answer.
        /// Handle throws UnhandledInteractionException when no handler is registered, so a view
        /// must register one before the interaction is raised.
        /// </summary>
        Interaction<string, bool> ConfirmAgencyUpdate { get; }

        Interaction<string, bool> ConfirmUpdateDfuMeter { get; }

        Interaction<string, bool> ConfirmUpdateDirection { get; }

        Interaction<string, bool> ConfirmUpdateStopsMeter { get; }

        ObservableCollection<KnownMeterEntry> CopyOfHiddenMeterList { get; set; }
        bool IsOverlayVisible { get; set; }

        IDataStoreProvider DataStoreProvider { get; }

        KnownMeterReader DeviceSource { get; set; }

        MeterType DfuMeterType { get; set; }

        bool DfuModeUpdateInProgress { get; set; }

        Interaction<string, bool> DisplayMessageNoResponse { get; }

        IAutomatedDownloadManager DownloadManager { get; set; }

        /// <summary>
        /// Holds meter ids. AddExcludeOnUpdateComplete, RemoveExcludeOnUpdateComplete and
        /// CheckExcludeOnUpdateComplete take ids of the same kind, in single-id and list forms.
        /// </summary>
        IList<int> ExcludeOnUpdateComplete { get; set; }

        FileManagerModel fileManagerModel { get; set; }

        RelayCommand<MeterViewModelBase> ForgetMeterCommand { get; }

        RelayCommand<CollectionTabViewModel> HideInactive { get; }

        RelayCommand<MeterViewModelBase> HideMeterCommand { get; }

        /// <summary>
        /// Exposed as a Task property that callers can await. If the task faults, each await
        /// rethrows the stored exception.
        /// </summary>
        Task Initialization { get; }

        RelayCommand LoadAllOfflineMetersCommand { get; }

        bool IsAnyMeterUpdateInProgress { get; set; }

        bool IsBusy { get; set; }

        bool IsDisposed { get; set; }

        bool IsMultiSelectColumnVisible { get; set; }

        bool IsMultiSelectExtractedFilesReady { get; set; }

        bool IsMultiSelectPreparedFileReady { get; set; }

        bool IsStatusUpdateAllowed { get; set; }

        bool IsWindowsOS { get; set; }

        string LastDfuFilePath { get; set; }

        /// <summary>What the panel shows about the meter last updated.</summary>
        DevicePanelInformation Information { get; }

        ILdEnvironment LDEnvironment { get; }

        LogType LogFile { get; set; }

        ILogProvider LogProvider { get; }

        ObservableObject MeterViewContext { get; set; }

        RelayCommand<MeterViewModelBase> ModifyMeterConnectionDlgCommand { get; }

        /// <summary>
        /// The MultiSelect members hold a single meter id, key, view model, meter type and set of
        /// firmware file paths, so this state describes one multi-select update at a time.
        /// </summary>
        string MultiSelectCurrentFirmwareVersion { get; set; }

        MultiSelectEvent MultiSelectEvent { get; set; }

        ExtractedFiles MultiSelectExtractedFiles { get; set; }

        string MultiSelectFirmwareFile { get; set; }

        MeterType MultiSelectMeterType { get; set; }

        string MultiSelectPreparedFirmwareFile { get; set; }

        int MultiSelectSelectedMeterId { get; set; }

        string MultiSelectSelectedMeterKey { get; set; }

        IMeterViewModel MultiSelectSelectedMeterVm { get; set; }

        bool OnlyActiveMode { get; set; }

        bool HapticFeedbackEnabled { get; set; }

        IPersistenceManager Options { get; }

        IDataStore ProjectSource { get; set; }

        RelayCommand<MeterViewModelBase> PushSettingsCommand { get; }

        RelayCommand RefreshCommand { get; }

        RelayCommand<ProjectTabViewModel> RemoveProjectCommand { get; }

        RelayCommand<object> RenameCommand { get; }

        bool ScrollArrowsVisible { get; set; }

        ITabViewModel SelectedDevice { get; set; }

        RelayCommand<CollectionTabViewModel> ShowAll { get; }

        RelayCommand<CollectionTabViewModel> SortAscendingCommand { get; }

        RelayCommand<CollectionTabViewModel> SortDescendingCommand { get; }

        int StatusInterval { get; set; }

        /// <summary>
        /// A plain object exposed for callers to lock on. This contract does not state which
        /// members it guards.
        /// </summary>
        object SyncLock { get; }

        ObservableCollection<CollectionTabViewModel> TabHeaderList { get; set; }

        RelayCommand<bool> TextBoxLostFocusCommand { get; }

        RelayCommand<string> TextBoxLostFocusCommandMobile { get; }

        RelayCommand<TabViewModelBase> ToggleAutoDownloadCommand { get; }

        RelayCommand UnhideMeterDlgCommand { get; }

        UpdateKind UpdateKind { get; set; }

        IUpdateManagerFactory UpdaterFactory { get; }

        IList<UpdateMeter> UpdatingMeters { get; set; }

        /// <summary>
        /// ConcurrentDictionary lets add, remove and lookup calls by meter id run from several
        /// threads at once. It does not cover changes made inside a stored view model.
        /// </summary>
        ConcurrentDictionary<int, IMeterViewModel> ViewModelDictionary { get; set; }

        ExtractedFiles ZipArchiveExtractedFiles { get; set; }

        IList<string> ZipArchiveFileList { get; set; }

        /// <summary>
        /// The panel holds a reference to each handler, so a subscriber stays reachable until it
        /// unsubscribes or the panel itself is unreachable.
        /// </summary>
        event EventHandler<MeterAvailabilityChangedEventArgs> MeterAvailabilityChanged;

        /// <summary>
        /// A ReactiveUI activator: code registered with WhenActivated runs on activation, and its
        /// disposables are disposed on deactivation.
        /// </summary>
        ViewModelActivator Activator { get; }

        Task AddExcludeOnUpdateComplete(IList<int> ids);

        Task AddExcludeOnUpdateComplete(int id);

        Task AddNewProject(CollectionTabViewModel parent = null);

        Task AddNewTcpMeter(CollectionTabViewModel parent = null);

        Task AddUpdatingMeter(UpdateMeter updateMeter);

        void BackupTabHeaderList();

        Task CheckExcludeOnUpdateComplete(int id);

        Task CheckUpdatingMeters(IMeterViewModel mvm);

        Task<IMeterViewModel> CheckUpdatingMetersExpectingDfuMode();

        void ClearSelectedDevice();

        /// <summary>
        /// This is synchronous, unlike UploadDatabaseWithFilePick, which takes the same callback
        /// shape. sendKeyAndState takes two strings and a bool, and source is optional with a
        /// default of null.
        /// </summary>
        JObject CopyDatabaseToSelectedMeters(Action<string, string, bool> sendKeyAndState, string filePath, int schedEn,
            IMeterViewModel source = null);

        string CreateKey(string modelOrHdrTxt, string serNum = "");

        /// <summary>
        /// Every parameter after model is optional: offlineState defaults to false, nickName to an
        /// empty string, and entry and platformUtilities to null.
        /// </summary>
        Task<IMeterViewModel> CreateNewMeter(IMeterModel model, bool offlineState = false, string nickName = "",
            KnownMeterEntry entry = null, IPlatformUtilities platformUtilities = null);

        /// <summary>
        /// Takes the same callback shape as CopyDatabaseToSelectedMeters and also returns
        /// synchronously.
        /// </summary>
        JObject CrudUserToSelectedMeters(Action<string, string, bool> sendKeyAndState, JObject userInfo, string cmd);

        Task DoUnhideForget();

        Task ExcludeMeter(IEnumerable<int> ids);

        Task ExcludeMeter(int id);

        Task ForgetAllInactiveMeter();

        Task ForgetMeter(int id);

        int GetIdFromMsg(string msg);

        int GetIndexOfMeterInProject(ITabViewModel vm);

        void GetListOfSelectedMeters(List<string> listOfMeters);

        CollectionTabViewModel GetMeterParent(IMeterViewModel mvm);

        CollectionTabViewModel GetMeterParent(int meterId);

        ProjectEntry GetProject(int projId);

        ITabViewModel GetViewModel(string headerText);

        void HideMeter(IMeterViewModel mvm);

        Task IncludeMeter(int id);

        Task IncludeMeters(IEnumerable<int> ids);

        Task InsertNewMeter(AddModifyConnParams addParams, int parentId = 0);

        /// <summary>
        /// Offers two insertion forms. One takes prepared AddModifyConnParams and a parent id that
        /// defaults to 0. The other takes host and port directly, with project defaulting to 0 and
        /// index to -1.
        /// </summary>
        Task InsertNewMeter(string meterName, string host, ushort port, int project = 0, int index = -1);

        bool IsMultiMeterFirmwareUpdateActiveFor(IMeterViewModel mvm);

        Task<bool> IsNameUnique(string newName);

        Task<JObject> LoginAll(JObject cred, MeterType type);

        Task LoadAllOfflineMeters();

        Task LoadRecentOfflineMeters();

        Task ModifyConnection(MeterViewModelBase meter);

        void MoveMeter(ITabViewModel sourceVm, ITabViewModel targetVm);

        void MoveProject(IProjectViewModel sourceVm, ITabViewModel targetVm, bool insideIfPossible);

        Task OnTriggerDfuScan();

        void SetDfuRecoveryPending(TimeSpan duration);

        Task<string> PickDatabaseFileToCopy();

        Task QueryUdp();

        Task RemoveExcludeOnUpdateComplete(IList<int> ids);

        Task RemoveExcludeOnUpdateComplete(int id);

        Task RemoveProject(ProjectTabViewModel project);

        void RenameDevice(int id, string newName);

        Task RenameItem(TabViewModelBase vm, string newName);

        void RenameProject(ProjectTabViewModel project, string newName);

        Task RestoreTabHeaderList();

        void SendCloseMeterTab(IMeterViewModel mvm, bool quietly = false);

        /// <summary>
        /// autoDelete defaults to null, so leaving it out passes no value rather than false.
        /// </summary>
        Task SetAutoDownload(int id, DownloadEvent autoDownload, bool? autoDelete = default(bool?));

        /// <summary>
        /// Returns a view model, so callers should keep the returned reference; the signature
        /// allows it to differ from mvm.
        /// </summary>
        Task<IMeterViewModel> SetToOffline(IMeterViewModel mvm, bool force = false);

        Task SetUpdateStage(IMeterViewModel mvm, UpdateProgressStage stage);

        /// <summary>
        /// The ShowConfirm methods return bool synchronously, except ShowConfirmUpdateDfuMeter,
        /// which returns Task&lt;bool&gt; and must be awaited.
        /// </summary>
        bool ShowConfirmAgencyUpdate(string msg);

        Task<bool> ShowConfirmUpdateDfuMeter(string msg);

        bool ShowConfirmUpdateDirection(string msg);

        /// <summary>Takes the information of a meter that was updated successfully.</summary>
        void UpdateMeterInformation(MeterInformation meter);

        bool ShowConfirmUpdateStopsMeter(string msg);

        /// <summary>
        /// The message box helpers default to an OK button, and ShowMessageAsync also defaults to
        /// the Information image.
        /// </summary>
        Task<LDDialogServiceStd.LDMessageBoxResult> ShowErrorMessageAsync(string title, string message, LDDialogServiceStd.LDMessageBoxButton button = LDDialogServiceStd.LDMessageBoxButton.OK);

        Task<LDDialogServiceStd.LDMessageBoxResult> ShowInfoMessageAsync(string title, string message, LDDialogServiceStd.LDMessageBoxButton button = LDDialogServiceStd.LDMessageBoxButton.OK);

        Task<LDDialogServiceStd.LDMessageBoxResult> ShowMessageAsync(string title, string message, LDDialogServiceStd.LDMessageBoxButton button = LDDialogServiceStd.LDMessageBoxButton.OK, LDDialogServiceStd.LDMessageBoxImage image = LDDialogServiceStd.LDMessageBoxImage.Information);

        Task<LDDialogServiceStd.LDMessageBoxResult> ShowMessageDialog(LDDialogServiceStd.ViewModels.MessageDialogViewModel mdvm);

        bool ShowMessageNoResponse(string msg);

        Task<OpenFileDialogViewModel> ShowOpenFileDialog(OpenFileDialogViewModel ofvm);

        IObservable<System.Reactive.Unit> ShowUnhandledException(Exception ex);

        Task<LDDialogServiceStd.LDMessageBoxResult> ShowWarningMessageAsync(string title, string message, LDDialogServiceStd.LDMessageBoxButton button = LDDialogServiceStd.LDMessageBoxButton.OK);

        Task UnhideMeter(int id);

        void UpdateProjectEntry(ProjectTabViewModel project);

        void UpdateProjectList(CollectionTabViewModel collectionVM);

        /// <summary>
        /// secure is nullable, so null is a third value beside true and false. fixedSite is a plain
        /// bool.
        /// </summary>
        void UpdateTCPSettings(int id, string host, ushort port, bool? secure, bool fixedSite);

        Task<JObject> UploadDatabaseWithFilePick(Action<string, string, bool> sendKeyAndState);
    }
}
