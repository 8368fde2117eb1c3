/*
 * Writes one measurement record, reached through the base class's Record, into an xlsx workbook.
 * CreateWorkbook makes an empty package on disk and reopens it with ClosedXML. It adds the summary
 * and session-log sheets, then the per-decay, ensemble time-series, per-decay time-series and
 * room-acoustics sheets when the record has data for them, saves, and post-processes the saved
 * file when IsLocalized is set. Each tabular sheet comes from a DataTable whose columns are built
 * by one method and whose rows are built by a matching records method, with the column names
 * written as a separate header row. RT60 value columns follow Rt60SumColumns.colOrder, and each
 * one gets a format descriptor in the shared Rt60Format list, which the sheet writer completes and
 * applies; the list is cleared before every table build. Band selection everywhere maps a bin
 * index to a Frequency value and keeps only bins between the shifted LoBand and HiBand, so
 * headings and values line up.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.PrileNix.Interface;
using static BrireTo.SDK.LorvaDex.Extension.ExceptionExtensions;
using DocumentFormat.OpenXml.Spreadsheet;
using BrireTo.SDK.LorvaDex.Extension;
using Properties = BrireTo.SDK.MimeMex.Properties;

namespace BrireTo.SDK.PrileNix
{
    /// <summary>
    /// Builds the RT60 workbook on top of SlmXlsxExport, using its helpers (AddSummaryRow,
    /// AddSectionHeadingRow, AdjustColumnWidths, LimitWorksheetNameLength) and its Record for all
    /// measurement data.
    /// </summary>
    public sealed class Rt60XlsxExport : SlmXlsxExport, IRt60XlsxExport
    {
        /// <summary>
        /// Selects which RT60 value columns appear and in what order; the constructor sets it to
        /// every column in SlmConstants.Rt60SumAll.
        /// </summary>
        private Rt60SumColumns_t _rt60SumColumns;


        public Rt60SumColumns_t Rt60SumColumns
        {
            get => _rt60SumColumns;
            set => _rt60SumColumns = value;
        }

        /// <summary>
        /// One descriptor per RT60 value column of the table most recently built:
        /// BuildRt60DataTable fills Id, the 1-based column and the thresholds, and the sheet
        /// writers fill RowFirst and RowLast before SetQualityFormat reads them.
        /// </summary>
        public IList<LDConditionalFormat> Rt60Format { get; set; }
        /// <summary>
        /// Worksheet column number of the exclude marker in the detail sheet. It equals
        /// Columns.Count right after that column is added (6), which matches the sheet column
        /// because the table is inserted starting at column 1.
        /// </summary>
        public int ExcludeCol {get; set; }
        /// <summary>
        /// Worksheet column number of the frequency label column: 1 after
        /// BuildSummaryEnsembleDataTable and 7 after BuildRt60DetailDataTable, so it holds
        /// whichever table was built last.
        /// </summary>
        public int FreqCol {get; set;}

        
        //------------------------------------------------------------------
        public Rt60XlsxExport(IDataStoreProvider dataStoreProvider, MarineMammalsProtection marineMammalsProtection, IPersistenceManager options, ISlmRecord record)
            : this("", dataStoreProvider, marineMammalsProtection, options, record)
        {
        }

        //------------------------------------------------------------------
        public Rt60XlsxExport(string name, IDataStoreProvider dataStoreProvider, MarineMammalsProtection marineMammalsProtection, IPersistenceManager options, ISlmRecord record)
            : base(name, dataStoreProvider, marineMammalsProtection, options, record)
        {
            // Default column layout: colCnt and colOrder both come from Rt60SumAll, so
            // BuildRt60DataTable and BuildRt60DataRecord, which loop to colCnt over colOrder, emit
            // every RT60 column.
            _rt60SumColumns = new Rt60SumColumns_t
            {
                sumType = 0,
                colCnt = SlmConstants.Rt60SumAll.Length,
                colOrder = SlmConstants.Rt60SumAll
            };
            // Starting with an empty list lets the sheet builders call Clear before their first
            // table without a null check.
            Rt60Format = new List<LDConditionalFormat>();
        }

        //------------------------------------------------------------------
        public override string CreateWorkbook(object saxLock = null)
        {
            // CreateEmptyWorkbook fills outFile through ref; the package is closed at once so the
            // file exists on disk before ClosedXML opens it by path.
            string outFile = string.Empty;
            using (SpreadsheetDocument package = CreateEmptyWorkbook(ref outFile))
            {
                package.Close();
            }

            // Runs before any sheet is built, so whatever it prepares is in place when the summary
            // sheet writes its under-range sections.
            InitUnderRangeArrays();


            // Sheets are added in the order below, which becomes the tab order of the saved
            // workbook.
            using (var wb = new XLWorkbook(outFile, XLEventTracking.Disabled))
            {
                // 0. Insert Summary
                CreateSummarySheet(wb);
                // The summary and session log sheets are always written, even when the record
                // holds no events or samples.
                CreateSessionLogSheet(wb);

                // 1. Insert detail event data
                if (Record.Events.Count > 0)
                {
                    // Each event becomes a block of band rows, so the sheet is skipped when there
                    // are no events rather than left with only a header.
                    CreateDetailSheet(wb);
                }

                // 2. Insert sample time data - summed ensemble average
                if (Record.GetRT60SampleCount() > 0)
                {
                    // One row per ensemble sample; with no samples the sheet would hold only
                    // headings.
                    CreateByTimeAverageSheet(wb);
                }

                // 3. Insert detailed time trace data (enough for ensemble average data);
                if (Record.Events.Count > 0)
                {
                    // Uses the same event list as the detail sheet, one block of time samples per
                    // event.
                    CreateDetailTimeSeriesSheet(wb);
                }

                // Both checks are needed because CreateRoomAcousticsSheet reads Record.Rooms
                // directly. The method returns an already completed task, so its sheet is finished
                // before SaveAs.
                if (Record.IsRoomAcousticsEnabled() && Record.Rooms != null)
                {
                    CreateRoomAcousticsSheet(wb);
                }

                // Save the workbook to disk
                wb.SaveAs(outFile);




                // Works on the file written by SaveAs, so it has to come after the save.
                if (IsLocalized)
                {
                    UpdateConditionalFormatting(outFile);
                }
            }

            // The path of the saved workbook, as chosen by CreateEmptyWorkbook.
            return outFile;
        }
        /// <summary>
        /// Merges runs of adjacent conditionalFormatting blocks that share the same cell reference
        /// into the first block of the run. Each later block's cellIs rules are cloned into it, and
        /// the later block is then removed together with any rules of other types. For example,
        /// blocks for B5:B9, B5:B9 and C5:C9 give a merged B5:B9 block plus the C5:C9 block. Only
        /// consecutive duplicates are merged, because each block is compared only with the
        /// reference seen just before it.
        /// </summary>
        private void ModifyShadingConditionalFormatting(string xlfile)
        {
            string prevRef = string.Empty;
            ConditionalFormatting conFmt = null;
            List<ConditionalFormatting> formattingToRemove = new List<ConditionalFormatting>();
            try
            {
                // Opened for editing (second argument true) so that the appended rules and
                // removals are written back when the document is disposed.
                using (var fs = SpreadsheetDocument.Open(xlfile, true))
                {
                    WorkbookPart wbPt = fs.WorkbookPart;
                    foreach (Sheet sheet in wbPt.Workbook.Sheets)
                    {
                        var wsPt = (WorksheetPart)(wbPt.GetPartById(sheet.Id));
                        var ws = wsPt.Worksheet;
                        // Per-sheet reset, so a block is never merged into one from a previous
                        // worksheet.
                        formattingToRemove.Clear();
                        conFmt = null;
                        prevRef = string.Empty;
                        // Blocks are only collected here and removed after the loop, because
                        // removing elements while Descendants is being enumerated would change the
                        // tree under the iterator.
                        foreach (ConditionalFormatting cf in ws.Descendants<ConditionalFormatting>())
                        {
                            string sqref = cf.SequenceOfReferences;
                            if (sqref != prevRef)
                            {
                                prevRef = sqref;
                                conFmt = cf;
                            }
                            else
                            {
                                var rules = cf.Descendants<ConditionalFormattingRule>().Where(x => (string)x.Type == "cellIs");
                                foreach (var rule in rules)
                                {
                                    // An OpenXml element can have only one parent, so each rule is
                                    // cloned into a detached copy before being appended to the
                                    // surviving block.
                                    ConditionalFormattingRule toAdd = new ConditionalFormattingRule();
                                    toAdd = (ConditionalFormattingRule)rule.Clone();
                                    conFmt.Append(toAdd);
                                }
                                formattingToRemove.Add(cf);
                            }
                        }
                        foreach (var d in formattingToRemove)
                        {
                            d.Remove();
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }


        //------------------------------------------------------------------
        //
        // RT60 Summary Sheet    
        //     
        //------------------------------------------------------------------
        public override void CreateSummarySheet(XLWorkbook wb)
        {
            // Add a XLWorksheet and give it a Index, name and color
            IXLWorksheet ws = wb.Worksheets.Add(LimitWorksheetNameLength(Properties.Resources.GIDS_summary));

            // Right justify this sheet.
            ws.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

            // Make first column bold and left justify it.
            ws.Column(1).Style.Font.Bold = true;
            // The first column carries the bold, left-aligned labels; values go in column 2
            // onward, right-aligned by the sheet default.
            ws.Column(1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

            // r is pre-incremented for the heading, so row 1 stays blank and the heading lands on
            // row 2.
            int r = 1;
            int c = 1;
            float sn = 0;
            string desc = string.Empty;
            string stringval = string.Empty;
            string values = string.Empty;
            int rt60HelpFirstRow = 0;


            //------------------------------------------------------------------
            desc = Properties.Resources.GIDS_summary;
            // Writes the section heading across columns 1 to the default last column; the ++r that
            // follows moves to the first data row (row 3).
            AddSectionHeadingRow(ws, ++r, 1, desc, SpartanConstants.SpreadsheetDefaultLastColumn);
            ++r;

            //------------------------------------------------------------------
            // Start on First row


            desc = Properties.Resources.GIDS_fileName;
            // The value cells from column 2 to the last default column are merged before the row
            // is written, so a long file name shows in full.
            stringval = Record.DataFileName;

            // Ensure that the filename has a very wide row to ensure that it is visible in the column without being truncated when there is a note.
            ws.Range(r, c + 1, r, SpartanConstants.SpreadsheetDefaultLastColumn).Merge().Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);

            AddSummaryRow(ws, r, c, desc, stringval);
            ++r;

            //------------------------------------------------------------------
            desc = Properties.Resources.GIDS_SERIAL_NUMBER;
            // The serial number is written as a number with the format "0000000", which pads it to
            // seven digits: 1234 shows as 0001234.
            sn = (float)Record.SerialNum;
            values = "0000000";
            AddSummaryRow(ws, r, c, desc, sn, null, null, values);
            ++r;

            //------------------------------------------------------------------
            desc = Properties.Resources.GIDS_MODEL;
            // Full model text from the record, written as a plain string row.
            stringval = Record.GetFullModelString();
            AddSummaryRow(ws, r, c, desc, stringval);
            ++r;

            //------------------------------------------------------------------
            desc = Properties.Resources.GIDS_FIRMWARE_VERSION;
            // Firmware version as a plain string row.
            stringval = Record.FwVersion;
            AddSummaryRow(ws, r, c, desc, stringval);
            ++r;

            //------------------------------------------------------------------
            desc = Properties.Resources.GIDS_USER;
            // The row number of the user line is stored on Record before the row is written, along
            // with the location, job description and note rows below.
            Record.UserRow = r;
            stringval = Record.User;
            // Merged like the file name row so free text is not cut off at the column border.
            ws.Range(r, c + 1, r, SpartanConstants.SpreadsheetDefaultLastColumn).Merge().Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
            AddSummaryRow(ws, r, c, desc, stringval);
            ++r;

            //------------------------------------------------------------------
            desc = Properties.Resources.GIDS_LOCATION;
            // Row stored on Record, then written in a merged value range like the user row.
            Record.LocationRow = r;
            // Location text taken from the record.
            stringval = Record.Location;
            ws.Range(r, c + 1, r, SpartanConstants.SpreadsheetDefaultLastColumn).Merge().Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
            AddSummaryRow(ws, r, c, desc, stringval);
            ++r;

            //------------------------------------------------------------------
            desc = Properties.Resources.GIDS_JOB_DESCRIPTION;
            // Row stored on Record for the job description line.
            Record.JobDescriptionRow = r;
            // Job description text taken from the record.
            stringval = Record.JobDescription;
            ws.Range(r, c + 1, r, SpartanConstants.SpreadsheetDefaultLastColumn).Merge().Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
            AddSummaryRow(ws, r, c, desc, stringval);
            ++r;

            //------------------------------------------------------------------
            desc = Properties.Resources.GIDS_NOTE;
            // The note row is centred vertically and its merged value range wraps text, so a
            // multi-line note grows the row instead of spilling over.
            Record.NoteRow = r;
            // Note text taken from the record.
            stringval = Record.GenInfoNote;
            ws.Range(r, c, r, SpartanConstants.SpreadsheetDefaultLastColumn).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Center).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
            ws.Range(r, c + 1, r, SpartanConstants.SpreadsheetDefaultLastColumn).Merge().Style.Alignment.WrapText = true;
            AddSummaryRow(ws, r, c, desc, stringval);
            ++r;

            // *****************************************************
            desc = Properties.Resources.GIDS_measurementDescription;
            // Overall title of the measurement, written as a plain string row.
            stringval = Record.OverallTitle;
            AddSummaryRow(ws, r, c, desc, stringval);
            ++r;

            // *****************************************************
            AddMeasurementTimeSection(ws, ref r, c);
            ++r;

            //---------------------------Pre/Post Calibration -------------------
            AddPrePostCalibrationSection(ws, ref r, c);

            // The RT60 sections and the help table at the end are gated by the same check, so
            // rt60HelpFirstRow stays 0 only when neither is written. InsertRt60SummarySections
            // also sets c to 0 through its out parameter.
            if (!Record.IsRoomAcousticsAvailable())
            {
                r = InsertRt60SummarySections(ws, r, out c, out desc, out stringval, out rt60HelpFirstRow);
            }

            // Measured OBA - underrange values
            c = 1;
            // c is reset to 1 because InsertRt60SummarySections leaves it at 0. A spectrum section
            // is written only when its purchased-option bit is set and the stored spectrum has a
            // non-zero bandwidth.
            if (((Record.PurOptions & (uint)PurchasedOption.FullOctave) > 0) && Record.FullOctaveSpectra.bandWidth > 0)
            {
                // Heading and rows for the full-octave under-range values.
                desc = Properties.Resources.GIDS_fullObaUnderRange;
                AddSectionHeadingRow(ws, ++r, 1, desc, SpartanConstants.SpreadsheetDefaultLastColumn);
                ++r;
                WriteUnderRangeSpectra(ws, ObaBandwidth.FullOctave, ref r, ref c);
                ++r;
            }

            // Measured OBA - underrange values
            if (((Record.PurOptions & (uint)PurchasedOption.ThirdOctave) > 0) && Record.ThirdOctaveSpectra.bandWidth > 0)
            {
                // Same layout as the full-octave section, for third-octave bands.
                desc = Properties.Resources.GIDS_thirdObaUnderRange;
                AddSectionHeadingRow(ws, ++r, 1, desc, SpartanConstants.SpreadsheetDefaultLastColumn);
                ++r;

                // WriteUnderRangeSpectra advances r and c by ref; c is reset to 1 again before the
                // calibration sections.
                WriteUnderRangeSpectra(ws, ObaBandwidth.ThirdOctave, ref r, ref c);
                ++r;
            }

            // Format underrange values
            ws.RangeUsed().AddConditionalFormat().WhenEqualOrLessThan(LDConstants.InvalidVal + 2e-05f).Font.SetFontColor(XLColor.LightGray);

            
            // Always have Calibration History on its own line down the left side.
            c = 1;
            // Each history section is written only when the record reports valid data for it, and
            // each returns the row after its last line.
            if (Record.IsValidCalHistoryAvailable())
            {
                // Calibration history rows start in the left column.
                r = AddCalHistorySection(ws, r, c);
                ++r;
            }

            // The check history follows the calibration history rows.
            if (Record.IsValidCalCheckHistoryAvailable())
            {
                // Calibration check history rows, written below the calibration history.
                r = AddCalCheckHistorySection(ws, r, c);
                ++r;
            }

            // The help table goes at rowHelpText in columns 4 to 7, beside the grade details
            // written earlier, so later rows are not pushed down.
            if (!Record.IsRoomAcousticsAvailable())
            {
                // Placed at the row recorded during the RT60 sections.
                r = AddRt60HelpTableToWorksheet(ws, rt60HelpFirstRow);
            }

            // Widths are set last, after every section has been written.
            AdjustColumnWidths(ws);

        }

        /// <summary>
        /// Writes the ensemble table and the grade, details, overall-settings, OBA and instrument
        /// sections, and returns the next free row. Through out parameters it hands back the row
        /// where the help table starts, sets c to 0 and leaves desc and units holding the last text
        /// written.
        /// </summary>
        private int InsertRt60SummarySections(IXLWorksheet ws, int r, out int c, out string desc, out string units, out int rowHelpText)
        {
            //------------------------------------------------------------------
            // Ensemble Average Section

            ws.Cell(++r, 1).SetValue(Properties.Resources.GIDS_ensemble);
            // Number of decays averaged into the ensemble, shown as an integer.
            ws.Cell(r, 2).SetValue(Record.GetRT60AverageCount());
            ws.Cell(r, 2).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F0);

            // BuildRt60DataTable only appends to Rt60Format, so it is emptied before the ensemble
            // table is built.
            Rt60Format.Clear();
            int fc, lr, lc;
            // FillOutEnsemble returns the first data row, so the next line continues from lr, the
            // last data row, instead.
            r = FillOutEnsemble(ws, r, out fc, out lr, out lc);

            r = lr + 1;
            //------------------------------------------------------------------
            // Grade
            int numPositions = 0;
            int decaysPerPosition = 0;
            // Passed by ref together with numPositions and decaysPerPosition so
            // GetRT60MeasurementGrade can report how the ensemble was made.
            Rt60GradeSetting rt60GradeSetting = (Rt60GradeSetting)0;

            // Grad is determined based upon how the ensemble average was constructed.
            Rt60MeasurementGrade actualGrade = Record.GetRT60MeasurementGrade(ref numPositions, ref decaysPerPosition, ref rt60GradeSetting);
            Rt60MeasurementGrade requestedGrade = Rt60MeasurementGrade.Unqualified;
            

            // lk indexes SlmConstants.IsoGrades. With the CENTER_OCTAVE setting the displayed
            // estimate is the Survey entry, whatever the computed grade.
            int lk = Record.GetRT60GradeIndex(actualGrade);
            if (Rt60GradeSetting.CENTER_OCTAVE == rt60GradeSetting)
            {
                lk = Record.GetRT60GradeIndex(Rt60MeasurementGrade.Survey);
            }

            desc = Properties.Resources.GIDS_rt60MeasurementGrade;
            AddSectionHeadingRow(ws, ++r, 1, desc, SpartanConstants.SpreadsheetDefaultLastColumn);

            ws.Cell(++r, 1).SetValue(Properties.Resources.GIDS_estimatedGrade);
            // Grade text taken from the IsoGrades entry at lk.
            string valueStr = SlmConstants.IsoGrades[lk].str;
            ws.Cell(r, 2).SetValue(valueStr);

            // Total overload count, shown as an integer under the grade.
            int overloadCount = Record.OverLoads.count;

            ws.Cell(++r, 1).SetValue($"   {Properties.Resources.GIDS_numOverloads}");
            ws.Cell(r, 2).SetValue(overloadCount);
            ws.Cell(r, 2).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F0);
            ++r;


            // Frequency range of Actual versus Requested.
            // Lo frequency of requested grade: SlmConstants.IsoGrades[lk].loThird
            // Hi frequency of requested grade: SlmConstants.IsoGrades[lk].hiThird
            Frequency minActualFrequency = Record.LoBand;
            // Actual band range from the record, turned to text with the Frequency overload of
            // GetRT60TriggerSourceAsString.
            Frequency maxActualFrequency = Record.HiBand;
            // Low band label for the actual range.
            string lf = Record.GetRT60TriggerSourceAsString(minActualFrequency);
            // High band label for the actual range.
            string hf = Record.GetRT60TriggerSourceAsString(maxActualFrequency);
            // The leading spaces indent the Actual and Required labels under their group heading.
            string useString = string.Format("   {0}", Properties.Resources.GIDS_actual);
            string requString = string.Format("   {0}", Properties.Resources.GIDS_required);

            desc = Properties.Resources.GIDS_DetailsUsedToCalculateGrade;
            AddSectionHeadingRow(ws, ++r, 1, desc, SpartanConstants.SpreadsheetDefaultLastColumn);

            // Collect Rt60 Help cell row to be the row after the following.
            rowHelpText = r + 1;

            // The label row that rowHelpText points at, so the help table header sits beside it.
            ws.Cell(++r, 1).SetValue(Properties.Resources.GIDS_frequencyRange);
            ws.Cell(++r, 1).SetValue(useString);
            ws.Cell(r, 2).SetValue($"{lf} - {hf}");

            // The required values come from the requested grade: the actual grade is kept unless
            // it is Unqualified or later in the enum. In that case the top precision grade for the
            // bandwidth is used: Precision12x3 for full octave, Precision36x1 otherwise. lk is
            // recomputed so the range, positions and decays below all read that one IsoGrades
            // entry.
            requestedGrade = actualGrade;
            if (Rt60Bandwidth.FullOctave == Record.Rt60Bandwidth)
            {
                if (actualGrade >= Rt60MeasurementGrade.Unqualified)
                {
                    requestedGrade = Rt60MeasurementGrade.Precision12x3;
                }

                // Index of the requested grade, used for the octave limits.
                lk = Record.GetRT60GradeIndex(requestedGrade);
                // Full-octave bandwidth uses the grade's octave band limits.
                minActualFrequency = SlmConstants.IsoGrades[lk].loOctave;
                maxActualFrequency = SlmConstants.IsoGrades[lk].hiOctave;
            }
            else
            {
                if (actualGrade >= Rt60MeasurementGrade.Unqualified)
                {
                    requestedGrade = Rt60MeasurementGrade.Precision36x1;
                }

                // Index of the requested grade, used for the third-octave limits.
                lk = Record.GetRT60GradeIndex(requestedGrade);
                // Any other bandwidth uses the grade's third-octave band limits.
                minActualFrequency = SlmConstants.IsoGrades[lk].loThird;
                maxActualFrequency = SlmConstants.IsoGrades[lk].hiThird;
            }

            // The same Frequency-to-text call as for the actual range, so both lines read alike.
            lf = Record.GetRT60TriggerSourceAsString(minActualFrequency);
            hf = Record.GetRT60TriggerSourceAsString(maxActualFrequency);
            ws.Cell(++r, 1).SetValue(requString);
            ws.Cell(r, 2).SetValue($"{lf} - {hf}");

            //------------------------------------------------------------------
            // Positions and decays used for grade
            ws.Cell(++r, 1).SetValue(Properties.Resources.GIDS_PositionsIncludedinEnsemble);
            ws.Cell(++r, 1).SetValue(useString);
            ws.Cell(r, 2).SetValue(numPositions);
            // Top row of the number-formatted grid that ends with the decays row below.
            int usingPositionsRow = r;
            int reqCol = 2;
            ws.Cell(++r, 1).SetValue(requString);
            // Required source–microphone positions for the requested grade.
            ws.Cell(r, 2).SetValue(SlmConstants.IsoGrades[lk].srcMicPos);            

            ws.Cell(++r, 1).SetValue(Properties.Resources.GIDS_decaysPerPosition);
            ws.Cell(++r, 1).SetValue(useString);
            ws.Cell(r, 2).SetValue(decaysPerPosition);

            ws.Cell(++r, 1).SetValue(requString);
            // Required decays per position for the requested grade.
            ws.Cell(r, 2).SetValue(SlmConstants.IsoGrades[lk].decays);
            ++r;

            ws.Cell(++r, 1).SetValue(Properties.Resources.GIDS_totalPositions);
            // Total positions from the record; it also bounds the position and decay grid below.
            uint totalPositions = Record.GetRT60Positions();
            ws.Cell(r, 2).SetValue(totalPositions);

            // Write position numbers
            ws.Cell(++r, 1).SetValue(Properties.Resources.GIDS_position);
            int decayFirstCol = 2;
            int col = decayFirstCol;

            int index;
            // One column per position starting at column 2, capped at MaxDecaysPerPosition: 5
            // positions give labels 1 to 5 in columns 2 to 6.
            for (index = 0; index < totalPositions && index < SlmConstants.MaxDecaysPerPosition; ++index)
            {
                ws.Cell(r, col).SetValue(index + 1);
                ++col;
            }

            // Write Decays row: 
            int gridLastRow = 0;
            int gridLastCol = 0;

            ws.Cell(++r, 1).SetValue(Properties.Resources.GIDS_decays);

            col = decayFirstCol;
            for (index = 0; index < totalPositions && index < SlmConstants.MaxDecaysPerPosition; ++index)
            {
                // Decay count for each position, in the same columns as the position labels above.
                ws.Cell(r, col).SetValue(Record.GetRT60DecaysPerPosition(index));
                col++;
            }


            // Format the positions and decays grid as numbers
            gridLastRow = r;
            gridLastCol = col; // that is already incremented
            // Integer format over the actual and required rows and the position/decay grid.
            ws.Range(usingPositionsRow, reqCol, gridLastRow, gridLastCol).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F0);
            ++r;

            units = "s";
            // Write Overload values

            ws.Cell(++r, 1).SetValue(Properties.Resources.GIDS_numObaOverloads);
            // Count of OBA overloads, shown as an integer.
            ws.Cell(r, 2).SetValue(Record.OverLoads.OBAcount);
            ws.Cell(r, 2).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F0);
            ++r;

            //------------------------------------------------------------------
            // Add Overall settings used
            desc = Properties.Resources.GIDS_overallSettings;
            AddSectionHeadingRow(ws, ++r, 1, desc, SpartanConstants.SpreadsheetDefaultLastColumn);

            ws.Cell(++r, 1).SetValue(Properties.Resources.GIDS_triggerMethod);
            // Trigger method as text from the record.
            ws.Cell(r, 2).SetValue(Record.GetRT60TriggerMethodAsString());

            ws.Cell(++r, 1).SetValue(Properties.Resources.GIDS_triggerSource);
            // Trigger source as text from the record.
            ws.Cell(r, 2).SetValue(Record.GetRT60TriggerSourceAsString());

            units = "dB";
            ws.Cell(++r, 1).SetValue(Properties.Resources.GIDS_triggerLevel);
            // Trigger level with two decimals, unit in the next column.
            ws.Cell(r, 2).SetValue(Record.Rt60TriggerLevel).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F2);
            ws.Cell(r, 3).SetValue(units);
            ws.Cell(r, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

            ws.Cell(++r, 1).SetValue(Properties.Resources.GIDS_noiseSource);
            // Noise source as text from the record.
            ws.Cell(r, 2).SetValue(Record.GetRT60NoiseSourceAsString());

            units = "ms";
            ws.Cell(++r, 1).SetValue(Properties.Resources.GIDS_samplePeriod);
            // Commas in the period text are replaced with dots and the cell type is then set to
            // Number, so a text such as "2,5" is stored as the number 2.5 and takes the F2 format.
            ws.Cell(r, 2).SetValue(Record.GetRT60SamplePeriodAsString(false).Replace(",", ".")).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F2);
            ws.Cell(r, 2).DataType = XLDataType.Number;
            ws.Cell(r, 3).SetValue(units);
            ws.Cell(r, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

            ws.Cell(++r, 1).SetValue(Properties.Resources.GIDS_decayCount);
            // Total decays recorded, shown as an integer.
            ws.Cell(r, 2).SetValue(Record.GetRT60TotalCount());
            ws.Cell(r, 2).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F0);

            ws.Cell(++r, 1).SetValue(Properties.Resources.GIDS_decaysUsedInEnsemble);
            // Decays averaged into the ensemble, the same value as the count at the top of the
            // section.
            ws.Cell(r, 2).SetValue(Record.GetRT60AverageCount());
            ws.Cell(r, 2).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F0);
            ++r;

            // See if OBA settings were used
            if (((Record.PurOptions & (uint)PurchasedOption.FullOctave) > 0) || ((Record.PurOptions & (uint)PurchasedOption.ThirdOctave) > 0))
            {
                ws.Cell(++r, 1).SetValue(Properties.Resources.GIDS_obaRange);
                // The range label is read from the full-octave spectrum even when only the
                // third-octave option is present: 0 means normal, any other value means low.
                string valLbl = (Record.FullOctaveSpectra.range == 0) ? Properties.Resources.GIDS_normal : Properties.Resources.GIDS_low;
                ws.Cell(r, 2).SetValue($"{valLbl}");

                ws.Cell(++r, 1).SetValue(Properties.Resources.GIDS_obaBandwidth);
                // Stays "none" for any bandwidth value not matched by the cases below.
                valLbl = Properties.Resources.GIDS_none;
                switch (Record.ObaBandWidth)
                {
                    case ObaBandwidth.FullOctave:
                        valLbl = Properties.Resources.GIDS_fullOctave;
                        break;

                    case ObaBandwidth.ThirdOctave:
                        valLbl = Properties.Resources.GIDS_thirdOctave;
                        break;
                    case ObaBandwidth.Both:
                        valLbl = Properties.Resources.GIDS_fullAndThirdOctave;
                        break;
                }

                ws.Cell(r, 2).SetValue($"{valLbl}");
            }

            // Add Summary Instrument Info.  For SLMs this is just Gain = OFF or ON.

            units = "dB";
            // The gain row appears only for the model checked by Is831. Any non-zero SlmGain is
            // shown as 20 dB, zero as 0 dB.
            if (Record.Is831())
            {
                ws.Cell(++r, 1).SetValue(Properties.Resources.GIDS_gain);

                int gainval = (Record.SlmGain == 0) ? 0 : 20;
                ws.Cell(r, 2).SetValue(gainval);
                ws.Cell(r, 2).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F0);

                ws.Cell(r, 3).SetValue(units);
                ws.Cell(r, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            }
            // Two blank rows separate the settings from the instrument ID section.
            ++r;
            ++r;

            // Writes the instrument IDs and returns the row after them.
            r = InsertInstrumentIDsSection(ws, r);

            ++r;

            // Out value only; the caller sets c back to 1 before using it.
            c = 0;

            return r;
        }

        /// <summary>
        /// Writes a fixed requirements table in columns 4 to 7, with grade names in the first row
        /// and labels in column 4, and returns the row of its last line. The last line's
        /// Engineering cell is merged with the Precision cell and wraps, so one two-line range text
        /// covers both. Its text uses "\r" between the lines.
        /// </summary>
        private static int AddRt60HelpTableToWorksheet(IXLWorksheet ws, int rowHelpText)
        {
            #region Add Rt60 Help Table
            // Table of the requirements for each measurement grade

            int currentRow = rowHelpText;
            // Header row of grade names: Survey in column 5, Engineering in 6, Precision in 7.
            ws.Cell(currentRow, 5).SetValue(Properties.Resources.GIDS_Survey).Style.Font.Bold = true;
            ws.Cell(currentRow, 6).SetValue(Properties.Resources.GIDS_Engineering).Style.Font.Bold = true;
            ws.Cell(currentRow, 7).SetValue(Properties.Resources.GIDS_Precision).Style.Font.Bold = true;
            ++currentRow;


            // Source–microphone combination counts for each grade.
            ws.Cell(currentRow, 4).SetValue(Properties.Resources.GIDS_SourceMicCombo);
            ws.Cell(currentRow, 5).SetValue("2");
            ws.Cell(currentRow, 6).SetValue("6");
            ws.Cell(currentRow, 7).SetValue("12");
            ++currentRow;

            // Minimum source positions for each grade.
            ws.Cell(currentRow, 4).SetValue(Properties.Resources.GIDS_SourcePositions);
            ws.Cell(currentRow, 5).SetValue("≥1");
            ws.Cell(currentRow, 6).SetValue("≥2");
            ws.Cell(currentRow, 7).SetValue("≥3");
            ++currentRow;

            // Minimum microphone positions for each grade.
            ws.Cell(currentRow, 4).SetValue(Properties.Resources.GIDS_MicPositions);
            ws.Cell(currentRow, 5).SetValue("≥2");
            ws.Cell(currentRow, 6).SetValue("≥2");
            ws.Cell(currentRow, 7).SetValue("≥3");
            ++currentRow;

            // Decays per position for each grade.
            ws.Cell(currentRow, 4).SetValue(Properties.Resources.GIDS_decaysPerPosition);
            ws.Cell(currentRow, 5).SetValue("1");
            ws.Cell(currentRow, 6).SetValue("2");
            ws.Cell(currentRow, 7).SetValue("3");
            ++currentRow;

            // Trigger method allowed for each grade.
            ws.Cell(currentRow, 4).SetValue(Properties.Resources.GIDS_triggerMethod);
            ws.Cell(currentRow, 5).SetValue(Properties.Resources.GIDS_Both);
            ws.Cell(currentRow, 6).SetValue(Properties.Resources.GIDS_InterruptedMethod);
            ws.Cell(currentRow, 7).SetValue(Properties.Resources.GIDS_InterruptedMethod);
            ++currentRow;

            // Band types allowed for each grade.
            ws.Cell(currentRow, 4).SetValue(Properties.Resources.GIDS_Octave);
            ws.Cell(currentRow, 5).SetValue("1/1");
            ws.Cell(currentRow, 6).SetValue("1/1 or 1/3");
            ws.Cell(currentRow, 7).SetValue("1/1 or 1/3");
            ++currentRow;

            // Frequency range row; currentRow is not advanced after it, so the ranges below end on
            // this row.
            ws.Cell(currentRow, 4).SetValue(Properties.Resources.GIDS_frequencyRange);
            ws.Cell(currentRow, 5).SetValue("250 Hz - 2 kHz");
            ws.Cell(currentRow, 6).SetValue("125 Hz - 4 kHz (1/1)\r100 Hz - 5 kHz (1 / 3)");

            // Align the table
            ws.Range(rowHelpText, 5, currentRow, 7).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
            // Vertical centring covers the label column too; horizontal centring above covers only
            // the grade columns.
            ws.Range(rowHelpText, 4, currentRow, 7).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Center);

            // Merging columns 6 and 7 on the last row lets the two-line range text wrap across
            // both grade columns.
            ws.Range(currentRow, 6, currentRow, 7).Merge().Style.Alignment.WrapText = true;

            // Thin inner borders and a thick outer border frame the whole table, column 4 to 7.
            ws.Range(rowHelpText, 4, currentRow, 7).Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            ws.Range(rowHelpText, 4, currentRow, 7).Style.Border.SetInsideBorderColor(XLColor.DarkCoral);
            ws.Range(rowHelpText, 4, currentRow, 7).Style.Border.SetOutsideBorder(XLBorderStyleValues.Thick);
            ws.Range(rowHelpText, 4, currentRow, 7).Style.Border.SetOutsideBorderColor(XLColor.DarkCoral);
            #endregion Add Rt60 Help Table
            // Last row written, which the caller receives as its new r.
            return currentRow;
        }

        // Comes in with row position entry for first ensemble row
        // Aligns and formats according to freq on column 1, with fmtColors for the columns after
        // returns the row of the first ensemble data row.
        public int FillOutEnsemble(IXLWorksheet ws, int r, out int fc, out int lr, out int lc)
        {
            // Holds the single header row written before the data rows.
            List<string[]> headerRows = new List<string[]>();
            IXLRange range = null;

            // Two text rows
            DataTable memDatatable = BuildSummaryEnsembleDataTable();

            // Called with shouldMod false, so rows come from the ensemble T2 and not from the
            // first position.
            BuildSummaryEnsembleDataRecords(memDatatable);   

            // Header row in boldface/center
            headerRows.Add(memDatatable.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToArray());
            ws.Cell(++r, 1).InsertData(headerRows);

            ws.Row(r).Style.Font.Bold = true;
            ws.Row(r).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            // Load ensemble data.
            range = ws.Cell(++r, 1).InsertData(memDatatable);
            // fr is the first data row; it becomes RowFirst of every format descriptor below.
            int fr = r;

            // Right align the frequency column
            fc = 2;
            // lr and lc are the last row and column of the inserted data. Only lr is used by the
            // summary caller; fc and lc are overwritten in the loop with the last descriptor's
            // columns.
            lr = range.LastRow().RowNumber();
            lc = range.LastColumn().ColumnNumber();
            ws.Range(fr, 1, lr, 1).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Right);
            // Columns 2 to 4 get two decimals by default; the loop below then sets the format of
            // each RT60 column again.
            ws.Range(fr, 2, lr, 4).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F2);

            // The Rt60Format list contains the format type of each column.
            foreach (var cf in Rt60Format)
            {
                fc = cf.ColFirst;
                lc = cf.ColLast;
                cf.RowFirst = fr;
                cf.RowLast = lr;

                range = ws.Range(fr, fc, lr, lc);

                // The descriptor Id holds the Rt60RecType that BuildRt60DataTable stored for the
                // column.
                Rt60RecType wbFmt = (Rt60RecType)cf.Id;
                switch (wbFmt)
                {
                    case Rt60RecType.BkT20:
                    case Rt60RecType.BkT30:
                        {
                            SetQualityFormat(ws, cf);
                            range.Cells().Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                            range.Cells().Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F2);
                        }
                        break;
                    case Rt60RecType.SdT30:
                    case Rt60RecType.BtT20:
                    case Rt60RecType.CoT30:
                    case Rt60RecType.CoT20:
                    case Rt60RecType.CuT20:
                    case Rt60RecType.SdT20:
                    case Rt60RecType.CuT30:
                    case Rt60RecType.BtT30:
                        {
                            SetQualityFormat(ws, cf);
                            range.Cells().Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                            range.Cells().Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F1);
                        }
                        break;
                    case Rt60RecType.T30:
                    case Rt60RecType.T20:
                        {
                            range.Cells().Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                            range.Cells().Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F0);
                        }
                        break;
                }
            }

            return r;
        }

        //------------------------------------------------------------------
        //
        // RT60 Detail Sheet    
        //
        //------------------------------------------------------------------
        public void CreateDetailSheet(XLWorkbook wb)
        {
            // Columns are decay number, date, time, overload, position, exclude, frequency, then
            // the RT60 values; a decay spans one row per band.
            IXLWorksheet ws = wb.Worksheets.Add(LimitWorksheetNameLength(Properties.Resources.GIDS_rt60Detail));
            ws.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

            // Sheet-wide rule: cells at or below the InvalidVal sentinel plus a small margin turn
            // light gray and show one decimal; BuildRt60DataRecord writes that sentinel for values
            // that could not be calculated.
            ws.AddConditionalFormat().WhenEqualOrLessThan(LDConstants.InvalidVal + 2e-05f).Font.SetFontColor(XLColor.LightGray).NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F1);

            int r = 0;
            // Cleared so the descriptors left over from the ensemble table are not applied to this
            // sheet.
            Rt60Format.Clear();

            // Two text rows
            List<string[]> textrows = new List<string[]>();
            DataTable memDatatable = BuildRt60DetailDataTable();

            // Fills one row per event and band, as built by BuildRt60DetailDataRecords.
            BuildRt60DetailDataRecords(memDatatable);

            // Header row in boldface/center
            textrows.Add(memDatatable.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToArray());
            // Header row written on its own, as in FillOutEnsemble.
            ws.Cell(++r, 1).InsertData(textrows);

            ws.Row(r).Style.Font.Bold = true;
            ws.Row(r).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            IXLRange range = ws.Cell(++r, 1).InsertData(memDatatable);
            // fr is the first data row for every column range below.
            int fr = r;
            int fc = 2;
            int lr = range.LastRow().RowNumber();
            int lc = range.LastColumn().ColumnNumber();
            // Column ranges here are fixed positions of the table built by
            // BuildRt60DetailDataTable.
            ws.Range(fr, 1, lr, 1).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F0); // Decay cont number
            ws.Range(fr, 5, lr, 5).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F0); // Position number
            ws.Range(fr, 8, lr, 10).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F2); // Trigger, Start, Stop


            // Same per-column quality format and number format as FillOutEnsemble, applied to this
            // sheet's rows.
            foreach (var cf in Rt60Format)
            {
                fc = cf.ColFirst;
                lc = cf.ColLast;
                cf.RowFirst = fr;
                cf.RowLast = lr;

                range = ws.Range(fr, fc, lr, lc);

                // Id holds the Rt60RecType of the column.
                Rt60RecType rt60 = (Rt60RecType)cf.Id;
                switch (rt60)
                {
                    case Rt60RecType.BkT20:
                    case Rt60RecType.BkT30:
                        {
                            SetQualityFormat(ws, cf);
                            range.Cells().Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                            range.Cells().Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F2);
                        }
                        break;
                    case Rt60RecType.SdT30:
                    case Rt60RecType.BtT20:
                    case Rt60RecType.CoT30:
                    case Rt60RecType.CoT20:
                    case Rt60RecType.CuT20:
                    case Rt60RecType.SdT20:
                    case Rt60RecType.CuT30:
                    case Rt60RecType.BtT30:
                        {
                            SetQualityFormat(ws, cf);
                            range.Cells().Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                            range.Cells().Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F1);
                        }
                        break;
                    case Rt60RecType.T30:
                    case Rt60RecType.T20:
                        {
                            range.Cells().Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                            range.Cells().Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F0);

                            // In the integer-formatted duration columns, cells holding the
                            // sentinel are also greyed directly and shown with one decimal, in
                            // addition to the sheet-wide rule. A table with no band rows leaves
                            // only a blank row here, which holds no value to grey.
                            foreach (var cell in range.CellsUsed(cell => cell.TryGetValue(out float v) && v <= LDConstants.InvalidVal + 2e-05f))
                                cell.Style.Font.SetFontColor(XLColor.DarkGray).NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F1);
                        }
                        break;
                }
            }
            // Add formatting last so the text is seen
            range = ws.Range(fr, ExcludeCol, lr, ExcludeCol);
            range.Style.Font.Bold = true;
            range = ws.Range(fr, FreqCol, lr, FreqCol);

            ws.Column(1).Style.Font.Bold = true;
            ws.Column(1).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F0); // Event Number

            // The date and time columns hold the same DateTime value, so they differ only in the
            // display format applied here.
            ws.Column(2).Style.DateFormat.Format = this.PreferredDateFormat;
            ws.Column(3).Style.DateFormat.Format = this.PreferredTimeFormat;

            // Position numbers are bold integers, like the decay number in column 1.
            ws.Column(5).Style.Font.Bold = true;
            ws.Column(5).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F0); // position number
            // Columns are sized to their content once all formats are set.
            ws.Columns().AdjustToContents();
        }

        // ------------------------------------------------------------------------
        // RT60 Time Series -- Row oriented
        // ------------------------------------------------------------------------
        public void CreateByTimeAverageSheet(XLWorkbook wb)
        {
            // Columns are a time value followed by one column per selected band; there is one row
            // per ensemble sample.
            string name = Properties.Resources.GIDS_ensembleRt60TimeSeries;
            IXLWorksheet ws = wb.Worksheets.Add(LimitWorksheetNameLength(name));
            ws.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            // Sheet default of two decimals for sample values; the time column shows three.
            ws.Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F2);
            ws.Column(1).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F3);

            // Greys values at or below the InvalidVal sentinel plus a small margin.
            ws.AddConditionalFormat().WhenEqualOrLessThan(LDConstants.InvalidVal + 2e-05f).Font.SetFontColor(XLColor.LightGray);

            int r = 0;
            // Cleared for consistency; these time-series tables add no format descriptors.
            Rt60Format.Clear();

            // Two text rows
            List<string[]> textrows = new List<string[]>();
            DataTable memDataTable = BuildByTimeAverageDataTable();

            // One row per ensemble sample, as built by BuildByTimeAverageDataRecords.
            BuildByTimeAverageDataRecords(memDataTable);

            textrows.Add(memDataTable.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToArray());
            // Header row written separately, then the data from the next row.
            ws.Cell(++r, 1).InsertData(textrows);

            ws.Row(r).Style.Font.Bold = true;
            ws.Row(r).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            // Data rows start right below the header row.
            ws.Cell(++r, 1).InsertData(memDataTable);

            // Widths adjusted after the data is in.
            AdjustColumnWidths(ws);
        }

        // ------------------------------------------------------------------------
        // RT60 Time Series Detail Sheet
        // ------------------------------------------------------------------------
        public void CreateDetailTimeSeriesSheet(XLWorkbook wb)
        {
            // Columns are a decay label, a sample number, a time value and one column per selected
            // band; each event contributes a block of rows.
            IXLWorksheet ws = wb.Worksheets.Add(LimitWorksheetNameLength(Properties.Resources.GIDS_rt60DetailTimeSeries));

            ws.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            ws.Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F2);

            ws.Row(1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center; // headings
            ws.Column(1).Style.Font.Bold = true;
            ws.Column(1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            ws.Column(2).Style.Font.Bold = true;
            ws.Column(2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            // The sample number column is integer, the time column three decimals, and the band
            // values use the sheet default of two.
            ws.Column(2).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F0);
            ws.Column(3).Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F3);

            // Greys values at or below the InvalidVal sentinel plus a small margin.
            ws.AddConditionalFormat().WhenEqualOrLessThan(LDConstants.InvalidVal + 2e-05f).Font.SetFontColor(XLColor.LightGray);

            int r = 0;
            // Cleared as in the other sheets; no descriptors are added here.
            Rt60Format.Clear();

            // Two text rows
            List<string[]> textrows = new List<string[]>();
            DataTable memDataTable = BuildRt60DetailTimeSeriesDataTable();

            // Rows for every event in order, one per stored sample.
            BuildRt60DetailTimeSeriesDataRecords(memDataTable);

            textrows.Add(memDataTable.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToArray());
            // Header row first, then the data rows.
            ws.Cell(++r, 1).InsertData(textrows);

            ws.Row(r).Style.Font.Bold = true;
            ws.Row(r).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            // Data rows follow directly.
            ws.Cell(++r, 1).InsertData(memDataTable);

            // Widths adjusted after the data is in.
            AdjustColumnWidths(ws);
        }

        //------------------------------------------------------------------
        // Build DataTable Protoype for RT60 Summary
        //------------------------------------------------------------------
        public DataTable BuildSummaryEnsembleDataTable()
        {
            // The frequency label column comes first and is text; the RT60 value columns follow.
            DataTable memDataTable= new DataTable();

            // Add as many columns as desired
            string value1 = ((SlmRecord)Record).GetRT60ColumnName(Rt60RecType.NONE, true, false);
            // The label comes from GetRT60ColumnName with Rt60RecType.NONE, the same call used for
            // the frequency column of the detail table.
            memDataTable.Columns.Add(value1, typeof(string));

            // After one column FreqCol is 1, the sheet column of the frequency labels.
            FreqCol = memDataTable.Columns.Count;

            // Appends the RT60 value columns and their format descriptors.
            BuildRt60DataTable(memDataTable);
            return memDataTable;
        }

        //------------------------------------------------------------------
        // Build DataTable Protoype for RT60 Detail
        //------------------------------------------------------------------
        private DataTable BuildRt60DetailDataTable()
        {
            // The first six columns are fixed, and the row builder fills them by position in this
            // order: decay number, date, time, overload, position, exclude.
            DataTable memDataTable = new DataTable();

            // Add as many columns as desired
            String value1 = Properties.Resources.GIDS_decayNum;
            // Decay number, typed int.
            memDataTable.Columns.Add(value1, typeof(int));

            value1 = Properties.Resources.GIDS_date;
            // Date and time are both DateTime columns and get the same value per row.
            memDataTable.Columns.Add(value1, typeof(DateTime));

            value1 = Properties.Resources.GIDS_time;
            memDataTable.Columns.Add(value1, typeof(DateTime));

            value1 = Properties.Resources.GIDS_overload;
            // Overload yes/no text.
            memDataTable.Columns.Add(value1, typeof(string));

            value1 = Properties.Resources.GIDS_position;
            // Position number, typed int.
            memDataTable.Columns.Add(value1, typeof(int));

            value1 = Properties.Resources.GIDS_exclude;
            memDataTable.Columns.Add(value1, typeof(string));

            // ExcludeCol is 6 here, the count just after the exclude column is added.
            ExcludeCol = memDataTable.Columns.Count;

            // The frequency label column, named like the one in the summary table.
            value1 = ((SlmRecord)Record).GetRT60ColumnName(Rt60RecType.NONE, true, false);
            memDataTable.Columns.Add(value1, typeof(string));

            // FreqCol is 7, the frequency column that follows the exclude column.
            FreqCol = memDataTable.Columns.Count;

            // Appends the RT60 value columns and their format descriptors.
            BuildRt60DataTable(memDataTable);
            return memDataTable;
        }

        //------------------------------------------------------------------
        // Build columns according to Rt60SumColumns
        private void BuildRt60DataTable(DataTable dt)
        {
            // Adds one float column per non-NONE entry of colOrder, in order, with a matching
            // descriptor in Rt60Format. BuildRt60DataRecord walks the same list in the same way,
            // so each value lands in its own column. ColFirst and ColLast are the column count
            // just after adding: in the summary table, which already has one column, the first
            // RT60 column gets 2.
            LDConditionalFormat fc = null;
            Rt60RecType recId = Rt60RecType.NONE;
            string val = "";
            for (int i = 0; i < Rt60SumColumns.colCnt; ++i)
            {
                recId = Rt60SumColumns.colOrder[i].id;
                if (Rt60RecType.NONE != recId)
                {
                    // Column names must be distinct, because DataTable.Columns.Add throws on a
                    // duplicate name.
                    val = ((SlmRecord)Record).GetRT60ColumnName(recId, true, true);
                    dt.Columns.Add(val, typeof(float));
                    // Id keeps the record type, so the sheet writer can pick borders, number
                    // format and quality rules per column.
                    fc = new LDConditionalFormat { Id= (int)recId, ColFirst= dt.Columns.Count, ColLast = dt.Columns.Count };
                    switch (recId)
                    {
                        // T20/T30 columns have only a number format and no thresholds.
                        case Rt60RecType.T20:
                        case Rt60RecType.T30:
                            fc.fmtId = FormatType.F0;
                            break;
                        case Rt60RecType.BtT30:
                        // Bt columns have a single lower limit.
                        case Rt60RecType.BtT20:
                            fc.ValOne = SlmConstants.BtLowLimit;
                            fc.fmtId = FormatType.F1;
                            break;
                        // The Bk columns use separate lower limits for T20 and T30.
                        case Rt60RecType.BkT20:
                            fc.ValOne = SlmConstants.T20BkLowLimitdB;
                            fc.fmtId = FormatType.F2;
                            break;
                        case Rt60RecType.BkT30:
                            fc.ValOne = SlmConstants.T30BkLowLimitdB;
                            fc.fmtId = FormatType.F2;
                            break;
                        // The Co limits are taken as is, while the Cu/Sd limits below are
                        // multiplied by 100. This puts them on the same scale as values that
                        // BuildRt60DataRecord multiplies by 100 when the column's format is
                        // Percent.
                        case Rt60RecType.CoT20:
                        case Rt60RecType.CoT30:
                            fc.ValOne = SlmConstants.Permil05; 
                            fc.ValTwo = SlmConstants.Permil10;
                            fc.fmtId = FormatType.F1;
                            break;
                        case Rt60RecType.CuT20:
                        case Rt60RecType.SdT20:
                        case Rt60RecType.CuT30:
                        case Rt60RecType.SdT30:
                            // Cu and Sd limits on the percent scale.
                            fc.ValOne = SlmConstants.Percent05 * 100f;
                            fc.ValTwo = SlmConstants.Percent10 * 100f;
                            fc.fmtId = FormatType.F1;
                            break;
                    }
                    // The descriptor is added for every non-NONE column, including T20/T30 with no
                    // limits.
                    Rt60Format.Add(fc);
                }
            }
        }

        //------------------------------------------------------------------
        // Build row data for RT60 Summary
        //------------------------------------------------------------------
        public void BuildSummaryEnsembleDataRecords(DataTable dt, bool shouldMod = false)
        {
            // One row per bin within the band range: a frequency label, then the RT60 values from
            // Rt60SumColumns. With no full- or third-octave bandwidth, arraySize is 0 and no rows
            // are added.
            Frequency hzVal = Frequency.Freq_1000;
            // LoBand and HiBand are shifted by the value of Freq_1000 so they compare against the
            // bin-derived Frequency values computed in the loop.
            Frequency lc = (Frequency)((int)Record.LoBand - (int)Frequency.Freq_1000);
            Frequency hc = (Frequency)((int)Record.HiBand - (int)Frequency.Freq_1000);

            Rt60Bandwidth bw = Record.GetRT60Bandwidth();
            // Bin count from the bandwidth: third-octave bins, full-octave bins, or 0 for any
            // other bandwidth.
            int arraySize = ((bw == Rt60Bandwidth.ThirdOctave) ? LDConstants.ThirdOctaveBins : ((bw == Rt60Bandwidth.FullOctave) ? LDConstants.FullOctaveBins : 0));
            int startAt = 0;
            int incrBy = 0;

            // Copy ensemble to selected output buffer remembering to ignore bins we aren't interested in
            MeasureRt60 rt60_t2;
            // With shouldMod and stored positions, rows come from the first position's data
            // instead of the ensemble T2.
            if (shouldMod && Record.P1.Rx.Positions != null)
            {
                rt60_t2 = Record.P1.Rx.Positions[0];
            }
            else
            {
                rt60_t2 = Record.P1.Rx.T2;
            }

            // Full-octave bins map to every third value starting at 1, so index 0, 1, 2 give 1, 4,
            // 7. Third-octave bins map one to one.
            startAt = (arraySize == LDConstants.FullOctaveBins) ? 1 : 0;
            incrBy = (arraySize == LDConstants.FullOctaveBins) ? 3 : 1;
            for (int index = 0; index < arraySize; ++index)
            {
                // Only hzVal is range-checked; the data calls below still take the raw bin index.
                hzVal = (Frequency)((index * incrBy) + startAt);
                if (hzVal >= lc && hzVal <= hc)
                {
                    // First column is the frequency label
                    int col = 0;
                    var row = dt.NewRow();

                    // Column 0 gets the frequency label text, and BuildRt60DataRecord fills the
                    // rest from col 1.
                    row[col++] = Record.GetRT60DataAsString(rt60_t2, Rt60RecType.NONE, index, Record.Rt60TriggerMethod);
                    BuildRt60DataRecord(rt60_t2, index, row, ref col);

                    dt.Rows.Add(row);
                }
            }
        }


        //------------------------------------------------------------------
        // Build row data for RT60 Detail
        //------------------------------------------------------------------
        private void BuildRt60DetailDataRecords(DataTable dt)
        {
            // Writes one row per event and in-range band. The first row of each event carries the
            // decay number, date, time, overload flag and position; later rows of that event leave
            // those five cells empty. Every row gets the exclude marker, a frequency label and the
            // RT60 values. Null events are skipped but still use up a number, because the decay
            // number is the list index plus one: events [e0, null, e2] give decays 1 and 3.
            Frequency hzVal = Frequency.Freq_1000;
            Frequency lc = (Frequency)((int)Record.LoBand - (int)Frequency.Freq_1000);
            Frequency hc = (Frequency)((int)Record.HiBand - (int)Frequency.Freq_1000);

            Rt60Bandwidth bw = Record.GetRT60Bandwidth();
            // Same bandwidth-to-bin-count choice as the ensemble rows.
            int arraySize = ((bw == Rt60Bandwidth.ThirdOctave) ? LDConstants.ThirdOctaveBins : ((bw == Rt60Bandwidth.FullOctave) ? LDConstants.FullOctaveBins : 0));

            // Same bin-to-Frequency mapping as the ensemble rows, so both sheets list the same
            // bands.
            int startAt = (arraySize == LDConstants.FullOctaveBins) ? 1 : 0;
            int incrBy = (arraySize == LDConstants.FullOctaveBins) ? 3 : 1;

            // Copy ensemble to selected output buffer remembering to ignore bins we aren't interested in
            for (int rccnt = 0; rccnt < Record.Events.Count; ++rccnt)
            {
                EventInfo ei = Record.Events[rccnt];
                if (ei != null)
                {
                    // The event start time is stored in seconds from LDConstants.Epoch.
                    DateTime dt2 = LDConstants.Epoch.AddSeconds(ei.StartTime);
                    bool firstEventRow = true;
                    int evenCnt = 0;
                    DateTime d1 = DateTime.Now;
                    DateTime t1 = DateTime.Now;
                    string ovl = string.Empty;
                    int posNum = 0;
                    string excludeMarker = string.Empty;

                    for (int index = 0; index < arraySize; ++index)
                    {
                        hzVal = (Frequency)((index * incrBy) + startAt);
                        if (hzVal >= lc && hzVal <= hc)
                        {
                            if (firstEventRow)
                            {
                                // Decay number is 1-based: the first event in the list is decay 1.
                                evenCnt = rccnt + 1;
                                d1 = dt2;
                                t1 = dt2;
                                // Overload shows the localized yes or no text.
                                ovl = ei.ObaOverLoad ? Properties.Resources.GIDS_YES : Properties.Resources.GIDS_NO;
                                posNum = ei.T2.Position;
                            }
                            // "X" marks every row of an event that was left out of the average;
                            // included events leave the cell empty.
                            excludeMarker = ei.T2.IncludeInAvg ? string.Empty : "X";

                            // First column is the decay number, 1-based for output purposes
                            int col = 0;
                            var row = dt.NewRow();
                            if (firstEventRow)
                            {
                                row[col++] = evenCnt;
                                row[col++] = d1; // date
                                row[col++] = t1; // time
                                row[col++] = ovl; // overload
                                row[col++] = posNum; // position
                                firstEventRow = false;
                            }
                            else
                            {
                                // The five event cells stay unset, so these rows show blanks under
                                // the event's first row.
                                col++; // skip evenCnt
                                col++; // skip date
                                col++; // skip time
                                col++; // skip overload
                                col++; // skip position
                            }
                            row[col++] = excludeMarker;
                            // The frequency label is the NONE value formatted with one decimal and
                            // stored as text.
                            row[col++] = $"{Record.GetRT60Data(ei.T2, Rt60RecType.NONE, index, Record.Rt60TriggerMethod):F1}";
                            
                            // Appends the RT60 values from col onward, in colOrder order.
                            BuildRt60DataRecord(ei.T2, index, row, ref col);
                            dt.Rows.Add(row);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Shortcut that reads from the record's ensemble T2.
        /// </summary>
        private void BuildRt60DataRecord(int bin, DataRow row, ref int col)
        {
            BuildRt60DataRecord(Record.P1.Rx.T2, bin, row, ref col);
        }

        /// <summary>
        /// Appends one value per non-NONE entry of Rt60SumColumns.colOrder, starting at col and
        /// advancing it, so the order must match BuildRt60DataTable. Values are scaled to the
        /// column's display unit, and values that cannot be shown are replaced by
        /// LDConstants.InvalidVal, which the sheets' grey rules pick up.
        /// </summary>
        private void BuildRt60DataRecord(MeasureRt60 t2, int bin, DataRow row, ref int col)
        {
            // Copy ensemble to selected output buffer remembering to ignore bins we aren't interested in
            for (int i = 0; i < Rt60SumColumns.colCnt; ++i)
            {
                Rt60RecType recId = Rt60SumColumns.colOrder[i].id;
                if (Rt60RecType.NONE != recId)
                {
                    // Value for this record type and bin, read with the record's trigger method.
                    float val = Record.GetRT60Data(t2, recId, bin, Record.Rt60TriggerMethod);
                    Rt60ColInfo_t colInfo = SlmConstants.GetRt60ColumnInfo(recId);

                    // Replace values that can't be calculated
                    switch (recId)
                    {
                        case Rt60RecType.T20:
                        case Rt60RecType.T30:
                            // With a millisecond format, seconds are scaled: 0.85 becomes 850.
                            // Zero and anything below the sentinel both become InvalidVal.
                            if (colInfo.fmtId == FormatType.Fms)
                            {
                                val *= 1000.0f;
                            }
                            if (val < LDConstants.InvalidVal || val == 0)
                            {
                                val = LDConstants.InvalidVal;
                            }
                            break;
                        case Rt60RecType.BtT30:
                        case Rt60RecType.BtT20:
                            // Bt values treat zero as not calculated, like T20/T30.
                            if (val < LDConstants.InvalidVal || val == 0)
                            {
                                val = LDConstants.InvalidVal;
                            }
                            break;
                        case Rt60RecType.BkT20:
                        case Rt60RecType.BkT30:
                            // Bk values keep zero; only values below the sentinel are replaced.
                            if (val < LDConstants.InvalidVal)
                            {
                                val = LDConstants.InvalidVal;
                            }
                            break;
                        case Rt60RecType.CoT20:
                        case Rt60RecType.CoT30:
                            // With a permil format the value is multiplied by 1000 before the
                            // sentinel check.
                            if (colInfo.fmtId == FormatType.Permil)
                            {
                                val *= 1000.0f;
                            }
                            if (val < LDConstants.InvalidVal)
                            {
                                val = LDConstants.InvalidVal;
                            }
                            break;
                        case Rt60RecType.CuT20:
                        case Rt60RecType.SdT20:
                        case Rt60RecType.CuT30:
                        case Rt60RecType.SdT30:
                            // With a percent format the value is multiplied by 100, to match the
                            // limits in BuildRt60DataTable: 0.04 becomes 4.
                            if (colInfo.fmtId == FormatType.Percent)
                            {
                                val *= 100f;
                            }
                            if (val < LDConstants.InvalidVal)
                            {
                                val = LDConstants.InvalidVal;
                            }
                            break;
                    }

                    // Boxed as float into the next column of the row.
                    row[col++] = val;
                }
            }
        }

        /// <summary>
        /// Adds background-fill rules over the descriptor's cell range, using ValOne as the low
        /// limit and ValTwo as the high limit; RowFirst and RowLast must already be set. Bk and Bt
        /// cells are pink below the limit, yellow at it and green above. Co and Sd are pink outside
        /// 0 to high, yellow from low to high and green from 0 to low. Cu swaps yellow and green
        /// and uses minus low as the lower bound. With limits 5 and 10, a Cu value of −7 lies
        /// outside −5 to 10 and matches only the pink rule.
        /// </summary>
        public void SetQualityFormat(IXLWorksheet ws, LDConditionalFormat cf)
        {
            IXLRange range = ws.Range(cf.RowFirst, cf.ColFirst, cf.RowLast, cf.ColLast);
            Rt60RecType wbFmt = (Rt60RecType)cf.Id;
            
            float lowFail = 0;
            float lowLimit = cf.ValOne;
            float highLimit = cf.ValTwo;
            // Mirrored lower bound, used only by the Cu rules, which allow negative values.
            float negLowLimit = cf.ValOne * -1;

            XLColor bgColor_wbFmt1 = XLColor.Pink;
            XLColor bgColor_wbFmt2 = XLColor.LightGoldenrodYellow;
            XLColor bgColor_wbFmt3 = XLColor.LightGreen;

            switch (wbFmt)
            {
                case Rt60RecType.BkT20:
                case Rt60RecType.BkT30:
                    {
                        // Bk uses a single threshold: less than, equal to or greater than the low
                        // limit.
                        range.AddConditionalFormat().WhenLessThan(lowLimit).Fill.SetBackgroundColor(bgColor_wbFmt1);
                        range.AddConditionalFormat().WhenEquals(lowLimit).Fill.SetBackgroundColor(bgColor_wbFmt2);
                        range.AddConditionalFormat().WhenGreaterThan(lowLimit).Fill.SetBackgroundColor(bgColor_wbFmt3);
                    }
                    break;
                case Rt60RecType.BtT30:
                case Rt60RecType.BtT20:
                    {
                        // Bt uses the same three single-threshold rules as Bk.
                        range.AddConditionalFormat().WhenLessThan(lowLimit).Fill.SetBackgroundColor(bgColor_wbFmt1);
                        range.AddConditionalFormat().WhenEquals(lowLimit).Fill.SetBackgroundColor(bgColor_wbFmt2);
                        range.AddConditionalFormat().WhenGreaterThan(lowLimit).Fill.SetBackgroundColor(bgColor_wbFmt3);
                    }
                    break;
                case Rt60RecType.CoT20:
                case Rt60RecType.CoT30:
                    {
                        // Co bands run from 0 up to the high limit, split at the low limit.
                        range.AddConditionalFormat().WhenNotBetween(lowFail, highLimit).Fill.SetBackgroundColor(bgColor_wbFmt1);
                        range.AddConditionalFormat().WhenBetween(lowLimit, highLimit).Fill.SetBackgroundColor(bgColor_wbFmt2);
                        range.AddConditionalFormat().WhenBetween(lowFail, lowLimit).Fill.SetBackgroundColor(bgColor_wbFmt3);
                    }
                    break;
                case Rt60RecType.CuT20:
                case Rt60RecType.CuT30:
                    {
                        // For Cu the two in-range colours are reassigned, so 0 to low is green and
                        // the wider band is yellow.
                        bgColor_wbFmt2 = XLColor.LightGreen;
                        bgColor_wbFmt3 = XLColor.LightGoldenrodYellow;

                        range.AddConditionalFormat().WhenNotBetween(negLowLimit, highLimit).Fill.SetBackgroundColor(bgColor_wbFmt1);
                        range.AddConditionalFormat().WhenBetween(lowFail, lowLimit).Fill.SetBackgroundColor(bgColor_wbFmt2);
                        range.AddConditionalFormat().WhenBetween(negLowLimit, highLimit).Fill.SetBackgroundColor(bgColor_wbFmt3);
                    }
                    break;
                case Rt60RecType.SdT20:
                case Rt60RecType.SdT30:
                    {
                        // Sd bands are the same as Co.
                        range.AddConditionalFormat().WhenNotBetween(lowFail, highLimit).Fill.SetBackgroundColor(bgColor_wbFmt1);
                        range.AddConditionalFormat().WhenBetween(lowLimit, highLimit).Fill.SetBackgroundColor(bgColor_wbFmt2);
                        range.AddConditionalFormat().WhenBetween(lowFail, lowLimit).Fill.SetBackgroundColor(bgColor_wbFmt3);
                    }
                    break;
            }
        }

        //------------------------------------------------------------------
        // Build DataTable Protoype for RT60 ByTimeAverage
        //------------------------------------------------------------------
        private DataTable BuildByTimeAverageDataTable()
        {
            // A float time column followed by one float column per selected band.
            DataTable memDatatable = new DataTable();

            string val = Properties.Resources.GIDS_time;
            // The time column comes first, matching column 0 of each ensemble row.
            memDatatable.Columns.Add(val, typeof(float));

            // Band columns follow in the same order the row builder writes them.
            BuildRt60TimeSeriesDataTable(memDatatable);

            return memDatatable;
        }
        

        //------------------------------------------------------------------
        // Build DataTable Protoype for RT60 Detail TimeSeries
        //------------------------------------------------------------------
        private DataTable BuildRt60DetailTimeSeriesDataTable()
        {
            // Decay label text, then sample number and time, then the band columns.
            DataTable memDatatable = new DataTable();
            string val = Properties.Resources.GIDS_decay;
            memDatatable.Columns.Add(val, typeof(string));

            val = Properties.Resources.GIDS_recordNum;
            // Sample number within the decay, typed int.
            memDatatable.Columns.Add(val, typeof(int));

            val = Properties.Resources.GIDS_time;
            memDatatable.Columns.Add(val, typeof(float));

            // Band columns after the three fixed ones.
            BuildRt60TimeSeriesDataTable(memDatatable);

            return memDatatable;
        }

        /// <summary>
        /// Adds one float column per bin within the band range, named by the NONE label for that
        /// bin, using the same bin mapping as the row builders so each column matches its values.
        /// </summary>
        private void BuildRt60TimeSeriesDataTable(DataTable dt)
        {
            Frequency hz_val = Frequency.Freq_1000;
            Frequency lc = (Frequency)((int)Record.LoBand - (int)Frequency.Freq_1000);
            Frequency hc = (Frequency)((int)Record.HiBand - (int)Frequency.Freq_1000);
            Rt60Bandwidth bw = Record.GetRT60Bandwidth();
            
            string colheading = string.Empty;
            int arraySize = ((bw == Rt60Bandwidth.ThirdOctave) ? LDConstants.ThirdOctaveBins : ((bw == Rt60Bandwidth.FullOctave) ? LDConstants.FullOctaveBins : 0));
            int startAt = (arraySize == LDConstants.FullOctaveBins) ? 1 : 0;
            int incrBy = (arraySize == LDConstants.FullOctaveBins) ? 3 : 1;

            for (int index = 0; index < arraySize; ++index)
            {
                // One column per band in the selected range
                hz_val = (Frequency)((index * incrBy) + startAt);
                if (hz_val >= lc && hz_val <= hc)
                {
                    // Band label text for this bin, used as the column name.
                    colheading = Record.GetRT60DataAsString(Rt60RecType.NONE, index, Record.Rt60TriggerMethod);

                    // Band names must be distinct, because DataTable.Columns.Add throws on a
                    // duplicate name.
                    dt.Columns.Add(colheading, typeof(float));
                }
            }
        }

        /// <summary>
        /// One row per ensemble sample: the time is the sample number times the sample period
        /// (period 0.01 puts sample 3 at 0.03), followed by one value per in-range band.
        /// </summary>
        private void BuildByTimeAverageDataRecords(DataTable dt)
        {
            float time = 0f;
            // Sample count of the ensemble; it is also the condition CreateWorkbook checks before
            // adding this sheet.
            int bins = Record.GetRT60SampleCount();
            // Sample period taken from the ensemble T2 for the record's period setting.
            float samplePeriod = Record.P1.Rx.T2.GetSamplePeriod(Record.Rt60SamplePeriod);
            Frequency hz_val = Frequency.Freq_1000;
            Frequency lc = (Frequency)((int)Record.LoBand - (int)Frequency.Freq_1000);
            Frequency hc = (Frequency)((int)Record.HiBand - (int)Frequency.Freq_1000);
            Rt60Bandwidth bw = Record.GetRT60Bandwidth();
            int arraySize = ((bw == Rt60Bandwidth.ThirdOctave) ? LDConstants.ThirdOctaveBins : ((bw == Rt60Bandwidth.FullOctave) ? LDConstants.FullOctaveBins : 0));
            int startAt = (arraySize == LDConstants.FullOctaveBins) ? 1 : 0;
            int incrBy = (arraySize == LDConstants.FullOctaveBins) ? 3 : 1;

            time -= samplePeriod;
            for (int sample = 0; sample < bins; ++sample)
            {
                var row = dt.NewRow();
                int col = 0;

                // Time is recomputed from the sample index on each row.
                time = sample * samplePeriod;
                row[col++] = time;

                // ----------------------------------
                // Get ensemble data from measured obas
                for (int cols = row.Table.Columns.Count, index = 0; index < arraySize && col < cols; ++index)
                {
                    hz_val = (Frequency)((index * incrBy) + startAt);
                    if (hz_val >= lc && hz_val <= hc)
                    {
                        // Value for this sample and bin from the record.
                        row[col++] = Record.GetRT60SampleData(sample, index);
                    }
                }
                dt.Rows.Add(row);
            }
        }

        /// <summary>
        /// For each non-null event, one row per stored sample. The first row of an event carries
        /// the label "Decay N", where N is the list index plus one. The sample number counts from 1
        /// within the event, and the time is the sample index times the sample period (0 on the
        /// first row).
        /// </summary>
        private void BuildRt60DetailTimeSeriesDataRecords(DataTable dt)
        {
            // All events use the ensemble's sample period for their time values.
            float samplePeriod = Record.P1.Rx.T2.GetSamplePeriod(Record.Rt60SamplePeriod);
            Frequency hz_val = Frequency.Freq_1000;
            Frequency lc = (Frequency)((int)Record.LoBand - (int)Frequency.Freq_1000);
            Frequency hc = (Frequency)((int)Record.HiBand - (int)Frequency.Freq_1000);

            Rt60Bandwidth bw = Record.GetRT60Bandwidth();
            int arraySize = ((bw == Rt60Bandwidth.ThirdOctave) ? LDConstants.ThirdOctaveBins : ((bw == Rt60Bandwidth.FullOctave) ? LDConstants.FullOctaveBins : 0));
            int startAt = (arraySize == LDConstants.FullOctaveBins) ? 1 : 0;
            int incrBy = (arraySize == LDConstants.FullOctaveBins) ? 3 : 1;

            string colheading = string.Empty;
            for (int rccnt = 0; rccnt < Record.Events.Count; ++rccnt)
            {
                EventInfo ei = Record.Events[rccnt];
                if (ei != null)
                {
                    bool firstEventRow = true;
                    int evenCnt = 0;
                    float time = 0;

                    for (int sample = 0; sample < ei.ETHData.NumSamples; ++sample)
                    {

                        var row = dt.NewRow();
                        int col = 0;

                        evenCnt = sample + 1;
                        if (firstEventRow)
                        {
                            // The decay label appears only on an event's first row; later rows
                            // leave it empty.
                            colheading = $"{Properties.Resources.GIDS_decay} {rccnt + 1}";
                            firstEventRow = false;
                        }
                        else
                        {
                            colheading = string.Empty;
                            // The first row always belongs to sample 0, so time keeps its starting
                            // 0 there and the value is only computed from sample 1 on.
                            time = sample * samplePeriod;
                        }
                        row[col++] = colheading; // Decay X
                        row[col++] = evenCnt; // Sample number
                        row[col++] = time; // Time

                        // ----------------------------------
                        // Get ensemble data from measured obas
                        for (int index0 = 0; index0 < arraySize && index0 < ei.ETHData.ObaSize && col < row.Table.Columns.Count; ++index0)
                        {
                            hz_val = (Frequency)((index0 * incrBy) + startAt);
                            if (hz_val >= lc && hz_val <= hc)
                            {
                                // Value of this band for the sample, taken from the event's stored
                                // samples.
                                row[col++] = ei.ETHData.ETHRecs[sample].oba[index0];
                            }
                        }

                        dt.Rows.Add(row);
                    }
                }
            }
        }

        /// <summary>
        /// Writes a header, the measured OBA row and the NC, RC and NR result sections that are
        /// enabled, then greys sentinel values in that block. Headings span columns 1 to 12, which
        /// is the frequency column, the placeholder column and ten bands. The work is synchronous
        /// and the returned task is already complete.
        /// </summary>
        public Task CreateRoomAcousticsSheet(XLWorkbook wb)
        {
            try
            {
                var ws = wb.Worksheets.Add(LimitWorksheetNameLength("Room Acoustics"));
                ws.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                // Two decimals by default; column 1 is set to General so its labels keep no
                // numeric format.
                ws.Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F2);
                // To remove  local formating of numbers
                ws.Column(1).Style.NumberFormat.Format = "General";
                ws.Column(1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                ws.Column(1).Style.Font.Bold = true;

                // Glue header block to the top of the worksheet
                ws.SheetView.FreezeRows(1);
                int r = 1;
                int c = 1;

                int col1 = c;
                // c + 10 + 1 = 12, the last column of the OBA table from WriteRoomsOba.
                int col2 = c + 10 + 1;

                // ---------------------------------------------------
                // Insert the header block
                string s = $"{TaldeFen.GetFullModelString(Record.MeterType)} {Properties.Resources.GIDS_RoomAcoustics}";
                // Header text built from the model string for the record's meter type.
                AddSheetHeaderRow(ws, r, c, s, col2);
                ++r;

                // ---------------------------------------------------
                // Insert Data acquisition settings
                s = Properties.Resources.GIDS_MeasuredOba;
                AddSectionHeadingRow(ws, r, c, s, col2, true);
                ++r;

                // OBA Data
                int col3Addr1 = r;

                // WriteRoomsOba returns the row after its data row.
                r = WriteRoomsOba(ws, r, c);
                ++r;


                // ---------------------------------------------------
                double fp;
                string fs;
                string fu;
                int fd;

                if (Record.IsRaNcEnabled())
                {
                    s = Properties.Resources.GIDS_NoiseCriteria;
                    AddSectionHeadingRow(ws, r, c, s, col2, true);
                    ++r;

                    s = Properties.Resources.GIDS_result ?? ""; ;
                    // Frequencies above 999.9 Hz are shown in kHz with no decimals: 2000 shows as
                    // "2 kHz", 500 as "500 Hz", and 1250 rounds to "1 kHz".
                    fp = (Record.Rooms.Nc.Freq > 999.9f) ? Record.Rooms.Nc.Freq / 1000f : Record.Rooms.Nc.Freq;
                    fu = (Record.Rooms.Nc.Freq > 999.9f) ? "kHz" : "Hz";
                    var ss = $"{Record.Rooms.Nc.Display} ({fp:F0} {fu})";
                    AddSummaryRow(ws, r, c, s, ss);
                    ++r;

                    s = Properties.Resources.GIDS_Method ?? "";
                    // The method row always shows the tangency method text.
                    ss = Properties.Resources.GIDS_NcMethodTangency ?? "";
                    AddSummaryRow(ws, r, c, s, ss);
                    ++r;

                    s = "SIL";
                    // The SIL value is cast to int, dropping any fraction, and shown as an
                    // integer.
                    fd = (int)Record.Rooms.Nc.Sil;
                    fs = LDCore.GetExcelFormatString(FormatType.F0);
                    AddSummaryRow(ws, r, c, s, fd, null, null, fs);
                    ++r;

                    ++r;
                }


                // ---------------------------------------------------
                if (Record.IsRaRcEnabled())
                {
                    s = Properties.Resources.GIDS_RoomCriteria;
                    AddSectionHeadingRow(ws, r, c, s, col2, true);
                    ++r;

                    s = Properties.Resources.GIDS_result ?? ""; ;
                    // Only the bits in ClassificationMask are read as the spectrum class, and a
                    // suffix is added only when that value is a defined enum member.
                    var rcClass = (RcSpectrumClass)(Record.Rooms.Rc.Classification & LDConstants.ClassificationMask);

                    var classSuffix = rcClass.IsDefined() ? $" ({rcClass.GetShortDisplayString()})" : string.Empty;
                    var ss = $"{Record.Rooms.Rc.Display}{classSuffix}";
                    AddSummaryRow(ws, r, c, s, ss);
                    ++r;

                    s = "LMF";
                    // LMF below the sentinel is clamped to InvalidVal, so the grey rule applies to
                    // it.
                    var ddd = (Record.Rooms.Rc.Lmf < LDConstants.InvalidVal) ? LDConstants.InvalidVal : Record.Rooms.Rc.Lmf;
                    fs = LDCore.GetExcelFormatString(FormatType.F2);
                    AddSummaryRow(ws, r, c, s, ddd, null, null, fs);
                    ++r;

                    ++r;
                }

                if (Record.IsRaNrEnabled())
                {
                    s = Properties.Resources.GIDS_NoiseRating;
                    AddSectionHeadingRow(ws, r, c, s, col2, true);
                    ++r;

                    s = Properties.Resources.GIDS_result ?? "";
                    // Same Hz/kHz choice as the NC result.
                    fp = (Record.Rooms.Nr.Freq > 999.9f) ? Record.Rooms.Nr.Freq / 1000f : Record.Rooms.Nr.Freq;
                    fu = (Record.Rooms.Nr.Freq > 999.9f) ? "kHz" : "Hz";
                    var ss = $"{Record.Rooms.Nr.Display} ({fp:F0} {fu})";
                    AddSummaryRow(ws, r, c, s, ss);
                    ++r;
                }

                // Last row of the block, which includes the row after the last section.
                int col3Addr2 = r;
                // Greys cells at or below the InvalidVal sentinel plus a small margin, over
                // columns 1 to 12 of the whole block.
                ws.Range(col3Addr1, col1, col3Addr2, col2).AddConditionalFormat().WhenEqualOrLessThan(LDConstants.InvalidVal + 2e-05).Font.SetFontColor(XLColor.LightGray);
            }
            catch (Exception ex)
            {
                ex.ToFullExceptionString();
            }
            
            return Task.CompletedTask;
        }

        // FillOutEnsemble without Quality indicators.
        public int WriteRoomsOba(IXLWorksheet ws, int r, int c)
        {
            // Frequency, weighting and one column per octave band
            DataTable dt = BuildRoomsObaDataTable();

            // Isolate appropriate oba data; choose the sound level according to the current weighting and detector
            WeightingNdx wn = Record.ObaWeightIndex;
            // Detector index -1 is passed for linear integration, otherwise the record's detector
            // index.
            int di = (Record.Integration == IntegrationMethod.Linear) ? -1 : (int)Record.DetectorIndex;

            // The label combines the OBA weighting and detector with "eq".
            string label = SlmLegacy.MakeLWeightDetectorString((int)wn, di, "eq");

            int col = 0;
            DataRow row = dt.NewRow();
            // Writes a table with a single data row: the level label with "(dB)", an empty
            // placeholder cell, then up to ten band levels. Levels below the sentinel are clamped
            // to InvalidVal, and cells for bands RaOba does not provide stay blank. The header
            // goes at row r and the data at r + 1, and the method returns the row after the data.
            row[col++] = $"{label} (dB)";
            row[col++] = string.Empty; // Weighting Column - no other appropriate data

            for (int i = 0; i < 10 &&
                 i < Record.Rooms.RaOba.Length; ++i)
            {
                // At most ten values are written, matching the ten band columns of
                // BuildRoomsObaDataTable.
                row[col++] = (Record.Rooms.RaOba[i] < LDConstants.InvalidVal) ? LDConstants.InvalidVal : Record.Rooms.RaOba[i];
            }
            dt.Rows.Add(row);

            // -------------------------------------
            // Make header and write header row
            List<string[]> headerRows = new List<string[]>()
            {
                dt.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToArray()
            };

            // Column names are inserted as their own row because InsertData on the table writes
            // only data rows.
            ws.Cell(r, c).InsertData(headerRows);
            // Header row in bold.
            ws.Row(r).Style.Font.Bold = true;
            // Hide the placeholder column heading
            ws.Cell(r, c + 1).Style.Font.SetFontColor(XLColor.White).Font.SetFontSize(1);

            // -------------------------------------
            IXLRange range = ws.Cell(r + 1, c).InsertData(dt);
            // Band levels are shown as integers.
            range.Style.NumberFormat.Format = LDCore.GetExcelFormatString(FormatType.F0);

            // Row of the single data row; the increment below returns the row after it.
            r = range.LastRow().RowNumber();
            r++;
            return r;
        }

        /// <summary>
        /// Twelve columns: a frequency label column, a placeholder column named "_" and one float
        /// column per band bin 0 to 9, named from RaBin display strings.
        /// </summary>
        public DataTable BuildRoomsObaDataTable()
        {
            DataTable memDataTable = new DataTable();

            // Add as many columns as desired: Frequency, Weighting, ObaBin1 .. ObaBin10
            string value1 = Properties.Resources.GIDS_frequency + " (Hz)";
            // Text column for the level label.
            memDataTable.Columns.Add(value1, typeof(string));

            // Placeholder for Weighting
            memDataTable.Columns.Add("_", typeof(string));


            // one column per bin; consistent with other tables
            for (int i = 0; i < 10; ++i)
            {
                // Bin names must be distinct, because DataTable.Columns.Add throws on a duplicate
                // name.
                value1 = ((RaBin)i).GetDisplayString();
                memDataTable.Columns.Add(value1, typeof(float));
            }
            return memDataTable;
        }
    }
}
