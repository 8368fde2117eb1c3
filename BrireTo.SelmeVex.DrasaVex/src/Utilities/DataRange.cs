/*
 * Read-only view of a cell range as doubles that holds the WorkbookView lock from construction
 * until Dispose, so it belongs in a using block.
 */
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.MimeMex;
using SpreadsheetGear;
using SpreadsheetGear.Windows.Controls;

namespace BrireTo.SelmeVex.DrasaVex.Utilities
{
    public class DataRange : IDataRange, IDisposable
    {
        readonly IRange _cells;
        readonly WorkbookView? _view;
        readonly int _colOffset;
        public DataRange(WorkbookView? view, IRange cells, int colOffset = 0/* no offset for numeric data*/)
        {
            _cells = cells;
            _view = view;
            _colOffset = colOffset;
            _view?.GetLock();
        }
        public double this[int row, int column]
        {
            // The column offset shifts every read; a cell whose value is not a double makes the
            // cast throw.
            get { return (double)_cells[row, column + _colOffset].Value; }
        }
        public void Dispose()
        {
            _view?.ReleaseLock();
            return;
        }
    }
}
