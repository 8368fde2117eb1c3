/*
 * Declares the contract for a spreadsheet-backed view model over Slm, Hvm and Spartan records. It
 * exposes the workbook view, the audio player and a modified flag. Its operations load, save,
 * export and partly hide workbooks, adjust or exclude band sections, and place comments into
 * worksheets. Further members read and write cells around a lock and compute time history metrics,
 * and implementations must also be disposable.
 */
using BrireTo.Modules.LDAudioPlayer;
using BrireTo.SelmeVex.DrasaVex.Views;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using SpreadsheetGear;
using SpreadsheetGear.Windows.Controls;
using System;
using System.Collections.Generic;

namespace BrireTo.SelmeVex.DrasaVex
{
    public interface IDrasaVex : IDisposable
    {
        WorkbookView LDWorkbookView { get; set; }
        DrasaVexView DrasaVexView { get; set; }
        LDAudioPlayer LDAudioPlayer { get; set; }
        bool IsModified { get; set; }
        SlmRecord SlmRec { get; set; }
        SlmRecord ModifiedSlmRecord { get; set; } 
        HvmRecord HvmRec { get; set; }
        SpartanRecord SpartanRec { get; set; }

        List<int> RecordNums { get; set; }

        void WorkbookLoaded(DrasaVexView ldWorkbookView);
        bool LoadSpreadsheet(string xlsxFileName);

        bool SaveSpreadsheetToFile(string sourcePath, string destPath, bool forceWrite = false);
        void ExportToCSV(string inPath, string fileName, string outPath);
        bool OpenAndHideColumns(string pathAndFileName);

        /// <summary>
        /// The flags default to false and the device type to Slm, so a bare call adjusts an Slm
        /// section without excluding, removing or treating it as the last band.
        /// </summary>
        void AdjustSection(int bandId, int startRow, int endRow, bool adjust, float newOffset, float oldOffset, DeviceType devType = DeviceType.Slm, bool exclude = false, bool remove = false, bool lastBand = false);
        IDataRange AdjustHvmSection(int bandId, int startRow, int endRow, bool adjust, float adjustment, DeviceType devType = DeviceType.Slm, bool exclude = false, bool remove = false);
        void RemoveEditBandResultsSection();
        void ToggleHvmExcludeSection(int startInterval, int endInterval, bool exclude);
        
        void InsertCommentsFromFileIntoWorksheet(ILDRecordWithMetaRecord<IMetaDataRecord> rec);
        void InsertOrUpdateCommentInSpreadsheet(IMarkerInfo comment, ILDRecord record);


        System.Windows.Threading.Dispatcher GetDispatcher();

        void GetLock();
        void ReleaseLock();
        int GetRowCount();
        int GetColumnCount();
        object GetWorksheet(string workSheetName);
        object GetCellContents(string rowColumn);
        void SetCellValue(string rowColumn, object value);
        void EndEdit(bool fromSpreadsheet);

        void UpdateGeneralInfoInSpreadsheet();

        void UpdateRt60EnsembleSection(ILDRecord record);

        void CheckForValidTimeStamp(SlmRecord slmRec);

        /// <summary>
        /// The list is passed by ref, so an implementation may replace the caller's list instance
        /// and not only fill it.
        /// </summary>
        void BuildUpMetricList(IList<stTHItemInfo_t> thItems, int numThMetrics, ref List<TimeHistoryMetric> thMetricList);

        /// <summary>
        /// One overload bounds the range by millisecond times (long) and the other by record
        /// indexes (int); int arguments bind to the index overload, so a millisecond range must be
        /// passed as long values.
        /// </summary>
        float CalculateMetrics(SlmRecord rec, List<TimeHistoryMetric> thMetricList, bool shortMod, long startTimeMs, long endTimeMs, bool ignoreEditBands = false);
        float CalculateMetrics(SlmRecord rec, List<TimeHistoryMetric> thMetricList, bool shortMod, int startIndex, int endIndex, bool ignoreEditBands = false);
    }
}
