/*
 * Builds an FFT record with one tone over flat noise and checks that TonalityUtility finds that
 * tone under two tonality standards and both horizontal units. It also checks that the tone is
 * reported in the overall tone list and that this list is cached on the record's overall spectrum.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.Windows;
using Xunit;

public class SDKWindowsTests
{
    // 400 lines over 2 kHz (5 Hz a line), flat noise at 40 dB, one tone at line 200 (1000 Hz) 30 dB above it.
    private static SlmRecord MakeFftRecord(FftTonalityStandard standard, int horizontalUnits)
    {
        var rec = new SlmRecord { FftLines = FftLines.L400, FftFreqSpan = FftFrequencySpan.FS2000Hz, FftTonality = standard };
        var levels = new float[401];
        for (int i = 0; i < levels.Length; i++)
            levels[i] = 40f.ToLinearSquared();
        levels[200] = 70f.ToLinearSquared();
        var fft = new MeasureFft();
        var data = fft.Fft;
        data.stLevels.levelAvg = levels;
        fft.Fft = data;
        rec.FftOverall = fft;
        rec.FftHistory = new List<MeasureFft>();
        var props = rec.UserProperties;
        props.FftHorizontalUnits.data = horizontalUnits;
        rec.UserProperties = props;
        return rec;
    }

    [Theory]
    [InlineData(FftTonalityStandard.Tone1996_2, 0, 1000f)]
    [InlineData(FftTonalityStandard.Tone20065, 0, 1000f)]
    [InlineData(FftTonalityStandard.Tone1996_2, 1, 60000f)]   // CPM: frequencies times 60
    public void GetTonalityData_FindsTheToneOfAnFftRecord(FftTonalityStandard standard, int units, float expectedFreq)
    {
        var rec = MakeFftRecord(standard, units);
        var (err, tones) = new TonalityUtility().GetTonalityData(rec);

        Assert.Null(err);
        // FftHistory is empty, so tones holds only the overall spectrum's list.
        var overall = Assert.Single(tones);
        var tone = Assert.Single(overall);
        Assert.True(tone.IsOverall);
        Assert.Equal(expectedFreq, tone.ToneFreq, 1f);
        // The tone sits 30 dB above 40 dB noise, so a level above 60 shows the peak was found
        // rather than the floor.
        Assert.True(tone.ToneLevel > 60f);
        Assert.Same(overall, rec.FftOverall.ToneInfo);   // cached on the spectrum
    }
}
