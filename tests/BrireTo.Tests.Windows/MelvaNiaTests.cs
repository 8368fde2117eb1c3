/*
 * Checks MelvaNiaModel.CreateSingleObaHeatMap by reading back pixels of the 24-bit bitmap it
 * writes. Each interval is a column and each band is a row. The expected colours come from
 * MelvaNiaModel.ScaleColour at the value's fraction of the scale. One test autoscales to the
 * record's own range. The other uses a fixed 0 to 100 scale, where a time range with no data gives
 * an empty path and no file.
 */
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SelmeVex.MelvaNia.Models;
using Xunit;

namespace BrireTo.Tests.Windows;

public class MelvaNiaTests
{
    /// <summary>
    /// Each band's PeakX is its RmsX plus 10, so an RMS map and a Peak map of the same data read
    /// different values.
    /// </summary>
    private static H2IntervalData Interval(DateTime t, params float[] rmsX)
    {
        var d = new H2IntervalData { TimeStamp = t };
        foreach (var v in rmsX)
            d.FullOba.Add(new H2ObaBin { RmsX = v, PeakX = v + 10 });
        return d;
    }

    private static (byte R, byte G, byte B) Pixel(byte[] bmp, int x, int y, int width)
    {
        // BMP rows are padded to a multiple of 4 bytes; for width 2 that is (6 + 3) & ~3 = 8.
        int stride = (width * 3 + 3) & ~3;
        // The pixel data starts after the 54-byte file and info headers, and y counts stored rows
        // from that point.
        int i = 54 + y * stride + x * 3;
        // Pixels are stored as blue, green, red and are returned in RGB order.
        return (bmp[i + 2], bmp[i + 1], bmp[i]);
    }

    [Fact]
    public void CreateSingleObaHeatMap_AutoScaleSpansTheRecordsOwnRange()
    {
        var t0 = new DateTime(2024, 3, 1, 9, 0, 0);
        var rec = new HvmRecord();
        rec.HVMSampleData.Add(Interval(t0, 2f, 4f));
        rec.HVMSampleData.Add(Interval(t0.AddSeconds(1), 6f, -1f));
        var config = new HeatMapConfig { Record = rec, H200Data = rec.HVMSampleData, AutoScale = true, Type = ObaType.Full, Axis = LDAxis.X, Name = SeriesName.RMS };
        var baseName = Path.Combine(Path.GetTempPath(), "mnv" + Guid.NewGuid().ToString("N"));

        var path = new MelvaNiaModel().CreateSingleObaHeatMap(config, baseName, t0, t0.AddSeconds(1));

        var bmp = File.ReadAllBytes(path);
        // Offsets 18 and 22 hold the width and height: two intervals by two bands.
        Assert.Equal(2, BitConverter.ToInt32(bmp, 18));
        Assert.Equal(2, BitConverter.ToInt32(bmp, 22));
        // The negative band reads 0, the scale minimum (blue); 6 is its maximum (red).
        Assert.Equal(MelvaNiaModel.ScaleColour(0), Pixel(bmp, 1, 1, 2));
        Assert.Equal(MelvaNiaModel.ScaleColour(1), Pixel(bmp, 1, 0, 2));
        // The first interval's first band is 2 on a 0 to 6 scale.
        Assert.Equal(MelvaNiaModel.ScaleColour(2 / 6.0), Pixel(bmp, 0, 0, 2));
        File.Delete(path);
    }

    [Fact]
    public void CreateSingleObaHeatMap_FixedScaleAndEmptyRange()
    {
        var t0 = new DateTime(2024, 3, 1, 9, 0, 0);
        var rec = new HvmRecord();
        rec.HVMSampleData.Add(Interval(t0, 50f));
        var config = new HeatMapConfig { Record = rec, H200Data = rec.HVMSampleData, AutoScale = false, MinValue = 0, MaxValue = 100, Type = ObaType.Full, Axis = LDAxis.X, Name = SeriesName.Peak };
        var baseName = Path.Combine(Path.GetTempPath(), "mnv" + Guid.NewGuid().ToString("N"));
        var model = new MelvaNiaModel();

        // No interval falls between one and two hours after t0.
        Assert.Equal(string.Empty, model.CreateSingleObaHeatMap(config, baseName, t0.AddHours(1), t0.AddHours(2)));
        // A range from t0 to t0 still takes the single interval stamped t0.
        var path = model.CreateSingleObaHeatMap(config, baseName, t0, t0);
        // Peak is 50 + 10 = 60, which is 0.6 of the fixed 0 to 100 scale.
        Assert.Equal(MelvaNiaModel.ScaleColour(0.6), Pixel(File.ReadAllBytes(path), 0, 0, 1));
        File.Delete(path);
    }
}
