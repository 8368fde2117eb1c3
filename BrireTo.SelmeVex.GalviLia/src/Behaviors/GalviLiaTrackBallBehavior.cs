using System;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Input;
using Syncfusion.UI.Xaml.Charts;

namespace BrireTo.SelmeVex.GalviLia.Behaviors
{
    /// <summary>
    /// Trackball of the time-history chart: keeps the axis values under the pointer (valX as an OLE
    /// Automation date, valY in the chart's units) for the mouse behaviour, the zoom/pan utility and
    /// text notes. Left and Right step the trackball only through ProcessRightLeftArrowKeys.
    /// </summary>
    [SupportedOSPlatform("windows10.0.19041")]
    public class GalviLiaTrackBallBehavior : ChartTrackBallBehavior
    {
        public double valX { get; set; }
        public double valY { get; set; }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Moves the trackball one pixel left or right of the pointer when the pointer is inside the
        /// series clip rectangle.
        /// </summary>
        public void ProcessRightLeftArrowKeys(KeyEventArgs e)
        {
            if (e.Source is not SfChart chart || (e.Key != Key.Right && e.Key != Key.Left))
                return;
            Point pos = Mouse.GetPosition(chart);
            Rect clip = chart.SeriesClipRect;
            if (pos.X > clip.Left && pos.X < clip.Right && pos.Y > clip.Top && pos.Y < clip.Bottom)
            {
                var pt = new Point(pos.X - clip.Left + (e.Key == Key.Right ? 1 : -1), pos.Y - clip.Top);
                UpdateValues(pt);
                OnPointerPositionChanged(pt);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            Point m = e.GetPosition(AdorningCanvas);
            UpdateValues(new Point(m.X - ChartArea.SeriesClipRect.Left, m.Y - ChartArea.SeriesClipRect.Top));
        }

        private void UpdateValues(Point pt)
        {
            valX = ChartArea.PointToValue(ChartArea.PrimaryAxis, pt);
            valY = Math.Round(ChartArea.PointToValue(ChartArea.SecondaryAxis, pt), 5);
        }
    }
}
