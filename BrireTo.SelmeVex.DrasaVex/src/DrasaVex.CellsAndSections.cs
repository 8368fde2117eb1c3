/*
 * Turns user actions and recorded meter data into workbook content for this partial class. It
 * queues editable selected cells for deletion and turns a comment on the active cell into a
 * timestamped marker that can also be sent to the graph. It fills in missing marker timestamps,
 * writes community-noise, level and RT60 ensemble sections, and sends clicks on history sheets to
 * an audio lookup. Most methods that touch the workbook view call GetLock first and ReleaseLock in
 * a finally block, so a failure still unlocks the view. CheckForValidTimeStamp uses the class's
 * own GetLock and ReleaseLock instead.
 */
namespace BrireTo.SelmeVex.DrasaVex
{
    using System;
    using LDConstants = BrireTo.SDK.LorvaDex.Core.SlmConstants;
    using System.Collections.Generic;
    using System.Linq;
    using System.Resources;
    using System.Runtime.Versioning;
    using System.Windows;
    using System.Windows.Input;
    using System.Xml.Linq;
    using CommunityToolkit.Mvvm.ComponentModel;
    using CommunityToolkit.Mvvm.DependencyInjection;
    using CommunityToolkit.Mvvm.Messaging;
    using DynamicData;
    using Newtonsoft.Json;
    using SpreadsheetGear;
    using SpreadsheetGear.Windows.Controls;
    using BrireTo.SDK.LorvaDex.Core;
    using BrireTo.SDK.LorvaDex.Legacy;
    using BrireTo.SDK.LorvaDex.MetaData;
    using BrireTo.SDK.LorvaDex.Utilities;
    using BrireTo.SDK.MimeMex.Properties;
    using BrireTo.Modules.LDAudioPlayer;
    using BrireTo.SelmeVex.DrasaVex.ViewModels;
    using BrireTo.SelmeVex.DrasaVex.Views;
    using BrireTo.SDK.LorvaDex.Interface;
    using BrireTo.SDK.PrileNix;
    using WindowsColor = System.Windows.Media.Color;
    using System.Data;
    using System.Windows.Controls;

    public partial class DrasaVex : ObservableObject, IDrasaVex, IDisposable
    {
        /// <summary>
        /// Lists the cells to delete from the specified workbook view.
        /// </summary>
        /// <param name="wbv">The workbook view to list cells from.</param>
        public void ListCellsToDelete(WorkbookView wbv)
        {
            // Any exception ends the method quietly, and CellsToDelete keeps whatever tuples were
            // added before it.
            try
            {
                // The list is cleared first, so each call shows only the current selection.
                this.CellsToDelete.Clear();
                // The lock is taken before any range is read, and the finally block releases it on
                // every path, including the early return.
                wbv.GetLock();
                var cells = wbv.ActiveWorksheet.Cells;
                var numRowsUsed = wbv.ActiveWorksheet.UsedRange.RowCount;
                IRange selectedCells = wbv.RangeSelection;
                var numRowsSelected = selectedCells.RowCount;
                if (numRowsSelected > 0)
                {
                    foreach (IRange row in selectedCells.Rows)
                    {
                        foreach (IRange column in row.Columns)
                        {
                            // The address uses absolute form, "$" + column letters + "$" + row.
                            // Row indices are zero-based, so row 4 becomes "$<letters>$5".
                            string colLetter = BrireTo.SDK.LorvaDex.Utilities.SpreadsheetHelpers.ConvertColumnNumberToLetters(column.Column);
                            string sCompleteCellName = $"${colLetter}${row.Row + 1}";
                            // Cells that IsCellEditAllowed rejects are skipped without notice, so
                            // they are never queued for deletion.
                            if (IsCellEditAllowed(wbv.ActiveWorksheet, sCompleteCellName))
                            {
                                // Empty cells are skipped too, so only cells holding a value go
                                // into the list.
                                if (column.Value != null)
                                {
                                    string fml = column.Value?.ToString();
                                    // The tuple mixes bases: the row stays zero-based while the
                                    // column is shifted to one-based. The third item is the cell
                                    // value as text.
                                    var t = (row.Row, column.Column + 1, fml);
                                    this.CellsToDelete.Add(t);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                return;
            }
            finally
            {
                wbv.ReleaseLock();
            }
        }

        /// <summary>
        /// Inserts a comment into the spreadsheet at the active cell.
        /// </summary>
        /// <param name="comment">The comment to insert.</param>
        /// <param name="previous">The previous comment, defaults to empty string.</param>
        public void InsertCommentFromSpreadsheet(string comment, string previous = "")
        {
            // Without a workbook view nothing happens.
            if (LDWorkbookView != null)
            {
                // The comparison ignores surrounding whitespace. "note " against "note" counts as
                // no change, and no lock is taken.
                if (comment.Trim() != previous.Trim())
                {
                    try
                    {
                        LDWorkbookView.GetLock();
                        // The record fetched here is handed to InsertOrUpdateCommentInSpreadsheet
                        // along with the new marker.
                        ILDRecordWithMetaRecord<IMetaDataRecord> record = DrasaVexView.GetILDRecord(this);
                        var cell = LDWorkbookView.ActiveCell;
                        string colLetter = LDWorkbookView.ActiveCell.ToString();
                        // MarkerInfo takes one-based row and column values. The active cell's
                        // zero-based indices are shifted by one, so cell index (4, 2) becomes row
                        // 5, column 3.
                        int col = LDWorkbookView.ActiveCell.Column + 1;
                        int row = LDWorkbookView.ActiveCell.Row + 1;
                        var worksheet = LDWorkbookView.ActiveWorkbook.ActiveWorksheet;
                        // The TMS flag comes from the Spartan record if one exists, otherwise from
                        // the SLM record, and defaults to false when neither is loaded.
                        bool tmsEnabled = SpartanRec?.TmsEnabled ?? SlmRec?.TmsEnabled ?? false;
                        (var ok, uint timeStampSec, ulong timeStampMSec) = NotesUtility.GetUnixTimestampFromDateTimeCell(worksheet, row, tmsEnabled);
                        // The timestamp is read from the date/time cell of the commented row. If
                        // it can't be read, only an info line is logged and no marker is created.
                        if (ok)
                        {
                            // The marker stores the sheet name returned by
                            // GetEnglishWorksheetName, not the displayed name.
                            string worksheetName = NotesUtility.GetEnglishWorksheetName(worksheet.Name);
                            var marker = new MarkerInfo(comment, row, col, timeStampSec, timeStampMSec, worksheetName);
                            this.InsertOrUpdateCommentInSpreadsheet(marker, record);
                            // The graph is notified only when a loaded record's meta data is
                            // marked modified and the active sheet is the time history sheet.
                            // Comments on other sheets update the spreadsheet alone.
                            if (((this.SlmRec != null && this.SlmRec.MetaRec.IsModified) || (this.SpartanRec != null && this.SpartanRec.MetaRec.IsModified)) && (worksheet.Name == Resources.GIDS_TIME_HISTORY))
                            {
                                // Listeners registered for MessagePayload on the default
                                // WeakReferenceMessenger receive the marker under the key
                                // "SendCommentToGraph".
                                WeakReferenceMessenger.Default.Send<MessagePayload>(new MessagePayload("SendCommentToGraph", marker));
                            }
                        }
                        else
                        {
                            _log?.Write(LogLevel.Info, "Failed to extract Unix TimeStamp from Date/Time");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures are logged rather than rethrown, and the finally block still
                        // unlocks the view.
                        _log?.Error(ex);
                    }
                    finally
                    {
                        LDWorkbookView.ReleaseLock();
                    }
                }
            }
        }

        /// <summary>
        /// Checks for valid timestamp in SLM record and updates markers if needed.
        /// </summary>
        /// <param name="slmRec">The SLM record to check.</param>
        public void CheckForValidTimeStamp(SlmRecord slmRec)
        {
            // There is no catch block, so exceptions reach the caller after the finally block has
            // released the lock.
            try
            {
                GetLock();
                foreach (var marker in slmRec.MetaRec.MarkersBlock.Markers)
                {
                    // Only markers whose millisecond timestamp is zero or negative are recomputed.
                    // Markers that already have one are left as they are.
                    if (marker.UnixTimeStampMs <= 0)
                    {
                        bool durFracOn = slmRec.THMngr.DurFracEnable;
                        // The sheet is looked up by the name stored in the marker, and the
                        // timestamp comes from the marker's row there. The flag passed is the
                        // time-history manager's DurFracEnable setting.
                        var worksheet = (IWorksheet)GetWorksheet(marker.Worksheet);
                        var (ok, sec, ms) = NotesUtility.GetUnixTimestampFromDateTimeCell(worksheet, marker.Row, durFracOn);
                        // Both the millisecond and the second fields are overwritten with what the
                        // lookup returns.
                        marker.UnixTimeStampMs = ms;
                        marker.UnixTimeStamp = sec;
                    }
                }
            }
            finally
            {
                ReleaseLock();
            }
        }

        /// <summary>
        /// Decides the meter type from whichever record is loaded, checking SLM first, then HVM,
        /// then Spartan.
        /// </summary>
        private MeterType? GetMeterTypeFromFile()
        {
            MeterType? meterType = null;
            if (SlmRec != null)
            {
                meterType = MeterType.SLM;
            }
            else if (HvmRec != null)
            {
                meterType = MeterType.HVM200;
            }
            else if (SpartanRec != null)
            {
                // The Spartan model string is matched by substring in this order. A model such as
                // "X721B" gives M721, and one containing both "821" and "721" gives M821. A model
                // matching none of the three returns null without a log entry.
                if (SpartanRec.Model.Contains("821"))
                {
                    meterType = MeterType.M821;
                }
                else if (SpartanRec.Model.Contains("721"))
                {
                    meterType = MeterType.M721;
                }
                else if (SpartanRec.Model.Contains("730"))
                {
                    meterType = MeterType.M730;
                }
            }
            else
            {
                // When no record is loaded, a line with the current time is written to the
                // standard log and null is returned.
                string str = "DrasaVexViewModel.cs: IsEditAllowed(): Failed check for non-null SlmRecord, HvmRecord, or SpartanRecord" + _cr + "There was no valid record when there should have been.";
                LogFileStd.WriteLog($"{DateTime.Now} -- {str}");
            }

            return meterType;
        }

        /// <summary>
        /// Returns true only when the selection lies in the markers column of one of four history
        /// sheets, on a data row. Any parsing error is logged and the result is false.
        /// </summary>
        private bool CheckIfInMarkerCell(IWorksheet worksheet, string selection)
        {
            bool retVal = false;
            string sheetName = worksheet.Name;
            int numRowsUsed = worksheet.UsedRange.RowCount;
            try
            {
                if (sheetName == Resources.GIDS_measurementHistory ||
                    sheetName == Resources.GIDS_eventHistory ||
                    sheetName == Resources.GIDS_TIME_HISTORY ||
                    sheetName == Resources.GIDS_mm_eventHistory)
                {
                    // The markers column is found by its heading text, then turned into letters so
                    // it can be compared with the selection's address.
                    var col = NotesUtility.FindColumnWithHeading(worksheet, new[] { Resources.GIDS_markers });
                    string colLetter = BrireTo.SDK.LorvaDex.Utilities.SpreadsheetHelpers.ConvertColumnNumberToLetters(col);
                    // The check is a prefix test on the address. With markers in column F, "$F$7"
                    // passes this step.
                    if (selection.StartsWith("$" + colLetter))
                    {
                        // The row number is the text after the last '$'. For "$F$7" that is "7",
                        // parsed as 7.
                        var rowStr = selection[(selection.LastIndexOf('$') + 1)..];
                        int rowNum = int.Parse(rowStr);
                        // Row 1 is the heading row and is excluded. Rows beyond the used range are
                        // also rejected, so with 20 used rows, 2 through 20 qualify.
                        if (rowNum > 1 && rowNum <= numRowsUsed)
                        {
                            retVal = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                BrireTo.SDK.LorvaDex.Utilities.LogFileStd.WriteLog($"Exception in CheckForCommentCell():{_cr}Exception: {ex.Message}{_cr}Stack Trace: {ex.StackTrace}");
            }

            return retVal;
        }

        /// <summary>
        /// Reads the first row from A through lastColStr and returns the letters of the first
        /// column headed with the markers text. If none is found, lastColStr is returned unchanged.
        /// </summary>
        private static string GetCommentColumn(IWorksheet worksheet, string lastColStr)
        {
            IRange headingsRange = worksheet.Cells["A1:" + lastColStr + "1"];

            int lastCol = BrireTo.SDK.LorvaDex.Utilities.SpreadsheetHelpers.ConvertColumnLetterToNumber(lastColStr);
            // The search starts at zero-based offset 5 and stops before lastCol, so headings
            // outside that span are never examined.
            for (int cmtCol = 5; cmtCol < lastCol; cmtCol++)
            {
                var cellVal = headingsRange[0, cmtCol].Value;
                if ((string)cellVal == Resources.GIDS_markers)
                {
                    lastColStr = BrireTo.SDK.LorvaDex.Utilities.SpreadsheetHelpers.ConvertColumnNumberToLetters(cmtCol);
                    break;
                }
            }

            return lastColStr;
        }

        private void AddSectionHeadingRow(IWorksheet ws, int r, int fc, string desc, int lc = 0)
        {
            // The band colouring from fc to lc is applied only when lc is positive. With the
            // default lc of 0 the call just writes the text.
            if (lc > 0)
            {
                IRange cell = ws.Cells[r, fc, r, lc];
                cell.Interior.Color = Color.FromArgb(255, 41, 70, 127);
                cell.Font.Color = Colors.GhostWhite;
                cell.Font.Bold = false;
            }

            // The description always goes into the first cell of the row, at column fc.
            ws.Cells[r, fc].Formula = desc;
        }

        /// <summary>
        /// Writes the divider text first, then colours and vertically centres the cells from fc to
        /// lc on row r.
        /// </summary>
        private void AddModifiedDividerRow(IWorksheet ws, int r, int fc, string desc, int lc = 0)
        {
            ws.Cells[r, fc].Formula = desc;
            IRange cell = ws.Cells[r, fc, r, lc];
            cell.Interior.Color = Color.FromArgb(255, 102, 0, 0);
            cell.Font.Color = Color.FromArgb(255, 224, 224, 224);  // Very Light Gray
            cell.VerticalAlignment = VAlign.Center;
        }

        /// <summary>
        /// Shrinks part of a cell's text to 9 point.
        /// </summary>
        private void CellSubscript(IRange cell, int begin, int len = 0)
        {
            // When len is 0, the whole text length is used as the count starting at begin. With
            // begin 1 that covers every character after the first.
            if (len == 0)
            {
                len = cell.Text.Length;
            }

            cell.GetCharacters(begin, len).Font.Size = 9;
        }

        /// <summary>
        /// Builds a single-row array of community-noise headings so it can be written to a range in
        /// one step. The order matches BuildCommunityNoiseDataList, so each heading sits above its
        /// value.
        /// </summary>
        private object[,] BuildCommunityNoiseHeadings(SlmRecord rec)
        {
            object[,] retVal = null;
            var cnHeadings = new string[SlmConstants.NumCommunityNoise];
            int d = 0, h = 0, m = 0;
            float s = 0.0f;
            string tst;

            const string fmt = "{0:D2}:{1:D2}";
            // The same d, h, m and s variables are reused for all three conversions, and only
            // hours and minutes are kept. If the day start gives hour 7 and minute 0, tst is
            // "07:00" because of the D2 padding.
            TaldeFen.SecondsToDDHHMMSS(rec.DayTime, ref d, ref h, ref m, ref s);
            tst = string.Format(fmt, h, m);
            TaldeFen.SecondsToDDHHMMSS(rec.EveningTime, ref d, ref h, ref m, ref s);
            string ddst2 = string.Format(fmt, h, m);
            TaldeFen.SecondsToDDHHMMSS(rec.NightTime, ref d, ref h, ref m, ref s);
            string tst2 = string.Format(fmt, h, m);

            var i = 0;
            // The first three headings form the Ldn group (day/night), the next four the Lden
            // group (day/evening/night). The night period runs from the night start back to the
            // day start, for example "LNight 22:00-07:00".
            cnHeadings[i++] = "Ldn";
            cnHeadings[i++] = $"LDay {tst}-{tst2}";
            cnHeadings[i++] = $"LNight {tst2}-{tst}";
            cnHeadings[i++] = "Lden";
            cnHeadings[i++] = $"LDay {tst}-{ddst2}";
            cnHeadings[i++] = $"LEvening {ddst2}-{tst2}";
            cnHeadings[i++] = $"LNight {tst2}-{tst}";
            // The array has one row with one column per heading.
            retVal = new object[1, cnHeadings.Length];
            for (int j = 0; j < cnHeadings.Length; j++)
            {
                retVal[0, j] = cnHeadings[j];
            }

            return retVal;
        }

        /// <summary>
        /// Fills a single row with the record's community-noise values in the same order as the
        /// headings. The values are stored unrounded.
        /// </summary>
        private object[,] BuildCommunityNoiseDataList(SlmRecord rec)
        {
            object[,] retVal = null;
            var cnValArray = new float[SlmConstants.NumCommunityNoise];
            var i = 0;
            cnValArray[i++] = rec.GetLdn();
            cnValArray[i++] = rec.GetLdnDay();
            cnValArray[i++] = rec.GetLdnNight();
            cnValArray[i++] = rec.GetLden();
            cnValArray[i++] = rec.GetLdenDay();
            cnValArray[i++] = rec.GetLdenEve();
            cnValArray[i++] = rec.GetLdenNight();
            retVal = new object[1, cnValArray.Length];
            for (int j = 0; j < cnValArray.Length; j++)
            {
                retVal[0, j] = cnValArray[j];
            }

            return retVal;
        }

        /// <summary>
        /// Builds the dataset to be displayed on the Community Noise section on the ld spreadsheet summary worksheet.
        /// </summary>
        /// <param name="record">the spartan record associated with the spreadsheet.</param>
        /// <returns>An array contained within an array containing the Community Noise data to be placed on the spreadsheet.</returns>
        protected List<List<float>> BuildCommunityNoiseDataList(ISpartanRecord record)
        {
            // Returns two inner lists: index 0 holds Ldn, day and night, and index 1 holds Lden,
            // day, evening and night. Every value is rounded to one decimal, so 54.26 becomes
            // 54.3.
            List<List<float>> retValue = new List<List<float>>()
            {
                new List<float>(),
                new List<float>()
            };

            retValue[0].Add((float)Math.Round(record.GetLdn(), 1));
            retValue[0].Add((float)Math.Round((record.GetLdnDay()), 1));
            retValue[0].Add((float)Math.Round(record.GetLdnNight(), 1));

            retValue[1].Add((float)Math.Round(record.GetLden(), 1));
            retValue[1].Add((float)Math.Round((record.GetLdenDay()), 1));
            retValue[1].Add((float)Math.Round(record.GetLdenEve(), 1));
            retValue[1].Add((float)Math.Round(record.GetLdenNight(), 1));

            return retValue;
        }

        /// <summary>
        /// Writes one labelled row with the A, C and Z values, each followed by a time cell. It
        /// returns the next free row, or the same row when nothing was written.
        /// </summary>
        private int AddAnyLevelDataRow(IRange cells, int r, int fc, string label, float valA, uint? valAts, float valC, uint? valCts, float valZ, uint? valZts)
        {
            var constant_epoch = LDConstants.Epoch;
            var values = new List<float>() { valA, valC, valZ };
            var timeStamps = new List<DateTime?>();
            // The row is written if at least one weighting has a valid value. When all three equal
            // InvalidVal, r comes back unchanged and the caller's next row lands in the same
            // place.
            if (LDConstants.InvalidVal != valA || LDConstants.InvalidVal != valC || LDConstants.InvalidVal != valZ)
            {
                cells[r, fc].Formula = label;
                CellSubscript(cells[r, fc], 1); // (dBA), (dBC), (dBZ) - turn into subscript
                // Timestamps are built as epoch plus seconds for all three weightings together,
                // whenever any of them has a value.
                if (valAts.HasValue || valCts.HasValue || valZts.HasValue)
                {
                    timeStamps = new List<DateTime?>() { constant_epoch.AddSeconds((double)valAts.Value), constant_epoch.AddSeconds((double)valCts.Value), constant_epoch.AddSeconds((double)valZts.Value) };
                }

                int w = 0;
                int col = fc + 1;   // Data cell following description cell
                // Each weighting uses two adjacent cells, so A fills fc+1 and fc+2, C fills fc+3
                // and fc+4, and Z fills fc+5 and fc+6.
                while (w < LDConstants.NumWeights)
                {
                    // An invalid value leaves both cells blank, but the shading further down is
                    // still applied, so the colour bands stay aligned.
                    if (values[w] != LDConstants.InvalidVal)
                    {
                        cells[r, col].Formula = values[w].ToString();
                        cells[r, col].HorizontalAlignment = HAlign.Right;
                        if (timeStamps.Count > 0)
                        {
                            // A timestamp equal to the epoch, meaning zero seconds, is treated as
                            // absent and leaves the time cell empty.
                            if (timeStamps[w] != constant_epoch)
                            {
                                cells[r, col+1].Formula = $" {(DateTime)timeStamps[w]:yyyy/MM/dd  H:mm:ss}";
                                cells[r, col + 1].HorizontalAlignment = HAlign.Center;
                                cells[r, col + 1].NumberFormat = "yyyy/m/d  h:mm:ss";
                            }
                        }
                    }

                    cells[r, col, r, col + 1].Interior.Color = _weightShadings[w];  // Fill the two cells wioth the background color for that A, C, or Z weighting
                    w++;
                    col += 2;   // Data cell followed by a timestamp cell
                }

                // The row index and the measurement-metrics row counter only advance when a row
                // was written.
                r++;
                _numMeasurementMetricsRows++;
            }

            return r;
        }

        /// <summary>
        /// Updates the RT60 ensemble section of the spreadsheet.
        /// </summary>
        /// <param name="record">The ILDRecord to update.</param>
        public void UpdateRt60EnsembleSection(ILDRecord record)
        {
            // Any exception, including a record that isn't an SlmRecord, is caught and written to
            // the console. The finally block still releases the lock.
            try
            {
                LDWorkbookView.GetLock();
                SlmRecord slmRecord = (SlmRecord)record;
                var summarySheet = LDWorkbookView.ActiveWorkbook.Worksheets[Resources.GIDS_summary];
                var detailSheet = LDWorkbookView.ActiveWorkbook.Worksheets[Resources.GIDS_rt60Detail];
                // The export object builds the ensemble data table and its conditional-format
                // rules from the SLM record and the injected services.
                Rt60XlsxExport rt60Export = new Rt60XlsxExport(_dataStoreProvider, _marineMammalsProtection, _cache, slmRecord);
                IList<string[]> dataLocation = new List<string[]>();
                IRange _cells1 = null;
                var table = rt60Export.BuildSummaryEnsembleDataTable();
                rt60Export.BuildSummaryEnsembleDataRecords(table, true);
                var numrows = table.Rows.Count;

                // The section starts at _rt60ModifiedRow: that row receives the column headings
                // and the data follows below it.
                int row = _rt60ModifiedRow;
                int lastrow = 0, lastcol = 0, firstcol = 0;

                // Add column headings
                dataLocation.Add(table.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToArray());

                // Add table heading
                var ncolumns = dataLocation[0].Count();
                // The heading row is bolded and centred across the table's column count before the
                // table is copied in.
                summarySheet.Cells[row, 0, row, ncolumns].Font.Bold = true;
                summarySheet.Cells[row, 0, row, ncolumns].HorizontalAlignment = HAlign.Center;
                summarySheet.Cells[row, 0].CopyFromDataTable(table, 0);
                row++;
                var firstDataRow = row;

                // The last data row follows from the row count. If the headings sit at row 40 and
                // there are 10 data rows, the data fills rows 41 to 50.
                lastrow = firstDataRow + numrows - 1;
                summarySheet.Cells[firstDataRow, 0, lastrow, 0].HorizontalAlignment = HAlign.Right;

                foreach (var rule in rt60Export.Rt60Format)
                {
                    // Conditional format entries are 1-based, but the worksheet cell indices are zero-based
                    firstcol = rule.ColFirst - 1;
                    lastcol = rule.ColLast - 1;
                    // The rule's rows are reset to the data rows just written, so the formats
                    // cover the table wherever it was placed.
                    rule.RowFirst = firstDataRow;
                    rule.RowLast = lastrow;
                    _cells1 = summarySheet.Cells[firstDataRow, firstcol, lastrow, lastcol];
                    switch ((Rt60RecType)rule.Id)
                    {
                        // The grouped cases differ only in their comments and receive the same
                        // thin border.
                        case Rt60RecType.BkT20:    // 6
                        case Rt60RecType.BkT30:    // 12
                            _cells1.Borders.Weight = BorderWeight.Thin;
                            break;
                        case Rt60RecType.BtT20:   // 5
                        case Rt60RecType.CoT20: // 7
                        case Rt60RecType.CuT20: // 8
                        case Rt60RecType.SdT20:    // 9
                        case Rt60RecType.BtT30:  // 11
                        case Rt60RecType.CoT30:  // 13
                        case Rt60RecType.CuT30:  // 14
                        case Rt60RecType.SdT30:  // 15
                            _cells1.Borders.Weight = BorderWeight.Thin;
                            break;
                        case Rt60RecType.T20: // 4
                        case Rt60RecType.T30:  // 10
                            float FIVE_MINUS_S = -99.0f;    // It is a BIG dB number that gets rounded down but at the same time it is less likely to be a valid noise floor that we would want to fail
                            // For T20 and T30 a cell-value condition is added for values between
                            // -99 and the first noise-floor under-range limit converted to
                            // decibels.
                            _cells1.FormatConditions.Add(FormatConditionType.CellValue, FormatConditionOperator.Between, FIVE_MINUS_S.ToString(), SlmConvert.ToDecibels(slmRecord.NFUnderRangeLimitsRms[0], true).ToString());
                            _cells1.Borders.Weight = BorderWeight.Thin;
                            break;
                        default:
                            break;
                    }
                }

                // row now points just past the last data row, 51 in the example above. The fixed
                // offsets below follow the summary's label layout, so a change to one shifts every
                // later value.
                row += table.Rows.Count;
                var Rt60Grade = 0;
                var Rt60GradeUsed = 0;
                var Rt60RequestedGrade = Rt60GradeSetting.Ok;
                // The achieved grade is returned, while the grade count, the used count and the
                // requested grade setting come back through the ref arguments.
                var RT60GradeActual = slmRecord.GetRT60MeasurementGrade(ref Rt60Grade, ref Rt60GradeUsed, ref Rt60RequestedGrade);
                var RT60GradeActualMax = Rt60MeasurementGrade.Unqualified;
                int gradeIdx = slmRecord.GetRT60GradeIndex(RT60GradeActual);

                // A centre-octave grade setting overrides the grade row to show the Survey grade,
                // whatever grade was achieved.
                if (Rt60GradeSetting.CENTER_OCTAVE == Rt60RequestedGrade)
                {
                    gradeIdx = slmRecord.GetRT60GradeIndex(Rt60MeasurementGrade.Survey);
                }

                ++row;
                ++row;

                // The ISO grade label is looked up by index and written two rows below the table.
                var strTmp = SlmConstants.IsoGrades[gradeIdx].str;
                summarySheet.Cells[row, 1].Value = strTmp;
                int ovldCount = slmRecord.OverLoads.count;

                ++row;
                summarySheet.Cells[row, 1].Value = ovldCount;
                ++row;

                // The first range shown is the record's own low-to-high trigger bands, written as
                // "low - high".
                var bandLo = slmRecord.LoBand;
                var bandHi = slmRecord.HiBand;
                var rngLoStr = slmRecord.GetRT60TriggerSourceAsString(bandLo);
                var rngHiStr = slmRecord.GetRT60TriggerSourceAsString(bandHi);

                strTmp = $"{rngLoStr} - {rngHiStr}";
                ++row;
                ++row;
                ++row;
                summarySheet.Cells[row, 1].Value = strTmp;

                // The maximum grade starts as the achieved grade and is only raised by the
                // bandwidth branch below.
                RT60GradeActualMax = RT60GradeActual; // bump

                // For an unqualified grade the required band range is taken from the precision
                // grade, using octave or third-octave limits to match the bandwidth.
                if (Rt60Bandwidth.FullOctave == slmRecord.Rt60Bandwidth)    // Octave
                {
                    if (RT60GradeActual >= Rt60MeasurementGrade.Unqualified)
                    {
                        RT60GradeActualMax = Rt60MeasurementGrade.Precision12x3;
                    }

                    // gradeIdx is replaced here, so the required range and the later
                    // source/microphone-position and decay rows come from this grade, not from the
                    // one shown in the grade row.
                    gradeIdx = slmRecord.GetRT60GradeIndex(RT60GradeActualMax);
                    bandLo = SlmConstants.IsoGrades[gradeIdx].loOctave;
                    bandHi = SlmConstants.IsoGrades[gradeIdx].hiOctave;
                }
                else
                {
                    if (RT60GradeActual >= Rt60MeasurementGrade.Unqualified)
                    {
                        RT60GradeActualMax = Rt60MeasurementGrade.Precision36x1;
                    }

                    gradeIdx = slmRecord.GetRT60GradeIndex(RT60GradeActualMax);
                    bandLo = SlmConstants.IsoGrades[gradeIdx].loThird;
                    bandHi = SlmConstants.IsoGrades[gradeIdx].hiThird;
                }

                rngLoStr = slmRecord.GetRT60TriggerSourceAsString(bandLo);
                rngHiStr = slmRecord.GetRT60TriggerSourceAsString(bandHi);
                ++row;
                summarySheet.Cells[row, 1].Value = $"{rngLoStr} - {rngHiStr}";

                row += 2; // Account for two more lines in the mockup that do not show in spread sheet but are accurately detailed above
                summarySheet.Cells[row, 1].Value = Rt60Grade;

                ++row;
                summarySheet.Cells[row, 1].Value = SlmConstants.IsoGrades[gradeIdx].srcMicPos;

                row += 2;
                summarySheet.Cells[row, 1].Value = Rt60GradeUsed;
                ++row;
                summarySheet.Cells[row, 1].Value = SlmConstants.IsoGrades[gradeIdx].decays;
                ++row;
                ++row;

                // The count of positions is written, then a row numbering the positions from 1 and
                // a row with the decays at each. Both rows start at column index 1 and stop at
                // MaxDecaysPerPosition; with 3 positions, columns 1 to 3 get 1, 2 and 3.
                var iStat = slmRecord.GetRT60Positions();
                summarySheet.Cells[row, 1].Value = (int)iStat;

                ++row;
                var col = 1;
                for (int idecay = 0; idecay < iStat && idecay < SlmConstants.MaxDecaysPerPosition; idecay++)
                {
                    summarySheet.Cells[row, col].Value = idecay + 1;
                    col++;
                }

                ++row;
                col = 1;
                for (int idecay = 0; idecay < iStat && idecay < SlmConstants.MaxDecaysPerPosition; idecay++)
                {
                    summarySheet.Cells[row, col].Value = slmRecord.GetRT60DecaysPerPosition(idecay);
                    col++;
                }

                ++row;
                ++row;
                summarySheet.Cells[row, 1].Value = slmRecord.OverLoads.OBAcount;

                // The detail sheet is marked only when the first event slot is filled.
                if (slmRecord.Events[0] != null)
                {
                    // Events we do not wish to include in the average appear
                    // with an X in the right most cell.
                    int jqlNumRows = slmRecord.MeasProperties.HighestFrequency.data - slmRecord.MeasProperties.LowestFrequency.data;
                    if (slmRecord.MeasProperties.RT60_Bandwidth.data == (int)Rt60Bandwidth.FullOctave)
                    {
                        // For full-octave bandwidth the frequency-index span is divided by three.
                        // A span of 21 gives 7, and because the loop below runs to i <=
                        // jqlNumRows, each event covers 8 rows.
                        jqlNumRows /= 3;
                    }

                    // Marking starts at zero-based row 1, below the heading, and each event's
                    // block follows the previous one in column index 5.
                    row = 1;
                    string strVal;
                    foreach (EventInfo evInfo in slmRecord.Events)
                    {
                        // An event left out of the average gets "X" on every one of its rows,
                        // while an included event gets empty strings.
                        strVal = evInfo.T2.IncludeInAvg ? string.Empty : "X";
                        for (int i = 0; i <= jqlNumRows; i++)
                        {
                            detailSheet.Cells[row++, 5].Value = strVal;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{string.Format("Problem", ex.Message)}\r\n{ex.StackTrace}");
            }
            finally
            {
                LDWorkbookView.ReleaseLock();
            }
        }

        /// <summary>
        /// Exports the current view to a CSV file.
        /// </summary>
        /// <param name="inPath">The input path.</param>
        /// <param name="fileName">The name of the file.</param>
        /// <param name="outPath">The output path.</param>
        public void ExportToCSV(string inPath, string fileName, string outPath)
        {
            // Delegates to Tools, passing false as its fourth argument.
            Tools.ExportToCSV(inPath, fileName, outPath, false);
        }
        /// <summary>
        /// Opens the specified file and hides columns that are not needed for display.
        /// </summary>
        /// <param name="pathAndFileName">The path and file name.</param>
        /// <returns>True if the file was opened and columns were hidden successfully; otherwise, false.</returns>
        public bool OpenAndHideColumns(string pathAndFileName)
        {
            // Returns the result of Tools.OpenAndHideColumns unchanged.
            return Tools.OpenAndHideColumns(pathAndFileName);
        }

        /// <summary>
        /// Starts an audio lookup when a single cell from column index 3 onward is clicked on one
        /// of the four history sheets.
        /// </summary>
        private void DataViewSpreadSheet_MouseUp(object sender, MouseButtonEventArgs e)
        {
            string sheetName = this.LDWorkbookView.ActiveWorksheet.Name;
            IRange selection = this.LDWorkbookView.RangeSelection;
            if (selection != null)
            {
                if (selection.CellCount == 1 && selection.Column >= 3)
                {
                    // Each sheet is matched either by its literal English name or by its resource
                    // name.
                    if ((sheetName == "Session Log" || sheetName == Resources.GIDS_SESSION_LOG) ||
                        (sheetName == "Event History" || sheetName == Resources.GIDS_eventHistory) ||
                        (sheetName == "Measurement History" || sheetName == Resources.GIDS_measurementHistory) ||
                        (sheetName == "MM Event History" || sheetName == Resources.GIDS_mm_eventHistory))
                    {
                        System.Windows.Point point = e.GetPosition(LDWorkbookView);
                        // Clicks within 20 pixels of the bottom of the view are ignored.
                        if (point.Y < LDWorkbookView.ActualHeight - 20)
                        {
                            // A new audio player is built from the SLM record if present,
                            // otherwise from the Spartan record. With neither loaded, the existing
                            // player is kept.
                            if (SlmRec != null)
                            {
                                LDAudioPlayer = new LDAudioPlayer(SlmRec);
                            }
                            else if (SpartanRec != null)
                            {
                                LDAudioPlayer = new LDAudioPlayer(SpartanRec);
                            }

                            // The active-cell lookup is queued on the UI dispatcher, so it runs
                            // after this mouse handler has returned.
                            Ioc.Default.GetService<IDispatcherHelper>().BeginInvokeOnUi(() =>
                            {
                                this.GetActiveCell(this.LDWorkbookView.ActiveCell);
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Takes the view lock around CheckForAudioRecord for the clicked cell. There is no catch,
        /// so errors reach the dispatcher after the lock is released.
        /// </summary>
        private void GetActiveCell(IRange clickedCell)
        {
            try
            {
                LDWorkbookView.GetLock();
                var worksheet = LDWorkbookView.ActiveWorksheet;
                this.CheckForAudioRecord(clickedCell, worksheet);
            }
            finally
            {
                LDWorkbookView.ReleaseLock();
            }
        }
    }
}
