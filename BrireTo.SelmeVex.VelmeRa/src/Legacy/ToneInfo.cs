/*
 * Holds per-tone analysis results and turns them into pass/fail indicators, along with small plot
 * containers for the critical band, the regression line and the centre frequency.
 * SetQualityIndicators should run after the bandwidth and regression fields are filled, since it
 * reads them through the two bandwidth checks and copies IsRegLineValid.
 */
using System;
using System.Collections.Generic;
using BrireTo.SelmeVex.VelmeRa.Archive;

using static BrireTo.SelmeVex.VelmeRa.Core.SlmConstants;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
    [Serializable]
    public class ToneInfo : IArchive
    {
        public  int ToneNum { get; set; }
        public  float ToneFreq { get; set; }
        public  float ToneLevel { get; set; }
        public  float MaskingNoise { get; set; }
        public  float CriticalBw { get; set; }
        public  float Audibility { get; set; }
        public  float Adjustment { get; set; }
        public  float Bw3dB { get; set; }
        public  float BwEff { get; set; }
        public  bool Is3dBBwOk { get; set; }
        public  bool IsEffBwOk { get; set; }
        public  bool IsRegLineValid { get; set; }
        public  int RegLineStart { get; set; }
        public  int RegLineEnd { get; set; }
        public  float Slope { get; set; }
        public  float Intercept { get; set; }
        public  int ToneIndex { get; set; }
        public  int CritBandStart { get; set; }
        public  int CritBandEnd { get; set; }
        public  bool GoodToneBw { get; set; }
        public  bool GoodBEffBw { get; set; }
        public  bool GoodRegLine { get; set; }
        public  bool GoodTime { get; set; }
        public  bool GoodWindow { get; set; }
        public  bool GoodWeight { get; set; }
        public  bool AllGood { get; set; }

        public ToneInfo()
        {
        }

        /// <summary>
        /// AllGood is true only when all six checks pass: tone bandwidth, effective bandwidth, a
        /// valid regression line, a duration of at least 60, a Hanning window and A weighting.
        /// </summary>
        public void SetQualityIndicators(FftWindow window, WeightingNdx weight, float duration)
        {
            GoodToneBw = IsToneBandwidthOk();
            GoodBEffBw = IsBEffBandwidthOk();
            GoodRegLine = IsRegLineValid;
            GoodTime = duration >= 60.0;      //need a minimum 60 seconds integration
            GoodWindow = window == FftWindow.Hanning;   //can only use a Hanning window
            GoodWeight = weight == WeightingNdx.A;      //must be A weighted.
            AllGood = GoodToneBw & GoodBEffBw & GoodRegLine & GoodTime & GoodWindow & GoodWeight;
        }

        /// <summary>
        /// With CriticalBw 100, a Bw3dB of 9 passes because it is below 10, while 10 fails.
        /// </summary>
        private bool IsToneBandwidthOk()
        {
            //used for determing what color to make the tone info table entries
            return Bw3dB < CriticalBw * 0.1f;
        }

        /// <summary>
        /// A zero or negative critical bandwidth fails. Otherwise BwEff 4 against CriticalBw 100 is
        /// 4 percent, which is under the 5 percent limit.
        /// </summary>
        private bool IsBEffBandwidthOk()
        {
            bool ok = false;
            if (CriticalBw > 0.0)
            {
                ok = (BwEff / CriticalBw * 100.0f) < 5.0;
            }
            return ok;
        }

        /// <summary>
        /// Uses the passed slope and intercept, not the Slope and Intercept properties. Slope -0.5
        /// and intercept 40 at index 10 give 35.
        /// </summary>
        public float GetRegressionLineLevel(int index, float slope, float intercept)
        {
            return intercept + slope * index;
        }

        /// <summary>
        /// Adds a fixed 5 to the given tone level.
        /// </summary>
        public float GetCriticalBandLevel(float toneLevel)
        {
            float nt = 5.0F;
            return toneLevel + nt;
        }

        public void Serialize(IArchive ar)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Pairs a frequency list with a value list for one plotted curve.
    /// </summary>
    public class TonePlot
    {
        public TonePlot(IList<float> frqs, IList<float> vals)
        {
            Frqs = frqs;
            Vals = vals;
        }
        /// <summary>
        /// Leaves both lists null until they are assigned.
        /// </summary>
        public TonePlot()
        {
            Frqs = null;
            Vals = null;
        }
        public IList<float> Frqs { get; set; }
        public IList<float> Vals { get; set; }
    }

    public class ToneMetrics
    {
        public TonePlot CritBand { get; set; }
        public TonePlot RegLine { get; set; }
        public TonePlot CenterFrq { get; set; }
    }
}
