/*
 * Lays out the event history worksheet tables for an SLM record and fills their rows. Each table
 * builder adds columns in a fixed order, and the matching row builder writes cells with a running
 * column index in exactly that order, so a change to one must be mirrored in the other. The layout
 * branches on the event record version: versions up to 3 use the record's own weightings, while
 * later versions give A, C and Z levels plus timing, weather and overload columns. Alongside the
 * DataTable, the table builders store one-based column positions in shared lists and fields that
 * the formatting steps read. The row builders also store the marine-mammal and sound-record
 * positions and add each event's SEL into the record's marine mammal summary.
 */
using ClosedXML.Excel;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.PrileNix.Base;
using BrireTo.SDK.PrileNix.Interface;
using BrireTo.SDK.MimeMex.Properties;
using System;
using System.Data;
using System.Linq;

namespace BrireTo.SDK.PrileNix
{
	/// <summary>
	/// Implements functionality to export SLM record data to XLSX format.
	/// </summary>
	public partial class SlmXlsxExport : XlsxExportBase<ISlmRecord>, ISlmXlsxExport
	{
		/// <summary>
		/// Builds the event history data.
		/// </summary>
		protected DataTable BuildEventHistoryDataTable()
		{
			var dt = new DataTable();
			var heading = Resources.GIDS_recordNum;
			dt.Columns.Add(heading, typeof(int));

			heading = Resources.GIDS_date;
			dt.Columns.Add(heading, typeof(DateTime));

			heading = Resources.GIDS_time;
			dt.Columns.Add(heading, typeof(DateTime));

			// The layout is chosen from the first event only, and with no events the version is 0,
			// which selects the legacy layout. Rows branch on each event's own version, so events
			// are expected to share the first one's version for cells to land under the right
			// headings.
			var recVer = Record.Events?.Any() == true ? Record.Events[0].EventRecordVersion : 0;
			if (recVer > 3)
			{
				// Set to true only when the Tms column is added.
				_eventTms = true;
				heading = "Tms";
				dt.Columns.Add(heading, typeof(int));
			}

			heading = Resources.GIDS_Duration;
			dt.Columns.Add(heading, typeof(TimeSpan));
	
			var rmsWgt = Record.RmsWeightIndex;
			// -1 takes the place of a detector index when integration is Linear; the peak headings
			// always pass -1.
			var detector = Record.Integration == IntegrationMethod.Linear ? -1 : (int)Record.DetectorIndex;
			var peakWgt = Record.PeakWeightIndex;

			// Versions 0 to 3 use the record's own RMS and peak weightings, with the max time
			// right after Lmax. The E and E Pa²s columns for this layout are added later, after
			// the trigger and audio columns.
			if (recVer < 4)
			{
				heading = SlmLegacy.MakeLWeightDetectorString((int)rmsWgt, detector, "eq") ?? "";
				dt.Columns.Add(heading, typeof(float));
				// Count right after Add is the one-based position of the new column, and that is
				// what the format lists receive. For example, with record number, date, time and
				// duration before it, the eq column here is position 5.
				AddBroadbandConditionalFormat(dt.Columns.Count, (int)rmsWgt);

				var t = SlmLegacy.MakeLWeightDetectorString((int)rmsWgt, detector, "max");
				heading = t ?? "";
				dt.Columns.Add(heading, typeof(float));
				AddBroadbandConditionalFormat(dt.Columns.Count, (int)rmsWgt);

				// Uses t rather than the coalesced heading, so a null max heading leaves this
				// heading starting with a space.
				heading = t + " " + Resources.GIDS_time;
				dt.Columns.Add(heading, typeof(DateTime));
				DateTimeColumns.Add(dt.Columns.Count);
				
				heading = SlmLegacy.MakeLWeightDetectorString((int)peakWgt, -1, "pk (max)") ?? "";
				dt.Columns.Add(heading, typeof(float));
				AddBroadbandConditionalFormat(dt.Columns.Count, (int)peakWgt, false);
			}
			else 
			{
				// Version 4 and later give A, C and Z each an eq, max and peak column in that
				// order. These match the nine level cells the row builder writes from LAeq to
				// LZpeak.
				int weight;
				weight = (int)WeightingNdx.A;
				heading = SlmLegacy.MakeLWeightDetectorString(weight, detector, "eq") ?? "";
				dt.Columns.Add(heading, typeof(float));
				AddBroadbandConditionalFormat(dt.Columns.Count, weight);

				heading = SlmLegacy.MakeLWeightDetectorString(weight, detector, "max") ?? "";
				dt.Columns.Add(heading, typeof(float));
				AddBroadbandConditionalFormat(dt.Columns.Count, weight);

				heading = SlmLegacy.MakeLWeightDetectorString(weight, -1, "pk (max)") ?? "";
				dt.Columns.Add(heading, typeof(float));
				AddBroadbandConditionalFormat(dt.Columns.Count, weight, false);

				weight = (int)WeightingNdx.C;
				heading = SlmLegacy.MakeLWeightDetectorString(weight, detector, "eq") ?? "";
				dt.Columns.Add(heading, typeof(float));
				AddBroadbandConditionalFormat(dt.Columns.Count, weight);

				heading = SlmLegacy.MakeLWeightDetectorString(weight, detector, "max") ?? "";
				dt.Columns.Add(heading, typeof(float));
				AddBroadbandConditionalFormat(dt.Columns.Count, weight);

				heading = SlmLegacy.MakeLWeightDetectorString(weight, -1, "pk (max)") ?? "";
				dt.Columns.Add(heading, typeof(float));
				AddBroadbandConditionalFormat(dt.Columns.Count, weight, false);

				weight = (int)WeightingNdx.Z;
				heading = SlmLegacy.MakeLWeightDetectorString(weight, detector, "eq") ?? "";
				dt.Columns.Add(heading, typeof(float));
				AddBroadbandConditionalFormat(dt.Columns.Count, weight);

				heading = SlmLegacy.MakeLWeightDetectorString(weight, detector, "max") ?? "";
				dt.Columns.Add(heading, typeof(float));
				AddBroadbandConditionalFormat(dt.Columns.Count, weight);

				heading = SlmLegacy.MakeLWeightDetectorString(weight, -1, "pk (max)") ?? "";
				dt.Columns.Add(heading, typeof(float));
				AddBroadbandConditionalFormat(dt.Columns.Count, weight, false);

				// The max time, its Tms and both exposure columns keep the record's RMS weighting,
				// even though the levels above are fixed to A, C and Z.
				var t = SlmLegacy.MakeLWeightDetectorString((int)rmsWgt, detector, "max");
				heading = t + " " + Resources.GIDS_time;
				dt.Columns.Add(heading, typeof(DateTime));
				DateTimeColumns.Add(dt.Columns.Count);

				heading = t + " Tms";
				dt.Columns.Add(heading, typeof(int));
				NoDecimalFormatColumn.Add(dt.Columns.Count);

				heading = SlmLegacy.MakeLWeightDetectorString((int)rmsWgt, detector, "E") ?? "";
				dt.Columns.Add(heading, typeof(float));
				AddBroadbandConditionalFormat(dt.Columns.Count, (int)rmsWgt, FormatType.SelText);

				heading = SlmLegacy.MakeLWeightDetectorString((int)rmsWgt, detector, " (Pa²s)", "E{0}{1}") ?? "";
				dt.Columns.Add(heading, typeof(float));
				TwoDecimalFormatColumn.Add(dt.Columns.Count);
			}

			// The trigger source column exists only from measurement properties version 19; the
			// row builder applies the same test.
			if (Record.MeasPropsVersion >= 19)
			{
				heading = Resources.GIDS_trigSource;
				dt.Columns.Add(heading, typeof(string));
			}

			heading = Resources.GIDS_trigLevel ?? "";
			dt.Columns.Add(heading, typeof(float));

			// The four MM columns appear only for single-strike processing.
			// FourDecimalFormatColumn receives the position of the last of them, MM 90% (s).
			if (Record.EnableExceedAudioSnapshot)
			{
				if (_marineMammalsMethod == ProcessingType.SingleStrikeEvents)
				{
					heading = "MM RMS";
					dt.Columns.Add(heading, typeof(float));

					heading = "MM SEL";
					dt.Columns.Add(heading, typeof(float));

					heading = "MM Peak";
					dt.Columns.Add(heading, typeof(float));

					heading = "MM 90% (s)";
					dt.Columns.Add(heading, typeof(float));

					FourDecimalFormatColumn.Add(dt.Columns.Count);
				}

				heading = Resources.GIDS_SOUND_RECORD;
				dt.Columns.Add(heading, typeof(string));
			}

			// Each version path below sets both fields to the one-based position of its overload
			// column.
			OverloadColumn = 0;
			ObaOverloadColumn = 0;
			if (recVer < 4)
			{
				heading = Resources.GIDS_overload;
				dt.Columns.Add(heading, typeof(string));
				OverloadColumn = dt.Columns.Count;

				heading = Resources.GIDS_obaOverload;
				dt.Columns.Add(heading, typeof(string));
				ObaOverloadColumn = dt.Columns.Count;

				heading = SlmLegacy.MakeLWeightDetectorString((int)rmsWgt, detector, "E") ?? "";
				dt.Columns.Add(heading, typeof(float));
				AddBroadbandConditionalFormat(dt.Columns.Count, (int)rmsWgt, FormatType.SelText);

				heading = SlmLegacy.MakeLWeightDetectorString((int)rmsWgt, detector, " (Pa²s)", "E{0}{1}") ?? "";
				dt.Columns.Add(heading, typeof(float));
				TwoDecimalFormatColumn.Add(dt.Columns.Count);
			}
			else if((((ILDRecord)Record).PurOptions & 0x200) > 0 && (int)Record.WeatherOption > 0)
			{
				// Weather columns are added only for version 4 and later, when PurOptions bit
				// 0x200 is set and a weather option is chosen. Direction columns hold text for
				// Compass and floats otherwise. For example, Volts gives headings ending " (V)",
				// and any unlisted mode falls back to degrees.
				var t = typeof(float);
				string suffix;
				switch (Record.WindDirection)
				{
					case WindDirection.Compass:
						t = typeof(string);
						suffix = "";
						break;
					case WindDirection.Percent:
						suffix = " (%)";
						break;
					case WindDirection.Volts:
						suffix = " (V)";
						break;
					default:
						suffix = " (°)";
						break;
				}
				var u = " (" + Record.GetPreferredUnits(UnitType.Wind) + ")";
				heading = Resources.GIDS_windSpeed + " @ Lmax" + u;
				dt.Columns.Add(heading, typeof(float));
				heading = Resources.GIDS_windDir + " @ Lmax" + suffix;
				dt.Columns.Add(heading, t);
				heading = Resources.GIDS_gustSpeed + u;
				dt.Columns.Add(heading, typeof(float));
				heading = Resources.GIDS_gustDir + suffix;
				dt.Columns.Add(heading, t);
			}


			// The row builder writes full-octave Leq then LMax bins, then the third-octave ones.
			// These must line up with the headings AddObaHeadings adds here.
			var r = 2;
			AddObaHeadings(dt, r, ObaBandwidth.Both);

			// For version 4 and later the overload flags come after the spectra, where the row
			// builder writes them last.
			if (recVer > 3)
			{
				heading = Resources.GIDS_overload;
				dt.Columns.Add(heading, typeof(string));
				OverloadColumn = dt.Columns.Count;

				heading = Resources.GIDS_obaOverload;
				dt.Columns.Add(heading, typeof(string));
				ObaOverloadColumn = dt.Columns.Count;
			}

			// The markers column ends the table; BuildEventHistoryDataRecord writes no cell for
			// it.
			heading = Resources.GIDS_markers;
			dt.Columns.Add(heading, typeof(string));

			return dt;
		}

		/// <summary>
		/// Builds a data record for event record data.
		/// </summary>
		/// <param name="ei">The event data.</param>
		/// <param name="row">The row where data will be placed.</param>
		/// <param name="col">A sequential index in to a row.</param>
		/// <param name="windDirCol">Wind dir column for setting cell format.</param>
		protected void BuildEventHistoryDataRecord(EventInfo ei, DataRow row, ref int col, ref int windDirCol)
		{
			float fSpl	 = 0f;
			var wsValid = true;

			// Start time is seconds from LDConstants.Epoch, and the same DateTime goes into both
			// the date and the time columns.
			var dt = LDConstants.Epoch;
			dt = dt.AddSeconds(ei.StartTime);
			row[col++] = dt;
			row[col++] = dt;
			if (ei.EventRecordVersion > 3)
			{
				// The sub-second start part fills the Tms column. Values of magnitude 10000 or
				// more are written as 0, so 12500 becomes 0 while 9999 stays.
				fSpl = (float)ei.StartTimeMicro;
				if (Math.Abs(fSpl) >= 10000f)
				{
					fSpl = 0f;
				}
				row[col++] = fSpl;
			}
			// Duration is kept only if it is above 0 and no longer than the record's run time;
			// otherwise it is set to 0. The clamped value is written back to ei and also feeds SEL
			// and SE below. For example, -1 gives a 00:00:00 cell and an SEL for 0 seconds.
			ei.Duration = ei.Duration > 0 && ei.Duration <= ((ILDRecord)Record).RunTimeSeconds ? ei.Duration : 0;
			row[col++] = TimeSpan.FromSeconds(ei.Duration);

			// Computed once but placed by version: right after the max time cells for version 4
			// and later, and after the overload flags for older versions.
			var sel = Record.GetSEL(ei.Leq, ei.Duration);
			var se = Record.GetSE(0, ei.Leq, ei.Duration);

			if (ei.EventRecordVersion < 4)
			{
				row[col++] = ei.Leq;
				row[col++] = ei.MaxSPL;
				dt = LDConstants.Epoch;
				row[col++] = dt.AddSeconds(ei.MaxSPLTime);
				row[col++] = ei.PeakMax;
			}
			else
			{
				row[col++] = ei.LAeq;
				row[col++] = ei.LAmax;
				row[col++] = ei.LApeak;
				row[col++] = ei.LCeq;
				row[col++] = ei.LCmax;
				row[col++] = ei.LCpeak;
				row[col++] = ei.LZeq;
				row[col++] = ei.LZmax;
				row[col++] = ei.LZpeak;

				dt = LDConstants.Epoch;
				row[col++] = dt.AddSeconds(ei.MaxSPLTime);
				// Same clamp as the start Tms: a magnitude of 10000 or more is written as 0.
				fSpl = (float)ei.MaxSPLTimeMicro;
				if (Math.Abs(fSpl) >= 10000f)
				{
					fSpl = 0f;
				}
				row[col++] = fSpl;
				row[col++] = sel;
				row[col++] = se;
			}


			if (Record.MeasPropsVersion >= 19)
			{
				var trigSource = GetTriggerSourceString((TriggerSource)ei.TriggerSource);
				if (Record.MeasProperties.TriggerMethod.data == (int)TriggerMethod.Dynamic)
				{
					trigSource = "Dyn. " + trigSource;
				}
				row[col++] = trigSource;
			}

			row[col++] = ei.TriggerLevel;

			// This must follow the same conditions as the table builder so the MM and sound record
			// cells land under their headings.
			if (Record?.EnableExceedAudioSnapshot ?? false)
			{
				if (_marineMammalsMethod == ProcessingType.SingleStrikeEvents)
				{
					// The event's sound record number indexes the session log's audio data to
					// choose the recording analysed for this row.
					var k = (int)ei.SRNumber;
					_marineMammalColumn = col;
					var audio = Record?.SessionLog.AudioData[k];
					var sr = Record.MeasProperties.SoundRecSampleRate.data;
					// ts is the sample period in seconds; a sample rate of 48000 would give
					// 1/48000, about 20.8 microseconds.
					var ts = 1 / (double)SlmLegacy.GetAudioSampleRate(sr);
					var cal = _mmProtection.GetMeterAudioCalConstant((ILDRecord)Record);
					var samples = _mmProtection.LoadSingleEventSoundRecIntoArray(audio, cal, out var durt);
					var mm = MarineMammalsProtection.ProcessMarineMammalsSingleEventSoundRecords(samples, ts, durt);
					// The four tuple items are written in the order of the headings MM RMS, MM
					// SEL, MM Peak and MM 90% (s).
					row[col++] = mm.Item1;
					row[col++] = mm.Item2;
					row[col++] = mm.Item3;
					row[col++] = mm.Item4;
					// SEL is summed in linear squared form, and only SELs above FishSELThreshold
					// also go into the fish total. These sums accumulate across calls, so each
					// event should be built once per export.
					Record.MarineMammalsSummary.MammalSelSummation += SlmConvert.ToLinearSquared((float)mm.Item2);
					if (mm.Item2 > LDConstants.FishSELThreshold)
					{
						Record.MarineMammalsSummary.FishSelSummation += SlmConvert.ToLinearSquared((float)mm.Item2);
					}
				}

				// _marineMammalColumn holds col before the MM cells. _soundRecordColumn is col +
				// 1, the one-based position of the label cell written next.
				_soundRecordColumn = col + 1;
				row[col++] = $"{Resources.GIDS_SOUND_RECORD} {ei.SRNumber}";
			}

			if (ei.EventRecordVersion < 4)
			{
				row[col++] = ei.OverLoad ? Resources.GIDS_YES : Resources.GIDS_NO;
				row[col++] = ei.ObaOverLoad ? Resources.GIDS_YES : Resources.GIDS_NO;
				row[col++] = sel;
				row[col++] = se;
			}
			else if ((((ILDRecord)Record).PurOptions & 0x200) > 0 && (int)Record.WeatherOption > 0)
			{
				// An LMax wind speed at or below LDConstants.InvalidVal after validation is
				// written unconverted and marks the weather data invalid.
				fSpl = ValidateWeatherValue(ei.LMaxWindSpeed);
				if (fSpl > LDConstants.InvalidVal)
				{
					fSpl = Record.ConvertToPreferredUnits(UnitType.Wind, fSpl);
				}
				else
				{
					wsValid = false;
				}
				row[col++] = fSpl;
				var dir = string.Empty;
				fSpl = SlmConvert.ConvertWindDirection(ei.LMaxWindDir, Record.WindDirection, ref dir);
				// With an invalid speed, the direction cell receives InvalidVal as one-decimal
				// text instead of a direction.
				if (!wsValid)
				{
					row[col++] = LDConstants.InvalidVal.ToString("F1");
				}
				else
				{
					if (Record.WindDirection == WindDirection.Compass)
					{
						row[col++] = dir;
					}
					else
					{
						row[col++] = fSpl;
					}
				}
				// windDirCol receives col just past the LMax direction cell, so the caller can
				// format that column.
				windDirCol = col;
				// An invalid LMax speed forces the gust speed to InvalidVal as well, skipping
				// validation and unit conversion.
				fSpl = wsValid ? ValidateWeatherValue(ei.MaxWindSpeed) : LDConstants.InvalidVal;
				if (fSpl > LDConstants.InvalidVal)
				{
					fSpl = Record.ConvertToPreferredUnits(UnitType.Wind, fSpl);
				}
				row[col++] = fSpl;
				dir = string.Empty;
				fSpl = SlmConvert.ConvertWindDirection(ei.MaxWindDir, Record.WindDirection, ref dir);
				if (!wsValid)
				{
					row[col++] = LDConstants.InvalidVal.ToString("F1");
				}
				else
				{
					if (Record.WindDirection == WindDirection.Compass)
					{
						row[col++] = dir;
					}
					else
					{
						row[col++] = fSpl;
					}
				}
			}

			var j = 0;
			// Full-octave Leq then LMax bins are written only when PurOptions bit 0x02 is set and
			// a full-octave bandwidth exists. Third-octave bins follow under bit 0x01.
			if ((((ILDRecord)Record).PurOptions & 0x02) > 0 && Record.FullOctaveSpectra.bandWidth > 0)
			{
				j = 0;
				for (; j < LDConstants.FullOctaveBins; j++)
				{
					row[col++] = ei.FullOctaveLeq[j];
				}

				j = 0;
				for (; j < LDConstants.FullOctaveBins; j++)
				{
					row[col++] = ei.FullOctaveLMax[j];
				}
			}

			if ((((ILDRecord)Record).PurOptions & 0x01) > 0 && Record.ThirdOctaveSpectra.bandWidth > 0)
			{
				j = 0;
				for (; j < LDConstants.ThirdOctaveBins; j++)
				{
					row[col++] = ei.ThirdOctaveLeq[j];
				}

				j = 0;
				for (; j < LDConstants.ThirdOctaveBins; j++)
				{
					row[col++] = ei.ThirdOctaveLMax[j];
				}
			}

			// For version 4 and later the overload flags are the final cells, matching their place
			// after the spectra in the table.
			if (ei.EventRecordVersion > 3)
			{
				row[col++] = ei.OverLoad ? Resources.GIDS_YES : Resources.GIDS_NO;
				row[col++] = ei.ObaOverLoad ? Resources.GIDS_YES : Resources.GIDS_NO;
			}
		}


		/// <summary>
		/// Builds the event history data.
		/// </summary>
		protected DataTable BuildMarineMammalsEventHistoryDataTable()
		{
			// Create a table to hold the data.
			var dt = new DataTable();
			// One row per strike, with a fixed column list that does not depend on record
			// versions.
			var heading = Resources.GIDS_eventNumber;
			dt.Columns.Add(heading, typeof(int));

			heading = Resources.GIDS_soundRecordNumber;
			dt.Columns.Add(heading, typeof(int));
			// Count after Add is the one-based position, so the sound record number is column 2
			// and the FourDecimal entry below is column 7, MM 90% (s).
			NoDecimalFormatColumn.Add(dt.Columns.Count);

			heading = Resources.GIDS_offsetInSoundRecordSeconds;
			dt.Columns.Add(heading, typeof(double));

			heading = "MM RMS";
			dt.Columns.Add(heading, typeof(float));

			heading = "MM SEL";
			dt.Columns.Add(heading, typeof(float));

			heading = "MM Peak";
			dt.Columns.Add(heading, typeof(float));

			heading = "MM 90% (s)";
			dt.Columns.Add(heading, typeof(float));

			FourDecimalFormatColumn.Add(dt.Columns.Count);

			heading = Resources.GIDS_SOUND_RECORD;
			dt.Columns.Add(heading, typeof(string));

			heading = Resources.GIDS_markers;
			dt.Columns.Add(heading, typeof(string));

			return dt;
		}

		/// <summary>
		/// Builds a data record for event record data.
		/// </summary>
		/// <param name="strike">The event data.</param>
		/// <param name="row">The row where data will be placed.</param>
		/// <param name="col">The column index.</param>
		/// <param name="cnt">The sound record number shown in the row.</param>
		protected void BuildMarineMammalsEventHistoryDataRecord(MarineMammalsData strike, DataRow row, ref int col, int cnt)
		{
			// Writing starts at the sound record number, so col should already be past the event
			// number column; this method does not write that cell.
			row[col++] = strike.AudioRecordNum;
			row[col++] = strike.StartTime;
			// Holds the index of the MM RMS cell as counted by col.
			_marineMammalColumn = col;
			row[col++] = strike.Rms;
			row[col++] = strike.Sel;
			row[col++] = strike.Peak;
			row[col++] = strike.P90;
			// Same accumulation as for single-strike events: every SEL adds to the mammal total,
			// and only those above FishSELThreshold add to the fish total.
			Record.MarineMammalsSummary.MammalSelSummation += SlmConvert.ToLinearSquared((float)strike.Sel);
			if (strike.Sel > LDConstants.FishSELThreshold)
			{
				Record.MarineMammalsSummary.FishSelSummation += SlmConvert.ToLinearSquared((float)strike.Sel);
			}
			// The label uses cnt, not strike.AudioRecordNum, and _soundRecordColumn is the
			// one-based position of that label cell.
			_soundRecordColumn = col + 1;
			row[col++] = $"{Resources.GIDS_SOUND_RECORD} {cnt}";

		}
	}
}
