/*
 * Exposes one spreadsheet cell to UI Automation, reporting its row, column and text and accepting
 * new text. The same object serves as both value and grid-item pattern provider. SetValue writes
 * through the containing grid's automation peer into DrasaVex while holding its lock.
 */
using System;
using System.Windows.Automation;
using System.Windows.Automation.Provider;
using BrireTo.SelmeVex.G4.Views;
using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SelmeVex.G4.Helpers;

[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
public class XlsxFileViewCell : IValueProvider, IGridItemProvider, IRawElementProviderSimple
{
    /// <summary>
    /// Zero-based position, turned into an A1 cell reference in SetValue.
    /// </summary>
    private int _row;
    private int _column;
    private string _currentValue;
    private IRawElementProviderSimple _containingGrid;

    public XlsxFileViewCell(int row, int column, string value, IRawElementProviderSimple containingGrid)
    {
        _row = row;
        _column = column;
        _currentValue = value;
        _containingGrid = containingGrid;
    }

    public int RowSpan => 0;
    public int ColumnSpan => 0;
    public IRawElementProviderSimple ContainingGrid => _containingGrid;
    public bool IsReadOnly => false;
    public ProviderOptions ProviderOptions => default(ProviderOptions);
    public IRawElementProviderSimple HostRawElementProvider => null;

    int IGridItemProvider.Row => _row;
    int IGridItemProvider.Column => _column;
    string IValueProvider.Value => _currentValue;

    public object GetPatternProvider(int patternId)
    {
        // This same object answers both value and grid-item queries; other patterns are not supported.
        if (patternId == ValuePatternIdentifiers.Pattern.Id || patternId == GridItemPatternIdentifiers.Pattern.Id)
        {
            return this;
        }
        return null;
    }

    public object GetPropertyValue(int propertyId)
    {
        // Every property query gets a fresh empty object rather than a property value.
        return new object();
    }

    public void SetValue(string value)
    {
        // Writes happen only when the containing grid is the xlsx automation peer; otherwise the
        // call does nothing.
        if (_containingGrid is XlsxFileViewAutomationPeer xlsxAutomationPeerCasted)
        {
            try
            {
                // GetLock is inside the try, so ReleaseLock in finally runs even when locking or
                // writing throws, and any exception is swallowed, so the automation client sees no
                // error.
                xlsxAutomationPeerCasted.ViewModel.DrasaVex.GetLock();
                // The column and the row are zero-based indexes, as the grid's GetItem takes them.
                // For example, column 2 and row 4 give "C5".
                xlsxAutomationPeerCasted.ViewModel.DrasaVex.SetCellValue(SpreadsheetHelpers.ConvertColumnNumberToLetters(_column) + (_row + 1).ToString(), value);
            }
            catch (Exception)
            {
            }
            finally
            {
                xlsxAutomationPeerCasted.ViewModel.DrasaVex.ReleaseLock();
            }
        }
    }
}
