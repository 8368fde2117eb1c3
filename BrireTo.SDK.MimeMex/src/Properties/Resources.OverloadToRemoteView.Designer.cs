namespace BrireTo.SDK.MimeMex.Properties {
    using System;
    
    
    public partial class Resources {
        
        /// <summary>
        ///   Looks up a localized string similar to {0} overload detected.
        /// </summary>
        public static string GIDS_overload {
            get {
                return ResourceManager.GetString("GIDS_overload", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Overload Data Sample.
        /// </summary>
        public static string GIDS_overloadData {
            get {
                return ResourceManager.GetString("GIDS_overloadData", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Overload Duration.
        /// </summary>
        public static string GIDS_overloadDuration {
            get {
                return ResourceManager.GetString("GIDS_overloadDuration", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Overload Duration.
        /// </summary>
        public static string GIDS_overloadsDuration {
            get {
                return ResourceManager.GetString("GIDS_overloadsDuration", resourceCulture)!;
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Overwrite.
        /// </summary>
        public static string GIDS_OVERWRITE {
            get {
                return ResourceManager.GetString("GIDS_OVERWRITE", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Overwrite existing property file names?
        /// </summary>
        public static string GIDS_OVERWRITE_PROPERTY_FILE {
            get {
                return ResourceManager.GetString("GIDS_OVERWRITE_PROPERTY_FILE", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Overwrite existing meter table name(s)?
        /// </summary>
        public static string GIDS_overwriteCurrentTableEntries {
            get {
                return ResourceManager.GetString("GIDS_overwriteCurrentTableEntries", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parse Error Occurred.
        /// </summary>
        public static string GIDS_parseErrorOccurred {
            get {
                return ResourceManager.GetString("GIDS_parseErrorOccurred", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parse Errors Break the Seal.
        /// </summary>
        public static string GIDS_parseErrorsBreakSeal {
            get {
                return ResourceManager.GetString("GIDS_parseErrorsBreakSeal", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to See parse errors for specialized messages..
        /// </summary>
        public static string GIDS_parseErrorSeeNote {
            get {
                return ResourceManager.GetString("GIDS_parseErrorSeeNote", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Partial settings transfer failure.
        /// </summary>
        public static string GIDS_partialSettingsXferFailure {
            get {
                return ResourceManager.GetString("GIDS_partialSettingsXferFailure", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Passcode.
        /// </summary>
        public static string GIDS_passcode {
            get {
                return ResourceManager.GetString("GIDS_passcode", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Password.
        /// </summary>
        public static string GIDS_Password {
            get {
                return ResourceManager.GetString("GIDS_Password", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Firmware versions before 831 only support 6 character alphanumeric passwords..
        /// </summary>
        public static string GIDS_PASSWORD_831_INTET {
            get {
                return ResourceManager.GetString("GIDS_PASSWORD_831_INTET", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Password if required.
        /// </summary>
        public static string GIDS_passwordIfSet {
            get {
                return ResourceManager.GetString("GIDS_passwordIfSet", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Optional (Max 20 Char).
        /// </summary>
        public static string GIDS_PASSWORDOPTIONAL {
            get {
                return ResourceManager.GetString("GIDS_PASSWORDOPTIONAL", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Password Required (Min 6 Char).
        /// </summary>
        public static string GIDS_passwordRequired {
            get {
                return ResourceManager.GetString("GIDS_passwordRequired", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Path validation failure.
        /// </summary>
        public static string GIDS_PATH_VALIDATION_FAILURE {
            get {
                return ResourceManager.GetString("GIDS_PATH_VALIDATION FAILURE", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Path provided contained only blanks. Please provide a valid path..
        /// </summary>
        public static string GIDS_pathCannotBeBlank {
            get {
                return ResourceManager.GetString("GIDS_pathCannotBeBlank", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Pause.
        /// </summary>
        public static string GIDS_pause {
            get {
                return ResourceManager.GetString("GIDS_pause", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to PC Time.
        /// </summary>
        public static string GIDS_PC_TIME {
            get {
                return ResourceManager.GetString("GIDS_PC_TIME", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Language / Settings.
        /// </summary>
        public static string GIDS_pcSettingsLanguageToolsMenuItem {
            get {
                return ResourceManager.GetString("GIDS_pcSettingsLanguageToolsMenuItem", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Peak.
        /// </summary>
        public static string GIDS_peak {
            get {
                return ResourceManager.GetString("GIDS_peak", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Peak Exceedance LimitThreshold dBP.
        /// </summary>
        public static string GIDS_peakExceedanceThreshold {
            get {
                return ResourceManager.GetString("GIDS_peakExceedanceThreshold", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Peak Exceedance Weighting.
        /// </summary>
        public static string GIDS_peakWeight {
            get {
                return ResourceManager.GetString("GIDS_peakWeight", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Peak Exceedance Weighting.
        /// </summary>
        public static string GIDS_peakWeighting {
            get {
                return ResourceManager.GetString("GIDS_peakWeighting", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Percent.
        /// </summary>
        public static string GIDS_percent {
            get {
                return ResourceManager.GetString("GIDS_percent", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Period.
        /// </summary>
        public static string GIDS_period {
            get {
                return ResourceManager.GetString("GIDS_period", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Phone Number.
        /// </summary>
        public static string GIDS_PHONENUMBER {
            get {
                return ResourceManager.GetString("GIDS_PHONENUMBER", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please pick a start time that allows enough time for initial calibration..
        /// </summary>
        public static string GIDS_PickStartTimeMsg {
            get {
                return ResourceManager.GetString("GIDS_PickStartTimeMsg", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The column headers may be pinned by checking the box to the left..
        /// </summary>
        public static string GIDS_pinColumnsTooltip_1 {
            get {
                return ResourceManager.GetString("GIDS_pinColumnsTooltip_1", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Any number of the center columns can be unpinned to be pinned, and arranged in any order..
        /// </summary>
        public static string GIDS_pinColumnsTooltip_2 {
            get {
                return ResourceManager.GetString("GIDS_pinColumnsTooltip_2", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The arrows allow some columns to be resized as needed..
        /// </summary>
        public static string GIDS_pinColumnsTooltip_3 {
            get {
                return ResourceManager.GetString("GIDS_pinColumnsTooltip_3", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Pin Metrics.
        /// </summary>
        public static string GIDS_pinMetrics {
            get {
                return ResourceManager.GetString("GIDS_pinMetrics", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Peak Frequency Weighting.
        /// </summary>
        public static string GIDS_PkFreqWt {
            get {
                return ResourceManager.GetString("GIDS_PkFreqWt", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please disable access security to proceed..
        /// </summary>
        public static string GIDS_PLEASE_DISABLE_SECURITY {
            get {
                return ResourceManager.GetString("GIDS_PLEASE_DISABLE_SECURITY", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please wait....
        /// </summary>
        public static string GIDS_PLEASE_WAIT {
            get {
                return ResourceManager.GetString("GIDS_PLEASE_WAIT", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Plots.
        /// </summary>
        public static string GIDS_plots {
            get {
                return ResourceManager.GetString("GIDS_plots", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to points.
        /// </summary>
        public static string GIDS_points {
            get {
                return ResourceManager.GetString("GIDS_points", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Port.
        /// </summary>
        public static string GIDS_port {
            get {
                return ResourceManager.GetString("GIDS_port", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Position.
        /// </summary>
        public static string GIDS_position {
            get {
                return ResourceManager.GetString("GIDS_position", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to positions.
        /// </summary>
        public static string GIDS_positions {
            get {
                return ResourceManager.GetString("GIDS_positions", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Position(s) Included in Ensemble.
        /// </summary>
        public static string GIDS_PositionsIncludedinEnsemble {
            get {
                return ResourceManager.GetString("GIDS_PositionsIncludedinEnsemble", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Positive Adjustment.
        /// </summary>
        public static string GIDS_PositiveAdjustment {
            get {
                return ResourceManager.GetString("GIDS_PositiveAdjustment", resourceCulture)!;
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Post Recording Holdoff Period.
        /// </summary>
        public static string GIDS_POST_RECORDING_HOLDOFF {
            get {
                return ResourceManager.GetString("GIDS_POST_RECORDING_HOLDOFF", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Post Calibration.
        /// </summary>
        public static string GIDS_postCalibration {
            get {
                return ResourceManager.GetString("GIDS_postCalibration", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Post Calibration.
        /// </summary>
        public static string GIDS_postCalibrationTime {
            get {
                return ResourceManager.GetString("GIDS_postCalibrationTime", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Installation: Complete.
        /// </summary>
        public static string GIDS_PostDfuInstallProgress {
            get {
                return ResourceManager.GetString("GIDS_PostDfuInstallProgress", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Post-Installation: Complete.
        /// </summary>
        public static string GIDS_PostDfuProcessingCompleted {
            get {
                return ResourceManager.GetString("GIDS_PostDfuProcessingCompleted", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Post-Installation: Not observed.
        /// </summary>
        public static string GIDS_PostDfuProcessingRuntimeStateNotObserved {
            get {
                return ResourceManager.GetString("GIDS_PostDfuProcessingRuntimeStateNotObserved", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Post-Installation: Timeout.
        /// </summary>
        public static string GIDS_PostDfuProcessingRuntimeStateTimeout {
            get {
                return ResourceManager.GetString("GIDS_PostDfuProcessingRuntimeStateTimeout", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Post Peak Time.
        /// </summary>
        public static string GIDS_postPeakTime {
            get {
                return ResourceManager.GetString("GIDS_postPeakTime", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Post Sensitivity.
        /// </summary>
        public static string GIDS_postSensitivity {
            get {
                return ResourceManager.GetString("GIDS_postSensitivity", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Failed to Reconnect.
        /// </summary>
        public static string GIDS_postUpgradeConnectFailed {
            get {
                return ResourceManager.GetString("GIDS_postUpgradeConnectFailed", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Power.
        /// </summary>
        public static string GIDS_Power {
            get {
                return ResourceManager.GetString("GIDS_Power", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Power Source.
        /// </summary>
        public static string GIDS_powerSource {
            get {
                return ResourceManager.GetString("GIDS_powerSource", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Preamp.
        /// </summary>
        public static string GIDS_preamp {
            get {
                return ResourceManager.GetString("GIDS_preamp", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to %DEWPOINT%.
        /// </summary>
        public static string GIDS_PREAMP_DEWPOINT {
            get {
                return ResourceManager.GetString("GIDS_PREAMP_DEWPOINT", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Preamplifier Firmware Version.
        /// </summary>
        public static string GIDS_PREAMP_FW_VERSION {
            get {
                return ResourceManager.GetString("GIDS_PREAMP_FW_VERSION", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Preamplifier Heater.
        /// </summary>
        public static string GIDS_PREAMP_HEATER {
            get {
                return ResourceManager.GetString("GIDS_PREAMP_HEATER", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Preamplifier Relative Humidity.
        /// </summary>
        public static string GIDS_PREAMP_RELHUMIDITY {
            get {
                return ResourceManager.GetString("GIDS_PREAMP_RELHUMIDITY", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Preamplifier Serial Number.
        /// </summary>
        public static string GIDS_PREAMP_SERNUM {
            get {
                return ResourceManager.GetString("GIDS_PREAMP_SERNUM", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Preamplifier Temperature.
        /// </summary>
        public static string GIDS_PREAMP_TEMPERATURE {
            get {
                return ResourceManager.GetString("GIDS_PREAMP_TEMPERATURE", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Preamp change.
        /// </summary>
        public static string GIDS_preampChange {
            get {
                return ResourceManager.GetString("GIDS_preampChange", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Preamplifier Connected.
        /// </summary>
        public static string GIDS_preampConnect {
            get {
                return ResourceManager.GetString("GIDS_preampConnect", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Preamplifier Disconnected.
        /// </summary>
        public static string GIDS_preampDisconnect {
            get {
                return ResourceManager.GetString("GIDS_preampDisconnect", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Preamp Fault.
        /// </summary>
        public static string GIDS_preampFault {
            get {
                return ResourceManager.GetString("GIDS_preampFault", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Preamplifier TEDS chip communication error.
        /// </summary>
        public static string GIDS_preampFaultTedsCommunicationError {
            get {
                return ResourceManager.GetString("GIDS_preampFaultTedsCommunicationError", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to %RH_ABBREV%.
        /// </summary>
        public static string GIDS_preampHumidity_abbrev {
            get {
                return ResourceManager.GetString("GIDS_preampHumidity_abbrev", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to %PREAMPLIFIER%.
        /// </summary>
        public static string GIDS_PREAMPLIFIER {
            get {
                return ResourceManager.GetString("GIDS_PREAMPLIFIER", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Preamp.
        /// </summary>
        public static string GIDS_preampSerial {
            get {
                return ResourceManager.GetString("GIDS_preampSerial", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Preamp Serial Number.
        /// </summary>
        public static string GIDS_preampSerialNumber {
            get {
                return ResourceManager.GetString("GIDS_preampSerialNumber", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to %TEMP_ABBREV%.
        /// </summary>
        public static string GIDS_preampTemp_abbrev {
            get {
                return ResourceManager.GetString("GIDS_preampTemp_abbrev", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Preamp Type.
        /// </summary>
        public static string GIDS_PreampType {
            get {
                return ResourceManager.GetString("GIDS_PreampType", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Pre-Calibration.
        /// </summary>
        public static string GIDS_preCalibration {
            get {
                return ResourceManager.GetString("GIDS_preCalibration", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Pre-Calibration Time.
        /// </summary>
        public static string GIDS_preCalibrationTime {
            get {
                return ResourceManager.GetString("GIDS_preCalibrationTime", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Precision.
        /// </summary>
        public static string GIDS_Precision {
            get {
                return ResourceManager.GetString("GIDS_Precision", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Preparing data for graph....
        /// </summary>
        public static string GIDS_PreparingGraphData {
            get {
                return ResourceManager.GetString("GIDS_PreparingGraphData", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Preparing meter for update..
        /// </summary>
        public static string GIDS_preparingMeterForUpdate {
            get {
                return ResourceManager.GetString("GIDS_preparingMeterForUpdate", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Pre-Peak Time.
        /// </summary>
        public static string GIDS_prePeakTime {
            get {
                return ResourceManager.GetString("GIDS_prePeakTime", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Prepare meter for update.
        /// </summary>
        public static string GIDS_PrepMeterForUpdate {
            get {
                return ResourceManager.GetString("GIDS_PrepMeterForUpdate", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Pre-Sensitivity.
        /// </summary>
        public static string GIDS_preSensitivity {
            get {
                return ResourceManager.GetString("GIDS_preSensitivity", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Brief Pressure Avg (pa).
        /// </summary>
        public static string GIDS_PressAvg {
            get {
                return ResourceManager.GetString("GIDS_PressAvg", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Brief Pressure Max (pa).
        /// </summary>
        public static string GIDS_PressMax {
            get {
                return ResourceManager.GetString("GIDS_PressMax", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Brief Pressure Min (pa).
        /// </summary>
        public static string GIDS_PressMin {
            get {
                return ResourceManager.GetString("GIDS_PressMin", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Pressure.
        /// </summary>
        public static string GIDS_pressure {
            get {
                return ResourceManager.GetString("GIDS_pressure", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Average Brief Pressure.
        /// </summary>
        public static string GIDS_pressureAvg {
            get {
                return ResourceManager.GetString("GIDS_pressureAvg", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Highest Brief Pressure.
        /// </summary>
        public static string GIDS_pressureMax {
            get {
                return ResourceManager.GetString("GIDS_pressureMax", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Lowest Brief Pressure.
        /// </summary>
        public static string GIDS_pressureMin {
            get {
                return ResourceManager.GetString("GIDS_pressureMin", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Primary Channel Active Not Present.
        /// </summary>
        public static string GIDS_primaryNotPresent {
            get {
                return ResourceManager.GetString("GIDS_primaryNotPresent", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Investigate Primary Channel is Present but Not Active.
        /// </summary>
        public static string GIDS_primaryPresentActive {
            get {
                return ResourceManager.GetString("GIDS_primaryPresentActive", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Primary Channel is Currently Sensing.
        /// </summary>
        public static string GIDS_primaryPresentNotActive {
            get {
                return ResourceManager.GetString("GIDS_primaryPresentNotActive", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to %PRINT%.
        /// </summary>
        public static string GIDS_PRINT {
            get {
                return ResourceManager.GetString("GIDS_PRINT", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Print Primary Channel Metrics report (does NOT print the Project Summary - see %PRINT_REPORTS%.
        /// </summary>
        public static string GIDS_PRINT_HVM_REPORT_TOOLTIP {
            get {
                return ResourceManager.GetString("GIDS_PRINT_HVM_REPORT_TOOLTIP", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to %PRINT_REPORTS%.
        /// </summary>
        public static string GIDS_PRINT_HVM_REPORTS {
            get {
                return ResourceManager.GetString("GIDS_PRINT_HVM_REPORTS", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to %PRINT_REPORTS%.
        /// </summary>
        public static string GIDS_PRINT_SLM_REPORTS {
            get {
                return ResourceManager.GetString("GIDS_PRINT_SLM_REPORTS", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to PRM2105 Heater.
        /// </summary>
        public static string GIDS_PRM2105_HEATER {
            get {
                return ResourceManager.GetString("GIDS_PRM2105_HEATER", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Proceed.
        /// </summary>
        public static string GIDS_PROCEED {
            get {
                return ResourceManager.GetString("GIDS_PROCEED", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Proceed with upgrade and reboot.
        /// </summary>
        public static string GIDS_proceedWithUpgradeReboot {
            get {
                return ResourceManager.GetString("GIDS_proceedWithUpgradeReboot", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Processing files….
        /// </summary>
        public static string GIDS_PROCESSING_FILES {
            get {
                return ResourceManager.GetString("GIDS_PROCESSING_FILES", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Profile.
        /// </summary>
        public static string GIDS_profile {
            get {
                return ResourceManager.GetString("GIDS_profile", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Project.
        /// </summary>
        public static string GIDS_project {
            get {
                return ResourceManager.GetString("GIDS_project", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Use this button (or the CTRL-Space key) to view and interact with Project files (.ldpk).
        ///Project files are also revealed when they are expanded in %fileManagementMenuItem.
        ///Please collapse the Project in the file display and retry if you are having trouble doing something..
        /// </summary>
        public static string GIDS_projectContextMenuTooltip {
            get {
                return ResourceManager.GetString("GIDS_projectContextMenuTooltip", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Projected.
        /// </summary>
        public static string GIDS_projected {
            get {
                return ResourceManager.GetString("GIDS_projected", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Projected Dose.
        /// </summary>
        public static string GIDS_projectedDose {
            get {
                return ResourceManager.GetString("GIDS_projectedDose", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Expanding and collapsing folders will not alter which files are visible.
        /// </summary>
        public static string GIDS_ProjectOrganizingTip {
            get {
                return ResourceManager.GetString("GIDS_ProjectOrganizingTip", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Projects.
        /// </summary>
        public static string GIDS_projects {
            get {
                return ResourceManager.GetString("GIDS_projects", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Visiting this tab caused the project to collapse.
        /// </summary>
        public static string GIDS_ProjectWasCollapsed {
            get {
                return ResourceManager.GetString("GIDS_ProjectWasCollapsed", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Requested properties (if any) were successfully extracted from the property file.
        /// </summary>
        public static string GIDS_propertiesExtractedSuccessfully {
            get {
                return ResourceManager.GetString("GIDS_propertiesExtractedSuccessfully", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Some property file import issues occurred.
        /// </summary>
        public static string GIDS_propertiesExtractedWithErrors {
            get {
                return ResourceManager.GetString("GIDS_propertiesExtractedWithErrors", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Some property file issues were resolved before the import.
        /// </summary>
        public static string GIDS_propertiesExtractedWithIssues {
            get {
                return ResourceManager.GetString("GIDS_propertiesExtractedWithIssues", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No changes could be made to this firmware version and this property file..
        /// </summary>
        public static string GIDS_propertiesNotExtracted {
            get {
                return ResourceManager.GetString("GIDS_propertiesNotExtracted", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Property File(s).
        /// </summary>
        public static string GIDS_PROPERTY_FILES {
            get {
                return ResourceManager.GetString("GIDS_PROPERTY_FILES", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to PUSH.
        /// </summary>
        public static string GIDS_push {
            get {
                return ResourceManager.GetString("GIDS_push", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Pushing settings stops meter..
        /// </summary>
        public static string GIDS_pushingSettingsStopsMeter {
            get {
                return ResourceManager.GetString("GIDS_pushingSettingsStopsMeter", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Pushing Settings to.
        /// </summary>
        public static string GIDS_pushingSettingsTo {
            get {
                return ResourceManager.GetString("GIDS_pushingSettingsTo", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Pushing Settings to selected.
        /// </summary>
        public static string GIDS_pushingSettingsToSelected {
            get {
                return ResourceManager.GetString("GIDS_pushingSettingsToSelected", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Pushing to.
        /// </summary>
        public static string GIDS_pushingTo {
            get {
                return ResourceManager.GetString("GIDS_pushingTo", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Push Settings.
        /// </summary>
        public static string GIDS_pushSettings {
            get {
                return ResourceManager.GetString("GIDS_pushSettings", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Push to Meters allows you to copy all of the meter settings from the currently displayed unit to multiple Meters..
        /// </summary>
        public static string GIDS_PushSettingsHelpButtonToolTip {
            get {
                return ResourceManager.GetString("GIDS_PushSettingsHelpButtonToolTip", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Use 'Push to Meters' buttons to copy current settings to as many units as you want. This tool transfers these settings to units after test and cal, but NOT data..
        /// </summary>
        public static string GIDS_PushSettingsInstructions {
            get {
                return ResourceManager.GetString("GIDS_PushSettingsInstructions", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to *Legacy meter settings not supported* Push Settings to [Spartan-P, Spartan-A, IGM, Svantek] meters is not supported. This method disconnects the meter after communicating the settings, so Meter Switch should be used. Copy the source meter’s .gmc file, then import on the target meter..
        /// </summary>
        public static string GIDS_PushSettingsSpartanDisclaimer {
            get {
                return ResourceManager.GetString("GIDS_PushSettingsSpartanDisclaimer", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Use the Meter Switch button  or go to the Files tab and type CTRL+Space to open the Meter Switch window.
        ///Before doing these steps, disable security if applicable (see ‘Security Settings’ on the ‘PC Settings’ tab)..
        /// </summary>
        public static string GIDS_PushSettingsStep1 {
            get {
                return ResourceManager.GetString("GIDS_PushSettingsStep1", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Choose the type of Primary Channel upgrade. Just like Meter Switch,  the default is set to SLM, so only the SLM choice under  should be checked..
        /// </summary>
        public static string GIDS_PushSettingsStep2 {
            get {
                return ResourceManager.GetString("GIDS_PushSettingsStep2", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Using the Meter switch dialog, choose which settings are to be pushed to the target devices. If the settings to be pushed are not from a .GMC, select which particular settings are to be pushed using the  dropdown at the top right, set them using the usual controls below it, then use the  Send button at lower left..
        /// </summary>
        public static string GIDS_PushSettingsStep3 {
            get {
                return ResourceManager.GetString("GIDS_PushSettingsStep3", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Click   and select the files, or drag and drop the files onto the Meter Switch window to select the Settings File(.gmc)..
        /// </summary>
        public static string GIDS_PushSettingsStep4 {
            get {
                return ResourceManager.GetString("GIDS_PushSettingsStep4", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Click the checkbox in the header row  to select all visible meters, or select individual target meters by checking their boxes below (may need scroll down to see all available devices).  The active (displayed) meter should not be selected..
        /// </summary>
        public static string GIDS_PushSettingsStep5 {
            get {
                return ResourceManager.GetString("GIDS_PushSettingsStep5", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Simultaneously push the settings to multiple devices by clicking . .
        /// </summary>
        public static string GIDS_PushSettingsStep6 {
            get {
                return ResourceManager.GetString("GIDS_PushSettingsStep6", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Settings pushed to all selected Meters.
        /// </summary>
        public static string GIDS_pushSettingsToAllComplete {
            get {
                return ResourceManager.GetString("GIDS_pushSettingsToAllComplete", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Push Settings to Meters button (CTRL-Space)....
        /// </summary>
        public static string GIDS_PushSettingsTooltip {
            get {
                return ResourceManager.GetString("GIDS_PushSettingsTooltip", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Push Settings to Selected.
        /// </summary>
        public static string GIDS_pushSettingsToSelected {
            get {
                return ResourceManager.GetString("GIDS_pushSettingsToSelected", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Determines the type of Primary Channel measurements to be stored in the Meter  (or project): use SLM for all measurements..
        /// </summary>
        public static string GIDS_PushSettingsUIElement1 {
            get {
                return ResourceManager.GetString("GIDS_PushSettingsUIElement1", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Is where the settings originate and the settings are pushed from..
        /// </summary>
        public static string GIDS_PushSettingsUIElement2 {
            get {
                return ResourceManager.GetString("GIDS_PushSettingsUIElement2", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to For all the other steps see the GeoPro user guide..
        /// </summary>
        public static string GIDS_PushSettingsUIElement3 {
            get {
                return ResourceManager.GetString("GIDS_PushSettingsUIElement3", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to If not sending settings from an open GMC, you select the type of settings to push from the dropdown..
        /// </summary>
        public static string GIDS_PushSettingsUIElement4 {
            get {
                return ResourceManager.GetString("GIDS_PushSettingsUIElement4", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Source for settings to be pushed, must be a .GMC (unused with Push Settings tool)..
        /// </summary>
        public static string GIDS_PushSettingsUIElement5 {
            get {
                return ResourceManager.GetString("GIDS_PushSettingsUIElement5", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to All available Meters (with each one’s Port, Device, and Firmware).  You can check all or individual meters, and scroll to see all available meters and order the list by clicking the column headings..
        /// </summary>
        public static string GIDS_PushSettingsUIElement6 {
            get {
                return ResourceManager.GetString("GIDS_PushSettingsUIElement6", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Upon clicking Send, the meter list will become disabled and you can click Cancel to stop pushing settings..
        /// </summary>
        public static string GIDS_PushSettingsUIElement7 {
            get {
                return ResourceManager.GetString("GIDS_PushSettingsUIElement7", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This provides a way of pushing a non-open GMC’s settings to other meters..
        /// </summary>
        public static string GIDS_PushSettingsUIElementDescription {
            get {
                return ResourceManager.GetString("GIDS_PushSettingsUIElementDescription", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Push to Meters.
        /// </summary>
        public static string GIDS_pushToMeters {
            get {
                return ResourceManager.GetString("GIDS_pushToMeters", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Quality.
        /// </summary>
        public static string GIDS_quality {
            get {
                return ResourceManager.GetString("GIDS_quality", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Qualty indicators: (pos + neg)/2, (top–bottom)/2, S/N, top to bottom.
        /// </summary>
        public static string GIDS_qualityIndicatorLegend {
            get {
                return ResourceManager.GetString("GIDS_qualityIndicatorLegend", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Question.
        /// </summary>
        public static string GIDS_QUESTION {
            get {
                return ResourceManager.GetString("GIDS_QUESTION", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mode.
        /// </summary>
        public static string GIDS_RA_MODE {
            get {
                return ResourceManager.GetString("GIDS_RA_MODE", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to OBA feature must be licensed to enable Rain and OBA Metrics..
        /// </summary>
        public static string GIDS_RA_REQUIRES_OBA {
            get {
                return ResourceManager.GetString("GIDS_RA_REQUIRES_OBA", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to %RAIN_ACCUM_ABBREV%.
        /// </summary>
        public static string GIDS_rainAccum_abbrev {
            get {
                return ResourceManager.GetString("GIDS_rainAccum_abbrev", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rain Accumulation.
        /// </summary>
        public static string GIDS_rainAccumulation {
            get {
                return ResourceManager.GetString("GIDS_rainAccumulation", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rain Duration.
        /// </summary>
        public static string GIDS_rainDuration {
            get {
                return ResourceManager.GetString("GIDS_rainDuration", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to %RAIN_DUR_ABBREV%.
        /// </summary>
        public static string GIDS_rainDuration_abbrev {
            get {
                return ResourceManager.GetString("GIDS_rainDuration_abbrev", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rain Maximum Rate.
        /// </summary>
        public static string GIDS_rainMaxIntensity {
            get {
                return ResourceManager.GetString("GIDS_rainMaxIntensity", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rain Maximum Rate.
        /// </summary>
        public static string GIDS_rainMaxRate {
            get {
                return ResourceManager.GetString("GIDS_rainMaxRate", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Range.
        /// </summary>
        public static string GIDS_range {
            get {
                return ResourceManager.GetString("GIDS_range", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Range Data Sample.
        /// </summary>
        public static string GIDS_rangeData {
            get {
                return ResourceManager.GetString("GIDS_rangeData", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The OBA data is not valid. Therefore, your Rain and OBA Metrics will not be included..
        /// </summary>
        public static string GIDS_RaObaDataInvalid {
            get {
                return ResourceManager.GetString("GIDS_RaObaDataInvalid", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Raw files were saved successfully, but somehow not processed. Please try again..
        /// </summary>
        public static string GIDS_RAW_FILES_SAVED_NOT_PROCESSED {
            get {
                return ResourceManager.GetString("GIDS_RAW_FILES_SAVED_NOT_PROCESSED", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Hiss.
        /// </summary>
        public static string GIDS_RcClassHiss {
            get {
                return ResourceManager.GetString("GIDS_RcClassHiss", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Neutral.
        /// </summary>
        public static string GIDS_RcClassNeutral {
            get {
                return ResourceManager.GetString("GIDS_RcClassNeutral", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rattle.
        /// </summary>
        public static string GIDS_RcClassRattle {
            get {
                return ResourceManager.GetString("GIDS_RcClassRattle", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Rumble.
        /// </summary>
        public static string GIDS_RcClassRumble {
            get {
                return ResourceManager.GetString("GIDS_RcClassRumble", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The cached file list returned unexpected results..
        /// </summary>
        public static string GIDS_READ_FILE_LIST_ERROR {
            get {
                return ResourceManager.GetString("GIDS_READ_FILE_LIST_ERROR", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Read-Only.
        /// </summary>
        public static string GIDS_ReadOnly {
            get {
                return ResourceManager.GetString("GIDS_ReadOnly", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please source firmware update package with care, as only signed firmware update packages.
        ///(a %FW_RELEASE_EXT% extension) are guaranteed to be functional. .
        /// </summary>
        public static string GIDS_reallyWantToUpgradeFirmware {
            get {
                return ResourceManager.GetString("GIDS_reallyWantToUpgradeFirmware", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Reboot.
        /// </summary>
        public static string GIDS_Reboot {
            get {
                return ResourceManager.GetString("GIDS_Reboot", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Meter did not acknowledge remote reboot command..
        /// </summary>
        public static string GIDS_REBOOT_COMMAND_ERROR {
            get {
                return ResourceManager.GetString("GIDS_REBOOT_COMMAND_ERROR", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Reboot Meter.
        /// </summary>
        public static string GIDS_REBOOT_METER {
            get {
                return ResourceManager.GetString("GIDS_REBOOT_METER", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Reboot Meter.
        /// </summary>
        public static string GIDS_rebootMeter {
            get {
                return ResourceManager.GetString("GIDS_rebootMeter", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Reboot Meter/Module/OS now?.
        /// </summary>
        public static string GIDS_rebootYesNo {
            get {
                return ResourceManager.GetString("GIDS_rebootYesNo", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to To re-connect:.
        ///.
        ///.
        ///• return to your wireless area, and, using your mobile device’s Settings application, connect back to the %ACCESS_POINT% network.
        ///.
        ///• if need be, launch GeoPro Mobile 5.1 on your mobile device..
        /// </summary>
        public static string GIDS_reconnectToAccessPoint {
            get {
                return ResourceManager.GetString("GIDS_reconnectToAccessPoint", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Record.
        /// </summary>
        public static string GIDS_record {
            get {
                return ResourceManager.GetString("GIDS_record", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Record.
        /// </summary>
        public static string GIDS_recordNum {
            get {
                return ResourceManager.GetString("GIDS_recordNum", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to records.
        /// </summary>
        public static string GIDS_RECORDS {
            get {
                return ResourceManager.GetString("GIDS_RECORDS", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The selected records have different test groups, and cannot be merged..
        /// </summary>
        public static string GIDS_recordsCannotBeMerged {
            get {
                return ResourceManager.GetString("GIDS_recordsCannotBeMerged", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Records marked too large or exhausted (see details).
        /// </summary>
        public static string GIDS_recordsMarkedTooLarge {
            get {
                return ResourceManager.GetString("GIDS_recordsMarkedTooLarge", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Record Type.
        /// </summary>
        public static string GIDS_recordType {
            get {
                return ResourceManager.GetString("GIDS_recordType", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Recovering from unfinished DFU update cmd.
        /// </summary>
        public static string GIDS_RecoveringDfuUpdate {
            get {
                return ResourceManager.GetString("GIDS_RecoveringDfuUpdate", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Recovering from unfinished DFU update cmd ({0}%).
        /// </summary>
        public static string GIDS_RecoveringDfuUpdatePercent {
            get {
                return ResourceManager.GetString("GIDS_RecoveringDfuUpdatePercent", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Recovery of unfinished update command _FAILED_. Meter appears to be already in DFU mode..
        /// </summary>
        public static string GIDS_RecoveringMeterAlreadyInDfu {
            get {
                return ResourceManager.GetString("GIDS_RecoveringMeterAlreadyInDfu", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Reference.
        /// </summary>
        public static string GIDS_reference {
            get {
                return ResourceManager.GetString("GIDS_reference", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Refresh.
        /// </summary>
        public static string GIDS_refresh {
            get {
                return ResourceManager.GetString("GIDS_refresh", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Metrics processing finished.
        /// </summary>
        public static string GIDS_REFRESH_FILE_METRICS_DONE {
            get {
                return ResourceManager.GetString("GIDS_REFRESH_FILE_METRICS_DONE", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to %refreshFileMetrics%.
        /// </summary>
        public static string GIDS_REFRESH_FILE_METRICS_DONE_TITLE {
            get {
                return ResourceManager.GetString("GIDS_REFRESH_FILE_METRICS_DONE_TITLE", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to %refreshFileMetrics%.
        /// </summary>
        public static string GIDS_REFRESH_FILE_METRICS_TITLE {
            get {
                return ResourceManager.GetString("GIDS_REFRESH_FILE_METRICS_TITLE", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Metrics processing in-progress..
        /// </summary>
        public static string GIDS_REFRESH_FILE_METRICS_WARNING {
            get {
                return ResourceManager.GetString("GIDS_REFRESH_FILE_METRICS_WARNING", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Refresh Status.
        /// </summary>
        public static string GIDS_refreshStatus {
            get {
                return ResourceManager.GetString("GIDS_refreshStatus", resourceCulture)!;
            }
        }
        
        public static string GIDS_regressionLine {
            get {
                return ResourceManager.GetString("GIDS_regressionLine", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Regression Range.
        /// </summary>
        public static string GIDS_regressionRange {
            get {
                return ResourceManager.GetString("GIDS_regressionRange", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Regression will not calculate anything, if graph does not display at least 2 non-OL data points..
        /// </summary>
        public static string GIDS_regressionRangeTooltip {
            get {
                return ResourceManager.GetString("GIDS_regressionRangeTooltip", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to %RH_MAX%.
        /// </summary>
        public static string GIDS_relativeHumidityMax {
            get {
                return ResourceManager.GetString("GIDS_relativeHumidityMax", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to %RH_MIN%.
        /// </summary>
        public static string GIDS_relativeHumidityMin {
            get {
                return ResourceManager.GetString("GIDS_relativeHumidityMin", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Release history.
        /// </summary>
        public static string GIDS_ReleaseHistory {
            get {
                return ResourceManager.GetString("GIDS_ReleaseHistory", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Remember Me.
        /// </summary>
        public static string GIDS_rememberMe {
            get {
                return ResourceManager.GetString("GIDS_rememberMe", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Remote.
        /// </summary>
        public static string GIDS_remote {
            get {
                return ResourceManager.GetString("GIDS_remote", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Remote Communication.
        /// </summary>
        public static string GIDS_RemoteCommunication {
            get {
                return ResourceManager.GetString("GIDS_RemoteCommunication", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to *Remote Viewing enabled* The meter supports a higher feature set than your client can support..
        /// </summary>
        public static string GIDS_RemoteViewerMismatchFwNewer {
            get {
                return ResourceManager.GetString("GIDS_RemoteViewerMismatchFwNewer", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to *Remote Viewing enabled* The meter only supports an earlier feature set than is available through your client. Metrics Tables and any Project features will not function..
        /// </summary>
        public static string GIDS_RemoteViewerMismatchFwOlder {
            get {
                return ResourceManager.GetString("GIDS_RemoteViewerMismatchFwOlder", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Remote Viewing Compatibility Issue.
        /// </summary>
        public static string GIDS_RemoteViewerMismatchTitle {
            get {
                return ResourceManager.GetString("GIDS_RemoteViewerMismatchTitle", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please update meter/module firmware to %FW_RELEASE_NUMBER% (see Device Manager).
        ///.
        /// </summary>
        public static string GIDS_RemoteViewerMismatchUpdateFw {
            get {
                return ResourceManager.GetString("GIDS_RemoteViewerMismatchUpdateFw", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please update %PRODUCT_NAME% desktop software (for new features) to %FW_RELEASE_NO_V_PREFIX%..
        /// </summary>
        public static string GIDS_RemoteViewerMismatchUpdateG4 {
            get {
                return ResourceManager.GetString("GIDS_RemoteViewerMismatchUpdateG4", resourceCulture)!;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to To install updates, remote viewing must be disabled. Please use USB..
        /// </summary>
        public static string GIDS_RemoteViewNeedsUsbConnection {
            get {
                return ResourceManager.GetString("GIDS_RemoteViewNeedsUsbConnection", resourceCulture)!;
            }
        }
    }
}
