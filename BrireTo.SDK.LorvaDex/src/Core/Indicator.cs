/*
 * Status flags packed into one 32-bit unsigned word. Most members are single bits, but some are
 * multi-bit codes or aliases sharing a value, so test codes by mask rather than by HasFlag alone.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    [Flags]
    public enum Indicator : UInt32
    {
        None =                  0x00000000,
        
        UsbPresent =            0x00000001,          // TAG_MA_INDICATOR
        UsbActivePrimary =      0x00000002,
        BatteryPowered =        0x00000004,
        UsbPowered =            0x00000008,

        ExternalyPowered =      0x00000010,
        /// <summary>
        /// FileOperationLSB and FileOperationMSB form a two-bit field: Delete is 0x20, FromInternal
        /// is 0x40 and ToInternal is 0x60. Mask with 0x60 and compare, because HasFlag(Delete) is
        /// also true for ToInternal.
        /// </summary>
        FileOperationLSB =      0x00000020,
        FileOperationMSB =      0x00000040,
        FileOperationDelete =   FileOperationLSB,

        FileOperationFromInternal = FileOperationMSB,
        FileOperationToInternal = FileOperationLSB | FileOperationMSB,
        PowerSave =             0x00000080,
        DisplayBacklightOff =   0x00000100,

        Charging =              0x00000200,
        RecoveryImage =         0x00000400,
        /// <summary>
        /// Bits 0x800, 0x1000 and 0x2000 form one WiFi code: AccessPoint is 0x2800 and Disconnected
        /// is 0x3000. Compare (value &amp; WiFiAllBits) against the code rather than testing single
        /// bits.
        /// </summary>
        WiFiStation0 =          0x00000800,
        WiFiStation1 =          0x00001000,

        WiFiStation2 =          WiFiStation0 | WiFiStation1,
        WiFiStation3 =          0x00002000,
        WiFiAccessPoint =       WiFiStation0 | WiFiStation3,
        WiFiDisconnected =      WiFiStation1 | WiFiStation3,
        WiFiAllBits =           WiFiStation0 | WiFiStation1 | WiFiStation3,

        NtpTimeSync =           0x00004000,
        GpsTimeSync =           0x00008000,
        PrinterPresent =        0x00010000,
        StreamingAudio =        0x00020000,

        FileSystemCheck =       0x00040000,
        FileSystemFormat =      0x00080000,
        FileSystemFormatRestor= 0x00100000,

        FileOpenIpcLocal =      0x00200000,
        FileOpenIpcRemote =     0x00400000,
        FileOpenUsbRemote =     0x00800000,
        SftpFilePushBusy =      0x01000000,

        SettingChange0 =        0x02000000,
        SettingChange1 =        0x04000000,
        SettingChangeBits =     SettingChange0 | SettingChange1,

        SettingChangeMask =    SettingChangeBits,      // TAG_SLM_MEASSTATE
        /// <summary>
        /// SlmBusy and FileSystemBusy alias DeviceBusy, so one bit reports all three.
        /// </summary>
        DeviceBusy =           0x08000000,
        SlmBusy =              DeviceBusy,
        FileSystemBusy =       DeviceBusy,
        UsingTeds =            0x10000000,

        SslRequired =       0x20000000,

        AuthRequired =      0x40000000,
        /// <summary>
        /// The top bit fits only because the enum's base type is UInt32.
        /// </summary>
        GuestNoPassword =   0x80000000
    }
}
