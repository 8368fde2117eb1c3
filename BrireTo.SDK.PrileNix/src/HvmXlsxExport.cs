/*
 * Exports one vibration record to an xlsx file in two passes over the same file on disk. First an
 * empty package gets the resource stylesheet. ClosedXML then builds the summary sheet and empty
 * time-history and octave-band sheets with headings, merged titles, conditional formats and frozen
 * panes, and saves. Each sheet builder also returns a DataTable that later serves as the column
 * layout for that sheet. A SAX pass then reopens the file and, for each sheet found by name,
 * copies its heading rows and streams data rows built from the record, chunk by chunk, into a
 * replacement worksheet part.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.PrileNix.Base;
using BrireTo.SDK.PrileNix.Interface;
using BrireTo.SDK.MimeMex.Properties;
using ClosedXML.Excel;
using BrireTo.SDK.LorvaDex.Extension;

namespace BrireTo.SDK.PrileNix
{
    /// <summary>
    /// Reads all measurement data from the Record supplied through the base class. The private
    /// fields carry state from the ClosedXML pass in CreateWorkbook to the SAX pass that follows
    /// it, so those two passes must run in that order on the same instance.
    /// </summary>
    public class HvmXlsxExport : XlsxExportBase<IHvmRecord>, IHvmXlsxExport
    {
        /// <summary>
        /// Column layout of the time-history sheet, set by CreateTimeHistorySheet.
        /// WriteWorksheetViaSax clears and refills its rows for each chunk. CreateWorkbook tests it
        /// for null to decide whether to run the SAX pass and return a path.
        /// </summary>
        private DataTable _dtTH;
        /// <summary>
        /// Column layout shared by all four octave-band tabs. Every BuildObaDataTable call builds
        /// the same columns, so the table kept from the last call is used to write each of the four
        /// tabs.
        /// </summary>
        private DataTable _dtOBA;
        /// <summary>
        /// Two metrics per band block, RMS and peak. BuildObaDataTable repeats each band list once
        /// per metric and adds a spacer column after it. BuildObaDataRecord derives the peak column
        /// offsets from this count.
        /// </summary>
        private readonly int _numObaMetrics = 2;
        /// <summary>
        /// First data row of the overall table on the summary sheet. The over-threshold scan at the
        /// end of InsertOverallData starts from this row.
        /// </summary>
        private int _beginDataRow;
        public IList<LDConditionalFormat> TimeHistoryOverRange { get; set; }


        /// <summary>
        /// Passes an empty sheet-set name to the main constructor. Everything else comes from the
        /// base class.
        /// </summary>
        public HvmXlsxExport(IDataStoreProvider dataStoreProvider, IPersistenceManager options, IHvmRecord record)
            : this("", dataStoreProvider, options, record)
        {

        }


        public HvmXlsxExport(string name, IDataStoreProvider dataStoreProvider, IPersistenceManager options, IHvmRecord record)
            : base(name, dataStoreProvider, options, record)
        {

        }

        /// <summary>
        /// Returns the path of the finished workbook, or an empty string when no time-history
        /// layout was produced. Steps run in a fixed order. The stylesheet is written through
        /// OpenXML, sheets are laid out through ClosedXML and saved, and pane and format fixes are
        /// applied. Only after that are data rows streamed into the saved file.
        /// </summary>
        public override string CreateWorkbook(object saxLock)
        {
            // CreateEmptyWorkbook fills this through the ref parameter. Every later step opens the
            // file again from this path.
            string pathToWorkbook = string.Empty;
            using (SpreadsheetDocument workbook = CreateEmptyWorkbook(ref pathToWorkbook))
            {
                // The stylesheet must be in place before ClosedXML opens the file. AddCustomStyles
                // closes the document in its finally block, which releases the file for the
                // XLWorkbook below.
                AddCustomStyles(workbook);
            }
           
            // This pass writes only sheet structure: headings, styles and conditional formats. The
            // bulk time-history and octave-band rows are added later by the SAX pass, so the rows
            // never have to be held in a ClosedXML workbook.
            using (var wb = new XLWorkbook(pathToWorkbook) { EventTracking = XLEventTracking.Disabled })
            {
                // Octave-band tabs exist only for an HVM200 record that holds full-octave or
                // third-octave data. WriteTimeHistoryViaSax applies the same device test before it
                // writes those tabs.
                bool includeOba = ((Record.DeviceType == HvmType.HVM200) && (Record.FullOba || Record.ThirdOba));
                CreateSummarySheet(wb);
                _dtTH = CreateTimeHistorySheet(wb);
                if (includeOba)
                {
                    // The four calls add four differently named tab sets but return tables with
                    // identical columns. Overwriting the field therefore leaves a layout that
                    // suits every octave tab.
                    _dtOBA = CreateTimeHistorySheet(wb, ExportTab.Oba);
                    _dtOBA = CreateTimeHistorySheet(wb, ExportTab.ObaX);
                    _dtOBA = CreateTimeHistorySheet(wb, ExportTab.ObaY);
                    _dtOBA = CreateTimeHistorySheet(wb, ExportTab.ObaZ);
                }

                // The save must come before the SAX pass, because that pass reopens the file from
                // disk and rewrites its worksheet parts.
                wb.Save();
            }
            if ((_dtTH != null))
            {
                if (IsLocalized)
                {
                    // This runs on the saved file before the SAX pass changes the culture. Only
                    // localized exports need it.
                    UpdateConditionalFormatting(pathToWorkbook);
                }
                SetPaneForSheetsWithFrozenRows(pathToWorkbook);
                // The lock serialises the SAX pass, which changes the process culture; with no lock
                // object, a lock local to this call is used.
                lock (saxLock ?? new object())
                {
                    WriteTimeHistoryViaSax(pathToWorkbook);
                }
            }
            else
            {
                // An empty path tells the caller that no workbook was produced, even though the
                // file was created and saved above.
                pathToWorkbook = string.Empty;
            }
            return pathToWorkbook;
        }

        /// <summary>
        /// Replaces the entire stylesheet of the new package with the XML resource. The fixed style
        /// indices that WriteRowsBySAX writes into data cells refer to entries in that resource, so
        /// the two must stay in step.
        /// </summary>
        public override void AddCustomStyles(SpreadsheetDocument wb)
        {
            try
            {
                using (Stream strm = _dataStoreProvider.GetResourceStream("HvmSpreadsheetStyles.xml"))
                {
                    using (StreamReader sr = new StreamReader(strm))
                    {
                        string stylesheetXml = sr.ReadToEnd();
                        // Assigning InnerXml replaces every existing style. Nothing is merged with
                        // the default stylesheet created by CreateEmptyWorkbook.
                        wb.WorkbookPart.WorkbookStylesPart.Stylesheet.InnerXml = stylesheetXml;
                        wb.WorkbookPart.WorkbookStylesPart.Stylesheet.Save();
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // The document is closed whether or not the styles load. The caller's using block
                // disposes it again afterwards.
                wb.Close();
            }
        }

        /// <summary>
        /// Lays out the summary sheet as four stacked sections: general information, setup,
        /// calibration check and overall data. Column widths are set afterwards, once all content
        /// is present.
        /// </summary>
        public override void CreateSummarySheet(XLWorkbook wb)
        {
            IXLWorksheet ws = wb.Worksheets.Add(LimitWorksheetNameLength(Resources.GIDS_summary));
            // Sets the sheet-wide default to a date format with left alignment. Later rows set
            // their own number formats where they hold plain numbers. Column 1 holds the row
            // labels in bold.
            ws.Style.NumberFormat.SetFormat(LDCore.GetExcelFormatString(FormatType.Date, false)).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
            ws.Column(1).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left).Font.SetBold();

            // The row counter is passed by ref through the section writers. Each writer starts at
            // the current row and leaves the counter just past its last row, so the call order
            // fixes the layout from top to bottom.
            int row = 1;
            InsertGeneralInformation(ws, ref row);
            InsertSetupData(ws, ref row);
            InsertCalCheckData(ws, ref row);
            InsertOverallData(ws, ref row);

            // Any cell whose value is at or slightly above LDConstants.InvalidVal is shown in
            // grey. The time-history sheets use the same margin of 0.00002.
            ws.RangeUsed().AddConditionalFormat().WhenEqualOrLessThan((LDConstants.InvalidVal + .00002)).Font.SetFontColor(XLColor.LightGray);
            ws.Columns().AdjustToContents();
            // The widths of columns 2 to 5 are fixed after AdjustToContents, so they override
            // whatever width auto-fit gave those columns.
            ws.Columns(2, 5).Width = 12;
            AutoFitNotesRow(ws);
        }

        /// <summary>
        /// Writes the device identity, the user text fields and the combined note text. It also
        /// stores the row numbers of the user, location, job description and note rows on the
        /// Record.
        /// </summary>
        private void InsertGeneralInformation(IXLWorksheet ws, ref int row)
        {
            int firstCol = 1;
            string col1 = string.Empty;
            string col2 = string.Empty;
            string numFormat = string.Empty;

            col1 = "HVM " + Resources.GIDS_generalInformation;
            AddSectionHeadingRow(ws, row, firstCol, col1, firstCol + SpartanConstants.SpreadsheetDefaultLastColumn, false);
            ++row;
            // The file-registers row appears only for HVM100 records, so every row below it moves
            // down by one for that device.
            if (Record.DeviceType == HvmType.HVM100)
            {
                col1 = "HVM " + Resources.GIDS_fileRegisters;
                col2 = Record.FileRegNum;
                AddSummaryRow(ws, row, firstCol, col1, col2);
                ++row;
            }
            col1 = Resources.GIDS_SERIAL_NUMBER;
            // A serial number that parses as a float is written as a number with no decimals.
            // Anything else, including an empty string, shows the localized invalid text.
            if (float.TryParse(Record.SerialNumber, out float f))
            {
                numFormat = LDCore.GetExcelFormatString(FormatType.F0, false);
                AddSummaryRow(ws, row, firstCol, col1, f, null, null, numFormat);
            }
            else
            {
                AddSummaryRow(ws, row, firstCol, col1, Resources.GIDS_invalid);
            }
            ++row;
            col1 = Resources.GIDS_MODEL;
            col2 = Record.Model;
            AddSummaryRow(ws, row, firstCol, col1, col2);
            ++row;
            col1 = Resources.GIDS_FIRMWARE_VERSION;
            col2 = Record.FwVersion;
            AddSummaryRow(ws, row, firstCol, col1, col2);
            ++row;
            InsertG4VersionRow(ws, row, firstCol);
            ++row;
            col1 = "HVM " + Resources.GIDS_fileName;
            col2 = Record.FileName;
            // Columns 2 to 8 of this row are merged before the value is written, so a long file
            // name wraps across the merged width rather than widening column 2.
            ws.Range(row, firstCol + 1, row, firstCol + 7).Merge().Style.Alignment.WrapText = true;
            AddSummaryRow(ws, row, firstCol, col1, col2);
            ++row;
            // The shaded, bordered block at the end of this method spans from this row down to the
            // note row.
            int userRow = row;
            col1 = Resources.GIDS_USER;
            // These row numbers are stored on the Record, which then carries the summary-sheet
            // positions of the user, location, job and note cells.
            Record.UserRow = row;
            col2 = Record.User;
            ws.Range(row, firstCol + 1, row, firstCol + 7).Merge().Style.Alignment.WrapText = true;
            AddSummaryRow(ws, row, firstCol, col1, col2);
            ++row;
            col1 = Resources.GIDS_LOCATION;
            col2 = Record.Location;
            Record.LocationRow = row;
            ws.Range(row, firstCol + 1, row, firstCol + 7).Merge().Style.Alignment.WrapText = true;
            AddSummaryRow(ws, row, firstCol, col1, col2);
            ++row;
            col1 = Resources.GIDS_JOB_DESCRIPTION;
            col2 = Record.JobDescription;
            Record.JobDescriptionRow = row;
            ws.Range(row, firstCol + 1, row, firstCol + 7).Merge().Style.Alignment.WrapText = true;
            AddSummaryRow(ws, row, firstCol, col1, col2);
            ++row;
            // Builds the note cell by joining these, each on its own line: the general note, the
            // overall note with its timestamp, and every meter note that does not contain the
            // interruption phrase.
            string note = string.Empty;
            if (!string.IsNullOrEmpty(Record.GenInfoNote))
            {
                note = Record.GenInfoNote + Environment.NewLine;
            }
            bool skipMeterNote = false;
            if (Record.OverallNote.noteText != null)
            {
                note = note + Record.OverallNote.timeStamp.ToString() + ": " + Record.OverallNote.noteText + Environment.NewLine;

                // The overall note is added even when it contains the interruption phrase. It only
                // sets the flag, which causes the localized interruption message to be appended as
                // well.
                skipMeterNote = (Record.OverallNote.noteText.Contains("Measurement interrupted"));
            }
            if (Record.MeterNotesList.Count > 0)
            {
                foreach (MeterAnnotation note_loopVariable in Record.MeterNotesList)
                {
                    // Meter notes containing the phrase are left out. For example, notes "A" and
                    // "Measurement interrupted" give "t: A", a blank line, and then the localized
                    // message, where t is A's timestamp.
                    if (note_loopVariable.noteText.Contains("Measurement interrupted"))
                    {
                        skipMeterNote = true;
                    }
                    else
                    {
                        note = note + note_loopVariable.timeStamp.ToString() + ": " + note_loopVariable.noteText + Environment.NewLine;
                    }
                }
            }
            // However many notes contained the phrase, the localized message is appended only
            // once. A blank line separates it from any earlier text.
            if (skipMeterNote)
            {
                if (!string.IsNullOrEmpty(note))
                {
                    note += Environment.NewLine;
                }
                note += Resources.GIDS_hvm200MeasurementInterrupted;
            }
            col1 = Resources.GIDS_NOTE;
            col2 = note;
            Record.NoteRow = row;
            ws.Range(row, firstCol + 1, row, firstCol + 7).Merge().Style.Alignment.WrapText = true;
            ws.Range(row, firstCol, row, firstCol + 7).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Top);
            ws.Range(row, firstCol, row, firstCol + 7).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
            AddSummaryRow(ws, row, firstCol, col1, col2);
            // Fill and hair borders are applied to columns 2 to 8, from the user row down to the
            // note row. The fixed general rows above are left unstyled.
            ws.Range(userRow, firstCol + 1, row, firstCol + 7).Style.Fill.BackgroundColor = XLColor.FromArgb(0x7FD0FFD0);
            ws.Range(userRow, firstCol + 1, row, firstCol + 7).Style.Border.InsideBorder = XLBorderStyleValues.Hair;
            ws.Range(userRow, firstCol + 1, row, firstCol + 7).Style.Border.InsideBorderColor = XLColor.FromArgb(0x7FD0D7E5);
            ws.Range(userRow, firstCol + 1, row, firstCol + 7).Style.Border.OutsideBorder = XLBorderStyleValues.Hair;
            ws.Range(userRow, firstCol + 1, row, firstCol + 7).Style.Border.OutsideBorderColor = XLColor.FromArgb(0x7FD0D7E5);
            ++row;
        }

        /// <summary>
        /// Writes the setup section. Which rows appear depends on the device type, mode, units and
        /// integration method, and the counter only advances for rows that are actually written.
        /// </summary>
        private void InsertSetupData(IXLWorksheet ws, ref int row)
        {
            int firstCol = 1;
            string col1 = string.Empty;
            string col2 = string.Empty;
            string col3 = string.Empty;
            string col4 = string.Empty;
            // Leaves one blank row between the previous section and this heading.
            ++row;
            col1 = Resources.GIDS_setup;
            AddSectionHeadingRow(ws, row, firstCol, col1, firstCol + SpartanConstants.SpreadsheetDefaultLastColumn, false);
            ++row;
            col1 = Resources.GIDS_operatingMode;
            col2 = Record.Mode.ToString();
            AddSummaryRow(ws, row, firstCol, col1, col2);
            ++row;
            col1 = Resources.GIDS_averaging;
            col2 = Record.IntervalTime.GetHvmAverageTime(true);
            AddSummaryRow(ws, row, firstCol, col1, col2);
            ++row;
            // HVM100 shows the exposure reference in Vibration and VDV modes. HVM200 instead shows
            // the exposure limit and action values, converted by FromMps2 and written with two
            // decimals.
            if (Record.DeviceType == HvmType.HVM100)
            {
                if ((Record.Mode == OperatingMode.Vibration) || (Record.Mode == OperatingMode.VDV))
                {
                    col1 = Resources.GIDS_exposureReference;
                    col2 = GetHvmExpReferenceString(Record.ExposureReference);
                    AddSummaryRow(ws, row, firstCol, col1, col2);
                    ++row;
                }
                col1 = Resources.GIDS_autostore;
                col2 = Record.AutoStoreData.ToString();
                AddSummaryRow(ws, row, firstCol, col1, col2);
                ++row;
            }
            else if (Record.DeviceType == HvmType.HVM200)
            {
                if ((Record.Mode == OperatingMode.Vibration) || (Record.Mode == OperatingMode.VDV))
                {
                    col1 = Resources.GIDS_exposureLimit;
                    col2 = Record.ExposureLimit.FromMps2(Record).ToString("F2");
                    AddSummaryRow(ws, row, firstCol, col1, col2);
                    ++row;
                    col1 = Resources.GIDS_exposureAction;
                    col2 = Record.ExposureAction.FromMps2(Record).ToString("F2");
                    AddSummaryRow(ws, row, firstCol, col1, col2);
                    ++row;
                }
            }
            if(Record.DeviceType == HvmType.HVM100)
            {
                col1 = Resources.GIDS_storeTime + "(hh:mm:ss)";
                // The duration in seconds becomes clock text. For example, 3725 s gives a TimeSpan
                // of 1 h 2 min 5 s, which is written as 01:02:05.
                TimeSpan ts = new TimeSpan(0, 0, (int)Record.Duration);
                col2 = new DateTime(ts.Ticks).ToString("HH:mm:ss");
                AddSummaryRow(ws, row, firstCol, col1, col2);
                ++row;
            }
            col1 = Resources.GIDS_integrationMethod;
            col2 = Record.Integration.ToString();
            AddSummaryRow(ws, row, firstCol, col1, col2);
            ++row;
            if (Record.SelectedUnits == HvmUnits.dB)
            {
                col1 = Resources.GIDS_dBReference;
                col2 = Record.dBReference.ToString();
                // Rewrites the dB reference enum name as readable text. For example, a name such
                // as R10e_6 becomes "1e_6", then "1e-6", then "1 e-6", and finally "1 e-6 m/s²".
                col2 = col2.Replace("R10", "1").Replace("_", "-").Replace("e", " e").ToString() + " m/s²";
                AddSummaryRow(ws, row, firstCol, col1, col2);
                ++row;
            }
            col1 = Resources.GIDS_selectedAccelerometer;
            col2 = Record.Accelerometer.ToString();
            AddSummaryRow(ws, row, firstCol, col1, col2);
            ++row;
            // The two increments leave one blank row before the per-axis table.
            ++row;
            AddSubSectionHeadingRow(ws, row, 2, "", 4);
            IList<string[]> data = new List<string[]>();
            // This is the heading row of the per-axis table: a label cell followed by x, y and z.
            // The label cell holds the TEDS label only when at least one axis has valid TEDS data,
            // and stays blank otherwise.
            string[] wgts = new string[] { " ", "x", "y", "z" };
            if (Record.TedsData is not null)
            {
                if (Record.TedsData.X_axis.Valid || Record.TedsData.Y_axis.Valid || Record.TedsData.Z_axis.Valid)
                {
                    wgts[0] = Resources.GIDS_accelerometerTedsData;
                }
            }
            data.Add(wgts);
            // InsertData writes each string array as one row, starting at column 1.
            ws.Cell(row, 1).InsertData(data);
            ws.Range(row, 2, row, 4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            ++row;
            if (Record.TedsData is not null)
            {
                if (Record.TedsData.X_axis.Valid || Record.TedsData.Y_axis.Valid || Record.TedsData.Z_axis.Valid)
                {
                    // These rows are written only when at least one axis is valid. Within them, an
                    // invalid axis shows empty text, or NaN for sensitivity, so the three columns
                    // always stay aligned.
                    int startRow = row;
                    string manufacturer_x = Record.TedsData.X_axis.Valid ? Record.TedsData.X_axis.Manufacturer : "";
                    string manufacturer_y = Record.TedsData.Y_axis.Valid ? Record.TedsData.Y_axis.Manufacturer : "";
                    string manufacturer_z = Record.TedsData.Z_axis.Valid ? Record.TedsData.Z_axis.Manufacturer : "";
                    // The model number joins the model, the version letter and a two-digit version
                    // number. For example, version number 3 is written as "03".
                    string modelNumber_x = Record.TedsData.X_axis.Valid ? $"{Record.TedsData.X_axis.ModelNumber}{Record.TedsData.X_axis.VersionLetter}{Record.TedsData.X_axis.VersionNumber:D2}" : "";
                    string modelNumber_y = Record.TedsData.Y_axis.Valid ? $"{Record.TedsData.Y_axis.ModelNumber}{Record.TedsData.Y_axis.VersionLetter}{Record.TedsData.Y_axis.VersionNumber:D2}" : "";
                    string modelNumber_z = Record.TedsData.Z_axis.Valid ? $"{Record.TedsData.Z_axis.ModelNumber}{Record.TedsData.Z_axis.VersionLetter}{Record.TedsData.Z_axis.VersionNumber:D2}" : "";
                    string serialNumber_x = Record.TedsData.X_axis.Valid ? Record.TedsData.X_axis.SerialNumber : "";
                    string serialNumber_y = Record.TedsData.Y_axis.Valid ? Record.TedsData.Y_axis.SerialNumber : "";
                    string serialNumber_z = Record.TedsData.Z_axis.Valid ? Record.TedsData.Z_axis.SerialNumber : "";
                    double sensitivity_x = Record.TedsData.X_axis.Valid ? Record.TedsData.X_axis.Sensitivity : double.NaN;
                    double sensitivity_y = Record.TedsData.Y_axis.Valid ? Record.TedsData.Y_axis.Sensitivity : double.NaN;
                    double sensitivity_z = Record.TedsData.Z_axis.Valid ? Record.TedsData.Z_axis.Sensitivity : double.NaN;

                    AddSummaryRow(ws, row++, 1, "   " + Resources.GIDS_manufacturer, manufacturer_x, manufacturer_y, manufacturer_z, "", "", "", "", "", "", "");
                    AddSummaryRow(ws, row++, 1, "   " + Resources.GIDS_modelNumber, modelNumber_x, modelNumber_y, modelNumber_z, "", "", "", "", "", "", "");
                    AddSummaryRow(ws, row++, 1, "   " + Resources.GIDS_SERIAL_NUMBER, serialNumber_x, serialNumber_y, serialNumber_z, "", "", "", "", "", "", "");
                    // The sensitivities are cast to float to match the AddSummaryRow overload used
                    // for numeric rows.
                    AddSummaryRow(ws, row++, 1, "   " + Resources.GIDS_sensitivity + " [mV/(m/s²)]", (float)sensitivity_x, (float)sensitivity_y, (float)sensitivity_z, null, "", float.PositiveInfinity, "");

                    // The range runs through the row just past the four TEDS rows, because row was
                    // already advanced by the post-increments above.
                    ws.Range(startRow, 2, row, 6).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    ws.Range(startRow, 1, row, 6).Style.Font.FontColor = XLColor.DarkBlue;
                    ++row;
                }
            }

            // The plain sensitivity row is added unless all three axes have valid TEDS data. When
            // TedsData exists, its values are shown even for axes marked invalid. Otherwise the
            // Record's own sensitivity fields are used.
            if (Record.TedsData is null || !Record.TedsData.X_axis.Valid || !Record.TedsData.Y_axis.Valid || !Record.TedsData.Z_axis.Valid)
            {
                col1 = Resources.GIDS_sensitivity + GetSensitivityUnits();
                double sens_X = Record.TedsData is not null ? Record.TedsData.X_axis.Sensitivity : Record.Sensitivity_X;
                double sens_Y = Record.TedsData is not null ? Record.TedsData.Y_axis.Sensitivity : Record.Sensitivity_Y;
                double sens_Z = Record.TedsData is not null ? Record.TedsData.Z_axis.Sensitivity : Record.Sensitivity_Z;
                AddSummaryRow(ws, row, firstCol, col1, (float)sens_X, (float)sens_Y, (float)sens_Z, null, "", float.PositiveInfinity, "");
                // Applies a short numeric format to the three axis cells and centres them.
                ws.Range(row, 2, row, 4).Style.NumberFormat.SetFormat(LDCore.GetExcelFormatString(FormatType.Short_String6, false)).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
                ++row;
            }


            col2 = "";
            col3 = "";
            col4 = "";
            col1 = Resources.GIDS_weighting;
            col2 = Record.Weight_X.ToString();
            col3 = Record.Weight_Y.ToString();
            col4 = Record.Weight_Z.ToString();
            AddSummaryRow(ws, row, firstCol, col1, col2, col3, col4);
            ws.Range(row, 2, row, 4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            ++row;
            // In VDV mode with combined metrics, the Sum fields are shown as k factors with four
            // decimals. HVM100 records show the same fields again below as sum factors with two
            // decimals.
            if (Record.Mode == OperatingMode.VDV && Record.Integration == IntMethod.Combined_Metrics)
            {
                col1 = Resources.GIDS_kFactors;
                col2 = Record.Sum_X.ToString("0.0000");
                col3 = Record.Sum_Y.ToString("0.0000");
                col4 = Record.Sum_Z.ToString("0.0000");
                AddSummaryRow(ws, row, firstCol, col1, col2, col3, col4);
                ws.Range(row, 2, row, 4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                ++row;
            }
            // The three rows below are specific to HVM100: sum factor, gain in dB and AC/DC
            // output, one column per axis.
            if (Record.DeviceType == HvmType.HVM100)
            {
                col1 = Resources.GIDS_sumFactor;
                col2 = Record.Sum_X.ToString("0.00");
                col3 = Record.Sum_Y.ToString("0.00");
                col4 = Record.Sum_Z.ToString("0.00");
                AddSummaryRow(ws, row, firstCol, col1, col2, col3, col4);
                ++row;
                col1 = Resources.GIDS_gain + " (dB)";
                col2 = GetGain(Record.Gain_X);
                col3 = GetGain(Record.Gain_Y);
                col4 = GetGain(Record.Gain_Z);
                AddSummaryRow(ws, row, firstCol, col1, col2, col3, col4);
                ++row;
                col1 = Resources.GIDS_acDcOutput;
                // The enum names have their underscores replaced by spaces to make them readable.
                col2 = Record.AcDcOut_X.ToString().Replace("_", " ");
                col3 = Record.AcDcOut_Y.ToString().Replace("_", " ");
                col4 = Record.AcDcOut_Z.ToString().Replace("_", " ");
                AddSummaryRow(ws, row, firstCol, col1, col2, col3, col4);
                ++row;
                // Centres the three HVM100 rows just written, from row - 3 to row - 1.
                ws.Range(row - 3, 2, row - 1, 4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            }
        }

        /// <summary>
        /// Writes the calibration check table, with a before row, an after row or both. The section
        /// is left out entirely when neither check has a timestamp later than the Unix epoch.
        /// </summary>
        private void InsertCalCheckData(IXLWorksheet ws, ref int row)
        {
            int firstCol = 1;
            string col1 = string.Empty;
            int startRow = 0;
            // DateTime comparison uses ticks only and ignores Kind. An unset timestamp, the
            // default DateTime, is therefore never later than this value.
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

            if (Record.CalCheckBefore.timestamp > epoch || Record.CalCheckAfter.timestamp > epoch)
            {
                try
                {
                    ++row;

                    col1 = Resources.GIDS_calibrationCheckData;
                    AddSectionHeadingRow(ws, row, firstCol, col1, firstCol + SpartanConstants.SpreadsheetDefaultLastColumn, false);
                    ++row;
                    // Headings for date, time, reference, the three axis RMS values and units.
                    // They are bolded and centred from column 1 to column 8 just below.
                    AddSummaryRow(ws, row, firstCol, "", Resources.GIDS_date, Resources.GIDS_time, Resources.GIDS_reference, "x RMS", "y RMS", "z RMS", Resources.GIDS_units);
                    AddSubSectionHeadingRow(ws, row, 2, Resources.GIDS_date, 8);
                    ws.Range(row, 1, row, 8).Style.Font.SetBold(true).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
                    ++row;
                    startRow = row;
                    if (Record.CalCheckBefore.timestamp > epoch)
                    {
                        col1 = Resources.GIDS_beforeMeasurement;
                        // The same timestamp goes into both the date and the time column. The cell
                        // number formats decide which part each one shows.
                        AddSummaryRow(ws, row, firstCol, col1,
                        Record.CalCheckBefore.timestamp,
                            Record.CalCheckBefore.timestamp,
                        (float)Record.CalCheckBefore.reference,
                    (float)Record.CalCheckBefore.xRms,
                    (float)Record.CalCheckBefore.yRms,
                    (float)Record.CalCheckBefore.zRms,
                    "m/s²");
                        // Each axis RMS cell gets the fill colour chosen by StatusColor for that
                        // axis result.
                        ws.Range(row, 5, row, 5).Style.Fill.BackgroundColor = StatusColor(Record.CalCheckBefore.xResult);
                        ws.Range(row, 6, row, 6).Style.Fill.BackgroundColor = StatusColor(Record.CalCheckBefore.yResult);
                        ws.Range(row, 7, row, 7).Style.Fill.BackgroundColor = StatusColor(Record.CalCheckBefore.zResult);
                        ++row;
                    }
                    // The after-measurement row is skipped when its timestamp equals the before
                    // timestamp, so a single check is not listed twice.
                    if (Record.CalCheckAfter.timestamp > epoch && Record.CalCheckAfter.timestamp != Record.CalCheckBefore.timestamp)
                    {
                        col1 = Resources.GIDS_afterMeasurement;
                        AddSummaryRow(ws, row, firstCol, col1,
                        Record.CalCheckAfter.timestamp,
                            Record.CalCheckAfter.timestamp,
                    (float)Record.CalCheckAfter.reference,
                (float)Record.CalCheckAfter.xRms,
                (float)Record.CalCheckAfter.yRms,
                (float)Record.CalCheckAfter.zRms,
                "m/s²");
                        ws.Range(row, 5, row, 5).Style.Fill.BackgroundColor = StatusColor(Record.CalCheckAfter.xResult);
                        ws.Range(row, 6, row, 6).Style.Fill.BackgroundColor = StatusColor(Record.CalCheckAfter.yResult);
                        ws.Range(row, 7, row, 7).Style.Fill.BackgroundColor = StatusColor(Record.CalCheckAfter.zResult);
                        ++row;
                    }
                    // Formatting covers startRow to row - 1, which holds one or two data rows
                    // depending on which checks were written.
                    ws.Range(startRow, 8, row - 1, 8).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
                    ws.Range(startRow, 8, row - 1, 8).Style.Font.SetFontColor(XLColor.DimGray);
                    ws.Range(startRow, 5, row - 1, 7).Style.Border.InsideBorder = XLBorderStyleValues.Hair;
                    ws.Range(startRow, 5, row - 1, 7).Style.Border.InsideBorderColor = XLColor.FromArgb(0x7FD0D7E5);
                    ws.Range(startRow, 5, row - 1, 7).Style.Border.OutsideBorder = XLBorderStyleValues.Hair;
                    ws.Range(startRow, 5, row - 1, 7).Style.Border.OutsideBorderColor = XLColor.FromArgb(0x7FD0D7E5);
                    // Two-decimal format on the reference column and the three RMS columns,
                    // columns 4 to 7.
                    ws.Range(startRow, 4, row - 1, 7).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F2, false);
                    ws.Columns().AdjustToContents();
                    ws.Range(startRow, 2, row - 1, 5).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
                }
                catch (Exception ex)
                {
                    string msg = ex.Message;
                }
            }
        }

        /// <summary>
        /// Maps a calibration check result to a cell fill colour. tooLow and tooHigh share one
        /// colour. Any value other than good, tooLow or tooHigh gets the default colour.
        /// </summary>
        private XLColor StatusColor(CalCheckResult status)
        {
            XLColor color;
            switch (status)
            {
                case CalCheckResult.good:
                    color = XLColor.FromArgb(255, 152, 251, 152);
                    break;
                case CalCheckResult.tooLow:
                    color = XLColor.FromArgb(255, 240, 128, 128);
                    break;
                case CalCheckResult.tooHigh:
                    color = XLColor.FromArgb(255, 240, 128, 128);
                    break;
                default:
                    color = XLColor.FromArgb(255, 176, 176, 176);
                    break;
            }
            return color;
        }

        /// <summary>
        /// Writes the overall results table and stores each metric's row number on the Record. It
        /// then replaces any numeric cell above the Record's overload threshold with the localized
        /// over text.
        /// </summary>
        private void InsertOverallData(IXLWorksheet ws, ref int row)
        {
            int firstCol = 1;
            string col1 = string.Empty;
            string col2 = string.Empty;
            try
            {
                ++row;
                col1 = Resources.GIDS_OVERALL_DATA;
                AddSectionHeadingRow(ws, row, firstCol, col1, firstCol + SpartanConstants.SpreadsheetDefaultLastColumn, false);
                // OvFirstRow holds the heading row of this section, not its first data row.
                Record.OvFirstRow = row;
                ++row;
                col1 = Resources.GIDS_startTime;
                // The three-letter month abbreviation comes from the current culture.
                col2 = Record.MeasStartTime.ToString("yyyy-MMM-dd  HH:mm:ss");
                AddSummaryRow(ws, row, firstCol, col1, col2);
                ++row;
                col1 = Resources.GIDS_runTime + " (hh:mm:ss)";
                TimeSpan ts = TimeSpan.FromSeconds(Record.RunTimeSeconds);
                bool formatDays = ts.Days > 0; //if run time is less than a day, don't display days
                col2 = TaldeFen.GetFormattedDuration(ts, false, formatDays, true);
                AddSummaryRow(ws, row, firstCol, col1, col2);
                // The "@" text format keeps the duration string from being turned into a number or
                // a time by Excel.
                ws.Cell(row, firstCol + 1).Style.NumberFormat.Format = "@";
                ++row;
                ++row;
                // Headings for the three axes, the sum and the units, centred across columns 1 to
                // 6.
                AddSummaryRow(ws, row, firstCol, "", "x", "y", "z", Resources.GIDS_sum, Resources.GIDS_units);
                AddSubSectionHeadingRow(ws, row, 2, "x", 6);
                ws.Range(row, 1, row, 6).Style.Font.SetBold(true).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
                ++row;
                int startSummaryDataRow = row;

                _beginDataRow = row;
                // The integration method picks the label prefix for every metric row below. Double
                // gives d, Single gives v, and any other method gives a, with MTVV used as the max
                // label in that case.
                if (Record.Integration == IntMethod.Double) //dRMS
                {
                    col1 = "dRMS";
                }
                else if (Record.Integration == IntMethod.Single) //vRMS
                {
                    col1 = "vRMS";
                }
                else
                {
                    col1 = "aRMS";
                }
                AddSummaryRow(ws, row, firstCol, col1,
                Record.OvAeqX,
                    Record.OvAeqY,
                    Record.OvAeqZ,
                    Record.OvAeqSum,
                    Record.SelectedUnitsString,
                    float.PositiveInfinity,
                    "");
                Record.OvAeqRow = row;
                ++row;

                if (Record.Integration == IntMethod.Double) //dRMS
                {
                    col1 = "dMAX";
                }
                else if (Record.Integration == IntMethod.Single) //vRMS
                {
                    col1 = "vMAX";
                }
                else
                {
                    col1 = "MTVV";
                }
                AddSummaryRow(ws, row, firstCol, col1,
                Record.OvAmaxX,
                                    Record.OvAmaxY,
                                    Record.OvAmaxZ,
                                    Record.OvAmaxSum,
                                    Record.SelectedUnitsString,
                                    float.PositiveInfinity,
                                    "");
                Record.OvAmaxRow = row;
                ++row;

                if (Record.Integration == IntMethod.Double) //dRMS
                {
                    col1 = "dPEAK";
                }
                else if (Record.Integration == IntMethod.Single) //vRMS
                {
                    col1 = "vPEAK";
                }
                else
                {
                    col1 = "aPEAK";
                }
                AddSummaryRow(ws, row, firstCol, col1,
                Record.OvAmpX,
                                    Record.OvAmpY,
                                    Record.OvAmpZ,
                                    Record.OvAmpSum,
                                    Record.SelectedUnitsString,
                                    float.PositiveInfinity,
                                    "");
                Record.OvAmpRow = row;
                ++row;
                col1 = Resources.GIDS_CrestFactor;

                // For dB units, the crest factor comes from the dB difference, peak minus RMS,
                // passed through ToLinear. For linear units it is the plain ratio. For example, a
                // peak of 10 and an RMS of 2 give 5. A zero RMS gives infinity or NaN under float
                // division.
                if (Record.SelectedUnits == HvmUnits.dB)
                {
                    AddSummaryRow(ws, row, firstCol, col1, (Record.OvAmpX - Record.OvAeqX).ToLinear(),
                    (Record.OvAmpY - Record.OvAeqY).ToLinear(),
                    (Record.OvAmpZ - Record.OvAeqZ).ToLinear(),
                    (Record.OvAmpSum - Record.OvAeqSum).ToLinear(),
                    "",
                    float.PositiveInfinity,
                    "");
                }
                else
                {

                    AddSummaryRow(ws, row, firstCol, col1,
                    Record.OvAmpX / Record.OvAeqX,
                        Record.OvAmpY / Record.OvAeqY,
                        Record.OvAmpZ / Record.OvAeqZ,
                        Record.OvAmpSum / Record.OvAeqSum,
                        "",
                        float.PositiveInfinity,
                        "");
                }
                ++row;
                if (Record.Integration == IntMethod.Double) //dRMS
                {
                    col1 = "dMIN";
                }
                else if (Record.Integration == IntMethod.Single) //vRMS
                {
                    col1 = "vMIN";
                }
                else
                {
                    col1 = "aMIN";
                }
                AddSummaryRow(ws, row, firstCol, col1,
                Record.OvAminX,
                                    Record.OvAminY,
                                    Record.OvAminZ,
                                    Record.OvAminSum,
                                    Record.SelectedUnitsString,
                                    float.PositiveInfinity,
                                    "");
                // Applies four-decimal format and centring to every data row from the RMS row
                // through the min row.
                ws.Range(startSummaryDataRow, 2, row, 5).Style.NumberFormat.SetFormat("0.0000").Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);

                // The min row keeps four decimals only when the x minimum lies in [0.0001, 1000).
                // Smaller or larger values switch all four value cells to built-in format 11.
                if (Record.OvAminX >= .0001 && Record.OvAminX < 1000F)
                {
                    ws.Range(row, 2, row, 5).Style.NumberFormat.SetFormat("0.0000");
                }
                else
                {
                    ws.Range(row, 2, row, 5).Style.NumberFormat.SetNumberFormatId(11); // 0.00E+00 
                }
                ws.Range(startSummaryDataRow, 6, row, 6).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
                ws.Range(startSummaryDataRow, 6, row, 6).Style.Font.SetFontColor(XLColor.DimGray);
                Record.OvAminRow = row;
                ++row;
                startSummaryDataRow = row;

                // Vibration mode adds the A(1), A(2), A(4) and A(8) rows, followed by the action
                // time, exposure time and exposure points rows.
                if (Record.Mode == OperatingMode.Vibration)
                {
                    col1 = "A(1)";
                    AddSummaryRow(ws, row, firstCol, col1,
                                                    Record.A1X,
                                                    Record.A1Y,
                                                    Record.A1Z,
                                                    Record.A1Sum,
                                                    Record.SelectedUnitsString,
                                                    float.PositiveInfinity,
                                                    "");
                    Record.A1Row = row;
                    ++row;

                    col1 = "A(2)";
                    AddSummaryRow(ws, row, firstCol, col1,
                                                    Record.A2X,
                                                    Record.A2Y,
                                                    Record.A2Z,
                                                    Record.A2Sum,
                                                    Record.SelectedUnitsString,
                                                    float.PositiveInfinity,
                                                    "");
                    Record.A2Row = row;
                    ++row;

                    col1 = "A(4)";
                    AddSummaryRow(ws, row, firstCol, col1,
                                                    Record.A4X,
                                                    Record.A4Y,
                                                    Record.A4Z,
                                                    Record.A4Sum,
                                                    Record.SelectedUnitsString,
                                                    float.PositiveInfinity,
                                                    "");
                    Record.A4Row = row;
                    ++row;

                    col1 = "A(8)";
                    AddSummaryRow(ws, row, firstCol, col1,
                                                    Record.A8X,
                                                    Record.A8Y,
                                                    Record.A8Z,
                                                    Record.A8Sum,
                                                    Record.SelectedUnitsString,
                                                    float.PositiveInfinity,
                                                    "");
                    ws.Range(startSummaryDataRow, 2, row, 5).Style.NumberFormat.SetFormat("0.0000");
                    Record.A8Row = row;
                    ++row;
                    // The action-time row needs both a model string without "HVM1" and a device
                    // type other than HVM100. If either test fails, the row is left out and the
                    // rows below move up by one.
                    if (!Record.Model.Contains("HVM1") && Record.DeviceType != HvmType.HVM100)
                    {
                        col1 = "A(8) " + Resources.GIDS_action;
                        AddSummaryRow(ws, row, firstCol, col1,
                                                        Record.A8ActX,
                                                        Record.A8ActY,
                                                        Record.A8ActZ,
                                                        Record.A8ActSum,
                                                        Resources.GIDS_HOURS,
                                                        24f,
                                                    ">24");
                        // The hours rows are right-aligned and use three decimals. The trailing
                        // values 24 and ">24" are passed only for these hours rows.
                        ws.Range(startSummaryDataRow, 2, row, 5).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
                        ws.Range(row, 2, row, 5).Style.NumberFormat.SetFormat("0.000");
                        Record.A8ActRow = row;
                        ++row;
                    }
                    col1 = "A(8) " + Resources.GIDS_exposure;
                    AddSummaryRow(ws, row, firstCol, col1,
                    Record.A8ExpX,
                    Record.A8ExpY,
                    Record.A8ExpZ,
                    Record.A8ExpSum,
                    Resources.GIDS_HOURS,
                    24f,
                    ">24");
                    ws.Range(startSummaryDataRow, 2, row, 5).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
                    ws.Range(row, 2, row, 5).Style.NumberFormat.SetFormat("0.000");
                    Record.A8ExpRow = row;
                    ++row;

                    col1 = Resources.GIDS_exposurePoints;
                    // Exposure points exist only as a sum, so the three axis cells are passed
                    // null.
                    AddSummaryRow(ws, row, firstCol, col1,
                    null,
                                        null,
                                        null,
                                        Record.PE_Sum,
                                        Resources.GIDS_points,
                                        float.PositiveInfinity,
                                        "");
                    ws.Cell(row, 5).Style.NumberFormat.SetFormat(LDCore.GetExcelFormatString(FormatType.EXP, false)).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
                    ws.Range(startSummaryDataRow, 1, row, 1).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
                    ws.Range(row, 2, row, 5).Style.NumberFormat.SetFormat("0");
                    ++row;
                }
                else if (Record.Mode == OperatingMode.VDV && Record.Integration == IntMethod.Combined_Metrics)
                {
                    col1 = "A(8)";
                    AddSummaryRow(ws, row, firstCol, col1,
                Record.A8X,
                            Record.A8Y,
                            Record.A8Z,
                            Record.A8Sum,
                            Record.SelectedUnitsString,
                            float.PositiveInfinity,
                            "");
                    ws.Row(row).Style.NumberFormat.SetFormat("0.0000");
                    Record.A8Row = row;
                    ++row;
                    if (!Record.Model.Contains("HVM1") && Record.DeviceType != HvmType.HVM100)
                    {

                        col1 = "A(8) " + Resources.GIDS_action;
                        AddSummaryRow(ws, row, firstCol, col1,
                        Record.A8ActX,
                                Record.A8ActY,
                                Record.A8ActZ,
                                Record.A8ActSum,
                                Resources.GIDS_HOURS,
                                24f,
                                ">24");
                        ws.Range(startSummaryDataRow, 2, row, 5).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
                        ws.Range(row, 2, row, 5).Style.NumberFormat.SetFormat("0.00");
                        Record.A8ActRow = row;
                        ++row;
                    }

                    col1 = "A(8) " + Resources.GIDS_exposure;
                    AddSummaryRow(ws, row, firstCol, col1,
                    Record.A8ExpX,
                            Record.A8ExpY,
                            Record.A8ExpZ,
                            Record.A8ExpSum,
                            Resources.GIDS_HOURS,
                            24f,
                            ">24");
                    ws.Row(row).Style.NumberFormat.SetFormat("0.00");
                    Record.A8ExpRow = row;
                    ++row;
                    col1 = "VDV";
                    // The VDV row uses its own fixed unit text instead of the selected units.
                    AddSummaryRow(ws, row, firstCol, col1,
                    Record.OvVdvX,
                            Record.OvVdvY,
                            Record.OvVdvZ,
                            Record.OvVdvSum,
                            "m/s^1.75",
                            float.PositiveInfinity,
                            "");
                    ws.Row(row).Style.NumberFormat.SetFormat("0.0000");
                    Record.OvVdvRow = row;
                    ++row;
                    col1 = Resources.GIDS_exposurePoints;
                    AddSummaryRow(ws, row, firstCol, col1,
                    null,
                                        null,
                                        null,
                                        Record.PE_Sum,
                                        Resources.GIDS_points,
                                        float.PositiveInfinity,
                                        "");

                    ws.Range(row, 5, row, 5).Style.NumberFormat.SetFormat("0");
                    ++row;
                }
                // OvLastRow is one past the last row written, which is the next free row.
                Record.OvLastRow = row;
                ws.Range(startSummaryDataRow - 1, 6, row, 6).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
                ws.Range(startSummaryDataRow, 6, row, 6).Style.Font.SetFontColor(XLColor.DimGray);
                ws.Range(startSummaryDataRow, 2, row, 5).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
                // Scans columns 2 to 9 from the first overall data row up to the last row written.
                // Every cell read as a float above OverloadThreshold is replaced with the over
                // text. Text cells fail TryGetValue and are left unchanged.
                int minCol = 2;
                int maxCol = 10;
                float val = 0;
                for (int r = _beginDataRow; r < row; ++r)
                {
                    for (int c = minCol; c < maxCol; ++c)
                    {
                        try
                        {
                            if (ws.Cell(r, c).TryGetValue(out val))
                            {
                                if (val > Record.OverloadThreshold)
                                {
                                    ws.Cell(r, c).SetValue(Resources.GIDS_over);
                                }
                            }
                        }
                        catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                ex.ToFullExceptionString();
            }
        }

        /// <summary>
        /// Charge accelerometers use pC per m/s². Every other sensor type uses mV per m/s².
        /// </summary>
        private string GetSensitivityUnits()
        {
            return (Record.Accelerometer == SensorType.Charge) ? " pC/(m/s²)" : " mV/(m/s²)";
        }

        /// <summary>
        /// Converts an axis gain enum to dB text. Any value other than G20, G40 or G60 gives "0".
        /// </summary>
        private string GetGain(AxisGain gain)
        {
            string ret;
            switch (gain)
            {
                case AxisGain.G20:
                    ret = "20";
                    break;
                case AxisGain.G40:
                    ret = "40";
                    break;
                case AxisGain.G60:
                    ret = "60";
                    break;
                default:
                    ret = "0";
                    break;
            }
            return ret;
        }
        /// <summary>
        /// Adds one or more worksheets for a tab, holding only headings, merged titles, styles and
        /// conditional formats. It returns the DataTable whose columns fix the layout of that tab's
        /// data. Rows are not written here. Sheet names must match the names WriteWorksheetViaSax
        /// looks up later, or the data pass skips that sheet.
        /// </summary>
        public override DataTable CreateTimeHistorySheet(XLWorkbook wb, ExportTab tab = ExportTab.TimeHistory)
        {
            DataTable dt = null;
            // OverloadRows is created on first use and then emptied on every call, so it only ever
            // holds entries for the tab being built.
            if (OverloadRows == null)
            {
                OverloadRows = new List<int>();
            }
            OverloadRows.Clear();

            string tabName = string.Empty;
            IList<string[]> data = new List<string[]>();
            string[] hdrs = null;
            bool isTimeHistory = false;
            int count = Record.NumberOfTimeSlots;
            switch (tab)
            {
                case ExportTab.Oba:
                    dt = BuildObaDataTable(out hdrs);
                    tabName = HvmConstants.TabNames[1];
                    break;
                case ExportTab.ObaX:
                    dt = BuildObaDataTable(out hdrs);
                    tabName = HvmConstants.TabNames[2];
                    break;
                case ExportTab.ObaY:
                    dt = BuildObaDataTable(out hdrs);
                    tabName = HvmConstants.TabNames[3];
                    break;
                case ExportTab.ObaZ:
                    dt = BuildObaDataTable(out hdrs);
                    tabName = HvmConstants.TabNames[4];
                    break;
                default:
                    dt = BuildTimeHistoryDataTable();
                    tabName = HvmConstants.TabNames[0];
                    isTimeHistory = true;
                    break;
            }

            // Splits the slot count across sheets. For example, if the split gives 1000 rows per
            // sheet over 3 sheets, 2500 slots become 1000, 1000 and 500 rows. The last sheet's
            // conditional-format ranges are sized to its smaller count.
            var (spillOver, numSheets) = GetBalancedRowsPerSheet(count, dt.Columns.Count);
            int remainingCount = count;
            for (int sh = 0; sh < numSheets; ++sh)
            {
                int current = Math.Min(remainingCount, spillOver);
                remainingCount -= current;
                // With more than one sheet, names become the tab name, a space and a 1-based
                // number, for example "Tab 2". WriteWorksheetViaSax builds names the same way.
                string sheetName = (numSheets > 1) ? $"{tabName} {sh + 1}" : tabName;
                IXLWorksheet ws = wb.Worksheets.Add(LimitWorksheetNameLength(sheetName));
                // The heading row is built once on the first sheet and reused for the rest. It
                // comes from the DataTable column names for the time-history tab, and from the
                // display headings for octave tabs.
                if (hdrs == null)
                {
                    if (data.Count == 0)
                    {
                        data.Add(dt.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToArray());
                    }
                }
                else if (data.Count == 0)
                {
                    data.Add(hdrs);
                }
                // Time-history sheets have a single heading row at row 1. Octave sheets put their
                // headings at row 2, under merged title cells in row 1, so their data starts one
                // row lower.
                if (isTimeHistory)
                {
                    ws.Cell(1, 1).InsertData(data);
                }
                else
                {
                    ws.Cell(2, 1).InsertData(data);
                }
                // Auto-fit uses only row 1. On octave sheets that row holds the merged titles.
                ws.Columns().AdjustToContents(1, 1);
                if (isTimeHistory)
                {
                    // The time-history heading fill covers 18 columns, A to R, in VDV mode and 14
                    // columns, A to N, otherwise, matching BuildTimeHistoryDataTable's two
                    // layouts.
                    string fillRange = (Record.Mode == OperatingMode.VDV) ? "A1:R1" : "A1:N1";
                    ws.Range(fillRange).Style.Fill.SetBackgroundColor(XLColor.FromArgb(255, 41, 70, 127));
                    ws.Range(fillRange).Style.Font.FontColor = XLColor.GhostWhite;
                }
                else
                {
                    ws.Range("A1:B2").Style.Fill.SetBackgroundColor(XLColor.FromArgb(255, 41, 70, 127));
                    ws.Range("A1:B2").Style.Font.FontColor = XLColor.GhostWhite;
                    string units = Record.GetPreferredUnits();
                    // Full-octave layout: RMS values in C to O and peaks in Q to AC, with spacer
                    // columns P and AD. BuildObaDataRecord writes each peak 14 columns after its
                    // RMS, which lands on these ranges.
                    if (Record.FullOba)
                    {
                        ws.Range("C1:O2").Row(1).Merge();
                        ws.Range("C1:O2").Style.Fill.SetBackgroundColor(XLColor.FromArgb(255, 41, 70, 127));
                        ws.Range("C1:O2").Style.Font.FontColor = XLColor.GhostWhite;
                        ws.Range("Q1:AC2").Row(1).Merge();
                        ws.Range("Q1:AC2").Style.Fill.SetBackgroundColor(XLColor.FromArgb(255, 41, 70, 127));
                        ws.Range("Q1:AC2").Style.Font.FontColor = XLColor.GhostWhite;
                        ws.Cell(1, 3).Value = $"RMS ({units}),  {Resources.GIDS_fullOctave} (Hz)";
                        ws.Cell(1, 17).Value = $"pk ({units}),  {Resources.GIDS_fullOctave} (Hz)";
                    }

                    // Third-octave layout on its own: RMS values in C to AO, 39 columns, and peaks
                    // in AQ to CC, 40 columns to the right.
                    if (!Record.FullOba && Record.ThirdOba)
                    {
                        ws.Range("C1:AO2").Row(1).Merge();
                        ws.Range("C1:AO2").Style.Fill.SetBackgroundColor(XLColor.FromArgb(255, 41, 70, 127));
                        ws.Range("C1:AO2").Style.Font.FontColor = XLColor.GhostWhite;
                        ws.Range("AQ1:CC2").Row(1).Merge();
                        ws.Range("AQ1:CC2").Style.Fill.SetBackgroundColor(XLColor.FromArgb(255, 41, 70, 127));
                        ws.Range("AQ1:CC2").Style.Font.FontColor = XLColor.GhostWhite;
                        ws.Cell("C1").Value = $"RMS ({units}),  {Resources.GIDS_thirdOctave} (Hz)";
                        ws.Cell("AQ1").Value = $"pk ({units}),  {Resources.GIDS_thirdOctave} (Hz)";
                    }

                    // When both are present, the third-octave blocks move right past the
                    // full-octave blocks: RMS in AE to BQ and peaks in BS to DE.
                    if (Record.FullOba && Record.ThirdOba)
                    {
                        ws.Range("AE1:BQ2").Row(1).Merge();
                        ws.Range("AE1:BQ2").Style.Fill.SetBackgroundColor(XLColor.FromArgb(255, 41, 70, 127));
                        ws.Range("AE1:BQ2").Style.Font.FontColor = XLColor.GhostWhite;
                        ws.Range("BS1:DE2").Row(1).Merge();
                        ws.Range("BS1:DE2").Style.Fill.SetBackgroundColor(XLColor.FromArgb(255, 41, 70, 127));
                        ws.Range("BS1:DE2").Style.Font.FontColor = XLColor.GhostWhite;
                        ws.Cell("AE1").Value = $"RMS ({units}),  {Resources.GIDS_thirdOctave} (Hz)";
                        ws.Cell("BS1").Value = $"pk ({units}),  {Resources.GIDS_thirdOctave} (Hz)";
                    }
                    // Freezes the date and time columns so they stay visible while scrolling
                    // across the band columns.
                    ws.SheetView.FreezeColumns(2);
                }
                ws.Column(1).Style.DateFormat.Format = PreferredDateFormat;
                ws.Column(2).Style.DateFormat.Format = PreferredTimeFormat;

                // The first template searches a cell for one letter. The second is true if the
                // cell holds X, Y or Z. Because the references are relative, a rule applied from
                // row 2 checks the matching row's flag cell on every data row.
                string condFormat = "=ISNUMBER(SEARCH(\"{0}\",{1}))";
                string cond2Pf = "=OR(ISNUMBER(SEARCH(\"X\",{0})),ISNUMBER(SEARCH(\"Y\",{0})),ISNUMBER(SEARCH(\"Z\",{0})))";
                // In the HVM200 VDV layout, column O holds the overload letters and column P the
                // underrange letters. Otherwise they are in K and L. The red rules test the first
                // of these columns and the grey rules the second.
                string underColCond = string.Format(condFormat, "{0}", (Record.Mode == OperatingMode.VDV && Record.DeviceType == HvmType.HVM200) ? "O2" : "K2");
                string u2 = string.Format(cond2Pf, (Record.Mode == OperatingMode.VDV && Record.DeviceType == HvmType.HVM200) ? "O2" : "K2");
                string overColCond = string.Format(condFormat, "{0}", (Record.Mode == OperatingMode.VDV && Record.DeviceType == HvmType.HVM200) ? "P2" : "L2");
                string condition = string.Format(underColCond, "X");
                // Each range covers data rows 2 to current + 1. For example, 500 rows give
                // C2:C501. The x column is C in both layouts. The y, z and sum columns move when
                // VDV columns are present.
                string udr_rms_x = (Record.Mode == OperatingMode.VDV && Record.DeviceType == HvmType.HVM200) ? $"C{2}:C{current + 1}" : $"C{2}:C{current + 1}";
                string udr_rms_y = (Record.Mode == OperatingMode.VDV && Record.DeviceType == HvmType.HVM200) ? $"F{2}:F{current + 1}" : $"E{2}:E{current + 1}";
                string udr_rms_z = (Record.Mode == OperatingMode.VDV && Record.DeviceType == HvmType.HVM200) ? $"I{2}:I{current + 1}" : $"G{2}:G{current + 1}";
                string udr_rms_sum = (Record.Mode == OperatingMode.VDV && Record.DeviceType == HvmType.HVM200) ? $"L{2}:L{current + 1}" : $"I{2}:I{current + 1}";
                string otr_rms_x = (Record.Mode == OperatingMode.VDV && Record.DeviceType == HvmType.HVM200) ? $"C{2}:C{current + 1}" : $"C{2}:C{current + 1}";
                string otr_rms_y = (Record.Mode == OperatingMode.VDV && Record.DeviceType == HvmType.HVM200) ? $"F{2}:F{current + 1}" : $"E{2}:E{current + 1}";
                string otr_rms_z = (Record.Mode == OperatingMode.VDV && Record.DeviceType == HvmType.HVM200) ? $"I{2}:I{current + 1}" : $"G{2}:G{current + 1}";
                // An x RMS cell turns dark red with white text when its row's overload letters
                // include X. The y and z rules below work the same way.
                ws.Range(udr_rms_x).AddConditionalFormat().WhenIsTrue(condition).Fill.SetBackgroundColor(XLColor.DarkRed).Font.SetFontColor(XLColor.White).NumberFormat.SetFormat(LDCore.GetExcelFormatString(FormatType.Float0Percent, false));
                condition = string.Format(underColCond, "Y");
                ws.Range(udr_rms_y).AddConditionalFormat().WhenIsTrue(condition).Fill.SetBackgroundColor(XLColor.DarkRed).Font.SetFontColor(XLColor.White).NumberFormat.SetFormat(LDCore.GetExcelFormatString(FormatType.Float0Percent, false));
                condition = string.Format(underColCond, "Z");
                ws.Range(udr_rms_z).AddConditionalFormat().WhenIsTrue(condition).Fill.SetBackgroundColor(XLColor.DarkRed).Font.SetFontColor(XLColor.White).NumberFormat.SetFormat(LDCore.GetExcelFormatString(FormatType.Float0Percent, false));
                // The sum RMS cell is marked when any axis letter appears in the overload column.
                ws.Range(udr_rms_sum).AddConditionalFormat().WhenIsTrue(u2).Fill.SetBackgroundColor(XLColor.DarkRed).Font.SetFontColor(XLColor.White).NumberFormat.SetFormat(LDCore.GetExcelFormatString(FormatType.Float0Percent, false));
                // Grey fill is applied when the row's underrange letters include the axis letter.
                // No grey rule is applied to the sum column.
                condition = string.Format(overColCond, "X");
                ws.Range(otr_rms_x).AddConditionalFormat().WhenIsTrue(condition).Fill.SetBackgroundColor(XLColor.LightGray).Font.SetFontColor(XLColor.Black).NumberFormat.SetFormat(LDCore.GetExcelFormatString(FormatType.Float0Percent, false));
                condition = string.Format(overColCond, "Y");
                ws.Range(otr_rms_y).AddConditionalFormat().WhenIsTrue(condition).Fill.SetBackgroundColor(XLColor.LightGray).Font.SetFontColor(XLColor.Black).NumberFormat.SetFormat(LDCore.GetExcelFormatString(FormatType.Float0Percent, false));
                condition = string.Format(overColCond, "Z");
                ws.Range(otr_rms_z).AddConditionalFormat().WhenIsTrue(condition).Fill.SetBackgroundColor(XLColor.LightGray).Font.SetFontColor(XLColor.Black).NumberFormat.SetFormat(LDCore.GetExcelFormatString(FormatType.Float0Percent, false));

                // Resets the heading row to General format, not bold and centred, which overrides
                // the column date and time formats set above.
                ws.Row(1).Style.NumberFormat.SetFormat("General");
                ws.Row(1).Style.Font.Bold = false;
                ws.Row(1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                // Greys values at or slightly above LDConstants.InvalidVal in the first 14
                // columns, from row 1 through row current. HVM100 rows without stored peaks hold
                // that value in their peak columns.
                ws.Range(1, 1, current, 14).AddConditionalFormat().WhenEqualOrLessThan((LDConstants.InvalidVal + .00002)).Font.SetFontColor(XLColor.LightGray);

                // The last used column comes from the headings already written, since no data rows
                // exist yet.
                int lstCol = ws.RangeUsed().LastColumn().ColumnNumber();
                if (isTimeHistory)
                {
                    ws.SheetView.FreezeRows(1);
                    ws.Columns(3, lstCol).Width = 10;
                }

                else
                {
                    ws.Row(2).Style.NumberFormat.SetFormat("General");
                    ws.Row(2).Style.Font.Bold = false;
                    ws.Row(2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    ws.SheetView.FreezeRows(2);
                    ws.Columns(3, lstCol).Width = 8;
                }
                ws.Column(1).Width = 10;
                ws.Column(2).Width = 10;
            }
            return dt;
        }

        /// <summary>
        /// Builds the time-history column layout. Date, time, then RMS, peak and optional VDV for
        /// x, y, z and the sum, then the overload flag, then HVM200-only underrange and annotation
        /// columns, then offset. That is 14 columns for HVM200 without VDV and 18 with it.
        /// </summary>
        public DataTable BuildTimeHistoryDataTable()
        {
            DataTable dt = new DataTable();
            string str = string.Empty;

            str = Resources.GIDS_date;
            AddColumn(dt, str, typeof(DateTime));
            // Records the 1-based position of the column just added, 1 for date and 2 for time.
            DateTimeColumns.Add(dt.Columns.Count);

            str = Resources.GIDS_time;
            AddColumn(dt, str, typeof(DateTime));
            DateTimeColumns.Add(dt.Columns.Count);

            str = "x RMS";
            AddColumn(dt, str, typeof(float));

            str = "x " + Resources.GIDS_peak;
            AddColumn(dt, str, typeof(float));

            // VDV columns are added only for an HVM200 in VDV mode with combined metrics.
            // BuildTimeHistoryDataRecord must then fill them in the same order.
            bool HasVDV = (Record.Mode == OperatingMode.VDV) && (Record.DeviceType == HvmType.HVM200) && (Record.Integration == IntMethod.Combined_Metrics);
            if (HasVDV)
            {
                // vdv_x
                str = "x VDV";
                AddColumn(dt, str, typeof(float));
            }

            // y-axis columns
            str = "y RMS";
            AddColumn(dt, str, typeof(float));

            str = "y " + Resources.GIDS_peak;
            AddColumn(dt, str, typeof(float));

            if (HasVDV)
            {
                // vdv_y
                str = "y VDV";
                AddColumn(dt, str, typeof(float));
            }

            // z-axis columns
            str = "z RMS";
            AddColumn(dt, str, typeof(float));

            str = "z " + Resources.GIDS_peak;
            AddColumn(dt, str, typeof(float));

            if (HasVDV)
            {
                // vdv_z
                str = "z VDV";
                AddColumn(dt, str, typeof(float));
            }

            // sum columns
            str = Resources.GIDS_sum + " RMS";
            AddColumn(dt, str, typeof(float));
            str = Resources.GIDS_sum + " " + Resources.GIDS_peak;
            AddColumn(dt, str, typeof(float));

            if (HasVDV)
            {
                str = Resources.GIDS_sum + " VDV";
                AddColumn(dt, str, typeof(float));
            }

            // The flag and text columns are string-typed. WriteRowsBySAX writes their values as
            // string cells.
            str = Resources.GIDS_overload;
            AddColumn(dt, str, typeof(string));

            if (Record.DeviceType == HvmType.HVM200)
            {
                str = Resources.GIDS_underrange;
                AddColumn(dt, str, typeof(string));
            }

            if (Record.DeviceType == HvmType.HVM200)
            {
                str = Resources.GIDS_annotation;
                AddColumn(dt, str, typeof(string));
            }
            str = Resources.GIDS_Offset;
            AddColumn(dt, str, typeof(string));

            return dt;
        }

        /// <summary>
        /// Fills one DataRow for time slot index, advancing col once per column written. The order
        /// of writes must match BuildTimeHistoryDataTable's column order, because values are placed
        /// by position.
        /// </summary>
        public void BuildTimeHistoryDataRecord(DataRow row, int index, ref int meterNoteIndex, ref int col)
        {
            DateTime recTime = Record.TimeStamp[index];
            // Notes belong to the window after the previous slot's timestamp, up to and including
            // this slot's. For the first slot the window opens one second before the measurement
            // start, so a note stamped exactly at start is included.
            DateTime recStartTime = index <= 0 ? Record.MeasStartTime.AddSeconds(-1) : Record.TimeStamp[index - 1];
            col = 0;
            row[col++] = recTime; // date
            row[col++] = recTime; // time
            // This branch is taken for an HVM200 device type or any model string containing
            // "HVM2". It writes peaks unconditionally and adds underrange and annotation text.
            if (Record.DeviceType == HvmType.HVM200 || Record.Model.Contains("HVM2"))
            {
                bool hasVDV = (Record.Mode == OperatingMode.VDV) && (Record.Integration == IntMethod.Combined_Metrics);

                row[col++] = Record.HVMSampleData[index].RmsX;
                row[col++] = Record.HVMSampleData[index].PeakX;
                if (hasVDV)
                {
                    // vdv_x
                    row[col++] = ((H2IntervalData)Record.HVMSampleData[index]).vdvX;
                }
                row[col++] = Record.HVMSampleData[index].RmsY;
                row[col++] = Record.HVMSampleData[index].PeakY;
                if (hasVDV)
                {
                    // vdv_y
                    row[col++] = ((H2IntervalData)Record.HVMSampleData[index]).vdvY;
                }
                row[col++] = Record.HVMSampleData[index].RmsZ;
                row[col++] = Record.HVMSampleData[index].PeakZ;
                if (hasVDV)
                {
                    // vdv_z
                    row[col++] = ((H2IntervalData)Record.HVMSampleData[index]).vdvZ;
                }
                row[col++] = Record.HVMSampleData[index].RmsSum;
                row[col++] = Record.HVMSampleData[index].PeakSum;
                if (hasVDV)
                {
                    // The sum VDV column holds the largest of the three axis VDV values, not a
                    // combination of them.
                    row[col++] = Math.Max(((H2IntervalData)Record.HVMSampleData[index]).vdvX, Math.Max(((H2IntervalData)Record.HVMSampleData[index]).vdvY, ((H2IntervalData)Record.HVMSampleData[index]).vdvZ));
                }

                // The as-cast expects HVM200 samples to be H2IntervalData. The flag fields below
                // are read from it.
                H2IntervalData tmp = Record.HVMSampleData[index] as H2IntervalData;
                // The flags become a letter string. For example, overload on x and z gives "XZ".
                // The sheet's conditional formats search for these letters.
                string overloads = ((tmp.OverloadX) ? "X" : "") + ((tmp.OverloadY) ? "Y" : "") + ((tmp.OverloadZ) ? "Z" : "");
                row[col++] = overloads;
                string underloads = ((tmp.UnderrangeX) ? "X" : "") + ((tmp.UnderrangeY) ? "Y" : "") + ((tmp.UnderrangeZ) ? "Z" : "");
                row[col++] = underloads;
                // Matching note texts are joined with ", ". For example, two notes in the window
                // give "first, second". When there are none, the cell is left unset and is written
                // as an empty string.
                string annotations = string.Join(", ", Record.MeterNotesList.Where(n => n.timeStamp > recStartTime && n.timeStamp <= recTime).Select(n => n.noteText));
                if (!string.IsNullOrEmpty(annotations))
                {
                    row[col++] = annotations;
                }
            }
            else
            {
                // This branch is for any other device. Peak cells hold LDConstants.InvalidVal
                // unless peaks were stored, and that value is greyed by the sheet's conditional
                // format.
                row[col++] = Record.HVMSampleData[index].RmsX;
                if (Record.StorePeak == StorePeakEn.Peak)
                {
                    row[col++] = Record.HVMSampleData[index].PeakX;
                }
                else
                {
                    row[col++] = LDConstants.InvalidVal;
                }
                row[col++] = Record.HVMSampleData[index].RmsY;
                if (Record.StorePeak == StorePeakEn.Peak)
                {
                    row[col++] = Record.HVMSampleData[index].PeakY;
                }
                else
                {
                    row[col++] = LDConstants.InvalidVal;
                }
                row[col++] = Record.HVMSampleData[index].RmsZ;
                if (Record.StorePeak == StorePeakEn.Peak)
                {
                    row[col++] = Record.HVMSampleData[index].PeakZ;
                }
                else
                {
                    row[col++] = LDConstants.InvalidVal;
                }
                row[col++] = Record.HVMSampleData[index].RmsSum;
                if (Record.StorePeak == StorePeakEn.Peak)
                {
                    row[col++] = Record.HVMSampleData[index].PeakSum;
                }
                else
                {
                    row[col++] = LDConstants.InvalidVal;
                }

                string overloads = ((Record.HVMSampleData[index].OverloadX) ? "X" : "") + ((Record.HVMSampleData[index].OverloadY) ? "Y" : "") + ((Record.HVMSampleData[index].OverloadZ) ? "Z" : "");
                row[col++] = overloads;
            }
        }

        /// <summary>
        /// Builds the octave-band column layout together with the display headings written on row 2
        /// of the sheet. Column names carry _F or _T and a metric index so the table stays unique,
        /// while the headings show only band labels.
        /// </summary>
        public DataTable BuildObaDataTable(out string[] headings)
        {
            DataTable dt = new DataTable();
            OctaveFreqs octaveFreqs = new OctaveFreqs();
            string str = string.Empty;
            // The size starts at 4 and grows with the bands. For example, a 39-band list with 13
            // full bands and both modes gives 4 + 26 + 80 = 110 slots, exactly the 2 + 2 × (13 +
            // 1) + 2 × (39 + 1) entries filled below.
            int ColumnsCount = 4;
            if (Record.FullOba)
            {
                // The full-octave size uses one third of the band list, while the loop below
                // counts only bands flagged Full, so the two must agree for the array to fit.
                ColumnsCount += _numObaMetrics * octaveFreqs.ObaFreqList.Count() / 3;
            }
            if (Record.ThirdOba)
            {
                ColumnsCount += _numObaMetrics * octaveFreqs.ObaFreqList.Count() + 2;
            }

            headings = new string[ColumnsCount];
            int index = 0;

            str = Resources.GIDS_date;
            headings[index++] = str;
            AddColumn(dt, str, typeof(DateTime));
            DateTimeColumns.Add(dt.Columns.Count);

            str = Resources.GIDS_time;
            headings[index++] = str;
            AddColumn(dt, str, typeof(DateTime));
            DateTimeColumns.Add(dt.Columns.Count);

            if (Record.FullOba)
            {
                // full octave columns
                for (int i = 0; i < _numObaMetrics; i++)
                {
                    foreach (OctaveFreqs.OctaveFrequency freq in octaveFreqs.ObaFreqList)
                    {
                        if (freq.Full)
                        {
                            str = freq.FullLabel;
                            headings[index++] = str;
                            // The same band label appears in both metric blocks, so the suffix,
                            // for example _F0 for RMS and _F1 for peak, keeps the column names
                            // distinct.
                            AddColumn(dt, $"{str}_F{i}", typeof(float));
                        }
                    }
                    headings[index++] = " ";
                    // A spacer column closes each metric block, which is why peaks sit one column
                    // beyond the last RMS band.
                    AddColumn(dt, $" _F{i}", typeof(string));
                }
            }

            if (Record.ThirdOba)
            {
                // third octave columns
                for (int i = 0; i < _numObaMetrics; i++)
                {
                    foreach (OctaveFreqs.OctaveFrequency freq in octaveFreqs.ObaFreqList)
                    {
                        str = freq.ThirdLabel;
                        headings[index++] = str;
                        AddColumn(dt, $"{str}_T{i}", typeof(float));
                    }
                    headings[index++] = " ";
                    AddColumn(dt, $" _T{i}", typeof(string));
                }
            }
            return dt;
        }

        /// <summary>
        /// Adds a column, prepending spaces to the header until DataTable accepts it. For example,
        /// a second "x RMS" becomes " x RMS", and a third becomes "  x RMS". Any error that is
        /// neither a duplicate name nor "already belongs" is rethrown.
        /// </summary>
        private void AddColumn(DataTable dt, string header, Type type)
        {
            //asigns a distinct name to a column for cases where there are 
            //duplicate column headings such as when both OBA and TPO data are calculated
            bool colAdded = false;
            while (!colAdded)
            {
                try
                {
                    dt.Columns.Add(header, type);
                    colAdded = true;
                }
                catch (DuplicateNameException)
                {
                    header = " " + header;
                }
                catch (Exception ex)
                {
                    if (ex.Message.Contains("already belongs"))
                    {
                        header = " " + header;
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Fills one octave-band DataRow for time slot index. Date and time go in columns 0 and 1,
        /// followed by the full-octave block and then the third-octave block. The tab decides which
        /// RMS and peak pair of each band object is written.
        /// </summary>
        public void BuildObaDataRecord(DataRow row, int index, ref int col, ExportTab tab)
        {
            int allColOffset = 0;

            DateTime timeStamp = Record.TimeStamp[index];
            col = 0; // starting column
            row[col++] = timeStamp;
            row[col++] = timeStamp;

            H2IntervalData tmp = Record.HVMSampleData[index] as H2IntervalData;
            if (Record.FullOba)
            {
                // write full octave columns
                foreach (var Obj in tmp.FullOba)
                {
                    // Each band writes its RMS at col + offset and its peak 14 columns further on:
                    // 13 bands plus one spacer. For example, the first band's RMS goes to index 2
                    // and its peak to index 16.
                    switch (tab)
                    {
                        case ExportTab.Oba:
                            row[col + allColOffset] = Obj.RmsX;
                            row[col + allColOffset + 13 + 1] = Obj.PeakX;
                            break;
                        case ExportTab.ObaX:
                            row[col + allColOffset] = Obj.RmsY;
                            row[col + allColOffset + 13 + 1] = Obj.PeakY;
                            break;
                        case ExportTab.ObaY:
                            row[col + allColOffset] = Obj.RmsZ;
                            row[col + allColOffset + 13 + 1] = Obj.PeakZ;
                            break;
                        case ExportTab.ObaZ:
                            row[col + allColOffset] = Obj.RmsSum;
                            row[col + allColOffset + 13 + 1] = Obj.PeakSum;
                            break;
                    }
                    col++;
                }
                // After the full block, allColOffset becomes 1 × 13 + 1 = 14. This shifts the
                // third-octave writes past the peak half of the full block.
                allColOffset = (_numObaMetrics - 1) * 13 + (_numObaMetrics - 1);
            }
            // When both blocks exist, col also skips the RMS spacer. For example, col 15 after 13
            // bands becomes 16, and with the offset of 14 the third-octave RMS starts at index 30,
            // which is sheet column AE.
            col = (Record.FullOba && Record.ThirdOba) ? col + 1 : col;

            if (Record.ThirdOba)
            {
                // write third octave columns
                foreach (var Obj in tmp.ThirdOba)
                {
                    switch (tab)
                    {
                        case ExportTab.Oba:
                            row[col + allColOffset] = Obj.RmsX;
                            // Third-octave peaks sit 40 columns after their RMS: 39 bands plus one
                            // spacer. For example, an RMS at index 2 has its peak at index 42,
                            // which is column AQ.
                            row[col + allColOffset + 39 + 1] = Obj.PeakX;
                            break;
                        case ExportTab.ObaX:
                            row[col + allColOffset] = Obj.RmsY;
                            row[col + allColOffset + 39 + 1] = Obj.PeakY;
                            break;
                        case ExportTab.ObaY:
                            row[col + allColOffset] = Obj.RmsZ;
                            row[col + allColOffset + 39 + 1] = Obj.PeakZ;
                            break;
                        case ExportTab.ObaZ:
                            row[col + allColOffset] = Obj.RmsSum;
                            row[col + allColOffset + 39 + 1] = Obj.PeakSum;
                            break;
                    }
                    col++;
                }
            }
        }

        /// <summary>
        /// Runs the data pass over the saved file, writing the time-history tab first and then, for
        /// HVM200 records, all four octave tabs. The process culture is changed for the duration of
        /// the pass and set back afterwards.
        /// </summary>
        public void WriteTimeHistoryViaSax(string filename)
        {
            try
            {
                string origLang = string.Empty;

                if (IsLocalized)
                {
                    //change culture to English for I/O
                    origLang = CultureInfo.CurrentCulture.TwoLetterISOLanguageName.ToLower();
                    LDCore.SetDefaultCulture(new CultureInfo("en"));
                }
                var prevCulture = CultureInfo.CurrentCulture;
                // A clone of the current culture with "." as the decimal separator. WriteRowsBySAX
                // formats and parses numbers under the current culture, and the cell XML needs a
                // point as the separator.
                CultureInfo invariantCulture = (CultureInfo)CultureInfo.CurrentCulture.Clone(); // to set NumberDecimalSeparator
                invariantCulture.NumberFormat.NumberDecimalSeparator = ".";
                CultureInfo.CurrentCulture = invariantCulture;

                // The file is opened for editing, so worksheet parts can be added and removed in
                // place.
                using (SpreadsheetDocument ssd = SpreadsheetDocument.Open(filename, true))
                {
                    // The start and end of the time-history write are printed to the console with
                    // the current time.
                    Console.WriteLine("TimeHistory: " + DateTime.Now.ToLongTimeString());
                    WriteWorksheetViaSax(_dtTH, origLang, ssd, HvmConstants.TabNames[0]);
                    Console.WriteLine("TimeHistend: " + DateTime.Now.ToLongTimeString());

                    // The same _dtOBA layout is passed for every octave tab. WriteWorksheetViaSax
                    // picks the record builder from the tab name.
                    if (Record.DeviceType == HvmType.HVM200 && _dtOBA != null)
                    {
                        WriteWorksheetViaSax(_dtOBA, origLang, ssd, HvmConstants.TabNames[1]);
                        WriteWorksheetViaSax(_dtOBA, origLang, ssd, HvmConstants.TabNames[2]);
                        WriteWorksheetViaSax(_dtOBA, origLang, ssd, HvmConstants.TabNames[3]);
                        WriteWorksheetViaSax(_dtOBA, origLang, ssd, HvmConstants.TabNames[4]);
                    }
                }
                if (IsLocalized)
                {
                    // The localized culture is set back by its two-letter name, and then the
                    // culture saved before the clone is restored.
                    LDCore.SetDefaultCulture(new CultureInfo(origLang)); //return culture to localized settings
                }
                CultureInfo.CurrentCulture = prevCulture;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Rewrites each sheet of one tab. It streams the old worksheet part into a new one,
        /// copying every element except SheetData, whose heading rows are copied and followed by
        /// data rows. The workbook entry is then pointed at the new part and the old part is
        /// deleted.
        /// </summary>
        private void WriteWorksheetViaSax(DataTable dt, string lang, SpreadsheetDocument ssd, string tabName)
        {
            int maxRows = LDConstants.MaxExcelRows;
            int count = Record.NumberOfTimeSlots;

            // The sheet count here uses the plain Excel row limit. For example, a limit of
            // 1,048,576 and 2,000,000 slots give 2 sheets.
            int numSheets = (int)Math.Ceiling((double)(count) / (double)maxRows);

            int currentDataRow = 0;
            bool isTimeHistory = false;
            // Tab type is decided by name containment, so TabNames[0] must not appear inside the
            // octave tab names.
            if (tabName.Contains(HvmConstants.TabNames[0]))
            {
                isTimeHistory = true;
            }
            for (int sh = 0; sh < numSheets; ++sh)
            {
                int current = Math.Min(count, maxRows);
                count -= current;
                // Rounds the chunk count up. For example, with a chunk size of 1000, 2500 rows
                // give 2 chunks plus 1 for the remainder, so 3 chunks.
                int numChunks = current / SlmConstants.ChunkSize;
                if (current % SlmConstants.ChunkSize > 0)
                {
                    ++numChunks;
                }
                int remainingDataLoop = current;
                // Reset for each sheet and passed by ref to BuildTimeHistoryDataRecord.
                int timeHistoryMeterNotesIndex = 0;
                string currTabName = string.Empty;
                if (numSheets > 1)
                {
                    currTabName = string.Format("{0} {1}", tabName, sh + 1);
                }
                else
                {
                    currTabName = tabName;
                }
                WorkbookPart workbookPart = ssd.WorkbookPart;
                // A sheet the ClosedXML pass did not create returns null, and its data is skipped.
                WorksheetPart wsp = GetWorksheetPart(workbookPart, LimitWorksheetNameLength(currTabName));

                if (wsp != null)
                {
                    //create a new worksheet part to contain your loaded data
                    var newWorksheetPart = workbookPart.AddNewPart<WorksheetPart>();

                    //Open both worksheets for reading and writing
                    string originalPartId = workbookPart.GetIdOfPart(wsp);
                    string newWorksheetPartId = workbookPart.GetIdOfPart(newWorksheetPart);

                    // The reader walks the original part while the writer builds the new part
                    // element by element. Text of leaf elements is copied explicitly, because
                    // writing a start element alone does not copy it.
                    DocumentFormat.OpenXml.OpenXmlReader reader = DocumentFormat.OpenXml.OpenXmlReader.Create(wsp);
                    DocumentFormat.OpenXml.OpenXmlWriter writer = DocumentFormat.OpenXml.OpenXmlWriter.Create(newWorksheetPart);

                    while (reader.Read())
                    {
                        // Replaces the body of SheetData and copies every other element unchanged.
                        if (reader.ElementType == typeof(DocumentFormat.OpenXml.Spreadsheet.SheetData))
                        {
                            // The original end of SheetData is skipped, because the writer already
                            // closed its own SheetData after the data rows.
                            if (reader.IsEndElement)
                            {
                                continue;
                            }

                            writer.WriteStartElement(new DocumentFormat.OpenXml.Spreadsheet.SheetData());
                            // Octave sheets keep two heading rows, the titles and the band labels.
                            // Time-history sheets keep one.
                            int numHeaderRows = 2;
                            if (isTimeHistory)
                            {
                                numHeaderRows = 1;
                            }
                            // Copies each heading row's elements up to the end of that row. The do
                            // loop stops on the row end without writing it, so the WriteEndElement
                            // after the loop closes the row.
                            for (int i = 0; i < numHeaderRows; ++i)
                            {
                                reader.Read();
                                do
                                {
                                    if (reader.IsStartElement)
                                    {
                                        writer.WriteStartElement(reader);
                                        if (reader.ElementType.IsSubclassOf(typeof(DocumentFormat.OpenXml.OpenXmlLeafTextElement)))
                                        {
                                            string txt = reader.GetText();
                                            writer.WriteString(txt);
                                        }
                                    }
                                    else if (reader.IsEndElement)
                                    {
                                        writer.WriteEndElement();
                                    }
                                    reader.Read();
                                }
                                while (!(reader.ElementType == typeof(DocumentFormat.OpenXml.Spreadsheet.Row) && reader.IsEndElement));
                                writer.WriteEndElement();
                            }

                            // The DataTable is reused as a buffer holding at most one chunk of
                            // rows at a time.
                            for (int i = 0; i < numChunks; ++i)
                            {
                                dt.Rows.Clear();
                                // First spreadsheet row of this chunk. Octave sheets start at row
                                // 3, after two heading rows, and time-history sheets at row 2. For
                                // example, chunk 1 with a chunk size of 1000 starts at row 1003,
                                // or 1002 for time history.
                                int iter = 3 + (i * SlmConstants.ChunkSize); // rows are 1-based on spreadsheet
                                if (isTimeHistory)
                                {
                                    iter--;
                                }
                                // The last chunk stops when the remaining count runs out, so a
                                // chunk holds fewer rows when the data ends early.
                                for (int j = 0; (remainingDataLoop > j) && (j < SlmConstants.ChunkSize); ++j)
                                {
                                    DataRow row = dt.NewRow();
                                    int col = 0;
                                    if (isTimeHistory)
                                    {
                                        BuildTimeHistoryDataRecord(row, currentDataRow, ref timeHistoryMeterNotesIndex, ref col);
                                    }
                                    else if (tabName.Contains(HvmConstants.TabNames[1]))
                                    {
                                        BuildObaDataRecord(row, currentDataRow, ref col, ExportTab.Oba);
                                    }
                                    else if (tabName.Contains(HvmConstants.TabNames[2]))
                                    {
                                        BuildObaDataRecord(row, currentDataRow, ref col, ExportTab.ObaX);
                                    }
                                    else if (tabName.Contains(HvmConstants.TabNames[3]))
                                    {
                                        BuildObaDataRecord(row, currentDataRow, ref col, ExportTab.ObaY);
                                    }
                                    else if (tabName.Contains(HvmConstants.TabNames[4]))
                                    {
                                        BuildObaDataRecord(row, currentDataRow, ref col, ExportTab.ObaZ);
                                    }
                                    dt.Rows.Add(row);
                                    // currentDataRow indexes the Record's slots across every chunk
                                    // and sheet of this call, so the second sheet continues where
                                    // the first stopped.
                                    currentDataRow++;
                                }
                                // Subtracting a full chunk may take the count below zero on the
                                // last chunk. This only ends the loop, since the inner bound then
                                // fails at once.
                                remainingDataLoop -= SlmConstants.ChunkSize;
                                WriteRowsBySAX(writer, dt, iter);
                            }
                            // Closes the new SheetData after the last chunk has been written.
                            writer.WriteEndElement();
                        }
                        else
                        {
                            if (reader.IsStartElement)
                            {
                                writer.WriteStartElement(reader);
                                if (reader.ElementType.IsSubclassOf(typeof(DocumentFormat.OpenXml.OpenXmlLeafTextElement)))
                                {
                                    writer.WriteString(reader.GetText());
                                }
                            }
                            else if (reader.IsEndElement)
                            {
                                writer.WriteEndElement();
                            }
                        }
                    }

                    reader.Close();
                    writer.Close();
                    // Workbook sheet entries refer to parts by relationship id. Re-pointing the
                    // entry to the new part's id keeps the sheet's name and position before the
                    // old part is deleted.
                    DocumentFormat.OpenXml.Spreadsheet.Sheet theSheet = workbookPart.Workbook.Descendants<DocumentFormat.OpenXml.Spreadsheet.Sheet>().First(s => s.Id.Value.Equals(originalPartId));
                    theSheet.Id.Value = newWorksheetPartId;
                    workbookPart.DeletePart(wsp);
                }
            }

        }

        /// <summary>
        /// Finds the part for a sheet by its exact name. Returns null when no sheet has that name,
        /// because First throws and the exception is caught.
        /// </summary>
        public WorksheetPart GetWorksheetPart(WorkbookPart workbookPart, string sheetName)
        {
            string relationshipId = string.Empty;
            try
            {
                relationshipId = workbookPart.Workbook.Descendants<DocumentFormat.OpenXml.Spreadsheet.Sheet>().First(s => sheetName.Equals(s.Name)).Id;
            }
            catch
            {
                return null;
            }

            return (WorksheetPart)workbookPart.GetPartById(relationshipId);
        }

        /// <summary>
        /// Writes each DataRow as a Row element with an explicit r attribute, numbered from
        /// rowIndex. Each cell gets a type attribute, a style index and a CellValue.
        /// </summary>
        public void WriteRowsBySAX(DocumentFormat.OpenXml.OpenXmlWriter writer, DataTable dt, int rowIndex)
        {
            IList<uint> styleIndex = new List<uint>();
            int numCols = dt.Columns.Count;
            int r_idx = rowIndex;
            // Style indices refer to the cell formats of the stylesheet loaded by AddCustomStyles:
            // 7 for the date column, 8 for the time column and 9 for every other column. The list
            // has one entry per column.
            styleIndex.Add(7);
            styleIndex.Add(8);
            for (int i = 0; i < (numCols - 2); ++i)
            {
                styleIndex.Add(9);
            }

            List<DocumentFormat.OpenXml.OpenXmlAttribute> attrs;
            try
            {
                foreach (DataRow r in dt.Rows)
                {
                    attrs = new List<DocumentFormat.OpenXml.OpenXmlAttribute>();
                    // The explicit row number places chunk rows after the copied heading rows,
                    // starting at the number WriteWorksheetViaSax passes in.
                    attrs.Add(new DocumentFormat.OpenXml.OpenXmlAttribute("r", null, r_idx.ToString()));
                    writer.WriteStartElement(new DocumentFormat.OpenXml.Spreadsheet.Row(), attrs);
                    for (int c = 0; c < numCols; ++c)
                    {
                        attrs = new List<DocumentFormat.OpenXml.OpenXmlAttribute>();
                        string cellValue = string.Empty;
                        // Unset cells hold DBNull, which matches none of the numeric or date
                        // types. They go to the string branch and are written as empty string
                        // cells.
                        Type t = r[c].GetType();
                        if (t == typeof(float) || t == typeof(decimal) || t == typeof(int) || t == typeof(long))
                        {
                            // The number is formatted under the current culture, which
                            // WriteTimeHistoryViaSax set to use a decimal point, and then parsed
                            // back for the size test.
                            cellValue = r[c].ToString();
                            double val;
                            double.TryParse(cellValue, out val);
                            // Values below 1.842e9 are written as numbers. Anything at or above it
                            // becomes a string cell holding the localized over text.
                            if(val < 1.842e9)
                            {
                                attrs.Add(new DocumentFormat.OpenXml.OpenXmlAttribute("t", null, "n"));
                            }
                            else
                            {
                                attrs.Add(new DocumentFormat.OpenXml.OpenXmlAttribute("t", null, "str"));
                                cellValue = Resources.GIDS_over;
                            }                          
                        }
                        else if (t == typeof(DateTime))
                        {
                            // Dates become OLE Automation serial numbers. The whole part counts
                            // days and the fraction gives the time of day, so noon adds 0.5.
                            // Styles 7 and 8 then show the date part and the time part.
                            attrs.Add(new DocumentFormat.OpenXml.OpenXmlAttribute("t", null, "n"));
                            cellValue = ((DateTime)r[c]).ToOADate().ToString();
                        }
                        else
                        { // string
                            attrs.Add(new DocumentFormat.OpenXml.OpenXmlAttribute("t", null, "str"));
                            cellValue = r[c].ToString();
                        }
                        if ((styleIndex != null) && (c < styleIndex.Count))
                        {
                            attrs.Add(new DocumentFormat.OpenXml.OpenXmlAttribute("s", null, styleIndex[c].ToString()));
                        }
                        else
                        {
                            if (t == typeof(float) || t == typeof(decimal))
                            {
                                attrs.Add(new DocumentFormat.OpenXml.OpenXmlAttribute("s", null, "0"));
                            }
                        }
                        writer.WriteStartElement(new DocumentFormat.OpenXml.Spreadsheet.Cell(), attrs);

                        // CellValue holds the text form for every type. The t attribute tells
                        // Excel whether to read it as a number or a string.
                        writer.WriteElement(new DocumentFormat.OpenXml.Spreadsheet.CellValue(cellValue));

                        writer.WriteEndElement();
                    }

                    writer.WriteEndElement();
                    ++r_idx;
                }
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
                throw;
            }
        }

        /// <summary>
        /// Maps an exposure reference enum to its display text in m/s². Any value other than the
        /// four listed gives the localized invalid text.
        /// </summary>
        public string GetHvmExpReferenceString(ExposureRef expRef)
        {
            string temp = string.Empty;

            switch (expRef)
            {
                case ExposureRef.R2_5:
                    temp = "2.5 m/s²";
                    break;
                case ExposureRef.R2_8:
                    temp = "2.8 m/s²";
                    break;
                case ExposureRef.R4_0:
                    temp = "4.0 m/s²";
                    break;
                case ExposureRef.R5_0:
                    temp = "5.0 m/s²";
                    break;
                default:
                    temp = Resources.GIDS_invalid;
                    break;
            }
            return temp;
        }

        /// <summary>
        /// Returns the shared default last column, the same value used as the section heading width
        /// on the summary sheet.
        /// </summary>
        public override int GetHeaderColumnWidth()
        {
            return SpartanConstants.SpreadsheetDefaultLastColumn;
        }
    }
}
