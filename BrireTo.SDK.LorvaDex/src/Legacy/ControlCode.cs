/*
 * Sixteen-bit control codes that mostly cluster by high byte: 0x00 basic commands, 0x01
 * measurement, setup-file and archive commands, 0x02 power and firmware upgrade, 0x03 FFT and
 * AudCal entries plus file-system checks at 0x03E8, 0x04 Wi-Fi, 0x80 to 0x83 test and loader
 * codes, 0x91 file and settings codes, and 0xAA keys. Members are not always declared in value
 * order, so find a code by its value rather than by its position.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

/// <summary>
/// With ushort as the base type every value must fit in 0 to 0xFFFF; the highest here is the
/// implicit 0xAB00 after CmdLastKey.
/// </summary>
public enum ControlCode : ushort
{
    CmdNoOp = 0x0000,
    CmdReset = 0x0001,
    CmdReconfigure = 0x0002,
    CmdEnable = 0x0009,
    CmdDisable = 0x000A,
    CmdRun = 0x0100,
    CmdStop = 0x0101,
    CmdTrigger = 0x0102,
    CmdUnused1 = 0x0103,
    CmdLoadTeds = 0x0104,
    CmdTest = 0x0105,
    CmdDataLatch = 0x0106,
    CmdDataArchiveStore = 0x0107,
    CmdSetupFileStoreOld = 0x0108,
    CmdSetupFileDelete = 0x0109,
    CmdSetupFilenameSet = 0x010A,
    CmdEaOn = 0x010B,
    CmdEaOff = 0x010C,
    CmdCalCheckInit = 0x010D,
    CmdCalCheckEnd = 0x010E,
    CmdCalCheckSetStdLevel = 0x010F,
    CmdSetupFileRename = 0x0110,
    CmdSetupFileMakeActive = 0x0111,
    CmdSetupFileCreateDefault = 0x0112,
    CmdPrint = 0x0113,
    CmdPause = 0x0114,
    CmdDataArchiveOpen = 0x0115,
    CmdDataArchiveClose = 0x0116,
    CmdCalibrate = 0x0117,
    CmdCheckCalibration = 0x0118,
    CmdDataArchiveRename = 0x0119,
    CmdDataArchiveDelete = 0x011A,
    CmdDataArchiveCopy = 0x011B,
    CmdDataArchiveMove = 0x011C,
    CmdDataArchiveCopyAll = 0x11D,
    CmdDataArchiveMoveAll = 0x11E,
    CmdDataArchiveDisposition = 0x11F,
    CmdLoadMeasSettingsFromFile = 0x0120,
    CmdFileAverageCreate = 0x0121,
    CmdFileAverageContinue = 0x0122,
    CmdSyncTimeToGps = 0x0123,
    CmdDataArchiveListDelete = 0x0124,
    CmdRecordAudio = 0x0125,
    /// <summary>
    /// The run skips values: 0x0126 is absent, and 0x0128 to 0x012B are unused before the Cload
    /// codes at 0x012C.
    /// </summary>
    CmdEmailSendTest = 0x127,
    CmdCloadSendFile = 0x12C,
    CmdCloadSendAllFiles = 0x12D,
    CmdCloadTestConnection = 0x12E,
    CmdStaticIpApply = 0x12f,
    CmdSetupFileSaveAs = 0x0130,
    CmdSetupFileStore = 0x0131,
    CmdEmailClearQueue = 0x0132,
    CmdCloudClearQueue = 0x0133,
    CmdInitialize = 0x0202,
    CmdWake = 0x0203,
    CmdSleep = 0x0204,
    CmdUploadROMFile = 0x0205,
    CmdDeleteROMFile = 0x0206,
    CmdUpgradeROM = 0x0207,
    CmdReboot831IntEt = 0x0208,
    CmdUploadSbcDaemonFile = 0x0209,
    CmdDeleteSbcDaemonFile = 0x020A,
    CmdupgradeSbcDaemon = 0x020B,
    CmdMeterShutdown = 0x020C,
    CmdKeepBacklightAlive = 0x020D,
    CmdKeepAlive = 0x020E,
    CmdBackErase = 0x02EF,
    CmdFftGraphZoom = 0x320,
    CmdAudCalMeasSet = 0x32A,
    CmdAudCalLockFreq = 0x32B,
    CmdCheckFileSystem = 0x03E8,
    CmdFormatFileSystem = 0x03E9,
    CmdWiFiSetAccessPoint = 0x04B0,
    CmdWiFiSetStation = 0x04B1,
    CmdWiFiDeleteNetwork = 0x04B2,
    CmdWiFiAddNetwork = 0x04B3,
    CmdWiFiRefresh = 0x04B4,
    CmdWiFiConnectToNetwork = 0x04B5,
    /// <summary>
    /// CmdVcxoStep (0x807D) is declared ahead of CmdSetTHMarkers (0x8070); declaration order has no
    /// effect because every value here is explicit.
    /// </summary>
    CmdVcxoStep              = 0x807D,
    CmdSetTHMarkers          = 0x8070,
    CmdTestModeDisable       = 0x807E,
    CmdTestModeEnable        = 0x807F,
    CmdSaveCalibration       = 0x8080,
    CmdTogglePresent         = 0x8084,
    CmdPrm2103SNWrite        = 0x8085,
    CmdFlashToRam = 0x80A0,
    CmdRamToFlash = 0x81A1,
    CmdInvalidateRam = 0x82A2,
    CmdExitLoader = 0x83A2,
    CmdReboot = 0x83A3,
    CmdEraseFlash = 0x9454,
    /// <summary>
    /// By value, 0x81A2 falls between CmdRamToFlash (0x81A1) and CmdInvalidateRam (0x82A2), though
    /// it is declared after the 0x9454 erase code.
    /// </summary>
    CmdRamToFlashStatus = 0x81A2,
    CmdFormat = 0x9110,
    CmdRecall = 0x9111,
    CmdDelete = 0x9112,
    CmdRename = 0x9113,
    CmdLatchSettings = 0x9114,
    CmdDataArchiveDeleteAll = 0x9115,
    CmdFormat831BySbc = 0x9116,
    CmdFlagSettingsChanged = 0x9117,
    CmdRestoreDefaultsMode = 0x9118,
    CmdRestoreDefaults = 0x9119,
    /// <summary>
    /// CmdKey and CmdLastKey bound a 256-code block, 0xAA00 to 0xAAFF, and no named member lies
    /// between them.
    /// </summary>
    CmdKey = 0xAA00,
    /// <summary>
    /// The unnumbered member after CmdLastKey takes the next value, 0xAB00. A member inserted here
    /// without a value would take 0xAB00 instead and push that member to 0xAB01.
    /// </summary>
    CmdLastKey = 0xAAFF,
    /// <summary>
    /// The HVM200 format-and-restore G4's meter tab sends; no file states its value, so it follows on.
    /// </summary>
    CmdFormatRestore
}
