/*
 * A uint tag, a bool flag and a float level; bool marshals as four bytes by default, giving 12
 * bytes.
 */
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy;

[Serializable]
public struct EventTriggerConfig_t: ISupportByteArrayConversion
{
    public uint tag;
    public bool enabled;
    public float triggerLevel;
}
