using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;

using ClosedXML.Excel;                                  // high level wrapper over Open XML
using DocumentFormat.OpenXml;                           // main base for Open XML SDK
using DocumentFormat.OpenXml.Office2013.Excel;          // Excel 2013
using DocumentFormat.OpenXml.Packaging;                 // used to create/read xlsx files
using Spreadsheet = DocumentFormat.OpenXml.Spreadsheet; // explicit qualification for backwards compatibility prior to .NET 4.0
using BrireTo.SDK.PrileNix.Interface;
using BrireTo.SDK.LorvaDex.Core;    // CellReference type
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;


namespace BrireTo.SDK.PrileNix.Base
{
    /// <summary>
    /// This component is used to export LD Record and meter data to Excel (XLSX) files.  Data
    /// are organized on worksheet tabs and exported using the Open XML SDK.
    /// </summary>
    /// <remarks>
    /// The base class provides workbook creation, row formatting helpers (section headings, summary rows
    /// with text, numeric, date and duration values) and post-processing of saved workbooks
    /// (conditional formatting decimal separators and frozen panes).  Derived classes create the
    /// workbook contents.
    /// </remarks>
    public abstract class XlsxExportBase : IXlsxExport, IDisposable
    {
        #region Private Fields

        private ILDRecord _record = null;
        private bool _isDisposed = false;

        /// <summary>
        /// This is the default last column for headings passed as lc by derived classes. It is not
        /// used within this class.
        /// </summary>
        public readonly int DefaultLastColumn = 7;

        #endregion

        #region Public Methods
        /// <summary>
        /// Add base class properties to the workbook. Not implemented here.
        /// </summary>
        /// <param name="rec">LD record</param>
        /// <param name="saxLock">Thread lock to block XML generation if necessary</param>
        /// <returns>Full filename of processed XLSX workbook</returns>
        public abstract string CreateWorkbook(ILDRecord rec, Object saxLock = null);

        /// <summary>
        /// Create and populate the meter/calibration summary tab. Not implemented here.
        /// </summary>
        /// <param name="rec">Records to be processed</param>
        /// <param name="wb">Workbook on which to append summary tab</param>
        public abstract void CreateSummaryExport(ILDRecord rec, XLWorkbook wb);

        /// <summary>
        /// Raised for each progress event that occurs during the workbook assembly process.
        /// </summary>
        /// <remarks>
        /// This event is extremely useful for reporting the progress on long lasting (>1 second) events, while
        /// providing visual feedback that the process is not hung.
        /// </remarks>
        public virtual event EventHandler<ProgressEventArgs> OnExportProgress;
        
        // Raise an event to inform host application of pending export progress.
        protected virtual void RaiseExportProgressEvent(String msg = null, int percent = 0, int count = 0, int total = 0)
        {
            // Subscribers are invoked on the calling thread. With no subscriber, nothing is
            // raised.
            OnExportProgress?.Invoke(this, new ProgressEventArgs(msg, percent, count, total));
        }

        /// <summary>
        /// A base implementation of the interface function so that derived classes
        /// may use this base function and then do remaining work.
        /// </summary>
        /// <param name="fileName">Filename to be created on disk</param>
        /// <returns>Newly created excel spreadsheet (empty of workbooks)</returns>
        public virtual SpreadsheetDocument CreateEmptyWorkbook(ref String fileName)
        {
            SpreadsheetDocument ssDoc = null;

            try // while creating empty workbook
            {
                // Process the file name (ensuring validity)
                if (String.IsNullOrEmpty(fileName))
                {
                    // A null or empty name is replaced by a temp file name ending in ".xlsx".
                    // Because fileName is passed by ref, the caller receives the generated name.
                    fileName = LDCore.GetTempFileName(".xlsx");
                }

                // https://msdn.microsoft.com/en-us/library/documentformat.openxml.packaging.spreadsheetdocument.create.aspx
                ssDoc = SpreadsheetDocument.Create(fileName, SpreadsheetDocumentType.Workbook, false);
                ssDoc.AddWorkbookPart();
                ssDoc.WorkbookPart.Workbook = new DocumentFormat.OpenXml.Spreadsheet.Workbook();
                // The workbook root is saved before the other parts are added. Sheets is assigned
                // and saved again afterwards, so the workbook part holds an empty Sheets
                // collection.
                ssDoc.WorkbookPart.Workbook.Save();

                // An empty shared string table and an empty stylesheet are created up front. Later
                // code can then append strings and styles without checking whether these parts
                // exist.
                SharedStringTablePart shareStringPart = ssDoc.WorkbookPart.AddNewPart<SharedStringTablePart>();
                shareStringPart.SharedStringTable = new DocumentFormat.OpenXml.Spreadsheet.SharedStringTable();
                shareStringPart.SharedStringTable.Save();

                ssDoc.WorkbookPart.Workbook.Sheets = new DocumentFormat.OpenXml.Spreadsheet.Sheets();
                ssDoc.WorkbookPart.Workbook.Save();

                WorkbookStylesPart styleStringPart = ssDoc.WorkbookPart.AddNewPart<WorkbookStylesPart>();
                styleStringPart.Stylesheet = new DocumentFormat.OpenXml.Spreadsheet.Stylesheet();
                styleStringPart.Stylesheet.Save();
            }
            catch (Exception exception)
            {
                string message = exception.Message;
                throw;
            }

            // The caller owns the returned document and must save and dispose of it.
            return ssDoc;
        }

        /// <summary>
        /// Hook for derived classes to add custom styles to the workbook.  Does nothing here.
        /// </summary>
        /// <param name="wb">Workbook to which the styles are added</param>
        public virtual void AddCustomStyles(SpreadsheetDocument wb) { }
        #endregion

        #region - 3251 Custom Excel (XLSX) Export using bulk XML Stream data (SAX) API -

        /// <summary>
        /// Create the time history export tab.  Not implemented here.
        /// </summary>
        /// <param name="rec">Record to be exported</param>
        /// <param name="wb">Workbook on which to append the tab</param>
        /// <param name="tab">Tab type to be generated</param>
        /// <returns>Data table to which rows are later appended (null here)</returns>
        public virtual DataTable CreateTimeHistoryExport(ILDRecord rec, XLWorkbook wb, ExportTab tab = ExportTab.Default) { return null; }

        /// <summary>
        /// Write time history data to the workbook using the SAX API.  Not implemented here.
        /// </summary>
        /// <param name="record">Record to be exported</param>
        /// <param name="dt">Time history data</param>
        /// <param name="filename">Workbook file name</param>
        public virtual void WriteTimeHistoryViaSax(ILDRecord record, DataTable dt, string filename) {}
        #endregion

        #region - Row Formatting Helper Methods -
        /// <summary>
        /// Append a blue row (header) with white text to the worksheet
        /// </summary>
        /// <param name="ws">Update sheet to which format is applied</param>
        /// <param name="r">row index (Excel rows start at 1)</param>
        /// <param name="fc">first column</param>
        /// <param name="desc">value string (not the cell reference) to be applied to cell</param>
        /// <param name="lc">(optional) last column of the formatted range (defaults to 0, which applies no formatting)
        /// </param>
        public virtual void AddSectionHeadingRow(IXLWorksheet ws, int r, int fc, string desc, int lc = 0)
        {
            // With lc of 0 or less, only the text is written and no fill or font is applied. lc is
            // an inclusive last column and is expected to be no less than fc.
            if (lc > 0)
            {
                IXLRange range = ws.Range(r, fc, r, lc);
                range.Cells().Style.Fill.SetBackgroundColor(XLColor.FromArgb(255, 41, 70, 127));
                range.Cells().Style.Font.SetFontColor(XLColor.GhostWhite);
                // Heading text is explicitly set to non-bold, so a bold style left on the range
                // from an earlier write is cleared.
                range.Cells().Style.Font.SetBold(false);
            }
            
            // The text always lands in column fc only. It is written after the styling, so the
            // styling covers cell fc as well.
            ws.Cell(r, fc).SetValue<string>(desc);
        }

        /// <summary>
        /// Append a light blue row (subheader) with bold dark blue text to the worksheet
        /// </summary>
        /// <param name="ws">Update sheet to which format is applied</param>
        /// <param name="r">row index (Excel rows start at 1)</param>
        /// <param name="fc">first column</param>
        /// <param name="desc">value string (not the cell reference) to be applied to cell</param>
        /// <param name="lc">(optional) last column of the formatted range (defaults to 0, which applies no formatting)
        /// </param>
        public virtual void AddSubSectionHeadingRow(IXLWorksheet ws, int r, int fc, string desc, int lc = 0)
        {
            // This uses the same rule as the section heading: lc of 0 or less writes the text
            // without any fill or font change.
            if (lc > 0)
            {
                IXLRange range = ws.Range(r, fc, r, lc);
                range.Cells().Style.Fill.SetBackgroundColor(XLColor.FromArgb(255, 189, 210, 229));
                range.Cells().Style.Font.SetFontColor(XLColor.FromArgb(255, 41, 70, 127));
                range.Cells().Style.Font.SetBold(true);
            }

            ws.Cell(r, fc).SetValue<string>(desc);
        }

        /// <summary>
        /// Append user value, units and notes in consecutive columns.  Text columns are written as text;
        /// the value is written as a number with an optional number format.
        /// </summary>
        /// <param name="ws">worksheet to be updated</param>
        /// <param name="r">row to be update (e.g., 6).  Note that Excel typically starts at row: 1</param>
        /// <param name="c">first column to be updated (e.g. 1) Note that Excel first column is typically referenced as 'A'</param>
        /// <param name="desc">Description of metric or unit.  Corresponds to column c.</param>
        /// <param name="val">Optional argument for a metric to be written.  Corresponds to column c + 1.</param>
        /// <param name="units">Optional argument for measured metric.  Corresponds to column c + 2.</param>
        /// <param name="note">Additional optional user notes column.  Corresponds to column c + 3.</param>
        /// <param name="cellFormat">Optional number format of the value</param>
        public virtual void AddSummaryRow(IXLWorksheet ws, int r, int c, string desc = null, float? val = null, string units = null, string note = null, string cellFormat = null)
        {
            if (!String.IsNullOrEmpty(desc))
            {
                // Format "@" and built-in number format id 49 both mark the cell as text. Setting
                // the data type to Text afterwards keeps labels such as "1E3" or leading-zero
                // strings from being read as numbers.
                ws.Cell(r, c).Style.NumberFormat.SetFormat("@");
                ws.Cell(r, c).Style.NumberFormat.SetNumberFormatId(49);
                ws.Cell(r, c).SetValue<string>(desc).SetDataType(XLDataType.Text);
            }

            // The column advances even when desc is empty, so each value always sits at a fixed
            // offset from c: value at c + 1, units at c + 2, note at c + 3.
            c++;
            if (val.HasValue)
            {
                // A null val leaves the cell untouched, not blanked, so earlier content in that
                // cell survives.
                ws.Cell(r, c).SetValue<float?>(val);
                if (!String.IsNullOrEmpty(cellFormat))
                {
                    // The custom format is applied only when a value was written. cellFormat is
                    // ignored if val is null.
                    ws.Cell(r, c).Style.NumberFormat.Format = cellFormat;
                }
            }

            c++;
            if (!String.IsNullOrEmpty(units))
            {
                ws.Cell(r, c).Style.NumberFormat.SetFormat("@");
                ws.Cell(r, c).Style.NumberFormat.SetNumberFormatId(49);
                ws.Cell(r, c).SetValue<string>(units).SetDataType(XLDataType.Text);
            }

            c++;
            if (!String.IsNullOrEmpty(note))
            {
                ws.Cell(r, c).Style.NumberFormat.SetFormat("@");
                ws.Cell(r, c).Style.NumberFormat.SetNumberFormatId(49);
                ws.Cell(r, c).SetValue<string>(note).SetDataType(XLDataType.Text);
            }
        }       // end AddSummaryRow - float value

        /// <summary>
        /// Append user value, units and a date/time in consecutive columns.  Assumes a floating point value for the number formatting.
        /// </summary>
        /// <param name="ws">worksheet to be updated</param>
        /// <param name="r">row to be update (e.g., 6).  Note that Excel typically starts at row: 1</param>
        /// <param name="c">first column to be updated (e.g. 1) Note that Excel first column is typically referenced as 'A'</param>
        /// <param name="desc">Description of metric or unit.  Corresponds to column c.</param>
        /// <param name="val">Optional argument for a metric to be written.  Corresponds to column c + 1.</param>
        /// <param name="cellFormat">Optional number format of the value</param>
        /// <param name="units">Optional argument for measured metric.  Corresponds to column c + 2.</param>
        /// <param name="dateTime">Date and time written at column c + 3.</param>
        /// <param name="dateTimeFormat">Date format of the date and time cell</param>
        public virtual void AddSummaryRow(IXLWorksheet ws, int r, int c, string desc, float? val, string cellFormat, string units, DateTime dateTime, string dateTimeFormat = null)
        {
            if (!String.IsNullOrEmpty(desc))
            {
                ws.Cell(r, c).Style.NumberFormat.SetFormat("@");
                ws.Cell(r, c).Style.NumberFormat.SetNumberFormatId(49);
                ws.Cell(r, c).SetValue<string>(desc).SetDataType(XLDataType.Text);
            }

            c++;
            if (val.HasValue)
            {
                ws.Cell(r, c).SetValue<float?>(val);
                if (!String.IsNullOrEmpty(cellFormat))
                {
                    ws.Cell(r, c).Style.NumberFormat.Format = cellFormat;
                }
            }

            c++;
            if (!String.IsNullOrEmpty(units))
            {
                ws.Cell(r, c).Style.NumberFormat.SetFormat("@");
                ws.Cell(r, c).Style.NumberFormat.SetNumberFormatId(49);
                ws.Cell(r, c).SetValue<string>(units).SetDataType(XLDataType.Text);
            }

            c++;
            // The date is always written, even when val or units are absent. A null dateTimeFormat
            // is assigned directly and is not skipped the way an empty cellFormat is above.
            ws.Cell(r, c).SetValue<DateTime>(dateTime).Style.DateFormat.Format = dateTimeFormat;
        }       // end AddSummaryRow - val, units, and datetime

        /// <summary>
        /// Append 3 user values (e.g., min, avg, max), each followed by its units, in consecutive columns.  
        /// </summary>
        /// <param name="ws">worksheet to be updated</param>
        /// <param name="r">row to be update (e.g., 6).  Note that Excel typically starts at row: 1</param>
        /// <param name="c">first column to be updated (e.g. 1) Note that Excel first column is typically referenced as 'A'</param>
        /// <param name="desc">Description of metric</param>
        /// <param name="val1">Metric value that can be easily converted from real float</param>
        /// <param name="val2">Metric value that can be easily converted from real float</param>
        /// <param name="val3">Metric value that can be easily converted from real float</param>
        /// <param name="cellFormat">Optional number format of the values</param>
        /// <param name="units">Arbitrary string content typically measurement units.  Cell type set to text cell.</param>
        /// <remarks>
        /// Assumes a floating point value for the number formatting.
        /// </remarks>
        public virtual void AddSummaryRow(IXLWorksheet ws, int r, int c, string desc, float val1, float val2, float val3, string cellFormat, string units)
        {
            if (!String.IsNullOrEmpty(desc))
            {
                ws.Cell(r, c).Style.NumberFormat.SetFormat("@");
                ws.Cell(r, c).Style.NumberFormat.SetNumberFormatId(49);
                ws.Cell(r, c).SetValue<string>(desc).SetDataType(XLDataType.Text);
            }

            c++;
            // The three values are always written, with no null option, in columns c + 1, c + 3
            // and c + 5. Units take the columns in between, so this row uses 6 columns after the
            // description.
            ws.Cell(r, c).SetValue<float>(val1).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
            if (!String.IsNullOrEmpty(cellFormat))
            {
                ws.Cell(r, c).Style.NumberFormat.Format = cellFormat;
            }

            c++;
            if (!String.IsNullOrEmpty(units))
            {
                ws.Cell(r, c).Style.NumberFormat.SetFormat("@");
                ws.Cell(r, c).Style.NumberFormat.SetNumberFormatId(49);
                ws.Cell(r, c).SetValue<string>(units).SetDataType(XLDataType.Text).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
            }


            c++;
            ws.Cell(r, c).SetValue<float>(val2).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
            if (!String.IsNullOrEmpty(cellFormat))
            {
                ws.Cell(r, c).Style.NumberFormat.Format = cellFormat;
            }

            c++;
            if (!String.IsNullOrEmpty(units))
            {
                ws.Cell(r, c).Style.NumberFormat.SetFormat("@");
                ws.Cell(r, c).Style.NumberFormat.SetNumberFormatId(49);
                ws.Cell(r, c).SetValue<string>(units).SetDataType(XLDataType.Text).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
            }

            c++;
            ws.Cell(r, c).SetValue<float>(val3).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
            if (!String.IsNullOrEmpty(cellFormat))
            {
                ws.Cell(r, c).Style.NumberFormat.Format = cellFormat;
            }

            c++;
            if (!String.IsNullOrEmpty(units))
            {
                ws.Cell(r, c).Style.NumberFormat.SetFormat("@");
                ws.Cell(r, c).Style.NumberFormat.SetNumberFormatId(49);
                ws.Cell(r, c).SetValue<string>(units).SetDataType(XLDataType.Text).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
            }
        }   // end AddSummaryRow - 3 float values

        /// <summary>
        /// Append a table header into worksheet beginning at row: r.  Individual columns are formatted 
        /// as text (column description or arbitrary text).
        /// </summary>
        /// <param name="ws">worksheet to be updated</param>
        /// <param name="r">row to be update (e.g., 6).  Note that Excel typically starts at row: 1</param>
        /// <param name="c">first column to be updated (e.g. 1) Note that Excel first column is typically referenced as 'A'</param>
        /// <param name="col1">Text of column c</param>
        /// <param name="col2">Text of column c + 1</param>
        /// <param name="col3">Text of column c + 2</param>
        /// <param name="col4">Text of column c + 3</param>
        /// <param name="col5">Text of column c + 4</param>
        /// <param name="col6">Text of column c + 5</param>
        /// <param name="col7">Text of column c + 6</param>
        /// <param name="col8">Text of column c + 7</param>
        /// <param name="col9">Text of column c + 8</param>
        /// <param name="col10">Text of column c + 9</param>
        /// <param name="col11">Text of column c + 10</param>
        public virtual void AddSummaryRow(IXLWorksheet ws, int r, int c, string col1, string col2, string col3 = "", string col4 = "", string col5 = "", string col6 = "", string col7 = "", string col8 = "", string col9 = "", string col10 = "", string col11 = "")
        {
            // Each label keeps a fixed column, c through c + 10. Empty labels are skipped but
            // still consume their column. The defaults of "" leave the trailing columns untouched.
            if (!String.IsNullOrEmpty(col1))
            {
                ws.Cell(r, c).Style.NumberFormat.SetFormat("@");
                ws.Cell(r, c).Style.NumberFormat.SetNumberFormatId(49);
                ws.Cell(r, c).SetValue<string>(col1).SetDataType(XLDataType.Text);
            }

            c++;
            if (!String.IsNullOrEmpty(col2))
            {
                ws.Cell(r, c).Style.NumberFormat.SetFormat("@");
                ws.Cell(r, c).Style.NumberFormat.SetNumberFormatId(49);
                ws.Cell(r, c).SetValue<string>(col2).SetDataType(XLDataType.Text);
            }

            c++;
            if (!String.IsNullOrEmpty(col3))
            {
                ws.Cell(r, c).Style.NumberFormat.SetFormat("@");
                ws.Cell(r, c).Style.NumberFormat.SetNumberFormatId(49);
                ws.Cell(r, c).SetValue<string>(col3).SetDataType(XLDataType.Text);
            }

            c++;
            if (!String.IsNullOrEmpty(col4))
            {
                ws.Cell(r, c).Style.NumberFormat.SetFormat("@");
                ws.Cell(r, c).Style.NumberFormat.SetNumberFormatId(49);
                ws.Cell(r, c).SetValue<string>(col4).SetDataType(XLDataType.Text);
            }

            c++;
            if (!String.IsNullOrEmpty(col5))
            {
                ws.Cell(r, c).Style.NumberFormat.SetFormat("@");
                ws.Cell(r, c).Style.NumberFormat.SetNumberFormatId(49);
                ws.Cell(r, c).SetValue<string>(col5).SetDataType(XLDataType.Text);
            }

            c++;
            if (!String.IsNullOrEmpty(col6))
            {
                ws.Cell(r, c).Style.NumberFormat.SetFormat("@");
                ws.Cell(r, c).Style.NumberFormat.SetNumberFormatId(49);
                ws.Cell(r, c).SetValue<string>(col6).SetDataType(XLDataType.Text);
            }

            c++;
            if (!String.IsNullOrEmpty(col7))
            {
                ws.Cell(r, c).Style.NumberFormat.SetFormat("@");
                ws.Cell(r, c).Style.NumberFormat.SetNumberFormatId(49);
                ws.Cell(r, c).SetValue<string>(col7).SetDataType(XLDataType.Text);
            }

            c++;
            if (!String.IsNullOrEmpty(col8))
            {
                ws.Cell(r, c).Style.NumberFormat.SetFormat("@");
                ws.Cell(r, c).Style.NumberFormat.SetNumberFormatId(49);
                ws.Cell(r, c).SetValue<string>(col8).SetDataType(XLDataType.Text);
            }

            c++;
            if (!String.IsNullOrEmpty(col9))
            {
                ws.Cell(r, c).Style.NumberFormat.SetFormat("@");
                ws.Cell(r, c).Style.NumberFormat.SetNumberFormatId(49);
                ws.Cell(r, c).SetValue<string>(col9).SetDataType(XLDataType.Text);
            }

            c++;
            if (!String.IsNullOrEmpty(col10))
            {
                ws.Cell(r, c).Style.NumberFormat.SetFormat("@");
                ws.Cell(r, c).Style.NumberFormat.SetNumberFormatId(49);
                ws.Cell(r, c).SetValue<string>(col10).SetDataType(XLDataType.Text);
            }

            c++;
            if (!String.IsNullOrEmpty(col11))
            {
                ws.Cell(r, c).Style.NumberFormat.SetFormat("@");
                ws.Cell(r, c).Style.NumberFormat.SetNumberFormatId(49);
                ws.Cell(r, c).SetValue<string>(col11).SetDataType(XLDataType.Text);
            }
        }

        /// <summary>
        /// Appends a row of data into worksheet: a text label, an integer and a float value.
        /// </summary>
        /// <param name="ws">worksheet to be updated</param>
        /// <param name="r">row to be update (e.g., 6).  Note that Excel typically starts at row: 1</param>
        /// <param name="c">first column to be updated (e.g. 1) Note that Excel first column is typically referenced as 'A'</param>
        /// <param name="col1">Text label</param>
        /// <param name="col2">Integer column. Data may be null</param>
        /// <param name="col3">Float column. Data may be null</param>
        public virtual void AddSummaryRow(IXLWorksheet ws, int r, int c, string col1, int? col2 = null, float? col3 = null)
        {
            if (!String.IsNullOrEmpty(col1))
            {
                ws.Cell(r, c).Style.NumberFormat.SetFormat("@");
                ws.Cell(r, c).Style.NumberFormat.SetNumberFormatId(49);
                ws.Cell(r, c).SetValue<string>(col1).SetDataType(XLDataType.Text);
            }

            c++;
            if (col2.HasValue)
            {
                // A null integer or float leaves its column untouched while keeping the fixed
                // offsets: integer at c + 1, float at c + 2.
                ws.Cell(r, c).SetValue<int?>(col2);
            }

            c++;
            if (col3.HasValue)
            {
                ws.Cell(r, c).SetValue<float?>(col3);
            }
        }       // end AddSummaryRow - 3 values (string, int, float)

        /// <summary>
        /// Append a row of float data, replacing values at or above the limit with an alternate string.
        /// </summary>
        /// <param name="ws">worksheet to be updated</param>
        /// <param name="r">row to be update (e.g., 6).  Note that Excel typically starts at row: 1</param>
        /// <param name="c">first column to be updated (e.g. 1) Note that Excel first column is typically referenced as 'A'</param>
        /// <param name="desc">Description of the row</param>
        /// <param name="col2">Value of column c + 1</param>
        /// <param name="col3">Value of column c + 2</param>
        /// <param name="col4">Value of column c + 3</param>
        /// <param name="col5">Value of column c + 4</param>
        /// <param name="units">Units written at column c + 5</param>
        /// <param name="limit">Values at or above this limit are replaced by alt.</param>
        /// <param name="alt">A string that contains a representation of the limit value for export. Commonly: "----"</param>
        public virtual void AddSummaryRow(IXLWorksheet ws, int r, int c, string desc, float? col2 = null, float? col3 = null, float? col4 = null, float? col5 = null, string units = "", float limit = float.PositiveInfinity, string alt = "")
        {
            if (!String.IsNullOrEmpty(desc))
            {
                // The match is case-sensitive and checks for substrings. Any description
                // containing RMS, PEAK, MAX or MIN, for example "LAMAX", gets rich text instead of
                // the text number format.
                if (desc.Contains("RMS") || desc.Contains("PEAK") || desc.Contains("MAX") || desc.Contains("MIN"))
                {
                    // Enlarge the first character and shrink the rest of the description.
                    IXLCell cell = ws.Cell(r, c);
                    cell.SetValue<string>(desc);
                    // The first character is set to 14 pt and the rest to 6 pt. A single-character
                    // description yields an empty tail substring, and the effect of that comes
                    // from the library.
                    cell.RichText.Substring(0, 1).SetFontSize(14);
                    cell.RichText.Substring(1).SetFontSize(6);
                }
                else
                {
                    ws.Cell(r, c).Style.NumberFormat.SetFormat("@");
                    ws.Cell(r, c).Style.NumberFormat.SetNumberFormatId(49);
                    ws.Cell(r, c).SetValue<string>(desc).SetDataType(XLDataType.Text);
                }
            }

            c++;

            if (col2.HasValue)
            {
                // Check the limit here. If the value is outside the specified limit,
                // the indicate that invalid value setting (e.g., '--') in the string.
                if (col2.Value < limit)
                {
                    ws.Cell(r, c).SetValue<float?>(col2);
                }
                else
                {
                    // The default alt is "", so an out-of-limit value writes an empty string
                    // rather than leaving the cell untouched.
                    ws.Cell(r, c).SetValue<string>(alt);
                }
            }

            c++;
            if (col3.HasValue)
            {
                // Check the limit here. If the value is outside the specified limit,
                // the indicate that invalid value setting (e.g., '--') in the string.
                if (col3.Value < limit)
                {
                    ws.Cell(r, c).SetValue<float?>(col3);
                }
                else
                {
                    ws.Cell(r, c).SetValue<string>(alt);
                }
            }

            c++;
            if (col4.HasValue)
            {
                // Check the limit here. If the value is outside the specified limit,
                // the indicate that invalid value setting (e.g., '--') in the string.
                if (col4.Value < limit)
                {
                    ws.Cell(r, c).SetValue<float?>(col4);
                }
                else
                {
                    ws.Cell(r, c).SetValue<string>(alt);
                }
            }

            c++;
            if (col5.HasValue)
            {
                // Check the limit here. If the value is outside the specified limit,
                // the indicate that invalid value setting (e.g., '--') in the string.
                if (col5.Value < limit)
                {
                    ws.Cell(r, c).SetValue<float?>(col5);
                }
                else
                {
                    ws.Cell(r, c).SetValue<string>(alt);
                }
            }

            c++;
            if (!String.IsNullOrEmpty(units))
            {
                ws.Cell(r, c).Style.NumberFormat.SetFormat("@");
                ws.Cell(r, c).Style.NumberFormat.SetNumberFormatId(49);
                ws.Cell(r, c).SetValue<string>(units).SetDataType(XLDataType.Text);
            }
        }       // end AddSummaryRow - 5 floats

        /// <summary>
        /// Append a row with a description, a short date, a short time, four float values and units.
        /// </summary>
        /// <param name="ws">worksheet to be updated</param>
        /// <param name="r">row to be update (e.g., 6).  Note that Excel typically starts at row: 1</param>
        /// <param name="c">first column to be updated (e.g. 1) Note that Excel first column is typically referenced as 'A'</param>
        /// <param name="desc">Description of the row</param>
        /// <param name="date">Date written as short date string</param>
        /// <param name="time">Time written as short time string</param>
        /// <param name="col4">Value of column c + 3</param>
        /// <param name="col5">Value of column c + 4</param>
        /// <param name="col6">Value of column c + 5</param>
        /// <param name="col7">Value of column c + 6</param>
        /// <param name="units">Units written at column c + 7</param>
        public virtual void AddSummaryRow(IXLWorksheet ws, int r, int c, string desc, DateTime date, DateTime time, float? col4 = null, float? col5 = null, float? col6 = null, float? col7 = null, string units = "")
        {
            if (!String.IsNullOrEmpty(desc))
            {
                ws.Cell(r, c).Style.NumberFormat.SetFormat("@");
                ws.Cell(r, c).Style.NumberFormat.SetNumberFormatId(49);
                ws.Cell(r, c).SetValue<string>(desc).SetDataType(XLDataType.Text);
            }

            c++;
            // The date and time are written as strings in the current culture's short formats, not
            // as Excel dates. The text therefore varies with the locale of the machine that runs
            // the export.
            ws.Cell(r, c).SetValue<string>(date.ToShortDateString());

            c++;
            // Only the time portion of the second DateTime is used. Its date is ignored, just as
            // the time of the first DateTime is ignored above.
            ws.Cell(r, c).SetValue<string>(time.ToShortTimeString());

            c++;
            if (col4.HasValue)
            {
                ws.Cell(r, c).SetValue<float?>(col4);
            }

            c++;
            if (col5.HasValue)
            {
                ws.Cell(r, c).SetValue<float?>(col5);
            }

            c++;
            if (col6.HasValue)
            {
                ws.Cell(r, c).SetValue<float?>(col6);
            }

            c++;
            if (col7.HasValue)
            {
                ws.Cell(r, c).SetValue<float?>(col7);
            }

            c++;
            if (!String.IsNullOrEmpty(units))
            {
                ws.Cell(r, c).Style.NumberFormat.SetFormat("@");
                ws.Cell(r, c).Style.NumberFormat.SetNumberFormatId(49);
                ws.Cell(r, c).SetValue<string>(units).SetDataType(XLDataType.Text);
            }
        }       // end AddSummaryRow - desc, date, time, 4 floats, units

        /// <summary>
        /// Add a summary row consisting of a string label and a DateTime column value to the worksheet.
        /// </summary>
        /// <param name="ws">Worksheet which summary data row will be appended</param>
        /// <param name="r">Current worksheet row number</param>
        /// <param name="c">Current worksheet column number</param>
        /// <param name="desc">Start date string label (e.g., Time Stamp)</param>
        /// <param name="val">System DateTime type value to be set at next column</param>
        /// <param name="cellFormat">Number formatting string (local) can be set or automatic format by ClosedXML</param>
        public virtual void AddSummaryRow(IXLWorksheet ws, int r, int c, string desc, DateTime val, string cellFormat = null)
        {
            if (!String.IsNullOrEmpty(desc))
            {
                ws.Cell(r, c).Style.NumberFormat.SetFormat("@");
                ws.Cell(r, c).Style.NumberFormat.SetNumberFormatId(49);
                ws.Cell(r, c).SetValue<string>(desc).SetDataType(XLDataType.Text);
            }

            c++;
            // The value is stored as an Excel date. Without cellFormat, ClosedXML's automatic date
            // format is used.
            ws.Cell(r, c).SetValue<DateTime>(val);
            if (!String.IsNullOrEmpty(cellFormat))
            {
                ws.Cell(r, c).Style.DateFormat.Format = cellFormat;
            }
        }       // end AddSummaryRow - desc, DateTime

        /// <summary>
        /// Add a summary row consisting of a string label and a TimeSpan column value to the worksheet.
        /// </summary>
        /// <param name="ws">Worksheet which summary data row will be appended</param>
        /// <param name="r">Current worksheet row number</param>
        /// <param name="c">Current worksheet column number</param>
        /// <param name="desc">Duration value string label (e.g., Duration)</param>
        /// <param name="val">System TimeSpan type value to be set at next column</param>
        /// <param name="cellFormat">Number formatting string (local) can be set or automatic format by ClosedXML</param>
        public virtual void AddSummaryRow(IXLWorksheet ws, int r, int c, string desc, TimeSpan val, string cellFormat = null)
        {
            if (!String.IsNullOrEmpty(desc))
            {
                ws.Cell(r, c).Style.NumberFormat.SetFormat("@");
                ws.Cell(r, c).Style.NumberFormat.SetNumberFormatId(49);
                ws.Cell(r, c).SetValue<string>(desc).SetDataType(XLDataType.Text);
            }

            c++;
            // The TimeSpan is stored as a time value, so a custom format must use elapsed-hour
            // notation to show durations of 24 hours or more. cellFormat is applied through
            // DateFormat, the same as for dates.
            ws.Cell(r, c).SetValue<TimeSpan>(val);
            if (!String.IsNullOrEmpty(cellFormat))
            {
                ws.Cell(r, c).Style.DateFormat.Format = cellFormat;
            }
        }       // end AddSummaryRow - desc, TimeSpan
        #endregion

        /// <summary>
        /// Limit the worksheet name length to conventional Excel worksheet name length.  Strings longer than the 
        /// limit are truncated in such a way that the tab name is composed from the first 15 letters plus the 
        /// last 15 characters designated by the ... (ellipse) ellipse character (Unicode U+2026) because this character 
        /// renders wider (in Excel) than three periods does in a small font. 
        /// </summary>
        /// <param name="name">Worksheet name intended for spreadsheet</param>
        /// <remarks>
        /// Note that the type of ellipsing used in Excel is the typographic ellipsis, 
        /// which is a single character “…” signifying two or three words left out of a 
        /// quotation. Excel versions 2013 and earlier did not insert proper ellipsing.
        /// </remarks>
        /// <returns>Truncated worksheet name</returns>
        public string LimitWorksheetNameLength(string name)
        {
            // Excel caps worksheet names at 31 characters. A longer name keeps its first 15 and
            // last 15 characters around one ellipsis character, giving exactly 31. For example, a
            // 40-character name becomes characters 0-14, "…", then characters 25-39. A null name
            // throws here, because Length is read before any check.
            name = name.Length > 31 ? name.Substring(0, 15) + "…" + name.Substring(name.Length - 15, 15) : name;
            return name;
        }

        /// <summary>
        /// Conditional formatting formulas may be written with the local decimal separator (e.g., commas)
        /// when the local language is set outside of English (US).  This method replaces the local decimal
        /// separator in "cellIs" conditional formatting formulas with a period.
        /// </summary>
        /// <param name="fileName">Full name of the workbook to be modified</param>
        public virtual void UpdateConditionalFormatting(string fileName)
        {
            try // to modify conditional formatting text 
            {
                // The file must exist and must not be open elsewhere. It is opened for writing,
                // and the using block disposes of it even if an exception is rethrown.
                using (SpreadsheetDocument document = SpreadsheetDocument.Open(fileName, true))
                {
                    WorkbookPart workbookPart = document.WorkbookPart;
                    foreach (Spreadsheet.Sheet sheet in workbookPart.Workbook.Sheets)
                    {
                        // Sheet.Id is the relationship id of the worksheet part. The cast assumes
                        // every entry in Sheets is a worksheet. A chartsheet entry would make this
                        // cast throw.
                        WorksheetPart worksheetPart = (WorksheetPart)workbookPart.GetPartById(sheet.Id);
                        foreach (Spreadsheet.ConditionalFormatting cf in worksheetPart.Worksheet.Descendants<Spreadsheet.ConditionalFormatting>())
                        {
                            // Only rules of type "cellIs" are rewritten. Expression and other rule
                            // types keep their formulas as written.
                            foreach (Spreadsheet.ConditionalFormattingRule cr in cf.Descendants<Spreadsheet.ConditionalFormattingRule>().Where(x => x.Type == "cellIs"))
                            {
                                foreach (var f in cr.Descendants<Spreadsheet.Formula>())
                                {
                                    // Every occurrence of the current culture's decimal separator
                                    // in the formula text is replaced, not only the ones inside
                                    // numbers. With a comma separator, "0,5" becomes "0.5", but
                                    // any other comma in the formula also becomes a period. On a
                                    // culture whose separator is already a period, this replaces a
                                    // period with a period and changes nothing.
                                    f.Text = f.Text.Replace(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, ".");
                                }
                            }
                        }
                        // Each worksheet is saved inside the sheet loop, so every edited rule is
                        // persisted before the document is disposed. A sheet with no conditional
                        // formatting is still saved.
                        worksheetPart.Worksheet.Save();
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Frozen panes introduced some errors whereby Excel sometimes opens up defaulting to an empty tab.  The
        /// is especially true of Japanese localization.  This code is now used as a remediation 
        /// strategy before the Excel application is started.
        /// </summary>
        /// <param name="fileName">Full name of Excel spreadsheet to be modified before invoking Excel application</param>
        /// <remarks>
        /// Offending XML Example
        /// 
        /// This XML was observed to cause Excel to open an empty working sheet in Japanese and Korean
        /// localizations.
        /// 
        /// <code>
        /// "&lt;Pane ySplit="7.0" topLeftCell="A8" activePane="bottomLeft" state="frozen"/&gt;"
        /// </code>
        /// </remarks>
        public virtual void SetPaneForSheetsWithFrozenRows(string fileName)
        {

            // Open the file for editing
            using (SpreadsheetDocument document = SpreadsheetDocument.Open(fileName, true))
            {
                // Exceptions raised inside this block never propagate. The caller cannot tell
                // whether the panes were adjusted.
                try // to adjust worksheet settings
                {
                    // Get sheets 
                    var workbookPart = document.WorkbookPart;

                    // For each worksheet part, look for pane setting
                    foreach (WorksheetPart worksheetPart in workbookPart.WorksheetParts)
                    {
                        Spreadsheet.Worksheet worksheet = worksheetPart.Worksheet;
                        // This assumes every worksheet has a SheetViews element with at least one
                        // SheetView. If either is absent, a null reference is raised, which the
                        // catch below swallows, so the remaining sheets are left unchanged.
                        var sheetView = worksheet.GetFirstChild<Spreadsheet.SheetViews>().GetFirstChild<Spreadsheet.SheetView>();

                        // If SheetView has a pane element, that member has been set, so update 
                        // the active pane element for frozen panes
                        if (sheetView.Pane != null)
                        {
                            // State is read without a null check. A pane without a state attribute
                            // throws here, and the catch below swallows it.
                            if (sheetView.Pane.State.Value == Spreadsheet.PaneStateValues.Frozen ||
                                sheetView.Pane.State.Value == Spreadsheet.PaneStateValues.FrozenSplit)
                            {
                                // A frozen pane gets its active pane forced to bottom-left. Split
                                // or unfrozen panes keep whatever active pane they had.
                                sheetView.Pane.ActivePane = Spreadsheet.PaneValues.BottomLeft;
                            }
                        }
                    }
                    // Only the workbook part is saved explicitly. The edited worksheet parts are
                    // written when the document is closed.
                    workbookPart.Workbook.Save();
                    document.Close();
                }
                catch (Exception exc)
                {
                    // The message is built but not used further. Any failure ends processing of
                    // the remaining sheets, and no exception reaches the caller.
                    string message = String.Format("Exception occurred in SetPaneForSheetsWithFrozenRows().  Exc: {0}", exc.Message);
                }
            }
        }

        /// <summary>
        /// Adjust the widths of the used columns to their content over all used rows.
        /// </summary>
        /// <param name="ws">Worksheet to be adjusted</param>
        public virtual void AdjustColumnWidths(IXLWorksheet ws)
        {
            IXLRange range = ws.RangeUsed();
            // Columns are adjusted from column 1 through the count of used columns, and rows from
            // 1 through the count of used rows. If the used range starts beyond A1, the trailing
            // used columns and rows fall outside the adjusted span. RangeUsed returns null on an
            // empty sheet, which makes this line throw.
            ws.Columns(1, range.ColumnCount()).AdjustToContents(1, range.RowCount());
        }

        /// <summary>
        /// Subscript Cell (unicode) characters since is not supported by Open XML (by default)
        /// </summary>
        /// <param name="cell">Specified subscript cell</param>
        /// <param name="begin">Begin index of subscript</param>
        /// <param name="len">Default zero length = to the end of the text</param>
        /// <remarks>
        /// The subscript is rendered by reducing the font size of the characters.
        /// </remarks>
        public virtual void CellSubscript(IXLCell cell, int begin, int len = 0)
        {
            // A len of 0 means "to the end of the text". Negative values or a begin that is past
            // the end are not rejected on this path.
            if (len == 0)
            {
                cell.RichText.Substring(begin).FontSize = 9;
            }
            else if (begin + len <= cell.RichText.Length)
            {
                cell.RichText.Substring(begin, len).FontSize = 9;
            }
            else
            {
                // An out-of-range request only writes a console line. Nothing is resized and no
                // exception is raised.
                System.Console.WriteLine(String.Format("Incorrect subscript formatting command: String={0} Begin={1}  End={2}",
                                                       cell.RichText, begin, begin + len));
            }
        }

        /// <summary>
        /// Weather values may come over as a sentinel (e.g., +/-8888 or +/-9999).  Values whose
        /// magnitude is 1000 or more are replaced by the invalid value.
        /// </summary>
        /// <param name="val">Weather value</param>
        /// <returns>The value, or the invalid value if out of range</returns>
        public virtual float ValidateWeatherValue(float val)
        {
            float retVal = LDConstants.InvalidVal;
            // Magnitudes of 1000 or more, such as ±8888 or ±9999, become LDConstants.InvalidVal.
            // The comparison is strict, so 999.9 is kept and 1000.0 is replaced. NaN fails the
            // comparison and is also replaced.
            if (Math.Abs(val) < 1000.0f)
            {
                retVal = val;
            }

            return retVal;
        }

        /// <summary>
        /// Release resources held by the exporter.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Dispose method called by Client code.
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                // No resources are held here. The flag only makes repeated Dispose calls
                // idempotent for derived overrides that call this base method.
                _isDisposed = true;
            }
        }

        /// <summary>
        /// Default constructor; the spreadsheet name is empty.
        /// </summary>
        public XlsxExportBase() : this(String.Empty)
        {
        }

        /// <summary>
        /// Construct the exporter for the named spreadsheet using the default date and time formats.
        /// </summary>
        /// <param name="name">Name of the spreadsheet to be generated</param>
        public XlsxExportBase(string name)
        {
            SpreadsheetName = name;
            Record = null;
            // There are two spaces between the date and the time in this default.
            PreferredDateTimeFormat = "yyyy-MM-dd  HH:mm:ss";
            PreferredDateFormat = "yyyy-MM-dd";
            // "HHH" and the trailing ".0" are kept as written. Together these defaults form the
            // preferred duration formats, with and without tenths of seconds.
            PreferredTimeFormatMs = "HHH:mm:ss.0";
            PreferredTimeFormat = "HHH:mm:ss";
            // This is true whenever the current culture's decimal separator differs from ".". For
            // example, a culture that uses "," sets it to true. The value is taken once, at
            // construction, and does not follow later culture changes.
            IsLocalized = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator != CultureInfo.InvariantCulture.NumberFormat.NumberDecimalSeparator;
        }

        #region - Public Properties -
        /// <summary>
        /// Get or set the LD record to be exported to an XLSX workbook.
        /// </summary>
        /// <value>Local LD record object peer supporting internal export methods</value>
        public ILDRecord Record
        {
            get { return _record; }
            set { _record = value; }
        }

        /// <summary>
        /// Name of the spreadsheet to be generated. This name should not contain spaces.
        /// </summary>
        public string SpreadsheetName { get; set; }

        /// <summary>
        /// Preferred Date and Time Format depends upon localization. Default value: yyyy-MM-dd  HH:mm:ss.
        /// </summary>
        /// <value>dd-MM-yyyy HH:mm:ss</value>
        /// <value>dd/MM/yyyy HH:mm:ss</value>
        /// <value>dd/MM/yyyy  HH:mm:ss</value>
        /// <value>MM/dd/yyyy  HH:mm:ss</value>
        /// <value>yyyy-MM-dd  HH:mm:ss</value>
        public string PreferredDateTimeFormat { get; set; }

        /// <summary>
        /// Preferred Date Format depends upon localization. Default value: yyyy-MM-dd
        /// </summary>
        /// <value>dd-MM-yyyy</value>
        /// <value>dd/MM/yyyy</value>
        /// <value>MM/dd/yyyy</value>
        /// <value>yyyy-MM-dd</value>
        public string PreferredDateFormat { get; set; }

        /// <summary>
        /// Preferred duration format with tenths of seconds.  Note that Excel treats the value as a time result.
        /// Default value is "HHH:mm:ss.0".
        /// </summary>
        /// <value>H+:mm:ss</value>
        /// <value>[hh]:mm:ss</value>
        /// <value>HHH:mm:ss.0</value>
        public string PreferredTimeFormatMs { get; set; }

        /// <summary>
        /// Preferred duration format.  Note that Excel treats the value as a time result.
        /// Default value is "HHH:mm:ss".
        /// </summary>
        /// <value>H+:mm:ss</value>
        /// <value>[hh]:mm:ss</value>
        /// <value>HHH:mm:ss</value>
        public string PreferredTimeFormat { get; set; }

        /// <summary>
        /// Flag that indicates whether the current culture uses a decimal separator different from
        /// the invariant culture.
        /// </summary>
        public bool IsLocalized { get; set; }

        /// <summary>
        /// Indices of Summary tab sheet rows containing overload events.
        /// </summary>
        public IList<int> OverloadRows { get; set; }
        #endregion

        /// <summary>
        /// Indices of summary/metrics data sheet columns containing date/time column data. 
        /// Default: empty.
        /// </summary>
        public IList<int> DateTimeColumns { get; set; } = new List<int>();

        /// <summary>
        /// Track cells having date format (custom or standard) for declaration in styles part.
        /// </summary>
        public IList<CellReference> DateTimeFormattedCells { get; set; } = new List<CellReference>();
    }
}
