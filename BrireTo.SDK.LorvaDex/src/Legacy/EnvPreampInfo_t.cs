/*
 * Three float readings, RH, Temp and Dew, followed by three uint fields, 24 bytes in all.
 */
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy;

[Serializable]
public struct EnvPreampInfo_t : ISupportByteArrayConversion
{
    public float RH;
    public float Temp;
    public float Dew;
    public uint modelnum;
    public uint serialnum;
    public uint flags;
}
