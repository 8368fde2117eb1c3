namespace BrireTo.SDK.MimeMex.Properties {
    public partial class Resources {
        
        public static string GIDS_sortDescendingTooltip {
            get {
                return ResourceManager.GetString("GIDS_sortDescendingTooltip", resourceCulture);
            }
        }
        
        public static string GIDS_sortingErrorOccurred {
            get {
                return ResourceManager.GetString("GIDS_sortingErrorOccurred", resourceCulture);
            }
        }
        
        public static string GIDS_sortingNotAvailableThisWorksheet {
            get {
                return ResourceManager.GetString("GIDS_sortingNotAvailableThisWorksheet", resourceCulture);
            }
        }
        
        public static string GIDS_sortWorksheetAscending {
            get {
                return ResourceManager.GetString("GIDS_sortWorksheetAscending", resourceCulture);
            }
        }
        
        public static string GIDS_sortWorksheetDescending {
            get {
                return ResourceManager.GetString("GIDS_sortWorksheetDescending", resourceCulture);
            }
        }
        
        public static string GIDS_sound {
            get {
                return ResourceManager.GetString("GIDS_sound", resourceCulture);
            }
        }
        
        public static string GIDS_SOUND_RECORD {
            get {
                return ResourceManager.GetString("GIDS_SOUND_RECORD", resourceCulture);
            }
        }
        
        public static string GIDS_SOUND_RECORD_LENGTH {
            get {
                return ResourceManager.GetString("GIDS_SOUND_RECORD_LENGTH", resourceCulture);
            }
        }
        
        public static string GIDS_SOUND_RECORD_PRETRIGGER {
            get {
                return ResourceManager.GetString("GIDS_SOUND_RECORD_PRETRIGGER", resourceCulture);
            }
        }
        
        public static string GIDS_SOUND_RECORDS {
            get {
                return ResourceManager.GetString("GIDS_SOUND_RECORDS", resourceCulture);
            }
        }
        
        public static string GIDS_soundRecordEventPeriod {
            get {
                return ResourceManager.GetString("GIDS_soundRecordEventPeriod", resourceCulture);
            }
        }
        
        public static string GIDS_soundRecordMinimumInterval {
            get {
                return ResourceManager.GetString("GIDS_soundRecordMinimumInterval", resourceCulture);
            }
        }
        
        public static string GIDS_soundRecordNumber {
            get {
                return ResourceManager.GetString("GIDS_soundRecordNumber", resourceCulture);
            }
        }
        
        public static string GIDS_soundRecordPreEventPeriod {
            get {
                return ResourceManager.GetString("GIDS_soundRecordPreEventPeriod", resourceCulture);
            }
        }
        
        public static string GIDS_soundRecords {
            get {
                return ResourceManager.GetString("GIDS_soundRecords", resourceCulture);
            }
        }
        
        public static string GIDS_SoundRecordSettings {
            get {
                return ResourceManager.GetString("GIDS_SoundRecordSettings", resourceCulture);
            }
        }
        
        public static string GIDS_soundRecordTriggerLevel {
            get {
                return ResourceManager.GetString("GIDS_soundRecordTriggerLevel", resourceCulture);
            }
        }
        
        public static string GIDS_soundRecordTriggerSource {
            get {
                return ResourceManager.GetString("GIDS_soundRecordTriggerSource", resourceCulture);
            }
        }
        
        public static string GIDS_soundRecordType {
            get {
                return ResourceManager.GetString("GIDS_soundRecordType", resourceCulture);
            }
        }
        
        public static string GIDS_SourceMicCombo {
            get {
                return ResourceManager.GetString("GIDS_SourceMicCombo", resourceCulture);
            }
        }
        
        public static string GIDS_SourcePositions {
            get {
                return ResourceManager.GetString("GIDS_SourcePositions", resourceCulture);
            }
        }
        
        public static string GIDS_spartanDosimeter {
            get {
                return ResourceManager.GetString("GIDS_spartanDosimeter", resourceCulture);
            }
        }
        
        public static string GIDS_spartansMustBeClosed {
            get {
                return ResourceManager.GetString("GIDS_spartansMustBeClosed", resourceCulture);
            }
        }
        
        public static string GIDS_spartanUpgradeStatus {
            get {
                return ResourceManager.GetString("GIDS_spartanUpgradeStatus", resourceCulture);
            }
        }
        
        public static string GIDS_spectraData {
            get {
                return ResourceManager.GetString("GIDS_spectraData", resourceCulture);
            }
        }
        
        public static string GIDS_spectralStatistics {
            get {
                return ResourceManager.GetString("GIDS_spectralStatistics", resourceCulture);
            }
        }
        
        public static string GIDS_spectraView {
            get {
                return ResourceManager.GetString("GIDS_spectraView", resourceCulture);
            }
        }
        
        public static string GIDS_SPECTROGRAM_AUTOSCALE {
            get {
                return ResourceManager.GetString("GIDS_SPECTROGRAM_AUTOSCALE", resourceCulture);
            }
        }
        
        public static string GIDS_SPECTROGRAM_MANUALSCALE {
            get {
                return ResourceManager.GetString("GIDS_SPECTROGRAM_MANUALSCALE", resourceCulture);
            }
        }
        
        public static string GIDS_SPECTROGRAM_SCALING {
            get {
                return ResourceManager.GetString("GIDS_SPECTROGRAM_SCALING", resourceCulture);
            }
        }
        
        public static string GIDS_SPECTROGRAM_SCALING_TOOLTIP_AUTO {
            get {
                return ResourceManager.GetString("GIDS_SPECTROGRAM_SCALING_TOOLTIP_AUTO", resourceCulture);
            }
        }
        
        public static string GIDS_SPECTROGRAM_SCALING_TOOLTIP_MANUAL {
            get {
                return ResourceManager.GetString("GIDS_SPECTROGRAM_SCALING_TOOLTIP_MANUAL", resourceCulture);
            }
        }
        
        public static string GIDS_SPLDetector {
            get {
                return ResourceManager.GetString("GIDS_SPLDetector", resourceCulture);
            }
        }
        
        public static string GIDS_SPLFreqWt {
            get {
                return ResourceManager.GetString("GIDS_SPLFreqWt", resourceCulture);
            }
        }
        
        public static string GIDS_SPREADSHEET_ALREADY_OPEN {
            get {
                return ResourceManager.GetString("GIDS_SPREADSHEET_ALREADY_OPEN", resourceCulture);
            }
        }
        
        public static string GIDS_SPREADSHEET_CANT_DELETE {
            get {
                return ResourceManager.GetString("GIDS_SPREADSHEET_CANT_DELETE", resourceCulture);
            }
        }
        
        public static string GIDS_SPREADSHEET_ERROR_DURING_SAVE {
            get {
                return ResourceManager.GetString("GIDS_SPREADSHEET_ERROR_DURING_SAVE", resourceCulture);
            }
        }
        
        public static string GIDS_SPREADSHEET_FAILED_OPEN {
            get {
                return ResourceManager.GetString("GIDS_SPREADSHEET_FAILED_OPEN", resourceCulture);
            }
        }
        
        public static string GIDS_SPREADSHEET_FAILED_TO_LOAD {
            get {
                return ResourceManager.GetString("GIDS_SPREADSHEET_FAILED_TO_LOAD", resourceCulture);
            }
        }
        
        public static string GIDS_spreadsheetExportFileMenuItem {
            get {
                return ResourceManager.GetString("GIDS_spreadsheetExportFileMenuItem", resourceCulture);
            }
        }
        
        public static string GIDS_SSL_CERT_ERROR {
            get {
                return ResourceManager.GetString("GIDS_SSL_CERT_ERROR", resourceCulture);
            }
        }
        
        public static string GIDS_SSL_CERT_NOT_VERIFIED {
            get {
                return ResourceManager.GetString("GIDS_SSL_CERT_NOT_VERIFIED", resourceCulture);
            }
        }
        
        public static string GIDS_stable {
            get {
                return ResourceManager.GetString("GIDS_stable", resourceCulture);
            }
        }
        
        public static string GIDS_Standard {
            get {
                return ResourceManager.GetString("GIDS_Standard", resourceCulture);
            }
        }
        
        public static string GIDS_STANDARD_FILE_FILTER {
            get {
                return ResourceManager.GetString("GIDS_STANDARD_FILE_FILTER", resourceCulture);
            }
        }
        
        public static string GIDS_StandardsCompliant {
            get {
                return ResourceManager.GetString("GIDS_StandardsCompliant", resourceCulture);
            }
        }
        
        public static string GIDS_StandardsNonCompliant {
            get {
                return ResourceManager.GetString("GIDS_StandardsNonCompliant", resourceCulture);
            }
        }
        
        public static string GIDS_START {
            get {
                return ResourceManager.GetString("GIDS_START", resourceCulture);
            }
        }
        
        public static string GIDS_StartDate {
            get {
                return ResourceManager.GetString("GIDS_StartDate", resourceCulture);
            }
        }
        
        public static string GIDS_startingTcpIpPort {
            get {
                return ResourceManager.GetString("GIDS_startingTcpIpPort", resourceCulture);
            }
        }
        
        public static string GIDS_startingTcpIpPortTooltip {
            get {
                return ResourceManager.GetString("GIDS_startingTcpIpPortTooltip", resourceCulture);
            }
        }
        
        public static string GIDS_startTime {
            get {
                return ResourceManager.GetString("GIDS_startTime", resourceCulture);
            }
        }
        
        public static string GIDS_statistics {
            get {
                return ResourceManager.GetString("GIDS_statistics", resourceCulture);
            }
        }
        
        public static string GIDS_statisticsNotComputed {
            get {
                return ResourceManager.GetString("GIDS_statisticsNotComputed", resourceCulture);
            }
        }
        
        public static string GIDS_StatusInterval {
            get {
                return ResourceManager.GetString("GIDS_StatusInterval", resourceCulture);
            }
        }
        
        public static string GIDS_StatusIntervalToolTip {
            get {
                return ResourceManager.GetString("GIDS_StatusIntervalToolTip", resourceCulture);
            }
        }
        
        public static string GIDS_Step1_RebootOption {
            get {
                return ResourceManager.GetString("GIDS_Step1_RebootOption", resourceCulture);
            }
        }
        
        public static string GIDS_Step2_FormatOption {
            get {
                return ResourceManager.GetString("GIDS_Step2_FormatOption", resourceCulture);
            }
        }
        
        public static string GIDS_STOP {
            get {
                return ResourceManager.GetString("GIDS_STOP", resourceCulture);
            }
        }
        
        public static string GIDS_STOP_AUDIO_STREAMING {
            get {
                return ResourceManager.GetString("GIDS_STOP_AUDIO_STREAMING", resourceCulture);
            }
        }
        
        public static string GIDS_STOP_BEFORE_CALIBRATION {
            get {
                return ResourceManager.GetString("GIDS_STOP_BEFORE_CALIBRATION", resourceCulture);
            }
        }
        
        public static string GIDS_STOP_COMMAND_ERROR {
            get {
                return ResourceManager.GetString("GIDS_STOP_COMMAND_ERROR", resourceCulture);
            }
        }
        
        public static string GIDS_STOP_TO_SET_TIME {
            get {
                return ResourceManager.GetString("GIDS_STOP_TO_SET_TIME", resourceCulture);
            }
        }
        
        public static string GIDS_stop1 {
            get {
                return ResourceManager.GetString("GIDS_stop1", resourceCulture);
            }
        }
        
        public static string GIDS_StopDate {
            get {
                return ResourceManager.GetString("GIDS_StopDate", resourceCulture);
            }
        }
        
        public static string GIDS_stopMeterAndDoUpdate {
            get {
                return ResourceManager.GetString("GIDS_stopMeterAndDoUpdate", resourceCulture);
            }
        }
        
        public static string GIDS_stopMeters {
            get {
                return ResourceManager.GetString("GIDS_stopMeters", resourceCulture);
            }
        }
        
        public static string GIDS_stoppingResettingMeter {
            get {
                return ResourceManager.GetString("GIDS_stoppingResettingMeter", resourceCulture);
            }
        }
        
        public static string GIDS_StopResetFormatWarning {
            get {
                return ResourceManager.GetString("GIDS_StopResetFormatWarning", resourceCulture);
            }
        }
        
        public static string GIDS_StopResetWarningCheck {
            get {
                return ResourceManager.GetString("GIDS_StopResetWarningCheck", resourceCulture);
            }
        }
        
        public static string GIDS_stopStoreRebootYesNo {
            get {
                return ResourceManager.GetString("GIDS_stopStoreRebootYesNo", resourceCulture);
            }
        }
        
        public static string GIDS_stopTime {
            get {
                return ResourceManager.GetString("GIDS_stopTime", resourceCulture);
            }
        }
        
        public static string GIDS_storeOnStop {
            get {
                return ResourceManager.GetString("GIDS_storeOnStop", resourceCulture);
            }
        }
        
        public static string GIDS_StoreRebootYesNo {
            get {
                return ResourceManager.GetString("GIDS_StoreRebootYesNo", resourceCulture);
            }
        }
        
        public static string GIDS_storeTime {
            get {
                return ResourceManager.GetString("GIDS_storeTime", resourceCulture);
            }
        }
        
        public static string GIDS_streamingAudioWarning {
            get {
                return ResourceManager.GetString("GIDS_streamingAudioWarning", resourceCulture);
            }
        }
        
        public static string GIDS_success {
            get {
                return ResourceManager.GetString("GIDS_success", resourceCulture);
            }
        }
        
        public static string GIDS_SuccessExport {
            get {
                return ResourceManager.GetString("GIDS_SuccessExport", resourceCulture);
            }
        }
        
        public static string GIDS_successfullyMergedRecords {
            get {
                return ResourceManager.GetString("GIDS_successfullyMergedRecords", resourceCulture);
            }
        }
        
        public static string GIDS_SuccessfulUpdatesCount {
            get {
                return ResourceManager.GetString("GIDS_SuccessfulUpdatesCount", resourceCulture);
            }
        }
        
        public static string GIDS_successWithParseError {
            get {
                return ResourceManager.GetString("GIDS_successWithParseError", resourceCulture);
            }
        }
        
        public static string GIDS_successWithTruncation {
            get {
                return ResourceManager.GetString("GIDS_successWithTruncation", resourceCulture);
            }
        }
        
        public static string GIDS_sum {
            get {
                return ResourceManager.GetString("GIDS_sum", resourceCulture);
            }
        }
        
        public static string GIDS_sumFactor {
            get {
                return ResourceManager.GetString("GIDS_sumFactor", resourceCulture);
            }
        }
        
        public static string GIDS_summary {
            get {
                return ResourceManager.GetString("GIDS_summary", resourceCulture);
            }
        }
        
        public static string GIDS_summaryReport {
            get {
                return ResourceManager.GetString("GIDS_summaryReport", resourceCulture);
            }
        }
        
        public static string GIDS_super {
            get {
                return ResourceManager.GetString("GIDS_super", resourceCulture);
            }
        }
        
        public static string GIDS_suppliedCredNotOnMeter {
            get {
                return ResourceManager.GetString("GIDS_suppliedCredNotOnMeter", resourceCulture);
            }
        }
        
        public static string GIDS_Survey {
            get {
                return ResourceManager.GetString("GIDS_Survey", resourceCulture);
            }
        }
        
        public static string GIDS_SYNC_INST_TIME {
            get {
                return ResourceManager.GetString("GIDS_SYNC_INST_TIME", resourceCulture);
            }
        }
        
        public static string GIDS_SyncAudCalData {
            get {
                return ResourceManager.GetString("GIDS_SyncAudCalData", resourceCulture);
            }
        }
        
        public static string GIDS_SyncAudCalDataComplete {
            get {
                return ResourceManager.GetString("GIDS_SyncAudCalDataComplete", resourceCulture);
            }
        }
        
        public static string GIDS_SyncAudCalDataFailed {
            get {
                return ResourceManager.GetString("GIDS_SyncAudCalDataFailed", resourceCulture);
            }
        }
        
        public static string GIDS_SyncAudCalDataFailedMsg {
            get {
                return ResourceManager.GetString("GIDS_SyncAudCalDataFailedMsg", resourceCulture);
            }
        }
        
        public static string GIDS_SyncAudCalDataReport {
            get {
                return ResourceManager.GetString("GIDS_SyncAudCalDataReport", resourceCulture);
            }
        }
        
        public static string GIDS_SyncAudCalDataTooltip {
            get {
                return ResourceManager.GetString("GIDS_SyncAudCalDataTooltip", resourceCulture);
            }
        }
        
        public static string GIDS_SyncAudCalDataWithBackupReport {
            get {
                return ResourceManager.GetString("GIDS_SyncAudCalDataWithBackupReport", resourceCulture);
            }
        }
        
        public static string GIDS_SyncClockToolTip {
            get {
                return ResourceManager.GetString("GIDS_SyncClockToolTip", resourceCulture);
            }
        }
        
        public static string GIDS_SYNCING_AUD_CAL_DB {
            get {
                return ResourceManager.GetString("GIDS_SYNCING_AUD_CAL_DB", resourceCulture);
            }
        }
        
        public static string GIDS_syncPcAndMeterClocks {
            get {
                return ResourceManager.GetString("GIDS_syncPcAndMeterClocks", resourceCulture);
            }
        }
        
        public static string GIDS_syncronizeDateTimeWithPC {
            get {
                return ResourceManager.GetString("GIDS_syncronizeDateTimeWithPC", resourceCulture);
            }
        }
        
        public static string GIDS_sysPropsFailedToTransfer {
            get {
                return ResourceManager.GetString("GIDS_sysPropsFailedToTransfer", resourceCulture);
            }
        }
        
        public static string GIDS_system {
            get {
                return ResourceManager.GetString("GIDS_system", resourceCulture);
            }
        }
        
        public static string GIDS_systemMetrics {
            get {
                return ResourceManager.GetString("GIDS_systemMetrics", resourceCulture);
            }
        }
        
        public static string GIDS_systemSensitivity {
            get {
                return ResourceManager.GetString("GIDS_systemSensitivity", resourceCulture);
            }
        }
        
        public static string GIDS_systemSettings {
            get {
                return ResourceManager.GetString("GIDS_systemSettings", resourceCulture);
            }
        }
        
        public static string GIDS_systemTimeChanged {
            get {
                return ResourceManager.GetString("GIDS_systemTimeChanged", resourceCulture);
            }
        }
        
        public static string GIDS_takingLonger {
            get {
                return ResourceManager.GetString("GIDS_takingLonger", resourceCulture);
            }
        }
        
        public static string GIDS_TAPIOPTIONAL {
            get {
                return ResourceManager.GetString("GIDS_TAPIOPTIONAL", resourceCulture);
            }
        }
        
        public static string GIDS_target {
            get {
                return ResourceManager.GetString("GIDS_target", resourceCulture);
            }
        }
        
        public static string GIDS_temp {
            get {
                return ResourceManager.GetString("GIDS_temp", resourceCulture);
            }
        }
        
        public static string GIDS_TempAvg {
            get {
                return ResourceManager.GetString("GIDS_TempAvg", resourceCulture);
            }
        }
        
        public static string GIDS_temperatureMax {
            get {
                return ResourceManager.GetString("GIDS_temperatureMax", resourceCulture);
            }
        }
        
        public static string GIDS_TempMax {
            get {
                return ResourceManager.GetString("GIDS_TempMax", resourceCulture);
            }
        }
        
        public static string GIDS_TempMin {
            get {
                return ResourceManager.GetString("GIDS_TempMin", resourceCulture);
            }
        }
        
        public static string GIDS_TEST_LOCALIZATION_VERY_LONG_TEXT {
            get {
                return ResourceManager.GetString("GIDS_TEST_LOCALIZATION_VERY_LONG_TEXT", resourceCulture);
            }
        }
        
        public static string GIDS_TestConnection {
            get {
                return ResourceManager.GetString("GIDS_TestConnection", resourceCulture);
            }
        }
        
        public static string GIDS_TH_RECS_EXCEEDED {
            get {
                return ResourceManager.GetString("GIDS_TH_RECS_EXCEEDED", resourceCulture);
            }
        }
        
        public static string GIDS_THEME_APPLIED_ON_RESTART {
            get {
                return ResourceManager.GetString("GIDS_THEME_APPLIED_ON_RESTART", resourceCulture);
            }
        }
        
        public static string GIDS_theresNoGoingBack {
            get {
                return ResourceManager.GetString("GIDS_theresNoGoingBack", resourceCulture);
            }
        }
        
        public static string GIDS_thirdObaRefSpectra {
            get {
                return ResourceManager.GetString("GIDS_thirdObaRefSpectra", resourceCulture);
            }
        }
        
        public static string GIDS_thirdObaUnderRange {
            get {
                return ResourceManager.GetString("GIDS_thirdObaUnderRange", resourceCulture);
            }
        }
        
        public static string GIDS_thirdOctave {
            get {
                return ResourceManager.GetString("GIDS_thirdOctave", resourceCulture);
            }
        }
        
        public static string GIDS_ThirdSpectra {
            get {
                return ResourceManager.GetString("GIDS_ThirdSpectra", resourceCulture);
            }
        }
        
        public static string GIDS_THIS_MAY_TAKE_SOME_TIME {
            get {
                return ResourceManager.GetString("GIDS_THIS_MAY_TAKE_SOME_TIME", resourceCulture);
            }
        }
        
        public static string GIDS_thisMayTakeSomeTime {
            get {
                return ResourceManager.GetString("GIDS_thisMayTakeSomeTime", resourceCulture);
            }
        }
        
        public static string GIDS_thisOperationMayTakeSeveralMinutes {
            get {
                return ResourceManager.GetString("GIDS_thisOperationMayTakeSeveralMinutes", resourceCulture);
            }
        }
        
        public static string GIDS_thRecord {
            get {
                return ResourceManager.GetString("GIDS_thRecord", resourceCulture);
            }
        }
        
        public static string GIDS_threshold {
            get {
                return ResourceManager.GetString("GIDS_threshold", resourceCulture);
            }
        }
        
        public static string GIDS_thresholdLevel {
            get {
                return ResourceManager.GetString("GIDS_thresholdLevel", resourceCulture);
            }
        }
        
        public static string GIDS_time {
            get {
                return ResourceManager.GetString("GIDS_time", resourceCulture);
            }
        }
        
        public static string GIDS_TIME_HISTORY {
            get {
                return ResourceManager.GetString("GIDS_TIME_HISTORY", resourceCulture);
            }
        }
        
        public static string GIDS_TimedOutRecoveringMeterInDfu {
            get {
                return ResourceManager.GetString("GIDS_TimedOutRecoveringMeterInDfu", resourceCulture);
            }
        }
        
        public static string GIDS_timedStop {
            get {
                return ResourceManager.GetString("GIDS_timedStop", resourceCulture);
            }
        }
        
        public static string GIDS_TimedStopDuration {
            get {
                return ResourceManager.GetString("GIDS_TimedStopDuration", resourceCulture);
            }
        }
        
        public static string GIDS_TimeHistEn {
            get {
                return ResourceManager.GetString("GIDS_TimeHistEn", resourceCulture);
            }
        }
        
        public static string GIDS_TimeHistMetric {
            get {
                return ResourceManager.GetString("GIDS_TimeHistMetric", resourceCulture);
            }
        }
        
        public static string GIDS_timeHistObaEnable {
            get {
                return ResourceManager.GetString("GIDS_timeHistObaEnable", resourceCulture);
            }
        }
        
        public static string GIDS_timeHistoriesMayBeMissing {
            get {
                return ResourceManager.GetString("GIDS_timeHistoriesMayBeMissing", resourceCulture);
            }
        }
        
        public static string GIDS_timeHistory {
            get {
                return ResourceManager.GetString("GIDS_timeHistory", resourceCulture);
            }
        }
        
        public static string GIDS_timeHistoryMetrics {
            get {
                return ResourceManager.GetString("GIDS_timeHistoryMetrics", resourceCulture);
            }
        }
        
        public static string GIDS_timeHistoryPeriod {
            get {
                return ResourceManager.GetString("GIDS_timeHistoryPeriod", resourceCulture);
            }
        }
        
        public static string GIDS_timeHistoryPeriodGreaterThan1Second {
            get {
                return ResourceManager.GetString("GIDS_timeHistoryPeriodGreaterThan1Second", resourceCulture);
            }
        }
        
        public static string GIDS_timeHistoryPowerEnable {
            get {
                return ResourceManager.GetString("GIDS_timeHistoryPowerEnable", resourceCulture);
            }
        }
        
        public static string GIDS_timeHistoryRecords {
            get {
                return ResourceManager.GetString("GIDS_timeHistoryRecords", resourceCulture);
            }
        }
        
        public static string GIDS_TimeHistPeriod {
            get {
                return ResourceManager.GetString("GIDS_TimeHistPeriod", resourceCulture);
            }
        }
        
        public static string GIDS_timer {
            get {
                return ResourceManager.GetString("GIDS_timer", resourceCulture);
            }
        }
        
        public static string GIDS_Timer1Start {
            get {
                return ResourceManager.GetString("GIDS_Timer1Start", resourceCulture);
            }
        }
        
        public static string GIDS_Timer1Stop {
            get {
                return ResourceManager.GetString("GIDS_Timer1Stop", resourceCulture);
            }
        }
        
        public static string GIDS_Timer2Enable {
            get {
                return ResourceManager.GetString("GIDS_Timer2Enable", resourceCulture);
            }
        }
        
        public static string GIDS_Timer2Start {
            get {
                return ResourceManager.GetString("GIDS_Timer2Start", resourceCulture);
            }
        }
        
        public static string GIDS_Timer2Stop {
            get {
                return ResourceManager.GetString("GIDS_Timer2Stop", resourceCulture);
            }
        }
        
        public static string GIDS_Timer3Enable {
            get {
                return ResourceManager.GetString("GIDS_Timer3Enable", resourceCulture);
            }
        }
        
        public static string GIDS_Timer3Start {
            get {
                return ResourceManager.GetString("GIDS_Timer3Start", resourceCulture);
            }
        }
        
        public static string GIDS_Timer3Stop {
            get {
                return ResourceManager.GetString("GIDS_Timer3Stop", resourceCulture);
            }
        }
        
        public static string GIDS_timerMode {
            get {
                return ResourceManager.GetString("GIDS_timerMode", resourceCulture);
            }
        }
        
        public static string GIDS_timerSettings {
            get {
                return ResourceManager.GetString("GIDS_timerSettings", resourceCulture);
            }
        }
        
        public static string GIDS_timerStartDate {
            get {
                return ResourceManager.GetString("GIDS_timerStartDate", resourceCulture);
            }
        }
        
        public static string GIDS_timerStopDate {
            get {
                return ResourceManager.GetString("GIDS_timerStopDate", resourceCulture);
            }
        }
        
        public static string GIDS_timerStopDuration {
            get {
                return ResourceManager.GetString("GIDS_timerStopDuration", resourceCulture);
            }
        }
        
        public static string GIDS_timerXEnable {
            get {
                return ResourceManager.GetString("GIDS_timerXEnable", resourceCulture);
            }
        }
        
        public static string GIDS_timerXStartTime {
            get {
                return ResourceManager.GetString("GIDS_timerXStartTime", resourceCulture);
            }
        }
        
        public static string GIDS_timerXStopTime {
            get {
                return ResourceManager.GetString("GIDS_timerXStopTime", resourceCulture);
            }
        }
        
        public static string GIDS_timeStamp {
            get {
                return ResourceManager.GetString("GIDS_timeStamp", resourceCulture);
            }
        }
        
        public static string GIDS_timeWeighting {
            get {
                return ResourceManager.GetString("GIDS_timeWeighting", resourceCulture);
            }
        }
        
        public static string GIDS_title {
            get {
                return ResourceManager.GetString("GIDS_title", resourceCulture);
            }
        }
        
        public static string GIDS_TO_CONNECT_TO {
            get {
                return ResourceManager.GetString("GIDS_TO_CONNECT_TO", resourceCulture);
            }
        }
        
        public static string GIDS_ToggleTabLine {
            get {
                return ResourceManager.GetString("GIDS_ToggleTabLine", resourceCulture);
            }
        }
        
        public static string GIDS_tokenLdbinFileNameToolTip {
            get {
                return ResourceManager.GetString("GIDS_tokenLdbinFileNameToolTip", resourceCulture);
            }
        }
        
        public static string GIDS_tokenMeterLocationToolTip {
            get {
                return ResourceManager.GetString("GIDS_tokenMeterLocationToolTip", resourceCulture);
            }
        }
        
        public static string GIDS_tokenSoundRecTypeToolTip {
            get {
                return ResourceManager.GetString("GIDS_tokenSoundRecTypeToolTip", resourceCulture);
            }
        }
        
        public static string GIDS_TONALITY_ERROR_READING {
            get {
                return ResourceManager.GetString("GIDS_TONALITY_ERROR_READING", resourceCulture);
            }
        }
        
        public static string GIDS_tonalityNotMeetStandard {
            get {
                return ResourceManager.GetString("GIDS_tonalityNotMeetStandard", resourceCulture);
            }
        }
        
        public static string GIDS_tone {
            get {
                return ResourceManager.GetString("GIDS_tone", resourceCulture);
            }
        }
        
        public static string GIDS_toneBwGrtrThanCritBw {
            get {
                return ResourceManager.GetString("GIDS_toneBwGrtrThanCritBw", resourceCulture);
            }
        }
        
        public static string GIDS_toneData {
            get {
                return ResourceManager.GetString("GIDS_toneData", resourceCulture);
            }
        }
        
        public static string GIDS_toneSeekDelta {
            get {
                return ResourceManager.GetString("GIDS_toneSeekDelta", resourceCulture);
            }
        }
        
        public static string GIDS_toneSeekDeltaTooltip {
            get {
                return ResourceManager.GetString("GIDS_toneSeekDeltaTooltip", resourceCulture);
            }
        }
        
        public static string GIDS_TOO_MANY_FFT_HISTORIES {
            get {
                return ResourceManager.GetString("GIDS_TOO_MANY_FFT_HISTORIES", resourceCulture);
            }
        }
        
        public static string GIDS_TOO_MANY_ROWS {
            get {
                return ResourceManager.GetString("GIDS_TOO_MANY_ROWS", resourceCulture);
            }
        }
        
        public static string GIDS_toolsMenuItem {
            get {
                return ResourceManager.GetString("GIDS_toolsMenuItem", resourceCulture);
            }
        }
        
        public static string GIDS_TOTAL_MEMORY {
            get {
                return ResourceManager.GetString("GIDS_TOTAL_MEMORY", resourceCulture);
            }
        }
        
        public static string GIDS_totalCount {
            get {
                return ResourceManager.GetString("GIDS_totalCount", resourceCulture);
            }
        }
        
        public static string GIDS_totalPositions {
            get {
                return ResourceManager.GetString("GIDS_totalPositions", resourceCulture);
            }
        }
        
        public static string GIDS_transducerSensitivity {
            get {
                return ResourceManager.GetString("GIDS_transducerSensitivity", resourceCulture);
            }
        }
        
        public static string GIDS_transferFailedHdr {
            get {
                return ResourceManager.GetString("GIDS_transferFailedHdr", resourceCulture);
            }
        }
        
        public static string GIDS_TransferFromMetertoPC {
            get {
                return ResourceManager.GetString("GIDS_TransferFromMetertoPC", resourceCulture);
            }
        }
        
        public static string GIDS_TransferFromPCtoMeter {
            get {
                return ResourceManager.GetString("GIDS_TransferFromPCtoMeter", resourceCulture);
            }
        }
        
        public static string GIDS_transferPropertyFilesFileMenuItem {
            get {
                return ResourceManager.GetString("GIDS_transferPropertyFilesFileMenuItem", resourceCulture);
            }
        }
        
        public static string GIDS_transferPropertyFilesFileMenuTooltip {
            get {
                return ResourceManager.GetString("GIDS_transferPropertyFilesFileMenuTooltip", resourceCulture);
            }
        }
        
        public static string GIDS_translateFile {
            get {
                return ResourceManager.GetString("GIDS_translateFile", resourceCulture);
            }
        }
        
        public static string GIDS_TRANSLATING_DOWNLOADED_FILES {
            get {
                return ResourceManager.GetString("GIDS_TRANSLATING_DOWNLOADED_FILES", resourceCulture);
            }
        }
        
        public static string GIDS_TRANSLATING_FILE {
            get {
                return ResourceManager.GetString("GIDS_TRANSLATING_FILE", resourceCulture);
            }
        }
        
        public static string GIDS_TRANSLATION_FILE_NOT_FOUND {
            get {
                return ResourceManager.GetString("GIDS_TRANSLATION_FILE_NOT_FOUND", resourceCulture);
            }
        }
        
        public static string GIDS_TRANSLATION_INVALID_CONTENT {
            get {
                return ResourceManager.GetString("GIDS_TRANSLATION_INVALID_CONTENT", resourceCulture);
            }
        }
    }
}
