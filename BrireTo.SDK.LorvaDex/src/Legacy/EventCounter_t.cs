using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy;

/* Type EVENT_COUNT_t. */
[Serializable]
public struct EventCounter_t : ISupportByteArrayConversion
{
    /// <summary>
    /// The four private fields below still take space in the layout, so the struct is 24 bytes.
    /// </summary>
    public int count;                /* Event count. */
    public float elapsed_time;       /* Duration of event. */
    float levelup;
    float leveldn;
    int flag;
    int p_event;
}
