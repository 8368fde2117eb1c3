/*
 * Builds an ordered list of band centre frequencies from 0.4 Hz to 2500 Hz and wraps each one as
 * an OctaveFrequency. Each entry gets a 1-based index, labels from its frequency, and a flag
 * marking every third band as a full octave. Ten base values are scaled by powers of ten until a
 * value passes 2500.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    // Generate a list of octave bins and categorize as "full" or not.

    public class OctaveFreqs
    {
        List<double> freqs = new List<double>();
        public List<OctaveFrequency> ObaFreqList = new List<OctaveFrequency>();

        public OctaveFreqs()
        {
            double isoFreq = 0.0;
            String thirdLabel = String.Empty;
            String fullLabel = String.Empty;

            // Generate frequency values from 0.4 Hz to 2500 Hz
            freqs.Add(0.400000); freqs.Add(0.500000); freqs.Add(0.630000); freqs.Add(0.800000); freqs.Add(1.000000); 
            freqs.Add(1.250000); freqs.Add(1.600000); freqs.Add(2.000000); freqs.Add(2.500000); freqs.Add(3.150000);
            // Scales the ten base values by 10, 100 and 1000; at 1000 the loop stops after 2500,
            // since 3.15 × 1000 exceeds the limit, giving 10 + 10 + 10 + 9 = 39 frequencies in
            // all.
            for (int i = 1; i <4; ++i)
            {
                for (int j = 0; j < 10; ++j)
                {
                    double d = freqs[j] * Math.Pow(10.0, (double)i);
                    if(d > 2500.0) break;
                    freqs.Add(d);
                }
            }

            // Full bands fall at k = 1, 4, ..., 37, which is 13 of the 39 entries: 0.5 Hz, 1 Hz, 2
            // Hz and so on up to 2000 Hz. FreqIndex is k + 1, so the first entry, 0.4 Hz, gets
            // index 1.
            for (int k = 0; k < freqs.Count; ++k)
            { 
                // "Full" Octave Bins are every 3rd index, starting at k = 1
                bool full = ((k % 3) - 1 == 0) ? true : false;
                isoFreq = freqs[k];
                thirdLabel = String.Format("{0}", freqs[k]);
                fullLabel = String.Format("{0}", freqs[k]);
                OctaveFrequency of = new OctaveFrequency(full, isoFreq, k+1, fullLabel, thirdLabel);
                ObaFreqList.Add(of);
            }
        }

        // Helper class to access OBA bin frequencies, index values, and labels
        public class OctaveFrequency
        {
            bool _full;
            Int32 _freqIndex;
            String _thirdLabel;
            String _fullLabel; 
            double _frequency;

            public Boolean Full { get { return _full; } }
            public Int32 FreqIndex { get { return _freqIndex; } }
            public String ThirdLabel { get { return _thirdLabel; } }
            public String FullLabel { get { return _fullLabel; } }
            public double Frequency { get { return _frequency; } }

            public OctaveFrequency(bool full, double frequency, int freqIndex, string thirdLabel, string fullLabel = "")
            {
                _full = full; 
                _frequency = frequency;
                _freqIndex = freqIndex;
                _thirdLabel = thirdLabel;
                _fullLabel = fullLabel;
            }
        }
    }
}
