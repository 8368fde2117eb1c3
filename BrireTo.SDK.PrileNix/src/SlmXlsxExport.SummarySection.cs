/*
 * Writes the general summary block of a sound level meter export into an XLSX worksheet, starting
 * at row r, and returns the row after the block. Every section moves the shared row cursor r, and
 * the helpers either take r and return the next free row or update it through ref, so the order of
 * calls fixes the sheet layout. The rows for user, location, job description, note and
 * marine-mammal statistics are saved on Record so later code can find and update those cells. The
 * GPS, marine mammal, octave, gain, noise-floor and system-metrics blocks appear only when the
 * record's option bits, flags or settings call for them.
 */
using System;

using ClosedXML.Excel;

using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.PrileNix.Interface;
using Strings = BrireTo.SDK.MimeMex;


namespace BrireTo.SDK.PrileNix;


/// <summary>
/// The implementation we use for our exports to XLSX metric files
/// </summary>
public partial class SlmXlsxExport : Base.XlsxExportBase<ISlmRecord>, ISlmXlsxExport
{
	/// <summary>
	/// r is the next worksheet row to write and c is the label column given to AddSummaryRow. The
	/// method returns the row after the last one used, which includes the trailing blank row. c is
	/// set to 0 before the noise-floor block and then used there as a running column index, so the
	/// caller's column no longer applies from that point on.
	/// </summary>
	public virtual int AddSummarySection(IXLWorksheet ws, int r, int c)
	{
		// These locals are reused from row to row, and each row assigns what it needs before
		// AddSummaryRow writes it.
		string label = string.Empty;
		string value = string.Empty;
		string units = string.Empty;
		string key = string.Empty;
		string numberFormat = string.Empty;


		// Add section header
		label = Strings.Properties.Resources.GIDS_summary;

		// Section headings always start in column 1 and run to the sheet's default last column,
		// whatever c is.
		AddSectionHeadingRow(ws, r, 1, label, SpartanConstants.SpreadsheetDefaultLastColumn);
		r++;

		// Add file info
		label = Strings.Properties.Resources.GIDS_fileNameOnMeter;
		value = Record.DataFileName;
		AddSummaryRow(ws, r, c, label, value);
		r++;

		label = Strings.Properties.Resources.GIDS_fileNameOnPC;
		// The PC file name is indented by four spaces, and its value cells in columns 2 to 7 are
		// merged and left-aligned so a long path has room.
		value = "    " + Record.LdbinFileName;
		AddSummaryRow(ws, r, c, label, value);
		ws.Range(r, 2, r, 7).Merge().Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left; ;
		r++;


		// Add meter info
		label = Strings.Properties.Resources.GIDS_SERIAL_NUMBER;
		// The serial number is written as a number with no decimals. If parsing fails, TryParse
		// leaves sn at 0, so a non-numeric serial shows as 0.
		float.TryParse(Record.SerialNumber, out float sn);
		numberFormat = LDCore.GetExcelFormatString(FormatType.F0);
		AddSummaryRow(ws, r, c, label, sn, null, null, numberFormat);
		r++;


		label = Strings.Properties.Resources.GIDS_MODEL;
		value = Record.GetFullModelString();
		AddSummaryRow(ws, r, c, label, value);
		r++;


		label = Strings.Properties.Resources.GIDS_FIRMWARE_VERSION;
		value = Record.FwVersion;
		AddSummaryRow(ws, r, c, label, value);
		r++;

		// r moves on by one row after InsertG4VersionRow, whatever that call writes.
		InsertG4VersionRow(ws, r, c);
		r++;


		label = Strings.Properties.Resources.GIDS_USER;
		// The row is recorded before the value is written so later updates to the user field can
		// find this cell. Location, job description and note do the same below.
		Record.UserRow = r;
		value = Record.User;
		AddSummaryRow(ws, r, c, label, value);
		ws.Range(r, 2, r, 7).Merge().Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
		r++;

		label = Strings.Properties.Resources.GIDS_LOCATION;
		value = Record.Location;
		Record.LocationRow = r;
		AddSummaryRow(ws, r, c, label, value);
		ws.Range(r, 2, r, 7).Merge().Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
		r++;

		label = Strings.Properties.Resources.GIDS_JOB_DESCRIPTION;
		value = Record.JobDescription;
		Record.JobDescriptionRow = r;
		AddSummaryRow(ws, r, c, label, value);
		ws.Range(r, 2, r, 7).Merge().Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
		r++;

		label = Strings.Properties.Resources.GIDS_NOTE;
		value = Record.GenInfoNote;
		// We save the row number for use when updating this in metric notes
		Record.NoteRow = r;

		// Make sure the label and value are left aligned
		ws.Range(r, 1, r, 7).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
		// The note's value cells in columns 2 to 7 are merged with wrapping on, so longer notes
		// wrap inside that span.
		ws.Range(r, 2, r, 7).Merge().Style.Alignment.WrapText = true;
		AddSummaryRow(ws, r, c, label, value);
		r++;


		// Agency approval
		r++;                
		// InsertAgencyApprovalSection writes below the blank row made by the increment above and
		// returns the next free row.
		r = InsertAgencyApprovalSection(ws, r, c, Record.AgencyInfo);


		// Measurement
		label = Strings.Properties.Resources.GIDS_measurement;
		AddSectionHeadingRow(ws, r, 1, label, SpartanConstants.SpreadsheetDefaultLastColumn);
		r++;
		#region Measurement
		label = Strings.Properties.Resources.GIDS_description;
		value = Record.OverallTitle;


		// Make sure the label and value are left aligned
		ws.Range(r, 1, r, 7).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
		ws.Range(r, 2, r, 7).Merge().Style.Alignment.WrapText = true;
		AddSummaryRow(ws, r, c, label, value);
		r++;


		// The GPS rows are written only when the GPS option bit is purchased and GPS control is
		// not off. Without a valid fix, the three rows still appear but show the not-synchronized
		// text.
		if (((Record.PurOptions & (uint)PurchasedOption.Gps) > 0) && Record.GPSControl != (int)GpsMode.Off)
		{
			var gpsdata = false;

			// If there are any flags set, data is there
			if (Record.MeterType == MeterType.M730)
			{

				//If flags >= 3, gpsdata = TRUE
				gpsdata = Record.GPSData.flags >= 3;
			}
			else
			{
				//If flags >0 , gpsdata = TRUE
				gpsdata = Record.GPSData.flags > 0;
			}

			var location = string.Empty;
			if (gpsdata)
			{
				// If there is valid GPS info, hyperlink with google maps, otherwise leave it blank (PETL-1618)
				location = $"https://www.google.com/maps/place/{Record.GPSData.latitude.deg}° {Record.GPSData.latitude.min:F3}' + {Record.GPSData.longitude.deg}° {Record.GPSData.longitude.min:F3}'";
				// The map link goes in column 3 of the latitude row, and columns 3 to 5 of that
				// row are merged and centered after the row is written.
				ws.Cell(r, 3).Hyperlink = new XLHyperlink(location);
				ws.Cell(r, 3).Value = Strings.Properties.Resources.GIDS_showLocationOnGoogleMaps;
			}

			label = Strings.Properties.Resources.GIDS_latitude;

			// Degrees print as stored and minutes with three decimals. For example, deg 40 and min
			// 12.34567 give 40° 12.346'.
			value = gpsdata ?
				$"{Record.GPSData.latitude.deg}° {Record.GPSData.latitude.min:F3}'" :
				Strings.Properties.Resources.GIDS_gpsNotSynchronized;

			AddSummaryRow(ws, r, c, label, value);
			ws.Range(r, 3, r, 5).Merge().Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
			r++;


			label = Strings.Properties.Resources.GIDS_longitude;

			value = gpsdata ?
				$"{Record.GPSData.longitude.deg}° {Record.GPSData.longitude.min:F3}'" :
				Strings.Properties.Resources.GIDS_gpsNotSynchronized;

			AddSummaryRow(ws, r, c, label, value);
			r++;

			label = Strings.Properties.Resources.GIDS_elevation;

			// Altitude is converted to the record's preferred unit system and shown with one
			// decimal. Without a fix, the units cell is left empty.
			value = gpsdata ?
				$"{SlmConvert.ConvertToPreferredUnits(Record.UnitsSystem, UnitType.Altitude, Record.WeatherOption, Record.GPSData.altitude):F1}" :
				Strings.Properties.Resources.GIDS_gpsNotSynchronized;

			units = gpsdata ? Record.GetPreferredUnits(UnitType.Altitude) : "";

			AddSummaryRow(ws, r, c, label, value, units);
			r++;
		}

		// AddMeasurementTimeSection and AddPrePostCalibrationSection move r forward through ref,
		// and one blank row follows each.
		AddMeasurementTimeSection(ws, ref r, c);
		r++;


		AddPrePostCalibrationSection(ws, ref r, c);
		r++;

		// _marineMammalsMethod decides whether this section is written at all. For
		// SingleStrikeEvents, it also adds the trigger settings rows.
		if (_marineMammalsMethod != ProcessingType.NotEnabled)
		{
			label = Strings.Properties.Resources.GIDS_marineMammalProtection;

			AddSectionHeadingRow(ws, r, c, label, SpartanConstants.SpreadsheetDefaultLastColumn);
			r++;

			// A null results list and an empty one are both treated as no events. The message is
			// merged over five columns, set to non-bold, and followed by one blank row.
			if ((Record.MarineMammalsResults?.Count ?? 0) == 0)
			{
				// No events
				AddSummaryRow(ws, r, c, Strings.Properties.Resources.GIDS_noMarineMammalsEventsWereFound, val: null);
				ws.Range(r, c, r, c + 4).Merge().Style.Font.Bold = false;
				r++;
				r++;
			}
			else
			{
				// Save off the starting worksheet row for the MM events.
				// We will use this to paint backgrounds red if they are over the limit
				Record.MarineMammalsSummary.SummaryWorksheetRow = r;

				// These four column headings line up with the four values in the maximum, mean and
				// median rows.
				ws.Cell(r, c + 1).SetValue("RMS");
				ws.Cell(r, c + 2).SetValue("SEL");
				ws.Cell(r, c + 3).SetValue(Strings.Properties.Resources.GIDS_peak);
				ws.Cell(r, c + 4).SetValue("90% (s)");

				ws.Row(r).Style.Font.Bold = true;
				ws.Row(r).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
				r++;
				// Cells start as InvalidVal and are filled in later, from the row saved in
				// SummaryWorksheetRow. If rows are inserted or removed between the heading and the
				// count row, the row offsets below and that later fill must both be updated.
				AddSummaryRow(ws, r, c, Strings.Properties.Resources.GIDS_maximum, LDConstants.InvalidVal, LDConstants.InvalidVal, LDConstants.InvalidVal, LDConstants.InvalidVal, "", float.PositiveInfinity);
				r++;
				AddSummaryRow(ws, r, c, Strings.Properties.Resources.GIDS_mean, LDConstants.InvalidVal, LDConstants.InvalidVal, LDConstants.InvalidVal, LDConstants.InvalidVal, "", float.PositiveInfinity);
				r++;
				AddSummaryRow(ws, r, c, Strings.Properties.Resources.GIDS_median, LDConstants.InvalidVal, LDConstants.InvalidVal, LDConstants.InvalidVal, LDConstants.InvalidVal, "", float.PositiveInfinity);
				r++;

				AddSummaryRow(ws, r, c, Strings.Properties.Resources.GIDS_mammalsCumulative, "", LDConstants.InvalidVal.ToString());
				r++;
				AddSummaryRow(ws, r, c, Strings.Properties.Resources.GIDS_fishCumulative, "", LDConstants.InvalidVal.ToString());
				r++;

				// Count
				AddSummaryRow(ws, r, c, Strings.Properties.Resources.GIDS_count, val: LDConstants.InvalidVal);
				ws.Cell(r, c + 1).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F0);

				r++;


				// Single-strike processing adds one blank row, then a column-label row, then the
				// settings row. After the last increment, r - 2 is the label row, so only those
				// three labels are bolded.
				if (_marineMammalsMethod == ProcessingType.SingleStrikeEvents)
				{
					r++;
					AddSummaryRow(ws,
						r,
						c,
						"",
						Strings.Properties.Resources.GIDS_triggerLevel + " (dB)",
						Strings.Properties.Resources.GIDS_prePeakTime + " (s)",
						Strings.Properties.Resources.GIDS_postPeakTime + " (s)");

					r++;
					AddSummaryRow(ws,
						r,
						c,
						Strings.Properties.Resources.GIDS_settings,
						Record.MarineMammalsSummary.EventTriggerLevel,
						Record.MarineMammalsSummary.PrePeakTime,
						Record.MarineMammalsSummary.PostPeakTime,
						null,
						"",
						float.PositiveInfinity);

					r++;
					ws.Range(r - 2, c + 1, r - 2, c + 3).Style.Font.Bold = true;
				}


				// The rows are counted from the column-heading row saved in SummaryWorksheetRow, as
				// the Impulse block moves r three rows past the count row. Values from the heading
				// down to the last row written, r - 1, are right-aligned.
				var headingRow = Record.MarineMammalsSummary.SummaryWorksheetRow;
				ws.Range(headingRow, c + 1, r - 1, c + 4).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
				// Only the heading and the maximum, mean and median rows get the M2 format in the
				// "90% (s)" column.
				ws.Range(headingRow, c + 4, headingRow + 3, c + 4).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.M2);
				// The next two rows are the mammal and fish cumulative rows, whose values sit in
				// column c + 2.
				ws.Range(headingRow + 4, c + 2, headingRow + 5, c + 2).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.PA);
				// The count row follows them, six rows below the heading.
				ws.Range(headingRow + 6, c + 1, headingRow + 6, c + 3).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F0);

				// One blank row separates this section from Overall Settings.
				r++;
			}
		}
		#endregion

		// Overall Settings
		label = Strings.Properties.Resources.GIDS_overallSettings;

		AddSectionHeadingRow(ws, r, 1, label, SpartanConstants.SpreadsheetDefaultLastColumn);
		r++;

		#region Overall Settings
		label = Strings.Properties.Resources.GIDS_rmsWeight;
		// Weighting enums are printed by name, followed by the localized word for weighting.
		value = Record.FrequencyWeighting.ToString() + " " + Strings.Properties.Resources.GIDS_weighting;
		AddSummaryRow(ws, r, c, label, value);
		r++;

		label = Strings.Properties.Resources.GIDS_peakWeight;
		value = Record.PeakWeighting.ToString() + " " + Strings.Properties.Resources.GIDS_weighting;
		AddSummaryRow(ws, r, c, label, value);
		r++;

		label = Strings.Properties.Resources.GIDS_detector;
		switch (Record.Detector)
		{
			case DetectorId.Fast: value = Strings.Properties.Resources.GIDS_fast; break;
			case DetectorId.Impulse: value = Strings.Properties.Resources.GIDS_impulse; break;
			case DetectorId.Slow: value = Strings.Properties.Resources.GIDS_slow; break;
		}

		AddSummaryRow(ws, r, c, label, value);
		r++;

		label = Strings.Properties.Resources.GIDS_PREAMPLIFIER;
		value = Record.PreampName;
		AddSummaryRow(ws, r, c, label, value);
		r++;

		label = Strings.Properties.Resources.GIDS_microphoneCorrection;
		// Only indices 1 to 9 are looked up in RICorrections. Any value outside 0 to 9 is treated
		// as 0, and 0 prints as off.
		var i = (int)Record.RICorrection >= 0 && (int)Record.RICorrection < 10 ?
			(int)Record.RICorrection :
			0;
		value = i == 0 ? Strings.Properties.Resources.GIDS_off : SlmConstants.RICorrections[i];
		AddSummaryRow(ws, r, c, label, value);
		r++;

		label = Strings.Properties.Resources.GIDS_integrationMethod;
		switch (Record.Integration)
		{
			case IntegrationMethod.Linear: value = Strings.Properties.Resources.GIDS_linear; break;
			case IntegrationMethod.Exponential: value = Strings.Properties.Resources.GIDS_exponential; break;
		}

		AddSummaryRow(ws, r, c, label, value);
		r++;
		// The octave rows appear if either the full-octave or the third-octave option bit is
		// purchased.
		if (((Record.PurOptions & (uint)PurchasedOption.FullOctave) > 0) || ((Record.PurOptions & (uint)PurchasedOption.ThirdOctave) > 0))
		{
			label = Strings.Properties.Resources.GIDS_obaRange;
			var range = (ObaRange)Record.FullOctaveSpectra.range;
			// The stored range is labelled differently by meter type. On M730, Low reads as high
			// and anything else as normal. On other meters, Low reads as normal and anything else
			// as low.
			if (Record.MeterType == MeterType.M730)
			{
				value = range == ObaRange.Low ? Strings.Properties.Resources.GIDS_high : Strings.Properties.Resources.GIDS_normal;
			}
			else
			{
				value = range == ObaRange.Low ? Strings.Properties.Resources.GIDS_normal : Strings.Properties.Resources.GIDS_low;
			}
			AddSummaryRow(ws, r, c, label, value);
			r++;

			label = Strings.Properties.Resources.GIDS_obaBandwidth;
			switch (Record.ObaBandWidth)
			{
				case ObaBandwidth.FullOctave: value = Strings.Properties.Resources.GIDS_fullOctave; break;
				case ObaBandwidth.ThirdOctave: value = Strings.Properties.Resources.GIDS_thirdOctave; break;
				case ObaBandwidth.Both: value = Strings.Properties.Resources.GIDS_fullAndThirdOctave; break;
				default: value = Strings.Properties.Resources.GIDS_none; break;
			}

			AddSummaryRow(ws, r, c, label, value);
			r++;

			label = Strings.Properties.Resources.GIDS_obaFrequencyWeighting;
			// An ObaWeightIndex outside 0 to 2 falls back to 0 before Weights is indexed.
			i = (int)Record.ObaWeightIndex >= 0 && (int)Record.ObaWeightIndex <= 2 ?
				(int)Record.ObaWeightIndex :
				0;
			value = SlmConstants.Weights[i] + " " + Strings.Properties.Resources.GIDS_weighting;
			AddSummaryRow(ws, r, c, label, value);
			r++;

			label = Strings.Properties.Resources.GIDS_obaMaxSpectrum;
			i = (int)Record.ObaWeightIndex >= 0 && (int)Record.ObaWeightIndex <= 2 ?
				(int)Record.ObaWeightIndex :
				0;
			// An ObaMaxSpectra of 0 is shown as at Lmax, and any other value as bin max.
			value = Record.ObaMaxSpectra == 0 ? Strings.Properties.Resources.GIDS_atLmax : Strings.Properties.Resources.GIDS_binMax;
			AddSummaryRow(ws, r, c, label, value);
			r++;
		}



		// Only 831 records get a gain row. Any non-zero SlmGain is shown as 20 dB and zero as 0
		// dB, in the PA number format.
		if (Record.Is831())
		{
			label = Strings.Properties.Resources.GIDS_gain;
			var datum = Record.SlmGain == 0 ? 0 : 20;
			units = @"dB";
			numberFormat = LDCore.GetExcelFormatString(FormatType.PA);
			AddSummaryRow(ws, r, c, label, datum, units, null, numberFormat);

			r++;
		}


		// Noise floor, overange, etc.
		var j = 0;
		// From here c is the running column cursor for the noise-floor table. r stays on the last
		// table row, and the two increments after the region move past it.
		c = 0;
		var datumD = 0.0f;
		units = @"dB";
		// The table is written only when NFWeighting is 0, 1 or 2. It has five rows: overload,
		// weight labels, under-range peak, under-range limit and noise floor.
		if (Record.NFWeighting >= 0 && Record.NFWeighting <= 2)
		{
			// We always put overload in flat weighting
			ws.Cell(r, 1).SetValue(Strings.Properties.Resources.GIDS_overload);
			// Overload is converted to decibels and written once, in column 2, with its units in
			// column 3.
			datumD = SlmConvert.ToDecibels(Record.NFOverload);
			ws.Cell(r, 2).SetValue(datumD);
			ws.Cell(r, 3).SetValue(units);
			r++;

			// write labels for columns
			j = 0;
			c = 2;
			// Weight names fill the columns from 2 onward, one per weight. For example, with three
			// weights they fill columns 2 to 4, and the units cell of each value row lands in
			// column 5.
			while (j < LDConstants.NumWeights)
			{
				ws.Cell(r, c).SetValue(SlmConstants.Weights[j]);
				j++;
				c++;
			}

			ws.Row(r).Style.Font.Bold = true;
			ws.Row(r).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;


			// Under-range peak
			datumD = 0.0f;
			r++;
			ws.Cell(r, 1).SetValue(Strings.Properties.Resources.GIDS_underRangePeak);

			// Write values
			j = 0;
			c = 2;
			while (j < LDConstants.NumWeights)
			{
				// After the loop, c is one past the last weight column, and that is where the
				// units label is written.
				datumD = BroadbandUnderRangePeak[j];
				ws.Cell(r, c).SetValue(datumD);

				ws.Cell(r, c).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

				// The column whose index matches the record's peak weight index is bolded.
				if ((int)Record.PeakWeightIndex == j)
				{
					ws.Cell(r, c).Style.Font.Bold = true;
				}

				j++;
				c++;
			}



			// Put in units at end 
			ws.Cell(r, c).SetValue(units);


			ws.Cell(r, c).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

			// Under-range limit
			datumD = 0.0f;
			r++;
			ws.Cell(r, 1).SetValue(Strings.Properties.Resources.GIDS_underRangeLimit);

			// Write values
			j = 0;
			c = 2;
			while (j < LDConstants.NumWeights)
			{
				datumD = BroadbandUnderRangeRms[j];
				ws.Cell(r, c).SetValue(datumD);

				ws.Cell(r, c).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

				// In this row the bolded column follows the RMS weight index instead.
				if ((int)Record.RmsWeightIndex == j)
				{
					ws.Cell(r, c).Style.Font.Bold = true;
				}

				j++;
				c++;
			}

			// Put in units at end
			ws.Cell(r, c).SetValue(units);
			ws.Cell(r, c).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

			// Noise floor
			datumD = 0.0f;
			r++;
			ws.Cell(r, 1).SetValue(Strings.Properties.Resources.GIDS_noiseFloor);

			// Write values
			j = 0;
			c = 2;
			// The noise-floor values are right-aligned like the rows above, but no column is
			// bolded here.
			while (j < LDConstants.NumWeights)
			{
				datumD = BroadbandNoiseFloor[j];
				ws.Cell(r, c).SetValue(datumD);

				ws.Cell(r, c).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

				j++;
				c++;
			}

			// Put in units at end
			ws.Cell(r, c).SetValue(units);
			ws.Cell(r, c).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
		}

		#endregion

		r++;
		r++;
		// The two increments leave one blank row after the noise-floor table.
		// InsertInstrumentIDsSection then writes from there and returns the next free row.
		r = InsertInstrumentIDsSection(ws, r);

		#region G4Header
		// System metrics are added only when the record reports them. A blank row follows either
		// way and is counted in the returned row.
		if (Record.IsSystemMetricsAvailable())
		{
			r = AddSystemMetricsSection(ws, r);
		}
		r++;
		#endregion

		return r;
	}
}
