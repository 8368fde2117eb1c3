using System.ComponentModel;
using Syncfusion.UI.Xaml.Charts;
using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Linq;
using System.Collections.ObjectModel;
using BrireTo.SelmeVex.GalviLia.Models;
using BrireTo.SelmeVex.GalviLia.Behaviors;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Interface;
using System.Runtime.Versioning;

namespace BrireTo.SelmeVex.GalviLia.ViewModels
{
    /// <summary>
    /// ViewModel class for charts.
    /// </summary>
    [SupportedOSPlatform("windows10.0.19041")]
    public class GalviLiaViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Method that is called to modify data, but not to include it in the current data view.
        /// </summary>
        /// <param name="index">The index of the row to be modified.</param>
        /// <param name="metric">The metric to be modified.</param>
        /// <param name="excluded">List of all modifications that shouldn't be affected by this modification.</param>
        /// <param name="value">The current value.</param>
        /// <returns>Method returns whether or not to change value.</returns>
        public delegate bool EditBandModifier(int index, int metric, List<EditBand> excluded, ref double value);

        /// <summary>
        /// List of EditBands to contain strip lines and the completed out line tracking those strip lines
        /// </summary>
        public List<EditBand> EditBandsList;

        /// <summary>
        /// Copy of DataList until filters are applied
        /// </summary>
        public List<TimeHistPointModel> datalist { get; private set; }

        /// <summary>
        /// Modified Copy of DataList.
        /// </summary>
        public List<TimeHistPointModel> modifieddatalist { get; private set; }

        /// <summary>
        /// X-Axis Units.
        /// </summary>
        public string XAxisUnits { get; set; }

        /// <summary>
        /// Y-Axis Units.
        /// </summary>
        public string YAxisUnits { get; set; }

        /// <summary>
        /// Controls the plotting of navigator
        /// </summary>
        public List<bool> plotAvailable;

        /// <summary>
        /// Dictionary mapping the visible metric index to the column in HvmManager.
        /// </summary>
        public Dictionary<int, int> metricColumnMapping = [];

        /// <summary>
        /// List of bool tracking whether a series is a visible or not.
        /// </summary>
        private List<bool> plotVisibility = [];

        /// <summary>
        /// Full time range of the data.
        /// </summary>
        private TimeSpan fullRange = TimeSpan.MinValue;

        /// <summary>
        /// If edit bands are alowed or not
        /// </summary>
        public bool EditBandsAllowed { get; set; }

        /// <summary>
        /// Bool that tracks if editing new bands or existing one.
        /// </summary>
        public bool editingExistingBand;

        /// <summary>
        /// Index of the selected strip line.
        /// </summary>
        public int selectedStripline { get; set; }

        /// <summary>
        /// Not a strip line value.
        /// </summary>
        public int NOT_A_STRIPLINE { get => 999; }

        /// <summary>
        /// The list of datapoints for the Chart and navigator.
        /// </summary>
        public List<TimeHistPointModel> chartDataSeries;

        /// <summary>
        /// List that holds the data series name. 
        /// </summary>
        public List<string> SeriesName { get; set; }

        /// <summary>
        /// Device Record
        /// </summary>
        public HvmRecord HvmRecord;

        /// <summary>
        /// List of lists of datapoints for chart plot.
        /// </summary>
        public List<IList<TimeHistDataPoint>> plotList { get; set;}

        /// <summary>
        /// List of lists of datapoints for navigator plot.
        /// </summary>
        public List<ObservableCollection<TimeHistDataPoint>> NavigatorPlot { get; set; }

        /// <summary>
        /// Raised when rows are excluded from or included back into the record.
        /// </summary>
        public event ExcludeAction ExcludeRows;

        /// <summary>
        /// Raised when rows of the record are modified by an offset.
        /// </summary>
        public event ModifyAction ModifyRows;

        /// <summary>
        /// Backing field for RawMousePoint.
        /// </summary>
        private String _rawMousePoint;

        /// <summary>
        /// Backing field for AnnotationLocation.
        /// </summary>
        private String _annotationLocation;

        /// <summary>
        /// Backing field for DateTimeMousePoint.
        /// </summary>
        private String _dateTimeMousePoint;

        /// <summary>
        /// INotifySet of RawMousePoint.
        /// </summary>
        public String RawMousePoint
        {
            get { return _rawMousePoint; }
            set
            {
                _rawMousePoint = value;
                OnPropertyChanged(nameof(this.RawMousePoint));
            }
        }

        /// <summary>
        /// INotifyset of AnnotationLocation.
        /// </summary>
        public String AnnotationLocation
        {
            get { return _annotationLocation; }
            set
            {
                _annotationLocation = value;
                OnPropertyChanged(nameof(this.AnnotationLocation));
            }
        }

        /// <summary>
        /// INotifyset of DateTimeMousePoint.
        /// </summary>
        public String DateTimeMousePoint
        {
            get { return _dateTimeMousePoint; }
            set
            {
                _dateTimeMousePoint = value;
                OnPropertyChanged(nameof(this.DateTimeMousePoint));
            }
        }

        /// <summary>
        /// Backing variable for NavigatorVisible.
        /// </summary>
        private bool _navigatorVisible;

        /// <summary>
        /// Indicates whether the navigator is visible.
        /// </summary>
        public bool NavigatorVisible
        {
            get { return _navigatorVisible; }
            set
            {
                _navigatorVisible = value;
                OnPropertyChanged(nameof(this.NavigatorVisible));
            }
        }

        /// <summary>
        /// Backing variable for LegendVisible.
        /// </summary>
        private bool _legendVisible;

        /// <summary>
        /// Indicates whether the regular legend is visible.
        /// </summary>
        public bool LegendVisible
        {
            get { return _legendVisible; }
            set
            {
                _legendVisible = value;
                OnPropertyChanged(nameof(this.LegendVisible));
            }
        }

        /// <summary>
        /// Backing field for GalviLiaBackground.
        /// </summary>
        private ImageBrush _galviLiaBackground;

        /// <summary>
        /// Background to apply to the plot area of the chart control.
        /// </summary>
        public ImageBrush GalviLiaBackground
        {
            get { return _galviLiaBackground; }
            set
            {
                _galviLiaBackground = value;
                OnPropertyChanged(nameof(this.GalviLiaBackground));
            }
        }

        /// <summary>
        /// PropertyChanged event handler.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Simple method for firing PropertyChanged event.
        /// </summary>
        /// <param name="propertyConnectionString">Name of the changed property.</param>
        private void OnPropertyChanged(string propertyConnectionString)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyConnectionString));
        }

        /// <summary>
        /// The maximum value on the Y-axis of the times-series graph.
        /// </summary>
        public double? GraphMax { get; set; }

        /// <summary>
        /// Creates a new instance of GalviLiaViewModel using the specified paramters.
        /// </summary>
        /// <param name="record">Record</param>
        /// <param name="dataStructure">The data to the display in this control.</param>
        /// <param name="seriesName">The names of the data series.</param>
        public GalviLiaViewModel(HvmRecord record, List<TimeHistPointModel> dataStructure, List<string> seriesName)
        {
            this.datalist = new List<TimeHistPointModel>(dataStructure);
            // This is the caller's own list, not a copy. The exclude paths clear and refill it, so
            // they change the caller's list too. datalist above is a separate list holding the
            // same rows.
            this.modifieddatalist = (dataStructure);
            // Null and empty names are dropped, so SeriesName is indexed by visible series, not by
            // record column.
            this.SeriesName = seriesName.Where(n => !string.IsNullOrEmpty(n)).ToList();
            // Starts with no strip line selected.
            this.selectedStripline = NOT_A_STRIPLINE;
            this.NavigatorVisible = true;
            this.LegendVisible = true;
            
            // With no rows, plotAvailable and plotList stay null and metricColumnMapping stays
            // empty.
            if (datalist.Count > 0)
            {
                // The capacity argument only reserves space. The list holds exactly the eight
                // flags added below, whatever the metric count, and the offset loops read it by
                // metric position. Even positions are always plottable.
                this.plotAvailable = new List<bool>(datalist[0].Metrics.Count());
                this.plotAvailable.Add(true);
                this.plotAvailable.Add(false);
                this.plotAvailable.Add(true);
                this.plotAvailable.Add(false);
                this.plotAvailable.Add(true);
                this.plotAvailable.Add(false);
                this.plotAvailable.Add(true);
                this.plotAvailable.Add(false);
                // With store peak on, the odd positions become plottable as well.
                if (record.StorePeak == StorePeakEn.Peak)
                {
                    this.plotAvailable[1] = true;
                    this.plotAvailable[3] = true;
                    this.plotAvailable[5] = true;
                    this.plotAvailable[7] = true;
                }
                int j = 0;
                for (int i = 0; i < seriesName.Count; i++)
                {
                    if (String.IsNullOrEmpty(seriesName[i]))
                    {
                        continue;
                    }

                    // Maps each compacted series index back to its position in seriesName.
                    // Example: names A, (empty), B give 0 to 0 and 1 to 2.
                    this.metricColumnMapping[j++] = i;
                }
                // create initial dictionary of lists
                int count = datalist[0].Metrics.Count();
                this.plotList = new List<IList<TimeHistDataPoint>>();
                this.NavigatorPlot = new List<ObservableCollection<TimeHistDataPoint>>();
                // Adds one empty list per metric of the first row.
                for (int i = 0; i < count; i++)
                {
                    List<TimeHistDataPoint> l = new List<TimeHistDataPoint>();
                    this.plotList.Add(l);
                }
            }
            
            // Must be set before LoadNavigatorPlot, which reads HvmRecord.OverloadThreshold.
            HvmRecord = record;

            LoadNavigatorPlot();

            // The Y-axis cap applies only to HVM100 records with OverUnder above 0. Otherwise
            // GraphMax stays null.
            if (record.OverUnder > 0 && record.DeviceType == HvmType.HVM100)
            {
                this.GraphMax = record.OverloadThreshold;
            }
            else
            {
                this.GraphMax = null;
            }

            this.EditBandsList = new List<EditBand>();
        }

        /// <summary>
        /// Loads the navigator plot.
        /// </summary>
        private void LoadNavigatorPlot()
        {

            ObservableCollection<TimeHistDataPoint> data = null;
            // Replaces the list created in the constructor.
            NavigatorPlot = new List<ObservableCollection<TimeHistDataPoint>>();
            // The navigator is a single series built from every row of datalist, using the
            // record's overload threshold.
            data = new ObservableCollection<TimeHistDataPoint>
                (BrireTo.SelmeVex.GalviLia.Utilities.DataReducer.ZipAndDownsampleData(datalist, 800, 0, 0, datalist.Count, HvmRecord.OverloadThreshold));
            

            NavigatorPlot.Add(data);
        }


        /// <summary>
        /// Reloads the navigator plot with a new size. Does nothing at present.
        /// </summary>
        /// <param name="newSize"></param>
        public void ReloadNavigatorPlot(int newSize)
        {

        }

        /// <summary>
        /// Returns the index in datalist corresponding to the value. Value corresponds to DateTime.
        /// </summary>
        /// <param name="val">Value</param>
        /// <param name="startLooking">Where should the search start.</param>
        /// <returns></returns>
        public int FindIndexOfValue(DateTime val, int startLooking = 0)
        {
            int index = 0;
            // datalist must hold at least one row, since datalist[n] is read below.
            int n = datalist.Count() - 1;
            // Both sides are truncated to whole seconds, so times within the same second compare
            // equal. A row at 10:00:01.700 matches a value of 10:00:01.200.
            val = RoundToSeconds(val);
            for (int i = startLooking; i < n; i++)
            {
                if (val >= RoundToSeconds(datalist[i].TimeStamp) && val < RoundToSeconds(datalist[i + 1].TimeStamp))
                {
                    index = i;
                    break;
                }
            }

            // Any value at or after the last row maps to the last index. A value before the first
            // row, or one not found from startLooking onward, returns 0 rather than startLooking.
            if (val >= RoundToSeconds(datalist[n].TimeStamp))
            {
                index = n;
            }
            return index;
        }

        /// <summary>
        /// Rounds off the datetime value to seconds.
        /// </summary>
        /// <param name="value">Value</param>
        /// <returns></returns>
        private DateTime RoundToSeconds(DateTime value)
        {
            // Truncates rather than rounds: 12:00:05.900 becomes 12:00:05. Only the whole
            // milliseconds are removed, so any ticks finer than a millisecond stay.
            return value.AddMilliseconds(-value.Millisecond);
        }

        /// <summary>
        /// Applies the edit mode to the data. This method considers all the exisitng edit bands to preserve them, and the new one. Prioritizing the edit bands based on its timestamp.
        /// </summary>
        /// <param name="eb">Edit band.</param>
        public void ApplyEditBand(EditBand eb)
        {
            //Make sure included is the correct size
            if (included == null)
            {
                included = new int[datalist.Count];
            }

            // bstart and bstop index datalist, while start and stop index HvmRecord.HVMSampleData,
            // the full dataset. Only start and stop are sent to ExcludeRows.
            int start = 0, stop = 0;
            int bstart = 0, bstop = 0;
            //Find start and stop indexes
            FindStartAndEndIndexes(eb, datalist, 0, out bstart, out bstop);
            FindStartAndEndIndexes(eb, HvmRecord.HVMSampleData, 0, out start, out stop);

            if (eb.BandType == EditBandType.Exclusion)
            {
                // The filtered list is rebuilt from scratch in datalist order rather than edited
                // in place.
                this.modifieddatalist.Clear();

                // The exclude range is half-open and ends at bstop - 1, while the offset loops
                // below include bstop.
                for (int i = bstart; i < bstop; i++)
                {
                    included[i]++;
                }

                for (int i = 0; i < included.Length; i++)
                {
                    //Meaning not included by anything
                    if (included[i] == 0)
                    {
                        this.modifieddatalist.Add(datalist[i]);
                    }
                }

                //Notify the record to also modify excludes on full dataset.
                ExcludeAction r = ExcludeRows;
                // Tells the record to exclude the same span of the full dataset; true means add.
                r?.Invoke(start, stop, true);
            }
            else
            {
                // The event is copied to a local before the null check, so the handler cannot
                // change between the check and the call.
                ModifyAction r = ModifyRows;
                if (r == null)
                {
                    // Without a ModifyRows handler, the offset is added in place to each plottable
                    // metric. RemoveEditBand subtracts the same offset, so applying and then
                    // removing a band restores the value up to floating-point rounding.
                    for (; bstart <= bstop; bstart++)
                    {
                        for (int f = 0; f < datalist[bstart].Metrics.Length; f++)
                        {
                            if (plotAvailable[f] == false)
                            {
                                continue;
                            }

                            datalist[bstart].Metrics[f] += eb.StripLine.Offset;
                        }
                    }
                }
                else
                {
                    //We want to return what the values will be so we can modify the exported data.
                    using (IDataRange metricsToModify = r.Invoke(-1, bstart, bstop, true, (float)eb.StripLine.Offset, DeviceType.Hvm, false, false))
                    {
                        // ModifyRows receives page -1, the datalist range and the offset as a
                        // float. The returned range is disposed when the using block ends, so it
                        // must be fully read inside it.
                        for (; bstart <= bstop; bstart++)
                        {
                            for (int f = 0; f < datalist[bstart].Metrics.Length; f++)
                            {
                                if (plotAvailable[f] == false)
                                {
                                    continue;
                                }

                                // Rows of the returned range are read one past the datalist index,
                                // and columns through metricColumnMapping. Example: metric 1
                                // mapped to column 2, at row 5, reads [6, 2]. The value is
                                // overwritten rather than added to, so datalist ends up holding
                                // what ModifyRows returned.
                                datalist[bstart].Metrics[f] = metricsToModify[bstart + 1, metricColumnMapping[f]];
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Removes the edit mode from the data. This method considers all exisiting edit bands.
        /// </summary>
        /// <param name="eb">Edit Band</param>
        public void RemoveEditBand(EditBand eb)
        {
            //Make sure included is the correct size
            if (included == null)
            {
                included = new int[datalist.Count];
            }

            // The names are the reverse of ApplyEditBand here: start and stop index datalist, and
            // bstart and bstop index HvmRecord.HVMSampleData.
            int start = 0, stop = 0;
            int bstart = 0, bstop = 0;
            //Find start and stop indexes
            FindStartAndEndIndexes(eb, datalist, 0, out start, out stop);
            FindStartAndEndIndexes(eb, this.HvmRecord.HVMSampleData, 0, out bstart, out bstop);

            if (eb.BandType == EditBandType.Exclusion)
            {
                this.modifieddatalist.Clear();

                for (int i = start; i < stop; i++)
                {
                    // Removing a band that was never applied drives the count below 0. Such rows
                    // stay hidden, because only a count of 0 shows.
                    included[i]--;
                }


                for (int i = 0; i < included.Length; i++)
                {
                    //Meaning not included by anything
                    if (included[i] == 0)
                    {
                        this.modifieddatalist.Add(datalist[i]);
                    }
                }

                //Notify the record to also modify excludes on full dataset.
                ExcludeAction r = ExcludeRows;
                // False asks the record to include the span again.
                r?.Invoke(bstart, bstop, false);
            }
            else
            {
                ModifyAction r = ModifyRows;
                if (r == null)
                {
                    for (; start <= stop; start++)
                    {
                        for (int f = 0; f < datalist[start].Metrics.Length; f++)
                        {
                            if (plotAvailable[f] == false)
                            {
                                continue;
                            }

                            datalist[start].Metrics[f] -= eb.StripLine.Offset;
                        }
                    }
                }
                else
                {
                    //We want to return what the values will be so we can modify the exported data.
                    using (IDataRange metricsToModify = r.Invoke(-1, start, stop, false, (float)eb.StripLine.Offset, DeviceType.Hvm, false, false))
                    {
                        for (; start <= stop; start++)
                        {
                            for (int f = 0; f < datalist[start].Metrics.Length; f++)
                            {
                                if (plotAvailable[f] == false)
                                {
                                    continue;
                                }

                                datalist[start].Metrics[f] = metricsToModify[start + 1, metricColumnMapping[f]];
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Applies all the edit bands in this.EditBandsList to the HVMRecord
        /// so that the edit bands are persisted and can be read in again in the future.
        /// </summary>
        public void ApplyEditBandsToHVMRecord()
        {
            List<EditBandData> convertedBands = new List<EditBandData>();
            if (this.EditBandsList.Count > 0)
            {
                foreach (EditBand eb in this.EditBandsList)
                {
                    // Each band's ToolTip must be a ContentControl whose Content is a string, or
                    // this line throws.
                    convertedBands.Add(new EditBandData()
                                        { EditBadType = (int)eb.BandType,
                                        Tooltip = (string)((System.Windows.Controls.ContentControl)eb.ToolTip).Content,
                                        Width = eb.StripLine.Width, 
                                        Start = eb.StripLine.Start, 
                                        Offset = eb.StripLine.Offset });
                }
            }
            // The commit runs even when there are no bands, passing an empty list.
            this.HvmRecord.CommitEditBandsToRecord(convertedBands);
        }


        /// <summary>
        /// Per-row count of the exclude bands covering each row of datalist. A row appears in
        /// modifieddatalist only while its count is exactly 0, so overlapping bands stack: a row
        /// under two bands needs both removed before it reappears. It is sized from datalist.Count
        /// on first use and never resized.
        /// </summary>
        private int[] included = null;

        /// <summary>
        /// Finds the start and stop of the given edit band based on the start and stop date times.
        /// </summary>
        /// <param name="editBand">Edit Band.</param>
        /// <param name="data">The list of time history points to search.</param>
        /// <param name="metric">The metric to get the values.</param>
        /// <param name="startIndex">Output parameter. The start index.</param>
        /// <param name="endIndex">Output parameter. The end index.</param>
        private void FindStartAndEndIndexes(EditBand editBand, IList<TimeHistPointModel> data, int metric, out int startIndex, out int endIndex)
        {
            // The band end is Start plus Width, so Width must be in the same units as Start.
            // Timestamps are compared exactly here, with no truncation to seconds.
            DateTime start = editBand.StripLine.Start.FromOADate();
            DateTime end = (editBand.StripLine.Start + editBand.StripLine.Width).FromOADate();
            int topIndex = data.Count;
            int bottomIndex = 0;

            // Binary search for the band start. It ends on an exact timestamp match, otherwise on
            // the last row earlier than the target, or on 0 when the target precedes every row.
            // Example: with rows at seconds 0 to 4 and a target of 2.5, it settles on index 2.
            startIndex = (topIndex - bottomIndex) / 2 + bottomIndex;
            while (topIndex - bottomIndex > 0 && startIndex > bottomIndex)
            {
                if (FindPoint(data[startIndex].TimeStamp, start, ref startIndex, ref topIndex, ref bottomIndex))
                {
                    break;
                }
            }

            // The end search looks only at or after startIndex, so endIndex is never below
            // startIndex.
            bottomIndex = startIndex;
            topIndex = data.Count;

            endIndex = (topIndex - bottomIndex) / 2 + bottomIndex;
            while (topIndex - bottomIndex > 0 && endIndex > bottomIndex)
            {
                if (FindPoint(data[endIndex].TimeStamp, end, ref endIndex, ref topIndex, ref bottomIndex))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Finds the start and stop of the given edit band based on the start and stop date times.
        /// </summary>
        /// <param name="editBand">Edit Band.</param>
        /// <param name="data">The list of time history points to search.</param>
        /// <param name="metric">The metric to get the values.</param>
        /// <param name="startIndex">Output parameter. The start index.</param>
        /// <param name="endIndex">Output parameter. The end index.</param>
        private void FindStartAndEndIndexes(EditBand editBand, IList<H1IntervalData> data, int metric, out int startIndex, out int endIndex)
        {
            DateTime start = editBand.StripLine.Start.FromOADate();
            DateTime end = (editBand.StripLine.Start + editBand.StripLine.Width).FromOADate();
            int topIndex = data.Count;
            int bottomIndex = 0;
            startIndex = (topIndex - bottomIndex) / 2 + bottomIndex;
            while (topIndex - bottomIndex > 0 && startIndex > bottomIndex)
            {
                if (FindPoint(data[startIndex].TimeStamp, start, ref startIndex, ref topIndex, ref bottomIndex))
                {
                    break;
                }
            }

            bottomIndex = startIndex;
            topIndex = data.Count;
            endIndex = (topIndex - bottomIndex) / 2 + bottomIndex;
            while (topIndex - bottomIndex > 0 && endIndex > bottomIndex)
            {
                if (FindPoint(data[endIndex].TimeStamp, end, ref endIndex, ref topIndex, ref bottomIndex))
                {
                    break;
                }
            }
        }

        //Tests whether or not a given location is the correct point.
        private static bool FindPoint(DateTime TimeStamp, DateTime start, ref int index, ref int searchWindowTop, ref int searchWindowLowest)
        {
            int check = DateTime.Compare(TimeStamp, start);
            if (check > 0)
            {
                searchWindowTop = index;
            }
            else if (check < 0)
            {
                searchWindowLowest = index;
            }
            else
            {
                // Only an exact timestamp match ends the search early.
                return true;
            }

            // The callers' loops stop once index falls back onto the lower bound, which happens
            // when the window is one row wide.
            index = (searchWindowTop - searchWindowLowest) / 2 + searchWindowLowest;
            return false;
        }

        /// <summary>
        /// Validates that value is within the allowed range.
        /// </summary>
        /// <param name="value">Value</param>
        /// <param name="lowVal">Lower bound for value.</param>
        /// <param name="highVal">Higher bound for value.</param>
        /// <returns></returns>
        private double ValidateValue(double value, double lowVal, double highVal)
        {
            value = value > highVal ? highVal : value;
            // The lower bound is applied last, so if lowVal exceeds highVal the result is lowVal.
            // Example: 12 with bounds 0 and 10 gives 10.
            value = value < lowVal ? lowVal : value;
            return value;
        }

        /// <summary>
        /// Creates a threshold band strip line.
        /// </summary>
        /// <param name="header">Label of the band.</param>
        /// <param name="min">Lower bound of the band.</param>
        /// <param name="max">Upper bound of the band.</param>
        /// <param name="color">Background of the band.</param>
        public ChartStripLine InsertThresholdBand(string header, double min, double max, Brush color = null)
        {
            ChartStripLine ldStripline = new ChartStripLine();

            if (color == null)
            {
                ldStripline.Background = new SolidColorBrush(Colors.LightSalmon);
            }
            else 
            {
                ldStripline.Background = color;
            }
            // Opacity is set on the brush that was passed in, so the caller's brush changes too. A
            // frozen brush, such as one from Brushes, throws here.
            ldStripline.Background.Opacity = .2;
            ldStripline.Start = min;
            ldStripline.Width = max - min;
            // Width is in axis units, not pixels. Example: min 60 and max 85 give a band of width
            // 25.
            ldStripline.IsPixelWidth = false;
            ldStripline.Label = new FormattedText(header, System.Globalization.CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight, new Typeface("Arial"), 14.0, Brushes.Plum, Tools.WinSpecific.Utilities.DpiUtilities.PixelsPerDip).Text;
            ldStripline.LabelHorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            return ldStripline;
        }
    }
}
