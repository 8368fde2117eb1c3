/*
 * Shows a meter's lock settings in a window and sends edited ones back through the view model. On
 * load it asks the view model for the meter's current settings and fills the mode dropdown, unlock
 * code and calibration checkbox from them. Upload turns the selected dropdown index back into a
 * lock mode, requires an unlock code, starts the send, records the mode on the view model,
 * broadcasts an update message and closes. Typed input in the code box is filtered to digits.
 */
using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SelmeVex.G4.ViewModels;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.MimeMex.Properties;
using System;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;

namespace BrireTo.SelmeVex.G4.Dialogs;

/// <summary>
/// Interaction logic for LockMeterDlg.xaml
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
public partial class LockMeterDlg: Window
{
    MeterViewModel MVM;

    public LockMeterDlg(MeterViewModel viewModel) : base()
    {
        InitializeComponent();
        Title = BrireTo.SDK.MimeMex.Properties.Resources.GIDS_LOCK_UNLOCK_METER;
        MVM = viewModel;
        // Add items to the dropdown
        cBxLockMode.Items.Add(BrireTo.SDK.MimeMex.Properties.Resources.GIDS_LOCKED_UNLOCKED);
        // Upload_Button_Click turns each item's index back into a mode, so with unlocked at 0 this
        // one is 1 (auto-store), then 2 (manual stop) and 3 (fully locked).
        cBxLockMode.Items.Add(BrireTo.SDK.MimeMex.Properties.Resources.GIDS_LOCKED_AUTO);
        cBxLockMode.Items.Add(BrireTo.SDK.MimeMex.Properties.Resources.GIDS_LOCKED_MANUAL);
        cBxLockMode.Items.Add(BrireTo.SDK.MimeMex.Properties.Resources.GIDS_LOCKED_FULLY);
    }


    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // The callback selects the entry by its text, which must equal one of the strings added in
        // the constructor; any mode not listed, Unlocked included, shows as unlocked.
        MVM.GetLockSettingsFromMeter(settings =>
        {
            switch (settings.LockingMode)
            {
                case LockMode.LockedWAutoStore:
                    cBxLockMode.SelectedValue = BrireTo.SDK.MimeMex.Properties.Resources.GIDS_LOCKED_AUTO;
                    break;
                case LockMode.LockedWManualStop:
                    cBxLockMode.SelectedValue = BrireTo.SDK.MimeMex.Properties.Resources.GIDS_LOCKED_MANUAL;
                    break;
                case LockMode.FullyLocked:
                    cBxLockMode.SelectedValue = BrireTo.SDK.MimeMex.Properties.Resources.GIDS_LOCKED_FULLY;
                    break;
                default:
                    cBxLockMode.SelectedValue = BrireTo.SDK.MimeMex.Properties.Resources.GIDS_LOCKED_UNLOCKED;
                    break;
            }
            tbUnlockCode.Text = settings.UnlockCode.ToString();
            cbAllowCalWhenLocked.IsChecked = settings.CalWhenLocked;
        }).SafeFireAndForget();
   }

    private void Upload_Button_Click(object sender, RoutedEventArgs e)
    {
        // Index 0, or no selection (-1), leaves the mode at Unlocked.
        LockMode mode = LockMode.Unlocked;
        // dropdown changed the order at some point. This code accomodates the original sent to the Meter. (auto/manual were swapped).
        if (cBxLockMode.SelectedIndex == 1)
            mode = LockMode.LockedWAutoStore;
        else if (cBxLockMode.SelectedIndex == 2)
            mode = LockMode.LockedWManualStop;
        else if (cBxLockMode.SelectedIndex == 3)
            mode = LockMode.FullyLocked;
        // An empty code stops the upload and keeps the window open.
        if (string.IsNullOrEmpty(tbUnlockCode.Text))
            MsgBox.Show(BrireTo.SDK.MimeMex.Properties.Resources.GIDS_mustEnterUnlockCode, BrireTo.SDK.MimeMex.Properties.Resources.GIDS_WARNING, MessageBoxButton.OK, MessageBoxImage.Warning);
        else
        {
            MVM.SendLockSettingsToMeter(mode, Convert.ToInt32(tbUnlockCode.Text),
                cbAllowCalWhenLocked.IsChecked ?? false).SafeFireAndForget();
            // The send is not awaited, so the mode is stored and the message sent before the meter
            // has answered.
            MVM.lockMode = mode;
            WeakReferenceMessenger.Default.Send(new MessagePayload("UpdateOpsButtons", ""));
            Close();
        }
    }

    private void Cancel_Button_Click(object sender, RoutedEventArgs e)
    {

    }
    private void tbUnlockCode_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Marking the event handled drops the typed text, so only digits reach the box.
        e.Handled = !LockCodeTextAllowed(e.Text);
    }

    /// <summary>
    /// Returns true when the text has no character outside 0-9: "42" gives true, "4a" false, null
    /// false, and "" true because nothing matches.
    /// </summary>
    public static bool LockCodeTextAllowed(string text)
    {
        bool ret = false;
        if (text != null)
        {
            Regex regex = new Regex("[^0-9]+"); // regex that matches disallowed non-numeric input
            ret = !regex.IsMatch(text);
        }
        return ret;
    }
}
