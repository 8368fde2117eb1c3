/*
 * Attaches mouse handling to a GalviLiaView for three chart gestures: a plain left drag zooms to a
 * range, a Shift+left press creates or opens an edit band, and the mouse wheel zooms or pans,
 * limited by a timer. A right press inside the plot area stores an annotation location. The
 * handlers share state through fields. Left-down sets the drag anchor (realStart) and either
 * starts a cyan zoomBand or adds a new band at the end of EditBandsList. MouseMove resizes
 * whichever of the two is active, or opens band tooltips when neither is. Left-up treats a move of
 * under 2 px as a click and throws the work away; otherwise it commits, either by opening the band
 * edit dialog or by loading the selected time range and syncing the range navigator.
 */
using Microsoft.Xaml.Behaviors;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using Syncfusion.UI.Xaml.Charts;
using System.Runtime.Versioning;
using System.Windows.Controls;
using BrireTo.SelmeVex.GalviLia.Dialogs;
using BrireTo.SelmeVex.GalviLia.Models;
using System.Windows.Media;
using System;
using BrireTo.SelmeVex.GalviLia.Views;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.Tools.WinSpecific.Utilities;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SelmeVex.GalviLia.Utilities;
using System.Threading;
using static BrireTo.SelmeVex.GalviLia.Utilities.VisualTreeFindChild;
using ConsoleHelper = BrireTo.SelmeVex.VelmeRa.Utilities.ConsoleHelper;

namespace BrireTo.SelmeVex.GalviLia.Behaviors
{
    [SupportedOSPlatform("windows10.0.19041")]
    public partial class MouseEventsBehavior : Behavior<GalviLiaView>
    {

        /// <summary>
        /// Start of the full data range, taken from the first navigator series on the first load
        /// only; it stays MinValue when that series is empty. The wheel zoom uses it as a bound,
        /// and the zoom commit uses it to place the navigator.
        /// </summary>
        DateTime fullRangeStartTime = DateTime.MinValue;
        DateTime fullRangeEndTime = DateTime.MinValue;
        TimeSpan fullRangeTime = TimeSpan.MinValue;

        /// <summary>
        /// True while a new band follows the mouse; MouseMove resizes the last band in
        /// EditBandsList only while this is set.
        /// </summary>
        bool createStripLineInProgress = false;
        /// <summary>
        /// Not null from a plain left press until the matching release; while it is set, further
        /// plain left presses return at once.
        /// </summary>
        ChartStripLine zoomBand = null;

        /// <summary>
        /// Pixel position of the last right press relative to the chart; it is tested against the
        /// plot area.
        /// </summary>
        double rightMouseDownPosX;
        double rightMouseDownPosY;
        /// <summary>
        /// Pixel position of the left press; the release compares its own X with this to tell a
        /// click from a drag.
        /// </summary>
        double leftMouseDownPosX;
        double leftMouseDownPosY;

        /// <summary>
        /// One-shot 1200 ms timer; while MouseWheelWaitingForTimer is true, wheel events are
        /// dropped, so at most one zoom or pan step runs in each 1.2 s.
        /// </summary>
        Timer MouseWheelTimer;
        bool MouseWheelWaitingForTimer = false;

        /// <summary>
        /// True while the edit dialog is open; Shift-clicks, band menu clicks and the commit of a
        /// new band are ignored meanwhile.
        /// </summary>
        bool EditBandInProgress = false;
        /// <summary>
        /// Set by a Shift press outside any band and cleared on the release, so MouseMove and the
        /// release act on the new band instead of zooming.
        /// </summary>
        bool EditBandPositioning = false;

        /// <summary>
        /// Band tooltip currently open from hovering, so the next move can close it when a
        /// different band, or none, is chosen.
        /// </summary>
        ToolTip currentToolTip = null;

        /// <summary>
        /// Data X of the move that last picked a tooltip band.
        /// </summary>
        double xPosOfLastMove = 0;
        /// <summary>
        /// Chart X value (an OADate) at the left press; drags span from here to the mouse in either
        /// direction. It is reset to 0 after a drag release.
        /// </summary>
        double realStart = 0;

        /// <summary>
        /// Loaded can fire more than once, so the one-time setup in AssociatedObject_Loaded is
        /// guarded by this flag.
        /// </summary>
        private bool _initialized = false;

        /// <summary>
        /// Only Loaded and Unloaded are hooked here; the mouse handlers are added on every Loaded
        /// and removed on every Unloaded, so a view that reloads never holds them twice.
        /// </summary>
        protected override void OnAttached()
        {
            AssociatedObject.Loaded += AssociatedObject_Loaded;
            AssociatedObject.Unloaded += AssociatedObject_Unloaded;
        }

        private void AssociatedObject_Unloaded(object sender, RoutedEventArgs e)
        {
            AssociatedObject.MouseLeftButtonDown -= Chart_MouseLeftButtonDown;
            AssociatedObject.MouseLeftButtonUp -= Chart_MouseLeftButtonUp;
            AssociatedObject.MouseMove -= Chart_MouseMove;
            AssociatedObject.MouseWheel -= Navigator_MouseWheel;
            AssociatedObject.RangeNavigator.MouseWheel -= Navigator_MouseWheel;
            AssociatedObject.MouseRightButtonDown -= Chart_MouseRightButtonDown;
        }

        /// <summary>
        /// Re-attaches the mouse handlers on each load. On the first load only, it records the full
        /// time range, redraws the chart and applies each stored band. Any exception is shown in a
        /// message box instead of propagating.
        /// </summary>
        private void AssociatedObject_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                AssociatedObject.MouseLeftButtonDown += Chart_MouseLeftButtonDown;
                AssociatedObject.MouseLeftButtonUp += Chart_MouseLeftButtonUp;
                AssociatedObject.MouseMove += Chart_MouseMove;
                AssociatedObject.MouseWheel += Navigator_MouseWheel;
                AssociatedObject.RangeNavigator.MouseWheel += Navigator_MouseWheel;
                AssociatedObject.MouseRightButtonDown += Chart_MouseRightButtonDown;

                if (!_initialized)
                {
                    _initialized = true;
                    GalviLiaView view = sender as GalviLiaView;

                    // Example: a first navigator series running from 10:00 to 12:00 gives a full
                    // range of 10:00–12:00 and a fullRangeTime of 2 h.
                    if (view.viewModel.NavigatorPlot.Count > 0 && view.viewModel.NavigatorPlot[0].Count > 0)
                    {
                        fullRangeStartTime = view.viewModel.NavigatorPlot[0][0].xDateTime;
                        fullRangeEndTime = view.viewModel.NavigatorPlot[0][view.viewModel.NavigatorPlot[0].Count - 1].xDateTime;
                        fullRangeTime = fullRangeEndTime - fullRangeStartTime;
                    }
                    view.UpdateChart();

                    if (view.viewModel.EditBandsList != null)
                    {
                        // Null entries are skipped; each other band is applied to the data after
                        // the first UpdateChart.
                        foreach (EditBand editband in view.viewModel.EditBandsList)
                        {
                            if (editband is not null)
                            {
                                view.viewModel.ApplyEditBand(editband);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format("MouseEventsBehavior - exception occurred: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Opens a modeless dialog loaded with the band's start, its end (start + width), its
        /// offset and its type. Each time picker is bounded by the other value. The work happens in
        /// Closed. Delete removes the band from the view model and the chart. Any other close
        /// except Cancel removes the band's effect, writes the edited values into the same EditBand
        /// and applies it again. The closure keeps selectedStripline, so the list must keep its
        /// order while the dialog is open.
        /// </summary>
        private void EditAnExistingBand(GalviLiaView view, int selectedStripline)
        {
            // Cleared so MouseMove stops resizing the band while the dialog is open.
            createStripLineInProgress = false;
            EditShadedBandDialog dialog = new EditShadedBandDialog(AssociatedObject.viewModel.chartDataSeries, view.viewModel)
            {
                Owner = Application.Current.MainWindow,
                BandInsertionMode = view.viewModel.EditBandsList[selectedStripline].BandType
            };

            DateTime start = DateTime.FromOADate(view.viewModel.EditBandsList[selectedStripline].StripLine.Start);
            DateTime end = DateTime.FromOADate(view.viewModel.EditBandsList[selectedStripline].StripLine.Start + view.viewModel.EditBandsList[selectedStripline].StripLine.Width);
            double adjustOffset = view.viewModel.EditBandsList[selectedStripline].StripLine.Offset;
            dialog.StartTime = start;
            dialog.EndTime = end;
            dialog.SetNewEndMin(start);
            dialog.SetNewStartMax(end);
            dialog.AdjustmentOffset = adjustOffset;
            // Set before Show; Show returns at once, and this flag is what holds off other band
            // edits until Closed runs.
            EditBandInProgress = true;
            dialog.Show();

            dialog.Closed += (object sender, EventArgs e) =>
            {
                EditBandInProgress = false;
                if (dialog.DeleteTheBand)
                {
                    EditBand eb = view.viewModel.EditBandsList[selectedStripline];
                    view.viewModel.RemoveEditBand(eb);

                    view.DeleteBand(selectedStripline);
                    view.UpdateChart();
                    view.viewModel.HvmRecord.IsModified = true;
                }
                else
                {
                    if (!dialog.CancelButtonPressed)
                    {
                        EditBand removedItem = null;
                        // removedItem is the same object as the band edited below, so its old
                        // effect is removed first, and ApplyEditBand later applies the new start,
                        // width, offset and type.
                        if (view.viewModel.EditBandsList.Count > selectedStripline)
                        {
                            removedItem = view.viewModel.EditBandsList[selectedStripline];
                            view.viewModel.RemoveEditBand(removedItem);
                        }
                        //Remove fractions of a second...
                        dialog.StartTime = dialog.StartTime.Subtract(TimeSpan.FromMilliseconds(dialog.StartTime.Millisecond));
                        view.viewModel.EditBandsList[selectedStripline].StripLine.Start = dialog.StartTime.ToOADate();
                        dialog.EndTime = dialog.EndTime.Subtract(TimeSpan.FromMilliseconds(dialog.EndTime.Millisecond));
                        // Width is in OADate days; a band from 10:15:00 to 10:15:30 gets 30/86400
                        // ≈ 0.000347.
                        view.viewModel.EditBandsList[selectedStripline].StripLine.Width = dialog.EndTime.ToOADate() - dialog.StartTime.ToOADate();
                        view.viewModel.EditBandsList[selectedStripline].StripLine.Offset = dialog.AdjustmentOffset;
                        view.viewModel.EditBandsList[selectedStripline].BandType = dialog.BandInsertionMode;
                        FormattedText tmp = null;
                        if (dialog.BandInsertionMode == EditBandType.Adjustment)
                        {

                            // Example label: an offset of 2.5 gives "+2.5 " followed by the units;
                            // a negative offset such as -1 carries its own sign, so no "+" is
                            // added.
                            tmp = new FormattedText(string.Format("{0}{1} {2}", dialog.AdjustmentOffset < 0 ? "" : "+", dialog.AdjustmentOffset, view.viewModel.YAxisUnits), System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Arial"), 10, Brushes.DarkBlue, (double)BrireTo.Tools.WinSpecific.Utilities.DpiUtilities.PixelsPerDip);
                            view.viewModel.EditBandsList[selectedStripline].StripLine.Label = tmp.Text;
                            Brush bg = new SolidColorBrush(Color.FromArgb(255, 107, 143, 212));
                            bg.Opacity = .5;
                            view.viewModel.EditBandsList[selectedStripline].StripLine.Background = bg;
                        }
                        else
                        {
                            tmp = new FormattedText(string.Format("Excluded"), System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Arial"), 10, Brushes.DarkRed, (double)BrireTo.Tools.WinSpecific.Utilities.DpiUtilities.PixelsPerDip);
                            view.viewModel.EditBandsList[selectedStripline].StripLine.Label = tmp.Text;
                            Brush bg = new SolidColorBrush(Colors.LightSalmon);
                            bg.Opacity = .5;
                            view.viewModel.EditBandsList[selectedStripline].StripLine.Background = bg;

                        }
                        view.viewModel.EditBandsList[selectedStripline].ToolTip.Content = view.viewModel.EditBandsList[selectedStripline].StripLine.Label;
                        // On-screen width of the band in pixels: its share of the visible axis
                        // range times the chart width less 80. For example, a band 0.01 wide on a
                        // 0.1 wide axis of an 880 px chart gives 0.1 × 800 = 80 px.
                        double tooltipwidth = (double)view.viewModel.EditBandsList[selectedStripline].StripLine.Width / (view.xAxisMax - view.xAxisMin) * (view.chart.ActualWidth - 80);
                        // The tooltip is disabled when the label text is narrower than the band on
                        // screen.
                        view.viewModel.EditBandsList[selectedStripline].DisableToolTip = (tmp != null && tmp.Width < tooltipwidth);

                        // Order matters: the chart bands are refreshed first, then the new values
                        // are applied to the data, then the chart is redrawn and the record is
                        // marked modified.
                        view.UpdateBandsOnChart();
                        if (removedItem != null)
                        {
                            view.viewModel.ApplyEditBand(removedItem);
                        }
                        view.UpdateChart();
                        view.viewModel.HvmRecord.IsModified = true;
                    }
                }

            };

        }

        /// <summary>
        /// Wheel events come from either the view or its range navigator; for the navigator, the
        /// view is found by walking up the visual tree. Direction is +1 or -1 from the sign of
        /// Delta. The Control flag is true only when Control is the sole modifier held.
        /// </summary>
        private void Navigator_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!MouseWheelWaitingForTimer)
            {

                // A new one-shot timer is created for each accepted wheel event; its callback
                // clears the waiting flag.
                MouseWheelTimer = new Timer(OnTimerElapsed, null, 1200, Timeout.Infinite);
                MouseWheelWaitingForTimer = true;
                GalviLiaView view = sender as GalviLiaView;
                if (view == null)
                {
                    view = FindParent<GalviLiaView>(sender as SfDateTimeRangeNavigator);
                }
                int Direction = e.Delta > 0 ? 1 : -1;
                bool ControlKeydown = (Keyboard.Modifiers == (ModifierKeys.Control));
                ZoomPanUtility.ZoomAndPan(view, fullRangeStartTime, fullRangeEndTime, Direction,ControlKeydown);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread (System.Threading.Timer); it only re-enables wheel
        /// handling.
        /// </summary>
        private void OnTimerElapsed(object state)
        {
            MouseWheelWaitingForTimer = false;
        }

        /// <summary>
        /// Does nothing while a splitter is being dragged. It works in chart X values taken from
        /// the trackball, not in pixels. It has three modes in order of priority: resizing a new
        /// band, resizing the zoom band, or choosing a band tooltip under the mouse.
        /// </summary>
        private void Chart_MouseMove(object sender, MouseEventArgs e)
        {
            if (!SplitterDragging.InProgress)
            {
                GalviLiaView view = sender as GalviLiaView;

                double mouseXPos = view.TrackBallBehavior.valX;

                if (EditBandPositioning)
                {
                    if (mouseXPos > 0)
                    {
                        if (createStripLineInProgress)
                        {
                            double xStart = view.viewModel.EditBandsList[view.viewModel.EditBandsList.Count - 1].StripLine.Start;
                            double xEnd = mouseXPos;

                            // The band spans from the anchor to the mouse in either direction; for
                            // example, an anchor of 100.5 and a mouse at 100.4 give start 100.4
                            // and end 100.5.
                            if (mouseXPos <= realStart)
                            {
                                xStart = mouseXPos;
                                xEnd = realStart;
                                xStart = mouseXPos;
                            }
                            else
                            {
                                if (mouseXPos > realStart)
                                {
                                    xStart = realStart;
                                    xEnd = mouseXPos;
                                }
                            }
                            DateTime myDateTimeStart = DateTime.FromOADate(xStart);

                            // Half of GetHvmAverageTime() × 1000. The start's millisecond part is
                            // rounded down below this value and moved forward by (2 × half − ms)
                            // otherwise. Example: half = 500 and 10:00:01.700 gives +300 ms, which
                            // is 10:00:02.000; 10:00:01.200 gives 10:00:01.000.
                            int averageFromHvm = (view.viewModel.HvmRecord.IntervalTime.GetHvmAverageTime() * 1000) / 2;

                            if (myDateTimeStart.Millisecond < averageFromHvm)
                            {
                                myDateTimeStart = myDateTimeStart.AddMilliseconds(-(myDateTimeStart.Millisecond));
                            }
                            else
                            {
                                myDateTimeStart = myDateTimeStart.AddMilliseconds(((averageFromHvm * 2) - (myDateTimeStart.Millisecond)));
                            }
                            xStart = myDateTimeStart.ToOADate();

                            // The end is not rounded here; the width is at least two seconds.
                            double width = GetWidthFromEndMinusStart(xStart, xEnd);
                            ConsoleHelper.WriteLine("Width: {0}", width);
                            view.viewModel.EditBandsList[view.viewModel.EditBandsList.Count - 1].StripLine.Start = myDateTimeStart.ToOADate();
                            view.viewModel.EditBandsList[view.viewModel.EditBandsList.Count - 1].StripLine.Width = width;
                            createStripLineInProgress = true;
                        }
                    }
                }
                else
                {
                    if (zoomBand is not null)
                    {
                        // Same anchor rule as for bands, with no rounding.
                        double diffStart = zoomBand.Start;
                        double diffEnd = mouseXPos;
                        if (mouseXPos <= realStart)
                        {
                            diffStart = mouseXPos;
                            diffEnd = realStart;
                            diffStart = mouseXPos;
                        }
                        else
                        {
                            if (mouseXPos > realStart)
                            {
                                diffStart = realStart;
                                diffEnd = mouseXPos;
                            }
                        }
                        zoomBand.Start = diffStart;
                        zoomBand.Width = GetWidthFromEndMinusStart(diffStart, diffEnd);
                    }
                    else
                    {
                        // Among bands that contain the mouse strictly after their start, the one
                        // whose start is nearest the mouse is chosen (smallest mouseXPos − start).
                        // Bands with a disabled tooltip are skipped. Tooltips open or close only
                        // when the choice differs from the previous tooltip.
                        double tooltipInRangeXPos = double.PositiveInfinity;
                        ToolTip tipToShow = currentToolTip;
                        currentToolTip = null;
                        for (int i = 0; i < view.viewModel.EditBandsList.Count; i++)
                        {
                            double myStart = view.viewModel.EditBandsList[i].StripLine.Start;
                            double myEnd = view.viewModel.EditBandsList[i].StripLine.Width + myStart;

                            if (mouseXPos >= myStart && mouseXPos <= myEnd && mouseXPos - myStart > 0 && mouseXPos - myStart < tooltipInRangeXPos && mouseXPos != xPosOfLastMove && view.viewModel.EditBandsList[i].DisableToolTip == false)
                            {
                                tooltipInRangeXPos = mouseXPos - myStart;
                                // The tooltip uses RelativePoint placement against the chart, so
                                // the mouse pixel X relative to the chart puts it under the
                                // cursor.
                                view.viewModel.EditBandsList[i].ToolTip.HorizontalOffset = e.GetPosition(view.chart).X;
                                currentToolTip = view.viewModel.EditBandsList[i].ToolTip;
                                xPosOfLastMove = mouseXPos;
                            }
                        }

                        if (currentToolTip != tipToShow)
                        {
                            if (tipToShow != null)
                            {
                                tipToShow.IsOpen = false;
                            }
                            if (currentToolTip != null)
                            {
                                currentToolTip.IsOpen = true;
                            }
                        }
                    }
                }

                // The chart takes keyboard focus on every handled move.
                view.chart.Focus();
                Keyboard.Focus(view.chart);
            }
        }

        /// <summary>
        /// Stores the trackball's X,Y data values as "x,y" only when the press lies inside
        /// SeriesClipRect. The invariant format keeps '.' as the decimal separator in every
        /// culture, for example "45123.5,12.3".
        /// </summary>
        private void Chart_MouseRightButtonDown(object sender, MouseEventArgs e)
        {
            GalviLiaView view = sender as GalviLiaView;
            if (view is not null)
            {
                rightMouseDownPosX = e.GetPosition(view.chart).X;
                rightMouseDownPosY = e.GetPosition(view.chart).Y;


                GalviLiaTrackBallBehavior trackball = view.TrackBallBehavior;
                double mouseXPos = trackball.valX;
                double mouseYPos = trackball.valY;
                Rect plotArea = view.chart.SeriesClipRect;

                if (rightMouseDownPosX >= plotArea.Left && rightMouseDownPosX <= plotArea.Right &&
                    rightMouseDownPosY >= plotArea.Top && rightMouseDownPosY <= plotArea.Bottom)
                {
                    view.viewModel.AnnotationLocation = FormattableString.Invariant($"{mouseXPos},{mouseYPos}");
                }
            }
        }

        /// <summary>
        /// Presses above or below the chart are ignored before the mouse is captured. Shift alone
        /// leads to band handling; any other modifier state starts a zoom band. The release handler
        /// undoes the capture and the mouse confinement.
        /// </summary>
        private void Chart_MouseLeftButtonDown(object sender, MouseEventArgs e)
        {
            ConsoleHelper.WriteLine("Mouse Left Button Down event");
            Brush bg = null;

            GalviLiaView view = sender as GalviLiaView;
            
            if (view == null)
            {
                view = FindParent<GalviLiaView>(sender as SfDateTimeRangeNavigator);
            }
            
            double mouseLeftDownXPos = view.TrackBallBehavior.valX;
            leftMouseDownPosX = e.GetPosition(view.chart).X;
            leftMouseDownPosY = e.GetPosition(view.chart).Y;

            if (leftMouseDownPosY < 0 || leftMouseDownPosY > view.chart.ActualHeight)
            {
                return; //The click is outside the chart vertically, so don't do anything.
            }

            // Drag anchor in chart X units, used by MouseMove and the release.
            realStart = mouseLeftDownXPos;

            view.chart.CaptureMouse();

            if (Keyboard.Modifiers == ModifierKeys.Shift)
            {
                if (!EditBandInProgress)
                {
                    if (mouseLeftDownXPos > 0)
                    {
                        // Builds a menu entry for each band that contains the press;
                        // selectedStripline ends at the last matching index, or stays
                        // NOT_A_STRIPLINE when none match.
                        view.viewModel.selectedStripline = view.viewModel.NOT_A_STRIPLINE;
                        ContextMenu cm = new ContextMenu();
                        for (int i = 0; i < view.viewModel.EditBandsList.Count; i++)
                        {
                            double start = view.viewModel.EditBandsList[i].StripLine.Start;
                            double end = view.viewModel.EditBandsList[i].StripLine.Width + start;
                            if (mouseLeftDownXPos >= start && mouseLeftDownXPos <= end)
                            {
                                string bandLabel = String.Format("{0} {1}-{2}", view.viewModel.EditBandsList[i].StripLine.Label, view.viewModel.EditBandsList[i].StripLine.Start.FromOADate(), (view.viewModel.EditBandsList[i].StripLine.Start + view.viewModel.EditBandsList[i].StripLine.Width).FromOADate());
                                view.viewModel.selectedStripline = i;
                                MenuItem mi = new MenuItem();
                                mi.Header = bandLabel;
                                mi.Tag = view.viewModel.EditBandsList[i];
                                mi.Click += menuItem_Click;
                                cm.Items.Add(mi);
                            }

                        }
                        // Replaces the view's context menu with this one, even when it is empty.
                        ContextMenuService.SetContextMenu(view, cm);
                        // No band under the press: a new Adjustment band with zero width is added
                        // at the press position, as the last item of both EditBandsList and the
                        // chart's strip lines, and the mouse is confined to the chart until
                        // release.
                        if (view.viewModel.selectedStripline == view.viewModel.NOT_A_STRIPLINE)
                        {
                            EditBandPositioning = true;
                            view.viewModel.editingExistingBand = false;
                            //Create a new strip line then edit it
                            EditBand stripLine = new EditBand();
                            stripLine.ToolTip = new ToolTip();
                            stripLine.DisableToolTip = true;
                            stripLine.ToolTip.PlacementTarget = view.chart;
                            stripLine.ToolTip.Placement = System.Windows.Controls.Primitives.PlacementMode.RelativePoint;

                            FormattedText tmp = null;

                            bg = new SolidColorBrush(Color.FromArgb(255, 107, 143, 212));
                            // Initial label: "+0 " followed by the Y-axis units.
                            tmp = new FormattedText(string.Format("+0 {0}", view.viewModel.YAxisUnits), System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Arial"), 10, Brushes.DarkBlue, (double)BrireTo.Tools.WinSpecific.Utilities.DpiUtilities.PixelsPerDip);

                            bg.Opacity = .3;
                            stripLine.StripLine.Background = bg;
                            stripLine.StripLine.Start = mouseLeftDownXPos;
                            stripLine.StripLine.Width = 0;
                            stripLine.StripLine.IsPixelWidth = false;
                            tmp.TextAlignment = TextAlignment.Left;
                            stripLine.StripLine.Label = tmp.Text;
                            stripLine.StripLine.Margin = new Thickness(0, 0, -50, 0);
                            stripLine.StripLine.LabelHorizontalAlignment = HorizontalAlignment.Center;
                            stripLine.StripLine.LabelVerticalAlignment = VerticalAlignment.Top;
                            stripLine.StripLine.ClipToBounds = false;
                            stripLine.BandType = EditBandType.Adjustment;
                            view.viewModel.EditBandsList.Add(stripLine);
                            view.AddBandToChart(view.viewModel.EditBandsList.Count - 1);
                            createStripLineInProgress = true;
                            WinAPI.ConfineMouse(view.chart);
                        }
                        else
                        {
                            // One matching band is opened for editing at once; for several, the
                            // menu opens and the method returns before the chart is focused.
                            if (cm.Items.Count == 1)
                            {
                                view.viewModel.editingExistingBand = true;
                                EditAnExistingBand(view, view.viewModel.selectedStripline);
                            }
                            else
                            {
                                cm.IsOpen = true;
                                return;
                            }
                        }
                    }

                }
            }
            else
            {
                try
                {
                    // A zoom band is already active, so the press is ignored.
                    if (zoomBand is not null)
                    {
                        return;
                    }
                    bg = new SolidColorBrush(Colors.Cyan);

                    bg.Opacity = .4;

                    zoomBand = new ChartStripLine();
                    zoomBand.Background = bg;
                    zoomBand.BorderBrush = new SolidColorBrush(Colors.Black);
                    zoomBand.BorderThickness = new Thickness(2.0);
                    zoomBand.Start = mouseLeftDownXPos;
                    zoomBand.Width = 0;
                    zoomBand.IsPixelWidth = false;
                    // The band is drawn on the primary axis; the release removes it again.
                    view.chart.PrimaryAxis.StripLines.Add(zoomBand);
                    view.zoomInProgress = true;
                    WinAPI.ConfineMouse(view.chart);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(string.Format("Exception Occurred: {0}", ex.Message));
                }
            }

            view.chart.Focus();
            Keyboard.Focus(view.chart);
        }

        /// <summary>
        /// Finds the band from the entry's Tag by reference; when that band is no longer in the
        /// list (IndexOf gives -1), or a dialog is already open, nothing happens.
        /// </summary>
        private void menuItem_Click(object sender, RoutedEventArgs e)
        {
            if (EditBandInProgress)
            {
                return;
            }
            int index = AssociatedObject.viewModel.EditBandsList.IndexOf((sender as FrameworkElement).Tag as EditBand);
            if (index < 0)
            {
                return;
            }
            AssociatedObject.viewModel.editingExistingBand = true;
            EditAnExistingBand(AssociatedObject, index);
        }

        /// <summary>
        /// First frees the mouse confinement from the press. A move of under 2 px from the press X
        /// counts as a click. A click discards the new band, by removing the last list item and the
        /// last strip line, or discards the zoom band. A drag commits whichever is active.
        /// </summary>
        private void Chart_MouseLeftButtonUp(object sender, MouseEventArgs e)
        {
            WinAPI.ReleaseMouse();
            ConsoleHelper.WriteLine("Mouse Left Button Up event");

            GalviLiaView view = sender as GalviLiaView;
            if (view == null)
            {
                view = FindParent<GalviLiaView>(sender as SfDateTimeRangeNavigator);
            }

            GalviLiaTrackBallBehavior trackball = view.TrackBallBehavior;
            double mouseLeftDownXPos = e.GetPosition(view.chart).X;
            double mouseXPos = trackball.valX;

            if (Math.Abs(mouseLeftDownXPos - leftMouseDownPosX) < 2)
            {
                if (EditBandPositioning)
                {
                    view.viewModel.EditBandsList.RemoveAt(view.viewModel.EditBandsList.Count - 1);
                    view.chart.PrimaryAxis.StripLines.RemoveAt(view.chart.PrimaryAxis.StripLines.Count - 1);
                    createStripLineInProgress = false;
                    EditBandPositioning = false;
                }
                else
                {
                    if (zoomBand is not null)
                    {
                        ConsoleHelper.WriteLine("zoomBand is not null but we are throwing it away");
                        view.chart.PrimaryAxis.StripLines.Remove(zoomBand);
                        zoomBand = null;
                    }
                }
            }
            else
            {
                // Clears the drag anchor for the next gesture.
                realStart = 0;

                if (EditBandPositioning && (zoomBand is null))
                {
                    if (mouseXPos > 0)
                    {
                        if (!EditBandInProgress && view.viewModel.EditBandsList.Count > 0)
                        {
                            double xStart = view.viewModel.EditBandsList[view.viewModel.EditBandsList.Count - 1].StripLine.Start;
                            double xEnd = view.viewModel.EditBandsList[view.viewModel.EditBandsList.Count - 1].StripLine.Start + view.viewModel.EditBandsList[view.viewModel.EditBandsList.Count - 1].StripLine.Width;

                            // A release at or before the band start moves the start to the mouse;
                            // xEnd keeps the end computed above.
                            if (mouseXPos <= view.viewModel.EditBandsList[view.viewModel.EditBandsList.Count - 1].StripLine.Start)
                            {
                                xStart = mouseXPos;
                                view.viewModel.EditBandsList[view.viewModel.EditBandsList.Count - 1].StripLine.Start = xStart;

                            }
                            DateTime myDateTime;
                            // Reads the duration as a DateTime so its Millisecond part can be
                            // rounded to a multiple of GetHvmAverageTime() × 1000. Example: with
                            // 1000 and a duration of 12.6 s, the remainder 600 is ≥ 500, so 400 ms
                            // is added and the duration becomes 13 s.
                            myDateTime = DateTime.FromOADate(xEnd - xStart);
                            int midpoint = (view.viewModel.HvmRecord.IntervalTime.GetHvmAverageTime() * 1000);
                            int remainder = (myDateTime.Millisecond % midpoint);
                            int averageFromHvm = (view.viewModel.HvmRecord.IntervalTime.GetHvmAverageTime() * 1000) / 2;

                            if (remainder < averageFromHvm)
                            {
                                myDateTime = myDateTime.AddMilliseconds(-remainder);
                            }
                            else
                            {
                                myDateTime = myDateTime.AddMilliseconds((averageFromHvm * 2) - remainder);
                            }
                            xEnd = myDateTime.ToOADate() + xStart;

                            // The width is at least two seconds. The band is then applied to the
                            // data, and the dialog opens on it as the last band.
                            double width = GetWidthFromEndMinusStart(xStart, xEnd);
                            ConsoleHelper.WriteLine("Width: {0}", width);
                            view.viewModel.EditBandsList[view.viewModel.EditBandsList.Count - 1].StripLine.Width = width;
                            createStripLineInProgress = false;
                            view.viewModel.selectedStripline = view.viewModel.EditBandsList.Count - 1;
                            view.viewModel.editingExistingBand = false;
                            view.viewModel.ApplyEditBand(view.viewModel.EditBandsList[view.viewModel.EditBandsList.Count - 1]);
                            EditAnExistingBand(view, view.viewModel.EditBandsList.Count - 1);
                        }
                    }
                    else
                    {
                        // With no positive mouse X, the width is set to 1, which is one day in
                        // OADate units.
                        view.viewModel.EditBandsList[view.viewModel.EditBandsList.Count - 1].StripLine.Width = 1;
                        createStripLineInProgress = false;
                        view.viewModel.selectedStripline = view.viewModel.EditBandsList.Count - 1;
                        view.viewModel.editingExistingBand = false;
                        view.viewModel.ApplyEditBand(view.viewModel.EditBandsList[view.viewModel.EditBandsList.Count - 1]);
                        EditAnExistingBand(view, view.viewModel.EditBandsList.Count - 1);
                    }
                    // Positioning ends whichever branch ran.
                    EditBandPositioning = false;
                }
                else
                {
                    if (zoomBand is not null)
                    {
                        ConsoleHelper.WriteLine("zoomBand is not null and we are doing something with it.");
                        double diffEnd = mouseXPos;
                        double diffStart = zoomBand.Start;

                        // The band is set to span from the smaller X to the larger.
                        if (mouseXPos <= zoomBand.Start)
                        {
                            diffEnd = zoomBand.Start + zoomBand.Width;
                            diffStart = mouseXPos;
                            zoomBand.Start = diffStart;

                        }
                        double diff = GetWidthFromEndMinusStart(diffStart, diffEnd);
                        zoomBand.Width = diff;

                        view.chart.PrimaryAxis.StripLines.Remove(zoomBand);

                        DateTime bandStart = DateTime.FromOADate(zoomBand.Start);
                        DateTime bandEnd = DateTime.FromOADate(zoomBand.Start + zoomBand.Width);
                        ConsoleHelper.WriteLine("Start Time: {0}", bandStart);
                        ConsoleHelper.WriteLine("End Time: {0}", bandEnd);
                        // Loads the chart series for the chosen range; the zoom band is removed
                        // from the axis first.
                        AssociatedObject.LoadSeriesIntoChart(bandStart, bandEnd);

                        double start = fullRangeStartTime.ToOADate();
                        double end = fullRangeEndTime.ToOADate();
                        if (end - start > 0)
                        {
                            // Example: a full range of 2 h (0.0833 days) and a 30-min band
                            // starting 30 min in give ZoomFactor 0.25 and ZoomPosition 0.25.
                            view.RangeNavigator.ZoomFactor = ((bandEnd - bandStart).TotalDays) / (end - start);
                            view.RangeNavigator.ZoomPosition = (zoomBand.Start - start) / (end - start);
                        }
                        else
                        {
                            // With a zero or negative full range, for example when no data was
                            // found on load, the navigator is reset to show everything.
                            view.RangeNavigator.ZoomFactor = 1;
                            view.RangeNavigator.ZoomPosition = 0;
                        }
                    }
                    // Cleared even when no zoom band existed, together with the view's
                    // zoomInProgress flag.
                    zoomBand = null;
                    view.zoomInProgress = false;
                }
            }
            leftMouseDownPosX = 0;
            leftMouseDownPosY = 0;

            // Redraws annotations through the view's delayed draw with an argument of 1000, then
            // releases the capture taken on the press.
            view.DelayedDrawAnnotations(1000);
            view.chart.ReleaseMouseCapture();
        }

        /// <summary>
        /// Returns |end − start| in OADate days, but never less than two seconds: whenever end is
        /// earlier than start + 2 s, including reversed inputs, the result is 2/86400 ≈ 0.0000231.
        /// Example: start 45000.5 with an end 10 s later gives 10/86400.
        /// </summary>
        private double GetWidthFromEndMinusStart(double start, double end)
        {
            double width = 2.0;
            TimeSpan twoSecondTimeSpan = TimeSpan.FromSeconds(width);
            DateTime startTime = DateTime.FromOADate(start);
            DateTime endTime = DateTime.FromOADate(end);

            width = Math.Abs(end - start);
            if (endTime < startTime + twoSecondTimeSpan)
            {
                width = twoSecondTimeSpan.TotalDays;
            }

            return width;
        }
    }
}
