/*
 * Holds one time-history metric: its id, label, value, time, TMS and index, plus two delegates
 * given at construction. Label is left null by the constructor.
 */
using Newtonsoft.Json;

namespace BrireTo.SDK.LorvaDex.Legacy;

public class TimeHistoryMetric
{
    public THOptionId Id { get; set; }

    public string Label { get; set; }

    /// <summary>
    /// The delegates are excluded from JSON, so a deserialized metric has null functions until they
    /// are assigned again.
    /// </summary>
    [JsonIgnore]
    public Func<double, double, double> IterFunc { get; set; }

    [JsonIgnore]
    public Func<double, double, double> EndFunc { get; set; }

    public double Value { get; set; }

    public long Time { get; set; }

    public int TMS { get; set; }

    public int MetricIdx { get; set; }

    public TimeHistoryMetric(THOptionId _id, int _idx, Func<double, double, double> _iterFunc,
                             Func<double, double, double> _endFunc)
    {
        Id = _id;
        MetricIdx = _idx;
        IterFunc = _iterFunc;
        EndFunc = _endFunc;
    }
}
