/*
 * Checks that LDAudioPlayer.SaveAllSoundRecords writes each sound record of a SpartanRecord to a
 * new folder as a numbered WAV file, and that it returns false for a record whose bytes are not a
 * wave stream. The records hold sine-tone WAV streams built in memory.
 */
using BrireTo.Modules.LDAudioPlayer;
using BrireTo.SDK.LorvaDex.Legacy;
using NAudio.Wave;
using Xunit;

namespace BrireTo.Tests.Windows;

public class LDAudioPlayerTests
{
    private static MemoryStream Wave(int samples)
    {
        var ms = new MemoryStream();
        // IgnoreDisposeStream keeps the MemoryStream open when the writer is disposed, and that
        // disposal is what completes the WAV header.
        using (var w = new WaveFileWriter(new NAudio.Utils.IgnoreDisposeStream(ms), new WaveFormat(8000, 16, 1)))
            for (int i = 0; i < samples; i++)
                w.WriteSample((float)Math.Sin(i / 10.0) * 0.5f);
        // The stream is rewound so the record reads it from the start.
        ms.Position = 0;
        return ms;
    }

    [Fact]
    public void SaveAllSoundRecords_WritesEachRecordAsWav()
    {
        var rec = new SpartanRecord();
        rec.SoundRecords.Add(new SpartanSoundRecord(Wave(4000)));
        rec.SoundRecords.Add(new SpartanSoundRecord(Wave(800)));
        var dir = Path.Combine(Path.GetTempPath(), "ldap_" + Guid.NewGuid().ToString("N"));

        Assert.True(new LDAudioPlayer(rec).SaveAllSoundRecords(dir));

        using var reader = new WaveFileReader(Path.Combine(dir, "Sound Record 1.wav"));
        Assert.Equal(8000, reader.WaveFormat.SampleRate);
        // The data length is 4000 samples × 2 bytes (16-bit mono) = 8000 bytes.
        Assert.Equal(8000, reader.Length);
        Assert.True(File.Exists(Path.Combine(dir, "Sound Record 2.wav")));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void SaveAllSoundRecords_UnknownFormatFails()
    {
        var rec = new SpartanRecord();
        rec.SoundRecords.Add(new SpartanSoundRecord(new MemoryStream(new byte[64])));
        var dir = Path.Combine(Path.GetTempPath(), "ldap_" + Guid.NewGuid().ToString("N"));

        Assert.False(new LDAudioPlayer(rec).SaveAllSoundRecords(dir));
        // The folder exists even after a failed save; otherwise Directory.Delete would throw.
        Directory.Delete(dir, true);
    }
}
