using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy;

[Serializable]
public struct EventRecord_t : ISupportByteArrayConversion
{
    /// <summary>
    /// The first 56 bytes have the same layout as Exceedance_t.
    /// </summary>
    public uint flag;            /* Designates event or exceedance: 1 = event, 0 = exceedance */
    public uint timestamp;       /* Absolute time in UTC seconds */
    public float duration;       // offset  8
    public float level;          // offset 12
    public float pkmax;          // offset 16
    public float max;            // offset 20
    public uint tmax;            // offset 24
    public uint ExTHcount;       // offset 28
    public uint ExTHpretrigger;  // offset 32
    public uint THrecord;        // offset 36
    public float triglevel;      // offset 40
    public uint NumSR;           // offset 44
    public uint CurrExTHlocation;// offset 48
    public uint ExTHposttrigger; // offset 52
    public uint timestamp_usec;  // offset 56

    public uint tmax_usec;     // offset 60

    /// <summary>
    /// 8 bytes: an int source id and a float level.
    /// </summary>
    public EventTriggerInfo_t trigger; // offset 64
    /// <summary>
    /// 36 bytes, so weather starts at 72 + 36 = 108.
    /// </summary>
    public EventLevelInfo_t levels;    // offset 72
    /// <summary>
    /// 16 bytes, which makes the record 124 bytes.
    /// </summary>
    public EventWeatherInfo_t weather; // offset 108
};
