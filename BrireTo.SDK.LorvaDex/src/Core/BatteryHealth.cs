/*
 * Ranks battery state from Unknown 0 and Replace 1 up to Good 3.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
    public enum BatteryHealth
    {
        Unknown = 0,
        Replace = 1,
        Fair = 2,
        Good = 3
    }
}
