namespace BrireTo.SDK.MimeMex.Properties {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public partial class Resources {
        
        public static string GIDS_can_not_connect1 {
            get {
                return ResourceManager.GetString("GIDS_can_not_connect1", resourceCulture);
            }
        }
        
        public static string GIDS_can_not_connect2 {
            get {
                return ResourceManager.GetString("GIDS_can_not_connect2", resourceCulture);
            }
        }
        
        public static string GIDS_can_not_connect3 {
            get {
                return ResourceManager.GetString("GIDS_can_not_connect3", resourceCulture);
            }
        }
        
        public static string GIDS_changingPasswordToFactoryDefault {
            get {
                return ResourceManager.GetString("GIDS_changingPasswordToFactoryDefault", resourceCulture);
            }
        }
        
        public static string GIDS_fwFileFailedToUnzip {
            get {
                return ResourceManager.GetString("GIDS_fwFileFailedToUnzip", resourceCulture);
            }
        }
        
        public static string GIDS_FwUpdateNoAvailableOnAgencyApproved {
            get {
                return ResourceManager.GetString("GIDS_FwUpdateNoAvailableOnAgencyApproved", resourceCulture);
            }
        }
        
        public static string GIDS_gain {
            get {
                return ResourceManager.GetString("GIDS_gain", resourceCulture);
            }
        }
        
        public static string GIDS_GainEnable {
            get {
                return ResourceManager.GetString("GIDS_GainEnable", resourceCulture);
            }
        }
        
        public static string GIDS_generalInformation {
            get {
                return ResourceManager.GetString("GIDS_generalInformation", resourceCulture);
            }
        }
        
        public static string GIDS_generatedOverallData {
            get {
                return ResourceManager.GetString("GIDS_generatedOverallData", resourceCulture);
            }
        }
        
        public static string GIDS_gpsNotSynchronized {
            get {
                return ResourceManager.GetString("GIDS_gpsNotSynchronized", resourceCulture);
            }
        }
        
        public static string GIDS_gpuUpdateReason {
            get {
                return ResourceManager.GetString("GIDS_gpuUpdateReason", resourceCulture);
            }
        }
        
        public static string GIDS_GraphWarningTakingTooLong {
            get {
                return ResourceManager.GetString("GIDS_GraphWarningTakingTooLong", resourceCulture);
            }
        }
        
        public static string GIDS_guest {
            get {
                return ResourceManager.GetString("GIDS_guest", resourceCulture);
            }
        }
        
        public static string GIDS_gustDir {
            get {
                return ResourceManager.GetString("GIDS_gustDir", resourceCulture);
            }
        }
        
        public static string GIDS_gustDir_abbrev {
            get {
                return ResourceManager.GetString("GIDS_gustDir_abbrev", resourceCulture);
            }
        }
        
        public static string GIDS_gustSpeed {
            get {
                return ResourceManager.GetString("GIDS_gustSpeed", resourceCulture);
            }
        }
        
        public static string GIDS_gustSpeed_abbrev {
            get {
                return ResourceManager.GetString("GIDS_gustSpeed_abbrev", resourceCulture);
            }
        }
        
        public static string GIDS_hailAccumulation {
            get {
                return ResourceManager.GetString("GIDS_hailAccumulation", resourceCulture);
            }
        }
        
        public static string GIDS_hailDuration {
            get {
                return ResourceManager.GetString("GIDS_hailDuration", resourceCulture);
            }
        }
        
        public static string GIDS_hailMaxIntensity {
            get {
                return ResourceManager.GetString("GIDS_hailMaxIntensity", resourceCulture);
            }
        }
        
        public static string GIDS_hailMaxRate {
            get {
                return ResourceManager.GetString("GIDS_hailMaxRate", resourceCulture);
            }
        }
        
        public static string GIDS_hardwareNotApproved {
            get {
                return ResourceManager.GetString("GIDS_hardwareNotApproved", resourceCulture);
            }
        }
        
        public static string GIDS_hardwareVersion {
            get {
                return ResourceManager.GetString("GIDS_hardwareVersion", resourceCulture);
            }
        }
        
        public static string GIDS_harmonicDistortion {
            get {
                return ResourceManager.GetString("GIDS_harmonicDistortion", resourceCulture);
            }
        }
        
        public static string GIDS_HDR_DELETE_FILES {
            get {
                return ResourceManager.GetString("GIDS_HDR_DELETE_FILES", resourceCulture);
            }
        }
        
        public static string GIDS_HDR_EXISTING_FILES_NOT_MOVED {
            get {
                return ResourceManager.GetString("GIDS_HDR_EXISTING_FILES_NOT_MOVED", resourceCulture);
            }
        }
        
        public static string GIDS_headerTextTooltip {
            get {
                return ResourceManager.GetString("GIDS_headerTextTooltip", resourceCulture);
            }
        }
        
        public static string GIDS_helpPanel {
            get {
                return ResourceManager.GetString("GIDS_helpPanel", resourceCulture);
            }
        }
        
        public static string GIDS_HIDDEN {
            get {
                return ResourceManager.GetString("GIDS_HIDDEN", resourceCulture);
            }
        }
        
        public static string GIDS_high {
            get {
                return ResourceManager.GetString("GIDS_high", resourceCulture);
            }
        }
        
        public static string GIDS_HOURS {
            get {
                return ResourceManager.GetString("GIDS_HOURS", resourceCulture);
            }
        }
        
        public static string GIDS_hvm200MeasurementInterrupted {
            get {
                return ResourceManager.GetString("GIDS_hvm200MeasurementInterrupted", resourceCulture);
            }
        }
        
        public static string GIDS_HVM_ERROR_TRANSLATING_FILE {
            get {
                return ResourceManager.GetString("GIDS_HVM_ERROR_TRANSLATING_FILE", resourceCulture);
            }
        }
        
        public static string GIDS_HVM_UPGRADE_PRE_467 {
            get {
                return ResourceManager.GetString("GIDS_HVM_UPGRADE_PRE_467", resourceCulture);
            }
        }
        
        public static string GIDS_HvmFileBadUnitConversions {
            get {
                return ResourceManager.GetString("GIDS_HvmFileBadUnitConversions", resourceCulture);
            }
        }
        
        public static string GIDS_HvmFileBadUnitConversionsTitle {
            get {
                return ResourceManager.GetString("GIDS_HvmFileBadUnitConversionsTitle", resourceCulture);
            }
        }
        
        public static string GIDS_HvmFileNotParsable {
            get {
                return ResourceManager.GetString("GIDS_HvmFileNotParsable", resourceCulture);
            }
        }
        
        public static string GIDS_HvmFileNotParsableButFixable {
            get {
                return ResourceManager.GetString("GIDS_HvmFileNotParsableButFixable", resourceCulture);
            }
        }
        
        public static string GIDS_HvmFileNotParsableTitle {
            get {
                return ResourceManager.GetString("GIDS_HvmFileNotParsableTitle", resourceCulture);
            }
        }
        
        public static string GIDS_HvmFileSaveBackupTitle {
            get {
                return ResourceManager.GetString("GIDS_HvmFileSaveBackupTitle", resourceCulture);
            }
        }
        
        public static string GIDS_hvmProgrammerNotFound {
            get {
                return ResourceManager.GetString("GIDS_hvmProgrammerNotFound", resourceCulture);
            }
        }
        
        public static string GIDS_IMPORT_FILE_FAILED {
            get {
                return ResourceManager.GetString("GIDS_IMPORT_FILE_FAILED", resourceCulture);
            }
        }
        
        public static string GIDS_IMPORT_PROPERTY_FILE {
            get {
                return ResourceManager.GetString("GIDS_IMPORT_PROPERTY_FILE", resourceCulture);
            }
        }
        
        public static string GIDS_impulse {
            get {
                return ResourceManager.GetString("GIDS_impulse", resourceCulture);
            }
        }
        
        public static string GIDS_IncompatibleFirmwareFile {
            get {
                return ResourceManager.GetString("GIDS_IncompatibleFirmwareFile", resourceCulture);
            }
        }
        
        public static string GIDS_Incomplete {
            get {
                return ResourceManager.GetString("GIDS_Incomplete", resourceCulture);
            }
        }
        
        public static string GIDS_INCORRECT_PASSWORD_ERR {
            get {
                return ResourceManager.GetString("GIDS_INCORRECT_PASSWORD_ERR", resourceCulture);
            }
        }
        
        public static string GIDS_INFO {
            get {
                return ResourceManager.GetString("GIDS_INFO", resourceCulture);
            }
        }
        
        public static string GIDS_info {
            get {
                return ResourceManager.GetString("GIDS_info", resourceCulture);
            }
        }
        
        public static string GIDS_install377B02Microphone {
            get {
                return ResourceManager.GetString("GIDS_install377B02Microphone", resourceCulture);
            }
        }
        
        public static string GIDS_installApprovedPreamp {
            get {
                return ResourceManager.GetString("GIDS_installApprovedPreamp", resourceCulture);
            }
        }
        
        public static string GIDS_installedOptions {
            get {
                return ResourceManager.GetString("GIDS_installedOptions", resourceCulture);
            }
        }
        
        public static string GIDS_InstallingFirmware {
            get {
                return ResourceManager.GetString("GIDS_InstallingFirmware", resourceCulture);
            }
        }
        
        public static string GIDS_installPtbCertifiedFirmware {
            get {
                return ResourceManager.GetString("GIDS_installPtbCertifiedFirmware", resourceCulture);
            }
        }
        
        public static string GIDS_instrumentDateAndTime {
            get {
                return ResourceManager.GetString("GIDS_instrumentDateAndTime", resourceCulture);
            }
        }
        
        public static string GIDS_instrumentIdentification {
            get {
                return ResourceManager.GetString("GIDS_instrumentIdentification", resourceCulture);
            }
        }
        
        public static string GIDS_insuffRegressionData {
            get {
                return ResourceManager.GetString("GIDS_insuffRegressionData", resourceCulture);
            }
        }
        
        public static string GIDS_integrationMethod {
            get {
                return ResourceManager.GetString("GIDS_integrationMethod", resourceCulture);
            }
        }
        
        public static string GIDS_internal {
            get {
                return ResourceManager.GetString("GIDS_internal", resourceCulture);
            }
        }
        
        public static string GIDS_internalTemperature {
            get {
                return ResourceManager.GetString("GIDS_internalTemperature", resourceCulture);
            }
        }
        
        public static string GIDS_InterruptedMethod {
            get {
                return ResourceManager.GetString("GIDS_InterruptedMethod", resourceCulture);
            }
        }
        
        public static string GIDS_intEtUpdateYesNo {
            get {
                return ResourceManager.GetString("GIDS_intEtUpdateYesNo", resourceCulture);
            }
        }
        
        public static string GIDS_inTheFolder {
            get {
                return ResourceManager.GetString("GIDS_inTheFolder", resourceCulture);
            }
        }
        
        public static string GIDS_intTemp_abbrev {
            get {
                return ResourceManager.GetString("GIDS_intTemp_abbrev", resourceCulture);
            }
        }
        
        public static string GIDS_invalid {
            get {
                return ResourceManager.GetString("GIDS_invalid", resourceCulture);
            }
        }
        
        public static string GIDS_INVALID_FILENAME {
            get {
                return ResourceManager.GetString("GIDS_INVALID_FILENAME", resourceCulture);
            }
        }
        
        public static string GIDS_INVALID_NUMBER {
            get {
                return ResourceManager.GetString("GIDS_INVALID_NUMBER", resourceCulture);
            }
        }
        
        public static string GIDS_INVALID_PATH {
            get {
                return ResourceManager.GetString("GIDS_INVALID_PATH", resourceCulture);
            }
        }
        
        public static string GIDS_INVALID_PROPERTY_FILENAME {
            get {
                return ResourceManager.GetString("GIDS_INVALID_PROPERTY_FILENAME", resourceCulture);
            }
        }
        
        public static string GIDS_INVALID_STRING_IN_SETTINGS {
            get {
                return ResourceManager.GetString("GIDS_INVALID_STRING_IN_SETTINGS", resourceCulture);
            }
        }
        
        public static string GIDS_invalidCharactersHdr {
            get {
                return ResourceManager.GetString("GIDS_invalidCharactersHdr", resourceCulture);
            }
        }
        
        public static string GIDS_invalidEntry {
            get {
                return ResourceManager.GetString("GIDS_invalidEntry", resourceCulture);
            }
        }
        
        public static string GIDS_invalidFirmwareDowngrade {
            get {
                return ResourceManager.GetString("GIDS_invalidFirmwareDowngrade", resourceCulture);
            }
        }
        
        public static string GIDS_InvlaidFirmwareForSD2Flash {
            get {
                return ResourceManager.GetString("GIDS_InvlaidFirmwareForSD2Flash", resourceCulture);
            }
        }
        
        public static string GIDS_isReadOnlySelectNewLocation {
            get {
                return ResourceManager.GetString("GIDS_isReadOnlySelectNewLocation", resourceCulture);
            }
        }
        
        public static string GIDS_Issues {
            get {
                return ResourceManager.GetString("GIDS_Issues", resourceCulture);
            }
        }
        
        public static string GIDS_issuesInFile {
            get {
                return ResourceManager.GetString("GIDS_issuesInFile", resourceCulture);
            }
        }
        
        public static string GIDS_JOB_DESCRIPTION {
            get {
                return ResourceManager.GetString("GIDS_JOB_DESCRIPTION", resourceCulture);
            }
        }
        
        public static string GIDS_keepMeter {
            get {
                return ResourceManager.GetString("GIDS_keepMeter", resourceCulture);
            }
        }
        
        public static string GIDS_kFactors {
            get {
                return ResourceManager.GetString("GIDS_kFactors", resourceCulture);
            }
        }
        
        public static string GIDS_Language {
            get {
                return ResourceManager.GetString("GIDS_Language", resourceCulture);
            }
        }
        
        public static string GIDS_last {
            get {
                return ResourceManager.GetString("GIDS_last", resourceCulture);
            }
        }
        
        public static string GIDS_lastCalibration {
            get {
                return ResourceManager.GetString("GIDS_lastCalibration", resourceCulture);
            }
        }
        
        public static string GIDS_latitude {
            get {
                return ResourceManager.GetString("GIDS_latitude", resourceCulture);
            }
        }
        
        public static string GIDS_ldbinFileHadParseError {
            get {
                return ResourceManager.GetString("GIDS_ldbinFileHadParseError", resourceCulture);
            }
        }
        
        public static string GIDS_ldbinFileLegendDay {
            get {
                return ResourceManager.GetString("GIDS_ldbinFileLegendDay", resourceCulture);
            }
        }
        
        public static string GIDS_ldbinFileLegendFileName {
            get {
                return ResourceManager.GetString("GIDS_ldbinFileLegendFileName", resourceCulture);
            }
        }
        
        public static string GIDS_ldbinFileLegendHours {
            get {
                return ResourceManager.GetString("GIDS_ldbinFileLegendHours", resourceCulture);
            }
        }
        
        public static string GIDS_LOCKED {
            get {
                return ResourceManager.GetString("GIDS_LOCKED", resourceCulture);
            }
        }
        
        public static string GIDS_M_PREP_FOR_REBOOT {
            get {
                return ResourceManager.GetString("GIDS_M_PREP_FOR_REBOOT", resourceCulture);
            }
        }
        
        public static string GIDS_M_RECONNECT_METER {
            get {
                return ResourceManager.GetString("GIDS_M_RECONNECT_METER", resourceCulture);
            }
        }
        
        public static string GIDS_M_WRITING_PACKETS {
            get {
                return ResourceManager.GetString("GIDS_M_WRITING_PACKETS", resourceCulture);
            }
        }
        
        public static string GIDS_meterIsLocked {
            get {
                return ResourceManager.GetString("GIDS_meterIsLocked", resourceCulture);
            }
        }
        
        public static string GIDS_MustSelectFileBeforeUpdate {
            get {
                return ResourceManager.GetString("GIDS_MustSelectFileBeforeUpdate", resourceCulture);
            }
        }
        
        public static string GIDS_noSuppliedCredentials {
            get {
                return ResourceManager.GetString("GIDS_noSuppliedCredentials", resourceCulture);
            }
        }
        
        public static string GIDS_okay {
            get {
                return ResourceManager.GetString("GIDS_okay", resourceCulture);
            }
        }
        
        public static string GIDS_pleaseRestart {
            get {
                return ResourceManager.GetString("GIDS_pleaseRestart", resourceCulture);
            }
        }
        
        public static string GIDS_pleaseWait {
            get {
                return ResourceManager.GetString("GIDS_pleaseWait", resourceCulture);
            }
        }
        
        public static string GIDS_unbundlingPleaseChangePassword {
            get {
                return ResourceManager.GetString("GIDS_unbundlingPleaseChangePassword", resourceCulture);
            }
        }
        
        public static string GIDS_UpdateSuccess {
            get {
                return ResourceManager.GetString("GIDS_UpdateSuccess", resourceCulture);
            }
        }
    }
}
