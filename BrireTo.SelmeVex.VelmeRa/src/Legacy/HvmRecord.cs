using System;
using System.Collections.Generic;
using System.Text;
using BrireTo.SelmeVex.VelmeRa.Core;
using System.IO;
using BrireTo.SelmeVex.VelmeRa.Archive;
using BrireTo.SelmeVex.VelmeRa.Utilities;
using System.Threading;
using System.Globalization;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
    /// <summary>
    /// Represents an HVM record
    /// </summary>
    [Serializable]
    public class HvmRecord : IArchive
    {
        private double _overloadThreshold = double.NaN;

        /// <summary>
        /// Gets the overload threshold - if H2 it is defined by the data if there are overloads
        /// otherwise it is artibrarily set at 10 dB above the highest axis range.
        /// </summary>
        public double OverloadThreshold
        {
            get
            {
                // The threshold is computed once, on first read, and only for HVM100 records.
                // Later changes to gains, sensitivities or dBReference do not update it. For any
                // other device type it stays NaN, and every comparison against NaN is false.
                if (double.IsNaN(_overloadThreshold) && DeviceType == HvmType.HVM100)
                {
                    // The effective gain of an axis is its gain factor times its sensitivity. For
                    // example, G20 (factor 10) with a sensitivity of 0.01 gives 0.1.
                    double gainX = GetGainFactor(Gain_X) * Sensitivity_X;
                    double gainY = GetGainFactor(Gain_Y) * Sensitivity_Y;
                    double gainZ = GetGainFactor(Gain_Z) * Sensitivity_Z;
                    // NOTE: if any sensitivity is set to zero, this will break, so make sure those are not zero
                    gainX = Math.Max(gainX, double.Epsilon);
                    // The sensitivities default to 0 in the constructor, so an unset record
                    // reaches this clamp. Without it, 7079 / 0 would become infinity or NaN before
                    // the log is taken.
                    gainY = Math.Max(gainY, double.Epsilon);
                    gainZ = Math.Max(gainZ, double.Epsilon);
                    // The lowest effective gain across the three axes sets the threshold, in dB
                    // relative to the record's reference. For example, with gain 1 × sensitivity
                    // 0.01 and R10e_5 (divisor 10e-6, which is 1e-5): 7079 / 0.01 / 1e-5 =
                    // 7.079e10, and 20·log10 of that is about 217 dB.
                    _overloadThreshold = 20.0 * Math.Log10(7079.0 / Math.Min(gainX, Math.Min(gainY, gainZ)) / (dBReference == ReferenceLevel.R10e_5 ? 10e-6 : 10e-7));

                    // With a gain clamped to double.Epsilon, 7079 / Epsilon overflows to infinity.
                    // The log of infinity is still infinity, so a large finite value replaces it
                    // and later "+ 10.0" comparisons stay meaningful.
                    if (double.IsInfinity(_overloadThreshold))
                        _overloadThreshold = 1.842E+19;
                }
                return _overloadThreshold; // Max dB of H1 ranges (if sensitivty isn't zero!!)
            }
        }

        /// <summary>
        /// Gets or sets for whether to display the limit line.
        /// </summary>
        public bool DisplayLimitLine { get; set; }
        /// <summary>
        /// Gets or sets the value for the limit line. Set in the unit and dB reference for this record.
        /// </summary>
        public double LimitLineValue { get; set; }

        /// <summary>
        /// Gets or sets the type of the device.
        /// </summary>
        public HvmType DeviceType { get; set; }
        /// <summary>
        /// Gets or sets the model.
        /// </summary>
        public string Model { get; set; }
        /// <summary>
        /// Gets or sets the FW version.
        /// </summary>
        public string FwVersion { get; set; }
        /// <summary>
        /// Gets or sets the serial number.
        /// </summary>
        public string SerialNumber { get; set; }
        /// <summary>
        /// Gets or sets the teds data.
        /// </summary>
        public TEDSData TedsData { get; set; }

        /// <summary>
        /// Gets or sets HVM operational
        /// modes of operations:
        /// </summary>
        public OperatingMode Mode { get; set; }
        /// <summary>
        /// Gets or sets the interval time in seconds:
        /// </summary>
        public IntervalTimeEnum IntervalTime { get; set; }
        /// <summary>
        /// Gets or sets the gains.
        /// </summary>
        public AxisGain Gain_X { get; set; }
        /// <summary>
        /// Gets or sets the gains.
        /// </summary>
        public AxisGain Gain_Y { get; set; }
        /// <summary>
        /// Gets or sets the gains.
        /// </summary>
        public AxisGain Gain_Z { get; set; }
        /// <summary>
        /// Gets or sets the duration in seconds:
        /// </summary>
        public int Duration { get; set; }

        /// <summary>
        /// Gets or sets the type of the accelerometer.
        /// </summary>
        public SensorType Accelerometer { get; set; }

        /// <summary>
        /// Gets or sets the selected units.
        /// </summary>
        public HvmUnits SelectedUnits { get; set; }

        /// <summary>
        /// Gets or sets the string form the HVM for the selected units. May differ from normal units due to weighting.
        /// </summary>
        public string SelectedUnitsString { get; set; }

        /// <summary>
        /// Gets or sets the d b reference.
        /// </summary>
        public ReferenceLevel dBReference { get; set; }

        /// <summary>
        /// Gets or sets the integration method.
        /// </summary>
        public IntMethod Integration { get; set; }
        /// <summary>
        /// Gets or sets the integration constant x.
        /// </summary>
        public float Sum_X { get; set; }
        /// <summary>
        /// Gets or sets the integration constant y.
        /// </summary>
        public float Sum_Y { get; set; }
        /// <summary>
        /// Gets or sets the integration constant z.
        /// </summary>
        public float Sum_Z { get; set; }

        /// <summary>
        /// Gets or sets the weighting x.
        /// </summary>
        public Weighting Weight_X { get; set; }
        /// <summary>
        /// Gets or sets the weighting y.
        /// </summary>
        public Weighting Weight_Y { get; set; }
        /// <summary>
        /// Gets or sets the weighting z.
        /// </summary>
        public Weighting Weight_Z { get; set; }

        /// <summary>
        /// Gets or sets the ac dc out x.
        /// </summary>
        public AcDcOut AcDcOut_X { get; set; }
        /// <summary>
        /// Gets or sets the ac dc out y.
        /// </summary>
        public AcDcOut AcDcOut_Y { get; set; }
        /// <summary>
        /// Gets or sets the ac dc out z.
        /// </summary>
        public AcDcOut AcDcOut_Z { get; set; }

        /// <summary>
        /// Gets or sets the auto store mode.
        /// </summary>
        public AutoStoreMode AutoStoreData { get; set; }

        /// <summary>
        /// Gets or sets the raw data storage mode.
        /// </summary>
        public StorePeakEn StorePeak { get; set; }

        /// <summary>
        /// Gets or sets the name of the file.
        /// </summary>
        public string FileName { get; set; }
        

        public string PathFileName { get; set; }

        /// <summary>
        /// Gets or sets the sensitivity x in V/m/s^2.
        /// </summary>
        public double Sensitivity_X { get; set; }
        /// <summary>
        /// Gets or sets the sensitivity y in V/m/s^2.
        /// </summary>
        public double Sensitivity_Y { get; set; }
        /// <summary>
        /// Gets or sets the sensitivity z in V/m/s^2.
        /// </summary>
        public double Sensitivity_Z { get; set; }       

        /// <summary>
        /// Gets or sets the exposure reference.
        /// </summary>
        public ExposureRef ExposureReference { get; set; }

        /// <summary>
        /// Gets or sets the exposure action.
        /// </summary>
        public double ExposureAction { get; set; }

        /// <summary>
        /// Gets or sets the exposure limit.
        /// </summary>
        public double ExposureLimit { get; set; }

        public List<EditBandData> EditBands { get; set; }
        /// <summary>
        /// Gets or sets the HVM sample data.
        /// </summary>
        public List<H1IntervalData> HVMSampleData { get; set; }

        /// <summary>
        /// Gets or sets the time stamp.
        /// </summary>
        public List<DateTime> TimeStamp { get; set; }

        /// <summary>
        /// Gets or sets the overloads.
        /// </summary>
        public List<DateTime> Overloads { get; set; }

        /// <summary>
        /// Gets or sets the index of the time history.
        /// </summary>
        public int TimeHistoryIndex { get; set; }
        /// <summary>
        /// Gets or sets the number of wraps (if ManualAfter Flash Overflow)
        /// </summary>
        public int NumberOfWraps { get; set; }

        /// <summary>
        /// Gets or sets the start of the measurement.
        /// </summary>
        public DateTime MeasStartTime { get; set; }

        /// <summary>
        /// Gets or sets the ov amin x.
        /// </summary>
        public float OvAminX { get; set; }
        /// <summary>
        /// Gets or sets the ov amin y.
        /// </summary>
        public float OvAminY { get; set; }
        /// <summary>
        /// Gets or sets the ov amin z.
        /// </summary>
        public float OvAminZ { get; set; }
        /// <summary>
        /// Gets or sets the ov amin sum.
        /// </summary>
        public float OvAminSum { get; set; }
        /// <summary>
        /// Gets or sets the ov amin row.
        /// </summary>
        public int OvAminRow { get; set; }

        /// <summary>
        /// Gets or sets the ov amax x.
        /// </summary>
        public float OvAmaxX { get; set; }
        /// <summary>
        /// Gets or sets the ov amax y.
        /// </summary>
        public float OvAmaxY { get; set; }
        /// <summary>
        /// Gets or sets the ov amax z.
        /// </summary>
        public float OvAmaxZ { get; set; }
        /// <summary>
        /// Gets or sets the ov amax sum.
        /// </summary>
        public float OvAmaxSum { get; set; }
        /// <summary>
        /// Gets or sets the ov amax row.
        /// </summary>
        public int OvAmaxRow { get; set; }

        /// <summary>
        /// Gets or sets the ov amp x.
        /// </summary>
        public float OvAmpX { get; set; }
        /// <summary>
        /// Gets or sets the ov amp y.
        /// </summary>
        public float OvAmpY { get; set; }
        /// <summary>
        /// Gets or sets the ov amp z.
        /// </summary>
        public float OvAmpZ { get; set; }
        /// <summary>
        /// Gets or sets the ov amp sum.
        /// </summary>
        public float OvAmpSum { get; set; }
        /// <summary>
        /// Gets or sets the ov amp row.
        /// </summary>
        public int OvAmpRow { get; set; }

        /// <summary>
        /// Gets or sets the ov aeq x.
        /// </summary>
        public float OvAeqX { get; set; }
        /// <summary>
        /// Gets or sets the ov aeq y.
        /// </summary>
        public float OvAeqY { get; set; }
        /// <summary>
        /// Gets or sets the ov aeq z.
        /// </summary>
        public float OvAeqZ { get; set; }
        /// <summary>
        /// Gets or sets the ov aeq sum.
        /// </summary>
        public float OvAeqSum { get; set; }
        /// <summary>
        /// Gets or sets the ov aeq row.
        /// </summary>
        public int OvAeqRow { get; set; }

        /// <summary>
        /// Gets or sets the ov VDV x.
        /// </summary>
        public float OvVdvX { get; set; }
        /// <summary>
        /// Gets or sets the ov VDV y.
        /// </summary>
        public float OvVdvY { get; set; }
        /// <summary>
        /// Gets or sets the ov VDV z.
        /// </summary>
        public float OvVdvZ { get; set; }
        /// <summary>
        /// Gets or sets the ov VDV sum.
        /// </summary>
        public float OvVdvSum { get; set; }
        /// <summary>
        /// Gets or sets the ov VDV row.
        /// </summary>
        public int OvVdvRow { get; set; }

        /// <summary>
        /// Gets or sets the Aeqk x.
        /// </summary>
        public float AeqkX { get; set; }
        /// <summary>
        /// Gets or sets the Aeqk y.
        /// </summary>
        public float AeqkY { get; set; }
        /// <summary>
        /// Gets or sets the Aeqk z.
        /// </summary>
        public float AeqkZ { get; set; }
        /// <summary>
        /// Gets or sets the Aeqk row.
        /// </summary>
        public int AeqkRow { get; set; }

        /// <summary>
        /// Gets or sets the A1 x.
        /// </summary>
        public float A1X { get; set; }
        /// <summary>
        /// Gets or sets the A1 y.
        /// </summary>
        public float A1Y { get; set; }
        /// <summary>
        /// Gets or sets the A1 z.
        /// </summary>
        public float A1Z { get; set; }
        /// <summary>
        /// Gets or sets the A1 sum.
        /// </summary>
        public float A1Sum { get; set; }
        /// <summary>
        /// Gets or sets the A1 row.
        /// </summary>
        public int A1Row { get; set; }

        /// <summary>
        /// Gets or sets the A2 x.
        /// </summary>
        public float A2X { get; set; }
        /// <summary>
        /// Gets or sets the A2 y.
        /// </summary>
        public float A2Y { get; set; }
        /// <summary>
        /// Gets or sets the A2 z.
        /// </summary>
        public float A2Z { get; set; }
        /// <summary>
        /// Gets or sets the A2 sum.
        /// </summary>
        public float A2Sum { get; set; }
        /// <summary>
        /// Gets or sets the A2 row.
        /// </summary>
        public int A2Row { get; set; }

        /// <summary>
        /// Gets or sets the A4 x.
        /// </summary>
        public float A4X { get; set; }
        /// <summary>
        /// Gets or sets the A4 y.
        /// </summary>
        public float A4Y { get; set; }
        /// <summary>
        /// Gets or sets the A4 z.
        /// </summary>
        public float A4Z { get; set; }
        /// <summary>
        /// Gets or sets the A4 sum.
        /// </summary>
        public float A4Sum { get; set; }
        /// <summary>
        /// Gets or sets the A4 row.
        /// </summary>
        public int A4Row { get; set; }

        /// <summary>
        /// Gets or sets the A8 x.
        /// </summary>
        public float A8X { get; set; }
        /// <summary>
        /// Gets or sets the A8 y.
        /// </summary>
        public float A8Y { get; set; }
        /// <summary>
        /// Gets or sets the A8 z.
        /// </summary>
        public float A8Z { get; set; }
        /// <summary>
        /// Gets or sets the A8 sum.
        /// </summary>
        public float A8Sum { get; set; }
        /// <summary>
        /// Gets or sets the A8 row.
        /// </summary>
        public int A8Row { get; set; }

        /// <summary>
        /// Gets or sets the A8Act x.
        /// </summary>
        public float A8ActX { get; set; }
        /// <summary>
        /// Gets or sets the A8Act y.
        /// </summary>
        public float A8ActY { get; set; }
        /// <summary>
        /// Gets or sets the A8Act z.
        /// </summary>
        public float A8ActZ { get; set; }
        /// <summary>
        /// Gets or sets the A8Act sum.
        /// </summary>
        public float A8ActSum { get; set; }
        /// <summary>
        /// Gets or sets the A8Act row.
        /// </summary>
        public int A8ActRow { get; set; }

        /// <summary>
        /// Gets or sets the A8Exp x.
        /// </summary>
        public float A8ExpX { get; set; }
        /// <summary>
        /// Gets or sets the A8Exp y.
        /// </summary>
        public float A8ExpY { get; set; }
        /// <summary>
        /// Gets or sets the A8Exp z.
        /// </summary>
        public float A8ExpZ { get; set; }
        /// <summary>
        /// Gets or sets the A8Exp sum.
        /// </summary>
        public float A8ExpSum { get; set; }
        /// <summary>
        /// Gets or sets the A8Exp row.
        /// </summary>
        public int A8ExpRow { get; set; }

        /// <summary>
        /// Gets or sets the peak exposure sum.
        /// </summary>
        public float PE_Sum { get; set; }
        /// <summary>
        /// Gets or sets the whole body A8 sum.
        /// </summary>
        public float WholeBodyA8 { get; set; }

        /// <summary>
        /// Gets or sets the ov c FMP x.
        /// </summary>
        public float OvCFmpX { get; set; }
        /// <summary>
        /// Gets or sets the ov c FMP y.
        /// </summary>
        public float OvCFmpY { get; set; }
        /// <summary>
        /// Gets or sets the ov c FMP z.
        /// </summary>
        public float OvCFmpZ { get; set; }
        /// <summary>
        /// Gets or sets the ov c FMP sum.
        /// </summary>
        public float OvCFmpSum { get; set; }

        /// <summary>
        /// Gets or sets the over under.
        /// </summary>
        public int OverUnder { get; set; }
        /// <summary>
        /// Gets or sets the over under time x.
        /// </summary>
        public int OverUnderTimeX { get; set; }
        /// <summary>
        /// Gets or sets the over under time y.
        /// </summary>
        public int OverUnderTimeY { get; set; }
        /// <summary>
        /// Gets or sets the over under time z.
        /// </summary>
        public int OverUnderTimeZ { get; set; }
        /// <summary>
        /// Gets or sets the over under occurrences x.
        /// </summary>
        public int OverUnderOccurancesX { get; set; }
        /// <summary>
        /// Gets or sets the over under occurrences y.
        /// </summary>
        public int OverUnderOccurancesY { get; set; }
        /// <summary>
        /// Gets or sets the over under occurrences z.
        /// </summary>
        public int OverUnderOccurancesZ { get; set; }

        /// <summary>
        /// Gets or sets the run time in seconds.
        /// </summary>
        public int RunTimeSeconds { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether [run interrupted].
        /// </summary>
        public bool RunInterrupted { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether [missing summary].
        /// </summary>
        public bool MissingSummary { get; set; }

        /// <summary>
        /// Gets or sets the file ID.
        /// </summary>
        public int FileID { get; set; }
        /// <summary>
        /// Gets or sets the file reg num.
        /// </summary>
        public string FileRegNum { get; set; }
        /// <summary>
        /// Gets or sets the number of time slots.
        /// </summary>
        public int NumberOfTimeSlots { get; set; }
        /// <summary>
        /// Gets or sets the user ID.
        /// </summary>
        public string User { get; set; }
        /// <summary>
        /// Gets or sets the user row.
        /// </summary>
        public int UserRow { get; set; }
        /// <summary>
        /// Gets or sets the job description.
        /// </summary>
        public string JobDescription { get; set; }
        /// <summary>
        /// Gets or sets the job description row.
        /// </summary>
        public int JobDescriptionRow { get; set; }
        /// <summary>
        /// Gets or sets the location.
        /// </summary>
        public string Location { get; set; }
        /// <summary>
        /// Gets or sets the location row.
        /// </summary>
        public int LocationRow { get; set; }
        /// <summary>
        /// Gets or sets the note.
        /// </summary>
        public string Note { get; set; }
        /// <summary>
        /// Gets or sets the note row.
        /// </summary>
        public int NoteRow { get; set; }

        /// <summary>
        /// Gets or sets the sensor teds data.
        /// </summary>
        public string SensorTedsData { get; set; }

        /// <summary>
        /// Gets or sets the meas props.
        /// </summary>
        public string MeasProps { get; set; }

        /// <summary>
        /// Gets or sets the cal check.
        /// </summary>
        public string CalCheck { get; set; }

        /// <summary>
        /// Gets or sets the overall note
        /// </summary>
        public MeterAnnotation OverallNote { get; set; }
        /// <summary>
        /// The meter notes
        /// </summary>
        public List<MeterAnnotation> MeterNotesList;
        /// <summary>
        /// The meter overloads.
        /// </summary>
        public List<MeterAnnotation> MeterOverloadsList;

        /// <summary>
        /// Gets or sets a value indicating whether [1/1 octave sigma output data]
        /// </summary>
        public bool FullOba { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether [1/3 octave sigma output data]
        /// </summary>
        public bool ThirdOba { get; set; }
        /// <summary>
        /// Gets or sets the hvm assignable header zero
        /// </summary>
        public string Header0 { get; set; }
        /// <summary>
        /// Gets or sets the hvm assignable header one
        /// </summary>
        public string Header1 { get; set; }
        /// <summary>
        /// Gets or sets the hvm assignable header two
        /// </summary>
        public string Header2 { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether [stream Fw10 data]
        /// </summary>
        public bool StoreRawData { get; set; }
        /// <summary>
        /// Gets or sets the HVM Communication baud rate
        /// </summary>
        public int BaudRate { get; set; }

        /// <summary>
        /// Gets or sets the calibration level.
        /// </summary>
        public double CalLevel { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [history value].
        /// </summary>
        public bool HistoryValue { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether [print history].
        /// </summary>
        public bool PrintHistory { get; set; }

        public CalCheckRecord CalCheckBefore { get; set; }

        public CalCheckRecord CalCheckAfter { get; set; }

        public bool IsModified { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="HvmRecord"/> class.
        /// </summary>
        public HvmRecord()
        {
            // The three sensitivities are left at 0 below, so OverloadThreshold takes its
            // clamped-gain path until real sensitivities are set.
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
            OverUnderOccurancesX = 0;
            OverUnderOccurancesY = 0;
            OverUnderOccurancesZ = 0;

            RunTimeSeconds = 0;
            RunInterrupted = false;
            FileID = 0;
            NumberOfTimeSlots = 0;
            Header0 = string.Empty;
            Header1 = string.Empty;
            Header2 = string.Empty;
            StoreRawData = false;
            // This is the default baud rate used for communication with the meter.
            BaudRate = 115000;

            CalLevel = 1.0;
            HistoryValue = false;
            PrintHistory = false;

            // FileRegNum starts as the string "1".
            FileRegNum = "1";
            User = string.Empty;
            JobDescription = string.Empty;
            Location = string.Empty;
            Note = string.Empty;

            // These objects are created here so that GetNotes and GetHeader can dereference them
            // without null checks.
            OverallNote = new MeterAnnotation();
            MeterNotesList = new List<MeterAnnotation>();
            CalCheckBefore = new CalCheckRecord();
            CalCheckAfter = new CalCheckRecord();

            IsModified = false;
            
        }

        /// <summary>
        /// Populates the summary.
        /// </summary>
        /// <param name="summaryData">The summary data.</param>
        public void PopulateSummary(SummaryData summaryData)
        {
            // Each summary array is indexed 0 = X, 1 = Y, 2 = Z, 3 = sum, so every array must hold
            // at least four entries. The values are narrowed from the summary's type to float.
            OvAeqX = (float) summaryData.rms[0];
            OvAeqY = (float) summaryData.rms[1];
            OvAeqZ = (float) summaryData.rms[2];
            OvAeqSum = (float) summaryData.rms[3];
            OvAmpX = (float) summaryData.peak[0];
            OvAmpY = (float) summaryData.peak[1];
            OvAmpZ = (float) summaryData.peak[2];
            OvAmpSum = (float) summaryData.peak[3];
            OvVdvX = (float) summaryData.vdv[0];
            OvVdvY = (float) summaryData.vdv[1];
            OvVdvZ = (float) summaryData.vdv[2];
            OvVdvSum = (float) summaryData.vdv[3];
            OvAminX = (float) summaryData.min[0];
            OvAminY = (float) summaryData.min[1];
            OvAminZ = (float) summaryData.min[2];
            OvAminSum = (float) summaryData.min[3];
            OvAmaxX = (float) summaryData.max[0];
            OvAmaxY = (float) summaryData.max[1];
            OvAmaxZ = (float) summaryData.max[2];
            OvAmaxSum = (float) summaryData.max[3];
            A1X = (float) summaryData.a1[0];
            A1Y = (float) summaryData.a1[1];
            A1Z = (float) summaryData.a1[2];
            A1Sum = (float) summaryData.a1[3];
            A2X = (float) summaryData.a2[0];
            A2Y = (float) summaryData.a2[1];
            A2Z = (float) summaryData.a2[2];
            A2Sum = (float) summaryData.a2[3];
            A4X = (float) summaryData.a4[0];
            A4Y = (float) summaryData.a4[1];
            A4Z = (float) summaryData.a4[2];
            A4Sum = (float) summaryData.a4[3];
            A8X = (float) summaryData.a8[0];
            A8Y = (float) summaryData.a8[1];
            A8Z = (float) summaryData.a8[2];
            A8Sum = (float) summaryData.a8[3];
            A8ExpX = (float) summaryData.a8Exp[0];
            A8ExpY = (float) summaryData.a8Exp[1];
            A8ExpZ = (float) summaryData.a8Exp[2];
            A8ExpSum = (float) summaryData.a8Exp[3];
            OvCFmpX = (float) summaryData.cfmp[0];
            OvCFmpY = (float) summaryData.cfmp[1];
            OvCFmpZ = (float) summaryData.cfmp[2];
            OvCFmpSum = (float) summaryData.cfmp[3];
            // The a8Act and Aeqk values are not copied here, so the stored A8Act* and Aeqk* fields
            // keep their previous values.
            PE_Sum = (float) summaryData.points;

            // Populating the summary clears the missing-summary flag.
            MissingSummary = false;
                
            
        }

        /// <summary>
        /// Commits the edit bands to record.
        /// </summary>
        /// <param name="editBands">The edit bands.</param>
        public void CommitEditBandsToRecord(List<EditBandData> editBands)
        {
            // The list is stored by reference, so later changes the caller makes to it also show
            // up in this record.
            EditBands = editBands;
        }

        /// <summary>
        /// Gets the header as a JSON string.
        /// </summary>
        /// <returns></returns>
        public string GetHeader()
        {
            // This returns a fragment, not a complete object. The caller writes the opening '{',
            // and the fragment ends with ",\n" so the next section can follow directly.
            StringBuilder sb = new StringBuilder();
            sb.Append("\"Header\": {");
            sb.AppendFormat("\"UnitName\": \"{0}\", \"Version\": \"{1:f3}\", " +
                            "\"SerialNum\": \"{2}\", \"StartDateTime\": {3}, " +
                            "\"ModifiedDateTime\":{4}", Model, FwVersion, SerialNumber,
                (MeasStartTime - SlmConstants.Epoch).TotalSeconds,
                (int)(DateTime.Now - SlmConstants.Epoch).TotalSeconds);

            // The optional text fields are written only when they are non-empty. Their text is
            // escaped and inserted between quotes.
            if (!string.IsNullOrEmpty(User))
            {
                sb.Append(", \"User\":\"" + EscapeJson(User) + "\"");
            }
            if (!string.IsNullOrEmpty(Location))
            {
                sb.Append(", \"Location\":\"" + EscapeJson(Location) + "\"");
            }
            if (!string.IsNullOrEmpty(JobDescription))
            {
                sb.Append(", \"JobDescription\":\"" + EscapeJson(JobDescription) + "\"");
            }
            if (!string.IsNullOrEmpty(Note))
            {
                sb.Append(", \"GeneralNote\":\"" + EscapeJson(Note) + "\"");
            }
            if (TedsData != null)
            {
                sb.Append(",");
                TedsData.ToJson(sb);
            }
            sb.Append("},\n");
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

            
            
            // The CalCheck block is written only when both the before and after checks exist and
            // both carry an original string. A single check on its own is omitted.
            if (CalCheckBefore != null && CalCheckAfter != null && CalCheckBefore.OrginalString != null && CalCheckAfter.OrginalString != null)
            {
                // Add CalBefore and CalAfter to header
                sb.Append("\"CalCheck\":{");
                sb.Append("\"CalBefore\":");
                CalCheckBefore.ToJson(sb);
                sb.Append("  ,");
                sb.Append("\"CalAfter\":");
                CalCheckAfter.ToJson(sb);
                sb.Append("  },\n");

            }

            // (HVM 200 ONLY) Log the Time History column layout as a JSON string at the end of the header if it is not the default arangement of [X,Y,Z,Sum]
            if (Model == "HVM200" || DeviceType == HvmType.HVM200)
            {
                if (H2Index.Layout != null)
                {
                    sb.Append("\"TimeHistoryColumns\":");
                    String s = H2Index.Layout.ToString();
                    s = s.Replace("\r\n", "");
                    s = s.Replace(" ", "");
                    sb.Append(s);
                    sb.Append(",\n");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Gets the edit bands in JSON format.
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <returns></returns>
        public string GetEditBands(int start = 0, int end = Int32.MaxValue)
        {
            // The time window comes from the sample timestamps at start and end - 1, so both must
            // be valid indices into HVMSampleData when there are samples.
            DateTime startTime = HVMSampleData.Count > 0 ? HVMSampleData[start].TimeStamp : DateTime.MaxValue;
            DateTime endTime = HVMSampleData.Count > 0 ? HVMSampleData[end - 1].TimeStamp : DateTime.MinValue;
            StringBuilder sb = new StringBuilder();
            sb.Append("\"EditBands\": [\n");
            if (EditBands != null)
            {
                bool first = true;
                foreach (EditBandData band in EditBands)
                {
                    // Band Start and Width are OLE Automation dates. A band is kept when it
                    // overlaps the open window at all: it ends after startTime and begins before
                    // endTime.
                    if (DateTime.FromOADate(band.Start + band.Width) > startTime && DateTime.FromOADate(band.Start) < endTime)
                    {
                        // The "first" flag puts a comma only between bands, never before the first
                        // or after the last.
                        if (!first)
                        {
                            sb.Append(",\n");
                        }
                        sb.Append('{');
                        sb.AppendFormat("\"Type\":{0},\"Offset\":{1},\"Start\":{2},\"Width\":{3},\"Tip\":\"{4}\"",
                            band.EditBadType, band.Offset, band.Start, band.Width, band.Tooltip);
                        sb.Append("}");
                        first = false;
                    }
                }
            }
            sb.Append("\n],\n");
            return sb.ToString();
        }

        /// <summary>
        /// Gets the notes.
        /// </summary>
        /// <returns></returns>
        public string GetNotes(int start = 0, int end = Int32.MaxValue)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("\"Notes\": [\n");
            bool first = true;
            // The overall note is written only if its timestamp is later than SlmConstants.Epoch.
            // It is written regardless of the sample window.
            if ((OverallNote.timeStamp - SlmConstants.Epoch).TotalSeconds > 0)
            {
                // Date is 1/1/1900 which is our engauge, python, excel standard, not .Net DateTime and OLEDate
                sb.Append("{");
                // Note keys are the original timestamp in whole seconds since the epoch, prefixed
                // with "O" for the overall note and "I" for interval notes.
                sb.AppendFormat("\"{0}\":\"{1}\"", "O" + (int)(OverallNote.originalTimeStamp - SlmConstants.Epoch).TotalSeconds, OverallNote.noteText);
                sb.Append("}");
                first = false;
            }
            DateTime startTime = HVMSampleData.Count > 0 ? HVMSampleData[start].TimeStamp : DateTime.MaxValue;
            DateTime endTime = HVMSampleData.Count > 0 ? HVMSampleData[end - 1].TimeStamp : DateTime.MinValue;
            foreach (MeterAnnotation note in MeterNotesList)
            {
                // Only HVM and chart notes are exported. Other annotation types in the list are
                // skipped.
                if (note.type == AnnotationTypes.HvmNote || note.type == AnnotationTypes.ChartNote)
                {
                    // Both bounds are exclusive, so a note stamped exactly at the first or last
                    // sample of the window is left out.
                    if (note.timeStamp > startTime && note.timeStamp < endTime)
                    {
                        if (!first)
                        {
                            sb.Append(",\n");
                        }
                        // Date is 1/1/1900 which is our engauge, python, excel standard, not .Net DateTime and OLEDate
                        sb.Append("{");
                        sb.AppendFormat("\"{0}\":\"{1}\"", "I" + (int)(note.originalTimeStamp - SlmConstants.Epoch).TotalSeconds,
                            note.noteText);
                        sb.Append("}");
                        first = false;
                    }
                }
            }
            sb.Append("\n],\n");
            return sb.ToString();
        }

        public string GetSummary(SummaryData summary)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("\"Summary\": {\n");
            // With no summary passed in, the values stored on this record are exported. Otherwise
            // the given SummaryData is exported and the stored fields are left unchanged.
            if (summary == null)
            {
                // FinishTime is the start time in seconds since SlmConstants.Epoch plus
                // RunTimeSeconds. For example, a start of 1000 s with a 600 s run gives 1600.
                sb.AppendFormat("\"FinishTime\":{0},\n",
                    RunTimeSeconds + (MeasStartTime - SlmConstants.Epoch).TotalSeconds);
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AeqX",
                    OvAeqX.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AeqY",
                    OvAeqY.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AeqZ",
                    OvAeqZ.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AeqSum",
                    OvAeqSum.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AmpX",
                    OvAmpX.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AmpY",
                    OvAmpY.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AmpZ",
                    OvAmpZ.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AmpSum",
                    OvAmpSum.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AminX",
                    OvAminX.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AminY",
                    OvAminY.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AminZ",
                    OvAminZ.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AminSum",
                    OvAminSum.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AmaxX",
                    OvAmaxX.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AmaxY",
                    OvAmaxY.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AmaxZ",
                    OvAmaxZ.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AmaxSum",
                    OvAmaxSum.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "CFmpx",
                    OvCFmpX.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "CFmpy",
                    OvCFmpY.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "CFmpz",
                    OvCFmpZ.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "CFmpSum",
                    OvCFmpSum.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                // The OverUnder values and times are padded with spaces to a fixed width. The
                // leading spaces are still valid JSON number whitespace.
                sb.AppendFormat("\"{0}\":{1},\n", "OverUnder", OverUnder.ToString().PadLeft(3, ' '));
                sb.AppendFormat("\"{0}\":{1},\n", "OverUnderTimeX", OverUnderTimeX.ToString().PadLeft(10, ' '));
                sb.AppendFormat("\"{0}\":{1},\n", "OverUnderTimeY", OverUnderTimeY.ToString().PadLeft(10, ' '));
                sb.AppendFormat("\"{0}\":{1},\n", "OverUnderTimeZ", OverUnderTimeZ.ToString().PadLeft(10, ' '));
                sb.AppendFormat("\"{0}\":{1},\n", "OverUnderOccurancesX",
                    OverUnderOccurancesX.ToString().PadLeft(10, ' '));
                sb.AppendFormat("\"{0}\":{1},\n", "OverUnderOccurancesY",
                    OverUnderOccurancesY.ToString().PadLeft(10, ' '));
                sb.AppendFormat("\"{0}\":{1},\n", "OverUnderOccurancesZ",
                    OverUnderOccurancesZ.ToString().PadLeft(10, ' '));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "VdvX",
                    OvVdvX.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "VdvY",
                    OvVdvY.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "VdvZ",
                    OvVdvZ.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "VdvSum",
                    OvVdvSum.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A1x",
                    A1X.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A1y",
                    A1Y.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A1z",
                    A1Z.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A1Sum",
                    A1Sum.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A2x",
                    A2X.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A2y",
                    A2Y.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A2z",
                    A2Z.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A2Sum",
                    A2Sum.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A4x",
                    A4X.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A4y",
                    A4Y.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A4z",
                    A4Z.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A4Sum",
                    A4Sum.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A8x",
                    A8X.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A8y",
                    A8Y.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A8z",
                    A8Z.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A8Sum",
                    A8Sum.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A8Actx",
                    A8ActX.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A8Acty",
                    A8ActY.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A8Actz",
                    A8ActZ.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A8ActSum",
                    A8ActSum.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A8Expx",
                    A8ExpX.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A8Expy",
                    A8ExpY.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A8Expz",
                    A8ExpZ.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A8ExpSum",
                    A8ExpSum.FromSpecifiedUnits(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "PESum", PE_Sum);
            }
            else
            {
                sb.AppendFormat("\"FinishTime\":{0},\n",
                    RunTimeSeconds + (MeasStartTime - SlmConstants.Epoch).TotalSeconds);
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AeqX",
                    summary.rms[0].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AeqY",
                    summary.rms[1].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AeqZ",
                    summary.rms[2].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AeqSum",
                    summary.rms[3].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AmpX",
                    summary.peak[0].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AmpY",
                    summary.peak[1].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AmpZ",
                    summary.peak[2].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AmpSum",
                    summary.peak[3].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "VdvSum",
                    summary.vdv[3].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AminX",
                    summary.min[0].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AminY",
                    summary.min[1].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AminZ",
                    summary.min[2].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AminSum",
                    summary.min[3].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AmaxX",
                    summary.max[0].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AmaxY",
                    summary.max[1].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AmaxZ",
                    summary.max[2].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "AmaxSum",
                    summary.max[3].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "CFmpx",
                    summary.cfmp[0].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "CFmpy",
                    summary.cfmp[1].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "CFmpz",
                    summary.cfmp[2].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "CFmpSum",
                    summary.cfmp[3].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1},\n", "OverUnder", OverUnder.ToString().PadLeft(3, ' '));
                sb.AppendFormat("\"{0}\":{1},\n", "OverUnderTimeX", OverUnderTimeX.ToString().PadLeft(10, ' '));
                sb.AppendFormat("\"{0}\":{1},\n", "OverUnderTimeY", OverUnderTimeY.ToString().PadLeft(10, ' '));
                sb.AppendFormat("\"{0}\":{1},\n", "OverUnderTimeZ", OverUnderTimeZ.ToString().PadLeft(10, ' '));
                sb.AppendFormat("\"{0}\":{1},\n", "OverUnderOccurancesX",
                    OverUnderOccurancesX.ToString().PadLeft(10, ' '));
                sb.AppendFormat("\"{0}\":{1},\n", "OverUnderOccurancesY",
                    OverUnderOccurancesY.ToString().PadLeft(10, ' '));
                sb.AppendFormat("\"{0}\":{1},\n", "OverUnderOccurancesZ",
                    OverUnderOccurancesZ.ToString().PadLeft(10, ' '));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "VdvX",
                    summary.vdv[0].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "VdvY",
                    summary.vdv[1].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "VdvZ",
                    summary.vdv[2].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A1x",
                    summary.a1[0].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A1y",
                    summary.a1[1].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A1z",
                    summary.a1[2].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A1Sum",
                    summary.a1[3].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A2x",
                    summary.a2[0].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A2y",
                    summary.a2[1].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A2z",
                    summary.a2[2].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A2Sum",
                    summary.a2[3].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A4x",
                    summary.a4[0].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A4y",
                    summary.a4[1].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A4z",
                    summary.a4[2].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A4Sum",
                    summary.a4[3].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A8x",
                    summary.a8[0].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A8y",
                    summary.a8[1].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A8z",
                    summary.a8[2].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A8Sum",
                    summary.a8[3].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A8Actx",
                    summary.a8Act[0].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A8Acty",
                    summary.a8Act[1].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A8Actz",
                    summary.a8Act[2].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A8ActSum",
                    summary.a8Act[3].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A8Expx",
                    summary.a8Exp[0].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A8Expy",
                    summary.a8Exp[1].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A8Expz",
                    summary.a8Exp[2].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "A8ExpSum",
                    summary.a8Exp[3].FromSpecifiedUnitsToMpS2(SelectedUnits, dBReference, Integration));
                sb.AppendFormat("\"{0}\":{1:0.000000e+00},\n", "PESum", summary.points);
            }
            // Every summary line ends with ",\n", so the character two from the end is the last
            // comma. Replacing it with '}' closes the Summary object without a trailing comma.
            sb.Replace(',', '}', sb.Length - 2, 1);
            return sb.ToString();
        }

        /// <summary>
        /// Saves the specified record to a stream in JSON format.
        /// </summary>
        /// <param name="output">The output.</param>
        /// <param name="exportOBA">if set to <c>true</c> [export oba].</param>
        public void SaveToStream(StreamWriter output, bool exportOBA = true, int start = 0, int end = Int32.MaxValue, SummaryData summary = null)
        {
            // The thread culture is forced to en-us so that every number written into the JSON
            // uses '.' as the decimal separator. It is put back at the end of the method.
            CultureInfo original = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("en-us");
            // A negative end, or one past the sample count, is clamped to the count. This makes
            // the default Int32.MaxValue mean "to the end". start is not checked.
            if (end < 0 || end > HVMSampleData.Count)
            {
                end = HVMSampleData.Count;
            }
            if (output != null)
            {
                output.Write('{');
                output.Write(GetHeader());

                // JSON variant of TimeHistory table
                StringBuilder sb = new StringBuilder();
                sb.Append("\"TimeHistory\": [\n");
                for (int i = start; i < end; i++)
                {
                    // Buffered text is written out every 1000 samples, so a long time history
                    // never builds up in one StringBuilder.
                    if (i % 1000 == 0 && i > 0) // Flush buffer every 1000 records
                    {
                        output.Write(sb.ToString());
                        sb.Clear();
                    }
                    HVMSampleData[i].ToJson(sb, SelectedUnits, dBReference, Integration);
                    // Each sample is followed by "\n,", so the text after the last sample ends in
                    // "...\n,".
                    sb.Append("\n,");
                }
                // This puts ']' before the final comma, turning the trailing "\n," into "\n],".
                // That closes the array and leaves the comma that separates it from "EditBands";
                // with no samples the comma is added here.
                if (start >= end) sb.Append(',');
                sb.Insert(sb.Length - 1, ']'); // Slip ],\n between extra comma
                sb.Append('\n');
                output.Write(sb.ToString());
                sb.Clear();
                
                // The edit bands, notes and summary go out after the time history, and they must
                // stay in that order. The summary is the only section that does not end with a
                // comma, so it has to be last before the closing '}'.
                output.Write(GetEditBands(start, end));

                output.Write(GetNotes(start, end));

                output.Write(GetSummary(summary));

                output.Write('}');
                output.Flush();
            }
            Thread.CurrentThread.CurrentCulture = original;
        }

        /// <summary>
        /// Gets the gain factor based on the axis gain.
        /// </summary>
        /// <param name="gain">The gain.</param>
        /// <returns></returns>
        private double GetGainFactor(AxisGain gain)
        {
            // The factors are the linear equivalents of the dB gain steps: 20 dB gives 10, 40 dB
            // gives 100 and 60 dB gives 1000. G0 and any unlisted value fall to 1.
            double result = 1.0;
            switch (gain)
            {
                case AxisGain.G20:
                    result = 10;
                    break;
                case AxisGain.G40:
                    result = 100;
                    break;
                case AxisGain.G60:
                    result = 1000;
                    break;
                default:
                    result = 1.0;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Escapes text for use inside a JSON string literal.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <returns></returns>
        private static string EscapeJson(string text)
        {
            StringBuilder sb = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ')
                            sb.Append("\\u" + ((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else
                            sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Checks the H1 data for overloads.
        /// </summary>
        /// <param name="sample">The sample.</param>
        /// <returns></returns>
        public bool LimitRmsAndPeak(H1IntervalData sample)
        {
            // Each check compares against the threshold plus 10 dB. When OverloadThreshold is NaN,
            // no check passes and the sample is never flagged.
            bool Limited = false;

            // This is just a warning, the axes with overloads have been marked as don't use, we don't need to calc the sums
            if (sample.RmsX > OverloadThreshold + 10.0)
            {
                // Only the per-axis RMS checks mark the sample and set bits in OverUnder. The sum
                // and peak checks affect only the return value.
                sample.OverloadX = true;
                // Bits are OR'd into OverUnder, so they build up across samples and are never
                // cleared here.
                OverUnder |= 1;
                Limited = true;
            }
            if (sample.RmsY > OverloadThreshold + 10.0)
            {
                sample.OverloadY = true;
                OverUnder |= 2;
                Limited = true;
            }
            if (sample.RmsZ > OverloadThreshold + 10.0)
            {
                sample.OverloadZ = true;
                OverUnder |= 4;
                Limited = true;
            }
            if (sample.RmsSum > OverloadThreshold + 10.0)
                Limited = true;
            if (sample.PeakX > OverloadThreshold + 10.0)
                Limited = true;
            if (sample.PeakY > OverloadThreshold + 10.0)
                Limited = true;
            if (sample.PeakZ > OverloadThreshold + 10.0)
                Limited = true;
            if (sample.PeakSum > OverloadThreshold + 10.0)
                Limited = true;
            return Limited;
        } // limit_rms_and_peak()

        /// <summary>
        /// Serializes the specified ar.
        /// </summary>
        /// <param name="ar">The ar.</param>
        public void Serialize(IArchive ar)
        {
            // Only an MfcArchive is forwarded to the typed overload. Any other archive is ignored
            // without error.
            MfcArchive mfcAr = ar as MfcArchive;
            if (mfcAr != null)
            {
                Serialize(mfcAr);
            }
        } // Serialize()

        /// <summary>
        /// Serializes the specified ar.
        /// </summary>
        /// <param name="ar">The ar.</param>
        public void Serialize(MfcArchive ar)
        {
        } // Serialize()
    } // class HVM data
}
