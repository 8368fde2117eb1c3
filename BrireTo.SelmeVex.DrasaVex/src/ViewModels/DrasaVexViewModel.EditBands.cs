/*
 * Applies edit bands (offsets and exclusions over ranges of time-history intervals) to the
 * workbook's time-history and summary worksheets, and finds level bumps in Spartan data so they
 * can be stored as exclusion bands. Worksheet edits run between LDWorkbookView.GetLock and
 * ReleaseLock. The methods share the _offsetOverlay and _exclusionsOverlay arrays and the
 * _editBandsApplied counter. SLM and Spartan ranges go through AdjustSection, which rewrites cells
 * with UpdateTimeHistoryRow and then updates the record and its summary. HVM ranges go through
 * AdjustHvmSection and ToggleHvmExcludeSection, which rebuild cells from raw samples plus the
 * overlay. Bump detection runs CheckForBump over rows, with GetAverageLevel as the baseline and
 * the static BumpPrevBandEnd to keep bands apart, and CreateBumpEditBand stores each band found.
 */
#region using directives

using BrireTo.SDK.GalviLia;
using BrireTo.SDK.GalviLia.ViewModels;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.HvmCalc;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDDialogServiceStd.ViewModels;
using BrireTo.SDK.MimeMex.Properties;
using SpreadsheetGear;
using SpreadsheetGear.Windows.Controls;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BrireTo.SDK.LDDialogServiceStd.Interface;
using Newtonsoft.Json.Linq;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;

#endregion

namespace BrireTo.SelmeVex.DrasaVex.ViewModels
{
	public partial class DrasaVexViewModel : ObservableObject, IDrasaVex, IDisposable
    {
        #region Methods

        /// <summary>
        /// Replays edit bands onto freshly loaded worksheets. A Spartan record has its stored bands
        /// pushed through AdjustSection. Otherwise the HVM overlays are used to hide excluded rows
        /// and to rewrite offset rows.
        /// </summary>
        private void ApplyEditBands(DeviceType devType, int numTimeSlots, bool missingSummary)
        {
            string summaryTab = Resources.GIDS_summary;
            string timeHistoryTab = Resources.GIDS_TIME_HISTORY;

            // Kept for other members of the class; numTimeSlots also sizes the overlays allocated
            // below.
            _includedIntervals = numTimeSlots;
            try
            {
                // The lock is taken inside the try, so the finally block releases it on every exit
                // path, including the early returns.
                LDWorkbookView.GetLock();
                IWorksheet wrkSummary = LDWorkbookView.ActiveWorkbook.Worksheets[summaryTab];
                IWorksheet wrkTH = LDWorkbookView.ActiveWorkbook.Worksheets[timeHistoryTab];
                // If either worksheet is missing, nothing is applied, but the finally block still
                // clears the modified flags.
                if (wrkTH != null && wrkSummary != null)
                {
                   if (this.SpartanRecord is not null)
                   {
                        if (SpartanRecord.MetaRec.EditBandBlock.EditBands.Count > 0)
                        { 
                            DeviceType dt = DeviceType.Spartan;
                            int count = SpartanRecord.MetaRec.EditBandBlock.EditBands.Count();
                            int i = 0;
                            // i counts the bands visited, so the last band in enumeration order
                            // gets lastBand set to true.
                            foreach (var editBand in SpartanRecord.MetaRec.EditBandBlock.EditBands)
                            {
                                var startInterval = editBand.Value.Begin;
                                var endInterval = editBand.Value.End;

                                    // Only Offset and Exclude bands are replayed; they differ only
                                    // in the exclude flag passed on. Any other action, such as
                                    // Remove, is skipped.
                                    switch (editBand.Value.Action)
                                    {
                                        case EditBandAction.Offset:
                                            AdjustSection(editBand.Value.Id, startInterval, endInterval, true, editBand.Value.Offset, editBand.Value.PrevOffset, dt, false, false, i == count - 1);
                                            break;
                                        case EditBandAction.Exclude:
                                            AdjustSection(editBand.Value.Id, startInterval, endInterval, true, editBand.Value.Offset, editBand.Value.PrevOffset, dt, true, false, i == count - 1);
                                            break;
                                        default:
                                            break;
                                    }
                                i++;
                            }    
                        }
                        // The Spartan path ends here even when it has no bands, so the HVM overlay
                        // replay below never runs for a Spartan record.
                        return;
                    }

                    // Allocates the overlays with one spare slot beyond numTimeSlots, and only
                    // when they are null, so overlays built earlier keep their values.
                    _exclusionsOverlay ??= new int[numTimeSlots + 1];
                    _offsetOverlay ??= new float[numTimeSlots + 1];

                    // When the summary sheet lacks data, HVM summaries are rebuilt from the
                    // worksheet before _summaryData is copied into the record.
                    if (missingSummary)
                    {
                        if (devType == DeviceType.HVM)
                        {
                            RecalculateHvmSummary(wrkSummary);
                            HvmRecord.PopulateSummary(_summaryData);

                        }
                    }

                    // An HVM record that carries its own edit bands stops here, so the overlays
                    // are not replayed on top of it.
                    if ((_hvmRecord?.EditBands?.Count ?? 0) > 0)
                    {
                       return;
                    }

                    // Slot i maps to worksheet row i + 2 in A1 notation, because row 1 holds the
                    // column headers.
                    for (var i = 0; i < numTimeSlots; i++)
                    {
                        ////..apply exclusions?
                        if (_exclusionsOverlay[i] != 0)
                        {
                            wrkTH.Cells["A" + (i + 2)].Rows.Hidden = true;
                        }

                        //..apply offset?
                        if (_offsetOverlay[i] != 0 && (devType == DeviceType.HVM))
                        {
                            // The summary is recalculated after every offset row, not once after
                            // the loop.
                            UpdateHvmTimeHistoryRow(wrkTH, i);
                            RecalculateHvmSummary(wrkSummary);
                        }
                    }
                }
            }
            catch (Exception e)
            {
               // Exceptions are caught and dropped without notice; the finally block still runs.
               var eMsg = e.Message;
            }
            finally
            {
                // Replaying stored bands leaves both the workbook and this view model marked as
                // unmodified.
                LDWorkbookView.ActiveWorkbook.IsModified = false;
                this.IsModified = false;
                LDWorkbookView.ReleaseLock();
            }
        }

        #region helpers

        /// <summary>
        /// Adjusting logic performed by upper controls
        /// </summary>
        public void AdjustSection(int bandId, int startRow, int endRow, bool adjust, float newOffset, float oldOffset, DeviceType devType, bool exclude = false, bool remove = false, bool lastBand = false)
        {
            // Both sheet names are taken from resources; the Spartan branch below sets them again
            // to the same values.
            string summaryTab = Resources.GIDS_summary;
            string timeHistoryTab = Resources.GIDS_TIME_HISTORY;
            // Only the change between the two offsets is applied, because the cells already
            // contain the old offset. For example, newOffset 3 and oldOffset 1 add 2 to each
            // affected cell.
            var adjustBy = newOffset - oldOffset;

            // _editBandsApplied counts active bands; a non-adjusting call lowers it, but never
            // below zero.
            if (adjust)
            {
                this._editBandsApplied++;
            }
            else
            {
                if (this._editBandsApplied > 0)
                {
                    this._editBandsApplied--;
                }
            }
            
            // SLM and Spartan rows move down by one to match the worksheet layout. If both records
            // are set, the SLM branch is the one that runs.
            if (this.SlmRecord is not null || this.SpartanRecord is not null)
            {
                if (SlmRecord is not null)
                {
                    var thCount = this.SlmRecord.THMngr.NumTHRecords;

                    startRow++; // account for blank row at [0] and column header row at [1]
                    endRow++;
                }
                else if (SpartanRecord is not null)
                {
                    try
                    {
                        startRow++; // account for blank row at [0] and column header row at [1]
                        endRow++;
                        summaryTab = Resources.GIDS_summary;
                        timeHistoryTab = Resources.GIDS_TIME_HISTORY;
                        var thCount = SpartanRecord.TimeHistory.Count();
                    }
                    catch (Exception ex)
                    {
                    }
                }
            }

            // Unlike ApplyEditBands, the lock is taken before the try. Any failure below is
            // reported through the message box and still releases the lock.
            LDWorkbookView.GetLock();
            try
            {
                IWorksheet wrkSummary = LDWorkbookView.ActiveWorkbook.Worksheets[summaryTab];
                IWorksheet wrkTH = LDWorkbookView.ActiveWorkbook.Worksheets[timeHistoryTab];
                int rowCnt = wrkTH.UsedRange.RowCount;

                // The overlay is rebuilt on every call with all values at zero, so it holds only
                // this call's delta. The cumulative offset lives in the cell values themselves.
                _offsetOverlay = new float[rowCnt + 1];
                if (wrkTH != null && wrkSummary != null)
                {
                    int numThItems = 0;
                    bool tms = false;
                    // These defaults describe the SLM layout; the Spartan branch overrides both
                    // values.
                    int firstThColumn = 4; // start of Th Column after GpsDataValid (column A,B,C) 1st Th column = D
                    int dateTimeCols = 2; // Date and Time columns
                    if (devType == DeviceType.SLM || (DeviceType.Spartan == devType))
                    {
                        if (devType == DeviceType.SLM)
                        {
                            IList<stTHItemInfo_t> tHItemInfoList = SlmRecord.TimeHistOptions.BuildTHItemInfoList(SlmRecord, true/*storedOptions*/, false/*minimal*/);

                            // Counts one column per float value, 12 per 1/1-octave set and 36 per
                            // 1/3-octave set. For example, 10 floats and one 1/1 set give 22
                            // columns.
                            numThItems = SlmRecord.THMngr.NumFloatVals + (SlmRecord.THMngr.NumOba11Vals * 12) + (SlmRecord.THMngr.NumOba13Vals * 36);
                            tms = tHItemInfoList.Where(x => x.id == THOptionId.Tms).Count() > 0;
                            // With pinned metrics, the walk skips header cells that start with "."
                            // or equal "Tms" until it reaches the first regular metric column.
                            if (_pinMetrics)
                            {
                                bool rltThFound = false;
                                while (!rltThFound)
                                {
                                    if (wrkTH.Cells[0, firstThColumn].Value.ToString().StartsWith(".") || ((string)wrkTH.Cells[0, firstThColumn].Value == "Tms"))
                                    {
                                        firstThColumn++;
                                    }
                                    else
                                    {
                                        // When Tms is present, this steps back one column, because
                                        // UpdateTimeHistoryRow adds one column back for Tms.
                                        if (tms) firstThColumn--;
                                        rltThFound = true;
                                    }
                                }
                            }
                        }
                        else if (DeviceType.Spartan == devType)
                        {
                            // Spartan sheets have their metrics starting at zero-based column 2
                            // and one date/time column.
                            numThItems = SpartanRecord.NumThItems;
                            firstThColumn = 2;
                            dateTimeCols = 1;
                        }
                    }

                    // apply offset to time history values
                    if (devType == DeviceType.SLM || (DeviceType.Spartan == devType))
                    {
                        int rowCount = _offsetOverlay.Length;

                        // A non-adjusting call adds nothing, so the loop below only recolours rows
                        // by their exclude/remove state.
                        float modVal = adjust ? adjustBy : 0;
                        for (int i = startRow; i <= endRow; i++)
                        {
                            // Because the overlay was just zeroed, each row's entry ends up equal
                            // to modVal. UpdateTimeHistoryRow then adds that delta to the cells.
                            _offsetOverlay[i] = _offsetOverlay[i] + modVal;
                            UpdateTimeHistoryRow(wrkTH, i, tms, numThItems, exclude, remove, firstThColumn, dateTimeCols);
                        }
                    }
                    if (devType == DeviceType.SLM)
                    {
                        // The keys are copied into a descending list first, so removing entries
                        // does not disturb the enumeration. Every Remove band is dropped, not only
                        // bandId.
                        foreach (var band in SlmRecord.MetaRec.EditBandBlock.EditBands.Keys.OrderByDescending(o => o).ToList())
                        {
                            if (SlmRecord.MetaRec.EditBandBlock.EditBands[band].Action == EditBandAction.Remove)
                            {
                                SlmRecord.MetaRec.EditBandBlock.EditBands.Remove(band);
                            }
                        }
                        RecalculateSlmSummary(wrkSummary, _groupMetrics);
                    }
                    else if (DeviceType.Spartan == devType)
                    {
                        // A Remove band resets its range in the record to offset 0 with no
                        // exclusion before the band is deleted. Any other band writes its full
                        // newOffset and exclude flag. Both calls use the shifted row numbers.
                        if (SpartanRecord.MetaRec.EditBandBlock.EditBands[bandId].Action == EditBandAction.Remove)
                        {
                            this.SpartanRecord.ModEditBandInRecord(startRow, endRow, 0, false);
                            SpartanRecord.MetaRec.EditBandBlock.EditBands.Remove(bandId);
                        }
                        else
                        {
                            this.SpartanRecord.ModEditBandInRecord(startRow, endRow, newOffset, exclude);
                        }
                        // The record recomputes the changed section before its summary is written
                        // to the summary sheet.
                        this.SpartanRecord.RecalculateModifiedSection();
                        RecalculateSpartanSummary(wrkSummary);
                    }
                }
                else
                {
                    // Without both sheets, only the overlay changes, and here a non-adjusting call
                    // subtracts the delta instead of adding zero.
                    for (int i = startRow; i <= endRow; i++)
                    {
                        _offsetOverlay[i] = _offsetOverlay[i] + (adjust ? adjustBy : -adjustBy);
                    }
                }
            }
            catch (Exception e)
            {
                // The failure text is sent as a "ShowMsgBox" message through the MVVM Light
                // messenger, not thrown.
                var msg = string.Format(Resources.GIDS_failedToApplyEditBandOffset, e.Message);
                Messenger.Default.Send(new MessagePayload("ShowMsgBox", msg));
            }
            finally
            {
                LDWorkbookView.ReleaseLock();
            }
        }

        /// <summary>
        /// AdjustHvmSection applies offsets to the time history, limited by user input intervals
        /// </summary>
        public void AdjustHvmSection(int bandId, int startRow, int endRow, bool adjust, float adjustment, DeviceType devType = DeviceType.HVM, bool exclude = false, bool remove = false)
        {
            string summaryTab = Resources.GIDS_summary;
            string timeHistoryTab = Resources.GIDS_TIME_HISTORY;

            // The band counter follows the same rule as in AdjustSection.
            if (adjust)
            {
                this._editBandsApplied++;
            }
            else
            {
                if (this._editBandsApplied > 0)
                {
                    this._editBandsApplied--;
                }
            }

            // This overlay has exactly NumberOfTimeSlots entries, one fewer than the allocation in
            // ApplyEditBands.
            if (_offsetOverlay == null && (HvmRecord != null))
            {
                _offsetOverlay = new float[HvmRecord.NumberOfTimeSlots];
            }

            // With no overlay, such as when there is no HVM record, nothing below runs; only the
            // counter above has changed.
            if (this != null && _offsetOverlay != null)
            {
                LDWorkbookView.GetLock();
                try
                {
                    IWorksheet wrkSummary = LDWorkbookView.ActiveWorkbook.Worksheets[summaryTab];
                    IWorksheet wrkTH = LDWorkbookView.ActiveWorkbook.Worksheets[timeHistoryTab];
                    if (wrkTH != null && wrkSummary != null)
                    {
                        // apply offset to time history values
                        for (int i = startRow; i <= endRow; i++)
                        {
                            // The overlay accumulates here. Calling again with adjust false and
                            // the same adjustment undoes the change; for example, +0.5 followed by
                            // removal returns the slot to 0.
                            _offsetOverlay[i] = _offsetOverlay[i] + (adjust ? adjustment : -adjustment);

                            // Each row is rebuilt from raw samples plus the overlay, so repeated
                            // calls do not compound into the cell values.
                            UpdateHvmTimeHistoryRow(wrkTH, i);
                        }

                        // The summary is rebuilt once, after the whole range is updated.
                        RecalculateHvmSummary(wrkSummary);
                    }
                    else
                    {
                        // Without both sheets, only the overlay is updated.
                        for (int i = startRow; i <= endRow; i++)
                        {
                            _offsetOverlay[i] = _offsetOverlay[i] + (adjust ? adjustment : -adjustment);
                        }
                    }
                }
                catch (Exception e)
                {
                    var msg = string.Format(Resources.GIDS_failedToApplyEditBandOffset, e.Message);
                    Messenger.Default.Send(new MessagePayload("ShowMsgBox", msg));
                }
                finally
                {
                    LDWorkbookView.ReleaseLock();
                }
            }
        }

        /// <summary>
        /// Scans all Spartan time-history rows for bumps and adds an Exclude band for each one.
        /// This runs only when the option is on and the file had no stored meta record.
        /// </summary>
        private void ApplyBumpExclusionBands(ILDRecord record)
        {
            if (record is SpartanRecord spartanRecord && SpartanG4Options.ExcludeBumpedData && !spartanRecord.FileHadMetaRecord)
            {
                // The first time-history record is fetched only to find the position of "LCpeak"
                // in its metric list. IndexOf returns -1 when that metric is absent.
                JObject timeHistoryRows = spartanRecord.GetTimeHistoryRecords(0, 1, false);
                int rowCount = spartanRecord.TimeHistory.Count;
                int lcPeakColumn = timeHistoryRows["Metrics"].ToObject<List<string>>().IndexOf("LCpeak");
                int spartanEditBandCount = spartanRecord.NumThItems;
                try
                {
                    // Resetting the last band end lets the scan start at row 1 again. During the
                    // scan it stops rows inside a found band from starting a new one.
                    BumpPrevBandEnd = -1;
                    LDWorkbookView.GetLock();
                    var wrkTH = LDWorkbookView.ActiveWorkbook.Worksheets[Resources.GIDS_TIME_HISTORY];
                    // Rows start at 1, so row 0 is never a bump candidate.
                    for (int i = 1; i < rowCount;i++)
                    {
                        var (bandStart,bandEnd) = CheckForBump(rowCount, lcPeakColumn, spartanEditBandCount, wrkTH, i);

                        // A band is stored when a start was found and the end is past row 0.
                        if (bandStart >= 0 && bandEnd > 0)
                        {
                            CreateBumpEditBand(spartanRecord, bandStart, bandEnd);
                        }
                    }
                }
                catch { return; }
                finally
                {
                    LDWorkbookView.ReleaseLock();
                }
            }
        }

        /// <summary>
        /// Checks a single row for a bump. BumpPrevBandEnd is not reset here, so earlier calls
        /// still block rows up to the last band end.
        /// </summary>
        private void ApplyBumpExclusionBand(ILDRecord record, IWorksheet timeHistory, int row)
        {
            if (record is SpartanRecord spartanRecord && SpartanG4Options.ExcludeBumpedData && !spartanRecord.FileHadMetaRecord)
            {
                JObject timeHistoryRows = spartanRecord.GetTimeHistoryRecords(0, 1, false);
                int rowCount = spartanRecord.TimeHistory.Count;
                int lcPeakColumn = timeHistoryRows["Metrics"].ToObject<List<string>>().IndexOf("LCpeak");
                int spartanEditBandCount = spartanRecord.NumThItems;
                try
                {
                    LDWorkbookView.GetLock();

                    var (bandStart, bandEnd) = CheckForBump(rowCount, lcPeakColumn, spartanEditBandCount, timeHistory, row);

                    // Unlike the full scan, this also drops results whose start equals their end.
                    if (bandStart >= 0 && bandEnd > 0 && bandStart != bandEnd)
                    {
                        CreateBumpEditBand(spartanRecord, bandStart, bandEnd);
                    }
                }
                catch { return; }
                finally
                {
                    LDWorkbookView.ReleaseLock();
                }
            }
        }

        /// <summary>
        /// Returns the start and end rows of a run of elevated values around the given row, or (-1,
        /// -1). The result can only start at row - 1, and BumpPrevBandEnd is moved to the new band
        /// end.
        /// </summary>
        public static (int,int) CheckForBump(int rowCnt, int column, int metricCnt, IWorksheet timeHistory, int row)
        {
            int start = -1; int end = -1;

            // is LCpeak value present and we have not checked the row already
            if (!string.IsNullOrEmpty((string)timeHistory.Cells[row, metricCnt+2].Value) && row > BumpPrevBandEnd)
            {
                // A row is checked only when the cell after the metric columns holds a non-empty
                // string and the row lies past the last band found.
                double average = GetAverageLevel(rowCnt,column, timeHistory, row);

                // unable to determine average based on rows present
                if (average < 0) return (-1, -1);

                int checkCnt = MIN_COL_COUNT;
                // The window is MIN_COL_COUNT rows, cut down when too few rows remain after the
                // current one.
                checkCnt = rowCnt > (row + checkCnt - 2) ? checkCnt : rowCnt - row + 1;

                for (int j = -1; j < checkCnt; j++)
                {
                    // A row counts as elevated when its value exceeds the average by more than
                    // BumpCheckMinDelta. A quiet row at j = -1 does not end the search, but the
                    // first quiet row from j = 0 onward does. For example, with rows 10 and 11
                    // elevated and row 12 quiet, checking row 10 gives (10, 11).
                    if (((row + j) < rowCnt) && ((double)timeHistory.Cells[row+j, column].Value - average > SpartanConstants.BumpCheckMinDelta))
                    {
                        start = start == -1 ? row+j : start;
                        end = row + j;
                    }
                    else if (j >= 0)
                    {
                        break;
                    }
                }
                if (start > 0 && start > BumpPrevBandEnd)
                {
                    /* a Bump is when there is one value that causes the Leq to change. Instead of having
                     * a band programed for 1 row worth of info we want to remove the line and 2 lines surpassing the 
                     * bump to make sure we covert the band programmed into the SPL-G4 device
                     */
                    end = start == end ? end + 1 : end;
                    // A single-row run is widened to two rows. For example, (10, 10) becomes (10,
                    // 11), and 11 becomes the new BumpPrevBandEnd.
                    BumpPrevBandEnd = end;
                }
            }
            return (start,end);
        }

        /// <summary>
        /// Averages the column over a window chosen near the row. Returns -1 when the sheet has
        /// fewer than 5 rows, or has exactly 5 rows and row is above 0.
        /// </summary>
        public static double GetAverageLevel(int rowCnt, int column, IWorksheet timeHistory, int row)
        {
            double level = 0;
            int start = 0;
            int checkCnt = SpartanConstants.BumpCheckRowsToAverage;

            // When enough rows lie before the row, it averages BumpCheckRowsToAverage rows ending
            // at row - 2. For example, with 5 rows to average, row 20 uses rows 14 to 18.
            if (row >= checkCnt+2)
            {
                start = row - (checkCnt+1);
            }
            else if (rowCnt > (row + checkCnt+3))
            {
                // Otherwise it uses the rows after the row, starting at row + 4. Neither of these
                // windows includes rows row - 1 to row + 3, which CheckForBump inspects.
                start = row + 4;
            }
            else {

                if ((rowCnt == 5 && row > 0)||(rowCnt < 5)) return -1;

                // On short sheets, the side with more rows is used: either rows 1 to row - 1, or
                // the rows from row + 4 to the end.
                if ((row - 1) >= (rowCnt - row - 4))
                {
                    checkCnt = row - 1;
                    start = row - checkCnt;
                }
                else
                {
                    checkCnt = rowCnt - row - 4;
                    start = row+4;
                }
            }

            for (int i = 0; i < checkCnt; i++)
            {
                // The cell values are cast to double, so a non-numeric cell throws to the caller.
                level += (double)(timeHistory.Cells[start + i, column]).Value;
            }

            level /= checkCnt;
            return level;
        }

        private static void CreateBumpEditBand(ILDRecord record, int begin, int end)
        {
            // CheckForBump returns worksheet rows, and edit bands use zero-based intervals, so
            // both ends move down by one.
            begin = begin - 1; // make row values (1 based) to new method 0 based 
            end = end - 1;
            if (record is SpartanRecord spartanRecord)
            {
                int bandId = EditBandHelper.GetNextEditBandId(record);
                var editBandInfo = new EditBandInfo(bandId, EditBandAction.Exclude, begin, end, 0f);
                // The band is added as Exclude with a zero offset, and only when its id is not
                // already in use.
                if (!spartanRecord.MetaRec.EditBandBlock.EditBands.ContainsKey(bandId))
                {
                    spartanRecord.MetaRec.EditBandBlock.EditBands.Add(bandId, editBandInfo);
                }
            }
        }

        /// <summary>
        /// Rebuilds one HVM time-history row from the raw sample plus its overlay offset. The row
        /// is then tinted and the offset shown, or the offset cleared, unless the slot is excluded.
        /// </summary>
        private void UpdateHvmTimeHistoryRow(IWorksheet timeHistory, int i)
        {
            // Each axis value is floored at zero after the offset is added. SAMV mode places the Y
            // and Z columns further to the right.
            timeHistory.Cells["C" + (i + 2)].Value = Math.Max(0.0f, HvmRecord.HVMSampleData[i].RmsX + _offsetOverlay[i]);
            timeHistory.Cells[((HvmRecord.Mode == OperatingMode.SamvMode) ? "F" : "E") + (i + 2)].Value = Math.Max(0.0f, HvmRecord.HVMSampleData[i].RmsY + _offsetOverlay[i]);
            timeHistory.Cells[((HvmRecord.Mode == OperatingMode.SamvMode) ? "I" : "G") + (i + 2)].Value = Math.Max(0.0f, HvmRecord.HVMSampleData[i].RmsZ + _offsetOverlay[i]);
            // The magnitude squares the unclamped sums. For example, RmsX 0.2 with offset -0.5
            // shows 0 on the X cell but adds 0.09 to the magnitude.
            timeHistory.Cells[((HvmRecord.Mode == OperatingMode.SamvMode) ? "L" : "I") + (i + 2)].Value = Math.Sqrt(Math.Max(0d, Math.Pow((HvmRecord.HVMSampleData[i].RmsX+ _offsetOverlay[i]),2))+ Math.Max(0d, Math.Pow((HvmRecord.HVMSampleData[i].RmsY + _offsetOverlay[i]),2))+ Math.Max(0d, Math.Pow((HvmRecord.HVMSampleData[i].RmsZ + _offsetOverlay[i]),2)));
            timeHistory.Cells["D" + (i + 2)].Value = Math.Max(0.0f, HvmRecord.HVMSampleData[i].PeakX+ _offsetOverlay[i]);
            timeHistory.Cells[((HvmRecord.Mode == OperatingMode.SamvMode) ? "G" : "F") + (i + 2)].Value = Math.Max(0.0f, HvmRecord.HVMSampleData[i].PeakY+ _offsetOverlay[i]);
            timeHistory.Cells[((HvmRecord.Mode == OperatingMode.SamvMode) ? "J" : "H") + (i + 2)].Value = Math.Max(0.0f, HvmRecord.HVMSampleData[i].PeakZ+ _offsetOverlay[i]);
            timeHistory.Cells[((HvmRecord.Mode == OperatingMode.SamvMode) ? "M" : "J") + (i + 2)].Value = Math.Sqrt(Math.Max(0d, Math.Pow((HvmRecord.HVMSampleData[i].PeakX + _offsetOverlay[i]), 2)) + Math.Max(0d, Math.Pow((HvmRecord.HVMSampleData[i].PeakY + _offsetOverlay[i]), 2)) + Math.Max(0d, Math.Pow((HvmRecord.HVMSampleData[i].PeakZ + _offsetOverlay[i]), 2)));

            // The offset is shown in column R in SAMV mode and in column M otherwise.
            string offsetColumn = HvmRecord.Mode == OperatingMode.SamvMode ? "R" : "M";

            if (_exclusionsOverlay == null)
            {
                _exclusionsOverlay = new int[HvmRecord.NumberOfTimeSlots];
            }
            if (_offsetOverlay == null)
            {
                _offsetOverlay = new float[HvmRecord.NumberOfTimeSlots];
            }
            // An offset row that is not excluded shows its offset and gets a translucent blue fill
            // from column A to the offset column.
            if (_offsetOverlay[i] != 0 && _exclusionsOverlay[i] == 0)
            {
                timeHistory.Cells[offsetColumn + (i + 2)].Value = _offsetOverlay[i];

                timeHistory.Cells["A"+ (i + 2) +":"+offsetColumn + (i + 2)].Rows.Interior.Color = SpreadsheetGear.Color.FromArgb(80, 107, 143, 212);
            }
            else if (_exclusionsOverlay[i] == 0)
            {
                // A row with no offset and no exclusion has its offset cleared and its fill
                // removed. Excluded rows are left as they are.
                timeHistory.Cells[offsetColumn + (i + 2)].Value = "";
                timeHistory.Cells["A" + (i + 2) + ":" + offsetColumn + (i + 2)].Rows.Interior.Color = Colors.Transparent;
            }
        }
        /// <summary>
        /// Adds the row's overlay delta to every numeric, offset-eligible metric cell in the row,
        /// then fills the row with the colour for its state.
        /// </summary>
        private void UpdateTimeHistoryRow(IWorksheet timeHistory, int row, bool tms, int numThItems, bool exclude = false, bool remove = false, int firstThColumn = 4, int dateTimeCols = 2)
        {
            // add 1 generally, but possibly 2 if Tms is present
            SpreadsheetGear.Color ExcColor = SpreadsheetGear.Color.FromArgb(213, 236, 246); // sammish blue

            // When Tms is present, its column is skipped and no longer counted as a metric.
            if (tms)
            {
                firstThColumn += 1; // Tms column first
                numThItems -= 1;     // Tms column will no longer be used
                dateTimeCols += 1;   // datetime columns after 3.0.0.3 are 5 columns ="Tms" is now only used internally for metric alignment
            }
            var value = timeHistory.Cells[row, firstThColumn].Value;
            // Rows with an empty first metric cell are left untouched.
            if (value == null) return;

            // Only rows whose first metric cell holds a double are changed.
            if (value.GetType().Equals(typeof(Double)))
            {
                int hdrRow = 0;
                // Excluded rows with a zero delta keep their values, and only their colour
                // changes.
                if (!exclude || _offsetOverlay[row] != 0)
                {
                    for (var i = 0; i < numThItems; i++)
                    {
                        try
                        {
                            IRange cell = timeHistory.Cells[row, firstThColumn + i];

                            var cellVal = cell.Value;  

                            bool isNum = cellVal.IsNumber();
                            var headerStr = timeHistory.Cells[hdrRow, firstThColumn + i].Value;
                            // Header text in row 0 decides, through CanAddOffset, whether this
                            // column takes the offset.
                            bool canApplyOffset = CanAddOffset((string)headerStr);

                            if (isNum & canApplyOffset)
                            {
                                cell.Value = (double)cellVal + _offsetOverlay[row];
                            }
                        }
                        catch (Exception ex)
                        {
                           // A failure on one cell is written to the console, and the loop moves
                           // on to the next column.
                           Console.WriteLine("Exception while applying offset: " + ex.Message);
                        }
                    }
                }

                // Remove uses a fully transparent fill, exclude a salmon fill, and anything else
                // keeps the blue fill set above.
                if (remove)
                {
                    ExcColor = SpreadsheetGear.Color.FromArgb(0, 255, 255, 255);
                }
                else if (exclude)
                {
                    ExcColor = SpreadsheetGear.Color.FromArgb(255, 222, 211);
                }
                int lastCol = timeHistory.UsedRange.ColumnCount - 1;
                // The fill runs from zero-based column 2 to the last used column, so metrics added
                // later are covered.
                timeHistory.Cells[row, 2, row, lastCol].Rows.Interior.Color = ExcColor; // expand to include new metrics
            }
        }

        /// <summary>
        /// Hides or reveals HVM slots, keeping a count per slot, so a slot reappears only after
        /// every band that excluded it has been removed.
        /// </summary>
        public void ToggleHvmExcludeSection(int startInterval, int endInterval, bool exclude)
        {
            if (exclude)
            {
                this._editBandsApplied++;
            }
            else
            {
                if (this._editBandsApplied > 0)
                {
                    this._editBandsApplied--;
                }
            }

            // The exclusion overlay is allocated lazily, with one entry per time slot.
            if (_exclusionsOverlay == null && (HvmRecord != null))
            {
                _exclusionsOverlay = new int[HvmRecord.NumberOfTimeSlots];
            }

            if (this != null)
            {
                LDWorkbookView.GetLock();
                try
                {
                    if (_exclusionsOverlay == null)
                    {
                        _exclusionsOverlay = new int[HvmRecord.NumberOfTimeSlots];
                    }
                    IWorksheet wrkSummary = LDWorkbookView.ActiveWorkbook.Worksheets[Resources.GIDS_summary];
                    IWorksheet wrkTH = LDWorkbookView.ActiveWorkbook.Worksheets[Resources.GIDS_TIME_HISTORY];
                    if (wrkTH != null && wrkSummary != null)
                    {
                        if (exclude)
                        {
                            // hide row(s)
                            IRange hideRange = wrkTH.Range.Rows[String.Format("A{0}:Q{1}", startInterval + 2, endInterval + 2)];
                            // Excluding colours columns A to Q of the range and hides those rows.
                            // Slot i is worksheet row i + 2.
                            hideRange.Interior.Color = Colors.LightSalmon;
                            hideRange.EntireRow.Hidden = true;
                        }

                        for (int i = startInterval; i <= endInterval; i++)
                        {
                            // apply exclusion
                            if (exclude)
                            {
                                // The counter rises once per excluding band, so overlapping bands
                                // stack.
                                _exclusionsOverlay[i]++;
                            }
                            else if (_exclusionsOverlay[i] > 0 && !exclude)
                            {
                                // Counts never drop below zero. When a count reaches zero, the row
                                // is shown again with its offset tint and value, or with no fill
                                // and an empty offset cell.
                                _exclusionsOverlay[i]--;
                                if (_exclusionsOverlay[i] == 0)
                                {
                                    // show row
                                    IRange showRange = wrkTH.Cells[String.Format("A{0}:Q{0}", i + 2)].Rows;
                                    // These are the same offset column and tint that
                                    // UpdateHvmTimeHistoryRow uses.
                                    showRange.Hidden = false;
                                    if ((_offsetOverlay != null) && (_offsetOverlay[i] != 0))
                                    {
                                        showRange.Interior.Color = Color.FromArgb(80, 107, 143, 212);
                                        // The offset column is M, or R in SAMV mode.
                                        wrkTH.Cells[((HvmRecord.Mode == OperatingMode.SamvMode) ? "R" : "M") + (i + 2)].Value = _offsetOverlay[i];
                                    }
                                    else
                                    {
                                        showRange.Interior.Color = Colors.Transparent;
                                        wrkTH.Cells[((HvmRecord.Mode == OperatingMode.SamvMode) ? "R" : "M") + (i + 2)].Value = "";
                                    }
                                }
                            }
                        }
                        // The summary is recalculated once after the range is updated.
                        RecalculateHvmSummary(wrkSummary);
                    }
                    else
                    {
                        // Without both sheets, only the counts change, and here they are not
                        // floored at zero.
                        int adjustBy = exclude ? 1 : -1;
                        for (int i = startInterval; i <= endInterval; i++)
                        {
                            _exclusionsOverlay[i] += adjustBy;
                        }
                    }
                }
                catch (Exception e)
                {
                    // The error text includes the class name and the exception message, and it is
                    // shown through the messenger, not thrown.
                    var eMsg = $"{this.GetType().Name}, Problem with Workbook.{CR}{CR}Message: {e.Message}";
                    Messenger.Default.Send(new MessagePayload("ShowMsgBox", eMsg));
                }
                finally
                {
                    LDWorkbookView.ReleaseLock();
                }
            }
        }

        /// <summary>
        /// Decides from a header's text whether a column takes edit-band offsets.
        /// </summary>
        private bool CanAddOffset(string headerStr)
        {
            bool canAdd = true;
            // With pinned metrics, headers that start with "." never take offsets.
            if (_pinMetrics && headerStr.StartsWith("."))
            {
                canAdd = false;
            }
            else if (!(headerStr.Contains("1/1") || headerStr.Contains("1/3")))
            {
                // Headers with "1/1" or "1/3" always take offsets. Any other header is refused if
                // it contains "-", a listed metric name, or the current culture's decimal
                // separator.
                canAdd &= !headerStr.Contains("-");
                canAdd &= !headerStr.Contains("LAFtm5");
                canAdd &= !headerStr.Contains("ADC");
                canAdd &= !headerStr.Contains("Ln");
                canAdd &= !headerStr.Contains(Resources.GIDS_windSpeed_abbrev);
                canAdd &= !headerStr.Contains(Resources.GIDS_aveWindDir_abbrev);
                canAdd &= !headerStr.Contains(Resources.GIDS_gustDir_abbrev);
                canAdd &= !headerStr.Contains(Resources.GIDS_gustSpeed_abbrev);
                canAdd &= !headerStr.Contains(Resources.GIDS_preampHumidity_abbrev);
                canAdd &= !headerStr.Contains(Resources.GIDS_preampTemp_abbrev);
                canAdd &= !headerStr.Contains(Resources.GIDS_extPower_abbrev);

                canAdd &= !headerStr.Contains(Resources.GIDS_battery);
                canAdd &= !headerStr.Contains(Resources.GIDS_intTemp_abbrev);
                canAdd &= !headerStr.Contains(Resources.GIDS_rainMaxIntensity);
                canAdd &= !headerStr.Contains(Resources.GIDS_hailMaxIntensity);
                canAdd &= !headerStr.Contains(Resources.GIDS_runningLeq_abbrev);
                char decimalSeparatorChar = Convert.ToChar(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                canAdd &= !headerStr.Contains(decimalSeparatorChar);

            }
            return canAdd;
        }
        #endregion helpers
        #endregion Methods
    }
}
