/*
 * Writes computed summary values into a worksheet and supplies string helpers that format measured
 * levels, doses, decimal places and timestamps. ApplySummaryValuesToSpreadSheet copies the
 * existing summary block further down the sheet on the first call, relabels it, and fills its rows
 * through AddSummaryRowData. Target rows come from the HvmRecord row fields plus an offset that
 * depends on the operating mode. The _hasModifiedSummary flag is shared state that stops the copy
 * from being repeated.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Globalization;

using Newtonsoft.Json.Linq;

using SpreadsheetGear;

using DrareLixLib;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LorvaDex.Legacy;
using GalaSoft.MvvmLight.Command;

using BrireTo.SelmeVex.DrasaVex.Extensions;
#pragma warning disable CS1591

namespace BrireTo.SelmeVex.DrasaVex.ViewModels
{
  public partial class DrasaVexViewModel : IDrasaVex, IDisposable
  {

    private void ApplySummaryValuesToSpreadSheet(IWorksheet summary)
    {
      // The offset is the height of the copied block: 11 rows, plus 6 in HearingConservation mode
      // or 5 in WorkerDose mode. For example, HearingConservation gives 17, so with OvAeqRow 20
      // the RMS row is written at row 37.
      int extraRows = 11 + (HvmRecord.Mode == OperatingMode.HearingConservation ? 6
                          : HvmRecord.Mode == OperatingMode.WorkerDose ? 5 : 0);

      if (!_hasModifiedSummary && !HvmRecord.MissingSummary) //Insert two additional rows after first row and copy them down.
      {
        //This stops the interpretation of dates in the One Hour table.
        summary.Cells["B" + (HvmRecord.OvAeqRow - 3)].NumberFormat = "@";

        //copy the summary data down below.
        summary.Cells[string.Format("A{0}:G{1}", HvmRecord.OvAeqRow - 5, HvmRecord.OvAeqRow + extraRows - 7)]
            .Copy(summary.Cells[string.Format("A{0}:G{1}", HvmRecord.OvAeqRow + extraRows - 5, HvmRecord.OvAeqRow + extraRows + extraRows - 7)]);
        // Setting the flag means later calls write into the block already copied instead of
        // copying it again.
        _hasModifiedSummary = true;
      }
      //Set the Name of the summary
      if (HvmRecord.MissingSummary)
      {
        // With no source summary the offset drops to zero, so the values land in the original
        // block and the label cell gets its own text prefixed with "Generated".
        extraRows = 0;
        summary.Cells["A" + (HvmRecord.OvAeqRow + extraRows - 5)].Value = "Generated " + summary.Cells["A" + (HvmRecord.OvAeqRow - 5)].Value;
      }
      else
      {
        // The copied block's label is the original label with "Modified" in front.
        summary.Cells["A" + (HvmRecord.OvAeqRow + extraRows - 5)].Value = "Modified " + summary.Cells["A" + (HvmRecord.OvAeqRow - 5)].Value;
      }
      //Set the global start and duration of the summary
      summary.Cells["B" + (HvmRecord.OvAeqRow + extraRows - 4)].Value = _summaryData.startTime.ToString("yyyy-MMM-dd  HH:mm:ss");
      // The total hours are written, so durations of a day or more keep the whole days,
      // e.g. 1 day 2 h shows as 26:00:00.
      summary.Cells["B" + (HvmRecord.OvAeqRow + extraRows - 3)].Value = string.Format("{0:D2}:{1:D2}:{2:D2}",
             (int)_summaryData.duration.TotalHours, _summaryData.duration.Minutes, _summaryData.duration.Seconds);

      //Set the actual difference field for the summary
      AddSummaryRowData(summary, _summaryData.rms, HvmRecord.OvAeqRow + extraRows);

      //Set the Max, peak and Min.
      AddSummaryRowData(summary, _summaryData.max, HvmRecord.OvAmaxRow + extraRows, false);
      // Max, peak and min rows are written as they are, while the RMS row is square-rooted.
      AddSummaryRowData(summary, _summaryData.peak, HvmRecord.OvAmpRow + extraRows, false);
      AddSummaryRowData(summary, _summaryData.min, HvmRecord.OvAminRow + extraRows, false);


      //Set the A1 value for the summary
      if (HvmRecord.Mode == OperatingMode.HearingConservation)
      {
        AddSummaryRowData(summary, _summaryData.a1, HvmRecord.A1Row + extraRows);
        AddSummaryRowData(summary, _summaryData.a2, HvmRecord.A2Row + extraRows);
        AddSummaryRowData(summary, _summaryData.a4, HvmRecord.A4Row + extraRows);
        AddSummaryRowData(summary, _summaryData.a8, HvmRecord.A8Row + extraRows);
        // Hour values of 24 or more are replaced with text, e.g. 30 becomes ">24 " followed by the
        // hours label.
        AddSummaryRowData(summary, _summaryData.a8Act, HvmRecord.A8ActRow + extraRows, false, 24, ">24 " + Resources.GIDS_HOURS);
        AddSummaryRowData(summary, _summaryData.a8Exp, HvmRecord.A8ExpRow + extraRows, false, 24, ">24 " + Resources.GIDS_HOURS);
        // The point count goes in column E on the row below the VDV row.
        summary.Cells["E" + (HvmRecord.OvVdvRow + extraRows + 1)].Value = _summaryData.points;
      }
      else if (HvmRecord.Mode == OperatingMode.WorkerDose)
      {
        AddSummaryRowData(summary, _summaryData.a8, HvmRecord.A8Row + extraRows);
        AddSummaryRowData(summary, _summaryData.a8Act, HvmRecord.A8ActRow + extraRows, false, 24, ">24 " + Resources.GIDS_HOURS);
        AddSummaryRowData(summary, _summaryData.a8Exp, HvmRecord.A8ExpRow + extraRows, false, 24, ">24 " + Resources.GIDS_HOURS);
        AddSummaryRowData(summary, _summaryData.vdv, HvmRecord.OvVdvRow + extraRows);
        summary.Cells["E" + (HvmRecord.OvVdvRow + extraRows + 1)].Value = _summaryData.points;
      }
    }

    /// <summary>
    /// Reads data[0] to data[3] into columns B to E of the row, so the array needs at least four
    /// entries. Negative values are clamped to 0 before the optional square root. Any result at or
    /// above limit is written as alt instead.
    /// </summary>
    private void AddSummaryRowData(IWorksheet summary, double[] data, int row, bool sqrtIt = true, double limit = Double.PositiveInfinity, string alt = "")
    {
      double val = 0;
      val = sqrtIt ? Math.Sqrt(Math.Max(0, data[0])) : Math.Max(0, data[0]);
      if (val < limit) summary.Cells["B" + row].Value = val;
      else summary.Cells["B" + row].Value = alt;

      val = sqrtIt ? Math.Sqrt(Math.Max(0, data[1])) : Math.Max(0, data[1]);
      if (val < limit) summary.Cells["C" + row].Value = val;
      else summary.Cells["C" + row].Value = alt;

      val = sqrtIt ? Math.Sqrt(Math.Max(0, data[2])) : Math.Max(0, data[2]);
      if (val < limit) summary.Cells["D" + row].Value = val;
      else summary.Cells["D" + row].Value = alt;

      val = sqrtIt ? Math.Sqrt(Math.Max(0, data[3])) : Math.Max(0, data[3]);
      if (val < limit) summary.Cells["E" + row].Value = val;
      else summary.Cells["E" + row].Value = alt;
    }

    /// <summary>
    /// Drops everything up to and including the first space. If there is no space, IndexOf gives -1
    /// and the whole string is kept.
    /// </summary>
    string GetTimeStamp(object timeStamp)
    {
      string str = timeStamp.ToString();
      return str.Remove(0, str.IndexOf(' ') + 1);
    }

    string FormatValue(object value, string tval)
    {

      // Removes the " dB" suffix and turns commas into dots before the invariant parse. A value
      // that cannot be parsed throws. "#00.0" keeps at least two integer digits, so "7,4 dB"
      // becomes "07.4 dB" followed by tval.
      string str = Regex.Replace(value.ToString().Replace(" dB", ""), "[,]", ".");
      float result = Single.Parse(str, NumberStyles.Any, CultureInfo.InvariantCulture);
      return result.ToString("#00.0") + " dB     " + tval;
    }

    string StripNonNumerics(string str)
    {
      // Only digits, commas, dots and minus signs are kept. Commas are then read as decimal
      // points, so "1,5 Pa" becomes "1.5".
      str = Regex.Replace(str, "[^0-9,.-]", "");
      return Regex.Replace(str, "[,]", ".");
    }

    string AddPadding(string str, int numSpaces = 2)
    {
      return new String(' ', numSpaces) + str + new String(' ', numSpaces);
    }

    string FormatDose(string str, int limit)
    {
      float dose = 0;
      string retVal = str;
      if (Single.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out dose))
      {
        // With limit 999, "1200" gives ">999%" and "45.67" gives "45.7%". A negative dose gives
        // "---" with no percent sign. Unparsable text is returned unchanged.
        retVal = dose > limit ? ">" + limit.ToString("0") : dose.ToString("0.0");
        retVal = dose < 0.0F ? "---" : retVal;
        retVal = dose >= 0 ? retVal + "%" : retVal;
      }

      return retVal;
    }
    string SetDecimalPlaces(string value, int decPlaces)
    {
      float result = 0;
      if (value != null)
      {
        // The format is "0." followed by decPlaces zeros, e.g. "0.00" for 2. Text that still fails
        // to parse after stripping is returned stripped. A null value gives "---".
        string format = "0.";
        for (int i = 0; i < decPlaces; i++) format += "0";
        value = StripNonNumerics(value);
        if (Single.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out result))
          value = result.ToString(format);
      }
      else
        value = "---";
      return value;
    }

    string GetDateTime(string ticksString)
    {
      string retVal = string.Empty;
      try
      {
        // The string is read as seconds since the Unix epoch in UTC, e.g. "0" gives "1970-01-01
        // 00:00:00". Any parse or range failure returns an empty string.
        var jsdate = long.Parse(ticksString);
        var origine = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        retVal = origine.AddSeconds(jsdate).ToString("yyyy-MM-dd  HH:mm:ss");
      }
      catch { }
      return retVal;
    }

    public virtual void AddSummaryRow(IWorksheet ws, int r, int c, string col1, string col2, string col3 = "", string col4 = "", string col5 = "", string col6 = "")
    {
      // Each value is prefixed with an apostrophe so the cell keeps it as text. Empty values are
      // skipped, but the column still advances so the later values stay in their positions.
      if (!String.IsNullOrEmpty(col1)) { ws.Cells[r, c].Value = "'" + col1; } c++;
      if (!String.IsNullOrEmpty(col2)) { ws.Cells[r, c].Value = "'" + col2; } c++;
      if (!String.IsNullOrEmpty(col3)) { ws.Cells[r, c].Value = "'" + col3; } c++;
      if (!String.IsNullOrEmpty(col4)) { ws.Cells[r, c].Value = "'" + col4; } c++;
      if (!String.IsNullOrEmpty(col5)) { ws.Cells[r, c].Value = "'" + col5; } c++;
      if (!String.IsNullOrEmpty(col6)) { ws.Cells[r, c].Value = "'" + col6; }
    }

  }
}
