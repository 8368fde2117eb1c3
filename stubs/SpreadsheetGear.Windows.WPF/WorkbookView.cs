// Stand-in for SpreadsheetGear.Windows.WPF (commercial, not served by any registry here): a plain
// WorkbookView that holds its workbook, active sheet and selection and draws nothing.
using System;
using System.Windows.Controls;

namespace SpreadsheetGear.Windows.Controls
{
    public class CellBeginEditEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public class CellEndEditEventArgs : EventArgs
    {
        public CellEndEditEventArgs(string entry) => Entry = entry;
        public string Entry { get; }
        public bool Cancel { get; set; }
    }

    public class RangeSelectionChangedEventArgs : EventArgs
    {
        public RangeSelectionChangedEventArgs(IRange rangeSelection) => RangeSelection = rangeSelection;
        public IRange RangeSelection { get; }
    }

    public delegate void CellBeginEditEventHandler(object sender, CellBeginEditEventArgs e);
    public delegate void CellEndEditEventHandler(object sender, CellEndEditEventArgs e);
    public delegate void RangeSelectionChangedEventHandler(object sender, RangeSelectionChangedEventArgs e);

    public class WorkbookView : Control, IDisposable
    {
        private IWorkbook _workbook;

        public WorkbookView() { }
        public WorkbookView(IWorkbook workbook) => _workbook = workbook;

        public IWorkbook ActiveWorkbook { get => _workbook; set => _workbook = value; }
        public IWorkbookSet ActiveWorkbookSet => _workbook?.WorkbookSet;
        public IWorksheet ActiveWorksheet { get => _workbook?.ActiveWorksheet; set => value?.Select(); }
        public IRange RangeSelection => ((Worksheet)ActiveWorksheet)?.Selection ?? ActiveWorksheet?.Cells[0, 0];
        public IRange ActiveCell => RangeSelection?[0, 0];

        /// <summary>
        /// None of these three events is ever raised in this stub, because the view takes no input;
        /// the package's control raises them as cells are edited and the selection moves.
        /// </summary>
        public event CellBeginEditEventHandler CellBeginEdit;
        public event CellEndEditEventHandler CellEndEdit;
        public event RangeSelectionChangedEventHandler RangeSelectionChanged;

        public void GetLock() => ActiveWorkbookSet?.GetLock();
        public void ReleaseLock() => ActiveWorkbookSet?.ReleaseLock();

        /// <summary>Ends an edit in progress; the plain view has none.</summary>
        public void EndEdit() { }

        /// <summary>The plain view has no print preview.</summary>
        public void PrintPreview() { }

        public void Dispose() => _workbook = null;
    }
}
