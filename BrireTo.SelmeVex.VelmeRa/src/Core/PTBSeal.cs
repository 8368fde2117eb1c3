/*
 * Unsigned flags with one bit each from bit 0 to bit 8, so Firmware | Mic is 0x12. Valid is 0,
 * meaning no bit is set.
 */
using System;

namespace BrireTo.SelmeVex.VelmeRa.Core
{
    [Flags]
    public enum PTBSeal : UInt32
    {
        Valid       = 0 << 0,
        Option      = 1 << 0,
        Firmware    = 1 << 1,
        Mode        = 1 << 2,
        Preamp      = 1 << 3,
        Mic         = 1 << 4,
        NF30        = 1 << 5,
        Calibration = 1 << 6,
        Sensitivity = 1 << 7,
        MicCorrection = 1 << 8,

    }

}
