/*
 * Represents a spreadsheet cell whose column is kept both as letters and as a 1-based number.
 * Setting either form recomputes the other, so the two always stay in step, while the row is
 * stored as given.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Core;

public class CellReference
{
    private string    _alphaColumn;
    private int       _numColumn;
    private int       _numRow;

    public CellReference(string col, int row)
    {
        AlphaColumn = col;
        NumRow      = row;
    }

    public CellReference(int col, int row)
    {
        NumColumn = col;
        NumRow    = row;
    }

    public string AlphaColumn
    {
        get => _alphaColumn;

        set
        {
            _alphaColumn = value;
            _numColumn   = ExcelColumnNameToNumber(_alphaColumn);
        }
    }

    public int NumColumn
    {
        get => _numColumn;

        set
        {
            _numColumn   = value;
            _alphaColumn = ExcelColumnNumberToName(_numColumn);
        }
    }

    public int NumRow
    {
        get => _numRow;

        set => _numRow = value;
    }
    /// <summary>
    /// Works in bijective base 26. For 28, modulo is 1 ('B') and the dividend becomes 1, which
    /// gives 'A', so the result is "AB". Zero or a negative number gives an empty string.
    /// </summary>
    public string ExcelColumnNumberToName(int columnNumber)
    {
        var dividend = columnNumber;
        var columnName = string.Empty;

        while (dividend > 0)
        {
            var modulo = (dividend - 1) % 26;
            columnName = Convert.ToChar(65 + modulo).ToString() + columnName;
            dividend = (dividend - modulo) / 26;
        }
        return columnName;
    }
    /// <summary>
    /// Folds the letters left to right as base 26 with A=1: "ab" becomes 1, then 1*26+2 = 28.
    /// Non-letters are not checked and give out-of-range values. Null or empty input throws, so
    /// AlphaColumn can be set to neither.
    /// </summary>
    public static int ExcelColumnNameToNumber(string columnName)
    {
        if (string.IsNullOrEmpty(columnName)) throw new ArgumentNullException("columnName");

        columnName = columnName.ToUpperInvariant();

        var sum = 0;

        for (var i = 0; i < columnName.Length; i++)
        {
            sum *= 26;
            sum += columnName[i] - 'A' + 1;
        }

        return sum;
    }
}
