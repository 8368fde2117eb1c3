namespace BrireTo.SDK.MimeMex.Properties {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public partial class Resources {
        
        public static string GIDS_ldbinFileLegendInstMode {
            get {
                return ResourceManager.GetString("GIDS_ldbinFileLegendInstMode", resourceCulture);
            }
        }
        
        public static string GIDS_ldbinFileLegendInstModeToolTip {
            get {
                return ResourceManager.GetString("GIDS_ldbinFileLegendInstModeToolTip", resourceCulture);
            }
        }
        
        public static string GIDS_ldbinFileLegendIpAddress {
            get {
                return ResourceManager.GetString("GIDS_ldbinFileLegendIpAddress", resourceCulture);
            }
        }
        
        public static string GIDS_ldbinFileLegendIpAddressToolTip {
            get {
                return ResourceManager.GetString("GIDS_ldbinFileLegendIpAddressToolTip", resourceCulture);
            }
        }
        
        public static string GIDS_ldbinFileLegendMinutes {
            get {
                return ResourceManager.GetString("GIDS_ldbinFileLegendMinutes", resourceCulture);
            }
        }
        
        public static string GIDS_ldbinFileLegendMonth {
            get {
                return ResourceManager.GetString("GIDS_ldbinFileLegendMonth", resourceCulture);
            }
        }
        
        public static string GIDS_ldbinFileLegendSeconds {
            get {
                return ResourceManager.GetString("GIDS_ldbinFileLegendSeconds", resourceCulture);
            }
        }
        
        public static string GIDS_ldbinFileLegendSerialNumber {
            get {
                return ResourceManager.GetString("GIDS_ldbinFileLegendSerialNumber", resourceCulture);
            }
        }
        
        public static string GIDS_ldbinFileLegendSerialNumberToolTip {
            get {
                return ResourceManager.GetString("GIDS_ldbinFileLegendSerialNumberToolTip", resourceCulture);
            }
        }
        
        public static string GIDS_ldbinFileLegendYear {
            get {
                return ResourceManager.GetString("GIDS_ldbinFileLegendYear", resourceCulture);
            }
        }
        
        public static string GIDS_ldbinFileName {
            get {
                return ResourceManager.GetString("GIDS_ldbinFileName", resourceCulture);
            }
        }
        
        public static string GIDS_ldbinFileWasTruncated {
            get {
                return ResourceManager.GetString("GIDS_ldbinFileWasTruncated", resourceCulture);
            }
        }
        
        public static string GIDS_LEAVE_TAB_AND_STOP_AUDIO_STREAMING {
            get {
                return ResourceManager.GetString("GIDS_LEAVE_TAB_AND_STOP_AUDIO_STREAMING", resourceCulture);
            }
        }
        
        public static string GIDS_ledStatusLightEnable {
            get {
                return ResourceManager.GetString("GIDS_ledStatusLightEnable", resourceCulture);
            }
        }
        
        public static string GIDS_level {
            get {
                return ResourceManager.GetString("GIDS_level", resourceCulture);
            }
        }
        
        public static string GIDS_level_dB {
            get {
                return ResourceManager.GetString("GIDS_level_dB", resourceCulture);
            }
        }
        
        public static string GIDS_licenseException {
            get {
                return ResourceManager.GetString("GIDS_licenseException", resourceCulture);
            }
        }
        
        public static string GIDS_licenseManager {
            get {
                return ResourceManager.GetString("GIDS_licenseManager", resourceCulture);
            }
        }
        
        public static string GIDS_LIGHT_COLOR_SCHEME {
            get {
                return ResourceManager.GetString("GIDS_LIGHT_COLOR_SCHEME", resourceCulture);
            }
        }
        
        public static string GIDS_LIGHT_COLORTHEME_TOOLTIP {
            get {
                return ResourceManager.GetString("GIDS_LIGHT_COLORTHEME_TOOLTIP", resourceCulture);
            }
        }
        
        public static string GIDS_linear {
            get {
                return ResourceManager.GetString("GIDS_linear", resourceCulture);
            }
        }
        
        public static string GIDS_lines {
            get {
                return ResourceManager.GetString("GIDS_lines", resourceCulture);
            }
        }
        
        public static string GIDS_linesFreqSpanInvalid {
            get {
                return ResourceManager.GetString("GIDS_linesFreqSpanInvalid", resourceCulture);
            }
        }
        
        public static string GIDS_listOfTabs {
            get {
                return ResourceManager.GetString("GIDS_listOfTabs", resourceCulture);
            }
        }
        
        public static string GIDS_live {
            get {
                return ResourceManager.GetString("GIDS_live", resourceCulture);
            }
        }
        
        public static string GIDS_Live_View {
            get {
                return ResourceManager.GetString("GIDS_Live_View", resourceCulture);
            }
        }
        
        public static string GIDS_LnEnable {
            get {
                return ResourceManager.GetString("GIDS_LnEnable", resourceCulture);
            }
        }
        
        public static string GIDS_LnFreqWeight {
            get {
                return ResourceManager.GetString("GIDS_LnFreqWeight", resourceCulture);
            }
        }
        
        public static string GIDS_LnPerc1 {
            get {
                return ResourceManager.GetString("GIDS_LnPerc1", resourceCulture);
            }
        }
        
        public static string GIDS_LnPerc2 {
            get {
                return ResourceManager.GetString("GIDS_LnPerc2", resourceCulture);
            }
        }
        
        public static string GIDS_LnPerc3 {
            get {
                return ResourceManager.GetString("GIDS_LnPerc3", resourceCulture);
            }
        }
        
        public static string GIDS_LnPerc4 {
            get {
                return ResourceManager.GetString("GIDS_LnPerc4", resourceCulture);
            }
        }
        
        public static string GIDS_LnPerc5 {
            get {
                return ResourceManager.GetString("GIDS_LnPerc5", resourceCulture);
            }
        }
        
        public static string GIDS_LnPerc6 {
            get {
                return ResourceManager.GetString("GIDS_LnPerc6", resourceCulture);
            }
        }
        
        public static string GIDS_LnPercentiles {
            get {
                return ResourceManager.GetString("GIDS_LnPercentiles", resourceCulture);
            }
        }
        
        public static string GIDS_LnSettings {
            get {
                return ResourceManager.GetString("GIDS_LnSettings", resourceCulture);
            }
        }
        
        public static string GIDS_LnTimeWeight {
            get {
                return ResourceManager.GetString("GIDS_LnTimeWeight", resourceCulture);
            }
        }
        
        public static string GIDS_LOADING_SPREADSHEET {
            get {
                return ResourceManager.GetString("GIDS_LOADING_SPREADSHEET", resourceCulture);
            }
        }
        
        public static string GIDS_local {
            get {
                return ResourceManager.GetString("GIDS_local", resourceCulture);
            }
        }
        
        public static string GIDS_LocalCommunication {
            get {
                return ResourceManager.GetString("GIDS_LocalCommunication", resourceCulture);
            }
        }
        
        public static string GIDS_LOCATION {
            get {
                return ResourceManager.GetString("GIDS_LOCATION", resourceCulture);
            }
        }
        
        public static string GIDS_LocationDisabled {
            get {
                return ResourceManager.GetString("GIDS_LocationDisabled", resourceCulture);
            }
        }
        
        public static string GIDS_locationLdbinAudioRecords {
            get {
                return ResourceManager.GetString("GIDS_locationLdbinAudioRecords", resourceCulture);
            }
        }
        
        public static string GIDS_locationOutputAudioRecords {
            get {
                return ResourceManager.GetString("GIDS_locationOutputAudioRecords", resourceCulture);
            }
        }
        
        public static string GIDS_LocationRequiredBLE {
            get {
                return ResourceManager.GetString("GIDS_LocationRequiredBLE", resourceCulture);
            }
        }
        
        public static string GIDS_LOCK_MODE {
            get {
                return ResourceManager.GetString("GIDS_LOCK_MODE", resourceCulture);
            }
        }
        
        public static string GIDS_LOCK_SETTINGS_FAILED_TO_WRITE {
            get {
                return ResourceManager.GetString("GIDS_LOCK_SETTINGS_FAILED_TO_WRITE", resourceCulture);
            }
        }
        
        public static string GIDS_LOCK_UNLOCK_METER {
            get {
                return ResourceManager.GetString("GIDS_LOCK_UNLOCK_METER", resourceCulture);
            }
        }
        
        public static string GIDS_LOCKED_AUTO {
            get {
                return ResourceManager.GetString("GIDS_LOCKED_AUTO", resourceCulture);
            }
        }
        
        public static string GIDS_LOCKED_FULLY {
            get {
                return ResourceManager.GetString("GIDS_LOCKED_FULLY", resourceCulture);
            }
        }
        
        public static string GIDS_LOCKED_MANUAL {
            get {
                return ResourceManager.GetString("GIDS_LOCKED_MANUAL", resourceCulture);
            }
        }
        
        public static string GIDS_LOCKED_UNLOCKED {
            get {
                return ResourceManager.GetString("GIDS_LOCKED_UNLOCKED", resourceCulture);
            }
        }
        
        public static string GIDS_lockMode {
            get {
                return ResourceManager.GetString("GIDS_lockMode", resourceCulture);
            }
        }
        
        public static string GIDS_lockUnlockMeter {
            get {
                return ResourceManager.GetString("GIDS_lockUnlockMeter", resourceCulture);
            }
        }
        
        public static string GIDS_log {
            get {
                return ResourceManager.GetString("GIDS_log", resourceCulture);
            }
        }
        
        public static string GIDS_LogChannels {
            get {
                return ResourceManager.GetString("GIDS_LogChannels", resourceCulture);
            }
        }
        
        public static string GIDS_Logging {
            get {
                return ResourceManager.GetString("GIDS_Logging", resourceCulture);
            }
        }
        
        public static string GIDS_LoggingRetentionMonths {
            get {
                return ResourceManager.GetString("GIDS_LoggingRetentionMonths", resourceCulture);
            }
        }
        
        public static string GIDS_logIn {
            get {
                return ResourceManager.GetString("GIDS_logIn", resourceCulture);
            }
        }
        
        public static string GIDS_loginSuccessful {
            get {
                return ResourceManager.GetString("GIDS_loginSuccessful", resourceCulture);
            }
        }
        
        public static string GIDS_longitude {
            get {
                return ResourceManager.GetString("GIDS_longitude", resourceCulture);
            }
        }
        
        public static string GIDS_LOST_CONNECTION {
            get {
                return ResourceManager.GetString("GIDS_LOST_CONNECTION", resourceCulture);
            }
        }
        
        public static string GIDS_low {
            get {
                return ResourceManager.GetString("GIDS_low", resourceCulture);
            }
        }
        
        public static string GIDS_LxT_OPTIONS {
            get {
                return ResourceManager.GetString("GIDS_LxT_OPTIONS", resourceCulture);
            }
        }
        
        public static string GIDS_LXT_SE_OPTIONS {
            get {
                return ResourceManager.GetString("GIDS_LXT_SE_OPTIONS", resourceCulture);
            }
        }
        
        public static string GIDS_LXTUIOPEN {
            get {
                return ResourceManager.GetString("GIDS_LXTUIOPEN", resourceCulture);
            }
        }
        
        public static string GIDS_magnitude {
            get {
                return ResourceManager.GetString("GIDS_magnitude", resourceCulture);
            }
        }
        
        public static string GIDS_maintenance {
            get {
                return ResourceManager.GetString("GIDS_maintenance", resourceCulture);
            }
        }
        
        public static string GIDS_makeSureG4CanConnectToMeter {
            get {
                return ResourceManager.GetString("GIDS_makeSureG4CanConnectToMeter", resourceCulture);
            }
        }
        
        public static string GIDS_mammalsCumulative {
            get {
                return ResourceManager.GetString("GIDS_mammalsCumulative", resourceCulture);
            }
        }
        
        public static string GIDS_Manual {
            get {
                return ResourceManager.GetString("GIDS_Manual", resourceCulture);
            }
        }
        
        public static string GIDS_ManualsAndSupportHelpMenuItem {
            get {
                return ResourceManager.GetString("GIDS_ManualsAndSupportHelpMenuItem", resourceCulture);
            }
        }
        
        public static string GIDS_manualsHelpMenuItem {
            get {
                return ResourceManager.GetString("GIDS_manualsHelpMenuItem", resourceCulture);
            }
        }
        
        public static string GIDS_manualStop {
            get {
                return ResourceManager.GetString("GIDS_manualStop", resourceCulture);
            }
        }
        
        public static string GIDS_manufacturer {
            get {
                return ResourceManager.GetString("GIDS_manufacturer", resourceCulture);
            }
        }
        
        public static string GIDS_marineMammalProtection {
            get {
                return ResourceManager.GetString("GIDS_marineMammalProtection", resourceCulture);
            }
        }
        
        public static string GIDS_Marinemammals {
            get {
                return ResourceManager.GetString("GIDS_Marinemammals", resourceCulture);
            }
        }
        
        public static string GIDS_marineMammalsFeatureTooltip {
            get {
                return ResourceManager.GetString("GIDS_marineMammalsFeatureTooltip", resourceCulture);
            }
        }
        
        public static string GIDS_marineMammalsFirmwareTooOld {
            get {
                return ResourceManager.GetString("GIDS_marineMammalsFirmwareTooOld", resourceCulture);
            }
        }
        
        public static string GIDS_marineMammalsInvalidFile {
            get {
                return ResourceManager.GetString("GIDS_marineMammalsInvalidFile", resourceCulture);
            }
        }
        
        public static string GIDS_marineMammalsMustEnableSaveMeasSound {
            get {
                return ResourceManager.GetString("GIDS_marineMammalsMustEnableSaveMeasSound", resourceCulture);
            }
        }
        
        public static string GIDS_marineMammalsMustHaveELA {
            get {
                return ResourceManager.GetString("GIDS_marineMammalsMustHaveELA", resourceCulture);
            }
        }
        
        public static string GIDS_marineMammalsMustHaveELAOption {
            get {
                return ResourceManager.GetString("GIDS_marineMammalsMustHaveELAOption", resourceCulture);
            }
        }
        
        public static string GIDS_marineMammalsNotAvailable {
            get {
                return ResourceManager.GetString("GIDS_marineMammalsNotAvailable", resourceCulture);
            }
        }
        
        public static string GIDS_marineMammalsSetSnapshotTime {
            get {
                return ResourceManager.GetString("GIDS_marineMammalsSetSnapshotTime", resourceCulture);
            }
        }
        
        public static string GIDS_marineMammalsSettings {
            get {
                return ResourceManager.GetString("GIDS_marineMammalsSettings", resourceCulture);
            }
        }
        
        public static string GIDS_marker {
            get {
                return ResourceManager.GetString("GIDS_marker", resourceCulture);
            }
        }
        
        public static string GIDS_markers {
            get {
                return ResourceManager.GetString("GIDS_markers", resourceCulture);
            }
        }
        
        public static string GIDS_max {
            get {
                return ResourceManager.GetString("GIDS_max", resourceCulture);
            }
        }
        
        public static string GIDS_maxFullSpectra {
            get {
                return ResourceManager.GetString("GIDS_maxFullSpectra", resourceCulture);
            }
        }
        
        public static string GIDS_maxHumidity {
            get {
                return ResourceManager.GetString("GIDS_maxHumidity", resourceCulture);
            }
        }

        public static string GIDS_maximize {
            get {
                return ResourceManager.GetString("GIDS_maximize", resourceCulture);
            }
        }
        
        public static string GIDS_MAXIMIZE_METERMANAGER {
            get {
                return ResourceManager.GetString("GIDS_MAXIMIZE_METERMANAGER", resourceCulture);
            }
        }
        
        public static string GIDS_MAXIMIZE_SCREENGRABBER {
            get {
                return ResourceManager.GetString("GIDS_MAXIMIZE_SCREENGRABBER", resourceCulture);
            }
        }
        
        public static string GIDS_maximum {
            get {
                return ResourceManager.GetString("GIDS_maximum", resourceCulture);
            }
        }
        
        public static string GIDS_maxOnly {
            get {
                return ResourceManager.GetString("GIDS_maxOnly", resourceCulture);
            }
        }
        
        public static string GIDS_maxTemp {
            get {
                return ResourceManager.GetString("GIDS_maxTemp", resourceCulture);
            }
        }
        
        public static string GIDS_maxThirdSpectra {
            get {
                return ResourceManager.GetString("GIDS_maxThirdSpectra", resourceCulture);
            }
        }
        
        public static string GIDS_maxValue {
            get {
                return ResourceManager.GetString("GIDS_maxValue", resourceCulture);
            }
        }
        
        public static string GIDS_MAY_WAIT_FOR_OTHER_SPREADSHEETS {
            get {
                return ResourceManager.GetString("GIDS_MAY_WAIT_FOR_OTHER_SPREADSHEETS", resourceCulture);
            }
        }
        
        public static string GIDS_mayDropMetersOnProject {
            get {
                return ResourceManager.GetString("GIDS_mayDropMetersOnProject", resourceCulture);
            }
        }
        
        public static string GIDS_mean {
            get {
                return ResourceManager.GetString("GIDS_mean", resourceCulture);
            }
        }
        
        public static string GIDS_MeasHistEnable {
            get {
                return ResourceManager.GetString("GIDS_MeasHistEnable", resourceCulture);
            }
        }
        
        public static string GIDS_MeasHistInterval {
            get {
                return ResourceManager.GetString("GIDS_MeasHistInterval", resourceCulture);
            }
        }
        
        public static string GIDS_measPropsFailedToTransfer {
            get {
                return ResourceManager.GetString("GIDS_measPropsFailedToTransfer", resourceCulture);
            }
        }
        
        public static string GIDS_Measured {
            get {
                return ResourceManager.GetString("GIDS_Measured", resourceCulture);
            }
        }
        
        public static string GIDS_MeasuredOba {
            get {
                return ResourceManager.GetString("GIDS_MeasuredOba", resourceCulture);
            }
        }
        
        public static string GIDS_measurement {
            get {
                return ResourceManager.GetString("GIDS_measurement", resourceCulture);
            }
        }
        
        public static string GIDS_MEASUREMENT_COUNTER {
            get {
                return ResourceManager.GetString("GIDS_MEASUREMENT_COUNTER", resourceCulture);
            }
        }
        
        public static string GIDS_MEASUREMENT_RANGE {
            get {
                return ResourceManager.GetString("GIDS_MEASUREMENT_RANGE", resourceCulture);
            }
        }
        
        public static string GIDS_measurement_short {
            get {
                return ResourceManager.GetString("GIDS_measurement_short", resourceCulture);
            }
        }
        
        public static string GIDS_measurementData {
            get {
                return ResourceManager.GetString("GIDS_measurementData", resourceCulture);
            }
        }
        
        public static string GIDS_measurementDataFiles {
            get {
                return ResourceManager.GetString("GIDS_measurementDataFiles", resourceCulture);
            }
        }
        
        public static string GIDS_measurementDescription {
            get {
                return ResourceManager.GetString("GIDS_measurementDescription", resourceCulture);
            }
        }
        
        public static string GIDS_measurementHistory {
            get {
                return ResourceManager.GetString("GIDS_measurementHistory", resourceCulture);
            }
        }
        
        public static string GIDS_measurementInterrupted {
            get {
                return ResourceManager.GetString("GIDS_measurementInterrupted", resourceCulture);
            }
        }
        
        public static string GIDS_measurementNotes {
            get {
                return ResourceManager.GetString("GIDS_measurementNotes", resourceCulture);
            }
        }
        
        public static string GIDS_measurementProperties {
            get {
                return ResourceManager.GetString("GIDS_measurementProperties", resourceCulture);
            }
        }
        
        public static string GIDS_measurementSettings {
            get {
                return ResourceManager.GetString("GIDS_measurementSettings", resourceCulture);
            }
        }
        
        public static string GIDS_measurementsMayBeMissing {
            get {
                return ResourceManager.GetString("GIDS_measurementsMayBeMissing", resourceCulture);
            }
        }
        
        public static string GIDS_median {
            get {
                return ResourceManager.GetString("GIDS_median", resourceCulture);
            }
        }
        
        public static string GIDS_Memory {
            get {
                return ResourceManager.GetString("GIDS_Memory", resourceCulture);
            }
        }
        
        public static string GIDS_MemoryDisconnect {
            get {
                return ResourceManager.GetString("GIDS_MemoryDisconnect", resourceCulture);
            }
        }
        
        public static string GIDS_mergedRecordsIntoNewRecords {
            get {
                return ResourceManager.GetString("GIDS_mergedRecordsIntoNewRecords", resourceCulture);
            }
        }
        
        public static string GIDS_MergeFiles {
            get {
                return ResourceManager.GetString("GIDS_MergeFiles", resourceCulture);
            }
        }
        
        public static string GIDS_mergeResult {
            get {
                return ResourceManager.GetString("GIDS_mergeResult", resourceCulture);
            }
        }
        
        public static string GIDS_MESSAGE {
            get {
                return ResourceManager.GetString("GIDS_MESSAGE", resourceCulture);
            }
        }
        
        public static string GIDS_meter {
            get {
                return ResourceManager.GetString("GIDS_meter", resourceCulture);
            }
        }
        
        public static string GIDS_METER_ALREADY_CONNECTED {
            get {
                return ResourceManager.GetString("GIDS_METER_ALREADY_CONNECTED", resourceCulture);
            }
        }
        
        public static string GIDS_METER_AUTHORIZATION_FAILURE {
            get {
                return ResourceManager.GetString("GIDS_METER_AUTHORIZATION_FAILURE", resourceCulture);
            }
        }
        
        public static string GIDS_METER_AUTHORIZATION_SUCCESS {
            get {
                return ResourceManager.GetString("GIDS_METER_AUTHORIZATION_SUCCESS", resourceCulture);
            }
        }
        
        public static string GIDS_METER_DATA_STORED_IN_FOLDER {
            get {
                return ResourceManager.GetString("GIDS_METER_DATA_STORED_IN_FOLDER", resourceCulture);
            }
        }
        
        public static string GIDS_METER_ENTRY_CONFLICT_DETECTED {
            get {
                return ResourceManager.GetString("GIDS_METER_ENTRY_CONFLICT_DETECTED", resourceCulture);
            }
        }
        
        public static string GIDS_METER_FW_UPDATE_FAILED {
            get {
                return ResourceManager.GetString("GIDS_METER_FW_UPDATE_FAILED", resourceCulture);
            }
        }
        
        public static string GIDS_METER_NAME {
            get {
                return ResourceManager.GetString("GIDS_METER_NAME", resourceCulture);
            }
        }
        
        public static string GIDS_METER_STUCK_IN_BOOT {
            get {
                return ResourceManager.GetString("GIDS_METER_STUCK_IN_BOOT", resourceCulture);
            }
        }
        
        public static string GIDS_MeterAlreadyInDfuCouldNotRecover {
            get {
                return ResourceManager.GetString("GIDS_MeterAlreadyInDfuCouldNotRecover", resourceCulture);
            }
        }
        
        public static string GIDS_MeterBusy {
            get {
                return ResourceManager.GetString("GIDS_MeterBusy", resourceCulture);
            }
        }
        
        public static string GIDS_MeterComm {
            get {
                return ResourceManager.GetString("GIDS_MeterComm", resourceCulture);
            }
        }
        
        public static string GIDS_meterConnectedCantUpgrade {
            get {
                return ResourceManager.GetString("GIDS_meterConnectedCantUpgrade", resourceCulture);
            }
        }
        
        public static string GIDS_meterFwMustBeAtLeast450 {
            get {
                return ResourceManager.GetString("GIDS_meterFwMustBeAtLeast450", resourceCulture);
            }
        }
        
        public static string GIDS_meterGeneralInformation {
            get {
                return ResourceManager.GetString("GIDS_meterGeneralInformation", resourceCulture);
            }
        }
        
        public static string GIDS_meterInRecoveryMode {
            get {
                return ResourceManager.GetString("GIDS_meterInRecoveryMode", resourceCulture);
            }
        }
        
        public static string GIDS_meterLocation {
            get {
                return ResourceManager.GetString("GIDS_meterLocation", resourceCulture);
            }
        }
        
        public static string GIDS_meterManager {
            get {
                return ResourceManager.GetString("GIDS_meterManager", resourceCulture);
            }
        }
        
        public static string GIDS_MeterMode {
            get {
                return ResourceManager.GetString("GIDS_MeterMode", resourceCulture);
            }
        }
        
        public static string GIDS_MeterNameNotFound {
            get {
                return ResourceManager.GetString("GIDS_MeterNameNotFound", resourceCulture);
            }
        }
        
        public static string GIDS_MeterNotAuthenticated {
            get {
                return ResourceManager.GetString("GIDS_MeterNotAuthenticated", resourceCulture);
            }
        }
        
        public static string GIDS_MeterNotCalibrated {
            get {
                return ResourceManager.GetString("GIDS_MeterNotCalibrated", resourceCulture);
            }
        }
        
        public static string GIDS_meterOptionsUpdated {
            get {
                return ResourceManager.GetString("GIDS_meterOptionsUpdated", resourceCulture);
            }
        }
        
        public static string GIDS_MeterRebootedDuringPostDfuProcessing {
            get {
                return ResourceManager.GetString("GIDS_MeterRebootedDuringPostDfuProcessing", resourceCulture);
            }
        }
        
        public static string GIDS_MeterRebootingAfterBleUpdate {
            get {
                return ResourceManager.GetString("GIDS_MeterRebootingAfterBleUpdate", resourceCulture);
            }
        }
        
        public static string GIDS_meterRebootingToAccessPointMode {
            get {
                return ResourceManager.GetString("GIDS_meterRebootingToAccessPointMode", resourceCulture);
            }
        }
        
        public static string GIDS_meters {
            get {
                return ResourceManager.GetString("GIDS_meters", resourceCulture);
            }
        }
        
        public static string GIDS_MeterScreenBlank {
            get {
                return ResourceManager.GetString("GIDS_MeterScreenBlank", resourceCulture);
            }
        }
        
        public static string GIDS_meterSensitivity {
            get {
                return ResourceManager.GetString("GIDS_meterSensitivity", resourceCulture);
            }
        }
        
        public static string GIDS_metersSelectedWillHaveSettingsPushed {
            get {
                return ResourceManager.GetString("GIDS_metersSelectedWillHaveSettingsPushed", resourceCulture);
            }
        }
        
        public static string GIDS_MeterStateInvalidForCommand {
            get {
                return ResourceManager.GetString("GIDS_MeterStateInvalidForCommand", resourceCulture);
            }
        }
        
        public static string GIDS_meterStatusListExpanderTooltip {
            get {
                return ResourceManager.GetString("GIDS_meterStatusListExpanderTooltip", resourceCulture);
            }
        }
        
        public static string GIDS_meterUpdate {
            get {
                return ResourceManager.GetString("GIDS_meterUpdate", resourceCulture);
            }
        }
        
        public static string GIDS_meterWillRebootShortly {
            get {
                return ResourceManager.GetString("GIDS_meterWillRebootShortly", resourceCulture);
            }
        }
        
        public static string GIDS_meterWillRebootTwice {
            get {
                return ResourceManager.GetString("GIDS_meterWillRebootTwice", resourceCulture);
            }
        }
        
        public static string GIDS_Method {
            get {
                return ResourceManager.GetString("GIDS_Method", resourceCulture);
            }
        }
        
        public static string GIDS_metrics {
            get {
                return ResourceManager.GetString("GIDS_metrics", resourceCulture);
            }
        }
        
        public static string GIDS_metricsForHighlightedTone {
            get {
                return ResourceManager.GetString("GIDS_metricsForHighlightedTone", resourceCulture);
            }
        }
        
        public static string GIDS_mhSpectralLn {
            get {
                return ResourceManager.GetString("GIDS_mhSpectralLn", resourceCulture);
            }
        }
        
        public static string GIDS_micModel {
            get {
                return ResourceManager.GetString("GIDS_micModel", resourceCulture);
            }
        }
        
        public static string GIDS_micNoiseLevel {
            get {
                return ResourceManager.GetString("GIDS_micNoiseLevel", resourceCulture);
            }
        }
        
        public static string GIDS_MicPositions {
            get {
                return ResourceManager.GetString("GIDS_MicPositions", resourceCulture);
            }
        }
        
        public static string GIDS_microphone {
            get {
                return ResourceManager.GetString("GIDS_microphone", resourceCulture);
            }
        }
        
        public static string GIDS_microphoneCorrection {
            get {
                return ResourceManager.GetString("GIDS_microphoneCorrection", resourceCulture);
            }
        }
        
        public static string GIDS_microphonePreamplifier {
            get {
                return ResourceManager.GetString("GIDS_microphonePreamplifier", resourceCulture);
            }
        }
        
        public static string GIDS_micSerial {
            get {
                return ResourceManager.GetString("GIDS_micSerial", resourceCulture);
            }
        }
        
        public static string GIDS_micSerialNumber {
            get {
                return ResourceManager.GetString("GIDS_micSerialNumber", resourceCulture);
            }
        }
        
        public static string GIDS_min {
            get {
                return ResourceManager.GetString("GIDS_min", resourceCulture);
            }
        }
        
        public static string GIDS_minAndMax {
            get {
                return ResourceManager.GetString("GIDS_minAndMax", resourceCulture);
            }
        }
        
        public static string GIDS_minFullSpectra {
            get {
                return ResourceManager.GetString("GIDS_minFullSpectra", resourceCulture);
            }
        }
        
        public static string GIDS_minHumidity {
            get {
                return ResourceManager.GetString("GIDS_minHumidity", resourceCulture);
            }
        }
        
        public static string GIDS_minimum {
            get {
                return ResourceManager.GetString("GIDS_minimum", resourceCulture);
            }
        }
        
        public static string GIDS_minMaxInTimeHistory {
            get {
                return ResourceManager.GetString("GIDS_minMaxInTimeHistory", resourceCulture);
            }
        }
        
        public static string GIDS_minMaxScaleValues {
            get {
                return ResourceManager.GetString("GIDS_minMaxScaleValues", resourceCulture);
            }
        }
        
        public static string GIDS_minOnly {
            get {
                return ResourceManager.GetString("GIDS_minOnly", resourceCulture);
            }
        }
        
        public static string GIDS_minTemp {
            get {
                return ResourceManager.GetString("GIDS_minTemp", resourceCulture);
            }
        }
        
        public static string GIDS_minThirdSpectra {
            get {
                return ResourceManager.GetString("GIDS_minThirdSpectra", resourceCulture);
            }
        }
        
        public static string GIDS_minute {
            get {
                return ResourceManager.GetString("GIDS_minute", resourceCulture);
            }
        }
        
        public static string GIDS_MINUTES {
            get {
                return ResourceManager.GetString("GIDS_MINUTES", resourceCulture);
            }
        }
        
        public static string GIDS_minValue {
            get {
                return ResourceManager.GetString("GIDS_minValue", resourceCulture);
            }
        }
        
        public static string GIDS_minWindSpeed {
            get {
                return ResourceManager.GetString("GIDS_minWindSpeed", resourceCulture);
            }
        }
        
        public static string GIDS_miscellaneous {
            get {
                return ResourceManager.GetString("GIDS_miscellaneous", resourceCulture);
            }
        }
        
        public static string GIDS_MISSING_OR_CORRUPT_AUDIO_FILE {
            get {
                return ResourceManager.GetString("GIDS_MISSING_OR_CORRUPT_AUDIO_FILE", resourceCulture);
            }
        }
        
        public static string GIDS_MissingModeExtension {
            get {
                return ResourceManager.GetString("GIDS_MissingModeExtension", resourceCulture);
            }
        }
        
        public static string GIDS_missingReqsForValidPtbSeal {
            get {
                return ResourceManager.GetString("GIDS_missingReqsForValidPtbSeal", resourceCulture);
            }
        }
        
        public static string GIDS_mm_eventHistory {
            get {
                return ResourceManager.GetString("GIDS_mm_eventHistory", resourceCulture);
            }
        }
        
        public static string GIDS_MobileDeviceGps {
            get {
                return ResourceManager.GetString("GIDS_MobileDeviceGps", resourceCulture);
            }
        }
        
        public static string GIDS_mode {
            get {
                return ResourceManager.GetString("GIDS_mode", resourceCulture);
            }
        }
        
        public static string GIDS_MODE_ALREADY_SET {
            get {
                return ResourceManager.GetString("GIDS_MODE_ALREADY_SET", resourceCulture);
            }
        }
        
        public static string GIDS_MODE_BUTTONS_TOOLTIP {
            get {
                return ResourceManager.GetString("GIDS_MODE_BUTTONS_TOOLTIP", resourceCulture);
            }
        }
        
        public static string GIDS_MODE_CHANGE_CMD_FAILED {
            get {
                return ResourceManager.GetString("GIDS_MODE_CHANGE_CMD_FAILED", resourceCulture);
            }
        }
        
        public static string GIDS_MODE_CHANGE_NOT_FINALIZED {
            get {
                return ResourceManager.GetString("GIDS_MODE_CHANGE_NOT_FINALIZED", resourceCulture);
            }
        }
    }
}
