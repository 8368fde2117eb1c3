/*
 * Adds worksheets to a ClosedXML workbook and prepares spectral data for a sound level record, all
 * read from the shared Record property. CreateSessionLogSheet writes one row per run record with
 * its time, type, cause, count and record number. When the audio option and audio data are both
 * present, it also writes sound or voice labels, sound durations and any notes. The two statistics
 * sheet methods turn an Ln histogram into level, count and percent rows, trimmed to the span that
 * holds counts. They differ only in which table, sample count and validity check they use. The
 * GetTableLimits overloads find the first and last non-zero histogram bins.
 * BuildMHSpectralLnDataTable flattens per-interval spectral Ln values into a DataTable and clears
 * and refills the two under-range format lists as a side effect.
 */
using System;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.PrileNix.Base;
using BrireTo.SDK.PrileNix.Interface;
using BrireTo.SDK.MimeMex.Properties;
using Newtonsoft.Json.Linq;
using ClosedXML.Excel;
using System.Data;

namespace BrireTo.SDK.PrileNix
{
    public partial class SlmXlsxExport: XlsxExportBase<ISlmRecord>, ISlmXlsxExport
    {
        /// <summary>
        /// Returns the indexes of the first and last non-zero bins, scanning only below both
        /// numBins and the array length. Bin 0 is skipped, so its count never affects the result.
        /// If every scanned bin is zero, the result is (1, 0), and a maximum below the minimum
        /// marks an empty range. Example: hist [5,0,3,0,7,0] with numBins 6 gives (2, 4).
        /// </summary>
        protected (int,int) GetTableLimits(LnStatTable_t obaSpectra)
        {
            int[] hist = obaSpectra.lnTable.table;
            int numBins = obaSpectra.numBins;

            int lowerBound = 1;  // first bin is out of range low
            int minNonZero = lowerBound;
            int maxNonZero = 0;

            // Find the first non-zero value in the range
            for (int i = lowerBound; i < numBins && i < hist.Length; i++)
            {
                if (hist[i] != 0)
                {
                    minNonZero = i;
                    break;
                }
            }

            // Find the last non-zero value in the range
            for (int i = Math.Min(numBins, hist.Length) - 1; i >= minNonZero; i--)
            {
                // The downward scan stops at minNonZero because no bin between the lower bound and
                // minNonZero holds a count.
                if (hist[i] != 0)
                {
                    maxNonZero = i;
                    break;
                }
            }
            return (minNonZero,maxNonZero);
        }

        /// <summary>
        /// Does the same scan over one row (oba) of a two-dimensional table, starting at bin 2. The
        /// bin count depends on whether LnInfo.version is the new Ln calculation version. An
        /// all-zero row, or a table of two or fewer elements in total, yields (2, 0).
        /// </summary>
        protected (int,int) GetTableLimits(int[,] lnTable, int oba)
        {
            // Find the non-zero range
            int numBins = (Record.LnInfo.version == SlmConstants.NewCalcLnVersion) ? SlmConstants.NumLnStatBins : SlmConstants.NumStatBins;
            int lowerBound = 2;             // first bin is always zero
            int minNonZero = lowerBound;
            int maxNonZero = 0;

            // Length of a two-dimensional array counts every element across all rows, not the bins
            // in one row.
            if (lnTable.Length > 2)
            {
                // Find the first non-zero value in the range
                for (int i = lowerBound; i < numBins; i++)
                {
                    if (lnTable[oba, i] != 0)
                    {
                        minNonZero = i;
                        break;
                    }
                }

                // Find the last non-zero value in the range
                for (int i = numBins - 1; i >= minNonZero; i--)
                {
                    if (lnTable[oba, i] != 0)
                    {
                        maxNonZero = i;
                        break;
                    }
                }
            }
            return (minNonZero,maxNonZero);
        }

        /// <summary>
        /// Builds one int column for the measurement number, one float column for the Ln label, and
        /// one float column per frequency label of the first interval. It then adds NumLns rows for
        /// each interval. Example: 2 intervals with NumLns 5 give 10 rows, where only rows 0 and 5
        /// carry a measurement number (1 and 2). The other cells in that column stay DBNull.
        /// </summary>
        protected DataTable BuildMHSpectralLnDataTable()
        {
            DataTable table = new DataTable();
            IntervalInfo intervals = Record.Intervals[0];
            // Both under-range format lists start empty for each build, before the column loop
            // registers formats through AddObaConditionalFormat.
            ObaFullUnderRangeFormat.Clear();
            ObaThirdUnderRangeFormat.Clear();

            // Add columns to the DataTable
            string str = Resources.GIDS_measurement;
            table.Columns.Add(str, typeof(int));
            str = "Ln";
            table.Columns.Add(str, typeof(float));
            string[] frequencyLabels = Record.GetObaFrequencyLabels(intervals.NumOba,true);
            // A band count equal to ThirdOctaveBins selects third-octave formatting, and any other
            // count is treated as full octave.
            ObaBandwidth bandwidth = (LDConstants.ThirdOctaveBins == intervals.NumOba ? ObaBandwidth.ThirdOctave : ObaBandwidth.FullOctave);
            for (int i = 0; i < frequencyLabels.Length; i++)
            {
                str = frequencyLabels[i];
                table.Columns.Add(str, typeof(float));
                // Columns.Count is read after the Add, so it equals the 1-based position of the
                // column just added.
                AddObaConditionalFormat(bandwidth, table.Columns.Count,i, FormatType.dB);

            }
            for (int k = 0; k < Record.Intervals.Count; k++)
            {
                intervals = Record.Intervals[k];
                for (int j = 0;j < SlmConstants.NumLns; j++)
                {
                    // Add rows to the DataTable
                    DataRow row = table.NewRow();
                    int col = 0;
                    // First column is k+1
                    if (j == 0)
                    {
                        // Only the first Ln row of each interval gets the number, which groups the
                        // interval's rows under one measurement.
                        row[col] = k+1;
                    }
                    col++;
                    // Second column is Ln value
                    float tmpVal = Record.LnValues[j];
                    // The Ln label comes from Record.LnValues, not from the interval, so every
                    // interval repeats the same sequence of labels.
                    row[col] = tmpVal;
                    col++;
                    for (int i = 0; i < intervals.NumOba; i++)
                    {
                        tmpVal = intervals.SpectralLn[j,i];
                        // Levels below InvalidVal are clamped up to InvalidVal, so the sheet never
                        // shows a value lower than that marker.
                        tmpVal = (tmpVal < LDConstants.InvalidVal)? LDConstants.InvalidVal : tmpVal;
                        row[col] = tmpVal; 
                        col++;
                    }
                    table.Rows.Add(row);
                }
            }
            return table;
        }

        /// <summary>
        /// Row 1 holds the headers. Columns 1 to 7 are always present, columns 8 and 9 hold sound
        /// data only when sound recording applies, and the Notes column comes last. Data starts at
        /// row 2, and the number of rows is capped at MaxExcelRows.
        /// </summary>
        public override void CreateSessionLogSheet(XLWorkbook wb)
        {
            var worksheet = wb.Worksheets.Add(LimitWorksheetNameLength(Resources.GIDS_SESSION_LOG));
            worksheet.Style.NumberFormat.Format = "General";
            worksheet.Row(1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            worksheet.Column(1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            worksheet.Column(4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            worksheet.Column(5).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            worksheet.Column(6).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            // Columns 2 and 3 receive date and time formats for their whole length, so the header
            // cells in those columns are reset to General below.
            worksheet.Column(2).Style.DateFormat.Format = this.PreferredDateFormat;
            worksheet.Column(3).Style.DateFormat.Format = this.PreferredTimeFormatMs;


            // scan all the records to see how many entries there are
            int num = Record.SessionLog.RunRecords.Count();
            // Write headers
            string str = Resources.GIDS_recordNum;
            worksheet.Cell(1, 1).Value = str;
            str = Resources.GIDS_date;
            worksheet.Cell(1, 2).Value = str;
            // Set format so General to match header format
            worksheet.Cell(1, 2).Style.NumberFormat.Format = "General";
            str = Resources.GIDS_time;
            worksheet.Cell(1, 3).Value = str;
            // Set format so General to match header format
            worksheet.Cell(1, 3).Style.NumberFormat.Format = "General";
            str = Resources.GIDS_recordType;
            worksheet.Cell(1, 4).Value = str;
            str = Resources.GIDS_cause;
            worksheet.Cell(1, 5).Value = str;
            str = "#";
            worksheet.Cell(1, 6).Value = str;
            str = Resources.GIDS_thRecord;
            worksheet.Cell(1, 7).Value = str;
            // In Ln-time mode, the column 7 header is overwritten with a different label.
            if (InstrumentMode.optLnTime == Record.Mode)
            {
                str = Resources.GIDS_record;
                worksheet.Cell(1, 7).Value = str;
            }

            // Sound columns appear only when the purchased options, masked by the user's options
            // mask, include Audio and at least one audio data entry exists.
            bool bSoundRecording = ((PurchasedOption)(Record.PurOptions & Record.UserProperties.OptionsMask.data)).HasFlag(PurchasedOption.Audio) && Record.SessionLog.AudioData.Count > 0;
            int col = 7;
            if (bSoundRecording)
            {
                str = Resources.GIDS_SOUND_RECORD;
                worksheet.Cell(1, 8).Value = str;
                col++;
                // Add second column after Sound Recording
                str = Resources.GIDS_Duration;
                worksheet.Cell(1, 9).Value = str;
                col++;
            }

            // Padding to 80 characters makes the Notes header text itself that long.
            str = Resources.GIDS_NOTES.PadRight(80);
            worksheet.Cell(1, col+1).Value = str;
            col++;
            // Setting the header row
            int maxCol = col;
            var range = worksheet.Range(1, 1, 1, col);
            range.Cells().Style.Fill.SetBackgroundColor(XLColor.FromArgb(255, 0x29, 0x46, 0x7f));
            range.Cells().Style.Font.FontColor = XLColor.GhostWhite;
            range.Cells().Style.Font.Bold = false;
            // Entries beyond the cap are dropped, and a message is written to standard error
            // instead of raising an exception.
            if (num > LDConstants.MaxExcelRows)
            {
                num = LDConstants.MaxExcelRows;
                Console.Error.WriteLine("Too Many Session Log Entries");
            }
            // Write data
            int currRow = 1;
            var audioDataInfo = Record.GetAudioData();
            for (var row = 0; row < num; ++row)
            {
                // currRow advances before the null check, so a null run record leaves a blank row
                // and keeps the sheet row aligned with row + 1.
                currRow++;

                // Write the row contents here
                RunRecord sessionRecord = Record.SessionLog.RunRecords[row];
                if (sessionRecord != null)
                {
                    worksheet.Cell(currRow, 1).Value = row+1;
                    var dateCell = worksheet.Cell(currRow, 2);
                    DateTime dtLogTime = LDConstants.Epoch;
                    // RecordDate counts seconds from LDConstants.Epoch, so a value of 90 gives
                    // Epoch plus 1.5 minutes. Columns 2 and 3 store the same OLE Automation date
                    // and differ only in display format.
                    dtLogTime = dtLogTime.AddSeconds(sessionRecord.RecordDate);
                    dateCell.Value = dtLogTime.ToOADate();
                    worksheet.Cell(currRow, 2).Style.DateFormat.Format = this.PreferredDateFormat;
                    var timeCell = worksheet.Cell(currRow, 3);
                    dtLogTime = LDConstants.Epoch;
                    dtLogTime = dtLogTime.AddSeconds(sessionRecord.RecordDate);
                    timeCell.Value = dtLogTime.ToOADate();
                    // This per-cell format replaces the column 3 millisecond format for data rows.
                    worksheet.Cell(currRow, 3).Style.DateFormat.Format = this.PreferredTimeFormat;
                    worksheet.Cell(currRow, 4).Value = SessionLog.GetLogAction(sessionRecord.Type);
                    worksheet.Cell(currRow, 5).Value = SessionLog.GetLogCause(Record, sessionRecord);
                    worksheet.Cell(currRow, 6).Value = SessionLog.GetCauseCount(Record, sessionRecord);
                    // Column 7 shows "0" for voice and preamp-on entries. Audio entries, and every
                    // entry in Ln-time mode, show THRecord + 1, and all others show THRecord
                    // unchanged. Example: THRecord 4 shows "5" for an audio entry and "4" for
                    // other types outside Ln-time mode.
                    if (ActionCause.ActionVoice == sessionRecord.Type || ActionCause.ActionPreampOn == sessionRecord.Type)
                    {
                        str = "0";
                    }
                    else if (ActionCause.ActionAudio == sessionRecord.Type)
                    {
                        str = "" + (sessionRecord.THRecord + 1);
                    }
                    else if (InstrumentMode.optLnTime == Record.Mode)
                    {
                        str = "" + (sessionRecord.THRecord + 1);
                    }
                    else
                    {
                        str = "" + (sessionRecord.THRecord);
                    }
                    worksheet.Cell(currRow, 7).Value = str;
                    // Create Column 8 Link for Sound Recording
                    var linkCell = worksheet.Cell(currRow, 8);
                    if (bSoundRecording)
                    {
                        // If this is an Exceed Mark link add it
                        if (ActionCause.ActionAudio == sessionRecord.Type)
                        {
                            // The label is only styled to look like a link with an underline and
                            // the header colour. No hyperlink target is assigned in this method.
                            linkCell.Value = Resources.GIDS_SOUND_RECORD + " " + (sessionRecord.AudioDataIndex + 1).ToString();
                            linkCell.Style.Font.Underline = XLFontUnderlineValues.Single;
                            linkCell.Style.Font.FontColor = XLColor.FromArgb(255, 0x29, 0x46, 0x7f);
                            linkCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                            var durCell = worksheet.Cell(currRow, 9);
                            var dataKey = sessionRecord.AudioDataIndex.ToString();
                            // Duration is written only when the audio info has an entry keyed by
                            // the index as a string and that entry has a "length" member. The
                            // JObject cast throws InvalidCastException if the entry is some other
                            // JSON token.
                            if (audioDataInfo != null && audioDataInfo.ContainsKey(dataKey) && ((JObject)audioDataInfo[dataKey]).ContainsKey("length"))
                            {
                                // The length is read as milliseconds, so 83250 becomes the text
                                // "00:01:23.250".
                                TimeSpan soundDuration = TimeSpan.FromMilliseconds((long)audioDataInfo[dataKey]["length"]); 
                                durCell.Value = soundDuration.ToString("hh\\:mm\\:ss\\.fff");
                                durCell.Style.DateFormat.Format = this.PreferredTimeFormatMs;
                            }
                        }
                        else if (ActionCause.ActionVoice == sessionRecord.Type)
                        {
                            linkCell.Value = Resources.GIDS_voiceRecord + " " + (sessionRecord.VoiceDataIndex+1).ToString();
                            linkCell.Style.Font.Underline = XLFontUnderlineValues.Single;
                            linkCell.Style.Font.FontColor = XLColor.FromArgb(255, 0x29, 0x46, 0x7f);
                            linkCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                        }
                    }
                    // Notes are looked up by the run record's index (row), not by the sheet row
                    // number currRow.
                    if ((null != Record.SessionLogNotes) && (Record.SessionLogNotes.TryGetValue((uint)row, out string noteData)))
                    {
                        AddSummaryRow(worksheet, currRow, maxCol, noteData, val: null);
                    }
                }
            }
            // mark the non-data section of the sheet as such
            worksheet.Column(1).Style.Font.SetBold(true);
            worksheet.Row(1).Style.Font.SetBold(false);

            // Freeze the palette header
            var sheet = worksheet.SheetView;
            sheet.FreezeRows(1);

            // Autofit the columns for the worksheet
            AdjustColumnWidths(worksheet);
        }

        /// <summary>
        /// Runs only when Record is an SlmRecord. The worksheet is added before the validity and
        /// null checks, so an invalid or missing Ln stat table leaves an empty Statistics sheet.
        /// Rows are: a section heading, column headings, one row per trimmed bin, and a total count
        /// row.
        /// </summary>
        public virtual void CreateStatisticsSheet(XLWorkbook wb)
        {
            if (this.Record is SlmRecord record)
            {
                var worksheet = wb.Worksheets.Add(LimitWorksheetNameLength(Resources.GIDS_statistics));
                worksheet.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                worksheet.Row(1).Style.Font.Bold = true;
                worksheet.Row(2).Style.Font.Bold = true;
                worksheet.Column(1).Style.Font.Bold = true;
                worksheet.Column(1).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.dB);
                worksheet.Column(2).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F0);
                worksheet.Column(3).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.Percent);

                var saveRelevantLnTable = Record.IsLnStatTableValid();
                var lnTable = Record.LnStats.lnTable.table;
                if (saveRelevantLnTable && null != lnTable)
                {
                    // Scanning never goes past NumLnStatBins, even if the table is longer.
                    var numElements = Math.Min(lnTable.Length, SlmConstants.NumLnStatBins);
                    var samples = Record.LnStats.lnTable.samples;
                    int beginOffset = 0;
                    int endOffset = 0;
                    // beginOffset first counts the leading zero bins and is then stepped back one,
                    // so the last leading zero bin appears as the "under" row. Example:
                    // [0,0,0,4,9,2,0,0] gives 3, which becomes 2.
                    for (int i = 0; i < numElements && lnTable[i] == 0; i++, beginOffset++) { }
                    if (beginOffset > 0) { beginOffset--; }
                    for (int i = beginOffset; i < numElements; i++)
                    {
                        // endOffset is set by the first zero after a non-zero bin and reset by any
                        // later non-zero bin, so it marks the start of the trailing zero run. In
                        // the example above, it is set at 2, reset at 3, and set again at 6,
                        // giving rows for bins 2 through 6.
                        if ((0 == lnTable[i]) && (0 == endOffset)) { endOffset = i; } else if (lnTable[i] != 0) { endOffset = 0; }
                    }
                    // If the table ends in a non-zero bin, the last bin becomes the "over" row
                    // despite its count. If the first bin is non-zero, beginOffset stays 0 and bin
                    // 0 is labelled "under".
                    if (0 == endOffset) { endOffset = numElements - 1; }
                    numElements = endOffset - beginOffset + 1;
                    int row = 1;
                    int col = 1;
                    int tempCount = 0;
                    float tempPercent = 0f;
                    var label = string.Empty;
                    var valueCount = string.Empty;
                    var valuePercent = string.Empty;
                    label = Resources.GIDS_statistics;
                    AddSectionHeadingRow(worksheet, row, col, label, 3);
                    ++row;
                    label = Resources.GIDS_level_dB;
                    valueCount = Resources.GIDS_count;
                    valuePercent = Resources.GIDS_percent;
                    AddSummaryRow(worksheet, row, col, label, valueCount, valuePercent);
                    ++row;
                    UInt32 totalCount = 0;
                    for (int i = beginOffset; (i - beginOffset) < numElements; i++)
                    {
                        if (i == beginOffset)
                        {
                            label = Resources.GIDS_under;
                        }
                        else if (i == endOffset)
                        {
                            label = Resources.GIDS_over;
                        }
                        else
                        {
                            // Bins between the first and last rows are labelled with their level
                            // in dB, formatted the same way as column 1.
                            label = Record.GetLevelFromLnBin(i).ToString(LDCore.GetExcelFormatString(FormatType.dB));
                        }
                        tempCount = lnTable[i];
                        // Float division means a samples value of 0 gives Infinity, or NaN for a
                        // zero count, rather than throwing.
                        tempPercent = (float)((float)tempCount / (float)samples) * 100f;
                        AddSummaryRow(worksheet, row, col, label, tempCount, tempPercent);
                        // The total sums only the rows shown, so counts in bins outside the
                        // trimmed span are not included.
                        totalCount += (UInt32)tempCount;
                        ++row;
                    }
                    label = Resources.GIDS_totalCount;
                    valueCount = string.Empty;
                    worksheet.Cell(row, 2).SetValue(totalCount);
                    AddSummaryRow(worksheet, row, col, label, valueCount);
                    // hide invalid level
                    worksheet.Range(row, 1, row, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.General;
                    // The total cell is shown in light gray when its value is at or just above
                    // InvalidVal.
                    worksheet.Cell(row, 2).AddConditionalFormat().WhenEqualOrLessThan(LDConstants.InvalidVal + 0.00002).Font.SetFontColor(XLColor.LightGray);
                    // Two rows are frozen because the section heading sits above the column
                    // headings.
                    worksheet.SheetView.FreezeRows(2);   // Freeze the header row
                    worksheet.Columns().AdjustToContents();
                }
            }
        }

        /// <summary>
        /// Builds the same Statistics sheet layout as CreateStatisticsSheet, with the same
        /// trimming, labels and totals. It reads Record.LnInfo.lnTable and LnInfo.samples and
        /// checks IsLnTableValid instead of the Ln stat table. The worksheet is again added before
        /// that check, so invalid data leaves an empty sheet.
        /// </summary>
        public virtual void CreateLegacyStatisticsSheet(XLWorkbook wb)
        {
            if (this.Record is SlmRecord record)
            {
                var worksheet = wb.Worksheets.Add(LimitWorksheetNameLength(Resources.GIDS_statistics));
                worksheet.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                worksheet.Row(1).Style.Font.Bold = true;
                worksheet.Row(2).Style.Font.Bold = true;
                worksheet.Column(1).Style.Font.Bold = true;
                worksheet.Column(1).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.dB);
                worksheet.Column(2).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F0);
                worksheet.Column(3).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.Percent);

                var saveRelevantLnTable = Record.IsLnTableValid();
                var lnTable = Record.LnInfo.lnTable;
                if (saveRelevantLnTable && null != lnTable)
                {
                    // The same NumLnStatBins cap applies to the legacy table, however long it is.
                    var numElements = Math.Min(lnTable.Length, SlmConstants.NumLnStatBins);
                    var samples = Record.LnInfo.samples;
                    int beginOffset = 0;
                    int endOffset = 0;
                    for (int i = 0; i < numElements && lnTable[i] == 0; i++, beginOffset++) { }
                    if (beginOffset > 0) { beginOffset--; }
                    for (int i = beginOffset; i < numElements; i++)
                    {
                        if ((0 == lnTable[i]) && (0 == endOffset)) { endOffset = i; } else if (lnTable[i] != 0) { endOffset = 0; }
                    }
                    if (0 == endOffset) { endOffset = numElements - 1; }
                    numElements = endOffset - beginOffset + 1;
                    int row = 1;
                    int col = 1;
                    int tempCount = 0;
                    float tempPercent = 0f;
                    var label = string.Empty;
                    var valueCount = string.Empty;
                    var valuePercent = string.Empty;
                    label = Resources.GIDS_statistics;
                    AddSectionHeadingRow(worksheet, row, col, label, 3);
                    ++row;
                    label = Resources.GIDS_level_dB;
                    valueCount = Resources.GIDS_count;
                    valuePercent = Resources.GIDS_percent;
                    AddSummaryRow(worksheet, row, col, label, valueCount, valuePercent);
                    ++row;
                    UInt32 totalCount = 0;
                    for (int i = beginOffset; (i - beginOffset) < numElements; i++)
                    {
                        if (i == beginOffset)
                        {
                            label = Resources.GIDS_under;
                        }
                        else if (i == endOffset)
                        {
                            label = Resources.GIDS_over;
                        }
                        else
                        {
                            label = Record.GetLevelFromLnBin(i).ToString(LDCore.GetExcelFormatString(FormatType.dB));
                        }
                        tempCount = lnTable[i];
                        // Percent uses LnInfo.samples as its denominator, so it can differ from
                        // count divided by the displayed total.
                        tempPercent = (float)((float)tempCount / (float)samples) * 100f;
                        AddSummaryRow(worksheet, row, col, label, tempCount, tempPercent);
                        totalCount += (UInt32)tempCount;
                        ++row;
                    }
                    label = Resources.GIDS_totalCount;
                    valueCount = string.Empty;
                    worksheet.Cell(row, 2).SetValue(totalCount);
                    AddSummaryRow(worksheet, row, col, label, valueCount);
                    // hide invalid level
                    worksheet.Range(row, 1, row, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.General;
                    worksheet.Cell(row, 2).AddConditionalFormat().WhenEqualOrLessThan(LDConstants.InvalidVal + 0.00002).Font.SetFontColor(XLColor.LightGray);
                    worksheet.SheetView.FreezeRows(2);   // Freeze the header row
                    worksheet.Columns().AdjustToContents();
                }
            }
        }
    }
}
