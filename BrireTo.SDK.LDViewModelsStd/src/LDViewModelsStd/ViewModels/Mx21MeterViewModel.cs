/*
 * Turns the status JSON, SD-card state and run flags of one MX21 meter model into bindable
 * view-model state, and drives options and firmware updates for that meter. The constructor wires
 * three reactive helper properties and starts Initialization, and FactoryCreateAsync hands out the
 * instance only after that finishes. Activation then links FreeMem and the SD-card flags into
 * IsSdCardValid, and from there into SetUpdateAvailability. A firmware update flows from
 * UpdateMeterAsync or MultiSelectUpdateMeterAsync into UpdateMeterFirmwareAsync, which runs an
 * upgrade coordinator and stores its request and result in fields that OnMx21CoordinatorProgress,
 * OnUpdateBarChanged and EvaluateUpdateSuccess read later. A separate recovery path watches online
 * state, the update flag and run flags to adopt an upgrade the meter is already performing.
 */
using LDConstants = BrireTo.SDK.LorvaDex.Core.SlmConstants;
namespace BrireTo.SDK.LDViewModelsStd.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reactive;
    using System.Reactive.Disposables;
    using System.Reactive.Linq;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using BrireTo.SDK.LorvaDex.Core;
    using BrireTo.SDK.LorvaDex.Extension;
    using BrireTo.SDK.LorvaDex.Interface;
    using BrireTo.SDK.LorvaDex.Legacy;
    using BrireTo.SDK.LorvaDex.Utilities;
    using BrireTo.SDK.LDConnectionStd.Models;
    using BrireTo.SDK.LDDialogServiceStd;
    using BrireTo.SDK.LDDialogServiceStd.Interface;
    using BrireTo.SDK.LDDialogServiceStd.ViewModels;
    using BrireTo.SDK.ObviRa.Interface;
    using BrireTo.SDK.MimeMex.Properties;
    using BrireTo.SDK.LDViewModelsStd.Base;
    using BrireTo.SDK.LDViewModelsStd.FirmwareUpgrade;
    using BrireTo.SDK.LDViewModelsStd.Interface;
    using BrireTo.SDK.LDViewModelsStd.Utilities;
    using BrireTo.SDK.LDViewModelsStd.ViewModels.Dialogs;
    using Newtonsoft.Json.Linq;
    using ReactiveUI;

    /// <inheritdoc cref="SpartanMeterViewModelBase{M}" />
    /// <summary>
    /// Defines the <see cref="Mx21MeterViewModel" />.
    /// </summary>
    public class Mx21MeterViewModel : SpartanMeterViewModelBase<IMx21MeterModel>, IMx21MeterViewModel
    {
        /// <summary>
        /// Task created in the constructor by InitializeAsync and exposed through Initialization,
        /// so FactoryCreateAsync and other callers can await both base setup and the activation
        /// wiring before using the instance.
        /// </summary>
        private readonly Task _initialization;
        /// <summary>
        /// Backing field for IsDisposed; Dispose checks it so the managed cleanup runs at most
        /// once.
        /// </summary>
        private bool isDisposed;
        private readonly ObservableAsPropertyHelper<bool> _firmwareUpdateAvailable;
        private readonly ObservableAsPropertyHelper<bool> _optionsUpdateAvailable;
        private readonly ObservableAsPropertyHelper<bool> _isFirmwareFlashMismatch;
        /// <summary>
        /// Derived in OnActivated: true while FreeMem is at or above _sdCardFreeMemThreshold.
        /// </summary>
        private bool isSdCardMinFreeMem;
        /// <summary>
        /// Derived in OnActivated as card present AND enough free memory AND not in error; it gates
        /// firmware availability and both update entry points.
        /// </summary>
        private bool isSdCardValid;
        private string sdCardInvalidReason = string.Empty;
        private JObject roomsData;
        private float[] backEraseGraphData;
        private float[] backEraseGraphState;
        private JObject beInfo;
        private string effectivePrmSn = string.Empty;
        /// <summary>
        /// Holds the three ToProperty helpers from the constructor and the SD-card subscriptions
        /// made in OnActivated; Dispose disposes it and sets it to null. The per-activation
        /// CompositeDisposable d is a separate container.
        /// </summary>
        private CompositeDisposable _disposables;
        private int _activatedCount;
        /// <summary>
        /// Compared to FreeMem with &gt;=, so FreeMem 10 gives true and 9.9 gives false.
        /// </summary>
        private readonly float _sdCardFreeMemThreshold = 10f;
        /// <summary>
        /// Set only while coordinator.RunAsync is running and cleared in a finally block, so
        /// OnMx21CoordinatorProgress reads the ownership flags of the update in flight and sees
        /// null at any other time.
        /// </summary>
        private SpartanFirmwareUpgradeRequest _activeMx21CoordinatorRequest;
        /// <summary>
        /// The last request and result stay stored after the run so the Completed case of
        /// EvaluateUpdateSuccess can build the completion message; that case then resets both to
        /// null.
        /// </summary>
        private SpartanFirmwareUpgradeRequest _lastMx21CoordinatorRequest;
        private SpartanFirmwareUpgradeResult _lastMx21CoordinatorResult;
        /// <summary>
        /// Set when UpdateMeterFirmwareAsync starts a coordinator run that does not leave post-DFU
        /// progress to the existing model. While true, EvaluateUpdateSuccess and OnUpdateBarChanged
        /// stop advancing post-upload stages themselves. The ReportingError and Completed cases
        /// clear it.
        /// </summary>
        private bool _mx21CoordinatorOwnsPostDfuStageProgressForCurrentUpdate;
        /// <summary>
        /// True while this view model follows an upgrade it did not start (see
        /// StartRuntimeUpgradeRecoveryAsync). It suppresses the AwaitingConnect handling in
        /// EvaluateUpdateSuccess and the AwaitingConnect stage timeout in OnUpdateStageChanged.
        /// </summary>
        private bool _mx21RuntimeUpgradeRecoveryActive;
        /// <summary>
        /// Together with _lnRange this forms a small cache for GetLnRange, refreshed once it is
        /// older than _refreshThreshold.
        /// </summary>
        private DateTime _lastLnRangeGetTime;
        private JObject _lnRange;

        /// <summary>
        /// With five seconds, a GetLnRange call 3 s after a fetch returns the cached object, while
        /// a call 6 s after it fetches again.
        /// </summary>
        private TimeSpan _refreshThreshold = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Creates the view model and returns a task that completes with it only after
        /// Initialization finishes, so callers never receive an instance whose base setup and
        /// activation hook are still pending.
        /// </summary>
        public static Task<IMx21MeterViewModel> FactoryCreateAsync(
            IMx21MeterModel model, ICommonUtilities commonUtilities, IDevicePanelViewModel container)
        {
            var vm = new Mx21MeterViewModel(model, commonUtilities, container);
            return vm.FactoryInitializeAsync();
        }

        private async Task<IMx21MeterViewModel> FactoryInitializeAsync()
        {
            await Initialization;
            return this;
        }

        public override Task Initialization => _initialization;

        /// <summary>
        /// Awaits the base initialization first, then points ContextViewModel at this instance and
        /// registers OnActivated to run each time ReactiveUI activates the view model.
        /// </summary>
        private async Task InitializeAsync()
        {
            await base.Initialization;
            ContextViewModel = this;
            this.WhenActivated(async d => { await OnActivated(d); });
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Mx21MeterViewModel"/> class.
        /// </summary>
        [Obsolete("This constructor is here for Xaml hinting only!")]
        public Mx21MeterViewModel() : base(null, null, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Mx21MeterViewModel"/> class.
        /// </summary>
        /// <param name="model">The model<see cref="IMx21MeterModel"/>.</param>
        /// <param name="commonUtilities">The commonUtilities<see cref="ICommonUtilities"/>.</param>
        /// <param name="container">The container<see cref="IDevicePanelViewModel"/>.</param>
        public Mx21MeterViewModel(IMx21MeterModel model, ICommonUtilities commonUtilities,
            IDevicePanelViewModel container)
            : base(model, commonUtilities, container)
        {
            _disposables = new CompositeDisposable();
            // Each helper mirrors a source property onto a read-only property on the main-thread
            // scheduler, with initial value false and deferred subscription, so the source is
            // first observed when the mirrored property is first read. The empty Do calls have no
            // effect.
            _firmwareUpdateAvailable = this.WhenAnyValue(x => x.IsFirmwareUpdateAvailable)
                                           .Do(s => { })
                                           .ToProperty(this, x => x.FirmwareUpdateAvailable, false, true, RxApp.MainThreadScheduler)
                                           .DisposeWith(_disposables);
            _optionsUpdateAvailable = this.WhenAnyValue(x => x.IsOptionsUpdateAvailable)
                                          .Do(s => { })
                                          .ToProperty(this, x => x.OptionsUpdateAvailable, false, true, RxApp.MainThreadScheduler)
                                          .DisposeWith(_disposables);
            // Mirrors the model's IsFirmwareFlashMismatch; the initial value is the default,
            // false.
            _isFirmwareFlashMismatch = this.WhenAnyValue(x => x.MyModel.IsFirmwareFlashMismatch)
                                           .ToProperty(this, x => x.IsFirmwareFlashMismatch, deferSubscription: true, scheduler: RxApp.MainThreadScheduler)
                                           .DisposeWith(_disposables);
            // Initialization starts last, after every field above is assigned, so InitializeAsync
            // and the activation hook it registers find the helpers already in place.
            _initialization = InitializeAsync();
        }

        /// <summary>
        /// Runs on each activation. It activates the model when the model supports that, builds the
        /// chain FreeMem → IsSdCardMinFreeMem → IsSdCardValid → SetUpdateAvailability, mirrors
        /// agency support and file-system busy flags, and feeds the recovery handler. An exception
        /// during wiring is turned into text and swallowed, and the method returns a completed task
        /// on every path.
        /// </summary>
        private Task OnActivated(CompositeDisposable d)
        {
            try
            {
                if (Model is IActivatableReactiveObject activatableModel)
                {
                    // Model activation is tied to d, so it ends when this view model deactivates.
                    activatableModel.Activator.Activate().DisposeWith(d);
                }

                // Example: FreeMem 12 sets IsSdCardMinFreeMem to true; a drop to 8 sets it to
                // false.
                this.WhenAnyValue(x => x.FreeMem)
                    .Select(y => y >= _sdCardFreeMemThreshold)
                    .Do(s => { })
                    .Subscribe(y =>
                    {
                        IsSdCardMinFreeMem = y;
                    })
                    .DisposeWith(_disposables);
                // Recomputes validity whenever any of the three flags changes.
                // DistinctUntilChanged skips the write when the combined result is unchanged.
                // Example: present, enough memory and no error give true; an error alone turns it
                // false.
                this.WhenAnyValue(x => x.IsSdCardPresent, x => x.IsSdCardMinFreeMem, x => x.IsSdCardInError,
                        (p, m, e) => p && m && !e)
                    .DistinctUntilChanged()
                    .Do(s => { })
                    .Subscribe(y =>
                    {
                        IsSdCardValid = y;
                    })
                    .DisposeWith(_disposables);
                // Select calls SetUpdateAvailability for each distinct validity value; the
                // subscription ignores the task that call returns.
                this.WhenAnyValue(x => x.IsSdCardValid).DistinctUntilChanged().Select(y => SetUpdateAvailability())
                    .Subscribe()
                    .DisposeWith(_disposables);
                this.WhenAnyValue(x => x.Model.IsAgencySupportEnabled)
                    .Subscribe(y =>
                    {
                        IsAgencySupportEnabled = y;
                    })
                    .DisposeWith(d);
                this.WhenAnyValue(x => x.MyModel.FileSystemBusy)
                    .Subscribe(y =>
                    {
                        FileOpInProgress = y;
                    })
                    .DisposeWith(d);

                // Combines online state, the update flag and run flags, each observed on the main
                // thread, into one anonymous value. Anonymous types compare by value, so
                // DistinctUntilChanged drops repeated states. Concat starts each
                // HandleRuntimeUpgradeRecoveryStateAsync call only after the previous one has
                // finished, so recovery transitions are handled strictly in order.
                Observable.CombineLatest(
                        this.WhenAnyValue(x => x.IsOnline).ObserveOn(RxApp.MainThreadScheduler),
                        this.WhenAnyValue(x => x.IsUpdateInProgress).ObserveOn(RxApp.MainThreadScheduler),
                        this.WhenAnyValue(x => x.Model.MeterRunFlags).ObserveOn(RxApp.MainThreadScheduler),
                        (online, updating, runFlags) => new { online, updating, runFlags })
                    .DistinctUntilChanged()
                    .Select(state => Observable.FromAsync(() => HandleRuntimeUpgradeRecoveryStateAsync(state.online, state.updating, state.runFlags)))
                    .Concat()
                    .Subscribe()
                    .DisposeWith(d);
                Disposable.Create(() => { })
                    .DisposeWith(d);
            }
            catch (Exception ex)
            {
                // The exception is only converted to text; nothing is rethrown or shown to the
                // user.
                ex.ToFullExceptionString();
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Gets a value indicating whether IsDisposed.
        /// </summary>
        public override bool IsDisposed
        {
            get => isDisposed;
            set => this.RaiseAndSetIfChanged(ref isDisposed, value);
        }

        /// <summary>
        /// Gets a value indicating whether FirmwareUpdateAvailable.
        /// </summary>
        public override bool FirmwareUpdateAvailable => _firmwareUpdateAvailable.Value;

        /// <summary>
        /// Gets a value indicating whether OptionsUpdateAvailable.
        /// </summary>
        public override bool OptionsUpdateAvailable => _optionsUpdateAvailable.Value;

        /// <summary>
        /// Gets a value indicating whether IsFirmwareFlashMismatch.
        /// </summary>
        public bool IsFirmwareFlashMismatch => _isFirmwareFlashMismatch.Value;

        public bool IsSdCardMinFreeMem
        {
            get => isSdCardMinFreeMem;
            set => this.RaiseAndSetIfChanged(ref isSdCardMinFreeMem, value);
        }

        public bool IsSdCardValid
        {
            get => isSdCardValid;
            set => this.RaiseAndSetIfChanged(ref isSdCardValid, value);
        }

        /// <summary>
        /// Set by OptionsUpdateAvailableChanged from GetSdCardInvalidReason, and empty while the
        /// card is valid.
        /// </summary>
        public string SdCardInvalidReason
        {
            get => sdCardInvalidReason;
            set => this.RaiseAndSetIfChanged(ref sdCardInvalidReason, value);
        }

        /// <summary>
        /// Replaced by ExtractJsonProperty with the rooms JSON after curve arrays and rounding have
        /// been applied.
        /// </summary>
        public JObject RoomsData
        {
            get => roomsData;
            set => this.RaiseAndSetIfChanged(ref roomsData, value);
        }

        /// <summary>
        /// Gets or sets the BackEraseGraphData.
        /// </summary>
        [KoObservableArray]
        [JsonFloatConversion]
        public float[] BackEraseGraphData
        {
            get => backEraseGraphData;
            set => this.RaiseAndSetIfChanged(ref backEraseGraphData, value);
        }

        /// <summary>
        /// Gets or sets the BackEraseGraphState.
        /// </summary>
        [KoObservableArray]
        [JsonFloatConversion]
        public float[] BackEraseGraphState
        {
            get => backEraseGraphState;
            set => this.RaiseAndSetIfChanged(ref backEraseGraphState, value);
        }

        /// <summary>
        /// Holds the BeInfo object from a back-erase graph message and keeps its previous value
        /// when a message lacks one.
        /// </summary>
        public JObject BeInfo
        {
            get => beInfo;
            set => this.RaiseAndSetIfChanged(ref beInfo, value);
        }

        /// <summary>
        /// Set from the effective preamp serial message; a JSON null becomes an empty string.
        /// </summary>
        public string EffectivePrmSn
        {
            get => effectivePrmSn;
            set => this.RaiseAndSetIfChanged(ref effectivePrmSn, value);
        }

        /// <summary>
        /// The ExtractJsonProperty.
        /// </summary>
        /// <param name="pair">The pair<see cref="KeyValuePair{string, JToken}"/>.</param>
        /// <returns>The <see cref="Task"/>.</returns>
        public override async Task ExtractJsonProperty(KeyValuePair<string, JToken> pair)
        {
            // Keys are matched case-insensitively by lowercasing them. Three groups are handled
            // here and every other key goes to the base class. Any exception, for example from a
            // curve section without a Number, is swallowed, and properties already assigned keep
            // their values.
            try
            {
                // A null value passes this test, because null?.Type is null and so differs from
                // Undefined; only an explicit Undefined token is skipped.
                if (pair.Value?.Type != JTokenType.Undefined)
                    switch (pair.Key.ToLower())
                    {
                        case "roomsncrc":
                        case "roomsdata":
                            if (pair.Value is JObject data)
                            {
                                if (data["RaNc"] != null)
                                {
                                    // The helper maps the NC number to a curve index. A negative
                                    // index gets an empty Curve array; otherwise Curve becomes a
                                    // JArray built from the matching row of the constant NC table.
                                    int curveIndex = TaldeFen.GetNcCurveIndex(data["RaNc"]["Number"].Value<int>());

                                    data["RaNc"]["Curve"] =
                                        curveIndex >= 0 ? new JArray(LDConstants.NcCurves[curveIndex]) : new JArray();
                                }

                                if (data["RaRc"] != null)
                                {
                                    // The same lookup for the RaRc section, using the RC tables.
                                    int curveIndex = TaldeFen.GetRcCurveIndex(data["RaRc"]["Number"].Value<int>());

                                    data["RaRc"]["Curve"] =
                                        curveIndex >= 0 ? new JArray(LDConstants.RcCurves[curveIndex]) : new JArray();
                                }

                                if (data["RaNr"] != null)
                                {
                                    // The same lookup for the RaNr section, using the NR tables.
                                    int curveIndex = TaldeFen.GetNrCurveIndex(data["RaNr"]["Number"].Value<int>());

                                    data["RaNr"]["Curve"] =
                                        curveIndex >= 0 ? new JArray(LDConstants.NrCurves[curveIndex]) : new JArray();
                                }

                                // Round RaOb1 values to whole numbers
                                if (data["RaOb1"] is JArray raOb1Array)
                                {
                                    // Math.Round uses round-half-to-even here, so 2.5 becomes 2,
                                    // 3.5 becomes 4 and 1.4 becomes 1. The results are stored as
                                    // floats in a new array that replaces the old one.
                                    data["RaOb1"] = new JArray(
                                        raOb1Array.Select(v => (float)Math.Round((float)v)));
                                }

                                // Assigned only after all edits, so subscribers see the finished
                                // object in a single change notification.
                                RoomsData = data;
                            }

                            break;

                        case "be graph data":
                        case "begraph":
                        case "be graph":
                            // Each part is optional. A missing State, Data or BeInfo leaves the
                            // previous property value untouched, and tokens of the wrong kind (not
                            // an array or not an object) are ignored.
                            if (pair.Value is JObject bedata)
                            {
                                if (bedata["BeGraph"] != null && bedata["BeGraph"]["State"] != null)
                                {
                                    if (bedata["BeGraph"]["State"] is JArray stateData)
                                    {
                                        // Every token is cast to float, so a non-numeric entry
                                        // throws and the outer catch ends the whole extraction.
                                        BackEraseGraphState =
                                            stateData.Select(j => (float)j)
                                                    .ToArray();
                                    }
                                }

                                if (bedata["BeGraph"] != null && bedata["BeGraph"]["Data"] != null)
                                {
                                    if (bedata["BeGraph"]["Data"] is JArray graphData)
                                    {
                                        BackEraseGraphData =
                                            graphData.Select(j => (float)j)
                                                .ToArray();
                                    }
                                }

                                if (bedata["BeInfo"] != null)
                                {
                                    if (bedata["BeInfo"] is JObject info)
                                    {
                                        BeInfo = info;
                                    }
                                }
                            }

                            break;
                        case "effective preamp serial":
                            // An explicit cast of the token to string; a JSON null yields null,
                            // which is replaced by an empty string.
                            EffectivePrmSn = (string)pair.Value ?? string.Empty;
                            break;

                        default:
                            // Unknown keys are delegated so that base-class properties are still
                            // parsed through this override.
                            await base.ExtractJsonProperty(pair);
                            break;
                    }
            }
            catch (Exception ex)
            {
                ex.ToFullExceptionString();
            }
        }

        public override async Task<bool> FirmwareUpdateAvailableChanged()
        {
            // Builds the firmware tooltip from the current flags and returns
            // FirmwareUpdateAvailable unchanged. Reasons are collected only when the update is
            // unavailable: agency approval first, then either the offline/BLE reason or the
            // SD-card reasons. A missing card excludes the other two card reasons. Example: agency
            // approved and no card give "The firmware cannot be updated:" followed by two "- "
            // lines.
            List<string> notAvailableMsg = new List<string>();

            if (!FirmwareUpdateAvailable)
            {
                // FirmwareUpdateAvailable is false
                if (IsFirmwareAgencyApproved)
                {
                    notAvailableMsg.Add(Resources.GIDS_FwUpdateNoAvailableOnAgencyApproved);
                }

                if (!IsOnline || Model.IsBleConnection)
                {
                    notAvailableMsg.Add(Resources.GIDS_upgradeFirmwareDisabledTooltip);
                }
                else
                {
                    if (!IsSdCardPresent)
                    {
                        notAvailableMsg.Add(Resources.GIDS_SdCardIsMissing);
                    }
                    else
                    {
                        if (IsSdCardInError)
                        {
                            notAvailableMsg.Add(Resources.GIDS_SdCardError);
                        }

                        if (!IsSdCardMinFreeMem)
                        {
                            notAvailableMsg.Add(Resources.GIDS_SdCardNoFreeMemory);
                        }
                    }
                }
            }

            // When no reason was collected, the standard tooltip is used. This covers an available
            // update and also an unavailable one whose cause is not listed above.
            if (notAvailableMsg.Any())
                FirmwareUpdateTooltip =
                    $"The firmware cannot be updated:\n- {string.Join("\n- ", notAvailableMsg)}";
            else
                FirmwareUpdateTooltip = Resources.GIDS_upgradeFirmwareTooltip;
            return FirmwareUpdateAvailable;
        }

        public override async Task<bool> OptionsUpdateAvailableChanged()
        {
            // On non-BLE connections the SD-card reason is refreshed first. The tooltip then shows
            // the upload text when options are available; otherwise it shows the card reason if
            // the card is invalid, or the disabled text if the card is fine. BLE connections skip
            // the card check. Both branches return OptionsUpdateAvailable.
            if (Model.Connection.ConnectionType != ConnectionType.BLE)
            {
                SdCardInvalidReason = IsSdCardValid ? string.Empty : await GetSdCardInvalidReason().ConfigureAwait(false);
                var invalidReason = IsSdCardValid
                    ? Resources.GIDS_uploadOptionsDisabledTooltip
                    : string.Format(Resources.GIDS_UnableToUpdate, SdCardInvalidReason);
                OptionsUpdateTooltip = OptionsUpdateAvailable
                    ? Resources.GIDS_uploadOptionsTooltip
                    : invalidReason;
            }
            else
            {
                OptionsUpdateTooltip = OptionsUpdateAvailable
                    ? Resources.GIDS_uploadOptionsTooltip
                    : Resources.GIDS_uploadOptionsDisabledTooltip;
            }
            return await Task.FromResult(OptionsUpdateAvailable).ConfigureAwait(false);
        }

        /// <summary>
        /// The DoBackErase.
        /// </summary>
        /// <param name="seconds">The seconds<see cref="int"/>.</param>
        /// <returns>The <see cref="Task{bool}"/>.</returns>
        public async Task<bool> DoBackErase(int seconds)
        {
            var result = false;
            // Sends one command carrying the number of seconds. The method returns true only when
            // a response arrives with Success true; a null response or a failure gives false.
            var jsonResponse = await MyModel.SendSpartanCommand($"M13,{seconds}", false);
            if (jsonResponse?.Success == true)
            {
                result = true;
            }

            return result;
        }

        /// <inheritdoc cref="IMx21MeterViewModel" />
        public Task<string> GetSdCardInvalidReason()
        {
            // Returns only the first problem, in the order missing card, low free memory, card
            // error, and returns an empty string when there is none. Example: a present card that
            // is in error and short of memory reports the low-memory text.
            return Task.FromResult(!IsSdCardPresent
                ? Resources.GIDS_SdCardIsMissing
                : !IsSdCardMinFreeMem
                    ? Resources.GIDS_SdCardNoFreeMemory
                    : IsSdCardInError
                        ? Resources.GIDS_SdCardError
                        : string.Empty);
        }

        public override string ToString()
        {
            // Uses the runtime type name, so a subclass shows its own name followed by the header
            // text.
            return $"{GetType().Name} {HeaderText}";
        }

        public override async Task<JsonResponse> SetRunStateAsync(RunState state)
        {
            JsonResponse response;
            var currRunState = Model.MeterRunState;

            // StopReset and StopStored go straight to the model's reset and store requests; every
            // other state is handled by the base class.
            switch (state)
            {
                case RunState.StopReset:
                    response = await Model.ResetAsync().ConfigureAwait(false);
                    break;

                case RunState.StopStored:
                    response = await Model.StoreAsync().ConfigureAwait(false);
                    break;

                default:
                    response = await base.SetRunStateAsync(state);
                    break;
            }

            return response;
        }

        public override async Task<JsonResponse> SetRunStateForUpdateAsync()
        {
            // Preparing for an update always means a reset. UpdateMeterAsync then checks that the
            // response text contains "Reset".
            return await Model.ResetAsync().ConfigureAwait(false);
        }

        public override async Task UpdateMeterAsync(string filePath, UpdateFileType uft, CancellationToken token)
        {
            // Entry point for a single-meter update from a file. It validates the file, brings the
            // meter to StopReset after asking the user, stops with a dialog when the SD card is
            // invalid, and then runs the options branch or the archive branch. When the update
            // does not start after the file check, the final else clears the flags and reports the
            // option upload as unsuccessful.
            var msg = Resources.GIDS_CannotBeNullOrEmpty;
            // A null, empty or nonexistent path clears the flags and throws ArgumentNullException
            // before any meter command is sent.
            var proceed = !string.IsNullOrEmpty(filePath) && File.Exists(filePath);
            if (!proceed)
            {
                IsUpdateInProgress = false;
                IsUpdatePanelVisible = false;
                throw new ArgumentNullException(nameof(filePath), msg);
            }

            proceed = CheckValidUpdateRunState();
            if (!proceed)
            {
                // The prompt text depends on whether the meter is currently running; a null
                // Container counts as the user declining.
                var confirmMsg = RunState.Running == Model.MeterRunState
                    ? Resources.GIDS_stopStoreRebootYesNo
                    : Resources.GIDS_StoreRebootYesNo;
                proceed = Container?.ShowConfirmUpdateStopsMeter(confirmMsg) == true;
                if (proceed)
                {
                    var response = await SetRunStateForUpdateAsync().ConfigureAwait(false);
                    try
                    {
                        // The reset counts only when the response succeeded and its text contains
                        // "Reset"; otherwise an error is shown and proceed stays false.
                        proceed = response?.Success == true && response.ToString().Contains("Reset");

                        if (!proceed)
                        {
                            var msg2 = string.Format(Resources.GIDS_UnableToSetMeterStateTo,
                                RunState.StopReset) ?? "";
                            await ShowUpdateError(msg2);
                        }
                    }
                    finally
                    {
                        response?.Dispose();
                    }
                }
            }

            // Checked after the reset, so a user who agreed to stop the meter is still told about
            // the card; the update then does not start.
            if (proceed && !IsSdCardValid)
            {
                var scedvm = new SdCardErrorDialogViewModel(this);
                var sdCardError = await GetSdCardInvalidReason().ConfigureAwait(false);
                scedvm.SdCardError = string.Format(Resources.GIDS_UnableToUpdate, sdCardError);
                await Observable.StartAsync(async () => await DialogService.InvokeCustom(scedvm).ConfigureAwait(false));
                proceed = false;
            }

            if (proceed)
            {
                try
                {
                    // Flags and the first stage are set and the progress handler is attached
                    // before the branch. The finally below detaches the handler on every path that
                    // reaches this try.
                    UpdateMeter updated = null;
                    IsUpdateInProgress = true;
                    IsUpdatePanelVisible = true;
                    UpdateStage = UpdateProgressStage.Upload;
                    Model.UpdateProgress += OnUpdateProgress;

                    switch (uft)
                    {
                        // Options are uploaded with an indeterminate bar and UpdateProgressSpeed
                        // 9. A failed response shows its error text, and the response is disposed
                        // either way.
                        case UpdateFileType.Mx21Options:
                        {
                            IsProgressIndeterminate = true;
                            updated = new UpdateMeter(this, UpdateType.Options)
                            {
                                OldVersion = $"{OptionFlags}",
                                UpdateStage = UpdateStage,
                                UpdateKind = UpdateKind.Mx21HttpUpdate
                            };

                            await Container.AddUpdatingMeter(updated).ConfigureAwait(false);

                            UpdateProgressSpeed = 9;
                            var response = await UpdateMeterOptionsAsync(filePath, uft, token).ConfigureAwait(false);
                            try
                            {
                                if (response?.Success == false)
                                {
                                    await ShowUpdateError(response.ErrorMsg);
                                }
                            }
                            finally
                            {
                                response?.Dispose();
                            }

                            IsProgressIndeterminate = false;
                            break;
                        }

                        // Archive branch: extract the files, reject the archive when no update/DFU
                        // file was found, validate the versions, then store Extracted and
                        // FileNameVersion for later stages before the firmware upload starts.
                        case UpdateFileType.ZipArchive:
                        {
                            var extracted = await GetUpdateFileFromArchiveAsync(filePath).ConfigureAwait(false);
                            if (string.IsNullOrWhiteSpace(extracted.UpdateOrDfuFile))
                            {
                                msg = Resources.GIDS_FailedToExtract;
                                throw new ArgumentNullException(nameof(extracted.UpdateOrDfuFile), msg);
                            }

                            var tuple = await ValidateFromToVersionAsync(extracted).ConfigureAwait(false);
                            extracted = tuple.Item1;
                            var v = tuple.Item2;
                            var versions = tuple.Item3;
                            Extracted = extracted;
                            FileNameVersion = versions.Item2;

                            // The versions shown to the user include the BLE part unless BLE is
                            // disabled. EvaluateUpdateSuccess later compares NewVersion with the
                            // installed combined version.
                            updated = new UpdateMeter(this, UpdateType.Firmware)
                            {
                                OldVersion = IsBleDisabled
                                    ? Model.FirmwareVersion
                                    : MungeDfuBleVersions(Model.FirmwareVersion, MyModel.BleFwVersion),
                                NewVersion = IsBleDisabled
                                    ? extracted.UpdateOrDfuVersion
                                    : MungeDfuBleVersions(extracted.UpdateOrDfuVersion, v),
                                UpdateStage = UpdateStage,
                                UpdateKind = UpdateKind.Mx21HttpUpdate
                            };

                            await Container.AddUpdatingMeter(updated).ConfigureAwait(false);

                            UpdateProgressSpeed = 1;
                            var response =
                                await UpdateMeterFirmwareAsync(extracted, uft, token).ConfigureAwait(false);
                            try
                            {
                                if (response?.Success == false)
                                {
                                    await ShowUpdateError(response.ErrorMsg);
                                }
                            }
                            finally
                            {
                                response?.Dispose();
                            }

                            break;
                        }
                    }
                }
                catch (ArgumentNullException ex)
                {
                    // Both catch blocks do the same work: show the message, mark the stage as an
                    // error, and clear the update flags. ArgumentNullException covers the
                    // extraction failure above.
                    ex.ToFullExceptionString();
                    await ShowUpdateError(ex.Message);
                    await MarkUpdateStageErrorAsync().ConfigureAwait(false);
                    ResetActiveUpdateFlags();
                }
                catch (Exception ex)
                {
                    ex.ToFullExceptionString();
                    await ShowUpdateError(ex.Message);
                    await MarkUpdateStageErrorAsync().ConfigureAwait(false);
                    ResetActiveUpdateFlags();
                }
                finally
                {
                    // Runs whenever the try block was entered: it stops the timeout, detaches the
                    // progress handler and clears the shared LDStateFlags upgrading flag. When the
                    // stage ended in ReportingError, the container is asked to re-check its
                    // updating meters.
                    await StopUpdateTimeout();
                    Model.UpdateProgress -= OnUpdateProgress;

                    LDStateFlags.IsAnyMeterUpgrading = false;
                    if (UpdateStage == UpdateProgressStage.ReportingError)
                    {
                        await Container.CheckUpdatingMeters(this).ConfigureAwait(false);
                    }
                }
            }
            else
            {
                // Nothing was started, so the flags are cleared and the option upload is reported
                // as unsuccessful.
                IsUpdateInProgress = false;
                IsUpdatePanelVisible = false;
                LDStateFlags.IsAnyMeterUpgrading = false;
                OnOptionUploadFinished(false);
            }
        }

        public override async Task MultiSelectUpdateMeterAsync(ExtractedFiles extracted, UpdateFileType uft, CancellationToken token)
        {
            // Variant for updates started from a multi-selection, with the files already
            // extracted. Unlike UpdateMeterAsync, it sends StopReset without asking the user, and
            // its catch blocks only mark the stage as an error without showing the message.
            var proceed = CheckValidUpdateRunState();
            if (!proceed)
            {
                var response = await SetRunStateAsync(RunState.StopReset).ConfigureAwait(false);
                try
                {
                    if (response?.Success == true)
                    {
                        // Success alone is not enough; the response text must also contain
                        // "Reset".
                        proceed = response.ToString().Contains("Reset");
                    }

                    if (!proceed)
                    {
                        var msg2 = string.Format(Resources.GIDS_UnableToSetMeterStateTo,
                            RunState.StopReset) ?? "";
                        await ShowUpdateError(msg2);
                    }
                }
                finally
                {
                    response?.Dispose();
                }
            }

            if (proceed && !IsSdCardValid)
            {
                var scedvm = new SdCardErrorDialogViewModel(this);
                var sdCardError = await GetSdCardInvalidReason();
                scedvm.SdCardError = string.Format(Resources.GIDS_UnableToUpdate, sdCardError);
                await Observable.StartAsync(async () => await DialogService.InvokeCustom(scedvm).ConfigureAwait(false));
                proceed = false;
            }

            if (proceed)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(extracted.UpdateOrDfuFile))
                    {
                        var msg = Resources.GIDS_FailedToExtract;
                        throw new ArgumentNullException(nameof(extracted.UpdateOrDfuFile), msg);
                    }

                    var tuple = await ValidateFromToVersionAsync(extracted).ConfigureAwait(false);
                    extracted = tuple.Item1;
                    var bleVersion = tuple.Item2;
                    var versions = tuple.Item3;
                    Extracted = extracted;
                    FileNameVersion = versions.Item2;
                    // Flags and stage are set only after version validation, and the stage starts
                    // at ResetMeter rather than Upload.
                    LDStateFlags.IsAnyMeterUpgrading = true;
                    IsUpdateInProgress = true;
                    IsUpdatePanelVisible = true;
                    UpdateStage = UpdateProgressStage.ResetMeter;
                    Model.UpdateProgress += OnUpdateProgress;

                    var updated = new UpdateMeter(this, UpdateType.Firmware)
                    {
                        OldVersion = IsBleDisabled
                            ? Model.FirmwareVersion
                            : MungeDfuBleVersions(Model.FirmwareVersion, MyModel.BleFwVersion),
                        NewVersion = IsBleDisabled
                            ? extracted.UpdateOrDfuVersion
                            : MungeDfuBleVersions(extracted.UpdateOrDfuVersion, bleVersion),
                        UpdateStage = UpdateStage,
                        UpdateKind = UpdateKind.Mx21HttpUpdate
                    };
                    await Container.AddUpdatingMeter(updated).ConfigureAwait(false);

                    UpdateProgressSpeed = 1;
                    var response = await UpdateMeterFirmwareAsync(extracted, uft, token).ConfigureAwait(false);
                    try
                    {
                        var msg = "";
                        // A failed response both shows its message and marks the stage as an error
                        // here, because no catch block runs for it.
                        if (response?.Success == false)
                        {
                            msg = response.ErrorMsg;
                            await ShowUpdateError(msg);
                            await MarkUpdateStageErrorAsync().ConfigureAwait(false);
                        }
                    }
                    finally
                    {
                        response?.Dispose();
                    }
                }
                catch (ArgumentNullException ex)
                {
                    ex.ToFullExceptionString();
                    await MarkUpdateStageErrorAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    ex.ToFullExceptionString();
                    await MarkUpdateStageErrorAsync().ConfigureAwait(false);
                }
                finally
                {
                    await StopUpdateTimeout();
                    Model.UpdateProgress -= OnUpdateProgress;
                    LDStateFlags.IsAnyMeterUpgrading = false;
                    if (UpdateStage == UpdateProgressStage.ReportingError)
                    {
                        await Container.CheckUpdatingMeters(this).ConfigureAwait(false);
                    }
                }
            }
            else
            {
                IsUpdateInProgress = false;
                IsUpdatePanelVisible = false;
                LDStateFlags.IsAnyMeterUpgrading = false;
            }
        }

        /// <summary>
        /// Firmware files are looked up through GetPathProgData with the pattern *.fwx21.
        /// </summary>
        public override string GetLatestFirmwareUpdateFilePath()
        {
            return GetPathProgData.Firmware("*.fwx21");
        }

        public override string GetLatestOptionsUpdateFilePath()
        {
            // Default to desktop location for MX21 options files
            var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            // The Desktop folder is searched for files matching *.opx21.
            var searchPattern = "*.opx21";
            return GetUpdateFilePath(desktopPath, searchPattern);
        }

        public override async Task<(bool, string)> EvaluateUpdateSuccess(UpdateMeter updated)
        {
            // Judges update progress for the given record. It acts only when the record belongs to
            // this view model; otherwise it returns (true, empty). Early stages return success
            // with no message. Post-upload stages advance the local stage unless the coordinator
            // owns that progress. AwaitingConnect confirms the meter and compares versions, and
            // Completed reports the coordinator result. Exceptions are swallowed and the tuple
            // built so far is returned.
            var result = true;
            var result2 = string.Empty;
            var cr = Environment.NewLine;
            var connection = Model.Connection;
            if (this == updated.UpdateViewModel)
            {
                try
                {
                    // Offline, serial or offline-type connections count as offline. In that case
                    // AwaitingConnect only shows the waiting message instead of querying the
                    // meter.
                    var isOfflineConnection = connection is OfflineConnection ||
                                              connection?.ConnectionType == ConnectionType.Serial ||
                                              connection?.ConnectionType == ConnectionType.Offline;
                    switch (updated.UpdateStage)
                    {
                        // The meter is still receiving or unpacking at these stages, so nothing is
                        // judged yet and the result stays (true, empty).
                        case UpdateProgressStage.ResetMeter:
                        case UpdateProgressStage.DownloadFwSelectToInstall:
                        case UpdateProgressStage.Upload:
                        case UpdateProgressStage.Unbundle:
                        case UpdateProgressStage.WaitingForReboot:
                            break;

                        case UpdateProgressStage.IdleLevelCalibration:
                            // Records whether this stage was entered over BLE;
                            // ShowUnbundleMessageAsync then waits 60 instead of 30 seconds.
                            StageChangeViaBleTransition = connection?.ConnectionType == ConnectionType.BLE;
                            UpdateBar = 0;
                            if (CoordinatorOwnsMx21PostDfuStageProgress())
                            {
                                break;
                            }

                            await ShowPostUploadProgress();
                            break;

                        case UpdateProgressStage.CalibratingNc:
                            if (CoordinatorOwnsMx21PostDfuStageProgress())
                            {
                                break;
                            }

                            // Without coordinator ownership, CalibratingNc is advanced directly to
                            // CoolingAndAdjustingNc, and the new stage is copied to the record.
                            UpdateStage = UpdateProgressStage.CoolingAndAdjustingNc;
                            updated.UpdateStage = UpdateStage;
                            break;

                        case UpdateProgressStage.CoolingAndAdjustingNc:
                            if (CoordinatorOwnsMx21PostDfuStageProgress())
                            {
                                break;
                            }

                            // Cooling ends the locally driven sequence: the bar is filled, the
                            // waiting message is shown, the stage becomes AwaitingConnect and the
                            // progress bar is hidden.
                            UpdateBar = 100;
                            UpdateMessage = Resources.GIDS_waitingForConnection;
                            UpdateStage = UpdateProgressStage.AwaitingConnect;
                            updated.UpdateStage = UpdateStage;
                            IsProgressIndeterminate = false;
                            IsProgressBarVisible = false;
                            break;

                        case UpdateProgressStage.ReportingError:
                            // An error ends the update. The result becomes false with the simple
                            // failure text, ownership is cleared and the stage is set to
                            // Completed. A 1 second delay comes before the container re-checks its
                            // meters.
                            result = false;
                            result2 = Resources.GIDS_FirmwareUpdateFailedSimple;
                            _mx21CoordinatorOwnsPostDfuStageProgressForCurrentUpdate = false;
                            UpdateStage = UpdateProgressStage.Completed;
                            updated.UpdateStage = UpdateStage;
                            IsProgressIndeterminate = false;
                            IsProgressBarVisible = false;
                            await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
                            await Container.CheckUpdatingMeters(this).ConfigureAwait(false);
                            break;

                        case UpdateProgressStage.AwaitingConnect:
                            // Recovery runs and coordinator-owned updates finish through other
                            // paths, so this case does nothing for them.
                            if (_mx21RuntimeUpgradeRecoveryActive || CoordinatorOwnsMx21PostDfuStageProgress())
                            {
                                break;
                            }

                            if (isOfflineConnection)
                            {
                                UpdateMessage = Resources.GIDS_waitingForConnection;
                                break;
                            }

                            // The meter counts as reconnected only when the about info contains a
                            // serial number. A missing object or key becomes "Error", and the
                            // stage then stays unchanged until the next evaluation.
                            HasGoneOffline = true;
                            var aboutInfo = await GetAboutInfo().ConfigureAwait(false);
                            await Task.Delay(TimeSpan.FromMilliseconds(500)).ConfigureAwait(false);
                            if ((aboutInfo?["Serial Number"]?.ToString() ?? "Error") != "Error")
                            {
                                // Run flags are cleared and the meter is put into StopReset before
                                // the result is reported.
                                Model.MeterRunFlags = 0;

                                await SetRunStateAsync(RunState.StopReset);
                                // Skipped when another path has already marked the record
                                // Completed, so the result is not reported twice.
                                if (UpdateProgressStage.Completed != updated.UpdateStage)
                                {
                                    UpdateStage = UpdateProgressStage.Completed;
                                    updated.UpdateStage = UpdateStage;
                                    IsProgressIndeterminate = false;
                                    IsProgressBarVisible = false;
                                    switch (updated.UpdateType)
                                    {
                                        case UpdateType.Firmware:
                                        {
                                            var fwVer = Model.FirmwareVersion;
                                            var bleVer = IsBleDisabled
                                                ? string.Empty
                                                : MyModel.BleFwVersion;
                                            var dfuVer = IsBleDisabled
                                                ? fwVer
                                                : MungeDfuBleVersions(fwVer, bleVer);
                                            // Success requires an exact string match between the
                                            // version recorded when the upload started and the
                                            // combined version now read from the model.
                                            result = updated.NewVersion == dfuVer;
                                            result2 = result
                                                ? $"{Resources.GIDS_firmwareUpdateSuccessful}{cr}\t{Resources.GIDS_MODEL}: {Model.MeterType.GetFullModelString()}{cr}\t{Resources.GIDS_SERIAL_NUMBER}: {SerialNumber}{cr}\t{Resources.GIDS_firmware}: {string.Format(Resources.GIDS_fromVersionToVersion, updated.OldVersion, dfuVer)}"
                                                : $"{Resources.GIDS_firmwareFailedToUpdate}{cr}{cr}\t{Resources.GIDS_Expected}: {updated.NewVersion},\t{Resources.GIDS_actual}: {dfuVer}";
                                            break;
                                        }

                                        case UpdateType.Options:
                                        {
                                            // reset to default to clear defaults bit
                                            var defaultOptionMask = GetDefaultOptionMask();
                                            // Example: options 0b1011 with default mask 0b0010
                                            // give 0b1001, so only the non-default bits are turned
                                            // into text.
                                            var options = OptionFlags;
                                            options &= ~defaultOptionMask;
                                            var optionsText = OptionsToText(options);
                                            result2 =
                                                $"{Resources.GIDS_optionsUpdateCompleted}{cr}{optionsText}{cr}{Resources.GIDS_optionsUpdateCompletedVersionLimitWarning}";
                                            break;
                                        }
                                    }
                                }

                                await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
                                await Container.CheckUpdatingMeters(this).ConfigureAwait(false);
                            }
                            aboutInfo = null;

                            break;

                        case UpdateProgressStage.Completed:
                            // Completion: read the multi-meter state first, fill the bar, take the
                            // stored coordinator result (falling back to the current result when
                            // none is stored) and build its message. The stored request, result
                            // and ownership flag are then cleared so the next update starts clean.
                            var isMultiMeterUpdateActive = Container?.IsMultiMeterFirmwareUpdateActiveFor(this) ?? false;
                            UpdateBar = 100;
                            ShowUnbundleProgress = false;
                            IsProgressIndeterminate = false;
                            IsProgressBarVisible = false;
                            result = _lastMx21CoordinatorResult?.Success ?? result;
                            result2 = BuildMx21CoordinatorCompletionMessage(updated, _lastMx21CoordinatorRequest, _lastMx21CoordinatorResult);
                            _lastMx21CoordinatorRequest = null;
                            _lastMx21CoordinatorResult = null;
                            _mx21CoordinatorOwnsPostDfuStageProgressForCurrentUpdate = false;
                            // During a multi-meter firmware update the panel stays visible;
                            // otherwise it is hidden on the UI thread without waiting for that to
                            // finish.
                            if (!isMultiMeterUpdateActive)
                            {
                                _commonUtilities.DispatcherHelper.CheckBeginInvokeOnUi(() =>
                                {
                                    IsUpdateInProgress = false;
                                    IsUpdatePanelVisible = false;
                                }).SafeFireAndForget();
                            }

                            await StopUpdateTimeout();
                            break;

                        default:
                            // Relies on enum order: when the record's stage is lower than the
                            // local stage it is moved forward, never backward.
                            bool weAreBehind = updated.UpdateStage < UpdateStage;
                            if (weAreBehind)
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

            return (result, result2);
        }

        public override bool CheckValidUpdateRunState()
        {
            // An update may start only in StopReset; both update entry points reset the meter when
            // this returns false.
            var result = RunState.StopReset == Model.MeterRunState;
            return result;
        }

        private async Task HandleRuntimeUpgradeRecoveryStateAsync(bool isOnline, bool isUpdateInProgress, uint runFlags)
        {
            // Adopts an upgrade the meter runs on its own, one state at a time as fed by
            // OnActivated. When not active, recovery starts if the meter is online, no update is
            // running and run flags are exactly 9. When active: stop quietly if the update flag
            // drops, show AwaitingConnect while offline, show Unbundle while the flags stay 9, and
            // complete once online with any other flags.
            bool isMaintenanceRunState = 9u == runFlags;

            if (!_mx21RuntimeUpgradeRecoveryActive)
            {
                if (isOnline && !isUpdateInProgress && isMaintenanceRunState)
                {
                    await StartRuntimeUpgradeRecoveryAsync();
                }

                return;
            }

            if (!isUpdateInProgress)
            {
                // The update flag was cleared elsewhere, so recovery only stops tracking and
                // changes nothing else.
                _mx21RuntimeUpgradeRecoveryActive = false;
                return;
            }

            if (!isOnline)
            {
                if (UpdateProgressStage.AwaitingConnect != UpdateStage)
                {
                    ShowUnbundleProgress = false;
                    UpdateMessage = Resources.GIDS_waitingForConnection;
                    UpdateStage = UpdateProgressStage.AwaitingConnect;
                    await Container.SetUpdateStage(this, UpdateStage);
                }

                return;
            }

            if (isMaintenanceRunState)
            {
                // After a reconnect, the stage moves from AwaitingConnect back to Unbundle while
                // the flags are still 9.
                if (UpdateProgressStage.AwaitingConnect == UpdateStage)
                {
                    UpdateStage = UpdateProgressStage.Unbundle;
                    await Container.SetUpdateStage(this, UpdateStage);
                }

                ShowUnbundleProgress = true;
                return;
            }

            await CompleteRuntimeUpgradeRecoveryAsync();
        }

        private async Task StartRuntimeUpgradeRecoveryAsync()
        {
            // Needs a container, and does nothing when recovery is already active.
            if (_mx21RuntimeUpgradeRecoveryActive || Container == null)
            {
                return;
            }

            _mx21RuntimeUpgradeRecoveryActive = true;
            LDStateFlags.IsAnyMeterUpgrading = true;
            // Both payload flags are set, so stage logic that checks Extracted.BleValid takes the
            // BLE path during recovery.
            Extracted = new ExtractedFiles()
            {
                BleValid = true,
                FlashValid = true
            };
            IsUpdateInProgress = true;
            IsUpdatePanelVisible = true;
            IsProgressBarVisible = true;
            IsProgressIndeterminate = true;
            ShowUnbundleProgress = true;
            UpdateProgressSpeed = 1;
            UpdateStage = UpdateProgressStage.Unbundle;
            UpdateMessage = Resources.GIDS_InstallingFirmware;

            // Old and new versions are both the meter's current versions, because the target of an
            // update the meter started on its own is not known here.
            var recovered = new UpdateMeter(this, UpdateType.Firmware)
            {
                OldVersion = IsBleDisabled
                    ? Model.FirmwareVersion
                    : MungeDfuBleVersions(Model.FirmwareVersion, MyModel.BleFwVersion),
                NewVersion = IsBleDisabled
                    ? Model.FirmwareVersion
                    : MungeDfuBleVersions(Model.FirmwareVersion, MyModel.BleFwVersion),
                UpdateStage = UpdateStage,
                UpdateKind = UpdateKind.Mx21HttpUpdate
            };

            await Container.AddUpdatingMeter(recovered);
            await Container.SetUpdateStage(this, UpdateStage);
            // RunTime is clamped to 0..100 and used as the starting progress: 42 stays 42, 150
            // becomes 100 and -5 becomes 0.
            var progressPercent = 0 <= RunTime && RunTime <= 100 ? RunTime : RunTime > 100 ? 100 : 0;
            OnUpdateProgress(this, new ProgressEventArgs(string.Empty, progressPercent));
        }

        private async Task CompleteRuntimeUpgradeRecoveryAsync()
        {
            // Finishes recovery in a fixed order: hide progress, report Completed to the
            // container, let the container check its updating meters, then clear the recovery
            // flag, the update flags and the shared upgrading flag.
            ShowUnbundleProgress = false;
            IsProgressIndeterminate = false;
            IsProgressBarVisible = false;
            UpdateBar = 100;
            UpdateStage = UpdateProgressStage.Completed;
            await Container.SetUpdateStage(this, UpdateStage);
            await Container.CheckUpdatingMeters(this);
            _mx21RuntimeUpgradeRecoveryActive = false;
            IsUpdateInProgress = false;
            IsUpdatePanelVisible = false;
            LDStateFlags.IsAnyMeterUpgrading = false;
        }

        public override IObservable<Unit> OnOptionsUpdate()
        {
            // Returns a cold observable, so the work runs only when it is subscribed. On a BLE
            // connection to an X21 meter, options can only go over HTTP, so that case first makes
            // sure the firmware version is known and then asks the model whether HTTP upload is
            // available. Other connections go straight to file selection.
            return Observable.FromAsync(async () =>
            {
                var connection = Model.Connection;
                var canUpdateOptions = true;
                string firmwareErrorMsg = null;
                bool wasCancelled = false;

                // An X21 meter on BLE starts blocked; only a positive HTTP upload check later
                // unblocks it.
                if (Model.MeterType.IsX21() && connection != null &&
                    connection.ConnectionType == ConnectionType.BLE)
                {
                    canUpdateOptions = false;

                    // When the firmware version or SD-card state is unknown, an information dialog
                    // with only a Cancel button stays open while the firmware version and error
                    // flags are requested, for at most 40 seconds.
                    if (string.IsNullOrEmpty(Model.FirmwareVersion) || !MyModel.IsSdCardPresent)
                    {
                        var resultTrigger = new LDMsgBoxResultTrigger();
                        var messageVm = new MessageDialogViewModel()
                        {
                            Title = $"{Resources.GIDS_INFO} {Resources.GIDS_meter}: {HeaderText}",
                            Message = Resources.GIDS_VerifyFirmwareHttpUpdateSupport,
                            Buttons = new ButtonDescription[]
                            {
                                new ButtonDescription()
                                {
                                    IsCancel = true,
                                    Result = LDMessageBoxResult.Cancel,
                                    Text = Resources.GIDS_CANCEL
                                }
                            },
                            Image = LDMessageBoxImage.Information,
                            ResultTrigger = resultTrigger
                        };
                        var dialogTask = DialogService.InvokeDialog(messageVm);
                        var timeoutTask = Task.Delay(TimeSpan.FromSeconds(40));

                        var queryTask = MyModel.RetrieveFirmwareVersion();
                        var queryTask2 = MyModel.RetrieveErrorFlags();
                        var finishTask = Task.WhenAll(new Task[] { queryTask, queryTask2 });
                        var taskList = new Task[]
                        {
                            finishTask,
                            timeoutTask,
                            dialogTask
                        };
                        // ConfigureAwait(true) resumes on the captured context, which the dialog
                        // trigger and result checks below run in.
                        var task = await Task.WhenAny(taskList)
                            .ConfigureAwait(true);
                        // if user cancels, mark as user cancelled so not to show error afterwards
                        if (task == dialogTask && dialogTask.Result == LDMessageBoxResult.Cancel)
                        {
                            wasCancelled = true;
                        }
                        else
                        {
                            // After the queries finish or time out, the method waits up to 5 more
                            // seconds for a firmware version. It then closes the dialog with
                            // result None, unless the dialog itself was what finished first.
                            var firmwareVersionTask = _commonUtilities.AsyncConditional.WaitUntil(() =>
                                !string.IsNullOrEmpty(Model.FirmwareVersion));
                            await Task.WhenAny(Task.Delay(5000), firmwareVersionTask);
                            if (task != dialogTask)
                            {
                                _commonUtilities.DispatcherHelper.CheckBeginInvokeOnUi(() =>
                                    resultTrigger.Trigger(LDMessageBoxResult.None))
                                    .SafeFireAndForget();
                            }
                        }
                    }

                    if (!wasCancelled)
                    {
                        if (string.IsNullOrEmpty(Model.FirmwareVersion))
                        {
                            firmwareErrorMsg = Resources.GIDS_firmwareVersionNotRead;
                        }
                        else if (await MyModel.IsHttpUploadAvailable())
                        {
                            canUpdateOptions = true;
                        }
                        else
                        {
                            firmwareErrorMsg = string.Format(Resources.GIDS_BleUpdateUnsupported,
                                SpartanConstants.HttpUpdateUploadAvailableVersion);
                        }

                        // The error dialog is opened without awaiting it, and canUpdateOptions
                        // stays false.
                        if (firmwareErrorMsg != null)
                        {
                            DialogService.InvokeDialog(new MessageDialogViewModel()
                            {
                                Title = $"{Resources.GIDS_ERROR} {Resources.GIDS_meter}: {HeaderText}",
                                Message = firmwareErrorMsg,
                                Button = LDMessageBoxButton.OK,
                                Image = LDMessageBoxImage.Error
                            });
                        }
                    }
                }

                if (canUpdateOptions)
                {
                    // A fresh cancellation source and reset progress are prepared before the user
                    // picks a file, and the file search starts from the Desktop options path.
                    UpdateCts = new CancellationTokenSource();
                    ResetProgress();
                    IsUpdateInProgress = true;
                    UpdateType = UpdateType.Options;
                    UpdateStage = UpdateProgressStage.InitialRunState;
                    UpdateView = UpdateProgressView.OptionsProgressView;
                    UpdateMessage = $"{Resources.GIDS_updatingOptions}...";
                    UpdateBar = 0;
                    UpdateFilePath = GetLatestOptionsUpdateFilePath();
                    var uft = FileTypes.GetFileType(Model.MeterType, UpdateType.Options);
                    ChooseUpdateFile(uft, UpdateFilePath)
                        .ContinueWithAsync(async path =>
                        {
                            UpdateFilePath = path;
                            // An empty path means no file was chosen, so the flags set above are
                            // cleared; otherwise UpdateMeterAsync runs with the new token.
                            if (string.IsNullOrEmpty(UpdateFilePath))
                            {
                                IsUpdateInProgress = false;
                                IsUpdatePanelVisible = false;
                                LDStateFlags.IsAnyMeterUpgrading = false;
                            }
                            else
                            {
                                await UpdateMeterAsync(UpdateFilePath, uft, UpdateCts.Token);
                            }
                        }, false).SafeFireAndForget();
                }
            });
        }

        public override async Task SetUpdateAvailability()
        {
            // A debug setting read from the cache, defaulting to false; when true it lets firmware
            // updates ignore agency approval.
            bool ignoreAgencyContraint =
                _cache!.Get<bool>("Debug", "IgnoreAgencyConstraint", false);
            // True when this view model's in-progress update kind is one of the three MX21
            // firmware kinds.
            bool firmwareUpdateRelatedActive = UpdateKind.Mx21HttpUpdate == InProgressUpdateKind
                                 || UpdateKind.Mx21FirmwareUpload == InProgressUpdateKind
                                 || UpdateKind.Mx21FirmwareMaintenanceMode == InProgressUpdateKind;
            // Firmware updates need: online, not agency approved (unless that is ignored), not
            // BLE, no update running here, a valid card, and either no meter update in progress or
            // this view model's in-progress kind not being a firmware kind.
            IsFirmwareUpdateAvailable = IsOnline
                                        && (!IsFirmwareAgencyApproved || ignoreAgencyContraint)
                                        && !Model.IsBleConnection
                                        && !IsUpdateInProgress
                                        && IsSdCardValid
                                        && (!IsAnyMeterUpdateInProgress || !firmwareUpdateRelatedActive);

            // Options need only online and no update here or on any meter; the SD card is not
            // checked.
            IsOptionsUpdateAvailable
                = IsOnline
                  && !IsUpdateInProgress
                  && !IsAnyMeterUpdateInProgress;

            IsIntEtUpdateAvailable = false;

            await Task.CompletedTask;
        }

        public override async Task<JArray> GetSupportedMicrophones()
        {
            // Builds the microphone list: two fixed entries, a third only from firmware 1.200.0
            // on, and the Max entry last without sensitivity or noise values. Each entry carries
            // its enum value as micIndex.
            var result = new JArray()
            {
                new JObject()
                {
                    { "model", MicModel.MX21_MMA22378.GetDisplayString(true) },
                    { "sens", "-26.0" },
                    { "noise", "15.0" },
                    { "agency", true },
                    { "micIndex", (int)MicModel.MX21_MMA22378 }
                },
                new JObject()
                {
                    { "model", MicModel.MX21_BSW3RV.GetDisplayString(true) },
                    { "sens", "-26.0" },
                    { "noise", "16.0" },
                    { "agency", false },
                    { "micIndex", (int)MicModel.MX21_BSW3RV }
                }
            };

            // Waits for the model's firmware version task, so the list is not returned before the
            // version is known.
            var fwVersion = await Model.FirmwareVersionTask;
            if (fwVersion.VersionGreaterOrEqualTo("1.200.0"))
            {
                result.Add(new JObject()
                {
                    { "model", MicModel.MIC_OTHER.GetDisplayString(true) },
                    { "sens", "-72.0" },
                    { "noise", "64.0" },
                    { "agency", false },
                    { "micIndex", (int)MicModel.MIC_OTHER }
                });
            }

            result.Add(new JObject()
            {
                { "model", MicModel.Max.GetLocalizedDisplayString(true) },
                { "agency", false },
                { "micIndex", (int)MicModel.Max }
            });

            return result;
        }

        public async Task<JObject> GetLnRange()
        {
            // Refreshes when nothing is cached or the cache is older than _refreshThreshold. The
            // timestamp is set and the cache emptied before the request, so firmware older than
            // 1.400 caches an empty object, and a call made during the request returns the object
            // as it stands.
            if (_lnRange == null || ((_lastLnRangeGetTime + _refreshThreshold) < DateTime.Now))
            {
                _lastLnRangeGetTime = DateTime.Now;
                _lnRange = new JObject();

                if (Model.FirmwareVersion.VersionGreaterOrEqualTo("1.400"))
                {
                    var response = await MyModel.SendSpartanRawCommand("R159", false);
                    if (response?.Success == true)
                    {
                        // The raw reply is decoded as UTF-8. If it lacks the opening brace it is
                        // wrapped, so "a":1 becomes {"a":1} before parsing.
                        string text = Encoding.UTF8.GetString(response.Data);
                        if (!text.StartsWith("{"))
                        {
                            text = "{" + text + "}";
                        }
                        _lnRange = JObject.Parse(text);
                    }
                    else
                    {
                        // On failure, the cached object holds a single Error entry with the
                        // response message or the fixed fallback text.
                        _lnRange["Error"] = response?.ErrorMsg ?? "Ouch!";
                    }
                }
            }

            return _lnRange;
        }

        public virtual void RefreshLnPercents()
        {
            LnPercent1 = -999;
            LnPercent2 = -999;
            LnPercent3 = -999;
            LnPercent4 = -999;
            LnPercent5 = -999;
            LnPercent6 = -999;
        }

        public async Task SetDataNeeded(IEnumerable<string> properties)
        {
            // The group stays G9 when no known ids are requested. Example: properties [P], with
            // PropertyToId mapping P→5 and P'→6, give [5,6] plus the ErrorFlags id. These are sent
            // as G4=5,6,id (G5 over BLE) with a fixed suffix, followed by the plain group command.
            // The reply is parsed, and group updates start for that group.
            var group = "G9";
            var idList = properties?.SelectMany(GetPropId).Where(x => x >= 0).Distinct().ToList();
            if (idList?.Count > 0)
            {
                if (SpartanConstants.PropertyToId.TryGetValue(nameof(MyModel.ErrorFlags), out int id))
                {
                    // When ErrorFlags has an id, it is added once if it is not already in the
                    // list, so error state is always part of the requested group.
                    if (!idList.Contains(id)) idList.Add(id);
                }
                group = MyModel.IsBleConnection ? "G5" : "G4";
                var list = string.Join(",", idList);
                var cmd = $"{group}={list}!NVjbACZSFI";
                // The first response is disposed without being read; the second, a plain group
                // request, supplies the data that ParseJson applies.
                using (await MyModel.SendSpartanRawCommand(cmd).ConfigureAwait(false))
                using (var data = await MyModel.SendSpartanCommand(group).ConfigureAwait(false))
                {
                    if (data?.Success == true)
                    {
                        if (data.Json is JObject json) await ParseJson(json).ConfigureAwait(false);
                    }
                }
            }

            await MyModel.StartGroupCommandUpdates(group).ConfigureAwait(false);
        }

        /// <inheritdoc/>
        public override async Task GetUpdateDependencies()
        {
            // Each of the three requests that succeeds with a JSON object replaces
            // Model.StatusJson, so the last successful one is what remains.
            foreach (var cmd in new[]
                     {
                         "G1",
                         "R113!NVjb",
                         "R110!NVjb"
                     })
            {
                using (var data = await MyModel.SendSpartanCommand(cmd).ConfigureAwait(false))
                {
                    if (data?.Success == true)
                    {
                        if (data.Json is JObject json) Model.StatusJson = json;
                    }
                }
            }
        }

        private IEnumerable<int> GetPropId(string propName)
        {
            // Returns zero, one or two ids: the id for the name itself and the id for the name
            // with an apostrophe appended, in that order.
            var ret = new List<int>();
            if (SpartanConstants.PropertyToId.TryGetValue(propName, out var id))
                ret.Add(id);
            if (SpartanConstants.PropertyToId.TryGetValue(propName + "'", out id))
                ret.Add(id);
            return ret;
        }

        /// <inheritdoc/>
        protected override bool UseLegacyBleFile()
        {
            // The legacy BLE file is chosen when the hardware version is null or empty, or when it
            // contains the letter X.
            var hwVersion = MyModel?.HardwareVersion;
            return string.IsNullOrEmpty(hwVersion) ||hwVersion.Contains("X");
        }

        /// <inheritdoc/>
        protected override bool HaveSdCardError()
        {
            return MyModel.IsSdCardInError;
        }

        /// <inheritdoc/>
        protected override Task SetAlertStateColor()
        {
            var color = string.Empty;
            ImageId icon = ImageId.HelpInactive;
            try
            {
                // Maps AlertState 2, 1 and 0 to red, yellow and light blue with the information
                // icon. Any other value leaves the color empty, and then nothing is applied, not
                // even the USB icon chosen below for serial connections.
                switch (AlertState)
                {
                    case 2: // error
                        color = "RedColorBrush";
                        icon = ImageId.InformationActive;
                        break;
                    case 1: // warning
                        color = "YellowColorBrush";
                        icon = ImageId.InformationActive;
                        break;
                    case 0: // informational
                        color = "StandardLightBlueBrush";
                        icon = ImageId.InformationActive;
                        break;
                }

                if (ConnectionType.Serial == Model?.Connection?.ConnectionType)
                {
                    icon = ImageId.UsbActive;
                }

                if (!string.IsNullOrEmpty(color))
                {
                    _commonUtilities?.DispatcherHelper.CheckBeginInvokeOnUi(() =>
                    {
                        // The resource lookup runs on the UI thread, and a missing brush keeps the
                        // current color.
                        InfoPanelColor = ResourceMgr.Resources?[color]?.ToString() ?? InfoPanelColor;
                        MeterIcon = icon;
                    });
                }
            }
            catch (Exception ex)
            {
                ex.ToFullExceptionString();
            }

            return Task.CompletedTask;
        }

        public override async Task<bool> ShowMultiSelectCheckForEventAsync(MultiSelectEvent eventType)
        {
            bool result = false;

            if (IsAuthenticated)
            {
                // The permission value is read and discarded.
                _ = (int?)UserInfo?["Perm"];
            }

            bool isUsb = ConnectionType.USB == Model.Connection.ConnectionType;
            // Check for modern firmware
            bool modernFW = await VersionGreaterOrEqualTo(Model.FirmwareVersion, "0.300")
                .ConfigureAwait(false);

            // EnterBootloaderMode is allowed only over USB with firmware 0.300 or later. The
            // tooltip depends only on USB: a USB connection gets the credential text and any other
            // connection gets the BLE text.
            switch (eventType)
            {
                case MultiSelectEvent.EnterBootloaderMode:
                    result = modernFW & isUsb;
                    MultiSelectWarningTooltip = isUsb
                        ? Resources.GIDS_suppliedCredNotOnMeter
                        : Resources.GIDS_UnableToEnterDFUFromBLE;
                    break;

                default:
                    result = await base.ShowMultiSelectCheckForEventAsync(eventType).ConfigureAwait(false);
                    break;
            }

            return result;
        }

        private async Task<JsonResponse> UploadFirmwareThroughHttp(ExtractedFiles extractedFiles,
            CancellationToken cancellationToken)
        {
            // Uploads firmware over HTTP in order: the BLE file, an optional second BLE file,
            // then, only if nothing has failed, the install date file followed by the flash image.
            // Failures are combined into one message and logged, and a step is skipped when the
            // step it depends on failed.
            var result = new JsonResponse()
            {
                Success = true
            };
            void AppendError(JsonResponse otherResult)
            {
                if (otherResult?.Success == false)
                {
                    result.Success = false;
                    result.ErrorMsg = result.ErrorMsg.AppendMessage(otherResult.ErrorMsg);
                    _logProvider.GetLog(LogType.GeneralLog).Write(LogLevel.Error, otherResult.ErrorMsg);
                }
            }

            if (extractedFiles.BleValid)
            {
                var jr = await MyModel.UploadUpdateFileAsync(UpdateUploadType.FwBle1,
                    extractedFiles.PatchOrBleFile, cancellationToken).ConfigureAwait(false);
                AppendError(jr);
                // The second BLE file is sent only when the first upload succeeded and a second
                // file path is present.
                if (jr.Success && !string.IsNullOrEmpty(extractedFiles.Bmd360BleFile))
                {
                    jr = await MyModel.UploadUpdateFileAsync(UpdateUploadType.FwBle2,
                        extractedFiles.Bmd360BleFile, cancellationToken).ConfigureAwait(false);
                    AppendError(jr);
                }
            }

            if (result.Success == true && extractedFiles.FlashValid)
            {
                // Need to create the FirmwareInstalledDate.txt file
                var fwInstallFile = CreateFirmwareInstalledDateFile();
                // A 1 second pause after creating the date file, which the token can cancel,
                // before checking that the file exists.
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                if (File.Exists(fwInstallFile))
                {
                    var jr = await MyModel.UploadUpdateFileAsync(UpdateUploadType.FwDate,
                        fwInstallFile, cancellationToken).ConfigureAwait(false);
                    AppendError(jr);
                    if (jr.Success)
                    {
                        jr = await MyModel.UploadUpdateFileAsync(UpdateUploadType.FwImages,
                            extractedFiles.FactoryOrFlashFile, cancellationToken).ConfigureAwait(false);
                        AppendError(jr);
                    }
                }
                else
                {
                    // A missing date file fails the result without uploading the flash image.
                    result.Success = false;
                    result.ErrorMsg = "Failed to create firmware install date file";
                }
            }

            return result;
        }

        private async Task<JsonResponse> UploadFirmwareThroughMassStorage(ExtractedFiles extracted,
            CancellationToken token)
        {
            // Mass-storage alternative: set ResetMeter, wait for the meter's drive, then copy the
            // BLE files and, when FlashValid is set, the date file and the flash image, each to a
            // destination path equal to its source path. A failed drive wait fails the result,
            // using the drive-letter message when no error text came back.
            UpdateStage = UpdateProgressStage.ResetMeter;
            await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);
            using var resp = await MyModel.WaitForMassStorageModeAndDrive().ConfigureAwait(false);
            var result = new JsonResponse((IRawResponse)resp?.Data);
            if (resp?.Data?.Success == true)
            {
                if (extracted.BleValid)
                {
                    await MyModel.CopyFileToMassStorageDrive(extracted.PatchOrBleFile,
                        extracted.PatchOrBleFile).ConfigureAwait(false);
                    if (!string.IsNullOrEmpty(extracted.Bmd360BleFile))
                    {
                        await MyModel.CopyFileToMassStorageDrive(extracted.Bmd360BleFile,
                            extracted.Bmd360BleFile).ConfigureAwait(false);
                    }
                }

                if (extracted.FlashValid)
                {
                    // Need to create the FirmwareInstalledDate.txt file
                    var fwInstallFile = CreateFirmwareInstalledDateFile();
                    await Task.Delay(TimeSpan.FromSeconds(1), token);
                    if (File.Exists(fwInstallFile))
                    {
                        await MyModel.CopyFileToMassStorageDrive(fwInstallFile, fwInstallFile).ConfigureAwait(false);
                    }

                    // The message is set before the flash image copy begins.
                    UpdateMessage = Resources.GIDS_MeterScreenBlank ?? "";
                    await MyModel.CopyFileToMassStorageDrive(extracted.FactoryOrFlashFile, extracted.FactoryOrFlashFile).ConfigureAwait(false);
                }
            }
            else
            {
                var msg = string.IsNullOrEmpty(result.ErrorMsg)
                    ? Resources.GIDS_UnableToAssignDriveLetter ?? ""
                    : result.ErrorMsg;
                result.Success = false;
                result.ErrorMsg = msg;
            }

            return result;
        }

        protected override async Task<JsonResponse> UpdateMeterFirmwareAsync(ExtractedFiles extracted, UpdateFileType uft,
            CancellationToken token)
        {
            // Runs the firmware upgrade through the coordinator. With a device panel present, the
            // meter tab is closed, the panel is marked as in DFU and an update manager is fetched
            // for the adapter. On success the stage becomes Completed and the container re-checks
            // its meters. An exception becomes a failed response with the exception text appended,
            // and the panel's DFU flag is cleared on every path.
            JsonResponse result = null;
            try
            {
                IUpdateManager updater = null;
                var proceed = true;
                if (DevPanelVM != null)
                {
                    DevPanelVM.SendCloseMeterTab(this, true);
                    DevPanelVM.DfuModeUpdateInProgress = true;
                    updater = await DevPanelVM.UpdaterFactory.GetUpdateManagerAsync(Model.MeterType).ConfigureAwait(false);
                }

                UpdateMessage = Resources.GIDS_PrepMeterForUpdate ?? "";
                if (proceed)
                {
                    using var deviceAdapter = new Mx21FirmwareUpgradeDeviceAdapter(MyModel, uft, updater);
                    var coordinator = new SpartanFirmwareUpgradeCoordinator();
                    var request = CreateMx21FirmwareUpgradeRequest(extracted);
                    _activeMx21CoordinatorRequest = request;
                    _lastMx21CoordinatorRequest = request;
                    _lastMx21CoordinatorResult = null;
                    // With the request built by CreateMx21FirmwareUpgradeRequest,
                    // ExistingModelOwnsPostDfuStageProgress is false, so this flag becomes true.
                    _mx21CoordinatorOwnsPostDfuStageProgressForCurrentUpdate = !request.ExistingModelOwnsPostDfuStageProgress;
                    
                    try
                    {
                        LogMx21CoordinatorRequest(request);
                        // Progress<T> posts callbacks to the synchronization context captured
                        // here, if there is one, so OnMx21CoordinatorProgress runs there rather
                        // than on the coordinator's thread.
                        var progress = new Progress<SpartanFirmwareUpgradeProgress>(OnMx21CoordinatorProgress);
                        var coordinatorResult = await coordinator.RunAsync(request, deviceAdapter, progress, token)
                            .ConfigureAwait(false);

                        _lastMx21CoordinatorResult = coordinatorResult;
                        LogMx21CoordinatorResult(coordinatorResult);

                        // The coordinator result is stored for the completion message and also
                        // converted into a JsonResponse for the caller.
                        result = ToJsonResponse(coordinatorResult);
                        if (coordinatorResult.Success)
                        {
                            UpdateStage = UpdateProgressStage.Completed;
                            await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);
                            await Container.CheckUpdatingMeters(this).ConfigureAwait(false);
                        }
                    }
                    finally
                    {
                        // Clearing the active request turns off ownership filtering for any
                        // progress callbacks that arrive later.
                        _activeMx21CoordinatorRequest = null;
                    }

                }
            }
            catch (Exception ex)
            {
                var msg = ex.ToFullExceptionString();
                result ??= new JsonResponse();
                result.Success = false;
                result.ErrorMsg = result.ErrorMsg.AppendMessage(msg);
            }
            finally
            {
                if (DevPanelVM != null)
                {
                    DevPanelVM.DfuModeUpdateInProgress = false;
                }
            }

            return result;
        }

        private SpartanFirmwareUpgradeRequest CreateMx21FirmwareUpgradeRequest(ExtractedFiles extracted)
        {
            // Collects side payloads: the BLE app and BMD360 BLE files when BLE is valid and the
            // path is set, then, with FlashValid, an optional install date file (only if it was
            // created) and the required external flash image. Source and destination use the same
            // path.
            var sidePayloads = new List<SpartanFirmwarePayload>();

            if (extracted.BleValid)
            {
                if (!string.IsNullOrEmpty(extracted.PatchOrBleFile))
                {
                    sidePayloads.Add(new SpartanFirmwarePayload
                    {
                        Kind = SpartanFirmwarePayloadKind.BleApp,
                        SourceFile = extracted.PatchOrBleFile,
                        DestinationFile = extracted.PatchOrBleFile,
                        Required = true
                    });
                }

                if (!string.IsNullOrEmpty(extracted.Bmd360BleFile))
                {
                    sidePayloads.Add(new SpartanFirmwarePayload
                    {
                        Kind = SpartanFirmwarePayloadKind.Bmd360Ble,
                        SourceFile = extracted.Bmd360BleFile,
                        DestinationFile = extracted.Bmd360BleFile,
                        Required = true
                    });
                }
            }

            if (extracted.FlashValid)
            {
                var fwInstallFile = CreateFirmwareInstalledDateFile();
                if (File.Exists(fwInstallFile))
                {
                    sidePayloads.Add(new SpartanFirmwarePayload
                    {
                        Kind = SpartanFirmwarePayloadKind.FirmwareInstallDate,
                        SourceFile = fwInstallFile,
                        DestinationFile = fwInstallFile,
                        Required = false
                    });
                }

                sidePayloads.Add(new SpartanFirmwarePayload
                {
                    Kind = SpartanFirmwarePayloadKind.ExtFlash,
                    SourceFile = extracted.FactoryOrFlashFile,
                    DestinationFile = extracted.FactoryOrFlashFile,
                    Required = true
                });
            }

            // Expected BLE version: the current one on a downgrade; otherwise the legacy or the
            // BMD360 version from the archive, depending on UseLegacyBle.
            string expectedBleVersion = IsBleDowngrade
                ? MyModel.BleFwVersion
                : UseLegacyBle
                    ? extracted.BaseOrBleVersion
                    : extracted.Bmd360BleVersion;

            string expectedCombinedVersion = IsBleDisabled
                ? extracted.UpdateOrDfuVersion
                : MungeDfuBleVersions(extracted.UpdateOrDfuVersion, expectedBleVersion);

            // The request gives DFU-stage progress to the existing model and post-DFU progress to
            // the coordinator. It expects post-DFU processing, with BLE processing only when BLE
            // files are valid, and does not complete right after the transfer.
            return new SpartanFirmwareUpgradeRequest
            {
                MeterKey = Model.ModelKey,
                SerialNumber = SerialNumber,
                MeterType = Model.MeterType,
                DfuFile = extracted.UpdateOrDfuFile,
                ExpectedFirmwareVersion = extracted.UpdateOrDfuVersion,
                ExpectedBleVersion = expectedBleVersion,
                ExpectedCombinedVersion = expectedCombinedVersion,
                IsBleDisabled = IsBleDisabled,
                ExpectPostDfuProcessing = true,
                ExpectBlePostDfuProcessing = extracted.BleValid,
                CompleteAfterDfuTransfer = false,
                CompleteAfterPostDfuProcessing = false,
                ExistingModelOwnsDfuStageProgress = true,
                ExistingModelOwnsPostDfuStageProgress = false,
                SidePayloads = sidePayloads
            };
        }

        private void OnMx21CoordinatorProgress(SpartanFirmwareUpgradeProgress progress)
        {
            // Turns coordinator progress into the local stage, message and bar, after dropping
            // reports for parts the existing model owns. With the request built in this file,
            // EnterDfu at DownloadFwSelectToInstall and TransferDfu at 100 percent are dropped,
            // while post-DFU reports pass through.
            bool ownsEnterDfu = _activeMx21CoordinatorRequest?.ExistingModelOwnsDfuStageProgress == true;
            bool ownsPostDfuStageProgress = _activeMx21CoordinatorRequest?.ExistingModelOwnsPostDfuStageProgress == true;

            if (ownsEnterDfu &&
                SpartanFirmwareUpgradeMilestone.EnterDfu == progress.Milestone &&
                UpdateProgressStage.DownloadFwSelectToInstall == progress.UiStage)
            {
                return;
            }

            if (ownsEnterDfu &&
                SpartanFirmwareUpgradeMilestone.TransferDfu == progress.Milestone &&
                100 == progress.Percent)
            {
                return;
            }

            if (ownsPostDfuStageProgress &&
                SpartanFirmwareUpgradeMilestone.PostDfuProcessing == progress.Milestone)
            {
                return;
            }

            // Keeps a late Unbundle report from moving the stage backwards once it is at
            // CalibratingNc or later.
            if (SpartanFirmwareUpgradeMilestone.PostDfuProcessing == progress.Milestone &&
                UpdateProgressStage.Unbundle == progress.UiStage &&
                IsPastUnbundleStart(UpdateStage))
            {
                return;
            }

            if (UpdateStage != progress.UiStage)
            {
                // Stage changes are pushed to the container without awaiting them.
                UpdateStage = progress.UiStage;
                Container?.SetUpdateStage(this, UpdateStage).SafeFireAndForget();
            }

            // Messages are taken only from post-DFU reports that carry no percent.
            if (!progress.Percent.HasValue &&
                SpartanFirmwareUpgradeMilestone.PostDfuProcessing == progress.Milestone &&
                !string.IsNullOrWhiteSpace(progress.Message))
            {
                UpdateMessage = progress.Message;
            }

            // A percent updates the bar only for the transfer, post-DFU and final-version
            // milestones; for example, TransferDfu at 40 sets UpdateBar to 40.
            if (progress.Percent.HasValue &&
                (SpartanFirmwareUpgradeMilestone.TransferDfu == progress.Milestone ||
                 SpartanFirmwareUpgradeMilestone.PostDfuProcessing == progress.Milestone ||
                 SpartanFirmwareUpgradeMilestone.VerifyFinalVersion == progress.Milestone))
            {
                UpdateBar = progress.Percent.Value;
            }
        }

        private void LogMx21CoordinatorRequest(SpartanFirmwareUpgradeRequest request)
        {

            foreach (var payload in request.SidePayloads)
            {
                _ = payload;
            }
        }

        private void LogMx21CoordinatorResult(SpartanFirmwareUpgradeResult result)
        {
            foreach (var warning in result.Warnings)
            {
                _ = warning;
            }

            _ = result.Snapshot;
            _ = result.FinalVersions;
        }

        private static JsonResponse ToJsonResponse(SpartanFirmwareUpgradeResult result)
        {
            // Success is always copied; the message is copied only on failure.
            var response = new JsonResponse
            {
                Success = result.Success
            };

            if (!result.Success)
            {
                response.ErrorMsg = result.Message;
            }

            return response;
        }

        private string BuildMx21CoordinatorCompletionMessage(
            UpdateMeter updated,
            SpartanFirmwareUpgradeRequest request,
            SpartanFirmwareUpgradeResult result)
        {
            // Returns empty unless the coordinator succeeded on a firmware update. Final versions
            // come from the result when present, otherwise from the model, and the combined
            // version is rebuilt when it is missing. Expected versions come from the request or,
            // without one, from the parts of NewVersion. A blank expected part counts as a match,
            // and comparisons ignore case.
            if (result?.Success != true || updated.UpdateType != UpdateType.Firmware)
            {
                return string.Empty;
            }

            var cr = Environment.NewLine;
            var firmwareVersion = result.FinalVersions?.FirmwareVersion ?? Model.FirmwareVersion;
            var runtimeBleVersion = IsBleDisabled
                ? string.Empty
                : result.FinalVersions?.BleFirmwareVersion ?? MyModel.BleFwVersion;
            var combinedVersion = result.FinalVersions?.CombinedVersion;
            if (string.IsNullOrWhiteSpace(combinedVersion))
            {
                combinedVersion = IsBleDisabled
                    ? firmwareVersion
                    : MungeDfuBleVersions(firmwareVersion, runtimeBleVersion);
            }

            var expectedFirmwareVersion = request?.ExpectedFirmwareVersion
                ?? ExtractFirmwareVersion(updated.NewVersion);
            var expectedBleVersion = request?.ExpectedBleVersion
                ?? ExtractBleVersion(updated.NewVersion);

            var firmwareMatches = string.IsNullOrWhiteSpace(expectedFirmwareVersion) ||
                                  string.Equals(expectedFirmwareVersion, firmwareVersion, StringComparison.OrdinalIgnoreCase);
            var bleMatches = IsBleDisabled ||
                             string.IsNullOrWhiteSpace(expectedBleVersion) ||
                             string.Equals(expectedBleVersion, runtimeBleVersion, StringComparison.OrdinalIgnoreCase);

            // Example: expected firmware 1.5 and BLE 2.0 against installed 1.5 and 2.1 give the
            // failure text, showing NewVersion and the combined version.
            if ((firmwareMatches && bleMatches) == false)
            {
                return $"{Resources.GIDS_firmwareFailedToUpdate}{cr}" +
                       $"{cr}\t{Resources.GIDS_Expected}: {updated.NewVersion},\t{Resources.GIDS_actual}: {combinedVersion}";
            }

            return $"{Resources.GIDS_firmwareUpdateSuccessful}{cr}" +
                   $"\t{Resources.GIDS_MODEL}: {Model.MeterType.GetFullModelString()}{cr}" +
                   $"\t{Resources.GIDS_SERIAL_NUMBER}: {SerialNumber}{cr}" +
                   $"\t{Resources.GIDS_firmware}: {string.Format(Resources.GIDS_fromVersionToVersion, updated.OldVersion, combinedVersion)}";
        }

        private static string ExtractFirmwareVersion(string combinedVersion)
        {
            if (string.IsNullOrWhiteSpace(combinedVersion))
            {
                return string.Empty;
            }

            // Returns the text before the first hyphen, so 1.5-2.0 gives 1.5. With no hyphen, or
            // with a hyphen at position 0 as in -2.0, the whole string is returned.
            var separatorIndex = combinedVersion.IndexOf('-');
            return separatorIndex > 0 ? combinedVersion.Substring(0, separatorIndex) : combinedVersion;
        }

        private static string ExtractBleVersion(string combinedVersion)
        {
            if (string.IsNullOrWhiteSpace(combinedVersion))
            {
                return string.Empty;
            }

            // Returns the text after the first hyphen, so 1.5-2.0 gives 2.0, while 1.5 or 1.5-
            // give an empty string.
            var separatorIndex = combinedVersion.IndexOf('-');
            return separatorIndex >= 0 && separatorIndex < combinedVersion.Length - 1
                ? combinedVersion.Substring(separatorIndex + 1)
                : string.Empty;
        }

        private static bool IsPastUnbundleStart(UpdateProgressStage stage)
        {
            // Covers calibration and every stage after it; Unbundle itself is not included.
            return stage is
                UpdateProgressStage.CalibratingNc or
                UpdateProgressStage.CoolingAndAdjustingNc or
                UpdateProgressStage.AwaitingConnect or
                UpdateProgressStage.Completed;
        }

        private bool CoordinatorOwnsMx21PostDfuStageProgress()
        {
            return _mx21CoordinatorOwnsPostDfuStageProgressForCurrentUpdate;
        }

        protected override async Task OnUpdateBarChanged(int val)
        {
            // While the coordinator owns post-DFU progress, bar changes in Unbundle and every
            // later stage are ignored.
            if (CoordinatorOwnsMx21PostDfuStageProgress())
            {
                var suppressStage = UpdateStage;
                if (suppressStage == UpdateProgressStage.Unbundle ||
                    suppressStage == UpdateProgressStage.CalibratingNc ||
                    suppressStage == UpdateProgressStage.CoolingAndAdjustingNc ||
                    suppressStage == UpdateProgressStage.AwaitingConnect ||
                    suppressStage == UpdateProgressStage.Completed)
                {
                    return;
                }
            }

            // Bar-driven stages for locally driven updates. A value strictly between 0 and 100
            // before Upload enters Upload and, after a 1.5 s pause, arms the bar timeout. At 100
            // or more in Upload the stage moves to IdleLevelCalibration. Any value in
            // IdleLevelCalibration moves to Unbundle and arms a bar timeout with argument 30. At
            // 100 or more in Unbundle the stage moves to CalibratingNc with BLE files, or to
            // CoolingAndAdjustingNc without them.
            if (0 < val && val < 100 && UpdateStage < UpdateProgressStage.Upload)
            {
                UpdateStage = UpdateProgressStage.Upload;
                await Container.SetUpdateStage(this, UpdateStage);
                await StopUpdateTimeout();
                await Task.Delay(TimeSpan.FromMilliseconds(1500)).ConfigureAwait(false);

                // The new timeout subscription is stored in UpdateTimeoutSub; when it fires with a
                // non-empty TimeoutResult, that text is shown as an update error.
                UpdateTimeoutSub.Disposable = StartUpdateBarTimeout()
                    .Do(new UpdateBarTimeoutObserver<int>(this, $"{nameof(OnUpdateBarChanged)}: Stage = {UpdateStage}"))
                    .Select(async x =>
                    {
                        if (!string.IsNullOrEmpty(TimeoutResult))
                        {
                            await ShowUpdateError(TimeoutResult).ConfigureAwait(false);
                        }
                    }).Subscribe();
            }
            else if (100 <= val &&
                     UpdateProgressStage.Upload == UpdateStage)
            {
                await StopUpdateTimeout();
                UpdateStage = UpdateProgressStage.IdleLevelCalibration;
                await Container.SetUpdateStage(this, UpdateStage);
            }
            else if (UpdateProgressStage.IdleLevelCalibration == UpdateStage)
            {
                await StopUpdateTimeout();
                UpdateStage = UpdateProgressStage.Unbundle;
                await Container.SetUpdateStage(this, UpdateStage);
                await Task.Delay(TimeSpan.FromMilliseconds(1500)).ConfigureAwait(false);

                UpdateTimeoutSub.Disposable = StartUpdateBarTimeout(30)
                    .Do(new UpdateBarTimeoutObserver<int>(this, $"{nameof(OnUpdateBarChanged)}: Stage = {UpdateStage}"))
                    .Select(async x =>
                    {
                        if (!string.IsNullOrEmpty(TimeoutResult))
                        {
                            await ShowUpdateError(TimeoutResult).ConfigureAwait(false);
                        }
                    }).Subscribe();
            }
            else if (100 <= val &&
                     UpdateProgressStage.Unbundle == UpdateStage)
            {
                UpdateStage = Extracted.BleValid
                    ? UpdateProgressStage.CalibratingNc
                    : UpdateProgressStage.CoolingAndAdjustingNc;
                await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);
            }
            else if (UpdateProgressStage.CalibratingNc == UpdateStage &&
                     (!Extracted.BleValid || !IsUnbundleUpdateActive))
            {
                // CalibratingNc moves on to cooling when no BLE files were part of the update or
                // the unbundle update is no longer active.
                UpdateStage = UpdateProgressStage.CoolingAndAdjustingNc;
                await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);
            }
        }

        public override async Task OnUpdateStageChanged()
        {
            // Reacts to each stage change. Unbundle and CalibratingNc show unbundle progress, the
            // listed waiting stages stop any running timeout and arm the stage timeout, and
            // AwaitingConnect arms one with argument 60 unless recovery is active. ResetMeter
            // leaves everything unchanged.
            switch (UpdateStage)
            {
                case UpdateProgressStage.Upload:
                    ShowUnbundleProgress = false;
                    break;

                case UpdateProgressStage.Unbundle:
                case UpdateProgressStage.CalibratingNc:
                    ShowUnbundleProgress = true;
                    break;

                case UpdateProgressStage.DownloadFwSelectToInstall:
                case UpdateProgressStage.IdleLevelCalibration:
                case UpdateProgressStage.CoolingAndAdjustingNc:
                case UpdateProgressStage.WaitingForReboot:
                case UpdateProgressStage.ReportingError:
                    ShowUnbundleProgress = false;
                    await StopUpdateTimeout();
                    UpdateTimeoutSub.Disposable = StartStageTimeout()
                        .Do(new StageTimeoutObserver<int>(this, $"{nameof(OnUpdateStageChanged)}: Stage = {UpdateStage}"))
                        .Select(async x =>
                        {
                            if (!string.IsNullOrEmpty(TimeoutResult))
                            {
                                await ShowUpdateError(TimeoutResult).ConfigureAwait(false);
                            }
                        }).Subscribe();
                    break;

                case UpdateProgressStage.AwaitingConnect:
                    ShowUnbundleProgress = false;
                    await StopUpdateTimeout();
                    if (!_mx21RuntimeUpgradeRecoveryActive)
                    {
                        UpdateTimeoutSub.Disposable = StartStageTimeout(60)
                            .Do(new StageTimeoutObserver<int>(this, $"{nameof(OnUpdateStageChanged)}: Stage = {UpdateStage}"))
                            .Select(async x =>
                            {
                                if (!string.IsNullOrEmpty(TimeoutResult))
                                {
                                    await ShowUpdateError(TimeoutResult).ConfigureAwait(false);
                                }
                            }).Subscribe();
                    }
                    break;

                case UpdateProgressStage.ResetMeter:
                    break;

                default:
                    ShowUnbundleProgress = false;
                    break;
            }
        }

        public override async Task ShowPostUploadProgress()
        {
            // Makes sure the stage is Unbundle, then waits for the meter to report run flags 9 or
            // for the wait to time out.
            if (UpdateProgressStage.Unbundle != UpdateStage)
            {
                UpdateStage = UpdateProgressStage.Unbundle;
                await Container.SetUpdateStage(this, UpdateStage).ConfigureAwait(false);
            }

            await ShowUnbundleMessageAsync().ConfigureAwait(false);
        }

        private async Task<JObject> ShowUnbundleMessageAsync()
        {
            var json = new JObject
            {
                {"Result", "Success"}
            };

            // Polls run flags every 500 ms from the status updates started here, for up to 30 s,
            // or 60 s when the stage changed over BLE, and then stops live updates. The returned
            // object always reports Success, whether or not the flags reached 9.
            var startTime = DateTime.Now;
            var elapsedTime = DateTime.Now - startTime;
            var period = TimeSpan.FromMilliseconds(500);

            var delayInterval = StageChangeViaBleTransition ? 60 : 30;
            var timeOutDelay = TimeSpan.FromSeconds(delayInterval).TotalSeconds;
            await MyModel.StartMinStatusUpdates().ConfigureAwait(false);
            await Task.Delay(period).ConfigureAwait(false);
            var done = 9u == MyModel.MeterRunFlags;
            while (!done && elapsedTime.TotalSeconds < timeOutDelay)
            {
                await Task.Delay(period).ConfigureAwait(false);
                elapsedTime = DateTime.Now - startTime;
                done = 9u == MyModel.MeterRunFlags;
            }

            await MyModel.StopLiveDataUpdates();

            return json;
        }

        /// <summary>
        /// Called after it disposes of managed resources, but before it disposes of unmanaged resources.
        /// The runtime calls the Dispose(bool) method defined in your class.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The cleanup runs once: later calls skip it because IsDisposed is already set, while
            // the base Dispose runs on every call through finally.
            try
            {
                if (!IsDisposed)
                {
                    if (disposing)
                    {
                        MyModel?.StopLiveDataUpdates();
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

        private void ResetActiveUpdateFlags()
        {
            IsUpdateInProgress = false;
            IsUpdatePanelVisible = false;
        }
    }
}
