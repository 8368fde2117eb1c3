/*
 * Turns the pointer position over a Syncfusion heat map into a time, a band index and a magnitude,
 * and writes them into the view model's legend and mouse-point strings. OnMouseMove converts the
 * pointer to axis values, matches the time with FindIndexOfValue and reads the magnitude through
 * FindMagnitude. ProcessRightLeftArrowKeys steps a shared index and sets a flag; the next
 * OnMouseMove then skips its work and clears the flag. The flag, index and counter are static, so
 * every instance of the behavior shares them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Windows.Input;
using System.Windows;
using Syncfusion.UI.Xaml.Charts;

using BrireTo.SelmeVex.MelvaNia.ViewModels;
using BrireTo.SelmeVex.VelmeRa.Utilities;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SelmeVex.MelvaNia.Behaviors
{
    [SupportedOSPlatform("windows10.0.19041")]
    public class HeatMapCrosshairBehavior : ChartTrackBallBehavior
    {
        /// <summary>
        /// Set by each arrow-key step; the next OnMouseMove clears it instead of recomputing the
        /// legend.
        /// </summary>
        private static bool keyDownEventInProgress = false;
        private static int loopCnt = 0;

        private static int index = -1; //setting this out of range so on first time through we can determine starting location based on
                                      //current cursor location
        public double valX { get; set; }
        public double valY { get; set; }

        public HeatMapCrosshairBehavior()
        {
            valX = 0;
            valY = 0;
        }

        /// <summary>
        /// Marks every key event handled, so the base trackball never reacts to keys.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Acts only when the pointer lies strictly inside the plot area. The first Right or Left
        /// after a mouse move seeds index from the cursor's data index plus or minus one, and later
        /// presses step it by one. With GetDataIndexOfCursor giving 0, a first Left yields -1,
        /// which is floored to 0. There is no upper bound.
        /// </summary>
        public void ProcessRightLeftArrowKeys(KeyEventArgs e)
        {
            keyDownEventInProgress = true;
            Point pt = new Point(0, 0);
            // The event source must be the SfChart; otherwise chart is null and reading
            // SeriesClipRect throws.
            SfChart chart = e.Source as SfChart;

            MelvaNiaViewModel viewModel = this.ChartArea.DataContext as MelvaNiaViewModel;
            Point pos = Mouse.GetPosition(chart);
            Rect seriesClipRect = chart.SeriesClipRect;
            if (pos.X > seriesClipRect.Left && pos.X < seriesClipRect.Right && pos.Y > seriesClipRect.Top && pos.Y < seriesClipRect.Bottom)
            {
                if (e.Key == Key.Right || e.Key == Key.Left)
                {
                    pos.X -= chart.SeriesClipRect.Left;
                    pos.Y -= chart.SeriesClipRect.Top;

                    // -1 means no key step has happened since OnMouseMove last reset it.
                    if (index == -1)
                    {
                        if (e.Key == Key.Right)
                        {
                            index = GetDataIndexOfCursor(chart, viewModel, pos) + 1;
                        }
                        else
                        {
                            index = GetDataIndexOfCursor(chart, viewModel, pos) - 1;
                        }
                    }
                    else if (index >= 0)
                    {
                        if (e.Key == Key.Right)
                        {
                            index = index + 1;
                        }
                        else
                        {
                            index = index - 1;
                        }
                    }
                    index = index < 0 ? 0 : index;
                    double x = 50;
                    double y = 50;
                    pt = new Point(x, y);
                    OnPointerPositionChanged(pt);

                    loopCnt++;
                }
            }
        }

        /// <summary>
        /// Asks the first series for the nearest chart point, so at least one series must exist.
        /// The local index it returns starts at 0 and is not changed.
        /// </summary>
        private int GetDataIndexOfCursor(SfChart chart, MelvaNiaViewModel Data, Point cursor)
        {

            double xdVal;
            double yVal;
            double yIndex;
            int index = 0;
            ChartSeriesBase series = this.ChartArea.Series[0];
            series.FindNearestChartPoint(cursor, out xdVal, out yVal, out yIndex);
            return index;
        }

        /// <summary>
        /// Needs a MelvaNiaViewModel as DataContext. The first move after a key step only clears
        /// the flag, so index survives that move and a later move resets it. Exceptions are logged
        /// and swallowed, which leaves the previous legend text in place.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (keyDownEventInProgress == false)
            {
                index = -1;
                MelvaNiaViewModel viewModel = this.ChartArea.DataContext as MelvaNiaViewModel;
                if (viewModel != null)
                {
                    try
                    {
                        Point m = e.GetPosition(this.AdorningCanvas);
                        Point pt = new Point(m.X - ChartArea.SeriesClipRect.Left, m.Y - ChartArea.SeriesClipRect.Top);

                        this.valX = this.ChartArea.PointToValue(this.ChartArea.PrimaryAxis, pt);
                        this.valY = Math.Round(this.ChartArea.PointToValue(this.ChartArea.SecondaryAxis, pt), 5);

                        // valX is an OLE Automation date, rounded to the nearest second before it
                        // is matched against interval timestamps.
                        DateTime hoverTime = RoundToSeconds(DateTime.FromOADate(valX));

                        int closestIndex = FindIndexOfValue(viewModel.H200Data, hoverTime);
                        closestIndex = closestIndex < 0 ? 0 : closestIndex;
                        closestIndex = closestIndex >= viewModel.H200Data.Count - 1 ? viewModel.H200Data.Count - 1 : closestIndex;

                        // Derives a band index on a logarithmic scale: Y = 100 gives 10 * 2 + 4 =
                        // 24. For full-octave data it becomes (int)(0.3324 * 24 + 0.1576) =
                        // (int)8.135 = 8, because the cast truncates. The clamps keep the index
                        // within the 0..12 or 0..38 entries that FindMagnitude indexes directly.
                        int freqIndex = (int)Math.Round(10 * Math.Log10(valY) + 4);
                        if (viewModel.ObaTypeSelected == ObaType.Full)
                        {
                            freqIndex = (int)(0.3324 * freqIndex + 0.1576);
                        }
                        freqIndex = freqIndex < 0 ? 0 : freqIndex;
                        if (viewModel.ObaTypeSelected == ObaType.Full)
                        {
                            freqIndex = freqIndex >= 12 ? 12 : freqIndex;
                        }
                        else
                        {
                            freqIndex = freqIndex >= 38 ? 38 : freqIndex;
                        }

                        double Mag = FindMagnitude(viewModel, closestIndex, freqIndex);
                        viewModel.RawMousePoint = $"{valX}";
                        // G3 keeps three significant digits, so 0.012345 shows as 0.0123.
                        viewModel.LegendText = String.Format("{0}: {1:G3} {2}", viewModel.SeriesName, Mag, viewModel.ZAxisUnits);

                        if (PointInfos.Count > 0)
                        {
                            PointInfos[0].Series.Label = viewModel.LegendText;
                        }
                        if (PointInfos.Count > 0)
                        {
                            viewModel.DateTimeMousePoint = PointInfos[0].ValueX.ToString();
                        }
                    }
                    catch (Exception ex)
                    {
                        ConsoleHelper.WriteLine($"Exception in OnMouseMove() [CustomHeatMapCrosshairBehavior.cs] Message: {ex.Message}");
                    }
                }
            }
            else
            {
                keyDownEventInProgress = false;
            }
        }

        /// <summary>
        /// Picks FullOba or ThirdOba by ObaTypeSelected, the entry at freqIndex and the component
        /// by SelectedAxis. It takes the RMS value when SeriesName is RMS and the peak value
        /// otherwise. An unlisted axis leaves 0, and negatives are floored at 0. If the element is
        /// not H2IntervalData, the cast yields null and the access throws, which OnMouseMove
        /// catches.
        /// </summary>
        private static double FindMagnitude(MelvaNiaViewModel Data, int timeIndex, int freqIndex)
        {
            double Mag = 0;

            H2IntervalData data = Data.H200Data[timeIndex] as H2IntervalData;
            if (Data.ObaTypeSelected == ObaType.Full)
            {
                switch (Data.SelectedAxis)
                {
                    case LDAxis.X:
                        Mag = Data.SeriesName == SeriesName.RMS ? data.FullOba[freqIndex].RmsX : data.FullOba[freqIndex].PeakX;
                        break;
                    case LDAxis.Y:
                        Mag = Data.SeriesName == SeriesName.RMS ? data.FullOba[freqIndex].RmsY : data.FullOba[freqIndex].PeakY;
                        break;
                    case LDAxis.Z:
                        Mag = Data.SeriesName == SeriesName.RMS ? data.FullOba[freqIndex].RmsZ : data.FullOba[freqIndex].PeakZ;
                        break;
                    case LDAxis.Sum:
                        Mag = Data.SeriesName == SeriesName.RMS ? data.FullOba[freqIndex].RmsSum : data.FullOba[freqIndex].PeakSum;
                        break;
                }
            }
            else
            { //1-Third
                switch (Data.SelectedAxis)
                {
                    case LDAxis.X:
                        Mag = Data.SeriesName == SeriesName.RMS ? data.ThirdOba[freqIndex].RmsX : data.ThirdOba[freqIndex].PeakX;
                        break;
                    case LDAxis.Y:
                        Mag = Data.SeriesName == SeriesName.RMS ? data.ThirdOba[freqIndex].RmsY : data.ThirdOba[freqIndex].PeakY;
                        break;
                    case LDAxis.Z:
                        Mag = Data.SeriesName == SeriesName.RMS ? data.ThirdOba[freqIndex].RmsZ : data.ThirdOba[freqIndex].PeakZ;
                        break;
                    case LDAxis.Sum:
                        Mag = Data.SeriesName == SeriesName.RMS ? data.ThirdOba[freqIndex].RmsSum : data.ThirdOba[freqIndex].PeakSum;
                        break;
                }
            }
            Mag = Mag < 0 ? 0 : Mag;
            return Mag;
        }

        /// <summary>
        /// Walks adjacent pairs from startLooking and assumes ascending timestamps. A time equal to
        /// data[i] and before data[i+1] returns i; a time after data[i] and up to data[i+1] returns
        /// i + 1. Stamps 10:00, 10:01, 10:02 with val 10:00:30 give 1. No match, including a time
        /// before the first stamp, gives the last index, and an empty list gives -1.
        /// </summary>
        private int FindIndexOfValue(List<H1IntervalData> data, DateTime val, int startLooking = 0)
        {
            bool exactMatch = false;
            int indx = -1;
            int numberOfIntervals = data.Count() - 1;
            int date1Result = 0;
            int date2Result = 0;
            bool exitforLoop = false;
            //// Walk through the array.
            for (int i = startLooking; i < numberOfIntervals; i++)
            {
                date1Result = DateTime.Compare(val, data[i].TimeStamp);
                date2Result = DateTime.Compare(val, data[i + 1].TimeStamp);
                if (date1Result == 0 && date2Result < 0)
                {
                    indx = i;
                    exactMatch = true;
                    exitforLoop = true;
                }
                else if (date1Result == 1)
                {
                    if (date2Result <= 0)
                    {
                        indx = i + 1;
                        exactMatch = true;
                        exitforLoop = true;
                    }
                }
                if (exitforLoop)
                {
                    break;
                }

            }
            if (exactMatch == false)
            {
                indx = numberOfIntervals;
            }
            return indx;
        }

        /// <summary>
        /// Adds half a second, then drops the milliseconds. So 12:00:00.600 becomes 12:00:01.100
        /// and then 12:00:01, while 12:00:00.400 ends at 12:00:00.
        /// </summary>
        private DateTime RoundToSeconds(DateTime value)
        {
            value = value.AddMilliseconds(500);
            return value.AddMilliseconds(-value.Millisecond);
        }

        /// <summary>
        /// Values from 0 to below 100000 get six characters, for example 5 gives 5.0000 and 123.456
        /// gives 123.46. Negatives get five decimals, and 100000 or more gives an empty string.
        /// </summary>
        private string GetFiveCharString(double value)
        {
            string s = string.Empty;
            if (value < 0)
            {
                s = value.ToString("0.00000");
            }
            else if (value < 10)
            {
                s = value.ToString("0.0000");
            }
            else if (value < 100)
            {
                s = value.ToString("00.000");
            }
            else if (value < 1000)
            {
                s = value.ToString("000.00");
            }
            else if (value < 10000)
            {
                s = value.ToString("0000.0");
            }
            else if (value < 100000)
            {
                s = value.ToString("000000");
            }


            return s;
        }
    }
}
