/*
 * Builds JSON views of a recorded measurement: an overall summary (times, run time, calibration,
 * per-weighting levels and overloads), a copy of selected level metrics filtered by metric flags,
 * and noise-criteria room results with their curves. GetOverallSummaryAsJson fills calibration
 * fields through GetPrePostCalibrationAsJson into the same object. It also reads OverloadCount and
 * OverloadDuration, which SetOverloadInfo sets, so SetOverloadInfo must run first for them to be
 * current. SetOverloadInfo and GetTimeHistoryPeriod turn the stored period setting into seconds
 * through GetDurationPeriod. ModEditBandInRecord stamps an offset and exclude flag onto a span of
 * time-history entries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.MimeMex.Properties;

namespace BrireTo.SDK.LorvaDex.Legacy;

public partial class SpartanRecord : LDRecordBase<SpartanMetaRecord>, ISpartanRecord
{
	/// <summary>
	/// Writes into the given summary, or a new one when null, and returns that same object so
	/// callers can chain further sections onto it.
	/// </summary>
	public JObject GetOverallSummaryAsJson(OverallDataSpartan_t overallData, JObject summary, double? runTimeNullable = null)
	{
		// With no run time passed, overallCount stands in as the run time; an explicit value,
		// including 0, is used as given.
		double runTime = ((runTimeNullable == null) ? ((double)overallData.overallCount) : runTimeNullable.GetValueOrDefault());
		if (summary == null)
		{
			summary = new JObject();
		}
		summary["StartTime"] = getDateTime(overallData.startTime);
		summary["StopTime"] = getDateTime(overallData.stopTime);
		// The cast to uint drops fractional seconds, so 3600.9 is shown as the duration of 3600.
		summary["RunTime"] = getHHMMSSDuration((uint)runTime);
		// Calibration keys go into the same summary object; the returned reference is the one
		// passed in.
		summary = GetPrePostCalibrationAsJson(summary);
		// Level keys are written only for meter types where Is730 holds; other meters get just
		// times, calibration and overload keys.
		if (MeterType.Is730())
		{
			// Motion count as a percentage of run time: 90 motion samples over a run time of 3600
			// gives 2.5 before formatting. An empty string replaces a null result from
			// FormatValue.
			summary["MotionPerc"] = FormatValue((float)MotionCount * 100f / runTime, 1, 999) ?? "";
			int detector = 0;
			// Detector slots 0, 1 and 2 feed the A, C and Z keys. Slow and fast maxima are
			// converted with ToDecibels here, while eq and peak levels come from record
			// properties.
			DetectorTs_t det = overallData.detectors[detector];
			summary["LAeq"] = FormatValue(LAeq, 1, 999) ?? "";
			summary["LApk"] = FormatValue(LApk, 1, 999) ?? "";
			summary["TApk"] = getDateTime(TApk);
			summary["LASmax"] = FormatValue(det.slow.max.ToDecibels(), 1, 999) ?? "";
			summary["TASmax"] = getDateTime(det.slow.tmax);
			summary["LAFmax"] = FormatValue(det.fast.max.ToDecibels(), 1, 999) ?? "";
			summary["TAFmax"] = getDateTime(det.fast.tmax);
			// LAIeq is added only when the firmware version compares strictly greater than the
			// threshold version; an equal version leaves the key out.
			if (CompareVersions.SpartanCompareVersions(FwVersion, SpartanConstants.LAIeqAvailableVersion) > 0)
			{
				summary["LAIeq"] = FormatValue(LAIeq, 1, 999) ?? "";
			}
			detector = 1;
			det = overallData.detectors[detector];
			summary["LCeq"] = FormatValue(LCeq, 1, 999) ?? "";
			summary["LCpk"] = FormatValue(LCpk, 1, 999) ?? "";
			summary["TCpk"] = getDateTime(TCpk);
			summary["LCSmax"] = FormatValue(det.slow.max.ToDecibels(), 1, 999) ?? "";
			summary["TCSmax"] = getDateTime(det.slow.tmax);
			summary["LCFmax"] = FormatValue(det.fast.max.ToDecibels(), 1, 999) ?? "";
			summary["TCFmax"] = getDateTime(det.fast.tmax);
			summary["LC-A"] = FormatValue(LCminusA, 1, 999) ?? "";
			detector = 2;
			det = overallData.detectors[detector];
			summary["LZeq"] = FormatValue(LZeq, 1, 999) ?? "";
			summary["LZpk"] = FormatValue(LZpk, 1, 999) ?? "";
			summary["TZpk"] = getDateTime(TZpk);
			summary["LZSmax"] = FormatValue(det.slow.max.ToDecibels(), 1, 999) ?? "";
			summary["TZSmax"] = getDateTime(det.slow.tmax);
			summary["LZFmax"] = FormatValue(det.fast.max.ToDecibels(), 1, 999) ?? "";
			summary["TZFmax"] = getDateTime(det.fast.tmax);
		}
		// When no overloads were counted but the overall flags still mark an overload, placeholder
		// text replaces a misleading zero count and duration.
		if (OverloadCount == 0 && overallData.overallFlags.HasFlag(TimeHistoryFlags.OVERLOAD))
		{
			summary["OverloadCount"] = "-";
			summary["OverloadDuration"] = "--:--:--";
		}
		else
		{
			summary["OverloadCount"] = OverloadCount;
			summary["OverloadDuration"] = getHHMMSSDuration((uint)OverloadDuration);
		}
		return summary;
	}

	/// <summary>
	/// Writes the same slow and fast maxima as the block above, with keys built from
	/// SpartanWeighting member names, so member A yields keys such as LASmax. Only the C and Z
	/// detectors also get eq and peak values.
	/// </summary>
	private void CheckMaxValues(OverallDataSpartan_t overallData, JObject summary)
	{
		int detector = 0;
		DetectorTs_t det = overallData.detectors[detector];
		summary[$"L{SpartanWeighting.A}Smax"] = FormatValue(det.slow.max.ToDecibels(), 1, 999) ?? "";
		summary[$"T{SpartanWeighting.A}Smax"] = getDateTime(det.slow.tmax);
		summary[$"L{SpartanWeighting.A}Fmax"] = FormatValue(det.fast.max.ToDecibels(), 1, 999) ?? "";
		summary[$"T{SpartanWeighting.A}Fmax"] = getDateTime(det.fast.tmax);
		detector = 1;
		det = overallData.detectors[detector];
		summary["LCeq"] = FormatValue(LCeq, 1, 999) ?? "";
		summary["LCpk"] = FormatValue(LCpk, 1, 999) ?? "";
		summary["TCpk"] = getDateTime(TCpk);
		summary[$"L{SpartanWeighting.C}Smax"] = FormatValue(det.slow.max.ToDecibels(), 1, 999) ?? "";
		summary[$"T{SpartanWeighting.C}Smax"] = getDateTime(det.slow.tmax);
		summary[$"L{SpartanWeighting.C}Fmax"] = FormatValue(det.fast.max.ToDecibels(), 1, 999) ?? "";
		summary[$"T{SpartanWeighting.C}Fmax"] = getDateTime(det.fast.tmax);
		detector = 2;
		det = overallData.detectors[detector];
		summary["LZeq"] = FormatValue(LZeq, 1, 999) ?? "";
		summary["LZpk"] = FormatValue(LZpk, 1, 999) ?? "";
		summary["TZpk"] = getDateTime(TZpk);
		summary[$"L{SpartanWeighting.Z}Smax"] = FormatValue(det.slow.max.ToDecibels(), 1, 999) ?? "";
		summary[$"T{SpartanWeighting.Z}Smax"] = getDateTime(det.slow.tmax);
		summary[$"L{SpartanWeighting.Z}Fmax"] = FormatValue(det.fast.max.ToDecibels(), 1, 999) ?? "";
		summary[$"T{SpartanWeighting.Z}Fmax"] = getDateTime(det.fast.tmax);
	}

	/// <summary>
	/// Fills a fresh object with the calibration fields only.
	/// </summary>
	public JObject GetPrePostCalibrationAsJson()
	{
		return GetPrePostCalibrationAsJson(new JObject());
	}

	/// <summary>
	/// Each field falls back to "---" when unavailable. The calibration level is gated on cal_level
	/// being positive, whose negated test also sends NaN to "---". Sensitivity and post-calibration
	/// delta are gated on a positive date instead.
	/// </summary>
	public JObject GetPrePostCalibrationAsJson(JObject calData)
	{
		if (calData == null)
		{
			calData = new JObject();
		}
		string text = ((PreCal.date > 0) ? getDateTime(PreCal.date) : "---");
		calData["TPre-Calibration"] = text;
		text = ((!(PreCal.cal_level > 0f)) ? "---" : (FormatValue(PreCal.cal_level, SlmConstants.TwoDecimals, 999) ?? ""));
		calData["Pre-CalibrationLevel"] = text;
		text = ((PreCal.date <= 0) ? "---" : (FormatValue(PreCal.sensitivity, SlmConstants.TwoDecimals, 999) ?? ""));
		calData["Pre-Sensitivity"] = text;
		text = ((PostCal.date > 0) ? getDateTime(PostCal.date) : "---");
		calData["TPost-Calibration"] = text;
		text = ((!(PostCal.cal_level > 0f)) ? "---" : (FormatValue(PostCal.cal_level, SlmConstants.TwoDecimals, 999) ?? ""));
		calData["Post-CalibrationLevel"] = text;
		text = ((PostCal.date <= 0) ? "---" : (FormatValue(PostCal.sensitivity, SlmConstants.TwoDecimals, 999) ?? ""));
		calData["Post-Sensitivity"] = text;
		text = ((PostCal.date <= 0) ? "---" : (FormatValue(PostCal.deviation, SlmConstants.TwoDecimals, 999) ?? ""));
		calData["Post-CalibrationDelta"] = text;
		return calData;
	}

    /// <summary>
    /// Copies eq and peak keys from the given object, with a missing LAeq replaced by the text
    /// Test, then adds min and max pairs through ConditionallyAddMetric. A and C pairs are tested
    /// against TimeHistoryMetricFlags and Z pairs against TimeHistoryMetricFlags_B2; isModified is
    /// passed through unchanged.
    /// </summary>
    public JObject GetAnyDataAsJson(JObject overallData, bool isModified = false)
    {
        if (overallData == null)
        {
            // Unlike the other builders here, a null input is rejected rather than replaced with
            // an empty object.
            throw new ArgumentNullException(nameof(overallData));
        }
        JObject json = new JObject
        {
            ["LAeq"] = (overallData["LAeq"] ?? ((JToken)"Test")),
            ["LCeq"] = overallData["LCeq"],
            ["LZeq"] = overallData["LZeq"],
            ["LApk"] = overallData["LApk"],
            ["TApk"] = overallData["TApk"],
            ["LCpk"] = overallData["LCpk"],
            ["TCpk"] = overallData["TCpk"],
            ["LZpk"] = overallData["LZpk"],
            ["TZpk"] = overallData["TZpk"],
            ["Legend"] = ("     w = " + Resources.GIDS_ωRepresentsfrequencyweighting)
        };
        ConditionallyAddMetric(json, overallData, isModified, TimeHistoryMetricFlags, TimeHistoryMetricFlags.LASmin, "LASmin", "TASmin");
        ConditionallyAddMetric(json, overallData, isModified, TimeHistoryMetricFlags, TimeHistoryMetricFlags.LASmax, "LASmax", "TASmax");
        ConditionallyAddMetric(json, overallData, isModified, TimeHistoryMetricFlags, TimeHistoryMetricFlags.LAFmin, "LAFmin", "TAFmin");
        ConditionallyAddMetric(json, overallData, isModified, TimeHistoryMetricFlags, TimeHistoryMetricFlags.LAFmax, "LAFmax", "TAFmax");
        ConditionallyAddMetric(json, overallData, isModified, TimeHistoryMetricFlags, TimeHistoryMetricFlags.LAImin, "LAImin", "TAImin");
        ConditionallyAddMetric(json, overallData, isModified, TimeHistoryMetricFlags, TimeHistoryMetricFlags.LAImax, "LAImax", "TAImax");
        ConditionallyAddMetric(json, overallData, isModified, TimeHistoryMetricFlags, TimeHistoryMetricFlags.LCSmin, "LCSmin", "TCSmin");
        ConditionallyAddMetric(json, overallData, isModified, TimeHistoryMetricFlags, TimeHistoryMetricFlags.LCSmax, "LCSmax", "TCSmax");
        ConditionallyAddMetric(json, overallData, isModified, TimeHistoryMetricFlags, TimeHistoryMetricFlags.LCFmin, "LCFmin", "TCFmin");
        ConditionallyAddMetric(json, overallData, isModified, TimeHistoryMetricFlags, TimeHistoryMetricFlags.LCFmax, "LCFmax", "TCFmax");
        ConditionallyAddMetric(json, overallData, isModified, TimeHistoryMetricFlags, TimeHistoryMetricFlags.LCImin, "LCImin", "TCImin");
        ConditionallyAddMetric(json, overallData, isModified, TimeHistoryMetricFlags, TimeHistoryMetricFlags.LCImax, "LCImax", "TCImax");
        ConditionallyAddMetric(json, overallData, isModified, TimeHistoryMetricFlags_B2, TimeHistoryMetricFlags_B2.LZSmin, "LZSmin", "TZSmin");
        ConditionallyAddMetric(json, overallData, isModified, TimeHistoryMetricFlags_B2, TimeHistoryMetricFlags_B2.LZSmax, "LZSmax", "TZSmax");
        ConditionallyAddMetric(json, overallData, isModified, TimeHistoryMetricFlags_B2, TimeHistoryMetricFlags_B2.LZFmin, "LZFmin", "TZFmin");
        ConditionallyAddMetric(json, overallData, isModified, TimeHistoryMetricFlags_B2, TimeHistoryMetricFlags_B2.LZFmax, "LZFmax", "TZFmax");
        ConditionallyAddMetric(json, overallData, isModified, TimeHistoryMetricFlags_B2, TimeHistoryMetricFlags_B2.LZImin, "LZImin", "TZImin");
        ConditionallyAddMetric(json, overallData, isModified, TimeHistoryMetricFlags_B2, TimeHistoryMetricFlags_B2.LZImax, "LZImax", "TZImax");
        return json;
    }

	/// <summary>
	/// Builds the room results into a fresh object.
	/// </summary>
	public override JObject GetRoomsDataAsJson()
	{
		return GetRoomsDataAsJson(new JObject());
	}

    /// <summary>
    /// Writes the band array, weightings and a compliance flag, then builds separate NC, RC and NR
    /// objects and attaches them at the end.
    /// </summary>
    public override JObject GetRoomsDataAsJson(JObject rooms)
    {
        if (rooms == null)
        {
            rooms = new JObject();
        }
        rooms["RaOba"] = new JArray(Rooms.RaOba);
        rooms["FreqWeight"] = $"{ObaFreqWeighting}";
        rooms["TimeWeight"] = $"{ObaTimeWeighting}";
        // Compliant is true only when both the frequency and time weightings match the standard
        // constants.
        rooms["Compliant"] = SlmConstants.RaStandardsFreqWeighting == ObaFreqWeighting && SlmConstants.RaStandardsTimeWeighting == ObaTimeWeighting;
        JObject nc = new JObject();
        JObject rc = new JObject();
        JObject nr = new JObject();
        // Frequencies above 999.9 are shown in kHz and rounded by F0: 2000 gives "2 kHz", 1250
        // gives "1 kHz", 500 gives "500 Hz". The Freq key keeps the raw value.
        float roomFreqValue = ((Rooms.Nc.Freq > 999.9f) ? (Rooms.Nc.Freq / 1000f) : Rooms.Nc.Freq);
        string post = ((Rooms.Nc.Freq > 999.9f) ? "kHz" : "Hz");
        string ncDesc = $"{Rooms.Nc.Display} ({roomFreqValue:F0} {post})";
        nc["Desc"] = ncDesc;
        nc["NumNc"] = Rooms.Nc.NumNc;
        nc["Freq"] = Rooms.Nc.Freq;
        nc["SIL"] = (int)Rooms.Nc.Sil;
        nc["Method"] = Resources.GIDS_NcMethodTangency ?? "";
        bool isInValidRange = Rooms.Nc.IsInValidRange;
        // Out-of-range results get index -1 and an empty curve array, so GetNcCurve is called only
        // with an index from GetNcCurveIndex.
        int curveIndex = (isInValidRange ? TaldeFen.GetNcCurveIndex(Rooms.Nc.NumNc) : (-1));
        nc["Valid"] = isInValidRange;
        nc["NcIndex"] = curveIndex;
        nc["NcCurve"] = (isInValidRange ? new JArray(Rooms.GetNcCurve(curveIndex)) : new JArray());
        // Only the low 16 bits of Classification are kept, so 0x00010002 becomes 2. The class text
        // appears only when that value is defined in RcSpectrumClass.
        RcSpectrumClass rcClassValues = (RcSpectrumClass)((int)Rooms.Rc.Classification & 65535);
        string cl = ((!rcClassValues.IsDefined()) ? string.Empty : (" (" + rcClassValues.GetShortDisplayString(true) + ")"));
        string rcDesc = Rooms.Rc.Display + cl;
        rc["Desc"] = rcDesc;
        rc["NumRc"] = Rooms.Rc.NumRc;
        rc["LMF"] = Rooms.Rc.Lmf;
        rc["QAI"] = Rooms.Rc.Qai;
        rc["Class"] = (rcClassValues.IsDefined() ? (rcClassValues.GetLocalizedDisplayString(true, DisplayStringType.DisplayString) ?? "") : string.Empty);
        isInValidRange = Rooms.Rc.IsInValidRange;
        curveIndex = (isInValidRange ? TaldeFen.GetRcCurveIndex(Rooms.Rc.NumRc) : (-1));
        rc["Valid"] = isInValidRange;
        rc["RcIndex"] = curveIndex;
        rc["RcCurve"] = (isInValidRange ? new JArray(Rooms.GetRcCurve(curveIndex)) : new JArray());
        roomFreqValue = ((Rooms.Nr.Freq > 999.9f) ? (Rooms.Nr.Freq / 1000f) : Rooms.Nr.Freq);
        post = ((Rooms.Nr.Freq > 999.9f) ? "kHz" : "Hz");
        string nrDesc = $"{Rooms.Nr.Display} ({roomFreqValue:F0} {post})";
        nr["Desc"] = nrDesc;
        nr["NumNr"] = Rooms.Nr.NumNr;
        nr["Freq"] = Rooms.Nr.Freq;
        isInValidRange = Rooms.Nr.IsInValidRange;
        curveIndex = (isInValidRange ? TaldeFen.GetNrCurveIndex(Rooms.Nr.NumNr) : (-1));
        nr["Valid"] = isInValidRange;
        nr["NrIndex"] = curveIndex;
        nr["NrCurve"] = (isInValidRange ? new JArray(Rooms.GetNrCurve(curveIndex)) : new JArray());
        rooms["NC"] = nc;
        rooms["RC"] = rc;
        rooms["NR"] = nr;
        return rooms;
    }

    /// <summary>
    /// Sets the overload count and duration from the overall data when its version is at least 7.
    /// Older records derive them from time history instead.
    /// </summary>
    public void SetOverloadInfo()
    {
        if (OverallDataVer >= 7)
        {
            NumOverloads = (int)OverallData.overloadCount;
            OverloadCount = OverallData.overloadCount;
            OverloadDuration = (float)OverallData.overloadDuration;
            return;
        }
        // Values are reset first, so a record with no flagged entries ends with zero count and
        // duration.
        NumOverloads = 0;
        OverloadCount = 0u;
        OverloadDuration = 0f;
        // Each flagged entry counts as one overload lasting one period: 12 flagged entries at a 5
        // s period give a count of 12 and a duration of 60.
        List<TimeHistoryEntry_t> entries = TimeHistory.Where((TimeHistoryEntry_t x) => x.Flags.HasFlag(TimeHistoryFlags.OVERLOAD)).ToList();
        if (entries.Count > 0)
        {
            float period = this.GetDurationPeriod(MeasSettings.TimeHistoryPeriod);
            OverloadDuration = period * (float)entries.Count;
            NumOverloads = entries.Count;
            OverloadCount = (uint)entries.Count;
        }
    }

	/// <summary>
	/// Precedence is the ThPeriod override, then the enum mapping when UsesTimeHistoryPeriodEnum is
	/// set, else the raw integer taken as seconds. With no override and the enum in use,
	/// DTH_PERIOD_15S gives 15.
	/// </summary>
	public float GetDurationPeriod(int timeHistoryPeriod)
	{
		float period = timeHistoryPeriod;
		if (ThPeriod.HasValue)
		{
			period = ThPeriod.Value;
		}
		else if (UsesTimeHistoryPeriodEnum)
		{
			// Enum values outside these cases leave the raw integer as the period.
			switch ((DosTimeHistPeriod_t)timeHistoryPeriod)
			{
			case DosTimeHistPeriod_t.DTH_PERIOD_1S:
				period = 1f;
				break;
			case DosTimeHistPeriod_t.DTH_PERIOD_5S:
				period = 5f;
				break;
			case DosTimeHistPeriod_t.DTH_PERIOD_15S:
				period = 15f;
				break;
			case DosTimeHistPeriod_t.DTH_PERIOD_30S:
				period = 30f;
				break;
			case DosTimeHistPeriod_t.DTH_PERIOD_60S:
				period = 60f;
				break;
			}
		}
		return period;
	}

	/// <summary>
	/// Period in seconds for the record's own time-history setting.
	/// </summary>
	public float GetTimeHistoryPeriod()
	{
		return this.GetDurationPeriod(MeasSettings.TimeHistoryPeriod);
	}

    /// <summary>
    /// Rows are 1-based. Start is raised to at least 1 and stop is clamped to 1 through the entry
    /// count. The chosen rows only supply timestamps; the entries changed are found by timestamp.
    /// </summary>
    public void ModEditBandInRecord(int startRow, int stopRow, float offset = 0f, bool exclude = false)
    {
        startRow = ((startRow >= 1) ? startRow : 1);
        stopRow = ((stopRow >= 1) ? stopRow : 1);
        stopRow = ((stopRow <= TimeHistory.Count - 1 + 1) ? stopRow : (TimeHistory.Count - 1 + 1));
        ulong start = TimeHistory[startRow - 1].TimestampMs;
        ulong stop = TimeHistory[stopRow - 1].TimestampMs;
        // Assumes ascending timestamps. Entries sharing the start or stop row's timestamp are
        // included even outside the rows, and a stop row earlier than the start row changes
        // nothing. Rows 3 to 4 mark entries 3 and 4 when their timestamps are distinct.
        foreach (TimeHistoryEntry_t entry in TimeHistory.SkipWhile((TimeHistoryEntry_t record) => record.TimestampMs < start).TakeWhile((TimeHistoryEntry_t record) => record.TimestampMs <= stop))
        {
            // Both values are overwritten, not added to, so a later edit over the same span
            // replaces an earlier offset.
            entry.exclude = exclude;
            entry.offset = offset;
        }
    }
}
