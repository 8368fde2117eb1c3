#pragma warning disable CS1591, CS0618

namespace BrireTo.SDK.MimeMex.Properties {
    public partial class Resources {
        
        public static string GIDS_Dose3Title {
            get {
                return ResourceManager.GetString("GIDS_Dose3Title", resourceCulture);
            }
        }
        
        public static string GIDS_Dose4ConfigSelect {
            get {
                return ResourceManager.GetString("GIDS_Dose4ConfigSelect", resourceCulture);
            }
        }
        
        public static string GIDS_Dose4CritLevel {
            get {
                return ResourceManager.GetString("GIDS_Dose4CritLevel", resourceCulture);
            }
        }
        
        public static string GIDS_Dose4CritTime {
            get {
                return ResourceManager.GetString("GIDS_Dose4CritTime", resourceCulture);
            }
        }
        
        public static string GIDS_Dose4Enable {
            get {
                return ResourceManager.GetString("GIDS_Dose4Enable", resourceCulture);
            }
        }
        
        public static string GIDS_Dose4ExchRate {
            get {
                return ResourceManager.GetString("GIDS_Dose4ExchRate", resourceCulture);
            }
        }
        
        public static string GIDS_Dose4FreqWeight {
            get {
                return ResourceManager.GetString("GIDS_Dose4FreqWeight", resourceCulture);
            }
        }
        
        public static string GIDS_Dose4Mode {
            get {
                return ResourceManager.GetString("GIDS_Dose4Mode", resourceCulture);
            }
        }
        
        public static string GIDS_Dose4PeakWeight {
            get {
                return ResourceManager.GetString("GIDS_Dose4PeakWeight", resourceCulture);
            }
        }
        
        public static string GIDS_Dose4ShiftTime {
            get {
                return ResourceManager.GetString("GIDS_Dose4ShiftTime", resourceCulture);
            }
        }
        
        public static string GIDS_Dose4ThreshEnable {
            get {
                return ResourceManager.GetString("GIDS_Dose4ThreshEnable", resourceCulture);
            }
        }
        
        public static string GIDS_Dose4ThreshLevel {
            get {
                return ResourceManager.GetString("GIDS_Dose4ThreshLevel", resourceCulture);
            }
        }
        
        public static string GIDS_Dose4TimeWeight {
            get {
                return ResourceManager.GetString("GIDS_Dose4TimeWeight", resourceCulture);
            }
        }
        
        public static string GIDS_Dose4Title {
            get {
                return ResourceManager.GetString("GIDS_Dose4Title", resourceCulture);
            }
        }
        
        public static string GIDS_doseName {
            get {
                return ResourceManager.GetString("GIDS_doseName", resourceCulture);
            }
        }
        
        public static string GIDS_doseResults {
            get {
                return ResourceManager.GetString("GIDS_doseResults", resourceCulture);
            }
        }
        
        public static string GIDS_doseSettings {
            get {
                return ResourceManager.GetString("GIDS_doseSettings", resourceCulture);
            }
        }
        
        public static string GIDS_DosimeterSettings {
            get {
                return ResourceManager.GetString("GIDS_DosimeterSettings", resourceCulture);
            }
        }
        
        public static string GIDS_double {
            get {
                return ResourceManager.GetString("GIDS_double", resourceCulture);
            }
        }
        
        public static string GIDS_downgradingFirmware {
            get {
                return ResourceManager.GetString("GIDS_downgradingFirmware", resourceCulture);
            }
        }
        
        public static string GIDS_downgradingFwFromTo {
            get {
                return ResourceManager.GetString("GIDS_downgradingFwFromTo", resourceCulture);
            }
        }
        
        public static string GIDS_download {
            get {
                return ResourceManager.GetString("GIDS_download", resourceCulture);
            }
        }
        
        public static string GIDS_DOWNLOAD_FAILED_TO_INITIALIZE_ERR_CODE_ {
            get {
                return ResourceManager.GetString("GIDS_DOWNLOAD_FAILED_TO_INITIALIZE_ERR_CODE_", resourceCulture);
            }
        }
        
        public static string GIDS_DOWNLOAD_OPTIONS_TOOLTIP {
            get {
                return ResourceManager.GetString("GIDS_DOWNLOAD_OPTIONS_TOOLTIP", resourceCulture);
            }
        }
        
        public static string GIDS_DOWNLOAD_TIMEOUT {
            get {
                return ResourceManager.GetString("GIDS_DOWNLOAD_TIMEOUT", resourceCulture);
            }
        }
        
        public static string GIDS_DownloadComplete {
            get {
                return ResourceManager.GetString("GIDS_DownloadComplete", resourceCulture);
            }
        }
        
        public static string GIDS_DownloadFailed {
            get {
                return ResourceManager.GetString("GIDS_DownloadFailed", resourceCulture);
            }
        }
        
        public static string GIDS_downloadFileLocation {
            get {
                return ResourceManager.GetString("GIDS_downloadFileLocation", resourceCulture);
            }
        }
        
        public static string GIDS_downloadFolderSubfolders {
            get {
                return ResourceManager.GetString("GIDS_downloadFolderSubfolders", resourceCulture);
            }
        }
        
        public static string GIDS_DOWNLOADING_FILE_X {
            get {
                return ResourceManager.GetString("GIDS_DOWNLOADING_FILE_X", resourceCulture);
            }
        }
        
        public static string GIDS_DOWNLOADING_FILE_X_OF_Y {
            get {
                return ResourceManager.GetString("GIDS_DOWNLOADING_FILE_X_OF_Y", resourceCulture);
            }
        }
        
        public static string GIDS_DownloadingContent {
            get {
                return ResourceManager.GetString("GIDS_DownloadingContent", resourceCulture);
            }
        }
        
        public static string GIDS_DownloadingFinished {
            get {
                return ResourceManager.GetString("GIDS_DownloadingFinished", resourceCulture);
            }
        }
        
        public static string GIDS_downloadLdbinFileSaveLocation {
            get {
                return ResourceManager.GetString("GIDS_downloadLdbinFileSaveLocation", resourceCulture);
            }
        }
        
        public static string GIDS_downloadOptions {
            get {
                return ResourceManager.GetString("GIDS_downloadOptions", resourceCulture);
            }
        }
        
        public static string GIDS_DownloadsInProgress {
            get {
                return ResourceManager.GetString("GIDS_DownloadsInProgress", resourceCulture);
            }
        }
        
        public static string GIDS_downloadSoundRecLocation {
            get {
                return ResourceManager.GetString("GIDS_downloadSoundRecLocation", resourceCulture);
            }
        }
        
        public static string GIDS_downloadToSubFolder {
            get {
                return ResourceManager.GetString("GIDS_downloadToSubFolder", resourceCulture);
            }
        }
        
        public static string GIDS_driverOutOfDateMessagePart {
            get {
                return ResourceManager.GetString("GIDS_driverOutOfDateMessagePart", resourceCulture);
            }
        }
        
        public static string GIDS_driverOutOfDateQuestion {
            get {
                return ResourceManager.GetString("GIDS_driverOutOfDateQuestion", resourceCulture);
            }
        }
        
        public static string GIDS_driverOutOfDateTitle {
            get {
                return ResourceManager.GetString("GIDS_driverOutOfDateTitle", resourceCulture);
            }
        }
        
        public static string GIDS_DUPLICATE_HIDDEN {
            get {
                return ResourceManager.GetString("GIDS_DUPLICATE_HIDDEN", resourceCulture);
            }
        }
        
        public static string GIDS_DUPLICATE_IN_METERS {
            get {
                return ResourceManager.GetString("GIDS_DUPLICATE_IN_METERS", resourceCulture);
            }
        }
        
        public static string GIDS_DUPLICATE_IN_PROJ {
            get {
                return ResourceManager.GetString("GIDS_DUPLICATE_IN_PROJ", resourceCulture);
            }
        }
        
        public static string GIDS_duplicateConnectionsTableEntries {
            get {
                return ResourceManager.GetString("GIDS_duplicateConnectionsTableEntries", resourceCulture);
            }
        }
        
        public static string GIDS_duplicateMetersFound {
            get {
                return ResourceManager.GetString("GIDS_duplicateMetersFound", resourceCulture);
            }
        }
        
        public static string GIDS_Duration {
            get {
                return ResourceManager.GetString("GIDS_Duration", resourceCulture);
            }
        }
        
        public static string GIDS_eachLineShouldHaveFormat {
            get {
                return ResourceManager.GetString("GIDS_eachLineShouldHaveFormat", resourceCulture);
            }
        }
        
        public static string GIDS_editableHeaderTextTooltip {
            get {
                return ResourceManager.GetString("GIDS_editableHeaderTextTooltip", resourceCulture);
            }
        }
        
        public static string GIDS_editCalibrationSettings {
            get {
                return ResourceManager.GetString("GIDS_editCalibrationSettings", resourceCulture);
            }
        }
        
        public static string GIDS_EDITCHART_HINT {
            get {
                return ResourceManager.GetString("GIDS_EDITCHART_HINT", resourceCulture);
            }
        }
        
        public static string GIDS_EDITCHART_HINT_TOOLTIP {
            get {
                return ResourceManager.GetString("GIDS_EDITCHART_HINT_TOOLTIP", resourceCulture);
            }
        }
        
        public static string GIDS_editSettings {
            get {
                return ResourceManager.GetString("GIDS_editSettings", resourceCulture);
            }
        }
        
        public static string GIDS_effBwGrtrThanCritBw {
            get {
                return ResourceManager.GetString("GIDS_effBwGrtrThanCritBw", resourceCulture);
            }
        }
        
        public static string GIDS_elapsedTime {
            get {
                return ResourceManager.GetString("GIDS_elapsedTime", resourceCulture);
            }
        }
        
        public static string GIDS_elevation {
            get {
                return ResourceManager.GetString("GIDS_elevation", resourceCulture);
            }
        }
        
        public static string GIDS_EMPTY_SETUP {
            get {
                return ResourceManager.GetString("GIDS_EMPTY_SETUP", resourceCulture);
            }
        }
        
        public static string GIDS_enable {
            get {
                return ResourceManager.GetString("GIDS_enable", resourceCulture);
            }
        }
        
        public static string GIDS_EnableAudCal {
            get {
                return ResourceManager.GetString("GIDS_EnableAudCal", resourceCulture);
            }
        }
        
        public static string GIDS_EnableAudCalPrompt {
            get {
                return ResourceManager.GetString("GIDS_EnableAudCalPrompt", resourceCulture);
            }
        }
        
        public static string GIDS_EnableAutoDownload {
            get {
                return ResourceManager.GetString("GIDS_EnableAutoDownload", resourceCulture);
            }
        }
        
        public static string GIDS_enabled {
            get {
                return ResourceManager.GetString("GIDS_enabled", resourceCulture);
            }
        }
        
        public static string GIDS_enablePtbOption {
            get {
                return ResourceManager.GetString("GIDS_enablePtbOption", resourceCulture);
            }
        }
        
        public static string GIDS_EndTime {
            get {
                return ResourceManager.GetString("GIDS_EndTime", resourceCulture);
            }
        }
        
        public static string GIDS_Engineering {
            get {
                return ResourceManager.GetString("GIDS_Engineering", resourceCulture);
            }
        }
        
        public static string GIDS_ensemble {
            get {
                return ResourceManager.GetString("GIDS_ensemble", resourceCulture);
            }
        }
        
        public static string GIDS_ensembleRt60TimeSeries {
            get {
                return ResourceManager.GetString("GIDS_ensembleRt60TimeSeries", resourceCulture);
            }
        }
        
        public static string GIDS_ENSURE_HTTPS_WITH_SELF_SIGNED_CERT_ALLOWED {
            get {
                return ResourceManager.GetString("GIDS_ENSURE_HTTPS_WITH_SELF_SIGNED_CERT_ALLOWED", resourceCulture);
            }
        }
        
        public static string GIDS_ENTER_NAME_FOR_METER {
            get {
                return ResourceManager.GetString("GIDS_ENTER_NAME_FOR_METER", resourceCulture);
            }
        }
        
        public static string GIDS_enterCommentText {
            get {
                return ResourceManager.GetString("GIDS_enterCommentText", resourceCulture);
            }
        }
        
        public static string GIDS_enterHostNameOrIpPort {
            get {
                return ResourceManager.GetString("GIDS_enterHostNameOrIpPort", resourceCulture);
            }
        }
        
        public static string GIDS_enterName {
            get {
                return ResourceManager.GetString("GIDS_enterName", resourceCulture);
            }
        }
        
        public static string GIDS_enterNumericPassword {
            get {
                return ResourceManager.GetString("GIDS_enterNumericPassword", resourceCulture);
            }
        }
        
        public static string GIDS_environmentalPreamplifier {
            get {
                return ResourceManager.GetString("GIDS_environmentalPreamplifier", resourceCulture);
            }
        }
        
        public static string GIDS_EP_ALREADY_IN_USE {
            get {
                return ResourceManager.GetString("GIDS_EP_ALREADY_IN_USE", resourceCulture);
            }
        }
        
        public static string GIDS_EP_ALREADY_IN_USE_MULTI {
            get {
                return ResourceManager.GetString("GIDS_EP_ALREADY_IN_USE_MULTI", resourceCulture);
            }
        }
        
        public static string GIDS_EP_ALREADY_IN_USE_PROJ {
            get {
                return ResourceManager.GetString("GIDS_EP_ALREADY_IN_USE_PROJ", resourceCulture);
            }
        }
        
        public static string GIDS_epochTime {
            get {
                return ResourceManager.GetString("GIDS_epochTime", resourceCulture);
            }
        }
        
        public static string GIDS_EpochTime1 {
            get {
                return ResourceManager.GetString("GIDS_EpochTime1", resourceCulture);
            }
        }
        
        public static string GIDS_ERROR {
            get {
                return ResourceManager.GetString("GIDS_ERROR", resourceCulture);
            }
        }
        
        public static string GIDS_ERROR_3444 {
            get {
                return ResourceManager.GetString("GIDS_ERROR_3444", resourceCulture);
            }
        }
        
        public static string GIDS_ERROR_3445 {
            get {
                return ResourceManager.GetString("GIDS_ERROR_3445", resourceCulture);
            }
        }
        
        public static string GIDS_ERROR_ATTEMPTING_TO_DOWNLOAD {
            get {
                return ResourceManager.GetString("GIDS_ERROR_ATTEMPTING_TO_DOWNLOAD", resourceCulture);
            }
        }
        
        public static string GIDS_ERROR_BAD_CRC {
            get {
                return ResourceManager.GetString("GIDS_ERROR_BAD_CRC", resourceCulture);
            }
        }
        
        public static string GIDS_ERROR_BAD_FOOTER {
            get {
                return ResourceManager.GetString("GIDS_ERROR_BAD_FOOTER", resourceCulture);
            }
        }
        
        public static string GIDS_ERROR_BAD_HEADER {
            get {
                return ResourceManager.GetString("GIDS_ERROR_BAD_HEADER", resourceCulture);
            }
        }
        
        public static string GIDS_ERROR_BAD_LENGTH {
            get {
                return ResourceManager.GetString("GIDS_ERROR_BAD_LENGTH", resourceCulture);
            }
        }
        
        public static string GIDS_ERROR_BAD_VERSION {
            get {
                return ResourceManager.GetString("GIDS_ERROR_BAD_VERSION", resourceCulture);
            }
        }
        
        public static string GIDS_ERROR_CONNECTING {
            get {
                return ResourceManager.GetString("GIDS_ERROR_CONNECTING", resourceCulture);
            }
        }
        
        public static string GIDS_ERROR_DOWNLOAD_FAILED {
            get {
                return ResourceManager.GetString("GIDS_ERROR_DOWNLOAD_FAILED", resourceCulture);
            }
        }
        
        public static string GIDS_ERROR_DOWNLOAD_INTERRUPTED {
            get {
                return ResourceManager.GetString("GIDS_ERROR_DOWNLOAD_INTERRUPTED", resourceCulture);
            }
        }
        
        public static string GIDS_ERROR_DOWNLOAD_MISSING_CRC {
            get {
                return ResourceManager.GetString("GIDS_ERROR_DOWNLOAD_MISSING_CRC", resourceCulture);
            }
        }
        
        public static string GIDS_ERROR_DOWNLOAD_MISSING_DATA {
            get {
                return ResourceManager.GetString("GIDS_ERROR_DOWNLOAD_MISSING_DATA", resourceCulture);
            }
        }
        
        public static string GIDS_ERROR_DOWNLOAD_MISSING_TAG {
            get {
                return ResourceManager.GetString("GIDS_ERROR_DOWNLOAD_MISSING_TAG", resourceCulture);
            }
        }
        
        public static string GIDS_ERROR_DOWNLOADING {
            get {
                return ResourceManager.GetString("GIDS_ERROR_DOWNLOADING", resourceCulture);
            }
        }
        
        public static string GIDS_ERROR_IN_SECTION {
            get {
                return ResourceManager.GetString("GIDS_ERROR_IN_SECTION", resourceCulture);
            }
        }
        
        public static string GIDS_ERROR_LIST_OF_COMPORTS {
            get {
                return ResourceManager.GetString("GIDS_ERROR_LIST_OF_COMPORTS", resourceCulture);
            }
        }
        
        public static string GIDS_ERROR_LIST_OF_METERS {
            get {
                return ResourceManager.GetString("GIDS_ERROR_LIST_OF_METERS", resourceCulture);
            }
        }
        
        public static string GIDS_ERROR_NO_COMPORTS_AVAILABLE {
            get {
                return ResourceManager.GetString("GIDS_ERROR_NO_COMPORTS_AVAILABLE", resourceCulture);
            }
        }
        
        public static string GIDS_ERROR_NO_COMPORTS_OR_MODEMS {
            get {
                return ResourceManager.GetString("GIDS_ERROR_NO_COMPORTS_OR_MODEMS", resourceCulture);
            }
        }
        
        public static string GIDS_ERROR_NO_TAPIMODEMS_AVAILABLE {
            get {
                return ResourceManager.GetString("GIDS_ERROR_NO_TAPIMODEMS_AVAILABLE", resourceCulture);
            }
        }
        
        public static string GIDS_ERROR_OCCURRED_IMPORTING_FILE {
            get {
                return ResourceManager.GetString("GIDS_ERROR_OCCURRED_IMPORTING_FILE", resourceCulture);
            }
        }
        
        public static string GIDS_ERROR_READING_CAL_INFO_FROM_METER {
            get {
                return ResourceManager.GetString("GIDS_ERROR_READING_CAL_INFO_FROM_METER", resourceCulture);
            }
        }
        
        public static string GIDS_ERROR_SENDING_FW_REQUEST_TO_INTET {
            get {
                return ResourceManager.GetString("GIDS_ERROR_SENDING_FW_REQUEST_TO_INTET", resourceCulture);
            }
        }
        
        public static string GIDS_ERROR_SENDING_PROPERTY_FILE {
            get {
                return ResourceManager.GetString("GIDS_ERROR_SENDING_PROPERTY_FILE", resourceCulture);
            }
        }
        
        public static string GIDS_ERROR_SOFTWARE_COMPONENT {
            get {
                return ResourceManager.GetString("GIDS_ERROR_SOFTWARE_COMPONENT", resourceCulture);
            }
        }
        
        public static string GIDS_ERROR_STORING {
            get {
                return ResourceManager.GetString("GIDS_ERROR_STORING", resourceCulture);
            }
        }
        
        public static string GIDS_ERROR_STORING_FILE_ON_METER {
            get {
                return ResourceManager.GetString("GIDS_ERROR_STORING_FILE_ON_METER", resourceCulture);
            }
        }
        
        public static string GIDS_ERROR_TRANSLATING_FILE {
            get {
                return ResourceManager.GetString("GIDS_ERROR_TRANSLATING_FILE", resourceCulture);
            }
        }
        
        public static string GIDS_ERROR_WHILE_UPGRADING {
            get {
                return ResourceManager.GetString("GIDS_ERROR_WHILE_UPGRADING", resourceCulture);
            }
        }
        
        public static string GIDS_ERROR_WRITING_DATA_TO_VIEWER {
            get {
                return ResourceManager.GetString("GIDS_ERROR_WRITING_DATA_TO_VIEWER", resourceCulture);
            }
        }
        
        public static string GIDS_ErrorCopyingBleOrFlashFile {
            get {
                return ResourceManager.GetString("GIDS_ErrorCopyingBleOrFlashFile", resourceCulture);
            }
        }
        
        public static string GIDS_errorInCriticalSections {
            get {
                return ResourceManager.GetString("GIDS_errorInCriticalSections", resourceCulture);
            }
        }
        
        public static string GIDS_errorInLnSection {
            get {
                return ResourceManager.GetString("GIDS_errorInLnSection", resourceCulture);
            }
        }
        
        public static string GIDS_ErrorLbl {
            get {
                return ResourceManager.GetString("GIDS_ErrorLbl", resourceCulture);
            }
        }
        
        public static string GIDS_errorOccurredBeSureFileIsValid {
            get {
                return ResourceManager.GetString("GIDS_errorOccurredBeSureFileIsValid", resourceCulture);
            }
        }
        
        public static string GIDS_errorsOccurredInSections {
            get {
                return ResourceManager.GetString("GIDS_errorsOccurredInSections", resourceCulture);
            }
        }
        
        public static string GIDS_errorWhileExporting {
            get {
                return ResourceManager.GetString("GIDS_errorWhileExporting", resourceCulture);
            }
        }
        
        public static string GIDS_ErrorWritingUpdates {
            get {
                return ResourceManager.GetString("GIDS_ErrorWritingUpdates", resourceCulture);
            }
        }
        
        public static string GIDS_estimatedGrade {
            get {
                return ResourceManager.GetString("GIDS_estimatedGrade", resourceCulture);
            }
        }
        
        public static string GIDS_ETH_RECS_EXCEEDED {
            get {
                return ResourceManager.GetString("GIDS_ETH_RECS_EXCEEDED", resourceCulture);
            }
        }
        
        public static string GIDS_EveningPenalty {
            get {
                return ResourceManager.GetString("GIDS_EveningPenalty", resourceCulture);
            }
        }
        
        public static string GIDS_EveningTime {
            get {
                return ResourceManager.GetString("GIDS_EveningTime", resourceCulture);
            }
        }
        
        public static string GIDS_event {
            get {
                return ResourceManager.GetString("GIDS_event", resourceCulture);
            }
        }
        
        public static string GIDS_eventHistory {
            get {
                return ResourceManager.GetString("GIDS_eventHistory", resourceCulture);
            }
        }
        
        public static string GIDS_eventNumber {
            get {
                return ResourceManager.GetString("GIDS_eventNumber", resourceCulture);
            }
        }
        
        public static string GIDS_eventsMayBeMissing {
            get {
                return ResourceManager.GetString("GIDS_eventsMayBeMissing", resourceCulture);
            }
        }
        
        public static string GIDS_eventSoundRecordEnable {
            get {
                return ResourceManager.GetString("GIDS_eventSoundRecordEnable", resourceCulture);
            }
        }
        
        public static string GIDS_eventSoundRecording {
            get {
                return ResourceManager.GetString("GIDS_eventSoundRecording", resourceCulture);
            }
        }
        
        public static string GIDS_EventSrcMinInterval {
            get {
                return ResourceManager.GetString("GIDS_EventSrcMinInterval", resourceCulture);
            }
        }
        
        public static string GIDS_EventSrcTrigLvl {
            get {
                return ResourceManager.GetString("GIDS_EventSrcTrigLvl", resourceCulture);
            }
        }
        
        public static string GIDS_EventSrcTrigSrc {
            get {
                return ResourceManager.GetString("GIDS_EventSrcTrigSrc", resourceCulture);
            }
        }
        
        public static string GIDS_EventSREnable {
            get {
                return ResourceManager.GetString("GIDS_EventSREnable", resourceCulture);
            }
        }
        
        public static string GIDS_EventSRMinInterval {
            get {
                return ResourceManager.GetString("GIDS_EventSRMinInterval", resourceCulture);
            }
        }
        
        public static string GIDS_EventSrPeriod {
            get {
                return ResourceManager.GetString("GIDS_EventSrPeriod", resourceCulture);
            }
        }
        
        public static string GIDS_EventSrPrePeriod {
            get {
                return ResourceManager.GetString("GIDS_EventSrPrePeriod", resourceCulture);
            }
        }
        
        public static string GIDS_EventSRTrigLvl {
            get {
                return ResourceManager.GetString("GIDS_EventSRTrigLvl", resourceCulture);
            }
        }
        
        public static string GIDS_EventSRTrigSrc {
            get {
                return ResourceManager.GetString("GIDS_EventSRTrigSrc", resourceCulture);
            }
        }
        
        public static string GIDS_eventTimeHistory {
            get {
                return ResourceManager.GetString("GIDS_eventTimeHistory", resourceCulture);
            }
        }
        
        public static string GIDS_eventTriggerLevel {
            get {
                return ResourceManager.GetString("GIDS_eventTriggerLevel", resourceCulture);
            }
        }
        
        public static string GIDS_exampleHostsFileEntry {
            get {
                return ResourceManager.GetString("GIDS_exampleHostsFileEntry", resourceCulture);
            }
        }
        
        public static string GIDS_EXC_WHILE_BUILDING_TREEVIEW {
            get {
                return ResourceManager.GetString("GIDS_EXC_WHILE_BUILDING_TREEVIEW", resourceCulture);
            }
        }
        
        public static string GIDS_exceedanceCounts {
            get {
                return ResourceManager.GetString("GIDS_exceedanceCounts", resourceCulture);
            }
        }
        
        public static string GIDS_Exceedances {
            get {
                return ResourceManager.GetString("GIDS_Exceedances", resourceCulture);
            }
        }
        
        public static string GIDS_exceedanceSettings {
            get {
                return ResourceManager.GetString("GIDS_exceedanceSettings", resourceCulture);
            }
        }
        
        public static string GIDS_exceedanceThreshold {
            get {
                return ResourceManager.GetString("GIDS_exceedanceThreshold", resourceCulture);
            }
        }
        
        public static string GIDS_exceptionMessage {
            get {
                return ResourceManager.GetString("GIDS_exceptionMessage", resourceCulture);
            }
        }
        
        public static string GIDS_exchangeRate {
            get {
                return ResourceManager.GetString("GIDS_exchangeRate", resourceCulture);
            }
        }
        
        public static string GIDS_exclude {
            get {
                return ResourceManager.GetString("GIDS_exclude", resourceCulture);
            }
        }
        
        public static string GIDS_excludeTimeHistoryBumpData {
            get {
                return ResourceManager.GetString("GIDS_excludeTimeHistoryBumpData", resourceCulture);
            }
        }
        
        public static string GIDS_EXISTING_DATA_WILL_NOT_BE_MOVED {
            get {
                return ResourceManager.GetString("GIDS_EXISTING_DATA_WILL_NOT_BE_MOVED", resourceCulture);
            }
        }
        
        public static string GIDS_EXIT {
            get {
                return ResourceManager.GetString("GIDS_EXIT", resourceCulture);
            }
        }
        
        public static string GIDS_exitFileMenuItem {
            get {
                return ResourceManager.GetString("GIDS_exitFileMenuItem", resourceCulture);
            }
        }
        
        public static string GIDS_Expected {
            get {
                return ResourceManager.GetString("GIDS_Expected", resourceCulture);
            }
        }
        
        public static string GIDS_exponential {
            get {
                return ResourceManager.GetString("GIDS_exponential", resourceCulture);
            }
        }
        
        public static string GIDS_export {
            get {
                return ResourceManager.GetString("GIDS_export", resourceCulture);
            }
        }
        
        public static string GIDS_export_all {
            get {
                return ResourceManager.GetString("GIDS_export_all", resourceCulture);
            }
        }
        
        public static string GIDS_EXPORT_FILES_AFTER_DOWNLOAD {
            get {
                return ResourceManager.GetString("GIDS_EXPORT_FILES_AFTER_DOWNLOAD", resourceCulture);
            }
        }
        
        public static string GIDS_EXPORT_PROPERTY_FILE {
            get {
                return ResourceManager.GetString("GIDS_EXPORT_PROPERTY_FILE", resourceCulture);
            }
        }
        
        public static string GIDS_ExportAllSettingsToFile {
            get {
                return ResourceManager.GetString("GIDS_ExportAllSettingsToFile", resourceCulture);
            }
        }
        
        public static string GIDS_exportedSpreadsheetFiles {
            get {
                return ResourceManager.GetString("GIDS_exportedSpreadsheetFiles", resourceCulture);
            }
        }
        
        public static string GIDS_exportedXlsxFileSaveLocation {
            get {
                return ResourceManager.GetString("GIDS_exportedXlsxFileSaveLocation", resourceCulture);
            }
        }
        
        public static string GIDS_EXPORTING_MULTIPLE_RECORDS {
            get {
                return ResourceManager.GetString("GIDS_EXPORTING_MULTIPLE_RECORDS", resourceCulture);
            }
        }
        
        public static string GIDS_exportingSpreadsheets {
            get {
                return ResourceManager.GetString("GIDS_exportingSpreadsheets", resourceCulture);
            }
        }
        
        public static string GIDS_exportOnDownload {
            get {
                return ResourceManager.GetString("GIDS_exportOnDownload", resourceCulture);
            }
        }
        
        public static string GIDS_exportPropertyFileFileMenuItem {
            get {
                return ResourceManager.GetString("GIDS_exportPropertyFileFileMenuItem", resourceCulture);
            }
        }
        
        public static string GIDS_exportPropertyFileTooltip {
            get {
                return ResourceManager.GetString("GIDS_exportPropertyFileTooltip", resourceCulture);
            }
        }
        
        public static string GIDS_ExportToJSON_XML {
            get {
                return ResourceManager.GetString("GIDS_ExportToJSON_XML", resourceCulture);
            }
        }
        
        public static string GIDS_exposure {
            get {
                return ResourceManager.GetString("GIDS_exposure", resourceCulture);
            }
        }
        
        public static string GIDS_exposureAction {
            get {
                return ResourceManager.GetString("GIDS_exposureAction", resourceCulture);
            }
        }
        
        public static string GIDS_exposureLimit {
            get {
                return ResourceManager.GetString("GIDS_exposureLimit", resourceCulture);
            }
        }
        
        public static string GIDS_exposurePoints {
            get {
                return ResourceManager.GetString("GIDS_exposurePoints", resourceCulture);
            }
        }
        
        public static string GIDS_exposureReference {
            get {
                return ResourceManager.GetString("GIDS_exposureReference", resourceCulture);
            }
        }
        
        public static string GIDS_external {
            get {
                return ResourceManager.GetString("GIDS_external", resourceCulture);
            }
        }
        
        public static string GIDS_External_V {
            get {
                return ResourceManager.GetString("GIDS_External_V", resourceCulture);
            }
        }
        
        public static string GIDS_EXTERNAL_VOLTAGE {
            get {
                return ResourceManager.GetString("GIDS_EXTERNAL_VOLTAGE", resourceCulture);
            }
        }
        
        public static string GIDS_ExternalFlashInstallCompleted {
            get {
                return ResourceManager.GetString("GIDS_ExternalFlashInstallCompleted", resourceCulture);
            }
        }
        
        public static string GIDS_extPower_abbrev {
            get {
                return ResourceManager.GetString("GIDS_extPower_abbrev", resourceCulture);
            }
        }
        
        public static string GIDS_extracting {
            get {
                return ResourceManager.GetString("GIDS_extracting", resourceCulture);
            }
        }
        
        public static string GIDS_extractPropertyFileFileIssuesMsg {
            get {
                return ResourceManager.GetString("GIDS_extractPropertyFileFileIssuesMsg", resourceCulture);
            }
        }
        
        public static string GIDS_extractPropertyFileFileMenuItem {
            get {
                return ResourceManager.GetString("GIDS_extractPropertyFileFileMenuItem", resourceCulture);
            }
        }
        
        public static string GIDS_extractPropertyFileFileSuccessMsg {
            get {
                return ResourceManager.GetString("GIDS_extractPropertyFileFileSuccessMsg", resourceCulture);
            }
        }
        
        public static string GIDS_extractPropertyFileToolTip {
            get {
                return ResourceManager.GetString("GIDS_extractPropertyFileToolTip", resourceCulture);
            }
        }
        
        public static string GIDS_Failed {
            get {
                return ResourceManager.GetString("GIDS_Failed", resourceCulture);
            }
        }
        
        public static string GIDS_FAILED_ACQUIRE_SG_IMAGE {
            get {
                return ResourceManager.GetString("GIDS_FAILED_ACQUIRE_SG_IMAGE", resourceCulture);
            }
        }
        
        public static string GIDS_FAILED_TO_CONN_TO_CONN_SERV_NOT_RUNNING {
            get {
                return ResourceManager.GetString("GIDS_FAILED_TO_CONN_TO_CONN_SERV_NOT_RUNNING", resourceCulture);
            }
        }
    }
}
#pragma warning restore CS1591
