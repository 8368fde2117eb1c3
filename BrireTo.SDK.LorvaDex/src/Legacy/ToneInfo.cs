/*
 * Holds the measured and derived values of one tone and grades them against fixed quality
 * criteria. SetQualityIndicators reads the bandwidth, regression-line and critical band values
 * already stored on the instance and fills the Good flags and AllGood from them, so those inputs
 * must be set first. Archive serialization is not supported.
 */
using System;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    [Serializable]
    public class ToneInfo : IArchive
    {
        public int ToneNum { get; set; }
        public float ToneFreq { get; set; }
        public float ToneLevel { get; set; }
        public float MaskingNoise { get; set; }
        public float CriticalBw { get; set; }
        public float Audibility { get; set; }
        public float Adjustment { get; set; }
        public float Bw3dB { get; set; }
        public float BwEff { get; set; }
        public bool Is3dBBwOk { get; set; }
        public bool IsEffBwOk { get; set; }
        public bool IsRegLineValid { get; set; }
        public float RegLineStart { get; set; }
        public float RegLineEnd { get; set; }
        public float Slope { get; set; }
        public float Intercept { get; set; }

        public int ToneIndex { get; set; }
        public float CritBandStart { get; set; }
        public float CritBandEnd { get; set; }

        public bool GoodToneBw { get; set; }
        public bool GoodBEffBw { get; set; }
        public bool GoodRegLine { get; set; }
        public bool GoodTime { get; set; }
        public bool GoodWindow { get; set; }
        public bool GoodWeight { get; set; }
        public bool AllGood { get; set; }


        public bool IsOverall { get; set; }
        public float Uncertainty { get; set; }

        public uint Consolidated { get; set; }
        public float LevelCB { get; set; }


        public ToneInfo()
        {
        }


        /// <summary>
        /// A duration of exactly 60 passes; the window must be Hanning and the weighting A, and
        /// AllGood needs all six checks to be true.
        /// </summary>
        public void SetQualityIndicators(FftWindow window, WeightingNdx weight, float duration)
        {
            GoodToneBw = IsToneBandwidthOk();
            GoodBEffBw = IsBEffBandwidthOk();
            GoodRegLine = IsRegLineValid;
            GoodTime = duration >= 60.0;
            GoodWindow = (window == FftWindow.Hanning);
            GoodWeight = (weight == WeightingNdx.A);
            AllGood = GoodToneBw && GoodBEffBw && GoodRegLine && GoodTime && GoodWindow && GoodWeight;
        }

        /// <summary>
        /// Example: with CriticalBw 100, this passes only when Bw3dB is below 10.
        /// </summary>
        private bool IsToneBandwidthOk()
        {
            return Bw3dB < (CriticalBw * 0.1f);
        }

        /// <summary>
        /// Example: CriticalBw 100 and BwEff 4 give 4 percent and pass, while BwEff 5 gives 5 and
        /// fails; a CriticalBw of zero or less fails without dividing.
        /// </summary>
        private bool IsBEffBandwidthOk()
        {
            bool result = false;
            if (CriticalBw > 0)
            {
                result = ((BwEff / CriticalBw) * 100.0f) < 5.0f;
            }

            return result;
        }


        /// <summary>
        /// Evaluates the line from the passed slope and intercept, not from the Slope and Intercept
        /// properties; slope -0.5, intercept 40 and index 10 give 35.
        /// </summary>
        public float GetRegressionLineLevel(int index, float slope, float intercept)
        {
            return intercept + (slope * index);
        }

        /// <summary>
        /// Estimate the Critical band level as 5 dB above the tone level
        /// </summary>
        /// <param name="toneLevel"></param>
        /// <returns></returns>
        public float GetCriticalBandLevel(float toneLevel)
        {
            float level;
            float offset = 5.0f;

            level = toneLevel + offset;
            return level;
        }


        /// <summary>
        /// Always throws, so a ToneInfo cannot be read or written through an archive.
        /// </summary>
        public void Serialize(IArchive ar)
        {
            throw new NotSupportedException();
        }
    }
}
