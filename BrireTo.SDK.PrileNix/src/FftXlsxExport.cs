/*
 * Writes a measurement record's FFT data to an XLSX file in two passes. CreateWorkbookOld first
 * creates and styles an empty package with the Open XML SDK, then reopens it with ClosedXML to add
 * the summary, session log, FFT overall, optional history and tonality sheets, and saves. If
 * history exists, it reopens the file and streams one row per history record into each history
 * sheet with an OpenXmlReader/OpenXmlWriter copy. Instance fields carry state between steps:
 * builders record peak bins, column numbers and cells to shade, and later formatting reads them,
 * so builders must run first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.DependencyInjection;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.PrileNix.Interface;
using BrireTo.SDK.MimeMex.Properties;
using Sheet = DocumentFormat.OpenXml.Spreadsheet.Sheet;
using SheetData = DocumentFormat.OpenXml.Spreadsheet.SheetData;

namespace BrireTo.SDK.PrileNix
{
    public sealed partial class FftXlsxExport : SlmXlsxExport, IFftXlsxExport
    {
        /// <summary>
        /// Chains to the named constructor with an empty name, so the format lists are created on
        /// either path.
        /// </summary>
        public FftXlsxExport(IDataStoreProvider dataStoreProvider, MarineMammalsProtection marineMammalsProtection, IPersistenceManager options, ISlmRecord record)
            : this("", dataStoreProvider, marineMammalsProtection, options, record)
        {
        }

        /// <summary>
        /// First sheet row for streamed history data. CreateFftHistorySheet sets it just below the
        /// heading row and WriteFftRowViaSAX adds the record number to it. Both history sheets lay
        /// out the same number of rows above their tables, so the one field serves both. The
        /// ClosedXML sheet pass must run before the streaming pass reads it.
        /// </summary>
        private int _fftHistorySaxBeginRow;
        public IList<LDConditionalFormat> FftFrequencyUnderRange { get; set; }
        /// <summary>
        /// Cells to grey out for frequencies below 3. The table builders fill it and
        /// CreateFftOverallSheet applies it. It is cleared before each builder runs so entries from
        /// one sheet are not applied to another.
        /// </summary>
        public IList<LDConditionalFormat> FftLowFreqFormat { get; set; }
        /// <summary>
        /// Cells whose run-time quality indicator failed. TonesInSheetFor1996 adds one entry per
        /// group's first row and colours them after the table is inserted.
        /// </summary>
        public IList<LDConditionalFormat> QiTimeFormat { get; set; }
        /// <summary>
        /// Cells whose tone-bandwidth indicator failed, added by BuildFftTonalityDataRecord and
        /// shaded pink afterwards.
        /// </summary>
        public IList<LDConditionalFormat> QiBtoneFormat { get; set; }
        /// <summary>
        /// Cells whose effective-bandwidth indicator failed, added by BuildFftTonalityDataRecord
        /// and shaded pink afterwards.
        /// </summary>
        public IList<LDConditionalFormat> QiBeffFormat { get; set; }
        /// <summary>
        /// 1-based sheet column of the critical-band start, read right after adding that DataTable
        /// column, so Columns.Count equals its position. In both tonality tables it is 7. CritCol+1
        /// holds the " - " text and CritCol+2 holds the band end.
        /// </summary>
        public int CritCol { get; set; }
        /// <summary>
        /// 1-based column of the Btone/Bcrit values in the 1996-2 table (11). The 20065 builder
        /// sets it to the Consolidated column, which is also 11.
        /// </summary>
        public int BtoneCol { get; set; }
        /// <summary>
        /// 1-based column of the Beff/Bcrit values in the 1996-2 table (12), used to give that
        /// column a three-decimal format.
        /// </summary>
        public int BeffCol { get; set; }

        /// <summary>
        /// Peak-bin tuple set by BuildFftOverallSpectraDataTable: average-spectrum frequency and
        /// bin index, then max-spectrum frequency and bin index. CalculateAndInsertTHD reads it as
        /// the fundamentals. Until the spectra table is built it holds zeros, so harmonics would be
        /// read from bin 0.
        /// </summary>
        private (float, int, float, int) ThdFundamental = (0.0f, 0, 0.0f, 0);
       
        /// <summary>
        /// Lets the base class keep the name, data store, options and record. It only creates the
        /// five format lists, each starting empty.
        /// </summary>
        public FftXlsxExport(string name, IDataStoreProvider dataStoreProvider, MarineMammalsProtection marineMammalsProtection, IPersistenceManager options, ISlmRecord record)
            : base(name, dataStoreProvider, marineMammalsProtection, options, record)
        {
            FftFrequencyUnderRange = new List<LDConditionalFormat>();
            FftLowFreqFormat = new List<LDConditionalFormat>();
            QiTimeFormat = new List<LDConditionalFormat>();
            QiBtoneFormat = new List<LDConditionalFormat>();
            QiBeffFormat = new List<LDConditionalFormat>();
        }

        /// <summary>
        /// Passes the lock argument through to CreateWorkbookOld and returns the path of the
        /// written workbook.
        /// </summary>
        public override string CreateWorkbook(object saxLock = null)
        {
            return CreateWorkbookOld(saxLock);
        }

        public string CreateWorkbookOld(object saxLock = null)
        {
            // Timestamped console trace; a matching line is written when the workbook is finished.
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.FFF") + " - Creating Workbook");

            // Filled in by CreateEmptyWorkbook through the ref argument. Every later step reopens
            // the file at this path.
            string WorkbookFileName = string.Empty;

            // The using block disposes the Open XML package, closing the file before ClosedXML
            // opens it below. Otherwise the file would still be held open.
            using (SpreadsheetDocument ret = CreateEmptyWorkbook(ref WorkbookFileName))
            {
                // Styles go into the package while it is open through the Open XML SDK, before
                // ClosedXML loads and extends it.
                AddCustomStyles(ret);
            }

            // Event tracking is disabled, a ClosedXML option that cuts overhead when many cells
            // are written. The workbook is disposed at the end of the block, after both passes.
            using (XLWorkbook wb = new XLWorkbook(WorkbookFileName, XLEventTracking.Disabled))
            {
                InitUnderRangeArrays();
                // Sheets are added in call order, which sets the tab order: summary, session log,
                // overall, history average, history max, tonality.
                CreateSummarySheet(wb);
                CreateSessionLogSheet(wb);
                // The overall sheet builds the spectra table before its THD block, so
                // ThdFundamental is filled by the time the harmonics are read.
                CreateFftOverallSheet(wb);
                // Both history sheets get only their summary and column headings here. Their data
                // rows are streamed in later, after the save.
                if (Record.IsFftHistoryAvailable())
                {
                    CreateFftHistorySheet(wb, FftLevel.Avg);
                    CreateFftHistorySheet(wb, FftLevel.Max);
                }
                // The tonality sheet is added only when the record reports tonality data.
                if (Record.IsFftTonalityAvailable())
                {
                    CreateFftTonalitySheet(wb);
                }
                // The ClosedXML workbook must be on disk before the Open XML SDK reopens the same
                // file for the streaming pass.
                wb.SaveAs(WorkbookFileName);
                if (Record.IsFftHistoryAvailable())
                {
                    // Converter into the record's display units, used for the average history
                    // sheet.
                    Func<float, float> convAvg = FftCore.GenerateUnitsConversionFunc(Record);
                    Func<float, float> convMax;
                    // With a transducer, both history sheets use the display-unit converter.
                    // WriteFftRowViaSAX calls the passed converter only when a transducer is
                    // enabled, so the decibel lambda below is the value for the max sheet
                    // otherwise.
                    if (Record.XducerEnable)
                    {
                        convMax = convAvg;
                    }
                    else
                    {
                        convMax = f => { return SlmConvert.ToDecibels(f, true); };
                    }

                    // The language code and the culture are saved before the switch so both can be
                    // put back after the streaming pass.
                    string AppLang = String.Empty;
                    CultureInfo bakCulture = CultureInfo.CurrentCulture;

                    if (IsLocalized)
                    {
                        // The two-letter code is enough to rebuild the default culture afterwards,
                        // as done below.
                        AppLang = CultureInfo.CurrentCulture.TwoLetterISOLanguageName.ToLower();

                        //force English Culture to open SpreadsheetDocument
                        LDCore.SetDefaultCulture(new CultureInfo("en"));

                        //force use '.' decimal seprator
                        CultureInfo ci = (CultureInfo)CultureInfo.CurrentCulture.Clone();
                        // The culture is cloned first because the number format of the current
                        // culture can be read-only; the clone is writable. Its '.' separator also
                        // affects the "d"/"T" date and time strings WriteFftRowViaSAX formats with
                        // the current culture.
                        ci.NumberFormat.NumberDecimalSeparator = ".";
                        CultureInfo.CurrentCulture = ci;
                    }

                    // The second argument opens the package for editing, which the worksheet part
                    // replacement needs.
                    using (SpreadsheetDocument doc = SpreadsheetDocument.Open(WorkbookFileName, true))
                    {
                        // Average first, then max. Each call finds its own sheet by name, so the
                        // order only changes which sheet is rewritten first.
                        CreateFftHistorySAX(convAvg, FftLevel.Avg, doc.WorkbookPart);
                        CreateFftHistorySAX(convMax, FftLevel.Max, doc.WorkbookPart);
                    }

                    if (IsLocalized)
                    {
                        // Puts back the culture saved above and rebuilds the default culture from
                        // the saved language code.
                        CultureInfo.CurrentCulture = bakCulture;
                        LDCore.SetDefaultCulture(new CultureInfo(AppLang));
                    }
                }
            }
            
            // Closing trace, written after the ClosedXML workbook has been disposed.
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.FFF") + " - Created Workbook");

            return WorkbookFileName;
        }

        /// <summary>
        /// Replaces one history worksheet part with a copy that has a row per history record
        /// appended. It copies every element of the old part into a new part through a reader and
        /// writer, and adds rows just before the sheetData end tag. It then points the workbook's
        /// Sheet entry at the new part and deletes the old one. Any exception ends the method with
        /// a console message, and the caller continues.
        /// </summary>
        private void CreateFftHistorySAX(Func<float, float> convert, FftLevel level, WorkbookPart workbookPart)
        {
            try
            {
                // Row limit for one sheet, taken from the constants class.
                int iterations = LDConstants.MaxExcelRows; // max number rows in excel.
                // Rounds the limit down to a whole number of chunks. For example, a limit of 1,000
                // with a chunk size of 300 gives 900.
                int maxRows = ((iterations / SlmConstants.ChunkSize) * SlmConstants.ChunkSize);
                int numRecords = Record.FftHistory.Count;
                int recsToSave = numRecords;
                // The second ceiling is never smaller than the first, because maxRows is at most
                // iterations. With 2,500 records, a limit of 1,000 and 900 rows per sheet, this
                // gives max(3, 3) = 3 passes. With no records it gives 0, and nothing is
                // rewritten.
                int numSheets = (int)Math.Max(Math.Ceiling((double)numRecords / (double)iterations), Math.Ceiling((double)numRecords / (double)maxRows));

                // Transducer flag read from the raw property, passed to every row so
                // WriteFftRowViaSAX knows whether to apply the converter.
                bool convAudio = Record.SysProperties.XducerEnable.data > 0;

                Func<float, float> convFftValues = FftCore.GenerateUnitsConversionFunc(Record);

                for (int si = 0; si < numSheets; si++)
                {
                    // Takes everything that is left when it fits under the limit, else a full
                    // multiple-of-chunk block. With the numbers above, the passes take 900, 900
                    // and then 700, leaving recsToSave at 0.
                    int recsPerSheet = ((recsToSave < iterations) ? recsToSave : maxRows);
                    recsToSave -= recsPerSheet;

                    // Rounds up to whole chunks. For example, 700 rows with a chunk size of 300 is
                    // 2 chunks with a remainder of 100, so 3.
                    int chunks = (recsPerSheet / SlmConstants.ChunkSize);
                    if ((recsPerSheet % SlmConstants.ChunkSize) > 0)
                        ++chunks;

                    // Same naming rule as CreateFftHistorySheet uses for the tab (transducer
                    // average, plain average, or max), so GetWorksheetPart finds the sheet created
                    // there.
                    string descr = (FftLevel.Avg == level) ? ((Record.SysProperties.XducerEnable.data > 0) ? Resources.GIDS_fftMeasurementHistory : Resources.GIDS_fftMeasurementHistoryAvg) : Resources.GIDS_fftMeasurementHistoryMax;
                    // Shortened the same way as at creation; an unshortened name would not match
                    // the tab.
                    descr = LimitWorksheetNameLength(descr);

                    WorksheetPart tempSheet = GetWorksheetPart(workbookPart, descr);
                    // Empty part that receives the rewritten sheet XML.
                    WorksheetPart replacementPart = workbookPart.AddNewPart<WorksheetPart>();

                    // The old relationship id is kept to find the workbook's Sheet element later.
                    // The new id is written into that element so the tab keeps its name and
                    // position.
                    string originalPartId = workbookPart.GetIdOfPart(tempSheet);
                    string tempSheeetId = workbookPart.GetIdOfPart(replacementPart);

                    // Streaming reader and writer keep memory use flat however many history rows
                    // are written, unlike loading the whole DOM.
                    OpenXmlReader reader = OpenXmlReader.Create(tempSheet);
                    OpenXmlWriter writer = OpenXmlWriter.Create(replacementPart);

                    // Every element outside sheetData is copied unchanged. Inside sheetData, the
                    // existing rows are copied and then the new rows are appended.
                    while (reader.Read())
                    {
                        if (reader.ElementType == typeof(SheetData))
                        {
                            // Acts only on the sheetData start tag. The inner loop consumes
                            // everything up to the matching end tag, so the outer loop reads past
                            // it.
                            if (!reader.IsEndElement)
                            {
                                // A fresh sheetData start tag is written; its children are copied
                                // one by one below.
                                writer.WriteStartElement(new SheetData());
                                // Steps off the sheetData start tag to its first child, so the do
                                // loop below begins with a row or with the end tag.
                                reader.Read();
                                do
                                {
                                    // WriteStartElement copies only the tag and its attributes.
                                    // Leaf text elements such as cell values also need their text
                                    // written, or the cells would come out empty.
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
                                        // Each end tag read closes the element most recently
                                        // opened on the writer, keeping the nesting of the copied
                                        // rows intact.
                                        writer.WriteEndElement();
                                    }
                                    reader.Read();

                                } while ((reader.ElementType != typeof(SheetData)) || (!reader.IsEndElement));

                                // The record number gives each row's offset from
                                // _fftHistorySaxBeginRow. Appending after the copied rows keeps
                                // row numbers ascending, which is the order sheetData expects.
                                int recordNum = 0;
                                foreach (MeasureFft fft in Record.FftHistory)
                                {
                                    WriteFftRowViaSAX(writer, fft, convert, recordNum++, level, convAudio);
                                }

                                // Closes the sheetData element opened above, after the last
                                // appended row.
                                writer.WriteEndElement();
                            }
                        }
                        else
                        {
                            // Outside sheetData, start tags and leaf text are copied verbatim, the
                            // same way as inside the copied rows.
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
                    }

                    // Both streams are closed before the workbook's Sheet entries are changed and
                    // the old part is deleted.
                    reader.Close();
                    writer.Close();

                    // Finds the Sheet entry that pointed at the old part. First throws if there is
                    // none; the catch below then logs it.
                    Sheet oldSheet = workbookPart.Workbook.Descendants<Sheet>().Where(s => s.Id.Value.Equals(originalPartId)).First();
                    // Points the tab at the new part so it keeps its name and position in the
                    // workbook.
                    oldSheet.Id.Value = tempSheeetId;

                    // The old part is deleted only after the Sheet entry has been moved, so the
                    // workbook never refers to a missing part.
                    workbookPart.DeletePart(tempSheet);
                }
            }
            catch (Exception ex)
            {
                // Logs the message and stack trace to the console and returns. Sheets already
                // replaced keep their rows.
                Console.WriteLine($"Exception occurred while writing FFT SAX data.{Environment.NewLine}{ex.Message}{Environment.NewLine}{ex.StackTrace}");
            }
        }

        /// <summary>
        /// Streams one history record as a row under the headings, in the column order of
        /// BuildFftHistoryDataTable. With a transducer the levels go through convert; otherwise
        /// they are the dB of the stored values.
        /// </summary>
        private void WriteFftRowViaSAX(OpenXmlWriter writer, MeasureFft fft, Func<float, float> convert, int recordNum, FftLevel level, bool convAudio)
        {
            // For example, with data starting on sheet row 20, record 0 goes to row 20 and record
            // 5 to row 25.
            int rowIndex = _fftHistorySaxBeginRow + recordNum;
            int col = 1;
            // The row carries an explicit r attribute so its number does not depend on the rows
            // before it.
            writer.WriteStartElement(new DocumentFormat.OpenXml.Spreadsheet.Row(), new List<OpenXmlAttribute> { new OpenXmlAttribute("r", null, rowIndex.ToString()) });

            // Each call writes one cell and advances col, so the calls below must follow the
            // heading order of BuildFftHistoryDataTable exactly.
            void WriteCell(object value)
            {
                // Only int and float values are written as numbers (t="n"). Any other type,
                // including the preformatted date, time and duration strings, is written as a
                // string cell (t="str").
                bool isNumber = value is int || value is float;
                var attrs = new List<OpenXmlAttribute>
                {
                    new OpenXmlAttribute("r", null, ColumnIndexToColumnLetter(col++) + rowIndex),
                    new OpenXmlAttribute("t", null, isNumber ? "n" : "str")
                };
                writer.WriteStartElement(new DocumentFormat.OpenXml.Spreadsheet.Cell(), attrs);
                // Numbers use the invariant culture so the decimal point is '.' whatever the
                // current culture. Other values go through ToString.
                writer.WriteElement(new DocumentFormat.OpenXml.Spreadsheet.CellValue(isNumber ? Convert.ToString(value, CultureInfo.InvariantCulture) : value.ToString()));
                writer.WriteEndElement();
            }

            Func<float, float> levelOf = v => convAudio ? convert(v) : SlmConvert.ToDecibels(v, true);
            // Start time is a seconds count from the constants class's epoch.
            DateTime date = LDConstants.Epoch.AddSeconds(fft.StartTimeSeconds);
            // Record numbers in the sheet start at 1, while the row offset starts at 0.
            WriteCell(recordNum + 1);
            // "d" and "T" are the short-date and long-time patterns of the current culture. When
            // IsLocalized is set, that is the English culture forced in CreateWorkbookOld.
            WriteCell(date.ToString("d"));
            WriteCell(date.ToString("T"));
            // Written as text in hours:minutes:seconds form.
            WriteCell(TimeSpan.FromSeconds(fft.Duration).ToString(@"hh\:mm\:ss"));
            WriteCell(fft.OverloadCount);
            WriteCell(TimeSpan.FromSeconds(fft.OverloadDuration).ToString(@"hh\:mm\:ss"));
            WriteCell(fft.FftCount);
            // Average sheets show Leq and max sheets show Lpeak, both read as raw values and
            // passed through levelOf.
            WriteCell(levelOf(FftLevel.Avg == level ? fft.GetLeq(VsqConvert.None) : fft.GetLpeak(VsqConvert.None)));
            WriteCell(string.Empty); //space between statistics and spectrum

            // One cell per frequency bin follows the empty spacer cell, one column per bin heading
            // in BuildFftHistoryDataTable.
            UInt32 freqBins = this.Record.GetFftArraySize();
            for (int i = 0; i < freqBins; i++)
            {
                WriteCell(levelOf(fft.GetData(level, i, VsqConvert.None)));
            }
            // Closes the row element opened above.
            writer.WriteEndElement();
        }

        /// <summary>
        /// Converts a 1-based column number to letters in bijective base 26, where 65 is the
        /// character code of 'A'. For 28: mod 1 gives 'B' and div becomes 1; then mod 0 gives 'A'
        /// and div becomes 0, so the result is "AB". Zero or a negative number gives an empty
        /// string.
        /// </summary>
        private static string ColumnIndexToColumnLetter(int colIndex)
        {
            int div = colIndex;
            string colLetter = string.Empty;
            int mod = 0;

            while (div > 0)
            {
                mod = (div - 1) % 26;
                colLetter = (char)(65 + mod) + colLetter;
                div = (div - mod) / 26;
            }
            return colLetter;
        }

        /// <summary>
        /// Builds the summary sheet from top to bottom, with ri as the running row. The sections
        /// are: identity fields, measurement time, transducer or calibration data, FFT settings,
        /// trigger, instrument IDs, overall levels, overloads and calibration history. Helpers that
        /// take ri by ref or return a row move it forward, so each section starts where the
        /// previous one ended.
        /// </summary>
        public override void CreateSummarySheet(XLWorkbook wb)
        {
            string sheetName = LimitWorksheetNameLength(Resources.GIDS_summary);

            IXLWorksheet ws = wb.Worksheets.Add(sheetName);

            // Display units and converter for the trigger level and overload rows. The transducer
            // flag below selects between the converter and plain decibels.
            string plotVUnits = FftCore.GetDisplayUnitsString(Record);
            Func<float, float> ConvFunc = FftCore.GenerateUnitsConversionFunc(Record);
            var convAudio = (Record.SysProperties.XducerEnable.data > 0);

            //Set default styles
            ws.Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F2, false);
            ws.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            ws.Row(1).Style.Font.Bold = true;
            ws.Column(1).Style.Font.Bold = true;
            ws.Column(2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            int ri = 1;
            int ci = 1;

            //Parameters
            string val = string.Empty;
            string label = Resources.GIDS_summary;
            string units = string.Empty;
            float num = 0f;

            // Section heading across columns 1 to the default last column.
            AddSectionHeadingRow(ws, ri, 1, label, SpartanConstants.SpreadsheetDefaultLastColumn);
            ri++;

            label = Resources.GIDS_fileName;
            val = Record.DataFileName;
            // Columns 2 to the last are merged and left-aligned so a long file name shows in one
            // wide cell instead of being cut off.
            ws.Range(ri, ci + 1, ri, SpartanConstants.SpreadsheetDefaultLastColumn).Merge().Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
            AddSummaryRow(ws, ri, ci, label, val);
            ri++;

            label = Resources.GIDS_SERIAL_NUMBER;
            num = Record.SerialNum;
            // Zero-padded to seven digits, so 1234 shows as 0001234.
            string numFormat = "0000000";
            AddSummaryRow(ws, ri, ci, label, num, null, null, numFormat);
            ri++;

            label = Resources.GIDS_MODEL;
            val = Record.GetFullModelString();
            AddSummaryRow(ws, ri, ci, label, val);
            ri++;

            label = Resources.GIDS_FIRMWARE_VERSION;
            val = Record.FwVersion;
            AddSummaryRow(ws, ri, ci, label, val);
            ri++;

            label = Resources.GIDS_USER;
            // The row number is stored on Record before the row is written.
            Record.UserRow = ri;
            val = Record.User;
            ws.Range(ri, ci + 1, ri, SpartanConstants.SpreadsheetDefaultLastColumn).Merge().Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
            AddSummaryRow(ws, ri, ci, label, val);
            ri++;

            label = Resources.GIDS_LOCATION;
            Record.LocationRow = ri;
            val = Record.Location;
            ws.Range(ri, ci + 1, ri, SpartanConstants.SpreadsheetDefaultLastColumn).Merge().Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
            AddSummaryRow(ws, ri, ci, label, val);
            ri++;

            label = Resources.GIDS_JOB_DESCRIPTION;
            Record.JobDescriptionRow = ri;
            val = Record.JobDescription;
            ws.Range(ri, ci + 1, ri, SpartanConstants.SpreadsheetDefaultLastColumn).Merge().Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
            AddSummaryRow(ws, ri, ci, label, val);
            ri++;

            label = Resources.GIDS_NOTE;
            Record.NoteRow = ri;
            val = Record.GenInfoNote;
            // The note row is vertically centred, and its value cell is merged and wrapped so a
            // multi-line note stays readable.
            ws.Range(ri, ci, ri, SpartanConstants.SpreadsheetDefaultLastColumn).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Center).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
            ws.Range(ri, ci + 1, ri, SpartanConstants.SpreadsheetDefaultLastColumn).Merge().Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left).Alignment.WrapText = true;
            AddSummaryRow(ws, ri, ci, label, val);
            ri++;
            // Second increment leaves a blank row after the note.
            ri++;

            label = Resources.GIDS_measurementDescription;
            val = Record.OverallTitle;
            AddSummaryRow(ws, ri, ci, label, val);
            ri++;

            // The helper writes the time rows and moves ri past them through the ref argument.
            AddMeasurementTimeSection(ws, ref ri, ci);
            ri++;

            // With a transducer, its sensitivity is shown. Without one, the calibration section is
            // shown instead.
            if (Record.SysProperties.XducerEnable.data > 0)
            {
                label = Resources.GIDS_transducerSensitivity;
                // For example, if the sensitivity units string were "g", the unit cell would read
                // "mV/(g)".
                units = "mV/(" + FftCore.GetSensitivityUnitsString(Record) + ")";
                num = Record.SysProperties.XducerSensitivity.data;
                AddSummaryRow(ws, ri, ci, label, num, units);
                ri++;
            }
            else
            {
                AddPrePostCalibrationSection(ws, ref ri, ci);
            }

            ri++;

            #region Measurement Settings

            label = Resources.GIDS_fftSettings;
            AddSectionHeadingRow(ws, ri++, 1, label, SpartanConstants.SpreadsheetDefaultLastColumn);

            label = Resources.GIDS_preamp;
            val = Record.PreampName;
            AddSummaryRow(ws, ri++, ci, label, val);

            AddFftSumarySection(ws, ref ri, ci, FftExportSheet.Summary);

            ri++;

            #endregion Measurement Settings

            #region Trigger Settings
            
            // The trigger section appears only when run-on-trigger is set and the run mode is
            // running or history.
            if (Record.MeasProperties.RunOnTrigger.data > 0)
            {
                if (FftRunMode.FFT_RUNNING == Record.FftRunMode || FftRunMode.FFT_HISTORY == Record.FftRunMode)
                {
                    label = Resources.GIDS_triggerSource;
                    AddSectionHeadingRow(ws, ri++, 1, label, SpartanConstants.SpreadsheetDefaultLastColumn);
                    numFormat = LDCore.GetExcelFormatString(FormatType.String, false);

                    label = Resources.GIDS_triggerSource;
                    // Stays "unknown" when the stored source number is not a defined TriggerSource
                    // value, so an unexpected value does not reach GetTriggerSourceString.
                    string triggerSource = "unknown";
                    if (Enum.IsDefined(typeof(TriggerSource), Record.FftOverall.TriggerInfo.triggerSource))
                    {
                        var source = (TriggerSource)Record.FftOverall.TriggerInfo.triggerSource;
                        triggerSource = GetTriggerSourceString(source);
                    }
                    AddSummaryRow(ws, ri++, ci, label, triggerSource);

                    label = Resources.GIDS_triggerLevel;
                    num = Record.FftOverall.TriggerInfo.triggerLevel;
                    // Same rule as the other levels: display-unit conversion with a transducer,
                    // decibels without one.
                    num = convAudio ? ConvFunc(num) : SlmConvert.ToDecibels(num, true);
                    numFormat = LDCore.GetExcelFormatString(FormatType.F2, false);
                    AddSummaryRow(ws, ri++, ci, label, num, units, null, numFormat);

                    // Adding another gap
                    ri++;
                } // End of FFT_RUNNING
            }
            
            #endregion Trigger Settings

            #region InstID (from DEMO)

            // The helper writes the instrument ID rows and returns the next free row.
            ri = InsertInstrumentIDsSection(ws, ri);
            ri++;

            #endregion InstID (from DEMO)

            #region Overall results

            string oUnits = FftCore.GetDisplayUnitsString(Record, -1, 0);
            int fi = (int)Record.ObaWeightIndex;
            int detectorOptionIndex = -1;
            string oVUnits = plotVUnits;
            numFormat = LDCore.GetExcelFormatString(FormatType.F2, false);

            // When FFT integration is on, the heading states that overall data is not supported,
            // and no Leq row is written.
            if (Record.MeasProperties.FftIntegration.data > 0)
            {
                string readingString = Resources.GIDS_overallBroadbandData + " - " + Resources.GIDS_NotSupportedWithIntegration;
                AddSectionHeadingRow(ws, ri, ci, readingString, SpartanConstants.SpreadsheetDefaultLastColumn,true);
                ri++;
            }
            else
            {
                label = Resources.GIDS_overallBroadbandData;
                AddSectionHeadingRow(ws, ri, 1, label, SpartanConstants.SpreadsheetDefaultLastColumn);
                ri++;

                // With a transducer the row is labelled "RMS". Without one, the label is the
                // weighting/detector string with the "eq" suffix.
                label = ((Record.SysProperties.XducerEnable.data > 0) ? "RMS" : SlmLegacy.MakeLWeightDetectorString(fi, detectorOptionIndex, "eq"));
                num = Record.Leq;
                numFormat = LDCore.GetExcelFormatString(FormatType.F2, false);
                AddSummaryRow(ws, ri, ci, label, num, oUnits, null, numFormat);
            }
            // Moves past the Leq row, or leaves a blank row under the heading when integration is
            // on.
            ri++;
            
            // Max, min and peak rows, each with the time it occurred, are written only without a
            // transducer.
            if (Record.SysProperties.XducerEnable.data == 0)
            {
                label = SlmLegacy.MakeLWeightDetectorString(fi, detectorOptionIndex, "max");
                num = Record.Max;
                // This overload takes the number format before the units, then the time of the
                // event and the date/time format.
                AddSummaryRow(ws, ri, ci, label, num, numFormat, oVUnits, LDConstants.Epoch.AddSeconds(Record.MaxTime), PreferredDateTimeFormat);
                ri++;

                label = SlmLegacy.MakeLWeightDetectorString(fi, detectorOptionIndex, "min");
                num = Record.Min;
                AddSummaryRow(ws, ri, ci, label, num, numFormat, oVUnits, LDConstants.Epoch.AddSeconds(Record.MinTime), PreferredDateTimeFormat);
                ri++;

                label = SlmLegacy.MakeLWeightDetectorString(fi, detectorOptionIndex, "pk (max)");
                num = Record.Peak;
                AddSummaryRow(ws, ri, ci, label, num, numFormat, oVUnits, LDConstants.Epoch.AddSeconds(Record.PeakMaxTime), PreferredDateTimeFormat);
                ri++;
            }

            ri++;

            #endregion Overall results

            #region Overload data

            label = Resources.GIDS_overloadData;
            AddSectionHeadingRow(ws, ri, 1, label, SpartanConstants.SpreadsheetDefaultLastColumn);
            ri++;

            label = Resources.GIDS_overload;
            // Overload level, converted by the same rule as the trigger level.
            num = convAudio ? ConvFunc(Record.NFOverload) : SlmConvert.ToDecibels(Record.NFOverload, true);
            AddSummaryRow(ws, ri++, ci, label, num, oUnits, null, numFormat);

            label = Resources.GIDS_numOverloads;
            num = Record.OverLoads.count;
            // Engine format for the count; the format is set back to two decimals for the duration
            // row below.
            numFormat = LDCore.GetExcelFormatString(FormatType.Engine, false);
            AddSummaryRow(ws, ri++, ci, label, num, null, null, numFormat);

            label = Resources.GIDS_overloadDuration;
            num = Record.OverLoads.duration;
            units = "s";
            numFormat = LDCore.GetExcelFormatString(FormatType.F2, false);
            AddSummaryRow(ws, ri++, ci, label, num, units, null, numFormat);
            ri++;

            #endregion Overload data

            // Conditionally format any cell at or below the invalid value as gray.
            ws.AddConditionalFormat().WhenEqualOrLessThan(LDConstants.InvalidVal + 0.00002f).Font.SetFontColor(XLColor.LightGray);

            #region CAL HISTORY

            // Calibration history is shown only without a transducer. Each helper returns the next
            // free row.
            if (!Record.XducerEnable)
            {
                if (Record.IsValidCalHistoryAvailable())
                {
                    ri = AddCalHistorySection(ws, ri, ci);

                    // Add another blank row for spacing.
                    ri++;
                }
                if (Record.IsValidCalCheckHistoryAvailable())
                {
                    ri = AddCalCheckHistorySection(ws, ri, ci);

                    // Add another blank row for spacing.
                    ri++;
                }
            }

            #endregion CAL History

            // Runs last so column widths fit every section written above.
            ws.Columns().AdjustToContents();
        }

        /// <summary>
        /// Builds the FFT overall sheet. It writes the settings section and the overall count, then
        /// Leq/Lpeak for the broadband without a transducer, then the THD blocks, then the full
        /// average/max spectra table. Spectra rows below 3 Hz are greyed and invalid values are
        /// shown in light grey.
        /// </summary>
        public void CreateFftOverallSheet(XLWorkbook wb)
        {
            string plotVUnits = FftCore.GetDisplayUnitsString(Record);
            Func<float, float> ConvFunc = FftCore.GenerateUnitsConversionFunc(Record);
            var sysProps = Record.SysProperties;

            // Cleared here because BuildFftOverallSpectraDataTable appends one entry per
            // low-frequency row. Leftover entries would grey the wrong rows.
            FftLowFreqFormat.Clear();

            string sheetName = LimitWorksheetNameLength(Resources.GIDS_fftOverall);
            IXLWorksheet ws = wb.Worksheets.Add(sheetName);

            //Set default styles
            ws.Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F2, false);
            ws.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            ws.Row(1).Style.Font.Bold = true;
            ws.Column(1).Style.Font.Bold = true;
            ws.Column(1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            ws.Column(2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            ws.Column(3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

            int ri = 1;
            int ci = 1;

            //Parameters
            string units = string.Empty;
            float num = 0.0f;
            string val = string.Empty;
            string fmt = string.Empty;

            // The section heading reuses the shortened tab name.
            string label = sheetName;
            AddSectionHeadingRow(ws, ri, 1, label, SpartanConstants.SpreadsheetDefaultLastColumn);
            ri++;

            // The Other variant also writes the overload rows and the measurement time section.
            AddFftSumarySection(ws, ref ri, ci, FftExportSheet.Other);

            ri++;

            label = Resources.GIDS_fftOverallCount;
            num = Record.GetFftOverallCount();
            fmt = LDCore.GetExcelFormatString(FormatType.Engine, false);
            AddSummaryRow(ws, ri, ci, label, num, null, null, fmt);
            ri++;

            ri++;

            // Levels are read in dB (a transducer's are then converted to its units). The spectra
            // table builder reads them the same way, so both blocks agree.
            var convUnits = VsqConvert.VsqAsdB;

            #region Overall results

            // Without a transducer, a label row with the Leq and Lpeak headings is followed by the
            // broadband values read in dB.
            if (Record.SysProperties.XducerEnable.data == 0)
            {
                int fi = (int)Record.ObaWeightIndex;
                int detectorOptionIndex = -1;
                string eq = "eq (dB)";
                string Leque = SlmLegacy.MakeLWeightDetectorString(fi, detectorOptionIndex, eq);
                string pk = "pk (max) (dB)";
                string Lpk = SlmLegacy.MakeLWeightDetectorString(fi, detectorOptionIndex, pk);
                label = String.Empty;
                // The two strings go in the value and unit positions and act as column headings
                // for the row below.
                AddSummaryRow(ws, ri, ci, label, Leque, Lpk);
                ws.Row(ri).Style.Font.SetBold();
                ws.Row(ri).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                ri++;


                label = Resources.GIDS_Broadband;
                float Leq = Record.GetFftLeq(convUnits);
                float Lpeak = Record.GetFftLpeak(convUnits);
                AddSummaryRow(ws, ri, ci, label, Leq, Lpeak, null, null, "", Single.PositiveInfinity, "");
                ws.Row(ri).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                ri++;
            }
            ri++;

            #endregion Overall results

            #region Spectra

            // Also sets ThdFundamental and fills FftLowFreqFormat as side effects, so it must run
            // before the THD block and the grey-out loop below.
            DataTable dt = BuildFftOverallSpectraDataTable();

            // Add table headings. Has to be done before we create a range below.
            var headingDGData = new List<string[]>() { dt.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToArray() };


            // THD section writer
            string label1 = Resources.GIDS_harmonicDistortion;
            // The harmonic section comes before the spectra table on the sheet, although its input
            // comes from building that table.
            AddSectionHeadingRow(ws, ri, 1, label1, SpartanConstants.SpreadsheetDefaultLastColumn);
            ri++;
            // Returns the row after the last THD line.
            ri = CalculateAndInsertTHD(ws, ri, convUnits, plotVUnits);
            ri++;

            label1 = Resources.GIDS_spectraData;
            AddSectionHeadingRow(ws, ri, 1, label1, SpartanConstants.SpreadsheetDefaultLastColumn);

            // Write table headings back to the sheet.
            IXLRange rng = ws.Cell(ri += 1, 1).InsertData(headingDGData);
            rng.Style.Font.Bold = true;
            rng.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            // Write spectra data.
            IXLRange dataRng = ws.Cell(ri += 1, 1).InsertData(dt);
            dataRng.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            // The frequency column gets its own number format, separate from the sheet default.
            ws.Range(dataRng.FirstRow().RowNumber(), 1, dataRng.LastRow().RowNumber(), 1).Style.NumberFormat.SetFormat(LDCore.GetExcelFormatString(FormatType.Current, false));

            // With a transducer, the average and max columns use the format from
            // GetFormatBasedOnLeq.
            if (Record.XducerEnable)
            {
                fmt = GetFormatBasedOnLeq(ConvFunc);
                ws.Range(
                    dataRng.FirstRow().RowNumber(),
                    2,
                    dataRng.LastRow().RowNumber(),
                    3
                    ).Style.NumberFormat.SetFormat(fmt);
            }

            // Format the under freq bands
            foreach (var curFormat in this.FftLowFreqFormat)
            {
                // RowFirst is a 1-based DataTable row and ri is the sheet row of the first data
                // row, so the sheet row is RowFirst + ri - 1. For example, with data starting at
                // row 40, table row 1 is sheet row 40. Columns 1 to ColLast (3) cover the whole
                // row.
                ws.Range(
                    curFormat.RowFirst + ri - 1,
                    1,
                    curFormat.RowLast + ri - 1,
                    curFormat.ColLast
                         ).Style.Font.SetFontColor(XLColor.DarkGray);
            }

            // Format the Grey Text
            ws.AddConditionalFormat().WhenEqualOrLessThan(LDConstants.InvalidVal + 0.00002f).Font.SetFontColor(XLColor.LightGray);

            #endregion Spectra

            // Runs after both blocks so widths fit the spectra values as well as the summary.
            ws.Columns().AdjustToContents();
        }

        /// <summary>
        /// Writes two harmonic blocks, one for average and one for max, using the peak bins from
        /// ThdFundamental. Each block has a heading, five harmonic rows, a blank row and a THD row.
        /// Relative to startRow, the average THD row is +7, the max heading +9 and the max THD row
        /// +16. The row returned, +17, is the anchor for the offset formatting at the end.
        /// </summary>
        private int CalculateAndInsertTHD(IXLWorksheet ws, int row, VsqConvert convert, string verticalUnits)
        {
            (float fundamental, float twoX, float threeX, float fourX, float fiveX, float thd) harmonics;

            int startRow = row;
            int audibleStart = row;
            int subaudibleStart = row;//this will be filled once we come to it

            #region Average Harmonic Breakdown

            // Horizontal units value 1 means cycles per minute; any other value shows Hz.
            bool isCPM = Record.UserProperties.FftHorizontalUnits.data == 1;
            RmsWeightId aWeighting = Record.FrequencyWeighting;
            // The average block uses the peak of the average spectrum, as its bin index and its
            // displayed frequency.
            int avgIndex = ThdFundamental.Item2;
            float avgFreq = ThdFundamental.Item1;
            harmonics = GetHarmonics(FftLevel.Avg, avgIndex, avgFreq, convert, verticalUnits);
            string horizontalUnits = isCPM ? "CPM" : "Hz";
            string freqLabel = Resources.GIDS_frequency + " (" + horizontalUnits + ")";
            string magLabel = Resources.GIDS_magnitude + " (" + verticalUnits + ")";

            // The heading carries the weighting name, for example "LAavg" for A weighting, plus
            // the frequency and magnitude column labels.
            AddSummaryRow(ws, row, 1, $"L{aWeighting}avg", freqLabel, magLabel);
            ws.Row(row).Style.Font.Bold = true;
            ws.Row(row).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            row++;

            audibleStart = row;
            // Two decimals for CPM and four for Hz, matching the resolution row in
            // AddFftSumarySection.
            string unit = horizontalUnits == "CPM" ? LDCore.GetExcelFormatString(FormatType.F2, false) : LDCore.GetExcelFormatString(FormatType.F4, false);
            // The harmonic frequencies below are the peak frequency multiplied by 2 to 5, in the
            // same displayed unit.
            AddSummaryRow(ws, row++, 1, Resources.GIDS_fundamental, avgFreq, harmonics.fundamental, null, null, "", Single.PositiveInfinity, "");
            ws.Cell(row, 2).DataType = XLDataType.Number;
            ws.Cell(row, 2).Style.NumberFormat.Format = unit;

            AddSummaryRow(ws, row++, 1, Resources.GIDS_2nd, (avgFreq * 2), harmonics.twoX, null, null, "", Single.PositiveInfinity, "");
            ws.Cell(row, 2).DataType = XLDataType.Number;
            ws.Cell(row, 2).Style.NumberFormat.Format = unit;

            AddSummaryRow(ws, row++, 1, Resources.GIDS_3rd, (avgFreq * 3), harmonics.threeX, null, null, "", Single.PositiveInfinity, "");
            ws.Cell(row, 2).DataType = XLDataType.Number;
            ws.Cell(row, 2).Style.NumberFormat.Format = unit;

            AddSummaryRow(ws, row++, 1, Resources.GIDS_4th, (avgFreq * 4), harmonics.fourX, null, null, "", Single.PositiveInfinity, "");
            ws.Cell(row, 2).DataType = XLDataType.Number;
            ws.Cell(row, 2).Style.NumberFormat.Format = unit;

            AddSummaryRow(ws, row++, 1, Resources.GIDS_5th, (avgFreq * 5), harmonics.fiveX, null, null, "", Single.PositiveInfinity, "");
            ws.Cell(row, 2).DataType = XLDataType.Number;
            ws.Cell(row, 2).Style.NumberFormat.Format = unit;

            AddSummaryRow(ws, row++, 1, "", "", ""); // empty row
            // THD is written as a percentage; the "%" text goes in the third column.
            AddSummaryRow(ws, row++, 1, "THD", harmonics.thd, "%");
            row++;

            #endregion Average Harmonic Breakdown


            #region Max Harmonic Breakdown

            // The max block uses the peak of the max spectrum, which can be a different bin from
            // the average peak.
            int index = ThdFundamental.Item4;
            float freq = ThdFundamental.Item3;
            harmonics = GetHarmonics(FftLevel.Max, index, freq, convert, verticalUnits);

            // Recomputed from the property: 0 shows Hz and any other value shows CPM. The CPM
            // check below uses the result.
            horizontalUnits = Record.UserProperties.FftHorizontalUnits.data == 0 ? "Hz" : "CPM";
            freqLabel = Resources.GIDS_frequency + " (" + horizontalUnits + ")";
            magLabel = Resources.GIDS_magnitude + " (" + verticalUnits + ")";

            AddSummaryRow(ws, row, 1, $"L{aWeighting}max", freqLabel, magLabel);
            ws.Row(row).Style.Font.Bold = true;
            ws.Row(row).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            row++;

            subaudibleStart = row;
            AddSummaryRow(ws, row++, 1, Resources.GIDS_fundamental, freq, harmonics.fundamental, null, null, "", Single.PositiveInfinity, "");
            AddSummaryRow(ws, row++, 1, Resources.GIDS_2nd, (freq * 2), harmonics.twoX, null, null, "", Single.PositiveInfinity, "");
            AddSummaryRow(ws, row++, 1, Resources.GIDS_3rd, (freq * 3), harmonics.threeX, null, null, "", Single.PositiveInfinity, "");
            AddSummaryRow(ws, row++, 1, Resources.GIDS_4th, (freq * 4), harmonics.fourX, null, null, "", Single.PositiveInfinity, "");
            AddSummaryRow(ws, row++, 1, Resources.GIDS_5th, (freq * 5), harmonics.fiveX, null, null, "", Single.PositiveInfinity, "");

            AddSummaryRow(ws, row++, 1, "", "", ""); // empty row
            AddSummaryRow(ws, row++, 1, "THD", harmonics.thd, "%");

            #endregion Max Harmonic Breakdown

            // Labels in column 1 are bold, and frequency and magnitude are right-aligned across
            // both blocks.
            ws.Range(startRow, 1, row, 1).Style.Font.Bold = true;
            ws.Range(startRow, 2, row, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            ws.Range(startRow, 2, row, 2).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.Current, false);
            // For CPM, the five frequency cells under each block heading get the Current format.
            if (horizontalUnits == "CPM")
            {
                // fixes the width of the cells for the intermediate harmonic data i.e. frequency
                ws.Range(audibleStart, 2, audibleStart + 4, 2).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.Current, false);
                ws.Range(subaudibleStart, 2, subaudibleStart + 4, 2).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.Current, false);
            }
            //formats the magnitute in row audibleStart to the actual unit i.e. %
            ws.Range(row - 10, 3, row - 10, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            ws.Range(row - 10, 2, row - 10, 2).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F3, false);
            //formats the magnitute in row subaudibleStart to the actual unit i.e. %
            ws.Range(row - 1, 3, row + 8, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            ws.Range(row - 1, 2, row + 8, 2).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F3, false);
            // The block heading cells (startRow and startRow + 9) get a fill colour from the given
            // ARGB values and are centred.
            ws.Range(startRow, 1, startRow, 1).Style.Fill.SetBackgroundColor(XLColor.FromArgb(200, 179, 255, 204));
            ws.Range(startRow, 1, startRow, 1).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);

            ws.Range(startRow + 9, 1, startRow + 9, 1).Style.Fill.SetBackgroundColor(XLColor.FromArgb(200, 179, 255, 204));
            ws.Range(startRow + 9, 1, startRow + 9, 1).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);

            // Magnitudes get two decimals for dB and the Current format for other units.
            if (verticalUnits == "dB")
            {
                ws.Range(startRow, 3, row, 3).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F2, false);
            }
            else
            {
                ws.Range(startRow, 3, row, 3).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.Current, false);
            }

            return row;
        }

        /// <summary>
        /// Builds only the top part of a history sheet: the summary, the record and overall counts,
        /// a section heading and the column headings. The data rows are streamed in later by
        /// CreateFftHistorySAX, which starts at the row stored in _fftHistorySaxBeginRow.
        /// </summary>
        public void CreateFftHistorySheet(XLWorkbook wb, FftLevel level)
        {
            string plotVUnits = FftCore.GetDisplayUnitsString(Record);
            Func<float, float> ConvFunc = FftCore.GenerateUnitsConversionFunc(Record);

            var sysProps = Record.SysProperties;

            FftLowFreqFormat.Clear();

            // origDescr becomes the section heading, while the tab uses descr. With a transducer
            // on the average sheet, the heading uses the RMS resource and the tab the plain
            // history resource. CreateFftHistorySAX rebuilds the tab name by the same rule.
            string descr = (FftLevel.Avg == level) ? ((Record.SysProperties.XducerEnable.data > 0) ? Resources.GIDS_fftMeasurementHistoryRms : Resources.GIDS_fftMeasurementHistoryAvg) : Resources.GIDS_fftMeasurementHistoryMax;
            string origDescr = descr;
            if (Record.SysProperties.XducerEnable.data > 0)
            {
                descr = (FftLevel.Avg == level) ? Resources.GIDS_fftMeasurementHistory : Resources.GIDS_fftMeasurementHistoryMax;
            }
            string sheetName = LimitWorksheetNameLength(descr);

            IXLWorksheet ws = wb.Worksheets.Add(sheetName);

            //Set default styles
            ws.Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F2, false);
            ws.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            // A sheet-wide font size, set before any row is written.
            ws.Style.Font.FontSize = 13.0f;
            ws.Row(1).Style.Font.Bold = true;
            ws.Column(1).Style.Font.Bold = true;
            ws.Column(1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            ws.Column(3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

            int ri = 1;
            int ci = 1;

            //Parameters
            string units = String.Empty;
            float num = 0.0f;
            string val = String.Empty;
            string fmt = string.Empty;

            string label = origDescr;
            AddSectionHeadingRow(ws, ri, 1, label, SpartanConstants.SpreadsheetDefaultLastColumn);
            ri++;

            AddFftSumarySection(ws, ref ri, ci, FftExportSheet.Other);

            label = Resources.GIDS_fftRecordCount;
            num = Record.FftHistory.Count;
            fmt = LDCore.GetExcelFormatString(FormatType.Engine, false);
            AddSummaryRow(ws, ri, ci, label, num, null, null, fmt);
            ri++;

            label = Resources.GIDS_fftOverallCount;
            num = Record.GetFftOverallCount();
            fmt = LDCore.GetExcelFormatString(FormatType.Engine, false);
            AddSummaryRow(ws, ri, ci, label, num, null, null, fmt);
            ri++;

            // Two increments plus the one inside the heading call below leave rows between the
            // counts and the spectrum heading.
            ri++; //Adding another gap
            ri++;

            if (level == FftLevel.Avg)
            {
                // With a transducer, the average heading is the literal "FFT RMS".
                label = Record.SysProperties.XducerEnable.data > 0 ? ("FFT RMS") : Resources.GIDS_fftAverageSpectrum;
            }
            else
            {
                label = Resources.GIDS_fftMaxSpectrum;
            }

            AddSectionHeadingRow(ws, ri += 1, 1, label, SpartanConstants.SpreadsheetDefaultLastColumn);
            // Cleared again so the entries the builder adds for the low-frequency columns start
            // from an empty list.
            FftLowFreqFormat.Clear();
            // Only the column names of this table are used here; it has no rows, since the data is
            // streamed in later.
            DataTable dt = BuildFftHistoryDataTable(level, out var ovldCol, out var cntCol);

            var headingDGData = new List<string[]>() { dt.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToArray() };

            ws.Cell(ri += 1, 1).InsertData(headingDGData);

            // Style the headings
            ws.Row(ri).Style.Font.Bold = true;
            ws.Row(ri).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            // Headings are bold, centred and given the Current format so the numeric bin headings
            // display consistently.
            ws.Row(ri).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.Current, false);
            // The data rows start one row below the headings. For example, headings on row 30 put
            // record 0 on row 31.
            _fftHistorySaxBeginRow = ri += 1;

            // Runs before any data exists, so widths fit the summary and headings only.
            ws.Columns().AdjustToContents();

            // Conditionally format any cell at or below the invalid value as gray.
            ws.AddConditionalFormat().WhenEqualOrLessThan(LDConstants.InvalidVal + 0.00002f).Font.SetFontColor(XLColor.LightGray);
        }


        /// <summary>
        /// Reads the fundamental bin and the bins at 2 to 5 times its index. A bin's frequency is
        /// its index times the resolution, so the kth harmonic of bin 50 is bin 50k. THD is
        /// computed in percent from the four harmonic levels against the fundamental. In dB it
        /// works on power ratios; in other units it uses the root of the sum of squares.
        /// </summary>
        private (float fundamental, float twoX, float threeX, float fourX, float fiveX, float thd) GetHarmonics(FftLevel fftLevel, int index, float freq, VsqConvert convert, string verticalUnits)
        {
            (float fundamental, float twoX, float threeX, float fourX, float fiveX, float thd) result;

            // An index of 0, the default of ThdFundamental, makes all five reads come from bin 0.
            result.fundamental = Record.GetFftData(fftLevel, index, convert);
            result.twoX = Record.GetFftData(fftLevel, index * 2, convert);
            result.threeX = Record.GetFftData(fftLevel, index * 3, convert);
            result.fourX = Record.GetFftData(fftLevel, index * 4, convert);
            result.fiveX = Record.GetFftData(fftLevel, index * 5, convert);
                
            if (verticalUnits == "dB")
            {
                // Each dB difference becomes a power ratio, 10^((Lk − L1)/10); the ratios are
                // summed, square-rooted and scaled to percent. For example, if all four harmonics
                // are 20 dB below the fundamental, each ratio is 0.01, the sum is 0.04, the root
                // is 0.2, and THD is 20%.
                result.thd = (float)(100.0 * Math.Sqrt(Math.Pow(10.0, (result.twoX - result.fundamental) / 10.0f) +
                                                  Math.Pow(10.0, (result.threeX - result.fundamental) / 10.0f) +
                                                  Math.Pow(10.0, (result.fourX - result.fundamental) / 10.0f) +
                                                  Math.Pow(10.0, (result.fiveX - result.fundamental) / 10.0f)));
            }
            else
            {
                // For other units, all five values are first converted to display units so the
                // ratio is taken on linear magnitudes.
                var conv = FftCore.GenerateUnitsConversionFunc(Record);
                result.fundamental = conv(result.fundamental);
                result.twoX = conv(result.twoX);
                result.threeX = conv(result.threeX);
                result.fourX = conv(result.fourX);
                result.fiveX = conv(result.fiveX);

                // Root of the sum of the squared harmonic magnitudes. For example, a fundamental
                // of 1.0 with four harmonics of 0.1 gives sqrt(0.04) = 0.2.
                var sumOfSquares = (float)Math.Sqrt(Math.Pow(result.twoX, 2) +
                                                   Math.Pow(result.threeX, 2) +
                                                   Math.Pow(result.fourX, 2) +
                                                   Math.Pow(result.fiveX, 2));

                // With the example above, this gives 20%. A zero fundamental gives infinity, or
                // NaN if the harmonics are also zero, because float division does not throw.
                result.thd = 100f * sumOfSquares / result.fundamental;
            }

            return result;
        }

        /// <summary>
        /// Builds the tonality sheet for one of two standards. It writes the summary and counts,
        /// then a tone table built by the matching DataTable builder. The rows are filled by
        /// TonesInSheetFor1996 or TonesInSheetFor20065, overall tones first and then each history
        /// record's tones. For 1996-2 it also adds the tone-seek and regression rows and a quality
        /// legend beside them.
        /// </summary>
        public void CreateFftTonalitySheet(XLWorkbook wb)
        {
            IXLWorksheet ws = wb.Worksheets.Add(LimitWorksheetNameLength(Resources.GIDS_fftTonality));

            //Set default styles
            ws.Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F2, false);
            ws.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

            ws.Row(1).Style.Font.Bold = true;
            ws.Column(1).Style.Font.Bold = true;
            ws.Column(1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            ws.Column(3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

            int ri = 1;
            int ci = 1;

            //Parameters
            string units = String.Empty;
            float num = 0.0f;
            string label = String.Empty;
            string val = String.Empty;
            string dFmt = String.Empty;
            string standard = String.Empty;

            // Revision of 1996-2 used depends on the record setting. If unknown, use the stored option.
            int reporttonality = Record.MeasProperties.Tonality_1996_2.data;
            if (0 == reporttonality)
            {
                // The option is read from the persistence service with true as its default, so an
                // unset option selects ISO 1996-2.
                reporttonality = Ioc.Default.GetService<IPersistenceManager>().Get("Options", "Std1996RadioBtnSelected", true) ? 1 : 2;
            }
            standard = (1 == reporttonality) ? "ISO 1996-2" : "ISO/PAS 20065";
            label = Resources.GIDS_fftTonality + "  –  " + standard;

            // ri += 1 leaves the first row blank; the heading goes on row 2.
            AddSectionHeadingRow(ws, ri += 1, 1, label, SpartanConstants.SpreadsheetDefaultLastColumn);
            ri++;

            AddFftSumarySection(ws, ref ri, ci, FftExportSheet.Tonality);

            label = Resources.GIDS_fftRecordCount;
            num = Record.FftHistory.Count;
            dFmt = LDCore.GetExcelFormatString(FormatType.Engine, false);
            AddSummaryRow(ws, ri, ci, label, num, null, null, dFmt);
            ri++;

            label = Resources.GIDS_fftOverallCount;
            num = Record.GetFftOverallCount();
            dFmt = LDCore.GetExcelFormatString(FormatType.Engine, false);
            AddSummaryRow(ws, ri, ci, label, num, null, null, dFmt);
            ri++;

            ri++; //Adding another gap

            // The two FFT SMs differ in the 1996-2 revision used for PR calculations(ISO 1996-2 vs. ISO/PAS 20065)
            // Note that reporttonality = 1: ISO 1996-2.
            int tonesColOffset = (1 == reporttonality) ? 0 : 4;

            label = $"{Resources.GIDS_toneData}";
            // The heading is widened by the column offset set just above.
            AddSectionHeadingRow(ws, ri += 1, 1, label, SpartanConstants.SpreadsheetDefaultLastColumn + tonesColOffset);
            ri++;

            // Both start at the tone-seek row. notesRow stays there, while legendRow is moved up
            // for 1996-2 below.
            int legendRow = ri;
            int notesRow = ri;

            // Display ToneSeek for 1996-2. If ISO 20065 this setting is ignored.
            if (1 == reporttonality)
            {
                label = Resources.GIDS_toneSeekDelta;
                num = Record.GetFftToneSeekDelta();
                val = "dB";
                AddSummaryRow(ws, ri, ci, label, num, val);
                ri++;

                label = Resources.GIDS_regressionRange;
                val = string.Format("±{0}", Record.GetFftRegressionRange());
                units = "x Bcrit";
                dFmt = LDCore.GetExcelFormatString(FormatType.F3, false);
                // The regression range is written as text with a "±" prefix, followed by its unit.
                AddSummaryRow(ws, ri, ci, label, val, units, null, dFmt, "", "", "", "", "", "");
                // The legend has 8 lines and is placed to end on the row just above the regression
                // row. For example, with the regression row at 20, legendRow is 12 and notesRow is
                // 19, so rows 12 to 19 take the 8 lines.
                legendRow = ri - QualityIndicatorLegend.Count;
                ri++;
            }

            // Horizontal unit label for the tone and band column headings, chosen by the same rule
            // as the summary section.
            var unitsViewed = Record.UserProperties.FftHorizontalUnits.data == 0 ? "Hz" : "CPM";

            //Table values
            DataTable dt;
            var tType1996 = true;
            if (1 == reporttonality)
            {
                dt = BuildFftTonalityDataTable(unitsViewed);
                tType1996 = true;    
            }
            else
            {
                dt = BuildFftTonality20065DataTable(unitsViewed);
                tType1996 = false;                
            }

            //Add table headings. Has to be done before we create a range below.
            var headingDGData = new List<string[]>() { dt.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToArray() };

            // Headings go one row below the last summary row. The helpers then insert the data
            // starting on the next row.
            ws.Cell(ri += 1, 1).InsertData(headingDGData);

            ws.Row(ri).Style.Font.Bold = true; //bold table heading
            ws.Row(ri).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center; //center table heading
            // Merges the three heading cells over the band start, " - " and band end columns so
            // the critical-band heading spans them.
            ws.Range(ri, CritCol, ri, CritCol + 2).Merge();

            // Overall tones from the record. The helpers reuse this reference for each history
            // record's tones.
            IList<ToneInfo> tones = Record.FftOverall.ToneInfo;
            if (tType1996)
            {
                // Merges columns 9 to 15 on each legend row; with CritCol at 7, the legend written
                // later at column CritCol+2 fills these merged cells.
                for (int i = legendRow; i <= notesRow; i++)
                {
                    ws.Range(i, 9, i, 15).Merge();
                }

                TonesInSheetFor1996(ws, ri, ref label, legendRow, dt, ref tones);
            }
            else
            {
                TonesInSheetFor20065(ws, ri, ref label, legendRow, dt, ref tones);
            }
        }

        /// <summary>
        /// Adds one DataTable row per tone: overall tones first, then each history record's tones
        /// in order. Only the first row of each group carries a label and run time. firstRowIndex
        /// tracks the sheet row each DataTable row will land on, starting one below the heading row
        /// r. In each group, the row with the highest audibility is bolded, and the table is
        /// inserted at the end.
        /// </summary>
        private void TonesInSheetFor20065(IXLWorksheet ws, int r, ref string desc, int legendRow, DataTable dt, ref IList<ToneInfo> tones)
        {
            int firstRowIndex = r;
            bool isFirstRow = true;
            // Starts below any expected audibility so the first tone in the group always becomes
            // the highest.
            float highestAudibility = -100;
            int highestRowIndex = 0;
            // A null overall tone list skips straight to the history records.
            if (tones != null)
            {
                foreach (ToneInfo tone in tones)
                {
                    try
                    {
                        // Empty except on the group's first row, so the label appears once per
                        // group.
                        string measurementTime = string.Empty;
                        {
                            float duration = this.Record.GetFftDuration();
                            if (isFirstRow)
                            {
                                string runtime = TaldeFen.SecondsToFormattedString(duration);
                                desc = Resources.GIDS_overall;
                                // Label and run time are joined by a newline, making a two-line
                                // cell.
                                measurementTime = string.Format("{0}{1}{2}", desc, System.Environment.NewLine, runtime);
                                isFirstRow = false;
                            }
                            DataRow row = dt.NewRow();
                            int col = 0;
                            // Incremented before use, so the first tone maps to sheet row r + 1,
                            // the first row InsertData fills below.
                            firstRowIndex++;
                            row[col++] = measurementTime;
                            // The builder fills the remaining columns; col is passed by ref and
                            // advanced past each one.
                            BuildFftTonality20065DataRecord(tone, row, firstRowIndex, ref col);
                            // Strict comparison, so on a tie the earlier row stays bold.
                            if (tone.Audibility > highestAudibility)
                            {
                                highestAudibility = tone.Audibility;
                                highestRowIndex = firstRowIndex;
                            }
                            dt.Rows.Add(row);
                        }
                    }
                    catch (Exception e)
                    {
                        var exn = Environment.NewLine;
                        // A failing tone is logged to the standard log file and the loop moves on
                        // to the next one.
                        LogFileStd.WriteLog($"Exception Occurred: FftXlsxExport.cs: {System.DateTime.Now}:{exn}{e.Message}:{exn}{e.StackTrace}");
                    }
                }

                // export excel use bold for more audible
                try
                {
                    // Zero means no tone was compared, so no row is bolded. Styling errors are
                    // ignored.
                    if (highestRowIndex > 0)
                        ws.Row(highestRowIndex).Style.Font.Bold = true;
                }
                catch 
                { 
                }
            }

            highestAudibility = -100;
            highestRowIndex = 0;
            int measurement = 0;
            foreach (MeasureFft fft in this.Record.FftHistory)
            {
                tones = fft.ToneInfo;
                isFirstRow = true;
                measurement++;
                // The comparison restarts for each record, so each record with tones gets its own
                // loudest row bolded.
                highestAudibility = -100;
                foreach (ToneInfo tone in tones)
                {
                    try
                    {
                        string mTime = string.Empty;
                        {
                            float duration = fft.Duration;
                            if (isFirstRow)
                            {
                                string runtime = TaldeFen.SecondsToFormattedString(duration);
                                // History groups are labelled with their 1-based record number,
                                // for example "Measurement 3" with the record's own run time on
                                // the next line.
                                desc = $"{Resources.GIDS_measurement} {measurement}";
                                mTime = desc + System.Environment.NewLine + runtime;
                                isFirstRow = false;
                            }
                            DataRow row = dt.NewRow();
                            int col = 0;
                            firstRowIndex++;
                            row[col++] = mTime;
                            BuildFftTonality20065DataRecord(tone, row, firstRowIndex, ref col);
                            if (tone.Audibility > highestAudibility)
                            {
                                highestAudibility = tone.Audibility;
                                highestRowIndex = firstRowIndex;
                            }
                            dt.Rows.Add(row);
                        }
                    }
                    catch (Exception e)
                    {
                        var exn = Environment.NewLine;
                        LogFileStd.WriteLog($"Exception Occurred: FftXlsxExport.cs: {System.DateTime.Now}:{exn}{e.Message}:{exn}{e.StackTrace}");
                    }
                }

                // export excel use bold for more audible
                try
                {
                    if (highestRowIndex > 0)
                        ws.Row(highestRowIndex).Style.Font.Bold = true;
                }
                catch
                { 
                }
            }

            // The data starts directly under the heading row written by CreateFftTonalitySheet.
            int startSheetTableRow = r + 1;
            int startSheetTableColumn = 1;
            // One row beyond the last data row; the column ranges below run to it.
            int lastSheetTableRow = startSheetTableRow + dt.Rows.Count;
            int lastSheetTableColumn = dt.Columns.Count;
            // Rows bolded earlier keep their style when the values are inserted.
            IXLRange dataRngT = ws.Cell(startSheetTableRow, startSheetTableColumn).InsertData(dt);
            dataRngT.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            // Band start right-aligned and band end left-aligned, so the centred " - " column sits
            // between them.
            ws.Range(startSheetTableRow, CritCol, lastSheetTableRow, CritCol).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            ws.Range(startSheetTableRow, CritCol + 2, lastSheetTableRow, CritCol + 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            // Values at or below the invalid marker are shown in light grey.
            ws.AddConditionalFormat().WhenEqualOrLessThan(LDConstants.InvalidVal + 0.00002f).Font.SetFontColor(XLColor.LightGray);
        }

        /// <summary>
        /// Works like TonesInSheetFor20065 with additions. Before each row is built, it recomputes
        /// every tone's quality indicators from the record's window, weighting and the group's
        /// duration. It collects the cells whose indicators failed and colours them after the table
        /// is inserted. It finishes by writing the quality legend at legendRow, beside the summary
        /// rows.
        /// </summary>
        private void TonesInSheetFor1996(IXLWorksheet ws, int r, ref string desc, int legendRow, DataTable dt, ref IList<ToneInfo> tones)
        {
            int firstRowIndex = r;
            bool isFirstRow = true;
            if (tones != null)
            {
                foreach (ToneInfo tone in tones)
                {
                    string measurementTime = string.Empty;
                    {
                        // The overall duration feeds both the quality-indicator update and the
                        // group label.
                        float duration = this.Record.GetFftDuration();

                        // Update QIs for current record.
                        tone.SetQualityIndicators(Record.FftWindow, Record.ObaWeightIndex, duration);

                        if (isFirstRow)
                        {
                            string runtime = TaldeFen.SecondsToFormattedString(duration);
                            desc = Resources.GIDS_overall;
                            measurementTime = string.Format("{0}{1}{2}", desc, System.Environment.NewLine, runtime);
                            isFirstRow = false;
                        }

                        DataRow row = dt.NewRow();
                        int col = 0;
                        firstRowIndex++;
                        row[col++] = measurementTime;

                        // The time indicator is marked only on a group's first row, the one that
                        // shows the label. col is 1 here, which is the sheet column of that label.
                        if ((!tone.GoodTime) && (!string.IsNullOrEmpty(measurementTime)))
                            AddQualityFormat(this.QiTimeFormat, firstRowIndex, col);
                        // The builder may add Btone and Beff cells to their format lists, using
                        // firstRowIndex as the sheet row.
                        BuildFftTonalityDataRecord(tone, row, firstRowIndex, ref col);

                        dt.Rows.Add(row);
                    }
                }
            }

            int measurement = 0;
            foreach (MeasureFft fft in this.Record.FftHistory)
            {
                tones = fft.ToneInfo;
                isFirstRow = true;
                measurement++;
                foreach (ToneInfo tone in tones)
                {
                    string measurementTime = string.Empty;
                    {
                        // Each history record uses its own duration for both the quality
                        // indicators and the run-time label.
                        float duration = fft.Duration;

                        // Update QIs for current record.
                        tone.SetQualityIndicators(Record.FftWindow, Record.ObaWeightIndex, duration);

                        if (isFirstRow)
                        {
                            string runtime = TaldeFen.SecondsToFormattedString(duration);
                            desc = $"{Resources.GIDS_measurement} {measurement}";
                            measurementTime = desc + System.Environment.NewLine + runtime;
                            isFirstRow = false;
                        }
                        DataRow row = dt.NewRow();
                        int col = 0;
                        firstRowIndex++;
                        row[col++] = measurementTime;

                        if ((!tone.GoodTime) && (!string.IsNullOrEmpty(measurementTime)))
                            AddQualityFormat(this.QiTimeFormat, firstRowIndex, col);

                        BuildFftTonalityDataRecord(tone, row, firstRowIndex, ref col);

                        dt.Rows.Add(row);
                    }
                }
            }

            int startSheetTableRow = r + 1;
            int startSheetTableColumn = 1;
            int lastSheetTableRow = startSheetTableRow + dt.Rows.Count;
            int lastSheetTableColumn = dt.Columns.Count;

            // The DataTable rows are inserted below the heading row; the colour lists built above
            // refer to these sheet rows.
            IXLRange dataRngT = ws.Cell(startSheetTableRow, startSheetTableColumn).InsertData(dt);
            // Explicitly not bold, so the data does not pick up bold from row styles set earlier.
            dataRngT.Style.Font.Bold = false;
            dataRngT.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            ws.Range(startSheetTableRow, CritCol, lastSheetTableRow, CritCol).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            ws.Range(startSheetTableRow, CritCol + 2, lastSheetTableRow, CritCol + 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            // The bandwidth-ratio columns get three decimals.
            ws.Range(startSheetTableRow, BtoneCol, lastSheetTableRow, BtoneCol).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F3, false);
            ws.Range(startSheetTableRow, BeffCol, lastSheetTableRow, BeffCol).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F3, false);

            // Format Quality Indictors
            foreach (var curFormat in this.QiTimeFormat)
            {
                // A failed time indicator gets a khaki fill with red text in the label cell.
                ws.Cell(curFormat.RowFirst, curFormat.ColFirst).Style.Fill.SetBackgroundColor(XLColor.Khaki);
                ws.Cell(curFormat.RowFirst, curFormat.ColFirst).Style.Font.SetFontColor(XLColor.Red);
            }
            foreach (var curFormat in this.QiBtoneFormat)
            {
                // Failed bandwidth indicators get a pink fill.
                ws.Cell(curFormat.RowFirst, curFormat.ColFirst).Style.Fill.SetBackgroundColor(XLColor.Pink);
            }
            foreach (var curFormat in this.QiBeffFormat)
            {
                ws.Cell(curFormat.RowFirst, curFormat.ColFirst).Style.Fill.SetBackgroundColor(XLColor.Pink);
            }

            // Format the grey text
            ws.AddConditionalFormat().WhenEqualOrLessThan(LDConstants.InvalidVal + 0.00002f).Font.SetFontColor(XLColor.LightGray);

            // Runs before the legend is written, so the legend text does not widen the table
            // columns.
            ws.Columns().AdjustToContents();

            #region Quality Indicator legend data

            // The legend starts at legendRow and uses columns CritCol+2 to CritCol+8, one row per
            // entry. With CritCol at 7 that is columns 9 to 15, the cells merged by
            // CreateFftTonalitySheet.
            var curRow = legendRow;
            var startCol = CritCol + 2;
            var endRow = legendRow + QualityIndicatorLegend.Count - 1;
            var endCol = startCol + 6;

            for (int curEntry = 0; curEntry < QualityIndicatorLegend.Count; curEntry++)
            {
                ws.Cell(curRow + curEntry, startCol).Value = QualityIndicatorLegend[curEntry];
            }
            // The first legend entry is its title and is bolded; an outside border frames the
            // block.
            ws.Cell(curRow, startCol).Style.Font.Bold = true;
            ws.Range(curRow, startCol, endRow, endCol).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            ws.Range(curRow, startCol, endRow, endCol).Style.Border.SetOutsideBorder(XLBorderStyleValues.Thin);

            #endregion Quality Indicator legend data
        }

        /// <summary>
        /// Writes the FFT settings rows starting at r and leaves r on the next free row. On the
        /// tonality sheet, settings that fail the checks below are shaded apricot: a 20065 record
        /// whose span and line count differ, a window other than Hanning, or a weighting other than
        /// A. Every sheet except the summary also gets the overload rows and the measurement time
        /// section.
        /// </summary>
        private void AddFftSumarySection(IXLWorksheet ws, ref int r, int c, FftExportSheet sheet)
        {
            string val = string.Empty;
            string units = string.Empty;
            var unitsViewed = Record.UserProperties.FftHorizontalUnits.data == 0 ? "Hz" : "CPM";
            var plotUnits = FftCore.GetDisplayUnitsString(Record);
            Func<float, float> ConvFunc = FftCore.GenerateUnitsConversionFunc(Record);
            bool convAudio = Record.SysProperties.XducerEnable.data > 0;

            string label = Resources.GIDS_fftFrequencySpan;
            float num = Record.GetFftFrequencySpan();
            // In CPM the span is the Hz value times 60, so 1000 Hz shows as 60000.
            num = unitsViewed == "CPM" ? num * 60 : num;
            string fmt = LDCore.GetExcelFormatString(FormatType.Engine, false);
            AddSummaryRow(ws, r, c, label, num, unitsViewed, null, fmt);
            r++;

            label = Resources.GIDS_fftLines;
            num = Record.GetFftNumLines();
            AddSummaryRow(ws, r, c, label, num, null, null, fmt);
            r++;

            label = Resources.GIDS_fftResolution;
            num = Record.FftOverall.GetResolution();
            num = unitsViewed == "CPM" ? num * 60 : num;
            // Two decimals for CPM and four for Hz, since a Hz resolution can be a small fraction.
            fmt = unitsViewed == "CPM" ? LDCore.GetExcelFormatString(FormatType.F2, false) : LDCore.GetExcelFormatString(FormatType.F4, false);
            AddSummaryRow(ws, r, c, label, num, unitsViewed, null, fmt);
            // The span, lines and resolution rows (r − 2 to r), columns 2 and 3, are shaded. The
            // span and line count are compared as whole numbers.
            if ((FftExportSheet.Tonality == sheet) && (FftTonalityStandard.Tone20065 == this.Record.FftTonality) && ((int)Record.FftFreqSpan != (int)Record.FftLines))
                ws.Range(r - 2, 2, r, 3).Style.Fill.SetBackgroundColor(XLColor.LightApricot);
            r++;

            label = Resources.GIDS_fftWindow;
            val = Record.FftOverall.GetWindowAsString();
            AddSummaryRow(ws, r, c, label, val);
            if ((FftExportSheet.Tonality == sheet) && (FftWindow.Hanning != this.Record.FftWindow))
                ws.Range(r, 2, r, 3).Style.Fill.SetBackgroundColor(XLColor.LightApricot);
            r++;

            label = Resources.GIDS_fftFrequencyWeighting;
            val = Record.FrequencyWeighting.ToString() + " " + Resources.GIDS_weighting;
            AddSummaryRow(ws, r, c, label, val);
            if ((FftExportSheet.Tonality == sheet) && (RmsWeightId.A != this.Record.FrequencyWeighting))
                ws.Range(r, 2, r, 3).Style.Fill.SetBackgroundColor(XLColor.LightApricot);
            r++;

            label = Resources.GIDS_fftRunMode;
            val = Record.FftOverall.GetRunModeAsString(Record.FftRunMode);
            AddSummaryRow(ws, r, c, label, val);
            r++;

            label = Resources.GIDS_integrationMethod;
            val = Record.FftOverall.GetIntegrationMethodAsString(Record.MeasProperties.FftIntegration.data);
            AddSummaryRow(ws, r, c, label, val);
            r++;

            //integration
            label = (FftRunMode.FFT_HISTORY == Record.FftRunMode) ? Resources.GIDS_fftRecordCount : Resources.GIDS_fftAverageCount;
            // "n/a" stays unless the run mode supplies a value. In the combined modes, a value is
            // given only when history is enabled and the history control is 0.
            val = string.Format("{0}", "n/a");
            if (FftRunMode.FFT_RUNNING == Record.FftRunMode)
            {
                val = Record.MeasProperties.MeasurementCounter.data.ToString();
            }
            else if (FftRunMode.FFT_HISTORY == Record.FftRunMode)
            {
                val = Record.MeasProperties.FftMeasurementCount.data.ToString();
            }
            else if (FftRunMode.FFT_ALL == Record.FftRunMode ||
                    FftRunMode.FFT_ALLC == Record.FftRunMode ||
                    FftRunMode.FFT_ALLP == Record.FftRunMode)
            {
                if (Record.MeasProperties.MeasurementHistoryEnable.data > 0 && Record.MeasProperties.FftHistoryControl.data == 0)
                {
                    val = Record.MeasProperties.MeasurementCounter.data.ToString();
                }
            }

            // Set unavailable values to grey
            if (val == string.Format("{0}", "n/a"))
            {
                ws.Cell(r, 2).DataType = XLDataType.Text;
                ws.Cell(r, 2).Style.Font.SetFontColor(XLColor.DarkGray);
            }
            AddSummaryRow(ws, r, c, label, val);

            r++;

            // FFT Run time
            label = Resources.GIDS_fftTime;
            // History mode uses the run timer. The combined modes use the interval time when
            // history is enabled and the history control is positive.
            val = string.Format("{0}", "n/a");
            if (FftRunMode.FFT_HISTORY == Record.FftRunMode)
            {
                val = this.Record.MeasProperties.RunTimer.data.ToString();
            }
            else if (FftRunMode.FFT_ALL == Record.FftRunMode ||
                    FftRunMode.FFT_ALLC == Record.FftRunMode ||
                    FftRunMode.FFT_ALLP == Record.FftRunMode)
            {
                if (Record.MeasProperties.MeasurementHistoryEnable.data > 0 && Record.MeasProperties.FftHistoryControl.data > 0)
                {
                    val = this.Record.MeasProperties.IntervalTime.data.ToString();
                }
            }

            // Set unavailable values to grey
            if (val == string.Format("{0}", "n/a"))
            {
                ws.Cell(r, 2).DataType = XLDataType.Text;
                ws.Cell(r, 2).Style.Font.SetFontColor(XLColor.DarkGray);
            }
            else
            {
                // Convert the value in seconds to a time span string
                val = new TimeSpan(Convert.ToInt64(val) * 10000L * 1000).ToString();
            }
            AddSummaryRow(ws, r, c, label, val);

            r++;

            label = Resources.GIDS_measurementHistory;
            // Shows on or off depending on whether the history flag is positive.
            val = Record.MeasHistEnabled > 0 ? Resources.GIDS_on : Resources.GIDS_off;
            AddSummaryRow(ws, r, c, label, val);
            r++;

            label = Resources.GIDS_fftRange;
            // For a noise probe, Low maps to the "high" resource and any other range to "normal".
            // For other meters, Low maps to "normal" and any other range to the GIDS_BAT_LOW
            // resource.
            if (Record.MeterType == MeterType.noiseprobe)
            {
                val = Record.ObaRange == ObaRange.Low ? Resources.GIDS_high : Resources.GIDS_normal;
            }
            else
            {
                val = Record.ObaRange == ObaRange.Low ? Resources.GIDS_normal : Resources.GIDS_BAT_LOW;
            }
            AddSummaryRow(ws, r, c, label, val);
            r++;

            label = Resources.GIDS_gain;
            // Shown as 0 dB when SlmGain is 0, and 20 dB for any other value.
            num = Record.SlmGain == 0 ? 0f : 20f;
            units = "dB";
            fmt = LDCore.GetExcelFormatString(FormatType.Engine, false);
            AddSummaryRow(ws, r, c, label, num, units, null, fmt);
            r++;

            if (sheet != FftExportSheet.Summary)
            {
                r++;
                label = Resources.GIDS_fftOverload;
                num = convAudio ? ConvFunc(Record.NFOverload) : SlmConvert.ToDecibels(Record.NFOverload, true);
                // A fixed 33 is subtracted unless the range is Low.
                num -= Record.ObaRange == ObaRange.Low ? 0f : 33f;
                units = FftCore.GetDisplayUnitsString(Record, -1, 0);
                AddSummaryRow(ws, r, c, label, num, units);
                r++;

                label = Resources.GIDS_numFftOverloads;
                num = Record.OverLoads.count;
                // Uses the Engine format set for the gain row.
                AddSummaryRow(ws, r, c, label, num, null, null, fmt);
                r++;

                label = Resources.GIDS_fftOverloadsDuration;
                num = Record.OverLoads.duration;
                units = "s";
                AddSummaryRow(ws, r, c, label, num, units);
                r++;
                r++;
                // AddMeasurementTimeSection moves r past its rows; one more row is left blank
                // after it.
                AddMeasurementTimeSection(ws, ref r, c);
                r++;
            }
        }

        /// <summary>
        /// Builds the spectra table with one row per frequency bin and three columns: frequency
        /// (double), average level and max level. Levels are read in dB and converted to display
        /// units when a transducer is enabled. While building, it records each spectrum's peak bin
        /// in ThdFundamental and adds a grey-out entry for each row below 3 Hz.
        /// </summary>
        private DataTable BuildFftOverallSpectraDataTable()
        {
            string plotVUnits = FftCore.GetDisplayUnitsString(Record);
            Func<float, float> ConvFunc = FftCore.GenerateUnitsConversionFunc(Record);
            bool convAudio = Record.SysProperties.XducerEnable.data > 0;

            DataTable dt = new DataTable();
            string colHeading = Record.UserProperties.FftHorizontalUnits.data == 0 ? "Hz" : "CPM";
            string strHeading = Resources.GIDS_frequency + " (" + colHeading + ")";
            dt.Columns.Add(strHeading, typeof(double));
            int weightIdx = (int)Record.ObaWeightIndex;
            int detectorOptionIndex = -1;
            string suffix;

            if (Record.SysProperties.XducerEnable.data == 0)
            {
                suffix = "avg";
                strHeading = string.Format(SlmLegacy.MakeLWeightDetectorString(weightIdx, detectorOptionIndex, suffix) + " (" + plotVUnits + ")");
                dt.Columns.Add(strHeading, typeof(float));

                suffix = "max";
                strHeading = string.Format(SlmLegacy.MakeLWeightDetectorString(weightIdx, detectorOptionIndex, suffix) + " (" + plotVUnits + ")");
                dt.Columns.Add(strHeading, typeof(float));
            }
            else
            {
                strHeading = string.Format("Lrms" + " (" + plotVUnits + ")");
                dt.Columns.Add(strHeading, typeof(float));

                strHeading = string.Format("Lmax" + " (" + plotVUnits + ")");
                dt.Columns.Add(strHeading, typeof(float));
            }

            double resolution = Record.GetFftResolution();
            VsqConvert convert = VsqConvert.VsqAsdB;
            // 60 turns Hz into cycles per minute; 1 leaves Hz.
            int formatScalar = (Record.UserProperties.FftHorizontalUnits.data == 1) ? 60 : 1;
            // Starting at float.MinValue means the first bin always becomes the running peak.
            float maxAWeighted = float.MinValue;
            float maxAWeightedFreq = 0;
            int maxAWeightedIndex = 0;
            float maxZWeighted = float.MinValue;
            float maxZWeightedFreq = 0;
            int maxZWeightedIndex = 0;
            for (int l = 0; l < this.Record.GetFftArraySize(); l++)
            {
                DataRow row = dt.NewRow();
                int col = 0;
                // The frequency is computed in float and then widened to double.
                double freq = (float)(l * resolution);
                float leq = Record.GetFftData(FftLevel.Avg, l, convert);
                float lmax = Record.GetFftData(FftLevel.Max, l, convert);
                if (convAudio)
                {
                    leq = ConvFunc(leq);
                    lmax = ConvFunc(lmax);
                }

                // Strict comparison, so if several bins share the peak value the lowest bin wins.
                if (leq > maxAWeighted)
                {
                    maxAWeighted = leq;
                    maxAWeightedFreq = (float)(freq * formatScalar);
                    maxAWeightedIndex = l;
                }

                if (lmax > maxZWeighted)
                {
                    maxZWeighted = lmax;
                    maxZWeightedFreq = (float)(freq * formatScalar);
                    maxZWeightedIndex = l;
                }

                {
                    row[col++] = freq * formatScalar;
                    row[col++] = leq;
                    row[col++] = lmax;
                    dt.Rows.Add(row);
                    // The test uses Hz before CPM scaling. RowFirst is the 1-based table row,
                    // because Count is read after the row is added. For example, with a resolution
                    // of 1.25 Hz, bins 0, 1 and 2 (0, 1.25 and 2.5 Hz) are flagged and bin 3 (3.75
                    // Hz) is not.
                    if (freq < 3)
                    {
                        LDConditionalFormat curFormat = new LDConditionalFormat();
                        curFormat.RowFirst = dt.Rows.Count;
                        curFormat.RowLast = dt.Rows.Count;
                        curFormat.ColFirst = 2;
                        curFormat.ColLast = 3;
                        FftLowFreqFormat.Add(curFormat);
                    }
                }
            }

            // Stored for CalculateAndInsertTHD as average peak frequency and index, then max peak
            // frequency and index; the frequencies are in the displayed unit.
            ThdFundamental = (maxAWeightedFreq, maxAWeightedIndex, maxZWeightedFreq, maxZWeightedIndex);
            return dt;
        }


        /// <summary>
        /// Defines the history table's columns in the order WriteFftRowViaSAX writes cells. There
        /// are seven statistic columns and a level column. Next comes a column headed with the
        /// frequency unit, which in each data row holds the empty spacer. The last columns hold one
        /// bin each, headed by that bin's frequency. No rows are added. The out values are 1-based
        /// column numbers: ovldCol is 5 (overload count) and cntCol is 7 (FFTs in the average).
        /// </summary>
        private DataTable BuildFftHistoryDataTable(FftLevel level, out int ovldCol, out int cntCol)
        {
            string plotVUnits = FftCore.GetDisplayUnitsString(Record);

            DataTable dt = new DataTable();
            string strHeading;
            strHeading = Resources.GIDS_recordNum;
            dt.Columns.Add(strHeading, typeof(int));
            strHeading = Resources.GIDS_date;
            dt.Columns.Add(strHeading, typeof(DateTime));
            strHeading = Resources.GIDS_time;
            dt.Columns.Add(strHeading, typeof(DateTime));
            strHeading = Resources.GIDS_runDuration;
            dt.Columns.Add(strHeading, typeof(DateTime));
            strHeading = Resources.GIDS_numOverloads;
            dt.Columns.Add(strHeading, typeof(int));
            ovldCol = dt.Columns.Count;
            strHeading = Resources.GIDS_overloadsDuration;
            dt.Columns.Add(strHeading, typeof(TimeSpan));
            strHeading = Resources.GIDS_numFftsInAvg;
            dt.Columns.Add(strHeading, typeof(int));
            cntCol = dt.Columns.Count;
            int weightIdx = (int)Record.ObaWeightIndex;
            int detectorOptionIndex = -1;
            string suffix;
            if (Record.SysProperties.XducerEnable.data > 0)
            {
                // TRMS
                suffix = "Lrms";
            }
            else
            {
                suffix = "eq";
                if (FftLevel.Max == level)
                {
                    suffix = "pk (max)";
                }

                suffix = SlmLegacy.MakeLWeightDetectorString(weightIdx, detectorOptionIndex, suffix);
            }

            // The level heading shows display units with a transducer and "dB" without one,
            // matching what levelOf writes.
            string eqUnits = (Record.SysProperties.XducerEnable.data > 0) ? plotVUnits : "dB";

            strHeading = string.Format(suffix + " (" + eqUnits + ")");
            dt.Columns.Add(strHeading, typeof(float));

            string horizUnits = Record.UserProperties.FftHorizontalUnits.data == 0 ? "Hz" : "CPM";
            strHeading = Resources.GIDS_frequency + " (" + horizUnits + ")";
            // This column holds the empty spacer cell in each data row; its heading labels the
            // frequency headings that follow.
            dt.Columns.Add(strHeading, typeof(string));

            double resolution = Record.GetFftResolution();
            // For CPM, the resolution is scaled before the bin headings are formatted.
            resolution = Record.UserProperties.FftHorizontalUnits.data == 0 ? resolution : resolution * 60;

            UInt32 freqBins = this.Record.GetFftArraySize();
            for (int i = 0; (i < freqBins); i++)
            {
                double f = (i) * resolution;
                // Headings use three decimals for Hz and one for CPM. For example, bin 4 at 1.25
                // Hz gives "5.000", and bin 4 at 75 CPM gives "300.0".
                strHeading = Record.UserProperties.FftHorizontalUnits.data == 0 ? f.ToString(@"F3") : f.ToString(@"F1");
                dt.Columns.Add(strHeading, typeof(float));

                // Here f is in the displayed unit. ColFirst and ColLast are the 1-based position
                // of the column just added; no row is set.
                if (f < 3)
                {
                    LDConditionalFormat curFormat = new LDConditionalFormat();
                    curFormat.ColFirst = dt.Columns.Count;
                    curFormat.ColLast = dt.Columns.Count;
                    FftLowFreqFormat.Add(curFormat);
                }
            }
            return dt;
        }

        private void BuildFftHistoryDataRecord(MeasureFft fft, DataRow row, ref int col, FftLevel level)
        {
            Func<float, float> ConvFunc = FftCore.GenerateUnitsConversionFunc(Record);

            DateTime date = LDConstants.Epoch.AddSeconds(fft.StartTimeSeconds);

            row[col++] = date;
            row[col++] = date;
            row[col++] = TimeSpan.FromSeconds(fft.Duration);
            row[col++] = fft.OverloadCount;
            row[col++] = TimeSpan.FromSeconds(fft.OverloadDuration);
            row[col++] = fft.FftCount;

            VsqConvert convert = VsqConvert.VsqAsdB;
            float value = (FftLevel.Avg == level) ? fft.GetLeq(convert) : fft.GetLpeak(convert);
            value = Record.SysProperties.XducerEnable.data > 0 ? ConvFunc(value) : value;
            row[col++] = value;

            row[col++] = string.Empty; //space between statistics and spectrum

            UInt32 freqBins = this.Record.GetFftArraySize();
            for (int i = 0; i < freqBins; i++)
            {
                value = fft.GetData(level, i, convert);
                row[col++] = value;
            }
        }

        /// <summary>
        /// Defines the ISO 1996-2 tone table: 13 columns that BuildFftTonalityDataRecord fills in
        /// the same order after the label column. It sets CritCol, BtoneCol and BeffCol from
        /// Columns.Count right after adding each of those columns, giving 7, 11 and 12.
        /// </summary>
        private DataTable BuildFftTonalityDataTable(string horizontalUnits)
        {
            DataTable dt = new DataTable();

            string strHeading;
            strHeading = Resources.GIDS_measurement;
            dt.Columns.Add(strHeading, typeof(string));

            strHeading = Resources.GIDS_tone + " (" + horizontalUnits + ")";
            dt.Columns.Add(strHeading, typeof(float));
            strHeading = "Lpt (dB)";
            dt.Columns.Add(strHeading, typeof(float));
            strHeading = "Lpn (dB)";
            dt.Columns.Add(strHeading, typeof(float));
            strHeading = "Lta (dB)";
            dt.Columns.Add(strHeading, typeof(float));
            strHeading = "Kt (dB)";
            dt.Columns.Add(strHeading, typeof(float));
            strHeading = Resources.GIDS_criticalBand + " (" + horizontalUnits + ")";
            dt.Columns.Add(strHeading, typeof(float));
            CritCol = dt.Columns.Count;
            // The two blank-headed columns hold the " - " separator and the band end. They sit
            // under the critical-band heading that CreateFftTonalitySheet merges over three cells.
            strHeading = "";
            dt.Columns.Add(strHeading, typeof(string));
            strHeading = "";
            dt.Columns.Add(strHeading, typeof(float));
            strHeading = "Bcrit (" + horizontalUnits + ")";
            dt.Columns.Add(strHeading, typeof(float));
            strHeading = "Btone/Bcrit (%)";
            dt.Columns.Add(strHeading, typeof(float));
            BtoneCol = dt.Columns.Count;
            strHeading = "Beff/Bcrit (E)";
            dt.Columns.Add(strHeading, typeof(float));
            BeffCol = dt.Columns.Count;
            strHeading = Resources.GIDS_quality;
            dt.Columns.Add(strHeading, typeof(string));

            return dt;
        }

        /// <summary>
        /// Defines the ISO/PAS 20065 tone table: 11 columns that BuildFftTonality20065DataRecord
        /// fills after the label column. CritCol is 7, as in the 1996-2 table. BtoneCol is set to
        /// the Consolidated column, 11, and BeffCol is left unchanged.
        /// </summary>
        private DataTable BuildFftTonality20065DataTable(string horizontalUnits)
        {
            DataTable dt = new DataTable();
            string strHeading;
            strHeading = Resources.GIDS_measurement;
            dt.Columns.Add(strHeading, typeof(string));

            strHeading = Resources.GIDS_tone + " (" + horizontalUnits + ")";
            dt.Columns.Add(strHeading, typeof(float));
            strHeading = "ΔL (dB)";
            dt.Columns.Add(strHeading, typeof(float));
            strHeading = "Ls (dB)";
            dt.Columns.Add(strHeading, typeof(float));
            strHeading = "LT (dB)";
            dt.Columns.Add(strHeading, typeof(float));
            strHeading = "LG (dB)";
            dt.Columns.Add(strHeading, typeof(float));
            strHeading = Resources.GIDS_criticalBand + " (" + horizontalUnits + ")";
            dt.Columns.Add(strHeading, typeof(float));
            CritCol = dt.Columns.Count;
            strHeading = "";
            dt.Columns.Add(strHeading, typeof(string));
            strHeading = "";
            dt.Columns.Add(strHeading, typeof(float));
            strHeading = Resources.GIDS_Uncertainty + " (dB)";
            dt.Columns.Add(strHeading, typeof(float));
            strHeading = Resources.GIDS_Consolidated;
            dt.Columns.Add(strHeading, typeof(string));
            BtoneCol = dt.Columns.Count;

            return dt;
        }

        /// <summary>
        /// Fills the 12 columns after the label for one tone. col is passed by ref and advanced by
        /// each write. After a write, col equals the 1-based sheet column of the value just
        /// written, which is the column AddQualityFormat records. cr is the sheet row used for the
        /// colour entries.
        /// </summary>
        private void BuildFftTonalityDataRecord(ToneInfo tone, DataRow row, int cr, ref int col)
        {
            row[col++] = tone.ToneFreq;
            row[col++] = tone.ToneLevel;

            float lpn = tone.MaskingNoise;
            // When the regression fails but both bandwidth checks pass, Lpn, Lta and Kt are
            // replaced by the invalid marker so the sheet's conditional format greys them. The
            // same condition adds "R" to the quality text.
            if (!tone.GoodRegLine && tone.GoodToneBw && tone.GoodBEffBw)
            {
                lpn = LDConstants.InvalidVal;
            }
            row[col++] = lpn;

            float ta = tone.Audibility;
            if (!tone.GoodRegLine && tone.GoodToneBw && tone.GoodBEffBw)
            {
                ta = LDConstants.InvalidVal;
            }
            row[col++] = ta;

            float kt = tone.Adjustment;
            if (!tone.GoodRegLine && tone.GoodToneBw && tone.GoodBEffBw)
            {
                kt = LDConstants.InvalidVal;
            }
            row[col++] = kt;

            // Band start and end are stored as line numbers and converted to frequencies for
            // display.
            float val = Record.GetFrequencyFromLine((int)tone.CritBandStart);
            row[col++] = val;
            row[col++] = " - ";

            val = Record.GetFrequencyFromLine((int)tone.CritBandEnd);
            row[col++] = val;

            row[col++] = tone.CriticalBw;

            val = 0;
            if (tone.CriticalBw > 0)
            {
                // Tone bandwidth as a percentage of the critical bandwidth. For example, 5 against
                // 100 gives 5%. A critical bandwidth of zero or less writes 0.
                val = (tone.Bw3dB / tone.CriticalBw) * (100f);
            }
            row[col++] = val;
            // col is now BtoneCol (11), so the pink fill lands on this value.
            if (!tone.GoodToneBw)
                AddQualityFormat(this.QiBtoneFormat, cr, col);

            val = 0;
            if (tone.CriticalBw > 0)
            {
                // Same ratio for the effective bandwidth. For example, 12 against 100 gives 12.
                val = tone.BwEff / tone.CriticalBw * 100f;
            }
            row[col++] = val;
            if (!tone.GoodBEffBw)
                AddQualityFormat(this.QiBeffFormat, cr, col);

            StringBuilder qi = new StringBuilder();

            // One letter per failed check, matching the legend entries. The weighting check writes
            // the weighting name itself, such as "C" or "Z", which the legend also lists.
            if (!tone.AllGood)
            {
                if (!tone.GoodToneBw) qi.Append("% ");
                if (!tone.GoodBEffBw) qi.Append("E ");
                if (!tone.GoodRegLine && tone.GoodToneBw && tone.GoodBEffBw) qi.Append("R ");
                if (!tone.GoodWeight) qi.AppendFormat("{0} ", this.Record.ObaWeightIndex.ToString());
                if (!tone.GoodWindow) qi.Append("W ");
                if (!tone.GoodTime) qi.Append("T ");
            }

            row[col++] = qi.ToString();
        }

        /// <summary>
        /// Fills the 10 columns after the label for one 20065 tone: frequency, audibility, masking
        /// noise, tone level, band level, band start, " - ", band end, uncertainty and the
        /// consolidated flag. Values are written as the tone stores them.
        /// </summary>
        private void BuildFftTonality20065DataRecord(ToneInfo tone, DataRow row, int cr, ref int col)
        {
            row[col++] = tone.ToneFreq;

            float val = tone.Audibility;
            row[col++] = val;

            val = tone.MaskingNoise;
            row[col++] = val;

            row[col++] = tone.ToneLevel;

            val = tone.LevelCB;
            row[col++] = val;

            val = tone.CritBandStart;
            row[col++] = val;
            row[col++] = " - ";

            val = tone.CritBandEnd;
            row[col++] = val;
            
            row[col++] = tone.Uncertainty;
            
            // A positive consolidated count writes the localized "yes"; otherwise the cell is left
            // blank.
            row[col++] = tone.Consolidated > 0 ? Resources.GIDS_YES : "";
        }
        
        /// <summary>
        /// Records a single cell; RowFirst/RowLast and ColFirst/ColLast are equal. The callers read
        /// only RowFirst and ColFirst when colouring.
        /// </summary>
        private void AddQualityFormat(IList<LDConditionalFormat> qiFormat, int cr, int col)
        {
            LDConditionalFormat curFormat = new LDConditionalFormat();
            curFormat.RowFirst = cr;
            curFormat.RowLast = cr;
            curFormat.ColFirst = col;
            curFormat.ColLast = col;
            qiFormat.Add(curFormat);
        }

        /// <summary>
        /// Eight legend lines: a title, then one line per quality letter used in
        /// BuildFftTonalityDataRecord. Count places the legend and sets its height. As a static
        /// initializer it runs once, so the resource text is read in the UI culture in effect at
        /// that time.
        /// </summary>
        public static IList<string> QualityIndicatorLegend = new List<string>()
        {
            Resources.GIDS_qualityIndicatorLegend,
            ("% = " + Resources.GIDS_toneBwGrtrThanCritBw),
            ("E = " + Resources.GIDS_effBwGrtrThanCritBw),
            ("R = " + Resources.GIDS_insuffRegressionData),
            ("C = " + Resources.GIDS_usingCWeightingRecA),
            ("Z = " + Resources.GIDS_usingZWeightingRecA),
            ("W = " + Resources.GIDS_windowNotHanning),
            ("T = " + Resources.GIDS_runtimeLessThan60s)
        };

        /// <summary>
        /// Returns the exponent format; the converter argument does not change the result.
        /// </summary>
        private static string GetFormatBasedOnLeq(Func<float, float> ConvFunc)
        {
            return LDCore.GetExcelFormatString(FormatType.EXP, false);
        }
    }
}
