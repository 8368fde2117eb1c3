namespace BrireTo.SDK.LorvaDex.Core;

/// <summary>
/// Status codes from several layers share one enum, each layer in its own numeric band: 0 is
/// success, -1 to -99 USB, -1xx and -2xx socket transport, -3xx firmware update, positive 4xx HTTP,
/// and a large negative block for IO errors.
/// </summary>
public enum LDError
{
    Success = 0,
    /// <summary>
    /// The USB values run -1 through -12, with -99 for anything else, so a raw USB return code can
    /// be cast straight to this enum.
    /// </summary>
    LibusbErrorIO = -1,
    LibusbErrorInvalidParam = -2,
    LibusbErrorAccess = -3,
    LibusbErrorNoDevice = -4,
    LibusbErrorNotFound = -5,
    LibusbErrorBusy = -6,
    LibusbErrorTimeout = -7,
    LibusbErrorOverflow = -8,
    LibusbErrorPipe = -9,
    LibusbErrorInterrupted = -10,
    LibusbErrorNoMem = -11,
    LibusbErrorNotSupported = -12,
    LibusbErrorOther = -99,
    SbcusbError831NotFound = -101,
    SbcusbErrorNoMemory = -102,
    SbcusbErrorReadWrongSize = -103,
    SbcusbErrorExceptionThrown = -104,
    SBCTCPErrorUnknownCommand = -201,
    SBCTCPErrorStartingClientSocket = -202,
    SBCTCPErrorReadingClientSocket = -203,
    SBCTCPErrorStartingListeningSocket = -204,
    SBCTCPErrorCommandToSmall = -205,
    SBCTCPErrorBadWriteResponseCode = -206,
    SBCTCPErrorBadWriteBufferLength = -207,
    SBCTCPErrorBadWriteBuffer = -208,
    SBCTCPErrorBadParameters = -209,
    SBCTCPErrorCommandWriteSizeMismatch = -210,
    SBCTCPErrorCommandReadSizeToBig = -211,
    SBCTCPErrorCommandWrongSize = -212,
    SBCTCPErrorCommandNoMemory = -213,
    SBCTCPErrorCommandBufferTooSmall = -214,
    SBCTCPErrorCommandThreadCreateFailed = -215,
    SBCTCPErrorBadConfirm = -216,
    SBCTCPErrorTransferAborted = -217,
    SBCTCPErrorSocketLost = -218,
    SBCTCPErrorInvalidBufferSize = -219,
    SBCTCPErrorNoAccess = -220,
    SBCTCPErrorStickyBitSet = -221,
    SBCTCPErrorNameTooLong = -222,
    SBCTCPErrorNoEntity = -223,
    SBCTCPErrorNoDirectory = -224,
    SBCTCPErrorReadOnly = -225,
    SBCTCPErrorFailedToSetSendingTimeOut = -226,
    SBCTCPErrorFailedToSetSendBuffer = -227,
    SBCTCPErrorFailedToSetLingerOption = -228,
    SBCTCPErrorFailedToSetReceivingTimeOut = -229,
    SBCTCPErrorFault = -230,
    SBCTCPErrorException = -231,
    SBCTCPErrorMemoryRecoveryActive = -232,
    SBCTCPErrorNumCommandsLessThanOne = -233,
    SBCTCPErrorClientSocketGracefullyShutDown = -234,
    SBCTCPErrorWrongChannel = -235,
    SBCTCPAckWrongSize = -236,
    SBCTCPErrorReadBufferTimeout = -237,
    SBCTCPErrorAudioPacketRequestedTheOldWay = -238,
    SBCTCPErrorUdpServerNotCreated = -239,
    SBCTCPErrorUnknownVariableType = -240,
    SBCTCPErrorBadVersionSize = -241,
    SBCTCPErrorLowBattery = -242,
    SBCTCPErrorSBCDaemonBadCRC = -243,
    SBCTCPErrorCopyFailed = -244,
    SBCTCPErrorChModFailed = -245,
    SBCTCPErrorRemoveFailed = -246,
    SBCTCPErrorExpectingNonNullPointer = -247,
    SBCTCPErrorExpectingNullPointer = -248,
    SBCTCPErrorResponseTooSmall = -249,
    SBCTCPErrorFileNameTryExceeded = -250,
    /// <summary>
    /// This value is positive, unlike every other value in its band, so a check for "negative means
    /// failure" does not catch it.
    /// </summary>
    SBCTCPErrorBootModeFailure = 251,
    SBCTCPErrorUnknownError = -252,
    SBCTCPErrorBadPassword = -253,
    DWNLDErrorDownloadPrepFailed = -254,
    DWNLDErrorDownloadTimedOut = -255,
    DWNLDErrorFailedToDeleteFile = -256,
    SBCTCPUpdateErrorFailedToReboot = -301,
    SBCTCPUpdateErrorFailedToVerifyRomFile = -302,
    SBCTCPUpdateErrorFailedToWriteImageToRam = -303,
    SBCTCPUpdateErrorFailedToWriteImageToFlash = -304,
    SBCTCPUpdateErrorFailedToEnableWriteModeInFlash = -305,
    HttpLdNoResponse = 401,
    HttpLdUnknownErrorCode = 402,
    HttpLdNoErrorCode = 403,
    HttpLdIncompleteResponse = 404,
    HttpLdInvalidJson = 405,
    HttpLdKeyNotFound = 406,
    HttpLdExpectedJsonNotFound = 407,
    HttpLdStreamClosed = 408,
    /// <summary>
    /// Shares the value 0 with Success, so converting 0 to a name may yield either member.
    /// </summary>
    IoErrorSuccess = 0,
    IoErrorModified = IoErrorSuccess + 1,
    IoErrorMoreData = IoErrorSuccess + 2,
    /// <summary>
    /// IO codes count up from this base; gaps such as +12, +18, +19 and +41 to +46 have no member,
    /// so casting those raw values gives an unnamed enum value.
    /// </summary>
    IoErrorUnknown = -2147266559,
    IoErrorNotImplemented = IoErrorUnknown + 1,
    IoErrorDeviceNotFound = IoErrorUnknown + 2,
    IoErrorInvalidDeviceId = IoErrorUnknown + 3,
    IoErrorIoError = IoErrorUnknown + 4,
    IoErrorIllegalWriteWrite = IoErrorUnknown + 5,
    IoErrorOutOfMemory = IoErrorUnknown + 6,
    IoErrorEmptyBuffer = IoErrorUnknown + 7,
    IoErrorConnectionInUse = IoErrorUnknown + 8,
    IoErrorFileAlreadyOpen = IoErrorUnknown + 9,
    IoErrorInstrumentInUse = IoErrorUnknown + 10,
    IoErrorFailedOpenFile = IoErrorUnknown + 11,
    /// <summary>
    /// There is no +12 entry, so this is base + 13, not the next number after
    /// IoErrorFailedOpenFile.
    /// </summary>
    IoErrorFailedDownload = IoErrorUnknown + 13,
    IoErrorSetFileIndex = IoErrorUnknown + 14,
    IoErrorGetFileInfo = IoErrorUnknown + 15,
    IoErrorCreateThread = IoErrorUnknown + 16,
    IoErrorInvalidArgument = IoErrorUnknown + 17,
    IoErrorInvalidAck = IoErrorUnknown + 20,
    IoErrorInvalidDir = IoErrorUnknown + 21,
    IoErrorFailedWrite = IoErrorUnknown + 22,
    IoErrorFailedRead = IoErrorUnknown + 23,
    IoErrorCancelByUser = IoErrorUnknown + 24,
    IoErrorMeterInBootMode = IoErrorUnknown + 25,
    IoErrorAccessDenied = IoErrorUnknown + 26,
    IoErrorDeviceBusy = IoErrorUnknown + 27,
    IoErrorCommunicationInterrupted = IoErrorUnknown + 28,
    IoErrorNotSupported = IoErrorUnknown + 29,
    IoErrorCommunicationOverflow = IoErrorUnknown + 30,
    IoErrorUsbPipeError = IoErrorUnknown + 31,
    IoErrorTimeout = IoErrorUnknown + 32,
    IoErrorNotConnected = IoErrorUnknown + 33,
    IoErrorConnectionTimeout = IoErrorUnknown + 34,
    IoErrorNotCached = IoErrorUnknown + 35,
    IoErrorDeprecated = IoErrorUnknown + 36,
    IoErrorInvalidState = IoErrorUnknown + 37,
    IoErrorBufferIsTooSmall = IoErrorUnknown + 38,
    IoErrorCommunicationChannelBusy = IoErrorUnknown + 39,
    IoErrorDownloadInterrupted = IoErrorUnknown + 40,
    IoErrorTagsDoNotMatch = IoErrorUnknown + 47,
    IoErrorSetLanguage = IoErrorUnknown + 48,
    IoErrorGetDeviceIo = IoErrorUnknown + 49,
    IoErrorDuplicateFileName = IoErrorUnknown + 50,
    IoErrorFileOperationFailed = IoErrorUnknown + 51,
    IoErrorFileLocked = IoErrorUnknown + 52,
    IoErrorSettingsMismatch = IoErrorUnknown + 53,
    IoErrorIgnoredLastResponse = IoErrorUnknown + 54,
    IoErrorOptionsMismatch = IoErrorUnknown + 55,
    IoErrorMissingArgument = IoErrorUnknown + 56,
    IoErrorUnauthorized = IoErrorUnknown + 57,
    IoErrorLoggedIn = IoErrorUnknown + 58,
    IoErrorLoggedOut = IoErrorUnknown + 59,
    IoErrorInvalidSessionId = IoErrorUnknown + 60,
    IoErrorConnectionBroken = IoErrorUnknown + 61,
    /// <summary>
    /// Firmware update failures, on in the -3xx update band.
    /// </summary>
    LDERROR_DEVICE_UPDATE_FAIL = -306,
    TooManyRetries = -307,
    TransferFailed = -308,
    TransferReject = -309,
    DefDriverFailure = -310,
    InvalidFileFormat = -311,
    /// <summary>
    /// Failures found on this side of the connection, in a -4xx band of their own (positive 4xx
    /// and device ResultCodes such as 210, 211, 402 and 409 are taken).
    /// </summary>
    General = -401,
    ExceptionThrown = -402,
    CommunicationsError = -403,
    NetworkException = -404,
    MeterJsonRequestFormatError = -405,
    MeterCommandReplyTookTooLongError = -406,
    OperationTimedOut = -407,
    /// <summary>
    /// POSIX errno values (Linux numbering) for a refused or timed-out connection.
    /// </summary>
    ETIMEDOUT = 110,
    ECONNREFUSED = 111,
    /// <summary>
    /// The 831C calibration-table read G4's meter tab reports for another meter (as this + 1); no file states its value.
    /// </summary>
    M831C_Model_Exp_Fail
}
