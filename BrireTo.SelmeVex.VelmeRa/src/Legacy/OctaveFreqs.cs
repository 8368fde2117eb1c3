/*
 * Builds the list of band centre frequencies. It starts from ten base values between 0.4 and 3.15,
 * multiplies them by 10, 100 and 1000, and stops above 2500, which gives 39 entries. Each
 * frequency becomes an OctaveFrequency with a 1-based index, a flag for every third entry, and its
 * label.
 */
using System;
using System.Collections.Generic;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
    public class OctaveFreqs
    {
        List<double> freqs = new List<double>();
        public List<OctaveFrequency> ObaFreqList = new List<OctaveFrequency>();

        public OctaveFreqs()
        {
            double freq = 0;
            string fullLabel = string.Empty;
            string thirdLabel = string.Empty;

            freqs.Add(0.4);
            freqs.Add(0.5);
            freqs.Add(0.63);
            freqs.Add(0.8);
            freqs.Add(1.0);
            freqs.Add(1.25);
            freqs.Add(1.6);
            freqs.Add(2.0);
            freqs.Add(2.5);
            freqs.Add(3.15);

            // For i = 3 the run 400 to 2500 is added, and 3150 ends the inner loop, so 10 + 10 +
            // 10 + 9 = 39 frequencies result.
            for (int i = 1; i <= 3; i++)
            {
                for (int j = 0; j < 10; j++)
                {
                    var val = freqs[j] * Math.Pow(10, i);

                    if (val > 2500) { break; }

                    freqs.Add(val);

                }
            }

            for (int i = 0; i < freqs.Count; i++)
            {
                // True when i % 3 == 1, that is at 0.5, 1, 2, 4, 8, 16, 31.5, 63, 125, 250, 500,
                // 1000 and 2000, which makes 13 flagged entries.
                bool octave = (i % 3 - 1) == 0;
                freq = freqs[i];
                fullLabel = string.Format("{0}", freqs[i]);
                // Both labels are the same default text form of the double.
                thirdLabel = string.Format("{0}", freqs[i]);

                OctaveFrequency octFreq = new OctaveFrequency(octave, freq, i + 1, thirdLabel, fullLabel);

                ObaFreqList.Add(octFreq);
            }

        }

        /// <summary>
        /// Read-only description of one frequency entry, with every value fixed by the constructor.
        /// </summary>
        public class OctaveFrequency
        {
            private bool _full;
            int _freqIndex;
            string _thirdLabel;
            string _fullLabel;
            double _frequency;

            /// <summary>
            /// Will be true if the frequency matches an octave frequency.
            /// </summary>
            public bool Full => _full;

            /// <summary>
            /// The 1 based array index.
            /// </summary>
            public int FreqIndex => _freqIndex;

            public string ThirdLabel => _thirdLabel;

            public string FullLabel => _fullLabel;

            public double Frequency => _frequency;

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
