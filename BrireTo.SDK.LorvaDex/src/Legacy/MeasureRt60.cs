/*
 * Holds one RT60 measurement loaded from a legacy archive and serves it per frequency band for
 * display. Serialize reads the base fields, a few header values, and a type-tagged blob that fills
 * either the sample record or the average record. It then reads per-band time data and builds a
 * backward running sum for each band. GetData, GetDataAsString and GetQualityIndicator read
 * whichever record Rt60.recType selects. On first use they fill the derived rows through
 * SetQualityIndicators, guarded by QualityIndicatorsSet. MaxBins bounds every per-band accessor,
 * and storing to an archive throws.
 */
using System;
using BrireTo.SDK.LorvaDex.Archive;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
namespace BrireTo.SDK.LorvaDex.Legacy;

/// <summary>
/// Rt60 schema 1 didn't have playback records
/// Rt60 schema 2 subschema 0 didn't have averages
/// Rt60 schema 2 subschema 1 didn't have by time average or calculation lines 
/// </summary>
[Serializable]
public class MeasureRt60 : MeasureBase
{
    /// <summary>
    /// Per-band time series and limit points; its arrays are allocated only by InitByTimeAverage,
    /// and the accessors that use it check ByTimeAverageInitialized first.
    /// </summary>
    private Rt60ByTime_t _rt60ByTime;
    /// <summary>
    /// Holds both the single-decay record (stSpl) and the average record (stAvg); recType decides
    /// which one the per-band accessors read.
    /// </summary>
    public Rt60Record_t Rt60;
    /// <summary>
    /// Holds the backward running sums Serialize builds per band, plus six-value regression arrays
    /// that this class allocates but never fills.
    /// </summary>
    private Rt60CalcLines_t _rt60CalcLines;
    public Rt60ByTime_t Rt60ByTime
    {
        get => _rt60ByTime;
        set => _rt60ByTime = value;
    }
    public Rt60CalcLines_t Rt60CalcLines
    {
        get => _rt60CalcLines;
        set => _rt60CalcLines = value;
    }
    /// <summary>
    /// Read from the archive as a ushort.
    /// </summary>
    public ushort Position { get; set; }
    /// <summary>
    /// Number of time samples per band in the by-time data; it sizes the arrays built by
    /// InitByTimeAverage and bounds GetSampleTime and GetSampleData.
    /// </summary>
    public int SampleCount { get; set; }
    /// <summary>
    /// Position column names read from files older than sub-schema 2.
    /// </summary>
    public string[] PositionColumn { get; set; }
    /// <summary>
    /// Exclusive upper bound on the band index every per-band accessor accepts; 0 makes them all
    /// return their invalid or default value.
    /// </summary>
    public int MaxBins { get; private set; }
    /// <summary>
    /// When false, the next GetData or GetQualityIndicator call recomputes the derived rows through
    /// SetQualityIndicators.
    /// </summary>
    public bool QualityIndicatorsSet { get; set; }
    /// <summary>
    /// Set by InitByTimeAverage; GetSampleData, GetDataPoint and the by-time part of Serialize do
    /// nothing without it.
    /// </summary>
    public bool ByTimeAverageInitialized { get; set; }

    /// <summary>
    /// Constructor
    /// </summary>
    public MeasureRt60()
    {
        // Each record gets 17 rows of ThirdOctaveBins floats up front, so Serialize can copy full
        // rows into them; rows are indexed by (int)Rt60RecType.
        Rt60 = new Rt60Record_t();
        Rt60.stAvg.stSam.data = new Rt60SampleData_t[17];
        for (int i = 0; i < 17; i++)
        {
            Rt60.stAvg.stSam.data[i].sample = new float[SlmConstants.ThirdOctaveBins];
        }
        // Sized to MaxDecaysPerPosition, the same bound GetDecaysPerPosition and
        // UpdateDecaysPerPosition check against.
        Rt60.stAvg.decaysPerPosition = new byte[SlmConstants.MaxDecaysPerPosition];
        Rt60.stSpl.stSam.data = new Rt60SampleData_t[17];
        for (int i = 0; i < 17; i++)
        {
            Rt60.stSpl.stSam.data[i].sample = new float[SlmConstants.ThirdOctaveBins];
        }
        // Only the sample record has per-band limit points; Serialize fills them for type-1 blobs.
        Rt60.stSpl.stLim = new Rt60DataLimits_t[SlmConstants.ThirdOctaveBins];

        // initialize structs that aren't used in the current version 
        // but need to be initialized in case they are in a future read in
        _rt60ByTime = new Rt60ByTime_t();
        _rt60CalcLines = new Rt60CalcLines_t();
    }

    /// <summary>
    /// Recomputes MaxBins from the inherited Bandwidth and replaces any band count Serialize read.
    /// </summary>
    public void SetMaxBins()
    {
        SetMaxBins((Rt60Bandwidth)Bandwidth);
    }

    /// <summary>
    /// sets maximum number of available bins based on bandwidth
    /// </summary>
    /// <param name="bandwidth"></param>
    private void SetMaxBins(Rt60Bandwidth bandwidth)
    {
        // ThirdOctave and Both give the third-octave count; Off or any unlisted value gives 0,
        // which disables every per-band accessor.
        switch (bandwidth)
        {
            case Rt60Bandwidth.ThirdOctave:
            case Rt60Bandwidth.Both:
                MaxBins = SlmConstants.ThirdOctaveBins;
                break;
            case Rt60Bandwidth.FullOctave:
                MaxBins = SlmConstants.FullOctaveBins;
                break;
            case Rt60Bandwidth.Off:
            default:
                MaxBins = 0;
                break;
        }
    }

    /// <summary>
    /// Returns data as float
    /// </summary>
    /// <param name="id">Record type</param>
    /// <param name="bin">Frequency band</param>
    /// <param name="method">Measurement Method</param>
    public float GetData(Rt60RecType id, int bin, Rt60Method method)
    {
        // Bins out of range return InvalidVal without touching the data.
        float returnVal = SlmConstants.InvalidVal;
        float rawData = 0;
        Rt60Sample_t Sample = Rt60.stSpl.stSam;

        // The derived rows (Freq, BtT20/BtT30, CoT20/CoT30) exist only after SetQualityIndicators
        // has written them, so it runs here once, before any read.
        if (!QualityIndicatorsSet)
        {
            SetQualityIndicators(method);
        }

        MeasureSubType recType = Rt60.recType;
        // Average records read stAvg; Sample and any other record type read stSpl.
        switch (recType)
        {
            case MeasureSubType.Average:
                Sample = Rt60.stAvg.stSam;
                break;
            case MeasureSubType.Sample:
            default:
                Sample = Rt60.stSpl.stSam;
                break;
        }

        if (bin >= 0 && bin < MaxBins)
        {
            // The row is chosen by (int)id and the column by bin.
            rawData = Sample.data[(int)id].sample[bin];
            // Level rows are stored raw and converted to decibels here; every other row is
            // returned as stored, including the frequency value written by SetQualityIndicators.
            switch (id)
            {
                case Rt60RecType.Leq:
                case Rt60RecType.Lmax:
                case Rt60RecType.Lbk:
                    returnVal = SlmConvert.ToDecibels(rawData);
                    break;
                case Rt60RecType.Freq:
                case Rt60RecType.T20:
                case Rt60RecType.T30:
                case Rt60RecType.Edt:
                case Rt60RecType.BtT20:
                case Rt60RecType.BtT30:
                case Rt60RecType.BkT20:
                case Rt60RecType.BkT30:
                case Rt60RecType.CoT20:
                case Rt60RecType.CoT30:
                case Rt60RecType.CuT20:
                case Rt60RecType.CuT30:
                case Rt60RecType.SdT20:
                case Rt60RecType.SdT30:
                default:
                    returnVal = rawData;
                    break;
            }
        }
        return returnVal;
    }

    /// <summary>
    /// Returns an empty string for a bin out of range or an invalid value; otherwise it formats the
    /// GetData result with the column's format string.
    /// </summary>
    public string GetDataAsString(Rt60RecType id, int bin, Rt60Method method)
    {
        string buf = "";

        // GetData also runs the quality-indicator computation if it has not yet run.
        float rawData = GetData(id, bin, method);

        if (bin >= 0 && bin < MaxBins)
        {
            // The column's format id decides both the format string and whether the value is
            // rescaled below.
            FormatType fmt = SlmConstants.GetRt60ColumnInfo(id).fmtId;
            string tmpFmt = LDCore.GetFormatString(fmt);

            switch (id)
            {
                // The frequency column shows a band label built from Bandwidth, not the stored
                // number.
                case Rt60RecType.Freq:
                    buf = SlmConstants.GetObaFrequencyLabel((ObaBandwidth)Bandwidth, bin, LabelFormat.WithHz);
                    break;
                case Rt60RecType.Leq:
                case Rt60RecType.Lmax:
                case Rt60RecType.Lbk:
                    if (rawData > SlmConstants.InvalidVal)
                    {
                        buf = string.Format(tmpFmt, rawData);
                    }
                    break;
                case Rt60RecType.T20:
                case Rt60RecType.T30:
                case Rt60RecType.Edt:
                    // With the Fms format the value is multiplied by 1000; for example, 0.85
                    // becomes 850 before formatting.
                    if (FormatType.Fms == fmt)
                    {
                        rawData *= 1000f;
                    }
                    // A zero decay time is left blank, as is an invalid one.
                    if (rawData > SlmConstants.InvalidVal && rawData != 0.0f)
                    {
                        buf = string.Format(tmpFmt, rawData);
                    }
                    break;
                case Rt60RecType.BtT20:
                case Rt60RecType.BtT30:
                    if (rawData > SlmConstants.InvalidVal && rawData != 0.0f)
                    {
                        buf = string.Format(tmpFmt, rawData);
                    }
                    break;
                case Rt60RecType.CoT20:
                case Rt60RecType.CoT30:
                    // Permil formatting scales by 1000; for example, 0.004 becomes 4.
                    if (FormatType.Permil == fmt)
                    {
                        rawData *= 1000f;
                    }
                    if (rawData > SlmConstants.InvalidVal)
                    {
                        buf = string.Format(tmpFmt, rawData);
                    }
                    break;
                case Rt60RecType.CuT20:
                case Rt60RecType.SdT20:
                case Rt60RecType.CuT30:
                case Rt60RecType.SdT30:
                    // Percent formatting scales by 100; for example, 0.07 becomes 7.
                    if (FormatType.Percent == fmt)
                    {
                        rawData *= 100.0f;
                    }
                    if (rawData > SlmConstants.InvalidVal)
                    {
                        buf = string.Format(tmpFmt, rawData);
                    }
                    break;
                default:
                    if (rawData > SlmConstants.InvalidVal)
                    {
                        buf = string.Format(tmpFmt, rawData);
                    }
                    break;
            }
        }
        return buf;
    }

    /// <summary>
    /// Sets the Quality indicator values
    /// </summary>
    /// <param name="method">Method of measurement</param>
    public void SetQualityIndicators(Rt60Method method)
    {
        float leq = SlmConstants.InvalidVal;
        float lmax = SlmConstants.InvalidVal;
        float lbk = SlmConstants.InvalidVal;

        // FullOctave uses the full-octave filter table; ThirdOctave, Both and Off keep the
        // third-octave table.
        var filters = SlmConstants.ThirdOctaveFilters;
        var bw = (ObaBandwidth)Bandwidth;
        switch (bw)
        {
            case ObaBandwidth.FullOctave:
                filters = SlmConstants.FullOctaveFilters;
                break;
            case ObaBandwidth.ThirdOctave:
            case ObaBandwidth.Both:
                filters = SlmConstants.ThirdOctaveFilters;
                break;
            case ObaBandwidth.Off:
                break;
        }

        // Writes go into the record recType selects, the same one the accessors later read.
        Rt60Sample_t Sample = Rt60.stSpl.stSam;
        MeasureSubType recType = Rt60.recType;
        switch (recType)
        {
            case MeasureSubType.Average:
                Sample = Rt60.stAvg.stSam;
                break;
            case MeasureSubType.Sample:
            default:
                Sample = Rt60.stSpl.stSam;
                break;
        }

        // Only bands below MaxBins are written; later bands keep whatever they held.
        for (int i = 0; i < MaxBins; i++)
        {
            // The Freq row gets the band's frequency value, which GetData later returns unchanged.
            Sample.data[(int)Rt60RecType.Freq].sample[i] = SlmConstants.GetObaFrequencyValue(bw, i);
            // BtT20 and BtT30 are the band's filterBand factor times the BkT20 or BkT30 value; for
            // example, a factor of 2 and a value of 25 give 50.
            Sample.data[(int)Rt60RecType.BtT20].sample[i] = filters[i].filterBand * Sample.data[(int)Rt60RecType.BkT20].sample[i];
            Sample.data[(int)Rt60RecType.BtT30].sample[i] = filters[i].filterBand * Sample.data[(int)Rt60RecType.BkT30].sample[i];

            // Levels are converted to decibels before subtracting, so the differences below are in
            // dB.
            leq = SlmConvert.ToDecibels(Sample.data[(int)Rt60RecType.Leq].sample[i]);
            lmax = SlmConvert.ToDecibels(Sample.data[(int)Rt60RecType.Lmax].sample[i]);
            lbk = SlmConvert.ToDecibels(Sample.data[(int)Rt60RecType.Lbk].sample[i]);

            // Impulse measurements use Lmax minus Lbk and other methods use Leq minus Lbk; for
            // example, Lmax 90 dB and Lbk 40 dB give 50. CoT20 and CoT30 always get the same
            // value.
            Sample.data[(int)Rt60RecType.CoT20].sample[i] = (Rt60Method.Impulse == method ? (lmax - lbk) : (leq - lbk));
            Sample.data[(int)Rt60RecType.CoT30].sample[i] = (Rt60Method.Impulse == method ? (lmax - lbk) : (leq - lbk));
        }

        // Set only after the loop; Serialize clears it again, so a freshly read record is
        // recomputed.
        QualityIndicatorsSet = true;
    }

    /// <summary>
    /// Gets the quality indicator for display
    /// </summary>
    /// <param name="id">record type</param>
    /// <param name="bin">band to return</param>
    /// <param name="method">Method of measurement</param>
    /// <return>Rt60QualityIndicator</return>
    public Rt60QualityIndicator GetQualityIndicator(Rt60RecType id, int bin, Rt60Method method)
    {
        // Green is returned for bins out of range and for rows that have no rule below.
        var retVal = Rt60QualityIndicator.Green;
        Rt60Sample_t Sample = Rt60.stSpl.stSam;

        // The BtT and CoT rows tested below are derived rows, so they are computed first if
        // needed.
        if (!QualityIndicatorsSet)
        {
            SetQualityIndicators(method);
        }

        MeasureSubType recType = Rt60.recType;
        switch (recType)
        {
            case MeasureSubType.Average:
                Sample = Rt60.stAvg.stSam;
                break;
            case MeasureSubType.Sample:
            default:
                Sample = Rt60.stSpl.stSam;
                break;
        }

        if (bin >= 0 && bin < MaxBins)
        {
            // The raw stored value is compared here, not the decibel form GetData returns.
            float rawData = Sample.data[(int)id].sample[bin];
            switch (id)
            {
                case Rt60RecType.BtT20:
                case Rt60RecType.BtT30:
                    // Bt rows pass only when strictly above BtLowLimit; an equal value is Red.
                    retVal = (rawData > SlmConstants.BtLowLimit) ? Rt60QualityIndicator.Green : Rt60QualityIndicator.Red;
                    break;
                case Rt60RecType.BkT20:
                    // BkT20 and BkT30 each use their own low limit, and strict greater-than is
                    // needed for Green.
                    retVal = (rawData > SlmConstants.T20BkLowLimitdB) ? Rt60QualityIndicator.Green : Rt60QualityIndicator.Red;
                    break;
                case Rt60RecType.BkT30:
                    retVal = (rawData > SlmConstants.T30BkLowLimitdB) ? Rt60QualityIndicator.Green : Rt60QualityIndicator.Red;
                    break;
                case Rt60RecType.CoT20:
                case Rt60RecType.CoT30:
                    // A negative value is Red, above Permil10Raw is Red, above Permil05Raw is
                    // Yellow, and anything else is Green.
                    retVal = (rawData < 0) ? Rt60QualityIndicator.Red : rawData > SlmConstants.Permil10Raw ? Rt60QualityIndicator.Red : rawData > SlmConstants.Permil05Raw ? Rt60QualityIndicator.Yellow : Rt60QualityIndicator.Green;
                    break;
                case Rt60RecType.CuT20:
                case Rt60RecType.CuT30:
                    // A negative Cu value is Yellow only when its magnitude is below Percent05,
                    // otherwise Red; positive values use Percent10 for Red and Percent05 for
                    // Yellow, as the Sd rows do.
                    if (rawData < 0)
                    {
                        retVal = (Math.Abs(rawData) < SlmConstants.Percent05) ? Rt60QualityIndicator.Yellow : Rt60QualityIndicator.Red;
                    }
                    else
                    {
                        retVal = (rawData > SlmConstants.Percent10) ? Rt60QualityIndicator.Red : (rawData > SlmConstants.Percent05) ? Rt60QualityIndicator.Yellow : Rt60QualityIndicator.Green;
                    }
                    break;
                case Rt60RecType.SdT20:
                case Rt60RecType.SdT30:
                    // A negative value is Red, above Percent10 is Red, above Percent05 is Yellow,
                    // and anything else is Green.
                    retVal = (rawData < 0) ? Rt60QualityIndicator.Red : rawData > SlmConstants.Percent10 ? Rt60QualityIndicator.Red : rawData > SlmConstants.Percent05 ? Rt60QualityIndicator.Yellow : Rt60QualityIndicator.Green;
                    break;
                default:
                    break;
            }
        }
        return retVal;
    }

    /// <summary>
    /// Returns the number of decays per position for display in the Rt60 Averages grid
    /// </summary>
    /// <param name="ndx">Position index</param>
    public int GetDecaysPerPosition(int ndx)
    {
        // Indexes outside 0 to MaxDecaysPerPosition-1 return 0.
        int returnVal = 0;
        if (ndx >= 0 && ndx < SlmConstants.MaxDecaysPerPosition)
        {
            returnVal = Rt60.stAvg.decaysPerPosition[ndx];
        }
        return returnVal;
    }

    /// <summary>
    /// Increments the decays per position used in the RT60 Averages grid
    /// </summary>
    /// <param name="ndx">Index of position to update</param>
    /// <param name="mod">Value to add</param>
    public int UpdateDecaysPerPosition(int ndx, byte mod)
    {
        int returnVal = 0;
        if (ndx >= 0 && ndx < SlmConstants.MaxDecaysPerPosition)
        {
            // The add is skipped when the total would pass 255, so the byte never wraps; for
            // example, 250 plus 10 is refused and 250 is returned.
            if ((Rt60.stAvg.decaysPerPosition[ndx] + mod) < 256)
            {
                Rt60.stAvg.decaysPerPosition[ndx] += mod;
            }
            // Returns the stored count after any add, or 0 for a bad index.
            returnVal = Rt60.stAvg.decaysPerPosition[ndx];
        }
        return returnVal;
    }

    /// <summary>
    /// Returns the sample period according to the Rt60SamplePeriod
    /// </summary>
    /// <param name="period">Rt60SamplePeriod</param>
    public float GetSamplePeriod(Rt60SamplePeriod period)
    {
        // The period is looked up in Rt60PeriodLookup by the enum's integer value.
        return SlmConstants.GetGenericFloatValue(SlmConstants.Rt60PeriodLookup, (int)period);
    }

    /// <summary>
    /// Returns the sample period according to the Rt60SamplePeriod
    /// </summary>
    /// <param name="period">Rt60SamplePeriod</param>
    /// <param name="addUnits">Whether to add the units (ms) to the string</param>
    public string GetSamplePeriodString(Rt60SamplePeriod period, bool addUnits = true)
    {
        // addUnits is passed on to the lookup and, when true, "ms" is also appended here.
        string returnVal = SlmConstants.GetGenericStringValue(SlmConstants.Rt60PeriodLookup, (int)period, addUnits);
        if (addUnits)
        {
            returnVal += "ms";
        }
        return returnVal;
    }

    /// <summary>
    /// Returns the time of the data in ms
    /// </summary>
    /// <param name="period">Rt60SamplePeriod</param>
    /// <param name="ndx">Sample index</param>
    public float GetSampleTime(Rt60SamplePeriod period, int ndx)
    {
        float retVal = SlmConstants.InvalidVal;
        // The time is index times period; for example, index 4 with a period of 10 gives 40.
        // Indexes outside the sample count give InvalidVal.
        if (ndx >= 0 && ndx < SampleCount)
        {
            retVal = (float)(ndx * GetSamplePeriod(period));
        }
        return retVal;
    }

    /// <summary>
    /// Returns the sample data
    /// </summary>
    /// <param name="ndx">Sample index</param>
    /// <param name="bin">Frequency index</param>
    public float GetSampleData(int ndx, int bin)
    {
        float retVal = SlmConstants.InvalidVal;
        // Initialization, sample index and band index must all be valid, or InvalidVal is
        // returned; stored by-time values are converted to decibels.
        if (ByTimeAverageInitialized && ndx >= 0 && ndx < SampleCount && bin >= 0 && bin < MaxBins)
        {
            retVal = SlmConvert.ToDecibels(Rt60ByTime.freq[bin].sample[ndx]);
        }
        return retVal;
    }

    /// <summary>
    /// Returns 20 or 30 dB point
    /// </summary>
    /// <param name="id">Rt60DataPoint</param>
    /// <param name="bin">Frequency index</param>
    public int GetDataPoint(Rt60DataPoint id, int bin)
    {
        int returnVal = 0;
        // Returns 0 when the by-time data is not initialized, the bin is out of range, or the id
        // is none of the four points.
        if (ByTimeAverageInitialized && bin >= 0 && bin < MaxBins)
        {
            switch (id)
            {
                case Rt60DataPoint.Start:
                    returnVal = Rt60ByTime.stLim[bin].startPoint;
                    break;
                case Rt60DataPoint.P20dB:
                    returnVal = Rt60ByTime.stLim[bin].twentydBPoint;
                    break;
                case Rt60DataPoint.P30dB:
                    returnVal = Rt60ByTime.stLim[bin].thirtydBPoint;
                    break;
                case Rt60DataPoint.Stop:
                    returnVal = Rt60ByTime.stLim[bin].stopPoint;
                    break;
                default:
                    break;
            }
        }
        return returnVal;
    }

    /// <summary>
    /// Initialize variables required for reading by time averages
    /// </summary>
    public void InitByTimeAverage()
    {
        // Both counts must be positive; otherwise nothing is allocated and
        // ByTimeAverageInitialized keeps its old value. It must run after MaxBins and SampleCount
        // are set, as Serialize does.
        if (MaxBins > 0 && SampleCount > 0)
        {
            // Any earlier arrays are replaced, so by-time data read before is discarded and the
            // new arrays start at zero.
            _rt60ByTime.freq = new Rt60TimeSample_t[MaxBins];
            _rt60ByTime.stLim = new Rt60DataLimits_t[MaxBins];
            _rt60CalcLines.regressionLineByFreq = new Rt60TimeSample_t[MaxBins];
            _rt60CalcLines.schroederByFreq = new Rt60TimeSample_t[MaxBins];
            for (int i = 0; i < MaxBins; i++)
            {

                _rt60ByTime.freq[i].sample = new float[SampleCount];
                _rt60CalcLines.schroederByFreq[i].sample = new float[SampleCount];
                // Each regression line holds six floats, whatever the SampleCount.
                _rt60CalcLines.regressionLineByFreq[i].sample = new float[6];
            }
            ByTimeAverageInitialized = true;
        }
    }

    /// <summary>
    /// For reading and writing the archive
    /// </summary>
    public override void Serialize(IArchive ar)
    {
        // Only MfcArchive is handled; any other archive type is ignored.
        if (ar is MfcArchive x)
        {
            Serialize(x);
        }
    }
    public override void Serialize(MfcArchive ar)
    {
        // The base fields come first in the stream, so they must be read before anything below,
        // and each later read must follow the stream order exactly.
        base.Serialize(ar);

        // Serialize not currently supported
        if (ar.IsStoring())
        {
            throw new NotImplementedException();
        }

        // Variables and constants
        int size = 0;
        bool qiSet = false;
        ushort uint16 = 0;
        float floatVal = 0f;
        string tag = string.Empty;

        // Quality indicators
        ar.BaseRead(out qiSet);
        // The stored flag is applied here but replaced by false at the end of Serialize.
        QualityIndicatorsSet = qiSet;
        // The band count must lie between 0 and ThirdOctaveBins, because it bounds indexing into
        // arrays of that size.
        ar.Read(out size);
        if (size < 0 || size > SlmConstants.ThirdOctaveBins)
        {
            throw new System.IO.InvalidDataException("Invalid RT60 band count.");
        }
        // MaxBins comes from the file here, not from Bandwidth.
        MaxBins = size;

        // schema >= 1
        ar.Read(out size);
        // The int just read only advances the stream. Older subschemas carry extra fields: below
        // 2, one name per position column; below 3, one more string that is read and dropped.
        if (SubSchema < 2)
        {
            PositionColumn = new string[SlmConstants.MaxDecaysPerPosition];
            for (int col = 0; col < SlmConstants.MaxDecaysPerPosition; col++)
            {
                ar.Read(out tag);
                PositionColumn[col] = tag;
            }
        }

        if (SubSchema < 3)
        {
            ar.Read(out tag);
        }

        // schema >= 2
        ar.Read(out size);
        // SampleCount is taken as read; a zero or negative value makes InitByTimeAverage skip, and
        // then no by-time data is read.
        SampleCount = size;
        ar.Read(out uint16);
        Position = uint16;
        ar.Read(out size);
        // The record type is stored as an int and selects which record the accessors use.
        Rt60.recType = (MeasureSubType)size;

        ar.Read(out size);
        // The blob is length-prefixed; its first four bytes are a type tag, and the struct follows
        // right after.
        int dataSize = size;
        byte[] blob = new byte[dataSize];
        ar.Read(out blob, dataSize);
        // At least the four-byte tag must be present.
        if (blob == null || blob.Length < sizeof(int))
        {
            throw new System.IO.InvalidDataException("Invalid RT60 record.");
        }
        int type = BitConverter.ToInt32(blob, 0);
        // Tag 1 fills the sample record and its limits, tag 2 fills the average record, and any
        // other tag leaves both records as they were.
        switch (type)
        {
            case 1: // Rt60Rec_t::Rt60SampleLimits_t
                SerializedRt60SampleLimits_t limits = new SerializedRt60SampleLimits_t();
                // The rest of the blob must hold the whole marshalled struct before it is
                // converted from offset sizeof(int).
                int blobSize = System.Runtime.InteropServices.Marshal.SizeOf(limits);
                if (blob.Length - sizeof(int) < blobSize)
                {
                    throw new System.IO.InvalidDataException("Invalid RT60 record.");
                }
                limits = TaldeFen.ByteArrayToStruct<SerializedRt60SampleLimits_t>(blob, sizeof(int));
                Rt60.stSpl.stSam.includeInAvg = limits.stSam.includeInAvg;
                Rt60.stSpl.stSam.position = limits.stSam.position;

                // rows are stored in the legacy row order
                Array.Copy(limits.stSam.data[1].sample, Rt60.stSpl.stSam.data[(int)Rt60RecType.Leq].sample, SlmConstants.ThirdOctaveBins);
                // Stored rows map to Rt60RecType rows as follows: 1 to Leq, 2 to Lmax, 3 to Lbk,
                // 15 to Edt, 4 to BkT20, 9 to BkT30, 7 to CuT20, 12 to CuT30, 8 to T20 and 13 to
                // T30, while 14 feeds both SdT20 and SdT30. Freq, Bt and Co rows are not copied;
                // SetQualityIndicators derives them.
                Array.Copy(limits.stSam.data[2].sample, Rt60.stSpl.stSam.data[(int)Rt60RecType.Lmax].sample, SlmConstants.ThirdOctaveBins);
                Array.Copy(limits.stSam.data[3].sample, Rt60.stSpl.stSam.data[(int)Rt60RecType.Lbk].sample, SlmConstants.ThirdOctaveBins);
                Array.Copy(limits.stSam.data[15].sample, Rt60.stSpl.stSam.data[(int)Rt60RecType.Edt].sample, SlmConstants.ThirdOctaveBins);
                Array.Copy(limits.stSam.data[4].sample, Rt60.stSpl.stSam.data[(int)Rt60RecType.BkT20].sample, SlmConstants.ThirdOctaveBins);
                Array.Copy(limits.stSam.data[9].sample, Rt60.stSpl.stSam.data[(int)Rt60RecType.BkT30].sample, SlmConstants.ThirdOctaveBins);
                Array.Copy(limits.stSam.data[14].sample, Rt60.stSpl.stSam.data[(int)Rt60RecType.SdT20].sample, SlmConstants.ThirdOctaveBins);
                Array.Copy(limits.stSam.data[14].sample, Rt60.stSpl.stSam.data[(int)Rt60RecType.SdT30].sample, SlmConstants.ThirdOctaveBins);
                Array.Copy(limits.stSam.data[7].sample, Rt60.stSpl.stSam.data[(int)Rt60RecType.CuT20].sample, SlmConstants.ThirdOctaveBins);
                Array.Copy(limits.stSam.data[12].sample, Rt60.stSpl.stSam.data[(int)Rt60RecType.CuT30].sample, SlmConstants.ThirdOctaveBins);
                Array.Copy(limits.stSam.data[8].sample, Rt60.stSpl.stSam.data[(int)Rt60RecType.T20].sample, SlmConstants.ThirdOctaveBins);
                Array.Copy(limits.stSam.data[13].sample, Rt60.stSpl.stSam.data[(int)Rt60RecType.T30].sample, SlmConstants.ThirdOctaveBins);

                //stSpl.stLim
                for (int bin = 0; bin < SlmConstants.ThirdOctaveBins; bin++)
                {
                    // All ThirdOctaveBins limit entries are copied, whatever MaxBins is.
                    Rt60.stSpl.stLim[bin].startPoint = limits.stLim[bin].startPoint;
                    Rt60.stSpl.stLim[bin].twentydBPoint = limits.stLim[bin].twentydBPoint;
                    Rt60.stSpl.stLim[bin].thirtydBPoint = limits.stLim[bin].thirtydBPoint;
                    Rt60.stSpl.stLim[bin].stopPoint = limits.stLim[bin].stopPoint;
                }
                break;


            case 2: // Rt60Rec_t::Rt60Average_t
                SerializedRt60Average_t average = new SerializedRt60Average_t();
                blobSize = System.Runtime.InteropServices.Marshal.SizeOf(average);
                if (blob.Length - sizeof(int) < blobSize)
                {
                    throw new System.IO.InvalidDataException("Invalid RT60 record.");
                }
                average = TaldeFen.ByteArrayToStruct<SerializedRt60Average_t>(blob, sizeof(int));
                // These header values are overwritten from the inherited counts at the end of
                // Serialize.
                Rt60.stAvg.stHdr.totalCount = average.stHdr.totalCount;
                Rt60.stAvg.stHdr.avgCount = average.stHdr.avgCount;
                Rt60.stAvg.stHdr.freqBands = average.stHdr.freqBands;
                Rt60.stAvg.stHdr.positions = average.stHdr.positions;

                // rows are stored in the legacy row order
                Array.Copy(average.stSam.data[1].sample, Rt60.stAvg.stSam.data[(int)Rt60RecType.Leq].sample, SlmConstants.ThirdOctaveBins);
                // Uses the same row mapping as the sample case above.
                Array.Copy(average.stSam.data[2].sample, Rt60.stAvg.stSam.data[(int)Rt60RecType.Lmax].sample, SlmConstants.ThirdOctaveBins);
                Array.Copy(average.stSam.data[3].sample, Rt60.stAvg.stSam.data[(int)Rt60RecType.Lbk].sample, SlmConstants.ThirdOctaveBins);
                Array.Copy(average.stSam.data[15].sample, Rt60.stAvg.stSam.data[(int)Rt60RecType.Edt].sample, SlmConstants.ThirdOctaveBins);
                Array.Copy(average.stSam.data[4].sample, Rt60.stAvg.stSam.data[(int)Rt60RecType.BkT20].sample, SlmConstants.ThirdOctaveBins);
                Array.Copy(average.stSam.data[9].sample, Rt60.stAvg.stSam.data[(int)Rt60RecType.BkT30].sample, SlmConstants.ThirdOctaveBins);
                Array.Copy(average.stSam.data[14].sample, Rt60.stAvg.stSam.data[(int)Rt60RecType.SdT20].sample, SlmConstants.ThirdOctaveBins);
                Array.Copy(average.stSam.data[14].sample, Rt60.stAvg.stSam.data[(int)Rt60RecType.SdT30].sample, SlmConstants.ThirdOctaveBins);
                Array.Copy(average.stSam.data[7].sample, Rt60.stAvg.stSam.data[(int)Rt60RecType.CuT20].sample, SlmConstants.ThirdOctaveBins);
                Array.Copy(average.stSam.data[12].sample, Rt60.stAvg.stSam.data[(int)Rt60RecType.CuT30].sample, SlmConstants.ThirdOctaveBins);
                Array.Copy(average.stSam.data[8].sample, Rt60.stAvg.stSam.data[(int)Rt60RecType.T20].sample, SlmConstants.ThirdOctaveBins);
                Array.Copy(average.stSam.data[13].sample, Rt60.stAvg.stSam.data[(int)Rt60RecType.T30].sample, SlmConstants.ThirdOctaveBins);

                // The decays-per-position counts are copied in full.
                Array.Copy(average.decaysPerPosition, Rt60.stAvg.decaysPerPosition, SlmConstants.MaxDecaysPerPosition);
                break;

            default:
                break;
        }

        // By-time data is read from the stream only if InitByTimeAverage allocated its arrays.
        InitByTimeAverage();
        if (ByTimeAverageInitialized)
        {
            // For each band the stream holds SampleCount floats followed by four ints: the start,
            // 20 dB, 30 dB and stop points.
            for (int bin = 0; bin < MaxBins; bin++)
            {
                // peak ends as the last index holding the smallest value if that value is -10 or
                // lower, and stays 0 when every value is above -10; for example, values -5, -12,
                // -12, -3 give peak 2.
                int peak = 0;
                float max = -10f;
                int i;
                for (i = 0; i < SampleCount; i++)
                {
                    ar.Read(out floatVal);
                    Rt60ByTime.freq[bin].sample[i] = floatVal;
                    if (floatVal < max)
                    {
                        max = floatVal;
                        peak = i;
                    }
                    else if (floatVal == max)
                    {
                        peak = i;
                    }
                }
                ar.Read(out size);
                Rt60ByTime.stLim[bin].startPoint = size;
                ar.Read(out size);
                Rt60ByTime.stLim[bin].twentydBPoint = size;
                ar.Read(out size);
                Rt60ByTime.stLim[bin].thirtydBPoint = size;
                ar.Read(out size);
                Rt60ByTime.stLim[bin].stopPoint = size;

                int k = Rt60ByTime.stLim[bin].stopPoint;
                // The stop point indexes the sample array, so it must lie between 0 and
                // SampleCount-1.
                if (k < 0 || k >= SampleCount)
                {
                    throw new System.IO.InvalidDataException("Invalid RT60 stop point.");
                }
                int j = k;
                float sum = 0f;
               // Sums run backward from the stop point down to peak, each entry holding the sum
               // from itself to the stop point; for example, stop 3 and peak 1 with samples a, b,
               // c, d give entry 3 = d, 2 = c+d, 1 = b+c+d. Nothing is written when peak is past
               // the stop point, and other entries stay 0.
               while(j >= peak)
                {
                    sum += Rt60ByTime.freq[bin].sample[j];
                    Rt60CalcLines.schroederByFreq[bin].sample[j] = sum;
                    j--;
                }
            }
        }

        // The average header is rebuilt from the inherited counts and the band count just read.
        Rt60.stAvg.stHdr.totalCount = TotalCount;
        Rt60.stAvg.stHdr.avgCount = AverageCount;
        Rt60.stAvg.stHdr.freqBands = (uint)MaxBins;
        Rt60.stAvg.stHdr.positions = Positions;
        // Cleared so that the next GetData or GetQualityIndicator call recomputes the derived rows
        // for the record just read.
        QualityIndicatorsSet = false;
    }
}
