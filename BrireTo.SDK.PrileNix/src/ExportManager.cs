/*
 * Chooses a workbook exporter from the record's type and, for some records, its instrument mode or
 * meter model. It builds the exporter from the injected dependencies and the tab name, then
 * returns the string that the exporter's CreateWorkbook produces. Every export passes the same
 * static lock object to CreateWorkbook.
 */
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.PrileNix.Interface;

namespace BrireTo.SDK.PrileNix;

public class ExportManager : IExportManager
{
    private readonly IDataStoreProvider _dataStoreProvider;
    private readonly MarineMammalsProtection _marineMammalsProtection;
    private readonly INotes _notesUtility;
    private readonly ILogProvider _logProvider;
    private readonly IPersistenceManager _cache;

    /// <summary>
    /// Chains to the full constructor with an empty tab name, so any exporter that takes a tab name
    /// receives string.Empty.
    /// </summary>
    public ExportManager(
        IDataStoreProvider dataStoreProvider,
        MarineMammalsProtection marineMammalsProtection,
        INotes notesUtility,
        ILogProvider logProvider, IPersistenceManager cache) : this(string.Empty, dataStoreProvider, marineMammalsProtection, notesUtility, logProvider, cache)
    {

    }

    private string _tabName = string.Empty;

    public ExportManager(
        string tabName,
        IDataStoreProvider dataStoreProvider,
        MarineMammalsProtection marineMammalsProtection,

        INotes notesUtility,
        ILogProvider logProvider, IPersistenceManager cache)
    {

        _tabName = tabName;
        _dataStoreProvider = dataStoreProvider;
        _marineMammalsProtection = marineMammalsProtection;

        _notesUtility = notesUtility;
        _logProvider = logProvider;
        _cache = cache;
    }

    /// <summary>
    /// Static, so one object is shared by every ExportManager instance and handed to every
    /// CreateWorkbook call below.
    /// </summary>
    public static object saxLock = new object();

    public string ExportToXlsx(SlmRecord record)
    {
        IXlsxExport<ISlmRecord> xlsxExport;

        // The RT60 and Fft exporters are built without _tabName. Any mode other than the three
        // listed falls to the default branch and gets the same SlmXlsxExport as the Slm case.
        switch (record.Mode)
        {
            case InstrumentMode.Slm:
                xlsxExport = new SlmXlsxExport(_tabName, _dataStoreProvider, _marineMammalsProtection, _cache, record);
                break;
            case InstrumentMode.RT60:
                xlsxExport = new Rt60XlsxExport(_dataStoreProvider, _marineMammalsProtection, _cache, record);
                break;
            case InstrumentMode.Fft:
                xlsxExport = new FftXlsxExport(_dataStoreProvider, _marineMammalsProtection, _cache, record);
                break;
            default:
                xlsxExport = new SlmXlsxExport(_tabName, _dataStoreProvider, _marineMammalsProtection, _cache, record);
                break;
        }
        return xlsxExport.CreateWorkbook(saxLock);
    }

    public string ExportToXlsx(HvmRecord record)
    {
        // Unlike the Slm exporters, this one is built without the MarineMammalsProtection
        // dependency.
        IXlsxExport<IHvmRecord> xlsxExport = new HvmXlsxExport(_tabName, _dataStoreProvider, _cache, record);
        return xlsxExport.CreateWorkbook(saxLock);
    }

    public string ExportToXlsx(SpartanRecord record)
    {

        IXlsxExport<ISpartanRecord> xlsxExport;

        // The record's model is mapped to a meter type. When IsX21 holds for it, the Mx21 exporter
        // is used, which also takes the log provider; otherwise the SpartanXlsxExport path is
        // taken.
        if (TaldeFen.GetMeterTypeFromModel(record.Model).IsX21())
        {
            xlsxExport = new Mx21XlsxExport(_tabName, _dataStoreProvider, _notesUtility, _cache, record, _logProvider);

            // The agency info is assigned after construction and before CreateWorkbook runs, and
            // only on the X21 path.
            xlsxExport.AgencyApprovalSection = record.AgencyInfo;
        }
        else
        {
            xlsxExport = new SpartanXlsxExport(_tabName, _dataStoreProvider, _notesUtility, _cache, record);
        }

        return xlsxExport.CreateWorkbook(saxLock);
    }
}
