/*
 * Four wind-direction forms, numbered from Compass at 0 through Volts at 3.
 */
namespace BrireTo.SDK.LorvaDex.Legacy
{
    public enum WindDirection
    {
        Compass,
        Degrees,
        Percent,
        Volts
    }
}
