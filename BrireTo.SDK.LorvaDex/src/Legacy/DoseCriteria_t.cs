/*
 * Settings for one dose calculation; unlike the byte-convertible record structs, it holds a string
 * and a bool.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

[Serializable]
public struct DoseCriteria_t
{
    public string doseName;
    public bool threshEnable;
    public byte exchRate;
    public float threshold;
    public float critLevel;
    public float critDuration;
}
