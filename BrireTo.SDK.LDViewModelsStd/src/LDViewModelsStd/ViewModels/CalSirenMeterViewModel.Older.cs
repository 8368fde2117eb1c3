/*
 * Presents one meter type to the UI and drives its firmware update from file selection to
 * completion. The constructor starts initialization, which waits for the base class and then hooks
 * activation; while active, changes to online and update-in-progress state recompute which updates
 * are offered. An update opens a dialog, then UpdateMeterAsync unpacks a zip archive, decrypts the
 * packaged firmware file and passes it to the model. Progress and stage changes then restart
 * timeouts whose callbacks report TimeoutResult, and EvaluateUpdateSuccess moves the shared
 * UpdateStage towards Completed. The container tracks updating meters throughout.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Models;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LDViewModelsStd.Base;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.Utilities;
using BrireTo.SDK.LDViewModelsStd.ViewModels.Dialogs;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BrireTo.SDK.LDViewModelsStd.ViewModels {
  public class CalxxxxMeterViewModel : MeterViewModelBase, ICalxxxxMeterViewModel {
    private readonly Task _initialization;
    private bool _isDisposed;
    private CompositeDisposable _disposables = new CompositeDisposable();
    private int _activatedCount;

    /// <summary>
    /// Callers get the view model only after its Initialization task, which includes the base
    /// class's, has finished.
    /// </summary>
    public static Task<ICalxxxxMeterViewModel> FactoryCreateAsync(
      IMeterModel model,
      ICommonUtilities commonUtilities,
      IDeviceContainer container)
    {
      CalxxxxMeterViewModel viewModel = new CalxxxxMeterViewModel(model, commonUtilities, container);
      return viewModel.FactoryInitializeAsync();
    }

    private async Task<ICalxxxxMeterViewModel> FactoryInitializeAsync() {
      await Initialization;
      return this;
    }

    public override Task Initialization => _initialization;

    /// <summary>
    /// Activation is hooked only after base initialization completes, so OnActivated never runs
    /// against a half-initialized base.
    /// </summary>
    private async Task InitializeAsync() {
      await base.Initialization;
      ContextViewModel = this;
      this.WhenActivated((Action<CompositeDisposable>) (async d => {
        await OnActivated(d);
      }));
    }

    public CalxxxxMeterViewModel(
      IMeterModel model,
      ICommonUtilities commonUtilities,
      IDeviceContainer container)
      : base(model, commonUtilities, container) => _initialization = InitializeAsync();

    /// <summary>
    /// Everything subscribed here is tied to the activation's disposable, so it is torn down on
    /// deactivation and rebuilt on the next activation.
    /// </summary>
    private Task OnActivated(CompositeDisposable d) {
      try {
        IActivatableReactiveObject activatableObj = Model as IActivatableReactiveObject;
        activatableObj?.Activator.Activate();
        // Concat runs the recalculations one at a time in arrival order, so an earlier result
        // cannot overwrite a later one.
        this.WhenAnyValue(x => x.IsOnline, x => x.IsUpdateInProgress, x => x.InProgressUpdateKind, x => x.IsAnyMeterUpdateInProgress)
          .DistinctUntilChanged()
          .Select(y => Observable.FromAsync(async () => {
            await SetUpdateAvailability();
          }))
          .Concat()
          .Subscribe()
          .DisposeWith(d);
        Disposable.Create(() => { }).DisposeWith(d);
      } catch (Exception ex1) {
        string fullExceptionString = ex1.ToFullExceptionString();
      }

      return Task.CompletedTask;
    }

    public override bool IsDisposed {
      get => this._isDisposed;
      set => this.RaiseAndSetIfChanged(ref this._isDisposed, value);
    }

    public ICalxxxxMeterModel MyModel => Model as ICalxxxxMeterModel;

    public UpdateType UpdateType { get; set; }

    /// <summary>
    /// Shows the update dialog with only the firmware option enabled and returns a single Unit at
    /// once, without waiting for the dialog to close.
    /// </summary>
    public override IObservable<Unit> OnFirmwareUpdate() {
      UpdateType = UpdateType.Firmware;
      UpdateCts = new CancellationTokenSource();
      UpdateVm = new UpdateMeterDialogViewModel(this, _cache) {
        IsModal = false,
        IsFirmwareChecked = true,
        IsOptionsChecked = false,
        IsIntEtChecked = false,
        IsUpdateAllChecked = false,
        LastFirmwareFilePath = GetLatestFirmwareUpdateFilePath(),
        LastOptionsFilePath = string.Empty,
        LastIntEtFilePath = string.Empty,
        CanDoFirmwareUpdate = FirmwareUpdateAvailable,
        CanDoOptionsUpdate = false,
        CanDoIntEtUpdate = false,
        UpdateNotice = UpdateNotice
      };
      // The path offered by the dialog becomes the default update file.
      UpdateFilePath = UpdateVm.LastFirmwareFilePath;
      UpdateVm.IsFirmwareChecked = true;
      UpdateVm.IsUpdateAllChecked = false;
      UpdateVm.LastUpdateType = UpdateType.Firmware;
      ResetProgress();
      IsUpdateInProgress = true;
      UpdateStage = UpdateProgressStage.Start;
      UpdateView = UpdateProgressView.Firmware;
      // StartAsync begins showing the dialog immediately, so nothing needs to subscribe to it.
      Observable.StartAsync<bool?>(async () =>
        await DialogService.InvokeCustom(UpdateVm).ConfigureAwait(false));
      return Observable.Return(Unit.Default);
    }

    public override string ToString() => GetType().Name + " " + HeaderText;

    /// <summary>
    /// These run-state and time members do no work for this meter and return empty results.
    /// </summary>
    public override Task<JObject> SetRunState(int runState) => Task.FromResult(new JObject());

    public override Task SetTimeProperties(uint seconds, uint microseconds) {
      return Task.CompletedTask;
    }

    public override Task<Tuple<string, string>> GetPcMeterStatusDateTime(
      uint secs,
      uint usecs)
    {
      return Task.FromResult(new Tuple<string, string>(string.Empty, string.Empty));
    }

    public override Task<JsonResponse> SetRunStateAsync(RunState state) => Task.FromResult(new JsonResponse());

    /// <summary>
    /// The meter is stopped through the model before an update, and the model's response is
    /// returned unchanged.
    /// </summary>
    public override async Task<JsonResponse> SetRunStateForUpdateAsync() {
      return await Model.StopAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Never throws: failures come back in ErrorMessage, and the SelectedFilePath and ExtractPath
    /// inputs are always echoed back.
    /// </summary>
    public async Task<ExtractedFiles> ExtractFirmwareUpdateFiles(
      string filePath,
      string extractPath)
    {
      ExtractedFiles extracted = new ExtractedFiles() {
        SelectedFilePath = filePath,
        ExtractPath = extractPath
      };
      try {
        Directory.CreateDirectory(extractPath);
        IList<string> list = await ZipUtil.ExpandZipAsync(filePath, extractPath).ConfigureAwait(false);
        if (list.Count > 0) {
          // The first entry ending in ".uf2.cage" is the update file and the first ".txt" is the
          // versions file, ignoring case. If neither matches, the property stays null without an
          // error message.
          extracted.UpdateOrDfuFile = list.FirstOrDefault(x => x.EndsWith(".uf2.cage", StringComparison.OrdinalIgnoreCase));
          extracted.VersionsFile = list.FirstOrDefault(x => x.EndsWith(".txt", StringComparison.OrdinalIgnoreCase));
        } else {
          string str = "Failed to extract any valid files from zip archive.";
          extracted.ErrorMessage = str;
        }
      } catch (Exception ex) {
        string fullExceptionString = ex.ToFullExceptionString();
        extracted.ErrorMessage = fullExceptionString;
      }
      return extracted;
    }

    /// <summary>
    /// The cached Extracted result is reused only when it already has an update file and came from
    /// the same archive path. Otherwise the archive is unpacked into a temp folder named from the
    /// 12-hour clock, so 2:05:09 pm gives "T020509".
    /// </summary>
    public override async Task<ExtractedFiles> GetUpdateFileFromArchiveAsync(string filePath) {
      string extractPath = Path.Combine(Path.GetTempPath(), $"T{DateTime.Now:hhmmss}");
      ExtractedFiles extracted = string.IsNullOrEmpty(Extracted.UpdateOrDfuFile) || (Extracted.SelectedFilePath != filePath)
        ? await ExtractFilesFromArchive(filePath, extractPath).ConfigureAwait(false)
        : Extracted;
      return extracted;
    }

    public virtual async Task<ExtractedFiles> ExtractFilesFromArchive(string filePath, string extractPath) 
      => await ExtractFirmwareUpdateFiles(filePath, extractPath).ConfigureAwait(false);

    /// <summary>
    /// Example: online, no local update, another meter updating with InProgressUpdateKind Firmware
    /// makes flag true, so neither firmware nor options is offered. With InProgressUpdateKind Dfu,
    /// flag is false and firmware stays available.
    /// </summary>
    public override Task SetUpdateAvailability() {
      bool flag = UpdateKind.Options == InProgressUpdateKind || UpdateKind.Firmware == InProgressUpdateKind || UpdateKind.TableValues == InProgressUpdateKind;
      IsFirmwareUpdateAvailable = IsOnline && !IsUpdateInProgress && (!IsAnyMeterUpdateInProgress || !flag);
      IsOptionsUpdateAvailable = IsOnline && !IsUpdateInProgress && !IsAnyMeterUpdateInProgress;
      IsIntEtUpdateAvailable = false;
      return Task.CompletedTask;
    }

    public override async Task UpdateMeterAsync(
      string filePath,
      UpdateFileType uft,
      CancellationToken token)
    {
      string resource = Resources.GIDS_CannotBeNullOrEmpty;
      // This check runs before the try, so a missing or empty path throws to the caller instead of
      // showing the error dialog.
      bool flag = !string.IsNullOrEmpty(filePath) && File.Exists(filePath);
      if (!flag)
        throw new ArgumentNullException(nameof (filePath), resource);
      try {
        IUpdateManager updateManager = null;
        // Other file types skip straight to setting the bar to 100 and the three-second pause.
        if (UpdateFileType.CalSirenFirmware == uft) {
          LDStateFlags.IsAnyMeterUpgrading = true;
          updateManager = null;
          IsUpdateInProgress = true;
          IsUpdatePanelVisible = true;
          IsProgressIndeterminate = true;
          UpdateStage = UpdateProgressStage.UpdateStart;
          // The handler is removed in finally, so it is attached once for each call even if the
          // update fails.
          Model.UpdateProgress += new EventHandler<ProgressEventArgs>(OnUpdateProgress);
          if (DevPanelVM != null) {
            DevPanelVM.SendCloseMeterTab(this, false);
            updateManager = await DevPanelVM.UpdaterFactory.GetUpdateManagerAsync(Model.MeterType).ConfigureAwait(false);
          }
          UpdateMeter updated = new UpdateMeter(this, UpdateType.Firmware) {
            OldVersion = Model.FirmwareVersion,
            UpdateStage = UpdateStage,
            UpdateKind = UpdateKind.Dfu
          };
          // The meter is registered as updating before extraction, and its old firmware version is
          // recorded for comparison.
          await Container.AddUpdatingMeter(updated).ConfigureAwait(false);
          UpdateProgressSpeed = 9;
          ExtractedFiles extractedFiles = await GetUpdateFileFromArchiveAsync(filePath).ConfigureAwait(false);
          ExtractedFiles extractedFiles1 = extractedFiles;
          // An archive that unpacks without error but has no ".uf2.cage" entry shows the generic
          // resource message. The early return still runs the finally cleanup.
          if (!string.IsNullOrEmpty(extractedFiles1.ErrorMessage) || string.IsNullOrEmpty(extractedFiles1.UpdateOrDfuFile)) {
            await ShowUpdateError(string.IsNullOrEmpty(extractedFiles1.ErrorMessage) ? resource : extractedFiles1.ErrorMessage);
            return;
          }
          (string OldVersion, string NewVersion, string displayString) tuple = await GetFromToVersionString(extractedFiles1.SelectedFilePath).ConfigureAwait(false);
          string displayString = tuple.displayString;
          extractedFiles1.DisplayMessage = displayString;
          Extracted = extractedFiles1;
          FileNameVersion = tuple.NewVersion;
          // The model receives the decrypted file's path, not the packaged one.
          string path = CageEncrypt.DecryptCageFile(Extracted.UpdateOrDfuFile);
          JsonResponse jsonResponse = await MyModel.UpdateMeterAsync(path, uft, updateManager).ConfigureAwait(false);
          using(jsonResponse) {
            // Comparing false with the nullable Success shows an error only for an explicit
            // failure; a null response shows nothing.
            if (false == jsonResponse?.Success) {
              await ShowUpdateError(jsonResponse.ErrorMsg);
            }
          }
          IsProgressIndeterminate = false;
        }
        UpdateBar = 100;
        // Cancelling the token ends this pause with OperationCanceledException, which is silently
        // absorbed before cleanup.
        await Task.Delay(3000, token).ConfigureAwait(false);
      } catch (ArgumentNullException ex1) {
        await ShowUpdateError(ex1.ToFullExceptionString());
      } catch (OperationCanceledException) {
      } catch (Exception ex2) {
        await ShowUpdateError(ex2.ToFullExceptionString());
      } finally {
        // Cleanup clears the in-progress flags on every exit path. If the stage reached
        // RestartRequired, the container is asked to recheck its updating meters.
        await StopUpdateTimeout();
        Model.UpdateProgress -= new EventHandler<ProgressEventArgs>(OnUpdateProgress);
        IsUpdateInProgress = false;
        IsUpdatePanelVisible = false;
        LDStateFlags.IsAnyMeterUpgrading = false;
        if (UpdateProgressStage.RestartRequired == UpdateStage) {
          await Container.CheckUpdatingMeters(this).ConfigureAwait(false);
        }
      }
    }

    /// <summary>
    /// The first element is always true and the message always empty on every path. Records
    /// belonging to another view model are returned untouched.
    /// </summary>
    public override async Task<(bool, string)> EvaluateUpdateSuccess(UpdateMeter updated) {
      (bool, string) result = (true, string.Empty);
      string newLine = Environment.NewLine;
      ILDConnection connection = Model.Connection;
      if (updated.UpdateViewModel != this)
        return result;
      try {
        // A WiFi connection counts as offline here, just like an offline connection.
        bool isOffline = connection is OfflineConnection || ConnectionType.Offline == connection?.ConnectionType ||
                         ConnectionType.WiFi == connection?.ConnectionType;
        switch (updated.UpdateStage) {
          case UpdateProgressStage.DeviceAcknowledged: {
            // Once the device has acknowledged and the meter is seen offline, or was before, the
            // stage jumps to Online and HasGoneOffline stays set for later calls.
            if (isOffline || HasGoneOffline) {
              UpdateStage = UpdateProgressStage.Online;
              updated.UpdateStage = UpdateStage;
              HasGoneOffline = true;
            }
            break;
          }
          case UpdateProgressStage.RestartRequired: {
            UpdateStage = UpdateProgressStage.Completed;
            updated.UpdateStage = UpdateStage;
            IsProgressIndeterminate = false;
            IsProgressBarVisible = false;
            await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
            await Container.CheckUpdatingMeters(this).ConfigureAwait(false);
            break;
          }
          case UpdateProgressStage.Online: {
            if (isOffline) {
              UpdateMessage = Resources.GIDS_waitingForConnection;
              break;
            }
            HasGoneOffline = true;
            break;
          }
          case UpdateProgressStage.Completed: {
            result.Item2 = string.Empty;
            IsUpdateInProgress = false;
            IsUpdatePanelVisible = false;
            await StopUpdateTimeout();
            break;
          }
          // Other stages only raise the record's stage to this view model's stage, never lower it.
          default: {
            if (updated.UpdateStage < UpdateStage)
              updated.UpdateStage = UpdateStage;
            break;
          }
        }
      } catch (Exception ex) {
        ex.ToFullExceptionString();
      }
      return result;
    }

    public virtual Task<JObject> GetAboutInfo() 
      => Task.FromResult(new JObject {
        ["Serial Number"] = Model.SerialNumber,
        ["Cert Date"] = MyModel.CertDate,
        ["MFG Date"] = MyModel.MfgDate,
        ["Firmware Revision"] = Model.FirmwareVersion,
        ["Hardware Revision"] = MyModel.HardwareVersion,
        ["Model"] = MyModel.ModelName,
        ["Level"] = MyModel.Level,
        ["Freq"] = MyModel.Freq,
        ["Temp"] = MyModel.Temp,
        ["Humidity"] = MyModel.Humidity,
        ["Pressure"] = MyModel.Pressure
      });

    public override async Task<bool> ShowMultiSelectCheckForEventAsync(
      MultiSelectEvent eventType)
    {
      if (IsAuthenticated) {
        int? nullable = (int?) UserInfo?["Perm"];
        int _ = nullable.GetValueOrDefault();
      }
      // This property reads Model.Connection without a null check.
      bool isUsb = ConnectionType.USB == Model.Connection.ConnectionType;
      bool flag;
      bool flag2 = await VersionGreaterOrEqualTo(Model.FirmwareVersion, "1.110").ConfigureAwait(false);
      MultiSelectEvent multiSelectEvent = eventType;
      switch (multiSelectEvent) {
        // Entering DFU needs both firmware of at least "1.110" and a USB connection. The tooltip
        // depends only on the connection type.
        case MultiSelectEvent.EnterDfu: {
          flag = flag2 & isUsb;
          MultiSelectWarningTooltip = isUsb 
            ? Resources.GIDS_suppliedCredNotOnMeter 
            : Resources.GIDS_UnableToEnterDFUFromBLE;
          break;
        }
        default:
          flag = await base.ShowMultiSelectCheckForEventAsync(eventType).ConfigureAwait(false);
          break;
      }
      return flag;
    }

    /// <summary>
    /// Example: the first value of 1 while the stage is below DeviceAcknowledged marks
    /// acknowledgement, excludes the meter from the container and arms a bar timeout after 1.5 s. A
    /// later 50 does nothing because the stage has already advanced.
    /// </summary>
    protected override async Task UpdateBarChanged(int val) {
      if (0 < val && val < 100 && UpdateStage < UpdateProgressStage.DeviceAcknowledged) {
        UpdateStage = UpdateProgressStage.DeviceAcknowledged;
        await Container?.SetUpdateStage(this, UpdateStage);
        await Container?.ExcludeMeter(Id);
        await StopUpdateTimeout();
        await Task.Delay(TimeSpan.FromMilliseconds(1500.0)).ConfigureAwait(false);
        // When the timeout fires, vy shows TimeoutResult if it holds text.
        UpdateTimeoutSub.Disposable = Observable.Do(StartUpdateBarTimeout(), new UpdateBarTimeoutObserver<int>(this, $"{nameof(UpdateBarChanged)}: Stage = {UpdateStage}"))
          .Select(vy).Subscribe();
      }
      else if (val >= 100 && UpdateStage <= UpdateProgressStage.Online) {
        UpdateMessage = Resources.GIDS_waitingForConnection;
        Task tDelay=Task.Delay(TimeSpan.FromSeconds(5));
        await tDelay;
        await Container?.IncludeMeter(Id);
      }
    }

    /// <summary>
    /// DeviceAcknowledged is skipped because UpdateBarChanged already armed that stage's timeout.
    /// </summary>
    public override async Task OnUpdateStageChanged() {
      switch (UpdateStage) {
        case UpdateProgressStage.DeviceAcknowledged:
          break;
        case UpdateProgressStage.RestartRequired:
        case UpdateProgressStage.Online: {
          await StopUpdateTimeout();
          await Task.Delay(TimeSpan.FromMilliseconds(1500.0)).ConfigureAwait(false);
          var w = $"{nameof(OnUpdateStageChanged)}: Stage = {UpdateStage}";
          UpdateTimeoutSub.Disposable = Observable.Do(StartStageTimeout(), new UpdateBarTimeoutObserver<int>(this, w)).Select(wa)
            .Subscribe();
          break;
        }
        default: {
          // This range test relies on the order of the enum values between Offline and
          // OfflinePendingEvent. Its timeout is armed only for firmware updates.
          if (UpdateStage >= UpdateProgressStage.Offline && UpdateStage <= UpdateProgressStage.OfflinePendingEvent) {
            if (UpdateType == UpdateType.Firmware) {
              await StopUpdateTimeout();
              await Task.Delay(TimeSpan.FromMilliseconds(1500.0)).ConfigureAwait(false);
              var w = $"{nameof(OnUpdateStageChanged)}: Stage = {UpdateStage}";
              UpdateTimeoutSub.Disposable = Observable.Do(StartStageTimeout(), new StageTimeoutObserver<int>(this, w)).Select(vz).Subscribe();
            }
          } else {
            ShowUnbundleProgress = false;
          }
          break;
        }
      }
    }

    /// <summary>
    /// Repeated calls do nothing here, but base.Dispose still runs each time because it sits in
    /// finally.
    /// </summary>
    protected override void Dispose(bool disposing) {
      try {
        if (_isDisposed) return;
        if (disposing) {
          _disposables?.Dispose();
          _disposables = null;
        }

        IsDisposed = true;
      }
      finally {
        base.Dispose(disposing);
      }
    }

    /// <summary>
    /// vy, vz and wa behave identically: each shows TimeoutResult only when it is non-empty, and
    /// ignores the emitted value.
    /// </summary>
    private async Task vy(int x) {
      if (!string.IsNullOrEmpty(TimeoutResult))
        await ShowUpdateError(TimeoutResult).ConfigureAwait(false);
    }

    private async Task vz(int x) {
      if (!string.IsNullOrEmpty(TimeoutResult))
        await ShowUpdateError(TimeoutResult).ConfigureAwait(false);
    }

    private async Task wa(int x) {
      if (!string.IsNullOrEmpty(TimeoutResult))
        await ShowUpdateError(TimeoutResult).ConfigureAwait(false);
    }
  }
}
