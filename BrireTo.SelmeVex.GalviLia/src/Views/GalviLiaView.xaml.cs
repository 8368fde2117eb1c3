/*
 * Shows a record's time-history samples as line series in a zoomable chart, with a range navigator
 * chart below that picks the visible time window. The constructor works out axis bounds from the
 * record's samples. LoadSeriesIntoChart downsamples each available plot to about one point per
 * pixel of chart width and rebuilds the series while keeping each series' visibility. UpdateChart
 * turns the navigator's zoom position and factor into a start and end time and reloads the series
 * for that window. Arrow keys go either to the trackball or to zoom and pan. Notes and the limit
 * line are redrawn on the UI thread after a short one-shot timer delay.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.DependencyInjection;
using BrireTo.SelmeVex.GalviLia.Behaviors;
using BrireTo.SelmeVex.GalviLia.Models;
using BrireTo.SelmeVex.GalviLia.Utilities;
using BrireTo.SelmeVex.GalviLia.ViewModels;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using Microsoft.Xaml.Behaviors;
using Syncfusion.UI.Xaml.Charts;
using FastLineSeries = Syncfusion.UI.Xaml.Charts.FastLineSeries;
using Key = System.Windows.Input.Key;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using SizeChangedEventArgs = System.Windows.SizeChangedEventArgs;

namespace BrireTo.SelmeVex.GalviLia.Views
{
    /// <summary>
    /// Interaction logic for GalviLiaView.xaml
    /// </summary>
    [SupportedOSPlatform("windows10.0.19041")]
    public partial class GalviLiaView : UserControl {
        /// <summary>
        /// Definitions
        /// </summary>
        private const double Y_AXIS_MIN_RANGE_VALUE = 0.00001;

        /// <summary>
        /// Member Variables
        /// </summary>
        private List<bool> plotVisibility = new();

        /// <summary>
        /// Set to the view model's datalist on each LoadSeriesIntoChart call, so it refers to the
        /// full data list rather than the downsampled plot.
        /// </summary>
        public List<TimeHistPointModel>? chartDataSeries;

        /// <summary>
        /// Also the DataContext; most members dereference it with the null-forgiving operator, so
        /// it must stay non-null after construction.
        /// </summary>
        public GalviLiaViewModel? viewModel;
        /// <summary>
        /// OLE Automation date values of the first and last timestamps, set only in the constructor
        /// when the record has timestamps; otherwise both stay 0.
        /// </summary>
        public double xAxisMin { get; private set; } = 0;
        public double xAxisMax { get; private set; } = 0;

        /// <summary>
        /// Returns the same list instance that LoadSeriesIntoChart and the checkbox handlers
        /// update, not a copy.
        /// </summary>
        public List<bool> PlotVisibility => plotVisibility;
        /// <summary>
        /// The navigator chart series and the extra NavigatorPlot entries are built only while this
        /// is true, which is during the first LoadSeriesIntoChart call.
        /// </summary>
        private bool firstTimeThrough = true;
        /// <summary>
        /// Target width in pixels for downsampling. It stays 808 until Chart_OnLoaded or the resize
        /// timer replaces it with the chart's actual width minus 90.
        /// </summary>
        private int ChartWidth = 808;
        /// <summary>
        /// Time span between the first and last navigator points, set by UpdateChart.
        /// </summary>
        private TimeSpan fullRange = TimeSpan.MinValue;
        private string fileName = string.Empty;
        public bool zoomInProgress = false;
        /// <summary>
        /// True while the left mouse button is held on the range navigator; UpdateChart then skips
        /// reloading, and the reload happens on button release.
        /// </summary>
        private bool mouseEventInProgress = false;
        /// <summary>
        /// The constructor resets this to 0 when there is data, so it ends as the smallest RMS
        /// value or 0, whichever is lower.
        /// </summary>
        private double yAxisMin = 10000;
        /// <summary>
        /// Static, so every instance shares it, and each DelayedDrawAnnotations call replaces the
        /// reference with a new one-shot timer.
        /// </summary>
        private static Timer delayedMethodTimer;

        struct dataPoint
        {
            public DateTime TimeStamp;
            public double yVal;
            public dataPoint(DateTime x, double y) {
                TimeStamp = x;
                yVal = y;
            }
        };

        /// <summary>
        /// Largest Peak X, Y or Z value in the record, starting from 0; it is checked against
        /// Y_AXIS_MIN_RANGE_VALUE in the constructor.
        /// </summary>
        private double yAxisMax;
        /// <summary>
        /// Debounce timer for resizing: Window_SizeChanged restarts it, so it ticks once 1000 ms
        /// after the last size change.
        /// </summary>
        private readonly DispatcherTimer _resizeTimer = new DispatcherTimer
        {
            Interval = new TimeSpan(0, 0, 0, 0, 1000),
            IsEnabled = false
        };

        /// <summary>
        /// InitializeComponent must run before ChartParent and yAxis are used. The mouse behavior
        /// is attached to the parent of ChartParent, not to the chart.
        /// </summary>
        public GalviLiaView(GalviLiaViewModel _viewModel, string _fileName) {
            viewModel = _viewModel;
            DataContext = viewModel;
            fileName = _fileName;
            _resizeTimer.Tick += _resizeTimer_Tick;

            InitializeComponent();
            var behaviors = Interaction.GetBehaviors(ChartParent.Parent);
            behaviors.Add(new MouseEventsBehavior());

            // With no timestamps the axis bounds stay 0, the y range is left alone and no delayed
            // annotation drawing is scheduled.
            if (viewModel.HvmRecord.TimeStamp.Count > 0) {
                xAxisMin = viewModel.HvmRecord.TimeStamp[0].ToOADate();
                xAxisMax = viewModel.HvmRecord.TimeStamp[viewModel.HvmRecord.TimeStamp.Count - 1].ToOADate();
                yAxisMin = 0;
                yAxisMax = 0;

                // Scans every sample. For example, Peaks of 2.0, 3.5 and 1.0 give yAxisMax 3.5,
                // and RMS values that are all positive leave yAxisMin at 0.
                for (int i = 0; i < viewModel.HvmRecord.HVMSampleData.Count; ++i) {
                    yAxisMax = viewModel.HvmRecord.HVMSampleData[i].PeakX > yAxisMax ? viewModel.HvmRecord.HVMSampleData[i].PeakX : yAxisMax;
                    yAxisMax = viewModel.HvmRecord.HVMSampleData[i].PeakY > yAxisMax ? viewModel.HvmRecord.HVMSampleData[i].PeakY : yAxisMax;
                    yAxisMax = viewModel.HvmRecord.HVMSampleData[i].PeakZ > yAxisMax ? viewModel.HvmRecord.HVMSampleData[i].PeakZ : yAxisMax;

                    yAxisMin = viewModel.HvmRecord.HVMSampleData[i].RmsX < yAxisMin ? viewModel.HvmRecord.HVMSampleData[i].RmsX : yAxisMin;
                    yAxisMin = viewModel.HvmRecord.HVMSampleData[i].RmsY < yAxisMin ? viewModel.HvmRecord.HVMSampleData[i].RmsY : yAxisMin;
                    yAxisMin = viewModel.HvmRecord.HVMSampleData[i].RmsZ < yAxisMin ? viewModel.HvmRecord.HVMSampleData[i].RmsZ : yAxisMin;
                }

                DelayedDrawAnnotations(1500);

                // For example, when every peak is 0 the axis becomes -0.000001 to 0.00001, so an
                // all-zero record still gets a non-empty range.
                if (yAxisMax < Y_AXIS_MIN_RANGE_VALUE) {
                    // Set the Y axis to a default range if the data is too small
                    yAxis.Maximum = Y_AXIS_MIN_RANGE_VALUE;
                    yAxis.Minimum = -Y_AXIS_MIN_RANGE_VALUE * 0.1;
                }
            }
        }

        /// <summary>
        /// Giving the chart keyboard focus lets arrow keys reach the key handlers without a click
        /// first.
        /// </summary>
        private void Chart_OnLoaded(object sender, RoutedEventArgs e) {
            ShowLegendCheckBox.IsChecked = true;
            RangeNavigator.LowerBarVisibility = Visibility.Visible;
            chart.Focus();
            System.Windows.Input.Keyboard.Focus(chart);

            // FindChild returns null when the template has no part with that name; then the
            // scrollbar stays as it is.
            var scrollbar = VisualTreeFindChild.FindChild<ResizableScrollBar>(RangeNavigator, "Part_Scroll");
            if (scrollbar != null)
                scrollbar.Visibility = Visibility.Collapsed;

            // For example, an actual width of 898 gives 808, the same as the starting default.
            ChartWidth = (int)this.chart.ActualWidth - 90;
        }

        public void UpdateAnnotations() {
            LDAnnotation.DrawAnnotation(viewModel!.HvmRecord, chart);
        }

        /// <summary>
        /// Draws nothing unless the record asks for a limit line and has at least one timestamp,
        /// because the line's ends come from the first and last timestamps.
        /// </summary>
        void DrawLimitLine() {
            if (viewModel!.HvmRecord.DisplayLimitLine && viewModel.HvmRecord.TimeStamp.Count > 0) {
                HorizontalLineAnnotation horizontalLine = new HorizontalLineAnnotation();
                // Axis units mean X1 and X2 are read as date-axis values, which is why the
                // timestamps are converted with ToOADate.
                horizontalLine.CoordinateUnit = CoordinateUnit.Axis;
                horizontalLine.CanResize = false;
                horizontalLine.CanDrag = false;
                horizontalLine.ToolTipContent = $"Limit Line: {viewModel.HvmRecord.LimitLineValue} {viewModel.HvmRecord.SelectedUnitsString}";
                horizontalLine.ToolTipPlacement = ToolTipLabelPlacement.OffsetWithPointer;
                horizontalLine.ShowToolTip = true;
                horizontalLine.X1 = viewModel.HvmRecord.TimeStamp[0].ToOADate();
                horizontalLine.X2 = viewModel.HvmRecord.TimeStamp[viewModel.HvmRecord.TimeStamp.Count - 1].ToOADate();
                horizontalLine.Y1 = viewModel.HvmRecord.LimitLineValue;
                horizontalLine.Y2 = viewModel.HvmRecord.LimitLineValue;
                chart.Annotations.Add(horizontalLine);
            }
        }

        /// <summary>
        /// Does the same redraw as DelayedDrawAnnotations, but at once. An empty note text leaves
        /// the text block showing whatever it had before.
        /// </summary>
        private void chart_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (!string.IsNullOrEmpty(viewModel!.HvmRecord.OverallNote.noteText))
            {
                OverallAnnotationTextBlock.Text = viewModel.HvmRecord.OverallNote.noteText;
            }
            LDAnnotation.DrawAnnotation(viewModel.HvmRecord, chart);
            DrawLimitLine();
        }

        /// <summary>
        /// The System.Threading.Timer calls back on a worker thread, so the redraw goes through
        /// CheckInvokeOnUi before any WPF element is touched.
        /// </summary>
        public void DelayedDrawAnnotations(int milliseconds)
        {
            delayedMethodTimer = new Timer(delegate (object? obj)
            {
                Ioc.Default.GetService<IDispatcherHelper>().CheckInvokeOnUi(() =>
                {
                    if (!string.IsNullOrEmpty(viewModel!.HvmRecord.OverallNote.noteText))
                    {
                        OverallAnnotationTextBlock.Text = viewModel.HvmRecord.OverallNote.noteText;
                    }
                    LDAnnotation.DrawAnnotation(viewModel.HvmRecord, chart);
                    DrawLimitLine();
                });
            }, null, milliseconds, -1);
        }

        /// <summary>
        /// Writes nothing when the chart has no series. For example, data\run1.xyz gives
        /// data\run1_TH_Plot.png.
        /// </summary>
        public void SaveThChartImage() {
            if (chart.Series.Count > 0) {
                string? baseFilePath = Path.GetDirectoryName(fileName);
                string? newFileName = Path.GetFileNameWithoutExtension(fileName) + "_TH_Plot.png";
                var newFilePath = Path.Combine(baseFilePath, newFileName);

                //create a new instance for FileStream to create an image
                using (FileStream sourceStream = File.Open(newFilePath, FileMode.Create)) {
                    //Save the image as stream
                    Ioc.Default.GetService<IDispatcherHelper>().CheckInvokeOnUi(() =>
                    {
                        chart.Save(sourceStream, new PngBitmapEncoder());
                    });
                }
            }
        }

        /// <summary>
        /// The end search starts at beginIndex, and the +1 makes the end index work like
        /// datalist.Count() does for the full range, so the sample found for endXVal is included.
        /// </summary>
        public void LoadSeriesIntoChart(DateTime beginXVal, DateTime endXVal) {
            int beginIndex = FindIndexOfValue(beginXVal);
            int endIndex = FindIndexOfValue(endXVal, beginIndex);
            endIndex = endIndex + 1;
            LoadSeriesIntoChart(viewModel!, beginIndex, endIndex);
        }

        /// <summary>
        /// Linear scan for the index i whose whole-second timestamp interval [ts[i], ts[i+1]) holds
        /// val. A value before the first sample, or one not found, gives 0; a value at or after the
        /// last sample gives the last index. For example, timestamps 10:00:00, :01 and :02 with val
        /// 10:00:01.700 give 1.
        /// </summary>
        private int FindIndexOfValue(DateTime val, int startLooking = 0) {
            int foundIndex = 0;
            // The last valid index; the loop stops before it so that index + 1 is always in range.
            int numDataPoints = viewModel!.datalist.Count() - 1;
            // You want to look for the index startig at the value you are at except when you're looking 
            // for the ending index value   this is because the starting index value is the previous index value
            // The ending value will always will be one index from the ending value  This is because the getting the
            // appropriate number of data points to display into an index that is one value less when determining the range
            // of values needed to fill the X axis
            val = RoundToSeconds(val);

            if (viewModel != null) {
                for (int index = startLooking; index < numDataPoints; ++index) {
                    if (val >= RoundToSeconds(viewModel.datalist[index].TimeStamp) &&
                        val < RoundToSeconds(viewModel.datalist[index + 1].TimeStamp)) {
                        foundIndex = index;
                        break;
                    }
                }
            if (val >= RoundToSeconds(viewModel.datalist[numDataPoints].TimeStamp))
            {
                foundIndex = numDataPoints;
            }
        }
        return foundIndex;
        }
    /// <summary>
    /// Truncates rather than rounds: 12:00:05.999 becomes 12:00:05. Ticks below one millisecond are
    /// left in place.
    /// </summary>
    private DateTime RoundToSeconds(DateTime value)
    {
        return value.AddMilliseconds(-value.Millisecond);
    }
    public void LoadSeriesIntoChart(GalviLiaViewModel vModel, int xBeg = 0, int xEnd = 0) {
            if (vModel != null) {
                // Visibility is captured before the series are cleared, so legend toggles survive
                // the reload.
                plotVisibility!.Clear();
                foreach (ChartSeries series in chart.Series) {
                    bool visibility = series.IsSeriesVisible;
                    plotVisibility!.Add(visibility);
                }
                this.chart.Series.Clear();
                // Only clear the navigator chart if it is the first time through
                if (firstTimeThrough) {
                    NavigatorChart.Series.Clear();
                }
                chartDataSeries = vModel.datalist;
                // The plot count comes from the first data point's Metrics, so datalist must not
                // be empty.
                int numPlots = vModel.datalist[0].Metrics.Count();
                // An xEnd of 0 means the whole data set, as ZoomToFullExtent passes.
                if (xEnd == 0) {
                    xEnd = vModel.datalist.Count();
                }

                for (int plotIndex = 0; plotIndex < numPlots; plotIndex++) {
                    // Unavailable plots are skipped, so series positions can differ from plot
                    // indices; visibility is stored by series position.
                    if (viewModel!.plotAvailable[plotIndex]) {
                        // The downsampled points are written back into plotList, which the new
                        // series binds to as ItemsSource.
                        vModel.plotList[plotIndex] = DataReducer.ZipAndDownsampleData(vModel.datalist, this.ChartWidth, plotIndex,
                            xBeg, xEnd, vModel.HvmRecord.OverloadThreshold);
                        FastLineSeries series = new FastLineSeries() {
                            DataContext = vModel,
                            ItemsSource = vModel.plotList[plotIndex],
                            XBindingPath = "xDateTime",
                            YBindingPath = "yVal",
                            ShowEmptyPoints = false,
                            Label = vModel.SeriesName[plotIndex],
                            TrackBallLabelTemplate = (DataTemplate)chart.TryFindResource("LegendItemTemplate"),
                            EnableAnimation = true
                        };
                        this.chart.Series.Add(series);
                        // The Navigator chart, RangeNavigator.ItemsSource should reference the navigator
                        // plot list.  But it doesn't have to be plotted on the navigator plot because
                        // it seems like the plot is not really visible
                        // The first plot however does need to be drawn so that the user will know what
                        // the entire time history view looks like.
                        if (firstTimeThrough) {
                            // Plot 0 is not added here, yet NavigatorPlot[0] is read below, so it
                            // must already exist.
                            if (plotIndex > 0) {
                                vModel.NavigatorPlot.Add(new ObservableCollection<TimeHistDataPoint>(vModel.plotList[plotIndex]));
                            }

                            // The navigator gets its own series object bound to the same plotList
                            // data.
                            series = new FastLineSeries() {
                                DataContext = vModel,
                                ItemsSource = vModel.plotList[plotIndex],
                                XBindingPath = "xDateTime",
                                YBindingPath = "yVal",
                                Label = vModel.SeriesName[plotIndex],
                                TrackBallLabelTemplate = (DataTemplate)chart.TryFindResource("LegendItemTemplate"),
                                EnableAnimation = true
                            };
                            this.NavigatorChart.Series.Add(series);
                        }
                    }
                }
                firstTimeThrough = false;
                // The navigator's range always comes from the first navigator plot.
                RangeNavigator.ItemsSource = viewModel!.NavigatorPlot[0];
                RangeNavigator.XBindingPath = "xDateTime";

                // If the number of plots is the same then keep the same series configuration
                if (plotVisibility.Count == this.chart.Series.Count) {
                    for (int i = 0; i < this.chart.Series.Count; ++i) {
                        this.chart.Series[i].IsSeriesVisible = plotVisibility[i];
                        this.NavigatorChart.Series[i].IsSeriesVisible = plotVisibility[i];
                    }
                }
            }
        }

        /// <summary>
        /// Strip lines on the primary (time) axis show as vertical bands; index must be valid in
        /// EditBandsList.
        /// </summary>
        public void AddBandToChart(int index) {
            this.chart.PrimaryAxis.StripLines.Add(viewModel!.EditBandsList[index].StripLine);
        }

        /// <summary>
        /// Out-of-range indices are ignored. Otherwise every strip line is rebuilt from the list so
        /// the chart matches it.
        /// </summary>
        public void DeleteBand(int index) {
            if (index >= 0 && index < viewModel!.EditBandsList.Count) {
                viewModel.EditBandsList.RemoveAt(index);
                UpdateBandsOnChart();
            }
        }

        public void UpdateBandsOnChart() {
            chart.PrimaryAxis.StripLines.Clear();

            foreach (var item in viewModel!.EditBandsList) {
                chart.PrimaryAxis.StripLines.Add(item.StripLine);
            }
        }

        private void ClearVerticalBands() {
            this.chart.PrimaryAxis.StripLines.Clear();
        }

        private void ClearHorizontalBands() {
            chart.SecondaryAxis.StripLines.Clear();
        }

        /// <summary>
        /// Context Menu functionality
        /// </summary>
        private void ContextMenuItem_ZoomFull(object sender, RoutedEventArgs e) {
            ZoomToFullExtent();
            DelayedDrawAnnotations(1000);
        }

        private void ZoomOutButton_Click(object sender, RoutedEventArgs e) {
            ZoomToFullExtent();
            DelayedDrawAnnotations(1000);

        }

        /// <summary>
        /// Resets the chart axis zoom and the navigator zoom, then reloads every sample by passing
        /// 0, 0.
        /// </summary>
        private void ZoomToFullExtent() {
            this.chart.PrimaryAxis.ZoomPosition = 0;
            this.chart.PrimaryAxis.ZoomFactor = 1;
            RangeNavigator.ZoomFactor = 1;
            RangeNavigator.ZoomPosition = 0;
            RangeNavigator.ZoomPosition = 0;
            RangeNavigator.ZoomFactor = 1;
            LoadSeriesIntoChart(viewModel!, 0, 0);
        }

        private void xAxis_Loaded(object sender, RoutedEventArgs e) {
            UpdateChart();
        }

        /// <summary>
        /// Example: navigator data from 10:00 to 11:00 with ZoomPosition 0.25 and ZoomFactor 0.5
        /// gives a start of 0.25×end + 0.75×start = 10:15, and an end 30 minutes later at 10:45.
        /// </summary>
        public void UpdateChart() {
            if (viewModel!.NavigatorPlot.Count > 0 && viewModel.NavigatorPlot[0].Count > 0) {
                var startDate = viewModel.NavigatorPlot[0][0].xDateTime;
                var endDate = viewModel.NavigatorPlot[0][viewModel.NavigatorPlot[0].Count - 1].xDateTime;
                fullRange = endDate - startDate;

                // Normalize navigator position to have a ZoomPosition range of 0 - 1
                long normalizedZoomPositionTicks = (long)(RangeNavigator.ZoomPosition * endDate.Ticks)
                                                   + (long)((1.0 - RangeNavigator.ZoomPosition) * startDate.Ticks);
                DateTime newStart = new DateTime(normalizedZoomPositionTicks);
                var tempTimeSpan = new TimeSpan((long)(fullRange.Ticks * RangeNavigator.ZoomFactor));
                DateTime newEnd = newStart.AddTicks((long)(fullRange.Ticks * RangeNavigator.ZoomFactor));

                // Set a display minimum of 3 seconds if too zoomed in
                if (TimeSpan.Compare(tempTimeSpan, new TimeSpan(0, 0, 3)) < 1)
                    newEnd = newStart + new TimeSpan(0, 0, 3);

                // The series now hold only the window's data, so the chart's own axis zoom is
                // reset to full.
                chart.PrimaryAxis.ZoomFactor = 1;
                chart.PrimaryAxis.ZoomPosition = 0;

                if (!mouseEventInProgress) {
                    LoadSeriesIntoChart(newStart, newEnd);
                }
            }
        }

        /// <summary>
        /// The cast assumes the sender is an SfDateTimeRangeNavigator.
        /// </summary>
        private void RangeNavigator_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            mouseEventInProgress = true;
            (sender as SfDateTimeRangeNavigator).ShowToolTip = true;
        }

        private void RangeNavigator_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            mouseEventInProgress = false;
            UpdateChart();
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e) {
            // Stopping and restarting the timer moves the tick back to 1000 ms after this change.
            _resizeTimer.IsEnabled = true;
            _resizeTimer.Stop();
            _resizeTimer.Start();
        }

        private void _resizeTimer_Tick(object? sender, EventArgs e) {
            // Disabling the timer makes it tick once. The width is recomputed and only the
            // navigator plot is reloaded here.
            _resizeTimer.IsEnabled = false;
            ChartWidth = (int)this.chart.ActualWidth - 90;
            viewModel!.ReloadNavigatorPlot(ChartWidth);
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e) {
            // Copies each main series' visibility to the navigator series in the same position,
            // and grows plotVisibility when it is shorter.
            for (int i = 0; i < chart.Series.Count; ++i) {
                NavigatorChart.Series[i].IsSeriesVisible = chart.Series[i].IsSeriesVisible;
                if (i < plotVisibility.Count)
                    plotVisibility![i] = chart.Series[i].IsSeriesVisible;
                else
                    plotVisibility.Add(chart.Series[i].IsSeriesVisible);
            }
        }

        private void CheckBox_Unchecked(object sender, RoutedEventArgs e) {
            for (int i = 0; i < chart.Series.Count; ++i) {
                NavigatorChart.Series[i].IsSeriesVisible = chart.Series[i].IsSeriesVisible;
                if (i < plotVisibility.Count)
                    plotVisibility![i] = chart.Series[i].IsSeriesVisible;
                else
                    plotVisibility.Add(chart.Series[i].IsSeriesVisible);
                // A hidden series keeps only the first word of its label; for example, "Alpha
                // Beta" becomes "Alpha".
                if (!this.chart.Series[i].IsSeriesVisible) {
                    string[] tempStr = this.chart.Series[i].Label.Split(' ');
                    this.chart.Series[i].Label = tempStr[0];
                }
            }
        }

        private void Chart_OnKeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
            if (e.Key == Key.Left || e.Key == Key.Right) {
                var rc = this.chart.SeriesClipRect;
                var mousePosition = System.Windows.Input.Mouse.GetPosition(chart);
                // Left and Right zoom or pan only while the mouse is outside the plot area; inside
                // it, Chart_PreviewKeyDown sends them to the trackball.
                if (!(mousePosition.X > rc.Left && mousePosition.X < rc.Right && mousePosition.Y > rc.Top && mousePosition.Y < rc.Bottom)) {
                    ProcessKeyDown(e);
                }
            }
        }

        private void Navigator_OnKeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
            ProcessKeyDown(e);
        }

        private void ProcessKeyDown(System.Windows.Input.KeyEventArgs e) {
            // Up and Down set vertical. Left and Down give direction -1, Right and Up give +1.
            // NavigatorPlot[0] must hold at least one point.
            if (e.Key == Key.Left || e.Key == Key.Right || e.Key == Key.Up || e.Key == Key.Down) {
                var startDate = viewModel!.NavigatorPlot[0][0].xDateTime;
                var endDate = viewModel.NavigatorPlot[0][viewModel.NavigatorPlot[0].Count - 1].xDateTime;
                bool vertical = (e.Key == Key.Up || e.Key == Key.Down);
                int direction = (e.Key == Key.Left || e.Key == Key.Down) ? -1 : 1;
                ZoomPanUtility.ZoomAndPan(this, startDate, endDate, direction, vertical);
                DelayedDrawAnnotations(1000);
            }
        }

        private void DateTimeAxis_ActualRangeChanged(object? sender, ActualRangeChangedEventArgs e) {
            DateTime start = (DateTime)e.ActualMinimum;
            DateTime end = (DateTime)e.ActualMaximum;
        }

        /// <summary>
        /// The bounds test is strict, so a pointer exactly on the clip edge counts as outside. Keys
        /// that are not arrows reach ProcessKeyDown and are ignored there.
        /// </summary>
        private void Chart_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
            var mousePosition = System.Windows.Input.Mouse.GetPosition(chart);
            var bounds = this.chart.SeriesClipRect;
            if (mousePosition.X > bounds.Left && mousePosition.X < bounds.Right &&
                mousePosition.Y > bounds.Top && mousePosition.Y < bounds.Bottom) {
                if (e.Key == Key.Right || e.Key == Key.Left) {
                    TrackBallBehavior.ProcessRightLeftArrowKeys(e);
                    return;
                }
            }
            ProcessKeyDown(e);
        }

        private void ContextMenuItem_AddTextNote(object sender, RoutedEventArgs e) {
            // A null result means no note was made, and the record is left unmodified.
            MeterAnnotation? newNote = LDAnnotation.AddNoteToChart(chart, viewModel!.AnnotationLocation);

            if (newNote != null) {
                viewModel.HvmRecord.MeterNotesList.Add(newNote);
                viewModel.HvmRecord.IsModified = true;
                LDAnnotation.InsertNoteIntoPlot(viewModel.HvmRecord, chart, newNote);
            }
        }

        private void MenuItem_OnClick(object sender, RoutedEventArgs e) {

        }

        private void RangeNavigator_ValueChanged(object? sender, EventArgs e) {
            // Each value change starts a new one-shot timer, so every change is followed by a
            // redraw after 1000 ms.
            DelayedDrawAnnotations(1000);
        }

        //Import the user32.dll
        [DllImport("User32.dll")]
        private static extern bool SetCursorPos(int x, int y);
    }
}
