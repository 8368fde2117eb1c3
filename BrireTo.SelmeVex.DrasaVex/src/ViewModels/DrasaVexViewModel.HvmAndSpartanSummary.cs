/*
 * Recomputes the summary figures for a recording and writes them into a summary worksheet.
 * RecalculateHvmSummary walks every time slot and skips the excluded ones. It shifts each
 * remaining slot by any offset, tracks peak, max and min values, and sums squared RMS and
 * fourth-power VDV values. It then either deletes the edit-band rows or works out the sampled time
 * and sends the totals to the hand-arm or whole-body metric method, which fills _summaryData
 * before ApplySummaryValuesToSpreadSheet writes it. RecalculateSpartanSummary adds or removes an
 * edit-band results section, depending on whether any edit bands exist.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utility;
using SpreadsheetGear;
using System;
using System.Windows;

namespace BrireTo.SelmeVex.DrasaVex.ViewModels
{
    public partial class DrasaVexViewModel : ObservableObject, IDrasaVex, IDisposable
    {
        /// <summary>
        /// averageTime must be non-zero, because the integer modulo below throws
        /// DivideByZeroException on zero. _exclusionsOverlay must hold at least NumberOfTimeSlots
        /// entries.
        /// </summary>
        private void RecalculateHvmSummary(SpreadsheetGear.IWorksheet summary)
        {
            int averageTime = HvmRecord.IntervalTime.GetHvmAverageTime();
            // The run may end partway through an interval. For example, RunTimeSeconds 125 with
            // averageTime 60 gives a leftover of 5, so the last slot counts for 5/60 of a full
            // interval.
            int leftover = HvmRecord.RunTimeSeconds % averageTime;
            // This flag is cleared only when the last slot is excluded, so the partial-interval
            // correction to the sampled time is skipped for a slot that was never counted.
            bool hasLeftover = true;

            double a1x = 0;
            double a1y = 0;
            double a1z = 0;
            double a2x = 0;
            double a2y = 0;
            double a2z = 0;
            double a1sum = 0;
            // Counts the slots that are not excluded; the sampled-time calculation later uses this
            // count.
            _includedIntervals = 0;

            // Max and peak start at 0 because every stored value is clamped at zero. Min starts at
            // positive infinity so the first HVM2 sample replaces it; if no HVM2 slot is included,
            // min stays infinite.
            _summaryData.max[0] = 0.0;
            _summaryData.max[1] = 0.0;
            _summaryData.max[2] = 0.0;
            _summaryData.max[3] = 0.0;
            _summaryData.peak[0] = 0.0;
            _summaryData.peak[1] = 0.0;
            _summaryData.peak[2] = 0.0;
            _summaryData.peak[3] = 0.0;
            _summaryData.min[0] = Double.PositiveInfinity;
            _summaryData.min[1] = Double.PositiveInfinity;
            _summaryData.min[2] = Double.PositiveInfinity;
            _summaryData.min[3] = Double.PositiveInfinity;
            // Epoch acts as a "not yet set" marker that the first included slot replaces.
            _summaryData.startTime = LDConstants.Epoch;  // We want this to be the time of the first slot

            for (int i = 0; i < HvmRecord.NumberOfTimeSlots; i++)
            {
                // Any non-zero entry in the overlay excludes the slot from every total.
                if (_exclusionsOverlay[i] == 0)
                {
                    double value = 0;
                    // The offset is used only when the overlay exists, covers this slot and is
                    // non-zero. It is added to every measurement before the result is clamped at
                    // zero.
                    if (_offsetOverlay != null && _offsetOverlay.Length > i && _offsetOverlay[i] != 0)
                    {
                        value = _offsetOverlay[i];
                    }
                    if (_summaryData.startTime == LDConstants.Epoch)
                    {
                        // The start is the first included slot's timestamp minus one interval, so
                        // a slot stamped at 60 s with averageTime 60 gives a start of 0 s.
                        _summaryData.startTime = HvmRecord.HVMSampleData[i].TimeStamp.AddSeconds(-averageTime);
                    }
                    double a1Vdv_x = 0;
                    double a1Vdv_y = 0;
                    double a1Vdv_z = 0;
                    // RMS values are shifted by the offset, clamped at zero and then squared; the
                    // squares are summed across slots.
                    double a1_x = Math.Max(0, value + HvmRecord.HVMSampleData[i].RmsX);
                    double a1_y = Math.Max(0, value + HvmRecord.HVMSampleData[i].RmsY);
                    double a1_z = Math.Max(0, value + HvmRecord.HVMSampleData[i].RmsZ);
                    double a1_sum = Math.Max(0, value + HvmRecord.HVMSampleData[i].RmsSum);
                    double a2_x = Math.Pow((double)a1_x, 2);
                    double a2_y = Math.Pow((double)a1_y, 2);
                    double a2_z = Math.Pow((double)a1_z, 2);
                    double a2_sum = Math.Pow((double)a1_sum, 2);

                    double peak_x = Math.Max(0, value + HvmRecord.HVMSampleData[i].PeakX);
                    double peak_y = Math.Max(0, value + HvmRecord.HVMSampleData[i].PeakY);
                    double peak_z = Math.Max(0, value + HvmRecord.HVMSampleData[i].PeakZ);
                    double peak_sum = Math.Max(0, value + HvmRecord.HVMSampleData[i].PeakSum);

                    // Only this branch reads VDV, max and min. For other devices the VDV terms
                    // stay 0, so the VDV sums also stay 0. The cast to H2IntervalData throws if a
                    // sample is not of that type.
                    if (HvmRecord.Model.Contains("HVM2") || HvmRecord.DeviceType == HvmType.HVM2)
                    {
                        // Each VDV value is clamped at zero and raised to the fourth power, ready
                        // for the fourth root taken in CalculateWholeBodyMetrics.
                        a1Vdv_x = Math.Pow((double)Math.Max(0f, ((H2IntervalData)HvmRecord.HVMSampleData[i]).vdvX), 4);
                        a1Vdv_y = Math.Pow((double)Math.Max(0f, ((H2IntervalData)HvmRecord.HVMSampleData[i]).vdvY), 4);
                        a1Vdv_z = Math.Pow((double)Math.Max(0f, ((H2IntervalData)HvmRecord.HVMSampleData[i]).vdvZ), 4);

                        // The comparison uses the unclamped shifted value, but the stored value is
                        // clamped, so a negative result is recorded as 0.
                        if (value + ((H2IntervalData)HvmRecord.HVMSampleData[i]).maxX > _summaryData.max[0])
                            _summaryData.max[0] = Math.Max(value + ((H2IntervalData)HvmRecord.HVMSampleData[i]).maxX, 0);
                        if (value + ((H2IntervalData)HvmRecord.HVMSampleData[i]).maxY > _summaryData.max[1])
                            _summaryData.max[1] = Math.Max(value + ((H2IntervalData)HvmRecord.HVMSampleData[i]).maxY, 0);
                        if (value + ((H2IntervalData)HvmRecord.HVMSampleData[i]).maxZ > _summaryData.max[2])
                            _summaryData.max[2] = Math.Max(value + ((H2IntervalData)HvmRecord.HVMSampleData[i]).maxZ, 0);
                        if (value + ((H2IntervalData)HvmRecord.HVMSampleData[i]).maxSum > _summaryData.max[3])
                            _summaryData.max[3] = Math.Max(value + ((H2IntervalData)HvmRecord.HVMSampleData[i]).maxSum, 0);

                        // Because of the clamp, a shifted min below zero is stored as 0, and from
                        // then on only values below 0 pass this test.
                        if (value + ((H2IntervalData)HvmRecord.HVMSampleData[i]).minX < _summaryData.min[0])
                            _summaryData.min[0] = Math.Max(value + ((H2IntervalData)HvmRecord.HVMSampleData[i]).minX, 0);
                        if (value + ((H2IntervalData)HvmRecord.HVMSampleData[i]).minY < _summaryData.min[1])
                            _summaryData.min[1] = Math.Max(value + ((H2IntervalData)HvmRecord.HVMSampleData[i]).minY, 0);
                        if (value + ((H2IntervalData)HvmRecord.HVMSampleData[i]).minZ < _summaryData.min[2])
                            _summaryData.min[2] = Math.Max(value + ((H2IntervalData)HvmRecord.HVMSampleData[i]).minZ, 0);
                        if (value + ((H2IntervalData)HvmRecord.HVMSampleData[i]).minSum < _summaryData.min[3])
                            _summaryData.min[3] = Math.Max(value + ((H2IntervalData)HvmRecord.HVMSampleData[i]).minSum, 0);

                    }
                    // Peaks are tracked for every device type, unlike max and min.
                    if (peak_x > _summaryData.peak[0])
                        _summaryData.peak[0] = peak_x;
                    if (peak_y > _summaryData.peak[1])
                        _summaryData.peak[1] = peak_y;
                    if (peak_z > _summaryData.peak[2])
                        _summaryData.peak[2] = peak_z;
                    if (peak_sum > _summaryData.peak[3])
                        _summaryData.peak[3] = peak_sum;

                    // Only the last slot is weighted. For example, a2_x 4, leftover 5 and
                    // averageTime 60 add 4 × 5/60 ≈ 0.333 instead of 4.
                    if (i == HvmRecord.NumberOfTimeSlots - 1 && leftover > 0)
                    {
                        a1x += a2_x * ((double)leftover / averageTime);
                        a1y += a2_y * ((double)leftover / averageTime);
                        a1z += a2_z * ((double)leftover / averageTime);
                        a1sum += a2_sum * ((double)leftover / averageTime);
                    }
                    else
                    {
                        a1x += a2_x;
                        a1y += a2_y;
                        a1z += a2_z;
                        a1sum += a2_sum;
                    }
                    a2x += a1Vdv_x;
                    a2y += a1Vdv_y;
                    a2z += a1Vdv_z;

                    _includedIntervals++;
                }
                else if (i == HvmRecord.NumberOfTimeSlots - 1)
                {
                    // The excluded last slot contributed nothing, so the sampled time must not
                    // subtract its missing seconds.
                    hasLeftover = false;
                }
            }

            // With no edit bands applied and a summary present, nothing is recalculated or
            // written. Rows are deleted only if an edit-band summary was added earlier.
            if (_editBandsApplied == 0 && !HvmRecord.MissingSummary)
            {
                if (_hasModifiedSummary)
                {
                    // the edit bands got removed, so we need to remove the edit band data and the rows in the spreadsheet
                    _hasModifiedSummary = false;
                    // The row offset is 11, or 16 in HAVS mode, or 15 in noise mode. For example,
                    // OvAeqRow 20 in HAVS mode deletes rows "31:47".
                    int plusDelta = 11;
                    if (HvmRecord.Mode == OperatingMode.HAVS_8_Hour)
                    {
                        plusDelta += 5;
                    }
                    else if (HvmRecord.Mode == OperatingMode.Noise_Exposure)
                    {
                        plusDelta += 4;
                    }
                    summary.Range.Rows[$"{HvmRecord.OvAeqRow + plusDelta - 5}:{HvmRecord.OvAeqRow + plusDelta + plusDelta - 5}"].Delete();
                }
            }
            else
            {
                // Both limits are squared before they go to the mode-specific methods, which
                // divide them by the RMS results.
                double expLimit = HvmRecord.ExposureLimit;
                expLimit *= expLimit;
                double actLimit = HvmRecord.ExposureAction;
                actLimit *= actLimit;

                int sampledTime = 0;
                if (leftover > 0 && hasLeftover)
                {
                    // The last slot counts only its leftover seconds. For example, 3 included
                    // slots, averageTime 60 and leftover 5 give 2 × 60 + 5 = 125 s; without the
                    // leftover case the result would be 180 s.
                    sampledTime = (_includedIntervals - 1) * averageTime + leftover;
                }
                else
                {
                    sampledTime = _includedIntervals * averageTime;
                }

                // The summed squares are passed together with the number of intervals they cover,
                // for example 125/60 ≈ 2.083.
                _summaryData.ApplyRMSValues(_summaryData.rms, a1x, a1y, a1z, a1sum, 1.0, sampledTime / (double)averageTime);
                _summaryData.duration = TimeSpan.FromSeconds(sampledTime);

                // In interval-history mode no exposure metrics are computed, but the spreadsheet
                // is still updated.
                if (HvmRecord.Mode != OperatingMode.None_Interval_History)
                {
                    if (_hvmRecord.Mode == OperatingMode.HAVS_8_Hour)
                    {
                        CalculateHandArmMetrics(expLimit, actLimit, sampledTime);
                    }
                    else
                    {
                        CalculateWholeBodyMetrics(a2x, a2y, a2z, expLimit, actLimit, sampledTime);
                    }
                }

                ApplySummaryValuesToSpreadSheet(summary);
            }
        }

        /// <summary>
        /// The arguments are the summed fourth-power VDV values for each axis. This method relies
        /// on _summaryData.rms already being set by RecalculateHvmSummary.
        /// </summary>
        private void CalculateWholeBodyMetrics(double xVDVSum, double yVDVSum, double zVDVSum, double expLimit, double actLimit, int seconds)
        {
            // a8 comes from rms, RunTimeSeconds and an eight-hour span. Each axis is then scaled
            // by the square of its Sum factor.
            _summaryData.ApplyRMSValues(_summaryData.a8, _summaryData.rms[0], _summaryData.rms[1], _summaryData.rms[2], _summaryData.rms[3], _hvmRecord.RunTimeSeconds, 8 * LDConstants.SecondsPerHour);

            _summaryData.a8[0] *= Math.Pow((double)_hvmRecord.Sum_X, 2);
            _summaryData.a8[1] *= Math.Pow((double)_hvmRecord.Sum_Y, 2);
            _summaryData.a8[2] *= Math.Pow((double)_hvmRecord.Sum_Z, 2);

            // The fourth root of the fourth-power sum; vdv[3] is the largest axis
            // value.
            _summaryData.vdv[0] = Math.Pow(xVDVSum, 0.25);
            _summaryData.vdv[1] = Math.Pow(yVDVSum, 0.25);
            _summaryData.vdv[2] = Math.Pow(zVDVSum, 0.25);
            _summaryData.vdv[3] = Math.Max(_summaryData.vdv[0], Math.Max(_summaryData.vdv[1], _summaryData.vdv[2]));

            _summaryData.a8[3] = Math.Max(_summaryData.a8[0], Math.Max(_summaryData.a8[1], _summaryData.a8[2]));
            // The dominant axis starts as X. The checks below give a tie between X and Y to Y, a
            // tie between X and Z to Z, and a tie between Y and Z to Y.
            double DS = _hvmRecord.Sum_X;
            double rms = _summaryData.rms[0];
            if (_summaryData.a8[3] == _summaryData.a8[1])
            {
                DS = _hvmRecord.Sum_Y;
                rms = _summaryData.rms[1];
            }
            else if (_summaryData.a8[3] == _summaryData.a8[2])
            {
                DS = _hvmRecord.Sum_Z;
                rms = _summaryData.rms[2];
            }

            // Each axis divides the squared limit by rms times its factor squared, then multiplies
            // by 8. For example, actLimit 0.25, rms 0.5 and factor 1 give 4. A zero rms gives
            // infinity rather than an exception, and the overall value takes the smallest axis.
            _summaryData.a8Act[0] = actLimit / (_summaryData.rms[0] * Math.Pow((double)_hvmRecord.Sum_X, 2)) * 8;
            _summaryData.a8Act[1] = actLimit / (_summaryData.rms[1] * Math.Pow((double)_hvmRecord.Sum_Y, 2)) * 8;
            _summaryData.a8Act[2] = actLimit / (_summaryData.rms[2] * Math.Pow((double)_hvmRecord.Sum_Z, 2)) * 8;
            _summaryData.a8Act[3] = Math.Min(_summaryData.a8Act[0], Math.Min(_summaryData.a8Act[1], _summaryData.a8Act[2]));
            _summaryData.a8Exp[0] = expLimit / (_summaryData.rms[0] * Math.Pow((double)_hvmRecord.Sum_X, 2)) * 8;
            _summaryData.a8Exp[1] = expLimit / (_summaryData.rms[1] * Math.Pow((double)_hvmRecord.Sum_Y, 2)) * 8;
            _summaryData.a8Exp[2] = expLimit / (_summaryData.rms[2] * Math.Pow((double)_hvmRecord.Sum_Z, 2)) * 8;
            _summaryData.a8Exp[3] = Math.Min(_summaryData.a8Exp[0], Math.Min(_summaryData.a8Exp[1], _summaryData.a8Exp[2]));

            // duration is the fraction of eight hours sampled, so 14400 s gives 0.5. Points use
            // the dominant axis's rms and factor and are set to 0 when the action limit is zero,
            // which avoids dividing by zero.
            float duration = seconds / (float)(8 * 60 * 60);
            if (actLimit != 0)
                _summaryData.points = rms * DS * DS / actLimit * duration * 100;
            else
                _summaryData.points = 0;
        }

        private void CalculateHandArmMetrics(double expLimit, double actLimit, int seconds)
        {
            // The same RMS values are passed against spans of 1, 2, 4 and 8 hours, filling a1, a2,
            // a4 and a8.
            _summaryData.ApplyRMSValues(_summaryData.a1, _summaryData.rms[0], _summaryData.rms[1], _summaryData.rms[2], _summaryData.rms[3], _hvmRecord.RunTimeSeconds, 3600);
            _summaryData.ApplyRMSValues(_summaryData.a2, _summaryData.rms[0], _summaryData.rms[1], _summaryData.rms[2], _summaryData.rms[3], _hvmRecord.RunTimeSeconds, 2 * 3600);
            _summaryData.ApplyRMSValues(_summaryData.a4, _summaryData.rms[0], _summaryData.rms[1], _summaryData.rms[2], _summaryData.rms[3], _hvmRecord.RunTimeSeconds, 4 * 3600);
            _summaryData.ApplyRMSValues(_summaryData.a8, _summaryData.rms[0], _summaryData.rms[1], _summaryData.rms[2], _summaryData.rms[3], _hvmRecord.RunTimeSeconds, 8 * 3600);

            _summaryData.a8Act[0] = actLimit / _summaryData.rms[0] * 8;
            _summaryData.a8Act[1] = actLimit / _summaryData.rms[1] * 8;
            _summaryData.a8Act[2] = actLimit / _summaryData.rms[2] * 8;
            _summaryData.a8Exp[0] = expLimit / _summaryData.rms[0] * 8;
            _summaryData.a8Exp[1] = expLimit / _summaryData.rms[1] * 8;
            _summaryData.a8Exp[2] = expLimit / _summaryData.rms[2] * 8;
            // Unlike the whole-body case, the overall value here comes from rms[3] directly rather
            // than from the smallest axis.
            _summaryData.a8Act[3] = actLimit / _summaryData.rms[3] * 8;
            _summaryData.a8Exp[3] = expLimit / _summaryData.rms[3] * 8;

            float duration = seconds / (float)(8 * 60 * 60);
            if (actLimit != 0)
                _summaryData.points = _summaryData.rms[3] / actLimit * duration * 100;
            else
                _summaryData.points = 0;
        }

        /// <summary>
        /// The results section is added only when the record has a non-empty edit-band list; any
        /// missing link in that chain leads to the removal branch.
        /// </summary>
        private void RecalculateSpartanSummary(SpreadsheetGear.IWorksheet summary)
        {
            // If they removed all the edit bands, we need to remove the edit band results
            if (SpartanRecord != null && SpartanRecord.MetaRec != null && SpartanRecord.MetaRec.EditBandBlock != null && 
                SpartanRecord.MetaRec.EditBandBlock.EditBands != null && SpartanRecord.MetaRec.EditBandBlock.EditBands.Count > 0)
            {
                // The active worksheet is set first because it is the worksheet passed to
                // AddEditBandResultsSection.
                LDWorkbookView.ActiveWorksheet = summary;

                // calculate the location of the modified results
                int resultsLastUsedRow = summary.UsedRange.RowCount;
                // The row is chosen once and then reused. The first time, it sits three rows below
                // the used-range row count, so 40 used rows give row 43.
                _modifiedResultsRow = _modifiedResultsRow == 0 ? resultsLastUsedRow + 3 : _modifiedResultsRow;

                // add the results section
                AddEditBandResultsSection(LDWorkbookView.ActiveWorksheet, SpartanRecord, _modifiedResultsRow, 0);
            }
            else
            {
                // remove results section
                RemoveEditBandResultsSection();
            }
        }


    }
}
