using System;
using System.Threading;
using Humanizer;
using NodaTime;
using ReactiveUI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Reactive.Linq;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LDViewModelsStd.Utilities;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.ViewModels.Dialogs;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using CommunityToolkit.Mvvm.Input;

namespace BrireTo.SDK.LDViewModelsStd.Base;

public abstract partial class MeterViewModelBase : TabViewModelBase, IMeterViewModel
{
    #region "Properties"

    /// <summary>
    /// Which of VisibleState's values hides the tab is left to the view binding.
    /// RaiseAndSetIfChanged raises only when the new value differs, so setting it to the same state
    /// again causes no view refresh.
    /// </summary>
    public VisibleState TabVisibility
    {
        get => _tabVisibility;
        set => this.RaiseAndSetIfChanged(ref _tabVisibility, value);
    }

    /// <summary>
    /// flags meter model as supported
    /// </summary>
    public bool IsSupported => Model.MeterType.IsSupported();

    /// <summary>
    /// user selected size of meter type in view
    /// </summary>
    public bool IsExpanded
    {
        get => _isExpanded;
        set => this.RaiseAndSetIfChanged(ref _isExpanded, value);
    }

    /// <summary>
    /// increment/toggle visibility on new communications
    /// </summary>
    public bool MeterStateChangeVisible
    {
        get => _meterStateChangeVisible;
        set => this.RaiseAndSetIfChanged(ref _meterStateChangeVisible, value);
    }

    /// <summary>
    /// formatted computer system time for easy view output
    /// </summary>
    public string FormattedPcTime
    {
        get => _formattedPcTime;
        set => this.RaiseAndSetIfChanged(ref _formattedPcTime, value);
    }

    /// <summary>
    /// the meter's epoch as determined by version mgmt
    /// </summary>
    public uint MeterEpoch
    {
        get => _meterEpoch;
        set => this.RaiseAndSetIfChanged(ref _meterEpoch, value);
    }

    /// <summary>
    /// formatted meter system time for easy view output
    /// </summary>
    public string FormattedMeterTime
    {
        get => _formattedMeterTime;
        set => this.RaiseAndSetIfChanged(ref _formattedMeterTime, value);
    }

    /// <summary>
    /// indicates whether update can be auto-downloaded from main computer
    /// </summary>
    public bool CanAutoDownload
    {
        get => _canAutoDownload;
        set => this.RaiseAndSetIfChanged(ref _canAutoDownload, value);
    }

    public bool IsStreaming
    {
        get => _isStreaming;
        set => this.RaiseAndSetIfChanged(ref _isStreaming, value);
    }

    public bool IsClosing
    {
        get => _isClosing;
        set => this.RaiseAndSetIfChanged(ref _isClosing, value);
    }

    /// <summary>
    /// Being a BehaviorSubject, it hands its latest value to each new subscriber at once. Replacing
    /// the instance through this setter notifies bindings of the property, but subscriptions
    /// already made to the old subject keep listening to the old one.
    /// </summary>
    public BehaviorSubject<bool> AnyUpdateExecuting
    {
        get => _anyUpdateExecuting;
        set => this.RaiseAndSetIfChanged(ref _anyUpdateExecuting, value);
    }

    /// <summary>
    /// This is meant as the complement of AnyUpdateExecuting for use as a command can-execute gate.
    /// Swapping the instance does not rewire commands that were already built from the earlier
    /// observable.
    /// </summary>
    public IObservable<bool> NoUpdateExecuting
    {
        get => _noUpdateExecuting;
        set => this.RaiseAndSetIfChanged(ref _noUpdateExecuting, value);
    }

    /// <summary>
    /// flag to flip update rain delay animation
    /// </summary>
    public virtual bool MeterUpdateAvailable
    {
        get => _meterUpdateAvailable;
        set => this.RaiseAndSetIfChanged(ref _meterUpdateAvailable, value);
    }

    /// <summary>
    /// stage of update progress
    /// </summary>
    public UpdateProgressStage UpdateStage
    {
        get => _updateStage;
        set => this.RaiseAndSetIfChanged(ref _updateStage, value);
    }

    /// <summary>
    /// view of update progress
    /// </summary>
    public UpdateProgressView UpdateView
    {
        get => _updateView;
        set => this.RaiseAndSetIfChanged(ref _updateView, value);
    }

    /// <summary>
    /// used to select update file
    /// </summary>
    public string UpdateFilePath
    {
        get => _updateFilePath;
        set => this.RaiseAndSetIfChanged(ref _updateFilePath, value);
    }

    /// <summary>
    /// indicates continue to job progress status message
    /// </summary>
    public bool UpdateSucceeded
    {
        get => _updateSucceeded;
        set => this.RaiseAndSetIfChanged(ref _updateSucceeded, value);
    }

    /// <summary>
    /// get update progress indicator
    /// </summary>
    public bool IsUpdateInProgress
    {
        get => _isUpdateInProgress;
        set => this.RaiseAndSetIfChanged(ref _isUpdateInProgress, value);
    }

    /// <summary>
    /// determine if the meter has gone offline
    /// </summary>
    public bool HasGoneOffline
    {
        get => _hasGoneOffline;
        set => this.RaiseAndSetIfChanged(ref _hasGoneOffline, value);
    }

    /// <summary>
    /// property to expose progress message to the view
    /// </summary>   
    public string UpdateMessage
    {
        get => _updateMessage;
        set => this.RaiseAndSetIfChanged(ref _updateMessage, value);
    }

    /// <summary>
    /// property to expose progress bar to the view
    /// </summary>
    public int UpdateBar
    {
        get => _updateBar;
        set => this.RaiseAndSetIfChanged(ref _updateBar, value);
    }

    /// <summary>
    /// speedometer for download processes
    /// </summary>
    public double UpdateProgressSpeed
    {
        get => _updateProgressSpeed;
        set => this.RaiseAndSetIfChanged(ref _updateProgressSpeed, value);
    }

    /// <summary>
    /// slot for any update notice needed
    /// </summary>
    public string UpdateNotice
    {
        get => _updateNotice;
        set => this.RaiseAndSetIfChanged(ref _updateNotice, value);
    }

    /// <summary>
    /// element to show/hide progress bar
    /// </summary>
    public bool IsProgressBarVisible
    {
        get => _isProgressBarVisible;
        set => this.RaiseAndSetIfChanged(ref _isProgressBarVisible, value);
    }

    /// <summary>
    /// ticker on the unbundling progress bar - this is a single increment
    /// NOT exactly the percentage of completion - percentage measure begins
    /// after the zip is extracted
    /// </summary>
    public int UnbundleProgressBar
    {
        get => _unbundleProgressBar;
        set => this.RaiseAndSetIfChanged(ref _unbundleProgressBar, value);
    }

    public double UnbundleProgressSpeed
    {
        get => _unbundleProgressSpeed;
        set => this.RaiseAndSetIfChanged(ref _unbundleProgressSpeed, value);
    }

    /// <summary>
    /// allows progress bar display to hide
    /// </summary>
    public bool UnbundleProgressVisibility
    {
        get => _unbundleProgressVisibility;
        set => this.RaiseAndSetIfChanged(ref _unbundleProgressVisibility, value);
    }

    /// <summary>
    /// message area of progress panel
    /// </summary>
    public string UnbundleProgressMessage
    {
        get => _unbundleProgressMessage;
        set => this.RaiseAndSetIfChanged(ref _unbundleProgressMessage, value);
    }

    public string ResultMessage
    {
        get => _resultMessage;
        set => this.RaiseAndSetIfChanged(ref _resultMessage, value);
    }

    public bool AllFilesDownloaded
    {
        get => _allFilesDownloaded;
        set => this.RaiseAndSetIfChanged(ref _allFilesDownloaded, value);
    }

    /// <summary>
    /// The type is MeterViewModelBase itself, so this may hold another device view or this one.
    /// </summary>
    public MeterViewModelBase CurrentViewModel
    {
        get => _currentViewModel;
        set => this.RaiseAndSetIfChanged(ref _currentViewModel, value);
    }

    public virtual IMeterViewModel ContextViewModel
    {
        get => _contextViewModel;
        set => this.RaiseAndSetIfChanged(ref _contextViewModel, value);
    }

    public bool IsSelectedForSettingsPush
    {
        get => _isSelectedForSettingsPush;
        set => this.RaiseAndSetIfChanged(ref _isSelectedForSettingsPush, value);
    }

    public int StatusInterval
    {
        get => _statusInterval;
        set => this.RaiseAndSetIfChanged(ref _statusInterval, value);
    }

    /// <summary>
    /// this flag impacts whether any meter SDK sdkCallBacks module make any downstream 
    /// calls into the LD SDK - e.g. to request file downloads or check for updates - default FALSE
    /// on init and in Render
    /// </summary>
    public bool DoStatusUpdate
    {
        // False means meter SDK callbacks make no downstream SDK calls, such as file download
        // requests or update checks.
        get => _doStatusUpdate;
        set => this.RaiseAndSetIfChanged(ref _doStatusUpdate, value);
    }

    public bool IsStatusUpdateEnabled
    {
        get => _enableStatusUpdate;
        set => this.RaiseAndSetIfChanged(ref _enableStatusUpdate, value);
    }

    public bool DoLiveStatusUpdate
    {
        get => _doLiveStatusUpdate;
        set => this.RaiseAndSetIfChanged( ref _doLiveStatusUpdate, value );
    }

    public IObservable<EventPattern<ProgressEventArgs>> UpdateProgressObservable
    {
        get => _updateProgressObservable;
        set => this.RaiseAndSetIfChanged(ref _updateProgressObservable, value);
    }

    /// <summary>
    /// Assigning a new inner Disposable to a SerialDisposable disposes the previous one. This keeps
    /// at most one status polling subscription alive. Replacing the SerialDisposable itself does
    /// not dispose the old container.
    /// </summary>
    public SerialDisposable StatusSub
    {
        get => _statusSub;
        set => this.RaiseAndSetIfChanged( ref _statusSub, value );
    }

    /// <summary>
    /// This follows the same one-at-a-time rule as StatusSub, here for unbundling progress.
    /// </summary>
    public SerialDisposable UnbundleSub
    {
        get => _unbundleSub;
        set => this.RaiseAndSetIfChanged( ref _unbundleSub, value );
    }

    /// <summary>
    /// This follows the same one-at-a-time rule, here for the update timeout watch.
    /// </summary>
    public SerialDisposable UpdateTimeoutSub
    {
        get => _updateTimeoutSub;
        set => this.RaiseAndSetIfChanged( ref _updateTimeoutSub, value );
    }

    /// <summary>
    /// determine that status update is polling
    /// </summary>
    public bool IsStatusUpdateActive 
    {
        get => _isStatusUpdateActive;
        set => this.RaiseAndSetIfChanged( ref _isStatusUpdateActive, value );
    }

    public bool IsUnbundleUpdateActive 
    {
        get => _isUnbundleUpdateActive;
        set => this.RaiseAndSetIfChanged( ref _isUnbundleUpdateActive, value );
    }

    public bool IsProgressIndeterminate 
    {
        get => _isProgressIndeterminate;
        set => this.RaiseAndSetIfChanged( ref _isProgressIndeterminate, value );
    }

    //Common ViewModel Prop
    /// <summary>
    /// indicates that arbitrator has given user auth regardless of level (operator,admin)
    /// </summary>
    public bool IsAuthenticated => _isAuthenticated.Value;
    
    /// <summary>
    /// indicates that arbitrator has given user ADMIN auth
    /// </summary>
    public bool IsAdminUser => _isAdminUser.Value;
    
    /// <summary>
    /// indicates if the user has access to reformat meter memory
    /// </summary>
    public bool IsFormatEnabled => _isFormatEnabled.Value;

    public JObject UserInfo
    {
        get => _userInfo;
        set => this.RaiseAndSetIfChanged( ref _userInfo, value );
    }

    /// <summary>
    /// The UI element used to display the progress bar visibility. If the status 
    /// update cannot communicate with the device, this is shown as "complete".
    /// (NOTE: Previously, this was an Enum (CommonGui.SelectProgress) but translation
    /// took place in view.
    /// </summary>
    public bool ShowUnbundleProgress 
    {
        get => _showUnbundleProgress;
        set => this.RaiseAndSetIfChanged( ref _showUnbundleProgress, value );
    }

    public ExtractedFiles Extracted 
    {
        get => _extracted;
        set => this.RaiseAndSetIfChanged( ref _extracted, value );
    }

    public override bool IsMultiSelectChecked
    {
        get => _isMultiSelectChecked;
        set => this.RaiseAndSetIfChanged( ref _isMultiSelectChecked, value );
    }

    /// <summary>
    /// This is read-only and comes from a backing helper, unlike MultiSelectCheckVisibility, which
    /// is set directly. The two can therefore disagree unless derived code keeps them aligned.
    /// </summary>
    public override bool IsMultiSelectCheckVisible => _isMultiSelectCheckVisible.Value;


    public override VisibleState MultiSelectCheckVisibility
    {
        get => _isMultiSelectCheckVisibility;
        set => this.RaiseAndSetIfChanged( ref _isMultiSelectCheckVisibility, value );
    }


    public override ImageId MultiSelectWarningIcon
    {
        get => _multiSelectWarningIcon;
        set => this.RaiseAndSetIfChanged( ref _multiSelectWarningIcon, value );
    }


    public override VisibleState MultiSelectWarningVisibility
    {
        get => _isMultiSelectWarningVisibility;
        set => this.RaiseAndSetIfChanged( ref _isMultiSelectWarningVisibility, value );
    }


    public override string MultiSelectWarningTooltip
    {
        get => _multiSelectWarningTooltip;
        set => this.RaiseAndSetIfChanged( ref _multiSelectWarningTooltip, value );
    }

    public bool IsFirmwareUpdateAvailable
    {
        get => _isFirmwareUpdateAvailable;
        set => this.RaiseAndSetIfChanged( ref _isFirmwareUpdateAvailable, value );
    }

    public bool IsOptionsUpdateAvailable
    {
        get => _isOptionsUpdateAvailable;
        set => this.RaiseAndSetIfChanged( ref _isOptionsUpdateAvailable, value );
    }

    public bool IsIntEtUpdateAvailable
    {
        get => _isIntEtUpdateAvailable;
        set => this.RaiseAndSetIfChanged( ref _isIntEtUpdateAvailable, value );
    }

    public string FirmwareUpdateTooltip
    {
        get => _firmwareUpdateTooltip;
        set => this.RaiseAndSetIfChanged( ref _firmwareUpdateTooltip, value );
    }

    public string OptionsUpdateTooltip
    {
        get => _optionsUpdateTooltip;
        set => this.RaiseAndSetIfChanged( ref _optionsUpdateTooltip, value );
    }

    public bool IsAgencySupportEnabled
    {
        get => _isAgencySupportEnabled;
        set => this.RaiseAndSetIfChanged( ref _isAgencySupportEnabled, value );
    }

    public bool IsFirmwareAgencyApproved
    {
        get => _isFirmwareAgencyApproved;
        set => this.RaiseAndSetIfChanged( ref _isFirmwareAgencyApproved, value );
    }

    public AgencyType Agency
    {
        get => _agency;
        set => this.RaiseAndSetIfChanged( ref _agency, value );
    }
    #endregion

    #region "Observable Properties"
    /// <summary>
    /// This is a read-only projection. UpdateMessage is the separately settable field for the same
    /// kind of text.
    /// </summary>
    public string UpdateProgressMessage => _updateProgressMessage.Value;

    /// <summary>
    /// Group Of Per Device Obsasable Properties
    /// </summary>
    public int UpdateProgressBar => _updateProgressBar.Value;

    /// <summary>
    /// This is read-only and kept apart from the settable IsProgressIndeterminate.
    /// </summary>
    public bool ProgressIsIndeterminate => _progressIsIndeterminate.Value;

    /// <summary>
    /// This is read-only and kept apart from the settable IsProgressBarVisible.
    /// </summary>
    public bool ProgressBarIsVisible => _progressBarIsVisible.Value;

    public FileState MeterFileState => _meterFileState.Value;

    /// <summary>
    /// This is read-only and follows its backing helper's latest value.
    /// </summary>
    public bool IsConnected => _isConnected.Value;

    /// <summary>
    /// uses dual dependency to determine database value for reference and customer status
    /// for firmware file - the most current version and that the md5 value is not
    /// found in the sqlite database product file table for the given serial number
    /// </summary>
    public virtual bool FirmwareUpdateAvailable => _firmwareUpdateAvailable.Value;

    /// <summary>
    /// This is virtual for device-specific rules. It is distinct from the settable
    /// IsOptionsUpdateAvailable.
    /// </summary>
    public virtual bool OptionsUpdateAvailable => _optionsUpdateAvailable.Value;

    /// <summary>
    /// This is virtual for device-specific rules. It is distinct from the settable
    /// IsIntEtUpdateAvailable.
    /// </summary>
    public virtual bool IntEtUpdateAvailable => _intEtUpdateAvailable.Value;

    /// <summary>
    /// composite of any meter update in progress
    /// </summary>
    public bool IsAnyMeterUpdateInProgress => _isAnyMeterUpdateInProgress.Value;

    public UpdateKind InProgressUpdateKind => _inProgressUpdateKind.Value;
    #endregion

    #region "Override Observable Properties"

    /// <summary>
    /// default over-ridden by device children if true
    /// </summary>
    public virtual bool IsConnectionModifiable => _isConnectionModifiable.Value;

    public virtual bool IsAuthRequired => _isAuthRequired.Value;

    public JObject StatusJson => _statusJson.Value;

    public bool ShowInList => _showInList.Value;

    public bool ShowMeterMenu => _showMeterMenu.Value;

    public bool ShowCalibratorMenu => _showCalibratorMenu.Value;

    public bool ShowOpsButton => _showOpsButton.Value;
    
    #endregion

    #region "Commands"
    /// <summary>
    /// observable over-ride allows child class to dictate SDK code update action
    /// </summary>
    public virtual IObservable<bool> CanUpdateFirmware
    {
        // Commands built from the earlier observable keep using it, so assign this before the
        // matching command is created.
        get => _canUpdateFirmware;
        set => this.RaiseAndSetIfChanged( ref _canUpdateFirmware, value );
    }

    /// <summary>
    /// observable over-ride allows child class to dictate SDK code update action
    /// </summary>
    public virtual IObservable<bool> CanUpdateOptions
    {
        // Assign this before the options update command is created, for the same reason as
        // CanUpdateFirmware.
        get => _canUpdateOptions;
        set => this.RaiseAndSetIfChanged( ref _canUpdateOptions, value );
    }

    /// <summary>
    /// observable over-ride allows child class to dictate SDK code update action
    /// </summary>
    public virtual IObservable<bool> CanUpdateIntEt
    {
        // Assign this before the IntEt update command is created, for the same reason as
        // CanUpdateFirmware.
        get => _canUpdateIntEt;
        set => this.RaiseAndSetIfChanged( ref _canUpdateIntEt, value );
    }

    /// <summary>
    /// observable over-ride allows child class to dictate SDK code update action
    /// </summary>
    public virtual IObservable<bool> CanStartStatusUpdate
    {
        // Assign this before StartStatusUpdateCommand is created.
        get => _canStartStatusUpdate;
        set => this.RaiseAndSetIfChanged( ref _canStartStatusUpdate, value );
    }

    /// <summary>
    /// observable over-ride allows child class to dictate SDK code update action
    /// </summary>
    public virtual IObservable<bool> CanStopStatusUpdate
    {
        // Assign this before StopStatusUpdateCommand is created.
        get => _canStopStatusUpdate;
        set => this.RaiseAndSetIfChanged( ref _canStopStatusUpdate, value );
    }

    /// <summary>
    /// observable over-ride allows child class to dictate SDK code update action
    /// </summary>
    public virtual IObservable<bool> CanStartUnbundleUpdate
    {
        // Assign this before StartUnbundleUpdateCommand is created.
        get => _canStartUnbundleUpdate;
        set => this.RaiseAndSetIfChanged( ref _canStartUnbundleUpdate, value );
    }

    /// <summary>
    /// observable over-ride allows child class to dictate SDK code update action
    /// </summary>
    public virtual IObservable<bool> CanStopUnbundleUpdate
    {
        // Assign this before StopUnbundleUpdateCommand is created.
        get => _canStopUnbundleUpdate;
        set => this.RaiseAndSetIfChanged( ref _canStopUnbundleUpdate, value );
    }

    public virtual ReactiveCommand<Unit, Unit> UpdateFirmwareCommand => _updateFirmwareCommand;
    public virtual ReactiveCommand<Unit, Unit> UpdateOptionsCommand => _updateOptionsCommand;
    public virtual ReactiveCommand<Unit, Unit> UpdateIntEtCommand => _updateIntEtCommand;
    public virtual ReactiveCommand<Unit, Unit> StartStatusUpdateCommand => _startStatusUpdateCommand;
    public virtual ReactiveCommand<Unit, Unit> StopStatusUpdateCommand => _stopStatusUpdateCommand;
    /// <summary>
    /// Unlike the other commands, this one returns a RawResponse, so subscribers get the device
    /// reply from starting the unbundle.
    /// </summary>
    public virtual ReactiveCommand<Unit, RawResponse> StartUnbundleUpdateCommand => _startUnbundleUpdateCommand;
    public virtual ReactiveCommand<Unit, Unit> StopUnbundleUpdateCommand => _stopUnbundleUpdateCommand;

    public bool FirmwareVersionIssue
    {
        get => _firmwareVersionIssue;
        set => this.RaiseAndSetIfChanged( ref _firmwareVersionIssue, value );
    }


    public IMeterModel Model { get; set; }
    public string MeterWinZoneId { get; set; }
    public IDisposable PanelInfoSub { get; set; }
    /// <summary>
    /// Holding the source here lets a running update be cancelled from outside the call that
    /// started it.
    /// </summary>
    public CancellationTokenSource UpdateCts { get; set; }
    public bool EnableUnsupportedInfo { get; set; }
    public bool DisplayUnsupported
    {
        get => _displayUnsupported;
        set => this.RaiseAndSetIfChanged( ref _displayUnsupported, value );
    }
    /// <summary>
    /// The setter is private, so only this class assigns it; derived views only read it.
    /// </summary>
    public IObservable<bool> CheckStatusUpdate { get; private set; }
    /// <summary>
    /// The setter is private, so only this class assigns it; derived views only read it.
    /// </summary>
    public IObservable<bool> CheckUnbundleUpdate { get; private set; }
    public string LoginLevel { get; set; }
    public bool LoginFirst { get; set; }
    public bool UpgradeAfterLogin { get; set; }
    public IObservable<JObject> UserInfoChanged { get; set; }
    public string ClassAndKey { get; set; }
    public string FileNameVersion { get; set; }

    public UpdateMeterDialogViewModel UpdateVm { get; set; }
    public string TimeoutResult { get; set; }
    public int StageTicker { get; set; }
    public int UpdateBarTicker { get; set; }

    /// <summary>
    /// Set when an user interacts with the form to initiate a meter update.
    /// Keeps track of the user sending query string specific to the update.
    /// </summary>
    public UpdateMeter UpdateMeter { get; set; }
    public event EventHandler<ProgressEventArgs> UpdateProgress;
    public event EventHandler<bool> OptionUploadFinished;

    public RelayCommand InfoCommand
    {
        get
        {
            // The command is built lazily on first read and cached by ??=, so every binding gets
            // the same RelayCommand instance. It sets IsInfoPanelVisible true only for types that
            // implement ISupportInfoPanel and false for all others, so one shared command serves
            // every derived device view.
            _infoCommand ??= new(() =>
            {
                IsInfoPanelVisible = this is ISupportInfoPanel;              
            });

            return _infoCommand;
        }
    }

    public RelayCommand<int> RunStopCommand
    {
        get
        {
            // The tabId argument is accepted, but the body does nothing, so executing this command
            // changes no state. Derived views that need run/stop behaviour must supply their own
            // handling.
            _runStopCommand ??= new((tabId) =>
            {
            });

            return _runStopCommand;
        }
    }
    #endregion

    #region "Derived Properties"
    /// <summary>
    /// The default emits one Unit and completes at once, so callers that chain on it go on right
    /// away. Overrides replace this with the device-specific firmware work.
    /// </summary>
    public virtual IObservable<Unit> OnFirmwareUpdate() => Observable.Return(Unit.Default);

    /// <summary>
    /// The default completes at once with one Unit, as OnFirmwareUpdate does. Overrides supply the
    /// device-specific options update.
    /// </summary>
    public virtual IObservable<Unit> OnOptionsUpdate() => Observable.Return(Unit.Default);

    /// <summary>
    /// The default completes at once with one Unit. Overrides supply the device-specific IntEt
    /// update.
    /// </summary>
    public virtual IObservable<Unit> OnIntEtUpdate() => Observable.Return(Unit.Default);

    #endregion

    // The file manager reaches the meter's files through the model.
    public override Task<JArray> GetDataFileList() => Model.GetDataFileList();
    public override Task<JObject> StartFileDownload(string name, string type, int storage, System.IO.Stream stream, DownloadCause cause) => Model.StartFileDownload(name, type, storage, stream, cause);
    public override Task<JObject> DeleteFile(string name, string type, int storage) => Model.DeleteFile(name, type, storage);
    public override Task<JObject> DeleteFiles(System.Collections.Generic.List<FileNode> toDelete) => Model.DeleteFiles(toDelete);
}
