/*
 * Writes a block of sound-level results from an SlmRecord into a worksheet.
 * AddEditBandResultsSection moves a row cursor down from the given row and writes label, value and
 * unit cells for each metric. Some parts depend on PurOptions bits, on valid values or on the
 * meter type of SlmRec. It ends by calling InsertModifiedStatisticsSection, greys out every
 * invalid value and returns the next free row. When edit bands are ignored it stores the start row
 * in _modifiedResultsRow, and RemoveEditBandResultsSection later deletes from that row to the end
 * of the summary sheet and clears ModifiedSlmRecord.
 */
using LDConstants = BrireTo.SDK.LorvaDex.Core.SlmConstants;
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using CommunityToolkit.Mvvm.ComponentModel;
using SpreadsheetGear;
using SpreadsheetGear.Shapes;
using SpreadsheetGear.Charts;
using SpreadsheetGear.Windows.Controls;
using BrireTo.SDK.PrileNix;
using BrireTo.SDK.MimeMex.Properties;
using System;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Windows;
using BrireTo.SDK.LorvaDex.MetaData;



namespace BrireTo.SelmeVex.DrasaVex
{
    public partial class DrasaVex : ObservableObject, IDrasaVex
    {
        /// <summary>
        /// Returns the row index after the last row written; r is the row before the section and c
        /// is the label column. The shared row counter d holds each value in turn, so every block
        /// sets d before writing it. ignoreEditBands changes the heading and the background, is
        /// passed on to the statistics section, and makes the method record where the section
        /// starts.
        /// </summary>
        private int AddEditBandResultsSection(IWorksheet ws, SlmRecord rec, int r, int c = 0, bool ignoreEditBands = false)
        {
            float d = 0;
            int i = 0;
            var col = c;
            var stStart = r;
            var range = ws.Cells;

            //================================================ modified metrics
            r++;
            // The hard-coded heading is used when edit-band intervals are not excluded; otherwise
            // the localized modified-results title is used.
            string text = ignoreEditBands ? "Test Time History Data Calculations (edit bands ignored)"
                                          : Resources.GIDS_modifiedResults;
            // The divider row spans columns c through c+6, the same width as the any-level table
            // further down.
            AddModifiedDividerRow(ws, r, c, text, c + 6);
            if (ignoreEditBands)
            {
                // Marks that the rows below were computed without excluding the edit-band intervals.
                range[r, c, r, c + SpartanConstants.SpreadsheetDefaultLastColumn - 1].Interior.Color =
                    Color.FromArgb(255, 0xC4, 0x62, 0x00);   // dark amber
            }
            r++;
            int w = (int)rec.RmsWeightIndex;
            // A linear integration passes detector index -1 to the label builder instead of the
            // record's detector, so the same d2 is reused for the Leq, LE and C-minus-A labels.
            int d2 = rec.Integration == IntegrationMethod.Linear ? -1 : (int)rec.DetectorIndex;
            string headStr = SlmLegacy.MakeLWeightDetectorString(w, d2, "eq");
            string measUnits = "dB";
            // Rows in this first block use the layout label in c, value in c+1 and unit in c+2.
            range[r, c].Formula = headStr;
            CellSubscript(range[r, c], 2, 0);
            d = rec.Leq;
            range[r, c + 1].Formula = d.ToString();
            range[r, c + 2].Formula = measUnits;
            headStr = SlmLegacy.MakeLWeightDetectorString(w, d2, "E");
            range[++r, c].Formula = headStr;
            d = rec.GetSEL();
            range[r, c + 1].Formula = d.ToString();
            range[r, c + 2].Formula = measUnits;
            // The "E{0}{1}" template builds the exposure label, and rows for the dose option add
            // "8" or "40" to it, matching the argument passed to GetSE.
            headStr = SlmLegacy.MakeLWeightDetectorString(w, d2, "", "E{0}{1}");
            double projectedDose = rec.GetSE();
            string q = "{0:F3}";
            range[++r, c].Formula = headStr;
            // GetPaHrMagnitude takes the format string and the unit string by ref and may rewrite
            // both. This is why measUnits is written back to the unit cell here and set to "dB"
            // again afterwards.
            d = rec.GetPaHrMagnitude((float)projectedDose, ref q, ref measUnits);
            range[r, c + 1].Formula = d.ToString();
            range[r, c + 1].NumberFormat = LDCore.GetExcelFormatString(FormatType.F3, true);
            range[r, c + 2].Formula = measUnits;
            // The two extra exposure rows appear only when the Dose bit is set in PurOptions.
            if ((rec.PurOptions & (uint)PurchasedOption.Dose) > 0)
            {
                var hSt = headStr + "8";
                range[++r, c].Formula = hSt;
                projectedDose = rec.GetSE(8);
                d = rec.GetPaHrMagnitude((float)projectedDose, ref q, ref measUnits);
                range[r, c + 1].Formula = d.ToString();
                range[r, c + 1].NumberFormat = LDCore.GetExcelFormatString(FormatType.F3, true);
                range[r, c + 2].Formula = measUnits;
                hSt = headStr + "40";
                range[++r, c].Formula = hSt;
                projectedDose = rec.GetSE(40);
                d = rec.GetPaHrMagnitude((float)projectedDose, ref q, ref measUnits);
                range[r, c + 1].Formula = d.ToString();
                range[r, c + 1].NumberFormat = LDCore.GetExcelFormatString(FormatType.F3, true);
                range[r, c + 2].Formula = measUnits;
            }
            // The unit must go back to dB because GetPaHrMagnitude may have replaced it with
            // another unit.
            measUnits = "dB";
            int pkw = (int)rec.PeakWeightIndex;
            // The peak label uses the peak weighting and the fixed detector argument -99 rather
            // than the record's detector.
            headStr = SlmLegacy.MakeLWeightDetectorString(pkw, -99, "pk (max)");
            // The peak, max and min rows use a four-column layout: label in c, timestamp in c+1,
            // value in c+2 and unit in c+3. With c = 0 that is columns 0, 1, 2 and 3.
            range[++r, c].Formula = headStr;
            CellSubscript(range[r, c], 2, 0);
            // Event times are stored as seconds after LDConstants.Epoch.
            DateTime dt = LDConstants.Epoch.AddSeconds(rec.PeakMaxTime);
            // Values below InvalidVal are clamped to InvalidVal, and a timestamp is written only
            // when the value is strictly above it. An invalid value therefore shows InvalidVal
            // with an empty time cell, and the conditional format at the end greys it.
            if ((d = rec.Peak) < LDConstants.InvalidVal)
                d = LDConstants.InvalidVal;
            if (LDConstants.InvalidVal < d)
            {
                range[r, c + 1].Formula = dt.ToString("yyyy-MM-dd  HH:mm:ss");
                range[r, c + 1].NumberFormat = "yyyy/m/d  h:mm:ss";
            }
            range[r, c + 2].Formula = d.ToString();
            range[r, c + 3].Formula = measUnits;
            // Remembers the peak row so that the value and unit formatting below covers the peak,
            // max and min rows together.
            int firstValheadStr = r;
            int srtRow = 0;
            int detNdx = (int)rec.DetectorIndex;

            var maxText = SlmLegacy.MakeLWeightDetectorString(w, detNdx, "max");
            range[++r, c].Formula = maxText;
            CellSubscript(range[r, c], 2, 0);
            d = rec.Max;
            if (d < LDConstants.InvalidVal)
                d = LDConstants.InvalidVal;
            if (LDConstants.InvalidVal < d)
            {
                dt = LDConstants.Epoch.AddSeconds(rec.MaxTime);
                range[r, c + 1].Formula = dt.ToString("yyyy-MM-dd  HH:mm:ss");
                range[r, c + 1].NumberFormat = "yyyy/m/d  h:mm:ss";
            }
            range[r, c + 2].Formula = d.ToString();
            range[r, c + 3].Formula = measUnits;

            string minText = SlmLegacy.MakeLWeightDetectorString(w, detNdx, "min");
            range[++r, c].Formula = minText;
            CellSubscript(range[r, c], 2, 0);
            d = rec.Min;
            if (d < LDConstants.InvalidVal)
                d = LDConstants.InvalidVal;
            if (LDConstants.InvalidVal < d)
            {
                dt = LDConstants.Epoch.AddSeconds(rec.MinTime);
                range[r, c + 1].Formula = dt.ToString("yyyy-MM-dd  HH:mm:ss");
                range[r, c + 1].NumberFormat = "yyyy/m/d  h:mm:ss";
            }
            range[r, c + 2].Formula = d.ToString();
            range[r, c + 3].Formula = measUnits;
            // Applies one decimal place to the value column c+2 for the three rows from peak to
            // min.
            range[firstValheadStr, c + 2, r, c + 2].NumberFormat = LDCore.GetExcelFormatString(FormatType.F1, true);
            range[firstValheadStr, c + 2, r, c + 2].HorizontalAlignment = HAlign.Right;
            range[firstValheadStr, c + 3, r, c + 3].HorizontalAlignment = HAlign.Left;
            measUnits = "dB";

            //=================================================   community noise   =============================
            if ((rec.PurOptions & (uint)PurchasedOption.Community) > 0)
            {
                // The community-noise rows are written only when the daytime Lden value is valid.
                // The extra r++ after the block still runs when they are skipped.
                if (rec.DailyNoise.Lden_Day != LDConstants.InvalidVal)
                {
                    r++;
                    // The pre-increment after r++ leaves one blank row above the community-noise
                    // label.
                    range[++r, c].Formula = Resources.GIDS_communityNoise;
                    // The heading array is read as a single row: every element is addressed as [0,
                    // i] with i below listData.Length, so Length is taken as the column count.
                    object[,] listData = BuildCommunityNoiseHeadings(rec);
                    IRange arrayRange = range[r, c + 1, r, c + listData.Length];
                    int numCols = arrayRange.RowCount;
                    int numRows = arrayRange.ColumnCount;
                    arrayRange.Value = listData;
                    arrayRange.HorizontalAlignment = HAlign.Right;
                    arrayRange.Font.Bold = true;
                    i = 0;
                    // Each heading cell is rewritten as a text formula with bold, right alignment,
                    // so the cells carry these settings whatever the block assignment above
                    // stored.
                    for (; i < listData.Length; i++)
                    {
                        range[r, c + 1 + i].Formula = listData[srtRow, i].ToString();
                        range[r, c + 1 + i].HorizontalAlignment = HAlign.Right;
                        range[r, c + 1 + i].Font.Bold = true;
                    }
                    r++;
                    listData = BuildCommunityNoiseDataList(rec);
                    for (i = 0; i < listData.Length; i++)
                    {
                        range[r, c + 1 + i].Formula = listData[srtRow, i].ToString();
                        range[r, c + 1 + i].HorizontalAlignment = HAlign.Right;
                    }
                    // After the loop, i equals the number of data columns, so the unit goes in the
                    // first column after the data.
                    range[r, c + 1 + i].Formula = measUnits;
                    range[r, c + 1 + i].HorizontalAlignment = HAlign.Left;
                }
                r++;
            }

            //============================================ Divider Calculations  ======================================
            string vals;
            string val;
            vals = SlmLegacy.MakeLWeightDetectorString(1, d2, "eq");
            val = SlmLegacy.MakeLWeightDetectorString(0, d2, "eq");
            // The separate LCeq and LAeq rows are left out for the Svan977c and Svan979 meter
            // types; the C minus A row below is always written.
            if (SlmRec.MeterType != MeterType.Svan977c && SlmRec.MeterType != MeterType.Svan979)
            {
                range[++r, c].Formula = vals;
                CellSubscript(range[r, c], 2, 0);

                d = rec.LCeq;
                if (d < LDConstants.InvalidVal)
                    d = LDConstants.InvalidVal;
                range[r, c + 1].Formula = d.ToString();
                range[r, c + 2].Formula = measUnits;

                range[++r, c].Formula = val;
                CellSubscript(range[r, c], 2, 0);
                d = rec.LAeq;
                if (d < LDConstants.InvalidVal)
                    d = LDConstants.InvalidVal;
                range[r, c + 1].Formula = d.ToString();
                range[r, c + 2].Formula = measUnits;
            }

            // The label joins the C-weighted and A-weighted Leq labels with " - ". CellSubscript
            // is then applied at positions 2 and 9 of that combined text.
            vals = string.Format("{0} - {1}", SlmLegacy.MakeLWeightDetectorString(1, d2, "eq"), SlmLegacy.MakeLWeightDetectorString(0, d2, "eq"));
            range[++r, c].Formula = vals;
            CellSubscript(range[r, c], 2, 2);
            CellSubscript(range[r, c], 9, 2);
            if (SlmRec.MeterType == MeterType.Svan977c || SlmRec.MeterType == MeterType.Svan979)
            {
                d = rec.CminusA;
            }
            else
            {
                d = rec.CminusA;
            }
            // C minus A uses the same clamp to InvalidVal as the other metrics, so an invalid
            // value is greyed by the final conditional format.
            if (d < LDConstants.InvalidVal)
                d = LDConstants.InvalidVal;
            range[r, c + 1].Formula = d.ToString();
            range[r, c + 2].Formula = measUnits;

            //================================================ any-level metrics
            r++;
            // Two increments leave one blank row before the any-level table heading.
            r++;
            firstValheadStr = r;
            d = 0;
            measUnits = "dB";
            // The three merged pairs match the loop's stride of two columns. With c = 0 the weight
            // headings sit in columns 1, 3 and 5, and each one covers its value column and its
            // time column.
            range[r, c + 1, r, c + 2].Merge();
            range[r, c + 3, r, c + 4].Merge();
            range[r, c + 5, r, c + 6].Merge();
            for (i = 0, col = c + 1; i < LDConstants.NumWeights; ++i, col += 2)
            {
                range[r, col].Formula = SlmConstants.Weights[i];
                // Only the first character of each weight name is enlarged.
                range[r, col].GetCharacters(0, 1).Font.Size = 12;
                range[r, col].Font.Bold = true;
                range[r, col].HorizontalAlignment = HAlign.Center;
                range[r, col].Interior.Color = _weightShadings[i];
                // The row under each weight heading labels the pair's left column as dB and its
                // right column as the timestamp, and both carry that weight's shading.
                range[r + 1, col].Formula = "dB   ";
                range[r + 1, col].HorizontalAlignment = HAlign.Right;
                range[r + 1, col + 1].Formula = "   " + Resources.GIDS_timeStamp;
                range[r + 1, col + 1].HorizontalAlignment = HAlign.Left;
                range[r + 1, col, r + 1, col + 1].Font.Size = 11;
                range[r + 1, col, r + 1, col + 1].Font.Bold = true;
                range[r + 1, col, r + 1, col + 1].Interior.Color = _weightShadings[i];
            }
            // Skips the heading row and the unit row so that data starts under them.
            r++;
            r++;
            // The shared _numMeasurementMetricsRows field is zeroed immediately before the eight
            // AddAnyLevelDataRow calls.
            _numMeasurementMetricsRows = 0;
            // Each call writes one metric for the A, C and Z weightings and returns the row index
            // it leaves the cursor at. Leq passes null times because it has no event timestamp.
            r = AddAnyLevelDataRow(range, r, c, "Leq", rec.AnyData.a.linear.level, null,
                                rec.AnyData.c.linear.level, null, rec.AnyData.z.linear.level, null);
            r = AddAnyLevelDataRow(range, r, c, "LS(max)", rec.AnyData.a.slow.max, rec.AnyData.a.slow.tmax,
                                rec.AnyData.c.slow.max, rec.AnyData.c.slow.tmax, rec.AnyData.z.slow.max, rec.AnyData.z.slow.tmax);
            r = AddAnyLevelDataRow(range, r, c, "LF(max)", rec.AnyData.a.fast.max, rec.AnyData.a.fast.tmax,
                                rec.AnyData.c.fast.max, rec.AnyData.c.fast.tmax, rec.AnyData.z.fast.max, rec.AnyData.z.fast.tmax);
            r = AddAnyLevelDataRow(range, r, c, "LI(max)", rec.AnyData.a.impulse.max, rec.AnyData.a.impulse.tmax,
                                rec.AnyData.c.impulse.max, rec.AnyData.c.impulse.tmax, rec.AnyData.z.impulse.max, rec.AnyData.z.impulse.tmax);
            r = AddAnyLevelDataRow(range, r, c, "LS(min)", rec.AnyData.a.slow.min, rec.AnyData.a.slow.tmin,
                                rec.AnyData.c.slow.min, rec.AnyData.c.slow.tmin, rec.AnyData.z.slow.min, rec.AnyData.z.slow.tmin);
            r = AddAnyLevelDataRow(range, r, c, "LF(min)", rec.AnyData.a.fast.min, rec.AnyData.a.fast.tmin,
                                rec.AnyData.c.fast.min, rec.AnyData.c.fast.tmin, rec.AnyData.z.fast.min, rec.AnyData.z.fast.tmin);
            r = AddAnyLevelDataRow(range, r, c, "LI(min)", rec.AnyData.a.impulse.min, rec.AnyData.a.impulse.tmin,
                                rec.AnyData.c.impulse.min, rec.AnyData.c.impulse.tmin, rec.AnyData.z.impulse.min, rec.AnyData.z.impulse.tmin);
            r = AddAnyLevelDataRow(range, r, c, "LPeak(max)", rec.AnyData.a.peak.max, rec.AnyData.a.peak.tmax,
                                rec.AnyData.c.peak.max, rec.AnyData.c.peak.tmax, rec.AnyData.z.peak.max, rec.AnyData.z.peak.tmax);
            // Thin borders frame the table from the weight-heading row down to row r as returned
            // by the last call, across columns c+1 to c+6.
            range[firstValheadStr, c + 1, r, c + 6].Borders.Weight = BorderWeight.ThinSolid;
            range[firstValheadStr, c + 1, r, c + 6].Borders.Color = Color.FromArgb(2144393189);

            //=========================================
            r++;
            measUnits = "dB";
            // The dose block needs the Dose option and a valid first or second TWA entry.
            if ((rec.PurOptions & (uint)PurchasedOption.Dose) > 0)
            {
                if (rec.TWA[0] != LDConstants.InvalidVal || rec.TWA[1] != LDConstants.InvalidVal)
                {
                    var head = Resources.GIDS_doseResults;
                    AddSectionHeadingRow(ws, ++r, c, head, c + 6);
                    measUnits = "%";
                    range[++r, c].Formula = Resources.GIDS_dose;
                    // Each dose row puts one value per dose channel from column c+1 onward. After
                    // the loop col is c+1+DoseChannels, so the unit lands just after the last
                    // channel; with c = 0 and two channels the values go in 1 and 2 and the unit
                    // in 3.
                    for (i = 0, col = c + 1; i < SlmConstants.DoseChannels; ++i, ++col)
                    {
                        d = rec.GetDose(i);
                        range[r, col].Formula = d.ToString();
                        range[r, col].NumberFormat = LDCore.GetExcelFormatString(FormatType.F2, true);
                    }
                    range[r, col].Formula = measUnits;
                    firstValheadStr = r;
                    // srtRow is reused here as a column index: the right alignment at the end of
                    // this block runs from column c+1 to column 10.
                    srtRow = 10;
                    range[++r, c].Formula = Resources.GIDS_projectedDose;
                    for (i = 0, col = c + 1; i < SlmConstants.DoseChannels; ++i, ++col)
                    {
                        d = rec.GetProjectedDose(i);
                        range[r, col].Formula = d.ToString();
                        range[r, col].NumberFormat = LDCore.GetExcelFormatString(FormatType.F2, true);
                    }
                    range[r, col].Formula = measUnits;
                    // Dose and projected dose are percentages, while the TWA and Lep rows go back
                    // to dB with one decimal place.
                    measUnits = "dB";
                    range[++r, c].Formula = $"TWA ({Resources.GIDS_projected})";
                    for (i = 0, col = c + 1; i < SlmConstants.DoseChannels; ++i, ++col)
                    {
                        d = rec.TWA[i];
                        range[r, col].Formula = d.ToString();
                        range[r, col].NumberFormat = LDCore.GetExcelFormatString(FormatType.F1, true);
                    }
                    range[r, col].Formula = measUnits;
                    range[++r, c].Formula = "TWA (t)";
                    for (i = 0, col = c + 1; i < SlmConstants.DoseChannels; ++i, ++col)
                    {
                        d = rec.GetCritTwa(i);
                        range[r, col].Formula = d.ToString();
                        range[r, col].NumberFormat = LDCore.GetExcelFormatString(FormatType.F1, true);
                    }
                    range[r, col].Formula = measUnits;
                    range[++r, c].Formula = "Lep (t)";
                    for (i = 0, col = c + 1; i < SlmConstants.DoseChannels; ++i, ++col)
                    {
                        d = rec.GetLepd(i);
                        range[r, col].Formula = d.ToString();
                        range[r, col].NumberFormat = LDCore.GetExcelFormatString(FormatType.F1, true);
                    }
                    range[r, col].Formula = measUnits;
                    // Right-aligns the values of the five dose rows and left-aligns their unit
                    // column, which is the col left over from the last loop.
                    range[firstValheadStr, c + 1, r, srtRow].HorizontalAlignment = HAlign.Right;
                    range[firstValheadStr, col, r, col].HorizontalAlignment = HAlign.Left;
                    ++r;
                }
            }
            // The statistics section continues from the current row with the same edit-band
            // choice, and its returned row becomes this method's result.
            r = InsertModifiedStatisticsSection(ws, rec, r, c, range, ignoreEditBands);
            IRange ur = ws.UsedRange;
            int rows1 = ur.RowCount;
            int cols1 = ur.ColumnCount;
            // The cell-value condition greys any number below InvalidVal + 0.002, from the
            // section's start row down to the used-range row count. The small margin lets cells
            // holding exactly InvalidVal meet the strict less-than test.
            range[stStart, c + 1, rows1, c + cols1].FormatConditions.Add(FormatConditionType.CellValue, FormatConditionOperator.Less, (LDConstants.InvalidVal + 0.002).ToString(), null).Font.Color = Colors.LightGray;
            // RemoveEditBandResultsSection deletes from this row downward, so it has to be set
            // before that method runs.
            if (ignoreEditBands) _modifiedResultsRow = r + 2;   // record where the marker section begins (append end)
            return r;
        }

        #region removeEditBandResultsSection


        /// <summary>
        /// This method is used to remove to modified report section when the user makes the modified
        /// paramters the same as the loaded parameters, so as to get back to the original report
        /// with no extra section appended.
        /// </summary>
        public void RemoveEditBandResultsSection()
        {
            // The workbook view lock is held for the whole deletion and is released in finally,
            // even when an exception is thrown.
            LDWorkbookView.GetLock();
            try
            {
                IWorksheet ws = LDWorkbookView.ActiveWorkbook.Worksheets[Resources.GIDS_summary];
                IRange ws_used_range = ws.UsedRange;
                // The used range's row count is treated as the last row to delete.
                int last_row = ws_used_range.RowCount;
                // Deletes whole rows in A1 notation, from _modifiedResultsRow to last_row
                // inclusive. Nothing is deleted unless the marker row lies above the last used
                // row.
                if (_modifiedResultsRow < last_row)
                    ws.Range.Rows["A" + _modifiedResultsRow.ToString() + ":A" + last_row.ToString()].EntireRow.Delete();
                // Clearing ModifiedSlmRecord leaves no modified record behind for the next time.
                ModifiedSlmRecord = null; // mark it as null for next time
            }
            catch (Exception ex)
            {
                // Any exception is written to the console and swallowed, so the caller gets no
                // error and the rows may remain.
                Console.WriteLine(ex.Message + ex.StackTrace);
            }
            finally { LDWorkbookView.ReleaseLock(); }
        }
        #endregion
    }
}
