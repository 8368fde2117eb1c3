using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy;

[Serializable]
public struct EventTriggerInfo_t : ISupportByteArrayConversion
{
    /// <summary>
    /// 8 bytes.
    /// </summary>
    public int source_id;        // LEQ is 0, others added later
    public float level;
}
