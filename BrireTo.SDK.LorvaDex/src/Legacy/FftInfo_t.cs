using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy;

[Serializable]
public struct FftInfo_t : ISupportByteArrayConversion
{
    /// <summary>
    /// Offsets follow the trailing comments.
    /// </summary>
    public uint   flag;    /* Event flag */
    public uint   startSec;                    // offset 04
    public uint   startMicroSec;               // offset 08
    public float  duration;        /**<Duration time in seconds*/                                                   // offset 12
    public int    count;           /**<Number of FFTs accumulated since FFt Clear */                                // offset 16
    public int    overloadCount;   /**<Number of FFTs where there was an overload */                                // offset 20
    public float  overloadDuration; /**< Max amount of time in a single FFT record that had an overload  */         // offset 24
    public float  leq;             /**<Leq of the accumulated FFT in dBFS*/                                         // offset 28
    public float  lpeak;           /**<Max peak value from any FFT that was part of this accumulated record */      // offset 32
    /// <summary>
    /// At 36, so the struct is 40 bytes.
    /// </summary>
    public uint   arrSize;                                                                                          // offset 36

};
