using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy;

/* Type DEGMIN - used in GPS data record. */
[Serializable]
public struct Degmin : ISupportByteArrayConversion
{
    /// <summary>
    /// The int degree and float minutes take 8 bytes, so each coordinate in Gps_t is 8 bytes.
    /// </summary>
    public int deg;
    public float min;
}
