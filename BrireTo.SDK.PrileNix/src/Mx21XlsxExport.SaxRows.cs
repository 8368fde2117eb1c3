/*
 * Streams worksheet rows through an OpenXmlWriter one row element at a time, for two kinds of
 * data. WriteRowsViaSax turns each time-history entry into a row holding a flag label, a
 * timestamp, metric or special values in metadata column order, and a marker text, with per-column
 * style indices from CreateColStyles. WriteRowsBySax copies every DataRow of a table cell by cell,
 * using a style list built from the record's metric flags. Both switch the current culture to a
 * dot decimal separator while writing and set the previous culture back afterwards. The marker
 * position is kept in the instance field _markerExportIndex, which the history writer advances but
 * does not reset.
 */
using System.Data;
using System.Globalization;
using System.Runtime.CompilerServices;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Spreadsheet;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.PrileNix.Interface;
using BrireTo.SDK.MimeMex.Properties;
using Cell = DocumentFormat.OpenXml.Spreadsheet.Cell;

namespace BrireTo.SDK.PrileNix;

public partial class Mx21XlsxExport : SpartanXlsxExport, IMx21XlsxExport
{
    /// <summary>
    /// Uses the SAX-based approach to write the time history rows
    /// </summary>
    private void WriteRowsViaSax(OpenXmlWriter writer, DataTable dt, IEnumerable<TimeHistoryEntry_t> histories)
    {
        // Upper bound for _markerExportIndex, so the marker list is never read past its end.
        var markerCount = Record.MetaRec.MarkersBlock.Markers.Count;
        var metricMeta = Record.MetricMetaMapping;
        var colStyleList = CreateColStyles(metricMeta);
        // The same attribute list is reused for every row; only slot 0, the row reference, is
        // replaced per entry.
        IList<OpenXmlAttribute> attributesList1 =
        [
            new OpenXmlAttribute { LocalName = "r", Value = "2" }, // This one requires dynamic update
            new OpenXmlAttribute { LocalName = "spans", Value = $"1:{dt.Columns.Count}" }
        ];

        //Define the attributes needed for each cell
        IList<OpenXmlAttribute> attributesList2 =
        [
            new OpenXmlAttribute { LocalName = "t", Value = "str" },
            new OpenXmlAttribute { LocalName = "s", Value = "0" }
        ];

        //ensure the 0.0 values are given a dot, and not a comma as the decimal separator.
        var oldCulture = CultureInfo.CurrentCulture;
        // Cloning keeps every other setting of the current culture, so only the decimal separator
        // changes; calls such as ToOADate().ToString() with no culture argument pick it up through
        // CurrentCulture.
        var newCulture = (CultureInfo)CultureInfo.CurrentCulture.Clone();
        newCulture.NumberFormat.NumberDecimalSeparator = ".";
        CultureInfo.CurrentCulture = newCulture;

        try
        {
            var styleIndex = 0;
            // The first entry gets row reference 2, and each later entry adds one.
            var rowIdx = 2;
            attributesList2[1] = new OpenXmlAttribute
                { LocalName = "s", Value = $"{styleIndex}" };
            var dataCount = dt.Columns.Count;
            // A row only gets metric, special and marker cells when its metric list holds more
            // than this many values: with TmsEnabled true and two metrics, for example, the row
            // stops after the timestamp cell.
            var lastGoodCellIndex = Record.TmsEnabled switch { false => 1, _ => 2 };
            // These instances serve only as element templates for WriteStartElement; each cell's
            // type and style come from attributesList2.
            var tr = new Row();
            var tc = new Cell();
            // Each history entry produces exactly one row element, even when only the first cell
            // is written.
            foreach (var historyEntry in histories)
            {
                var metrics = historyEntry.X21MetricsList;
                styleIndex = 0;
                // Flags are tested in order, so an entry carrying both START and STOP is labelled
                // as START.
                var value = historyEntry.Flags switch
                {
                    _ when historyEntry.Flags.HasFlag(TimeHistoryFlags.START) => Resources.GIDS_START,
                    _ when historyEntry.Flags.HasFlag(TimeHistoryFlags.STOP) => Resources.GIDS_stop1,
                    _ when historyEntry.Flags.HasFlag(TimeHistoryFlags.PAUSED) => Resources.GIDS_pause,
                    _ => string.Empty
                };

                attributesList1[0] = new OpenXmlAttribute { LocalName = "r", Value = $"{rowIdx}" };
                writer.WriteStartElement(tr, attributesList1);
                //Column 1:Time
                var type = "str";
                // styleIndex doubles as the column index: it picks the style in colStyleList and
                // the column type in dt.Columns, and it grows by one after each written cell.
                var styleIdx = $"{colStyleList[styleIndex]}";
                attributesList2[0] = new OpenXmlAttribute { LocalName = "t", Value = $"{type}" };
                attributesList2[1] = new OpenXmlAttribute { LocalName = "s", Value = $"{styleIdx}" };
                writer.WriteStartElement(tc, attributesList2);
                writer.WriteElement(new CellValue(value));
                writer.WriteEndElement();
                styleIndex++;

                // An entry with no metric and no special values gets no timestamp cell, and its
                // row holds only the label cell.
                if (metrics.Count + historyEntry.X21SpecialList.Count > 0)
                {
                    //Column 2:TimeStamp
                    var dt_type = dt.Columns[styleIndex].DataType;
                    if (dt_type.IsDateTime())
                    {
                        // Timestamp is taken as seconds after LDConstants.Epoch and written as the
                        // OLE Automation date number with cell type n, so the cell's style decides
                        // how the date appears.
                        var dateTime = LDConstants.Epoch.AddSeconds(historyEntry.Timestamp);
                        value = dateTime.ToOADate().ToString();
                        type = "n";
                    }
                    else if (dt_type == typeof(string))
                    {
                        // A string-typed timestamp column takes its text from the first special
                        // value; an empty X21SpecialList gives an empty cell.
                        value = historyEntry.X21SpecialList.Count > 0 ? historyEntry.X21SpecialList[0].ToString(newCulture) : string.Empty;
                        type = "str";
                    }
                    else
                    {
                        // For a column that is neither date nor string, the first metric is
                        // written as a number; an empty metric list gives an empty text cell.
                        value = metrics.Count > 0 ? metrics[0].ToString(newCulture) : string.Empty;
                        type = metrics.Count > 0 ? "n" : "str";
                    }
                    
                    styleIdx = $"{colStyleList[styleIndex]}";
                    attributesList2[0] = new OpenXmlAttribute { LocalName = "t", Value = $"{type}" };
                    attributesList2[1] = new OpenXmlAttribute { LocalName = "s", Value = $"{styleIdx}" };
                    writer.WriteStartElement(tc, attributesList2);
                    writer.WriteElement(new CellValue(value));
                    writer.WriteEndElement();
                    styleIndex++;
                }

                // Reaching this block implies metrics is not empty, so the timestamp cell was
                // written and styleIndex is 2 here, matching the third entry of CreateColStyles.
                if (metrics.Count > lastGoodCellIndex)
                {
                    // Sorting by Column gives the same order CreateColStyles used, keeping each
                    // cell aligned with its style entry.
                    foreach (var meta in metricMeta.OrderBy(m => m.Column))
                    {
                        var metricListIndex = meta.MetricListIndex;
                        // Once styleIndex reaches the table's column count, the remaining metadata
                        // entries add no cells, since styleIndex stops growing.
                        if (styleIndex < dataCount)
                        {
                            // If a metric index is past the end of its list, the cell is written
                            // empty, styled like an empty special value.
                            if (meta.DataType.IsNumericHash() && metricListIndex < metrics.Count)
                            {
                                value = metrics[metricListIndex].ToString(newCulture);
                                type = "n";
                                // A column with no entry in colStyleList falls back to style 0.
                                styleIdx = styleIndex < colStyleList.Count ? $"{colStyleList[styleIndex]}" : "0";
                            }
                            else if (!meta.DataType.IsNumericHash() && metricListIndex < historyEntry.X21SpecialList.Count)
                            {
                                value = historyEntry.X21SpecialList[metricListIndex].ToString(newCulture);
                                var isNull = string.IsNullOrEmpty(value);
                                type = "str";
                                // An empty special value takes style 12; a non-empty one takes its
                                // column style, or 26 past the end of colStyleList.
                                styleIdx = isNull ? $"12" : styleIndex < colStyleList.Count ? $"{colStyleList[styleIndex]}" : "26";
                            }
                            else
                            {
                                value = string.Empty;
                                type = "str";
                                styleIdx = $"12";
                            }
                            attributesList2[0] = new OpenXmlAttribute { LocalName = "t", Value = $"{type}" };
                            attributesList2[1] = new OpenXmlAttribute { LocalName = "s", Value = $"{styleIdx}" };
                            writer.WriteStartElement(tc, attributesList2);
                            writer.WriteElement(new CellValue(value));
                            writer.WriteEndElement();
                            styleIndex++;
                        }
                    }

                    // The marker cell follows the metric cells, if the table still has a column
                    // for it.
                    if (styleIndex < dataCount)
                    {
                        value = string.Empty;
                        // At most one marker is written per row: if markers sit at 100 ms and 200
                        // ms and the rows are at 250 ms and 300 ms, the first row gets the 100 ms
                        // marker and the second gets the 200 ms one.
                        if (_markerExportIndex < markerCount
                            && historyEntry.TimestampMs >= Record.MetaRec.MarkersBlock.Markers[_markerExportIndex].UnixTimeStampMs)
                        {
                            value = Record.MetaRec.MarkersBlock.Markers[_markerExportIndex].Content;
                            _markerExportIndex++;
                        }
                        writer.WriteStartElement(tc, new[]
                            { new OpenXmlAttribute("t", null, "str"), new OpenXmlAttribute("s", null, "26") });
                        writer.WriteElement(new CellValue(value));
                        writer.WriteEndElement();
                        styleIndex++;
                    }
                }

                // Closes the row element opened for this entry.
                writer.WriteEndElement();
                rowIdx++;
            }
        }
        catch (Exception e)
        {
            e.ToFullExceptionString();
            throw;
        }
        finally
        {
            // Runs on both normal and failing exit, so the caller always gets its own culture
            // back.
            CultureInfo.CurrentCulture = oldCulture;
        }
    }

    private IList<string> CreateColStyles(IList<X21MetricMeta> metricMeta)
    {
        // Entries 0 and 1 serve the label and timestamp cells; each further entry, in Column
        // order, serves the metric cell with the same styleIndex from 2 up.
        IList<string> styles = new List<string> { "13", "5" };
        foreach (var meta in metricMeta.OrderBy(m => m.Column))
        {
            switch (meta.Id)
            {
                // These six SPL metric ids share style 13; every other id gets style 0.
                case MetricId.TwentyOctaveSpl:
                case MetricId.ThirdOctaveSpl:
                case MetricId.Spl_1_1Oct:
                case MetricId.Spl_1_3Oct:
                case MetricId.Spl_821c1:
                case MetricId.Spl_821c3:
                    styles.Add("13");
                    break;
                default:
                    styles.Add("0");
                    break;
            }
        }
        return styles;
    }

    protected override void WriteRowsBySax(OpenXmlWriter writer, DataTable dt, int currentRow, ExportTab exportType)
    {
        IList<string> colStyleList = [];
        var noColumns = dt.Columns.Count;
        var dataRow = currentRow;
        var timeHistoryMetricFlags = Record.TimeHistoryMetricFlags;
        var TimeHistoryMetricFlags_B2 = Record.TimeHistoryMetricFlags_B2;
        var hasTms = Record.TmsEnabled;

        // Entries are indexed by table column: colStyleList[i] styles column i of every row.
        colStyleList.Add("9"); //time
        colStyleList.Add("11"); //Marker
        if (hasTms)
            colStyleList.Add("9"); //TimeStamp_Ms
        // Each of the low eight flag bits that is set adds one column style.
        for (var i = 0; i < 8; i++)
        {
            if (timeHistoryMetricFlags.HasFlag((TimeHistoryMetricFlags)(1 << i)))
                colStyleList.Add("1");
        }
        colStyleList.Add("1");
        colStyleList.Add("9");
        colStyleList.Add("9");
        colStyleList.Add("9");
        // Pads the list to 31 entries: with no TMS and three flag bits set the list holds 9
        // entries, and indices 9 to 30 add 22 more.
        for (var i = colStyleList.Count; i <= 30; i++)
        {
            colStyleList.Add("1");
        }


        // Octave-band columns get their styles after index 30, one per bin, only when the matching
        // flag is set.
        if (timeHistoryMetricFlags.HasFlag(TimeHistoryMetricFlags.Oba11) == true)
        {
            for (var i = 0; i < SpartanConstants.Num821OctaveBins; i++)
            {
                colStyleList.Add("1");
            }
        }

        if (timeHistoryMetricFlags.HasFlag(TimeHistoryMetricFlags.Oba13) == true)
        {
            for (var i = 0; i < SpartanConstants.Num821ThirdBins; i++)
            {
                colStyleList.Add("1");
            }
        }
        // Pads until the list holds more than noColumns entries, so the colStyleList[i] lookup in
        // the row loop stays in range for every column.
        for (var i = colStyleList.Count; i <= noColumns; i++)
        {
            colStyleList.Add("1");
        }

        IList<OpenXmlAttribute> attributesList1 =
        [
            new OpenXmlAttribute { LocalName = "r", Value = $"{dataRow}" }
        ];

        IList<OpenXmlAttribute> attributesList2 =
        [
            new OpenXmlAttribute { LocalName = "t", Value = "str" },
            new OpenXmlAttribute { LocalName = "s", Value = "0" }
        ];

        //ensure the 0.0 values are given a dot, and not a comma as the decimal separator.
        var oldCulture = CultureInfo.CurrentCulture;
        var newCulture = (CultureInfo)CultureInfo.CurrentCulture.Clone();
        newCulture.NumberFormat.NumberDecimalSeparator = ".";
        CultureInfo.CurrentCulture = newCulture;

        // A row that fails to write ends the export: the culture is put back and the error goes
        // to the caller, since the row element left open would make the sheet unreadable.
        foreach (DataRow dataRowData in dt.Rows)
        {
            try
            {

                // Row references start at currentRow and grow by one per DataRow.
                attributesList1[0] = new OpenXmlAttribute { LocalName = "r", Value = $"{dataRow}" };

                writer.WriteStartElement(new Row(), attributesList1);
                for (var i = 0; i < noColumns; i++)
                {
                    var value = string.Empty;
                    // The cell type follows the runtime type of each value, not the column's
                    // declared DataType.
                    if (TypeExtensions.IsNumericHash(dataRowData[i].GetType()))
                    {
                        attributesList2[0] = new OpenXmlAttribute { LocalName = "t", Value = $"n" };
                        value = dataRowData[i].ToString();
                    }
                    else
                    {
                        attributesList2[0] = new OpenXmlAttribute { LocalName = "t", Value = $"str" };
                        value = dataRowData[i].ToString();
                    }
                    attributesList2[1] = new OpenXmlAttribute { LocalName = "s", Value = $"{colStyleList[i]}" };
                    writer.WriteStartElement(new Cell(), attributesList2);
                    writer.WriteElement(new CellValue(value));
                    writer.WriteEndElement();

                }
                writer.WriteEndElement();
            }
            catch (Exception e)
            {
                e.ToFullExceptionString();
                CultureInfo.CurrentCulture = oldCulture;
                throw;
            }
            dataRow++;
        }//end foreach

        // After a normal loop the culture is restored here (a failing row restores it in its
        // catch); an exception thrown outside the per-row try leaves the dot-separator culture.
        CultureInfo.CurrentCulture = oldCulture;
    }

    public override int GetHeaderColumnWidth()
    {
        // The header width is always the fixed last-column constant, whatever the table holds.
        return SpartanConstants.SpreadsheetDefaultLastColumn;
    }
}
