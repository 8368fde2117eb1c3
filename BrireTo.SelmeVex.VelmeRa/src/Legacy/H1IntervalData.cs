/*
 * Holds one interval's timestamp, the RMS and peak values for X, Y, Z and their sum, and per-axis
 * overload flags. ToJson writes the numbers as a JSON array in caller-chosen units, and ToString
 * uses the same path with fixed settings.
 */
using BrireTo.SelmeVex.VelmeRa.Core;
using BrireTo.SelmeVex.VelmeRa.Utilities;
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
    /// <summary>
    /// Contains the data received each interval period and 
    /// stored in the H1 and H1R measurements.
    /// </summary>
    public class H1IntervalData
    {
        #region Data Members
        public DateTime TimeStamp;
        public float RmsX;
        public float RmsY;
        public float RmsZ;
        public float RmsSum;
        public float PeakX;
        public float PeakY;
        public float PeakZ;
        public float PeakSum;
        public bool OverloadX;
        public bool OverloadY;
        public bool OverloadZ;
        #endregion

        /// <summary>
        /// Equals the count of RMS and peak values that ToJson writes after the timestamp.
        /// </summary>
        public const int MetricsWidth = 8;
        #region Constructor
        public H1IntervalData()
        {
            RmsX = 0;
            RmsY = 0;
            RmsZ = 0;
            RmsSum = 0;
            PeakX = 0;
            PeakY = 0;
            PeakZ = 0;
            PeakSum = 0;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Appends an array of nine numbers with nothing around it: seconds from
        /// SlmConstants.Epoch, then RmsX, RmsY, RmsZ, RmsSum, PeakX, PeakY, PeakZ and PeakSum. Each
        /// value is passed through FromSpecifiedUnits with the given units, reference and
        /// integration. The overload flags are not written.
        /// </summary>
        public virtual void ToJson(StringBuilder sb, HvmUnits units, ReferenceLevel dbRef, IntMethod integration)
        {
            sb.EnsureCapacity(100);

            sb.Append("[");
            sb.Append((TimeStamp - SlmConstants.Epoch).TotalSeconds.ToString(CultureInfo.InvariantCulture));
            sb.Append(',');
            // The invariant culture and the 0.000000e+00 pattern keep a point as separator and a
            // signed two-digit exponent, so 0.000123 is written as 1.230000e-04.
            sb.Append(RmsX.FromSpecifiedUnits(units, dbRef, integration).ToString("0.000000e+00", CultureInfo.InvariantCulture));
            sb.Append(',');
            sb.Append(RmsY.FromSpecifiedUnits(units, dbRef, integration).ToString("0.000000e+00", CultureInfo.InvariantCulture));
            sb.Append(',');
            sb.Append(RmsZ.FromSpecifiedUnits(units, dbRef, integration).ToString("0.000000e+00", CultureInfo.InvariantCulture));
            sb.Append(',');
            sb.Append(RmsSum.FromSpecifiedUnits(units, dbRef, integration).ToString("0.000000e+00", CultureInfo.InvariantCulture));
            sb.Append(',');
            sb.Append(PeakX.FromSpecifiedUnits(units, dbRef, integration).ToString("0.000000e+00", CultureInfo.InvariantCulture));
            sb.Append(',');
            sb.Append(PeakY.FromSpecifiedUnits(units, dbRef, integration).ToString("0.000000e+00", CultureInfo.InvariantCulture));
            sb.Append(',');
            sb.Append(PeakZ.FromSpecifiedUnits(units, dbRef, integration).ToString("0.000000e+00", CultureInfo.InvariantCulture));
            sb.Append(',');
            sb.Append(PeakSum.FromSpecifiedUnits(units, dbRef, integration).ToString("0.000000e+00", CultureInfo.InvariantCulture));
            sb.Append(']');
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // Fixed unit, reference and integration arguments keep ToString output independent of
            // any caller's settings.
            ToJson(sb, HvmUnits.M_PerSecSq, ReferenceLevel.R10e_5, IntMethod.None);
            return sb.ToString();
        }
        #endregion
    }
}
