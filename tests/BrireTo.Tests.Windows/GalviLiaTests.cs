/*
 * Checks DataReducer.ZipAndDownsampleData on synthetic series with one metric. A flat series with
 * one spike must shrink to the requested count and keep both end points and the spike. A short
 * slice must come through point by point, with negatives raised to zero and values above the bound
 * turned into NaN.
 */
using BrireTo.SelmeVex.GalviLia.Models;
using BrireTo.SelmeVex.GalviLia.Utilities;
using Xunit;

namespace BrireTo.Tests.Windows;

public class GalviLiaTests
{
    /// <summary>
    /// Points are one second apart from a fixed start, so each timestamp identifies its source
    /// index.
    /// </summary>
    private static List<TimeHistPointModel> Series(int count, Func<int, double> value)
    {
        var start = new DateTime(2024, 1, 1, 8, 0, 0);
        return Enumerable.Range(0, count).Select(i =>
        {
            var p = new TimeHistPointModel(1) { TimeStamp = start.AddSeconds(i) };
            p.Metrics[0] = value(i);
            return p;
        }).ToList();
    }

    [Fact]
    public void ZipAndDownsampleData_ReducesToThresholdKeepingEndsAndPeaks()
    {
        // The series is 1002 points of 1.0 with a single 50.0 at index 500.
        var data = Series(1002, i => i == 500 ? 50.0 : 1.0);

        var sampled = DataReducer.ZipAndDownsampleData(data, 102, 0, 0, data.Count, 1000);

        Assert.Equal(102, sampled.Count);
        Assert.Equal(data[0].TimeStamp, sampled[0].xDateTime);
        Assert.Equal(data[^1].TimeStamp, sampled[^1].xDateTime);
        Assert.Contains(sampled, p => p.yVal == 50.0 && p.xDateTime == data[500].TimeStamp);
    }

    [Fact]
    public void ZipAndDownsampleData_SmallRangeCopiesClampingNegativesAndMarkingOverRange()
    {
        var data = Series(10, i => i == 2 ? -3.0 : i == 4 ? 200.0 : i);

        // Indices 1 up to, but not including, 6 give five points, fewer than 100, so every point
        // is copied; 150 is the bound that index 4's 200 exceeds.
        var sampled = DataReducer.ZipAndDownsampleData(data, 100, 0, 1, 6, 150);

        Assert.Equal(5, sampled.Count);
        Assert.Equal(data[1].TimeStamp, sampled[0].xDateTime);
        // sampled[1] comes from data[2], whose -3 reads as 0.
        Assert.Equal(0.0, sampled[1].yVal);
        // sampled[3] comes from data[4]; 200 is over 150, so it reads NaN.
        Assert.True(double.IsNaN(sampled[3].yVal));
    }
}
