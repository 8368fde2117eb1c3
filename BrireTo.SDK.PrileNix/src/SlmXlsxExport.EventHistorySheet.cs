/*
 * Builds the event-history worksheet of an export, one numbered row per non-null event, and styles
 * it with number formats and conditional formats. CreateEventHistorySheet clears the per-sheet
 * format lists and fills a DataTable. It writes a header row and the data, then applies formats
 * using column positions set during row building: hideColumn, the overload columns and the
 * under-range lists. When marine-mammal event extraction is active,
 * MarineMammalsEventWorksheetFormulas adds a summary block below the table. It also copies the
 * computed statistics back into Record.MarineMammalsSummary.
 */
using ClosedXML.Excel;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.PrileNix.Base;
using BrireTo.SDK.PrileNix.Interface;
using BrireTo.SDK.MimeMex.Properties;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using static BrireTo.SDK.LorvaDex.Core.SlmConstants;

namespace BrireTo.SDK.PrileNix
{
    public partial class SlmXlsxExport : XlsxExportBase<ISlmRecord>, ISlmXlsxExport
    {
        /// <summary>
        /// Adds the event sheet to the workbook and fills it. Row building must finish before any
        /// formatting, because BuildEventHistoryDataRecord reports column positions through
        /// hideColumn and the shared format lists that the later steps read.
        /// </summary>
        public virtual void CreateEventHistorySheet(XLWorkbook wb)
        {
            // entire event history part
            int hideColumn = -1;

            // These lists are consulted after the rows are built, so clearing them first keeps
            // entries from an earlier call from being applied to this sheet.
            BroadbandUnderRangeFormat.Clear();
            ObaFullUnderRangeFormat.Clear();
            ObaThirdUnderRangeFormat.Clear();
            DateTimeColumns.Clear();
            NoDecimalFormatColumn.Clear();

            var eventWorksheet = wb.Worksheets.Add(LimitWorksheetNameLength(Resources.GIDS_eventHistory));
            IList<string[]> eventPreloadRows = new List<string[]>();

            eventWorksheet.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            // Sets a sheet-wide date format as the default. Later steps override it per column,
            // and row 1 is reset to General so header text is not shown with a date format.
            eventWorksheet.Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.Date);
            // The two SEL summations are zeroed before any row is built. The summary later writes
            // 10·log10 of whatever they hold once the rows are done.
            if (_marineMammalsMethod == ProcessingType.ExtractEvents)
            {
                if (Record.MarineMammalsSummary == null)
                {
                    Record.MarineMammalsSummary = new MarineMammalsSummaryData();
                }
                Record.MarineMammalsSummary.MammalSelSummation = 0;
                Record.MarineMammalsSummary.FishSelSummation = 0;
            }

            // build header and first entry(s)
            var eventDataTable = BuildEventHistoryDataTable();
            // The event number is the position in Record.Events plus one, and null entries are
            // skipped without a row. For events [a, null, b], the rows are numbered 1 and 3.
            for (var i = 0; i < Record.Events.Count; i++)
            {
                var ev = Record.Events[i];
                if (ev != null)
                {
                    var eventData = eventDataTable.NewRow();
                    // cx is the running column index into the DataRow. Column 0 takes the event
                    // number, and BuildEventHistoryDataRecord continues from 1 and advances cx by
                    // ref.
                    var cx = 0;
                    eventData[cx++] = (i + 1);
                    BuildEventHistoryDataRecord(ev, eventData, ref cx, ref hideColumn);
                    eventDataTable.Rows.Add(eventData);
                }
            }

            // With NoTableOutput set, the column names go into row 1 as a plain data row and the
            // events start at row 2, so no Excel table object is created.
            NoTableOutput = true;
            if (NoTableOutput)
            {
                // allows us to have 2 rows of headers (for future)
                eventPreloadRows.Add(eventDataTable.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToArray());

                eventWorksheet.Cell(1, 1).InsertData(eventPreloadRows);
                eventWorksheet.Cell(2, 1).InsertData(eventDataTable);
            }
            else
            {
                eventWorksheet.Cell(1, 1).InsertTable(eventDataTable, "EventsTable");
            }

            // Data rows start at 2 because row 1 is the header. The last row and column are
            // measured now, before the marine-mammal summary is appended, so the range formats
            // below cover only event rows.
            var rowFirst = 2;
            var colFirst = 1;
            var rowLast = eventWorksheet.RangeUsed().LastRow().RowNumber();
            var colLast = eventWorksheet.RangeUsed().LastColumn().ColumnNumber();


            if (Record.EnableExceedAudioSnapshot)
            {
                // The sound-record column is styled like hyperlinks (blue, underlined, centred) on
                // the data rows only.
                eventWorksheet.Range(rowFirst, _soundRecordColumn, rowLast, _soundRecordColumn).Style.Font
                    .SetFontColor(XLColor.FromArgb(255, 41, 70, 127)).Font
                    .SetUnderline(XLFontUnderlineValues.Single).Alignment
                    .Horizontal = XLAlignmentHorizontalValues.Center;
            }

            // This runs after rowLast was taken, so the summary rows it adds lie outside every
            // range formatted in the rest of this method.
            if (_marineMammalsMethod == ProcessingType.ExtractEvents)
            {
                MarineMammalsEventWorksheetFormulas(eventWorksheet);
            }

            // uses rows and column from above
            eventWorksheet.Range(rowFirst, colFirst, rowLast, colLast)
                .AddConditionalFormat()
                .WhenEqualOrLessThan(InvalidVal + 0.00002f)
                .Font.SetFontColor(XLColor.LightGray);

            // hideColumn stays -1 unless row building set it. If it was set, its column and the
            // column two to the right get grey text when a cell holds InvalidVal as one-decimal
            // text.
            if (hideColumn > 0)
            {
                eventWorksheet.Range(rowFirst, hideColumn, rowLast, hideColumn)
                .AddConditionalFormat()
                .WhenEquals("=\"" + InvalidVal.ToString("F1") + "\"")
                .Font.SetFontColor(XLColor.LightGray);

                eventWorksheet.Range(rowFirst, hideColumn + 2, rowLast, hideColumn + 2)
                .AddConditionalFormat()
                .WhenEquals("=\"" + InvalidVal.ToString("F1") + "\"")
                .Font.SetFontColor(XLColor.LightGray);
            }

            // Apply conditional formatting to highlight the event number when the overload column is "Yes"
            var column5Alpha = TaldeFen.GetColumnAlpha(OverloadColumn);
            // The reference points at row 2, the top of the range. Excel shifts relative
            // references per row, so each event-number cell tests the overload cell in its own
            // row.
            string formulaWhenIsTrue = $"={column5Alpha}2 = \"Yes\"";
            eventWorksheet
                    .Range(rowFirst, colFirst, rowLast, colFirst)
                    .AddConditionalFormat()
                    .WhenIsTrue(formulaWhenIsTrue)
                    .Fill.SetBackgroundColor(XLColor.DarkRed)
                    .Font.SetFontColor(XLColor.White)
                    .NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F0);

            // A second rule with the same styling checks the OBA overload column. The event number
            // turns dark red when either column reads "Yes".
            if (ObaOverloadColumn > 0)
            {
                var obaColumnAlpha = TaldeFen.GetColumnAlpha(ObaOverloadColumn);
                formulaWhenIsTrue = $"={obaColumnAlpha}2 = \"Yes\"";
                eventWorksheet
                    .Range(rowFirst, colFirst, rowLast, colFirst)
                    .AddConditionalFormat()
                    .WhenIsTrue(formulaWhenIsTrue)
                    .Fill.SetBackgroundColor(XLColor.DarkRed)
                    .Font.SetFontColor(XLColor.White)
                    .NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F0);
            }

            // colFirst and colLast are reused from here on. After these loops they no longer
            // describe the full table.
            foreach (var cur in BroadbandUnderRangeFormat)
            {
                colFirst = cur.ColFirst;
                colLast = cur.ColLast;

                // Cells from -99 up to the entry's threshold get a grey fill. The broadband list
                // also carries its own number format, applied unless it is Date.
                eventWorksheet.Range(rowFirst, colFirst, rowLast, colLast)
                    .AddConditionalFormat()
                    .WhenBetween(-99, cur.ValOne).Fill.SetBackgroundColor(XLColor.LightGray);
                if (FormatType.Date != cur.fmtId)
                {
                    eventWorksheet.Range(rowFirst, colFirst, rowLast, colLast).Style.NumberFormat.Format = LDCore.GetExcelFormatString(cur.fmtId);
                }
            }

            foreach (var cur in ObaFullUnderRangeFormat)
            {
                colFirst = cur.ColFirst;
                colLast = cur.ColLast;

                eventWorksheet.Range(rowFirst, colFirst, rowLast, colLast)
                    .AddConditionalFormat()
                    .WhenBetween(-99, cur.ValOne).Fill.SetBackgroundColor(XLColor.LightGray);
            }

            foreach (var cur in ObaThirdUnderRangeFormat)
            {
                colFirst = cur.ColFirst;
                colLast = cur.ColLast;

                eventWorksheet.Range(rowFirst, colFirst, rowLast, colLast)
                    .AddConditionalFormat()
                    .WhenBetween(-99, cur.ValOne).Fill.SetBackgroundColor(XLColor.LightGray);
            }

            // These two column lists are not cleared at the start of this method, unlike the lists
            // above.
            foreach (var cur in TwoDecimalFormatColumn)
            {
                eventWorksheet.Range(rowFirst, cur, rowLast, cur).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F2);
            }

            foreach (var cur in FourDecimalFormatColumn)
            {
                eventWorksheet.Range(rowFirst, cur, rowLast, cur).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F4);
            }

            foreach (var cur in DateTimeColumns)
            {
                eventWorksheet.Range(rowFirst, cur, rowLast, cur).Style.DateFormat.Format = PreferredTimeFormat;
            }

            foreach (var cur in NoDecimalFormatColumn)
            {
                // This styles the whole column, including row 1. The header row is reset to
                // General further down.
                eventWorksheet.Column(cur).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F0);
            }

            // Set number formats of certain columns - Repeated here due to the need to overwrite if an above format has selected the same columns
            int col = 1;
            // These fixed formats come after the list-driven ones so they win on overlapping
            // columns. Column 2 is the date and column 3 the time. With _eventTms, column 4 is an
            // integer and the millisecond time is column 5; without it, the millisecond time is
            // column 4.
            eventWorksheet.Column(++col).Style.DateFormat.Format = PreferredDateFormat;
            eventWorksheet.Column(++col).Style.DateFormat.Format = PreferredTimeFormat;

            if (_eventTms)
            {
                eventWorksheet.Column(++col).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F0);
            }
            eventWorksheet.Column(++col).Style.DateFormat.Format = PreferredTimeFormatMs;

            // Format the headers
            eventWorksheet.Column(1).Style.Font.Bold = true;
            // Column 1 holds the event number, shown as a bold, centred integer.
            eventWorksheet.Column(1).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F0);
            eventWorksheet.Column(1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            eventWorksheet.Column(OverloadColumn).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            if (ObaOverloadColumn > 0)
            {
                eventWorksheet.Column(ObaOverloadColumn).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            }
            eventWorksheet.Row(1).Style.Font.Bold = true;
            eventWorksheet.Row(1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            // Resetting to General stops header text from taking the sheet-wide or per-column date
            // and number formats set above.
            eventWorksheet.Row(1).Style.NumberFormat.Format = "General";

            eventWorksheet.SheetView.FreezeRows(1);
            // Widths are fitted on rows 1 to 3 only, so the header and the first two events decide
            // each column's width.
            eventWorksheet.Columns().AdjustToContents(1, 3);
        }

        /// <summary>
        /// Appends a summary block two rows below the event table: a header row, then Maximum,
        /// Mean, Median, Mammals Cumulative, Fish Cumulative and Count. It then stores the
        /// resulting figures in Record.MarineMammalsSummary.
        /// </summary>
        private void MarineMammalsEventWorksheetFormulas(IXLWorksheet ws)
        {
            // The used range begins at the header in row 1, so its row count equals the last data
            // row. With 10 events, end is 11, row 12 is left blank and the summary header goes in
            // row 13.
            int end = ws.RangeUsed().RowCount();
            int row = end + 2;
            // Each formula sits one column to the right of the data column it reads. The cell at
            // _marineMammalColumn + 1 summarises column _marineMammalColumn, and so on for the
            // next three.
            string col1 = SpreadsheetHelpers.ConvertColumnNumberToLetters(_marineMammalColumn);
            string col2 = SpreadsheetHelpers.ConvertColumnNumberToLetters(_marineMammalColumn + 1);
            string col3 = SpreadsheetHelpers.ConvertColumnNumberToLetters(_marineMammalColumn + 2);
            string col4 = SpreadsheetHelpers.ConvertColumnNumberToLetters(_marineMammalColumn + 3);
            ws.Cell(row, _marineMammalColumn + 1).Value = "RMS";
            ws.Cell(row, _marineMammalColumn + 2).Value = "SEL";
            ws.Cell(row, _marineMammalColumn + 3).Value = "Peak";
            ws.Cell(row, _marineMammalColumn + 4).Value = "90% (s)";
            ws.Range(row, _marineMammalColumn + 1, row, _marineMammalColumn + 4).Style.Font.SetFontColor(XLColor.DarkBlue).Font.Bold = true;
            row++;

            ws.Cell(row, _marineMammalColumn).Value = "Maximum";
            // The formulas span rows 2 through end, which excludes the header row.
            ws.Cell(row, _marineMammalColumn + 1).FormulaA1 = $"=MAX({col1}{2}:{col1}{end})";
            ws.Cell(row, _marineMammalColumn + 2).FormulaA1 = $"=MAX({col2}{2}:{col2}{end})";
            ws.Cell(row, _marineMammalColumn + 3).FormulaA1 = $"=MAX({col3}{2}:{col3}{end})";
            ws.Cell(row, _marineMammalColumn + 4).FormulaA1 = $"=MAX({col4}{2}:{col4}{end})";

            row++;

            ws.Cell(row, _marineMammalColumn).Value = "Mean";
            ws.Cell(row, _marineMammalColumn + 1).FormulaA1 = $"=AVERAGE({col1}{2}:{col1}{end})";
            ws.Cell(row, _marineMammalColumn + 2).FormulaA1 = $"=AVERAGE({col2}{2}:{col2}{end})";
            ws.Cell(row, _marineMammalColumn + 3).FormulaA1 = $"=AVERAGE({col3}{2}:{col3}{end})";
            ws.Cell(row, _marineMammalColumn + 4).FormulaA1 = $"=AVERAGE({col4}{2}:{col4}{end})";

            row++;

            ws.Cell(row, _marineMammalColumn).Value = "Median";
            // These are computed in code rather than by formula. For 5 results, mid is 2 and one
            // value is taken, giving the 3rd smallest. For 4 results, mid is 1 and two values are
            // averaged, giving the 2nd and 3rd. Average throws on an empty sequence, so the
            // medians are computed only when there is at least one result.
            int mid = (Record.MarineMammalsResults.Count - 1) / 2;
            int rem = Record.MarineMammalsResults.Count % 2 == 0 ? 2 : 1;
            if (Record.MarineMammalsResults.Count > 0)
            {
                Record.MarineMammalsSummary.RmsMed = Math.Round(Record.MarineMammalsResults.OrderBy(v => v.Rms).Skip(mid).Take(rem).Select(r => r.Rms).Average(), 1);
                Record.MarineMammalsSummary.SelMed = Math.Round(Record.MarineMammalsResults.OrderBy(v => v.Sel).Skip(mid).Take(rem).Select(r => r.Sel).Average(), 1);
                Record.MarineMammalsSummary.PeakMed = Math.Round(Record.MarineMammalsResults.OrderBy(v => v.Peak).Skip(mid).Take(rem).Select(r => r.Peak).Average(), 1);
                Record.MarineMammalsSummary.P90Med = Math.Round(Record.MarineMammalsResults.OrderBy(v => v.P90).Skip(mid).Take(rem).Select(r => r.P90).Average(), 4);
            }
            // When there are no results, these cells show whatever median values the summary
            // already held.
            ws.Cell(row, _marineMammalColumn + 1).Value = Record.MarineMammalsSummary.RmsMed;
            ws.Cell(row, _marineMammalColumn + 2).Value = Record.MarineMammalsSummary.SelMed;
            ws.Cell(row, _marineMammalColumn + 3).Value = Record.MarineMammalsSummary.PeakMed;
            ws.Cell(row, _marineMammalColumn + 4).Value = Record.MarineMammalsSummary.P90Med;

            row++;

            ws.Cell(row, _marineMammalColumn).Value = "Mammals Cumulative";
            // Summations are converted with 10·log10, so 1000 becomes 30. A summation of zero or
            // less has no logarithm, so InvalidVal is written instead.
            ws.Cell(row, _marineMammalColumn + 2).Value = Record.MarineMammalsSummary.MammalSelSummation > 0 ? 10 * Math.Log10(Record.MarineMammalsSummary.MammalSelSummation) : InvalidVal;
            row++;

            ws.Cell(row, _marineMammalColumn).Value = "Fish Cumulative";
            ws.Cell(row, _marineMammalColumn + 2).Value = Record.MarineMammalsSummary.FishSelSummation > 0 ? 10 * Math.Log10(Record.MarineMammalsSummary.FishSelSummation) : InvalidVal;

            row++;

            ws.Cell(row, _marineMammalColumn).Value = Resources.GIDS_count;
            // A stored count of zero is treated as unset and replaced by the number of events,
            // including null entries. A nonzero count is kept as it is.
            if (Record.Events.Count > 0 && Record.MarineMammalsSummary.Count == 0)
            {
                Record.MarineMammalsSummary.Count = Record.Events.Count;
            }
            ws.Cell(row, _marineMammalColumn + 1).Value = Record.MarineMammalsSummary.Count;
            // After this step, row is one past the Count row. The summary header is at row - 7,
            // Maximum at row - 6, Mean at row - 5, Median at row - 4, the two cumulative rows at
            // row - 3 and row - 2, and Count at row - 1.
            row++;

            // format marine mammal cells
            ws.Range(row - 7, _marineMammalColumn, row, _marineMammalColumn).Style.Font.Bold = true;
            ws.Range(row - 6, _marineMammalColumn, row, _marineMammalColumn + 4).Style.Font.SetFontColor(XLColor.DarkBlue);
            // Four decimals apply to the last column from Maximum through the Mammals Cumulative
            // row, which covers the three P90 statistics.
            ws.Range(row - 6, _marineMammalColumn + 4, row - 3, _marineMammalColumn + 4).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F4);
            ws.Range(row - 7, _marineMammalColumn + 1, row - 7, _marineMammalColumn + 4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            ws.Range(row - 6, _marineMammalColumn + 1, row, _marineMammalColumn + 4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            // The count cell is shown without decimals.
            ws.Range(row - 1, _marineMammalColumn + 1, row - 1, _marineMammalColumn + 1).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F0);
            // The Maximum and Mean cells hold formulas, so reading them relies on ClosedXML
            // evaluating them. The cumulative cells hold plain values. If any conversion throws,
            // the fields assigned before it keep their new values, the rest stay unchanged, and
            // MarineColumn is set only when every read succeeds.
            try
            {
                if (Record.MarineMammalsSummary == null)
                {
                    Record.MarineMammalsSummary = new MarineMammalsSummaryData();
                }
                Record.MarineMammalsSummary.RmsMax = Math.Round((double)ws.Cell(row - 6, _marineMammalColumn + 1).Value, 1);
                Record.MarineMammalsSummary.SelMax = Math.Round((double)ws.Cell(row - 6, _marineMammalColumn + 2).Value, 1);
                Record.MarineMammalsSummary.PeakMax = Math.Round((double)ws.Cell(row - 6, _marineMammalColumn + 3).Value, 1);
                Record.MarineMammalsSummary.P90Max = Math.Round((double)ws.Cell(row - 6, _marineMammalColumn + 4).Value, 4);
                Record.MarineMammalsSummary.RmsMean = Math.Round((double)ws.Cell(row - 5, _marineMammalColumn + 1).Value, 1);
                Record.MarineMammalsSummary.SelMean = Math.Round((double)ws.Cell(row - 5, _marineMammalColumn + 2).Value, 1);
                Record.MarineMammalsSummary.PeakMean = Math.Round((double)ws.Cell(row - 5, _marineMammalColumn + 3).Value, 1);
                Record.MarineMammalsSummary.P90Mean = Math.Round((double)ws.Cell(row - 5, _marineMammalColumn + 4).Value, 4);
                Record.MarineMammalsSummary.MammalsCumSEL = Math.Round((double)ws.Cell(row - 3, _marineMammalColumn + 2).Value, 1);
                Record.MarineMammalsSummary.FishCumSEL = Math.Round((double)ws.Cell(row - 2, _marineMammalColumn + 2).Value, 1);
                Record.MarineMammalsSummary.MarineColumn = _marineMammalColumn;
            }
            catch
            {
                // do nothing if cannot convert
            }
        }
    }
}
