/*
 * Bit flags over uint: OBA and SoundRec combine, so 0x03 means both.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    [FlagsAttribute]
    public enum SpartanPurchasedOption : uint
    {
        OBA = 0x01,

        SoundRec = 0x02,
    }
}
