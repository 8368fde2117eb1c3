/*
 * Two range choices numbered by declaration order: Low 0, High 1.
 */
namespace BrireTo.SDK.LorvaDex.Legacy
{
    public enum SrRange
    {
        Low,
        High,
    }
}
