/*
 * Exposes sound-level, dose, battery, memory and timing readings as bindable properties on a
 * generic meter view model. Each property wraps a private field, and its setter goes through
 * ReactiveUI's RaiseAndSetIfChanged, so a write stores the value and notifies bound views only
 * when the value differs from what is held. The attributes attach display metadata (units,
 * precision, thresholds and format strings) to each property and do not change the stored value.
 * Only EstRunTime and EstRunTimeOff add logic: their getters read MeterCurrent and return a
 * sentinel instead of the stored estimate unless that current is negative.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Exceptions;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd;
using BrireTo.SDK.MimeMex;
using BrireTo.SDK.LDViewModelsStd.Interface;
using ReactiveUI;
using Splat;
using LDConstants = BrireTo.SDK.LorvaDex.Core.SlmConstants;

namespace BrireTo.SDK.LDViewModelsStd.Base
{
    public abstract partial class SpartanMeterViewModelBase<T> : MeterViewModelBase, ISpartanMeterViewModel
    {
        #region Binding Properties
        #region Dosimeter 2
        /// <summary>
        /// The Dos2 readings are level values in dB (average level, TWA and LEPD figures and their
        /// P-prefixed counterparts). Each is a plain float pass-through, so assigning the same
        /// value twice raises only one change notification, on the first write.
        /// </summary>
        [KoObservableWithUnits(units = "dB")]
        public float Dos2LAvg
        {
            get { return _dos2LAvg; }
            set { this.RaiseAndSetIfChanged(ref _dos2LAvg, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float Dos2Twa
        {
            get { return _dos2Twa; }
            set { this.RaiseAndSetIfChanged(ref _dos2Twa, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float Dos2PTwa
        {
            get { return _dos2PTwa; }
            set { this.RaiseAndSetIfChanged(ref _dos2PTwa, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float Dos2Lepd
        {
            get { return _dos2Lepd; }
            set { this.RaiseAndSetIfChanged(ref _dos2Lepd, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float Dos2PLepd
        {
            get { return _dos2PLepd; }
            set { this.RaiseAndSetIfChanged(ref _dos2PLepd, value); }
        }

        #endregion

        #region Dosimeter 3
        /// <summary>
        /// Unlike Dos3PDose below, Dos3Dose carries no units attribute, so it has no units,
        /// precision or threshold metadata attached.
        /// </summary>
        public float Dos3Dose
        {
            get { return _dos3Dose; }
            set { this.RaiseAndSetIfChanged(ref _dos3Dose, value); }
        }

        /// <summary>
        /// The percentage dose keeps its "%" unit together with a greaterThan argument of 999. That
        /// argument is attribute metadata only: the setter still stores any float unchanged, for
        /// example 1250.0.
        /// </summary>
        [KoObservableWithUnits(units = "%", greaterThan = 999.0f)]
        public float Dos3PDose
        {
            get { return _dos3PDose; }
            set { this.RaiseAndSetIfChanged(ref _dos3PDose, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float Dos3LAvg
        {
            get { return _dos3LAvg; }
            set { this.RaiseAndSetIfChanged(ref _dos3LAvg, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float Dos3Twa
        {
            get { return _dos3Twa; }
            set { this.RaiseAndSetIfChanged(ref _dos3Twa, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float Dos3PTwa
        {
            get { return _dos3PTwa; }
            set { this.RaiseAndSetIfChanged(ref _dos3PTwa, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float Dos3Lepd
        {
            get { return _dos3Lepd; }
            set { this.RaiseAndSetIfChanged(ref _dos3Lepd, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float Dos3PLepd
        {
            get { return _dos3PLepd; }
            set { this.RaiseAndSetIfChanged(ref _dos3PLepd, value); }
        }

        #endregion

        #region Dosimeter 4
        /// <summary>
        /// Dosimeter 4 has exactly the same shape as dosimeter 3: an unattributed Dose, a "%" PDose
        /// with the same 999 threshold argument, and five dB level readings. Keep the two groups in
        /// step when one is changed.
        /// </summary>
        public float Dos4Dose
        {
            get { return _dos4Dose; }
            set { this.RaiseAndSetIfChanged(ref _dos4Dose, value); }
        }

        [KoObservableWithUnits(units = "%", greaterThan = 999.0f)]
        public float Dos4PDose
        {
            get { return _dos4PDose; }
            set { this.RaiseAndSetIfChanged(ref _dos4PDose, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float Dos4LAvg
        {
            get { return _dos4LAvg; }
            set { this.RaiseAndSetIfChanged(ref _dos4LAvg, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float Dos4Twa
        {
            get { return _dos4Twa; }
            set { this.RaiseAndSetIfChanged(ref _dos4Twa, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float Dos4PTwa
        {
            get { return _dos4PTwa; }
            set { this.RaiseAndSetIfChanged(ref _dos4PTwa, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float Dos4Lepd
        {
            get { return _dos4Lepd; }
            set { this.RaiseAndSetIfChanged(ref _dos4Lepd, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float Dos4PLepd
        {
            get { return _dos4PLepd; }
            set { this.RaiseAndSetIfChanged(ref _dos4PLepd, value); }
        }

        #endregion

        /// <summary>
        /// Battery voltage is stored exactly as assigned. The only metadata is the "V" unit.
        /// </summary>
        [KoObservableWithUnits(units = "V")]
        public float BattVolts
        {
            get { return _battVolts; }
            set { this.RaiseAndSetIfChanged(ref _battVolts, value); }
        }

        [KoObservableDuration(format = "'HTotal'")]
        public float EstRunTime
        {
            get
            {
                // The estimate is returned only while MeterCurrent compares below zero. For
                // example, MeterCurrent = -0.12 yields the stored _estRunTime, while 0 or any
                // positive value yields LDConstants.InvalidVal, even though a real estimate may
                // already sit in the field.
                if (!(MeterCurrent < 0))
                {
                    return LDConstants.InvalidVal;
                }
                return _estRunTime;

            }
            // Writes always reach the field regardless of MeterCurrent. A value stored while the
            // getter is returning InvalidVal becomes visible once MeterCurrent goes negative. The
            // change notification is raised only here, when the stored estimate changes, not when
            // MeterCurrent changes.
            set { this.RaiseAndSetIfChanged(ref _estRunTime, value); }
        }

        [KoObservableDuration(format = "'HTotal'")]
        public float EstRunTimeOff
        {
            get
            {
                // Same gate as EstRunTime: a MeterCurrent of zero or above hides _estRunTimeOff
                // behind LDConstants.InvalidVal, so the two run-time estimates are either both
                // shown or both replaced by the sentinel.
                if (!(MeterCurrent < 0))
                {
                    return LDConstants.InvalidVal;
                }
                return _estRunTimeOff;

            }
            set { this.RaiseAndSetIfChanged(ref _estRunTimeOff, value); }
        }

        /// <summary>
        /// The memory run-time estimate has no MeterCurrent gate and uses a different duration
        /// format string from the two battery run-time properties, so its getter always returns the
        /// stored field.
        /// </summary>
        [KoObservableDuration(format = "'Hf'")]
        public float EstMemRunTime
        {
            get { return _estMemRunTime; }
            set { this.RaiseAndSetIfChanged(ref _estMemRunTime, value); }
        }

        /// <summary>
        /// FreeMem carries no units attribute, unlike TotMem below.
        /// </summary>
        public float FreeMem
        {
            get { return _freeMem; }
            set { this.RaiseAndSetIfChanged(ref _freeMem, value); }
        }

        /// <summary>
        /// Total memory is labelled in MB with precision 0, so its metadata requests a whole-number
        /// display, while the stored float keeps any fraction.
        /// </summary>
        [KoObservableWithUnits(units = "MB", precision = 0)]
        public float TotMem
        {
            get { return _totMem; }
            set { this.RaiseAndSetIfChanged(ref _totMem, value); }
        }

        /// <summary>
        /// The calibration delta asks for two decimal places, one of the few properties here that
        /// sets precision explicitly.
        /// </summary>
        [KoObservableWithUnits(units = "dB", precision = 2)]
        public float CalDelta
        {
            get { return _calDelta; }
            set { this.RaiseAndSetIfChanged(ref _calDelta, value); }
        }

        /// <summary>
        /// The equivalent-level readings are straight dB pass-throughs with no conversion or
        /// clamping.
        /// </summary>
        [KoObservableWithUnits(units = "dB")]
        public float LAeq
        {
            get { return _lAeq; }
            set { this.RaiseAndSetIfChanged(ref _lAeq, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LAIeq
        {
            get { return _lAIeq; }
            set { this.RaiseAndSetIfChanged(ref _lAIeq, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LCeq
        {
            get { return _lCeq; }
            set { this.RaiseAndSetIfChanged(ref _lCeq, value); }
        }

        /// <summary>
        /// LCeq2 differs from LCeq only in requesting precision 2. Both wrap separate fields, so
        /// writing one never updates the other.
        /// </summary>
        [KoObservableWithUnits(units = "dB", precision = 2)]
        public float LCeq2
        {
            get { return _lCeq2; }
            set { this.RaiseAndSetIfChanged(ref _lCeq2, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LZeq
        {
            get { return _lZeq; }
            set { this.RaiseAndSetIfChanged(ref _lZeq, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LAS
        {
            get { return _lAS; }
            set { this.RaiseAndSetIfChanged(ref _lAS, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LCS
        {
            get { return _lCS; }
            set { this.RaiseAndSetIfChanged(ref _lCS, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LZS
        {
            get { return _lZS; }
            set { this.RaiseAndSetIfChanged(ref _lZS, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LAF
        {
            get { return _lAF; }
            set { this.RaiseAndSetIfChanged(ref _lAF, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LCF
        {
            get { return _lCF; }
            set { this.RaiseAndSetIfChanged(ref _lCF, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LZF
        {
            get { return _lZF; }
            set { this.RaiseAndSetIfChanged(ref _lZF, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LAI
        {
            get { return _lAI; }
            set { this.RaiseAndSetIfChanged(ref _lAI, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LCI
        {
            get { return _lCI; }
            set { this.RaiseAndSetIfChanged(ref _lCI, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LZI
        {
            get { return _lZI; }
            set { this.RaiseAndSetIfChanged(ref _lZI, value); }
        }

        /// <summary>
        /// The current peak levels per weighting are kept separate from the LxPeakMax properties
        /// further down, which pair a maximum with its timestamp.
        /// </summary>
        [KoObservableWithUnits(units = "dB")]
        public float LAPeak
        {
            get { return _lAPeak; }
            set { this.RaiseAndSetIfChanged(ref _lAPeak, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LCPeak
        {
            get { return _lCPeak; }
            set { this.RaiseAndSetIfChanged(ref _lCPeak, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LZPeak
        {
            get { return _lZPeak; }
            set { this.RaiseAndSetIfChanged(ref _lZPeak, value); }
        }

        /// <summary>
        /// MeterTime is an unsigned integer with no date-time attribute, unlike StartTime and
        /// StopTime, so no date formatting metadata is attached to it.
        /// </summary>
        public uint MeterTime
        {
            get { return _meterTime; }
            set { this.RaiseAndSetIfChanged(ref _meterTime, value); }
        }

        /// <summary>
        /// Start, stop and calibration times are held as raw uint values and tagged with the
        /// "dtFormat" format name. Conversion to a calendar value is not done in this class.
        /// </summary>
        [KoObservableDateTime(format = "dtFormat")]
        public uint StartTime
        {
            get { return _startTime; }
            set { this.RaiseAndSetIfChanged(ref _startTime, value); }
        }

        [KoObservableDateTime(format = "dtFormat")]
        public uint StopTime
        {
            get { return _stopTime; }
            set { this.RaiseAndSetIfChanged(ref _stopTime, value); }
        }

        [KoObservableDateTime(format = "dtFormat")]
        public uint LastCalibration
        {
            // The public name LastCalibration is backed by _lastCalDate, not a field named after
            // the property. Rename both sides together if either changes.
            get { return _lastCalDate; }
            set { this.RaiseAndSetIfChanged(ref _lastCalDate, value); }
        }

        /// <summary>
        /// Motion percentage is stored as given, with only a "%" unit attached and no threshold
        /// argument.
        /// </summary>
        [KoObservableWithUnits(units = "%")]
        public float MotionPerc
        {
            get { return _motionPerc; }
            set { this.RaiseAndSetIfChanged(ref _motionPerc, value); }
        }

        /// <summary>
        /// The Overall readings are each set independently. None of them is derived here from the
        /// live LAeq/LCeq/LZeq properties.
        /// </summary>
        [KoObservableWithUnits(units = "dB")]
        public float LAeqOverall
        {
            get { return _lAeqOverall; }
            set { this.RaiseAndSetIfChanged(ref _lAeqOverall, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LAIeqOverall
        {
            get { return _lAIeqOverall; }
            set { this.RaiseAndSetIfChanged(ref _lAIeqOverall, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LCeqOverall
        {
            get { return _lCeqOverall; }
            set { this.RaiseAndSetIfChanged(ref _lCeqOverall, value); }
        }

        /// <summary>
        /// CMinusAOverall is its own stored value, not computed from LCeqOverall and LAeqOverall.
        /// If those two change, this property keeps its old value and raises nothing until it is
        /// assigned itself.
        /// </summary>
        [KoObservableWithUnits(units = "dB")]
        public float CMinusAOverall
        {
            get { return _cMinusAOverall; }
            set { this.RaiseAndSetIfChanged(ref _cMinusAOverall, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LZeqOverall
        {
            get { return _lZeqOverall; }
            set { this.RaiseAndSetIfChanged(ref _lZeqOverall, value); }
        }

        /// <summary>
        /// From here, most extreme-level readings come in pairs: a dB level (LxxMin, LxxMax or
        /// LxPeakMax) followed by a uint T-prefixed time with the "dtFormat" tag. Setting one
        /// member of a pair does not touch the other, so whatever fills them must assign both.
        /// </summary>
        [KoObservableWithUnits(units = "dB")]
        public float LASMin
        {
            get { return _lASMin; }
            set { this.RaiseAndSetIfChanged(ref _lASMin, value); }
        }

        /// <summary>
        /// TASMin holds the time matching LASMin. Like every time value here, it is a uint passed
        /// through without conversion.
        /// </summary>
        [KoObservableDateTime(format = "dtFormat")]
        public uint TASMin
        {
            get { return _tASMin; }
            set { this.RaiseAndSetIfChanged(ref _tASMin, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LASMax
        {
            get { return _lASMax; }
            set { this.RaiseAndSetIfChanged(ref _lASMax, value); }
        }

        [KoObservableDateTime(format = "dtFormat")]
        public uint TASMax
        {
            get { return _tASMax; }
            set { this.RaiseAndSetIfChanged(ref _tASMax, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LAPeakMax
        {
            get { return _lAPeakMax; }
            set { this.RaiseAndSetIfChanged(ref _lAPeakMax, value); }
        }

        [KoObservableDateTime(format = "dtFormat")]
        public uint TAPeakMax
        {
            get { return _tAPeakMax; }
            set { this.RaiseAndSetIfChanged(ref _tAPeakMax, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LCSMin
        {
            get { return _lCSMin; }
            set { this.RaiseAndSetIfChanged(ref _lCSMin, value); }
        }

        [KoObservableDateTime(format = "dtFormat")]
        public uint TCSMin
        {
            get { return _tCSMin; }
            set { this.RaiseAndSetIfChanged(ref _tCSMin, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LCSMax
        {
            get { return _lCSMax; }
            set { this.RaiseAndSetIfChanged(ref _lCSMax, value); }
        }

        [KoObservableDateTime(format = "dtFormat")]
        public uint TCSMax
        {
            get { return _tCSMax; }
            set { this.RaiseAndSetIfChanged(ref _tCSMax, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LCPeakMax
        {
            get { return _lCPeakMax; }
            set { this.RaiseAndSetIfChanged(ref _lCPeakMax, value); }
        }

        [KoObservableDateTime(format = "dtFormat")]
        public uint TCPeakMax
        {
            get { return _tCPeakMax; }
            set { this.RaiseAndSetIfChanged(ref _tCPeakMax, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LZSMin
        {
            get { return _lZSMin; }
            set { this.RaiseAndSetIfChanged(ref _lZSMin, value); }
        }

        [KoObservableDateTime(format = "dtFormat")]
        public uint TZSMin
        {
            get { return _tZSMin; }
            set { this.RaiseAndSetIfChanged(ref _tZSMin, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LZSMax
        {
            get { return _lZSMax; }
            set { this.RaiseAndSetIfChanged(ref _lZSMax, value); }
        }

        [KoObservableDateTime(format = "dtFormat")]
        public uint TZSMax
        {
            get { return _tZSMax; }
            set { this.RaiseAndSetIfChanged(ref _tZSMax, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LZPeakMax
        {
            get { return _lZPeakMax; }
            set { this.RaiseAndSetIfChanged(ref _lZPeakMax, value); }
        }

        [KoObservableDateTime(format = "dtFormat")]
        public uint TZPeakMax
        {
            get { return _tZPeakMax; }
            set { this.RaiseAndSetIfChanged(ref _tZPeakMax, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LAFMin
        {
            get { return _lAFMin; }
            set { this.RaiseAndSetIfChanged(ref _lAFMin, value); }
        }

        [KoObservableDateTime(format = "dtFormat")]
        public uint TAFMin
        {
            get { return _tAFMin; }
            set { this.RaiseAndSetIfChanged(ref _tAFMin, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LAFMax
        {
            get { return _lAFMax; }
            set { this.RaiseAndSetIfChanged(ref _lAFMax, value); }
        }

        [KoObservableDateTime(format = "dtFormat")]
        public uint TAFMax
        {
            get { return _tAFMax; }
            set { this.RaiseAndSetIfChanged(ref _tAFMax, value); }
        }

        /// <summary>
        /// LAIMin is a single dB minimum wrapping _lAIMin in the same pass-through pattern as the
        /// other extreme-level readings.
        /// </summary>
        [KoObservableWithUnits(units = "dB")]
        public float LAIMin
        {
            get { return _lAIMin; }
            set { this.RaiseAndSetIfChanged(ref _lAIMin, value); }
        }
        #endregion
    }
}
