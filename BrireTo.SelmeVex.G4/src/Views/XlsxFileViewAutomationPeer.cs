using BrireTo.SelmeVex.G4.Helpers;
using BrireTo.SelmeVex.G4.ViewModels;
using BrireTo.SelmeVex.G4.Views;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;

namespace BrireTo.SelmeVex.G4.Views
{
    /// <summary>
    /// AutomationPeer for XlsxFileView.  This class is used to expose the XlsxFileView as an IGridProvider.
    /// </summary>
    public class XlsxFileViewAutomationPeer : FrameworkElementAutomationPeer, IGridProvider
    {
        #region Member Variables

        /// <summary>
        /// XlsxFileView
        /// </summary>
        private XlsxFileView _view;

        /// <summary>
        /// XlsxFileView ViewModel
        /// </summary>
        private XlsxFileViewModel _viewModel;

        /// <summary>
        /// XlsxFileView Properties
        /// </summary>
        public XlsxFileViewProperties Properties;

        #endregion Member Variables

        /// <summary>
        /// ViewModel property.  This property is used to expose the ViewModel.
        /// </summary>
        public XlsxFileViewModel ViewModel { get { return _viewModel; } }

        #region Constructor

        /// <summary>
        /// XlsxFileViewAutomationPeer constructor.  This constructor is used to expose the XlsxFileView as an IGridProvider.
        /// </summary>
        /// <param name="view"></param>
        public XlsxFileViewAutomationPeer(XlsxFileView view)
            : base(view)
        {
            _view = view;
            // The view model is read once here. The row and column counts read it from the view
            // again on each call.
            _viewModel = _view.ViewModel;
            Properties = new XlsxFileViewAutomationPeer.XlsxFileViewProperties();
        }

        #endregion

        #region Automation Methods

        /// <summary>
        /// Gets the number of rows in the grid.
        /// </summary>
        /// <returns>The total number of rows in the grid.</returns>
        int IGridProvider.RowCount
        {
            // The count is read from the spreadsheet on every call, so it follows changes to the
            // loaded file.
            get
            {
                // Return the number of rows.
                return _view.ViewModel.DrasaVex.GetRowCount();
            }
        }

        /// <summary>
        /// Gets the number of columns in the grid.
        /// </summary>
        /// <returns>The total number of columns in the grid.</returns>
        int IGridProvider.ColumnCount
        {
            get
            {
                // Return the number of columns.
                return _view.ViewModel.DrasaVex.GetColumnCount();
            }
        }

        /// <summary>
        /// GetPattern.  This method is used to get the pattern interface.
        /// </summary>
        /// <param name="patternInterface"></param>
        /// <returns></returns>
        public override object GetPattern(PatternInterface patternInterface)
        {
            // Grid pattern requests are answered with this peer, which implements IGridProvider.
            if (patternInterface == PatternInterface.Grid)
                return this;
            return base.GetPattern(patternInterface);
        }

        /// <summary>
        /// GetNameCore.  This method is used to get the name of the control.
        /// </summary>
        /// <returns></returns>
        protected override string GetNameCore()
        {
            // Automation clients see this fixed name whatever file is shown.
            return "Spreadsheet";
        }

        /// <summary>
        /// GetAutomationControlType.  This method is used to get the control type.
        /// </summary>
        /// <returns>AutomationControlType.DataGrid</returns>
        protected override AutomationControlType GetAutomationControlTypeCore()
        {
            return AutomationControlType.DataGrid;
        }

        /// <summary>
        /// GetPatternProvider.  This method is used to get the pattern provider.
        /// </summary>
        /// <param name="patternID"></param>
        /// <returns></returns>
        public object GetPatternProvider(int patternID)
        {
            return this;
        }

        /// <summary>
        /// GetPropertyValue.  This method is used to get the property value.
        /// </summary>
        /// <param name="propertyID"></param>
        /// <returns></returns>
        /// <exception cref="NotSupportedException"></exception>
        public object GetPropertyValue(int propertyID)
        {

            // The only supported id is the value in Properties.TimeHistory, which is 0 unless
            // changed. Any other id throws.
            if (Properties.TimeHistory.Equals(propertyID))
                return _viewModel.DrasaVex.GetWorksheet("TimeHistory");
            else
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Gets the specified item.
        /// </summary>
        /// <param name="row">The specified row value.</param>
        /// <param name="column">The specified column value.</param>
        /// <returns>The specific item or cell value.</returns>
        public IRawElementProviderSimple GetItem(int row, int column)
        {
            IRawElementProviderSimple xlsxFileViewCell = null;

            // ReleaseLock is in finally, so the lock is released when the cell lookup or the cell
            // creation throws.
            try
            {
                // Lock the spreadsheet to prevent concurrent access.
                _viewModel.DrasaVex.GetLock();

                // First we need to change the column number to an alphabetical value.
                var cellName = MapColumnToColumnLetter(column) + (row + 1).ToString();
                // The column and the row are zero-based indexes.
                // Column 2 and row 4 give C5.
                var cellValue = _viewModel.DrasaVex.GetCellContents(cellName);

                // Now get the cell value and set the name to the cell reference.
                string cellContent = "";
                // Only text and the listed numeric types produce content. Any other value,
                // including null, leaves an empty string.
                if (cellValue is string || cellValue is char)
                {
                    cellContent = cellValue.ToString();
                }
                // Numbers are formatted by ToString under the current culture.
                if (cellValue is double || cellValue is int || cellValue is long || cellValue is short || cellValue is decimal)
                {
                    cellContent = cellValue.ToString();
                }

                // The cell is given this peer as its containing grid.
                xlsxFileViewCell = new XlsxFileViewCell(row, column, cellContent, ProviderFromPeer(this));
            }
            catch (Exception)
            {
                // Ignore
            }
            finally
            {
                // Unlock it.
                _viewModel.DrasaVex.ReleaseLock();
            }

            // This is null when any step above threw.
            return xlsxFileViewCell;

        }

        /// <summary>
        /// Map Column to Column Letter
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        private string MapColumnToColumnLetter(int index)
        {
            string[] chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ".Select(c => c.ToString()).ToArray(); ;

            // Valid indexes are 0 and above; index 26 gives AA. A negative index throws, and
            // GetItem catches that and returns null.
            string letters = "";
            int i = index;
            do
            {
                letters = chars[i % 26] + letters;
                i = i / 26 - 1;
            } while (i >= 0);
            return letters;
        }

        /// <summary>
        /// Gets the specified cell value.
        /// </summary>
        /// <param name="row">The specified row value.</param>
        /// <param name="column">The specified column value.</param>
        /// <returns>The specified cell value.</returns>
        public object GetCell(int row, int column)
        {
            return _viewModel.DrasaVex.GetCellContents(MapColumnToColumnLetter(column) + (row + 1).ToString());
        }
        #endregion Automation Methods

        #region XlsxFileViewProperties

        /// <summary>
        /// XlsxFileViewProperties class.  This class is used to store the properties of the XlsxFileView.
        /// </summary>
        public class XlsxFileViewProperties
        {
            /// <summary>
            /// TimeHistory property.  This property is used to store the TimeHistory worksheet.
            /// </summary>
            public int TimeHistory;

            /// <summary>
            /// XlsxFileViewProperties constructor.  This constructor is used to store the properties of the XlsxFileView.
            /// </summary>
            public XlsxFileViewProperties()
            {
                // GetPropertyValue compares incoming property ids against this value.
                this.TimeHistory = 0;
            }
        }

        #endregion XlsxFileViewProperties
    }
}
