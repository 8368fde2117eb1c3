using System.Reflection;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.TelvoTec.Utilities;
using ClosedXML.Excel;
using Newtonsoft.Json.Linq;
using Xunit;
using Client = LDAutomationClient.LDAutomationClient;

namespace BrireTo.Tests.Windows;

// Meter files sent through 005's export request (G4's TranslatorModel translates, 004 writes the workbook), on the
// client LDAutomationClientTests builds: Ioc.Default, which the client configures, can be configured once.
[Collection("G4 Ioc")]
public class MeterFileExportTests
{
    static MeterFileExportTests() => AppContext.SetSwitch("System.Drawing.EnableUnixSupport", true);

    static XLWorkbook? Export(string file)
    {
        var client = ((Lazy<Client>)typeof(LDAutomationClientTests).GetField("Shared", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!).Value;
        var request = new JObject { ["PathName"] = file, ["ExportXlsx"] = true };
        ((Task)typeof(Client).GetMethod("ProcessExportReqest", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(client, [request])!).Wait();
        var xlsx = Path.Combine(Path.GetDirectoryName(file)!, Path.GetFileNameWithoutExtension(file) + ".xlsx");
        return File.Exists(xlsx) ? new XLWorkbook(xlsx) : null;
    }

    // A meter's .ld7 folder whose overall section (written by the merger's overall writer) holds A/C/Z energy sums
    // of a steady level over the run.
    static string SpartanFolder(string model, float level, uint seconds)
    {
        var ld7 = Directory.CreateDirectory(Path.Combine(Directory.CreateTempSubdirectory().FullName, "run.ld7")).FullName;
        var overall = new OverallDataSpartan_t { detectors = new DetectorTs_t[3], twa = new Twa_t[4], startTime = 1_700_000_000, stopTime = 1_700_000_000 + seconds, overallCount = seconds };
        for (int i = 0; i < 3; i++) overall.detectors[i].linear.level = level.ToLinearSquared() * seconds;
        var writer = new M730FileMerge
        {
            MergeRecord = new SpartanRecord
            {
                DataFileName = "run", DeviceInfo = new DeviceInfoSpartanV1_t { Model = model, SerialNumber = "0000042" },
                OverallData = overall, ObaData = new ObaData48Bins_t { oba = new DetectorTs_t[SpartanConstants.NumObaAllBins] },
            },
        };
        using (var file = File.Create(Path.Combine(ld7, "OVERALL.BIN"))) writer.WriteMergedOverallData(file).Wait();
        return ld7;
    }

    static string Beside(XLWorkbook wb, string key) => wb.Worksheet("Summary").CellsUsed().First(c => c.GetString() == key).CellRight().GetString();

    // The detectors hold energy sums: LAeq is the sum over the run count, SELA adds 10·log10(run seconds).
    [Fact]
    public void M730AndX21FilesGiveTheirLevelsInTheWorkbook()
    {
        using (var m730 = Export(SpartanFolder("730", 85f, 100))!)
            Assert.Equal(("85.0", "105.0"), (Beside(m730, "LAeq (dB)"), Beside(m730, "SELA (dB)")));
        using var x21 = Export(SpartanFolder("821", 70f, 200))!;
        Assert.Equal(("70.0", "93.0"), (Beside(x21, "Lωeq (dB)"), Beside(x21, "SELA (dB)")));
    }

    // An .ldbin whose file header says it began 1 600 000 000 s after the epoch.
    [Fact]
    public void SlmWorkbookShowsItsStartTime()
    {
        var file = (string)typeof(LDAutomationClientTests).GetMethod("WriteLdbin", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, null)!;
        using var wb = Export(file)!;
        var start = wb.Worksheet("Summary").CellsUsed().First(c => c.GetString() == "Start").CellRight();
        Assert.Equal(new DateTime(2020, 9, 13, 12, 26, 40), start.GetDateTime());
    }

    [Fact]
    public void MissingFileExportsNothing()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "gone.hvm1");
        Assert.Null(Export(file));
    }
}
