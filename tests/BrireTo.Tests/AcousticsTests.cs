/*
 * Tests marine mammal event extraction and the storage of chart settings in an SLM record.
 * Mammals() connects the processor to fakes that serve each sound record's stream as 16-bit
 * samples. Record() gives a record whose calibration settings the processing reads. Each
 * extraction test builds its record, runs ProcessMarineMammalsSoundRecords with ExtractEvents, and
 * then reads the results and summary that call leaves on the record.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrireTo.Tests;

public class AcousticsTests
{
    /// <summary>
    /// The audio factory's first argument is the sound record's stream. The fake stream reports
    /// that stream's length and a sample size of 2 bytes, and reads straight from it, so samples
    /// come out exactly as written. Every file from the log provider answers every call with null.
    /// </summary>
    private static MarineMammalsProtection Mammals() => new(null, LorvaDexFake<IAudioStreamFactory>.Of((_, a) =>
    {
        var src = (Stream)a![0]!;
        return LorvaDexFake<IAudioStream>.Of((m, b) => m switch
        {
            "get_Length" => src.Length, "get_SampleSize" => 2,
            "Read" => src.Read((byte[])b![0]!, (int)b[1]!, (int)b[2]!), _ => null,
        });
    }), LorvaDexFake<ILogProvider>.Of((_, _) => LorvaDexFake<ILogFile>.Of((_, _) => null)));

    private static SlmRecord Record()
    {
        var rec = new SlmRecord();
        // Each property is read, changed and written back, so the change holds even if the getter
        // returns a copy.
        var sys = rec.SysProperties; sys.VoltageCalibration = 1e4f; rec.SysProperties = sys;
        var meas = rec.MeasProperties; meas.SRRange.data = 1; rec.MeasProperties = meas;
        return rec;
    }

    [Fact]
    public void MarineMammalsOfASteadyToneWindowEachEventAroundItsPeak()
    {
        // 1 s of a 400 Hz square tone between 1 s of silence on each side: it never falls 40 dB below the trigger.
        var rec = Record();
        var pcm = new short[3 * 8000];
        for (int i = 0; i < 8000; i++) pcm[8000 + i] = (short)(i / 10 % 2 == 0 ? 20000 : -20000);
        rec.SessionLog.AudioData.Add(new SoundRecord { SampleRate = 8000, DataStream = new MemoryStream(pcm.SelectMany(BitConverter.GetBytes).ToArray()) });
        var mm = Mammals();
        // amp is the calibrated level of a sample of magnitude 20000, and every tone sample has
        // that magnitude.
        double amp = 20000 * mm.GetMeterAudioCalConstant(rec);

        mm.ProcessMarineMammalsSoundRecords(rec, ProcessingType.ExtractEvents);

        // Each window runs 100 ms before to 400 ms after its peak, the tone's first sample after the previous event:
        // 3201 tone samples (800 of silence before), then 800 + 3201, then 800 + the 1596 left.
        Assert.Equal(new[] { 3201, 4001, 2396 }.Select(n => Math.Round(10 * Math.Log10(n / 8000.0 * amp * amp), 3)), rec.MarineMammalsResults.Select(e => Math.Round(e.Sel, 3)));
        // Every tone sample has the same magnitude, so each event's peak is 20·log10(amp) wherever
        // it lands. Each event's SEL is 10·log10 of n samples of amp² taken over the 8000 Hz rate.
        Assert.All(rec.MarineMammalsResults, e => Assert.Equal(20 * Math.Log10(amp), e.Peak, 3));
    }

    [Fact]
    public void MarineMammalsOfARecordWithNoAudioFindNoEvents()
    {
        var rec = Record();
        Mammals().ProcessMarineMammalsSoundRecords(rec, ProcessingType.ExtractEvents);
        // With no sound records, the summary keeps zero events and the default trigger level.
        Assert.Equal((0, SlmConstants.MarineMammalsEventTriggerLevel), (rec.MarineMammalsSummary.Count, rec.MarineMammalsSummary.EventTriggerLevel));
        Assert.Empty(rec.MarineMammalsResults);
    }

    [Fact]
    public void SlmRecordKeepsItsChartSettingsInItsMetadata()
    {
        ILDRecord rec = new SlmRecord();
        Assert.Empty(rec.GetChartInfo());

        rec.UpdateChartInfo(JObject.Parse("{\"Zoom\": 2}"));
        rec.UpdateChartInfo(JObject.Parse("{\"Zoom\": 3, \"Legend\": true}"));

        var meta = ((SlmRecord)rec).MetaRec;
        Assert.True(meta.IsModified);
        Assert.Equal(3, (int)Assert.Single(meta.ChartBlock.Charts).ChartData["Zoom"]!);
        Assert.True((bool)rec.GetChartInfo()["Legend"]!);
    }
}
