// Stand-in for SpreadsheetGear (commercial, not served by any registry here). Workbooks, worksheets,
// ranges, cell values, formulas and formats are handed on to ClosedXML; indices are 0-based as in
// SpreadsheetGear. Only the members the suite calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using ClosedXML.Excel;

[assembly: InternalsVisibleTo("SpreadsheetGear2017.Windows.WPF")]

namespace SpreadsheetGear
{
    public enum FileFormat { Excel8, OpenXMLWorkbook, CSV, UnicodeText, Excel = OpenXMLWorkbook }
    public enum HAlign { General, Left, Center, Right, Fill, Justify, CenterAcrossSelection, Distributed }
    public enum VAlign { Top, Center, Bottom, Justify, Distributed }
    public enum LineStyle { None, Continous, Dash, DashDot, DashDotDot, Dot, Double, SlantDashDot, Continuous = Continous }
    public enum BorderWeight { Hairline, Thin, Medium, Thick, ThinSolid = Thin }
    public enum FormatConditionType { CellValue, Expression }
    public enum FormatConditionOperator { Between, NotBetween, Equal, NotEqual, Greater, Less, GreaterEqual, LessEqual }
    public enum SortOrder { Ascending, Descending }
    public enum SortOrientation { Rows, Columns }
    public enum SortDataOption { Normal, TextAsNumbers }
    public enum PasteType { All, Formulas, Values, Formats, ValuesAndNumberFormats, FormulasAndNumberFormats }
    public enum PasteOperation { None, Add, Subtract, Multiply, Divide }
    public enum FindLookIn { Formulas, Values }
    public enum LookAt { Whole, Part }
    public enum SearchOrder { ByRows, ByColumns }
    public enum SearchDirection { Next, Previous }
    public enum PageBreak { None, Automatic, Manual }
    public enum RowCol { Rows, Columns }
    public enum SetDataFlags { None = 0, NoColumnHeaders = 1, AllText = 2 }

    public struct Color
    {
        private readonly int _argb;
        private Color(int argb) => _argb = argb;
        public byte A => (byte)(_argb >> 24);
        public byte R => (byte)(_argb >> 16);
        public byte G => (byte)(_argb >> 8);
        public byte B => (byte)_argb;
        public int ToArgb() => _argb;
        public static Color FromArgb(int argb) => new Color(argb);
        public static Color FromArgb(int r, int g, int b) => FromArgb(255, r, g, b);
        public static Color FromArgb(int a, int r, int g, int b) => new Color((a << 24) | (r << 16) | (g << 8) | b);
        internal XLColor ToXL() => XLColor.FromArgb(A, R, G, B);
        /// <summary>
        /// Only a plain ARGB color is read back. A theme or indexed color, or any failure while
        /// reading one, comes back as black, whereas SpreadsheetGear reports the color that would
        /// be shown.
        /// </summary>
        internal static Color FromXL(XLColor c)
        {
            try { return c.ColorType == XLColorType.Color ? FromArgb(c.Color.ToArgb()) : Colors.Black; }
            catch (Exception) { return Colors.Black; }
        }
        public static bool operator ==(Color a, Color b) => a._argb == b._argb;
        public static bool operator !=(Color a, Color b) => a._argb != b._argb;
        public override bool Equals(object obj) => obj is Color c && c._argb == _argb;
        public override int GetHashCode() => _argb;
    }

    public static class Colors
    {
        public static Color Black => Color.FromArgb(0, 0, 0);
        public static Color White => Color.FromArgb(255, 255, 255);
        public static Color Red => Color.FromArgb(255, 0, 0);
        public static Color Green => Color.FromArgb(0, 128, 0);
        public static Color Blue => Color.FromArgb(0, 0, 255);
        public static Color DarkBlue => Color.FromArgb(0, 0, 139);
        public static Color DarkRed => Color.FromArgb(139, 0, 0);
        public static Color DarkGray => Color.FromArgb(169, 169, 169);
        public static Color Gray => Color.FromArgb(128, 128, 128);
        public static Color LightGray => Color.FromArgb(211, 211, 211);
        public static Color GhostWhite => Color.FromArgb(248, 248, 255);
        public static Color FloralWhite => Color.FromArgb(255, 250, 240);
        public static Color Azure => Color.FromArgb(240, 255, 255);
        public static Color LemonChiffon => Color.FromArgb(255, 250, 205);
        public static Color LightSalmon => Color.FromArgb(255, 160, 122);
        public static Color Yellow => Color.FromArgb(255, 255, 0);
        public static Color Transparent => Color.FromArgb(0, 255, 255, 255);
    }

    public class SortKey
    {
        public SortKey(int key, SortOrder order, SortDataOption dataOption)
        {
            Key = key;
            Order = order;
            DataOption = dataOption;
        }
        public int Key { get; }
        public SortOrder Order { get; }
        public SortDataOption DataOption { get; }
    }

    public static class Factory
    {
        public static IWorkbookSet GetWorkbookSet() => new WorkbookSet();
        /// <summary>
        /// The culture is ignored here, whereas SpreadsheetGear parses and formats entries and
        /// numbers with the culture given to the workbook set.
        /// </summary>
        public static IWorkbookSet GetWorkbookSet(CultureInfo culture) => new WorkbookSet();
        public static IWorkbook GetWorkbook() => new WorkbookSet().Workbooks.Add();
        public static IWorkbook GetWorkbook(CultureInfo culture) => GetWorkbook();
        /// <summary>
        /// The file is read by ClosedXML, which opens only Open XML workbooks; SpreadsheetGear also
        /// reads .xls and text files.
        /// </summary>
        public static IWorkbook GetWorkbook(string fileName) => new WorkbookSet().Workbooks.Open(fileName);
        public static IWorkbook GetWorkbook(string fileName, CultureInfo culture) => GetWorkbook(fileName);
    }

    public interface IWorkbookSet
    {
        IWorkbooks Workbooks { get; }
        void GetLock();
        void ReleaseLock();
    }

    public interface IWorkbooks : IEnumerable<IWorkbook>
    {
        int Count { get; }
        IWorkbook this[int index] { get; }
        IWorkbook Add();
        IWorkbook Open(string fileName);
    }

    public interface IWorkbook
    {
        IWorkbookSet WorkbookSet { get; }
        IWorksheets Worksheets { get; }
        IWorksheet ActiveWorksheet { get; }
        ISheet ActiveSheet { get; }
        IStyles Styles { get; }
        string Name { get; }
        string FullName { get; }
        bool IsModified { get; set; }
        void Save();
        void SaveAs(string fileName, FileFormat fileFormat);
        void Close();
    }

    public interface IWorksheets : IEnumerable<IWorksheet>
    {
        int Count { get; }
        IWorksheet this[int index] { get; }
        IWorksheet this[string name] { get; }
        IWorksheet Add();
        IWorksheet AddAfter(ISheet after);
    }

    public interface IStyle
    {
        string Name { get; }
        IFont Font { get; }
    }

    public interface IStyles
    {
        IStyle this[string name] { get; }
        IStyle Add(string name);
    }

    /// <summary>A named style: its font settings go to every range it is applied to, now and later.
    /// With an owner range it is that range's own formatting.</summary>
    internal sealed class NamedStyle : IStyle, IFont
    {
        private readonly IRange _owner;
        private readonly List<IRange> _ranges = new List<IRange>();
        private readonly List<Action<IFont>> _settings = new List<Action<IFont>>();
        private bool _bold, _italic;
        private double _size = 10;
        private string _fontName = "Arial";
        private Color _color = Colors.Black;

        public NamedStyle(string name, IRange owner = null)
        {
            Name = name;
            _owner = owner;
        }

        public string Name { get; }
        public IFont Font => _owner?.Font ?? this;

        internal void ApplyTo(IRange range)
        {
            _ranges.Add(range);
            foreach (var set in _settings)
                set(range.Font);
        }

        private void Set(Action<IFont> set)
        {
            _settings.Add(set);
            foreach (var range in _ranges)
                set(range.Font);
        }

        bool IFont.Bold { get => _bold; set { _bold = value; Set(f => f.Bold = value); } }
        bool IFont.Italic { get => _italic; set { _italic = value; Set(f => f.Italic = value); } }
        double IFont.Size { get => _size; set { _size = value; Set(f => f.Size = value); } }
        string IFont.Name { get => _fontName; set { _fontName = value; Set(f => f.Name = value); } }
        Color IFont.Color { get => _color; set { _color = value; Set(f => f.Color = value); } }
    }

    public interface ISheet
    {
        string Name { get; set; }
        int Index { get; }
        IWorkbook Workbook { get; }
        void Select();
        void Delete();
    }

    public interface IWorksheet : ISheet
    {
        IRange Cells { get; }
        IRange Range { get; }
        IRange UsedRange { get; }
        IWorksheetWindowInfo WindowInfo { get; }
        IPageSetup PageSetup { get; }
        Shapes.IShapes Shapes { get; }
        void SaveAs(string fileName, FileFormat fileFormat);
    }

    public interface IWorksheetWindowInfo
    {
        bool FreezePanes { get; set; }
        int ScrollRow { get; set; }
        int ScrollColumn { get; set; }
        int SplitRows { get; set; }
        int SplitColumns { get; set; }
        double ColumnToPoints(double column);
        double RowToPoints(double row);
        double PointsToColumn(double points);
        double PointsToRow(double points);
    }

    public interface IPageSetup
    {
        string CenterHeader { get; set; }
        string PrintArea { get; set; }
        int Zoom { get; set; }
        double LeftMargin { get; set; }
        double RightMargin { get; set; }
        double TopMargin { get; set; }
        double BottomMargin { get; set; }
        double HeaderMargin { get; set; }
        double FooterMargin { get; set; }
    }

    public interface IFont
    {
        bool Bold { get; set; }
        bool Italic { get; set; }
        double Size { get; set; }
        string Name { get; set; }
        Color Color { get; set; }
    }

    public interface IInterior
    {
        Color Color { get; set; }
    }

    public interface IBorders
    {
        Color Color { get; set; }
        LineStyle LineStyle { get; set; }
        BorderWeight Weight { get; set; }
    }

    public interface ICharacters
    {
        IFont Font { get; }
        string Text { get; }
    }

    public interface IFormatCondition
    {
        IFont Font { get; }
        IInterior Interior { get; }
    }

    public interface IFormatConditions
    {
        IFormatCondition Add(FormatConditionType type, FormatConditionOperator op, string formula1, string formula2);
    }

    public interface IRange : IEnumerable
    {
        IRange this[int row, int column] { get; }
        IRange this[int row1, int column1, int row2, int column2] { get; }
        IRange this[string address] { get; }
        IWorksheet Worksheet { get; }
        object Value { get; set; }
        string Formula { get; set; }
        string Entry { get; }
        string Text { get; }
        string Address { get; }
        int Row { get; }
        int Column { get; }
        int RowCount { get; }
        int ColumnCount { get; }
        int Count { get; }
        int CellCount { get; }
        IRange Cells { get; }
        IRange Rows { get; }
        IRange Columns { get; }
        IRange EntireRow { get; }
        IRange EntireColumn { get; }
        IFont Font { get; }
        IInterior Interior { get; }
        IBorders Borders { get; }
        IFormatConditions FormatConditions { get; }
        string NumberFormat { get; set; }
        HAlign HorizontalAlignment { get; set; }
        VAlign VerticalAlignment { get; set; }
        bool Hidden { get; set; }
        double RowHeight { get; set; }
        double ColumnWidth { get; set; }
        bool MergeCells { get; set; }
        PageBreak PageBreak { get; set; }
        bool WrapText { get; set; }
        IStyle Style { get; set; }
        void Merge();
        void Delete();
        void Insert();
        void Select();
        void ClearContents();
        void AutoFit();
        void Copy(IRange destination);
        void Copy(IRange destination, PasteType pasteType, PasteOperation pasteOperation, bool skipBlanks, bool transpose);
        ICharacters GetCharacters(int start, int length);
        IRange Find(object what, IRange after, FindLookIn lookIn, LookAt lookAt, SearchOrder searchOrder, SearchDirection searchDirection, bool matchCase);
        void Sort(SortOrientation orientation, bool matchCase, params SortKey[] keys);
        void CopyFromDataTable(DataTable dataTable, SetDataFlags flags);
    }

    internal sealed class WorkbookSet : IWorkbookSet
    {
        private readonly object _lock = new object();
        private readonly List<IWorkbook> _books = new List<IWorkbook>();
        public WorkbookSet() => Workbooks = new WorkbookList(this);
        public IWorkbooks Workbooks { get; }
        public void GetLock() => Monitor.Enter(_lock);
        public void ReleaseLock()
        {
            if (Monitor.IsEntered(_lock))
                Monitor.Exit(_lock);
        }

        private sealed class WorkbookList : IWorkbooks
        {
            private readonly WorkbookSet _set;
            public WorkbookList(WorkbookSet set) => _set = set;
            public int Count => _set._books.Count;
            public IWorkbook this[int index] => _set._books[index];
            public IWorkbook Add()
            {
                var xl = new XLWorkbook();
                xl.AddWorksheet("Sheet1");
                return Track(new Workbook(_set, xl, null));
            }
            public IWorkbook Open(string fileName) => Track(new Workbook(_set, new XLWorkbook(fileName), fileName));
            private IWorkbook Track(IWorkbook wb)
            {
                _set._books.Add(wb);
                return wb;
            }
            public IEnumerator<IWorkbook> GetEnumerator() => _set._books.GetEnumerator();
            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }

    internal sealed class Workbook : IWorkbook, IWorksheets, IStyles
    {
        private readonly Dictionary<string, IStyle> _styles = new Dictionary<string, IStyle>();
        private readonly WorkbookSet _set;
        private readonly Dictionary<IXLWorksheet, Worksheet> _sheets = new Dictionary<IXLWorksheet, Worksheet>();
        private string _fullName;

        public Workbook(WorkbookSet set, XLWorkbook xl, string fullName)
        {
            _set = set;
            Xl = xl;
            _fullName = fullName;
        }

        internal XLWorkbook Xl { get; }
        public IWorkbookSet WorkbookSet => _set;
        public IWorksheets Worksheets => this;
        public IWorksheet ActiveWorksheet => Wrap(Xl.Worksheets.FirstOrDefault(w => w.TabActive) ?? Xl.Worksheets.First());
        public ISheet ActiveSheet => ActiveWorksheet;
        public IStyles Styles => this;
        /// <summary>
        /// No built-in style exists here, so any name not first passed to Add, "Normal" included,
        /// gives null; a SpreadsheetGear workbook starts with its built-in styles.
        /// </summary>
        IStyle IStyles.this[string name] => _styles.TryGetValue(name, out var style) ? style : null;
        IStyle IStyles.Add(string name) => _styles[name] = new NamedStyle(name);
        public string Name => _fullName == null ? "Book1" : Path.GetFileName(_fullName);
        public string FullName => _fullName ?? Name;
        public bool IsModified { get; set; }

        internal Worksheet Wrap(IXLWorksheet ws)
        {
            if (ws == null)
                return null;
            if (!_sheets.TryGetValue(ws, out var sheet))
                _sheets[ws] = sheet = new Worksheet(this, ws);
            return sheet;
        }

        public void Save()
        {
            Xl.SaveAs(_fullName);
            IsModified = false;
        }

        public void SaveAs(string fileName, FileFormat fileFormat)
        {
            if (fileFormat == FileFormat.CSV || fileFormat == FileFormat.UnicodeText)
            {
                ((Worksheet)ActiveWorksheet).SaveAs(fileName, fileFormat);
                return;
            }
            // Every format except CSV and text is written by ClosedXML as an Open XML workbook, so
            // FileFormat.Excel8 produces no .xls file here, unlike SpreadsheetGear.
            Xl.SaveAs(fileName);
            _fullName = fileName;
            IsModified = false;
        }

        /// <summary>
        /// The closed workbook stays in its set's Workbooks list here; SpreadsheetGear removes a
        /// closed workbook from the set.
        /// </summary>
        public void Close() => Xl.Dispose();

        int IWorksheets.Count => Xl.Worksheets.Count;
        IWorksheet IWorksheets.this[int index] => Wrap(Xl.Worksheets.Worksheet(index + 1));
        IWorksheet IWorksheets.this[string name] => Xl.Worksheets.TryGetWorksheet(name, out var ws) ? Wrap(ws) : null;
        IWorksheet IWorksheets.Add()
        {
            int n = Xl.Worksheets.Count + 1;
            while (Xl.Worksheets.Contains("Sheet" + n))
                n++;
            IsModified = true;
            return Wrap(Xl.AddWorksheet("Sheet" + n));
        }
        IWorksheet IWorksheets.AddAfter(ISheet after)
        {
            var sheet = (Worksheet)((IWorksheets)this).Add();
            sheet.Xl.Position = after.Index + 2;
            return sheet;
        }
        IEnumerator<IWorksheet> IEnumerable<IWorksheet>.GetEnumerator() => Xl.Worksheets.Select(w => (IWorksheet)Wrap(w)).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => ((IEnumerable<IWorksheet>)this).GetEnumerator();
    }

    internal sealed class Worksheet : IWorksheet, IWorksheetWindowInfo, IPageSetup
    {
        internal const int MaxRows = 1048576, MaxColumns = 16384;
        private readonly Workbook _book;

        public Worksheet(Workbook book, IXLWorksheet xl)
        {
            _book = book;
            Xl = xl;
        }

        internal IXLWorksheet Xl { get; }
        internal IRange Selection { get; set; }
        internal void Touch() => _book.IsModified = true;

        public string Name { get => Xl.Name; set { Xl.Name = value; Touch(); } }
        public int Index => Xl.Position - 1;
        public IWorkbook Workbook => _book;
        public IRange Cells => new Range(this, 0, 0, MaxRows - 1, MaxColumns - 1);
        public IRange Range => Cells;
        public IRange UsedRange
        {
            get
            {
                var used = Xl.RangeUsed(XLCellsUsedOptions.Contents | XLCellsUsedOptions.NormalFormats);
                if (used == null)
                    return new Range(this, 0, 0, 0, 0);
                return new Range(this, used.FirstRow().RowNumber() - 1, used.FirstColumn().ColumnNumber() - 1,
                    used.LastRow().RowNumber() - 1, used.LastColumn().ColumnNumber() - 1);
            }
        }
        public IWorksheetWindowInfo WindowInfo => this;
        public IPageSetup PageSetup => this;
        public Shapes.IShapes Shapes { get; } = new Shapes.ShapeList();

        /// <summary>"[Book]Sheet", as SpreadsheetGear names a worksheet.</summary>
        public override string ToString() => $"[{_book.Name}]{Name}";

        public void Select()
        {
            foreach (var ws in _book.Xl.Worksheets)
                ws.TabActive = ws == Xl;
            Xl.SetTabSelected();
        }

        public void Delete()
        {
            Xl.Delete();
            Touch();
        }

        /// <summary>CSV and text saves write this sheet's used range as displayed.</summary>
        public void SaveAs(string fileName, FileFormat fileFormat)
        {
            if (fileFormat != FileFormat.CSV && fileFormat != FileFormat.UnicodeText)
            {
                _book.SaveAs(fileName, fileFormat);
                return;
            }
            char sep = fileFormat == FileFormat.CSV ? ',' : '\t';
            var used = (Range)UsedRange;
            using var writer = new StreamWriter(fileName, false, fileFormat == FileFormat.CSV ? new System.Text.UTF8Encoding(false) : System.Text.Encoding.Unicode);
            for (int r = 0; r <= used.LastRow; r++)
            {
                var fields = new List<string>();
                for (int c = 0; c <= used.LastColumn; c++)
                {
                    string text = Xl.Cell(r + 1, c + 1).GetFormattedString();
                    if (text.IndexOfAny(new[] { sep, '"', '\n', '\r' }) >= 0)
                        text = "\"" + text.Replace("\"", "\"\"") + "\"";
                    fields.Add(text);
                }
                writer.WriteLine(string.Join(sep, fields));
            }
        }

        // Window info
        public bool FreezePanes { get; set; }
        /// <summary>
        /// These window settings are only held on this object and are never passed to ClosedXML. As
        /// a result, frozen panes, scroll position and splits are not saved with the workbook,
        /// whereas SpreadsheetGear saves them.
        /// </summary>
        public int ScrollRow { get; set; }
        public int ScrollColumn { get; set; }
        public int SplitRows { get; set; }
        public int SplitColumns { get; set; }
        /// <summary>
        /// Widths become points at a fixed 7 pixels per character and 0.75 points per pixel, with
        /// no font measuring, and a fractional column is cut to whole columns. For example, column
        /// 2.5 with the first two columns 8.43 wide gives 2 × 8.43 × 5.25 ≈ 88.5 points.
        /// SpreadsheetGear's width unit follows the workbook's standard font.
        /// </summary>
        public double ColumnToPoints(double column)
        {
            double points = 0;
            for (int c = 0; c < (int)column; c++)
                points += Xl.Column(c + 1).Width * 7 * 0.75;
            return points;
        }
        public double RowToPoints(double row)
        {
            double points = 0;
            for (int r = 0; r < (int)row; r++)
                points += Xl.Row(r + 1).Height;
            return points;
        }
        public double PointsToColumn(double points)
        {
            int c = 0;
            while (points > 0 && c < MaxColumns)
                points -= Xl.Column(++c).Width * 7 * 0.75;
            return c;
        }
        public double PointsToRow(double points)
        {
            int r = 0;
            while (points > 0 && r < MaxRows)
                points -= Xl.Row(++r).Height;
            return r;
        }

        // Page setup (margins in points, as SpreadsheetGear; ClosedXML keeps inches)
        public string CenterHeader
        {
            get => Xl.PageSetup.Header.Center.GetText(XLHFOccurrence.AllPages);
            set { Xl.PageSetup.Header.Center.Clear(); Xl.PageSetup.Header.Center.AddText(value); }
        }
        public string PrintArea
        {
            get => Xl.PageSetup.PrintAreas.FirstOrDefault()?.RangeAddress.ToString();
            set { Xl.PageSetup.PrintAreas.Clear(); Xl.PageSetup.PrintAreas.Add(value); }
        }
        public int Zoom { get => Xl.PageSetup.Scale; set => Xl.PageSetup.Scale = value; }
        public double LeftMargin { get => Xl.PageSetup.Margins.Left * 72; set => Xl.PageSetup.Margins.Left = value / 72; }
        public double RightMargin { get => Xl.PageSetup.Margins.Right * 72; set => Xl.PageSetup.Margins.Right = value / 72; }
        public double TopMargin { get => Xl.PageSetup.Margins.Top * 72; set => Xl.PageSetup.Margins.Top = value / 72; }
        public double BottomMargin { get => Xl.PageSetup.Margins.Bottom * 72; set => Xl.PageSetup.Margins.Bottom = value / 72; }
        public double HeaderMargin { get => Xl.PageSetup.Margins.Header * 72; set => Xl.PageSetup.Margins.Header = value / 72; }
        public double FooterMargin { get => Xl.PageSetup.Margins.Footer * 72; set => Xl.PageSetup.Margins.Footer = value / 72; }
    }
}
