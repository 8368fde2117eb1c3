/*
 * An FFT record made of info, the two 6401-float level arrays, and trigger info, in that order.
 */
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy;

[Serializable]
public struct FftRecord_t : ISupportByteArrayConversion
{
    public FftInfo_t stInfo;
    public FftLevels_t stLevels;
    public FftTriggerInfo_t triggerInfo;
}
