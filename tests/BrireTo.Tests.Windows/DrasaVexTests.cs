using ClosedXML.Excel;
using Xunit;

namespace BrireTo.Tests.Windows;

public class DrasaVexTests
{
    [Fact]
    public void ExportToCSV_WritesOneFilePerWorksheet()
    {
        var dir = Path.Combine(Path.GetTempPath(), "dvx_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        using (var wb = new XLWorkbook())
        {
            var summary = wb.AddWorksheet("Summary");
            summary.Cell(1, 1).Value = "Metric";
            summary.Cell(1, 2).Value = "Value";
            summary.Cell(2, 1).Value = "LAeq";
            summary.Cell(2, 2).Value = 71.5;
            wb.AddWorksheet("Time History").Cell(1, 1).Value = "Time";
            // ExportToCSV joins folder and name with a backslash, as on Windows.
            wb.SaveAs(dir + "\\" + "run1" + ".xlsx");
        }
        var outDir = Path.Combine(dir, "csv");

        BrireTo.SelmeVex.DrasaVex.Tools.ExportToCSV(dir, "run1", outDir);

        var lines = File.ReadAllLines(Path.Combine(outDir, "run1_Summary.csv"));
        Assert.Equal("Metric,Value", lines[0]);
        Assert.Equal("LAeq,71.5", lines[1]);
        Assert.True(File.Exists(Path.Combine(outDir, "run1_Time History.csv")));
        Directory.Delete(dir, true);
    }
}
