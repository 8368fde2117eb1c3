/*
 * Dialog for reading and changing a meter's calibration-certificate interval and reminder through
 * a MeterViewModel. On load it asks the view model for the current settings and fills two combo
 * boxes and two text boxes when the callback arrives. The combo indexes themselves are the setting
 * values. Upload copies the selected indexes into public fields, starts the send to the meter
 * without waiting, and closes the window, so callers can read UpdateMeter, Interval and Reminder
 * afterwards.
 */
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SelmeVex.G4.ViewModels;
using System;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;

namespace BrireTo.SelmeVex.G4.Dialogs
{
    /// <summary>
    /// Interaction logic for CalCertRemindersDlg.xaml
    /// </summary>
    [SupportedOSPlatform("windows10.0.19041")]
    public partial class CalCertRemindersDlg : Window
    {
        public bool UpdateMeter;
        public int Interval;
        public int Reminder;
        public DateTime LastCert;
        private MeterViewModel _vm;
        public CalCertRemindersDlg()
        {
            InitializeComponent();
        }

        public CalCertRemindersDlg(MeterViewModel VM)
        {
            InitializeComponent();
            _vm = VM;
            this.Title = BrireTo.SDK.MimeMex.Properties.Resources.GIDS_CERTIFICATION_REMINDER;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The request is not awaited, so Loaded returns at once and the controls fill in only
            // when the callback runs.
            _vm.GetCertSettingsFromMeter(settings =>
            {
                try
                {
                    // Each setting is used directly as a list index, so Interval 2 selects the
                    // third entry. A value outside Int16 range throws OverflowException, which
                    // skips the remaining assignments and leaves those controls unchanged.
                    cmbxCertInterval.SelectedIndex = (System.Convert.ToInt16(settings.Interval));
                    cmbxCertReminder.SelectedIndex = (Convert.ToInt16(settings.Reminder));
                    tbLastCert.Text = settings.LastCert;
                    tbNextCert.Text = settings.NextCert;
                }
                catch (OverflowException) { /* Ignore */ }
            }).SafeFireAndForget();
        }

        private void UploadButton_Click(object sender, RoutedEventArgs e)
        {
            UpdateMeter = true;

            Interval = Convert.ToInt32(cmbxCertInterval.SelectedIndex);
            Reminder = Convert.ToInt32(cmbxCertReminder.SelectedIndex);

            // Close runs immediately after this, so the window is gone before the meter write
            // finishes.
            _vm.SendCalCertInfoToMeter(Interval, Reminder).SafeFireAndForget();
            this.Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
