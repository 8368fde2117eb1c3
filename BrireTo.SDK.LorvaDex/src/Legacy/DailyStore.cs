/*
 * Stores per day given as indexes, so TwentyFourPerDay is 7, not 24.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum DailyStore
{
    Never = 0,
    OnePerDay = 1,
    TwoPerDay = 2,
    FourPerDay = 3,
    SixPerDay = 4,
    EightPerDay = 5,
    TwelvePerDay = 6,
    TwentyFourPerDay = 7,
}
