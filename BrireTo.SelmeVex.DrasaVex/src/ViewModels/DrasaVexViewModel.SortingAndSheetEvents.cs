/*
 * Sorting, click handling and edit rules for the spreadsheet view model, with helpers that build
 * and style workbook rows. Most methods that touch the view hold the WorkbookView lock and release
 * it in a finally block. SortWorksheet and IsClickInSortableArea share the sortable-row rules:
 * measurement, event and time history sheets from row 1, statistics from row 2, FFT sheets from
 * two rows below a heading found by FindSortBeginRow. The mouse and tab handlers share three flags
 * so a scrollbar drag or a tab switch is not taken as a click. A real click queues GetActiveCell,
 * which passes numbered Sound or Voice Record cells to LDAudioPlayer.
 */
using GalaSoft.MvvmLight;
using BrireTo.SelmeVex.DrasaVex.Utilities;
using BrireTo.SelmeVex.DrasaVex.Views;
using BrireTo.Modules.LDAudioPlayer;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.LDDialogServiceStd.Core;
using BrireTo.SDK.LDDialogServiceStd.ViewModels;
using BrireTo.SDK.MimeMex.Properties;
using SpreadsheetGear;
using SpreadsheetGear.Windows.Controls;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrireTo.SelmeVex.DrasaVex.ViewModels
{
    /// <summary>
    /// A SpreadsheetGear Worksheet used to view and control a SpreadsheetGear WorkbookView object.
    /// </summary>
    public partial class DrasaVexViewModel : ObservableObject, IDrasaVex, IDisposable
    {
        #region Public Methods

        /// <summary>
        /// Sorts the rows of the active sheet's sortable region by the active cell's column in the
        /// given order. Sheets not listed below are left unsorted without any message. Any failure
        /// is logged with a timestamp and shown in a dialog instead of being thrown.
        /// </summary>
        public void SortWorksheet(SpreadsheetGear.SortOrder sortType)
        {
            // Without a concrete WorkbookView there is no lock to take, so the method does
            // nothing.
            var dataViewSpreadSheet = LDWorkbookView as WorkbookView;
            if (dataViewSpreadSheet == null)
            {
                return;
            }

            try
            {
                dataViewSpreadSheet.GetLock();

                // The active cell's text form is parsed as an absolute address such as "$C$5": the
                // text between the first two dollar signs, "C", is the column letter.
                string cell = dataViewSpreadSheet.ActiveCell.ToString();

                string columnLetter = cell.Substring(cell.IndexOf("$") + 1);
                columnLetter = columnLetter.Substring(0, columnLetter.IndexOf("$"));

                int.Parse(cell.Substring(cell.LastIndexOf("$") + 1));

                // The result is zero-based, so column C becomes 2 in the sort key.
                var column = DrasaVexUtilities.ConvertColumnLetterToNumber(columnLetter);

                var worksheet = LDWorkbookView.ActiveWorkbook.ActiveWorksheet;
                var canSort = false;

                var cells = worksheet.UsedRange;
                // Row 0 of the used range is treated as the header, so sorting normally runs from
                // row 1 to the last used row.
                var row = 1;
                var lastRow = cells.RowCount - 1;
                if (worksheet.Name == Resources.GIDS_measurementHistory
                    || worksheet.Name == Resources.GIDS_eventHistory
                    || worksheet.Name == Resources.GIDS_TIME_HISTORY
                    || worksheet.Name == Resources.GIDS_statistics)
                {
                    if (worksheet.Name == Resources.GIDS_statistics)
                    {
                        // The statistics sheet keeps its first two rows and its last row out of
                        // the sort.
                        row = 2;
                        lastRow--;
                    }

                    canSort = true;
                }

                else if (worksheet.Name == Resources.GIDS_fftOverall)
                {
                    // FFT sheets look for a heading row starting at row 40, or at row 20 on the
                    // average and maximum spectrum sheets, and the sort starts two rows below it.
                    // If no heading is found, canSort stays false and the user gets an error
                    // dialog.
                    var canSearchRow = 40;
                    row = FindSortBeginRow(Resources.GIDS_spectraData, canSearchRow, cells, out canSort);
                    if (!canSort)
                        SortErrorMessageBox(Resources.GIDS_couldntFindSortHeaderRow);
                }
                else if (worksheet.Name == Resources.GIDS_fftMeasurementHistoryAvg)
                {
                    var canSearchRow = 20;
                    row = FindSortBeginRow(Resources.GIDS_fftAverageSpectrum, canSearchRow, cells, out canSort);
                    if (!canSort)
                        SortErrorMessageBox(Resources.GIDS_couldntFindSortHeaderRow);
                }
                else if (worksheet.Name == Resources.GIDS_fftMeasurementHistoryMax)
                {
                    var canSearchRow = 20;
                    row = FindSortBeginRow(Resources.GIDS_fftMaxSpectrum, canSearchRow, cells, out canSort);
                    if (!canSort)
                        SortErrorMessageBox(Resources.GIDS_couldntFindSortHeaderRow);
                }

                if (canSort)
                {
                    var sortKey = new SortKey(column, sortType, SortDataOption.Normal);
                    // Narrows the range to the chosen rows across every used column, so each row
                    // moves as a whole record.
                    cells = cells[row, 0, lastRow, cells.ColumnCount - 1];

                    cells.Sort(SortOrientation.Rows, false, sortKey);
                }
            }
            catch (Exception e)
            {
                var newLine = Environment.NewLine;

                var message = "Sorting error occurred!" + newLine + newLine
                    + "Exception" + newLine + e.Message + newLine + newLine
                    + "Stack Trace" + newLine + e.StackTrace;

                LogFileStd.WriteLog(string.Format("{0} -- {1}", DateTime.Now, message));

                // The dialog shows only the generic resource text; the exception message and stack
                // trace go to the log.
                DialogService.InvokeDialog(new MessageDialogViewModel
                {
                    Title = Resources.GIDS_worksheetSortError,
                    Image = LDMessageBoxImage.Information,
                    Message = Resources.GIDS_sortingErrorOccurred
                }, null);
            }
            finally
            {
                // Released in finally, so a failure while parsing or sorting does not leave the
                // view locked.
                dataViewSpreadSheet.ReleaseLock();
            }
        }


        private static void SortErrorMessageBox(string message)
        {
            DialogService.InvokeDialog(new MessageDialogViewModel
            {
                Title = Resources.GIDS_worksheetSortError,
                Image = LDMessageBoxImage.Information,
                Message = message
            }, null);
        }


        /// <summary>
        /// Finds the correct row number in the worksheet to use as the beginning
        /// of the selected area for sorting.
        /// </summary>
        /// <param name="heading">A text string for the header used as a starting marker for sorting.</param>
        /// <param name="beginRow">The minimum row number to begin searching.</param>
        /// <param name="cells">An object containing the rows a sheets that are searched.</param>
        /// <param name="canSort">An output boolean value stating whether the selected area can be sorted.</param>
        private static int FindSortBeginRow(string heading, int beginRow, IRange cells, out bool canSort)
        {
            // Searches column 0 from beginRow for at most 30 rows, stopping early at the end of
            // the used range, for a cell whose text equals heading exactly. The returned row is
            // two rows below the heading: a heading at row 45 gives 47. When nothing matches,
            // canSort is false and the return value is -1 + 2 = 1.
            var canSortRow = -1;

            for (var r = beginRow; r < Math.Min(cells.RowCount, beginRow + 30); r++)
            {
                if ((string)cells[r, 0].Value == heading)
                {
                    canSortRow = r;
                    break;
                }
            }

            if (canSortRow < 0)
            {
                canSort = false;
            }
            else
            {
                canSort = true;
            }

            return (canSortRow + 2);
        }


        /// <summary>
        /// Decides whether a clicked row lies in the region SortWorksheet would sort, using the
        /// same worksheet list and heading searches. For an unsupported sheet, or a click above the
        /// data, it also sets SortCommandToolTip to give the reason. Any exception is swallowed and
        /// the method returns false.
        /// </summary>
        public bool IsClickInSortableArea(IRange selectedCell)
        {
            var canSort = false;

            var dataViewSpreadSheet = LDWorkbookView as WorkbookView;
            if (dataViewSpreadSheet == null)
            {
                return canSort;
            }

            try
            {
                dataViewSpreadSheet.GetLock();

                var row = selectedCell.Row;

                var worksheet = LDWorkbookView.ActiveWorkbook.ActiveWorksheet;
                var cells = worksheet.UsedRange;

                if (worksheet.Name == Resources.GIDS_measurementHistory
                    || worksheet.Name == Resources.GIDS_eventHistory
                    || worksheet.Name == Resources.GIDS_TIME_HISTORY
                    || worksheet.Name == Resources.GIDS_statistics)
                {
                    // On these sheets the row is not checked, so every row counts as sortable.
                    canSort = true;
                }
                else if (worksheet.Name == Resources.GIDS_fftOverall)
                {
                    var canSearchRow = 40;
                    canSort = IsDataSortable(row, canSearchRow, cells, Resources.GIDS_spectraData);
                }
                else if (worksheet.Name == Resources.GIDS_fftMeasurementHistoryAvg)
                {
                    var canSearchRow = 20;
                    canSort = IsDataSortable(row, canSearchRow, cells, Resources.GIDS_fftAverageSpectrum);
                }
                else if (worksheet.Name == Resources.GIDS_fftMeasurementHistoryMax)
                {
                    var canSearchRow = 20;
                    canSort = IsDataSortable(row, canSearchRow, cells, Resources.GIDS_fftMaxSpectrum);
                }
                else
                {
                    SortCommandToolTip = Resources.GIDS_sortingNotAvailableThisWorksheet;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                dataViewSpreadSheet.ReleaseLock();
            }

            return canSort;
        }

        private bool IsDataSortable(int rowNumber, int beginSearchRow, IRange cells, string dataHeaderRow)
        {
            var sortEnabled = false;

            var startSortingRow = FindSortBeginRow(dataHeaderRow, beginSearchRow, cells, out sortEnabled);
            // A click is accepted only at or below the first data row returned by
            // FindSortBeginRow: with the heading at row 45, row 46 is rejected and row 47 is
            // accepted. The out value from the search is overwritten by this comparison.
            sortEnabled = (startSortingRow < 0 || rowNumber < startSortingRow) ? false : true;
            if (!sortEnabled)
            {
                SortCommandToolTip = "'" + dataHeaderRow + "' " + Resources.GIDS_dataBelowMayBeSorted;
            }

            return sortEnabled;
        }


        /// <summary>
        /// Allows editing only on the Summary sheet, only for a selection whose address starts with
        /// "$B" and spans a single row, and only in the rows allowed for the instrument type read
        /// from the sheet. It returns false everywhere else. Exceptions are not caught here and
        /// propagate once the lock is released.
        /// </summary>
        public bool IsEditAllowed(WorkbookView wbv)
        {
            bool result = false;
            string slmType = string.Empty;
            bool isSlmRwcMode = false;

            try
            {
                wbv.GetLock();

                if (wbv != null)
                {
                    // A missing SlmRecord gives false here rather than throwing.
                    isSlmRwcMode = SlmRecord?.Mode == InstrumentMode.RWC;

                    string selectedAddress = wbv.RangeSelection.Address;
                    bool isMergedCell = wbv.RangeSelection.MergeCells;

                    // Get SLM Type
                    if (wbv.ActiveWorkbook.ActiveWorksheet.Cells["A1"].Value is string cellA1Value)
                    {
                        // The instrument type comes from cell A1: text containing 730 selects the
                        // 730 rules, and text containing hvm selects hvm200 only if B3 also
                        // contains 200. When A1 holds no text, B5's lowercased text is used
                        // instead; in every other case slmType stays empty.
                        if (cellA1Value.ToLower().Contains("730"))
                        {
                            slmType = "730";
                        }
                        else if (cellA1Value.ToLower().Contains("hvm"))
                        {
                            var cellB3Value = wbv.ActiveWorkbook.ActiveWorksheet.Cells["B3"].Value as string;
                            if (cellB3Value != null && cellB3Value.Contains("200"))
                            {
                                slmType = "hvm200";
                            }
                        }
                    }
                    else if (wbv.ActiveWorkbook.ActiveWorksheet.Cells["B5"].Value is string cellB5Value)
                    {
                        slmType = cellB5Value.ToLower();
                    }

                    // Each check needs the dollar sign before the row number, so "$B$7" matches
                    // "$7" but "$B$17" does not. For a range address only the end cell is tested:
                    // "$B$7:$B$8" ends in "$8".
                    bool lastAddressRow730 = selectedAddress.EndsWith("$7") || selectedAddress.EndsWith("$8") || selectedAddress.EndsWith("$9") || selectedAddress.EndsWith("$10");
                    bool lastAddressRowRwc = selectedAddress.EndsWith("$6") || selectedAddress.EndsWith("$7") || selectedAddress.EndsWith("$8") || selectedAddress.EndsWith("$9");
                    bool lastAddressRowRwcHvm200 = selectedAddress.EndsWith("$6") || selectedAddress.EndsWith("$7") || selectedAddress.EndsWith("$8") || selectedAddress.EndsWith("$9");
                    bool lastAddressLine3 = selectedAddress.EndsWith("$3") || selectedAddress.EndsWith("$4") || selectedAddress.EndsWith("$5") || selectedAddress.EndsWith("$6");
                    bool summaryWorkSheet = wbv.RangeSelection.Worksheet.Name == "Summary" || wbv.RangeSelection.Worksheet.Name == Resources.GIDS_summary;
                    bool addressRowRWCB = selectedAddress.StartsWith("$B");

                    bool cellSelect = false;


                    // A range address such as "$B$7:$D$7" splits into its two corner cells; a
                    // single-cell address has no colon and skips this block.
                    var splitCellForMergeRange = selectedAddress.Split(':');

                    // Get Merge Cell info
                    if (splitCellForMergeRange.Length > 1)
                    {
                        // The first run of digits is the row, and removing it leaves the column
                        // part: "$B$7" gives row "7" and column "$B$". Different rows always
                        // reject the selection. Different columns reject it unless the selection
                        // is a merged cell.
                        var cellRow1 = System.Text.RegularExpressions.Regex.Match(splitCellForMergeRange[0], @"\d+").Value;
                        var cellRow2 = System.Text.RegularExpressions.Regex.Match(splitCellForMergeRange[1], @"\d+").Value;

                        if (cellRow1 != cellRow2)
                        {
                            cellSelect = true;
                        }
                        var cellColumn1 = splitCellForMergeRange[0].Replace(cellRow1, "");
                        var cellColumn2 = splitCellForMergeRange[1].Replace(cellRow2, "");

                        if ((cellColumn1 != cellColumn2) && !isMergedCell)
                        {
                            cellSelect = true;
                        }
                    }

                    if (summaryWorkSheet)
                    {
                        // The rules are tried in order, so a 730 or hvm200 sheet keeps its own
                        // rows even in RWC mode. The last branch covers every other instrument
                        // outside RWC mode.
                        if (addressRowRWCB && !cellSelect)
                        {
                            // HVM200 rows 6 - 9
                            if ((slmType.Contains("hvm200")) & lastAddressRowRwcHvm200)
                            {
                                result = true;
                            }
                            // 730 rows 3 - 6
                            else if ((slmType.Contains("730")) & lastAddressLine3)
                            {
                                result = true;
                            }
                            // RWC mode rows 6 - 9
                            else if (isSlmRwcMode & lastAddressRowRwc)
                            {
                                result = true;
                            }

                            // Other instruments rows 7 - 10
                            else if (!(slmType.Contains("hvm200")) && (!(slmType.Contains("730"))) && (!(isSlmRwcMode)) && (lastAddressRow730))
                            {
                                result = true;
                            }
                            else
                            {
                                result = false;
                            }
                        }
                    }
                }
            }
            finally
            {
                wbv.ReleaseLock();
            }
            return result;
        }

        #endregion  Public Methods

        #region Private Methods

        /// <summary>
        /// Writes desc into cell (r, fc) as the cell's formula text. When lc is positive, it also
        /// gives columns fc to lc of that row a dark blue fill with GhostWhite, non-bold font.
        /// </summary>
        private void AddSectionHeadingRow(IWorksheet ws, int r, int fc, string desc, int lc = 0)
        {
            if (lc > 0)
            {
                var cells = ws.Cells[r, fc, r, lc];
                cells.Interior.Color = Color.FromArgb(255, 41, 70, 127);
                cells.Font.Color = Colors.GhostWhite;
                cells.Font.Bold = false;
            }

            ws.Cells[r, fc].Formula = desc;
        }


        /// <summary>
        /// Writes desc into cell (r, fc) and styles row r from fc to lc as a dark red bar, 20 high,
        /// with bold 13-point light grey text centred vertically.
        /// </summary>
        private void AddModifiedDividerRow(IWorksheet ws, int r, int fc, string desc, int lc = 0)
        {
            ws.Cells[r, fc].Formula = desc;
            var cells = ws.Cells[r, fc, r, lc];
            cells.Interior.Color = Color.FromArgb(255, 102, 0, 0);
            cells.Font.Size = 13;
            cells.Font.Bold = true;
            cells.Font.Color = Color.FromArgb(255, 224, 224, 224);
            cells.RowHeight = 20;
            cells.VerticalAlignment = VAlign.Center;
        }

        /// <summary>
        /// Shrinks part of a cell's text to 9 points, starting at character begin and running for
        /// len characters; a len of 0 means the full length of the cell's text.
        /// </summary>
        private void CellSubscript(IRange cell, int begin, int len = 0)
        {
            if (len == 0)
            {
                len = cell.Text.Length;
            }

            var txt = cell.GetCharacters(begin, len);
            txt.Font.Size = 9;
        }

        /// <summary>
        /// Builds the object containing the Community Noise Headings.
        /// </summary>
        private object[,] BuildCommunityNoiseHeadings(SlmRecord rec)
        {
            object[,] rows = null;

            var headings = new string[SlmConstants.NumCommunityNoise];
            var days = 0;
            var hours = 0;
            var mins = 0;
            var secs = 0.0f;
            string begin = string.Empty;
            string end = string.Empty;
            string next = string.Empty;

            // Only the hour and minute parts of each converted start time are kept, formatted as
            // "HH:MM"; days and seconds are reused between the three calls and then discarded.
            float time = rec.DayTime;
            TaldeFen.SecondsToDDHHMMSS(time, ref days, ref hours, ref mins, ref secs);
            begin = string.Format("{0:D2}:{1:D2}", hours, mins);
            time = rec.EveningTime;
            TaldeFen.SecondsToDDHHMMSS(time, ref days, ref hours, ref mins, ref secs);
            end = string.Format("{0:D2}:{1:D2}", hours, mins);
            time = rec.NightTime;
            TaldeFen.SecondsToDDHHMMSS(time, ref days, ref hours, ref mins, ref secs);
            next = string.Format("{0:D2}:{1:D2}", hours, mins);

            var index = 0;
            // The Ldn pair uses two periods, from day start to night start and back. The Lden trio
            // ends the day at the evening start, so it uses three periods.
            headings[index++] = "Ldn";
            headings[index++] = string.Format("LDay {0}-{1}", begin, next);
            headings[index++] = string.Format("LNight {0}-{1}", next, begin);
            headings[index++] = "Lden";
            headings[index++] = string.Format("LDay {0}-{1}", begin, end);
            headings[index++] = string.Format("LEvening {0}-{1}", end, next);
            headings[index++] = string.Format("LNight {0}-{1}", next, begin);

            // The result is a single row, one column per heading, ready to be written across a row
            // of cells.
            rows = new object[1, headings.Length];

            for (var i = 0; i < headings.Length; i++)
            {
                rows[0, i] = headings[i];
            }

            return rows;
        }

        /// <summary>
        /// Builds the object containing the Community Noise Data.
        /// </summary>
        private object[,] BuildCommunityNoiseDataList(SlmRecord rec)
        {
            object[,] dataList = null;

            var list = new float[SlmConstants.NumCommunityNoise];

            // Values are stored in the same order as the labels from BuildCommunityNoiseHeadings,
            // so a heading row and a data row written in the same columns line up.
            var index = 0;
            list[index++] = rec.GetLdn();
            list[index++] = rec.GetLdnDay();
            list[index++] = rec.GetLdnNight();
            list[index++] = rec.GetLden();
            list[index++] = rec.GetLdenDay();
            list[index++] = rec.GetLdenEve();
            list[index++] = rec.GetLdenNight();

            dataList = new object[1, list.Length];

            for (var i = 0; i < list.Length; i++)
            {
                dataList[0, i] = list[i];
            }

            return dataList;
            
        }

        /// <summary>
        /// Writes one labelled row of A, C and Z weighted values with their timestamps and returns
        /// the next free row. That is r + 1 when the row is written, or r unchanged when all three
        /// values equal LDConstants.InvalidVal. With fc = 0 the label goes in column 0, A in
        /// columns 1 and 2, C in 3 and 4, and Z in 5 and 6, each value followed by its time.
        /// </summary>
        private int AddAnyLevelDataRow(IRange cells, int r, int fc, string label, float valA, uint? valAts, float valC, uint? valCts, float valZ, uint? valZts)
        {
            var epoch = LDConstants.Epoch;


            var vals = new List<float>() { valA, valC, valZ };
            var time = new List<DateTime?>();

            if (LDConstants.InvalidVal != valA || LDConstants.InvalidVal != valC || LDConstants.InvalidVal != valZ)
            {
                cells[r, fc].Formula = label;
                cells[r, fc].Font.Size = 12;
                // The label is set at 12 points, and every character after the first is then
                // shrunk to 9 points.
                CellSubscript(cells[r, fc], 1);

                if (valAts.HasValue || valCts.HasValue || valZts.HasValue)
                {
                    // Timestamps are counted in seconds after LDConstants.Epoch.
                    time = new List<DateTime?>() { epoch.AddSeconds((double)valAts.Value), epoch.AddSeconds((double)valCts.Value), epoch.AddSeconds((double)valZts.Value) };
                }

                for (var i = 0; i < SlmConstants.NumWeights; i++)
                {
                    var weight = vals[i];
                    var weightTs = time.Count > 0 ? time[i] : null;
                    var col = fc + 1 + (i * 2);

                    if (weight != LDConstants.InvalidVal)
                    {
                        cells[r, col].Formula = $"{weight}";
                            cells[r, col].HorizontalAlignment = HAlign.Right;

                        // A timestamp equal to the epoch, meaning zero seconds, is left blank.
                        if (time.Count > 0 && weightTs != null && weightTs != epoch)
                        {
                            cells[r, col + 1].Formula = $"{weightTs:yyyy-MM-dd  HH:mm:ss}";
                            cells[r, col + 1].HorizontalAlignment = HAlign.Center;
                            cells[r, col + 1].NumberFormat = "yyyy/m/d  h:mm:ss";
                        }
                    }

                    // Each value and time pair is shaded even when its value is invalid, so the
                    // row keeps its colour bands.
                    cells[r, col, r, col + 1].Interior.Color = _weightShadings[i];
                }
                ++r;
            }

            return r;
        }

        private void DataViewSpreadSheet_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            // Records that the scroll came from the wheel; DataViewSpreadSheet_PreviewMouseUp
            // reads this flag and clears it.
            _mouseWheelActive = true;
        }

        private void DataViewSpreadSheet_ScrollPositionChanged(object sender, ScrollPositionChangedEventArgs e)
        {
            // Set by any scroll, including one from the wheel; a scroll without the wheel flag is
            // taken as a scrollbar drag.
            _scrollBarActive = true;
        }

        /// <summary>
        /// Handles a mouse release on the session log, event history and measurement history
        /// sheets, under either the English or the localized name. A release that ends a scrollbar
        /// drag is ignored. Otherwise a click below the header row creates a fresh audio player for
        /// the loaded record, using SlmRecord first, and queues the audio lookup. Both scroll flags
        /// are cleared on every release unless an exception occurs.
        /// </summary>
        private void DataViewSpreadSheet_PreviewMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            LDWorkbookView.GetLock();

            try
            {
                if (_scrollBarActive && !_mouseWheelActive)
                {
                    _scrollBarActive = false;
                }
                else if ((LDWorkbookView.ActiveWorkbook.ActiveSheet.Name == "Session Log" || LDWorkbookView.ActiveWorkbook.ActiveSheet.Name == Resources.GIDS_SESSION_LOG)
                            || (LDWorkbookView.ActiveWorkbook.ActiveSheet.Name == "Event History" || LDWorkbookView.ActiveWorkbook.ActiveSheet.Name == Resources.GIDS_eventHistory)
                            || (LDWorkbookView.ActiveWorkbook.ActiveSheet.Name == "Measurement History" || LDWorkbookView.ActiveWorkbook.ActiveSheet.Name == Resources.GIDS_measurementHistory))
                {
                    var p = e.GetPosition(LDWorkbookView);
                    double row;
                    double col;

                    LDWorkbookView.LocationToRange(p.X, p.Y, out row, out col);

                    // Row 0 is the header, so a click there or outside the grid is skipped.
                    if (row >= 1 && col >= 0)
                    {
                        var clickedCell = LDWorkbookView.ActiveWorksheet.Cells[(int)row, (int)col];

                        if (SlmRecord != null)
                        {
                            LDAudioPlayer = new LDAudioPlayer(SlmRecord);
                        }
                        else if (SpartanRecord != null)
                        {
                            LDAudioPlayer = new LDAudioPlayer(SpartanRecord);
                        }

                        // BeginInvoke defers GetActiveCell until after this handler has returned
                        // and released the lock; GetActiveCell then reads the view's active cell.
                        System.Windows.Application.Current.MainWindow.Dispatcher.BeginInvoke(
                            new Action(() => GetActiveCell(LDWorkbookView, clickedCell)));
                    }
                }
                _mouseWheelActive = false;
                _scrollBarActive = false;
            }
            finally
            {
                LDWorkbookView.ReleaseLock();
            }
        }

        /// <summary>
        /// Skips exactly one click after a tab change, consuming the flag set by
        /// workbookView_ActiveTabChanged. Otherwise, for clicks in zero-based column 3 or later, it
        /// checks the view's active cell, not clickedCell, for audio text.
        /// </summary>
        private void GetActiveCell(WorkbookView DataViewSpreadSheet, IRange clickedCell)
        {
            DataViewSpreadSheet.GetLock();

            try
            {
                var range = DataViewSpreadSheet.ActiveCell;

                if (_worksheetSelectionChanged)
                {
                    _worksheetSelectionChanged = false;
                    return;
                }

                // Column D or later
                if (clickedCell.Column >= 3)
                {
                    CheckForAudioRecord(range);
                }
            }
            finally
            {
                DataViewSpreadSheet.ReleaseLock();
            }
        }

        /// <summary>
        /// Recognises Sound Record or Voice Record text, English or localized, and plays the
        /// matching clip. Text containing "Sound" or the localized sound label counts as a sound
        /// record; anything else counts as a voice record.
        /// </summary>
        private void CheckForAudioRecord(IRange range)
        {
            var cell = range.Entry;

            if (cell.Contains("Sound Record") || cell.Contains("Voice Record")
                || cell.Contains(Resources.GIDS_SOUND_RECORD) || cell.Contains(Resources.GIDS_voiceRecord))
            {
                int s = 0;
                var soundType = cell.Contains("Sound") || cell.Contains(Resources.GIDS_SOUND_RECORD)
                    ? LDAudioPlayer.SoundType.SoundRecord : LDAudioPlayer.SoundType.VoiceRecord;

                // All digits in the text are joined and parsed, so "Sound Record 3" gives 3 and
                // the clip index passed on is 2, while 0 stays 0. Text with no digits, or a number
                // too large for int, plays nothing.
                if (int.TryParse(new string(cell.Where(c => Char.IsDigit(c)).ToArray()), out s))
                {
                    // Decrement by one since the sound clicks is one less than cell name
                    s = s > 0 ? s - 1 : s;

                    LDAudioPlayer.GridSoundCellClick(s, soundType);
                }
            }
        }

        private void workbookView_ActiveTabChanged(object sender, ActiveTabChangedEventArgs e)
        {
            _worksheetSelectionChanged = true;
        }

        /// <summary>
        /// Reset to -1 at the start of each SpartanApplySpecialShading pass, before
        /// ApplyBumpExclusionBand is first called. Because it is static, all instances share it.
        /// </summary>
        public static int BumpPrevBandEnd = -1;

        /// <summary>
        /// Formats every worksheet whose name contains the time-history sheet name. Columns are
        /// placed relative to SpartanRecord.NumThItems: numItems + 2 marks flagged rows, numItems +
        /// 3 holds motion entries and numItems + 4 holds overload entries. Any exception is
        /// swallowed and the lock released, which can leave a sheet only partly formatted.
        /// </summary>
        private void SpartanApplySpecialShading(SpartanRecord record)
        {
            var lastMotionDetectedContinuousRow = 0;
            var currentMotionDetectedContinuousRow = 0;
            var numItems = SpartanRecord.NumThItems;
            BumpPrevBandEnd = -1;

            try
            {
                LDWorkbookView.GetLock();

                var sheetCount = LDWorkbookView.ActiveWorkbook.Worksheets.Count;

                for (int i = 0; i < sheetCount; i++)
                {
                    if (LDWorkbookView.ActiveWorkbook.Worksheets[i].Name.Contains(Resources.GIDS_TIME_HISTORY))
                    {
                        var worksheet = LDWorkbookView.ActiveWorkbook.Worksheets[i];

                        var rowCount = worksheet.UsedRange.RowCount;

                        // Selecting row 1 before turning on FreezePanes keeps header row 0 in view
                        // while scrolling.
                        worksheet.Cells[1, 0].Select();
                        worksheet.WindowInfo.FreezePanes = true;

                        worksheet.Cells[0, numItems + 4].Rows.HorizontalAlignment = HAlign.Center;

                        // Set row labels bold
                        worksheet.Cells[0, 0, 0, numItems + 4].Font.Bold = true;

                        // Set row labels interior color
                        worksheet.Cells[0, 0, 0, numItems + 4].Interior.Color = Color.FromArgb(255, 41, 70, 127);
                        worksheet.Cells[0, 0, 0, numItems + 4].Font.Color = Colors.GhostWhite;

                        for (int r = 1; r < rowCount; r++)
                        {
                            // An empty cell has a null Value, which reads as an empty string here.
                            if (!string.IsNullOrEmpty(worksheet.Cells[r, numItems + 2].Value?.ToString()))
                            {
                                // A non-empty cell in column numItems + 2 is highlighted orange,
                                // and its row is passed to ApplyBumpExclusionBand.
                                worksheet.Cells[r, numItems + 2, r, numItems + 2].Interior.Color = Color.FromArgb(255, 255, 153, 0);

                                ApplyBumpExclusionBand(record, worksheet, r);
                            }

                            // lastMotionDetectedContinuousRow counts the empty motion cells since
                            // the last filled one, at currentMotionDetectedContinuousRow (0 before
                            // any). A gap is shaded when the row after it is reached, if the count
                            // exceeds NoMotionWarningPeriod. For example, with a period of 5, a
                            // filled row 10 and empty rows 11 to 16, the check at row 17 sees 6.
                            // It then shades rows 11 to 16 and writes the three warning words into
                            // rows 11, 12 and 13.
                            if (lastMotionDetectedContinuousRow > SpartanG4Options.NoMotionWarningPeriod)
                            {
                                worksheet.Cells[currentMotionDetectedContinuousRow + 1, numItems + 3, r - 1, numItems + 3].Interior.Color = Colors.LemonChiffon;

                                worksheet.Cells[currentMotionDetectedContinuousRow + 1, numItems + 3, currentMotionDetectedContinuousRow + 3, numItems + 3].Font.Color = Colors.DarkGray;
                                worksheet.Cells[currentMotionDetectedContinuousRow + 1, numItems + 3, currentMotionDetectedContinuousRow + 3, numItems + 3].Font.Size = 10;

                                worksheet.Cells[currentMotionDetectedContinuousRow + 1, numItems + 3].Value = Resources.GIDS_NO;
                                worksheet.Cells[currentMotionDetectedContinuousRow + 2, numItems + 3].Value = Resources.GIDS_motion;
                                worksheet.Cells[currentMotionDetectedContinuousRow + 3, numItems + 3].Value = Resources.GIDS_detected;

                                lastMotionDetectedContinuousRow = 0;
                            }

                            if (!string.IsNullOrEmpty(worksheet.Cells[r, numItems + 3].Value?.ToString()))
                            {
                                currentMotionDetectedContinuousRow = r;
                                lastMotionDetectedContinuousRow = 0;
                            }
                            else
                            {
                                lastMotionDetectedContinuousRow++;
                            }

                            // Erase stop time and measurement period in Pause Resume column
                            if (!string.IsNullOrEmpty(worksheet.Cells[r, 0].Value?.ToString()))
                            {
                                // Only an exact match with the GIDS_stop1 text clears columns 2 to
                                // 11.
                                if ((string)worksheet.Cells[r, 0].Value == Resources.GIDS_stop1)
                                {
                                    worksheet.Cells[r, 2, r, 11].Value = string.Empty;
                                }
                            }

                            if (!string.IsNullOrEmpty(worksheet.Cells[r, numItems + 4].Value?.ToString()))
                            {
                                // A non-empty overload cell replaces the row's first cell with the
                                // overload label in dark red. This happens after the stop check
                                // above has read that cell.
                                worksheet.Cells[r, 0].Interior.Color = Colors.DarkRed;
                                worksheet.Cells[r, 0].Value = Resources.GIDS_overload;
                                worksheet.Cells[r, 0].Font.Color = Colors.LightGray;
                                worksheet.Cells[r, 0].Font.Size = 10;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                LDWorkbookView.ReleaseLock();
            }
        }

        #endregion Private Methods

        #region IDisposable

        protected virtual void Dispose(bool disposing)
        {
            // The disposedValue guard makes repeated calls do nothing. With disposing true, it
            // drops the view references and removes every Messenger registration of this instance.
            if (!disposedValue)
            {
                if (disposing)
                {
                    LDWorkbookView = null;
                    DrasaVexView = null;

                    // Un-register messages
                    GalaSoft.MvvmLight.Messaging.Messenger.Default.Unregister(this);
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
