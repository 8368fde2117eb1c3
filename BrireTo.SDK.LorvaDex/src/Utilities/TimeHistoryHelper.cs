/*
 * Converts a record's time history into a millisecond time axis and, on request, into flat
 * octave-band heatmap arrays, then sends both to a chart data object. PushSpartanTimeHistoryToHtml
 * walks the entries once and builds two parallel lists: times, and source indices where -1 marks
 * gap filler. For each enabled band set, BuildOba uses that index list to lay out one column per
 * index, and all sets share a running min and max. InsertObaData then describes each set as a
 * HeatSeries and sends the arrays with their row counts.
 */
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Utilities;

/// <summary>
/// Turns a record's time history into chart times and, optionally, octave band heatmaps for
/// ChartData.
/// </summary>
public class TimeHistoryHelper
{
    /// <summary>
    /// Row labels for 1/1 octave heatmaps; InsertObaData divides each 1/1 set's array length by
    /// this length (12) to get its column count.
    /// </summary>
    public readonly string[] FullFreqs = new string[]
        { "8", "16", "31.5", "63", "125", "250", "500", "1k", "2k", "4k", "8k", "16k" };

    /// <summary>
    /// Row labels for 1/3 octave heatmaps, padded with non-breaking space entities for display; its
    /// length (36) is the row count InsertObaData uses for 1/3 sets.
    /// </summary>
    public readonly string[] ThirdFreqs = new string[]
    {
        "&nbsp;&nbsp;6.3", "&nbsp;&nbsp;&nbsp;8", "&nbsp;&nbsp;10", "&nbsp;12.5", "&nbsp;&nbsp;16", "&nbsp;&nbsp;20",
        "&nbsp;&nbsp;25", "&nbsp;31.5", "&nbsp;&nbsp;40", "&nbsp;&nbsp;50", "&nbsp;&nbsp;63", "&nbsp;&nbsp;80",
        "&nbsp;100", "&nbsp;125", "&nbsp;160", "&nbsp;200", "&nbsp;250", "&nbsp;315", "&nbsp;400", "&nbsp;500",
        "&nbsp;630", "&nbsp;800",
        "&nbsp;&nbsp;1k", "1.25k", "&nbsp;1.6k", "&nbsp;&nbsp;2k", "&nbsp;2.5k", "3.15k", "&nbsp;&nbsp;4k",
        "&nbsp;&nbsp;5k", "&nbsp;6.3k", "&nbsp;&nbsp;8k",
        "&nbsp;10k", "12.5k", "&nbsp;16k", "&nbsp;20k"
    };

    public TimeHistoryHelper() { }

    /// <summary>
    /// Stores the record and chart target read by GrabSpartanTimeHistoryToHtml; a null record makes
    /// the push do nothing, and a null chart target means the work is done but nothing is sent.
    /// </summary>
    public TimeHistoryHelper(SpartanRecord? record, ChartDataInteropBase? chartData)
    {
        Record = record;
        ChartData = chartData;
    }

    public SpartanRecord? Record { get; }
    public ChartDataInteropBase? ChartData { get; }

    /// <summary>
    /// Grabs the Time History data from a SPARTAN file, parses it alongside OBA1/1 and OBA1/3 data, and creates a chart for this data.
    /// </summary>
    public void GrabSpartanTimeHistoryToHtml()
    {
        // Runs in the background and is not awaited, so exceptions are not seen by the caller.
        Task.Run(() => { PushSpartanTimeHistoryToHtml(Record, ChartData, true); });
    }

    /// <summary>
    /// Returns without effect when the record is null or its time history is empty. Every time is
    /// the entry's Timestamp scaled by SlmConstants.MilliPerSecond plus its Tms offset, or 0 when
    /// Tms is null.
    /// </summary>
    public void PushSpartanTimeHistoryToHtml(SpartanRecord? spartanRecord, ChartDataInteropBase? chartData,
        bool includeHeatmaps)
    {
        IList<TimeHistoryEntry_t>? timeHistory = spartanRecord?.TimeHistory;
        if (timeHistory != null && timeHistory.Count > 0)
        {
            float period = spartanRecord!.GetTimeHistoryPeriod();
            // per is the period in the same millisecond units as the times, so gap lengths can be
            // divided by it.
            double per = period * SlmConstants.MilliPerSecond;
            // Caps how many filler points one gap may add; for 100 entries at a 1 s period (per
            // 1000), this is 12500.
            int maxPoints = (int) (timeHistory.Count * 0.125 * per);

            List<double> times = new List<double>();

            // Parallel to the columns, not to times: each item is the timeHistory index whose
            // bands fill that heatmap column, or -1 for a blank gap column.
            List<int> sourceSwitch = new List<int>();

            for (int i = 0; i < timeHistory.Count; i++)
            {
                TimeHistoryEntry_t th = timeHistory[i];

                // Stop and pause entries mark gaps; filler times are added with a -1 source index
                // so the heatmaps get blank columns there.
                if (th.Flags.HasFlag(TimeHistoryFlags.STOP) || th.Flags.HasFlag(TimeHistoryFlags.PAUSED))
                {
                    if (timeHistory.Count > i + 1)
                    {
                        // Start times in milliseconds of this entry and the next, truncated to
                        // long before the gap length is taken.
                        long tms = (long) (th.Timestamp * SlmConstants.MilliPerSecond +
                                           (th.Tms ?? 0));
                        long tm1 = (long) (timeHistory[i + 1].Timestamp *
                                           SlmConstants.MilliPerSecond +
                                           (timeHistory[i + 1].Tms ?? 0));
                        // Number of filler points, one per period across the gap, at least 1; a
                        // 5000 ms gap at 1000 ms per point gives 5.
                        long num = Math.Max(1,
                            (long) Math.Round(Math.Min(maxPoints, tm1 - tms) / per));
                        for (int p = 0; p < num; p++)
                        {
                            // Filler times step by one period from the stop entry's own timestamp;
                            // with per 1000, a stop at 10 s and num 5 gives 10000, 11000, 12000,
                            // 13000 and 14000 ms, plus Tms.
                            times.Add((th.Timestamp + period * p) *
                                      SlmConstants.MilliPerSecond + (th.Tms ?? 0));
                            sourceSwitch.Add(-1);
                        }
                    }
                    else
                    {
                        // A stop or pause on the last entry adds one time but no sourceSwitch
                        // entry, so times can be one longer than the heatmap columns.
                        double now = (th.Timestamp * SlmConstants.MilliPerSecond + (th.Tms ?? 0));
                        if (i > 0)
                        {
                            double last = (timeHistory[i - 1].Timestamp *
                                           SlmConstants.MilliPerSecond + (timeHistory[i - 1].Tms ?? 0));
                            // Keeps times strictly increasing when the last entry's time does not
                            // move past the one before it.
                            if (now <= last)
                                now = last + 1;
                        }

                        times.Add(now);
                    }
                }
                else
                {
                    // A normal entry adds one time and one column that points back at its own
                    // index.
                    sourceSwitch.Add(i);
                    times.Add((th.Timestamp * SlmConstants.MilliPerSecond + (th.Tms ?? 0)));
                }
            }

            // Times go out before any heatmap, and SkipThreshold is passed along here as it is
            // later in InsertObaData.
            chartData?.AddTimes(times, spartanRecord.SkipThreshold);

            if (includeHeatmaps)
            {
                // Heatmaps are built only when the 1/1 or 1/3 Leq flag is set; the min and max
                // flags alone do not start this block.
                if (spartanRecord.TimeHistoryMetricFlags.HasFlag(TimeHistoryMetricFlags.Oba11) ||
                    spartanRecord.TimeHistoryMetricFlags.HasFlag(TimeHistoryMetricFlags.Oba13))
                {
                    List<string> labels = new List<string>();
                    List<string> keys = new List<string>();
                    List<float[]> oba = new List<float[]>();
                    // Counts the 1/1 sets; they are added before the 1/3 sets, and InsertObaData
                    // relies on that order to choose the row count.
                    int oba11Count = 0;
                    // Passed by ref to every BuildOba call, so all sets end with one shared colour
                    // range. With no real values, they stay at the infinities.
                    float min = float.PositiveInfinity;
                    float max = float.NegativeInfinity;

                    if (spartanRecord.TimeHistoryMetricFlags.HasFlag(TimeHistoryMetricFlags.Oba11))
                    {
                        // The label is HTML with a subscript built from the frequency weighting;
                        // MeasSettings is taken as non-null here.
                        labels.Add("OBA 1/1 L<sub>" +
                                   spartanRecord.MeasSettings!.OBAFreqWeight.GetDisplayString(true) + "eq</sub>");
                        keys.Add("ID_TH_OBALEQ11");
                        oba11Count++;

                        // The getter picks which band array of each entry is copied, and the bin
                        // count sets the size of each gap column.
                        float[] tmp = BuildOba(timeHistory, th => th.Oba11,
                            SpartanConstants.Num821OctaveBins,
                            ref min, ref max, sourceSwitch);
                        oba.Add(tmp);
                    }

                    if (spartanRecord.TimeHistoryMetricFlags.HasFlag(TimeHistoryMetricFlags.ObaOctaveMin))
                    {
                        labels.Add("OBA 1/1 L<sub>" +
                                   spartanRecord.MeasSettings!.OBAFreqWeight.GetDisplayString(true) +
                                   spartanRecord.MeasSettings.OBATimeWeight.GetShortDisplayString(true) +
                                   "min</sub>");
                        keys.Add("ID_TH_OBAMIN11");
                        oba11Count++;

                        float[] tmp = BuildOba(timeHistory, th => th.ObaOctaveMin,
                            SpartanConstants.Num821OctaveBins,
                            ref min, ref max, sourceSwitch);
                        oba.Add(tmp);
                    }

                    if (spartanRecord.TimeHistoryMetricFlags.HasFlag(TimeHistoryMetricFlags.ObaOctaveMax))
                    {
                        labels.Add("OBA 1/1 L<sub>" +
                                   spartanRecord.MeasSettings!.OBAFreqWeight.GetDisplayString(true) +
                                   spartanRecord.MeasSettings.OBATimeWeight.GetShortDisplayString(true) +
                                   "max</sub>");
                        keys.Add("ID_TH_OBAMAX11");
                        oba11Count++;

                        float[] tmp = BuildOba(timeHistory, th => th.ObaOctaveMax,
                            SpartanConstants.Num821OctaveBins, ref min,
                            ref max, sourceSwitch);
                        oba.Add(tmp);
                    }

                    if (spartanRecord.TimeHistoryMetricFlags.HasFlag(TimeHistoryMetricFlags.Oba13))
                    {
                        labels.Add("OBA 1/3 L<sub>" +
                                   spartanRecord.MeasSettings!.OBAFreqWeight.GetDisplayString(true) + "eq</sub>");
                        keys.Add("ID_TH_OBALEQ13");

                        float[] tmp = BuildOba(timeHistory, th => th.Oba13,
                            SpartanConstants.Num821ThirdBins,
                            ref min, ref max, sourceSwitch);
                        oba.Add(tmp);
                    }

                    if (spartanRecord.TimeHistoryMetricFlags.HasFlag(TimeHistoryMetricFlags.ObaThirdMin))
                    {
                        labels.Add("OBA 1/3 L<sub>" +
                                   spartanRecord.MeasSettings!.OBAFreqWeight.GetDisplayString(true) +
                                   spartanRecord.MeasSettings.OBATimeWeight.GetShortDisplayString(true) +
                                   "min</sub>");
                        keys.Add("ID_TH_OBAMIN13");

                        float[] tmp = BuildOba(timeHistory, th => th.ObaThirdMin,
                            SpartanConstants.Num821ThirdBins, ref min,
                            ref max, sourceSwitch);
                        oba.Add(tmp);
                    }

                    if (spartanRecord.TimeHistoryMetricFlags.HasFlag(TimeHistoryMetricFlags.ObaThirdMax))
                    {
                        labels.Add("OBA 1/3 L<sub>" +
                                   spartanRecord.MeasSettings!.OBAFreqWeight.GetDisplayString(true) +
                                   spartanRecord.MeasSettings.OBATimeWeight.GetShortDisplayString(true) +
                                   "max</sub>");
                        keys.Add("ID_TH_OBAMAX13");

                        float[] tmp = BuildOba(timeHistory, th => th.ObaThirdMax,
                            SpartanConstants.Num821ThirdBins, ref min,
                            ref max, sourceSwitch);
                        oba.Add(tmp);
                    }

                    // labels, keys and oba were appended together in the same order, so index k of
                    // each describes the same set.
                    InsertObaData(chartData, spartanRecord, labels, keys, oba11Count, oba.Count, min, max,
                        oba.ToArray());
                }
            }
        }
    }

    /// <summary>
    /// Fills one flat array column by column. Each real column copies all of its entry's band
    /// values, and each gap column writes obaSize fillers. With 3 columns of 12 bins the array
    /// holds 36 floats, and column 1 sits at 12 to 23.
    /// </summary>
    private static unsafe float[] BuildOba(IList<TimeHistoryEntry_t> timeHistory,
                                           Func<TimeHistoryEntry_t, float[]> getter,
                                           int obaSize,
                                           ref float min,
                                           ref float max,
                                           List<int> sourceSwitch)
    {
        // One column of obaSize values per sourceSwitch entry, laid out column by column.
        float[] od = new float[obaSize * sourceSwitch.Count];

        fixed (float* odPtr = od)
        {
            int idx = 0;

            foreach (int srcIdx in sourceSwitch) // Fixed length
            {
                if (srcIdx >= 0)
                {
                    // srcIdx indexes the original time history, not the column position.
                    var th = timeHistory[srcIdx];
                    float[] thOba = getter(th);

                    fixed (float* thObaPtr = thOba)
                    {
                        // Disgustingly manual indexing
                        for (int i = 0; i < thOba.Length; ++i)
                        {
                            float value = thObaPtr[i];
                            // Only real band values move min and max; the -99 filler is never
                            // compared, so gaps do not widen the range.
                            if (value < min)
                                min = value;
                            if (value > max)
                                max = value;
                            odPtr[idx++] = value;
                        }
                    }
                }
                else
                    for (int i = 0; i < obaSize; ++i)
                        odPtr[idx++] = -99f; // Set to minimum
            }
        }

        return od;
    }

    /// <summary>
    /// Builds one HeatSeries per set. rows starts at the 1/1 count and switches to the 1/3 count
    /// once the index reaches oba11SetCount, so all 1/1 sets must come first. A 1/3 set of 3600
    /// floats over 36 rows gives colCount 100.
    /// </summary>
    public void InsertObaData(ChartDataInteropBase? chartData, ILDRecord rec, IList<string> labels,
        IList<string> keys, int oba11SetCount, int numObas, double min, double max, float[][] heatData)
    {
        int rows = FullFreqs.Length;
        HeatSeries[] heatMap = new HeatSeries[numObas];
        for (int oba = 0; oba < numObas; ++oba)
        {
            // Sets from index oba11SetCount on are 1/3 octave and use the ThirdFreqs rows.
            bool change = oba >= oba11SetCount;
            if (change)
                rows = ThirdFreqs.Length;

            heatMap[oba] = new HeatSeries()
            {
                min = min,
                max = max,
                colCount = heatData[oba].Length / rows,
                name = labels[oba],
                key = keys[oba],
                isOba13 = change
            };
        }

        // Series descriptions are sent before the band arrays, and AddOba receives the same set
        // index t as the series order.
        chartData?.AddHeatMap(heatMap);

        int skip = rec.SkipThreshold;
        // Each set goes out with its own row count.
        for (int t = 0; t < numObas; ++t)
            chartData?.AddOba(heatData[t], t, skip, t >= oba11SetCount ? ThirdFreqs.Length : FullFreqs.Length);
    }
}
