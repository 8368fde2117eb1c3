/*
 * Two 8-byte Degmin positions, a float, two uints and ushort flags: 30 bytes, padded to 32.
 */
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy;

/* Type GPS_t */
[Serializable]
public struct Gps_t : ISupportByteArrayConversion
{
    public Degmin latitude;
    public Degmin longitude;
    public float altitude;
    public uint time;
    public uint date;
    public ushort flags;
}
