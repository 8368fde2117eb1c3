/*
 * Uploads firmware, options or INT-ET files to a connected meter and drives the dialog's progress,
 * waiting and results panels. SetMeterViewModel has to run before the commands do, because nearly
 * every method reads meterViewModel and its meter type. DoFirmwareUpgrade picks a route by meter
 * type. HVM200 files go out in one HTTP POST, followed by FinishUpdatingHvm200 and
 * WaitForConnection. M831C and INT-ET uploads go through UploadIntEtViaHLD, which reboots the
 * meter, chunk-uploads the file, polls the unbundling messages and waits for reconnection. Other
 * meters are handed to MeterViewModel.UploadNoWizard. The flags cancelUpgrade, uploadInProgress
 * and fwUploadSuccessful carry state between these steps and ClosingUpgrade.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Win32;
using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.G4.ViewModels;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Models;
using BrireTo.SDK.ObviRa.Models;
using BrireTo.SDK.MimeMex.Properties;
using Newtonsoft.Json.Linq;
using BrireTo.SDK.LDDialogServiceStd;
using ConsoleHelper = BrireTo.SelmeVex.VelmeRa.Utilities.ConsoleHelper;
using FirmwareFileUtil = BrireTo.SDK.ObviRa.Utilities.M831CFirmwareFileUtil;

namespace BrireTo.SelmeVex.G4.ViewModels
{
    /// <summary>
    /// Inherits MvvmLight's ObservableObject so the property setters below can call
    /// RaisePropertyChanged. The view binds to those properties and to the two RelayCommands, and
    /// the upload methods started by the command update the same properties as they go.
    /// </summary>
    public class UpgradeDialogViewModel : GalaSoft.MvvmLight.ObservableObject
    {
        #region Class definitions

        /// <summary>
        /// True only while Upload831cFile is sending chunks. ClosingUpgrade checks it to decide
        /// whether an 831C meter must be told that the upload was cancelled.
        /// </summary>
        private bool uploadInProgress = false;
        /// <summary>
        /// Set by ClosingUpgrade or by an "error:" unbundling message. The chunk loop, the
        /// unbundling poll and both reconnect loops test it and stop. Upload831cFile resets it to
        /// false at its start, so a cancel left over from an earlier run does not end a new one.
        /// </summary>
        private bool cancelUpgrade = false;
        /// <summary>
        /// Part of CmdDoFwUpgrade's CanExecute. DoFirmwareUpgrade sets it before starting its task
        /// and clears it at the end of that task, calling RaiseCanExecuteChanged each time so the
        /// button state follows.
        /// </summary>
        private bool fwUpgradeInProgress = false;
        /// <summary>
        /// Held true by PreBoot831C during the pre-upload reboot, so CmdDoFwUpgrade stays disabled
        /// while the meter restarts.
        /// </summary>
        private bool meterRebootInProgress = false;
        /// <summary>
        /// Set by ShowUnbundlingMessages once the meter reports decrypting, extracting or ready for
        /// reboot, or straight away for INT-ET. UploadIntEtViaHLD reads it to choose between
        /// waiting for the meter to reconnect and showing the failed-upload result.
        /// </summary>
        private bool fwUploadSuccessful = false;

        private Visibility _unzipMsgVisibility;
        private int _upgradeProgress;

        /// <summary>
        /// A pacing value handed to the view along with UpgradeProgress. The code sets it per
        /// phase: 0.8 while firmware chunks go out, 9 for options, 5 while waiting on a reboot and
        /// 30 once the meter answers.
        /// </summary>
        private double _progressBarSpeed;

        private string _uploadButtonText;

        private bool _fwUpgChkBoxSelected;

        private bool _optionsChkBoxSelected;

        private bool _intEtChkBoxSelected;

        private string _fwFileName;

        private string _toFromVersions;

        private bool _isUpgradeView = true;

        private bool _isWaitingView;

        private bool _isResultsView;

        private string _resultsMessage;

        private string _unbundlingPrompt;

        private string _upgradeStatusMessages;

        private bool _upgradeMsgVisiblity;

        /// <summary>
        /// Unbundling progress bar state, driven by ShowUnbundlingMessages: 30 at decrypting, 95 at
        /// extracting and 100 at ready for reboot, with the speed raised at each step.
        /// </summary>
        private int _unbundleProgress;
        private bool _unbPrgBarVisibility;

        private double _unbPrgBarSpeed;

        /// <summary>
        /// Holds the user's answer to the all-files-downloaded prompt. CmdDoFwUpgrade stays
        /// disabled while it is false. Upload831cFile sends it as the startupload flags value, 1 or
        /// 0, and with 0 that method calls EndUpload after the chunks and returns false.
        /// </summary>
        private bool _allFilesDownloadedFlag;

        private bool _showAllFilesDownloadedFlag;

        private bool _is831cChecked;

        private bool _enableFwOptCheckboxes;

        #endregion

        #region Public properties

        public string lastFirmwareFileName { get; set; } = string.Empty;

        /// <summary>
        /// Set by GetLatestFwPathAndName to the most recently written options file on the desktop
        /// that matches the meter type's pattern. Left empty when none is found.
        /// </summary>
        public string lastOptionsFileName { get; set; } = string.Empty;

        /// <summary>
        /// Name of the newest file in the firmware folder whose name starts with 831-INT-ET,
        /// searched for every meter type.
        /// </summary>
        public string lastIntEtFileName { get; set; } = string.Empty;

        /// <summary>
        /// Firmware version string read from the meter in SetMeterViewModel. FillInToFromVersions
        /// parses it for the version comparison, and ExpandZippedFile passes it on to choose
        /// between a patch and a full image.
        /// </summary>
        public string curVersion { get; set; } = string.Empty;

        /// <summary>
        /// Full path of the file to upload, set by ChooseFile and GetLatestFwPathAndName.
        /// Upload831cFile replaces it with the path of the image extracted from the zip, so after a
        /// firmware upload it no longer points at the archive.
        /// </summary>
        public string FilePathName { get; set; }

        public RelayCommand CmdChooseFile { get; private set; }

        public RelayCommand CmdDoFwUpgrade { get; private set; }

        /// <summary>
        /// Selects options over firmware in three places: the SBC options upload for LxT and 831
        /// meters, the "op" type for M831C, and the faster pacing in Upload831cFile and
        /// ShowUnbundlingMessages.
        /// </summary>
        public bool optionsUpdate { get; set; }

        public MeterViewModel meterViewModel { get; set; }

        #endregion

        #region Local variables

        /// <summary>
        /// Firmware folder, fixed in the constructor. It is the dialog's starting folder and the
        /// search root for firmware and INT-ET files.
        /// </summary>
        private string initFwPath = string.Empty;
        /// <summary>
        /// Last "Bytes Sent" line built by Upload831cFile, written to the console and to the
        /// upgrade log.
        /// </summary>
        private string uploadMsg = string.Empty;

        #endregion

        #region Constructors

        /// <summary>
        /// Builds the commands and the initial view state. meterViewModel is still null here, so
        /// SetMeterViewModel has to run before the user can pick a file (ChooseFile returns early
        /// without it) or start an upgrade.
        /// </summary>
        public UpgradeDialogViewModel()
        {
            CmdChooseFile = new RelayCommand(ChooseFile, null);
            // The upgrade button is enabled only when no upgrade or pre-upload reboot is running,
            // a file name is set and the all-files prompt has been answered. These are plain
            // fields, so the code calls RaiseCanExecuteChanged itself after changing them.
            CmdDoFwUpgrade = new RelayCommand(DoFirmwareUpgrade, () => !fwUpgradeInProgress && !string.IsNullOrWhiteSpace(FwFileName) && AllFilesDownloadedFlag && !meterRebootInProgress);

            UpgradeProgress = 0;

            FwFileName = String.Empty;
            FilePathName = string.Empty;

            IsUpgradeView = true;
            IsWaitingView = false;
            IsResultsView = false;

            try
            {
                // The firmware folder sits beside the executing assembly. If reading that location
                // throws, a fixed fallback folder is used instead.
                initFwPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\Firmware";
            }
            catch
            {
                initFwPath = @"C:\Temp\FW";
            }

            // Creates the folder if it is missing and leaves an existing one as it is, so the file
            // dialog and the GetFiles searches have a real directory.
            System.IO.Directory.CreateDirectory(initFwPath);

            // Starts with the prompt shown and the upgrade disabled. SetMeterViewModel lifts this
            // for HVM200 and M831C, and HideAllFilesDownloadedPrompt does so for the other types.
            AllFilesDownloadedFlag = false;

            ShowAllFilesDownloadedFlag = true;

            UnzipMsgVisibility = Visibility.Collapsed;
        }
        #endregion

        #region Button Events
        #endregion

        #region Public Methods
        /// <summary>
        /// Wires the dialog to a meter and must be awaited before the commands are used.
        /// meterViewModel is stored first because GetLatestFwPathAndName reads its meter type. The
        /// version read afterwards is what FillInToFromVersions later compares against. HVM200 and
        /// M831C meters skip the all-files-downloaded prompt and can start an upgrade at once.
        /// </summary>
        public async Task SetMeterViewModel(MeterViewModel mvm)
        {
            meterViewModel = mvm;
            GetLatestFwPathAndName();
            curVersion = await meterViewModel.GetMeterFirmwareVersion();
            // Firmware is the default selection, which makes ChooseFile open the firmware folder
            // and run the version check.
            FwUpgChkBoxSelected = true;

            if (meterViewModel.Model.MeterType == MeterType.HVM200 || meterViewModel.Model.MeterType == MeterType.M831C)
            {
                AllFilesDownloadedFlag = true;
                ShowAllFilesDownloadedFlag = false;
            }

        }
        /// <summary>
        /// Re-arms the prompt, and so disables the upgrade, only for meter types other than HVM200
        /// and M831C. For those two it changes nothing.
        /// </summary>
        public void ShowAllFilesDownloadedPrompt()
        {
            if (meterViewModel.Model.MeterType != MeterType.HVM200 && meterViewModel.Model.MeterType != MeterType.M831C)
            {
                AllFilesDownloadedFlag = false;
                ShowAllFilesDownloadedFlag = true;
            }
        }

        /// <summary>
        /// Called once the user confirms all files are present. Setting AllFilesDownloadedFlag to
        /// true satisfies that part of CmdDoFwUpgrade's CanExecute.
        /// </summary>
        public void HideAllFilesDownloadedPrompt()
        {
            AllFilesDownloadedFlag = true;
            ShowAllFilesDownloadedFlag = false;
        }


        #endregion

        #region Private Methods
        /// <summary>
        /// Preselects the newest matching files so the dialog opens with a file ready. Firmware
        /// comes from the firmware folder using a pattern per meter type, INT-ET from the same
        /// folder, and options from the desktop. In each search the newest file by LastWriteTime
        /// wins: given two LxT*.rom files, the one written last becomes FwFileName. Any exception
        /// from the searches is caught, leaving the properties as they were.
        /// </summary>
        private void GetLatestFwPathAndName()
        {
            try
            {
                string filter = string.Empty;

                switch (meterViewModel.Model.MeterType)
                {
                    case MeterType.HVM200:
                        filter = "*.fwHvm2";
                        break;
                    case MeterType.LxT:
                    case MeterType.LxTse:
                        filter = "LxT*.rom";
                        break;
                    case MeterType.M831:
                        filter = "831*.rom";
                        break;
                    case MeterType.M831C:
                        filter = "*.fw831C";
                        break;
                    default:
                        break;
                }

                DirectoryInfo di = new DirectoryInfo(initFwPath);
                FileInfo[] Files = di.GetFiles(filter);

                // With no match, FilePathName and FwFileName keep their earlier values, so
                // CmdDoFwUpgrade stays disabled until ChooseFile sets a name.
                if (Files.Length != 0)
                {
                    FileInfo file = Files.OrderByDescending(f => f.LastWriteTime).First();

                    FilePathName = (file.FullName);
                    FwFileName = Path.GetFileName(file.Name);
                }

                // The INT-ET search reuses the firmware folder's DirectoryInfo and runs whatever
                // the meter type.
                filter = "831-INT-ET*";
                Files = di.GetFiles(filter);

                if (Files.Length != 0)
                {
                    FileInfo file = Files.OrderByDescending(f => f.LastWriteTime).First();
                    lastIntEtFileName = Path.GetFileName(file.Name);
                }

                switch (meterViewModel.Model.MeterType)
                {
                    case MeterType.HVM200:
                        filter = "*.opHvm2";
                        break;
                    case MeterType.LxT:
                    case MeterType.LxTse:
                        filter = "LxT*.opt";
                       break;
                    case MeterType.M831:
                        filter = "831*.opt";
                        break;
                    case MeterType.M831C:
                        filter = "*.op831c";
                        break;
                    default:
                        break;
                }

                // Options files are looked for on the user's desktop, not in the firmware folder.
                // ChooseFile starts its options dialog there too.
                DirectoryInfo di2 = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
                Files = di2.GetFiles(filter);

                if (Files.Length != 0)
                {
                    FileInfo file = Files.OrderByDescending(f => f.LastWriteTime).First();
                    lastOptionsFileName = file.Name;
                }
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
            }
        }

        /// <summary>
        /// Lets the user pick the upload file. The checkboxes decide the dialog in priority order:
        /// firmware, then options, else INT-ET. After a pick, firmware files for M831C, M831 and
        /// HVM200 go through FillInToFromVersions, and its result decides which warning appears or
        /// whether the choice is rejected.
        /// </summary>
        private void ChooseFile()
        {
            var strFileName = string.Empty;
            OpenFileDialog dlg = new OpenFileDialog();

            // Without a meter there is no type to filter by, so no dialog is shown.
            if (meterViewModel != null)
            {
                string desktopFolder;

                if (FwUpgChkBoxSelected)
                {
                    dlg.InitialDirectory = initFwPath;

                    // For firmware on a meter that is neither 831C nor HVM200, no filter or
                    // extension is set and the dialog shows its default.
                    if (meterViewModel.Model.Is831C)
                    {
                        dlg.DefaultExt = ".fw831c";
                        dlg.Filter = $"831C {Resources.GIDS_firmware} (*.fw831c)|*.fw831c";
                    }
                    else if (meterViewModel.Model.IsHvm200)
                    {
                        dlg.DefaultExt = ".fwHvm2";
                        dlg.Filter = $"HVM200 {Resources.GIDS_firmware} (*.fwHvm2)|*.fwHvm2";
                    }

                }
                else if (OptionsChkBoxSelected)
                {
                    desktopFolder = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

                    dlg.InitialDirectory = desktopFolder;

                    if (meterViewModel.Model.Is831C)
                    {
                        dlg.DefaultExt = ".op831c";
                        dlg.Filter = $"831C {Resources.GIDS_optionsToolsMenuItem} (*.op831c)|*.op831c";
                    }
                    else if (meterViewModel.Model.IsHvm200)
                    {
                        dlg.DefaultExt = ".opHvm2";
                        dlg.Filter = $"HVM200 {Resources.GIDS_optionsToolsMenuItem} (*.opHvm2)|*.opHvm2";
                    }
                    else
                    {
                        dlg.DefaultExt = ".opt";
                        dlg.Filter = $"831 {Resources.GIDS_optionsToolsMenuItem} (*.opt)|*.opt";
                    }
                }
                else
                {
                    // The INT-ET pattern matches by name prefix with no extension, hence the empty
                    // DefaultExt.
                    dlg.InitialDirectory = initFwPath;
                    dlg.DefaultExt = "";
                    dlg.Filter = $"INT-ET {Resources.GIDS_firmware} (831-INT-ET*)|831-INT-ET*";
                }
            }
            else
            {
                return;
            }
            dlg.RestoreDirectory = false;

            // Show open file dialog box
            bool? res = dlg.ShowDialog();

            // Process open file dialog box results 
            if (res == true)
            {
                // Save document 
                FilePathName = dlg.FileName;

                // Setting FwFileName is what lets CmdDoFwUpgrade's CanExecute pass, provided the
                // other conditions hold.
                FwFileName = Path.GetFileName(FilePathName);

                if (FwUpgChkBoxSelected)
                {
                    if (meterViewModel.Model.MeterType == MeterType.M831C || meterViewModel.Model.MeterType == MeterType.M831 || meterViewModel.Model.MeterType == MeterType.HVM200)
                    {
                        // FillInToFromVersions also fills ToFromVersions, which each message below
                        // formats into its text.
                        upgradeDirection direction = FillInToFromVersions(FilePathName);

                        switch (direction)
                        {
                            case upgradeDirection.Upgrade:
                                break;
                            case upgradeDirection.Downgrade:
                                MsgBox.Show(string.Format(Resources.GIDS_downgradingFirmware, ToFromVersions), Resources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.None, WindowStyle.None, DontShowList.ShowAlways);
                                break;
                            case upgradeDirection.SameVersion:
                                MsgBox.Show(string.Format(Resources.GIDS_sameVersionFirmware, ToFromVersions), Resources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.None, WindowStyle.None, DontShowList.ShowAlways);
                                break;
                            case upgradeDirection.InvalidDowngrade:
                                MsgBox.Show(string.Format(Resources.GIDS_invalidFirmwareDowngrade, ToFromVersions), Resources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.None, WindowStyle.None, DontShowList.ShowAlways);
                                // Clearing FwFileName disables the upgrade command for this
                                // rejected downgrade. FilePathName still holds the chosen path.
                                FwFileName = string.Empty;
                                return;
                            case upgradeDirection.UpgradeWithWarning:
                                MsgBox.Show(string.Format(Resources.GIDS_theresNoGoingBack, ToFromVersions), Resources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.None, WindowStyle.None, DontShowList.ShowAlways);
                                break;
                            default:
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Outcome of FillInToFromVersions. InvalidDowngrade and UpgradeWithWarning refine
        /// Downgrade and Upgrade when the move crosses version 3.0.6, downward or upward.
        /// </summary>
        public enum upgradeDirection
        {
            Downgrade,
            SameVersion,
            Upgrade,
            InvalidDowngrade,
            UpgradeWithWarning
        }

        /// <summary>
        /// Runs the upgrade for the current meter type. The in-progress flag is set and the command
        /// refreshed synchronously, so the button disables before the work starts. The rest runs in
        /// a task that is not awaited, so this method returns at once. When the meter is not
        /// stopped the user must confirm; a No reply skips every upload and only resets the flags.
        /// </summary>
        private void DoFirmwareUpgrade()
        {
            var proceed = true;

            int ret = 0;

            fwUpgradeInProgress = true;

            fwUploadSuccessful = false;

            CmdDoFwUpgrade.RaiseCanExecuteChanged();

            Task.Factory.StartNew(async () =>
            {
                // GetRunState returns Stop when it cannot read the state, so a failed status query
                // also skips this confirmation.
                if (await GetRunState() != StateButtons.Stop)
                {
                    proceed = MsgBox.Show(Resources.GIDS_stopStoreRebootYesNo, Resources.GIDS_WARNING, MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.None, WindowStyle.None, DontShowList.ShowAlways) != MessageBoxResult.No;

                    if (proceed)
                    {
                        // M831C meters get no stop command here. Their upload path reboots them in
                        // PreBoot831C instead.
                        if (meterViewModel.Model.MeterType != MeterType.M831C)
                        {
                            await meterViewModel.MeterStopCommand();
                        }
                    }
                }

                if (proceed)
                {
                    if (meterViewModel.Model.MeterType != MeterType.HVM200)
                    {
                        // The open WebSocket is closed before any non-HVM200 upload.
                        if (meterViewModel.HasConnectedWebSocket)
                        {
                            meterViewModel.DisconnectWebSocket();
                        }

                        if (IntEtChkBoxSelected)
                        {
                            // An INT-ET file goes through UploadIntEtViaHLD only when the meter
                            // reports INT-ET. A null IsINT_ET counts as false and takes the SBC
                            // route below.
                            if (meterViewModel.IsINT_ET ?? false)
                            {
                                await UploadIntEtViaHLD(false, true);
                            }
                            else
                            {
                                // The dialog is closed through the messenger before the SBC upload
                                // starts, and the code waits for that dispatch to finish.
                                await Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                                {
                                    Messenger.Default.Send(new MessagePayload("CloseUpgradeDialog", ""));
                                }));

                                // The IPv4 address becomes an int by reversing its bytes and
                                // reading them in machine order. On a little-endian machine,
                                // octets a.b.c.d give a*2^24 + b*2^16 + c*2^8 + d. The first octet
                                // lands in the high byte, so a first octet of 128 or more gives a
                                // negative number.
                                var addr = BitConverter.ToInt32(IPAddress.Parse(meterViewModel.IpAddress).GetAddressBytes().Reverse().ToArray(), 0);
                                var connectionString = $"IPSBC;{addr};{meterViewModel.Port};{8000};{meterViewModel.Password}";

                                ret = MeterViewModel.UploadNoWizard(SBCUploadType.IntEtFW, connectionString, FilePathName, false);
                            }
                        }
                        else if (meterViewModel.Model.MeterType == MeterType.M831C)
                        {
                            // For M831C, the options flag picks "op" or "fw" inside
                            // UploadIntEtViaHLD.
                            await UploadIntEtViaHLD(optionsUpdate, false);
                        }
                        else
                        {
                            await Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                            {
                                Messenger.Default.Send(new MessagePayload("CloseUpgradeDialog", ""));
                            }));

                            // LxT/831 Only
                            var connectionString = string.Empty;

                            // The meter is sent Disconnect&Speed before the SBC upload is handed
                            // the connection.
                            await meterViewModel.Model.SendCommandAsync("/sdk?func=Disconnect&Speed");

                            if (meterViewModel.ConnectionType == ConnectionType.TCPIP)
                            {
                                var addr = BitConverter.ToInt32(IPAddress.Parse(meterViewModel.IpAddress).GetAddressBytes().Reverse().ToArray(), 0);
                                connectionString = $"IPSBC;{addr};{meterViewModel.Port};{8000};{meterViewModel.Password}";
                            }
                            else if (meterViewModel.ConnectionType == ConnectionType.USB)
                            {
                                // USB connection string example: serial number "831 0123" and
                                // model " ABC " give "USB;S0123MABC;300". Only the literal "831 "
                                // is removed from the serial number.
                                connectionString = $"USB;S{meterViewModel.SerialNumber.Replace("831 ", "")}M{meterViewModel.ModelNumber.Trim()};300";
                            }

                            // optionsUpdate picks the SBC upload kind. The same FilePathName is
                            // used for either kind.
                            var sbcUploadType = optionsUpdate ? SBCUploadType.Options : SBCUploadType.Firmware;
                            ret = MeterViewModel.UploadNoWizard(sbcUploadType, connectionString, FilePathName, false);
                        }
                    }
                    else
                    {
                        // HVM200
                        bool inApMode = false;
                        // HVM200 firmware and option files need to be uploaded through the Web UI
                        // as of right now odd USB commands will cause the meter to lock up and crash, 
                        // RTP just is not made to be able to upload to the right folders and in the 
                        // right format.
                        if (meterViewModel.IpAddress == "192.168.1.1")
                        {
                            // The flag marks a meter reached at that fixed address. The user is
                            // warned to reconnect, and after the upload the code shows a timed
                            // message instead of trying to reconnect.
                            inApMode = true;
                            MsgBox.Show(Resources.GIDS_reconnectToAccessPoint, Resources.GIDS_WARNING, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.None, WindowStyle.None, DontShowList.ShowAlways);
                        }

                        // The HVM200 upload is one HTTP POST of the whole file. It is followed by
                        // the finishing command in FinishUpdatingHvm200 and, outside that mode, by
                        // the reconnect wait.
                        if (UploadHvm200File())
                        {
                            await FinishUpdatingHvm200();
                            if (!inApMode)
                            {
                                await WaitForConnection();
                            }
                            else
                            {
                                // In that mode the dialog shows the restart prompt for a fixed 4
                                // seconds, then moves to the results view with the access-point
                                // reboot message.
                                UnbundlingPrompt = Resources.GIDS_restartingTheMeter;
                                IsUpgradeView = false;
                                IsWaitingView = true;
                                IsResultsView = false;
                                await Task.Delay(4000);
                                IsUpgradeView = false;
                                IsWaitingView = false;
                                IsResultsView = true;
                                ResultsMessage = Resources.GIDS_meterRebootingToAccessPointMode;
                            }
                        }
                        else
                        {
                            UpgradeProgress = 0;
                            // Error out here...                           
                            MsgBox.Show(Resources.GIDS_fileUploadFailed, Resources.GIDS_WARNING, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.None, WindowStyle.None, DontShowList.ShowAlways);
                        }
                    }

                    // Reached after every branch of the proceed path, so the command is re-enabled
                    // only once the chosen upload route has finished.
                    fwUpgradeInProgress = false;
                    fwUploadSuccessful = false;
                    CmdDoFwUpgrade.RaiseCanExecuteChanged();
                }
                else
                {
                    UpgradeProgress = 0;
                    fwUpgradeInProgress = false;
                    fwUploadSuccessful = false;
                    CmdDoFwUpgrade.RaiseCanExecuteChanged();
                }
            });
        }

        /// <summary>
        /// Called when the dialog closes. cancelUpgrade is set first so every loop that tests it
        /// stops at its next check. If an 831C chunk upload is running, the meter is sent endUpload
        /// with cause=cancel; the request is synchronous and its response is disposed unread.
        /// </summary>
        public void ClosingUpgrade()
        {
            cancelUpgrade = true;

            if (uploadInProgress)
            {
                if (meterViewModel?.Model?.Is831C ?? false)
                {
                    var httpWebReq = (HttpWebRequest)WebRequest.Create($"http://{meterViewModel.IpAddress}:{meterViewModel.Port}/sdk?func=endUpload&cause=cancel");

                    using (var websockRes = httpWebReq.GetResponse())
                    { }
                }
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Reads the meter's run state from getPageStatus, with Stop as the default result. A
        /// failed request, a Result without "Success" in it, a missing Status or a uiRunFlags value
        /// that does not parse as uint all return Stop. Only a parsed uiRunFlags is mapped through
        /// the meter view model's GetMeterState.
        /// </summary>
        private async Task<StateButtons> GetRunState()
        {
            JObject status = null;

            var meterOperationState = StateButtons.Stop;
            var cmd = "/sdk?func=getPageStatus";

            var jr = await meterViewModel.Model.SendCommandAsync(cmd);

            if (jr.Success)
            {
                var rootObject = jr.Json;

                // Success is matched as a substring of the Result text, not as an exact value.
                if (rootObject is {} && rootObject["Result"] is {} && rootObject["Result"].ToString().Contains("Success"))
                {
                    status = (JObject)rootObject["Status"];

                    if (status is {})
                    {
                        if (uint.TryParse(status["uiRunFlags"].ToString(), out var uiRunFlags))
                        {
                            var meterRunState = uiRunFlags;

                            meterOperationState = meterViewModel.GetMeterState(meterRunState);
                        }
                    }
                }
            }

            return meterOperationState;
        }


        /// <summary>
        /// Sends an M831C file to the meter in chunks. Firmware archives are unzipped first and
        /// FilePathName is pointed at the extracted image; options and INT-ET files go as they are.
        /// A startupload command announces name, type, size and flags, and only if it succeeds are
        /// 50 KiB chunks POSTed with rising sequence numbers. The meter's reply names the chunk it
        /// expects next, which lets the loop rewind and resend. Returns false on a start or upload
        /// failure, and also when AllFilesDownloadedFlag is false.
        /// </summary>
        private async Task<bool> Upload831cFile(bool optionsUpdate, bool intEt = false)
        {
            var ret = true;

            // 51,200 bytes per chunk. Rewind positions are computed as multiples of buffer.Length,
            // which is this size.
            var blockSize = 1024 * 50; 

            var extractPath = Path.GetTempPath();
            // A temp folder named by the 12-hour clock time, so runs at 01:02:03 and 13:02:03 both
            // use T010203. CreateDirectory accepts an existing folder, and ExpandZippedFile
            // overwrites the files in it.
            extractPath = extractPath + @"T" + DateTime.Now.ToString("hhmmss") + "\\";

            System.IO.Directory.CreateDirectory(extractPath);

            cancelUpgrade = false;

            if (!intEt)
            {
                LogFile.WriteUpgradeLog($"Beginning firmware upgrade. Unzipping...", false, meterViewModel.SerialNumber);
                await Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                }));

                // Options files are not archives and are uploaded as chosen. Only firmware is
                // unzipped.
                if (!optionsUpdate)
                {
                    FilePathName = ExpandZippedFile(FilePathName, @extractPath);
                }

                // An empty path from ExpandZippedFile, for example when no full or patch image was
                // chosen, ends the upload here with the wait cursor reset.
                if (string.IsNullOrEmpty(FilePathName))
                {
                    await Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                    {
                        Mouse.OverrideCursor = Cursors.Arrow;
                    }));
                    return false;
                }

                await Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                {
                    Mouse.OverrideCursor = null;
                }));

                LogFile.WriteUpgradeLog($"File Unzipped. Uploading  File: {FilePathName}", false, meterViewModel.SerialNumber);
            }

            var fileName = System.IO.Path.GetFileNameWithoutExtension(FilePathName);
            FileInfo fi = new FileInfo(FilePathName);

            LogFile.WriteUpgradeLog($"Uploading  File: {fileName}  Size: {fi.Length} bytes...", false, meterViewModel.SerialNumber);

            ConsoleHelper.WriteLine("Beginning firmware file upload...");

            var autoUpdate = AllFilesDownloadedFlag ? 1 : 0;
            string cmd;

            FwFileName = Path.GetFileName(FilePathName);

            if (string.IsNullOrWhiteSpace(FwFileName))
            {
                ret = false;

                LogFile.WriteUpgradeLog($"Firmware filename is empty! Path = [" + FilePathName + "], Filename = [" + FwFileName + "]", false, meterViewModel.SerialNumber);
            }
            else
            {
                // The type is "et" for INT-ET, otherwise "fw" or "op" from the firmware checkbox.
                // totalsize is the file length in bytes, and flags is 1 or 0 from
                // AllFilesDownloadedFlag.
                cmd = $"/sdk?func=startupload&filename={FwFileName}&type={(intEt ? "et" : (FwUpgChkBoxSelected ? "fw" : "op"))}&totalsize={fi.Length}&flags={autoUpdate}";

                if (intEt == true)
                {

                    // INT-ET uploads carry a crc. A separate connection to the local host on the
                    // setup manager's port is asked for crc32 with the file path's UTF-8 bytes as
                    // payload, and any returned value is appended as &crc=. If that request fails,
                    // startupload is sent without it.
                    var connection = new Connection(new ConnectionParams
                    {
                        host = SlmConstants.IPv4Localhost,
                        port = MainWindowViewModel.SetupManager.Port,
                        connectionType = ConnectionType.LD
                    });
                    await connection.Initialization;
                    var model = new NewMeterModel(connection, CommunityToolkit.Mvvm.DependencyInjection.Ioc.Default.GetService<ILogProvider>());

                    var jr = await model.SendCommandAsync($"sdk?func=crc32", "crc32", Encoding.UTF8.GetBytes(FilePathName));

                    if (jr.Success)
                    {
                        if (jr.Json is {} && jr.Json["crc32"] is {})
                        {
                            var crcVal = jr.Json.Value<string>("crc32");

                            cmd += "&crc=" + crcVal;
                        }
                    }
                }

                // Only a successful startupload lets the chunk loop run. Otherwise the user gets
                // the start-failure message.
                var jr2 = await meterViewModel.Model.SendCommandAsync(cmd);

                ret = jr2.Success;
            }

            if (ret)
            {
                // create HttpWebRequest object for uploading
                int retries = 30;
                // totalBytesRead is the file offset the loop believes it has reached. The meter's
                // replies can move it back.
                int totalBytesRead = 0;
                int seqNum = 0;
                uploadInProgress = true;

                // cmd now holds extra query text for the chunk URLs: empty normally, "&resending"
                // while a chunk is being repeated.
                cmd = "";

                using (Stream fileStream = File.OpenRead(FilePathName))
                {
                    int bytesRead = 0;
                    byte[] buffer = new byte[blockSize];

                    // Options uploads show full progress from the start at a faster pace, while
                    // firmware starts at 0.
                    ProgressBarSpeed = optionsUpdate ? 9 : 0.8;

                    UpgradeProgress = optionsUpdate ? 100 : 0;

                    // The loop ends when the whole file counts as sent, when 30 retries are used
                    // up, or on cancel. Example with a 120,000-byte file: chunks of 51,200, 51,200
                    // and 17,600 bytes go out as sequence numbers 1, 2 and 3.
                    while ((totalBytesRead < fi.Length) && (retries > 0) && !cancelUpgrade)
                    {
                        bytesRead = fileStream.Read(buffer, 0, buffer.Length);

                        if (bytesRead > 0)
                        {
                            // seqNum ends up one higher, so chunks are numbered from 1.
                            seqNum = ++seqNum;
                            totalBytesRead += bytesRead;

                            var httpWebReq = (HttpWebRequest)WebRequest.Create($"http://{meterViewModel.IpAddress}:{meterViewModel.Port}/sdk?func=uploadchunk&chunksize={bytesRead}&seqnum={seqNum}" + cmd);
                            httpWebReq.Timeout = 10 * 1000;

                            // chunk data
                            httpWebReq.Method = "POST";
                            httpWebReq.ContentLength = bytesRead;
                            httpWebReq.ContentType = "application/octet-stream";

                            // These requests are built with WebRequest rather than
                            // SendCommandAsync, so the connection's session cookie is added by
                            // hand when present.
                            if (meterViewModel.Model.Connection.SessionCookie is {})
                            {
                                httpWebReq.Headers.Add("Cookie", meterViewModel.Model.Connection.SessionCookie.ToString());
                            }

                            using (Stream fileContents = httpWebReq.GetRequestStream())
                            {
                                fileContents.Write(buffer, 0, bytesRead);
                            }

                            // Any exception while reading the reply is written to the console and
                            // the loop goes on. Progress is still updated below.
                            try
                            {
                                using (var websockRes = httpWebReq.GetResponse())
                                {
                                    using (var resStream = new StreamReader(websockRes.GetResponseStream()))
                                    {
                                        var data = resStream.ReadToEnd();
                                        var dataObj = Newtonsoft.Json.Linq.JObject.Parse(data);
                                        var expSeqNumObj = dataObj["expected"];

                                        int? expSeqNum = (int?)expSeqNumObj;

                                        // expected is the sequence number the meter wants next. A
                                        // value of seqNum + 1 means the chunk was taken; anything
                                        // else rewinds the stream.
                                        if (expSeqNum != null)
                                        {
                                            if (expSeqNum != seqNum + 1)
                                            {
                                                // this updates the seqNum we are sending to the meter and what we think is needed
                                                // sometimes this gets off

                                                // totalbytes should start back at where it failed
                                                totalBytesRead = ((expSeqNum - 1) * buffer.Length) ?? 0;

                                                // The loop rewinds to (expected - 1) chunks. With
                                                // the 120,000-byte file, if the meter answers 3
                                                // after chunk 3, totalBytesRead becomes 102,400, the
                                                // stream seeks there and seqNum becomes 2. The next
                                                // pass resends chunk 3 as number 3 with &resending,
                                                // costing one retry. When the computed offset is
                                                // past the end of the file, the meter's UploadStatus
                                                // seqNum is used instead.
                                                if (totalBytesRead > fi.Length)
                                                {
                                                    var getUploadResponse = await meterViewModel.Model.SendCommandAsync("/sdk?func=UploadStatus");

                                                    var rootObject = getUploadResponse.Json;

                                                    if (getUploadResponse.Success)
                                                    {
                                                        int? seqValue = (int?)rootObject["status"]["seqNum"];

                                                        // The stream seeks to the meter's seqNum times the
                                                        // block size, and seqNum takes that value, so the
                                                        // next pass sends seqNum + 1. No retry is charged
                                                        // here.
                                                        fileStream.Seek(seqValue.Value * buffer.Length, SeekOrigin.Begin);

                                                        seqNum = seqValue.Value;

                                                        LogFile.WriteUpgradeLog($"Received invalid sequence number from meter, trying next chunk {seqValue}...    RetryCnt: {retries}", false, meterViewModel.SerialNumber);
                                                    }
                                                }
                                                else
                                                {
                                                    fileStream.Seek(totalBytesRead, SeekOrigin.Begin);
                                                    seqNum = (int)(expSeqNum - 1);
                                                    cmd = "&resending";
                                                    LogFile.WriteUpgradeLog($"Resending chunk {expSeqNum}...    RetryCnt: {retries}", false, meterViewModel.SerialNumber);
                                                    retries--;
                                                }
                                            }
                                            else if (!String.IsNullOrEmpty(cmd))
                                            {
                                                // After a resent chunk is accepted, the resend
                                                // marker is dropped. This is the only place where
                                                // the retry count returns to 30.
                                                cmd = "";
                                                retries = 30;
                                            }
                                        }
                                        else
                                        {
                                            // A reply without expected counts as a failed exchange
                                            // and uses a retry, but the stream is not rewound.
                                            retries--;
                                            LogFile.WriteUpgradeLog($"No longer communicating with the meter...  RetryCnt: {retries}", false, meterViewModel.SerialNumber);
                                        }
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                ConsoleHelper.WriteLine("Upload Exception: " + e.Message);
                            }

                            // Progress is truncated to a whole percent: 51,200 of 120,000 bytes is
                            // 42.67%, shown as 42.
                            var percentComplete = ((double)totalBytesRead / fi.Length) * 100;
                            UpgradeProgress = (int)percentComplete;
                            uploadMsg = $"Bytes Sent: {totalBytesRead.ToString("#,###,###0.#")} of Total Bytes: {fi.Length.ToString("#,###,###0.#")}";

                            ConsoleHelper.Clear();
                            ConsoleHelper.WriteLine("Beginning firmware file upload...\n\n" + uploadMsg);

                            LogFile.WriteUpgradeLog($"\t{uploadMsg}", false, meterViewModel.SerialNumber);

                            // Over USB the loop pauses 25 ms between chunks.
                            if (ConnectionType.USB == meterViewModel.ConnectionType)
                            {
                                Thread.Sleep(25);
                            }
                        }
                        else
                        {
                            // A zero-byte read while the loop still counts bytes left uses up a
                            // retry.
                            retries--;
                            LogFile.WriteUpgradeLog($"Failed to read a block. Retrying...   RetryCnt: {retries}", false, meterViewModel.SerialNumber);
                        }
                    }

                    uploadInProgress = false;

                    // Retries left over means the loop ended by completing or by cancel. With
                    // AllFilesDownloadedFlag false (flags=0), the meter is sent endupload and the
                    // method returns false.
                    if (retries > 0)
                    {
                        if (autoUpdate == 0)
                        {
                            ret = false;
                            await EndUpload();
                        }

                        ConsoleHelper.WriteLine("Firmware upload successfully completed.");
                        LogFile.WriteUpgradeLog($"Firmware upload completed" + Environment.NewLine, false, meterViewModel.SerialNumber);
                    }
                    else
                    {
                        ConsoleHelper.WriteLine("Firmware upload failed");
                        LogFile.WriteUpgradeLog($"Firmware upload failed" + Environment.NewLine, false, meterViewModel.SerialNumber);

                        ret = false;
                        UpgradeProgress = 0;

                        // Error out here...
                        MsgBox.Show(Resources.GIDS_fileUploadFailed, Resources.GIDS_WARNING, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.None, WindowStyle.None, DontShowList.ShowAlways);
                    }
                }
            }
            else
            {
                ret = false;
                // Error out here...
                MsgBox.Show(Resources.GIDS_fileUploadFailedStart, Resources.GIDS_WARNING, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.None, WindowStyle.None, DontShowList.ShowAlways);
            }

            try
            {
                // Clear the fw1028 files so they won't cause other issues
                foreach (var fwf in Directory.EnumerateFiles(extractPath, "*.fw831c"))
                {
                    // Extracted .fw831c images are removed from the temp folder afterwards.
                    // Failures while deleting are ignored.
                    File.Delete(fwf);
                }
            }
            catch
            {
            }

            return ret;
        }

        /// <summary>
        /// Polls the meter's update status while it processes the uploaded file and maps its
        /// messages onto the waiting view. Each new Status.Last text is logged once and matched by
        /// keyword. "decrypting" moves progress to 30, "extracting run" to 95, and "ready for
        /// reboot" to 100 and finishes; "error:" cancels and switches to the results view. INT-ET
        /// uploads skip polling and count as successful at once.
        /// </summary>
        private async Task ShowUnbundlingMessages(bool optionsUpdate, bool intEt = false)
        {
            var finished = false;
            var uploadSuccess = string.Empty;

            UnbPrgBarVisibility = true;
            IsUpgradeView = false;
            IsWaitingView = true;
            IsResultsView = false;

            // A budget of 50 failed polls that good polls do not reset. A failed request, an empty
            // Last or a parse exception each cost one. At 500 ms per firmware poll, that is at
            // least about 25 seconds without a usable answer before the time-out.
            var retryCnt = 50;
            var prevMsg = string.Empty;
            var latestMessage = string.Empty;

            var msgCnt = 0;

            UnbPrgBarSpeed = 5;

            LogFile.WriteUpgradeLog($"Unbundling messages...", false, meterViewModel.SerialNumber);

            if (optionsUpdate)
            {
                UnbundlingPrompt = Resources.GIDS_decrypting;
            }

            if (!intEt)
            {
                while (!finished && !cancelUpgrade)
                {
                    if (!optionsUpdate)
                    {
                        // Firmware polls wait 500 ms before each request. Options polls instead
                        // wait 200 ms after it.
                        await Task.Delay(500);
                    }

                    var jr = await GetUpgradeStatus();

                    if (jr.Success)
                    {
                        try
                        {
                            var rootObject = jr.Json;

                            ConsoleHelper.Clear();

                            msgCnt = 0;

                            try
                            {
                                // If reading Last throws, latestMessage keeps the previous poll's
                                // text. That text equals prevMsg and so is ignored.
                                latestMessage = (string)rootObject["Status"]["Last"];
                            }
                            catch
                            {
                            }

                            if (!String.IsNullOrEmpty(latestMessage))
                            {
                                // msgCnt counts the Status.Lines entries, and ready for reboot is
                                // accepted only when there are at least two. A missing Lines array
                                // throws and costs a retry.
                                var rawMessages = (JArray)rootObject["Status"]["Lines"];

                                foreach (var msg in rawMessages)
                                {
                                    msgCnt++;
                                }

                                // Only a changed last message is acted on, so the same text seen
                                // on many polls is logged and handled once.
                                if (string.Compare(latestMessage, prevMsg) != 0)
                                {
                                    LogFile.WriteUpgradeLog(latestMessage, false, meterViewModel.SerialNumber);

                                    if (latestMessage.ToLower().Contains("decrypting"))
                                    {
                                        fwUploadSuccessful = true;

                                        UnbundlingPrompt = Resources.GIDS_decrypting;
                                        UnbPrgBarSpeed = 50;
                                        UnbundleProgress = 30;

                                        LogFile.WriteUpgradeLog("Decrypting firmware/options file...", false, meterViewModel.SerialNumber);
                                    }
                                    else if (latestMessage.ToLower().Contains("extracting run"))
                                    {
                                        fwUploadSuccessful = true;

                                        UnbundlingPrompt = Resources.GIDS_extracting;
                                        UnbPrgBarSpeed = 120;
                                        UnbundleProgress = 95;

                                        LogFile.WriteUpgradeLog("Extracting run options file...", false, meterViewModel.SerialNumber);
                                    }
                                    else if (latestMessage.ToLower().Contains("ready for reboot") && msgCnt > 1)
                                    {
                                        // Finishing holds 100% for 1.5 seconds, then shows the
                                        // reboot prompt for 4 seconds before the loop exits.
                                        finished = true;
                                        fwUploadSuccessful = true;

                                        UnbPrgBarSpeed = 1.5;
                                        UnbundleProgress = 100;

                                        await Task.Delay(1500);

                                        UnbPrgBarVisibility = false;

                                        UnbundlingPrompt = Resources.GIDS_meterWillRebootShortly;

                                        await Task.Delay(4000);

                                        LogFile.WriteUpgradeLog("Ready for reboot", false, meterViewModel.SerialNumber);
                                    }

                                    // The error check is separate from the keyword chain above, so
                                    // it also runs for a message that matched one of those
                                    // keywords.
                                    if (latestMessage.ToLower().Contains("error:"))
                                    {
                                        cancelUpgrade = true;
                                        finished = true;
                                        IsUpgradeView = false;
                                        IsWaitingView = false;
                                        IsResultsView = true;
                                        UnbPrgBarVisibility = false;
                                        ResultsMessage = Resources.GIDS_firmwareProcessingFailure;

                                        // For options uploads, a message containing "mismatch"
                                        // gets the serial-mismatch text instead of the generic
                                        // failure.
                                        if (!FwUpgChkBoxSelected)
                                        {
                                            if (latestMessage.ToLower().Contains("mismatch"))
                                            {
                                                ResultsMessage = Resources.GIDS_OptionsSerialMismatch;
                                            }
                                        }

                                        LogFile.WriteUpgradeLog($"Unbundling ERROR: {latestMessage}", false, meterViewModel.SerialNumber);
                                    }

                                    prevMsg = latestMessage;
                                }
                            }
                            else
                            {
                                retryCnt--;
                            }
                        }
                        catch
                        {
                            retryCnt--;
                        }
                    }
                    else
                    {
                        retryCnt--;
                    }

                    // On time-out the success flag is cleared, so UploadIntEtViaHLD shows the
                    // failed-upload result rather than waiting for a reconnect.
                    if (retryCnt <= 0)
                    {
                        finished = true;

                        LogFile.WriteUpgradeLog($"ERR: Unbundling messages timed out!", false, meterViewModel.SerialNumber);

                        fwUploadSuccessful = false;
                        UnbPrgBarVisibility = false;

                        UnbundlingPrompt = Resources.GIDS_FIRMUPG_FAIL;
                        ResultsMessage = Resources.GIDS_FIRMUPG_FAIL;
                    }

                    if (optionsUpdate)
                    {
                        await Task.Delay(200);
                    }
                }
            }
            else
            {
                fwUploadSuccessful = true;
            }

            // The completion line is logged unless the poll timed out. The INT-ET path keeps the
            // full budget, so it logs the line.
            if (retryCnt > 0)
            {
                LogFile.WriteUpgradeLog($"Unbundling messages completed", false, meterViewModel.SerialNumber);
            }
        }

        /// <summary>
        /// Queries update status for the firmware or the options pipeline, chosen by the firmware
        /// checkbox. The task is returned without being awaited.
        /// </summary>
        public Task<JsonResponse> GetUpgradeStatus()
        {
            var funcName = FwUpgChkBoxSelected ? "fw" : "op";
            var cmd = $"/sdk?func=updatestatus&type={funcName}";

            return meterViewModel.Model.SendCommandAsync(cmd);
        }

        /// <summary>
        /// Uploads an HVM200 firmware or options file as one HTTP POST to /fw or /op on the meter's
        /// address and port. The whole file is streamed into the request body in 100 KiB blocks,
        /// with ContentLength set to the file length and a 400-second timeout. UpgradeProgress
        /// follows each block. Exceptions while writing the body or reading the response are caught
        /// here.
        /// </summary>
        private bool UploadHvm200File()
        {
            var ret = true;

            var blockSize = 1024 * 100;

            FileInfo fi = new FileInfo(FilePathName);

            // create HttpWebRequest object for uploading
            var httpWebReq = (HttpWebRequest)WebRequest.Create($"http://{meterViewModel.IpAddress}:{meterViewModel.Port}" + (FwUpgChkBoxSelected ? "/fw" : "/op"));   // new file
            httpWebReq.Method = "POST";
            httpWebReq.Timeout = 400 * 1000;
            httpWebReq.ContentType = "multipart/form-data; boundary=++++";

            var footer = Encoding.UTF8.GetBytes("\r\n--++++--\r\n");

            httpWebReq.ContentLength = fi.Length;

            HttpWebResponse httpWebRes;

            try
            {
                using (Stream fileContents = httpWebReq.GetRequestStream())
                {
                    using (Stream fileStream = File.OpenRead(FilePathName))
                    {
                        byte[] buffer = new byte[blockSize];
                        int bytesRead = 0;

                        var totalBytesRead = 0;

                        bytesRead = fileStream.Read(buffer, 0, buffer.Length);

                        while (bytesRead > 0)
                        {
                            fileContents.Write(buffer, 0, bytesRead);

                            totalBytesRead += bytesRead;

                            // Example: after two blocks of a 300,000-byte file, 204,800 / 300,000
                            // = 68.27%, shown as 68.
                            var percentComplete = ((double)totalBytesRead / fi.Length) * 100;
                            UpgradeProgress = (int)percentComplete;

                            bytesRead = fileStream.Read(buffer, 0, buffer.Length);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                var x = $"Error 620: {e.Message}";
            }

            httpWebRes = null;

            try
            {
                httpWebRes = (HttpWebResponse)httpWebReq.GetResponse();
            }
            catch (Exception e)
            {

            }

            var statusCode = httpWebRes?.StatusCode;

            return ret;
        }

        /// <summary>
        /// Finishes an HVM200 upgrade. After an 8-second pause the meter is sent the finishing
        /// command up to 8 times, one second apart while it is not done. Success needs a successful
        /// response whose Message contains neither "OK" nor "Unable to parse". On failure the
        /// results view shows the reboot-failed text.
        /// </summary>
        private async Task<bool> FinishUpdatingHvm200()
        {
            UnbundlingPrompt = Resources.GIDS_restartingTheMeter;
            IsUpgradeView = false;
            IsWaitingView = true;
            IsResultsView = false;

            await Task.Delay(8000);

            bool success = false;
            int retryCnt = 8;

            ConsoleHelper.WriteLine("Meter is processing upgrade file.");

            var cmdMessage = string.Empty;

            // Send cmd 33699 to finish upgrade
            // the cmd will be blocked if intest is not done assembling the file and
            // "busy..." will be sent back until intest is done.
            while (!success && retryCnt > 0)
            {
                cmdMessage = $"/sdk?func=sendCommand&id={33699}";

                var jr = await meterViewModel.Model.SendCommandAsync(cmdMessage);

                success = jr.Success;

                if (success)
                {
                    // A missing Message counts as an empty string, which contains neither marker
                    // and so passes as success.
                    var respMessage = (string)jr.Json.SelectToken("Message") ?? "";

                    // cmd still not processed, it is still waiting on an intest process
                    if (respMessage.Contains("OK") || respMessage.Contains("Unable to parse"))
                    {
                        success = false;
                    }
                }

                if (!success)
                {
                    await Task.Delay(1000);
                }

                // Each pass costs one try whatever its outcome, so the command goes out at most 8
                // times.
                retryCnt--;
            }

            if (success)
            {
                ConsoleHelper.WriteLine("Meter is upgrading, reboot pending...");
            }
            else
            {
                IsUpgradeView = false;
                IsWaitingView = false;
                IsResultsView = true;
                ResultsMessage = Resources.GIDS_FailedToReboot;
            }

            return success;
        }

        /// <summary>
        /// Runs the meter-side upgrade for firmware ("fw"), options ("op") or INT-ET ("et"), with
        /// INT-ET taking priority. It announces the update with startupdate, reboots the meter
        /// first unless this is INT-ET, uploads through Upload831cFile, then follows the unbundling
        /// and waits for the meter to return. Returns true only when startupdate succeeded and the
        /// upload returned true.
        /// </summary>
        private async Task<bool> UploadIntEtViaHLD(bool options, bool intEt)
        {
            bool success = true;
            var funcName = "fw";

            if (intEt)
            {
                funcName = "et";
            }
            else if (options)
            {
                funcName = "op";
            }

            var cmd = $"/sdk?func=startupdate&type={funcName}";
            var jr = await meterViewModel.Model.SendCommandAsync(cmd);

            success = jr.Success;

            string cmd2;

            LogFile.WriteUpgradeLog($"Beginning Upgrade Process...", true, meterViewModel.SerialNumber);

            if (!intEt)
            {
                // The meter is rebooted and waited on before the upload. INT-ET uploads skip this
                // step.
                await PreBoot831C(options, intEt);
            }

            // upload
            if (await Upload831cFile(options, intEt))
            {
                // The meter decrypts the file, then restarts itself.
                await ShowUnbundlingMessages(optionsUpdate, intEt);

                // After an error message or a close, cancelUpgrade is true. In that case the meter
                // is sent ClearErrors with the flag value below instead of being waited on.
                if (!cancelUpgrade)
                {
                    if (fwUploadSuccessful)
                    {
                        await WaitForConnection(intEt);
                    }
                    else
                    {
                        ResultsMessage = Resources.GIDS_firmwareFailedToUpload;
                        IsUpgradeView = false;
                        IsWaitingView = false;
                        IsResultsView = true;
                    }
                }
                else
                {
                    // from meterViewModel too, no global const for this yet at the global level
                    int bitFlag = 0x3C000000;
                    await meterViewModel.Model.SendCommandAsync("sdk?func=ClearErrors&codes=" + bitFlag);
                }
            }
            else
            {
                // A failed upload is closed on the meter with finishupdate, and the dialog is
                // closed through the messenger.
                cmd2 = $"/sdk?func=finishupdate";
                await meterViewModel.Model.SendCommandAsync(cmd2);
                success = false;
                Messenger.Default.Send(new MessagePayload("CloseUpgradeDialog", ""));
            }

            return success;
        }

        /// <summary>
        /// Compares the meter's current firmware version with the version in the chosen file name,
        /// and fills ToFromVersions with both. It runs only when the firmware checkbox is set.
        /// Otherwise, or with an empty name, the result is Upgrade and ToFromVersions is unchanged.
        /// The parts are compared in the order major, minor, build, debug: a lower file version is
        /// a Downgrade, an equal one is SameVersion, and anything higher stays Upgrade.
        /// </summary>
        public upgradeDirection FillInToFromVersions(string fileName)
        {
            upgradeDirection returnVal = upgradeDirection.Upgrade;

            if (FwUpgChkBoxSelected)
            {
                string strFwVer = string.Empty;

                int curMajor = 0;
                int curMinor = 0;
                int curBuild = 0;
                int curDbgBuild = 0;

                int fileMajor = 0;
                int fileMinor = 0;
                int fileBuild = 0;
                int fileDbgBuild = 0;

                fileName = Path.GetFileNameWithoutExtension(fileName);

                if (!string.IsNullOrEmpty(fileName))
                {
                    try
                    {
                        // extract what we can from the current meter firmware version string
                        if (meterViewModel.Is831C)
                        {
                            // 831C meters report their version in the file-name style. Other
                            // meters use the letter-separated form parsed by ExtractMeterVersion.
                            ExtractFileVersion(curVersion, out curMajor, out curMinor, out curBuild, out curDbgBuild);
                        }
                        else
                        {
                            ExtractMeterVersion(curVersion, out curMajor, out curMinor, out curBuild, out curDbgBuild);
                        }

                        // extract the version info from the firmware file name
                        strFwVer = fileName.Substring(fileName.IndexOf("_v") + 2);
                        // Everything after the first "_v" is the version. With no "_v", IndexOf
                        // gives -1 and the text from index 1 on is used.
                        strFwVer = strFwVer.Replace("_", ".");
                        var tmpList = new List<string>(strFwVer.Split('.'));

                        // if the list only has two entries, it means the file doesn't have the debug value appended
                        // append two zeros for debug
                        if (tmpList.Count == 2)
                        {
                            strFwVer = strFwVer.Insert(tmpList[0].Length + 2, ".");
                            strFwVer = strFwVer.Insert(tmpList[0].Length + 4, ".");
                        }

                        // extract the firmware file version
                        ExtractFileVersion(strFwVer, out fileMajor, out fileMinor, out fileBuild, out fileDbgBuild);

                        // e.g. version A.B.C.D
                        // A = Major
                        // B = Minor 
                        // C = Dev Build 
                        // D = Debug Build 
                        // A and B = a downgrade
                        // if A and B are equal, then look at C
                        // if C is equal, then look at D  
                        if (curMajor == fileMajor)
                        {
                            if (curMinor == fileMinor)
                            {
                                if (curBuild == fileBuild)
                                {
                                    if (curDbgBuild == fileDbgBuild)
                                    {
                                        returnVal = upgradeDirection.SameVersion;
                                    }
                                    else if (curDbgBuild > fileDbgBuild)
                                    {
                                        returnVal = upgradeDirection.Downgrade;
                                    }
                                }
                                else if (curBuild > fileBuild)
                                {
                                    returnVal = upgradeDirection.Downgrade;
                                }
                            }
                            else if (curMinor > fileMinor)
                            {
                                returnVal = upgradeDirection.Downgrade;
                            }
                        }
                        else if (curMajor > fileMajor)
                        {
                            returnVal = upgradeDirection.Downgrade;
                        }

                        if (returnVal == upgradeDirection.Downgrade)
                        {
                            var curVerIsGreaterThanOrEqualTo3_0_6 = VersionGreaterOrEqualTo(curMajor, curMinor, curBuild, 3, 0, 6);
                            var newFwVerLessThan3_0_6 = VersionLessThan(fileMajor, fileMinor, fileBuild, 3, 0, 6);
                            var intetExistenceProblem = curVerIsGreaterThanOrEqualTo3_0_6 && newFwVerLessThan3_0_6;

                            if (intetExistenceProblem)
                            {
                                returnVal = upgradeDirection.InvalidDowngrade;
                            }
                        }

                        if (returnVal == upgradeDirection.Upgrade)
                        {
                            var newFwVerIsGreaterThanOrEqualTo3_0_6 = VersionGreaterOrEqualTo(fileMajor, fileMinor, fileBuild, 3, 0, 6);
                            var curFwVerLessThan3_0_6 = VersionLessThan(curMajor, curMinor, curBuild, 3, 0, 6);
                            var genericUpgradeMsg = newFwVerIsGreaterThanOrEqualTo3_0_6 && curFwVerLessThan3_0_6;

                            if (genericUpgradeMsg)
                            {
                                returnVal = upgradeDirection.UpgradeWithWarning;
                            }
                        }

                        // Versions are shown as four dotted numbers, with 0 for any part that
                        // could not be read.
                        var fromVer = $"{curMajor}.{curMinor}.{curBuild}.{curDbgBuild}";
                        var toVer = $"{fileMajor}.{fileMinor}.{fileBuild}.{fileDbgBuild}";

                        ToFromVersions = string.Format(Resources.GIDS_fromVersionToVersion, fromVer, toVer);
                    }
                    catch
                    {
                        // If parsing throws, the result keeps the value it had: Upgrade when the
                        // exception came before the comparison.
                        ToFromVersions = string.Format($"One or both of the current firmware version or the file firmware version were invalid");
                    }
                }
            }

            return returnVal;
        }

        /// <summary>
        /// Tests major.minor.build against a threshold part by part, deciding at the first part
        /// that differs. Example: (3,1,0) against (3,0,6) is true because minor 1 &gt; 0, and
        /// (3,0,5) against (3,0,6) is false.
        /// </summary>
        private bool VersionGreaterOrEqualTo(int major, int minor, int build, int majorVal, int minorVal, int buildVal)
        {
            var ret = false;

            if (major > majorVal)
            {
                ret = true;
            }
            else if (major == majorVal)
            {
                if (minor > minorVal)
                {
                    ret = true;
                }
                else if (minor == minorVal)
                {
                    if (build >= buildVal)
                    {
                        ret = true;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// The strict inverse of VersionGreaterOrEqualTo, so equal versions count as not less.
        /// </summary>
        private bool VersionLessThan(int major, int minor, int build, int majorVal, int minorVal, int buildVal)
        {
            return !VersionGreaterOrEqualTo(major, minor, build, majorVal, minorVal, buildVal);
        }

        private void ExtractFileVersion(string verString, out int majorVer, out int minorVer, out int buildVer, out int debugBuildVer)
        {
            majorVer = 0;
            minorVer = 0;
            buildVer = 0;
            debugBuildVer = 0;

            verString = verString.Remove(0, verString.IndexOf("-") + 1);

            verString = System.Text.RegularExpressions.Regex.Replace(verString, @"[^\d]", ".");

            var lst = new List<string>(verString.ToUpper().Split('.'));

            if (lst.Count >= 1)
            {
                int.TryParse(lst[0], out majorVer);
            }

            if (lst.Count >= 2)
            {
                int.TryParse(lst[1], out minorVer);
            }

            if (lst.Count >= 3)
            {
                int.TryParse(lst[2], out buildVer);
            }

            if (lst.Count >= 4)
            {
                int.TryParse(lst[3], out debugBuildVer);
            }
        }

        /// <summary>
        /// Parses a meter-reported version by splitting on the letters T, D, B, R, P and on dots.
        /// Example: "2.3R5" gives 2, 3, 5 and debug 0. If any piece fails to parse, all four values
        /// are recomputed by ExtractFileVersion from the same string: "2.3A5" fails on "3A5" and
        /// falls back to "2.3.5".
        /// </summary>
        private void ExtractMeterVersion(string verString, out int majorVer, out int minorVer, out int buildVer, out int debugBuildVer)
        {
            majorVer = 0;
            minorVer = 0;
            buildVer = 0;
            debugBuildVer = 0;

            var lst = new List<string>(verString.ToUpper().Split(new[] {'T', 'D', 'B', 'R', 'P', '.'}));

            var retSwitch = true;

            try
            {

                if (lst.Count >= 1)
                {
                    // TryParse runs before the && check, so every present piece is parsed even
                    // after an earlier failure. A failed piece is left as 0.
                    retSwitch = int.TryParse(lst[0], out majorVer) && retSwitch;
                }

                if (lst.Count >= 2)
                {
                    retSwitch = int.TryParse(lst[1], out minorVer) && retSwitch;
                }

                if (lst.Count >= 3)
                {
                    retSwitch = int.TryParse(lst[2], out buildVer) && retSwitch;
                }

                if (lst.Count >= 4)
                {
                    retSwitch = int.TryParse(lst[3], out debugBuildVer) && retSwitch;
                }
            }
            catch
            {
                retSwitch = false;
            }

            if (!retSwitch)
            {
                ExtractFileVersion(verString, out majorVer, out minorVer, out buildVer, out debugBuildVer);
            }
        }

        /// <summary>
        /// Waits for the meter to return after an upgrade, then shows the results view. Non-INT-ET
        /// uploads wait 40 seconds, or 80 for HVM200, which gets an extra 40 first. They then drop
        /// the speed connection and retry Connect&amp;Speed and getPageStatus&amp;Startup once a
        /// second, up to 80 times. The meter counts as back when uiRunFlags is non-zero, and the
        /// message from CheckUpgradeStatusFlags, when not empty, becomes ResultsMessage. INT-ET
        /// uploads instead show the extracting prompt for 10 seconds, then report success with a
        /// note to wait for the INT-ET restart.
        /// </summary>
        private async Task WaitForConnection(bool intEt = false)
        {
            var cnt = 80;
            var connected = false;

            if (meterViewModel.Model.IsHvm200)
            {
                await Task.Delay(40 * 1000);
            }

            // 831Cs will send intest commands to get going
            if (!intEt)
            {
                await Task.Delay(40 * 1000);

                ConsoleHelper.WriteLine("\nWaiting for Connection\n");
                LogFile.WriteUpgradeLog($"Waiting for Connection", false, meterViewModel.SerialNumber);

                UnbundlingPrompt = Resources.GIDS_waitingForConnection;

                await meterViewModel.Model.SendCommandAsync("/sdk?func=Disconnect&Speed");

                while (cnt > 0 && !connected && !cancelUpgrade)
                {
                    cnt--;
                    try
                    {
                        var jr = await meterViewModel.Model.SendCommandAsync("/sdk?func=Connect&Speed");

                        if (jr.Success)
                        {
                            try
                            {
                                jr = await meterViewModel.Model.SendCommandAsync("/sdk?func=getPageStatus&Startup");

                                if (jr.Success)
                                {
                                    var rootObject = jr.Json;

                                    var message = string.Empty;

                                    // A missing uiRunFlags, or a value that cannot be cast to
                                    // uint, throws and is caught, so that attempt counts as not
                                    // connected.
                                    if (rootObject["Status"] is {} && (uint)(rootObject["Status"]["uiRunFlags"]) != 0)
                                    {
                                        if (!connected)
                                        {
                                            connected = true;

                                            message = await meterViewModel.CheckUpgradeStatusFlags((JObject)rootObject["Status"], true);

                                            ResultsMessage = !String.IsNullOrEmpty(message) ? message : ResultsMessage;

                                            LogFile.WriteUpgradeLog(ResultsMessage, false, meterViewModel.SerialNumber);
                                        }
                                    }
                                }
                            }
                            catch
                            { }
                        }
                    }
                    catch
                    {
                    }

                    await Task.Delay(1000);
                }

                // If nothing set a message, the connect-failed text is shown.
                if (string.IsNullOrEmpty(ResultsMessage))
                {
                    ResultsMessage = Resources.GIDS_postUpgradeConnectFailed;
                }

                IsUpgradeView = false;
                IsWaitingView = false;
                IsResultsView = true;

                if (cnt <= 0)
                {
                    ResultsMessage = Resources.GIDS_postUpgradeConnectFailed;
                }
            }
            else
            {
                UnbPrgBarVisibility = false;
                IsUpgradeView = false;
                IsWaitingView = true;
                UnbundlingPrompt = Resources.GIDS_extracting;
                await Task.Delay(10 * 1000);
                IsWaitingView = false;
                IsResultsView = true;

                ResultsMessage = $"{Resources.GIDS_upgradeSuccessful}{Environment.NewLine}{Environment.NewLine}{Resources.GIDS_waitForIntEtToRestart}";
            }

        }

        /// <summary>
        /// Unzips a firmware archive into extractPath and returns the path of the image to upload.
        /// All entries are extracted, overwriting files of the same name. The .txt entry is the
        /// config, and names containing "full" or "patch" in any case are the candidate images; a
        /// later match replaces an earlier one. Without a config, or on any exception (including a
        /// file that is not a zip), the original file name is returned unchanged.
        /// </summary>
        private string ExpandZippedFile(string fileName, string extractPath)
        {
            // 0  strings.cfg file
            // 1 decrypt.lut file
            // 2 cust file
            // 3 flash image file
            string cfgFile = string.Empty;
            string fullFile = string.Empty;
            string patchFile = string.Empty;

            string updateFile = fileName;

            try
            {
                using (ZipArchive data = ZipFile.OpenRead(fileName))
                {
                    var extractRoot = Path.GetFullPath(extractPath);
                    if (!Path.EndsInDirectorySeparator(extractRoot))
                        extractRoot += Path.DirectorySeparatorChar;

                    foreach (var entry in data.Entries)
                    {
                        var destinationPath = Path.GetFullPath(Path.Combine(extractRoot, entry.FullName));

                        // Path.GetFullPath resolves any ".." in the entry name. Comparing the
                        // result with the root, which ends in a separator, tells whether the file
                        // would land inside the extraction folder; entries that would not are
                        // skipped.
                        if (!destinationPath.StartsWith(extractRoot, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        if (entry.FullName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                        {
                            cfgFile = extractPath + entry.FullName;
                        }
                        else if (entry.FullName.ToLower().Contains("full"))
                        {
                            fullFile = extractPath + entry.FullName;
                        }
                        else if (entry.FullName.ToLower().Contains("patch"))
                        {
                            patchFile = extractPath + entry.FullName;
                        }

                        entry.ExtractToFile(destinationPath, true);
                    }
                }

                var ptchBaseVersion = String.Empty;
                var ptchVersion = String.Empty;

                if (!String.IsNullOrEmpty(cfgFile))
                {
                    var sr = new StreamReader(cfgFile);

                    var record = sr.ReadLine();
                    // The config's first line holds the patch version and its second the base
                    // version the patch applies to. Each value is taken after "=" with underscores
                    // turned into dots: "ver=3_0_7" becomes "3.0.7".
                    ptchVersion = record.Substring(record.IndexOf("=") + 1).Replace("_", "."); ;

                    record = sr.ReadLine();
                    ptchBaseVersion = record.Substring(record.IndexOf("=") + 1).Replace("_", ".");
                    sr.Close();

                    // An empty return value here, meaning no full image was found, makes
                    // Upload831cFile stop.
                    updateFile = SelectFullOrPatch(patchFile, fullFile, curVersion, ptchVersion, ptchBaseVersion);
                }
            }
            catch
            {
            }

            return updateFile;
        }

        // returns the file name to extract
        private string SelectFullOrPatch(string patchUpdateFile, string fullUpdateFile, string currVersion,
            string ptchVersion, string baseVersion)
        {
            // Decides between the patch and the full image. In each version, R, T, D or P is
            // marked off as its own dot-separated piece, and R and P are then folded into T:
            // "3.0.6R2" becomes "3.0.6.T.2", so index 3 holds T or D. The patch is used only if
            // its name contains "Patch" (case-sensitive) and the current and patch versions share
            // that letter. A current version with no letter has no index 3; it throws, and
            // ExpandZippedFile returns the archive path.
            bool usePatch = true;

            if (string.IsNullOrEmpty(patchUpdateFile) || !patchUpdateFile.Contains("Patch"))
            {
                usePatch = false;
            }
            else
            {
                // add some helpful info
                currVersion = currVersion.Replace("R", ".R.").Replace("T", ".T.").Replace("D", ".D.").Replace("P", ".P.")
                    .Replace("R", "T").Replace("P", "T");
                ptchVersion = ptchVersion.Replace("R", ".R.").Replace("T", ".T.").Replace("D", ".D.").Replace("P", ".P.")
                    .Replace("R", "T").Replace("P", "T");
                baseVersion = baseVersion.Replace("R", ".R.").Replace("T", ".T.").Replace("D", ".D.").Replace("P", ".P.")
                    .Replace("R", "T").Replace("P", "T");

                var cv = currVersion.Split('.');
                var pv = ptchVersion.Split('.');
                var bv = baseVersion.Split('.');

                var fileUtil = new FirmwareFileUtil();
                var compBase = fileUtil.CompareVersions(cv, bv);
                var compPatch = fileUtil.CompareVersions(cv, pv);

                // The T-or-D piece from the normalisation above must match, otherwise the full
                // image is used.
                if (cv[3] != pv[3])
                {
                    usePatch = false;
                }
                else
                {
                    // currVersion is < the patch file's base version
                    if (compBase == FirmwareFileUtil.VerCompare.Less)
                    {
                        // Example: with base 3.0.6.T.1 and patch 3.0.6.T.4, current 3.0.6.T.0 is
                        // below the base and gets the full image. Current 3.0.6.T.2 is above the
                        // base and gets the patch.
                        usePatch = false;
                    }
                    // currVersion is > than the patch file base version
                    else if (compBase == FirmwareFileUtil.VerCompare.Greater)
                    {
                        usePatch = true;
                    }
                    // curr version == base version of patch file
                    else if (compBase == FirmwareFileUtil.VerCompare.Same && compPatch == FirmwareFileUtil.VerCompare.Less)
                    {
                        // When current equals the base, the patch is used unless current also
                        // equals the patch version.
                        usePatch = true;
                    }
                    else if (compPatch == FirmwareFileUtil.VerCompare.Greater)
                    {
                        usePatch = true;
                    }
                    else if (compPatch == FirmwareFileUtil.VerCompare.Same)
                    {
                        usePatch = false;
                    }
                    else
                    {
                        usePatch = false;
                    }
                }
            }

            // When the full image is chosen but its name lacks "Full", for example because none
            // was found, the user is told the unzip failed. That name, possibly empty, is still
            // returned.
            if (!usePatch && !fullUpdateFile.Contains("Full"))
            {
                MsgBox.Show(Resources.GIDS_fwFileFailedToUnzip, Resources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.Asterisk,
                    MessageBoxResult.None, WindowStyle.None, DontShowList.ShowAlways);
            }

            return usePatch == false ? fullUpdateFile : patchUpdateFile;
        }

        /// <summary>
        /// Reboots an M831C before upload and waits for it. Meanwhile the upgrade command stays
        /// disabled and the button shows the preparing text. Progress is reset to 0 and the upload
        /// text restored afterwards.
        /// </summary>
        private async Task PreBoot831C(bool options, bool intEt)
        {
            meterRebootInProgress = true;
            CmdDoFwUpgrade.RaiseCanExecuteChanged();

            UpgradeProgress = 0;
            UploadButtonText = Resources.GIDS_preparingMeterForUpdate;

            await RebootWaitForConnection();

            ProgressBarSpeed = 0;

            UpgradeProgress = 0;
            meterRebootInProgress = false;
            CmdDoFwUpgrade.RaiseCanExecuteChanged();
            UploadButtonText = Resources.GIDS_uploadFirmware;
        }

        /// <summary>
        /// Reboots the meter and waits for it to run again. Up to 10 times, it sends the command
        /// id, waits 2 seconds and stops early once getMinStatus fails. It then disconnects, waits
        /// 10 seconds and polls getPageStatus every 2 seconds, up to 80 times, until uiRunFlags is
        /// non-zero, raising progress by 2 per attempt. A fixed 30-second pause follows either way.
        /// Returns whether the meter answered.
        /// </summary>
        private async Task<bool> RebootWaitForConnection()
        {
            int cnt = 0, progressCnt = 0;
            bool connected = false, done = false;

            // send a few extra reboot commands
            cnt = 10;

            while (!done && cnt > 0)
            {
                // 11 - cnt numbers the attempts 1 through 10 in the log.
                LogFile.WriteUpgradeLog(string.Format($"Rebooting the meter ({11 - cnt})."), false, meterViewModel.SerialNumber);
                var cmd = $"/sdk?func=cmd&id={33699}";
                await meterViewModel.Model.SendCommandAsync(cmd);

                // Thread.Sleep blocks the current thread for these 2 seconds instead of yielding
                // as Task.Delay does.
                System.Threading.Thread.Sleep(2000);

                if (!(await meterViewModel.Model.SendCommandAsync("/sdk?func=getMinStatus")).Success)
                {
                    done = true;
                }

                cnt--;
            }
            
            cnt = 80;

            // disconnect
            var jr = await meterViewModel.Model.SendCommandAsync("/sdk?func=disconnect");
            var success = jr.Success;

            await Task.Delay(10 * 1000);

            LogFile.WriteUpgradeLog($"Waiting for Meter to boot back up...", false, meterViewModel.SerialNumber);

            while (!connected && cnt > 0 && !cancelUpgrade)
            {
                progressCnt += 2;

                ProgressBarSpeed = 5;
                UpgradeProgress = progressCnt;

                LogFile.WriteUpgradeLog($"     ...Wait For Connection Count: {80 - cnt}", false, meterViewModel.SerialNumber);

                cnt--;

                try
                {
                    jr = await meterViewModel.Model.SendCommandAsync("/sdk?func=getPageStatus");

                    if (jr.Success)
                    {
                        if (jr.Json is {} rootObject)
                        {
                            var message = string.Empty;

                            if (rootObject["Status"] is {} && (uint)(rootObject["Status"]["uiRunFlags"]) != 0)
                            {
                                connected = true;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Handle the timeout/JSON/etc exceptions that may occur while the meter is rebooting.
                    System.Console.WriteLine("Exception occurred while awaiting reboot: " + e.Message);
                }

                await Task.Delay(2000);
            }

            ProgressBarSpeed = 30;
            UpgradeProgress = 100;
            await Task.Delay(30000);

            LogFile.WriteUpgradeLog($"Meter is running, ready to update. " + Environment.NewLine, false, meterViewModel.SerialNumber);

            return connected;
        }

        /// <summary>
        /// Tells the meter the upload is over, using the fw or op type chosen by the firmware
        /// checkbox. Upload831cFile calls it when flags was 0.
        /// </summary>
        public Task<bool> EndUpload()
        {
            var funcName = FwUpgChkBoxSelected ? "fw" : "op";
            var cmd = $"/sdk?func=endupload&type={funcName}";

            return SendUpdateCmd(cmd);
        }

        /// <summary>
        /// Sends a command and keeps only its success flag. The JSON body is discarded.
        /// </summary>
        private async Task<bool> SendUpdateCmd(string cmd)
        {
            var jr = await meterViewModel.Model.SendCommandAsync(cmd);

            var success = jr.Success;

            return success;
        }

        /// <summary>
        /// Each property below backs a binding. Those with an equality check raise PropertyChanged
        /// only on a real change, while the view-state and message properties raise it on every
        /// set.
        /// </summary>
        public Visibility UnzipMsgVisibility
        {
            get => _unzipMsgVisibility;
            set
            {
                if (_unzipMsgVisibility != value)
                {
                    _unzipMsgVisibility = value;
                    RaisePropertyChanged();
                }
            }
        }

        /// <summary>
        /// A percent from 0 to 100 during uploads, computed from the bytes sent.
        /// RebootWaitForConnection uses it instead as a counter rising by 2 per attempt.
        /// </summary>
        public int UpgradeProgress
        {
            get => _upgradeProgress;
            set
            {
                if (_upgradeProgress != value)
                {
                    _upgradeProgress = value;
                    RaisePropertyChanged();
                }
            }
        }

        public double ProgressBarSpeed
        {
            get => _progressBarSpeed;
            set
            {
                if (_progressBarSpeed != value)
                {
                    _progressBarSpeed = value;
                    RaisePropertyChanged();
                }
            }
        }

        public string UploadButtonText
        {
            get => _uploadButtonText;
            set
            {
                if (_uploadButtonText != value)
                {
                    _uploadButtonText = value;
                    RaisePropertyChanged();
                }
            }
        }

        /// <summary>
        /// Read throughout as the firmware-versus-options switch. It picks the fw/op type for
        /// startupload, updatestatus and endupload, the HVM200 POST path, and whether ChooseFile
        /// runs the version check.
        /// </summary>
        public bool FwUpgChkBoxSelected
        {
            get => _fwUpgChkBoxSelected;
            set
            {

                if (_fwUpgChkBoxSelected != value)
                {
                    _fwUpgChkBoxSelected = value;

                    RaisePropertyChanged();
                }
            }
        }

        public bool OptionsChkBoxSelected
        {
            get => _optionsChkBoxSelected;
            set
            {

                if (_optionsChkBoxSelected != value)
                {
                    _optionsChkBoxSelected = value;

                    RaisePropertyChanged("FwUpgChkBoxSelected");
                }
            }
        }

        /// <summary>
        /// Checking INT-ET disables the firmware and options checkboxes, and unchecking it enables
        /// them again.
        /// </summary>
        public bool IntEtChkBoxSelected
        {
            get => _intEtChkBoxSelected;
            set
            {

                if (_intEtChkBoxSelected != value)
                {
                    _intEtChkBoxSelected = value;
                    EnableFwOptCheckboxes = !_intEtChkBoxSelected;

                    RaisePropertyChanged();
                }
            }
        }

        public string FwFileName
        {
            get => _fwFileName;
            set
            {
                if (_fwFileName != value)
                {
                    _fwFileName = value;
                    RaisePropertyChanged();
                }
            }
        }

        public string ToFromVersions
        {
            get => _toFromVersions;
            set
            {
                if (_toFromVersions != value)
                {
                    _toFromVersions = value;
                    RaisePropertyChanged();
                }
            }
        }

        /// <summary>
        /// IsUpgradeView, IsWaitingView and IsResultsView pick the dialog's panel. The upload
        /// methods set them together to switch panels.
        /// </summary>
        public bool IsUpgradeView
        {
            get => _isUpgradeView;
            set
            {
                _isUpgradeView = value;
                RaisePropertyChanged();
            }
        }

        public bool IsWaitingView
        {
            get => _isWaitingView;
            set
            {
                _isWaitingView = value;
                RaisePropertyChanged();
            }
        }

        public bool IsResultsView
        {
            get => _isResultsView;
            set
            {
                _isResultsView = value;
                RaisePropertyChanged();
            }
        }

        public string ResultsMessage
        {
            get => _resultsMessage;
            set
            {
                _resultsMessage = value;
                RaisePropertyChanged();
            }
        }

        public string UnbundlingPrompt
        {
            get => _unbundlingPrompt;
            set
            {
                _unbundlingPrompt = value;
                RaisePropertyChanged();
            }
        }

        public string UpgradeStatusMessages
        {
            get => _upgradeStatusMessages;
            set
            {
                _upgradeStatusMessages = value;
                RaisePropertyChanged();
            }
        }

        public bool UpgradeMsgVisiblity
        {
            get => _upgradeMsgVisiblity;
            set
            {
                _upgradeMsgVisiblity = value;
                RaisePropertyChanged();
            }
        }

        public int UnbundleProgress
        {
            get => _unbundleProgress;
            set
            {
                if (_unbundleProgress != value)
                {
                    _unbundleProgress = value;
                    RaisePropertyChanged();
                }
            }
        }

        public bool UnbPrgBarVisibility
        {
            get => _unbPrgBarVisibility;
            set
            {
                if (_unbPrgBarVisibility != value)
                {
                    _unbPrgBarVisibility = value;
                    RaisePropertyChanged();
                }
            }
        }

        public double UnbPrgBarSpeed
        {
            get => _unbPrgBarSpeed;
            set
            {
                if (_unbPrgBarSpeed != value)
                {
                    _unbPrgBarSpeed = value;
                    RaisePropertyChanged();
                }
            }
        }

        public bool AllFilesDownloadedFlag
        {
            get => _allFilesDownloadedFlag;
            set
            {
                if (_allFilesDownloadedFlag != value)
                {
                    _allFilesDownloadedFlag = value;
                    RaisePropertyChanged();
                }
            }
        }

        public bool ShowAllFilesDownloadedFlag
        {
            get => _showAllFilesDownloadedFlag;
            set
            {
                if (_showAllFilesDownloadedFlag != value)
                {
                    _showAllFilesDownloadedFlag = value;
                    RaisePropertyChanged();
                }
            }
        }

        /// <summary>
        /// Checking 831C enables the firmware and options checkboxes, and unchecking it disables
        /// them. IntEtChkBoxSelected writes the same property, so whichever setter ran last
        /// decides.
        /// </summary>
        public bool Is831cChecked
        {
            get => _is831cChecked;
            set
            {
                if (_is831cChecked != value)
                {
                    _is831cChecked = value;
                    EnableFwOptCheckboxes = _is831cChecked;
                    RaisePropertyChanged();
                }
            }
        }

        public bool EnableFwOptCheckboxes
        {
            get => _enableFwOptCheckboxes;
            set
            {
                if (_enableFwOptCheckboxes != value)
                {
                    _enableFwOptCheckboxes = value;
                    RaisePropertyChanged();
                }
            }
        }

        #endregion

        #region object methods

        #endregion
    }
}
