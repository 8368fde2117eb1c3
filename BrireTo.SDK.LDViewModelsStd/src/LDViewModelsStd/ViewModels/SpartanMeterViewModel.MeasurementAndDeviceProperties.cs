/*
 * Holds the observable state for this part of SpartanMeterViewModel: many level, time, exceedance
 * and exposure readings, four float arrays, device status and identity values, panel-update
 * switches, and the command and observable slots that other parts of the class fill in. Every
 * property with a setter goes through ReactiveUI's RaiseAndSetIfChanged, which writes the backing
 * field and raises a change notification only when the new value differs by the type's default
 * equality. Most readings have private setters, so only code inside the class can change them.
 * Identity strings, the file list, the panel flags and the observable switches have public
 * setters. Attributes on many readings attach a units string or a format key to the raw value, and
 * the auto-properties and the two command getters raise no notification of their own.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LDDialogServiceStd.Interface;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.SyleTo.Interface;
using BrireTo.SDK.LDViewModelsStd.Base;
using BrireTo.SDK.LDViewModelsStd.Interface;
using ReactiveUI;
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using System.Reactive.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Splat;


namespace BrireTo.SDK.LDViewModelsStd.ViewModels
{
    public partial class SpartanMeterViewModel : MeterViewModelBase, ISpartanMeterViewModel
    {
        #region InfoPanel Observable Properties

        /// <summary>
        /// The value is kept as an int even though the attribute marks it as a date-time. The
        /// attribute names a format key, "dtFormat", rather than a pattern, and the property itself
        /// does no conversion. Every T-prefixed reading below follows the same rule.
        /// </summary>
        [KoObservableDateTime(format = "dtFormat")]
        public int TCPeakMax
        {
            // Getters only return the backing field, so reading a property never triggers a device
            // request or any computation.
            get { return _tCPeakMax; }
            // The private setter means bindings and outside callers can only observe this value.
            // Writing the same int a second time raises nothing, so a repeated reading produces no
            // extra change events.
            private set { this.RaiseAndSetIfChanged(ref _tCPeakMax, value); }
        }

        /// <summary>
        /// Float readings are compared with float equality. Writing 72.5 over 72.5 raises nothing,
        /// and writing NaN over NaN raises nothing either, because float.Equals treats two NaNs as
        /// equal.
        /// </summary>
        [KoObservableWithUnits(units = "dB")]
        public float LZSMin
        {
            get { return _lZSMin; }
            private set { this.RaiseAndSetIfChanged(ref _lZSMin, value); }
        }

        [KoObservableDateTime(format = "dtFormat")]
        public int TZSMin
        {
            get { return _tZSMin; }
            private set { this.RaiseAndSetIfChanged(ref _tZSMin, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LZSMax
        {
            get { return _lZSMax; }
            private set { this.RaiseAndSetIfChanged(ref _lZSMax, value); }
        }

        [KoObservableDateTime(format = "dtFormat")]
        public int TZSMax
        {
            get { return _tZSMax; }
            private set { this.RaiseAndSetIfChanged(ref _tZSMax, value); }
        }
                
        [KoObservableDateTime(format = "dtFormat")]
        public int TZPeakMax
        {
            get { return _tZPeakMax; }
            private set { this.RaiseAndSetIfChanged(ref _tZPeakMax, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LZPeakMax
        {
            get { return _lZPeakMax; }
            private set { this.RaiseAndSetIfChanged(ref _lZPeakMax, value); }
        }

        /// <summary>
        /// The duration attribute carries the "tsFormat" key, while the value stays a raw int that
        /// this setter stores as given.
        /// </summary>
        [KoObservableDuration(format = "tsFormat")]
        public int ExcdDurSpl1
        {
            get { return _excdDurSpl1; }
            private set { this.RaiseAndSetIfChanged(ref _excdDurSpl1, value); }
        }

        /// <summary>
        /// This count has no attribute, unlike the duration next to it, so only the plain int is
        /// exposed. The other count properties below follow the same pattern.
        /// </summary>
        public int ExcdCountSpl1
        {
            get { return _excdCountSpl1; }
            private set { this.RaiseAndSetIfChanged(ref _excdCountSpl1, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LAFMin
        {
            get { return _lAFMin; }
            private set { this.RaiseAndSetIfChanged(ref _lAFMin, value); }
        }

        [KoObservableDateTime(format = "dtFormat")]
        public int TAFMin
        {
            get { return _tAFMin; }
            private set { this.RaiseAndSetIfChanged(ref _tAFMin, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LAFMax
        {
            get { return _lAFMax; }
            private set { this.RaiseAndSetIfChanged(ref _lAFMax, value); }
        }

        [KoObservableDateTime(format = "dtFormat")]
        public int TAFMax
        {
            get { return _tAFMax; }
            private set { this.RaiseAndSetIfChanged(ref _tAFMax, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LAIMin
        {
            get { return _lAIMin; }
            private set { this.RaiseAndSetIfChanged(ref _lAIMin, value); }
        }

        [KoObservableDateTime(format = "dtFormat")]
        public int TAIMin
        {
            get { return _tAIMin; }
            private set { this.RaiseAndSetIfChanged(ref _tAIMin, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LAIMax
        {
            get { return _lAIMax; }
            private set { this.RaiseAndSetIfChanged(ref _lAIMax, value); }
        }

        [KoObservableDateTime(format = "dtFormat")]
        public int TAIMax
        {
            get { return _tAIMax; }
            private set { this.RaiseAndSetIfChanged(ref _tAIMax, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LCFMin
        {
            get { return _lCFMin; }
            private set { this.RaiseAndSetIfChanged(ref _lCFMin, value); }
        }

        [KoObservableDateTime(format = "dtFormat")]
        public int TCFMin
        {
            get { return _tCFMin; }
            private set { this.RaiseAndSetIfChanged(ref _tCFMin, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LCFMax
        {
            get { return _lCFMax; }
            private set { this.RaiseAndSetIfChanged(ref _lCFMax, value); }
        }

        [KoObservableDateTime(format = "dtFormat")]
        public int TCFMax
        {
            get { return _tCFMax; }
            private set { this.RaiseAndSetIfChanged(ref _tCFMax, value); }
        }
        
        /// <summary>
        /// The min/max and level/time properties in this block are declared out of pair order. Each
        /// still stands alone, with its own field and its own notification.
        /// </summary>
        [KoObservableDateTime(format = "dtFormat")]
        public int TCIMin
        {
            get { return _tCIMin; }
            private set { this.RaiseAndSetIfChanged(ref _tCIMin, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LCIMax
        {
            get { return _lCIMax; }
            private set { this.RaiseAndSetIfChanged(ref _lCIMax, value); }
        }

        [KoObservableDateTime(format = "dtFormat")]
        public int TCIMax
        {
            get { return _tCIMax; }
            private set { this.RaiseAndSetIfChanged(ref _tCIMax, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LCIMin
        {
            get { return _lCIMin; }
            private set { this.RaiseAndSetIfChanged(ref _lCIMin, value); }
        }

        [KoObservableDateTime(format = "dtFormat")]
        public int TZIMax
        {
            get { return _tZIMax; }
            private set { this.RaiseAndSetIfChanged(ref _tZIMax, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LZIMax
        {
            get { return _lZIMax; }
            private set { this.RaiseAndSetIfChanged(ref _lZIMax, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LZIMin
        {
            get { return _lZIMin; }
            private set { this.RaiseAndSetIfChanged(ref _lZIMin, value); }
        }

        [KoObservableDateTime(format = "dtFormat")]
        public int TZFMax
        {
            get { return _tZFMax; }
            private set { this.RaiseAndSetIfChanged(ref _tZFMax, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LZFMax
        {
            get { return _lZFMax; }
            private set { this.RaiseAndSetIfChanged(ref _lZFMax, value); }
        }

        [KoObservableDateTime(format = "dtFormat")]
        public int TZFMin
        {
            get { return _tZFMin; }
            private set { this.RaiseAndSetIfChanged(ref _tZFMin, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LZFMin
        {
            get { return _lZFMin; }
            private set { this.RaiseAndSetIfChanged(ref _lZFMin, value); }
        }

        [KoObservableDateTime(format = "dtFormat")]
        public int TZIMin
        {
            get { return _tZIMin; }
            private set { this.RaiseAndSetIfChanged(ref _tZIMin, value); }
        }

        
        /// <summary>
        /// A count and its matching duration are set through separate setters. Updating both raises
        /// two separate notifications, and a listener may see the new count before the new
        /// duration.
        /// </summary>
        public int ExcdCountSpl2
        {
            get { return _excdCountSpl2; }
            private set { this.RaiseAndSetIfChanged(ref _excdCountSpl2, value); }
        }

        [KoObservableDuration(format = "tsFormat")]
        public int ExcdDurSpl2
        {
            get { return _excdDurSpl2; }
            private set { this.RaiseAndSetIfChanged(ref _excdDurSpl2, value); }
        }
        
        public int ExcdCountPeak1
        {
            get { return _excdCountPeak1; }
            private set { this.RaiseAndSetIfChanged(ref _excdCountPeak1, value); }
        }

        [KoObservableDuration(format = "tsFormat")]
        public int ExcdDurPeak1
        {
            get { return _excdDurPeak1; }
            private set { this.RaiseAndSetIfChanged(ref _excdDurPeak1, value); }
        }

        public int ExcdCountPeak2
        {
            get { return _excdCountPeak2; }
            private set { this.RaiseAndSetIfChanged(ref _excdCountPeak2, value); }
        }

        [KoObservableDuration(format = "tsFormat")]
        public int ExcdDurPeak2
        {
            get { return _excdDurPeak2; }
            private set { this.RaiseAndSetIfChanged(ref _excdDurPeak2, value); }
        }

        public int ExcdCountPeak3
        {
            get { return _excdCountPeak3; }
            private set { this.RaiseAndSetIfChanged(ref _excdCountPeak3, value); }
        }

        [KoObservableDuration(format = "tsFormat")]
        public int ExcdDurPeak3
        {
            get { return _excdDurPeak3; }
            private set { this.RaiseAndSetIfChanged(ref _excdDurPeak3, value); }
        }

        /// <summary>
        /// SEL carries a "dB" units string. The six exposure values after it carry unit strings
        /// with literal &lt;sup&gt; markup, so whatever shows these units receives the tags as part
        /// of the text.
        /// </summary>
        [KoObservableWithUnits(units = "dB")]
        public float SEL
        {
            get { return _sEL; }
            private set { this.RaiseAndSetIfChanged(ref _sEL, value); }
        }

        [KoObservableWithUnits(units = "Pa<sup>2</sup>h")]
        public float SELPa2h
        {
            get { return _sELPa2h; }
            private set { this.RaiseAndSetIfChanged(ref _sELPa2h, value); }
        }

        [KoObservableWithUnits(units = "Pa<sup>2</sup>h")]
        public float SEL8Pa2h
        {
            get { return _sEL8Pa2h; }
            private set { this.RaiseAndSetIfChanged(ref _sEL8Pa2h, value); }
        }

        [KoObservableWithUnits(units = "Pa<sup>2</sup>h")]
        public float SEL40Pa2h
        {
            get { return _sEL40Pa2h; }
            private set { this.RaiseAndSetIfChanged(ref _sEL40Pa2h, value); }
        }

        [KoObservableWithUnits(units = "Pa<sup>2</sup>s")]
        public float SELPa2s
        {
            get { return _sELPa2s; }
            private set { this.RaiseAndSetIfChanged(ref _sELPa2s, value); }
        }

        [KoObservableWithUnits(units = "Pa<sup>2</sup>s")]
        public float SEL8Pa2s
        {
            get { return _sEL8Pa2s; }
            private set { this.RaiseAndSetIfChanged(ref _sEL8Pa2s, value); }
        }

        [KoObservableWithUnits(units = "Pa<sup>2</sup>s")]
        public float SEL40Pa2s
        {
            get { return _sEL40Pa2s; }
            private set { this.RaiseAndSetIfChanged(ref _sEL40Pa2s, value); }
        }

        #endregion

        #region Observable Arrays

        /// <summary>
        /// For arrays, RaiseAndSetIfChanged compares references, not contents. Changing elements
        /// inside the current array raises no notification; only assigning a different array
        /// instance does.
        /// </summary>
        [KoObservableArray]
        public float[] ObaLiveLeq
        {
            get { return _obaLiveLeq; }
            private set { this.RaiseAndSetIfChanged(ref _obaLiveLeq, value); }
        }

        /// <summary>
        /// The same reference rule holds here. Assigning the very array that is already stored is a
        /// no-op, even if its contents have changed since the last assignment.
        /// </summary>
        [KoObservableArray]
        public float[] ObaMeasLeq
        {
            get { return _obaMeasLeq; }
            private set { this.RaiseAndSetIfChanged(ref _obaMeasLeq, value); }
        }

        [KoObservableArray]
        public float[] ObaLMax
        {
            get { return _obaLMax; }
            private set { this.RaiseAndSetIfChanged(ref _obaLMax, value); }
        }

        [KoObservableArray]
        public float[] ObaLMin
        {
            get { return _obaLMin; }
            private set { this.RaiseAndSetIfChanged(ref _obaLMin, value); }
        }

        #endregion

        #region Other InfoPanel Properties

        /// <summary>
        /// These status values have no attribute, so no units or format metadata travels with them.
        /// Each one raises a notification only when its value actually changes.
        /// </summary>
        public float MeterAvgCurrent
        {
            get { return _meterAvgCurrent; }
            private set { this.RaiseAndSetIfChanged(ref _meterAvgCurrent, value); }
        }

        public float MeterCurrent
        {
            get { return _meterCurrent; }
            private set { this.RaiseAndSetIfChanged(ref _meterCurrent, value); }
        }

        public float BatteryCap
        {
            get { return _batteryCap; }
            private set { this.RaiseAndSetIfChanged(ref _batteryCap, value); }
        }

        /// <summary>
        /// CalHistoryNumber and StoredCalRecords are independent ints. Nothing in this code keeps
        /// one consistent with the other.
        /// </summary>
        public int CalHistoryNumber
        {
            get { return _calHistoryNumber; }
            private set { this.RaiseAndSetIfChanged(ref _calHistoryNumber, value); }
        }

        public int StoredCalRecords
        {
            get { return _storedCalRecords; }
            private set { this.RaiseAndSetIfChanged(ref _storedCalRecords, value); }
        }

        /// <summary>
        /// This uses the "dFormat" key, which is a different key from "dtFormat" on the readings
        /// above, although the stored value is still an int.
        /// </summary>
        [KoObservableDateTime(format = "dFormat")]
        public int TimerNextEventDate
        {
            get { return _timerNextEventDate; }
            private set { this.RaiseAndSetIfChanged(ref _timerNextEventDate, value); }
        }

        /// <summary>
        /// Here the pattern is written out inline instead of naming a key, and the single quotes
        /// are part of the attribute string.
        /// </summary>
        [KoObservableDateTime(format = "'HH:mm:s'")]
        public int TimeNextEventTime
        {
            get { return _timeNextEventTime; }
            private set { this.RaiseAndSetIfChanged(ref _timeNextEventTime, value); }
        }

        [KoObservableDuration(format = "tsFormat")]
        public int MeasTimerRem
        {
            get { return _measTimerRem; }
            private set { this.RaiseAndSetIfChanged(ref _measTimerRem, value); }
        }

        /// <summary>
        /// Strings compare by value. Setting the same text again, or null over null, raises
        /// nothing, while changing from null to empty text does raise.
        /// </summary>
        public string Alarm1Units
        {
            get { return _alarm1Units; }
            private set { this.RaiseAndSetIfChanged(ref _alarm1Units, value); }
        }

        public string Alarm2Units
        {
            get { return _alarm2Units; }
            private set { this.RaiseAndSetIfChanged(ref _alarm2Units, value); }
        }

        public string Alarm1LED
        {
            get { return _alarm1LED; }
            private set { this.RaiseAndSetIfChanged(ref _alarm1LED, value); }
        }

        public string Alarm2LED
        {
            get { return _alarm2LED; }
            private set { this.RaiseAndSetIfChanged(ref _alarm2LED, value); }
        }

        /// <summary>
        /// The flags are held as one whole int. No bits are split out here, so a change to any bit
        /// raises a single notification for the property.
        /// </summary>
        public int ErrorFlags
        {
            get { return _errorFlags; }
            private set { this.RaiseAndSetIfChanged(ref _errorFlags, value); }
        }
        public string AccelData
        {
            get { return _accelData; }
            private set { this.RaiseAndSetIfChanged(ref _accelData, value); }
        }

        public int Indicators
        {
            get { return _indicators; }
            private set { this.RaiseAndSetIfChanged(ref _indicators, value); }
        }

        public int FileCount
        {
            get { return _fileCount; }
            private set { this.RaiseAndSetIfChanged(ref _fileCount, value); }
        }

        public float Temperature
        {
            get { return _temperature; }
            private set { this.RaiseAndSetIfChanged(ref _temperature, value); }
        }

        /// <summary>
        /// The setter is public, so code outside the class can replace the list. Adding or removing
        /// items inside the current JArray does not go through this setter and raises no property
        /// change here.
        /// </summary>
        public JArray FileList
        {
            get { return _fileList; }
            set { this.RaiseAndSetIfChanged(ref _fileList, value); }
        }

        /// <summary>
        /// FwVer is backed by _fwVersion, and SerialNumber below by _serial, so the field names
        /// differ from the property names. Keep that in mind when searching for where they are
        /// written.
        /// </summary>
        public string FwVer
        {
            get { return _fwVersion; }
            set { this.RaiseAndSetIfChanged(ref _fwVersion, value); }
        }

        public string BleFwVer
        {
            get { return _bleFwVersion; }
            set { this.RaiseAndSetIfChanged(ref _bleFwVersion, value); }
        }

        public string CertDate
        {
            get { return _certDate; }
            set { this.RaiseAndSetIfChanged(ref _certDate, value); }
        }

        public string MfgDate
        {
            get { return _mfgDate; }
            set { this.RaiseAndSetIfChanged(ref _mfgDate, value); }
        }

        public string SerialNumber
        {
            get { return _serial; }
            set { this.RaiseAndSetIfChanged(ref _serial, value); }
        }

        #endregion

        #region Properties

        /// <summary>
        /// The setter is public and the property is virtual. Assigning a new observable raises a
        /// property change, but anything already subscribed to the old sequence stays subscribed to
        /// it until it rebinds.
        /// </summary>
        public virtual IObservable<bool> CanUpdateDfuMode
        {
            get { return _canUpdateDfuMode; }
            set { this.RaiseAndSetIfChanged(ref _canUpdateDfuMode, value); }
        }

        /// <summary>
        /// This switch and the stop switch below are separate observables. Nothing here keeps them
        /// from both yielding true at the same moment.
        /// </summary>
        public virtual IObservable<bool> CanStartPanelUpdate
        {
            get { return _canStartPanelUpdate; }
            set { this.RaiseAndSetIfChanged(ref _canStartPanelUpdate, value); }
        }

        public virtual IObservable<bool> CanStopPanelUpdate
        {
            get { return _canStopPanelUpdate; }
            set { this.RaiseAndSetIfChanged(ref _canStopPanelUpdate, value); }
        }

        /// <summary>
        /// SerialDisposable disposes its previous inner subscription when a new one is assigned to
        /// its Disposable. Replacing the PanelSub instance itself only swaps the reference and
        /// disposes nothing.
        /// </summary>
        public SerialDisposable PanelSub
        {
            get { return _panelSub; }
            set { this.RaiseAndSetIfChanged(ref _panelSub, value); }
        }

        /// <summary>
        /// This flag is a plain public bool with change notification. Nothing in this code ties it
        /// to the state of PanelSub, so whatever starts or stops panel updates must keep the two in
        /// step.
        /// </summary>
        public bool IsPanelUpdateActive
        {
            get { return _isPanelUpdateActive; }
            set { this.RaiseAndSetIfChanged(ref _isPanelUpdateActive, value); }
        }

        #endregion

        #region ISpartanMeterViewModel Properties

        /// <summary>
        /// Unlike FileCount, which has a private setter, this value can be set from outside the
        /// class.
        /// </summary>
        public int FileCountInd
        {
            get { return _fileCountInd; }
            set { this.RaiseAndSetIfChanged(ref _fileCountInd, value); }
        }

        /// <summary>
        /// This is re-evaluated on every read. It yields null when Model is null or is not an
        /// ISpartanMeterModel, so callers must check the result before using it.
        /// </summary>
        public ISpartanMeterModel MyModel => Model as ISpartanMeterModel;

        /// <summary>
        /// These two are auto-properties with no RaiseAndSetIfChanged, so setting them never
        /// notifies bindings.
        /// </summary>
        public UpdateType LastUpdateType { get; set; }
        public bool IsDfuMode { get; set; }

        /// <summary>
        /// The check observables can only be assigned inside the class and raise no change
        /// notification. Anything that reads them before assignment gets null, and a later
        /// reassignment does not reach earlier subscribers.
        /// </summary>
        public IObservable<Unit> CheckMeterRunState { get; private set; }
        public IObservable<bool> CheckInfoBlock1 { get; private set; }
        public IObservable<bool> CheckInfoBlock2 { get; private set; }
        public IObservable<bool> CheckInfoBlock3 { get; private set; }
        public IObservable<bool> CheckInfoBlock4 { get; private set; }
        public IObservable<bool> CheckPanelUpdate { get; private set; }

        #endregion

        /// <summary>
        /// The getter only returns the backing field and builds nothing, so this command is
        /// whatever was last assigned to _updateFirmwareCommand; activation raises the change.
        /// </summary>
        public override ReactiveCommand<Unit, Unit> UpdateFirmwareCommand
        {
            get
            {
                return _updateFirmwareCommand;
            }
        }

        public override ReactiveCommand<Unit, Unit> UpdateOptionsCommand
        {
            // As with the firmware command, the getter hands back whatever was last stored in
            // _updateOptionsCommand, which is null until that field is assigned.
            get
            {
                return _updateOptionsCommand;
            }
        }
    }
}
