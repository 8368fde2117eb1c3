/*
 * Holds one vibration meter measurement and turns it into JSON-style text: instrument settings,
 * per-axis X/Y/Z and Σ summary values, the time-history rows, notes and edit bands. SaveToStream
 * drives the export. It writes an opening brace, GetHeader, the TimeHistory rows in chunks, then
 * GetEditBands, GetNotes and GetSummary. Each fragment ends with the comma or brace the next one
 * relies on, so their order cannot change. PopulateSummary fills the stored summary fields, which
 * GetSummary exports when no summary is passed. The charted metric comes from a persisted per-mode
 * setting looked up in the static MetricLookup, which all instances share, and OverloadThreshold
 * is computed once for HVM100 records and used by LimitRmsAndPeak to flag overloaded samples.
 */
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.MetaData;
using CommunityToolkit.Mvvm.DependencyInjection;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Class to hold HVM data for chart/reports
    /// NOTE *this class should have no knowledge of UI concepts such as a color palette*
    /// </summary>
    [Serializable]
    public class HvmRecord : LDRecordBase<MetaDataRecord>, IHvmRecord
    {
        /// <summary>
        /// Shared by every record and written into each export header under the G4Version key; it
        /// stays "Unknown" until something assigns it.
        /// </summary>
        public static string AppVersion { get; set; } = "Unknown";
        /// <summary>
        /// Static table, shared by all records, that maps operating mode to metric-setting name to
        /// a function reading that metric from a record. It starts with an empty dictionary for
        /// each of the three modes. Until entries are added, GetMetricValue returns OvAeqSum and
        /// GetMetrics returns no names. GetMetrics indexes it directly, so a mode without a key
        /// here throws KeyNotFoundException.
        /// </summary>
        public static Dictionary<OperatingMode, Dictionary<string, Func<ILDRecord, float>>> MetricLookup { get; } =
            new()
            {
                [OperatingMode.Vibration] = new(),
                [OperatingMode.HandArm] = new(),
                [OperatingMode.WholeBody] = new()
            };
        #region Overload Threshold
        /// <summary>
        /// NaN means the threshold has not been computed yet. The getter fills it once, only when
        /// DeviceType is HVM100, and never resets it. Later changes to gains, sensitivities,
        /// dBReference or DeviceType do not alter a value already computed, and for other device
        /// types it stays NaN.
        /// </summary>
        private double _overloadThreshold = double.NaN;
        public double OverloadThreshold
        {
            get
            {
                // Both conditions are rechecked on every read, so a record switched to HVM100
                // while the value is still NaN gets its threshold on the next read.
                if (double.IsNaN(_overloadThreshold) && DeviceType == HvmType.HVM100)
                {
                    // Pull out the gain for each axis factored into the overload threshold. It is legacy convention that changes to the gain 
                    // only , have an equal impact of the overall gain for the rms/peak, so we can work an representative average
                    double sensitivity1 = Math.Max(GetGainFactor(Gain_X) * Sensitivity_X , double.Epsilon);
                    // The Y and Z lines repeat the X computation: gain factor times sensitivity,
                    // floored at double.Epsilon so a zero or negative sensitivity never reaches
                    // the division below as zero or a sign flip. For example, Gain_Y G20 with
                    // Sensitivity_Y 10 gives 100, and Sensitivity_Y 0 gives double.Epsilon.
                    double sensitivity2 = Math.Max(GetGainFactor(Gain_Y) * Sensitivity_Y , double.Epsilon);
                    double sensitivity3 = Math.Max(GetGainFactor(Gain_Z) * Sensitivity_Z , double.Epsilon);

                    // The representative maximum point-to-point voltage of the sensor, which is used to determine when they are overloaded. 
                    double maxPtToPtVolts = 7079.0;

                    // Takes the smallest effective sensitivity; dividing the full-scale voltage by
                    // it gives the largest ratio, so the threshold follows the least sensitive
                    // axis. Example: all gains G0 and sensitivities 10, 20, 30 give limitingGain
                    // 10 and 7079 / 10 = 707.9. With R10e_5 the reference is 10e-6, that is 1e-5,
                    // so 707.9 / 1e-5 = 7.079e7 and 20 × log10 gives about 157.0. Any other
                    // reference uses 1e-6 and gives about 177.0.
                    double limitingGain = Math.Min(sensitivity1, Math.Min(sensitivity2, sensitivity3));
                    _overloadThreshold = 20.0 * Math.Log10((maxPtToPtVolts / limitingGain) /
                        (dBReference == ReferenceLevel.R10e_5 ? 10e-6 : 1e-6));

                    // When any sensitivity was floored to double.Epsilon, as with the
                    // constructor's zero sensitivities, 7079 / double.Epsilon overflows to
                    // infinity and so does the log. The fixed finite value keeps the later
                    // threshold + 10 comparisons working on a finite number.
                    if (double.IsInfinity(_overloadThreshold))
                    {
                        _overloadThreshold = 1.842E19;
                    }
                }
                // Returns the cached value, which is NaN for a record that is not HVM100; every
                // comparison against NaN is false.
                return _overloadThreshold;
            }
        }
        #endregion
        public bool DisplayLimitLine { get; set; }

        public double LimitLineValue { get; set; }

        /// <summary>
        /// Defaults to HVM100 in the constructor and gates the OverloadThreshold computation.
        /// HVM200, or a Model text of "HVM200", adds the TimeHistoryColumns section to the header.
        /// </summary>
        public HvmType DeviceType { get; set; }

        /// <summary>
        /// The Voltage Teds data, if applicable
        /// </summary>
        public TEDSData TedsData { get; set; }

        /// <summary>
        /// Selects both the MetricLookup dictionary and the sub-key under "Options/Metrics" that
        /// GetDesiredMetricSetting reads, using the enum's ToString name.
        /// </summary>
        public OperatingMode Mode { get; set; }

        public IntervalTimeEnum IntervalTime { get; set; }

        /// <summary>
        /// For OverloadThreshold, GetGainFactor turns each axis gain into a linear multiplier: G20
        /// → 10, G40 → 100, G60 → 1000, and anything else → 1.
        /// </summary>
        public AxisGain Gain_X { get; set; }

        public AxisGain Gain_Y { get; set; }

        public AxisGain Gain_Z { get; set; }

        /// <summary>
        /// Run duration in seconds
        /// </summary>
        public uint Duration { get; set; }

        /// <summary>
        /// Specifies which sensor type is connected
        /// </summary>
        public SensorType Accelerometer { get; set; }

        /// <summary>
        /// Measurment units being used
        /// </summary>
        public HvmUnits SelectedUnits { get; set; }

        /// <summary>
        /// Returned as the metric type unless the chosen setting is "PE". The constructor does not
        /// set it, so it is null until assigned, and string concatenation in Metric1Type then
        /// treats it as empty.
        /// </summary>
        public string SelectedUnitsString { get; set; }

        /// <summary>
        /// Reference level for conversions to/from dB
        /// </summary>
        public ReferenceLevel dBReference { get; set; }

        /// <summary>
        /// Type of integration algorithm being used
        /// </summary>
        public IntMethod Integration { get; set; }

        /// <summary>
        /// X Axis integration sum &lt;hil&gt;
        /// </summary>
        public float Sum_X { get; set; }

        /// <summary>
        /// Y Axis integration sum &lt;hil&gt;
        /// </summary>
        public float Sum_Y { get; set; }

        /// <summary>
        /// Z Axis integration sum &lt;hil&gt;
        /// </summary>
        public float Sum_Z { get; set; }

        /// <summary>
        /// X axis weighting being applied
        /// </summary>
        public Weighting Weight_X { get; set; }

        /// <summary>
        /// Y axis weighting being applied
        /// </summary>
        public Weighting Weight_Y { get; set; }

        /// <summary>
        /// Z axis weighting being applied
        /// </summary>
        public Weighting Weight_Z { get; set; }

        /// <summary>
        /// Output setting on X axis, DC or AC coupled
        /// </summary>
        public AcDcOut AcDcOut_X { get; set; }

        /// <summary>
        /// Output setting of Y axis, DC or AC coupled
        /// </summary>
        public AcDcOut AcDcOut_Y { get; set; }

        /// <summary>
        /// Output setting of Z axis, DC or AC coupled
        /// </summary>
        public AcDcOut AcDcOut_Z { get; set; }

        /// <summary>
        /// When set to true meter will automatically store data when configured limits are reached
        /// </summary>
        public AutoStoreMode AutoStoreData { get; set; }

        /// <summary>
        /// When AutoStore is <b>true</b> this will determine if peaks or averages are saved
        /// </summary>
        public StorePeakEn StorePeak { get; set; }

        /// <summary>
        /// Measurement file name on meter
        /// </summary>
        public String FileName { get; set; }

        /// <summary>
        /// X Axis meter sensitivity setting in mVoltsPerEngineeringUnit
        /// </summary>
        public double Sensitivity_X { get; set; }

        /// <summary>
        /// Y Axis meter sensitivity setting in mVoltsPerEngineeringUnit
        /// </summary>
        public double Sensitivity_Y { get; set; }

        /// <summary>
        /// Z Axis meter sensitivity setting in mVoltsPerEngineeringUnit
        /// </summary>
        public double Sensitivity_Z { get; set; }

        /// <summary>
        /// Exposure reference setting
        /// </summary>
        public ExposureRef ExposureReference { get; set; }

        /// <summary>
        /// Exposure Action Value
        /// </summary>
        public double ExposureAction { get; set; }

        /// <summary>
        /// Exposure Limit Value
        /// </summary>
        public double ExposureLimit { get; set; }

        /// <summary>
        /// List of all edit bands added to chart
        /// </summary>
        public List<EditBandData> EditBands { get; set; }

        /// <summary>
        /// Time-history rows. SaveToStream serializes rows in [start, end), and GetEditBands and
        /// GetNotes take their time windows from these rows' TimeStamp values. The constructor
        /// creates it empty, and every end index is clamped to its Count.
        /// </summary>
        public List<H1IntervalData> HVMSampleData { get; set; }

        public List<DateTime> TimeStamp { get; set; }

        /// <summary>
        /// The list of timestamps for every sample over the load threshold level for the HVM100 and HVM200
        /// </summary>
        public List<DateTime> Overloads { get; set; }

        public int TimeHistoryIndex { get; set; }

        /// <summary>
        /// Number of times the samples delta time exceeds 1.5 the sample rate
        /// Missing intervals can be seen as repeated rows in a CSV or Excel file
        /// </summary>
        public int NumberOfWraps { get; set; } = 0;

        /// <summary>
        /// Start of the run. StartTimeSeconds, the header StartDateTime and the summary FinishTime
        /// are all measured from SlmConstants.Epoch to this value. It defaults to
        /// DateTime.MinValue, so until it is set those differences are negative.
        /// </summary>
        public DateTime MeasStartTime { get; set; }

        /// <summary>
        /// The Ov* values per axis and Σ are overall results. PopulateSummary fills them together:
        /// index 0–2 of the matching summary array go to X, Y and Z, and index 3 goes to Σ.
        /// </summary>
        [DisplayString("AminX", DisplayStringType.DisplayString), DisplayableMetric]
        public float OvAminX { get; set; }

        [DisplayString("AminY", DisplayStringType.DisplayString), DisplayableMetric]
        public float OvAminY { get; set; }

        [DisplayString("AminZ", DisplayStringType.DisplayString), DisplayableMetric]
        public float OvAminZ { get; set; }

        [DisplayString("AminΣ", DisplayStringType.DisplayString), DisplayableMetric]
        public float OvAminSum { get; set; }

        public int OvAminRow { get; set; }

        [DisplayString("AmaxX", DisplayStringType.DisplayString), DisplayableMetric]
        public float OvAmaxX { get; set; }

        [DisplayString("AmaxY", DisplayStringType.DisplayString), DisplayableMetric]
        public float OvAmaxY { get; set; }

        [DisplayString("AmaxZ", DisplayStringType.DisplayString), DisplayableMetric]
        public float OvAmaxZ { get; set; }

        [DisplayString("AmaxΣ", DisplayStringType.DisplayString), DisplayableMetric]
        public float OvAmaxSum { get; set; }

        public int OvAmaxRow { get; set; }

        [DisplayString("AmpX", DisplayStringType.DisplayString), DisplayableMetric]
        public float OvAmpX { get; set; }

        [DisplayString("AmpY", DisplayStringType.DisplayString), DisplayableMetric]
        public float OvAmpY { get; set; }

        [DisplayString("AmpZ", DisplayStringType.DisplayString), DisplayableMetric]
        public float OvAmpZ { get; set; }

        [DisplayString("AmpΣ", DisplayStringType.DisplayString), DisplayableMetric]
        public float OvAmpSum { get; set; }

        public int OvAmpRow { get; set; }

        [DisplayString("AeqX", DisplayStringType.DisplayString), DisplayableMetric]
        public float OvAeqX { get; set; }

        [DisplayString("AeqY", DisplayStringType.DisplayString), DisplayableMetric]
        public float OvAeqY { get; set; }

        [DisplayString("AeqZ", DisplayStringType.DisplayString), DisplayableMetric]
        public float OvAeqZ { get; set; }

        /// <summary>
        /// The display string "AeqΣ" here is the same text GetDesiredMetricSetting falls back to.
        /// OvAeqSum is also what GetMetricValue returns when no evaluator matches.
        /// </summary>
        [DisplayString("AeqΣ", DisplayStringType.DisplayString), DisplayableMetric]
        public float OvAeqSum { get; set; }

        public int OvAeqRow { get; set; }

        /// <summary>
        /// The VDV values carry the WholeBody mode in their DisplayableMetric attribute. GetSummary
        /// writes them as stored, without the unit conversion applied to the Aeq, Amp, Amin, Amax,
        /// CFmp and A(n) values.
        /// </summary>
        [DisplayString("VDVX", DisplayStringType.DisplayString), DisplayableMetric(OperatingMode.WholeBody)]
        public float OvVdvX { get; set; }

        [DisplayString("VDVY", DisplayStringType.DisplayString), DisplayableMetric(OperatingMode.WholeBody)]
        public float OvVdvY { get; set; }

        [DisplayString("VDVZ", DisplayStringType.DisplayString), DisplayableMetric(OperatingMode.WholeBody)]
        public float OvVdvZ { get; set; }

        [DisplayString("VDVΣ", DisplayStringType.DisplayString), DisplayableMetric(OperatingMode.WholeBody)]
        public float OvVdvSum { get; set; }

        public int OvVdvRow { get; set; }

        public float AeqkX { get; set; }

        public float AeqkY { get; set; }

        public float AeqkZ { get; set; }

        public int AeqkRow { get; set; }

        public int RmsXCol { get; set; }

        public int RmsYCol { get; set; }

        public int RmsZCol { get; set; }

        public int RmsSumCol { get; set; }

        public int PkXCol { get; set; }

        public int PkYCol { get; set; }

        public int PkZCol { get; set; }

        public int PkSumCol { get; set; }

        public int OffsetCol { get; set; }

        /// <summary>
        /// PopulateSummary fills the A(1), A(2), A(4) and A(8) sets from the a1, a2, a4 and a8
        /// arrays, X/Y/Z from indices 0–2 and Σ from index 3. GetSummary converts them with the
        /// record's units, reference and integration.
        /// </summary>
        [DisplayString("A(1)X", DisplayStringType.DisplayString), DisplayableMetric(OperatingMode.HandArm)]
        public float A1X { get; set; }

        [DisplayString("A(1)Y", DisplayStringType.DisplayString), DisplayableMetric(OperatingMode.HandArm)]
        public float A1Y { get; set; }

        [DisplayString("A(1)Z", DisplayStringType.DisplayString), DisplayableMetric(OperatingMode.HandArm)]
        public float A1Z { get; set; }

        [DisplayString("A(1)Σ", DisplayStringType.DisplayString), DisplayableMetric(OperatingMode.HandArm)]
        public float A1Sum { get; set; }

        public int A1Row { get; set; }

        [DisplayString("A(2)X", DisplayStringType.DisplayString), DisplayableMetric(OperatingMode.HandArm)]
        public float A2X { get; set; }

        [DisplayString("A(2)Y", DisplayStringType.DisplayString), DisplayableMetric(OperatingMode.HandArm)]
        public float A2Y { get; set; }

        [DisplayString("A(2)Z", DisplayStringType.DisplayString), DisplayableMetric(OperatingMode.HandArm)]
        public float A2Z { get; set; }

        [DisplayString("A(2)Σ", DisplayStringType.DisplayString), DisplayableMetric(OperatingMode.HandArm)]
        public float A2Sum { get; set; }

        public int A2Row { get; set; }

        [DisplayString("A(4)X", DisplayStringType.DisplayString), DisplayableMetric(OperatingMode.HandArm)]
        public float A4X { get; set; }

        [DisplayString("A(4)Y", DisplayStringType.DisplayString), DisplayableMetric(OperatingMode.HandArm)]
        public float A4Y { get; set; }

        [DisplayString("A(4)Z", DisplayStringType.DisplayString), DisplayableMetric(OperatingMode.HandArm)]
        public float A4Z { get; set; }

        [DisplayString("A(4)Σ", DisplayStringType.DisplayString), DisplayableMetric(OperatingMode.HandArm)]
        public float A4Sum { get; set; }

        public int A4Row { get; set; }

        [DisplayString("A(8)X", DisplayStringType.DisplayString), DisplayableMetric(OperatingMode.HandArm, OperatingMode.WholeBody)]
        public float A8X { get; set; }

        [DisplayString("A(8)Y", DisplayStringType.DisplayString), DisplayableMetric(OperatingMode.HandArm, OperatingMode.WholeBody)]
        public float A8Y { get; set; }

        [DisplayString("A(8)Z", DisplayStringType.DisplayString), DisplayableMetric(OperatingMode.HandArm, OperatingMode.WholeBody)]
        public float A8Z { get; set; }

        [DisplayString("A(8)Σ", DisplayStringType.DisplayString), DisplayableMetric(OperatingMode.HandArm, OperatingMode.WholeBody)]
        public float A8Sum { get; set; }

        public int A8Row { get; set; }

        /// <summary>
        /// The A8Act and A8Exp values are written to the summary unconverted, like VDV and PE.
        /// </summary>
        [DisplayString("A8ActX", DisplayStringType.DisplayString), DisplayableMetric(OperatingMode.HandArm, OperatingMode.WholeBody)]
        public float A8ActX { get; set; }

        [DisplayString("A8ActY", DisplayStringType.DisplayString), DisplayableMetric(OperatingMode.HandArm, OperatingMode.WholeBody)]
        public float A8ActY { get; set; }

        [DisplayString("A8ActZ", DisplayStringType.DisplayString), DisplayableMetric(OperatingMode.HandArm, OperatingMode.WholeBody)]
        public float A8ActZ { get; set; }

        [DisplayString("A8ActΣ", DisplayStringType.DisplayString), DisplayableMetric(OperatingMode.HandArm, OperatingMode.WholeBody)]
        public float A8ActSum { get; set; }

        public int A8ActRow { get; set; }

        [DisplayString("A8ExpX", DisplayStringType.DisplayString), DisplayableMetric(OperatingMode.HandArm, OperatingMode.WholeBody)]
        public float A8ExpX { get; set; }

        [DisplayString("A8ExpY", DisplayStringType.DisplayString), DisplayableMetric(OperatingMode.HandArm, OperatingMode.WholeBody)]
        public float A8ExpY { get; set; }

        [DisplayString("A8ExpZ", DisplayStringType.DisplayString), DisplayableMetric(OperatingMode.HandArm, OperatingMode.WholeBody)]
        public float A8ExpZ { get; set; }

        [DisplayString("A8ExpΣ", DisplayStringType.DisplayString), DisplayableMetric(OperatingMode.HandArm, OperatingMode.WholeBody)]
        public float A8ExpSum { get; set; }

        public int A8ExpRow { get; set; }

        /// <summary>
        /// Filled from SummaryData.points. Choosing "PE" as the metric setting makes GetMetricType
        /// return an empty string, so Metric1Type shows only " (PE)".
        /// </summary>
        [DisplayString("PE", DisplayStringType.DisplayString), DisplayableMetric(OperatingMode.HandArm, OperatingMode.WholeBody)]
        public float PE_Sum { get; set; }

        public float WholeBodyA8 { get; set; }

        /// <summary>
        /// Filled from the cfmp array and, unlike VDV, passed through the unit conversion in
        /// GetSummary.
        /// </summary>
        public float OvCFmpX { get; set; }

        public float OvCFmpY { get; set; }

        public float OvCFmpZ { get; set; }

        public float OvCFmpSum { get; set; }

        public int OvFirstRow { get; set; }

        public int OvLastRow { get; set; }

        public int ModFirstRow { get; set; }

        public int ModLastRow { get; set; }

        /// <summary>
        /// Bit mask of the axes whose RMS exceeded the overload limit. LimitRmsAndPeak ORs in 0x01
        /// for X, 0x02 for Y and 0x04 for Z and never clears a bit, so X and Z overloads give 5.
        /// GetSummary writes it left-padded with spaces to three characters.
        /// </summary>
        public int OverUnder { get; set; }

        /// <summary>
        /// These six counters are written to the summary left-padded with spaces to ten characters;
        /// JSON parsers accept the padding as whitespace.
        /// </summary>
        public int OverUnderTimeX { get; set; }

        public int OverUnderTimeY { get; set; }

        public int OverUnderTimeZ { get; set; }

        public int OverUnderOccurrencesX { get; set; }

        public int OverUnderOccurrencesY { get; set; }

        public int OverUnderOccurrencesZ { get; set; }
        public bool RunInterrupted { get; set; }

        /// <summary>
        /// PopulateSummary clears this flag after copying a summary in.
        /// </summary>
        public bool MissingSummary { get; set; }

        public int FileID { get; set; }

        public string FileRegNum { get; set; }

        public int NumberOfTimeSlots { get; set; }

        public string SensorTedsData { get; set; }

        /// <summary>
        /// Raw JSON text pasted verbatim as the MeasurementProperties value, so it must itself be a
        /// valid JSON value. When it is null, an empty object is written instead.
        /// </summary>
        public string MeasProps { get; set; }

        public string CalCheck { get; set; }

        /// <summary>
        /// GetNotes exports this only when its timeStamp is after SlmConstants.Epoch, keyed by "O"
        /// plus the whole seconds of its originalTimeStamp. GetNotes reads it without a null check,
        /// which is why the constructor creates one.
        /// </summary>
        public MeterAnnotation OverallNote { get; set; }

        /// <summary>
        /// Only MeterNote and ChartNote entries inside the exported time window reach the GetNotes
        /// output. The list is iterated without a null check, so it must not be set to null.
        /// </summary>
        public List<MeterAnnotation> MeterNotesList { get; set; }
        public List<MeterAnnotation> MeterOverloadsList;
        /// <summary>
        /// OBA and overall values stored in separate lines
        /// </summary>
        public bool FullOba { get; set; }

        public bool ThirdOba { get; set; }

        public string Header0 { get; set; }

        public string Header1 { get; set; }

        public string Header2 { get; set; }

        public bool StoreRawData { get; set; }

        /// <summary>
        /// Baud rate during the meter session
        /// </summary>
        public int BaudRate { get; set; }

        /// <summary>
        /// Calibration level after calibration check
        /// </summary>
        public double CalLevel { get; set; }

        public bool HistoryValue { get; set; }
        public bool PrintHistory { get; set; }

        /// <summary>
        /// The CalCheck block is written only when both records exist and both have a non-null
        /// OrginalString.
        /// </summary>
        public CalCheckRecord CalCheckBefore { get; set; }
        public CalCheckRecord CalCheckAfter { get; set; }

        public bool IsModified { get; set; }
        public bool IsReadOnlyFile { get; set; }
        /// <summary>
        /// Reads the length of the file at FilePath from disk on every access, and returns 0 when
        /// no file exists there.
        /// </summary>
        public override long FileSize
        {
            get
            {
                if (File.Exists(FilePath))
                {
                    FileInfo info = new FileInfo(FilePath);
                    return (uint)info.Length;
                }
                return 0;
            }
        }
        /// <summary>
        /// Combines the unit text with the chosen setting; for example, units "U" and setting
        /// "AeqΣ" give "U (AeqΣ)". Each read resolves the persisted setting twice, once through
        /// GetMetricType and once directly.
        /// </summary>
        public override string Metric1Type
        {
            get
            {
                return GetMetricType() + " (" + GetDesiredMetricSetting() + ")";
            }
        }
        /// <summary>
        /// Delegates to GetMetricValue, so it reflects the persisted setting and the MetricLookup
        /// contents at the moment of reading.
        /// </summary>
        public override float Metric1Level
        {
            get
            {
                return GetMetricValue();
            }
        }
        public override string GetMetricType()
        {
            if (GetDesiredMetricSetting() == "PE") return string.Empty;
            return SelectedUnitsString;
        }
        /// <summary>
        /// Two-step lookup: first the dictionary for Mode, then the evaluator for the setting name.
        /// If either is missing, as when the stored setting has no evaluator registered in
        /// MetricLookup, it returns OvAeqSum.
        /// </summary>
        public override float GetMetricValue()
        {
            string setting = GetDesiredMetricSetting();
            if (MetricLookup.TryGetValue(Mode, out var metrics) && metrics.TryGetValue(setting, out var evaluator))
            {
                return evaluator(this);
            }
            return OvAeqSum;
        }

        /// <summary>
        /// Reads the per-mode choice from the IPersistenceManager in Ioc.Default under
        /// "Options/Metrics", keyed by the mode name such as "Vibration", and returns "AeqΣ" when
        /// nothing is stored. The service is resolved on every call and used without a null check,
        /// so one must be registered.
        /// </summary>
        public override string GetDesiredMetricSetting()
        {
            if (!Ioc.Default.GetService<IPersistenceManager>().TryGet("Options/Metrics", Mode.ToString(), out string setting))
            {
                return "AeqΣ";
            }
            return setting;
        }

        /// <summary>
        /// entryNum must be a valid index into HVMSampleData, or the list indexer throws. The span
        /// is taken as SlmConstants.Epoch minus the row's time, and the cast to long drops any
        /// fractional second toward zero.
        /// </summary>
        public override long GetTimeHistoryTimestamp(int entryNum)
        {
            return (long)(SlmConstants.Epoch - HVMSampleData[entryNum].TimeStamp).TotalSeconds;
        }

        /// <summary>
        /// Returns the live key collection of the mode's dictionary, so names added later appear in
        /// it. A mode missing from MetricLookup throws KeyNotFoundException.
        /// </summary>
        public static IEnumerable<string> GetMetrics(OperatingMode code) => MetricLookup[code].Keys;

        /// <summary>
        /// Whole seconds from SlmConstants.Epoch to MeasStartTime, with the fraction dropped;
        /// GetNotes uses it as the lower bound of its note window.
        /// </summary>
        public override uint StartTimeSeconds
        {
            get
            {
                return (uint)(MeasStartTime - SlmConstants.Epoch).TotalSeconds;
            }
        }

        public override bool TmsEnabled => false;

        /// <summary>
        /// Gives every setting and result a default: zero results, empty strings, empty lists, and
        /// new annotation and calibration records. EditBands is left null, and GetEditBands copes
        /// with that by writing an empty array.
        /// </summary>
        public HvmRecord() : base()
        {
            // With HVM100 and the zero sensitivities set below, the first OverloadThreshold read
            // floors all three to double.Epsilon. 7079 / double.Epsilon then overflows to infinity
            // and the threshold becomes 1.842E19, so only a sample value above 1.842E19 + 10 would
            // be flagged.
            DeviceType = HvmType.HVM100;
            Model = string.Empty;
            FwVersion = string.Empty;
            SerialNumber = string.Empty;
            Mode = OperatingMode.Vibration;
            IntervalTime = IntervalTimeEnum.A10Sec;
            Gain_X = AxisGain.G0;
            Gain_Y = AxisGain.G0;
            Gain_Z = AxisGain.G0;
            Accelerometer = SensorType.ICP;
            SelectedUnits = HvmUnits.M_PerSecSq;
            dBReference = ReferenceLevel.R10e_5;
            Integration = IntMethod.None;
            Sum_X = 0;
            Sum_Y = 0;
            Sum_Z = 0;
            Weight_X = Weighting.Wb;
            Weight_Y = Weighting.Wb;
            Weight_Z = Weighting.Wb;
            AcDcOut_X = AcDcOut.AC_Bandlimit;
            AcDcOut_Y = AcDcOut.AC_Bandlimit;
            AcDcOut_Z = AcDcOut.AC_Bandlimit;
            AutoStoreData = AutoStoreMode.Off;
            StorePeak = StorePeakEn.None;
            FileName = string.Empty;
            Sensitivity_X = 0;
            Sensitivity_Y = 0;
            Sensitivity_Z = 0;
            ExposureReference = ExposureRef.R2_5;
            ExposureAction = 0;
            ExposureLimit = 0;
            SensorTedsData = string.Empty;
            HVMSampleData = new List<H1IntervalData>();
            TimeStamp = new List<DateTime>();
            Overloads = new List<DateTime>();
            TimeHistoryIndex = 0;
            NumberOfWraps = 0;
            MeasStartTime = DateTime.MinValue;
            OvAminX = 0;
            OvAminY = 0;
            OvAminZ = 0;
            OvAminSum = 0;
            OvAmaxX = 0;
            OvAmaxY = 0;
            OvAmaxZ = 0;
            OvAmaxSum = 0;
            OvAmpX = 0;
            OvAmpY = 0;
            OvAmpZ = 0;
            OvAmpSum = 0;
            OvAeqX = 0;
            OvAeqY = 0;
            OvAeqZ = 0;
            OvAeqSum = 0;
            OvVdvX = 0;
            OvVdvY = 0;
            OvVdvZ = 0;
            OvVdvSum = 0;
            AeqkX = 0;
            AeqkY = 0;
            AeqkZ = 0;
            A1X = 0;
            A1Y = 0;
            A1Z = 0;
            A1Sum = 0;
            A2X = 0;
            A2Y = 0;
            A2Z = 0;
            A2Sum = 0;
            A4X = 0;
            A4Y = 0;
            A4Z = 0;
            A4Sum = 0;
            A8X = 0;
            A8Y = 0;
            A8Z = 0;
            A8Sum = 0;
            A8ActX = 0;
            A8ActY = 0;
            A8ActZ = 0;
            A8ActSum = 0;
            A8ExpX = 0;
            A8ExpY = 0;
            A8ExpZ = 0;
            A8ExpSum = 0;
            PE_Sum = 0;
            WholeBodyA8 = 0;
            OvCFmpX = 0;
            OvCFmpY = 0;
            OvCFmpZ = 0;
            OvCFmpSum = 0;
            OverUnder = 0;
            OverUnderTimeX = 0;
            OverUnderTimeY = 0;
            OverUnderTimeZ = 0;
            OverUnderOccurrencesX = 0;
            OverUnderOccurrencesY = 0;
            OverUnderOccurrencesZ = 0;
            RunTimeSeconds = 0;
            RunInterrupted = false;
            FileID = 0;
            NumberOfTimeSlots = 0;
            Header0 = string.Empty;
            Header1 = string.Empty;
            Header2 = string.Empty;
            StoreRawData = false;
            BaudRate = 115000;
            CalLevel = 1.0;
            HistoryValue = false;
            PrintHistory = false;
            FileRegNum = "1";
            User = string.Empty;
            JobDescription = string.Empty;
            Location = string.Empty;
            GenInfoNote = string.Empty;
            // OverallNote and MeterNotesList are created here because GetNotes dereferences both
            // without null checks.
            OverallNote = new MeterAnnotation();
            MeterNotesList = new List<MeterAnnotation>();
            CalCheckBefore = new CalCheckRecord();
            CalCheckAfter = new CalCheckRecord();
        }

        /// <summary>
        /// Copies one summary into the stored Ov*, A(n), CFmp and PE fields, each cast to float.
        /// For every array, indices 0, 1 and 2 go to X, Y and Z and index 3 goes to Σ. Every array
        /// needs at least four entries or indexing fails. The over/under fields are not touched.
        /// Afterwards GetSummary(null) exports these values.
        /// </summary>
        public void PopulateSummary(SummaryData summaryData)
        {
            OvAeqX = (float)summaryData.rms[0];
            OvAeqY = (float)summaryData.rms[1];
            OvAeqZ = (float)summaryData.rms[2];
            OvAeqSum = (float)summaryData.rms[3];
            OvAmpX = (float)summaryData.peak[0];
            OvAmpY = (float)summaryData.peak[1];
            OvAmpZ = (float)summaryData.peak[2];
            OvAmpSum = (float)summaryData.peak[3];
            OvVdvX = (float)summaryData.vdv[0];
            OvVdvY = (float)summaryData.vdv[1];
            OvVdvZ = (float)summaryData.vdv[2];
            OvVdvSum = (float)summaryData.vdv[3];
            OvAminX = (float)summaryData.min[0];
            OvAminY = (float)summaryData.min[1];
            OvAminZ = (float)summaryData.min[2];
            OvAminSum = (float)summaryData.min[3];
            OvAmaxX = (float)summaryData.max[0];
            OvAmaxY = (float)summaryData.max[1];
            OvAmaxZ = (float)summaryData.max[2];
            OvAmaxSum = (float)summaryData.max[3];
            A1X = (float)summaryData.a1[0];
            A1Y = (float)summaryData.a1[1];
            A1Z = (float)summaryData.a1[2];
            A1Sum = (float)summaryData.a1[3];
            A2X = (float)summaryData.a2[0];
            A2Y = (float)summaryData.a2[1];
            A2Z = (float)summaryData.a2[2];
            A2Sum = (float)summaryData.a2[3];
            A4X = (float)summaryData.a4[0];
            A4Y = (float)summaryData.a4[1];
            A4Z = (float)summaryData.a4[2];
            A4Sum = (float)summaryData.a4[3];
            A8X = (float)summaryData.a8[0];
            A8Y = (float)summaryData.a8[1];
            A8Z = (float)summaryData.a8[2];
            A8Sum = (float)summaryData.a8[3];
            A8ActX = (float)summaryData.a8Act[0];
            A8ActY = (float)summaryData.a8Act[1];
            A8ActZ = (float)summaryData.a8Act[2];
            A8ActSum = (float)summaryData.a8Act[3];
            A8ExpX = (float)summaryData.a8Exp[0];
            A8ExpY = (float)summaryData.a8Exp[1];
            A8ExpZ = (float)summaryData.a8Exp[2];
            A8ExpSum = (float)summaryData.a8Exp[3];
            OvCFmpX = (float)summaryData.cfmp[0];
            OvCFmpY = (float)summaryData.cfmp[1];
            OvCFmpZ = (float)summaryData.cfmp[2];
            OvCFmpSum = (float)summaryData.cfmp[3];
            PE_Sum = (float)summaryData.points;
            MissingSummary = false;
        }

        /// <summary>
        /// Stores the caller's list reference as EditBands, so later changes to that list show up
        /// in the next export. Passing null makes GetEditBands write an empty array.
        /// </summary>
        public void CommitEditBandsToRecord(List<EditBandData> editBands)
        {
            EditBands = editBands;
        }

        /// <summary>
        /// Builds the opening sections of the export: the Header object, MeasurementProperties, an
        /// optional CalCheck object and, for HVM200, TimeHistoryColumns. Every section ends with
        /// ",\n" so SaveToStream can follow it directly with the TimeHistory member. SaveToStream
        /// writes the leading '{' of the whole document.
        /// </summary>
        public string GetHeader()
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("\"Header\": {");
            // StartDateTime is written as fractional seconds since SlmConstants.Epoch.
            // ModifiedDateTime is whole seconds for the moment of writing, so two exports of the
            // same record differ here.
            sb.AppendFormat("\"UnitName\": \"{0}\", \"Version\": \"{1:f3}\", \"SerialNum\": \"{2}\", \"StartDateTime\": {3}, \"ModifiedDateTime\":{4}, \"G4Version\":\"{5}\"",
                Model, FwVersion, SerialNumber, (MeasStartTime - SlmConstants.Epoch).TotalSeconds, (int)(DateTime.Now - SlmConstants.Epoch).TotalSeconds, AppVersion
                );

            // JsonConvert.ToString returns the text already quoted and escaped, which is why these
            // four values have no quotes in the pattern. Empty or null values are left out
            // entirely.
            if (!String.IsNullOrEmpty(User)) sb.Append($", \"User\":{JsonConvert.ToString(User)}");
            if (!String.IsNullOrEmpty(Location)) sb.Append($", \"Location\":{JsonConvert.ToString(Location)}");
            if (!String.IsNullOrEmpty(JobDescription)) sb.Append($", \"JobDescription\":{JsonConvert.ToString(JobDescription)}");
            if (!String.IsNullOrEmpty(GenInfoNote)) sb.Append($", \"GeneralNote\":{JsonConvert.ToString(GenInfoNote)}");
            // TedsData appends its own members to the Header object after this comma.
            if (TedsData != null)
            {
                sb.Append(",");
                TedsData.ToJson(sb);
            }
            sb.Append("}," + "\n");

            sb.Append("\"MeasurementProperties\":");
            if (MeasProps != null)
            {
                sb.Append(MeasProps);
            }
            else
            {
                sb.Append(" {}");
            }
            sb.Append(",\n");

            if (CalCheckBefore != null && CalCheckAfter != null
                && CalCheckBefore.OrginalString != null
                && CalCheckAfter.OrginalString != null)
            {
                sb.Append("\"CalCheck\":{\"CalBefore\":");
                CalCheckBefore.ToJson(sb);
                sb.Append("  ,\"CalAfter\":");
                CalCheckAfter.ToJson(sb);
                sb.Append("  },\n");
            }

            // The Model text and the DeviceType are checked separately, so either one alone adds
            // the columns section.
            if (Model == "HVM200" || DeviceType == HvmType.HVM200)
            {
                // Layout is read through dynamic, so the null test and ToString bind at run time.
                // Its text has line breaks and every space removed, including any inside string
                // values, before it is written.
                if ((dynamic)H2Index.Layout != null)
                {
                    sb.Append("\"TimeHistoryColumns\":");
                    string columns = ((dynamic)H2Index.Layout).ToString();
                    columns = columns.Replace("\r\n", "");
                    columns = columns.Replace(" ", "");
                    sb.Append(columns);
                    sb.Append(",\n");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes the EditBands array with only the bands that overlap the exported rows. Band
        /// Start and Width are OLE Automation dates, so Width is in days. A band passes when its
        /// end is after the first row's time and its start is before the last row's time, both
        /// strictly. Example: rows from 10:00 to 10:05 keep a band starting at 09:59 with Width
        /// 1/720 (two minutes), but drop one ending exactly at 10:00.
        /// </summary>
        public string GetEditBands(int start = 0, int end = int.MaxValue)
        {
            // Only end is clamped, to the sample count. start must index an existing sample when
            // there are samples; with none, no band is written.
            if (end < 0 || end > HVMSampleData.Count)
                end = HVMSampleData.Count;

            DateTime startTime = HVMSampleData.Count > 0 ? HVMSampleData[start].TimeStamp : DateTime.MaxValue;
            // end is exclusive, so end - 1 is the last exported row. With no rows, MaxValue and
            // MinValue make the overlap test fail for every band.
            DateTime endTime = HVMSampleData.Count > 0 ? HVMSampleData[end - 1].TimeStamp : DateTime.MinValue;

            StringBuilder sb = new StringBuilder();

            sb.Append("\"EditBands\": [\n");
            if (EditBands != null)
            {
                bool first = true;
                foreach (EditBandData data in EditBands)
                {
                    if (DateTime.FromOADate(data.Start + data.Width) > startTime &&
                        DateTime.FromOADate(data.Start) < endTime)
                    {
                        // The first flag puts ",\n" only between entries, never before the first
                        // one.
                        if (!first) sb.Append(",\n");
                        sb.Append('{');
                        sb.AppendFormat("\"Type\":{0},\"Offset\":{1},\"Start\":{2},\"Width\":{3},\"Tip\":\"{4}\"",
                            data.EditBadType, data.Offset, data.Start, data.Width, data.Tooltip);
                        sb.Append("}");
                        first = false;
                    }
                }
            }
            // Closes the array and adds the comma that separates it from the Notes member written
            // next.
            sb.Append("\n],\n");
            return sb.ToString();
        }

        /// <summary>
        /// Writes the Notes array: the overall note first, then meter and chart notes whose
        /// timeStamp is at or after the measurement start and before the last exported row's time.
        /// Filtering uses timeStamp, while each key is "O" or "I" plus the whole seconds of
        /// originalTimeStamp.
        /// </summary>
        public string GetNotes(int start = 0, int end = int.MaxValue)
        {
            // end is clamped as in GetEditBands; with no samples, no measurement note is written.
            if (end < 0 || end > HVMSampleData.Count)
                end = HVMSampleData.Count;

            StringBuilder sb = new StringBuilder();
            sb.Append("\"Notes\": [\n");
            bool first = true;

            // An overall note whose timeStamp is at or before SlmConstants.Epoch counts as absent
            // and is not written.
            if ((OverallNote.timeStamp - SlmConstants.Epoch).TotalSeconds > 0)
            {
                sb.Append("{");
                sb.AppendFormat("\"{0}\":\"{1}\"",
                    "O" + ((int)(OverallNote.originalTimeStamp - SlmConstants.Epoch).TotalSeconds).ToString(),
                    OverallNote.noteText);
                sb.Append("}");
                first = false;
            }

            // The lower bound comes from StartTimeSeconds, truncated to whole seconds. A start
            // 1000.7 s after the epoch gives 1000 s, so a note at 1000.3 s still qualifies. With
            // no rows, endTime is MinValue and no note passes.
            DateTime startTime = SlmConstants.Epoch.AddSeconds(StartTimeSeconds);
            DateTime endTime = HVMSampleData.Count > 0 ? HVMSampleData[end - 1].TimeStamp : DateTime.MinValue;
            foreach (MeterAnnotation annotation in MeterNotesList)
            {
                if (annotation.type == AnnotationTypes.MeterNote || annotation.type == AnnotationTypes.ChartNote)
                {
                    if (annotation.timeStamp >= startTime && annotation.timeStamp < endTime)
                    {
                        if (!first) sb.Append(",\n");
                        sb.Append("{");
                        sb.AppendFormat("\"{0}\":\"{1}\"",
                            "I" + ((int)(annotation.originalTimeStamp - SlmConstants.Epoch).TotalSeconds).ToString(),
                            annotation.noteText);
                        sb.Append("}");
                        first = false;
                    }
                }
            }
            sb.Append("\n],\n");
            return sb.ToString();
        }

        /// <summary>
        /// Writes the Summary object. With summary null it exports the record's stored fields
        /// through FromSpecifiedUnits. Otherwise it exports the passed summary's arrays through
        /// FromSpecifiedUnitsToMpS2, indices 0–2 as X, Y, Z and 3 as Σ. The over/under fields
        /// always come from the record. Numbers use the 0.000000e+00 pattern, so 0.0123 is written
        /// as 1.230000e-02.
        /// </summary>
        public string GetSummary(SummaryData summary)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("\"Summary\": {\n");
            if (summary == null)
            {
                // FinishTime is the run length added to the start, in seconds since
                // SlmConstants.Epoch. For example, a start 1000 s after the epoch with a 600 s run
                // gives 1600.
                sb.AppendFormat("\"FinishTime\":{0},\n", RunTimeSeconds + (MeasStartTime - SlmConstants.Epoch).TotalSeconds);
                // Formatting follows CultureInfo.CurrentCulture, so the '.' decimal separator is
                // guaranteed only when this runs inside SaveToStream, which swaps the culture
                // first.
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AeqX", OvAeqX.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AeqY", OvAeqY.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AeqZ", OvAeqZ.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AeqSum", OvAeqSum.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AmpX", OvAmpX.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AmpY", OvAmpY.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AmpZ", OvAmpZ.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AmpSum", OvAmpSum.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));

                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AminX", OvAminX.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AminY", OvAminY.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AminZ", OvAminZ.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AminSum", OvAminSum.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AmaxX", OvAmaxX.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AmaxY", OvAmaxY.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AmaxZ", OvAmaxZ.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AmaxSum", OvAmaxSum.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));

                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "CFmpx", OvCFmpX.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "CFmpy", OvCFmpY.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "CFmpz", OvCFmpZ.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "CFmpSum", OvCFmpSum.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));

                sb.AppendFormat("\"{0}\":{1},\n", "OverUnder", OverUnder.ToString().PadLeft(3, ' '));
                sb.AppendFormat("\"{0}\":{1},\n", "OverUnderTimeX", OverUnderTimeX.ToString().PadLeft(10, ' '));
                sb.AppendFormat("\"{0}\":{1},\n", "OverUnderTimeY", OverUnderTimeY.ToString().PadLeft(10, ' '));
                sb.AppendFormat("\"{0}\":{1},\n", "OverUnderTimeZ", OverUnderTimeZ.ToString().PadLeft(10, ' '));
                sb.AppendFormat("\"{0}\":{1},\n", "OverUnderOccurrencesX", OverUnderOccurrencesX.ToString().PadLeft(10, ' '));
                sb.AppendFormat("\"{0}\":{1},\n", "OverUnderOccurrencesY", OverUnderOccurrencesY.ToString().PadLeft(10, ' '));
                sb.AppendFormat("\"{0}\":{1},\n", "OverUnderOccurrencesZ", OverUnderOccurrencesZ.ToString().PadLeft(10, ' '));

                // VDV, A8Act, A8Exp and PE values are written as stored, without unit conversion.
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "VdvX", OvVdvX);
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "VdvY", OvVdvY);
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "VdvZ", OvVdvZ);
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "VdvSum", OvVdvSum);

                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A1x", A1X.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A1y", A1Y.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A1z", A1Z.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A1Sum", A1Sum.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A2x", A2X.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A2y", A2Y.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A2z", A2Z.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A2Sum", A2Sum.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A4x", A4X.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A4y", A4Y.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A4z", A4Z.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A4Sum", A4Sum.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A8x", A8X.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A8y", A8Y.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A8z", A8Z.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A8Sum", A8Sum.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));

                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A8Actx", A8ActX);
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A8Acty", A8ActY);
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A8Actz", A8ActZ);
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A8ActSum", A8ActSum);
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A8Expx", A8ExpX);
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A8Expy", A8ExpY);
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A8Expz", A8ExpZ);
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A8ExpSum", A8ExpSum);
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "PESum", PE_Sum);
            }
            else
            {
                sb.AppendFormat("\"FinishTime\":{0},\n", RunTimeSeconds + (MeasStartTime - SlmConstants.Epoch).TotalSeconds);
                // Same keys in the same order as the branch above, but the values come from the
                // passed summary and go through FromSpecifiedUnitsToMpS2.
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AeqX", summary.rms[0].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AeqY", summary.rms[1].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AeqZ", summary.rms[2].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AeqSum", summary.rms[3].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AmpX", summary.peak[0].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration)); ;
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AmpY", summary.peak[1].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AmpZ", summary.peak[2].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AmpSum", summary.peak[3].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));

                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AminX", summary.min[0].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AminY", summary.min[1].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AminZ", summary.min[2].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AminSum", summary.min[3].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AmaxX", summary.max[0].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AmaxY", summary.max[1].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AmaxZ", summary.max[2].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AmaxSum", summary.max[3].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));

                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "CFmpx", summary.cfmp[0].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "CFmpy", summary.cfmp[1].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "CFmpz", summary.cfmp[2].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "CFmpSum", summary.cfmp[3].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));

                sb.AppendFormat("\"{0}\":{1},\n", "OverUnder", OverUnder.ToString().PadLeft(3, ' '));
                sb.AppendFormat("\"{0}\":{1},\n", "OverUnderTimeX", OverUnderTimeX.ToString().PadLeft(10, ' '));
                sb.AppendFormat("\"{0}\":{1},\n", "OverUnderTimeY", OverUnderTimeY.ToString().PadLeft(10, ' '));
                sb.AppendFormat("\"{0}\":{1},\n", "OverUnderTimeZ", OverUnderTimeZ.ToString().PadLeft(10, ' '));
                sb.AppendFormat("\"{0}\":{1},\n", "OverUnderOccurrencesX", OverUnderOccurrencesX.ToString().PadLeft(10, ' '));
                sb.AppendFormat("\"{0}\":{1},\n", "OverUnderOccurrencesY", OverUnderOccurrencesY.ToString().PadLeft(10, ' '));
                sb.AppendFormat("\"{0}\":{1},\n", "OverUnderOccurrencesZ", OverUnderOccurrencesZ.ToString().PadLeft(10, ' '));

                // As in the other branch, VDV, A8Act, A8Exp and points are written unconverted.
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "VdvX", summary.vdv[0]);
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "VdvY", summary.vdv[1]);
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "VdvZ", summary.vdv[2]);
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "VdvSum", summary.vdv[3]);
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A1x", summary.a1[0].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A1y", summary.a1[1].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A1z", summary.a1[2].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A1Sum", summary.a1[3].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A2x", summary.a2[0].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A2y", summary.a2[1].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A2z", summary.a2[2].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A2Sum", summary.a2[3].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A4x", summary.a4[0].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A4y", summary.a4[1].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A4z", summary.a4[2].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A4Sum", summary.a4[3].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A8x", summary.a8[0].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A8y", summary.a8[1].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A8z", summary.a8[2].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A8Sum", summary.a8[3].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));

                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A8Actx", summary.a8Act[0]);
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A8Acty", summary.a8Act[1]);
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A8Actz", summary.a8Act[2]);
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A8ActSum", summary.a8Act[3]);
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A8Expx", summary.a8Exp[0]);
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A8Expy", summary.a8Exp[1]);
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A8Expz", summary.a8Exp[2]);
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A8ExpSum", summary.a8Exp[3]);

                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "PESum", summary.points);
            }

            // Every entry ends with ",\n", so the character at Length - 2 is the final comma.
            // Replacing it with '}' closes the Summary object and leaves "}\n". This relies on
            // both branches writing at least one entry with that ending.
            sb.Replace(',', '}', sb.Length - 2, 1);

            return sb.ToString();
        }

        /// <summary>
        /// Writes the whole record as one JSON object: '{', GetHeader, the TimeHistory array for
        /// rows [start, end), then GetEditBands, GetNotes and GetSummary over the same range, and a
        /// final '}'. When a summary is passed, its values are exported instead of the stored ones.
        /// </summary>
        public void SaveToStream(StreamWriter output, bool exportOBA = true, int start = 0, int end = Int32.MaxValue, SummaryData summary = null)
        {
            // For the duration of the call, the thread's culture is a clone with '.' as the
            // decimal separator, so numbers formatted through the current culture use a
            // JSON-compatible separator. The original culture is put back at the end.
            var currentCulture = CultureInfo.CurrentCulture;
            CultureInfo customCulturute = (CultureInfo)CultureInfo.CurrentCulture.Clone();
            customCulturute.NumberFormat.NumberDecimalSeparator = ".";
            CultureInfo.CurrentCulture = customCulturute;

            // Only end is clamped; start is used as given, and start >= end yields an empty
            // TimeHistory array.
            if (end < 0 || end > HVMSampleData.Count)
                end = HVMSampleData.Count;

            // A null writer skips all output, and the culture is still restored.
            if (output != null)
            {
                output.Write('{');
                output.Write(GetHeader());

                StringBuilder sb = new StringBuilder();

                sb.Append("\"TimeHistory\": [\n");

                for (int i = start; i < end; i++)
                {
                    // Every 1000 rows, the buffer is written out and cleared before row i is
                    // appended, which keeps the buffer from holding the whole history. With start
                    // 0 and end 2500, rows 0–999 and 1000–1999 are flushed at i = 1000 and 2000,
                    // and the rest after the loop. With start 500, the first flush at i = 1000
                    // holds 500 rows.
                    if (i % 1000 == 0 && i > 0)
                    {
                        output.Write(sb.ToString());
                        sb.Clear();
                    }
                    // Each row serializes itself using the record's units, dB reference and
                    // integration.
                    HVMSampleData[i].ToJson(sb, SelectedUnits, dBReference, Integration);
                    sb.Append("\n" + ",");
                }
                // Each row is followed by "\n,", so putting ']' just before the final comma turns
                // the tail into "\n]," and closes the TimeHistory array. The comma then separates
                // it from the EditBands member that comes next; with no rows the comma is added here.
                if (start >= end) sb.Append(',');
                sb.Insert(sb.Length - 1, ']');
                sb.Append('\n');

                output.Write(sb.ToString());
                sb.Clear();

                // These three fragments must follow in this order, because each ends with the
                // separator the next member needs. The closing brace from GetSummary is followed
                // by the document's final '}'.
                output.Write(GetEditBands(start, end));
                output.Write(GetNotes(start, end));
                output.Write(GetSummary(summary));
                output.Write('}');
                // Flushes the writer without closing it; the caller keeps ownership of the stream.
                output.Flush();
            }
            CultureInfo.CurrentCulture = currentCulture;
        }

        /// <summary>
        /// Converts an AxisGain setting into a linear multiplier: G20 → 10, G40 → 100, G60 → 1000,
        /// and G0 or any other value → 1. Being private, it serves only OverloadThreshold.
        /// </summary>
        private double GetGainFactor(AxisGain gain)
        {
            double gainFactor = 1.0;
            switch (gain)
            {
                case AxisGain.G20:
                    gainFactor = 10.0;
                    break;
                case AxisGain.G40:
                    gainFactor = 100.0;
                    break;
                case AxisGain.G60:
                    gainFactor = 1000.0;
                    break;
                default: //AxisGain.G0
                    gainFactor = 1.0;
                    break;
            }
            return gainFactor;
        }

        /// <summary>
        /// Tests one interval against OverloadThreshold + 10, reading the threshold, and computing
        /// it on first use, for every comparison. RMS overloads on X, Y or Z set the sample's
        /// per-axis flag and the matching OverUnder bit. Σ RMS and the four peaks only make the
        /// result true. Example: a threshold of 157.0 gives a limit of 167.0, so RmsY 170 sets
        /// OverloadY, ORs 0x02 into OverUnder and returns true. With a NaN threshold, every
        /// comparison is false.
        /// </summary>
        public bool LimitRmsAndPeak(H1IntervalData sample)
        {
            bool result = false;

            if (sample.RmsX > OverloadThreshold + 10)
            {
                sample.OverloadX = true;
                OverUnder |= 0x01;
                result = true;
            }
            if (sample.RmsY > OverloadThreshold + 10)
            {
                sample.OverloadY = true;
                OverUnder |= 0x02;
                result = true;
            }
            if (sample.RmsZ > OverloadThreshold + 10)
            {
                sample.OverloadZ = true;
                OverUnder |= 0x04;
                result = true;
            }
            if (sample.RmsSum > OverloadThreshold + 10)
            {
                result = true;
            }
            if (sample.PeakX > OverloadThreshold + 10)
            {
                result = true;
            }
            if (sample.PeakY > OverloadThreshold + 10)
            {
                result = true;
            }
            if (sample.PeakZ > OverloadThreshold + 10)
            {
                result = true;
            }
            if (sample.PeakSum > OverloadThreshold + 10)
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Only the first chart slot is used: it is created from chartInfo when none exists, and
        /// otherwise its ChartData is replaced. MetaRec is marked modified in both cases.
        /// </summary>
        public override void UpdateChartInfo(JObject chartInfo)
        {
            if (MetaRec.ChartBlock.Charts.Count == 0)
            {
                MetaRec.ChartBlock.Charts.Add(new ChartInfo(chartInfo));
            }
            else
            {
                MetaRec.ChartBlock.Charts[0].ChartData = chartInfo;
            }
            MetaRec.IsModified = true;
        }

        /// <summary>
        /// Returns the first chart's ChartData, or a new empty JObject when no chart is stored.
        /// </summary>
        public override JObject GetChartInfo()
        {
            JObject chartData = new JObject();
            if (MetaRec.ChartBlock.Charts.Count != 0)
                chartData = MetaRec.ChartBlock.Charts[0].ChartData;

            return chartData;
        }

        private bool _isDisposed = false;
        /// <summary>
        /// The flag is set only on the first call. base.Dispose runs on every call through the
        /// finally block, even if the body throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!_isDisposed)
                {
                    _isDisposed = true;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }
}
