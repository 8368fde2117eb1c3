namespace BrireTo.SDK.MimeMex.Properties;

public partial class Resources
{
  public static string GIDS_CoordinatorExpectedFirmwareVersionTimeout {
    get {
      return ResourceManager.GetString("GIDS_CoordinatorExpectedFirmwareVersionTimeout", resourceCulture);
    }
  }

  public static string GIDS_CoordinatorFailedToCopyRequiredPayload {
    get {
      return ResourceManager.GetString("GIDS_CoordinatorFailedToCopyRequiredPayload", resourceCulture);
    }
  }

  public static string GIDS_CoordinatorFinalFirmwareVersionVerified {
    get {
      return ResourceManager.GetString("GIDS_CoordinatorFinalFirmwareVersionVerified", resourceCulture);
    }
  }

  public static string GIDS_CoordinatorLeavingMassStorageNotSuccessful {
    get {
      return ResourceManager.GetString("GIDS_CoordinatorLeavingMassStorageNotSuccessful", resourceCulture);
    }
  }

  public static string GIDS_CoordinatorMassStorageEntryFailedRetrying {
    get {
      return ResourceManager.GetString("GIDS_CoordinatorMassStorageEntryFailedRetrying", resourceCulture);
    }
  }

  public static string GIDS_CoordinatorMassStoragePayloadTransferFailedRetrying {
    get {
      return ResourceManager.GetString("GIDS_CoordinatorMassStoragePayloadTransferFailedRetrying", resourceCulture);
    }
  }

  public static string GIDS_CoordinatorMassStorageRetryRecoveryNotSuccessful {
    get {
      return ResourceManager.GetString("GIDS_CoordinatorMassStorageRetryRecoveryNotSuccessful", resourceCulture);
    }
  }

  public static string GIDS_CoordinatorMassStorageTransferFailed {
    get {
      return ResourceManager.GetString("GIDS_CoordinatorMassStorageTransferFailed", resourceCulture);
    }
  }

  public static string GIDS_CoordinatorMeterSnapshotCaptured {
    get {
      return ResourceManager.GetString("GIDS_CoordinatorMeterSnapshotCaptured", resourceCulture);
    }
  }

  public static string GIDS_CoordinatorOptionalPayloadNotCopied {
    get {
      return ResourceManager.GetString("GIDS_CoordinatorOptionalPayloadNotCopied", resourceCulture);
    }
  }

  public static string GIDS_CoordinatorPackageValidated {
    get {
      return ResourceManager.GetString("GIDS_CoordinatorPackageValidated", resourceCulture);
    }
  }

  public static string GIDS_CoordinatorPostDfuProcessingNotExpected {
    get {
      return ResourceManager.GetString("GIDS_CoordinatorPostDfuProcessingNotExpected", resourceCulture);
    }
  }

  public static string GIDS_CoordinatorReadingFinalFirmwareVersionAttempt {
    get {
      return ResourceManager.GetString("GIDS_CoordinatorReadingFinalFirmwareVersionAttempt", resourceCulture);
    }
  }

  public static string GIDS_CoordinatorRecoveringMassStorageBeforeRetry {
    get {
      return ResourceManager.GetString("GIDS_CoordinatorRecoveringMassStorageBeforeRetry", resourceCulture);
    }
  }

  public static string GIDS_CoordinatorRetryingMassStoragePayloadTransfer {
    get {
      return ResourceManager.GetString("GIDS_CoordinatorRetryingMassStoragePayloadTransfer", resourceCulture);
    }
  }

  public static string GIDS_CoordinatorSidePayloadsTransferred {
    get {
      return ResourceManager.GetString("GIDS_CoordinatorSidePayloadsTransferred", resourceCulture);
    }
  }

  public static string GIDS_CoordinatorSidePayloadTransferComplete {
    get {
      return ResourceManager.GetString("GIDS_CoordinatorSidePayloadTransferComplete", resourceCulture);
    }
  }

  public static string GIDS_CoordinatorStepCompleted {
    get {
      return ResourceManager.GetString("GIDS_CoordinatorStepCompleted", resourceCulture);
    }
  }

  public static string GIDS_CoordinatorStepFailed {
    get {
      return ResourceManager.GetString("GIDS_CoordinatorStepFailed", resourceCulture);
    }
  }

  public static string GIDS_CoordinatorStepReportedWarning {
    get {
      return ResourceManager.GetString("GIDS_CoordinatorStepReportedWarning", resourceCulture);
    }
  }

  public static string GIDS_CoordinatorStepWarning {
    get {
      return ResourceManager.GetString("GIDS_CoordinatorStepWarning", resourceCulture);
    }
  }

  public static string GIDS_CoordinatorTransferringDfuPackage {
    get {
      return ResourceManager.GetString("GIDS_CoordinatorTransferringDfuPackage", resourceCulture);
    }
  }

  public static string GIDS_CoordinatorWaitingForMeterReconnect {
    get {
      return ResourceManager.GetString("GIDS_CoordinatorWaitingForMeterReconnect", resourceCulture);
    }
  }

  public static string GIDS_copyToClipboard {
    get {
      return ResourceManager.GetString("GIDS_copyToClipboard", resourceCulture);
    }
  }

  public static string GIDS_correctedDba {
    get {
      return ResourceManager.GetString("GIDS_correctedDba", resourceCulture);
    }
  }

  public static string GIDS_corrupTimeHistoryDetected {
    get {
      return ResourceManager.GetString("GIDS_corrupTimeHistoryDetected", resourceCulture);
    }
  }

  public static string GIDS_COULD_NOT_BE_VERIFIED_PROCEED {
    get {
      return ResourceManager.GetString("GIDS_COULD_NOT_BE_VERIFIED_PROCEED", resourceCulture);
    }
  }

  public static string GIDS_COULD_NOT_FIND_FOLDER {
    get {
      return ResourceManager.GetString("GIDS_COULD_NOT_FIND_FOLDER", resourceCulture);
    }
  }

  public static string GIDS_COULD_NOT_GET_HLD_SAMPLERATE {
    get {
      return ResourceManager.GetString("GIDS_COULD_NOT_GET_HLD_SAMPLERATE", resourceCulture);
    }
  }

  public static string GIDS_COULD_NOT_PARSE {
    get {
      return ResourceManager.GetString("GIDS_COULD_NOT_PARSE", resourceCulture);
    }
  }

  public static string GIDS_COULD_NOT_PARSE_UPDATE_G4 {
    get {
      return ResourceManager.GetString("GIDS_COULD_NOT_PARSE_UPDATE_G4", resourceCulture);
    }
  }

  public static string GIDS_couldntFindMeter {
    get {
      return ResourceManager.GetString("GIDS_couldntFindMeter", resourceCulture);
    }
  }

  public static string GIDS_couldntFindSortHeaderRow {
    get {
      return ResourceManager.GetString("GIDS_couldntFindSortHeaderRow", resourceCulture);
    }
  }

  public static string GIDS_count {
    get {
      return ResourceManager.GetString("GIDS_count", resourceCulture);
    }
  }

  public static string GIDS_countStop {
    get {
      return ResourceManager.GetString("GIDS_countStop", resourceCulture);
    }
  }

  public static string GIDS_createCsvExportFolders {
    get {
      return ResourceManager.GetString("GIDS_createCsvExportFolders", resourceCulture);
    }
  }

  public static string GIDS_createProjectByClicking {
    get {
      return ResourceManager.GetString("GIDS_createProjectByClicking", resourceCulture);
    }
  }

  public static string GIDS_CrestFactor {
    get {
      return ResourceManager.GetString("GIDS_CrestFactor", resourceCulture);
    }
  }

  public static string GIDS_criterionDuration {
    get {
      return ResourceManager.GetString("GIDS_criterionDuration", resourceCulture);
    }
  }

  public static string GIDS_criterionLevel {
    get {
      return ResourceManager.GetString("GIDS_criterionLevel", resourceCulture);
    }
  }

  public static string GIDS_criterionTime {
    get {
      return ResourceManager.GetString("GIDS_criterionTime", resourceCulture);
    }
  }

  public static string GIDS_Critical {
    get {
      return ResourceManager.GetString("GIDS_Critical", resourceCulture);
    }
  }

  public static string GIDS_criticalBand {
    get {
      return ResourceManager.GetString("GIDS_criticalBand", resourceCulture);
    }
  }

  public static string GIDS_csvExportFileMenuItem {
    get {
      return ResourceManager.GetString("GIDS_csvExportFileMenuItem", resourceCulture);
    }
  }

  public static string GIDS_csvExportFileMenuItemToolTip {
    get {
      return ResourceManager.GetString("GIDS_csvExportFileMenuItemToolTip", resourceCulture);
    }
  }

  public static string GIDS_CTRL_CLICK_SELECT_FILES {
    get {
      return ResourceManager.GetString("GIDS_CTRL_CLICK_SELECT_FILES", resourceCulture);
    }
  }

  public static string GIDS_current {
    get {
      return ResourceManager.GetString("GIDS_current", resourceCulture);
    }
  }

  public static string GIDS_currentUser {
    get {
      return ResourceManager.GetString("GIDS_currentUser", resourceCulture);
    }
  }

  public static string GIDS_daily {
    get {
      return ResourceManager.GetString("GIDS_daily", resourceCulture);
    }
  }

  public static string GIDS_DailySyncTime {
    get {
      return ResourceManager.GetString("GIDS_DailySyncTime", resourceCulture);
    }
  }

  public static string GIDS_DailySyncTimeToolTip {
    get {
      return ResourceManager.GetString("GIDS_DailySyncTimeToolTip", resourceCulture);
    }
  }

  public static string GIDS_dailyTimer {
    get {
      return ResourceManager.GetString("GIDS_dailyTimer", resourceCulture);
    }
  }

  public static string GIDS_dailyTimerMerge {
    get {
      return ResourceManager.GetString("GIDS_dailyTimerMerge", resourceCulture);
    }
  }

  public static string GIDS_DARK_COLOR_SCHEME {
    get {
      return ResourceManager.GetString("GIDS_DARK_COLOR_SCHEME", resourceCulture);
    }
  }

  public static string GIDS_DARK_COLORTHEME_TOOLTIP {
    get {
      return ResourceManager.GetString("GIDS_DARK_COLORTHEME_TOOLTIP", resourceCulture);
    }
  }

  public static string GIDS_DATA_WILL_BE_ENCRYPTED_USING_SELF_SIGNED {
    get {
      return ResourceManager.GetString("GIDS_DATA_WILL_BE_ENCRYPTED_USING_SELF_SIGNED", resourceCulture);
    }
  }

  public static string GIDS_dataBelowMayBeSorted {
    get {
      return ResourceManager.GetString("GIDS_dataBelowMayBeSorted", resourceCulture);
    }
  }

  public static string GIDS_DataEnd {
    get {
      return ResourceManager.GetString("GIDS_DataEnd", resourceCulture);
    }
  }

  public static string GIDS_DataExportAllMsg {
    get {
      return ResourceManager.GetString("GIDS_DataExportAllMsg", resourceCulture);
    }
  }

  public static string GIDS_DataExportComplete {
    get {
      return ResourceManager.GetString("GIDS_DataExportComplete", resourceCulture);
    }
  }

  public static string GIDS_DataExportIssue {
    get {
      return ResourceManager.GetString("GIDS_DataExportIssue", resourceCulture);
    }
  }

  public static string GIDS_DataExportIssueMsg {
    get {
      return ResourceManager.GetString("GIDS_DataExportIssueMsg", resourceCulture);
    }
  }

  public static string GIDS_DataExportViewFile {
    get {
      return ResourceManager.GetString("GIDS_DataExportViewFile", resourceCulture);
    }
  }

  public static string GIDS_DataLoss {
    get {
      return ResourceManager.GetString("GIDS_DataLoss", resourceCulture);
    }
  }

  public static string GIDS_dataManager {
    get {
      return ResourceManager.GetString("GIDS_dataManager", resourceCulture);
    }
  }

  public static string GIDS_dataOmitted {
    get {
      return ResourceManager.GetString("GIDS_dataOmitted", resourceCulture);
    }
  }

  public static string GIDS_DataStart {
    get {
      return ResourceManager.GetString("GIDS_DataStart", resourceCulture);
    }
  }

  public static string GIDS_date {
    get {
      return ResourceManager.GetString("GIDS_date", resourceCulture);
    }
  }

  public static string GIDS_dateFormat {
    get {
      return ResourceManager.GetString("GIDS_dateFormat", resourceCulture);
    }
  }

  public static string GIDS_dateTime {
    get {
      return ResourceManager.GetString("GIDS_dateTime", resourceCulture);
    }
  }

  public static string GIDS_dateTimeFormatString {
    get {
      return ResourceManager.GetString("GIDS_dateTimeFormatString", resourceCulture);
    }
  }

  public static string GIDS_Day {
    get {
      return ResourceManager.GetString("GIDS_Day", resourceCulture);
    }
  }

  public static string GIDS_DAYS {
    get {
      return ResourceManager.GetString("GIDS_DAYS", resourceCulture);
    }
  }

  public static string GIDS_DayTime {
    get {
      return ResourceManager.GetString("GIDS_DayTime", resourceCulture);
    }
  }

  public static string GIDS_dBReference {
    get {
      return ResourceManager.GetString("GIDS_dBReference", resourceCulture);
    }
  }

  public static string GIDS_DebuggingOptions {
    get {
      return ResourceManager.GetString("GIDS_DebuggingOptions", resourceCulture);
    }
  }

  public static string GIDS_DebugHigh {
    get {
      return ResourceManager.GetString("GIDS_DebugHigh", resourceCulture);
    }
  }

  public static string GIDS_DebugLow {
    get {
      return ResourceManager.GetString("GIDS_DebugLow", resourceCulture);
    }
  }

  public static string GIDS_DebugMedium {
    get {
      return ResourceManager.GetString("GIDS_DebugMedium", resourceCulture);
    }
  }

  public static string GIDS_decay {
    get {
      return ResourceManager.GetString("GIDS_decay", resourceCulture);
    }
  }

  public static string GIDS_decayCount {
    get {
      return ResourceManager.GetString("GIDS_decayCount", resourceCulture);
    }
  }

  public static string GIDS_decayNum {
    get {
      return ResourceManager.GetString("GIDS_decayNum", resourceCulture);
    }
  }

  public static string GIDS_decays {
    get {
      return ResourceManager.GetString("GIDS_decays", resourceCulture);
    }
  }

  public static string GIDS_decaysPerPosition {
    get {
      return ResourceManager.GetString("GIDS_decaysPerPosition", resourceCulture);
    }
  }

  public static string GIDS_decaysUsedInEnsemble {
    get {
      return ResourceManager.GetString("GIDS_decaysUsedInEnsemble", resourceCulture);
    }
  }

  public static string GIDS_decimal {
    get {
      return ResourceManager.GetString("GIDS_decimal", resourceCulture);
    }
  }

  public static string GIDS_decimalCharacter {
    get {
      return ResourceManager.GetString("GIDS_decimalCharacter", resourceCulture);
    }
  }

  public static string GIDS_decimalPoint {
    get {
      return ResourceManager.GetString("GIDS_decimalPoint", resourceCulture);
    }
  }

  public static string GIDS_DecimalSeparator {
    get {
      return ResourceManager.GetString("GIDS_DecimalSeparator", resourceCulture);
    }
  }

  public static string GIDS_decrypting {
    get {
      return ResourceManager.GetString("GIDS_decrypting", resourceCulture);
    }
  }

  public static string GIDS_Default {
    get {
      return ResourceManager.GetString("GIDS_Default", resourceCulture);
    }
  }

  public static string GIDS_defaultAudioFileName {
    get {
      return ResourceManager.GetString("GIDS_defaultAudioFileName", resourceCulture);
    }
  }

  public static string GIDS_defaultExportOutputPath {
    get {
      return ResourceManager.GetString("GIDS_defaultExportOutputPath", resourceCulture);
    }
  }

  public static string GIDS_defaultInputPathLdbinFiles {
    get {
      return ResourceManager.GetString("GIDS_defaultInputPathLdbinFiles", resourceCulture);
    }
  }

  public static string GIDS_defaultLdbinFileName {
    get {
      return ResourceManager.GetString("GIDS_defaultLdbinFileName", resourceCulture);
    }
  }

  public static string GIDS_defaultLdbinFileNameTooltip {
    get {
      return ResourceManager.GetString("GIDS_defaultLdbinFileNameTooltip", resourceCulture);
    }
  }

  public static string GIDS_DefaultLoggingLevel {
    get {
      return ResourceManager.GetString("GIDS_DefaultLoggingLevel", resourceCulture);
    }
  }

  public static string GIDS_defaultSrExportFileNameTooltip {
    get {
      return ResourceManager.GetString("GIDS_defaultSrExportFileNameTooltip", resourceCulture);
    }
  }

  public static string GIDS_degrees {
    get {
      return ResourceManager.GetString("GIDS_degrees", resourceCulture);
    }
  }

  public static string GIDS_delete {
    get {
      return ResourceManager.GetString("GIDS_delete", resourceCulture);
    }
  }

  public static string GIDS_DELETE_ALL {
    get {
      return ResourceManager.GetString("GIDS_DELETE_ALL", resourceCulture);
    }
  }

  public static string GIDS_Delete_All_Files {
    get {
      return ResourceManager.GetString("GIDS_Delete_All_Files", resourceCulture);
    }
  }

  public static string GIDS_DELETE_FILES {
    get {
      return ResourceManager.GetString("GIDS_DELETE_FILES", resourceCulture);
    }
  }

  public static string GIDS_DELETE_SUCCESSFULLY_DOWNLOADED_FILES {
    get {
      return ResourceManager.GetString("GIDS_DELETE_SUCCESSFULLY_DOWNLOADED_FILES", resourceCulture);
    }
  }

  public static string GIDS_deleteFilesFolders {
    get {
      return ResourceManager.GetString("GIDS_deleteFilesFolders", resourceCulture);
    }
  }

  public static string GIDS_deprecationNotice {
    get {
      return ResourceManager.GetString("GIDS_deprecationNotice", resourceCulture);
    }
  }

  public static string GIDS_description {
    get {
      return ResourceManager.GetString("GIDS_description", resourceCulture);
    }
  }

  public static string GIDS_DESELECT_ALL {
    get {
      return ResourceManager.GetString("GIDS_DESELECT_ALL", resourceCulture);
    }
  }

  public static string GIDS_DetailsUsedToCalculateGrade {
    get {
      return ResourceManager.GetString("GIDS_DetailsUsedToCalculateGrade", resourceCulture);
    }
  }

  public static string GIDS_detected {
    get {
      return ResourceManager.GetString("GIDS_detected", resourceCulture);
    }
  }

  public static string GIDS_DetectedLDWifi {
    get {
      return ResourceManager.GetString("GIDS_DetectedLDWifi", resourceCulture);
    }
  }

  public static string GIDS_detector {
    get {
      return ResourceManager.GetString("GIDS_detector", resourceCulture);
    }
  }

  public static string GIDS_DEV_SPEC_EXC {
    get {
      return ResourceManager.GetString("GIDS_DEV_SPEC_EXC", resourceCulture);
    }
  }

  public static string GIDS_deviation {
    get {
      return ResourceManager.GetString("GIDS_deviation", resourceCulture);
    }
  }

  public static string GIDS_DeviationCalLvl {
    get {
      return ResourceManager.GetString("GIDS_DeviationCalLvl", resourceCulture);
    }
  }

  public static string GIDS_DeviceDescription {
    get {
      return ResourceManager.GetString("GIDS_DeviceDescription", resourceCulture);
    }
  }

  public static string GIDS_deviceInfo {
    get {
      return ResourceManager.GetString("GIDS_deviceInfo", resourceCulture);
    }
  }

  public static string GIDS_DeviceName {
    get {
      return ResourceManager.GetString("GIDS_DeviceName", resourceCulture);
    }
  }

  public static string GIDS_dewPointMax {
    get {
      return ResourceManager.GetString("GIDS_dewPointMax", resourceCulture);
    }
  }

  public static string GIDS_dewPointMin {
    get {
      return ResourceManager.GetString("GIDS_dewPointMin", resourceCulture);
    }
  }

  public static string GIDS_DfuFirmwareUpdateFailed {
    get {
      return ResourceManager.GetString("GIDS_DfuFirmwareUpdateFailed", resourceCulture);
    }
  }

  public static string GIDS_DfuTransferDidNotCompleteWithinMinutes {
    get {
      return ResourceManager.GetString("GIDS_DfuTransferDidNotCompleteWithinMinutes", resourceCulture);
    }
  }

  public static string GIDS_DfuTransferLastProgressWas {
    get {
      return ResourceManager.GetString("GIDS_DfuTransferLastProgressWas", resourceCulture);
    }
  }

  public static string GIDS_DfuTransferNoProgressReported {
    get {
      return ResourceManager.GetString("GIDS_DfuTransferNoProgressReported", resourceCulture);
    }
  }

  public static string GIDS_DfuTransferStalled {
    get {
      return ResourceManager.GetString("GIDS_DfuTransferStalled", resourceCulture);
    }
  }

  public static string GIDS_DISABLE_CONN_SERVICE_TITLE {
    get {
      return ResourceManager.GetString("GIDS_DISABLE_CONN_SERVICE_TITLE", resourceCulture);
    }
  }

  public static string GIDS_DISABLE_CONN_SERVICE_WARNING {
    get {
      return ResourceManager.GetString("GIDS_DISABLE_CONN_SERVICE_WARNING", resourceCulture);
    }
  }

  public static string GIDS_DisableAutoDownload {
    get {
      return ResourceManager.GetString("GIDS_DisableAutoDownload", resourceCulture);
    }
  }

  public static string GIDS_disabled {
    get {
      return ResourceManager.GetString("GIDS_disabled", resourceCulture);
    }
  }

  public static string GIDS_disableNF30Option {
    get {
      return ResourceManager.GetString("GIDS_disableNF30Option", resourceCulture);
    }
  }

  public static string GIDS_DISCONNECT {
    get {
      return ResourceManager.GetString("GIDS_DISCONNECT", resourceCulture);
    }
  }

  public static string GIDS_DISCONNECT_FROM {
    get {
      return ResourceManager.GetString("GIDS_DISCONNECT_FROM", resourceCulture);
    }
  }

  public static string GIDS_discoverMeters {
    get {
      return ResourceManager.GetString("GIDS_discoverMeters", resourceCulture);
    }
  }

  public static string GIDS_discoverMetersTooltip {
    get {
      return ResourceManager.GetString("GIDS_discoverMetersTooltip", resourceCulture);
    }
  }

  public static string GIDS_DISPLAY_LIMIT_LINE {
    get {
      return ResourceManager.GetString("GIDS_DISPLAY_LIMIT_LINE", resourceCulture);
    }
  }

  public static string GIDS_DISPLAY_RECORDS {
    get {
      return ResourceManager.GetString("GIDS_DISPLAY_RECORDS", resourceCulture);
    }
  }

  public static string GIDS_DISPLAYED_METRIC_BLURB {
    get {
      return ResourceManager.GetString("GIDS_DISPLAYED_METRIC_BLURB", resourceCulture);
    }
  }

  public static string GIDS_DISPLAYED_METRIC_DOSE {
    get {
      return ResourceManager.GetString("GIDS_DISPLAYED_METRIC_DOSE", resourceCulture);
    }
  }

  public static string GIDS_DISPLAYED_METRIC_FFT {
    get {
      return ResourceManager.GetString("GIDS_DISPLAYED_METRIC_FFT", resourceCulture);
    }
  }

  public static string GIDS_DISPLAYED_METRIC_HA {
    get {
      return ResourceManager.GetString("GIDS_DISPLAYED_METRIC_HA", resourceCulture);
    }
  }

  public static string GIDS_DISPLAYED_METRIC_RA {
    get {
      return ResourceManager.GetString("GIDS_DISPLAYED_METRIC_RA", resourceCulture);
    }
  }

  public static string GIDS_DISPLAYED_METRIC_SLM {
    get {
      return ResourceManager.GetString("GIDS_DISPLAYED_METRIC_SLM", resourceCulture);
    }
  }

  public static string GIDS_DISPLAYED_METRIC_VIB {
    get {
      return ResourceManager.GetString("GIDS_DISPLAYED_METRIC_VIB", resourceCulture);
    }
  }

  public static string GIDS_DISPLAYED_METRIC_WB {
    get {
      return ResourceManager.GetString("GIDS_DISPLAYED_METRIC_WB", resourceCulture);
    }
  }

  public static string GIDS_DISPLAYED_METRIC_X21 {
    get {
      return ResourceManager.GetString("GIDS_DISPLAYED_METRIC_X21", resourceCulture);
    }
  }

  public static string GIDS_displayedMetric {
    get {
      return ResourceManager.GetString("GIDS_displayedMetric", resourceCulture);
    }
  }

  public static string GIDS_DL_PROGRESS_ALL_FILES {
    get {
      return ResourceManager.GetString("GIDS_DL_PROGRESS_ALL_FILES", resourceCulture);
    }
  }

  public static string GIDS_DocumentMissing {
    get {
      return ResourceManager.GetString("GIDS_DocumentMissing", resourceCulture);
    }
  }

  public static string GIDS_DocumentMissingTitle {
    get {
      return ResourceManager.GetString("GIDS_DocumentMissingTitle", resourceCulture);
    }
  }

  public static string GIDS_DocumentsOnly {
    get {
      return ResourceManager.GetString("GIDS_DocumentsOnly", resourceCulture);
    }
  }

  public static string GIDS_DONT_HAVE_PERMISSIONS {
    get {
      return ResourceManager.GetString("GIDS_DONT_HAVE_PERMISSIONS", resourceCulture);
    }
  }

  public static string GIDS_dontShowAgain {
    get {
      return ResourceManager.GetString("GIDS_dontShowAgain", resourceCulture);
    }
  }

  public static string GIDS_dose {
    get {
      return ResourceManager.GetString("GIDS_dose", resourceCulture);
    }
  }

  public static string GIDS_Dose1ConfigSelect {
    get {
      return ResourceManager.GetString("GIDS_Dose1ConfigSelect", resourceCulture);
    }
  }

  public static string GIDS_Dose1CritLevel {
    get {
      return ResourceManager.GetString("GIDS_Dose1CritLevel", resourceCulture);
    }
  }

  public static string GIDS_Dose1CritTime {
    get {
      return ResourceManager.GetString("GIDS_Dose1CritTime", resourceCulture);
    }
  }

  public static string GIDS_Dose1Enable {
    get {
      return ResourceManager.GetString("GIDS_Dose1Enable", resourceCulture);
    }
  }

  public static string GIDS_Dose1ExchRate {
    get {
      return ResourceManager.GetString("GIDS_Dose1ExchRate", resourceCulture);
    }
  }

  public static string GIDS_Dose1FreqWeight {
    get {
      return ResourceManager.GetString("GIDS_Dose1FreqWeight", resourceCulture);
    }
  }

  public static string GIDS_Dose1Mode {
    get {
      return ResourceManager.GetString("GIDS_Dose1Mode", resourceCulture);
    }
  }

  public static string GIDS_Dose1PeakWeight {
    get {
      return ResourceManager.GetString("GIDS_Dose1PeakWeight", resourceCulture);
    }
  }

  public static string GIDS_Dose1ShiftTime {
    get {
      return ResourceManager.GetString("GIDS_Dose1ShiftTime", resourceCulture);
    }
  }

  public static string GIDS_Dose1ThreshEnable {
    get {
      return ResourceManager.GetString("GIDS_Dose1ThreshEnable", resourceCulture);
    }
  }

  public static string GIDS_Dose1ThreshLevel {
    get {
      return ResourceManager.GetString("GIDS_Dose1ThreshLevel", resourceCulture);
    }
  }

  public static string GIDS_Dose1TimeWeight {
    get {
      return ResourceManager.GetString("GIDS_Dose1TimeWeight", resourceCulture);
    }
  }

  public static string GIDS_Dose1Title {
    get {
      return ResourceManager.GetString("GIDS_Dose1Title", resourceCulture);
    }
  }

  public static string GIDS_Dose2ConfigSelect {
    get {
      return ResourceManager.GetString("GIDS_Dose2ConfigSelect", resourceCulture);
    }
  }

  public static string GIDS_Dose2CritLevel {
    get {
      return ResourceManager.GetString("GIDS_Dose2CritLevel", resourceCulture);
    }
  }

  public static string GIDS_Dose2CritTime {
    get {
      return ResourceManager.GetString("GIDS_Dose2CritTime", resourceCulture);
    }
  }

  public static string GIDS_Dose2Enable {
    get {
      return ResourceManager.GetString("GIDS_Dose2Enable", resourceCulture);
    }
  }

  public static string GIDS_Dose2ExchRate {
    get {
      return ResourceManager.GetString("GIDS_Dose2ExchRate", resourceCulture);
    }
  }

  public static string GIDS_Dose2FreqWeight {
    get {
      return ResourceManager.GetString("GIDS_Dose2FreqWeight", resourceCulture);
    }
  }

  public static string GIDS_Dose2Mode {
    get {
      return ResourceManager.GetString("GIDS_Dose2Mode", resourceCulture);
    }
  }

  public static string GIDS_Dose2PeakWeight {
    get {
      return ResourceManager.GetString("GIDS_Dose2PeakWeight", resourceCulture);
    }
  }

  public static string GIDS_Dose2ShiftTime {
    get {
      return ResourceManager.GetString("GIDS_Dose2ShiftTime", resourceCulture);
    }
  }

  public static string GIDS_Dose2ThreshEnable {
    get {
      return ResourceManager.GetString("GIDS_Dose2ThreshEnable", resourceCulture);
    }
  }

  public static string GIDS_Dose2ThreshLevel {
    get {
      return ResourceManager.GetString("GIDS_Dose2ThreshLevel", resourceCulture);
    }
  }

  public static string GIDS_Dose2TimeWeight {
    get {
      return ResourceManager.GetString("GIDS_Dose2TimeWeight", resourceCulture);
    }
  }

  public static string GIDS_Dose2Title {
    get {
      return ResourceManager.GetString("GIDS_Dose2Title", resourceCulture);
    }
  }

  public static string GIDS_Dose3ConfigSelect {
    get {
      return ResourceManager.GetString("GIDS_Dose3ConfigSelect", resourceCulture);
    }
  }

  public static string GIDS_Dose3CritLevel {
    get {
      return ResourceManager.GetString("GIDS_Dose3CritLevel", resourceCulture);
    }
  }

  public static string GIDS_Dose3CritTime {
    get {
      return ResourceManager.GetString("GIDS_Dose3CritTime", resourceCulture);
    }
  }

  public static string GIDS_Dose3Enable {
    get {
      return ResourceManager.GetString("GIDS_Dose3Enable", resourceCulture);
    }
  }

  public static string GIDS_Dose3ExchRate {
    get {
      return ResourceManager.GetString("GIDS_Dose3ExchRate", resourceCulture);
    }
  }

  public static string GIDS_Dose3FreqWeight {
    get {
      return ResourceManager.GetString("GIDS_Dose3FreqWeight", resourceCulture);
    }
  }

  public static string GIDS_Dose3Mode {
    get {
      return ResourceManager.GetString("GIDS_Dose3Mode", resourceCulture);
    }
  }

  public static string GIDS_Dose3PeakWeight {
    get {
      return ResourceManager.GetString("GIDS_Dose3PeakWeight", resourceCulture);
    }
  }

  public static string GIDS_Dose3ShiftTime {
    get {
      return ResourceManager.GetString("GIDS_Dose3ShiftTime", resourceCulture);
    }
  }

  public static string GIDS_Dose3ThreshEnable {
    get {
      return ResourceManager.GetString("GIDS_Dose3ThreshEnable", resourceCulture);
    }
  }

  public static string GIDS_Dose3ThreshLevel {
    get {
      return ResourceManager.GetString("GIDS_Dose3ThreshLevel", resourceCulture);
    }
  }

  public static string GIDS_Dose3TimeWeight {
    get {
      return ResourceManager.GetString("GIDS_Dose3TimeWeight", resourceCulture);
    }
  }
}
