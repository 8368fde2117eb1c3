/*
 * Unsigned 32-bit option bits, one per feature at bits 0 to 8, with NONE as zero.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Core;

[Flags]
public enum OptionsBank0Flags : uint
{
    NONE = 0,
    OBA = 1 << 0,
    SOUND_REC = 1 << 1,
    COMMUNITY = 1 << 2,
    NO_BLE = 1 << 3,
    IH = 1 << 4,
    IOT = 1 << 5,
    APPROVALS = 1 << 6,
    QPR = 1 << 7,
    ROOMS = 1 << 8,
}
