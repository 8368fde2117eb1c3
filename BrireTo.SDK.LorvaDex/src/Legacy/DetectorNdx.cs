/*
 * Byte detector index with a long and a one-letter display name for each member. Unlike
 * DetectorId, Impulse is 0 here, while Fast and Slow keep 1 and 2.
 */
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Legacy;

public enum DetectorNdx : byte
{
    [DisplayString("", DisplayStringType.DisplayString, Name = "Impulse")]
    [ShortDisplayString("", Name = "I")]
    Impulse = 0,
    [DisplayString("", DisplayStringType.DisplayString, Name = "Fast")]
    [ShortDisplayString("", Name = "F")]
    Fast = 1,
    [DisplayString("", DisplayStringType.DisplayString, Name = "Slow")]
    [ShortDisplayString("", Name = "S")]
    Slow = 2
}
