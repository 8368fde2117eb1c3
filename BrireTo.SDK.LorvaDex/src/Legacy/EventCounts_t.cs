/*
 * An int count followed by a float duration, 8 bytes.
 */
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy;

[Serializable]
public struct EventCounts_t : ISupportByteArrayConversion
{
    public int count;                    /* Event count. */
    public float duration;               /* Event duration. */
};
