/*
 * Tests the xlsx export path end to end. Each export test builds an in-memory meter record (SLM,
 * FFT, RT60, HVM or Spartan), hands it to an ExportManager from NewManager, and reopens the
 * written file with ClosedXML to check sheet names, cell values and number formats. Small private
 * subclasses expose the protected SAX row writers of the export classes, so one DataTable can be
 * pushed through each of them. Other tests cover how rows are balanced across sheets and how
 * XlsxBridge chooses xlsx or CSV output from the file name.
 */
using System.Data;
using System.Globalization;
using System.Text;
using BrireTo.SDK.LDConnectionStd.Services;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.PrileNix;
using ClosedXML.Excel;
using DocumentFormat.OpenXml;
using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using Res = BrireTo.SDK.MimeMex.Properties.Resources;

public class PrileNixTests
{
    // ClosedXML 0.95 sizes columns with System.Drawing, which on Linux runs on libgdiplus only with this switch.
    static PrileNixTests() => AppContext.SetSwitch("System.Drawing.EnableUnixSupport", true);

    /// <summary>
    /// Every call gets a new directory under the temp path that holds the options file, the logs
    /// and the data store, so tests share no state through files. The marine-mammal processing
    /// method defaults to NotEnabled; the impulse summary test passes SingleStrikeEvents.
    /// </summary>
    private static ExportManager NewManager(ProcessingType marineMammals = ProcessingType.NotEnabled)
    {
        // The "N" format gives 32 hex digits with no dashes, so the directory name is unique for
        // each call.
        var dir = Path.Combine(Path.GetTempPath(), "prilenix-" + Guid.NewGuid().ToString("N"));
        var opts = OptionsFileManager.GetInstance(new DataStore(Path.Combine(dir, "Options.json")), new LdEnvironment(null, Array.Empty<string>()));
        var logs = new LogProvider(new PathProvider(dir, dir), opts);
        return new ExportManager(new DataStoreProvider(new PathProvider(dir, dir)), new MarineMammalsProtection(opts, null, logs) { ProcessingMethod = marineMammals }, null, logs, opts);
    }

    [Fact]
    public void ExportToXlsx_SlmRecordGivesTheSessionWorkbook()
    {
        // The sheet list asserted below includes "OBA" for this record, which has FullOctave among
        // its purchased options.
        var rec = new SlmRecord { Mode = InstrumentMode.Slm, PurOptions = (uint)PurchasedOption.FullOctave };
        // 40 dB is converted to the linear squared form the record stores. The same array is used
        // for the overall, max and min spectra.
        var bands = Enumerable.Repeat(40f.ToLinearSquared(), SlmConstants.ThirdOctaveBins).ToArray();
        rec.FullOctaveSpectra = new SpectraInfo_t { bandWidth = 1, overallSpectra = bands, maxSpectra = bands, minSpectra = bands };
        rec.THMngr.THFlags1 = (uint)(THOptions1.ID_TH_LEQ | THOptions1.ID_TH_LMAX);
        // SetNumVals runs after the flags are set. Each record below then carries two floats, one
        // for each enabled metric (Leq and Lmax, in that order).
        rec.THMngr.SetNumVals();
        // Timestamps are whole seconds counted from SlmConstants.Epoch.
        long start = (long)(new DateTime(2024, 1, 1) - SlmConstants.Epoch).TotalSeconds;
        for (int i = 0; i < 3; i++)
            rec.THMngr.THRecs.Add(new TimeHistoryRecord { TimeStamp = start + i, THFloatVals = new[] { 50f + i, 60f + i } });
        var ln = rec.LnInfo;
        ln.lnTable = new int[SlmConstants.NumLnStatBins];
        // One statistics bin gets a count of 5, so the Statistics sheet has data to write.
        ln.lnTable[100] = 5;
        // The edited LnInfo is assigned back to the record after its table is filled.
        rec.LnInfo = ln;
        // Index 0 gets 30 dB, the bound that the conditional-format check at the end expects to
        // find.
        rec.NFUnderRangeLimitsRms[0] = 30f.ToLinearSquared();

        // ExportToXlsx returns the path of the workbook it wrote, which is then opened for
        // reading.
        var path = NewManager().ExportToXlsx(rec);

        using var wb = new XLWorkbook(path);
        Assert.Equal(["Summary", "OBA", "Session log", "Statistics", "Time history"], wb.Worksheets.Select(w => w.Name));
        // The time-history rows are streamed in after ClosedXML saved the sheet: Leq and Lmax of each record.
        var values = wb.Worksheet("Time history").CellsUsed().Where(c => c.DataType == XLDataType.Number).Select(c => c.GetDouble()).ToList();
        Assert.Contains(52d, values);
        Assert.Contains(62d, values);
        // Levels under the A-weighted RMS range (30 dB) are greyed.
        Assert.Contains(wb.Worksheet("Time history").ConditionalFormats, f => f.Operator == XLCFOperator.Between && f.Values.Any(v => v.Value.Value.StartsWith("30")));
    }

    /// <summary>
    /// Passes an empty path and nulls for the other dependencies, because only the row-building and
    /// row-writing members are used.
    /// </summary>
    private sealed class TimeHistoryRows(SlmRecord rec) : SlmXlsxExport("", null, null, null, rec)
    {
        /// <summary>
        /// Builds the time-history table for the given items, with the gust and awd counters passed
        /// by reference starting at 0. It takes a new row from that table and fills it from one
        /// record, starting at column 1. The row is returned without being added to the table, so a
        /// test can read its cells directly.
        /// </summary>
        public DataRow Row(IList<stTHItemInfo_t> items, TimeHistoryRecord th)
        {
            int gust = 0, awd = 0, col = 1;
            float dur = 0;
            var row = BuildTimeHistoryDataTable(items, ref gust, ref awd).NewRow();
            BuildTimeHistoryDataRecord(th, items, row, ref col, ref dur, new List<string>(), new List<string>());
            return row;
        }

        /// <summary>
        /// Writes every row of dt from sheet row 2 onward as the EventTimeHistory tab.
        /// </summary>
        public void Rows(OpenXmlWriter writer, DataTable dt) => WriteRowsBySAX(writer, dt, 2, ExportTab.EventTimeHistory);
    }

    private sealed class SpartanRows(SpartanRecord rec) : SpartanXlsxExport("", null, null, null, rec)
    {
        public void Rows(OpenXmlWriter writer, DataTable dt) => WriteRowsBySax(writer, dt, 2, ExportTab.TimeHistory);
    }

    /// <summary>
    /// Mx21XlsxExport takes one more constructor argument than SpartanXlsxExport, passed here as
    /// null.
    /// </summary>
    private sealed class Mx21Rows(SpartanRecord rec) : Mx21XlsxExport("", null, null, null, rec, null)
    {
        public void Rows(OpenXmlWriter writer, DataTable dt) => WriteRowsBySax(writer, dt, 2, ExportTab.TimeHistory);
    }

    [Fact]
    public void WriteRowsBySax_ACellThatCannotBeWrittenReachesTheCaller()
    {
        // A meter text still padded with the NULs of its fixed-size field, which XML cannot hold: each
        // row writer fails the export instead of leaving the row open and returning as if written.
        var dt = new DataTable();
        dt.Columns.Add("Label", typeof(string));
        dt.Rows.Add("Site A\0\0");
        // Each writer gets its own new OpenXmlWriter over a memory stream, so the state left by
        // one failed write cannot reach the next.
        OpenXmlWriter Writer() => OpenXmlWriter.Create(new MemoryStream());
        var culture = CultureInfo.CurrentCulture;

        // Models "821" and "730" go to the Mx21 and Spartan writers respectively. Each call must
        // throw rather than return normally.
        Assert.Throws<ArgumentException>(() => new Mx21Rows(new SpartanRecord { Model = "821" }).Rows(Writer(), dt));
        Assert.Throws<ArgumentException>(() => new SpartanRows(new SpartanRecord { Model = "730" }).Rows(Writer(), dt));
        Assert.Throws<ArgumentException>(() => new TimeHistoryRows(new SlmRecord()).Rows(Writer(), dt));
        Assert.Throws<ArgumentException>(() => new HvmXlsxExport(null, null, new HvmRecord()).WriteRowsBySAX(Writer(), dt, 2));
        // The culture object must be the same instance after all four failures. Any writer that
        // changes CurrentCulture must restore it even when it throws.
        Assert.Same(culture, CultureInfo.CurrentCulture);
    }

    [Fact]
    public void TimeHistoryRow_JsonOnlyWeatherItemKeepsLaterMetricsUnderTheirHeadings()
    {
        // Internal weather: the barometric item that only JSON weather fills stays empty, the metric after it keeps its own value.
        var rec = new SlmRecord { Mode = InstrumentMode.Slm, WeatherOption = WeatherEnable.WeatherInt };
        // Only three metrics are enabled, while the item list puts a weather item between Leq and
        // Lmax.
        rec.THMngr.THFlags1 = (uint)(THOptions1.ID_TH_LEQ | THOptions1.ID_TH_LPEAK | THOptions1.ID_TH_LMAX);
        rec.THMngr.SetNumVals();
        stTHItemInfo_t[] items =
        [
            new() { id = THOptionId.Leq, type = THOptionType.dB, label = "Leq" },
            new() { id = THOptionId.id_TH_THPL_Air_x_D, type = THOptionType.Weather, unitType = UnitType.Barometer, label = "Pressure" },
            new() { id = THOptionId.Lmax, type = THOptionType.dB, label = "Lmax" },
        ];
        long start = (long)(new DateTime(2024, 1, 1) - SlmConstants.Epoch).TotalSeconds;

        // THFloatVals line up with the items by position: 50 for Leq, 1013 for the pressure item,
        // and 60 for Lmax.
        var row = new TimeHistoryRows(rec).Row(items, new TimeHistoryRecord { TimeStamp = start, THFloatVals = [50f, 1013f, 60f] });

        // The pressure column is checked by index (5) and must be DBNull, not 1013. Lmax must read
        // 60. The overload column must hold the resource text for "no".
        Assert.Equal<object>([50f, DBNull.Value, 60f, Res.GIDS_NO], [row["Leq"], row[5], row["Lmax"], row["OVLD"]]);
    }

    [Fact]
    public void ExportToXlsx_ImpulseMarineMammalSummaryFormatsItsOwnRows()
    {
        var rec = new SlmRecord { Mode = InstrumentMode.Slm, MarineMammalsResults = [new MarineMammalsData(150, 160, 170, 0.5, 0, 1)] };
        // The cumulative SELs have three decimals, so a two-decimal format is visible in the
        // cells. One event and the trigger and timing values complete the impulse summary.
        rec.MarineMammalsSummary = new MarineMammalsSummaryData { MammalsCumSEL = 183.456, FishCumSEL = 185.123, Count = 1, EventTriggerLevel = 120, PrePeakTime = 1, PostPeakTime = 2 };

        using var wb = new XLWorkbook(NewManager(ProcessingType.SingleStrikeEvents).ExportToXlsx(rec));
        // Finds the single Summary row whose first cell is the label and returns the number format
        // of its third cell. Single throws if the label is missing or appears twice.
        string Format(string label) => wb.Worksheet("Summary").RowsUsed().Single(r => r.Cell(1).GetString() == label).Cell(3).Style.NumberFormat.Format;
        // The cumulative SELs get two decimals, though the Impulse settings rows follow them.
        Assert.Equal(("0.00", "0.00"), (Format(Res.GIDS_mammalsCumulative), Format(Res.GIDS_fishCumulative)));
    }

    [Fact]
    public void ExportToXlsx_FftRecordGivesTheSpectrumWorkbook()
    {
        var rec = new SlmRecord { Mode = InstrumentMode.Fft, FftLines = FftLines.L400, FftFreqSpan = FftFrequencySpan.FS2000Hz };
        var fft = new MeasureFft();
        var data = fft.Fft;
        // The spectrum holds 401 bins for the record's 400 lines.
        data.stInfo.arrSize = 401;
        data.stInfo.leq = 65f.ToLinearSquared();
        data.stLevels.levelAvg = Enumerable.Repeat(30f.ToLinearSquared(), 401).ToArray();
        // Every bin sits at a 30 dB floor except bin 200, which carries a 65 dB tone. Per the
        // assertions, that tone shows up as the "625" row.
        data.stLevels.levelAvg[200] = 65f.ToLinearSquared();
        // levelMax is given the same array instance, so the max spectrum equals the average
        // spectrum.
        data.stLevels.levelMax = data.stLevels.levelAvg;
        // The edited data is stored back into fft.Fft. The same MeasureFft then serves as both the
        // overall spectrum and the single history entry.
        fft.Fft = data;
        rec.FftOverall = fft;
        rec.FftHistory = new List<MeasureFft> { fft };

        using var wb = new XLWorkbook(NewManager().ExportToXlsx(rec));
        Assert.Equal(["Summary", "Session log", "Fft overall"], wb.Worksheets.Select(w => w.Name));
        Assert.Equal(400, wb.Worksheet("Fft overall").Cell("B3").GetDouble()); // the record's lines
        // Levels in dB: the broadband Leq, the tone's and the floor's spectra rows, the tone as THD's fundamental.
        double At(string label) => wb.Worksheet("Fft overall").RowsUsed().First(r => r.Cell(1).GetString() == label).Cell(2).GetDouble();
        Assert.Equal((65d, 65d, 30d), (At("Broadband"), At("625"), At("0")));
        // The harmonic is 35 dB below the 65 dB fundamental, an amplitude ratio of sqrt(10^-3.5) ≈
        // 0.01778. THD is therefore about 1.778 %, compared to 4 decimal places.
        Assert.Equal(100 * Math.Sqrt(Math.Pow(10, -3.5)), At("THD"), 4); // the 30 dB 2nd harmonic under 65 dB

        // With FFT integration on, the overload level still shows two decimals.
        var meas = rec.MeasProperties; meas.FftIntegration.data = 1; rec.MeasProperties = meas;
        using var integrated = new XLWorkbook(NewManager().ExportToXlsx(rec));
        Assert.Equal("0.00", integrated.Worksheet("Summary").RowsUsed().First(r => r.Cell(1).GetString() == "Overload").Cell(2).Style.NumberFormat.Format);
    }

    [Fact]
    public void ExportToXlsx_Rt60RecordGivesTheRoomAcousticsWorkbook()
    {
        // Two full-octave decays of T20 0.61 and 0.83 s, their ensemble 0.72 s, every band selected.
        var rec = new SlmRecord { Mode = InstrumentMode.RT60, Rt60Bandwidth = Rt60Bandwidth.FullOctave, LoBand = Frequency.Freq_1000, HiBand = Frequency.Freq_1000 + 35 };
        // Sets the full-octave bandwidth before SetMaxBins, then fills the T20 sample of every
        // third-octave slot with one value and returns the decay.
        MeasureRt60 Decay(MeasureRt60 t2, float t20)
        {
            t2.Bandwidth = (int)Rt60Bandwidth.FullOctave;
            t2.SetMaxBins();
            t2.Rt60.stSpl.stSam.data[(int)Rt60RecType.T20].sample = Enumerable.Repeat(t20, SlmConstants.ThirdOctaveBins).ToArray();
            return t2;
        }
        // The record's own P1 decay carries the 0.72 s ensemble value that the Summary sheet is
        // checked for.
        Decay(rec.P1.Rx.T2, 0.72f);
        foreach (var t20 in new[] { 0.61f, 0.83f })
            rec.Events.Add(new EventInfo { T2 = Decay(new MeasureRt60 { Position = 1, IncludeInAvg = true }, t20) });

        using var wb = new XLWorkbook(NewManager().ExportToXlsx(rec));
        Assert.Equal(["Summary", "Session log", "Rt60 detail", "Rt60 detail time series"], wb.Worksheets.Select(w => w.Name));
        // Each decay's 1 kHz band row, and the ensemble's 1 kHz row under the band-label column.
        var detail = wb.Worksheet("Rt60 detail").RowsUsed().Where(r => r.Cell(7).GetString() == "1000.0").ToList();
        // Column 11 holds T20 in milliseconds: 0.61 s appears as 610 and 0.83 s as 830, in event
        // order.
        Assert.Equal([610d, 830d], detail.Select(r => r.Cell(11).GetDouble()));
        var summary = wb.Worksheet("Summary").RowsUsed().Single(r => r.Cell(1).GetString() == "1000 Hz");
        // The 1 kHz Summary row shows the 0.72 s ensemble value as 720 in column 5.
        Assert.Equal(720d, summary.Cell(5).GetDouble());

        // HiBand one step below LoBand leaves the band range empty, so the detail sheet keeps only
        // its heading row.
        rec.HiBand = rec.LoBand - 1; // bands selecting nothing
        using var none = new XLWorkbook(NewManager().ExportToXlsx(rec));
        Assert.Equal(1, none.Worksheet("Rt60 detail").LastRowUsed().RowNumber()); // the heading only
    }

    [Fact]
    public void ExportToXlsx_HvmRecordGivesTheVibrationWorkbook()
    {
        var rec = new HvmRecord();
        using var wb = new XLWorkbook(NewManager().ExportToXlsx(rec));
        // An HvmRecord with no data set yields a workbook with just a Summary sheet.
        Assert.Equal(["Summary"], wb.Worksheets.Select(w => w.Name));
    }

    [Theory]
    [InlineData("730")]
    [InlineData("821")]
    public void ExportToXlsx_SpartanRecordGivesTheDosimeterWorkbook(string model)
    {
        var rec = new SpartanRecord { Model = model };
        using var wb = new XLWorkbook(NewManager().ExportToXlsx(rec));
        Assert.Equal(["Summary", "Settings", "Session log"], wb.Worksheets.Select(w => w.Name));
    }

    [Fact]
    public void GetBalancedRowsPerSheet_SpreadsRowsEvenlyOverSheets()
    {
        var export = new SlmXlsxExport("", null, null, null, new SlmRecord());

        // Each of the three checks below stands on its own: the rows per sheet stay within the
        // Excel row limit, they are a whole multiple of CappedLimit, and the sheet count is the
        // ceiling of 2,500,000 divided by the rows per sheet.
        var (rows, sheets) = export.GetBalancedRowsPerSheet(2_500_000, 10);
        Assert.True(rows <= SlmConstants.MaxExcelRows);
        Assert.Equal(0, rows % SlmConstants.CappedLimit);
        // (n + rows − 1) / rows is integer ceiling division: any partial last sheet counts as one
        // more sheet.
        Assert.Equal((2_500_000 + rows - 1) / rows, sheets);
        // The last sheet holds within one step of the others.
        Assert.True(2_500_000 - rows * (sheets - 1) >= rows - SlmConstants.CappedLimit);

        // Zero rows gives zero rows per sheet and zero sheets. A negative count is rejected with
        // ArgumentOutOfRangeException.
        Assert.Equal((0, 0), export.GetBalancedRowsPerSheet(0, 10));
        Assert.Throws<ArgumentOutOfRangeException>(() => export.GetBalancedRowsPerSheet(-1, 10));
    }

    [Fact]
    public async Task SaveXlsx_WritesAWorkbookOrACsvByName()
    {
        // Ioc.Default is set once per run; the shared setup registers the dispatcher helper too.
        BrireTo.Tests.LDConnectionStdTests.UseIoc(OptionsFileManager.GetInstance(new DataStore(Path.Combine(Path.GetTempPath(), $"pn{Guid.NewGuid():N}", "o.json")), new LdEnvironment(null, Array.Empty<string>())));
        // The rows have different lengths. The third row has embedded quotes and an empty last
        // cell, and the fourth row has a single cell.
        string[][] cells = [["Name", "Value"], ["LAeq", "55.1"], ["say \"hi\"", ""], ["LCpeak"]];
        var dir = Path.Combine(Path.GetTempPath(), "prilenix-" + Guid.NewGuid().ToString("N"));
        var bridge = new XlsxBridge();

        // A name ending in .xlsx produces a workbook. The ragged rows land in cells B2 and A4.
        var xlsx = await bridge.SaveXlsx(cells, Path.Combine(dir, "t.xlsx"), true);
        using (var wb = new XLWorkbook(xlsx))
            Assert.Equal(("55.1", "LCpeak"), (wb.Worksheet(1).Cell(2, 2).GetString(), wb.Worksheet(1).Cell(4, 1).GetString()));

        var csv = await bridge.SaveXlsx(cells, Path.Combine(dir, "t.csv"), true);
        // In the CSV, every field is wrapped in double quotes and inner quotes are doubled. The
        // empty last cell of the third row is not written, so that line has a single field.
        Assert.Equal(["\"Name\",\"Value\"", "\"LAeq\",\"55.1\"", "\"say \"\"hi\"\"\"", "\"LCpeak\""], File.ReadAllLines(csv));
    }
}
