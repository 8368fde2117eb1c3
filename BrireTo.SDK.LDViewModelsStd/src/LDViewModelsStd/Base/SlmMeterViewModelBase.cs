/*
 * Holds a sound level meter's readings and status (voltages, levels, event data, memory, mode,
 * lock and password state) as change-notifying properties, and fills them from status JSON.
 * ParseJson sends the clock keys to SetTimeProperties and every other key to ExtractJsonProperty,
 * which hands unknown keys to the base class. Run, stop, pause, store, format and reboot requests
 * are forwarded to the meter model. Firmware, options and Int Et updates each begin by choosing a
 * file, then pass it through HandleUpdatePathAsync into UpdateMeterAsync. The container then feeds
 * UpdateMeter records to EvaluateUpdateSuccess, which moves the stage forward as the meter drops
 * off the connection and comes back. The shared LDStateFlags.IsAnyMeterUpgrading flag is cleared
 * whenever an update ends or is abandoned.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Models;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.Utilities;
using BrireTo.SDK.LDViewModelsStd.ViewModels.Dialogs;
using NodaTime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using Splat;
using Humanizer;
using LDConstants = BrireTo.SDK.LorvaDex.Core.SlmConstants;

namespace BrireTo.SDK.LDViewModelsStd.Base
{
    /// <summary>
    /// Builds on MeterViewModelBase and its meter model, and adds the state and commands this meter
    /// family needs. Its own initialization waits for the base class's initialization to finish.
    /// </summary>
    public abstract class SlmMeterViewModelBase : MeterViewModelBase
            , ISlmMeterViewModel
    {

        /// <summary>
        /// Internal Initialization method of <see cref="SlmMeterViewModelBase"/> instance.
        /// </summary>
        private readonly Task _initialization;

        #region Protected Constructors
        /// <summary>
        /// Backs IsDisposed and guards Dispose(bool), so that the cleanup steps run only once.
        /// </summary>
        private bool _isDisposed;

        // ReSharper disable once UnusedMemberInSuper.Global
        private float _batVolt;

        // ReSharper disable once UnusedMember.Local
        private float _extVolt;
        /// <summary>
        /// Each backing field from here down belongs to one bindable property below. A setter
        /// raises PropertyChanged only when the new value differs from the stored one.
        /// </summary>
        private float _lPeak;
        private float _spl;

        // ReSharper disable once UnusedMemberInSuper.Global
        private float _temp;
        private bool _isPasswordRequired;
        private int _eventNum;
        /// <summary>
        /// Holds the raw event time exactly as the status JSON gives it. No time-zone conversion is
        /// applied to it.
        /// </summary>
        private ulong _eventTime;
        private float _eventLevel;
        private ulong _meterTime;
        private string _preamp;
        private LockMode _lockMode;
        private InstrumentMode _mode;
        private uint _freeMem;
        private uint _totalMem;
        private uint _timeRemain;

        /// <inheritdoc />
        public override Task Initialization => _initialization;

        /// <summary>
        /// Initializes the asynchronously.
        /// </summary>
        /// <returns>Task.</returns>
        private async Task InitializeAsync()
        {
            // The base class must finish initializing before activation is wired up. WhenActivated
            // then calls OnActivated each time the view activates, and disposes the scope it
            // passes in when the view deactivates.
            await base.Initialization;
            this.WhenActivated(async d => await OnActivated(d));
        }

        /// <inheritdoc />
        protected SlmMeterViewModelBase(IMeterModel model, ICommonUtilities commonUtilities) : this(model, commonUtilities, null)
        {
        }

        /// <inheritdoc />
        protected SlmMeterViewModelBase(IMeterModel model, ICommonUtilities commonUtilities, IDevicePanelViewModel container) : base(model, commonUtilities, container)
        {
            // Created here and released in Dispose(bool), which also sets the field to null.
            _disposables = new CompositeDisposable();
            // InitializeAsync runs synchronously up to its first await that has not completed yet.
            // Callers await Initialization to know when the instance is fully ready.
            _initialization = InitializeAsync();
        }
        #endregion Protected Constructors

        /// <summary>
        /// Ties a disposable to the activation scope d, so it is disposed when the view
        /// deactivates. An exception thrown while registering is caught and not rethrown, and the
        /// method always returns a completed task.
        /// </summary>
        private Task OnActivated(CompositeDisposable d)
        {
            try
            {
                Disposable
                    .Create(() =>
                    {
                    })
                    .DisposeWith(d);
            }
            catch (Exception ex)
            {
                _ = ex.Message;
            }

            return Task.CompletedTask;
        }

        #region Properties

        /// <inheritdoc />
        public override bool IsDisposed
        {
            // Overrides the base property but stores the value in this class's own field.
            // Dispose(bool) sets it to true, which raises a change notification.
            get => _isDisposed;
            set => this.RaiseAndSetIfChanged(ref _isDisposed, value);
        }

        /// <inheritdoc />
        public float BatteryVoltage
        {
            // Set from the "batvolt" or "fbatvolt" status keys in ExtractJsonProperty.
            get => _batVolt;
            set => this.RaiseAndSetIfChanged(ref _batVolt, value);
        }

        /// <inheritdoc />
        public float ExternalVoltage
        {
            get => _extVolt;
            set => this.RaiseAndSetIfChanged(ref _extVolt, value);
        }

        /// <inheritdoc />
        public float LPeak
        {
            get => _lPeak;
            // Set from the "peak" or "fpeak" status keys.
            set => this.RaiseAndSetIfChanged(ref _lPeak, value);
        }

        /// <inheritdoc />
        public float SoundPressureLevel
        {
            get => _spl;
            // Set from the "spl" or "fspl" status keys.
            set => this.RaiseAndSetIfChanged(ref _spl, value);
        }

        /// <inheritdoc />
        public float Temperature
        {
            get => _temp;
            set => this.RaiseAndSetIfChanged(ref _temp, value);
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is password required.
        /// </summary>
        /// <value><c>true</c> if this instance is password required; otherwise, <c>false</c>.</value>
        public bool IsPasswordRequired
        {
            // Set from the "passreq" key; any nonzero integer counts as true.
            get => _isPasswordRequired;
            set => this.RaiseAndSetIfChanged(ref _isPasswordRequired, value);
        }

        /// <inheritdoc />
        public int EventNumber
        {
            // Set from the "eventnum" or "neventnum" status keys.
            get => _eventNum;
            set => this.RaiseAndSetIfChanged(ref _eventNum, value);
        }

        /// <inheritdoc />
        public ulong EventTime
        {
            get => _eventTime;
            set => this.RaiseAndSetIfChanged(ref _eventTime, value);
        }

        /// <inheritdoc />
        public float EventLevel
        {
            get => _eventLevel;
            set => this.RaiseAndSetIfChanged(ref _eventLevel, value);
        }

        /// <inheritdoc />
        public ulong MeterTime
        {
            get => _meterTime;
            // The shown parsing never assigns this property; SetTimeProperties stores the clock
            // value in MeterEpoch instead.
            set => this.RaiseAndSetIfChanged(ref _meterTime, value);
        }


        /// <inheritdoc />
        public string Preamp
        {
            get => _preamp;
            // Set from the "preamp" or "spreamp" keys, using the token's text form.
            set => this.RaiseAndSetIfChanged(ref _preamp, value);
        }

        /// <inheritdoc />
        public LockMode LockMode
        {
            get => _lockMode;
            // Set from the integer "lockmode" key, which is cast straight to the enum.
            set => this.RaiseAndSetIfChanged(ref _lockMode, value);
        }

        /// <inheritdoc />
        public InstrumentMode MeterMode
        {
            get => _mode;
            set => this.RaiseAndSetIfChanged(ref _mode, value);
        }

        /// <inheritdoc />
        public uint FreeMemory
        {
            get => _freeMem;
            // FreeMemory and TotalMemory accept both the plain keys and the "_kb" variants. The
            // values are stored unscaled.
            set => this.RaiseAndSetIfChanged(ref _freeMem, value);
        }

        /// <inheritdoc />
        public uint TotalMemory
        {
            get => _totalMem;
            set => this.RaiseAndSetIfChanged(ref _totalMem, value);
        }

        /// <inheritdoc />
        public uint TimeRemaining
        {
            get => _timeRemain;
            set => this.RaiseAndSetIfChanged(ref _timeRemain, value);
        }

        /// <summary>
        /// Uses an "as" cast, so this is null when the model does not implement ISlmMeterModel.
        /// </summary>
        public ISlmMeterModel MyModel => Model as ISlmMeterModel;
        #endregion Properties

        #region Methods

        /// <inheritdoc />
       
        public override async Task ParseJson(JObject? json)
        {

            // Any exception during parsing is caught below. Properties already set from earlier
            // keys keep their new values, and the remaining keys are skipped.
            try
            {
                // The json is structured a little differently now.
                // Want to take into account the json structure from
                // GetMeterStatus and the other one.  From command line could have either.
                // From SetLiveView, may have several other structures dependent upon mode.
                if (json != null)
                {
                    // Re-parses the JSON text into a new JObject, so the walk below works on its
                    // own tree and not on the caller's instance.
                    var js = JObject.Parse(json?.ToString()!);
                    // Accepts a wrapped object under "status" or "Status", or the root itself. For
                    // example, {"status":{"batVolt":3.9}} and {"batVolt":3.9} both set
                    // BatteryVoltage to 3.9.
                    var statusObj = js?["status"] ?? js?["Status"] ?? js;

                    // If the chosen token is not an object, for example an array or a plain value,
                    // nothing is parsed.
                    if (statusObj is JObject status)
                    {
                        foreach (var pair in status)
                        {
                            // Keys are lowercased before matching, so "tvSec", "TVSEC" and "tvsec"
                            // all land in the same case.
                            switch (pair.Key.ToLower())
                            {
                                case "tvsec":
                                    // The seconds key is matched in any case, but the microseconds
                                    // sibling is looked up by exact name. If that sibling is
                                    // missing, the microseconds are taken as 0.
                                    await SetTimeProperties((uint)pair.Value!, (uint?)status["tvUsec"] ?? 0);
                                    break;

                                case "tv_sec":
                                    // The underscore form works the same way, with its
                                    // microseconds read from the exact key "tv_usec".
                                    await SetTimeProperties((uint)pair.Value!, (uint?)status["tv_usec"] ?? 0);
                                    break;

                                case "tvusec":
                                // The microsecond keys are skipped on purpose. They are only read
                                // together with their seconds key, so this keeps them from
                                // reaching ExtractJsonProperty.
                                case "tv_usec":
                                    break;

                                default:
                                    // Every key not handled above goes through the property
                                    // mapping, which may in turn pass it on to the base class.
                                    await ExtractJsonProperty(pair);
                                    break;
                            }
                        }
                    }
                }
            }
            catch (JsonReaderException jex)
            {
                jex.ToFullExceptionString();
            }
            catch (Exception e)
            {
                e.ToFullExceptionString();
            }
        }


        /// <inheritdoc />
        public override async Task ExtractJsonProperty(KeyValuePair<string, JToken?> pair)
        {
            try
            {
                // Undefined tokens are skipped. A null Value still enters the switch, because
                // null?.Type is not Undefined.
                if (pair.Value?.Type != JTokenType.Undefined)
                {
                    switch (pair.Key.ToLower())
                    {
                        // Preamp data is ignored here, so it never reaches the base class handler.
                        case "preampdata": break;
                        case "batvolt":
                        case "fbatvolt":
                            // A token that cannot convert to the target type throws. The catch
                            // below then leaves the property unchanged and handles only this one
                            // pair.
                            BatteryVoltage = (float)pair.Value!;
                            break;

                        case "extvolt":
                        case "fextvolt":
                            ExternalVoltage = (float)pair.Value!;
                            break;

                        case "peak":
                        case "fpeak":
                            LPeak = (float)pair.Value!;
                            break;

                        case "fspl":
                        case "spl":
                            SoundPressureLevel = (float)pair.Value!;
                            break;

                        case "temp":
                        case "ftemperature":
                            Temperature = (float)pair.Value!;
                            break;

                        case "eventnum":
                        case "neventnum":
                            EventNumber = (int)pair.Value!;
                            break;

                        case "eventtime":
                        case "neventtime":
                            EventTime = (UInt64)pair.Value!;
                            break;

                        case "eventlevel":
                        case "feventlevel":
                            EventLevel = (float)pair.Value!;
                            break;

                        case "mode":
                        case "nmode":
                            // The integer is cast straight to the enum, so a number with no named
                            // member is still stored as is.
                            MeterMode = (InstrumentMode)(int)pair.Value!;

                            break;

                        case "lockmode":
                            LockMode = (LockMode)(int)pair.Value!;
                            break;

                        case "passreq":
                            // Any nonzero value counts as true. For example, 1 or 2 give true and
                            // 0 gives false.
                            IsPasswordRequired = (int)pair.Value! != 0;
                            break;

                        case "freemem":
                        case "free_mem_kb":
                            FreeMemory = (uint)pair.Value!;
                            break;

                        case "totalmem":
                        case "total_mem_kb":
                            TotalMemory = (uint)pair.Value!;
                            break;

                        case "timeremaining":
                            TimeRemaining = (uint)pair.Value!;
                            break;

                        case "spreamp":
                        case "preamp":
                            // Takes the token's text form; for a JSON string this is the raw text
                            // without quotes.
                            Preamp = pair.Value?.ToString()!;
                            break;

                        default:
                            // Keys this class does not know are passed to the base class, which
                            // may handle them.
                            await base.ExtractJsonProperty(pair);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                ex.ToFullExceptionString();
            }
        }

        #region Time Handling for SLM
        /// <inheritdoc />
        public override async Task SetTimeProperties(uint seconds, uint microseconds)
        {
            (var pcTime, var meterTime) = await GetPcMeterStatusDateTime(seconds, microseconds);

            // Both strings are empty when GetPcMeterStatusDateTime rejects the timestamp, so the
            // display is cleared rather than kept.
            FormattedPcTime = pcTime;
            FormattedMeterTime = meterTime;

            // Keeps the raw seconds value whether or not it could be formatted.
            MeterEpoch = seconds;
        }

        /// <inheritdoc />
        public override Task<Tuple<string, string>> GetPcMeterStatusDateTime(uint secs, uint usecs)
        {
            // Both strings stay empty unless the timestamp passes both range checks below.
            var pcTime = string.Empty;
            var meterTime = string.Empty;

            var tmz = "";
            var tmzHrs = -6;
            var tmzMin = 0;
            // Fills the three values from the meter's system properties. Only the zone name is
            // used below.
            GetMeterZoneInfo(ref tmz, ref tmzHrs, ref tmzMin);

            var format = LDConstants.DefaultStatusDateTimeFormat;
            if (Model.Is831C)
            {
                // Adds the " x" token to the date pattern, for the 831C model only.
                format += " x";
            }

            // 2000-01-01 00:00:00 UTC
            if (secs > 946684800u)
            {
                // Timestamps that fall inside the window between these two constants produce empty
                // strings, just like timestamps at or before the lower bound.
                if (secs < 1483203600u || secs > 1483228800u)
                {
                    // The meter's seconds and microseconds are read as a wall-clock time in the
                    // meter's zone. InZoneLeniently resolves times that fall in a daylight-saving
                    // gap or overlap instead of throwing.
                    var meterLocal = LocalDateTime.FromDateTime(TaldeFen.GetUnixTimeAsDateTime(secs, usecs));
                    // If the zone name is not in the time-zone database, the computer's own zone
                    // is used.
                    var meterZone = DateTimeZoneProviders.Tzdb.GetZoneOrNull(tmz) ?? DateTimeZoneProviders.Tzdb.GetSystemDefault();
                    var meterZoned = meterLocal.InZoneLeniently(meterZone);

                    // The PC time comes from the model and is placed in the computer's own zone.
                    // The meter's zone plays no part in it.
                    var pcLocal = LocalDateTime.FromDateTime(Model.PcTime);
                    var pcZone = DateTimeZoneProviders.Tzdb.GetSystemDefault();
                    var pcZoned = pcLocal.InZoneLeniently(pcZone);

                    // The meter zone's IANA name is converted to a Windows zone id. MeterWinZoneId
                    // is assigned only when that id has changed.
                    var meterWinZoneId = TimeZoneUtil.IanaToWindowsZoneId(meterZone.Id);
                    if (meterWinZoneId != MeterWinZoneId)
                    {
                        MeterWinZoneId = meterWinZoneId;
                    }

                    // Both times use the invariant culture, so the text does not change with the
                    // user's locale.
                    meterTime = meterZoned.ToString(format, CultureInfo.InvariantCulture);
                    pcTime = pcZoned.ToString(format, CultureInfo.InvariantCulture);
                }
            }

            return Task.FromResult(new Tuple<string, string>(pcTime, meterTime));
        }
        #endregion

        #region Meter Control Command Methods

        /// <inheritdoc />
        public override async Task<JObject?> SetRunState(int runState)
        {
            // Starts as an empty object. If the command fails, the empty object is returned.
            var result = new JObject();

            // The response is disposed when the method returns, after its JSON has been read.
            using var x = await SetRunStateAsync((RunState)runState);

            if (x?.Success == true)
            {
                // Becomes null if the response JSON is not a JObject.
                result = x.Json as JObject;
            }

            return result;
        }

        /// <inheritdoc />
        public override async Task<JsonResponse> SetRunStateAsync(RunState state)
        {
            JsonResponse? result = null;
            // The command is sent only when the requested state differs from the model's current
            // run state. Asking for the current state sends nothing.
            var currentState = Model.MeterRunState;

            // Any state other than Running, Stopped or Paused sends no command.
            switch (state)
            {
                case RunState.Running:
                    if (state != currentState)
                    {
                        result = await Model.RunAsync();
                    }

                    break;

                case RunState.Stopped:
                    if (state != currentState)
                    {
                        result = await Model.StopAsync();
                    }

                    break;

                case RunState.Paused:
                    if (state != currentState)
                    {
                        result = await Model.PauseAsync();
                    }

                    break;
            }

            // Make corrections
            result ??= new JsonResponse
            {
                Success = true
            };

            // When nothing was sent, the caller gets a fresh response with Success true. A request
            // for the current state therefore counts as a success.
            return result;
        }
        #endregion Meter Control Command Methods

        #region Firmware Update

        /// <inheritdoc />
        public override IObservable<Unit>? OnFirmwareUpdate()
        {
            // If another update is already in progress, an empty observable is returned and
            // nothing starts.
            IObservable<Unit>? result = Observable.Empty<Unit>();

            if (!CheckIsAnyUpgradeInProgress())
            {
                // The shared flag is raised before the file chooser opens, so other meters see an
                // upgrade as already under way.
                LDStateFlags.IsAnyMeterUpgrading = true;
                // A new cancellation source is made for each attempt. Its token is later passed to
                // UpdateMeterAsync.
                UpdateCts = new();
                ResetProgress();

                IsUpdateInProgress = true;
                UpdateStage = UpdateProgressStage.PrepareToSend;
                UpdateView = UpdateProgressView.Message;

                // Gives the file chooser a suggested starting path.
                UpdateFilePath = GetLatestFirmwareUpdateFilePath();
                var uft = FileTypes.GetFileType(Model.MeterType!, UpdateType.Firmware);

                // The chooser's result is passed to HandleUpdatePathAsync. ToObservable turns the
                // combined task into the observable that callers subscribe to.
                result = ChooseUpdateFile(uft, UpdateFilePath).ContinueWithAsync(async path =>
                {
                    await HandleUpdatePathAsync(path!, uft);
                }).ToObservable();
            }

            return result;
        }

        /// <summary>
        /// An empty or null path means the user cancelled. In that case the progress flags and the
        /// shared flag are reset and no update runs.
        /// </summary>
        private async Task HandleUpdatePathAsync(string path, UpdateFileType uft)
        {
            UpdateFilePath = path;

            if (string.IsNullOrEmpty(UpdateFilePath))
            {
                IsUpdateInProgress = false;
                IsUpdatePanelVisible = false;
                LDStateFlags.IsAnyMeterUpgrading = false;
            }
            else
            {
                // A chosen path goes through the full validation, confirmation and transfer steps
                // in UpdateMeterAsync.
                await UpdateMeterAsync(UpdateFilePath, uft, UpdateCts.Token);
            }
        }

        /// <inheritdoc />
        public override IObservable<Unit> OnOptionsUpdate()
        {
            // Unlike OnFirmwareUpdate, this does not check for other updates in progress and does
            // not raise the shared flag before the chooser opens.
            UpdateCts = new();
            ResetProgress();

            IsUpdateInProgress = true;
            UpdateStage = UpdateProgressStage.PrepareToSend;
            UpdateView = UpdateProgressView.Message;

            UpdateFilePath = GetLatestOptionsUpdateFilePath();
            // Asks for the options-file type for this meter type. The default path comes from
            // GetLatestOptionsUpdateFilePath, which searches the desktop.
            var uft = FileTypes.GetFileType(Model.MeterType!, UpdateType.IntOptions);

            return ChooseUpdateFile(uft, UpdateFilePath).ContinueWithAsync(async path =>
            {
                await HandleUpdatePathAsync(path!, uft);
            }).ToObservable();
        }

        /// <inheritdoc />
        public override IObservable<Unit> OnIntEtUpdate()
        {
            UpdateCts = new();
            ResetProgress();

            IsUpdateInProgress = true;
            UpdateStage = UpdateProgressStage.PrepareToSend;
            UpdateView = UpdateProgressView.Message;

            UpdateFilePath = GetLatestIntEtUpdateFilePath();
            // Asks for the Int Et file type. UpdateMeterAsync later skips the ROM checks and the
            // update dialog for this type.
            var uft = FileTypes.GetFileType(Model.MeterType!, UpdateType.IntEt);

            return ChooseUpdateFile(uft, UpdateFilePath).ContinueWithAsync(async path =>
            {
                await HandleUpdatePathAsync(path!, uft);
            }).ToObservable();
        }


        /// <inheritdoc />
        public override async Task<(bool, string)> EvaluateUpdateSuccess(UpdateMeter updated)
        {
            // Defaults to success with an empty message. Only the HasDisconnected path writes a
            // message into it.
            var result = (success: true, error: string.Empty);

            // Records that belong to other view models are ignored, and the default result is
            // returned for them.
            if (updated.UpdateViewModel == this)
            {
                try
                {
                    // The meter counts as offline when its connection is an OfflineConnection. A
                    // null Model counts as online.
                    var isOffline = Model?.Connection is OfflineConnection;

                    switch (updated.UpdateStage)
                    {
                        case UpdateProgressStage.Start:
                            // When the meter drops off after the update starts, the stage moves to
                            // HasDisconnected. HasGoneOffline records that the drop was seen.
                            if (isOffline)
                            {
                                UpdateStage = UpdateProgressStage.HasDisconnected;
                                updated.UpdateStage = UpdateStage;
                                HasGoneOffline = true;
                            }

                            break;

                        case UpdateProgressStage.HasDisconnected:
                            if (isOffline)
                            {
                                // While the meter is still offline, only the waiting message is
                                // shown.
                                UpdateMessage = Resources.GIDS_waitingForConnection;
                            }
                            else if (HasGoneOffline)
                            {

                                // If an Int Et update, then skip the refresh that was crashing
                                // the User
                                if (updated.UpdateType != UpdateType.IntEt)
                                {
                                    // Runs only once the meter is back online after going offline.
                                    // It refreshes the status, reads the update flags, builds the
                                    // completion text, and then clears those flag bits.
                                    await Model.RefreshStatus(StatusInfo.LegacyMin);

                                    var options = await Model.CheckUpdateStatusFlagsAsync().ConfigureAwait(false);
                                    // The completion text travels in the error slot of the tuple,
                                    // while success stays true.
                                    result.error = string.Format(Resources.GIDS_UPDATE_COMPLETE, Model.ModelKey, options);
                                    uint clearFlags = 0x3C000000u;
                                    await Model.ClearErrorFlagsAsync(clearFlags).ConfigureAwait(false);
                                }

                                // Both the Int Et path and the other update types end here, at
                                // Finished with the error view selected.
                                UpdateView = UpdateProgressView.ErrorView;
                                UpdateStage = UpdateProgressStage.Finished;
                                updated.UpdateStage = UpdateStage;
                            }

                            break;

                        case UpdateProgressStage.Finished:
                            // A record already marked Finished only hides the update panel.
                            IsUpdatePanelVisible = false;
                            break;

                        default:
                            // For any other stage, the record is moved up to this view model's
                            // stage when it lags behind. It is never moved back.
                            if (updated.UpdateStage < UpdateStage)
                            {
                                updated.UpdateStage = UpdateStage;
                            }
                            break;

                    }
                }
                catch (Exception ex)
                {
                    ex.ToFullExceptionString();
                }
            }

            return result;
        }

        /// <inheritdoc />
        public override async Task UpdateMeterAsync(string filePath, UpdateFileType uft, CancellationToken token)
        {
            // Resets the progress flags and clears the shared upgrade flag. It runs before the
            // missing-file exception is thrown.
            void HandleException(Exception? exc)
            {
                IsUpdateInProgress = false;
                IsUpdatePanelVisible = false;
                LDStateFlags.IsAnyMeterUpgrading = false;
            }

            var resString = Resources.GIDS_CannotBeNullOrEmpty;
            // A path that does not exist also raises ArgumentNullException, with the same message
            // as an empty path.
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                HandleException(null);
                throw new ArgumentNullException(nameof(filePath), resString);
            }

            // Check compatibility of the file and the meter.
            var result = true;

            // Only LxT and 831 firmware files get the ROM-type check and, after it, the SD2 flash
            // version check. A failed check shows a warning and cancels the update.
            if (uft == UpdateFileType.LxTFirmware || uft == UpdateFileType.M831Firmware)
            {
                result = await ValidateMeterRomCompatibilityAsync(filePath, uft);
                if (!result)
                {
                    await ShowWarningMessageAsync(Resources.GIDS_INFO, Resources.GIDS_IncompatibleFirmwareFile, LDMessageBoxButton.OK);
                }
                else
                {
                    // Check if the flash type is valid before upgrading SD2 type meter.
                    result = await ValidateVersionVersesFlashTypeAsync(filePath);
                    if (!result)
                    {
                        await ShowWarningMessageAsync(Resources.GIDS_INFO,
                            Resources.GIDS_InvlaidFirmwareForSD2Flash, LDMessageBoxButton.OK);
                    }
                }
            }

            // Every type except Int Et needs the update dialog to return true. A dialog result of
            // false or null cancels.
            if (result && uft != UpdateFileType.IntEtFirmware)
            {
                if (await DialogService.InvokeCustom(new UpdateLegacySlmDialogViewModel(this) { IsModal = true }, null) == true)
                {
                    result = true;
                }
                else
                {
                    result = false;
                }
            }

            if (result)
            {
                // Int Et always asks the container to confirm. If there is no container, the
                // result is false and the update is cancelled.
                if(uft == UpdateFileType.IntEtFirmware)
                {
                    result = Container?.ShowConfirmUpdateStopsMeter(Resources.GIDS_intEtUpdateYesNo) ?? false;
                }
                else
                {
                    // Stop if not off/halted
                    if (!CheckValidUpdateRunState())
                    {
                        result = Container?.ShowConfirmUpdateStopsMeter(Resources.GIDS_stopStoreRebootYesNo) ?? false;
                        if (result)
                        {
                            // The stop command's response is not checked before the update
                            // continues.
                            await SetRunState((int)RunState.Stopped);
                        }
                    }
                }
            }

            if (result)
            {
                try
                {
                    try
                    {
                        // Hides the progress bar and subscribes to the model's progress events.
                        // The finally block below unsubscribes again.
                        UpdateMessage = Resources.GIDS_waitingForReboot;
                        IsProgressBarVisible = false;
                        IsUpdateInProgress = true;
                        IsUpdatePanelVisible = true;
                        Model.UpdateProgress += OnUpdateProgress;

                        IUpdateManager? um = null;
                        // Asks listeners to close this meter's tab quietly, then waits one second
                        // before the container is used.
                        WeakReferenceMessenger.Default.Send(new MessagePayload("CloseMeterTabQuietly", this));

                        await Task.Delay(1000);

                        if (Container != null)
                        {
                            // The container supplies an update manager for this meter type. If no
                            // manager comes back, no transfer happens, but the finally block still
                            // restores the state.
                            um = await Container.UpdaterFactory
                                    .GetUpdateManagerAsync(Model.MeterType!)
                                    .ConfigureAwait(false);
                        }

                        if (um != null)
                        {
                            UpdateStage = UpdateProgressStage.Start;
                            var uu = FileTypes.GetUpdateType(uft);
                            // HasGoneOffline is cleared so that EvaluateUpdateSuccess can spot the
                            // disconnect that this update causes.
                            HasGoneOffline = false;
                            var updated = await UpdateMeter.FactoryCreateAsync(this, uu).ConfigureAwait(false);
                            updated.UpdateStage = UpdateStage;
                            updated.UpdateKind = UpdateKind.Meter;
                            // Container cannot be null here, because the update manager could only
                            // have come from it. The record is registered, the meter is marked
                            // offline, and it is excluded before the transfer.
                            await (Container?.AddUpdatingMeter(updated)!);
                            await (Container?.SetToOffline(this, true)!);
                            await (Container?.ExcludeMeter(Id)!);

                            // Waits three seconds after excluding the meter and before the
                            // transfer starts.
                            await Task.Delay(3000);

                            // Only models that implement IUseUpdateManager do the transfer. For
                            // any other model, the method goes straight to cleanup.
                            if (Model is IUseUpdateManager updateManagerModel)
                            {
                                UpdateMessage = Resources.GIDS_UpdateInProgress;

                                var response = await updateManagerModel.UpdateMeterAsync(filePath, uft, um)
                                    .ConfigureAwait(false);

                                try
                                {
                                    UpdateMessage = Resources.GIDS_waitingForConnection;

                                    // A failed transfer shows the response's error message, and
                                    // the waiting-for-connection message is still left in place.
                                    if (!response.Success)
                                    {
                                        await ShowWarningMessageAsync(null, response.ErrorMsg);
                                    }

                                }
                                finally
                                {
                                    response?.Dispose();
                                }
                            }
                        }
                    }
                    catch (ArgumentNullException)
                    {
                        // ArgumentNullException is passed up to the caller. Every other exception
                        // is caught here and the method goes on to cleanup.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        ex.ToFullExceptionString();
                    }
                }
                finally
                {
                    // Always runs: the meter is included again, the progress handler is removed,
                    // and the progress and shared flags are cleared.
                    if (Container != null) await Container.IncludeMeter(Id);
                    Model.UpdateProgress -= OnUpdateProgress;
                    IsUpdateInProgress = false;
                    IsUpdatePanelVisible = false;
                    LDStateFlags.IsAnyMeterUpgrading = false;
                }
            }
            else
            {
                // The cancelled or failed-check path also resets progress and sets the container's
                // update kind back to None.
                ResetProgress();
                IsUpdateInProgress = false;
                IsUpdatePanelVisible = false;
                LDStateFlags.IsAnyMeterUpgrading = false;
                if (Container != null) Container.UpdateKind = UpdateKind.None;
            }

            return;
        }

        /// <inheritdoc />
        public override async Task KeyGenOptionUpdateAsync(string filePath, UpdateFileType uft, CancellationToken token = default)
        {
            // Checks the file the same way as UpdateMeterAsync, but there is no ROM check, no
            // dialog and no confirmation prompt.
            var resString = Resources.GIDS_CannotBeNullOrEmpty;
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                IsUpdateInProgress = false;
                IsUpdatePanelVisible = false;
                LDStateFlags.IsAnyMeterUpgrading = false;
                throw new ArgumentNullException(nameof(filePath), resString);
            }

            // Stop if not off/halted
            if (!CheckValidUpdateRunState())
            {
                await SetRunState((int)RunState.Stopped);
            }

            try
            {
                try
                {

                    // From here on, the steps match UpdateMeterAsync: close the tab, get the
                    // manager, register and exclude the meter, wait, and then transfer.
                    UpdateMessage = Resources.GIDS_waitingForReboot;
                    IsProgressBarVisible = false;
                    IsUpdateInProgress = true;
                    IsUpdatePanelVisible = true;
                    Model.UpdateProgress += OnUpdateProgress;

                    IUpdateManager? um = null;
                    WeakReferenceMessenger.Default.Send(new MessagePayload("CloseMeterTabQuietly", this));
                    await Task.Delay(1000);

                    if (Container != null)
                    {
                        um = await Container.UpdaterFactory
                            .GetUpdateManagerAsync(Model.MeterType!)
                            .ConfigureAwait(false);
                    }

                    if (um != null)
                    {
                        UpdateStage = UpdateProgressStage.Start;
                        var uu = FileTypes.GetUpdateType(uft);
                        HasGoneOffline = false;
                        var updated = await UpdateMeter.FactoryCreateAsync(this, uu).ConfigureAwait(false);
                        updated.UpdateStage = UpdateStage;
                        updated.UpdateKind = UpdateKind.Meter;
                        await (Container?.AddUpdatingMeter(updated)!);
                        await (Container?.SetToOffline(this, true)!);
                        await (Container?.ExcludeMeter(Id)!);

                        await Task.Delay(3000);

                        if (Model is IUseUpdateManager updateManagerModel)
                        {
                            UpdateMessage = Resources.GIDS_UpdateInProgress;

                            (await updateManagerModel.UpdateMeterAsync(filePath, uft, um)
                                .ConfigureAwait(false))?.Dispose();

                            UpdateMessage = Resources.GIDS_waitingForConnection;
                        }
                    }
                }
                catch (ArgumentNullException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    ex.ToFullExceptionString();
                }
            }
            finally
            {
                if (Container != null) await Container.IncludeMeter(Id);
                Model.UpdateProgress -= OnUpdateProgress;
                IsUpdateInProgress = false;
                IsUpdatePanelVisible = false;
                LDStateFlags.IsAnyMeterUpgrading = false;
                // Unlike UpdateMeterAsync, the cleanup also marks the stage Finished and reports
                // it to the container. After a short wait, it asks the container to check its
                // updating meters.
                UpdateStage = UpdateProgressStage.Finished;
                if (Container != null) await Container.SetUpdateStage(this, UpdateStage);

                await Task.Delay(500);

                if (Container != null) await Container.CheckUpdatingMeters(this);
            }

            return;
        }


        /// <inheritdoc />
        public override string GetLatestFirmwareUpdateFilePath()
        {
            // Looks for a ".rom" file in the program-data firmware location to suggest as the
            // default.
            return GetPathProgData.Firmware("*.rom");
        }

        /// <inheritdoc />
        public override string GetLatestOptionsUpdateFilePath()
        {
            // Options files are searched for on the user's desktop, not in the program-data
            // folder.
            var p = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            var filePattern = "*.opt";

            return GetUpdateFilePath(p, filePattern);
        }

        /// <inheritdoc />
        public override string GetLatestIntEtUpdateFilePath()
        {
            // Matches files whose names begin with "831-INT-ET" in the firmware location.
            return GetPathProgData.Firmware("831-INT-ET*");
        }

        /// <inheritdoc />
        public override Task<string> ExtractVersionPartFromFilename(string filePath)
        {
            // Keeps the part of the file name after the first hyphen. For example,
            // "831-2.404-b.rom" gives "2.404-b". A name with no hyphen, or one that ends in a
            // hyphen such as "fw-", is returned whole.
            var result = string.Empty;
            try
            {
                result = Path.GetFileNameWithoutExtension(filePath);
                var hyphenIndex = result.IndexOf("-", StringComparison.OrdinalIgnoreCase);
                result = 0 <= hyphenIndex && hyphenIndex + 1 < result.Length
                    ? result.Substring(hyphenIndex + 1)
                    : result;
            }
            catch (Exception ex)
            {
                // On an exception, the value assigned so far is returned and no error is reported
                // to the caller.
                ex.ToFullExceptionString();
            }

            return Task.FromResult(result);
        }

        #region Update Validation
        /// <summary>
        /// Reads the first line of the first file inside the zip. The line must start with "FWCv3"
        /// or "FWCv2", followed by a colon.
        /// </summary>
        public virtual async Task<bool> ValidateMeterRomCompatibilityAsync(string filePath, UpdateFileType uft)
        {
            bool result = false;
            try
            {
                var firstLineData = await ReadFirstLineAsync(filePath);

                // Splitting on every colon means only the text between the first and second colons
                // is checked. For example, "FWCv3:LxT:2.4" is checked against "LxT".
                var fcwData = firstLineData.Split(":");

                var romType = string.Empty;

                if (fcwData != null && fcwData.Length > 1)
                {
                    if ("FWCv3" == fcwData?[0] || "FWCv2" == fcwData?[0])
                    {
                        firstLineData = fcwData[1].Trim();
                        switch (uft)
                        {
                            case UpdateFileType.M831Firmware:
                                romType = "831";
                                break;

                            case UpdateFileType.LxTFirmware:
                                romType = "lxt";
                                break;

                            default:
                                // Any other file type is compared against the literal "invalid".
                                romType = "invalid"; 
                                break;
                        }

                        // The check is a case-insensitive substring test. For example, "FWCv2: LxT
                        // 2.1" trims to "LxT 2.1", which contains "lxt", so LxTFirmware passes.
                        result = firstLineData.ToLower()
                            .Contains(romType);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions leave the result false, including the one thrown when the file is
                // empty and the first line is null.
                ex.ToFullExceptionString();
            }
            return result;
        }

        /// <summary>
        /// Returns true unless the model reports an SD2 flash. For an SD2 meter, only an "FWCv3"
        /// header whose version reaches FlashSD2MinVersion passes, so an "FWCv2" file fails.
        /// </summary>
        public virtual async Task<bool> ValidateVersionVersesFlashTypeAsync(string filePath)
        {
            bool result = true;
            if (Model is IMeterHasSD2Flash sd2Flash)
            {
                var flashType = await sd2Flash.GetFlashTypeAsync();
                if (FlashType.SD2 == flashType)
                {
                    try
                    {
                        // Once an SD2 flash is found, the result starts as false. Unreadable
                        // files, missing headers or unparsable versions all reject the update.
                        result = false;
                        var firstLineData = await ReadFirstLineAsync(filePath);

                        var fcwData = firstLineData.Split(":");

                        if (fcwData != null && fcwData.Length > 1)
                        {
                            if ("FWCv3" == fcwData?[0])
                            {
                                // Take out any version iteration letter, convert
                                // the rest to floats.
                                string n = new string(fcwData[1].Trim()
                                    .TakeWhile(c => !Char.IsLetter(c) && !Char.IsWhiteSpace(c))
                                    .ToArray());

                                float vers;

                                // The leading digits are parsed with the invariant culture's
                                // separators. For example, "2.404b rest" gives "2.404", which is
                                // then compared with the minimum version.
                                if (float.TryParse(n, NumberStyles.Float, CultureInfo.InvariantCulture, out vers))
                                {
                                    result = vers >= SlmConstants.FlashSD2MinVersion;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ex.ToFullExceptionString();
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// By default, the zip is expanded and the entry at zipIndex is read. With isZip false,
        /// filePath itself is read.
        /// </summary>
        public virtual async Task<string> ReadFirstLineAsync(string filePath, bool isZip = true, int zipIndex = 0)
        {
            var result = string.Empty;
            var path = filePath;
            try
            {
                if (isZip)
                {
                    var unzippedFiles = await ZipUtil.ExpandZipAsync(filePath);

                    // An index past the end of the expanded list throws. The catch below then
                    // returns an empty string.
                    path = unzippedFiles[zipIndex];
                }

                using (StreamReader sr = new StreamReader(path))
                {
                    // ReadLineAsync returns null for an empty file, so the caller can get null
                    // rather than an empty string.
                    result = await sr.ReadLineAsync();
                }

            }
            catch (Exception ex)
            {
                ex.ToFullExceptionString();
            }

            return result;
        }
        #endregion Update Validation

        #endregion Firmware Update

        #region Meter Command Methods
        /// <inheritdoc />
        public override async Task<JObject?> MeterRunAsync()
        {
            // Returns the response JSON on success and an empty object when the command fails
            // without an exception. When an exception is thrown, it returns an object with
            // "Result" and "Message" entries.
            var result = new JObject();

            try
            {
                using var response = await Model!.RunAsync().ConfigureAwait(false);

                if (response?.Success == true)
                {
                    result = response.Json as JObject;
                }
            }
            catch (Exception ex)
            {
                var errorText = ex.ToFullExceptionString();
                result["Result"] = "Failed: Exception";
                result["Message"] = errorText ?? "";
            }

            return result;
        }

        /// <inheritdoc />
        public override async Task<JsonResponse?> MeterRunCommand()
        {
            // These command wrappers pass the model's response straight through, with no change to
            // view-model state.
            return await Model?.RunAsync();
        }

        /// <inheritdoc />
        public override async Task<JsonResponse?> MeterPauseCommand()
        {
            return await Model?.PauseAsync();
        }


        /// <inheritdoc />
        public override async Task<JsonResponse?> MeterStopCommand()
        {
            return await Model?.StopAsync();
        }

        /// <inheritdoc />
        public override async Task<JsonResponse?> MeterStoreCommand()
        {
            return await Model?.StoreAsync();
        }

        /// <inheritdoc />
        public override async Task<JsonResponse?> MeterStoreCommand(string fileName)

        {
            return await Model?.StoreAsync(fileName);
        }

        /// <inheritdoc />
        public override async Task<JsonResponse?> MeterResetCommand()

        {
            return await Model?.ResetAsync();
        }

        /// <inheritdoc />
        public override async Task<JsonResponse?> MeterRestoreCommand()

        {
            return await Model?.RestoreAsync();
        }

        /// <inheritdoc />
        public override async Task<JsonResponse?> MeterFormatCommand()
        {
            // Formatting is handled like an update. The tab is closed, status polling is
            // suspended, and the meter is marked offline and excluded while it restarts.
            var result = new JsonResponse();

            try
            {
                IsUpdateInProgress = true;
                WeakReferenceMessenger.Default.Send(new MessagePayload("CloseMeterTabQuietly", this));

                await Task.Delay(1000);

                // Suspend the meter status to ensure no overlapping of commands.
                Model.SuspendStatus = true;

                // The placeholder response is disposed before it is replaced by the format result.
                result?.Dispose();

                result = await Model?.FormatAsync();

                // Assume the connection is removed.
                await Container?.SetToOffline(this, true);
                await Container?.ExcludeMeter(Id);
                // Waits 20 seconds before the finally block includes the meter again and resumes
                // status polling.
                await Task.Delay(20000);
            }
            catch (Exception ex)
            {
                ex.ToFullExceptionString();
            }
            finally
            {
                // Runs even after an exception, so the meter is always included again and status
                // polling resumes.
                if (Container != null) await Container.IncludeMeter(Id);
                IsUpdateInProgress = false;
                Model.SuspendStatus = false;
            }

            return result;
        }

        /// <inheritdoc />
        public override async Task<JsonResponse?> MeterRebootCommand()
        {
            return await Model?.RebootAsync();
        }

        /// <inheritdoc />
        public override Task<JArray?> GetDataFileList()
        {
            return Model.GetDataFileList();
        }

        /// <inheritdoc />
        public async Task EndDownload()
        {
            // Passes 0 to the model's EndDownload.
            await Model.EndDownload(0);
        }

        #endregion Meter Command Methods

        #region IUseUpdateMeterDialog, IMeterViewModel

        /// <inheritdoc />
        public override Task SetUpdateAvailability()
        {
            // Firmware updates need only an online meter and no update running here or on any
            // other meter. Options updates are offered only to non-Int Et meters, and Int Et
            // updates only to Int Et meters.
            IsFirmwareUpdateAvailable = IsOnline && !IsUpdateInProgress && !IsAnyMeterUpdateInProgress;
            IsOptionsUpdateAvailable = IsOnline && !Model.IsIntEt && !IsUpdateInProgress && !IsAnyMeterUpdateInProgress;
            IsIntEtUpdateAvailable = IsOnline && Model.IsIntEt && !IsUpdateInProgress && !IsAnyMeterUpdateInProgress;

            return Task.CompletedTask;
        }
        #endregion IUseUpdateMeterDialog, IMeterViewModel

        /// <summary>
        /// Fills the ref values synchronously, so the returned task is already complete. Callers
        /// can use the values without awaiting.
        /// </summary>
        protected Task GetMeterZoneInfo(ref string tmz, ref int tmzHrs, ref int tmzMin)
        {
            var localZone = DateTimeZoneProviders.Tzdb.GetSystemDefault();

            // Missing system properties give an empty zone name and zero hour and minute
            // corrections.
            tmz = Model.SystemPropsJson?["TAG_TIME_ZONE"]?.ToString() ?? string.Empty;
            tmzHrs = ((int?)Model.SystemPropsJson?["TAG_TIMEZONECORRECTION_HRS"]) ?? 0;
            tmzMin = ((int?)Model.SystemPropsJson?["TAG_TIMEZONECORRECTION_MIN"]) ?? 0;

            // A blank or whitespace-only zone name is replaced by the computer's zone id.
            if (string.IsNullOrWhiteSpace(tmz))
            {
                // If there was no meter zone, default assumption is the meter is the same zone
                // as the computer.
                tmz = localZone.Id;
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// The _isDisposed guard makes repeated calls safe. Managed resources are released only
        /// when disposing is true, and the base Dispose runs even if this cleanup throws.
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

        #region Commands
        /// <summary>
        /// Nullable because Dispose(bool) sets it to null after disposing it.
        /// </summary>
        private CompositeDisposable? _disposables;

        // ReSharper disable once NotAccessedField.Local
        private int _activatedCount = 0;
        #endregion Commands

    }
}
