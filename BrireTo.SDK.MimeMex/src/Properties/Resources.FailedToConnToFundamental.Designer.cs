namespace BrireTo.SDK.MimeMex.Properties
{
    public partial class Resources
    {
        public static string GIDS_FAILED_TO_CONN_TO_CONN_SERV_RUNNING => ResourceManager.GetString("GIDS_FAILED_TO_CONN_TO_CONN_SERV_RUNNING", resourceCulture);

        public static string GIDS_FAILED_TO_DELETE_DOWNLOADED_FILE => ResourceManager.GetString("GIDS_FAILED_TO_DELETE_DOWNLOADED_FILE", resourceCulture);

        public static string GIDS_FAILED_TO_DOWNLOAD => ResourceManager.GetString("GIDS_FAILED_TO_DOWNLOAD", resourceCulture);

        public static string GIDS_FAILED_TO_EXPORT_PROPERTY_FILE => ResourceManager.GetString("GIDS_FAILED_TO_EXPORT_PROPERTY_FILE", resourceCulture);

        public static string GIDS_FAILED_TO_EXPORT_SPREADSHEET => ResourceManager.GetString("GIDS_FAILED_TO_EXPORT_SPREADSHEET", resourceCulture);

        public static string GIDS_FAILED_TO_IMPORT_PROPERTY_FILE => ResourceManager.GetString("GIDS_FAILED_TO_IMPORT_PROPERTY_FILE", resourceCulture);

        public static string GIDS_FAILED_TO_LOAD_SPREADSHEET => ResourceManager.GetString("GIDS_FAILED_TO_LOAD_SPREADSHEET", resourceCulture);

        public static string GIDS_FAILED_TO_MOVE_FOLDER => ResourceManager.GetString("GIDS_FAILED_TO_MOVE_FOLDER", resourceCulture);

        public static string GIDS_FAILED_TO_OPEN_DATA_FILE => ResourceManager.GetString("GIDS_FAILED_TO_OPEN_DATA_FILE", resourceCulture);

        public static string GIDS_FAILED_TO_READ_CAL_SETTINGS => ResourceManager.GetString("GIDS_FAILED_TO_READ_CAL_SETTINGS", resourceCulture);

        public static string GIDS_FAILED_TO_READ_DATE_TIME_FROM_METER => ResourceManager.GetString("GIDS_FAILED_TO_READ_DATE_TIME_FROM_METER", resourceCulture);

        public static string GIDS_FAILED_TO_RENAME => ResourceManager.GetString("GIDS_FAILED_TO_RENAME", resourceCulture);

        public static string GIDS_FAILED_TO_RENAME_FOLDER => ResourceManager.GetString("GIDS_FAILED_TO_RENAME_FOLDER", resourceCulture);

        public static string GIDS_FAILED_TO_SAVE => ResourceManager.GetString("GIDS_FAILED_TO_SAVE", resourceCulture);

        public static string GIDS_FAILED_TO_TRANSLATE_FILE => ResourceManager.GetString("GIDS_FAILED_TO_TRANSLATE_FILE", resourceCulture);

        public static string GIDS_FailedRecoverMeterInDfuBeforeQueuedUpdate => ResourceManager.GetString("GIDS_FailedRecoverMeterInDfuBeforeQueuedUpdate", resourceCulture);

        public static string GIDS_failedSecureSession => ResourceManager.GetString("GIDS_failedSecureSession", resourceCulture);

        public static string GIDS_failedToApplyEditBandOffset => ResourceManager.GetString("GIDS_failedToApplyEditBandOffset", resourceCulture);

        public static string GIDS_FailedToExtract => ResourceManager.GetString("GIDS_FailedToExtract", resourceCulture);

        public static string GIDS_FailedToGetRecords => ResourceManager.GetString("GIDS_FailedToGetRecords", resourceCulture);

        public static string GIDS_FailedToGetRecordsWithError => ResourceManager.GetString("GIDS_FailedToGetRecordsWithError", resourceCulture);

        public static string GIDS_failedToImportHostsTable => ResourceManager.GetString("GIDS_failedToImportHostsTable", resourceCulture);

        public static string GIDS_failedToPushSettings => ResourceManager.GetString("GIDS_failedToPushSettings", resourceCulture);

        public static string GIDS_FailedToReboot => ResourceManager.GetString("GIDS_FailedToReboot", resourceCulture);

        public static string GIDS_FailedToResetMeterWhileFormatting => ResourceManager.GetString("GIDS_FailedToResetMeterWhileFormatting", resourceCulture);

        public static string GIDS_FailedToStopAndReboot => ResourceManager.GetString("GIDS_FailedToStopAndReboot", resourceCulture);

        public static string GIDS_failedToUpdateSettings => ResourceManager.GetString("GIDS_failedToUpdateSettings", resourceCulture);

        public static string GIDS_FailedToWriteRecordsWithError => ResourceManager.GetString("GIDS_FailedToWriteRecordsWithError", resourceCulture);

        public static string GIDS_failedToWriteXlsxFileSoCsvNotCreated => ResourceManager.GetString("GIDS_failedToWriteXlsxFileSoCsvNotCreated", resourceCulture);

        public static string GIDS_failedTransferSettings => ResourceManager.GetString("GIDS_failedTransferSettings", resourceCulture);

        public static string GIDS_FailedUpdatesCount => ResourceManager.GetString("GIDS_FailedUpdatesCount", resourceCulture);

        public static string GIDS_failOutOfMemory => ResourceManager.GetString("GIDS_failOutOfMemory", resourceCulture);

        public static string GIDS_failUnknownException => ResourceManager.GetString("GIDS_failUnknownException", resourceCulture);

        public static string GIDS_fast => ResourceManager.GetString("GIDS_fast", resourceCulture);

        public static string GIDS_fault => ResourceManager.GetString("GIDS_fault", resourceCulture);

        public static string GIDS_favorite => ResourceManager.GetString("GIDS_favorite", resourceCulture);

        public static string GIDS_FFT_DATA_CORRUPTED => ResourceManager.GetString("GIDS_FFT_DATA_CORRUPTED", resourceCulture);

        public static string GIDS_FFT_MODE => ResourceManager.GetString("GIDS_FFT_MODE", resourceCulture);

        public static string GIDS_fftAverageCount => ResourceManager.GetString("GIDS_fftAverageCount", resourceCulture);

        public static string GIDS_fftAverageSpectrum => ResourceManager.GetString("GIDS_fftAverageSpectrum", resourceCulture);

        public static string GIDS_fftCount => ResourceManager.GetString("GIDS_fftCount", resourceCulture);

        public static string GIDS_fftFrequencySpan => ResourceManager.GetString("GIDS_fftFrequencySpan", resourceCulture);

        public static string GIDS_fftFrequencyWeighting => ResourceManager.GetString("GIDS_fftFrequencyWeighting", resourceCulture);

        public static string GIDS_fftLines => ResourceManager.GetString("GIDS_fftLines", resourceCulture);

        public static string GIDS_fftMaxSpectrum => ResourceManager.GetString("GIDS_fftMaxSpectrum", resourceCulture);

        public static string GIDS_fftMeasurementHistory => ResourceManager.GetString("GIDS_fftMeasurementHistory", resourceCulture);

        public static string GIDS_fftMeasurementHistoryAvg => ResourceManager.GetString("GIDS_fftMeasurementHistoryAvg", resourceCulture);

        public static string GIDS_fftMeasurementHistoryMax => ResourceManager.GetString("GIDS_fftMeasurementHistoryMax", resourceCulture);

        public static string GIDS_fftMeasurementHistoryRms => ResourceManager.GetString("GIDS_fftMeasurementHistoryRms", resourceCulture);

        public static string GIDS_fftOverall => ResourceManager.GetString("GIDS_fftOverall", resourceCulture);

        public static string GIDS_fftOverallCount => ResourceManager.GetString("GIDS_fftOverallCount", resourceCulture);

        public static string GIDS_fftOverload => ResourceManager.GetString("GIDS_fftOverload", resourceCulture);

        public static string GIDS_fftOverloadsDuration => ResourceManager.GetString("GIDS_fftOverloadsDuration", resourceCulture);

        public static string GIDS_fftRange => ResourceManager.GetString("GIDS_fftRange", resourceCulture);

        public static string GIDS_fftRecordCount => ResourceManager.GetString("GIDS_fftRecordCount", resourceCulture);

        public static string GIDS_fftResolution => ResourceManager.GetString("GIDS_fftResolution", resourceCulture);

        public static string GIDS_fftRunMode => ResourceManager.GetString("GIDS_fftRunMode", resourceCulture);

        public static string GIDS_fftSettings => ResourceManager.GetString("GIDS_fftSettings", resourceCulture);

        public static string GIDS_fftsInAverage => ResourceManager.GetString("GIDS_fftsInAverage", resourceCulture);

        public static string GIDS_fftTime => ResourceManager.GetString("GIDS_fftTime", resourceCulture);

        public static string GIDS_fftTonality => ResourceManager.GetString("GIDS_fftTonality", resourceCulture);

        public static string GIDS_fftWindow => ResourceManager.GetString("GIDS_fftWindow", resourceCulture);

        public static string GIDS_Field1 => ResourceManager.GetString("GIDS_Field1", resourceCulture);

        public static string GIDS_Field2 => ResourceManager.GetString("GIDS_Field2", resourceCulture);

        public static string GIDS_Field3 => ResourceManager.GetString("GIDS_Field3", resourceCulture);

        public static string GIDS_FILE_CONTAINS_NO_VALID_DATA => ResourceManager.GetString("GIDS_FILE_CONTAINS_NO_VALID_DATA", resourceCulture);

        public static string GIDS_FILE_DOWNLOAD_WAS_CANCELED => ResourceManager.GetString("GIDS_FILE_DOWNLOAD_WAS_CANCELED", resourceCulture);

        public static string GIDS_FILE_FILTER_TXT_ALL => ResourceManager.GetString("GIDS_FILE_FILTER_TXT_ALL", resourceCulture);

        public static string GIDS_FILE_FILTER_ZIP_PEM => ResourceManager.GetString("GIDS_FILE_FILTER_ZIP_PEM", resourceCulture);

        public static string GIDS_FILE_MAY_BE_OPEN => ResourceManager.GetString("GIDS_FILE_MAY_BE_OPEN", resourceCulture);

        public static string GIDS_FILE_NAME_TOO_LONG => ResourceManager.GetString("GIDS_FILE_NAME_TOO_LONG", resourceCulture);

        public static string GIDS_FILE_OPERATION_ERROR => ResourceManager.GetString("GIDS_FILE_OPERATION_ERROR", resourceCulture);

        public static string GIDS_FILE_SIZE_GREATER_THAN_INT32_RANGE => ResourceManager.GetString("GIDS_FILE_SIZE_GREATER_THAN_INT32_RANGE", resourceCulture);

        public static string GIDS_FILE_TOO_LARGE => ResourceManager.GetString("GIDS_FILE_TOO_LARGE", resourceCulture);

        public static string GIDS_FILE_TOO_LARGE_OPEN_EXCEL => ResourceManager.GetString("GIDS_FILE_TOO_LARGE_OPEN_EXCEL", resourceCulture);

        public static string GIDS_FILE_TYPE_UNKNOWN => ResourceManager.GetString("GIDS_FILE_TYPE_UNKNOWN", resourceCulture);

        public static string GIDS_fileAverage => ResourceManager.GetString("GIDS_fileAverage", resourceCulture);

        public static string GIDS_fileFoldersFailedToDelete => ResourceManager.GetString("GIDS_fileFoldersFailedToDelete", resourceCulture);

        public static string GIDS_fileHasBeenMerged => ResourceManager.GetString("GIDS_fileHasBeenMerged", resourceCulture);

        public static string GIDS_FileIndexing => ResourceManager.GetString("GIDS_FileIndexing", resourceCulture);

        public static string GIDS_fileMenuItem => ResourceManager.GetString("GIDS_fileMenuItem", resourceCulture);

        public static string GIDS_fileName => ResourceManager.GetString("GIDS_fileName", resourceCulture);

        public static string GIDS_fileNameOnMeter => ResourceManager.GetString("GIDS_fileNameOnMeter", resourceCulture);

        public static string GIDS_fileNameOnPC => ResourceManager.GetString("GIDS_fileNameOnPC", resourceCulture);

        public static string GIDS_fileOptions => ResourceManager.GetString("GIDS_fileOptions", resourceCulture);

        public static string GIDS_FileProcessing => ResourceManager.GetString("GIDS_FileProcessing", resourceCulture);

        public static string GIDS_fileRegisters => ResourceManager.GetString("GIDS_fileRegisters", resourceCulture);

        public static string GIDS_FILES => ResourceManager.GetString("GIDS_FILES", resourceCulture);

        public static string GIDS_FILES_DOWNLOADED_TO_FOLDER => ResourceManager.GetString("GIDS_FILES_DOWNLOADED_TO_FOLDER", resourceCulture);

        public static string GIDS_filesFoldersInsideProjectFolder => ResourceManager.GetString("GIDS_filesFoldersInsideProjectFolder", resourceCulture);

        public static string GIDS_filesFoldersWillRemain => ResourceManager.GetString("GIDS_filesFoldersWillRemain", resourceCulture);

        public static string GIDS_filesLowerCase => ResourceManager.GetString("GIDS_filesLowerCase", resourceCulture);

        public static string GIDS_FilesNeedingExportBlurb1 => ResourceManager.GetString("GIDS_FilesNeedingExportBlurb1", resourceCulture);

        public static string GIDS_FilesNeedingExportBlurb2 => ResourceManager.GetString("GIDS_FilesNeedingExportBlurb2", resourceCulture);

        public static string GIDS_FilesNeedingExportBlurb3 => ResourceManager.GetString("GIDS_FilesNeedingExportBlurb3", resourceCulture);

        public static string GIDS_FilesNeedingExportTitle => ResourceManager.GetString("GIDS_FilesNeedingExportTitle", resourceCulture);

        public static string GIDS_filesOnMeterIconTooltip => ResourceManager.GetString("GIDS_filesOnMeterIconTooltip", resourceCulture);

        public static string GIDS_filesWillBeOverwritten => ResourceManager.GetString("GIDS_filesWillBeOverwritten", resourceCulture);

        public static string GIDS_fileSystem => ResourceManager.GetString("GIDS_fileSystem", resourceCulture);

        public static string GIDS_fileType => ResourceManager.GetString("GIDS_fileType", resourceCulture);

        public static string GIDS_fileUploadFailed => ResourceManager.GetString("GIDS_fileUploadFailed", resourceCulture);

        public static string GIDS_fileUploadFailedStart => ResourceManager.GetString("GIDS_fileUploadFailedStart", resourceCulture);

        public static string GIDS_fileWillBeSavedAsHvm2 => ResourceManager.GetString("GIDS_fileWillBeSavedAsHvm2", resourceCulture);

        public static string GIDS_fileWithMultRecordsTooLarge => ResourceManager.GetString("GIDS_fileWithMultRecordsTooLarge", resourceCulture);

        public static string GIDS_Filter => ResourceManager.GetString("GIDS_Filter", resourceCulture);

        public static string GIDS_FinalizeInstall => ResourceManager.GetString("GIDS_FinalizeInstall", resourceCulture);

        public static string GIDS_finishedPushingSettingsToSelected => ResourceManager.GetString("GIDS_finishedPushingSettingsToSelected", resourceCulture);

        public static string GIDS_FinishingInstall => ResourceManager.GetString("GIDS_FinishingInstall", resourceCulture);

        public static string GIDS_FIRMUPG_FAIL => ResourceManager.GetString("GIDS_FIRMUPG_FAIL", resourceCulture);

        public static string GIDS_FIRMUPG_G4_FAIL => ResourceManager.GetString("GIDS_FIRMUPG_G4_FAIL", resourceCulture);

        public static string GIDS_FIRMUPG_G4_SAME => ResourceManager.GetString("GIDS_FIRMUPG_G4_SAME", resourceCulture);

        public static string GIDS_FIRMUPG_G4_SUCCESS => ResourceManager.GetString("GIDS_FIRMUPG_G4_SUCCESS", resourceCulture);

        public static string GIDS_FIRMUPG_G4_SUCCESS_DWNGRADE => ResourceManager.GetString("GIDS_FIRMUPG_G4_SUCCESS_DWNGRADE", resourceCulture);

        public static string GIDS_FIRMUPG_SAME => ResourceManager.GetString("GIDS_FIRMUPG_SAME", resourceCulture);

        public static string GIDS_FIRMUPG_SUCCESS => ResourceManager.GetString("GIDS_FIRMUPG_SUCCESS", resourceCulture);

        public static string GIDS_firmware => ResourceManager.GetString("GIDS_firmware", resourceCulture);

        public static string GIDS_FIRMWARE_DATE => ResourceManager.GetString("GIDS_FIRMWARE_DATE", resourceCulture);

        public static string GIDS_FIRMWARE_NOT_SUPPORTED => ResourceManager.GetString("GIDS_FIRMWARE_NOT_SUPPORTED", resourceCulture);

        public static string GIDS_FIRMWARE_VERSION => ResourceManager.GetString("GIDS_FIRMWARE_VERSION", resourceCulture);

        public static string GIDS_firmwareFailedToUpdate => ResourceManager.GetString("GIDS_firmwareFailedToUpdate", resourceCulture);

        public static string GIDS_firmwareFailedToUpload => ResourceManager.GetString("GIDS_firmwareFailedToUpload", resourceCulture);

        public static string GIDS_FirmwareFlashMismatchDesc => ResourceManager.GetString("GIDS_FirmwareFlashMismatchDesc", resourceCulture);

        public static string GIDS_FirmwareFlashMismatchMessage => ResourceManager.GetString("GIDS_FirmwareFlashMismatchMessage", resourceCulture);

        public static string GIDS_FirmwareFlashMismatchTitle => ResourceManager.GetString("GIDS_FirmwareFlashMismatchTitle", resourceCulture);

        public static string GIDS_FirmwareImprovesBatteryRuntime730IS => ResourceManager.GetString("GIDS_FirmwareImprovesBatteryRuntime730IS", resourceCulture);

        public static string GIDS_firmwareInstalled => ResourceManager.GetString("GIDS_firmwareInstalled", resourceCulture);

        public static string GIDS_firmwareObsolete => ResourceManager.GetString("GIDS_firmwareObsolete", resourceCulture);

        public static string GIDS_firmwareProcessingFailure => ResourceManager.GetString("GIDS_firmwareProcessingFailure", resourceCulture);

        public static string GIDS_FirmwareUpdateCompleted => ResourceManager.GetString("GIDS_FirmwareUpdateCompleted", resourceCulture);

        public static string GIDS_FirmwareUpdateDidNotFinishWithinMinutes => ResourceManager.GetString("GIDS_FirmwareUpdateDidNotFinishWithinMinutes", resourceCulture);

        public static string GIDS_firmwareUpdateFailed => ResourceManager.GetString("GIDS_firmwareUpdateFailed", resourceCulture);

        public static string GIDS_FirmwareUpdateFailedSimple => ResourceManager.GetString("GIDS_FirmwareUpdateFailedSimple", resourceCulture);

        public static string GIDS_FirmwareUpdateFinalCompletionWaitTimeout => ResourceManager.GetString("GIDS_FirmwareUpdateFinalCompletionWaitTimeout", resourceCulture);

        public static string GIDS_FirmwareUpdateFinishing => ResourceManager.GetString("GIDS_FirmwareUpdateFinishing", resourceCulture);

        public static string GIDS_FirmwareUpdateInProgress => ResourceManager.GetString("GIDS_FirmwareUpdateInProgress", resourceCulture);

        public static string GIDS_FirmwareUpdateQueued => ResourceManager.GetString("GIDS_FirmwareUpdateQueued", resourceCulture);

        public static string GIDS_FirmwareUpdateSkippedProjectCollapsed => ResourceManager.GetString("GIDS_FirmwareUpdateSkippedProjectCollapsed", resourceCulture);

        public static string GIDS_firmwareUpdateSuccessful => ResourceManager.GetString("GIDS_firmwareUpdateSuccessful", resourceCulture);

        public static string GIDS_FirmwareUpdateSummaryMeterLine => ResourceManager.GetString("GIDS_FirmwareUpdateSummaryMeterLine", resourceCulture);

        public static string GIDS_firmwareUpgradeReqToEnAcct => ResourceManager.GetString("GIDS_firmwareUpgradeReqToEnAcct", resourceCulture);

        public static string GIDS_firmwareVersionNotRead => ResourceManager.GetString("GIDS_firmwareVersionNotRead", resourceCulture);

        public static string GIDS_fishCumulative => ResourceManager.GetString("GIDS_fishCumulative", resourceCulture);

        public static string GIDS_FOLDER_ALREADY_EXISTS => ResourceManager.GetString("GIDS_FOLDER_ALREADY_EXISTS", resourceCulture);

        public static string GIDS_folders => ResourceManager.GetString("GIDS_folders", resourceCulture);

        public static string GIDS_FORCE_REFRESH_OF_OLD_FILES => ResourceManager.GetString("GIDS_FORCE_REFRESH_OF_OLD_FILES", resourceCulture);

        public static string GIDS_FORCE_REFRESH_TOOLTIP => ResourceManager.GetString("GIDS_FORCE_REFRESH_TOOLTIP", resourceCulture);

        public static string GIDS_Forever => ResourceManager.GetString("GIDS_Forever", resourceCulture);

        public static string GIDS_forget => ResourceManager.GetString("GIDS_forget", resourceCulture);

        public static string GIDS_FORGET_OTHER => ResourceManager.GetString("GIDS_FORGET_OTHER", resourceCulture);

        public static string GIDS_FORGET_THIS => ResourceManager.GetString("GIDS_FORGET_THIS", resourceCulture);

        public static string GIDS_ForgetCalibrator => ResourceManager.GetString("GIDS_ForgetCalibrator", resourceCulture);

        public static string GIDS_forgetMeter => ResourceManager.GetString("GIDS_forgetMeter", resourceCulture);

        public static string GIDS_forgetMeterButtonTooltip => ResourceManager.GetString("GIDS_forgetMeterButtonTooltip", resourceCulture);

        public static string GIDS_forgetMeterTooltip => ResourceManager.GetString("GIDS_forgetMeterTooltip", resourceCulture);

        public static string GIDS_format => ResourceManager.GetString("GIDS_format", resourceCulture);

        public static string GIDS_FORMAT_NOT_WIFI_WARN => ResourceManager.GetString("GIDS_FORMAT_NOT_WIFI_WARN", resourceCulture);

        public static string GIDS_FORMAT_RESTORE_SENT_TO_METER => ResourceManager.GetString("GIDS_FORMAT_RESTORE_SENT_TO_METER", resourceCulture);

        public static string GIDS_FORMAT_RESTORE_UNSUCCESSFUL => ResourceManager.GetString("GIDS_FORMAT_RESTORE_UNSUCCESSFUL", resourceCulture);

        public static string GIDS_FORMAT_RESTORE_WITH_WIFI => ResourceManager.GetString("GIDS_FORMAT_RESTORE_WITH_WIFI", resourceCulture);

        public static string GIDS_FORMAT_SENT_TO_METER => ResourceManager.GetString("GIDS_FORMAT_SENT_TO_METER", resourceCulture);

        public static string GIDS_FORMAT_UNSUCCESSFUL => ResourceManager.GetString("GIDS_FORMAT_UNSUCCESSFUL", resourceCulture);

        public static string GIDS_FORMAT_USER_MICROSD_CARD => ResourceManager.GetString("GIDS_FORMAT_USER_MICROSD_CARD", resourceCulture);

        public static string GIDS_formatAndRestore => ResourceManager.GetString("GIDS_formatAndRestore", resourceCulture);

        public static string GIDS_FormatRestoreWARNING => ResourceManager.GetString("GIDS_FormatRestoreWARNING", resourceCulture);

        public static string GIDS_FormatWARNING => ResourceManager.GetString("GIDS_FormatWARNING", resourceCulture);

        public static string GIDS_FormatWARNING_Detailed => ResourceManager.GetString("GIDS_FormatWARNING_Detailed", resourceCulture);

        public static string GIDS_forNormalizedAudioData => ResourceManager.GetString("GIDS_forNormalizedAudioData", resourceCulture);

        public static string GIDS_FOUND_SECURE_831C => ResourceManager.GetString("GIDS_FOUND_SECURE_831C", resourceCulture);

        public static string GIDS_foundBadFileHeader => ResourceManager.GetString("GIDS_foundBadFileHeader", resourceCulture);

        public static string GIDS_foundDfuMeterFinishUpgrading => ResourceManager.GetString("GIDS_foundDfuMeterFinishUpgrading", resourceCulture);

        public static string GIDS_FREE_MEMORY => ResourceManager.GetString("GIDS_FREE_MEMORY", resourceCulture);

        public static string GIDS_frequency => ResourceManager.GetString("GIDS_frequency", resourceCulture);

        public static string GIDS_frequency_Hz => ResourceManager.GetString("GIDS_frequency_Hz", resourceCulture);

        public static string GIDS_frequencyRange => ResourceManager.GetString("GIDS_frequencyRange", resourceCulture);

        public static string GIDS_frequencySpan => ResourceManager.GetString("GIDS_frequencySpan", resourceCulture);

        public static string GIDS_frequencyWeighting => ResourceManager.GetString("GIDS_frequencyWeighting", resourceCulture);

        public static string GIDS_fromVersionToVersion => ResourceManager.GetString("GIDS_fromVersionToVersion", resourceCulture);

        public static string GIDS_fullAndThirdOctave => ResourceManager.GetString("GIDS_fullAndThirdOctave", resourceCulture);

        public static string GIDS_fullObaRefSpectra => ResourceManager.GetString("GIDS_fullObaRefSpectra", resourceCulture);

        public static string GIDS_fullObaUnderRange => ResourceManager.GetString("GIDS_fullObaUnderRange", resourceCulture);

        public static string GIDS_fullOctave => ResourceManager.GetString("GIDS_fullOctave", resourceCulture);

        public static string GIDS_fullOctaveBandAnalysis => ResourceManager.GetString("GIDS_fullOctaveBandAnalysis", resourceCulture);

        public static string GIDS_FullSpectra => ResourceManager.GetString("GIDS_FullSpectra", resourceCulture);

        public static string GIDS_fundamental => ResourceManager.GetString("GIDS_fundamental", resourceCulture);
    }
}
