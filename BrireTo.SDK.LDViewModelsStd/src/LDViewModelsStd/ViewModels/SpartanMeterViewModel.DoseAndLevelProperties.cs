/*
 * Holds the meter's measurement and status readings as change-notifying properties that views or
 * other observers can bind to. Each property reads a private backing field and writes through
 * ReactiveUI's RaiseAndSetIfChanged, which stores the value and raises notifications only when it
 * differs from the old one. Most setters are private, so only code inside this class can assign
 * them. ProjectedDose, Leq, the run-state counters, OptionFlags and the Dos groups have public
 * setters. BatteryPercent alone also notifies a second property, BatteryPercentMetric, which
 * shares its field. No accessor converts or validates a value; the Ko attributes only carry unit
 * and format metadata.
 */
namespace BrireTo.SDK.LDViewModelsStd.ViewModels
{
    using System.Reactive.Linq;
    using System.Reactive;
    using ReactiveUI;
    using Splat;
    using NodaTime;
    using Humanizer;
    using BrireTo.SDK.LorvaDex.Interface;
    using BrireTo.SDK.LorvaDex.Utilities;
    using BrireTo.SDK.LDViewModelsStd.Base;
    using BrireTo.SDK.LDViewModelsStd.Interface;
    using BrireTo.SDK.LDConnectionStd.Interface;

    public partial class SpartanMeterViewModel : MeterViewModelBase, ISpartanMeterViewModel
    {
        /// <summary>
        /// Every backing field starts at its type's default (0, 0u or false) and keeps it until a
        /// setter runs, so a binding made before the first reading shows zero.
        /// </summary>
        private float _projectedDose;
        private float _leq;
        private bool _bleAuthNeeded;
        private bool _isUsbConnection;
        private float _batteryPercent;
        /// <summary>
        /// Overload and RunMode are plain integers with no unit attribute and private setters; the
        /// accessors accept any int, including negatives, without range checks.
        /// </summary>
        private int _overload;
        private int _runMode;
        /// <summary>
        /// The two run-state counters have public setters, like OptionFlags, so any holder of the
        /// view model can assign them directly.
        /// </summary>
        private int _meterRunStateChange1;
        private int _meterRunStateChange2;
        private uint _optionFlags;
        /// <summary>
        /// Four parallel sets of seven Dos fields follow, numbered 1 to 4. Within each set the
        /// properties below repeat the same order, units and accessor shape, so changing one set's
        /// attributes leaves the other three as they are unless they are edited too.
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
        /// <summary>
        /// _batteryVoltage and _battVolts are separate fields behind separate properties, both
        /// labelled volts; setting one never updates the other.
        /// </summary>
        private float _batteryVoltage;
        private float _battVolts;
        private float _estRunTime;
        private float _estMemRunTime;
        private float _freeMem;
        private float _totMem;
        private float _lAeq;
        private float _lCeq;
        private float _lCeq2;
        private float _calDelta;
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
        /// <summary>
        /// The meter-time, start, stop and calibration fields are unsigned, while the min and max
        /// time fields further down (_tASMin and the like) are signed int. Code moving values
        /// between them must handle the difference: a uint above 2147483647 does not fit an int.
        /// </summary>
        private uint _meterTime;
        private uint _startTime;
        private uint _stopTime;
        /// <summary>
        /// _lastCalDate backs the LastCalibration property; the names differ, so a search for one
        /// will not find the other.
        /// </summary>
        private uint _lastCalDate;
        private float _motionPerc;
        private float _lAeqOverall;
        private float _lCeqOverall;
        private float _lZeqOverall;
        private float _lASMin;
        private int _tASMin;
        private float _lASMax;
        private int _tASMax;
        private float _lAPeakMax;
        private int _tAPeakMax;
        private float _lCSMin;
        private int _tCSMin;
        private float _lCSMax;
        private int _tCSMax;
        private float _lCPeakMax;

        /// <summary>
        /// ProjectedDose and Leq have public setters, unlike the level properties further down.
        /// </summary>
        [KoObservableWithUnits(units = "%")]
        public float ProjectedDose
        {
            get { return _projectedDose; }
            // RaiseAndSetIfChanged compares with the type's default equality and takes the
            // property name from its caller, here ProjectedDose, so the call must stay inside the
            // setter of the property it notifies. For floats, assigning 0.5f twice raises once.
            // NaN then NaN raises nothing, because float.Equals treats NaN as equal to itself, and
            // 0.0f then -0.0f also raises nothing, since they compare equal.
            set { this.RaiseAndSetIfChanged(ref _projectedDose, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float Leq
        {
            get { return _leq; }
            set { this.RaiseAndSetIfChanged(ref _leq, value); }
        }

        /// <summary>
        /// BleAuthNeeded and IsUsbConnection are booleans with private setters; a repeated true or
        /// false assignment raises no notification.
        /// </summary>
        public bool BleAuthNeeded
        {
            get { return _bleAuthNeeded; }
            private set { this.RaiseAndSetIfChanged(ref _bleAuthNeeded, value); }
        }

        public bool IsUsbConnection
        {
            get { return _isUsbConnection; }
            private set { this.RaiseAndSetIfChanged(ref _isUsbConnection, value); }
        }

        /// <summary>
        /// BatteryPercent carries no unit attribute; the same value is exposed with its percent
        /// unit through BatteryPercentMetric.
        /// </summary>
        public float BatteryPercent
        {
            get { return _batteryPercent; }
            private set 
            {
                this.RaiseAndSetIfChanged(ref _batteryPercent, value);
                // BatteryPercentMetric has no setter and reads _batteryPercent directly, so this
                // line is its only change notification; without it, views bound to the metric
                // would keep the old value. It runs even when RaiseAndSetIfChanged found no
                // change. With 80 stored, assigning 80 raises only BatteryPercentMetric, while
                // assigning 75 raises BatteryPercent and then BatteryPercentMetric. The string
                // must match the property name exactly, or observers of BatteryPercentMetric are
                // not told.
                this.RaisePropertyChanged("BatteryPercentMetric");
            }
        }

        [KoObservableWithUnits(units = "%")]
        public float BatteryPercentMetric
        {
            // Reads the same field as BatteryPercent, so the two always return the same number.
            get { return _batteryPercent; }
        }

        public int Overload
        {
            get { return _overload; }
            private set { this.RaiseAndSetIfChanged(ref _overload, value); }
        }

        public int RunMode
        {
            get { return _runMode; }
            private set { this.RaiseAndSetIfChanged(ref _runMode, value); }
        }

        /// <summary>
        /// Both run-state counters are plain ints. An observer sees a notification only when the
        /// number changes, so setting the same count twice is invisible to it.
        /// </summary>
        public int MeterRunStateChange1
        {
            get { return _meterRunStateChange1; }
            set { this.RaiseAndSetIfChanged(ref _meterRunStateChange1, value); }
        }

        public int MeterRunStateChange2
        {
            get { return _meterRunStateChange2; }
            set { this.RaiseAndSetIfChanged(ref _meterRunStateChange2, value); }
        }

        /// <summary>
        /// OptionFlags is stored as an unsigned 32-bit value, and the change check is a plain
        /// integer compare, so assigning the same bit pattern again raises nothing.
        /// </summary>
        public uint OptionFlags
        {
            get { return _optionFlags; }
            set { this.RaiseAndSetIfChanged(ref _optionFlags, value); }
        }

        /// <summary>
        /// Dos1Dose has no unit attribute, while its neighbour Dos1PDose is marked percent and the
        /// remaining five Dos1 values decibels; the same split repeats in groups 2 to 4.
        /// </summary>
        public float Dos1Dose
        {
            get { return _dos1Dose; }
            set { this.RaiseAndSetIfChanged(ref _dos1Dose, value); }
        }

        [KoObservableWithUnits(units = "%")]
        public float Dos1PDose
        {
            get { return _dos1PDose; }
            set { this.RaiseAndSetIfChanged(ref _dos1PDose, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float Dos1LAvg
        {
            get { return _dos1LAvg; }
            set { this.RaiseAndSetIfChanged(ref _dos1LAvg, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float Dos1Twa
        {
            get { return _dos1Twa; }
            set { this.RaiseAndSetIfChanged(ref _dos1Twa, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float Dos1PTwa
        {
            get { return _dos1PTwa; }
            set { this.RaiseAndSetIfChanged(ref _dos1PTwa, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float Dos1Lepd
        {
            get { return _dos1Lepd; }
            set { this.RaiseAndSetIfChanged(ref _dos1Lepd, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float Dos1PLepd
        {
            get { return _dos1PLepd; }
            set { this.RaiseAndSetIfChanged(ref _dos1PLepd, value); }
        }


        /// <summary>
        /// Group 2 mirrors group 1 member for member, each setter public and notifying under its
        /// own property name.
        /// </summary>
        public float Dos2Dose
        {
            get { return _dos2Dose; }
            set { this.RaiseAndSetIfChanged(ref _dos2Dose, value); }
        }

        [KoObservableWithUnits(units = "%")]
        public float Dos2PDose
        {
            get { return _dos2PDose; }
            set { this.RaiseAndSetIfChanged(ref _dos2PDose, value); }
        }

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


        /// <summary>
        /// Group 3 has the same shape as groups 1 and 2.
        /// </summary>
        public float Dos3Dose
        {
            get { return _dos3Dose; }
            set { this.RaiseAndSetIfChanged(ref _dos3Dose, value); }
        }

        [KoObservableWithUnits(units = "%")]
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


        /// <summary>
        /// Group 4 closes the Dos sets; after it the setters are private again.
        /// </summary>
        public float Dos4Dose
        {
            get { return _dos4Dose; }
            set { this.RaiseAndSetIfChanged(ref _dos4Dose, value); }
        }

        [KoObservableWithUnits(units = "%")]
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


        /// <summary>
        /// BatteryVoltage and BattVolts are independent properties with private setters, both
        /// marked V; a view may bind either, and each notifies only for itself.
        /// </summary>
        [KoObservableWithUnits(units = "V")]
        public float BatteryVoltage
        {
            get { return _batteryVoltage; }
            private set { this.RaiseAndSetIfChanged(ref _batteryVoltage, value); }
        }

        [KoObservableWithUnits(units = "V")]
        public float BattVolts
        {
            get { return _battVolts; }
            private set { this.RaiseAndSetIfChanged(ref _battVolts, value); }
        }

        /// <summary>
        /// EstRunTime and EstMemRunTime hold a float and carry a duration format string in their
        /// attribute; the accessors store the number unchanged and apply no format.
        /// </summary>
        [KoObservableDuration(format="'Hf'")]
        public float EstRunTime
        {
            get { return _estRunTime; }
            private set { this.RaiseAndSetIfChanged(ref _estRunTime, value); }
        }

        [KoObservableDuration(format = "'Hf'")]
        public float EstMemRunTime
        {
            get { return _estMemRunTime; }
            private set { this.RaiseAndSetIfChanged(ref _estMemRunTime, value); }
        }


        /// <summary>
        /// FreeMem has no unit attribute, while TotMem next to it is marked MB; both are floats
        /// stored as given.
        /// </summary>
        public float FreeMem
        {
            get { return _freeMem; }
            private set { this.RaiseAndSetIfChanged(ref _freeMem, value); }
        }

        [KoObservableWithUnits(units = "MB")]
        public float TotMem
        {
            get { return _totMem; }
            private set { this.RaiseAndSetIfChanged(ref _totMem, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LAeq
        {
            get { return _lAeq; }
            private set { this.RaiseAndSetIfChanged(ref _lAeq, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LCeq
        {
            get { return _lCeq; }
            private set { this.RaiseAndSetIfChanged(ref _lCeq, value); }
        }

        /// <summary>
        /// LCeq2 and CalDelta ask for precision 2 in their attribute, while the other decibel
        /// properties give no precision; the stored floats are not rounded here either way.
        /// </summary>
        [KoObservableWithUnits(units = "dB", precision = 2)]                
        public float LCeq2
        {
            get { return _lCeq2; }
            private set { this.RaiseAndSetIfChanged(ref _lCeq2, value); }
        }

        [KoObservableWithUnits(units = "dB", precision = 2)]
        public float CalDelta
        {
            get { return _calDelta; }
            private set { this.RaiseAndSetIfChanged(ref _calDelta, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LZeq
        {
            get { return _lZeq; }
            private set { this.RaiseAndSetIfChanged(ref _lZeq, value); }
        }

        /// <summary>
        /// The nine properties from LAS to LZI follow one pattern: decibel-labelled floats with
        /// private setters, set one at a time, each raising its own notification.
        /// </summary>
        [KoObservableWithUnits(units = "dB")]
        public float LAS
        {
            get { return _lAS; }
            private set { this.RaiseAndSetIfChanged(ref _lAS, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LCS
        {
            get { return _lCS; }
            private set { this.RaiseAndSetIfChanged(ref _lCS, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LZS
        {
            get { return _lZS; }
            private set { this.RaiseAndSetIfChanged(ref _lZS, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LAF
        {
            get { return _lAF; }
            private set { this.RaiseAndSetIfChanged(ref _lAF, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LCF
        {
            get { return _lCF; }
            private set { this.RaiseAndSetIfChanged(ref _lCF, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LZF
        {
            get { return _lZF; }
            private set { this.RaiseAndSetIfChanged(ref _lZF, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LAI
        {
            get { return _lAI; }
            private set { this.RaiseAndSetIfChanged(ref _lAI, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LCI
        {
            get { return _lCI; }
            private set { this.RaiseAndSetIfChanged(ref _lCI, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LZI
        {
            get { return _lZI; }
            private set { this.RaiseAndSetIfChanged(ref _lZI, value); }
        }

        /// <summary>
        /// These three peak properties are separate from LAPeakMax and LCPeakMax further down;
        /// updating one does not touch the other.
        /// </summary>
        [KoObservableWithUnits(units = "dB")]
        public float LAPeak
        {
            get { return _lAPeak; }
            private set { this.RaiseAndSetIfChanged(ref _lAPeak, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LCPeak
        {
            get { return _lCPeak; }
            private set { this.RaiseAndSetIfChanged(ref _lCPeak, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LZPeak
        {
            get { return _lZPeak; }
            private set { this.RaiseAndSetIfChanged(ref _lZPeak, value); }
        }

        /// <summary>
        /// MeterTime is an unsigned count with no attribute, unlike StartTime and StopTime, which
        /// carry the date-time attribute.
        /// </summary>
        public uint MeterTime
        {
            get { return _meterTime; }
            private set { this.RaiseAndSetIfChanged(ref _meterTime, value); }
        }

        /// <summary>
        /// StartTime, StopTime and LastCalibration keep a raw uint. The attribute only names a
        /// format, and the accessors do no conversion to a date, so 0 stays 0 until a setter writes
        /// another value.
        /// </summary>
        [KoObservableDateTime(format = "dtFormat")]
        public uint StartTime
        {
            get { return _startTime; }
            private set { this.RaiseAndSetIfChanged(ref _startTime, value); }
        }

        [KoObservableDateTime(format = "dtFormat")]
        public uint StopTime
        {
            get { return _stopTime; }
            private set { this.RaiseAndSetIfChanged(ref _stopTime, value); }
        }

        [KoObservableDateTime(format = "dtFormat")]
        public uint LastCalibration
        {
            get { return _lastCalDate; }
            private set { this.RaiseAndSetIfChanged(ref _lastCalDate, value); }
        }        

        /// <summary>
        /// MotionPerc is a float labelled percent; the accessors do not clamp it to the range 0 to
        /// 100.
        /// </summary>
        [KoObservableWithUnits(units = "%")]
        public float MotionPerc
        {
            get { return _motionPerc; }
            private set { this.RaiseAndSetIfChanged(ref _motionPerc, value); }
        }

        /// <summary>
        /// The Overall levels are separate fields from LAeq, LCeq and LZeq above; setting one set
        /// leaves the other unchanged.
        /// </summary>
        [KoObservableWithUnits(units = "dB")]        
        public float LAeqOverall
        {
            get { return _lAeqOverall; }
            private set { this.RaiseAndSetIfChanged(ref _lAeqOverall, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LCeqOverall
        {
            get { return _lCeqOverall; }
            private set { this.RaiseAndSetIfChanged(ref _lCeqOverall, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LZeqOverall
        {
            get { return _lZeqOverall; }
            private set { this.RaiseAndSetIfChanged(ref _lZeqOverall, value); }
        }

        /// <summary>
        /// LASMin, LASMax and LAPeakMax each pair with a signed time property (TASMin, TASMax,
        /// TAPeakMax). Each pair is two independent properties, so a caller must set both to keep a
        /// level and its time in step, and observers receive two notifications.
        /// </summary>
        [KoObservableWithUnits(units = "dB")]
        public float LASMin
        {
            get { return _lASMin; }
            private set { this.RaiseAndSetIfChanged(ref _lASMin, value); }
        }

        /// <summary>
        /// Signed int despite carrying the same date-time attribute that StartTime uses on a uint.
        /// </summary>
        [KoObservableDateTime(format = "dtFormat")]
        public int TASMin
        {
            get { return _tASMin; }
            private set { this.RaiseAndSetIfChanged(ref _tASMin, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LASMax
        {
            get { return _lASMax; }
            private set { this.RaiseAndSetIfChanged(ref _lASMax, value); }
        }

        [KoObservableDateTime(format = "dtFormat")]
        public int TASMax
        {
            get { return _tASMax; }
            private set { this.RaiseAndSetIfChanged(ref _tASMax, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LAPeakMax
        {
            get { return _lAPeakMax; }
            private set { this.RaiseAndSetIfChanged(ref _lAPeakMax, value); }
        }

        [KoObservableDateTime(format = "dtFormat")]
        public int TAPeakMax
        {
            get { return _tAPeakMax; }
            private set { this.RaiseAndSetIfChanged(ref _tAPeakMax, value); }
        }


        /// <summary>
        /// LCSMin, TCSMin, LCSMax and TCSMax repeat the level-and-time pairing above.
        /// </summary>
        [KoObservableWithUnits(units = "dB")]
        public float LCSMin
        {
            get { return _lCSMin; }
            private set { this.RaiseAndSetIfChanged(ref _lCSMin, value); }
        }

        [KoObservableDateTime(format = "dtFormat")]
        public int TCSMin
        {
            get { return _tCSMin; }
            private set { this.RaiseAndSetIfChanged(ref _tCSMin, value); }
        }

        [KoObservableWithUnits(units = "dB")]
        public float LCSMax
        {
            get { return _lCSMax; }
            private set { this.RaiseAndSetIfChanged(ref _lCSMax, value); }
        }

        [KoObservableDateTime(format = "dtFormat")]
        public int TCSMax
        {
            get { return _tCSMax; }
            private set { this.RaiseAndSetIfChanged(ref _tCSMax, value); }
        }

        /// <summary>
        /// LCPeakMax is the last property and, unlike LAPeakMax, has no time property beside it, so
        /// only its level raises a notification.
        /// </summary>
        [KoObservableWithUnits(units = "dB")]
        public float LCPeakMax
        {
            get { return _lCPeakMax; }
            private set { this.RaiseAndSetIfChanged(ref _lCPeakMax, value); }
        }
    }
}
