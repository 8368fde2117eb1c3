/*
 * Four int point indexes, 16 bytes, in the order start, twentydB, thirtydB, stop.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

[Serializable]
public struct DataLimits_t
{
    public int startPoint;
    public int twentydBPoint;
    public int thirtydBPoint;
    public int stopPoint;
}
