/*
 * Links notes (markers) to worksheet cells. FindRowAndColumn binary-searches a Spartan or Slm time
 * history for the marker's millisecond timestamp and stores a one-based Row and Column.
 * SetMarkerTimeStamp and GetUnixTimestampFromDateTimeCell go the other way, reading a row's
 * date/time cell and an optional Tms cell back into a time counted from LDConstants.Epoch. Columns
 * are located by header text in row 0, and SendCommentToWorksheet writes the note at the marker's
 * position.
 */
using LDConstants = BrireTo.SDK.LorvaDex.Core.SlmConstants;
using DynamicData;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.MimeMex.Properties;
using SpreadsheetGear;
using SpreadsheetGear.Windows.Controls;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace BrireTo.SelmeVex.DrasaVex.Utilities
{
    public class Notes : INotes<WorkbookView, IWorksheet>
    {
        private readonly ILogProvider _logProvider;
        private readonly ILogFile? _log;

        public string PreviousNoteStr {  get; set; } = string.Empty;

        private readonly string _cr = Environment.NewLine;
        public Notes(ILogProvider logProvider)
        {
            _logProvider = logProvider;
            _log = logProvider?.GetLog(LogType.GeneralLog);
        }

        ///https://stackoverflow.com/questions/181596/how-to-convert-a-column-number-e-g-127-into-an-excel-column-e-g-aa
        public string MapColumnNumberToLetters(int columnNumber)
        {
            string columnLetter = string.Empty;
            // Works as bijective base 26 with no zero digit, hence the minus one before each
            // modulo. For 28: 27 % 26 = 1 gives B and leaves 1; then 0 gives A, so AB. Zero or
            // negative input returns an empty string.
            while(columnNumber > 0)
            {
                int modulo = (columnNumber - 1) % 26;
                columnLetter = Convert.ToChar('A' + modulo) + columnLetter;
                columnNumber = (columnNumber - modulo) / 26;
            }
            return columnLetter;
        }


        public IMarkerInfo SendCommentToWorksheet(WorkbookView wbv, ILDRecordWithMetaRecord<IMetaDataRecord> rec, IMarkerInfo marker)
        {
            bool tmsEnabled = rec.TmsEnabled;
            IMetaDataRecord? metaData = rec.MetaRec;
            try
            {
                // The marker's English sheet name is mapped to the localized one before lookup; if
                // no sheet matches, nothing is written.
                string worksheetName = GetLocalizedWorksheetName(marker.Worksheet);
                IWorksheet? worksheet = wbv.ActiveWorkbook.Worksheets[worksheetName];
                if (worksheet != null)
                {
                    // A marker with a valid one-based position gets its timestamp read from the
                    // date/time column of the worksheet.
                    if (marker.Row > 0 && marker.Column > 0)
                    {
                        int dateTimeColumn = FindTimeStampColumn(worksheet);
                        SetMarkerTimeStamp(worksheet, marker, dateTimeColumn, tmsEnabled);
                    }

                    if (metaData != null)
                    {
                        // The empty-content check runs before the write, so an empty note drops
                        // the stored marker and blanks the cell. One-based Row and Column become
                        // zero-based indexes; without metadata nothing is written.
                        CheckIfMarkerExistsInMarkersBlock(metaData.MarkersBlock, marker);
                        worksheet.Cells[marker.Row - 1, marker.Column - 1].Value = marker.Content;
                        metaData.IsModified = true;
                    }
                }
            }
            catch(Exception ex)
            {
                LogFileStd.WriteLog($"DrasaVexViewModel.cs: InsertCommensIntoWorksheet(): Exception: {ex.Message}{_cr}Stack Trace: {ex.StackTrace}");
            }
            return marker;
        }


        public void CheckIfMarkerExistsInMarkersBlock(ICommentMetaBlock commentBlock, IMarkerInfo comment)
        {
            // A stored marker matches on sheet name and millisecond timestamp together. Only empty
            // new content acts: the match is removed and null content becomes "".
            int index = commentBlock.Markers.FindIndex(0, commentBlock.Markers.Count, x => x.Worksheet == comment.Worksheet && x.UnixTimeStampMs == comment.UnixTimeStampMs);
            if (index >= 0)
            {
                if (string.IsNullOrEmpty(comment.Content))
                {
                    commentBlock.Markers.RemoveAt(index);
                    comment.Content = "";
                }
            }
        }

        /// <summary>
        /// rowNumber is one-based, and the cell may hold a date string or an OLE Automation date.
        /// Any other type, or a value of 0, leaves success false. Tms is added to the milliseconds
        /// only: 10 s after the epoch with Tms 300 gives (true, 10, 10300). An exception is logged
        /// and returns false with any values already computed.
        /// </summary>
        public (bool, uint, ulong) GetUnixTimestampFromDateTimeCell(IWorksheet worksheet, int rowNumber, bool tmsOption)
        {
            bool success = false;
            ulong milliseconds = 0;
            uint seconds = 0;
            try
            {
                double dateTimeDouble = 0;
                int column = FindTimeStampColumn(worksheet);

                object? objDt = worksheet.Cells[rowNumber - 1, column].Value;
                if (objDt?.GetType() == typeof(string))
                {
                    if (DateTime.TryParse((string)objDt, out DateTime dateTime))
                    {
                        dateTimeDouble = dateTime.ToOADate();
                    }
                }
                else if (objDt?.GetType() == typeof(double))
                {
                    dateTimeDouble = (double)objDt;
                }

                if (dateTimeDouble != 0)
                {
                    TimeSpan ts = DateTime.FromOADate(dateTimeDouble) - LDConstants.Epoch;
                    milliseconds = (ulong)ts.TotalMilliseconds;
                    seconds = (uint)ts.TotalSeconds;

                    int milliseconds2 = 0;
                    if (tmsOption)
                    {
                        int tmsColumn = FindColumnWithHeading(worksheet, "Tms");
                        if (tmsColumn > 0)
                        {
                            string? tms = worksheet.Range[rowNumber - 1, tmsColumn].Value.ToString();
                            milliseconds2 = string.IsNullOrEmpty(tms) ? 0 : Int32.Parse(tms);
                            milliseconds += (ulong)milliseconds2;
                        }
                    }

                    success = true;
                }
            }
            catch(Exception ex)
            {
                _log?.Error(ex);
            }
            return (success, seconds, milliseconds);
        }

        /// <summary>
        /// Returns a zero-based column, or -1, trying the date/time heading before the time
        /// heading.
        /// </summary>
        public int FindTimeStampColumn(IWorksheet worksheet)
        {
            return FindColumnWithHeading(worksheet, Resources.GIDS_dateTime, Resources.GIDS_time);
        }

        /// <summary>
        /// Searches row 0 up to one past the used column count for whole-cell matches. Headings are
        /// tried in order and the first found wins; the result is -1 when none match.
        /// </summary>
        public int FindColumnWithHeading(IWorksheet worksheet, params string[] headings)
        {
            int column2 = worksheet.UsedRange.ColumnCount + 1;
            int column = -1;
            if (worksheet != null && headings != null)
            {
                IRange range = worksheet.Range.Rows[0, 0, 0, column2];
                foreach (string heading in headings)
                {
                    IRange found = range.Find(heading, null, FindLookIn.Values, LookAt.Whole, SearchOrder.ByRows, SearchDirection.Next, true);
                    if(found != null)
                    {
                        column = found.Column;
                        break;
                    }
                }
            }
            return column;
        }

        /// <summary>
        /// dateTimeColumn is zero-based and the marker row one-based. A numeric cell is read as an
        /// OLE Automation date before trying it as a date string; failure returns false and leaves
        /// the marker unchanged.
        /// </summary>
        public bool SetMarkerTimeStamp(IWorksheet worksheet, IMarkerInfo marker, int dateTimeColumn, bool tmsEnabled = false)
        {
            bool result = false;
            int row = marker.Row - 1;
            if (dateTimeColumn >= 0)
            {
                DateTime dateTime;
                string? cellValue = worksheet.Cells[row, dateTimeColumn].Value?.ToString();
                if (double.TryParse(cellValue, out double dateTimeDouble))
                {
                    dateTime = DateTime.FromOADate(dateTimeDouble);
                    result = true;
                }
                else if (DateTime.TryParse(cellValue, out dateTime))
                {
                    result = true;
                }

                if (result)
                {
                    // The cast applies before the multiply, so 10.7 s gives 10000 ms; with Tms
                    // enabled, the integer in the next column supplies the milliseconds.
                    marker.UnixTimeStampMs = (ulong)dateTime.Subtract(LDConstants.Epoch).TotalSeconds * 1000;
                    if (tmsEnabled)
                    {
                        cellValue = (worksheet.Cells[row, (dateTimeColumn)+1].Value).ToString();
                        if (Int32.TryParse(cellValue, out int tms))
                        {
                            marker.UnixTimeStampMs += (ulong)tms;
                        }
                    }
                    result = true;
                }
            }

            return result;
        }

        public string GetEnglishWorksheetName(string name)
        {
            string result = name;
            if (name == Resources.GIDS_TIME_HISTORY) { result = "Time History"; }
            else if (name == Resources.GIDS_eventHistory) { result = "Event History"; }
            else if (name == Resources.GIDS_mm_eventHistory) { result = "MM Event History"; }
            else if (name == Resources.GIDS_measurementHistory) { result = "Measurement History"; }
            else if (name == Resources.GIDS_summary) { result = "Summary"; }
            return result;
        }
        /// <summary>
        /// Reverses GetEnglishWorksheetName except for Summary, which passes through unchanged like
        /// any unknown name.
        /// </summary>
        public string GetLocalizedWorksheetName(string name)
        {
            string result = name;
            if (name == "Time History") { result = Resources.GIDS_TIME_HISTORY; }
            else if (name == "Event History") { result = Resources.GIDS_eventHistory; }
            else if (name == "MM Event History") { result = Resources.GIDS_mm_eventHistory; }
            else if (name == "Measurement History") { result = Resources.GIDS_measurementHistory; }
            return result;
        }

        /// <summary>
        /// On a hit, Row is the index plus one and Column two past the largest metric column, so a
        /// maximum of 5 gives 7. An out-of-range timestamp sets Row to -1 and keeps Column.
        /// </summary>
        public void FindRowAndColumn(ISpartanRecord rec, IMarkerInfo markerInfo)
        {
            int timeHistoryNum = FindTimeHistoryRecordNum(rec, markerInfo);
            if (timeHistoryNum >= 0)
            {
                markerInfo.Row = ++timeHistoryNum;
                markerInfo.Column = (int)rec.MetricMetaMapping.Max(m => m.Column) + 2;
            }
            else
            {
                markerInfo.Row = -1;
            }
        }

        /// <summary>
        /// Also stores whole seconds on the marker. Out-of-range timestamps return -1, and so does
        /// an empty list, because the null from FirstOrDefault makes the first comparison false.
        /// The searched entry splits milliseconds: 12345 gives Timestamp 12 and Tms 345.
        /// </summary>
        public int FindTimeHistoryRecordNum(ISpartanRecord rec, IMarkerInfo markerInfo)
        {
            int index = -1;
            IList<TimeHistoryEntry_t> thMngr = rec.TimeHistory;
            markerInfo.UnixTimeStamp = (uint)((markerInfo.UnixTimeStampMs / 1000));

            if (markerInfo.UnixTimeStampMs >= thMngr.FirstOrDefault()?.TimestampMs && markerInfo.UnixTimeStampMs <= thMngr[thMngr.Count - 1].TimestampMs)
            {
                SpartanTimeHistTimeStampComparer comparer = new();
                TimeHistoryEntry_t thEntry = new TimeHistoryEntry_t { Timestamp = markerInfo.UnixTimeStamp };
                thEntry.Tms = (uint)markerInfo.UnixTimeStampMs - thEntry.Timestamp * 1000;
                index = thMngr.BinarySearch(thEntry, comparer);

                // A negative result is complemented to the insertion point, then moved one forward
                // and clamped: with 10 entries an exact hit at 3 gives 4, and insertion point 9
                // stays 9.
                if (index < 0)
                    index = ~index;
                index += 1;
                if (index > thMngr.Count - 1)
                    index = thMngr.Count - 1;
            }
            return index;
        }


        /// <summary>
        /// Only a negative Row or Column is computed, so positions already set are kept; an
        /// unmatched timestamp leaves Row negative.
        /// </summary>
        public void FindRowAndColumn(ISlmRecord rec, IWorksheet ws, IMarkerInfo markerInfo)
        {
            if (markerInfo.Row < 0)
            {
                int timeHistoryNum = FindTimeHistoryRecordNum(rec, markerInfo);
                if (timeHistoryNum >= 0)
                {
                    markerInfo.Row = ++timeHistoryNum;
                }
            }

            if (markerInfo.Column < 0)
            {
                // The note goes into the Markers column, which on the time history sheet is
                // followed by the Band column; without one, into the first free column.
                int markersColumn = FindColumnWithHeading(ws, Resources.GIDS_markers);
                // A Markers heading at zero-based index 4 gives Column 5, which the write in
                // SendCommentToWorksheet turns back into index 4.
                markerInfo.Column = markersColumn >= 0 ? markersColumn + 1 : ws.UsedRange.ColumnCount + 1;
            }
        }

        /// <summary>
        /// Out-of-range whole seconds return -1. The millisecond remainder and DurFracIndex go to
        /// the comparer, since the searched record carries only seconds; the hit is shifted and
        /// clamped as in the Spartan overload.
        /// </summary>
        public int FindTimeHistoryRecordNum(ISlmRecord rec, IMarkerInfo markerInfo)
        {
            int index = -1;
            IList<TimeHistoryRecord> thMngr = rec.THMngr.THRecs;
            uint seconds = (uint)((markerInfo.UnixTimeStampMs / 1000));
            ulong milliseconds = markerInfo.UnixTimeStampMs - seconds * 1000;

            if ((seconds >= thMngr[0].TimeStamp) && (seconds <= thMngr[thMngr.Count - 1].TimeStamp))
            {
                SlmTimeHistTimeStampComparer comparer = new SlmTimeHistTimeStampComparer(rec.THMngr.DurFracIndex, (int)milliseconds);
                TimeHistoryRecord thEntry = new TimeHistoryRecord { TimeStamp = seconds };
                index = thMngr.BinarySearch(thEntry, comparer);

                if (index < 0)
                    index = ~index;
                index += 1;
                if (index > thMngr.Count - 1)
                    index = thMngr.Count - 1;
            }
            return index;
        }


    }
}
