/*
 * Integer column positions for H2 data. 0 is the time stamp; 1 to 23 hold rms, peak, vdv, min, max
 * and raw values per axis, with a Sum column for every group but vdv; the OBA blocks start at 24.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public static class H2Index
{
    /// <summary>
    /// Width of the first OBA block; secondOba is placed right after it, so changing this moves
    /// that index.
    /// </summary>
    const int LENGTH_OF_FIRST_OBA = 78;

    public const int timeStamp   = 0;
    public const int rmsX        = 1;
    public const int rmsY        = 2;
    public const int rmsZ        = 3;
    public const int rmsSum      = 4;
    public const int peakX       = 5;
    public const int peakY       = 6;
    public const int peakZ       = 7;
    public const int peakSum     = 8;
    public const int vdvX        = 9;
    public const int vdvY        = 10;
    public const int vdvZ        = 11;
    public const int minX        = 12;
    public const int minY        = 13;
    public const int minZ        = 14;
    public const int minSum      = 15;
    public const int maxX        = 16;
    public const int maxY        = 17;
    public const int maxZ        = 18;
    public const int maxSum      = 19;
    public const int rawX        = 20;
    public const int rawY        = 21;
    public const int rawZ        = 22;
    public const int rawSum      = 23;
    public const int firstOba    = 24;
    /// <summary>
    /// 24 + 78 = 102, the first column past the first OBA block.
    /// </summary>
    public const int secondOba   = firstOba + LENGTH_OF_FIRST_OBA;

    public static object Layout = null;
}
