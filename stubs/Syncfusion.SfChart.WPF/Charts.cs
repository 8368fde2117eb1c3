// Stand-in for Syncfusion.SfChart.WPF (commercial, not served by any registry here): plain chart
// controls that hold what the code gives them and draw nothing, with only the members the suite calls.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

[assembly: System.Windows.Markup.XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.UI.Xaml.Charts")]

namespace Syncfusion.UI.Xaml.Charts
{
    public enum CoordinateUnit { Pixel, Axis }

    public enum ToolTipLabelPlacement { Left, Right, Top, Bottom, OffsetWithPointer }

    public enum ChartDock { Left, Top, Right, Bottom, Floating }

    public struct DoubleRange
    {
        public DoubleRange(double start, double end) { Start = start; End = end; }
        public double Start { get; }
        public double End { get; }
        public double Delta => End - Start;
    }

    public class ActualRangeChangedEventArgs : EventArgs
    {
        public object ActualMinimum { get; set; }
        public object ActualMaximum { get; set; }
    }

    public class ChartStripLine : FrameworkElement
    {
        public double Start { get; set; }
        public double Width { get; set; }
        public bool IsPixelWidth { get; set; }
        public Brush Background { get; set; }
        public Brush BorderBrush { get; set; }
        public Thickness BorderThickness { get; set; }
        public object Label { get; set; }
        public HorizontalAlignment LabelHorizontalAlignment { get; set; }
        public VerticalAlignment LabelVerticalAlignment { get; set; }
    }

    public class ChartStripLines : ObservableCollection<ChartStripLine> { }

    public class LabelStyle
    {
        public FontFamily FontFamily { get; set; }
        public double FontSize { get; set; }
    }

    public abstract class ChartAxis : Control
    {
        public static readonly DependencyProperty HeaderProperty =
            DependencyProperty.Register(nameof(Header), typeof(object), typeof(ChartAxis));
        public object Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
        public LabelStyle LabelStyle { get; set; }
        public string LabelFormat { get; set; }
        public double TickLineSize { get; set; }
        public bool ShowGridLines { get; set; } = true;
        public Style MajorGridLineStyle { get; set; }
        public Style MinorGridLineStyle { get; set; }
        public bool EnableAutoIntervalOnZooming { get; set; }
        public ChartStripLines StripLines { get; } = new ChartStripLines();
        public double ZoomPosition { get; set; }
        public double ZoomFactor { get; set; } = 1;
        public DoubleRange VisibleRange { get; set; } = new DoubleRange(0, 1);
        public event EventHandler<ActualRangeChangedEventArgs> ActualRangeChanged;
    }

    public abstract class ChartAxisBase2D : ChartAxis { }

    public abstract class RangeAxisBase : ChartAxisBase2D { }

    public class NumericalAxis : RangeAxisBase
    {
        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register(nameof(Minimum), typeof(double?), typeof(NumericalAxis));
        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register(nameof(Maximum), typeof(double?), typeof(NumericalAxis));
        public double? Minimum { get => (double?)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
        public double? Maximum { get => (double?)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
    }

    public class LogarithmicAxis : RangeAxisBase
    {
        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register(nameof(Minimum), typeof(double?), typeof(LogarithmicAxis));
        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register(nameof(Maximum), typeof(double?), typeof(LogarithmicAxis));
        public double? Minimum { get => (double?)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
        public double? Maximum { get => (double?)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
    }

    public class DateTimeAxis : RangeAxisBase
    {
        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register(nameof(Minimum), typeof(DateTime?), typeof(DateTimeAxis));
        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register(nameof(Maximum), typeof(DateTime?), typeof(DateTimeAxis));
        public DateTime? Minimum { get => (DateTime?)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
        public DateTime? Maximum { get => (DateTime?)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
    }

    public abstract class ChartSeriesBase : Control
    {
        public string Label { get; set; }
        public bool IsSeriesVisible { get; set; } = true;
        public IEnumerable ItemsSource { get; set; }
        public string XBindingPath { get; set; }
        public DataTemplate TrackBallLabelTemplate { get; set; }
        public bool EnableAnimation { get; set; }

        /// <summary>The stand-in holds no plotted points, so nothing is found.</summary>
        public void FindNearestChartPoint(Point point, out double x, out double y, out double stackedYValue)
        {
            x = double.NaN;
            y = double.NaN;
            stackedYValue = double.NaN;
        }
    }

    public abstract class ChartSeries : ChartSeriesBase { }

    public abstract class XyDataSeries : ChartSeries
    {
        public string YBindingPath { get; set; }
        public bool ShowEmptyPoints { get; set; }
    }

    public class FastLineSeries : XyDataSeries { }

    public class ChartSeriesCollection : ObservableCollection<ChartSeries> { }

    public class ChartPointInfo
    {
        public ChartSeries Series { get; set; }
        public string ValueX { get; set; }
        public string ValueY { get; set; }
        public System.Collections.Generic.List<object> SeriesValues { get; } = new System.Collections.Generic.List<object>();
    }

    public abstract class ChartBehavior : DependencyObject
    {
        public SfChart ChartArea { get; internal set; }
        public Canvas AdorningCanvas { get; } = new Canvas();
        protected internal virtual void OnMouseMove(MouseEventArgs e) { }
        protected internal virtual void OnKeyDown(KeyEventArgs e) { }
    }

    public class PositionChangedEventArgs : EventArgs
    {
        public ObservableCollection<ChartPointInfo> CurrentPointInfos { get; set; } = new ObservableCollection<ChartPointInfo>();
    }

    public class ChartTrackBallBehavior : ChartBehavior
    {
        public ObservableCollection<ChartPointInfo> PointInfos { get; } = new ObservableCollection<ChartPointInfo>();
        /// <summary>The stand-in tracks no pointer, so this is never raised.</summary>
        public event EventHandler<PositionChangedEventArgs> PositionChanged;
        protected virtual void OnPointerPositionChanged(Point point) { }
    }

    public class ChartBehaviorsCollection : ObservableCollection<ChartBehavior>
    {
        private readonly SfChart _chart;
        internal ChartBehaviorsCollection(SfChart chart) => _chart = chart;
        protected override void InsertItem(int index, ChartBehavior item)
        {
            item.ChartArea = _chart;
            base.InsertItem(index, item);
        }
    }

    public abstract class Annotation : ContentControl
    {
        public CoordinateUnit CoordinateUnit { get; set; } = CoordinateUnit.Axis;
        public bool CanResize { get; set; }
        public bool CanDrag { get; set; }
        public object ToolTipContent { get; set; }
        public ToolTipLabelPlacement ToolTipPlacement { get; set; }
        public bool ShowToolTip { get; set; }
        public int ToolTipShowDuration { get; set; }
        public object X1 { get; set; }
        public object X2 { get; set; }
        public object Y1 { get; set; }
        public object Y2 { get; set; }
    }

    public abstract class ShapeAnnotation : Annotation
    {
        public Brush Stroke { get; set; }
        public double StrokeThickness { get; set; }
    }

    public class LineAnnotation : ShapeAnnotation { }

    public class HorizontalLineAnnotation : LineAnnotation { }

    public class VerticalLineAnnotation : LineAnnotation { }

    public class ImageAnnotation : Annotation
    {
        public ImageSource ImageSource { get; set; }
    }

    public class AnnotationCollection : ObservableCollection<Annotation> { }

    public class ChartLegend : ItemsControl
    {
        public ChartDock DockPosition { get; set; } = ChartDock.Top;
    }

    public class ResizableScrollBar : Control { }

    public class SfChart : Control
    {
        public SfChart() => Behaviors = new ChartBehaviorsCollection(this);

        public static readonly DependencyProperty HeaderProperty =
            DependencyProperty.Register(nameof(Header), typeof(object), typeof(SfChart));
        public object Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }

        public ChartSeriesCollection Series { get; } = new ChartSeriesCollection();
        public ChartBehaviorsCollection Behaviors { get; }
        public AnnotationCollection Annotations { get; } = new AnnotationCollection();
        public ChartAxis PrimaryAxis { get; set; }
        public RangeAxisBase SecondaryAxis { get; set; }
        public object Legend { get; set; }

        public static readonly DependencyProperty AreaBackgroundProperty =
            DependencyProperty.Register(nameof(AreaBackground), typeof(Brush), typeof(SfChart));
        public Brush AreaBackground { get => (Brush)GetValue(AreaBackgroundProperty); set => SetValue(AreaBackgroundProperty, value); }

        public Rect SeriesClipRect => new Rect(0, 0, ActualWidth, ActualHeight);

        /// <summary>Maps a pixel position to an axis value over the axis' visible range.</summary>
        public double PointToValue(ChartAxis axis, Point point)
        {
            var range = axis?.VisibleRange ?? new DoubleRange(0, 1);
            bool vertical = axis != null && ReferenceEquals(axis, SecondaryAxis);
            double extent = vertical ? SeriesClipRect.Height : SeriesClipRect.Width;
            if (extent <= 0)
                return range.Start;
            double fraction = vertical ? 1 - point.Y / extent : point.X / extent;
            return range.Start + fraction * range.Delta;
        }

        /// <summary>Maps an axis value to a pixel position; the inverse of PointToValue.</summary>
        public double ValueToPoint(ChartAxis axis, double value)
        {
            var range = axis?.VisibleRange ?? new DoubleRange(0, 1);
            bool vertical = axis != null && ReferenceEquals(axis, SecondaryAxis);
            double extent = vertical ? SeriesClipRect.Height : SeriesClipRect.Width;
            if (range.Delta == 0)
                return 0;
            double fraction = (value - range.Start) / range.Delta;
            return vertical ? (1 - fraction) * extent : fraction * extent;
        }

        /// <summary>Writes the chart as rendered (the stand-in draws nothing but its own background).</summary>
        public void Save(Stream stream, BitmapEncoder encoder)
        {
            int width = Math.Max(1, (int)ActualWidth), height = Math.Max(1, (int)ActualHeight);
            var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(this);
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            encoder.Save(stream);
        }
    }

    public class SfDateTimeRangeNavigator : ContentControl
    {
        public Visibility LowerBarVisibility { get; set; }
        public double ZoomFactor { get; set; } = 1;
        public double ZoomPosition { get; set; }
        public bool ShowToolTip { get; set; }
        public IEnumerable ItemsSource { get; set; }
        public string XBindingPath { get; set; }
        public event EventHandler ValueChanged;
    }
}
