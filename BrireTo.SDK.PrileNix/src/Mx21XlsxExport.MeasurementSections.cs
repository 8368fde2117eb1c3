/*
 * Writes the measurement-summary sections of an MX21 record into a ClosedXML worksheet. Each
 * section method takes a start row `r` and column `c`, writes rows downward, and returns the next
 * row, so callers can chain sections one after another. Every public section writes its heading
 * row first when a heading is given, and wraps its body in a try/catch that swallows exceptions.
 * The calibration-check history works in two steps. BuildCalCheckHistoryDataTable fills a
 * DataTable and records date-cell offsets in the shared `DateTimeFormattedCells` list.
 * AddCalCheckHistorySection clears that list first, then writes the table and applies the date
 * format to the recorded cells.
 */
using ClosedXML.Excel;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.PrileNix.Interface;
using BrireTo.SDK.MimeMex.Properties;
using System.Data;

namespace BrireTo.SDK.PrileNix;

/// <summary>
/// Exports MX21 meter records to XLSX workbooks
/// </summary>
public partial class Mx21XlsxExport : SpartanXlsxExport, IMx21XlsxExport
{
    /// <summary>
    /// Each row advances `r` by one, and the method returns the row after the last one written. The
    /// broadband table at the end is always written, while most earlier values fall back to "---"
    /// when the record has no run time.
    /// </summary>
    public override int AddOverallMeasurementSection(IXLWorksheet ws, int r, int c, string heading = "")
    {
        if (!string.IsNullOrEmpty(heading))
        {
            AddSectionHeadingRow(ws, r, c, heading, SpartanConstants.SpreadsheetDefaultLastColumn);
            r++;
        }
        try
        {
            const string indent = "   ";
            var  name = Resources.GIDS_startTime;
            // The start and stop times appear only for a positive run time. The stop time comes
            // from `OverallData.stopTime` rather than from a record-level field.
            var value = this.Record.RunTimeSeconds > 0 ? TaldeFen.GetFormattedDateTime(Record.StartTimeSeconds) : "---";
            AddSummaryRow(ws, r, c, name, value);
            r++;
            name = Resources.GIDS_stopTime;
            value = this.Record.RunTimeSeconds > 0 ? TaldeFen.GetFormattedDateTime(Record.OverallData.stopTime) : "---";
            AddSummaryRow(ws, r, c, name, value);
            r++;
            name = Resources.GIDS_runTime;
            value = TaldeFen.GetFormattedDuration(Record.RunTimeSeconds);
            AddSummaryRow(ws, r, c, name, value);
            r++;

            name = Resources.GIDS_preCalibration;
            AddSummaryRow(ws, r, c, name, val: null);
            r++;
            name = indent + Resources.GIDS_dateTime;
            // A non-positive calibration date means no calibration event. `?? ""` turns a null
            // from the formatter into an empty cell.
            value = (Record.PreCal.date <= 0) ? "---" : TaldeFen.GetFormattedDateTime(this.Record.PreCal.date) ?? "";
            AddSummaryRow(ws, r, c, name, value);
            r++;
            name = indent + Resources.GIDS_calibratorLevel;
            var rv = Record.PreCal.cal_level;
            // `!(rv > 0)` also sends NaN to "---", because every comparison with NaN is false.
            value = !(rv > 0) ? "---" : Record.FormatValue(rv, LDConstants.TwoDecimals) ?? "";
            var units = "dB";
            AddSummaryRow(ws, r, c, name, value, units);
            // Column 3 is an absolute column, not an offset from `c`, so it only lines up with the
            // units cell when the section starts where the callers place it.
            ws.Cell(r, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            r++;
            name = indent + Resources.GIDS_meterSensitivity;
            rv = Record.PreCal.sensitivity;
            // The mV/Pa form is computed even when the date check below hides it, because `rv2` is
            // needed again for the sensitivity delta row.
            float rv2 = rv.SensitivityDbToMv();
            // The sensitivity row is gated on the calibration date, unlike the calibrator-level
            // row, which is gated on the value's sign.
            value = Record.PreCal.date <= 0 ? "---" : Record.FormatValue(rv, LDConstants.TwoDecimals) ?? "";
            var value2 = Record.PreCal.date <= 0 ? "---" : Record.FormatValue(rv2, LDConstants.TwoDecimals) ?? "";
            units = "dB re 1V/Pa";
            var units2 = "mV/Pa";
            AddSummaryRow(ws, r, c, name, value, units, value2, units2);
            ws.Cell(r, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            ws.Cell(r, 5).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            r++;

            name = Resources.GIDS_postCalibration;
            AddSummaryRow(ws, r, c, name, val: null);
            r++;
            name = indent + Resources.GIDS_dateTime;
            value = (Record.PostCal.date <= 0) ? "---" : TaldeFen.GetFormattedDateTime(this.Record.PostCal.date) ?? "";
            AddSummaryRow(ws, r, c, name, value);
            r++;
            name = indent + Resources.GIDS_calibratorLevel;
            rv = Record.PostCal.cal_level;
            value = !(rv > 0) ? "---" : Record.FormatValue(rv, LDConstants.TwoDecimals) ?? "";
            units = "dB";
            AddSummaryRow(ws, r, c, name, value, units);
            ws.Cell(r, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            r++;
            name = indent + Resources.GIDS_meterSensitivity;
            rv = Record.PostCal.sensitivity;
            // `postRv2` is kept separately from `rv` so that both mV/Pa values survive until the
            // delta row.
            float postRv2 = rv.SensitivityDbToMv();
            value = Record.PostCal.date <= 0 ? "---" : Record.FormatValue(rv, LDConstants.TwoDecimals) ?? "";
            value2 = Record.PostCal.date <= 0 ? "---" : Record.FormatValue(postRv2, LDConstants.TwoDecimals) ?? "";
            units = "dB re 1V/Pa";
            units2 = "mV/Pa";
            AddSummaryRow(ws, r, c, name, value, units, value2, units2);
            ws.Cell(r, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            ws.Cell(r, 5).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            r++;
            name = indent + Resources.GIDS_sensitivityDelta;
            rv = Record.PostCal.deviation;
            // The recorded deviation is formatted before `rv` is overwritten on the next line.
            // Swapping these two lines would print the mV/Pa difference in both columns.
            value = Record.PostCal.date <= 0 ? "---" : Record.FormatValue(rv, LDConstants.TwoDecimals) ?? "";
            // The second delta is post minus pre in mV/Pa; for example, 49.50 − 50.00 gives −0.50.
            // A zero pre value forces 0, and a zero difference then prints "---". The unit strings
            // are the ones left over from the post-calibration row.
            rv = (rv2 != 0) ? postRv2 - rv2 : 0;
            value2 = (Record.PostCal.date <= 0 || rv == 0) ? "---" : Record.FormatValue(rv, LDConstants.TwoDecimals) ?? "";
            AddSummaryRow(ws, r, c, name, value, units, value2, units2);
            ws.Cell(r, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            ws.Cell(r, 5).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            r++;

            r++;    // spacer between cal events and results

            // The "any data" rows are written here, and the following increment leaves one blank
            // row after them.
            r = AddAnyData(ws, r, c);
            r++;   

            // The community noise block and its trailing blank row are skipped entirely when that
            // data is absent.
            if (Record.IsCommunityNoiseAvailable())
            {
                r = AddCommunityNoiseSection(ws, r, c); // community noise summary
                r++;   
            }

            name = $"LCeq - LAeq (dB)";
            value = (this.Record.RunTimeSeconds != 0) ? Record.FormatValue(Record.LCminusA, 1) ?? "" : "---";
            AddSummaryRow(ws, r, c, name, value);
            // The numeric offsets are tied to character positions in the label text, so changing
            // the label means revisiting these calls.
            CellSubscript(ws.Cell(r, c), 2, 2, 9);
            CellSubscript(ws.Cell(r, c), 9, 2, 9);
            r++;
            name = $"LAIeq (dB)";
            value = (this.Record.RunTimeSeconds != 0) ? Record.FormatValue(Record.LAIeq, 1) ?? "" : "---";
            AddSummaryRow(ws, r, c, name, value);
            CellSubscript(ws.Cell(r, c), 3, 2, 9);
            r++;

            name = Resources.GIDS_numOverloads;
            // Overload count and duration use different placeholders, "---" and "--:--:--", when
            // there is no run time.
            value = (this.Record.RunTimeSeconds == 0) ? "---" : $"{Record.OverloadCount}";
            AddSummaryRow(ws, r, c, name, value);
            r++;

            name = $"{Resources.GIDS_overloadDuration}";
            value = Record.RunTimeSeconds != 0 ? TaldeFen.GetFormattedDuration(Record.OverloadDuration) ?? "" : "--:--:--";
            AddSummaryRow(ws, r, c, name, value);
            r++;

            name = string.Empty;

            string weighting1 = $"{SpartanWeighting.A}";
            string weighting2 = $"{SpartanWeighting.C}";
            string weighting3 = $"{SpartanWeighting.Z}";
            // This row has an empty name and the A, C and Z weighting labels as its value columns,
            // forming the column headings for the three broadband rows below.
            AddSummaryRow(ws, r, c, name, weighting1, weighting2, weighting3);
            ws.Row(r).Style.Font.SetBold().Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
            r++;
     
            name = $"{Resources.GIDS_underRangePeak} (dB)";
            // Array positions 0, 1 and 2 land under the A, C and Z headings written above, so the
            // arrays must keep that order.
            value = this.Record.FormatValue(BroadbandUnderRangePeak[0], 1) ?? "";
            weighting1 = this.Record.FormatValue(BroadbandUnderRangePeak[1], 1) ?? "";
            weighting2 = this.Record.FormatValue(BroadbandUnderRangePeak[2], 1) ?? "";
            AddSummaryRow(ws, r, c, name, value, weighting1, weighting2);
            r++;
            name = $"{Resources.GIDS_underRangeLimit} (dB)";
            value = this.Record.FormatValue(BroadbandUnderRangeRms[0], 1) ?? "";
            weighting1 = this.Record.FormatValue(BroadbandUnderRangeRms[1], 1) ?? "";
            weighting2 = this.Record.FormatValue(BroadbandUnderRangeRms[2], 1) ?? "";
            AddSummaryRow(ws, r, c, name, value, weighting1, weighting2);
            r++;        
            name = $"{Resources.GIDS_noiseFloor} (dB)";
            value = this.Record.FormatValue(BroadbandNoiseFloor[0], 1) ?? "";
            weighting1 = this.Record.FormatValue(BroadbandNoiseFloor[1], 1) ?? "";
            weighting2 = this.Record.FormatValue(BroadbandNoiseFloor[2], 1) ?? "";
            AddSummaryRow(ws, r, c, name, value, weighting1, weighting2);
            r++;
        }
        catch (Exception e)
        {
            // The formatted exception text is discarded. Rows written before the failure stay on
            // the sheet, and `r` points past them.
            e.ToFullExceptionString();
        }
        return r;
    }
    public override int AddVirtualDosimetersSection(IXLWorksheet ws, int r, int c, string heading = "")
    {
        // The Count check guards the index. Without the Dose flag on the first option, nothing is
        // written — not even the heading — and `r` comes back unchanged.
        if ( this.Record.Options.Count > 0 && ((SpartanOption) Record.Options[0]).HasFlag(SpartanOption.Dose))
        {
            r = base.AddVirtualDosimetersSection(ws, r, c, heading);
        }
        return r;
    }
    public override int AddAnyDataSection(IXLWorksheet ws, int r, int c, string heading = "")
    {
        if (!string.IsNullOrEmpty(heading))
        {
            AddSectionHeadingRow(ws, r, c, heading, SpartanConstants.SpreadsheetDefaultLastColumn);
            r++;
        }
        try
        {
            // The extra increment leaves a blank row after the data.
            r = AddAnyData(ws, r, c);
            r++;
        }
        catch (Exception e)
        {
            e.ToFullExceptionString();
        }
        return r;
    }
    private int AddCalCheckHistorySection(IXLWorksheet ws, int r, int c)
    {
        // The null-conditional makes a missing record take this early return as well.
        if (Record?.CalCheckHistory.data == null || Record.CalCheckHistory.fStdLevel == null)
        {
            return r;
        }
        // With no dated entry there is nothing to list, so even the heading is skipped.
        if (!Record.CalCheckHistory.data.Any(entry => entry.CalibrationDate != 0))
        {
            return r;
        }
        try
        {
            IList<string[]> data = new List<string[]>();
            // The list is filled by the table builder on the next line. Clearing it first keeps
            // offsets from an earlier call from restyling cells in this section.
            DateTimeFormattedCells.Clear();
            var calCheckHistoryTable = BuildCalCheckHistoryDataTable();
            string calCheckHistoryTitle = Resources.GIDS_calibrationCheckHistory;
            // The heading is anchored at column 1 rather than `c`.
            AddSectionHeadingRow(ws, r, 1, calCheckHistoryTitle, SpartanConstants.SpreadsheetDefaultLastColumn);
            r++;
            // The column names are wrapped as a single string array so InsertData lays them across
            // one row. The DataTable insert below writes only the data rows.
            data.Add(calCheckHistoryTable.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToArray());
            var headingRange = ws.Cell(r, c).InsertData(data);
            ws.Row(r).Style.Font.Bold = true;
            // Header cells from `c + 1` onward are right-aligned, while the first heading keeps
            // its default alignment.
            ws.Range(r, c + 1, r, headingRange.LastColumn().ColumnNumber()).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            var rangeStartRow = r + 1;
            var rangeStartColumn = c;
            var dataRange = ws.Cell(rangeStartRow, rangeStartColumn).InsertData(calCheckHistoryTable);
            var lastRow = dataRange.LastRow().RowNumber();
            var lastColumn = dataRange.LastColumn().ColumnNumber();
            foreach (var cell in DateTimeFormattedCells)
            {
                // The offsets are zero-based within the data range. For example, the date of the
                // first kept row lands at (rangeStartRow, c + 1).
                ws.Cell(rangeStartRow + cell.NumRow, rangeStartColumn + cell.NumColumn).Style.DateFormat.Format = PreferredDateTimeFormat;
            }
            // The state text is the sixth table column, so it sits at `c + 5`.
            var unstableColumn = c + 5;
            // The `$` fixes the column while the row stays relative, so each cell tests its own
            // row. SEARCH is case-insensitive and also matches combined texts such as the unstable
            // text followed by an overload text.
            var unstableCondition = $"=ISNUMBER(SEARCH(\"{Resources.GIDS_Unstable}\", ${ws.Column(unstableColumn).ColumnLetter()}{rangeStartRow}))";
            ws.Range(rangeStartRow, unstableColumn, lastRow, unstableColumn)
                .AddConditionalFormat()
                .WhenIsTrue(unstableCondition)
                .Fill.SetBackgroundColor(XLColor.CarrotOrange);
            // Columns from `c + 2` to the end hold the three float level columns and the band
            // values, and all of them get the float number format.
            var numericColumn = c + 2;
            ws.Range(rangeStartRow, numericColumn, lastRow, lastColumn).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            ws.Range(rangeStartRow, numericColumn, lastRow, lastColumn).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.eFormatTypeFloat, false);

            // No blank row is added after the table.
            r = lastRow + 1;
        }
        catch (Exception e)
        {
            e.ToFullExceptionString();
        }
        return r;
    }
    /// <summary>
    /// Builds one header array of six fixed labels plus one label per third-octave band, in the
    /// same order as the DataTable columns.
    /// </summary>
    private IList<string[]> BuildCalCheckHistoryHeadings()
    {
        IList<string[]> data = new List<string[]>();
        var header = new string[LDConstants.ThirdOctaveBins + 6];
        var headerColumn = 0;
        header[headerColumn++] = "Preamp";
        header[headerColumn++] = Resources.GIDS_date;
        header[headerColumn++] = CalCheckMeasuredDbHeading;
        header[headerColumn++] = CalCheckReferenceDbHeading;
        header[headerColumn++] = CalCheckDifferenceHeading;
        header[headerColumn++] = CalCheckStateHeading;

        for (var bandIndex = 0; bandIndex < LDConstants.ThirdOctaveBins; bandIndex++)
        {
            header[headerColumn++] = SlmConstants.GetObaFrequencyLabel(ObaBandwidth.ThirdOctave, bandIndex);
        }
        data.Add(header);
        return data;
    }
    /// <summary>
    /// The table has six fixed columns followed by one float column per third-octave band. The
    /// DateTime-typed date column gives Excel a real date value that the caller later formats.
    /// </summary>
    private DataTable BuildCalCheckHistoryDataTable()
    {
        var table = new DataTable();
        table.Columns.Add("Preamp", typeof(string));
        table.Columns.Add(Resources.GIDS_date, typeof(DateTime));
        table.Columns.Add(CalCheckMeasuredDbHeading, typeof(float));
        table.Columns.Add(CalCheckReferenceDbHeading, typeof(float));
        table.Columns.Add(CalCheckDifferenceHeading, typeof(float));
        table.Columns.Add(CalCheckStateHeading, typeof(string));

        for (var bandIndex = 0; bandIndex < LDConstants.ThirdOctaveBins; bandIndex++)
        {
            table.Columns.Add(SlmConstants.GetObaFrequencyLabel(ObaBandwidth.ThirdOctave, bandIndex), typeof(float));
        }
        var rowIndex = 0;
        // Only the first `CalCheckHistorySnapshotCount` entries are read even if `data` is longer.
        // `fStdLevel` and `flags` are indexed with the same `i`, so they must be at least that
        // long.
        var calibrationDataRowCount = Math.Min(Record.CalCheckHistory.data.Length, SpartanConstants.CalCheckHistorySnapshotCount);
        for (var i = 0; i < calibrationDataRowCount; i++)
        {
            var row = Record.CalCheckHistory.data[i];
            var measuredDb = Record.CalCheckHistory.fStdLevel[i];
            var flags = Record.CalCheckHistory.flags[i];
            // Undated entries are skipped before `rowIndex` advances. This keeps `rowIndex` equal
            // to the row's position in the inserted range, which is what the date-cell offsets
            // rely on.
            if (row.CalibrationDate <= 0)
            {
                continue;
            }
            DataRow newRow = table.NewRow();
            rowIndex++;
            float difference = row.CalibrationScale;
            float referenceDb = 0;
            // A scale with magnitude above 1000 is treated as invalid, and its reference stays 0.
            // Otherwise the reference is scale minus measured; for example, 94.0 − 93.7 gives
            // about 0.3.
            if (Math.Abs(difference) > 1000)
            {
                difference = LDConstants.InvalidVal;
            }
            else
            {
                referenceDb = difference - measuredDb;
            }
            var columnIndex = 0;
            newRow[columnIndex++] = SlmLegacy.GetPreampName(Record.MeterType, row.PreampType, false);
            newRow[columnIndex] = TaldeFen.GetUnixTimeAsDateTime(row.CalibrationDate, 0);
            DateTimeFormattedCells.Add(new CellReference(columnIndex++, rowIndex - 1));
            newRow[columnIndex++] = difference;
            newRow[columnIndex++] = measuredDb;
            newRow[columnIndex++] = referenceDb;
            newRow[columnIndex++] = FormatCalCheckState(flags);

            // Only full-octave or third-octave bin counts are copied. Any other count leaves every
            // band column empty (DBNull).
            var binCount = row.Bins;
            if ((LDConstants.FullOctaveBins == binCount) || (LDConstants.ThirdOctaveBins == binCount))
            {
                for (var bin = 0; bin < binCount; bin++)
                {
                    var measuredSpectrum = row.SpectralData[bin];
                    if (LDConstants.FullOctaveBins == binCount)
                    {
                        // expand each octave band onto the third-octave grid.
                        newRow[columnIndex++] = 0f;
                        newRow[columnIndex++] = measuredSpectrum;
                        newRow[columnIndex++] = 0f;
                    }
                    else
                    {
                        newRow[columnIndex++] = measuredSpectrum;
                    }
                }
            }
            table.Rows.Add(newRow);
        }
        return table;
    }
    private static string FormatCalCheckState(uint flags)
    {
        // The exact `Complete` value reads as stable. Otherwise each of the Unstable, UnderRange
        // and Overload flags that is set adds its text, joined with ", ". If none is set, the
        // result is stable again.
        var state = (CalCheckState) flags;
        if (state == CalCheckState.Complete)
        {
            return Resources.GIDS_stable;
        }
        var stateParts = new List<string>();
        if (state.HasFlag(CalCheckState.Unstable))
        {
            stateParts.Add(Resources.GIDS_Unstable);
        }
        if (state.HasFlag(CalCheckState.UnderRange))
        {
            stateParts.Add(CalCheckUnderRangeText);
        }
        if (state.HasFlag(CalCheckState.Overload))
        {
            stateParts.Add(Resources.GIDS_overload);
        }
        return stateParts.Count > 0 ? string.Join(", ", stateParts) : Resources.GIDS_stable;
    }

    /// <summary>
    /// Writes the exceedance count section heading, header row, and level/peak exceedance rows.
    /// </summary>
    /// <param name="ws">Worksheet to update</param>
    /// <param name="r">Starting row</param>
    /// <param name="c">Starting column</param>
    /// <param name="heading">Optional headline to write above header columns (default: empty)</param>
    /// <returns>Next free row index after writing.</returns>    
    public override int AddExceedanceSection(IXLWorksheet ws, int r, int c, string heading = "")
    {
        if (!string.IsNullOrEmpty(heading))
        {
            AddSectionHeadingRow(ws, r, c, heading, SpartanConstants.SpreadsheetDefaultLastColumn);
            r++;
        }
        try
        {
            var name = $"";
            var value = Resources.GIDS_exceedanceCounts;
            var units = Resources.GIDS_Duration;
            AddSummaryRow(ws, r, c, name, value, units);
            // Merging columns 3 and 4 makes the duration heading span both the duration value and
            // its "s" unit column.
            ws.Range(r, 3, r, 4).Merge();
            ws.Row(r).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center).Font.SetBold();
            r++;
            var startingRow = r;
            var freqWeight = Record.FreqWeighting;
            var timeWeight = (int) Record.TimeWeighting;
            var peakWeight = (int) Record.PeakWeighting;
            var levelDetect = "";
            // Level rows use the frequency and time weightings with an empty detector suffix. The
            // peak rows below rebuild the string with the peak weighting, −1 for the time
            // weighting, and "pk".
            var lString = SlmLegacy.MakeLWeightDetectorString((int)freqWeight, timeWeight, levelDetect);
            // `F1` gives one decimal, so a threshold of 85 shows as "85.0 dB".
            name = $"{lString} > {Record.SPL1:F1} dB";
            // Entries 0 and 1 belong to the SPL1 and SPL2 thresholds, and entries 2 to 4 to Peak1
            // through Peak3. The indices must stay in step with the labels.
            value = (Record.RunTimeSeconds == 0) ? "---" : $"{this.Record.ExcdData.excd[0].count}";
            units = (Record.RunTimeSeconds == 0) ? "---" : $"{this.Record.ExcdData.excd[0].duration}";
            AddSummaryRow(ws, r, c, name, value, units, "s");
            r++;
            name = $"{lString} > {Record.SPL2:F1} dB";
            value = (Record.RunTimeSeconds == 0) ? "---" : $"{this.Record.ExcdData.excd[1].count}";
            units = (Record.RunTimeSeconds == 0) ? "---" : $"{this.Record.ExcdData.excd[1].duration}";
            AddSummaryRow(ws, r, c, name, value, units, "s");
            r++;
            levelDetect = "pk";
            lString = SlmLegacy.MakeLWeightDetectorString(peakWeight, -1, levelDetect);
            name = $"{lString} > {Record.Peak1:F1} dB";
            value = (Record.RunTimeSeconds == 0) ? "---" : $"{this.Record.ExcdData.excd[2].count}";
            units = (Record.RunTimeSeconds == 0) ? "---" : $"{this.Record.ExcdData.excd[2].duration}";
            AddSummaryRow(ws, r, c, name, value, units, "s");
            r++;
            name = $"{lString} > {Record.Peak2:F1} dB";
            value = (Record.RunTimeSeconds == 0) ? "---" : $"{this.Record.ExcdData.excd[3].count}";
            units = (Record.RunTimeSeconds == 0) ? "---" : $"{this.Record.ExcdData.excd[3].duration}";
            AddSummaryRow(ws, r, c, name, value, units, "s");
            r++;
            name = $"{lString} > {Record.Peak3:F1} dB";
            value = (Record.RunTimeSeconds == 0) ? "---" : $"{this.Record.ExcdData.excd[4].count}";
            units = (Record.RunTimeSeconds == 0) ? "---" : $"{this.Record.ExcdData.excd[4].duration}";
            AddSummaryRow(ws, r, c, name, value, units, "s");
            r++;
            // At this point `r` is already one row past the last data row, so these ranges also
            // style the blank row that follows.
            ws.Range(startingRow, 2, r, 2).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F0, false);
            ws.Range(startingRow, 2, r, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            ws.Range(startingRow, 4, r, 4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            r++;
        }
        catch (Exception e)
        {
            e.ToFullExceptionString();
        }
        return r;
    }
}
