using System.IO;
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
}
