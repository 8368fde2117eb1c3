/*
 * Shows a meter's date and time and lets the user set the meter clock, either from the PC or from
 * a value typed into the picker. The constructor binds the view model and selects the meter's
 * current time zone. On load, a background task reads the meter's time and posts it back to the
 * picker on the UI thread. The Set button sends the time zone first and then the time, passing
 * null when PC sync is checked.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Threading.Tasks;
using System.Runtime.Versioning;
using Microsoft.Extensions.DependencyInjection;

using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.DependencyInjection;
using System.Windows.Controls.Primitives;
using BrireTo.SDK.MimeMex;
using BrireTo.SelmeVex.G4.ViewModels;
using BrireTo.SDK.LorvaDex.Utilities;


namespace BrireTo.SelmeVex.G4.Dialogs;

//*************************************************************************
// SyncClocksDlg
//*************************************************************************
[SupportedOSPlatform("windows10.0.19041")]
public partial class SyncClocksDlg : Window
{
    /// <summary>
    /// This is the same object as DataContext, so bindings and code-behind share its state.
    /// </summary>
    MeterViewModel _vm;

    //*****************************************************
    // Constructor
    //*****************************************************
    public SyncClocksDlg(MeterViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        _vm = viewModel;
        // Starts the zone selection at the meter's own zone.
        _vm.SelectedWinZoneId = _vm.MeterWinZoneId;
        this.Title = BrireTo.SDK.MimeMex.Properties.Resources.GIDS_instrumentDateAndTime;
    } // eof SyncClocksDlg

    //*****************************************************
    // Window_Loaded
    //*****************************************************
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // The read runs on the thread pool and the task is discarded, so Loaded returns at once.
        _ = Task.Run(async () =>
        {
            await _vm.GetDateTimeFromMeter((DateTime dt) =>
            {
                // The callback may run off the UI thread, so the picker is updated through the
                // dispatcher helper.
                Ioc.Default.GetService<IDispatcherHelper>().CheckBeginInvokeOnUi(() =>
                {
                    MeterDateTime.DateTime = dt;
                });
            });
        });
    } // eof Window_Loaded

    //*****************************************************
    // SetTimeButton_Click
    //*****************************************************
    private void SetTimeButton_Click(object sender, RoutedEventArgs e)
    {
        // This local shadows the picker control of the same name, which is reached through
        // this.MeterDateTime.
        DateTime? MeterDateTime;
        if (cbSyncDateTimeWithPC.IsChecked!.Value)
        {
            // Null is what the dialog passes when syncing with the PC is checked.
            MeterDateTime = null;
        }
        else
        {
            // The null-forgiving Value throws InvalidOperationException if the picker holds no
            // date.
            MeterDateTime = this.MeterDateTime.DateTime!.Value;
        }

        // The zone is sent before the time.
        _vm.SetMeterTimeZone();  // set to time zone of PC
        _vm.SetMeterTime(MeterDateTime);
        this.Close();
    }//eof SetTimeButton_Click

    //*****************************************************
    // SyncPcCheckBox_Checked
    //*****************************************************
    private void SyncPcCheckBox_Checked(object sender, RoutedEventArgs e)
    {
        MeterDateTime.IsEnabled = false;
        // Grey text marks the picker as unused while PC sync is on.
        MeterDateTime.Foreground = new SolidColorBrush(Color.FromArgb(255, 176, 176, 176));
    } // eof SyncPcCheckBox_Checked

    //*****************************************************
    // SyncPcCheckBox_Unchecked
    //*****************************************************
    private void SyncPcCheckBox_Unchecked(object sender, RoutedEventArgs e)
    {
        MeterDateTime.IsEnabled = true;
        MeterDateTime.Foreground = new SolidColorBrush(Colors.Black);
    } // eof SyncPcCheckBox_Unchecked

}//eof SyncClocksDlg
