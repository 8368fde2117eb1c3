/*
 * Nine floats, 36 bytes: leq, lmax and lpeak for each of the a, c and z groups. This matches the
 * span from offset 72 to 108 in EventRecord_t.
 */
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy;

[Serializable]
public struct EventLevelInfo_t: ISupportByteArrayConversion
{
    public float a_leq;
    public float a_lmax;
    public float a_lpeak;

    public float c_leq;
    public float c_lmax;
    public float c_lpeak;

    public float z_leq;
    public float z_lmax;
    public float z_lpeak;
}
