/*
 * Asks for a code and serial number to restore a meter through MeterViewModel and closes on
 * success. When closed without a true result, it tells listeners to cancel the connection attempt.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using BrireTo.SelmeVex.G4.ViewModels;
using GalaSoft.MvvmLight.Messaging;
using BrireTo.SDK.LorvaDex.Utilities;


namespace BrireTo.SelmeVex.G4.Dialogs
{
    public partial class HVM100RecoveryDlg : Window
    {
        MeterViewModel   _vm;

        public HVM100RecoveryDlg()
        {
            InitializeComponent();
        }

        public HVM100RecoveryDlg(MeterViewModel viewModel)
        {
            InitializeComponent();
            this.DataContext = viewModel;

            _vm = viewModel;
        }

        private void OKButtonClick(object sender, RoutedEventArgs e)
        {           
            // The view model reports back through the callback; only true shows the success
            // message and closes with a true result, and otherwise the dialog stays open.
            _vm.ClickedRestoreHVM100(Code.Text, Serial.Text, b =>
            {
                if (b)
                {
                    MsgBox.Show(BrireTo.SDK.MimeMex.Properties.Resources.GIDS_RESTORE_SUCCESSFUL);
                    this.DialogResult = true;
                    this.Close();
                }
            });
        }

        private void Field_TextChanged(object sender, TextChangedEventArgs e)
        {
            // OK is enabled only while both fields are non-empty.
            OKBtn.IsEnabled = (!string.IsNullOrEmpty(Code.Text) && !string.IsNullOrEmpty(Serial.Text)) ? true : false;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // A null or false result sends both cancel messages; Button_Click sets true and so
            // closes without them.
            if (!((this.DialogResult) ?? false))
            {
                Messenger.Default.Send(new MessagePayload("CancelConnectionAttempt", ""));
                Messenger.Default.Send(new MessagePayload("CloseCancelConnectionDlg", ""));
            }

            base.OnClosing(e);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
