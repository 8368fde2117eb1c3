using System.Collections.Generic;
using System.Linq;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.TelvoTec.Utilities
{
    /// <summary>
    /// The calibration history shared by the parsers and the application: a list of calibrations
    /// in the order they were added, and the deviation of each from the one before it.
    /// </summary>
    public static class CalHistoryAccessor
    {
        private static readonly object _lock = new object();

        public static List<Calibration> CalHistory { get; } = new List<Calibration>();

        /// <summary>
        /// Adds the calibration unless an equal one is held; returns whether it was added. With
        /// calculateDeviations set, the deviations are brought up to date afterwards.
        /// </summary>
        public static bool AddUniqueHistory(Calibration cal, bool calculateDeviations)
        {
            lock (_lock)
            {
                if (cal == null || CalHistory.Contains(cal))
                {
                    return false;
                }
                CalHistory.Add(cal);
            }
            if (calculateDeviations)
            {
                CalculateDeviations();
            }
            return true;
        }

        /// <summary>
        /// For each meter and calibration type, in date order, the deviation is the calibration
        /// offset less the offset of the previous calibration; the first one has none (0).
        /// </summary>
        public static void CalculateDeviations()
        {
            lock (_lock)
            {
                foreach (var group in CalHistory.GroupBy(c => new { c.ModelSerialKey, c.CalibrationType }))
                {
                    Calibration previous = null;
                    foreach (var cal in group.OrderBy(c => c.CalibrationDate))
                    {
                        cal.Deviation = previous == null ? 0.0f : cal.GetCalOffset() - previous.GetCalOffset();
                        previous = cal;
                    }
                }
            }
        }
    }
}
