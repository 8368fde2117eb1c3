/*
 * Pairs a Frequency id with a string and two floats.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

[Serializable]
public struct FilterFreqInfo_t
{
    public Frequency id;
    public string str;
    public float filterFreq;
    public float filterBand;
}
