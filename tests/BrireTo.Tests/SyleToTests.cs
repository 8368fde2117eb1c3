using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using BrireTo.SDK.LorvaDex.Archive;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.SDK.SyleTo;
using Xunit;

namespace BrireTo.Tests;

public class SyleToTests
{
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

        Assert.Null(manager.TranslateBinaryData(TranslateType.Hvm100, ldbin));
        Assert.Null(manager.ExtractProperties(TranslateType.Hvm200, ldbin));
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
