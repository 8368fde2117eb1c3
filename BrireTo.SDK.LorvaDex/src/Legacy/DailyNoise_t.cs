/*
 * A fixed-size record of daily noise figures. The two fixed buffers hold 24 floats each inline, so
 * the struct is 59 floats, 236 bytes, and contains no references.
 */
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy;

[Serializable]
public unsafe struct DailyNoise_t : ISupportByteArrayConversion
{
    public fixed float HNL[24];
    public float Time;
    public fixed float TimeHr[24];
    public float Lden_Day;
    public float T_Lden_Day;
    public float Lden_Eve;
    public float T_Lden_Eve;
    public float Lden_Night;
    public float T_Lden_Night;
    public float Ldn_Day;
    public float T_Ldn_Day;
    public float Ldn_Night;
    public float T_Ldn_Night;
}
