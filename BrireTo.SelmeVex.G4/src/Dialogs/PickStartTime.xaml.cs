/*
 * Lets the user choose where a graph window starts within a data range, and works out how long
 * that window can be so the number of points stays under a configured limit. All times are
 * milliseconds from SlmConstants.Epoch. The constructor stores the inputs, calls GetDuration,
 * fills the text boxes and then sets isInit. After that, edits to the start time and changes to
 * the checkbox call UpdateEndTime, which recomputes the duration and keeps the end at or before
 * DataEnd. The caller reads StartTime, EndTime, IncludeOba and CancelGraphs once the window
 * closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;
using System.Runtime.Versioning;
using System.Windows.Input;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.MimeMex;
using BrireTo.SelmeVex.G4.ViewModels;

namespace BrireTo.SelmeVex.G4.Dialogs;

/// <summary>
/// Interaction logic for PickStartTime.xaml
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
public partial class PickStartTime : Window
{
    /// <summary>
    /// Only the Cancel button sets this to true; the OK button leaves it false.
    /// </summary>
    public bool CancelGraphs = false;
    private bool _includeOba;
    public bool IncludeOba { get { return _includeOba; } set { _includeOba = value; } }
    public double DataStart = 0.0;
    public double DataEnd = 0.0;
    public double StartTime = 0.0;
    public double EndTime = 0.0;
    /// <summary>
    /// The current window length as a TimeSpan, recomputed by UpdateEndTime.
    /// </summary>
    TimeSpan duration;
    private int NumOba;
    private int MaxMets;
    /// <summary>
    /// Stays false until the constructor has stored every value and filled the text boxes, so
    /// handlers triggered earlier do nothing (for example the IsChecked change in the constructor).
    /// </summary>
    private bool isInit = false;
    /// <summary>
    /// Milliseconds per point; the default of 1 is replaced by the constructor.
    /// </summary>
    private double Period = 1;

    //*****************************************************
    // Constructor
    //*****************************************************
    public PickStartTime(double dataStart, double dataEnd, int numOba, int maxMets, double period)
    {
        InitializeComponent();
        //***************************************************
        // No OBA data, disable the checkbox
        if (numOba <= 0)
        {
            cbIncludeOba.IsChecked = false;
            cbIncludeOba.IsEnabled = false;
        }
        NumOba = numOba;
        MaxMets = maxMets;
        Period = period;
        DataStart = dataStart;
        DataEnd = dataEnd;
        // DataStart and DataEnd must already be assigned here, because GetDuration reads them to
        // cap the result.
        double duration = GetDuration(NumOba, MaxMets, Period);
        StartTime = dataStart;
        // GetDuration caps the duration at the data span, so this end never passes DataEnd.
        EndTime = StartTime + duration;
        DateTime tempStart = SlmConstants.Epoch.AddMilliseconds(dataStart);
        DateTime tempEnd = SlmConstants.Epoch.AddMilliseconds(dataEnd);
        this.duration = TimeSpan.FromMilliseconds(duration);
        tbDateStart.Text = tempStart.ToString("yyyy/MM/dd HH:mm:ss.f");
        tbDateEnd.Text = tempEnd.ToString("yyyy/MM/dd HH:mm:ss.f");
        // Shows days.hours:minutes:seconds.tenths; for example 90,061,500 ms shows as
        // "01.01:01:01.5".
        tbDuration.Text = this.duration.ToString(@"dd\.hh\:mm\:ss\.f");
        tbStartTime.Text = tempStart.ToString("yyyy/MM/dd HH:mm:ss.f");
        tbEndTime.Text = (tempStart + this.duration).ToString("yyyy/MM/dd HH:mm:ss.f");
        isInit = true;
    } // eof PickStartTime

    //*****************************************************
    // GetDuration
    //*****************************************************
    private double GetDuration(int numOba, int maxMets, double period)
    {
        // All times are milliseconds from SlmConstants.Epoch, and period is in milliseconds per
        // point.
        double duration = 0;
        // The full data span, returned unchanged when there are no channels and otherwise used as
        // the upper cap.
        double interval = DataEnd - DataStart;
        if (maxMets <= 0 && numOba <= 0)
        {
            return interval;
        }
        int maxHighPoints;
        int maxObaPoints;
        // 64-bit processes get larger default limits, and options can override either one;
        // int.Parse throws if an option value is not a number.
        if (Environment.Is64BitProcess)
        {
            maxHighPoints = int.Parse(App.Options.Get("Graphing", "maxHighPoints", "8000000"));
            maxObaPoints = int.Parse(App.Options.Get("Graphing", "maxObaPoints", "300000"));
        }
        else
        {
            maxHighPoints = int.Parse(App.Options.Get("Graphing", "maxHighPoints", "3500000"));
            maxObaPoints = int.Parse(App.Options.Get("Graphing", "maxObaPoints", "180000"));
        }
        // With the 64-bit defaults, maxMets 4 and period 0.5 ms, this gives 8,000,000 / 4 =
        // 2,000,000 points × 0.5 = 1,000,000 ms, which is then capped to the interval.
        double temp = maxHighPoints;
        if (maxMets > 0)
        {
            temp = temp / maxMets;
        }
        if (numOba > 0)
        {
            // Reads the checkbox itself, not IncludeOba; when it is checked, the OBA limit
            // replaces the per-channel figure entirely, and maxMets is ignored.
            if (cbIncludeOba.IsChecked == true)
            {
                temp = maxObaPoints;
            }
        }
        duration = temp * period;
        if (duration > interval)
        {
            duration = interval;
        }
        return duration;
    } // eof GetDuration

    //*****************************************************
    // btnOk_Click
    //*****************************************************
    private void btnOk_Click(object sender, RoutedEventArgs e)
    {
        Close();
    } // eof btnOk_Click

    //*****************************************************
    // UpdateEndTime
    //*****************************************************
    private void UpdateEndTime()
    {
        // Uses the same no-channel test as GetDuration; in that case the end time set in the
        // constructor stays as it is.
        if (MaxMets <= 0 && NumOba <= 0)
        {
            return;
        }
        DateTime tempStart = SlmConstants.Epoch.AddMilliseconds(StartTime);
        DateTime tempEnd = SlmConstants.Epoch.AddMilliseconds(DataEnd);
        double duration = GetDuration(NumOba, MaxMets, Period);
        this.duration = TimeSpan.FromMilliseconds(duration);
        tbDuration.Text = this.duration.ToString(@"dd\.hh\:mm\:ss\.f");
        // Keeps the end time at or before the last data sample.
        if (tempStart + this.duration > tempEnd)
        {
            tempStart = tempEnd;
        }
        else
        {
            tempStart = tempStart + this.duration;
        }
        tbEndTime.Text = tempStart.ToString("yyyy/MM/dd HH:mm:ss.f");
        EndTime = (tempStart - SlmConstants.Epoch).TotalMilliseconds;
    } // eof UpdateEndTime

    //*****************************************************
    // cbIncludeOba_Changed
    //*****************************************************
    private void cbIncludeOba_Changed(object sender, RoutedEventArgs e)
    {
        // IncludeOba is updated even before initialization ends; only the recalculation waits for
        // isInit.
        IncludeOba = cbIncludeOba.IsChecked == true;
        if (isInit)
        {
            UpdateEndTime();
        }
    } // eof cbIncludeOba_Changed

    //*****************************************************
    // tbStartTime_TextChanged
    //*****************************************************
    private void tbStartTime_TextChanged(object sender, KeyEventArgs e)
    {
        DateTime value;
        // Runs on key events and uses only text that matches the display format exactly; partial
        // or invalid text leaves StartTime unchanged.
        if (isInit && DateTime.TryParseExact(tbStartTime.Text, "yyyy/MM/dd HH:mm:ss.f", null, DateTimeStyles.AdjustToUniversal, out value))
        {
            StartTime = (value - SlmConstants.Epoch).TotalMilliseconds;
            // Clamps the start into the data range; a start at or after DataEnd becomes one period
            // before it, so with DataEnd 10,000 and Period 0.5 it becomes 9,999.5.
            StartTime = StartTime < DataStart ? DataStart : StartTime;
            StartTime = StartTime >= DataEnd ? DataEnd - Period : StartTime;
            string v = (SlmConstants.Epoch.AddMilliseconds(StartTime)).ToString("yyyy/MM/dd HH:mm:ss.f");
            // The box is rewritten only when clamping or formatting changed the text.
            if (v != tbStartTime.Text)
            {
                tbStartTime.Text = v;
            }
            UpdateEndTime();
        }
    } // eof tbStartTime_TextChanged

    //*****************************************************
    // btnCancel_Click
    //*****************************************************
    private void btnCancel_Click(object sender, RoutedEventArgs e)
    {
        // The flag is set before closing so the caller can tell Cancel apart from OK.
        CancelGraphs = true;
        Close();
    } // eof btnCancel_Click
} // eof PickStartTime
