/*
 * Writes a jagged grid of strings to a spreadsheet file on the UI thread. The output is an xlsx
 * workbook through ClosedXML, or quoted CSV when the path ends in ".csv". SaveXlsx puts relative
 * names under a temp subfolder, fills one worksheet, picks the format and then reports through
 * WeakReferenceMessenger. On failure it returns an empty path.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.MimeMex;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.DependencyInjection;
using System;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Color = System.Drawing.Color;
using ClosedXML.Excel;
using System.IO;

namespace BrireTo.SDK.PrileNix
{
    public class XlsxBridge : IXlsxBridge
    {
        private static void SaveWorksheetAsCsv(IXLWorksheet worksheet, string csvFileName)
        {
            // Each used row becomes one line running from column 1 to that row's last used cell,
            // so lines can differ in width and blank cells inside the span come out as "".
            var lines = worksheet.RowsUsed().Select(row =>
            {
                var lastCellAddress = row.LastCellUsed().Address;
                // Every value is quoted and inner quotes are doubled, so a"b is written as "a""b".
                return string.Join(",", row.Cells(1, lastCellAddress.ColumnNumber)
                    .Select(cell => "\"" + cell.GetValue<string>().Replace("\"", "\"\"") + "\"")); // Escape double quotes
            });

            File.WriteAllLines(csvFileName, lines);
        }

        public virtual Task<string> SaveXlsx(string[][] cells, string name, bool silent)
        {
            var dispatcherHelper = Ioc.Default.GetService<IDispatcherHelper>();
            return dispatcherHelper.CheckBeginInvokeOnUi(() =>
            {
                string filepath = Path.IsPathRooted(name) ? name : Path.Combine(Path.GetTempPath(), "xlsxout", name);

                string outpathwsdocbackup = string.Empty;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(filepath)); // In case filepath was sent separately

                    using (var wb = new XLWorkbook(XLEventTracking.Disabled))
                    {
                        // Make and populate a worksheet
                        var ws = wb.AddWorksheet();
                        for (int r = 0; r < cells.Length; r++)
                        {
                            // The column count is also capped by row 0's length, so with rows of
                            // length 3 and 5, only 3 cells of the second row are written.
                            for (int c = 0; c < cells[0].Length && c < cells[r].Length; c++)
                            {
                                // ClosedXML addresses cells from 1, so cells[0][0] lands in A1.
                                ws.Cell(r + 1, c + 1).Value = cells[r][c];
                            }
                        }
                        // Save or xlsx or csv
                        if (filepath.ToLower().EndsWith(".csv"))
                        {
                            // The extension check is lowercased, so ".CSV" also selects CSV
                            // output.
                            SaveWorksheetAsCsv(ws, filepath);
                        }
                        else
                        {
                            wb.SaveAs(filepath);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A non-empty message marks failure; even silent calls still get the error
                    // box, while silent only suppresses the folder-open message on success.
                    outpathwsdocbackup = ex.Message;
                    filepath = "";
                }
                // result
                if (!silent && String.IsNullOrEmpty(outpathwsdocbackup))
                    WeakReferenceMessenger.Default.Send(new MessagePayload("OpenContainingFolder", filepath));
                else if (!String.IsNullOrEmpty(outpathwsdocbackup))
                    WeakReferenceMessenger.Default.Send(new MessagePayload("ShowErrorMsgBox", outpathwsdocbackup));
                return filepath;
            });
        }

    }
}
