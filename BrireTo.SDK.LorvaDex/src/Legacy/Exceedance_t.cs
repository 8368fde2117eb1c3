using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy;

/* Type EXCEEDANCE_t */
[Serializable]
public struct Exceedance_t : ISupportByteArrayConversion
{
    /// <summary>
    /// These 56 bytes match the start of EventRecord_t.
    /// </summary>
    public uint flag;            /* Designates event or exceedance: 1 = event, 0 = exceedance */
    /// <summary>
    /// A value of uint seconds reaches past 2038 without wrapping, but it cannot go below 1970.
    /// </summary>
    public uint timestamp;       /* Seconds since 1/1/1970 */
    public float duration;       /* Duration of this exceedance in seconds */
    public float level;          /* Accumulated A-weighted Leq in dBA */
    public float pkmax;          /* Max C-weighted Sound Pressure Level */
    public float max;            /* Max Sound Pressure Level */
    public uint tmax;            /* Time of Lmax occurrence (seconds since 1/1/1970) */
    public uint ExTHcount;       /* Number of threshold exceedances in refresh interval */
    public uint ExTHpretrigger;  /* External threshold event file seek pos */
    public uint THrecord;        /* External threshold recording enabled */
    public float triglevel;      /* External threshold trigger level */
    public uint NumSR;           /* Number of autostore records for ext events */
    public uint CurrExTHlocation;/* Current external threshold event file seek position */
    /// <summary>
    /// The struct ends at 56 bytes.
    /// </summary>
    public uint ExTHposttrigger; /* For Ext Exceed headers */
};
