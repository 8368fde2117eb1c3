/*
 * Turns a record's notes and overload times into Syncfusion chart annotations. DrawAnnotation
 * hides the annotations already on the chart, then adds a pencil image or a red line for each note
 * through InsertNoteIntoPlot, followed by an orange line for each overload. AddNoteToChart asks
 * the user for note text and returns the new note without drawing it. DelayedDrawAnnotation runs
 * DrawAnnotation once on the UI thread after a delay, through a timer held in a static field.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.DependencyInjection;
using BrireTo.Tools.WinSpecific.Utilities;
using BrireTo.SelmeVex.GalviLia.Dialogs;
using BrireTo.SelmeVex.VelmeRa.Dialogs;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using Syncfusion.UI.Xaml.Charts;
using ChartAxis = Syncfusion.UI.Xaml.Charts.ChartAxis;

namespace BrireTo.SelmeVex.GalviLia.Utilities;

public class LDAnnotation
{
    /// <summary>
    /// A pack URI root for the pencil images, which InsertNoteIntoPlot joins to a relative image
    /// path.
    /// </summary>
    public static readonly string G4_RESOURCE_ROOT = "pack://application:,,,/G4;component/";
    /// <summary>
    /// Keeps the one-shot timer referenced until it fires. Each new delayed draw replaces the
    /// reference.
    /// </summary>
    private static Timer delayedMethodTimer;

    #region Public Methods

    /// <summary>
    ///     Ask the user for a note to add to the plot at the specified timestamp.
    /// </summary>
    /// <param name="chart">Chart to add note to</param>
    /// <param name="location">Timestamp of note</param>
    public static MeterAnnotation AddNoteToChart(SfChart chart, string location)
    {
        // Stays null, and the method returns null, when the location is empty, its first field is
        // not a number, or the dialog is not confirmed.
        MeterAnnotation newNote = null;
        var noteText = string.Empty;
        if (!string.IsNullOrEmpty(location))
        {
            var fields = location.Split(',');
            double xVal;
            // Only the first comma-separated field is used, parsed with the invariant culture. For
            // example, "45000.5,12.3" gives the date 45000.5.
            if (double.TryParse(fields[0], NumberStyles.Float, CultureInfo.InvariantCulture, out xVal))
            {
                var timeStamp = DateTime.FromOADate(xVal);
                var noteWindow = new PlotAnnotationDlg();
                noteWindow.Owner = VisualTreeFindChild.FindParentWindow(chart);
                noteWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                // A note is created only when the dialog returns true.
                if (noteWindow.ShowDialogSafe() == true)
                {
                    noteText = noteWindow.NoteText;
                    newNote = new MeterAnnotation(timeStamp, AnnotationTypes.ChartNote);
                    newNote.Append(noteText);
                }
            }
        }
        return newNote;
    }

    public static void DrawAnnotation(HvmRecord hvmRecord, SfChart chart, string description = "unknown")
    {
        if (hvmRecord != null)
        {
            // Existing annotations are collapsed, not removed, so they stay in the collection
            // while the new ones are added after them.
            for (var i = 0; i < chart.Annotations.Count; i++)
                chart.Annotations[i].Visibility = Visibility.Collapsed;
        
            foreach (var note in hvmRecord.MeterNotesList)
                InsertNoteIntoPlot(hvmRecord, chart, note);
            DrawOverloadVerticalLines(hvmRecord, chart);
        }
    }

    private static void DrawOverloadVerticalLines(HvmRecord hvmRecord, SfChart chart)
    {
        foreach (var overload in hvmRecord.Overloads)
        {
            // Each overload time becomes an orange vertical line two pixels wide, with a resource
            // string as its tooltip shown above.
            var ann = new VerticalLineAnnotation
            {
                X1 = overload.ToOADate(),
                ToolTipContent = BrireTo.SDK.MimeMex.Properties.Resources.GIDS_overload,
                ToolTipPlacement = ToolTipLabelPlacement.Top,
                ShowToolTip = true,
                Stroke = new SolidColorBrush(Colors.Orange),
                StrokeThickness = 2
            };
            chart.Annotations.Add(ann);
        }

    }
    
    /// <summary>
    /// Meter and chart notes become pencil images, Overload notes become red vertical lines, and
    /// other types add nothing.
    /// </summary>
    public static void InsertNoteIntoPlot(HvmRecord hvmRecord, SfChart chart, MeterAnnotation note)
    {
        var path = string.Empty;
        if (note.type == AnnotationTypes.MeterNote || note.type == AnnotationTypes.ChartNote)
        {
            var imgAnnotation = new ImageAnnotation();
            try
            {
                // A chart with no area background gets the plain pencil, and any other chart gets
                // the white one.
                if (chart.AreaBackground == null) path = G4_RESOURCE_ROOT + "Images/Pencil.png";
                else path = G4_RESOURCE_ROOT + "Images/Pencil-White.png";
                imgAnnotation.ImageSource = new BitmapImage(new Uri(path, UriKind.Absolute));
            }
            catch (Exception exc)
            {
                // The message is shown on the UI thread. The annotation is still positioned and
                // added, just without an image.
                Ioc.Default.GetService<IDispatcherHelper>().CheckInvokeOnUi(() => { MessageBox.Show($"Exception while loading image\n\nPath: {path}\n\nException: {exc.Message}"); });
            }

            try
            {
                var chartheight = chart.ActualHeight;
                var width = chart.ActualWidth;
                // Needs at least one timestamp; an empty list throws, and the catch below swallows
                // it. For a span of 100 hours, a note at 98 hours is moved back to 95 hours, and
                // its tooltip goes to the left because it lies past 70 hours.
                var lastNoteDate = hvmRecord.TimeStamp[hvmRecord.TimeStamp.Count - 1] - hvmRecord.TimeStamp[0];
                var endOfGraph =  hvmRecord.TimeStamp[0] + TimeSpan.FromTicks((long)(lastNoteDate.Ticks * 0.95));
                var sixtyPercentOfGraph = hvmRecord.TimeStamp[0] + TimeSpan.FromTicks((long)(lastNoteDate.Ticks * 0.70));
                if (DateTime.Compare(note.timeStamp, endOfGraph) > 0)
                {
                    // This changes the note's stored timestamp, not just where it is drawn.
                    note.timeStamp = endOfGraph;
                }
                if (DateTime.Compare(note.timeStamp, sixtyPercentOfGraph) > 0)
                {
                    imgAnnotation.ToolTipPlacement = ToolTipLabelPlacement.Left;
                }
                imgAnnotation.X1 = note.timeStamp.ToOADate();
                // The image ends 30 pixels to the right of its start, converted back into axis
                // units, so it keeps a fixed pixel width whatever the zoom.
                var chartPoint = chart.ValueToPoint(chart.PrimaryAxis, (double)imgAnnotation.X1);
                var chartPoint2 = new Point {X = chartPoint + 30, Y = 0};
                var xVal2 = chart.PointToValue(chart.PrimaryAxis, chartPoint2);
                imgAnnotation.X2 = xVal2;
                var range = chart.SecondaryAxis.VisibleRange;
                var vr = range.End;
                var rangeDelta = range.Delta;
                if (chart.AreaBackground == null)
                {
                    // The top sits at 90% of the visible Y end, and the image is 28 pixels tall in
                    // axis units. For example, with End 100, Delta 100 and a height of 500, Y1 is
                    // 90 and Y2 is 84.4.
                    imgAnnotation.Y1 = vr * 0.9;
                    imgAnnotation.Y2 = vr * 0.9 - 28 * (rangeDelta / chartheight);
                }
                else
                {
                    // With a background set, Y1 is fixed and Y2 comes from the logarithm of the
                    // rendered height, not from the axis range.
                    var actualHeight = chart.RenderSize.Height;
                    imgAnnotation.Y1 = 1600;
                    imgAnnotation.Y2 = 530.21 * Math.Log(actualHeight) - 2375.8;
                }
            }
            catch (Exception exc)
            {
                // Positioning errors are dropped. The annotation is still added, with whatever
                // coordinates were set before the error.
                var debug = exc.Message;
            }

            imgAnnotation.ToolTipContent = note.noteText;
            // The tooltip shows the note's text for 8000 milliseconds.
            imgAnnotation.ToolTipShowDuration = 8000;
            imgAnnotation.ShowToolTip = true;
            imgAnnotation.ToolTipOpening += imgAnnotation_ToolTipOpening;
            chart.Annotations.Add(imgAnnotation);
        }
        else if (note.type == AnnotationTypes.Overload)
        {
            // An overload note becomes a red line whose tooltip, shown to its right, is the note's
            // own text.
            var ann = new VerticalLineAnnotation
            {
                X1 = note.timeStamp.ToOADate(),
                ToolTipContent = note.noteText,
                ToolTipPlacement = ToolTipLabelPlacement.Right,
                ShowToolTip = true,
                Stroke = new SolidColorBrush(Colors.Red),
                StrokeThickness = 2
            };
            chart.Annotations.Add(ann);
        }
    }
    private static void imgAnnotation_ToolTipOpening(object sender, ToolTipEventArgs e)
    {
        System.Diagnostics.Debug.WriteLine("Tooltip Text");
    }

    #endregion

    #region DelayedMethod

    public static void DelayedDrawAnnotation(HvmRecord hvmRecord, SfChart chart, int milliseconds)
    {
        // Fires once after the given milliseconds and never repeats. The callback runs off the UI
        // thread, so the drawing is passed to the UI thread, using the default description.
        delayedMethodTimer = new Timer(obj =>
        {
            Ioc.Default.GetService<IDispatcherHelper>().CheckInvokeOnUi(() =>
            {
                // Show your visual data
                DrawAnnotation(hvmRecord, chart);
            });
        }, null, milliseconds, Timeout.Infinite);

    }

    public static bool DeleteNoteFromChart(SfChart chart, string noteText)
    {
        return true;
    }

    #endregion DelayedMethod
}
