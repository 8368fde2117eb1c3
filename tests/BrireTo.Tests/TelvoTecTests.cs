/*
 * Tests the HVM, Spartan and .ldbin file translators. Each test writes a small file with the
 * structs the readers use, translates it back and checks the resulting record. Helper builders
 * assemble the file layouts: WriteHvm200, NoteSection, SpartanNotesFile, SpartanRunFile, Block,
 * WriteLdbin and SettingsBlocks. The internal helpers are also used by another test class. The
 * Spartan tests also cover CRC failures, truncated sections, time-history edit bands, and the
 * compatibility checks and merge of two runs. Files go into new temp subdirectories, while
 * parser-level tests read from memory streams.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.SDK.TelvoTec;
using BrireTo.SDK.TelvoTec.SpartanFileParsers;
using BrireTo.SDK.TelvoTec.Utilities;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrireTo.Tests;

public class TelvoTecTests
{
    [Fact]
    public void HvmRepairReplacesInfinityAndLeavesCleanFilesAlone()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var broken = Path.Combine(dir, "broken.hvm");
        var clean = Path.Combine(dir, "clean.hvm");
        // The broken file holds a literal ∞ in place of a JSON number. The clean file has nothing
        // to replace.
        File.WriteAllText(broken, "{\"AmaxX\":∞,\"AeqX\":1.5}");
        File.WriteAllText(clean, "{\"AeqX\":1.5}");
        var repair = new HvmFileErrorRepairUtilities();

        // ProcessFile returns true when it made a replacement and writes the result to the second
        // path. In the expected text, float.MaxValue stands where the infinity was.
        Assert.True(repair.ProcessFile(broken, Path.Combine(dir, "fixed.hvm")));
        Assert.Equal("{\"AmaxX\":" + float.MaxValue + ",\"AeqX\":1.5}", File.ReadAllText(Path.Combine(dir, "fixed.hvm")));

        // With nothing to repair, ProcessFile returns false and no output file is created.
        Assert.False(repair.ProcessFile(clean, Path.Combine(dir, "clean2.hvm")));
        Assert.False(File.Exists(Path.Combine(dir, "clean2.hvm")));
    }

    /// <summary>
    /// A fixed instant 1,600,000,000 seconds after SlmConstants.Epoch, shared by the writer and the
    /// read-back checks.
    /// </summary>
    private static readonly DateTime HvmStart = SlmConstants.Epoch.AddSeconds(1_600_000_000);

    /// <summary>
    /// Writes a two-sample HVM200 record through HvmRecord.SaveToStream into a new temp file and
    /// returns the path. The location text includes a double quote and a backslash, so the round
    /// trip also checks escaping.
    /// </summary>
    internal static string WriteHvm200()
    {
        // AppVersion is static on HvmRecord, so this value stays set for every later use in the
        // same process.
        HvmRecord.AppVersion = "5.3.1"; // the writing app's version; older ones make the reader ask about unit fixes
        var start = HvmStart;
        var written = new HvmRecord
        {
            DeviceType = HvmType.HVM200, Model = "HVM200", SerialNumber = "01234", FwVersion = "1.100",
            MeasStartTime = start, User = "tester", Location = "Hall \"B\" C:\\site", OvAeqX = 0.5f,
            HVMSampleData = new List<H1IntervalData>
            {
                new H2IntervalData { TimeStamp = start, RmsX = 0.25f },
                new H2IntervalData { TimeStamp = start.AddSeconds(1), RmsX = 0.75f },
            },
        };
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "run.hvm");
        // Disposing the StreamWriter flushes and closes the file before any translator opens it.
        using (var w = new StreamWriter(file)) written.SaveToStream(w);
        return file;
    }

    [Fact]
    public void Hvm200FileWrittenByHvmRecordTranslatesBack()
    {
        var start = HvmStart;
        var (reply, info) = new Hvm200Translator().TranslateFileComplete(WriteHvm200());

        Assert.Equal(ServiceResponse.Success, reply.Response);
        var read = Assert.IsType<HvmRecord>(Assert.Single(info.RecordList).Record);
        Assert.Equal(("HVM200", "01234", "tester", "Hall \"B\" C:\\site", start), (read.Model, read.SerialNumber, read.User, read.Location, read.MeasStartTime));
        // Two time slots, one for each written sample.
        Assert.Equal(2, read.NumberOfTimeSlots);
        Assert.Equal(0.75f, read.HVMSampleData[1].RmsX, 4);
        Assert.Equal(0.5f, read.OvAeqX, 4);

        // A record with no samples yet exports too, and the file reads back.
        var empty = Path.Combine(Directory.CreateTempSubdirectory().FullName, "empty.hvm");
        // This record has no samples, yet its saved file must still translate with Success.
        using (var w = new StreamWriter(empty)) new HvmRecord { DeviceType = HvmType.HVM200, Model = "HVM200", MeasStartTime = start }.SaveToStream(w);
        Assert.Equal(ServiceResponse.Success, new Hvm200Translator().TranslateFileComplete(empty).Item1.Response);

        // A file whose header has no start time is refused, though its setup and calibration sections read.
        var noStart = WriteHvm200();
        // Renaming the StartDateTime key removes the start time from the header. The reply must
        // then be BadFileFormat with no records.
        File.WriteAllText(noStart, File.ReadAllText(noStart).Replace("\"StartDateTime\"", "\"Started\""));
        (reply, info) = new Hvm200Translator().TranslateFileComplete(noStart);
        Assert.Equal(ServiceResponse.BadFileFormat, reply.Response);
        Assert.Empty(info.RecordList);

        // The setup block keeps the calibration level as mantissa and exponent: "1.5e2" is 150.
        var setup = new JObject(("ACCELEROMETER_30 AC_DC_OUTPUT_X_40 AC_DC_OUTPUT_Y_41 AC_DC_OUTPUT_Z_42 BAUD_RATE_9 DB_REFERENCE_51 DETECTOR_RATE_21 " +
            "DISPLAY_UNIT_31 FULL_OCTAVE_54 GAIN_X_22 GAIN_Y_23 GAIN_Z_24 HAND_ARM_EXPOSURE_RE_52 HISTORY_VALUE_44 INTEGRATION_32 OPERATING_MODE_20 " +
            "PRINT_HISTORY_50 REPORT_HEADER_0_6 REPORT_HEADER_1_7 REPORT_HEADER_2_8 SENSITIVITY_X_46 SENSITIVITY_Y_47 SENSITIVITY_Z_48 STORE_RAW_53 " +
            "SUM_FACTOR_KX_34 SUM_FACTOR_KY_35 SUM_FACTOR_KZ_36 THIRD_OCTAVE_55 WEIGHTING_X_37 WEIGHTING_Y_38 WEIGHTING_Z_39").Split(' ').Select(t => new JProperty("TAG_" + t, 0)))
            { ["TAG_CAL_LEVEL_49"] = "1.5e2", ["TAG_SENSITIVITY_X_46"] = "3.75e-2" };
        var withSetup = WriteHvm200();
        // Splices the setup in by replacing the exact text "\"MeasurementProperties\": {}" that
        // SaveToStream writes for an empty property set. If that text differs, Replace leaves the
        // file unchanged and the calibration assertions fail.
        File.WriteAllText(withSetup, File.ReadAllText(withSetup).Replace("\"MeasurementProperties\": {}", "\"MeasurementProperties\":" + new JObject { ["MeasProperties"] = setup }));
        var culture = CultureInfo.CurrentCulture;                         // the file's dotted numbers read the same under a comma culture
        // de-DE uses a comma as its decimal separator, so a parser that relied on the current
        // culture would misread "1.5e2".
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        try
        {
            var withCal = (HvmRecord)Assert.Single(new Hvm200Translator().TranslateFileComplete(withSetup).Item2.RecordList).Record;
            Assert.Equal((150, 0.0375f), (withCal.CalLevel, withCal.Sensitivity_X));
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    // One 2560-byte HVM100 record as the meter dumps it: setup, log-coded samples (2^(v/512) m/s²), summary at 56 + 1920.
    [Fact]
    public void Hvm100RecordTranslatesSetupSamplesAndSummary()
    {
        var record = new byte[2560];
        // The setup struct goes at byte 0 with 1-second averaging. The time-history samples start
        // at byte 56.
        new Setup_t { startOfRecord = 52, averaging = (byte)IntervalTimeEnum.A1Sec, fileName = new byte[12] }.StructToByteArray().CopyTo(record, 0);
        // Each slot is 8 bytes with X first. The value 512 decodes as 2^(512/512) = 2 m/s².
        BitConverter.GetBytes((short)512).CopyTo(record, 56);       // slot 1, X: 2 m/s²
        // 1024 decodes as 2^(1024/512) = 4 m/s².
        BitConverter.GetBytes((short)1024).CopyTo(record, 56 + 8);  // slot 2, X: 4 m/s²
        // The summary sits at 56 + 1920, after 240 slots of 8 bytes. The date fields are written
        // as hex digits that read as the decimal values checked below (0x12 becomes hour 12).
        // AeqXaxis 512 becomes OvAeqX 2, and RunSeconds 2 becomes RunTimeSeconds 2.
        new Summary_t { Year = 0x24, Month = 0x05, Day = 0x17, Hour = 0x12, AeqXaxis = 512, RunSeconds = 2 }.StructToByteArray().CopyTo(record, 56 + 1920);
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "run.hvm1");
        File.WriteAllBytes(file, record);

        var (reply, info) = new Hvm100Translator().TranslateFileComplete(file);

        Assert.Equal(ServiceResponse.Success, reply.Response);
        var rec = Assert.IsType<HvmRecord>(Assert.Single(info.RecordList).Record);
        Assert.Equal((new DateTime(2024, 5, 17, 12, 0, 0), 2u, 2f), (rec.MeasStartTime, rec.RunTimeSeconds, rec.OvAeqX));
        // Only the two written slots become samples, in slot order.
        Assert.Equal([2f, 4f], rec.HVMSampleData.Select(d => d.RmsX));

        // A wrapped 5-minute run without peaks fills all 240 slots of 8 bytes; the oldest sample is at slot 200, and
        // slots 200-239 are read before slot 0.
        BitConverter.GetBytes((short)1024).CopyTo(record, 56 + 200 * 8); // 4 m/s²
        BitConverter.GetBytes((short)1536).CopyTo(record, 56 + 201 * 8); // 8 m/s²
        // 5 minutes at 1 s averaging is 300 samples, more than the 240 slots. NumberofWraps 1
        // marks the wrap, and TimeHistoryIndex 200 points at the oldest slot.
        new Summary_t { Year = 0x24, Month = 0x05, Day = 0x17, Hour = 0x12, AeqXaxis = 512, RunMinutes = 5, TimeHistoryIndex = 200, NumberofWraps = 1 }.StructToByteArray().CopyTo(record, 56 + 1920);
        File.WriteAllBytes(file, record);
        rec = (HvmRecord)Assert.Single(new Hvm100Translator().TranslateFileComplete(file).Item2.RecordList).Record;
        Assert.Equal(240, rec.HVMSampleData.Count);
        // Slots 200 to 239 are read first as samples 0 to 39, so samples 0 and 1 come from slots
        // 200 and 201 (4 and 8). Samples 40 and 41 come from slots 0 and 1 (2 and 4).
        Assert.Equal([4f, 8f, 2f, 4f], new[] { 0, 1, 40, 41 }.Select(i => rec.HVMSampleData[i].RmsX));
    }

    // A NOTE section as the meter writes it: file info header, then one block per note (header, text, footer with the CRC).
    private static byte[] NoteSection(bool badCrc, params string[] notes)
    {
        var blocks = new List<byte>();
        foreach (var note in notes)
        {
            var text = Encoding.UTF8.GetBytes(note);
            blocks.AddRange(new BlockHeaderSpartan_t { starttag = 730000010, ver = 1, length = text.Length }.StructToByteArray());
            blocks.AddRange(text);
            // With badCrc set, XOR with 1 flips the lowest bit, so every note block fails its
            // check.
            var crc = Crc.Crc16(0, text) ^ (badCrc ? 1 : 0);
            blocks.AddRange(new BlockFooterSpartan_t { crc = crc, endtag = -729999990 }.StructToByteArray());
        }
        var header = new FileInfoHeaderSpartan_t { name = "NOTE", tag = 730000010, ver = 1, size = blocks.Count };
        return [.. header.StructToByteArray(), .. blocks];
    }

    /// <summary>
    /// Writes a NOTE section with two notes into a run.ld7 folder, then packs that folder into
    /// run.ld0 beside it and returns the packed file's path.
    /// </summary>
    internal static string SpartanNotesFile(bool badCrc)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var ld7 = Directory.CreateDirectory(Path.Combine(dir, "run.ld7")).FullName;
        File.WriteAllBytes(Path.Combine(ld7, "NOTE"), NoteSection(badCrc, "first note", "second note"));
        var file = Path.Combine(dir, "run.ld0");
        Assert.True(SpartanDirectoryToFile.TranslateDirectory(ld7, file));
        return file;
    }

    // A meter folder with the overall section (settings, overall and OBA blocks, written by the merger's own
    // overall writer) and one note, packed into one Spartan file with its manifest.
    private static string SpartanRunFile(uint start, uint stop, string note)
    {
        var ld7 = Directory.CreateDirectory(Path.Combine(Directory.CreateTempSubdirectory().FullName, "run.ld7")).FullName;
        var writer = new M730FileMerge
        {
            MergeRecord = new SpartanRecord
            {
                DataFileName = "run", DeviceInfo = new DeviceInfoSpartanV1_t { Model = "730", SerialNumber = "7300042" },
                OverallData = new OverallDataSpartan_t { detectors = new DetectorTs_t[3], twa = new Twa_t[4], startTime = start, stopTime = stop },
                ObaData = new ObaData48Bins_t { oba = new DetectorTs_t[SpartanConstants.NumObaAllBins] },
            },
        };
        // The asynchronous writer is waited on synchronously, and the using block closes
        // OVERALL.BIN before the folder is packed.
        using (var overall = File.Create(Path.Combine(ld7, "OVERALL.BIN"))) writer.WriteMergedOverallData(overall).Wait();
        File.WriteAllBytes(Path.Combine(ld7, "NOTE"), NoteSection(false, note));
        var file = Path.Combine(Path.GetDirectoryName(ld7)!, "run.ld0");
        Assert.True(SpartanDirectoryToFile.TranslateDirectory(ld7, file));
        return file;
    }

    [Fact]
    public void MergeOfTwoSeparateRunsWritesOneFileSpanningBoth()
    {
        var merged = Path.Combine(Directory.CreateTempSubdirectory().FullName, "merged.ld0");
        // The later run is passed first and the earlier run second. Both files are built with
        // distinct notes so the merged order can be checked.
        var result = new M730FileMerge().MergeFiles(SpartanRunFile(300, 400, "later"), SpartanRunFile(100, 200, "earlier"), merged).Result;

        Assert.Equal((true, "Files merged successfully"), ((bool)result["Result"]!, (string)result["Message"]!));
        var (reply, info) = new SpartanTranslator().TranslateFileComplete(merged);
        Assert.Equal(ServiceResponse.Success, reply.Response);
        var rec = (SpartanRecord)Assert.Single(info.RecordList).Record;
        // The notes come back in start-time order, not in the order the files were passed.
        Assert.Equal(["earlier", "later"], rec.Notes);
        // The merged overall times span both runs, from 100 to 400, and the serial number is
        // carried through.
        Assert.Equal((100u, 400u, "7300042"), (rec.OverallData.startTime, rec.OverallData.stopTime, rec.SerialNumber));
    }

    private static (ServiceReply reply, SpartanRecord rec) TranslateNotes(bool badCrc)
    {
        var (reply, info) = new SpartanTranslator().TranslateFileComplete(SpartanNotesFile(badCrc));
        return (reply, (SpartanRecord)Assert.Single(info.RecordList).Record);
    }

    [Fact]
    public void SpartanFileRebuiltFromBlockFilesTranslatesIntoRecord()
    {
        var (reply, rec) = TranslateNotes(badCrc: false);

        Assert.Equal(ServiceResponse.Success, reply.Response);
        Assert.Equal(["first note", "second note"], rec.Notes);
        // The rebuilt file starts with the standard manifest header.
        Assert.Equal(SpartanConstants.ManifestString, rec.FileManifest.manifestHeader.name);
    }

    [Fact]
    public void SpartanBlockWithBadCrcIsDroppedAndReportedAsParseError()
    {
        var (reply, rec) = TranslateNotes(badCrc: true);

        Assert.Equal(ServiceResponse.SuccessWithParseError, reply.Response);
        // Only the note section is flagged as failing, and the failed blocks are left out of
        // rec.Notes.
        Assert.Equal(ParseError.Note, reply.ParseErrors);
        Assert.Empty(rec.Notes);

        // A measurement history section cut short after 20 bytes of its first ping, while its manifest entry still
        // counts three pings, ends as a parse error.
        var tag = 730000000 + (int)BlockTagSpartan.MeasHistData;
        // The block header declares 100 bytes, but only 20 follow. The manifest entry claims head
        // plus 300 bytes.
        byte[] head = [.. new FileInfoHeaderSpartan_t { name = "Meas", tag = tag, ver = 2 }.StructToByteArray(), .. new BlockHeaderSpartan_t { starttag = tag, ver = 1, length = 100 }.StructToByteArray()];
        // Runs on a worker task so that a parser stuck waiting on the short stream fails the
        // 5-second wait instead of hanging the test run.
        var parse = Task.Run(() => new SpartanMeasHistParser().Parse(new MemoryStream([.. head, .. new byte[20]]), SpartanFileBlockVersion.MeasHist2, new ManifestEntrySpartan_t { length = head.Length + 300 }, new SpartanRecord()));
        Assert.True(parse.Wait(TimeSpan.FromSeconds(5)));
        Assert.Equal((ParseResult.ParseError, ParseError.MeasAnyData), parse.Result);

        // A version 2 overall section of five empty blocks (the CRC of zero bytes is 0) whose OBA block fails its CRC
        // is not a success.
        static BlockHeaderSpartan_t Head(BlockTagSpartan t, int ver = 1) => new() { starttag = 730000000 + (int)t, ver = ver, length = 1 };
        // The footer's end tag is the block tag minus the base that the header tag adds.
        static BlockFooterSpartan_t Foot(BlockTagSpartan t, int crc = 0) => new() { crc = crc, endtag = (int)t - 730000000 };
        // An all-zero buffer of the V2 layout size is converted into the struct, leaving every
        // block empty before its header and footer are set.
        var v2 = new byte[Marshal.SizeOf<OverallDataFileSpartanV2_t>()].ByteArrayToStruct<OverallDataFileSpartanV2_t>();
        (v2.deviceInfoHeader, v2.deviceInfoFooter) = (Head(BlockTagSpartan.DeviceInfo), Foot(BlockTagSpartan.DeviceInfo));
        (v2.systemSettingsHeader, v2.systemSettingsFooter) = (Head(BlockTagSpartan.SystemSettings, 2), Foot(BlockTagSpartan.SystemSettings));
        (v2.measurementSettingsHeader, v2.measurementSettingsFooter) = (Head(BlockTagSpartan.MeasSettings), Foot(BlockTagSpartan.MeasSettings));
        (v2.overallDataHeader, v2.overallDataFooter) = (Head(BlockTagSpartan.Overall), Foot(BlockTagSpartan.Overall));
        (v2.obaDataHeader, v2.obaDataFooter) = (Head(BlockTagSpartan.OBA), Foot(BlockTagSpartan.OBA, crc: 1));
        var overall = v2.StructToByteArray();
        // A bad CRC on the OBA block makes the whole section a critical error, flagged as OBA.
        Assert.Equal((ParseResult.CriticalError, ParseError.OBA), new SpartanOverallParserV2().Parse(new MemoryStream(overall), SpartanFileBlockVersion.Overall2, new ManifestEntrySpartan_t { length = overall.Length }, new SpartanRecord()));
    }

    // A time history section as the meter writes it: file header, then one block (overhead with LAeq and LCeq on at
    // 1 s, entries of 32-bit flags and two levels) and its footer. Back erase is on from the first entry to the third.
    [Fact]
    public void SpartanTimeHistoryErasedFromItsFirstEntryOpensEditBandThere()
    {
        var tag = 730000000 + (int)BlockTagSpartan.TimeHist;
        // The block starts at 1000 s with a 1 s period, has LAeq and LCeq enabled, and holds 3
        // entries.
        var overhead = new TimeHistoryBlockOverheadV5_t { blockTimeStamp = 1000, period = 1, metricEnabledFlags = TimeHistoryMetricFlags.LAeq | TimeHistoryMetricFlags.LCeq, numRecords = 3 };
        // Each entry is a 32-bit flag word followed by four zero bytes for the two levels. The
        // first two entries carry BACK_ERASE and the third does not.
        byte[] data = [.. overhead.StructToByteArray(), .. new[] { TimeHistoryFlags.BACK_ERASE, TimeHistoryFlags.BACK_ERASE, TimeHistoryFlags.NONE }.SelectMany(f => BitConverter.GetBytes((uint)f).Concat(new byte[4]))];
        byte[] section = [.. new FileInfoHeaderSpartan_t { name = "TIMEHIST", tag = tag, ver = 5 }.StructToByteArray(),
            .. new BlockHeaderSpartan_t { starttag = tag, ver = 5, length = data.Length }.StructToByteArray(), .. data,
            .. new BlockFooterSpartan_t { crc = Crc.Crc16(0, data), endtag = (int)BlockTagSpartan.TimeHist - 730000000 }.StructToByteArray()];
        var rec = new SpartanRecord();

        var result = new SpartanTimeHistParserV4().Parse(new MemoryStream(section), SpartanFileBlockVersion.TimeHist5, new ManifestEntrySpartan_t { length = section.Length }, rec);

        Assert.Equal((ParseResult.Success, ParseError.None), result);
        Assert.Equal(3, rec.TimeHistory.Count);
        var band = Assert.Single(rec.EditBandArray);
        // Begin is index 0 and End is index 2, the first entry without the flag. BeginTime is 1000
        // s in milliseconds (1,000,000), and EndTime is 1,001,000, the time of entry 1 at a 1 s
        // period.
        Assert.Equal((0, 2, 1_000_000L, 1_001_000L), (band.Begin, band.End, band.BeginTime, band.EndTime));
    }

    // A version 4 block with a zero period and a partial first entry: the period falls back to 1 s, as on the version 5
    // path, so the entries get distinct times instead of a divide by zero.
    [Fact]
    public void SpartanTimeHistoryV4ZeroPeriodFallsBackToOneSecond()
    {
        var tag = 730000000 + (int)BlockTagSpartan.TimeHist;
        // The version 4 overhead leaves the period at zero.
        var overhead = new TimeHistoryBlockOverheadV4_t { blockTimeStamp = 1000, metricEnabledFlags = TimeHistoryMetricFlags.LAeq | TimeHistoryMetricFlags.LCeq, numRecords = 2 };
        // Version 4 entries use a 16-bit flag word followed by 4 level bytes. The first entry is
        // flagged PARTIAL.
        byte[] data = [.. overhead.StructToByteArray(), .. new[] { TimeHistoryFlags.PARTIAL, TimeHistoryFlags.NONE }.SelectMany(f => BitConverter.GetBytes((ushort)f).Concat(new byte[4]))];
        byte[] section = [.. new FileInfoHeaderSpartan_t { name = "TIMEHIST", tag = tag, ver = 4 }.StructToByteArray(),
            .. new BlockHeaderSpartan_t { starttag = tag, ver = 4, length = data.Length }.StructToByteArray(), .. data,
            .. new BlockFooterSpartan_t { crc = Crc.Crc16(0, data), endtag = (int)BlockTagSpartan.TimeHist - 730000000 }.StructToByteArray()];
        var rec = new SpartanRecord();

        new SpartanTimeHistParserV4().Parse(new MemoryStream(section), SpartanFileBlockVersion.TimeHist4, new ManifestEntrySpartan_t { length = section.Length }, rec);

        Assert.Equal(1f, rec.ThPeriod);
        // With the 1 s fallback period, the two entries fall at 1000 s and 1001 s, stored in
        // milliseconds.
        Assert.Equal(new ulong[] { 1_000_000, 1_001_000 }, rec.TimeHistory.Select(t => t.TimestampMs));
    }

    /// <summary>
    /// Builds a run that sets only its start time, stop time and frequency weighting, which are the
    /// fields the compatibility messages below refer to.
    /// </summary>
    private static SpartanRecord Run(uint start, uint stop, FreqWeighting_t weighting) => new()
    {
        OverallData = new OverallDataSpartan_t { startTime = start, stopTime = stop },
        MeasSettings = new MeasSettingsSpartan_t { FrequencyWeighting = weighting },
    };

    [Fact]
    public void MergeAcceptsSeparateRunsWithSameSettingsAndListsEveryMismatch()
    {
        var merge = new M730FileMerge();
        // Runs from 100 to 200 and from 300 to 400 do not overlap, and both use A weighting, so
        // they are accepted with an empty reason.
        Assert.Equal((true, ""), merge.VerifyMergeCompatibility(Run(100, 200, FreqWeighting_t.FREQWT_A), Run(300, 400, FreqWeighting_t.FREQWT_A)));

        // The runs 100 to 300 and 200 to 400 overlap, and their weightings differ (A and C).
        var (ok, why) = merge.VerifyMergeCompatibility(Run(100, 300, FreqWeighting_t.FREQWT_A), Run(200, 400, FreqWeighting_t.FREQWT_C));
        Assert.False(ok);
        // Both messages are reported, the overlap first, each followed by Environment.NewLine.
        Assert.Equal("File run times overlap." + Environment.NewLine + "Weight settings mismatch." + Environment.NewLine, why);

        // The Mx21 merger also refuses runs whose weightings differ, here A and Z.
        Assert.False(new Mx21FileMerge().VerifyMergeCompatibility(Run(100, 200, FreqWeighting_t.FREQWT_A), Run(300, 400, FreqWeighting_t.FREQWT_Z)).Item1);
    }

    // An .ldbin file as the meter writes it: file header with one record length, then the record (its data file header and blocks).
    private static byte[] Block<T>(BlockTag tag, T payload) where T : struct, ISupportByteArrayConversion
    {
        var data = payload.StructToByteArray();
        // The block length counts the header plus the payload. Each block holds one record at
        // version 1.
        var header = new BlockHeader_t { tag = (int)tag, ver = 1, records = 1, length = (uint)(Marshal.SizeOf<BlockHeader_t>() + data.Length) };
        return [.. header.StructToByteArray(), .. data];
    }

    /// <summary>
    /// Wraps the given blocks in one record that starts with its data file header, then prefixes
    /// the record with five 32-bit values. The last of those values is the record's byte length.
    /// </summary>
    internal static string WriteLdbin(params byte[][] blocks)
    {
        // The header's length field is its own marshalled size. The serial number, model and
        // firmware given here are the values the tests read back.
        var dfh = new DataFileHeader_t { length = Marshal.SizeOf<DataFileHeader_t>(), ver = 1, serialnum = "0004321", model = "831", version = "2.4.1", began = 1_600_000_000 };
        byte[] record = [.. dfh.StructToByteArray(), .. blocks.SelectMany(b => b)];
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "run.ldbin");
        File.WriteAllBytes(file, [.. new[] { 19524, 4344142, 1, 1, record.Length }.SelectMany(BitConverter.GetBytes), .. record]);
        return file;
    }

    /// <summary>
    /// Writes the system, preference and measurement-control blocks. Third-octave RT60 bandwidth is
    /// the value that the properties-only read is checked for.
    /// </summary>
    internal static byte[][] SettingsBlocks() =>
        [Block(BlockTag.System, new SystemSettings_t()), Block(BlockTag.Prefer, new UserPreferences_t()), Block(BlockTag.Settings, new MeasControls_t { RT60_Bandwidth = new set_Enum { data = (int)Rt60Bandwidth.ThirdOctave } })];

    private static float[] Bands(float value) => Enumerable.Repeat(value, SlmConstants.ThirdOctaveBins).ToArray();

    /// <summary>
    /// Builds a decay sample included in the average, with every band's T20 set to the given value
    /// and the other arrays sized to the third-octave band count.
    /// </summary>
    private static Rt60_SampleT2_t T2(float t20) => new()
    {
        includedInAvg = 1, Leq = Bands(1), Lmax = Bands(1), Lbk = Bands(1), EDT = Bands(0), T20 = Bands(t20), T30 = Bands(0),
        Cu = Bands(0), NL_T20 = Bands(0), NL_T30 = Bands(0), SD_T20 = Bands(0), SD_T30 = Bands(0),
    };

    [Fact]
    public void SlmBlockStreamTranslatesIntoSlmRecordWithRt60AverageAndDecay()
    {
        // The average block carries T20 0.8 in every band, with the band count set to the
        // third-octave count.
        var average = new Rt60_AverageT2_t { com = new RA_Common_t { numFreqBands = (uint)SlmConstants.ThirdOctaveBins }, T2 = T2(0.8f), decaysPerPosition = new byte[100] };
        var decay = new Rt60_SampleT2WithLimits_t { T2 = T2(1.25f), idxPts = new DataLimits_t[36] };
        // The RT60 record payload is an Exceedance_t followed by the decay, so its header is built
        // by hand rather than through Block.
        byte[] rt60Record = [.. new Exceedance_t().StructToByteArray(), .. decay.StructToByteArray()];
        var header = new BlockHeader_t { tag = (int)BlockTag.RaRT60Record, ver = 1, records = 1, length = (uint)(Marshal.SizeOf<BlockHeader_t>() + rt60Record.Length) };
        var file = WriteLdbin([.. SettingsBlocks(), Block(BlockTag.RaT2, average), [.. header.StructToByteArray(), .. rt60Record]]);

        var (reply, info) = new SlmTranslator().TranslateFileComplete(file);

        Assert.Equal(ServiceResponse.Success, reply.Response);
        var rec = Assert.IsType<SlmRecord>(Assert.Single(info.RecordList).Record);
        // The numeric SerialNum 4321 is parsed from the text "0004321".
        Assert.Equal(("831", "0004321", 4321, "2.4.1"), (rec.Model, rec.SerialNumber, rec.SerialNum, rec.FwVersion));
        Assert.Equal(0.8f, rec.P1.Rx.T2.GetData(Rt60RecType.T20, 0, Rt60Method.Interrupted));
        Assert.Equal(1.25f, Assert.Single(rec.Events).T2.GetData(Rt60RecType.T20, 0, Rt60Method.Interrupted));

        // The properties-only path stops once the settings blocks are read: no RT60 blocks reach the record.
        (reply, info) = new SlmTranslator().TranslateFileExtractProperties(file);
        Assert.Equal(ServiceResponse.Success, reply.Response);
        rec = (SlmRecord)Assert.Single(info.RecordList).Record;
        Assert.Equal((Rt60Bandwidth.ThirdOctave, 0), (rec.Rt60Bandwidth, rec.Events.Count));
        // The average block is never read on this path, so the T20 value stays at InvalidVal.
        Assert.Equal(SlmConstants.InvalidVal, rec.P1.Rx.T2.GetData(Rt60RecType.T20, 0, Rt60Method.Interrupted));

        // Firmware 2.10.1 is newer than 2.2: the record is read, not refused as obsolete.
        var bytes = File.ReadAllBytes(file);
        "2.10.1"u8.ToArray().CopyTo(bytes, bytes.AsSpan().IndexOf("2.4.1"u8));
        File.WriteAllBytes(file, bytes);
        (reply, info) = new SlmTranslator().TranslateFileExtractProperties(file);
        // Version components compare as numbers: 10 is greater than 2, so the file is read. A text
        // comparison would put "2.10" below "2.2".
        Assert.Equal((ServiceResponse.Success, "2.10.1"), (reply.Response, ((SlmRecord)Assert.Single(info.RecordList).Record).FwVersion));
    }
}
