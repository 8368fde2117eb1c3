/*
 * Byte-sized index of the A, C and Z weightings, valued 0, 1 and 2.
 */
namespace BrireTo.SDK.LorvaDex.Legacy
{
    public enum WeightingNdx : byte
    {
        A,
        C,
        Z
    }
}
