/*
 * Builds the time, calibration, calibration history and calibration-check history sections of the
 * SLM spreadsheet export from Record, and copies marine-mammal statistics into an existing summary
 * sheet. The summary-row sections take the next free row by ref and move it forward as they write.
 * The two history sections instead return the row after their data. Each history section first
 * clears DateTimeFormattedCells, then builds a DataTable whose builder records the offset of every
 * date cell, then inserts the table and applies the date format at those offsets. That clear,
 * build, insert, format order must stay intact, or the formats land on stale or missing cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.PrileNix.Base;
using BrireTo.SDK.PrileNix.Interface;
using System.Data;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SDK.PrileNix
{ 
    public partial class SlmXlsxExport : XlsxExportBase<ISlmRecord>, ISlmXlsxExport
    {
        /// <summary>
        /// Writes five summary rows in fixed order (start, stop, duration, run time, pause time)
        /// and advances r by exactly five. Each row holds either a formatted value or a localized
        /// placeholder text.
        /// </summary>
        public virtual void AddMeasurementTimeSection(IXLWorksheet ws, ref int r, int c)
        {
            String startOrEndKey = Resources.GIDS_START; // "Start";
            // One cutoff is shared by the start and stop tests, so both timestamps are judged by
            // the same rule.
            DateTime cutoffDate = new DateTime(2015, 1, 1);
            // The start is stored as seconds after LDConstants.Epoch. A StartTimeSeconds of 0
            // gives exactly the epoch, which is not later than it, so a non-831C record then shows
            // the invalid text instead of a date.
            DateTime dtStart = LDConstants.Epoch.AddSeconds(Record.StartTimeSeconds);
            if ((Record.Is831C() && dtStart > cutoffDate) || dtStart > LDConstants.Epoch)
            {
                AddSummaryRow(ws, r, c, startOrEndKey, dtStart, PreferredDateTimeFormat);
            }
            else
            {
                AddSummaryRow(ws, r, c, startOrEndKey, Resources.GIDS_invalid);
            }
            r++;
            startOrEndKey = Resources.GIDS_stop1; //"Stop";

            // The stop time uses Record.EndTime, also counted in seconds from the epoch, and goes
            // through the same date-or-invalid test as the start.
            DateTime dtEnd = LDConstants.Epoch.AddSeconds(Record.EndTime);
            if ((Record.Is831C() && dtEnd > cutoffDate) || dtEnd > LDConstants.Epoch)
            {                 
                AddSummaryRow(ws, r, c, startOrEndKey, dtEnd, PreferredDateTimeFormat);
            }
            else
            {
                AddSummaryRow(ws, r, c, startOrEndKey, Resources.GIDS_invalid);
            }
            r++;

            startOrEndKey = Resources.GIDS_Duration; // "Duration";
            // Duration is the sum of run and pause seconds. A total of zero or less writes the
            // no-duration text instead of a time.
            if ((Record.RunTime + Record.PauseTime) > 0)
            {
                TimeSpan ts = TimeSpan.FromSeconds(Record.RunTime + Record.PauseTime);
                // Spans shorter than LDConstants.HoursPerDay hours are written as a real TimeSpan
                // with the preferred millisecond format. Longer spans are built as a text string
                // that shows total hours.
                if (ts.TotalHours < LDConstants.HoursPerDay)
                {
                    AddSummaryRow(ws, r, c, startOrEndKey, ts, PreferredTimeFormatMs);
                }
                else
                {
                    // The hours come from truncated TotalHours padded to two digits, and the
                    // separator comes from the current culture. For example, 90061.5 s gives 25
                    // hours, 1 minute, 1 second and 500 ms, which is "25:01:01.500" under a
                    // culture using a dot. The cell then holds text, not a number.
                    String val = String.Format($"{Math.Truncate(ts.TotalHours):00}:{ts.Minutes:00}:{ts.Seconds:00}{System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator}{ts.Milliseconds:0}");
                    AddSummaryRow(ws, r, c, startOrEndKey, val);
                }
            }
            else
            {
                AddSummaryRow(ws, r, c, startOrEndKey, Resources.GIDS_noDuration);
            }
            r++;
            startOrEndKey = Resources.GIDS_runTime; // "Run Time";
            // Run time alone uses the same short/long split, but its long form writes the hours
            // without two-digit padding. A RunTime of zero or less writes the no-run-time text.
            TimeSpan tsRun = TimeSpan.FromSeconds(Record.RunTime);
            if (Record.RunTime > 0)
            {
                if (tsRun.TotalHours < LDConstants.HoursPerDay)
                {
                    AddSummaryRow(ws, r, c, startOrEndKey, tsRun, PreferredTimeFormatMs);
                }
                else
                {
                    String val = String.Format("{0}:{1:00}:{2:00}{3}{4:0}", Math.Truncate(tsRun.TotalHours), tsRun.Minutes, tsRun.Seconds, System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, tsRun.Milliseconds);
                    AddSummaryRow(ws, r, c, startOrEndKey, val);
                }
            }
            else
            {
                AddSummaryRow(ws, r, c, startOrEndKey, Resources.GIDS_noRunTime);
            }
            r++;
            startOrEndKey = Resources.GIDS_pause; // "Pause Time";
            // Pause time has no zero check, so a zero pause is written as a zero TimeSpan rather
            // than a placeholder. The tsRun variable is reused here for the pause span.
            tsRun = TimeSpan.FromSeconds(Record.PauseTime);
            if (tsRun.TotalHours < LDConstants.HoursPerDay)
            {
                AddSummaryRow(ws, r, c, startOrEndKey, tsRun, PreferredTimeFormatMs);
            }
            else
            {
                String val = String.Format("{0}:{1:00}:{2:00}{3}{4:0}", Math.Truncate(tsRun.TotalHours), tsRun.Minutes, tsRun.Seconds, System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, tsRun.Milliseconds);
                AddSummaryRow(ws, r, c, startOrEndKey, val);
            }
            r++;
        }

        /// <summary>
        /// Writes the pre-calibration date, an optional audio calibration constant row, the
        /// post-calibration date and the calibration deviation. This advances r by three rows, or
        /// by four when the firmware test adds the constant row.
        /// </summary>
        public virtual void AddPrePostCalibrationSection(IXLWorksheet ws, ref int r, int c)
        {
            Single calOffset;
            string sTemp;
            String excelFormat;
            string sKey = String.Empty;
            string sUnit;

            Calibration calPre = Record.GetPreCalData(false);
            Calibration calPost = Record.GetPostCalData();
            sKey = Resources.GIDS_preCalibration;
            // A calibration counts as present only when the object is non-null and its
            // CalibrationDate is positive. The same test gates the audio constant and the
            // deviation further down.
            if (calPre != null && calPre.CalibrationDate > 0)
            {
                DateTime dtCalibrationDate = calPre.GetCalDateTime();
                AddSummaryRow(ws, r, c, sKey, dtCalibrationDate, PreferredDateTimeFormat);
            }
            else
            {
                sTemp = Resources.GIDS_none;
                AddSummaryRow(ws, r, c, sKey, sTemp);
            }
            r++;
            // The audio constant row exists only for firmware at or above the given version. Older
            // firmware skips it, and r is not advanced for it.
            if (Record.FwVersion.VersionGreaterOrEqualTo("4.6.3.202"))
            {
                sKey = Resources.GIDS_audioCalibrationConstant;
                if (calPre != null && calPre.CalibrationDate > 0)
                {
                    // The computed factor is stored in the _audioCalibrationFactorForPcm16 field,
                    // so it stays on the exporter after this section runs. Multiplying by 32768
                    // (2^15) scales it to match the normalized-audio unit label. "E6" gives six
                    // decimals in scientific notation, so 1e-9 × 32768 becomes "3.276800E-005".
                    _audioCalibrationFactorForPcm16 = _mmProtection.GetMeterAudioCalConstant(Record);
                    sTemp = (_audioCalibrationFactorForPcm16 * 32768).ToString("E6");
                    AddSummaryRow(ws, r, c, sKey, sTemp, $"Pa / {LDConstants.MicroPa} / {Resources.GIDS_sample}" + $"   ({Resources.GIDS_forNormalizedAudioData})");
                    // Merges the four cells from c+2 to c+5 on this row and centres them, so the
                    // long unit label has room to show.
                    ws.Range(r, c + 2, r, c + 5).Merge().Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                }
                else
                {
                    sTemp = Resources.GIDS_MeterNotCalibrated;
                    AddSummaryRow(ws, r, c, sKey, sTemp);
                }
                r++;
            }
            sKey = Resources.GIDS_postCalibration;
            if (calPost != null && calPost.CalibrationDate > 0)
            {
                DateTime dtCalibrationDate = calPost.GetCalDateTime();
                AddSummaryRow(ws, r, c, sKey, dtCalibrationDate, PreferredDateTimeFormat);
            }
            else
            {
                sTemp = Resources.GIDS_none;
                AddSummaryRow(ws, r, c, sKey, sTemp);
            }
            r++;
            sKey = Resources.GIDS_calibrationDeviation;
            calOffset = 0;
            sTemp = string.Empty;
            sUnit = "dB";
            excelFormat = LDCore.GetExcelFormatString(FormatType.F2);

            // The deviation needs both calibrations present. If the post calibration is a session
            // log, its own offset is used as-is. Otherwise, if only the pre calibration is a
            // session log, the result is unknown. Otherwise it is post minus pre, so offsets of
            // 0.10 and 0.25 give 0.15 dB shown with two decimals.
            if (calPre != null && calPre.CalibrationDate > 0 && calPost != null && calPost.CalibrationDate > 0)
            {
                if (calPost.SessionLog)
                {
                    calOffset = calPost.CalibrationOffset; ;
                }
                else if (calPre.SessionLog)
                {
                    sTemp = Resources.GIDS_UNKNOWN; ;
                }
                else
                {
                    calOffset = calPost.CalibrationOffset - calPre.CalibrationOffset;
                }
            }
            else
            {
                sTemp = "---";
            }
            // An empty sTemp is the signal that calOffset holds a real result. Then a numeric cell
            // with a dB unit and F2 format is written; any other text is written as-is.
            if(String.IsNullOrEmpty(sTemp))
            {
                AddSummaryRow(ws, r, c, sKey, calOffset, sUnit, null, excelFormat);
            }
            else
            {
                AddSummaryRow(ws, r, c, sKey, sTemp);
            }
            r++;
        }


        /// <summary>
        /// Writes a section heading, a bold column-name row, and one row per valid calibration
        /// history entry. It returns the first row after the data. Clearing DateTimeFormattedCells
        /// before BuildCalHistoryDataTable is required because the builder appends the date-cell
        /// offsets that this method reads after insertion.
        /// </summary>
        public virtual int AddCalHistorySection(IXLWorksheet ws, int r, int c)
        {
            IList<String[]> headingList = new List<String[]>(); // List that stores the row data before its added to the worksheet
            IXLRange rangeCalHistoryList = null;
            DateTimeFormattedCells.Clear(); // reset all the date formats since new ones will be added
            DataTable tblCalHistoryList = BuildCalHistoryDataTable();
            String sKey = Resources.GIDS_calibrationHistory;

            AddSectionHeadingRow(ws, r, 1, sKey, SpartanConstants.SpreadsheetDefaultLastColumn);
            r++;
            // The heading row is taken from the DataTable's own column names, so headings and data
            // columns stay in step if columns change.
            headingList.Add(tblCalHistoryList.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToArray());
            var rowLblCalHistHeading = ws.Cell(r, c).InsertData(headingList);
            ws.Row(r).Style.Font.Bold = true;
            ws.Range(r, c + 1, r, rowLblCalHistHeading.LastColumn().ColumnNumber()).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            r++;
            rangeCalHistoryList = ws.Cell(r, c).InsertData(tblCalHistoryList);
            foreach (CellReference refTemp in DateTimeFormattedCells)
            {
                // Offsets are relative to the first data row and the start column. For example,
                // the second entry's date, at row offset 1 and column offset 1, is formatted at
                // (r+1, c+1).
                ws.Cell(r + refTemp.NumRow, c + refTemp.NumColumn).Style.DateFormat.Format = PreferredDateTimeFormat;
            }
            // This range starts at absolute column 3, not at a column relative to c. With c = 1
            // that is the first numeric column (dB re 1V/Pa), and from there all columns are
            // right-aligned and given two-decimal format.
            ws.Range(r, 3, rangeCalHistoryList.LastRow().RowNumber(), rangeCalHistoryList.LastColumn().ColumnNumber()).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            ws.Range(r, 3, rangeCalHistoryList.LastRow().RowNumber(), rangeCalHistoryList.LastColumn().ColumnNumber()).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F2);
            r = rangeCalHistoryList.LastRow().RowNumber() + 1; // reset row number past the last row of data            

            return r;
        }

        /// <summary>
        /// Overwrites values in the existing summary sheet only when the record has marine mammal
        /// results and a sheet with the localized summary name exists. A null result list counts as
        /// empty, and in either missing case nothing is written.
        /// </summary>
        private void InsertMarineMammalsIntoSummaryWorksheet(XLWorkbook workbook)
        {
            if ((Record.MarineMammalsResults?.Count ?? 0) > 0)
            {
                // Writing starts one row below the stored SummaryWorksheetRow. That row must
                // already have been set when the summary sheet was built. The fixed columns 2 to 5
                // hold RMS, SEL, peak and P90.
                int r = Record.MarineMammalsSummary.SummaryWorksheetRow + 1;
                int rmsCol = 2;
                int selCol = 3;
                int peakCol = 4;
                int p90Col = 5;

                if (workbook.Worksheets.TryGetWorksheet(Resources.GIDS_summary, out IXLWorksheet summaryWorksheet))
                {
                    summaryWorksheet.Cell(r, rmsCol).Value = Record.MarineMammalsSummary.RmsMax;
                    summaryWorksheet.Cell(r, selCol).Value = Record.MarineMammalsSummary.SelMax;
                    summaryWorksheet.Cell(r, peakCol).Value = Record.MarineMammalsSummary.PeakMax;
                    summaryWorksheet.Cell(r, p90Col).Value = Record.MarineMammalsSummary.P90Max;

                    // The next three rows hold max, mean and median for all four metrics. After
                    // those come the mammal and fish cumulative SEL, in the SEL column only, and
                    // finally the result count in the RMS column.
                    ++r;
                    summaryWorksheet.Cell(r, rmsCol).Value = Record.MarineMammalsSummary.RmsMean;
                    summaryWorksheet.Cell(r, selCol).Value = Record.MarineMammalsSummary.SelMean;
                    summaryWorksheet.Cell(r, peakCol).Value = Record.MarineMammalsSummary.PeakMean;
                    summaryWorksheet.Cell(r, p90Col).Value = Record.MarineMammalsSummary.P90Mean;

                    ++r;
                    summaryWorksheet.Cell(r, rmsCol).Value = Record.MarineMammalsSummary.RmsMed;
                    summaryWorksheet.Cell(r, selCol).Value = Record.MarineMammalsSummary.SelMed;
                    summaryWorksheet.Cell(r, peakCol).Value = Record.MarineMammalsSummary.PeakMed;
                    summaryWorksheet.Cell(r, p90Col).Value = Record.MarineMammalsSummary.P90Med;

                    ++r;
                    summaryWorksheet.Cell(r, selCol).Value = Record.MarineMammalsSummary.MammalsCumSEL;

                    ++r;
                    summaryWorksheet.Cell(r, selCol).Value = Record.MarineMammalsSummary.FishCumSEL;

                    ++r;
                    summaryWorksheet.Cell(r, rmsCol).Value = Record.MarineMammalsSummary.Count;
                }
            }
        }

        /// <summary>
        /// Produces one heading row with three labels and a blank fourth cell, followed by the
        /// third-octave frequency labels from Record.
        /// </summary>
        private IList<String[]> BuildCalHistoryHeadings()
        {
            IList<String[]> headingList = new List<String[]>();
            String[] formatRow = new String[LDConstants.ThirdOctaveBins + 4]; // add 4 to third octave bins to show the valid columns
            String[] freqColumns = new String[LDConstants.ThirdOctaveBins];
            int i = 0;

            formatRow[i++] = "Preamp";
            formatRow[i++] = Resources.GIDS_date;
            formatRow[i++] = "dB re 1V/Pa";
            formatRow[i++] = " ";
            freqColumns = Record.GetObaFrequencyLabels(LDConstants.ThirdOctaveBins);
            for (int j = 0; j < freqColumns.Length; j++)
            {
                formatRow[i++] = freqColumns[j];
            }
            headingList.Add(formatRow);

            return headingList;
        }

        /// <summary>
        /// The columns are preamp name, date, sensitivity in dB re 1V/Pa, sensitivity in mV/Pa, and
        /// one Single column per third-octave frequency label. DataTable column names must be
        /// unique, so a frequency label equal to a fixed heading would make Columns.Add throw.
        /// </summary>
        private DataTable BuildCalHistoryDataTable()
        {
            DataTable tblCalHistoryList = new DataTable();
            String temp = string.Empty;
            String[] freqColumns = new String[LDConstants.ThirdOctaveBins];
            temp = "Preamp";
            tblCalHistoryList.Columns.Add(temp, typeof(String));
            temp = Resources.GIDS_date;
            tblCalHistoryList.Columns.Add(temp, typeof(DateTime));
            temp = "dB re 1V/Pa";
            tblCalHistoryList.Columns.Add(temp, typeof(Single));
            temp = "mV/Pa";
            tblCalHistoryList.Columns.Add(temp, typeof(Single));
            freqColumns = Record.GetObaFrequencyLabels(LDConstants.ThirdOctaveBins);

            foreach (var item in freqColumns)
            {
                temp = item.ToString();
                tblCalHistoryList.Columns.Add(temp, typeof(Single));
            }

            CalData2_t calHistEntry = new CalData2_t();
            PreampType calPreampType;
            Single sTemp;
            int iIndex = 0;
            Single calScale;

            // Scans every stored slot of Record.CalData, indexed by calibration type and then by
            // history position. Entries with no positive calibrationDate are skipped as empty.
            for (int i = 0; i < SlmConstants.CalTypes; i++)
            {
                for (int j = 0; j < SlmConstants.CalHists; j++)
                {
                    calHistEntry = Record.CalData[i][j];
                    calPreampType = Record.GetCalTypeIndex(calHistEntry.preampType);
                    if (calHistEntry.calibrationDate > 0)
                    {
                        // An entry is listed only when its preamp type maps back to the slot it
                        // was stored in, or when it is the 831C internal preamp, which is accepted
                        // from any slot.
                        if (i == (Int32)calPreampType || PreampType._831C_INTERNAL == calPreampType) 
                        {
                            DataRow newRow = tblCalHistoryList.NewRow();
                            // iIndex counts the rows added so far, so iIndex - 1 is the zero-based
                            // position this row takes in the table. That position is the row
                            // offset stored for the date format.
                            iIndex++;
                            Int32 iBins = calHistEntry.bins;
                            int ndx = 0;
                            newRow[ndx++] = SlmLegacy.GetPreampName(Record.MeterType, calHistEntry.preampType);
                            newRow[ndx] = TaldeFen.GetUnixTimeAsDateTime(calHistEntry.calibrationDate); // stored as seconds since 1970
                            CellReference refTemp = new CellReference(ndx++, iIndex - 1);
                            DateTimeFormattedCells.Add(refTemp);
                            // The calibration scale fills the dB column and its converted value
                            // fills the mV/Pa column.
                            calScale = calHistEntry.GetCalScale();
                            newRow[ndx++] = calScale;
                            newRow[ndx++] = calScale.SensitivityDbToMv();
                            // Spectral columns are filled only when the bin count is a full-octave
                            // or third-octave count. Any other count leaves those cells empty
                            // (DBNull).
                            if (LDConstants.FullOctaveBins == iBins || LDConstants.ThirdOctaveBins == iBins)
                            {
                                for (int k = 0; k < iBins; k++)
                                {
                                    sTemp = calHistEntry.spectralData[k];
                                    // Each full-octave value fills three consecutive third-octave
                                    // columns, with the value in the middle and zeros on both
                                    // sides. This lets octave data share the third-octave column
                                    // layout.
                                    if (LDConstants.FullOctaveBins == iBins)
                                    {
                                        newRow[ndx++] = 0;
                                        newRow[ndx++] = sTemp;
                                        newRow[ndx++] = 0;
                                    }
                                    else
                                    {
                                        newRow[ndx++] = sTemp;
                                    }

                                }
                            }
                            tblCalHistoryList.Rows.Add(newRow);
                        }
                    }
                }
            }
            return tblCalHistoryList;
        }

        /// <summary>
        /// Writes the calibration-check section only when Record is an SlmRecord. Otherwise nothing
        /// is written and r comes back unchanged. The layout and date handling follow
        /// AddCalHistorySection.
        /// </summary>
        public virtual int AddCalCheckHistorySection(IXLWorksheet ws, int r, int c)
        {
            if (Record is SlmRecord)
            {
                IList<String[]> headingList = new List<String[]>(); // List that stores the row data before its added to the worksheet
                DateTimeFormattedCells.Clear(); // reset all the date formats since new ones will be added
                DataTable tblCalCheckHistoryList = BuildCalCheckHistoryDataTable();
                String sKey = Resources.GIDS_calibrationCheckHistory;

                AddSectionHeadingRow(ws, r, 1, sKey, SpartanConstants.SpreadsheetDefaultLastColumn);
                r++;
                headingList.Add(tblCalCheckHistoryList.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToArray());
                var rowLblCalCkHistHeading = ws.Cell(r, c).InsertData(headingList);
                ws.Row(r).Style.Font.Bold = true;
                ws.Range(r, c + 1, r, rowLblCalCkHistHeading.LastColumn().ColumnNumber()).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                r++;
                var rangeCalCheckHistoryList = ws.Cell(r, c).InsertData(tblCalCheckHistoryList);
                var lastRow = rangeCalCheckHistoryList.LastRow().RowNumber();
                var lastCol = rangeCalCheckHistoryList.LastColumn().ColumnNumber();                
                foreach (CellReference refTemp in DateTimeFormattedCells)
                {
                    ws.Cell(r + refTemp.NumRow, c + refTemp.NumColumn).Style.DateFormat.Format = PreferredDateTimeFormat;
                }
                // Column c+5 is the state column: preamp, date, measured, reference and difference
                // come first.
                var irFormatConditionCol = c + 5;
                // The formula fixes the column but leaves the row relative to r, so Excel tests
                // each row's own state cell. SEARCH ignores case, and the row turns orange when
                // the state text contains the localized unstable word.
                var strIsNumberSearchCheck = $"=ISNUMBER(SEARCH(\"{Resources.GIDS_Unstable}\", ${ws.Column(irFormatConditionCol).ColumnLetter()}{r}))";
                ws.Range(r, irFormatConditionCol, lastRow, irFormatConditionCol)
                      .AddConditionalFormat()
                          .WhenIsTrue(strIsNumberSearchCheck)
                          .Fill.SetBackgroundColor(XLColor.CarrotOrange);
                var refColFirst = c + 2;
                ws.Range(r, refColFirst, lastRow, lastCol).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                // The dB number format also covers the text state column. A number format has no
                // effect on text, so those cells still show as written.
                ws.Range(r, refColFirst, lastRow, lastCol).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.dB);
                r = lastRow + 1; // reset row number past the last row of data
            }
            return r;
        }


        /// <summary>
        /// Produces one heading row with the six fixed calibration-check labels followed by the
        /// third-octave frequency labels.
        /// </summary>
        private IList<String[]> BuildCalCheckHistoryHeadings()
        {
            IList<String[]> headingList = new List<String[]>();
            String[] formatRow = new String[LDConstants.ThirdOctaveBins + 5];
            String[] freqColumns = new String[LDConstants.ThirdOctaveBins];
            int i = 0;

            formatRow[i++] = "Preamp";
            formatRow[i++] = Resources.GIDS_date;
            formatRow[i++] = CalCheckMeasuredDbHeading;
            formatRow[i++] = CalCheckReferenceDbHeading;
            formatRow[i++] = CalCheckDifferenceHeading;
            formatRow[i++] = CalCheckStateHeading;
            freqColumns = Record.GetObaFrequencyLabels(LDConstants.ThirdOctaveBins);
            for (int j = 0; j < freqColumns.Length; j++)
            {
                formatRow[i++] = freqColumns[j];
            }
            headingList.Add(formatRow);

            return headingList;
        }

        /// <summary>
        /// Builds six fixed columns (preamp, date, measured, reference, difference, state), then
        /// one Single column per third-octave label. The same unique-name rule applies as in the
        /// calibration history table.
        /// </summary>
        private DataTable BuildCalCheckHistoryDataTable()
        {
            DataTable tblCalHistoryList = new DataTable();
            String temp = "";
            String[] freqColumns = new String[LDConstants.ThirdOctaveBins];
            temp = "Preamp";
            tblCalHistoryList.Columns.Add(temp, typeof(String));
            temp = Resources.GIDS_date;
            tblCalHistoryList.Columns.Add(temp, typeof(DateTime));
            temp = CalCheckMeasuredDbHeading;
            tblCalHistoryList.Columns.Add(temp, typeof(Single));
            temp = CalCheckReferenceDbHeading;
            tblCalHistoryList.Columns.Add(temp, typeof(Single));
            temp = CalCheckDifferenceHeading;
            tblCalHistoryList.Columns.Add(temp, typeof(Single));
            temp = CalCheckStateHeading;
            tblCalHistoryList.Columns.Add(temp, typeof(string));
            freqColumns = Record.GetObaFrequencyLabels(LDConstants.ThirdOctaveBins);

            foreach (var item in freqColumns)
            {
                temp = item.ToString();
                tblCalHistoryList.Columns.Add(temp, typeof(Single));
            }

            {
                CalData2_t calHistEntry = new CalData2_t();
                Single standardLevel = 0, sTemp, tempDifference = 0, standardLevelDifference = 0;
                UInt32 flags = 0;
                int iIndex = 0;
                // CalCheckHistory keeps three parallel arrays (data, standardLevel, flags), so the
                // same index j must be read from each. An entry is listed only when its
                // calibrationDate is positive.
                for (int j = 0; j < SlmConstants.CalHists; j++)
                {
                    calHistEntry = Record.CalCheckHistory.data[j];
                    standardLevel = Record.CalCheckHistory.standardLevel[j];
                    flags = Record.CalCheckHistory.flags[j];
                    if (calHistEntry.calibrationDate > 0)
                    {
                        DataRow newRow = tblCalHistoryList.NewRow();
                        iIndex++;
                        Int32 iBins = calHistEntry.bins;
                        int ndx = 0;
                        // Both outputs are reset before the call, so an entry that GetEACalCheck
                        // does not fill shows 0 instead of the previous entry's values.
                        tempDifference = 0;
                        standardLevelDifference = 0;
                        Record.GetEACalCheck(calHistEntry, standardLevel, ref tempDifference, ref standardLevelDifference);
                        newRow[ndx++] = SlmLegacy.GetPreampName(Record.MeterType, calHistEntry.preampType);
                        newRow[ndx] = TaldeFen.GetUnixTimeAsDateTime(calHistEntry.calibrationDate); // stored as seconds since 1970
                        CellReference refTemp = new CellReference(ndx++, iIndex - 1);
                        DateTimeFormattedCells.Add(refTemp);
                        // The first filled value goes in the measured column, the stored standard
                        // level in the reference column, and the second filled value in the
                        // difference column.
                        newRow[ndx++] = tempDifference;
                        newRow[ndx++] = standardLevel;
                        newRow[ndx++] = standardLevelDifference;
                        newRow[ndx++] = FormatCalCheckState(flags);
                        if (LDConstants.FullOctaveBins == iBins || LDConstants.ThirdOctaveBins == iBins)
                        {
                            for (int k = 0; k < iBins; k++)
                            {
                                sTemp = calHistEntry.spectralData[k];
                                if (LDConstants.FullOctaveBins == iBins)
                                {
                                    newRow[ndx++] = 0;
                                    newRow[ndx++] = sTemp;
                                    newRow[ndx++] = 0;
                                }
                                else
                                {
                                    newRow[ndx++] = sTemp;
                                }
                            }
                        }
                        tblCalHistoryList.Rows.Add(newRow);
                    }
                }
                return tblCalHistoryList;
            }
        }

        /// <summary>
        /// Maps the check flags to display text. Exactly Complete gives the stable text. Otherwise
        /// each set Unstable, UnderRange or Overload bit adds its text in that order, joined by ",
        /// ", so Unstable plus Overload gives "Unstable, Overload" in localized form. With none of
        /// those bits set, the result is the stable text again.
        /// </summary>
        private static string FormatCalCheckState(uint flags)
        {
            CalCheckState state = (CalCheckState)flags;
            if (state == CalCheckState.Complete)
            {
                return Resources.GIDS_stable;
            }

            List<string> notes = new List<string>();
            // The unstable text added here is the same resource that the conditional format in
            // AddCalCheckHistorySection searches for. Changing one without the other would stop
            // the highlight.
            if ((state & CalCheckState.Unstable) != 0)
            {
                notes.Add(Resources.GIDS_Unstable);
            }
            if ((state & CalCheckState.UnderRange) != 0)
            {
                notes.Add(CalCheckUnderRangeText);
            }
            if ((state & CalCheckState.Overload) != 0)
            {
                notes.Add(Resources.GIDS_overload);
            }
            return notes.Count > 0 ? string.Join(", ", notes) : Resources.GIDS_stable;
        }
    }
}
