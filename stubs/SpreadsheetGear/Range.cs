// Stand-in for SpreadsheetGear (commercial, not served by any registry here): IRange over a
// rectangle of a ClosedXML worksheet (0-based rows and columns, as SpreadsheetGear counts them).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using ClosedXML.Excel;

namespace SpreadsheetGear
{
    internal sealed class Range : IRange
    {
        private enum Kind { Cells, Rows, Columns }

        private readonly Worksheet _ws;
        private readonly Kind _kind;

        public Range(Worksheet ws, int row1, int col1, int row2, int col2) : this(ws, row1, col1, row2, col2, Kind.Cells) { }

        private Range(Worksheet ws, int row1, int col1, int row2, int col2, Kind kind)
        {
            _ws = ws;
            FirstRow = Math.Min(row1, row2);
            LastRow = Math.Max(row1, row2);
            FirstColumn = Math.Min(col1, col2);
            LastColumn = Math.Max(col1, col2);
            _kind = kind;
        }

        internal int FirstRow { get; }
        internal int LastRow { get; }
        internal int FirstColumn { get; }
        internal int LastColumn { get; }
        private bool IsEntireRows => FirstColumn == 0 && LastColumn == SpreadsheetGear.Worksheet.MaxColumns - 1;
        private bool IsEntireColumns => FirstRow == 0 && LastRow == SpreadsheetGear.Worksheet.MaxRows - 1;
        private IXLCell FirstCell => _ws.Xl.Cell(FirstRow + 1, FirstColumn + 1);
        private IXLRange XlRange => _ws.Xl.Range(FirstRow + 1, FirstColumn + 1, LastRow + 1, LastColumn + 1);

        private IXLStyle XlStyle
        {
            get
            {
                if (IsEntireRows && !IsEntireColumns)
                    return _ws.Xl.Rows(FirstRow + 1, LastRow + 1).Style;
                if (IsEntireColumns && !IsEntireRows)
                    return _ws.Xl.Columns(FirstColumn + 1, LastColumn + 1).Style;
                return XlRange.Style;
            }
        }

        private void Touch() => _ws.Touch();

        /// <summary>Indices are relative to this range, as in SpreadsheetGear.</summary>
        public IRange this[int row, int column] => this[row, column, row, column];

        public IRange this[int row1, int column1, int row2, int column2] =>
            new Range(_ws, FirstRow + row1, FirstColumn + column1, FirstRow + row2, FirstColumn + column2);

        /// <summary>An A1 reference such as "B3" or "A1:C9", relative to this range.</summary>
        public IRange this[string address]
        {
            get
            {
                var a = _ws.Xl.Range(address.Replace("$", string.Empty)).RangeAddress;
                var r = new Range(_ws, FirstRow + a.FirstAddress.RowNumber - 1, FirstColumn + a.FirstAddress.ColumnNumber - 1,
                    FirstRow + a.LastAddress.RowNumber - 1, FirstColumn + a.LastAddress.ColumnNumber - 1);
                return _kind == Kind.Rows ? r.EntireRow : _kind == Kind.Columns ? r.EntireColumn : r;
            }
        }

        public IWorksheet Worksheet => _ws;

        public object Value
        {
            get
            {
                if (RowCount == 1 && ColumnCount == 1)
                    return ReadValue(FirstCell);
                var values = new object[RowCount, ColumnCount];
                for (int r = 0; r < RowCount; r++)
                    for (int c = 0; c < ColumnCount; c++)
                        values[r, c] = ReadValue(_ws.Xl.Cell(FirstRow + r + 1, FirstColumn + c + 1));
                return values;
            }
            set
            {
                if (value is object[,] array)
                {
                    for (int r = 0; r < array.GetLength(0); r++)
                        for (int c = 0; c < array.GetLength(1); c++)
                            WriteValue(_ws.Xl.Cell(FirstRow + r + 1, FirstColumn + c + 1), array[r, c]);
                }
                else
                {
                    foreach (var cell in XlCells())
                        WriteValue(cell, value);
                }
                Touch();
            }
        }

        public string Formula
        {
            get => ReadFormula(FirstCell);
            set
            {
                foreach (var cell in XlCells())
                    WriteFormula(cell, value);
                Touch();
            }
        }

        public string Entry => ReadFormula(FirstCell);
        public string Text => FirstCell.GetFormattedString();
        public string Address => RowCount == 1 && ColumnCount == 1
            ? FirstCell.Address.ToStringFixed()
            : XlRange.RangeAddress.ToStringFixed();
        public int Row => FirstRow;
        public int Column => FirstColumn;
        public int RowCount => LastRow - FirstRow + 1;
        public int ColumnCount => LastColumn - FirstColumn + 1;
        public int CellCount => RowCount * ColumnCount;
        public override string ToString() => Address;
        public int Count => _kind == Kind.Rows ? RowCount : _kind == Kind.Columns ? ColumnCount : RowCount * ColumnCount;
        public IRange Cells => new Range(_ws, FirstRow, FirstColumn, LastRow, LastColumn);
        public IRange Rows => new Range(_ws, FirstRow, FirstColumn, LastRow, LastColumn, Kind.Rows);
        public IRange Columns => new Range(_ws, FirstRow, FirstColumn, LastRow, LastColumn, Kind.Columns);
        public IRange EntireRow => new Range(_ws, FirstRow, 0, LastRow, SpreadsheetGear.Worksheet.MaxColumns - 1);
        public IRange EntireColumn => new Range(_ws, 0, FirstColumn, SpreadsheetGear.Worksheet.MaxRows - 1, LastColumn);
        public IFont Font => new Font(() => FirstCell.Style.Font, () => XlStyle.Font, Touch);
        public IInterior Interior => new Interior(() => FirstCell.Style.Fill, () => XlStyle.Fill, Touch);
        public IBorders Borders => new Borders(() => FirstCell.Style.Border, () => XlStyle.Border, Touch);
        public IFormatConditions FormatConditions => new FormatConditions(XlRange, Touch);

        public string NumberFormat
        {
            get => FirstCell.Style.NumberFormat.Format;
            set { XlStyle.NumberFormat.Format = value; Touch(); }
        }

        public bool WrapText
        {
            get => FirstCell.Style.Alignment.WrapText;
            set { XlStyle.Alignment.WrapText = value; Touch(); }
        }

        /// <summary>Reading gives this range's own formatting; setting applies a named style's font now
        /// and whenever that style changes later.</summary>
        public IStyle Style
        {
            get => new NamedStyle(null, this);
            set => (value as NamedStyle)?.ApplyTo(this);
        }

        public HAlign HorizontalAlignment
        {
            get => FirstCell.Style.Alignment.Horizontal switch
            {
                XLAlignmentHorizontalValues.Left => HAlign.Left,
                XLAlignmentHorizontalValues.Center => HAlign.Center,
                XLAlignmentHorizontalValues.Right => HAlign.Right,
                XLAlignmentHorizontalValues.Fill => HAlign.Fill,
                XLAlignmentHorizontalValues.Justify => HAlign.Justify,
                XLAlignmentHorizontalValues.CenterContinuous => HAlign.CenterAcrossSelection,
                XLAlignmentHorizontalValues.Distributed => HAlign.Distributed,
                _ => HAlign.General
            };
            set
            {
                XlStyle.Alignment.Horizontal = value switch
                {
                    HAlign.Left => XLAlignmentHorizontalValues.Left,
                    HAlign.Center => XLAlignmentHorizontalValues.Center,
                    HAlign.Right => XLAlignmentHorizontalValues.Right,
                    HAlign.Fill => XLAlignmentHorizontalValues.Fill,
                    HAlign.Justify => XLAlignmentHorizontalValues.Justify,
                    HAlign.CenterAcrossSelection => XLAlignmentHorizontalValues.CenterContinuous,
                    HAlign.Distributed => XLAlignmentHorizontalValues.Distributed,
                    _ => XLAlignmentHorizontalValues.General
                };
                Touch();
            }
        }

        public VAlign VerticalAlignment
        {
            get => FirstCell.Style.Alignment.Vertical switch
            {
                XLAlignmentVerticalValues.Top => VAlign.Top,
                XLAlignmentVerticalValues.Center => VAlign.Center,
                XLAlignmentVerticalValues.Justify => VAlign.Justify,
                XLAlignmentVerticalValues.Distributed => VAlign.Distributed,
                _ => VAlign.Bottom
            };
            set
            {
                XlStyle.Alignment.Vertical = value switch
                {
                    VAlign.Top => XLAlignmentVerticalValues.Top,
                    VAlign.Center => XLAlignmentVerticalValues.Center,
                    VAlign.Justify => XLAlignmentVerticalValues.Justify,
                    VAlign.Distributed => XLAlignmentVerticalValues.Distributed,
                    _ => XLAlignmentVerticalValues.Bottom
                };
                Touch();
            }
        }

        public bool Hidden
        {
            get => _kind == Kind.Columns || IsEntireColumns
                ? _ws.Xl.Column(FirstColumn + 1).IsHidden
                : _ws.Xl.Row(FirstRow + 1).IsHidden;
            set
            {
                if (_kind == Kind.Columns || IsEntireColumns)
                {
                    var cols = _ws.Xl.Columns(FirstColumn + 1, LastColumn + 1);
                    if (value) cols.Hide(); else cols.Unhide();
                }
                else
                {
                    var rows = _ws.Xl.Rows(FirstRow + 1, LastRow + 1);
                    if (value) rows.Hide(); else rows.Unhide();
                }
                Touch();
            }
        }

        public double RowHeight
        {
            get => _ws.Xl.Row(FirstRow + 1).Height;
            set { _ws.Xl.Rows(FirstRow + 1, LastRow + 1).Height = value; Touch(); }
        }

        public double ColumnWidth
        {
            get => _ws.Xl.Column(FirstColumn + 1).Width;
            set { _ws.Xl.Columns(FirstColumn + 1, LastColumn + 1).Width = value; Touch(); }
        }

        public bool MergeCells
        {
            get => FirstCell.IsMerged();
            set
            {
                if (value) XlRange.Merge(); else XlRange.Unmerge();
                Touch();
            }
        }

        public PageBreak PageBreak
        {
            get => _ws.Xl.PageSetup.RowBreaks.Contains(FirstRow) ? PageBreak.Manual : PageBreak.None;
            set
            {
                // SpreadsheetGear puts a manual break above this row; ClosedXML names the row the break follows.
                if (value == PageBreak.Manual)
                    _ws.Xl.PageSetup.AddHorizontalPageBreak(FirstRow);
                else
                    _ws.Xl.PageSetup.RowBreaks.Remove(FirstRow);
                Touch();
            }
        }

        public void Merge() => MergeCells = true;

        public void Delete()
        {
            if (IsEntireRows)
                _ws.Xl.Rows(FirstRow + 1, LastRow + 1).Delete();
            else if (IsEntireColumns)
                _ws.Xl.Columns(FirstColumn + 1, LastColumn + 1).Delete();
            else
                XlRange.Delete(XLShiftDeletedCells.ShiftCellsUp);
            Touch();
        }

        public void Insert()
        {
            if (IsEntireRows)
                _ws.Xl.Row(FirstRow + 1).InsertRowsAbove(RowCount);
            else if (IsEntireColumns)
                _ws.Xl.Column(FirstColumn + 1).InsertColumnsBefore(ColumnCount);
            else
                XlRange.InsertRowsAbove(RowCount);
            Touch();
        }

        public void Select()
        {
            _ws.Selection = this;
            _ws.Select();
        }

        public void ClearContents()
        {
            foreach (var cell in XlCells())
                cell.Clear(XLClearOptions.Contents);
            Touch();
        }

        public void AutoFit()
        {
            if (_kind == Kind.Rows || IsEntireRows)
                _ws.Xl.Rows(FirstRow + 1, LastRow + 1).AdjustToContents();
            else
                _ws.Xl.Columns(FirstColumn + 1, LastColumn + 1).AdjustToContents(FirstRow + 1, LastRow + 1);
        }

        public void Copy(IRange destination) => Copy(destination, PasteType.All, PasteOperation.None, false, false);

        /// <summary>
        /// pasteOperation is ignored here, so pasted cells always replace what the destination
        /// held, unlike SpreadsheetGear, which can add, subtract, multiply or divide the pasted
        /// values into the destination's values according to that argument.
        /// </summary>
        public void Copy(IRange destination, PasteType pasteType, PasteOperation pasteOperation, bool skipBlanks, bool transpose)
        {
            var dest = (Range)destination;
            for (int r = 0; r < RowCount; r++)
            {
                for (int c = 0; c < ColumnCount; c++)
                {
                    var src = _ws.Xl.Cell(FirstRow + r + 1, FirstColumn + c + 1);
                    if (skipBlanks && src.IsEmpty())
                        continue;
                    var dst = transpose
                        ? dest._ws.Xl.Cell(dest.FirstRow + c + 1, dest.FirstColumn + r + 1)
                        : dest._ws.Xl.Cell(dest.FirstRow + r + 1, dest.FirstColumn + c + 1);
                    switch (pasteType)
                    {
                        case PasteType.Values:
                            WriteValue(dst, ReadValue(src));
                            break;
                        case PasteType.ValuesAndNumberFormats:
                            WriteValue(dst, ReadValue(src));
                            dst.Style.NumberFormat.Format = src.Style.NumberFormat.Format;
                            break;
                        case PasteType.Formulas:
                            WriteFormula(dst, ReadFormula(src));
                            break;
                        case PasteType.FormulasAndNumberFormats:
                            WriteFormula(dst, ReadFormula(src));
                            dst.Style.NumberFormat.Format = src.Style.NumberFormat.Format;
                            break;
                        case PasteType.Formats:
                            dst.Style = src.Style;
                            break;
                        default:
                            WriteFormula(dst, ReadFormula(src));
                            dst.Style = src.Style;
                            break;
                    }
                }
            }
            dest._ws.Touch();
        }

        public ICharacters GetCharacters(int start, int length) => new Characters(FirstCell, start, length, Touch);

        /// <summary>Searches the cells of this range after <paramref name="after"/> (wrapping round) and returns the first match, or null.</summary>
        public IRange Find(object what, IRange after, FindLookIn lookIn, LookAt lookAt, SearchOrder searchOrder, SearchDirection searchDirection, bool matchCase)
        {
            string target = Convert.ToString(what, CultureInfo.CurrentCulture) ?? string.Empty;
            var comparison = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            var used = (Range)_ws.UsedRange;
            int r1 = Math.Max(FirstRow, used.FirstRow), r2 = Math.Min(LastRow, used.LastRow);
            int c1 = Math.Max(FirstColumn, used.FirstColumn), c2 = Math.Min(LastColumn, used.LastColumn);
            var cells = new List<(int r, int c)>();
            if (searchOrder == SearchOrder.ByRows)
            {
                for (int r = r1; r <= r2; r++)
                    for (int c = c1; c <= c2; c++)
                        cells.Add((r, c));
            }
            else
            {
                for (int c = c1; c <= c2; c++)
                    for (int r = r1; r <= r2; r++)
                        cells.Add((r, c));
            }
            if (searchDirection == SearchDirection.Previous)
                cells.Reverse();
            int begin = 0;
            if (after is Range a)
            {
                int i = cells.IndexOf((a.FirstRow, a.FirstColumn));
                begin = i + 1;
            }
            for (int n = 0; n < cells.Count; n++)
            {
                var (r, c) = cells[(begin + n) % cells.Count];
                var cell = _ws.Xl.Cell(r + 1, c + 1);
                string text = lookIn == FindLookIn.Formulas ? ReadFormula(cell) : cell.GetFormattedString();
                bool hit = lookAt == LookAt.Whole ? string.Equals(text, target, comparison) : text.IndexOf(target, comparison) >= 0;
                if (hit && text.Length > 0)
                    return new Range(_ws, r, c, r, c);
            }
            return null;
        }

        /// <summary>Sorts the rows of this range by the keys (column offsets within the range); values, formulas and formats move with their rows.</summary>
        public void Sort(SortOrientation orientation, bool matchCase, params SortKey[] keys)
        {
            // Only row orientation is handled in this stub, and column orientation throws
            // NotSupportedException, unlike SpreadsheetGear, which can also sort a range's columns
            // by key rows.
            if (orientation != SortOrientation.Rows)
                throw new NotSupportedException("Only row sorting is handed on to ClosedXML.");
            var rows = Enumerable.Range(FirstRow, RowCount).Select(r => Enumerable.Range(FirstColumn, ColumnCount)
                .Select(c => _ws.Xl.Cell(r + 1, c + 1)).Select(cell => (formula: ReadFormula(cell), value: ReadValue(cell), style: cell.Style)).ToList()).ToList();
            var comparer = Comparer<object>.Create((x, y) => CompareValues(x, y, matchCase));
            IOrderedEnumerable<List<(string formula, object value, IXLStyle style)>> ordered = null;
            foreach (var key in keys)
            {
                int k = key.Key;
                if (ordered == null)
                    ordered = key.Order == SortOrder.Ascending ? rows.OrderBy(x => x[k].value, comparer) : rows.OrderByDescending(x => x[k].value, comparer);
                else
                    ordered = key.Order == SortOrder.Ascending ? ordered.ThenBy(x => x[k].value, comparer) : ordered.ThenByDescending(x => x[k].value, comparer);
            }
            var sorted = ordered?.ToList() ?? rows;
            for (int r = 0; r < sorted.Count; r++)
            {
                for (int c = 0; c < ColumnCount; c++)
                {
                    var cell = _ws.Xl.Cell(FirstRow + r + 1, FirstColumn + c + 1);
                    WriteFormula(cell, sorted[r][c].formula);
                    cell.Style = sorted[r][c].style;
                }
            }
            Touch();
        }

        /// <summary>Numbers before text, empty cells last (whatever the order), as spreadsheets sort.</summary>
        private static int CompareValues(object x, object y, bool matchCase)
        {
            if (x == null || y == null)
                return x == null ? (y == null ? 0 : 1) : -1;
            if (x is double dx && y is double dy)
                return dx.CompareTo(dy);
            if (x is double) return -1;
            if (y is double) return 1;
            return string.Compare(Convert.ToString(x, CultureInfo.CurrentCulture), Convert.ToString(y, CultureInfo.CurrentCulture),
                matchCase ? StringComparison.CurrentCulture : StringComparison.CurrentCultureIgnoreCase);
        }

        public void CopyFromDataTable(DataTable dataTable, SetDataFlags flags)
        {
            int r = FirstRow;
            if ((flags & SetDataFlags.NoColumnHeaders) == 0)
            {
                for (int c = 0; c < dataTable.Columns.Count; c++)
                    WriteValue(_ws.Xl.Cell(r + 1, FirstColumn + c + 1), dataTable.Columns[c].ColumnName);
                r++;
            }
            foreach (DataRow row in dataTable.Rows)
            {
                for (int c = 0; c < dataTable.Columns.Count; c++)
                {
                    object v = row[c] == DBNull.Value ? null : row[c];
                    if ((flags & SetDataFlags.AllText) != 0 && v != null)
                        v = Convert.ToString(v, CultureInfo.CurrentCulture);
                    WriteValue(_ws.Xl.Cell(r + 1, FirstColumn + c + 1), v);
                }
                r++;
            }
            Touch();
        }

        public IEnumerator GetEnumerator()
        {
            if (_kind == Kind.Rows)
            {
                for (int r = FirstRow; r <= LastRow; r++)
                    yield return new Range(_ws, r, FirstColumn, r, LastColumn);
            }
            else if (_kind == Kind.Columns)
            {
                for (int c = FirstColumn; c <= LastColumn; c++)
                    yield return new Range(_ws, FirstRow, c, LastRow, c);
            }
            else
            {
                for (int r = FirstRow; r <= LastRow; r++)
                    for (int c = FirstColumn; c <= LastColumn; c++)
                        yield return new Range(_ws, r, c, r, c);
            }
        }

        private IEnumerable<IXLCell> XlCells()
        {
            for (int r = FirstRow; r <= LastRow; r++)
                for (int c = FirstColumn; c <= LastColumn; c++)
                    yield return _ws.Xl.Cell(r + 1, c + 1);
        }

        /// <summary>Numbers and dates come back as double, text as string, booleans as bool, empty cells as null.</summary>
        internal static object ReadValue(IXLCell cell)
        {
            object v;
            try { v = cell.Value; }
            catch (Exception) { v = cell.CachedValue; }
            switch (v)
            {
                case null:
                    return null;
                case string s:
                    return s.Length == 0 ? null : s;
                case DateTime d:
                    return d.ToOADate();
                case TimeSpan t:
                    return t.TotalDays;
                case bool b:
                    return b;
                case IConvertible c when v is not string:
                    return c.ToDouble(CultureInfo.InvariantCulture);
                default:
                    return v;
            }
        }

        /// <summary>Numbers are stored as numbers and strings as text, never parsed.</summary>
        internal static void WriteValue(IXLCell cell, object value)
        {
            switch (value)
            {
                case null:
                    cell.Clear(XLClearOptions.Contents);
                    break;
                case string s:
                    cell.SetValue(s);
                    cell.DataType = XLDataType.Text;
                    break;
                case bool b:
                    cell.SetValue(b);
                    break;
                case DateTime d:
                    cell.SetValue(d.ToOADate());
                    break;
                case IConvertible c:
                    cell.SetValue(c.ToDouble(CultureInfo.InvariantCulture));
                    break;
                default:
                    cell.SetValue(value.ToString());
                    cell.DataType = XLDataType.Text;
                    break;
            }
        }

        /// <summary>The formula with its leading '=', or the constant as entered.</summary>
        internal static string ReadFormula(IXLCell cell)
        {
            if (cell.HasFormula)
                return "=" + cell.FormulaA1;
            var v = ReadValue(cell);
            return v switch
            {
                null => string.Empty,
                bool b => b ? "TRUE" : "FALSE",
                double d => d.ToString("R", CultureInfo.CurrentCulture),
                _ => v.ToString()
            };
        }

        /// <summary>A leading '=' makes a formula; text that reads as a number or TRUE/FALSE is stored as such.</summary>
        internal static void WriteFormula(IXLCell cell, string formula)
        {
            if (string.IsNullOrEmpty(formula))
                cell.Clear(XLClearOptions.Contents);
            else if (formula.StartsWith("=") && formula.Length > 1)
                cell.FormulaA1 = formula.Substring(1);
            else if (double.TryParse(formula, NumberStyles.Float, CultureInfo.CurrentCulture, out var d))
                WriteValue(cell, d);
            else if (bool.TryParse(formula, out var b))
                WriteValue(cell, b);
            else
                WriteValue(cell, formula.StartsWith("'") ? formula.Substring(1) : formula);
        }
    }

    internal sealed class Font : IFont
    {
        private readonly Func<IXLFontBase> _read;
        private readonly Func<IEnumerable<IXLFontBase>> _write;
        private readonly Action _touch;

        public Font(Func<IXLFontBase> read, Func<IXLFontBase> write, Action touch) : this(read, () => new[] { write() }, touch) { }

        public Font(Func<IXLFontBase> read, Func<IEnumerable<IXLFontBase>> write, Action touch)
        {
            _read = read;
            _write = write;
            _touch = touch;
        }

        private void Set(Action<IXLFontBase> set)
        {
            foreach (var font in _write())
                set(font);
            _touch();
        }

        public bool Bold { get => _read().Bold; set => Set(f => f.Bold = value); }
        public bool Italic { get => _read().Italic; set => Set(f => f.Italic = value); }
        public double Size { get => _read().FontSize; set => Set(f => f.FontSize = value); }
        public string Name { get => _read().FontName; set => Set(f => f.FontName = value); }
        public Color Color { get => Color.FromXL(_read().FontColor); set => Set(f => f.FontColor = value.ToXL()); }
    }

    internal sealed class Interior : IInterior
    {
        private readonly Func<IXLFill> _read, _write;
        private readonly Action _touch;
        public Interior(Func<IXLFill> read, Func<IXLFill> write, Action touch)
        {
            _read = read;
            _write = write;
            _touch = touch;
        }
        public Color Color
        {
            get => Color.FromXL(_read().BackgroundColor);
            set
            {
                _write().BackgroundColor = value.ToXL();
                _touch();
            }
        }
    }

    internal sealed class Borders : IBorders
    {
        private readonly Func<IXLBorder> _read, _write;
        private readonly Action _touch;
        public Borders(Func<IXLBorder> read, Func<IXLBorder> write, Action touch)
        {
            _read = read;
            _write = write;
            _touch = touch;
        }

        public Color Color
        {
            get => Color.FromXL(_read().TopBorderColor);
            set
            {
                var b = _write();
                b.TopBorderColor = b.BottomBorderColor = b.LeftBorderColor = b.RightBorderColor = value.ToXL();
                b.InsideBorderColor = value.ToXL();
                _touch();
            }
        }

        public LineStyle LineStyle
        {
            get => _read().TopBorder switch
            {
                XLBorderStyleValues.None => LineStyle.None,
                XLBorderStyleValues.Double => LineStyle.Double,
                XLBorderStyleValues.Dashed => LineStyle.Dash,
                XLBorderStyleValues.Dotted => LineStyle.Dot,
                XLBorderStyleValues.DashDot => LineStyle.DashDot,
                XLBorderStyleValues.DashDotDot => LineStyle.DashDotDot,
                XLBorderStyleValues.SlantDashDot => LineStyle.SlantDashDot,
                _ => LineStyle.Continous
            };
            set => SetStyle(value switch
            {
                LineStyle.None => XLBorderStyleValues.None,
                LineStyle.Double => XLBorderStyleValues.Double,
                LineStyle.Dash => XLBorderStyleValues.Dashed,
                LineStyle.Dot => XLBorderStyleValues.Dotted,
                LineStyle.DashDot => XLBorderStyleValues.DashDot,
                LineStyle.DashDotDot => XLBorderStyleValues.DashDotDot,
                LineStyle.SlantDashDot => XLBorderStyleValues.SlantDashDot,
                _ => XLBorderStyleValues.Thin
            });
        }

        public BorderWeight Weight
        {
            get => _read().TopBorder switch
            {
                XLBorderStyleValues.Hair => BorderWeight.Hairline,
                XLBorderStyleValues.Medium => BorderWeight.Medium,
                XLBorderStyleValues.Thick => BorderWeight.Thick,
                _ => BorderWeight.Thin
            };
            set => SetStyle(value switch
            {
                BorderWeight.Hairline => XLBorderStyleValues.Hair,
                BorderWeight.Medium => XLBorderStyleValues.Medium,
                BorderWeight.Thick => XLBorderStyleValues.Thick,
                _ => XLBorderStyleValues.Thin
            });
        }

        private void SetStyle(XLBorderStyleValues style)
        {
            var b = _write();
            b.OutsideBorder = style;
            b.InsideBorder = style;
            _touch();
        }
    }

    internal sealed class Characters : ICharacters
    {
        private readonly IXLCell _cell;
        private readonly int _start, _length;
        public Characters(IXLCell cell, int start, int length, Action touch)
        {
            _cell = cell;
            _start = start;
            _length = length;
            Font = new Font(() => Part().FirstOrDefault() ?? _cell.Style.Font, Part, touch);
        }
        private IEnumerable<IXLFontBase> Part()
        {
            var text = _cell.RichText;
            int start = Math.Min(_start, text.Length), length = Math.Max(0, Math.Min(_length, text.Length - start));
            return text.Substring(start, length).Cast<IXLFontBase>().ToList();
        }
        public IFont Font { get; }
        public string Text
        {
            get
            {
                string s = _cell.GetFormattedString();
                int start = Math.Min(_start, s.Length);
                return s.Substring(start, Math.Max(0, Math.Min(_length, s.Length - start)));
            }
        }
    }

    internal sealed class FormatConditions : IFormatConditions
    {
        private readonly IXLRange _range;
        private readonly Action _touch;
        public FormatConditions(IXLRange range, Action touch)
        {
            _range = range;
            _touch = touch;
        }

        public IFormatCondition Add(FormatConditionType type, FormatConditionOperator op, string formula1, string formula2)
        {
            var cf = _range.AddConditionalFormat();
            IXLStyle style = type == FormatConditionType.Expression ? cf.WhenIsTrue(formula1) : op switch
            {
                FormatConditionOperator.Between => cf.WhenBetween(formula1, formula2),
                FormatConditionOperator.NotBetween => cf.WhenNotBetween(formula1, formula2),
                FormatConditionOperator.Equal => cf.WhenEquals(formula1),
                FormatConditionOperator.NotEqual => cf.WhenNotEquals(formula1),
                FormatConditionOperator.Greater => cf.WhenGreaterThan(formula1),
                FormatConditionOperator.Less => cf.WhenLessThan(formula1),
                FormatConditionOperator.GreaterEqual => cf.WhenEqualOrGreaterThan(formula1),
                _ => cf.WhenEqualOrLessThan(formula1)
            };
            _touch();
            return new FormatCondition(style, _touch);
        }

        private sealed class FormatCondition : IFormatCondition
        {
            public FormatCondition(IXLStyle style, Action touch)
            {
                Font = new Font(() => style.Font, () => style.Font, touch);
                Interior = new Interior(() => style.Fill, () => style.Fill, touch);
            }
            public IFont Font { get; }
            public IInterior Interior { get; }
        }
    }
}
