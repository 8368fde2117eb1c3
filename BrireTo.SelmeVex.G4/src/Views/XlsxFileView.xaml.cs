/*
 * Hosts one opened measurement file: a spreadsheet view plus a CefSharp browser that draws charts,
 * and, for HVM records, native OBA heat maps and a time history chart. The constructor creates the
 * JavaScript bridges and injects them into the browser. OnLoadedInternal runs once per control: it
 * hands the spreadsheet and browser to the XlsxFileViewModel, injects objects for the record type,
 * loads the workbook and builds the HVM charts. When the browser reports a finished page, SLM or
 * Spartan time history is pushed into the charts, and large SLM files first ask the user to narrow
 * what is graphed. Edit band and comment messages from the page are applied to the record on the
 * UI thread. OnUnloaded tears everything down once the file is no longer in the main window's
 * open-file collection.
 */
using CefSharp;
using CommunityToolkit.Mvvm.DependencyInjection;
using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.Helpers;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.G4.ViewModels;
using BrireTo.SelmeVex.DrasaVex.ViewModels;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.MimeMex;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.ViewModels;
using BrireTo.Modules.LDAudioPlayer;
using BrireTo.Tools.WinSpecific.Utilities;
using NodaTime;
using System.Diagnostics;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Linq;
using Resources = BrireTo.SDK.MimeMex.Properties.Resources;

namespace BrireTo.SelmeVex.G4.Views;

[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
public partial class XlsxFileView : UserControl
{
    /// <summary>
    /// Metric count handed to LoadHvmTimeHistoryChart when the HVM time history chart is built.
    /// </summary>
    private const int NUM_TH_METRICS = 8;
    /// <summary>
    /// Each OBA tab has two heat maps, _rmsMelvaNia and _peakMelvaNia, and CreateObaViewModel
    /// wires up both.
    /// </summary>
    private const int NUM_OBA_METRICS = 2;

	/// <summary>
	/// Period table indexed by the SLM record's MeasProperties.TimeHistoryPeriod.data and passed to
	/// PickStartTime. It has 24 entries, so an index outside 0..23 throws inside the try in
	/// LoadSlmDataIntoCharts. That exception is written to the console, no dialog appears, and
	/// chart loading still starts.
	/// </summary>
	private static readonly  double[] s_timehistoryPeriod =
    {
        20,         50,         100,        200,       500,
        1_000,      2_000,      5_000,      10_000,    15_000,
        20_000,     30_000,     60_000,     120_000,   300_000,
        600_000,    900_000,    1_200_000,  1_800_000, 3_600_000,
        86_400_000, 2.5,        5,          10,
    };
    /// <summary>
    /// Set by CreateLOD to its block size. Because it is static, every open file view shares and
    /// overwrites the same value.
    /// </summary>
    private static int s_fullToCompRatio = 1;
    /// <summary>
    /// Full-octave heat map view models, one each for X, Y, Z and Sum. OnLoadedInternal creates
    /// them only for HVM records with full OBA data, OnAnnotationChangedEvent refreshes them, and
    /// Dispose drops them.
    /// </summary>
    private ObaHeatMapViewModel? _xObaFullViewModel;
    private ObaHeatMapViewModel? _yObaFullViewModel;
    private ObaHeatMapViewModel? _zObaFullViewModel;
    private ObaHeatMapViewModel? _sumObaFullViewModel;

    /// <summary>
    /// Third-octave counterparts of the four fields above, created only when the HVM record has
    /// ThirdOba set.
    /// </summary>
    private ObaHeatMapViewModel? _xObaThirdViewModel;
    private ObaHeatMapViewModel? _yObaThirdViewModel;
    private ObaHeatMapViewModel? _zObaThirdViewModel;
    private ObaHeatMapViewModel? _sumObaThirdViewModel;

    /// <summary>
    /// Receives edit band, comment and report events from the page. Exposed to JavaScript as
    /// "htmlChartsBridge".
    /// </summary>
    private HtmlChartsBridge? _htmlChartsBridge;
    /// <summary>
    /// Audio bridge exposed to JavaScript as "playerBridge". Its sources are set from the SLM audio
    /// data or the Spartan sound records in OnLoadedInternal.
    /// </summary>
    private AudioPlayerBridge? _audioPlayerBridge;
    /// <summary>
    /// Non-null once the start-time dialog has been created. From then on LoadingStateChanged and
    /// ProcessDataToLoadIntoChart return early, so a later page load does not prompt again.
    /// </summary>
    private PickStartTime? _pickStartTime;
    /// <summary>
    /// Exposed to JavaScript as "Bridge". OnLoadedInternal points its FileViewLayout at the view
    /// model.
    /// </summary>
    private FileLayoutViewModel? _fileLayoutViewModel;
    /// <summary>
    /// The browser's bridge. Every InjectObjectIntoJavascript call in this view goes through it.
    /// </summary>
    private CefBridge? _bridge;

	/// <summary>
	/// The view model associated with this <see cref="XlsxFileView"/>
	/// </summary>
	public XlsxFileViewModel? ViewModel { get; private set; }

	/// <summary>
	/// Builds the bridges before InitializeComponent, then wires them to the XAML browser once it
	/// exists. The view model is not known yet, because it arrives later through
	/// DataContextChanged.
	/// </summary>
	public XlsxFileView()
    {
        // Created here rather than in OnLoadedInternal so it can be injected into the browser
        // below, before any page script runs against it.
        _htmlChartsBridge = new HtmlChartsBridge();
        // GetService may return null. The AudioPlayerBridge is then built with no persistence
        // manager.
        var persistenceManager = Ioc.Default.GetService< IPersistenceManager>();
        _audioPlayerBridge = new AudioPlayerBridge(persistenceManager);

        // Must run before HtmlChartsBrowser is used below, because the named XAML elements are
        // only assigned by InitializeComponent.
        InitializeComponent();

        // Watch to see when the data context changes
        DataContextChanged += XlsxFileView_DataContextChanged;
        
        // Gives the bridge the browser so it can run scripts back into the page.
        _htmlChartsBridge.CefBrowser = HtmlChartsBrowser;
        _htmlChartsBridge.EditBandChanged += EditBandChanged_Received;
        _htmlChartsBridge.CommentChanged += CommentChanged_Received;
        _htmlChartsBridge.GenerateReportHandler += GenerateReportHandler;
            
        // The cast throws InvalidCastException if the browser's Bridge is not a CefBridge. Every
        // later injection depends on this field.
        _bridge = (CefBridge)HtmlChartsBrowser.Bridge;

        // ViewModel is still null at this point, since only the DataContextChanged handler sets
        // it. OnLoadedInternal later assigns the real view model through FileViewLayout.
        _fileLayoutViewModel = new FileLayoutViewModel(ViewModel!);
        _bridge.InjectObjectIntoJavascript("Bridge", _fileLayoutViewModel);

        if (_htmlChartsBridge is not null && _audioPlayerBridge is not null)
        {
            _bridge.InjectObjectIntoJavascript("htmlChartsBridge", _htmlChartsBridge);
            _bridge.InjectObjectIntoJavascript("playerBridge", _audioPlayerBridge);
        }
    }


	/// <summary>
	/// This method occurs when the data context of this chart (here a <see cref="XlsxFileView"/>
	/// instance) has changed.
	/// </summary>
	private void XlsxFileView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		=> ViewModel = DataContext as XlsxFileViewModel;

    /// <summary>
    /// Generates a PDF report
    /// </summary>
    public void GenerateReport()
	{
	}


	/// <summary>
	/// This handler is subscribed to the ViewModel's <see cref="XlsxFileViewModel.GenerateReportHandler"/>
	/// </summary>
	private void GenerateReportHandler(object? sender, EventArgs e) =>
        Dispatcher.BeginInvoke(
            () =>
            {
                // Queued with BeginInvoke so the event may be raised from any thread. A file with
                // an SLM record always gets the SLM dialog and never the HVM report. The dialog
                // needs DrasaVex and ChartBridge set, and ChartBridge is assigned in
                // OnLoadedInternal.
                if (ViewModel!.SlmRec is not null)
                {
                    // The dialog is owned by the window hosting this control, and ShowDialog
                    // blocks the dispatcher callback until the dialog closes. DrasaVex and
                    // ChartBridge are dereferenced with the null-forgiving operator, so either
                    // being null throws here.
                    new PrintSlmReport(ViewModel.SlmRec, ViewModel.DrasaVex!.ModifiedSlmRecord, ViewModel.ChartBridge!){ Owner = Window.GetWindow(this)}.ShowDialog();
                    return;
                }

                // Reached only for files without an SLM record. A file with neither an SLM nor an
                // HVM record produces no report.
                if (ViewModel.HvmRec is not null)
                    ViewModel.PrintHvmReport();
            });


	/// <inheritdoc/>
	protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer() => new XlsxFileViewAutomationPeer(this);


	/// <summary>
	/// Unloaded also fires when the control is detached for reasons other than closing, such as a
	/// tab switch. The membership test separates the two cases. If the DataContext is not an
	/// ILegacyCompliant, the cast yields null and the test decides whether null is in the
	/// collection.
	/// </summary>
	private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Here we want to determine if the user removed this control from the view (through the close button)
        // or if the view is detached for another reason. In the latter case, we need to get out of the way
        // MainWindow.MainWindowVM.MeterCollection contains the collection of open files, and if this file is
        // not there, we need to call Dispose().
        if (MainWindow.MainWindowVM.MeterCollection.Contains(DataContext as ILegacyCompliant))
            return;

        // The file is no longer open, so release the browser, bridges and dialogs held by this
        // view.
        Dispose();
    }

    

    /// <summary>
    /// Releases resources in a fixed order. It closes the start-time dialog, detaches the
    /// spreadsheet, unsubscribes and drops the bridges, disposes the browser and clears the heat
    /// map view models.
    /// </summary>
    private void Dispose()
    {
        // Closing the dialog before clearing the field ensures it does not outlive the view.
        _pickStartTime?.Close();
        _pickStartTime = null;

        // Assigning null to the generated field only drops this class's reference. The element
        // stays in the visual tree until the tree itself is released.
        if (SpreadsheetView is not null)
            SpreadsheetView = null;

		if ( _htmlChartsBridge is not null)
		{
			_htmlChartsBridge.EditBandChanged -= EditBandChanged_Received;
			_htmlChartsBridge.GenerateReportHandler -= GenerateReportHandler;
			_htmlChartsBridge = null;
		}

		if ( _audioPlayerBridge is not null)
		{
			// Stops playback before the bridge reference is dropped.
			_audioPlayerBridge.Stop();
			_audioPlayerBridge = null;
		}

		if (HtmlChartsBrowser is not null)
		{
			// Disposing the CefSharp browser releases its native browser process resources.
			HtmlChartsBrowser.Dispose();
			HtmlChartsBrowser = null;
		}

        _xObaFullViewModel = null;
        _yObaFullViewModel = null;
        _zObaFullViewModel = null;
        _sumObaFullViewModel = null;

        _xObaThirdViewModel = null;
        _yObaThirdViewModel = null;
        _zObaThirdViewModel = null;
        _sumObaThirdViewModel = null;

		// This unsubscribe must come before DataContext is cleared below. Clearing it raises
		// DataContextChanged, which sets ViewModel to null, and then there is nothing left to
		// unsubscribe from.
		if (ViewModel is not null)
        {
            ViewModel.GenerateReportHandler -= GenerateReportHandler;
        }

		// Triggers XlsxFileView_DataContextChanged, which leaves ViewModel null.
		DataContext = null;
        _handler = null;
    }

    /// <summary>
    /// Set on the first Loaded event. Nothing in this class sets it back to false, so a disposed or
    /// reloaded control does not run OnLoadedInternal again.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Annotation handler attached to every heat map's updateNotes event. It is stored in a field
    /// so CreateObaViewModel receives the same delegate each time.
    /// </summary>
    private AnnotationChangedEvent? _handler;

    /// <summary>
    /// Loaded handlers return void, so the async initialisation is started here and its task is not
    /// awaited.
    /// </summary>
    public void OnLoaded(object sender, RoutedEventArgs e) => OnLoadedInternal(sender).SafeFireAndForget();

    /// <summary>
    /// Performs the one-time setup. The ordering matters: bridges and record objects are injected
    /// first, then the spreadsheet data is loaded, then the HVM charts are built, and only then is
    /// the workbook handed to DrasaVex.
    /// </summary>
    private async Task OnLoadedInternal(object sender)
    {
        // NOTE: WPF Control get their Loaded event multiple times. When creating a control, set _initialized to false
        if (_initialized)
            return;

        // Set before any await so a second Loaded event that arrives while this method is
        // suspended returns at the guard above.
        _initialized = true;
        try
        {
            // When sender is not this control type, the whole bridge and chart block below is
            // skipped. The workbook hookup and spinner close at the end still run.
            XlsxFileView? xlsxFileView = sender as XlsxFileView;

            // Hookup the report generation event handler
            XlsxFileViewModel viewModel = ViewModel!;
            // Assigned before CreateObaViewModel, which subscribes this delegate to the heat maps.
            _handler = OnAnnotationChangedEvent;
            // The same handler is also attached to the HTML bridge's GenerateReportHandler in the
            // constructor, so a report can be requested from either source.
            viewModel.GenerateReportHandler += GenerateReportHandler;

			// Forward mouse wheel scrolling to the parent scroll viewer
			HtmlChartsBrowser.PreviewMouseWheel += HtmlChartsBrowser_PreviewMouseWheel;

            // Prior to this the html button panel was not present. If the html file doesn't contain the html
            // buttons then there won't be any display and hence no need for a panel
            viewModel.HtmlButtonsPanelHeight = viewModel?.SlmRec?.MeasProperties.InstrumentMode!.data is (int)InstrumentMode.Slm or null &&
												viewModel?.SlmRec is null &&
												viewModel?.HvmRec is null &&
												viewModel?.SpartanRec is null
                ? 0
                : SlmConstants.BrowserButtonsHeight;

            if (xlsxFileView is not null)
            {
                // Completes the link that the constructor could not make, because the view model
                // was unknown then.
                _fileLayoutViewModel!.FileViewLayout = viewModel;
                viewModel.CSharpVisible = true;
                // The spreadsheet view and the chart browser are handed to the view model before
                // LoadXlsxData, and the workbook is attached to it only after the charts are built.
                viewModel.SetSpreadsheetDataView(xlsxFileView.SpreadsheetView);
                // The view model keeps the browser so it can push chart data into it later.
                viewModel.HtmlChartsBrowser = HtmlChartsBrowser;
                // Theme settings from App.Options become reachable from page script as
                // "themeManager".
                _bridge!.InjectObjectIntoJavascript("themeManager", new ThemeManager(App.Options));

                // Handle the HTML data if necessary
                if (viewModel.SlmRec is not null)
				{
					// The SLM report dialog in GenerateReportHandler reads this, so it must be set
					// before a report is requested.
					viewModel.ChartBridge = _htmlChartsBridge;
					// Only need to read the data if there is THr or Oba
					if (viewModel.SlmRec.THMngr!.NumTHRecords > 1 || viewModel.SlmRec.THMngr.NumOba11Vals > 1 || viewModel.SlmRec.THMngr.NumOba13Vals > 1)
						_audioPlayerBridge!.SetSources(viewModel.SlmRec.SessionLog.AudioData);

					// The "rooms" object is injected only when the record holds room acoustics
					// data, so page script must handle its absence.
					if (viewModel.SlmRec.IsRoomAcousticsAvailable())
						_bridge!.InjectObjectIntoJavascript("rooms", new RoomsFileData(viewModel.SlmRec));
				}
				else if (viewModel.SpartanRec is not null)
				{
					// Dependencies for the Spartan page view model. The path provider is
					// dereferenced with the null-forgiving operator, so a missing registration
					// fails only later inside SpartanFileViewModel.
					var pathProvider = Ioc.Default.GetService<IPathProvider>();
					var persistenceManager = Ioc.Default.GetService<IPersistenceManager>();
					var devicePanel = MainWindow.MainWindowVM.DevicePanelVM;
					var spartanRecord = viewModel.SpartanRec;
					var path = pathProvider!;
					var audioPlayer = new WindowsAudioPlayer( persistenceManager) { Volume = 1 };
					// The base URL points at the local server on SlmConstants.IPv4Localhost and
					// the setup manager's port. LocalizedURL adds the current language as a path
					// segment.
					var spartanFileViewModel = new SpartanFileViewModel( devicePanel, spartanRecord, path, audioPlayer, $"http://{SlmConstants.IPv4Localhost}:{MainWindowViewModel.SetupManager.Port}")
					{
						LocalizedURL = $"http://{SlmConstants.IPv4Localhost}:{MainWindowViewModel.SetupManager.Port}/{Lang.Language}/",
					};
					// Spartan audio comes from the record's SoundRecords, while SLM audio comes
					// from SessionLog.AudioData.
					_audioPlayerBridge!.SetSources(viewModel.SpartanRec.SoundRecords);

					if (spartanFileViewModel.Record.IsRoomAcousticsAvailable())
						_bridge!.InjectObjectIntoJavascript("rooms", new RoomsFileData(spartanFileViewModel.Record));

					// The page reaches the Spartan data as "file".
					_bridge!.InjectObjectIntoJavascript("file", spartanFileViewModel);
					// The PDF bridge is picked from the registered collection by the key
					// "xlsxReportDir". The collection itself is assumed to be registered.
					var pdfBridge = Ioc.Default.GetService<Interface.IPdfBridgeCollection>()!["xlsxReportDir"];
					_bridge!.InjectObjectIntoJavascript("pdfBridge", pdfBridge.Value);
				}

                var keyInteractionIntercepter = Ioc.Default.GetService<KeyInteractionIntercepter>();
                // Injected for every record type, after the record-specific objects.
                _bridge!.InjectObjectIntoJavascript("keyIntercepter", keyInteractionIntercepter);

                // Processor/memory intensive process, so put up the processing gears
                var pgId = await MainWindow.ShowProcGears(BrireTo.SDK.MimeMex.Properties.Resources.GIDS_OpeningAFileMayTakeTime);

                var xlsxData = viewModel.LoadXlsxData();
                MainWindow.HideProcGears(pgId);

                // A second overlay is shown only when LoadXlsxData reports true. The finally block
                // below hides whichever id pgId holds, even when chart building throws.
                if (xlsxData)
                    pgId = await MainWindow.ShowProcGears(BrireTo.SDK.MimeMex.Properties.Resources.GIDS_PreparingGraphData);
                
                try
                {
                    if (viewModel.HvmRec is not null)
                    {
                        // OBA heat maps need either band type and at least one timestamp.
                        // Otherwise all eight OBA chart hosts are collapsed.
                        if ((viewModel.HvmRec.FullOba || viewModel.HvmRec.ThirdOba) &&
                            viewModel.HvmRec.TimeStamp.Count > 0)
                        {
                            if (viewModel.HvmRec.FullOba)
                            {
                                // Each axis gets its own view model, built into its own XAML
                                // container and sharing the single annotation handler.
                                _xObaFullViewModel =    CreateObaViewModel(viewModel, _handler, LDAxis.X, ObaType.Full, XObaFullChartsContainer);
                                _yObaFullViewModel =    CreateObaViewModel(viewModel, _handler, LDAxis.Y, ObaType.Full, YObaFullChartsContainer);
                                _zObaFullViewModel =    CreateObaViewModel(viewModel, _handler, LDAxis.Z, ObaType.Full, ZObaFullChartsContainer);
                                _sumObaFullViewModel =  CreateObaViewModel(viewModel, _handler, LDAxis.Sum, ObaType.Full, SumObaFullChartsContainer);
                            }
                            else
                            {
                                // With only third-octave data, the full-octave hosts are collapsed
                                // so no empty tabs remain.
                                XObaFullCharts.Visibility = Visibility.Collapsed;
                                YObaFullCharts.Visibility = Visibility.Collapsed;
                                ZObaFullCharts.Visibility = Visibility.Collapsed;
                                SumObaFullCharts.Visibility = Visibility.Collapsed;
                            }

                            if (viewModel.HvmRec.ThirdOba)
                            {
                                _xObaThirdViewModel =   CreateObaViewModel(viewModel, _handler, LDAxis.X, ObaType.Third, XObaThirdChartsContainer);
                                _yObaThirdViewModel =   CreateObaViewModel(viewModel, _handler, LDAxis.Y, ObaType.Third, YObaThirdChartsContainer);
                                _zObaThirdViewModel =   CreateObaViewModel(viewModel, _handler, LDAxis.Z, ObaType.Third, ZObaThirdChartsContainer);
                                _sumObaThirdViewModel = CreateObaViewModel(viewModel, _handler, LDAxis.Sum, ObaType.Third, SumObaThirdChartsContainer);
                            }
                            else
                            {
                                XObaThirdCharts.Visibility = Visibility.Collapsed;
                                YObaThirdCharts.Visibility = Visibility.Collapsed;
                                ZObaThirdCharts.Visibility = Visibility.Collapsed;
                                SumObaThirdCharts.Visibility = Visibility.Collapsed;
                            }
                        }
                        else
                        {
                            XObaFullCharts.Visibility = Visibility.Collapsed;
                            YObaFullCharts.Visibility = Visibility.Collapsed;
                            ZObaFullCharts.Visibility = Visibility.Collapsed;
                            SumObaFullCharts.Visibility = Visibility.Collapsed;

                            XObaThirdCharts.Visibility = Visibility.Collapsed;
                            YObaThirdCharts.Visibility = Visibility.Collapsed;
                            ZObaThirdCharts.Visibility = Visibility.Collapsed;
                            SumObaThirdCharts.Visibility = Visibility.Collapsed;
                        }

						// The time history chart is built for every HVM record, whether or not any
						// OBA heat maps exist.
						viewModel.LoadHvmTimeHistoryChart(NUM_TH_METRICS, TimeHistoryChart);
					}
                }
                finally
                {
                    MainWindow.HideProcGears(pgId);
                }
            }

            if (viewModel.DrasaVex is not null && SpreadsheetView is not null)
            {
                // Runs after the charts are built, and for any record type once the spreadsheet
                // view exists.
                viewModel.DrasaVex.WorkbookLoaded(SpreadsheetView);
            }


            // Remove the spinner created by XlsxFileViewModel()
            if (!viewModel.Header.Contains(BrireTo.SDK.MimeMex.Properties.Resources.GIDS_BUILDING_SPREADSHEETS))
                viewModel.CloseSpinner(viewModel.Header);
        }
        catch (Exception ex)
        {
            // Handle any exceptions that might occur while loading the file
            Debug.WriteLine($"Error loading file: {ex.Message}");    
        }
    }

	/// <summary>
	/// Builds one OBA heat map view model for an axis and band type, loads NUM_OBA_METRICS maps
	/// into the given grid, and subscribes the annotation handler. An annotation edit on any heat
	/// map then refreshes all of them through OnAnnotationChangedEvent. It requires HvmRec to be
	/// non-null.
	/// </summary>
	private static ObaHeatMapViewModel CreateObaViewModel(XlsxFileViewModel viewModel,  AnnotationChangedEvent handler,  LDAxis axis, ObaType obaType, Grid container)
	{ 
		var obaViewModel = new ObaHeatMapViewModel(viewModel.HvmRec!);
        obaViewModel.LoadObaHeatMaps(NUM_OBA_METRICS, container, viewModel.FileName, axis, obaType);

        obaViewModel._rmsMelvaNia.heatmapView.updateNotes += handler;
        obaViewModel._peakMelvaNia.heatmapView.updateNotes += handler;
        return obaViewModel;
	}

	/// <summary>
	/// In order to get the charts, which are inside a scrollview, to scroll up and down
	/// we need to change the parent scroll viewer html with a mouse scroll
	/// </summary>
	private void HtmlChartsBrowser_PreviewMouseWheel(object sender, MouseWheelEventArgs e) => ((ScrollViewer)HtmlChartsBrowser.Parent).ScrollToDelta(e.Delta);


	/// <summary>
	/// Reduces interleaved channel data, where each frame holds obaLen values, by taking the
	/// per-channel maximum over blocks of frames. It records the block size in s_fullToCompRatio.
	/// </summary>
	private static double[] CreateLOD(double[] data, int width, int obaLen)
    {
        int chanCount = obaLen;
        // Block size is the frame count divided by the target width, with a minimum of 1. For
        // example, 24,000 values with 12 channels and a width of 500 give 24,000 / 12 / 500 = 4.
        // An obaLen of 0 throws DivideByZeroException.
        int blockSize = Math.Max(data.Length / chanCount / width,1);
        s_fullToCompRatio = blockSize;
        double[] lod = new double[data.Length / blockSize];

        double[] tempBlock = new double[chanCount];
        int pos = 0;
        int blockCounter = 0;
        int compLength = data.Length;
        while (pos < compLength)
        {
            // Reads one full frame per pass, so data.Length must be a multiple of chanCount, or
            // the last pass reads past the end of the array.
            for (int i = 0; i < chanCount; ++i)
            {
                // A zero slot is treated as empty, so the first value always replaces it. After
                // that a slot only grows to the largest value seen in the block.
                if (tempBlock[i] == 0 || data[pos] > tempBlock[i])
                    tempBlock[i] = data[pos];
                ++pos;
            }

            if (blockCounter == blockSize)
            {
                blockCounter = 0;
                lod = lod.Concat(tempBlock).ToArray();
                tempBlock = new double[chanCount];
            }
            ++blockCounter;
        }

        if (tempBlock.Length != 0) lod = lod.Concat(tempBlock).ToArray();
        return lod;
    }

    // Method to get the available free memory
    private float GetAvailableBytes()
    {
        // Debug.Assert only checks in debug builds. PerformanceCounter is a Windows facility.
        Debug.Assert(OperatingSystem.IsWindows(), "Assertion failed: OperatingSystemWIndows.");
        var memoryCounter = new PerformanceCounter("Memory", "Available Bytes");
        // Reads the system "Memory" category's "Available Bytes" counter and returns its current
        // value as a float.
        return memoryCounter.NextValue();
    }

    /// <summary>
    /// Acts only when both the event and the browser report loading finished and a document exists,
    /// meaning the chart page is ready to receive data.
    /// </summary>
    private void HtmlChartsBrowser_LoadingStateChanged(object? sender, LoadingStateChangedEventArgs e)
    {
        LogFileStd.WriteLog($"Html chart browser state change: {sender} ({e.IsLoading} && {e.Browser.IsLoading} && {e.Browser.HasDocument})");
        if (!e.IsLoading && !e.Browser.IsLoading && e.Browser.HasDocument)
        {
            // Ask the user (mimic Legacy G3) if they wish to show the graph(s)
			if (_pickStartTime is not null)
                return;

            if (ViewModel is not null)
                Task.Run(() => { Dispatcher.InvokeAsync(ProcessDataToLoadIntoChart); });
        }
    }

    /// <summary>
    /// Processes the data to load it into the chart, depending on whether it is Slm or Spartan logs
    /// </summary>
    private void ProcessDataToLoadIntoChart()
    {
        // Repeats the early-return checks because the queued call can run after Dispose or after
        // the start-time dialog was created.
        if (ViewModel is null)
            return;

        if (_pickStartTime is not null)
            return;

        // An SLM record takes precedence over a Spartan record. HVM records are not handled here,
        // since OnLoadedInternal already built their charts.
        if (ViewModel.SlmRec is { } slmRecord)
			LoadSlmDataIntoCharts(slmRecord);
		else if (ViewModel.SpartanRec is { } spartanRecord)
            LoadSpartanDataIntoCharts(spartanRecord);
    }


    /// <summary>
    /// Pushes SLM time history into the page. For very large files it first asks the user to limit
    /// the range or skip the heat maps, then starts the chart load on a worker thread.
    /// </summary>
    private void LoadSlmDataIntoCharts(SlmRecord slmRecord)
    {
        // FIRST: Get the unlocalized time history data
        if (slmRecord.THMngr?.THRecs is not null and var thRecords && slmRecord.MeasProperties.InstrumentMode.data == (int)InstrumentMode.Slm)
        { 
            // SECOND: Create the lists that will contain plotItemInfo instances for the chart
            ViewModel!.TimeHistOptionArray = slmRecord.TimeHistOptions.BuildTHItemInfoList(slmRecord, true, true);

            // To determine whether to show the 'Graph Time History' prompt dialog, we need to count
            // the octave band graphs and the other metric graphs
            var numberOfPracticalMetricGraphs = 0;
            var numberOfObaMetricGraphs = 0;
            // Full and third octave options both count as OBA graphs. Normal and dB options count
            // as ordinary metric graphs, and any other type is not counted.
            for (int i = 0, end = ViewModel.TimeHistOptionArray.Count; i < end; ++i)
            {
                if (ViewModel.TimeHistOptionArray[i].type == THOptionType.FullOctave)
                    ++numberOfObaMetricGraphs;
                else if (ViewModel.TimeHistOptionArray[i].type == THOptionType.ThirdOctave)
                    ++numberOfObaMetricGraphs;
                else if (ViewModel.TimeHistOptionArray[i].type == THOptionType.Normal || ViewModel.TimeHistOptionArray[i].type == THOptionType.dB)
                    ++numberOfPracticalMetricGraphs;
            }

			if (slmRecord.THMngr.THRecs is null || slmRecord.THMngr.THRecs.Count <= 0)
			{
				var hideGraphButton = $"$('#graphButton').hide(); dispHG();";
				// With no time history records, the page's graph button is hidden and dispHG() is
				// called in the page.
				_htmlChartsBridge!.CefBrowser!.ExecuteScriptAsync(hideGraphButton);
			}
			else
            {
                var vm = ViewModel;
                // Estimates the total points to draw as records times graphs. For example, 100,000
                // records with 6 metric graphs and 2 OBA graphs give 800,000 points.
                var numberOfRecords = thRecords.Count * (numberOfPracticalMetricGraphs + numberOfObaMetricGraphs);

                // To handle memory problems and very long times to show graphs, determine if the user should decide which to graph. 
                var hardLowPoints = 400_000;
                // Under the 64-bit defaults, the 800,000-point example exceeds maxLowPoints but
                // not maxHighPoints. It has OBA graphs and 100,000 is under maxObaPoints, so it
                // reaches AskForWhatToGraph rather than the start-time dialog.
                var hardHighPoints = 8_000_000;
                var hardObaPoints = 300_000;

                if (!Environment.Is64BitProcess)
                {
					// A 32-bit process gets lower high and OBA ceilings. The low ceiling is the
					// same as in 64-bit.
					hardLowPoints = 400_000;
					hardHighPoints = 3_500_000;
					hardObaPoints = 180_000;
				}

                // Each limit can be overridden in the "Graphing" options section, and the hard
                // values serve as defaults.
                var maxLowPoints = App.Options.Get("Graphing", "maxLowPoints",     hardLowPoints);
                var maxHighPoints = App.Options.Get("Graphing", "maxHighPoints",   hardHighPoints);
                var maxObaPoints = App.Options.Get("Graphing", "maxObaPoints",     hardObaPoints);

				// The start-time dialog is used when the total exceeds maxHighPoints, or when OBA
				// graphs exist and the record count alone exceeds maxObaPoints. For example,
				// 1,000,000 records times 9 graphs gives 9,000,000, which is over 8,000,000.
				if (numberOfRecords > maxHighPoints || ( numberOfObaMetricGraphs > 0 && thRecords.Count > maxObaPoints))
                {
                    try
                    {
                        var timeHist = s_timehistoryPeriod[slmRecord.MeasProperties.TimeHistoryPeriod.data];

                        // First and last timestamps are scaled by SlmConstants.MilliPerSecond. The
                        // graph counts and the period table entry are passed so the dialog can
                        // size the range.
                        _pickStartTime = new PickStartTime(thRecords[0].TimeStamp * SlmConstants.MilliPerSecond, thRecords[^1].TimeStamp  * SlmConstants.MilliPerSecond, numberOfObaMetricGraphs, numberOfPracticalMetricGraphs, s_timehistoryPeriod[slmRecord.MeasProperties.TimeHistoryPeriod.data])
                        {
                            Owner = Application.Current.MainWindow
                        };
                        _pickStartTime.ShowDialogSafe();

                        // The dialog's results are read after ShowDialogSafe returns.
                        if (_pickStartTime.CancelGraphs)
                        {
                            // NOTE: When user cancels create a dummy object that has been triggered
                            vm.CancelSource ??= new(0);
                            // A CancelSource is created if none exists, so that Cancel has a
                            // target for the chart load started below.
                            vm.CancelSource.Cancel();

							// Asked for graphs, so we need to hide the button panel
							vm.HtmlButtonsPanelHeight = 0;
						}
                        else
                        {
                            // These choices are set on the view model before
                            // LoadSlmRecordDataIntoChart is started below, so that load can use
                            // them.
                            vm.RunHeatmaps = _pickStartTime.IncludeOba;
							vm.NewStartTime = _pickStartTime.StartTime;
                            vm.NewEndTime = _pickStartTime.EndTime;
						}
					}
                    catch (Exception exc)
                    {
                        // The chart load below still starts after an exception here.
                        Console.WriteLine(exc.StackTrace);
                    }
                }
                else if (numberOfRecords > maxLowPoints && numberOfObaMetricGraphs > 0)
                    Task.Run(() => AskForWhatToGraph(vm));

                // The chart load runs off the UI thread in every SLM case that reaches this point,
                // including after a cancelled dialog.
                Task.Run(() => ViewModel!.LoadSlmRecordDataIntoChart());
            }
        }
        else if (slmRecord is { MeasProperties.InstrumentMode.data: (int)InstrumentMode.Community})
            Task.Run(() => ViewModel!.LoadSlmRecordDataIntoChart());
    }

    /// <summary>
    /// Spartan data is pushed to the page without any point limit or prompt.
    /// </summary>
    private void LoadSpartanDataIntoCharts(SpartanRecord spartanRecord) => ViewModel!.PushSpartanTimeHistoryToHtml(spartanRecord);

    /// <summary>
    /// Handles the user's answer to the "graphing may take long" warning. Cancel aborts the load,
    /// No drops only the heat maps, and Yes leaves the load unchanged. Each choice applies only
    /// while loading has not finished.
    /// </summary>
    private void AskForWhatToGraph(XlsxFileViewModel vm)
    {
        var prompt = MsgBox.Show(BrireTo.SDK.MimeMex.Properties.Resources.GIDS_GraphWarningTakingTooLong, BrireTo.SDK.MimeMex.Properties.Resources.GIDS_WARNING, MessageBoxButton.YesNoCancel, MessageBoxImage.None, MessageBoxResult.None);
        if (prompt == MessageBoxResult.Cancel)
        {
            if (vm.LoadingResult == XlsxFileViewModel.ReturnState.UnSet)
			{
                // Close the chart panel (it is now empty)
                vm.HtmlButtonsPanelHeight = 0;

                // Requires CancelSource to be set. It is dereferenced with the null-forgiving
                // operator.
                vm.CancelSource!.Cancel();
            }
        }
        else if (prompt == MessageBoxResult.No )
        {
            if (vm.LoadingResult == XlsxFileViewModel.ReturnState.UnSet)
            {
                // Without time history records there are no more charts to draw, so hide the button panel
                if (vm.SlmRec!.THMngr.NumTHRecords <= 1)
                    vm.HtmlButtonsPanelHeight = 0;

                // Turns off the heat maps while leaving the time history graphs loading.
                vm.RunHeatmaps = false;
            }
        }
    }

    /// <summary>
    /// Refreshes annotations on every heat map that exists (up to sixteen: eight view models with
    /// two maps each) and on the time history chart, so a note changed in one view appears in all.
    /// </summary>
    private void OnAnnotationChangedEvent(object? sender, AnnotationChangedEventArgs e)
    {
        _xObaFullViewModel?._rmsMelvaNia.heatmapView.UpdateAnnotations();
        _xObaFullViewModel?._peakMelvaNia.heatmapView.UpdateAnnotations();
        _yObaFullViewModel?._rmsMelvaNia.heatmapView.UpdateAnnotations();
        _yObaFullViewModel?._peakMelvaNia.heatmapView.UpdateAnnotations();
        _zObaFullViewModel?._rmsMelvaNia.heatmapView.UpdateAnnotations();
        _zObaFullViewModel?._peakMelvaNia.heatmapView.UpdateAnnotations();
        _sumObaFullViewModel?._rmsMelvaNia.heatmapView.UpdateAnnotations();
        _sumObaFullViewModel?._peakMelvaNia.heatmapView.UpdateAnnotations();

        _xObaThirdViewModel?._rmsMelvaNia.heatmapView.UpdateAnnotations();
        _xObaThirdViewModel?._peakMelvaNia.heatmapView.UpdateAnnotations();
        _yObaThirdViewModel?._rmsMelvaNia.heatmapView.UpdateAnnotations();
        _yObaThirdViewModel?._peakMelvaNia.heatmapView.UpdateAnnotations();
        _zObaThirdViewModel?._rmsMelvaNia.heatmapView.UpdateAnnotations();
        _zObaThirdViewModel?._peakMelvaNia.heatmapView.UpdateAnnotations();
        _sumObaThirdViewModel?._rmsMelvaNia.heatmapView.UpdateAnnotations();
        _sumObaThirdViewModel?._peakMelvaNia.heatmapView.UpdateAnnotations();

        // TimeHistoryChart and its GalviLiaView are dereferenced unconditionally, so both must
        // exist whenever an annotation event fires.
        ViewModel!.TimeHistoryChart!.GalviLiaView!.UpdateAnnotations();
    }

    /// <summary>
    /// Applies an edit band message from the page to the record on the UI thread, then updates the
    /// view model and tab header.
    /// </summary>
    public void EditBandChanged_Received(object? sender, EditBandEventArgs e)
	{
        var tcs = new TaskCompletionSource<bool>();
        var task = Task.CompletedTask;

        // When called off the UI thread, the caller blocks on the task below until the dispatched
        // work calls SetResult. On the UI thread the task is already complete, so the method
        // returns without waiting for its own queued work.
        if (!Dispatcher.CheckAccess())
            task = tcs.Task;

        Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(async () =>
        {
            if (ViewModel!.SlmRec is not null)
            {
                try
                {
                    // Clamps the band to the record. For example, with 500 records, Begin -3
                    // becomes 0 and End 800 becomes 499.
                    e.EditBandMsg.Begin = e.EditBandMsg.Begin >= 0 ? e.EditBandMsg.Begin : 0;
                    e.EditBandMsg.End = e.EditBandMsg.End < ViewModel.SlmRec.THMngr.NumTHRecords ? e.EditBandMsg.End : ViewModel.SlmRec.THMngr.NumTHRecords - 1;
                    // An existing band keeps its previous begin, end, offset and action in the
                    // Prev fields before being overwritten. A new id is added as a fresh
                    // EditBandInfo.
                    if (ViewModel.SlmRec.MetaRec.EditBandBlock.EditBands.ContainsKey(e.EditBandMsg.Id))
                    {
                        ViewModel.SlmRec.MetaRec.EditBandBlock.EditBands[e.EditBandMsg.Id].PrevBegin = ViewModel.SlmRec.MetaRec.EditBandBlock.EditBands[e.EditBandMsg.Id].Begin;
                        ViewModel.SlmRec.MetaRec.EditBandBlock.EditBands[e.EditBandMsg.Id].PrevEnd = ViewModel.SlmRec.MetaRec.EditBandBlock.EditBands[e.EditBandMsg.Id].End;
                        ViewModel.SlmRec.MetaRec.EditBandBlock.EditBands[e.EditBandMsg.Id].PrevOffset = ViewModel.SlmRec.MetaRec.EditBandBlock.EditBands[e.EditBandMsg.Id].Offset;
                        ViewModel.SlmRec.MetaRec.EditBandBlock.EditBands[e.EditBandMsg.Id].PrevAction = ViewModel.SlmRec.MetaRec.EditBandBlock.EditBands[e.EditBandMsg.Id].Action;
                        
                        ViewModel.SlmRec.MetaRec.EditBandBlock.EditBands[e.EditBandMsg.Id].Begin = e.EditBandMsg.Begin;
                        ViewModel.SlmRec.MetaRec.EditBandBlock.EditBands[e.EditBandMsg.Id].End = e.EditBandMsg.End;
                        ViewModel.SlmRec.MetaRec.EditBandBlock.EditBands[e.EditBandMsg.Id].Offset = e.EditBandMsg.Offset;
                        ViewModel.SlmRec.MetaRec.EditBandBlock.EditBands[e.EditBandMsg.Id].Action = e.EditBandMsg.Action;
                    }
                    else
                        ViewModel.SlmRec.MetaRec.EditBandBlock.EditBands.Add(e.EditBandMsg.Id, new EditBandInfo(e.EditBandMsg));
                }
                catch (Exception exc)
                {
                    Console.WriteLine($"Exception in EditBandChanged_Received, SlmRecord, Exception: {exc.Message}");
                }
            }
            else if (ViewModel.SpartanRec is not null)
            {
                try
                {
                    // Same clamping as the SLM branch, against the Spartan record's time history
                    // count.
                    e.EditBandMsg.Begin = e.EditBandMsg.Begin >= 0 ? e.EditBandMsg.Begin : 0;
                    e.EditBandMsg.End = e.EditBandMsg.End < ViewModel.SpartanRec.NumberTimeHistoryRecords ? e.EditBandMsg.End : ViewModel.SpartanRec.NumberTimeHistoryRecords - 1;
                    if (ViewModel.SpartanRec.MetaRec.EditBandBlock.EditBands.ContainsKey(e.EditBandMsg.Id))
                    {
                        // Spartan bands also save and update BeginTime and EndTime. A new id
                        // stores the message object itself rather than a copy.
                        ViewModel.SpartanRec.MetaRec.EditBandBlock.EditBands[e.EditBandMsg.Id].PrevBegin = ViewModel.SpartanRec.MetaRec.EditBandBlock.EditBands[e.EditBandMsg.Id].Begin;
                        ViewModel.SpartanRec.MetaRec.EditBandBlock.EditBands[e.EditBandMsg.Id].PrevBeginTime = ViewModel.SpartanRec.MetaRec.EditBandBlock.EditBands[e.EditBandMsg.Id].BeginTime;
                        ViewModel.SpartanRec.MetaRec.EditBandBlock.EditBands[e.EditBandMsg.Id].PrevEnd = ViewModel.SpartanRec.MetaRec.EditBandBlock.EditBands[e.EditBandMsg.Id].End;
                        ViewModel.SpartanRec.MetaRec.EditBandBlock.EditBands[e.EditBandMsg.Id].PrevEndTime = ViewModel.SpartanRec.MetaRec.EditBandBlock.EditBands[e.EditBandMsg.Id].EndTime;
                        ViewModel.SpartanRec.MetaRec.EditBandBlock.EditBands[e.EditBandMsg.Id].PrevOffset = ViewModel.SpartanRec.MetaRec.EditBandBlock.EditBands[e.EditBandMsg.Id].Offset;
                        ViewModel.SpartanRec.MetaRec.EditBandBlock.EditBands[e.EditBandMsg.Id].PrevAction = ViewModel.SpartanRec.MetaRec.EditBandBlock.EditBands[e.EditBandMsg.Id].Action;

                        ViewModel.SpartanRec.MetaRec.EditBandBlock.EditBands[e.EditBandMsg.Id].Begin = e.EditBandMsg.Begin;
                        ViewModel.SpartanRec.MetaRec.EditBandBlock.EditBands[e.EditBandMsg.Id].BeginTime = e.EditBandMsg.BeginTime;
                        ViewModel.SpartanRec.MetaRec.EditBandBlock.EditBands[e.EditBandMsg.Id].End = e.EditBandMsg.End;
                        ViewModel.SpartanRec.MetaRec.EditBandBlock.EditBands[e.EditBandMsg.Id].EndTime = e.EditBandMsg.EndTime;
                        ViewModel.SpartanRec.MetaRec.EditBandBlock.EditBands[e.EditBandMsg.Id].Offset = e.EditBandMsg.Offset;
                        ViewModel.SpartanRec.MetaRec.EditBandBlock.EditBands[e.EditBandMsg.Id].Action = e.EditBandMsg.Action;
                    }
                    else
                        ViewModel.SpartanRec.MetaRec.EditBandBlock.EditBands.Add(e.EditBandMsg.Id, e.EditBandMsg);
                }
                catch (Exception exc)
                {
                    Console.WriteLine($"Exception in EditBandChanged_Received, SpartanRecord, Exception: {exc.Message}");
                }
            }
            else if (ViewModel.HvmRec is not null)
            {
                // A little confusing here. For LDJ files, there are two extra metrics on the HVM chart. Since they start after the index zero position
                // and indexes begin at zero, we need to subtract 2 from the begin and end positions. For legacy G3, the Oba value doesn't count toward the
                // time history metrics (just as the TS doesn't).
                e.EditBandMsg.Begin -= 2;
                e.EditBandMsg.End -= 2;
            }

            // Hvm data is not written to the reopened file.      
            await ViewModel!.UpdateEditBand(null, e.EditBandMsg.Id, lastBand: e.EditBandMsg.LastBand);
            ViewModel.RefreshTabHeader();            // Update tab header to show "modified"
			// Set only after UpdateEditBand and the header refresh complete, so a blocked caller
			// resumes once the edit is fully applied.
			tcs.SetResult(true);
        }));
        task.Wait();
	}

    /// <summary>
    /// Forwards a comment message from the page to the view model on the UI thread, using the same
    /// blocking pattern as EditBandChanged_Received.
    /// </summary>
    public void CommentChanged_Received(object? sender, CommentEventArgs e)
    {
        var tcs = new TaskCompletionSource<bool>();
        var task = Task.CompletedTask;

        // Only callers off the UI thread wait for the dispatched work to finish.
        if (!Dispatcher.CheckAccess())
            task = tcs.Task;
        try
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(async () =>
            {
                // hvm files will have null slm and spartan records
                if (ViewModel!.SlmRec is not null || ViewModel.SpartanRec is not null)
                    await ViewModel!.UpdateComment(null, e.CommentMsg);

                // Called for HVM files as well, so a waiting caller is released even when no
                // comment is written.
                tcs.SetResult(true);
            }));
            task.Wait();
        }
        catch (Exception exc)
        {
            // Failures raised by the dispatch or the wait are written to the console with their
            // stack trace and are not rethrown.
            Console.WriteLine($"Exception in CommentChanged_Received(): {Environment.NewLine}{exc.Message}{Environment.NewLine}{exc.StackTrace}");
        }
    }
}
