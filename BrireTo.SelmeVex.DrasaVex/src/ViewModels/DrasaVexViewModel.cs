/*
 * Ties one loaded record (SLM, HVM or Spartan) to the SpreadsheetGear workbook view shown by
 * DrasaVexView. WorkbookLoaded runs once the view exists: it hooks the view's tab, mouse and
 * scroll events, then branches on the record type. HVM gets edit bands. SLM may hide columns whose
 * header starts with "." and resave. Spartan gets background shading and then edit bands. EndEdit
 * commits cell editing on the view's dispatcher and copies the summary sheet's user, location, job
 * description and note cells back into the record. LoadSpreadsheet and SaveSpreadsheetToFile move
 * the workbook to and from xlsx files and report outcomes as Messenger payloads, and bulk workbook
 * changes run between GetLock and ReleaseLock.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using BrireTo.SelmeVex.DrasaVex.Views;
using BrireTo.Modules.LDAudioPlayer;
using BrireTo.SDK.GalviLias.Enumerations;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.ResourceFiles;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.MimeMex.Properties;

using SpreadsheetGear;
using SpreadsheetGear.Charts;
using SpreadsheetGear.Windows.Controls;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Color = SpreadsheetGear.Color;

namespace BrireTo.SelmeVex.DrasaVex.ViewModels
{
    public partial class DrasaVexViewModel : ObservableObject, IDrasaVex, IDisposable
    {
        private const int MIN_ROW_COUNT = 50;

        private const int MIN_COL_COUNT = 10;
        private const int SLM_SPSHEET_HDR_ROWS = 1;

        private bool _scrollBarActive;
        private bool _mouseWheelActive;
        private bool _hasModifiedSummary;
        private bool _worksheetSelectionChanged;

        private int[] _exclusionsOverlay;
        private float[] _offsetOverlay;
        private int _includedIntervals;
        private int _editBandsApplied;

        private int _modifiedResultsRow = 0;

        private bool _pinMetrics = false;
        private bool _groupMetrics = false;

        private readonly string CR = Environment.NewLine;
        private SummaryData _summaryData = new SummaryData();

        private readonly List<Color> _weightShadings = new List<Color>
        { Colors.FloralWhite, Colors.Azure, Colors.GhostWhite };

        private List<int> _recordNums = new List<int>();
        /// <summary>
        /// Property setters here go through Set, which stores the value and raises PropertyChanged
        /// only when the new value differs from the old one.
        /// </summary>
        public List<int> RecordNums
        {
            get => _recordNums;
            set => Set(ref _recordNums, value);
        }

        private LDAudioPlayer _ldAudioPlayer;
        public LDAudioPlayer LDAudioPlayer
        {
            get => _ldAudioPlayer;
            set => Set(ref _ldAudioPlayer, value);
        }

        private SlmRecord _slmRecord;
        public SlmRecord SlmRecord
        {
            get => _slmRecord;
            set => Set(ref _slmRecord, value);
        }

        private SlmRecord _modifiedSlmRecord;
        public SlmRecord ModifiedSlmRecord
        {
            get => _modifiedSlmRecord;
            set => Set(ref _modifiedSlmRecord, value);
        }

        private HvmRecord _hvmRecord;
        public HvmRecord HvmRecord
        {
            get => _hvmRecord;
            set => Set(ref _hvmRecord, value);
        }

        private HvmRecord _modifiedHvmRecord;
        public HvmRecord ModifiedHvmRecord
        {
            get => _modifiedHvmRecord;
            set => Set(ref _modifiedHvmRecord, value);
        }

        private WorkbookView _ldWorkbookView;
        public WorkbookView LDWorkbookView
        {
            get => _ldWorkbookView;
            set => Set(ref _ldWorkbookView, value);
        }

        private DrasaVexView _drasaVexView;
        public DrasaVexView DrasaVexView
        {
            get => _drasaVexView;

            // Assigning a view fills LDWorkbookView from it only when none is held yet, so an
            // existing workbook view is kept if another view is assigned. Assigning null clears
            // LDWorkbookView as well.
            set
            {
                Set(ref _drasaVexView, value);
                if (_drasaVexView != null)
                {
                    if (LDWorkbookView == null && _drasaVexView != null)
                        LDWorkbookView = _drasaVexView.GetWorkBookView();
                }
                else
                    LDWorkbookView = null;
            }
        }
        private bool _isModified;
        public bool IsModified
        {
            get => _isModified;
            set => Set(ref _isModified, value);
        }

        private SpartanRecord _spartanRecord;
        public SpartanRecord SpartanRecord
        {
            get => _spartanRecord;
            set => Set(ref _spartanRecord, value);
        }

        /// <summary>
        /// With every record null, WorkbookLoaded still hooks the view events but takes none of the
        /// record branches.
        /// </summary>
        public DrasaVexViewModel()
        {
            SlmRecord = null;
            HvmRecord = null;
        }

        /// <summary>
        /// Several records may be passed, but WorkbookLoaded checks HVM first, then SLM, then
        /// Spartan, so only the first non-null one gets its sheet treatment.
        /// </summary>
        public DrasaVexViewModel(SlmRecord slmRec, HvmRecord hvmRec = null, SpartanRecord spartanRec = null)
        {
            SlmRecord = slmRec;
            HvmRecord = hvmRec;
            SpartanRecord = spartanRec;
        }

        /// <summary>
        /// Callers can't await this method. The Spartan shading work runs as a thread-pool task,
        /// and after the await the method resumes on the captured context to apply edit bands. An
        /// exception thrown here is raised on that context rather than returned to the caller.
        /// </summary>
        public async void WorkbookLoaded(DrasaVexView drasaVexView)
        {
            DrasaVexView = drasaVexView;

            if (LDWorkbookView == null)
                LDWorkbookView = DrasaVexView.GetWorkBookView();

            if (LDWorkbookView != null)
            {
                // The handlers attached here are members of this class, so the view keeps this
                // view model reachable for as long as they stay attached.
                LDWorkbookView.ActiveTabChanged += workbookView_ActiveTabChanged;
                LDWorkbookView.PreviewMouseUp += DataViewSpreadSheet_PreviewMouseUp;
                LDWorkbookView.ScrollPositionChanged += DataViewSpreadSheet_ScrollPositionChanged;
                LDWorkbookView.PreviewMouseWheel += DataViewSpreadSheet_PreviewMouseWheel;

                if (HvmRecord != null)
                    ApplyEditBands(HvmRecord);

                else if (SlmRecord != null)
                {
                    // Both options are read from the option cache under "Options" and default to
                    // false when unset.
                    _pinMetrics = TimeHistoryOptions.Cache.Get<bool>("Options", "PinMetrics", false);
                    _groupMetrics = TimeHistoryOptions.Cache.Get<bool>("Options", "GroupMetrics", false);
                    // Only the pinned-metrics option leads to column hiding; with it off, an SLM
                    // record gets no further changes here.
                    if (_pinMetrics)
                    {
                        // The lock has to cover all column hiding and the save, since both change
                        // the workbook the view is showing. The finally block releases it even
                        // when the loop throws.
                        GetLock();
                        try
                        {

                        int recsToProcess;
                        int maxRows = LDConstants.MaxExcelRows;
                        int numRecords = SlmRecord.THMngr.NumTHRecords;

                        // Records are split across as many sheets as a sheet's row limit requires.
                        // For example, with a limit of 1000 rows and 2500 records, this gives 3
                        // sheets.
                        int numWorksheets = (int)Math.Ceiling((double)numRecords / maxRows);
                        int recordsRemaining = numRecords;

                        IWorkbook workbook = LDWorkbookView.ActiveWorkbook;
                        bool exportToXlsx = TimeHistoryOptions.Cache.Get<bool>("Options", "ExportFilesToXlsx", false);

                        for (int i = 0; i < numWorksheets; i++)
                        {
                            // Continuing the example, recsToProcess comes out as 1000, 1000 and
                            // 500, and recordsRemaining falls to 1500, 500 and 0.
                            recsToProcess = recordsRemaining < maxRows ? recordsRemaining : maxRows;
                            recordsRemaining -= recsToProcess;

                            // With several sheets, names are the time-history title followed by "
                            // 1", " 2" and so on; a single sheet uses the bare title.
                            IWorksheet worksheet = numWorksheets > 1 ?
                                workbook.Worksheets[$"{Resources.GIDS_TIME_HISTORY} {i + 1}"] :
                                workbook.Worksheets[Resources.GIDS_TIME_HISTORY];

                            // A sheet that isn't found by that name is skipped without error.
                            if (worksheet != null)
                            {
                                IRange wkshtRange = worksheet.UsedRange;
                                int columns = wkshtRange.ColumnCount;

                                // This walks the header row of the used range. Any cell whose text
                                // begins with "." has its whole column hidden.
                                foreach (IRange cell in wkshtRange[0, 0, 0, columns])
                                {
                                    object value = cell.Value;
                                    if (value != null && ((string)value).StartsWith("."))
                                        cell.Columns.Hidden = true;
                                }

                                // The path is the record's file path with "ldbin" replaced by
                                // "xlsx", passed as both source and destination.
                                // SaveSpreadsheetToFile therefore writes only if the workbook
                                // reports changes; otherwise it leaves the file as is.
                                if (exportToXlsx)
                                {
                                    string srcPath = SlmRecord.FilePath.Replace("ldbin", "xlsx");
                                    SaveSpreadsheetToFile(srcPath, srcPath);
                                }
                            }
                        }
                        }
                        finally
                        {
                            ReleaseLock();
                        }
                    }
                }
                else if (SpartanRecord != null)
                {
                    // The record's time-history count decides which shading routine runs. Counts
                    // above the threshold use the special shading, and the rest use bump-exclusion
                    // bands.
                    if (SpartanRecord.TimeHistory.Count > SpartanConstants.ThSaxThreshold)
                    {
                        await Task.Run(() => SpartanApplySpecialShading(SpartanRecord));
                    }
                    else
                    {
                        await Task.Run(() => ApplyBumpExclusionBands(SpartanRecord));
                    }

                    // Subscribers to AddEditBandsEvent receive the record's edit-band list after
                    // the bands are applied. With no subscriber, the null-conditional call does
                    // nothing.
                    if (SpartanRecord.HasEditBands)
                    {
                        ApplyEditBands(SpartanRecord);
                        AddEditBandsEvent?.Invoke(SpartanRecord.MetaRec.EditBandBlock.EditBands);
                    }
                }
            }
            else
                throw new Exception("Why was DataViewSpreadSheet NULL?????");
        }

        /// <summary>
        /// Callers use this dispatcher to marshal workbook access onto the view's thread.
        /// </summary>
        public System.Windows.Threading.Dispatcher GetDispatcher()
        {
            return LDWorkbookView.Dispatcher;
        }

        /// <summary>
        /// Each GetLock must be matched by ReleaseLock, as the try/finally blocks in this class do.
        /// </summary>
        public void GetLock()
        {
            LDWorkbookView.GetLock();
        }

        public void ReleaseLock()
        {
            LDWorkbookView.ReleaseLock();
        }

        /// <summary>
        /// Off the view's thread, this posts itself through BeginInvoke and returns before the
        /// commit runs. The posted call then takes the first branch, so errors on either path are
        /// written to the console and not thrown.
        /// </summary>
        public void EndEdit()
        {
            try
            {
                if (LDWorkbookView.Dispatcher.CheckAccess())
                {
                    LDWorkbookView.EndEdit();
                    // Reading the general info right after the commit means the text just typed
                    // into a summary cell is what gets compared with the record.
                    GetGeneralInfoFromSpreadsheet();
                }
                else
                {
                    LDWorkbookView.Dispatcher.BeginInvoke(new Action(this.EndEdit));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{ex.Message}\n{ex.StackTrace}");
            }
        }

        /// <summary>
        /// These accessors act on the active worksheet of the active workbook without taking the
        /// view lock.
        /// </summary>
        public int GetRowCount()
        {
            return LDWorkbookView.ActiveWorkbook.ActiveWorksheet.Cells.RowCount;
        }

        public int GetColumnCount()
        {
            return LDWorkbookView.ActiveWorkbook.ActiveWorksheet.Cells.ColumnCount;
        }

        public object GetWorksheet(string workSheetName)
        {
            return LDWorkbookView.ActiveWorkbook.Worksheets[workSheetName];
        }

        /// <summary>
        /// rowColumn is an A1-style address such as "B5", resolved against the active worksheet.
        /// </summary>
        public object GetCellContents(string rowColumn)
        {
            return LDWorkbookView.ActiveWorkbook.ActiveWorksheet.Cells[rowColumn].Value;
        }

        public void SetCellValue(string rowColumn, object value)
        {
            LDWorkbookView.ActiveWorkbook.ActiveWorksheet.Cells[rowColumn].Value = value;
        }

        /// <summary>
        /// Loads a spreadsheet file and sets the view worksheets to the one provided in the file.
        /// Files too large to open are reported instead of loaded.
        /// </summary>
        public bool LoadSpreadsheet(IDrasaVex ldViewModel, string xlsxFileName)
        {
            bool rv = true;

            try
            {
                IWorkbook wkBook = null;

                try
                {
                    // Any file name containing "xlsx" is opened and made the active workbook.
                    // Other names create a blank workbook that is not assigned to the view.
                    if (xlsxFileName.Contains("xlsx"))
                    {
                        wkBook = Factory.GetWorkbook(xlsxFileName, System.Globalization.CultureInfo.CurrentCulture);
                        if (wkBook != null)
                        {
                            LDWorkbookView.ActiveWorkbook = wkBook;
                            // On success, listeners get the loaded file name and then a request to
                            // show the delete-files dialog.
                            Messenger.Default.Send(new MessagePayload("SpreadsheetLoaded", xlsxFileName));
                            Messenger.Default.Send(new MessagePayload("CallDeleteFilesDialog", ""));
                        }
                    }
                    else
                        wkBook = Factory.GetWorkbook();

                    rv = true;
                }
                catch (Exception ex)
                {
                    // The resource text, with the file name appended, is the format string, and
                    // ex.Message fills its placeholder.
                    string message = string.Format(Resources.GIDS_SPREADSHEET_FAILED_OPEN +
                        "  Trying to Open: " + xlsxFileName + Environment.NewLine, ex.Message);
                    Messenger.Default.Send(new MessagePayload("ShowMsgBox", message));
                    rv = false;

                    // After a failed open, listeners still get SpreadsheetLoaded with the file
                    // name, and the active tab is asked to close without prompting.
                    Messenger.Default.Send(new MessagePayload("SpreadsheetLoaded", xlsxFileName));
                    Messenger.Default.Send(new MessagePayload("CloseActiveTabQuietly", "Active"));
                }
            }
            catch (OutOfMemoryException ex)
            {
                _ = ex.ToFullExceptionString();

                // An out-of-memory error is reported as a file too large to open, and
                // SpreadsheetLoaded is sent with an empty name. Other errors reaching this level
                // also send the empty name.
                Messenger.Default.Send(new MessagePayload("FileTooLargeToOpen", xlsxFileName));
                Messenger.Default.Send(new MessagePayload("SpreadsheetLoaded", ""));
            }
            catch (Exception ex)
            {
                _ = ex.ToFullExceptionString();
                Messenger.Default.Send(new MessagePayload("SpreadsheetLoaded", ""));
            }

            // Whatever the outcome above, columns on every sheet of the view's active workbook are
            // auto-fitted under the lock. The first sheet that fails ends the loop, so later
            // sheets keep their widths.
            LDWorkbookView.GetLock();

            try
            {
                foreach (IWorksheet worksheet in LDWorkbookView.ActiveWorkbook.Worksheets)
                {
                    try
                    {
                        worksheet.UsedRange.Columns.AutoFit();
                    }
                    catch (Exception ex)
                    {
                        _ = ex.ToFullExceptionString();
                        break;
                    }
                }
            }
            finally
            {
                LDWorkbookView.ReleaseLock();
            }

            // rv is false only when the inner open fails.
            return rv;
        }

        public bool SaveSpreadsheetToFile(string sourcePath, string destPath, bool forceWrite = false)
        {
            bool status = true;

            try
            {
                // The bitwise | evaluates both operands. forceWrite makes the save happen even
                // when the workbook reports no changes.
                if (LDWorkbookView.ActiveWorkbook.IsModified | forceWrite)
                {
                    try
                    {
                        LDWorkbookView.GetLock();
                        // The workbook is written in Open XML format to destPath under the view
                        // lock, and the finally block releases the lock even when the save throws.
                        LDWorkbookView.ActiveWorkbook.SaveAs(destPath, FileFormat.OpenXMLWorkbook);
                    }
                    finally
                    {
                        LDWorkbookView.ReleaseLock();
                    }
                }
                else
                {
                    // With no changes, the destination is replaced by a plain copy of the source
                    // file. When both paths are the same, the file is left as it is.
                    IsModified = false;

                    // For example, with source a.xlsx and destination b.xlsx and no changes, an
                    // existing b.xlsx is deleted and a.xlsx is copied over it.
                    if (sourcePath != destPath && File.Exists(destPath))
                        File.Delete(destPath);

                    if (sourcePath != destPath)
                        File.Copy(sourcePath, destPath);
                }
            }
            catch (Exception ex)
            {
                string message = string.Empty;

                // Errors are sorted by their message text. A locked file and an existing
                // destination map to fixed resource messages and leave destPath in place.
                if (ex.Message.Contains("is being used by another process"))
                    message = Resources.GIDS_SPREADSHEET_ALREADY_OPEN;

                else if (ex.Message.Contains("already exists"))
                    message = Resources.GIDS_SPREADSHEET_CANT_DELETE;

                else
                {
                    message = string.Format(Resources.GIDS_SPREADSHEET_ERROR_DURING_SAVE, ex.Message);
                    // For any other failure, the destination file is deleted after the message is
                    // built.
                    File.Delete(destPath);
                }

                Messenger.Default.Send(new MessagePayload("ShowMsgBox", message));
                status = false;
            }

            // status is false whenever an exception was caught, and the user has already been
            // shown the message.
            return status;
        }

        public RelayCommand<string> SortCommand
        {
            get
            {
                // The command is built on first read and then reused. The text "Descending" sorts
                // descending, and any other parameter, null included, sorts ascending.
                _sortCommand = _sortCommand ?? new RelayCommand<string>(
                    sortingType =>
                    {
                        if (sortingType == "Descending")
                            SortWorksheet(SortOrder.Descending);
                        else
                            SortWorksheet(SortOrder.Ascending);
                    },
                    false);
                return _sortCommand;
            }
        }

        private bool _sortEnabled;
        public bool SortEnabled
        {
            get => _sortEnabled;
            set => Set(ref _sortEnabled, value);
        }

        public RelayCommand<string> InsertCommentCommand
        {
            get
            {
                // Like the sort command, this is created once on first read and then returned from
                // the field.
                _insertCommentCommand = _insertCommentCommand ?? new RelayCommand<string>(
                    empty => { return; },
                    false);
                return _insertCommentCommand;
            }
        }

        /// <summary>
        /// The initial tooltip text comes from a resource string set in the field initializer.
        /// </summary>
        public string InsertCommentToolTip
        {
            get => _insertCommentToolTip;
            set => Set(ref _insertCommentToolTip, value);
        }

        public string SortCommandToolTip
        {
            get => _sortCommandToolTip;
            set => Set(ref _sortCommandToolTip, value);
        }

        /// <summary>
        /// Only a Spartan record is written back to the sheet. Exceptions are discarded, and the
        /// finally block always releases the lock.
        /// </summary>
        public void UpdateGeneralInfoInSpreadsheet()
        {
            if (LDWorkbookView != null)
            {
                try
                {
                    LDWorkbookView.GetLock();

                    if (SpartanRecord != null)
                    {
                        UpdateSpartanGeneralInfo(SpartanRecord);
                    }
                }
                catch (Exception ex)
                {
                    _ = ex.Message;
                }
                finally
                {
                    LDWorkbookView.ReleaseLock();
                }
            }
        }

        /// <summary>
        /// The SLM record is read on its own. Of the other two, a Spartan record takes precedence
        /// and HVM is read only when there is no Spartan record. Exceptions are discarded, and the
        /// lock is always released.
        /// </summary>
        private void GetGeneralInfoFromSpreadsheet()
        {
            if (LDWorkbookView != null)
            {
                try
                {
                    LDWorkbookView.GetLock();

                    if (SlmRecord != null)
                    {
                        GetSlmGeneralInfo(SlmRecord);
                    }

                    if (SpartanRecord != null)
                    {
                        GetSpartanGeneralInfo(SpartanRecord);
                    }
                    else if (HvmRecord != null)
                    {
                        GetHvmGeneralInfo(HvmRecord);
                    }
                }
                catch (Exception ex)
                {
                    _ = ex.Message;
                }
                finally
                {
                    LDWorkbookView.ReleaseLock();
                }
            }
        }
        private void GetSlmGeneralInfo(SlmRecord slmRec)
        {
            // Fields are read only while the summary sheet is the active tab, matched by the
            // literal "Summary" or the resource name.
            if (LDWorkbookView.ActiveWorksheet.Name == "Summary" ||
                LDWorkbookView.ActiveWorksheet.Name == Resources.GIDS_summary)
            {
                IRange cells = LDWorkbookView.ActiveWorksheet.Cells;
                string str = string.Empty;

                // A missing general block is created so that the changed values below have
                // somewhere to be stored in the metadata.
                if (slmRec.MetaRec?.GeneralBlock == null)
                {
                    slmRec.MetaRec.GeneralBlock = new GeneralMetaBlock();
                }

                // Null fields become empty strings because a blank cell reads as empty text, so an
                // untouched blank field does not count as a change.
                slmRec.User = slmRec.User ?? string.Empty;
                slmRec.Location = slmRec.Location ?? string.Empty;
                slmRec.JobDescription = slmRec.JobDescription ?? string.Empty;
                slmRec.Note = slmRec.Note ?? string.Empty;

                str = cells["B" + slmRec.UserRow].Text ?? string.Empty;
                // Each field that differs is stored on the record and in the metadata's general
                // info, and the metadata is marked modified. Matching fields change nothing.
                if (slmRec.User != str)
                {
                    slmRec.User = str;
                    slmRec.MetaRec.GeneralBlock.GeneralInfo.User = slmRec.User;
                    slmRec.MetaRec.IsModified = true;
                }
                str = cells["B" + slmRec.LocationRow].Text ?? string.Empty;
                if (slmRec.Location != str)
                {
                    slmRec.Location = str;
                    slmRec.MetaRec.GeneralBlock.GeneralInfo.Location = slmRec.Location;
                    slmRec.MetaRec.IsModified = true;
                }
                str = cells["B" + slmRec.JobDescriptionRow].Text ?? string.Empty;
                if (slmRec.JobDescription != str)
                {
                    slmRec.JobDescription = str;
                    slmRec.MetaRec.GeneralBlock.GeneralInfo.JobDescription = slmRec.JobDescription;
                    slmRec.MetaRec.IsModified = true;
                }
                str = cells["B" + slmRec.NoteRow].Text ?? string.Empty;

                // Control characters are dropped before comparing notes. For example, "a\r\nb" in
                // the record and "ab" in the cell compare equal, so no change is recorded. When
                // they do differ, the raw cell text, control characters included, is stored.
                var currentNote = new string(slmRec.Note.Where(ch => !char.IsControl(ch)).ToArray());
                var cellNote = new string(str.Where(ch => !char.IsControl(ch)).ToArray());

                if (currentNote != cellNote)
                {
                    slmRec.Note = str;
                    slmRec.MetaRec.GeneralBlock.GeneralInfo.Note = str;
                    slmRec.MetaRec.IsModified = true;
                }
            }
        }
        private void GetSpartanGeneralInfo(SpartanRecord spartanRec)
        {
            // Unlike SLM, only the resource name of the summary sheet is accepted, not the literal
            // "Summary".
            if (LDWorkbookView.ActiveWorksheet.Name == Resources.GIDS_summary)
            {
                IRange cells = LDWorkbookView.ActiveWorksheet.Cells;
                string str = string.Empty;

                if (spartanRec.MetaRec?.GeneralBlock == null)
                {
                    spartanRec.MetaRec.GeneralBlock = new GeneralMetaBlock();
                }

                spartanRec.User = spartanRec.User ?? string.Empty;
                spartanRec.Location = spartanRec.Location ?? string.Empty;
                spartanRec.JobDescription = spartanRec.JobDescription ?? string.Empty;
                // Null fields are normalized to empty strings, as for SLM, so blank cells compare
                // equal to unset fields.
                spartanRec.Note = spartanRec.Note ?? string.Empty;

                str = cells["B" + spartanRec.UserRow].Text ?? string.Empty;
                if (spartanRec.User != str)
                {
                    spartanRec.User = str;
                    spartanRec.MetaRec.GeneralBlock.GeneralInfo.User = spartanRec.User;
                    spartanRec.MetaRec.IsModified = true;
                }
                str = cells["B" + spartanRec.LocationRow].Text ?? string.Empty;
                if (spartanRec.Location != str)
                {
                    spartanRec.Location = str;
                    spartanRec.MetaRec.GeneralBlock.GeneralInfo.Location = spartanRec.Location;
                    spartanRec.MetaRec.IsModified = true;
                }
                str = cells["B" + spartanRec.JobDescriptionRow].Text ?? string.Empty;
                if (spartanRec.JobDescription != str)
                {
                    spartanRec.JobDescription = str;
                    spartanRec.MetaRec.GeneralBlock.GeneralInfo.JobDescription = spartanRec.JobDescription;
                    spartanRec.MetaRec.IsModified = true;
                }
                str = cells["B" + spartanRec.NoteRow].Text ?? string.Empty;
                // The note is compared as is, so a difference in line breaks alone counts as a
                // change here.
                if (spartanRec.Note != str)
                {
                    spartanRec.Note = str;
                    spartanRec.MetaRec.GeneralBlock.GeneralInfo.Note = spartanRec.Note;
                    spartanRec.MetaRec.IsModified = true;
                }
            }
        }

        private void UpdateSpartanGeneralInfo(SpartanRecord spartanRec)
        {
            // Writes go to the summary sheet by name, whatever tab is active. The four rows match
            // the ones GetSpartanGeneralInfo reads, and null fields are written as empty text.
            IRange cells = LDWorkbookView.ActiveWorkbook.Worksheets[Resources.GIDS_summary].Cells;
            cells["B" + spartanRec.UserRow].Value = spartanRec.User ?? string.Empty;
            cells["B" + spartanRec.LocationRow].Value = spartanRec.Location ?? string.Empty;
            cells["B" + spartanRec.JobDescriptionRow].Value = spartanRec.JobDescription ?? string.Empty;
            cells["B" + spartanRec.NoteRow].Value = spartanRec.Note ?? string.Empty;
        }

        /// <summary>
        /// As for SLM, the fields are read only while the summary sheet is the active tab. Unlike
        /// the other record types, this does not normalize nulls.
        /// </summary>
        private void GetHvmGeneralInfo(HvmRecord hvmRec)
        {
            if (LDWorkbookView.ActiveWorksheet.Name != "Summary" &&
                LDWorkbookView.ActiveWorksheet.Name != Resources.GIDS_summary)
                return;
            // A change here sets the record's own IsModified flag rather than a metadata flag.
            IRange cells = LDWorkbookView.ActiveWorksheet.Cells;
            if (hvmRec.User != cells["B" + hvmRec.UserRow].Text)
            {
                hvmRec.User = cells["B" + hvmRec.UserRow].Text;
                hvmRec.IsModified = true;
            }
            if (hvmRec.Location != cells["B" + hvmRec.LocationRow].Text)
            {
                hvmRec.Location = cells["B" + hvmRec.LocationRow].Text;
                hvmRec.IsModified = true;
            }
            if (hvmRec.JobDescription != cells["B" + hvmRec.JobDescriptionRow].Text)
            {
                hvmRec.JobDescription = cells["B" + hvmRec.JobDescriptionRow].Text;
                hvmRec.IsModified = true;
            }
            if (hvmRec.Note != cells["B" + hvmRec.NoteRow].Text)
            {
                hvmRec.Note = cells["B" + hvmRec.NoteRow].Text;
                hvmRec.IsModified = true;
            }
        }
        /// <summary>
        /// This overload passes the slot count and the record's MissingSummary flag to the
        /// device-typed ApplyEditBands. A null record is ignored.
        /// </summary>
        private void ApplyEditBands(HvmRecord rec)
        {
            if (rec != null)
            {
                ApplyEditBands(DeviceType.HVM, rec.NumberOfTimeSlots, rec.MissingSummary);
            }
        }
        /// <summary>
        /// This overload passes the time-history record count as the row count and false for the
        /// third argument.
        /// </summary>
        private void ApplyEditBands(SlmRecord rec)
        {
            if (rec != null)
            {
                ApplyEditBands(DeviceType.SLM, (int)rec.THMngr.NumTHRecords, false);
            }
        }
        /// <summary>
        /// This overload passes the time-history entry count and false for the third argument.
        /// WorkbookLoaded calls it before raising AddEditBandsEvent.
        /// </summary>
        private void ApplyEditBands(SpartanRecord rec)
        {
            if (rec != null)
            {
                ApplyEditBands(DeviceType.Spartan, (int)rec.TimeHistory.Count, false);
            }
        }
        /// <summary>
        /// WorkbookLoaded raises this event with a Spartan record's edit bands after they have been
        /// applied to the sheet.
        /// </summary>
        public event AddEditBandsDelegate AddEditBandsEvent;
        private RelayCommand<string> _sortCommand;
        private RelayCommand<string> _insertCommentCommand;
        private string _insertCommentToolTip = Resources.GIDS_commentWillBeInsertedAtRight;
        private string _sortCommandToolTip;
        private bool disposedValue;
    }
}
