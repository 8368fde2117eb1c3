using System.Runtime.CompilerServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.Tools.WinSpecific.Utilities;
using Xunit;

namespace BrireTo.Tests.Windows;

public class AcousticsTests
{
    private static string Ogg([CallerFilePath] string here = "") => Path.Combine(Path.GetDirectoryName(here)!, "..", "BrireTo.Tests", "Data", "sine440.ogg");

    [Fact]
    public void MarineMammalsReadsAnOggRecordingAsFloatSamples()
    {
        // A 1 s, 8 kHz Ogg Vorbis tone of about half full scale, through the factory G4 registers.
        var rec = new SlmRecord();
        var sys = rec.SysProperties; sys.VoltageCalibration = 6e4f; rec.SysProperties = sys;
        var meas = rec.MeasProperties; meas.SRRange.data = 1; rec.MeasProperties = meas;
        rec.SessionLog.AudioData.Add(new SoundRecord { SampleRate = 8000, DataStream = new MemoryStream(File.ReadAllBytes(Ogg())) });
        var dir = Directory.CreateTempSubdirectory().FullName;
        var opts = OptionsFileManager.GetInstance(new DataStore(Path.Combine(dir, "Options.json")), new LdEnvironment(null, Array.Empty<string>()));
        var mm = new MarineMammalsProtection(opts, new AudioStreamFactory(), new LogProvider(new PathProvider(dir, dir), opts));

        var decoded = new AudioStreamFactory().GetStream(rec.SessionLog.AudioData[0].DataStream);
        var bytes = new byte[decoded.Length];
        decoded.Read(bytes, 0, bytes.Length);
        double top = Enumerable.Range(0, bytes.Length / 4).Max(i => Math.Abs(BitConverter.ToSingle(bytes, i * 4)));
        mm.ProcessMarineMammalsSoundRecords(rec, ProcessingType.ExtractEvents);

        // The loudest event peaks at the tone's largest float sample; each SEL lies under the peak by the tone's crest and window.
        Assert.Equal(20 * Math.Log10(32768 * top * mm.GetMeterAudioCalConstant(rec)), rec.MarineMammalsResults.Max(e => e.Peak), 3);
        Assert.All(rec.MarineMammalsResults, e => Assert.InRange(e.Sel, e.Peak - 10, e.Peak - 3));
    }
}
