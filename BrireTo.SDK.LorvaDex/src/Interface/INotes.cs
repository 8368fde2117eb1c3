/*
 * Declares helpers for placing comment markers into worksheets. The non-generic INotes maps
 * worksheet names between English and localized forms, turns column numbers into letters, and
 * locates a marker inside a Spartan record. INotes<TWorkbookView, TWorksheet> extends it with
 * worksheet-typed work: sending a comment to a workbook view, finding timestamp or headed columns,
 * and stamping a marker's time. It also adds a second FindRowAndColumn overload that takes an
 * ISlmRecord and a worksheet.
 */
namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface INotes
    {
        string PreviousNoteStr { get; set; }

        string GetEnglishWorksheetName(string name);

        string GetLocalizedWorksheetName(string name);

        string MapColumnNumberToLetters(int columnNumber);
        /// <summary>
        /// This check returns nothing, so any result has to show up in the comment block or the
        /// marker.
        /// </summary>
        void CheckIfMarkerExistsInMarkersBlock(ICommentMetaBlock commentBlock, IMarkerInfo comment);

        int FindTimeHistoryRecordNum(ISpartanRecord rec, IMarkerInfo markerInfo);

        void FindRowAndColumn(ISpartanRecord rec, IMarkerInfo markerInfo);
    }

    public interface INotes<TWorkbookView, TWorksheet> : INotes
    {

        IMarkerInfo SendCommentToWorksheet(TWorkbookView wbv, ILDRecordWithMetaRecord<IMetaDataRecord> rec, IMarkerInfo comment);

        int FindTimeStampColumn(TWorksheet worksheet);

        int FindColumnWithHeading(TWorksheet worksheet, params string[] headings);

        /// <summary>
        /// The tmsEnabled argument defaults to false; the result reports whether the marker's
        /// timestamp was set.
        /// </summary>
        bool SetMarkerTimeStamp(TWorksheet worksheet, IMarkerInfo marker, int dateTimeColumn, bool tmsEnabled = false);

        (bool, uint, ulong) GetUnixTimestampFromDateTimeCell(TWorksheet worksheet, int rowNumber, bool tmsOption);
        void FindRowAndColumn(ISlmRecord rec, TWorksheet ws, IMarkerInfo markerInfo);
    }
}
