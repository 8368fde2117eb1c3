/*
 * Declares the contract for a disposable exporter that turns an ILDRecord into spreadsheet output,
 * working with both ClosedXML workbooks and Open XML SpreadsheetDocument packages. It covers
 * creating full or empty workbooks, filling summary and time-history content, writing rows and
 * headings into single worksheets, and adjusting an existing file given only its name. Callers can
 * subscribe to the progress event and set date and time formats, localization, and the rows,
 * columns and cells being tracked through the properties.
 */
using System;
using System.Collections.Generic;
using System.Data;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;

using BrireTo.SDK.LorvaDex.Access;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Event;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Support;
using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SDK.PrileNix.Interface
{
    /// <summary>
    /// Extends IDisposable, so callers can release an instance with a using statement.
    /// </summary>
    public interface IXlsxExport : IDisposable
    {
        #region Events
        event EventHandler<ProgressEventArgs> OnExportProgress;
        #endregion Events

        #region Interface Methods
        void UpdateConditionalFormatting(string fileName);

        void SetPaneForSheetsWithFrozenRows(string fileName);

        /// <summary>
        /// saxLock is typed as object and defaults to null, so any reference may be passed or the
        /// argument left out.
        /// </summary>
        string CreateWorkbook(ILDRecord record, object saxLock = null);

        /// <summary>
        /// fileName is passed by ref, so the method may assign a different name to the caller's
        /// variable as well as returning the open document.
        /// </summary>
        SpreadsheetDocument CreateEmptyWorkbook(ref string fileName);

        void CreateSummaryExport(ILDRecord record, XLWorkbook wb);

        DataTable CreateTimeHistoryExport(ILDRecord record, XLWorkbook wb, ExportTab tab);

        void WriteTimeHistoryViaSax(ILDRecord record, DataTable dt, string filename);

        void AddCustomStyles(SpreadsheetDocument wb);

        void AddSectionHeadingRow(IXLWorksheet ws, int r, int fc, string desc, int lc = 0);

        void AddSubSectionHeadingRow(IXLWorksheet ws, int r, int fc, string desc, int lc = 0);

        void AddSummaryRow(IXLWorksheet ws, int r, int c, string desc = null, float? val = null, string units = null, string note = null, string cellFormat = null);

        void AddSummaryRow(IXLWorksheet ws, int r, int c, string desc, float? val, string cellFormat, string units, DateTime dateTime, string dateTimeFormat = null);

        void AddSummaryRow(IXLWorksheet ws, int r, int c, string desc, float val1, float val2, float val3, string cellFormat, string units);

        /// <summary>
        /// Only col1 and col2 are required; col3 through col11 default to empty strings, not null.
        /// </summary>
        void AddSummaryRow(IXLWorksheet ws, int r, int c, string col1, string col2, string col3 = "", string col4 = "", string col5 = "", string col6 = "", string col7 = "", string col8 = "", string col9 = "", string col10 = "", string col11 = "");

        void AddSummaryRow(IXLWorksheet ws, int r, int c, string col1, int? col2 = null, float? col3 = null);

        /// <summary>
        /// limit defaults to float.PositiveInfinity, which no finite float exceeds, and units and
        /// alt default to empty strings.
        /// </summary>
        void AddSummaryRow(IXLWorksheet ws, int r, int c, string desc, float? col2 = null, float? col3 = null, float? col4 = null, float? col5 = null, string units = "", float limit = float.PositiveInfinity, string alt = "");

        void AddSummaryRow(IXLWorksheet ws, int r, int c, string desc, DateTime date, DateTime time, float? col4 =  null, float? col5 = null, float? col6 = null, float? col7 = null, string units = "");

        void AddSummaryRow(IXLWorksheet ws, int r, int c, string desc, DateTime val, string cellFormat = null);

        void AddSummaryRow(IXLWorksheet ws, int r, int c, string desc, TimeSpan val, string cellFormat = null);

        void AdjustColumnWidths(IXLWorksheet ws);

        void CellSubscript(IXLCell cell, int begin, int len = 0);

        float ValidateWeatherValue(float val);
        #endregion Interface Methods

        #region Properties
        ILDRecord Record { get; set; }

        string SpreadsheetName { get; set; }

        string PreferredDateTimeFormat { get; set; }

        string PreferredDateFormat { get; set; }

        string PreferredTimeFormat { get; set; }

        string PreferredTimeFormatMs { get; set; }

        bool IsLocalized { get; set; }

        /// <summary>
        /// The row and column lists hold integer indices and the cells list holds CellReference
        /// values; each has a setter, so a caller can replace the whole list.
        /// </summary>
        IList<int> OverloadRows { get; set; }

        IList<int> DateTimeColumns { get; set; }

        IList<CellReference> DateTimeFormattedCells { get; set; }

        #endregion Properties
    }
}
