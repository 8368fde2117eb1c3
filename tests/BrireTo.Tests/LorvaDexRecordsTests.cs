using System.IO;
using BrireTo.SDK.LorvaDex.Archive;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Legacy;
using Xunit;

public class LorvaDexRecordsTests
{
    private static OverallDataSpartan_t MakeOverall()
    {
        var o = new OverallDataSpartan_t
        {
            detectors = new DetectorTs_t[3],
            twa = new Twa_t[4],
            startTime = 1000,
            stopTime = 1600,
            overallCount = 600,
            overloadCount = 2,
        };
        o.detectors[0].linear.level = 1e8f;   // 80 dB
        o.detectors[1].linear.level = 1e9f;   // 90 dB
        o.detectors[0].peak.max = 1e10f;
        return o;
    }

    [Fact]
    public void DeviceStructs_RoundTripThroughBytesAndStreams()
    {
        var o = MakeOverall();
        var bytes = TaldeFen.StructToByteArray(o);
        var back = TaldeFen.ByteArrayToStruct<OverallDataSpartan_t>(bytes);
        Assert.Equal(600u, back.overallCount);
        Assert.Equal(1e9f, back.detectors[1].linear.level);

        var ms = new MemoryStream();
        ms.WriteStruct(new LnStatConfig_t { lowerdB = 20f, upperdB = 140f, binsPerdB = 10 });
        ms.Position = 0;
        var ln = ms.ReadStruct<LnStatConfig_t>();
        Assert.Equal(140f, ln.upperdB);
        Assert.Equal(10, ln.binsPerdB);
    }

    [Fact]
    public void Archive_WritesValuesTheMfcReaderReadsBack()
    {
        var ms = new MemoryStream();
        var w = new Archive(ms, ArchiveOp.Store);
        w.Write(3);
        w.Write(2.5f);
        w.Write(1.25);
        w.Write(5);   // an MFC BOOL is a four-byte int
        ms.Position = 0;
        var r = new MfcArchive(ms, ArchiveOp.Load);
        r.Read(out int i);
        r.Read(out float f);
        r.Read(out double d);
        r.Read(out bool b);
        Assert.Equal((3, 2.5f, 1.25, true), (i, f, d, b));
        Assert.Throws<NotImplementedException>(() => new MfcArchive(new MemoryStream(), ArchiveOp.Store));
    }

    [Fact]
    public void SessionLog_SplitsActionAndCauseAndNumbersAudioClips()
    {
        var log = new SessionLog();
        log.AddRunRecord(new SessionLog_t { time = 10, flags = (ushort)(ActionCause.ActionRun | ActionCause.CauseKey), recNum = 4 });
        log.AddRunRecord(new SessionLog_t { time = 20, flags = (ushort)ActionCause.ActionAudio });
        var second = log.AddRunRecord(new SessionLog_t { time = 30, flags = (ushort)ActionCause.ActionAudio });
        Assert.Equal(ActionCause.ActionRun, log.RunRecords[0].Type);
        Assert.Equal(ActionCause.CauseKey, log.RunRecords[0].Cause);
        Assert.Equal(4, log.RunRecords[0].THRecord);
        Assert.Equal(1, second.AudioDataIndex);
        Assert.Equal(-1, log.RunRecords[0].AudioDataIndex);
    }

    [Fact]
    public void SpartanRecord_OverallStructFillsLevelsAndSummary()
    {
        var rec = new SpartanRecord();
        rec.AssignPropertiesFromStruct(MakeOverall());
        Assert.Equal(80f, rec.LAeq, 3);
        Assert.Equal(90f, rec.LCeq, 3);
        Assert.Equal(10f, rec.LCminusA, 3);
        Assert.Equal(100f, rec.LApk, 3);
        Assert.Equal(600u, rec.RunTimeSeconds);
        Assert.Equal(2u, rec.OverloadCount);
    }

    [Fact]
    public void BinarySerialize_persists_certificate_list_and_reads_it_back()
    {
        var path = Path.GetTempFileName();
        try
        {
#pragma warning disable CS0612
            Assert.True(File.Create(path).BinarySerialize(new List<byte[]> { new byte[] { 1, 2, 250 }, new byte[] { 7 } }));
            var back = File.OpenRead(path).BinaryDeserialize<List<byte[]>>();
#pragma warning restore CS0612
            Assert.Equal(new[] { new byte[] { 1, 2, 250 }, new byte[] { 7 } }, back);
        }
        finally { File.Delete(path); }
    }
}

