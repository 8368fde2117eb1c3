/*
 * Two floats, max_speed then direction, 8 bytes.
 */
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy;

[Serializable]
public struct EventTHWind_t : ISupportByteArrayConversion
{
    public float max_speed;
    public float direction;
}
