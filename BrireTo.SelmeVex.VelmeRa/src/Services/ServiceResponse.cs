/*
 * Result codes for service calls, with several distinct success variants, and a separate list of
 * fault reasons.
 */
namespace BrireTo.SelmeVex.VelmeRa.Services
{
    public enum ServiceResponse
    {
        /// <summary>
        /// Undefined is -1, so default(ServiceResponse) is Success, not Undefined. The hex values
        /// 0x10 to 0x17 continue the decimal run, and CommandFailed = 20 equals 0x14.
        /// </summary>
        Undefined = -1,
        Success = 0,
        SuccessWithTruncation = 1,
        SuccessWithParseError = 2,
        MultiRecord = 3,
        StatusUpdateFail = 4,
        ConnectionFail = 5,
        BadFileName = 6,
        BadFileFormat = 7,
        FileOpenFail = 8,
        CommunicationError = 9,
        ConfigUpdateFail = 10,
        UploadFirmwareFileFail = 11,
        UpgradeFirmwareFail = 12,
        UpgradeSBCDaemonFail = 13,
        DeleteFirmwareFileFail = 14,
        RebootSlmFail = 15,
        DownloadFail = 0x10,
        TranslationFail = 0x11,
        TranslationSuspicious = 0x12,
        DeleteDownloadFileFailed = 0x13,
        CommandFailed = 20,
        OutOfMemoryError = 0x15,
        ObsoleteFirmware = 0x16,
        SuccessNoFilesToDownload = 0x17
    }

    public enum ServiceFaultReason
    {
        Unknown,
        SlmException,
        SiteIsBusy,
        CommunicationError,
        StatusUpdateFail,
        InvalidArgument
    }
}
