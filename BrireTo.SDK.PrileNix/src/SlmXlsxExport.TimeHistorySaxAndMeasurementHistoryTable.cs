/*
 * Streams a record's time-history records into an existing workbook and builds the column layout
 * of the measurement-history table. WriteTimeHistoryViaSax splits the records across one or more
 * sheets and reads each template sheet with a SAX reader. It copies everything except the data
 * rows into a new worksheet part, fills the table in chunks and hands each chunk to
 * WriteRowsBySAX, then points the sheet entry at the new part. The default culture is switched to
 * English while writing and put back afterwards. BuildMeasurementHistoryDataTable chooses its
 * columns from the record's option bits and settings, and records 1-based column positions in
 * NoDecimalFormatColumn, the conditional-format list and the overload column fields.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.PrileNix.Base;
using BrireTo.SDK.PrileNix.Interface;
using BrireTo.SDK.MimeMex.Properties;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace BrireTo.SDK.PrileNix
{
    public partial class SlmXlsxExport : XlsxExportBase<ISlmRecord>, ISlmXlsxExport
    {
        /// <summary>
        ///     Write Time History Data Using SAX method
        /// </summary>
        public override void WriteTimeHistoryViaSax(DataTable dt, string filename)
        {
            // Holds the caller's two-letter language code so the finally block can restore it
            // after the English-culture export.
            var toggleLocaleLanguage = string.Empty;
            var changeDefaultCulture = IsLocalized;
            var thName = Resources.GIDS_TIME_HISTORY;

            try
            {
                // The item list is built before the culture switch and is passed to every data row
                // written below.
                var info = Record.TimeHistOptions.BuildTHItemInfoList((SlmRecord)Record, true);
                if (changeDefaultCulture)
                {
                    // Only the two-letter language is saved, so the culture rebuilt in the finally
                    // block carries the language but not any region settings of the previous
                    // culture.
                    toggleLocaleLanguage = CultureInfo.CurrentCulture.TwoLetterISOLanguageName.ToLower();
                    LDCore.SetDefaultCulture(new CultureInfo("en"));
                }

                // Opened for editing because worksheet parts are added, re-pointed and deleted in
                // place.
                using var doc = SpreadsheetDocument.Open(filename, true);
                var records = Record.THMngr.NumTHRecords;
                var numRows = records; // numRows will track the total number of records remaining to write
                // Returns the rows allowed per sheet and the number of sheets, based on the record
                // count and the table width.
                var (rows, sheetCount) = GetBalancedRowsPerSheet(records, dt.Columns.Count);
                // x indexes THRecs and is not reset between sheets, so each sheet continues where
                // the previous one stopped.
                var x = 0; //skip x values
                StartTime = LDConstants.Epoch.AddSeconds(Record.StartTimeSeconds);
                //loop over the numPages
                for (var i = 0; i < sheetCount; i++)
                {
                    //start of this time history "page"
                    var count1 = numRows < rows ? numRows : rows; //number we'll write out in this sheet
                    // With rows 1000 and 2500 records on three sheets, count1 is 1000, 1000 and
                    // then 500, and the offsets are 0, 1000 and 2000. The inner loop writes while
                    // x is below count1 plus offset, which gives records 0 to 999, 1000 to 1999
                    // and 2000 to 2499.
                    var offset = rows * i; // number of x values to skip
                    numRows -= count1; // decrement the number of records to write
                    // Ceiling division. If ChunkSize were 300, a 1000-row sheet would give 3 full
                    // chunks plus a remainder of 100, so 4 chunks in all.
                    var count2 = count1 / SlmConstants.ChunkSize; //chunks (of numTHRowsPerThread * numTHThreadsPerPage)
                    if (count1 % SlmConstants.ChunkSize > 0)
                    {
                        count2++; //add in the remainder
                    }

                    int k;
                    var col = 0;
                    // Passed by reference to the row builders, so it carries a value from one
                    // record to the next within this method call.
                    float flag = 0;

                    // Sheet names get a 1-based suffix only when there is more than one sheet, and
                    // they must match the names used by the template so GetWorksheetPart can find
                    // them.
                    var sheetName = LimitWorksheetNameLength(sheetCount > 1
                        ? $"{thName} {i + 1}"
                        : thName);

                    var workbookPart = doc.WorkbookPart;
                    var originalWorksheetPart = GetWorksheetPart(workbookPart!, sheetName);
                    // The writer cannot write into the part the reader is still reading, so the
                    // sheet is rebuilt in a fresh part and swapped in at the end.
                    var replacementPart = workbookPart!.AddNewPart<WorksheetPart>();
                    var originalPartId = workbookPart.GetIdOfPart(originalWorksheetPart);
                    var replacementPartId = workbookPart.GetIdOfPart(replacementPart);

                    //read the original data into a SAX reader
                    var reader = OpenXmlReader.Create(originalWorksheetPart);
                    var writer = OpenXmlWriter.Create(replacementPart);
                    //look for the sheetData element
                    while (reader.Read())
                        if (reader.ElementType == typeof(SheetData))
                        {
                            // SheetData was already closed by the writer when the replacement data
                            // was finished, so its original end tag is skipped to avoid writing a
                            // second closing element.
                            if (reader.IsEndElement)
                            {
                                continue;
                            }

                            //start writing the sheeetData
                            writer.WriteStartElement(new SheetData());
                            // Moves past the SheetData start tag onto its first child before the
                            // header row is copied.
                            reader.Read();

                            //copy the first row into the new worksheet
                            do
                            {
                                if (reader.IsStartElement)
                                {
                                    // Writing from the reader carries the element's attributes
                                    // across. Leaf text elements such as cell values also need
                                    // their text written explicitly.
                                    writer.WriteStartElement(reader);
                                    if (reader.ElementType.IsSubclassOf(typeof(OpenXmlLeafTextElement)))
                                        writer.WriteString(reader.GetText());
                                }
                                else if (reader.IsEndElement)
                                    writer.WriteEndElement(); //skip any content between these elements, can be references, values...

                                reader.Read();
                            } while (!(reader.ElementType == typeof(Row) && reader.IsEndElement));

                            // The copy loop stops on the first Row end tag without writing it, so
                            // the header row is closed here.
                            writer.WriteEndElement(); // Row

                            //write data in the chunks
                            for (var j = 0; j < count2; j++)
                            {
                                //clear the data and start a new subset
                                dt.Rows.Clear();
                                // GustVals and AwdVals are cleared with the table so each chunk
                                // only holds values for its own rows.
                                GustVals.Clear();
                                AwdVals.Clear();

                                // Stops at whichever comes first: the end of this sheet's share,
                                // the end of the records in memory, or a full chunk.
                                for (var kk = 0; x < count1 + offset && x < Record.THMngr.THRecs.Count && kk < SlmConstants.ChunkSize; x++, kk++)
                                {
                                    var th = Record.THMngr.THRecs[x];
                                    var row1 = dt.NewRow();

                                    //write the row number
                                    col = 0;
                                    // The first column is the record's 1-based position across all
                                    // sheets. It is not restarted for each sheet.
                                    row1[col++] = x + 1;

                                    // Records with the top bit of Flag set are written as
                                    // session-log rows. They add an empty entry to each of the
                                    // gust and AWD lists.
                                    if ((th.Flag & 0x80000000u) > 0)
                                    {
                                        BuildTimeHistorySessionLog(th, row1, ref col, ref flag);
                                        GustVals.Add(string.Empty);
                                        AwdVals.Add(string.Empty);
                                    }
                                    else
                                    {
                                        // Ordinary records are filled from the item info list, and
                                        // this call also receives the gust and AWD lists for the
                                        // row.
                                        BuildTimeHistoryDataRecord(th, info, row1, ref col, ref flag, GustVals, AwdVals);
                                    }

                                    dt.Rows.Add(row1);
                                }

                                //as the writer moves across each row, it sees the columns have openxml headers and adds new columns to the sheetdata...
                                k = 2 + j * SlmConstants.ChunkSize; //allow for two top rows
                                WriteRowsBySAX(writer, dt, k, ExportTab.TimeHistory);
                            }

                            writer.WriteEndElement(); // SheetData
                        } //end case sheetData
                        else
                        {
                            // Elements outside SheetData, such as sheet properties, columns or
                            // merges, are copied unchanged with their text.
                            if (reader.IsStartElement)
                            {
                                writer.WriteStartElement(reader);
                                if (reader.ElementType.IsSubclassOf(typeof(OpenXmlLeafTextElement)))
                                {
                                    writer.WriteString(reader.GetText());
                                }
                            }
                            else if (reader.IsEndElement)
                            {
                                writer.WriteEndElement();
                            }
                        }

                    // Both must be closed before the parts are re-linked and the original is
                    // deleted.
                    reader.Close();
                    writer.Close();
                    // Finds the workbook sheet entry that referenced the template part by
                    // relationship id, then gives it the replacement part's id.
                    var sheet = doc.WorkbookPart.Workbook.Descendants<Sheet>().First(s => s.Id.Value.Equals(originalPartId));
                    sheet.Id.Value = replacementPartId;
                    // Deleting the template part leaves only the rewritten sheet in the package
                    // for this sheet name.
                    doc.WorkbookPart.DeletePart(originalWorksheetPart);
                }
            }
            catch (Exception e)
            {
                // The exception is rethrown unchanged after this call, so callers still see the
                // original failure and stack.
                e.ToFullExceptionString();
                throw;
            }
            finally
            {
                // Runs on success and on failure, so a failed export does not leave the process
                // default culture set to English.
                if (changeDefaultCulture)
                {
                    LDCore.SetDefaultCulture(new CultureInfo(toggleLocaleLanguage));
                }
            }
        }

        /// <summary>
        /// Returns a fixed last-column constant whatever the record contains.
        /// </summary>
        public override int GetHeaderColumnWidth()
        {
            return SpartanConstants.SpreadsheetDefaultLastColumn;
        }

        /// <summary>
        /// Column order here decides cell positions, so every 1-based index stored in
        /// NoDecimalFormatColumn, AddBroadbandConditionalFormat and the overload fields depends on
        /// the columns added before it.
        /// </summary>
        public override DataTable BuildMeasurementHistoryDataTable()
        {
            var dt = new DataTable();
            var name = Resources.GIDS_recordNum;
            dt.Columns.Add(name, typeof(int));
            // Columns.Count after an Add is the 1-based position of the column just added, so the
            // record-number column is recorded as 1.
            NoDecimalFormatColumn.Add(dt.Columns.Count);

            // The three location columns appear only when option bit 0x800 is set and GPS is not
            // off. Every column after them shifts right by three in that case.
            if ((Record.PurOptions & 0x800u) > 0 && Record.GPSControl != (int)GpsMode.Off)
            {
                name = Resources.GIDS_latitude;
                dt.Columns.Add(name, typeof(string));

                name = Resources.GIDS_longitude;
                dt.Columns.Add(name, typeof(string));

                name = Resources.GIDS_elevation;
                dt.Columns.Add(name, typeof(string));
            }

            name = Resources.GIDS_date;
            dt.Columns.Add(name, typeof(DateTime));
            name = Resources.GIDS_time;
            dt.Columns.Add(name, typeof(DateTime));
            name = Resources.GIDS_runDuration;
            dt.Columns.Add(name, typeof(TimeSpan));
            name = Resources.GIDS_runTime;
            dt.Columns.Add(name, typeof(TimeSpan));
            name = Resources.GIDS_pause;
            dt.Columns.Add(name, typeof(TimeSpan));

            if (Record.MeasSnapShotEnable)
            {
                name = Resources.GIDS_SOUND_RECORD;
                dt.Columns.Add(name, typeof(string));
            }

            var rms = (int)Record.RmsWeightIndex;
            // Linear integration gives a detector index of -1 for the eq and E names. The min and
            // max names below always use the record's detector index.
            var det = Record.Integration == IntegrationMethod.Linear ? -1 : (int)Record.DetectorIndex;
            name = SlmLegacy.MakeLWeightDetectorString(rms, det, "eq");
            dt.Columns.Add(name, typeof(float));
            AddBroadbandConditionalFormat(dt.Columns.Count, rms);
            name = SlmLegacy.MakeLWeightDetectorString(rms, det, "E");
            dt.Columns.Add(name, typeof(float));
            AddBroadbandConditionalFormat(dt.Columns.Count, rms);
            name = SlmLegacy.MakeLWeightDetectorString(rms, (int)Record.DetectorIndex, "min");
            dt.Columns.Add(name, typeof(float));
            AddBroadbandConditionalFormat(dt.Columns.Count, rms);
            name += " " + Resources.GIDS_time;
            dt.Columns.Add(name, typeof(DateTime));
            name = SlmLegacy.MakeLWeightDetectorString(rms, (int)Record.DetectorIndex, "max");
            dt.Columns.Add(name, typeof(float));
            AddBroadbandConditionalFormat(dt.Columns.Count, rms);
            name += " " + Resources.GIDS_time;
            dt.Columns.Add(name, typeof(DateTime));

            rms = (int)Record.PeakWeightIndex;
            name = SlmLegacy.MakeLWeightDetectorString(rms, -1, "pk (max)");
            dt.Columns.Add(name, typeof(float));
            // The peak column's conditional format is added with this flag false, unlike the
            // RMS-based columns.
            bool isLevelARequired = false;
            AddBroadbandConditionalFormat(dt.Columns.Count, rms, isLevelARequired);
            // Each timestamp column is named after the level column it belongs to, followed by the
            // localized time word.
            name += " " + Resources.GIDS_time;
            dt.Columns.Add(name, typeof(DateTime));

            name = $"SPL 1 {Resources.GIDS_count}";
            dt.Columns.Add(name, typeof(int));
            NoDecimalFormatColumn.Add(dt.Columns.Count);
            name = $"SPL 1 {Resources.GIDS_Duration}";
            dt.Columns.Add(name, typeof(float));
            name = $"SPL 2 {Resources.GIDS_count}";
            dt.Columns.Add(name, typeof(int));
            NoDecimalFormatColumn.Add(dt.Columns.Count);
            name = $"SPL 2 {Resources.GIDS_Duration}";
            dt.Columns.Add(name, typeof(float));
            name = $"Peak 1 {Resources.GIDS_count}";
            dt.Columns.Add(name, typeof(int));
            NoDecimalFormatColumn.Add(dt.Columns.Count);
            name = $"Peak 1 {Resources.GIDS_Duration}";
            dt.Columns.Add(name, typeof(float));
            name = $"Peak 2 {Resources.GIDS_count}";
            dt.Columns.Add(name, typeof(int));
            NoDecimalFormatColumn.Add(dt.Columns.Count);
            name = $"Peak 2 {Resources.GIDS_Duration}";
            dt.Columns.Add(name, typeof(float));
            name = $"Peak 3 {Resources.GIDS_count}";
            dt.Columns.Add(name, typeof(int));
            NoDecimalFormatColumn.Add(dt.Columns.Count);
            name = $"Peak 3 {Resources.GIDS_Duration}";
            dt.Columns.Add(name, typeof(float));

            // Option bit 0x40 adds one projected-TWA column per dose channel, numbered from 0.
            if ((Record.PurOptions & 0x40u) > 0)
            {
                for (var i = 0; i < SlmConstants.DoseChannels; i++)
                {
                    name = $"TWA({Resources.GIDS_projected}) {i}";
                    dt.Columns.Add(name, typeof(float));
                }
            }

            //Add in the Ln percent values
            var info = Record.Intervals[0];
            // Only the element is checked for null. The Ln names are taken from the first interval
            // entry.
            if (info is not null)
            {
                var nf30 = Record.IsFrenchNf30Active();
                rms = (int)Record.RmsWeightIndex;
                det = Record.Integration == IntegrationMethod.Linear ? -1 : (int)Record.DetectorIndex;
                var lnStr = string.Empty;
                // The loop is bounded by both NumLns and the number of stored percents, so a
                // shorter percent array gives fewer Ln columns.
                for (var i = 0; i < SlmConstants.NumLns && i < info.LnPercents.Length; i++)
                {
                    if (nf30)
                    {
                        name = $"LNF {info.LnPercents[i]:F2}";
                        // DataTable rejects duplicate column names. When two percents format the
                        // same way, such as both giving "10.00", the later name gets trailing
                        // spaces until it is unique.
                        while (dt.Columns.Contains(name))
                        {
                            name += " "; //ensure unique column name
                        }
                    }
                    else
                    {
                        lnStr = $"{info.LnPercents[i]:F2}";
                        // Outside NF30 mode the percent string becomes the suffix of a weighted
                        // level name. In NF30 mode the "LNF" prefix is used instead.
                        name = SlmLegacy.MakeLWeightDetectorString(rms, (int)Record.DetectorIndex, lnStr);
                        while (dt.Columns.Contains(name))
                        {
                            name += " "; //ensure unique column name
                        }
                    }

                    dt.Columns.Add(name, typeof(float));
                    AddBroadbandConditionalFormat(dt.Columns.Count, rms);
                }
            }

            if (Record.TaktMetricEnable > 0)
            {
                name = "LAFTM5";
                dt.Columns.Add(name, typeof(float));
            }

            name = "SEA";
            dt.Columns.Add(name, typeof(float));

            det = Record.Integration == IntegrationMethod.Linear ? -1 : (int)Record.DetectorIndex;
            // Weighting indices 1 and 0 are fixed here, independent of the record's RMS weighting,
            // and are used to build a pair of eq columns and their difference.
            rms = 1;
            var name1 = SlmLegacy.MakeLWeightDetectorString(rms, det, "eq");
            // The leading space keeps this name distinct from an eq column with the same text
            // added earlier for the record's own weighting.
            name = " " + name1;

            dt.Columns.Add(name, typeof(float));
            AddBroadbandConditionalFormat(dt.Columns.Count, rms);
            rms = 0;
            var name2 = SlmLegacy.MakeLWeightDetectorString(rms, det, "eq");
            name = " " + name2;
            dt.Columns.Add(name, typeof(float));
            AddBroadbandConditionalFormat(dt.Columns.Count, rms);
            // The difference column uses the unprefixed names, so its header reads "first -
            // second".
            name = name1 + " - " + name2;
            dt.Columns.Add(name, typeof(float));

            rms = (int)Record.RmsWeightIndex;
            var name3 = SlmLegacy.MakeLWeightDetectorString(rms, -1, "Ieq");
            // Two leading spaces keep these names apart from the one-space names and from the
            // earlier eq column when the weightings match.
            name = "  " + name3;
            dt.Columns.Add(name, typeof(float));
            AddBroadbandConditionalFormat(dt.Columns.Count, rms);
            var name4 = SlmLegacy.MakeLWeightDetectorString(rms, -1, "eq");
            name = "  " + name4;
            dt.Columns.Add(name, typeof(float));
            AddBroadbandConditionalFormat(dt.Columns.Count, rms);
            name = name3 + " - " + name4;
            dt.Columns.Add(name, typeof(float));

            // Weather columns need option bit 0x200 and a weather option above None. The Vaisala
            // option adds further barometer, rain and hail columns.
            if ((Record.PurOptions & 0x200u) > 0 && Record.WeatherOption > WeatherEnable.None)
            {
                var colType = typeof(float);
                var unit1 = Record.GetPreferredUnits(UnitType.Wind);
                name = Resources.GIDS_avgWindSpeed + " (" + unit1 + ")";
                // The three wind-speed columns share the preferred wind unit in their headers.
                dt.Columns.Add(name, typeof(float));

                name = Resources.GIDS_gustSpeed + " (" + unit1 + ")";
                dt.Columns.Add(name, typeof(float));

                name = Resources.GIDS_minWindSpeed + " (" + unit1 + ")";
                dt.Columns.Add(name, typeof(float));

                for (int i = 0; i < SlmConstants.WindDirStatsBins; ++i)
                {
                    // Every second entry of WindDirs is used, so bins 0, 1 and 2 take entries 0, 2
                    // and 4.
                    name = $"{SlmConstants.WindDirs[i * 2]}";
                    dt.Columns.Add(name, typeof(float));
                }

                switch (Record.WindDirection)
                {
                    case WindDirection.Compass:
                        unit1 = $"({Resources.GIDS_compass})";
                        // In compass mode the gust direction is written as text, so the column
                        // type changes with the unit. Every other mode keeps the float type.
                        colType = typeof(string); //this is actually a string
                        break;
                    case WindDirection.Percent:
                        unit1 = $"(% {Resources.GIDS_percent})";
                        break;
                    case WindDirection.Volts:
                        unit1 = $"({Resources.GIDS_vVolts})";
                        break;
                    default:
                        unit1 = $"(° {Resources.GIDS_degrees})";
                        break;
                }
                name = $"{Resources.GIDS_gustDir} {unit1}";
                dt.Columns.Add(name, colType);

                unit1 = Record.GetPreferredUnits(UnitType.Temp);
                name = Resources.GIDS_avgTemp + " (" + unit1 + ")";
                dt.Columns.Add(name, typeof(float));
                name = Resources.GIDS_maxTemp + " (" + unit1 + ")";
                dt.Columns.Add(name, typeof(float));
                name = Resources.GIDS_minTemp + " (" + unit1 + ")";
                // The minimum-temperature name is built before this call, so changing the unit
                // here only affects the humidity columns that follow.
                unit1 = Record.GetPreferredUnits(UnitType.Humidity);
                dt.Columns.Add(name, typeof(float));
                name = Resources.GIDS_avgHumidity + " (" + unit1 + ")";
                dt.Columns.Add(name, typeof(float));
                name = Resources.GIDS_maxHumidity + " (" + unit1 + ")";
                dt.Columns.Add(name, typeof(float));
                name = Resources.GIDS_minHumidity + " (" + unit1 + ")";
                dt.Columns.Add(name, typeof(float));
                if (Record.WeatherOption == WeatherEnable.Vaisala)
                {
                    unit1 = Record.GetPreferredUnits(UnitType.Barometer);
                    name = Resources.GIDS_barometerAvg + " (" + unit1 + ")";
                    dt.Columns.Add(name, typeof(float));
                    name = Resources.GIDS_barometerHigh + " (" + unit1 + ")";
                    dt.Columns.Add(name, typeof(float));
                    name = Resources.GIDS_barometerLow + " (" + unit1 + ")";
                    dt.Columns.Add(name, typeof(float));

                    unit1 = Record.GetPreferredUnits(UnitType.RainAccum);
                    name = Resources.GIDS_rainAccumulation + " (" + unit1 + ")";
                    dt.Columns.Add(name, typeof(float));
                    unit1 = Record.GetPreferredUnits(UnitType.RainMaxIntensity);
                    name = Resources.GIDS_rainMaxRate + " (" + unit1 + ")";
                    dt.Columns.Add(name, typeof(float));
                    // Rain duration, and hail duration below, are labelled in seconds instead of
                    // using a preferred unit.
                    unit1 = "s";
                    name = Resources.GIDS_rainDuration + " (" + unit1 + ")";
                    dt.Columns.Add(name, typeof(float));
                    unit1 = Record.GetPreferredUnits(UnitType.HailAccum);
                    name = Resources.GIDS_hailAccumulation + " (" + unit1 + ")";
                    dt.Columns.Add(name, typeof(float));
                    unit1 = Record.GetPreferredUnits(UnitType.HailMaxIntensity);
                    name = Resources.GIDS_hailMaxRate + " (" + unit1 + ")";
                    dt.Columns.Add(name, typeof(float));
                    unit1 = "s";
                    name = Resources.GIDS_hailDuration + " (" + unit1 + ")";
                    dt.Columns.Add(name, typeof(float));
                }
            }

            // Both fields are reset on every build. ObaOverloadColumn stays 0 when no octave-band
            // columns are added, and OverloadColumn is always set just below.
            OverloadColumn = 0;
            ObaOverloadColumn = 0;
            name = Resources.GIDS_numOverloads;
            dt.Columns.Add(name, typeof(int));
            // Stores the 1-based position of the overload-count column, which follows every column
            // added above.
            OverloadColumn = dt.Columns.Count;
            NoDecimalFormatColumn.Add(dt.Columns.Count);
            name = Resources.GIDS_overloadDuration;
            dt.Columns.Add(name, typeof(float));

            // && binds tighter than ||, so either a full-octave bit 0x2 with a non-zero band width
            // or a third-octave bit 0x1 with a non-zero band width adds the octave-band overload
            // columns.
            if ((Record.PurOptions & 0x2u) > 0 && Record.FullOctaveSpectra.bandWidth > 0 ||
                (Record.PurOptions & 0x1u) > 0 && Record.ThirdOctaveSpectra.bandWidth > 0)
            {
                name = Resources.GIDS_numObaOverloads;
                dt.Columns.Add(name, typeof(int));
                // Like OverloadColumn, this is the 1-based position of the count column just
                // added.
                ObaOverloadColumn = dt.Columns.Count;
                NoDecimalFormatColumn.Add(dt.Columns.Count);

                name = Resources.GIDS_obaOverloadDuration;
                dt.Columns.Add(name, typeof(float));
            }

            return dt;
        }
    }
}
