/*
 * Byte detector ids starting at 1; Impulse is 3 here but 0 in DetectorNdx.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum DetectorId : byte
{
    Fast = 1,
    Slow = 2,
    Impulse = 3
}
