/*
 * Tonality standard choice: None at 0, then two standards at 1 and 2.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum FftTonalityStandard
{
    None = 0,
    Tone1996_2 = 1,
    Tone20065 = 2,
}
