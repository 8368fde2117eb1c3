using System;
using System.Collections.Generic;

namespace BrireTo.UnmanagedUtils
{
    /// <summary>
    /// A tone found by the ISO 1996-2 (Annex C) method. Frequencies and bandwidths are in hertz;
    /// ToneIndex, RegLineStart/End and CritBandStart/End are FFT line numbers; Slope and
    /// Intercept give the regression line in dB against the line number.
    /// </summary>
    public struct Tone1996_2
    {
        public float ToneFreq;
        public float ToneLevel;
        public float MaskingNoise;
        public float CriticalBw;
        public float Audibility;
        public float Adjustment;
        public float Bw3db;
        public float BwEff;
        public bool b3DbBwOk;
        public bool bEffBwOk;
        public bool bRegLineValid;
        public int RegLineStart;
        public int RegLineEnd;
        public float Slope;
        public float Intercept;
        public int ToneIndex;
        public int CritBandStart;
        public int CritBandEnd;
    }

    /// <summary>A frequency band in hertz.</summary>
    public struct FreqBand
    {
        public float Start;
        public float End;
    }

    /// <summary>
    /// A tone found by the ISO/PAS 20065 method. Level is LT, MaskingNoise the mean narrow-band
    /// noise level LS, LevelCB the masking noise level LG in the critical band CB; CbNoise spans
    /// the lines taken as noise. Consolidated counts the other tones of the band summed into it.
    /// </summary>
    public struct Tone20065
    {
        public float Frequency;
        public float Level;
        public float Audibility;
        public float Uncertainty;
        public float MaskingNoise;
        public float LevelCB;
        public FreqBand CB;
        public FreqBand CbNoise;
        public uint Consolidated;
    }

    /// <summary>
    /// Tone analysis of a dB spectrum whose lines run evenly from 0 Hz to the frequency span.
    /// </summary>
    public static class Tonality
    {
        public const int MAX_FFT_LINES = 6401;

        // The 20065 method prescribes the Hanning window.
        private const float HanningNoiseBw = 1.5f;

        private static float _winCorr = HanningNoiseBw;
        private static float _seekDelta = 2.0f;
        private static float _range = 1.0f;

        /// <summary>
        /// Sets the window's noise bandwidth factor, the tone seek criterion (dB) and the
        /// regression range (a multiple of the critical bandwidth) for the 1996-2 analysis.
        /// </summary>
        public static void Init1996_2(float winCorr, float seekDelta, float range)
        {
            _winCorr = winCorr > 0 ? winCorr : 1.0f;
            _seekDelta = seekDelta;
            _range = range > 0 ? range : 1.0f;
        }

        public static IList<Tone1996_2> GetTonality1996_2(float[] dB, uint span)
        {
            var tones = new List<Tone1996_2>();
            int n = dB?.Length ?? 0;
            if (n < 3 || n > MAX_FFT_LINES || span == 0)
                return tones;

            float df = (float)span / (n - 1);
            float bwEff = df * _winCorr;

            // Tone candidates: local maxima from which the level falls by the seek criterion on
            // both sides. Their lines are left out of the noise regression.
            var peaks = new List<(int Peak, int Lo, int Hi)>();
            var isTone = new bool[n];
            for (int k = 1; k < n - 1; k++)
            {
                if (!(dB[k] > dB[k - 1] && dB[k] >= dB[k + 1]))
                    continue;
                int lo = Downhill(dB, k, -1), hi = Downhill(dB, k, 1);
                if (dB[k] - dB[lo] < _seekDelta || dB[k] - dB[hi] < _seekDelta)
                    continue;
                int tlo = k, thi = k;
                while (tlo > lo && dB[tlo - 1] >= dB[k] - 10) tlo--;
                while (thi < hi && dB[thi + 1] >= dB[k] - 10) thi++;
                for (int i = tlo; i <= thi; i++)
                    isTone[i] = true;
                peaks.Add((k, tlo, thi));
            }

            foreach (var (k, tlo, thi) in peaks)
            {
                float fc = k * df;
                float bcrit = fc <= 500 ? 100f : 0.2f * fc;
                int cbStart = Math.Max(0, (int)Math.Round((fc - bcrit / 2) / df));
                int cbEnd = Math.Min(n - 1, (int)Math.Round((fc + bcrit / 2) / df));

                // Tone level: energy sum of the lines of every tone peaking in this critical
                // band, less the window's noise bandwidth.
                double sum = 0;
                foreach (var (k2, lo2, hi2) in peaks)
                {
                    if (k2 < cbStart || k2 > cbEnd)
                        continue;
                    for (int i = lo2; i <= hi2; i++)
                        sum += Math.Pow(10, dB[i] / 10.0);
                }
                float lpt = (float)(10 * Math.Log10(sum) - 10 * Math.Log10(_winCorr));

                // Masking noise: regression line through the noise lines of the range around the
                // tone, energy-averaged over the critical band and scaled to its width.
                int rgStart = Math.Max(0, (int)Math.Round((fc - _range * bcrit / 2) / df));
                int rgEnd = Math.Min(n - 1, (int)Math.Round((fc + _range * bcrit / 2) / df));
                double sx = 0, sy = 0, sxx = 0, sxy = 0;
                int cnt = 0;
                for (int i = rgStart; i <= rgEnd; i++)
                {
                    if (isTone[i])
                        continue;
                    sx += i; sy += dB[i]; sxx += (double)i * i; sxy += (double)i * dB[i];
                    cnt++;
                }
                double den = cnt * sxx - sx * sx;
                bool regValid = cnt >= 3 && den != 0;
                double slope = regValid ? (cnt * sxy - sx * sy) / den : 0;
                double intercept = regValid ? (sy - slope * sx) / cnt : (cnt > 0 ? sy / cnt : dB[k]);
                double noise = 0;
                for (int i = cbStart; i <= cbEnd; i++)
                    noise += Math.Pow(10, (intercept + slope * i) / 10.0);
                noise /= (cbEnd - cbStart + 1);
                float lpn = (float)(10 * Math.Log10(noise) + 10 * Math.Log10(bcrit / bwEff));

                float lta = (float)(lpt - lpn + 2 + Math.Log10(1 + Math.Pow(fc / 502.0, 2.5)));
                if (lta < 0)
                    continue;
                float kt = lta > 10 ? 6 : (lta >= 4 ? lta - 4 : 0);

                float bw3 = (Crossing(dB, k, 1, dB[k] - 3) - Crossing(dB, k, -1, dB[k] - 3)) * df;
                tones.Add(new Tone1996_2
                {
                    ToneFreq = fc,
                    ToneLevel = lpt,
                    MaskingNoise = lpn,
                    CriticalBw = bcrit,
                    Audibility = lta,
                    Adjustment = kt,
                    Bw3db = bw3,
                    BwEff = bwEff,
                    b3DbBwOk = bw3 < 0.1f * bcrit,
                    bEffBwOk = bwEff < 0.05f * bcrit,
                    bRegLineValid = regValid,
                    RegLineStart = rgStart,
                    RegLineEnd = rgEnd,
                    Slope = (float)slope,
                    Intercept = (float)intercept,
                    ToneIndex = k,
                    CritBandStart = cbStart,
                    CritBandEnd = cbEnd,
                });
            }

            return tones;
        }

        public static IList<Tone20065> GetTonality20065Db(float[] dB, uint span)
        {
            var tones = new List<Tone20065>();
            int n = dB?.Length ?? 0;
            if (n < 3 || n > MAX_FFT_LINES || span == 0)
                return tones;

            float df = (float)span / (n - 1);
            float dfE = df * HanningNoiseBw;
            var taken = new bool[n];

            // Strongest local maxima first, so weaker tones of the same band are summed into them.
            var maxima = new List<int>();
            for (int k = 1; k < n - 1; k++)
                if (dB[k] > dB[k - 1] && dB[k] >= dB[k + 1])
                    maxima.Add(k);
            maxima.Sort((a, b) => dB[b].CompareTo(dB[a]));

            foreach (int k in maxima)
            {
                if (taken[k])
                    continue;
                float ft = k * df;
                double dfc = 25.0 + 75.0 * Math.Pow(1 + 1.4 * Math.Pow(ft / 1000.0, 2), 0.69);
                double f1 = -dfc / 2 + Math.Sqrt(dfc * dfc + 4.0 * ft * ft) / 2;
                double f2 = f1 + dfc;
                int lo = Math.Max(0, (int)Math.Ceiling(f1 / df));
                int hi = Math.Min(n - 1, (int)Math.Floor(f2 / df));
                if (hi - lo < 2)
                    continue;

                // Mean narrow-band noise level: energy mean of the band's lines, leaving out
                // lines more than 6 dB above it until the set no longer changes.
                var noise = new bool[hi - lo + 1];
                for (int i = 0; i < noise.Length; i++) noise[i] = true;
                double ls = 0;
                bool changed = true;
                while (changed)
                {
                    double e = 0;
                    int c = 0;
                    for (int i = lo; i <= hi; i++)
                        if (noise[i - lo]) { e += Math.Pow(10, dB[i] / 10.0); c++; }
                    if (c == 0)
                        break;
                    ls = 10 * Math.Log10(e / c);
                    changed = false;
                    for (int i = lo; i <= hi; i++)
                        if (noise[i - lo] && dB[i] > ls + 6) { noise[i - lo] = false; changed = true; }
                }
                if (dB[k] <= ls + 6)
                    continue;

                // Tone lines: the non-noise lines of the band that are not part of a tone yet;
                // more than one peak among them makes this a consolidated tone.
                double sum = 0, noiseVar = 0;
                int toneLines = 0, noiseLines = 0, nStart = -1, nEnd = -1;
                uint merged = 0;
                for (int i = lo; i <= hi; i++)
                {
                    if (noise[i - lo])
                    {
                        noiseVar += (dB[i] - ls) * (dB[i] - ls);
                        noiseLines++;
                        if (nStart < 0) nStart = i;
                        nEnd = i;
                    }
                    else if (!taken[i])
                    {
                        sum += Math.Pow(10, dB[i] / 10.0);
                        toneLines++;
                        taken[i] = true;
                        if (i != k && i > 0 && i < n - 1 && dB[i] > dB[i - 1] && dB[i] >= dB[i + 1])
                            merged++;
                    }
                }
                if (toneLines == 0)
                    continue;

                float lt = (float)(10 * Math.Log10(sum) + 10 * Math.Log10(df / dfE));
                float lg = (float)(ls + 10 * Math.Log10(dfc / dfE));
                double av = -2 - Math.Log10(1 + Math.Pow(ft / 502.0, 2.5));
                // Expanded uncertainty (coverage 1.645) from the spread of the noise lines about
                // their mean, for the noise estimate and for the tone lines it underlies.
                double s2 = noiseLines > 1 ? noiseVar / (noiseLines - 1) : 0;
                double u = 1.645 * Math.Sqrt(s2 / Math.Max(1, noiseLines) + s2 / toneLines);

                tones.Add(new Tone20065
                {
                    Frequency = ft,
                    Level = lt,
                    Audibility = (float)(lt - lg - av),
                    Uncertainty = (float)u,
                    MaskingNoise = (float)ls,
                    LevelCB = lg,
                    CB = new FreqBand { Start = (float)f1, End = (float)f2 },
                    CbNoise = new FreqBand { Start = nStart < 0 ? 0 : nStart * df, End = nEnd < 0 ? 0 : nEnd * df },
                    Consolidated = merged,
                });
            }

            tones.Sort((a, b) => a.Frequency.CompareTo(b.Frequency));
            return tones;
        }

        // The last line reached going from k in direction dir while the level keeps falling.
        private static int Downhill(float[] dB, int k, int dir)
        {
            int i = k;
            while (i + dir >= 0 && i + dir < dB.Length && dB[i + dir] <= dB[i])
                i += dir;
            return i;
        }

        // The fractional line where the level, going from k in direction dir, falls to level.
        private static float Crossing(float[] dB, int k, int dir, float level)
        {
            int i = k;
            while (i + dir >= 0 && i + dir < dB.Length && dB[i + dir] > level)
                i += dir;
            if (i + dir < 0 || i + dir >= dB.Length)
                return i;
            float frac = (dB[i] - level) / (dB[i] - dB[i + dir]);
            return i + dir * frac;
        }
    }
}
