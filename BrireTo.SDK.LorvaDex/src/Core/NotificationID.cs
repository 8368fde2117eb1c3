/*
 * Enumerates notification identifiers for preamp, file database, battery and power, USB, playback
 * and SFTP push events, numbered in order from None at 0, plus a mask over the low 24 bits.
 */
namespace BrireTo.SDK.LorvaDex.Core;

public enum NotificationID
{
    /// <summary>
    /// Values are positional, so inserting an entry shifts every later identifier.
    /// </summary>
    None,

    // Preamp
    PreampConnected,
    PreampDisconnected,

    // File database
    ImproperShutdownSaveFile,
    FileOperationComplete,
    CheckFilesystemSuccess,
    CheckFilesystemError,
    FormatSuccess,
    FormatError,
    FormatResetFilesystemError,
    FormatResetFilesystemSuccess,
    FileOperationFailures,

    // Battery notifications
    BatteryLowWarning1,
    BatteryLowWarning2,
    BatteryLowWarning3,
    BatteryLowWarning4,
    BatteryLowShutdown,
    ExtPowerLowWarning1,
    ExtPowerLowShutdown,
    UsbActiveFilePresent,
    UsbActiveFileNotValid,
    UsbHostOlLp,
    UsbHostOlHp,
    PromptStore,
    PlaybackStopped,
    // SLM monitor proxy push
    SftpPushSucceded,
    SftpPushFailed,
    SftpPushQueueFull,
    // Sequence Number
    SequenceMask = 0x00FFFFFF
}
