/*
 * The EnvPreampInfo_t fields plus a trailing version word, with no byte-array interface.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

[Serializable]
public struct EnvPreampInfoEx_t
{
    public float RH;
    public float Temp;
    public float Dew;
    public uint modelnum;
    public uint serialnum;
    public uint flags;
    public uint version;

}
