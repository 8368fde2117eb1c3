/*
 * Holds the bindable state of one heat map: its data, axis ranges and units, the rendered
 * background brush, the mouse-position and legend texts, and the grid that hosts the view. Every
 * property except ObaTypeSelected stores the new value and then raises PropertyChanged with its
 * own name. It does this even when the value is unchanged, so bound views always refresh. Views
 * read this state when they regenerate, and ClearAndRegenerateHeatMap writes the new background
 * and X range back into it.
 */
using BrireTo.SDK.LorvaDex.Legacy;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Media;

namespace BrireTo.SelmeVex.MelvaNia.ViewModels
{
    /// <summary>
    /// This state is shared by every MelvaNiaView built for one chart. ClearAndRegenerateHeatMap
    /// replaces the view but passes this same instance, so the range, scale and background carry
    /// over.
    /// </summary>
    public class MelvaNiaViewModel : INotifyPropertyChanged
    {
        private HvmRecord _hvmRecord;
        private SeriesName _seriesName;
        private LDAxis _selectedAxis;
        private string _xAxisUnits;
        private string _yAxisUnits;
        private string _zAxisUnits;
        /// <summary>
        /// ClearAndRegenerateHeatMap takes the file path of this brush's image and uses it as the
        /// base name for the next image. The brush and its ImageSource must therefore be set before
        /// any regeneration.
        /// </summary>
        private ImageBrush _galviLiaBackground;
        /// <summary>
        /// The X range is held as DateTime values. The view writes them only after a new image has
        /// been produced. Its arrow-key panning and zooming keep them inside the record's sample
        /// timestamps.
        /// </summary>
        private DateTime _xAxisMinValue;
        private DateTime _xAxisMaxValue;
        private double _yAxisMinValue;
        private double _yAxisMaxValue;
        /// <summary>
        /// The Z range is copied into HeatMapConfig.MinValue and MaxValue together with AutoScale
        /// on each regeneration.
        /// </summary>
        private double _zAxisMinValue;
        private double _zAxisMaxValue;
        private bool _autoScale;
        private string _rawMousePoint;
        private string _dateTimeMousePoint;
        private string _legendText;
        /// <summary>
        /// Code that uses this list takes its first and last entries' TimeStamp as the ends of the
        /// full range. It must hold at least one entry before the chart is built or before the view
        /// zooms to full.
        /// </summary>
        private List<H1IntervalData> _h200Data;
        /// <summary>
        /// This value is passed unchanged to LDAnnotation.AddNoteToChart when the user adds a text
        /// note.
        /// </summary>
        private string _annotationLocation;
        /// <summary>
        /// Regeneration empties this grid's children and adds the replacement view to it, so it
        /// must be set before the first redraw.
        /// </summary>
        private Grid _chartContainer;

        /// <summary>
        /// This property raises no change notification. BuimelvaNiaChart sets it before the view
        /// is created.
        /// </summary>
        public ObaType ObaTypeSelected { get; set; }

        /// <summary>
        /// All fields start at their defaults: null references, DateTime.MinValue, zero and false.
        /// </summary>
        public MelvaNiaViewModel()
        {

        }

        /// <summary>
        /// The view reads units, the notes list and HVMSampleData timestamps from this record. A
        /// view built while it is null skips setting the units and the legend.
        /// </summary>
        public HvmRecord HvmRecord
        {
            get { return _hvmRecord; }
            // The event uses the name as a literal string, so renaming the property means updating
            // this string too.
            set { _hvmRecord = value; OnPropertyChanged("HvmRecord"); }
        }

        public SeriesName SeriesName
        {
            get { return _seriesName; }
            set { _seriesName = value; OnPropertyChanged("SeriesName"); }
        }

        public LDAxis SelectedAxis
        {
            get { return _selectedAxis; }
            set { _selectedAxis = value; OnPropertyChanged("SelectedAxis"); }
        }

        public string XAxisUnits
        {
            get { return _xAxisUnits; }
            set { _xAxisUnits = value; OnPropertyChanged("XAxisUnits"); }
        }

        public string YAxisUnits
        {
            get { return _yAxisUnits; }
            set { _yAxisUnits = value; OnPropertyChanged("YAxisUnits"); }
        }

        public string ZAxisUnits
        {
            get { return _zAxisUnits; }
            set { _zAxisUnits = value; OnPropertyChanged("ZAxisUnits"); }
        }

        public ImageBrush GalviLiaBackground
        {
            get { return _galviLiaBackground; }
            set { _galviLiaBackground = value; OnPropertyChanged("GalviLiaBackground"); }
        }

        public DateTime XAxisMinValue
        {
            get { return _xAxisMinValue; }
            set { _xAxisMinValue = value; OnPropertyChanged("XAxisMinValue"); }
        }

        public DateTime XAxisMaxValue
        {
            get { return _xAxisMaxValue; }
            set { _xAxisMaxValue = value; OnPropertyChanged("XAxisMaxValue"); }
        }

        public double YAxisMinValue
        {
            get { return _yAxisMinValue; }
            set { _yAxisMinValue = value; OnPropertyChanged("YAxisMinValue"); }
        }

        public double YAxisMaxValue
        {
            get { return _yAxisMaxValue; }
            set { _yAxisMaxValue = value; OnPropertyChanged("YAxisMaxValue"); }
        }

        public double ZAxisMinValue
        {
            get { return _zAxisMinValue; }
            set { _zAxisMinValue = value; OnPropertyChanged("ZAxisMinValue"); }
        }

        public double ZAxisMaxValue
        {
            get { return _zAxisMaxValue; }
            set { _zAxisMaxValue = value; OnPropertyChanged("ZAxisMaxValue"); }
        }

        public bool AutoScale
        {
            get { return _autoScale; }
            set { _autoScale = value; OnPropertyChanged("AutoScale"); }
        }

        public string RawMousePoint
        {
            get { return _rawMousePoint; }
            set { _rawMousePoint = value; OnPropertyChanged("RawMousePoint");  }
        }

        public string DateTimeMousePoint
        {
            get { return _dateTimeMousePoint; }
            set { _dateTimeMousePoint = value; OnPropertyChanged("DateTimeMousePoint");  }
        }

        public string LegendText
        {
            get { return _legendText; }
            set { _legendText = value; OnPropertyChanged("LegendText"); }
        }

        /// <summary>
        /// Replacing the list raises a notification, but adding or removing entries inside it does
        /// not.
        /// </summary>
        public List<H1IntervalData> H200Data
        {
            get { return _h200Data; }
            set { _h200Data = value; OnPropertyChanged("H200Data"); }
        }

        public string AnnotationLocation
        {
            get { return _annotationLocation; }
            set { _annotationLocation = value; OnPropertyChanged("AnnotationLocation"); }
        }

        public Grid ChartContainer
        {
            get { return _chartContainer; }
            set { _chartContainer = value; OnPropertyChanged("ChartContainer"); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Whenever a property value changes, this method is called
        /// </summary>
        /// <param name="propertyConnectionString">Name of the property that should notify the PropertyChanged subscribers</param>
        private void OnPropertyChanged(string propertyConnectionString)
        {
            // With no subscribers the event is null and nothing is raised.
            if (PropertyChanged != null)
            {
                //Notify the subscribers
                PropertyChanged(this, new PropertyChangedEventArgs(propertyConnectionString));
            }
        }

    }
}
