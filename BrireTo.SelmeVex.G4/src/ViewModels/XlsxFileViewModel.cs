/*
 * Backs one file tab for a recorded measurement, pairing a spreadsheet view model with an embedded
 * browser page that draws charts. Construction stores the record, picks the chart page by record
 * kind, creates or rewires the spreadsheet view model and subscribes to messenger notifications.
 * For an SlmRecord, LoadSlmRecordDataIntoChart waits until the page can run scripts. It then
 * compiles the records into series, breaks, heat-map data, events, edit bands, markers and audio
 * marks, and sends each as a JSON script call. Edit-band changes go through UpdateEditBand and
 * AdjustEditBandEdge, which compare a band's stored previous range with its new one and adjust
 * only the rows that changed.
 */
using CefSharp;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.Interface;
using BrireTo.SelmeVex.G4.Models;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.GalviLia;
using BrireTo.SelmeVex.GalviLia.Models;
using BrireTo.SelmeVex.DrasaVex;
using BrireTo.SelmeVex.DrasaVex.Views;
using BrireTo.Modules.LDAudioPlayer;
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.MVVM;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.MimeMex;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LDViewModelsStd.Interface;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using static BrireTo.SDK.LorvaDex.Core.SlmConstants;

namespace BrireTo.SelmeVex.G4.ViewModels
{
    /// <summary>
    /// The tab is driven by three optional records, SlmRec, HvmRec and SpartanRec, which the chosen
    /// constructor sets. Methods that need one record test them in a fixed order and use the first
    /// non-null one.
    /// </summary>
    [SupportedOSPlatform("windows10.0.19041")]
    public class XlsxFileViewModel : BaseViewModel, IFileViewLayout
    {
        /// <summary>
        /// Largest number of entries sent in one addData or addAudio script call; longer lists are
        /// split into full blocks plus one remainder. The same size is given to the
        /// ChartDataInterop created for each browser.
        /// </summary>
        private const int BLOCK_SIZE = 50000;
        private LDChromiumWebBrowser _htmlChartsBrowser = null;
        /// <summary>
        /// Set by LoadHvmTimeHistoryChart. PrintHvmReport checks it for null, but SaveHvmFile
        /// dereferences it directly, so SaveHvmFile must only run after a chart was built.
        /// </summary>
        private GalviLiaControl _galviLiaInstance = null;
        /// <summary>
        /// True while LoadDataIntoHtmlChart replays stored data into the page. UpdateEditBand
        /// passes it on so AdjustEditBandEdge does not mark the metadata modified for bands that
        /// came from the file.
        /// </summary>
        private bool _isLoadingFromFile = false;
        /// <summary>
        /// Retry counter for the wait loop in LoadDataIntoHtmlChart, reset to zero at the start of
        /// each call.
        /// </summary>
        private int _exitCnt = 0;
        /// <summary>
        /// _startTime and _endTime bound the accepted time range in CheckInvalid.
        /// PushTimeHistoryToHtml sets them from the first and last records before its first
        /// CheckInvalid call, so any earlier call compares against zero.
        /// </summary>
        private long _startTime = 0;
        private long _endTime = 0;
        /// <summary>
        /// Replaced whenever a new browser is assigned; receives the thumbnail lines, heat-map data
        /// and time list of a chart load.
        /// </summary>
        private ChartDataInterop _chartData = null;
        private bool _isDisposed = false;
        /// <summary>
        /// Period per record, picked by MeasProperties.TimeHistoryPeriod.data used as an index, and
        /// used in the same units as the chart times. It spaces break points and end points and
        /// scales window offsets; an index past the end of the array throws.
        /// </summary>
        private static readonly double[] _timeHistoryPeriods = new double[] {
            20, 50, 100, 200, 500, 1000, 2000, 5000,
            10000, 15000, 20000, 30000, 60000, 120000, 300000,
            600000, 900000, 1200000, 1800000, 3600000, 86400000,
            2.5, 5, 10
        };
        private INotes _notesUtility;
        /// <summary>
        /// Created in Init; supplies the full-octave and third-octave frequency lists and pushes
        /// heat-map and Spartan data to the chart data.
        /// </summary>
        private TimeHistoryHelper _thHelper;
        private BaseFileModel _baseModel;
        private bool _isLoadingSpreadsheet;
        /// <summary>
        /// Starts true; Init clears it only for files over 100_000 bytes whose header lacks the
        /// building-spreadsheets text.
        /// </summary>
        private bool _isSpreadsheetBuilding = true;
        private string _spreadsheetLoadingDialogMessage = string.Empty;
        private string _spreadsheetLoadingDialogSubMessage = string.Empty;
        public GalviLiaControl TimeHistoryChart { get; set; }
        public long FileSize { get; set; }
        /// <summary>The record the tab shows (SLM, HVM or Spartan).</summary>
        public ILDRecord? FileRecord => (ILDRecord?)SlmRec ?? (ILDRecord?)HvmRec ?? SpartanRec;
        /// <summary>The file model the tab was opened with.</summary>
        public BaseFileModel BaseModel => _baseModel;
        /// <summary>While set, the view shows the loading spinner over the sheet.</summary>
        public bool IsLoadingSpreadsheet { get => _isLoadingSpreadsheet; set => SetProperty(ref _isLoadingSpreadsheet, value); }
        public bool IsSpreadsheetBuilding { get => _isSpreadsheetBuilding; set => SetProperty(ref _isSpreadsheetBuilding, value); }
        public string SpreadsheetLoadingDialogMessage { get => _spreadsheetLoadingDialogMessage; set => SetProperty(ref _spreadsheetLoadingDialogMessage, value); }
        public string SpreadsheetLoadingDialogSubMessage { get => _spreadsheetLoadingDialogSubMessage; set => SetProperty(ref _spreadsheetLoadingDialogSubMessage, value); }
        /// <summary>
        /// One entry per float column of a time-history record, indexed like THFloatVals.
        /// PushTimeHistoryToHtml removes the full-octave and third-octave entries from this list,
        /// so later callers, including a second load, see only the line options.
        /// </summary>
        public IList<stTHItemInfo_t> TimeHistOptionArray { get; set; }
        /// <summary>
        /// Outcome of a chart load. Negative values are failures, and UnSet means no pass got as
        /// far as pushing data.
        /// </summary>
        public enum ReturnState
        {
            NoRecords = -2,
            OutOfMemory = -1,
            Success = 0,
            Cancelled = 1,
            UnSet = 99,
        }
        /// <summary>
        /// Starts UnSet and is only written by LoadSlmRecordDataIntoChart when the load returns
        /// without an exception.
        /// </summary>
        public ReturnState LoadingResult { get; set; } = ReturnState.UnSet;

        /// <summary>
        /// Created on the first load if unset. Cancelling it makes PushTimeHistoryToHtml show the
        /// page and report Cancelled, but the compile loop keeps running to its end.
        /// </summary>
        public CancellationTokenSource CancelSource { get; set; }

        /// <summary>
        /// A value of -1 means no bound. Otherwise the value becomes a record offset from the first
        /// record's time, e.g. a start 10 periods after the first record skips the first 10
        /// records.
        /// </summary>
        public double NewStartTime { get; set; } = -1;
        public double NewEndTime { get; set; } = -1;
        /// <summary>
        /// When false, no heat-map arrays are allocated or filled and no heat-map data is sent; the
        /// flag is also passed to the Spartan push.
        /// </summary>
        public bool RunHeatmaps { get; set; } = true;
        public HtmlChartsBridge ChartBridge { get; set; }

        #region HTML
        /// <summary>
        /// False only when an HVM record is present; HVM charts are built by
        /// LoadHvmTimeHistoryChart instead.
        /// </summary>
        public bool UseHtmlGraphs => HvmRec == null;
 
        /// <summary>
        /// Set in Init to BaseUrl plus the page path; stays empty when no record was given.
        /// </summary>
        public string HtmlChartsBrowserAddress
        {
            get => _htmlChartsBrowserAddress;
            set => SetProperty(ref _htmlChartsBrowserAddress, value);
        }
        private string _htmlChartsBrowserAddress = string.Empty;
        /// <summary>
        /// Lets only one chart load push data at a time; LoadDataIntoHtmlChart takes it with
        /// LockOrSkip and does nothing on a pass where the lock was not acquired.
        /// </summary>
        private readonly CustomSemaphore _sendDataToChartSemaphore = new();
        /// <summary>
        /// On a change, spreadsheet work is queued on the browser's dispatcher: showing refreshes
        /// the general info, hiding ends any edit with EndEdit(false). The base value is set at
        /// once, before the queued work runs, and nothing is queued when there is no browser.
        /// </summary>
        public override bool CSharpVisible 
        { 
            get => base.CSharpVisible; 
            set
            {
                if (base.CSharpVisible != value) 
                {
                    HtmlChartsBrowser?.Dispatcher?.BeginInvoke(() =>
                    {
                        if (value) 
                        {
                            DrasaVex.UpdateGeneralInfoInSpreadsheet();
                        }
                        else 
                        {
                            DrasaVex.EndEdit(false);
                        }
                    });
                    base.CSharpVisible = value;
                }
            } 
        }
        public LDChromiumWebBrowser HtmlChartsBrowser 
        { 
            get => _htmlChartsBrowser; 
            set
            {
                // SetProperty returns false for the same instance, so re-assigning it adds no
                // second FrameLoadEnd handler and keeps the chart data. Each new browser gets its
                // own handler and its own ChartDataInterop.
                if (SetProperty(ref _htmlChartsBrowser, value) && _htmlChartsBrowser != null)
                {
                    // After every frame load, focus is moved on the browser's own dispatcher; this
                    // is skipped once the browser is disposed.
                    _htmlChartsBrowser.FrameLoadEnd += (s, e) =>
                    {
                        var browser = s as LDChromiumWebBrowser;
                        if (browser != null && !browser.IsDisposed) 
                        {
                            browser.Dispatcher.BeginInvoke(()=>{
                                browser.Focus();
                            });
                        }
                    };
                    _chartData = new ChartDataInterop(_htmlChartsBrowser, BLOCK_SIZE);
                }    
            }
        }
        #endregion
        /// <summary>
        /// Without a record, Init runs with all three records null, so no page address is set and
        /// the spreadsheet view model gets no record.
        /// </summary>
        public XlsxFileViewModel(string header, string filename, long filesize, BaseFileModel baseFileModel) 
            : base(header, ConnectionType.TCPIP, $"-p {MainWindow.SetupManager.Port}")
        {
            Init(header, filename, filesize, baseFileModel);
        }
        public XlsxFileViewModel(string header, SlmRecord slmRec, string filename, long filesize, BaseFileModel baseFileModel) 
            : base(header, ConnectionType.TCPIP, $"-p {MainWindow.SetupManager.Port}")
        {
            // The record is stored before Init so Init can pick the page address and hand the
            // record to the spreadsheet view model.
            SlmRec = slmRec;
            Init(header, filename, filesize, baseFileModel);
            // Empty edit-band and marker blocks are created here because the chart load reads
            // their counts without a null check.
            if (SlmRec.MetaRec.EditBandBlock == null)
            {
                SlmRec.MetaRec.EditBandBlock = new EditBandMetaBlock();
            }
            if (SlmRec.MetaRec.MarkersBlock == null) 
            {
                SlmRec.MetaRec.MarkersBlock = new CommentMetaBlock();
            }
            // Called after set-up so the header reflects the record's modified and read-only
            // flags.
            RefreshTabHeader();
        }
        public XlsxFileViewModel(string header, HvmRecord hvmRec, string filename, long filesize, BaseFileModel baseFileModel) 
            : base(header, ConnectionType.TCPIP, $"-p {MainWindow.SetupManager.Port}")
        {
            HvmRec = hvmRec;
            Init(header, filename, filesize, baseFileModel);
            RefreshTabHeader();
        }
        public XlsxFileViewModel(string header, SpartanRecord spartanRec, string filename, long filesize, BaseFileModel baseFileModel) 
            : base(header, ConnectionType.TCPIP, $"-p {MainWindow.SetupManager.Port}")
        {
            SpartanRec = spartanRec;
            Init(header, filename, filesize, baseFileModel);
            RefreshTabHeader();
        }
        /// <summary>
        /// Builds the tab suffix from the record flags: modified adds "* " and read-only appends
        /// the read-only text in brackets. Both together give "*  [text]" with two spaces;
        /// read-only alone gives a leading space. The tooltip takes the first file name found in
        /// Slm, Hvm, Spartan order. Only HVM tabs have their header replaced by the record's file
        /// name.
        /// </summary>
        public void RefreshTabHeader()
        {
            var newHeaderSuffix = "";

            if ((SlmRec?.MetaRec?.IsModified ?? false) 
                || (SpartanRec?.MetaRec?.IsModified ?? false)
                || (HvmRec?.IsModified ?? false))
            {
                newHeaderSuffix = $"* ";
            }

            if ((SlmRec?.MetaRec?.IsReadOnlyFile ?? false) 
                || (SpartanRec?.MetaRec?.IsReadOnlyFile ?? false)
                || (HvmRec?.IsReadOnlyFile ?? false)) 
            {
                newHeaderSuffix = $"{newHeaderSuffix} [{Resources.GIDS_ReadOnly}]";
            }
            var toolTipText = SlmRec?.MetaRec?.FileName ?? HvmRec?.MetaRec?.FileName ?? SpartanRec?.MetaRec?.FileName;
            ToolTipText = toolTipText;
            if (HvmRec != null) 
            {
                Header = HvmRec.FileName;
            }
            HeaderSuffix = newHeaderSuffix;
        }
        /// <summary>
        /// Shared set-up for all constructors; the constructor must assign its record first.
        /// </summary>
        private void Init(string header, string filename, long filesize, BaseFileModel baseFileModel)
        {
            _thHelper = new TimeHistoryHelper();
            FileName = filename;
            TmpFolderFileName = filename;
            _baseModel = baseFileModel;
            _notesUtility = Ioc.Default.GetService<INotes>();

            // A file size of zero or less is replaced by the length on disk, which throws if the
            // file is missing.
            if (filesize > 0)
            {
                FileSize = filesize;
            }
            else
            {
                var fi = new FileInfo(filename);
                FileSize = fi.Length;
            }

            IsLoadingSpreadsheet = true;
            TabType = Core.TabType.Xlsx;

            // A header containing the building-spreadsheets text shows the translating message and
            // leaves the spinner up. Otherwise the loading message is shown. Files over 100_000
            // bytes keep the spinner and clear IsSpreadsheetBuilding. Smaller ones try to close it
            // at once through CloseSpinner, which only succeeds if the header's file name matches
            // FileName.
            if (Header.Contains(Resources.GIDS_BUILDING_SPREADSHEETS))
            {
                ChangeLoadingMessage(Resources.GIDS_TRANSLATING_FILE);
            }
            else
            {
                ChangeLoadingMessage(Resources.GIDS_LOADING_SPREADSHEET);
                if (FileSize > 100_000)
                {
                    IsSpreadsheetBuilding = false;
                }
                else
                {
                    CloseSpinner(header);
                }
            }
            // The page path depends on the record kind, e.g. language "en" with an SlmRecord gives
            // "/en/TimeHistoryCharts.html"; Spartan adds the meter model as a query value. With no
            // record the address stays empty.
            var url = "";
            if (SlmRec != null)
            {
                url = $"{"/" + Lang.Language + "/TimeHistoryCharts.html"}";
            }
            else if (HvmRec != null)
            {
                url = $"{"/" + Lang.Language + "/HVM/navBarView.html"}";
            }
            else if (SpartanRec != null) 
            {
                url = $"{"/" + Lang.Language + "/Spartan/fileView.html?meter=" + SpartanRec.Model}";
            }
            if (url != "")
            {
                HtmlChartsBrowserAddress = BaseUrl + url;
            }

            // The base may already hold a spreadsheet view model; then only its records are
            // swapped. Otherwise a new one is built from services resolved through Ioc.Default,
            // which gives null for any service that is not registered.
            if (DrasaVex == null)
            {
                var dataStoreProvider = Ioc.Default.GetService<IDataStoreProvider>();
                var mmp = Ioc.Default.GetService<MarineMammalsProtection>();
                var logger = Ioc.Default.GetService<ILogProvider>();
                var persistenceManager = Ioc.Default.GetService<IPersistenceManager>();
                DrasaVex = new DrasaVex.DrasaVex(dataStoreProvider, mmp, _notesUtility, logger, persistenceManager, SlmRec, HvmRec, SpartanRec);
            } 
            else
            {
                DrasaVex.SlmRec = SlmRec;
                DrasaVex.HvmRec = HvmRec;
                DrasaVex.SpartanRec = SpartanRec;
            }
            if (SpartanRec != null)
            {
                SendSpartanCalCheckHistory(SpartanRec);
            }
            // The registration is weak, so it does not keep this tab alive. Every registered
            // instance receives each MessagePayload, and ProcessMessage picks the cases it
            // handles.
            WeakReferenceMessenger.Default.Register<MessagePayload>(this, ProcessMessage);
        }

        /// <summary>
        /// Collects up to SpartanConstants.CalCheckHistorySnapshotCount cal-check snapshots,
        /// skipping any with a zero calibration date, and broadcasts them as one "Add Calibration"
        /// message. Nothing is sent if either history array is null or no snapshot qualifies.
        /// </summary>
        private void SendSpartanCalCheckHistory(SpartanRecord spartanRec)
        {
            if (spartanRec?.CalCheckHistory.data == null || spartanRec.CalCheckHistory.fStdLevel == null)
            {
                return;
            }

            var history = new List<Calibration>();
            var limit = Math.Min(spartanRec.CalCheckHistory.data.Length, SpartanConstants.CalCheckHistorySnapshotCount);
            for (var idx = 0; idx < limit; idx++)
            {
                var snapshot = spartanRec.CalCheckHistory.data[idx];
                if (snapshot.CalibrationDate == 0)
                {
                    continue;
                }

                // Each kept snapshot is copied into a calibration structure; missing spectral data
                // becomes an empty array.
                var calData = new CalData2_t
                {
                    preampType = snapshot.PreampType,
                    calibrationDate = snapshot.CalibrationDate,
                    calibrationScale = snapshot.CalibrationScale,
                    bins = snapshot.Bins,
                    spectralData = snapshot.SpectralData ?? Array.Empty<float>()
                };

                // If the legacy lookup gives no preamp name, the record's model is used instead,
                // or the device info model when the record's model is blank.
                var preampName = SlmLegacy.GetPreampName(spartanRec.MeterType, calData.preampType);
                if (string.IsNullOrWhiteSpace(preampName))
                {
                    preampName = string.IsNullOrWhiteSpace(spartanRec.Model) ? spartanRec.DeviceInfo.Model : spartanRec.Model;
                }

                // fStdLevel may be shorter than data; a snapshot without a matching level gets 0.
                var fStdLevel = spartanRec.CalCheckHistory.fStdLevel.Length > idx ? spartanRec.CalCheckHistory.fStdLevel[idx] : 0.0f;
                history.Add(new Calibration(CalibrationType.CalCheck, preampName, spartanRec.Model, spartanRec.SerialNumber, calData, fStdLevel));
            }

            if (history.Count > 0)
            {
                WeakReferenceMessenger.Default.Send(new MessagePayload("Add Calibration", history));
            }
        }
        /// <summary>
        /// Only two notifications are handled; any other is ignored. SpreadsheetLoaded closes the
        /// spinner only when its message names this tab's file. SendCommentToGraph is pushed to
        /// this tab's page as a bridgeReceiveComments call with the payload serialized as JSON.
        /// </summary>
        private void ProcessMessage(Object other, MessagePayload notificationMessage)
        {
            switch (notificationMessage.Notification)
            {
                case "SpreadsheetLoaded":
                    CloseSpinner(notificationMessage.Message);
                    break;
                case "SendCommentToGraph":
                    string commentUpdateToken = "bridgeReceiveComments(" + JsonConvert.SerializeObject(notificationMessage.MessageObj) + ")";
                    HtmlChartsBrowser?.ExecuteScriptAsync(commentUpdateToken);
                    break;
            }
        }
        /// <summary>
        /// Starts a chart load, and runs it only for an SlmRecord once a browser exists. A
        /// cancellation exception is only logged. Null-reference, out-of-memory and other
        /// exceptions show a message and hide the graph button. In every exception case
        /// LoadingResult keeps its previous value.
        /// </summary>
        public async Task LoadSlmRecordDataIntoChart()
        {
            if (CancelSource == null) 
            {
                CancelSource = new CancellationTokenSource();
            }
            try 
            {
                if (SlmRec != null && HtmlChartsBrowser != null)
                {
                    LoadingResult = await LoadDataIntoHtmlChart(SlmRec, NewStartTime, NewEndTime);
                }
            }
            catch(OperationCanceledException e)
            {
                Console.WriteLine("Cancelled: " + e.Source);
            }
            catch(NullReferenceException e)
            {
                Console.WriteLine(e.StackTrace);
                MsgBox.Show("Unable to open graphs.", "", MessageBoxButton.OK, MessageBoxImage.None);
                HtmlChartsBrowser.ExecuteScriptAsync("$('#graphButton').hide();");
            }
            catch (OutOfMemoryException e) 
            {
                Console.WriteLine(e.StackTrace);

                MsgBox.Show(BrireTo.SDK.MimeMex.Properties.Resources.GIDS_OutOfMemoryInGraphing, "", MessageBoxButton.OK, MessageBoxImage.None);
                HtmlChartsBrowser.ExecuteScriptAsync("$('#graphButton').hide();");
            }
            catch (Exception e) 
            {
                MsgBox.Show("Error: " + e.Message, "", MessageBoxButton.OK, MessageBoxImage.None);
                Console.WriteLine(e.StackTrace);
                HtmlChartsBrowser.ExecuteScriptAsync("$('#graphButton').hide();");
            }
        }
        /// <summary>
        /// True when at least one value lies between -50 and 360 inclusive; an empty array gives
        /// false.
        /// </summary>
        private bool CheckThFloats(float[] thFloats)
        {
            return thFloats.Any(x => x >= -50 && x <= 360);
        }
        /// <summary>
        /// A null record is never invalid. A record is invalid when it has no float, full-octave or
        /// third-octave values. It is also invalid when it has more than one float value, idxTms is
        /// not 0 and no float passes CheckThFloats. Finally, it is invalid when timeStart lies more
        /// than 3.661e+6 outside the range from _startTime to _endTime.
        /// </summary>
        public bool CheckInvalid(TimeHistoryRecord thRec, double timeStart, int idxTms)
        {
            var invalid = false;

            if (thRec != null)
            {
                invalid = ((thRec.THFloatVals?.Length ?? 0) == 0 
                    && (thRec.THFullOctaveOba?.Length ?? 0) == 0 
                    && (thRec.THThirdOctaveOba?.Length ?? 0) == 0);
                if (invalid == false)
                {
                    if ((thRec.THFloatVals?.Length ?? 0) > 0)
                    {
                        invalid = (thRec.THFloatVals.Length > 1
                                    && (idxTms != 0)
                                    && CheckThFloats(thRec.THFloatVals) == false);
                    }
                }
                // Example: with _startTime 0 and _endTime 1e6, a timeStart of 5e6 is invalid
                // because it exceeds 1e6 + 3.661e+6 = 4.661e6.
                invalid = invalid
                    || (timeStart < (_startTime - 3.661e+6))
                    || (timeStart > (_endTime + 3.661e+6));
            }

            return invalid;
        }
        /// <summary>
        /// Retries until the page accepts scripts, waiting 250 ms before retrying while it cannot.
        /// The loop makes at most six passes and ends early once state leaves UnSet. A pass that
        /// finds the lock taken or the page token already set does nothing; if every pass is like
        /// that, UnSet is returned.
        /// </summary>
        private async Task<ReturnState> LoadDataIntoHtmlChart(SlmRecord slmRecord, double newStartTime, double newEndTime)
        {
            ReturnState state = ReturnState.UnSet;
            _exitCnt = 0;
            do
            {
                if (HtmlChartsBrowser.CanExecuteJavascriptInMainFrame)
                {
                    using (_sendDataToChartSemaphore.LockOrSkip(out var lockAcquired))
                    {
                        // The token is read even when the lock was not taken; a null result means
                        // the page has not been given data yet.
                        var ready = await HtmlChartsBrowser.EvaluateScriptAsync("window.loadToken;");
                        if (lockAcquired && ready.Result == null)
                        {
                            _isLoadingFromFile = true;
                            try 
                            {
                                // The token is set before any data goes out, so later passes and
                                // other loads see this page as already filled.
                                HtmlChartsBrowser.ExecuteScriptAsync("window.loadToken = true");

                                // An RT60 record without rooms goes through PushRT60ToHtml, and
                                // the break leaves the retry loop. An RT60 record with rooms
                                // matches neither branch, so state stays UnSet and later passes
                                // find the token set and do nothing.
                                if (slmRecord.Mode == InstrumentMode.RT60)
                                {
                                    if (slmRecord.Rooms == null)
                                    {
                                        state = PushRT60ToHtml(slmRecord);
                                        break;
                                    }
                                }

                                if (slmRecord.Mode == InstrumentMode.Slm)
                                {
                                    // _startTime is epoch time in msec
                                    DrasaVex.RecordNums.Clear();
                                    
                                    state = await PushTimeHistoryToHtml(slmRecord, newStartTime, newEndTime); //push data to chart
                                    Console.WriteLine("LoadingResult: " + state.ToString());
                                    // NoRecords shows a message and hides the graph button. The
                                    // catch below logs and rethrows, so LoadSlmRecordDataIntoChart
                                    // reports the error.
                                    if (state == ReturnState.NoRecords)
                                    {
                                        MsgBox.Show(Resources.GIDS_NoTimeHistoryRecordsToGraph,"",MessageBoxButton.OK,MessageBoxImage.None);
                                        HtmlChartsBrowser.ExecuteScriptAsync("$('#graphButton').hide();");
                                    }
                                }
                            } 
                            catch (Exception e) 
                            {
                                Console.WriteLine(e.Message + e.StackTrace);
                                throw;
                            }
                        }
                    }
                }
                else if (_exitCnt < 5)
                {
                    await Task.Delay(250);
                }
            } while (state == ReturnState.UnSet && _exitCnt++ < 5);
            return state;
        }
        /// <summary>
        /// Hands the Spartan time history to the helper together with the shared chart data and the
        /// RunHeatmaps choice.
        /// </summary>
        public void PushSpartanTimeHistoryToHtml(SpartanRecord spartanRecord)
        {
            _thHelper.PushSpartanTimeHistoryToHtml(spartanRecord, _chartData, RunHeatmaps);
        }
        /// <summary>
        /// Runs on a pool thread. It sends the record's properties, splits the octave options off
        /// TimeHistOptionArray, sets _startTime and _endTime, counts the rows, allocates arrays,
        /// and fills series, breaks and heat-map columns. It then sends series definitions, breaks,
        /// data blocks, thumbnail lines, heat maps, times, events, edit bands, markers and audio
        /// marks, and finally starts the chart.
        /// </summary>
        private async Task<ReturnState> PushTimeHistoryToHtml(SlmRecord slmRecord, double newStartTime, double newEndTime) 
        {
            return await Task.Run(async () =>
            {
                var state = ReturnState.UnSet;

                // send meas, sys, user properties to HTML charts
                var measProperties = JsonConvert.SerializeObject(slmRecord.MeasProperties);
                // The three property sets are sent in one getProperties call once the page reports
                // window.getProperties as defined.
                var sysProperties = JsonConvert.SerializeObject(slmRecord.SysProperties);
                var userProperties = JsonConvert.SerializeObject(slmRecord.UserProperties);
                var getPropsToken = $"getProperties({{MeasProperties:{measProperties},SysProperties:{sysProperties},UserProperties:{userProperties}}});";
                await HtmlChartsBrowser.ExecuteScriptWhenReady(getPropsToken, "window.getProperties !== undefined;");

                var measProps = slmRecord.MeasProperties;
                var tmsOptionCount = TimeHistOptionArray.Count;
                int backWeighted = 0;
                var charts = new List<stTHItemInfo_t>();
                int octaveCnt = 0, thirdOctaveCnt = 0, otherCnt = 0;
                // Moves full-octave and third-octave options into charts and removes them from the
                // list, stepping x9 back so the next entry is not skipped; tmsOptionCount is
                // refreshed after each step. The counts of each kind decide how many heat-map rows
                // exist.
                for (var x9 = 0; x9 < tmsOptionCount; x9++)
                {
                    if (x9 < 0)
                        x9 = 0;
                    if (TimeHistOptionArray[x9].type == THOptionType.FullOctave)
                    {
                        charts.Add(new stTHItemInfo_t()
                        {
                            ndx = TimeHistOptionArray[x9].ndx,
                            id = TimeHistOptionArray[x9].id,
                            type = TimeHistOptionArray[x9].type,
                            unitType = TimeHistOptionArray[x9].unitType,
                            label = TimeHistOptionArray[x9].label
                        });
                        octaveCnt++;
                        TimeHistOptionArray.RemoveAt(x9--);
                    }
                    else if (TimeHistOptionArray[x9].type == THOptionType.ThirdOctave)
                    {
                        charts.Add(new stTHItemInfo_t()
                        {
                            ndx = TimeHistOptionArray[x9].ndx,
                            id = TimeHistOptionArray[x9].id,
                            type = TimeHistOptionArray[x9].type,
                            unitType = TimeHistOptionArray[x9].unitType,
                            label = TimeHistOptionArray[x9].label
                        });
                        thirdOctaveCnt++;
                        TimeHistOptionArray.RemoveAt(x9--);
                    }
                    else if (TimeHistOptionArray[x9].type != THOptionType.Normal
                        && TimeHistOptionArray[x9].type != THOptionType.MaxVsMin
                        && TimeHistOptionArray[x9].id != THOptionId.Dur_Frac)
                    {
                        otherCnt++;
                    }
                    else if (TimeHistOptionArray[x9].label.Contains("TWA")
                        && (backWeighted == x9))
                    {
                        backWeighted++;
                    }
                    tmsOptionCount = TimeHistOptionArray.Count;
                }
                if (backWeighted >= tmsOptionCount)
                { backWeighted = 0; }

                // idxTms is the position of the Dur_Frac option. That column is never charted, and
                // its value is added to each record's scaled timestamp; every use first checks
                // idxTms >= 0.
                var idxTms = TimeHistOptionArray.IndexOf(TimeHistOptionArray.FirstOrDefault(p => p.id == THOptionId.Dur_Frac));

                var sampleCount = octaveCnt + thirdOctaveCnt;
                var nbrFullOctFreqs = _thHelper.FullFreqs.Length;
                var THRecs = slmRecord.THMngr.THRecs;
                // Fewer than two records sets NoRecords and shows the page, and execution
                // continues with the same list.
                if (THRecs == null || THRecs.Count <= 1)
                {
                    state = ReturnState.NoRecords;
                    HtmlChartsBrowser.ExecuteScriptAsync("dispHG();"); //show graphs
                }
                var firstRecord = THRecs.FirstOrDefault();
                if (firstRecord != null) 
                {
                    // A record's time is TimeStamp times MilliPerSecond plus its Dur_Frac value
                    // when present, e.g. TimeStamp 100 and a Dur_Frac value of 250 give 100 ×
                    // MilliPerSecond + 250.
                    var standardSeconds = (double)firstRecord.TimeStamp * MilliPerSecond + (idxTms >= 0 && firstRecord.THFloatVals != null && firstRecord.THFloatVals.Length > 0 ? firstRecord.THFloatVals[idxTms] : 0.0f);
                    _startTime = (long)standardSeconds;
                }
                else 
                {
                    // Without records, the bounds fall back to the record's start and end times,
                    // scaled the same way.
                    _startTime = slmRecord.StartTime * MilliPerSecond;
                }
                var lastRecord = THRecs.LastOrDefault();
                if (lastRecord != null) 
                { 
                    var standardSeconds = (double)lastRecord.TimeStamp * MilliPerSecond + (idxTms >= 0 && lastRecord.THFloatVals != null && lastRecord.THFloatVals.Length > 0 ? lastRecord.THFloatVals[idxTms] : 0.0f);
                    _endTime = (long)standardSeconds;
                }
                else 
                {
                    _endTime = slmRecord.EndTime * MilliPerSecond;
                }
                // startSeconds tracks the last charted time; it begins at the first record's
                // scaled timestamp, without the Dur_Frac value.
                double startSeconds = THRecs[0].TimeStamp * MilliPerSecond;
                var timeHistoryPeriod = _timeHistoryPeriods[measProps.TimeHistoryPeriod.data];
                // maxBreakSize caps the width of a drawn gap at 5% of the whole run, e.g. 2000
                // records at period 1000 cap it at 100000. startMax starts as the larger of the
                // period and 500.
                var maxBreakSize = THRecs.Count * timeHistoryPeriod * 0.05;
                var startMax = Math.Max(timeHistoryPeriod, 500);
                var thRecs = THRecs.Count;
                var invalid = false;
                var cnt = 0;
                int heatmapCount = 0, heat3Cnt = 0;
                double min = 0, max = double.MinValue;
                var dataSeries = new double?[tmsOptionCount][][];
                float[][] heatData = new float[sampleCount][];
                var chartsLinesList = new List<Double?[]>();
                var chartBreaks = new List<ChartBreaks>();
                var thTimes = new List<double>();
                var skipStart = 0;
                var skipEnd = thRecs;
                // A window start becomes a record offset from the first record, e.g. (start −
                // first) / period = 10 begins at record 10. A window end past the last record is
                // clamped to the record count, and either bound flags the page as windowed.
                if (newStartTime > -1)
                {
                    skipStart = (int)((newStartTime - startSeconds) / timeHistoryPeriod);
                    HtmlChartsBrowser.ExecuteScriptAsync("window.chartIsWindowed = true;");
                }
                if (newEndTime > -1)
                {
                    skipEnd = (int)((newEndTime - startSeconds) / timeHistoryPeriod);
                    HtmlChartsBrowser.ExecuteScriptAsync("window.chartIsWindowed = true;");
                    if (skipEnd < thRecs)
                    {
                        thRecs = skipEnd;
                    }
                    else
                    {
                        skipEnd = thRecs;
                    }
                }
                // Thumbnail decimation keeps about 1024 points, taking one point every lineSkip
                // rows, e.g. 5000 rows give lineSkip 5.
                var lineSkip = (int)Math.Max(Math.Ceiling((double)thRecs / 1024), 1);
                Console.WriteLine("Starting compiling data for charts.");
                // This first pass only counts the rows that will be charted, so the series and
                // heat-map arrays can be sized; a null record ends the count.
                for (int ix = skipStart; ix < skipEnd; ix++)
                {
                    var thRec = THRecs[ix];
                    if (thRec == null)
                    {
                        break;
                    }
                    var curTime = (double)thRec.TimeStamp * MilliPerSecond + (idxTms >= 0 && thRec.THFloatVals != null && thRec.THFloatVals.Length > 0 ? thRec.THFloatVals[idxTms] : 0.0f);
                    if (CheckInvalid(thRec, curTime, idxTms))
                    {
                        // An invalid record whose Action low byte is 4 or 1 marks a pending break.
                        // The break counts as an extra row only when the next valid record starts
                        // more than one period after the last charted time.
                        if ((thRec.Action > 0) && ((thRec.Action & 0xFF) == 4 || (thRec.Action & 0xFF) == 1))
                        {
                            invalid = true;
                        }
                        continue;
                    }
                    if (invalid == true && cnt > 0)
                    {
                        invalid = false;
                        if (IsBreak(curTime, startSeconds, timeHistoryPeriod) && cnt > 0)
                        {
                            cnt++;
                        }
                    }
                    else
                    {
                        invalid = false;
                    }
                    // Records with a positive Action and a Flag equal to 2147483648u are not
                    // counted and do not move the last charted time.
                    if (!((thRec.Action > 0) && thRec.Flag == 2147483648u))
                    {
                        cnt++;
                        startSeconds = curTime;
                    }
                }
                // If no row survives the filter, the page is shown and NoRecords is returned
                // before any array is allocated.
                if (cnt <= 0)
                {
                    HtmlChartsBrowser.ExecuteScriptAsync("dispHG();"); //show graphs
                    return ReturnState.NoRecords;
                }
                try
                {
                    // Each option except the Dur_Frac column gets an array of cnt points. Each
                    // heat-map row holds cnt times the frequency count, with full-octave rows
                    // first and third-octave rows after them.
                    for (int cx = 0; cx < tmsOptionCount; cx++)
                    {
                        if (cx != idxTms)
                        {
                            dataSeries[cx] = new double?[cnt][];
                        }
                    }
                    if (RunHeatmaps)
                    {
                        for (int c4 = 0; c4 < sampleCount; c4++)
                        {
                            if (c4 >= octaveCnt)
                            {
                                nbrFullOctFreqs = _thHelper.ThirdFreqs.Length;
                            }
                            heatData[c4] = new float[cnt * nbrFullOctFreqs];
                        }
                    }
                    nbrFullOctFreqs = _thHelper.FullFreqs.Length;
                }
                catch (OutOfMemoryException e)
                {
                    LogFileStd.WriteLog("Error trying to open graphs. " + e.Message + " \r\n     Stack:" + e.StackTrace);
                    HtmlChartsBrowser.ExecuteScriptAsync("dispHG();"); // show graphs before throwing an exception, so old graphs don't remain
                    // Rethrowing lets LoadSlmRecordDataIntoChart show the out-of-memory message.
                    throw;
                }

                // This second pass repeats the filter and fills the arrays; here the Dur_Frac
                // value is capped at 999.
                startSeconds = THRecs[0].TimeStamp * MilliPerSecond;
                cnt = 0;
                invalid = false;
                for (int ix = skipStart; ix < skipEnd; ix++)
                {
                    var thRec = THRecs[ix];
                    var curTime = (double)thRec.TimeStamp * MilliPerSecond + (idxTms >= 0 && thRec.THFloatVals != null && thRec.THFloatVals.Length > 0 ? Math.Min(999, thRec.THFloatVals[idxTms]) : 0.0f);
                    var stopAction = (thRec.Action > 0) && ((thRec.Action & 0xFF) == 4 || (thRec.Action & 0xFF) == 1);
                    if (CheckInvalid(thRec, curTime, idxTms))
                    {
                        if (stopAction)
                        {
                            invalid = true;
                        }
                        continue; //don't create series with invalid data
                    }
                    // After a stop-type invalid record, a gap longer than one period inserts a
                    // break. It adds a point one period after the last time with a null value in
                    // every series, and a ChartBreaks entry whose width is the gap capped at
                    // maxBreakSize. It also writes -99 into each heat-map cell of that column.
                    if (invalid == true && cnt > 0)
                    {
                        if (IsBreak(curTime, startSeconds, timeHistoryPeriod))
                        {
                            // Example: last time 1000, period 100 and current 1600 give a break
                            // from 1100 to 1600 with width 600, unless maxBreakSize is smaller.
                            startMax = (curTime - startSeconds);
                            if (startMax > maxBreakSize)
                            {
                                startMax = maxBreakSize;
                            }
                            chartBreaks.Add(new ChartBreaks(startSeconds + timeHistoryPeriod, curTime, startMax));
                            thTimes.Add(startSeconds + timeHistoryPeriod);
                            for (int cx = 0; cx < tmsOptionCount; cx++)
                            {
                                if (cx != idxTms)
                                {
                                    dataSeries[cx][cnt] = new double?[2]
                                    {
                                        new double?(startSeconds + timeHistoryPeriod),
                                        null,
                                    };
                                    if (cx == 0) // only need for first chart bc all charts "should" have the same breaks
                                    {
                                        chartsLinesList.Add(dataSeries[cx][cnt]);
                                    }
                                }
                            }
                            if (RunHeatmaps)
                            {
                                // A break column writes 12 cells in full-octave rows and 36 in
                                // third-octave rows, and advances both column counters by those
                                // amounts.
                                int nextHeatLine = 12;
                                for (int c4 = 0; c4 < sampleCount; c4++)
                                {
                                    int k;
                                    if (c4 < octaveCnt)
                                    {
                                        k = heatmapCount; //adding nbrOctaveFrequencies
                                    }
                                    else
                                    {
                                        nextHeatLine = 36; //adding nbrThirdOctaveFreqs
                                        k = heat3Cnt; //starts where nbrOctaveFrequencies left off and add nbrThirdOctaveFreqs
                                    }
                                    for (int cy = 0; cy < nextHeatLine; cy++) //nbrOctaveFrequencies or nbrThirdOctaveFreqs
                                    {
                                        heatData[c4][k++] = -99;
                                    }
                                }
                                heatmapCount += 12;
                                heat3Cnt += 36;
                            }
                            cnt++;
                            //add spreadsheet recordnum for pinning
                            DrasaVex.RecordNums.Add(thRec.RecordNum);
                        }
                        invalid = false;
                    }
                    if (CheckInvalid(thRec, curTime, idxTms))
                    {
                        if (stopAction)
                        {
                            invalid = true;
                        }
                        continue; //don't create series with invalid data
                    }
                    invalid = false;
                    // Keeps the times non-decreasing by moving a record that is earlier than the
                    // last charted time up to that time.
                    if (startSeconds > curTime)
                    {
                        curTime = startSeconds; //bad data, but don't lose it
                    }
                    thTimes.Add(curTime);
                    if (!((thRec.Action > 0) && thRec.Flag == 2147483648u))
                    {
                        for (int cx = 0; cx < tmsOptionCount; cx++)
                        {
                            if (cx != idxTms) //Don't add the first option (Time of Day)
                            {
                                // Missing columns and values at or below -99 become a null point.
                                // Normal and MaxVsMin values are sent unchanged; other types are
                                // converted to the record's preferred units for the option's unit
                                // type.
                                if (thRec.THFloatVals.Length > cx && thRec.THFloatVals[cx] > -99)
                                {
                                    if ((TimeHistOptionArray[cx].type == THOptionType.MaxVsMin ? THOptionType.Normal : TimeHistOptionArray[cx].type) == THOptionType.Normal)
                                    {
                                        dataSeries[cx][cnt] = new double?[2]
                                        {
                                            new double?(curTime),
                                            new double?(thRec.THFloatVals[cx])
                                        };
                                    }
                                    else
                                    {
                                        var value = thRec.THFloatVals[cx];
                                        var type = TimeHistOptionArray[cx].unitType;
                                        dataSeries[cx][cnt] = new double?[2]
                                        {
                                            new double?(curTime),
                                            new double?(SlmConvert.ConvertToPreferredUnits(slmRecord.UnitsSystem, type, slmRecord.WeatherOption, value))
                                        };
                                    }
                                }
                                else
                                {
                                    dataSeries[cx][cnt] = new double?[2]
                                    {
                                        new double?(curTime),
                                        null
                                    };
                                }
                                //lines
                                if (cx == backWeighted)
                                {
                                    if (cnt % lineSkip == 0)
                                        chartsLinesList.Add(dataSeries[cx][cnt]);
                                }
                            }
                        }
                        // Heat-map columns, the last charted time and the row counter advance only
                        // for charted rows. RecordNums gains the matching record number, so
                        // spreadsheet rows line up with chart points.
                        BuildObaData(octaveCnt, thirdOctaveCnt, ref heatmapCount, ref heat3Cnt, ref min, ref max, heatData, thRec);
                        startSeconds = curTime;
                        cnt++;
                        //add spreadsheet recordnum for pinning
                        DrasaVex.RecordNums.Add(thRec.RecordNum);
                        // Cancellation does not stop the loop; it shows the page and makes the
                        // final state Cancelled instead of Success.
                        if (CancelSource?.Token.IsCancellationRequested ?? false)
                        {
                            HtmlChartsBrowser.ExecuteScriptAsync("dispHG();");
                            state = ReturnState.Cancelled;
                        }
                    }
                }
                // A closing time is appended one period after the last time, capped at the last
                // record's scaled timestamp.
                thTimes.Add(Math.Min(thTimes.Last() + timeHistoryPeriod, THRecs.Last().TimeStamp * MilliPerSecond));
                Console.WriteLine("Completed compiling data for charts.");
                InsertSeriesData(slmRecord, tmsOptionCount, idxTms);
                if (chartBreaks.Count > 0)
                {
                    var breakToken = "addBreaks(" + JsonConvert.SerializeObject(chartBreaks.ToArray()) + ")";
                    HtmlChartsBrowser.ExecuteScriptAsync(breakToken);
                }

                // Each series is sent in blocks, e.g. 120000 points give two addData calls of
                // 50000 and one of 20000. A null point one period after the last point follows, so
                // the line ends there. iter numbers the series in order, skipping Dur_Frac.
                var blocks = cnt / BLOCK_SIZE;
                int iter = 0;
                for (var x = 0; x < tmsOptionCount; x++)
                {
                    if (x != idxTms)
                    {
                        for (int j = 0; j < blocks; j++)
                        {
                            var token = "addData(" + JsonConvert.SerializeObject(dataSeries[x].Skip(j * BLOCK_SIZE).Take(BLOCK_SIZE).ToList()) + "," + iter + ")";
                            HtmlChartsBrowser.ExecuteScriptAsync(token);
                        }
                        if (blocks * BLOCK_SIZE < cnt)
                        {
                            var token = "addData(" + JsonConvert.SerializeObject(dataSeries[x].Skip(blocks * BLOCK_SIZE).Take(cnt - blocks * BLOCK_SIZE).ToList()) + "," + iter + ")";
                            HtmlChartsBrowser.ExecuteScriptAsync(token);
                        }
                        var token2 = "addData([[" + (dataSeries[x].Last()[0] + timeHistoryPeriod) + ", null]]," + iter + ")";
                        HtmlChartsBrowser.ExecuteScriptAsync(token2);
                        iter++;

                    }
                }
                Console.WriteLine($"Sent all linear series data: {cnt}");

                //add thumb data
                _chartData.AddThumb(chartsLinesList);

                if (RunHeatmaps)
                {
                    // Heat-map data is keyed by each chart's label and by its key from
                    // ThObaIdToKey.
                    _thHelper.InsertObaData(_chartData, SlmRec, charts.Select(i => i.label).ToList(), charts.Select(i => ThObaIdToKey(i.id)).ToList(), octaveCnt, sampleCount, min, max, heatData);
                }
                // The time list holds an entry for every valid record, flagged ones included, plus
                // each break point and the closing time, so it can be longer than the point count.
                _chartData.AddTimes(thTimes);
                InsertEventData(slmRecord); //insert events

                // Stored edit bands are replayed. Their rows are converted to times for the page.
                // Each band's previous state is then reset to a removed, empty range with no
                // offset, so AdjustEditBandEdge applies it as new. Each array entry's Id is the
                // key into EditBands, and only the last call passes lastBand true.
                var editBandCount = slmRecord.MetaRec.EditBandBlock.EditBands.Count;
                if (editBandCount > 0)
                {
                    var editBandArray = new EditBandInfo[editBandCount];
                    await CreateCopyEditBandArray(slmRecord, editBandCount, editBandArray);
                    editBandArray = editBandArray.Where(b => b != null).ToArray();
                    var tokenEdit = "addEditBands(" + JsonConvert.SerializeObject(editBandArray) + ")";
                    HtmlChartsBrowser.ExecuteScriptAsync(tokenEdit);
                    for (int ix = 0; ix < editBandArray.Length; ix++)
                    {
                        var idx = editBandArray[ix].Id;
                        slmRecord.MetaRec.EditBandBlock.EditBands[idx].PrevAction = EditBandAction.Remove;
                        slmRecord.MetaRec.EditBandBlock.EditBands[idx].PrevBegin = -1;
                        slmRecord.MetaRec.EditBandBlock.EditBands[idx].PrevEnd = -1;
                        slmRecord.MetaRec.EditBandBlock.EditBands[idx].PrevOffset = 0;
                        await UpdateEditBand(DrasaVex, slmRecord.MetaRec.EditBandBlock.EditBands[idx].Id, ix == (editBandArray.Length - 1)); //Need to set row colors
                    }
                    editBandArray = null;
                }
                //load markers

                _isLoadingFromFile = false;
                // Markers on the time-history worksheet are sent to the page. UpdateComment is
                // then called without a comment, which writes every file comment into the
                // spreadsheet.
                var count = slmRecord.MetaRec.MarkersBlock.Markers.Count;
                if (count > 0)
                {
                    DrasaVex.CheckForValidTimeStamp(slmRecord);
                    foreach (MarkerInfo info in slmRecord.MetaRec.MarkersBlock.Markers)
                    {
                        if (info.Worksheet == (Resources.GIDS_TIME_HISTORY))
                        {
                            string commentToken = "bridgeReceiveComments(" + JsonConvert.SerializeObject(info) + ")";
                            HtmlChartsBrowser.ExecuteScriptAsync(commentToken);
                        }
                    }
                    await UpdateComment(DrasaVex);
                }
                //Insert Audio Track marks if any have been done
                var runRecords = slmRecord.SessionLog.RunRecords;
                // Audio marks are placed against the charted times, so marks with the stop cause
                // can snap to a chart point.
                var audio = slmRecord.SessionLog.AudioData;
                var duration = timeHistoryPeriod;
                InsertAudioData(runRecords, audio, duration, cnt, thTimes);

                Console.WriteLine("Going to show chart.");
                // The page script polls every 250 ms until window.playerBridge exists, then calls
                // showChart.
                var payload = "function startCharting() { if (window.playerBridge) {showChart();} else { setTimeout(startCharting,250);} }; startCharting();";
                HtmlChartsBrowser.ExecuteScriptAsync(payload);
                if (state == ReturnState.UnSet)
                {
                    state = ReturnState.Success;
                }
                return state;
            });
        }
        /// <summary>
        /// A gap counts as a break only when current is strictly later than last plus one period,
        /// e.g. with last 1000 and period 100, 1100 is not a break but 1101 is.
        /// </summary>
        private bool IsBreak(double current, double last, double duration)
        {
            return (current > (last + duration));
        }
        /// <summary>
        /// Maps the eight OBA option ids to their string keys; any other id gives an empty string.
        /// </summary>
        private string ThObaIdToKey(THOptionId id)
        {
            var key = "";
            switch (id)
            {
                case THOptionId.OBALeq11:
                    key = "ID_TH_OBALEQ11";
                    break;
                case THOptionId.OBASPL11:
                    key = "ID_TH_OBASPL11";
                    break;
                case THOptionId.OBAMin11:
                    key = "ID_TH_OBAMIN11";
                    break;
                case THOptionId.OBAMax11:
                    key = "ID_TH_OBAMAX11";
                    break;
                case THOptionId.OBALeq13:
                    key = "ID_TH_OBALEQ13";
                    break;
                case THOptionId.OBASPL13:
                    key = "ID_TH_OBASPL13";
                    break;
                case THOptionId.OBAMin13:
                    key = "ID_TH_OBAMIN13";
                    break;
                case THOptionId.OBAMax13:
                    key = "ID_TH_OBAMAX13";
                    break;
            }
            return key;
        }
        /// <summary>
        /// Sends one addSeries call listing every series, and only when the list is not empty.
        /// </summary>
        private void InsertSeriesData(SlmRecord slmRecord, int maxMets, int idxTms)
        {
            var seriesList = GenerateSeries(slmRecord, maxMets, idxTms);
            if (seriesList.Count > 0)
            {
                var token = "addSeries(" + JsonConvert.SerializeObject(seriesList.ToArray()) + ")";
                HtmlChartsBrowser.ExecuteScriptAsync(token);
            }
        }
        /// <summary>
        /// Sends each event as its own addEvents call, labelled from 1. Start is StartTime times
        /// MilliPerSecond plus StartTimeMicro, and stop adds Duration times MilliPerSecond, so a
        /// Duration of 2.5 adds 2.5 × MilliPerSecond.
        /// </summary>
        private void InsertEventData(SlmRecord slmRecord)
        {
            int cnt = slmRecord.Events.Count;

            for (int es = 0; es < cnt; es++)
            {
                long start = (long)slmRecord.Events[es].StartTime * (long)SlmConstants.MilliPerSecond + slmRecord.Events[es].StartTimeMicro;
                long stop = start + Convert.ToInt64(slmRecord.Events[es].Duration * (float)SlmConstants.MilliPerSecond);
                uint record = slmRecord.Events[es].SRNumber;
                var event_ = new EventPkt(new EventBand(start, stop, $"{(es + 1)}"), record);
                var eventsToken = "addEvents(" + JsonConvert.SerializeObject(event_) +")";
                HtmlChartsBrowser.ExecuteScriptAsync(eventsToken);
            }
            System.Console.WriteLine("Sent Events data.");
        }
        /// <summary>
        /// Writes one record's octave levels into the heat-map rows, one column per frequency.
        /// Full-octave chart m fills row m from obaCnt, and third-octave chart m fills row has1Oba
        /// + m from oba3Cnt; both counters advance by the frequency counts. min follows values
        /// above -99 and max follows larger values. A value that lowers min is not checked against
        /// max, and the caller starts min at 0.
        /// </summary>
        private void BuildObaData(int has1Oba, int has3Oba, ref int obaCnt, ref int oba3Cnt, ref double min, ref double max, float[][] heatData, TimeHistoryRecord rec)
        {
            if (RunHeatmaps)
            {
                if (has1Oba > 0 && rec.THFullOctaveOba != null)
                {
                    //transform data into heat map data
                    for (int b = 0, fullFreqLength = _thHelper.FullFreqs.Length; b < fullFreqLength; b++)
                    {
                        for (int m = 0; m < has1Oba; m++)
                        {
                            var heat = rec.THFullOctaveOba[m, b];
                            if (heat < min && heat > -99) //only lower bound in original 
                            {
                                min = heat;
                            }
                            else if (heat > max)
                            {
                                max = heat;
                            }
                            heatData[m][obaCnt] = heat;
                        }
                        obaCnt++;
                    }
                }
                if (has3Oba > 0 && rec.THThirdOctaveOba != null)
                {
                    //transform data into heat map data
                    for (int ix = 0, max3Freqs = _thHelper.ThirdFreqs.Length; ix < max3Freqs; ix++)
                    {
                        for (int m = 0; m < has3Oba; m++)
                        {
                            var heat = rec.THThirdOctaveOba[m, ix];
                            if (heat < min && heat > -99) //only lower bound in original 
                            {
                                min = heat;
                            }
                            else if (heat > max)
                            {
                                max = heat;
                            }
                            heatData[m + has1Oba][oba3Cnt] = heat;
                        }
                        oba3Cnt++;
                    }
                }
            }
        }

        /// <summary>
        /// Builds one audio mark per run record of the audio type and sends them in BLOCK_SIZE
        /// batches. The cnt argument is overwritten, and the return value is the number of full
        /// batches.
        /// </summary>
        private int InsertAudioData(IList<RunRecord> runRecords, IList<SoundRecord> audioData, double duration, int cnt, List<double> times)
        {
            int blocks;
            var audioList = new List<AudioEntry>();
            var iter = 0;
            var thCnt = times.Count;
            var payload = string.Empty;
            for (var i = 0; i < runRecords.Count; i++)
            {
                RunRecord run = runRecords[i];
                if (run.Type == ActionCause.ActionAudio)
                {
                    int id = run.AudioDataIndex;
                    // A run whose audio entry is out of range or whose length cannot be read keeps
                    // a length of 100.
                    var runTime = 100.0;
                    try 
                    {
                        if (id < audioData.Count)
                        {
                            runTime = WindowsAudioPlayer.GetRunTime(audioData[id].DataStream);
                        }
                    }
                    catch(Exception e)
                    {
                        Console.WriteLine(e.StackTrace);
                    }
                    // RecordDate is scaled by 1000 to chart time.
                    var start = (double)run.RecordDate * 1000;
                    var end = start + runTime;
                    // For a run whose Cause equals 1 << 9, when the period is under 1000, the
                    // start moves to the first chart time at or after it. The search resumes where
                    // the previous one stopped, so it relies on both the runs and the times being
                    // in ascending order. If no time qualifies, the start is kept.
                    if ((int)run.Cause == (1 << 9) && duration < 1000)
                    {
                        //from stop, find closest previous thData point
                        var j = iter;
                        for (; j < thCnt; j++)
                        {
                            if (times[j] >= start)
                            {
                                start = times[j];
                                end = start + runTime;
                                break;
                            }
                        }
                        iter = j;
                    }
                    audioList.Add(new AudioEntry()
                    {
                        index = id,
                        start = start,
                        end = end,
                        cause = (int)run.Cause
                    });
                }
            }
            cnt = audioList.Count;
            blocks = cnt / BLOCK_SIZE;
            for (int x = 0; x < blocks; x++)
            {
                payload = "addAudio(" + JsonConvert.SerializeObject(audioList.Skip(x * BLOCK_SIZE).Take(BLOCK_SIZE).ToList()) + ")";
                HtmlChartsBrowser.ExecuteScriptAsync(payload);
            }
            if (blocks * BLOCK_SIZE < cnt)
            {
                payload = "addAudio(" + JsonConvert.SerializeObject(audioList.Skip(blocks * BLOCK_SIZE).Take(cnt - blocks * BLOCK_SIZE).ToList()) + ")";
                HtmlChartsBrowser.ExecuteScriptAsync(payload);
            }
            System.Console.WriteLine("Sent Audio data.");
            return blocks;
        }
        /// <summary>
        /// Builds one line series per option except Dur_Frac. Only option indices 0 to 2 start
        /// visible, counted before Dur_Frac is skipped, and MaxVsMin reports the Normal unit type.
        /// </summary>
        private List<ChartSeries> GenerateSeries(SlmRecord slmRecord, int maxMets, int idxTms)
        {
            var series = new List<ChartSeries>();
            for (var clr = 0; clr < maxMets; clr++)
            {
                if (clr != idxTms)
                {
                    var type = TimeHistOptionArray[clr].type == THOptionType.MaxVsMin ? THOptionType.Normal : TimeHistOptionArray[clr].type;
                    var ser = new ChartSeries()
                    {
                        type = "line",
                        name = TimeHistOptionArray[clr].label,
                        visible = clr < 3,
                        unitType = (int)type,
                        units = slmRecord.GetPreferredUnits(TimeHistOptionArray[clr].unitType)
                    };
                    series.Add(ser);
                }
            }
            return series;
        }
        /// <summary>
        /// For records with Rt60SaveAll above zero, pushes the properties, the overall T2 as
        /// rt60Data, and a fresh rtDecays array with one T2 per event. Positions follow when the
        /// first one exists; then the page is shown and setupRT60 runs after 100 ms. Otherwise the
        /// graph button is hidden. Success is returned either way.
        /// </summary>
        private ReturnState PushRT60ToHtml(SlmRecord slmRecord)
        {
            var token = "";
            if (slmRecord.Rt60SaveAll > 0)
            {
                token = $"getProperties({{MeasProperties:{JsonConvert.SerializeObject(slmRecord.MeasProperties)},SysProperties:{JsonConvert.SerializeObject(slmRecord.SysProperties)},UserProperties:{JsonConvert.SerializeObject(slmRecord.UserProperties)}}});";
                HtmlChartsBrowser.ExecuteScriptAsync(token);
                token = "rt60Data = " + slmRecord.P1.Rx.T2.ToJson();
                HtmlChartsBrowser.ExecuteScriptAsync(token);
                token = "rtDecays = [];";
                HtmlChartsBrowser.ExecuteScriptAsync(token);
                foreach (EventInfo ed in slmRecord.Events)
                {
                    token = "rtDecays.push({\"T2\":" + ed.T2.ToJson() + "})";
                    HtmlChartsBrowser.ExecuteScriptAsync(token);
                }
                if (slmRecord.P1.Rx.Positions[0] != null)
                {
                    token = "rtPositions = [" + string.Join(",", slmRecord.P1.Rx.Positions.Select(p => p.ToJson())) + "]";
                    HtmlChartsBrowser.ExecuteScriptAsync(token);
                }
                token = "dispHG(); setTimeout(setupRT60,100);";
                HtmlChartsBrowser.ExecuteScriptAsync(token);
            }
            else
            {
                token = "$('#graphButton').hide(); dispHG();";
                HtmlChartsBrowser.ExecuteScriptAsync(token);
            }
            return ReturnState.Success;
        }
        /// <summary>
        /// Updates the page after one decay is included or excluded: rt60Data, the decay at
        /// info.Id, position 0 and the decay's own position. It writes into rtDecays and
        /// rtPositions, so PushRT60ToHtml must have created them first.
        /// </summary>
        private ReturnState PushModifiedRT60ToHtml(SlmRecord slmRecord, EventInfo info)
        {
            var token = "";
            token = "rt60Data = " + slmRecord.P1.Rx.T2.ToJson();
            HtmlChartsBrowser.ExecuteScriptAsync(token);
            token = $"rtDecays[{info.Id}] = {{\"T2\":{info.T2.ToJson()}}};";
            HtmlChartsBrowser.ExecuteScriptAsync(token);
            token = "rtPositions[0] = " + slmRecord.P1.Rx.Positions[0].ToJson();
            HtmlChartsBrowser.ExecuteScriptAsync(token);
            token = $"rtPositions[{info.T2.Position}] = {slmRecord.P1.Rx.Positions[(int)info.T2.Position].ToJson()}";
            HtmlChartsBrowser.ExecuteScriptAsync(token);
            token = "dispHG(); setTimeout(setupRT60,100);";
            HtmlChartsBrowser.ExecuteScriptAsync(token);
            return ReturnState.Success;
        }
        /// <summary>
        /// Fills editBandArray with each stored band's row indices and their times, each being
        /// TimeStamp × 1000 plus the Dur_Frac value. It runs synchronously. Any exception, such as
        /// a row index past THRecs, stops the copy and leaves the remaining slots null, which the
        /// caller filters out.
        /// </summary>
        private Task CreateCopyEditBandArray(SlmRecord SlmRecord, int blocks, EditBandInfo[] editBandArray)
        {
            var ix = 0;
            try
            {
                var idx = TimeHistOptionArray.IndexOf(TimeHistOptionArray.FirstOrDefault(p => p.id == THOptionId.Dur_Frac));
                foreach (KeyValuePair<int, EditBandInfo> value in SlmRecord.MetaRec.EditBandBlock.EditBands)
                {
                    int id = value.Value.Id;
                    EditBandAction action = value.Value.Action;
                    int begin = value.Value.Begin;
                    int end = value.Value.End;
                    float offset = value.Value.Offset;
                    var bgnTHRec = SlmRecord.THMngr.THRecs[begin];
                    var endTHRec = SlmRecord.THMngr.THRecs[end];
                    var beginTimeStamp = bgnTHRec.TimeStamp * 1000 + ((idx >= 0 && bgnTHRec.THFloatVals != null && bgnTHRec.THFloatVals.Length > 0 ? bgnTHRec.THFloatVals[idx] : 0));
                    var endTimeStamp = endTHRec.TimeStamp * 1000 + ((idx >= 0 && endTHRec.THFloatVals != null && endTHRec.THFloatVals.Length > 0 ? endTHRec.THFloatVals[idx] : 0));
                    editBandArray[ix] = new EditBandInfo(id, action, begin, (long)beginTimeStamp, end, (long)endTimeStamp, offset);
                    ix++;
                }
            }
            catch { } //just an out of range    
            return Task.CompletedTask;
        }
        /// <summary>
        /// Gives the spreadsheet view model its view; Init must have created DrasaVex first.
        /// </summary>
        public void SetSpreadsheetDataView(DrasaVexView drasaVexView) 
        {
            DrasaVex.DrasaVexView = drasaVexView;
        }
        public void ChangeLoadingMessage(string msg, string subMsg = "")
        {
            SpreadsheetLoadingDialogMessage = msg;
            SpreadsheetLoadingDialogSubMessage = subMsg;
        }
        /// <summary>
        /// Clears the spinner only when both paths end in the same file name. Directories are not
        /// compared, so a file with the same name in another folder also matches.
        /// </summary>
        public void CloseSpinner(string fileToClose)
        {
            if (Path.GetFileName(FileName) == Path.GetFileName(fileToClose))
            {
                IsLoadingSpreadsheet = false;
            }
        }
        /// <summary>
        /// Translating and Loading share one linear estimate from FileSize, truncated to int, e.g.
        /// 10,000,000 bytes give 3.1317, so 3. Building and any other stage return 0.
        /// </summary>
        public int GetProgressBarTiming(string stage = "Building")
        {
            int val = 0;

            if (stage == "Translating")
            {
                val = (int)(3 * Math.Pow(10, -7) * FileSize + 0.1317);
            }
            else if (stage == "Loading")
            {
                val = (int)(3 * Math.Pow(10, -7) * FileSize + 0.1317);
            }

            return val;
        }
        /// <summary>
        /// Loads the file into the spreadsheet. On failure, or when the base model is closing down,
        /// a CloseActiveTabQuietly message carrying this tab's header is sent. Only
        /// AggregateException is caught here.
        /// </summary>
        public bool LoadXlsxData()
        {
            bool result = false;

            try
            {
                result = LoadSpreadsheet(DrasaVex);
                if (!result || BaseModel.CloseDown)
                {
                    WeakReferenceMessenger.Default.Send(new MessagePayload("CloseActiveTabQuietly", Header));
                }
            }
            catch (System.AggregateException ex)
            {
                LogFileStd.WriteLog("Error trying to load the xlsx file into the Spreadsheet.", ex.Message + "\n" + "***Stack:\n" + ex.StackTrace);
            }
            return result;
        }
        /// <summary>
        /// Returns false for a null view model or on any exception. An exception is logged with
        /// code 8702 and shown in a message box. Thread.Sleep(0) yields the rest of the thread's
        /// time slice before returning.
        /// </summary>
        public bool LoadSpreadsheet(IDrasaVex drasaVexViewModel)
        {
            bool result = false;
            try
            {
                result = drasaVexViewModel?.LoadSpreadsheet(FileName) ?? false;
            }
            catch (Exception ex)
            {
                LogFileStd.WriteLog("Error loading spreadsheet. Err #8702", ex.Message + "\n" + ex.StackTrace);
                MsgBox.Show(string.Format(Resources.GIDS_FAILED_TO_LOAD_SPREADSHEET, 8702), "", MessageBoxButton.OK, MessageBoxImage.None);
            }
            Thread.Sleep(0);

            return result;
        }
        /// <summary>
        /// Builds the HVM time-history chart into the view's container: one point per interval, its
        /// eight values (RMS then peak, X, Y, Z, Sum) in the record's selected units.
        /// </summary>
        public void LoadHvmTimeHistoryChart(int numMetrics, System.Windows.Controls.Grid chartContainer)
        {
            // Nothing is built without sample data. numMetrics takes that many names and values in
            // the fixed order, e.g. 4 gives only the RMS series. Each value is converted using the
            // record's selected units, dB reference and integration.
            if (HvmRec?.HVMSampleData == null)
            {
                return;
            }
            var chart = new GalviLiaControl(HvmRec)
            {
                SeriesNames = new List<string> { "RMS X", "RMS Y", "RMS Z", "RMS Sum", "Peak X", "Peak Y", "Peak Z", "Peak Sum" }.Take(numMetrics).ToList(),
                TimeHistoryData = HvmRec.HVMSampleData.Select(s =>
                {
                    var values = new[] { s.RmsX, s.RmsY, s.RmsZ, s.RmsSum, s.PeakX, s.PeakY, s.PeakZ, s.PeakSum };
                    var point = new TimeHistPointModel(numMetrics) { TimeStamp = s.TimeStamp };
                    for (var i = 0; i < numMetrics && i < values.Length; i++)
                    {
                        point.Metrics[i] = values[i].FromSpecifiedUnits(HvmRec.SelectedUnits, HvmRec.dBReference, HvmRec.Integration);
                    }
                    return point;
                }).ToList()
            };
            // The built chart is kept for PrintHvmReport and SaveHvmFile.
            chart.BuigalviLia(chartContainer, FileName);
            _galviLiaInstance = chart;
            TimeHistoryChart = chart;
        }
        /// <summary>
        /// Saves the plot to an image first, then constructs the report from it; nothing happens
        /// before a chart has been built.
        /// </summary>
        public void PrintHvmReport()
        {
            if (this._galviLiaInstance != null)
            {
                this._galviLiaInstance.SaveTimeHistoryPlotToImage();
                var report = new PrintHvmReport(this.DrasaVex, this._galviLiaInstance.GalviLiaView, HvmRec, this.FileName);
            }
        }
        /// <summary>
        /// Applies the chart's edit bands to the record, then writes the record to a new file. Line
        /// feeds in the general-info note become "||" and carriage returns are dropped, which
        /// changes the record's note in place. Write errors are swallowed and the writer is closed.
        /// </summary>
        public void SaveHvmFile(string fileName)
        {
            StreamWriter streamWriter = null;
            _galviLiaInstance.GalviLiaView.viewModel.ApplyEditBandsToHVMRecord();

            try
            {                
                streamWriter = new StreamWriter(File.Create(fileName));
                HvmRec.GenInfoNote = HvmRec.GenInfoNote.Replace("\n", "||");
                HvmRec.GenInfoNote = HvmRec.GenInfoNote.Replace("\r", "");
                HvmRec.SaveToStream(streamWriter, true);
            }
            catch { }
            finally
            {
                streamWriter?.Close();
            }            
        }
        /// <summary>
        /// Runs on the spreadsheet view model's dispatcher, re-posting itself when called from
        /// another thread; a null view model means this tab's own. Uses the Slm record's metadata,
        /// else the Spartan one; with neither, as on an HVM tab, nothing changes.
        /// </summary>
        public async Task UpdateEditBand(IDrasaVex drasaVexViewModel, int bandId, bool lastBand = false)
        {
            if (drasaVexViewModel == null) 
            {
                drasaVexViewModel = DrasaVex;
            }
            var dispatcher = drasaVexViewModel.GetDispatcher();
            if (dispatcher.CheckAccess())
            {
                IMetaDataRecord metaRec = null;
                ILDRecord record = null;
                if (SlmRec != null)
                {
                    record = SlmRec;
                    metaRec = SlmRec.MetaRec;
                }
                else if (SpartanRec != null)
                {
                    record = SpartanRec;
                    metaRec = SpartanRec.MetaRec;
                }
                if (metaRec != null) 
                {
                    AdjustEditBandEdge(drasaVexViewModel, bandId, lastBand, metaRec, record, _isLoadingFromFile);
                }
            }
            else
            {
                await dispatcher.BeginInvoke(async () =>
                {
                    await UpdateEditBand(drasaVexViewModel, bandId, lastBand);
                });
            }
        }
        /// <summary>
        /// On the dispatcher thread, a given comment is inserted or updated in the spreadsheet.
        /// Without one, all file comments are loaded into the worksheet, and each marker whose
        /// Worksheet is exactly "Time History" is sent as SendCommentToGraph. Off-thread calls are
        /// re-posted without newComment, so they run the full reload.
        /// </summary>
        public async Task UpdateComment(IDrasaVex drasaVexViewModel, MarkerInfo newComment = null)
        {
            ILDRecordWithMetaRecord<IMetaDataRecord> record = null;
            if (drasaVexViewModel == null)
            {
                drasaVexViewModel = DrasaVex;
            }

            var dispatcher = drasaVexViewModel.GetDispatcher();

            if (dispatcher.CheckAccess())
            {
                if (SlmRec != null)
                {
                    record = SlmRec;
                }
                else if (SpartanRec != null)
                {
                    record = SpartanRec;
                }
                if (record != null)
                {
                    if (newComment != null)
                    {
                        drasaVexViewModel.InsertOrUpdateCommentInSpreadsheet(newComment, record);
                    }
                    else
                    {
                        drasaVexViewModel.InsertCommentsFromFileIntoWorksheet(record);
                        foreach (var marker in record.MetaRec.MarkersBlock.Markers)
                        {
                            if ("Time History" == marker.Worksheet)
                            {
                                WeakReferenceMessenger.Default.Send(new MessagePayload("SendCommentToGraph", marker));
                            }
                        }
                    }
                }
            }
            else
            {
                await dispatcher.BeginInvoke(async () =>
                {
                    await UpdateComment(drasaVexViewModel);
                });
            }
        }
        /// <summary>
        /// Compares the band's previous rows with its new ones and calls AdjustSection only for
        /// rows that changed. A removal undoes the old range, and an unset old range (begin and end
        /// both 0 or less) applies the new one. Disjoint ranges undo the old and apply the new.
        /// Overlapping ranges adjust just the edges, then reapply the shared part if offset or
        /// action changed. Nothing happens when nothing changed.
        /// </summary>
        public static void AdjustEditBandEdge(IDrasaVex drasaVexViewModel, int bandId, bool lastBand, IMetaDataRecord metaRec, ILDRecord record, bool isLoadingFromFile) 
        {
            var begin = 0;
            var end = 0;
            var offset = 0.0f;
            var newBegin = -1;
            var newEnd = -1;
            // Any exception, such as a band id missing from EditBands, ends the method without a
            // change being reported.
            try
            {
                offset = metaRec.EditBandBlock.EditBands[bandId].Offset;
                var action = metaRec.EditBandBlock.EditBands[bandId].Action;
                // device stays Slm unless the Spartan branch changes it; the HVM branch also sets
                // Slm.
                var device = DeviceType.Slm;
                if (record is SlmRecord)
                {
                    SlmInitBeginEnd(drasaVexViewModel, bandId, metaRec, out begin, out end, out newBegin, out newEnd);
                }
                else if (record is ISpartanRecord spartanRecord)
                {
                    SpartanInitBeginEnd(bandId, metaRec, spartanRecord, out begin, out end, out newBegin, out newEnd, out device);
                }
                else if (record is HvmRecord hvmRec)
                {
                    HvmInitBeginEnd(bandId, metaRec, out begin, out end, ref newBegin, ref newEnd, out device);
                }
                var prevOffset = metaRec.EditBandBlock.EditBands[bandId].PrevOffset;
                var prevAction = metaRec.EditBandBlock.EditBands[bandId].PrevAction;

                if (newEnd != end || newBegin != begin || offset != prevOffset || action != prevAction)
                {
                    if (action == EditBandAction.Remove)
                    {
                        drasaVexViewModel.AdjustSection(bandId, begin, end, true, 0.0f, prevOffset, device, prevAction == EditBandAction.Exclude, true, lastBand);
                    }
                    else if (0 >= begin && 0 >= end)
                    {
                        drasaVexViewModel.AdjustSection(bandId, newBegin, newEnd, true, offset, 0.0f, device, action == EditBandAction.Exclude, false, lastBand);
                    }
                    //not overlapping
                    else if (newBegin > end || newEnd < begin)
                    {
                        drasaVexViewModel.AdjustSection(bandId, begin, end, true, 0f, prevOffset, device, action == EditBandAction.Exclude, true, lastBand);
                        drasaVexViewModel.AdjustSection(bandId, newBegin, newEnd, true, offset, 0f, device, action == EditBandAction.Exclude, false, lastBand);
                    }
                    else
                    {
                        //overlap before
                        if (newBegin < begin)
                        {
                            // Example: old rows 10–20 and new rows 15–25. Rows 10–14 are undone
                            // with the previous offset, rows 21–25 are applied with the new one,
                            // and rows 15–20 are reapplied only if the offset or action changed.
                            drasaVexViewModel.AdjustSection(bandId, newBegin, begin - 1, true, offset, 0f, device, action == EditBandAction.Exclude, false, lastBand);
                        }
                        else if (newBegin > begin)
                        {
                            drasaVexViewModel.AdjustSection(bandId, begin, newBegin - 1, true, 0.0f, prevOffset, device, false, true, lastBand);
                        }
                        //overlap after
                        if (newEnd < end)
                        {
                            drasaVexViewModel.AdjustSection(bandId, newEnd + 1, end, true, 0.0f, prevOffset, device, false, true, lastBand);
                        }
                        else if (newEnd > end)
                        {
                            drasaVexViewModel.AdjustSection(bandId, end + 1, newEnd, true, offset, 0f, device, action == EditBandAction.Exclude, false, lastBand);
                        }
                        //definitely fully overlap
                        if (offset != prevOffset || action != prevAction)
                        {
                            int overlapBegin = Math.Max(newBegin, begin);
                            int overlapEnd = Math.Min(newEnd, end);
                            drasaVexViewModel.AdjustSection(bandId, overlapBegin, overlapEnd, true, offset, prevOffset, device, action == EditBandAction.Exclude, false, lastBand);
                        }
                    }
                    // Changes replayed during a file load do not mark the metadata modified.
                    if (!isLoadingFromFile)
                    {
                        metaRec.IsModified = true;
                    }
                }
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Band Begin and End are row positions in RecordNums. The end is clamped to the last row,
        /// and both become record numbers, e.g. RecordNums 5,6,8,9 with Begin 1 and End 10 give 6
        /// and 9. The new record numbers are stored as the previous ones for the next call. Any
        /// exception leaves all four outputs at 0.
        /// </summary>
        private static void SlmInitBeginEnd(IDrasaVex drasaVexViewModel, int bandId, IMetaDataRecord metaRec, out int prevBegin, out int prevEnd, out int newBegin, out int newEnd) 
        {
            prevBegin = prevEnd = newBegin = newEnd = 0;
            try
            {
                int begin = metaRec.EditBandBlock.EditBands[bandId].Begin;
                int end = metaRec.EditBandBlock.EditBands[bandId].End;

                var currentRowCount = drasaVexViewModel.RecordNums.Count;
                if (end > currentRowCount - 1)
                {
                    end = currentRowCount - 1;
                }
                newBegin = drasaVexViewModel.RecordNums[begin];
                newEnd = drasaVexViewModel.RecordNums[end];
                var setOver = metaRec.EditBandBlock.EditBands[bandId].PrevBegin;
                var setUnder = metaRec.EditBandBlock.EditBands[bandId].PrevEnd;
                // A stored PrevBegin or PrevEnd of 0 or less is treated as unset and maps to 0.
                prevBegin = setOver > 0 ? setOver : 0;
                prevEnd = setUnder > 0 ? setUnder : 0;

                metaRec.EditBandBlock.EditBands[bandId].PrevBegin = newBegin;
                metaRec.EditBandBlock.EditBands[bandId].PrevEnd = newEnd;
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Maps the band's times to time-history indices. The new begin is clamped to at least 0,
        /// and the new end and previous end to at most the last index. A previous time that maps to
        /// index 0 falls back to the stored index when that is not zero. The new indices and times
        /// are then stored as the previous ones.
        /// </summary>
        private static void SpartanInitBeginEnd(int bandId, IMetaDataRecord metaRec, ISpartanRecord record, out int prevBegin, out int prevEnd, out int newBegin, out int newEnd, out DeviceType device) 
        {
            device = DeviceType.Spartan;
            newBegin = record.FindIndexOfTimeHistEntry(metaRec.EditBandBlock.EditBands[bandId].BeginTime);
            newEnd = record.FindIndexOfTimeHistEntry(metaRec.EditBandBlock.EditBands[bandId].EndTime);
            var spartanCnt = record.TimeHistory.Count - 1;
            newBegin = (newBegin < 0) ? 0 : newBegin;
            newEnd = (newEnd > spartanCnt) ? spartanCnt : newEnd;
            prevBegin = record.FindIndexOfTimeHistEntry(metaRec.EditBandBlock.EditBands[bandId].PrevBeginTime);
            if (prevBegin == 0 && metaRec.EditBandBlock.EditBands[bandId].PrevBegin != 0)
            {
                prevBegin = metaRec.EditBandBlock.EditBands[bandId].PrevBegin;
            }
            prevEnd = record.FindIndexOfTimeHistEntry(metaRec.EditBandBlock.EditBands[bandId].PrevEndTime);
            if (prevEnd == 0 && metaRec.EditBandBlock.EditBands[bandId].PrevEnd != 0)
            {
                prevEnd = metaRec.EditBandBlock.EditBands[bandId].PrevEnd;
            }
            prevEnd = (prevEnd > spartanCnt) ? spartanCnt : prevEnd;

            metaRec.EditBandBlock.EditBands[bandId].PrevBegin = newBegin;
            metaRec.EditBandBlock.EditBands[bandId].PrevBeginTime = metaRec.EditBandBlock.EditBands[bandId].BeginTime;
            metaRec.EditBandBlock.EditBands[bandId].PrevEnd = newEnd;
            metaRec.EditBandBlock.EditBands[bandId].PrevEndTime = metaRec.EditBandBlock.EditBands[bandId].EndTime;
        }
        /// <summary>
        /// Adds 2 to the incoming new rows and stores them back without it, so the -1 values passed
        /// by AdjustEditBandEdge become 1 for the comparison and are saved as -1. The previous rows
        /// come from the stored values.
        /// </summary>
        private static void HvmInitBeginEnd(int bandId, IMetaDataRecord metaRec, out int prevBegin, out int prevEnd, ref int newBegin, ref int newEnd, out DeviceType device) 
        {
            device = DeviceType.Slm;
            newBegin += 2;
            newEnd += 2;
            prevBegin = metaRec.EditBandBlock.EditBands[bandId].PrevBegin;
            prevEnd = metaRec.EditBandBlock.EditBands[bandId].PrevEnd;
            metaRec.EditBandBlock.EditBands[bandId].PrevBegin = newBegin - 2;
            metaRec.EditBandBlock.EditBands[bandId].PrevEnd = newEnd - 2;
        }
        /// <summary>
        /// Linear search for the key of the first band with exactly this begin and end; returns -1
        /// when none matches.
        /// </summary>
        private int GetMatchingKey(SortedList<int, EditBandInfo> dictionary, int begin, int end)
        {
            foreach (var pair in dictionary)
            {
                if (pair.Value.Begin == begin && pair.Value.End == end)
                {
                    return pair.Key;
                }
            }
            return -1;
        }
        /// <summary>
        /// Ends any spreadsheet edit before raising GenerateReportHandler, passing the current
        /// visibility to EndEdit.
        /// </summary>
        public void GenerateReport()
        {
            DrasaVex.EndEdit(CSharpVisible);

            GenerateReportHandler?.Invoke(this, new EventArgs());
        }

        #region ChartsHTML
        public event EventHandler<EventArgs> GenerateReportHandler;

        /// <summary>
        /// Reload must run on the browser's dispatcher, so calls from other threads re-enter
        /// through a blocking Invoke. An uninitialized browser is left alone, and the true argument
        /// reloads ignoring the cache.
        /// </summary>
        public void RefreshHtmlCharts()
        {
            if (_htmlChartsBrowser != null)
            {
                if (_htmlChartsBrowser.Dispatcher.CheckAccess())
                {
                    if (_htmlChartsBrowser.IsBrowserInitialized)
                    {
                        _htmlChartsBrowser.Reload(true);
                    }
                }
                else
                {
                    _htmlChartsBrowser.Dispatcher?.Invoke(RefreshHtmlCharts);
                }
            }
        }

        /// <summary>
        /// Uses the first record in Slm, Spartan, Hvm order; with none, an empty object is
        /// returned.
        /// </summary>
        public JObject GetChartInfo()
        {
            JObject info = new();

            ILDRecord record = null;
            if (SlmRec != null)
            {
                record = SlmRec;
            }
            else if (SpartanRec != null)
            {
                record = SpartanRec;
            }
            else if (HvmRec != null)
            {
                record = HvmRec;
            }
            if (record != null) 
            {
                info = record.GetChartInfo();
            }

            return info;
        }

        /// <summary>
        /// Updates the first record in Slm, Spartan, Hvm order; Result is set to Success whether or
        /// not a record existed.
        /// </summary>
        public JObject UpdateChartInfo(JObject info)
        {
            var results = new JObject
            {
                ["Result"] = "Failed"
            };
            ILDRecord record = null;
            if (SlmRec != null)
            {
                record = SlmRec;
            }
            else if (SpartanRec != null)
            {
                record = SpartanRec;
            }
            else if (HvmRec != null)
            {
                record = HvmRec;
            }
            if (record != null) 
            {
                record.UpdateChartInfo(info);
            }
            results["Result"] = "Success";
            return results;
        }
        /// <summary>
        /// Lets the SlmRecord toggle the decay, then pushes the changed RT60 data to the page and
        /// refreshes the ensemble section; Result becomes Success even without a record.
        /// </summary>
        public JObject ExcludeIncludeDecay(JObject decay)
        {
            var results = new JObject
            {
                ["Result"] = "Failed"
            };
            if (SlmRec != null) 
            {
                var eventInfo = SlmRec.ExcludeIncludeDecay(decay);
                PushModifiedRT60ToHtml(SlmRec, eventInfo);
                DrasaVex.UpdateRt60EnsembleSection(SlmRec);
            }
            results["Result"] = "Success";
            return results;
        }
        /// <summary>
        /// segment must hold start and end values convertible to long. For Slm, the metric list is
        /// rebuilt from the record's options, computed over that range, labelled from the option
        /// list by MetricIdx and stored as window.thMetricList. For Spartan, the modified section
        /// is recalculated and stored as window.modifiedSummary.
        /// </summary>
        public JObject ObtainSummaryInfo(JObject segment)
        {
            var results = new JObject
            {
                ["Result"] = "Failed"
            };
            var action = "";
            if (SlmRec != null)
            {
                IList<stTHItemInfo_t> thInfoSlmList = SlmRec.TimeHistOptions.BuildTHItemInfoList(SlmRec, true, false);
                int maxMets = SlmRec.THMngr.NumFloatVals;
                var thMetricList = new List<TimeHistoryMetric>();
                DrasaVex.BuildUpMetricList(thInfoSlmList, maxMets, ref thMetricList);
                var start = (long)segment["start"];
                var end = (long)segment["end"];
                DrasaVex.CalculateMetrics(SlmRec, thMetricList, true, start, end);
                action = $"window.thMetricList = ";
                for (var idx = 0; idx < thMetricList.Count; idx++)
                {
                    var item = thMetricList[idx];
                    item.Label = thInfoSlmList[item.MetricIdx].label;
                }
                action += JsonConvert.SerializeObject(thMetricList);
                HtmlChartsBrowser.ExecuteScriptAsync(action);
            }
            else if (SpartanRec != null)
            {
                SpartanRec.RecalculateModifiedSectionFromTimes((long)segment["start"], (long)segment["end"]);
                action = $"window.modifiedSummary = {JsonConvert.SerializeObject(SpartanRec.GetModifiedDataJson())}";
                HtmlChartsBrowser.ExecuteScriptAsync(action);
            }
            results["Result"] = "Success";
            return results;
        }

        #endregion
        public override bool IsDisposed { get => _isDisposed; set => _isDisposed = value; }
        /// <summary>
        /// Cleanup runs once, guarded by _isDisposed, but the base is always called. The records
        /// and the spreadsheet view model are disposed and dropped, except the HVM record, which is
        /// only dropped. A browser close is queued on the browser's dispatcher, while the browser
        /// itself is disposed and cleared at once.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try 
            {
                if (!_isDisposed)
                {
                    if (disposing)
                    {
                        DrasaVex?.Dispose(); DrasaVex = null;
                        SpartanRec?.Dispose(); SpartanRec = null;
                        SlmRec?.Dispose(); SlmRec = null;
                        HvmRec = null;
                        if (_htmlChartsBrowser != null)
                        {
                            _htmlChartsBrowser.Dispatcher?.InvokeAsync(() =>
                            {
                                if (_htmlChartsBrowser?.IsBrowserInitialized ?? false)
                                {
                                    _htmlChartsBrowser.GetBrowser()?.CloseBrowser(true);
                                }
                            });
                            _htmlChartsBrowser.Dispose();
                            _htmlChartsBrowser = null;
                        }
                    }

                    IsDisposed = true;
                }
            }
            finally 
            {
                base.Dispose(disposing);
            }
        }
    }
}
