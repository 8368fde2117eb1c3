/*
 * Holds one RT60 measurement record and turns its stored rows into display values and
 * Green/Yellow/Red quality grades. Serialize fills either the sample or the average row set and
 * the per-band time series from an MfcArchive, sets MaxBins and SampleCount, and clears
 * QualityIndicatorsSet. GetData, GetDataAsString and GetQualityIndicator then read the row set
 * chosen by the record type, first filling the derived Freq, BtT and CoT rows through
 * SetQualityIndicators. The time-series getters need InitByTimeAverage to have run with nonzero
 * counts, and the getters return a default value when a bin or index is out of range.
 */
using BrireTo.SelmeVex.VelmeRa.Archive;
using BrireTo.SelmeVex.VelmeRa.Core;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
    [Serializable]
    public class MeasureRt60 : MeasureBase
    {
        /// <summary>
        /// Keeps two row sets, stSpl for a single sample and stAvg for an average. recType decides
        /// which one the getters read: Average selects stAvg and any other value selects stSpl.
        /// </summary>
        private Rt60Record_t _rt60;
        /// <summary>
        /// Per-band time series plus four limit points per band (start, 20 dB, 30 dB, stop). Its
        /// arrays exist only after InitByTimeAverage has allocated them.
        /// </summary>
        private Rt60ByTime_t _rt60ByTime;

        public Rt60Record_t Rt60
        {
            get { return _rt60; }
            set { _rt60 = value; }
        }
        public Rt60ByTime_t Rt60ByTime
        {
            get { return _rt60ByTime; }
            set { _rt60ByTime = value; }
        }
        /// <summary>
        /// Position read from the archive.
        /// </summary>
        public ushort Position { get; set; }
        /// <summary>
        /// Number of time-series samples per band. It bounds ndx in GetSampleTime and GetSampleData
        /// and sizes the arrays in InitByTimeAverage.
        /// </summary>
        public int SampleCount { get; set; }
        /// <summary>
        /// Number of bands the getters accept. SetMaxBins derives it from Bandwidth, or Serialize
        /// reads it directly from the archive, and it bounds every bin check in this class.
        /// </summary>
        public int MaxBins { get; private set; }
        /// <summary>
        /// Caches whether the derived rows are filled. While it is true, the method argument of
        /// later GetData or GetQualityIndicator calls is ignored, so the CoT rows reflect the
        /// method of the call that filled them.
        /// </summary>
        public bool QualityIndicatorsSet { get; set; }
        public bool ByTimeAverageInitialized { get; set; }
        /// <summary>
        /// Allocates 17 rows of ThirdOctaveBins floats for both the sample and the average set.
        /// Rows are indexed by (int)Rt60RecType, so every record type read through these getters
        /// must map below 17.
        /// </summary>
        public MeasureRt60()
        {
            _rt60 = new Rt60Record_t();
            _rt60.stAvg.stSam.data = new Rt60SampleData_t[17];
            for (int i = 0; i < 17; i++)
            {
                _rt60.stAvg.stSam.data[i].sample = new float[SlmConstants.ThirdOctaveBins];
            }
            _rt60.stAvg.decaysPerPosition = new byte[SlmConstants.MaxDecaysPerPosition];
            _rt60.stSpl.stSam.data = new Rt60SampleData_t[17];
            for (int i=0; i<17; i++)
            {
                _rt60.stSpl.stSam.data[i].sample = new float[SlmConstants.ThirdOctaveBins];
            }
            // Only the sample set gets limit points; Serialize fills them from a type-1 blob.
            _rt60.stSpl.stLim = new Rt60DataLimits_t[SlmConstants.ThirdOctaveBins];
            _rt60ByTime = new Rt60ByTime_t();
        }

        /// <summary>
        /// Reads Bandwidth as an Rt60Bandwidth to derive MaxBins.
        /// </summary>
        public void SetMaxBins()
        {
            SetMaxBins((Rt60Bandwidth)Bandwidth);
        }
        private void SetMaxBins(Rt60Bandwidth bandwidth)
        {
            // Both is treated like ThirdOctave. Off or an unknown value gives 0, which makes every
            // bin check fail, so the getters return their defaults.
            switch (bandwidth)
            {
                case Rt60Bandwidth.ThirdOctave:
                case Rt60Bandwidth.Both: MaxBins = SlmConstants.ThirdOctaveBins; break;
                case Rt60Bandwidth.FullOctave: MaxBins = SlmConstants.FullOctaveBins; break;
                case Rt60Bandwidth.Off:
                default: MaxBins = 0; break;
            }
        }
        /// <summary>
        /// Returns row id at bin from the row set picked by recType. Leq, Lmax and Lbk pass through
        /// SlmConvert.VsqTodB, and all other rows are returned as stored. A bin outside
        /// 0..MaxBins-1 gives SlmConstants.InvalidVal.
        /// </summary>
        public float GetData(Rt60RecType id, int bin, Rt60Method method)
        {
            var value = SlmConstants.InvalidVal;
            var vsqLvl = 0f;
            var dat = _rt60.stSpl.stSam;
            // Fills the derived rows before the first read. Serialize does not copy the Freq,
            // BtT20/BtT30 or CoT20/CoT30 rows, so without this step they would still hold the
            // zeros from allocation.
            if (!QualityIndicatorsSet) SetQualityIndicators(method);
            switch (_rt60.recType)
            {
                case MeasureSubType.Sample: dat = _rt60.stSpl.stSam; break;
                case MeasureSubType.Average: dat = _rt60.stAvg.stSam; break;
                default: dat = _rt60.stSpl.stSam; break;
            }
            // Bins are checked against MaxBins rather than the row length, so with MaxBins 0 every
            // call returns InvalidVal.
            if (bin >= 0 && bin < MaxBins)
            {
                vsqLvl = dat.data[(int)id].sample[bin];
                switch (id)
                {
                    case Rt60RecType.Leq:
                    case Rt60RecType.Lmax:
                    case Rt60RecType.Lbk: value = SlmConvert.VsqTodB(vsqLvl); break;
                    default: value = vsqLvl; break;
                }
            }
            return value;
        }
        /// <summary>
        /// Formats GetData's value with the format string of the row's column. It returns an empty
        /// string for an out-of-range bin or for a value at or below InvalidVal. For Freq the value
        /// is ignored and the band's frequency label is used instead.
        /// </summary>
        public string GetDataAsString(Rt60RecType id, int bin, Rt60Method method)
        {
            var str = "";
            var val = GetData(id, bin, method);
            if (bin >= 0 && bin < MaxBins)
            {
                var fmtId = SlmConstants.GetRt60ColumnInfo(id).fmtId;
                var fmt = SlmCore.GetFormatString(fmtId);
                switch (id)
                {
                    case Rt60RecType.Freq:
                        str = SlmConstants.GetObaFrequencyLabel((ObaBandwidth)Bandwidth, bin, LabelFormat.WithHz, true);
                        break;
                    case Rt60RecType.Leq:
                    case Rt60RecType.Lmax:
                    case Rt60RecType.Lbk:
                        if (val > SlmConstants.InvalidVal)
                        {
                            str = string.Format(fmt, val);
                        }
                        break;
                    case Rt60RecType.T20:
                    case Rt60RecType.T30:
                    case Rt60RecType.Edt:
                        // Time rows are multiplied by 1000 when the column format is Fms, e.g.
                        // 0.85 becomes 850. A zero value is left blank, as is an invalid one.
                        if (fmtId == FormatType.Fms) val *= 1000;
                        if (val > SlmConstants.InvalidVal && val != 0)
                        {
                            str = string.Format(fmt, val);
                        }
                        break;
                    // BtT rows are shown unscaled and are blank when zero or invalid.
                    case Rt60RecType.BtT20:
                    case Rt60RecType.BtT30:
                        if (val > SlmConstants.InvalidVal && val != 0)
                        {
                            str = string.Format(fmt, val);
                        }
                        break;
                    case Rt60RecType.CoT20:
                    case Rt60RecType.CoT30:
                        // For a Permil format the value is multiplied by 1000 before the validity
                        // check, e.g. 0.004 becomes 4.
                        if (fmtId == FormatType.Permil)
                        {
                            val *= 1000;
                        }
                        if (val > SlmConstants.InvalidVal)
                        {
                            str = string.Format(fmt, val);
                        }
                        break;
                    case Rt60RecType.CuT20:
                    case Rt60RecType.SdT20:
                    case Rt60RecType.CuT30:
                    case Rt60RecType.SdT30:
                        // For a Percent format the value is multiplied by 100, e.g. 0.07 becomes
                        // 7.
                        if (fmtId == FormatType.Percent)
                        {
                            val *= 100;
                        }
                        if (val > SlmConstants.InvalidVal)
                        {
                            str = string.Format(fmt, val);
                        }
                        break;
                    default:
                        if (val > SlmConstants.InvalidVal) str = string.Format(fmt, val);
                        break;
                }
            }
            return str;
        }
        /// <summary>
        /// Fills the derived rows of the selected row set for bins 0..MaxBins-1. Freq comes from
        /// GetObaFrequencyValue, BtT20/BtT30 are the band's filterBand factor times T20/T30, and
        /// CoT20/CoT30 are a difference of two levels in dB. Setting QualityIndicatorsSet at the
        /// end makes the work run once until Serialize clears the flag.
        /// </summary>
        private void SetQualityIndicators(Rt60Method method)
        {
            // FullOctave picks the full-octave filter table. ThirdOctave, Both and any other value
            // use the third-octave table, which is indexed by the same bin as the rows.
            var filterBands = SlmConstants.ThirdOctaveFilters;
            switch ((ObaBandwidth)Bandwidth)
            {
                case ObaBandwidth.FullOctave: filterBands = SlmConstants.FullOctaveFilters; break;
                case ObaBandwidth.ThirdOctave:
                case ObaBandwidth.Both: filterBands = SlmConstants.ThirdOctaveFilters; break;
                default: break;
            }
            var dat = _rt60.stSpl.stSam;
            switch (_rt60.recType)
            {
                case MeasureSubType.Sample: dat = _rt60.stSpl.stSam; break;
                case MeasureSubType.Average: dat = _rt60.stAvg.stSam; break;
                default: dat = _rt60.stSpl.stSam; break;
            }
            var leq = SlmConstants.InvalidVal;
            var lbk = SlmConstants.InvalidVal;
            var lmax = SlmConstants.InvalidVal;
            for (int i = 0; i < MaxBins; i++)
            {
                dat.data[(int)Rt60RecType.Freq].sample[i] = SlmConstants.GetObaFrequencyValue((ObaBandwidth)Bandwidth, i);
                // Example: a filterBand of 100 and a T20 of 0.5 give a BtT20 of 50, which
                // GetQualityIndicator compares with BtLowLimit.
                dat.data[(int)Rt60RecType.BtT20].sample[i] = filterBands[i].filterBand * dat.data[(int)Rt60RecType.T20].sample[i];
                dat.data[(int)Rt60RecType.BtT30].sample[i] = filterBands[i].filterBand * dat.data[(int)Rt60RecType.T30].sample[i];
                leq = SlmConvert.VsqTodB(dat.data[(int)Rt60RecType.Leq].sample[i]);
                lbk = SlmConvert.VsqTodB(dat.data[(int)Rt60RecType.Lbk].sample[i]);
                lmax = SlmConvert.VsqTodB(dat.data[(int)Rt60RecType.Lmax].sample[i]);
                // Ieee uses Lmax minus Lbk and any other method uses Leq minus Lbk. For example,
                // Leq 80 dB, Lmax 86 dB and Lbk 35 dB give 51 for Ieee and 45 otherwise. CoT20 and
                // CoT30 always receive the same value.
                dat.data[(int)Rt60RecType.CoT20].sample[i] = method == Rt60Method.Ieee ? (lmax - lbk) : (leq - lbk);
                dat.data[(int)Rt60RecType.CoT30].sample[i] = method == Rt60Method.Ieee ? (lmax - lbk) : (leq - lbk);
            }
            QualityIndicatorsSet = true;
        }
        /// <summary>
        /// Grades row id at bin against fixed limits from SlmConstants. Rows without a rule and
        /// out-of-range bins yield Green. Like GetData, it fills the derived rows first, so the BtT
        /// and CoT values it tests are computed ones.
        /// </summary>
        public Rt60QualityIndicator GetQualityIndicator(Rt60RecType id, int bin, Rt60Method method)
        {
            var qi = Rt60QualityIndicator.Green;
            var dat = _rt60.stSpl.stSam;
            if (!QualityIndicatorsSet) SetQualityIndicators(method);
            switch (_rt60.recType)
            {
                case MeasureSubType.Sample: dat = _rt60.stSpl.stSam; break;
                case MeasureSubType.Average: dat = _rt60.stAvg.stSam; break;
                default: dat = _rt60.stSpl.stSam; break;
            }
            if (bin >= 0 && bin < MaxBins)
            {
                var lvl = dat.data[(int)id].sample[bin];
                switch (id)
                {
                    case Rt60RecType.BtT20:
                    case Rt60RecType.BtT30:
                        // BtT20/BtT30, BkT20 and BkT30 each have a single lower limit, and a value
                        // at or below it is Red.
                        qi = lvl > SlmConstants.BtLowLimit ? Rt60QualityIndicator.Green : Rt60QualityIndicator.Red;
                        break;
                    case Rt60RecType.BkT20:
                        qi = lvl > SlmConstants.T20BkLowLimitdB ? Rt60QualityIndicator.Green : Rt60QualityIndicator.Red;
                        break;
                    case Rt60RecType.BkT30:
                        qi = lvl > SlmConstants.T30BkLowLimitdB ? Rt60QualityIndicator.Green : Rt60QualityIndicator.Red;
                        break;
                    case Rt60RecType.CoT20:
                    case Rt60RecType.CoT30:
                        // CoT is Red when negative or above Permil10Raw, Yellow when above
                        // Permil05Raw, and Green otherwise.
                        qi = (lvl < 0 || lvl > SlmConstants.Permil10Raw) ? Rt60QualityIndicator.Red : lvl > SlmConstants.Permil05Raw ? Rt60QualityIndicator.Yellow : Rt60QualityIndicator.Green;
                        break;
                    case Rt60RecType.CuT20:
                    case Rt60RecType.CuT30:
                        // A negative CuT is Yellow only while its magnitude is below Percent05,
                        // and Red otherwise. A non-negative one uses the same Percent05/Percent10
                        // grading as SdT, whose negative values are always Red.
                        if (lvl < 0)
                        {
                            qi = Math.Abs(lvl) < SlmConstants.Percent05 ? Rt60QualityIndicator.Yellow : Rt60QualityIndicator.Red;
                        }
                        else
                        {
                            qi = lvl > SlmConstants.Percent10 ? Rt60QualityIndicator.Red : lvl > SlmConstants.Percent05 ? Rt60QualityIndicator.Yellow : Rt60QualityIndicator.Green;
                        }
                        break;
                    case Rt60RecType.SdT20:
                    case Rt60RecType.SdT30:
                        qi = (lvl < 0 || lvl > SlmConstants.Percent10) ? Rt60QualityIndicator.Red : lvl > SlmConstants.Percent05 ? Rt60QualityIndicator.Yellow : Rt60QualityIndicator.Green;
                        break;
                    default: break;
                }
            }
            return qi;
        }
        /// <summary>
        /// Returns the byte stored for slot ndx of the average set, or 0 for an index outside
        /// 0..MaxDecaysPerPosition-1.
        /// </summary>
        public int GetDecaysPerPosition(int ndx)
        {
            var val = 0;
            if (ndx >= 0 && ndx < SlmConstants.MaxDecaysPerPosition)
            {
                val = _rt60.stAvg.decaysPerPosition[ndx];
            }
            return val;
        }
        /// <summary>
        /// Looks up Rt60PeriodLookup by the enum's integer value.
        /// </summary>
        public float GetSamplePeriod(Rt60SamplePeriod period)
        {
            return SlmConstants.GetGenericFloatValue(SlmConstants.Rt60PeriodLookup, (int)period);
        }
        public string GetSamplePeriodString(Rt60SamplePeriod period, bool addUnits = true)
        {
            var str = SlmConstants.GetGenericStringValue(SlmConstants.Rt60PeriodLookup, (int)period, true);
            // The unit suffix is appended with no space.
            if (addUnits) str += "ms";
            return str;
        }
        /// <summary>
        /// The time of sample ndx is ndx times the period, e.g. a period of 10 and ndx 3 give 30.
        /// An index outside 0..SampleCount-1 gives InvalidVal.
        /// </summary>
        public float GetSampleTime(Rt60SamplePeriod period, int ndx)
        {
            var val = SlmConstants.InvalidVal;
            if (ndx >= 0 && ndx < SampleCount)
            {
                val = (float)(ndx * (GetSamplePeriod(period)));
            }
            return val;
        }
        /// <summary>
        /// Returns the stored time-series value through VsqTodB. It gives InvalidVal unless the
        /// series is allocated and both ndx and bin are in range.
        /// </summary>
        public float GetSampleData(int ndx, int bin)
        {
            var val = SlmConstants.InvalidVal;
            if (ByTimeAverageInitialized && (ndx >= 0 && ndx < SampleCount) && (bin >= 0 && bin < MaxBins))
            {
                val = SlmConvert.VsqTodB(Rt60ByTime.freq[bin].sample[ndx]);
            }
            return val;
        }
        /// <summary>
        /// Returns one of a band's four limit points. It gives 0 when the series is not allocated,
        /// the bin is out of range, or id matches no case.
        /// </summary>
        public uint GetDataPoint(Rt60DataPoint id, int bin)
        {
            var v = (uint)0;
            if (ByTimeAverageInitialized && (bin >= 0 && bin < MaxBins))
            {
                switch (id)
                {
                    case Rt60DataPoint.Start: v = Rt60ByTime.stLim[bin].startPoint; break;
                    case Rt60DataPoint.P20dB: v = Rt60ByTime.stLim[bin].twentydBPoint; break;
                    case Rt60DataPoint.P30dB: v = Rt60ByTime.stLim[bin].thirtydBPoint; break;
                    case Rt60DataPoint.Stop: v = Rt60ByTime.stLim[bin].stopPoint; break;
                    default: break;
                }
            }
            return v;
        }
        /// <summary>
        /// Allocates MaxBins time series of SampleCount floats, plus one limit record per band.
        /// With either count at 0 it allocates nothing and leaves ByTimeAverageInitialized as it
        /// was, so it must run after both counts are set, as Serialize does.
        /// </summary>
        public void InitByTimeAverage()
        {
            if (MaxBins > 0 && SampleCount > 0)
            {
                _rt60ByTime.freq = new Rt60TimeSample_t[MaxBins];
                _rt60ByTime.stLim = new Rt60DataLimits_t[MaxBins];
                for (int i = 0; i < MaxBins; i++)
                {
                    _rt60ByTime.freq[i].sample = new float[SampleCount];
                }
                ByTimeAverageInitialized = true;
            }
        }
        public override void Serialize(IArchive ar)
        {
            var ar2 = ar as MfcArchive;
            if (ar2 != null)
            {
                Serialize(ar2);
            }
        }
        /// <summary>
        /// After the MeasureBase fields, reads in this fixed order: a bool flag, the band count, a
        /// second int, the sample count, the position, the record type, a length-prefixed blob, and
        /// then the per-band time series. No field carries a tag, so any change to the read order
        /// shifts every later field.
        /// </summary>
        public override void Serialize(MfcArchive ar)
        {
            base.Serialize(ar);
            if (ar.IsStoring())
            {
                throw new NotImplementedException();
            }
            var readCount = 0;
            var time = 0u;
            var pos = (ushort)0;
            var dat = 0.0f;
            var qi = false;
            ar.BaseRead(out qi);
            QualityIndicatorsSet = qi;
            ar.Read(out readCount);
            // The band count must lie in 0..ThirdOctaveBins because it sizes the time-series
            // arrays and bounds indexing into rows that are ThirdOctaveBins wide. ThirdOctaveBins
            // itself is accepted, while one more throws InvalidDataException.
            if (readCount < 0 || readCount > SlmConstants.ThirdOctaveBins)
            {
                throw new InvalidDataException("Invalid RT60 band count.");
            }
            MaxBins = readCount;
            ar.Read(out readCount);
            if (SubSchema < 2)
            {
                throw new NotImplementedException();
            }
            if (SubSchema < 3)
            {
                throw new NotImplementedException();
            }
            ar.Read(out readCount);
            SampleCount = readCount;
            ar.Read(out pos);
            Position = pos;
            ar.Read(out readCount);
            // Decides which row set the getters read: Average selects stAvg and other values
            // select stSpl.
            _rt60.recType = (MeasureSubType)readCount;
            ar.Read(out readCount);
            // The blob's first four bytes are read as an Int32 tag: 1 is a sample with limit
            // points and 2 is an average. Any other tag leaves both row sets unchanged.
            var size = readCount;
            var buf = new byte[size];
            ar.Read(out buf, size);
            var v = BitConverter.ToInt32(buf, 0);
            switch (v)
            {
                case 1:
                    var sam = new SerializedRt60SampleLimits_t();
                    var szRt60Sam = Marshal.SizeOf<SerializedRt60SampleLimits_t>(sam);
                    // The struct starts after the four tag bytes, so the blob must hold at least 4
                    // bytes plus the marshalled struct size before ByteArrayToStruct reads it.
                    if (buf.Length < 4 + szRt60Sam)
                    {
                        throw new InvalidDataException("RT60 sample record is truncated.");
                    }
                    sam = TaldeFen.ByteArrayToStruct<SerializedRt60SampleLimits_t>(buf, 4);
                    _rt60.stSpl.stSam.includeInAvg = sam.stSam.includeInAvg;
                    _rt60.stSpl.stSam.position = sam.stSam.position;
                    // Serialized rows are in a different order from Rt60RecType, so each copy maps
                    // a fixed serialized index to its row. Every copy moves a full ThirdOctaveBins
                    // values even when MaxBins is smaller.
                    Array.Copy(sam.stSam.data[1].sample, _rt60.stSpl.stSam.data[(int)Rt60RecType.Leq].sample, SlmConstants.ThirdOctaveBins);
                    Array.Copy(sam.stSam.data[2].sample, _rt60.stSpl.stSam.data[(int)Rt60RecType.Lmax].sample, SlmConstants.ThirdOctaveBins);
                    Array.Copy(sam.stSam.data[3].sample, _rt60.stSpl.stSam.data[(int)Rt60RecType.Lbk].sample, SlmConstants.ThirdOctaveBins);
                    Array.Copy(sam.stSam.data[15].sample, _rt60.stSpl.stSam.data[(int)Rt60RecType.Edt].sample, SlmConstants.ThirdOctaveBins);
                    Array.Copy(sam.stSam.data[4].sample, _rt60.stSpl.stSam.data[(int)Rt60RecType.T20].sample, SlmConstants.ThirdOctaveBins);
                    Array.Copy(sam.stSam.data[9].sample, _rt60.stSpl.stSam.data[(int)Rt60RecType.T30].sample, SlmConstants.ThirdOctaveBins);
                    Array.Copy(sam.stSam.data[14].sample, _rt60.stSpl.stSam.data[(int)Rt60RecType.SdT20].sample, SlmConstants.ThirdOctaveBins);
                    Array.Copy(sam.stSam.data[14].sample, _rt60.stSpl.stSam.data[(int)Rt60RecType.SdT30].sample, SlmConstants.ThirdOctaveBins);
                    Array.Copy(sam.stSam.data[7].sample, _rt60.stSpl.stSam.data[(int)Rt60RecType.CuT20].sample, SlmConstants.ThirdOctaveBins);
                    Array.Copy(sam.stSam.data[12].sample, _rt60.stSpl.stSam.data[(int)Rt60RecType.CuT30].sample, SlmConstants.ThirdOctaveBins);
                    Array.Copy(sam.stSam.data[8].sample, _rt60.stSpl.stSam.data[(int)Rt60RecType.BkT20].sample, SlmConstants.ThirdOctaveBins);
                    Array.Copy(sam.stSam.data[13].sample, _rt60.stSpl.stSam.data[(int)Rt60RecType.BkT30].sample, SlmConstants.ThirdOctaveBins);
                    // Limit points are copied for all ThirdOctaveBins bands into stSpl.stLim.
                    for (int i = 0; i < SlmConstants.ThirdOctaveBins; i++)
                    {
                        _rt60.stSpl.stLim[i].startPoint = sam.stLim[i].startPoint;
                        _rt60.stSpl.stLim[i].twentydBPoint = sam.stLim[i].twentydBPoint;
                        _rt60.stSpl.stLim[i].thirtydBPoint = sam.stLim[i].thirtydBPoint;
                        _rt60.stSpl.stLim[i].stopPoint = sam.stLim[i].stopPoint;
                    }
                    break;
                case 2:
                    var ave = new SerializedRt60Average_t();
                    var szRt60Ave = Marshal.SizeOf<SerializedRt60Average_t>(ave);
                    if (buf.Length < 4 + szRt60Ave)
                    {
                        throw new InvalidDataException("RT60 average record is truncated.");
                    }
                    ave = TaldeFen.ByteArrayToStruct<SerializedRt60Average_t>(buf, 4);
                    // The end of Serialize overwrites these header values from TotalCount,
                    // AverageCount, MaxBins and Positions.
                    _rt60.stAvg.stHdr.totalCount = ave.stHdr.totalCount;
                    _rt60.stAvg.stHdr.avgCount = ave.stHdr.avgCount;
                    _rt60.stAvg.stHdr.freqBands = ave.stHdr.freqBands;
                    _rt60.stAvg.stHdr.positions = ave.stHdr.positions;
                    Array.Copy(ave.stSam.data[1].sample, _rt60.stAvg.stSam.data[(int)Rt60RecType.Leq].sample, SlmConstants.ThirdOctaveBins);
                    Array.Copy(ave.stSam.data[2].sample, _rt60.stAvg.stSam.data[(int)Rt60RecType.Lmax].sample, SlmConstants.ThirdOctaveBins);
                    Array.Copy(ave.stSam.data[3].sample, _rt60.stAvg.stSam.data[(int)Rt60RecType.Lbk].sample, SlmConstants.ThirdOctaveBins);
                    Array.Copy(ave.stSam.data[15].sample, _rt60.stAvg.stSam.data[(int)Rt60RecType.Edt].sample, SlmConstants.ThirdOctaveBins);
                    Array.Copy(ave.stSam.data[4].sample, _rt60.stAvg.stSam.data[(int)Rt60RecType.T20].sample, SlmConstants.ThirdOctaveBins);
                    Array.Copy(ave.stSam.data[9].sample, _rt60.stAvg.stSam.data[(int)Rt60RecType.T30].sample, SlmConstants.ThirdOctaveBins);
                    Array.Copy(ave.stSam.data[14].sample, _rt60.stAvg.stSam.data[(int)Rt60RecType.SdT20].sample, SlmConstants.ThirdOctaveBins);
                    Array.Copy(ave.stSam.data[14].sample, _rt60.stAvg.stSam.data[(int)Rt60RecType.SdT30].sample, SlmConstants.ThirdOctaveBins);
                    Array.Copy(ave.stSam.data[7].sample, _rt60.stAvg.stSam.data[(int)Rt60RecType.CuT20].sample, SlmConstants.ThirdOctaveBins);
                    Array.Copy(ave.stSam.data[12].sample, _rt60.stAvg.stSam.data[(int)Rt60RecType.CuT30].sample, SlmConstants.ThirdOctaveBins);
                    Array.Copy(ave.stSam.data[8].sample, _rt60.stAvg.stSam.data[(int)Rt60RecType.BkT20].sample, SlmConstants.ThirdOctaveBins);
                    Array.Copy(ave.stSam.data[13].sample, _rt60.stAvg.stSam.data[(int)Rt60RecType.BkT30].sample, SlmConstants.ThirdOctaveBins);
                    // Per-slot counts, read later through GetDecaysPerPosition.
                    Array.Copy(ave.decaysPerPosition, _rt60.stAvg.decaysPerPosition, SlmConstants.MaxDecaysPerPosition);
                    break;
                default:
                    break;
            }
            // sample data
            InitByTimeAverage();
            // The time series follows the blob in the stream: for each band, SampleCount floats
            // and then four uint limit points. For example, MaxBins 2 and SampleCount 3 read 2 ×
            // (3 floats + 4 uints). If either count is 0, nothing is read here.
            if (ByTimeAverageInitialized)
            {
                for (int bin = 0; bin < MaxBins; bin++)
                {
                    for (int sample = 0; sample < SampleCount; sample++)
                    {
                        ar.Read(out dat);
                        Rt60ByTime.freq[bin].sample[sample] = dat;
                    }
                    ar.Read(out time);
                    Rt60ByTime.stLim[bin].startPoint = time;
                    ar.Read(out time);
                    Rt60ByTime.stLim[bin].twentydBPoint = time;
                    ar.Read(out time);
                    Rt60ByTime.stLim[bin].thirtydBPoint = time;
                    ar.Read(out time);
                    Rt60ByTime.stLim[bin].stopPoint = time;
                }
            }
            // Rebuilds the average header from TotalCount, AverageCount, MaxBins and Positions,
            // replacing whatever a type-2 blob set.
            _rt60.stAvg.stHdr.totalCount = TotalCount;
            _rt60.stAvg.stHdr.avgCount = AverageCount;
            _rt60.stAvg.stHdr.freqBands = (uint)MaxBins;
            _rt60.stAvg.stHdr.positions = Positions;
            // Clearing the flag, whatever value was read at the start, makes the next GetData or
            // GetQualityIndicator recompute the derived rows for the newly loaded data.
            QualityIndicatorsSet = false;
        }
    }
}
