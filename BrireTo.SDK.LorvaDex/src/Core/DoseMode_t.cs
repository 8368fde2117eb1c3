/*
 * Matches the first two values of DoseMode: dose is 0 and ISO is 1.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
    public enum DoseMode_t
    {
        DOSE_MODE_DOSE = 0,
        DOSE_MODE_ISO = 1,
    }
}
