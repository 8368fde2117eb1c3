/*
 * Defines the generic exporter contract that each exporter interface here builds on: date and time
 * format preferences, section-heading style, and methods that build sheets, write spectra and
 * rows, and post-process a saved file. Sheet builders use ClosedXML workbooks and worksheets.
 * CreateEmptyWorkbook and AddCustomStyles use an Open XML SpreadsheetDocument. Implementations are
 * IDisposable, so callers must dispose them.
 */
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using System;
using System.Collections.Generic;
using System.Data;

namespace BrireTo.SDK.PrileNix.Interface
{
    /// <summary>
    /// T may be covariant because it appears only in the read-only Record property. An
    /// IXlsxExport&lt;ISlmRecord&gt; can therefore stand where an IXlsxExport&lt;ILDRecord&gt; is
    /// expected.
    /// </summary>
    public interface IXlsxExport<out T> : IDisposable where T : ILDRecord
    {
        T Record { get; }
        string SpreadsheetName { get; set; }
        string PreferredDateTimeFormat { get; set; }
        string PreferredDateFormat { get; set; }
        string PreferredTimeFormat { get; set; }
        string PreferredTimeFormatMs { get; set; }
        bool IsLocalized { get; set; }
        IList<int> DateTimeColumns { get; set; }
        IList<CellReference> DateTimeFormattedCells { get; set; }
        XLColor SectionHeadingBackgroundColor { get; set; }
        XLColor SectionHeadingFontColor { get; set; }
        bool SectionHeadingBoldText { get; set; }
        IAgencyApprovalInfo AgencyApprovalSection { get; set; }

        string CreateWorkbook(object saxLock = null);

        /// <summary>
        /// fileName is passed by ref, so the implementation may replace the caller's string as well
        /// as returning the document.
        /// </summary>
        SpreadsheetDocument CreateEmptyWorkbook(ref string fileName);

        void AddCustomStyles(SpreadsheetDocument wb);

        void CreateSummarySheet(XLWorkbook wb);

        void CreateSessionLogSheet(XLWorkbook wb);

        void CreateObaSheet(XLWorkbook wb);

        int WriteObaSpectra(IXLWorksheet ws, ObaBandwidth band, int r, int c);

        int WriteObaReferenceSpectra(IXLWorksheet ws, ObaBandwidth band, int r, int c);

        int WriteObaUnderRangeSpectra(IXLWorksheet ws, ObaBandwidth band, int r, int c);

        void CreateMeasurementHistorySheet(XLWorkbook wb);

        DataTable CreateTimeHistorySheet(XLWorkbook wb, ExportTab tab);

        void WriteTimeHistoryViaSax(DataTable dt, string filename);

        DataTable BuildObaDataTable(ObaBandwidth band);

        DataTable BuildMeasurementHistoryDataTable();

        void AddSheetHeaderRow(IXLWorksheet ws, int r, int fc, string desc, int lc = 0);

        void AddSectionHeadingRow(IXLWorksheet ws, int r, int fc, string desc, int lc = 0, bool mergeCells = false);

        void AddSubSectionHeadingRow(IXLWorksheet ws, int r, int fc, string desc, int lc = 0);

        /// <summary>
        /// All nine AddSummaryRow overloads start with the worksheet, row r and column c. The
        /// argument types of a call pick the overload, and trailing defaults let a call leave out
        /// units, notes or formats.
        /// </summary>
        void AddSummaryRow(IXLWorksheet ws, int r, int c, string desc = null, float? val = null, string units = null, string note = null, string cellFormat = null);

        void AddSummaryRow(IXLWorksheet ws, int r, int c, string desc, float? val, string cellFormat, string units, DateTime dateTime, string dateTimeFormat = null);

        void AddSummaryRow(IXLWorksheet ws, int r, int c, string desc, float val1, float val2, float val3, string cellFormat, string units);

        void AddSummaryRow(IXLWorksheet ws, int r, int c, string col1, string col2, string col3 = "", string col4 = "", string col5 = "", string col6 = "", string col7 = "", string col8 = "", string col9 = "", string col10 = "", string col11 = "");

        void AddSummaryRow(IXLWorksheet ws, int r, int c, string col1, int? col2 = null, float? col3 = null);

        /// <summary>
        /// limit defaults to float.PositiveInfinity, so a call that leaves it out passes a value
        /// that no finite float exceeds.
        /// </summary>
        void AddSummaryRow(IXLWorksheet ws, int r, int c, string desc, float? col2 = null, float? col3 = null, float? col4 = null, float? col5 = null, string units = "", float limit = float.PositiveInfinity, string alt = "");

        void AddSummaryRow(IXLWorksheet ws, int r, int c, string desc, DateTime date, DateTime time, float? col4 = null, float? col5 = null, float? col6 = null, float? col7 = null, string units = "");

        void AddSummaryRow(IXLWorksheet ws, int r, int c, string desc, DateTime val, string cellFormat = null);

        void AddSummaryRow(IXLWorksheet ws, int r, int c, string desc, TimeSpan val, string cellFormat = null);

        void MarkRowAsSectionHeader(IXLWorksheet ws, int r, int fc, int lc, bool mergeCells);

        /// <summary>
        /// The overload above takes the same arguments without bgColor, fontColor and boldText. The
        /// SectionHeading properties hold values of these three types.
        /// </summary>
        void MarkRowAsSectionHeader(IXLWorksheet ws, int r, int fc, int lc, XLColor bgColor, XLColor fontColor, bool boldText, bool mergeCells);

        /// <summary>
        /// This method and SetPaneForSheetsWithFrozenRows take only a file name, not an open
        /// workbook object.
        /// </summary>
        void UpdateConditionalFormatting(string fileName);

        void SetPaneForSheetsWithFrozenRows(string fileName);

        void AdjustColumnWidths(IXLWorksheet ws);

        void CellSubscript(IXLCell cell, int begin, int len = 0, int size = 9);

        float ValidateWeatherValue(float val);

        int GetHeaderColumnWidth();

        int GetMaxRowsPerSheet(int columnCount);

        int GetCappedRowsPerSheet(int columnCount);

        /// <summary>
        /// GetNeededSheetCount and GetBalancedRowsPerSheet both take a record total. The latter
        /// returns the rows per sheet and the sheet count together as a named tuple.
        /// </summary>
        int GetNeededSheetCount(int totalRecords, int rowsPerSheet);

        (int RowsPerSheet, int TotalSheets) GetBalancedRowsPerSheet(int totalRecords, int columnCount);
    }
}
