/*
 * Holds calibration history records as plain data: two entry types carry a numerically encoded
 * date, levels, instrument identifiers and a per-bin spectrum keyed by bin name, and
 * CalHistoryEntry adds lookup of spectrum values by position or by bin name.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace BrireTo.SDK.LorvaDex.Legacy
{
    public class CalCheckHistoryEntry
    {
        /// <summary>
        /// Calibration value in ascii format. NOT UNIX Date.
        /// </summary>
        public uint Date { get; set; }
        public float Scale { get; set; }
        public PreampType PreampType { get; set; }
        public string PreampModel { get; set; }
        public float StdLevel { get; set; }
        public UInt32 Flags { get; set; }   // CalibId[31-24], PBF PreampType[23-16]
        public int Bins { get; set; }
        public string PreampSn { get; set; }
        public Dictionary<string, float> Spectrum { get; set; }

        /// <summary>
        /// Strings start empty and the spectrum starts as an empty dictionary, so a freshly created
        /// entry has no null members.
        /// </summary>
        public CalCheckHistoryEntry()
        {
            PreampModel = string.Empty;
            PreampSn = string.Empty;
            Spectrum = new Dictionary<string, float>();
        }
    }

    public class CalHistoryEntry
    {
        public int Number { get; set; }
        /// <summary>
        /// Calibration value in ascii format. NOT UNIX Date.
        /// </summary>
        public uint Date { get; set; }
        public float Sens { get; set; }
        public float CalLevel { get; set; }
        public float Deviation { get; set; }
        public float MeasLevel { get; set; }
        public string CalModel { get; set; }
        public string CalSN { get; set; }
        public string PreampModel { get; set; }
        public string PreampSN { get; set; }
        public Dictionary<string, float> Spectrum { get; set; }

        public CalHistoryEntry()
        {
            Spectrum = new Dictionary<string, float>();
            CalModel = string.Empty;
            CalSN = string.Empty;
            PreampModel = string.Empty;
            PreampSN = string.Empty;
        }

        /// <summary>
        /// Looks up by position in the dictionary's enumeration order and walks Values on each
        /// call. With three bins, index 3 throws with the range 0 to 2 in the message. An empty
        /// spectrum rejects every index.
        /// </summary>
        public float this[int index]
        {
            get
            {
                if (index < 0 || index >= Spectrum.Count)
                    throw new ArgumentOutOfRangeException(nameof(index), $"Index must be between 0 and {Spectrum.Count - 1}.");

                return Spectrum.Values.ElementAt(index);
            }
        }

        public float this[string binName]
        {
            get
            {
                // Empty or whitespace-only names are reported as ArgumentNullException, not only
                // null names. A well-formed name that is absent gives KeyNotFoundException
                // instead.
                if (string.IsNullOrWhiteSpace(binName))
                    throw new ArgumentNullException(nameof(binName));

                if (!Spectrum.TryGetValue(binName, out float value))
                    throw new KeyNotFoundException($"Bin name '{binName}' not found in spectrum.");

                return value;
            }
        }
    }
}
