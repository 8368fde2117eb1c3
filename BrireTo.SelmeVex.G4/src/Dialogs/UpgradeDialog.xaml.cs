/*
 * Window for uploading firmware, options or IntEt files to a connected meter. The constructor ties
 * an UpgradeDialogViewModel to the given MeterViewModel, registers for messenger notifications,
 * broadcasts "CloseCancelConnectionDlg", and warns according to what FillInToFromVersions reports
 * for the firmware file. Three radio buttons switch between file kinds; each click first saves the
 * current path under the previously selected kind, so switching back restores it. Closing winds
 * down the upgrade and the meter view model and disposes the meter on a background task.
 * Ctrl+Shift+F12 toggles a debug console.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using GalaSoft.MvvmLight.Messaging;
using BrireTo.SelmeVex.G4.ViewModels;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SelmeVex.VelmeRa.Utilities;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SelmeVex.G4.Utilities;

namespace BrireTo.SelmeVex.G4.Dialogs
{
    using Properties = BrireTo.SDK.MimeMex.Properties;

    /// <summary>
    /// Interaction logic for UpgradeDialog.xaml
    /// </summary>
    public partial class UpgradeDialog : Window
    {
        /// <summary>
        /// OnClosing closes down and disposes this meter view model.
        /// </summary>
        public MeterViewModel MeterViewModel { get; set; }
        private UpgradeDialogViewModel viewModel;
        private RadioButton lastRadioButton;
        /// <summary>
        /// Taken from the constructing thread so CloseDialog can run Close there when a messenger
        /// callback arrives.
        /// </summary>
        private Dispatcher dispatcher;
        /// <summary>
        /// Set when a Ctrl or Shift key goes down; OnPreviewKeyDown reads both for Ctrl+Shift+F12.
        /// </summary>
        private bool ctrlKeyDown;
        private bool shiftKeyDown;

        /// <summary>
        /// Leaves viewModel and MeterViewModel null; OnClosing guards both.
        /// </summary>
        public UpgradeDialog()
        {
            InitializeComponent();
        }
        public UpgradeDialog(MeterViewModel mvm)
        {
            InitializeComponent();
            dispatcher = Dispatcher.CurrentDispatcher;
            MeterViewModel = mvm;
            viewModel = new UpgradeDialogViewModel();
            viewModel.SetMeterViewModel(mvm);
            DataContext = viewModel;
            viewModel.UploadButtonText = Properties.Resources.GIDS_uploadFirmware;
            // Firmware mode is preselected, matching lastRadioButton = FwCheckbox below.
            viewModel.FwUpgChkBoxSelected = true;            
            viewModel.Is831cChecked = true;
            // The header shows model and serial number, each trimmed and joined by a hyphen, only
            // when the serial number is not blank.
            if (!string.IsNullOrWhiteSpace(mvm.SerialNumber))
            {
                UpgradeHeader.Content = Properties.Resources.GIDS_Upgrading + "  " + mvm.ModelNumber.Trim() +
                                    "-" + mvm.SerialNumber.Trim();
            }
            // Only "CloseUpgradeDialog" acts on this window; other notifications are ignored.
            Messenger.Default.Register<MessagePayload>(this, ProcessMessage);
            Messenger.Default.Send(new MessagePayload("CloseCancelConnectionDlg", ""));
            lastRadioButton = FwCheckbox;
            // The direction is checked for the default firmware file; any direction without a case
            // here shows no message.
            switch (viewModel.FillInToFromVersions(viewModel.FwFileName))        //check firmware files to see if upgrade, downgrade
            {
                case UpgradeDialogViewModel.upgradeDirection.Downgrade:
                    MsgBox.Show(string.Format(Properties.Resources.GIDS_downgradingFirmware, viewModel.ToFromVersions),
                        Properties.Resources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.Warning);
                    break;
                case UpgradeDialogViewModel.upgradeDirection.SameVersion:
                    MsgBox.Show(string.Format(Properties.Resources.GIDS_sameVersionFirmware, viewModel.ToFromVersions),
                        Properties.Resources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.Warning);
                    break;
                case UpgradeDialogViewModel.upgradeDirection.InvalidDowngrade:
                    MsgBox.Show(string.Format(Properties.Resources.GIDS_invalidFirmwareDowngrade, viewModel.ToFromVersions),
                     Properties.Resources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.Warning);
                    // Only an invalid downgrade clears the file name, so no firmware file stays
                    // chosen.
                    viewModel.FwFileName = string.Empty;
                    break;
                case UpgradeDialogViewModel.upgradeDirection.UpgradeWithWarning:
                 MsgBox.Show(string.Format(Properties.Resources.GIDS_theresNoGoingBack, viewModel.ToFromVersions),
                     Properties.Resources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.Warning);
                    break;
            }

            // Firmware mode shows the to/from versions; the options and IntEt buttons hide them.
            ToFromLabel.Visibility = Visibility.Visible;

            if (mvm.Model.MeterType == MeterType.HVM200)
            {
                // IntEt uploads are not offered for an HVM200.
                IntEtCheckbox.IsEnabled = false;
            }
        }

        private void ProcessMessage(MessagePayload notificationMessage)
        {
            var message = notificationMessage.Notification;
            switch (message)
            {
                case "CloseUpgradeDialog":
                    CloseDialog();
                    break;
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            try
            {
                // The upgrade is wound down before the meter; IsClosing is set before CloseDown.
                viewModel?.ClosingUpgrade();

                if (null != MeterViewModel)
                {
                    MeterViewModel.IsClosing = true;
                    MeterViewModel.CloseDown();

                    // Dispose runs on a thread-pool task that is not awaited, so closing does not
                    // wait for it and this catch never sees its exceptions.
                    var closingTask = Task.Factory.StartNew(() => {
                        MeterViewModel.Dispose();
                    });
                }

                // For debugging upgrade process if needed
                ConsoleHelper.ReleaseConsole();
            }
            catch (Exception exc)
            {
                // Errors are logged with the tag "Error 68" and closing goes on; finally always
                // passes the event to the base class.
                LogFile.WriteLog("Error 68: " + exc.Message + " Stack: " + exc.StackTrace);
            }
            finally
            {
                base.OnClosing(e);
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void CloseDialog()
        {
            try
            {
                // Invoke runs Close on the dispatcher's thread and waits for it; any exception is
                // swallowed.
                dispatcher.Invoke(new Action(Close));
            }
            catch
            {}
        }

       
       
        /// <summary>
        /// Must run before lastRadioButton changes: it files the current path under the kind being
        /// left, and calling it later would file that path under the new kind.
        /// </summary>
        private void SwapFileNames()
        {
            if (lastRadioButton == FwCheckbox)
            {
                viewModel.lastFirmwareFileName = viewModel.FilePathName;
            }
            else if (lastRadioButton == OptionsCheckbox)
            {
                viewModel.lastOptionsFileName = viewModel.FilePathName;
            }
            else if (lastRadioButton == IntEtCheckbox)
            {
                viewModel.lastIntEtFileName = viewModel.FilePathName;
            }
        }

        /// <summary>
        /// With firmware path A chosen, clicking Options saves A as lastFirmwareFileName and loads
        /// lastOptionsFileName; clicking Firmware again restores A.
        /// </summary>
        private void FwRadioButton_Click(object sender, RoutedEventArgs e)
        {
            SwapFileNames();
            lastRadioButton = FwCheckbox;

            viewModel.FilePathName = viewModel.lastFirmwareFileName;
            // Only the file-name part of the restored path is shown.
            viewModel.FwFileName = Path.GetFileName(viewModel.FilePathName);
            ChooseFileButton.Content = Properties.Resources.GIDS_chooseFirmwareFile;
            UploadButton.Text = Properties.Resources.GIDS_uploadFirmware;
            ToFromLabel.Visibility = Visibility.Visible;
            // optionsUpdate is true only in options mode.
            viewModel.optionsUpdate = false;
            viewModel.ShowAllFilesDownloadedPrompt();
        }

        private void OptRadioButton_Click(object sender, RoutedEventArgs e)
        {
            SwapFileNames();
            lastRadioButton = OptionsCheckbox;

            viewModel.FilePathName = viewModel.lastOptionsFileName;
            viewModel.FwFileName = Path.GetFileName(viewModel.FilePathName);
            ChooseFileButton.Content = Properties.Resources.GIDS_chooseOptionsFile;
            UploadButton.Text = Properties.Resources.GIDS_uploadOptions;
            ToFromLabel.Visibility = Visibility.Hidden;
            viewModel.optionsUpdate = true;
            viewModel.ShowAllFilesDownloadedPrompt();
        }

        private void IntEtRadioButton_Click(object sender, RoutedEventArgs e)
        {
            SwapFileNames();
            lastRadioButton = IntEtCheckbox;

            viewModel.FilePathName = viewModel.lastIntEtFileName;
            viewModel.FwFileName = Path.GetFileName(viewModel.FilePathName);
            ChooseFileButton.Content = Properties.Resources.GIDS_chooseIntEtFile;
            UploadButton.Text = Properties.Resources.GIDS_uploadFirmware;
            ToFromLabel.Visibility = Visibility.Hidden;
            viewModel.optionsUpdate = false;
            // Firmware and options modes show the all-files-downloaded prompt; IntEt mode hides
            // it.
            viewModel.HideAllFilesDownloadedPrompt();
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.LeftShift:
                case Key.RightShift:
                    // Shift and Ctrl are recorded here and not cleared in this handler.
                    shiftKeyDown = true;
                    break;
                case Key.LeftCtrl:
                case Key.RightCtrl:
                    ctrlKeyDown = true;
                    break;
            }

            // F12 with both flags set toggles the console between attached and released.
            if (e.Key == Key.F12
                && ctrlKeyDown
                && shiftKeyDown)
            {
                if (ConsoleHelper.ConsoleIsActive)
                {
                    ConsoleHelper.ReleaseConsole();
                }
                else
                {
                    ConsoleHelper.GetConsole();
                }
            }
            // The key still goes to the base handler, so normal key handling continues.
            base.OnPreviewKeyDown(e);
        }
    }
}
