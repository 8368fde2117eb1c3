/*
 * Builds a JSON report of a record's overall measurement data and caches it in _overallFileJson,
 * so the tree is built once and later calls return the same object. Under the root key
 * "OverallFile" it places meter identity and settings. When detector data exists, it adds summary,
 * overload, dose, exposure, exceedance, statistics, community-noise, under-range and octave-band
 * sections. A flat "overallData" object gathers the same figures as plain strings, with "---" or
 * "NA" marking values that cannot be computed. Any exception is caught, so whatever was filled
 * before the failure is what gets cached and returned.
 */
using System;
using System.Linq;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using System.Xml.Serialization;
using BrireTo.SDK.LorvaDex.MetaData;
using System.Globalization;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    public partial class SpartanRecord : Base.LDRecordBase<SpartanMetaRecord>, ISpartanRecord
    {
        /// <summary>
        /// Builds the tree lazily. Callers receive the cached JObject itself rather than a copy, so
        /// any change they make to it also changes what later callers see.
        /// </summary>
        public virtual JObject GetOverallDataJson()
        {
            // Only the first call, or a call made after something sets the field back to null,
            // does the building work.
            if (_overallFileJson is null)
            {
                try
                {
                    // Used only in the octave-band section near the end, where it picks how many
                    // bins are exported.
                    var is730 = MeterType.Is730();
                    // The cache is assigned before any section is filled. If a later step throws,
                    // the partly filled object stays cached, and it is returned now and on every
                    // later call.
                    _overallFileJson = new JObject();
                    var json = new JObject();
                    _overallFileJson["OverallFile"] = json;

                    // The locale is chosen from the current culture's decimal separator. A "."
                    // gives "en-US", and any other separator, such as ",", gives "fr-FR".
                    var locale = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator == "." ? "en-US" : "fr-FR";

                    json["locale"] = locale;
                    // Serializes DeviceInfo's public members first. The lines below then overwrite
                    // or add specific keys on top of that object.
                    json["meter"] = JObject.FromObject(DeviceInfo);
                    var model = MeterType.GetFullModelString();
                    // The check is a case-sensitive search for a capital "A" anywhere in the
                    // firmware version string. Its result changes both the model text and the
                    // default manufacturer.
                    var WD = DeviceInfo.FWVersion.Contains("A");

                    if (WD)
                    {
                        // Replaces every occurrence of "Spartan " (with its trailing space) by
                        // "WD-". Model strings without that exact text are left unchanged.
                        model = model.Replace("Spartan ", "WD-");
                    }

                    json["meter"]["Model"] = model;
                    json["meter"]["FWVersion"] = DeviceInfo.FWVersion;
                    json["meter"]["HWVersion"] = DeviceInfo.HWVersion;
                    json["meter"]["SerialNumber"] = DeviceInfo.SerialNumber;
                    // The "00.00" format pads to at least two integer digits and two decimals, so
                    // 5.5 becomes "05.50". The decimal separator comes from the current culture.
                    json["meter"]["Sensitivity"] = $"{DeviceInfo.Sensitivity:00.00}";
                    // A non-empty manufacturer reported by the device wins. Otherwise the value
                    // falls back according to the firmware check above.
                    json["meter"]["Manufacturer"] = (!string.IsNullOrEmpty(DeviceInfo.Manufacturer)) ? DeviceInfo.Manufacturer : WD ? "SOLVAVEX" : "BrireTo";
                    json["meter"]["User"] = User;
                    json["meter"]["JobDescription"] = JobDescription;
                    json["meter"]["Location"] = Location;
                    json["meter"]["Notes"] = GenInfoNote;
                    json["meter"]["UniqueFileId"] = UniqueFileId;

                    // A null Options array is replaced by eight zeros, so the key always holds an
                    // array.
                    json["meter"]["Options"] = JArray.FromObject(DeviceInfo.Options is not null ? DeviceInfo.Options : new uint[8]);

                    if (Issues.Any())
                    {
                        // Issues are joined with newline characters. The key is omitted entirely
                        // when there are no issues.
                        json["meter"]["Issues"] = String.Join('\n', Issues);
                    }

                    var settings = new JObject();
                    json["settings"] = settings;

                    // The settings object is filled by GetSettingsFromRecord first. The "system"
                    // and "meas" keys are set after it, so they replace any keys of the same name
                    // that it wrote.
                    GetSettingsFromRecord(json["settings"] as JObject);

                    settings["system"] = GetSystemSettingsAsJson();
                    settings["meas"] = GetMeasSettingsAsJson();

                    if (AgencyInfo is not null)
                    {
                        // The "agencySeal" key is present only when agency information exists.
                        settings["agencySeal"] = GetAgencyInfoAsJson(AgencyInfo);
                    }

                    // This object always ends up under "overallData", even when detector data is
                    // missing. In that case it holds only this entry, which is "NA" unless time
                    // history is enabled and detectors exist.
                    var timeHistInfo = new JObject
                    {
                        ["TimeHistRecords"] = TimeHistoryEnabled && OverallData.detectors is not null ? $"{TimeHistory.Count} Records" : "NA",
                    };

                    // Every section from here on needs the detector array. Without it, the output
                    // has only meter, settings and the minimal "overallData".
                    if (OverallData.detectors is not null)
                    {
                        // This count is the divisor and multiplier for the averages and exposures
                        // below. It is used alongside the per-second constants there.
                        var runTime = OverallData.overallCount;
                        var overallSummary = GetOverallSummaryAsJson(OverallData, runTime);
                        json["summary"] = overallSummary;
                        // Copies the two overload fields out of the summary just built, so
                        // "Overload" repeats values from "summary".
                        var overloadSummary = new JObject
                        {
                            ["OverloadCount"] = overallSummary["OverloadCount"],
                            ["OverloadDuration"] = overallSummary["OverloadDuration"],
                        };
                        json["Overload"] = overloadSummary;
                        var doseSummary = GetDoseSummaryAsJson(OverallData, runTime);
                        json["dose"] = doseSummary;
                        timeHistInfo["FileName"] = DataFileName;
                        timeHistInfo["StartTime"] = getDateTime(OverallData.startTime);
                        timeHistInfo["StopTime"] = getDateTime(OverallData.stopTime);
                        timeHistInfo["RunTime"] = TaldeFen.GetFormattedDuration(runTime, false, false);
                        // The float cast avoids integer division. For example, 30 motion counts
                        // over a runTime of 600 gives 30 * 100 / 600 = 5. A runTime of zero or
                        // less reports FormatValue(0) instead of dividing.
                        timeHistInfo["MotionPerc"] = runTime <= 0 ? string.Empty + FormatValue(0) : string.Empty + FormatValue((float)OverallData.overallMotionCount * 100 / runTime);
                        // Reports the interval count only for X21 meters that have measurement
                        // history; otherwise the value is 0.
                        timeHistInfo["MeasHistRecords"] = MeterType.IsX21() && IsMeasHistAvailable() ? Intervals.Count : 0;

                        var LEQ = Leq;
                        // SEL is Leq plus runTime converted by ToDecibels. It is 0 when there is
                        // no run time.
                        var runTimeLeq = runTime > 0 ? LEQ + ((float)runTime).ToDecibels() : 0;

                        // The !(x > 0) test turns zero, negative and NaN results into "---".
                        var sel = !(runTimeLeq > 0) ? "---" : string.Empty + FormatValue(runTimeLeq);
                        timeHistInfo["SEL"] = sel;

                        // Averages the linear level of the detector indexed by the selected
                        // frequency weighting's integer value over runTime. The index assumes the
                        // detectors array is long enough for that value.
                        var avgPawAtLinearLevel = runTime > 0 ? OverallData.detectors[(int)FreqWeighting].linear.level / (float)runTime : 0;

                        // Despite its name, runTimeLeq is reused from here on to hold exposure
                        // values. Each exposure is the average level times the 20 µPa squared
                        // constant times a duration.
                        runTimeLeq = runTime > 0 ? avgPawAtLinearLevel * SlmConstants.TwentyMicroPaSquared * runTime : 0;
                        var exposure = !(runTimeLeq > 0) ? "---" : string.Empty + FormatValue(runTimeLeq, 1, 0);
                        timeHistInfo["E (Pa2s)"] = exposure;

                        // Same exposure as above, but scaled to an 8-hour duration instead of the
                        // measured run time.
                        runTimeLeq = runTime > 0 ? avgPawAtLinearLevel * SlmConstants.TwentyMicroPaSquared * SlmConstants.SecondsPer8Hours : 0;
                        exposure = !(runTimeLeq > 0) ? "---" : string.Empty + FormatValue(runTimeLeq, 1, 0);
                        timeHistInfo["E8 (Pa2s)"] = exposure;

                        // Same exposure, scaled to a 40-hour duration.
                        runTimeLeq = runTime > 0 ? avgPawAtLinearLevel * SlmConstants.TwentyMicroPaSquared * SlmConstants.SecondsPer40Hours : 0;
                        exposure = !(runTimeLeq > 0) ? "---" : string.Empty + FormatValue(runTimeLeq, 1, 0);
                        timeHistInfo["E40 (Pa2s)"] = exposure;

                        // Dividing by the seconds-per-hour constant converts the Pa²s exposure to
                        // Pa²h.
                        runTimeLeq = runTime > 0 ? avgPawAtLinearLevel * SlmConstants.TwentyMicroPaSquared * runTime / SlmConstants.SecondsPerHour : 0;
                        exposure = !(runTimeLeq > 0) ? "---" : string.Empty + FormatValue(runTimeLeq, 1, 0);
                        timeHistInfo["E (Pa2h)"] = exposure;

                        // The float cast keeps the ratio of the two constants from being truncated
                        // by integer division.
                        runTimeLeq = runTime > 0 ? avgPawAtLinearLevel * SlmConstants.TwentyMicroPaSquared * ((float)SlmConstants.SecondsPer8Hours / SlmConstants.SecondsPerHour) : 0;
                        exposure = !(runTimeLeq > 0) ? "---" : string.Empty + FormatValue(runTimeLeq, 1, 0);
                        timeHistInfo["E8 (Pa2h)"] = exposure;

                        // The 40-hour exposure in Pa²h, using the same float-cast ratio as the
                        // 8-hour case.
                        runTimeLeq = runTime > 0 ? avgPawAtLinearLevel * SlmConstants.TwentyMicroPaSquared * ((float)SlmConstants.SecondsPer40Hours / SlmConstants.SecondsPerHour) : 0;
                        exposure = !(runTimeLeq > 0) ? "---" : string.Empty + FormatValue(runTimeLeq, 1, 0);
                        timeHistInfo["E40 (Pa2h)"] = exposure;

                        // Reuses the strings computed above under HTML-marked keys for display.
                        // The weighting's enum name is placed in each subscript.
                        var exposureSummary = new JObject
                        {
                            [$"<span>SEL</span><sub>{FreqWeighting}</sub> (dB)"] = timeHistInfo["SEL"],
                            [$"<span>E</span><sub>{FreqWeighting}</sub><span> (Pa²s)</span>"] = timeHistInfo["E (Pa2s)"],
                            [$"<span>E</span><sub>{FreqWeighting},8h</sub><span> (Pa²s)</span>"] = timeHistInfo["E8 (Pa2s)"],
                            [$"<span>E</span><sub>{FreqWeighting},40h</sub><span> (Pa²s)</span>"] = timeHistInfo["E40 (Pa2s)"],
                            [$"<span>E</span><sub>{FreqWeighting}</sub><span> (Pa²h)</span>"] = timeHistInfo["E (Pa2h)"],
                            [$"<span>E</span><sub>{FreqWeighting},8h</sub><span> (Pa²h)</span>"] = timeHistInfo["E8 (Pa2h)"],
                            [$"<span>E</span><sub>{FreqWeighting},40h</sub><span> (Pa²h)</span>"] = timeHistInfo["E40 (Pa2h)"],

                        };

                        json["Exposure"] = exposureSummary;

                        var freqSelect = (int)FreqWeighting;
                        var timeSelect = (int)TimeWeighting;
                        var peakSelect = (int)PeakWeighting;
                        var modified = string.Empty;
                        // Builds the level label from the frequency and time weightings. An empty
                        // modifier means no suffix is requested.
                        var weightDetector = SlmLegacy.MakeLWeightDetectorString(freqSelect, timeSelect, modified);
                        DetectorTs_t overallDet;
                        string levelString, timeAtString;

                        // Threshold indices are fixed: excd[0] and excd[1] are SPL1 and SPL2, and
                        // excd[2] through excd[4] are PEAK1 to PEAK3. At least five entries are
                        // therefore required.
                        if (ExcdData.excd != null)
                        {
                            timeHistInfo["SPL1"] = $"{weightDetector} > {SPL1:F1}";
                            // The cast to JToken gives both branches a common type, so "---" and
                            // numeric counts can share one expression. A RunTimeSeconds of zero
                            // hides all counts and durations.
                            timeHistInfo["SPL1Count"] = RunTimeSeconds == 0 ? "---" : (JToken)ExcdData.excd[0].count;
                            timeHistInfo["SPL1Duration"] = RunTimeSeconds == 0 ? "---" : (JToken)ExcdData.excd[0].duration;

                            timeHistInfo["SPL2"] = $"{weightDetector} > {SPL2:F1}";
                            timeHistInfo["SPL2Count"] = RunTimeSeconds == 0 ? "---" : (JToken)ExcdData.excd[1].count;
                            timeHistInfo["SPL2Duration"] = RunTimeSeconds == 0 ? "---" : (JToken)ExcdData.excd[1].duration;


                            // Peak labels use the peak weighting with a time selection of -1 and
                            // the "pk" modifier.
                            modified = "pk";
                            weightDetector = SlmLegacy.MakeLWeightDetectorString(peakSelect, -1, modified);

                            timeHistInfo["PEAK1"] = $"{weightDetector} > {Peak1:F1}";
                            timeHistInfo["PEAK1Count"] = RunTimeSeconds == 0 ? "---" : (JToken)ExcdData.excd[2].count;
                            timeHistInfo["PEAK1Duration"] = RunTimeSeconds == 0 ? "---" : (JToken)ExcdData.excd[2].duration;

                            timeHistInfo["PEAK2"] = $"{weightDetector} > {Peak2:F1}";
                            timeHistInfo["PEAK2Count"] = RunTimeSeconds == 0 ? "---" : (JToken)ExcdData.excd[3].count;
                            timeHistInfo["PEAK2Duration"] = RunTimeSeconds == 0 ? "---" : (JToken)ExcdData.excd[3].duration;

                            timeHistInfo["PEAK3"] = $"{weightDetector} > {Peak3:F1}";
                            timeHistInfo["PEAK3Count"] = RunTimeSeconds == 0 ? "---" : (JToken)ExcdData.excd[4].count;
                            timeHistInfo["PEAK3Duration"] = RunTimeSeconds == 0 ? "---" : (JToken)ExcdData.excd[4].duration;

                            // Repeats the same counts and durations, but with HTML labels that add
                            // " dB", for the "Exceedance" section.
                            var exceedanceSummary = new JObject();
                            json["Exceedance"] = exceedanceSummary;

                            // The modifier must be reset here, or the "pk" set above would carry
                            // into the SPL labels.
                            modified = string.Empty;
                            weightDetector = SlmLegacy.MakeLWeightDetectorHTML(freqSelect, timeSelect, modified);

                            exceedanceSummary["SPL1"] = $"{weightDetector}<span> > {SPL1:F1} dB</span>";
                            exceedanceSummary["SPL1Count"] = RunTimeSeconds == 0 ? "---" : (JToken)ExcdData.excd[0].count;
                            exceedanceSummary["SPL1Duration"] = RunTimeSeconds == 0 ? "---" : (JToken)ExcdData.excd[0].duration;

                            exceedanceSummary["SPL2"] = $"{weightDetector}<span> > {SPL2:F1} dB</span>";
                            exceedanceSummary["SPL2Count"] = RunTimeSeconds == 0 ? "---" : (JToken)ExcdData.excd[1].count;
                            exceedanceSummary["SPL2Duration"] = RunTimeSeconds == 0 ? "---" : (JToken)ExcdData.excd[1].duration;

                            modified = "pk";
                            weightDetector = SlmLegacy.MakeLWeightDetectorHTML(peakSelect, -1, modified);

                            exceedanceSummary["PEAK1"] = $"{weightDetector}<span> > {Peak1:F1} dB</span>";
                            exceedanceSummary["PEAK1Count"] = RunTimeSeconds == 0 ? "---" : (JToken)ExcdData.excd[2].count;
                            exceedanceSummary["PEAK1Duration"] = RunTimeSeconds == 0 ? "---" : (JToken)ExcdData.excd[2].duration;

                            exceedanceSummary["PEAK2"] = $"{weightDetector}<span> > {Peak2:F1} dB</span>";
                            exceedanceSummary["PEAK2Count"] = RunTimeSeconds == 0 ? "---" : (JToken)ExcdData.excd[3].count;
                            exceedanceSummary["PEAK2Duration"] = RunTimeSeconds == 0 ? "---" : (JToken)ExcdData.excd[3].duration;

                            exceedanceSummary["PEAK3"] = $"{weightDetector}<span> > {Peak3:F1} dB</span>";
                            exceedanceSummary["PEAK3Count"] = RunTimeSeconds == 0 ? "---" : (JToken)ExcdData.excd[4].count;
                            exceedanceSummary["PEAK3Duration"] = RunTimeSeconds == 0 ? "---" : (JToken)ExcdData.excd[4].duration;
                        }

                        // Percentile statistics are exported only when Ln is enabled and Ln data
                        // exists.
                        if (IsLnEnabled() && LnData.lnData != null)
                        {
                            freqSelect = (int)LnFreqWeighting;
                            // Linear time weighting maps to a time selection of -1 with the "eq"
                            // modifier. Any other time weighting uses its integer value with no
                            // modifier.
                            timeSelect = DetectorSelect.Linear != LnTimeWeighting ? (int)LnTimeWeighting : -1;
                            modified = DetectorSelect.Linear != LnTimeWeighting ? string.Empty : "eq";
                            weightDetector = SlmLegacy.MakeLWeightDetectorString(freqSelect, timeSelect, modified);
                            // A default configuration, built from the constants, is used when the
                            // record has none.
                            var lnFormat = LnStatConfig ?? new LnStatConfig(SpartanConstants.LnBinsPerdB, SpartanConstants.LnLowerdB, SpartanConstants.LnUpperdB);

                            for (var lnIndex = 0; lnIndex < SpartanConstants.NumLn; lnIndex++)
                            {
                                levelString = $"LN{lnIndex + 1}";
                                // The plain-text entries use the configuration's range-aware
                                // formatting. The X21 "Statistics" entries below use FormatValue
                                // directly, so the two can show different text for the same level.
                                var displayString = lnFormat.GetFormattedLevelWithinRange(LnData.lnData[lnIndex]);
                                timeHistInfo[levelString] = $"{weightDetector} {LnPercentiles[lnIndex]:F1} : {displayString}";
                            }
                            if (MeterType.IsX21())
                            {
                                var statisticsObj = new JObject();
                                for (var lnIndex = 0; lnIndex < SpartanConstants.NumLn; lnIndex++)
                                {
                                    levelString = $"LN{lnIndex + 1}";
                                    statisticsObj[levelString] = $"{weightDetector} <sub>{LnPercentiles[lnIndex]:F1}</sub> : {FormatValue(LnData.lnData[lnIndex])}";
                                }
                                json["Statistics"] = statisticsObj;
                            }
                        }

                        // gather some basic data from the overall data to
                        // create the overall table.
                        int index = 0;
                        // Detector indices 0, 1 and 2 feed the A, C and Z keys respectively. Each
                        // level goes through ToDecibels and FormatValue, and a null result becomes
                        // an empty string.
                        overallDet = OverallData.detectors[index];
                        levelString = FormatValue(overallDet.peak.max.ToDecibels()) ?? string.Empty;
                        timeAtString = getDateTime(overallDet.peak.tmax);

                        timeHistInfo["LApk"] = levelString;
                        timeHistInfo["TApk"] = timeAtString;

                        timeHistInfo["LASmin"] = FormatValue(overallDet.slow.min.ToDecibels()) ?? string.Empty;
                        timeHistInfo["TASmin"] = getDateTime(overallDet.slow.tmin);

                        timeHistInfo["LASmax"] = FormatValue(overallDet.slow.max.ToDecibels()) ?? string.Empty;
                        timeHistInfo["TASmax"] = getDateTime(overallDet.slow.tmax);

                        timeHistInfo["LAFmin"] = FormatValue(overallDet.fast.min.ToDecibels()) ?? string.Empty;
                        timeHistInfo["TAFmin"] = getDateTime(overallDet.fast.tmin);

                        timeHistInfo["LAFmax"] = FormatValue(overallDet.fast.max.ToDecibels()) ?? string.Empty;
                        timeHistInfo["TAFmax"] = getDateTime(overallDet.fast.tmax);

                        timeHistInfo["LAImin"] = FormatValue(overallDet.impulse.min.ToDecibels()) ?? string.Empty;
                        timeHistInfo["TAImin"] = getDateTime(overallDet.impulse.tmin);

                        timeHistInfo["LAImax"] = FormatValue(overallDet.impulse.max.ToDecibels()) ?? string.Empty;
                        timeHistInfo["TAImax"] = getDateTime(overallDet.impulse.tmax);

                        index = 1;

                        // Second detector block: the C-weighted keys.
                        overallDet = OverallData.detectors[index];
                        levelString = FormatValue(overallDet.peak.max.ToDecibels()) ?? string.Empty;
                        timeAtString = getDateTime(overallDet.peak.tmax);

                        timeHistInfo["LCpk"] = levelString;
                        timeHistInfo["TCpk"] = timeAtString;

                        timeHistInfo["LCSmin"] = FormatValue(overallDet.slow.min.ToDecibels()) ?? string.Empty;
                        timeHistInfo["TCSmin"] = getDateTime(overallDet.slow.tmin);

                        timeHistInfo["LCSmax"] = FormatValue(overallDet.slow.max.ToDecibels()) ?? string.Empty;
                        timeHistInfo["TCSmax"] = getDateTime(overallDet.slow.tmax);

                        timeHistInfo["LCFmin"] = FormatValue(overallDet.fast.min.ToDecibels()) ?? string.Empty;
                        timeHistInfo["TCFmin"] = getDateTime(overallDet.fast.tmin);

                        timeHistInfo["LCFmax"] = FormatValue(overallDet.fast.max.ToDecibels()) ?? string.Empty;
                        timeHistInfo["TCFmax"] = getDateTime(overallDet.fast.tmax);

                        timeHistInfo["LCImin"] = FormatValue(overallDet.impulse.min.ToDecibels()) ?? string.Empty;
                        timeHistInfo["TCImin"] = getDateTime(overallDet.impulse.tmin);

                        timeHistInfo["LCImax"] = FormatValue(overallDet.impulse.max.ToDecibels()) ?? string.Empty;
                        timeHistInfo["TCImax"] = getDateTime(overallDet.impulse.tmax);

                        index = 2;

                        // Third detector block: the Z-weighted keys.
                        overallDet = OverallData.detectors[index];
                        levelString = FormatValue(overallDet.peak.max.ToDecibels()) ?? string.Empty;
                        timeAtString = getDateTime(overallDet.peak.tmax);

                        timeHistInfo["LZpk"] = levelString;
                        timeHistInfo["TZpk"] = timeAtString;

                        timeHistInfo["LZSmin"] = FormatValue(overallDet.slow.min.ToDecibels()) ?? string.Empty;
                        timeHistInfo["TZSmin"] = getDateTime(overallDet.slow.tmin);

                        timeHistInfo["LZSmax"] = FormatValue(overallDet.slow.max.ToDecibels()) ?? string.Empty;
                        timeHistInfo["TZSmax"] = getDateTime(overallDet.slow.tmax);

                        timeHistInfo["LZFmin"] = FormatValue(overallDet.fast.min.ToDecibels()) ?? string.Empty;
                        timeHistInfo["TZFmin"] = getDateTime(overallDet.fast.tmin);

                        timeHistInfo["LZFmax"] = FormatValue(overallDet.fast.max.ToDecibels()) ?? string.Empty;
                        timeHistInfo["TZFmax"] = getDateTime(overallDet.fast.tmax);

                        timeHistInfo["LZImin"] = FormatValue(overallDet.impulse.min.ToDecibels()) ?? string.Empty;
                        timeHistInfo["TZImin"] = getDateTime(overallDet.impulse.tmin);

                        timeHistInfo["LZImax"] = FormatValue(overallDet.impulse.max.ToDecibels()) ?? string.Empty;
                        timeHistInfo["TZImax"] = getDateTime(overallDet.impulse.tmax);

                        // These equivalent levels come from record properties rather than from the
                        // detector array.
                        timeHistInfo["LAeq"] = FormatValue(LAeq) ?? string.Empty;
                        timeHistInfo["LCeq"] = FormatValue(LCeq) ?? string.Empty;
                        timeHistInfo["LZeq"] = FormatValue(LZeq) ?? string.Empty;
                        timeHistInfo["LC-A"] = FormatValue(LCminusA) ?? string.Empty;
                        timeHistInfo["LAIeq"] = FormatValue(LAIeq) ?? string.Empty;

                        if (MeterType.IsX21())
                        {
                            // This call happens before the next two writes to timeHistInfo. If it
                            // reads timeHistInfo during the call, it sees LC-A from LCminusA and
                            // no overloadCount.
                            var statisticsObj = GetAnyDataAsJson(timeHistInfo);
                            json["AnyData"] = statisticsObj;

                            // On X21 meters, LC-A is replaced by the difference of the two
                            // equivalent levels computed here.
                            timeHistInfo["LC-A"] = FormatValue(LCeq - LAeq);
                            timeHistInfo["overloadCount"] = OverloadCount;

                            // The community-noise section is added only when community-noise data
                            // is available.
                            if (IsCommunityNoiseAvailable())
                            {
                                var communityNoiseObj = new JObject
                                {
                                    ["LDN"] = FormatValue(GetLdn()) ?? string.Empty,
                                    ["LDNDay"] = FormatValue(GetLdnDay()) ?? string.Empty,
                                    ["LDNNight"] = FormatValue(GetLdnNight()) ?? string.Empty,
                                    ["LDEN"] = FormatValue(GetLden()) ?? string.Empty,
                                    ["LDENDay"] = FormatValue(GetLdenDay()) ?? string.Empty,
                                    ["LDENEvening"] = FormatValue(GetLdenEve()) ?? string.Empty,
                                    ["LDENNight"] = FormatValue(GetLdenNight()) ?? string.Empty,
                                };
                                json["Community"] = communityNoiseObj;
                            }

                            // Array indices 0, 1 and 2 again map to the A, C and Z keys.
                            var underRangeLimits = new JObject();
                            index = 0;
                            underRangeLimits["URApeak"] = FormatValue(NFUnderRangeLimitsPeak[index]) ?? string.Empty;
                            underRangeLimits["URAlimit"] = FormatValue(NFUnderRangeLimitsRms[index]) ?? string.Empty;
                            underRangeLimits["URAnoise"] = FormatValue(NFUnderNoiseFloor[index]) ?? string.Empty;

                            index = 1;
                            underRangeLimits["URCpeak"] = FormatValue(NFUnderRangeLimitsPeak[index]) ?? string.Empty;
                            underRangeLimits["URClimit"] = FormatValue(NFUnderRangeLimitsRms[index]) ?? string.Empty;
                            underRangeLimits["URCnoise"] = FormatValue(NFUnderNoiseFloor[index]) ?? string.Empty;

                            index = 2;
                            underRangeLimits["URZpeak"] = FormatValue(NFUnderRangeLimitsPeak[index]) ?? string.Empty;
                            underRangeLimits["URZlimit"] = FormatValue(NFUnderRangeLimitsRms[index]) ?? string.Empty;
                            underRangeLimits["URZnoise"] = FormatValue(NFUnderNoiseFloor[index]) ?? string.Empty;

                            json["UnderRange"] = underRangeLimits;
                        }

                        // Octave-band data is exported only when it exists and the setting is
                        // enabled.
                        if (ObaData.oba != null && ObaEnabled)
                        {
                            var obaDataObj = new JObject();
                            json["obaData"] = obaDataObj;

                            var startOba = 0;
                            // Starts at bin 0. The bin count depends on the meter type.
                            var numOba = is730 ? SpartanConstants.NumOba : SpartanConstants.Num821OctaveBins;

                            // Third-octave mode skips the leading octave bins and takes the
                            // third-octave bins that follow. This overrides the count chosen
                            // above.
                            if (PropObaSetting_t.PROP_13 == MeasSettings.OBAEnable)
                            {
                                startOba = SpartanConstants.Num821OctaveBins;
                                numOba = SpartanConstants.Num821ThirdBins;
                            }

                            // The per-band equivalent level is the linear level divided by
                            // runTime, then converted with ToDecibels(true). Skip and Take return
                            // fewer bins if the array is shorter than expected.
                            obaDataObj["ObaLZeq"] = new JArray(ObaData.oba.Skip(startOba).Take(numOba).Select(v => (v.linear.level / runTime).ToDecibels(true)));
                            obaDataObj["ObaLZMax"] = new JArray(ObaData.oba.Skip(startOba).Take(numOba).Select(v => v.slow.max.ToDecibels(true)));
                            obaDataObj["ObaLZMin"] = new JArray(ObaData.oba.Skip(startOba).Take(numOba).Select(v => v.slow.min.ToDecibels(true)));
                        }
                    }

                    // Attached last, so it includes every entry written to timeHistInfo above.
                    json["overallData"] = timeHistInfo;
                }
                catch (Exception ex)
                {
                    // The exception is not rethrown. Callers get whatever was built before the
                    // failure.
                    ex.ToFullExceptionString();
                }
            }

            // Returns the shared cached object, which may be only partly filled.
            return _overallFileJson;
        }
    }
}
