/*
 * Shows one heat map image whose axis ranges come from the shared view model. It re-renders by
 * swapping itself for a new view rather than redrawing in place. ClearAndRegenerateHeatMap empties
 * the host grid and asks MelvaNiaModel for an image of a time window. When that returns a path, it
 * stores the image as the background, records the new X range, and adds a fresh MelvaNiaView with
 * the same view model and the same updateNotes handlers. Arrow keys over the plot area pan
 * (left/right) and zoom (up/down) within the record's sample timestamps. The context menu restores
 * the full range of H200Data or adds text notes.
 */
using BrireTo.SelmeVex.GalviLia.Utilities;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BrireTo.SelmeVex.MelvaNia.ViewModels;
using BrireTo.SelmeVex.MelvaNia.Models;
using System.Runtime.Versioning;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SelmeVex.MelvaNia.Behaviors;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System;
using BrireTo.SDK.LorvaDex.Extension;
using Microsoft.Xaml.Behaviors;

namespace BrireTo.SelmeVex.MelvaNia.Views
{
    /// <summary>
    /// Interaction logic for MelvaNiaView.xaml
    /// </summary>
    /// 
    [SupportedOSPlatform("windows10.0.19041")]
    public partial class MelvaNiaView : UserControl
    {
        public MelvaNiaViewModel viewModel;
        public bool zoomInProgress = false;

        /// <summary>
        /// This event is raised after a text note is added, with noteChange set to Added.
        /// </summary>
        public event AnnotationChangedEvent? updateNotes;

        /// <summary>
        /// This constructor sets no view model. ClearAndRegenerateHeatMap then does nothing, and
        /// the other handlers expect viewModel to be set.
        /// </summary>
        public MelvaNiaView()
        {
            InitializeComponent();
            Interaction.GetBehaviors(ChartParent).Add(new MouseEventsBehavior());
        }

        public MelvaNiaView(MelvaNiaViewModel _viewModel)
        {
            InitializeComponent();
            
            // Unlike the parameterless constructor, this one attaches the behavior to the control
            // itself rather than to ChartParent.
            Interaction.GetBehaviors(this).Add(new MouseEventsBehavior());
            viewModel = _viewModel;
            DataContext = viewModel;

            // The units and the series legend are set only when a record is present. Otherwise the
            // legend keeps its XAML content.
            if (viewModel.HvmRecord != null)
            {
                viewModel.ZAxisUnits = viewModel.HvmRecord!.GetPreferredUnits();
                LegendLabel.Content = $"{viewModel.SeriesName}: - {viewModel.ZAxisUnits}";
            }

        }

        public void UpdateAnnotations()
        {
            // This draws the annotations once now and then calls the delayed variant with 2000.
            LDAnnotation.DrawAnnotation(viewModel.HvmRecord, HeatMap, "unknown");
            LDAnnotation.DelayedDrawAnnotation(viewModel.HvmRecord, HeatMap, 2000);
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Resizing repeats the same pair of annotation calls as UpdateAnnotations.
            LDAnnotation.DrawAnnotation(viewModel.HvmRecord, HeatMap, "unknown");
            LDAnnotation.DelayedDrawAnnotation(viewModel.HvmRecord, HeatMap, 2000);
        }

        private void HeatMap_MouseMove(object sender, MouseEventArgs e)
        {
            // The series and units text set by the constructor is replaced by LegendText on the
            // first mouse move.
            LegendLabel.Content = viewModel.LegendText;
        }

        private void ContextMenuItem_SpectrogramZoomFull(object sender, RoutedEventArgs e)
        {
            // The full range is taken from H200Data, while the arrow-key limits come from
            // HvmRecord.HVMSampleData.
            var beginDateTime = viewModel.H200Data[0].TimeStamp;
            var endDateTime = viewModel.H200Data[viewModel.H200Data.Count - 1].TimeStamp;
            UpdateScaleValues(viewModel.AutoScale, viewModel.ZAxisMaxValue, viewModel.ZAxisMinValue);
            ClearAndRegenerateHeatMap(beginDateTime, endDateTime, zoomOut: true);
        }

        private void ContextMenuItem_SpectrogramAddTextNote(object sender, RoutedEventArgs e)
        {
            var at = LDAnnotation.AddNoteToChart(HeatMap, viewModel.AnnotationLocation);
            // A null result means no note was created, so the record, the plot and the subscribers
            // are left unchanged.
            if (at != null)
            {
                // The note joins the record's list before it is drawn, and subscribers are told
                // only after both steps.
                viewModel.HvmRecord.MeterNotesList.Add(at);
                LDAnnotation.InsertNoteIntoPlot(viewModel.HvmRecord, HeatMap, at);
                FireUpdateNotesEvent();
            }
        }

        private void FireUpdateNotesEvent()
        {
            AnnotationChangedEventArgs ev = new();

            ev.noteChange = AnnotChange.Added;
            if (updateNotes != null)
            {
                updateNotes(this, ev);
            }

            ev = null;
        }

        private void MenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            var mi = sender as MenuItem;
            var cp = mi.TemplatedParent as ContentPresenter;
            // This swaps the menu item's presenter to the DeleteTemplate resource held by
            // LDSpectrogram.
            cp.ContentTemplate = LDSpectrogram.Resources["DeleteTemplate"] as DataTemplate;
        }

        /// <summary>
        /// This only stores the values. The image changes only once ClearAndRegenerateHeatMap runs.
        /// </summary>
        public void UpdateScaleValues(bool autoscale, double zAxisMaxVal, double zAxisMinVal)
        {
            viewModel.AutoScale = autoscale;
            viewModel.ZAxisMaxValue = zAxisMaxVal;
            viewModel.ZAxisMinValue = zAxisMinVal;
        }

        public void ClearAndRegenerateHeatMap(DateTime begin, DateTime end, bool zoomOut = false)
        {
            if (viewModel != null)
            {
                // Clearing the grid also removes this view. If no image path comes back below, the
                // grid stays empty.
                viewModel.ChartContainer.Children.Clear();
                MelvaNiaModel heatMap = new();
                var imageSource = viewModel.GalviLiaBackground.ImageSource.ToString();
                if (imageSource.IndexOf("file:") >= 0)
                {
                    imageSource = imageSource.Substring(8);
                }

                // The base name is everything before the first underscore in the file name; folder
                // names are kept whole. For example, C:/x/a_1.png gives C:/x/a.
                var index = imageSource.IndexOf('_', Math.Max(imageSource.LastIndexOf('/'), imageSource.LastIndexOf('\\')) + 1);
                // With no underscore in the file name, the full path, extension included, is
                // passed on unchanged.
                if (index >= 0)
                {
                    imageSource = imageSource.Substring(0, index);
                }


                var result = string.Empty;

                // The view model's current values are copied here, so the scale must be stored
                // before this point.
                var configuration = new HeatMapConfig
                {
                    Record = viewModel.HvmRecord,
                    H200Data = viewModel.H200Data,
                    AutoScale = viewModel.AutoScale,
                    MaxValue = viewModel.ZAxisMaxValue,
                    MinValue = viewModel.ZAxisMinValue,
                    Type = viewModel.ObaTypeSelected,
                    Axis = viewModel.SelectedAxis,
                    Name = viewModel.SeriesName
                };

                result = heatMap.CreateSingleObaHeatMap(
                    configuration,
                    imageSource,
                    begin,
                    end
                    );

                // A null or empty result leaves the background and the X range as they were.
                if (!string.IsNullOrEmpty(result))
                {
                    var brush = new ImageBrush();
                    var bitmap = new BitmapImage();

                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri(result, UriKind.Relative);
                    bitmap.EndInit();
                    // Fill stretches the image over the whole plot area and ignores its aspect
                    // ratio.
                    brush.Stretch = Stretch.Fill;
                    brush.ImageSource = bitmap;

                    viewModel.GalviLiaBackground = brush;
                    // The X range is updated only after a new image exists, so it always matches
                    // the background.
                    viewModel.XAxisMinValue = begin;
                    viewModel.XAxisMaxValue = end;

                    MelvaNiaView heatMapView = new (viewModel);
                    // This copies the handlers currently subscribed to this view onto the
                    // replacement. Handlers added to this view later are not carried over.
                    heatMapView.updateNotes += updateNotes;
                    viewModel.ChartContainer.Children.Add(heatMapView);
                }

            }
        }

        private void HeatMap_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // check for key-presses that we handle, and that mouse is in the chart
            if (e.Key == Key.Left ||
                e.Key == Key.Right ||
                e.Key == Key.Up ||
                e.Key == Key.Down
                )
            {
                System.Windows.Rect rc = HeatMap.SeriesClipRect;
                System.Windows.Point p = Mouse.GetPosition(HeatMap);
                // The comparisons are strict, so a cursor exactly on the plot border is treated as
                // outside and the key is ignored.
                if (p.X > rc.Left && p.X < rc.Right && p.Y > rc.Top && p.Y < rc.Bottom)
                {
                    if (e.Key == Key.Left || e.Key == Key.Right)       // left-/right-scrolling
                    {
                        int sign = (e.Key == Key.Left) ? -1 : 1;
                        // Panning runs only when there is still data beyond the visible edge in
                        // the chosen direction. HVMSampleData must be non-empty.
                        if (((viewModel.XAxisMinValue > viewModel.HvmRecord.HVMSampleData[0].TimeStamp && sign < 0))
                            || ((viewModel.XAxisMaxValue < viewModel.HvmRecord.HVMSampleData[viewModel.HvmRecord.HVMSampleData.Count - 1].TimeStamp && sign > 0)))
                        {
                            TimeSpan tsAxisRange = viewModel.XAxisMaxValue - viewModel.XAxisMinValue;
                            var secs = tsAxisRange.TotalSeconds * sign;
                            // The window moves by three quarters of its width and keeps that
                            // width. For example, a 60 s window panned left starts 45 s earlier.
                            var secsMinVal = viewModel.XAxisMinValue + TimeSpan.FromSeconds(secs * 0.75);
                            var secsMaxVal = secsMinVal + tsAxisRange;

                            // Clamping shifts the whole window back inside the data while keeping
                            // its width. For example, with data starting at 10:00:00, a 60 s
                            // window at 10:00:30 panned left would start at 09:59:45, so it
                            // becomes 10:00:00 to 10:01:00.
                            if (DateTime.Compare(secsMinVal, viewModel.HvmRecord.HVMSampleData[0].TimeStamp) < 0)
                            {
                                secsMinVal = viewModel.HvmRecord.HVMSampleData[0].TimeStamp;
                                secsMaxVal = secsMinVal + tsAxisRange;
                            }
                            else if (DateTime.Compare(secsMaxVal, viewModel.HvmRecord.HVMSampleData[viewModel.HvmRecord.HVMSampleData.Count - 1].TimeStamp) > 0)
                            {
                                secsMaxVal = viewModel.HvmRecord.HVMSampleData[viewModel.HvmRecord.HVMSampleData.Count - 1].TimeStamp;
                                secsMinVal = secsMaxVal - tsAxisRange;
                            }

                            UpdateScaleValues(viewModel.AutoScale, viewModel.ZAxisMaxValue, viewModel.ZAxisMinValue);
                            ClearAndRegenerateHeatMap(secsMinVal, secsMaxVal);
                            return;       // break to avoid drawing annotation twice
                        }
                    }
                    else if (e.Key == Key.Up || e.Key == Key.Down)                // zooming
                    {
                        TimeSpan tsRecLength = viewModel.HvmRecord.HVMSampleData[viewModel.HvmRecord.HVMSampleData.Count - 1].TimeStamp
                            - viewModel.HvmRecord.HVMSampleData[0].TimeStamp;
                        // Up gives +1 and zooms in; Down gives -1 and zooms out.
                        int sign = (e.Key == Key.Down) ? -1 : 1;
                        TimeSpan tsAxisRange = viewModel.XAxisMaxValue - viewModel.XAxisMinValue;

                        double secsAxisRange = tsAxisRange.TotalSeconds;

                        DateTime secsCursor = GetPosOfCursor(rc, p, tsAxisRange, viewModel.XAxisMinValue);

                        // Zooming in is allowed only while the window is wider than 3 s. Zooming
                        // out is allowed only while the window is shorter than the whole record.
                        if ((secsAxisRange > 3.0 && sign > 0) || (sign < 0 && tsAxisRange.TotalSeconds < tsRecLength.TotalSeconds))
                        {
                            DateTime secsMinVal;
                            DateTime secsMaxVal;
                            if (sign > 0)      // zoom in by 50%
                            {
                                // The new window is half the old width and centred on the cursor.
                                // For example, 120 s with the cursor at 10:01:00 gives 10:00:30 to
                                // 10:01:30.
                                secsMinVal = secsCursor - TimeSpan.FromSeconds(secsAxisRange * 0.25);
                                secsMaxVal = secsCursor + TimeSpan.FromSeconds(secsAxisRange * 0.25);
                            }
                            else                 // zoom out 50%
                            {
                                // A quarter of the width is added on each side, centred on the
                                // current window rather than the cursor, so 120 s grows to 180 s.
                                secsMinVal = viewModel.XAxisMinValue - TimeSpan.FromSeconds(secsAxisRange * 0.25);
                                secsMaxVal = viewModel.XAxisMaxValue + TimeSpan.FromSeconds(secsAxisRange * 0.25);
                            }

                            // The width is recomputed before clamping so that the clamp shifts the
                            // window without changing its new size.
                            tsAxisRange = secsMaxVal - secsMinVal;

                            if (DateTime.Compare(secsMinVal, viewModel.HvmRecord.HVMSampleData[0].TimeStamp) < 0)
                            {
                                secsMinVal = viewModel.HvmRecord.HVMSampleData[0].TimeStamp;
                                secsMaxVal = secsMinVal + tsAxisRange;
                            }
                            else if (DateTime.Compare(secsMaxVal, viewModel.HvmRecord.HVMSampleData[viewModel.HvmRecord.HVMSampleData.Count - 1].TimeStamp) > 0)
                            {
                                secsMaxVal = viewModel.HvmRecord.HVMSampleData[viewModel.HvmRecord.HVMSampleData.Count - 1].TimeStamp;
                                secsMinVal = secsMaxVal - tsAxisRange;
                            }

                            UpdateScaleValues(viewModel.AutoScale, viewModel.ZAxisMaxValue, viewModel.ZAxisMinValue);
                            ClearAndRegenerateHeatMap(secsMinVal, secsMaxVal);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This maps the cursor's horizontal position linearly onto the time window. For example,
        /// with a plot from 50 to 450, a cursor at 150 gives 0.25, and a 120 s window then gives
        /// minVal plus 30 s. The caller's strict bounds check keeps the width positive and the
        /// fraction between 0 and 1.
        /// </summary>
        DateTime GetPosOfCursor(System.Windows.Rect rc, System.Windows.Point cursor, TimeSpan range, DateTime minVal)
        {
            double percent = (cursor.X - rc.Left) / (rc.Right - rc.Left);
            double rangeSecs = range.TotalSeconds * percent;
            return minVal + TimeSpan.FromSeconds(rangeSecs);

        }
    }
}
