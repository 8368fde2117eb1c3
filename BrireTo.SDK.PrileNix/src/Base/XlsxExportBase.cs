using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ClosedXML.Excel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.PrileNix.Interface;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.MimeMex.Properties;

namespace BrireTo.SDK.PrileNix.Base
{
    /// <summary>
    /// Base class for measurement based spreadsheet creation - used for legacy and FF measurement spreadsheet creation
    /// </summary>
    public abstract class XlsxExportBase<T> : IXlsxExport<T>, IDisposable, IConditionalFormatSupport<T>
        where T : class, ILDRecord
    {
        //---------------------------------------------------------------------
        #region private data members and methods.
        //---------------------------------------------------------------------
        /// <summary>
        /// DataStore provider for retrieving resources from distributed assemblies
        /// </summary>
        protected readonly IDataStoreProvider _dataStoreProvider;

        /// <summary>
        /// Context for interpreting regional options data contained in binary data
        /// </summary>
        protected readonly IPersistenceManager _options;

        /// <summary>
        /// Backing store for read-only property Record.
        /// </summary>
        private readonly T _record;

        /// <summary>
        /// Backing store for read-write agency approval information.
        /// </summary>
        private IAgencyApprovalInfo _agencyApprovalSection;

        /// <summary>
        /// Flag set after first call to Dispose().  Uset to avoid repeated calls to Dispose().
        /// </summary>
        private bool _isDisposed;

        /// <summary>
        /// Create empty ClosedXML XLWorkbook and add default styles for future sheets
        /// </summary>
        /// <param name="saxLock"></param>
        /// <returns>filepath of completed xlsx package </returns>
        public abstract string CreateWorkbook(object saxLock = null);

        /// <summary>
        /// Create summary worksheet and populate with record data 
        /// </summary>
        /// <param name="wb"></param>
        public abstract void CreateSummarySheet(XLWorkbook wb);

        /// <summary>
        /// Process column definitions and get custom width of column containing descriptions in summary tab
        /// </summary>
        /// <returns></returns>
        public abstract int GetHeaderColumnWidth();
        #endregion

        //---------------------------------------------------------------------
        #region public interface.
        //---------------------------------------------------------------------


        /// <summary>
        /// Gets the source record.
        /// This is a read-only property.
        /// </summary>
        public T Record => _record;

        /// <summary>
        /// Get or set the SDK supplied agency approval section. Default is null.
        /// </summary>
        public IAgencyApprovalInfo AgencyApprovalSection
        {
            get { return _agencyApprovalSection; }
            set
            {
                // Null and the same reference are ignored. Once set, the section can be replaced
                // but never cleared back to null.
                if (value != null && _agencyApprovalSection != value)
                    _agencyApprovalSection = value;
            }
        }

        /// <summary>
        /// Gets or sets the name of the resulting workbook.
        /// </summary>
        public string SpreadsheetName { get; set; }

        /// <summary>
        /// Gets or sets the preferred date, time, and milliseconds format string
        /// </summary>
        public string PreferredDateTimeFormat { get; set; }

        /// <summary>
        /// Gets or sets the preferred date, time, and milliseconds format string
        /// </summary>
        public string PreferredDateFormat { get; set; }
        /// <summary>
        /// Gets or sets the preferred time and milliseconds format string
        /// </summary>
        public string PreferredTimeFormat { get; set; }
        /// <summary>
        /// Gets or sets the preferred time, and milliseconds format string
        /// </summary>
        public string PreferredTimeFormatMs { get; set; }
        /// <summary>
        /// Gets or sets the signal indicating localization of export
        /// </summary>
        public bool IsLocalized { get; set; }

        /// <summary>
        /// Gets or sets background color used for major section headings.
        /// </summary>
        public XLColor SectionHeadingBackgroundColor { get; set; }

        /// <summary>
        /// Gets or sets font (foreground) color used for major section headings.
        /// </summary>
        public XLColor SectionHeadingFontColor { get; set; }

        /// <summary>
        /// Gets or sets value indicating whether font is bolded for major section headings.
        /// Note, roughly all section headings are bolded, but some have background color.
        /// </summary>
        public bool SectionHeadingBoldText { get; set; }

        /// <summary>
        /// Gets or sets Broadband Under range Peak settings for the 15 Broadband weightings
        /// </summary>
        public float[] BroadbandUnderRangePeak { get; set; }

        /// <summary>
        /// Gets or sets Broadband Under range Peak settings for the 15 Broadband weightings
        /// </summary>
        public float[] BroadbandUnderRangeRms { get; set; }

        /// <summary>
        /// Gets or sets noise floor criterion based on current EC settings and valid for all 15 Broadband weightings
        /// </summary>
        public float[] BroadbandNoiseFloor { get; set; }

        /// <summary>
        /// Gets or sets Under range setting for FullOctave OBA sessions
        /// </summary>
        public float[] ObaUnderRangeFullOctave { get; set; }

        /// <summary>
        /// Gets or sets Under range setting for ThirdOctave OBA sessions
        /// </summary>
        public float[] ObaUnderRangeThirdOctave { get; set; }

        /// <summary>
        /// Gets or sets noise floor criterion based on current EC settings applied to Full Octave Oba sessions 
        /// </summary>
        public float[] NoiseFloorFullOctave { get; set; }

        /// <summary>
        /// Gets or sets noise floor criterion based on current EC settings applied to Third Octave Oba sessions
        /// </summary>
        public float[] NoiseFloorThirdOctave { get; set; }


        /// <summary>
        /// Gets or sets the Broadband Under Range Format Criteria
        /// </summary>
        public IList<LDConditionalFormat> BroadbandUnderRangeFormat { get; set; }

        /// <summary>
        /// Gets or sets the FullOctave OBA Under Range Format Criteria
        /// </summary>
        public IList<LDConditionalFormat> ObaFullUnderRangeFormat { get; set; }

        /// <summary>
        /// Gets or sets the Third Octave OBA Under Range Format Criteria
        /// </summary>
        public IList<LDConditionalFormat> ObaThirdUnderRangeFormat { get; set; }

        /// <summary>
        /// Gets or sets the spectra LiveNoise level Under Range Format Criteria
        /// </summary>
        public IList<LDConditionalFormat> ObaLnUnderRangeFormat { get; set; }

        /// <summary>
        /// Gets or sets number of columns in workbook that have no decimal formatting
        /// </summary>
        public IList<int> NoDecimalFormatColumn { get; set; }


        /// <summary>
        /// Gets or sets number of columns in workbook that have 2 decimal formatting
        /// </summary>
        public IList<int> TwoDecimalFormatColumn { get; set; }

        /// <summary>
        /// Gets or sets number of columns in workbook that have 4 decimal formatting
        /// </summary>
        public IList<int> FourDecimalFormatColumn { get; set; }

        /// <summary>
        /// Gets or sets list of iteration indices that contain overload or clipped values
        /// </summary>
        public IList<int> OverloadRows { get; set; }

        /// <summary>
        /// Gets or sets the Overload column location in spreadsheet
        /// </summary>
        public int OverloadColumn { get; set; }

        /// <summary>
        /// Gets or sets the Oba Overload column location in spreadsheet
        /// </summary>
        public int ObaOverloadColumn { get; set; }

        /// <summary>
        /// Gets or sets the TMS column location in spreadsheet
        /// </summary>
        public int TmsColumn { get; set; }


        /// <summary>
        /// Gets or sets the Invalid column location in spreadsheet
        /// </summary>
        public int InvalidColumn { get; set; }

        /// <summary>
        /// Gets the markers column index.
        /// </summary>
        /// <value>
        /// The markers column index.
        /// </value>
        public int MarkersColumn { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="XlsxExportBase{T}" /> class
        /// with a copy of source data for export.
        /// </summary>
        /// <param name="dataStoreProvider">Services for data stores</param>
        /// <param name="options">Persistence manager for measurement files</param>
        /// <param name="record">Source data.</param>
        public XlsxExportBase(IDataStoreProvider dataStoreProvider, IPersistenceManager options, T record) : this("", dataStoreProvider, options, record) { }

        /// <summary>
        /// Gets or sets a collection of indices for columns that contain DataTime values
        /// </summary>
        public IList<int> DateTimeColumns  { get; set; } = new List<int>();

        /// <summary>
        /// Gets or sets a collection of CellReferences containing datetime values used for marking sheet as localized
        /// </summary>
        public IList<CellReference> DateTimeFormattedCells { get; set; } = new List<CellReference>();

        /// <summary>
        /// Initializes a new instance of the <see cref="XlsxExportBase{T}"/> class
        /// with a copy of source data for export.
        /// With
        /// </summary>
        /// <param name="name">Workbook name for export.</param>
        /// <param name="dataStoreProvider">Services for data stores</param>
        /// <param name="options">Persistence manager for measurement files</param>
        /// <param name="record">Source data.</param>
        public XlsxExportBase(string name, IDataStoreProvider dataStoreProvider, IPersistenceManager options, T record)
        {
            // A null name is stored as empty so later string operations on SpreadsheetName do not
            // need null checks.
            SpreadsheetName = name ?? string.Empty;

            _dataStoreProvider = dataStoreProvider;
            _options = options;
            _record = record;
            PreferredDateTimeFormat = "yyyy-MM-dd  HH:mm:ss";
            PreferredDateFormat = "yyyy-MM-dd";
            PreferredTimeFormatMs = "HH:mm:ss.0";
            PreferredTimeFormat = "HH:mm:ss";
            // Localization is inferred only from the decimal separator. A culture using '.' with
            // other regional differences is treated as not localized.
            IsLocalized = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator !=
                          CultureInfo.InvariantCulture.NumberFormat.NumberDecimalSeparator;
            SectionHeadingBackgroundColor = XLColor.FromArgb(255, 41, 70, 127);
            SectionHeadingFontColor = XLColor.GhostWhite;
            SectionHeadingBoldText = false;

            // Array sizes follow the LDConstants counts, so any index passed later to
            // AddBroadbandConditionalFormat or AddObaConditionalFormat must stay below them or it
            // throws.
            BroadbandUnderRangePeak = new float[LDConstants.NumWeights];
            BroadbandUnderRangeRms = new float[LDConstants.NumWeights];
            BroadbandNoiseFloor = new float[LDConstants.NumWeights];
            ObaUnderRangeFullOctave = new float[LDConstants.FullOctaveBins];
            ObaUnderRangeThirdOctave = new float[LDConstants.ThirdOctaveBins];
            NoiseFloorFullOctave = new float[LDConstants.FullOctaveBins];
            NoiseFloorThirdOctave = new float[LDConstants.ThirdOctaveBins];
            BroadbandUnderRangeFormat = new List<LDConditionalFormat>();
            ObaFullUnderRangeFormat = new List<LDConditionalFormat>();
            ObaThirdUnderRangeFormat = new List<LDConditionalFormat>();
            ObaLnUnderRangeFormat = new List<LDConditionalFormat>();
            NoDecimalFormatColumn = new List<int>();
            TwoDecimalFormatColumn = new List<int>();
            FourDecimalFormatColumn = new List<int>();
            OverloadRows = new List<int>();
            OverloadColumn = 0;
            ObaOverloadColumn = 0;
        }

        /// <summary>
        /// Create empty Open XML SpreadsheetDocument and add default styles for future sheets
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public virtual SpreadsheetDocument CreateEmptyWorkbook(ref string fileName)
        {
            try
            {
                // A null or empty name gets a temp .xlsx path, written back through ref so the
                // caller learns where the file was created.
                if (string.IsNullOrEmpty(fileName))
                    fileName = LDCore.GetTempFileName(".xlsx");

                SpreadsheetDocument result = SpreadsheetDocument.Create(fileName,
                                                                        DocumentFormat.OpenXml.SpreadsheetDocumentType
                                                                                       .Workbook, false);
                // The workbook part, shared string table, Sheets collection and styles part are
                // each created and saved, so later code can add sheets and styles without checking
                // for missing parts.
                result.AddWorkbookPart();
                result.WorkbookPart.Workbook = new Workbook();
                result.WorkbookPart.Workbook.Save();

                SharedStringTablePart shareStringPart = result.WorkbookPart.AddNewPart<SharedStringTablePart>();
                shareStringPart.SharedStringTable = new SharedStringTable();
                shareStringPart.SharedStringTable.Save();

                result.WorkbookPart.Workbook.Sheets = new Sheets();
                result.WorkbookPart.Workbook.Save();

                WorkbookStylesPart wbsp = result.WorkbookPart.AddNewPart<WorkbookStylesPart>();
                wbsp.Stylesheet = new Stylesheet();
                wbsp.Stylesheet.Save();

                return result;

            }
            catch (Exception exc)
            {
                // The formatted exception string is discarded. Failure is reported to the caller
                // only by the null return, and a file may already exist at fileName.
                exc.ToFullExceptionString(int.MaxValue);

                return null;
            }
        }

        /// <summary>
        /// Create fonts and cell styles used in measurement spreadsheets. 
        /// Not used but included for backward compatibility of the interface and base class.  Derived classes can do this in CreateWorkbook()
        /// </summary>
        /// <param name="wb"></param>
        public virtual void AddCustomStyles(SpreadsheetDocument wb)
        {
            try
            {
                // The stream and reader are disposed even when parsing fails, and the rethrow
                // passes the exception to the caller.
                using (Stream stream = _dataStoreProvider.GetResourceStream("SpreadsheetStyles.xml"))
                {
                    using (var tr = new StreamReader(stream))
                    {
                        var xmlString = tr.ReadToEnd();
                        // Replacing InnerXml swaps out the whole stylesheet for the resource
                        // content, so any styles added earlier are lost. The styles part must
                        // already exist, as CreateEmptyWorkbook creates it.
                        wb.WorkbookPart.WorkbookStylesPart.Stylesheet.InnerXml = xmlString;
                        wb.WorkbookPart.WorkbookStylesPart.Stylesheet.Save();
                    }
                }

            }
            catch (Exception)
            {
                throw;
            }

        }

        /// <summary>
        /// Create and populate worksheet with oba spectra data
        /// </summary>
        /// <param name="wb"></param>
        public virtual void CreateObaSheet(XLWorkbook wb)
        {
        }
        
        /// <summary>
        /// Create and populate worksheet with session log data
        /// </summary>
        /// <param name="wb"></param>
        public virtual void CreateSessionLogSheet(XLWorkbook wb)
        {
        }

        /// <summary>
        /// Create and populate worksheet with range history data
        /// </summary>
        /// <param name="wb"></param>
        public virtual void CreateMeasurementHistorySheet(XLWorkbook wb)
        {
        }

        /// <summary>
        /// Build a data table containing OBA spectra data
        /// </summary>
        /// <returns></returns>
        public virtual DataTable BuildObaDataTable(ObaBandwidth band)
        {
            return null;
        }

        /// <summary>
        /// Write OBA Spectra through worksheet interface (NOT SAX), inculding histogram barchart objects if any
        /// </summary>
        /// <param name="ws"></param>
        /// <param name="band"></param>
        /// <param name="r"></param>
        /// <param name="c"></param>
        /// <returns></returns>
        public virtual int WriteObaSpectra(IXLWorksheet ws, ObaBandwidth band, int r, int c)
        {
            return r;
        }

        /// <summary>
        /// Write OBA Reference Spectra through worksheet interface (NOT SAX), inculding histogram barchart objects if any
        /// </summary>
        /// <param name="ws"></param>
        /// <param name="band"></param>
        /// <param name="r"></param>
        /// <param name="c"></param>
        /// <returns></returns>
        public virtual int WriteObaReferenceSpectra(IXLWorksheet ws, ObaBandwidth band, int r, int c)
        {
            return r;
        }

        /// <summary>
        /// Write OBA UnderRange Spectra through worksheet interface (NOT SAX), inculding histogram barchart objects if any
        /// </summary>
        /// <param name="ws"></param>
        /// <param name="band"></param>
        /// <param name="r"></param>
        /// <param name="c"></param>
        /// <returns></returns>
        public virtual int WriteObaUnderRangeSpectra(IXLWorksheet ws, ObaBandwidth band, int r, int c)
        {
            return r;
        }

        /// <summary>
        /// Build the datatable containing collected Broadband data
        /// </summary>
        /// <returns></returns>
        public virtual DataTable BuildMeasurementHistoryDataTable()
        {
            return null;
        }

        public virtual DataTable CreateTimeHistorySheet(XLWorkbook wb, ExportTab tab = ExportTab.TimeHistory)
        {
            return null;
        }

        public virtual void WriteTimeHistoryViaSax(DataTable dt, string filename)
        {
        }

        /// <summary>
        /// Insert record notes row(s), optionally adding heading to precede notes.
        /// </summary>
        /// <param name="ws"></param>
        /// <param name="r">Starting row</param>
        /// <param name="c">Starting column</param>
        /// <param name="heading">Heading preceding notes.  Default is empty.</param>
        /// <returns>New row past inserted notes section.</returns>
        public virtual int AddMeasurementNotesSection(IXLWorksheet ws, int r, int c, string heading = "")
        {
            return r;
        }

        /// <summary>
        /// Insert record Virtual Dosimeter row(s), optionally adding heading to precede virtual dosimeter results.
        /// </summary>
        /// <param name="ws"></param>
        /// <param name="r">Starting row</param>
        /// <param name="c">Starting column</param>
        /// <param name="heading">Heading preceding virtual dosimeter section.  Default is empty.</param>
        /// <returns>New row past inserted notes section.</returns>
        public virtual int AddVirtualDosimetersSection(IXLWorksheet ws, int r, int c, string heading = "")
        {
            return r;
        }

        /// <summary>
        /// Insert overall measurement row(s), optionally adding heading to precede measurement results.
        /// </summary>
        /// <param name="ws"></param>
        /// <param name="r">Starting row</param>
        /// <param name="c">Starting column</param>
        /// <param name="heading">Heading preceding overall measurement results.  Default is empty.</param>
        /// <returns>New row past inserted notes section.</returns>
        public virtual int AddOverallMeasurementSection(IXLWorksheet ws, int r, int c, string heading = "")
        {
            return r;
        }

        /// <summary>
        /// Insert general meter information row(s), optionally adding heading to precede general metering details
        /// </summary>
        /// <param name="ws"></param>
        /// <param name="r">Starting row</param>
        /// <param name="c">Starting column</param>
        /// <param name="heading">Heading preceding meter information.  Default is empty.</param>
        /// <returns>New row past inserted meter information section.</returns>
        public virtual int AddMeterGeneralInfoSection(IXLWorksheet ws, int r, int c, string heading = "")
        {
            return r;
        }

        /// <summary>
        /// Insert adhoc(nonstandard) data, optionally adding heading to precede standard and adhoc(nonstandard) data
        /// </summary>
        /// <param name="ws"></param>
        /// <param name="r">Starting row</param>
        /// <param name="c">Starting column</param>
        /// <param name="heading">Heading preceding standard or adhoc(nonstandard) data.  Default is empty.</param>
        /// <returns>New row past inserted data</returns>
        public virtual int AddAnyDataSection(IXLWorksheet ws, int r, int c, string heading = "")
        {
            return r;
        }

        /// <summary>
        /// Insert adhoc(nonstandard) data
        /// </summary>
        /// <param name="ws"></param>
        /// <param name="r">Starting row</param>
        /// <param name="c">Starting column</param>
        /// <returns>New row past inserted data</returns>
        public virtual int AddAnyData(IXLWorksheet ws, int r, int c)
        {
            return r;
        }

        /// <summary>
        /// Insert any applicable Exceedance rows(s), optionally adding heading to precede Exceedance Section.
        /// </summary>
        /// <param name="ws"></param>
        /// <param name="r">Starting row</param>
        /// <param name="c">Starting column</param>
        /// <param name="heading">Heading preceding exceedance section.  Default is empty.</param>
        /// <returns>New row past inserted exceedance section.</returns>
        public virtual int AddExceedanceSection(IXLWorksheet ws, int r, int c, string heading = "")
        {
            return r;
        }

        /// <summary>
        /// Insert any applicable Exposure, PreparerNotes, and Tampering rows(s), optionally adding heading to precede those sections.
        /// </summary>
        /// <param name="ws"></param>
        /// <param name="r">Starting row</param>
        /// <param name="c">Starting column</param>
        /// <param name="heading">Heading preceding the sections.  Default is empty.</param>
        /// <returns>New row past inserted sections.</returns>
        public virtual int AddExposureSection(IXLWorksheet ws, int r, int c, string heading = "")
        {
            return r;
        }

        /// <summary>
        /// Insert any applicable Statistic (bin) rows(s), optionally adding heading to precede statistics section.
        /// </summary>
        /// <param name="ws"></param>
        /// <param name="r">Starting row</param>
        /// <param name="c">Starting column</param>
        /// <param name="heading">Heading preceding statistics section.  Default is empty.</param>
        /// <returns>New row past inserted statistics section.</returns>
        public virtual int AddStatisticsSection(IXLWorksheet ws, int r, int c, string heading = "")
        {
            return r;
        }

        /// <summary>
        /// Insert any applicable community noise rows(s), optionally adding heading to precede community noise section.
        /// </summary>
        /// <param name="ws"></param>
        /// <param name="r">Starting row</param>
        /// <param name="c">Starting column</param>
        /// <param name="heading">Heading preceding community noise section.  Default is empty.</param>
        /// <returns>New row past inserted community noise section.</returns>
        public virtual int AddCommunityNoiseSection(IXLWorksheet ws, int r, int c, string heading = "")
        {
            return r;
        }

        /// <summary>
        /// Mark row as sheet-level header row.
        /// </summary>
        /// <param name="ws"></param>
        /// <param name="r">Row to format as header row.</param>
        /// <param name="fc">Starting column of header.</param>
        /// <param name="desc"></param>
        /// <param name="lc">Last column autofit if not set to zero.  Default is zero causing no autofit.</param>
        public virtual void AddSheetHeaderRow(IXLWorksheet ws, int r, int fc, string desc, int lc = 0)
        {
        }

        /// <summary>
        /// Mark row defined as section header.  Allows reassessing worksheets for optional adjustments after initial build.
        /// </summary>
        /// <param name="ws">Container worksheet object</param>
        /// <param name="r">Row to mark as section header row.</param>
        /// <param name="fc">First column to apply section header marker to.</param>
        /// <param name="lc">Last column to apply.  Default is zero causing no range to be marked in top row.</param>
        /// <param name="mergeCells">Flag indicating if range should be merged. Default is false.</param>
        public virtual void MarkRowAsSectionHeader(IXLWorksheet ws, int r, int fc, int lc = 0, bool mergeCells = false)
        {
            MarkRowAsSectionHeader(ws, r, fc, lc, SectionHeadingBackgroundColor, SectionHeadingFontColor, SectionHeadingBoldText,
                                   mergeCells);
        }

        /// <summary>
        /// Mark row defined as section header.  Allows reassessing worksheets for optional adjustments after initial build.
        /// </summary>
        /// <param name="ws">Container worksheet object</param>
        /// <param name="r">Row to mark as section header row.</param>
        /// <param name="fc">First column to apply section header marker to.</param>
        /// <param name="lc">Last column to apply.  Default is zero causing no range to be marked in top row.</param>
        /// <param name="bgColor">Background color of section heading.  Default color should be dark blue - like #2D4668</param>
        /// <param name="fontColor">Font color of text for section heading.  Default should be white.</param>
        /// <param name="boldText">Flag indicating whether section heading text should be bolded or not.  Default should be bolded.</param>
        /// <param name="mergeCells">Flag indicating if range should be merged.  Default is false.</param>
        public virtual void MarkRowAsSectionHeader(IXLWorksheet ws, int r, int fc, int lc, XLColor bgColor,
                                                   XLColor fontColor, bool boldText, bool mergeCells)
        {
            // When lc is zero or less nothing is styled or merged. AddSectionHeadingRow still
            // writes the text in that case.
            if (lc > 0)
            {
                IXLRange rng = ws.Range(r, fc, r, lc);
                rng.Cells().Style.Fill.SetBackgroundColor(bgColor);
                rng.Cells().Style.Font.FontColor = fontColor;
                rng.Cells().Style.Font.Bold = boldText;
                if (mergeCells)
                    rng.Merge();
            }
        }


        /// <summary>
        /// Add section heading row formatted to section heading values.
        /// Prefix in ws with == for mask filter.
        /// </summary>
        /// <param name="ws"></param>
        /// <param name="r">Row for section marker.</param>
        /// <param name="fc">First column to apply section marker to.</param>
        /// <param name="desc">String label of section header.</param>
        /// <param name="lc">Last column to apply.  Default is zero causing no range to be marked in top row.</param>
        /// <param name="mergeCells">Flag indicating if range should be merged.  Default is false.</param>
        /// <returns>Cell range marked with middle gray background and white bold text.</returns>
        public virtual void AddSectionHeadingRow(IXLWorksheet ws, int r, int fc, string desc, int lc = 0,
                                                 bool mergeCells = false)
        {
            // This sets the shared SectionHeadingBoldText property, so every later call to
            // MarkRowAsSectionHeader that uses the defaults is also bold.
            SectionHeadingBoldText = true;
            MarkRowAsSectionHeader(ws, r, fc, lc, mergeCells);
            ws.Cell(r, fc).SetValue(desc); // No need to add formatting - handled by Mark...
        }


        /// <summary>
        /// Add subsection heading row formatted to subsection heading values.
        /// Prefix in ws with === for mask filter.
        /// </summary>
        /// <param name="ws"></param>
        /// <param name="r">Row for section marker.</param>
        /// <param name="fc">First column to apply section marker to.</param>
        /// <param name="desc">String label of section header.</param>
        /// <param name="lc">Last column to apply.  Default is zero causing no range to be marked in top row.</param>
        /// <returns>Cell range marked with middle gray background and white bold text.</returns>
        public virtual void AddSubSectionHeadingRow(IXLWorksheet ws, int r, int fc, string desc, int lc = 0)
        {
            if (lc > 0)
            {
                IXLRange rng = ws.Range(r, fc, r, lc);
                rng.Cells().Style.Fill.SetBackgroundColor(XLColor.FromArgb(255, 189, 210, 229));
                rng.Cells().Style.Font.FontColor = XLColor.FromArgb(255, 41, 70, 127);
                rng.Cells().Style.Font.Bold = true;
            }
            ws.Cell(r, fc).SetValue(desc);
        }

        /// <summary>
        /// Add single rows to ws defining label and value pair with optional units.
        /// Optional cell format
        /// </summary>
        /// <param name="ws"></param>
        /// <param name="r">Row index to add row</param>
        /// <param name="c">Column index to add row</param>
        /// <param name="desc">Summary description or columns header </param>
        /// <param name="val">Summary result value or regional format value</param>
        /// <param name="units">Summary result units</param>
        /// <param name="cellFormat">Optional cell format string</param>
        /// <param name="note">Note indicator symbol if applicable.</param>
        public virtual void AddSummaryRow(IXLWorksheet ws, int r, int c, string desc = null, float? val = null,
                                          string units = null, string note = null, string cellFormat = null)
        {
            if (!string.IsNullOrEmpty(desc))
            {
                // The "@" format (built-in id 49) stores labels as text, so entries such as
                // numbers or dates in resource strings are not converted by Excel.
                ws.Cell(r, c).Style.NumberFormat.SetFormat("@");
                ws.Cell(r, c).Style.NumberFormat.NumberFormatId = 49;
                ws.Cell(r, c).SetValue(desc).SetDataType(XLDataType.Text);
            }
            // Each optional cell still advances the column, so value, units and note always land
            // in fixed columns c+1, c+2 and c+3 even when earlier cells are left blank.
            c++;
            if (val != null)
            {
                ws.Cell(r, c).SetValue(val); // Some values are greater than 8 characters.
                if (!string.IsNullOrEmpty(cellFormat))
                    ws.Cell(r, c).Style.NumberFormat.Format = cellFormat;
            }
            c++;
            if (!string.IsNullOrEmpty(units))
            {
                ws.Cell(r, c).Style.NumberFormat.SetFormat("@");
                ws.Cell(r, c).Style.NumberFormat.NumberFormatId = 49;
                ws.Cell(r, c).SetValue(units).SetDataType(XLDataType.Text);
            }
            c++;
            if (!string.IsNullOrEmpty(note))
            {
                ws.Cell(r, c).Style.NumberFormat.SetFormat("@");
                ws.Cell(r, c).Style.NumberFormat.NumberFormatId = 49;
                ws.Cell(r, c).SetValue(note).SetDataType(XLDataType.Text);
            }
        }


        /// <summary>
        /// Add single rows to ws defining label and value pair with optional date, time, and units.
        /// Optional cell format
        /// </summary>
        /// <param name="ws"></param>
        /// <param name="r">Row index to add row</param>
        /// <param name="c">Column index to add row</param>
        /// <param name="desc">Summary description or columns header </param>
        /// <param name="val">Summary result value or regional format value</param>
        /// <param name="cellFormat">Optional cell format string</param>
        /// <param name="units">Summary result units</param>
        /// <param name="dateTime">Summary result date and time</param>
        /// <param name="dateTimeFormat">Date and Time cell format</param>
        public virtual void AddSummaryRow(IXLWorksheet ws, int r, int c, string desc, float? val, string cellFormat,
                                          string units, DateTime dateTime, string dateTimeFormat = null)
        {

            if (!string.IsNullOrEmpty(desc))
            {
                ws.Cell(r, c).Style.NumberFormat.SetFormat("@");
                ws.Cell(r, c).Style.NumberFormat.NumberFormatId = 49;
                ws.Cell(r, c).SetValue(desc).SetDataType(XLDataType.Text);
            }
            c++;
            if (val != null)
            {

                ws.Cell(r, c).SetValue(val); // Some values are greater than 8 characters.
                if (!string.IsNullOrEmpty(cellFormat))
                    ws.Cell(r, c).Style.NumberFormat.Format = cellFormat;
            }
            c++;
            if (!string.IsNullOrEmpty(units))
            {
                ws.Cell(r, c).Style.NumberFormat.SetFormat("@");
                ws.Cell(r, c).Style.NumberFormat.NumberFormatId = 49;
                ws.Cell(r, c).SetValue(units).SetDataType(XLDataType.Text);
            }
            c++;
            // The date cell is written even when dateTimeFormat is null.
            ws.Cell(r, c).SetValue(dateTime).Style.DateFormat.Format = dateTimeFormat;

        }


        /// <summary>
        /// Add single rows to ws defining label and value pair with optional date, time, and units.
        /// </summary>
        /// <param name="ws"></param>
        /// <param name="r">Row index to add row</param>
        /// <param name="c">Column index to add row</param>
        /// <param name="desc">Summary description or columns header </param>
        /// <param name="val1">First value</param>
        /// <param name="val2">Second value</param>
        /// <param name="val3">Third value</param>
        /// <param name="cellFormat">Optional cell format string</param>
        /// <param name="units">Summary result units</param>
        public virtual void AddSummaryRow(IXLWorksheet ws, int r, int c, string desc, float val1, float val2, float val3, string cellFormat, string units)
        {
            if (!string.IsNullOrEmpty(desc))
            {
                ws.Cell(r, c).Style.NumberFormat.SetFormat("@");
                ws.Cell(r, c).Style.NumberFormat.NumberFormatId = 49;
                ws.Cell(r, c).SetValue(desc).SetDataType(XLDataType.Text); 
            }
            c++;
            // Values are always written in this overload, with units repeated after each of the
            // three values, filling six columns from c+1 to c+6.
            IXLCell cell1 = ws.Cell(r, c).SetValue(val1);
            cell1.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            if (!string.IsNullOrEmpty(cellFormat))
                ws.Cell(r, c).Style.NumberFormat.Format = cellFormat;
            c++;
            if (!string.IsNullOrEmpty(units))
            {
                ws.Cell(r, c).Style.NumberFormat.SetFormat("@");
                ws.Cell(r, c).Style.NumberFormat.NumberFormatId = 49;
                IXLCell cell2 = ws.Cell(r, c).SetValue(units).SetDataType(XLDataType.Text);
                cell2.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            }
            c++;
            IXLCell cell3 = ws.Cell(r, c).SetValue(val2);
            cell3.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            if (!string.IsNullOrEmpty(cellFormat))
                ws.Cell(r, c).Style.NumberFormat.Format = cellFormat;
            c++;
            if (!string.IsNullOrEmpty(units))
            {
                ws.Cell(r, c).Style.NumberFormat.SetFormat("@");
                ws.Cell(r, c).Style.NumberFormat.NumberFormatId = 49;
                IXLCell cell4 = ws.Cell(r, c).SetValue(units).SetDataType(XLDataType.Text);
                cell4.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            }
            c++;
            IXLCell cell5 = ws.Cell(r, c).SetValue(val3);
            cell5.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            if (!string.IsNullOrEmpty(cellFormat))
                ws.Cell(r, c).Style.NumberFormat.Format = cellFormat;
            c++;
            if (!string.IsNullOrEmpty(units))
            {
                ws.Cell(r, c).Style.NumberFormat.SetFormat("@");
                ws.Cell(r, c).Style.NumberFormat.NumberFormatId = 49;
                IXLCell cell6 = ws.Cell(r, c).SetValue(units).SetDataType(XLDataType.Text);
                cell6.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            }
        }

        /// <summary>
        ///  Add single rows to ws defining up to 11 values.
        /// </summary>
        /// <param name="ws"></param>
        /// <param name="r">Row index to add row</param>
        /// <param name="c">Column index to add row</param>
        /// <param name="col1">Cell First value</param>
        /// <param name="col2">Cell Second value</param>
        /// <param name="col3">Cell Third value</param>
        /// <param name="col4">Cell Fourth value</param>
        /// <param name="col5">Cell Fifth value</param>
        /// <param name="col6">Cell Sixth value</param>
        /// <param name="col7">Cell Seventh value</param>
        /// <param name="col8">Cell Eight value</param>
        /// <param name="col9">Cell Ninth value</param>
        /// <param name="col10">Cell Tenth value</param>
        /// <param name="col11">Cell Eleventh value</param>
        public virtual void AddSummaryRow(IXLWorksheet ws, int r, int c, string col1, string col2, string col3 = "",
        string col4 = "", string col5 = "", string col6 = "",
        string col7 = "", string col8 = "", string col9 = "",
        string col10 = "", string col11 = "")
        {

            if (!string.IsNullOrEmpty(col1))
            {
                ws.Cell(r, c).Style.NumberFormat.SetFormat("@");
                ws.Cell(r, c).Style.NumberFormat.NumberFormatId = 49;
                ws.Cell(r, c).SetValue(col1).SetDataType(XLDataType.Text);
            }
            c++;
            if (!string.IsNullOrEmpty(col2))
            {
                ws.Cell(r, c).Style.NumberFormat.SetFormat("@");
                ws.Cell(r, c).Style.NumberFormat.NumberFormatId = 49;
                ws.Cell(r, c).SetValue(col2).SetDataType(XLDataType.Text);
            }
            c++;
            if (!string.IsNullOrEmpty(col3))
            {
                ws.Cell(r, c).Style.NumberFormat.SetFormat("@");
                ws.Cell(r, c).Style.NumberFormat.NumberFormatId = 49;
                ws.Cell(r, c).SetValue(col3).SetDataType(XLDataType.Text);
            }
            c++;
            if (!string.IsNullOrEmpty(col4))
            {
                ws.Cell(r, c).Style.NumberFormat.SetFormat("@");
                ws.Cell(r, c).Style.NumberFormat.NumberFormatId = 49;
                ws.Cell(r, c).SetValue(col4).SetDataType(XLDataType.Text);
            }
            c++;
            if (!string.IsNullOrEmpty(col5))
            {
                ws.Cell(r, c).Style.NumberFormat.SetFormat("@");
                ws.Cell(r, c).Style.NumberFormat.NumberFormatId = 49;
                ws.Cell(r, c).SetValue(col5).SetDataType(XLDataType.Text);
            }
            c++;
            if (!string.IsNullOrEmpty(col6))
            {
                ws.Cell(r, c).Style.NumberFormat.SetFormat("@");
                ws.Cell(r, c).Style.NumberFormat.NumberFormatId = 49;
                ws.Cell(r, c).SetValue(col6).SetDataType(XLDataType.Text); ;
            }
            c++;
            if (!string.IsNullOrEmpty(col7))
            {
                ws.Cell(r, c).Style.NumberFormat.SetFormat("@");
                ws.Cell(r, c).Style.NumberFormat.NumberFormatId = 49;
                ws.Cell(r, c).SetValue(col7).SetDataType(XLDataType.Text);
            }
            c++;
            if (!string.IsNullOrEmpty(col8))
            {
                ws.Cell(r, c).Style.NumberFormat.SetFormat("@");
                ws.Cell(r, c).Style.NumberFormat.NumberFormatId = 49;
                ws.Cell(r, c).SetValue(col8).SetDataType(XLDataType.Text);
            }
            c++;
            if (!string.IsNullOrEmpty(col9))
            {
                ws.Cell(r, c).Style.NumberFormat.SetFormat("@");
                ws.Cell(r, c).Style.NumberFormat.NumberFormatId = 49;
                ws.Cell(r, c).SetValue(col9).SetDataType(XLDataType.Text);
            }
            c++;
            if (!string.IsNullOrEmpty(col10))
            {
                ws.Cell(r, c).Style.NumberFormat.SetFormat("@");
                ws.Cell(r, c).Style.NumberFormat.NumberFormatId = 49;
                ws.Cell(r, c).SetValue(col10).SetDataType(XLDataType.Text);
            }
            c++;
            if (!string.IsNullOrEmpty(col11))
            {
                ws.Cell(r, c).Style.NumberFormat.SetFormat("@");
                ws.Cell(r, c).Style.NumberFormat.NumberFormatId = 49;
                ws.Cell(r, c).SetValue(col11).SetDataType(XLDataType.Text);
            }
        }

        /// <summary>
        /// Add single row to ws defining string description with up to 2 optional values in tabular two column format.
        /// </summary>
        /// <param name="ws"></param>
        /// <param name="r">Row index to add row</param>
        /// <param name="c">Column index of initial cell</param>
        /// <param name="col1">First value displayed in 2nd and 3rd column</param>
        /// <param name="col2">Optional secondary value</param>
        /// <param name="col3">Optional tertiary value</param>
        public virtual void AddSummaryRow(IXLWorksheet ws, int r, int c,
                                          string col1, int? col2 = null, float? col3 = null)
        {
            if (!string.IsNullOrEmpty(col1))
            {
                ws.Cell(r, c).Style.NumberFormat.SetFormat("@");
                ws.Cell(r, c).Style.NumberFormat.NumberFormatId = 49;
                ws.Cell(r, c).SetValue(col1).SetDataType(XLDataType.Text);
            }
            c++;
            if (col2 != null)
                ws.Cell(r, c).SetValue(col2);
            c++;
            if (col3 != null)
                ws.Cell(r, c).SetValue(col3);
        }

        /// <summary>
        /// Add a single row to a worksheet and populate it with up to 6 consecutive column pairs.
        /// Each pair contains one 
        /// </summary>
        /// <param name="ws"></param>
        /// <param name="r">Summary description or columns header </param>
        /// <param name="c">Summary description or columns header </param>
        /// <param name="desc">Summary description or columns header </param>
        /// <param name="col2">Summary result value or regional format value</param>
        /// <param name="col3">Optional value in 4 column pair.  This is to support peak marker data with value and timestamp pairs</param>
        /// <param name="col4">Optional value in 4 column pair.  This is to support peak marker data with value and timestamp pairs</param>
        /// <param name="col5">Optional value in 4 column pair.  This is to support peak marker data with value and timestamp pairs</param>
        /// <param name="units">Summary results units label - always assumed to be paired with primary value (col2)</param>
        public virtual void AddSummaryRow(IXLWorksheet ws, int r, int c, string desc,
                                          float? col2 = null, float? col3 = null,
                                          float? col4 = null, float? col5 = null,
                                          string units = "", float limit = float.PositiveInfinity, string alt = "")
        {
            if (!string.IsNullOrEmpty(desc))
            {
                // Labels containing these tokens are written as rich text: the first character at
                // size 14 and the rest at size 6, giving a letter with a small trailing subscript.
                // Matching is case-sensitive.
                if (desc.Contains("RMS") || desc.Contains("PEAK") || desc.Contains("MAX") || desc.Contains("MIN"))
                {
                    IXLCell theCell = ws.Cell(r, c);
                    theCell.SetValue(desc);
                    theCell.RichText.Substring(0, 1).SetFontSize(14);
                    theCell.RichText.Substring(1).SetFontSize(6);
                }
                else
                {
                    ws.Cell(r, c).Style.NumberFormat.SetFormat("@");
                    ws.Cell(r, c).Style.NumberFormat.NumberFormatId = 49;
                    ws.Cell(r, c).SetValue(desc).SetDataType(XLDataType.Text);
                }
            }
            c++;
            if (col2 != null)
            {
                // Values at or above limit are written as the alt text instead. The default limit
                // of positive infinity lets every finite value through, but NaN fails the
                // comparison and also becomes alt.
                if (col2 < limit)
                    ws.Cell(r, c).SetValue(col2);
                else
                    ws.Cell(r, c).SetValue(alt);
            }
            c++;
            if (col3 != null)
            {
                if (col3 < limit)
                    ws.Cell(r, c).SetValue(col3);
                else
                    ws.Cell(r, c).SetValue(alt);
            }
            c++;
            if (col4 != null)
            {
                if (col4 < limit)
                    ws.Cell(r, c).SetValue(col4);
                else
                    ws.Cell(r, c).SetValue(alt);
            }
            c++;
            if (col5 != null)
            {
                if (col5 < limit)
                    ws.Cell(r, c).SetValue(col5);
                else
                    ws.Cell(r, c).SetValue(alt);
            }
            c++;
            if (!string.IsNullOrEmpty(units))
            {
                ws.Cell(r, c).Style.NumberFormat.SetFormat("@");
                ws.Cell(r, c).Style.NumberFormat.NumberFormatId = 49;
                ws.Cell(r, c).SetValue(units).SetDataType(XLDataType.Text);
            }

        }

        /// <summary>
        /// Add a single row to a worksheet and populate it with up to 7 consecutive columns.
        /// </summary>
        /// <param name="ws"></param>
        /// <param name="r">Summary description or columns header </param>
        /// <param name="c">Summary description or columns header </param>
        /// <param name="desc">Summary description or columns header </param>
        /// <param name="date">Summary results value #1</param>
        /// <param name="time">Summary results value #1</param>
        /// <param name="col4">Optional value in 4 column pair.  This is to support peak marker data with value and timestamp pairs</param>
        /// <param name="col5">Optional value in 4 column pair.  This is to support peak marker data with value and timestamp pairs</param>
        /// <param name="col6">Optional value in 4 column pair.  This is to support peak marker data with value and timestamp pairs</param>
        /// <param name="col7">Optional value in 4 column pair.  This is to support peak marker data with value and timestamp pairs</param>
        /// <param name="units">Summary results units label - always assumed to be paired with primary value (col2)</param>
        public virtual void AddSummaryRow(IXLWorksheet ws, int r, int c, string desc,
                                          DateTime date, DateTime time,
                                          float? col4 = null, float? col5 = null, float? col6 = null, float? col7 = null,
                                          string units = "")
        {
            if (!string.IsNullOrEmpty(desc))
            {
                ws.Cell(r, c).Style.NumberFormat.SetFormat("@");
                ws.Cell(r, c).Style.NumberFormat.NumberFormatId = 49;
                ws.Cell(r, c).SetValue(desc).SetDataType(XLDataType.Text);
            }
            c++;
            // Dates before LDConstants.Epoch leave the cell blank. Values are written as
            // culture-formatted short strings, not as Excel dates.
            if (date >= LDConstants.Epoch)
                ws.Cell(r, c).SetValue(date.ToShortDateString());
            c++;
            if (time >= LDConstants.Epoch)
                ws.Cell(r, c).SetValue(time.ToShortTimeString());
            c++;
            if (col4 != null)
                ws.Cell(r, c).SetValue(col4);
            c++;
            if (col5 != null)
                ws.Cell(r, c).SetValue(col5);
            c++;
            if (col6 != null)
                ws.Cell(r, c).SetValue(col6);
            c++;
            if (col7 != null)
                ws.Cell(r, c).SetValue(col7);
            c++;
            if (!string.IsNullOrEmpty(units))
            {
                ws.Cell(r, c).Style.NumberFormat.SetFormat("@");
                ws.Cell(r, c).Style.NumberFormat.NumberFormatId = 49;
                ws.Cell(r, c).SetValue(units).SetDataType(XLDataType.Text);
            }
        }

        /// <summary>
        /// Add a single row to a worksheet with a datetime and an optional worksheet Cell format supporting peak marker details
        /// </summary>
        /// <param name="ws"></param>
        /// <param name="r">Row of the worksheet</param>
        /// <param name="c">Column of the worksheet</param>
        /// <param name="desc">Row description</param>
        /// <param name="val">Row value</param>
        /// <param name="cellFormat">Worksheet Cell format</param>
        public virtual void AddSummaryRow(IXLWorksheet ws, int r, int c, string desc,
                                          DateTime val, string cellFormat = null)
        {
            if (!string.IsNullOrEmpty(desc))
            {
                ws.Cell(r, c).Style.NumberFormat.SetFormat("@");
                ws.Cell(r, c).Style.NumberFormat.NumberFormatId = 49;
                ws.Cell(r, c).SetValue(desc).SetDataType(XLDataType.Text);
            }
            c++;
            ws.Cell(r, c).SetValue(val);
            if (!string.IsNullOrEmpty(cellFormat))
                ws.Cell(r, c).Style.DateFormat.Format = cellFormat;
        }

        /// <summary>
        /// Add a single row to a worksheet with a timespan and an optional worksheet Cell format supporting Daylight Exposure time value
        /// </summary>
        /// <param name="ws"></param>
        /// <param name="r">Row of the worksheet</param>
        /// <param name="c">Column of the worksheet</param>
        /// <param name="desc">Row description</param>
        /// <param name="val">Row value</param>
        /// <param name="cellFormat">Worksheet Cell format</param>
        public virtual void AddSummaryRow(IXLWorksheet ws, int r, int c, string desc,
                                          TimeSpan val, string cellFormat = null)
        {
            if (!string.IsNullOrEmpty(desc))
            {
                ws.Cell(r, c).Style.NumberFormat.SetFormat("@");
                ws.Cell(r, c).Style.NumberFormat.NumberFormatId = 49;
                ws.Cell(r, c).SetValue(desc).SetDataType(XLDataType.Text);
            }
            c++;
            ws.Cell(r, c).SetValue(val);
            if (!string.IsNullOrEmpty(cellFormat))
                ws.Cell(r, c).Style.DateFormat.Format = cellFormat;
        }

        /// <summary>
        /// Initialize under range histogram data buffers
        /// </summary>
        /// <returns>Task for async execution.</returns>
        public virtual Task InitUnderRangeArrays()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Add over/under range format for Broadband
        /// </summary>
        /// <param name="col"></param>
        /// <param name="ndx">Broadband index in arrays.  Weightings are 0, 1-14 in A, C, Z with both peak and RMS.</param>
        /// <param name="fmt"></param>
        /// <returns></returns>
        public virtual Task AddBroadbandConditionalFormat(int col, int ndx, FormatType fmt = FormatType.UnderRange)
        {
            // This overload always uses the RMS under-range threshold. Call the isRms overload
            // with false to get the peak threshold.
            return AddBroadbandConditionalFormat(col, ndx, true, fmt);
        }

        public virtual Task AddBroadbandConditionalFormat(int col, int ndx, bool isRms, FormatType fmt = FormatType.UnderRange)
        {
            LDConditionalFormat encoding = new LDConditionalFormat
            {
                ColFirst = col,
                ColLast = col,
                ValOne = isRms ? BroadbandUnderRangeRms[ndx] : BroadbandUnderRangePeak[ndx],
                fmtId = fmt
            };
            BroadbandUnderRangeFormat.Add(encoding);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Add under range format for Oba - including Oba Live Noise, TMS calculation columns
        /// </summary>
        /// <param name="band">Data bandwidth</param>
        /// <param name="col">Indix of column where change is required</param>
        /// <param name="ndx">Oba index in arrays.  For full octave, 0-7 for 16, 32, 125, 250, 500, 1000, 2000, 4000</param>
        /// <param name="fmt"></param>
        /// <returns></returns>
        public virtual Task AddObaConditionalFormat(ObaBandwidth band, int col, int ndx, FormatType fmt = FormatType.UnderRange)
        {
            LDConditionalFormat encoding = new LDConditionalFormat
            {
                ColFirst = col,
                ColLast = col,
                fmtId = fmt
            };
            // Bandwidths other than full and third octave add nothing, and the format is
            // discarded.
            switch (band)
            {
                case ObaBandwidth.FullOctave:
                    encoding.ValOne = ObaUnderRangeFullOctave[ndx];
                    ObaFullUnderRangeFormat.Add(encoding);
                    break;
                case ObaBandwidth.ThirdOctave:
                    encoding.ValOne = ObaUnderRangeThirdOctave[ndx];
                    ObaThirdUnderRangeFormat.Add(encoding);
                    break;
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Do not allow worksheet names to be greater than 31 characters per the spreadsheet standards
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public string LimitWorksheetNameLength(string name)
        {
            // Names over 31 characters keep the first 15 and last 15 characters joined by a single
            // ellipsis character, giving exactly 31. Names of 31 or fewer are returned unchanged.
            // A null name throws here.
            name = (name.Length > 31) ? name.Substring(0, 15) + "…" + name.Substring(name.Length - 15, 15) : name;
            return name;
        }

        /// <summary>
        /// Add style values for number formatting of ObaConditional format tags - otherwise spreadsheet checkers complain about missing attributes
        /// </summary>
        /// <param name="fileName"></param>
        public virtual void UpdateConditionalFormatting(string fileName)
        {
            try
            {
                using (SpreadsheetDocument document = SpreadsheetDocument.Open(fileName, true))
                {
                    WorkbookPart workbookPart = document.WorkbookPart;
                    foreach (Sheet sheet in workbookPart.Workbook.Sheets)
                    {
                        var worksheetPart = (WorksheetPart)workbookPart.GetPartById(sheet.Id);
                        foreach (ConditionalFormatting format in worksheetPart.Worksheet.Descendants<ConditionalFormatting>())
                        {
                            var rules = format.Descendants<ConditionalFormattingRule>().Where(x => x.Type == "cellIs");
                            foreach (ConditionalFormattingRule rule in rules)
                            {
                                foreach (Formula formula in rule.Descendants<Formula>())
                                    formula.Text = formula.Text.Replace(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, ".");
                            }
                        }

                        worksheetPart.Worksheet.Save();
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// If any worksheets have Excel windows frozen view across the top, then make the focus view cell A1, not last row with data.
        /// </summary>
        /// <param name="fileName"></param>
        public virtual void SetPaneForSheetsWithFrozenRows(string fileName)
        {
            using (SpreadsheetDocument document = SpreadsheetDocument.Open(fileName, true))
            {
                try
                {
                    WorkbookPart workbookPart = document.WorkbookPart;
                    foreach (WorksheetPart worksheetPart in workbookPart.WorksheetParts)
                    {
                        SheetView sheetView = worksheetPart.Worksheet.GetFirstChild<SheetViews>()?.GetFirstChild<SheetView>();
                        // sheetView is null when a worksheet has no SheetViews, and the resulting
                        // exception is caught below, which silently ends the pass before Save.
                        // Earlier sheets are then left unsaved.
                        if (sheetView.Pane != null)
                        {
                            if (sheetView.Pane.State == PaneStateValues.Frozen ||
                                sheetView.Pane.State == PaneStateValues.FrozenSplit)
                                sheetView.Pane.ActivePane = PaneValues.BottomLeft;
                        }
                    }
                    workbookPart.Workbook.Save();
                    // Close is called inside the using block, and the using still disposes the
                    // document afterwards.
                    document.Close();

                }
                catch (Exception exc)
                {
                    // The message is built but not written anywhere. The method returns normally,
                    // so callers cannot tell the pane update failed.
                    var excMsg = $@"Exception occurred in SetPaneForSheetsWithFrozenRows().  Exc: {exc.Message}";
                    return;
                }
            }
        }

        /// <summary>
        /// Force resize of columns to avoid history columns to render as hashes ('#')
        /// </summary>
        /// <param name="ws">Worksheet to process.</param>
        public virtual void AdjustColumnWidths(IXLWorksheet ws)
        {
            var rng = ws.RangeUsed();
            // Columns from 1 to the used column count are fitted. If the used range does not start
            // in column A, trailing used columns are skipped. RangeUsed returns null on an empty
            // sheet, which throws here.
            ws.Columns(1, rng.ColumnCount()).AdjustToContents();
        }

        /// <summary>
        /// Set the font size of part of a cell's rich text, used for subscripts.
        /// </summary>
        /// <param name="cell"></param>
        /// <param name="begin"></param>
        /// <param name="len"></param>
        /// <param name="size"></param>
        public virtual void CellSubscript(IXLCell cell, int begin, int len = 0, int size = 9)
        {
            if (len == 0)
            {
                // A len of zero formats from begin to the end of the text.
                cell.RichText.Substring(begin).FontSize = size;
            }
            else
            {
                // Out-of-range requests are logged to the console and ignored instead of throwing
                // from RichText.Substring.
                if (begin + len <= cell.RichText.Length)
                {
                    cell.RichText.Substring(begin, len).FontSize = size;
                }
                else
                {
                    Console.WriteLine($@"Incorrect subscript formatting command: String={cell.RichText} Begin={begin}  End={begin + len}");
                }
            }
        }

        /// <summary>
        /// Validate and return weather value.
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        public virtual float ValidateWeatherValue(float val)
        {
            float result = LDConstants.InvalidVal;
            // Values with a magnitude of 1000 or more are replaced by LDConstants.InvalidVal, so
            // out-of-range readings are marked rather than written as numbers.
            if (Math.Abs(val) < 1000.0f)
                result = val;

            return result;
        }

        /// <summary>
        /// Fit the height of the record notes row to its contents.
        /// </summary>
        /// <param name="ws"></param>
        public virtual void AutoFitNotesRow(IXLWorksheet ws)
        {
            // Record.NoteRow must already point at a written row. A value of 0 or less is not a
            // valid ClosedXML row number.
            ws.Row(Record.NoteRow).AdjustToContents();
            // The height is cleared right after fitting, so the row falls back to automatic height
            // in Excel instead of keeping the measured value.
            ws.Row(Record.NoteRow).ClearHeight();
            ws.Row(Record.NoteRow).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Center);
        }

        /// <summary>
        /// Inserts the agency approval section.
        /// </summary>
        /// <param name="ws">IXL worksheet</param>
        /// <param name="r">Starting row for insertion</param>
        /// <param name="c">Starting column for insertion</param>
        /// <param name="agency">The agency.</param>
        /// <returns></returns>
        public int InsertAgencyApprovalSection(IXLWorksheet ws, int r, int c, IAgencyApprovalInfo agency)
        {
            if (agency != null && agency.HasAgencyApprovalOption)
            {
                // Order matters: row indexes saved below are used to highlight those value cells
                // once the seal is found invalid.
                var topRow = r; // Save for below
                // Add Agency Section heading here and merge 
                var rng = ws.Range(r, 1, r, 3);
                rng.Merge();
                rng.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                var desc = Resources.GIDS_agencyInfo + agency.AgencyAcronym;
                var width = GetHeaderColumnWidth();
                AddSectionHeadingRow(ws, r, 1, desc, width);
                
                r++;
                var valueRowStart = r;
                desc = Resources.GIDS_manufacturer;
                var value = "BrireTo";
                AddSummaryRow(ws, r, c, desc, value);
                
                r++;
                desc = Resources.GIDS_MODEL;
                value = agency.FullModelString;
                AddSummaryRow(ws, r, c, desc, value);
                r++;
                desc = Resources.GIDS_FIRMWARE_VERSION;
                value = agency.AgencyFirmwareVersion;
                AddSummaryRow(ws, r, c, desc, value);
                var fwVersionRow = r;
                r++;
                desc = Resources.GIDS_firmwareInstalled;
                value = TaldeFen.GetUnixTimeAsString(agency.Timestamp, 0, PreferredDateTimeFormat);
                AddSummaryRow(ws, r, c, desc, value);
                r++;
                desc = Resources.GIDS_hardwareVersion;
                var hwRevisionRow = r;
                // The hardware row is written only when there is a version or invalid hardware is
                // flagged. Otherwise r stays put and hwRevisionRow points at the preamplifier row.
                if (!string.IsNullOrEmpty(agency.HardwareVersion))
                {
                    AddSummaryRow(ws, r, c, desc, agency.HardwareVersion);
                    r++;
                }
                else if (agency.InvalidHardware)
                {
                    AddSummaryRow(ws, r, c, desc, Resources.GIDS_checkHwRevision);
                    r++;
                }
                desc = Resources.GIDS_PREAMPLIFIER;
                value = agency.PreampName;
                AddSummaryRow(ws, r, c, desc, value);
                var preampRow = r;
                r++;
                desc = Resources.GIDS_microphone;
                value = agency.MicrophoneInfo;
                // MicrophoneInfo must not be null, or Replace throws.
                value = value.Replace("Gain", Resources.GIDS_gain);
                AddSummaryRow(ws, r, c, desc, value);
                var microphoneRow = r;
                r++;
                desc = Resources.GIDS_lastCalibration;
                // A calibration time of zero means no calibration is recorded.
                if (agency.CalDateTime == 0)
                    value = Resources.GIDS_none;
                else
                {
                    Calibration calibration = new Calibration { CalibrationDate = agency.CalDateTime };
                    value = calibration.GetCalDateTimeString(PreferredDateTimeFormat);
                }
                AddSummaryRow(ws, r, c, desc, value);
                r++;
                desc = Resources.GIDS_certMicSensitivity;
                var sens = agency.CertifiedMicSensitivity;
                // Sensitivities outside (0.0001, 99990) are shown as not set rather than
                // formatted.
                if (sens > 0.0001f && sens < 99990f)
                {
                    (value, var note) = sens.TwoColSensitivity(true, LDConstants.TwoDecimals, false);
                    AddSummaryRow(ws, r, c, desc, value, note);
                }
                else
                {
                    AddSummaryRow(ws, r, c, desc, Resources.GIDS_notSet);
                }
                var certSensRow = r;
                r++;
                desc = Resources.GIDS_actualMicSensitivity;
                sens = agency.ActualMicSensitivity;
                if (sens > 0.0001f && sens < 99990f)
                {
                    (value, var note) = sens.TwoColSensitivity(true, LDConstants.TwoDecimals, false);
                    AddSummaryRow(ws, r, c, desc, value, note);
                }
                else
                {
                    AddSummaryRow(ws, r, c, desc, Resources.GIDS_notSet);
                }
                var actualSensRow = r;
                // Right-align the sensitivity values in the two value columns.
                ws.Range(r - 1, 2, r, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                r++;
                desc = Resources.GIDS_agencySeal;
                value = agency.SealValidString;
                AddSummaryRow(ws, r, c, desc, value);
                // Compares against the localized resource string, so SealValidString must come
                // from the same resources.
                if (Resources.GIDS_invalid == value)
                {
                    ws.Cell(r, 2).Style.Fill.SetBackgroundColor(XLColor.LightApricot).Font.FontColor = XLColor.Red;
                    ws.Cell(r, 2).Style.Font.Bold = true;
                    // Leaves one blank row between the seal row and the issue list.
                    r++;
                    r++;
                    ws.Cell(r, 1).SetValue(Resources.GIDS_missingReqsForValidPtbSeal);
                    ws.Cell(r, 1).Style.Font.Bold = true;
                    var issuesStartR = r;
                    if (agency.InvalidOption)
                    {
                        ws.Cell(r, 2).SetValue("• " + Resources.GIDS_enablePtbOption);
                        r++;
                    }
                    if (agency.InvalidFirmware)
                    {
                        ws.Cell(r, 2).SetValue("• " + Resources.GIDS_installPtbCertifiedFirmware);
                        ws.Cell(fwVersionRow, 2).Style.Fill.SetBackgroundColor(XLColor.LemonChiffon);
                        r++;
                    }
                    if (agency.InvalidHardware)
                    {
                        ws.Cell(r, 2).SetValue("• " + Resources.GIDS_hardwareNotApproved);
                        ws.Cell(hwRevisionRow, 2).Style.Fill.SetBackgroundColor(XLColor.LemonChiffon);
                        r++;
                    }
                    if (agency.InvalidMic)
                    {
                        ws.Cell(r, 2).SetValue("• " + Resources.GIDS_install377B02Microphone);
                        ws.Cell(microphoneRow, 2).Style.Fill.SetBackgroundColor(XLColor.LemonChiffon);
                        r++;
                    }
                    if (agency.InvalidMicCorrection)
                    {
                        ws.Cell(r, 2).SetValue(("• " + Resources.GIDS_setValidMicCorrection));
                        r++;
                    }
                    if (agency.InvalidMode)
                    {
                        ws.Cell(r, 2).SetValue(("• "  + Resources.GIDS_setInstrumentModeToSLM));
                        r++;
                    }
                    if (agency.InvalidNF30)
                    {
                        ws.Cell(r, 2).SetValue(("• " + Resources.GIDS_disableNF30Option));
                        r++;
                    }
                    if (agency.InvalidPreamp)
                    {
                        ws.Cell(r, 2).SetValue(("• " + Resources.GIDS_installApprovedPreamp));
                        ws.Cell(preampRow, 2).Style.Fill.SetBackgroundColor(XLColor.LemonChiffon);
                        r++;
                    }
                    if (agency.InvalidSensitivity)
                    {
                        ws.Cell(r, 2).SetValue(("• " + Resources.GIDS_setCertifiedMicSensitivity));
                        ws.Cell(certSensRow,2).Style.Fill.SetBackgroundColor(XLColor.LemonChiffon);
                        r++;
                    }
                    if (agency.InvalidCalibration)
                    {
                        ws.Cell(r, 2).SetValue(("• " + Resources.GIDS_actualMicSensitivityWithinLimit));
                        ws.Cell(actualSensRow, 2).Style.Fill.SetBackgroundColor(XLColor.LemonChiffon);
                        r++;
                    }
                    if (agency.InvalidMerged)
                    {
                        ws.Cell(r, 2).SetValue(("• " + Resources.GIDS_fileHasBeenMerged));
                        r++;
                    }
                    if (agency.InvalidParseError)
                    {
                        ws.Cell(r, 2).SetValue(("• " + Resources.GIDS_parseErrorSeeNote));
                        r++;
                    }
                    if (agency.TamperSigns)
                    {
                        ws.Cell(r, 2).SetValue(("• " + Resources.GIDS_AgencyValidationFailure));
                        r++;
                    }
                    // Highlight and identify possible sources of error
                    var issuesEndR = r - 1;
                    var issuesRng = ws.Range(issuesStartR, 2, issuesEndR, 2);
                    issuesRng.Style.Fill.SetBackgroundColor(XLColor.LemonChiffon).Alignment.Horizontal =
                        XLAlignmentHorizontalValues.Left;
                    for (int i = issuesStartR; i <= issuesEndR; i++)
                    {
                        // Each issue is merged over columns 2 to 5 and wrapped so long messages
                        // stay readable.
                        var issueRng = ws.Range(i, 2, i, 5);
                        issueRng.Merge();
                        issueRng.Style.Alignment.WrapText = true;
                    }
                    // Format agency validation Failure rows
                    ws.Range(valueRowStart, 2, issuesEndR, 2).Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                    ws.Range(issuesStartR, 2, issuesEndR, 2).Style.Font.FontColor = XLColor.FromArgb(204, 0, 0);
                } // end if not valid
                // Leaves a blank row after the section. Without an agency option, r is returned
                // unchanged.
                r++;
                r++;
            }
            return r;
        }

        #region Population Utilties

        /// <summary>
        /// Count the number of bits that are set in an unsigned integer.
        /// </summary>
        /// <param name="value">The unsigned integer to be evaluated.</param>
        /// <returns>The number of set bits in the unsigned integer.</returns>
        protected int CountBits(uint value)
        {
            int count = 0;
            while (value != 0)
            {
                count++;
                // Clears the lowest set bit each pass, so the loop runs once per set bit rather
                // than once per bit position. Example: 0b1011 takes 3 passes.
                value &= value - 1;
            }

            return count;
        }

        /// <summary>
        /// Inserts and formats a single row into the worksheet for displaying if there was a parse error.
        /// If there was no parse error, nothing is written.  Based on a prefix containing a query expression of 
        /// == to select all rows if there is a match.  Fully designed around the applicable resource string in XLSX Readers.
        /// </summary>
        /// <param name="worksheet">The worksheet upon which to write the row.</param>
        /// <param name="errorOfInterest">The parse error of interest.</param>
        /// <param name="row">Zero-based index of row to be written.</param>
        /// <param name="message">Possible user specific message to be displayed.  Default is dictionary string lookup.</param>
        /// <returns>The next row index (row+1) to write in the worksheet.</returns>
        protected int InsertParseErrorRow(IXLWorksheet worksheet, ParseError errorOfInterest, int row, string message = "")
        {
            // Only the deletedData flag is tested. errorOfInterest does not affect the result.
            if (Record.ParseErrors.HasFlag(ParseError.deletedData))
            {
                message = string.IsNullOrEmpty(message) ? Resources.GIDS_dataOmitted : message;
                AddSummaryRow(worksheet, row, 1, message, "");
                worksheet.Range(row, 1, row, 10).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
                // Merging columns 1 to 10 lets the message run across the row without wrapping.
                worksheet.Range(row, 1, row, 10).Merge().Style.Alignment.WrapText = false;
                row++;
            }

            return row;
        }

        /// <summary>
        /// Writes and formats a row with content indicating the G4 Version used for export.
        /// </summary>
        /// <param name="worksheet">The worksheet to modify.</param>
        /// <param name="row">The row to be written.</param>
        /// <param name="col">The column initiating the write.  Caption will be written in col, data in col+1.</param>
        /// <returns>The next row to be written in the worksheet.</returns>
        protected int InsertG4VersionRow(IXLWorksheet worksheet, int row, int col)
        {
            var desc = "G4 " + Resources.GIDS_version;
            // Trim removes the trailing space when BuildType is empty.
            var vers = BuildConstants.BuildVersion + " " + BuildConstants.BuildType;
            vers = vers.Trim();
            AddSummaryRow(worksheet, row, col, desc, vers);
            row++;
            return row;
        }
        #endregion

        /// <summary>
        /// Gets maximum rows per sheet capped by a computed byte-based limit and the Excel row cap.
        /// </summary>
        /// <param name="columnCount">The worksheet column count to use in the computation.</param>
        /// <returns>The maximum rows per sheet capped by a computed byte-based limit and the Excel row cap.</returns>
        /// <exception cref="System.ArgumentOutOfRangeException">Thrown if the parameter is less than or equal to zero.</exception>
        public int GetMaxRowsPerSheet(int columnCount)
        {
            // Guards the division below; zero columns would divide by zero.
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(columnCount);
            var bytesPerRow = columnCount * LDConstants.EstimatedBytesPerCell;
            // Integer division floors, so a sheet never exceeds the byte budget. The result is
            // zero if bytesPerRow is greater than ByteLimitPerSheet, and columnCount *
            // EstimatedBytesPerCell can overflow for very wide sheets.
            var rowsByBytes = LDConstants.ByteLimitPerSheet / bytesPerRow;
            // The byte-based estimate is never allowed to exceed the Excel row limit.
            return Math.Min(LDConstants.MaxExcelRows, rowsByBytes);
        }

        /// <summary>
        /// Gets maximum rows by sheet based on column count but rounded down to nearest hundred.
        /// </summary>
        /// <param name="columnCount">The worksheet column count to use in the computation.</param>
        /// <returns>The maximum rows per sheet rounded to the applicable capped limit.</returns>
        public int GetCappedRowsPerSheet(int columnCount)
        {
            var maxRowsPerSheet = GetMaxRowsPerSheet(columnCount);
            if (maxRowsPerSheet <= LDConstants.CappedLimit)
                return maxRowsPerSheet;
            // Rounds down to a whole multiple of CappedLimit. Example with CappedLimit 100:
            // 1_048_576 becomes 1_048_500. Values at or below the limit are returned unrounded so
            // the result never drops to zero.
            return maxRowsPerSheet - (maxRowsPerSheet % LDConstants.CappedLimit);
        }

        /// <summary>
        /// Gets number of sheets needed to split surface for supported record count.
        /// </summary>
        /// <param name="totalRecords">The total number of records to be split across sheets.</param>
        /// <param name="rowsPerSheet">The maximum number of rows per sheet to put in sheets.</param>
        /// <returns>The number of sheets needed to split the the count of all records by the 
        /// number of rows per.</returns>
        /// <exception cref="System.ArgumentOutOfRangeException">Thrown if the second parameter is less than or equal to zero.</exception>
        public int GetNeededSheetCount(int totalRecords, int rowsPerSheet)
        {
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(rowsPerSheet);
            // No records need no sheets, and a negative total is treated the same as zero here
            // rather than thrown, unlike GetBalancedRowsPerSheet.
            if (totalRecords <= 0)
                return 0;
            // Ceiling division without floating point. Example: 2050 records at 700 rows gives
            // (2050 + 699) / 700 = 3 sheets. A total near int.MaxValue plus rowsPerSheet can
            // overflow.
            return (totalRecords + rowsPerSheet -1)/ rowsPerSheet;
        }

        /// <summary>
        /// Gets rows by sheet and number of sheets to balance data across Excel workbooks.
        /// </summary>
        /// <param name="totalRecords">The total records that have to be written into the entire set.</param>
        /// <param name="columnCount">The column count to be used to assess worksheet width.</param>
        /// <returns>Rows per sheet (uncommon in paging though can have meaning for balacing data), and 
        /// the actual sheet count to use to accomodate all required data.</returns>
        /// <exception cref="System.ArgumentOutOfRangeException">Thrown if either parameter is less than or equal to zero.</exception>
        public (int RowsPerSheet, int TotalSheets) GetBalancedRowsPerSheet(int totalRecords, int columnCount)
        {
            ArgumentOutOfRangeException.ThrowIfNegative(totalRecords);
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(columnCount);
            var result = (rowsPerSheet: 0, sheets: 0);

            // Returns (0, 0) for no records so GetNeededSheetCount and the loop never run with a
            // zero total.
            if (totalRecords == 0)
                return result;

            int cappedRowsPerSheet = GetCappedRowsPerSheet(columnCount);
            int neededSheets = GetNeededSheetCount(totalRecords, cappedRowsPerSheet);
            int rowsPerSheet = cappedRowsPerSheet;
            // Rows left for the final sheet after every earlier sheet is filled to rowsPerSheet.
            // It is always between 1 and rowsPerSheet because neededSheets is a ceiling division.
            int lastSheetRows = totalRecords - (rowsPerSheet * (neededSheets - 1));
            // Shrinks the page size one CappedLimit step at a time while the last sheet would hold
            // less than a full step below the current size, so rows spread more evenly across
            // sheets. It stops once a single sheet holds everything (lastSheetRows equals
            // totalRecords) or the size falls below CappedLimit. Example with CappedLimit 100,
            // capped size 1000 and 2050 records: 3 sheets leave 50 on the last; at 900, 3 sheets
            // leave 250; at 800, 450; at 700, 650 is no longer below 600, so the result is 700
            // rows and 3 sheets.
            while (lastSheetRows < totalRecords && lastSheetRows < rowsPerSheet - LDConstants.CappedLimit && rowsPerSheet >= LDConstants.CappedLimit)
            {
                rowsPerSheet -= LDConstants.CappedLimit;
                neededSheets = GetNeededSheetCount(totalRecords, rowsPerSheet);
                lastSheetRows = totalRecords - (rowsPerSheet * (neededSheets - 1));
            }
            result = (rowsPerSheet, neededSheets);
            return result;
        }
        /// <summary>
        /// Implementation of IDisposable base class.
        /// </summary>
        /// <param name="disposing">
        /// True if being called from Dispose().
        /// False if called from a finalizer.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            // Only the flag is set. No resources are released here.
            if (!_isDisposed)
                _isDisposed = true;
        }

        /// <summary>
        /// Clean up this object and all nested resources.
        /// Should always call Close() or Dispose();
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // No finalizer needed in this class.
        }
        #endregion
    }
}
