using System.Collections.Generic;

using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Members the SDK's callers (reports, exports, block parser, marine mammals) use on a legacy
    /// SLM record.
    /// </summary>
    public partial class SlmRecord : ISlmRecord
    {
        public MarineMammalsSummaryData MarineMammalsSummary { get; set; }
        public List<MarineMammalsData> MarineMammalsResults { get; set; }
        public IAgencyApprovalInfo AgencyInfo { get; set; }

        public TimeHistoryOptions TimeHistOptions { get; } = new TimeHistoryOptions();
        public UnitConversion UnitsSystem { get => Units; set => Units = value; }

        public float CminusA { get; set; }
        public float Wimplminusleq { get; set; }
        public int FirstStatisticsRow { get; set; }
        public int GustDirectionColumn { get; set; }
        public int WindDirectionColumn { get; set; }

        public bool XducerEnable
        {
            get => _sysProps.XducerEnable.data != 0;
            set => _sysProps.XducerEnable.data = value ? 1 : 0;
        }
        public int XducerUnits
        {
            get => _sysProps.XducerUnits.data;
            set => _sysProps.XducerUnits.data = value;
        }
        public string XducerUnitsCustom { get; set; }
        public float XducerSensitivity { get; set; }
        public float VoltageCalibration { get; set; }
        public float RangeCalibration { get; set; }
        public float ObaLowRangeCalibration { get; set; }
        public float GainCalibration { get; set; }
        public int MeasAlertTriggerSource { get; set; }
        public float MeasAlertTriggerLevel { get; set; }

        /// <summary>
        /// A record read from a legacy archive of several records lives beside the archive, under
        /// the data file name it was stored with (the archive's own name when it has none).
        /// </summary>
        public void CreateFilePathForLegacyArchive(string archiveFileName)
        {
            string name = string.IsNullOrEmpty(DataFileName) ? System.IO.Path.GetFileName(archiveFileName) : System.IO.Path.GetFileName(DataFileName.Replace('\\', '/'));
            FilePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(archiveFileName) ?? string.Empty, name);
        }

        public LnStatConfig LnStatConfig { get; set; }
        public LnStatTable_t LnStats { get; set; }
        public LnStatTable_t[] ObaSpectraLn { get; set; }
        public float[] OverallLns { get; } = new float[SlmConstants.NumLns];

        public override bool TmsEnabled => THMngr != null && THMngr.DurFracEnable;

        public override long GetTimeHistoryTimestamp(int entryNum) => THMngr.THRecs[entryNum].TimeStamp;

        /// <summary>
        /// Index of the first time-history record at or after the time (ms); the count when none is, as the Spartan lookup.
        /// </summary>
        public int FindIndexOfTimeHistEntry(long timeMS)
        {
            var recs = THMngr.THRecs;
            int lo = 0, hi = recs.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (recs[mid].TimeStamp * SlmConstants.MilliPerSecond < timeMS)
                    lo = mid + 1;
                else
                    hi = mid;
            }
            return lo;
        }

        public bool Is831C() => Model.StartsWith("831C", System.StringComparison.OrdinalIgnoreCase);

        public string[] GetObaFrequencyLabels(int bins, bool localize = true)
        {
            return GetObaFrequencyLabels(bins, LabelFormat.NoHz, localize);
        }

        public bool IsLnStatTableValid()
        {
            return LnStats.lnTable.table != null && LnStats.lnTable.samples > 0 && LnStats.numBins > 0;
        }

        public int GetLnBinFromLevel(float level)
        {
            var config = LnStatConfig ?? new LnStatConfig(SlmConstants.LnBinsPerdB, SlmConstants.LnLowerdB, SlmConstants.LnUpperdB);
            if (level < config.LowerdB)
                return config.UnderBin;
            if (level >= config.UpperdB)
                return config.OverBin;
            return (int)((level - config.LowerdB) * config.BinsPerdB) + 1;
        }

        /// <summary>
        /// Lower edge of a bin: the inverse of GetLnBinFromLevel (bin 1 starts at LowerdB).
        /// </summary>
        public float GetLevelFromLnBin(int bin)
        {
            var config = LnStatConfig ?? new LnStatConfig(SlmConstants.LnBinsPerdB, SlmConstants.LnLowerdB, SlmConstants.LnUpperdB);
            return config.LowerdB + (float)(bin - 1) / config.BinsPerdB;
        }

        public float GetLn(int ndx, bool useLegacy, bool spectralLn)
        {
            if (useLegacy)
                return GetLn(ndx);

            if (ndx < 0 || ndx >= SlmConstants.NumLns || !IsLnStatTableValid())
                return SlmConstants.InvalidVal;

            return CalcLn(LnValues[ndx], LnStats, spectralLn);
        }

        /// <summary>
        /// Level exceeded lnPercent of the time in a statistics table: counts up from the lowest
        /// bin until (100 - lnPercent)% of the samples are reached, as CalcLn(float, int[]) does for
        /// the legacy table, and returns the upper edge of that bin.
        /// </summary>
        public float CalcLn(float lnPercent, LnStatTable_t obaSpectraLn, bool spectralLn)
        {
            int[] table = obaSpectraLn.lnTable.table;
            int samples = obaSpectraLn.lnTable.samples;
            if (table == null || samples <= 0 || lnPercent <= 0 || lnPercent >= 100)
                return SlmConstants.InvalidVal;

            int bins = obaSpectraLn.numBins > 0 && obaSpectraLn.numBins <= table.Length ? obaSpectraLn.numBins : table.Length;
            float temp = (samples + 0.00001f) * ((100.0f - lnPercent) / 100.0f);
            int target = (int)temp;
            if (temp - target > 0.001f)
                target++;

            int counts = 0, minBin = -1, maxBin = -1, bin = 0;
            for (; bin < bins; bin++)
            {
                if (table[bin] > 0)
                {
                    maxBin = bin;
                    if (minBin < 0)
                        minBin = bin;
                    counts += table[bin];
                }
                if (counts >= target && counts > 0)
                    break;
            }

            if (maxBin < 0)
                return SlmConstants.InvalidVal;
            if (bin > maxBin)
                bin = maxBin;

            return GetLevelFromLnBin(bin + 1);
        }

        /// <summary>
        /// Number of FFT history spectra; selectedHistory 0 counts them all.
        /// </summary>
        public int GetFftHistCount(int selectedHistory = 0)
        {
            int count = FftHistory?.Count ?? 0;
            return selectedHistory > 0 && selectedHistory < count ? selectedHistory : count;
        }

        public int GetFftOverallCount() => FftOverall != null ? 1 : 0;

        /// <summary>
        /// Index of the calibration history that holds the preamp type; the type itself when none does.
        /// </summary>
        public PreampType GetCalTypeIndex(PreampType preampType)
        {
            for (int i = 0; CalData != null && i < CalData.Length && i < SlmConstants.CalTypes; i++)
            {
                if (CalData[i] != null && CalData[i].Length > 0 && CalData[i][0].preampType == preampType)
                    return (PreampType)i;
            }
            return preampType;
        }

        public void InitModifiedSlmRecord(ISlmRecord orgRec)
        {
            if (orgRec is SlmRecord rec)
                InitEditBandData(rec);
        }
    }
}
