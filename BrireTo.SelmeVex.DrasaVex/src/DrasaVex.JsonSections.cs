/*
 * Writes report sections into a SpreadsheetGear worksheet from a JSON object whose values all sit
 * under OverallFile.overallData. Each Insert method takes the worksheet, the JObject, a row cursor
 * passed by ref and a start column. It writes rows through AddSummaryRow or AddSectionHeadingRow
 * and moves the cursor on, so sections called one after another stack without overlap.
 * InsertModOverallMeasurement calls InsertMeasurementTimes and then InsertCalibrationSection on
 * the same cursor. Which rows the weighting summary shows depends on the flag sets of SpartanRec.
 * Values are mostly copied as strings; where one is parsed, a comma becomes a dot before an
 * invariant-culture parse.
 */
using System;
using System.Dynamic;
using System.Reactive.Linq;
using System.Runtime.Versioning;
using CommunityToolkit.Mvvm.ComponentModel;
using DynamicData;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Legacy;
using Newtonsoft.Json.Linq;
using SGColor = SpreadsheetGear.Color;

namespace BrireTo.SelmeVex.DrasaVex
{
    public partial class DrasaVex : ObservableObject, IDrasaVex, IDisposable
    {
        /// <summary>
        /// Builds the overall summary block: a weighting heading row plus the
        /// Leq, peak, minimum and maximum levels with their times.
        /// Leaves <paramref name="r"/> on the next empty row.
        /// </summary>
        private void InsertAnyDataFromJson(SpreadsheetGear.IWorksheet ws, JObject json,
            ref int r, int c)
        {
            // a, ccell and zcell first hold the column captions, then each metric's A, C and Z
            // weighted values as the rows are built.
            string name = string.Empty;
            string a = "A", ccell = "C", zcell;
            // r0 marks the heading row, so the alignment, shading and border ranges at the end can
            // start there however many optional rows follow.
            int r0 = r;

            // zcell is assigned inside the call. The heading row has an empty label and the
            // captions A, C and Z, and it is bolded and centred across columns 0 to 5.
            AddSummaryRow(ws, r, c, name, a, ccell, zcell = "Z", "", "");
            ws.Cells[r, 0, r, 5].Font.Bold = true;
            ws.Cells[r, 0, r, 5].HorizontalAlignment = SpreadsheetGear.HAlign.Center;
            r++;

            name = "Lωeq";

            // Unlike the optional blocks below, these three lookups have no null-conditional, so
            // Leq values must be present; a missing key makes ToString throw.
            a = json["OverallFile"]["overallData"]["LAeq"].ToString();
            ccell = json["OverallFile"]["overallData"]["LCeq"].ToString();
            zcell = json["OverallFile"]["overallData"]["LZeq"].ToString();
            AddSummaryRow(ws, r, c, name, a, ccell, zcell, "", "");
            // The offsets match a zero-based start and a length: in "Lωeq", start 2 and length 2
            // mark "eq".
            CellSubscript(ws.Cells[r, c], 2, 2);
            r++;

            // A block is written when any one of the three weightings has its flag set. Values for
            // weightings that were not logged may be missing from the JSON, and the ?. then gives
            // null for that cell instead of throwing.
            if ((SpartanRec.TimeHistoryMetricFlags & TimeHistoryMetricFlags.LApk) != 0 ||
                (SpartanRec.TimeHistoryMetricFlags & TimeHistoryMetricFlags.LCpk) != 0 ||
                (SpartanRec.TimeHistoryMetricFlags & TimeHistoryMetricFlags.LZpk) != 0)
            {
                name = "Lωpk";
                string ta = json["OverallFile"]["overallData"]["TApk"]?.ToString();
                string tc = json["OverallFile"]["overallData"]["TCpk"]?.ToString();
                string tz = json["OverallFile"]["overallData"]["TZpk"]?.ToString();
                a = json["OverallFile"]["overallData"]["LApk"]?.ToString();
                ccell = json["OverallFile"]["overallData"]["LCpk"]?.ToString();
                zcell = json["OverallFile"]["overallData"]["LZpk"]?.ToString();
                AddSummaryRow(ws, r, c, name, a, ccell, zcell, "", "");
                CellSubscript(ws.Cells[r, c], 2, 2);
                r++;
                // Each optional metric takes two rows: the levels row with its label, then an
                // unlabelled row with the matching times in the same three columns.
                AddSummaryRow(ws, r, c, "", ta, tc, tz, "", "");
                r++;
            }

            // For the min and max metrics the A and C flags come from TimeHistoryMetricFlags, but
            // the Z flag comes from TimeHistoryMetricFlags_B2.
            if ((SpartanRec.TimeHistoryMetricFlags & TimeHistoryMetricFlags.LASmin) != 0 ||
                (SpartanRec.TimeHistoryMetricFlags & TimeHistoryMetricFlags.LCSmin) != 0 ||
                (SpartanRec.TimeHistoryMetricFlags_B2 & TimeHistoryMetricFlags_B2.LZSmin) != 0)
            {
                name = "LωSmin";
                string ta = json["OverallFile"]["overallData"]["TASmin"]?.ToString();
                string tc = json["OverallFile"]["overallData"]["TCSmin"]?.ToString();
                string tz = json["OverallFile"]["overallData"]["TZSmin"]?.ToString();
                a = json["OverallFile"]["overallData"]["LASmin"]?.ToString();
                ccell = json["OverallFile"]["overallData"]["LCSmin"]?.ToString();
                zcell = json["OverallFile"]["overallData"]["LZSmin"]?.ToString();
                AddSummaryRow(ws, r, c, name, a, ccell, zcell, "", "");
                // Start 3 and length 3 cover "min" in "LωSmin" (L, ω, S at 0 to 2), so only the
                // suffix after the time weighting letter is subscripted.
                CellSubscript(ws.Cells[r, c], 3, 3);
                r++;
                AddSummaryRow(ws, r, c, "", ta, tc, tz, "", "");
                r++;
            }

            if ((SpartanRec.TimeHistoryMetricFlags & TimeHistoryMetricFlags.LASmax) != 0 ||
                (SpartanRec.TimeHistoryMetricFlags & TimeHistoryMetricFlags.LCSmax) != 0 ||
                (SpartanRec.TimeHistoryMetricFlags_B2 & TimeHistoryMetricFlags_B2.LZSmax) != 0)
            {
                name = "LωSmax";
                string ta = json["OverallFile"]["overallData"]["TASmax"]?.ToString();
                string tc = json["OverallFile"]["overallData"]["TCSmax"]?.ToString();
                string tz = json["OverallFile"]["overallData"]["TZSmax"]?.ToString();
                a = json["OverallFile"]["overallData"]["LASmax"]?.ToString();
                ccell = json["OverallFile"]["overallData"]["LCSmax"]?.ToString();
                zcell = json["OverallFile"]["overallData"]["LZSmax"]?.ToString();
                AddSummaryRow(ws, r, c, name, a, ccell, zcell, "", "");
                CellSubscript(ws.Cells[r, c], 3, 3);
                r++;
                AddSummaryRow(ws, r, c, "", ta, tc, tz, "", "");
                r++;
            }

            if ((SpartanRec.TimeHistoryMetricFlags & TimeHistoryMetricFlags.LAFmin) != 0 ||
                (SpartanRec.TimeHistoryMetricFlags & TimeHistoryMetricFlags.LCFmin) != 0 ||
                (SpartanRec.TimeHistoryMetricFlags_B2 & TimeHistoryMetricFlags_B2.LZFmin) != 0)
            {
                name = "LωFmin";
                string ta = json["OverallFile"]["overallData"]["TAFmin"]?.ToString();
                string tc = json["OverallFile"]["overallData"]["TCFmin"]?.ToString();
                string tz = json["OverallFile"]["overallData"]["TZFmin"]?.ToString();
                a = json["OverallFile"]["overallData"]["LAFmin"]?.ToString();
                ccell = json["OverallFile"]["overallData"]["LCFmin"]?.ToString();
                zcell = json["OverallFile"]["overallData"]["LZFmin"]?.ToString();
                AddSummaryRow(ws, r, c, name, a, ccell, zcell, "", "");
                CellSubscript(ws.Cells[r, c], 3, 3);
                r++;
                AddSummaryRow(ws, r, c, "", ta, tc, tz, "", "");
                r++;
            }

            if ((SpartanRec.TimeHistoryMetricFlags & TimeHistoryMetricFlags.LAFmax) != 0 ||
                (SpartanRec.TimeHistoryMetricFlags & TimeHistoryMetricFlags.LCFmax) != 0 ||
                (SpartanRec.TimeHistoryMetricFlags_B2 & TimeHistoryMetricFlags_B2.LZFmax) != 0)
            {
                name = "LωFmax";
                string ta = json["OverallFile"]["overallData"]["TAFmax"]?.ToString();
                string tc = json["OverallFile"]["overallData"]["TCFmax"]?.ToString();
                string tz = json["OverallFile"]["overallData"]["TZFmax"]?.ToString();
                a = json["OverallFile"]["overallData"]["LAFmax"]?.ToString();
                ccell = json["OverallFile"]["overallData"]["LCFmax"]?.ToString();
                zcell = json["OverallFile"]["overallData"]["LZFmax"]?.ToString();
                AddSummaryRow(ws, r, c, name, a, ccell, zcell, "", "");
                CellSubscript(ws.Cells[r, c], 3, 3);
                r++;
                AddSummaryRow(ws, r, c, "", ta, tc, tz, "", "");
                r++;
            }

            if ((SpartanRec.TimeHistoryMetricFlags & TimeHistoryMetricFlags.LAImin) != 0 ||
                (SpartanRec.TimeHistoryMetricFlags & TimeHistoryMetricFlags.LCImin) != 0 ||
                (SpartanRec.TimeHistoryMetricFlags_B2 & TimeHistoryMetricFlags_B2.LZImin) != 0)
            {
                name = "LωImin";
                string ta = json["OverallFile"]["overallData"]["TAImin"]?.ToString();
                string tc = json["OverallFile"]["overallData"]["TCImin"]?.ToString();
                string tz = json["OverallFile"]["overallData"]["TZImin"]?.ToString();
                a = json["OverallFile"]["overallData"]["LAImin"]?.ToString();
                ccell = json["OverallFile"]["overallData"]["LCImin"]?.ToString();
                zcell = json["OverallFile"]["overallData"]["LZImin"]?.ToString();
                AddSummaryRow(ws, r, c, name, a, ccell, zcell, "", "");
                CellSubscript(ws.Cells[r, c], 3, 3);
                r++;
                AddSummaryRow(ws, r, c, "", ta, tc, tz, "", "");
                r++;
            }

            // This block, unlike the others, does not advance r after its time row. The closing
            // formatting ranges therefore end on that row when it is written.
            if ((SpartanRec.TimeHistoryMetricFlags & TimeHistoryMetricFlags.LAImax) != 0 ||
                (SpartanRec.TimeHistoryMetricFlags & TimeHistoryMetricFlags.LCImax) != 0 ||
                (SpartanRec.TimeHistoryMetricFlags_B2 & TimeHistoryMetricFlags_B2.LZImax) != 0)
            {
                name = "LωImax";
                string ta = json["OverallFile"]["overallData"]["TAImax"]?.ToString();
                string tc = json["OverallFile"]["overallData"]["TCImax"]?.ToString();
                string tz = json["OverallFile"]["overallData"]["TZImax"]?.ToString();
                a = json["OverallFile"]["overallData"]["LAImax"]?.ToString();
                ccell = json["OverallFile"]["overallData"]["LCImax"]?.ToString();
                zcell = json["OverallFile"]["overallData"]["LZImax"]?.ToString();
                AddSummaryRow(ws, r, c, name, a, ccell, zcell, "", "");
                CellSubscript(ws.Cells[r, c], 3, 3);
                r++;
                AddSummaryRow(ws, r, c, "", ta, tc, tz, "", "");
            }

            // The heading row and the Leq row (r0 and r0 + 1) are centred; the rows from r0 + 2
            // down to r are right-aligned in columns 1 to 3.
            ws.Cells[r0, 1, r0 + 1, 5].HorizontalAlignment = SpreadsheetGear.HAlign.Center;
            ws.Cells[r0 + 2, 1, r, 3].HorizontalAlignment = SpreadsheetGear.HAlign.Right;
            // Columns 1, 2 and 3 each get one entry of _weightShadings, taken in index order 0, 1,
            // 2, to match the A, C, Z caption order. The double border with a fixed ARGB colour
            // spans the same block.
            ws.Cells[r0, 1, r, 1].Interior.Color = _weightShadings[0];
            ws.Cells[r0, 2, r, 2].Interior.Color = _weightShadings[1];
            ws.Cells[r0, 3, r, 3].Interior.Color = _weightShadings[2];
            ws.Cells[r0, 1, r, 3].Borders.LineStyle = SpreadsheetGear.LineStyle.Double;
            ws.Cells[r0, 1, r, 3].Borders.Color = SGColor.FromArgb(0x7FD0D7E5);
            r++;

            // This footnote row explains the ω used in the labels; it is set in grey italic 10
            // point in column 0 only.
            AddSummaryRow(ws, r, c, "w = " + Resources.GIDS_ωRepresentsfrequencyweighting, string.Empty, "", "", "", "");
            ws.Cells[r, 0, r, 0].Font.Color = SpreadsheetGear.Colors.Gray;
            ws.Cells[r, 0, r, 0].Font.Italic = true;
            ws.Cells[r, 0, r, 0].Font.Size = 10d;
            r++;
        }

        /// <summary>
        /// Builds the Overall Measurement block: measurement times, pre/post
        /// calibration, motion percentage, levels and the overload count.
        /// </summary>
        private void InsertModOverallMeasurement(SpreadsheetGear.IWorksheet ws, JObject json,
            ref int r, int c)
        {
            string a = string.Empty;
            string b = string.Empty;
            string name = Resources.GIDS_overallMeasurement;
            // The heading row spans from c to c + 4; the rows below fill in from the next row.
            AddSectionHeadingRow(ws, r, c, name, c + 4);
            r++;

            // Both helpers take r by ref and advance it, so the motion percentage row lands
            // directly under the calibration rows.
            InsertMeasurementTimes(ws, json, ref r, c);
            InsertCalibrationSection(ws, json, ref r, c);

            name = Resources.GIDS_motionPercentage;
            a = (string)json["OverallFile"]["overallData"]["MotionPerc"];
            // The motion value is rounded to one decimal place, and "%" is appended after
            // rounding.
            a = SetDecimalPlaces(a, 1);
            AddSummaryRow(ws, r, c, name, a + "%", "", "", "", "");
            r++;

            name = "LAeq";
            a = (string)json["OverallFile"]["overallData"]["LAeq"];
            AddSummaryRow(ws, r, c, name, a, "", "", "", "");
            // As in the weighting summary, start 2 and length 2 cover "eq" in "LAeq"; for "LASmax"
            // and "LAFmax" below, start 3 and length 3 cover "max".
            CellSubscript(ws.Cells[r, c], 2, 2);
            r++;

            name = "LASmax";
            a = (string)json["OverallFile"]["overallData"]["LASmax"];
            b = (string)json["OverallFile"]["overallData"]["TASmax"];
            // Rows with an event time put the time in the next value slot after the level.
            AddSummaryRow(ws, r, c, name, a, b, "", "", "");
            CellSubscript(ws.Cells[r, c], 3, 3);
            r++;

            name = "LAFmax";
            a = (string)json["OverallFile"]["overallData"]["LAFmax"];
            b = (string)json["OverallFile"]["overallData"]["TAFmax"];
            AddSummaryRow(ws, r, c, name, a, b, "", "", "");
            CellSubscript(ws.Cells[r, c], 3, 3);
            r++;

            name = "LCeq";
            a = (string)json["OverallFile"]["overallData"]["LCeq"];
            AddSummaryRow(ws, r, c, name, a, "", "", "", "");
            CellSubscript(ws.Cells[r, c], 2, 2);
            r++;

            name = "LCpk";
            a = (string)json["OverallFile"]["overallData"]["LCpk"];
            b = (string)json["OverallFile"]["overallData"]["TCpk"];
            AddSummaryRow(ws, r, c, name, a, b, "", "", "");
            CellSubscript(ws.Cells[r, c], 2, 2);
            r++;

            name = "LCeq - LAeq";
            // "LC-A" is a separate JSON value, not computed here from LCeq and LAeq. It is rounded
            // to one decimal and given a " dB" suffix.
            a = SetDecimalPlaces((string)json["OverallFile"]["overallData"]["LC-A"], 1) + " dB";
            AddSummaryRow(ws, r, c, name, a, "", "", "", "");
            CellSubscript(ws.Cells[r, c], 2, 2);
            // The label "LCeq - LAeq" needs two subscripts: start 2 covers the first "eq" and
            // start 9 covers the second, since "L" is at 7 and "A" at 8.
            CellSubscript(ws.Cells[r, c], 9, 2);
            r++;

            name = "LZpk";
            a = (string)json["OverallFile"]["overallData"]["LZpk"];
            b = (string)json["OverallFile"]["overallData"]["TZpk"];
            AddSummaryRow(ws, r, c, name, a, b, "", "", "");
            CellSubscript(ws.Cells[r, c], 2, 2);
            r++;

            name = Resources.GIDS_numObaOverloads;
            // The count may arrive as a decimal string such as "3,0". The comma becomes a dot,
            // giving "3.0", which parses to 3.0 under the invariant culture.
            var d = Convert.ToDouble(((string)json["OverallFile"]["overallData"]["OverloadCount"]).Replace(",", "."),
                System.Globalization.CultureInfo.InvariantCulture);
            // Convert.ToInt16 rounds a fraction to the nearest integer, with halves going to the
            // even one, so 2.5 gives 2. A value outside the Int16 range throws OverflowException.
            int ovl = Convert.ToInt16(d);
            a = $"{ovl}";
            AddSummaryRow(ws, r, c, name, a, "", "", "", "");
            CellSubscript(ws.Cells[r, c], 2, 2);
            r++;

            // The second increment leaves one blank row between this section and the next.
            r++;
        }

        private void InsertMeasurementTimes(SpreadsheetGear.IWorksheet ws, JObject json, ref int r, int c)
        {
            string name = string.Empty;
            string a = string.Empty;
            // r0 keeps the first time row for the alignment range below.
            int r0 = r;

            name = Resources.GIDS_startTime;
            a = (string)json["OverallFile"]["overallData"]["StartTime"];
            AddSummaryRow(ws, r, c, name, a, "", "", "", "");
            r++;

            name = Resources.GIDS_stopTime;
            // Stop and run times are passed straight through as the JSON strings, with no parsing
            // or formatting.
            AddSummaryRow(ws, r, c, name, (string)json["OverallFile"]["overallData"]["StopTime"], "", "", "", "");
            r++;

            name = Resources.GIDS_runTime;
            AddSummaryRow(ws, r, c, name, (string)json["OverallFile"]["overallData"]["RunTime"], "", "", "", "");
            r++;

            // Column 1 is right-aligned from the start-time row down to the row r now points at.
            ws.Cells[r0, 1, r, 1].HorizontalAlignment = SpreadsheetGear.HAlign.Right;
        }

        private void InsertCalibrationSection(SpreadsheetGear.IWorksheet ws, JObject json, ref int r, int c)
        {
            string name, a;
            string mv = string.Empty;

            name = Resources.GIDS_preCalibration;
            // The pre and post headings are rows with only a label. Their detail rows carry four
            // leading spaces so they read as indented under them.
            AddSummaryRow(ws, r, c, name, "", "", "", "", "");
            r++;

            name = "    " + Resources.GIDS_dateTime;
            a = (string)json["OverallFile"]["overallData"]["TPre-Calibration"];
            AddSummaryRow(ws, r, c, name, a, "", "", "", "");
            r++;

            name = "    " + Resources.GIDS_calibratorLevel;
            a = (string)json["OverallFile"]["overallData"]["Pre-CalibrationLevel"];
            string alt = "dB";
            // The calibrator level row puts the unit "dB" in the slot after the value.
            AddSummaryRow(ws, r, c, name, a, alt, "", "", "");
            r++;

            name = "    " + Resources.GIDS_meterSensitivity;
            a = (string)json["OverallFile"]["overallData"]["Pre-Sensitivity"];
            // The sensitivity in dB re 1 V/Pa is also shown in mV/Pa. A comma decimal separator is
            // turned into a dot before an invariant-culture parse. A null or unparsable value shows
            // "---" instead of throwing.
            mv = double.TryParse(a?.Replace(",", "."), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double dsens)
                ? dsens.SensitivityDbToMv().ToString("F2", System.Globalization.CultureInfo.InvariantCulture)
                : "---";
            alt = "dB re 1V/Pa";
            string units = "mV/Pa";
            // A sensitivity row fills four value slots: the dB value, its unit, the mV/Pa figure
            // and its unit.
            AddSummaryRow(ws, r, c, name, a, alt, mv, units, "");
            r++;

            name = Resources.GIDS_postCalibration;
            AddSummaryRow(ws, r, c, name, "", "", "", "", "");
            r++;

            name = "    " + Resources.GIDS_dateTime;
            a = (string)json["OverallFile"]["overallData"]["TPost-Calibration"];
            AddSummaryRow(ws, r, c, name, a, "", "", "", "");
            r++;

            name = "    " + Resources.GIDS_calibratorLevel;
            a = (string)json["OverallFile"]["overallData"]["Post-CalibrationLevel"];
            alt = "dB";
            AddSummaryRow(ws, r, c, name, a, alt, "", "", "");
            r++;

            name = "    " + Resources.GIDS_meterSensitivity;
            a = (string)json["OverallFile"]["overallData"]["Post-Sensitivity"];
            // Same conversion as the pre-calibration sensitivity; a null or unparsable post value
            // shows "---".
            mv = double.TryParse(a?.Replace(",", "."), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var dpost)
                ? dpost.SensitivityDbToMv().ToString("F2", System.Globalization.CultureInfo.InvariantCulture)
                : "---";
            alt = "dB re 1V/Pa";
            units = "mV/Pa";
            AddSummaryRow(ws, r, c, name, a, alt, mv, units, "");
            r++;

            name = "    " + Resources.GIDS_sensitivityDelta;
            // The delta value is shown as read, in dB re 1 V/Pa, next to its mV/Pa equivalent.
            a = (string)json["OverallFile"]["overallData"]["Post-CalibrationDelta"];
            // The delta in mV/Pa is the post sensitivity in mV/Pa minus the sensitivity that lies
            // the dB delta below it.
            mv = double.TryParse(a?.Replace(",", "."), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var ddelta) &&
                 double.TryParse(((string)json["OverallFile"]["overallData"]["Post-Sensitivity"])?.Replace(",", "."),
                    System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var dref)
                ? (dref.SensitivityDbToMv() - (dref - ddelta).SensitivityDbToMv()).ToString("F2", System.Globalization.CultureInfo.InvariantCulture)
                : "---";
            alt = "dB re 1V/Pa";
            units = "mV/Pa";
            AddSummaryRow(ws, r, c, name, a, alt, mv, units, "");
            r++;
        }

        private void InsertExposure(SpreadsheetGear.IWorksheet ws, JObject json,
            string weighting, ref int r, int c)
        {
            string a = string.Empty;
            // Labels are drawn at the default size, and the characters picked out below are set to
            // this smaller size.
            const int fontSize = 9;

            string name = Resources.GIDS_exposure;
            AddSectionHeadingRow(ws, r, c, name, c + 4);
            r++;

            // r0 keeps the first value row, below the section heading, for the bold range at the
            // end.
            int r0 = r; // first row of the section, bolded below

            // The label is "SEL" followed by the weighting string.
            name = "SEL" + weighting;
            a = (string)json["OverallFile"]["overallData"]["SEL"];
            AddSummaryRow(ws, r, c, name, a, "", "", "", "");
            // GetCharacters takes a zero-based start and a length. With a one-letter weighting,
            // start 3 and length 1 pick out that letter in "SELA".
            ws.Cells[r, c].GetCharacters(3, 1).Font.Size = fontSize;
            r++;

            name = "E" + weighting + " (Pa²s)";
            a = (string)json["OverallFile"]["overallData"]["E (Pa2s)"];
            AddSummaryRow(ws, r, c, name, a, "", "", "", "");
            // In "EA (Pa²s)" start 1 and length 1 shrink only the weighting letter.
            ws.Cells[r, c].GetCharacters(1, 1).Font.Size = fontSize;
            r++;

            name = "E" + weighting + ",8 h (Pa²s)";
            a = (string)json["OverallFile"]["overallData"]["E8 (Pa2s)"];
            AddSummaryRow(ws, r, c, name, a, "", "", "", "");
            // In "EA,8 h (Pa²s)" start 1 and length 5 cover "A,8 h", the weighting letter together
            // with the reference duration.
            ws.Cells[r, c].GetCharacters(1, 5).Font.Size = fontSize;
            r++;

            name = "E" + weighting + ",40 h (Pa²s)";
            a = (string)json["OverallFile"]["overallData"]["E40 (Pa2s)"];
            AddSummaryRow(ws, r, c, name, a, "", "", "", "");
            // For the 40 h label the run needs one more character, "A,40 h", so the length is 6.
            ws.Cells[r, c].GetCharacters(1, 6).Font.Size = fontSize;
            r++;

            name = "E" + weighting + " (Pa²h)";
            a = (string)json["OverallFile"]["overallData"]["E (Pa2h)"];
            AddSummaryRow(ws, r, c, name, a, "", "", "", "");
            // The Pa²h rows repeat the Pa²s pattern with the hour-based JSON keys.
            ws.Cells[r, c].GetCharacters(1, 1).Font.Size = fontSize;
            r++;

            name = "E" + weighting + ",8 h (Pa²h)";
            a = (string)json["OverallFile"]["overallData"]["E8 (Pa2h)"];
            AddSummaryRow(ws, r, c, name, a, "", "", "", "");
            ws.Cells[r, c].GetCharacters(1, 5).Font.Size = fontSize;
            r++;

            name = "E" + weighting + ",40 h (Pa²h)";
            a = (string)json["OverallFile"]["overallData"]["E40 (Pa2h)"];
            AddSummaryRow(ws, r, c, name, a, "", "", "", "");
            // The last row does not advance r before formatting, so the bold range ends on this
            // row.
            ws.Cells[r, c].GetCharacters(1, 6).Font.Size = fontSize;

            // Column 0 labels are bolded from the first value row through the last one. The
            // section heading is left out because r0 was taken after it.
            ws.Cells[r0, 0, r, 0].Font.Bold = true;
            // The final increment leaves r on the row after the last exposure value.
            r++;
        }

        private void InsertStatsSection(SpreadsheetGear.IWorksheet ws, SpartanRecord rec,
            JObject json, ref int r, int c)
        {
        }
    }
}
