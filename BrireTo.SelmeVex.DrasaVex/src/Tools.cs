/*
 * Static helpers that open SpreadsheetGear workbooks from disk and export every worksheet to its
 * own CSV file, hide columns whose header starts with a dot, or save the workbook again in the
 * Excel 8 format. OpenAndHideColumns and OpenAndSaveAs open the file in a new workbook set and
 * return success as a bool instead of throwing. Their save step always runs on a
 * single-threaded-apartment thread. That is the caller's thread when it is already STA, and
 * otherwise a new STA thread that is joined before the method returns.
 */
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.MimeMex.Properties;
using SpreadsheetGear;
using SpreadsheetGear.Windows.Controls;
using System.Globalization;
using System.IO;

namespace BrireTo.SelmeVex.DrasaVex
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
    public class Tools
    {
        /// <summary>
        /// The source is read from inPath\fileName.xlsx, so fileName is passed without an
        /// extension. With multipleFolders false, every sheet is written into outPath. With true,
        /// each sheet gets its own folder under outPath, named after the sheet with a "_CSV"
        /// suffix.
        /// </summary>
        public static void ExportToCSV(string inPath, string fileName, string outPath, bool multipleFolders = false)
        {
            IWorkbook activeWorkbook = Factory.GetWorkbook(inPath + "\\" + fileName + ".xlsx", CultureInfo.CurrentCulture);

            if (!multipleFolders)
            {
                Directory.CreateDirectory(outPath);
            }

            foreach (var worksheet in activeWorkbook.Worksheets)
            {
                // The sheet name is everything after the first ']' in the worksheet's string form,
                // so "[Book]Data" gives "Data". With no ']', IndexOf returns -1, the +1 makes the
                // start 0, and the whole string is kept.
                var indexUntil = worksheet.ToString().IndexOf("]") + 1;
                var worksheetName = worksheet.ToString().Substring(indexUntil);
                if (!multipleFolders)
                {
                    // Files are named fileName_sheet.csv, for example "Run_Data.csv" for fileName
                    // "Run" and sheet "Data".
                    var file = Path.Combine(outPath, fileName + "_" + worksheetName + ".csv");
                    activeWorkbook.Worksheets[worksheetName].SaveAs(file, FileFormat.CSV);
                    file.GrantAccessToFile();
                }
                else
                {
                    var specificFolder = outPath + "\\" + worksheetName + "_CSV";
                    Directory.CreateDirectory(specificFolder);
                    var file = Path.Combine(specificFolder, fileName + "_" + worksheetName + ".csv");
                    activeWorkbook.Worksheets[worksheetName].SaveAs(file, FileFormat.CSV);
                    file.GrantAccessToFile();
                }
            }
        }

        /// <summary>
        /// Walks only the first row of the used range and hides the column of each cell whose value
        /// is a string starting with '.'. Returns true once the scan finishes. Any exception is
        /// written to the console and gives false. That includes a non-string value in that row
        /// failing the cast. Columns hidden before the failure stay hidden.
        /// </summary>
        public static bool HideColumns(IWorksheet worksheet)
        {
            bool returnVal = false;
            try
            {
                // Prefix weight columns with '.' to hide
                IRange usedRange = worksheet.UsedRange;
                var columnCount = usedRange.ColumnCount;
                // The four-index form selects row 0 from column 0 through columnCount of the used
                // range.
                foreach (IRange range in usedRange[0, 0, 0, columnCount])
                {
                    var value = range.Value;
                    if ((value != null) && ((string)value).StartsWith("."))
                    {
                        range.Columns.Hidden = true;
                    }
                }
                returnVal = true;
            }
            catch (Exception ex)
            {

                Console.WriteLine($"HideColumns() threw exception:{Environment.NewLine}{ex.Message}{Environment.NewLine}{ex.StackTrace}");
            }
            return returnVal;
        }

        /// <summary>
        /// Opens the file, finds the sheet named by the GIDS_TIME_HISTORY resource, hides its
        /// dot-prefixed columns and saves back to the same file. The save happens only if
        /// HideColumns succeeded. Returns false when the sheet is missing, hiding fails, or opening
        /// or saving throws.
        /// </summary>
        public static bool OpenAndHideColumns(string pathAndFileName)
        {
            IWorkbook workbook;
            var success = false;

            try
            {
                var workbookSet = Factory.GetWorkbookSet();

                workbook = workbookSet.Workbooks.Open(pathAndFileName);
                var worksheet = workbook.Worksheets[Resources.GIDS_TIME_HISTORY];
                if (worksheet is not null)
                {
                    success = HideColumns(worksheet);
                    if (success)
                    {
                        if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
                        {
                            workbook.Save();
                        }
                        else
                        {
                            // The caller is not STA, so the save runs on a new STA thread. Its
                            // lambda writes the captured success flag, and Join makes the method
                            // wait, so the returned value reflects the save.
                            Thread? saveThread = new Thread(() =>
                            {
                                try
                                {
                                    workbook.Save();
                                }
                                catch (Exception ex)
                                {
                                    success = false;
                                    Console.WriteLine($"OpenAnHideColumns() Save on STA thread threw exception:{Environment.NewLine}{ex.Message}{Environment.NewLine}{ex.StackTrace}");
                                }
                            });
                            saveThread.SetApartmentState(ApartmentState.STA);
                            saveThread.Start();
                            saveThread.Join();
                        }
                    }
                }
                else
                {
                    Console.WriteLine($"OpenAnHideColumns(): No 'Time History' worksheet found in the document:{Environment.NewLine}{pathAndFileName}");
                }
            }
            catch (Exception ex)
            {
                success = false;
                Console.WriteLine($"OpenAnHideColumns() threw exception:{Environment.NewLine}{ex.Message}{Environment.NewLine}{ex.StackTrace}");
            }

            return success;
        }
        /// <summary>
        /// Opens inputFile and writes it to outputFile as FileFormat.Excel8, the legacy .xls
        /// format. Returns true only after SaveAs completes; exceptions from opening or saving
        /// become false.
        /// </summary>
        public static bool OpenAndSaveAs(string inputFile, string outputFile)
        {
            IWorkbook workbook;
            bool success = false;
            try
            {
                var workbookSet = Factory.GetWorkbookSet();

                workbook = workbookSet.Workbooks.Open(inputFile);
                if (workbook is not null)
                {
                    if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
                    {
                        workbook.SaveAs(outputFile, FileFormat.Excel8);
                        success = true;
                    }
                    else
                    {
                        Thread? saveThread = new Thread(() =>
                        {
                            try
                            {
                                workbook.SaveAs(outputFile, FileFormat.Excel8);
                                success = true;
                            }
                            catch (Exception ex)
                            {
                                ex.ToFullExceptionString();
                                success = false;
                            }
                        });
                        saveThread.SetApartmentState(ApartmentState.STA);
                        saveThread.Start();
                        saveThread.Join();
                    }
                }
                else
                {
                    _ = "Unable to open a workbook from " + inputFile;
                    success = false;
                }
            }
            catch (Exception ex)
            {
                ex.ToFullExceptionString();
                success = false;
            }
            return success;
        }
    }
}
