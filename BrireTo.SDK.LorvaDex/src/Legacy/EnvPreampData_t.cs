/*
 * Six float extremes, 24 bytes: the maxima of RH, Temp and Dew, then the minima in the same order.
 */
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy;

[Serializable]
public struct EnvPreampData_t : ISupportByteArrayConversion
{
    public float RHMax;
    public float TempMax;
    public float DewMax;
    public float RHMin;
    public float TempMin;
    public float DewMin;
}
