/*
 * Status bits packed into one int. Most members are single flags, but the file-operation and Wi-Fi
 * members are numbers held in bit groups, so they are masked and compared, not tested bit by bit.
 */
using System;

namespace BrireTo.SelmeVex.VelmeRa.Core
{
    [Flags]
    public enum Indicator
    {
        None = 0,
        UsbPresent = 0x00000001,
        UsbActivePrimary = 0x00000002,
        BatteryPowered = 0x00000004,
        UsbPowered = 0x00000008,
        ExternalyPowered = 0x00000010,
        /// <summary>
        /// Bits 0x20 and 0x40 form a two-bit field whose values reuse them: 0x20 is delete, 0x40 is
        /// from internal, and 0x60 is to internal.
        /// </summary>
        FileOperationLSB = 0x00000020,
        FileOperationMSB = 0x00000040,
        FileOperationDelete = 0x00000020,
        FileOperationFromInternal = 0x00000040,
        FileOperationToInternal = 0x00000060,
        PowerSave = 0x00000080,
        DisplayBacklightOff = 0x00000100,
        Charging = 0x00000200,
        RecoveryImage = 0x00000400,
        /// <summary>
        /// WiFiAllBits masks a three-bit field: 0x1800 &amp; 0x3800 gives WiFiStation2, yet
        /// HasFlag(WiFiStation0) is also true for that value.
        /// </summary>
        WiFiStation0 = 0x00000800,
        WiFiStation1 = 0x00001000,
        WiFiStation2 = 0x00001800,
        WiFiStation3 = 0x00002000,
        WiFiAccessPoint = 0x00002800,
        WiFiDisconnected = 0x00003000,
        WiFiAllBits = 0x00003800,
        NtpTimeSync = 0x00004000,
        GpsTimeSync = 0x00008000,
        PrinterPresent = 0x00010000,
        StreamingAudio = 0x00020000,
        PropertyChangeMask = 0x06000000,
        DevBusy = 0x08000000,
    }
}
