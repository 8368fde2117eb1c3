/*
 * Builds the time-history part of an Excel export from a record's time-history entries.
 * BuildTimeHistoryDataTable defines the columns and records their 1-based positions in shared
 * fields (TmsColumn, OverloadColumn, InvalidColumn, MarkersColumn, BandColumn,
 * NoDecimalFormatColumn, DateTimeColumns, BroadbandUnderRangeFormat), which
 * BuildTimeHistoryDataRecord and the formatting code then read. SetupTimeHistoryForSax adds one
 * worksheet per balanced chunk of records, each holding only a header row. WriteTimeHistoryViaSax
 * then opens the saved file, looks those sheets up by the same names, and streams each one into a
 * new part with its data rows appended. The two methods must therefore agree on sheet naming and
 * on GetBalancedRowsPerSheet.
 */
using System;
using System.Collections.Generic;
using System.Data;

using System.Globalization;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.PrileNix.Interface;
using BrireTo.SDK.MimeMex.Properties;

namespace BrireTo.SDK.PrileNix;

public partial class Mx21XlsxExport : SpartanXlsxExport, IMx21XlsxExport
{
    /// <summary>
    /// Writes a section heading at row r, then one summary row per marker labelled "marker N" with
    /// N counting from 1, and returns the next free row. For example, with r = 10 and three
    /// markers, the heading goes on row 10, the markers on rows 11 to 13, and 14 is returned.
    /// </summary>
    public int AddMarkersSettingsSection(IXLWorksheet ws, int r, int c)
    {
        string headerName = Resources.GIDS_marker;
        AddSectionHeadingRow(ws, r, 1, headerName, SpartanConstants.SpreadsheetDefaultLastColumn);
        ++r;

        try
        {
            for (int i = 0; i < Record.Markers.Length; i++)
            {
                headerName = string.Format("{0} {1}", Resources.GIDS_marker, i + 1);
                var markerString = Record.Markers[i];
                AddSummaryRow(ws, r, c, headerName, markerString, "", "", "", "", "", "", "", "", "");
                ++r;
            }
        }
        catch (Exception e)
        {
            // The exception is turned into a string and the loop ends, but rows already written
            // stay and r still counts them.
            e.ToFullExceptionString();
        }

        return r;
    }

    /// <summary>
    /// Every column index stored here is data.Columns.Count read right after an Add, so it is
    /// 1-based and matches worksheet column numbers. For example, the record-type column is 1 and
    /// the date column is 2.
    /// </summary>
    public override DataTable BuildTimeHistoryDataTable()
    {
        DataTable data = new DataTable();

        var columnNameFromStoreName = AddPadding(Resources.GIDS_recordType, 2);
        data.Columns.Add(columnNameFromStoreName, typeof(string));
        NoDecimalFormatColumn.Add(data.Columns.Count);

        columnNameFromStoreName = AddPadding(Resources.GIDS_dateTime, 14);
        data.Columns.Add(columnNameFromStoreName, typeof(DateTime));
        DateTimeColumns.Add(data.Columns.Count);

        var metricMeta = Record.MetricMetaMapping;
        if (metricMeta is not null && metricMeta.Count > 0)
        {
            // These counters give a band's position within one octave set. They are shared by the
            // eq, min and max variants of each bandwidth and wrap to 0 after a full set.
            int numFullBins = 0;
            int numThirdBins = 0;

            // Columns are added in metric Column order, which is the same order the row builder
            // uses to fill them.
            foreach (var m in metricMeta.OrderBy(m => m.Column))
            {
                bool isFullBins = m.Id == MetricId.FullOba || m.Id == MetricId.FullObaMin ||
                                  m.Id == MetricId.FullObaMax;
                bool isThirdBins = m.Id == MetricId.ThirdOba || m.Id == MetricId.ThirdObaMin ||
                                   m.Id == MetricId.ThirdObaMax;
                string metricName = m.Header;

                // Only octave-band metrics get a frequency label. A non-empty label is what
                // triggers the renaming below.
                string thirdOctaveFreq = isFullBins
                    ? SlmConstants.GetObaFrequencyLabel(ObaBandwidth.FullOctave, numFullBins)
                    : isThirdBins
                        ? SlmConstants.GetObaFrequencyLabel(ObaBandwidth.ThirdOctave, numThirdBins)
                        : string.Empty;

                if (!string.IsNullOrEmpty(thirdOctaveFreq))
                {
                    // The header becomes "1/1" or "1/3", then a detector string, then the band
                    // frequency. Max and min use the time weighting, while eq passes -1 in its
                    // place.
                    var weighting = (int)Record.MeasSettings.OBAFreqWeight;
                    var time = (int)Record.MeasSettings.OBATimeWeight;
                    string fmt = "L{0}{1}";
                    switch (m.Id)
                    {
                        case MetricId.FullObaMax:
                            var maxHold = SlmLegacy.MakeLWeightDetectorString(weighting, time, "max", fmt);
                            metricName = string.Format("{0} {1} {2}", "1/1", maxHold, thirdOctaveFreq);
                            break;
                        case MetricId.FullObaMin:
                            var minHold = SlmLegacy.MakeLWeightDetectorString(weighting, time, "min", fmt);
                            metricName = string.Format("{0} {1} {2}", "1/1", minHold, thirdOctaveFreq);
                            break;
                        case MetricId.FullOba:
                            var eq = SlmLegacy.MakeLWeightDetectorString(weighting, -1, "eq", fmt);
                            metricName = string.Format("{0} {1} {2}", "1/1", eq, thirdOctaveFreq);
                            break;
                        case MetricId.ThirdObaMax:
                            var maxHoldThird = SlmLegacy.MakeLWeightDetectorString(weighting, time, "max", fmt);
                            metricName = string.Format("{0} {1} {2}", "1/3", maxHoldThird, thirdOctaveFreq);
                            break;
                        case MetricId.ThirdObaMin:
                            var minHoldThird = SlmLegacy.MakeLWeightDetectorString(weighting, time, "min", fmt);
                            metricName = string.Format("{0} {1} {2}", "1/3", minHoldThird, thirdOctaveFreq);
                            break;
                        case MetricId.ThirdOba:
                            var eqThird = SlmLegacy.MakeLWeightDetectorString(weighting, -1, "eq", fmt);
                            metricName = string.Format("{0} {1} {2}", "1/3", eqThird, thirdOctaveFreq);
                            break;
                    }
                }

                // The column takes its type from the metric's DataType, so numeric and special
                // values land in columns of the right type.
                data.Columns.Add(metricName, m.DataType);

                // Records where the TMS, overload and invalid columns sit, and marks some columns
                // for no-decimal formatting. USBState and PrimaryIndex get no special handling.
                switch (m.Id)
                {
                    case MetricId.Tms:
                        TmsColumn = data.Columns.Count;
                        NoDecimalFormatColumn.Add(TmsColumn);
                        break;
                    case MetricId.Overload:
                        OverloadColumn = data.Columns.Count;
                        NoDecimalFormatColumn.Add(OverloadColumn);
                        break;
                    case MetricId.InvalidMask:
                        InvalidColumn = data.Columns.Count;
                        NoDecimalFormatColumn.Add(InvalidColumn);
                        break;
                    case MetricId.BatteryLife:
                        NoDecimalFormatColumn.Add(data.Columns.Count);
                        break;
                    case MetricId.USBState:
                        break;
                    case MetricId.PrimaryIndex:
                        break;
                }

                if (isFullBins)
                {
                    // The band index is used before it is incremented, so the first band of a set
                    // is bin 0.
                    AddObaConditionalFormat(ObaBandwidth.FullOctave, data.Columns.Count, numFullBins);
                    ++numFullBins;
                }
                if (isThirdBins)
                {
                    AddObaConditionalFormat(ObaBandwidth.ThirdOctave, data.Columns.Count, numThirdBins);
                    ++numThirdBins;
                }

                // Wrapping lets each later group restart at the lowest band. For example, three
                // groups of full-octave columns each get labels from bin 0 up to FullOctaveBins -
                // 1.
                if (numFullBins >= LDConstants.FullOctaveBins)
                    numFullBins = 0;
                if (numThirdBins >= LDConstants.ThirdOctaveBins)
                    numThirdBins = 0;

                // Only non-band metrics can get an under-range format. A null result means the
                // metric has none.
                if (!isFullBins && !isThirdBins)
                {
                    var condFmt = AddTimeHistoryConditionalFormat(m.Id, data.Columns.Count);
                    if (condFmt is not null)
                    {
                        BroadbandUnderRangeFormat.Add(condFmt);
                    }
                }
            }
        }

        // The markers and band columns always come last, after every metric column, so BandColumn
        // is the table's final column.
        columnNameFromStoreName = AddPadding(Resources.GIDS_markers, 4);
        data.Columns.Add(columnNameFromStoreName, typeof(string));
        MarkersColumn = data.Columns.Count;

        columnNameFromStoreName = AddPadding(Resources.GIDS_Band, 4);
        data.Columns.Add(columnNameFromStoreName, typeof(string));
        BandColumn = data.Columns.Count;

        return data;
    }

    /// <summary>
    /// Fills one DataRow from an entry and returns BandColumn. The marker text is chosen in
    /// priority order: START, then STOP, then PAUSED, then empty.
    /// </summary>
    public override int BuildTimeHistoryDataRecord(DataRow row, TimeHistoryEntry_t entry)
    {
        string markerString;
        if (entry.Flags.HasFlag(TimeHistoryFlags.START))
        {
            markerString = Resources.GIDS_START;
        }
        else if (entry.Flags.HasFlag(TimeHistoryFlags.STOP))
        {
            markerString = Resources.GIDS_stop1;
        }
        else if (entry.Flags.HasFlag(TimeHistoryFlags.PAUSED))
        {
            markerString = Resources.GIDS_pause;
        }
        else
        {
            markerString = string.Empty;
        }

        int col = 0;
        // Column 0 is the record-type column.
        row[col++] = markerString;

        try
        {
            // Show the date only for non-empty records.
            if (entry.X21MetricsList.Count + entry.X21SpecialList.Count > 0)
            {
                // Timestamp is a count of seconds added to LDConstants.Epoch. Entries with no
                // values keep the date cell empty.
                DateTime entryDate = LDConstants.Epoch.AddSeconds(entry.Timestamp);
                row[col++] = entryDate;
            }

            // Metric cells are filled only when the entry has more values than the TMS baseline.
            // For example, with TMS enabled an entry with two values gets a date but no metric
            // cells.
            int nTms = Record.TmsEnabled ? 2 : 1;
            if ((entry.X21MetricsList.Count + entry.X21SpecialList.Count) > nTms)
            {
                foreach (var m in Record.MetricMetaMapping.OrderBy(m => m.Column))
                {
                    // Numeric types are read from the metrics list and other types from the
                    // special list, both at MetricListIndex. If that index is out of range, the
                    // cell keeps its DBNull default.
                    if (m.DataType.IsNumericHash() && entry.X21MetricsList.Count > m.MetricListIndex)
                    {
                        // Placement uses m.Column directly as the 0-based DataRow index, while col
                        // only counts the loop.
                        row[(int)m.Column] = entry.X21MetricsList[m.MetricListIndex];
                    }
                    else if (!m.DataType.IsNumericHash() && entry.X21SpecialList.Count > m.MetricListIndex)
                    {
                        row[(int)m.Column] = entry.X21SpecialList[m.MetricListIndex];
                    }

                    ++col;
                }
            }
        }
        catch (Exception e)
        {
            e.ToFullExceptionString();
        }

        // BandColumn is 1-based, so subtracting 1 gives its DataRow index. For example, with 10
        // columns this writes row[9] and returns 10.
        col = BandColumn - 1;

        // The back-erase flag is written into the band column. The markers column is not written
        // here.
        markerString = entry.Flags.HasFlag(TimeHistoryFlags.BACK_ERASE) ? Resources.GIDS_backErase : string.Empty;
        row[col++] = markerString;

        return col;
    }

    /// <summary>
    /// Makes a single-column format whose ValOne threshold comes from BroadbandUnderRangePeak or
    /// BroadbandUnderRangeRms. The three case groups use index 0, 1 and 2. Any other metric returns
    /// null.
    /// </summary>
    private LDConditionalFormat? AddTimeHistoryConditionalFormat(MetricId id, int col,
        FormatType fmt = FormatType.UnderRange)
    {
        var format = new LDConditionalFormat
        {
            ColFirst = col,
            ColLast = col,
            fmtId = fmt
        };

        switch (id)
        {
            case MetricId.AWeightingSEL:
            case MetricId.CWeightingSEL:
            case MetricId.Score60LPeak:
            case MetricId.AWeightingPeak:
            case MetricId.RawPeakDb:
            case MetricId.CWeightingPeak:
            case MetricId.ZWeightingSEL:
            case MetricId.ZWeightingPeak:
                // Only ZWeightingPeak takes the peak threshold here. Every other id in this group
                // takes the RMS one.
                format.ValOne = id == MetricId.ZWeightingPeak? BroadbandUnderRangePeak[0] : BroadbandUnderRangeRms[0];
                break;

            case MetricId.ZWeightingLAeq:
            case MetricId.AWeightingLAeq:
            case MetricId.Score60LEq:
            case MetricId.OBA25Hz:
            case MetricId.OBA31Hz:
            case MetricId.OBA40Hz:
            case MetricId.OBA50Hz:
            case MetricId.OBA63Hz:
                // In this group, AWeightingLAeq is the one id that reads the peak array.
                format.ValOne = (id == MetricId.AWeightingLAeq)? BroadbandUnderRangePeak[1] : BroadbandUnderRangeRms[1];
                break;

            case MetricId.ZWeightingLpk:
            case MetricId.Score62PeakDb:
            case MetricId.OBA125Hz:
            case MetricId.OBA160Hz:
            case MetricId.OBA200Hz:
            case MetricId.OBA250Hz:
            case MetricId.OBA315Hz:
            case MetricId.OBA400Hz:
                // In this group, ZWeightingLpk is the one id that reads the peak array.
                format.ValOne = (id == MetricId.ZWeightingLpk)? BroadbandUnderRangePeak[2] : BroadbandUnderRangeRms[2];
                break;

            default:
                format = null;
                break;
        }

        return format;
    }

    /// <summary>
    /// Clears OverloadRows and DateTimeColumns first, because BuildTimeHistoryDataTable adds to
    /// DateTimeColumns again. Returns a table with columns only; if an exception occurs before the
    /// table is built, it returns null.
    /// </summary>
    public override DataTable SetupTimeHistoryForSax(XLWorkbook wb, ExportTab tab = ExportTab.TimeHistory)
    {
        DataTable? data = null;
        OverloadRows.Clear();
        DateTimeColumns.Clear();

        try
        {
            IList<string[]> csvData = new List<string[]>();
            data = BuildTimeHistoryDataTable();
            int numRecs = Record.TimeHistory.Count;
            int numRecsLeft = numRecs;
            // Returns the rows per sheet and the number of sheets for this record count and column
            // width.
            var (targetRowsPerSheet, numWs) = GetBalancedRowsPerSheet(numRecs, data.Columns.Count);

            for (int n = 0; n < numWs; n++)
            {
                // Every sheet takes a full chunk except the last, which takes what is left. For
                // example, 250 records at 100 per sheet split as 100, 100 and 50.
                int numRec = (numRecsLeft < targetRowsPerSheet) ? numRecsLeft : targetRowsPerSheet;
                numRecsLeft -= numRec;
                // A sheet number is added to the name only when there is more than one sheet.
                string wbName = (numWs > 1)
                    ? $"{Resources.GIDS_TIME_HISTORY} {n + 1}"
                    : Resources.GIDS_TIME_HISTORY;

                // Clearing leaves the column-name array as the only row, so each sheet gets just
                // one header row.
                csvData.Clear();
                var ws = wb.Worksheets.Add(LimitWorksheetNameLength(wbName));
                csvData.Add(data.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToArray());

                var rng = ws.Cell(1, 1).InsertData(csvData);
                // Column widths are fitted to row 1 alone, which is the header.
                ws.Columns().AdjustToContents(1, 1);
                var right = rng.LastColumn().ColumnNumber();
            }
        }
        catch (Exception e)
        {
            e.ToFullExceptionString();
        }

        return data;
    }

    /// <summary>
    /// Rewrites each time-history sheet in the file with its data rows. While it writes, the
    /// culture is forced to "en" when the export is localized; the finally block puts it back. Any
    /// exception is rethrown.
    /// </summary>
    public override void WriteTimeHistoryViaSax(DataTable dt, string filename)
    {
        var savedLocale = string.Empty;
        bool isLocalized = IsLocalized;
        var thName = Resources.GIDS_TIME_HISTORY ?? "";

        try
        {
            if (isLocalized)
            {
                // Only the two-letter language code is kept, and that code is all that gets
                // restored later.
                savedLocale = CultureInfo.CurrentCulture.TwoLetterISOLanguageName.ToLower();
                LDCore.SetDefaultCulture(new CultureInfo("en"));
            }

            using (var spreadSheet = SpreadsheetDocument.Open(filename,true))
            {
                int numRecs = Record.TimeHistory.Count;
                int numRecsLeft = numRecs;
                var (targetRowsPerSheet, numWs) = GetBalancedRowsPerSheet(numRecs, dt.Columns.Count);

                int n = 0;
                // StartTime is set from the record's start seconds before any rows are written.
                StartTime = LDConstants.Epoch.AddSeconds(Record.StartTimeSeconds);

                for (int i = 0; i < numWs; i++)
                {
                    // Uses the same split as SetupTimeHistoryForSax, so each sheet gets the same
                    // number of records it was created for.
                    int recsInSheet = numRecsLeft < targetRowsPerSheet ? numRecsLeft : targetRowsPerSheet;
                    numRecsLeft -= recsInSheet;

                    var sheetName = LimitWorksheetNameLength((numWs <= 1) ? thName : $"{thName} {i + 1}");
                    var wbPart = spreadSheet.WorkbookPart;
                    // The original part is read while the copy is written to a fresh part. The
                    // workbook is then pointed at the copy.
                    WorksheetPart worksheetPart = GetWorksheetPart(wbPart, sheetName); // get worksheet part
                    WorksheetPart newWorksheetPart = wbPart.AddNewPart<WorksheetPart>();

                    // retain the relationId for this worksheet
                    string originalPartId = wbPart.GetIdOfPart(worksheetPart);
                    string newPartId = wbPart.GetIdOfPart(newWorksheetPart);

                    using (OpenXmlReader reader = OpenXmlReader.Create(worksheetPart))
                    {
                        using (OpenXmlWriter writer = OpenXmlWriter.Create(newWorksheetPart))
                        { // create writer for the new worksheet part
                            // Every element outside SheetData is copied unchanged, start tags and
                            // end tags alike.
                            while (reader.Read()) // read all parts of the original worksheet
                            {
                                if (reader.ElementType == typeof(SheetData)) // verify reader holds sheet data
                                {
                                    // The reader's SheetData end tag is skipped, because SheetData
                                    // is closed explicitly below.
                                    if (!reader.IsEndElement) // is this the root element
                                    {
                                        SheetData sData = new SheetData();
                                        writer.WriteStartElement(sData);

                                        // The do-loop copies elements until the first Row end tag,
                                        // which it does not write itself. Only the header row that
                                        // SetupTimeHistoryForSax inserted is copied this way.
                                        reader.Read(); // move past the sheet data start tag
                                        do // copy the existing rows
                                        {
                                            if (reader.IsStartElement)
                                            {
                                                writer.WriteStartElement(reader);
                                                // Leaf text elements such as cell values need their
                                                // text written separately from their start tag.
                                                if (reader.ElementType.IsSubclassOf(typeof(OpenXmlLeafTextElement)))
                                                    writer.WriteString(reader.GetText());
                                            }
                                            else if (reader.IsEndElement)
                                                writer.WriteEndElement();

                                            reader.Read();
                                        } while (!(reader.ElementType == typeof(Row) && reader.IsEndElement));

                                        // Closes the Row whose end tag the loop stopped on.
                                        writer.WriteEndElement();  // end SheetData tag

                                        // Appends this sheet's slice of records, starting at n
                                        // with a length of recsInSheet. Advancing n makes the next
                                        // sheet continue where this one stopped.
                                        WriteRowsViaSax(writer, dt, Record.GetTimeHistoryRecordsX21(n, recsInSheet));
                                        n += recsInSheet;

                                        // Closes the SheetData opened above. The Worksheet end tag
                                        // is written later by the copy branch.
                                        writer.WriteEndElement(); // end Worksheet tag
                                    }
                                }
                                else
                                {
                                    if (reader.IsStartElement)
                                    {
                                        writer.WriteStartElement(reader);
                                        if (reader.ElementType.IsSubclassOf(typeof(OpenXmlLeafTextElement)))
                                            writer.WriteString(reader.GetText());
                                    }
                                    else if (reader.IsEndElement)
                                        writer.WriteEndElement();
                                }
                            }
                        }
                    }

                    // get sheet with the original partId and relaceit with the new one
                    var thisSheet = wbPart.Workbook.Descendants<Sheet>()
                        .First(s => s.Id.Value.Equals(originalPartId));
                    // Pointing the existing Sheet entry at the new part keeps the sheet's name and
                    // position. Deleting the old part afterwards drops the stale copy.
                    thisSheet.Id.Value = newPartId;

                    // delete the original part
                    wbPart.DeletePart(worksheetPart);
                }
            }
        }
        catch (Exception e)
        {
            e.ToFullExceptionString();
            // The exception is rethrown so callers see the failure. The culture is still restored
            // in finally.
            throw;
        }
        finally
        {
            if (isLocalized)
            {
                // Restores the culture from the saved two-letter language code.
                LDCore.SetDefaultCulture(new CultureInfo(savedLocale));
            }
        }
    }
}
