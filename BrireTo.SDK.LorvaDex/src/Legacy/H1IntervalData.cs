/*
 * Holds one timestamped vibration sample and writes it as a JSON array row. HvmRecord.SaveToStream
 * calls ToJson once per sample with the record's units, dB reference and integration, appending
 * every row to one shared StringBuilder. HvmRecord.LimitRmsAndPeak sets the overload flags, and
 * ToString reuses ToJson with fixed settings.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// One vibration interval sample with per-axis RMS and peak values and overload flags.
    /// </summary>
    public class H1IntervalData
    {
        /// <summary>
        /// Equals the number of level values ToJson writes after the timestamp.
        /// </summary>
        public const Int32 MetricsWidth = 8;

        /// <summary>
        /// The constructor does not set TimeStamp, so it stays at DateTime's default until it is
        /// assigned.
        /// </summary>
        public DateTime TimeStamp;
        public float RmsX;
        public float RmsY;
        public float RmsZ;
        public float RmsSum;
        public float PeakX;
        public float PeakY;
        public float PeakZ;
        public float PeakSum;
        /// <summary>
        /// These default to false. In the shown code each is set only when that axis's RMS level
        /// exceeds the record's overload threshold plus 10 dB.
        /// </summary>
        public Boolean OverloadX;
        public Boolean OverloadY;
        public Boolean OverloadZ;

        public H1IntervalData()
        {
            RmsX = 0.0f;
            RmsY = 0.0f;
            RmsZ = 0.0f;
            RmsSum = 0.0f;
            PeakX = 0.0f;
            PeakY = 0.0f;
            PeakZ = 0.0f;
            PeakSum = 0.0f;
        }

        /// <summary>
        /// Writes a JSON array of seconds since the epoch followed by the eight values in H1Index
        /// order, each converted to the requested units; the overload flags are not written.
        /// </summary>
        public virtual void ToJson(StringBuilder sb, HvmUnits units, ReferenceLevel dbRef, IntMethod integration)
        {
            // This reserves room for about one row. The nine formatted values and their separators
            // can pass 100 characters, and the builder then grows as usual.
            sb.EnsureCapacity(100);
            sb.Append("[");
            // Seconds are fractional and formatted with the invariant culture, so the decimal
            // separator is always '.'.
            sb.Append((TimeStamp - SlmConstants.Epoch).TotalSeconds.ToString(CultureInfo.InvariantCulture));
            sb.Append(",");
            // The exponent format keeps seven significant digits, so 0.0123 becomes 1.230000e-02.
            sb.Append(RmsX.FromSpecifiedUnits(units, dbRef, integration).ToString("0.000000e+00", CultureInfo.InvariantCulture));
            sb.Append(",");
            sb.Append(RmsY.FromSpecifiedUnits(units, dbRef, integration).ToString("0.000000e+00", CultureInfo.InvariantCulture));
            sb.Append(",");
            sb.Append(RmsZ.FromSpecifiedUnits(units, dbRef, integration).ToString("0.000000e+00", CultureInfo.InvariantCulture));
            sb.Append(",");
            sb.Append(RmsSum.FromSpecifiedUnits(units, dbRef, integration).ToString("0.000000e+00", CultureInfo.InvariantCulture));
            sb.Append(",");
            sb.Append(PeakX.FromSpecifiedUnits(units, dbRef, integration).ToString("0.000000e+00", CultureInfo.InvariantCulture));
            sb.Append(",");
            sb.Append(PeakY.FromSpecifiedUnits(units, dbRef, integration).ToString("0.000000e+00", CultureInfo.InvariantCulture));
            sb.Append(",");
            sb.Append(PeakZ.FromSpecifiedUnits(units, dbRef, integration).ToString("0.000000e+00", CultureInfo.InvariantCulture));
            sb.Append(",");
            sb.Append(PeakSum.FromSpecifiedUnits(units, dbRef, integration).ToString("0.000000e+00", CultureInfo.InvariantCulture));
            sb.Append("]");
        }

        public override string ToString()
        {
            var b = new StringBuilder();
            // Writes the values in m/s², reference 1e-5, with no integration.
            ToJson(b, HvmUnits.M_PerSecSq, ReferenceLevel.R10e_5, IntMethod.None);
            return b.ToString();
        }
    }
}
