/*
 * A static set of string constants that name the application's messages, covering meter tabs and
 * panels, connections, firmware and DFU flows, file transfers, calibration and multi-select
 * columns. Being const, each value is copied into every assembly that uses it at compile time, so
 * a changed value reaches callers only after they are rebuilt. Each value is distinct, so the same
 * text never stands for two messages.
 */
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public static class Messages
    {
        /// <summary>
        /// Most values spell the member name exactly. The few that do not are noted below, and code
        /// that compares against literal text must use the value, not the name.
        /// </summary>
        public const string ShowAddNewMeterDlg = "ShowAddNewMeterDlg";
        public const string SelectHeaderText = "SelectHeaderText";
        public const string EndHeaderTextEdit = "EndHeaderTextEdit";
        public const string SetStatusInterval = "SetStatusInterval";
        public const string SetScanPeriod = "SetScanPeriod";
        public const string RemoveProject = "RemoveProject";
        public const string DiscoverMeters = "DiscoverMeters";
        public const string VerticalScrollChanged = "VerticalScrollChanged";
        public const string ShowMeterInOrgG4 = "ShowMeterInOrgG4";
        public const string UpdateMeterInOrgG4 = "UpdateMeterInOrgG4";
        public const string ConnectionReplaced = "ConnectionReplaced";
        public const string CloseMeterInDevicePanel = "CloseMeterInDevicePanel";
        public const string SwitchDisplayedMeter = "SwitchDisplayedMeter";
        public const string UpgradeFirmware = "UpgradeFirmware";
        public const string UploadOptions = "UploadOptions";
        public const string UpgradeIntEt = "UpgradeIntEt";
        public const string JsonClientFailedToConnect = "JsonClientFailedToConnect";
        public const string FileTooLargeToOpen = "FileTooLargeToOpen";
        public const string ShowMsgBox = "ShowMsgBox";
        public const string ShowErrorMsgBox = "ShowErrorMsgBox";
        public const string RangeSelectionChanged = "RangeSelectionChanged";
        public const string SendEmailWithAttachment = "SendEmailWithAttachment";
        public const string AudCalAutoSync = "AudCalAutoSync";
        public const string AudCalSyncComplete = "AudCalSyncComplete";
        public const string ResetViews = "ResetViews";
        public const string ShowHelpManager = "ShowHelpManager";
        public const string SpreadsheetLoaded = "SpreadsheetLoaded";
        public const string CloseMeterTab = "CloseMeterTab";
        public const string CloseMeterTabQuietly = "CloseMeterTabQuietly";
        public const string CloseMeterNeedAuth = "CloseMeterNeedAuth";
        public const string CloseActiveTabQuietly = "CloseActiveTabQuietly";
        /// <summary>
        /// This value contains a space and differs from the member name, so literal matching must
        /// use Add Calibration.
        /// </summary>
        public const string AddCalibrations = "Add Calibration";
        /// <summary>
        /// This value is also spaced text that differs from the member name.
        /// </summary>
        public const string GetLastCalDates = "Get Last Cal Dates";
        /// <summary>
        /// The value is spelled differently from the member name; match on the constant rather than
        /// retyping the text.
        /// </summary>
        public const string CloseActiveTabWithDlg = "CloseActiveTabeWithDlg";
        /// <summary>
        /// The value drops the word Or that appears in the member name.
        /// </summary>
        public const string CloseOrCancelConnectionDlg = "CloseCancelConnectionDlg";        
        public const string CancelConnectionAttempt = "CancelConnectionAttempt";
        public const string SetupManagerUpdateMeterSelection = "SetupManagerUpdateMeterSelection";
        public const string CallDeleteFilesDialog = "CallDeleteFilesDialog";
        public const string HldConnectionFailure = "HldConnectionFailure";

        /// <summary>
        /// The value is just DfuDevice, shorter than the member name, and it is still distinct from
        /// FoundDfuDevice below.
        /// </summary>
        public const string DfuDeviceDiscovered = "DfuDevice";
        public const string LeaveDfuMode = "LeaveDfuMode";
        public const string FoundDfuDevice = "FoundDfuDevice";

        public const string FoundMeterInBootLoader = "FoundMeterInBootLoader";

        public const string CloseDataFiles = "CloseDataFiles";
        public const string OpenDataFileSuccess = "OpenDataFileSuccess";
        public const string TranslateMeterFile = "TranslateMeterFile";
        public const string OpenPdfFile = "OpenPdfFile";
        public const string SendPdfEmail = "SendPdfEmail";
        public const string FileDownloadProgress = "FileDownloadProgress";
        public const string FileListRefresh = "FileListRefresh";
        public const string ShowSetupManagerButton = "ShowSetupManagerButton";
        public const string HighlightMeterInDevicePanel = "HighlightMeterInDevicePanel";
        public const string PushSettingsToAll = "PushSettingsToAll";
        public const string BleDongleDiscovered = "BleDongleDiscovered";
        public const string Sleep = "Sleep";

        public const string Resume = "Resume";

        public const string LoginBeforeUpgrade = "LoginBeforeUpgrade";

        public const string FinishLogin = "FinishLogin";

        public const string CloseBrowsers = "CloseBrowsers";

        /// <summary>
        /// These six MultiSelect constants go together: four show, hide, reset or restore the
        /// column, and two cover a firmware file change and the firmware update.
        /// </summary>
        public const string ShowMultiSelectColumn = "ShowMultiSelectColumn";
        public const string HideMultiSelectColumn = "HideMultiSelectColumn";
        public const string ResetMultiSelectColumn = "ResetMultiSelectColumn";
        public const string RestoreMultiSelectDefaults = "RestoreMultiSelectDefaults";
        public const string MultiSelectFirmwareFileChange = "MultiSelectFirmwareFileChange";
        public const string MultiSelectFirmwareUpdate = "MultiSelectFirmwareUpdate";

        public const string OpenContainingFolder = "OpenContainingFolder";

        public const string Downloading = "Downloading";
        public const string GetPcMeterTimeDelta = "GetPcMeterTimeDelta";

        public const string UpdateOpsButtons = "UpdateOpsButtons";

        public const string UpdateScreengrabber = "UpdateScreengrabber";

        public const string SwitchingToMeterTab = "SwitchingToMeterTab";
        public const string Begin831ACalibration = "Begin831ACalibration";

        public const string UpdateConfigManagerFiles = "UpdateConfigManagerFiles";
        public const string CalHistoryListUpdated = "CalHistoryListUpdated";
        public const string CloseUpgradeDialog = "CloseUpgradeDialog";

        public const string AuditImportComplete = "AuditImportComplete";

        public const string MeterTabViewIsVisible = "MeterTabViewIsVisible";

        public const string G4OptionXlsxCheckboxChanged = "G4OptionXlsxCheckboxChanged";
        
        public const string PathInSettingsInvalid = "PathInSettingsInvalid";

        public const string SendCommentToGraph = "SendCommentToGraph";

        public const string GoToMaintenanceCalibrateTab = "GoToMaintenanceCalibrateTab";

        public const string ShowMarineMammalsDialog = "ShowMarineMammalsDialog";


    }
}
