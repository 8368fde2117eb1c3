/*
 * Shows RMS and peak spectrogram panes from a view model passed to the constructor, which paints
 * both scale bars with a color-scale bitmap from the application's resources and sets the pane
 * minimum heights. Each pane's min/max button collapses the other pane or resets the rows to an
 * even split, sharing one flag between the two buttons. Right-clicking a scale bar opens a range
 * dialog whose accepted limits are written to the view model as one-decimal strings, after which
 * auto scaling is turned off and that series is redrawn.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.ViewModels;
using BrireTo.SelmeVex.G4.Views;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.Tools.WinSpecific.Utilities;
using Brush = System.Windows.Media.Brush;
using Mouse = System.Windows.Input.Mouse;

namespace BrireTo.SelmeVex.G4.Views
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
    public partial class ObaHeatMapView : UserControl
    {
        #region PRIVATE FIELDS
        
        /// <summary>
        /// Minimum pane height while both panes are shown; a collapsed pane gets 0 so its zero star
        /// height can take effect.
        /// </summary>
        private const Int32 MIN_HEIGHT = 60;
        private ObaHeatMapViewModel _viewModel;
        /// <summary>
        /// Set true by either button, so pressing either button while a pane is collapsed takes the
        /// restore branch.
        /// </summary>
        private Boolean _rmsMinimized=false;
        
        #endregion PRIVATE FIELDS
        #region PUBLIC INTERFACE
        
        public ObaHeatMapView(ObaHeatMapViewModel viewModel)
        {
            InitializeComponent();

            this.DataContext = viewModel;
            _viewModel = viewModel;

            // Load errors are only logged; if the bitmap throws, the MinHeight lines are skipped
            // and the XAML values stay.
            try
            {
                ImageBrush ScaleBrush = new ImageBrush();

                // Pack URI naming a bitmap compiled into the application assembly.
                string file = "pack://application:,,,/Images/Spectrogram_ColorScale.bmp";
                ScaleBrush.ImageSource = new BitmapImage(new Uri(file, UriKind.Absolute));
                ScaleBrush.Stretch = Stretch.Fill;

                RmsScalePosition.Background = ScaleBrush;
                PeakScalePosition.Background = ScaleBrush;

                RmsPane.MinHeight = MIN_HEIGHT;
                PeakPane.MinHeight = MIN_HEIGHT;
            }
            catch (Exception ex)
            {
                LogFileStd.WriteLog(String.Format("Exception while loading scale:\r\n{0}", ex.Message));
            }
        }

        #endregion PUBLIC INTERFACE
        #region WIRE-UP METHODS
        #region EVENT HANDLERS
        
        /// <summary>
        /// The restore branch gives both rows 1* heights, splitting the space evenly.
        /// </summary>
        private void RmsMinMaxButton_Click(object sender, RoutedEventArgs e)
        {
            if (_rmsMinimized)
            {
                PeakSprectrogram.Visibility = Visibility.Visible;
                GridSplitterCell.Visibility = Visibility.Visible;
                RmsPane.Height = new GridLength(1, GridUnitType.Star);
                PeakPane.Height = new GridLength(1, GridUnitType.Star);
                RmsPane.MinHeight = MIN_HEIGHT;
                PeakPane.MinHeight = MIN_HEIGHT;
                _rmsMinimized = false;
            }
            else
            {
                // Zero star height together with zero MinHeight gives the peak row no space, so
                // the RMS row fills the grid.
                PeakPane.Height = new GridLength(0, GridUnitType.Star);
                PeakPane.MinHeight = 0;
                PeakSprectrogram.Visibility = Visibility.Hidden;
                GridSplitterCell.Visibility = Visibility.Hidden;
                _rmsMinimized = true;
            }           
        }

        /// <summary>
        /// Mirror of the RMS button: collapsing here hides the RMS row instead.
        /// </summary>
        private void PeakMinMaxButton_Click(object sender, RoutedEventArgs e)
        {
            if (_rmsMinimized)
            {
                RmsSpectrogram.Visibility = Visibility.Visible;
                GridSplitterCell.Visibility = Visibility.Visible;
                PeakPane.Height = new GridLength(1, GridUnitType.Star);
                RmsPane.Height = new GridLength(1, GridUnitType.Star);
                RmsPane.MinHeight = MIN_HEIGHT;
                PeakPane.MinHeight = MIN_HEIGHT;
                _rmsMinimized = false;
            }
            else
            {
                RmsPane.Height = new GridLength(0, GridUnitType.Star);
                RmsPane.MinHeight = 0;
                RmsSpectrogram.Visibility = Visibility.Hidden;
                GridSplitterCell.Visibility = Visibility.Hidden;
                _rmsMinimized = true;
            }
        }

        private void GridSplitterCell_DragStarted(object sender, DragStartedEventArgs e)
        {
            // Marks a splitter drag as in progress through the shared SplitterDragging flag.
            SplitterDragging.InProgress = true;
        }

        private void RmsScalePosition_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The dialog is owned by the main window and prefilled with the view model's current
            // RMS limit strings.
            HeatMapRangeScaleDialog hmRmsScale = new HeatMapRangeScaleDialog();
            hmRmsScale.Owner = Application.Current.MainWindow;
            hmRmsScale.Title = "RMS Spectrogram";

            hmRmsScale.ScaleMaxValue.Text = _viewModel.ZAxisMaxValRms;
            hmRmsScale.ScaleMinValue.Text = _viewModel.ZAxisMinValRms;

            // Limits change only when the dialog returns true; cancel or close leaves them as they
            // were.
            if (hmRmsScale.ShowDialogSafe() == true)
            {
                // "F1" keeps one decimal in the current culture, e.g. 12.34 becomes "12.3".
                _viewModel.ZAxisMaxValRms = hmRmsScale.MaxScaleValue.ToString("F1");
                _viewModel.ZAxisMinValRms = hmRmsScale.MinScaleValue.ToString("F1");
                // A manual range turns off automatic scaling before the RMS series is redrawn.
                _viewModel._autoScaleOption = false;
                _viewModel.UpdateMelvaNia(SeriesName.RMS);
            }
        }

        private void PeakScalePosition_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Same flow as the RMS handler, but reads and writes the peak limits and redraws the
            // peak series.
            HeatMapRangeScaleDialog hmPeakScale = new HeatMapRangeScaleDialog();
            hmPeakScale.Owner = Application.Current.MainWindow;
            hmPeakScale.Title = "Peak Spectrogram";

            hmPeakScale.ScaleMaxValue.Text = _viewModel.ZAxisMaxValPeak;
            hmPeakScale.ScaleMinValue.Text = _viewModel.ZAxisMinValPeak;

            if (hmPeakScale.ShowDialogSafe() == true)
            {
                _viewModel.ZAxisMaxValPeak = hmPeakScale.MaxScaleValue.ToString("F1");
                _viewModel.ZAxisMinValPeak = hmPeakScale.MinScaleValue.ToString("F1");
                _viewModel._autoScaleOption = false;
                _viewModel.UpdateMelvaNia(SeriesName.Peak);
            }
        }
        #endregion EVENT HANDLERS
        #endregion WIRE-UP METHODS
    }
}
