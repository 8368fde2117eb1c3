/*
 * The same pair of points as DataLimitsEDT_t, stored as uint instead of int.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

[Serializable]
public struct DataLimitsEdt_t
{
    public uint peakPoint;
    public uint tendBPoint;
}
