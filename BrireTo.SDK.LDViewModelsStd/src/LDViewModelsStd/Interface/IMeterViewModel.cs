using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDViewModelsStd.Utilities;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System;
using System.Reactive;

namespace BrireTo.SDK.LDViewModelsStd.Interface;

public interface IMeterViewModel : ITabViewModel, IActivatableViewModel, IUseUpdateMeterDialog, IUpdateProgress,
    IVersionSupport, ICommonMeterCommand, IAgencySupport
{
    #region Properties

    /// <summary>
    /// General model handle; the derived interfaces add a typed MyModel beside it.
    /// </summary>
    IMeterModel Model { get; set; }

    // Props for handling formatted meter and pc time
    string FormattedPcTime { get; set; }
    string FormattedMeterTime { get; set; }
    /// <summary>
    /// Meter clock as whole seconds, the same unit SetTimeProperties takes.
    /// </summary>
    uint MeterEpoch { get; set; }
    bool IsConnected { get; }
    bool IsStreaming { get; set; }

    bool FirmwareUpdateAvailable { get; }

    bool MeterUpdateAvailable { get; set; }

    /// <summary>
    /// Observables gate the matching update commands, so a command can run only while its
    /// observable yields true.
    /// </summary>
    IObservable<bool> CanUpdateFirmware { get; }

    bool OptionsUpdateAvailable { get; }

    IObservable<bool> CanUpdateOptions { get; }

    bool IntEtUpdateAvailable { get; }

    IObservable<bool> CanUpdateIntEt { get; }

    IObservable<bool> CanStartStatusUpdate { get; }

    UpdateProgressView UpdateView { get; set; }

    string UpdateFilePath { get; set; }
    bool UpdateSucceeded { get; set; }
    bool IsUpdateInProgress { get; set; }
    bool HasGoneOffline { get; set; }
    /// <summary>
    /// Token source for the update in progress; an update started with its token can be cancelled
    /// through it.
    /// </summary>
    CancellationTokenSource UpdateCts { get; set; }

    // Settings Props
    bool IsSelectedForSettingsPush { get; set; }
    int StatusInterval { get; set; }
    bool DoStatusUpdate { get; set; }
    bool IsStatusUpdateEnabled { get; set; }
    bool DoLiveStatusUpdate { get; set; }
    /// <summary>
    /// SerialDisposable holds one subscription at a time, so setting a new status subscription
    /// disposes the previous one.
    /// </summary>
    SerialDisposable StatusSub { get; set; }
    SerialDisposable UnbundleSub { get; set; }

    // Auth requirement properties
    bool IsAuthRequired { get; }

    //////////////////////
    // Legacy Props
    //////////////////////
    DownloadEvent AutoDownload { get; set; }
    bool ShowDebug { get; set; }
    string ClassAndKey { get; set; }

    // About Panel Props
    int StageTicker { get; set; }
    int UpdateBarTicker { get; set; }
    string TimeoutResult { get; set; }
    int UpdateBar { get; set; }
    bool ShowMeterMenu { get; }
    bool ShowCalibratorMenu { get; }

    bool FirmwareVersionIssue { get; set; }

    UpdateMeter UpdateMeter { get; set; }

    /// <summary>Taken up by the running multi-select operation: checked in the shown column.</summary>
    bool IsBusy => IsMultiSelectChecked && IsMultiSelectCheckVisible;

    #endregion Properties

    #region Events

    /// <summary>
    /// Local event raised in OnCompleteOptionUpload. Used to close
    /// the current OptionsUploadDialog when an upload completes.
    /// </summary>
    public event System.EventHandler<bool> OptionUploadFinished;

    #endregion Events

    #region Methods

    Task ParseJson(JObject json);

    Task ExtractJsonProperty(KeyValuePair<string, JToken> pair);

    Task SetTimeProperties(uint seconds);

    /// <summary>
    /// Overload for callers that also have the sub-second part of the meter time.
    /// </summary>
    Task SetTimeProperties(uint seconds, uint microseconds);

    /// <summary>
    /// Gets the PC's date/time and the meter's date/time as renderable strings.
    /// </summary>
    /// <param name="seconds"></param>
    /// <param name="microseconds"></param>
    /// <returns>ItemT1 is the pc time, ItemT2 is the meter time</returns>
    Task<Tuple<string, string>> GetPcMeterStatusDateTime(uint seconds, uint microseconds);

    Task<JObject> SetRunState(int runState);

    Task<JsonResponse> SetRunStateAsync(RunState state);

    Task<JsonResponse> SetRunStateForUpdateAsync();

    Task UpdateMeterAsync(string filePath, UpdateFileType uft, CancellationToken token);

    /// <summary>
    /// Returns whether the update took effect, with a message to show the user.
    /// </summary>
    Task<(bool, string)> EvaluateUpdateSuccess(UpdateMeter updated);

    Task OnShowUnbundleProgress();

    Task ShowPostUploadProgress();

    IObservable<Unit> ShowReactiveUnhandledException(Exception ex);

    /// <summary>
    /// Overload that names the status function to call, not only the kind of status wanted.
    /// </summary>
    Task<JsonResponse> RefreshStatus(StatusInfo type);

    Task<JsonResponse> RefreshStatus(string func, StatusInfo type);

    string GetMetricTypeLabel(int metricType);

    /// <summary>
    /// Option mask used when no other mask is given.
    /// </summary>
    uint GetDefaultOptionMask();

    /// <summary>
    /// Raises OptionUploadFinished, so an open upload dialog can close.
    /// </summary>
    void OnOptionUploadFinished(bool success);

    #endregion Methods

    #region Commands

    ReactiveCommand<Unit, Unit> UpdateFirmwareCommand { get; }

    ReactiveCommand<Unit, Unit> UpdateOptionsCommand { get; }

    ReactiveCommand<Unit, Unit> UpdateIntEtCommand { get; }

    ReactiveCommand<Unit, Unit> StartStatusUpdateCommand { get; }

    ReactiveCommand<Unit, Unit> StopStatusUpdateCommand { get; }

    #endregion Commands

    #region ProgressEvsAndHandlers

    public event EventHandler<ProgressEventArgs> UpdateProgress;

    /// <summary>
    /// The ProgressEventArgs for updating the update bar in firmware/options updating.
    /// </summary>
    void OnUpdateProgress(object sender, ProgressEventArgs e);

    #endregion ProgressEvsAndHandlers
}

/// <summary>
/// The view model of a newly added meter that is not online yet.
/// </summary>
public interface INewMeterViewModel : IMeterViewModel
{
}
