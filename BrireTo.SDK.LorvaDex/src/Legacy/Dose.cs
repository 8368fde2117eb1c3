/*
 * Selects one of two dose calculations by index, 0 or 1.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum Dose
{
    Dose1 = 0,
    Dose2 = 1,
}
