/*
 * Presents a sound level meter to the UI as a reactive view model. Status JSON from the meter is
 * flattened into change-notifying properties, and meter and PC clock values are formatted through
 * NodaTime time zones. Run-state requests reach the model only when the state would change.
 * Firmware, options and IntEt updates follow one flow: a method picks a file, UpdateMeterAsync
 * validates it, asks the user, stops the meter if needed and hands the file to an update manager
 * while the meter is offline, then clears the shared progress flags. EvaluateUpdateSuccess later
 * moves the updating-meter record from Update to Store to Completed as the connection goes offline
 * and comes back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Threading.Tasks;
using System.Reactive;
using System.Reactive.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Models;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.Utilities;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LDViewModelsStd.Base;
using BrireTo.SDK.LDViewModelsStd.ViewModels.Dialogs;
using Newtonsoft.Json.Linq;
using NodaTime;
using ReactiveUI;
using LDConstants = BrireTo.SDK.LorvaDex.Core.SlmConstants;

namespace BrireTo.SDK.LDViewModelsStd.ViewModels
{
    /// <summary>
    /// Abstract base for SLM meter view models. Derived types supply the meter-specific pieces,
    /// while this class handles status parsing, clock formatting, run-state changes and the update
    /// sequences.
    /// </summary>
    public abstract class SlmMeterViewModel : MeterViewModelBase, ISlmMeterViewModel
    {
        /// <summary>
        /// Started in the constructor and exposed through Initialization. It finishes only after
        /// the base initialization and the activation hook registration have both finished.
        /// </summary>
        private readonly Task _initialization;
        private float _batVolt;
        private float _extVolt;
        private float _lPeak;
        private float _spl;
        private float _temp;
        private bool _isPasswordRequired;
        private int _eventNum;
        private UInt64 _eventTime;
        private float _eventLevel;
        private UInt64 _meterTime;
        private string _preamp;
        private LockMode _lockMode;
        private InstrumentMode _mode;
        private UInt32 _freeMem;
        private UInt32 _totalMem;
        private UInt32 _timeRemain;
        /// <summary>
        /// Created in the constructor and disposed in Dispose(true). It is separate from the
        /// per-activation sets that ReactiveUI passes to OnActivated.
        /// </summary>
        private CompositeDisposable _disposables;
        private int _activatedCount;

        /// <summary>
        /// Lets callers await construction-time work, including the base class initialization,
        /// before they use the view model.
        /// </summary>
        public override Task Initialization => _initialization;

        /// <summary>
        /// Waits for the base initialization before calling WhenActivated, so activation handling
        /// is registered only on a fully initialized base. After that, each activation runs
        /// OnActivated with that activation's disposable set, which ReactiveUI disposes on
        /// deactivation.
        /// </summary>
        private async Task InitializeAsync()
        {
            await base.Initialization;
            this.WhenActivated(async (CompositeDisposable d) =>
            {
                await OnActivated(d);
            });
        }

        /// <summary>
        /// With a null container, every Container?. call in the update methods is skipped.
        /// Confirmation prompts then evaluate to false and no update manager is fetched.
        /// </summary>
        public SlmMeterViewModel(IMeterModel model)
            : this(model, null) { }

        public SlmMeterViewModel(IMeterModel model, IDeviceContainer container)
            : base(model, container)
        {
            // Assigned before InitializeAsync starts, so the field already exists if activation
            // runs early.
            _disposables = new CompositeDisposable();
            // Started without awaiting; the task is kept so callers can observe completion or
            // failure through Initialization.
            _initialization = InitializeAsync();
        }

        /// <summary>
        /// Ties a deactivation callback to the activation's disposable set so it runs when the view
        /// deactivates. Any exception raised while registering is caught and not rethrown, and a
        /// completed task is always returned.
        /// </summary>
        private Task OnActivated(CompositeDisposable d)
        {
            try
            {
                Disposable.Create(() =>
                {
                }
                )
            .DisposeWith(d);
            }
            catch (Exception e)
            {
                string msg = e.Message;
            }
            return Task.CompletedTask;
        }

        #region Properties

        /// <summary>
        /// Each property below stores its value through RaiseAndSetIfChanged. A change notification
        /// is therefore raised only when the new value differs from the stored one, so repeated
        /// identical status updates stay quiet.
        /// </summary>
        public float BatteryVoltage
        {
            get => _batVolt;
            set => this.RaiseAndSetIfChanged(ref _batVolt, value);
        }

        public float ExternalVoltage
        {
            get => _extVolt;
            set => this.RaiseAndSetIfChanged(ref _extVolt, value);
        }

        public float LPeak
        {
            get => _lPeak;
            set => this.RaiseAndSetIfChanged(ref _lPeak, value);
        }

        public float SoundPressureLevel
        {
            get => _spl;
            set => this.RaiseAndSetIfChanged(ref _spl, value);
        }

        public float Temperature
        {
            get => _temp;
            set => this.RaiseAndSetIfChanged(ref _temp, value);
        }

        public bool IsPasswordRequired
        {
            get => _isPasswordRequired;
            set => this.RaiseAndSetIfChanged(ref _isPasswordRequired, value);
        }

        public int EventNumber
        {
            get => _eventNum;
            set => this.RaiseAndSetIfChanged(ref _eventNum, value);
        }

        public UInt64 EventTime
        {
            get => _eventTime;
            set => this.RaiseAndSetIfChanged(ref _eventTime, value);
        }

        public float EventLevel
        {
            get => _eventLevel;
            set => this.RaiseAndSetIfChanged(ref _eventLevel, value);
        }

        public UInt64 MeterTime
        {
            get => _meterTime;
            set => this.RaiseAndSetIfChanged(ref _meterTime, value);
        }

        public string Preamp
        {
            get => _preamp;
            set => this.RaiseAndSetIfChanged(ref _preamp, value);
        }

        public LockMode LockMode
        {
            get => _lockMode;
            set => this.RaiseAndSetIfChanged(ref _lockMode, value);
        }

        public InstrumentMode MeterMode
        {
            get => _mode;
            set => this.RaiseAndSetIfChanged(ref _mode, value);
        }

        public UInt32 FreeMemory
        {
            get => _freeMem;
            set => this.RaiseAndSetIfChanged(ref _freeMem, value);
        }

        public UInt32 TotalMemory
        {
            get => _totalMem;
            set => this.RaiseAndSetIfChanged(ref _totalMem, value);
        }

        public UInt32 TimeRemaining
        {
            get => _timeRemain;
            set => this.RaiseAndSetIfChanged(ref _timeRemain, value);
        }

        /// <summary>
        /// Null when the model does not implement ISlmMeterModel, so callers must check before use.
        /// </summary>
        public ISlmMeterModel MyModel => Model as ISlmMeterModel;

        #endregion

        #region Services

        /// <summary>
        /// Accepts either a wrapper holding a "status" or "Status" object or a bare status object.
        /// Keys are lowercased, so "tvSec" and "TVSEC" match the same case. Example:
        /// {"status":{"tvSec":100,"tvUsec":5,"fSpl":60.2}} calls SetTimeProperties(100, 5), skips
        /// tvUsec, and passes fSpl to ExtractJsonProperty, which sets SoundPressureLevel to 60.2. A
        /// null argument does nothing.
        /// </summary>
        public override async Task ParseJson(JObject json)
        {
            if (json != null)
            {
                // Parsing the serialized text builds an independent copy, so the caller's object
                // is not touched while it is walked.
                var root = JObject.Parse(json.ToString());
                // Falls back to the root itself when neither wrapper key is present. If the chosen
                // token is not a JSON object, the cast throws.
                JObject statusObj = (JObject)(root["status"] ?? root["Status"] ?? root as JToken);
                if (statusObj != null)
                {
                    foreach (var pair in statusObj)
                    {
                        switch (pair.Key.ToLower())
                        {
                            // The key match ignores case, but the companion microseconds lookup
                            // uses the exact name "tvUsec". That value must be present and
                            // numeric, or the UInt32 conversion throws.
                            case "tvsec":
                                await SetTimeProperties((UInt32)pair.Value, (UInt32)statusObj["tvUsec"]);
                                break;
                            case "tv_sec":
                                await SetTimeProperties((UInt32)pair.Value, (UInt32)statusObj["tv_usec"]);
                                break;
                            // Microsecond keys are consumed together with their seconds key above,
                            // so they are skipped here to keep them out of the generic handler.
                            case "tvusec":
                            case "tv_usec":
                                break;
                            default:
                                await ExtractJsonProperty(pair);
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Formats both clocks for the given meter time and stores the strings and the raw seconds.
        /// When the meter time is rejected, the two formatted strings become empty.
        /// </summary>
        private async Task SetTimeProperties(UInt32 seconds, UInt32 microseconds)
        {
            (string pcTime, string meterTime) = await GetPcMeterStatusDateTime(seconds, microseconds);
            FormattedPcTime = pcTime;
            FormattedMeterTime = meterTime;
            MeterEpoch = seconds;
        }

        /// <summary>
        /// Maps each property to several key spellings, matched after lowercasing. Each cast throws
        /// when the JSON value cannot be converted, and the exception propagates to ParseJson's
        /// caller. Keys not listed fall through to the base class.
        /// </summary>
        public override async Task ExtractJsonProperty(KeyValuePair<string, JToken> pair)
        {
            switch (pair.Key.ToLower())
            {
                case "batvolt":
                case "fbatvolt":
                    BatteryVoltage = (float)pair.Value;
                    break;
                case "extvolt":
                case "fextvolt":
                    ExternalVoltage = (float)pair.Value;
                    break;
                case "peak":
                case "fpeak":
                    LPeak = (float)pair.Value;
                    break;
                case "spl":
                case "fspl":
                    SoundPressureLevel = (float)pair.Value;
                    break;
                case "temp":
                case "ftemperature":
                    Temperature = (float)pair.Value;
                    break;
                case "eventnum":
                case "neventnum":
                    EventNumber = (int)pair.Value;
                    break;
                case "eventtime":
                case "neventtime":
                    EventTime = (UInt64)pair.Value;
                    break;
                case "eventlevel":
                case "feventlevel":
                    EventLevel = (float)pair.Value;
                    break;
                case "mode":
                case "nmode":
                    // The conversion goes through int, so any integer is accepted, including
                    // values with no named InstrumentMode member. For example, "nMode":2 stores
                    // (InstrumentMode)2.
                    MeterMode = (InstrumentMode)(int)pair.Value;
                    break;
                case "lockmode":
                    LockMode = (LockMode)(int)pair.Value;
                    break;
                case "passreq":
                    // Any nonzero integer counts as required: 0 gives false, while 1 or -1 give
                    // true.
                    IsPasswordRequired = (0 == (int)pair.Value) ? false : true;
                    break;
                case "freemem":
                case "free_mem_kb":
                    FreeMemory = (UInt32)pair.Value;
                    break;
                case "totalmem":
                case "total_mem_kb":
                    TotalMemory = (UInt32)pair.Value;
                    break;
                case "timeremaining":
                    TimeRemaining = (UInt32)pair.Value;
                    break;
                case "preamp":
                case "spreamp":
                    // A string token yields its text; an object or array token yields its JSON
                    // text.
                    Preamp = pair.Value.ToString();
                    break;
                // Recognized so that it is ignored here rather than passed to the base handler.
                case "preampdata":
                    break;
                default:
                    await base.ExtractJsonProperty(pair);
                    break;
            }
        }

        /// <summary>
        /// Returns (PC time, meter time) as formatted strings. Both stay empty unless the meter
        /// seconds pass the two range checks below. The meter's Unix time is treated as a local
        /// time in the meter's zone, and the PC time in the system zone, and both are formatted
        /// with the same pattern.
        /// </summary>
        public override Task<Tuple<string, string>> GetPcMeterStatusDateTime(uint secs, uint usecs)
        {
            // if meter does not have a valid time, return an empty string to be provided by the caller
            string PcTime = string.Empty;
            string MeterTime = string.Empty;
            var meterZone = string.Empty;
            // These defaults are overwritten by GetMeterZoneInfo, which writes 0 when the meter
            // provides no correction values.
            int offsetHours = -6;
            int offsetMinutes = 0;
            // The returned task is not awaited. The method body runs synchronously, so the ref
            // values are already assigned when the call returns.
            GetMeterZoneInfo(ref meterZone, ref offsetHours, ref offsetMinutes);

            // For 831C meters the extra " x" pattern field is appended, so their strings carry one
            // more field than those of other models.
            var format = LDConstants.DefaultStatusDateTimeFormat;
            if (Model.Is831C)
                format += " x";

            // check for valid meter time
            if (secs > 946684800)
            {
                // Seconds inside this closed window are also rejected. For example, secs =
                // 1483210000 lies between the two bounds, so both strings come back empty.
                if (secs < 1483203600 || secs > 1483228800)//may not include Sy2k rollover dates
                {
                    // InZoneLeniently resolves a local time that falls in a DST gap by shifting it
                    // forward, and an ambiguous local time to the earlier instant, so no exception
                    // is raised at transitions.
                    var localTime = LocalDateTime.FromDateTime(TaldeFen.GetUnixTimeAsDateTime(secs, usecs));
                    // GetZoneOrNull returns null for an unknown zone ID, and the PC's system zone
                    // is used in that case.
                    var meterTz = DateTimeZoneProviders.Tzdb.GetZoneOrNull(meterZone) ?? DateTimeZoneProviders.Tzdb.GetSystemDefault();
                    var zonedMeterDateTime = localTime.InZoneLeniently(meterTz);

                    var localPcTime = LocalDateTime.FromDateTime(Model.PcTime);

                    var pcDateTimeZone = DateTimeZoneProviders.Tzdb.GetSystemDefault();

                    var zonedPcDateTime = localPcTime.InZoneLeniently(pcDateTimeZone);

                    // Both IANA IDs are mapped to Windows zone IDs. Only the meter's result is
                    // stored, and MeterWinZoneId is written only when the value changes.
                    string meterWinZone = TimeZoneUtil.IanaToWindowsZoneId(meterTz.Id);
                    string pcWinZone = TimeZoneUtil.IanaToWindowsZoneId(pcDateTimeZone.Id);

                    if(meterWinZone != MeterWinZoneId)
                    {
                        MeterWinZoneId = meterWinZone;
                    }

                    DateTime dtp = zonedPcDateTime.ToDateTimeUtc();
                    DateTime dtm = zonedMeterDateTime.ToDateTimeUtc();

                    // The invariant culture keeps digits and separators the same whatever the PC's
                    // regional settings are.
                    MeterTime = zonedMeterDateTime.ToString(format, CultureInfo.InvariantCulture);
                    PcTime = zonedPcDateTime.ToString(format, CultureInfo.InvariantCulture);
                }
            }
            return Task.FromResult(new Tuple<string, string>(PcTime, MeterTime));
        }

        /// <summary>
        /// The integer is cast to RunState without checking. A value with no matching case in
        /// SetRunStateAsync leaves the default successful response untouched, so its JSON is
        /// returned without any call to the meter.
        /// </summary>
        public override async Task<JObject> SetRunState(int runState)
        {
            JObject json = new JObject();
            var response = await SetRunStateAsync((RunState)runState);
            return response.Json;
        }

        /// <summary>
        /// Calls the model only for a real transition, starting from a successful default. Running
        /// and Stopped are skipped when already current. Paused is sent only from Running; for
        /// example, Stopped to Paused makes no call and reports success.
        /// </summary>
        public override async Task<JsonResponse> SetRunStateAsync(RunState state)
        {
            JsonResponse ret = new JsonResponse {Success = true};
            var currentState = Model.MeterRunState;
            switch (state)
            {
                case RunState.Running:
                    if (RunState.Running != currentState)
                    {
                        ret = await Model.RunAsync();
                    }
                    break;
                case RunState.Stopped:
                    if (RunState.Stopped != currentState)
                    {
                        ret = await Model.StopAsync();
                    }
                    break;
                case RunState.Paused:
                    if (RunState.Running == currentState)
                    {
                        ret = await Model.PauseAsync();
                    }
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Does nothing when CheckIsAnyUpgradeInProgress reports an upgrade, and returns an empty
        /// observable that completes without a value. When no file is chosen, it clears the flags
        /// and emits one Unit. Otherwise UpdateMeterAsync is called at once, so the update starts
        /// before anyone subscribes.
        /// </summary>
        public override IObservable<Unit> OnFirmwareUpdate()
        {
            IObservable<Unit> update = Observable.Empty<Unit>();
            if (!CheckIsAnyUpgradeInProgress())
            {
                // Set before the file is chosen, so another firmware request made meanwhile finds
                // an upgrade already in progress.
                LDStateFlags.IsAnyMeterUpgrading = true;
                UpdateCts = new CancellationTokenSource();
                ResetProgress();
                IsUpdateInProgress = true;
                UpdateStage = UpdateProgressStage.Initialization;
                UpdateView = UpdateProgressView.SimpleProgress;
                // The default comes from the "Firmware" folder beside the assembly.
                // ChooseUpdateFile receives the file type and that default, and its result
                // replaces it; an empty or null result ends the request.
                UpdateFilePath = GetLatestFirmwareUpdateFilePath();
                UpdateFileType uft = FileTypes.GetFileType(Model.MeterType, UpdateType.Firmware);
                UpdateFilePath = ChooseUpdateFile(uft, UpdateFilePath);
                if (string.IsNullOrEmpty(UpdateFilePath))
                {
                    IsUpdateInProgress = false;
                    IsUpdatePanelVisible = false;
                    LDStateFlags.IsAnyMeterUpgrading = false;
                    update = Observable.Return(Unit.Default);
                }
                else
                {
                    update = UpdateMeterAsync(UpdateFilePath, uft, UpdateCts.Token).ToObservable();
                }
            }
            return update;
        }

        /// <summary>
        /// Same flow as the firmware update, except that it neither calls
        /// CheckIsAnyUpgradeInProgress nor sets the global flag before starting. The flag is still
        /// cleared when no file is chosen.
        /// </summary>
        public override IObservable<Unit> OnOptionsUpdate()
        {
            UpdateCts = new CancellationTokenSource();
            ResetProgress();
            IsUpdateInProgress = true;
            UpdateStage = UpdateProgressStage.Initialization;
            UpdateView = UpdateProgressView.SimpleProgress;
            UpdateFilePath = GetLatestOptionsUpdateFilePath();
            IObservable<Unit> update;
            UpdateFileType uft = FileTypes.GetFileType(Model.MeterType, UpdateType.Options);
            UpdateFilePath = ChooseUpdateFile(uft, UpdateFilePath);
            if (string.IsNullOrEmpty(UpdateFilePath))
            {
                IsUpdateInProgress = false;
                IsUpdatePanelVisible = false;
                LDStateFlags.IsAnyMeterUpgrading = false;
                update = Observable.Return(Unit.Default);
            }
            else
            {
                update = UpdateMeterAsync(UpdateFilePath, uft, UpdateCts.Token).ToObservable();
            }
            return update;
        }

        /// <summary>
        /// Same flow as the options update, using the IntEt file type and the IntEt search path.
        /// The initial Empty value is replaced on both branches.
        /// </summary>
        public override IObservable<Unit> OnIntEtUpdate()
        {
            IObservable<Unit> update = Observable.Empty<Unit>();
            UpdateCts = new CancellationTokenSource();
            ResetProgress();
            IsUpdateInProgress = true;
            UpdateStage = UpdateProgressStage.Initialization;
            UpdateView = UpdateProgressView.SimpleProgress;
            UpdateFilePath = GetLatestIntEtUpdateFilePath();
            UpdateFileType uft = FileTypes.GetFileType(Model.MeterType, UpdateType.IntEt);
            UpdateFilePath = ChooseUpdateFile(uft, UpdateFilePath);
            if (string.IsNullOrEmpty(UpdateFilePath))
            {
                IsUpdateInProgress = false;
                IsUpdatePanelVisible = false;
                LDStateFlags.IsAnyMeterUpgrading = false;
                update = Observable.Return(Unit.Default);
            }
            else
            {
                update = UpdateMeterAsync(UpdateFilePath, uft, UpdateCts.Token).ToObservable();
            }
            return update;
        }

        /// <summary>
        /// Runs one update for a file that exists. Firmware for 831 or LxT is checked for model and
        /// flash compatibility, then the user confirms and the meter is stopped if needed. The
        /// meter is then taken offline, excluded and handed to the model's update manager. Cleanup
        /// restores the flags on every path except a missing file, which throws
        /// ArgumentNullException after clearing them. ArgumentNullException raised inside the
        /// transfer is rethrown after cleanup; other transfer errors are dropped.
        /// </summary>
        public override async Task UpdateMeterAsync(string filePath, UpdateFileType uft, CancellationToken token)
        {

            JsonResponse jr = new JsonResponse();
            string msg = "Cannot be null or empty!";
            // A non-empty path to a file that does not exist is treated the same as a null path
            // and also throws below.
            bool doIt = !string.IsNullOrEmpty(filePath) && File.Exists(filePath);
            if(doIt)
            {
                bool valid = true;
                // Only these two firmware types are checked against the ROM header. Other types go
                // straight to the confirmation steps.
                if((UpdateFileType.M831Firmware == uft) || (UpdateFileType.LxTFirmware == uft))
                {
                    valid = await ValidateMeterRomCompatibilityAsync(filePath, uft);
                    if(!valid)
                    {
                        // The user is warned and valid stays false, so every later step is skipped
                        // and the else branch at the end resets the progress.
                        var res = await ShowWarningMessageAsync(MimeMex.Properties.Resources.GIDS_INFO, MimeMex.Properties.Resources.GIDS_IncompatibleFirmwareFile, LDMessageBoxButton.OK);
                    }
                    else
                    {
                        // Checked only after the model check passes, so at most one warning
                        // appears.
                        valid = await ValidateVersionVersesFlashTypeAsync(filePath);
                        if(!valid)
                        {
                            var res = await ShowWarningMessageAsync(MimeMex.Properties.Resources.GIDS_INFO, MimeMex.Properties.Resources.GIDS_InvlaidFirmwareForSD2Flash, LDMessageBoxButton.OK);
                        }
                    }
                }
                // IntEt files skip this modal dialog and use the container prompt below instead. A
                // null dialog result, such as a dialog closed without a choice, counts as
                // declined.
                if(valid && uft != UpdateFileType.IntEtFirmware)
                {
                    bool? result = await DialogService.InvokeCustom(new UpdateLegacySlmDialogViewModel(this) { IsModal = true }, null);
                    valid = result ?? false;
                }

                if(valid)
                {
                    if(uft == UpdateFileType.IntEtFirmware)
                    {
                        // IntEt updates always ask for confirmation. Without a container, valid
                        // becomes false and the update is abandoned.
                        valid = Container?.ShowConfirmUpdateStopsMeter(MimeMex.Properties.Resources.GIDS_intEtUpdateYesNo) ?? false;
                    }
                    else
                    {
                        // check current meter state and prompt before updating if run state is not set to store or stop
                        if(!CheckValidUpdateRunState())
                        {
                            // If the user declines or there is no container, the update is
                            // abandoned and the meter keeps its current run state.
                            valid = Container?.ShowConfirmUpdateStopsMeter(MimeMex.Properties.Resources.GIDS_stopStoreRebootYesNo) ?? false;
                            if(valid)
                            {
                                // Awaited, so the stop request finishes before any update work
                                // starts.
                                await SetRunState((int)RunState.Stopped);
                            }
                        }
                    }
                }

                if(valid)
                {
                    // Holds an exception caught by the outer handler so it can be rethrown only
                    // after the cleanup below has run.
                    object ex = null;
                    try
                    {
                        IUpdateManager updateManager = null;
                        UpdateProgressMessage = MimeMex.Properties.Resources.GIDS_waitingForReboot;
                        UpdateProgressVisibility = false;
                        IsUpdateInProgress = true;
                        IsUpdatePanelVisible = true;
                        // Attached here and detached in the cleanup after the outer catch, so the
                        // handler is removed whether or not the transfer succeeds.
                        Model.UpdateProgress += OnUpdateProgress;
                        // Broadcast through the MvvmLight default messenger, with this view model
                        // as the payload, to any registered recipient.
                        Messenger.Default.Send<MessagePayload>(new MessagePayload("CloseMeterTabQuietly", this));
                        await Task.Delay(1000);
                        try
                        {
                            if(Container != null)
                            {
                                // After ConfigureAwait(false) the rest of this block may continue
                                // on a thread-pool thread, so the property changes that follow can
                                // be raised off the UI thread.
                                updateManager = await Container.UpdaterFactory.GetUpdateManagerAsync(Model.MeterType).ConfigureAwait(false);
                            }
                            // A null manager, whether from no container or none for this meter
                            // type, skips straight to cleanup without reporting an error.
                            if(updateManager != null)
                            {
                                UpdateStage = UpdateProgressStage.Update;
                                UpdateType ut = FileTypes.GetUpdateType(uft);
                                HasGoneOffline = false;
                                // The record is registered with the container so that
                                // EvaluateUpdateSuccess can later advance its UpdateStage.
                                UpdateMeter updated = await UpdateMeter.FactoryCreateAsync(this, ut).ConfigureAwait(false);
                                updated.UpdateStage = UpdateStage;
                                // Container is non-null here, because a manager can only have been
                                // obtained through it.
                                await (Container?.AddUpdatingMeter(updated));
                                await (Container?.SetToOffline(this, true));
                                await (Container?.ExcludeMeter(Id));
                                await Task.Delay(3000);
                                // Models that do not implement IUseUpdateManager skip the
                                // transfer. The meter has still been registered as updating and
                                // set offline.
                                if(Model is IUseUpdateManager impl)
                                {
                                    UpdateProgressMessage = MimeMex.Properties.Resources.GIDS_UpdateInProgress;
                                    jr = await impl.UpdateMeterAsync(filePath, uft, updateManager).ConfigureAwait(false);
                                    UpdateProgressMessage = MimeMex.Properties.Resources.GIDS_waitingForConnection;
                                    // A failed response is shown as a warning with no title. The
                                    // method still continues to the normal cleanup.
                                    if(!jr.Success)
                                    {
                                        var res = await ShowWarningMessageAsync(null, jr.ErrorMsg, LDMessageBoxButton.OK);
                                    }
                                }
                            }
                            updateManager = null;
                        }
                        catch(ArgumentNullException)
                        {
                            // Only ArgumentNullException escapes to the outer catch, where it is
                            // stored and rethrown after cleanup.
                            throw;
                        }
                        catch(Exception e)
                        {
                            // Any other exception is discarded, and cleanup proceeds as if the
                            // transfer had ended normally.
                            _ = e.Message;
                        }
                    }
                    catch(Exception x)
                    {
                        ex = x;
                    }
                    // Reverses ExcludeMeter. Without a container, a completed task is awaited
                    // instead.
                    await (Container?.IncludeMeter(Id) ?? Task.CompletedTask);
                    Model.UpdateProgress -= OnUpdateProgress;
                    IsUpdateInProgress = false;
                    IsUpdatePanelVisible = false;
                    LDStateFlags.IsAnyMeterUpgrading = false;
                    if(ex != null)
                    {
                        // ExceptionDispatchInfo rethrows the stored exception with its original
                        // stack trace, after the flags have been reset.
                        ExceptionDispatchInfo.Capture((Exception)ex).Throw();
                    }
                }
                else
                {
                    // Reached when validation failed or the user declined. Progress and flags are
                    // reset without throwing.
                    ResetProgress();
                    IsUpdateInProgress = false;
                    IsUpdatePanelVisible = false;
                    LDStateFlags.IsAnyMeterUpgrading = false;
                }
            }
            else
            {
                IsUpdateInProgress = false;
                IsUpdatePanelVisible = false;
                LDStateFlags.IsAnyMeterUpgrading = false;
                throw new ArgumentNullException(nameof(filePath), msg);
            }
        }

        /// <summary>
        /// Runs the same transfer as UpdateMeterAsync without header checks or confirmation
        /// prompts. Unlike UpdateMeterAsync, it keeps every transfer exception. On success it marks
        /// the stage Completed and reports it to the container. After a 500 ms pause it asks the
        /// container to check its updating meters, then rethrows any stored exception.
        /// </summary>
        public override async Task KeyGenOptionUpdateAsync(string filePath, UpdateFileType uft, CancellationToken token = default)
        {
            JsonResponse jr = new JsonResponse();
            string msg = "Cannot be null or empty!";
            bool doIt = !string.IsNullOrEmpty(filePath) && File.Exists(filePath);
            if (doIt)
            {
                // check current meter state and update and store option file if not in store or stop run state
                if (!CheckValidUpdateRunState())
                {
                    // The meter is stopped without asking the user, and the stop finishes before
                    // the transfer starts.
                    await SetRunState((int)RunState.Stopped);
                }

                if (doIt)
                {
                    object ex = null;
                    try
                    {
                        IUpdateManager updateManager = null;
                        UpdateProgressMessage = MimeMex.Properties.Resources.GIDS_waitingForReboot;
                        UpdateProgressVisibility = false;
                        IsUpdateInProgress = true;
                        IsUpdatePanelVisible = true;
                        Model.UpdateProgress += OnUpdateProgress;
                        Messenger.Default.Send<MessagePayload>(new MessagePayload("CloseMeterTabQuietly", this));
                        await Task.Delay(1000);
                        try
                        {
                            if (Container != null)
                            {
                                updateManager = await Container.UpdaterFactory.GetUpdateManagerAsync(Model.MeterType).ConfigureAwait(false);
                            }
                            if (updateManager != null)
                            {
                                UpdateStage = UpdateProgressStage.Update;
                                UpdateType ut = FileTypes.GetUpdateType(uft);
                                HasGoneOffline = false;
                                UpdateMeter updated = await UpdateMeter.FactoryCreateAsync(this, ut).ConfigureAwait(false);
                                updated.UpdateStage = UpdateStage;
                                await (Container?.AddUpdatingMeter(updated));
                                await (Container?.SetToOffline(this, true));
                                await (Container?.ExcludeMeter(Id));
                                await Task.Delay(3000);
                                if (Model is IUseUpdateManager impl)
                                {
                                    UpdateProgressMessage = MimeMex.Properties.Resources.GIDS_UpdateInProgress;
                                    jr = await impl.UpdateMeterAsync(filePath, uft, updateManager).ConfigureAwait(false);
                                    UpdateProgressMessage = MimeMex.Properties.Resources.GIDS_waitingForConnection;
                                }
                            }
                            updateManager = null;
                        }
                        catch (ArgumentNullException)
                        {
                            // Passes to the outer catch, which stores it in the same way as the
                            // general handler below.
                            throw;
                        }
                        catch (Exception e)
                        {
                            // Update failures are kept and re-thrown after cleanup, and the
                            // stage is then not marked Completed below.
                            ex = e;
                        }
                    }
                    catch (Exception x)
                    {
                        ex = x;
                    }
                    await (Container?.IncludeMeter(Id) ?? Task.CompletedTask);
                    Model.UpdateProgress -= OnUpdateProgress;
                    IsUpdateInProgress = false;
                    IsUpdatePanelVisible = false;
                    LDStateFlags.IsAnyMeterUpgrading = false;

                    // Completed is recorded only on success; after a failure the stage stays at
                    // its earlier value.
                    if (ex == null)
                    {
                        UpdateStage = UpdateProgressStage.Completed;
                        await (Container?.SetUpdateStage(this, UpdateStage) ?? Task.CompletedTask);
                    }
                    await Task.Delay(500);
                    // Runs on both success and failure, before any stored exception is rethrown.
                    await (Container?.CheckUpdatingMeters(this) ?? Task.CompletedTask);

                    if (ex != null)
                    {
                        ExceptionDispatchInfo.Capture((Exception)ex).Throw();
                    }
                }
                else
                {
                    IsUpdateInProgress = false;
                    IsUpdatePanelVisible = false;
                    LDStateFlags.IsAnyMeterUpgrading = false;
                }
            }
            else
            {
                IsUpdateInProgress = false;
                IsUpdatePanelVisible = false;
                LDStateFlags.IsAnyMeterUpgrading = false;
                throw new ArgumentNullException(nameof(filePath), msg);
            }
        }

        /// <summary>
        /// Advances the stage of the given update record. It only acts when the record belongs to
        /// this view model; otherwise it returns an empty string. Update plus an offline connection
        /// moves to Store. Store plus a live connection after going offline moves to Completed and
        /// builds the summary text. The summary is empty in every other case, including when an
        /// exception is caught.
        /// </summary>
        public override async Task<string> EvaluateUpdateSuccess(UpdateMeter updated)
        {
            string summary = string.Empty;
            if (updated.UpdateViewModel == this)
            {
                try
                {
                    // Also false when Model is null, so the offline-only branches are skipped in
                    // that case.
                    bool isOfflineConn = Model?.Connection is OfflineConnection;

                    switch (updated.UpdateStage)
                    {
                        case UpdateProgressStage.Completed:
                            IsUpdatePanelVisible = false;
                            break;
                        case UpdateProgressStage.Update:
                            // Both stages are set together so the record and this view model agree
                            // on the stage.
                            if (isOfflineConn) // still in offline mode with no message from meter
                            {
                                UpdateStage = UpdateProgressStage.Store;
                                updated.UpdateStage = UpdateStage;
                                // this flag helps us to know when we are back online after the update process
                                HasGoneOffline = true;
                            }
                            // else leave UpdateStage as is until we leave offline mode and return to comm mode
                            break;
                        case UpdateProgressStage.Store:
                            if (isOfflineConn)
                            {
                                // in offline mode
                                UpdateProgressMessage = MimeMex.Properties.Resources.GIDS_waitingForConnection;
                            }
                            else if (HasGoneOffline)
                            {
                                // For the Fc update type the status refresh, the summary and the
                                // flag clearing are skipped, and only the stage moves to
                                // Completed.
                                if (UpdateType.Fc != updated.UpdateType)
                                {
                                    // when update type is FC, the gui update will take care of updating status
                                    await Model.RefreshStatus(StatusInfo.UI);

                                    var flags = await Model.CheckUpdateStatusFlagsAsync();
                                    // The summary combines the model key with the flags reported
                                    // after the refresh.
                                    summary = string.Format(MimeMex.Properties.Resources.GIDS_UPDATE_COMPLETE, Model.ModelKey, flags);
                                    uint mask = 0x3C000000;
                                    await Model.ClearErrorFlagsAsync(mask);
                                }

                                // meter is available, 
                                // so tell the global UpdateProgressMgr/queue that this meter is done
                                UpdateView = UpdateProgressView.SuccessButtons;
                                UpdateStage = UpdateProgressStage.Completed;
                                updated.UpdateStage = UpdateStage;
                            }
                            break;
                        default:
                            // Enum values compare by their numeric order, so a record that is
                            // behind catches up to this view model's stage and is never moved
                            // backwards.
                            if (updated.UpdateStage < UpdateStage)
                            {
                                updated.UpdateStage = UpdateStage;
                            }
                            break;
                    }
                }
                catch (Exception e)
                {
                    // The exception is formatted and discarded, and whatever summary was built
                    // before it is returned.
                    _ = e.ToFullExceptionString();
                }
            }
            return summary;
        }


        public override Task<JArray> GetDataFileList()
        {
            return Model.GetDataFileList();
        }

        public async Task EndDownload()
        {
            // Passes 0 to the model and waits for it to finish.
            bool ok = await Model.EndDownload(0);
        }

        public override string GetLatestFirmwareUpdateFilePath()
        {
            string sUpdateFilePath = string.Empty;
            // Uses the "Firmware" folder beside the executing assembly and matches any .rom file;
            // GetUpdateFilePath chooses among the matches.
            string sPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Firmware");
            string sSearchPattern = "*.rom";
            return GetUpdateFilePath(sPath, sSearchPattern);
        }

        /// <summary>
        /// OptUP Update
        /// </summary>
        public override string GetLatestOptionsUpdateFilePath()
        {
            string sUpdateFilePath = string.Empty;
            // Looks on the current user's desktop for .opt files.
            string sPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            string sSearchPattern = "*.opt";
            return GetUpdateFilePath(sPath, sSearchPattern);
        }

        /// <summary>
        /// IntEt Update
        /// </summary>
        public override string GetLatestIntEtUpdateFilePath()
        {
            string sUpdateFilePath = string.Empty;
            // The parts are joined with a literal backslash rather than Path.Combine, so the path
            // uses the Windows separator.
            string sPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + "Firmware";
            // The pattern has no extension, so any file name beginning with this prefix matches.
            string sSearchPattern = "831-INT-ET*";
            return GetUpdateFilePath(sPath, sSearchPattern);
        }

        /// <summary>
        /// Reads the first line of the first file in the zip and expects a "FWCv3:" or "FWCv2:"
        /// header. The text after the first colon, lowercased, must contain the model tag. For
        /// example, "FWCv3: 2.401 831" with M831Firmware gives "2.401 831", which contains "831",
        /// so the result is true. Other file types look for the literal "invalid". Any failure
        /// gives false.
        /// </summary>
        public virtual async Task<bool> ValidateMeterRomCompatibilityAsync(string filePath, UpdateFileType uft)
        {
            bool ret = false;
            try
            {
                string line = await ReadFirstLineAsync(filePath);
                // Only the text between the first and second colon is checked, so anything after a
                // second colon is ignored.
                string[] tokens = line.Split(':');
                string meter = string.Empty;
                if (tokens != null && tokens.Length > 1)
                {
                    if(("FWCv3" == tokens?[0]) || ("FWCv2" == tokens?[0]))
                    {
                        line = tokens[1].Trim();
                        switch (uft)
                        {
                            case UpdateFileType.M831Firmware:
                                meter = @"831";
                                break;
                            case UpdateFileType.LxTFirmware:
                                meter = @"lxt";
                                break;
                            default:
                                meter = @"invalid";
                                break;
                        }
                        // An empty file makes the read return null, Split then throws, and the
                        // catch leaves the result false.
                        ret = line.ToLower().Contains(meter);
                    }
                }
            }
            catch(Exception e)
            {
                string msg = e.ToFullExceptionString();
            }
            return ret;
        }

        /// <summary>
        /// Returns true unless the model reports SD2 flash. In that case the header must be FWCv3
        /// and its leading version must be at least FlashSD2MinVersion, so an FWCv2 file is
        /// rejected.
        /// </summary>
        public virtual async Task<bool> ValidateVersionVersesFlashTypeAsync(string filePath)
        {
            bool ret = true;
            if (Model is IMeterHasSD2Flash meter)
            {
                var flashtype = await meter.GetFlashTypeAsync();
                if(FlashType.SD2 == flashtype)
                {
                    try
                    {
                        // Starts as false, so a missing header, an unparsable version or an
                        // exception all reject the file.
                        ret = false;
                        string line = await ReadFirstLineAsync(filePath);
                        string[] tokens = line.Split(':');
                        if (tokens != null && tokens.Length > 1)
                        {
                            if ("FWCv3" == tokens?[0])
                            {
                                line = tokens[1].Trim();
                                // The version is the text before the first letter or whitespace,
                                // so "2.401 831" gives "2.401". It is parsed using the invariant
                                // culture.
                                var digits = new String(line.TakeWhile(c => !Char.IsLetter(c) && !Char.IsWhiteSpace(c)).ToArray());
                                if (Single.TryParse(digits, NumberStyles.Float, CultureInfo.InvariantCulture, out float fVer))
                                {
                                    ret = (fVer >= SlmConstants.FlashSD2MinVersion);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        string msg = e.ToFullExceptionString();
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// By default the path is treated as a zip archive. It is expanded and the extracted file
        /// at zipIndex is read. Any failure, including an index past the end, returns an empty
        /// string. An empty file returns null, because ReadLineAsync returns null at end of stream.
        /// </summary>
        public virtual async Task<string> ReadFirstLineAsync(string filePath, bool isZip = true, int zipIndex = 0)
        {
            string ret = string.Empty;
            string actualFile = filePath;
            try
            {
                if (isZip)
                {
                    List<string> files = await ZipUtil.ExpandZipAsync(filePath);
                    actualFile = files[zipIndex];
                }
                using (var sr = new StreamReader(actualFile))
                {
                    ret = await sr.ReadLineAsync();
                }
            }
            catch (Exception e)
            {
                string msg = e.ToFullExceptionString();
            }
            return ret;
        }
        #endregion

        #region Utility

        /// <summary>
        /// Reads the meter's zone ID and hour and minute corrections from the model's system
        /// properties. A missing key or a null properties object gives an empty ID and zeros. A
        /// blank ID is replaced with the PC's system zone ID. The correction casts throw if the
        /// values are not integers. All work runs before the completed task is returned.
        /// </summary>
        protected Task GetMeterZoneInfo(ref string tmz, ref int tmzHrs, ref int tmzMin)
        {
            var now = LocalDateTime.FromDateTime(DateTime.Now);
            var sys = DateTimeZoneProviders.Tzdb.GetSystemDefault();
            var systemDateTime = now.InZoneLeniently(sys);

            tmz = Model.SystemPropsJson?["TAG_TIME_ZONE"] != null ? Model.SystemPropsJson?["TAG_TIME_ZONE"].ToString() : "";
            tmzHrs = Model.SystemPropsJson?["TAG_TIMEZONECORRECTION_HRS"] != null ? (int)Model.SystemPropsJson?["TAG_TIMEZONECORRECTION_HRS"] : 0;
            tmzMin = Model.SystemPropsJson?["TAG_TIMEZONECORRECTION_MIN"] != null ? (int)Model.SystemPropsJson?["TAG_TIMEZONECORRECTION_MIN"] : 0;
            if(string.IsNullOrWhiteSpace(tmz))
            {
                tmz = sys.Id;
            }

            return Task.CompletedTask;
        }

        #endregion

        #region IDisposable Support

        /// <summary>
        /// Ensures the owned disposables are released only once, however many times Dispose is
        /// called.
        /// </summary>
        private bool isDisposed = false; // To detect redundant calls

        protected override void Dispose(bool disposing)
        {
            if (!isDisposed)
            {
                if (disposing)
                {
                    _disposables?.Dispose();
                }

                isDisposed = true;
            }
            // Runs on every call, even repeated ones, so the base class must handle being disposed
            // more than once itself.
            base.Dispose(disposing);
        }

        #endregion
    }
}
