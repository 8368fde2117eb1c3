/*
 * Fills one data row of a measurement-history sheet from an IntervalInfo, and adds the
 * octave-spectrum headings that label part of that row. BuildMeasurementHistoryDataRecord writes
 * cells in a fixed order through a shared column cursor. It writes optional GPS cells, the start,
 * run and pause times, level statistics with their times, exceedance counters, dose, Ln, weather,
 * overload and spectrum cells. Each optional block is gated by bits of Record.PurOptions and other
 * record settings. Along the way it records side positions in gpsColumn, gustDirCol,
 * _soundRecordColumn and DateTimeColumns for later formatting. AddObaHeadings adds typed float
 * columns for the same spectrum blocks, gated by the same PurOptions bits and bandWidth checks,
 * and registers a conditional format per column.
 */
using System;
using System.Data;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.PrileNix.Base;
using BrireTo.SDK.PrileNix.Interface;
using BrireTo.SDK.MimeMex.Properties;
using static BrireTo.SDK.LorvaDex.Core.SlmConstants;
using static BrireTo.SDK.LorvaDex.Legacy.SlmLegacy;
using static BrireTo.SDK.LorvaDex.Core.SlmConstants;
using static BrireTo.SDK.MimeMex.Properties.Resources;

namespace BrireTo.SDK.PrileNix
{
	public partial class SlmXlsxExport : XlsxExportBase<ISlmRecord>, ISlmXlsxExport
	{
        #region Methods
        #region Common Methods



        /// <summary>
        /// Writes cells starting at col and leaves col just past the last cell written, so the
        /// caller can keep appending to the same row. gustDirCol is assigned only when the weather
        /// block runs; otherwise the caller's value is left as it was.
        /// </summary>
        protected void BuildMeasurementHistoryDataRecord(IntervalInfo interval, DataRow row, ref int col, ref int gustDirCol,
                                                            out int gpsColumn)
        {
            string dblString = string.Empty;
            float dblAlt = 0;
            bool validWeatherOption = true;

            // A gpsColumn of -1 means no GPS cells were written. DateTimeColumns is cleared so it
            // holds only this row's positions.
            gpsColumn = -1;
            DateTimeColumns.Clear();
            // Bit 2048 together with a nonzero GPSControl reserves three cells: latitude,
            // longitude and altitude.
            if ((Record.PurOptions & 2048) > 0 && Record.GPSControl != 0)
            {
                bool okAdd = false;
                if (Record.MeterType == MeterType.LxT)
                {
                    // On LxT a GpsFlags value below 3 counts as no fix; other meter types accept
                    // any positive value. For example, GpsFlags 1 on an LxT writes the three
                    // no-sync cells.
                    okAdd = (interval.GpsFlags >= 3); //takt 3 or greater has valid GPS data
                }
                else //640,831C and takt3
                {
                    okAdd = (interval.GpsFlags > 0);
                }

                if (okAdd)
                {
                    // gpsColumn is the zero-based index of the latitude cell, the first of the
                    // three GPS cells.
                    gpsColumn = col;
                    // Degrees and minutes are shown with minutes to three decimals, e.g. deg 45
                    // and min 12.3456 give "45°12.346'".
                    dblString = (interval.Latitude.deg).ToString() + "°" + interval.Latitude.min.ToString("F3") + "'";
                    // The text is built before the range check, but an out-of-range degree value
                    // or a minute value outside 0 to below 60 writes GIDS_invalid instead.
                    bool valid = (interval.Latitude.deg <= 180) && (interval.Latitude.deg >= -90) &&
                                    (interval.Latitude.min >= 0) && interval.Latitude.min < 60;
                    row[col++] = valid ? dblString : Resources.GIDS_invalid;
                    valid = (interval.Longitude.deg <= 360) && (interval.Longitude.deg >= -180) &&
                                    (interval.Longitude.min >= 0) && interval.Longitude.min < 60;
                    dblString = (interval.Longitude.deg).ToString() + "°" + interval.Longitude.min.ToString("F3") + "'";
                    row[col++] = valid ? dblString : Resources.GIDS_invalid;

                    // Altitude has no range check; it is converted to the preferred unit and
                    // written as text with one decimal, e.g. 123.45 becomes "123.5" followed by
                    // the unit string.
                    dblAlt = Record.ConvertToPreferredUnits(UnitType.Altitude, interval.Altitude);
                    string units = Record.GetPreferredUnits(UnitType.Altitude);
                    dblString = string.Format("{0:F1} {1}", dblAlt, units);
                    row[col++] = dblString;
                }
                else
                {
                    // Writing three placeholders keeps the column count the same whether or not a
                    // fix is present.
                    row[col++] = GIDS_noSync;
                    row[col++] = GIDS_noSync;
                    row[col++] = GIDS_noSync;
                }
            }

            // various date and time formats for start time, run, pause, and total
            try
            {
                // The start time fills two consecutive cells. Because col++ in the index runs
                // before AddSeconds, a throw from the first call has already advanced col once.
                // The catch adds the second step, so both slots stay reserved.
                row[col++] = Epoch.AddSeconds(interval.StartTime);
                row[col++] = Epoch.AddSeconds(interval.StartTime);
            }
            catch
            {
                col++; // keep spacing even
            }

            try
            {
                // TimeSpan.FromSeconds throws OverflowException when the value is out of range.
                // col has already advanced, so the cell stays empty but keeps its place. The same
                // holds for the next two time cells.
                row[col++] = TimeSpan.FromSeconds(interval.RunTime + interval.PauseTime);
            }
            catch
            {
            }
            try
            {
                row[col++] = TimeSpan.FromSeconds(interval.RunTime);
            }
            catch
            {
            }
            try
            {
                row[col++] = TimeSpan.FromSeconds(interval.PauseTime);
            }
            catch
            {
            }
            // When snapshots are enabled, one cell is always written: a numbered sound-record
            // label if audio data exists, else a blank. _soundRecordColumn stores col + 1, which
            // is one past the zero-based index of that cell.
            if (Record.MeasSnapShotEnable && Record.SessionLog.AudioData.Count > 0)
            {
                _soundRecordColumn = col + 1;
                row[col++] = GIDS_SOUND_RECORD + " " + interval.SRNumber.ToString();
            }
            else if (Record.MeasSnapShotEnable)
            {
                _soundRecordColumn = col + 1;
                row[col++] = " ";
            }
               
            row[col++] = interval.Leq;
            row[col++] = interval.SEL;
            row[col++] = interval.Min;
            try
            {
                row[col++] = Epoch.AddSeconds(interval.MinTime);
            }
            catch
            {
            }
            // col now points past the Min-time cell, so the stored value is that cell's index plus
            // one. For example, a time cell at index 10 stores 11, matching the col + 1 convention
            // used for _soundRecordColumn.
            DateTimeColumns.Add(col);
            row[col++] = interval.Max;
            try
            {
                row[col++] = Epoch.AddSeconds(interval.MaxTime);
            }
            catch
            {
            }
            DateTimeColumns.Add(col);
            row[col++] = interval.Peak;
            try
            {
                row[col++] = Epoch.AddSeconds(interval.PeakMaxTime);
            }
            catch
            {
            }
            DateTimeColumns.Add(col);

            // Each event counter contributes a count cell followed by a duration cell, giving 2 ×
            // NumEventCounters cells.
            for (int ndx = 0; ndx < NumEventCounters; ndx++)
            {
                row[col++] = interval.ExceedCnts[ndx].count;
                row[col++] = interval.ExceedCnts[ndx].duration;
            }

            // Bit 64 adds one TWA cell per dose channel.
            if ((Record.PurOptions & 64) > 0)
            {
                for (int ndx = 0; ndx < DoseChannels; ndx++)
                {
                    row[col++] = interval.TWA[ndx];
                }
            }

            for (int ndx = 0; ndx < NumLns; ndx++)
            {
                row[col++] = interval.LnValues[ndx];
            }


            if (Record.TaktMetricEnable > 0)
            {
                row[col++] = interval.LTm5;
            }

            // Any SEA value below InvalidVal is raised to InvalidVal before it is written.
            dblAlt = interval.SEA;
            if (dblAlt < InvalidVal)
                dblAlt = InvalidVal;
            row[col++] = dblAlt;

            // add linear, A-Weitghted, cfactor, Lwi, Lweq, penalty
            row[col++] = interval.LCeq;
            row[col++] = interval.LAeq;
            // The derived difference is written between the two levels it comes from, e.g. LCeq
            // 80.0 and LAeq 72.5 give 7.5.
            dblAlt = (interval.LCeq - interval.LAeq);
            row[col++] = dblAlt; // C-A
            row[col++] = interval.LwIeq;
            row[col++] = interval.Lweq;
            row[col++] = (interval.LwIeq - interval.Lweq); // LwI - Lw

            // The weather block needs bit 512 and any weather option above None.
            if ((Record.PurOptions & 512) > 0 &&
                Record.WeatherOption > WeatherEnable.None)
            {
                // Only the average wind speed decides validWeatherOption. It becomes false when
                // that value is not above InvalidVal or when the unit system is not SI. In that
                // case the direction bins and the max direction below are forced to InvalidVal.
                dblAlt = ValidateWeatherValue(interval.Weather.WindSpeedAvg);
                if (dblAlt > InvalidVal && Record.UnitsSystem == UnitConversion.SI)
                {
                    dblAlt = Record.ConvertToPreferredUnits(UnitType.Wind, dblAlt);
                }
                else
                {
                    validWeatherOption = false;
                }

                row[col++] = dblAlt;
                // Max and min wind speeds are converted only when valid and in SI, but they never
                // change validWeatherOption.
                dblAlt = ValidateWeatherValue(interval.Weather.WindSpeedMax);
                if (dblAlt > InvalidVal && Record.UnitsSystem == UnitConversion.SI)
                {
                    dblAlt = Record.ConvertToPreferredUnits(UnitType.Wind, dblAlt);
                }

                row[col++] = dblAlt;
                dblAlt = ValidateWeatherValue(interval.Weather.WindSpeedMin);
                if (dblAlt > InvalidVal && Record.UnitsSystem == UnitConversion.SI)
                {
                    dblAlt = Record.ConvertToPreferredUnits(UnitType.Wind, dblAlt);
                }

                row[col++] = dblAlt;
                // Writes WindDirStatsBins percentage cells, all InvalidVal when validWeatherOption
                // is false.
                for (int ndx = 0; ndx < WindDirStatsBins; ndx++)
                {
                    dblAlt = validWeatherOption ? ValidateWeatherValue(Record.GetWindyDirPercentage(interval.Weather, ndx)) : InvalidVal;
                    row[col++] = dblAlt;
                }

                dblString = string.Empty;
                // ConvertWindDirection returns the numeric direction and also fills dblString with
                // its text form through the ref argument.
                dblAlt = SlmConvert.ConvertWindDirection(interval.Weather.WindDirMax, Record.WindDirection, ref dblString, false);

                if (!validWeatherOption)
                {
                    dblAlt = InvalidVal;
                    dblString = dblAlt.ToString();
                }

                // Compass mode writes text, and a sentinel rendered without a format is rewritten
                // with "F1" so it looks the same as other sentinel cells. Other modes write the
                // number.
                if (Record.WindDirection == WindDirection.Compass)
                {
                    if (dblString == InvalidVal.ToString())
                    {
                        dblString = InvalidVal.ToString("F1");
                    }
                    row[col++] = dblString;
                }
                else
                {
                    row[col++] = dblAlt;
                }
                // gustDirCol is one past the zero-based index of the direction cell just written.
                gustDirCol = col;

                // ADC1 values are converted as temperature and ADC2 values as humidity. Each is
                // converted only when valid and in SI; otherwise it is written as returned by
                // ValidateWeatherValue.
                dblAlt = ValidateWeatherValue(interval.Weather.ADC1Avg);
                if (dblAlt > InvalidVal && Record.UnitsSystem == UnitConversion.SI)
                {
                    dblAlt = Record.ConvertToPreferredUnits(UnitType.Temp, dblAlt);
                }

                row[col++] = dblAlt;
                dblAlt = ValidateWeatherValue(interval.Weather.ADC1Max);
                if (dblAlt > InvalidVal && Record.UnitsSystem == UnitConversion.SI)
                {
                    dblAlt = Record.ConvertToPreferredUnits(UnitType.Temp, dblAlt);
                }

                row[col++] = dblAlt;
                dblAlt = ValidateWeatherValue(interval.Weather.ADC1Min);
                if (dblAlt > InvalidVal && Record.UnitsSystem == UnitConversion.SI)
                {
                    dblAlt = Record.ConvertToPreferredUnits(UnitType.Temp, dblAlt);
                }

                row[col++] = dblAlt;
                dblAlt = ValidateWeatherValue(interval.Weather.ADC2Avg);
                if (dblAlt > InvalidVal && Record.UnitsSystem == UnitConversion.SI)
                {
                    dblAlt = Record.ConvertToPreferredUnits(UnitType.Humidity, dblAlt);
                }

                row[col++] = dblAlt;
                dblAlt = ValidateWeatherValue(interval.Weather.ADC2Max);
                if (dblAlt > InvalidVal && Record.UnitsSystem == UnitConversion.SI)
                {
                    dblAlt = Record.ConvertToPreferredUnits(UnitType.Humidity, dblAlt);
                }

                row[col++] = dblAlt;
                dblAlt = ValidateWeatherValue(interval.Weather.ADC2Min);
                if (dblAlt > InvalidVal && Record.UnitsSystem == UnitConversion.SI)
                {
                    dblAlt = Record.ConvertToPreferredUnits(UnitType.Humidity, dblAlt);
                }

                row[col++] = dblAlt;
                // The nine barometer, rain and hail cells exist only in SI. In other unit systems
                // the row is nine cells shorter from here on.
                if (Record.UnitsSystem == UnitConversion.SI)
                {
                    dblAlt = ValidateWeatherValue(interval.Weather.ADC3Avg);
                    if (dblAlt > InvalidVal)
                    {
                        dblAlt = Record.ConvertToPreferredUnits(UnitType.Barometer, dblAlt);
                    }

                    row[col++] = dblAlt;
                    dblAlt = ValidateWeatherValue(interval.Weather.ADC3Max);
                    if (dblAlt > InvalidVal)
                    {
                        dblAlt = Record.ConvertToPreferredUnits(UnitType.Barometer, dblAlt);
                    }

                    row[col++] = dblAlt;
                    dblAlt = ValidateWeatherValue(interval.Weather.ADC3Min);
                    if (dblAlt > InvalidVal)
                    {
                        dblAlt = Record.ConvertToPreferredUnits(UnitType.Barometer, dblAlt);
                    }

                    row[col++] = dblAlt;

                    dblAlt = ValidateWeatherValue(interval.Weather.RainTotal);
                    if (dblAlt > InvalidVal)
                    {
                        dblAlt = Record.ConvertToPreferredUnits(UnitType.RainAccum, dblAlt);
                    }

                    row[col++] = dblAlt;
                    dblAlt = ValidateWeatherValue(interval.Weather.RainMaxRate);
                    if (dblAlt > InvalidVal)
                    {
                        dblAlt = Record.ConvertToPreferredUnits(UnitType.RainMaxIntensity, dblAlt);
                    }

                    row[col++] = dblAlt;
                    // Rain and hail durations are validated but not unit-converted.
                    dblAlt = ValidateWeatherValue(interval.Weather.RainDuration);
                    row[col++] = dblAlt;
                    dblAlt = ValidateWeatherValue(interval.Weather.HailTotal);
                    if (dblAlt > InvalidVal)
                    {
                        dblAlt = Record.ConvertToPreferredUnits(UnitType.HailAccum, dblAlt);
                    }

                    row[col++] = dblAlt;
                    dblAlt = ValidateWeatherValue(interval.Weather.HailMaxRate);
                    if (dblAlt > InvalidVal)
                    {
                        dblAlt = Record.ConvertToPreferredUnits(UnitType.HailMaxIntensity, dblAlt);
                    }

                    row[col++] = dblAlt;
                    dblAlt = ValidateWeatherValue(interval.Weather.HailDuration);
                    row[col++] = dblAlt;
                }
            }

            // Overload count and duration are always written. The OBA overload pair is added when
            // either spectrum block below is enabled.
            row[col++] = interval.CurrentOverloads.count;
            row[col++] = interval.CurrentOverloads.duration;
            if (((Record.PurOptions & 2) > 0 && Record.FullOctaveSpectra.bandWidth > 0) ||
                ((Record.PurOptions & 1) > 0 && Record.ThirdOctaveSpectra.bandWidth > 0))
            {
                row[col++] = interval.CurrentOverloads.OBAcount;
                row[col++] = interval.CurrentOverloads.OBAduration;
            }
            if ((Record.PurOptions & 2) > 0 && Record.FullOctaveSpectra.bandWidth > 0)
            {
                // The 1/1 values are read from the FullOctaveSpectra arrays at indexes 1, 4, 7 and
                // so on, stepping by 3 below ThirdOctaveBins. The overall, max and min arrays each
                // fill the same number of cells in that order.
                for (int ndx = 1; ndx < ThirdOctaveBins; ndx += 3)
                {
                    row[col++] = interval.FullOctaveSpectra.overallSpectra[ndx];
                }
                for (int ndx = 1; ndx < ThirdOctaveBins; ndx += 3)
                {
                    row[col++] = interval.FullOctaveSpectra.maxSpectra[ndx];
                }
                for (int ndx = 1; ndx < ThirdOctaveBins; ndx += 3)
                {
                    row[col++] = interval.FullOctaveSpectra.minSpectra[ndx];
                }
            }
            // Bit 1 with a nonzero bandwidth writes every third-octave bin for overall, then max,
            // then min.
            if ((Record.PurOptions & 1) > 0 && Record.ThirdOctaveSpectra.bandWidth > 0)
            {
                for (int ndx = 0; ndx < ThirdOctaveBins; ndx++)
                {
                    row[col++] = interval.ThirdOctaveSpectra.overallSpectra[ndx];
                }
                for (int ndx = 0; ndx < ThirdOctaveBins; ndx++)
                {
                    row[col++] = interval.ThirdOctaveSpectra.maxSpectra[ndx];
                }
                for (int ndx = 0; ndx < ThirdOctaveBins; ndx++)
                {
                    row[col++] = interval.ThirdOctaveSpectra.minSpectra[ndx];
                }
            }
            // The tonality cell needs bit 262144, the 1/1 block enabled and Z weighting for the
            // octave bands.
            if ((Record.PurOptions & 262144) > 0
                && (Record.PurOptions & 2) > 0 && Record.FullOctaveSpectra.bandWidth > 0
                && Record.ObaWeightIndex == WeightingNdx.Z)
            {
                float[] fullOct = new float[FullOctaveBins];
                dblAlt = 0;
                // The loop stops at whichever limit is reached first. fullOct[ndx] takes
                // overallSpectra[1 + 3 × ndx], so ndx 2 reads index 7.
                for (int ndx = 0, index = 1; ndx < FullOctaveBins && index < ThirdOctaveBins; ndx++, index += 3)
                {
                    fullOct[ndx] = interval.FullOctaveSpectra.overallSpectra[index];
                }
                dblAlt = Record.CalcTonality(fullOct);
                row[col++] = dblAlt;
            }

        }



        /// <summary>
        /// Adds float columns in the order eq, max, min. Only the first numSpectra of these are
        /// added, capped at three by rowHeading.Length, and numSpectra 0 adds none. The band
        /// argument chooses which gated blocks are added.
        /// </summary>
        protected void AddObaHeadings(DataTable dt, int numSpectra, ObaBandwidth band = ObaBandwidth.Both)
        {
            string[] rowHeading = new string[3];



            string frequency = string.Empty;
            string headColumn = string.Empty;
            int oba = (int)Record.ObaWeightIndex;
            // The eq heading uses detector -1 under Linear integration. The max and min headings
            // always use DetectorIndex.
            int detector = Record.Integration == IntegrationMethod.Linear ? -1 : (int)Record.DetectorIndex;

            // A band of ThirdOctave or Both selects the block gated on bit 2 and the
            // FullOctaveSpectra bandwidth. It adds FullOctaveBins columns per spectrum and passes
            // ThirdOctave to the label and format helpers.
            if ((ObaBandwidth.ThirdOctave == band) || (ObaBandwidth.Both == band))
            {
                // see if there are any full octaves to output, only record needs to have purchased options
                if ((Record.PurOptions & 2) > 0 && Record.FullOctaveSpectra.bandWidth > 0)
                {
                    rowHeading[0] = MakeLWeightDetectorString(oba, detector, "eq ", "1/1 L{0}{1}");
                    rowHeading[1] = MakeLWeightDetectorString(oba, (int)Record.DetectorIndex, "max ", "1/1 L{0}{1}");
                    rowHeading[2] = MakeLWeightDetectorString(oba, (int)Record.DetectorIndex, "min ", "1/1 L{0}{1}");

                    for (int spectra = 0; spectra < numSpectra && spectra < rowHeading.Length; spectra++)
                    {
                        for (int ndx = 0; ndx < FullOctaveBins; ndx++)
                        {
                            frequency = GetObaFrequencyLabel(ObaBandwidth.ThirdOctave, ndx);
                            headColumn = frequency;
                            // Each heading is the spectrum prefix followed by the bin's frequency
                            // label. DataTable rejects duplicate column names, so the labels must
                            // differ between bins.
                            headColumn = string.Format("{0}{1}", rowHeading[spectra], frequency);
                            dt.Columns.Add(headColumn, typeof(float));
                            // dt.Columns.Count after Add is the new column's zero-based index plus
                            // one, the same convention as the positions recorded while building
                            // rows.
                            AddObaConditionalFormat(ObaBandwidth.ThirdOctave, dt.Columns.Count, ndx);
                        }
                    }
                }
            }
            // add the third octaves
            if ((ObaBandwidth.FullOctave == band) || (ObaBandwidth.Both == band))
            {
                // see if there are any third octaves to output, only record needs to have purchased options
                if ((Record.PurOptions & 1) > 0 && Record.ThirdOctaveSpectra.bandWidth > 0)
                {
                    // A band of FullOctave or Both selects the block gated on bit 1 and the
                    // ThirdOctaveSpectra bandwidth. It adds ThirdOctaveBins columns per spectrum
                    // and passes FullOctave to the helpers.
                    rowHeading[0] = MakeLWeightDetectorString(oba, detector, "eq ", "1/3 L{0}{1}");
                    rowHeading[1] = MakeLWeightDetectorString(oba, (int)Record.DetectorIndex, "max ", "1/3 L{0}{1}");
                    rowHeading[2] = MakeLWeightDetectorString(oba, (int)Record.DetectorIndex, "min ", "1/3 L{0}{1}");

                    for (int spectra = 0; spectra < numSpectra && spectra < rowHeading.Length; spectra++)
                    {
                        for (int ndx = 0; ndx < ThirdOctaveBins; ndx++)
                        {
                            frequency = GetObaFrequencyLabel(ObaBandwidth.FullOctave, ndx);
                            headColumn = frequency;
                            headColumn = string.Format("{0}{1}", rowHeading[spectra], frequency);
                            dt.Columns.Add(headColumn, typeof(float));
                            AddObaConditionalFormat(ObaBandwidth.FullOctave, dt.Columns.Count, ndx);
                        }
                    }
                }
            }
        }
        #endregion
        #endregion
    }
}
