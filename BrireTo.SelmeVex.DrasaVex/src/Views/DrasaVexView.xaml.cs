/*
 * Code-behind for the spreadsheet control that shows a DrasaVex view model's workbook and carries
 * user edits back into that model's record. Summary edits update the record's note, user, location
 * and job description. Session log edits update its numbered notes. Edits under a markers column
 * become comments. Delete works in two steps: PreviewKeyDown has the view model list the selected
 * cells, then KeyUp clears them and updates the record and, for the time history sheet, the graph.
 * The edit and key handlers take the WorkbookView lock and release it in a finally block.
 */
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.MimeMex.Properties;
using SR = BrireTo.SDK.MimeMex.Properties.Resources;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using SpreadsheetGear;
using SpreadsheetGear.Windows.Controls;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SpreadsheetCell = (int row, int column, string oldValue);

namespace BrireTo.SelmeVex.DrasaVex.Views
{
    /// <summary>
    /// Interaction logic for DrasaVexView.xaml
    /// </summary>
    [SupportedOSPlatform("windows10.0.19041")]
    public partial class DrasaVexView : UserControl, IDisposable
    {
        private DrasaVex _drasaVexVM;
        public INotes<WorkbookView, IWorksheet> _notesUtility;

        /// <summary>
        /// Resolves INotes from the default IoC container, so that service must be registered
        /// before XAML creates this control.
        /// </summary>
        public DrasaVexView() : this(Ioc.Default.GetService<INotes>()) { }
        private readonly string _cr = Environment.NewLine;

        public DrasaVexView(INotes notes)
        {
            InitializeComponent();
            // The cast throws InvalidCastException unless the service also implements
            // INotes<WorkbookView, IWorksheet>.
            _notesUtility = (INotes<WorkbookView, IWorksheet>)notes;
        }

        /// <summary>
        /// This function is only used by tests that simulate user interactions
        /// </summary>
        /// <returns></returns>
        public WorkbookView GetWorkBookView() => SpreadsheetGearWorkbookView;

        /// <summary>
        /// The view model is only picked up here. Until Loaded, _drasaVexVM is null, so edits are
        /// cancelled and the selection handlers do nothing.
        /// </summary>
        private void WorkbookLoaded(object sender, RoutedEventArgs e)
        {

            if (SpreadsheetGearWorkbookView != null)
            {
                if (DataContext is DrasaVex drasaVexVM)
                {
                    _drasaVexVM = drasaVexVM;
                    // Handing this control's WorkbookView to the view model lets its edit checks
                    // and deletion list work on the same view.
                    _drasaVexVM.LDWorkbookView = SpreadsheetGearWorkbookView;
                }
            }
            
        }

        /// <summary>
        /// Key-up of either Alt key, or of Key.System (reported for keys pressed with Alt), is
        /// marked handled before the base call, so the default handling of these keys is
        /// suppressed.
        /// </summary>
        protected override void OnPreviewKeyUp(KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.LeftAlt:
                case Key.RightAlt:
                case Key.System:
                    // Overridden shortcuts
                    e.Handled = true;
                    break;
                default:
                    break;
            }

            base.OnPreviewKeyUp(e);
        }

        /// <summary>
        /// The editor opens only when the view model exists and IsEditAllowed returns true. If
        /// IsEditAllowed throws, the empty catch leaves e.Cancel unassigned.
        /// </summary>
        private void SpreadSheet_CellBeginEdit(object sender, CellBeginEditEventArgs e)
        {
            SpreadsheetGearWorkbookView.GetLock();
            try
            {
                if (_drasaVexVM?.IsEditAllowed(SpreadsheetGearWorkbookView) ?? false)
                {
                    e.Cancel = false;
                }
                else
                {
                    e.Cancel = true;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                SpreadsheetGearWorkbookView.ReleaseLock();
            }
        }

        private void Spreadsheet_CellEndEdit(object sender, CellEndEditEventArgs e)
        {
            var workbookView = SpreadsheetGearWorkbookView;

            workbookView.GetLock();
            try
            {
                // GetILDRecord throws when the view model holds none of the three records, and a
                // null view model throws here too. In both cases the empty catch ends the handler
                // with no change.
                ILDRecordWithMetaRecord<IMetaDataRecord>? rec = GetILDRecord(_drasaVexVM);
                if (rec is not null)
                {
                    if (workbookView.ActiveWorksheet.Name == SR.GIDS_summary)
                    {
                        // ActiveCell.Row is zero-based while the record's rows are one-based, so
                        // an edit at row index 4 matches NoteRow 5.
                        int row = ((WorkbookView)sender).ActiveCell.Row + 1;
                        if (rec.NoteRow == row)
                        {
                            rec.GenInfoNote = e.Entry;
                            UpdateSummaryNoteRow(workbookView, rec);
                        }
                        else if (rec.UserRow == row)
                        {
                            rec.User = e.Entry;
                        }
                        else if (rec.LocationRow == row)
                        {
                            rec.Location = e.Entry;
                        }
                        else if (rec.JobDescriptionRow == row)
                        {
                            rec.JobDescription = e.Entry;
                        }

                        // The model is flagged modified for any summary edit, even one in a row
                        // matching none of the four fields.
                        _drasaVexVM.IsModified = true;
                    }
                    else if (workbookView.ActiveWorksheet.Name == SR.GIDS_sessionLog)
                    {
                        // When A1 is merged, entries start one row lower, so startRow becomes 2
                        // instead of 1.
                        int startRow = workbookView.ActiveWorksheet.Cells["A1"].MergeCells ? 2 : 1;
                        if (DrasaVex.IsInSessionLogNotes(workbookView.ActiveWorksheet, workbookView.ActiveCell.Address, startRow))
                        {
                            // Notes are keyed by the distance from startRow, clamped at 0: active
                            // row index 5 with startRow 2 gives key 3.
                            uint point = (uint)Math.Max(workbookView.ActiveCell.Row - startRow, 0);
                            // Removing before adding makes an edit replace the old note, and an
                            // empty entry leaves the key deleted.
                            rec.SessionLogNotes.Remove(point);
                            if (!string.IsNullOrEmpty(e.Entry))
                            {
                                rec.SessionLogNotes.Add(point, e.Entry);
                            }
                            _drasaVexVM.IsModified = true;
                        }
                    }
                    else
                    {
                        IRange cells = workbookView.ActiveWorksheet.Cells;
                        int activeColumn = workbookView.ActiveCell.Column;
                        // On any other sheet, only an edit in a column whose row 0 header contains
                        // the markers text becomes a comment. The new entry and the cell's
                        // displayed text are passed to the view model.
                        if (cells[0, activeColumn].Text.Contains(SR.GIDS_markers))
                        {
                            _drasaVexVM.InsertCommentFromSpreadsheet(e.Entry, workbookView.ActiveCell.Text);
                        }
                    }
                }
                
            }
            catch (Exception)
            {
            }
            finally
            {
                SpreadsheetGearWorkbookView.ReleaseLock();
            }
        }

        /// <summary>
        /// Returns the first non-null record in the order SpartanRec, SlmRec, HvmRec, and throws
        /// when all three are null, so callers depend on their own catch blocks for that case.
        /// </summary>
        public ILDRecordWithMetaRecord<IMetaDataRecord>? GetILDRecord(DrasaVex drasaVex)
        {
            ILDRecordWithMetaRecord<IMetaDataRecord>? rec = null;
            if (drasaVex.SpartanRec is not null)
                rec = drasaVex.SpartanRec;
            else if (drasaVex.SlmRec is not null)
                rec = drasaVex.SlmRec;
            else if (drasaVex.HvmRec is not null)
                rec = drasaVex.HvmRec;
            else
                throw new Exception("Invalid Record type in Spreadsheet_CellEndEdit()");
            return rec;
        }

        // The general info note cell is merged, and I have found that setting the value in the general info note won't
        // cause the row height to autofit to the merged cell height. By setting the value on a one cell non-merged cell (ideally which is already empty)
        // we can get the column to autofit and then getting the column to nicely autofit to the merged cell. The task delay is because
        // we were unable to get this to work without a delay.
        // The delay is safe because this is only modifying data for an Excel analysis.
        public void UpdateSummaryNoteRow(WorkbookView wbv, ILDRecord rec)
        {
            // The cells come from the first worksheet, not the active one, and are captured before
            // the delay.
            IRange summaryCells = wbv.ActiveWorkbook.Worksheets[0].Cells;

            // The continuation runs on a thread-pool thread after 100 ms, so it takes the view
            // lock itself. The method returns before the cell is written.
            Task.Delay(100).ContinueWith(t =>
            {
                wbv.GetLock();
                // NoteRow is one-based, so NoteRow - 1 is the row index; column index 1 is column
                // B.
                var cell = summaryCells[rec.NoteRow - 1, 1];
                cell.Value = rec.GenInfoNote;
                cell.Rows.AutoFit();
                wbv.ReleaseLock();
            });
        }

        private void Spreadsheet_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Override the behavior for some key events on summary, session log, and graph sheets.
            try
            {
                if (e.Key is Key.Delete or Key.Down or Key.Up)
                {
                    if (sender is WorkbookView workbookView)
                    {
                        try
                        {
                            workbookView.GetLock();

                            string startValue = string.Empty;
                            // Column A of the active row labels it, and the summary note is
                            // recognised when that label equals the GIDS_NOTE resource text.
                            object? cValue = workbookView.ActiveWorksheet.Cells[workbookView.ActiveCell.Row, 0].Value;
                            if (cValue != null)
                                startValue = cValue.ToString();
                            bool isSummaryNote = workbookView.ActiveWorksheet.Name == SR.GIDS_summary && startValue == SR.GIDS_NOTE;

                            if (e.Key == Key.Delete)
                            {
                                // The delete key is only passed on for the general info note of the summary sheet.
                                // On the summary and history sheets, the selected cells are listed for deletion instead.
                                if (!isSummaryNote)
                                {
                                    // Handling Delete stops the grid from clearing cells itself.
                                    // On the listed sheets the view model instead records the
                                    // selection for Spreadsheet_KeyUp to apply.
                                    e.Handled = true;
                                    if (workbookView.ActiveWorksheet.Name == SR.GIDS_summary ||
                                        workbookView.ActiveWorksheet.Name == SR.GIDS_measurementHistory ||
                                        workbookView.ActiveWorksheet.Name == SR.GIDS_eventHistory ||
                                        workbookView.ActiveWorksheet.Name == SR.GIDS_mm_eventHistory ||
                                        workbookView.ActiveWorksheet.Name == SR.GIDS_TIME_HISTORY)
                                    {
                                        _drasaVexVM.ListCellsToDelete(workbookView);
                                    }
                                }
                            }
                            else if (e.Key is Key.Down or Key.Up)
                            {
                                // Do not permit the arrow keys on the note on the summary tab
                                if (isSummaryNote)
                                {
                                    e.Handled = true;
                                }
                            }
                        }
                        finally
                        {
                            workbookView.ReleaseLock();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Clean up any remaining references to the workbook upon exit to avoid StackOverflowExceptions
        /// </summary>
        public void Dispose()
        {
            // Disposing the view and clearing the field releases this control's hold on the
            // workbook. Handlers that run later find the field null.
            SpreadsheetGearWorkbookView?.Dispose();
            SpreadsheetGearWorkbookView = null;
        }

        private void Spreadsheet_RangeSelectionChanged(object sender, RangeSelectionChangedEventArgs e)
        {
            if (_drasaVexVM != null)
            {
                _drasaVexVM.CheckIfClickInSortableArea(e.RangeSelection);
                _drasaVexVM.CheckIfInCommentableArea();
            }
        }

        /// <summary>
        /// Applies the deletions that ListCellsToDelete recorded during PreviewKeyDown.
        /// </summary>
        private void Spreadsheet_KeyUp(object sender, KeyEventArgs e)
        {
            string cellAddress = string.Empty;
            if(e.Key == Key.Delete)
            {
                WorkbookView? workbookView = null;
                try
                {
                    workbookView = sender as WorkbookView;
                    workbookView.GetLock();
                    IRange cells = workbookView.ActiveWorksheet.Cells;


                    string insertedCharacters = string.Empty;
                    string selectedText = string.Empty;
                    // When Delete comes from the in-cell TextBox, its full text and selected part
                    // are read so the text left after deletion can be worked out.
                    if (e.OriginalSource is TextBox originalSourceTextBox)
                    {
                        
                        insertedCharacters = originalSourceTextBox.Text;
                        selectedText = originalSourceTextBox.SelectedText;
                    }

                    // Only a non-empty selection that differs from the whole text yields a value.
                    // Every occurrence of the selection is removed and surrounding newlines are
                    // trimmed, so "ab\ncd" with "cd" selected leaves "ab". Otherwise cellAddress
                    // stays empty and cells are cleared.
                    if (selectedText != insertedCharacters && !string.IsNullOrEmpty(selectedText))
                    {
                        // Clean up the entry
                        cellAddress = insertedCharacters.Replace(selectedText, "");
                        cellAddress = cellAddress.Trim('\n');
                    }

                    if (_drasaVexVM.CellsToDelete.Count > 0)
                    {
                        var rec = GetILDRecord(_drasaVexVM);
                        foreach (SpreadsheetCell cellToDelete in _drasaVexVM.CellsToDelete)
                        {
                            // Listed cells with an empty old value are skipped, so only cells that
                            // held text are rewritten.
                            if (!string.IsNullOrEmpty(cellToDelete.oldValue))
                            {
                                // The listed column is one greater than the index used here, while
                                // the row is used as stored. MarkerInfo below gets row + 1 and the
                                // column unchanged.
                                IRange cell = cells[cellToDelete.row, cellToDelete.column - 1];
                                // It's possible that the system won't have a rec reference, especially in graphical reports
                                if (workbookView.ActiveWorksheet.Name == SR.GIDS_summary)
                                {
                                    cell.Value = string.IsNullOrEmpty(cellAddress) ? "" : cellAddress;
                                }
                                else
                                {
                                    string? removalCellValue = string.IsNullOrEmpty(cellAddress) ? "" : cellAddress;
                                    cell.Value = removalCellValue;
                                    if (rec is not null)
                                    {
                                        rec.MetaRec.IsModified = true;

                                        // The marker carries the sheet's English name from the
                                        // notes utility rather than the displayed name.
                                        string worksheetName = _notesUtility.GetEnglishWorksheetName(workbookView.ActiveWorksheet.Name);
                                        
                                        MarkerInfo markerInfo = new MarkerInfo(removalCellValue, cellToDelete.row + 1, cellToDelete.column, 0, 0, worksheetName);
                                        _drasaVexVM.InsertOrUpdateCommentInSpreadsheet(markerInfo, rec);

                                        // Tell LDGraph to clear out the comment text
                                        if (workbookView.ActiveWorksheet.Name == SR.GIDS_TIME_HISTORY)
                                        {
                                            WeakReferenceMessenger.Default.Send(new MessagePayload("SendCommentToGraph", markerInfo));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                }
                finally
                {
                    workbookView.ReleaseLock();
                }
            }
        }

        /// <summary>
        /// The bound command is always enabled. Running it sends Ctrl+C through Windows Forms
        /// SendKeys and waits until the keystrokes are processed.
        /// </summary>
        private void CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void CommandBinding_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            System.Windows.Forms.SendKeys.SendWait("^(c)");
        }
    }
}
