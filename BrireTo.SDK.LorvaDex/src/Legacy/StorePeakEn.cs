/*
 * Two choices numbered by declaration order: None 0, Peak 1.
 */
namespace BrireTo.SDK.LorvaDex.Legacy
{
    public enum StorePeakEn
    {
        None,
        Peak,

    }
}
