/*
 * These tests check the LorvaDex SDK's device record handling end to end: marshalled structs and
 * streams, MFC-style archives written by Archive and read back by MfcArchive, the Spartan, SLM and
 * HVM record classes, and the metadata blocks appended to data files. Most tests build their input
 * by hand, byte by byte or as filled structs, in the layout the readers expect. They then push it
 * through the public reading or computing methods and compare the decibel, JSON or timestamp
 * results with numbers worked out in advance. MakeOverall and the two archive-writing helpers are
 * shared fixtures, and each call returns a fresh copy, so no test sees another's state.
 */
using System.Globalization;
using System.IO;
using System.Text;
using BrireTo.SDK.LorvaDex.MetaData;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Archive;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using Xunit;

public class LorvaDexRecordsTests
{
    /// <summary>
    /// Builds an overall-data struct for a 600 s run (1000 to 1600) with two overloads; level
    /// fields hold energy sums, so 6e10 / 600 = 1e8 gives 10·log10(1e8) = 80 dB.
    /// </summary>
    private static OverallDataSpartan_t MakeOverall()
    {
        // The detector and TWA arrays must be allocated before the indexed writes below, which
        // assign into the array elements in place.
        var o = new OverallDataSpartan_t
        {
            detectors = new DetectorTs_t[3],
            twa = new Twa_t[4],
            startTime = 1000,
            stopTime = 1600,
            overallCount = 600,
            overloadCount = 2,
        };
        o.detectors[0].linear.level = 6e10f;   // energy sums over the 600 s run: 80 dB
        o.detectors[1].linear.level = 6e11f;   // 90 dB
        // A peak energy of 1e10 reads back as 100 dB LApk.
        o.detectors[0].peak.max = 1e10f;
        return o;
    }

    [Fact]
    public void DeviceStructs_RoundTripThroughBytesAndStreams()
    {
        var o = MakeOverall();
        // Marshalling to bytes and back must keep both scalar fields and values inside nested
        // struct arrays.
        var bytes = TaldeFen.StructToByteArray(o);
        var back = TaldeFen.ByteArrayToStruct<OverallDataSpartan_t>(bytes);
        Assert.Equal(600u, back.overallCount);
        Assert.Equal(6e11f, back.detectors[1].linear.level);

        // a stream that hands out a few bytes a read, as a network stream may
        var ms = new FewBytesAtATime();
        // WriteStruct and ReadStruct go through a stream that returns at most three bytes per
        // Read, so the reader has to keep reading until it has the whole struct.
        ms.WriteStruct(new LnStatConfig_t { lowerdB = 20f, upperdB = 140f, binsPerdB = 10 });
        ms.Position = 0;
        var ln = ms.ReadStruct<LnStatConfig_t>();
        Assert.Equal(140f, ln.upperdB);
        Assert.Equal(10, ln.binsPerdB);
        Assert.Equal((20f, 140f), new LnStatConfig(ln).GetRange());
        ms.Position = 0;
        // The raw bytes on the stream must match the marshalled struct exactly, so stream writing
        // adds no framing.
        Assert.Equal(TaldeFen.StructToByteArray(ln), ms.ReadBytes(Marshal.SizeOf<LnStatConfig_t>()));
    }

    /// <summary>
    /// Caps every read at three bytes, for both the array and the span overloads, to force partial
    /// reads.
    /// </summary>
    private sealed class FewBytesAtATime : MemoryStream
    {
        public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, 3));
        public override int Read(Span<byte> buffer) => base.Read(buffer[..Math.Min(buffer.Length, 3)]);
    }

    [Fact]
    public void Archive_WritesValuesTheMfcReaderReadsBack()
    {
        var ms = new MemoryStream();
        // Archive in Store mode writes the values that the MFC reader in Load mode then reads back
        // in the same order.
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
        // Reading the four-byte 5 as a bool yields true, so any nonzero BOOL counts as true.
        r.Read(out bool b);
        Assert.Equal((3, 2.5f, 1.25, true), (i, f, d, b));
        // MfcArchive only supports loading, and constructing it for Store throws.
        Assert.Throws<NotImplementedException>(() => new MfcArchive(new MemoryStream(), ArchiveOp.Store));
    }

    [Fact]
    public void Archive_HandedAnotherArchiveRefusesItInsteadOfCallingBackForever()
    {
        using var a = new Archive(new MemoryStream(), ArchiveOp.Store);
        using var b = new Archive(new MemoryStream(), ArchiveOp.Store);
        // Serializing one Archive into another must throw ArgumentException rather than return.
        Assert.Throws<ArgumentException>(() => a.Serialize(b));
    }

    [Fact]
    public void SessionLog_SplitsActionAndCauseAndNumbersAudioClips()
    {
        var log = new SessionLog();
        // The flag word joins an action and a cause; the log splits them into Type and Cause and
        // copies recNum into THRecord.
        log.AddRunRecord(new SessionLog_t { time = 10, flags = (ushort)(ActionCause.ActionRun | ActionCause.CauseKey), recNum = 4 });
        log.AddRunRecord(new SessionLog_t { time = 20, flags = (ushort)ActionCause.ActionAudio });
        var second = log.AddRunRecord(new SessionLog_t { time = 30, flags = (ushort)ActionCause.ActionAudio });
        Assert.Equal(ActionCause.ActionRun, log.RunRecords[0].Type);
        Assert.Equal(ActionCause.CauseKey, log.RunRecords[0].Cause);
        Assert.Equal(4, log.RunRecords[0].THRecord);
        // Audio records are numbered in order of arrival: the second audio entry gets index 1, and
        // non-audio entries keep -1.
        Assert.Equal(1, second.AudioDataIndex);
        Assert.Equal(-1, log.RunRecords[0].AudioDataIndex);
    }

    [Fact]
    public void SpartanRecord_OverallStructFillsLevelsAndSummary()
    {
        var rec = new SpartanRecord();
        // Levels come from MakeOverall: 80 dB LAeq, 90 dB LCeq, so LC−LA is 10 dB, and the 1e10
        // peak gives 100 dB.
        rec.AssignPropertiesFromStruct(MakeOverall());
        Assert.Equal(80f, rec.LAeq, 3);
        Assert.Equal(90f, rec.LCeq, 3);
        Assert.Equal(10f, rec.LCminusA, 3);
        Assert.Equal(100f, rec.LApk, 3);
        Assert.Equal(600u, rec.RunTimeSeconds);
        Assert.Equal(2u, rec.OverloadCount);
        var settings = rec.MeasSettings;                                  // a flag word's top bit counts as a metric too
        // Bit 0 and bit 31 are set, so two time-history items are counted.
        settings.TimeHistFlags1 = (TimeHistoryMetricFlags)0x80000001u;
        rec.MeasSettings = settings;
        Assert.Equal(2, rec.NumThItems);
        // The de-DE culture formats 72.5 with two decimals and a decimal comma.
        Assert.Equal("72,50", rec.FormatValueLocalized(72.5, 2, 999, "de-DE"));
        // Both CRLF and lone CR become LF.
        Assert.Equal("a\nb\nc", SpartanRecord.HandleLineFeeds("a\r\nb\rc"));

        // two overload runs parted by an ordinary sample are two overload events
        rec.OverallData = MakeOverall();
        // An options word and four dose criteria are put in place before the recalculation runs.
        rec.Options = new List<uint> { 0 };
        rec.DoseCriteria = new SpartanDoseCriteria_t[4];
        // The samples go overload, normal, overload, so the recalculated count is 2 events, not
        // one merged run.
        foreach (var (t, f) in new[] { (1000u, TimeHistoryFlags.OVERLOAD), (1001u, TimeHistoryFlags.NONE), (1002u, TimeHistoryFlags.OVERLOAD) })
            rec.TimeHistory.Add(new TimeHistoryEntry_t { Timestamp = t, Flags = f });
        rec.RecalculateModifiedSection();
        Assert.Equal(2u, rec.ModOverallData.overallData.overloadCount);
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

            // XML round trips reuse one serializer per type instead of building a new assembly each call
            static int Serializers() => AppDomain.CurrentDomain.GetAssemblies().Count(a => a.IsDynamic && a.GetTypes().Any(t => t.Name == "ListOfInt32Serializer"));
            Assert.True(File.Create(path).XmlSerialize(new List<int> { 4, 5 }));
            int built = Serializers();
            Assert.True(File.Create(path).XmlSerialize(new List<int> { 4, 5 }));
            Assert.Equal(new List<int> { 4, 5 }, File.OpenRead(path).XmlDeserialize<List<int>>());
            Assert.Equal(built, Serializers());
        }
        finally { File.Delete(path); }
    }

    // MFC CStrings carry a one-byte length before ASCII text.
    private static void WriteCString(Archive w, string s) { w.Write((byte)s.Length); w.Write(Encoding.ASCII.GetBytes(s)); }

    [Fact]
    public void SlmRecord_ReadsALegacyArchiveThroughIArchive_AndComputesLdn()
    {
        var ms = new MemoryStream();
        var w = new Archive(ms, ArchiveOp.Store);
        // Schema 1 and the SLM mode come first, then eleven CStrings: model, user, location and
        // eight empty ones.
        w.Write(1); w.Write((int)InstrumentMode.Slm);
        foreach (var s in new[] { "831", "Ann", "Site 4", "", "", "", "", "", "", "", "" }) WriteCString(w, s);
        w.Write(0);                                                       // markers
        w.Write((byte)RmsWeightId.A); w.Write((byte)0); w.Write((byte)0); w.Write((byte)0);
        w.Write((uint)PurchasedOption.Community);
        // Thirteen ints, of which index 3 carries 1140 tenths of a dB, i.e. 114.0 dB.
        for (int i = 0; i < 13; i++) w.Write(i == 3 ? 1140 : 0);          // CalibrationLevelTenthsDB
        w.Write(2.1f); w.Write(0);                                        // FW version, no Ln array
        for (int i = 0; i < 10; i++) w.Write(0f);
        for (int i = 0; i < 6; i++) w.Write(0);
        // Fifteen floats: index 0 is the 600 s run time, index 7 the 72.5 dB LAeq and index 14 the
        // 10 dB night penalty.
        for (int i = 0; i < 15; i++) w.Write(i == 0 ? 600f : i == 7 ? 72.5f : i == 14 ? 10f : 0f); // RunTime, LAeq, NightPenalty
        w.Write(0); w.Write(0);                                           // two BOOLs
        // Seven uints, three of them clock times in seconds: 25200 (7 h), 68400 (19 h) and 79200
        // (22 h).
        foreach (var u in new uint[] { 0, 0, 7 * 3600, 19 * 3600, 22 * 3600, 0, 0 }) w.Write(u);
        for (int i = 0; i < 10; i++) w.Write(0);
        // Start and end times are stored as text and parsed to 1000 and 1600.
        foreach (var t in new[] { "1000", "1600", "", "", "" }) WriteCString(w, t);
        w.Write(0);                                                       // no old cal history
        // The daily block holds energy sums with durations; 54000 s is 15 h of day and 32400 s is
        // 9 h of night.
        var daily = TaldeFen.StructToByteArray(new DailyNoise_t
        {
            Ldn_Day = 1e7f * 54000, T_Ldn_Day = 54000,                    // 60 dB by day
            Ldn_Night = 1e6f * 32400, T_Ldn_Night = 32400,                // 50 dB by night
        });
        w.Write(daily.Length); w.Write(daily);
        // Pads the archive with zeros so the next record starts at offset 1024.
        w.Write(new byte[1024 - ms.Position]);                            // later blocks empty up to the room's RT60 record,
        w.Write(4); w.Write(0);                                           // which holds at least its record type
        // Trailing zeros leave room for any further reads the loader makes.
        w.Write(new byte[64 * 1024]);
        ms.Position = 0;

        var rec = new SlmRecord();
        rec.Serialize((IArchive)new MfcArchive(ms, ArchiveOp.Load));
        Assert.Equal(("831", "Ann", "Site 4"), (rec.Model, rec.User, rec.Location));
        Assert.Equal(RmsWeightId.A, rec.FrequencyWeighting);
        Assert.Equal((1140, 600f, 72.5f), (rec.CalibrationLevelTenthsDB, rec.RunTime, rec.LAeq));
        Assert.Equal((1000u, 1600u), (rec.StartTime, rec.EndTime));
        Assert.Equal(60f, rec.GetLdnDay(), 2);
        Assert.Equal(50f, rec.GetLdnNight(), 2);
        // 15 h at 60 dB plus 9 h at 50 + 10 dB gives 10·log10((15·10^6 + 9·10^6)/24) = 60 dB.
        Assert.Equal(60f, rec.GetLdn(), 2);                               // night +10 dB penalty over 9 h
    }

    [Fact]
    public async Task MetaDataRecord_AppendsBlocksAfterMeterData_AndSpartanMetaRecordRoundTrips()
    {
        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(path, new byte[] { 1, 2, 3, 4, 5 });
            // EndOfMeterDataPos 5 matches the five meter bytes already in the file, so the meta
            // blocks are appended after them.
            var meta = new MetaDataRecord { ManifestBlock = new ManifestMetaBlock { EndOfMeterDataPos = 5 } };
            meta.MarkersBlock.Markers.Add(new MarkerInfo("wind gust", 3, 2, 1000, 1000000, "Overall"));
            meta.EditBandBlock.EditBands.Add(1, new EditBandInfo(1, EditBandAction.Exclude, 10, 0, 20, 0, 0f));
            Assert.True(await meta.AppendMetaBlocks(path));

            var bytes = File.ReadAllBytes(path);
            // The appended blocks must leave the meter bytes untouched.
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, bytes[..5]);
            // The file ends with an eight-byte tail: a fixed int marker, then an int offset.
            Assert.Equal(0x4D465354, BitConverter.ToInt32(bytes, bytes.Length - 8));
            // The last int is negative and counts back from the end of the file to the manifest
            // block header.
            int manifestAt = bytes.Length + BitConverter.ToInt32(bytes, bytes.Length - 4);
            var hdr = TaldeFen.ByteArrayToStruct<BlockHeader_t>(bytes, manifestAt);
            Assert.Equal((int)BlockTag.Manifest, hdr.tag);
            int hdrSize = Marshal.SizeOf<BlockHeader_t>();
            // The manifest's JSON body follows its header and runs for the header's length minus
            // the header size.
            var manifest = JsonConvert.DeserializeObject<ManifestMetaBlock>(Encoding.UTF8.GetString(bytes, manifestAt + hdrSize, (int)hdr.length - hdrSize));
            // Looks up a block by tag in the manifest's list and decodes its bytes as UTF-8 JSON
            // from the stored offset and length.
            string Block(BlockTag t) { var b = manifest.BlockList.Single(x => x.BlockTag == t); return Encoding.UTF8.GetString(bytes, (int)b.Offset, (int)b.Length); }
            Assert.Equal("wind gust", JsonConvert.DeserializeObject<CommentMetaBlock>(Block(BlockTag.Comments)).Markers[0].Content);
            Assert.Equal(20, JsonConvert.DeserializeObject<EditBandMetaBlock>(Block(BlockTag.EditBands)).EditBands[1].End);

            var spartan = new SpartanMetaRecord();
            // Version is set to AppVersion before writing.
            spartan.Version = spartan.AppVersion;
            spartan.MarkersBlock.SessionLogNotes[7] = "door open";
            spartan.EditBandBlock.EditBands.Add(2, new EditBandInfo(2, EditBandAction.Exclude, 30, 0, 40, 0, 0f));
            using var fs = new MemoryStream();
            // Three leading bytes stand in front of the record, so it has to be written after the
            // data already in the stream.
            fs.Write(new byte[] { 9, 9, 9 });
            Assert.True(spartan.WriteToStream(fs));
            Assert.True(spartan.WriteToStream(fs));                       // a second save replaces the first
            // Reading back must yield the note and the 30–40 band from the second write only.
            var back = new SpartanMetaRecord().ReadFromStream(fs);
            Assert.Equal("door open", back.MarkersBlock.SessionLogNotes[7]);
            Assert.Equal((30, 40), (back.EditBandBlock.EditBands[2].Begin, back.EditBandBlock.EditBands[2].End));
            // ClearFromFile returns false for the file written above.
            Assert.False(new SpartanMetaRecord().ClearFromFile(path));   // the manifest tail is not a META record
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void SpartanRecord_SummaryCalibrationAndTimeHistoryJson()
    {
        var rec = new SpartanRecord();
        rec.AssignPropertiesFromStruct(MakeOverall());
        rec.PreCal = new PrePostCalSpartan_v2_t { date = 100, cal_level = 114f, sensitivity = 50.123f };
        var summary = rec.GetOverallSummaryAsJson(MakeOverall());
        // 600 s of run time prints as hours, minutes and seconds.
        Assert.Equal("00:10:00", (string)summary["RunTime"]);
        Assert.Equal(2, (int)summary["OverloadCount"]);
        Assert.Equal("114.00", (string)summary["Pre-CalibrationLevel"]);
        // The sensitivity 50.123 is rounded to two decimals; a missing post-calibration prints as
        // "---".
        Assert.Equal("50.12", (string)summary["Pre-Sensitivity"]);
        Assert.Equal("---", (string)summary["Post-CalibrationLevel"]);

        rec.MetricMetaMapping = TimeHistoryEntry_t.MapMetricData(TimeHistoryMetricFlags.LAeq | TimeHistoryMetricFlags.LCpk);
        // Each payload is two leading bytes and then one short per mapped metric, in hundredths of
        // a dB; the first two rows share the 100 s stamp.
        foreach (var (t, a, c) in new[] { (100u, 7345, 9012), (100u, 6000, 8000), (1_700_000_000u, 6000, 8000) })
            rec.TimeHistory.Add(new TimeHistoryEntry_t(t, new byte[2].Concat(BitConverter.GetBytes((short)a)).Concat(BitConverter.GetBytes((short)c)).ToArray(),
                rec.MetricMetaMapping, TimeHistoryFlags.NONE, false, 3));
        var th = rec.GetTimeHistoryRecords();
        Assert.Equal(new[] { "timestamp", "flags", "LAeq", "LCpk" }, th["Metrics"].Select(x => (string)x));
        var rows = (JArray)th["Data"];
        // 100 s becomes 100000 ms, and the repeated stamp is moved on to 100001 so stamps stay
        // unique.
        Assert.Equal(100001L, (long)rows[1][0]);                          // a repeated stamp moves on by 1 ms
        Assert.Equal(1_700_000_000_000L, (long)rows[2][0]);               // an ordinary epoch stamp in ms
        // 7345 hundredths reads as 73.45 dB, and 8000 as 80 dB.
        Assert.Equal(73.45f, (float)rows[0][2], 3);
        Assert.Equal(80f, (float)rows[1][3], 3);
        var sys = TimeHistoryEntry_t.MapMetricData(TimeHistoryMetricFlags.InternalTemperature | TimeHistoryMetricFlags.AverageCurrent);
        var hot = new TimeHistoryEntry_t(100u, new byte[2].Concat(BitConverter.GetBytes((short)12345)).Concat(BitConverter.GetBytes((short)-150)).ToArray(), sys);
        // 12345 gives 123.45 and −150 gives −1.5, so the shorts are signed and temperatures above
        // 100 are not clipped.
        Assert.Equal((123.45f, -1.5f), (hot.IntTemp, hot.AvgCurrent));   // signed hundredths, above 100 as read
        // With three rows, page 1 returns two, so the last page is not cut to a fixed size.
        Assert.Equal(2, ((JArray)rec.GetTimeHistoryRecords(1)["Data"]).Count);   // a later page runs to the end
        rec.MetricMetaMapping = null;                                     // rows without a mapping keep stamp and flags
        // The third row then holds only its millisecond stamp and flag value 0.
        Assert.Equal(new JArray(1_700_000_000_000L, 0), ((JArray)rec.GetTimeHistoryRecords()["Data"])[2]);

        // session-log notes are keyed by the entry's place in the whole log, also on a later page
        for (int i = 0; i < 3; i++) rec.SessionLog.Add(new SessionLogEntry_t(BitConverter.GetBytes(10L * i)));
        rec.SessionLogNotes[1] = "door open"; rec.SessionLogNotes[2] = "rain";
        // Page 1 still reads the notes keyed 1 and 2, because notes are looked up by the entry's
        // position in the whole log.
        var page = (JArray)rec.GetSessionLogRecords(1)["SessionLog"];
        Assert.Equal(new[] { "door open", "rain" }, page.Select(e => (string)e["Note"]));

        // a running TWA of two 80 dB samples stays at 80 dB, starting from an empty accumulator
        var twa = new Twa_t();
        // Each call adds one sample at 80 dB; the accumulated level stays at 80 dB and the time
        // counts to 2.
        rec.addTwaSample(80f, ref twa, 0f, 3);
        rec.addTwaSample(80f, ref twa, 0f, 3);
        Assert.Equal((80f, 2f), (MathF.Round(twa.level.ToDecibels(), 3), twa.time));
    }

    [Fact]
    public void HvmRecord_SummaryJsonCarriesThePopulatedLevels()
    {
        var sd = new SummaryData();
        // X RMS is 0.25 and Z peak is 1.5; the JSON shows them as AeqX and AmpZ in exponent
        // notation with six decimals.
        sd.rms[0] = 0.25; sd.peak[2] = 1.5;
        var rec = new HvmRecord();
        rec.PopulateSummary(sd);
        var text = rec.GetSummary(null);
        Assert.Contains("\"AeqX\":2.500000e-01", text);
        Assert.Contains("\"AmpZ\":1.500000e+00", text);
        var culture = CultureInfo.CurrentCulture;                         // TEDS JSON keeps a decimal point under a comma culture
        // Switches to a comma-decimal culture and restores it in finally so later tests are not
        // affected.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        var teds = new StringBuilder();
        try { new TEDSAxisData { Manufacturer = "LD", ModelNumber = "356", VersionLetter = "A", SerialNumber = "7", Sensitivity = 10.5 }.ToJson(teds); }
        finally { CultureInfo.CurrentCulture = culture; }
        Assert.Equal(10.5, (double)JObject.Parse(teds.ToString())["Sensitivity"]);
        // a level in dB with single integration converts back to the m/s² it came from
        Assert.Equal(0.25, 0.25.FromMps2(HvmUnits.dB, ReferenceLevel.R10e_6, IntMethod.Single).FromSpecifiedUnitsToMpS2(HvmUnits.dB, ReferenceLevel.R10e_6, IntMethod.Single), 6);
    }

    [Fact]
    public void HvmRecord_FlagsAZOverloadWithItsOwnBit()
    {
        // All three axes share sensitivity 10 on an HVM100.
        var rec = new HvmRecord { DeviceType = HvmType.HVM100, Sensitivity_X = 10, Sensitivity_Y = 10, Sensitivity_Z = 10 };
        // Only Z exceeds the overload threshold, by 20.
        var sample = new H1IntervalData { RmsZ = (float)rec.OverloadThreshold + 20 };
        Assert.True(rec.LimitRmsAndPeak(sample));
        // Only the Z flag is raised, and OverUnder holds just bit 0x04.
        Assert.Equal((false, false, true, 0x04), (sample.OverloadX, sample.OverloadY, sample.OverloadZ, rec.OverUnder)); // bits 1, 2, 4 as the HVM200 file has them
    }

    [Fact]
    public void TEDSData_WithoutAReadSensorStillWritesJson()
    {
        // ToJson writes a property rather than a whole object, so the test wraps it in braces.
        var sb = new StringBuilder("{");
        new TEDSData().ToJson(sb);
        var teds = JObject.Parse(sb.Append('}').ToString())["TEDS"]!;
        // A blank sensor's Z axis still writes VersionLetter 0 and Valid as the string "false".
        Assert.Equal((0, "false"), ((int)teds["Z"]!["VersionLetter"]!, (string)teds["Z"]!["Valid"]!));
    }

    private static void WriteMeasureHeader(Archive w, MeasureType type, string name)
    {
        // Writes the header that MeasureFft and MeasureRta read first; the first count, 4, becomes
        // TotalCount, and the final BOOL 1 sets IncludeInAvg.
        w.Write(2); w.Write(1); w.Write((int)type); w.Write(0);           // schema, sub-schema, type, sub-type
        WriteCString(w, name);
        w.Write(4u); w.Write(3u); w.Write(1u); w.Write(0); w.Write(1);     // counts, positions, bandwidth, BOOL
    }

    [Fact]
    public void MeasureFftAndRta_ReadTheirSampleStructsFromTheArchive()
    {
        var ms = new MemoryStream();
        var w = new Archive(ms, ArchiveOp.Store);
        WriteMeasureHeader(w, MeasureType.Fft, "FFT 1");
        // Three bins, with leq 1e6 (60 dB) and lpeak 1e8 (80 dB) as energy values.
        var info = TaldeFen.StructToByteArray(new FftInfo_t { arrSize = 3, leq = 1e6f, lpeak = 1e8f, count = 12 });
        w.Write(info.Length); w.Write(info);
        // Averages 1, 100, 1e4 and maxima 10, 1000, 1e5, so average bin 1 is 20 dB and max bin 2
        // is 50 dB.
        foreach (var v in new[] { 1f, 100f, 1e4f, 10f, 1000f, 1e5f }) w.Write(v);   // avg then max levels
        WriteMeasureHeader(w, MeasureType.L1, "RTA 1");
        var rta = new RtaRecord_t { level = new float[36] };
        rta.level[17] = 65.5f;
        var rtaBytes = TaldeFen.StructToByteArray(rta);
        w.Write(rtaBytes.Length); w.Write(rtaBytes);
        WriteMeasureHeader(w, MeasureType.L1, "short");
        // The "short" measure declares a four-byte struct, which does not match the RTA record
        // size.
        w.Write(4); w.Write(0);
        ms.Position = 0;
        var ar = new MfcArchive(ms, ArchiveOp.Load);

        var fft = new MeasureFft();
        fft.Serialize((IArchive)ar);
        Assert.Equal(("FFT 1", 4u, true), (fft.Name, fft.TotalCount, fft.IncludeInAvg));
        Assert.Equal(20f, fft.GetData(FftLevel.Avg, 1, VsqConvert.VsqAsdB), 3);
        Assert.Equal(50f, fft.GetData(FftLevel.Max, 2, VsqConvert.VsqAsdB), 3);
        // Bin 3 is past arrSize 3, so InvalidVal comes back rather than an exception.
        Assert.Equal(SlmConstants.InvalidVal, fft.GetData(FftLevel.Avg, 3, VsqConvert.VsqAsdB));
        Assert.Equal((60f, 80f), (fft.GetLeq(VsqConvert.VsqAsdB), fft.GetLpeak(VsqConvert.VsqAsdB)));

        var measRta = new MeasureRta();
        // The second measure is read from the same archive, starting right after the FFT measure's
        // data.
        measRta.Serialize((IArchive)ar);
        Assert.Equal((MeasureType.L1, 65.5f), (measRta.Type, measRta.RtaHeader.level[17]));
        // Reading the third measure throws InvalidDataException because of the mismatched block
        // size.
        Assert.Throws<InvalidDataException>(() => new MeasureRta().Serialize((IArchive)ar));
    }
}
