/*
 * Plays a haptic tap only when App.HapticFeedbackEnabled is set. LongPress maps to the long-press
 * pattern and every other HapticType to a click. The work is posted to the main thread and the
 * returned task is not awaited, so the catch covers only the scheduling call.
 */
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using Microsoft.Maui.Devices;

namespace DrariTec.Maui.Platforms.iOS
{
    public class iOS_PlatformUtils : IPlatformUtilities
    {
        public void GenerateHapticFeedback(HapticType hapticType = HapticType.Click)
        {
            if (DrariTec.Maui.App.HapticFeedbackEnabled)
            {
                try
                {
                    HapticFeedbackType feedbackType = (hapticType == HapticType.LongPress) ? HapticFeedbackType.LongPress : HapticFeedbackType.Click;
                    Microsoft.Maui.ApplicationModel.MainThread.InvokeOnMainThreadAsync(() => { HapticFeedback.Perform(feedbackType); });
                }
                catch (Exception ex)
                {
                    LdDebug.WriteLine("EXCEPTION: " + ex.Message);
                }
            }
        }
    }
}
