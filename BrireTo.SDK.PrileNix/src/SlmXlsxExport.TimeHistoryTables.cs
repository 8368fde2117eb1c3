/*
 * Builds the column layouts and row values that a spreadsheet export of a sound level meter record
 * uses for its time history sheets, and turns a trigger source into a readable label.
 * BuildEventTimeHistoryDataTable creates the columns for event time history, and
 * BuildEventTimeHistoryDataRecord fills one row of that table from a given column onward, in the
 * same order. BuildTimeHistoryDataTable lays out the main time history table from a list of item
 * descriptors. As it adds columns, it records 1-based column positions in shared members
 * (DateTimeColumns, OverloadColumn, ObaOverloadColumn, the wind direction columns) and registers
 * conditional formats keyed by those positions. The private helpers handle compass-direction
 * columns, duplicate column names and placeholder characters in metric names.
 */
using System;
using System.Data;
using System.Collections.Generic;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.PrileNix.Base;
using BrireTo.SDK.PrileNix.Interface;
using BrireTo.SDK.MimeMex.Properties;

namespace BrireTo.SDK.PrileNix
{
    public partial class SlmXlsxExport : XlsxExportBase<ISlmRecord>, ISlmXlsxExport, IXlsxExport<ISlmRecord>, IDisposable
    {
        /// <summary>
        /// Runs three switches over the same source. The first sets the weighting index (A=0, C=1,
        /// Z=2) or, for spectrum sources, the spectrum kind and the All/Any text. The second sets
        /// the detector index (Impulse=0, Fast=1, Slow=2) or, for spectrum sources, the spectrum
        /// number. The third builds the label. For example, CFast gives weightingNdx 1 and
        /// detectorNdx 1, so the label is MakeLWeightDetectorString(1, 1, ""). Sources that no case
        /// names return an empty string.
        /// </summary>
        public string GetTriggerSourceString(TriggerSource source)
        {
            string name = string.Empty;
            string detector = string.Empty;
            string weighting = string.Empty;
            string detectorWeighting = string.Empty;
            // Starts at -1, which is what MakeLWeightDetectorString receives when the first or
            // second switch does not assign a value.
            int weightingNdx = -1;
            int detectorNdx = -1;

            switch (source)
            {
                case TriggerSource.AFast:
                case TriggerSource.AImpulse:
                case TriggerSource.ALinear:
                case TriggerSource.APeak:
                case TriggerSource.ASlow:
                    // The weighting index depends only on the letter: A maps to 0, C to 1 and Z to
                    // 2, whatever the detector.
                    weightingNdx = 0;
                    break;
                case TriggerSource.CFast:
                case TriggerSource.CImpulse:
                case TriggerSource.CLinear:
                case TriggerSource.CPeak:
                case TriggerSource.CSlow:
                    weightingNdx = 1;
                    break;
                case TriggerSource.ZFast:
                case TriggerSource.ZImpulse:
                case TriggerSource.ZLinear:
                case TriggerSource.ZPeak:
                case TriggerSource.ZSlow:
                    weightingNdx = 2;
                    break;
                case TriggerSource.ObaFullSpectrum1All:
                case TriggerSource.ObaFullSpectrum2All:
                case TriggerSource.ObaFullSpectrum3All:
                case TriggerSource.ObaFullSpectrum4All:
                    // Spectrum sources leave weightingNdx at -1. They only fill the text parts
                    // that the third switch joins.
                    detector = Resources.GIDS_FullSpectra;
                    detectorWeighting = Resources.GIDS_All;
                    break;
                case TriggerSource.ObaFullSpectrum1Any:
                case TriggerSource.ObaFullSpectrum2Any:
                case TriggerSource.ObaFullSpectrum3Any:
                case TriggerSource.ObaFullSpectrum4Any:
                    detector = Resources.GIDS_FullSpectra;
                    detectorWeighting = Resources.GIDS_Any;
                    break;
                case TriggerSource.ObaThirdSpectrum1All:
                case TriggerSource.ObaThirdSpectrum2All:
                case TriggerSource.ObaThirdSpectrum3All:
                case TriggerSource.ObaThirdSpectrum4All:
                    detector = Resources.GIDS_ThirdSpectra;
                    detectorWeighting = Resources.GIDS_All;
                    break;
                case TriggerSource.ObaThirdSpectrum1Any:
                case TriggerSource.ObaThirdSpectrum2Any:
                case TriggerSource.ObaThirdSpectrum3Any:
                case TriggerSource.ObaThirdSpectrum4Any:
                    detector = Resources.GIDS_ThirdSpectra;
                    detectorWeighting = Resources.GIDS_Any;
                    break;
                default:
                    detector = string.Empty;
                    detectorWeighting = string.Empty;
                    weightingNdx = -1;
                    break;
            }

            switch (source)
            {
                // The peak sources are not listed here, so they fall to the default case, which
                // sets detectorNdx to -1.
                case TriggerSource.AImpulse:
                case TriggerSource.CImpulse:
                case TriggerSource.ZImpulse:
                    detectorNdx = 0;
                    break;
                case TriggerSource.AFast:
                case TriggerSource.CFast:
                case TriggerSource.ZFast:
                    detectorNdx = 1;
                    break;
                case TriggerSource.ASlow:
                case TriggerSource.CSlow:
                case TriggerSource.ZSlow:
                    detectorNdx = 2;
                    break;
                case TriggerSource.ALinear:
                case TriggerSource.CLinear:
                case TriggerSource.ZLinear:
                    // Linear sources also use -1 as the detector index, the same value that
                    // BuildEventTimeHistoryDataTable passes when Record.Integration is Linear.
                    detectorNdx = -1;
                    break;
                case TriggerSource.ObaFullSpectrum1All:
                case TriggerSource.ObaThirdSpectrum1All:
                case TriggerSource.ObaFullSpectrum1Any:
                case TriggerSource.ObaThirdSpectrum1Any:
                    // For spectrum sources, the variable named weighting holds the spectrum number
                    // 1 to 4, not a frequency weighting.
                    weighting = "1";
                    break;
                case TriggerSource.ObaFullSpectrum2All:
                case TriggerSource.ObaThirdSpectrum2All:
                case TriggerSource.ObaFullSpectrum2Any:
                case TriggerSource.ObaThirdSpectrum2Any:
                    weighting = "2";
                    break;
                case TriggerSource.ObaFullSpectrum3All:
                case TriggerSource.ObaThirdSpectrum3All:
                case TriggerSource.ObaFullSpectrum3Any:
                case TriggerSource.ObaThirdSpectrum3Any:
                    weighting = "3";
                    break;
                case TriggerSource.ObaFullSpectrum4All:
                case TriggerSource.ObaThirdSpectrum4All:
                case TriggerSource.ObaFullSpectrum4Any:
                case TriggerSource.ObaThirdSpectrum4Any:
                    weighting = "4";
                    break;
                default:
                    weighting = string.Empty;
                    detectorNdx = -1;
                    break;
            }

            switch (source)
            {
                case TriggerSource.Spl1:
                    name = "SPL 1";
                    break;
                case TriggerSource.Peak1:
                    name = "Peak 1";
                    break;
                case TriggerSource.ALinear:
                case TriggerSource.CLinear:
                case TriggerSource.ZLinear:
                    // Linear and peak sources differ from the detector sources only in the suffix
                    // passed here ("eq" or "pk"). Both reach this point with detectorNdx -1.
                    name = SlmLegacy.MakeLWeightDetectorString(weightingNdx, detectorNdx, "eq");
                    break;
                case TriggerSource.APeak:
                case TriggerSource.CPeak:
                case TriggerSource.ZPeak:
                    name = SlmLegacy.MakeLWeightDetectorString(weightingNdx, detectorNdx, "pk");
                    break;
                case TriggerSource.AFast:
                case TriggerSource.CFast:
                case TriggerSource.ZFast:
                case TriggerSource.AImpulse:
                case TriggerSource.CImpulse:
                case TriggerSource.ZImpulse:
                case TriggerSource.ASlow:
                case TriggerSource.CSlow:
                case TriggerSource.ZSlow:
                    name = SlmLegacy.MakeLWeightDetectorString(weightingNdx, detectorNdx, "");
                    break;
                case TriggerSource.RunningLeq:
                    name = Resources.GIDS_RunningLeq ?? "";
                    break;
                case TriggerSource.ObaFullSpectrum1All:
                case TriggerSource.ObaThirdSpectrum1All:
                case TriggerSource.ObaFullSpectrum2All:
                case TriggerSource.ObaThirdSpectrum2All:
                case TriggerSource.ObaFullSpectrum3All:
                case TriggerSource.ObaThirdSpectrum3All:
                case TriggerSource.ObaFullSpectrum4All:
                case TriggerSource.ObaThirdSpectrum4All:
                case TriggerSource.ObaFullSpectrum1Any:
                case TriggerSource.ObaThirdSpectrum1Any:
                case TriggerSource.ObaFullSpectrum2Any:
                case TriggerSource.ObaThirdSpectrum2Any:
                case TriggerSource.ObaFullSpectrum3Any:
                case TriggerSource.ObaThirdSpectrum3Any:
                case TriggerSource.ObaFullSpectrum4Any:
                case TriggerSource.ObaThirdSpectrum4Any:
                    // For example, ObaThirdSpectrum2Any produces the ThirdSpectra resource text,
                    // then " 2 (", then the Any resource text, then ")".
                    name = $"{detector} {weighting} ({detectorWeighting})";
                    break;
                default:
                    break;
            }

            return name;
        }

        /// <summary>
        /// Columns are event (string), record number (int) and time (float), then one level column,
        /// then optionally gust speed and direction, then the OBA bins.
        /// BuildEventTimeHistoryDataRecord writes values in this same order, so the two methods
        /// must change together. Any exception, including one from an empty Events list, is caught,
        /// and the table is returned with the columns added up to that point.
        /// </summary>
        protected DataTable BuildEventTimeHistoryDataTable()
        {
            System.Data.DataTable result = new System.Data.DataTable();
            try
            {
                string name = Resources.GIDS_event;
                result.Columns.Add(name, typeof(string));
                name = Resources.GIDS_recordNum;
                result.Columns.Add(name, typeof(int));
                name = Resources.GIDS_time;
                result.Columns.Add(name, typeof(float));

                // Add levels
                int weightingNdx = (int)Record.RmsWeightIndex;
                // When integration is Linear, the level label is built without a detector index
                // (-1). Otherwise it uses the record's detector.
                int detectorIndex = (Record.Integration == IntegrationMethod.Linear) ? -1 :
                    (int)Record.DetectorIndex;

                name = SlmLegacy.MakeLWeightDetectorString(weightingNdx, detectorIndex, "eq");
                result.Columns.Add(name, typeof(float));

                // result.Columns.Count right after an add is the 1-based position of the column
                // just added. The conditional format methods here are keyed that way.
                AddBroadbandConditionalFormat(result.Columns.Count, weightingNdx, FormatType.TimeHistory);

                // Add met
                if ((Record?.Events?[0].ETHData?.EventTHRecordVersion > 1) &&
                    ((((ILDRecord)Record).PurOptions & 512u) > 0) &&
                    ((int)Record.WeatherOption > (int)WeatherEnable.None))
                {
                    System.Type metType = typeof(float);
                    string units1 = string.Empty;
                    // A compass direction is written as text, so the column becomes a string
                    // column with no unit suffix. Percent and volts get their unit in the heading.
                    // Any other mode is labeled in degrees.
                    switch (Record.WindDirection)
                    {
                        case WindDirection.Compass:
                            metType = typeof(string);
                            units1 = "";
                            break;
                        case WindDirection.Percent:
                            units1 = " (%)";
                            break;
                        case WindDirection.Volts:
                            units1 = " (V)";
                            break;
                        default:
                            units1 = " (°)";
                            break;
                    }

                    string units = string.Empty;
                    string name1 = Resources.GIDS_gustSpeed;
                    units = " (" + Record.GetPreferredUnits(UnitType.Wind) + ")";
                    name = name1 + units;
                    result.Columns.Add(name, typeof(float));
                    name = Resources.GIDS_gustDir + units1;
                    result.Columns.Add(name, metType);
                }

                // Add OBA bins
                int oba_start = 1;
                // Only the first event's OBA size decides the bin headings. A size equal to
                // FullOctaveBins selects full-octave labels, and any other positive size selects
                // third-octave labels.
                int oba_size = Record.Events[0].ETHData.ObaSize;
                if (oba_size > 0)
                {
                    ObaBandwidth bandNdx = (LDConstants.FullOctaveBins == oba_size) ? ObaBandwidth.FullOctave : ObaBandwidth.ThirdOctave;
                    AddObaHeadings(result, oba_start, bandNdx);
                }
            }
            catch { }

            return result;
        }

        /// <summary>
        /// Writes one sample into row, starting at col and advancing it past every cell written. On
        /// return, col points at the next free column for the caller. The cells follow the layout
        /// of BuildEventTimeHistoryDataTable: level, then the optional gust speed and direction,
        /// then ObaSize OBA values.
        /// </summary>
        protected void BuildEventTimeHistoryDataRecord(EventTimeHistoryManager ethm, DataRow row, int sample, ref int col)
        {
            float val;
            bool metSuccess = true;
            val = ethm.ETHRecs[sample].level;
            row[col] = val;
            col++;
            // Uses the same three tests as the table builder, but reads the record version from
            // ethm instead of from the record's first event.
            if ((ethm?.EventTHRecordVersion > 1) && ((((ILDRecord)Record).PurOptions & 512u) > 0) &&
                ((int)Record.WeatherOption > (int)WeatherEnable.None))
            {
                val = ValidateWeatherValue(ethm.ETHRecs[sample].wind.max_speed);

                // A speed that ValidateWeatherValue returns at or below InvalidVal is written as
                // it is, without unit conversion. It also marks the direction cell as invalid.
                if (val > LDConstants.InvalidVal)
                {
                    val = Record.ConvertToPreferredUnits(UnitType.Wind, val);
                }
                else
                {
                    metSuccess = false;
                }

                row[col] = val;

                col++;
                string vDir = string.Empty;
                // The direction conversion always runs. For compass mode it writes the text into
                // vDir through the ref argument, and its numeric result is used for the other
                // modes.
                val = SlmConvert.ConvertWindDirection(ethm.ETHRecs[sample].wind.direction,
                    Record.WindDirection, ref vDir, false);

                if (metSuccess == false)
                {
                    // When the speed is invalid, the direction cell receives InvalidVal formatted
                    // with one decimal as a string, whatever the direction mode.
                    row[col] = LDConstants.InvalidVal.ToString("F1");
                }
                else if (Record.WindDirection == WindDirection.Compass)
                {
                    row[col] = vDir;
                }
                else
                {
                    row[col] = val;
                }
                col++;
            }

            // One cell per OBA bin. The count comes from ethm.ObaSize, so it must match the number
            // of OBA headings the table was built with.
            for (int ndx = 0; ndx < ethm.ObaSize; ndx++)
            {
                val = ethm.ETHRecs[sample].oba[ndx];
                row[col] = val;
                col++;
            }
        }

        /// <summary>
        /// Builds the main time history table from thItems. It returns through gustCol and
        /// aveWindDirCol the 1-based positions of the gust and average wind direction columns, and
        /// these keep their incoming values if those items are absent. It also sets several
        /// members: _tmsEnabled, DurFracIndex, DateTimeColumns, OverloadColumn, ObaOverloadColumn
        /// and the record's direction columns. With grouping and pinning on, nextNdx walks
        /// Record.TimeHistOptions.MetricsAllOrdered alongside the items and fills the gaps with
        /// placeholder columns.
        /// </summary>
        protected DataTable BuildTimeHistoryDataTable(IList<stTHItemInfo_t> thItems, ref int gustCol, ref int aveWindDirCol)
        {
            System.Data.DataTable result = new System.Data.DataTable();

            string name = Resources.GIDS_recordNum;
            result.Columns.Add(name, typeof(int));
            name = Resources.GIDS_recordType;
            result.Columns.Add(name, typeof(string));
            name = Resources.GIDS_date;
            result.Columns.Add(name, typeof(DateTime));
            // Records the 1-based position of the date column, which is 3 here. The time column
            // below is recorded as 4.
            DateTimeColumns.Add(result.Columns.Count);
            name = Resources.GIDS_time;
            result.Columns.Add(name, typeof(DateTime));
            DateTimeColumns.Add(result.Columns.Count);

            // TMS
            if (Record.THMngr.DurFracEnable)
            {
                _tmsEnabled = true;
                name = "Tms";
                result.Columns.Add(name, typeof(int));
                // DurFracIndex is taken from the unordered item list first. After
                // ReorderMetricsList it is remapped through MetricsOrderMapping, which is skipped
                // if the index falls outside the mapping.
                Record.THMngr.DurFracIndex = Record.THMngr.GetTmsIndex(thItems);
            }

            ReorderMetricsList();
            if (_groupMetrics && Record.THMngr.DurFracEnable)
            {
                if (Record.TimeHistOptions.MetricsOrderMapping.Count > Record.THMngr.DurFracIndex)
                {
                    Record.THMngr.DurFracIndex = Record.TimeHistOptions.MetricsOrderMapping[Record.THMngr.DurFracIndex];
                }
            }

            int count = thItems.Count;
            int nextNdx = 0;
            for (int index = 0; index < count; ++index)
            {
                stTHItemInfo_t sItem = thItems[index];
                string description = sItem.label;
                string units = " (" + Record.GetPreferredUnits(sItem.unitType) + ")";

                // An end tag adds no column. It only advances nextNdx by one, so the placeholder
                // walk stays in step.
                if ((sItem.id == THOptionId.THOP_METRICS_END_TAG))
                {
                    nextNdx++;
                    continue;
                }

                if (_groupMetrics && _pinMetrics)
                {
                    // Before each item, adds one placeholder string column for every ordered
                    // metric from nextNdx up to the item's order. Each placeholder name has its
                    // markers filled in according to the current item's type.
                    for (; nextNdx < sItem.order; ++nextNdx)
                    {
                        string output = Record.TimeHistOptions.MetricsAllOrdered[nextNdx].Item2;
                        output = FillInWeightingAndDetector(output, sItem.type, Record.ObaWeightIndex.ToString());
                        AddColumnHandleDuplicates(result, output);
                    }
                }

                System.Type colType = typeof(float);
                string name1 = string.Empty;
                string name2 = string.Empty;
                int ndx = sItem.ndx;
                THOptionId id = sItem.id;
                THOptionType type = sItem.type;
                bool match = true;
                switch (type)
                {
                    case THOptionType.FullOctave:
                        colType = typeof(float);
                        // Adds one float column per full-octave bin, named from the description
                        // and the frequency label without "Hz". Each bin gets its own conditional
                        // format at that column's 1-based position.
                        for (int index2 = 0; index2 < LDConstants.FullOctaveBins; ++index2)
                        {
                            name2 = SlmConstants.GetObaFrequencyLabel(ObaBandwidth.FullOctave, index2, LabelFormat.NoHz, true, "");
                            name = $"{description} {name2}";
                            result.Columns.Add(name, colType);
                            AddObaConditionalFormat(ObaBandwidth.FullOctave,
                                result.Columns.Count, index2, FormatType.TimeHistory);
                        }
                        if (_groupMetrics && _pinMetrics)
                        {
                            // Together with the nextNdx++ at the end of the loop body, a
                            // full-octave item moves nextNdx forward 12 slots. A third-octave item
                            // below moves it 36.
                            nextNdx += 11;
                        }
                        break;
                    case THOptionType.ThirdOctave:
                        colType = typeof(float);
                        for (int index3 = 0; index3 < LDConstants.ThirdOctaveBins; ++index3)
                        {
                            name2 = SlmConstants.GetObaFrequencyLabel(ObaBandwidth.ThirdOctave, index3, LabelFormat.NoHz, true, "");
                            name = $"{description} {name2}";
                            result.Columns.Add(name, colType);
                            AddObaConditionalFormat(ObaBandwidth.ThirdOctave,
                                result.Columns.Count, index3, FormatType.TimeHistory);
                        }
                        if (_groupMetrics && _pinMetrics)
                        {
                            nextNdx += 35;
                        }
                        break;
                    default:
                        name1 = description;
                        match = false;
                        break;
                }

                // Items of any type other than the two octave types reach this branch. They get
                // exactly one column, whose name and type are decided by id and then by the
                // weather rules.
                if (match == false)
                {
                    colType = typeof(float);
                    match = true;
                    switch (id)
                    {
                        case THOptionId.THOP_SOUND_MET_SPEED_MAX_METRICS:
                        case THOptionId.THOP_SOUND_MET_DIREC_MAX_METRICS:
                        case THOptionId.THOP_SOUND_MET_DIREC_RAW_METRICS:
                            name1 = description + units;
                            break;
                        case THOptionId.Ln1:
                        case THOptionId.Ln2:
                        case THOptionId.Ln3:
                        case THOptionId.Ln4:
                        case THOptionId.Ln5:
                        case THOptionId.Ln6:
                            {
                                // The Ln offset is the item's id minus Ln1, looked up through the
                                // global THOptions table at sItem.ndx. For example, Ln3 gives off
                                // 2, and the name is the weighting/detector label followed by
                                // LnValues[2] with two decimals, such as "…90.00".
                                int off = (int)TimeHistoryOptions.THOptions[ndx].id - (int)THOptionId.Ln1;
                                WeightingNdx weighting = Record.RmsWeightIndex;
                                int detector = (Record.Integration == IntegrationMethod.Linear) ? -1 : (int)Record.DetectorIndex;
                                var label = SlmLegacy.MakeLWeightDetectorString((int)weighting, detector, "");
                                name1 = $"{label}{Record.LnValues[off]:F2}";
                                break;
                            }
                        default:
                            match = false;
                            break;
                    }

                    if (match == false)
                    {
                        if (THOptionType.Weather == sItem.type)
                        {
                            // metOn is true only for WeatherInt. When it is true, wind speeds use
                            // the record's WindUnits and the ADC1 and ADC2 names come from the
                            // record's ADC descriptions. When it is false, ADC2 uses the fixed
                            // humidity labels and ADC1 keeps the item label.
                            bool metOn = (WeatherEnable.WeatherInt == Record.WeatherOption);
                            switch (id)
                            {
                                case THOptionId.AvgWindSpeed:
                                    description = Resources.GIDS_windSpeed;
                                    if (metOn)
                                    {
                                        units = " (" + Record.WindUnits + ")";
                                    }
                                    break;
                                case THOptionId.AvgWindDir:
                                    // Stores the column count before the add, which is the 0-based
                                    // index of the direction column about to be added. gustCol and
                                    // aveWindDirCol below are taken after the add, so they are
                                    // 1-based.
                                    Record.WindDirectionColumn = result.Columns.Count;
                                    HandleCompass(ref units, ref colType);
                                    break;
                                case THOptionId.GustSpeed:
                                    description = Resources.GIDS_gustSpeed;
                                    if (metOn)
                                    {
                                        units = " (" + Record.WindUnits + ")";
                                    }
                                    break;
                                case THOptionId.GustDir:
                                    Record.GustDirectionColumn = result.Columns.Count;
                                    HandleCompass(ref units, ref colType);
                                    break;
                                case THOptionId.ADC1Avg:
                                    description = metOn ? $"{Resources.GIDS_avg} {Record.ADC1Description}" : description;
                                    break;
                                case THOptionId.ADC1Max:
                                    description = metOn ? $"{Resources.GIDS_max} {Record.ADC1Description}" : description;
                                    break;
                                case THOptionId.ADC1Min:
                                    description = metOn ? $"{Resources.GIDS_min} {Record.ADC1Description}" : description;
                                    break;
                                case THOptionId.ADC2Avg:
                                    description = metOn ? $"{Resources.GIDS_avg} {Record.ADC2Description}" : Resources.GIDS_avgHumidity ?? "";
                                    break;
                                case THOptionId.ADC2Max:
                                    description = metOn ? $"{Resources.GIDS_max} {Record.ADC2Description}" : Resources.GIDS_maxHumidity ?? "";
                                    break;
                                case THOptionId.ADC2Min:
                                    description = metOn ? $"{Resources.GIDS_min} {Record.ADC2Description}" : Resources.GIDS_minHumidity ?? "";
                                    break;
                                case THOptionId.ADC3Avg:
                                    description = Resources.GIDS_pressureAvg ?? "";
                                    break;
                                case THOptionId.ADC3Max:
                                    description = Resources.GIDS_pressureMax ?? "";
                                    break;
                                case THOptionId.ADC3Min:
                                    description = Resources.GIDS_pressureMin ?? "";
                                    break;
                                case THOptionId.RainAccumulation:
                                    description = Resources.GIDS_rainAccumulation ?? "";
                                    break;
                                case THOptionId.HailAccumulation:
                                    description = Resources.GIDS_hailAccumulation ?? "";
                                    break;
                                case THOptionId.RainDuration:
                                    description = Resources.GIDS_rainDuration ?? "";
                                    break;
                                case THOptionId.HailDuration:
                                    description = Resources.GIDS_hailDuration ?? "";
                                    break;
                                default:
                                    break;
                            }
                        }
                        else
                        {
                            // Items of any type other than Weather lose the unit suffix and are
                            // named by their description alone.
                            units = string.Empty;
                        }

                        name1 = description + units;
                    }

                    name = name1;

                    bool success;
                    do
                    {
                        success = true;
                        try
                        {
                            // On a name clash, a leading space is prepended and the add is retried
                            // until it succeeds. For example, a second "Leq" becomes " Leq" and a
                            // third becomes "  Leq".
                            result.Columns.Add(name, colType);
                        }
                        catch (DuplicateNameException)
                        {
                            name = " " + name;
                            success = false;
                        }
                    } while (success == false);

                    if (THOptionId.GustDir == id)
                    {
                        gustCol = result.Columns.Count;
                    }
                    else if (THOptionId.AvgWindDir == id)
                    {
                        aveWindDirCol = result.Columns.Count;
                    }

                    // The condition format is looked up by id and the new column's 1-based
                    // position. It is kept only when AddTimeHistoryConditionalFormat returns one.
                    LDConditionalFormat tmpCf = AddTimeHistoryConditionalFormat(id, result.Columns.Count, FormatType.TimeHistory);
                    if (tmpCf != null)
                    {
                        BroadbandUnderRangeFormat.Add(tmpCf);
                    }
                }

                // Every item that is not an end tag advances nextNdx once. The octave cases add
                // their extra steps above.
                nextNdx++;
            }

            // group flexible metrics list after others
            if (_groupMetrics && _pinMetrics)
            {
                // Fills placeholder columns for the remaining ordered metrics up to index 269,
                // with markers resolved as for the Normal type. MetricsAllOrdered must therefore
                // hold at least 270 entries when grouping and pinning are on.
                for (; nextNdx < 270; nextNdx++)
                {
                    string output = Record.TimeHistOptions.MetricsAllOrdered[nextNdx].Item2;
                    output = FillInWeightingAndDetector(output, THOptionType.Normal, Record.ObaWeightIndex.ToString());
                    AddColumnHandleDuplicates(result, output);
                }
            }

            // OVLD column
            OverloadColumn = 0;
            // Both overload positions are reset to 0 first. ObaOverloadColumn stays 0 when the OBA
            // overload column is not shown, and OverloadColumn becomes the 1-based position of the
            // OVLD column.
            ObaOverloadColumn = 0;
            name = "OVLD";
            result.Columns.Add(name, typeof(string));
            OverloadColumn = result.Columns.Count;

            if (ShowTimeHistoryObaOverloadColumn)
            {
                name = "OBA OVLD";
                result.Columns.Add(name, typeof(string));
                ObaOverloadColumn = result.Columns.Count;
            }

            // Markers column
            name = Resources.GIDS_markers;
            // The markers and band columns are always the last two columns, after the overload
            // columns.
            result.Columns.Add(name, typeof(string));

            // Band column
            name = Resources.GIDS_Band;
            result.Columns.Add(name, typeof(string));

            return result;
        }

        /// <summary>
        /// Changes the column only for compass mode: it becomes a string column with no unit
        /// suffix. For any other mode, units and colType keep their values.
        /// </summary>
        private void HandleCompass(ref string units, ref System.Type colType)
        {
            if (Record.WindDirection == WindDirection.Compass)
            {
                colType = typeof(string);
                units = string.Empty;
            }
        }

        /// <summary>
        /// Adds a string column named "." plus name. If the add throws, one trailing space is
        /// appended to name and the add is retried, so a repeated ".Lmax" becomes ".Lmax " and then
        /// ".Lmax  ". Trailing spaces are used here, while BuildTimeHistoryDataTable prepends
        /// leading spaces, so the two kinds of names stay distinct.
        /// </summary>
        private static void AddColumnHandleDuplicates(DataTable result, string name)
        {
            bool success = false;
            while (success == false)
            {
                try
                {
                    result.Columns.Add("." + name, typeof(string));
                    success = true;
                }
                catch
                {
                    name += " ";
                }
            }
        }

        /// <summary>
        /// Replaces the marker characters in a metric name. $ becomes RmsWeight, ^ becomes
        /// PeakWeight and @ becomes obaWeighting. # and * become Detector only for octave types and
        /// are removed for other types. For example, with RmsWeight "A", the name "L$#eq" of type
        /// Normal becomes "LAeq".
        /// </summary>
        private string FillInWeightingAndDetector(string name, THOptionType type, string obaWeighting)
        {
            if (type != THOptionType.ThttPlaceholder)
            {
                name = name.Replace("$", RmsWeight);
                name = name.Replace("^", PeakWeight);
                name = name.Replace("@", obaWeighting);
                if ((type == THOptionType.FullOctave) || (type == THOptionType.ThirdOctave))
                {
                    name = name.Replace("#", Detector).Replace("*", Detector);
                }
                else
                {
                    name = name.Replace("#", "").Replace("*", "");
                }
            }
            else
            {
                // For the ThttPlaceholder type, $, ^, # and * are all removed, but @ is left in
                // the name unchanged.
                name = name.Replace("$", "").Replace("^", "").Replace("#", "").Replace("*", "");
            }

            return name;
        }
    }
}
