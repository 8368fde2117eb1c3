/*
 * Notification codes numbered 0 to 27 by explicit values, with None as 0. SequenceMask keeps only
 * the low 24 bits, and every code fits within them.
 */
namespace BrireTo.SelmeVex.VelmeRa.Core
{
    public enum NotificationID
    {
        None = 0,
        PreampConnected = 1,
        PreampDisconnected = 2,
        ImproperShutdownSaveFile = 3,
        FileOperationComplete = 4,
        CheckFilesystemSuccess = 5,
        CheckFilesystemError = 6,
        FormatSuccess = 7,
        FormatError = 8,
        FormatResetFilesystemError = 9,
        FormatResetFilesystemSuccess = 10,
        FileOperationFailures = 11,
        BatteryLowWarning1 = 12,
        BatteryLowWarning2 = 13,
        BatteryLowWarning3 = 14,
        BatteryLowWarning4 = 15,
        BatteryLowShutdown = 16,
        ExtPowerLowWarning1 = 17,
        ExtPowerLowShutdown = 18,
        UsbActiveFilePresent = 19,
        UsbActiveFileNotValid = 20,
        UsbHostOlLp = 21,
        UsbHostOlHp = 22,
        PromptStore = 23,
        PlaybackStopped = 24,
        SftpPushSucceded = 25,
        SftpPushFailed = 26,
        SftpPushQueueFull = 27,
        /// <summary>
        /// Masking drops the top eight bits, so 0x05000003 &amp; 0x00FFFFFF gives 3,
        /// ImproperShutdownSaveFile.
        /// </summary>
        SequenceMask = 0x00FFFFFF,
    }
}
