/*
 * Lets the user drag a zoom range across the heat map and pick an annotation point. A left press
 * adds a translucent strip line on the primary axis at the crosshair's valX, and mouse moves
 * stretch it. A left release inside the plot area converts the band's edges to dates and calls
 * ClearAndRegenerateHeatMap on the view. A right press inside the plot area stores the crosshair's
 * x,y pair as the annotation location. The handlers share zoomBand and the left-press position,
 * where (0, 0) means no press is recorded, and they read valX as last set by
 * HeatMapCrosshairBehavior.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Controls;
using Syncfusion.UI.Xaml.Charts;
using Microsoft.Xaml.Behaviors;
using System.Runtime.Versioning;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SelmeVex.MelvaNia.Views;

namespace BrireTo.SelmeVex.MelvaNia.Behaviors
{
    [SupportedOSPlatform("windows10.0.19041")]
    public class MouseEventsBehavior : Behavior<MelvaNiaView>
    {
        /// <summary>
        /// Pixel threshold: a release less than one pixel horizontally from the press counts as a
        /// click, not a drag.
        /// </summary>
        private const int MIN_WIDTH_OF_BAND_INDEX = 1;

        /// <summary>
        /// Non-null while a band is on the axis. A press while a band exists returns early, so only
        /// one band exists at a time.
        /// </summary>
        private ChartStripLine zoomBand;
        private double rightMouseDownPosX;
        private double rightMouseDownPosY;
        /// <summary>
        /// Left-press position in HeatMap coordinates. (0, 0) doubles as the no-press marker, so a
        /// press exactly at that pixel reads as no press.
        /// </summary>
        private double leftMouseDownPosX;
        private double leftMouseDownPosY;


        protected override void OnAttached()
        {
            AssociatedObject.Loaded += AssociatedObject_Loaded;
        }

        private void AssociatedObject_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                AssociatedObject.MouseRightButtonDown += Chart_MouseRightButtonDown;
                AssociatedObject.MouseLeftButtonDown += Chart_MouseLeftButtonDown;
                AssociatedObject.MouseLeftButtonUp += Chart_MouseLeftButtonUp;
                AssociatedObject.MouseMove += Chart_MouseMove;
                AssociatedObject.MouseWheel += Chart_MouseWheel;
            }
            catch (Exception err)
            {
                _ = MessageBox.Show($"MouseEventsBehavior - exception occurred: {err.Message}");
            }
        }

        /// <summary>
        /// Records the press position before the early return, so a press made while a band is
        /// already present still counts. The new band starts at valX with zero width. With
        /// IsPixelWidth false, Width is an axis value, which is days for these OLE Automation
        /// dates.
        /// </summary>
        private void Chart_MouseLeftButtonDown(object sender, MouseEventArgs e)
        {
            Brush brush = null;
            MelvaNiaView heatMapView = sender as MelvaNiaView;
            SfChart chart = heatMapView.HeatMap;
            double xVal = heatMapView.CrosshairBehavior.valX;

            leftMouseDownPosX = e.GetPosition(heatMapView.HeatMap).X;
            leftMouseDownPosY = e.GetPosition(heatMapView.HeatMap).Y;

            try
            {
                if (zoomBand != null)
                {
                    return;
                }

                brush = new SolidColorBrush(Colors.Cyan);
                brush.Opacity = .4;
                zoomBand = new ChartStripLine();
                zoomBand.Background = brush;
                zoomBand.BorderBrush = new SolidColorBrush(Colors.Black);
                zoomBand.BorderThickness = new Thickness(2);
                zoomBand.Start = xVal;
                zoomBand.Width = 0;
                zoomBand.IsPixelWidth = false;
                chart.PrimaryAxis.StripLines.Add(zoomBand);
                heatMapView.zoomInProgress = true;
            }
            catch (Exception ex)
            {
                _ = MessageBox.Show($"Exception Occurred: {ex.Message}");
            }

            //set focus so mouse wheel works properly
            heatMapView.HeatMap.Focus();
            System.Windows.Input.Keyboard.Focus(heatMapView.HeatMap);
        }

        /// <summary>
        /// Ignored while SplitterDragging.InProgress is set. With no recorded press, it only
        /// refocuses the chart; with Ctrl held, the band is not resized. Dragging left of Start
        /// moves Start to the pointer and keeps the old right edge: Start 100.0, Width 0.01 and
        /// pointer 99.99 give Start 99.99 and width 0.02.
        /// </summary>
        private void Chart_MouseMove(object sender, MouseEventArgs e)
        {
            if (!SplitterDragging.InProgress)
            {
                MelvaNiaView heatMapView = sender as MelvaNiaView;
                double xVal = heatMapView.CrosshairBehavior.valX;

                if (leftMouseDownPosX == 0 && leftMouseDownPosY == 0) //mouse down not pressed)
                {
                    heatMapView.HeatMap.Focus();
                    System.Windows.Input.Keyboard.Focus(heatMapView.HeatMap);
                    return;
                }

                if (System.Windows.Input.Keyboard.Modifiers != ModifierKeys.Control)
                {
                    if (zoomBand != null)
                    {
                        double strt = zoomBand.Start;
                        double en = xVal;
                        if (xVal <= zoomBand.Start)
                        {
                            en = zoomBand.Start + zoomBand.Width;
                            strt = xVal;
                            zoomBand.Start = strt;
                        }
                        double wdth = GetWidthFromEndMinusStart(strt, en);
                        zoomBand.Width = wdth;
                    }
                }
                //set focus so mouse wheel works properly
                heatMapView.HeatMap.Focus();
                System.Windows.Input.Keyboard.Focus(heatMapView.HeatMap);
            }
        }

        /// <summary>
        /// Clears SplitterDragging first. A release on or beyond the plot edges drops the band, and
        /// a click-sized release drops it unless Ctrl is held. Otherwise the band's final edges
        /// become dates for ClearAndRegenerateHeatMap, whose MemberAccessException is swallowed,
        /// and the band and zoomInProgress are cleared.
        /// </summary>
        private void Chart_MouseLeftButtonUp(object sender, MouseEventArgs e)
        {
            SplitterDragging.InProgress = false;
            if (leftMouseDownPosX == 0 && leftMouseDownPosY == 0) //mouse down not pressed)
            {
                return;
            }

            MelvaNiaView heatMapView = sender as MelvaNiaView;
            HeatMapCrosshairBehavior crossHairBehavior = heatMapView.CrosshairBehavior;
            double x = e.GetPosition(heatMapView.HeatMap).X;
            double y = e.GetPosition(heatMapView.HeatMap).Y;
            double xVal = crossHairBehavior.valX;
            Rect rect = heatMapView.HeatMap.SeriesClipRect;
            if (x <= rect.Left || x >= rect.Right || y <= rect.Top || y >= rect.Bottom)
            {
                if (zoomBand != null)
                {
                    heatMapView.HeatMap.PrimaryAxis.StripLines.Remove(zoomBand);
                    zoomBand = null;
                }
                return;
            }
            if (Math.Abs(x - leftMouseDownPosX) < MIN_WIDTH_OF_BAND_INDEX) //getting strange numbers when mouse not moved just clicked
            {
                if (System.Windows.Input.Keyboard.Modifiers != ModifierKeys.Control)
                {
                    if (zoomBand != null)
                    {
                        heatMapView.HeatMap.PrimaryAxis.StripLines.Remove(zoomBand);
                        zoomBand = null;
                    }

                }
            }
            else
            {
                if (zoomBand != null)
                {

                    double strt = zoomBand.Start;
                    double en = xVal;
                    if (xVal <= zoomBand.Start)
                    {
                        en = zoomBand.Start + zoomBand.Width;
                        strt = xVal;
                        zoomBand.Start = strt;
                    }
                    double wdth = GetWidthFromEndMinusStart(strt, en);
                    zoomBand.Width = wdth;
                    // The band leaves the axis before regeneration, but its Start and Width are
                    // still read afterwards to build the dates.
                    heatMapView.HeatMap.PrimaryAxis.StripLines.Remove(zoomBand);

                    DateTime date1 = DateTime.FromOADate(zoomBand.Start);
                    DateTime date2 = DateTime.FromOADate(zoomBand.Start + zoomBand.Width);
                    try
                    {
                        AssociatedObject.ClearAndRegenerateHeatMap(date1, date2);
                    }
                    catch (System.MemberAccessException)
                    {
                    }

                }
                zoomBand = null;
                heatMapView.zoomInProgress = false;
            }
            // Resetting the marker stops later moves from resizing a band.
            leftMouseDownPosX = 0;
            leftMouseDownPosY = 0;

        }

        /// <summary>
        /// Uses inclusive edge tests, unlike the release handler, and writes nothing when the press
        /// is outside the plot area. FormattableString.Invariant keeps a period as the decimal
        /// separator, so the x,y pair stays comma-separated in any culture.
        /// </summary>
        private void Chart_MouseRightButtonDown(object sender, MouseEventArgs e)
        {
            MelvaNiaView heatMapView = sender as MelvaNiaView;
            if (heatMapView != null)
            {
                rightMouseDownPosX = e.GetPosition(heatMapView.HeatMap).X;
                rightMouseDownPosY = e.GetPosition(heatMapView.HeatMap).Y;

                HeatMapCrosshairBehavior crossHairBehavior = heatMapView.CrosshairBehavior;
                double yVal = crossHairBehavior.valY;
                double xVal = crossHairBehavior.valX;

                Rect rect = heatMapView.HeatMap.SeriesClipRect;
                if (rightMouseDownPosX >= rect.Left && rightMouseDownPosX <= rect.Right && rightMouseDownPosY >= rect.Top && rightMouseDownPosY <= rect.Bottom)
                {
                    heatMapView.viewModel.AnnotationLocation = FormattableString.Invariant($"{xVal},{yVal}");
                }
            }
        }

        private void Chart_MouseWheel(object sender, MouseWheelEventArgs e)
        {
        }


        public void LoadSeriesIntoChart(DateTime beginXVal, DateTime endXVal)
        {
        }

        /// <summary>
        /// Inputs are OLE Automation dates in days, and both callers pass an end no earlier than
        /// the start. The width is their difference, but anything under one second becomes one
        /// second, which is 1/86400 or about 0.0000116 days. For example, start 45000.0 and end
        /// 45000.00001 (0.864 s) give 0.0000116.
        /// </summary>
        private double GetWidthFromEndMinusStart(double start, double end)
        {
            double width = 1;
            TimeSpan MinWidth = TimeSpan.FromSeconds(width);

            DateTime begin = DateTime.FromOADate(start);
            DateTime final = DateTime.FromOADate(end);
            width = Math.Abs(end - start);
            if (final < begin + MinWidth)
            {
                width = MinWidth.TotalDays;
            }


            return width;
        }


    }
}
