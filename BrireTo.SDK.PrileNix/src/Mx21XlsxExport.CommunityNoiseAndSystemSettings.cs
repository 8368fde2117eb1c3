/*
 * Writes the Mx21-specific report sections into a ClosedXML worksheet: community noise levels,
 * system settings, the chain of measurement settings sections and the four-column dosimeter
 * settings. Each Add…Section method takes the worksheet, a start row r and a column c, writes rows
 * downward and returns the next free row. Callers chain sections by passing that returned row into
 * the next call, as AddMeasurementSettingsSection does. All values are read from the shared
 * Record, and rows are written through the inherited AddSectionHeadingRow and AddSummaryRow
 * helpers. An exception inside a section ends that section early, and the row reached so far is
 * still returned.
 */
using System;
using System.Collections.Generic;
using System.Runtime;
using ClosedXML.Excel;
using ClosedXML.Excel.Drawings;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.PrileNix.Interface;
using BrireTo.SDK.MimeMex.Properties;

namespace BrireTo.SDK.PrileNix
{
	/// <summary>
	/// XLSX export for Mx21 instruments.  Inherits <see cref="SpartanXlsxExport"/> which provides
	/// the shared sections; this class adds the Mx21-specific sections.
	/// </summary>
	public partial class Mx21XlsxExport : SpartanXlsxExport, IMx21XlsxExport
	{
		// ─────────────────────────────────────────────────────────────────────────
		// Mx21-only: Community Noise
		// ─────────────────────────────────────────────────────────────────────────

		/// <summary>
		/// Writes the community noise (LDN / LDEN) heading row and data row.</summary>
		public override int AddCommunityNoiseSection(IXLWorksheet ws, int r, int c, string heading = "")
		{
			// When a heading is given, it gets its own row above the table and column c of the
			// header row stays empty. Without a heading, the label with "(dB)" is written into
			// column c of the header row itself.
			if (!string.IsNullOrEmpty(heading))
			{
				AddSectionHeadingRow(ws, r, c, heading);
				r++;
			}
			try
			{
				if (string.IsNullOrEmpty(heading))
				{
					ws.Cell(r, c).Value = $"{Resources.GIDS_communityNoise} (dB)";
				}
				var headings = BuildCommunityNoiseHeadings();
				// The list holds one string array, so it fills a single row starting one column
				// right of c. Its seven entries occupy columns c+1 to c+7, which is the span
				// styled below.
				ws.Cell(r, c + 1).InsertData(headings);
				var rngHead = ws.Row(r);
				// The text format and bold font apply to the whole worksheet row r, not only to
				// the seven heading cells.
				rngHead.Style.NumberFormat.NumberFormatId = 49; // @ format to emulate text
				rngHead.Style.Font.Bold = true;
				ws.Range(r, c + 1, r, c + 7).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
				r++;
				var data = BuildCommunityNoiseDataList();
				ws.Cell(r, c + 1).InsertData(data);
				ws.Range(r, c + 1, r, c + 7).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
				// Cells whose value is at or below the invalid marker plus a 0.05 margin are
				// greyed, so invalid entries stay visible but faded.
				ws.Range(r, c + 1, r, c + 7).AddConditionalFormat().WhenEqualOrLessThan(LDConstants.InvalidVal + 0.05f).Font.SetFontColor(XLColor.LightGray);
				r++;
			}
			catch (Exception ex)
			{
				// The exception string is not kept. The method still returns r as far as it
				// advanced, so the next section starts below whatever rows were already written.
				ex.ToFullExceptionString();
			}
			return r;
		}

		// Community Noise 2-row pattern: header row "LDN | LDay HH:MM-HH:MM | LNight HH:MM-HH:MM | LDEN ... |  ...", data row with 7 formatted values.
		protected IList<string[]> BuildCommunityNoiseHeadings()
		{
			var lines = new List<string[]>();
			// Seven slots are filled by fixed index below, so NumCommunityNoise must be at least
			// seven.
			var line = new string[SlmConstants.NumCommunityNoise];
			int days = 0;
			int hours = 0;
			int minutes = 0;
			float seconds = 0f;
			// The same days, hours, minutes and seconds variables are reused by ref for all three
			// conversions. Only hours and minutes are formatted, with two digits each, so days and
			// seconds are dropped from the labels.
			TaldeFen.SecondsToDDHHMMSS((float)Record.MeasSettings.DayTime, ref days, ref hours, ref minutes, ref seconds);
			var sDayStart = $"{hours:D2}:{minutes:D2}";
			TaldeFen.SecondsToDDHHMMSS((float)Record.MeasSettings.EveningTime, ref days, ref hours, ref minutes, ref seconds);
			var sEvenStart = $"{hours:D2}:{minutes:D2}";
			TaldeFen.SecondsToDDHHMMSS((float)Record.MeasSettings.NightTime, ref days, ref hours, ref minutes, ref seconds);
			var sNightStart = $"{hours:D2}:{minutes:D2}";

			int i = 0;
			line[i++] = "LDN";
			// LDN uses two periods. Day runs from day start to night start, and night wraps from
			// night start round to the next day start, so the evening start is not used here.
			line[i++] = $"LDay {sDayStart}-{sNightStart}";
			line[i++] = $"LNight {sNightStart}-{sDayStart}";
			line[i++] = "LDEN";
			// LDEN splits the same day into three periods by inserting the evening start between
			// day and night.
			line[i++] = $"LDay {sDayStart}-{sEvenStart}";
			line[i++] = $"LEvening {sEvenStart}-{sNightStart}";
			line[i++] = $"LNight {sNightStart}-{sDayStart}";
			lines.Add(line);
			return lines;
		}

		protected IList<string[]> BuildCommunityNoiseDataList()
		{
			var lines = new List<string[]>();
			var line = new string[SlmConstants.NumCommunityNoise];
			int i = 0;
			// The value order must match the heading order built above, column by column: LDN, its
			// day and night, then LDEN, its day, evening and night.
			line[i++] = Record.FormatValue(Record.GetLdn(), 1, 999);
			line[i++] = Record.FormatValue(Record.GetLdnDay(), 1, 999);
			line[i++] = Record.FormatValue(Record.GetLdnNight(), 1, 999);
			line[i++] = Record.FormatValue(Record.GetLden(), 1, 999);
			line[i++] = Record.FormatValue(Record.GetLdenDay(), 1, 999);
			line[i++] = Record.FormatValue(Record.GetLdenEve(), 1, 999);
			line[i++] = Record.FormatValue(Record.GetLdenNight(), 1, 999);
			lines.Add(line);
			return lines;
		}


	// ─────────────────────────────────────────────────────────────────────────
	// Mx21-only: System Settings
	// ─────────────────────────────────────────────────────────────────────────
	public override int AddSystemSettingsSection(IXLWorksheet ws, int r, int c)
	{
		string heading = Resources.GIDS_systemSettings;
		// The section heading always goes into column 1, whatever c is.
		AddSectionHeadingRow(ws, r, 1, heading);
		r++;
		try
		{
			int firstRow = r;
			// The returned value is discarded; the call runs before any of the fields below are
			// read.
			_ = Record.GetOverallDataJson();
			heading = Resources.GIDS_manufacturer;
			string strO = Record.Manufacturer ?? "";
			AddSummaryRow(ws, r, c, heading, strO);
			r++;
			heading = Resources.GIDS_hardwareVersion;
			strO = Record.HwVersion ?? "";
			AddSummaryRow(ws, r, c, heading, strO);
			r++;
			heading = Resources.GIDS_FIRMWARE_VERSION;
			strO = Record.FwVersion ?? "";
			AddSummaryRow(ws, r, c, heading, strO);
			r++;
			heading = Resources.GIDS_FIRMWARE_DATE;
			strO = TaldeFen.GetFormattedDateTime(Record.DeviceInfo.FWDate, "yyyy-MM-dd  HH:mm:ss");
			AddSummaryRow(ws, r, c, heading, strO);
			r++;
			// InsertG4VersionRow is followed by a single r++, so it is expected to write exactly
			// one row.
			InsertG4VersionRow(ws, r, c);
			r++;
			heading = Resources.GIDS_userDefinedName;
			strO = Record.SysSettings.UserDefinedName;
			AddSummaryRow(ws, r, c, heading, strO);
			r++;
			heading = Resources.GIDS_description;
			strO = Record.DeviceDesc;
			AddSummaryRow(ws, r, c, heading, strO);
			r++;
			heading = Resources.GIDS_Language;
			strO = $"{Record.SysSettings.Language}";
			AddSummaryRow(ws, r, c, heading, strO);
			r++;
			heading = Resources.GIDS_decimalCharacter;
			// Any DecimalChar value other than Decimal is shown as a comma.
			strO = Record.SysSettings.DecimalChar == DecimalFormat.Decimal ? Resources.GIDS_decimalPoint : Resources.GIDS_comma;
			AddSummaryRow(ws, r, c, heading, strO);
			r++;
			heading = Resources.GIDS_autoOffTime;
			// Only on/off is reported. Any value other than AUTO_OFF_NEVER counts as enabled, and
			// the actual timeout is not written.
			strO = Record.SysSettings.AutoOffTime != DosAutoOff_t.AUTO_OFF_NEVER ? Resources.GIDS_enabled ?? "" : Resources.GIDS_disabled ?? "";
			AddSummaryRow(ws, r, c, heading, strO);
			r++;
			var unitRight = "dB";
			heading = Resources.GIDS_overload;
			float floatO = Record.NFOverload;
			AddSummaryRow(ws, r, c, heading, floatO, unitRight);
			// Column 3 is an absolute column number, not derived from c, so this alignment matches
			// the unit cell only when c places it there.
			ws.Cell(r, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
			r++;
			heading = Resources.GIDS_dBReference ?? "";
			// Five decimals keep small reference pressures readable; for example, 0.00002 Pa
			// prints as "0.00002".
			strO = $"{Record.SysSettings.dBReference:0.00000}";
			AddSummaryRow(ws, r, c, heading, strO, "Pa");
			r++;
			heading = Resources.GIDS_CalibrationLevel ?? "";
			strO = $"{Record.SysSettings.CalLevel:0.00}";
			AddSummaryRow(ws, r, c, heading, strO, unitRight);
			ws.Cell(r, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
			r++;
			heading = Resources.GIDS_systemSensitivity ?? "";
			float sensitivity = Record.DeviceInfo.Sensitivity;
			// Converts dB re 1 V/Pa into mV/Pa: 10^(dB/20) gives V/Pa, and multiplying by 1000
			// gives mV. For example, -26 dB gives 10^-1.3 ≈ 0.0501 V/Pa, which prints as 50.12
			// mV/Pa.
			float derivedMV = (float)Math.Pow(10.0, sensitivity / 20.0f) * 1000.0f;
			AddSummaryRow(ws, r, c, heading, $"{sensitivity:0.00}", "dB re 1V/Pa", $"{derivedMV:0.00}", "mV/Pa", "", "", "", "", "", "");
			// In this row, the dB unit is left-aligned, the mV/Pa number is right-aligned and its
			// unit is left-aligned. All three use absolute columns 3, 4 and 5.
			ws.Cell(r, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
			ws.Cell(r, 4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
			ws.Cell(r, 5).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
			r++;
			heading = Resources.GIDS_nominalSensitivity ?? "";
			// Same conversion and layout as the row above, but the source is the microphone
			// sensitivity from SysSettings instead of DeviceInfo.
			sensitivity = Record.SysSettings.MicSensitivity;
			derivedMV = (float)Math.Pow(10.0, sensitivity / 20.0f) * 1000.0f;
			AddSummaryRow(ws, r, c, heading, $"{sensitivity:0.00}", "dB re 1V/Pa", $"{derivedMV:0.00}", "mV/Pa", "", "", "", "", "", "");
			ws.Cell(r, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
			ws.Cell(r, 4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
			ws.Cell(r, 5).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
			r++;
			heading = Resources.GIDS_microphone ?? "";
			strO = Record.SysSettings.MicModel;
			AddSummaryRow(ws, r, c, heading, strO);
			r++;
			heading = Resources.GIDS_micSerial ?? "";
			strO = Record.SysSettings.MicSerial;
			AddSummaryRow(ws, r, c, heading, strO);
			r++;
			heading = Resources.GIDS_microphoneCorrection ?? "";
			// CorrSelect is cast to RICorrections before it is turned into a display string.
			strO = ((RICorrections)Record.SysSettings.CorrSelect).GetDisplayString();
			AddSummaryRow(ws, r, c, heading, strO);
			r++;
			heading = Resources.GIDS_PreampType ?? "";
			strO = Record.PreampName;
			AddSummaryRow(ws, r, c, heading, strO);
			r++;
			// The heater row is written only for SoundExpertX21 meter types, so the number of rows
			// in this section depends on the meter type.
			if (Record.MeterType.IsSoundExpertX21())
			{
				heading = Resources.GIDS_PRM2105_HEATER;
				// " (N/A)" is appended unless PreampName is exactly "PRM2105"; the string
				// comparison is case-sensitive.
				strO = Record.SysSettings.PreampHeaterControl.GetLocalizedDisplayString() + (Record.PreampName == "PRM2105" ? "" : " (N/A)");
				AddSummaryRow(ws, r, c, heading, strO);
				r++;
			}
			heading = Resources.GIDS_preampSerialNumber ?? "";
			strO = Record.SysSettings.PreampSerial;
			AddSummaryRow(ws, r, c, heading, strO);
			r++;
			heading = Resources.GIDS_storeOnStop ?? "";
			// Only PROP_ON shows as enabled; every other value shows as disabled.
			strO = PropOnOff_t.PROP_ON != Record.SysSettings.AutoStoreEnable ? Resources.GIDS_disabled ?? "" : Resources.GIDS_enabled ?? "";
			AddSummaryRow(ws, r, c, heading, strO);
			r++;
			heading = Resources.GIDS_Backlight;
			strO = $"{Record.SysSettings.Backlight}%";
			AddSummaryRow(ws, r, c, heading, strO);
			r++;
			// The range runs from the first summary row through r, which is already one past the
			// last written row. Column 2 is right-aligned for all rows of this section.
			ws.Range(firstRow, 2, r, 2).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
		}
		catch (Exception ex)
		{
			ex.ToFullExceptionString();
		}
		return r;
	}

	// ─────────────────────────────────────────────────────────────────────────
	// Mx21-only: Measurement Settings
	// ─────────────────────────────────────────────────────────────────────────
	public override int AddMeasurementSettingsSection(IXLWorksheet ws, int r, int c)
	{
		// Each subsection returns its next free row, and the r++ after it leaves one blank row
		// before the next subsection. The call order fixes the sheet layout.
		r = AddDosimeterSettingsSection(ws, r, c);
		r++;
		r = AddOverallSettingsSection(ws, r, c);
		r++;
		r = AddExceedanceSettingsSection(ws, r, c);
		r++;
		r = AddSoundRecordSettingsSection(ws, r, c);
		r++;
		r = AddTimerSettingsSection(ws, r, c);
		r++;
		r = AddLnSettingsSection(ws, r, c);
		r++;
		r = AddCommunityNoiseSettingsSection(ws, r, c);
		r++;
		r = AddMarkersSettingsSection(ws, r, c);
		r++;
		return r;
	}

	// ─────────────────────────────────────────────────────────────────────────
	// Mx21-only: Dosimeter Settings (4-column Dose 1/Dose 2/Dose 3/Dose 4)
	// ─────────────────────────────────────────────────────────────────────────
	public override int AddDosimeterSettingsSection(IXLWorksheet ws, int r, int c)
	{
		try
		{
			string heading = Resources.GIDS_DosimeterSettings;
			// As in the system settings section, the heading is placed in column 1 regardless of
			// c.
			AddSectionHeadingRow(ws, r, 1, heading);
			r++;
			heading = Resources.GIDS_virtualDosimeters;
			// Each dosimeter number is padded with leading spaces to a width of 50 characters
			// before being bolded as the column header.
			string s1 = "1".PadLeft(50);
			string s2 = "2".PadLeft(50);
			string s3 = "3".PadLeft(50);
			string s4 = "4".PadLeft(50);
			AddSummaryRow(ws, r, c, heading, s1, s2, s3, s4);
			ws.Range(r, 2, r, 5).Cells().Style.Font.Bold = true;
			r++;
			heading = Resources.GIDS_enable;
			// DoseCriteria is read at indexes 0 to 3, so it must hold at least four entries.
			// Otherwise the exception lands in the catch below, and the rows written so far stay
			// in the sheet.
			s1 = Record.DoseCriteria[0].Enabled ? Resources.GIDS_enabled : Resources.GIDS_disabled;
			s2 = Record.DoseCriteria[1].Enabled ? Resources.GIDS_enabled : Resources.GIDS_disabled;
			s3 = Record.DoseCriteria[2].Enabled ? Resources.GIDS_enabled : Resources.GIDS_disabled;
			s4 = Record.DoseCriteria[3].Enabled ? Resources.GIDS_enabled : Resources.GIDS_disabled;
			AddSummaryRow(ws, r, c, heading, s1, s2, s3, s4);
			r++;
			heading = Resources.GIDS_mode;
			s1 = Record.DoseCriteria[0].Mode.GetDisplayString() ?? "";
			s2 = Record.DoseCriteria[1].Mode.GetDisplayString() ?? "";
			s3 = Record.DoseCriteria[2].Mode.GetDisplayString() ?? "";
			s4 = Record.DoseCriteria[3].Mode.GetDisplayString() ?? "";
			AddSummaryRow(ws, r, c, heading, s1, s2, s3, s4);
			r++;
			heading = Resources.GIDS_title;
			s1 = Record.DoseCriteria[0].Title ?? "";
			s2 = Record.DoseCriteria[1].Title ?? "";
			s3 = Record.DoseCriteria[2].Title ?? "";
			s4 = Record.DoseCriteria[3].Title ?? "";
			AddSummaryRow(ws, r, c, heading, s1, s2, s3, s4);
			r++;
			heading = Resources.GIDS_frequencyWeighting;
			s1 = $"{Record.DoseCriteria[0].FreqWeighting}";
			s2 = $"{Record.DoseCriteria[1].FreqWeighting}";
			s3 = $"{Record.DoseCriteria[2].FreqWeighting}";
			s4 = $"{Record.DoseCriteria[3].FreqWeighting}";
			AddSummaryRow(ws, r, c, heading, s1, s2, s3, s4);
			r++;
			heading = Resources.GIDS_timeWeighting;
			s1 = $"{Record.DoseCriteria[0].TimeWeighting}";
			s2 = $"{Record.DoseCriteria[1].TimeWeighting}";
			s3 = $"{Record.DoseCriteria[2].TimeWeighting}";
			s4 = $"{Record.DoseCriteria[3].TimeWeighting}";
			AddSummaryRow(ws, r, c, heading, s1, s2, s3, s4);
			r++;
			heading = Resources.GIDS_peakWeighting;
			s1 = $"{Record.DoseCriteria[0].PeakWeighting}";
			s2 = $"{Record.DoseCriteria[1].PeakWeighting}";
			s3 = $"{Record.DoseCriteria[2].PeakWeighting}";
			s4 = $"{Record.DoseCriteria[3].PeakWeighting}";
			AddSummaryRow(ws, r, c, heading, s1, s2, s3, s4);
			r++;
			heading = Resources.GIDS_exchangeRate;
			s1 = Record.DoseCriteria[0].ExchangeRate.GetDisplayString();
			s2 = Record.DoseCriteria[1].ExchangeRate.GetDisplayString();
			s3 = Record.DoseCriteria[2].ExchangeRate.GetDisplayString();
			s4 = Record.DoseCriteria[3].ExchangeRate.GetDisplayString();
			AddSummaryRow(ws, r, c, heading, s1, s2, s3, s4);
			r++;
			heading = Resources.GIDS_threshold;
			// The level is written with one decimal and a "dB" suffix only when its threshold is
			// enabled; otherwise the localized disabled text is shown.
			s1 = Record.DoseCriteria[0].ThresholdEnabled ? $"{Record.DoseCriteria[0].ThresholdLevel:F1} dB" : Resources.GIDS_disabled;
			s2 = Record.DoseCriteria[1].ThresholdEnabled ? $"{Record.DoseCriteria[1].ThresholdLevel:F1} dB" : Resources.GIDS_disabled;
			s3 = Record.DoseCriteria[2].ThresholdEnabled ? $"{Record.DoseCriteria[2].ThresholdLevel:F1} dB" : Resources.GIDS_disabled;
			s4 = Record.DoseCriteria[3].ThresholdEnabled ? $"{Record.DoseCriteria[3].ThresholdLevel:F1} dB" : Resources.GIDS_disabled;
			AddSummaryRow(ws, r, c, heading, s1, s2, s3, s4);
			r++;
			heading = Resources.GIDS_criterionLevel;
			s1 = $"{Record.DoseCriteria[0].CriterionLevel:F1} dB";
			s2 = $"{Record.DoseCriteria[1].CriterionLevel:F1} dB";
			s3 = $"{Record.DoseCriteria[2].CriterionLevel:F1} dB";
			s4 = $"{Record.DoseCriteria[3].CriterionLevel:F1} dB";
			AddSummaryRow(ws, r, c, heading, s1, s2, s3, s4);
			r++;
			heading = Resources.GIDS_shiftTime;
			// ShiftTime is formatted as a string, reduced by StripNonNumerics, and then the
			// localized hours word is appended after a space.
			s1 = StripNonNumerics($"{Record.DoseCriteria[0].ShiftTime}") + " " + Resources.GIDS_HOURS;
			s2 = StripNonNumerics($"{Record.DoseCriteria[1].ShiftTime}") + " " + Resources.GIDS_HOURS;
			s3 = StripNonNumerics($"{Record.DoseCriteria[2].ShiftTime}") + " " + Resources.GIDS_HOURS;
			s4 = StripNonNumerics($"{Record.DoseCriteria[3].ShiftTime}") + " " + Resources.GIDS_HOURS;
			AddSummaryRow(ws, r, c, heading, s1, s2, s3, s4);
			r++;
		}
		catch (Exception ex)
		{
			ex.ToFullExceptionString();
		}
		// r points at the row after the shift-time row, or at the row where an exception stopped
		// the section.
		return r;
	}
}
}
