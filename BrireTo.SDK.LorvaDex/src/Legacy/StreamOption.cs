/*
 * Gives each streamed quantity its own bit so choices combine with |; ALeq | CLeq, for example, is
 * 0x21. Bits 0–4, 5–9 and 10–14 hold the same five items for A, C and Z, bits 15–18 the OBA items,
 * bit 19 Flags, bits 20–22 the W items and bits 23–26 the rest.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    [Flags]
    public enum StreamOption : uint
    {
        ALeq = 0x00000001,
        APeak = 0x00000002,
        ASlowSpl = 0x00000004,
        AFastSpl = 0x00000008,
        AImplSpl = 0x00000010,
      
        CLeq = 0x00000020,
        CPeak = 0x00000040,
        CSlowSpl = 0x00000080,
        CFastSpl = 0x00000100,
        CImplSpl = 0x00000200,
      
        ZLeq = 0x00000400,
        ZPeak = 0x00000800,
        ZSlowSpl = 0x00001000,
        ZFastSpl = 0x00002000,
        ZImplSpl = 0x00004000,
      
        ObaLeq11 = 0x00008000,
        ObaSpl11 = 0x00010000,
        ObaLeq13 = 0x00020000,
        ObaSpl13 = 0x00040000,

        Flags	= 0x00080000, // the host should use an Options1_t to change the view.  Subject to a side effect on setting grid rows.

        WSlowSpl	= 0x00100000,
        WFastSpl	= 0x00200000,
        WImplSpl	= 0x00400000,

        Tms			= 0x00800000,
        Wind		= 0x01000000,
        TempHumidityPressure = 0x02000000,
        Precip = 0x04000000
    }
}
