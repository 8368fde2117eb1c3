using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy;

/// <summary>
/// 6401 floats per array, 25604 bytes each. 6400 lines plus 1 bin.
/// </summary>
[Serializable]
public struct FftLevels_t : ISupportByteArrayConversion
{
    /* Note that this array can be large enough to handle the maximum 6400 line case.  The whole thing does not need to be filled in if lesser
     * line counts are used. */
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6401, ArraySubType = UnmanagedType.R4)]
    public float[] levelAvg;
    /// <summary>
    /// Must also be exactly 6401 floats to marshal.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6401, ArraySubType = UnmanagedType.R4)]
    public float[] levelMax;
};
