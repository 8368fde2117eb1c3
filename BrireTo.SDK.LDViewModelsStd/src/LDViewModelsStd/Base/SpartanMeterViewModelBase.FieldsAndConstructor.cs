/*
 * Holds the backing state and construction of an abstract, generic meter view model that exposes
 * live readings, dosimeter figures and device status as change-notifying properties. The
 * constructor builds four read-only info block properties from the Block*String setters and three
 * status properties read from the model on the main thread scheduler. It also builds a pipeline
 * that calls GetUpdateDependencies three seconds after the meter becomes online over USB with no
 * update in progress, and adds each subscription it makes to one CompositeDisposable. It then
 * starts InitializeAsync, which awaits the base initialization, applies meter defaults and calls
 * CreatePanelSub. Initialization returns that task, so awaiting it covers the whole sequence.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Command;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.ObviRa.Base;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.ObviRa.Models;
using BrireTo.SDK.ObviRa.Utilities;
using BrireTo.SDK.MimeMex;
using BrireTo.SDK.TelvoTec.Interface;
using BrireTo.SDK.SyleTo.Interface;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using Splat;

namespace BrireTo.SDK.LDViewModelsStd.Base
{
    public abstract partial class SpartanMeterViewModelBase<T> : MeterViewModelBase, ISpartanMeterViewModel
    {
        #region Private Variables

        /// <summary>
        /// Task started at the end of the constructor and returned by the Initialization override,
        /// so one await covers base initialization, the defaults and the panel setup.
        /// </summary>
        private readonly Task _initialization;
        private bool _isDisposed;
        private bool _calHistoryUpdatedOnActive;
        /// <summary>
        /// Initial info panel colour as a hex RGB string, read and replaced through InfoPanelColor.
        /// </summary>
        private string _infoPanelColor = "#75E591";
        /// <summary>
        /// Same value that InitializeAsync assigns again through InfoPanelInterval, which raises a
        /// change notification when the value differs.
        /// </summary>
        private int _infoPanelInterval = 1000;
        /// <summary>
        /// Raw text for the four info blocks; the constructor turns each one into the matching
        /// read-only InfoBlock property through WhenAnyValue and ToProperty.
        /// </summary>
        private string _block1String = string.Empty;
        private string _block2String = string.Empty;
        private string _block3String = string.Empty;
        private string _block4String = string.Empty;

        /// <summary>
        /// Can-execute observables exposed through settable virtual properties; each stays null
        /// until something assigns it.
        /// </summary>
        private IObservable<bool> _canUpdateDfuMode;
        private IObservable<bool> _canStartPanelUpdate;
        private IObservable<bool> _canStopPanelUpdate;

        private int _fileCountInd;
        private int _runTime;
        private int _dose1Config;
        private int _dose1Mode;
        private int _alertState;
        private int _dose1Weight;
        private float _dose;
        private float _projectedDose;
        private float _leq;
        private bool _bleAuthNeeded;
        private bool _isUsbConnection;
        private bool _stageChangeViaBleTransition;
        private float _batteryPercent;
        private float _batteryPercentMetric;
        private int _overload;
        private SpartanRunState _runMode;
        /// <summary>
        /// Both run state change values start at -1 once InitializeAsync has run.
        /// </summary>
        private int _meterRunStateChange1;
        private int _meterRunStateChange2;
        private uint _optionFlags;

        /// <summary>
        /// Four dosimeter groups of seven values each share one layout: dose, projected dose,
        /// average level, TWA, projected TWA, Lepd and projected Lepd.
        /// </summary>
        private float _dos1Dose;
        private float _dos1PDose;
        private float _dos1LAvg;
        private float _dos1Twa;
        private float _dos1PTwa;
        private float _dos1Lepd;
        private float _dos1PLepd;

        private float _dos2Dose;
        private float _dos2PDose;
        private float _dos2LAvg;
        private float _dos2Twa;
        private float _dos2PTwa;
        private float _dos2Lepd;
        private float _dos2PLepd;

        private float _dos3Dose;
        private float _dos3PDose;
        private float _dos3LAvg;
        private float _dos3Twa;
        private float _dos3PTwa;
        private float _dos3Lepd;
        private float _dos3PLepd;

        private float _dos4Dose;
        private float _dos4PDose;
        private float _dos4LAvg;
        private float _dos4Twa;
        private float _dos4PTwa;
        private float _dos4Lepd;
        private float _dos4PLepd;

        private float _battVolts;
        private float _estRunTime;
        private float _estRunTimeOff;
        private float _estMemRunTime;
        private float _freeMem;
        private float _totMem;
        private float _calDelta;

        private float _lAeq;
        private float _lAIeq;
        private float _lCeq;
        private float _lCeq2;
        private float _lZeq;

        private float _lAS;
        private float _lCS;
        private float _lZS;

        private float _lAF;
        private float _lCF;
        private float _lZF;

        private float _lAI;
        private float _lCI;
        private float _lZI;

        private float _lAPeak;
        private float _lCPeak;
        private float _lZPeak;

        private uint _meterTime;
        private uint _startTime;
        private uint _stopTime;
        private uint _lastCalDate;

        private float _motionPerc;

        private float _lAeqOverall;
        private float _lAIeqOverall;
        private float _lCeqOverall;
        private float _cMinusAOverall;
        private float _lZeqOverall;

        private float _lASMin;
        private uint _tASMin;
        private float _lASMax;
        private uint _tASMax;
        private float _lAPeakMax;
        private uint _tAPeakMax;

        private float _lCSMin;
        private uint _tCSMin;
        private float _lCSMax;
        private uint _tCSMax;
        private float _lCPeakMax;
        private uint _tCPeakMax;

        private float _lZSMin;
        private uint _tZSMin;
        private float _lZSMax;
        private uint _tZSMax;
        private float _lZPeakMax;
        private uint _tZPeakMax;

        private float _lAFMin;
        private uint _tAFMin;
        private float _lAFMax;
        private uint _tAFMax;

        private float _lAIMin;
        private uint _tAIMin;
        private float _lAIMax;
        private uint _tAIMax;

        private float _lCFMin;
        private uint _tCFMin;
        private float _lCFMax;
        private uint _tCFMax;

        private float _lCIMin;
        private uint _tCIMin;
        private float _lCIMax;
        private uint _tCIMax;

        private float _lZIMin;
        private uint _tZIMin;
        private float _lZIMax;
        private uint _tZIMax;

        private float _lZFMin;
        private uint _tZFMin;
        private float _lZFMax;
        private uint _tZFMax;

        private int _excdDurSpl1;
        private int _excdCountSpl1;

        private int _excdCountSpl2;
        private int _excdDurSpl2;

        private int _excdCountPeak1;
        private int _excdDurPeak1;

        private int _excdCountPeak2;
        private int _excdDurPeak2;

        private int _excdCountPeak3;
        private int _excdDurPeak3;

        private float _sEL;
        private float _sELPa2h;
        private float _sEL8Pa2h;
        private float _sEL40Pa2h;
        private float _sELPa2s;
        private float _sEL8Pa2s;
        private float _sEL40Pa2s;
        /// <summary>
        /// Per-band arrays stay null until assigned, so readers must handle null.
        /// </summary>
        private float[] _obaLiveLeq;
        private float[] _obaMeasLeq;
        private float[] _obaLMax;
        private float[] _obaLMin;

        private float _meterAvgCurrent;
        private float _meterCurrent;
        private float _batteryCap;
        private int _calHistoryNumber;
        private int _storedCalRecords;
        private int _timerNextEventDate;
        private int _timeNextEventTime;
        private int _measTimerRem;

        private string _alarm1Units;
        private string _alarm2Units;
        private string _alarm1LED;
        private string _alarm2LED;
        private int _errorFlags;
        private string _accelData;
        private uint _indicators;

        private int _fileCount;
        private float _temperature;

        /// <summary>
        /// Stays null until a file list is assigned.
        /// </summary>
        private JArray _fileList;

        private string _fwVersion;
        private string _bleFwVersion;
        private string _certDate;
        private string _mfgDate;
        private string _serial;
        private float _mBytesPerSecond = 0.006418f;

        private float _ldn;
        private float _ldn_day;
        private float _ldn_night;

        private float _lden;
        private float _lden_day;
        private float _lden_evening;
        private float _lden_night;

        private float _lnPercent1;
        private float _lnPercent2;
        private float _lnPercent3;
        private float _lnPercent4;
        private float _lnPercent5;
        private float _lnPercent6;

        private int _overloadDuration;
        private int _overloadCount;
        private float _overloadPercentRuntime;

        private float[] _overallGraphData;
        private float[] _liveGraphData;

        /// <summary>
        /// Each of these four helpers is assigned only inside the constructor's try block and is
        /// added to _disposables there.
        /// </summary>
        private ObservableAsPropertyHelper<string> _infoBlock1;

        private ObservableAsPropertyHelper<string> _infoBlock2;

        private ObservableAsPropertyHelper<string> _infoBlock3;

        private ObservableAsPropertyHelper<string> _infoBlock4;
        
        /// <summary>
        /// Readonly because the constructor assigns it once; its value follows the model's flag,
        /// delivered on RxApp.MainThreadScheduler.
        /// </summary>
        private readonly ObservableAsPropertyHelper<bool> _isSdCardInError;

        private readonly ObservableAsPropertyHelper<bool> _isSdCardPresent;

        private readonly ObservableAsPropertyHelper<bool> _isFirmwareFlashMismatch;

        /// <summary>
        /// A SerialDisposable disposes its current inner subscription whenever a new one is
        /// assigned, so at most one subscription held through it is live at a time.
        /// </summary>
        private SerialDisposable _panelSub;
        private bool _isPanelUpdateActive;
        private bool _suspended;
        private JObject _defaultSettings;
        /// <summary>
        /// Collects every subscription made in the constructor, so disposing it stops all of them
        /// together.
        /// </summary>
        private CompositeDisposable _disposables;

        // ReSharper disable once NotAccessedField.Local
        private int _activatedCount;
        private bool _sessionTimeSet;
        /// <summary>
        /// Backing fields for the panel and DFU commands; they are not created in the constructor.
        /// </summary>
        private ReactiveCommand<Unit, Unit> _startPanelUpdateCommand;
        private ReactiveCommand<Unit, Unit> _stopPanelUpdateCommand;
        private ReactiveCommand<Unit, Unit> _updateDfuModeCommand;

        #endregion

        #region Constructor(s)

        protected SpartanMeterViewModelBase(IMeterModel model, ICommonUtilities commonUtilities,
            IDevicePanelViewModel container) : base(model, commonUtilities, container)
        {
            // Must exist before the try block, because each pipeline inside it calls DisposeWith
            // on this collection.
            _disposables = new CompositeDisposable();
            try
            {
                // The third argument is the value the helper holds before the source emits. The
                // fourth, true, defers subscribing to Block1String until InfoBlock1 is first read.
                _infoBlock1 = this.WhenAnyValue(x => x.Block1String)
                    .ToProperty(this, x => x.InfoBlock1, "Run: 15:04:03", true)
                    .DisposeWith(_disposables);

                _infoBlock2 = this.WhenAnyValue(x => x.Block2String)
                    .ToProperty(this, x => x.InfoBlock2, "Event 0", true)
                    .DisposeWith(_disposables);

                _infoBlock3 = this.WhenAnyValue(x => x.Block3String)
                    .ToProperty(this, x => x.InfoBlock3, "LAeq: 88.8 dB", true)
                    .DisposeWith(_disposables);

                _infoBlock4 = this.WhenAnyValue(x => x.Block4String)
                    .ToProperty(this, x => x.InfoBlock4, "Dose: 5.0 %", true)
                    .DisposeWith(_disposables);

                // WhenAnyValue follows the chain MyModel.IsSdCardInError. Passing
                // RxApp.MainThreadScheduler means a change raised on another thread reaches
                // IsSdCardInError on the main thread.
                _isSdCardInError = this.WhenAnyValue(x => x.MyModel.IsSdCardInError)
                    .ToProperty(this, x => x.IsSdCardInError, false, true, RxApp.MainThreadScheduler)
                    .DisposeWith(_disposables);

                _isSdCardPresent = this.WhenAnyValue(x => x.MyModel.IsSdCardPresent)
                    .ToProperty(this, x => x.IsSdCardPresent, false, true, RxApp.MainThreadScheduler)
                    .DisposeWith(_disposables);

                _isFirmwareFlashMismatch = this.WhenAnyValue(x => x.MyModel.IsFirmwareFlashMismatch)
                    .ToProperty(this, x => x.IsFirmwareFlashMismatch, false, true, RxApp.MainThreadScheduler)
                    .DisposeWith(_disposables);

                // Combines three flags into one bool that is true only when online, on USB and not
                // updating. DistinctUntilChanged followed by Where keeps only the false-to-true
                // edges, including the first value if it is already true. For example, if
                // IsUsbConnection turns true while online and idle, the pipeline waits three
                // seconds and then awaits GetUpdateDependencies on the main thread. Because both
                // steps use Concat, edges that arrive close together queue behind each other
                // instead of cancelling, and the flags are not checked again after the delay.
                this.WhenAnyValue(x => x.IsOnline, y => y.IsUsbConnection, x=> x.IsUpdateInProgress,
                        (a, b, c) => a && b && !c)
                    .DistinctUntilChanged()
                    .Where(y => y)
                    .Do(s => { })
                    .Select(_ => Observable.Timer(TimeSpan.FromSeconds(3)).Take(1))
                    .Concat()
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Do(s => { })
                    .Select(_ => Observable.FromAsync(async () => await GetUpdateDependencies()))
                    .Concat()
                    .Subscribe()
                    .DisposeWith(_disposables);
            }
            catch (Exception ex)
            {
                //Do nothing
                ex.ToFullExceptionString(int.MaxValue);
            }

            // Written to the field directly rather than through the property, so no change
            // notification is raised while the object is being constructed.
            _calHistoryUpdatedOnActive = true;

            // Runs last, after all subscriptions exist, and is not awaited: the constructor
            // returns while InitializeAsync continues, and any exception surfaces to whoever
            // awaits Initialization.
            _initialization = InitializeAsync();
        }

        /// <summary>
        /// Awaits the base initialization first, so the meter defaults below overwrite whatever the
        /// base set rather than being overwritten by it.
        /// </summary>
        private async Task InitializeAsync()
        {
            await base.Initialization;

            //Spartan specific stuff
            Nickname = string.Empty;
            // These assignments go through property setters, so each one that changes a value
            // raises a change notification.
            TabType = TabType.Meter;
            InfoTag1 = "TAG_RUN_TIME";
            InfoTag2 = "TAG_DOS1_CONFIG";
            InfoTag3 = "TAG_DOSE1_PDOSE";
            InfoTag4 = "TAG_DOSE1_DOSE";
            // The info panel starts hidden; the interval is reset to its initial value at the same
            // point.
            IsInfoPanelVisible = false;
            InfoPanelInterval = 1000;
            // Both values are set through their properties, so bindings see the -1 starting value
            // as a change from the field default of 0.
            MeterRunStateChange1 = -1;
            MeterRunStateChange2 = -1;

            // The info panel pipelines are wired only after the defaults above are set, so
            // they never see the base values.
            await CreatePanelSub();
        }

        #endregion

        #region Abstract Methods

        /// <summary>
        /// Called by the constructor's pipeline on the main thread scheduler three seconds after
        /// each online, USB and idle edge; Concat makes successive calls run one after another.
        /// </summary>
        public abstract Task GetUpdateDependencies();

        /// <summary>
        /// Implemented by each derived meter type; returning a Task lets callers await it.
        /// </summary>
        protected abstract Task SetAlertStateColor();

        #endregion

        #region Public Properties

        /// <summary>
        /// Returns this class's task rather than the base one; InitializeAsync already awaits
        /// base.Initialization, so this task completes only after both.
        /// </summary>
        public override Task Initialization
        {
            get => _initialization;
        }

        /// <summary>
        /// Setting the flag raises a change notification only when the value actually changes.
        /// </summary>
        public override bool IsDisposed
        {
            get => _isDisposed;
            set => this.RaiseAndSetIfChanged(ref _isDisposed, value);
        }

        public bool CalHistoryUpdatedOnActive
        {
            get => _calHistoryUpdatedOnActive;
            set => this.RaiseAndSetIfChanged(ref _calHistoryUpdatedOnActive, value);
        }

        public override string InfoPanelColor
        {
            get => _infoPanelColor;
            set => this.RaiseAndSetIfChanged(ref _infoPanelColor, value);
        }

        public override int InfoPanelInterval
        {
            get => _infoPanelInterval;
            set => this.RaiseAndSetIfChanged(ref _infoPanelInterval, value);
        }

        /// <summary>
        /// These are plain settable observables, not derived ones, so they remain null until a
        /// caller or a derived type assigns them.
        /// </summary>
        public virtual IObservable<bool> CanUpdateDfuMode
        {
            get => _canUpdateDfuMode;
            set => this.RaiseAndSetIfChanged(ref _canUpdateDfuMode, value);
        }

        public virtual IObservable<bool> CanStartPanelUpdate
        {
            get => _canStartPanelUpdate;
            set => this.RaiseAndSetIfChanged(ref _canStartPanelUpdate, value);
        }

        public virtual IObservable<bool> CanStopPanelUpdate
        {
            get => _canStopPanelUpdate;
            set => this.RaiseAndSetIfChanged(ref _canStopPanelUpdate, value);
        }

        /// <summary>
        /// Unlike the other properties here, these three auto-properties raise no change
        /// notifications when set.
        /// </summary>
        public string LastFirmwareFilePath { get; set; } = string.Empty;

        public string LastOptionsFilePath { get; set; } = string.Empty;

        public bool UseLegacyBle { get; set; } = true;

        /// <summary>
        /// A new value flows through WhenAnyValue into InfoBlock1 once that helper has subscribed,
        /// which happens on the first read of InfoBlock1.
        /// </summary>
        public virtual string Block1String
        {
            get => _block1String;
            set => this.RaiseAndSetIfChanged(ref _block1String, value);
        }

        public virtual string Block2String
        {
            get => _block2String;
            set => this.RaiseAndSetIfChanged(ref _block2String, value);
        }

        public virtual string Block3String
        {
            get => _block3String;
            set => this.RaiseAndSetIfChanged(ref _block3String, value);
        }

        public virtual string Block4String
        {
            get => _block4String;
            set => this.RaiseAndSetIfChanged(ref _block4String, value);
        }

        public int FileCountInd
        {
            get => _fileCountInd;
            set => this.RaiseAndSetIfChanged(ref _fileCountInd, value);
        }

        /// <summary>
        /// The attribute attaches a format name to the property as metadata; the setter stores the
        /// plain int unchanged.
        /// </summary>
        [KoObservableDuration(format = "tsFormat")]
        public int RunTime
        {
            get => _runTime;
            set => this.RaiseAndSetIfChanged(ref _runTime, value);
        }

        public int Dose1Config
        {
            get => _dose1Config;
            set => this.RaiseAndSetIfChanged(ref _dose1Config, value);
        }

        public int Dose1Mode
        {
            get => _dose1Mode;
            set => this.RaiseAndSetIfChanged(ref _dose1Mode, value);
        }

        /// <summary>
        /// Plain int with change notification; no range is enforced here.
        /// </summary>
        public int AlertState
        {
            get => _alertState;
            set => this.RaiseAndSetIfChanged(ref _alertState, value);
        }

        public int Dose1Weight
        {
            get => _dose1Weight;
            set => this.RaiseAndSetIfChanged(ref _dose1Weight, value);
        }

        public float Dose
        {
            get => _dose;
            set => this.RaiseAndSetIfChanged(ref _dose, value);
        }

        [KoObservableWithUnits(units = "%")]
        public float ProjectedDose
        {
            get => _projectedDose;
            set => this.RaiseAndSetIfChanged(ref _projectedDose, value);
        }

        [KoObservableWithUnits(units = "dB")]
        public float Leq
        {
            get => _leq;
            set => this.RaiseAndSetIfChanged(ref _leq, value);
        }

        public bool BleAuthNeeded
        {
            get => _bleAuthNeeded;
            set => this.RaiseAndSetIfChanged(ref _bleAuthNeeded, value);
        }

        /// <summary>
        /// One of the three inputs to the constructor's pipeline. Turning it true while online with
        /// no update in progress starts the three-second wait before GetUpdateDependencies.
        /// </summary>
        public bool IsUsbConnection
        {
            get => _isUsbConnection;
            set => this.RaiseAndSetIfChanged(ref _isUsbConnection, value);
        }

        public bool StageChangeViaBleTransition
        {
            get => _stageChangeViaBleTransition;
            set => this.RaiseAndSetIfChanged(ref _stageChangeViaBleTransition, value);
        }

        public float BatteryPercent
        {
            get => _batteryPercent;
            set => this.RaiseAndSetIfChanged(ref _batteryPercent, value);
        }

        /// <summary>
        /// The precision of 0 is attribute metadata only; the setter keeps the full float value.
        /// </summary>
        [KoObservableWithUnits(units = "%", precision = 0)]
        public float BatteryPercentMetric
        {
            get => _batteryPercentMetric;
            set => this.RaiseAndSetIfChanged(ref _batteryPercentMetric, value);
        }

        public int Overload
        {
            get => _overload;
            set => this.RaiseAndSetIfChanged(ref _overload, value);
        }

        /// <summary>
        /// Stores the run state as a SpartanRunState value and raises a change notification on each
        /// change.
        /// </summary>
        public SpartanRunState RunMode
        {
            get => _runMode;
            set => this.RaiseAndSetIfChanged(ref _runMode, value);
        }

        /// <summary>
        /// Both run state change values start at -1 after InitializeAsync and change only through
        /// their setters.
        /// </summary>
        public int MeterRunStateChange1
        {
            get => _meterRunStateChange1;
            set => this.RaiseAndSetIfChanged(ref _meterRunStateChange1, value);
        }

        public int MeterRunStateChange2
        {
            get => _meterRunStateChange2;
            set => this.RaiseAndSetIfChanged(ref _meterRunStateChange2, value);
        }

        public uint OptionFlags
        {
            get => _optionFlags;
            set => this.RaiseAndSetIfChanged(ref _optionFlags, value);
        }

        public float Dos1Dose
        {
            get => _dos1Dose;
            set => this.RaiseAndSetIfChanged(ref _dos1Dose, value);
        }

        /// <summary>
        /// The attribute attaches units and a greaterThan value of 999 as metadata; the setter
        /// itself neither checks nor clamps the value.
        /// </summary>
        [KoObservableWithUnits(units = "%", greaterThan = 999)]
        public float Dos1PDose
        {
            get => _dos1PDose;
            set => this.RaiseAndSetIfChanged(ref _dos1PDose, value);
        }

        [KoObservableWithUnits(units = "dB")]
        public float Dos1LAvg
        {
            get => _dos1LAvg;
            set => this.RaiseAndSetIfChanged(ref _dos1LAvg, value);
        }

        [KoObservableWithUnits(units = "dB")]
        public float Dos1Twa
        {
            get => _dos1Twa;
            set => this.RaiseAndSetIfChanged(ref _dos1Twa, value);
        }

        [KoObservableWithUnits(units = "dB")]
        public float Dos1PTwa
        {
            get => _dos1PTwa;
            set => this.RaiseAndSetIfChanged(ref _dos1PTwa, value);
        }

        [KoObservableWithUnits(units = "dB")]
        public float Dos1Lepd
        {
            get => _dos1Lepd;
            set => this.RaiseAndSetIfChanged(ref _dos1Lepd, value);
        }

        [KoObservableWithUnits(units = "dB")]
        public float Dos1PLepd
        {
            get => _dos1PLepd;
            set => this.RaiseAndSetIfChanged(ref _dos1PLepd, value);
        }

        /// <summary>
        /// Second dosimeter group, with the same attribute pattern as the first group's matching
        /// properties.
        /// </summary>
        public float Dos2Dose
        {
            get => _dos2Dose;
            set => this.RaiseAndSetIfChanged(ref _dos2Dose, value);
        }

        [KoObservableWithUnits(units = "%", greaterThan = 999)]
        public float Dos2PDose
        {
            get => _dos2PDose;
            set => this.RaiseAndSetIfChanged(ref _dos2PDose, value);
        }
        #endregion
    }
}
