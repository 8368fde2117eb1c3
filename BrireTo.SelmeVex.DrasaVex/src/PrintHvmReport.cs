/*
 * Builds a printable HVM summary report from the active workbook and opens a print preview of it.
 * The constructor stores the record and the workbook's file name in static fields, reads scaling
 * options, copies the plot-visibility flags and calls PrintReport. PrintReport copies the summary
 * and time-history sheets into a new workbook, styles headings it finds by text search, then adds
 * a time-history line chart and the bitmap plots stored beside the workbook file. A row counter
 * passed by ref through ShowScatterChart, GenerateChart and InsertPlotSection places each block
 * below the last. Static fields such as the display scale, the peak column and the page plot count
 * carry state between these steps and from one report to the next.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows.Media;
using CommunityToolkit.Mvvm.DependencyInjection;
using BrireTo.SelmeVex.GalviLia.Views;
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.MimeMex.Properties;
using SpreadsheetGear;
using SpreadsheetGear.Charts;
using SpreadsheetGear.Shapes;
using SpreadsheetGear.Windows.Controls;
using Color = SpreadsheetGear.Color;
using Point = System.Drawing.Point;

namespace BrireTo.SelmeVex.DrasaVex;

//**************************************************************************************
[SupportedOSPlatform("windows10.0.19041")]
public class PrintHvmReport
{
    private const int hdrFontSize = 20;
    /// <summary>
    /// Summary row count below which EvaluatePageBreaks puts a single break directly after the
    /// summary.
    /// </summary>
    private const int rowsPerPage = 50;
    /// <summary>
    /// Last column letter of the chart's source range. PrintReport overwrites it when it finds the
    /// Sum Peak header; otherwise the value from an earlier report, or J at first, is kept.
    /// </summary>
    private static string sumPeakCol = "J";
    private static int summaryLastRow = 1;
    private static IWorksheet wsReport = null;
    /// <summary>
    /// Plots placed since the last manual page break. EvaluatePageBreaks seeds it, and
    /// InsertPlotSection advances and resets it through its ref parameter.
    /// </summary>
    private static int plotsPerPageCnt = 2;
    /// <summary>
    /// Display scale bucket chosen in PrintReport from the DPI checks; it selects the page zoom and
    /// the color key width.
    /// </summary>
    private static DisplayScaleFactor dispaly_scaling_factor = DisplayScaleFactor.SF100;
    /// <summary>
    /// Fixed bounds printed on plot headings in place of the data's own minimum and maximum when
    /// autoScale is false.
    /// </summary>
    private static double maxScale = 1000.0, minScale = 0.0;
    private static bool autoScale = true;
    /// <summary>
    /// Set on the first miss of the color scale image and never cleared, so later misses in the
    /// same process do nothing.
    /// </summary>
    private static bool scaleImageErrShown = false;
    /// <summary>
    /// The constructor sets this and the file name before PrintReport runs, because
    /// InsertPlotSection and HideColumnsNotIncluded read them from static state.
    /// </summary>
    private static HvmRecord hvmRecord = null;
    private static string xlsxFileViewModelFileName = string.Empty;
    /// <summary>
    /// One flag per chartable time-history column, in order. HideColumnsNotIncluded may insert
    /// extra entries into this same list.
    /// </summary>
    private List<bool> seriesShowList = new List<bool>();

    /// <summary>
    /// Constructing the object runs the whole report and preview at once. The visibility flags are
    /// copied, so the inserts made later change only this copy.
    /// </summary>
    public PrintHvmReport(IDrasaVex ldSprSheetViewModel, GalviLiaView galviLiaView, HvmRecord hvmRec, string filename)
    {
        hvmRecord = hvmRec;
        xlsxFileViewModelFileName = filename;
        // The third argument of each Get is the value used when the option is absent: auto scaling
        // on, maximum 100, minimum 0.
        var appSettings = Ioc.Default.GetService<IPersistenceManager>();
        autoScale = appSettings.Get<bool>("Options", "AutoSpectrogramScaling", true);
        maxScale = appSettings.Get<double>("Options", "SpectrogramMaxScale", 100.0);
        minScale = appSettings.Get<double>("Options", "SpectrogramMinScale", 0.0);

        seriesShowList.Clear();
        foreach (bool carry in galviLiaView.PlotVisibility)
        {
            seriesShowList.Add(carry);
        }

        PrintReport(ldSprSheetViewModel.LDWorkbookView.ActiveWorkbook, seriesShowList);
    }

    /// <summary>
    /// Win32 call used by getScalingFactor to read screen heights from a device context.
    /// </summary>
    [DllImport("gdi32.dll")]
    private static extern int GetDeviceCaps(nint hdc, int nIndex);

    /// <summary>
    /// Fills a new two-sheet workbook from the source workbook, lays out styling, chart and plot
    /// images row by row, sets up the page, saves a temp copy and shows the print preview.
    /// </summary>
    private static void PrintReport(IWorkbook hvmWorkbook, List<bool> seriesVisibleList)
    {
        int scatterPlotStartRow = 0;
        WorkbookView workbookView = null;
        // The source workbook set stays locked for the whole report. The finally block releases it
        // on every path, including the rethrow.
        hvmWorkbook.WorkbookSet.GetLock();
        //print task
        try
        {
            IRange sumSrcRange = hvmWorkbook.Worksheets[Resources.GIDS_summary].UsedRange;
            IRange timeHistorySrcRange = hvmWorkbook.Worksheets[Resources.GIDS_TIME_HISTORY].UsedRange;
            // Row count of the summary's used range; both the page break choice and the position
            // of the Plots heading depend on it.
            summaryLastRow = sumSrcRange.RowCount;

            IWorkbook dstWkbk = SpreadsheetGear.Factory.GetWorkbook();
            // The sheet names used next expect Sheet1 and Sheet2 after this Add. The second sheet
            // becomes the time-history copy, which later methods reach as Worksheets[1].
            dstWkbk.Worksheets.Add();
            ((ISheet)dstWkbk.Worksheets["Sheet1"]).Name = Resources.GIDS_report;
            ((ISheet)dstWkbk.Worksheets["Sheet2"]).Name = Resources.GIDS_TIME_HISTORY;
            workbookView = new WorkbookView(dstWkbk);
            workbookView.GetLock();

            //Get scaling factor (zoom factor) for printing
            float dpiX = System.Drawing.Graphics.FromHwnd(IntPtr.Zero).DpiX;
            // Example: a physical to logical height ratio of 1.5 gives SF150 whatever dpiX is; a
            // ratio of 1.0 with dpiX 120 gives SF125; 1.0 with 96 stays SF100.
            float scalingFactor = getScalingFactor();
            var dpiScaleFactor = DisplayScaleFactor.SF100;
            if (scalingFactor >= 1.4 || dpiX >= 130)
                dpiScaleFactor = DisplayScaleFactor.SF150;
            else if (scalingFactor >= 1.15 || dpiX >= 110)
                dpiScaleFactor = DisplayScaleFactor.SF125;
            dispaly_scaling_factor = dpiScaleFactor;


            IWorksheet wsTimeHistory = dstWkbk.Worksheets[Resources.GIDS_TIME_HISTORY];
            // Only values and number formats are pasted here, so the chart reads plain values.
            timeHistorySrcRange.Copy(wsTimeHistory.Cells["A1"], PasteType.ValuesAndNumberFormats, PasteOperation.None, false, false);

            // Column is zero-based and ExcelColumnFromNumber counts from 1, so adding 1 gives the
            // found column's own letter; zero-based 9 gives J.
            IRange foundRange = wsTimeHistory.Cells.Find(Resources.GIDS_sum + " Peak", null, FindLookIn.Formulas, LookAt.Part, SearchOrder.ByRows, SearchDirection.Next, true);
            if (foundRange != null)
                sumPeakCol = ExcelColumnFromNumber(foundRange.Column + 1);

            //Time History Report
            wsReport = dstWkbk.Worksheets[Resources.GIDS_report];
            IRange outputReport = wsReport.Cells;

            // Three pastes into the same target, values with number formats, then formulas, then
            // formats, so the report keeps the summary's formulas and full cell formatting.
            sumSrcRange.Copy(wsReport.Cells["A1"], PasteType.ValuesAndNumberFormats, PasteOperation.None, false, false);
            sumSrcRange.Copy(wsReport.Cells["A1"], PasteType.Formulas, PasteOperation.None, false, false);
            sumSrcRange.Copy(wsReport.Cells["A1"], PasteType.Formats, PasteOperation.None, false, false);

            IRange usedRange = wsReport.UsedRange;

            // Runs on the pasted summary only, before the Plots heading and chart are added below
            // it.
            EvaluatePageBreaks(wsReport, summaryLastRow);
            // FormatHeaderRow styles only the given cell's font but fills its entire row white.
            FormatHeaderRow(wsReport.Cells["A1"]);
            // Each Find matches part of a cell's formula text, scanning column by column, and
            // returns null when nothing matches.
            IRange foundCell = wsReport.Cells.Find(Resources.GIDS_setup, null, FindLookIn.Formulas, LookAt.Part, SearchOrder.ByColumns, SearchDirection.Next, true);
            FormatHeaderRow(foundCell);
            foundCell = wsReport.Cells.Find(Resources.GIDS_calibrationCheckData, null, FindLookIn.Formulas, LookAt.Part, SearchOrder.ByColumns, SearchDirection.Next, true);
            if (foundCell != null)
            {
                FormatHeaderRow(foundCell);
                foundCell.NumberFormat = "0.0000";
            }

            foundCell = wsReport.Cells.Find(Resources.GIDS_OVERALL_DATA, null, FindLookIn.Formulas, LookAt.Part, SearchOrder.ByColumns, SearchDirection.Next, true);
            if (foundCell != null)
            {
                FormatHeaderRow(foundCell);
            }

            foundCell = wsReport.Cells.Find(Resources.GIDS_modifiedOverallData, null, FindLookIn.Formulas, LookAt.Part, SearchOrder.ByColumns, SearchDirection.Next, true);

            if (foundCell != null)
            {
                FormatHeaderRow(foundCell);
                // Row is zero-based but the address is 1-based, so this styles four rows below the
                // heading; a heading in A21 (Row 20) styles B25:F25.
                var hdrRow6 = wsReport.Cells[$"B{foundCell.Row + 5}:F{foundCell.Row + 5}"].Font;
                hdrRow6.Size = 12;
                hdrRow6.Bold = true;
                hdrRow6.Color = Color.FromArgb(41, 70, 127);
                // Records that the modified-overall block exists; the number range below then
                // spans one extra row.
                scatterPlotStartRow++;
            }

            // Passing the previous cell as the after argument continues the search past it; with
            // null the search starts from the top.
            foundCell = wsReport.Cells.Find(Resources.GIDS_SERIAL_NUMBER, foundCell, FindLookIn.Formulas, LookAt.Part, SearchOrder.ByColumns, SearchDirection.Next, true);

            if (foundCell != null)
            {
                // Left-aligns from column B to one column past the serial number cell.
                wsReport.Cells[foundCell.Cells.Row, 1, foundCell.Cells.Row, foundCell.Cells.Column + 1].HorizontalAlignment = HAlign.Left;
            }

            // Any cell containing the letter x matches, so this takes the first such cell in
            // column-first order. That row, plus one more if the modified block exists, gets six
            // centered four-decimal columns.
            foundCell = wsReport.Cells.Find("x", null, FindLookIn.Formulas, LookAt.Part, SearchOrder.ByColumns, SearchDirection.Next, true);

            if (foundCell != null)
            {
                var numberRange = wsReport.Cells[foundCell.Cells.Row, foundCell.Cells.Column, foundCell.Cells.Row + scatterPlotStartRow, foundCell.Cells.Column + 5];
                numberRange.HorizontalAlignment = HAlign.Center;
                numberRange.NumberFormat = "0.0000";

                //change font of 5-units header rows
                var hdrRow5 = wsReport.Cells[foundCell.Cells.Row, 0, foundCell.Cells.Row, foundCell.Cells.Column + 4];
                hdrRow5.HorizontalAlignment = HAlign.Center;
                var hdrRow5Font = hdrRow5.Font;
                hdrRow5Font.Size = 12;
                hdrRow5Font.Bold = true;
            }

            foundCell = wsReport.Cells.Find(Resources.GIDS_exposurePoints, null, FindLookIn.Formulas, LookAt.Part, SearchOrder.ByColumns, SearchDirection.Next, true);
            if (foundCell != null)
            {
                // Only the cell four columns to the right of the exposure points heading gets a
                // whole-number format.
                wsReport.Cells[foundCell.Cells.Row, foundCell.Cells.Column + 4, foundCell.Cells.Row, foundCell.Cells.Column + 4].NumberFormat = "0";
            }

            // Searches after the exposure points cell, or from the top when that search found
            // nothing.
            foundCell = wsReport.Cells.Find(Resources.GIDS_calibrationCheckData, foundCell, FindLookIn.Formulas, LookAt.Part, SearchOrder.ByColumns, SearchDirection.Next, true);

            if (foundCell != null)
            {
                //change font of 2-3 header rows
                var hdrRows2_3 = wsReport.Cells[foundCell.Cells.Row + 1, 0, foundCell.Cells.Row + 2, foundCell.Cells.Column + 7].Font;
                hdrRows2_3.Size = 12;
                hdrRows2_3.Bold = true;

                //change font of next row
                var hdrRows3_4 = wsReport.Cells[foundCell.Cells.Row + 2, 1, foundCell.Cells.Row + 3, foundCell.Cells.Column + 7].Font;
                // This overlaps the previous range at Row + 2. The net result is that Row + 1
                // stays size 12 bold, and Row + 2 and Row + 3 become size 10 regular.
                hdrRows3_4.Size = 10;
                hdrRows3_4.Bold = false;
            }

            // Next x-containing cell after the calibration heading marks the header row of that
            // table.
            foundCell = wsReport.Cells.Find("x", foundCell, FindLookIn.Formulas, LookAt.Part, SearchOrder.ByColumns, SearchDirection.Next, true);

            if (foundCell != null)
            {
                //change font of 2 header rows
                var hdrRows = wsReport.Cells[foundCell.Cells.Row, 0, foundCell.Cells.Row, foundCell.Cells.Column + 5].Font;
                hdrRows.Size = 12;
                hdrRows.Bold = true;
            }
            // The 1-based address A{n} is zero-based row n - 1. A 40-row summary puts the Plots
            // heading in A42, which is zero-based row 41. Row 42 is then passed on as the next
            // free zero-based row.
            scatterPlotStartRow = summaryLastRow + 2;

            IRange cell = wsReport.Cells[$"A{scatterPlotStartRow}"];
            cell.Value = Resources.GIDS_plots;
            FormatHeaderRow(cell);

            workbookView.ActiveWorksheet = wsReport;
            // Must run before the plot sections, because AddChart deletes every shape on the
            // active sheet and would remove images added earlier. The call advances the row past
            // the chart.
            ShowScatterChart(workbookView, dstWkbk, seriesVisibleList, ref scatterPlotStartRow);

            // Each section is added only if its bitmap exists. The extra increments leave one
            // blank row after the X pair and after the Z pair.
            if (hvmRecord.FullOba)
            {
                InsertPlotSection("_X_RMS_11.bmp", wsReport, wsReport.WindowInfo, LDAxis.X,
                    SeriesName.RMS, ObaType.Full, ref scatterPlotStartRow, ref plotsPerPageCnt);
                InsertPlotSection("_X_Peak_11.bmp", wsReport, wsReport.WindowInfo, LDAxis.X,
                    SeriesName.Peak, ObaType.Full, ref scatterPlotStartRow, ref plotsPerPageCnt);
                scatterPlotStartRow++;
                InsertPlotSection("_Y_RMS_11.bmp", wsReport, wsReport.WindowInfo, LDAxis.Y,
                    SeriesName.RMS, ObaType.Full, ref scatterPlotStartRow, ref plotsPerPageCnt);
                InsertPlotSection("_Y_Peak_11.bmp", wsReport, wsReport.WindowInfo, LDAxis.Y,
                    SeriesName.Peak, ObaType.Full, ref scatterPlotStartRow, ref plotsPerPageCnt);
                InsertPlotSection("_Z_RMS_11.bmp", wsReport, wsReport.WindowInfo, LDAxis.Z,
                    SeriesName.RMS, ObaType.Full, ref scatterPlotStartRow, ref plotsPerPageCnt);
                InsertPlotSection("_Z_Peak_11.bmp", wsReport, wsReport.WindowInfo, LDAxis.Z,
                    SeriesName.Peak, ObaType.Full, ref scatterPlotStartRow, ref plotsPerPageCnt);
                scatterPlotStartRow++;
                InsertPlotSection("_Sum_RMS_11.bmp", wsReport, wsReport.WindowInfo, LDAxis.Sum,
                    SeriesName.RMS, ObaType.Full, ref scatterPlotStartRow, ref plotsPerPageCnt);
                InsertPlotSection("_Sum_Peak_11.bmp", wsReport, wsReport.WindowInfo, LDAxis.Sum,
                    SeriesName.Peak, ObaType.Full, ref scatterPlotStartRow, ref plotsPerPageCnt);
            }

            // Third-octave plots follow in the same axis order, using the _13 file suffixes.
            if (hvmRecord.ThirdOba)
            {
                InsertPlotSection("_X_RMS_13.bmp", wsReport, wsReport.WindowInfo, LDAxis.X,
                    SeriesName.RMS, ObaType.Third, ref scatterPlotStartRow, ref plotsPerPageCnt);
                InsertPlotSection("_X_Peak_13.bmp", wsReport, wsReport.WindowInfo, LDAxis.X,
                    SeriesName.Peak, ObaType.Third, ref scatterPlotStartRow, ref plotsPerPageCnt);
                scatterPlotStartRow++;
                InsertPlotSection("_Y_RMS_13.bmp", wsReport, wsReport.WindowInfo, LDAxis.Y,
                    SeriesName.RMS, ObaType.Third, ref scatterPlotStartRow, ref plotsPerPageCnt);
                InsertPlotSection("_Y_Peak_13.bmp", wsReport, wsReport.WindowInfo, LDAxis.Y,
                    SeriesName.Peak, ObaType.Third, ref scatterPlotStartRow, ref plotsPerPageCnt);
                InsertPlotSection("_Z_RMS_13.bmp", wsReport, wsReport.WindowInfo, LDAxis.Z,
                    SeriesName.RMS, ObaType.Third, ref scatterPlotStartRow, ref plotsPerPageCnt);
                InsertPlotSection("_Z_Peak_13.bmp", wsReport, wsReport.WindowInfo, LDAxis.Z,
                    SeriesName.Peak, ObaType.Third, ref scatterPlotStartRow, ref plotsPerPageCnt);
                scatterPlotStartRow++;
                InsertPlotSection("_Sum_RMS_13.bmp", wsReport, wsReport.WindowInfo, LDAxis.Sum,
                    SeriesName.RMS, ObaType.Third, ref scatterPlotStartRow, ref plotsPerPageCnt);
                InsertPlotSection("_Sum_Peak_13.bmp", wsReport, wsReport.WindowInfo, LDAxis.Sum,
                    SeriesName.Peak, ObaType.Third, ref scatterPlotStartRow, ref plotsPerPageCnt);
            }

            IPageSetup pageSetup = wsReport.PageSetup;

            // Excel header codes: the text prints in Arial Black at size 18.
            pageSetup.CenterHeader = "&\"Arial Black\"&18HVM " + Resources.GIDS_summaryReport;
            // Larger display scaling selects a smaller zoom: 83 at SF100, 77 at SF125, 72 at
            // SF150.
            pageSetup.Zoom = 83;
            if (dispaly_scaling_factor == DisplayScaleFactor.SF150)
                pageSetup.Zoom = 72;
            else if (dispaly_scaling_factor == DisplayScaleFactor.SF125)
                pageSetup.Zoom = 77;

            // The row counter is the next free zero-based row, so as a 1-based address it ends the
            // print area at the last used row.
            pageSetup.PrintArea = $"A1:H{scatterPlotStartRow}";

            float margin = 0.8f;
            // Margins are in points: 0.8 inch × 72 gives 57.6 points on the left.
            pageSetup.LeftMargin = margin * 72;
            pageSetup.RightMargin = 21.6f; //72 points = 1 inch
            pageSetup.TopMargin = 50.4f;
            pageSetup.BottomMargin = 28.8f;
            pageSetup.HeaderMargin = 28.8f;

            string tDir = Path.GetTempPath();
            string tName = tDir + "\\HvmReport.xlsx";
            try
            {
                if (!Directory.Exists(tDir))
                {
                    Directory.CreateDirectory(tDir);
                }
            }
            catch
            {
            }
            // The workbook is written to the temp file before the preview opens.
            dstWkbk.SaveAs(tName, FileFormat.OpenXMLWorkbook);

            // This is how select the sheet to be shown in print preview.
            workbookView.ActiveWorksheet = wsReport;

            // Launch custom Print Preview dialog.
            workbookView.PrintPreview();
        }
        //printing task
        catch (Exception err)
        {
            // Any failure ends the report and is passed on to the caller.
            var myerr = err.Message;
            // A bare throw passes the original exception on with its stack trace intact.
            throw;
        }
        finally
        {
            // The view lock, if taken, is released first, then the source workbook set lock.
            if (workbookView != null)
                workbookView.ReleaseLock();
            hvmWorkbook.WorkbookSet.ReleaseLock();
        }
    }

    /// <summary>
    /// Sets the given cell's font to size 20 bold dark blue and whitens its whole row. Returns the
    /// font so callers can restyle it further.
    /// </summary>
    private static IFont FormatHeaderRow(IRange hdrRow)
    {
        IFont hdrRowFont = hdrRow.Font;
        hdrRowFont.Size = hdrFontSize;
        hdrRowFont.Bold = true;
        hdrRowFont.Color = SpreadsheetGear.Colors.DarkBlue;

        hdrRow.EntireRow.Interior.Color = Color.FromArgb(255, 255, 255); // White background color

        return hdrRowFont;
    }

    /// <summary>
    /// Chooses where the summary ends its page before the plots start, and seeds the plots-per-page
    /// counter.
    /// </summary>
    private static void EvaluatePageBreaks(IWorksheet wsReport, int summaryLastRow)
    {
        IRange outputReport = wsReport.Cells;

        // Example: a 30-row summary gets a manual break at A31, the first row after it, and the
        // counter starts at 1.
        if (summaryLastRow < rowsPerPage)
        {
            outputReport[$"A{summaryLastRow + 1}"].PageBreak = PageBreak.Manual;
            plotsPerPageCnt = 1;
        }
        else
        {
            // For long summaries the break goes at the overall-data heading when the
            // modified-overall heading lies past row 50, otherwise at the modified heading itself.
            IRange foundCell = wsReport.Cells.Find(Resources.GIDS_OVERALL_DATA, null, FindLookIn.Formulas, LookAt.Part, SearchOrder.ByColumns, SearchDirection.Next, true);
            IRange foundModCell = wsReport.Cells.Find(Resources.GIDS_modifiedOverallData, null, FindLookIn.Formulas, LookAt.Part, SearchOrder.ByColumns, SearchDirection.Next, true);

            if (foundModCell != null)
            {
                if (foundModCell.Row > rowsPerPage)
                {
                    outputReport[$"A{foundCell.Row}"].PageBreak = PageBreak.Manual;
                    plotsPerPageCnt = 2;
                }
                else
                {
                    outputReport[$"A{foundModCell.Row}"].PageBreak = PageBreak.Manual;
                }
                plotsPerPageCnt = 3;
            }
        }
    }

    /// <summary>
    /// Adds one titled plot block at rowCnt when its bitmap exists, advancing rowCnt past it and
    /// inserting a page break when the plot counter reaches its limit. A missing file changes
    /// nothing.
    /// </summary>
    private static void InsertPlotSection(string file, IWorksheet reportWorksheet, IWorksheetWindowInfo windowInfo,
        LDAxis axis, SeriesName seriesName, ObaType obaType, ref int rowCnt, ref int plotCnt)
    {
        //add plots per axis
        IRange outputReport = reportWorksheet.Cells;
        string excelFilePath = Path.GetDirectoryName(xlsxFileViewModelFileName);
        string csvFile = Path.GetFileNameWithoutExtension(xlsxFileViewModelFileName) + file;
        // The suffix is appended to the workbook's base name in its own folder; run1.xlsx with
        // _X_RMS_11.bmp looks for run1_X_RMS_11.bmp beside it.
        string imageFile = Path.Combine(excelFilePath, csvFile);

        IRange outputPageTH = reportWorksheet.Cells;

        if (File.Exists(imageFile))
        {
            if (file.Contains("TH_Plot"))
            {
                outputReport[rowCnt, 0].Value = Resources.GIDS_TIME_HISTORY;
            }
            else
            {
                // Find min and max magnitude
                double value = MaxMagnitude(hvmRecord.HVMSampleData, axis, seriesName, obaType);
                string max = (value).ToString("F1");
                value = MinMagnitude(hvmRecord.HVMSampleData, axis, seriesName, obaType);
                string min = (value).ToString("F1");
                if (!autoScale)
                {
                    max = maxScale.ToString("F1");
                    min = minScale.ToString("F1");
                }
                // Built from enum names, for example "RMS x-Axis, Full Octave".
                string configuration = $"{seriesName} {axis.ToString().ToLower()}-Axis, {obaType} Octave";
                string plotDesignation = $"{configuration}";
                outputReport[rowCnt, 0].Value = plotDesignation;

                string maxMagnitude = $"{max} {hvmRecord.SelectedUnitsString}";
                outputReport[rowCnt, 2].Value = maxMagnitude;
                outputReport[rowCnt, 2].HorizontalAlignment = HAlign.Right;
                // Width of the color key in columns: 2.35 at SF100, 2.00 at SF125, 1.75 at SF150.
                float resizeFactor = 2.35f;

                if (dispaly_scaling_factor == DisplayScaleFactor.SF150)
                    resizeFactor = 1.75f;
                else if (dispaly_scaling_factor == DisplayScaleFactor.SF125)
                    resizeFactor = 2.00f;

                // Title row layout: label in column A, maximum right-aligned in C, color key from
                // D, minimum right-aligned in H.
                InsertColorKey(reportWorksheet, windowInfo, 3, resizeFactor, rowCnt);
                string minMagnitude = $"{min} {hvmRecord.SelectedUnitsString}";
                outputReport[rowCnt, 7].Value = minMagnitude;

                outputReport[rowCnt, 7].HorizontalAlignment = HAlign.Right;
            }
            // Bolds the title cell, then moves to the next row, where the image starts.
            outputReport[rowCnt++, 0].Style.Font.Bold = true;

            InsertImage(imageFile, reportWorksheet, windowInfo, 8, 6, rowCnt);

            // The image covers 6 rows, so advancing 8 leaves two blank rows before the next block.
            rowCnt += 8;

            // Post-increment compares the old value. Starting at 1, breaks follow the 4th plot,
            // then every 5th, because the counter resets to 0.
            if (plotCnt++ >= 4)
            {
                outputReport[$"A{rowCnt}"].PageBreak = PageBreak.Manual;
                plotCnt = 0;
            }
        }
    }

    /// <summary>
    /// Places the image at column A of beginningRow, stretched to widthInCols columns by
    /// heightInRows rows regardless of its pixel size.
    /// </summary>
    private static void InsertImage(string imageFileName, IWorksheet reportWorksheet, IWorksheetWindowInfo windowInfo,
        int widthInCols, int heightInRows, int beginningRow)
    {

        double width = 0, height = 0;

        // Opening the file with Image.FromFile makes a missing or unreadable image throw here,
        // before any shape is added.
        using (var image = System.Drawing.Image.FromFile(imageFileName))
        {
            width = windowInfo.ColumnToPoints(widthInCols);

            height = windowInfo.RowToPoints(heightInRows);
        }

        // ColumnToPoints and RowToPoints turn zero-based, possibly fractional, positions into
        // point offsets from the sheet's top-left corner.
        double xPoints = windowInfo.ColumnToPoints(0);
        double yPoints = windowInfo.RowToPoints(beginningRow);

        reportWorksheet.Shapes.AddPicture(imageFileName, xPoints, yPoints, width, height);
    }

    /// <summary>
    /// Adds the horizontal color scale bitmap from the application's Images folder at startingCol
    /// on the given row, widthInCols columns wide and about half a row high.
    /// </summary>
    private static void InsertColorKey(IWorksheet reportWorksheet, IWorksheetWindowInfo windowInfo, int startingCol,
        double widthInCols, int row)
    {
        double width = 0, height = 0;

        ImageBrush img = new ImageBrush();
        string fileColorScale = AppDomain.CurrentDomain.BaseDirectory + @"Images\ColorScale_Horizontal.bmp";
        if (File.Exists(fileColorScale))
        {
            using (var image = System.Drawing.Image.FromFile(fileColorScale))
            {
                width = windowInfo.ColumnToPoints(0 + widthInCols);
                // 0.48 of a row keeps the key inside the title row.
                height = windowInfo.RowToPoints(0 + 0.48);
            }

            double xPoints = windowInfo.ColumnToPoints(0 + startingCol);
            double yPoints = windowInfo.RowToPoints(0 + row);

            reportWorksheet.Shapes.AddPicture(fileColorScale, xPoints, yPoints, width, height);
        }
        else
        {
            // When the file is missing no key is drawn, and the static flag limits the handling to
            // the first miss.
            if (!scaleImageErrShown)
            {
                string _ = $"The ColorScale image was not found at {Environment.NewLine}" +
                           $"{Environment.NewLine}{fileColorScale}{Environment.NewLine}" +
                           $"{Environment.NewLine}" +
                           $"It will be missing on the plots.";
                scaleImageErrShown = true;
            }

        }

    }

    /// <summary>
    /// Hides excluded time-history columns and builds the chart under the view lock. An exception
    /// from either step is caught and not rethrown, so PrintReport continues with the plot images.
    /// </summary>
    private static void ShowScatterChart(WorkbookView workbookView, IWorkbook wb, List<bool> visibleList, ref int row)
    {
        workbookView.GetLock();
        try
        {
            HideColumnsNotIncluded(wb, visibleList);
            GenerateChart(workbookView, wb, ref row);
        }
        catch (Exception err)
        {
            var myerr = err.Message;
        }
        finally
        {
            workbookView.ReleaseLock();
        }
    }

    /// <summary>
    /// Hides or shows time-history columns from C onward, one per visibility flag.
    /// </summary>
    private static void HideColumnsNotIncluded(IWorkbook wb, List<bool> visibleList)
    {
        // For an HVM200 in VDV mode, four false flags are inserted, hiding columns E, H, K and N.
        // Each insert shifts later flags one column to the right.
        if (hvmRecord.Model == TaldeFen.GetModelFromMeterType(MeterType.HVM200) && hvmRecord.Mode == OperatingMode.VDV)
        {
            visibleList.Insert(2, false);
            visibleList.Insert(5, false);
            visibleList.Insert(8, false);
            visibleList.Insert(11, false);
        }
        // Flag i maps to column i + 3 in 1-based numbering, so flag 0 is column C. Column B holds
        // the time values.
        for (int i = 0; i < visibleList.Count; i++)
        {
            IRange cells = wb.Worksheets[1].Cells;
            string _ = $"{ExcelColumnFromNumber(i + 3)}:{ExcelColumnFromNumber(i + 3)}";
            if (visibleList[i] == true)
            {
                wb.Worksheets[1].Cells[$"{ExcelColumnFromNumber(i + 3)}:{ExcelColumnFromNumber(i + 3)}"].Columns.Hidden = false;
            }
            else
            {
                wb.Worksheets[1].Cells[$"{ExcelColumnFromNumber(i + 3)}:{ExcelColumnFromNumber(i + 3)}"].Columns.Hidden = true;
            }
        }
    }


    /// <summary>
    /// Creates the chart at row and sources it from column B through the peak column of the
    /// time-history sheet. Advances row past the chart.
    /// </summary>
    private static void GenerateChart(WorkbookView workbookView, IWorkbook wb, ref int row)
    {
        SpreadsheetGear.Charts.IChart chart = AddChart(workbookView, row);
        IRange usedRange = wb.Worksheets[1].UsedRange;
        // Example: with 200 used rows and peak column J, the source is B1:J200.
        string rangeAdjustment = "B1:" + sumPeakCol + (usedRange.RowCount).ToString();

        #region https://www.spreadsheetgear.com/support/help/ManualNavigation/NETWinforms/Samples/Charting/AddingChangingAndModifyingCharts.htm
        // Set source data for this chart based on the data on the time history sheet.
        IRange sourceData = wb.Worksheets[1].Range[$"{rangeAdjustment}"];
        // Column B, below its header, is shown as clock time.
        wb.Worksheets[1].Cells[$"B2:B{usedRange.RowCount}"].NumberFormat = "hh:mm:ss";

        //Configure series title from column header
        chart.SetSourceData(sourceData, RowCol.Columns);

        // SetSourceData above uses columns, so each column becomes one series.
        chart.ChartType = ChartType.Line;
        chart.SeriesCollection[0].HasDataLabels = false;
        // Add Primary Major Horizontal Axis (Category Axis) Gridlines.
        chart.Axes[AxisType.Value].HasMajorGridlines = true;

        // Set main title and title font size
        chart.HasTitle = true;
        chart.ChartTitle.Text = Resources.GIDS_TIME_HISTORY;
        chart.ChartTitle.Font.Size = 14;
        #endregion

        // The chart spans row + 0.5 to row + 14.5, so advancing 16 leaves a gap under it.
        row += 16;
        // Set y-axis title be non-overlapping
        IAxis yAxis = chart.Axes[AxisType.Value];
        yAxis.HasTitle = true;
        yAxis.AxisTitle.Text = hvmRecord.SelectedUnitsString;
    }

    /// <summary>
    /// Clears every shape on the active sheet, then adds an empty chart from column 0.05 to 7.85
    /// and from row + 0.5 to row + 14.5.
    /// </summary>
    private static IChart AddChart(WorkbookView workbookView, int row)
    {
        IWorksheet sheet = workbookView.ActiveWorksheet;
        IWorksheetWindowInfo windowInfo = sheet.WindowInfo;
        IShapes shapes = sheet.Shapes;

        // Remove any existing shapes.
        while (shapes.Count > 0)
            shapes[0].Delete();

        double packageInSheetLeft = windowInfo.ColumnToPoints(0.05);
        double packageInSheetTop = windowInfo.RowToPoints(row + 0.5);
        double packageInSheetRight = windowInfo.ColumnToPoints(7.85);
        double packageInSheetBottom = windowInfo.RowToPoints(row + 14.5);

        IShape shape = shapes.AddChart(packageInSheetLeft,
            packageInSheetTop, packageInSheetRight - packageInSheetLeft,
            packageInSheetBottom - packageInSheetTop);

        return shape.Chart;
    }

    /// <summary>
    /// Converts a 1-based column number to letters in base 26 without a zero digit: 28 gives modulo
    /// 1, B, then 1 gives A, so AB. Values of 0 or less return an empty string.
    /// </summary>
    private static string ExcelColumnFromNumber(int column)
    {
        string columnName = "";
        decimal dividend = column;

        while (dividend > 0)
        {
            decimal modulo = (dividend - 1) % 26;
            // Adding 65 turns 0..25 into the characters A..Z.
            char character = (char)(modulo + 65);
            columnName = character + columnName;

            dividend = (dividend - (modulo + 1)) / 26;
        }

        return columnName;
    }

    #region PPI Scaling
    /// <summary>
    /// GetDeviceCaps indexes for the logical and physical vertical screen resolution.
    /// </summary>
    public enum DeviceCap
    {
        VERTRES = 10,
        DESKTOPVERTRES = 117
    }

    /// <summary>
    /// Returns the physical screen height divided by the logical height reported for the screen
    /// device context; 2160 over 1440 gives 1.5.
    /// </summary>
    private static float getScalingFactor()
    {
        System.Drawing.Graphics g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero);
        IntPtr hdc = g.GetHdc();
        int LogicalScreenHeight = GetDeviceCaps(hdc, (int)DeviceCap.VERTRES);
        int PhysicalScreenHeight = GetDeviceCaps(hdc, (int)DeviceCap.DESKTOPVERTRES);

        return (float)PhysicalScreenHeight / (float)LogicalScreenHeight;
    }
    #endregion PPI Scaling

    #region Magnitude Methods
    /// <summary>
    /// Lowest per-interval minimum across all intervals for one axis, series and band type,
    /// starting from 1000.
    /// </summary>
    private static double MinMagnitude(List<H1IntervalData> data, LDAxis axis, SeriesName series, ObaType obaType)
    {
        double min = 1000.0;
        foreach (H2IntervalData timeSlotdata in data)
        {
            double iMagnitude = FindIntervalMagnitude(timeSlotdata, axis, series, obaType, true);
            min = (iMagnitude < min) ? iMagnitude : min;
        }

        // A result of exactly -1.0 is reported as 0.0.
        min = (min == -1.0) ? 0.0 : min;

        return min;
    }

    /// <summary>
    /// Highest per-interval maximum, starting from -1000, which is also the result for an empty
    /// list.
    /// </summary>
    private static double MaxMagnitude(List<H1IntervalData> data, LDAxis axis, SeriesName series, ObaType obaType)
    {
        double max = -1000.0;
        foreach (H2IntervalData timeSlotdata in data)
        {
            double iMagnitude = FindIntervalMagnitude(timeSlotdata, axis, series, obaType, false);
            max = (iMagnitude > max) ? iMagnitude : max;
        }

        return max;
    }

    /// <summary>
    /// Scans every band of one interval's full or third-octave list and returns the smallest or
    /// largest selected value. An empty band list returns the starting 1000 or -1000.
    /// </summary>
    private static double FindIntervalMagnitude(H2IntervalData timeSlotdata, LDAxis axis, SeriesName series, ObaType obaType, bool findMin)
    {
        double iMag = 0.0, min = 1000.0, max = -1000.0;
        if (obaType == ObaType.Full)
        {
            for (int i = 0; i < timeSlotdata.FullOba.Count; i++)
            {
                switch (axis)
                {
                    case LDAxis.X:
                        iMag = (series == SeriesName.RMS) ? timeSlotdata.FullOba[i].RmsX : timeSlotdata.FullOba[i].PeakX;
                        break;
                    case LDAxis.Y:
                        iMag = (series == SeriesName.RMS) ? timeSlotdata.FullOba[i].RmsY : timeSlotdata.FullOba[i].PeakY;
                        break;
                    case LDAxis.Z:
                        iMag = (series == SeriesName.RMS) ? timeSlotdata.FullOba[i].RmsZ : timeSlotdata.FullOba[i].PeakZ;
                        break;

                    // Any axis other than X, Y or Z reads the Sum fields.
                    default:
                        iMag = (series == SeriesName.RMS) ? timeSlotdata.FullOba[i].RmsSum : timeSlotdata.FullOba[i].PeakSum;
                        break;
                }

                min = (iMag < min) ? iMag : min;
                max = (iMag > max) ? iMag : max;
            }
        }
        else
        {
            for (int i = 0; i < timeSlotdata.ThirdOba.Count; i++)
            {
                switch (axis)
                {
                    case LDAxis.X:
                        iMag = (series == SeriesName.RMS) ? timeSlotdata.ThirdOba[i].RmsX : timeSlotdata.ThirdOba[i].PeakX;
                        break;
                    case LDAxis.Y:
                        iMag = (series == SeriesName.RMS) ? timeSlotdata.ThirdOba[i].RmsY : timeSlotdata.ThirdOba[i].PeakY;
                        break;
                    case LDAxis.Z:
                        iMag = (series == SeriesName.RMS) ? timeSlotdata.ThirdOba[i].RmsZ : timeSlotdata.ThirdOba[i].PeakZ;
                        break;

                    default:
                        iMag = (series == SeriesName.RMS) ? timeSlotdata.ThirdOba[i].RmsSum : timeSlotdata.ThirdOba[i].PeakSum;
                        break;
                }

                min = (iMag < min) ? iMag : min;
                max = (iMag > max) ? iMag : max;
            }
        }

        return (findMin) ? min : max;
    }
    #endregion Magnitude Methods
}
