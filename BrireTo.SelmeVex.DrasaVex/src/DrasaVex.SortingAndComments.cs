using LDConstants = BrireTo.SDK.LorvaDex.Core.SlmConstants;
using System.Diagnostics;

#if !MAUI
using System.Windows;
using DialogService = BrireTo.SDK.LDDialogServiceStd.DialogService;
#endif

using CommunityToolkit.Mvvm.ComponentModel;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.LDDialogServiceStd.ViewModels;
using SpreadsheetGear;
using SpreadsheetGear.Windows.Controls;

namespace BrireTo.SelmeVex.DrasaVex;
using System;
using System.Linq;
using static BrireTo.SDK.MimeMex.Properties.Resources;
using IWorksheet = SpreadsheetGear.IWorksheet;
using IRange = SpreadsheetGear.IRange;

public partial class DrasaVex : ObservableObject, IDrasaVex
{
    public void SortWorksheet(SortOrder sortType)
    {
        if (LDWorkbookView != null)
        {
            try
            {
                LDWorkbookView.GetLock();
                var addr = LDWorkbookView.ActiveCell.ToString();
                var col = addr[(addr.IndexOf("$") + 1)..];
                col = col[..col.IndexOf("$")];
                _ = int.Parse(addr[(addr.LastIndexOf("$") + 1)..]);
                int activeCol = SpreadsheetHelpers.ConvertColumnLetterToNumber(col);
                var ws = LDWorkbookView.ActiveWorkbook.ActiveWorksheet;
                bool canSort = false;
                var usedRange = ws.UsedRange;
                int beginRow = 1;
                int endRow = usedRange.RowCount - 1;
                if (ws.Name == Resources.GIDS_measurementHistory || ws.Name == Resources.GIDS_eventHistory ||
                    ws.Name == Resources.GIDS_TIME_HISTORY || ws.Name == Resources.GIDS_statistics)
                {
                    if (ws.Name == Resources.GIDS_statistics)
                    {
                        beginRow = 2;
                        endRow--;
                    }
                    canSort = true;
                }
                else if (ws.Name == Resources.GIDS_fftOverall)
                {
                    const int beginSearchRow = 40;
                    beginRow = FindSortBeginRow(Resources.GIDS_spectraData, beginSearchRow, usedRange, out canSort);
                    if (!canSort)
                        SortErrorMessageBox(Resources.GIDS_couldntFindSortHeaderRow);
                }
                else if (ws.Name == Resources.GIDS_fftMeasurementHistoryAvg)
                {
                    const int beginSearchRow = 20;
                    beginRow = FindSortBeginRow(Resources.GIDS_fftAverageSpectrum, beginSearchRow, usedRange, out canSort);
                    if (!canSort)
                        SortErrorMessageBox(Resources.GIDS_couldntFindSortHeaderRow);
                }
                else if (ws.Name == Resources.GIDS_fftMeasurementHistoryMax)
                {
                    const int beginSearchRow = 20;
                    beginRow = FindSortBeginRow(Resources.GIDS_fftMaxSpectrum, beginSearchRow, usedRange, out canSort);
                    if (!canSort)
                        SortErrorMessageBox(Resources.GIDS_couldntFindSortHeaderRow);
                }
                if (canSort)
                {
                    var sortKey = new SortKey(activeCol, sortType, SortDataOption.Normal);
                    usedRange = usedRange[beginRow, 0, endRow, usedRange.ColumnCount - 1];
                    usedRange.Sort(SortOrientation.Rows, false, sortKey);
                }
            }
            catch (Exception e)
            {
                string msg = $"Sorting error occurred!{_cr}{_cr}Exception{_cr}{e.Message}{_cr}{_cr}Stack Trace{_cr}{e.StackTrace}";
                LogFileStd.WriteLog($"{DateTime.Now} -- {msg}");
                var messageBoxViewModel =
                    new MessageDialogViewModel
                    {
                        Title = Resources.GIDS_worksheetSortError,
                        Image = LDMessageBoxImage.Error,
                        Message = Resources.GIDS_sortingErrorOccurred
                    };
                DialogService.InvokeDialog(messageBoxViewModel);
            }
            finally
            {
                LDWorkbookView.ReleaseLock();
            }
        }
    }

    private int InsertModifiedStatisticsSection(IWorksheet ws, SlmRecord rec, int r, int c, IRange cells, bool ignoreEditBands)
    {
        try
        {
            int count = 0;
            foreach (var element in _lnMetricsList)
            {
                if (element.Count > 0)
                {
                    count = element.Count;
                    break;
                }
            }
            if (count > 0)
            {
                float period = rec.GetTimeHistorySamplePeriod();
                string samplePeriodStr = period < 1.0 ? $"{period * LDConstants.MilliPerSecond} ms" : $"{period} s";
                var heading = $"{Resources.GIDS_modifiedStatistics} " +
                              $" ({count} {Resources.GIDS_samples}, " +
                              $"Period: {samplePeriodStr})";
                r++;
                AddSectionHeadingRow(ws, r, c, heading, SpartanConstants.SpreadsheetDefaultLastColumn - 1);
                if (ignoreEditBands)
                {
                    cells[r, c, r, c + SpartanConstants.SpreadsheetDefaultLastColumn - 1].Interior.Color =
                        Color.FromArgb(255, 196, 98, 0);  // orange for edits ignored
                }
                else
                {
                    cells[r, c, r, c + SpartanConstants.SpreadsheetDefaultLastColumn - 1].Interior.Color =
                        Color.FromArgb(255, 102, 0, 0);  // dark reddish-brown
                }
                var startRow = r;

                int timeHistoryPeriodIndex = rec.MeasProperties.TimeHistoryPeriod.data;
                // The time history period has to be <= 1 second or an "off" interval.
                bool timeHistoryPeriodOk = timeHistoryPeriodIndex <= 5 ||
                                           (timeHistoryPeriodIndex >= 21 && timeHistoryPeriodIndex <= 23);
                // There need to be more than 100 time history records
                bool modifiedTHRecCountOk = _modifiedTHRecCount > 100;

                if (timeHistoryPeriodOk && modifiedTHRecCountOk)
                {
                    var unit = "dB";
                    string formula = string.Empty;
                    r++;
                    r++;
                    string ws_string = string.Empty;

                    // Collect the L-weight and detector info
                    var rmsWeight = rec.RmsWeightIndex;
                    var detector = rec.Integration == IntegrationMethod.Linear
                                        ? -1
                                        : (int)rec.DetectorIndex;
                    ws_string = SlmLegacy.MakeLWeightDetectorString((int)rmsWeight, detector, "");

                    // Set up the percentile Ln rows and data
                    for (int row = 0; row < SlmConstants.NumLns; row++)
                    {
                        if (rec.IsFrenchNf30Active())
                            formula = $"LNF {rec.LnValues[row]:F2}";
                        else
                            formula = $"{ws_string} {rec.LnValues[row]:F2}";
                        cells[r + row, c].Formula = formula;
                    }

                    // Insert Ldn header
                    ++c;

                    // The LDn starting column we'll need for formatting
                    var LDnstartCol = c;

                    try
                    {
                        // LDn Statistics
                        foreach (var element in _lnMetricsList)
                        {
                            if (element.THMetric != null)
                            {
                                ws_string = element.MetricName.Replace("*", "");
                                cells[r - 1, c].Formula = ws_string;
                                for (int row = 0; row < element.LnArray.Count; row++)
                                    cells[r + row, c].Formula = element.LnArray[row].ToString();
                                c++;
                            }
                        }
                    }
                    catch (Exception ex2)
                    {
                        Debug.WriteLine($"Exception in InsertModifiedStatisticsSection(): foreach (var element in _lnMetricsList): {_cr}{_cr}{ex2.Message}{_cr}{_cr}{ex2.StackTrace}");
                    }

                    cells[r - 1, LDnstartCol, r - 1, c].Font.Bold = true;
                    cells[r - 1, LDnstartCol, r - 1 + SlmConstants.NumLns, c].HorizontalAlignment = HAlign.Center;

                    // Fill in the unit string
                    for (int row = 0; row < SlmConstants.NumLns; row++)
                    {
                        cells[r + row, c].Formula = unit;
                    }
                }
                else  // statistics must be off or time history record count is low
                {
                    var explain = Resources.GIDS_statisticsNotComputed;
                    cells[++r, c].Formula = explain;
                    cells[r + 1, c].Formula = "";
                    cells[r + 2, c].Formula = "";
                    if (!timeHistoryPeriodOk)
                    {
                        explain = "     " + Resources.GIDS_timeHistoryPeriodGreaterThan1Second;
                        cells[++r, c].Formula = explain;
                    }
                    if (!modifiedTHRecCountOk)
                    {
                        explain = $"     {Resources.GIDS_numberOfTHRecordsLessThanMinimum} {100}";
                        cells[++r, c].Formula = explain;
                    }
                    cells[startRow + 1, c, startRow + 3, c].Font.Color = Color.FromArgb(255, 160, 160, 160);
                    cells[startRow + 1, c, startRow + 3, c].Font.Bold = false;
                    cells[startRow + 1, c, startRow + 3, c].Font.Size = 10;
                }
            }
        }
        catch (Exception e)
        {
            Debug.WriteLine($"Exception in InsertModifiedStatisticsSection(): {_cr}{_cr}{e.Message}{_cr}{_cr}{e.StackTrace}");
        }
        r += SlmConstants.NumLns;
        return r;
    }

    private static void SortErrorMessageBox(string message)
    {
        var messageBoxViewModelSort =
            new MessageDialogViewModel
            {
                Title = Resources.GIDS_worksheetSortError,
                Image = LDMessageBoxImage.Error,
                Message = message
            };
        DialogService.InvokeDialog(messageBoxViewModelSort);
    }

    private static int FindSortBeginRow(string heading, int beginRow, IRange cells, out bool canSort)
    {
        int foundRow = -1;
        var endSearchRow = Math.Min(cells.RowCount, beginRow + 30);
        for (var row = beginRow; row < endSearchRow; row++)
        {
            if ((string)cells[row, 0].Value == heading)
            {
                foundRow = row;
                break;
            }
        }
        canSort = foundRow >= 0;
        return foundRow + 2;
    }
    
    public void CheckIfClickInSortableArea(IRange selectedCell)
    {
        if (LDWorkbookView != null)
        {
            try
            {
                LDWorkbookView.GetLock();
                var row = selectedCell.Row;
                var ws = LDWorkbookView.ActiveWorkbook.ActiveWorksheet;
                var usedRange = ws.UsedRange;
                if (ws.Name == Resources.GIDS_measurementHistory || ws.Name == Resources.GIDS_eventHistory ||
                    ws.Name == Resources.GIDS_TIME_HISTORY || ws.Name == Resources.GIDS_statistics)
                {
                    SortEnabled = true;
                }
                else if (ws.Name == Resources.GIDS_fftOverall)
                {
                    const int beginSearchRow = 40;
                    SortEnabled = IsDataSortable(row, beginSearchRow, usedRange, Resources.GIDS_spectraData);
                }
                else if (ws.Name == Resources.GIDS_fftMeasurementHistoryAvg)
                {
                    const int beginSearchRow = 20;
                    SortEnabled = IsDataSortable(row, beginSearchRow, usedRange, Resources.GIDS_fftAverageSpectrum);
                }
                else if (ws.Name == Resources.GIDS_fftMeasurementHistoryMax)
                {
                    const int beginSearchRow = 20;
                    SortEnabled = IsDataSortable(row, beginSearchRow, usedRange, Resources.GIDS_fftMaxSpectrum);
                }
                else
                {
                    SortCommandToolTip = Resources.GIDS_sortingNotAvailableThisWorksheet;
                }
            }
            catch (Exception)
            {
                // ignored
            }
            finally
            {
                LDWorkbookView.ReleaseLock();
            }
        }
    }

    private bool IsDataSortable(int rowNumber, int beginSearchRow, IRange cells, string dataHeaderRow)
    {
        bool canSort;
        var beginRow = FindSortBeginRow(dataHeaderRow, beginSearchRow, cells, out canSort);
        canSort = !(beginRow < 0 || rowNumber < beginRow);
        if (!canSort)
            SortCommandToolTip = '\'' + dataHeaderRow + "' " + Resources.GIDS_dataBelowMayBeSorted;
        return canSort;
    }

    /// <summary>
    /// Gets the Comments from the record list once loaded and puts them in the spreadsheet.
    /// </summary>
    public void InsertCommentsFromFileIntoWorksheet(ILDRecordWithMetaRecord<IMetaDataRecord> rec)
    {
        try
        {
            var modifiedMetaRec = false;
            LDWorkbookView.GetLock();
            var markers = rec.MetaRec.MarkersBlock.Markers;
            if (markers != null && markers.Count() > 0)
            {
                var markerInfoList = markers.ToList();

                foreach (var markerInfo in markerInfoList)
                {
                    modifiedMetaRec = false;
                    var vtWsName =
                        NotesUtility.GetLocalizedWorksheetName(markerInfo.Worksheet);
                    var vtWs = LDWorkbookView.ActiveWorkbook.Worksheets[vtWsName];
                    if (vtWs != null)
                    {
                        if (rec is SpartanRecord spartanRec) 
                        {
                            if (0 >= markerInfo.Row && 0 >= markerInfo.Column)
                            {
                                NotesUtility.FindRowAndColumn(spartanRec, markerInfo);
                                modifiedMetaRec = true;
                            }
                        }
                        else if (rec is SlmRecord slmRec)
                        {
                            markerInfo.Column = -1;
                            NotesUtility.FindRowAndColumn(slmRec, vtWs, markerInfo);
                        }
                        var offset = modifiedMetaRec ? 0 : 1;
                        vtWs.Cells[markerInfo.Row - offset, markerInfo.Column - 1].Value = markerInfo.Content;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            LogFileStd.WriteLog($"DrasaVexViewModel.cs: InsertCommensIntoWorksheet(): Exception: {ex.Message}{_cr}Stack Trace: {ex.StackTrace}"); 
        }
        finally
        {
            LDWorkbookView.ReleaseLock();
        }
    }
    public void InsertOrUpdateCommentInSpreadsheet(IMarkerInfo markerInfo, ILDRecord record)
    {
        var marker = markerInfo as MarkerInfo;

        if (marker != null)
        {
            try
            {
                bool tmsEnabled = record.TmsEnabled;
                var recWithMeta = (ILDRecordWithMetaRecord<IMetaDataRecord>)record;
                LDWorkbookView.GetLock();
                var wsName = NotesUtility.GetLocalizedWorksheetName(marker.Worksheet);
                var ws = LDWorkbookView.ActiveWorkbook.Worksheets[wsName];
                if (ws != null)
                {
                    if (!tmsEnabled)
                        tmsEnabled = record.TmsEnabled;

                    if (recWithMeta == null)
                        recWithMeta = ConvertRecToILDRecordWithMeta();

                    if (marker.Row <= 0 || marker.Column <= 0)
                    {
                        if (recWithMeta != null)
                        {
                            if (recWithMeta is SpartanRecord spartanRec)
                                NotesUtility.FindRowAndColumn(spartanRec, marker);
                            else if (recWithMeta is SlmRecord slmRec)
                                NotesUtility.FindRowAndColumn(slmRec, ws, marker);
                        }
                    }
                    if (marker.UnixTimeStampMs == 0)
                    {
                        int timeStampCol = NotesUtility.FindTimeStampColumn(ws);
                        NotesUtility.SetMarkerTimeStamp(ws, marker, timeStampCol, tmsEnabled);
                    }
                    var metaRec = recWithMeta.MetaRec;
                    if (metaRec != null)        // should never be null, but just in case
                    {
                        var index = metaRec.MarkersBlock.Markers
                            .FindIndex(0, metaRec.MarkersBlock.Markers.Count, 
                                x => x.Worksheet == marker.Worksheet && x.UnixTimeStampMs == marker.UnixTimeStampMs);
                        if (index >= 0)
                        {
                            if (string.IsNullOrEmpty(marker.Content))
                            {
                                metaRec.MarkersBlock.Markers.RemoveAt(index);
                            }
                            else
                            {
                                metaRec.MarkersBlock.Markers[index].Content = marker.Content;
                            }
                            NotesUtility.SendCommentToWorksheet(LDWorkbookView, recWithMeta, marker);
                        }
                        else if (!string.IsNullOrEmpty(marker.Content))
                        {
                            metaRec.MarkersBlock.Markers.Add(marker);
                            NotesUtility.SendCommentToWorksheet(LDWorkbookView, recWithMeta, marker);
                        }
                        metaRec.IsModified = true;
                    }
                }
            }
            catch (Exception ex)
            {
                LogFileStd.WriteLog($"DrasaVexViewModel.cs: InsertCommensIntoWorksheet(): Exception: {ex.Message}{_cr}Stack Trace: {ex.StackTrace}");
            }
            finally
            {
                LDWorkbookView.ReleaseLock();
            }
        }
    }

    public void CheckIfInCommentableArea()
    {
        InsertCommentEnabled = false;
        InsertCommentVisible = System.Windows.Visibility.Collapsed;
        if (LDWorkbookView != null)
        {
            try
            {
                LDWorkbookView.GetLock();
                var ws = LDWorkbookView.ActiveWorkbook.ActiveWorksheet;
                if ((SlmRec != null && SlmRec.Mode == InstrumentMode.Slm) || SpartanRec != null)
                {
                    InsertCommentVisible = System.Windows.Visibility.Visible;
                    bool eligibleSheet = false;
                    if (SlmRec != null)
                    {
                        eligibleSheet = ws.Name == Resources.GIDS_measurementHistory ||
                                        ws.Name == Resources.GIDS_eventHistory ||
                                        ws.Name == Resources.GIDS_TIME_HISTORY;
                    }
                    else if (SpartanRec != null)
                    {
                        eligibleSheet = ws.Name == Resources.GIDS_TIME_HISTORY;
                    }
                    if (eligibleSheet)
                    {
                        string addr = LDWorkbookView.ActiveCell.ToString();
                        int row = int.Parse(addr[(addr.LastIndexOf("$") + 1)..]);
                        var userRange = LDWorkbookView.ActiveWorkbook.ActiveWorksheet.UsedRange;
                        if (row <= userRange.RowCount)
                        {
                            InsertCommentEnabled = true;
                            InsertCommentToolTip = Resources.GIDS_commentWillBeInsertedAtRight;
                        }
                        else
                        {
                            InsertCommentEnabled = false;
                            InsertCommentToolTip = Resources.GIDS_commentsOnlyOnRowsWithData;
                        }
                    }
                    else
                    {
                        InsertCommentEnabled = false;
                        InsertCommentToolTip = $"{Resources.GIDS_commentsInsertedOnlyInFollowing}{_cr}{_cr}    {Resources.GIDS_measurementHistory}" +
                                               $"{_cr}    {Resources.GIDS_eventHistory}{_cr}    {Resources.GIDS_TIME_HISTORY}";
                    }
                }
            }
            catch (Exception)
            {
                // ignored
            }
            finally
            {
                LDWorkbookView.ReleaseLock();
            }
        }
    }

    public bool IsEditAllowed(WorkbookView wbv)
    {
        bool editAllowed = false;
        try
        {
            if (wbv != null)
            {
                wbv.GetLock();
                var mergingCells = wbv.RangeSelection.MergeCells;

                if (wbv.RangeSelection.CellCount == 1 | mergingCells)
                {
                    var cell = wbv.RangeSelection.Address;
                    if (mergingCells)
                        // Just choose the top-left corner
                        cell = cell.Substring(0, cell.IndexOf(":"));
                       
                    editAllowed = IsCellEditAllowed(wbv.ActiveWorksheet, cell);
                }
            }
        }
        finally
        {
            wbv?.ReleaseLock();
        }
        return editAllowed;
    }

    public bool IsCellEditAllowed(IWorksheet ws, string selectedCell)
    {
        bool editAllowed = false;

        // Only process selctions of range of one cell. Multiple selection of cells is not allowed.
        var wsName = ws.Name;
        if (!selectedCell.Contains(":"))
        {
            bool IsOkToEditSheet = wsName == Resources.GIDS_summary;
            bool isSessionLog = wsName == GIDS_sessionLog;
            bool IsOkToEditCell = IsOkToEditSheet || isSessionLog;
            bool IsCellSelection = selectedCell.StartsWith("$B");
            if (IsOkToEditCell)
            {
                if (IsOkToEditSheet && IsCellSelection)
                {
                    GetMeterTypeFromFile();
                    var row = FindRowContainingStringInColumn1(ws, GIDS_USER);
                    if (row > 0)
                    {
                        editAllowed = selectedCell.EndsWith($"${row}") ||
                                      selectedCell.EndsWith($"${row + 1}") ||
                                      selectedCell.EndsWith($"${row + 2}") ||
                                      selectedCell.EndsWith($"${row + 3}");
                    }
                }
                // The header row moves down by one when A1 is merged
                int row1 = (ws.Cells["A1"].MergeCells) ? 2 : 1;
                if (IsInSessionLogNotes(ws, selectedCell, row1))
                {
                    int row = int.Parse(selectedCell[(selectedCell.LastIndexOf('$') + 1)..]);
                    
                    // Only rows below the header whose first column holds a string can be edited
                    editAllowed = (!string.IsNullOrEmpty(ws.Cells[row - 1, 0].Value?.ToString()) && row > row1);
                }
            }
            else
            {
                editAllowed = editAllowed || CheckIfInMarkerCell(ws, selectedCell);
            }

        }
        return editAllowed;
    }

    public static bool IsInSessionLogNotes(IWorksheet worksheet, string selectedCell, int headerRow)
    {
        bool isSessionLog = worksheet.Name == GIDS_sessionLog;
        int row1col = FindColumnContainingStringInRow(worksheet, GIDS_NOTES, headerRow, 15);
        string row1colStr = string.Empty;
        if (row1col != -1)
            row1colStr = SpreadsheetHelpers.ConvertColumnNumberToLetters(row1col);
        return isSessionLog && row1col != -1 && selectedCell.StartsWith("$" + row1colStr);
    }

    private static int FindRowContainingStringInColumn1(IWorksheet ws, string rowString = "", uint maxRow = 0)
    {
        int retVal = -1;
        if (maxRow == 0)
        {
            maxRow = 30;
        }
        for (var rowIdx = 0; rowIdx < maxRow; rowIdx++)
        {
            if ((string)ws.Cells[rowIdx, 0].Value == rowString)
            {
                retVal = rowIdx;
                break;
            }
        }
        return retVal + 1;
    }

    /// <summary>
    /// Finds the column containing the search string on a specific row.
    /// </summary>
    /// <param name="worksheet">Input worksheet.</param>
    /// <param name="searchString">The string to search for.</param>
    /// <param name="row">
    /// The row to search for in (1-based version).
    /// (This is used, because most other callers of this static method use row + 1).
    /// </param>
    /// <param name="maxCol">The maximum column to search.</param>
    /// <returns>
    /// The zero-based column of the first occurrence of the search string in the search range. Returns -1 if not found.
    /// </returns>
    private static int FindColumnContainingStringInRow(IWorksheet worksheet, string searchString, int row, 
        int maxCol = 0)
    {
        var retValue = -1;
        if (worksheet != null)
        {
            var cell = worksheet.Range.Rows[row - 1, 0, row - 1, maxCol]
                .Find(searchString, null, FindLookIn.Values, LookAt.Whole, SearchOrder.ByRows,
                    SearchDirection.Next, true);
            if (cell != null)
                retValue = cell.Column;
        }

        return retValue;
    }
}
