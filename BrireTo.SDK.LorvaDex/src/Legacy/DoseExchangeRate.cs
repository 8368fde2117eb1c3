/*
 * Exchange rate chosen by index: Ex3dB is 0, through Ex6dB at 3.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum DoseExchangeRate
{
    Ex3dB = 0,
    Ex4dB = 1,
    Ex5dB = 2,
    Ex6dB = 3,
}
