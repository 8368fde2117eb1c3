/*
 * Builds the data behind a report printing view: the view model wraps the original record and an
 * optional modified record in a ReportData object, and GetData returns that object as JSON text.
 * When a browser control is assigned, it hooks frame-load completion so the control takes focus.
 * ReportData fills one definition object per report section from the record, and adds
 * modified-section copies only when a modified record is supplied.
 */
using CefSharp.Wpf;
using CommunityToolkit.Mvvm.ComponentModel;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SDK.LorvaDex.Legacy;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using BrireTo.SDK.LorvaDex.Core.ReportGen;
using System;

namespace BrireTo.SelmeVex.G4.ViewModels;

public class PrintSlmReportViewModel : ObservableObject
{
    private readonly SlmRecord _model;
    private readonly ReportData _data;

    public PrintSlmReportViewModel(SlmRecord record, SlmRecord modifiedRecord)
    {
        _model = record;
        _data = new(record, modifiedRecord);
        // Title depends only on _model, which never changes after construction, so one
        // notification here is enough.
        OnPropertyChanged(nameof(Title));
    }

    private string _browserAddress = string.Empty;

    public string BrowserAddress
    {
        get => _browserAddress;
        set => SetProperty(ref _browserAddress, value);
    }

    private IWpfWebBrowser? _browser;

    public IWpfWebBrowser? Browser
    {
        get => _browser;
        set
        {
            // SetProperty returns true only when the value actually changed, so the handler is
            // attached once per new non-null browser.
            if (SetProperty(ref _browser, value) && _browser is not null)
            {
                _browser.FrameLoadEnd += (s, e) =>
                {
                    // Disposed or other browser types are skipped. BeginInvoke queues Focus on the
                    // control's own dispatcher instead of calling it from the event's thread.
                    if (s is LDChromiumWebBrowser browser && !browser.IsDisposed)
                        browser.Dispatcher.BeginInvoke(new Action(() => browser.Focus()));
                };
            }
        }
    }

    public string Title => Path.GetFileNameWithoutExtension(_model.LdbinFileName);

    /// <summary>
    /// JObject.FromObject takes the public properties, including the computed ReportFileName and
    /// HasModifiedData; graph strings that were never set come out as null.
    /// </summary>
    public string GetData() => JObject.FromObject(_data).ToString();

    private static readonly string DefaultAudCalUri = string.Empty;
}

public class ReportData
{
    private readonly SlmRecord _modifiedRecord;

    private readonly SlmRecord _model;

    public string TimeSpanFormat { get; set; } = "HHH:M:s.ds";

    public ReportData(SlmRecord record, SlmRecord? modifiedRecord = default)
    {
        _model = record;

        Summary = new(record);
        Metrics = new(record);
        CommunityNoise = new CommunityNoiseDefinition(record);
        AnyData = new(record);
        Exceedances = new(record);
        Overloads = new(record);
        Statistics = new(record);
        AgencyApproval = new(record.AgencyInfo);
        MarineMammalsSummary = record.MarineMammalsSummary;

        // Without a modified record, the Modified properties stay null and HasModifiedData reports
        // false.
        if (modifiedRecord is not null)
        {
            _modifiedRecord = modifiedRecord;
            ModifiedMetrics = new(modifiedRecord);
            ModifiedCommunityNoise = new(modifiedRecord);
            ModifiedAnyData = new(modifiedRecord);
        }

        // A DateFormat value of 0 selects the year-first pattern; any other value selects
        // day-first.
        DateTimeFormat = record.UserProperties.DateFormat.data == 0
            ? "yyyy-mm-dd HH:M:s"
            : "dd-mm-yyyy HH:M:s";
    }

    public SummaryDefinition Summary { get; private set; }

    public MetricsDefinition Metrics { get; private set; }

    public CommunityNoiseDefinition CommunityNoise { get; private set; }

    public AnyDataDefinition AnyData { get; private set; }

    public ExceedancesDefinition Exceedances { get; private set; }

    public OverloadsDefinition Overloads { get; private set; }

    public StatisticsDefinition Statistics { get; private set; }

    public MetricsDefinition ModifiedMetrics { get; private set; }

    public CommunityNoiseDefinition ModifiedCommunityNoise { get; private set; }

    public AnyDataDefinition ModifiedAnyData { get; private set; }

    public AgencyApprovalDefinition AgencyApproval { get; private set; }

    public MarineMammalsSummaryData MarineMammalsSummary { get; set; }

    public string TimeHistoryGraph { get; private set; }

    public string OBAGraph { get; private set; }

    public string OBAMinGraph { get; private set; }

    public string OBAMaxGraph { get; private set; }

    public string DateTimeFormat { get; set; }

    /// <summary>
    /// For example, an LdbinFileName of "run.ldbin" gives "run.pdf".
    /// </summary>
    public string ReportFileName => Path.GetFileNameWithoutExtension(_model.LdbinFileName) + ".pdf";

    public bool HasModifiedData => _modifiedRecord is not null;
}
