/*
 * Writes the system-metrics summary and the octave-band (OBA) worksheet of the spreadsheet export
 * for an SLM record, using ClosedXML. Each writer takes the worksheet and a current row index,
 * moves past what it writes, and hands the new row back either as a return value or through a ref
 * parameter, so the next section starts below it. CreateObaSheet drives the OBA sheet band by
 * band: measured spectra, optional Ln spectra, reference spectra, then under-range spectra.
 * WriteSpectraToExcel clears the two under-range format lists, rebuilds the column layout through
 * BuildObaDataTable (which calls AddObaConditionalFormat per column), and then reads those lists
 * to shade low cells. The community-noise builders turn the record's day, evening and night start
 * times into HH:MM labels and pair them with the Ldn and Lden values.
 */
using ClosedXML.Excel;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.PrileNix.Base;
using BrireTo.SDK.PrileNix.Interface;
using BrireTo.SDK.MimeMex.Properties;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace BrireTo.SDK.PrileNix
{
    public partial class SlmXlsxExport : XlsxExportBase<ISlmRecord>, ISlmXlsxExport
    {
        /// <summary>
        /// Writes a heading row, a Min/Max/Last header row, and one row each for temperature and
        /// voltage, starting one row below r, and returns the last row written; for a non-SlmRecord
        /// it returns r unchanged. Example: r = 10 puts the heading at 11, headers at 12,
        /// temperature at 13 and voltage at 14, and returns 14.
        /// </summary>
        public virtual int AddSystemMetricsSection(IXLWorksheet ws, int r)
        {
            if (Record is SlmRecord)
            {
                string label = String.Empty;
                string units = String.Empty;
                string format = String.Empty;
                int c = 0;
                // Leaves one blank row between the previous section and this heading.
                r++;

                //Section heading
                label = Resources.GIDS_systemMetrics;
                AddSectionHeadingRow(ws, r, 1, label, SpartanConstants.SpreadsheetDefaultLastColumn, false);
                r++;

                // First-level headings
                for (c = 2; c < 7; c += 2)
                {
                    // With c = 2, 4 and 6, this merges B:C, D:E and F:G, so each header is centred
                    // over a pair of columns.
                    ws.Range(r, c, r, c + 1).Merge().Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
                }
                ws.Cell(r, 2).SetValue(Resources.GIDS_minimum);
                ws.Cell(r, 2).RichText.Bold = true;
                ws.Cell(r, 4).SetValue(Resources.GIDS_maximum);
                ws.Cell(r, 4).RichText.Bold = true;
                ws.Cell(r, 6).SetValue(Resources.GIDS_last);
                ws.Cell(r, 6).RichText.Bold = true;
                r++;

                // Internal temperature
                float tempMin = LDConstants.InvalidVal;
                float tempMax = LDConstants.InvalidVal;
                float tempNow = LDConstants.InvalidVal;

                label = Resources.GIDS_internalTemperature;
                units = " " + Record!.GetPreferredUnits(UnitType.Temp);
                format = LDCore.GetExcelFormatString(FormatType.F1);

                // The range test is applied to the raw reading before unit conversion, so the
                // limits do not depend on the preferred unit. A raw 0 or 500 stays InvalidVal,
                // while a raw 25 is converted.
                if (Record!.SystemMetrics.InternalTemp.min > 0 && Record!.SystemMetrics.InternalTemp.min < 500)
                {
                    tempMin = Record!.ConvertToPreferredUnits(UnitType.Temp, Record!.SystemMetrics.InternalTemp.min);
                }
                if (Record!.SystemMetrics.InternalTemp.max > 0 && Record!.SystemMetrics.InternalTemp.max < 500)
                {
                    tempMax = Record!.ConvertToPreferredUnits(UnitType.Temp, Record!.SystemMetrics.InternalTemp.max);
                }
                if (Record!.SystemMetrics.InternalTemp.current > 0 && Record!.SystemMetrics.InternalTemp.current < 500)
                {
                    tempNow = Record!.ConvertToPreferredUnits(UnitType.Temp, Record!.SystemMetrics.InternalTemp.current);
                }
                AddSummaryRow(ws, r, 1, label, tempMin, tempMax, tempNow, format, units);
                r++;

                // External voltage
                float voltMin = LDConstants.InvalidVal;
                float voltMax = LDConstants.InvalidVal;
                float voltNow = LDConstants.InvalidVal;
                label = Resources.GIDS_EXTERNAL_VOLTAGE;
                units = " V";
                format = LDCore.GetExcelFormatString(FormatType.F1);

                // Voltages use the same open 0–500 range but are written without conversion, and
                // the units are fixed as " V".
                if (Record!.SystemMetrics.ExternalVolts.min > 0 && Record!.SystemMetrics.ExternalVolts.min < 500)
                {
                    voltMin = Record!.SystemMetrics.ExternalVolts.min;
                }
                if (Record.SystemMetrics.ExternalVolts.max > 0 && Record.SystemMetrics.ExternalVolts.max < 500)
                {
                    voltMax = Record.SystemMetrics.ExternalVolts.max;
                }
                if (Record.SystemMetrics.ExternalVolts.current > 0 && Record.SystemMetrics.ExternalVolts.current < 500)
                {
                    voltNow = Record.SystemMetrics.ExternalVolts.current;
                }
                AddSummaryRow(ws, r, 1, label, voltMin, voltMax, voltNow, format, units);
            }
            return r;
        }

        /// <summary>
        /// Builds a single header row of period labels for the community-noise table. Seven entries
        /// are written by index, so SlmConstants.NumCommunityNoise must be at least seven. LNight
        /// appears twice, once under Ldn and once under Lden, which is allowed in a plain string
        /// array.
        /// </summary>
        protected IList<string[]> BuildCommunityNoiseHeadings()
        {
            List<string[]> table = new List<string[]>();
            string[] header = new string[SlmConstants.NumCommunityNoise];

            int d = 0;
            int h = 0;
            int m = 0;
            float s = 0.0f;
            string day = "";
            string evening = "";
            string night = "";

            // The d, h, m and s variables are reused across all three calls. Only hours and
            // minutes are kept, each as two digits, so days and seconds are dropped from the
            // labels.
            TaldeFen.SecondsToDDHHMMSS((float)Record.DayTime, ref d, ref h, ref m, ref s);
            day = $"{h:D2}:{m:D2}";
            TaldeFen.SecondsToDDHHMMSS((float)Record.EveningTime, ref d, ref h, ref m, ref s);
            evening = $"{h:D2}:{m:D2}";
            TaldeFen.SecondsToDDHHMMSS((float)Record.NightTime, ref d, ref h, ref m, ref s);
            night = $"{h:D2}:{m:D2}";

            int col = 0;
            header[col++] = "LDN";
            header[col++] = $"{"LDay"} {day}-{night}";
            header[col++] = $"{"LNight"} {night}-{day}";
            header[col++] = "LDEN";
            header[col++] = $"{"LDay"} {day}-{evening}";
            header[col++] = $"{"LEvening"} {evening}-{night}";
            header[col++] = $"{"LNight"} {night}-{day}";
            table.Add(header);

            return table;
        }

        /// <summary>
        /// Builds the same layout as BuildCommunityNoiseHeadings, but as typed float columns
        /// holding one row of values. Here the Lden columns are named LeDay, LeEvening and LeNight
        /// because a DataTable rejects duplicate column names; reusing "LNight night-day" would
        /// make the second Add throw.
        /// </summary>
        protected DataTable BuildCommunityNoiseDataTable()
        {
            DataTable table = new DataTable();
            int d = 0;
            int h = 0;
            int m = 0;
            float s = 0.0f;
            string day = "";
            string evening = "";
            string night = "";
            string column;

            TaldeFen.SecondsToDDHHMMSS((float)Record.DayTime, ref d, ref h, ref m, ref s);
            day = $"{h:D2}:{m:D2}";
            TaldeFen.SecondsToDDHHMMSS((float)Record.EveningTime, ref d, ref h, ref m, ref s);
            evening = $"{h:D2}:{m:D2}";
            TaldeFen.SecondsToDDHHMMSS((float)Record.NightTime, ref d, ref h, ref m, ref s);
            night = $"{h:D2}:{m:D2}";

            column = "LDN";
            table.Columns.Add(column, typeof(float));
            column = $"{"LDay"} {day}-{night}";
            table.Columns.Add(column, typeof(float));
            column = $"{"LNight"} {night}-{day}";
            table.Columns.Add(column, typeof(float));
            column = "LDEN";
            table.Columns.Add(column, typeof(float));
            column = $"{"LeDay"} {day}-{evening}";
            table.Columns.Add(column, typeof(float));
            column = $"{"LeEvening"} {evening}-{night}";
            table.Columns.Add(column, typeof(float));
            column = $"{"LeNight"} {night}-{day}";
            table.Columns.Add(column, typeof(float));

            // The values are supplied positionally and must stay in the same order as the seven
            // columns added above.
            table.Rows.Add(Record!.GetLdn(),
                Record!.GetLdnDay(),
                Record!.GetLdnNight(),
                Record!.GetLden(),
                Record!.GetLdenDay(),
                Record!.GetLdenEve(),
                Record!.GetLdenNight()
            );

            return table;
        }


        /// <summary>
        /// Returns the same seven values as BuildCommunityNoiseDataTable, as one float array in
        /// heading order. Any slots past the seventh in the NumCommunityNoise-sized array are left
        /// at 0.
        /// </summary>
        protected IList<float[]> BuildCommunityNoiseDataList()
        {
            List<float[]> table = new List<float[]>();
            float[] array = new float[SlmConstants.NumCommunityNoise];

            int col = 0;
            array[col++] = Record!.GetLdn();
            array[col++] = Record!.GetLdnDay();
            array[col++] = Record!.GetLdnNight();
            array[col++] = Record!.GetLden();
            array[col++] = Record!.GetLdenDay();
            array[col++] = Record!.GetLdenEve();
            array[col++] = Record!.GetLdenNight();

            table.Add(array);

            return table;
        }

        /// <summary>
        /// Writes one row with a label and, for each of three weightings, a decibel value and the
        /// time it occurred. Values are converted with SlmConvert.ToDecibels before testing. If all
        /// three come out as InvalidVal, nothing is written and r is unchanged. Timestamps are
        /// seconds counted from LDConstants.Epoch.
        /// </summary>
        protected void InsertMeasAndMetric(IXLWorksheet ws, ref int r, string label, float val1, uint? val1Ts,
            float val2, uint? val2Ts, float val3, uint? val3Ts)
        {
            DateTime epoch = LDConstants.Epoch;
            List<float> vals = new List<float>() {
                SlmConvert.ToDecibels(val1, true), SlmConvert.ToDecibels(val2, true), SlmConvert.ToDecibels(val3, true) };
            if (vals[0] != LDConstants.InvalidVal || vals[1] != LDConstants.InvalidVal || vals[2] != LDConstants.InvalidVal)
            {
                List<DateTime?> meaTimes = new List<DateTime?>();
                // Only val1Ts is checked. When it is null, meaTimes stays empty and no time cells
                // are written for any weighting.
                if (val1Ts != null)
                {
                    meaTimes = new List<DateTime?>() { epoch.AddSeconds((double)val1Ts), epoch.AddSeconds((double)val2Ts), epoch.AddSeconds((double)val3Ts) };
                }

                // r is advanced only when a row is actually written, so the caller's r always
                // points at the last row used.
                r++;
                ws.Cell(r, 1).SetValue(label);
                ws.Cell(r, 1).Style.Font.FontSize = 12;

                // Subscript the weighting letter in the label
                CellSubscript(ws.Cell(r, 1), 1, 0, 9);

                // Write measurement value and metric time for each weighting
                for (int c = 0, rc = 2; c < LDConstants.NumWeights; c++, rc += 2)
                {
                    if (vals[c] != LDConstants.InvalidVal)
                    {
                        ws.Cell(r, rc).SetValue(vals[c]);
                        ws.Cell(r, rc).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                    }

                    if (meaTimes.Count > 0)
                    {
                        // A timestamp that converts to exactly the epoch (stored seconds of 0) is
                        // treated as absent, and its cell is left blank.
                        string dt = " " + meaTimes[c]!.Value.ToString("yyyy/MM/dd  H:mm:ss");
                        if (meaTimes[c] != epoch)
                        {
                            ws.Cell(r, rc + 1).SetValue(dt);
                            ws.Cell(r, rc + 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                        }
                    }

                    // The shading is applied to both cells of the pair even when either cell stays
                    // empty, so the colour bands remain continuous.
                    ws.Range(r, rc, r, rc + 1).Style.Fill.SetBackgroundColor(WeightShadings[c]);
                }
            }
        }

        /// <summary>
        /// Adds the "OBA" sheet only for an SlmRecord. It stacks four groups of sections, in this
        /// order: spectra, reference spectra, under-range spectra, and full octave before third
        /// octave within each group. Row r threads through every writer by ref, and c is passed
        /// along with it.
        /// </summary>
        public override void CreateObaSheet(XLWorkbook wb)
        {
            if (Record is SlmRecord)
            {
                ObaFullUnderRangeFormat.Clear();
                ObaThirdUnderRangeFormat.Clear();
                ObaLnUnderRangeFormat.Clear();
                IXLWorksheet ws = wb.Worksheets.Add(LimitWorksheetNameLength("OBA"));
                // Sheet-wide right alignment and F1 number format apply to every cell; column A is
                // then overridden to General, left-aligned and bold for its text labels.
                ws.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                ws.Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F1);

                ws.Column(1).Style.NumberFormat.Format = "General"; // Column A is frequency, etc.
                ws.Column(1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                ws.Column(1).Style.Font.Bold = true;
                int r = 1; // Current row
                int c = 1; // Current column
                string heading = string.Empty;
                // A band counts as present only when its purchased-option bit is set and its
                // spectra report a bandwidth greater than zero.
                bool isFullOctavePresent = ((Record!.PurOptions & (uint)PurchasedOption.FullOctave) > 0) && Record!.FullOctaveSpectra.bandWidth > 0;
                bool isThirdOctavePresent = ((Record!.PurOptions & (uint)PurchasedOption.ThirdOctave) > 0) && Record!.ThirdOctaveSpectra.bandWidth > 0;

                if (isFullOctavePresent)
                {
                    heading = Resources.GIDS_fullOctave;
                    AddSectionHeadingRow(ws, r, 1, heading, 1, false);
                    r++;
                    // Full octave OBA table
                    WriteSpectraToExcel(ws, ObaBandwidth.FullOctave, ref r, ref c);
                    r++;
                    // Full-octave Ln spectra are written only when the record's band setting is
                    // exactly FullOctave. Third-octave Ln spectra are also written when the
                    // setting is Both.
                    if (ObaBandwidth.FullOctave == Record!.ObaBandWidth && Record!.IsSpectralLnAvailable())
                    {
                        WriteSlmObaSpectraLn(ws, ObaBandwidth.FullOctave, ref r, ref c);
                        r++;
                    }
                }
                if (isThirdOctavePresent)
                {
                    heading = Resources.GIDS_thirdOctave;
                    AddSectionHeadingRow(ws, r, 1, heading, 1, false);
                    r++;
                    // 1/3 octave OBA table
                    WriteSpectraToExcel(ws, ObaBandwidth.ThirdOctave, ref r, ref c);
                    r++;
                    // Third-octave LN spectra too if available
                    if (ObaBandwidth.ThirdOctave == Record!.ObaBandWidth ||
                        ObaBandwidth.Both == Record!.ObaBandWidth)
                    {
                        if (Record!.IsSpectralLnAvailable())
                        {
                            WriteSlmObaSpectraLn(ws, ObaBandwidth.ThirdOctave, ref r, ref c);
                            r++;
                        }
                    }
                }
                r++;
                // Reference spectra are written only when the band is present and the first
                // reference spectrum name is non-empty.
                if (isFullOctavePresent && Record!.FullOctaveReferenceSpectra1Name.Length > 0)
                {
                    heading = Resources.GIDS_fullObaRefSpectra;
                    AddSectionHeadingRow(ws, r, 1, heading, 1, false);
                    r++;
                    WriteReferenceSpectra(ws, ObaBandwidth.FullOctave, ref r, ref c);
                    r++;
                }
                if (isThirdOctavePresent && Record!.ThirdOctaveReferenceSpectra1Name.Length > 0)
                {
                    heading = Resources.GIDS_thirdObaRefSpectra;
                    AddSectionHeadingRow(ws, r, 1, heading, 1, false);
                    r++;
                    WriteReferenceSpectra(ws, ObaBandwidth.ThirdOctave, ref r, ref c);
                    r++;
                }
                r++;
                if (isFullOctavePresent)
                {
                    heading = Resources.GIDS_fullObaUnderRange;
                    AddSectionHeadingRow(ws, r, 1, heading, 1, false);
                    r++;
                    WriteUnderRangeSpectra(ws, ObaBandwidth.FullOctave, ref r, ref c);
                    r++;
                }
                if (isThirdOctavePresent)
                {
                    heading = Resources.GIDS_thirdObaUnderRange;
                    AddSectionHeadingRow(ws, r, 1, heading, 1, false);
                    r++;
                    WriteUnderRangeSpectra(ws, ObaBandwidth.ThirdOctave, ref r, ref c);
                    r++;
                }
                // Column widths are fitted once, after every section has been written.
                ws.Columns().AdjustToContents();
            }
        }

        /// <summary>
        /// Returns a frequency-label text column followed by one float column per bin, with the bin
        /// count depending on the band. It returns an empty table for a non-SlmRecord.
        /// </summary>
        public override DataTable BuildObaDataTable(ObaBandwidth band)
        {
            DataTable dt = new DataTable();
            if (Record is SlmRecord)
            {
                string hdr = Resources.GIDS_frequency + " (Hz)";
                dt.Columns.Add(hdr, typeof(string));
                int numBins = ObaBandwidth.FullOctave == band ? LDConstants.FullOctaveBins : LDConstants.ThirdOctaveBins;
                for (int f = 0; f < numBins; f++)
                {
                    hdr = SlmConstants.GetObaFrequencyLabel(band, f);
                    dt.Columns.Add(hdr, typeof(float));
                    // After the Add, Columns.Count is the 1-based position of the new column,
                    // starting at 2 for the first bin. This matches the sheet column when the
                    // table is inserted from column A.
                    AddObaConditionalFormat(band, dt.Columns.Count, f, FormatType.F1);
                }
            }
            return dt;
        }

        /// <summary>
        /// Writes a bold header row at r, then the overall, max and min spectra rows below it, plus
        /// an extra 20–200 Hz level row for third octave. It shades low values through the
        /// under-range format lists and leaves r on the row after the table.
        /// </summary>
        protected void WriteSpectraToExcel(IXLWorksheet ws, ObaBandwidth band, ref int r, ref int c)
        {
            // Clear old conditional formatting
            ObaFullUnderRangeFormat.Clear();
            ObaThirdUnderRangeFormat.Clear();

            SpectraInfo_t info;
            IList<string> labels = new List<string>();
            IList<float[]> listSpectra = new List<float[]>();
            int numBins = 0;
            int offsetIfFull = 0;
            int offsetMultiple = 1;

            // Runs after the lists are cleared, so any AddObaConditionalFormat entries it adds
            // belong to this band only.
            DataTable dt = BuildObaDataTable(band);

            switch (band)
            {
                case ObaBandwidth.FullOctave:
                    info = Record!.FullOctaveSpectra;
                    numBins = LDConstants.FullOctaveBins;
                    labels.Add(Resources.GIDS_overallFullSpectra);
                    labels.Add(Resources.GIDS_maxFullSpectra);
                    labels.Add(Resources.GIDS_minFullSpectra);
                    // For full octave, the n-th band is read from index 3n + 1 of the spectra
                    // array. Example: bin 0 reads index 1 and bin 2 reads index 7. For third
                    // octave, the multiple is 1 and the offset is 0, so bin n reads index n.
                    offsetIfFull = 1;
                    offsetMultiple = 3;
                    break;
                case ObaBandwidth.ThirdOctave:
                default:
                    info = Record!.ThirdOctaveSpectra;
                    numBins = LDConstants.ThirdOctaveBins;
                    labels.Add(Resources.GIDS_overallThirdSpectra);
                    labels.Add(Resources.GIDS_maxThirdSpectra);
                    labels.Add(Resources.GIDS_minThirdSpectra);
                    offsetIfFull = 0;
                    offsetMultiple = 1;
                    break;
            }
            listSpectra.Add(info.overallSpectra);
            listSpectra.Add(info.maxSpectra);
            listSpectra.Add(info.minSpectra);

            // Populate DataTable
            for (int spType = 0; spType < labels.Count && spType < listSpectra.Count; spType++)
            {
                DataRow dr = dt.NewRow();
                int idx = 0;
                int spIdx = 0;

                // Assign label to beginning of row
                dr[idx++] = labels[spType];

                // Assign spectra to the rest of row
                for (int bin = 0; bin < numBins && bin < listSpectra[spType].Length; bin++)
                {
                    // NOTE: Not all overall spectra contain the same number of bins. Some
                    // contain intervals of third octave bins (every 3rd bin)
                    spIdx = bin * offsetMultiple + offsetIfFull;
                    dr[idx++] = listSpectra[spType][spIdx];
                }

                dt.Rows.Add(dr);
            }

            // Combined level of the 20-200 Hz third octave bands
            int awCols = 0;
            if (ObaBandwidth.ThirdOctave == band)
            {
                // A blank row separates the three spectra rows from the single combined-level row.
                dt.Rows.Add(dt.NewRow()); // Blank row
                DataRow dr = dt.NewRow();
                int idx = 0;
                dr[idx++] = "L(20-200Hz)";
                double awAvg = 0.0;
                double sum = 0.0;
                bool valid = true;

                // Sums the overall spectrum's indices 5 through 15 (eleven bands) on an energy
                // basis: 10·log10(Σ10^(L/10)). Example: eleven bands at 60 dB give
                // 10·log10(11·10^6) ≈ 70.4 dB. Any band at or below InvalidVal makes the whole
                // result InvalidVal.
                for (int i = 5; i <= 15; i++)
                {
                    if (listSpectra[0][i] <= LDConstants.InvalidVal)
                    {
                        valid = false;
                        break;
                    }
                    sum += Math.Pow(10.0, listSpectra[0][i] / 10.0);
                }

                if (valid)
                {
                    awAvg = 10.0 * Math.Log10(sum);
                }
                else
                {
                    awAvg = LDConstants.InvalidVal;
                }
                dr[idx++] = awAvg;
                dt.Rows.Add(dr);
                // awCols counts the two rows appended for third octave, the blank row and the
                // level row. The third-octave formats subtract it so they stop at the min spectra
                // row.
                awCols = 2; // 2-column table below
            }

            // Convert to string[] for a single-line/row
            IList<string[]> headers = new List<string[]>();
            // The column names are written as a separate row at r, and the data table goes in
            // starting at r + 1.
            headers.Add(dt.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToArray());
            ws.Cell(r, c).InsertData(headers);
            ws.Row(r).Style.Font.Bold = true;

            int dataStartRow = r + 1;
            int dataFirstCol = c;
            int dataRow = 0;
            int dataCol = 0;
            // Insert data table
            IXLRange range = ws.Cell(dataStartRow, dataFirstCol).InsertData(dt);
            range.Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F1);
            // The last row and column of the inserted data bound the conditional-format ranges
            // below.
            dataRow = range.LastRow().RowNumber();
            dataCol = range.LastColumn().ColumnNumber();

            // Conditional formatting
            foreach (LDConditionalFormat sCf in ObaFullUnderRangeFormat)
            {
                dataFirstCol = sCf.ColFirst;
                dataCol = sCf.ColLast;
                // Cells from -99 up to each format's ValOne threshold get a light-gray fill. The
                // full-octave formats cover the whole data height because no extra rows are
                // appended for full octave.
                ws.Range(dataStartRow, dataFirstCol, dataRow, dataCol).AddConditionalFormat().WhenBetween(-99, sCf.ValOne)
                    .Fill.SetBackgroundColor(XLColor.LightGray);
            }
            foreach (LDConditionalFormat sCf in ObaThirdUnderRangeFormat)
            {
                dataFirstCol = sCf.ColFirst;
                dataCol = sCf.ColLast;
                ws.Range(dataStartRow, dataFirstCol, dataRow - awCols, dataCol).AddConditionalFormat().WhenBetween(-99, sCf.ValOne)
                    .Fill.SetBackgroundColor(XLColor.LightGray);
            }
            // Conditional format for the 20-200 Hz level row
            if (awCols > 0)
            {
                foreach (LDConditionalFormat sCf in ObaThirdUnderRangeFormat)
                {
                    dataFirstCol = sCf.ColFirst;
                    dataCol = 2; // the table is only 2 columns
                    // The combined-level row holds its value only in the second column, so the
                    // range is cut to end at column 2.
                    ws.Range(dataRow, dataFirstCol, dataRow, dataCol).AddConditionalFormat().WhenBetween(-99, sCf.ValOne)
                        .Fill.SetBackgroundColor(XLColor.LightGray);
                }
            }

            // Leaves r just past the table. CreateObaSheet then adds one more row as a gap before
            // the next section.
            r = dataRow + 1; // Increment to next row
        }
    }
}
