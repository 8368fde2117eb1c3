/*
 * Recomputes summary results for the edit-band part of an SlmRecord and writes them into a
 * SpreadsheetGear worksheet. RecalculateSlmSummary builds a list of TimeHistoryMetric objects, one
 * per handled time-history entry, each with a function that folds in one value and a function that
 * turns the folded value and a count into a result. It passes that list with SlmRecord to
 * CalculateMetrics. Meter-specific helpers then copy the Leq, peak, max and min results into
 * ModifiedSlmRecord, and the Leq position they report drives the community noise figures.
 * SlmRecord is the source, ModifiedSlmRecord the target, and _modifiedResultsRow the sheet row,
 * which is set only while it is still zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Models;
using BrireTo.SDK.LorvaDex.Utilities;
using SpreadsheetGear;

namespace BrireTo.SelmeVex.DrasaVex.ViewModels
{
    public partial class DrasaVexViewModel : ObservableObject, IDrasaVex, IDisposable
    {
        /// <summary>
        /// Runs in a fixed order: build the metric list, compute it, fill Leq/max/peak/min, then
        /// daily noise, then the MandMs helpers, then TWA, and last write the section. The
        /// community noise step needs the index that the Get*Metrics call returns, so that call
        /// must come first. The index choice reads the _groupMetrics field.
        /// </summary>
        private void RecalculateSlmSummary(SpreadsheetGear.IWorksheet summary, bool groupMetrics)
        {
            var fromModifyEditBandsDialog = true;
            int idx = 0;

            // If any link in this null-conditional chain is null, or there are no edit bands, the
            // comparison is false and the results section is removed instead.
            if (SlmRecord?.MetaRec?.EditBandBlock?.EditBands?.Count > 0)
            {
                var cellsColl = summary.Cells;
                var startingCell = cellsColl["A1"];

                var userRangeCnt = summary.UsedRange.RowCount;
                // The row is fixed on the first call and reused afterwards. For example, a used
                // range of 20 rows puts the section at row 23, leaving a gap below the existing
                // content.
                _modifiedResultsRow = _modifiedResultsRow == 0 ? (userRangeCnt + 3) : _modifiedResultsRow;

                if (fromModifyEditBandsDialog)
                {
                    // A new record is built on every call, so results from an earlier
                    // recalculation do not carry over into this one.
                    ModifiedSlmRecord = new SlmRecord();
                    ModifiedSlmRecord.InitEditBandData(SlmRecord);

                    // tempList holds the record's time-history items in the order whose positions
                    // i the loop below uses.
                    var tempList = SlmRecord.TimeHistOptions.BuildTHItemInfoList(SlmRecord, true, false);
                    int numValuesPerRecord = SlmRecord.THMngr.NumFloatVals;
                    // When the Unweighted30CeilingDbA item is present, the count of values to
                    // process drops by one.
                    if (tempList.Where(x => x.id == THOptionId.Unweighted30CeilingDbA).Count() > 0)
                    {
                        numValuesPerRecord--;
                    }

                    var list = new List<TimeHistoryMetric>();
                    int startIdx = 0;
                    // Visits the first numValuesPerRecord entries of tempList. Ids that match no
                    // case below add no metric, so later lookups for them come back negative.
                    for (int i = 0; i < numValuesPerRecord; i++)
                    {
                        if (tempList[i].id == THOptionId.Unweighted30CeilingDbA)
                        {
                            // After the Unweighted30CeilingDbA entry is skipped, each later
                            // ungrouped index shifts down by one. For example, with [LAeq,
                            // Unweighted30CeilingDbA, LAmax], LAmax at i = 2 gets idf = 1.
                            startIdx = -1;
                            continue;
                        }
                        // With grouping on, the position comes from MetricsOrderMapping. Otherwise
                        // it is the loop position, corrected for a skipped entry.
                        int idf = _groupMetrics ? SlmRecord.TimeHistOptions.MetricsOrderMapping[i]
                                          : i + startIdx;
                        switch (tempList[i].id)
                        {
                            // Energy average: each level adds 10^(L/10) and the result is
                            // 10·log10(sum/count). For 60 and 70 dB the sum is 1e6 + 1e7 = 1.1e7,
                            // halved to 5.5e6, which gives about 67.4 dB.
                            case THOptionId.LAeq:
                            case THOptionId.LCeq:
                            case THOptionId.LZeq:
                            case THOptionId.LAeq_t:
                                list.Add(new TimeHistoryMetric(tempList[i].id, idf,
                                    (curVal, sum) => sum + Math.Pow(10.0, curVal / 10.0),
                                    (sum, cnt) => 10.0 * Math.Log10(sum / cnt))
                                );
                                break;

                            // Keeps the largest value seen. The count is ignored in the final
                            // step.
                            case THOptionId.LAmax:
                            case THOptionId.LAFmax:
                            case THOptionId.LASmax:
                            case THOptionId.LAImax:
                            case THOptionId.LCmax:
                            case THOptionId.LCFmax:
                            case THOptionId.LCImax:
                            case THOptionId.LZmax:
                            case THOptionId.LZFmax:
                            case THOptionId.LZImax:
                                list.Add(new TimeHistoryMetric(tempList[i].id, idf,
                                    (curVal, max) => Math.Max(curVal, max),
                                    (max, _) => max)
                                );
                                break;

                            // A running minimum of zero or below is replaced by 10000 before
                            // comparing, so a zero start gives way to the first value. For
                            // example, min 0 and value 45 gives Math.Min(45, 10000) = 45.
                            case THOptionId.LAFmin:
                            case THOptionId.LAImin:
                            case THOptionId.LAmin:
                            case THOptionId.LAS_min:
                            case THOptionId.LCSmin:
                            case THOptionId.LCFmin:
                            case THOptionId.LCImin:
                            case THOptionId.LZSmin:
                            case THOptionId.LZFmin:
                            case THOptionId.LZImin:
                                list.Add(new TimeHistoryMetric(tempList[i].id, idf,
                                    (curVal, min) => Math.Min(curVal, min > 0 ? min : (double)10000),
                                    (min, _) => min)
                                );
                                break;

                            // Peak ids use the same largest-value rule as the max ids.
                            case THOptionId.LApeak:
                            case THOptionId.LCpeak:
                            case THOptionId.LZpeak:
                            case THOptionId.LApeak_t:
                                list.Add(new TimeHistoryMetric(tempList[i].id, idf,
                                    (curVal, max) => Math.Max(curVal, max),
                                    (max, _) => max)
                                );
                                break;

                            // The divisor comes from the exchRate of Dose[0]: 0, 1, 2 and 3 give
                            // 10, 13.288, 16.61 and 20. Any other value leaves it at 0. With 20,
                            // the levels 60 and 70 give 1000 + 3162.3 = 4162.3, halved to 2081.1,
                            // and 20·log10 of that is about 66.4 dB.
                            case THOptionId.LAE:
                                double exchVal1 = 0;
                                switch (SlmRecord.Dose[0].exchRate)
                                {
                                    case 0:
                                        exchVal1 = 10.0;
                                        break;
                                    case 1:
                                        exchVal1 = 13.288;
                                        break;
                                    case 2:
                                        exchVal1 = 16.61;
                                        break;
                                    case 3:
                                        exchVal1 = 20.0;
                                        break;
                                }
                                // Each lambda captures its own local divisor, so the LAE and LCE
                                // metrics keep separate values.
                                list.Add(new TimeHistoryMetric(tempList[i].id, idf,
                                    (curVal, sum) => sum + Math.Pow(10, curVal / exchVal1),
                                    (sum, cnt) => exchVal1 * Math.Log10(sum / cnt))
                                );
                                break;

                            // Same scheme as LAE, but the divisor comes from the exchRate of
                            // Dose[1].
                            case THOptionId.LCE:
                                double exchVal2 = 0;
                                switch (SlmRecord.Dose[1].exchRate)
                                {
                                    case 0:
                                        exchVal2 = 10.0;
                                        break;
                                    case 1:
                                        exchVal2 = 13.288;
                                        break;
                                    case 2:
                                        exchVal2 = 16.61;
                                        break;
                                    case 3:
                                        exchVal2 = 20.0;
                                        break;
                                }
                                list.Add(new TimeHistoryMetric(tempList[i].id, idf,
                                    (curVal, sum) => sum + Math.Pow(10, curVal / exchVal2),
                                    (sum, cnt) => exchVal2 * Math.Log10(sum / cnt))
                                );
                                break;

                            // This case and the four groups after it all use the base-10 energy
                            // average shown for LAeq.
                            case THOptionId.LAeqPerHour:
                                list.Add(new TimeHistoryMetric(tempList[i].id, idf,
                                  (curVal, sum) => sum + Math.Pow(10, curVal / 10.0),
                                  (sum, cnt) => 10.0 * Math.Log10(sum / cnt))
                              );
                                break;

                            case THOptionId.WindLeqPerHour_t:
                                list.Add(new TimeHistoryMetric(tempList[i].id, idf,
                                  (curVal, sum) => sum + Math.Pow(10, curVal / 10.0),
                                  (sum, cnt) => 10.0 * Math.Log10(sum / cnt))
                              );
                                break;

                            case THOptionId.LAFTeqVoice_t:
                            case THOptionId.LAeqGas_t:
                            case THOptionId.LAeqElectric_t:
                            case THOptionId.LeqEMF_t:
                                list.Add(new TimeHistoryMetric(tempList[i].id, idf,
                                    (curVal, sum) => sum + Math.Pow(10, curVal / 10.0),
                                    (sum, cnt) => 10.0 * Math.Log10(sum / cnt))
                                );
                                break;

                            case THOptionId.UserCalc1:
                            case THOptionId.UserCalc2:
                            case THOptionId.SED_t:
                            case THOptionId.UserCalc_t:
                                list.Add(new TimeHistoryMetric(tempList[i].id, idf,
                                  (curVal, sum) => sum + Math.Pow(10, curVal / 10.0),
                                  (sum, cnt) => 10.0 * Math.Log10(sum / cnt))
                              );
                                break;

                            case THOptionId.LAIeq:
                            case THOptionId.LCIeq:
                            case THOptionId.LZIeq:
                            case THOptionId.LAIeq_t:
                                list.Add(new TimeHistoryMetric(tempList[i].id, idf,
                                  (curVal, sum) => sum + Math.Pow(10, curVal / 10.0),
                                  (sum, cnt) => 10.0 * Math.Log10(sum / cnt))
                              );
                                break;
                        }
                    }

                    // CalculateMetrics fills the metrics in the list and returns an integer run
                    // time, which is stored as a float.
                    int runTime = CalculateMetrics(SlmRecord, list);

                    ModifiedSlmRecord.RunTime = (float)runTime;
                    try
                    {
                        // LxT3 and LxT5 meters use fixed A-weighted ids. Other meters choose ids
                        // from the record's weighting and detector settings. Both helpers report
                        // the list position of the chosen Leq metric through idx.
                        if (SlmRecord.MeterType == MeterType.LxT3Series ||
                            SlmRecord.MeterType == MeterType.LxT5Series)
                        {
                            GetLxTMetrics(list, out idx);
                        }
                        else
                        {
                            Get831Metrics(list, out idx);
                        }

                        var dn = ModifiedSlmRecord.DailyNoise;
                        // Lden_Day starts as InvalidVal and keeps it unless the Leq metric was
                        // found and the community noise option bit is set.
                        dn.Lden_Day = LDConstants.InvalidVal;
                        if (idx >= 0 && (SlmRecord.PurOptions & (uint)PurchasedOptions.CommunityNoise) > 0)
                        {
                            // CommunityNoise receives the metric's own MetricIdx, not its position
                            // in the list, and skips the call when that index is negative.
                            int metricIdx = list[idx].MetricIdx;
                            if (metricIdx >= 0)
                            {
                                CommNoiseResults cnr = CommunityNoise.GetCommunityNoise(SlmRecord, metricIdx);
                                dn.Lden_Day = (float)cnr.LdenDay;
                                dn.Lden_Eve = (float)cnr.LdenEve;
                                dn.Lden_Night = (float)cnr.LdenNight;
                                dn.Ldn_Day = (float)cnr.LdnDay;
                                dn.Ldn_Night = (float)cnr.LdnNight;
                                dn.T_Lden_Day = (float)cnr.T_LdenDay;
                                dn.T_Lden_Eve = (float)cnr.T_LdenEve;
                                dn.T_Lden_Night = (float)cnr.T_LdenNight;
                                dn.T_Ldn_Day = (float)cnr.T_LdnDay;
                                dn.T_Ldn_Night = (float)cnr.T_LdnNight;
                            }
                        }
                        // Assigns the updated daily-noise object back to ModifiedSlmRecord whether
                        // or not community noise ran.
                        ModifiedSlmRecord.DailyNoise = dn;

                        // Runs after the Leq/max/peak/min values and the daily noise have been
                        // set, and uses the same meter-type split.
                        if (SlmRecord.MeterType == MeterType.LxT3Series ||
                            SlmRecord.MeterType == MeterType.LxT5Series)
                        {
                            GetLxTMandMs(list);
                        }
                        else
                        {
                            Get831MandMs(list);
                        }

                        idx = 0;
                        // TWA is set only when the Twa option bit is set. It holds LAE first and
                        // LCE second, and either one is InvalidVal when its metric is missing from
                        // the list.
                        if ((SlmRecord.PurOptions & (uint)PurchasedOptions.Twa) > 0)
                        {
                            idx = FindMetricInList(list, THOptionId.LAE);
                            var v1 = idx >= 0 ? (float)list[idx].Value : LDConstants.InvalidVal;
                            idx = FindMetricInList(list, THOptionId.LCE);
                            var v2 = idx >= 0 ? (float)list[idx].Value : LDConstants.InvalidVal;
                            ModifiedSlmRecord.TWA = new float[] { v1, v2 };
                        }
                    }
                    catch (InvalidOperationException e)
                    {
                        // Both catch blocks pass the exception to ToFullExceptionString and
                        // continue. The section below is still written with whatever fields were
                        // set before the failure.
                        e.ToFullExceptionString(int.MaxValue);
                    }
                    catch (Exception e)
                    {
                        e.ToFullExceptionString(int.MaxValue);
                    }

                    // Writes the modified record's results at the row fixed above.
                    AddEditBandResultsSection(summary, ModifiedSlmRecord, _modifiedResultsRow);
                }
            }
            else
            {
                // Runs when there are no edit bands, so no results section is written for them.
                RemoveEditBandResultsSection();
            }
        }

        /// <summary>
        /// Maps the record's weighting and detector settings to one id each for Leq, peak, max and
        /// min, looks each id up in the list, and copies its value and time into ModifiedSlmRecord.
        /// Missing values become InvalidVal and missing times become nowTime.
        /// </summary>
        private void Get831Metrics(List<TimeHistoryMetric> thMetricList, out int commNoiseLeqIndex)
        {
            // Current UTC time in whole seconds since 1970-01-01, used as the time for any metric
            // that is not found.
            var nowTime = (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            THOptionId thOptionId = THOptionId.LAeq;
            int idx = 0;
            int peakWtg = (int)SlmRecord.RmsWeightIndex; // even if manual detect, connected the rms wtg to the peak wtg
            int detWtg = (int)SlmRecord.PeakWeightIndex;
            // With manual integration the detector is passed as -1, which gives strings with no
            // detector letter, such as "LAmax".
            int detector = (SlmRecord.Integration != IntegrationMethod.Manual)
                                   ? (int)SlmRecord.DetectorIndex
                                     : -1;
            string lwDetString = SlmLegacy.MakeLWeightDetectorString(peakWtg, detector, "eq");

            // Only the weighting letters decide the Leq id. An unmatched prefix shows a message
            // and leaves thOptionId at its initial LAeq. In each later switch, the default case
            // keeps the id chosen by the section before it.
            switch (lwDetString.Substring(0, 2)) //Substring will strip off exch if present
            {
                case "LA":
                    thOptionId = THOptionId.LAeq_t;
                    break;
                case "LC":
                    thOptionId = THOptionId.LCeq;
                    break;
                case "LZ":
                    thOptionId = THOptionId.LZeq;
                    break;
                default:
                    {
                        var msg = string.Format("Leq value not found for {0}", lwDetString);
                        // The message goes through the MvvmLight default messenger with the
                        // "ShowMsgBox" key. Processing continues after it is sent.
                        Messenger.Default.Send(new MessagePayload("ShowMsgBox", msg));
                    }
                    break;
            }
            idx = FindMetricInList(thMetricList, thOptionId);
            ModifiedSlmRecord.Leq = idx >= 0 ? (float)thMetricList[idx].Value : LDConstants.InvalidVal;
            // The caller uses this position to reach the Leq metric's MetricIdx for community
            // noise.
            commNoiseLeqIndex = idx;

            // Lpeak, Peak Time
            lwDetString = SlmLegacy.MakeLWeightDetectorString(detWtg, (int)-99, "peak");
            // The peak string is built from detWtg with -99 as the detector and is matched as a
            // whole string.
            switch (lwDetString)
            {
                case "LApeak":
                    thOptionId = THOptionId.LApeak_t;
                    break;
                case "LCpeak":
                    thOptionId = THOptionId.LCpeak;
                    break;
                case "LZpeak":
                    thOptionId = THOptionId.LZpeak;
                    break;
                default:
                    {
                        var msg = string.Format("Lwpeak(max) value not found for {0}", lwDetString);
                        Messenger.Default.Send(new MessagePayload("ShowMsgBox", msg));
                    }
                    break;
            }
            idx = FindMetricInList(thMetricList, thOptionId);
            // The time comes from the matched metric's Time. When the metric is absent, nowTime is
            // used.
            ModifiedSlmRecord.PeakMaxTime = idx >= 0 ? thMetricList[idx].Time : nowTime;
            ModifiedSlmRecord.Peak = idx >= 0 ? (float)thMetricList[idx].Value : LDConstants.InvalidVal;

            // Lmax, Max Time
            lwDetString = SlmLegacy.MakeLWeightDetectorString(peakWtg, detector, "max");
            // The A-weighted Slow string maps to LASmax, while the C- and Z-weighted Slow strings
            // map to the plain LCmax and LZmax ids.
            switch (lwDetString)
            {
                case "LASmax":
                    thOptionId = THOptionId.LASmax;
                    break;
                case "LAFmax":
                    thOptionId = THOptionId.LAFmax;
                    break;
                case "LAImax":
                    thOptionId = THOptionId.LAImax;
                    break;
                case "LCSmax":
                    thOptionId = THOptionId.LCmax;
                    break;
                case "LCFmax":
                    thOptionId = THOptionId.LCFmax;
                    break;
                case "LCImax":
                    thOptionId = THOptionId.LCImax;
                    break;
                case "LZSmax":
                    thOptionId = THOptionId.LZmax;
                    break;
                case "LZFmax":
                    thOptionId = THOptionId.LZFmax;
                    break;
                case "LZImax":
                    thOptionId = THOptionId.LZImax;
                    break;
                case "LAmax":   // since setting detector to Manual allows the Average and Max methods to default to vs Slow, Fast or Impulse
                    thOptionId = THOptionId.LASmax;
                    break;
                case "LCmax":
                    thOptionId = THOptionId.LCmax;
                    break;
                case "LZmax":
                    thOptionId = THOptionId.LZmax;
                    break;
                default:
                    {
                        var msg = string.Format("Lweq(max) value not found for {0}", lwDetString);
                        Messenger.Default.Send(new MessagePayload("ShowMsgBox", msg));
                    }
                    break;
            }
            idx = FindMetricInList(thMetricList, thOptionId);
            ModifiedSlmRecord.MaxTime = idx >= 0 ? thMetricList[idx].Time : nowTime;
            ModifiedSlmRecord.Max = idx >= 0 ? (float)thMetricList[idx].Value : LDConstants.InvalidVal;

            // Lmin, Min Time
            lwDetString = SlmLegacy.MakeLWeightDetectorString(peakWtg, detector, "min");
            // The min table follows the max table, except that the A-weighted Slow id is LAS_min
            // and the plain manual strings map to the Slow ids.
            switch (lwDetString)
            {
                case "LASmin":
                    thOptionId = THOptionId.LAS_min;
                    break;
                case "LAFmin":
                    thOptionId = THOptionId.LAFmin;
                    break;
                case "LAImin":
                    thOptionId = THOptionId.LAImin;
                    break;
                case "LCSmin":
                    thOptionId = THOptionId.LCSmin;
                    break;
                case "LCFmin":
                    thOptionId = THOptionId.LCFmin;
                    break;
                case "LCImin":
                    thOptionId = THOptionId.LCImin;
                    break;
                case "LZSmin":
                    thOptionId = THOptionId.LZSmin;
                    break;
                case "LZFmin":
                    thOptionId = THOptionId.LZFmin;
                    break;
                case "LZImin":
                    thOptionId = THOptionId.LZImin;
                    break;
                case "LAmin":   // since setting detector to Manual allows the Average and Max methods to default to vs Slow, Fast or Impulse
                    thOptionId = THOptionId.LAS_min;
                    break;
                case "LCmin":
                    thOptionId = THOptionId.LCSmin;
                    break;
                case "LZmin":
                    thOptionId = THOptionId.LZSmin;
                    break;
                default:
                    {
                        var msg = string.Format("Lweq(min) value not found for {0}", lwDetString);
                        Messenger.Default.Send(new MessagePayload("ShowMsgBox", msg));
                    }
                    break;
            }
            idx = FindMetricInList(thMetricList, thOptionId);
            ModifiedSlmRecord.MinTime = idx >= 0 ? thMetricList[idx].Time : nowTime;
            ModifiedSlmRecord.Min = idx >= 0 ? (float)thMetricList[idx].Value : LDConstants.InvalidVal;
        }

        /// <summary>
        /// Uses fixed A-weighted ids for every result and does not consult the weighting or
        /// detector settings it reads. Missing metrics get the same InvalidVal and nowTime
        /// fallbacks as in Get831Metrics.
        /// </summary>
        private void GetLxTMetrics(List<TimeHistoryMetric> thMetricList, out int commNoiseLeqIndex)
        {
            var nowTime = (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            int idx = 0;
            int rmsWtg = (int)SlmRecord.RmsWeightIndex;
            int peakWtg = (int)SlmRecord.PeakWeightIndex;
            THOptionId thOptionId = THOptionId.LAeq;
            int detector = (SlmRecord.Integration != IntegrationMethod.Manual)
               ? (int)SlmRecord.DetectorIndex
                 : -1;

            // Leq always comes from LAeq. Its position is returned for the community noise step.
            idx = FindMetricInList(thMetricList, thOptionId);
            ModifiedSlmRecord.Leq = idx >= 0 ? (float)thMetricList[idx].Value : LDConstants.InvalidVal;
            commNoiseLeqIndex = idx;

            // Max, peak and min use LAmax, LApeak and LAmin, with each one's time taken from the
            // matched metric.
            thOptionId = THOptionId.LAmax;
            idx = FindMetricInList(thMetricList, thOptionId);
            ModifiedSlmRecord.MaxTime = idx >= 0 ? thMetricList[idx].Time : nowTime;
            ModifiedSlmRecord.Max = idx >= 0 ? (float)thMetricList[idx].Value : LDConstants.InvalidVal;

            thOptionId = THOptionId.LApeak;
            idx = FindMetricInList(thMetricList, thOptionId);
            ModifiedSlmRecord.PeakMaxTime = idx >= 0 ? thMetricList[idx].Time : nowTime;
            ModifiedSlmRecord.Peak = idx >= 0 ? (float)thMetricList[idx].Value : LDConstants.InvalidVal;

            thOptionId = THOptionId.LAmin;
            idx = FindMetricInList(thMetricList, thOptionId);
            ModifiedSlmRecord.MinTime = idx >= 0 ? thMetricList[idx].Time : nowTime;
            ModifiedSlmRecord.Min = idx >= 0 ? (float)thMetricList[idx].Value : LDConstants.InvalidVal;
        }
    }
}
