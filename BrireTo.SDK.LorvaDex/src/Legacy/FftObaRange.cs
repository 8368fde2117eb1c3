/*
 * OBA range choices 0 to 3; ObaRangeMax, at 4, equals the number of choices before it.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum FftObaRange
{
    ObaNormalNoGain,
    ObaNormalGain,
    ObaLowNoGain,
    ObaLowGain,
    ObaRangeMax,
}
