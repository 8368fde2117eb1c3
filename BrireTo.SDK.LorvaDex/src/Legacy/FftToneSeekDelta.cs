/*
 * Tone seek deltas by index: D1dB is 0, through D4dB at 3.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum FftToneSeekDelta
{
    D1dB = 0,
    D2dB = 1,
    D3dB = 2,
    D4dB = 3,
}
