/*
 * Writes a block of acoustic results from one record into a spreadsheet and later deletes that
 * block from the summary sheet. The writer starts at a given row and column and moves the row
 * cursor r down through several groups of rows. These are the overall levels, exposure, peak, max
 * and min with timestamps, optional community-noise and dose groups, and a per-weighting table. It
 * returns the next free row. The remover deletes rows from the stored _modifiedResultsRow to the
 * end of the used range and clears ModifiedSlmRecord, while holding the workbook view lock.
 */
using GalaSoft.MvvmLight;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using SpreadsheetGear.Windows.Controls;
using System;

namespace BrireTo.SelmeVex.DrasaVex.ViewModels
{
    public partial class DrasaVexViewModel : ObservableObject, IDrasaVex, IDisposable
    {
        /// <summary>
        /// Writes the results block for rec starting at row r and column c, and returns the row
        /// after the last one written so a caller can continue below it. Most rows use the layout
        /// label at c, value at c+1 and units at c+2. The peak, max and min rows instead put a
        /// timestamp at c+1, the value at c+2 and units at c+3.
        /// </summary>
        private int AddEditBandResultsSection(SpreadsheetGear.IWorksheet ws, SlmRecord rec, int r, int c = 0)
        {
            // val, colCnt and e are scratch variables reused by every group below, so each group
            // sets them before use.
            float val = 0;
            var colCnt = 0;
            var e = 0;
            var rng = ws.Cells;

            // Kept so the conditional format at the end covers every row written by this call,
            // starting at the first one.
            var startRow = r;

            // Results
            r++;
            var headings = BrireTo.SDK.MimeMex.Properties.Resources.GIDS_modifiedResults;
            // The divider row sits one row below the incoming r, and the pre-increment in the next
            // row write leaves one blank row under it.
            AddModifiedDividerRow(ws, r, c, headings, c + 6);
            r++;

            // Leq for the rms weighting
            var weightIndex = (int)rec.RmsWeightIndex;
            // Linear integration passes -1 as the detector, so the labels built from it use no
            // detector; any other integration uses the record's detector index.
            var detector = rec.Integration == IntegrationMethod.kLinear ? -1 : (int)rec.DetectorIndex;
            var formula = SlmLegacy.MakeLWeightDetectorString(weightIndex, detector, "eq");
            var units = "dB";
            rng[++r, c].Formula = formula;
            CellSubscript(rng[r, c], 2, 0);
            val = rec.Leq;
            rng[r, c + 1].Formula = val.ToString();
            rng[r, c + 2].Formula = units;

            // SEL
            formula = SlmLegacy.MakeLWeightDetectorString(weightIndex, detector, "E");
            rng[++r, c].Formula = formula;
            val = rec.GetSEL();
            rng[r, c + 1].Formula = val.ToString();
            rng[r, c + 2].Formula = units;

            // dose and dosemeter SE - exposure
            formula = SlmLegacy.MakeLWeightDetectorString(weightIndex, detector, "", "E{0}{1}");
            var formatSpec = "{0:F3}";
            rng[++r, c].Formula = formula;
            val = rec.GetSE(0);
            // GetPaHrMagnitude may rescale the value and rewrite formatSpec and units through ref,
            // so units can stop being "dB" after this call. That is why units is reset to "dB"
            // before the peak row.
            val = rec.GetPaHrMagnitude(val, ref formatSpec, ref units, false);
            rng[r, c + 1].Formula = val.ToString();
            rng[r, c + 1].NumberFormat = LDCore.GetExcelFormatString(FormatType.kExposure);
            rng[r, c + 2].Formula = units;
            // Bit 64 of PurOptions gates two extra exposure rows here and also the whole dose
            // group further down.
            if ((rec.PurOptions & 64) > 0)
            {
                // The extra rows reuse the base exposure label with "8" or "40" appended, matching
                // the argument passed to GetSE.
                var formula8 = formula + "8";
                rng[++r, c].Formula = formula8;
                val = rec.GetSE(8);
                val = rec.GetPaHrMagnitude(val, ref formatSpec, ref units, false);
                rng[r, c + 1].Formula = val.ToString();
                rng[r, c + 1].NumberFormat = LDCore.GetExcelFormatString(FormatType.kExposure);
                rng[r, c + 2].Formula = units;

                var formula3 = formula + "40";
                rng[++r, c].Formula = formula3;
                val = rec.GetSE(40);
                val = rec.GetPaHrMagnitude(val, ref formatSpec, ref units, false);
                rng[r, c + 1].Formula = val.ToString();
                rng[r, c + 1].NumberFormat = LDCore.GetExcelFormatString(FormatType.kExposure);
                rng[r, c + 2].Formula = units;
            }

            // Peak(max) for peak weighting with peak time
            units = "dB";
            var peakWeightIndex = (int)rec.PeakWeightIndex;
            formula = SlmLegacy.MakeLWeightDetectorString(peakWeightIndex, -99, "peak (max)");
            rng[++r, c].Formula = formula;
            CellSubscript(rng[r, c], 2, 0);
            // PeakMaxTime is a count of seconds added to LDConstants.Epoch. The result is only
            // written when the peak value is valid.
            var dt = LDConstants.Epoch.AddSeconds(rec.PeakMaxTime);
            val = rec.Peak;
            // Values below InvalidVal are raised to InvalidVal, so anything at or under the marker
            // is treated as invalid. The timestamp is then written only when the value is strictly
            // above it.
            if (val < LDConstants.InvalidVal)
            {
                val = LDConstants.InvalidVal;
            }
            if (val > LDConstants.InvalidVal)
            {
                rng[r, c + 1].Formula = dt.ToString("yyyy-MM-dd  HH:mm:ss");
                rng[r, c + 1].NumberFormat = "yyyy/m/d  h:mm:ss";
            }
            rng[r, c + 2].Formula = val.ToString();
            rng[r, c + 3].Formula = units;

            // Max and min
            var startCol1 = r;
            var startCol0 = 0;
            var detIndex = (int)rec.DetectorIndex;
            formula = SlmLegacy.MakeLWeightDetectorString(weightIndex, detIndex, "max");
            rng[++r, c].Formula = formula;
            CellSubscript(rng[r, c], 2, 0);
            val = rec.Max;
            if (val < LDConstants.InvalidVal)
            {
                val = LDConstants.InvalidVal;
            }
            if (val > LDConstants.InvalidVal)
            {
                dt = LDConstants.Epoch.AddSeconds(rec.MaxTime);
                rng[r, c + 1].Formula = dt.ToString("yyyy-MM-dd  HH:mm:ss");
                rng[r, c + 1].NumberFormat = "yyyy/m/d  h:mm:ss";
            }
            rng[r, c + 2].Formula = val.ToString();
            rng[r, c + 3].Formula = units;

            formula = SlmLegacy.MakeLWeightDetectorString(weightIndex, detIndex, "min");
            rng[++r, c].Formula = formula;
            CellSubscript(rng[r, c], 2, 0);
            val = rec.Min;
            if (val < LDConstants.InvalidVal)
            {
                val = LDConstants.InvalidVal;
            }
            if (val > LDConstants.InvalidVal)
            {
                dt = LDConstants.Epoch.AddSeconds(rec.MinTime);
                rng[r, c + 1].Formula = dt.ToString("yyyy-MM-dd  HH:mm:ss");
                rng[r, c + 1].NumberFormat = "yyyy/m/d  h:mm:ss";
            }
            rng[r, c + 2].Formula = val.ToString();
            rng[r, c + 3].Formula = units;

            // Formats column c+2 (the values) as levels aligned right and column c+3 (the units)
            // aligned left, over the three rows from peak to min.
            rng[startCol1, c + 2, r, c + 2].NumberFormat = LDCore.GetExcelFormatString(FormatType.kLevel);
            rng[startCol1, c + 2, r, c + 2].HorizontalAlignment = SpreadsheetGear.HAlign.Right;
            rng[startCol1, c + 3, r, c + 3].HorizontalAlignment = SpreadsheetGear.HAlign.Left;

            // Community noise section
            if ((rec.PurOptions & 1024) >
                0)
            {
                units = "dB";
                // The community-noise group is written only when PurOptions bit 1024 is set and
                // the record's day value is valid. The extra r++ inside leaves a blank row before
                // the group's heading.
                if (rec.DailyNoise.Lden_Day != LDConstants.InvalidVal)
                {
                    r++;
                    var heading = SDK.LDStrings.Properties.Resources.GIDS_communityNoise;
                    rng[++r, c].Formula = heading;
                    // The headings are indexed as [0, e], a single-row 2D array whose Length
                    // equals its column count. They run across columns c+1 onward, to the right of
                    // the group label at c.
                    var headings1 = BuildCommunityNoiseHeadings(rec);
                    var rngHeadings = rng[r, c + 1, r, c + headings1.Length];
                    var cnt = rngHeadings.RowCount;
                    var cnt2 = rngHeadings.ColumnCount;
                    rngHeadings.Value = headings1;
                    rngHeadings.HorizontalAlignment = SpreadsheetGear.HAlign.Right;
                    rngHeadings.Font.Bold = true;
                    for (e = 0; e < headings1.Length; e++)
                    {
                        rng[r, c + 1 + e].Formula = headings1[0, e].ToString();
                        rng[r, c + 1 + e].HorizontalAlignment = SpreadsheetGear.HAlign.Right;
                        rng[r, c + 1 + e].Font.Bold = true;
                    }
                    r++;
                    // Data values fill the row below the headings in the same columns. After the
                    // loop e equals cnLevels.Length, so the units cell lands in the first column
                    // after the last value.
                    var cnLevels = BuildCommunityNoiseDataList(rec);
                    for (e = 0; e < cnLevels.Length; e++)
                    {
                        rng[r, c + 1 + e].Formula = cnLevels[0, e].ToString();
                        rng[r, c + 1 + e].HorizontalAlignment = SpreadsheetGear.HAlign.Right;
                    }
                    rng[r, c + 1 + e].Formula = units;
                    rng[r, c + 1 + e].HorizontalAlignment = SpreadsheetGear.HAlign.Left;
                }
                r++;
            }

            // ---------------------------------------------------------------------------------------
            //  Leq   A - C
            var formula1 = SlmLegacy.MakeLWeightDetectorString(1, detector, "eq");
            var formula2 = SlmLegacy.MakeLWeightDetectorString(0, detector, "eq");
            // Dosimeter and TaktPro meters skip the two individual Leq rows, but every meter type
            // gets the difference row below.
            if (SlmRecord.MeterType != MeterType.kDosimeter && SlmRecord.MeterType != MeterType.kTaktPro)
            {
                rng[++r, c].Formula = formula1;
                CellSubscript(rng[r, c], 2, 0);
                val = rec.LCeq;
                if (val < LDConstants.InvalidVal)
                {
                    val = LDConstants.InvalidVal;
                }
                rng[r, c + 1].Formula = val.ToString();
                rng[r, c + 2].Formula = units;
                rng[++r, c].Formula = formula2;
                CellSubscript(rng[r, c], 2, 0);
                val = rec.LAeq;
                if (val < LDConstants.InvalidVal)
                {
                    val = LDConstants.InvalidVal;
                }
                rng[r, c + 1].Formula = val.ToString();
                rng[r, c + 2].Formula = units;
            }
            formula = string.Format("{0} - {1}", formula1, formula2);
            rng[++r, c].Formula = formula;
            CellSubscript(rng[r, c], 2, 2);
            CellSubscript(rng[r, c], 9, 2);

            if (SlmRecord.MeterType == MeterType.kDosimeter || SlmRecord.MeterType == MeterType.kTaktPro)
            {
                val = rec.CminusA;
            }
            else
            {
                val = rec.CminusA;
            }
            if (val < LDConstants.InvalidVal)
            {
                val = LDConstants.InvalidVal;
            }
            rng[r, c + 1].Formula = val.ToString();
            rng[r, c + 2].Formula = units;
            r++;

            //---------------------------------------------------------------------------------------
            // Weighted Results header
            r++;
            // Marks the first row of the weighting table so the hairline borders drawn after the
            // last table row start here.
            startCol1 = r;
            val = 0;
            units = "dB";
            // The three merges cover columns c+1 through c+6, which matches the loop's two columns
            // per weighting when NumWeights is three.
            rng[r, c + 1, r, c + 2].Merge();
            rng[r, c + 3, r, c + 4].Merge();
            rng[r, c + 5, r, c + 6].Merge();
            colCnt = 0;
            // For each weighting the loop writes a shaded header cell at colCnt, then a second row
            // with "dB" and a timestamp heading over the value and time columns. colCnt advances
            // by 2 each time.
            for (e = 0, colCnt = c + 1; e < SlmConstants.NumWeights; e++, colCnt += 2)
            {
                rng[r, colCnt].Formula = SlmConstants.Weights[e];
                rng[r, colCnt].GetCharacters(0, 1).Font.Size = 12;
                rng[r, colCnt].Font.Bold = true;
                rng[r, colCnt].HorizontalAlignment = SpreadsheetGear.HAlign.Center;
                rng[r, colCnt].Interior.Color = _weightShadings[e];
                rng[r + 1, colCnt].Formula = "dB   ";
                rng[r + 1, colCnt].HorizontalAlignment = SpreadsheetGear.HAlign.Right;
                rng[r + 1, colCnt + 1].Formula = "   " + SDK.LDStrings.Properties.Resources.GIDS_timeStamp;
                rng[r + 1, colCnt + 1].HorizontalAlignment = SpreadsheetGear.HAlign.Left;
                rng[r + 1, colCnt, r + 1, colCnt + 1].Font.Size = 11.0f;
                rng[r + 1, colCnt, r + 1, colCnt + 1].Font.Bold = true;
                rng[r + 1, colCnt, r + 1, colCnt + 1].Interior.Color = _weightShadings[e];
            }
            // Two increments step past both header rows, so the data rows start directly under the
            // "dB"/timestamp row.
            r++;
            r++;

            //---------------------------------------------------------------------------------------
            // Weighted Results
            r = AddAnyLevelDataRow(rng, r, c, "Leq",
                rec.AnyData.a.linear.level, null, rec.AnyData.c.linear.level, null, rec.AnyData.z.linear.level, null);

            // Each AddAnyLevelDataRow call writes one labelled row of A, C and Z values with their
            // times and returns the next row. The Leq row above passes null for every time because
            // it has none.
            r = AddAnyLevelDataRow(rng, r, c, "LS(max)",
                rec.AnyData.a.slow.max, rec.AnyData.a.slow.tmax,
                rec.AnyData.c.slow.max, rec.AnyData.c.slow.tmax,
                rec.AnyData.z.slow.max, rec.AnyData.z.slow.tmax);
            r = AddAnyLevelDataRow(rng, r, c, "LF(max)",
                rec.AnyData.a.fast.max, rec.AnyData.a.fast.tmax,
                rec.AnyData.c.fast.max, rec.AnyData.c.fast.tmax,
                rec.AnyData.z.fast.max, rec.AnyData.z.fast.tmax);
            r = AddAnyLevelDataRow(rng, r, c, "LI(max)",
                rec.AnyData.a.impulse.max, rec.AnyData.a.impulse.tmax,
                rec.AnyData.c.impulse.max, rec.AnyData.c.impulse.tmax,
                rec.AnyData.z.impulse.max, rec.AnyData.z.impulse.tmax);

            r = AddAnyLevelDataRow(rng, r, c, "LS(min)",
                rec.AnyData.a.slow.min, rec.AnyData.a.slow.tmin,
                rec.AnyData.c.slow.min, rec.AnyData.c.slow.tmin,
                rec.AnyData.z.slow.min, rec.AnyData.z.slow.tmin);
            r = AddAnyLevelDataRow(rng, r, c, "LF(min)",
                rec.AnyData.a.fast.min, rec.AnyData.a.fast.tmin,
                rec.AnyData.c.fast.min, rec.AnyData.c.fast.tmin,
                rec.AnyData.z.fast.min, rec.AnyData.z.fast.tmin);
            r = AddAnyLevelDataRow(rng, r, c, "LI(min)",
                rec.AnyData.a.impulse.min, rec.AnyData.a.impulse.tmin,
                rec.AnyData.c.impulse.min, rec.AnyData.c.impulse.tmin,
                rec.AnyData.z.impulse.min, rec.AnyData.z.impulse.tmin);

            r = AddAnyLevelDataRow(rng, r, c, "LPeak(max)",
                rec.AnyData.a.peak.max, rec.AnyData.a.peak.tmax,
                rec.AnyData.c.peak.max, rec.AnyData.c.peak.tmax,
                rec.AnyData.z.peak.max, rec.AnyData.z.peak.tmax);

            // Hairline borders frame the whole weighting table from its header row to the current
            // row, across columns c+1 to c+6.
            rng[startCol1, c + 1, r, c + 6].Borders.Weight = SpreadsheetGear.BorderWeight.Hairline;
            rng[startCol1, c + 1, r, c + 6].Borders.Color = SpreadsheetGear.Color.FromArgb(0x7FD0D7E5);
            r++;

            //---------------------------------------------------------------------------------------
            // doses
            units = "dB";
            if ((rec.PurOptions & 64) > 0)
            {
                // The dose group needs PurOptions bit 64 and at least one valid value among the
                // first two TWA entries.
                if (rec.TWA[0] != LDConstants.InvalidVal || rec.TWA[1] != LDConstants.InvalidVal)
                {
                    headings = SDK.LDStrings.Properties.Resources.GIDS_doseResults;
                    AddSectionHeadingRow(ws, ++r, c, headings, c + 6);
                    // Dose and projected dose rows use "%" as units. units is switched back to
                    // "dB" before the TWA and Lep rows.
                    units = "%";
                    rng[++r, c].Formula = SDK.LDStrings.Properties.Resources.GIDS_dose;
                    // Each dose row fills one column per dose channel starting at c+1. After each
                    // loop colCnt points just past the last channel, which is where the units cell
                    // goes.
                    for (e = 0, colCnt = c + 1; e < SlmConstants.DoseChannels; e++, colCnt += 1)
                    {
                        val = rec.GetDose(e);
                        rng[r, colCnt].Formula = val.ToString();
                        rng[r, colCnt].NumberFormat = LDCore.GetExcelFormatString(FormatType.kDose);
                    }
                    rng[r, colCnt].Formula = units;
                    // Holds the first dose row. Together with MIN_COL_COUNT as the end column, it
                    // bounds the right-aligned value area set after the Lep row.
                    startCol1 = r;
                    startCol0 = MIN_COL_COUNT;
                    rng[++r, c].Formula = SDK.LDStrings.Properties.Resources.GIDS_projectedDose;
                    for (e = 0, colCnt = c + 1; e < SlmConstants.DoseChannels; e++, colCnt += 1)
                    {
                        val = rec.GetProjectedDose(e);
                        rng[r, colCnt].Formula = val.ToString();
                        rng[r, colCnt].NumberFormat = LDCore.GetExcelFormatString(FormatType.kDose);
                    }
                    rng[r, colCnt].Formula = units;
                    units = "dB";
                    rng[++r, c].Formula = "TWA (" + SDK.LDStrings.Properties.Resources.GIDS_projected + ")";
                    for (e = 0, colCnt = c + 1; e < SlmConstants.DoseChannels; e++, colCnt += 1)
                    {
                        val = rec.TWA[e];
                        rng[r, colCnt].Formula = val.ToString();
                        rng[r, colCnt].NumberFormat = LDCore.GetExcelFormatString(FormatType.kLevel);
                    }
                    rng[r, colCnt].Formula = units;
                    rng[++r, c].Formula = "TWA (t)";
                    for (e = 0, colCnt = c + 1; e < SlmConstants.DoseChannels; e++, colCnt += 1)
                    {
                        val = rec.GetCritTwa(e);
                        rng[r, colCnt].Formula = val.ToString();
                        rng[r, colCnt].NumberFormat = LDCore.GetExcelFormatString(FormatType.kLevel);
                    }
                    rng[r, colCnt].Formula = units;
                    rng[++r, c].Formula = "Lep (t)";
                    for (e = 0, colCnt = c + 1; e < SlmConstants.DoseChannels; e++, colCnt += 1)
                    {
                        val = rec.GetLepd(e);
                        rng[r, colCnt].Formula = val.ToString();
                        rng[r, colCnt].NumberFormat = LDCore.GetExcelFormatString(FormatType.kLevel);
                    }
                    rng[r, colCnt].Formula = units;
                    // Values are aligned right and the units column, the one after the last
                    // channel, is aligned left. Both spans run from the dose row down to the Lep
                    // row.
                    rng[startCol1, c + 1, r, startCol0].HorizontalAlignment = SpreadsheetGear.HAlign.Right;
                    rng[startCol1, colCnt, r, colCnt].HorizontalAlignment = SpreadsheetGear.HAlign.Left;
                    r++;
                }
            }

            // get row,col col count for most recent sheet
            var usedRange = ws.UsedRange;
            var rowCnt = usedRange.RowCount;
            var colCnt1 = usedRange.ColumnCount;
            var lowLvl = -99.0f;
            // Any cell from startRow down whose value lies between -99 and the record's first
            // under-range limit converted to dB is shown in light gray. For example, with a
            // converted limit of 20 a value of 15 would be grayed.
            rng[startRow, c + 1, rowCnt, c + colCnt1].FormatConditions.Add(
                    SpreadsheetGear.FormatConditionType.CellValue,
                    SpreadsheetGear.FormatConditionOperator.Between,
                    lowLvl.ToString(),
                    SlmConvert.VsqTodB(rec.NFUnderRangeLimitsRms[0]).ToString())
                .Font.Color = SpreadsheetGear.Colors.LightGray;
            return r;
        }

        /// <summary>
        /// Deletes the summary sheet's rows from _modifiedResultsRow to the used-range row count
        /// and clears ModifiedSlmRecord. It holds the workbook view lock throughout and releases it
        /// in finally even if the work fails.
        /// </summary>
        public void RemoveEditBandResultsSection()
        {
            LDWorkbookView.GetLock();
            try
            {
                var ws = LDWorkbookView.ActiveWorkbook.Worksheets[SDK.LDStrings.Properties.Resources.GIDS_summary];
                var rowCnt = ws.UsedRange.RowCount;
                // Rows are deleted only when _modifiedResultsRow lies before the used-range row
                // count. Otherwise nothing is removed, but ModifiedSlmRecord is still cleared.
                if (_modifiedResultsRow < rowCnt)
                {
                    // Builds an A1-style address spanning column A from _modifiedResultsRow to
                    // rowCnt and deletes those entire rows.
                    ws.Range.Rows["A" + _modifiedResultsRow + ":A" + rowCnt].EntireRow.Delete();
                }

                ModifiedSlmRecord = null;
            }
            catch (Exception ex)
            {
                // Any exception is only written to the console. If it is thrown before the next
                // step, ModifiedSlmRecord keeps its value.
                Console.WriteLine(ex.Message + ex.StackTrace);
            }
            finally
            {
                LDWorkbookView.ReleaseLock();
            }

        }
    }
}
