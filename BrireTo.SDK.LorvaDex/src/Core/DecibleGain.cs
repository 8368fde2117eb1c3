/*
 * Gain steps from 0 to 50 dB in 10 dB steps, numbered 0 to 5, with Int32.MaxValue marking an
 * invalid gain.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    public enum DecibleGain
    {
        [DisplayString("0")] Gain_0dB = 0, 
        [DisplayString("10")] Gain_10dB = 1,
        [DisplayString("20")] Gain_20dB = 2,
        [DisplayString("30")] Gain_30dB = 3,
        [DisplayString("40")] Gain_40dB = 4,
        [DisplayString("50")] Gain_50dB = 5,

        Gain_Invalid = Int32.MaxValue,
    }
}
