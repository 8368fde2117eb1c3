/*
 * Tests the audio stream classes. LDWaveStream reads RIFF data from a stream or from pushed PCM
 * bytes, with seeking, timing, spectrum, volume and dynamic gain, and LDOggStream decodes a sine
 * recording from pushed chunks or a file. Sine and Riff build 16-bit test signals and minimal
 * 44-byte WAV headers in memory, ReadAll drains a stream in 1000-byte reads, and DataFile finds
 * recordings in the Data folder beside this source file.
 */
using System.Runtime.CompilerServices;
using LDAudioStreaming;
using Xunit;

namespace BrireTo.Tests;

public class LDAudioStreamingTests
{
    // 440 Hz at 8000 Hz, 16-bit mono.
    private static byte[] Sine(int samples, double amplitude)
    {
        var bytes = new byte[samples * 2];
        for (int i = 0; i < samples; i++)
            BitConverter.GetBytes((short)(amplitude * Math.Sin(2 * Math.PI * 440 * i / 8000))).CopyTo(bytes, i * 2);
        return bytes;
    }

    private static MemoryStream Riff(byte[] pcm, int rate, short channels, short bits = 16)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        // The RIFF size is the file length minus 8: a 36-byte rest of the header plus the data.
        w.Write("RIFF"u8.ToArray()); w.Write(36 + pcm.Length); w.Write("WAVE"u8.ToArray());
        w.Write("fmt "u8.ToArray()); w.Write(16); w.Write((short)1); w.Write(channels);
        // Byte rate and block align: for 16000 Hz mono 16-bit that is 32000 bytes per second and
        // 2-byte blocks.
        w.Write(rate); w.Write(rate * channels * bits / 8); w.Write((short)(channels * bits / 8)); w.Write(bits);
        w.Write("data"u8.ToArray()); w.Write(pcm.Length); w.Write(pcm);
        ms.Position = 0;
        return ms;
    }

    private static byte[] ReadAll(LDAudioStream s)
    {
        var all = new MemoryStream();
        var buf = new byte[1000];  // small steps, so the tail FlushBytes moves is read too
        int n;
        while ((n = s.Read(buf, 0, buf.Length)) > 0) all.Write(buf, 0, n);
        return all.ToArray();
    }

    /// <summary>
    /// CallerFilePath supplies this source file's compile-time path, so the Data folder is found
    /// next to it.
    /// </summary>
    private static string DataFile(string name, [CallerFilePath] string here = "") =>
        Path.Combine(Path.GetDirectoryName(here)!, "Data", name);

    [Fact]
    public void WaveStream_ParsesRiffHeader_AndServesItsSamples()
    {
        var pcm = Sine(4000, 10000);
        using var s = new LDWaveStream(Riff(pcm, 16000, 1), false);

        Assert.Equal(16000, s.SampleRate);
        Assert.Equal(1, s.Channels);
        Assert.True(s.CanSeek);
        Assert.Equal(pcm.Length, s.Length);
        Assert.Equal(pcm, ReadAll(s));
        Assert.Equal(pcm.Length, s.Position);

        // With 2-byte samples, 1001 becomes 1000, so the read returns bytes 1000 to 1003 of the
        // PCM.
        s.Position = 1001;  // rounds down to a whole sample, then reads from there
        var buf = new byte[4];
        Assert.Equal(4, s.Read(buf, 0, 4));
        Assert.Equal(pcm.Skip(1000).Take(4), buf);

        // An 8-bit file is declared and counted as 8-bit.
        var pcm8 = Enumerable.Range(0, 1000).Select(i => (byte)(128 + 100 * Math.Sin(2 * Math.PI * 440 * i / 8000))).ToArray();
        using var s8 = new LDWaveStream(Riff(pcm8, 8000, 1, 8), false);
        // With 1-byte samples, 1000 bytes of data are 1000 samples.
        Assert.Equal((8, 1000L), (s8.WaveFormat.BitsPerSample, s8.BufferedSamples));
        Assert.Equal(pcm8, ReadAll(s8));
    }

    [Theory]
    [InlineData(1000)]
    [InlineData(5000)]
    public void WaveStream_ShortFiles_AreReadWhole(int fileBytes)
    {
        // The 44-byte header is subtracted before halving, so the whole file is fileBytes long;
        // 1000 gives 478 samples, or 956 data bytes.
        var pcm = Sine((fileBytes - 44) / 2, 10000);
        using var s = new LDWaveStream(Riff(pcm, 8000, 1), false);
        Assert.Equal(pcm, ReadAll(s));
    }

    [Fact]
    public void WaveStream_WithoutRiffHeader_FallsBackTo8kHzMono()
    {
        // 64 zero bytes carry no RIFF tag, so the defaults apply.
        using var s = new LDWaveStream(new MemoryStream(new byte[64]), false);
        Assert.Equal(8000, s.SampleRate);
        Assert.Equal(1, s.Channels);
        Assert.Equal(2, s.SampleSize);
    }

    [Fact]
    public void PushedStream_BuffersTime_ComputesSpectrum_AndAppliesGain()
    {
        var pcm = Sine(8000, 8000);
        // The stream starts with the first 4000 bytes, and the rest is pushed: 16000 bytes, or
        // 8000 samples at 8000 Hz, is one second.
        using var s = new LDWaveStream(pcm, 4000, 8000, 1);
        s.PushBytes(pcm.Skip(4000).ToArray(), pcm.Length - 4000);

        Assert.Equal(TimeSpan.FromSeconds(1), s.TimeBuffered);
        Assert.Equal(8000, s.BufferedSamples);

        // −20 dB scales amplitude by 0.1, so each output sample must be within 1 of the input
        // divided by 10.
        s.Volume_dB = -20;
        var buf = new byte[1024];
        Assert.Equal(1024, s.Read(buf, 0, buf.Length));
        for (int i = 0; i < 512; i++)
            Assert.InRange(BitConverter.ToInt16(buf, i * 2) - BitConverter.ToInt16(pcm, i * 2) / 10.0, -1, 1);

        // 440 Hz is FFT bin 28 of 512 at 8000 Hz, which the seventh bar sums.
        Assert.Equal(32, s.FFT.Length);
        Assert.Equal(6, Array.IndexOf(s.FFT, s.FFT.Max()));
        // After 1024 bytes are read, (16000 − 1024) / 2 = 7488 samples remain, 0.936 s at 8000 Hz.
        Assert.Equal(TimeSpan.FromSeconds((16000 - 1024) / 2 / 8000.0), s.TimeBuffered);
    }

    [Fact]
    public void DynamicGain_NormalizesQuietInputToAFifthOfFullScale()
    {
        // An amplitude of 1000 is about 1/33 of full scale; a fifth of 32767 is about 6553, inside
        // the asserted 6000 to 7200.
        var pcm = Sine(16000, 1000);
        using var s = new LDWaveStream(pcm, 2048, 8000, 1);
        s.DynamicGain = true;
        s.PushBytes(pcm.Skip(2048).ToArray(), pcm.Length - 2048);

        var output = ReadAll(s);
        Assert.True(output.Length > 16000);
        // Samples 4000 to 7999 are measured, after the gain has settled.
        var steady = Enumerable.Range(4000, 4000).Select(i => Math.Abs((int)BitConverter.ToInt16(output, i * 2))).Max();
        Assert.InRange(steady, 6000, 7200);

        // Turned on again after loud input, the gain follows the new input alone.
        var loud = Sine(16000, 8000);
        using var t = new LDWaveStream(loud, 2048, 8000, 1);
        t.DynamicGain = true;
        t.PushBytes(loud.Skip(2048).ToArray(), loud.Length - 2048);
        var buf = new byte[8000];
        t.Read(buf, 0, buf.Length);
        // Dynamic gain is turned on again after 8000 loud bytes have been read; the quiet input
        // pushed next must still come out near a fifth of full scale.
        t.DynamicGain = true;
        t.PushBytes(pcm, pcm.Length);
        output = ReadAll(t);
        // The window ends 2000 samples before the end of the output, away from the loud start.
        steady = Enumerable.Range(output.Length / 2 - 6000, 4000).Select(i => Math.Abs((int)BitConverter.ToInt16(output, i * 2))).Max();
        Assert.InRange(steady, 6000, 7200);
    }

    [Fact]
    public void OggStream_DecodesPushedPagesToFloatPcm()
    {
        var ogg = File.ReadAllBytes(DataFile("sine440.ogg"));
        // The first 1000 bytes go to the constructor and the rest follow in 700-byte pushes;
        // Math.Min shortens the final one.
        using var s = new LDOggStream(ogg, 1000);
        for (int at = 1000; at < ogg.Length; at += 700)
            s.PushBytes(ogg.Skip(at).Take(700).ToArray(), Math.Min(700, ogg.Length - at));

        Assert.Equal(8000, s.SampleRate);
        Assert.Equal(1, s.Channels);
        Assert.Equal(NAudio.Wave.WaveFormatEncoding.IeeeFloat, s.WaveFormat.Encoding);
        var pcm = ReadAll(s);
        // 8000 float samples of 4 bytes each make one second at 8000 Hz.
        Assert.Equal(8000 * 4, pcm.Length);

        var samples = Enumerable.Range(0, 8000).Select(i => BitConverter.ToSingle(pcm, i * 4)).ToArray();
        // The first and last 1000 samples are skipped, and the peak of the middle must be between
        // 0.4 and 0.6.
        Assert.InRange(samples.Skip(1000).Take(6000).Max(), 0.4, 0.6);
        // Counts rising zero crossings; 440 Hz over 6000 samples at 8000 Hz gives about 330.
        int crossings = Enumerable.Range(1001, 5999).Count(i => samples[i - 1] < 0 && samples[i] >= 0);
        Assert.InRange(crossings, 325, 335);  // 440 Hz over 0.75 s
    }

    [Fact]
    public void OggStream_FromFile_KnowsItsLength_AndSeeksByPage()
    {
        using var s = new LDOggStream(File.OpenRead(DataFile("sine440.ogg")), false);
        // The stream opened from a file knows its decoded length before any read.
        Assert.Equal(8000 * 4, s.Length);
        Assert.Equal(8000 * 4, ReadAll(s).Length);

        s.Position = 20000;
        Assert.InRange(s.Position, 0, 20000);  // the start of the page holding it
        // Reading from the page start must return exactly the bytes between it and the end.
        Assert.Equal(8000 * 4 - s.Position, ReadAll(s).Length);
    }
}
