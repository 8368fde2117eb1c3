/*
 * Tests the calibration database module on real SQLite files. The EF6 context must round-trip rows
 * and refuse a location whose customer does not exist. Legacy calibration blobs must unmarshal
 * into CalData by struct layout. AuditImport must turn DataTables shaped like the legacy tables
 * into audiometer, transducer, booth, meter and result rows with converted values. The helpers
 * build the inputs: Setup gives a zeroed CalData with one audiometer and earphone, Audit and
 * Ambient wrap records as table rows whose Data column is a 20-byte header followed by the
 * marshalled struct, and Import runs AuditImport into a new temp database and returns a fresh
 * context on it.
 */
using System.Data;
using System.Data.Entity;
using System.Runtime.InteropServices;
using BrireTo.Modules.VelbeLix;
using BrireTo.Modules.VelbeLix.DataAccess;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using Mehdime.Entity;
using Xunit;

namespace BrireTo.Tests.Windows;

public class VelbeLixTests
{
    // The calibration database is created and written through EF6 and System.Data.SQLite on this machine.
    [Fact]
    public void CalibrationDatabaseIsCreatedAndWritten()
    {
        // A new GUID-named file per run, so the test starts from an empty database.
        var path = Path.Combine(Path.GetTempPath(), $"audcal-{Guid.NewGuid():N}.db");
        // The first context is disposed before the second opens, so the asserts read rows back
        // from the file rather than from the first context's change tracker.
        using (var db = new AudCalContext(path))
        {
            db.Customers.Add(new Customer { Id = 7, Name = "Acme Hearing" });
            db.Locations.Add(new Location { Id = 8, Name = "Lab", CustomerId = 7 });
            db.SaveChanges();
        }
        using (var db = new AudCalContext(path))
        {
            // Find must be given the key in the key property's type, hence 7L; the customer must
            // own exactly the one location saved earlier.
            Assert.Equal("Lab", Assert.Single(db.Customers.Find(7L).Locations).Name);
            // No customer 99 exists, so saving this location must fail with DbUpdateException
            // instead of storing it.
            db.Locations.Add(new Location { Id = 9, Name = "Orphan", CustomerId = 99 });
            Assert.Throws<System.Data.Entity.Infrastructure.DbUpdateException>(() => db.SaveChanges());
        }
    }

    // The import reads each legacy blob (after its 20-byte header) into CalData by marshalling, a
    // blob shorter than the record reading zero-filled.
    [Fact]
    public void LegacyCalDataBlobIsReadByItsLayout()
    {
        // The blob is 100 bytes shorter than CalData, so ByteArrayToStruct gets less data than the
        // record needs.
        var blob = new byte[Marshal.SizeOf<CalData>() - 100];
        // TestID is written at offset 0 and the first TestResults entry at offset 4; the first two
        // asserts confirm that layout.
        BitConverter.GetBytes(42).CopyTo(blob, 0);
        BitConverter.GetBytes((int)LegacyTestResult.Fail).CopyTo(blob, 4);
        // The byte offset of HLfreqR[0].MeasuredSpl is taken from the marshalled layout rather
        // than written as a constant; the +4 on the next line selects float element [1] of that
        // array.
        var spl = (int)Marshal.OffsetOf<CalData>(nameof(CalData.HLfreqR)) + (int)Marshal.OffsetOf<HearingLevelData>(nameof(HearingLevelData.MeasuredSpl));
        BitConverter.GetBytes(65.5f).CopyTo(blob, spl + 4);
        // The offset of Setup.Customer; the UTF-8 name bytes go to the start of that record, where
        // the last assert reads them back as Customer.Name.
        var name = (int)Marshal.OffsetOf<CalData>(nameof(CalData.Setup)) + (int)Marshal.OffsetOf<TestSetupData>(nameof(TestSetupData.Customer));
        "Acme Hearing"u8.CopyTo(blob.AsSpan(name));

        var data = TaldeFen.ByteArrayToStruct<CalData>(blob);

        Assert.Equal(42, data.TestID);
        Assert.Equal(LegacyTestResult.Fail, (LegacyTestResult)data.TestResults[0]);
        // HLfreqR comes back as a fixed array with one entry per transducer.
        Assert.Equal(AuditConstants.NUMTRANSDUCERS, data.HLfreqR.Length);
        Assert.Equal(65.5f, data.HLfreqR[0].MeasuredSpl[1]);
        // HLfreq was never written, so it reads 0, which shows the write at the HLfreqR offset
        // landed only in that array.
        Assert.Equal(0f, data.HLfreq[0].MeasuredSpl[1]);
        Assert.Equal("Acme Hearing", data.Setup.Customer.Name);
    }

    // The import jobs run through AuditImport.Import(DataSet) into a fresh SQLite file, so the "Continue
    // Import" question (a WPF MessageBox, JIT-compiled here against the desktop runtime package's
    // PresentationFramework) is never asked.
    [Fact]
    public void AuditTestResultsAreImported()
    {
        // TestResults is indexed as test * NUMTRANSDUCERS + transducer, so the loop marks
        // transducer 0 as passed for each listed test.
        var cal = Setup();
        foreach (var test in new[] { LegacyTestType.HearingLevel, LegacyTestType.Frequency, LegacyTestType.Linearity, LegacyTestType.HarmonicDistortion, LegacyTestType.Pulse, LegacyTestType.CrossTalk })
            cal.TestResults[(int)test * AuditConstants.NUMTRANSDUCERS] = (int)LegacyTestResult.Pass;
        // bone conduction and inserts, which come after it in the legacy order, were frequency-tested too
        foreach (var trans in new[] { LegacyTransducerType.Vibrator, LegacyTransducerType.Insert })
            cal.TestResults[(int)LegacyTestType.Frequency * AuditConstants.NUMTRANSDUCERS + (int)trans] = (int)LegacyTestResult.Pass;
        // Each result block gets a single non-zero value; the all-zero pulse block below shows
        // that a block left entirely at zero produces no row.
        cal.HLfreq[0].MeasuredSpl[12] = 77.5f;
        cal.HLfreq[0].Frequency[12] = 1002f;
        cal.Linearity[0].Frequency = 1000f;
        cal.Linearity[0].MeasuredSpl[0] = 50f;
        cal.Distortion[0].FundamentalLevel[2] = 90f;
        cal.Pulse[0].RiseTime = 0.02f;
        cal.CrossTalk[0].ToneOn[0] = 40f;
        // all-zero pulse data fails ValidatePulseResults: no row, though its verdict is kept
        var noPulse = cal with { Pulse = new PulseData[AuditConstants.NUMTRANSDUCERS] };

        // Two audit rows become channels 0 and 1, because Audit numbers channels by position; the
        // ambient table has no rows.
        using var db = Import(Audit(cal, noPulse), Ambient());

        // Ordering by channel makes suites[1] the noPulse record.
        var suites = db.TestSuiteResults.OrderBy(t => t.Channel).ToList();
        var noPulseId = suites[1].Id;
        // The description combines the Technician, ModelNum, SerialNum and ChannelNum columns of
        // the audit row.
        Assert.Equal("Legacy Import - Technician: Pat, Model: AD629, Serial Number: A1, Channel: 0", suites[0].Description);
        var audiometer = Assert.Single(db.Audiometers);
        Assert.Equal(("A1", "BrireTo", "Acme Hearing"), (audiometer.SerialNumber, audiometer.Manufacturer.Name, audiometer.Location.Name));
        var phone = Assert.Single(db.Transducers);
        Assert.Equal(("L1", "R1", (int)TransducerType.SupraAural), (phone.SerialLeft, phone.SerialRight, phone.TransducerType));
        // The equipment links of the second suite are sorted by type, so the assert does not
        // depend on insertion order.
        Assert.Equal(new[] { (int)EquipmentType.Audiometer, (int)EquipmentType.SupraEarphone },
            db.EquipmentUsedInTests.Where(e => e.TestResultId == noPulseId).Select(e => e.EquipmentType).OrderBy(t => t));
        // Both records carry the same data, so each result type has two rows, one per suite; pulse
        // is the exception and only the first suite has a row.
        Assert.Equal(2, db.CrossTalkResults.Count(r => r.TransducerId == phone.Id));
        Assert.Equal(2, db.FrequencyResults.Count());
        Assert.Equal(2, db.DistortionResults.Count());
        Assert.Equal(2, db.HearingLevelResults.Count());
        Assert.Equal(2, db.LinearityResults.Count());
        Assert.Equal(suites[0].Id, Assert.Single(db.PulseResults).TestSuiteResultId);
        // [test, transducer] verdicts: Normal with Pass in the left and right bytes; pulse (no sides) left only
        var verdicts = MemoryMarshal.Cast<byte, int>(suites[1].TestResults).ToArray();
        // Verdicts are read at 2 + test * 5 + transducer, the layout of the stored blob; these
        // entries are transducer 0 of CrossTalk and Pulse.
        Assert.Equal((0x646, 0x46), (verdicts[2 + (int)TestType.CrossTalk * 5], verdicts[2 + (int)TestType.Pulse * 5]));
        // the bone (binaural) verdict goes to the third byte of the bone conductor's own slot
        Assert.Equal((6, 0), (verdicts[2 + (int)TestType.Frequency * 5 + (int)TransducerType.Vibrator] >> 16, verdicts[2 + (int)TestType.Frequency * 5 + (int)TransducerType.Insert] >> 16));
    }

    [Fact]
    public void AmbientTestResultsAreImported()
    {
        // Empty yields a zero-filled record, and only the fields the test needs are then filled
        // in.
        var ambient = Empty<AmbientLevelData>();
        ambient.Customer.Name = "Acme Hearing";
        // The SLM entry is a struct, so it is replaced whole with a modified copy.
        ambient.Slm = ambient.Slm with { Manufacturer = "LD", Model = "831", SerialNumber = "S9" };
        ambient.Measured3rdOctSpl[5] = 21f;
        var cal = Setup();
        // Failed verdicts still import, so each of these four tests must produce one result row.
        foreach (var test in new[] { LegacyTestType.FrequencyModulation, LegacyTestType.NarrowBandLevel, LegacyTestType.BroadBandNoise, LegacyTestType.Speech })
            cal.TestResults[(int)test * AuditConstants.NUMTRANSDUCERS] = (int)LegacyTestResult.Fail;
        cal.FreqMod[0].Frequency[12] = 1000f;
        cal.NarrowBand[0].MeasuredSpl[12] = 60f;
        cal.BroadBand[0].SplAt1000Hz[0] = 50f;
        cal.Speech[0].MeasuredSpl[0] = 40f;

        // One audit row and one ambient row go into the same import.
        using var db = Import(Audit(cal), Ambient(ambient));

        // The booth takes its name from the Booth column of the ambient row and its location from
        // the Customer column.
        var booth = Assert.Single(db.BoothTestResults);
        Assert.Equal(("Booth 1", "Acme Hearing"), (booth.Booth.BoothName, booth.Booth.Location.Name));
        // Third-octave SPLs are stored as raw float bytes, so band 5 must read back the 21 dB set
        // above.
        Assert.Equal(21f, MemoryMarshal.Cast<byte, float>(Assert.Single(db.AmbientResults).MeasuredThirdOctaveSPL)[5]);
        var meter = Assert.Single(db.Meters);
        // The single equipment link of the booth test points at the imported meter.
        Assert.Equal(meter.Id, Assert.Single(db.EquipmentUsedInTests, e => e.TestResultId == booth.Id).EquipmentId);
        // The meter's manufacturer is stored under a different name from the one the SLM record
        // gives.
        Assert.Equal("BrireTo", meter.Manufacturer.Name);
        Assert.Single(db.FreqModulationResults);
        Assert.Single(db.NarrowBandResults);
        Assert.Single(db.BroadBandResults);
        Assert.Single(db.SpeechResults);
    }

    // Dates, RETSPL references and SPL-to-HL as the imported rows hold them.
    [Fact]
    public void LegacyValuesAreConvertedOnImport()
    {
        var cal = Setup();
        foreach (var test in new[] { LegacyTestType.HearingLevel, LegacyTestType.NarrowBandLevel, LegacyTestType.BroadBandNoise, LegacyTestType.Speech })
            cal.TestResults[(int)test * AuditConstants.NUMTRANSDUCERS] = (int)LegacyTestResult.Pass;
        // The speaker slot also passes hearing level, which adds a second hearing-level row for
        // the sound-field case.
        cal.TestResults[(int)LegacyTestType.HearingLevel * AuditConstants.NUMTRANSDUCERS + (int)LegacyTransducerType.Speaker] = (int)LegacyTestResult.Pass;
        cal.Setup.Speaker[0] = cal.Setup.Speaker[0] with { Manufacturer = "LD", Model = "SP1", SerialNumber = "P1" };
        // The mic's due date is built from the current year, and the assert derives its expected
        // seconds the same way.
        cal.Setup.Mic[0] = cal.Setup.Mic[0] with { Manufacturer = "LD", Model = "377B02", SerialNumber = "M1", CalDueDate = $"{DateTime.Now.Year + 1}-01-02" };
        cal.Setup.Mic[0].Response[12] = 1f;
        cal.HLfreq[0].MeasuredSpl[12] = 77.5f;
        cal.HLfreq[(int)LegacyTransducerType.Speaker].MeasuredSpl[12] = 50f;
        cal.NarrowBand[0].MeasuredSpl[12] = 60f;
        cal.BroadBand[0].SplAt1000Hz[0] = 50f;
        // This sets row 1, sample 1 of the FFT data, stored row by row with 401 samples per row.
        cal.BroadBand[0].FFTData[LegacyFftSamplesPerRow + 1] = 3f;
        cal.Speech[0].MeasuredSpl[0] = 40f;

        using var db = Import(Audit(cal), Ambient());

        // Due-date strings are stored as whole seconds since the Unix epoch of local midnight
        // converted to UTC, so the expected value is computed rather than written as a constant.
        Assert.Equal((long)(new DateTime(2020, 5, 17).ToUniversalTime() - DateTime.UnixEpoch).TotalSeconds, db.Audiometers.Single().CalDueDate);
        Assert.Equal((long)(new DateTime(DateTime.Now.Year + 1, 1, 2).ToUniversalTime() - DateTime.UnixEpoch).TotalSeconds, db.Microphones.Single().CalDueDate);
        // Reads float number i of a stored byte blob.
        float At(byte[] blob, int i) => MemoryMarshal.Cast<byte, float>(blob)[i];
        var hl = db.HearingLevelResults.ToList();
        // skipping the first 2 frequencies: 1000 Hz (index 12) is stored at 10
        Assert.Equal(77.5f - 7.5f, At(hl.Single(r => r.TransducerType == (int)TransducerType.SupraAural).HearingLevel, 10));
        Assert.Equal(50f - (2.4f + 2f), At(hl.Single(r => r.TransducerType == (int)TransducerType.Speaker && r.SideTested == (int)TestSide.Left).HearingLevel, 10)); // 0° sound field
        // Narrow band subtracts RETSPL 7.5 and a further 6 dB: 60 − 7.5 − 6 = 46.5.
        Assert.Equal(60f - 7.5f - 6f, At(db.NarrowBandResults.Single().HearingLevel, 10));
        var broadBand = db.BroadBandResults.Single();
        // Broad band subtracts RETSPL 7.5 and a further 12.5 dB: 50 − 20 = 30.
        Assert.Equal(50f - 7.5f - 12.5f, At(broadBand.HearingLevel, 0));
        // FFT data: 3 rows of 401 after two int dimensions, so sample [1, 1] sits at 2 + 401 + 1
        Assert.Equal(new[] { 3, LegacyFftSamplesPerRow }, MemoryMarshal.Cast<byte, int>(broadBand.FftData)[..2].ToArray());
        Assert.Equal(3f, At(broadBand.FftData, 2 + LegacyFftSamplesPerRow + 1));
        // Speech uses the same 20 dB total as broad band: 40 − 20 = 20.
        Assert.Equal(40f - 7.5f - 12.5f, At(db.SpeechResults.Single().HearingLevel, 0));
    }

    /// <summary>
    /// The number of samples in one legacy FFT row.
    /// </summary>
    private const int LegacyFftSamplesPerRow = 401;

    // A legacy test of one audiometer with a supra-aural earphone whose RETSPL at 1000 Hz is 7.5 dB.
    private static CalData Setup()
    {
        var cal = Empty<CalData>();
        cal.Setup.Customer.Name = "Acme Hearing";
        cal.Setup.Audiometer = cal.Setup.Audiometer with { Manufacturer = "Larson Davis", Model = "AD629", SerialNumber = "A1", CalDueDate = "2020-05-17" };
        cal.Setup.Phone[0] = cal.Setup.Phone[0] with { Manufacturer = "Telephonics", Model = "TDH39", SerialNumberL = "L1", SerialNumberR = "R1" };
        // Index 12 is the 1000 Hz entry, so only that frequency has a reference level.
        cal.Setup.Phone[0].Reference[12] = 7.5f;
        return cal;
    }

    /// <summary>
    /// Building the struct from a zeroed byte array, rather than default(T), gives its array fields
    /// their marshalled sizes, and the callers index into those arrays.
    /// </summary>
    private static T Empty<T>() where T : struct, ISupportByteArrayConversion
        => TaldeFen.ByteArrayToStruct<T>(new byte[Marshal.SizeOf<T>()]);

    /// <summary>
    /// A 20-byte zero header comes before the record, matching the header the import skips.
    /// </summary>
    private static byte[] Blob<T>(T record) where T : struct, ISupportByteArrayConversion
        => new byte[20].Concat(TaldeFen.StructToByteArray(record)).ToArray();

    /// <summary>
    /// Builds the legacy audit table. Every row shares one date, technician, model and serial
    /// number, and differs only in channel and blob.
    /// </summary>
    private static DataTable Audit(params CalData[] tests)
    {
        var table = new DataTable("AudTestMeasurements");
        table.Columns.Add("Date", typeof(DateTime));
        foreach (var name in new[] { "Technician", "ModelNum", "SerialNum" })
            table.Columns.Add(name, typeof(string));
        table.Columns.Add("ChannelNum", typeof(short));
        table.Columns.Add("Data", typeof(byte[]));
        // Each record's channel number is its position in the argument list.
        for (short i = 0; i < tests.Length; i++)
            table.Rows.Add(new DateTime(2019, 3, 4), "Pat", "AD629", "A1", i, Blob(tests[i]));
        return table;
    }

    /// <summary>
    /// Builds the legacy ambient table. Each record gets the same date, customer and booth name,
    /// with an empty test name.
    /// </summary>
    private static DataTable Ambient(params AmbientLevelData[] tests)
    {
        var table = new DataTable("AmbientMeasurements");
        table.Columns.Add("Date", typeof(DateTime));
        foreach (var name in new[] { "TestName", "Customer", "Booth" })
            table.Columns.Add(name, typeof(string));
        table.Columns.Add("Data", typeof(byte[]));
        foreach (var test in tests)
            table.Rows.Add(new DateTime(2019, 3, 4), "", "Acme Hearing", "Booth 1", Blob(test));
        return table;
    }

    private static AudCalContext Import(params DataTable[] tables)
    {
        // Every import writes to a new database file, so the tests cannot see each other's rows.
        var path = Path.Combine(Path.GetTempPath(), $"audcal-{Guid.NewGuid():N}.db");
        var ds = new DataSet();
        ds.Tables.AddRange(tables);
        // The import is disposed before a new context is returned, so its work is complete before
        // the caller reads.
        using (var import = new AuditImport(new DbContextScopeFactory(new AudCalFile(path))))
            import.Import(ds);
        return new AudCalContext(path);
    }

    /// <summary>
    /// Makes every context the scope factory asks for open the given file; T is always an
    /// AudCalContext here, so the cast goes through DbContext.
    /// </summary>
    private sealed class AudCalFile(string path) : IDbContextFactory
    {
        public T CreateDbContext<T>() where T : DbContext => (T)(DbContext)new AudCalContext(path);
    }
}
