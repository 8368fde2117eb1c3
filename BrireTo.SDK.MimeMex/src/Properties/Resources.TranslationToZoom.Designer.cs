namespace BrireTo.SDK.MimeMex.Properties {
    public partial class Resources {
        
        public static string GIDS_TRANSLATION_INVALID_FILESIZE {
            get {
                return ResourceManager.GetString("GIDS_TRANSLATION_INVALID_FILESIZE", resourceCulture);
            }
        }
        
        public static string GIDS_TRANSLATION_INVALID_JSON {
            get {
                return ResourceManager.GetString("GIDS_TRANSLATION_INVALID_JSON", resourceCulture);
            }
        }
        
        public static string GIDS_TRANSLATION_OUTOFMEMORY {
            get {
                return ResourceManager.GetString("GIDS_TRANSLATION_OUTOFMEMORY", resourceCulture);
            }
        }
        
        public static string GIDS_TRANSLATION_SUCCESSFUL {
            get {
                return ResourceManager.GetString("GIDS_TRANSLATION_SUCCESSFUL", resourceCulture);
            }
        }
        
        public static string GIDS_triedToSet {
            get {
                return ResourceManager.GetString("GIDS_triedToSet", resourceCulture);
            }
        }
        
        public static string GIDS_Trigger {
            get {
                return ResourceManager.GetString("GIDS_Trigger", resourceCulture);
            }
        }
        
        public static string GIDS_triggerLevel {
            get {
                return ResourceManager.GetString("GIDS_triggerLevel", resourceCulture);
            }
        }
        
        public static string GIDS_triggerMethod {
            get {
                return ResourceManager.GetString("GIDS_triggerMethod", resourceCulture);
            }
        }
        
        public static string GIDS_triggerSource {
            get {
                return ResourceManager.GetString("GIDS_triggerSource", resourceCulture);
            }
        }
        
        public static string GIDS_trigLevel {
            get {
                return ResourceManager.GetString("GIDS_trigLevel", resourceCulture);
            }
        }
        
        public static string GIDS_trigSource {
            get {
                return ResourceManager.GetString("GIDS_trigSource", resourceCulture);
            }
        }
        
        public static string GIDS_twaProjected {
            get {
                return ResourceManager.GetString("GIDS_twaProjected", resourceCulture);
            }
        }
        
        public static string GIDS_type {
            get {
                return ResourceManager.GetString("GIDS_type", resourceCulture);
            }
        }
        
        public static string GIDS_UNABLE_TO_CONNECT {
            get {
                return ResourceManager.GetString("GIDS_UNABLE_TO_CONNECT", resourceCulture);
            }
        }
        
        public static string GIDS_UNABLE_TO_GET_TONALITY_DATA {
            get {
                return ResourceManager.GetString("GIDS_UNABLE_TO_GET_TONALITY_DATA", resourceCulture);
            }
        }
        
        public static string GIDS_UNABLE_TO_PLAY {
            get {
                return ResourceManager.GetString("GIDS_UNABLE_TO_PLAY", resourceCulture);
            }
        }
        
        public static string GIDS_UNABLE_TO_SAVE {
            get {
                return ResourceManager.GetString("GIDS_UNABLE_TO_SAVE", resourceCulture);
            }
        }
        
        public static string GIDS_UnableRecoverMeterInDfuNoFile {
            get {
                return ResourceManager.GetString("GIDS_UnableRecoverMeterInDfuNoFile", resourceCulture);
            }
        }
        
        public static string GIDS_UnableToAssignDriveLetter {
            get {
                return ResourceManager.GetString("GIDS_UnableToAssignDriveLetter", resourceCulture);
            }
        }
        
        public static string GIDS_UnableToConnect {
            get {
                return ResourceManager.GetString("GIDS_UnableToConnect", resourceCulture);
            }
        }
        
        public static string GIDS_UnableToConnectAfterReboot {
            get {
                return ResourceManager.GetString("GIDS_UnableToConnectAfterReboot", resourceCulture);
            }
        }
        
        public static string GIDS_UnableToDetectValidFirmwareFile {
            get {
                return ResourceManager.GetString("GIDS_UnableToDetectValidFirmwareFile", resourceCulture);
            }
        }
        
        public static string GIDS_UnableToEnterDFUFromBLE {
            get {
                return ResourceManager.GetString("GIDS_UnableToEnterDFUFromBLE", resourceCulture);
            }
        }
        
        public static string GIDS_UnableToEnterDFUMode {
            get {
                return ResourceManager.GetString("GIDS_UnableToEnterDFUMode", resourceCulture);
            }
        }
        
        public static string GIDS_UnableToEnterMassStorageMode {
            get {
                return ResourceManager.GetString("GIDS_UnableToEnterMassStorageMode", resourceCulture);
            }
        }
        
        public static string GIDS_UnableToLoginForUpdate {
            get {
                return ResourceManager.GetString("GIDS_UnableToLoginForUpdate", resourceCulture);
            }
        }
        
        public static string GIDS_unableToOpenFile {
            get {
                return ResourceManager.GetString("GIDS_unableToOpenFile", resourceCulture);
            }
        }
        
        public static string GIDS_unableToReadParseFile {
            get {
                return ResourceManager.GetString("GIDS_unableToReadParseFile", resourceCulture);
            }
        }
        
        public static string GIDS_UnableToReconnect {
            get {
                return ResourceManager.GetString("GIDS_UnableToReconnect", resourceCulture);
            }
        }
        
        public static string GIDS_UnableToSetMeterStateTo {
            get {
                return ResourceManager.GetString("GIDS_UnableToSetMeterStateTo", resourceCulture);
            }
        }
        
        public static string GIDS_UnableToUpdate {
            get {
                return ResourceManager.GetString("GIDS_UnableToUpdate", resourceCulture);
            }
        }
        
        public static string GIDS_unassigned {
            get {
                return ResourceManager.GetString("GIDS_unassigned", resourceCulture);
            }
        }
        
        public static string GIDS_Uncertainty {
            get {
                return ResourceManager.GetString("GIDS_Uncertainty", resourceCulture);
            }
        }
        
        public static string GIDS_under {
            get {
                return ResourceManager.GetString("GIDS_under", resourceCulture);
            }
        }
        
        public static string GIDS_underrange {
            get {
                return ResourceManager.GetString("GIDS_underrange", resourceCulture);
            }
        }
        
        public static string GIDS_underRangeLimit {
            get {
                return ResourceManager.GetString("GIDS_underRangeLimit", resourceCulture);
            }
        }
        
        public static string GIDS_underRangePeak {
            get {
                return ResourceManager.GetString("GIDS_underRangePeak", resourceCulture);
            }
        }
        
        public static string GIDS_Undo {
            get {
                return ResourceManager.GetString("GIDS_Undo", resourceCulture);
            }
        }
        
        public static string GIDS_undoBand {
            get {
                return ResourceManager.GetString("GIDS_undoBand", resourceCulture);
            }
        }
        
        public static string GIDS_unhide {
            get {
                return ResourceManager.GetString("GIDS_unhide", resourceCulture);
            }
        }
        
        public static string GIDS_unhideCancelButtonTooltip {
            get {
                return ResourceManager.GetString("GIDS_unhideCancelButtonTooltip", resourceCulture);
            }
        }
        
        public static string GIDS_unhideMeterButtonTooltip {
            get {
                return ResourceManager.GetString("GIDS_unhideMeterButtonTooltip", resourceCulture);
            }
        }
        
        public static string GIDS_unhideMeterListTooltip {
            get {
                return ResourceManager.GetString("GIDS_unhideMeterListTooltip", resourceCulture);
            }
        }
        
        public static string GIDS_unhideOkayButtonTooltip {
            get {
                return ResourceManager.GetString("GIDS_unhideOkayButtonTooltip", resourceCulture);
            }
        }
        
        public static string GIDS_UniqueFileId {
            get {
                return ResourceManager.GetString("GIDS_UniqueFileId", resourceCulture);
            }
        }
        
        public static string GIDS_UniqueMeter {
            get {
                return ResourceManager.GetString("GIDS_UniqueMeter", resourceCulture);
            }
        }
        
        public static string GIDS_UniqueMeterTip {
            get {
                return ResourceManager.GetString("GIDS_UniqueMeterTip", resourceCulture);
            }
        }
        
        public static string GIDS_units {
            get {
                return ResourceManager.GetString("GIDS_units", resourceCulture);
            }
        }
        
        public static string GIDS_UNKNOWN {
            get {
                return ResourceManager.GetString("GIDS_UNKNOWN", resourceCulture);
            }
        }
        
        public static string GIDS_UnknownDfuRecovery {
            get {
                return ResourceManager.GetString("GIDS_UnknownDfuRecovery", resourceCulture);
            }
        }
        
        public static string GIDS_UnknownMeterInDfuMode {
            get {
                return ResourceManager.GetString("GIDS_UnknownMeterInDfuMode", resourceCulture);
            }
        }
        
        public static string GIDS_UNLOCK_CODE {
            get {
                return ResourceManager.GetString("GIDS_UNLOCK_CODE", resourceCulture);
            }
        }
        
        public static string GIDS_Unqualified {
            get {
                return ResourceManager.GetString("GIDS_Unqualified", resourceCulture);
            }
        }
        
        public static string GIDS_UNSAVED_DATA_WARNING {
            get {
                return ResourceManager.GetString("GIDS_UNSAVED_DATA_WARNING", resourceCulture);
            }
        }
        
        public static string GIDS_Unstable {
            get {
                return ResourceManager.GetString("GIDS_Unstable", resourceCulture);
            }
        }
        
        public static string GIDS_Unsupported {
            get {
                return ResourceManager.GetString("GIDS_Unsupported", resourceCulture);
            }
        }
        
        public static string GIDS_UNSUPPORTED_METER {
            get {
                return ResourceManager.GetString("GIDS_UNSUPPORTED_METER", resourceCulture);
            }
        }
        
        public static string GIDS_UPDATE_COMPLETE {
            get {
                return ResourceManager.GetString("GIDS_UPDATE_COMPLETE", resourceCulture);
            }
        }
        
        public static string GIDS_UPDATE_SETTINGS {
            get {
                return ResourceManager.GetString("GIDS_UPDATE_SETTINGS", resourceCulture);
            }
        }
        
        public static string GIDS_UPDATE_TIME {
            get {
                return ResourceManager.GetString("GIDS_UPDATE_TIME", resourceCulture);
            }
        }
        
        public static string GIDS_update831 {
            get {
                return ResourceManager.GetString("GIDS_update831", resourceCulture);
            }
        }
        
        public static string GIDS_update831IntEt {
            get {
                return ResourceManager.GetString("GIDS_update831IntEt", resourceCulture);
            }
        }
        
        public static string GIDS_UpdateAllSelectedMeters {
            get {
                return ResourceManager.GetString("GIDS_UpdateAllSelectedMeters", resourceCulture);
            }
        }
        
        public static string GIDS_UpdateAllTooltip {
            get {
                return ResourceManager.GetString("GIDS_UpdateAllTooltip", resourceCulture);
            }
        }
        
        public static string GIDS_updateCancelled {
            get {
                return ResourceManager.GetString("GIDS_updateCancelled", resourceCulture);
            }
        }
        
        public static string GIDS_UpdateCheckFailure {
            get {
                return ResourceManager.GetString("GIDS_UpdateCheckFailure", resourceCulture);
            }
        }
        
        public static string GIDS_UpdateCollapseProjectWarning {
            get {
                return ResourceManager.GetString("GIDS_UpdateCollapseProjectWarning", resourceCulture);
            }
        }
        
        public static string GIDS_updateComplete {
            get {
                return ResourceManager.GetString("GIDS_updateComplete", resourceCulture);
            }
        }
        
        public static string GIDS_UpdateDownloadFailure {
            get {
                return ResourceManager.GetString("GIDS_UpdateDownloadFailure", resourceCulture);
            }
        }
        
        public static string GIDS_UpdateInProgress {
            get {
                return ResourceManager.GetString("GIDS_UpdateInProgress", resourceCulture);
            }
        }
        
        public static string GIDS_UpdatingBLE {
            get {
                return ResourceManager.GetString("GIDS_UpdatingBLE", resourceCulture);
            }
        }
        
        public static string GIDS_updatingFirmware {
            get {
                return ResourceManager.GetString("GIDS_updatingFirmware", resourceCulture);
            }
        }
        
        public static string GIDS_updatingOptions {
            get {
                return ResourceManager.GetString("GIDS_updatingOptions", resourceCulture);
            }
        }
        
        public static string GIDS_UPGRADE_PROCESS_UNABLE_TO_LAUNCH {
            get {
                return ResourceManager.GetString("GIDS_UPGRADE_PROCESS_UNABLE_TO_LAUNCH", resourceCulture);
            }
        }
        
        public static string GIDS_UPGRADE_RECOMM_TITLE {
            get {
                return ResourceManager.GetString("GIDS_UPGRADE_RECOMM_TITLE", resourceCulture);
            }
        }
        
        public static string GIDS_UPGRADE_RECOMMENDED {
            get {
                return ResourceManager.GetString("GIDS_UPGRADE_RECOMMENDED", resourceCulture);
            }
        }
        
        public static string GIDS_UPGRADE_REQUIRED {
            get {
                return ResourceManager.GetString("GIDS_UPGRADE_REQUIRED", resourceCulture);
            }
        }
        
        public static string GIDS_upgradeAlreadyInProgress {
            get {
                return ResourceManager.GetString("GIDS_upgradeAlreadyInProgress", resourceCulture);
            }
        }
        
        public static string GIDS_upgradeFirmware {
            get {
                return ResourceManager.GetString("GIDS_upgradeFirmware", resourceCulture);
            }
        }
        
        public static string GIDS_upgradeFirmwareDisabledTooltip {
            get {
                return ResourceManager.GetString("GIDS_upgradeFirmwareDisabledTooltip", resourceCulture);
            }
        }
        
        public static string GIDS_upgradeFirmwareFileMenuItem {
            get {
                return ResourceManager.GetString("GIDS_upgradeFirmwareFileMenuItem", resourceCulture);
            }
        }
        
        public static string GIDS_upgradeFirmwareTooltip {
            get {
                return ResourceManager.GetString("GIDS_upgradeFirmwareTooltip", resourceCulture);
            }
        }
        
        public static string GIDS_upgradeHvm100 {
            get {
                return ResourceManager.GetString("GIDS_upgradeHvm100", resourceCulture);
            }
        }
        
        public static string GIDS_upgradeInProgress {
            get {
                return ResourceManager.GetString("GIDS_upgradeInProgress", resourceCulture);
            }
        }
        
        public static string GIDS_upgradeIntEtTooltip {
            get {
                return ResourceManager.GetString("GIDS_upgradeIntEtTooltip", resourceCulture);
            }
        }
        
        public static string GIDS_UpgradeLog {
            get {
                return ResourceManager.GetString("GIDS_UpgradeLog", resourceCulture);
            }
        }
        
        public static string GIDS_upgradeSuccessful {
            get {
                return ResourceManager.GetString("GIDS_upgradeSuccessful", resourceCulture);
            }
        }
        
        public static string GIDS_Upgrading {
            get {
                return ResourceManager.GetString("GIDS_Upgrading", resourceCulture);
            }
        }
        
        public static string GIDS_upgradingFirmware {
            get {
                return ResourceManager.GetString("GIDS_upgradingFirmware", resourceCulture);
            }
        }
        
        public static string GIDS_UPLOAD {
            get {
                return ResourceManager.GetString("GIDS_UPLOAD", resourceCulture);
            }
        }
        
        public static string GIDS_UPLOAD_CERT_ALLOWED_TOOLTIP {
            get {
                return ResourceManager.GetString("GIDS_UPLOAD_CERT_ALLOWED_TOOLTIP", resourceCulture);
            }
        }
        
        public static string GIDS_UPLOAD_CERT_TOOLTIP {
            get {
                return ResourceManager.GetString("GIDS_UPLOAD_CERT_TOOLTIP", resourceCulture);
            }
        }
        
        public static string GIDS_UPLOAD_CSR_ALLOWED_TOOLTIP {
            get {
                return ResourceManager.GetString("GIDS_UPLOAD_CSR_ALLOWED_TOOLTIP", resourceCulture);
            }
        }
        
        public static string GIDS_UPLOAD_CSR_TOOLTIP {
            get {
                return ResourceManager.GetString("GIDS_UPLOAD_CSR_TOOLTIP", resourceCulture);
            }
        }
        
        public static string GIDS_UPLOAD_EMAIL_CERT {
            get {
                return ResourceManager.GetString("GIDS_UPLOAD_EMAIL_CERT", resourceCulture);
            }
        }
        
        public static string GIDS_UPLOAD_FILE_NAME {
            get {
                return ResourceManager.GetString("GIDS_UPLOAD_FILE_NAME", resourceCulture);
            }
        }
        
        public static string GIDS_UPLOAD_FILE_PATH {
            get {
                return ResourceManager.GetString("GIDS_UPLOAD_FILE_PATH", resourceCulture);
            }
        }
        
        public static string GIDS_UPLOAD_SECURE_AUTH_FILE {
            get {
                return ResourceManager.GetString("GIDS_UPLOAD_SECURE_AUTH_FILE", resourceCulture);
            }
        }
        
        public static string GIDS_UPLOAD_SECURE_CERT {
            get {
                return ResourceManager.GetString("GIDS_UPLOAD_SECURE_CERT", resourceCulture);
            }
        }
        
        public static string GIDS_UploadComplete {
            get {
                return ResourceManager.GetString("GIDS_UploadComplete", resourceCulture);
            }
        }
        
        public static string GIDS_uploadFirmware {
            get {
                return ResourceManager.GetString("GIDS_uploadFirmware", resourceCulture);
            }
        }
        
        public static string GIDS_uploadFirmwareOptions {
            get {
                return ResourceManager.GetString("GIDS_uploadFirmwareOptions", resourceCulture);
            }
        }
        
        public static string GIDS_uploadingFile {
            get {
                return ResourceManager.GetString("GIDS_uploadingFile", resourceCulture);
            }
        }
        
        public static string GIDS_UploadingFirmware {
            get {
                return ResourceManager.GetString("GIDS_UploadingFirmware", resourceCulture);
            }
        }
        
        public static string GIDS_uploadOptions {
            get {
                return ResourceManager.GetString("GIDS_uploadOptions", resourceCulture);
            }
        }
        
        public static string GIDS_uploadOptionsDisabledTooltip {
            get {
                return ResourceManager.GetString("GIDS_uploadOptionsDisabledTooltip", resourceCulture);
            }
        }
        
        public static string GIDS_UploadOptionsToMultipleMeters {
            get {
                return ResourceManager.GetString("GIDS_UploadOptionsToMultipleMeters", resourceCulture);
            }
        }
        
        public static string GIDS_uploadOptionsTooltip {
            get {
                return ResourceManager.GetString("GIDS_uploadOptionsTooltip", resourceCulture);
            }
        }
        
        public static string GIDS_UptoDate {
            get {
                return ResourceManager.GetString("GIDS_UptoDate", resourceCulture);
            }
        }
        
        public static string GIDS_USB_DRIVE {
            get {
                return ResourceManager.GetString("GIDS_USB_DRIVE", resourceCulture);
            }
        }
        
        public static string GIDS_USB_GONE_NEED_AUTH {
            get {
                return ResourceManager.GetString("GIDS_USB_GONE_NEED_AUTH", resourceCulture);
            }
        }
        
        public static string GIDS_USB_VOLTAGE {
            get {
                return ResourceManager.GetString("GIDS_USB_VOLTAGE", resourceCulture);
            }
        }
        
        public static string GIDS_usbDriveImportFileMenuItem {
            get {
                return ResourceManager.GetString("GIDS_usbDriveImportFileMenuItem", resourceCulture);
            }
        }
        
        public static string GIDS_usbDriveImportFileMenuTooltip {
            get {
                return ResourceManager.GetString("GIDS_usbDriveImportFileMenuTooltip", resourceCulture);
            }
        }
        
        public static string GIDS_usbFault {
            get {
                return ResourceManager.GetString("GIDS_usbFault", resourceCulture);
            }
        }
        
        public static string GIDS_UsbNotReady {
            get {
                return ResourceManager.GetString("GIDS_UsbNotReady", resourceCulture);
            }
        }
        
        public static string GIDS_USE_CMDLINE_NAMES {
            get {
                return ResourceManager.GetString("GIDS_USE_CMDLINE_NAMES", resourceCulture);
            }
        }
        
        public static string GIDS_USE_CMDLINE_NAMES_TIP {
            get {
                return ResourceManager.GetString("GIDS_USE_CMDLINE_NAMES_TIP", resourceCulture);
            }
        }
        
        public static string GIDS_useCmdLineDefaultFileName {
            get {
                return ResourceManager.GetString("GIDS_useCmdLineDefaultFileName", resourceCulture);
            }
        }
        
        public static string GIDS_useCmdLineDefaultFileNameTooltip {
            get {
                return ResourceManager.GetString("GIDS_useCmdLineDefaultFileNameTooltip", resourceCulture);
            }
        }
        
        public static string GIDS_UseDefaultPort {
            get {
                return ResourceManager.GetString("GIDS_UseDefaultPort", resourceCulture);
            }
        }
        
        public static string GIDS_UseDefaultPortToolTip {
            get {
                return ResourceManager.GetString("GIDS_UseDefaultPortToolTip", resourceCulture);
            }
        }
        
        public static string GIDS_UseDeviceSetting {
            get {
                return ResourceManager.GetString("GIDS_UseDeviceSetting", resourceCulture);
            }
        }
        
        public static string GIDS_USER {
            get {
                return ResourceManager.GetString("GIDS_USER", resourceCulture);
            }
        }
        
        public static string GIDS_USER_EXPERIENCE {
            get {
                return ResourceManager.GetString("GIDS_USER_EXPERIENCE", resourceCulture);
            }
        }
        
        public static string GIDS_userDefinedName {
            get {
                return ResourceManager.GetString("GIDS_userDefinedName", resourceCulture);
            }
        }
        
        public static string GIDS_userEmail {
            get {
                return ResourceManager.GetString("GIDS_userEmail", resourceCulture);
            }
        }
        
        public static string GIDS_userEmailToSendFrom {
            get {
                return ResourceManager.GetString("GIDS_userEmailToSendFrom", resourceCulture);
            }
        }
        
        public static string GIDS_userEmailToSendFromToolTip {
            get {
                return ResourceManager.GetString("GIDS_userEmailToSendFromToolTip", resourceCulture);
            }
        }
        
        public static string GIDS_UserFieldLabel {
            get {
                return ResourceManager.GetString("GIDS_UserFieldLabel", resourceCulture);
            }
        }
        
        public static string GIDS_UserFieldToolTip {
            get {
                return ResourceManager.GetString("GIDS_UserFieldToolTip", resourceCulture);
            }
        }
        
        public static string GIDS_userGuide {
            get {
                return ResourceManager.GetString("GIDS_userGuide", resourceCulture);
            }
        }
        
        public static string GIDS_UseSecureComm {
            get {
                return ResourceManager.GetString("GIDS_UseSecureComm", resourceCulture);
            }
        }
        
        public static string GIDS_UseSecureCommToolTip {
            get {
                return ResourceManager.GetString("GIDS_UseSecureCommToolTip", resourceCulture);
            }
        }
        
        public static string GIDS_UseSecureConnection {
            get {
                return ResourceManager.GetString("GIDS_UseSecureConnection", resourceCulture);
            }
        }
        
        public static string GIDS_UseSecureConnectionToolTip {
            get {
                return ResourceManager.GetString("GIDS_UseSecureConnectionToolTip", resourceCulture);
            }
        }
        
        public static string GIDS_useTabBetweenIpAndName {
            get {
                return ResourceManager.GetString("GIDS_useTabBetweenIpAndName", resourceCulture);
            }
        }
        
        public static string GIDS_usingCWeightingRecA {
            get {
                return ResourceManager.GetString("GIDS_usingCWeightingRecA", resourceCulture);
            }
        }
        
        public static string GIDS_usingZWeightingRecA {
            get {
                return ResourceManager.GetString("GIDS_usingZWeightingRecA", resourceCulture);
            }
        }
        
        public static string GIDS_valid {
            get {
                return ResourceManager.GetString("GIDS_valid", resourceCulture);
            }
        }
        
        public static string GIDS_VERIFY_CONNECTION_INFO {
            get {
                return ResourceManager.GetString("GIDS_VERIFY_CONNECTION_INFO", resourceCulture);
            }
        }
        
        public static string GIDS_VerifyFirmwareHttpUpdateSupport {
            get {
                return ResourceManager.GetString("GIDS_VerifyFirmwareHttpUpdateSupport", resourceCulture);
            }
        }
        
        public static string GIDS_VerifyMeterStopped {
            get {
                return ResourceManager.GetString("GIDS_VerifyMeterStopped", resourceCulture);
            }
        }
        
        public static string GIDS_version {
            get {
                return ResourceManager.GetString("GIDS_version", resourceCulture);
            }
        }
        
        public static string GIDS_view {
            get {
                return ResourceManager.GetString("GIDS_view", resourceCulture);
            }
        }
        
        public static string GIDS_viewMeasurementSettings {
            get {
                return ResourceManager.GetString("GIDS_viewMeasurementSettings", resourceCulture);
            }
        }
        
        public static string GIDS_viewSystemProperties {
            get {
                return ResourceManager.GetString("GIDS_viewSystemProperties", resourceCulture);
            }
        }
        
        public static string GIDS_virtualDosimeters {
            get {
                return ResourceManager.GetString("GIDS_virtualDosimeters", resourceCulture);
            }
        }
        
        public static string GIDS_voiceAnnotation {
            get {
                return ResourceManager.GetString("GIDS_voiceAnnotation", resourceCulture);
            }
        }
        
        public static string GIDS_voiceRecord {
            get {
                return ResourceManager.GetString("GIDS_voiceRecord", resourceCulture);
            }
        }
        
        public static string GIDS_voiceRecordsMayBeMissing {
            get {
                return ResourceManager.GetString("GIDS_voiceRecordsMayBeMissing", resourceCulture);
            }
        }
        
        public static string GIDS_volume {
            get {
                return ResourceManager.GetString("GIDS_volume", resourceCulture);
            }
        }
        
        public static string GIDS_vVolts {
            get {
                return ResourceManager.GetString("GIDS_vVolts", resourceCulture);
            }
        }
        
        public static string GIDS_waitForIntEtToRestart {
            get {
                return ResourceManager.GetString("GIDS_waitForIntEtToRestart", resourceCulture);
            }
        }
        
        public static string GIDS_WaitingForBleUpdateCompletion {
            get {
                return ResourceManager.GetString("GIDS_WaitingForBleUpdateCompletion", resourceCulture);
            }
        }
        
        public static string GIDS_WaitingForCompletion {
            get {
                return ResourceManager.GetString("GIDS_WaitingForCompletion", resourceCulture);
            }
        }
        
        public static string GIDS_waitingForConnection {
            get {
                return ResourceManager.GetString("GIDS_waitingForConnection", resourceCulture);
            }
        }
        
        public static string GIDS_waitingForMeterToReboot {
            get {
                return ResourceManager.GetString("GIDS_waitingForMeterToReboot", resourceCulture);
            }
        }
        
        public static string GIDS_waitingForReboot {
            get {
                return ResourceManager.GetString("GIDS_waitingForReboot", resourceCulture);
            }
        }
        
        public static string GIDS_waitingForReconnect {
            get {
                return ResourceManager.GetString("GIDS_waitingForReconnect", resourceCulture);
            }
        }
        
        public static string GIDS_waitUntilMeterReconnected {
            get {
                return ResourceManager.GetString("GIDS_waitUntilMeterReconnected", resourceCulture);
            }
        }
        
        public static string GIDS_waitWhileFwFilePrepared {
            get {
                return ResourceManager.GetString("GIDS_waitWhileFwFilePrepared", resourceCulture);
            }
        }
        
        public static string GIDS_wantToExportChanges {
            get {
                return ResourceManager.GetString("GIDS_wantToExportChanges", resourceCulture);
            }
        }
        
        public static string GIDS_wantToSaveChangesTo {
            get {
                return ResourceManager.GetString("GIDS_wantToSaveChangesTo", resourceCulture);
            }
        }
        
        public static string GIDS_WARNING {
            get {
                return ResourceManager.GetString("GIDS_WARNING", resourceCulture);
            }
        }
        
        public static string GIDS_WARNING_CERT_UNTRUSTED {
            get {
                return ResourceManager.GetString("GIDS_WARNING_CERT_UNTRUSTED", resourceCulture);
            }
        }
        
        public static string GIDS_WARNING_DOWNGRADE_DOWNLOAD_FIRST {
            get {
                return ResourceManager.GetString("GIDS_WARNING_DOWNGRADE_DOWNLOAD_FIRST", resourceCulture);
            }
        }
        
        public static string GIDS_WarningLbl {
            get {
                return ResourceManager.GetString("GIDS_WarningLbl", resourceCulture);
            }
        }
        
        public static string GIDS_watchdog {
            get {
                return ResourceManager.GetString("GIDS_watchdog", resourceCulture);
            }
        }
        
        public static string GIDS_WDSoundforceSettings {
            get {
                return ResourceManager.GetString("GIDS_WDSoundforceSettings", resourceCulture);
            }
        }
        
        public static string GIDS_weather {
            get {
                return ResourceManager.GetString("GIDS_weather", resourceCulture);
            }
        }
        
        public static string GIDS_weighting {
            get {
                return ResourceManager.GetString("GIDS_weighting", resourceCulture);
            }
        }
        
        public static string GIDS_weightingMustBe_A {
            get {
                return ResourceManager.GetString("GIDS_weightingMustBe_A", resourceCulture);
            }
        }
        
        public static string GIDS_welcome {
            get {
                return ResourceManager.GetString("GIDS_welcome", resourceCulture);
            }
        }
        
        public static string GIDS_welcomeToNewVersion {
            get {
                return ResourceManager.GetString("GIDS_welcomeToNewVersion", resourceCulture);
            }
        }
        
        public static string GIDS_WHAT_DO_YOU_WANT_TO_DO {
            get {
                return ResourceManager.GetString("GIDS_WHAT_DO_YOU_WANT_TO_DO", resourceCulture);
            }
        }
        
        public static string GIDS_whenDeletingFiles {
            get {
                return ResourceManager.GetString("GIDS_whenDeletingFiles", resourceCulture);
            }
        }
        
        public static string GIDS_whenDownloadingFiles {
            get {
                return ResourceManager.GetString("GIDS_whenDownloadingFiles", resourceCulture);
            }
        }
        
        public static string GIDS_whichMeterKept {
            get {
                return ResourceManager.GetString("GIDS_whichMeterKept", resourceCulture);
            }
        }
        
        public static string GIDS_windDir {
            get {
                return ResourceManager.GetString("GIDS_windDir", resourceCulture);
            }
        }
        
        public static string GIDS_windDirection {
            get {
                return ResourceManager.GetString("GIDS_windDirection", resourceCulture);
            }
        }
        
        public static string GIDS_window {
            get {
                return ResourceManager.GetString("GIDS_window", resourceCulture);
            }
        }
        
        public static string GIDS_windowMustBeHanning {
            get {
                return ResourceManager.GetString("GIDS_windowMustBeHanning", resourceCulture);
            }
        }
        
        public static string GIDS_windowNotHanning {
            get {
                return ResourceManager.GetString("GIDS_windowNotHanning", resourceCulture);
            }
        }
        
        public static string GIDS_windSpeed {
            get {
                return ResourceManager.GetString("GIDS_windSpeed", resourceCulture);
            }
        }
        
        public static string GIDS_windSpeed_abbrev {
            get {
                return ResourceManager.GetString("GIDS_windSpeed_abbrev", resourceCulture);
            }
        }
        
        public static string GIDS_wirelessQi {
            get {
                return ResourceManager.GetString("GIDS_wirelessQi", resourceCulture);
            }
        }
        
        public static string GIDS_worksheetSortError {
            get {
                return ResourceManager.GetString("GIDS_worksheetSortError", resourceCulture);
            }
        }
        
        public static string GIDS_XLSX_FILES_SAVED_TO_FOLDER {
            get {
                return ResourceManager.GetString("GIDS_XLSX_FILES_SAVED_TO_FOLDER", resourceCulture);
            }
        }
        
        public static string GIDS_yAxis {
            get {
                return ResourceManager.GetString("GIDS_yAxis", resourceCulture);
            }
        }
        
        public static string GIDS_YEARS {
            get {
                return ResourceManager.GetString("GIDS_YEARS", resourceCulture);
            }
        }
        
        public static string GIDS_YES {
            get {
                return ResourceManager.GetString("GIDS_YES", resourceCulture);
            }
        }
        
        public static string GIDS_zoomInOut {
            get {
                return ResourceManager.GetString("GIDS_zoomInOut", resourceCulture);
            }
        }
        
        public static string GIDS_ZOOMOUT_BUTTON_TOOLTIP {
            get {
                return ResourceManager.GetString("GIDS_ZOOMOUT_BUTTON_TOOLTIP", resourceCulture);
            }
        }
    }
}
