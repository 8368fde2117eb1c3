/*
 * Runs SDK pieces against real temporary files and in-memory streams, and checks each result with
 * traced numbers. The pieces covered include WAV writing, zip extraction, room-acoustics curves,
 * options and logging, localization, RT60 decay analysis, report and community-noise values,
 * impulse detection, data-store moves, sound-record JSON and time-history chart scripts. Each test
 * that touches disk works in its own folder under the temp path, named with a fresh GUID so
 * parallel runs cannot collide, and deletes that folder at the end. Interfaces the SDK needs are
 * faked by LorvaDexFake, which sends every call to a lambda keyed by the member name.
 * LorvaDexChart records chart scripts instead of running them, so tests can parse what would have
 * been sent.
 */
using System.IO.Compression;
using System.Reflection;
using System.Text;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.SDK.LorvaDex.Utilities;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrireTo.Tests;

/// <summary>
/// Each fact stands alone and shares no state with the others; only the static
/// OptionsFileManager.GetInstance can bind more than one test to the same manager, and every caller
/// passes it a file path or fake store of its own.
/// </summary>
public class LorvaDexComputeTests
{
    [Fact]
    public void WaveWriterKeepsTheRiffAndDataLengthsInStepWithTheSamples()
    {
        // The GUID in the name keeps concurrent runs from writing the same file.
        var path = Path.Combine(Path.GetTempPath(), $"ww{Guid.NewGuid():N}.wav");
        // Two channels, 48000 Hz and 16 bits, as the header fields at offsets 22 and 28 confirm
        // below.
        using (var w = new WaveWriter(2, 48000, 16, path))
        {
            // The whole 8-byte buffer goes in.
            w.WriteData(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, 0, 8);
            // Offset 2 and count 2 take only the middle two 9s, so the data is now 10 bytes.
            w.WriteData(new byte[] { 9, 9, 9, 9 }, 2, 2);
            // A zero count must add nothing and must not throw.
            w.WriteData(new byte[] { 7 }, 0, 0);
        }
        // The file is read only after the using block has disposed the writer, so the header
        // lengths it holds are the final ones.
        var bytes = File.ReadAllBytes(path);
        File.Delete(path);
        // A canonical 44-byte RIFF/WAVE header followed by the 10 data bytes.
        Assert.Equal(44 + 10, bytes.Length);
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(bytes, 0, 4));
        // The RIFF size field counts everything after its own 8 bytes: 36 header bytes plus 10
        // data bytes.
        Assert.Equal(36 + 10, BitConverter.ToInt32(bytes, 4));
        Assert.Equal(2, BitConverter.ToInt16(bytes, 22));
        // Byte rate is 48000 samples × 2 channels × 2 bytes = 192000.
        Assert.Equal(48000 * 2 * 2, BitConverter.ToInt32(bytes, 28));
        // Block align is 2 channels × 2 bytes = 4.
        Assert.Equal(4, BitConverter.ToInt16(bytes, 32));
        // The data chunk size at offset 40 matches the 10 bytes written.
        Assert.Equal(10, BitConverter.ToInt32(bytes, 40));
        // The tail is the last byte of the first write followed by the two bytes of the second.
        Assert.Equal(new byte[] { 8, 9, 9 }, bytes[^3..]);

        // WaveAudio pipes samples into a header stream, whose length takes them in, and into a
        // fixed-size stream (as SoundRecord makes) only as many as fit, e.g. an 8-bit clip.
        var header = WaveAudio.CreateHeader(8000, 1, 16, 4);
        // The header stream grows, so all four source bytes land after its 44 header bytes.
        WaveAudio.PipeData(new BinaryReader(new MemoryStream(new byte[] { 1, 2, 3, 4 })), new BinaryWriter(header), 2);
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, header.ToArray()[44..]);
        // A 46-byte buffer that cannot grow, positioned at 44, leaves room for only two more
        // bytes.
        var fixedSize = new MemoryStream(new byte[46], 0, 46, true, true) { Position = 44 };
        WaveAudio.PipeData(new BinaryReader(new MemoryStream(new byte[] { 5, 6, 7, 8 })), new BinaryWriter(fixedSize), 2);
        // Only 5 and 6 fit; the length stays 46 and nothing is thrown when the stream runs out of
        // room.
        Assert.Equal((46L, 46L, (byte)6), (fixedSize.Length, fixedSize.Position, fixedSize.ToArray()[45]));
    }

    /// <summary>
    /// Covers the three entry kinds that matter when extracting: a plain file, a folder entry and
    /// an entry whose path climbs out of the target.
    /// </summary>
    [Fact]
    public async Task ZipUtilExtractsFilesButSkipsFoldersAndEntriesThatLeaveTheTarget()
    {
        var root = Path.Combine(Path.GetTempPath(), $"zu{Guid.NewGuid():N}");
        Directory.CreateDirectory(root);
        var zipPath = Path.Combine(root, "a.zip");
        // The archive is built inside the test root, so a climbing entry would land beside it.
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            using (var s = new StreamWriter(zip.CreateEntry("sub/ok.txt").Open())) s.Write("ok");
            // A trailing slash marks a folder entry with no content.
            zip.CreateEntry("folder/");
            // "../" resolved from the out folder points at the test root itself.
            using (var s = new StreamWriter(zip.CreateEntry("../evil.txt").Open())) s.Write("no");
        }
        // The trailing separator gives the target folder the form the extractor receives from
        // callers.
        var outDir = Path.Combine(root, "out") + Path.DirectorySeparatorChar;

        // The result lists the paths of the files actually written.
        var files = await ZipUtil.ExpandZipAsync(zipPath, outDir);

        // The single returned path is the good file; the folder entry and the climbing entry
        // produced no files.
        Assert.Equal("ok", File.ReadAllText(Assert.Single(files)));
        // Nothing was written one level above the target.
        Assert.False(File.Exists(Path.Combine(root, "evil.txt")));
        // A missing archive yields an empty list rather than an exception.
        Assert.Empty(await ZipUtil.ExpandZipAsync(Path.Combine(root, "missing.zip"), outDir));
        Directory.Delete(root, true);
    }

    [Fact]
    public void RoomAcousticsRoundsTheOctaveLevelsAndServesTheStandardCurves()
    {
        // Ten octave-band levels; 30.6 in band 6 is there to show rounding.
        var ra = new RoomAcoustics(new float[] { 60.4f, 55, 50, 45, 40, 35, 30.6f, 25, 20, 15 });
        Assert.True(ra.IsObaValid);
        // 30.6 rounds up to 31.
        Assert.Equal(31f, ra.RaOba![6]);
        // An exact 1000 Hz finds band 6; 1001 Hz matches no band and gives -1, so no nearest-band
        // search is done.
        Assert.Equal(6, ra.GetRaObaIndex(1000f));
        Assert.Equal(-1, ra.GetRaObaIndex(1001f));
        // A single band holding InvalidVal makes the whole set invalid.
        Assert.False(new RoomAcoustics(new float[] { 1, 1, 1, 1, 1, 1, 1, 1, 1, SlmConstants.InvalidVal }).IsObaValid);

        // The NC-40 curve values are fixed per band.
        var nc40 = ra.GetNcCurve(TaldeFen.GetNcCurveIndex(40));
        Assert.Equal(new float[] { 84, 74, 64, 56, 50, 44, 41, 39, 38, 37 }, nc40);
        // The 5-step index for 40 points at the same curve as the plain index.
        Assert.Equal(nc40, ra.GetNcCurveBy5(TaldeFen.GetNcCurveBy5Index(40)));
        // 42 is not a 5 dB step, yet band 3 gives 57.6 rather than NC-40's 56, so in-between
        // ratings yield in-between levels.
        Assert.Equal(57.6f, ra.GetNcCurve(TaldeFen.GetNcCurveIndex(42))[3], 3);
        // RC-40 is a straight line falling 5 dB per band, from 70 down to 25.
        Assert.Equal(new float[] { 70, 65, 60, 55, 50, 45, 40, 35, 30, 25 }, ra.GetRcCurve(TaldeFen.GetRcCurveIndex(40)));
        // The comparison skips the first band and checks the other nine NR-25 levels.
        Assert.Equal(new float[] { 72, 55, 44, 35, 29, 25, 22, 20, 18 }, ra.GetNrCurve(TaldeFen.GetNrCurveIndex(25))[1..]);
        // NR-80 is beyond the table and comes back as an empty array, not null.
        Assert.Empty(ra.GetNrCurve(TaldeFen.GetNrCurveIndex(80)));

        // 75 lies above the top NC curve, so it shows as "NC >70" and is flagged out of range.
        var nc = new NoiseCriteria(new RaNcResult_t { NumNc = 75 });
        Assert.Equal(("NC >70", false), (nc.Display, nc.IsInValidRange));
        Assert.Equal("NR-30", new NoiseRating(new RaNrResult_t { NumNr = 30 }).Display);
        // 20 lies below the lowest RC curve, so the label is "RC <25" and the result is out of
        // range.
        var rc = new RoomCriteria(20, 0, 0, 0);
        Assert.Equal(("RC <25", false), (rc.Display, rc.IsInValidRange));
    }

    [Fact]
    public async Task OptionsPersistReloadAndSteerTheLogFiles()
    {
        var dir = Path.Combine(Path.GetTempPath(), $"of{Guid.NewGuid():N}");
        var file = Path.Combine(dir, "Options.json");
        // A null first argument and no command-line arguments.
        var env = new LdEnvironment(null, Array.Empty<string>());
        // The folder does not exist yet; writing through the DataStore is what creates it.
        using var opts = OptionsFileManager.GetInstance(new DataStore(file), env);
        opts.Set("Logging", "LogLevel", LogLevel.Error);
        // A slash in the section name addresses a nested section.
        opts.Set("Options/Sub", "Count", 3);
        // A second GetInstance call for the same file returns 3 even with lower-case section and
        // key names, so lookups ignore case.
        Assert.Equal(3, OptionsFileManager.GetInstance(new DataStore(file), env).Get("options/sub", "count", 0));

        var paths = new PathProvider(dir, dir);
        // This log filters by the LogLevel stored in opts, which is Error at this point.
        var log = new LogProvider(paths, opts).GetLog(LogType.GeneralLog);
        log.Write(LogLevel.Critical, "kept line");
        // Info is below Error, so this line must not reach the file.
        log.Write(LogLevel.Info, "filtered line");

        var changes = new List<OptionChangeType>();
        // Subscribed only after the Set calls, so those earlier changes are not counted.
        opts.OptionsChanged += (_, c) => changes.Add(c);
        // The JSON is edited and written straight to the file, the way an outside edit would
        // arrive, then pulled in by RefreshOptions.
        var json = opts.ToJson();
        json["Options"]!["ConfigFolder"] = dir;
        json["Logging"]!["LogLevel"] = (int)LogLevel.Off;
        new DataStore(file).Write(json.ToString());
        // The refresh must finish before the next write, or the log would still use the old level.
        await opts.RefreshOptions();
        log.Write(LogLevel.Critical, "after off");

        // Only the folder change raises an event; the new log level raises none of its own.
        Assert.Equal(OptionChangeType.ConfigFolder, Assert.Single(changes));
        Assert.Equal(dir, opts.Get("Options", "ConfigFolder", ""));
        // Exactly one GeneralLog_ file exists in the Logs folder.
        var text = File.ReadAllText(Directory.GetFiles(paths.Logs(""), "GeneralLog_*.txt").Single());
        Assert.Contains("kept line", text);
        Assert.DoesNotContain("filtered line", text);
        // The log handed out before the refresh still follows the new Off level.
        Assert.DoesNotContain("after off", text);
        Directory.Delete(dir, true);

        // An options file that cannot be read at start still takes and returns settings.
        var unread = OptionsFileManager.GetInstance(LorvaDexFake<IDataStore>.Of((m, _) => m == "Read" ? throw new IOException("locked") : m == "Write" ? true : null), env);
        // The manager still holds values in memory, so Get returns what Set stored.
        unread.Set("Options", "Count", 4);
        Assert.Equal(4, unread.Get("Options", "Count", 0));
    }

    [Fact]
    public async Task LocalizerReplacesIdsTokensWithEnglishFallback()
    {
        var dir = Path.Combine(Path.GetTempPath(), $"lc{Guid.NewGuid():N}");
        Directory.CreateDirectory(dir);
        // Each line holds an IDS_ key, a comma and a quoted string.
        File.WriteAllText(Path.Combine(dir, "Strings_en-us.h"), "IDS_HELLO, \"Hello\"\nIDS_BYE, \"Bye\"\n");
        // The Spanish table lacks IDS_BYE on purpose.
        File.WriteAllText(Path.Combine(dir, "Strings_es-mx.h"), "IDS_HELLO, \"Hola\"\n");
        var stores = Directory.GetFiles(dir).Select(f => (IDataStore)new DataStore(f)).ToList();
        // The provider answers only "Locales" and returns the string stores found in the folder.
        var loc = new Localizer(LorvaDexFake<IDataStoreProvider>.Of((name, _) => name == "Locales" ? stores : null));
        // Tables load in the background; calling Localize before this await could miss them.
        await loc.Initialized;

        // Localize returns encoded bytes, so the test decodes them as UTF-8 to compare text.
        string Run(string lang) => Encoding.UTF8.GetString(loc.Localize("<b>IDS_HELLO IDS_BYE IDS_NONE</b>", lang).ToArray());
        // "ES-MX" matches es-mx despite the case; the missing IDS_BYE falls back to English, and
        // the unknown IDS_NONE becomes empty while the space before it stays.
        Assert.Equal("<b>Hola Bye </b>", Run("ES-MX"));
        // A language with no table uses English for every key.
        Assert.Equal("<b>Hello Bye </b>", Run("fr-fr"));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void ManualLookupResolvesIndexEntriesAgainstTheDocsFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), $"mm{Guid.NewGuid():N}");
        var paths = new PathProvider(dir, dir);
        var env = new LdEnvironment(null, Array.Empty<string>());
        var opts = OptionsFileManager.GetInstance(new DataStore(Path.Combine(dir, "o.json")), env);
        // The fake provider answers only the two calls the manual lookup makes, handing out the
        // real path provider and new real stores.
        var provider = LorvaDexFake<IDataStoreProvider>.Of((name, a) => name switch
        {
            "GetPathProvider" => paths,
            "CreateDataStore" => new DataStore((string)a![0]!),
            _ => null,
        });
        // An absolute file name that must not be joined to the Docs folder.
        var rooted = Path.Combine(dir, "abs.pdf");
        // The index maps each manual key to an object whose "fn" field names the file.
        new DataStore(paths.VersionedFileIndexPath()).Write(
            "{\"Docs\":{\"G4\":{\"fn\":\"g4.pdf\"},\"I831C\":{\"fn\":" + Newtonsoft.Json.JsonConvert.ToString(rooted) + "}}}");
        var manuals = new ManualManagement(provider, new LogProvider(paths, opts));

        // A relative "fn" is joined to the Docs folder.
        Assert.Equal(Path.Combine(paths.Docs(""), "g4.pdf"), manuals.GetManualFileName(ManualType.G4));
        // A rooted "fn" comes back unchanged.
        Assert.Equal(rooted, manuals.GetManualFileName(ManualType.I831C));
        // A manual with no index entry gives an empty string, not null.
        Assert.Equal("", manuals.GetManualFileName(ManualType.I831));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void SubStreamReadsOnlyItsWindow()
    {
        var src = new MemoryStream(Enumerable.Range(0, 100).Select(i => (byte)i).ToArray());
        // The window starts at 10 and asks for 200 bytes, but only 90 remain in the source.
        using var sub = new SubStream(src, 10, 200);
        // The length is clipped to the source, so it is 100 − 10 = 90.
        Assert.Equal(90, sub.Length);
        // Building the window moves the source to its start.
        Assert.Equal(10, src.Position);
        var buf = new byte[8];
        // Reads begin at source byte 10.
        Assert.Equal(3, sub.Read(buf, 0, 3));
        Assert.Equal(new byte[] { 10, 11, 12 }, buf[..3]);
        // The seek counts from the window's end, two bytes before byte 100.
        sub.Seek(-2, SeekOrigin.End);
        // Asking for 8 bytes returns only the 2 left.
        Assert.Equal(2, sub.Read(buf, 0, 8));
        Assert.Equal(new byte[] { 98, 99 }, buf[..2]);
    }

    [Fact]
    public void BatchCollectionReportsARangeAsOneBatchAndStaysQuietWhenSuspended()
    {
        var col = new BatchObservableCollection<int>();
        var batches = new List<BatchCollectionUpdateEventArgs<int>>();
        int changes = 0;
        col.BatchCollectionChanged += (_, e) => batches.Add(e);
        col.CollectionChanged += (_, _) => changes++;

        // The three items arrive as one batch, not three.
        col.AddRange(new[] { 1, 2, 3 });
        col.Remove(2);
        // The add made while suspended reaches the list but raises no batch; disposing the
        // returned object ends the suspension.
        using (col.Suspend()) col.Add(9);

        Assert.Equal(4, changes);
        // Two batches: the range, then the single removal.
        Assert.Equal(2, batches.Count);
        Assert.Equal(new[] { 1, 2, 3 }, batches[0].Added);
        Assert.Equal(new[] { 2 }, batches[1].Removed);
        Assert.Equal(new[] { 1, 3, 9 }, col);

        // Without any gate, a fresh collection reports each add, replacement and clear.
        var plain = new BatchObservableCollection<int>();
        batches.Clear();
        plain.BatchCollectionChanged += (_, e) => batches.Add(e);
        // Each plain Add gives its own batch.
        plain.Add(4);
        // Replacing an item gives one batch that adds 5 and removes 4.
        plain[0] = 5;
        // Clear reports the remaining item as removed.
        plain.Clear();
        Assert.Equal(new[] { "+4", "+5-4", "-5" }, batches.Select(b => string.Concat(b.Added.Select(i => $"+{i}")) + string.Concat(b.Removed.Select(i => $"-{i}"))));
    }

    [Fact]
    public void Rt60SchroederCurveAndSlopesGiveT20T30AndEdtOfABuiltDecay()
    {
        // With 10 ms per sample, every index step is 0.01 s, so 0.5 s of decay spans 50 samples.
        var rec = new SlmRecord { Rt60SamplePeriod = Rt60SamplePeriod.P10ms };
        // squared impulse response: 10 quiet samples, then a decay of 60 dB per 0.5 s (T = 0.5 s),
        // integrated down to a noise floor of 2e-9 (-87 dB)
        var energy = new float[200];
        for (int i = 10; i < energy.Length; i++)
            energy[i] = (float)Math.Pow(10, -12.0 * (i - 10) * 0.01);
        var t2 = new MeasureRt60();
        var edt = new DataLimitsEDT_t[SlmConstants.ThirdOctaveBins];
        float[] curve = null!;

        // Integration starts at index 10 from that sample's own value, works on band 3 and stops
        // at the noise floor; it returns the stop index.
        int stop = rec.ReverseIntegrationImpulse(ref t2, ref edt, ref curve, energy.Length, 10, energy[10], 3, 2e-9f, energy);

        Assert.Equal(10 + 72, stop); // the last sample above -87 dB, 0.72 s after the peak
        // The integrated curve is scaled so the peak sits at 0 dB.
        Assert.Equal(0f, curve[10], 3);
        var lim = t2.Rt60.stSpl.stLim[3];
        // At about 1.2 dB per sample, index 15 is 6 dB down, 31 is 25.2 and 40 is 36, the first
        // samples past 5, 25 and 35 dB below the peak.
        Assert.Equal((15, 31, 40, stop), (lim.startPoint, lim.twentydBPoint, lim.thirtydBPoint, lim.stopPoint));
        // Index 19 is 10.8 dB down, the first sample past 10 dB.
        Assert.Equal((10, 19), (edt[3].peak_point, edt[3].ten_db_point));
        // A peak of 1e-10 is already below the 2e-9 floor, so -1 signals no usable decay.
        Assert.Equal(-1, rec.ReverseIntegrationImpulse(ref t2, ref edt, ref curve, energy.Length, 10, 1e-10f, 3, 2e-9f, energy));

        var data = new Rt60Data_t();
        var edtPoints = new DataLimitsEDT_t();
        // The fits use the limits found above on the integrated curve, with the impulse method.
        rec.rt60_calc_slopes(curve, lim, ref edtPoints, (int)Rt60Method.Impulse, ref data);
        Assert.Equal(0.5f, data.decayTimeT20, 2);
        Assert.Equal(0.5f, data.decayTimeT30, 2);
        Assert.Equal(0.5f, data.decayTimeEdt, 2);
        // The slope is in dB per second: −60 dB over 0.5 s.
        Assert.Equal(-120f, data.slopeT20, 0);
        Assert.Equal(10, edtPoints.peak_point);

        var qi = new RT60_QI_t();
        // On a straight-line decay the curvature and the nonlinearity measures stay near zero.
        rec.CalcQualityIndicators(curve, lim, data, ref qi);
        Assert.InRange(qi.Cu, -0.02f, 0.02f);
        Assert.InRange(qi.NL_T30, 0f, SlmConstants.Permil05Raw);
        Assert.InRange(qi.SD_T30, 0f, SlmConstants.Percent05);

        // a double-slope decay: 30 dB at T = 0.3 s, then T = 1.2 s: curvature over the 10 % limit
        var bent = Enumerable.Range(0, 100).Select(i => i <= 15 ? -i * 2f : -30f - (i - 15) * 0.5f).ToArray();
        // T20 spans indices 3 to 28, mostly the fast slope, while T30 runs to 48, well into the
        // slow one, so the two fits disagree.
        var bentLim = new Rt60DataLimits_t { startPoint = 3, twentydBPoint = 28, thirtydBPoint = 48, stopPoint = 99 };
        // The interrupted method is used here, so the impulse-only EDT path plays no part.
        rec.rt60_calc_slopes(bent, bentLim, ref edtPoints, (int)Rt60Method.Interrupted, ref data);
        rec.CalcQualityIndicators(bent, bentLim, data, ref qi);
        Assert.True(qi.Cu > SlmConstants.Percent10);
        Assert.True(qi.NL_T30 > SlmConstants.Permil10Raw);
        // a range the decay does not span gives no result
        rec.rt60_calc_slopes(bent, new Rt60DataLimits_t { startPoint = 50, twentydBPoint = 40 }, ref edtPoints, 0, ref data);
        Assert.Equal(0f, data.decayTimeT20);
    }

    [Fact]
    public void ExcludingADecayRecalculatesThePositionAveragesAndRecordsIt()
    {
        var rec = new SlmRecord();
        // Full-octave bandwidth with two measurement positions.
        rec.P1.Rx.T2.Bandwidth = (int)Rt60Bandwidth.FullOctave;
        rec.P1.Rx.T2.Positions = 2;
        float[] t20 = { 0.4f, 0.6f, 1.0f };
        // Events 0 and 1 belong to position 1 and event 2 to position 2.
        ushort[] pos = { 1, 1, 2 };
        for (int i = 0; i < 3; i++)
        {
            var ev = new SDK.LorvaDex.Legacy.EventInfo { Id = i };
            ev.T2.Position = pos[i];
            ev.T2.IncludeInAvg = true;
            // Only the T20 value of band 2 is set, so every average below concerns that cell.
            ev.T2.Rt60.stSpl.stSam.data[(int)Rt60RecType.T20].sample[2] = t20[i];
            rec.Events.Add(ev);
        }

        rec.Rt60CalcData(rec, -1);
        // Positions[0] holds the mean of all included decays: (0.4 + 0.6 + 1.0) / 3.
        Assert.Equal(2f / 3, rec.P1.Rx.Positions[0].Rt60.stAvg.stSam.data[(int)Rt60RecType.T20].sample[2], 4);
        // Positions[1] is position 1: (0.4 + 0.6) / 2.
        Assert.Equal(0.5f, rec.P1.Rx.Positions[1].GetData(Rt60RecType.T20, 2, Rt60Method.Impulse), 4);

        // WhichDecay picks the event by Id, so Id 1 holds the 0.6 decay; the matching event is
        // returned.
        var ev1 = rec.ExcludeIncludeDecay(JObject.Parse("{\"WhichDecay\": 1, \"Excluded\": true}"));

        Assert.False(ev1.T2.IncludeInAvg);
        // Position 1 now averages only 0.4.
        Assert.Equal(0.4f, rec.P1.Rx.Positions[1].Rt60.stAvg.stSam.data[(int)Rt60RecType.T20].sample[2], 4);
        // The overall mean drops to (0.4 + 1.0) / 2.
        Assert.Equal(0.7f, rec.P1.Rx.Positions[0].Rt60.stAvg.stSam.data[(int)Rt60RecType.T20].sample[2], 4);
        // Decay counts are per position with index 0 for position 1, and only included decays
        // count.
        Assert.Equal((1, 1), (rec.GetRT60DecaysPerPosition(0), rec.GetRT60DecaysPerPosition(1)));
        // The exclusion is also stored in the record's metadata, which travels with the file.
        Assert.True(Assert.Single(rec.MetaRec.Rt60DecayBlock.Decays).Excluded);
        // An Id with no matching event gives null.
        Assert.Null(rec.ExcludeIncludeDecay(JObject.Parse("{\"WhichDecay\": 9, \"Excluded\": true}")));

        // the metadata read back with a file takes the decay back in
        rec.MetaRec.Rt60DecayBlock.Decays[0].Excluded = false;
        // Reapplying the metadata takes the decay back in.
        rec.UpdateDecaysWithMetaData();
        Assert.True(ev1.T2.IncludeInAvg);
        Assert.Equal(2, rec.GetRT60DecaysPerPosition(0));
    }

    [Fact]
    public void TimeHistoryOptionsListTheRecordedMetricsInGroupedOrderAndArchiveRecordsGetAPath()
    {
        var rec = new SlmRecord();
        // Two metrics are recorded, Leq and Lmax.
        rec.THMngr.THFlags1 = (uint)(THOptions1.ID_TH_LEQ | THOptions1.ID_TH_LMAX);
        // The value count must be recomputed after the flags change, or the index lookups below
        // would not see them.
        rec.THMngr.SetNumVals();

        // Selection 2 maps to the table entry for Lmax.
        int lmax = TimeHistoryOptions.GetSelectionIndex(rec.THMngr, 2);
        Assert.Equal(THOptionId.Lmax, TimeHistoryOptions.THOptions[lmax].id);
        Assert.Equal(-1, TimeHistoryOptions.GetSelectionIndex(rec.THMngr, 3));          // past the set flags: no option
        // Lmax is the second recorded value, index 1; Lmin is not recorded, so -1.
        Assert.Equal((1, -1), (TimeHistoryOptions.GetValueIndex(rec, THOptionId.Lmax), TimeHistoryOptions.GetValueIndex(rec, THOptionId.Lmin)));
        Assert.Equal(lmax, TimeHistoryOptions.GetOrder(lmax));
        Assert.Equal(-1, TimeHistoryOptions.GetOrder(-1));
        var items = rec.TimeHistOptions.BuildTHItemInfoList(rec, true, true);
        Assert.Equal(new[] { THOptionId.Leq, THOptionId.Lmax }, items.Select(t => t.id));
        // The order of each item is its table position: 0 for Leq.
        Assert.Equal(new[] { 0, lmax }, items.Select(t => t.order));
        // The label keeps its markup as stored.
        Assert.Equal("L$#max", items[1].label);
        Assert.Equal(THOptionId.Lmax, rec.TimeHistOptions.MetricsAllOrdered[lmax].Item1);

        rec.XducerEnable = true;
        // The boolean setter writes through to the system properties as 1.
        Assert.Equal(1, rec.SysProperties.XducerEnable.data);
        rec.DataFileName = @"C:\LD\Meas0003.slmdl";
        rec.CreateFilePathForLegacyArchive(Path.Combine("data", "all.slm"));
        // The archive's folder is joined with the file name from DataFileName; the C:\LD folder is
        // dropped.
        Assert.Equal(Path.Combine("data", "Meas0003.slmdl"), rec.FilePath);
    }

    [Fact]
    public void ReportDefinitionsFillTheirRowsFromARecord()
    {
        // Weighting index 0 with detector index 2 is what yields the "LAS" labels asserted below.
        var rec = new SlmRecord { RmsWeightIndex = (WeightingNdx)0, DetectorIndex = (DetectorNdx)2 };
        rec.LnValues[0] = 10f;
        // Three overloads, two of them octave-band ones.
        rec.OverLoads = new Overload_t { count = 3, OBAcount = 2 };

        var stats = new SDK.LorvaDex.Core.ReportGen.StatisticsDefinition(rec);
        Assert.Equal("LAS 10.0", stats.Labels[0]);
        Assert.Equal(SlmConstants.InvalidVal, stats.Values[0], 2); // no Ln table in the record

        var ovl = new SDK.LorvaDex.Core.ReportGen.OverloadsDefinition(rec);
        Assert.Equal((3, 2), (ovl.Count, ovl.OBACount));
        // The octave-band count is kept, but HasOBA also needs the purchased option and a spectra
        // bandwidth.
        Assert.False(ovl.HasOBA);
        rec.PurOptions = (uint)PurchasedOption.ThirdOctave;
        rec.ThirdOctaveSpectra = new SpectraInfo_t { bandWidth = 1 };
        // The definition reads the record on each access, so later changes to rec show up.
        Assert.True(ovl.HasOBA);

        var metrics = new SDK.LorvaDex.Core.ReportGen.MetricsDefinition(rec);
        string linearPeak = metrics.PeakLbl;
        rec.Integration = IntegrationMethod.LinearWithPeakDetector;
        Assert.Equal((linearPeak + "S", "LAS"), (metrics.PeakLbl, metrics.SPLLbl)); // only this integration names the peak's detector
        Assert.False(metrics.HasDose);
        // 50 mV/Pa is 20·log10(0.05) = −26.02 dB; both columns use two decimals.
        Assert.Equal(("-26.02 dB", "50.00 mV/Pa"), 50f.TwoColSensitivity(true, SlmConstants.TwoDecimals, true));
    }

    [Fact]
    public void CommunityNoiseSumsDayEveningAndNightIntoLdnAndLden()
    {
        // Period starts are seconds after midnight: 07:00, 19:00 and 22:00, with 5 dB and 10 dB
        // penalties.
        var rec = new SlmRecord { DayTime = 7 * 3600, EveningTime = 19 * 3600, NightTime = 22 * 3600, EveningPenalty = 5, NightPenalty = 10, SamplePeriod = TimeHistoryPeriod.P1s };
        rec.PurOptions = (uint)PurchasedOption.Community;
        // Timestamps count seconds from SlmConstants.Epoch, so this is a midnight in those units.
        long midnight = (long)(new DateTime(2024, 1, 1) - SlmConstants.Epoch).TotalSeconds;
        // Hours 8, 9 and 10 fall in the day, 20 in the evening, and 2 and 23 at night.
        foreach (var (hour, level) in new[] { (8, 60f), (9, 60f), (10, 60f), (20, 55f), (2, 50f), (23, 50f) })
            rec.THMngr.THRecs.Add(new TimeHistoryRecord { TimeStamp = midnight + hour * 3600, THFloatVals = new[] { level } });

        var r = CommunityNoise.GetCommunityNoise(rec, 0, ignoreEditBands: true);
        Assert.Equal(r.LdenDay, CommunityNoise.GetCommunityNoise(rec, 0).LdenDay); // no edit bands: every sample summed as when they are ignored
        // One unit per sample: three day, one evening, two night.
        Assert.Equal((3.0, 1.0, 2.0), (r.T_LdenDay, r.T_LdenEve, r.T_LdenNight));
        // The report definition reads the daily values stored in the record, so the computed ones
        // are copied in.
        rec.DailyNoise = new DailyNoise_t { Lden_Day = (float)r.LdenDay, T_Lden_Day = (float)r.T_LdenDay, Lden_Eve = (float)r.LdenEve, T_Lden_Eve = (float)r.T_LdenEve,
            Lden_Night = (float)r.LdenNight, T_Lden_Night = (float)r.T_LdenNight, Ldn_Day = (float)r.LdnDay, T_Ldn_Day = (float)r.T_LdnDay, Ldn_Night = (float)r.LdnNight, T_Ldn_Night = (float)r.T_LdnNight };

        var def = new SDK.LorvaDex.Core.ReportGen.CommunityNoiseDefinition(rec);
        Assert.Equal(new[] { 60.0, 55.0, 50.0 }, new[] { def.LDENDay, def.LDENEve, def.LDENNight }.Select(v => Math.Round(v, 2)));
        Assert.Equal(60.0, def.LDEN, 2);      // evening +5 and night +10 bring every period to 60 dB
        // The day and evening energy mean is 10·log10((3·10^6 + 10^5.5) / 4) ≈ 59.19 dB;
        // (15·10^5.919 + 9·10^6) / 24 then gives 59.51.
        Assert.Equal(59.51, def.LDN, 2);      // 15 h at the day/evening mean, 9 h at 50 + 10 dB
        rec.PurOptions = 0;
        // Without the Community option the value is reported as InvalidVal.
        Assert.Equal(SlmConstants.InvalidVal, def.LDEN);
    }

    [Fact]
    public void MarineMammalsFindsEachImpulseAboveTheTriggerWithItsSelPeakAndDuration()
    {
        var rec = new SlmRecord();
        // The properties are read, changed and assigned back so the change lands in the record.
        var sys = rec.SysProperties; sys.VoltageCalibration = 1e4f; rec.SysProperties = sys;
        var meas = rec.MeasProperties; meas.SRRange.data = 1; rec.MeasProperties = meas;
        // Three seconds of 16-bit mono audio at 8000 Hz.
        var pcm = new short[3 * 8000];
        // Two 80-sample (10 ms) bursts, at 1 s and 2 s; the second flips sign each sample with the
        // same magnitude, so both carry the same energy.
        for (int i = 0; i < 80; i++) { pcm[8000 + i] = 20000; pcm[16000 + i] = (short)(i % 2 == 0 ? -20000 : 20000); }
        // BitConverter gives the byte order the fake reader hands back unchanged.
        var bytes = pcm.SelectMany(BitConverter.GetBytes).ToArray();
        rec.SessionLog.AudioData.Add(new SoundRecord { SampleRate = 8000, DataStream = new MemoryStream(bytes) });
        // The factory wraps the stream it is given in a fake audio stream with 2-byte samples that
        // reads straight from it.
        var factory = LorvaDexFake<IAudioStreamFactory>.Of((_, a) =>
        {
            var src = (Stream)a![0]!;
            return LorvaDexFake<IAudioStream>.Of((m, b) => m switch
            {
                "get_Length" => src.Length, "get_SampleSize" => 2,
                "Read" => src.Read((byte[])b![0]!, (int)b[1]!, (int)b[2]!), _ => null,
            });
        });
        // A log provider whose log files accept everything and return null.
        var log = LorvaDexFake<ILogProvider>.Of((_, _) => LorvaDexFake<ILogFile>.Of((_, _) => null));

        var mm = new MarineMammalsProtection(null, factory, log);
        // amp is the calibrated pressure of one burst sample.
        double amp = 20000 * mm.GetMeterAudioCalConstant(rec);
        Assert.True(20 * Math.Log10(amp) > SlmConstants.MarineMammalsEventTriggerLevel);
        mm.ProcessMarineMammalsSoundRecords(rec, ProcessingType.ExtractEvents);

        Assert.Equal(2, rec.MarineMammalsSummary.Count);
        foreach (var e in rec.MarineMammalsResults)
        {
            Assert.Equal(20 * Math.Log10(amp), e.Peak, 3);
            // SEL = 10·log10(duration × p²), with duration 80 / 8000 = 0.01 s.
            Assert.Equal(10 * Math.Log10(80 / 8000.0 * amp * amp), e.Sel, 3);
            Assert.InRange(e.P90, 0.0085, 0.0095);                      // 5 %..95 % of the 10 ms burst's energy
            // The RMS level spreads the event energy over the P90 duration.
            Assert.Equal(e.Sel - 10 * Math.Log10(e.P90), e.Rms, 6);
        }
        Assert.Equal(new[] { 0.9, 1.9 }, rec.MarineMammalsResults.Select(e => Math.Round(e.StartTime, 3))); // 100 ms before each peak
        Assert.Equal(0, rec.MarineMammalsSummary.FishSelSummation);     // below the 187 dB fish threshold

        // Without an audio reader nothing more is found and nothing breaks; a reader that fails ends its record.
        var none = new MarineMammalsProtection(null, null, log);
        // With no factory, no further events are added and no exception escapes.
        none.ProcessMarineMammalsSoundRecords(rec, ProcessingType.ExtractEvents);
        Assert.Equal(2, rec.MarineMammalsSummary.Count);
        // Loading and processing a record without a factory must also return without throwing.
        MarineMammalsProtection.ProcessMarineMammalsSingleEventSoundRecords(none.LoadSingleEventSoundRecIntoArray(rec.SessionLog.AudioData[0], 1, out var quiet), 1 / 8000.0, quiet);
        var failing = LorvaDexFake<IAudioStreamFactory>.Of((_, _) => LorvaDexFake<IAudioStream>.Of((m, _) =>
            m switch { "get_Length" => 16L, "get_SampleSize" => 2, "Read" => throw new IOException("unreadable record"), _ => null }));
        // Task.Wait throws if the task faults, so a true result means the run ended within 10 s
        // with the read error handled.
        Assert.True(Task.Run(() => new MarineMammalsProtection(null, failing, log).ProcessMarineMammalsSoundRecords(rec, ProcessingType.ExtractEvents)).Wait(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task DataStoreMoveOntoATakenNameUsesTheNextFreeOneAndFutureStampedFilesReadEmpty()
    {
        var dir = Path.Combine(Path.GetTempPath(), $"ds{Guid.NewGuid():N}");
        var a = new DataStore(Path.Combine(dir, "a.json"));
        // Write creates the missing folder.
        a.Write("A");
        new DataStore(Path.Combine(dir, "b.json")).Write("B");

        // b.json is taken, so the move picks b.1.json.
        Assert.True(a.Move("b.json"));
        Assert.Equal(Path.Combine(dir, "b.1.json"), a.FullPath);
        Assert.Equal(("A", "B"), (a.Read(), File.ReadAllText(Path.Combine(dir, "b.json"))));
        Assert.False(File.Exists(Path.Combine(dir, "a.json")));
        a.Delete();
        Assert.False(a.Exists());
        // After Delete, opening in Open mode fails with FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => a.GetStream(FileMode.Open));
        Assert.True(Task.Run(() => a.Write("again")).Wait(TimeSpan.FromSeconds(5))); // a failed open leaves the file free for others

        // Holding the stream keeps the store's lock on this thread.
        var held = a.GetStream(FileMode.Open);
        var reader = Task.Run(() => a.Read());                 // waits on the lock this thread holds
        // The sleep after the reader starts gives it time to block on the held lock.
        SpinWait.SpinUntil(() => reader.Status == TaskStatus.Running, 5000);
        Thread.Sleep(300);
        // The move happens while the reader is still waiting.
        a.Move("d.json");
        held.Dispose();
        // Once the stream is released, the waiting read returns the content from the store's new
        // location.
        Assert.Equal("again", await reader.WaitAsync(TimeSpan.FromSeconds(5)));

        var c = Path.Combine(dir, "c.json");
        File.WriteAllText(c, "C");
        // A last-write time in the future makes Read return an empty string.
        File.SetLastWriteTime(c, DateTime.Now.AddDays(1));
        Assert.Equal("", new DataStore(c).Read());
        Directory.Delete(dir, true);
    }

    [Fact]
    public void PathProviderMakesTheMeterSettingsFolderAndPicksTheNewestFirmware()
    {
        var dir = Path.Combine(Path.GetTempPath(), $"pp{Guid.NewGuid():N}");
        var paths = new PathProvider(dir, dir);
        // An HVM200 maps to the HVM settings folder, which the call creates.
        Assert.Equal(Path.Combine(dir, "Settings", "HVM", "pref", "a.prf"), paths.LegacyPrefs("a.prf", MeterType.HVM200));
        Assert.True(Directory.Exists(Path.Combine(dir, "Settings", "HVM", "pref")));
        // The static variant builds the same layout under ConstDefAppPath.
        Assert.Equal(Path.Combine(GetPathProgData462.ConstDefAppPath, "Settings", "HVM", "pref", "a.prf"), GetPathProgData462.LegacyPrefs("a.prf", MeterType.HVM200));

        var fw = paths.Firmware();
        File.WriteAllText(Path.Combine(fw, "new.bin"), "");
        File.WriteAllText(Path.Combine(fw, "old.bin"), "");
        File.SetLastWriteTime(Path.Combine(fw, "old.bin"), DateTime.Now.AddDays(-1));
        // Of two matches, the one written most recently wins.
        Assert.Equal(Path.Combine(fw, "new.bin"), paths.Firmware("*.bin"));
        // With no match the folder itself is returned.
        Assert.Equal(fw, paths.Firmware("*.zip"));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void SoundRecordConverterWritesEachAudioBesideTheExportWithAHeaderForRawPcm()
    {
        var dir = Path.Combine(Path.GetTempPath(), $"sr{Guid.NewGuid():N}");
        // The fake provider hands out real file streams and real existence checks.
        var provider = LorvaDexFake<IDataStoreProvider>.Of((name, a) =>
            name == "GetStream" ? new DataStore((string)a![0]!).GetStream((FileMode)a[1]!) : name == "Exists" ? File.Exists((string)a![0]!) : null);
        var pcm = new byte[] { 1, 2, 3, 4, 5, 6 };
        var recs = new[]
        {
            new SoundRecord { Id = 0, Format = AudioFormat.Wave, SampleRate = 8000, Channels = 1, NumBitsPerSample = 16, DataSize = 6, DataStream = new MemoryStream(pcm) { Position = 2 } },
            new SoundRecord { Id = -1, Format = AudioFormat.Ogg, DataStream = new MemoryStream(new byte[] { 7, 8 }) },
        };
        // The expected names show that the record with Id 0 takes its name from the first tuple
        // list and the negative Id from the second.
        var conv = new SoundRecordConverter(provider, Path.Combine(dir, "rec.json"), true, new[] { ("12.00.00", "005", 3) }, new[] { ("M1", 2) });
        var wav = Path.Combine("rec_SR", "rec_005_12.00.00-3.wav");
        var ogg = Path.Combine("rec_SR", "rec_M1_voice-2.ogg");
        Directory.CreateDirectory(Path.Combine(dir, "rec_SR"));
        // A longer file already on disk must be replaced, not overwritten in place with old bytes
        // left over.
        File.WriteAllBytes(Path.Combine(dir, wav), new byte[100]); // an older, longer export of the same name

        var json = JArray.Parse(Newtonsoft.Json.JsonConvert.SerializeObject(recs, conv));

        // Each DataStream is written as a path relative to the export file.
        Assert.Equal(new[] { wav, ogg }, json.Select(j => (string)j["DataStream"]!));
        var bytes = File.ReadAllBytes(Path.Combine(dir, wav));
        // Raw PCM gets a WAV header: sample rate at offset 24, data size 6 at offset 40.
        Assert.Equal(("RIFF", 8000, 6), (Encoding.ASCII.GetString(bytes, 0, 4), BitConverter.ToInt32(bytes, 24), BitConverter.ToInt32(bytes, 40)));
        // All 6 bytes are written, and the file ends there despite the old 100-byte file.
        Assert.Equal(pcm, bytes[44..]);
        Assert.Equal(2, recs[0].DataStream.Position);
        // Ogg data is copied as is, with no header.
        Assert.Equal(new byte[] { 7, 8 }, File.ReadAllBytes(Path.Combine(dir, ogg)));
        // With the flag off, the record serializes as null and the other member is unaffected.
        Assert.Equal("""{"S":null,"N":1}""", Newtonsoft.Json.JsonConvert.SerializeObject(new { S = recs[0], N = 1 }, new SoundRecordConverter(provider, Path.Combine(dir, "rec.json"), false, null!, null!)));

        // A Spartan record is written as its relative path and read back from it; without audio it is null.
        var spartan = new SpartanSoundRecordConverter(provider, Path.Combine(dir, "sp.json"), true, new[] { "12.00.00" });
        // The record is written as the relative path of its audio file.
        var spJson = Newtonsoft.Json.JsonConvert.SerializeObject(new { S = new SpartanSoundRecord(new MemoryStream(new byte[] { 9 })), N = 1 }, spartan);
        // Reading it back with the same converter opens that file as the DataStream.
        var back = Newtonsoft.Json.JsonConvert.DeserializeAnonymousType(spJson, new { S = (SpartanSoundRecord?)null, N = 0 }, new Newtonsoft.Json.JsonSerializerSettings { Converters = { spartan } })!;
        // One byte 9, then end of stream.
        using (back.S!.DataStream) Assert.Equal((9, -1, 1), (back.S.DataStream!.ReadByte(), back.S.DataStream.ReadByte(), back.N));
        Assert.Equal("""{"S":null,"N":1}""", Newtonsoft.Json.JsonConvert.SerializeObject(new { back.S, N = 1 }, new SpartanSoundRecordConverter(provider, Path.Combine(dir, "sp.json"), false, null!)));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void JsonConvertersWriteUnitsBesideTheValue()
    {
        var units = Newtonsoft.Json.JsonSerializer.Create(new Newtonsoft.Json.JsonSerializerSettings
        {
            ContractResolver = new CustomContractResolver<SupportedAttribute, MeterType>(_ => true, true)
        });

        // A DisplayUnits property is written as an object holding the value and its units.
        var written = JObject.FromObject(new LorvaDexUnits { Level = 2.5f }, units);

        Assert.Equal((2.5f, "dB"), ((float)written["Level"]!["value"]!, (string)written["Level"]!["units"]!));
        // Reading accepts that object with only "value" present.
        Assert.Equal(4f, JObject.Parse("""{"Level":{"value":4}}""").ToObject<LorvaDexUnits>(units)!.Level);

        // Times of day stored as seconds read back as seconds, whether written as HH:MM:SS or as a plain count.
        var times = JObject.Parse("""{"TAG_TIMED_STOP_DURATION":"01:30:00","TAG_TIMER1_START":3725}""").ToObject<MeasSettingsSpartan_t>();
        Assert.Equal((5400, 3725), (times.TimedStopDuration, times.Timer1StartTime));
    }

    [Fact]
    public void TimeHistoryHelperFillsAPauseWithBlankHeatmapColumnsCappedByTheRecordLength()
    {
        // One-second period with 1/1-octave data, 12 values per entry.
        var rec = new SpartanRecord { ThPeriod = 1f, TimeHistoryMetricFlags = TimeHistoryMetricFlags.Oba11 };
        // The entry at 101 is flagged PAUSED and is followed by a gap up to 104.
        foreach (var (t, f) in new[] { (100u, (TimeHistoryFlags)0), (101u, TimeHistoryFlags.PAUSED), (104u, (TimeHistoryFlags)0) })
            rec.TimeHistory.Add(new TimeHistoryEntry_t { Timestamp = t, Flags = f, Oba11 = Enumerable.Repeat((float)t, 12).ToArray() });
        var chart = new LorvaDexChart();

        new TimeHistoryHelper().PushSpartanTimeHistoryToHtml(rec, chart, true);

        // a 3 s pause in 3 entries: filler points are capped at 1/8 of the entry count, so one
        Assert.Equal("addTimes([100000.0,101000.0,104000.0])", chart.Scripts[0]);
        // The slice strips the script's call wrapper to leave its JSON array.
        var heat = JArray.Parse(chart.Scripts[1][8..^1]).Single();
        Assert.Equal((3, 100.0, 104.0, "ID_TH_OBALEQ11"), ((int)heat["colCount"]!, (double)heat["min"]!, (double)heat["max"]!, (string)heat["key"]!));
        var oba = JArray.Parse(chart.Scripts[2][7..^3]).Select(v => (float)v).ToArray();
        // The first band of each column: the paused column is filled with −99.
        Assert.Equal(new[] { 100f, -99f, 104f }, Enumerable.Range(0, 3).Select(c => oba[c * 12]));

        // entries with no millisecond part keep their whole-second times
        foreach (var th in rec.TimeHistory) th.Tms = null;
        new TimeHistoryHelper().PushSpartanTimeHistoryToHtml(rec, chart = new LorvaDexChart(), false);
        // Without milliseconds the times stay whole seconds × 1000.
        Assert.Equal("addTimes([100000.0,101000.0,104000.0])", chart.Scripts[0]);
    }

    [Fact]
    public void TimeHistoryHelperSendsEachOctaveSetWithItsOwnRowCount()
    {
        var chart = new LorvaDexChart();
        // thinned above 10 values, so whole rows of a set's bands are taken: four 1/1 rows of 12, four 1/3 rows of 36
        new TimeHistoryHelper().InsertObaData(chart, new SpartanRecord(10), new[] { "1/1", "1/3" }, new[] { "ID_TH_OBALEQ11", "ID_TH_OBALEQ13" },
            1, 2, 0, 1, new[] { new float[12 * 4], new float[36 * 4] });
        // The data script carries 48 values, four rows of 12, so its set keeps whole rows.
        Assert.Equal(("setSkipCount(1);", 48), (chart.Scripts[1], JArray.Parse(chart.Scripts[2][7..^3]).Count));
    }

    [Fact]
    public void LDCookieKeepsASessionCookieThatNamesNoExpiry()
    {
        // No Expires or Max-Age makes this a session cookie.
        var c = LDCookie.Parse("sessionid=abc123; Path=/; HttpOnly");
        Assert.NotNull(c);
        // ToString gives only name=value; HttpOnly is parsed as a flag.
        Assert.Equal(("sessionid=abc123", false, true), (c!.ToString(), c.Expired, c.HttpOnly));
        // Max-Age=0 means already expired, and Parse returns null for it.
        Assert.Null(LDCookie.Parse("sessionid=abc123; Max-Age=0"));
    }
}

/// <summary>
/// Exists only to give the contract resolver a property marked with DisplayUnits("dB").
/// </summary>
public class LorvaDexUnits
{
    [DisplayUnits("dB")] public float Level { get; set; }
}

/// <summary>
/// Makes a runtime implementation of interface T in which every call, property getters included
/// under names like "get_Length", goes to one lambda along with its arguments.
/// </summary>
public class LorvaDexFake<T> : DispatchProxy where T : class
{
    /// <summary>
    /// Until Of sets it, every call returns null.
    /// </summary>
    private Func<string, object?[]?, object?> _impl = (_, _) => null;
    /// <summary>
    /// Only the member name is passed, so overloads sharing a name reach the lambda the same way.
    /// </summary>
    protected override object? Invoke(MethodInfo? m, object?[]? a) => _impl(m!.Name, a);
    public static T Of(Func<string, object?[]?, object?> impl)
    {
        // The generated object derives from this class, so the cast through object reaches the
        // field to set.
        var p = Create<T, LorvaDexFake<T>>();
        ((LorvaDexFake<T>)(object)p)._impl = impl;
        return p;
    }
}

/// <summary>
/// Uses the chart base with a constructor argument of 1000 and keeps every script it would run.
/// </summary>
public class LorvaDexChart() : SDK.LorvaDex.Base.ChartDataInteropBase(1000)
{
    public List<string> Scripts { get; } = new();
    /// <summary>
    /// Scripts are stored in call order, so tests can address them by index.
    /// </summary>
    protected override void ExecuteScriptAsync(string script) => Scripts.Add(script);
}
