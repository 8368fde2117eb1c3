/*
 * Writes the measurement-results block of a sound level meter record into a worksheet and returns
 * the row after it. The one method moves down the sheet with a single row counter `r`: it writes
 * the section heading at `r`, and each later row first pre-increments `r`. Values come from the
 * inherited `Record`. Labels come from `SlmLegacy.MakeLWeightDetectorString`, and the class's
 * `CellSubscript` helper formats their subscripts. Some groups of rows appear only when bits in
 * `PurOptions` and other record fields allow them, so the number of rows written varies from
 * record to record.
 */
using ClosedXML.Excel;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.PrileNix.Base;
using BrireTo.SDK.PrileNix.Interface;
using BrireTo.SDK.MimeMex.Properties;
using System;
using System.Collections.Generic;
using static BrireTo.SDK.LorvaDex.Core.LDCore;
using static BrireTo.SDK.LorvaDex.Core.SlmConstants;

namespace BrireTo.SDK.PrileNix;

public partial class SlmXlsxExport : XlsxExportBase<ISlmRecord>, ISlmXlsxExport
{
    #region Public Methods

    /// <summary>
    /// Sections are written in a fixed order: broadband levels, peak/max/min, the optional metrics,
    /// exceedances, community noise, weighted levels, the per-weighting meter grid, then overloads.
    /// The caller should continue from the returned row, which has already skipped one blank spacer
    /// row after the last section.
    /// </summary>
    public virtual int AddMeasurementResultsSection(IXLWorksheet ws, int r, int c)
    {
        // These locals are reused by every section; `valString` holds the unit written beside each
        // value, so it must be reset whenever a section's unit changes.
        float valFloat = 0.0F;
        string titleString;
        string valString;
        string weightString;
        string s;
        int weightIndex;

        titleString = Resources.GIDS_results;
        AddSectionHeadingRow(ws, r, 1, titleString, SpartanConstants.SpreadsheetDefaultLastColumn);

        // Lwpk
        valString = "dB";
        // The RMS weighting index serves two purposes here: it picks the label and it indexes
        // `BroadbandUnderRangeRms`, so it must lie within that array's bounds.
        weightIndex = (int)Record.RmsWeightIndex;

        // Under Linear integration, -1 is passed in place of the detector index; any other
        // integration uses the record's detector index.
        int detectorNdx = Record.Integration == IntegrationMethod.Linear ? -1 : (int)Record.DetectorIndex;
        s = SlmLegacy.MakeLWeightDetectorString(weightIndex, detectorNdx, "eq");
        ws.Cell(++r, 1).SetValue(s);
        CellSubscript(ws.Cell(r, 1), 2, 0, 9);

        valFloat = Record.Leq;
        ws.Cell(r, 2).SetValue(valFloat);
        // Shades the value light gray when it falls between -99 and the under-range threshold of
        // the current RMS weighting.
        ws.Cell(r, 2).AddConditionalFormat().WhenBetween(-99, BroadbandUnderRangeRms[weightIndex]).Fill.SetBackgroundColor(XLColor.LightGray);
        ws.Cell(r, 3).SetValue(valString);

        // LwpE
        s = SlmLegacy.MakeLWeightDetectorString(weightIndex, detectorNdx, "E");
        ws.Cell(++r, 1).SetValue(s);
        valFloat = Record.GetSEL();
        ws.Cell(r, 2).SetValue(valFloat);
        ws.Cell(r, 3).SetValue(valString);

        //LwpE0
        s = SlmLegacy.MakeLWeightDetectorString(weightIndex, detectorNdx, "", "E{0}{1}");
        // `fmt` and `valString` go to `GetPaHrMagnitude` by ref, so it can adjust them together
        // with the scaled value. The unit cell shows whatever `valString` comes back.
        var fmt = "{0:F3}";
        ws.Cell(++r, 1).SetValue(s);
        valFloat = Record.GetSE(0);

        // correct the psa units
        valFloat = Record.GetPaHrMagnitude(valFloat, ref fmt, ref valString);
        ws.Cell(r, 2).SetValue(valFloat);
        ws.Cell(r, 2).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.Psa, false);
        ws.Cell(r, 3).SetValue(valString);

        // Bit 64 of `PurOptions` adds two more rows, for `GetSE(8)` and `GetSE(40)`, labelled by
        // appending "8" and "40" to the same label. Each call starts from the `fmt` and
        // `valString` that the previous call left.
        if ((((ILDRecord)Record).PurOptions & 64u) > 0)
        {
            ws.Cell(++r, 1).SetValue(s + "8");
            valFloat = Record.GetSE(8);
            valFloat = Record.GetPaHrMagnitude(valFloat, ref fmt, ref valString);
            ws.Cell(r, 2).SetValue(valFloat);
            ws.Cell(r, 2).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.Psa, false);
            ws.Cell(r, 3).SetValue(valString);

            ws.Cell(++r, 1).SetValue(s + "40");
            valFloat = Record.GetSE(40);
            valFloat = Record.GetPaHrMagnitude(valFloat, ref fmt, ref valString);
            ws.Cell(r, 2).SetValue(valFloat);
            ws.Cell(r, 2).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.Psa, false);
            ws.Cell(r, 3).SetValue(valString);
        }


        // Peak, Max, Min
        valString = "dB";
        // The peak weighting is read separately from the RMS weighting; it labels the peak row
        // here and the peak exceedance rows below.
        int peakWeightIndex = (int)Record.PeakWeightIndex;
        //   Peak
        s = SlmLegacy.MakeLWeightDetectorString(peakWeightIndex, -1, "pk (max)");
        ws.Cell(++r, 1).SetValue(s);
        CellSubscript(ws.Cell(r, 1), 2, 0, 9);

        // Event times are stored as seconds after `Epoch`, so a `PeakMaxTime` of 90 is written as
        // `Epoch` plus one minute thirty seconds. Peak, max and min rows put the time in column 2,
        // the level in column 3 and the unit in column 4.
        var dtm = Epoch.AddSeconds(Record.PeakMaxTime);
        ws.Cell(r, 2).SetValue(dtm);
        ws.Cell(r, 2).Style.DateFormat.Format = PreferredDateTimeFormat;

        valFloat = Record.Peak;
        // Any value below `InvalidVal` is written as `InvalidVal` itself, so the sheet never shows
        // a lower number. The same clamp is repeated for most of the values that follow.
        if (valFloat < InvalidVal) valFloat = InvalidVal;
        ws.Cell(r, 3).SetValue(valFloat);
        ws.Cell(r, 4).SetValue(valString);

        //   Max, Min
        int startRow = r;
        // Unlike `detectorNdx`, this index is the record's detector even under Linear integration;
        // it labels the max/min rows and the SPL exceedance rows.
        int detNdx1 = (int)Record.DetectorIndex;
        s = SlmLegacy.MakeLWeightDetectorString(weightIndex, detNdx1, "max");
        ws.Cell(++r, 1).SetValue(s);
        CellSubscript(ws.Cell(r, 1), 3, 0, 9);
        dtm = Epoch.AddSeconds(Record.MaxTime);
        ws.Cell(r, 2).SetValue(dtm);
        ws.Cell(r, 2).Style.DateFormat.Format = PreferredDateTimeFormat;

        valFloat = Record.Max;
        if (valFloat < InvalidVal) valFloat = InvalidVal;
        ws.Cell(r, 3).SetValue(valFloat);
        ws.Cell(r, 4).SetValue(valString);

        s = SlmLegacy.MakeLWeightDetectorString(weightIndex, detNdx1, "min");
        ws.Cell(++r, 1).SetValue(s);
        CellSubscript(ws.Cell(r, 1), 3, 0, 9);
        dtm = Epoch.AddSeconds(Record.MinTime);
        ws.Cell(r, 2).SetValue(dtm);
        ws.Cell(r, 2).Style.DateFormat.Format = PreferredDateTimeFormat;

        valFloat = Record.Min;
        if (valFloat < InvalidVal) valFloat = InvalidVal;
        ws.Cell(r, 3).SetValue(valFloat);
        ws.Cell(r, 4).SetValue(valString);
        // Formats all three levels with three decimals, aligns them right, and shades them by the
        // RMS weighting's under-range threshold.
        ws.Range(startRow, 3, r, 3).Style.NumberFormat.SetFormat(LDCore.GetExcelFormatString(FormatType.F3, false)).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
        ws.Range(startRow, 3, r, 3).AddConditionalFormat().WhenBetween(-99, BroadbandUnderRangeRms[weightIndex]).Fill.SetBackgroundColor(XLColor.LightGray);

        ws.Range(startRow, 4, r, 4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

        // SEA
        s = "SEA";

        ws.Cell(++r, 1).SetValue(s);
        valFloat = Record.SEA;
        if (valFloat < InvalidVal) valFloat = InvalidVal;
        ws.Cell(r, 2).SetValue(valFloat);
        ws.Cell(r, 3).SetValue(valString);

        // The extra metric row appears only when `TaktMetricEnable` is positive and
        // `SlmLegacy.IsValid` accepts `LTm5`.
        if (Record.TaktMetricEnable > 0) // This is ON
        {
            if (SlmLegacy.IsValid(Record.LTm5))
            {
                ws.Cell(++r, 1).SetValue("LAFTM5");
                valFloat = Record.LTm5;
                if (valFloat < InvalidVal) valFloat = InvalidVal;
                ws.Cell(r, 2).SetValue(valFloat);
                ws.Cell(r, 3).SetValue(valString);
            }
        }

        // All four conditions must hold: bits 262144 and 2 of `PurOptions`, a positive full-octave
        // `bandWidth`, and A weighting for the octave bands.
        if ((((ILDRecord)Record).PurOptions & 262144u) > 0 &&
            (((ILDRecord)Record).PurOptions & 2u) > 0
            && Record.FullOctaveSpectra.bandWidth > 0
            && Record.ObaWeightIndex == WeightingNdx.A)
        {
            float[] octaveData = new float[FullOctaveBins];

            // reduce the hi-res 1/3rd octave data to full octave data
            for (int ii = 0, jj = 1; ii < FullOctaveBins && jj < ThirdOctaveBins; ii++, jj += 3)
                octaveData[ii] = Record.FullOctaveSpectra.overallSpectra[jj];

            ws.Cell(++r, 1).SetValue(Resources.GIDS_correctedDba);

            valFloat = Record.CalcTonality(octaveData);
            if (valFloat < InvalidVal) valFloat = InvalidVal;
            ws.Cell(r, 2).SetValue(valFloat);
            // The unit changes to dBA for this row only; the exceedance section then sets it to
            // seconds.
            valString = "dBA";
            ws.Cell(r, 3).SetValue(valString);
        }
        // Leaves one blank row before the exceedance table.
        r++;

        // Exceedances
        valString = "s";
        // The label has no suffix and is formatted as "{0} > {1:F1} dB", so a trigger of 90 gives
        // the label followed by " > 90.0 dB".
        s = SlmLegacy.MakeLWeightDetectorString(weightIndex, detNdx1, "");
        // Header row for the table: counts go in column 2, and durations in a merged, centred pair
        // of columns 3–4.
        ws.Cell(++r, 2).SetValue(Resources.GIDS_exceedanceCounts);
        ws.Cell(r, 3).SetValue(Resources.GIDS_Duration);
        ws.Range(r, 3, r, 4).Merge().Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        ws.Range(r, 2, r, 4).Style.Font.Bold = true;

        string formatStr = "{0} > {1:F1} dB";
        titleString = string.Format(formatStr, s, Record.SplTrig1);
        ws.Cell(++r, 1).SetValue(titleString);
        ws.Cell(r, 2).SetValue(Record.Trig1Count);
        ws.Cell(r, 3).SetValue(Record.Trig1Duration);
        ws.Cell(r, 4).SetValue(valString);
        // `startRow` is set at the first trigger row, so the count and alignment formats below
        // cover all five trigger rows.
        startRow = r;
        titleString = string.Format(formatStr, s, Record.SplTrig2);
        ws.Cell(++r, 1).SetValue(titleString);
        ws.Cell(r, 2).SetValue(Record.Trig2Count);
        ws.Cell(r, 3).SetValue(Record.Trig2Duration);
        ws.Cell(r, 4).SetValue(valString);

        // Peak exceedance labels use the peak weighting with no detector and the suffix "pk".
        s = SlmLegacy.MakeLWeightDetectorString(peakWeightIndex, -1, "pk");
        titleString = string.Format(formatStr, s, Record.PeakTrig1);
        ws.Cell(++r, 1).SetValue(titleString);
        CellSubscript(ws.Cell(r, 1), 2, 2, 9);
        ws.Cell(r, 2).SetValue(Record.Peak1Count);
        ws.Cell(r, 3).SetValue(Record.Peak1Duration);
        ws.Cell(r, 4).SetValue(valString);
        titleString = string.Format(formatStr, s, Record.PeakTrig2);
        ws.Cell(++r, 1).SetValue(titleString);
        CellSubscript(ws.Cell(r, 1), 2, 2, 9);
        ws.Cell(r, 2).SetValue(Record.Peak2Count);
        ws.Cell(r, 3).SetValue(Record.Peak2Duration);
        ws.Cell(r, 4).SetValue(valString);
        titleString = string.Format(formatStr, s, Record.PeakTrig3);
        ws.Cell(++r, 1).SetValue(titleString);
        CellSubscript(ws.Cell(r, 1), 2, 2, 9);
        ws.Cell(r, 2).SetValue(Record.Peak3Count);
        ws.Cell(r, 3).SetValue(Record.Peak3Duration);
        ws.Cell(r, 4).SetValue(valString);

        // Counts are shown as whole numbers, counts and durations align right, and units align
        // left.
        ws.Range(startRow, 2, r, 2).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F0, false);
        ws.Range(startRow, 2, r, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
        ws.Range(startRow, 4, r, 4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

        // Community Noise
        r++;
        // Bit 1024 of `PurOptions` adds a heading row and one data row from the two builder
        // methods, both inserted from column 2, with "dB" in column 9.
        if ((((ILDRecord)Record).PurOptions & 1024u) > 0)
        {
            ws.Cell(++r, 1).SetValue(Resources.GIDS_communityNoise);
            IList<string[]> colHeadings = BuildCommunityNoiseHeadings();
            ws.Cell(r, 2).InsertData(colHeadings).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
            ws.Row(r).Style.Font.Bold = true;
            ws.Range(r, 3, r, 8).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            IList<float[]> communityNoiseData = BuildCommunityNoiseDataList();
            ws.Cell(++r, 2).InsertData(communityNoiseData);
            ws.Cell(r, 9).SetValue("dB");

            ws.Range(r, 2, r, 7).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            // Leaves a blank row after the community-noise block.
            r++;
        }

        // Weighted data
        valString = "dB";
        // Fixed weight indexes 1 and 0 are used here, each shaded by its own
        // `BroadbandUnderRangeRms` entry. The row labelled with index 1 shows `LCeq`, and the
        // label held in `Ceq` (index 0) pairs with `LAeq`.
        s = SlmLegacy.MakeLWeightDetectorString(1, detectorNdx, "eq");
        ws.Cell(++r, 1).SetValue(s);
        CellSubscript(ws.Cell(r, 1), 2, 0, 9);
        valFloat = Record.LCeq;
        if (valFloat < InvalidVal) valFloat = InvalidVal;
        ws.Cell(r, 2).SetValue(valFloat);
        ws.Cell(r, 2).AddConditionalFormat().WhenBetween(-99, BroadbandUnderRangeRms[1]).Fill.SetBackgroundColor(XLColor.LightGray);
        ws.Cell(r, 3).SetValue(valString);
        string Ceq = SlmLegacy.MakeLWeightDetectorString(0, detectorNdx, "eq");
        ws.Cell(++r, 1).SetValue(Ceq);
        CellSubscript(ws.Cell(r, 1), 2, 0, 9);
        valFloat = Record.LAeq;
        if (valFloat < InvalidVal) valFloat = InvalidVal;
        ws.Cell(r, 2).SetValue(valFloat);
        ws.Cell(r, 2).AddConditionalFormat().WhenBetween(-99, BroadbandUnderRangeRms[0]).Fill.SetBackgroundColor(XLColor.LightGray);
        ws.Cell(r, 3).SetValue(valString);
        // Difference row: `LCeq` 80 and `LAeq` 72 give 8, written with the two labels joined by "
        // - ".
        titleString = $"{s} - {Ceq}";
        ws.Cell(++r, 1).SetValue(titleString);
        CellSubscript(ws.Cell(r, 1), 2, 2, 9);
        CellSubscript(ws.Cell(r, 1), 9, 2, 9);
        valFloat = Record.LCeq - Record.LAeq;
        if (valFloat < InvalidVal) valFloat = InvalidVal;
        ws.Cell(r, 2).SetValue(valFloat);
        ws.Cell(r, 3).SetValue(valString);

        // The Ieq and eq labels pass -1 for the detector and use the current RMS weighting for
        // shading.
        string Ieq = SlmLegacy.MakeLWeightDetectorString(weightIndex, -1, "Ieq");
        ws.Cell(++r, 1).SetValue(Ieq);
        CellSubscript(ws.Cell(r, 1), 3, 0, 9);
        valFloat = Record.LwIeq;
        if (valFloat < InvalidVal) valFloat = InvalidVal;
        ws.Cell(r, 2).SetValue(valFloat);
        ws.Cell(r, 2).AddConditionalFormat().WhenBetween(-99, BroadbandUnderRangeRms[weightIndex]).Fill.SetBackgroundColor(XLColor.LightGray);
        ws.Cell(r, 3).SetValue(valString);
        string LwEq = SlmLegacy.MakeLWeightDetectorString(weightIndex, -1, "eq");
        ws.Cell(++r, 1).SetValue(LwEq);
        CellSubscript(ws.Cell(r, 1), 2, 0, 9);
        valFloat = Record.Lweq;
        if (valFloat < InvalidVal) valFloat = InvalidVal;
        ws.Cell(r, 2).SetValue(valFloat);
        ws.Cell(r, 2).AddConditionalFormat().WhenBetween(-99, BroadbandUnderRangeRms[weightIndex]).Fill.SetBackgroundColor(XLColor.LightGray);
        ws.Cell(r, 3).SetValue(valString);
        titleString = $"{Ieq} - {LwEq}";
        ws.Cell(++r, 1).SetValue(titleString);
        CellSubscript(ws.Cell(r, 1), 3, 2, 9);
        CellSubscript(ws.Cell(r, 1), 10, 2, 9);
        // Same pattern as above: `LwIeq` 75.5 minus `Lweq` 73 gives 2.5, clamped like the other
        // values.
        valFloat = Record.LwIeq - Record.Lweq;
        if (valFloat < InvalidVal) valFloat = InvalidVal;
        ws.Cell(r, 2).SetValue(valFloat);
        ws.Cell(r, 3).SetValue(valString);

        // Leaves a blank row before the meter grid.
        r++;

        // Level and Metric meters Section
        valFloat = 0.0F;
        valString = "dB";
        startRow = r;
        // Three merged header pairs, columns 2–3, 4–5 and 6–7, take the first three weighting
        // shades. The loop below fills one pair per weighting and steps the column by two.
        ws.Range(r, 2, r, 3).Merge().Style.Fill.SetBackgroundColor(WeightShadings[0]);
        ws.Range(r, 4, r, 5).Merge().Style.Fill.SetBackgroundColor(WeightShadings[1]);
        ws.Range(r, 6, r, 7).Merge().Style.Fill.SetBackgroundColor(WeightShadings[2]);
        int weightNdx = 0;
        weightIndex = 0;
        // `weightNdx` advances in step with `weightIndex`, so each pass uses the same index for
        // the name and the shade. It writes the weighting name, with a larger first character, and
        // a "dB / time stamp" sub-header on the row below.
        for (weightIndex = 0, c = 2; weightIndex < NumWeights; weightIndex += 1, c += 2)
        {
            ws.Cell(r, c).SetValue(SlmConstants.Weights[weightNdx]);
            ws.Cell(r, c).RichText.Substring(0, 1).FontSize = 12;
            ws.Cell(r, c).RichText.Bold = true;
            ws.Cell(r, c).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            ws.Cell(r + 1, c).SetValue("dB   ");
            ws.Cell(r + 1, c).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            ws.Cell(r + 1, c + 1).SetValue("   " + Resources.GIDS_timeStamp);
            ws.Cell(r + 1, c + 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            ws.Row(r + 1).Style.Font.FontSize = 11;
            ws.Row(r + 1).Style.Font.Bold = true;
            ws.Range(r + 1, c, r + 1, c + 1).Style.Fill.SetBackgroundColor(WeightShadings[weightNdx]);
            weightNdx++;
        }
        // Moves to the sub-header row. Each `InsertMeasAndMetric` call gets `r` by ref, with the
        // A, C and Z values and their times; the Leq row passes null times.
        r++;

        // Leq
        InsertMeasAndMetric(ws, ref r, "Leq"
                , Record.AnyData.a.linear.level, null
                , Record.AnyData.c.linear.level, null
                , Record.AnyData.z.linear.level, null
                );

        // LS(max)
        InsertMeasAndMetric(ws, ref r, "LS(max)"
                , Record.AnyData.a.slow.max, Record.AnyData.a.slow.tmax
                , Record.AnyData.c.slow.max, Record.AnyData.c.slow.tmax
                , Record.AnyData.z.slow.max, Record.AnyData.z.slow.tmax
                );

        // LF(max)
        InsertMeasAndMetric(ws, ref r, "LF(max)"
                , Record.AnyData.a.fast.max, Record.AnyData.a.fast.tmax
                , Record.AnyData.c.fast.max, Record.AnyData.c.fast.tmax
                , Record.AnyData.z.fast.max, Record.AnyData.z.fast.tmax
                );

        // LI(max)
        InsertMeasAndMetric(ws, ref r, "LI(max)"
                , Record.AnyData.a.impulse.max, Record.AnyData.a.impulse.tmax
                , Record.AnyData.c.impulse.max, Record.AnyData.c.impulse.tmax
                , Record.AnyData.z.impulse.max, Record.AnyData.z.impulse.tmax
                );

        // LS(min)
        InsertMeasAndMetric(ws, ref r, "LS(min)"
                , Record.AnyData.a.slow.min, Record.AnyData.a.slow.tmin
                , Record.AnyData.c.slow.min, Record.AnyData.c.slow.tmin
                , Record.AnyData.z.slow.min, Record.AnyData.z.slow.tmin
                );

        // LF(min)
        InsertMeasAndMetric(ws, ref r, "LF(min)"
                , Record.AnyData.a.fast.min, Record.AnyData.a.fast.tmin
                , Record.AnyData.c.fast.min, Record.AnyData.c.fast.tmin
                , Record.AnyData.z.fast.min, Record.AnyData.z.fast.tmin
                );

        // LI(min)
        InsertMeasAndMetric(ws, ref r, "LI(min)"
                , Record.AnyData.a.impulse.min, Record.AnyData.a.impulse.tmin
                , Record.AnyData.c.impulse.min, Record.AnyData.c.impulse.tmin
                , Record.AnyData.z.impulse.min, Record.AnyData.z.impulse.tmin
                );

        // LPk(max)
        InsertMeasAndMetric(ws, ref r, "Lpk(max)"
                , Record.AnyData.a.peak.max, Record.AnyData.a.peak.tmax
                , Record.AnyData.c.peak.max, Record.AnyData.c.peak.tmax
                , Record.AnyData.z.peak.max, Record.AnyData.z.peak.tmax
                );

        // Draws hair borders inside and around the grid from its header row through `r`, columns 2
        // to 7.
        ws.Range(startRow, 2, r, 7).Style.Border.InsideBorder = XLBorderStyleValues.Hair;
        ws.Range(startRow, 2, r, 7).Style.Border.InsideBorderColor = XLColor.FromArgb(0x7FD0D7E5);
        ws.Range(startRow, 2, r, 7).Style.Border.OutsideBorder = XLBorderStyleValues.Hair;
        ws.Range(startRow, 2, r, 7).Style.Border.OutsideBorderColor = XLColor.FromArgb(0x7FD0D7E5);
        // Leaves a blank row before the overload rows.
        r++;

        // Overloads Section
        valString = "s";
        ws.Cell(++r, 1).SetValue(Resources.GIDS_numOverloads);
        // Writes the overload count as a whole number, shown dark red with white text whenever it
        // is above zero.
        valFloat = (float)Record.OverLoads.count;
        ws.Cell(r, 2).SetValue(valFloat);
        ws.Cell(r, 2).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F0, false);

        ws.Cell(r, 2).AddConditionalFormat()
            .WhenGreaterThan(0)
            .Fill.SetBackgroundColor(XLColor.DarkRed)
            .Font.SetFontColor(XLColor.White);

        ws.Cell(++r, 1).SetValue(Resources.GIDS_overloadDuration);
        valFloat = Record.OverLoads.duration;
        ws.Cell(r, 2).SetValue(valFloat);
        ws.Cell(r, 3).SetValue(valString);

        // && binds tighter than ||, so the octave-band overload rows appear when bit 2 is set with
        // a positive full-octave bandwidth, or when bit 1 is set with a positive third-octave
        // bandwidth.
        if (((((ILDRecord)Record).PurOptions & 2u) > 0) && (Record.FullOctaveSpectra.bandWidth > 0) ||
            ((((ILDRecord)Record).PurOptions & 1u) > 0) && (Record.ThirdOctaveSpectra.bandWidth > 0))
        {
            ws.Cell(++r, 1).SetValue(Resources.GIDS_numObaOverloads);
            valFloat = (float)Record.OverLoads.OBAcount;
            ws.Cell(r, 2).SetValue(valFloat);
            ws.Cell(r, 2).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F0, false);

            ws.Cell(r, 2).AddConditionalFormat()
                .WhenGreaterThan(0)
                .Fill.SetBackgroundColor(XLColor.DarkRed)
                .Font.SetFontColor(XLColor.White);

            ws.Cell(++r, 1).SetValue(Resources.GIDS_obaOverloadDuration);
            valFloat = Record.OverLoads.OBAduration;
            ws.Cell(r, 2).SetValue(valFloat);
            ws.Cell(r, 3).SetValue(valString);
        }
        // Skips a trailing blank row so the next section starts one row further down.
        r++;

        return r;
    }

    #endregion Public Methods
}
