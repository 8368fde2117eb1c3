/*
 * Part of the DrasaVex class that edits HVM records and Spartan edit bands in a SpreadsheetGear
 * workbook and rebuilds their summaries. ToggleHvmExcludeSection holds the workbook view's lock
 * while it counts exclusions per interval in _exclusionsOverlay, hides or restores time-history
 * rows and then calls RecalculateHvmSummary. That method totals only the intervals whose count is
 * zero, applies each one's _offsetOverlay value and the _limiter function, and hands off to
 * CalculateHandArmMetrics or CalculateWholeBodyMetrics before writing _summaryData to the sheet.
 * UpdateTimeHistoryRow shifts and labels a single time-history row, and CanAddOffset screens
 * header text. RecalculateSpartanSummary creates or deletes a modified-summary sheet depending on
 * whether edit bands exist.
 */
using LDConstants = BrireTo.SDK.LorvaDex.Core.SlmConstants;
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.MimeMex.Properties;
using SpreadsheetGear;

#pragma warning disable IDE0040
namespace BrireTo.SelmeVex.DrasaVex
{
 /// <summary>
 /// Represents all HVM related DrasaVex objects
 /// </summary>
    public partial class DrasaVex : ObservableObject, IDrasaVex, IDisposable
    {

    #region API
    /// <summary>
    /// Updates a row that uses HVM data that is directly from the HVM
    /// </summary>
    /// <param name="timeHistory"></param>
    /// <param name="row"></param>
    /// <param name="tms"></param>
    /// <param name="numThItems"></param>
    /// <param name="exclude"></param>
    /// <param name="remove"></param>
    private void UpdateTimeHistoryRow(IWorksheet timeHistory, int row, bool tms, int numThItems, IList<bool> adjustable, bool exclude = false, bool remove = false,
      int firstThColumn = 4, int dateTimeCols = 2, float offsetValue = 0)
    {
      // Default light-blue fill, kept only when the row is neither removed nor excluded, so it
      // marks rows that carry an offset label.
      Color interiorColor = Color.FromArgb(213, 236, 246);
      // Rows whose first data column holds no number, such as headers or blank rows, are left
      // untouched; a null cell value also counts as not a number.
      bool isRowData = timeHistory.Cells[row, firstThColumn].Value?.IsNumber() ?? false;
      if (isRowData)
      {
        string excludeComment;
        int lastColumn;

        // The offset pass runs for included rows, and also for excluded rows when a non-zero
        // offset was passed.
        if (!exclude || offsetValue != 0)
        {
          var ts = timeHistory.Cells[row, dateTimeCols].Value;
          // A row with no text in the timestamp column is only recoloured and relabelled, and no
          // offset is added.
          if (!string.IsNullOrEmpty(ts?.ToString()))
          {
            // update the row with the new offset!
            for (int i = 0; i < numThItems + firstThColumn; i++)
            {
              // The loop covers columns 0 through numThItems + firstThColumn - 1, so adjustable
              // needs that many entries; with the defaults and numThItems 10 that is columns 0 to
              // 13. The try sits inside the loop, so a failure on one column skips only that
              // column.
              try
              {
                // adjustable is a per-column mask, and only columns marked true get the offset.
                var adjustCell = adjustable[i] == true;
                if (adjustCell)
                {
                  var h = timeHistory.Cells[row, i];
                  var val = h.Value;
                  // The unboxing cast succeeds only when the cell holds a double; any other value
                  // type throws and is caught below.
                  h.Value = (double)val + offsetValue;
                }
              }
              catch (Exception ex)
              {
                // The error is written to the console and the loop moves on to the next column.
                Console.WriteLine("Exception while applying offset: " + ex.Message);
              }
            }
          }
        }
        // remove leaves the label empty, which clears any earlier text in the label cell.
        excludeComment = string.Empty;
        if (remove)
        {
          // White with zero alpha, so the fill is fully transparent.
          interiorColor = Color.FromArgb(0, 255, 255, 255);
        }
        else if (exclude)
        {
          // Excluded rows get a salmon fill and the exclude label from Resources.
          interiorColor = Color.FromArgb(255, 222, 211);
          excludeComment = Resources.GIDS_exclude;
        }
        else
        {
          // A non-negative offset gets an explicit sign: 3 gives "+3 dB", 0 gives "+0 dB" and -2
          // gives "-2 dB".
          excludeComment = $"{(_offsetOverlay[row] >= 0 ? "+" : string.Empty)}{_offsetOverlay[row]} dB";
        }
        // The -1 and +1 cancel, so lastColumn is numThItems + firstThColumn, one past the last
        // offset column. With 10 items and firstThColumn 4 the label goes in column 14.
        lastColumn = numThItems + firstThColumn - 1 + 1;
        // The fill spans column 0 through the label cell, so the label cell is coloured along with
        // the data.
        timeHistory.Cells[row, 0, row, lastColumn].Rows.Interior.Color = interiorColor;
        timeHistory.Cells[row, lastColumn, row, lastColumn].Value = excludeComment;
      }

    }

    /// <summary>
    /// When editing HVM record this method assumes that the workbook has an open
    /// time history page and a calculated summary page. If exclude exclude sections
    /// otherwise re-include them
    /// </summary>
    /// <param name="startInterval"></param>
    /// <param name="endInterval"></param>
    /// <param name="exclude"></param>
    public void ToggleHvmExcludeSection(int startInterval, int endInterval, bool exclude)
    {
      // _editBandsApplied rises by one for each exclude call and falls by one for each include
      // call, never going below zero. RecalculateHvmSummary checks it to decide whether to write a
      // rebuilt summary or remove the modified rows.
      if (exclude)
      {
        _editBandsApplied++;
      }
      else
      {
        if (_editBandsApplied > 0)
        {
          _editBandsApplied--;
        }
      }
      // One counter per time slot, created on first use.
      if (_exclusionsOverlay == null && HvmRec != null)
      {
        _exclusionsOverlay = new int[HvmRec.NumberOfTimeSlots];
      }
      // The lock is taken before any sheet access and is released in the finally block, even when
      // something below throws.
      this.LDWorkbookView.GetLock();
      try
      {
        // If HvmRec was still null, this dereference throws and the catch below reports it.
        if (_exclusionsOverlay == null)
        {
          _exclusionsOverlay = new int[HvmRec.NumberOfTimeSlots];
        }
        var summary = this.LDWorkbookView.ActiveWorkbook.Worksheets[Resources.GIDS_summary];
        var timeHistory = this.LDWorkbookView.ActiveWorkbook.Worksheets[Resources.GIDS_TIME_HISTORY];
        if (summary != null && timeHistory != null)
        {
          if (exclude)
          {
            // Interval i maps to 1-based sheet row i + 2, across columns A to Q. Excluding
            // intervals 0 to 2 therefore covers A2:Q4.
            var excludedRange = timeHistory.Range.Rows[
              $"A{startInterval + 2}:Q{endInterval + 2}"];
            excludedRange.Interior.Color = Colors.LightSalmon;
            // Excluded rows are hidden as well as coloured, whatever their earlier count was.
            excludedRange.EntireRow.Hidden = true;
          }
          for (int i = startInterval; i <= endInterval; i++)
          {
            if (exclude)
            {
              // Counts nest, so an interval excluded twice needs two include calls before it
              // becomes visible again.
              _exclusionsOverlay[i]++;
            }
            else if (_exclusionsOverlay[i] > 0 && !exclude)
            {
              _exclusionsOverlay[i]--;
              // The row is restored only when the last exclusion covering the interval is removed.
              if (_exclusionsOverlay[i] == 0)
              {
                var row = timeHistory.Cells[$"A{i + 2}:Q{i + 2}"].Rows;
                row.Hidden = false;
                if (_offsetOverlay != null && _offsetOverlay[i] != 0)
                {
                  // A row that still carries an offset gets a semi-transparent blue fill, and its
                  // offset is written back to OffsetCol. Zero-based row i + 1 is the same row as
                  // A{i + 2} above.
                  row.Interior.Color = SpreadsheetGear.Color.FromArgb(80, 107, 143, 212);
                  timeHistory.Cells[i + 1, this.HvmRec.OffsetCol].Value = _offsetOverlay[i];
                }
                else
                {
                  row.Interior.Color = SpreadsheetGear.Colors.Transparent;
                  // Rows without an offset go back to a transparent fill with an empty offset
                  // cell.
                  timeHistory.Cells[i + 1, this.HvmRec.OffsetCol].Value = "";
                }
              }
            }
          }
          // The summary is rebuilt only when both sheets exist.
          RecalculateHvmSummary(summary);
        }
        else
        {
          // Without both sheets, the counters still move so that a later rebuild honours the
          // change. This path has no zero check, and nothing on the sheet is touched.
          var sdelta = exclude ? 1 : -1;
          for (int i = startInterval; i <= endInterval; i++)
          {
            _exclusionsOverlay[i] += sdelta;
          }
        }
      }
      catch (Exception ex)
      {
        var msg = ex.Message;
        // The failure is shown to the user; the lock is still released in finally.
        msg = $"{this.GetType().Name}, line 882, Problem with Workbook.{_cr}{_cr}Message: {msg}";
        // The text goes out on the "ShowMsgBox" channel of the default weak-reference messenger,
        // and the exception is not rethrown.
        WeakReferenceMessenger.Default.Send(new MessagePayload("ShowMsgBox", msg));
      }
      finally
      {
        this.LDWorkbookView.ReleaseLock();
      }
    }

    /// <summary>
    /// Determines whether an offset can be applied to a cell based on the header string content and certain conditions.
    /// </summary>
    /// <param name="headerStr">The header string to evaluate.</param>
    /// <returns>true if the offset can be applied; otherwise, false.</returns>
    private bool CanAddOffset(string headerStr)
    {
      // Check if the header string is not null or empty
      var canAdd = !string.IsNullOrEmpty(headerStr);
      // When metrics are pinned, a header that starts with "." is rejected without checking the
      // list below.
      if (_pinMetrics && canAdd && headerStr.StartsWith("."))
      {
        canAdd = false;
      }

      // Check for unwanted metrics like "dB" values in the hvm excel file
      else if (canAdd && !headerStr.Contains("1/1") && !headerStr.Contains("1/3"))        
      {
        // Headers containing "1/1" or "1/3" skip this list entirely and stay eligible as long as
        // they are not empty. Every other header must contain none of the substrings below, and
        // Contains here is case-sensitive, so "LAFtm5 dB" is rejected.
        canAdd &= !headerStr.Contains("-");
        canAdd &= !headerStr.Contains("LAFtm5");
        canAdd &= !headerStr.Contains("ADC");
        canAdd &= !headerStr.Contains("Ln");
        canAdd &= !headerStr.Contains("Tms");
        // These substrings come from Resources, so what gets rejected depends on that resource
        // text.
        canAdd &= !headerStr.Contains(Resources.GIDS_windSpeed_abbrev);
        canAdd &= !headerStr.Contains(Resources.GIDS_windSpeed);
        canAdd &= !headerStr.Contains(Resources.GIDS_aveWindDir_abbrev);
        canAdd &= !headerStr.Contains(Resources.GIDS_gustDir_abbrev);
        canAdd &= !headerStr.Contains(Resources.GIDS_gustSpeed_abbrev);
        canAdd &= !headerStr.Contains(Resources.GIDS_gustSpeed);
        canAdd &= !headerStr.Contains(Resources.GIDS_preampHumidity_abbrev);
        canAdd &= !headerStr.Contains(Resources.GIDS_preampTemp_abbrev);
        canAdd &= !headerStr.Contains(Resources.GIDS_External_V);
        canAdd &= !headerStr.Contains(Resources.GIDS_powerSource);
        canAdd &= !headerStr.Contains(Resources.GIDS_overload);
        canAdd &= !headerStr.Contains(Resources.GIDS_bump);
        canAdd &= !headerStr.Contains(Resources.GIDS_motion);
        canAdd &= !headerStr.Contains(Resources.GIDS_date);
        canAdd &= !headerStr.Contains(Resources.GIDS_time);
        canAdd &= !headerStr.Contains(Resources.GIDS_record);
        canAdd &= !headerStr.Contains(Resources.GIDS_extPower_abbrev);
        canAdd &= !headerStr.Contains(Resources.GIDS_battery);
        canAdd &= !headerStr.Contains(Resources.GIDS_intTemp_abbrev);
        canAdd &= !headerStr.Contains(Resources.GIDS_rainMaxIntensity);
        canAdd &= !headerStr.Contains(Resources.GIDS_hailMaxIntensity);
        canAdd &= !headerStr.Contains(Resources.GIDS_runningLeq_abbrev);
        canAdd &= !headerStr.Contains(Resources.GIDS_invalid);
        canAdd &= !headerStr.Contains(Resources.GIDS_markers);
        canAdd &= !headerStr.Contains(Resources.GIDS_avgHumidity);
        canAdd &= !headerStr.Contains(Resources.GIDS_maxHumidity);
        canAdd &= !headerStr.Contains(Resources.GIDS_minHumidity);
        canAdd &= !headerStr.Contains(Resources.GIDS_pressureAvg);
        canAdd &= !headerStr.Contains(Resources.GIDS_pressureMax);
        canAdd &= !headerStr.Contains(Resources.GIDS_pressureMin);
        canAdd &= !headerStr.Contains(Resources.GIDS_rainAccumulation);
        canAdd &= !headerStr.Contains(Resources.GIDS_hailAccumulation);
        canAdd &= !headerStr.Contains(Resources.GIDS_rainDuration);
        canAdd &= !headerStr.Contains(Resources.GIDS_hailDuration);
        // The separator comes from the current culture, for example "." in en-US and "," in de-DE,
        // so a header such as "80.5" is rejected under en-US. Convert.ToChar requires the
        // separator string to be exactly one character long.
        var dbl = Convert.ToChar(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
        canAdd &= (!headerStr.Contains(dbl));
      }

      // Return whether the offset can be added
      return canAdd;
    }

    /// <summary>
    /// Clip values to 0 function
    /// </summary>
    /// <param name="value"></param>
    /// <returns></returns>
    private static double ClipToZero(double value)
    {
      // Negative inputs become zero: -3.2 gives 0 and 4.1 stays 4.1.
      return Math.Max(0, value);
    }
    /// <summary>
    /// Non-limiting function for use in the HVM data
    /// </summary>
    /// <param name="value"></param>
    /// <returns></returns>
    private static double NonLimited(double value)
    {
      // Returns the value unchanged, so negative values pass through.
      return value;
    }

    #endregion API


    #region Private Methods

    /// <summary>
    /// Here we need to account for edits that have been made to the hvm intervals
    /// We need to ignore those intervals for the calculations.
    /// Next see if the exceedances change...
    /// Add an offset to data
    /// </summary>
    /// <param name="summary"></param>
    private void RecalculateHvmSummary(IWorksheet summary)
    {
      // The length of one interval in seconds, for example 60.
      int secondsPerInterval = HvmRec.IntervalTime.GetHvmAverageTime();
      // Seconds in a final partial interval: a 125 s run with 60 s intervals leaves 5.
      uint remainderSeconds = HvmRec.RunTimeSeconds % (uint)secondsPerInterval;
      // Set to false when the final slot is excluded; the total-time calculation below uses it.
      bool lastItemIsValid = true;
      double xRmsTotal = 0, yRmsTotal = 0, zRmsTotal = 0, sumRmsTotal = 0,  // our sums...
        maxXVDVSum = 0, maxYVDVSum = 0, maxZVDVSum = 0;

      // reset the intervals to leave out in the next recalc...
      _includedIntervals = 0;
      // Epoch acts as a marker meaning that no included slot has been seen yet.
      _summaryData.startTime = LDConstants.Epoch;
      // reset our extrema counters
      for (int i = 0; i < HvmConstants.HvmXyzSumCount; i++)
      {
        // Index 0 to 2 hold X, Y and Z and index 3 holds Sum. max and peak start at 0, while min
        // starts at +infinity so that the first included value replaces it.
        _summaryData.max[i] = 0;
        _summaryData.peak[i] = 0;
        _summaryData.min[i] = Double.PositiveInfinity;
      }
      for (int i = 0; i < HvmRec.NumberOfTimeSlots; i++)
      {
        // only total the non-excluded time...
        if (_exclusionsOverlay[i] == 0)
        {
          double valueOffset = 0;
          // The offset applies only when the overlay exists and is long enough to cover slot i.
          if (_offsetOverlay != null && _offsetOverlay.Length > i && _offsetOverlay[i] != 0)
          {
            valueOffset = _offsetOverlay[i];
          }

          if (_summaryData.startTime == LDConstants.Epoch)
          {
            // The start time is the first included slot's timestamp minus one interval.
            _summaryData.startTime = HvmRec.HVMSampleData[i].TimeStamp.AddSeconds(-secondsPerInterval);
          }

          // now extract the values...
          double maxXVDV = 0, maxYVDV = 0, maxZVDV = 0,
            rX = valueOffset + HvmRec.HVMSampleData[i].RmsX,
            rY = valueOffset + HvmRec.HVMSampleData[i].RmsY,
            rZ = valueOffset + HvmRec.HVMSampleData[i].RmsZ,
            rmsSum = valueOffset + HvmRec.HVMSampleData[i].RmsSum;

          // The offset is added before the conversion to linear, so in dB mode it acts as a dB
          // shift.
          if (_isUnits_dB)
          {
            rX = rX.ToLinear();
            rY = rY.ToLinear();
            rZ = rZ.ToLinear();
            rmsSum = rmsSum.ToLinear();
          }
          // The limiter runs on linear values, after any dB conversion.
          double rXLimited = _limiter(rX),
                 rYLimited = _limiter(rY),
                 rZLimited = _limiter(rZ),
                 rmsSumLimited = _limiter(rmsSum);
          
          // Squares are summed below to form the totals.
          double rX2 = Math.Pow(rXLimited, 2),
                 rY2 = Math.Pow(rYLimited, 2),
                 rZ2 = Math.Pow(rZLimited, 2),
                 rmsSum2 = Math.Pow(rmsSumLimited, 2);

          // Peaks get the offset and the limiter but no dB-to-linear conversion.
          double limitedPeakX = _limiter(valueOffset + HvmRec.HVMSampleData[i].PeakX),
                 limitedPeakY = _limiter(valueOffset + HvmRec.HVMSampleData[i].PeakY),
                 limitedPeakZ = _limiter(valueOffset + HvmRec.HVMSampleData[i].PeakZ),
                 limitedPeakSum = _limiter(valueOffset + HvmRec.HVMSampleData[i].PeakSum);

          // extract HVM2 EU-specific info...
          if (HvmRec.Model.Contains("HVM2") || HvmRec.DeviceType == HvmType.HVM200)
          {
            // The fourth power of each VDV, with negatives clipped to 0, is summed per axis. The
            // cast requires the slot to be an H2IntervalData.
            maxXVDV = Math.Pow(Math.Max(0, ((H2IntervalData)HvmRec.HVMSampleData[i]).vdvX), 4); // calculate the max VDV^4
            maxYVDV = Math.Pow(Math.Max(0, ((H2IntervalData)HvmRec.HVMSampleData[i]).vdvY), 4); // calculate the max VDV^4
            maxZVDV = Math.Pow(Math.Max(0, ((H2IntervalData)HvmRec.HVMSampleData[i]).vdvZ), 4); // calculate the max VDV^4
            
            // The comparison uses the unlimited value, but the limited value is what gets stored.
            if (valueOffset + ((H2IntervalData)HvmRec.HVMSampleData[i]).maxX > _summaryData.max[0])
              _summaryData.max[0] = _limiter(valueOffset + ((H2IntervalData)HvmRec.HVMSampleData[i]).maxX);
            if (valueOffset + ((H2IntervalData)HvmRec.HVMSampleData[i]).maxY > _summaryData.max[1])
              _summaryData.max[1] = _limiter(valueOffset + ((H2IntervalData)HvmRec.HVMSampleData[i]).maxY);
            if (valueOffset + ((H2IntervalData)HvmRec.HVMSampleData[i]).maxZ > _summaryData.max[2])
              _summaryData.max[2] = _limiter(valueOffset + ((H2IntervalData)HvmRec.HVMSampleData[i]).maxZ);
            if (valueOffset + ((H2IntervalData)HvmRec.HVMSampleData[i]).maxSum > _summaryData.max[3])
              _summaryData.max[3] = _limiter(valueOffset + ((H2IntervalData)HvmRec.HVMSampleData[i]).maxSum);

            // Minimums follow the same pattern, starting from +infinity.
            if (valueOffset + ((H2IntervalData)HvmRec.HVMSampleData[i]).minX < _summaryData.min[0])
              _summaryData.min[0] = _limiter(valueOffset + ((H2IntervalData)HvmRec.HVMSampleData[i]).minX);
            if (valueOffset + ((H2IntervalData)HvmRec.HVMSampleData[i]).minY < _summaryData.min[1])
              _summaryData.min[1] = _limiter(valueOffset + ((H2IntervalData)HvmRec.HVMSampleData[i]).minY);
            if (valueOffset + ((H2IntervalData)HvmRec.HVMSampleData[i]).minZ < _summaryData.min[2])
              _summaryData.min[2] = _limiter(valueOffset + ((H2IntervalData)HvmRec.HVMSampleData[i]).minZ);
            if (valueOffset + ((H2IntervalData)HvmRec.HVMSampleData[i]).minSum < _summaryData.min[3])
              _summaryData.min[3] = _limiter(valueOffset + ((H2IntervalData)HvmRec.HVMSampleData[i]).minSum);
          }

          // check limited value stuff...
          if (limitedPeakX > _summaryData.peak[0])
            _summaryData.peak[0] = limitedPeakX;
          // Peaks are tracked for every included slot, whatever the device type.
          if (limitedPeakY > _summaryData.peak[1])
            _summaryData.peak[1] = limitedPeakY;
          if (limitedPeakZ > _summaryData.peak[2])
            _summaryData.peak[2] = limitedPeakZ;
          if (limitedPeakSum > _summaryData.peak[3])
            _summaryData.peak[3] = limitedPeakSum;

          // The final slot is weighted by its partial length: a square of 4 with 5 s left of a 60
          // s interval adds 4 × 5 / 60 ≈ 0.33.
          if (i == HvmRec.NumberOfTimeSlots - 1 && remainderSeconds > 0)
          {
            xRmsTotal += (rX2 * remainderSeconds) / secondsPerInterval;
            yRmsTotal += (rY2 * remainderSeconds) / secondsPerInterval;
            zRmsTotal += (rZ2 * remainderSeconds) / secondsPerInterval;
            sumRmsTotal += (rmsSum2 * remainderSeconds) / secondsPerInterval;
          }
          else
          {
            // A full interval adds its square with a weight of 1.
            xRmsTotal += rX2;
            yRmsTotal += rY2;
            zRmsTotal += rZ2;
            sumRmsTotal += rmsSum2;
          }
          // now our rms totals...
          maxXVDVSum += maxXVDV;
          // VDV sums stay 0 for devices outside the HVM2 branch.
          maxYVDVSum += maxYVDV;
          maxZVDVSum += maxZVDV;
          // Counts the included slots; total time depends on this count.
          _includedIntervals++;
        }
        else
        {
          // An excluded last slot means the partial remainder is not counted in the total time.
          if (i == HvmRec.NumberOfTimeSlots - 1)
          {
            lastItemIsValid = false;
          }
        }
      }

      // if we've edited anything, recalculate..
      // here's our decision tree...
      if (_editBandsApplied == 0 && !HvmRec.MissingSummary)
      {
        // With no edits active and a summary present, only the previously added modified rows are
        // deleted; nothing rebuilt is written.
        if (_hasModifiedSummary)
        {
          _hasModifiedSummary = false;
          // The row range is written as "first:last" from the record's row numbers.
          var omit = summary.Range.Rows[$"{HvmRec.ModFirstRow}:{HvmRec.ModLastRow}"];
          omit.Delete();
        }
      }
      else
      {
        // Limits are converted from m/s² into the record's units and then squared. dB units use
        // ToLinearSquared and linear units multiply the value by itself.
        double expLimit = HvmRec.ExposureLimit.FromMps2(HvmRec),
               actLimit = HvmRec.ExposureAction.FromMps2(HvmRec);
        if (_isUnits_dB)
        {
          expLimit = expLimit.ToLinearSquared();
          actLimit = actLimit.ToLinearSquared();
        }
        else
        {
          expLimit *= expLimit;
          actLimit *= actLimit;
        }
        // get our total time...
        int seconds = remainderSeconds > 0 && lastItemIsValid ? (_includedIntervals - 1) * secondsPerInterval + (int)HvmRec.RunTimeSeconds % secondsPerInterval : _includedIntervals * secondsPerInterval;
        // seconds counts full included intervals plus the partial interval only when the last slot
        // is included. With a 125 s run, 60 s intervals and 3 included slots that gives 2 × 60 + 5
        // = 125; an excluded last slot gives 120. The last argument here is seconds divided by the
        // interval, 125 / 60 ≈ 2.08.
        _summaryData.ApplyRMSValues(_summaryData.rms, xRmsTotal, yRmsTotal, zRmsTotal, sumRmsTotal, 1, (double)seconds / secondsPerInterval);
        _summaryData.duration = TimeSpan.FromSeconds(seconds);
        // now for the metrics
        switch (HvmRec.Mode)
        {
          // Modes other than HandArm and WholeBody skip the metrics but are still written to the
          // sheet.
          case OperatingMode.HandArm:
            CalculateHandArmMetrics(expLimit, actLimit, seconds);
            break;
          case OperatingMode.WholeBody:
            CalculateWholeBodyMetrics(xVDVSum: maxXVDVSum, yVDVSum: maxYVDVSum, zVDVSum: maxZVDVSum, 
              expLimit: expLimit, actLimit: actLimit, seconds: seconds);
            break;
        }

        // Only rms, a1, a2, a4 and a8 return to dB; vdv, a8Act, a8Exp, points, max, min and peak
        // keep their current scale.
        if (_isUnits_dB)
        {
          for (int i = 0; i < HvmConstants.HvmXyzSumCount; i++)
          {
            _summaryData.rms[i] = _summaryData.rms[i].ToDecibels(isPower:false);
            _summaryData.a1[i] =  _summaryData.a1[i].ToDecibels(isPower:false);
            _summaryData.a2[i] =  _summaryData.a2[i].ToDecibels(isPower: false);
            _summaryData.a4[i] =  _summaryData.a4[i].ToDecibels(isPower: false);
            _summaryData.a8[i] =  _summaryData.a8[i].ToDecibels(isPower: false);
          }
        }
        // Writes the rebuilt _summaryData into the summary sheet.
        ApplySummaryValuesToSpreadSheet(summary);
      }
    }

    /// <summary>
    /// Whole-body metrics use per-axis weights Sum_X, Sum_Y and Sum_Z from the record, with
    /// expLimit and actLimit arriving already squared.
    /// </summary>
    private void CalculateWholeBodyMetrics(double xVDVSum, double yVDVSum, double zVDVSum, 
      double expLimit, double actLimit, int seconds)
    {

      // apply the base works...
      _summaryData.ApplyRMSValues(_summaryData.a8, _summaryData.rms[0], _summaryData.rms[1], _summaryData.rms[2], _summaryData.rms[3], seconds, LDConstants.SecondsPer8Hours);
      // Each axis's 8-hour value is scaled by the square of that axis's weight.
      _summaryData.a8[0] *=  Math.Pow(_hvmRec.Sum_X, 2);
      _summaryData.a8[1] *=  Math.Pow(_hvmRec.Sum_Y, 2);
      _summaryData.a8[2] *=  Math.Pow(_hvmRec.Sum_Z, 2);
      // The combined entry is the largest axis value, not the value derived from rms[3].
      _summaryData.a8[3] =  Math.Max(_summaryData.a8[0], Math.Max(_summaryData.a8[1], _summaryData.a8[2]));

      // now for the VDV stuff
      _summaryData.vdv[0] = Math.Pow(xVDVSum, 0.25);
      // Fourth root of the fourth-power sum.
      _summaryData.vdv[1] = Math.Pow(yVDVSum, 0.25);
      _summaryData.vdv[2] = Math.Pow(zVDVSum, 0.25);
      // The combined VDV is the largest of the three axes.
      _summaryData.vdv[3] = Math.Max(_summaryData.vdv[0], Math.Max(_summaryData.vdv[1], _summaryData.vdv[2]));


      // now the actual cal...
      double multiplier = _hvmRec.Sum_X,
             rmsValue = _summaryData.rms[0];

      // Picks the dominant axis for points, defaulting to X. Y is tested before Z, so if a8[3]
      // matches Y within FloatFudgeFactor, Y wins over both X and Z.
      if (Math.Abs(_summaryData.a8[3] -  _summaryData.a8[1]) < LDConstants.FloatFudgeFactor)
      {
        multiplier = _hvmRec.Sum_Y;
        rmsValue = _summaryData.rms[1];
      }
      else if (Math.Abs(_summaryData.a8[3] -  _summaryData.a8[2]) < LDConstants.FloatFudgeFactor)
      {
        multiplier = _hvmRec.Sum_Z;
        rmsValue = _summaryData.rms[2];
      }

      // get our scalearized values...
      _summaryData.a8Act[0] = (actLimit / (_summaryData.rms[0] * Math.Pow(_hvmRec.Sum_X, 2))) * 8;
      // Each entry is actLimit / (rms × weight²) × 8. When rms × weight² equals actLimit the
      // result is 8, and at half that level it is 16. A zero rms gives infinity, or NaN if
      // actLimit is also 0.
      _summaryData.a8Act[1] = (actLimit / (_summaryData.rms[1] * Math.Pow(_hvmRec.Sum_Y, 2))) * 8;
      _summaryData.a8Act[2] = (actLimit / (_summaryData.rms[2] * Math.Pow(_hvmRec.Sum_Z, 2))) * 8;
      // The combined entry takes the axis that reaches the limit soonest.
      _summaryData.a8Act[3] = Math.Min(_summaryData.a8Act[0], Math.Min(_summaryData.a8Act[1], _summaryData.a8Act[2]));

      // Computed the same way, against the exposure limit.
      _summaryData.a8Exp[0] = (expLimit / (_summaryData.rms[0] * Math.Pow(_hvmRec.Sum_X, 2))) * 8;
      _summaryData.a8Exp[1] = (expLimit / (_summaryData.rms[1] * Math.Pow(_hvmRec.Sum_Y, 2))) * 8;
      _summaryData.a8Exp[2] = (expLimit / (_summaryData.rms[2] * Math.Pow(_hvmRec.Sum_Z, 2))) * 8;
      _summaryData.a8Exp[3] = Math.Min(_summaryData.a8Exp[0], Math.Min(_summaryData.a8Exp[1], _summaryData.a8Exp[2]));

      // scale for time at calc...
      float timeScale = seconds / (float) LDConstants.SecondsPer8Hours;

      // since rms is always positive we can always calc points if actLimit is non-zero..
      _summaryData.points = 0;
      // Points use the dominant axis. With rms × weight² equal to actLimit over 4 hours, timeScale
      // is 0.5 and points come to 50.
      if (actLimit != 0 )
      {
        _summaryData.points = (rmsValue * multiplier * multiplier / actLimit * timeScale) * 100;
      }

    }

    /// <summary>
    /// Hand-arm metrics apply no per-axis weights.
    /// </summary>
    private void CalculateHandArmMetrics(double expLimit, double actLimit, int seconds)
    {
      // a1, a2, a4 and a8 scale the rms values to reference times of 1, 2, 4 and 8 hours.
      _summaryData.ApplyRMSValues(_summaryData.a1, _summaryData.rms[0], _summaryData.rms[1], _summaryData.rms[2], _summaryData.rms[3], seconds, LDConstants.SecondsPerHour);
      _summaryData.ApplyRMSValues(_summaryData.a2, _summaryData.rms[0], _summaryData.rms[1], _summaryData.rms[2], _summaryData.rms[3], seconds, 2 * LDConstants.SecondsPerHour);
      _summaryData.ApplyRMSValues(_summaryData.a4, _summaryData.rms[0], _summaryData.rms[1], _summaryData.rms[2], _summaryData.rms[3], seconds, 4 * LDConstants.SecondsPerHour);
      _summaryData.ApplyRMSValues(_summaryData.a8, _summaryData.rms[0], _summaryData.rms[1], _summaryData.rms[2], _summaryData.rms[3], seconds, 8 * LDConstants.SecondsPerHour);

      // Each entry is limit / rms × 8, so an rms equal to the limit gives 8.
      _summaryData.a8Act[0] = (actLimit / _summaryData.rms[0]) * 8;
      _summaryData.a8Act[1] = (actLimit / _summaryData.rms[1]) * 8;
      _summaryData.a8Act[2] = (actLimit / _summaryData.rms[2]) * 8;

      _summaryData.a8Exp[0] = (expLimit / _summaryData.rms[0]) * 8;
      _summaryData.a8Exp[1] = (expLimit / _summaryData.rms[1]) * 8;
      _summaryData.a8Exp[2] = (expLimit / _summaryData.rms[2]) * 8;

      // now for the maximum of the sums...
      _summaryData.a8Act[3] = actLimit / _summaryData.rms[3] * 8;
      // The combined entries use rms[3] directly rather than the minimum of the axes.
      _summaryData.a8Exp[3] = expLimit / _summaryData.rms[3] * 8;

      // scale for time at calc...
      float timeScale = seconds / (float) LDConstants.SecondsPer8Hours;

      // since rms is always positive we can always calc points if actLimit is non-zero..
      _summaryData.points = 0;
      if (actLimit != 0 )
      {
        // An rms[3] equal to actLimit over a full 8 hours gives timeScale 1 and 100 points.
        _summaryData.points = (_summaryData.rms[3] / actLimit * timeScale) * 100;
      }

    }

    /// <summary>
    /// When editing SPARTAN record this method assumes that the workbook has an 
    /// edit bands page... Take the edits of the SpartanRec, and process the edit bands
    /// into summary data...
    /// </summary>
    /// <param name="summary"></param>
    private void RecalculateSpartanSummary(IWorksheet summary)
    {
      // A null anywhere in the chain, or a band count of zero, takes the branch that removes the
      // sheet.
      if (SpartanRec?.MetaRec?.EditBandBlock?.EditBands?.Count > 0)
      {
        var modifiedSummary = LDWorkbookView.ActiveWorkbook.Worksheets[Resources.GIDS_ModifiedSummary];
        if (modifiedSummary == null)
        {
          // A new sheet is placed right after the summary, named from Resources and made active.
          modifiedSummary = LDWorkbookView.ActiveWorkbook.Worksheets.AddAfter(summary);
          modifiedSummary.Name = Resources.GIDS_ModifiedSummary;
          modifiedSummary.Cells.Font.Size = 11;
          LDWorkbookView.ActiveWorksheet = modifiedSummary;
        }
        // The meter type selects the layout, and rowCount is the number of rows written starting
        // at row 0.
        var rowCount = SpartanRec.MeterType.Is730()  ? 
          AddEditBandResultsSection730(modifiedSummary, SpartanRec, 0) :
          AddEditBandResultsSectionX21(modifiedSummary, SpartanRec, 0);
        // clean up remaining cells not taken up by data...
        modifiedSummary.Cells[0, 0, rowCount, SpartanConstants.SpreadsheetDefaultLastColumn].Columns.AutoFit();
        // The first column holds titles, so it is left-aligned and bold.
        var titleCells = modifiedSummary.Cells[0, 0, rowCount, 0];
        titleCells.HorizontalAlignment = HAlign.Left;
        titleCells.Font.Bold = true;

      }
      else // no edit bands...
      {
        var modifiedSummary = LDWorkbookView.ActiveWorkbook.Worksheets[Resources.GIDS_ModifiedSummary];
        // The view moves to the summary sheet first, so the active sheet is not the one being
        // deleted.
        if (Object.Equals(this.LDWorkbookView.ActiveWorksheet, modifiedSummary))
        {
          LDWorkbookView.ActiveWorksheet = summary;
        }

        if (modifiedSummary != null)
        {
          // The sheet is deleted only if it exists; otherwise nothing else happens.
          modifiedSummary.Delete();
        }
      }
    }
    #endregion
  }
}
#pragma warning restore IDE0040
