namespace BrireTo.SDK.MimeMex.Properties {
    public partial class Resources {

        public static string GIDS_MODE_CHANGE_REQUIRES_STOP_STORE {
            get {
                return ResourceManager.GetString("GIDS_MODE_CHANGE_REQUIRES_STOP_STORE", resourceCulture);
            }
        }

        public static string GIDS_MODE_CHANGE_RESET_FAILED {
            get {
                return ResourceManager.GetString("GIDS_MODE_CHANGE_RESET_FAILED", resourceCulture);
            }
        }

        public static string GIDS_MODE_CHANGE_WARNING {
            get {
                return ResourceManager.GetString("GIDS_MODE_CHANGE_WARNING", resourceCulture);
            }
        }

        public static string GIDS_MODE_HAND_ARM {
            get {
                return ResourceManager.GetString("GIDS_MODE_HAND_ARM", resourceCulture);
            }
        }

        public static string GIDS_MODE_NOT_AVAILABLE {
            get {
                return ResourceManager.GetString("GIDS_MODE_NOT_AVAILABLE", resourceCulture);
            }
        }

        public static string GIDS_MODE_VIBRATION {
            get {
                return ResourceManager.GetString("GIDS_MODE_VIBRATION", resourceCulture);
            }
        }

        public static string GIDS_MODE_WHOLE_BODY {
            get {
                return ResourceManager.GetString("GIDS_MODE_WHOLE_BODY", resourceCulture);
            }
        }

        public static string GIDS_MODEL {
            get {
                return ResourceManager.GetString("GIDS_MODEL", resourceCulture);
            }
        }

        public static string GIDS_modelIndex {
            get {
                return ResourceManager.GetString("GIDS_modelIndex", resourceCulture);
            }
        }

        public static string GIDS_ModelModifiedSummary {
            get {
                return ResourceManager.GetString("GIDS_ModelModifiedSummary", resourceCulture);
            }
        }

        public static string GIDS_modelNumber {
            get {
                return ResourceManager.GetString("GIDS_modelNumber", resourceCulture);
            }
        }

        public static string GIDS_ModelSummary {
            get {
                return ResourceManager.GetString("GIDS_ModelSummary", resourceCulture);
            }
        }

        public static string GIDS_modem {
            get {
                return ResourceManager.GetString("GIDS_modem", resourceCulture);
            }
        }

        public static string GIDS_modemApn {
            get {
                return ResourceManager.GetString("GIDS_modemApn", resourceCulture);
            }
        }

        public static string GIDS_ModemEnable {
            get {
                return ResourceManager.GetString("GIDS_ModemEnable", resourceCulture);
            }
        }

        public static string GIDS_ModemHost {
            get {
                return ResourceManager.GetString("GIDS_ModemHost", resourceCulture);
            }
        }

        public static string GIDS_ModemPeriod {
            get {
                return ResourceManager.GetString("GIDS_ModemPeriod", resourceCulture);
            }
        }

        public static string GIDS_ModemPort {
            get {
                return ResourceManager.GetString("GIDS_ModemPort", resourceCulture);
            }
        }

        public static string GIDS_modifiedOverallData {
            get {
                return ResourceManager.GetString("GIDS_modifiedOverallData", resourceCulture);
            }
        }

        public static string GIDS_modifiedResults {
            get {
                return ResourceManager.GetString("GIDS_modifiedResults", resourceCulture);
            }
        }

        public static string GIDS_modifiedStatistics {
            get {
                return ResourceManager.GetString("GIDS_modifiedStatistics", resourceCulture);
            }
        }

        public static string GIDS_ModifiedSummary {
            get {
                return ResourceManager.GetString("GIDS_ModifiedSummary", resourceCulture);
            }
        }

        public static string GIDS_modifyConnection {
            get {
                return ResourceManager.GetString("GIDS_modifyConnection", resourceCulture);
            }
        }

        public static string GIDS_modifyConnectionTooltip {
            get {
                return ResourceManager.GetString("GIDS_modifyConnectionTooltip", resourceCulture);
            }
        }

        public static string GIDS_ModifySettings {
            get {
                return ResourceManager.GetString("GIDS_ModifySettings", resourceCulture);
            }
        }

        public static string GIDS_Monitors {
            get {
                return ResourceManager.GetString("GIDS_Monitors", resourceCulture);
            }
        }

        public static string GIDS_Month {
            get {
                return ResourceManager.GetString("GIDS_Month", resourceCulture);
            }
        }

        public static string GIDS_Months {
            get {
                return ResourceManager.GetString("GIDS_Months", resourceCulture);
            }
        }

        public static string GIDS_motion {
            get {
                return ResourceManager.GetString("GIDS_motion", resourceCulture);
            }
        }

        public static string GIDS_motionPercentage {
            get {
                return ResourceManager.GetString("GIDS_motionPercentage", resourceCulture);
            }
        }

        public static string GIDS_MoveMetersToProject {
            get {
                return ResourceManager.GetString("GIDS_MoveMetersToProject", resourceCulture);
            }
        }

        public static string GIDS_MoveMetersToUnasignedMeters {
            get {
                return ResourceManager.GetString("GIDS_MoveMetersToUnasignedMeters", resourceCulture);
            }
        }

        public static string GIDS_MultiMeterBatchEndedBeforeCompletion {
            get {
                return ResourceManager.GetString("GIDS_MultiMeterBatchEndedBeforeCompletion", resourceCulture);
            }
        }

        public static string GIDS_MultiMeterBatchTimeout {
            get {
                return ResourceManager.GetString("GIDS_MultiMeterBatchTimeout", resourceCulture);
            }
        }

        public static string GIDS_MultiMeterUpdatesCompletedSuccessfully {
            get {
                return ResourceManager.GetString("GIDS_MultiMeterUpdatesCompletedSuccessfully", resourceCulture);
            }
        }

        public static string GIDS_MultiMeterUpdateSummary {
            get {
                return ResourceManager.GetString("GIDS_MultiMeterUpdateSummary", resourceCulture);
            }
        }

        public static string GIDS_MULTIPLE_RECORDS_DOWNLOADED {
            get {
                return ResourceManager.GetString("GIDS_MULTIPLE_RECORDS_DOWNLOADED", resourceCulture);
            }
        }

        public static string GIDS_MultiSelectFirmwareUpdateYesNo {
            get {
                return ResourceManager.GetString("GIDS_MultiSelectFirmwareUpdateYesNo", resourceCulture);
            }
        }

        public static string GIDS_MUST_ENTER_HOST {
            get {
                return ResourceManager.GetString("GIDS_MUST_ENTER_HOST", resourceCulture);
            }
        }

        public static string GIDS_MUST_ENTER_VALID_PORT {
            get {
                return ResourceManager.GetString("GIDS_MUST_ENTER_VALID_PORT", resourceCulture);
            }
        }

        public static string GIDS_MUST_HAVE_ONE_TAB {
            get {
                return ResourceManager.GetString("GIDS_MUST_HAVE_ONE_TAB", resourceCulture);
            }
        }

        public static string GIDS_MUST_RESTART_TO_CHANGE_LANGUAGE {
            get {
                return ResourceManager.GetString("GIDS_MUST_RESTART_TO_CHANGE_LANGUAGE", resourceCulture);
            }
        }

        public static string GIDS_MUST_SELECT_VALID_FOLDER {
            get {
                return ResourceManager.GetString("GIDS_MUST_SELECT_VALID_FOLDER", resourceCulture);
            }
        }

        public static string GIDS_MUST_STOP_BEFORE_RESET {
            get {
                return ResourceManager.GetString("GIDS_MUST_STOP_BEFORE_RESET", resourceCulture);
            }
        }

        public static string GIDS_MUST_STOP_REBOOT {
            get {
                return ResourceManager.GetString("GIDS_MUST_STOP_REBOOT", resourceCulture);
            }
        }

        public static string GIDS_mustEnterUnlockCode {
            get {
                return ResourceManager.GetString("GIDS_mustEnterUnlockCode", resourceCulture);
            }
        }

        public static string GIDS_mustLogInToUpgrade {
            get {
                return ResourceManager.GetString("GIDS_mustLogInToUpgrade", resourceCulture);
            }
        }

        public static string GIDS_MUSTSTOP {
            get {
                return ResourceManager.GetString("GIDS_MUSTSTOP", resourceCulture);
            }
        }

        public static string GIDS_MUSTSTOPLXT {
            get {
                return ResourceManager.GetString("GIDS_MUSTSTOPLXT", resourceCulture);
            }
        }

        public static string GIDS_NA_DOWLOADING {
            get {
                return ResourceManager.GetString("GIDS_NA_DOWLOADING", resourceCulture);
            }
        }

        public static string GIDS_name {
            get {
                return ResourceManager.GetString("GIDS_name", resourceCulture);
            }
        }

        public static string GIDS_NameHint {
            get {
                return ResourceManager.GetString("GIDS_NameHint", resourceCulture);
            }
        }

        public static string GIDS_nameInstruction {
            get {
                return ResourceManager.GetString("GIDS_nameInstruction", resourceCulture);
            }
        }

        public static string GIDS_NameLessThan10NotActiveOrDefault {
            get {
                return ResourceManager.GetString("GIDS_NameLessThan10NotActiveOrDefault", resourceCulture);
            }
        }

        public static string GIDS_nameOptional {
            get {
                return ResourceManager.GetString("GIDS_nameOptional", resourceCulture);
            }
        }

        public static string GIDS_NcMethodTangency {
            get {
                return ResourceManager.GetString("GIDS_NcMethodTangency", resourceCulture);
            }
        }

        public static string GIDS_needTwoOrMore {
            get {
                return ResourceManager.GetString("GIDS_needTwoOrMore", resourceCulture);
            }
        }

        public static string GIDS_NegativeAdjustment {
            get {
                return ResourceManager.GetString("GIDS_NegativeAdjustment", resourceCulture);
            }
        }

        public static string GIDS_NEVER {
            get {
                return ResourceManager.GetString("GIDS_NEVER", resourceCulture);
            }
        }

        public static string GIDS_NEW_FILE_NAME {
            get {
                return ResourceManager.GetString("GIDS_NEW_FILE_NAME", resourceCulture);
            }
        }

        public static string GIDS_newConnections {
            get {
                return ResourceManager.GetString("GIDS_newConnections", resourceCulture);
            }
        }

        public static string GIDS_NewContentAvailable {
            get {
                return ResourceManager.GetString("GIDS_NewContentAvailable", resourceCulture);
            }
        }

        public static string GIDS_newProject {
            get {
                return ResourceManager.GetString("GIDS_newProject", resourceCulture);
            }
        }

        public static string GIDS_NewSecuritySettingsAppliedAfterReboot {
            get {
                return ResourceManager.GetString("GIDS_NewSecuritySettingsAppliedAfterReboot", resourceCulture);
            }
        }

        public static string GIDS_newVersionNewLook {
            get {
                return ResourceManager.GetString("GIDS_newVersionNewLook", resourceCulture);
            }
        }

        public static string GIDS_NEXT_CERTIFICATION_DUE {
            get {
                return ResourceManager.GetString("GIDS_NEXT_CERTIFICATION_DUE", resourceCulture);
            }
        }

        public static string GIDS_NightPenalty {
            get {
                return ResourceManager.GetString("GIDS_NightPenalty", resourceCulture);
            }
        }

        public static string GIDS_NightTime {
            get {
                return ResourceManager.GetString("GIDS_NightTime", resourceCulture);
            }
        }

        public static string GIDS_NO {
            get {
                return ResourceManager.GetString("GIDS_NO", resourceCulture);
            }
        }

        public static string GIDS_No_Audiometers_Due {
            get {
                return ResourceManager.GetString("GIDS_No_Audiometers_Due", resourceCulture);
            }
        }

        public static string GIDS_NO_LAST_CERT_DATE {
            get {
                return ResourceManager.GetString("GIDS_NO_LAST_CERT_DATE", resourceCulture);
            }
        }

        public static string GIDS_NO_METER_DETECTED {
            get {
                return ResourceManager.GetString("GIDS_NO_METER_DETECTED", resourceCulture);
            }
        }

        public static string GIDS_NO_OVERWRITE_DEFAULT_PROP {
            get {
                return ResourceManager.GetString("GIDS_NO_OVERWRITE_DEFAULT_PROP", resourceCulture);
            }
        }

        public static string GIDS_NO_TONE_MAX_PLOT_TONE_INFO {
            get {
                return ResourceManager.GetString("GIDS_NO_TONE_MAX_PLOT_TONE_INFO", resourceCulture);
            }
        }

        public static string GIDS_NoBluetooth {
            get {
                return ResourceManager.GetString("GIDS_NoBluetooth", resourceCulture);
            }
        }

        public static string GIDS_noChangesToConnectionsTable {
            get {
                return ResourceManager.GetString("GIDS_noChangesToConnectionsTable", resourceCulture);
            }
        }

        public static string GIDS_noDataAvailable {
            get {
                return ResourceManager.GetString("GIDS_noDataAvailable", resourceCulture);
            }
        }

        public static string GIDS_noDataAvailableFor {
            get {
                return ResourceManager.GetString("GIDS_noDataAvailableFor", resourceCulture);
            }
        }

        public static string GIDS_noDuration {
            get {
                return ResourceManager.GetString("GIDS_noDuration", resourceCulture);
            }
        }

        public static string GIDS_NoiseCriteria {
            get {
                return ResourceManager.GetString("GIDS_NoiseCriteria", resourceCulture);
            }
        }

        public static string GIDS_noiseFloor {
            get {
                return ResourceManager.GetString("GIDS_noiseFloor", resourceCulture);
            }
        }

        public static string GIDS_noiseLevel {
            get {
                return ResourceManager.GetString("GIDS_noiseLevel", resourceCulture);
            }
        }

        public static string GIDS_NoiseRating {
            get {
                return ResourceManager.GetString("GIDS_NoiseRating", resourceCulture);
            }
        }

        public static string GIDS_noiseSource {
            get {
                return ResourceManager.GetString("GIDS_noiseSource", resourceCulture);
            }
        }

        public static string GIDS_noMarineMammalsEventsWereFound {
            get {
                return ResourceManager.GetString("GIDS_noMarineMammalsEventsWereFound", resourceCulture);
            }
        }

        public static string GIDS_noMetersConnectedSelected {
            get {
                return ResourceManager.GetString("GIDS_noMetersConnectedSelected", resourceCulture);
            }
        }

        public static string GIDS_noMetersSelectedForSettingsPush {
            get {
                return ResourceManager.GetString("GIDS_noMetersSelectedForSettingsPush", resourceCulture);
            }
        }

        public static string GIDS_nominalSensitivity {
            get {
                return ResourceManager.GetString("GIDS_nominalSensitivity", resourceCulture);
            }
        }

        public static string GIDS_noMotionWarningPeriod {
            get {
                return ResourceManager.GetString("GIDS_noMotionWarningPeriod", resourceCulture);
            }
        }

        public static string GIDS_noMotionWarningPeriodToolTip {
            get {
                return ResourceManager.GetString("GIDS_noMotionWarningPeriodToolTip", resourceCulture);
            }
        }

        public static string GIDS_none {
            get {
                return ResourceManager.GetString("GIDS_none", resourceCulture);
            }
        }

        public static string GIDS_noOptionsInstalled {
            get {
                return ResourceManager.GetString("GIDS_noOptionsInstalled", resourceCulture);
            }
        }

        public static string GIDS_noRecordsMerged {
            get {
                return ResourceManager.GetString("GIDS_noRecordsMerged", resourceCulture);
            }
        }

        public static string GIDS_noRecoveryAfterDeletion {
            get {
                return ResourceManager.GetString("GIDS_noRecoveryAfterDeletion", resourceCulture);
            }
        }

        public static string GIDS_normal {
            get {
                return ResourceManager.GetString("GIDS_normal", resourceCulture);
            }
        }

        public static string GIDS_noRunTime {
            get {
                return ResourceManager.GetString("GIDS_noRunTime", resourceCulture);
            }
        }

        public static string GIDS_noSettingsPushed {
            get {
                return ResourceManager.GetString("GIDS_noSettingsPushed", resourceCulture);
            }
        }

        public static string GIDS_noSync {
            get {
                return ResourceManager.GetString("GIDS_noSync", resourceCulture);
            }
        }

        public static string GIDS_NotApplicable_Band {
            get {
                return ResourceManager.GetString("GIDS_NotApplicable_Band", resourceCulture);
            }
        }

        public static string GIDS_NotAvailableInThisFile_Firmware {
            get {
                return ResourceManager.GetString("GIDS_NotAvailableInThisFile_Firmware", resourceCulture);
            }
        }

        public static string GIDS_NOTE {
            get {
                return ResourceManager.GetString("GIDS_NOTE", resourceCulture);
            }
        }

        public static string GIDS_NOTES {
            get {
                return ResourceManager.GetString("GIDS_NOTES", resourceCulture);
            }
        }

        public static string GIDS_NoTimeHistoryRecordsToGraph {
            get {
                return ResourceManager.GetString("GIDS_NoTimeHistoryRecordsToGraph", resourceCulture);
            }
        }

        public static string GIDS_notPrimaryNotPresent {
            get {
                return ResourceManager.GetString("GIDS_notPrimaryNotPresent", resourceCulture);
            }
        }

        public static string GIDS_notPrimaryPresent {
            get {
                return ResourceManager.GetString("GIDS_notPrimaryPresent", resourceCulture);
            }
        }

        public static string GIDS_NoTransferFFTSettings {
            get {
                return ResourceManager.GetString("GIDS_NoTransferFFTSettings", resourceCulture);
            }
        }

        public static string GIDS_NoTransferHVMSettings {
            get {
                return ResourceManager.GetString("GIDS_NoTransferHVMSettings", resourceCulture);
            }
        }

        public static string GIDS_NoTransferRASettings {
            get {
                return ResourceManager.GetString("GIDS_NoTransferRASettings", resourceCulture);
            }
        }

        public static string GIDS_NoTransferSLMSettings {
            get {
                return ResourceManager.GetString("GIDS_NoTransferSLMSettings", resourceCulture);
            }
        }

        public static string GIDS_notReceivingData {
            get {
                return ResourceManager.GetString("GIDS_notReceivingData", resourceCulture);
            }
        }

        public static string GIDS_notSet {
            get {
                return ResourceManager.GetString("GIDS_notSet", resourceCulture);
            }
        }

        public static string GIDS_NotSupportedMetersMessage {
            get {
                return ResourceManager.GetString("GIDS_NotSupportedMetersMessage", resourceCulture);
            }
        }

        public static string GIDS_NotSupportedWithIntegration {
            get {
                return ResourceManager.GetString("GIDS_NotSupportedWithIntegration", resourceCulture);
            }
        }

        public static string GIDS_NoUpdatesAvailable {
            get {
                return ResourceManager.GetString("GIDS_NoUpdatesAvailable", resourceCulture);
            }
        }

        public static string GIDS_ntpTimeSync {
            get {
                return ResourceManager.GetString("GIDS_ntpTimeSync", resourceCulture);
            }
        }

        public static string GIDS_numberOfTHRecordsLessThanMinimum {
            get {
                return ResourceManager.GetString("GIDS_numberOfTHRecordsLessThanMinimum", resourceCulture);
            }
        }

        public static string GIDS_numFftOverloads {
            get {
                return ResourceManager.GetString("GIDS_numFftOverloads", resourceCulture);
            }
        }

        public static string GIDS_numFftsInAvg {
            get {
                return ResourceManager.GetString("GIDS_numFftsInAvg", resourceCulture);
            }
        }

        public static string GIDS_numObaOverloads {
            get {
                return ResourceManager.GetString("GIDS_numObaOverloads", resourceCulture);
            }
        }

        public static string GIDS_numOverloads {
            get {
                return ResourceManager.GetString("GIDS_numOverloads", resourceCulture);
            }
        }

        public static string GIDS_obaBandwidth {
            get {
                return ResourceManager.GetString("GIDS_obaBandwidth", resourceCulture);
            }
        }

        public static string GIDS_obaData {
            get {
                return ResourceManager.GetString("GIDS_obaData", resourceCulture);
            }
        }

        public static string GIDS_OBAEnable {
            get {
                return ResourceManager.GetString("GIDS_OBAEnable", resourceCulture);
            }
        }

        public static string GIDS_obaFrequencyWeighting {
            get {
                return ResourceManager.GetString("GIDS_obaFrequencyWeighting", resourceCulture);
            }
        }

        public static string GIDS_obaFreqWeight {
            get {
                return ResourceManager.GetString("GIDS_obaFreqWeight", resourceCulture);
            }
        }

        public static string GIDS_obaMaxSpectrum {
            get {
                return ResourceManager.GetString("GIDS_obaMaxSpectrum", resourceCulture);
            }
        }

        public static string GIDS_obaMinMaxDetector {
            get {
                return ResourceManager.GetString("GIDS_obaMinMaxDetector", resourceCulture);
            }
        }

        public static string GIDS_obaOverload {
            get {
                return ResourceManager.GetString("GIDS_obaOverload", resourceCulture);
            }
        }

        public static string GIDS_obaOverloadDuration {
            get {
                return ResourceManager.GetString("GIDS_obaOverloadDuration", resourceCulture);
            }
        }

        public static string GIDS_obaRange {
            get {
                return ResourceManager.GetString("GIDS_obaRange", resourceCulture);
            }
        }

        public static string GIDS_obaSummary {
            get {
                return ResourceManager.GetString("GIDS_obaSummary", resourceCulture);
            }
        }

        public static string GIDS_ObtainingFileListTakingTooLong {
            get {
                return ResourceManager.GetString("GIDS_ObtainingFileListTakingTooLong", resourceCulture);
            }
        }

        public static string GIDS_ObtainingFileListTitle {
            get {
                return ResourceManager.GetString("GIDS_ObtainingFileListTitle", resourceCulture);
            }
        }

        public static string GIDS_Octave {
            get {
                return ResourceManager.GetString("GIDS_Octave", resourceCulture);
            }
        }

        public static string GIDS_off {
            get {
                return ResourceManager.GetString("GIDS_off", resourceCulture);
            }
        }

        public static string GIDS_Offset {
            get {
                return ResourceManager.GetString("GIDS_Offset", resourceCulture);
            }
        }

        public static string GIDS_offsetInSoundRecordSeconds {
            get {
                return ResourceManager.GetString("GIDS_offsetInSoundRecordSeconds", resourceCulture);
            }
        }

        public static string GIDS_OKAY {
            get {
                return ResourceManager.GetString("GIDS_OKAY", resourceCulture);
            }
        }

        public static string GIDS_on {
            get {
                return ResourceManager.GetString("GIDS_on", resourceCulture);
            }
        }

        public static string GIDS_OnlyActiveMetersMode {
            get {
                return ResourceManager.GetString("GIDS_OnlyActiveMetersMode", resourceCulture);
            }
        }

        public static string GIDS_onlyOneUpgrade {
            get {
                return ResourceManager.GetString("GIDS_onlyOneUpgrade", resourceCulture);
            }
        }

        public static string GIDS_open {
            get {
                return ResourceManager.GetString("GIDS_open", resourceCulture);
            }
        }

        public static string GIDS_OPEN_ALL_RECORDS {
            get {
                return ResourceManager.GetString("GIDS_OPEN_ALL_RECORDS", resourceCulture);
            }
        }

        public static string GIDS_OPEN_FILES_AFTER_DOWNLOAD {
            get {
                return ResourceManager.GetString("GIDS_OPEN_FILES_AFTER_DOWNLOAD", resourceCulture);
            }
        }

        public static string GIDS_OpenAudCalMenuItem {
            get {
                return ResourceManager.GetString("GIDS_OpenAudCalMenuItem", resourceCulture);
            }
        }

        public static string GIDS_OpenAudCalTooltip {
            get {
                return ResourceManager.GetString("GIDS_OpenAudCalTooltip", resourceCulture);
            }
        }

        public static string GIDS_openCalHistoryMenuItem {
            get {
                return ResourceManager.GetString("GIDS_openCalHistoryMenuItem", resourceCulture);
            }
        }

        public static string GIDS_openCalHistoryTooltip {
            get {
                return ResourceManager.GetString("GIDS_openCalHistoryTooltip", resourceCulture);
            }
        }

        public static string GIDS_openDataFileMenuItem {
            get {
                return ResourceManager.GetString("GIDS_openDataFileMenuItem", resourceCulture);
            }
        }

        public static string GIDS_OpenExportFolder {
            get {
                return ResourceManager.GetString("GIDS_OpenExportFolder", resourceCulture);
            }
        }

        public static string GIDS_OpenFileNow {
            get {
                return ResourceManager.GetString("GIDS_OpenFileNow", resourceCulture);
            }
        }

        public static string GIDS_openHelpPanel {
            get {
                return ResourceManager.GetString("GIDS_openHelpPanel", resourceCulture);
            }
        }

        public static string GIDS_openHvmFileMenuItem {
            get {
                return ResourceManager.GetString("GIDS_openHvmFileMenuItem", resourceCulture);
            }
        }

        public static string GIDS_openHvmFileTooltip {
            get {
                return ResourceManager.GetString("GIDS_openHvmFileTooltip", resourceCulture);
            }
        }

        public static string GIDS_OpeningAFileMayTakeTime {
            get {
                return ResourceManager.GetString("GIDS_OpeningAFileMayTakeTime", resourceCulture);
            }
        }

        public static string GIDS_openLD7FileMenuItem {
            get {
                return ResourceManager.GetString("GIDS_openLD7FileMenuItem", resourceCulture);
            }
        }

        public static string GIDS_openLD7FileTooltip {
            get {
                return ResourceManager.GetString("GIDS_openLD7FileTooltip", resourceCulture);
            }
        }

        public static string GIDS_openLdbinFileMenuItem {
            get {
                return ResourceManager.GetString("GIDS_openLdbinFileMenuItem", resourceCulture);
            }
        }

        public static string GIDS_openLdbinFileTooltip {
            get {
                return ResourceManager.GetString("GIDS_openLdbinFileTooltip", resourceCulture);
            }
        }

        public static string GIDS_OpenLogFolder {
            get {
                return ResourceManager.GetString("GIDS_OpenLogFolder", resourceCulture);
            }
        }

        public static string GIDS_OpenSetupManager {
            get {
                return ResourceManager.GetString("GIDS_OpenSetupManager", resourceCulture);
            }
        }

        public static string GIDS_openSetupManagerMenuItem {
            get {
                return ResourceManager.GetString("GIDS_openSetupManagerMenuItem", resourceCulture);
            }
        }

        public static string GIDS_openSetupManagerTooltip {
            get {
                return ResourceManager.GetString("GIDS_openSetupManagerTooltip", resourceCulture);
            }
        }

        public static string GIDS_openSFolder {
            get {
                return ResourceManager.GetString("GIDS_openSFolder", resourceCulture);
            }
        }

        public static string GIDS_openSFolderTT {
            get {
                return ResourceManager.GetString("GIDS_openSFolderTT", resourceCulture);
            }
        }

        public static string GIDS_openStandardDataFileMenuItem {
            get {
                return ResourceManager.GetString("GIDS_openStandardDataFileMenuItem", resourceCulture);
            }
        }

        public static string GIDS_openTransitionGuide {
            get {
                return ResourceManager.GetString("GIDS_openTransitionGuide", resourceCulture);
            }
        }

        public static string GIDS_openXlsxFileMenuItem {
            get {
                return ResourceManager.GetString("GIDS_openXlsxFileMenuItem", resourceCulture);
            }
        }

        public static string GIDS_openXlsxFileTooltip {
            get {
                return ResourceManager.GetString("GIDS_openXlsxFileTooltip", resourceCulture);
            }
        }

        public static string GIDS_operatingMode {
            get {
                return ResourceManager.GetString("GIDS_operatingMode", resourceCulture);
            }
        }

        public static string GIDS_Optional {
            get {
                return ResourceManager.GetString("GIDS_Optional", resourceCulture);
            }
        }

        public static string GIDS_optionClearNoShowDialogs {
            get {
                return ResourceManager.GetString("GIDS_optionClearNoShowDialogs", resourceCulture);
            }
        }

        public static string GIDS_OPTIONS_SETTINGS_NEED_PC_RESTART {
            get {
                return ResourceManager.GetString("GIDS_OPTIONS_SETTINGS_NEED_PC_RESTART", resourceCulture);
            }
        }

        public static string GIDS_OPTIONS_SETTINGS_NEED_RESTART {
            get {
                return ResourceManager.GetString("GIDS_OPTIONS_SETTINGS_NEED_RESTART", resourceCulture);
            }
        }

        public static string GIDS_OPTIONS_UPG_G4_FAIL {
            get {
                return ResourceManager.GetString("GIDS_OPTIONS_UPG_G4_FAIL", resourceCulture);
            }
        }

        public static string GIDS_OPTIONS_UPG_G4_SAME {
            get {
                return ResourceManager.GetString("GIDS_OPTIONS_UPG_G4_SAME", resourceCulture);
            }
        }

        public static string GIDS_OPTIONS_UPG_G4_SUCCESS {
            get {
                return ResourceManager.GetString("GIDS_OPTIONS_UPG_G4_SUCCESS", resourceCulture);
            }
        }

        public static string GIDS_optionsClearPosNSize {
            get {
                return ResourceManager.GetString("GIDS_optionsClearPosNSize", resourceCulture);
            }
        }

        public static string GIDS_optionsIntendedForSdkUsersOnly {
            get {
                return ResourceManager.GetString("GIDS_optionsIntendedForSdkUsersOnly", resourceCulture);
            }
        }

        public static string GIDS_optionsIntendedForSdkUsersOnly2 {
            get {
                return ResourceManager.GetString("GIDS_optionsIntendedForSdkUsersOnly2", resourceCulture);
            }
        }

        public static string GIDS_OptionsSerialMismatch {
            get {
                return ResourceManager.GetString("GIDS_OptionsSerialMismatch", resourceCulture);
            }
        }

        public static string GIDS_optionsToolsMenuItem {
            get {
                return ResourceManager.GetString("GIDS_optionsToolsMenuItem", resourceCulture);
            }
        }

        public static string GIDS_optionsUpdateCompleted {
            get {
                return ResourceManager.GetString("GIDS_optionsUpdateCompleted", resourceCulture);
            }
        }

        public static string GIDS_optionsUpdateCompletedVersionLimitWarning {
            get {
                return ResourceManager.GetString("GIDS_optionsUpdateCompletedVersionLimitWarning", resourceCulture);
            }
        }

        public static string GIDS_osScheduled {
            get {
                return ResourceManager.GetString("GIDS_osScheduled", resourceCulture);
            }
        }

        public static string GIDS_Other {
            get {
                return ResourceManager.GetString("GIDS_Other", resourceCulture);
            }
        }

        public static string GIDS_OutOfMemoryInGraphing {
            get {
                return ResourceManager.GetString("GIDS_OutOfMemoryInGraphing", resourceCulture);
            }
        }

        public static string GIDS_over {
            get {
                return ResourceManager.GetString("GIDS_over", resourceCulture);
            }
        }

        public static string GIDS_overall {
            get {
                return ResourceManager.GetString("GIDS_overall", resourceCulture);
            }
        }

        public static string GIDS_OVERALL_DATA {
            get {
                return ResourceManager.GetString("GIDS_OVERALL_DATA", resourceCulture);
            }
        }

        public static string GIDS_overallBroadbandData {
            get {
                return ResourceManager.GetString("GIDS_overallBroadbandData", resourceCulture);
            }
        }

        public static string GIDS_overallFullSpectra {
            get {
                return ResourceManager.GetString("GIDS_overallFullSpectra", resourceCulture);
            }
        }

        public static string GIDS_overallMeasurement {
            get {
                return ResourceManager.GetString("GIDS_overallMeasurement", resourceCulture);
            }
        }

        public static string GIDS_overallSettings {
            get {
                return ResourceManager.GetString("GIDS_overallSettings", resourceCulture);
            }
        }

        public static string GIDS_overallThirdSpectra {
            get {
                return ResourceManager.GetString("GIDS_overallThirdSpectra", resourceCulture);
            }
        }
    }
}
