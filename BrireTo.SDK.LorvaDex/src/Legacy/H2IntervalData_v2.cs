/*
 * Extends the H1IntervalData JSON array with H2 interval values. ToJson lets the base write its
 * complete array, removes the closing bracket and continues the same array. It adds the vdv
 * values, then the per-axis and sum min, max and raw values, then six values for each octave bin,
 * then an out-of-range bit field, and closes the array again. Readers must know the lengths of
 * FullOba and ThirdOba to split the bin values, because no counts are written.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Globalization;
using BrireTo.SDK.LorvaDex.Extension;

#pragma warning disable 1591
namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// One octave-band bin holding per-axis RMS and peak values plus sums; AddOba writes only the
    /// six per-axis values, so RmsSum and PeakSum never reach the JSON.
    /// </summary>
    public class H2ObaBin
    {
        #region Member Variables/Members
        public float RmsX { get; set; }
        public float PeakX { get; set; }
        public float RmsY { get; set; }
        public float PeakY { get; set; }
        public float RmsZ { get; set; }
        public float PeakZ { get; set; }
        public float RmsSum { get; set; }
        public float PeakSum { get; set; }
        #endregion
    }

    public class H2IntervalData : H1IntervalData
    {
        #region Constructor

        /// <summary>
        /// TimeStamp comes from the base and is reset to DateTime.MinValue; minSum, maxSum and
        /// RawSum are not assigned here but start at the float default of 0. The empty lists mean
        /// ToJson writes no bin values until bins are added.
        /// </summary>
        public H2IntervalData()
            : base()
        {
            this.TimeStamp = DateTime.MinValue;
            this.vdvX = 0.0f;
            this.vdvY = 0.0f;
            this.vdvZ = 0.0f;
            this.minX = 0.0f;
            this.minY = 0.0f;
            this.minZ = 0.0f;
            this.maxX = 0.0f;
            this.maxY = 0.0f;
            this.maxZ = 0.0f;
            this.RawX = 0.0f;
            this.RawY = 0.0f;
            this.RawZ = 0.0f;
            this.RmsX = 0.0f;
            this.RmsY = 0.0f;
            this.RmsZ = 0.0f;
            this.PeakX = 0.0f;
            this.PeakY = 0.0f;
            this.PeakZ = 0.0f;
            this.FullOba = new List<H2ObaBin>();
            this.ThirdOba = new List<H2ObaBin>();
        }
        #endregion

        #region Public functions

        public override void ToJson(StringBuilder sb, HvmUnits units, ReferenceLevel dbRef, IntMethod integration)
        {
            //Guess at an approximate length of the final string.
            //Incorrectly estimating the value only hurts performance so it doesn't have to be 100% right.
            sb.EnsureCapacity(157 + (FullOba.Count > 0 ? 1024 : 0) + (ThirdOba.Count > 0 ? 4096 : 0));

            // The base writes a whole array ending in ']'; the following Remove cuts the last
            // character of the entire builder, so nothing may be appended between these calls.
            base.ToJson(sb, units, dbRef, integration);
            sb.Remove(sb.Length - 1, 1);              //Discard the ']'
            sb.Append(',');
            // vdv values are written unconverted, unlike the min, max and raw values; each format
            // string carries its own trailing comma.
            sb.AppendFormat(CultureInfo.InvariantCulture, "{0:0.000000e+00},", vdvX);
            sb.AppendFormat(CultureInfo.InvariantCulture, "{0:0.000000e+00},", vdvY);
            sb.AppendFormat(CultureInfo.InvariantCulture, "{0:0.000000e+00},", vdvZ);
            // Values pass through FromSpecifiedUnits with the caller's units, dbRef and
            // integration before formatting, so a converted 0.0125 is written as "1.250000e-02".
            sb.Append(this.minX.FromSpecifiedUnits(units, dbRef, integration).ToString("0.000000e+00", CultureInfo.InvariantCulture));
            sb.Append(',');
            sb.Append(this.minY.FromSpecifiedUnits(units, dbRef, integration).ToString("0.000000e+00", CultureInfo.InvariantCulture));
            sb.Append(',');
            sb.Append(this.minZ.FromSpecifiedUnits(units, dbRef, integration).ToString("0.000000e+00", CultureInfo.InvariantCulture));
            sb.Append(',');
            sb.Append(this.minSum.FromSpecifiedUnits(units, dbRef, integration).ToString("0.000000e+00", CultureInfo.InvariantCulture));
            sb.Append(',');
            sb.Append(this.maxX.FromSpecifiedUnits(units, dbRef, integration).ToString("0.000000e+00", CultureInfo.InvariantCulture));
            sb.Append(',');
            sb.Append(this.maxY.FromSpecifiedUnits(units, dbRef, integration).ToString("0.000000e+00", CultureInfo.InvariantCulture));
            sb.Append(',');
            sb.Append(this.maxZ.FromSpecifiedUnits(units, dbRef, integration).ToString("0.000000e+00", CultureInfo.InvariantCulture));
            sb.Append(',');
            sb.Append(this.maxSum.FromSpecifiedUnits(units, dbRef, integration).ToString("0.000000e+00", CultureInfo.InvariantCulture));
            sb.Append(',');

            #region H2 + OBA Dao Strings
            sb.Append(RawX.FromSpecifiedUnits(units, dbRef, integration).ToString("0.000000e+00", CultureInfo.InvariantCulture));
            sb.Append(',');
            sb.Append(RawY.FromSpecifiedUnits(units, dbRef, integration).ToString("0.000000e+00", CultureInfo.InvariantCulture));
            sb.Append(',');
            sb.Append(RawZ.FromSpecifiedUnits(units, dbRef, integration).ToString("0.000000e+00", CultureInfo.InvariantCulture));
            sb.Append(',');
            // RawSum has no trailing comma because every bin value and the out-of-range field
            // supply their own leading comma.
            sb.Append(RawSum.FromSpecifiedUnits(units, dbRef, integration).ToString("0.000000e+00", CultureInfo.InvariantCulture));

            // All FullOba bins come before all ThirdOba bins; an empty list contributes nothing.
            foreach (var bin in FullOba)
            {
                AddOba(sb, bin);
            }
            foreach (var bin in ThirdOba)
            {
                AddOba(sb,bin);
            }
            sb.Append(',');
            sb.Append(GetOutOfRangeField());

            sb.Append(']');
            #endregion
        }

        /// <summary>
        /// Writes a leading comma, then RmsX, RmsY, RmsZ, PeakX, PeakY and PeakZ in that order, as
        /// stored and without unit conversion.
        /// </summary>
        void AddOba(StringBuilder sb, H2ObaBin obaBin)
        {
            sb.Append(",");
            sb.Append(obaBin.RmsX.ToString("0.000000e+00", CultureInfo.InvariantCulture));
            sb.Append(",");
            sb.Append(obaBin.RmsY.ToString("0.000000e+00", CultureInfo.InvariantCulture));
            sb.Append(",");
            sb.Append(obaBin.RmsZ.ToString("0.000000e+00", CultureInfo.InvariantCulture));
            sb.Append(",");
            sb.Append(obaBin.PeakX.ToString("0.000000e+00", CultureInfo.InvariantCulture));
            sb.Append(",");
            sb.Append(obaBin.PeakY.ToString("0.000000e+00", CultureInfo.InvariantCulture));
            sb.Append(",");
            sb.Append(obaBin.PeakZ.ToString("0.000000e+00", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Packs the overload flags into bits 0 to 2 and the underrange flags into bits 3 to 5, so
        /// OverloadY with UnderrangeZ gives 2 + 32 = 34.
        /// </summary>
        int GetOutOfRangeField()
        {
            int outOfRange = 0;
            if (OverloadX)  outOfRange |= 1 << 0;
            if (OverloadY)  outOfRange |= 1 << 1;
            if (OverloadZ) outOfRange |= 1 << 2;
            if (UnderrangeX)  outOfRange |= 1 << 3;
            if (UnderrangeY)  outOfRange |= 1 << 4;
            if (UnderrangeZ) outOfRange |= 1 << 5;


            return outOfRange;
        }
        #endregion

        #region Member Variables/Members
        public float vdvX, vdvY, vdvZ, minX, minY, minZ, minSum, maxX, maxY, maxZ, maxSum;
        public float RawX, RawY, RawZ, RawSum;
        /// <summary>
        /// These flags feed bits 3 to 5 of the out-of-range field; the Overload flags it also reads
        /// come from the base.
        /// </summary>
        public bool UnderrangeX, UnderrangeY, UnderrangeZ;
        public List<H2ObaBin> FullOba;
        public List<H2ObaBin> ThirdOba;
        #endregion
    }
}
