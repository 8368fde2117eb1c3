/*
 * Fills the cells of one time-history export row in a DataRow and supports that export with helper
 * steps. BuildTimeHistorySessionLog writes a run-record action with its time, and
 * BuildTimeHistoryDataRecord writes time stamps, optional duration correction, per-item metric
 * values, overload flags and marker text. Both share the column cursor and accumulated duration by
 * ref, and both use the StartTime member. A back-erase or reset near the start re-anchors
 * StartTime and zeroes the duration, which later small time stamps are measured from.
 * ReorderMetricsList prepares MetricsOrderMapping, which the data builder reads when metrics are
 * grouped. The file also builds per-column under-range conditional formats and looks up a
 * worksheet part by sheet name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Spreadsheet;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.PrileNix.Base;
using BrireTo.SDK.PrileNix.Interface;
using DocumentFormat.OpenXml.Validation;
using BrireTo.SDK.MimeMex.Properties;


namespace BrireTo.SDK.PrileNix
{
    public partial class SlmXlsxExport : XlsxExportBase<ISlmRecord>, ISlmXlsxExport
    {
        /// <summary>
        /// Writes three cells from the run record that thRec.RecordNum points to. If RecordNum is
        /// negative or past the end of RunRecords, nothing is written and col is unchanged. col and
        /// dur are shared by ref with BuildTimeHistoryDataRecord.
        /// </summary>
        protected void BuildTimeHistorySessionLog(TimeHistoryRecord thRec, DataRow row, ref int col, ref float dur)
        {
            //Add Session Log
            if (thRec.RecordNum >= 0 && thRec.RecordNum < Record.SessionLog.RunRecords.Count)
            {
                RunRecord runRec = Record.SessionLog.RunRecords[thRec.RecordNum];
                // TimeStamp is taken as seconds after LDConstants.Epoch.
                DateTime rTime = LDConstants.Epoch.AddSeconds(thRec.TimeStamp);
                //For erasing events that were done before time history started (i.e. recorded 0 duration).
                //Time history start times are recorded at increments of 0.1 sec so the first record have times
                //less than 0.1 sec... i.e. 0 with some rounding to handle.
                if (thRec.TimeStamp < 100)
                {
                    // Only back-erase and reset entries re-anchor the timeline. StartTime becomes
                    // the run record's date and dur restarts at 0, so data records with small time
                    // stamps are later placed relative to this point.
                    if (ActionCause.ActionBackErase == runRec.Type
                        || ActionCause.ActionReset == runRec.Type)
                    {
                        rTime = LDConstants.Epoch.AddSeconds(runRec.RecordDate);
                        StartTime = rTime;
                        dur = 0;
                    }
                }

                // Action text, then the time twice, so col advances by exactly 3.
                row[col++] = SessionLog.GetLogAction(runRec.Type);
                row[col++] = rTime;
                row[col++] = rTime;
            }
        }

        /// <summary>
        /// Writes the data part of a row starting at col, leaving col just past the last cell
        /// written. Wind-direction strings are also appended to gustVals and aveWindDirVals for the
        /// caller to place later. dur is read and advanced here for records with small time stamps.
        /// </summary>
        protected void BuildTimeHistoryDataRecord(TimeHistoryRecord thRec, IList<stTHItemInfo_t> thItems, DataRow row,
            ref int col, ref float dur, IList<string> gustVals, IList<string> aveWindDirVals)
        {
            DateTime timeStamp;
            bool valid = true;

            // Any exception thrown while filling the row is caught and discarded. The cells
            // already written and the advance of the ref col are kept, so a failing record yields
            // a partly filled row.
            try
            {
                //Starting Time Stamp Col C
                try
                {
                    // AddSeconds throws if the result falls outside the DateTime range; the
                    // fallback is the epoch itself.
                    timeStamp = LDConstants.Epoch.AddSeconds(thRec.TimeStamp);
                }
                catch (Exception)
                {
                    timeStamp = LDConstants.Epoch;
                }

                // Small raw stamps are replaced by StartTime plus the durations accumulated so
                // far.
                if (thRec.TimeStamp < 100)
                {
                    TimeSpan ap;
                    try
                    {
                        // The cast applies to (dur + 0.5) before the multiply, and 10000 ticks is
                        // one millisecond, so dur is used as milliseconds rounded to the nearest
                        // one. Example: dur 1234.6 gives 1235, which is 12,350,000 ticks, or 1.235
                        // s after StartTime.
                        ap = new TimeSpan((long)(dur + 0.5) * 10000);
                        timeStamp = StartTime + ap;
                    }
                    catch (Exception)
                    {
                        timeStamp = LDConstants.Epoch;
                    }

                    // Excel graphs goes out of bounds past 60 secs
                    if (Math.Abs(thRec.Duration - Record.GetTimeHistorySamplePeriod()) < 0.005f)
                    {
                        // Snaps a duration within 0.005 of the sample period to exactly that
                        // period, so tiny deviations are not summed into dur.
                        thRec.Duration = Record.GetTimeHistorySamplePeriod();
                    }
                    // dur is increased after this record's stamp is computed, so each stamp
                    // reflects only the durations of earlier records.
                    dur += thRec.Duration;
                }

                // Time Stamp Value
                row[col++] = string.Empty;
                // A blank cell followed by the stamp twice; this block always uses three columns.
                row[col++] = timeStamp;

                //Time Stamp Value (without log)
                row[col++] = timeStamp;

                //Duration Correction Column
                if (Record.THMngr.DurFracEnable)
                {
                    // The correction column exists only when DurFracEnable is set. If DurFracIndex
                    // is outside THFloatVals, the cell is written as 0.
                    float durFracValue = 0;
                    int durFracIndex = Record.THMngr.DurFracIndex;
                    if (durFracIndex >= 0 && durFracIndex < thRec.THFloatVals.Length)
                    {
                        durFracValue = thRec.THFloatVals[durFracIndex];
                        //This is a workaround for the 1/12 band kicking out nonsense values after reboot.
                        //Alternatively, the thRec.Finish() function could be not called, but this should
                        //be safe in all cases.
                        if (Math.Abs(durFracValue) > 10000)
                        {
                            durFracValue = 0;
                        }
                    }
                    row[col++] = durFracValue;
                }

                // ovsCnt indexes the scalar float values, either directly or through
                // MetricsOrderMapping. fullCnt and thirdCntId0 count rows of the full-octave and
                // third-octave band arrays.
                int ovsCnt = 0;
                int fullCnt = 0;
                int thirdCntId0 = 0;

                // The loop bound comes from THMngr, not from thItems.Count. If thItems is shorter,
                // the index throws and the outer catch ends the row.
                int maxIndexThItems = Record.THMngr.NumTimeHistoryItems;

                for (var i = 0; i < maxIndexThItems; i += 1)
                {
                    //skip lp_stat_diff_dummy
                    var item = thItems[i];
                    // This item uses up one float slot (ovsCnt) but writes no cell and does not
                    // move col.
                    if (THOptionId.id_TH_THF_lp_stat_diff == item.id)
                    {
                        ovsCnt += 1;
                        continue;
                    }

                    if (_groupMetrics && _pinMetrics)
                    {
                        // With pinned grouping, each item sits at column item.order + 4. Example:
                        // order 10 with col 9 moves col to 14, leaving the skipped cells
                        // untouched. If col is already at or past that column, it is not moved
                        // back.
                        while (col - 4 < item.order)
                        {
                            col += 1;
                        }
                    }

                    float thValToPut = 0;
                    string strValToPut = string.Empty;

                    var vType = item.type;
                    var vId = item.id;
                    switch (vType)
                    {
                        case THOptionType.FullOctave:
                            // Octave items write a whole band row, FullOctaveBins or
                            // ThirdOctaveBins cells, and advance their own counter. They never
                            // advance ovsCnt, so they do not consume scalar float slots.
                            for (var j = 0; j < LDConstants.FullOctaveBins; j += 1)
                            {
                                thValToPut = thRec.THFullOctaveOba[fullCnt, j];
                                row[col++] = thValToPut;
                            }
                            fullCnt += 1;
                            continue;
                        case THOptionType.ThirdOctave:
                            for (var j = 0; j < LDConstants.ThirdOctaveBins; j += 1)
                            {
                                thValToPut = thRec.THThirdOctaveOba[thirdCntId0, j];
                                row[col++] = thValToPut;
                            }
                            thirdCntId0 += 1;
                            continue;
                    }

                    if (_groupMetrics)
                    {
                        // In grouped mode, ovsCnt is translated through MetricsOrderMapping, which
                        // ReorderMetricsList builds.
                        var maxMapIndex = Record.TimeHistOptions.MetricsOrderMapping.Count;
                        if (ovsCnt < maxMapIndex)
                        {
                            thValToPut = thRec.THFloatVals[Record.TimeHistOptions.MetricsOrderMapping[ovsCnt]];
                        }
                        else
                        {
                            // Past the end of the mapping the overrun is only logged; thValToPut
                            // stays 0 and is still written to the cell.
                            LogFileStd.WriteLog(
                                $"BuildTimeHistoryDataRecord() Tried to access thRec.THFloatVals beyond valid range: {ovsCnt} of {maxMapIndex}",
                                LogType.FileProcessing);
                        }
                    }
                    else
                    {
                        // Ungrouped mode reads the float values in plain item order.
                        thValToPut = thRec.THFloatVals[ovsCnt];
                    }

                    //add wind dirs into a list to put later on in a fixed column
                    if (THOptionId.GustDir == vId)
                    {
                        // ConvertWindDirection returns the numeric value and fills strValToPut
                        // with its text form. A result at or below InvalidVal is shown as
                        // InvalidVal text and clears valid.
                        thValToPut = SlmConvert.ConvertWindDirection(thValToPut, Record.WindDirection, ref strValToPut);
                        if (thValToPut <= LDConstants.InvalidVal)
                        {
                            strValToPut = LDConstants.InvalidVal.ToString("F1");
                            valid = false;
                        }
                        // One string is appended per gust-direction item, in item order.
                        gustVals.Add(strValToPut);
                    }
                    else if (THOptionId.AvgWindDir == vId)
                    {
                        // valid holds across the whole row. An average direction is forced invalid
                        // only if a gust-direction item earlier in the loop was invalid; if the
                        // average comes first, it is converted normally.
                        if (valid)
                        {
                            thValToPut = SlmConvert.ConvertWindDirection(thValToPut, Record.WindDirection, ref strValToPut);
                        }
                        else
                        {
                            thValToPut = LDConstants.InvalidVal;
                            strValToPut = LDConstants.InvalidVal.ToString("F1");
                        }
                        aveWindDirVals.Add(strValToPut);
                    }
                    else if (THOptionId.id_TH_THT_Air == vId || THOptionId.id_TH_THAM_Air == vId)
                    {
                        // Air temperature items are converted whatever the weather option is.
                        thValToPut =
                            (float)SlmConvert.ConvertToPreferredUnits(Record.UnitsSystem, UnitType.Temp, Record.WeatherOption,
                                thValToPut);
                    }
                    else if (WeatherEnable.WeatherInt == Record.WeatherOption ||
                             WeatherEnable.Vaisala == Record.WeatherOption)
                    {
                        //correct the weather data
                        switch (vId)
                        {
                            // These ids keep the value as already computed.
                            case THOptionId.GustDir:
                            case THOptionId.id_TH_THRH_Air:
                            case THOptionId.id_TH_THAM_Air:
                            case THOptionId.id_TH_THDP_Air:
                            case THOptionId.id_TH_THDNL_Air:
                            case THOptionId.id_TH_THT_Air:
                            case THOptionId.AvgWindDir:
                                //nothing left to fixup
                                break;
                            case THOptionId.GustSpeed:
                            case THOptionId.AvgWindSpeed:
                                // A speed is converted only when no earlier gust direction was
                                // invalid and the value lies strictly between InvalidVal and
                                // MaxValidWindSpeed. Otherwise it becomes InvalidVal.
                                if (valid && thValToPut > LDConstants.InvalidVal && thValToPut < LDConstants.MaxValidWindSpeed)
                                {
                                    float thTempConvert = (float)SlmConvert.ConvertToPreferredUnits(Record.UnitsSystem,
                                        UnitType.Wind, Record.WeatherOption, thValToPut);
                                    thValToPut = thValToPut > LDConstants.InvalidVal
                                        ? thTempConvert
                                        : LDConstants.InvalidVal;
                                }
                                else
                                {
                                    thValToPut = LDConstants.InvalidVal;
                                }
                                break;
                            case THOptionId.id_TH_THT_xD:
                            case THOptionId.id_TH_THTM_xD:
                            case THOptionId.id_TH_THT_Air_x_D_Max:
                                thValToPut = (float)SlmConvert.ConvertToPreferredUnits(Record.UnitsSystem,
                                    UnitType.Temp, Record.WeatherOption, thValToPut);
                                break;
                            case THOptionId.id_TH_THV_xD:
                            case THOptionId.id_TH_THVM_xD:
                            case THOptionId.id_TH_THD_Air_x_D_Max:
                                thValToPut = (float)SlmConvert.ConvertToPreferredUnits(Record.UnitsSystem,
                                    UnitType.Barometer, Record.WeatherOption, thValToPut);
                                break;
                            case THOptionId.id_TH_THPL_Air_x_D:
                            case THOptionId.id_TH_THPL_Air_x_D_Min:
                            case THOptionId.id_TH_THPL_Air_x_D_Max:
                                // These fields only exist in JSON weather data; for other options
                                // the item's cell is left empty, still advancing col and ovsCnt.
                                if (WeatherEnable.Vaisala != Record.WeatherOption) { col += 1; ovsCnt += 1; continue; };
                                // From here on, the listed fields are converted only for the
                                // Vaisala option, each with its own unit type.
                                thValToPut = (float)SlmConvert.ConvertToPreferredUnits(Record.UnitsSystem,
                                    UnitType.UT_WindNoise, Record.WeatherOption, thValToPut);
                                break;
                            case THOptionId.id_TH_THLD_Air_x_D_Max:
                                if (WeatherEnable.Vaisala != Record.WeatherOption) { col += 1; ovsCnt += 1; continue; };
                                thValToPut = (float)SlmConvert.ConvertToPreferredUnits(Record.UnitsSystem,
                                    UnitType.Altitude, Record.WeatherOption, thValToPut);
                                break;
                            case THOptionId.id_TH_THVG_xD:
                                if (WeatherEnable.Vaisala != Record.WeatherOption) { col += 1; ovsCnt += 1; continue; };
                                thValToPut = (float)SlmConvert.ConvertToPreferredUnits(Record.UnitsSystem,
                                    UnitType.Wind, Record.WeatherOption, thValToPut);
                                break;
                            case THOptionId.id_TH_THND_Air_x_D_Max:
                                if (WeatherEnable.Vaisala != Record.WeatherOption) { col += 1; ovsCnt += 1; continue; };
                                thValToPut = (float)SlmConvert.ConvertToPreferredUnits(Record.UnitsSystem,
                                    UnitType.UT_WindNoiseAlt, Record.WeatherOption, thValToPut);
                                break;
                            case THOptionId.id_TH_THHNL_Air_x_D_Max:
                                if (WeatherEnable.Vaisala != Record.WeatherOption) { col += 1; ovsCnt += 1; continue; };
                                thValToPut = (float)SlmConvert.ConvertToPreferredUnits(Record.UnitsSystem,
                                    UnitType.Altitude, Record.WeatherOption, thValToPut);
                                break;
                            case THOptionId.id_TH_THNL_Air_x_D_Max:
                                if (WeatherEnable.Vaisala != Record.WeatherOption) { col += 1; ovsCnt += 1; continue; };
                                thValToPut = (float)SlmConvert.ConvertToPreferredUnits(Record.UnitsSystem,
                                    UnitType.UT_Distance, Record.WeatherOption, thValToPut);
                                break;
                            case THOptionId.id_TH_THHD_Air_x_D_Max:
                                if (WeatherEnable.Vaisala != Record.WeatherOption) { col += 1; ovsCnt += 1; continue; };
                                thValToPut = (float)SlmConvert.ConvertToPreferredUnits(Record.UnitsSystem,
                                    UnitType.Altitude, Record.WeatherOption, thValToPut);
                                break;
                        }
                    }

                    //put value in the column
                    row[col] = thValToPut;

                    //if string repr. of wind dir requiested, then write the string not the computed value
                    if (THOptionId.GustDir == vId || THOptionId.AvgWindDir == vId)
                    {
                        // With the compass setting, the text direction replaces the numeric value
                        // just written; otherwise the cell keeps the number.
                        if (WindDirection.Compass == Record.WindDirection)
                        {
                            row[col] = strValToPut;
                        }
                    }
                    //we're done
                    col += 1;
                    // Each scalar item that reaches this point advances both col and ovsCnt by
                    // one.
                    ovsCnt += 1;
                }

                if (_groupMetrics && _pinMetrics)
                {
                    // In pinned grouped mode, col is padded to 274 so the flag columns start at a
                    // fixed position. Example: col 150 becomes 274. A col already past 274 is left
                    // as is.
                    while (col - 4 < 270)
                    {
                        col += 1;
                    }
                }

                //Valid Record Column
                row[col++] = ((thRec.Flag & (uint)TimeHistory.Overload) > 0) ? Resources.GIDS_YES : Resources.GIDS_NO;

                //if instrument supports 2211 then write obaOverload column
                if (ShowTimeHistoryObaOverloadColumn)
                {
                    // This column is present only when ShowTimeHistoryObaOverloadColumn is set, so
                    // every later column shifts by one depending on it.
                    row[col++] = ((thRec.Flag & (uint)TimeHistory.ObaOverload) > 0) ? Resources.GIDS_YES : Resources.GIDS_NO;
                }

                // Marker flags are taken as consecutive bits starting at Marker1, with bit i
                // matched to MarkerNames[i]. Example: the first and third marker bits set give
                // "name0;name2;", each name followed by a semicolon.
                uint bitFlag = (uint)TimeHistory.Marker1;
                var sb = new StringBuilder();
                for (var i = 0; i < SlmConstants.NumMarkers; i += 1)
                {
                    if ((thRec.Flag & bitFlag) > 0)
                    {
                        sb.Append($"{Record.MarkerNames[i]};");
                    }
                    bitFlag <<= 1;
                }

                bitFlag = (uint)TimeHistory.BackErase;
                if ((thRec.Flag & bitFlag) > 0)
                {
                    // The back-erase label, when flagged, always comes after any marker names.
                    sb.Append($"{Resources.GIDS_backErase};");
                }

                //Favorite Col
                if (col < row.ItemArray.Count())
                {
                    // The marker text is written only if the row still has a column at col;
                    // otherwise it is dropped.
                    row[col++] = sb.ToString();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Rewrites Record.TimeHistOptions.MetricsOrderMapping in place. BuildTimeHistoryDataRecord
        /// later indexes it by ovsCnt in grouped mode.
        /// </summary>
        private void ReorderMetricsList()
        {
            var mappingList = new List<THMapperObject>();
            var cnt = 0;
            // Collects the order values of all full-octave and third-octave options in
            // TimeHistoryOptions.THOptions.
            var obaMetrics = TimeHistoryOptions.THOptions
                .Where(s => s.type == THOptionType.FullOctave || s.type == THOptionType.ThirdOctave)
                .Select(s => s.order).ToList();
            //Extract Overall metrics
            Record.TimeHistOptions.MetricsOrderMapping.RemoveAll(s => obaMetrics.Contains(s));
            // Octave-matching entries are removed in both modes, but the reordering below happens
            // only when metrics are grouped.
            if (_groupMetrics)
            {
                //Populate Mapper List
                foreach (int map in Record.TimeHistOptions.MetricsOrderMapping)
                {
                    // Each mapper object is built from the entry's original position and its
                    // mapping value.
                    mappingList.Add(new THMapperObject(cnt++, map));
                }

                //Order By Mapping order
                mappingList = mappingList.OrderBy(o => o.Order).ToList();

                //Update mappings
                Record.TimeHistOptions.MetricsOrderMapping.Clear();
                // The list is refilled with the Map values in sorted order. OrderBy is a stable
                // sort, so entries with equal Order keep their original relative order.
                foreach (THMapperObject map in mappingList)
                {
                    Record.TimeHistOptions.MetricsOrderMapping.Add(map.Map);
                }
            }
        }

        /// <summary>
        /// Builds a one-column conditional format whose ValOne is the under-range threshold for the
        /// metric id. Ids outside the four groups return null, so callers must check before using
        /// the result.
        /// </summary>
        private LDConditionalFormat AddTimeHistoryConditionalFormat(THOptionId id, int col, FormatType fmt = FormatType.None)
        {
            var fi = new LDConditionalFormat { ColFirst = col, ColLast = col, fmtId = fmt };
            switch (id)
            {
                case THOptionId.Leq:
                case THOptionId.LeqA:
                case THOptionId.Lmax:
                case THOptionId.Lmin:
                case THOptionId.SlowLmaxA:
                case THOptionId.SlowLminA:
                case THOptionId.FastLmaxA:
                case THOptionId.FastLminA:
                case THOptionId.ImpLmaxA:
                case THOptionId.ImpLminA:
                case THOptionId.ASlowSPL:
                case THOptionId.AFastSPL:
                case THOptionId.AImplSPL:
                case THOptionId.PeakA:
                    // In this group, the thresholds are picked with the record's own weighting
                    // indexes; the peak id reads the peak array and every other id reads the rms
                    // array.
                    fi.ValOne = THOptionId.PeakA == id ? BroadbandUnderRangePeak[(int)Record.PeakWeightIndex] : BroadbandUnderRangeRms[(int)Record.RmsWeightIndex];
                    break;
                case THOptionId.LeqC:
                case THOptionId.SlowLmaxC:
                case THOptionId.SlowLminC:
                case THOptionId.FastLmaxC:
                case THOptionId.FastLminC:
                case THOptionId.ImpLmaxC:
                case THOptionId.ImpLminC:
                case THOptionId.PeakC:
                case THOptionId.CSlowSPL:
                case THOptionId.CFastSPL:
                case THOptionId.CImplSPL:
                    // This group uses fixed index 0 in both threshold arrays.
                    fi.ValOne = THOptionId.PeakC == id ? BroadbandUnderRangePeak[0] : BroadbandUnderRangeRms[0];
                    break;
                case THOptionId.LeqZ:
                case THOptionId.SlowLmaxZ:
                case THOptionId.SlowLminZ:
                case THOptionId.FastLmaxZ:
                case THOptionId.FastLminZ:
                case THOptionId.ImpLmaxZ:
                case THOptionId.ImpLminZ:
                case THOptionId.PeakZ:
                case THOptionId.ZSlowSPL:
                case THOptionId.ZFastSPL:
                case THOptionId.ZImplSPL:
                    // This group uses fixed index 1 in both threshold arrays.
                    fi.ValOne = THOptionId.PeakZ == id ? BroadbandUnderRangePeak[1] : BroadbandUnderRangeRms[1];
                    break;
                case THOptionId.id_TH_THLUSeq:
                case THOptionId.id_TH_THLUSmax:
                case THOptionId.id_TH_THLUSmin:
                case THOptionId.id_TH_THLUFmax:
                case THOptionId.id_TH_THLUFmin:
                case THOptionId.id_TH_THLUIeq:
                case THOptionId.id_TH_THLUPk:
                case THOptionId.id_TH_THLUeq:
                case THOptionId.id_TH_THLULeq:
                case THOptionId.id_TH_THLULmax:
                case THOptionId.id_TH_THLULmin:
                    // This group uses fixed index 2 in both threshold arrays.
                    fi.ValOne = THOptionId.id_TH_THLUPk == id ? BroadbandUnderRangePeak[2] : BroadbandUnderRangeRms[2];
                    break;
                default:
                    fi = null;
                    break;
            }

            return fi;
        }

        /// <summary>
        /// Resolves a worksheet part through the workbook's sheet list and the sheet's relationship
        /// id.
        /// </summary>
        protected WorksheetPart GetWorksheetPart(WorkbookPart workbookPart, string sheetName)
        {
            // The name match is exact and case-sensitive. First throws InvalidOperationException
            // when no sheet has that name.
            string relId = workbookPart.Workbook.Descendants<Sheet>().First(s => sheetName.Equals(s.Name)).Id;
            // The cast throws InvalidCastException if the related part is not a WorksheetPart.
            return (WorksheetPart)workbookPart.GetPartById(relId);
        }
    }
}
