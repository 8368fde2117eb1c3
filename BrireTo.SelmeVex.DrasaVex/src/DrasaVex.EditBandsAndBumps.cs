/*
 * Applies edit-band offsets to time history worksheet rows and recalculates the summary sheet for
 * Slm, Spartan and Hvm records, and finds LCpk "bumps" in Spartan data to turn into exclusion edit
 * bands. AdjustSection and AdjustHvmSection add each band's offset to the shared per-row
 * `_offsetOverlay` array, rewrite the affected rows through the row-update helpers, and then
 * rebuild the summary. All worksheet access happens between `LDWorkbookView.GetLock()` and a
 * `ReleaseLock()` in a finally block. For bumps, CheckForBump compares rows with a moving average
 * from GetAverageLevel and moves the static `BumpPrevBandEnd` forward so bands do not overlap, and
 * CreateBumpEditBand stores each band in the record's metadata.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SelmeVex.DrasaVex.Utilities;
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.MimeMex.Properties;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SpreadsheetGear;
using SpreadsheetGear.Windows.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using Math = System.Math;

namespace BrireTo.SelmeVex.DrasaVex;

public partial class DrasaVex : ObservableObject, IDrasaVex, IDisposable
{
    /// <inheritdoc />
    public void AdjustSection(
        int bandId,
        int startRow,
        int endRow,
        bool adjust,
        float newOffset,
        float oldOffset,
        DeviceType devType,
        bool exclude = false,
        bool remove = false,
        bool lastBand = false)
    {
        string sheetName_Summary = Resources.GIDS_summary;
        string sheetName_TH = Resources.GIDS_TIME_HISTORY;
        // The change between the two offsets is what gets applied. For example, newOffset 3.0 and
        // oldOffset 1.0 give 2.0.
        float adjustment = newOffset - oldOffset;

        // `_editBandsApplied` counts the applied bands. An undo decrements it only while it is
        // positive, so it never goes below zero.
        if (adjust)
        {
            this._editBandsApplied++;
        }
        else if (this._editBandsApplied > 0)
        {
            this._editBandsApplied--;
        }

        bool isTmsMetricsPinned = false;

        // Row 0 of the time history sheet holds the column names that are read below, so both
        // device branches shift the band rows down by one. For example, band rows 0..9 become
        // sheet rows 1..10. The record's TmsEnabled flag decides whether the Tms column counts as
        // pinned.
        if (this.SlmRec != null || this.SpartanRec != null)
        {
            if (this.SlmRec != null)
            {
                int maxTHIndex = this.SlmRec.THMngr.NumTHRecords;
                startRow++;
                endRow++;
                isTmsMetricsPinned = this.SlmRec.TmsEnabled;
            }
            else if (this.SpartanRec != null)
            {
                try
                {
                    startRow++;
                    endRow++;
                    sheetName_Summary = Resources.GIDS_summary;
                    sheetName_TH = Resources.GIDS_TIME_HISTORY;
                    int maxTHIndex = this.SpartanRec.TimeHistory.Count();
                    isTmsMetricsPinned = this.SpartanRec.TmsEnabled;
                }
                catch (Exception ex)
                {
                    string error =
                        "Exception occurred in DrasaVexViewModel; AdjustSection(); Exception: "
                        + ex.Message;
                }
            }
        }

        // The lock must be held for every worksheet read and write below. The finally block
        // releases it, even when an exception is caught.
        this.LDWorkbookView.GetLock();

        try
        {
            IWorksheet worksheetSummary = this.LDWorkbookView.ActiveWorkbook.Worksheets[sheetName_Summary];
            IWorksheet worksheetTH = this.LDWorkbookView.ActiveWorkbook.Worksheets[sheetName_TH];

            int rowCount = worksheetTH.UsedRange.RowCount;
            // The overlay is sized from the first used row count plus one, and later calls keep
            // reusing that same array.
            this._offsetOverlay = this._offsetOverlay ?? new float[rowCount + 1];

            if (worksheetTH != null && worksheetSummary != null)
            {
                // `names` is the count of data columns and `startLEQLoc` is the first data column.
                // Both, together with `offset`, go unchanged to UpdateTimeHistoryRow. Spartan
                // replaces all three.
                int names = 0;
                int startLEQLoc = 4;
                int offset = 2;

                if (devType == DeviceType.Slm || DeviceType.Spartan == devType)
                {
                    if (devType == DeviceType.Slm)
                    {
                        // The TH item info list is rebuilt before the column counts are read from
                        // THMngr.
                        this.SlmRec.TimeHistOptions.BuildTHItemInfoList(this.SlmRec, true);

                        // Calculate the number of names based on the THMngr values
                        names =
                            this.SlmRec.THMngr.NumFloatVals
                            + (this.SlmRec.THMngr.NumOba11Vals * 12)
                            + (this.SlmRec.THMngr.NumOba13Vals * 36);

                        // Add 1 for the 'Tms' field name
                        names += 1;

                        // Adjust for additional header rows
                        if (this.SlmRec.THMngr.NumFloatVals > 0)
                        {
                            names += 1; // for the T/H field description
                        }

                        // Worked example: 2 float values, 1 Oba11 and 0 Oba13 give 2 + 12 + 0 =
                        // 14. Adding 1 for Tms, 1 for the float description and 1 for the OBA
                        // description gives 17.
                        if (this.SlmRec.THMngr.NumOba11Vals + this.SlmRec.THMngr.NumOba13Vals > 0)
                        {
                            names += 1; // for the OBA band data description
                        }

                        // With pinned metrics, the header row is scanned from column 4 to the
                        // right. Columns named ".something" or "Tms" are skipped. For example,
                        // headers ".LAeq" at 4, "Tms" at 5 and "LAF" at 6 stop the scan at 6. When
                        // Tms metrics are pinned, the scan steps back to 5 so the Tms column is
                        // included.
                        if (this._pinMetrics)
                        {
                            bool locationFound = false;

                            while (!locationFound)
                            {
                                // Check if the current cell starts with '.' or holds 'Tms'
                                if (
                                    worksheetTH.Cells[0, startLEQLoc].Value.ToString().StartsWith(".")
                                    || (string)worksheetTH.Cells[0, startLEQLoc].Value == "Tms"
                                )
                                {
                                    // If it's a title of metrics data or the Tms of TH data, move to the next column
                                    startLEQLoc = startLEQLoc + 1;
                                }
                                else
                                {
                                    if (isTmsMetricsPinned)
                                    {
                                        startLEQLoc = startLEQLoc - 1;
                                    }

                                    locationFound = true;
                                }
                            }
                        }
                    }
                    else if (DeviceType.Spartan == devType)
                    {
                        // Calculate the number of names based on the metric mapping
                        names = (int)this.SpartanRec.MetricMetaMapping.Max(m => m.Column);

                        // Find the starting column
                        startLEQLoc = (int)this.SpartanRec.MetricMetaMapping.Min(m => m.Column);

                        offset = 1;
                    }
                }

                if (devType == DeviceType.Slm || DeviceType.Spartan == devType)
                {
                    int overlayLength = this._offsetOverlay.Length;
                    // On undo (adjust false), the rows are still rewritten but nothing is added to
                    // the overlay. This differs from the fallback branch further down, which
                    // subtracts.
                    float loopAdjust = adjust ? adjustment : 0;

                    // Preload the list of whether each cell's value can have an offset added to it
                    List<bool> offsettable = new List<bool>();
                    // Reads every header cell from column 0 through names + startLEQLoc - 1, and
                    // CanAddOffset decides per column whether an offset applies. If a header fails
                    // to read, the failure is logged and no entry is added for that column.
                    for (int i = 0; i < names + startLEQLoc; i++)
                    {
                        try
                        {
                            string option = (string)worksheetTH.Cells[0, i].Value;
                            var offset1 = CanAddOffset(option);
                            offsettable.Add(offset1);
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("Exception while applying offset: " + e.Message);
                        }
                    }

                    // The range is inclusive at both ends. Each row's overlay accumulates the
                    // delta before UpdateTimeHistoryRow rewrites that row's cells.
                    for (int i = startRow; i <= endRow; i++)
                    {
                        this._offsetOverlay[i] += loopAdjust;

                        // Use the helper function to update the TH tab values
                        this.UpdateTimeHistoryRow(
                            worksheetTH,
                            i,
                            isTmsMetricsPinned,
                            names,
                            offsettable,
                            exclude,
                            remove,
                            startLEQLoc,
                            offset,
                            loopAdjust);
                    }
                }

                // The keys are copied with ToList before the loop because removing entries from a
                // dictionary while enumerating it directly throws. Every band marked Remove is
                // dropped before the Slm summary is recalculated with `_groupMetrics`.
                if (devType == DeviceType.Slm)
                {
                    // Remove bands that have been restored / returned from recalculation step that follows
                    foreach (
                        int id in this.SlmRec.MetaRec.EditBandBlock.EditBands.Keys.OrderByDescending(o => o)
                            .ToList())
                    {
                        if (
                            this.SlmRec.MetaRec.EditBandBlock.EditBands[id].Action == EditBandAction.Remove
                        )
                        {
                            this.SlmRec.MetaRec.EditBandBlock.EditBands.Remove(id);
                        }
                    }

                    this.RecalculateSlmSummary(worksheetSummary, _groupMetrics);
                }
                else if (DeviceType.Spartan == devType)
                {
                    // Indexing by bandId throws KeyNotFoundException when the id is absent. The
                    // catch below turns that into the failure message.
                    if (
                        this.SpartanRec.MetaRec.EditBandBlock.EditBands[bandId].Action
                        == EditBandAction.Remove
                    )
                    {
                        // The EditBand has to be moved or restored, so the editband ID changes when these band types are applied.
                        this.SpartanRec.ModEditBandInRecord(startRow, endRow, 0f, false);
                        this.SpartanRec.MetaRec.EditBandBlock.EditBands.Remove(bandId);
                        EditBandInfo editBand =
                            this.SpartanRec.EditBandArray.FirstOrDefault(b => b.Id == bandId);
                        if (editBand != null)
                        {
                            this.SpartanRec.EditBandArray.Remove(editBand);
                        }
                    }
                    else
                    {
                        // Spartan receives the absolute newOffset, not the difference applied to
                        // the overlay.
                        this.SpartanRec.ModEditBandInRecord(startRow, endRow, newOffset, exclude);
                    }

                    // The record's modified section is recalculated first, so the summary sheet is
                    // rebuilt from updated record data.
                    this.SpartanRec.RecalculateModifiedSection(0, 0);
                    this.RecalculateSpartanSummary(worksheetSummary);
                }
            }
            else
            {
                // When either worksheet is missing, only the overlay changes: adjust adds the
                // difference and undo subtracts it.
                for (int i = startRow; i <= endRow; i++)
                {
                    this._offsetOverlay[i] += adjust ? adjustment : -adjustment;
                }
            }

            return;
        }
        catch (Exception e)
        {
            // Failures are formatted into a resource message and sent through
            // WeakReferenceMessenger as a "ShowMsgBox" payload.
            string message = string.Format(Resources.GIDS_failedToApplyEditBandOffset, e.Message);
            WeakReferenceMessenger.Default.Send(new MessagePayload("ShowMsgBox", message));
        }
        finally
        {
            this.LDWorkbookView.ReleaseLock();
        }
    }

    /// <inheritdoc />
    public IDataRange
        AdjustHvmSection(
            int bandId,
            int startRow,
            int endRow,
            bool adjust,
            float adjustment,
            DeviceType devType = DeviceType.Hvm,
            bool exclude = false,
            bool remove = false)
    {
        // Stays null, and is returned as null, when no overlay exists, a worksheet is missing, or
        // an exception occurs. Otherwise it becomes a range over the RmsX column.
        IDataRange drLeqs = null;
        string sheetName_Summary = Resources.GIDS_summary;
        string sheetName_TH = Resources.GIDS_TIME_HISTORY;

        // Increment editBandsApplied when user creates edit bands and decrement when they undo them.
        // This will keep the edit band buttons from being enabled if bring a past .ldx file.
        if (adjust)
        {
            this._editBandsApplied++;
        }
        else if (this._editBandsApplied > 0)
        {
            // Unlike AdjustSection, `adjustment` here is the delta itself and undo subtracts it.
            // For example, 0.5 over slots 10..12 is added with adjust true, and the same call with
            // adjust false restores the previous overlay.
            this._editBandsApplied--;
        }

        if (this._offsetOverlay == null && this.HvmRec != null)
        {
            // The Hvm overlay is indexed by time slot, with no header shift.
            // UpdateHvmTimeHistoryRow adds 1 to reach the sheet row.
            this._offsetOverlay = new float[this.HvmRec.NumberOfTimeSlots];
        }

        if (this != null && this._offsetOverlay != null)
        {
            this.LDWorkbookView.GetLock();

            try
            {
                IWorksheet worksheetSummary = this.LDWorkbookView.ActiveWorkbook.Worksheets[sheetName_Summary];
                IWorksheet worksheetTH =
                    this.LDWorkbookView.ActiveWorkbook.Worksheets[sheetName_TH];

                if (worksheetTH != null && worksheetSummary != null)
                {
                    for (int i = startRow; i <= endRow; i++)
                    {
                        this._offsetOverlay[i] += adjust ? adjustment : -adjustment;

                        // Use the helper function to update the TH tab values
                        this.UpdateHvmTimeHistoryRow(worksheetTH, i);
                    }

                    // The returned range is built from `_ldWorkbookView` and the sheet cells at
                    // RmsXCol, after every row has been rewritten.
                    drLeqs = new DataRange(
                        this._ldWorkbookView,
                        worksheetTH.Cells,
                        this.HvmRec.RmsXCol);

                    // The summary is recalculated only after all rows in the band have been
                    // updated.
                    this.RecalculateHvmSummary(worksheetSummary);
                }
                else
                {
                    for (int i = startRow; i <= endRow; i++)
                    {
                        this._offsetOverlay[i] += adjust ? adjustment : -adjustment;
                    }
                }
            }
            catch (Exception e)
            {
                string message = string.Format(Resources.GIDS_failedToApplyEditBandOffset, e.Message);
                WeakReferenceMessenger.Default.Send(new MessagePayload("ShowMsgBox", message));
            }
            finally
            {
                this.LDWorkbookView.ReleaseLock();
            }
        }

        return drLeqs;
    }

    /// <summary>
    /// Applies bump band exclusion logic if the setting is enabled.
    /// </summary>
    /// <param name="record">The record.</param>
    private void ApplyBumpExclusionBands(ILDRecord record)
    {
        SpartanRecord rec = record as SpartanRecord;

        // Bump detection runs only for Spartan records with ExcludeBumpedData on, and only for
        // files that had no metadata record.
        if (rec != null && SpartanG4Options.ExcludeBumpedData && rec.FileHadMetaRecord == false)
        {
            // One time history record is fetched only to read the "Metrics" name list. `lcpk` is
            // the position of "LCpk" in that list, or -1 when it is absent.
            JObject thJson = rec.GetTimeHistoryRecords(0, 1, false);

            int rowCnt = rec.TimeHistory.Count;

            // Bump only applies to SPL. Find that column
            var values = thJson["Metrics"].ToObject<List<string>>();

            int lcpk = values.IndexOf("LCpk");

            // This is the sheet column mapped to LCpk, or 0 when it has no mapping. It goes to
            // CheckForBump as the cell that must be non-empty, while `lcpk` names the column whose
            // values are compared.
            int column = (int)(rec.MetricMetaMapping
                .FirstOrDefault(m => m.Id == MetricId.LCpk)?.Column ?? 0);

            try
            {
                // Resetting to -1 keeps a band from an earlier scan from suppressing rows in this
                // scan.
                BumpPrevBandEnd = -1;
                this.LDWorkbookView.GetLock();
                IWorksheet timeHistory =
                    this.LDWorkbookView.ActiveWorkbook.Worksheets[Resources.GIDS_TIME_HISTORY];

                // Rows 1..rowCnt-1 are checked in order. Because each found bump moves
                // BumpPrevBandEnd forward, rows inside it are skipped on later iterations.
                for (int row = 1; row < rowCnt; row++)
                {
                    (int begin, int end) = CheckForBump(rowCnt, lcpk, column, timeHistory, row);

                    if (begin >= 0 && end > 0)
                    {
                        CreateBumpEditBand(rec, begin, end);
                    }
                }
            }
            catch
            { }
            finally
            {
                this.LDWorkbookView.ReleaseLock();
            }
        }
    }

    /// <summary>
    /// Applies the bump edit band for a single row.
    /// </summary>
    /// <param name="record">The spartan record.</param>
    /// <param name="timeHistory">The worksheet.</param>
    /// <param name="row">The starting row.</param>
    private void ApplyBumpExclusionBand(ILDRecord record, IWorksheet timeHistory, int row)
    {
        // Single-row variant: the caller supplies the worksheet, and BumpPrevBandEnd is not reset,
        // so it carries over from earlier calls.
        SpartanRecord rec = record as SpartanRecord;

        if (rec != null && SpartanG4Options.ExcludeBumpedData && rec.FileHadMetaRecord == false)
        {
            JObject thJson = rec.GetTimeHistoryRecords(0, 1, false);

            int rowCnt = rec.TimeHistory.Count;

            // Bump only applies to SPL. Find that column
            var values = thJson["Metrics"].ToObject<List<string>>();

            int lcpk = values.IndexOf("LCpk");

            int column = (int)(rec.MetricMetaMapping
                .FirstOrDefault(m => m.Id == MetricId.LCpk)?.Column ?? 0);

            try
            {
                this.LDWorkbookView.GetLock();
                (int begin, int end) = CheckForBump(rowCnt, lcpk, column, timeHistory, row);

                // Unlike the full scan, a result whose begin equals end is not turned into a band.
                if (begin >= 0 && end > 0 && begin != end)
                {
                    CreateBumpEditBand(rec, begin, end);
                }
            }
            catch
            { }
            finally
            {
                this.LDWorkbookView.ReleaseLock();
            }
        }
    }

    /// <summary>
    /// Checks if a bump exists at the designated row.
    /// </summary>
    /// <param name="column">The column of the data.</param>
    /// <param name="timeHistory">The worksheet.</param>
    /// <param name="row">The starting row.</param>
    /// <returns>The start and stop of the bump region.</returns>
    public static (int begin, int end) CheckForBump(
        int rowCnt,
        int column,
        int bumpColumn,
        IWorksheet timeHistory,
        int row)
    {
        // (-1, -1) is the "no bump" result.
        int beginningRow = -1;
        int endingRow = -1;

        // A row is examined only when its bump-column cell holds a non-empty string and it lies
        // past the end of the last band found.
        if (
            string.IsNullOrEmpty((string)timeHistory.Cells[row, bumpColumn].Value) == false
            && row > BumpPrevBandEnd
        )
        {
            // GetAverageLevel returns a negative value when there are too few rows. In that case
            // no bump is reported and BumpPrevBandEnd is left unchanged.
            double priorValue = GetAverageLevel(rowCnt, column, timeHistory, row);

            if (priorValue < 0)
            {
                // There are not enough rows to calculate a moving average
                return (-1, -1);
            }

            // Up to 10 rows are checked. Near the end, the count becomes rowCnt - row + 1. For
            // example, rowCnt 100 and row 20 check rows 19..29. With rowCnt 25 and row 20, the
            // count is 6 and the `row + r < rowCnt` test stops the check at row 24.
            int toCheckRows = 10;
            toCheckRows = rowCnt > row + toCheckRows - 2 ? toCheckRows : rowCnt - row + 1;

            // The check starts at r = -1, so the row before counts as part of the bump when it is
            // high enough. A failure at r = -1 does not end the loop, but the first failure at r
            // >= 0 does.
            for (int r = -1; r < toCheckRows; r++)
            {
                if (row + r < rowCnt
                    && (double)timeHistory.Cells[row + r, column].Value - priorValue
                    > SpartanConstants.BumpCheckMinDelta)
                {
                    beginningRow = beginningRow == -1 ? row + r : beginningRow;
                    endingRow = row + r;
                }
                else if (r >= 0)
                {
                    // Reached the end of the bump
                    break;
                }
            }

            // A found bump must begin after row 0 and past the previous band. A single-row bump is
            // widened by one row, so rows 20..20 become 20..21, and BumpPrevBandEnd becomes 21.
            if (beginningRow > 0 && beginningRow > BumpPrevBandEnd)
            {
                endingRow = beginningRow == endingRow ? ++endingRow : endingRow;
                BumpPrevBandEnd = endingRow;
            }
            else
            {
                beginningRow = endingRow = -1;
            }
        }

        return (beginningRow, endingRow);
    }

    /// <summary>
    /// Gets the average level.
    /// </summary>
    /// <param name="column">The column of data.</param>
    /// <param name="timeHistory">The worksheet.</param>
    /// <param name="row">The row.</param>
    /// <returns>The average level.</returns>
    public static double GetAverageLevel(int rowCnt, int column, IWorksheet timeHistory, int row)
    {
        // With N = BumpCheckRowsToAverage, the baseline is N rows ending two rows above `row` when
        // there is room above. Otherwise it is N rows starting four rows below. Otherwise it is
        // the larger of the two shorter windows that remain.
        double level = 0;
        int start = 0;
        int avgRows = SpartanConstants.BumpCheckRowsToAverage;

        if (row >= avgRows + 2)
        {
            // For example, row 20 averages rows 20 - N - 1 through 18, which skips the row just
            // above.
            start = row - (avgRows + 1);
        }
        else if (rowCnt > row + avgRows + 3)
        {
            start = row + 4;
        }
        else if ((rowCnt == 5 && row > 0) || rowCnt < 5)
        {
            // Not enough data to get a moving average
            return -1;
        }
        else if (row - 1 >= rowCnt - row - 4)
        {
            avgRows = row - 1;
            start = row - avgRows;
        }
        else
        {
            // Otherwise the window is the rows from row + 4 to the last row, for rowCnt - row - 4
            // rows.
            avgRows = rowCnt - row - 4;
            start = row + 4;
        }
        for (int i = 0; i < avgRows; i++)
        {
            level += (double)timeHistory.Cells[start + i, column].Value;
        }

        // The result is the plain mean of the chosen cells, read as doubles from the data column.
        level /= avgRows;
        return level;
    }

    /// <summary>
    /// Creates a new bump edit band from the specified start and end times.
    /// </summary>
    /// <param name="begin">The beginning row index.</param>
    /// <param name="end">The ending row index.</param>
    private static void CreateBumpEditBand(ILDRecord record, int begin, int end)
    {
        SpartanRecord rec = record as SpartanRecord;

        if (rec != null)
        {
            // The rows are first clamped to the record's range and then decremented by one, which
            // turns sheet rows (header at row 0) into time history indices. For example, sheet
            // rows 20..21 become entries 19..20.
            if (begin <= 0)
            {
                begin = 0;
            }

            if (end >= rec.NumberTimeHistoryRecords)
            {
                end = rec.NumberTimeHistoryRecords - 1;
            }

            begin--;
            end--;

            int id = EditBandHelper.GetNextEditBandId(record);
            TimeHistoryEntry_t beginTimeHist = rec.TimeHistory[begin];
            TimeHistoryEntry_t endTimeHist = rec.TimeHistory[end];

            // Each boundary time is Timestamp * 1000 plus Tms, with a missing Tms counted as 0.
            // For example, Timestamp 12 and Tms 345 give 12345. The band excludes data and carries
            // no offset.
            EditBandInfo info = new EditBandInfo(
                id,
                EditBandAction.Exclude,
                begin,
                (beginTimeHist.Timestamp * 1000L) + (beginTimeHist.Tms ?? 0),
                end,
                (endTimeHist.Timestamp * 1000L) + (endTimeHist.Tms ?? 0),
                0f);

            // An id that already exists is not added again. Only a new entry marks the metadata as
            // modified.
            if (rec.MetaRec.EditBandBlock.EditBands.ContainsKey(id) == false)
            {
                rec.MetaRec.EditBandBlock.EditBands.Add(id, info);
                rec.MetaRec.IsModified = true;
            }
        }
    }

    /// <summary>
    /// Updates a row of Hvm data in the "Time History" worksheet
    /// based on the specified index and offset.
    /// </summary>
    /// <param name="timeHistory">The timeHistory worksheet.</param>
    /// <param name="i">The Time History row to write.</param>
    private void UpdateHvmTimeHistoryRow(IWorksheet timeHistory, int i)
    {
        // Both overlays are created lazily, sized to the Hvm time slot count, so this method can
        // run before any edit band exists.
        if (this._exclusionsOverlay == null)
        {
            this._exclusionsOverlay = new int[this.HvmRec.NumberOfTimeSlots];
        }

        if (this._offsetOverlay == null)
        {
            this._offsetOverlay = new float[this.HvmRec.NumberOfTimeSlots];
        }

        // With no offset, the raw sample values are restored, including the stored sums. The
        // offset cell is cleared and the row highlight is removed only when the slot is not
        // excluded, which leaves excluded rows' marking untouched.
        if (this._offsetOverlay[i] == 0)
        {
            timeHistory.Cells[i + 1, this.HvmRec.RmsXCol].Value = this.HvmRec.HVMSampleData[i].RmsX;
            timeHistory.Cells[i + 1, this.HvmRec.RmsYCol].Value = this.HvmRec.HVMSampleData[i].RmsY;
            timeHistory.Cells[i + 1, this.HvmRec.RmsZCol].Value = this.HvmRec.HVMSampleData[i].RmsZ;
            timeHistory.Cells[i + 1, this.HvmRec.RmsSumCol].Value = this.HvmRec.HVMSampleData[i].RmsSum;
            timeHistory.Cells[i + 1, this.HvmRec.PkXCol].Value = this.HvmRec.HVMSampleData[i].PeakX;
            timeHistory.Cells[i + 1, this.HvmRec.PkYCol].Value = this.HvmRec.HVMSampleData[i].PeakY;
            timeHistory.Cells[i + 1, this.HvmRec.PkZCol].Value = this.HvmRec.HVMSampleData[i].PeakZ;
            timeHistory.Cells[i + 1, this.HvmRec.PkSumCol].Value = this.HvmRec.HVMSampleData[i].PeakSum;

            if (this._exclusionsOverlay[i] == 0)
            {
                timeHistory.Cells[i + 1, this.HvmRec.OffsetCol].Value = "";
                timeHistory.Cells[i + 1, 0, i + 1, this.HvmRec.OffsetCol].Rows.Interior.Color =
                    Colors.Transparent;
            }
        }
        else
        {
            // Each axis value gets the offset added and is clamped at zero, so a negative offset
            // cannot produce a negative level.
            float rmsX = Math.Max(
                0,
                this.HvmRec.HVMSampleData[i].RmsX + this._offsetOverlay[i]);
            float rmsY = Math.Max(
                0,
                this.HvmRec.HVMSampleData[i].RmsY + this._offsetOverlay[i]);
            float rmsZ = Math.Max(
                0,
                this.HvmRec.HVMSampleData[i].RmsZ + this._offsetOverlay[i]);
            float peakX = Math.Max(
                0,
                this.HvmRec.HVMSampleData[i].PeakX + this._offsetOverlay[i]);
            float peakY = Math.Max(
                0,
                this.HvmRec.HVMSampleData[i].PeakY + this._offsetOverlay[i]);
            float peakZ = Math.Max(
                0,
                this.HvmRec.HVMSampleData[i].PeakZ + this._offsetOverlay[i]);

            double sum;
            double sumPk;
            // The sums are recomputed from the offset axes rather than offset directly. In
            // WholeBody mode each axis is weighted by Sum_X/Y/Z in m/s² before taking the root of
            // the sum of squares. For example, weights of 1 with x 3, y 4 and z 0 give 5. The
            // result is then converted back to the record's units.
            if (OperatingMode.WholeBody == this.HvmRec.Mode)
            {
                sum =
                    (Math.Sqrt(
                            Math.Max(
                                0,
                                Math.Pow(rmsX.ToMps2(this.HvmRec) * this.HvmRec.Sum_X, 2)) +
                            Math.Max(
                                0,
                                Math.Pow(rmsY.ToMps2(this.HvmRec) * this.HvmRec.Sum_Y, 2)) +
                            Math.Max(
                                0,
                                Math.Pow(rmsZ.ToMps2(this.HvmRec) * this.HvmRec.Sum_Z, 2))))
                    .FromMps2(this.HvmRec);
                sumPk =
                    Math.Sqrt(
                            Math.Pow(peakX.ToMps2(this.HvmRec) * this.HvmRec.Sum_X, 2
                            ) +
                            Math.Pow(peakY.ToMps2(this.HvmRec) * this.HvmRec.Sum_Y, 2
                            ) +
                            Math.Pow(peakZ.ToMps2(this.HvmRec) * this.HvmRec.Sum_Z, 2))
                        .FromMps2(this.HvmRec);
            }
            else
            {
                // The other modes use the same vector sum without axis weights.
                sum =
                    (Math.Sqrt(
                            Math.Max(
                                0,
                                Math.Pow((rmsX).ToMps2(this.HvmRec), 2)) +
                            Math.Max(
                                0,
                                Math.Pow((rmsY).ToMps2(this.HvmRec), 2)) +
                            Math.Max(
                                0,
                                Math.Pow((rmsZ).ToMps2(this.HvmRec), 2))))
                    .FromMps2(this.HvmRec);
                sumPk =
                    Math.Sqrt(
                            Math.Pow((peakX).ToMps2(this.HvmRec), 2) +
                            Math.Pow((peakY).ToMps2(this.HvmRec), 2) +
                            Math.Pow(
                                (peakZ).ToMps2(this.HvmRec),
                                2))
                        .FromMps2(this.HvmRec);
            }

            timeHistory.Cells[i + 1, this.HvmRec.RmsXCol].Value = rmsX;
            timeHistory.Cells[i + 1, this.HvmRec.RmsYCol].Value = rmsY;
            timeHistory.Cells[i + 1, this.HvmRec.RmsZCol].Value = rmsZ;
            timeHistory.Cells[i + 1, this.HvmRec.RmsSumCol].Value = sum;
            timeHistory.Cells[i + 1, this.HvmRec.PkXCol].Value = peakX;
            timeHistory.Cells[i + 1, this.HvmRec.PkYCol].Value = peakY;
            timeHistory.Cells[i + 1, this.HvmRec.PkZCol].Value = peakZ;
            timeHistory.Cells[i + 1, this.HvmRec.PkSumCol].Value = sumPk;

            // Non-excluded rows show the offset value and are tinted blue across columns 0 through
            // OffsetCol.
            if (this._exclusionsOverlay[i] == 0)
            {
                timeHistory.Cells[i + 1, this.HvmRec.OffsetCol].Value = this._offsetOverlay[i];
                timeHistory.Cells[i + 1, 0, i + 1, this.HvmRec.OffsetCol].Rows.Interior.Color =
                    Color.FromArgb(80, 107, 143, 212); // LDBlue
            }
        }
    }
}
