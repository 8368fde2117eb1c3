/*
 * Writes the summary worksheet of the record export. It creates a named info range, fills the
 * summary and measurement-results sections through helper methods, then adds optional dose, Ln
 * statistics, weather, outdoor preamp and calibration sections. Each row puts its label in column
 * A, its values from column B on, and its unit in the column after the values. One row counter
 * runs through every section: helpers take it and return the row where writing continues, and
 * inline rows advance it with a pre-increment so it points at the last row written. Sections
 * appear only when the record's purchased-option bits, weather setting, preamp availability or
 * calibration-history checks allow them, and readings equal to InvalidVal are written as numbers
 * and then greyed by a conditional format.
 */
using System;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Spreadsheet;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.PrileNix.Base;
using BrireTo.SDK.PrileNix.Interface;
using BrireTo.SDK.MimeMex.Properties;

namespace BrireTo.SDK.PrileNix
{
    using static SlmConstants;
    using static LDCore;
    using static BrireTo.SDK.LorvaDex.Legacy.SlmLegacy;

    public partial class SlmXlsxExport : XlsxExportBase<ISlmRecord>, ISlmXlsxExport
    {
        #region Methods
        /// <summary>
        /// Adds one worksheet to the given workbook and fills it from Record, top to bottom. The
        /// order of the blocks sets the row layout. The invalid-value grey format is attached after
        /// the preamp block, so it covers only the cells used up to that point. The calibration
        /// tables are added after it and fall outside its range. Columns are then auto-sized, and
        /// the notes row is fitted after that.
        /// </summary>
        public override void CreateSummarySheet(XLWorkbook wb)
        {
            int column;
            int lastcolumn = 1;
            int colStats = 1, index = 1;
            float value;
            // Stays true unless the average wind speed comes back as InvalidVal. When false, the
            // gust direction and every wind-direction percentage bin are written as InvalidVal as
            // well.
            bool validWindInfo = true;
            string s = string.Empty, sUnit = string.Empty, temp = string.Empty;

            // The resource title is passed through LimitWorksheetNameLength before the sheet is
            // added, so the sheet name is whatever that method returns.
            var summaryWorksheet = wb.Worksheets.Add(LimitWorksheetNameLength(Resources.GIDS_summary));
            // Sets the sheet-wide defaults first: two-decimal number format and right alignment.
            // Later column and range styles then override these for labels, units and the specific
            // value blocks.
            summaryWorksheet.Style.NumberFormat.SetFormat(GetExcelFormatString(FormatType.F2)).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
            // Column A holds the row labels, so it is left-aligned and bold. Column C is
            // left-aligned because the single-value rows put their unit text there.
            summaryWorksheet.Column(1).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left).Font.SetBold();
            summaryWorksheet.Column(3).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
            DefinedNames definedInfo = new DefinedNames(new DefinedName() { Name = "SummaryInfo", Text = "Sheet1!$B$1:$B$11", });

            int blockStartRow = index = 1;
            colStats = 1; // column A
            lastcolumn = 1;
            value = 0.0F;
            sUnit = temp = s = string.Empty;
            // Registers cells B1:B11 under the workbook name "SummaryInfo", which then refers to
            // the first eleven value cells written by the summary section.
            summaryWorksheet.Range("B1:B11").AddToNamed("SummaryInfo");

            // Each section helper receives the current row and column and returns the row index
            // that the rest of the method continues from. The increment that follows leaves one
            // empty row between sections.
            index = AddSummarySection(summaryWorksheet, index, colStats);
            index++;

            index = AddMeasurementResultsSection(summaryWorksheet, index, colStats);

            // dose
            sUnit = "dB";
            // The dose block is written only when the Dose bit is set in the record's
            // purchased-option mask. Without it, the sheet goes straight from the measurement
            // results to the Ln statistics.
            if ((Record.PurOptions & (uint)PurchasedOption.Dose) > 0)
            {
                s = Resources.GIDS_doseSettings;

                // The heading is written one row below the last used row. Every row after it also
                // moves the counter first with ++index, so the counter ends each row on the row
                // just filled.
                AddSectionHeadingRow(summaryWorksheet, ++index, 1, s, SpartanConstants.SpreadsheetDefaultLastColumn);

                summaryWorksheet.Cell(++index, 1).SetValue(Resources.GIDS_doseName);
                colStats = 2; // column B
                // Each dose channel gets its own column starting at B. For example, with
                // DoseChannels = 2 the names go in B and C, colStats ends at 4, and lastcolumn
                // becomes 3 (column C).
                for (column = 0; column < DoseChannels; column++)
                {
                    summaryWorksheet.Cell(index, colStats).SetValue(Record.Dose[column].doseName);
                    colStats++;
                }
                lastcolumn = colStats - 1;

                // Only the channel-name cells, B through lastcolumn, are right-aligned. The row
                // label in column A keeps its left alignment.
                summaryWorksheet.Range(index, 2, index, lastcolumn).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

                summaryWorksheet.Cell(++index, 1).SetValue(Resources.GIDS_exchangeRate);
                colStats = 2; // column B
                for (column = 0; column < DoseChannels; column++)
                {
                    summaryWorksheet.Cell(index, colStats).SetValue(Record.Dose[column].exchRate + 3);
                    colStats++;
                }
                // After the loop, colStats points one column past the last channel, so the unit
                // lands directly to the right of the values. With two channels it goes in column
                // D.
                summaryWorksheet.Cell(index, colStats).SetValue(sUnit);
                blockStartRow = index;

                summaryWorksheet.Cell(++index, 1).SetValue(Resources.GIDS_threshold);
                colStats = 2; // column B
                for (column = 0; column < DoseChannels; column++)
                {
                    summaryWorksheet.Cell(index, colStats).SetValue(Record.Dose[column].threshold);
                    colStats++;
                }
                summaryWorksheet.Cell(index, colStats).SetValue(sUnit);

                summaryWorksheet.Cell(++index, 1).SetValue(Resources.GIDS_criterionLevel);
                colStats = 2; // column B
                for (column = 0; column < DoseChannels; column++)
                {
                    summaryWorksheet.Cell(index, colStats).SetValue(Record.Dose[column].critLevel);
                    colStats++;
                }
                summaryWorksheet.Cell(index, colStats).SetValue(sUnit);

                summaryWorksheet.Cell(++index, 1).SetValue(Resources.GIDS_criterionDuration);
                colStats = 2; // column B
                for (column = 0; column < DoseChannels; column++)
                {
                    summaryWorksheet.Cell(index, colStats).SetValue(Record.Dose[column].critDuration);
                    colStats++;
                }
                summaryWorksheet.Cell(index, colStats).SetValue("h");

                // Gives the four settings rows, columns B through lastcolumn, one decimal and
                // right alignment. This replaces the sheet default of two decimals for these
                // cells.
                summaryWorksheet.Range(blockStartRow, 2, index, lastcolumn).Style.NumberFormat.SetFormat(GetExcelFormatString(FormatType.F1)).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
                // colStats still holds the column after the last channel from the duration loop,
                // so this left-aligns the unit column of the same four rows.
                summaryWorksheet.Range(blockStartRow, colStats, index, colStats).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                // Combined with the ++index in the next heading call, this leaves one blank row
                // between the settings and the results.
                index++;

                s = Resources.GIDS_results;
                AddSectionHeadingRow(summaryWorksheet, ++index, 1, s, SpartanConstants.SpreadsheetDefaultLastColumn);

                sUnit = "%";

                // dose projections
                summaryWorksheet.Cell(++index, 1).SetValue(Resources.GIDS_dose);
                colStats = 2; // column B
                for (column = 0; column < DoseChannels; column++)
                {
                    value = Record.GetDose(column);
                    // Each dose value cell gets three decimals individually, overriding the
                    // sheet-wide two-decimal default.
                    summaryWorksheet.Cell(index, colStats).SetValue(value).Style.NumberFormat.SetFormat(GetExcelFormatString(FormatType.F3));
                    colStats++;
                }
                summaryWorksheet.Cell(index, colStats).SetValue(sUnit);
                blockStartRow = index;
                lastcolumn = colStats - 1;

                summaryWorksheet.Cell(++index, 1).SetValue(Resources.GIDS_projectedDose);
                colStats = 2; // column B
                for (column = 0; column < DoseChannels; column++)
                {
                    value = Record.GetProjectedDose(column);
                    summaryWorksheet.Cell(index, colStats).SetValue(value).Style.NumberFormat.SetFormat(GetExcelFormatString(FormatType.F3));
                    colStats++;
                }
                summaryWorksheet.Cell(index, colStats).SetValue(sUnit);

                sUnit = "dB";
                summaryWorksheet.Cell(++index, 1).SetValue(Resources.GIDS_twaProjected);
                colStats = 2; // column B
                for (column = 0; column < DoseChannels; column++)
                {
                    value = Record.TWA[column];
                    summaryWorksheet.Cell(index, colStats).SetValue(value).Style.NumberFormat.SetFormat(GetExcelFormatString(FormatType.F2));
                    colStats++;
                }
                summaryWorksheet.Cell(index, colStats).SetValue(sUnit);

                summaryWorksheet.Cell(++index, 1).SetValue("TWA (t)");
                colStats = 2; // column B
                for (column = 0; column < DoseChannels; column++)
                {
                    value = Record.GetCritTwa(column);
                    summaryWorksheet.Cell(index, colStats).SetValue(value).Style.NumberFormat.SetFormat(GetExcelFormatString(FormatType.F2));
                    colStats++;
                }
                summaryWorksheet.Cell(index, colStats).SetValue(sUnit);

                summaryWorksheet.Cell(++index, 1).SetValue("Lep (t)");
                colStats = 2; // column B
                for (column = 0; column < DoseChannels; column++)
                {
                    value = Record.GetLepd(column);
                    summaryWorksheet.Cell(index, colStats).SetValue(value).Style.NumberFormat.SetFormat(GetExcelFormatString(FormatType.F2));
                    colStats++;
                }
                summaryWorksheet.Cell(index, colStats).SetValue(sUnit);

                // Right-aligns the five result rows across the channel columns. The following line
                // left-aligns the unit column, which colStats again points to after the last loop.
                summaryWorksheet.Range(blockStartRow, 2, index, lastcolumn).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                summaryWorksheet.Range(blockStartRow, colStats, index, colStats).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                // Advances past the last result row. The ++index in the statistics heading call
                // then adds one blank row before the Ln block.
                index++;
            }

            // statistics section header
            sUnit = "dB";
            s = Resources.GIDS_LnPercentiles;
            AddSectionHeadingRow(summaryWorksheet, ++index, 1, s, SpartanConstants.SpreadsheetDefaultLastColumn);

            // Sets three decimals on column C from the heading row through the NumLns rows below
            // it, which are the rows the Ln loop fills.
            summaryWorksheet.Range(index, 3, (index + SlmConstants.NumLns), 3).Style.NumberFormat.Format = GetExcelFormatString(FormatType.F3);
            int statCalibratedLWeightingIndex = (int)Record.RmsWeightIndex;
            // Linear integration has no detector index, so -1 is passed and the label carries
            // no detector part.
            var detIdx = Record.Integration == IntegrationMethod.Linear ? -1 : (int)Record.DetectorIndex;
            // When the French NF30 mode is active, the fixed label "LNF" replaces the
            // weighting/detector string for every Ln row.
            var detectorString = Record.IsFrenchNf30Active() ? "LNF" : MakeLWeightDetectorString(statCalibratedLWeightingIndex, detIdx);
            // Stores the heading row on the record, so the Ln values sit in the NumLns rows
            // directly below it.
            Record.FirstStatisticsRow = index;
            for (column = 0; column < SlmConstants.NumLns; column++)
            {
                // Each label joins the detector string with the percentile formatted to two
                // decimals. For example, LnValues[0] = 10 gives "<detectorString> 10.00".
                s = $"{detectorString} {Record.LnValues[column]:F2}";
                summaryWorksheet.Cell(++index, 1).SetValue(s);
                // The second argument to GetLn is true when the record's Ln table version is at or
                // below LegacyLnTableVersion, and false for newer tables.
                value = Record.GetLn(column, (Record.LnInfo.version <= LegacyLnTableVersion), false);
                summaryWorksheet.Cell(index, 2).SetValue(value);
                summaryWorksheet.Cell(index, 3).SetValue(sUnit);
                if (column == 0)
                {
                    blockStartRow = index;
                }
            }
            // Fills Ln value cells in column B with light grey when they lie between -99 and the
            // under-range RMS level for this weighting index.
            summaryWorksheet.Range(blockStartRow, 2, index, 2).AddConditionalFormat().WhenBetween(-99, BroadbandUnderRangeRms[statCalibratedLWeightingIndex]).Fill.SetBackgroundColor(XLColor.LightGray);
            index++;

            // weather section info
            if ((Record.PurOptions & (uint)PurchasedOption.Weather) > 0)
            {
                // Weather rows need both the purchased Weather bit and a weather option above
                // None. If either is missing, the block is skipped and the wind-validity flag
                // stays true.
                if (Record.WeatherOption > WeatherEnable.None)
                {
                    s = Resources.GIDS_weather;
                    AddSectionHeadingRow(summaryWorksheet, ++index, 1, s, SpartanConstants.SpreadsheetDefaultLastColumn);

                    sUnit = Record.GetPreferredUnits(UnitType.Wind);
                    summaryWorksheet.Cell(++index, 1).SetValue(Resources.GIDS_avgWindSpeed);
                    // A result equal to InvalidVal marks a missing reading. Only the average speed
                    // clears validWindInfo, so invalid gust or minimum speeds do not affect the
                    // direction rows.
                    value = ValidateWeatherValue(Record.Weather.WindSpeedAvg);
                    if (value == InvalidVal) validWindInfo = false;
                    // Conversion runs only for readings above InvalidVal and only in English
                    // units. Metric readings and invalid markers are written unchanged.
                    if (value > InvalidVal && Record.UnitsSystem == UnitConversion.English)
                        value = Record.ConvertToPreferredUnits(UnitType.Wind, value);
                    summaryWorksheet.Cell(index, 2).SetValue(value);
                    summaryWorksheet.Cell(index, 3).SetValue(sUnit);

                    summaryWorksheet.Cell(++index, 1).SetValue(Resources.GIDS_gustSpeed);
                    value = ValidateWeatherValue(Record.Weather.WindSpeedMax);
                    if (value > InvalidVal && Record.UnitsSystem == UnitConversion.English)
                        value = Record.ConvertToPreferredUnits(UnitType.Wind, value);
                    summaryWorksheet.Cell(index, 2).SetValue(value);
                    summaryWorksheet.Cell(index, 3).SetValue(sUnit);

                    summaryWorksheet.Cell(++index, 1).SetValue(Resources.GIDS_minWindSpeed);
                    value = ValidateWeatherValue(Record.Weather.WindSpeedMin);
                    if (value > InvalidVal && Record.UnitsSystem == UnitConversion.English)
                        value = Record.ConvertToPreferredUnits(UnitType.Wind, value);
                    summaryWorksheet.Cell(index, 2).SetValue(value);
                    summaryWorksheet.Cell(index, 3).SetValue(sUnit);

                    // The gust-direction label carries the direction unit text from WindDirUnits,
                    // indexed by the record's wind-direction setting.
                    temp = $"{Resources.GIDS_gustDir} ({SlmConstants.WindDirUnits[(int)Record.WindDirection]})";
                    summaryWorksheet.Cell(++index, 1).SetValue(temp);
                    value = SlmConvert.ConvertWindDirection(Record.Weather.WindDirMax, Record.WindDirection, ref temp);
                    sUnit = SlmConstants.WindDirUnits[(int)Record.WindDirection];
                    // With invalid wind data the direction text becomes InvalidVal formatted with
                    // one decimal, so the cell will parse as a number and pick up the grey invalid
                    // format.
                    temp = validWindInfo ? temp : InvalidVal.ToString("F1");
                    summaryWorksheet.Cell(index, 2).SetValue(temp);
                    // Text that parses as a float is rewritten as a number, so number formats and
                    // the InvalidVal conditional format apply to it. Text that does not parse
                    // stays a string in column B.
                    if (float.TryParse(temp, out value))
                    {
                        summaryWorksheet.Cell(index, 2).SetValue(value);
                        summaryWorksheet.Cell(index, 2).SetDataType(XLDataType.Number);
                    }
                    summaryWorksheet.Cell(index, 3).SetValue(sUnit);

                    // Wind direction stats
                    summaryWorksheet.Cell(++index, 1).SetValue(Resources.GIDS_windDirection);
                    column = 0;
                    colStats = 2;
                    while (column < SlmConstants.WindDirStatsBins)
                    {
                        // The bin headers take every second entry of WindDirs: bins 0, 1, 2 use
                        // entries 0, 2, 4.
                        summaryWorksheet.Cell(index, colStats).SetValue(WindDirs[column * 2]);
                        column++;
                        colStats++;
                    }
                    // colStats is one past the last bin here, so the bold and alignment range
                    // reaches one column beyond the headers.
                    summaryWorksheet.Range(index, 2, index, colStats).Style.Font.Bold = true;
                    summaryWorksheet.Range(index, 2, index, colStats).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                    index++;
                    column = 0;
                    colStats = 2;
                    while (column < SlmConstants.WindDirStatsBins)
                    {
                        // When wind data is invalid, every bin gets InvalidVal instead of the
                        // record's percentage.
                        value = validWindInfo ? Record.GetWindyDirPercentage(column) : InvalidVal;
                        summaryWorksheet.Cell(index, colStats).SetValue(value);
                        column++;
                        colStats++;
                    }
                    summaryWorksheet.Range(index, 2, index, colStats).Style.NumberFormat.Format = GetExcelFormatString(FormatType.F2);
                    summaryWorksheet.Range(index, 2, index, colStats).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

                    // Temp and Humidity
                    sUnit = Record.GetPreferredUnits(UnitType.Temp);
                    value = ValidateWeatherValue(Record.Weather.ADC1Avg);
                    // In English units the label comes from a fixed resource and the reading is
                    // converted. Otherwise the label is built from the record's ADC1 description
                    // plus avg/max/min text, and the value is written as stored.
                    if (Record.UnitsSystem == UnitConversion.English)
                    {
                        temp = Resources.GIDS_avgTemp;
                        if (value > InvalidVal)
                            value = Record.ConvertToPreferredUnits(UnitType.Temp, value);
                    }
                    else
                        temp = $"{Record.ADC1Description} {Resources.GIDS_avg}";
                    
                    summaryWorksheet.Cell(++index, 1).SetValue(temp);
                    summaryWorksheet.Cell(index, 2).SetValue(value);
                    summaryWorksheet.Cell(index, 3).SetValue(sUnit);

                    value = ValidateWeatherValue(Record.Weather.ADC1Max);
                    if (Record.UnitsSystem == UnitConversion.English)
                    {
                        temp = Resources.GIDS_maxTemp;
                        if (value > InvalidVal)
                            value = Record.ConvertToPreferredUnits(UnitType.Temp, value);
                    }
                    else
                        temp = $"{Record.ADC1Description} {Resources.GIDS_max}";

                    summaryWorksheet.Cell(++index, 1).SetValue(temp);
                    summaryWorksheet.Cell(index, 2).SetValue(value);
                    summaryWorksheet.Cell(index, 3).SetValue(sUnit);

                    value = ValidateWeatherValue(Record.Weather.ADC1Min);
                    if (Record.UnitsSystem == UnitConversion.English)
                    {
                        temp = Resources.GIDS_minTemp;
                        if (value > InvalidVal)
                            value = Record.ConvertToPreferredUnits(UnitType.Temp, value);
                    }
                    else
                        temp = $"{Record.ADC1Description} {Resources.GIDS_min}";

                    summaryWorksheet.Cell(++index, 1).SetValue(temp);
                    summaryWorksheet.Cell(index, 2).SetValue(value);
                    summaryWorksheet.Cell(index, 3).SetValue(sUnit);

                    // Humidity follows the same rule as temperature but uses the ADC2 readings and
                    // the ADC2 description for metric labels.
                    sUnit = Record.GetPreferredUnits(UnitType.Humidity);
                    value = ValidateWeatherValue(Record.Weather.ADC2Avg);
                    if (Record.UnitsSystem == UnitConversion.English)
                    {
                        temp = Resources.GIDS_avgHumidity;
                        if (value > InvalidVal)
                            value = Record.ConvertToPreferredUnits(UnitType.Humidity, value);
                    }
                    else
                        temp = $"{Record.ADC2Description} {Resources.GIDS_avg}";

                    summaryWorksheet.Cell(++index, 1).SetValue(temp);
                    summaryWorksheet.Cell(index, 2).SetValue(value);
                    summaryWorksheet.Cell(index, 3).SetValue(sUnit);

                    value = ValidateWeatherValue(Record.Weather.ADC2Max);
                    if (Record.UnitsSystem == UnitConversion.English)
                    {
                        temp = Resources.GIDS_maxHumidity;
                        if (value > InvalidVal)
                            value = Record.ConvertToPreferredUnits(UnitType.Humidity, value);
                    }
                    else
                        temp = $"{Record.ADC2Description} {Resources.GIDS_max}";

                    summaryWorksheet.Cell(++index, 1).SetValue(temp);
                    summaryWorksheet.Cell(index, 2).SetValue(value);
                    summaryWorksheet.Cell(index, 3).SetValue(sUnit);

                    value = ValidateWeatherValue(Record.Weather.ADC2Min);
                    if (Record.UnitsSystem == UnitConversion.English)
                    {
                        temp = Resources.GIDS_minHumidity;
                        if (value > InvalidVal)
                            value = Record.ConvertToPreferredUnits(UnitType.Humidity, value);
                    }
                    else
                        temp = $"{Record.ADC2Description} {Resources.GIDS_min}";

                    summaryWorksheet.Cell(++index, 1).SetValue(temp);
                    summaryWorksheet.Cell(index, 2).SetValue(value);
                    summaryWorksheet.Cell(index, 3).SetValue(sUnit);

                    // Barometer, rain and hail rows exist only in English units. In metric units
                    // the weather block ends after the humidity minimum.
                    if (Record.UnitsSystem == UnitConversion.English)
                    {
                        sUnit = Record.GetPreferredUnits(UnitType.Barometer);
                        temp = Resources.GIDS_barometerAvg;
                        value = ValidateWeatherValue(Record.Weather.ADC3Avg);
                        if (value > InvalidVal)
                            value = Record.ConvertToPreferredUnits(UnitType.Barometer, value);
                        summaryWorksheet.Cell(++index, 1).SetValue(temp);
                        summaryWorksheet.Cell(index, 2).SetValue(value);
                        summaryWorksheet.Cell(index, 3).SetValue(sUnit);

                        lastcolumn = index;
                        temp = Resources.GIDS_barometerHigh;
                        value = ValidateWeatherValue(Record.Weather.ADC3Max);
                        if (value > InvalidVal)
                            value = Record.ConvertToPreferredUnits(UnitType.Barometer, value);
                        summaryWorksheet.Cell(++index, 1).SetValue(temp);
                        summaryWorksheet.Cell(index, 2).SetValue(value);
                        summaryWorksheet.Cell(index, 3).SetValue(sUnit);

                        temp = Resources.GIDS_barometerLow;
                        value = ValidateWeatherValue(Record.Weather.ADC3Min);
                        if (value > InvalidVal)
                            value = Record.ConvertToPreferredUnits(UnitType.Barometer, value);
                        summaryWorksheet.Cell(++index, 1).SetValue(temp);
                        summaryWorksheet.Cell(index, 2).SetValue(value);
                        summaryWorksheet.Cell(index, 3).SetValue(sUnit);

                        sUnit = Record.GetPreferredUnits(UnitType.RainAccum);
                        temp = Resources.GIDS_rainAccumulation;
                        value = ValidateWeatherValue(Record.Weather.RainTotal);
                        if (value > InvalidVal)
                            value = Record.ConvertToPreferredUnits(UnitType.RainAccum, value);
                        summaryWorksheet.Cell(++index, 1).SetValue(temp);
                        summaryWorksheet.Cell(index, 2).SetValue(value);
                        summaryWorksheet.Cell(index, 3).SetValue(sUnit);

                        sUnit = Record.GetPreferredUnits(UnitType.RainMaxIntensity);
                        temp = Resources.GIDS_rainMaxRate;
                        value = ValidateWeatherValue(Record.Weather.RainMaxRate);
                        if (value > InvalidVal)
                            value = Record.ConvertToPreferredUnits(UnitType.RainMaxIntensity, value);
                        summaryWorksheet.Cell(++index, 1).SetValue(temp);
                        summaryWorksheet.Cell(index, 2).SetValue(value);
                        summaryWorksheet.Cell(index, 3).SetValue(sUnit);

                        // Three decimals cover the barometer rows through the rain max-rate row.
                        // The rain duration row below keeps the sheet default.
                        summaryWorksheet.Range(lastcolumn, 2, index, 2).Style.NumberFormat.Format = GetExcelFormatString(FormatType.F3);

                        sUnit = "s";
                        temp = Resources.GIDS_rainDuration;
                        value = ValidateWeatherValue(Record.Weather.RainDuration); // rain duration is already in s
                        summaryWorksheet.Cell(++index, 1).SetValue(temp);
                        summaryWorksheet.Cell(index, 2).SetValue(value);
                        summaryWorksheet.Cell(index, 3).SetValue(sUnit);

                        sUnit = Record.GetPreferredUnits(UnitType.HailAccum);
                        temp = Resources.GIDS_hailAccumulation;
                        value = ValidateWeatherValue(Record.Weather.HailTotal);
                        if (value > InvalidVal)
                            value = Record.ConvertToPreferredUnits(UnitType.HailAccum, value);
                        summaryWorksheet.Cell(++index, 1).SetValue(temp);
                        summaryWorksheet.Cell(index, 2).SetValue(value);
                        summaryWorksheet.Cell(index, 3).SetValue(sUnit);

                        lastcolumn = index;
                        sUnit = Record.GetPreferredUnits(UnitType.HailMaxIntensity);
                        temp = Resources.GIDS_hailMaxRate;
                        value = ValidateWeatherValue(Record.Weather.HailMaxRate);
                        if (value > InvalidVal)
                            value = Record.ConvertToPreferredUnits(UnitType.HailMaxIntensity, value);
                        summaryWorksheet.Cell(++index, 1).SetValue(temp);
                        summaryWorksheet.Cell(index, 2).SetValue(value);
                        summaryWorksheet.Cell(index, 3).SetValue(sUnit);

                        summaryWorksheet.Range(lastcolumn, 2, index, 2).Style.NumberFormat.Format = GetExcelFormatString(FormatType.F3);

                        sUnit = "s";
                        temp = Resources.GIDS_hailDuration;
                        value = ValidateWeatherValue(Record.Weather.HailDuration);
                        summaryWorksheet.Cell(++index, 1).SetValue(temp);
                        summaryWorksheet.Cell(index, 2).SetValue(value);
                        summaryWorksheet.Cell(index, 3).SetValue(sUnit);
                    }
                }
            }

            // Outdoor preamp
            if (Record.IsOutdoorPreampAvailable())
            {
                // Two increments with no pre-increment on the heading call leave one blank row
                // above the preamp heading.
                index++;
                index++;
                s = Resources.GIDS_environmentalPreamplifier;
                AddSectionHeadingRow(summaryWorksheet, index, 1, s, SpartanConstants.SpreadsheetDefaultLastColumn);

                // Two pairs of model numbers map to the two preamp labels written in column B.
                if ((Record.EnvPreampInfo.modelnum == 426) || (Record.EnvPreampInfo.modelnum == 2102))
                {
                    temp = "426A12";
                }
                else if ((Record.EnvPreampInfo.modelnum == 2103) || (Record.EnvPreampInfo.modelnum == 8451))
                {
                    temp = "PRM2103";
                }
                summaryWorksheet.Cell(++index, 1).SetValue(Resources.GIDS_PREAMPLIFIER);
                summaryWorksheet.Cell(index, 2).SetValue(temp);

                temp = Resources.GIDS_SERIAL_NUMBER;
                summaryWorksheet.Cell(++index, 1).SetValue(temp);
                // The serial number is stored as a float and shown through the "000000" format,
                // which pads to six digits. For example, 1234 displays as 001234.
                value = (float)Record.EnvPreampInfo.serialnum;
                summaryWorksheet.Cell(index, 2).SetValue(value);
                summaryWorksheet.Cell(index, 2).Style.NumberFormat.Format = "000000";

                sUnit = Record.GetPreferredUnits(UnitType.Temp);
                temp = Resources.GIDS_temperatureMax;
                summaryWorksheet.Cell(++index, 1).SetValue(temp);
                value = Record.EnvPreampData.TempMax;
                // Magnitudes above 1000 are replaced with InvalidVal, for example -9999 becomes
                // InvalidVal. Only in-range values are converted to the preferred temperature
                // unit.
                if (Math.Abs(value) > 1000f)
                    value = InvalidVal;
                else
                    value = Record.ConvertToPreferredUnits(UnitType.Temp, value);
                summaryWorksheet.Cell(index, 2).SetValue(value);
                summaryWorksheet.Cell(index, 3).SetValue(sUnit);

                temp = Resources.GIDS_dewPointMax;
                summaryWorksheet.Cell(++index, 1).SetValue(temp);
                value = Record.EnvPreampData.DewMax;
                if (Math.Abs(value) > 1000f)
                    value = InvalidVal;
                else
                    value = Record.ConvertToPreferredUnits(UnitType.Temp, value);
                summaryWorksheet.Cell(index, 2).SetValue(value);
                summaryWorksheet.Cell(index, 3).SetValue(sUnit);

                temp = Resources.GIDS_dewPointMin;
                summaryWorksheet.Cell(++index, 1).SetValue(temp);
                value = Record.EnvPreampData.DewMin;
                if (Math.Abs(value) > 1000f)
                    value = InvalidVal;
                else
                    value = Record.ConvertToPreferredUnits(UnitType.Temp, value);
                summaryWorksheet.Cell(index, 2).SetValue(value);
                summaryWorksheet.Cell(index, 3).SetValue(sUnit);

                sUnit = Record.GetPreferredUnits(UnitType.Humidity);
                temp = Resources.GIDS_relativeHumidityMax;
                summaryWorksheet.Cell(++index, 1).SetValue(temp);
                // Relative humidity gets the same out-of-range replacement but no unit conversion.
                value = Record.EnvPreampData.RHMax;
                if (Math.Abs(value) > 1000f)
                    value = InvalidVal;
                summaryWorksheet.Cell(index, 2).SetValue(value);
                summaryWorksheet.Cell(index, 3).SetValue(sUnit);

                temp = Resources.GIDS_relativeHumidityMin;
                summaryWorksheet.Cell(++index, 1).SetValue(temp);
                value = Record.EnvPreampData.RHMin;
                if (Math.Abs(value) > 1000f)
                    value = InvalidVal;
                summaryWorksheet.Cell(index, 2).SetValue(value);
                summaryWorksheet.Cell(index, 3).SetValue(sUnit);
            }

            // finish up
            index++;
            index++;

            // apply invalid color
            summaryWorksheet.RangeUsed().AddConditionalFormat().WhenEqualOrLessThan(InvalidVal + 0.05).Font.SetFontColor(XLColor.LightGray);

            // cal tables
            colStats = 1; // column A

            // Each calibration table is added only when its history check passes. The return value
            // and the increment that follows move the row counter below the table.
            if (Record.IsValidCalHistoryAvailable())
            {
                index = AddCalHistorySection(summaryWorksheet, index, colStats);
                index++;
            }

            if (Record.IsValidCalCheckHistoryAvailable())
            {
                index = AddCalCheckHistorySection(summaryWorksheet, index, colStats);
                index++;
            }

            // Columns are sized to their content first. AutoFitNotesRow then runs on the sheet
            // after those widths are set.
            summaryWorksheet.Columns().AdjustToContents();
            AutoFitNotesRow(summaryWorksheet);
        }
        #endregion
    }
}
