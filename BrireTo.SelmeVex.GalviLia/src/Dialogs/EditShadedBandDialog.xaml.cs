/*
 * A dialog for editing a shaded time band on a chart, with a start and end picker limited to the
 * data series, an Adjustment or Exclusion mode and a numeric offset. Changing the start picker
 * moves the view model's selected strip line straight away, and raises the end picker's minimum so
 * the band stays at least two seconds wide. Each of the delete, OK and cancel buttons sets the
 * DeleteTheBand and CancelButtonPressed flags before closing, so the caller reads those flags
 * after the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using BrireTo.SelmeVex.GalviLia.Models;
using BrireTo.SelmeVex.GalviLia.ViewModels;
using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SelmeVex.GalviLia.Dialogs;

/// <summary>
/// Interaction logic for EditShadedBandDialog.xaml
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
public partial class EditShadedBandDialog
{
    /// <summary>
    /// Turns an OLE Automation date held as a double into its time of day. For example, 0.75
    /// becomes 18:00:00, with the hours right-aligned in four characters. A null value is returned
    /// unchanged.
    /// </summary>
    public class TimeSpanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
            CultureInfo culture)
        {
            if (value != null)
            {
                var dateTimeOle = (double)value;
                var time = DateTime.FromOADate(dateTimeOle);
                var timeSpan = time.TimeOfDay;
                return $"{timeSpan.Hours,4:D2}:{timeSpan.Minutes,2:D2}:{timeSpan.Seconds,2:D2}";
            }
            return value;
        }

        /// <summary>
        /// Returns the displayed value as it is, so the text is never turned back into a date.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter,
            CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// Used as a count of seconds: the end must stay at least this far after the start. For
    /// example, a start of 10:00:00 gives an end minimum of 10:00:02.
    /// </summary>
    public const int MIN_WIDTH_OF_BAND_INDEX = 2;

    #region Fields

    /// <summary>
    /// A default of one day, which is only read and written through Value.
    /// </summary>
    private TimeSpan? _value = new(1, 0, 0, 0);
    private bool deleteTheBand;
    private bool cancelButtonPressed;
    private List<TimeHistPointModel> dataSeries;
    private GalviLiaViewModel viewModel;

    #endregion

    #region Constructor

    public EditShadedBandDialog(List<TimeHistPointModel> _data, GalviLiaViewModel _viewModel)
    {
        InitializeComponent();
        deleteTheBand = false;
        cancelButtonPressed = false;
        dataSeries = _data;
        viewModel = _viewModel;
        // Reads the first and last entries, so a series that is not null must hold at least one
        // point.
        if (dataSeries != null)
        {
            StartingDateTime.MinDateTime = dataSeries[0].TimeStamp;
            EndingDateTime.MaxDateTime = dataSeries[^1].TimeStamp;
            StartingDateTime.CustomPattern = "MM/dd/yy HH:mm:ss";
            EndingDateTime.CustomPattern = "MM/dd/yy HH:mm:ss";
        }
        Loaded += EditShadedBandDialog_Loaded;
    }
    private void EditShadedBandDialog_Loaded(object sender, RoutedEventArgs e)
    {
        // Sets the other mode's button first and the current mode's button last, so the current
        // mode is the final state. The handler then unsubscribes itself, so this runs only on the
        // first load.
        if(BandInsertionMode == EditBandType.Adjustment)
        {
            ExcludeBtn.IsChecked = true;
            AdjustBtn.IsChecked = true;
        }
        else
        {
            AdjustBtn.IsChecked = true;
            ExcludeBtn.IsChecked = true;
        }
        Loaded -= EditShadedBandDialog_Loaded;
    }
    #endregion

    #region Properties
    public DateTime StartTime
    {
        // Reads .Value, so the picker must hold a date when this is read.
        get => StartingDateTime.DateTime.Value;
        set => StartingDateTime.DateTime = value;
    }
    public DateTime EndTime
    {
        get => EndingDateTime.DateTime.Value;
        set => EndingDateTime.DateTime = value;
    }
    public DateTime EndMinDateTime
    {
        set => EndingDateTime.MinDateTime = value;
    }
    public DateTime StartMaxDateTime
    {
        set => StartingDateTime.MaxDateTime = value;
    }
    public EditBandType BandInsertionMode
    {
        get
        {
            // Adjustment is the default if neither are checked
            if (!AdjustBtn.IsChecked.HasValue)
            {
                AdjustBtn.IsChecked = true;
                return EditBandType.Adjustment;
            }
            return AdjustBtn.IsChecked.Value ? EditBandType.Adjustment : EditBandType.Exclusion;
        }
        set
        {
            if (value == EditBandType.Adjustment)
            {
                AdjustBtn.IsChecked = true;
                ExcludeBtn.IsChecked = false;
            }
            else
            {
                ExcludeBtn.IsChecked = true;
                AdjustBtn.IsChecked = false;
            }
        }
    }
    public double AdjustmentOffset
    {
        get
        {
            // Parses with the current culture, the same culture ToString uses in the setter. Text
            // that does not parse, such as "abc", yields 0.
            if (!double.TryParse(AdjOffset.Text, out var val))
                return 0;
            return val;
        }
        set => AdjOffset.Text = value.ToString();
    }
    public bool DeleteTheBand
    {
        get => deleteTheBand;
    }

    public bool CancelButtonPressed
    {
        get => cancelButtonPressed;
    }

    #endregion

    #region Actions

    public void SetNewEndMin(DateTime newStartTime)
    {
        try
        {
            // For example, a new start of 10:00:00 lets the end go no earlier than 10:00:02.
            var minEndTime = newStartTime.AddSeconds(MIN_WIDTH_OF_BAND_INDEX);
            EndingDateTime.MinDateTime = minEndTime;
        }
        catch (Exception)
        {
            MessageBox.Show("Crash!");
        }
    }

    public void SetNewStartMax(DateTime newEndTime)
    {
        try
        {
            // Mirrors SetNewEndMin: an end of 10:00:10 lets the start go no later than 10:00:08.
            StartingDateTime.MaxDateTime = newEndTime.AddSeconds(- MIN_WIDTH_OF_BAND_INDEX);
        }
        catch (Exception)
        {
            MessageBox.Show("CRASH!!!");
        }
    }

    #endregion

    #region Events

    private void DeleteBand_Click(object sender, RoutedEventArgs e)
    {
        deleteTheBand = true;
        cancelButtonPressed = false;
        Close();
    }

    private void OK_Click(object sender, RoutedEventArgs e)
    {
        deleteTheBand = false;
        cancelButtonPressed = false;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // A band that is not already being edited is a new band, so it is marked for deletion when
        // the user cancels.
        cancelButtonPressed = true;
        // Only delete if the user is editing a new band and cancelled out.
        if (viewModel.editingExistingBand)
            deleteTheBand = false;
        else
            deleteTheBand = true;
        Close();
    }

    public TimeSpan? Value
    {
        get => _value;
        set => _value = value;
    }

    private void StartingDateTime_DateTimeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Skips the update when the start equals the first data timestamp, which is also the
        // picker's minimum.
        if (dataSeries != null && dataSeries[0].TimeStamp != StartTime)
        {
            // Strip line positions are OLE Automation dates, so the start is converted to match
            // them.
            var axtNew = StartTime.ToOADate();
            SetNewEndMin(StartTime);
            if (viewModel.selectedStripline != viewModel.NOT_A_STRIPLINE && viewModel.EditBandsList.Count > 0)
            {
                // Widens the band by exactly as much as its start moved back, so its end stays
                // put. For example, a start of 100.0 with width 0.5 moved to 99.9 gives a width of
                // 0.6, and the end stays at 100.5.
                var deltaMS = viewModel.EditBandsList[viewModel.selectedStripline].StripLine.Start - axtNew;
                viewModel.EditBandsList[viewModel.selectedStripline].StripLine.Width += deltaMS;
                viewModel.EditBandsList[viewModel.selectedStripline].StripLine.Start = axtNew;
            }
            else
            {
                MessageBox.Show("Start: Why is selected StripLine not valid!");
            }
            Doze.Delay(50);
        }
    }

    private void EndingDateTime_DateTimeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
    }

    #endregion
}
