/*
 * FFT line counts by index, largest first: L6400 is 0, L400 is 4.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum FftLines
{
    L6400,
    L3200,
    L1600,
    L800,
    L400,
}
