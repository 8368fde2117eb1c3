namespace BrireTo.SDK.PrileNix;

using System;
using System.Collections.Generic;
using System.Data;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using ClosedXML.Excel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Base;
using Interface;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LorvaDex.Legacy;



public partial class SlmXlsxExport : XlsxExportBase<ISlmRecord>, ISlmXlsxExport
{

    public int GustCol { get; set; }
    public IList<string> GustVals { get; set; }
    public int AveWindDirCol { get; set; }
    public IList<string> AwdVals { get; set; }
    public DateTime StartTime { get; set; }

    /// <summary>
    /// If true, the first column of the overload column in the TimeHistory worksheet will
    /// show the instrument that the overload is on for the given interval (e.g. Slm_1)
    /// </summary>
    public bool ShowTimeHistoryObaOverloadColumn { get; set; }

    /// <summary>
    /// If true, the XLSX file will not have Time History detail, only the summary
    /// </summary>
    public bool NoTableOutput { get; set; }

    public string RmsWeight { get; set; }
    public string PeakWeight { get; set; }
    public string Detector { get; set; }
    public string DetectorLong { get; set; }

    private readonly IList<XLColor> WeightShadings = new List<XLColor>
    {
        XLColor.FloralWhite,
        XLColor.Azure,
        XLColor.GhostWhite
    };

    private readonly string CR = Environment.NewLine;

    private const int COLUMN_OFFSET = 4;

    private readonly MarineMammalsProtection _mmProtection;

    /// <summary>
    /// The column where the sound record is applicable
    /// </summary>
    private int _soundRecordColumn;

    /// <summary>
    /// Whether or not the TMS(traveling microphone system) is enabled in the xlsx file
    /// </summary>
    private bool _tmsEnabled;

    /// <summary>
    /// Whether or not an event TMS occurred.
    /// </summary>
    private bool _eventTms;

    /// <summary>
    /// Whether or not the user has set Metrics -> Options in the Summary Worksheet to show the grouping headers(RMS, Peak, Peak-RMS)
    /// </summary>
    private static bool _groupMetrics;

    /// <summary>
    /// Whether or not the user has set Metrics -> Options in the Summary Worksheet to show TA + TB/OBA overload rows as a sum or separated
    /// </summary>
    private static bool _pinMetrics;

    private ProcessingType _marineMammalsMethod;
    private int _marineMammalColumn = 1;
    private float _audioCalibrationFactorForPcm16;
    private const string CalCheckMeasuredDbHeading = "Measured (dB)";
    private const string CalCheckReferenceDbHeading = "Reference (dB)";
    private const string CalCheckDifferenceHeading = "+/-";
    private const string CalCheckStateHeading = "State";
    private const string CalCheckUnderRangeText = "Under range";

    public SlmXlsxExport(string name, IDataStoreProvider dataStoreProvider, MarineMammalsProtection mmProtection, IPersistenceManager options, ISlmRecord record) : base(name, dataStoreProvider, options, record)
    {
        GustCol = 0;
        AveWindDirCol = 0;
        GustVals = new List<string>();
        AwdVals = new List<string>();
        // These flags are static, so building one export sets the grouping and pin options for
        // every instance that runs later.
        _groupMetrics = options?.Get("Options", "GroupMetrics", false) ?? false;
        _pinMetrics = options?.Get("Options", "PinMetrics", false) ?? false;

        _mmProtection = mmProtection;
    }

    public override string CreateWorkbook(object saxLock)
    {
        var path = string.Empty;
        // The empty workbook is created and styled, then disposed before ClosedXML reopens it from
        // the same path, so the file is not held open twice.
        using (var document = CreateEmptyWorkbook(ref path))
        {
            AddCustomStyles(document);
        }


        // Read on each build rather than in the constructor, so a change to the processing method
        // made after construction is picked up.
        _marineMammalsMethod = _mmProtection.ProcessingMethod;


        RmsWeight = Record.GetRmsWeightString();
        PeakWeight = Record.GetPeakWeightString();
        Detector = Record.GetDetectorString(false);
        DetectorLong = Record.GetDetectorString(true);


        // Runs before any sheet is built, because the sheets compare measured levels against these
        // decibel limits. The returned task completes synchronously, so it is not awaited.
        InitUnderRangeArrays();

        // The tables stay null unless the matching history is available; the streaming step checks
        // the same flags before using them.
        var eventTimeHistoryDataTable = (DataTable)null;
        var timeHistoryDataTable = (DataTable)null;
        using (var wb = new XLWorkbook(path, XLEventTracking.Disabled))
        {
            CreateSummarySheet(wb);

            if (Record.IsObaAvailable())
            {
                CreateObaSheet(wb);

                if (Record.IsSpectralLnAvailable())
                {
                    // Spectral Ln is skipped when the model name contains "lxt" in any letter
                    // case, even if the record reports it as available.
                    if (!Record.Model.ToLower().Contains("lxt"))
                    {
                        CreateSpectralLnSheet(wb);
                    }
                }
            }

            CreateSessionLogSheet(wb);
            if (Record.IsStatisticsAvailable())
            {
                // Ln tables at or below the legacy version use the older statistics layout.
                if (Record.LnInfo.version <= SlmConstants.LegacyLnTableVersion)
                {
                    CreateLegacyStatisticsSheet(wb);
                }
                else
                {
                    CreateStatisticsSheet(wb);
                }
            }

            if (Record.IsMeasurementHistoryAvailable())
            {
                CreateMeasurementHistorySheet(wb);
                if (Record.IsMeasSpectralLnAvailable())
                {
                    CreateMHSpectralLnExport(wb);
                }
            }

            if (Record.IsEventHistoryAvailable())
            {
                CreateEventHistorySheet(wb);
            }

            // Offline processing adds its own event history sheet before the summary results are
            // inserted. Every method other than None and Offline inserts the summary results only.
            switch (_marineMammalsMethod)
            {
                case ProcessingType.NotEnabled:
                    // With no marine-mammal processing, the shared cancel flag is reset so a later
                    // export does not start out cancelled.
                    MarineMammalsProtection.CancelProcessing = false;
                    break;
                case ProcessingType.ExtractEvents:
                    CreateMarineMammalEventHistory(wb);
                    InsertMarineMammalsIntoSummaryWorksheet(wb);
                    break;
                default:
                    InsertMarineMammalsIntoSummaryWorksheet(wb);
                    break;
            }

            var createEventWav = Record.IsEventTimeHistoryAvailable();
            var createTimeHistoryWav = Record.IsTimeHistoryAvailable();
            if (createEventWav)
            {
                eventTimeHistoryDataTable = CreateEventTimeHistorySheet(wb);
            }

            if (createTimeHistoryWav)
            {
                timeHistoryDataTable = CreateTimeHistorySheet(wb, ExportTab.TimeHistory);
            }


            // Everything built through ClosedXML is saved first; the time-history tables are
            // streamed into the saved file afterwards, so the SAX writes must come after SaveAs
            // and after the post-save patches to the same path.
            wb.SaveAs(path);
            // Conditional formatting is rewritten in the saved package only for localized output,
            // and so runs after the save.
            if (IsLocalized) UpdateConditionalFormatting(path);

            SetPaneForSheetsWithFrozenRows(path);

            // With no lock supplied, the time-history tables are still written into the file,
            // under a lock local to this call.
            if (createEventWav || createTimeHistoryWav)
            {
                // The streaming writes to the workbook file run under the caller's lock, so
                // callers that pass the same lock object never stream two workbooks at once.
                lock (saxLock ?? new object())
                {
                    if (createEventWav)
                    {
                        WriteEventTimeHistoryViaSax(eventTimeHistoryDataTable, path);
                    }

                    if (createTimeHistoryWav)
                    {
                        WriteTimeHistoryViaSax(timeHistoryDataTable, path);
                    }
                }
            }
        }

        return path;
    }
    /// <summary>
    /// Initializes the UnderRangeArrays with the values of the XFloat UnderRangeLimits.
    /// The XLSX file needs double based decibels values, so this conversion is done here.
    /// </summary>
    public override Task InitUnderRangeArrays()
    {
        // Each loop fills one entry per weighting or octave bin. The record's limit arrays must be
        // at least as long as the constant bounds used here.
        for (var i = 0; i < LDConstants.NumWeights; i++)
        {
            BroadbandUnderRangePeak[i] = SlmConvert.ToDecibels(Record.NFUnderRangeLimitsPeak[i], true);
            BroadbandUnderRangeRms[i] = SlmConvert.ToDecibels(Record.NFUnderRangeLimitsRms[i], true);
            BroadbandNoiseFloor[i] = SlmConvert.ToDecibels(Record.NFUnderNoiseFloor[i], true);
        }

        for (var i = 0; i < LDConstants.FullOctaveBins; i++)
        {
            ObaUnderRangeFullOctave[i] = SlmConvert.ToDecibels(Record.UnderRangeLimitsOctave[i], true);
            NoiseFloorFullOctave[i] = SlmConvert.ToDecibels(Record.NoiseFloorOctave[i], true);
        }

        for (var i = 0; i < LDConstants.ThirdOctaveBins; i++)
        {
            ObaUnderRangeThirdOctave[i] = SlmConvert.ToDecibels(Record.UnderRangeLimitsThirdOctave[i], true);
            NoiseFloorThirdOctave[i] = SlmConvert.ToDecibels(Record.NoiseFloorThirdOctave[i], true);
        }

        return Task.CompletedTask;
    }
}
