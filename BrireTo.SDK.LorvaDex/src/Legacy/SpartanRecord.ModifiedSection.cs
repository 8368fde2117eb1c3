/*
 * Rebuilds the record's modified overall summary (ModOverallData) from a slice of the time
 * history, and also provides edit bands, time-history markers and time-rounding helpers.
 * RecalculateModifiedSectionFromTimes turns millisecond bounds into list indices through
 * FindIndexOfTimeHistEntry. RecalculateModifiedSection then zeroes the summary and walks the slice
 * once, passing each kept entry to the FindMax, FindMin and AccumulateLevel helpers and to the
 * dose accumulator. Those helpers act only when the metric's bit is set in the given flag set, and
 * they store readings after ToLinearSquared conversion. InsertMin and InsertMax later convert
 * stored values with ToDecibels. FillEditBandsArray merges new edit bands and then triggers a full
 * recalculation.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive.Linq;
using DynamicData;
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LorvaDex.Legacy;

public partial class SpartanRecord : LDRecordBase<SpartanMetaRecord>, ISpartanRecord
{
    #region Private Methods

    /// <summary>
    /// Copies a metric and its time key from overallData into anyData. With modified false, every
    /// metric is copied whatever the flags are; with modified true, only metrics whose flag is set
    /// are copied.
    /// </summary>
    private void ConditionallyAddMetric<T>(JObject anyData, JObject overallData, bool modified, T flags, T flag,
        string metric, string time) where T : Enum
    {
        if (!modified || flags.HasFlag(flag))
        {
            anyData[metric] = overallData[metric];
            anyData[time] = overallData[time];
        }
    }

    /// <summary>
    /// Keeps the largest converted reading and the timestamp where it occurred. The comparison is
    /// strict, so a tie keeps the earlier timestamp. level.max holds the ToLinearSquared value, not
    /// the raw reading.
    /// </summary>
    private void FindMax<T>(float metric, uint timestamp, T flags, T flag, ref LevelTs_t level) where T : Enum
    {
        if (flags.HasFlag(flag))
        {
            metric = metric.ToLinearSquared();
            if (metric > level.max)
            {
                level.max = metric;
                level.tmax = timestamp;
            }
        }
    }

    /// <summary>
    /// Keeps the smallest converted reading and its timestamp. It relies on ResetDetector setting
    /// min to positive infinity, so any finite converted reading replaces it on the first enabled
    /// entry.
    /// </summary>
    private void FindMin<T>(float metric, uint timestamp, T flags, T flag, ref LevelTs_t level) where T : Enum
    {
        if (flags.HasFlag(flag))
        {
            metric = metric.ToLinearSquared();
            if (metric < level.min)
            {
                level.min = metric;
                level.tmin = timestamp;
            }
        }
    }

    /// <summary>
    /// Adds the converted reading weighted by the entry's interval, so level.level grows as a
    /// time-weighted sum over the slice. Example: readings converting to 2 and 4 with intervals 60
    /// and 30 leave 2*60 + 4*30 = 240.
    /// </summary>
    private void AccumulateLevel<T>(float metric, float samples, T flags, T flag, ref LevelTs_t level) where T : Enum
    {
        if (flags.HasFlag(flag))
        {
            level.level += metric.ToLinearSquared() * samples;
        }
    }

    /// <summary>
    /// Clears one detector before a recalculation. The linear sum and every max (with its time) go
    /// to 0, and every min goes to positive infinity so FindMin can lower it. peak gets no min
    /// reset because FindMin is never applied to peak here.
    /// </summary>
    private void ResetDetector(ref DetectorTs_t detector)
    {
        detector.linear.level = 0;
        detector.peak.max = 0;
        detector.peak.tmax = 0;
        detector.slow.max = 0;
        detector.slow.tmax = 0;
        detector.fast.max = 0;
        detector.fast.tmax = 0;
        detector.impulse.max = 0;
        detector.impulse.tmax = 0;
        detector.slow.min = float.PositiveInfinity;
        detector.slow.tmin = 0;
        detector.fast.min = float.PositiveInfinity;
        detector.fast.tmin = 0;
        detector.impulse.min = float.PositiveInfinity;
        detector.impulse.tmin = 0;
    }

    /// <summary>
    /// Replaces a minimum that is still infinite, meaning no enabled reading lowered it, with
    /// SlmConstants.InvalidVal. The summary then holds the invalid marker instead of infinity.
    /// </summary>
    private void SanitizeMin(ref LevelTs_t level)
    {
        if (float.IsInfinity(level.min))
        {
            level.min = SlmConstants.InvalidVal;
        }
    }

    #endregion Private Methods

    #region Public Methods

    /// <summary>
    /// Maps millisecond times to an index range and recalculates it. An end of 0 means up to the
    /// end of the history, since stopIndex 0 is widened to the full count. Otherwise one is added
    /// so the entry found for end is included: if end matches index 7, stopIndex is 8 and the loop
    /// covers up to index 7.
    /// </summary>
    public void RecalculateModifiedSectionFromTimes(long start, long end)
    {
        var startIndex = FindIndexOfTimeHistEntry(start);
        var stopIndex = end == 0 ? 0 : FindIndexOfTimeHistEntry(end) + 1;
        RecalculateModifiedSection(startIndex, stopIndex);
    }

    /// <summary>
    /// Locates the entry for a millisecond time by binary search with the comparer, so TimeHistory
    /// must be sorted in that comparer's order. The probe carries whole seconds in Timestamp and
    /// the leftover milliseconds in Tms. An exact match returns its index. Otherwise the complement
    /// of the negative result is the insertion point: the index of the first larger entry, or Count
    /// when the time is past the last entry.
    /// </summary>
    public int FindIndexOfTimeHistEntry(long timeMS)
    {
        var time = timeMS / SlmConstants.MilliPerSecond;
        var comparer = new SpartanTimeHistTimeStampComparer();
        var entry = new TimeHistoryEntry_t { Timestamp = (uint)time };
        entry.Tms = (uint)(timeMS % SlmConstants.MilliPerSecond);
        var index = TimeHistory.BinarySearch(entry, comparer);
        if (index < 0)
        {
            index = ~index;
        }

        return index;
    }

    /// <summary>
    /// Rebuilds ModOverallData over TimeHistory[startIndex, stopIndex). A stopIndex that is 0,
    /// negative or beyond Count means the rest of the history. All totals, dose sums and detector
    /// values are reset first, so the result depends only on the slice. If the slice is empty the
    /// summary stays zeroed and the minima stay at positive infinity, because SanitizeMin runs only
    /// when entries are walked.
    /// </summary>
    public void RecalculateModifiedSection(int startIndex = 0, int stopIndex = 0)
    {
        if (stopIndex <= 0 || stopIndex > TimeHistory.Count)
        {
            stopIndex = TimeHistory.Count;
        }

        // Work is done on overall and stored back through ModOverallData at the end.
        var overall = ModOverallData;

        var newMotion = false;
        uint prevTimeStamp = 0;
        var detectEnabled = new bool[SpartanConstants.DoseChannels];
        var exchangerate = new int[SpartanConstants.DoseChannels];
        var threshold = new float[SpartanConstants.DoseChannels];
        // Dose criteria are read once per call. The exchange rate selects which TWA reading each
        // channel uses, and the threshold is passed to the accumulator.
        for (var i = 0; i < SpartanConstants.DoseChannels; i++)
        {
            detectEnabled[i] = DoseCriteria[i].ThresholdEnabled;
            exchangerate[i] = (int)DoseCriteria[i].ExchangeRate;
            threshold[i] = DoseCriteria[i].ThresholdLevel;
        }

        // sampleSize is the duration of one full time-history entry. It weights full entries and
        // is the base for partial-entry intervals.
        float sampleSize = GetDurationPeriod(MeasSettings.TimeHistoryPeriod);

        // On first use, the summary is seeded from OverallData. ToArray gives a separate detectors
        // array for the resets and updates below, and twa gets one fresh slot per dose channel.
        if (overall.overallData.detectors == null)
        {
            overall.overallData = OverallData;
            overall.overallData.detectors = OverallData.detectors.ToArray();
            overall.overallData.twa = new Twa_t[SpartanConstants.DoseChannels]; // recalculated Dose Criteria
        }

        for (var i = 0; i < SpartanConstants.DoseChannels; i++)
        {
            overall.overallData.twa[i].count = 0;
            overall.overallData.twa[i].time = 0;
            overall.overallData.twa[i].dose = 0;
            overall.overallData.twa[i].dosefract = 0;
            overall.overallData.twa[i].level = 0;
        }

        // Only the first three detectors are reset, and the loop stops early if fewer exist.
        for (var i = 0; i < 3 && i < overall.overallData.detectors.Length; i++)
        {
            ResetDetector(ref overall.overallData.detectors[i]);
        }

        overall.overallData.overallBumpCount = 0;
        overall.overallData.overallCount = 0;
        overall.runtime = 0;
        overall.overallData.overallMotionCount = 0;
        overall.overallData.overallFlags = 0;
        overall.overallData.overloadCount = 0;
        overall.overallData.overloadDuration = 0;
        overall.overallData.startTime = 0;
        overall.overallData.stopTime = 0;

        // Totals are summed in doubles and truncated to uint only once after the loop, so
        // fractional intervals are not lost entry by entry.
        if (stopIndex > startIndex)
        {
            double overallBump = 0;
            double overallMotion = 0;
            double overload = 0;
            double overallCount = 0;

            for (var index = startIndex; index < stopIndex; ++index)
            {
                var item = TimeHistory[index];
                // Excluded, paused and back-erased entries add nothing and clear newMotion, so an
                // overload after them starts a new overload event.
                if (item.exclude || item.Flags.HasFlag(TimeHistoryFlags.PAUSED) ||
                    item.Flags.HasFlag(TimeHistoryFlags.BACK_ERASE))
                {
                    newMotion = false;
                    continue;
                }

                // STOP entries add nothing either, but unlike the case above they leave newMotion
                // unchanged.
                if (!item.Flags.HasFlag(TimeHistoryFlags.STOP))
                {
                    // interval is the time this entry stands for and weights the dose and linear
                    // sums; overallCount tracks run time separately.
                    float interval = sampleSize;
                    if (item.Flags.HasFlag(TimeHistoryFlags.PARTIAL))
                    {
                        // A partial start entry lasts until the next entry. If it is the last
                        // entry of the slice, it lasts until the next period boundary instead:
                        // sampleSize 60 and Timestamp 130 give 130 % 60 = 10, so interval = 50.
                        if (item.Flags.HasFlag(TimeHistoryFlags.START))
                        {
                            if (index < stopIndex - 1)
                            {
                                interval = TimeHistory[index + 1].Timestamp - item.Timestamp;
                            }
                            else
                            {
                                interval = (int)(interval - (float)item.Timestamp % interval);
                            }
                        }
                        else
                        {
                            // A partial entry that is not a start runs from the period boundary to
                            // the next entry. IndexOf searches the whole list by equality, not the
                            // slice, so the next entry may lie past stopIndex. Example: sampleSize
                            // 60 and a next Timestamp of 185 give interval 185 % 60 = 5. With no
                            // next entry, interval stays sampleSize.
                            var nextIndex = TimeHistory.IndexOf(item) + 1;
                            if (nextIndex < TimeHistory.Count)
                            {
                                interval = (int)((float)TimeHistory[nextIndex].Timestamp % interval);
                            }
                        }

                        // Run time for a partial entry is the real gap to the next entry in the
                        // slice. The last entry of the slice adds nothing here, though it still
                        // has an interval.
                        if (index < stopIndex - 1)
                        {
                            overallCount += TimeHistory[index + 1].Timestamp - item.Timestamp;
                        }
                    }
                    else
                    {
                        overallCount += sampleSize;
                    }

                    // Dose accumulation runs for 730 meters or when the Dose option bit is set,
                    // and it covers the first four dose channels.
                    if (MeterType.Is730() ||
                        Options[0].HasFlag(SpartanOption.Dose))
                    {
                        for (var j = 0; j < 4; j++)
                        {
                            // Exchange rate 3 takes Twa3 and any other rate takes Twa5. The
                            // entry's offset is added before accumulation, as it is for every
                            // level below.
                            var Laeq = (exchangerate[j] == 3) ? item.Twa3 + item.offset : item.Twa5 + item.offset;
                            addTwaSampleAccum(Laeq, ref overall.overallData.twa[j],
                                threshold[j], exchangerate[j], interval);
                        }
                    }

                    // Detector 0 takes the La* readings, 1 the Lc* readings and 2 the Lz*
                    // readings. The Z max and min readings are gated by TimeHistoryMetricFlags_B2,
                    // while every other reading is gated by TimeHistoryMetricFlags.
                    var detectorIndex = 0;

                    AccumulateLevel(item.Laeq + item.offset, interval,
                        TimeHistoryMetricFlags, TimeHistoryMetricFlags.LAeq,
                        ref overall.overallData.detectors[detectorIndex].linear);
                    FindMax(item.Lapk + item.offset, item.Timestamp,
                        TimeHistoryMetricFlags, TimeHistoryMetricFlags.LApk,
                        ref overall.overallData.detectors[detectorIndex].peak);
                    FindMax(item.LasMax + item.offset, item.Timestamp,
                        TimeHistoryMetricFlags, TimeHistoryMetricFlags.LASmax,
                        ref overall.overallData.detectors[detectorIndex].slow);
                    FindMax(item.LafMax + item.offset, item.Timestamp,
                        TimeHistoryMetricFlags, TimeHistoryMetricFlags.LAFmax,
                        ref overall.overallData.detectors[detectorIndex].fast);
                    FindMax(item.LaiMax + item.offset, item.Timestamp,
                        TimeHistoryMetricFlags, TimeHistoryMetricFlags.LAImax,
                        ref overall.overallData.detectors[detectorIndex].impulse);
                    FindMin(item.LasMin + item.offset, item.Timestamp,
                        TimeHistoryMetricFlags, TimeHistoryMetricFlags.LASmin,
                        ref overall.overallData.detectors[detectorIndex].slow);
                    FindMin(item.LafMin + item.offset, item.Timestamp,
                        TimeHistoryMetricFlags, TimeHistoryMetricFlags.LAFmin,
                        ref overall.overallData.detectors[detectorIndex].fast);
                    FindMin(item.LaiMin + item.offset, item.Timestamp,
                        TimeHistoryMetricFlags, TimeHistoryMetricFlags.LAImin,
                        ref overall.overallData.detectors[detectorIndex].impulse);

                    detectorIndex = 1;

                    AccumulateLevel(item.Lceq + item.offset, interval,
                        TimeHistoryMetricFlags, TimeHistoryMetricFlags.LCeq,
                        ref overall.overallData.detectors[detectorIndex].linear);
                    FindMax(item.Lcpk + item.offset, item.Timestamp,
                        TimeHistoryMetricFlags, TimeHistoryMetricFlags.LCpk,
                        ref overall.overallData.detectors[detectorIndex].peak);
                    FindMax(item.LcsMax + item.offset, item.Timestamp,
                        TimeHistoryMetricFlags, TimeHistoryMetricFlags.LCSmax,
                        ref overall.overallData.detectors[detectorIndex].slow);
                    FindMax(item.LcfMax + item.offset, item.Timestamp,
                        TimeHistoryMetricFlags, TimeHistoryMetricFlags.LCFmax,
                        ref overall.overallData.detectors[detectorIndex].fast);
                    FindMax(item.LciMax + item.offset, item.Timestamp,
                        TimeHistoryMetricFlags, TimeHistoryMetricFlags.LCImax,
                        ref overall.overallData.detectors[detectorIndex].impulse);
                    FindMin(item.LcsMin + item.offset, item.Timestamp,
                        TimeHistoryMetricFlags, TimeHistoryMetricFlags.LCSmin,
                        ref overall.overallData.detectors[detectorIndex].slow);
                    FindMin(item.LcfMin + item.offset, item.Timestamp,
                        TimeHistoryMetricFlags, TimeHistoryMetricFlags.LCFmin,
                        ref overall.overallData.detectors[detectorIndex].fast);
                    FindMin(item.LciMin + item.offset, item.Timestamp,
                        TimeHistoryMetricFlags, TimeHistoryMetricFlags.LCImin,
                        ref overall.overallData.detectors[detectorIndex].impulse);

                    detectorIndex = 2;

                    AccumulateLevel(item.Lzeq + item.offset, interval,
                        TimeHistoryMetricFlags, TimeHistoryMetricFlags.LZeq,
                        ref overall.overallData.detectors[detectorIndex].linear);
                    FindMax(item.Lzpk + item.offset, item.Timestamp,
                        TimeHistoryMetricFlags, TimeHistoryMetricFlags.LZpk,
                        ref overall.overallData.detectors[detectorIndex].peak);
                    FindMax(item.LzsMax + item.offset, item.Timestamp,
                        TimeHistoryMetricFlags_B2, TimeHistoryMetricFlags_B2.LZSmax,
                        ref overall.overallData.detectors[detectorIndex].slow);
                    FindMax(item.LzfMax + item.offset, item.Timestamp,
                        TimeHistoryMetricFlags_B2, TimeHistoryMetricFlags_B2.LZFmax,
                        ref overall.overallData.detectors[detectorIndex].fast);
                    FindMax(item.LziMax + item.offset, item.Timestamp,
                        TimeHistoryMetricFlags_B2, TimeHistoryMetricFlags_B2.LZImax,
                        ref overall.overallData.detectors[detectorIndex].impulse);
                    FindMin(item.LzsMin + item.offset, item.Timestamp,
                        TimeHistoryMetricFlags_B2, TimeHistoryMetricFlags_B2.LZSmin,
                        ref overall.overallData.detectors[detectorIndex].slow);
                    FindMin(item.LzfMin + item.offset, item.Timestamp,
                        TimeHistoryMetricFlags_B2, TimeHistoryMetricFlags_B2.LZFmin,
                        ref overall.overallData.detectors[detectorIndex].fast);
                    FindMin(item.LziMin + item.offset, item.Timestamp,
                        TimeHistoryMetricFlags_B2, TimeHistoryMetricFlags_B2.LZImin,
                        ref overall.overallData.detectors[detectorIndex].impulse);

                    // Bump, motion and overload durations add the full sampleSize per flagged
                    // entry, not the partial interval.
                    if ((item.Flags & TimeHistoryFlags.BUMP) != 0)
                    {
                        overallBump += sampleSize;
                    }

                    if ((item.Flags & TimeHistoryFlags.MOTION) != 0)
                    {
                        overallMotion += sampleSize;
                    }

                    if ((item.Flags & TimeHistoryFlags.OVERLOAD) != 0)
                    {
                        // Consecutive overloaded samples count as one overload event; newMotion is
                        // cleared by a non-overloaded or skipped sample, so each later separate
                        // overload counts as a new event.
                        if (!newMotion)
                        {
                            newMotion = true;
                            overall.overallData.overloadCount++;
                        }

                        overload += sampleSize;
                    }
                    else
                    {
                        newMotion = false;
                    }

                    // The summary flags are the OR of every counted entry's flags. startTime takes
                    // the first counted entry's timestamp, found by the zero check.
                    overall.overallData.overallFlags |= (ushort)item.Flags;
                    if (overall.overallData.startTime == 0)
                    {
                        overall.overallData.startTime = item.Timestamp;
                    }

                    // prevTimeStamp ends as the last counted entry's timestamp, and it sets
                    // stopTime when the slice reaches the end of the history.
                    prevTimeStamp = item.Timestamp;
                }
            }

            // If entries follow the slice, stopTime is the first one after it. Otherwise it is the
            // last counted timestamp plus one sample, at least 1: prevTimeStamp 300 with
            // sampleSize 60 gives 360, and sampleSize 0.5 truncates to 0 and gives 301.
            if (stopIndex < TimeHistory.Count)
            {
                overall.overallData.stopTime = TimeHistory[stopIndex].Timestamp;
            }
            else
            {
                overall.overallData.stopTime = prevTimeStamp + Math.Max((uint)sampleSize, 1);
            }

            for (var j = 0; j < 3; j++)
            {
                SanitizeMin(ref overall.overallData.detectors[j].slow);
                SanitizeMin(ref overall.overallData.detectors[j].fast);
                SanitizeMin(ref overall.overallData.detectors[j].impulse);
            }

            // The fields were zeroed above, so these additions act as assignments. Fractions are
            // dropped, e.g. 90.7 becomes 90, while runtime keeps the full double.
            overall.overallData.overallBumpCount += (uint)overallBump;
            overall.overallData.overallMotionCount += (uint)overallMotion;
            overall.overallData.overloadDuration += (uint)overload;
            overall.overallData.overallCount += (uint)overallCount;
            overall.runtime += overallCount;
        }

        ModOverallData = overall;
    }

    /// <summary>
    /// Adds edit bands from the metadata whose Id is not yet in EditBandArray, so repeated calls do
    /// not duplicate bands. Because Where is evaluated lazily while bands are added, a later band
    /// repeating an Id added earlier in the same pass is skipped too. The whole history is then
    /// recalculated with default bounds.
    /// </summary>
    public void FillEditBandsArray()
    {
        var index = 0;
        foreach (var eb in MetaRec.EditBandBlock.EditBands.Where(b => !EditBandArray.Any(e => e.Id == b.Value.Id)))
        {
            var id = eb.Value.Id;
            var action = eb.Value.Action;
            var begin = eb.Value.Begin;
            var end = eb.Value.End;
            var offset = eb.Value.Offset;
            EditBandArray.Add(new EditBandInfo(id, action, begin, eb.Value.BeginTime, end, eb.Value.EndTime, offset));
            index++;
        }

        RecalculateModifiedSection(0, 0);
    }

    /// <summary>
    /// Refreshes EditBandArray and returns it as a JArray by serializing it to JSON text with
    /// Newtonsoft and parsing that text back.
    /// </summary>
    public JArray GetEditBands()
    {
        FillEditBandsArray();
        return JArray.Parse(JsonConvert.SerializeObject(EditBandArray));
    }

    /// <summary>
    /// Keeps only markers whose Worksheet equals "Time History" under ordinal, case-sensitive
    /// comparison. If MetaRec or MarkersBlock is null, the null-conditional chain stops and
    /// _commentArray becomes null.
    /// </summary>
    protected void FillCommentsArray()
    {
        _commentArray = MetaRec?.MarkersBlock?.Markers.Where(x => x.Worksheet == "Time History").ToArray();
    }

    /// <summary>
    /// Rounds a time to the nearest sample boundary within its day. It uses 60-second steps for the
    /// one-minute period and 1-second steps for any other period.
    /// </summary>
    public DateTime RoundToNearestTimeHistorySample(DateTime targetDateTime)
    {
        var sampleInterval = 0;

        if (MeasSettings.TimeHistoryPeriod == (int)SpartanTimeHistoryPeriod.Period_1_MIN)
        {
            sampleInterval = 60;
        }
        else
        {
            sampleInterval = 1;
        }

        // Convert DateTime to OADate, split out the whole number and fractional parts, convert the fractional
        // part to seconds, round to the nearest sample interval, and recombine into OADate, and convert back to DateTime
        var oaDate = targetDateTime.ToOADate();
        var wholeDays = Math.Truncate(oaDate);
        // Math.Round by default sends exact halves to the even multiple. With 60-second steps,
        // 10:00:40 gives 600.67 minutes, rounded to 601, i.e. 10:01:00. A time near midnight can
        // roll over: 23:59:45 gives 1439.75, rounded to 1440, which becomes midnight of the next
        // day.
        var partialDaySeconds =
            Math.Round(((oaDate - wholeDays) * SlmConstants.SecondsPerDay / sampleInterval), 0) * sampleInterval;
        targetDateTime = DateTime.FromOADate(wholeDays + (partialDaySeconds / SlmConstants.SecondsPerDay));
        return targetDateTime;
    }

    /// <summary>
    /// Refreshes _commentArray and returns it as a JArray through a JSON serialize-and-parse round
    /// trip.
    /// </summary>
    public JArray GetComments()
    {
        FillCommentsArray();
        return JArray.Parse(JsonConvert.SerializeObject(_commentArray));
    }

    /// <summary>
    /// Writes a stored minimum into dest when its flag is set. The value is converted with
    /// ToDecibels(true) and formatted by FormatValue, and a null result is written as an empty
    /// string. The time key gets getDateTime of the minimum's timestamp. Nothing is written when
    /// the flag is clear.
    /// </summary>
    private void InsertMin<T>(T flags, T flag, string metric, string time, ref LevelTs_t src, JObject dest)
        where T : Enum
    {
        if (flags.HasFlag(flag))
        {
            var value = src.min.ToDecibels(true);
            dest[metric] = FormatValue(value, 1, 999) ?? "";
            dest[time] = getDateTime(src.tmin);
        }
    }

    /// <summary>
    /// Works the same as InsertMin, but for the maximum and its timestamp.
    /// </summary>
    private void InsertMax<T>(T flags, T flag, string metric, string time, ref LevelTs_t src, JObject dest)
        where T : Enum
    {
        if (flags.HasFlag(flag))
        {
            var value = src.max.ToDecibels(true);
            dest[metric] = FormatValue(value, 1, 999) ?? "";
            dest[time] = getDateTime(src.tmax);
        }
    }

    #endregion Public Methods
}
