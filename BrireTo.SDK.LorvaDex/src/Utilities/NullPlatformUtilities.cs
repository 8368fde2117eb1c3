/*
 * Platform utilities whose haptic feedback call does nothing for any input.
 */
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Utilities;

public class NullPlatformUtilities : IPlatformUtilities
{
    public void GenerateHapticFeedback(HapticType hapticType = HapticType.Click)
    { }
}
