/*
 * Gathers result codes from several groups into one int enum: zero for success, libusb codes, USB
 * bridge codes, TCP command codes from -201 down, download and update codes, positive HTTP-style
 * codes and large negative I/O codes. Some members share a value, so converting such a value back
 * to a name can give any of them.
 */
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Windows;

namespace BrireTo.SelmeVex.VelmeRa.Core
{
    public enum LDError
    {
        Success = 0x00,

        /// <summary>
        /// Values -1 to -12 and -99 match the libusb error numbers, so a raw libusb return value
        /// casts to the matching member; -13 to -98 name nothing.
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
        /// <summary>
        /// These are computed from LibusbErrorOther: -99 - 2 gives -101, then -102, -103 and -104,
        /// so changing LibusbErrorOther moves all four.
        /// </summary>
        SbcusbError831NotFound = LibusbErrorOther - 2,
        SbcusbErrorNoMemory = LibusbErrorOther - 3,
        SbcusbErrorReadWrongSize = LibusbErrorOther - 4,
        SbcusbErrorExceptionThrown = LibusbErrorOther - 5,
        /// <summary>
        /// The TCP codes run one apart from -201 to -253 with no gaps, and the download codes after
        /// them carry on from -254 to -256.
        /// </summary>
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

        // sbc_confirm tcp return codes:
        SBCTCPErrorBadConfirm = -216,

        SBCTCPErrorTransferAborted = -217,

        SBCTCPErrorSocketLost = -218,

        //
        // Error codes from rmdir, mkdir, rename commands
        // after response message is generated.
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
        SBCTCPErrorBootModeFailure = -251,
        SBCTCPErrorUnknownError = -252,
        SBCTCPErrorBadPassword = -253,

        //
        // Error codes for "download" commands to target
        //
        DWNLDErrorDownloadPrepFailed = -254,
        DWNLDErrorDownloadTimedOut = -255,
        DWNLDErrorFailedToDeleteFile = -256,
        //
        //
        // Intelligent upgrade error codes as follows:
        //
        //
        SBCTCPUpdateErrorFailedToReboot = -301,
        /// <summary>
        /// Together with -301 before it, the update codes fill -301 to -305, a range apart from the
        /// TCP codes.
        /// </summary>
        SBCTCPUpdateErrorFailedToVerifyRomFile = -302,
        SBCTCPUpdateErrorFailedToWriteImageToRam = -303,
        SBCTCPUpdateErrorFailedToWriteImageToFlash = -304,
        SBCTCPUpdateErrorFailedToEnableWriteModeInFlash = -305,
        /// <summary>
        /// Unlike most members these are positive, 401 to 408, so a sign test alone does not tell
        /// one of these errors from success.
        /// </summary>
        HttpLdNoResponse = 401,
        HttpLdUnknownErrorCode = 402,
        HttpLdNoErrorCode = 403,
        HttpLdIncompleteResponse = 404,
        HttpLdInvalidJson = 405,
        HttpLdKeyNotFound = 406,
        HttpLdExpectedJsonNotFound = 407,
        HttpLdStreamClosed = 408,
        /// <summary>
        /// IoErrorSuccess repeats the value 0 of Success, so the two compare equal and
        /// Enum.ToString on 0 may return either name; IoErrorModified is 1.
        /// </summary>
        IoErrorSuccess = 0,
        IoErrorModified = 1,
        /// <summary>
        /// The I/O codes are large negative numbers that still fit in an int, and each is one above
        /// the one before, -2147266559 then -2147266558, except where numbers are skipped below.
        /// </summary>
        IoErrorUnknown = -2147266559,
        IoErrorNotImplemented = -2147266558,
        IoErrorDeviceNotFound = -2147266557,
        IoErrorInvalidDeviceId = -2147266556,
        IoErrorIoError = -2147266555,
        IoErrorIllegalWriteWrite = -2147266554,
        IoErrorOutOfMemory = -2147266553,
        IoErrorEmptyBuffer = -2147266552,
        IoErrorConnectionInUse = -2147266551,
        IoErrorFileAlreadyOpen = -2147266550,
        IoErrorInstrumentInUse = -2147266549,

        IoErrorFailedOpenFile = -2147266548,
        /// <summary>
        /// -2147266547 is skipped here, so casting it gives a value with no named member.
        /// </summary>
        IoErrorFailedDownload = -2147266546,
        IoErrorSetFileIndex = -2147266545,
        IoErrorGetFileInfo = -2147266544,
        IoErrorCreateThread = -2147266543,

        //      from lddaemon internal
        IoErrorInvalidArgument = -2147266542,
        /// <summary>
        /// -2147266541 and -2147266540 are skipped between IoErrorInvalidArgument and this member.
        /// </summary>
        IoErrorInvalidAck = -2147266539,
        IoErrorInvalidDir = -2147266538,
        IoErrorFailedWrite = -2147266537,
        IoErrorFailedRead = -2147266536,
        IoErrorCancelByUser = -2147266535,
        IoErrorMeterInBootMode = -2147266534,
        //
        IoErrorAccessDenied = -2147266533,
        IoErrorDeviceBusy = -2147266532,
        IoErrorCommunicationInterrupted = -2147266531,
        IoErrorNotSupported = -2147266530,
        IoErrorCommunicationOverflow = -2147266529,
        IoErrorUsbPipeError = -2147266528,
        IoErrorTimeout = -2147266527,
        IoErrorNotConnected = -2147266526,
        IoErrorConnectionTimeout = -2147266525,
        IoErrorNotCached = -2147266524,
        IoErrorDeprecated = -2147266523,
        IoErrorBadState = -2147266522,
        IoErrorBufferIsTooSmall = -2147266521,
        IoErrorCommunicationChannelBusy = -2147266520,
        IoErrorDownloadInterrupted = -2147266519,
        /// <summary>
        /// Six values, -2147266518 through -2147266513, are skipped before this member.
        /// </summary>
        IoErrorTagsDoNotMatch = -2147266512,   // Marker for a conflict
        IoErrorSetLanguage = -2147266511,   // Failed to set/get language on device
        IoErrorGetDeviceIo = -2147266510,  // Device cannot provide an IO object.
        IoErrorDuplicateFileName = -2147266509,
        IoErrorFileOperationFailed = -2147266508,  // Something failed on the other end.
        IoErrorFileLocked = -2147266507,  // file locked while other open event is running.
        IoErrorSettingsMismatch = -2147266506,  // property ids dont match
        IoErrorIgnoredLastResponse = -2147266505, // A request was ignored by the target because another
                                                  // request is still pending complared to
        IoErrorOptionsMismatch = -2147266504, // options sent to server dont match those sent from client.

    }
}
