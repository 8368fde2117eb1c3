/*
 * Selects which FFT level array to use: Avg 0, Max 1.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum FftLevel
{
    Avg = 0,
    Max = 1,
}
