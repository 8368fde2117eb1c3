/*
 * Turns a record's measurement-history intervals into a JSON table and exports its settings as
 * JSON; it also normalizes line endings in strings. GetMeasHistRecordsAsJson caches its result in
 * _measHistJson. It builds the column headers (_intervalHeaders) and the parallel per-column
 * formats (_cellFormat) once, then appends one row per interval in the same group order: fixed
 * columns, per-weighting levels, LN, octave spectra, then overloads. GetSettingsFromRecord
 * serializes MeasSettings, SysSettings and CustomReportSettings through one serializer whose
 * contract resolver is keyed to this record's MeterType. HandleLineFeeds converts CR/LF variants
 * to LF and, on iOS, escapes them.
 */
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Utilities;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrireTo.SDK.MimeMex.Properties;
using System.Xml.Schema;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    public partial class SpartanRecord : LDRecordBase<SpartanMetaRecord>, ISpartanRecord
    {
        /// <summary>
        /// Returns the cached table unless it is null or replaceExisting is true. The work is
        /// synchronous and wrapped with Task.FromResult. first and last select a half-open range of
        /// Intervals. When measurement history is unavailable, a rebuild leaves an empty JObject
        /// with no Headers, CellFormat or Data.
        /// </summary>
        public Task<JObject> GetMeasHistRecordsAsJson(int first = 0, int last = -1, bool replaceExisting = true)
        {
            // With replaceExisting false and a cached object present, the range arguments are
            // ignored and the earlier result is returned as is.
            if (_measHistJson == null || replaceExisting)
            {
                _measHistJson = new JObject();

                if (IsMeasHistAvailable())
                {
                    // Headers and formats are built only while _intervalHeaders is null, so later
                    // calls reuse the first layout even if the settings behind it change.
                    if (_intervalHeaders == null)
                    {
                        _intervalHeaders = new JArray
                        {
                            Resources.GIDS_recordNum,
                            Resources.GIDS_date,
                            Resources.GIDS_time,
                            Resources.GIDS_runDuration,
                            Resources.GIDS_runTime,
                            Resources.GIDS_pause
                        };

                        // Kept index-aligned with _intervalHeaders; a non-empty entry such as
                        // "h:mm:ss" marks a time-of-day column.
                        _cellFormat = new JArray
                        {
                            string.Empty,   // Record No.
                            string.Empty,   // Date
                            "h:mm:ss",      // Start
                            string.Empty,   // Elapsed
                            string.Empty,   // Run
                            string.Empty,   // Pause
                        };

                        // timeWeighting starts at -1, and the inner loop below also leaves it at
                        // -1, so the Leq and LE headers of every frequency weighting are built
                        // with -1.
                        var frqWeighting = 0;
                        var timeWeighting = -1;
                        string detString;
                        string s;
                        var htmlFmt = "L<sub>{0}{1}</sub>";
                        // Each frequency weighting contributes 17 columns: 3 level columns, 3 time
                        // weightings × 4 min/max columns, and 2 peak columns. This matches the 17
                        // values each data row adds per weighting.
                        for (frqWeighting = 0; frqWeighting < SpartanConstants.NumWeightings; frqWeighting++)
                        {
                            // first add Leq, LE and Leq of the first time weighting
                            detString = "eq";
                            s = SlmLegacy.MakeLWeightDetectorString(frqWeighting, timeWeighting, detString, htmlFmt);
                            _intervalHeaders.Add(s);
                            _cellFormat.Add(string.Empty);

                            detString = "E";
                            s = SlmLegacy.MakeLWeightDetectorString(frqWeighting, timeWeighting, detString, htmlFmt);
                            _intervalHeaders.Add(s);
                            _cellFormat.Add(string.Empty);

                            // This third level column uses time weighting 0, matching
                            // Lwteq[frqWeighting, 0] in the row loop.
                            detString = "eq";
                            s = SlmLegacy.MakeLWeightDetectorString(frqWeighting, 0, detString, htmlFmt);
                            _intervalHeaders.Add(s);
                            _cellFormat.Add(string.Empty);

                            // next add min and max with their times for the 3 time weightings
                            for (timeWeighting = 2; timeWeighting >= 0; timeWeighting--)
                            {
                                // Time weightings run in the order 2, 1, 0, and the row loop reads
                                // Min/Max in the same order. Each level column is followed by its
                                // time column.
                                detString = "min";
                                s = SlmLegacy.MakeLWeightDetectorString(frqWeighting, timeWeighting, detString, htmlFmt);
                                _intervalHeaders.Add(s);
                                _cellFormat.Add(string.Empty);
                                s = s + " " + Resources.GIDS_time;
                                _intervalHeaders.Add(s);
                                _cellFormat.Add("h:mm:ss");

                                detString = "max";
                                s = SlmLegacy.MakeLWeightDetectorString(frqWeighting, timeWeighting, detString, htmlFmt);
                                _intervalHeaders.Add(s);
                                _cellFormat.Add(string.Empty);
                                s = s + " " + Resources.GIDS_time;
                                _intervalHeaders.Add(s);
                                _cellFormat.Add("h:mm:ss");
                            }

                            // last add peak with its time
                            detString = "pk (max)";
                            // The peak label uses timeWeighting -1, the value left by the
                            // descending loop above.
                            s = SlmLegacy.MakeLWeightDetectorString(frqWeighting, timeWeighting, detString, htmlFmt);
                            _intervalHeaders.Add(s);
                            _cellFormat.Add(string.Empty);
                            s = s + " " + Resources.GIDS_time;
                            _intervalHeaders.Add(s);
                            _cellFormat.Add("h:mm:ss");
                        }

                        if (IsMeasHistLnAvailable())
                        {
                            // add LN percentiles
                            frqWeighting = (int)MeasSettings.LNFrequencyWeighting;
                            // A LINEAR LN detector maps to weighting -1 with detector "eq"; any
                            // other detector passes its own index with an empty detector string.
                            timeWeighting = DetectorSelect_t.DETECTOR_LINEAR != MeasSettings.LNTimeWeighting ? (int)MeasSettings.LNTimeWeighting : -1;
                            detString = DetectorSelect_t.DETECTOR_LINEAR != MeasSettings.LNTimeWeighting ? string.Empty : "eq";
                            s = SlmLegacy.MakeLWeightDetectorHTML(frqWeighting, timeWeighting, detString);
                            for (int j = 0; j < SpartanConstants.NumLn; j++)
                            {
                                // Each percentile is printed with one decimal, so a percentile of
                                // 10 gives a subscript of "10.0".
                                _intervalHeaders.Add($"{s} <sub>{LnPercentiles[j]:F1}</sub>");
                                _cellFormat.Add(string.Empty);
                            }
                        }

                        if (IsMeasHistObaAvailable())
                        {
                            // add overall, max and min spectra
                            frqWeighting = (int)MeasSettings.OBAFreqWeight;
                            // As in the LN block, a LINEAR detector is mapped to -1; the eq label
                            // always uses -1 regardless.
                            timeWeighting = DetectorSelect_t.DETECTOR_LINEAR != MeasSettings.OBATimeWeight ? (int)MeasSettings.OBATimeWeight : -1;
                            var eqString = SlmLegacy.MakeLWeightDetectorString(frqWeighting, -1, "eq");
                            var maxString = SlmLegacy.MakeLWeightDetectorString(frqWeighting, timeWeighting, "max");
                            var minString = SlmLegacy.MakeLWeightDetectorString(frqWeighting, timeWeighting, "min");
                            var obaSetting = MeasSettings.OBAEnable;
                            // Full-octave mode (PROP_11) labels 12 bands from ObaFullOctaveNoHz;
                            // any other mode labels 36 bands from ObaFrequency.
                            var numBin = obaSetting == PropObaSetting_t.PROP_11 ? 12 : 36;
                            var bandName = obaSetting == PropObaSetting_t.PROP_11 ? "1/1" : "1/3";

                            // Spectra are labelled in the order eq, max, min, the same order in
                            // which the rows add overallSpectra, maxSpectra and minSpectra.
                            for (int spectrum = 0; spectrum < 3; spectrum++)
                            {
                                string label;
                                switch (spectrum)
                                {
                                    case 0:
                                        label = eqString;
                                        break;
                                    case 1:
                                        label = maxString;
                                        break;
                                    default:
                                        label = minString;
                                        break;
                                }

                                for (int bin = 0; bin < numBin; bin++)
                                {
                                    var frequency = obaSetting == PropObaSetting_t.PROP_11 ? SlmConstants.ObaFullOctaveNoHz[bin] : SlmConstants.ObaFrequency[bin];
                                    _intervalHeaders.Add($"{bandName} {label} <sub>{frequency}</sub>");
                                    _cellFormat.Add(string.Empty);
                                }
                            }
                        }

                        // add overall number of overloads and cumulative overload duration
                        _intervalHeaders.Add(Resources.GIDS_numOverloads);
                        _intervalHeaders.Add(Resources.GIDS_overloadDuration);
                    }

                    _measHistJson["Headers"] = _intervalHeaders;
                    _measHistJson["CellFormat"] = _cellFormat;

                    /* Validate range */
                    first = first < 0 ? 0 : first < Intervals.Count ? first : Intervals.Count - 1;
                    // last is exclusive. With 10 intervals and first 2: last -1 gives 10, last 5
                    // stays 5, last 2 gives 3 (a single row), and last 20 or last 1 fall through
                    // to 10.
                    last = last < 0 ? Intervals.Count : (last > first && last <= Intervals.Count) ? last : last == first && first < Intervals.Count ? first + 1 : Intervals.Count;

                    var dataJArray = new JArray();

                    // go from first entry to last
                    for (int i = first; i < last; i++)
                    {
                        // Interval times are seconds since SlmConstants.Epoch. Durations are
                        // seconds turned into TimeSpan values.
                        var interval = Intervals[i];
                        // The six leading cells line up with the six fixed headers: record number
                        // (1-based), date, start time, elapsed (run plus pause), run, and pause.
                        var rowJArray = new JArray();

                        // add record number
                        rowJArray.Add($"{i + 1}");
                        //add start date
                        rowJArray.Add($"{SlmConstants.Epoch.AddSeconds(interval.StartTime):yyyy-MM-dd}");
                        // add start time
                        rowJArray.Add($" {SlmConstants.Epoch.AddSeconds(interval.StartTime):HHH:mm:ss}");
                        // add elapsed time
                        rowJArray.Add($" {TimeSpan.FromSeconds(interval.RunTime + interval.PauseTime):hh\\:mm\\:ss\\.f}");
                        // add run time
                        rowJArray.Add($" {TimeSpan.FromSeconds(interval.RunTime):hh\\:mm\\:ss\\.f}");
                        // add pause time
                        rowJArray.Add($" {TimeSpan.FromSeconds(interval.PauseTime):hh\\:mm\\:ss\\.f}");

                        // col is the same array as rowJArray, so everything below extends the row
                        // started above.
                        var col = rowJArray;
                        var frqWeighting = 0;
                        var timeWeighting = 0;

                        for (frqWeighting = 0; frqWeighting < SpartanConstants.NumWeightings; frqWeighting++)
                        {
                            // add Laeq, SEL
                            col.Add($"{interval.Lweq[frqWeighting]:F1}");
                            col.Add($"{interval.SEL[frqWeighting]:F1}");
                            // Three level values per weighting: Lweq, SEL, then Lwteq for time
                            // weighting 0, matching the eq, E and time-weighted eq headers.
                            col.Add($"{interval.Lwteq[frqWeighting, 0]:F1}");

                            // add max, min for each time weighting
                            for (timeWeighting = 2; timeWeighting >= 0; timeWeighting--)
                            {
                                col.Add($"{interval.Min[frqWeighting, timeWeighting]:F1}");
                                // Min and max times are converted from Epoch seconds and printed
                                // as time of day only; the date part is dropped.
                                col.Add($"{SlmConstants.Epoch.AddSeconds(interval.MinTime[frqWeighting, timeWeighting]):HH\\:mm\\:ss}");
                                col.Add($"{interval.Max[frqWeighting, timeWeighting]:F1}");
                                col.Add($"{SlmConstants.Epoch.AddSeconds(interval.MaxTime[frqWeighting, timeWeighting]):HH\\:mm\\:ss}");
                            }

                            // add peak
                            col.Add($"{interval.Peak[frqWeighting]:F1}");
                            // Closes the 17 values for this frequency weighting with the peak
                            // level and its time.
                            col.Add($"{SlmConstants.Epoch.AddSeconds(interval.PeakTime[frqWeighting]):HH\\:mm\\:ss}");
                        }

                        // Uses the same availability check as the header block, so LN columns
                        // appear in headers and rows together.
                        if (IsMeasHistLnAvailable())
                        {
                            // add LN percentiles
                            for (int j = 0; j < SpartanConstants.NumLn; j++)
                            {
                                // LN values use two decimals, while their headers show percentiles
                                // with one.
                                col.Add($"{interval.LnValues[j]:F2}");
                            }
                        }

                        if (IsMeasHistObaAvailable())
                        {
                            int numBin;
                            SpectraInfo_t spectraInfo;
                            var obaSetting = MeasSettings.OBAEnable;

                            // The OBA setting chooses both the bin count and which spectra
                            // structure of the interval is read.
                            if (PropObaSetting_t.PROP_11 == obaSetting)
                            {
                                numBin = SpartanConstants.Num821OctaveBins;
                                spectraInfo = interval.FullOctaveSpectra;
                            }
                            else
                            {
                                numBin = SpartanConstants.Num821ThirdBins;
                                spectraInfo = interval.ThirdOctaveSpectra;
                            }

                            // add overall spectra

                            for (int j = 0; j < numBin; j++)
                            {
                                // Overall, max and min spectra are written as three consecutive
                                // runs of numBin values each.
                                var val = spectraInfo.overallSpectra[j];
                                col.Add($"{val:F1}");
                            }

                            // add max spectra

                            for (int j = 0; j < numBin; j++)
                            {
                                var val = spectraInfo.maxSpectra[j];
                                col.Add($"{val:F1}");
                            }

                            // add min spectra

                            for (int j = 0; j < numBin; j++)
                            {
                                var val = spectraInfo.minSpectra[j];
                                col.Add($"{val:F1}");
                            }
                        }

                        // add overloads

                        col.Add(interval.Overloads.slm.count);
                        // The overload count is added as its raw value, not as a formatted string.
                        // The duration is formatted like the other durations, with tenths of a
                        // second.
                        col.Add($"{TimeSpan.FromSeconds(interval.Overloads.slm.duration):hh\\:mm\\:ss\\.f}");

                        dataJArray.Add(col);
                    }
                    // Data is set only after all rows are built, so a rebuild holds either the
                    // full selected range or, on an empty range, an empty array.
                    _measHistJson["Data"] = dataJArray;
                }
            }
            // The same JObject instance is returned on cached calls, so a caller's changes to it
            // are seen by later callers.
            return Task.FromResult(_measHistJson);
        }

        /// <summary>
        /// Creates a fresh JObject on each call and fills it through the private overload.
        /// </summary>
        public JObject GetSettingsFromRecord()
        {
            JObject properties = new JObject();

            // access the settings structure and copy to the record

            GetSettingsFromRecord(properties);

            return properties;
        }

        private void GetSettingsFromRecord(JObject settings)
        {
            var serializer = new JsonSerializer();
            // The resolver's predicate compares the IsX21 and Is730 results of each candidate
            // meter type with those of this record's MeterType. Both must agree for the predicate
            // to return true.
            serializer.ContractResolver = new CustomContractResolver<SupportedAttribute, MeterType>(t =>
            {
                // return true if meter type matches
                return (t.IsX21() == MeterType.IsX21() && t.Is730() == MeterType.Is730());
            }, true);
            // The converter is added to the one serializer that is shared by the MeasProps,
            // SysProps and RptProps sections.
            serializer.Converters.Add(new FloatJsonConverter());

            settings["MeasProps"] = JObject.FromObject(MeasSettings, serializer);

            if (MeterType.IsX21())
            {
                // RoomAcousticsEnableFlags is split into four 0/1 tags from bits 0–3. For example,
                // flags 5 give ROOMS 1, NC 0, RC 1, NR 0. These writes come after serialization
                // and so overwrite any same-named property.
                settings["MeasProps"]["TAG_ROOMS_ENABLE"] = (1u == (MeasSettings.RoomAcousticsEnableFlags & 1u)) ? 1 : 0;
                settings["MeasProps"]["TAG_ROOMS_NC_ENABLE"] = (2u == (MeasSettings.RoomAcousticsEnableFlags & 2u)) ? 1 : 0;
                settings["MeasProps"]["TAG_ROOMS_RC_ENABLE"] = (4u == (MeasSettings.RoomAcousticsEnableFlags & 4u)) ? 1 : 0;
                settings["MeasProps"]["TAG_ROOMS_NR_ENABLE"] = (8u == (MeasSettings.RoomAcousticsEnableFlags & 8u)) ? 1 : 0;
            }
            settings["SysProps"] = JObject.FromObject(SysSettings, serializer);

            settings["RptProps"] = JObject.FromObject(CustomReportSettings, serializer);
        }

        /// <summary>
        /// Null or empty input yields an empty string. Otherwise "\r\n" and lone "\r" both become
        /// "\n", so "a\r\nb\rc" becomes "a\nb\nc". Replacing "\r\n" first keeps a CRLF pair from
        /// turning into two newlines.
        /// </summary>
        public static string HandleLineFeeds(string s)
        {
            // handle null string
            var outString = s;
            if (string.IsNullOrEmpty(s))
            {
                outString = string.Empty;
            }
            else
            {
                // handle posible <CR><LF>, passing "<CR><LF> to replace returns <CR>
                // so 1 replace for <CR><LF> and one more for each <CR>
                s = s.Replace("\r\n", "\n").Replace("\r", "\n");
                outString = s;

                // handle iOS double-byte encoded locals where "\n" is not converted to "\\n"
                if (OperatingSystem.IsIOS())
                {
                    // On iOS each newline becomes the two characters backslash and n, so "a\nb" is
                    // returned as a\\nb.
                    outString = s.Replace("\n", @"\n");
                }
            }
            return outString;
        }
    }
}
