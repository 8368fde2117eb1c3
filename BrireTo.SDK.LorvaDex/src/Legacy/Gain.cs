/*
 * Gain choice: None 0, TwentydB 1.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum Gain
{
    None,
    TwentydB,
}
