/*
 * Enumerates outcomes of service operations: success variants, connection, file, firmware and
 * translation failures, then finished and canceled states. Values are implicit after Success = 0.
 * Some members carry a DisplayString attribute whose Name gives the key for their display text.
 */
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Services
{
    public enum ServiceResponse
    {
        /// <summary>
        /// Placed below Success, so default(ServiceResponse), which is 0, reads as Success rather
        /// than Undefined.
        /// </summary>
        Undefined = -1,

        [DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_success")]
        Success = 0,

        [DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_successWithTruncation")]
        SuccessWithTruncation,

        [DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_successWithParseError")]
        SuccessWithParseError,

        /// <summary>
        /// From here values continue implicitly: MultiRecord is 3, so a member inserted above
        /// shifts it and every later number.
        /// </summary>
        MultiRecord,
        StatusUpdateFail,
        ConnectionFail,
        BadFileName,

        [DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_badFileFormat")]
        BadFileFormat,

        FileOpenFail,
        CommunicationError,
        ConfigUpdateFail,
        UploadFirmwareFileFail,
        UpgradeFirmwareFail,
        UpgradeSBCDaemonFail,
        DeleteFirmwareFileFail,
        RebootSlmFail,
        DownloadFail,

        [DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_failUnknownException")]
        TranslationFail,

        [DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_failParseError")]
        TranslationParseFail,

        [DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_errorInCriticalSections")]
        TranslationCriticalFail,

        TranslationSuspicious,
        DeleteDownloadFileFailed,
        CommandFailed,

        [DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_failOutOfMemory")]
        OutOfMemoryError,

        [DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_firmwareObsolete")]
        ObsoleteFirmware,

        /// <summary>
        /// Success-like members are not contiguous: the first three are 0–2 but this one is 25, so
        /// no single numeric range selects them all.
        /// </summary>
        SuccessNoFilesToDownload,

        /// <summary>
        /// A translation that ran to the end, whole or with a partial last record.
        /// </summary>
        Finished,
        /// <summary>
        /// Finished is 26, this member is 27, and Canceled is 28, the last value.
        /// </summary>
        FinishedWithPartialRecord,

        /// <summary>
        /// The user cancelled; 020's property extraction reports no issue for it.
        /// </summary>
        Canceled
    }
}
