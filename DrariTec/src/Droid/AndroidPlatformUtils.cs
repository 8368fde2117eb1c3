/*
 * Gives haptic feedback on Android as a short vibration, and only while the app-wide
 * App.HapticFeedbackEnabled setting is on.
 */
using BrireTo.SDK.LorvaDex.Interface;
using DrariTec.Maui;
using Microsoft.Maui.Devices;
using System;

namespace DrariTec.Droid
{
    public class AndroidPlatformUtils : IPlatformUtilities
    {
        public void GenerateHapticFeedback(HapticType hapticType = HapticType.Click)
        {
            if (App.HapticFeedbackEnabled)
            {
                // A long press vibrates for 0.1 s (100 ms); every other haptic type vibrates for
                // 0.06 s (60 ms).
                var duration = TimeSpan.FromSeconds(hapticType == HapticType.LongPress ? .1 : .06);

                Vibration.Default.Vibrate(duration);
            }
        }
    }
}
