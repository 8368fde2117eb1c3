/*
 * Two kinds of haptic feedback: a click or a long press.
 */
namespace BrireTo.SDK.LorvaDex.Interface;

public enum HapticType
{
    Click,
    LongPress
}
