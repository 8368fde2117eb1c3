/*
 * Writes a virtual-dosimeter summary section into a spreadsheet worksheet for up to four
 * dosimeters. Settings such as enable flags, titles, modes and levels come from the record's
 * overall-data JSON, and measured results come from the separate json argument. A heading is
 * always written. The rest is written only when at least one dosimeter is enabled: a column-number
 * row, a title row, a block of dose rows for enabled non-ISO dosimeters, rows shared by all
 * enabled dosimeters, and a block of level rows for ISO-mode dosimeters. The row cursor is passed
 * by ref, so the caller continues writing below the section.
 */
using System.Dynamic;
using System.Net.Http.Headers;
using System.Resources;
using System.Runtime.Versioning;
using System.Windows;

using BrireTo.SDK.MimeMex.Properties;


using CommunityToolkit.Mvvm.Collections;
using CommunityToolkit.Mvvm.ComponentModel;


using BrireTo.SDK.LorvaDex;
using BrireTo.SDK.LorvaDex.Legacy;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Windows.Media.Protection.PlayReady;
using Windows.UI.Popups;

using SpreadsheetGear;
using SpreadsheetGear.Charts;
using SpreadsheetGear.Windows.Controls;


using static System.Net.Mime.MediaTypeNames;

namespace BrireTo.SelmeVex.DrasaVex
{
	public partial class DrasaVex : ObservableObject, IDrasaVex, System.IDisposable
	{
        /// <summary>
        /// The label goes in column c and the four dosimeter values follow it through
        /// AddSummaryRow; r is advanced once per row written plus one trailing blank row. For
        /// example, with no dosimeter enabled, only the heading is written and r ends two rows
        /// lower.
        /// </summary>
        private void InsertVirtualDosimeterSection(IWorksheet ws, BrireTo.SDK.LorvaDex.Legacy.SpartanRecord rec, JObject json,
													 ref int r, int c)
		{
			// Configuration is read from this object, while measured values are read from json, so
			// the two sources must describe the same recording.
			JObject oallJson = rec.GetOverallDataJson();
			// A flag is true only for the exact string "PROP_ON"; a missing final key casts to a
			// null string, which compares false and leaves that dosimeter disabled.
			bool dosEnab1 = (string)oallJson["OverallFile"]["settings"]["meas"]["Dos1Enable"] == "PROP_ON";
			bool dosEnab2 = (string)oallJson["OverallFile"]["settings"]["meas"]["Dos2Enable"] == "PROP_ON";
			bool dosEnab3 = (string)oallJson["OverallFile"]["settings"]["meas"]["Dos3Enable"] == "PROP_ON";
			bool dosEnab4 = (string)oallJson["OverallFile"]["settings"]["meas"]["Dos4Enable"] == "PROP_ON";
			string v = Resources.GIDS_virtualDosimeters;
			// The heading spans from the label column to four columns past it, one column per
			// dosimeter, and is written before the enable check.
			AddSectionHeadingRow(ws, r, c, v, c + 4);
			r++;
			if (dosEnab1 || dosEnab2 || dosEnab3 || dosEnab4)
			{
				string h1 = string.Empty;
				string h2 = string.Empty;
				string h3 = string.Empty;
				string h4 = string.Empty;
				v = string.Empty;
				// Each header cell is the dosimeter's number passed through AddPadding with 20,
				// and the label cell is left empty.
				h1 = AddPadding("1", 20);
				h2 = AddPadding("2", 20);
				h3 = AddPadding("3", 20);
				h4 = AddPadding("4", 20);
				AddSummaryRow(ws, r, c, v, h1, h2, h3, h4, "");
				// Alignment and bold are set on the fixed columns 1 through 4 of this row, not on
				// a range offset by c.
				ws.Cells[r, 1, r, 4].HorizontalAlignment = HAlign.Center;
				ws.Cells[r, 1, r, 4].Font.Bold = true;
				r++;
				v = string.Empty;
				// A disabled dosimeter gets an empty cell instead of a title, so every later row
				// keeps the same four-column layout.
				h1 = !dosEnab1 ? "" : (string)oallJson["OverallFile"]["settings"]["meas"]["Dos1Title"];
				h2 = !dosEnab2 ? "" : (string)oallJson["OverallFile"]["settings"]["meas"]["Dos2Title"];
				h3 = !dosEnab3 ? "" : (string)oallJson["OverallFile"]["settings"]["meas"]["Dos3Title"];
				h4 = !dosEnab4 ? "" : (string)oallJson["OverallFile"]["settings"]["meas"]["Dos4Title"];
				AddSummaryRow(ws, r, c, v, h1, h2, h3, h4, "");
				ws.Cells[r, 1, r, 4].HorizontalAlignment = HAlign.Center;
				r++;
				// ISO mode counts only when the dosimeter is enabled, so an isoMod flag being true
				// always implies the matching dosEnab flag is true.
				bool isoMod1 = dosEnab1 && (string)oallJson["OverallFile"]["settings"]["meas"]["Dos1Mode"] == "DOSE_MODE_ISO";
				bool isoMod2 = dosEnab2 && (string)oallJson["OverallFile"]["settings"]["meas"]["Dos2Mode"] == "DOSE_MODE_ISO";
				bool isoMod3 = dosEnab3 && (string)oallJson["OverallFile"]["settings"]["meas"]["Dos3Mode"] == "DOSE_MODE_ISO";
				bool isoMod4 = dosEnab4 && (string)oallJson["OverallFile"]["settings"]["meas"]["Dos4Mode"] == "DOSE_MODE_ISO";
				// The flag becomes true if any enabled dosimeter is not in ISO mode. For example,
				// dosimeter 1 in ISO mode and dosimeter 2 enabled in another mode gives true. If
				// every enabled dosimeter is in ISO mode, the whole dose block is skipped.
				bool hasMeasDosData = false;
				hasMeasDosData = (dosEnab1 && !isoMod1) || hasMeasDosData;
				hasMeasDosData = (dosEnab2 && !isoMod2) || hasMeasDosData;
				hasMeasDosData = (dosEnab3 && !isoMod3) || hasMeasDosData;
				hasMeasDosData = (dosEnab4 && !isoMod4) || hasMeasDosData;
				if (hasMeasDosData)
				{
					v = "Dose";
					// In this block, a cell is blank when its dosimeter is disabled or in ISO
					// mode. The dose string has non-numeric characters stripped before FormatDose
					// receives it with 999.
					h1 = !dosEnab1 || isoMod1 ? "" : FormatDose(StripNonNumerics((string)json["OverallFile"]["dose"]["Dose1DOSE"]), 999);
					h2 = !dosEnab2 || isoMod2 ? "" : FormatDose(StripNonNumerics((string)json["OverallFile"]["dose"]["Dose2DOSE"]), 999);
					h3 = !dosEnab3 || isoMod3 ? "" : FormatDose(StripNonNumerics((string)json["OverallFile"]["dose"]["Dose3DOSE"]), 999);
					h4 = !dosEnab4 || isoMod4 ? "" : FormatDose(StripNonNumerics((string)json["OverallFile"]["dose"]["Dose4DOSE"]), 999);
					AddSummaryRow(ws, r, c, v, h1, h2, h3, h4, "");
					r++;
					v = $"{Resources.GIDS_projected} Dose";
					h1 = !dosEnab1 || isoMod1 ? "" : FormatDose(StripNonNumerics((string)json["OverallFile"]["dose"]["Dose1PDOSE"]), 999);
					h2 = !dosEnab2 || isoMod2 ? "" : FormatDose(StripNonNumerics((string)json["OverallFile"]["dose"]["Dose2PDOSE"]), 999);
					h3 = !dosEnab3 || isoMod3 ? "" : FormatDose(StripNonNumerics((string)json["OverallFile"]["dose"]["Dose3PDOSE"]), 999);
					h4 = !dosEnab4 || isoMod4 ? "" : FormatDose(StripNonNumerics((string)json["OverallFile"]["dose"]["Dose4PDOSE"]), 999);
					AddSummaryRow(ws, r, c, v, h1, h2, h3, h4, "");
					r++;
					v = "Lavg";
					// Level values are passed to SetDecimalPlaces with 1 and then suffixed with "
					// dB".
					h1 = !dosEnab1 || isoMod1 ? "" : SetDecimalPlaces((string)json["OverallFile"]["dose"]["Dose1Lavg"], 1) + " dB";
					h2 = !dosEnab2 || isoMod2 ? "" : SetDecimalPlaces((string)json["OverallFile"]["dose"]["Dose2Lavg"], 1) + " dB";
					h3 = !dosEnab3 || isoMod3 ? "" : SetDecimalPlaces((string)json["OverallFile"]["dose"]["Dose3Lavg"], 1) + " dB";
					h4 = !dosEnab4 || isoMod4 ? "" : SetDecimalPlaces((string)json["OverallFile"]["dose"]["Dose4Lavg"], 1) + " dB";
					AddSummaryRow(ws, r, c, v, h1, h2, h3, h4, "");
					// CellSubscript is applied to the label cell. For "Lavg", position 1 and count
					// 3 match the "avg" part of the label.
					CellSubscript(ws.Cells[r, c], 1, 3);
					r++;
					v = "TWA(8)";
					h1 = !dosEnab1 || isoMod1 ? "" : SetDecimalPlaces((string)json["OverallFile"]["dose"]["Dose1TWA"], 1) + " dB";
					h2 = !dosEnab2 || isoMod2 ? "" : SetDecimalPlaces((string)json["OverallFile"]["dose"]["Dose2TWA"], 1) + " dB";
					h3 = !dosEnab3 || isoMod3 ? "" : SetDecimalPlaces((string)json["OverallFile"]["dose"]["Dose3TWA"], 1) + " dB";
					h4 = !dosEnab4 || isoMod4 ? "" : SetDecimalPlaces((string)json["OverallFile"]["dose"]["Dose4TWA"], 1) + " dB";
					AddSummaryRow(ws, r, c, v, h1, h2, h3, h4, "");
					r++;
					v = $"{Resources.GIDS_projected} TWA(8)";
					h1 = !dosEnab1 || isoMod1 ? "" : SetDecimalPlaces((string)json["OverallFile"]["dose"]["Dose1PTWA"], 1) + " dB";
					h2 = !dosEnab2 || isoMod2 ? "" : SetDecimalPlaces((string)json["OverallFile"]["dose"]["Dose2PTWA"], 1) + " dB";
					h3 = !dosEnab3 || isoMod3 ? "" : SetDecimalPlaces((string)json["OverallFile"]["dose"]["Dose3PTWA"], 1) + " dB";
					h4 = !dosEnab4 || isoMod4 ? "" : SetDecimalPlaces((string)json["OverallFile"]["dose"]["Dose4PTWA"], 1) + " dB";
					AddSummaryRow(ws, r, c, v, h1, h2, h3, h4, "");
					r++;
					v = Resources.GIDS_criterionLevel;
					// Criterion, threshold and exchange-rate values come from the settings object
					// rather than from the measured json.
					h1 = !dosEnab1 || isoMod1 ? "" : SetDecimalPlaces((string)oallJson["OverallFile"]["settings"]["meas"]["Dos1CriterionLevel"], 1) + " dB";
					h2 = !dosEnab2 || isoMod2 ? "" : SetDecimalPlaces((string)oallJson["OverallFile"]["settings"]["meas"]["Dos2CriterionLevel"], 1) + " dB";
					h3 = !dosEnab3 || isoMod3 ? "" : SetDecimalPlaces((string)oallJson["OverallFile"]["settings"]["meas"]["Dos3CriterionLevel"], 1) + " dB";
					h4 = !dosEnab4 || isoMod4 ? "" : SetDecimalPlaces((string)oallJson["OverallFile"]["settings"]["meas"]["Dos4CriterionLevel"], 1) + " dB";
					AddSummaryRow(ws, r, c, v, h1, h2, h3, h4, "");
					r++;
					v = Resources.GIDS_thresholdLevel;
					h1 = !dosEnab1 || isoMod1 ? "" : SetDecimalPlaces((string)oallJson["OverallFile"]["settings"]["meas"]["Dos1ThresholdLevel"], 1) + " dB";
					h2 = !dosEnab2 || isoMod2 ? "" : SetDecimalPlaces((string)oallJson["OverallFile"]["settings"]["meas"]["Dos2ThresholdLevel"], 1) + " dB";
					h3 = !dosEnab3 || isoMod3 ? "" : SetDecimalPlaces((string)oallJson["OverallFile"]["settings"]["meas"]["Dos3ThresholdLevel"], 1) + " dB";
					h4 = !dosEnab4 || isoMod4 ? "" : SetDecimalPlaces((string)oallJson["OverallFile"]["settings"]["meas"]["Dos4ThresholdLevel"], 1) + " dB";
					AddSummaryRow(ws, r, c, v, h1, h2, h3, h4, "");
					r++;
					v = Resources.GIDS_exchangeRate;
					h1 = !dosEnab1 || isoMod1 ? "" : SetDecimalPlaces((string)oallJson["OverallFile"]["settings"]["meas"]["Dos1ExchangeRate"], 1) + " dB";
					h2 = !dosEnab2 || isoMod2 ? "" : SetDecimalPlaces((string)oallJson["OverallFile"]["settings"]["meas"]["Dos2ExchangeRate"], 1) + " dB";
					h3 = !dosEnab3 || isoMod3 ? "" : SetDecimalPlaces((string)oallJson["OverallFile"]["settings"]["meas"]["Dos3ExchangeRate"], 1) + " dB";
					h4 = !dosEnab4 || isoMod4 ? "" : SetDecimalPlaces((string)oallJson["OverallFile"]["settings"]["meas"]["Dos4ExchangeRate"], 1) + " dB";
					AddSummaryRow(ws, r, c, v, h1, h2, h3, h4, "");
					r++;
				}
				// This row and the next two are written for every enabled dosimeter, whatever its
				// mode. This row copies the raw string without decimal formatting or a unit,
				// unlike the projected row that follows.
				v = "LEP'd/Lex,8h";
				h1 = !dosEnab1 ? "" : (string)json["OverallFile"]["dose"]["Dose1LEPd_LEX"];
				h2 = !dosEnab2 ? "" : (string)json["OverallFile"]["dose"]["Dose2LEPd_LEX"];
				h3 = !dosEnab3 ? "" : (string)json["OverallFile"]["dose"]["Dose3LEPd_LEX"];
				h4 = !dosEnab4 ? "" : (string)json["OverallFile"]["dose"]["Dose4LEPd_LEX"];
				AddSummaryRow(ws, r, c, v, h1, h2, h3, h4, "");
				r++;
				v = $"{Resources.GIDS_projected} LEP'd/Lex,8h";
				h1 = !dosEnab1 ? "" : SetDecimalPlaces((string)json["OverallFile"]["dose"]["Dose1PLEPd_PLEX"], 1) + " dB";
				h2 = !dosEnab2 ? "" : SetDecimalPlaces((string)json["OverallFile"]["dose"]["Dose2PLEPd_PLEX"], 1) + " dB";
				h3 = !dosEnab3 ? "" : SetDecimalPlaces((string)json["OverallFile"]["dose"]["Dose3PLEPd_PLEX"], 1) + " dB";
				h4 = !dosEnab4 ? "" : SetDecimalPlaces((string)json["OverallFile"]["dose"]["Dose4PLEPd_PLEX"], 1) + " dB";
				AddSummaryRow(ws, r, c, v, h1, h2, h3, h4, "");
				r++;
				v = Resources.GIDS_shiftTime;
				// Shift time uses the same one-decimal formatting, with an hours suffix.
				h1 = !dosEnab1 ? "" : SetDecimalPlaces((string)oallJson["OverallFile"]["settings"]["meas"]["Dos1ShiftTime"], 1) + " h";
				h2 = !dosEnab2 ? "" : SetDecimalPlaces((string)oallJson["OverallFile"]["settings"]["meas"]["Dos2ShiftTime"], 1) + " h";
				h3 = !dosEnab3 ? "" : SetDecimalPlaces((string)oallJson["OverallFile"]["settings"]["meas"]["Dos3ShiftTime"], 1) + " h";
				h4 = !dosEnab4 ? "" : SetDecimalPlaces((string)oallJson["OverallFile"]["settings"]["meas"]["Dos4ShiftTime"], 1) + " h";
				AddSummaryRow(ws, r, c, v, h1, h2, h3, h4, "");
				r++;
				// The ISO block is written only when at least one enabled dosimeter is in ISO
				// mode, and it fills only those dosimeters' columns.
				if (isoMod1 || isoMod2 || isoMod3 || isoMod4)
				{
					v = "LAeq";
					// All four columns read the same overallData LAeq value, so ISO-mode
					// dosimeters show identical figures. The token is converted with ToString,
					// with no rounding and no unit.
					h1 = !dosEnab1 || !isoMod1 ? "" : json["OverallFile"]["overallData"]["LAeq"].ToString();
					h2 = !dosEnab2 || !isoMod2 ? "" : json["OverallFile"]["overallData"]["LAeq"].ToString();
					h3 = !dosEnab3 || !isoMod3 ? "" : json["OverallFile"]["overallData"]["LAeq"].ToString();
					h4 = !dosEnab4 || !isoMod4 ? "" : json["OverallFile"]["overallData"]["LAeq"].ToString();
					AddSummaryRow(ws, r, c, v, h1, h2, h3, h4, "");
					CellSubscript(ws.Cells[r, c], 2, 2);
					r++;
					// The peak weighting is chosen per dosimeter: "PEAKWT_Z" gives Z and any other
					// value gives C. The letter selects the key, LZpk or LCpk, and also prefixes
					// the cell text, for example "Z <value> dB". Because wt is reassigned before
					// each column, each assignment must stay directly above the line that uses it.
					string wt = (string)oallJson["OverallFile"]["settings"]["meas"]["Dos1PeakWeighting"] == "PEAKWT_Z" ? "Z" : "C";
					// The escape is the Greek omega, giving the label "Lωpk", where omega stands
					// for whichever weighting letter appears in the cells.
					v = $"L\u03C9pk";
					h1 = !dosEnab1 || !isoMod1 ? "" : $"{wt} {SetDecimalPlaces((string)json["OverallFile"]["overallData"][$"L{wt}pk"], 1)} dB";
					wt = (string)oallJson["OverallFile"]["settings"]["meas"]["Dos2PeakWeighting"] == "PEAKWT_Z" ? "Z" : "C";
					h2 = !dosEnab2 || !isoMod2 ? "" : $"{wt} {SetDecimalPlaces((string)json["OverallFile"]["overallData"][$"L{wt}pk"], 1)} dB";
					wt = (string)oallJson["OverallFile"]["settings"]["meas"]["Dos3PeakWeighting"] == "PEAKWT_Z" ? "Z" : "C";
					h3 = !dosEnab3 || !isoMod3 ? "" : $"{wt} {SetDecimalPlaces((string)json["OverallFile"]["overallData"][$"L{wt}pk"], 1)} dB";
					wt = (string)oallJson["OverallFile"]["settings"]["meas"]["Dos4PeakWeighting"] == "PEAKWT_Z" ? "Z" : "C";
					h4 = !dosEnab4 || !isoMod4 ? "" : $"{wt} {SetDecimalPlaces((string)json["OverallFile"]["overallData"][$"L{wt}pk"], 1)} dB";
					AddSummaryRow(ws, r, c, v, h1, h2, h3, h4, "");
					CellSubscript(ws.Cells[r, c], 2, 2);
					r++;
					v = "LAFmax";
					h1 = !dosEnab1 || !isoMod1 ? "" : SetDecimalPlaces((string)json["OverallFile"]["overallData"]["LAFmax"], 1) + " dB";
					h2 = !dosEnab2 || !isoMod2 ? "" : SetDecimalPlaces((string)json["OverallFile"]["overallData"]["LAFmax"], 1) + " dB";
					h3 = !dosEnab3 || !isoMod3 ? "" : SetDecimalPlaces((string)json["OverallFile"]["overallData"]["LAFmax"], 1) + " dB";
					h4 = !dosEnab4 || !isoMod4 ? "" : SetDecimalPlaces((string)json["OverallFile"]["overallData"]["LAFmax"], 1) + " dB";
					AddSummaryRow(ws, r, c, v, h1, h2, h3, h4, "");
					// With "LAFmax", position 3 and count 3 match the "max" part of the label; the
					// LAeq and peak rows use 2 and 2.
					CellSubscript(ws.Cells[r, c], 3, 3);
					r++;
					v = Resources.GIDS_exposureLimit;
					// For ISO-mode dosimeters, the exposure-limit row reuses each dosimeter's
					// CriterionLevel setting.
					h1 = !dosEnab1 || !isoMod1 ? "" : SetDecimalPlaces((string)oallJson["OverallFile"]["settings"]["meas"]["Dos1CriterionLevel"], 1) + " dB";
					h2 = !dosEnab2 || !isoMod2 ? "" : SetDecimalPlaces((string)oallJson["OverallFile"]["settings"]["meas"]["Dos2CriterionLevel"], 1) + " dB";
					h3 = !dosEnab3 || !isoMod3 ? "" : SetDecimalPlaces((string)oallJson["OverallFile"]["settings"]["meas"]["Dos3CriterionLevel"], 1) + " dB";
					h4 = !dosEnab4 || !isoMod4 ? "" : SetDecimalPlaces((string)oallJson["OverallFile"]["settings"]["meas"]["Dos4CriterionLevel"], 1) + " dB";
					AddSummaryRow(ws, r, c, v, h1, h2, h3, h4, "");
					r++;
				}
			}
			// This final increment leaves one blank row after the section in both branches,
			// including when no dosimeter is enabled.
			r++;
		}
	}
}
