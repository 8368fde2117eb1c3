using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using BrireTo.SDK.LorvaDex.Archive;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LDConnectionStd.Services;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.PrileNix;
using BrireTo.SDK.SyleTo;
using BrireTo.SDK.TelvoTec;
using BrireTo.SDK.TelvoTec.Base;
using ClosedXML.Excel;
using Xunit;

namespace BrireTo.Tests;

public class SyleToTests
{
    static SyleToTests() => AppContext.SetSwitch("System.Drawing.EnableUnixSupport", true);

    [Fact]
    public void TranslateManagerPicksTheTranslatorByFileType()
    {
        var manager = new TranslateManager();
        var ldbin = TelvoTecTests.WriteLdbin(TelvoTecTests.SettingsBlocks());

        var (reply, records) = manager.TranslateBinaryData(TranslateType.LDBin, ldbin);
        Assert.Equal(ServiceResponse.Success, reply.Response);
        var slm = Assert.IsType<SlmRecord>(Assert.Single(records));
        Assert.Equal((ldbin, "run.ldbin", "0004321"), (slm.FilePath, slm.LdbinFileName, slm.SerialNumber));

        // A .slm whose header is an .ldbin's goes the .ldbin way, not through the MFC archive.
        Assert.IsType<SlmRecord>(Assert.Single(manager.ExtractProperties(TranslateType.Slmdl, ldbin).Item2));

        var spartanFile = TelvoTecTests.SpartanNotesFile(badCrc: false);
        var spartan = Assert.IsType<SpartanRecord>(Assert.Single(manager.TranslateBinaryData(TranslateType.Spartan, spartanFile).Item2));
        Assert.Equal((spartanFile, "run.ld0"), (spartan.FilePath, spartan.LocalDataFileName));

        var hvmFile = TelvoTecTests.WriteHvm200();
        Assert.Equal(hvmFile, Assert.IsType<HvmRecord>(Assert.Single(manager.TranslateBinaryData(TranslateType.Hvm200, hvmFile).Item2)).FilePath);

        Assert.Null(manager.ExtractProperties(TranslateType.Hvm200, ldbin));
    }

    // An .hvm1 (one 2560-byte HVM100 record: setup, log-coded samples 2^(v/512) m/s², summary) goes the way
    // G4's TranslatorModel sends it, through the manager to the HVM100 translator, and 004 exports its record.
    [Fact]
    public void Hvm100FileTranslatesThroughTheManagerAndExports()
    {
        var record = new byte[2560];
        new Setup_t { startOfRecord = 52, averaging = (byte)IntervalTimeEnum.A1Sec, fileName = new byte[12] }.StructToByteArray().CopyTo(record, 0);
        foreach (var (slot, v) in new[] { (0, 512), (1, 768), (2, 1536) })
            BitConverter.GetBytes((short)v).CopyTo(record, 56 + 8 * slot);
        new Summary_t { Year = 0x24, Month = 0x05, Day = 0x17, Hour = 0x12, AeqXaxis = 1024, RunSeconds = 3 }.StructToByteArray().CopyTo(record, 56 + 1920);
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "run.hvm1");
        File.WriteAllBytes(file, record);

        var (reply, records) = new TranslateManager().TranslateBinaryData(TranslatorBase.GetTranslateFileType(file), file);

        Assert.Equal(ServiceResponse.Success, reply.Response);
        var hvm = Assert.IsType<HvmRecord>(Assert.Single(records));
        Assert.Equal((file, 4f), (hvm.FilePath, hvm.OvAeqX));
        var dir = Path.GetDirectoryName(file)!;
        var opts = OptionsFileManager.GetInstance(new DataStore(Path.Combine(dir, "Options.json")), new LdEnvironment(null, Array.Empty<string>()));
        var logs = new LogProvider(new PathProvider(dir, dir), opts);
        var xlsx = new ExportManager(new DataStoreProvider(new PathProvider(dir, dir)), new MarineMammalsProtection(opts, null, logs), null, logs, opts).ExportToXlsx(hvm);
        using var wb = new XLWorkbook(xlsx);
        string Beside(string key) => wb.Worksheet("Summary").CellsUsed().First(c => c.GetString() == key).CellRight().GetString();
        Assert.Equal(("2024-May-17  12:00:00", "00:00:03", "4"), (Beside("Start time"), Beside("Run time (hh:mm:ss)"), Beside("aRMS")));
        Assert.Equal(XLDataType.Number, wb.Worksheet("Time history").Cell("C2").DataType);   // x RMS under a number format, not a date one
    }

    // A legacy .slm MFC archive: index, version, record count, then one record's fields in the order
    // SlmRecord.Serialize reads them: version, mode, CStrings (model, user, location, job, note, firmware, serial),
    // the fields up to the reference spectra names all zero (437 bytes: empty CStrings, zero counts and values),
    // the sized calibration history block (zeroed), the fields up to the room partition zero (312 bytes), the
    // partition's sized RT60 blob, and every later field zero.
    [Fact]
    public void LegacySlmArchiveIsReadThroughMfcArchive()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "old.slm");
        using (var w = new Archive(File.Create(file), ArchiveOp.Store))
        {
            foreach (var n in new[] { 1, 1, 1, 0, 0 }) w.Write(n);
            foreach (var s in new[] { "824", "tester", "yard", "", "", "", "0001234" }) { w.Write((byte)s.Length); w.Write(Encoding.ASCII.GetBytes(s)); }
            w.Write(new byte[437]);
            w.Write(Marshal.SizeOf<CalHistory2_t>());
            w.Write(new byte[Marshal.SizeOf<CalHistory2_t>() + 312]);
            w.Write(4);    // the room partition's RT60 record: a four-byte blob of no stored type
            w.Write(0);
            w.Write(new byte[4096]);
        }

        var (reply, records) = new TranslateManager().TranslateBinaryData(TranslateType.Slmdl, file);

        Assert.Equal(ServiceResponse.Undefined, reply.Response);
        var slm = Assert.IsType<SlmRecord>(Assert.Single(records));
        Assert.Equal(("824", "tester", "yard", "0001234", file), (slm.Model, slm.User, slm.Location, slm.SerialNumber, slm.FilePath));
    }
}
