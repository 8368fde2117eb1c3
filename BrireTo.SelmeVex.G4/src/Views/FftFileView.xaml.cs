/*
 * Code-behind for a view that plots FFT measurement data in a Syncfusion chart beside a
 * spreadsheet, and can switch the chart into a tonality analysis mode. On first load it wires up
 * view-model and chart events, loads the spreadsheet and starts plotting. Plotting runs through
 * the dispatcher helper so that the chart, tree and axis are touched on the UI thread. The Y-axis
 * range is kept in the view model's MinYValue and MaxYValue. Those values only ever widen, and
 * every time the axis is rebuilt it is padded by fixed multipliers. Tree checkbox toggles restart
 * a one-shot timer, so several quick clicks end in a single redraw.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.Models;
using BrireTo.SelmeVex.G4.ViewModels;
using BrireTo.SelmeVex.DrasaVex.Views;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Timers;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using BrireTo.SDK.LorvaDex.Interface;
using Syncfusion.UI.Xaml.Charts;
using Syncfusion.Windows.Shared;
using StringResources = BrireTo.SDK.MimeMex.Properties.Resources;

namespace BrireTo.SelmeVex.G4.Views;

/// <summary>
/// Interaction logic for FftFileView.xaml
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
public partial class FftFileView
{
    /// <summary>
    /// Stays true until OnLoaded reaches its end. While it is true, the display-units and
    /// linear/log combo box handlers do nothing, so selection changes raised during XAML setup and
    /// binding do not rebuild the axis.
    /// </summary>
    private bool _initializing = true;

    #region Fields

    /// <summary>
    /// The linear axis pads the data range by 5% on each side: data from 10 to 80 gives an axis
    /// from 9.5 to 84.
    /// </summary>
    private const float MIN_LIN_MULTIPLIER = .95f;

    private const float MAX_LIN_MULTIPLIER = 1.05f;

    /// <summary>
    /// The log axis pads much more widely: data from 10 to 80 gives an axis from 5 to 400.
    /// </summary>
    private const float MIN_LOG_MULTIPLIER = 0.5f;

    private const float MAX_LOG_MULTIPLIER = 5.0f;

    /// <summary>
    /// Resolved from the Ioc container. It is used to marshal chart work onto the UI thread from
    /// the background task and from the timer's thread-pool callback.
    /// </summary>
    private readonly IDispatcherHelper? _dispatcherHelper;
    /// <summary>
    /// One-shot debounce timer. The tree checkbox handlers set its interval and start it, and its
    /// Elapsed handler redraws the chart.
    /// </summary>
    private System.Timers.Timer? _updateGraphsTimer;

    /// <summary>
    /// Current plotting mode. ShowTonalityGraphs sets it to Tonality and ReturnToFftCharts sets it
    /// back to FFT. Every chart update and the mouse-move cursor logic read it.
    /// </summary>
    private GraphTypes _fftMode;
    /// <summary>
    /// Tree leaf from the last checked checkbox. Unchecking does not change it, so later redraws
    /// still pass the last checked branch to UpdateChartFromTree.
    /// </summary>
    private Leaf? _activeBranch;

    /// <summary>
    /// Passed by ref to the view model's chart-insert and update calls, which can replace it. The
    /// mouse-move handler reads it in tonality mode, and it is cleared when returning to plain FFT
    /// charts.
    /// </summary>
    private IList<ToneInfo>? _toneInfo;
    /// <summary>
    /// Running count of validation errors raised by the tonality inputs. The Apply button is
    /// enabled only while it is zero.
    /// </summary>
    private int _noOfErrorsOnScreen;

    /// <summary>
    /// Makes the body of OnLoaded run once, even if Loaded fires again when the view is re-added to
    /// the visual tree.
    /// </summary>
    private bool _initialized;

    #endregion


    #region Construction

    public FftFileView()
    {
        _initializing = true;
        // Resolved before InitializeComponent and before the timer exists, so the dispatcher
        // helper is available to every handler that needs it.
        _dispatcherHelper = Ioc.Default.GetService<IDispatcherHelper>();

        //Eats mouse scroll event before Syncfusion chart renders tooltips
        PreviewMouseMove += MouseEventHandler;

        InitializeComponent();
        // The timer has to exist before any tree checkbox can fire, because those handlers
        // dereference it without a null check.
        SetUpGraphsTimerEvent();
    }

    /// <summary>
    /// First-load setup. It connects the spreadsheet, events and messaging, starts plotting, and
    /// then derives the Y-axis mode, tonality visibility and tonality standard from the loaded
    /// record. Any exception thrown in these steps is caught and ignored.
    /// </summary>
    public void OnLoaded(object sender, RoutedEventArgs e)
    {

        if (!_initialized)
        {
            _initialized = true;
            try
            {
                // The spreadsheet control is handed to the view model only when the event was
                // raised by this view itself.
                if (sender is FftFileView)
                {
                    viewModel.SetSpreadsheetDataView(FftDataViewSpreadSheet);
                }

                // Both subscriptions are removed again in Dispose.
                viewModel.PlotTonalityGraphs += ShowTonalityGraphs;

                fftChart.MouseMove += FftChart_MouseMove;

                // Load spreadsheet file in spreadsheet viewer and set style rows
                viewModel.LoadSpreadsheet();

                TonalityGridRow.Height = new GridLength(0); //If remove, tonality grid will appear under FFT Options grid when items are moved by user

                // This function should call the view model, binding does not work as well as procedural code does
                // FftCore call is in here
                DisplayFftDataInChart();

                WeakReferenceMessenger.Default.Send(new MessagePayload("CallDeleteFilesDialog", ""));
                // Mouse moves stop being swallowed once plotting has been started. From this point
                // the chart's own tooltips and the tonality cursor handler receive them.
                PreviewMouseMove -= MouseEventHandler;
                //Once Spreadsheet is loaded, applied stylings and traffic calls
                viewModel.DrasaVex.WorkbookLoaded(FftDataViewSpreadSheet);

                // A transducer-enabled record allows a log Y-axis, but only if the user's stored
                // FftYAxisScale is nonzero. The same flag hides the tonality controls.
                var showYAxis = viewModel.SlmRec.SysProperties.XducerEnable.data > 0;
                viewModel.ShowLogYAxis = viewModel.SlmRec.UserProperties.FftYAxisScale.data > 0 && showYAxis;

                var unitString = "";
                viewModel.ShowTonalityVisibility = showYAxis ? Visibility.Collapsed : Visibility.Visible;

                if (showYAxis)
                {
                    unitString = FftCore.GetDisplayUnitsString(viewModel.SlmRec); //Show user's prefered display unit
                }

                // Zero falls back to the persisted option, which defaults to true. A value of 1
                // selects 1996-2, and any other nonzero value, such as 2, selects 20065.
                var tone2996 = viewModel.SlmRec.MeasProperties.Tonality_1996_2.data;
                //If both values read 0 then set to last maintained state, else set to 1996
                if (tone2996 == 0)
                {   //Last maintained state
                    viewModel.Std1996RadioBtnSelected = App.Options.Get("Options", "Std1996RadioBtnSelected", true);
                }
                else
                {
                    viewModel.Std1996RadioBtnSelected = tone2996 == 1;
                }

                // The two radio flags are always set as complements of each other.
                viewModel.Std20065RadioBtnSelected = !viewModel.Std1996RadioBtnSelected; //set variables

                // This line is reached only when no earlier step throws. Otherwise the combo box
                // handlers stay inactive.
                _initializing = false; //Prevents ConfigurationSecondaryAxis being called three times on load
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Dispose of resources on the UI thread since many are UI bound.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // When the view model is still one of the main window's open meters, unloading keeps all
        // subscriptions. Because _initialized stays true, a later Loaded will not subscribe a
        // second time.
        if (!MainWindow.MainWindowVM.MeterCollection.Contains(DataContext as ILegacyCompliant))
        {
            Dispose();
        }
    }

    private void Dispose()
    {
        // Persists the radio choice. OnLoaded reads it back on the next load when the record's
        // tonality value is 0.
        App.Options.Set("Options", "Std1996RadioBtnSelected", viewModel.Std1996RadioBtnSelected);
        viewModel.PlotTonalityGraphs -= ShowTonalityGraphs;
        fftChart.MouseMove -= FftChart_MouseMove;
        // Detaching the handler keeps a pending timer tick from redrawing a chart that is being
        // torn down.
        _updateGraphsTimer!.Elapsed -= OnUpdateGraphsTimerEvent;
        FftDataViewSpreadSheet.Dispose();
    }

    #endregion
    #region Props

    /// <summary>
    /// ViewModel
    /// </summary>
    public FftFileViewModel? viewModel => DataContext as FftFileViewModel;

    #endregion
    #region Event Handlers


    /// Handler for tilling data grid
    private void DataGridTile_StateChanging(object sender, TileViewCancelEventArgs args)
    {
        // The check reads the tile's state at the moment StateChanging is raised. It places
        // minimized tiles at the bottom or to the right, depending on whether the data grid tile
        // is currently minimized.
        if (DataFileDataGridTile.TileViewItemState != TileViewItemState.Minimized)
        {
            Tiles.MinimizedItemsOrientation = MinimizedItemsOrientation.Bottom;
        }
        else
            Tiles.MinimizedItemsOrientation = MinimizedItemsOrientation.Right;
    }

    /// Tile FFT Charts
    private void FftChartsTile_StateChanging(object sender, TileViewCancelEventArgs args)
    {
        // This mirrors the data grid handler with the orientations reversed, keyed on the chart
        // tile's state.
        if (FftChartsTile.TileViewItemState != TileViewItemState.Minimized)
        {
            Tiles.MinimizedItemsOrientation = MinimizedItemsOrientation.Right;
        }
        else
            Tiles.MinimizedItemsOrientation = MinimizedItemsOrientation.Bottom;
    }

    /// <summary>
    /// Calls ViewModel to put data in chart
    /// </summary>
    /// <param name="graphType"></param>
    private void InsertFftDataIntoChart(GraphTypes graphType)
    {
        // The same timestamped line is written before and after the insert, so the gap between the
        // two shows how long it took.
        Console.WriteLine($"{DateTime.Now.ToString("HH:mm:ss.FFF")} - Inserting FFT data into chart (VIEW)");
        try
        {
            // ViewModel method
            var minMaxVals = viewModel.InsertFftDataIntoChart(fftChart, ref _toneInfo, graphType);
            
            // First writes the padded data range to the axis. SetChartMinMax then reads it back
            // with the padding removed, so the axis contributes exactly the data range to the
            // merge with the stored view-model range.
            SetMinAndMaxTo(minMaxVals[0], minMaxVals[1]);
            SetChartMinMax(minMaxVals, graphType);


            // The series collection may have been rebuilt, so the trackball label template is
            // reapplied to every series.
            ModifySeriesTrackBallSetting(_fftMode);
        }
        catch
        {
        }

        Console.WriteLine($"{DateTime.Now.ToString("HH:mm:ss.FFF")} - Inserting FFT data into chart (VIEW)");
    }

    /// <summary>
    /// Reverses the padding applied by SetMinAndMaxTo. A linear Minimum of 9.5 gives 10, and a log
    /// Maximum of 400 gives 80. For any other axis type it returns false with 100 and 0. The
    /// outputs are nullable because the axis bounds can be unset.
    /// </summary>
    private bool GetMinAndMax(out double? min, out double? max)
    {
        bool isValid = true;

        switch (fftChart.SecondaryAxis)
        {
            case NumericalAxis na:
                min = na.Minimum / MIN_LIN_MULTIPLIER;
                max = na.Maximum / MAX_LIN_MULTIPLIER;
                break;
            case LogarithmicAxis la:
                min = la.Minimum / MIN_LOG_MULTIPLIER;
                max = la.Maximum / MAX_LOG_MULTIPLIER;
                break;
            default:
                min = 100;
                max = 0;
                isValid = false;
                break;
        }

        return isValid;
    }

    /// <summary>
    /// Applies the padding multipliers to the given range. The log branch's literals 0.5 and 5
    /// equal MIN_LOG_MULTIPLIER and MAX_LOG_MULTIPLIER. Axis types other than numerical or
    /// logarithmic are left untouched.
    /// </summary>
    private void SetMinAndMaxTo(double min = 100d, double max = 0d)
    {
        switch (fftChart.SecondaryAxis)
        {
            case NumericalAxis na:
                na.Minimum = min * MIN_LIN_MULTIPLIER;
                na.Maximum = max * MAX_LIN_MULTIPLIER;
                break;
            case LogarithmicAxis la:
                la.Minimum = min * 0.5;
                la.Maximum = max * 5;
                break;
        }
    }

    /// <summary>
    /// Widens the range to cover the new data, the current axis and the stored view-model range.
    /// For example, data 12.3–70, an axis of 10–80 and stored values of 11–75 give 10–80. The
    /// floored minimum goes to the axis, while the view model keeps the unfloored value.
    /// </summary>
    private void SetChartMinMax(float[] minMaxVals, GraphTypes graphType = GraphTypes.FFT)
    {
        if (GetMinAndMax(out var chartMin, out var chartMax))
        {
            var min = minMaxVals[0] < chartMin ? minMaxVals[0] : chartMin;
            var max = minMaxVals[1] > chartMax ? minMaxVals[1] : chartMax;

            min = viewModel.MinYValue < min ? viewModel.MinYValue : min;
            max = viewModel.MaxYValue > max ? viewModel.MaxYValue : max;
            SetMinAndMaxTo(Math.Floor(min!.Value), max!.Value);
            viewModel.MinYValue = (float)min;
            viewModel.MaxYValue = (float)max;
        }
    }
    #endregion

    #region Tooltips

    /// <summary>
    /// Show sub-session moused over if Tonality Mode
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void FftChart_MouseMove(object sender, MouseEventArgs e)
    {
        // Only tonality mode tracks the cursor. The X position relative to the chart, reduced by a
        // fixed 70, is passed on together with the tone info and the metrics panel.
        if (_fftMode == GraphTypes.Tonality)
        {
            var x = e.MouseDevice.GetPosition(fftChart).X - 70;
            SfChart sfc = sender as SfChart;
            viewModel.MouseMoveUpdateCursors(sfc, _toneInfo, ToneMetricsPanel, x);
        }
    }

    /// <summary>
    /// TrackBall tooltips for FFT snaphost charts.
    /// </summary>
    private void ChartTrackBallBehavior_PositionChanged(object sender, PositionChangedEventArgs e)
    {
        // Rewrites each series label to show that series' value at the trackball position. For
        // example, a label of "Leq" becomes "Leq 45.2 dB @ 100 Hz".
        if (e.CurrentPointInfos.Count > 0)
        {
            var places = 0d;
            var placesStr = "";
            // Takes the text inside the parentheses of the X-axis label, so "Frequency (Hz)"
            // yields "Hz".
            var freqUnits = viewModel.FFtGraphXAxisLabel.Substring(viewModel.FFtGraphXAxisLabel.IndexOf('(') + 1).TrimEnd(')');
            // Keeps the high 16 bits of the stored units value and adds the selected combo index
            // as the low part. A stored value of 0x00030002 with index 1 gives 0x00030001.
            var sensXdcrIndex = (int)(viewModel.SlmRec.UserProperties.FftUserXducerUnits.data & 0xFFFF0000) + cbDisplayUnits.SelectedIndex;
            var displayUnitsString = FftCore.GetDisplayUnitsString(viewModel.SlmRec,sensXdcrIndex);
            // In tonality mode only the first series label is rewritten.
            var plotCount = viewModel.TonalityIsActive ? 1 : fftChart.Series.Count;

            // Extract info for each series from the Series. Don't know how to access SeriesInternal or ListView
            var elements = fftChart.Series.Select(l => Regex.Replace(l.Label, " +\\-?\\d+\\.\\d.*", "")).ToArray();
            // The regex above strips any earlier readout, starting at the first run of spaces
            // followed by a decimal number, so labels do not grow with each move. This step then
            // picks one shared format from the value needing the most decimals for three
            // significant digits: 45.2 needs F1 and 0.0345 needs F4. Values at or below 0.0001,
            // including zero, switch the format to exponent form. If every value is 1000 or more,
            // the format stays empty and the default formatting is used.
            var indicators = e.CurrentPointInfos.Select(v =>
            {
                var val = Convert.ToDouble(v.SeriesValues[1]);
                var valPlaces = 2d - Math.Floor(Math.Log10(Math.Abs(val)));
             
                if (valPlaces > places)
                {
                    places = valPlaces;
                    placesStr = Math.Abs(val) > .0001 ? $"F{places}" : "0.000e+00";
                }
                return val;
            }).ToArray().Select(v => v.ToString(placesStr)).ToArray();

            //Find largest value string so all info lines up in tracker,
            var maxIndicatorLen = indicators.Select(v => v.Length).Max();
            var indicatorsLength = indicators.Length;
            // The loop is bounded by both the plot count and the number of trackball points. If
            // one label assignment fails, that label is left as it was and the loop continues.
            for (var i = 0; i < plotCount && i < indicatorsLength; i++)
            {
                try
                {
                    fftChart.Series[i].Label = $"{elements[i]} {indicators[i].PadLeft(maxIndicatorLen)} {displayUnitsString} @ {e.CurrentPointInfos[0].ValueX} {freqUnits}";
                }
                catch(Exception ex)
                {
                    ex.ToFullExceptionString();
                }
            }
        }
    }

  

    #endregion

    #region Other Handlers

    /// <summary>
    /// Runs on a background thread to load spreadsheet and insert FFT values into chart
    /// </summary>
    private void DisplayFftDataInChart()
    {
        // Run on background thread
        Task.Factory.StartNew(() =>
            {
                try
                {
                    _dispatcherHelper.CheckInvokeOnUi(() =>
                    {
                        if (viewModel.LoadFftData())
                        {
                            try
                            {
                                string? unitsStr = FftCore.GetDisplayUnitsString(viewModel.SlmRec);
                                viewModel.BuildTreeView(GraphTypes.FFT);
                                InsertFftDataIntoChart(GraphTypes.FFT);
                                // This step must run after the insert. The insert updates
                                // MinYValue and MaxYValue through SetChartMinMax, and this call
                                // builds a new axis from those values.
                                ConfigureSecondaryAxis(viewModel, unitsStr);
                            }
                            catch
                            {
                            }
                        }
                        else
                        {
                            FftChartsTile.Visibility = Visibility.Collapsed;
                        }
                    });
                    return true;
                }
                catch (Exception ex)
                {
                    var dummy = MsgBox.Show(
                        StringResources.GIDS_FFT_DATA_CORRUPTED + ex.Message);
                    return false;
                }
            })
            //Must continue with task so an unhandled exception doesn't get raised and crash app
            .ContinueWith(previous =>
            {
            });
    }


    /// <summary>
    /// Records the checked leaf and auto-expands it when it is a root. It chooses the history index
    /// from the leaf itself or from its only child when that child is a plot model, then restarts
    /// the debounce timer.
    /// </summary>
    private void treeCheckBox_Checked(object sender, RoutedEventArgs e)
    {
        CheckBox? box = sender as CheckBox;
        _activeBranch = box!.DataContext as Leaf;
        if (_activeBranch?.Parent == null)
        {
            _activeBranch!.IsExpanded = true; // Auto expand the entire treeview heirarchy
        }

        if (_activeBranch is FftPlotModel fftModel)
        {
            viewModel.FftHistoryIndex = fftModel.SlmRecMeasIndex;
        }
        else if (_activeBranch!.Children.Count == 1)
        {
            if (_activeBranch.Children[0] is FftPlotModel)
            {
                viewModel.FftHistoryIndex = ((FftPlotModel)_activeBranch.Children[0]).SlmRecMeasIndex;
            }
        }

        // Setting Interval on a running System.Timers.Timer restarts the countdown. Clicks less
        // than 200 ms apart therefore lead to a single redraw.
        _updateGraphsTimer!.Interval = 200;
        _updateGraphsTimer.Start();
    }

    private void treeCheckBox_Unchecked(object sender, RoutedEventArgs e)
    {
        // Restart the update timer with a longer interval
        _updateGraphsTimer!.Interval = 300;
        // Only restarts the timer. The redraw still uses the last checked branch.
        _updateGraphsTimer.Start();
    }
    #endregion
    #region Timer Events
    
        
  
    /// <summary>
    /// Refresh chart when checkboxes are toggled.
    /// </summary>
    /// <remarks>
    /// This gets called shortly after clicking a FFT date/time/checkbox.  Having it operate in
    /// a different thread allows us to stop, block, restart and let the refreshing happen.  Otherwise if the
    /// user toggles one box after another the data thread could get into a bad state from two places trying
    /// to run the code simultaneously.
    /// </remarks>
    private void OnUpdateGraphsTimerEvent(Object source, ElapsedEventArgs e)
    {

        // Elapsed runs on a thread-pool thread, so the redraw is posted to the UI thread.
        _dispatcherHelper!.CheckBeginInvokeOnUi(() =>

        {

            try
            {
                // Resets the axis so the merge starts from 30 below and 0 above. GetMinAndMax then
                // yields 30 and 0, giving a min of at most 30 and a max of at least 0 before the
                // data and stored values widen them.
                SetMinAndMaxTo(30, 0);
                var minMaxVals = viewModel.UpdateChartFromTree(fftChart, ref _toneInfo, _fftMode, _activeBranch);
                SetChartMinMax(minMaxVals, _fftMode);

                ModifySeriesTrackBallSetting(_fftMode);

                viewModel.InitializeToneMetricsPanel(ToneMetricsPanel);
                ConfigureSecondaryAxis(viewModel, viewModel.SelectedDisplayUnits);
                // With AutoReset off, the timer has already stopped after firing once. This Stop
                // keeps it idle until the next checkbox click.
                _updateGraphsTimer!.Stop();
            }
            catch
            {
            }
        });
    }

    /// <param name="fftMode"></param>
    private void ModifySeriesTrackBallSetting(GraphTypes fftMode)
    {
        // Assigns the "TracklabelTemplate" resource from ChartGrid to every series, whatever the
        // mode.
        for (int i = 0; i < fftChart.Series.Count; i++)
        {
            fftChart.Series[i].TrackBallLabelTemplate = ChartGrid.Resources["TracklabelTemplate"] as DataTemplate;
        }
    }
    #endregion
    #region Tonality

    /// <summary>
    /// Tonality analysis toggled on
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void ShowTonalityGraphs(object? sender, FftFileViewModel.PlotTonalityGraphsEventArgs e)
    {

        // Raised by the view model's PlotTonalityGraphs event. It switches the mode first, because
        // both the tree build and the insert read it.
        _fftMode = GraphTypes.Tonality;

        viewModel.BuildTreeView(_fftMode);

        InsertFftDataIntoChart(_fftMode);
    }

    private void ReturnToFftCharts()
    {
        _fftMode = GraphTypes.FFT;
        // Clearing the tone info keeps stale tonal data from reaching the chart update and the
        // cursor handler.
        _toneInfo = null;
        viewModel.BuildTreeView(_fftMode);

        var minMaxVals = viewModel.UpdateChartFromTree(fftChart, ref _toneInfo, _fftMode, _activeBranch);
        SetChartMinMax(minMaxVals);

        ModifySeriesTrackBallSetting(_fftMode);
    }

    private void SetUpGraphsTimerEvent()
    {
        // The 1000 ms interval is only a placeholder. The checkbox handlers set 200 or 300 ms
        // before every Start.
        _updateGraphsTimer = new System.Timers.Timer(1000);

        _updateGraphsTimer.Elapsed += OnUpdateGraphsTimerEvent;

        // Have the timer fire repeated events (true is the default)?
        _updateGraphsTimer.Enabled = false;

        // With AutoReset off, each Start produces at most one Elapsed event.
        _updateGraphsTimer.AutoReset = false;
    }

    private void Tonality_Click(object sender, RoutedEventArgs e)
    {
        try
        {

            viewModel.TonalityIsActive = Tonality.IsChecked.GetValueOrDefault();
            if (Tonality.IsChecked.GetValueOrDefault())
            {
                viewModel.ToneSeekDelta = viewModel.SlmRec.GetFftToneSeekDelta();

                // The record's regression range is stored here as a whole percent.
                // SwitchToTonality_1996_2 divides it by 100, so 0.25 becomes 25 and then 0.25
                // again, while 0.257 is truncated to 25.
                viewModel.RegressionRange = (int)(viewModel.SlmRec.GetFftRegressionRange() * 100);
            }
            ApplyTonalityChange();
            if (Tonality.IsChecked.GetValueOrDefault())
            {
                TonalityDialog.DataContext = viewModel;
                TonalityGridRow.Height = GridLength.Auto; //Don't delete else Rowdefinition height can't shrink
                viewModel.FrequencySpan = $"{SlmConstants.GetGenericIntValue(SlmConstants.FftFreqSpanLookup, (int)viewModel.SlmRec.FftFreqSpan)}";
                var freqAdjustment = viewModel.FftXAxisUnits == "CPM" ? 60 : 1; //Values are stored in LYR, but displayed in CPM type units
                // In CPM units the span is multiplied by 60, so a span of 1000 is shown as "60000
                // CPM".
                viewModel.FrequencySpan = $"{SlmConstants.GetGenericIntValue(SlmConstants.FftFreqSpanLookup, (int)viewModel.SlmRec.FftFreqSpan) * freqAdjustment} {viewModel.FftXAxisUnits}";
                viewModel.FftLines = SlmConstants.GetGenericIntValue(SlmConstants.FftLinesLookup, (int)viewModel.SlmRec.FftLines);
                viewModel.FftWindow = viewModel.SlmRec.GetFftWindowString();
                viewModel.FrequencyWeighting = viewModel.SlmRec.FrequencyWeighting.ToString();
                viewModel.InitializeToneMetricsPanel(ToneMetricsPanel);

                var hasError = false;
                const string newLine = "\n";
                var errorStr = StringResources.GIDS_tonalityNotMeetStandard;
                // Builds a notice listing every unmet requirement: A weighting, a Hanning window,
                // and a valid lines/span pairing. The notice is empty when all of them pass.
                if (viewModel.FrequencyWeighting != "A")
                {
                    hasError = true;
                    errorStr += $"{newLine}• {StringResources.GIDS_weightingMustBe_A}";
                }
                if (viewModel.FftWindow != "Hanning")
                {
                    hasError = true;
                    errorStr += $"{newLine}• {StringResources.GIDS_windowMustBeHanning}";
                }

                var hasLinesOrFreqSpanError = false;
                if (FftTonalityStandard.Tone1996_2 == viewModel.SelectedTonalityStandard)
                {
                    // These compare the integer values of the lines and span settings, not actual
                    // counts. 1996-2 allows lines up to the span value, while 20065 requires the
                    // two values to be equal.
                    if ((int)viewModel.SlmRec.FftLines > (int)viewModel.SlmRec.FftFreqSpan)
                    {
                        hasLinesOrFreqSpanError = true;
                    }
                }
                else
                {
                    if ((int)viewModel.SlmRec.FftLines != (int)viewModel.SlmRec.FftFreqSpan)
                    {
                        hasLinesOrFreqSpanError = true;
                    }
                }

                if (hasLinesOrFreqSpanError)
                {
                    hasError = true;
                    errorStr += $"{newLine}{"•"} {StringResources.GIDS_linesFreqSpanInvalid} {StringResources.GIDS_see831CReferenceManual}";
                }

                viewModel.TonalityStandardNotice = hasError ? errorStr : string.Empty;
            }
            else
            {
                TonalityGridRow.Height = new GridLength(0); //Don't delete else Rowdefinition height can't shrink
                // Turning tonality off collapses the dialog row and rebuilds the plain FFT tree
                // and chart.
                ReturnToFftCharts();
            }
        }
        catch
        {
        }

    }

    /// <summary>
    /// Maximize the FFT charts tile.
    /// </summary>
    private void ChartsButton_Click(object sender, RoutedEventArgs e)
    {
        FftChartsTile.TileViewItemState = TileViewItemState.Maximized;
    }

    /// <summary>
    /// Put spreadsheet into special TileViewItem so it can be dragged
    /// </summary>
    private void SpreadsheetButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (DataFileDataGridTile != null)
            {
                DataFileDataGridTile.TileViewItemState = TileViewItemState.Maximized;
            }
        }
        catch
        {
            // Possible if no file selected.
        }
    }

    /// <param name="sender"></param>
    /// <param name="e"></param>
    public void PreviewToneSeekDelta(object sender, TextCompositionEventArgs e)
    {
        // The pattern has no anchors, so input is accepted if it contains at least one digit,
        // comma or period. For single keystrokes this works as a per-character filter.
        Regex regex = new Regex("[0-9,.]+");
        e.Handled = !regex.IsMatch(e.Text);
    }

    public void PreviewRegressionRange(object sender, TextCompositionEventArgs e)
    {
        // Same filter as above, but only digits are allowed.
        Regex regex = new Regex("[0-9]+");
        e.Handled = !regex.IsMatch(e.Text);
    }

    private void ApplyButton_Click(object sender, RoutedEventArgs e)
    {
        ApplyTonalityChange();
    }

    /// <summary>
    /// Applies whichever standard the radio buttons select, then refreshes the metrics panel for
    /// it.
    /// </summary>
    private void ApplyTonalityChange()
    {
        if (viewModel.Std1996RadioBtnSelected)
        {
            SwitchToTonality_1996_2();
        }
        else
        {
            SwitchToTonality_20065();
        }

        viewModel.InitializeToneMetricsPanel(ToneMetricsPanel);
    }

    private void Tonality1996Checkbox_Checked(object sender, RoutedEventArgs e)
    {
        SwitchToTonality_1996_2();
    }

    private void Tonality20065Checkbox_Checked(object sender, RoutedEventArgs e)
    {
        SwitchToTonality_20065();
    }

    private void SwitchToTonality_1996_2()
    {
        // Does nothing unless tonality is active, so the radio buttons can be set while tonality
        // is off without side effects.
        if (viewModel.TonalityIsActive)
        {
            viewModel.SelectedTonalityStandard = FftTonalityStandard.Tone1996_2;
            var toneSeekDelta = viewModel.ToneSeekDelta;
            var regressionRange = viewModel.RegressionRange / 100f;

            viewModel.SlmRec!.FftTonality = FftTonalityStandard.Tone1996_2;

            // The dialog's seek delta and regression range are passed in, with the range converted
            // back from a percent. A true result shows the reading warning.
            if (viewModel.UpdateTonalityData(toneSeekDelta, regressionRange, skipIfSameStandard: true))
            {
                // This message is to let us know if the reading in data had any valid data
                _ = MsgBox.Show(
                    string.Format(StringResources.GIDS_TONALITY_ERROR_READING, ""),
                    StringResources.GIDS_WARNING,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            viewModel.ChartTonalityTitle = StringResources.GIDS_fftTonality + " ISO 1996-2";
        }
    }

    private void SwitchToTonality_20065()
    {
        if (viewModel.TonalityIsActive)
        {
            viewModel.SelectedTonalityStandard = FftTonalityStandard.Tone20065;
            viewModel.SlmRec!.FftTonality = FftTonalityStandard.Tone20065;

            // Fixed arguments 5 and 50 are used instead of the dialog values, so edits to seek
            // delta and regression range take effect only under 1996-2.
            if (viewModel.UpdateTonalityData(5, 50, skipIfSameStandard: true))
            {
                // This message is to let us know if the reading in data had any valid data
                _ = MsgBox.Show(
                    string.Format(StringResources.GIDS_TONALITY_ERROR_READING, ""),
                    StringResources.GIDS_WARNING,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            viewModel.ChartTonalityTitle = StringResources.GIDS_fftTonality + "  ISO/PAS 20065";
        }
    }

    /// <summary>
    /// Attached only from the constructor until OnLoaded detaches it.
    /// </summary>
    private void MouseEventHandler(object sender, MouseEventArgs e)
    {
        //Eats mouse scroll event before Syncfusion chart renders tooltips
        e.Handled = true;
    }

    #endregion

    #region ErrorHandling

    private void Validation_Error(object sender, ValidationErrorEventArgs e)
    {
        if (e.Action == ValidationErrorEventAction.Added)
        {
            // Relies on every Added event eventually being paired with a Removed event, which
            // brings the count back to zero.
            _noOfErrorsOnScreen++;
        }
        else
        {
            _noOfErrorsOnScreen--;
        }

        if (_noOfErrorsOnScreen == 0)
        {
            ApplyButton.IsEnabled = true;
        }
        else
        {
            ApplyButton.IsEnabled = false;
        }
    }
    #endregion

    private void CbDisplayUnits_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_initializing)
        {
            // Same sensor-plus-selection index as the trackball uses: the high 16 bits of the
            // stored value plus the combo index.
            int userUnitIndex = (int)(viewModel.SlmRec.UserProperties.FftUserXducerUnits.data & 0xFFFF0000) + cbDisplayUnits.SelectedIndex; //Extract Sensor

            fftChart.SecondaryAxis.Header = FftCore.GetDisplayUnitsString(viewModel.SlmRec, userUnitIndex);
            viewModel.ConvertFunc = FftCore.GenerateUnitsConversionFunc(viewModel.SlmRec, userUnitIndex);
            // ReprocessPlot is true only around the update call, so that one redraw reapplies the
            // new conversion function to the data.
            viewModel.ReprocessPlot = true;
            var minMaxVals = viewModel.UpdateChartFromTree(fftChart, ref _toneInfo, _fftMode, _activeBranch);
            viewModel.ReprocessPlot = false;
            // The stored range only widens here. The axis is then replaced with one built from
            // these values.
            viewModel.MinYValue = minMaxVals[0] < viewModel.MinYValue ? minMaxVals[0] : viewModel.MinYValue;
            viewModel.MaxYValue = minMaxVals[1] > viewModel.MaxYValue ? minMaxVals[1] : viewModel.MaxYValue;

            var unitsStr = FftCore.GetDisplayUnitsString(viewModel.SlmRec, userUnitIndex);
            ConfigureSecondaryAxis(viewModel, unitsStr);
        }
    }

    private void CbDisplayLinearLog_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_initializing)
        {
            var isUsingLogYAxisScale = cbDisplayLinearLog.SelectedIndex;
            // Index 1 selects the log axis, and any other index selects linear.
            viewModel.ShowLogYAxis = isUsingLogYAxisScale == 1;

            int userUnitIndex = (int)(viewModel.SlmRec.UserProperties.FftUserXducerUnits.data & 0xFFFF0000) + cbDisplayUnits.SelectedIndex; //Extract Sensor
            var unitsStr = FftCore.GetDisplayUnitsString(viewModel.SlmRec, userUnitIndex);
            ConfigureSecondaryAxis(viewModel, unitsStr);
        }
    }

    /// <summary>
    /// Replaces the Y-axis with a new one on every call, taking its bounds from the view model's
    /// stored range padded by the linear or log multipliers. The linear axis also requires the
    /// "lineStyle" resource to be found from fftChart.
    /// </summary>
    private void ConfigureSecondaryAxis(FftFileViewModel viewModel, string unitsStr)
    {
        if (viewModel.ShowLogYAxis)
        {
            fftChart.SecondaryAxis = new LogarithmicAxis
            {
                Header = unitsStr,
                LabelStyle = new LabelStyle
                {
                    FontFamily = new FontFamily("Calibri"), FontSize = 13
                },
                LabelFormat = "0.#############", FontSize = 14,
                TickLineSize = 1,
                Minimum = viewModel.MinYValue * MIN_LOG_MULTIPLIER,
                Maximum = viewModel.MaxYValue * MAX_LOG_MULTIPLIER,
                EnableAutoIntervalOnZooming = true,
            };
        }
        else
        {
            fftChart.SecondaryAxis = new NumericalAxis
            {
                Header = unitsStr,
                LabelStyle = new LabelStyle
                {
                    FontFamily = new FontFamily("Calibri"), FontSize = 13
                },
                Name = "ChartYAxis",
                LabelFormat = "0.#############", FontSize = 14,
                Minimum = viewModel.MinYValue * MIN_LIN_MULTIPLIER,
                Maximum = viewModel.MaxYValue * MAX_LIN_MULTIPLIER,
                TickLineSize = 1,
                ShowGridLines = true,
                MajorGridLineStyle = (Style)fftChart.FindResource("lineStyle"),
                MinorGridLineStyle = (Style)fftChart.FindResource("lineStyle"),
            };
        }
    }
}
