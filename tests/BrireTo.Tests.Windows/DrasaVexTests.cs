using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;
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

    // The workbook jobs (load, edit bands, HVM/SLM/Spartan sheet recalculation, sections, sort) all go
    // through the WorkbookView control, which cannot be made here (PresentationCore's module initializer
    // loads DirectWriteForwarder). This is the view-free path G4's ObtainSummaryInfo takes: the SLM
    // summary of a charted segment, with the record's edit bands applied.
    [Fact]
    public void SlmSegmentSummary_LeavesOutExcludeBandAndOffsetsOffsetBand()
    {
        var rec = new SlmRecord { Mode = InstrumentMode.Slm };
        rec.THMngr.THFlags1 = (uint)(THOptions1.ID_TH_LEQ | THOptions1.ID_TH_LMAX);
        rec.THMngr.SetNumVals();
        long start = (long)(new DateTime(2024, 1, 1) - SlmConstants.Epoch).TotalSeconds;
        for (int i = 0; i < 6; i++)
            rec.THMngr.THRecs.Add(new TimeHistoryRecord { TimeStamp = start + i, RecordNum = i, THFloatVals = new[] { 60f, 70f } });
        rec.MetaRec.EditBandBlock.EditBands[1] = new EditBandInfo { Id = 1, Action = EditBandAction.Exclude, Begin = 1, End = 2 };
        rec.MetaRec.EditBandBlock.EditBands[2] = new EditBandInfo { Id = 2, Action = EditBandAction.Offset, Begin = 3, End = 3, Offset = -10f };
        var dv = new BrireTo.SelmeVex.DrasaVex.DrasaVex(null, null, null, null, null, rec);
        dv.RecordNums.Clear();
        foreach (var th in rec.THMngr.THRecs) dv.RecordNums.Add(th.RecordNum);
        var items = rec.TimeHistOptions.BuildTHItemInfoList(rec, true, false);
        var metrics = new List<TimeHistoryMetric>();
        dv.BuildUpMetricList(items, rec.THMngr.NumFloatVals, ref metrics);

        float seconds = dv.CalculateMetrics(rec, metrics, true, start * 1000, (start + 5) * 1000);

        // Samples 0..4: 1 and 2 excluded, 3 lowered by 10 dB: Leq of 60, 50, 60 dB; Lmax 70 dB.
        Assert.Equal(3f * rec.GetTimeHistorySamplePeriod(), seconds);
        Assert.Equal(10 * Math.Log10((2e6 + 1e5) / 3), metrics[0].Value, 3);
        Assert.Equal(70, metrics[1].Value, 3);

        // Asked to ignore the edit bands, all five samples count, unedited.
        seconds = dv.CalculateMetrics(rec, metrics, true, start * 1000, (start + 5) * 1000, ignoreEditBands: true);
        Assert.Equal(5f * rec.GetTimeHistorySamplePeriod(), seconds);
        Assert.Equal(60, metrics[0].Value, 3);
    }

    // A chart selection of six 1 s samples of 50..75 dB, to the end of the record ([3, 6) s: the end is
    // past the last sample) and inside it ([2, 5) s); the end is exclusive. Leqs worked by hand.
    [Theory]
    [InlineData(3, 6, 71.740)]
    [InlineData(2, 5, 66.740)]
    public void SlmSegmentSummary_ToTheEndAndInsideGiveTheirLeq(int from, int to, double leq)
    {
        var rec = new SlmRecord { Mode = InstrumentMode.Slm };
        rec.THMngr.THFlags1 = (uint)THOptions1.ID_TH_LEQ;
        rec.THMngr.SetNumVals();
        long start = (long)(new DateTime(2024, 1, 1) - SlmConstants.Epoch).TotalSeconds;
        for (int i = 0; i < 6; i++)
            rec.THMngr.THRecs.Add(new TimeHistoryRecord { TimeStamp = start + i, RecordNum = i, THFloatVals = new[] { 50f + 5 * i } });
        var dv = new BrireTo.SelmeVex.DrasaVex.DrasaVex(null, null, null, null, null, rec);
        dv.RecordNums.Clear();
        foreach (var th in rec.THMngr.THRecs) dv.RecordNums.Add(th.RecordNum);
        var metrics = new List<TimeHistoryMetric>();
        dv.BuildUpMetricList(rec.TimeHistOptions.BuildTHItemInfoList(rec, true, false), rec.THMngr.NumFloatVals, ref metrics);

        dv.CalculateMetrics(rec, metrics, true, (start + from) * 1000, (start + to) * 1000);

        Assert.Equal(leq, metrics[0].Value, 3);
    }

    // A bump marker just past the averaging window of a short sheet: the baseline is the data rows
    // above the marker, not the heading row.
    [Fact]
    public void BumpBaselineLeavesOutTheHeadingRow()
    {
        var ws = SpreadsheetGear.Factory.GetWorkbook().Worksheets[0];
        ws.Cells[0, 0].Value = "LCpk";
        int row = SpartanConstants.BumpCheckRowsToAverage + 1;
        for (int r = 1; r < row + 5; r++)
            ws.Cells[r, 0].Value = r < row ? 80.0 : 95.0;

        Assert.Equal(80, BrireTo.SelmeVex.DrasaVex.DrasaVex.GetAverageLevel(row + 5, 0, ws, row), 3);
    }

    // A note without a column on an SLM time history sheet goes into the Markers column, not into
    // the Band column that follows it.
    [Fact]
    public void SlmNoteWithoutColumnGoesIntoTheMarkersColumn()
    {
        var ws = SpreadsheetGear.Factory.GetWorkbook().Worksheets[0];
        string[] headings = { "Date/Time", "LAeq", BrireTo.SDK.MimeMex.Properties.Resources.GIDS_markers, "Band" };
        for (int c = 0; c < headings.Length; c++)
            ws.Cells[0, c].Value = headings[c];
        ws.Cells[1, 1].Value = 60.0;
        ws.Cells[1, 3].Value = "Band 1";
        var marker = new MarkerInfo("note", 2, -1, 0, 0, "Time History");

        new BrireTo.SelmeVex.DrasaVex.Utilities.Notes(null).FindRowAndColumn(new SlmRecord(), ws, marker);

        Assert.Equal(3, marker.Column);
    }
}
