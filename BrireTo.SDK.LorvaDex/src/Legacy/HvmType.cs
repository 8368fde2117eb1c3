/*
 * Instrument variant: HVM100 is 0, HVM200 is 1.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum HvmType
{
    HVM100 = 0,
    HVM200 = 1,
}
