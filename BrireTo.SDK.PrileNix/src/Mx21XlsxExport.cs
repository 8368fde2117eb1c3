using System.Data;
using ClosedXML.Excel;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.PrileNix.Interface;
using BrireTo.SDK.MimeMex.Properties;

namespace BrireTo.SDK.PrileNix;

public partial class Mx21XlsxExport : SpartanXlsxExport, IMx21XlsxExport
{
    #region Private Fields

    readonly ILogProvider _logProvider;
    private readonly ILogFile _log;
    private int _markerExportIndex;
    private const string CalCheckMeasuredDbHeading = "Measured (dB)";
    private const string CalCheckReferenceDbHeading = "Reference (dB)";
    private const string CalCheckDifferenceHeading = "+/-";
    private const string CalCheckStateHeading = "State";
    private const string CalCheckUnderRangeText = "Under range";

    /// <summary>
    /// A variable for newline string. It changes based on the Operating System.
    /// </summary>
    readonly string _newLine = Environment.NewLine;

    readonly IList<XLColor> _weightShadings =
        new List<XLColor> { XLColor.FloralWhite, XLColor.Azure, XLColor.GhostWhite };

    #endregion

    #region Instantiation and Disposal

    public Mx21XlsxExport(string name, IDataStoreProvider dataStoreProvider, INotes notesUtility,
        IPersistenceManager options, ISpartanRecord record, ILogProvider logProvider) : base(name, dataStoreProvider,
        notesUtility, options, record)
    {
        _logProvider = logProvider;
        _log = _logProvider?.GetLog(LogType.FileProcessing);
    }

    #endregion

    /// <summary>
    /// Create a workbook
    /// </summary>
    public override string CreateWorkbook(object saxLock)
    {
        var fullName = string.Empty;

        // The empty workbook is created and styled through a separate document that must be closed
        // before ClosedXML opens the same path below.
        using (var document = CreateEmptyWorkbook(ref fullName))
        {
            AddCustomStyles(document);
        } // Close the document

        // Under-range arrays are filled before any sheet is built, because the OBA conditional
        // formats read these limits while the columns are created.
        InitUnderRangeArrays();

        System.Data.DataTable? timeHistoryDataTable = null;

        using (var wb = new XLWorkbook(fullName, XLEventTracking.Disabled))
        {
            CreateSummarySheet(wb);
            CreatePropertiesSheet(wb);
            CreateSessionLogSheet(wb);

            // OBA
            if (Record.RunTimeSeconds > 0 && Record.IsObaAvailable())
            {
                CreateObaSheet(wb);
            }

            // Measurement History
            if (Record.IsMeasHistAvailable())
            {
                CreateMeasurementHistorySheet(wb);
            }

            // Time History
            if (Record.TimeHistory.Count > 0)
            {
                timeHistoryDataTable = CreateTimeHistorySheet(wb, ExportTab.TimeHistory);
            }

            // Room Acoustics
            if (Record.IsRoomAcousticsAvailable())
            {
                CreateRoomAcousticsSheet(wb);
            }

            // Post-processing below works on the saved file, so the workbook must be saved first
            // or those edits would act on an empty or stale file.
            wb.SaveAs(fullName);

            if (IsLocalized)
            {
                // Only localized exports rewrite conditional formatting in the saved file.
                UpdateConditionalFormatting(fullName);
            }

            SetPaneForSheetsWithFrozenRows(fullName);
            // The SAX rewrite runs only after SaveAs and the pane fix have written the file; with
            // no lock supplied it runs under a lock local to this call.
            if (timeHistoryDataTable != null &&
                Record.TimeHistory.Count >= SpartanConstants.SaxThreshold)
            {
                // The lock serialises SAX writes across callers sharing the same lock object; the
                // file is reopened at the Open XML level while the ClosedXML workbook is still in
                // scope.
                lock (saxLock ?? new object())
                {
                    WriteTimeHistoryViaSax(timeHistoryDataTable, fullName);
                }
            }
        } // Close the workbook

        return fullName;
    }

    public override Task InitUnderRangeArrays()
    {
        for (var i = 0; i < LDConstants.NumWeights; i++)
        {
            // Copies per-weighting limits into the base-class arrays; the Record arrays must hold
            // at least NumWeights, FullOctaveBins and ThirdOctaveBins entries or indexing throws.
            BroadbandUnderRangePeak[i] = Record.NFUnderRangeLimitsPeak[i];
            BroadbandUnderRangeRms[i] = Record.NFUnderRangeLimitsRms[i];
            BroadbandNoiseFloor[i] = Record.NFUnderNoiseFloor[i];
        }

        for (var i = 0; i < LDConstants.FullOctaveBins; i++)
        {
            ObaUnderRangeFullOctave[i] = Record.UnderRangeLimitsOctave[i];
            NoiseFloorFullOctave[i] = Record.NoiseFloorOctave[i];
        }

        for (var i = 0; i < LDConstants.ThirdOctaveBins; i++)
        {
            ObaUnderRangeThirdOctave[i] = Record.UnderRangeLimitsThirdOctave[i];
            NoiseFloorThirdOctave[i] = Record.NoiseFloorThirdOctave[i];
        }
        
        return Task.CompletedTask;
    }

    public override void CreateSummarySheet(XLWorkbook wb)
    {
        var ws = wb.Worksheets.Add(LimitWorksheetNameLength(Resources.GIDS_summary));
        ws.Style.NumberFormat.SetFormat(LDCore.GetExcelFormatString(FormatType.dB)).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
        ws.Column(1).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left).Font.SetBold();
        ws.SheetView.FreezeRows(1);

        // setup for writing
        var r = 1;
        const int c = 1;

        var sheetHeader = TaldeFen.GetFullModelString(Record.MeterType) + " " + Resources.GIDS_summary;
        AddSheetHeaderRow(ws, r, c, sheetHeader, SpartanConstants.SpreadsheetDefaultLastColumn);
        r++;

        r = AddMeterGeneralInfoSection(ws, r, c, Resources.GIDS_meterGeneralInformation);
        r++;
        r = AddMeasurementNotesSection(ws, r, c, Resources.GIDS_measurementNotes);
        r++;
        r = InsertAgencyApprovalSection(ws, r, c, AgencyApprovalSection);
        r = AddOverallMeasurementSection(ws, r, c, Resources.GIDS_overallMeasurement);
        r++;
        if (Record.RunTimeSeconds > 0)
        {
            if (Record.IsLnEnabled())
            {
                r = AddStatisticsSection(ws, r, c, Resources.GIDS_LnPercentiles);
                r++;
            }
            r = AddVirtualDosimetersSection(ws, r, c, Resources.GIDS_virtualDosimeters);
            r++;
        }
        r = AddExceedanceSection(ws, r, c, Resources.GIDS_Exceedances);
        r++;
        r = AddExposureSection(ws, r, c, Resources.GIDS_exposure);
        r++;
        r = AddCalCheckHistorySection(ws, r, c);
        r++;

        ws.Column(1).Width = 25d;
        ws.Columns(2, 4).Width = 20d;
        ws.Columns(5, 8).Width = 16d;
        AutoFitNotesRow(ws);
        ws.Column(1).Style.Font.Bold = true;

        // Selecting a cell leaves the sheet opened at the top row with the frozen header visible.
        ws.Cell(1, 6).Select();
    }

    #region OBA

    /// <summary>
    /// OBA includes high resolution linear scale data organized in two data sets:
    /// 1/1 octave bands and 1/3 octave bands.
    /// </summary>
    public override void CreateObaSheet(XLWorkbook wb)
    {
        try
        {
            if (Record.ObaData.oba != null && Record.MeasSettings.OBAEnable != PropObaSetting_t.PROP_OFF)
            {
                // Configure the OBA Summary Spreadsheet
                var ws = wb.Worksheets.Add(LimitWorksheetNameLength("OBA"));
                ws.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                ws.Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.dB);
                ws.Column(1).Style.NumberFormat.Format = "General";
                ws.Column(1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                ws.Column(1).Style.Font.Bold = true;
                ws.SheetView.FreezeRows(3);

                // Determine if full octave and/or third octave was collected
                var ocbEnabled = PropObaSetting_t.PROP_11 == Record.MeasSettings.OBAEnable;
                var tocbEnabled = PropObaSetting_t.PROP_13 == Record.MeasSettings.OBAEnable;

                // Setup for writing
                var r = 1;
                const int c = 1;

                var sheetHeader = TaldeFen.GetFullModelString(Record.MeterType) + " " + Resources.GIDS_obaSummary;
                AddSheetHeaderRow(ws, r, c, sheetHeader, 12);
                r++;

                var parseErrorRow = InsertParseErrorRow(ws, ParseError.OBA, r, "");
                // Data is written only when no parse-error row was inserted (the returned row
                // equals r), unless the ShowOmittedData debugging option forces it.
                if (parseErrorRow == r || _options.Get("Debugging", "ShowOmittedData", false))
                {
                    // When an error row was inserted, writing resumes at the row the insert
                    // returned.
                    r = parseErrorRow;
                    if (ocbEnabled)
                    {
                        AddSectionHeadingRow(ws, r, 1, Resources.GIDS_fullOctave);
                        r++;
                        r = WriteObaSpectra(ws, ObaBandwidth.FullOctave, r, c);
                        r++;
                        r++;
                        r = WriteObaUnderRangeSpectra(ws, ObaBandwidth.FullOctave, r, c);
                        r++;
                    }

                    if (tocbEnabled)
                    {
                        AddSectionHeadingRow(ws, r, 1, Resources.GIDS_thirdOctave);
                        r++;
                        r = WriteObaSpectra(ws, ObaBandwidth.ThirdOctave, r, c);
                        r++;
                        r++;
                        r = WriteObaUnderRangeSpectra(ws, ObaBandwidth.ThirdOctave, r, c);
                        r++;
                    }

                    r++;
                }
            }
        }
        catch (Exception exception)
        {
            // Any exception while building the OBA sheet is swallowed, so the export continues
            // without this sheet or with it partly written.
            exception.ToFullExceptionString();
        }
    }

    public override DataTable BuildObaDataTable(ObaBandwidth band)
    {
        var dataTable = new DataTable();

        var caption = Resources.GIDS_frequency + " (Hz)";
        dataTable.Columns.Add(caption, typeof(string));

        var numBins = band == ObaBandwidth.FullOctave ? LDConstants.FullOctaveBins : LDConstants.ThirdOctaveBins;
        for (var i = 0; i < numBins; i++)
        {
            // get the frequency label according to the band width type: full or third
            caption = SlmConstants.GetObaFrequencyLabel(band, i);
            dataTable.Columns.Add(caption, typeof(float));
            // Column count is taken after the add, so the format is tied to the 1-based worksheet
            // column of this bin; the frequency column occupies column 1, so bin 0 maps to column
            // 2.
            AddObaConditionalFormat(band, dataTable.Columns.Count, i);
        }

        return dataTable;
    }

    /// <summary>
    /// WriteObaSpectra
    /// </summary>
    /// <param name="ws"> The worksheet</param>
    /// <param name="band">OBAfullOct or OBAthirdOct</param>
    /// <param name="r">int</param>
    /// <param name="c">int</param>
    /// <returns></returns>
    public override int WriteObaSpectra(IXLWorksheet ws, ObaBandwidth band, int r, int c)
    {
        // Create a list to hold the under range data for eventual formatting
        ObaFullUnderRangeFormat.Clear();
        ObaThirdUnderRangeFormat.Clear();

        IList<string> descriptions = new List<string>();
        IList<float[]> dataRows = new List<float[]>();
        var numBins = 0; // number of bins
        int begBin = 0, takeSize = 0; // indices to access raw data the oba array used for iterating the dataset

        // create the reporting data set for the specified OBA data from RawData struct
        var dataTable = BuildObaDataTable(band);

        // Weighting
        var freqWeight = Record.ObaFreqWeighting;
        var timeWeight = (int)Record.ObaTimeWeighting;

        // obtain the Leq row meta information
        var eq = SlmLegacy.MakeLWeightDetectorString((int)freqWeight, -1, "eq");
        var mx = SlmLegacy.MakeLWeightDetectorString((int)freqWeight, timeWeight, "max");
        var mn = SlmLegacy.MakeLWeightDetectorString((int)freqWeight, timeWeight, "min");

        switch (band)
        {
            case ObaBandwidth.FullOctave:
                descriptions.Add("1/1 " + eq);
                descriptions.Add("1/1 " + mx);
                descriptions.Add("1/1 " + mn);
                numBins = LDConstants.FullOctaveBins;
                begBin = 0; // start of the full octave values
                // The oba array holds the full-octave bins first, followed by the third-octave
                // bins; Skip/Take select one block.
                takeSize = SpartanConstants.Num821OctaveBins; // the full octave values exist at the beginning up to the third bins
                break;
            case ObaBandwidth.ThirdOctave:
            default:
                descriptions.Add("1/3 " + eq);
                descriptions.Add("1/3 " + mx);
                descriptions.Add("1/3 " + mn);
                numBins = LDConstants.ThirdOctaveBins;
                begBin = SpartanConstants.Num821OctaveBins; // the third octave values begin after the Num821OctaveBins 
                takeSize = SpartanConstants.Num821ThirdBins; // is length to the end of array
                break;
        }

        // load the eq2_T dataset. The number of bins varies based on the OBA setting
        var runTime = Record.RunTimeSeconds;
        dataRows.Add(Record.ObaData.oba.Skip(begBin).Take(takeSize)
            .Select(v => (v.linear.level / runTime).ToDecibels()).ToArray()); // 0=eq2_T

        // Max and min rows come from the detector chosen by the measurement settings; any other
        // value leaves only the eq row, and the loop below then writes just one row.
        switch (Record.MeasSettings.OBATimeWeight)
        {
            case DetectorSelect_t.DETECTOR_FAST:
                dataRows.Add(Record.ObaData.oba.Skip(begBin).Take(takeSize)
                    .Select(v => v.fast.max.ToDecibels()).ToArray()); // 1=max
                dataRows.Add(Record.ObaData.oba.Skip(begBin).Take(takeSize)
                    .Select(v => v.fast.min.ToDecibels()).ToArray()); // 2=min
                break;
            case DetectorSelect_t.DETECTOR_IMPL:
                dataRows.Add(Record.ObaData.oba.Skip(begBin).Take(takeSize)
                    .Select(v => v.impulse.max.ToDecibels()).ToArray()); // 1=max
                dataRows.Add(Record.ObaData.oba.Skip(begBin).Take(takeSize)
                    .Select(v => v.impulse.min.ToDecibels()).ToArray()); // 2=min
                break;
            case DetectorSelect_t.DETECTOR_SLOW:
                dataRows.Add(Record.ObaData.oba.Skip(begBin).Take(takeSize)
                    .Select(v => v.slow.max.ToDecibels()).ToArray()); // 1=max
                dataRows.Add(Record.ObaData.oba.Skip(begBin).Take(takeSize)
                    .Select(v => v.slow.min.ToDecibels()).ToArray()); // 2=min
                break;
        }

        // Both counts bound the loop so descriptions without data are not written.
        for (var i = 0; i < descriptions.Count && i < dataRows.Count; i++)
        {
            var newRow = dataTable.NewRow();
            var colIndex = 0;
            newRow[colIndex++] = descriptions[i];
            // A data row shorter than numBins leaves the remaining columns empty instead of
            // throwing.
            for (var j = 0; j < numBins && j < dataRows[i].Length; j++)
            {
                newRow[colIndex++] = dataRows[i][j]; // iterate through db values
            }

            dataTable.Rows.Add(newRow);
        }

        // Data table prepared. Now prepare to dump the data table into the worksheet

        // First create the underlying array of the data
        IList<string[]> newRows = new List<string[]>();
        // Only the column names go in this list, giving a header row written separately from the
        // data.
        newRows.Add(dataTable.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToArray());

        // Write the data table to the worksheet and format it
        ws.Cell(r, c).InsertData(newRows); // put the header in place to be pasted above
        ws.Row(r).Style.Font.Bold = true;
        r++; // put the range below the header

        var rb = r;
        var c1 = c;
        var r1 = 0;
        var c2 = 0;
        // InsertData writes rows only, so the data lands directly under the header written above.
        var rg = ws.Cell(rb, c1).InsertData(dataTable);
        rg.Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.dB);

        r1 = rg.LastRow().RowNumber();
        c2 = rg.LastColumn().ColumnNumber();

        // Apply conditional formatting to the measurement data for Full Octave...
        foreach (var format in ObaFullUnderRangeFormat)
        {
            c1 = format.ColFirst;
            c2 = format.ColLast;
            // Cells from -99 dB up to that bin's under-range limit are shaded grey; the range
            // spans all data rows of the bin's columns.
            ws.Range(rb, c1, r1, c2).AddConditionalFormat().WhenBetween(-99, format.ValOne)
                .Fill.SetBackgroundColor(XLColor.LightGray);
        }

        // Apply conditional formatting to the measurement data for Third Octave...
        foreach (var format in ObaThirdUnderRangeFormat)
        {
            c1 = format.ColFirst;
            c2 = format.ColLast;
            ws.Range(rb, c1, r1, c2).AddConditionalFormat().WhenBetween(-99, format.ValOne)
                .Fill.SetBackgroundColor(XLColor.LightGray);
        }

        r = r1 + 1;

        return r;
    }

    /// <summary>
    /// WriteObaUnderRangeSpectra
    /// </summary>
    public override int WriteObaUnderRangeSpectra(IXLWorksheet ws, ObaBandwidth band, int r, int c)
    {
        // Create a list to hold the not measured data for eventual formatting
        ObaFullUnderRangeFormat.Clear();
        ObaThirdUnderRangeFormat.Clear();

        IList<string> descriptions = new List<string>();
        IList<float[]> dataRows = new List<float[]>();
        var numBins = 0; // number of bins

        // create the reporting data set for the specified OBA data
        var dataTable = BuildObaDataTable(band);

        descriptions.Add(Resources.GIDS_underRangeLimit);
        descriptions.Add(Resources.GIDS_noiseFloor);

        // Either Full Octave Under Range Limit data or 1/3rd Octave OCtave Under Range Limit
        switch (band)
        {
            case ObaBandwidth.FullOctave:
                numBins = LDConstants.FullOctaveBins;
                // These arrays are the ones InitUnderRangeArrays filled, so it must run before
                // this method.
                dataRows.Add(ObaUnderRangeFullOctave);
                dataRows.Add(NoiseFloorFullOctave);
                break;
            case ObaBandwidth.ThirdOctave:
            default:
                numBins = LDConstants.ThirdOctaveBins;
                dataRows.Add(ObaUnderRangeThirdOctave);
                dataRows.Add(NoiseFloorThirdOctave);
                break;
        }

        for (var i = 0; i < descriptions.Count && i < dataRows.Count; i++)
        {
            var newRow = dataTable.NewRow();
            var colIndex = 0;
            newRow[colIndex++] = descriptions[i];
            for (var j = 0; j < numBins && j < dataRows[i].Length; j++)
            {
                newRow[colIndex++] = dataRows[i][j]; // iterate through db values
            }

            dataTable.Rows.Add(newRow);
        }

        // Data table prepared. Now prepare to dump the data table into the worksheet
        // First create the underlying array of the data
        IList<string[]> newRows = new List<string[]>();

        newRows.Add(dataTable.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToArray());

        // Write the data table to the worksheet and format it
        ws.Cell(r, c).InsertData(newRows); // put the header in place to be pasted above
        ws.Row(r).Style.Font.Bold = true;
        r++; // put the range below the header

        var rb = r;
        var c1 = c;
        var r1 = 0;
        var c2 = 0;

        var rg = ws.Cell(rb, c1).InsertData(dataTable);
        rg.Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.dB);
        r1 = rg.LastRow().RowNumber();
        c2 = rg.LastColumn().ColumnNumber();

        // Do not apply conditional formatting here, because these are the values for Under Range and Noise Floor

        r = r1 + 1;

        return r;
    }

    #endregion OBA
}
