/*
 * Presents an instrument record (SLM, HVM or Spartan) in a spreadsheet view, and lets the user
 * sort sheets and edit row comments. WorkbookLoaded runs once the view is ready and handles only
 * the first record it finds, in the order HVM, SLM, Spartan. Depending on that record, it applies
 * edit bands, hides time-history columns, formats comment columns, or recalculates the SLM
 * summary. After a recalculation, CompareResults colours each recalculated summary cell green when
 * it matches the original block and red when it differs. Every workbook access is wrapped in
 * GetLock/ReleaseLock on the workbook view, with the release in a finally block.
 */
using LDConstants = BrireTo.SDK.LorvaDex.Core.SlmConstants;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrireTo.SelmeVex.DrasaVex.Views;
using BrireTo.Modules.LDAudioPlayer;
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.MimeMex.Properties;
using Microsoft.Win32;
using Newtonsoft.Json;
using SpreadsheetGear;
using SpreadsheetGear.Windows.Controls;
using static BrireTo.SDK.LorvaDex.Utilities.SpreadsheetHelpers;

namespace BrireTo.SelmeVex.DrasaVex
{
    [SupportedOSPlatform("windows10.0.19041")]
    public partial class DrasaVex : ObservableObject, IDrasaVex, IDisposable
    {
       
        #region Constants

        private const int SLM_SPSHEET_HDR_ROWS = 1;

        #endregion Constants

        // To detect redundant calls to the finalizer
        private bool _disposedValue;
        private bool _hasModifiedSummary = false;
        private int[] _exclusionsOverlay;
        private float[] _offsetOverlay;
        private int _includedIntervals;
        private int _editBandsApplied;
        private readonly string _cr = Environment.NewLine;
        private int _modifiedResultsRow;
        private SummaryData _summaryData = new SummaryData();
        private readonly List<Color> _weightShadings = new List<Color> { Colors.FloralWhite, Colors.Azure, Colors.GhostWhite };
        private bool _pinMetrics;
        private bool _groupMetrics;
        private int _modifiedTHRecCount;
        /// <summary>
        /// Number of measurement-metric rows in the recalculated summary block; CheckMandMs loops
        /// over this many rows, and CompareResults uses it to find the event-metrics rows below
        /// them.
        /// </summary>
        private int _numMeasurementMetricsRows;
        /// <summary>
        /// Chosen once in the constructor: NonLimited when the HVM record is in dB, otherwise
        /// ClipToZero.
        /// </summary>
        private Func<double, double> _limiter;
        /// <summary>
        /// False whenever there is no HVM record, because the null-conditional comparison then
        /// yields false.
        /// </summary>
        private readonly bool _isUnits_dB;
        private List<LnMetric> _lnMetricsList = new List<LnMetric>();
        private List<int> _recordNums = new List<int>();
        private LDAudioPlayer _ldAudioPlayer;
        private SlmRecord _slmRec;
        private IDataStoreProvider _dataStoreProvider;
        private readonly MarineMammalsProtection _marineMammalsProtection;
        private readonly ILogProvider _logProvider;
        private readonly IPersistenceManager _cache;
        private readonly ILogFile _log;
        private SlmRecord _modifiedSlmRecord;
        private HvmRecord _hvmRec;
        private HvmRecord _modifiedHvmRecord;
        private SpartanRecord _spartanRec;
        private WorkbookView _ldWorkbookView;
        private DrasaVexView _drasaVexView;
        private bool _isModified;
        private bool _sortEnabled;
        private bool _insertCommentEnabled;
        private Visibility _insertCommentVisible;
        private string _insertCommentToolTip;
        private string _sortCommandToolTip;
        private RelayCommand<string> _sortCommand;
        private RelayCommand<string> _insertCommentCommand;
        private int _rt60ModifiedRow;

        #region Utility Properties and Commands

        public List<int> RecordNums
        {
            get => _recordNums;
            set => SetProperty(ref _recordNums, value);
        }

        public LDAudioPlayer LDAudioPlayer 
        { 
            get => _ldAudioPlayer;
            set => SetProperty(ref _ldAudioPlayer, value);
        }

        public List<(int, int, string)> CellsToDelete { get; set; } = [];

        /// <summary>
        /// Set with an "as" cast, so it is null when the supplied notes object does not implement
        /// the generic WorkbookView/IWorksheet interface.
        /// </summary>
        public INotes<WorkbookView, IWorksheet> NotesUtility { get; }

        public SlmRecord SlmRec
        {
            get => _slmRec;
            set => SetProperty(ref _slmRec, value);
        }

        public SlmRecord ModifiedSlmRecord
        {
            get => _modifiedSlmRecord;
            set => SetProperty(ref _modifiedSlmRecord, value);
        }

        public HvmRecord HvmRec
        {
            get => _hvmRec;
            set => SetProperty(ref _hvmRec, value);
        }

        public HvmRecord ModifiedHvmRecord
        {
            get => _modifiedHvmRecord;
            set => SetProperty(ref _modifiedHvmRecord, value);
        }

        public SpartanRecord SpartanRec
        {
            get => _spartanRec;
            set => SetProperty(ref _spartanRec, value);
        }

        public WorkbookView LDWorkbookView
        {
            get => _ldWorkbookView;
            set => SetProperty(ref _ldWorkbookView, value);
        }

        /// <summary>
        /// A non-null view fills LDWorkbookView only if none is set yet, so an existing workbook
        /// view is kept; assigning null clears the workbook view as well.
        /// </summary>
        public DrasaVexView DrasaVexView
        {
            get => _drasaVexView;
            set
            {
                SetProperty(ref _drasaVexView, value);

                if (_drasaVexView != null)
                {
                    if (LDWorkbookView == null && _drasaVexView != null)
                        LDWorkbookView = _drasaVexView.GetWorkBookView();
                }
                else
                    LDWorkbookView = null;
            }
        }

        #endregion Utility Properties and Commands

        #region Observable Properties

        public bool IsModified
        {
            get => _isModified;
            set => SetProperty(ref _isModified, value);
        }

        public bool SortEnabled
        {
            get => _sortEnabled;
            set => SetProperty(ref _sortEnabled, value);
        }

        public bool InsertCommentEnabled
        {
            get => _insertCommentEnabled;
            set => SetProperty(ref _insertCommentEnabled, value);
        }

        public Visibility InsertCommentVisible
        {
            get => _insertCommentVisible;
            set => SetProperty(ref _insertCommentVisible, value);
        }

        public string InsertCommentToolTip
        {
            get => _insertCommentToolTip;
            set => SetProperty(ref _insertCommentToolTip, value);
        }

        public string SortCommandToolTip
        {
            get => _sortCommandToolTip;
            set => SetProperty(ref _sortCommandToolTip, value);
        }

        #endregion Observable Properties

        #region Commands

        /// <summary>
        /// Created lazily on first access; any parameter other than exactly "Descending", null
        /// included, sorts ascending.
        /// </summary>
        public RelayCommand<string> SortCommand => _sortCommand ??= new RelayCommand<string>(sortingType =>
        {
            if (sortingType == "Descending")
                SortWorksheet(SortOrder.Descending);
            else
                SortWorksheet(SortOrder.Ascending);
        });

        public RelayCommand<string> InsertCommentCommand
        {
            get
            {
                // Prefills the comment dialog with the selected row's current comment, read from
                // the last used column of the active sheet, and then writes the edited text back.
                return _insertCommentCommand ??= new RelayCommand<string>(empty =>
                {
                    var cmt = string.Empty;
                    var comment = string.Empty;

                    try
                    {
                        // The lock covers only the reads; the finally block releases it before the
                        // modal dialog opens, so the lock is never held while waiting on the user.
                        LDWorkbookView.GetLock();
                        var worksheet = LDWorkbookView.ActiveWorkbook.ActiveWorksheet;
                        var address = LDWorkbookView.RangeSelection.Address;
                        var sheetName =
                            address[..(address.LastIndexOf('$'))].Replace("$", "");
                        // Takes the row from the text after the last '$' in the address and makes
                        // it zero-based below, e.g. "$B$12" gives rowNum 12 and reads worksheet
                        // row 11.
                        var rowNum = int.Parse(address[(address.LastIndexOf('$') + 1)..]);
                        // Comments are expected in the last used column, at zero-based index
                        // ColumnCount - 1.
                        var col = worksheet.UsedRange.ColumnCount - 1;
                        cmt = (string)worksheet.Cells[rowNum - 1, col].Value;
                    }

                    finally
                    {
                        LDWorkbookView.ReleaseLock();
                    }

                    // A trailing space is added so that text typed at the end follows the existing
                    // comment.
                    if (!string.IsNullOrEmpty(cmt))
                        comment = cmt + " ";
                    else
                        comment = "";

                    var enterComment = new CommentEntryView(comment)
                    {
                        Owner = Application.Current.MainWindow
                    };

                    // A cancelled or closed dialog returns false or null, and then nothing is
                    // written.
                    if (enterComment.ShowDialog() != true)
                        return;

                    comment = enterComment.Comment;

                    InsertCommentFromSpreadsheet(comment, "");
                });
            }
        }

        #endregion Commands

        /// <summary>
        /// Delegates with a null SLM record and default HVM and Spartan records, so WorkbookLoaded
        /// finds no record to process.
        /// </summary>
        public DrasaVex(IDataStoreProvider dataStoreProvider, MarineMammalsProtection marineMammalsProtection, INotes notesUtility,
            ILogProvider logProvider,IPersistenceManager cache) : this(dataStoreProvider, marineMammalsProtection, notesUtility, logProvider,cache, null) { }

        public DrasaVex(IDataStoreProvider dataStoreProvider, MarineMammalsProtection marineMammalsProtection, INotes notesUtility,
            ILogProvider logProvider,IPersistenceManager cache,SlmRecord slmRec, HvmRecord hvmRec = null,SpartanRecord spartanRec = null)
        {
            _dataStoreProvider = dataStoreProvider;
            _marineMammalsProtection = marineMammalsProtection;
            _logProvider = logProvider;
            _cache = cache;
            // Stays null when no log provider is supplied.
            _log = _logProvider?.GetLog(LogType.FileProcessing);
            NotesUtility = notesUtility as INotes<WorkbookView, IWorksheet>;
           SlmRec = slmRec;
            HvmRec = hvmRec;
            SpartanRec = spartanRec;
            _isUnits_dB = HvmRec?.SelectedUnits == HvmUnits.dB;
            _limiter = _isUnits_dB ? NonLimited : ClipToZero;
        }

        /// <summary>
        /// Declared async void, so callers cannot await it; an exception thrown after an await
        /// surfaces on the captured context instead of reaching the caller.
        /// </summary>
        public async void WorkbookLoaded(DrasaVexView drasaVexView)
        {
            DrasaVexView = drasaVexView;
            // Covers the case where the DrasaVexView setter kept an earlier workbook view or got
            // none.
            if (LDWorkbookView == null)
                LDWorkbookView = DrasaVexView.GetWorkBookView();
            
            if (LDWorkbookView != null)
            {
                LDWorkbookView.MouseUp += DataViewSpreadSheet_MouseUp;

                // An HVM record takes priority: only its edit bands are applied, and the SLM and
                // Spartan branches are skipped.
                if (HvmRec != null)
                {
                    ApplyEditBands(HvmRec);
                    return;
                }

                if (SlmRec != null)
                {
                    // Both options default to false when they are absent from the cache.
                    _pinMetrics = _cache.Get("Options", "PinMetrics", false);
                    _groupMetrics = _cache.Get<bool>("Options", "GroupMetrics", false);

                    if (SlmRec.Mode == InstrumentMode.Slm)
                    {
                        var wb = LDWorkbookView.ActiveWorkbook;

                        try
                        {
                            LDWorkbookView.GetLock();
                            if (_pinMetrics)
                            {
                                int nMaxRows = LDConstants.MaxExcelRows;
                                int totRecords = SlmRec.THMngr.NumTHRecords;
                                // A time history longer than the row limit is split across sheets,
                                // e.g. a limit of 1,000,000 rows and 2,500,000 records give 3
                                // sheets named "<name> 1" to "<name> 3"; a single sheet keeps the
                                // bare name.
                                var nSheets = (int)Math.Ceiling((double)totRecords / nMaxRows);
                                var foo = _cache.Get<bool>("Options", "ExportFilesToXlsx", false);
                                for (var i = 0; i < nSheets; ++i)
                                {
                                    var nRecs = totRecords < nMaxRows ? totRecords : nMaxRows;
                                    totRecords -= nRecs;
                                    var timeHistWS = nSheets <= 1 ? wb.Worksheets[Resources.GIDS_TIME_HISTORY] :
                                        wb.Worksheets[$"{Resources.GIDS_TIME_HISTORY} {i + 1}"];
                                    // A sheet that is not found is skipped rather than treated as
                                    // an error.
                                    if (timeHistWS != null)
                                        Tools.HideColumns(timeHistWS);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // The exception is logged and not rethrown, so the comment formatting
                            // below still runs.
                            LogFileStd.WriteLog($"Exception in DrasaVex.cs, WorkbookLoaded():{_cr}" +
                                            $"Exception: {ex.Message}{_cr}Stack Trace: {ex.StackTrace}");
                        }
                        finally
                        {
                            LDWorkbookView.ReleaseLock();
                        }

                        // Each call takes and releases the lock itself, which is why these calls
                        // sit outside the locked block above.
                        SetCommentFormat(Resources.GIDS_measurementHistory);
                        SetCommentFormat(Resources.GIDS_eventHistory);
                        SetCommentFormat(Resources.GIDS_mm_eventHistory);
                        SetCommentFormat(Resources.GIDS_TIME_HISTORY);
                    }

                    //only recalculate the summary when explicitly permitted in the environment settings
                    if (LDEnvironmentLegacy.ShowRecalcSection && SlmRec.Mode == InstrumentMode.Slm)
                    {
                        try
                        {
                            LDWorkbookView.GetLock();
                            var sumWS = LDWorkbookView.ActiveWorkbook.Worksheets[Resources.GIDS_summary];
                            // The recalculation must come first, because CompareResults reads the
                            // recalculated rows that it writes next to the original results.
                            RecalculateSlmSummary(sumWS, _groupMetrics, true);
                            CompareResults(sumWS);
                        }
                        finally
                        {
                            LDWorkbookView.ReleaseLock();
                        }
                    }

                    // Returning here keeps an SLM record from also reaching the Spartan branch.
                    return;
                }

                if (SpartanRec != null)
                {
                    // Any model string containing "730" counts as this model.
                    var isFm730 = SpartanRec.Model.Contains("730");

                    // Long time histories get the special shading and shorter FM730 ones get bump
                    // exclusion bands; both run on the thread pool, and the method resumes on the
                    // captured context after the await.
                    if (SpartanRec.TimeHistory.Count > SpartanConstants.SaxThreshold)
                        await Task.Run(() => { SpartanApplySpecialShading(SpartanRec); });

                    else if (isFm730)//if sax not valid, apply bump exclusions ** SAX is pretty fast for bump sensor as the filter mask is 5 bands wide
                        await Task.Run(() => { ApplyBumpExclusionBands(SpartanRec); });

                    // Check to see if there are cell metas and these need to be updated
                    if (SpartanRec.MetaRec.IsModified)
                    {
                        // The flag is cleared after writing so the same metadata is not written
                        // again on a later load.
                        SpartanRec.MetaRec.WriteToFile();
                        SpartanRec.MetaRec.IsModified = false;
                    }
                    //check to see if there are exclusion ranges and apply them
                    if (SpartanRec.HasEditBands)
                        ApplyEditBands(SpartanRec);
                }
            }
            else
                throw (new Exception("Why was DataViewSpreadSheet NULL?????"));
        }

        /// <summary>
        /// Looks for the "Results" header near row 52 and the "Test Time" header near row 128, then
        /// compares fixed-offset blocks below each header; if either header is missing (-1),
        /// nothing is coloured.
        /// </summary>
        private void CompareResults(IWorksheet ws)
        {
            var origRow = 52;
            var modRow = 128;

            var rows = ws.UsedRange.RowCount;
            var orgResultsRow = FindHeaderRow(ws, "Results", origRow);
            var modResultsRow = FindHeaderRow(ws, "Test Time", modRow);

            if (orgResultsRow > 0 && modResultsRow > 0)
            {
                // Arguments are: original start row, row count, first and last column,
                // recalculated start row, column offset, and decimal places for rounding; the
                // logger block below rounds to 3 places.
                CompareRange(ws, orgResultsRow + 1, 2, 0, 3, modResultsRow + 1, 0, 1); //event info
                CompareRange(ws, orgResultsRow + 3, 1, 0, 3, modResultsRow + 3, 0, 3); //logger
                CompareRange(ws, orgResultsRow + 4, 3, 0, 3, modResultsRow + 4, 0, 1); //calibration

                CompareRange(ws, orgResultsRow + 17, 2, 0, 8, modResultsRow + 8, 0, 1); //broadband levels
                CompareRange(ws, orgResultsRow + 20, 3, 0, 2, modResultsRow + 11, 0, 1); //spectrum info
                CompareRange(ws, orgResultsRow + 26, 2, 0, 6, modResultsRow + 15, 0, 1); //levels

                // Measurement metrics are matched by name rather than by position, because the
                // recalculated block may list them in a different order.
                CheckMandMs(ws, orgResultsRow + 28, _numMeasurementMetricsRows + 2, 0, 6, modResultsRow + 17);

                int selectedHPer = SlmRec.MeasProperties.TimeHistoryPeriod.data;
                // && binds tighter than ||, so event metrics are compared for periods up to 5 or
                // from 21 to 23, e.g. 3 and 22 qualify but 10 does not.
                if (selectedHPer <= 5
                    || selectedHPer >= 21
                    && selectedHPer <= 23)
                {
                    CompareRange(ws, orgResultsRow + 41, 6, 0, 0, modResultsRow + _numMeasurementMetricsRows + 21, 0, 1); //event metrics
                    // Original columns 1 to 2 are compared with recalculated columns 9 to 10,
                    // because of the column offset of 8.
                    CompareRange(ws, orgResultsRow + 41, 6, 1, 2, modResultsRow + _numMeasurementMetricsRows + 21, 8, 1); //event metrics
                }
            }
        }

        /// <summary>
        /// Compares cells pairwise as text after rounding doubles, e.g. 45.04 and 45.01 both round
        /// to 45.0 at 1 place and match, while 45.06 becomes 45.1 and mismatches. Two empty cells
        /// count as a match and exactly one empty cell as a mismatch. The recalculated cell turns
        /// red on a mismatch and green on a match. Returns true only if every cell matched.
        /// </summary>
        private bool CompareRange(IWorksheet ws, int orgRow, int rowCnt, int colBeg, int colEnd, int modRow, int modColOffset = 0,
            int roundToPlaces = 1)
        {
            var result = true;

            for (int rOffSet = 0; rOffSet < rowCnt; rOffSet++)
            {
                for (int c = colBeg; c <= colEnd; c++)
                {
                    var a = ws.Cells[orgRow + rOffSet, c].Value;
                    var b = ws.Cells[modRow + rOffSet, c + modColOffset].Value;
                    if (a != null && a.GetType() == typeof(double))
                        a = Math.Round((double)a, roundToPlaces);

                    if (b != null && b.GetType() == typeof(double))
                        b = Math.Round((double)b, roundToPlaces);

                    bool aIsNull = a == null;
                    bool bIsNull = b == null;
                    bool bothAreNull = aIsNull && bIsNull;
                    bool eitherIsNull = aIsNull || bIsNull;

                    if (!bothAreNull && (eitherIsNull || a.ToString() != b.ToString()))
                    {
                        //set color to red
                        ws.Cells[modRow + rOffSet, c + modColOffset].Interior.Color = Color.FromArgb(255, 179, 179);
                        ws.Cells[modRow + rOffSet, c + modColOffset].Font.Color = Colors.Red;
                        result = false;
                        continue;
                    }

                    //set color to green
                    ws.Cells[modRow + rOffSet, c + modColOffset].Interior.Color = Color.FromArgb(230, 255, 236);
                    ws.Cells[modRow + rOffSet, c + modColOffset].Font.Color = Colors.Green;
                }
            }

            return result;
        }

        /// <summary>
        /// For each recalculated metric row, scans the first 8 original rows for the same name in
        /// column 0 and compares columns 0 to 6 of the first match; rows without a match are left
        /// uncoloured. Returns true if any compared row matched fully.
        /// </summary>
        private bool CheckMandMs(IWorksheet ws, int curOrgRow, int rowCnt, int colBeg, int colEnd, int curModRow)
        {
            bool result = false;
            for (int rOffSet = 0; rOffSet < _numMeasurementMetricsRows; rOffSet++)
            {
                var currModMetric = ws.Cells[curModRow + rOffSet, 0].Value;

                for (int i = 0; i < 8; i++)
                {
                    var currOrgMetric = ws.Cells[curOrgRow + i, 0].Value;
                    if (currOrgMetric != null && currModMetric != null && currOrgMetric.Equals(currModMetric))
                    {
                        result |= CompareRange(ws, curOrgRow + i, 1, 0, 6, curModRow + rOffSet, 0, 1);
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Tries the start row first, then widens the search one row at a time, checking below
        /// before above, so a tie goes to the lower row. E.g. start 52 and header at 50: step 1
        /// checks 53 and 51, step 2 checks 54 and then finds 50. After 30 steps it returns -1.
        /// </summary>
        private int FindHeaderRow(IWorksheet ws, string headerText, int startingRow)
        {
            int result = startingRow;
            int nextRow = 1;
            bool foundIt = false;

            if (ws.Cells[startingRow, 0].Value != null &&
                ((string)ws.Cells[startingRow, 0].Value).StartsWith(headerText))
            {
                result = startingRow;
                return result;
            }

            do
            {
                string forward = (string)ws.Cells[startingRow + nextRow, 0].Value;
                string reverse = (string)ws.Cells[startingRow - nextRow, 0].Value;

                if (forward != null && forward.StartsWith(headerText))
                {
                    result = startingRow + nextRow;
                    break;
                }

                if (reverse != null && reverse.StartsWith(headerText))
                {
                    result = startingRow - nextRow;
                    break;
                }

                nextRow++;
                if (nextRow > 30)
                {
                    result = -1;
                    break;
                }
                
            } while (!foundIt);

            return result;
        }

        /// <summary>
        /// Formats the comment column as text, left-aligned, 60 wide and wrapped. A missing sheet
        /// simply returns, and the finally block still releases the lock.
        /// </summary>
        private void SetCommentFormat(string worksheetName)
        {
            try
            {

                LDWorkbookView.GetLock();
                var wb = LDWorkbookView.ActiveWorkbook;
                var cmtWS = wb.Worksheets[worksheetName];

                if (cmtWS == null)
                    return;

                var col = cmtWS.UsedRange.ColumnCount - 1;
                // On this sheet the comment column is located by the helper, starting from the
                // last used column's letter, instead of assuming it is the last column.
                if (worksheetName == Resources.GIDS_mm_eventHistory)
                {
                    var letter = ConvertColumnNumberToLetters(col);
                    var cmtCol = GetCommentColumn(cmtWS, letter);
                    col = ConvertColumnLetterToNumber(cmtCol);
                }

                var rows = cmtWS.UsedRange.RowCount;
                var cmt = cmtWS.Cells[0, col, rows, col];
                cmt.EntireColumn.NumberFormat = "@";
                cmt.HorizontalAlignment = HAlign.Left;
                cmt.ColumnWidth = 60;
                cmt.WrapText = true;
            }
            catch (Exception ex)
            {
                LogFileStd.WriteLog($"Exception in SetCommentFormat():{_cr}" +
                                $"Exception: {ex.Message}{_cr}Stack Trace: {ex.StackTrace}");
            }
            finally
            {
                LDWorkbookView.ReleaseLock();
            }
        }

        public System.Windows.Threading.Dispatcher GetDispatcher()
            => LDWorkbookView.Dispatcher;

        /// <summary>
        /// These expose the same workbook lock that the methods here use, so each GetLock must be
        /// paired with a ReleaseLock.
        /// </summary>
        public void GetLock() => LDWorkbookView.GetLock();

        public void ReleaseLock() => LDWorkbookView.ReleaseLock();

        /// <summary>
        /// Acts only when fromSpreadsheet is true. Off the UI thread it re-posts itself to the
        /// view's dispatcher without waiting; there CheckAccess succeeds, editing ends, and the
        /// general info is read back. With no workbook view it does nothing. Exceptions are only
        /// written to the console.
        /// </summary>
        public void EndEdit(bool fromSpreadsheet)
        {
            try
            {
                if (fromSpreadsheet)
                {
                    if (LDWorkbookView?.Dispatcher?.CheckAccess()==true)
                    {
                        LDWorkbookView.EndEdit();
                        GetGeneralInfoFromSpreadsheet();
                    }
                    else
                    {
                       LDWorkbookView?.Dispatcher?.BeginInvoke(new Action(() =>
                       {
                           EndEdit(fromSpreadsheet);
                       }));
                    }
                }
                
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message + "\n" + e.StackTrace);
            }
        }

        /// <summary>
        /// Reports the worksheet's full grid dimensions, not the used range.
        /// </summary>
        public int GetRowCount() =>
            LDWorkbookView.ActiveWorkbook.ActiveWorksheet.Cells.RowCount;

        public int GetColumnCount() =>
            LDWorkbookView.ActiveWorkbook.ActiveWorksheet.Cells.ColumnCount;

        /// <summary>
        /// Resolves the localized sheet name through NotesUtility before the lookup.
        /// </summary>
        public object GetWorksheet(string workSheetName)
        {
            var text = NotesUtility.GetLocalizedWorksheetName(workSheetName);
            return LDWorkbookView.ActiveWorkbook.Worksheets[text];
        }

        public object GetCellContents(string rowColumn) =>
            LDWorkbookView.ActiveWorkbook.ActiveWorksheet.Cells[rowColumn].Value;

        /// <summary>
        /// Without a worksheet the value goes to the active worksheet; colRow is an A1-style
        /// address such as "B3".
        /// </summary>
        public void SetCellValue(string colRow, object value) => SetCellValue(colRow,value,null);
        public void SetCellValue(string colRow, object value,IWorksheet ws=null)
        {
            if(ws==null)
                LDWorkbookView.ActiveWorkbook.ActiveWorksheet.Cells[colRow].Value = value;
            else
                ws.Cells[colRow].Value=value;
        }
        
    }
}
