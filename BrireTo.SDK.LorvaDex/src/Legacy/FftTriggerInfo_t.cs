/*
 * An int source followed by a float level, 8 bytes.
 */
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy;

[Serializable]
public struct FftTriggerInfo_t : ISupportByteArrayConversion
{
    public int triggerSource;
    public float triggerLevel;
}
