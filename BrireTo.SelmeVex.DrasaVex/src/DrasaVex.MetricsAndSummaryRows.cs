/*
 * Computes time-history metrics over a range of samples, applying edit-band offsets and
 * exclusions, and derives Ln percentile levels from a histogram of the same samples. It then
 * writes summary results into SpreadsheetGear worksheets. The overall summary block is copied once
 * into a modified block and filled with values that depend on the operating mode. Modified-result
 * sections are built from the record's JSON. Community-noise headings and values are laid out in
 * rows. State shared between calls includes _lnMetricsList, _modifiedTHRecCount,
 * _hasModifiedSummary and the row positions kept on HvmRec. Several small string helpers normalize
 * numbers, doses and timestamps for display.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.MimeMex.Properties;
using Newtonsoft.Json.Linq;
using SpreadsheetGear;

namespace BrireTo.SelmeVex.DrasaVex
{
    public partial class DrasaVex : ObservableObject, IDrasaVex, IDisposable
    {
        public float CalculateMetrics(SlmRecord rec, List<TimeHistoryMetric> thMetricList, Boolean shortMod, int startIndex, int endIndex, bool ignoreEditBands = false)
        {
            // Bands are sorted by Begin so the sample loop can walk them one after another. Begin
            // and End are positions in RecordNums, because they are later mapped through
            // RecordNums[...].
            List<KeyValuePair<int, EditBandInfo>> validEditBands = rec.MetaRec.EditBandBlock.EditBands.OrderBy(kvp => kvp.Value.Begin).ToList();
            foreach (var pair in validEditBands)
            {
                // Clamping writes into the band objects themselves, so the record's bands stay
                // clamped to 0..RecordNums.Count-1 after this call.
                if (pair.Value.Begin < 0)
                {
                    pair.Value.Begin = 0;
                }
                if (pair.Value.End >= RecordNums.Count)
                {
                    pair.Value.End = RecordNums.Count - 1;
                }
            }
            
            // TotalCount starts as the full record count and is lowered once for each sample that
            // is not used. Its final value is stored in _modifiedTHRecCount.
            int TotalCount = rec.THMngr.NumTHRecords;
            // nsamples is taken with endIndex clamped to TotalCount. It is then lowered once
            // for each sample that gets skipped, and EndFunc uses it as the divisor.
            int nsamples = Math.Min(endIndex, TotalCount) - startIndex;

            // Example: with startIndex 100, endIndex 500 and TotalCount 400, nsamples above is 300
            // and the loop stops at 400.
            if (endIndex > TotalCount)
            {
                endIndex = TotalCount;
            }

            // In short mode, startIndex and endIndex are positions in RecordNums, and this maps
            // them to time-history record indices; a position past the last row maps to the end.
            if (shortMod)
            {
                // Example: with RecordNums = [0, 10, 20], startIndex 1 maps to record 10 and
                // endIndex 3 maps to TotalCount.
                startIndex = startIndex < RecordNums.Count ? RecordNums[startIndex] : TotalCount;
                endIndex = endIndex < RecordNums.Count ? RecordNums[endIndex] : TotalCount;
            }

            var weighting = rec.MeasProperties.SlmFrequencyWeighting.data;
            var detector = rec.MeasProperties.SlmDetector.data;
            string strL = string.Empty;
            // For exponential integration the label is built with the Slow detector whatever
            // detector is configured, and the three plain weightings get "*eq" appended, so "LA"
            // becomes "LA*eq".
            if (rec.MeasProperties.IntegrationInput.data == (byte)IntegrationMethod.Exponential)
            {
                strL = SlmLegacy.MakeLWeightDetectorString(weighting, (int)DetectorId.Slow, "");
                if (strL == "LA" || strL == "LC" || strL == "LZ")
                {
                    strL = strL + "*eq";
                }
            }
            else
            {
                strL = SlmLegacy.MakeLWeightDetectorString(weighting, detector, "");
            }

            // Each Ln metric's histogram and count are reset, and its ID is resolved by matching
            // its name to a THOptions label. First() throws when no label matches. THMetric stays
            // null when thMetricList has no entry with that ID, and then no samples are counted
            // for that metric.
            foreach (LnMetric metricItem in _lnMetricsList)
            {
                metricItem.Count = 0;
                metricItem.SampleCountsList.Clear();
                metricItem.LnArray.Clear();
                metricItem.MetricID = TimeHistoryOptions.THOptions
                    .Where(l => l.label == metricItem.MetricName).First().id;
                metricItem.THMetric = thMetricList
                    .Where(m => m.Id == metricItem.MetricID)
                    .FirstOrDefault();
            }

            int currentEditBandIndex = 0;
            double segmentOffset = 0;
            // Holds one accumulator per metric, starting at 0.0, which IterFunc folds each sample
            // into.
            List<double> outputValues = new List<double>(new double[thMetricList.Count]);
            KeyValuePair<int, EditBandInfo> segInfo = new KeyValuePair<int, EditBandInfo>(default, default);
            int segStart = startIndex;
            int segEnd = endIndex;
            // With no edit bands, segEnd stays at endIndex and segInfo.Value stays null. The
            // band-advance branch never fires and every sample gets an offset of 0.
            bool offsetSegment = ignoreEditBands ? false : true;
            
            if (!ignoreEditBands && rec.MetaRec.EditBandBlock.EditBands.Count > 0)
            {
                segInfo = validEditBands[currentEditBandIndex];
                segStart = RecordNums[segInfo.Value.Begin];
                // If the band's End index is larger than endIndex - 1, segEnd is pinned to
                // endIndex - 1. Otherwise it is the record index that RecordNums gives for End.
                segEnd = segInfo.Value.End > endIndex - 1 ? endIndex - 1 : RecordNums[segInfo.Value.End];
                offsetSegment = true;
            }

            for (int i = startIndex; i < endIndex; i++)
            {
                try
                {
                    // Only records whose Action equals Offset feed the metrics. Any other action
                    // goes to the else branch and lowers both counters.
                    if (rec.THMngr.THRecs[i].Action == (uint)EditBandAction.Offset)
                    {
                        // Once i passes the current band's end, the next band becomes current.
                        // When none remain, offsets are switched off for the rest of the range.
                        if (offsetSegment && i > segEnd)
                        {
                            if ((++currentEditBandIndex) <= validEditBands.Count() - 1)
                            {
                                segInfo = validEditBands[currentEditBandIndex];
                                segStart = RecordNums[segInfo.Value.Begin];
                                segEnd = RecordNums[segInfo.Value.End];
                            }
                            else
                            {
                                segmentOffset = 0;
                                offsetSegment = false;
                            }
                        }

                        if (offsetSegment)
                        {
                            // The offset is reset for every sample, so samples that fall between
                            // bands carry no offset.
                            segmentOffset = 0;
                            if (i >= segStart && i <= segEnd)
                            {
                                // A sample inside an Exclude band is dropped from every metric and
                                // from the Ln histograms, and both counters go down by one.
                                if (segInfo.Value?.Action == EditBandAction.Exclude)
                                {
                                    TotalCount--;
                                    nsamples--;
                                    continue;
                                }
                                if (segInfo.Value != null)
                                {
                                    segmentOffset = (double)segInfo.Value?.Offset;
                                }
                            }
                        }

                        for (int j = 0; j < thMetricList.Count; j++)
                        {
                            // Example: a stored value of 72.4 at the metric's column with a band
                            // offset of -3.0 gives 69.4. That adjusted value is used both for the
                            // metric and for the histogram.
                            double value = rec.THMngr.THRecs[i].THFloatVals[thMetricList[j].MetricIdx] + segmentOffset;

                            // Value is updated after every sample, so during the loop it holds the
                            // running accumulator rather than the final result.
                            outputValues[j] = thMetricList[j].IterFunc(value, outputValues[j]);

                            thMetricList[j].Value = outputValues[j];

                            // When the folded result equals the current sample, for example a new
                            // extreme, this sample's timestamp is recorded. Its TMS comes from the
                            // DurFracIndex column cast to int, or is 0 when that index is
                            // negative.
                            if (value == outputValues[j])
                            {
                                thMetricList[j].Time = rec.THMngr.THRecs[i].TimeStamp;
                                if (rec.THMngr.DurFracIndex >= 0)
                                {
                                    thMetricList[j].TMS = (int)rec.THMngr.THRecs[i].THFloatVals[rec.THMngr.DurFracIndex];
                                }
                                else
                                {
                                    thMetricList[j].TMS = 0;
                                }
                            }
                            // The Ln entry is matched by reference to the metric object that was
                            // resolved in the reset loop above.
                            LnMetric lnMetricListItem = _lnMetricsList
                                .Where(x => x.THMetric == thMetricList[j])
                                .FirstOrDefault();
                            if (lnMetricListItem != null)
                            {
                                // Histogram bins are 0.1 wide. Math.Round uses banker's rounding
                                // by default, so 69.44 goes to 69.4 and 69.45 also goes to 69.4.
                                var valueKey = Math.Round(value,1);
                                // Increments an existing bin or creates it with a count of 1.
                                // Count tracks the total number of samples put into the histogram.
                                lnMetricListItem.SampleCountsList[valueKey] =
                                    lnMetricListItem.SampleCountsList.ContainsKey(valueKey)
                                    ? lnMetricListItem.SampleCountsList[valueKey] += 1
                                    : 1;
                                lnMetricListItem.Count += 1;
                            }
                        }
                    }
                    else
                    {
                        TotalCount--;
                        nsamples--;
                    }
                }
                catch (Exception e)
                {
                    // Measurements with THMngr samples seems to be causing and exception.
                    // We'll swallow the exceptions for now since we remove these downstream.
                    TotalCount--;
                    nsamples--;
                }
            }

            for (int j = 0; j < thMetricList.Count; j++)
            {
                // Replaces each running accumulator with EndFunc's final result, using the count
                // of samples that were actually kept.
                thMetricList[j].Value = thMetricList[j].EndFunc(outputValues[j], nsamples);
            }


            try
            {
                foreach (LnMetric metricItem in _lnMetricsList)
                {
                    int lnIndex = 0;
                    // The threshold for each Ln is Count * LnValues[k] / 100. Example: Count 1000
                    // and L10 give 100.
                    double nextLimit = metricItem.Count * rec.LnValues[lnIndex] / 100.0f;
                    var keys = metricItem.SampleCountsList.Keys.ToList();
                    keys.Sort();
                    int accCount = 0;
                    metricItem.LnArray.Clear();

                    // Keys are walked from the loudest bin down, summing counts. The first key
                    // where the sum exceeds the threshold becomes that Ln. Example: for L10 with
                    // 1000 samples, it is the bin where the running count first passes 100. Only
                    // one level is added per key, so a threshold crossed by the same key as the
                    // previous one gets the next lower key.
                    for (int i = keys.Count - 1; i >= 0; i--)
                    {
                        accCount += metricItem.SampleCountsList[keys[i]];
                        if (accCount > nextLimit)
                        {
                            metricItem.LnArray.Add(keys[i]);
                            lnIndex += 1;
                            // Stops after one level has been found for each entry in rec.LnValues.
                            // A histogram that is too sparse leaves LnArray shorter than LnValues.
                            if (metricItem.LnArray.Count >= rec.LnValues.Count())
                            {
                                break;
                            }
                            nextLimit = metricItem.Count * rec.LnValues[lnIndex] / 100.0f;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // An exception is only logged. Ln metrics not yet processed keep the empty LnArray
                // they got in the reset loop.
                Console.WriteLine("Exception: DrasaVex.cs: CalculateMetrics(): Ln's calculation" + _cr + _cr + e.Message);
            }
            {

                // Duration of the samples that were kept. Example: 300 samples with a period of
                // 0.5 give 150.
                float totalTH = nsamples * rec.GetTimeHistorySamplePeriod();

                _modifiedTHRecCount = TotalCount;
                return totalTH;
            }

        }

        private void ApplySummaryValuesToSpreadSheet(IWorksheet summary)
        {
            int currentRow;
            String cell;
            String value;

            // The first time a summary exists, rows OvFirstRow..OvLastRow in columns A–H are
            // copied to just below themselves, and _hasModifiedSummary stops this from happening
            // again. Example: overall rows 10–25 give modified rows 26–41.
            if (!_hasModifiedSummary && !HvmRec.MissingSummary)
            {
                String cell1 = TaldeFen.GetCellReference(HvmRec.OvFirstRow, "A");
                String cell2 = TaldeFen.GetCellReference(HvmRec.OvLastRow, "H");
                String range = cell1 + ":" + cell2;

                var cellRange = summary.Cells[range];
                HvmRec.ModFirstRow = HvmRec.OvLastRow + 1;
                HvmRec.ModLastRow = HvmRec.ModFirstRow + (HvmRec.OvLastRow - HvmRec.OvFirstRow);
                String cell3 = TaldeFen.GetCellReference(HvmRec.ModFirstRow, "A");
                cell2 = TaldeFen.GetCellReference(HvmRec.ModLastRow, "H");
                String range2 = cell3 + ":" + cell2;

                var cellRange2 = summary.Cells[range2];
                cellRange.Copy(cellRange2);
                // Cells[0,0,0,7] is the first row of the copy across its eight columns A–H, which
                // gets a dark red fill.
                cellRange2.Cells[0, 0, 0, 7].Interior.Color = Color.FromArgb(255, (byte)102, (byte)0, (byte)0);
                _hasModifiedSummary = true;
                
                // Row positions in the copy mirror the original, so the Amax row offset from
                // OvFirstRow is the same in the modified block.
                if (!((LDRecordBase<MetaDataRecord>)HvmRec).FwVersion.VersionGreaterOrEqualTo(HvmConstants.ValidAmaxInIntervalVersion))
                {
                    // No Mtvv row in older files, except for all Measurements.  Bit of of hack
                    int Mtvv_Row = HvmRec.ModFirstRow + (HvmRec.OvAmaxRow - HvmRec.OvFirstRow);
                    ReplaceModifiedMtvvCellsWithNotAvailableNote(summary, Mtvv_Row);
                }
            }

            // When the file has no summary, values go straight into the overall rows instead of a
            // copied block.
            currentRow = HvmRec.MissingSummary ? HvmRec.OvFirstRow : HvmRec.ModFirstRow;

            cell = TaldeFen.GetCellReference(currentRow, "A");
            value = HvmRec.MissingSummary ? Resources.GIDS_generatedOverallData : Resources.GIDS_modifiedOverallData;
            summary.Cells[cell].Value = value;
            currentRow += 1;

            cell = TaldeFen.GetCellReference(currentRow, "B");
            value = _summaryData.startTime.ToString("yyyy-MMM-dd  HH:mm:ss");
            summary.Cells[cell].Value = value;
            currentRow += 1;

            cell = TaldeFen.GetCellReference(currentRow, "B");
            value = TaldeFen.GetFormattedDuration(_summaryData.duration, false, _summaryData.duration.Days > 0, true);
            summary.Cells[cell].Value = value;
            // The row after the duration is left as copied, and writing resumes three rows below
            // it.
            currentRow += 2;
            currentRow += 1;

            // In linear units rms is stored as a mean square and AddSummaryRowData takes its
            // square root, so 4.0 is shown as 2.0.
            AddSummaryRowData(summary, _summaryData.rms, currentRow, !_isUnits_dB);
            currentRow += 1;

            // Older firmware gets no max values, but the row is still counted so the later rows
            // keep their places.
            if (((LDRecordBase<MetaDataRecord>)HvmRec).FwVersion.VersionGreaterOrEqualTo(HvmConstants.ValidAmaxInIntervalVersion))
            {
                AddSummaryRowData(summary, _summaryData.max, currentRow, false);
            }
            currentRow += 1;

            AddSummaryRowData(summary, _summaryData.peak, currentRow, false);
            currentRow += 1;

            double[] outputValues = new double[HvmConstants.HvmXyzSumCount];

            for (int i = 0; i < outputValues.Length; i++)
            {
                if (_isUnits_dB)
                {
                    // In dB the ratio is the difference peak - rms converted to linear. Otherwise
                    // peak is divided by the root of the stored rms, so peak 8 and rms 4 give 8 /
                    // 2 = 4.
                    outputValues[i] = (_summaryData.peak[i] - _summaryData.rms[i]).ToLinear();
                }
                else
                {
                    // Math.Max keeps the square root from receiving a negative value.
                    outputValues[i] = _summaryData.peak[i] / Math.Sqrt(Math.Max(0, (_summaryData.rms[i])));
                }

            }

            // Not sure why we are doing this but it was in the original code
            AddSummaryRowData(summary, outputValues, currentRow, false);
            currentRow += 1;

            AddSummaryRowData(summary, _summaryData.min, currentRow, false);
            currentRow += 1;

            // Hand-arm files get the a1, a2, a4 and a8 rows. The a8Act and a8Exp rows have their
            // values at or above 24 written as ">24".
            if (HvmRec.Mode == OperatingMode.HandArm)
            {
                AddSummaryRowData(summary, _summaryData.a1, currentRow, !_isUnits_dB);
                currentRow += 1;

                AddSummaryRowData(summary, _summaryData.a2, currentRow, !_isUnits_dB);
                currentRow += 1;

                AddSummaryRowData(summary, _summaryData.a4, currentRow, !_isUnits_dB);
                currentRow += 1;

                AddSummaryRowData(summary, _summaryData.a8, currentRow, !_isUnits_dB);
                currentRow += 1;

                AddSummaryRowData(summary, _summaryData.a8Act, currentRow, false, 24, ">24");
                currentRow += 1;

                AddSummaryRowData(summary, _summaryData.a8Exp, currentRow, false, 24, ">24");
                currentRow += 1;
                
            }
            else if (HvmRec.Mode == OperatingMode.WholeBody)
            {
                // Whole-body files get a8, the capped a8Act and a8Exp, vdv (always square-rooted),
                // and then the point count in column E.
                AddSummaryRowData(summary, _summaryData.a8, currentRow, !_isUnits_dB);
                currentRow += 1;

                AddSummaryRowData(summary, _summaryData.a8Act, currentRow, false, 24, ">24");
                currentRow += 1;

                AddSummaryRowData(summary, _summaryData.a8Exp, currentRow, false, 24, ">24");
                currentRow += 1;

                AddSummaryRowData(summary, _summaryData.vdv, currentRow, true);
                currentRow += 1;

                cell = TaldeFen.GetCellReference(currentRow, "E");
                summary.Cells[cell].Value = _summaryData.points;
                currentRow += 1;

                // currentRow is already past the last written row, and ModLastRow is moved there.
                // This happens only in the whole-body branch.
                if (HvmRec.ModLastRow != currentRow)
                {
                    HvmRec.ModLastRow = currentRow;
                }
            }
        }

        private void ReplaceModifiedMtvvCellsWithNotAvailableNote(IWorksheet summary, int row)
        {
            // Columns B–F of the given row are merged into one cell that holds a localized "not
            // available" note formatted with "5.0". A style named "Info" is added to the workbook
            // and given a gray italic font.
            IRange mergeCell = summary.Cells[$"B{row}:F{row}"];
            mergeCell.Merge();
            mergeCell[0, 0].Value = string.Format(Resources.GIDS_NotAvailableInThisFile_Firmware, "5.0");
            mergeCell.Style = mergeCell.Worksheet.Workbook.Styles.Add("Info");
            mergeCell.Style.Font.Color = Colors.Gray;
            mergeCell.Style.Font.Italic = true;
        }

        private void AddSummaryRowData(IWorksheet summary, double[] data, int row, bool sqrtIt = true, double limit = double.PositiveInfinity, string alt = "")
        {
            // Writes data[i] into column B + i of the row, one cell per element.
            int startColumn = TaldeFen.GetColumnNumber("B");

            for (int i = 0; i < data.Length; i++)
            {
                int col = i + startColumn;
                string cell = TaldeFen.GetCellReference(row, col);
                
                // With sqrtIt the value is the root of the element clamped at zero. Otherwise it
                // goes through _limiter. Results at or above limit are replaced by alt, so with
                // limit 24 a value of 30 is written as ">24" and 23.9 is kept.
                double value = sqrtIt ? Math.Sqrt(Math.Max(0, data[i])) : _limiter(data[i]);
                if (value < limit)
                    summary.Cells[cell].Value = value;
                else
                    summary.Cells[cell].Value = alt;
            }
        }
        private string GetTimeStamp(object timeStamp)
        {
            // Returns the text after the first space. With no space, IndexOf gives -1, Remove(0,
            // 0) removes nothing, and the whole string comes back.
            var timeStampStr = timeStamp.ToString();

            return timeStampStr.Remove(0, timeStampStr.IndexOf(' ') + 1);
        }

        private String FormatValue(object value, string tval)
        {
            // " dB" is stripped and commas become dots before parsing with the invariant culture.
            // Example: "65,4 dB" gives "65.4 dB     " followed by tval. Text that cannot be parsed
            // throws.
            return float.Parse(Regex.Replace(value.ToString().Replace(" dB", ""), "[,]", "."),
                System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture).ToString("#00.0") + " dB     " + tval;
        }

        private String StripNonNumerics(string str)
        {
            // Keeps only digits, commas, dots and minus signs, then turns commas into dots, so
            // "-1,5 m/s" becomes "-1.5".
            return Regex.Replace(Regex.Replace(str, "[^0-9,.-]", ""), "[,]", ".");
        }

        private String AddPadding(string str, int numSpaces = 2)
        {
            // Adds numSpaces spaces on both sides, so "x" with the default becomes "  x  ".
            return new String(' ', numSpaces) + str + new String(' ', numSpaces);
        }

        private string FormatDose(string str, int limit)
        {
            var value = 0.0f;
            var output = str;
            // Example with limit 100: "123.4" gives ">100%", "45.67" gives "45.7%" and "-1" gives
            // "---". Text that does not parse is returned unchanged.
            if (float.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out value))
            {
                output = (value >= limit) ? ">" + limit.ToString("0") : value.ToString("0.0");
                output = (value < 0.0f) ? "---" : output;
                output = (value >= 0.0f) ? output + "%" : output;
            }

            return output;
        }

        private String SetDecimalPlaces(string value, int decPlaces)
        {
            if (value != null)
            {
                var val = 0.0f;
                var format = "0.";
                // Builds "0." followed by decPlaces zeros, so 2 gives "0.00" and "1,234 dB" is
                // output as "1.23".
                for (int i = 0; i < decPlaces; i++)
                {
                    format += "0";
                }
                // When the stripped text does not parse, the stripped text is returned rather than
                // the input.
                value = StripNonNumerics(value);
                if (float.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out val))
                {
                    value = val.ToString(format);
                }
            }
            else
            {
                // A null input is shown as "---".
                value = "---";
            }

            return value;
        }

        private string GetDateTime(string ticksString)
        {
            var strDate = string.Empty;
            try
            {
                // The string is read as whole seconds since the Unix epoch in UTC. Example: "90"
                // gives one minute thirty seconds past the epoch. On any parse or range failure
                // the empty string is returned.
                var ticks = long.Parse(ticksString);
                var startDate = new DateTime(1970, 01, 01, 0, 0, 0, DateTimeKind.Utc);
                strDate = startDate.AddSeconds(ticks).ToString("yyyy-MM-dd  HH:mm:ss");
            }
            catch
            {
            }

            return strDate;
        }
        public virtual void AddSummaryRow(IWorksheet ws, int r, int c, string col1, string col2, string col3 = "", string col4 = "", string col5 = "", string col6 = "")
        {
            // Up to six values go into consecutive columns starting at c. A leading apostrophe
            // makes the spreadsheet keep each one as text. An empty value is skipped, but its
            // column is still used, so later values keep their places.
            if (!string.IsNullOrEmpty(col1))
                ws.Cells[r, c].Value = "'" + col1;
            c++;
            if (!string.IsNullOrEmpty(col2))
                ws.Cells[r, c].Value = "'" + col2;
            c++;
            if (!string.IsNullOrEmpty(col3))
                ws.Cells[r, c].Value = "'" + col3;
            c++;
            if (!string.IsNullOrEmpty(col4))
                ws.Cells[r, c].Value = "'" + col4;
            c++;
            if (!string.IsNullOrEmpty(col5))
                ws.Cells[r, c].Value = "'" + col5;
            c++;
            if (!string.IsNullOrEmpty(col6))
                ws.Cells[r, c].Value = "'" + col6;
        }

        /// <summary>
        /// Client needs to update spartanRec.jsonModifiedDataPath to point to the modified json file
        /// </summary>
        private int AddEditBandResultsSection730(IWorksheet ws, SpartanRecord rec, int r, int c = 0)
        {
            // After the header row come the dosimeter section, the overall measurement times and
            // the exposures. Each Insert call moves r forward by ref, and the returned row is
            // where the caller continues.
            string fullModel = rec.Model.GetMeterTypeFromModel().GetFullModelString();
            string freqWtg = rec.MeasSettings.FrequencyWeighting.GetDisplayString();

            string sectionDesc = string.Format(Resources.GIDS_ModelModifiedSummary, fullModel);
            // The header row gets a dark red fill and light gray text, and is merged up to one
            // column before the sheet's default last column.
            AddSheetHeaderRow(ws, r, c, sectionDesc, Color.FromArgb(255, 102, 0, 0),
                Color.FromArgb(255, 224, 224, 224), SpartanConstants.SpreadsheetDefaultLastColumn - 1);
            r += 1;

            // Get the json of the modified sums
            JObject modifiedDataJson = rec.GetModifiedDataJson();

            // Dose Section
            InsertVirtualDosimeterSection(ws, rec, modifiedDataJson, ref r, c);

            // Measurement times
            InsertModOverallMeasurement(ws, modifiedDataJson, ref r, c);

            // Additional Measurements
            r += 1;

            InsertExposure(ws, modifiedDataJson, freqWtg, ref r, c);

            r += 1;

            return r;
        }

        /// <summary>
        /// Client needs to update spartanRec.jsonModifiedDataPath to point to the modified json file
        /// </summary>
        private int AddEditBandResultsSectionX21(IWorksheet ws, SpartanRecord rec, int r, int c = 0)
        {
            // Same header as the 730 variant. The sections follow in this order: measurement
            // times, any JSON data, exposures, then the optional dose and stats sections, each
            // separated by a blank row.
            string fullModel = rec.Model.GetMeterTypeFromModel().GetFullModelString();
            string freqWtg = rec.MeasSettings.FrequencyWeighting.GetDisplayString();

            string sectionDesc = string.Format(Resources.GIDS_ModelModifiedSummary, fullModel);
            AddSheetHeaderRow(ws, r, c, sectionDesc, Color.FromArgb(255, 102, 0, 0),
                Color.FromArgb(255, 224, 224, 224), SpartanConstants.SpreadsheetDefaultLastColumn - 1);
            r += 1;

            // Get the json of the modified sums
            JObject modifiedDataJson = rec.GetModifiedDataJson();

            // Write the actual instrument times the meter bolted on the front
            InsertMeasurementTimes(ws, modifiedDataJson, ref r, c);

            // Additional Measurements
            r += 1;

            InsertAnyDataFromJson(ws, modifiedDataJson, ref r, c);

            // Exposures
            r += 1;

            InsertExposure(ws, modifiedDataJson, freqWtg, ref r, c);

            // Dose Section
            r += 1;
            // The dose section is added only when the Dose option flag is set on SpartanRec and at
            // least one dose is enabled.
            if (EnumExtensions.HasFlag(SpartanRec.Options[0], SpartanOption.Dose) && SpartanRec.AnyDoseEnabled)
            {
                InsertVirtualDosimeterSection(ws, rec, modifiedDataJson, ref r, c);
                r += 1;
            }

            // Stats Section
            if (SpartanRec.MeasSettings.TimeHistoryPeriod <= 1)
            {
                // Stats are added only when the time-history period setting is at most 1.
                InsertStatsSection(ws, rec, modifiedDataJson, ref r, c);
            }

            return r;
        }

        //shared public methods for Headers and Section
        public void AddSheetHeaderRow(IWorksheet ws, int r, int fc, string desc, Color color, Color fontColor, int lc = 0)
        {
            // Font size and weight are set on the whole range fc..lc before merging. Fill, text
            // color, height and alignment are set through its first cell. With the default lc of
            // 0, the range runs from column fc back to column 0.
            var headerRng = ws.Cells[r, fc, r, lc];
            headerRng.Font.Size = 18;
            headerRng.Font.Bold = false;

            headerRng.Merge();

            var cell = ws.Cells[r, fc];
            cell.Value = desc;
            cell.RowHeight = 25.0;
            cell.Interior.Color = color;
            cell.Font.Color = fontColor;
            cell.HorizontalAlignment = HAlign.Left;
        }
        protected List<List<String>> BuildCommunityNoiseHeadings()
        {
            // Index 0 holds the LDN headings and index 1 the LDEN headings.
            List<List<String>> headings = new List<List<String>>() { new List<String>(), new List<String>() };

            int day, hr, min;
            float sec;
            day = 0;
            hr = 0; min = 0;
            sec = 0;
            // Only the hour and minute outputs are used, formatted as two digits each. The same
            // ref variables are reused for all three conversions.
            TaldeFen.SecondsToDDHHMMSS(SpartanRec.MeasSettings.DayTime, ref day, ref hr, ref min, ref sec);
            string startDay = String.Format("{0:D2}:{1:D2}", hr, min);

            TaldeFen.SecondsToDDHHMMSS(SpartanRec.MeasSettings.EveningTime, ref day, ref hr, ref min, ref sec);
            string startEven = String.Format("{0:D2}:{1:D2}", hr, min);

            TaldeFen.SecondsToDDHHMMSS(SpartanRec.MeasSettings.NightTime, ref day, ref hr, ref min, ref sec);
            string startNight = String.Format("{0:D2}:{1:D2}", hr, min);
            // In LDN the day runs from the day start to the night start. In LDEN the day ends at
            // the evening start, and the evening period is inserted between day and night.
            headings[0].Add("LDN");
            headings[0].Add($"{"LDay"} {startDay}-{startNight}");
            headings[0].Add($"{"LNight"} {startNight}-{startDay}");
            headings[1].Add("LDEN");
            headings[1].Add($"{"LDay"} {startDay}-{startEven}");
            headings[1].Add($"{"LEvening"} {startEven}-{startNight}");
            headings[1].Add($"{"LNight"} {startNight}-{startDay}");


            return headings;
        }

        public void InsertCommunityNoiseForSpartan(IWorksheet ws, ref int r, int c, string heading = "")
        {
            if (!string.IsNullOrEmpty(heading))
            {
                // With a heading, a section heading row is written and r moves down one row.
                // Without one, a label is written in column 0 of the first headings row.
                AddSectionHeadingRow(ws, r, 1, heading, SpartanConstants.SpreadsheetDefaultLastColumn);
                r += 1;
            }

            try
            {
                if (string.IsNullOrEmpty(heading))
                {
                    ws.Cells[r, 0].Value = Resources.GIDS_communityNoise;
                }

                List<List<String>> headings = BuildCommunityNoiseHeadings();
                for (int h = 0; h < headings.Count; h++)
                {
                    for (int h1 = 0; h1 < headings[h].Count; h1++)
                    {
                        // Headings go on rows r and r + 2 starting at column 1, and values go on
                        // the rows right after each. Example: starting at r = 10, headings are on
                        // rows 10 and 12, values on 11 and 13, and r ends at 14.
                        ws.Cells[r + (h * 2), 1 + h1].Value = headings[h][h1];
                    }
                    ws.Cells[r + (h * 2), 1, r + (h * 2), headings[h].Count].HorizontalAlignment = HAlign.Right;
                    ws.Cells[r + (h * 2), 0, r + (h * 2), headings[h].Count].Font.Bold = true;
                }
                r += 1;

                List<List<float>> valWeightings = BuildCommunityNoiseDataList((ISpartanRecord)SpartanRec);
                for (int vw = 0; vw < valWeightings.Count; vw++)
                {
                    for (int vw1 = 0; vw1 < valWeightings[vw].Count; vw1++)
                    {

                        ws.Cells[r + (vw * 2), 1 + vw1].Value = $"{valWeightings[vw][vw1]} dB";
                        // Values at or below -99 are shown in gray.
                        if (valWeightings[vw][vw1] <= -99)
                        {
                            ws.Cells[r + (vw * 2), 1 + vw1].Font.Color = Colors.Gray;
                        }
                    }
                    ws.Cells[r + (vw * 2), 1, r + (vw * 2), 1 + valWeightings[vw].Count].HorizontalAlignment = HAlign.Right;
                }

                r = r + 3;

            }
            catch (Exception ex)
            {
                // Any exception is turned into a string and discarded, so r may be left only
                // partly advanced.
                ex.ToFullExceptionString();
            }
        }
    }
}
