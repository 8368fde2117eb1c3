using System;
using System.Globalization;
using System.Text;
using System.Collections.Generic;
using BrireTo.SelmeVex.VelmeRa.Utilities;
using BrireTo.SelmeVex.VelmeRa.Calculations;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	/// <summary>
	/// TEDS Data
	/// </summary>
	public class TEDSAxisData
	{
		/// <summary>
		/// Is the Data Valid
		/// </summary>
		public bool Valid { get; set; }
		/// <summary>
		/// Manufacturer
		/// </summary>
		public string Manufacturer { get; set; }
		/// <summary>
		/// Model Number
		/// </summary>
		public string ModelNumber { get; set; }
		/// <summary>
		/// Version Letter
		/// </summary>
		public string VersionLetter { get; set; }
		/// <summary>
		/// Version Number
		/// </summary>
		public int VersionNumber { get; set; }
		/// <summary>
		/// Serial Number
		/// </summary>
		public string SerialNumber { get; set; }
		/// <summary>
		/// Sendor Sensitivity (Not in TEDS.  User Entered)
		/// </summary>
		public double Sensitivity { get; set; }

		/// <summary>
		/// Write the TEDS Data as a Json Object
		/// </summary>
		/// <param name="sb">String Builder</param>
		public void ToJson(StringBuilder sb)
		{
			sb.Append('{');
			// Valid is written as a quoted string, "true" or "false", not as a JSON boolean.
			sb.AppendFormat("\"Valid\":\"{0}\",", (Valid.ToString()).ToLower());
			sb.AppendFormat("\"Manufacturer\":\"{0}\",", Manufacturer);
			// ModelNumber and SerialNumber are inserted without quotes, so the text is valid JSON
			// only when these strings hold numeric text; unset, they are written as null.
			// Manufacturer is quoted but not escaped.
			sb.AppendFormat("\"ModelNumber\":{0},", ModelNumber ?? "null");
			// The first character of VersionLetter is written as its character code, so 'A'
			// becomes 65; unset or empty gives 0.
			sb.AppendFormat("\"VersionLetter\":{0},", string.IsNullOrEmpty(VersionLetter) ? 0 : (int)VersionLetter[0]);
			sb.AppendFormat("\"VersionNumber\":{0},", VersionNumber);
			sb.AppendFormat("\"SerialNumber\":{0},", SerialNumber ?? "null");
			// Sensitivity is formatted with the invariant culture, so a comma culture cannot split it.
			sb.AppendFormat(CultureInfo.InvariantCulture, "\"Sensitivity\":{0}", this.Sensitivity);
			sb.Append('}');
		}
	}
	/// <summary>
	/// Edit Band Data
	/// </summary>
	public class EditBandData
	{
		/// <summary>
		/// The start (ms) to ignore
		/// </summary>
		public double Start { get; set; }
		/// <summary>
		/// The Duration (ms) to ignore.
		/// </summary>
		public double Width { get; set; }
		/// <summary>
		/// Time, Manual, or Fixed
		/// </summary>
		public int EditBadType { get; set; }
		/// <summary>
		/// The offset in time from original across all edits. This can be negative.
		/// This is the difference between the "Start" time and the time if no intervals
		/// had been edited out. The startTime for the measurement should never be changed.
		/// The Original data is always in **Original** times.  I.E.  data[0].TimeStamp would
		/// be the same value always.
		/// </summary>
		public double Offset { get; set; }
		/// <summary>
		/// The Tool Tip displayed when hovering over the edit band
		/// </summary>
		public string Tooltip { get; set; }
	}
	/// <summary>
	/// H2 Interval
	/// </summary>
	public class H2IntervalData : H1IntervalData
	{
		public float vdvX;
		public float vdvY;
		public float vdvZ;
		public float minX;
		public float minY;
		public float minZ;
		public float minSum;
		public float maxX;
		public float maxY;
		public float maxZ;
		public float maxSum;
		public float RawX;
		public float RawY;
		public float RawZ;
		public float RawSum;
		public bool UnderrangeX;
		public bool UnderrangeY;
		public bool UnderrangeZ;
		public List<H2ObaBin> FullOba;
		public List<H2ObaBin> ThirdOba;


		/// <summary>
		/// H2 Interval
		/// </summary>
		public H2IntervalData() : base()
		{
			// TimeStamp starts at DateTime.MinValue until the interval is filled in. minSum,
			// maxSum and RawSum are not set here and keep the field default of zero.
			TimeStamp = DateTime.MinValue;
			vdvX = 0; vdvY = 0; vdvZ = 0;
			minX = 0; minY = 0; minZ = 0;
			maxX = 0; maxY = 0; maxZ = 0;
			RawX = 0; RawY = 0; RawZ = 0;
			RmsX = 0; RmsY = 0; RmsZ = 0;
			PeakX = 0; PeakY = 0; PeakZ = 0;
			FullOba = new List<H2ObaBin>();
			ThirdOba = new List<H2ObaBin>();
		}

		/// <summary>
		/// Write to Json Format.
		/// </summary>
		/// <param name="sb">String Builder</param>
		/// <param name="units">Display Units</param>
		/// <param name="dbRef">Reference</param>
		/// <param name="integration">Integration Method</param>
		public override void ToJson(StringBuilder sb, BrireTo.SelmeVex.VelmeRa.HvmUnits units, BrireTo.SelmeVex.VelmeRa.ReferenceLevel dbRef, BrireTo.SelmeVex.VelmeRa.IntMethod integration)
		{
			// Capacity is sized up front: 157 characters for the scalar part, plus 1024 when
			// full-octave bins are present and 4096 when third-octave bins are present, so
			// appending the bins does not force repeated buffer growth.
			sb.EnsureCapacity(157 + (FullOba.Count > 0 ? 1024 : 0) + (ThirdOba.Count > 0 ? 4096 : 0));
			base.ToJson(sb, units, dbRef, integration);
			// The base writer ends its output with a closing character. That character is removed
			// here so this method can keep appending values to the same array. Line 186 closes it
			// again with ']', so the base output must keep ending with exactly one closing
			// character.
			sb.Remove(sb.Length - 1, 1);
			sb.Append(',');
			// The VDV values are written as they are, without FromSpecifiedUnits. The min, max and
			// raw values that follow are converted to the display units.
			sb.AppendFormat(CultureInfo.InvariantCulture, "{0:0.000000e+00},", vdvX);
			sb.AppendFormat(CultureInfo.InvariantCulture, "{0:0.000000e+00},", vdvY);
			sb.AppendFormat(CultureInfo.InvariantCulture, "{0:0.000000e+00},", vdvZ);
			sb.Append(ExtensionMethods.FromSpecifiedUnits(minX, units, dbRef, integration).ToString("0.000000e+00", CultureInfo.InvariantCulture));
			sb.Append(',');
			sb.Append(ExtensionMethods.FromSpecifiedUnits(minY, units, dbRef, integration).ToString("0.000000e+00", CultureInfo.InvariantCulture));
			sb.Append(',');
			sb.Append(ExtensionMethods.FromSpecifiedUnits(minZ, units, dbRef, integration).ToString("0.000000e+00", CultureInfo.InvariantCulture));
			sb.Append(',');
			sb.Append(ExtensionMethods.FromSpecifiedUnits(minSum, units, dbRef, integration).ToString("0.000000e+00", CultureInfo.InvariantCulture));
			sb.Append(',');
			sb.Append(ExtensionMethods.FromSpecifiedUnits(maxX, units, dbRef, integration).ToString("0.000000e+00", CultureInfo.InvariantCulture));
			sb.Append(',');
			sb.Append(ExtensionMethods.FromSpecifiedUnits(maxY, units, dbRef, integration).ToString("0.000000e+00", CultureInfo.InvariantCulture));
			sb.Append(',');
			sb.Append(ExtensionMethods.FromSpecifiedUnits(maxZ, units, dbRef, integration).ToString("0.000000e+00", CultureInfo.InvariantCulture));
			sb.Append(',');
			sb.Append(ExtensionMethods.FromSpecifiedUnits(maxSum, units, dbRef, integration).ToString("0.000000e+00", CultureInfo.InvariantCulture));
			sb.Append(',');
			sb.Append(ExtensionMethods.FromSpecifiedUnits(RawX, units, dbRef, integration).ToString("0.000000e+00", CultureInfo.InvariantCulture));
			sb.Append(',');
			sb.Append(ExtensionMethods.FromSpecifiedUnits(RawY, units, dbRef, integration).ToString("0.000000e+00", CultureInfo.InvariantCulture));
			sb.Append(',');
			sb.Append(ExtensionMethods.FromSpecifiedUnits(RawZ, units, dbRef, integration).ToString("0.000000e+00", CultureInfo.InvariantCulture));
			sb.Append(',');
			sb.Append(ExtensionMethods.FromSpecifiedUnits(RawSum, units, dbRef, integration).ToString("0.000000e+00", CultureInfo.InvariantCulture));
			// Each bin adds six values, in the order RMS X/Y/Z then peak X/Y/Z. All full-octave
			// bins come first, then all third-octave bins, with no count written between them. A
			// reader has to know both list lengths to split the array, and empty lists add
			// nothing.
			foreach (H2ObaBin obaBin in FullOba)
			{
				AddOba(sb, obaBin);
			}
			foreach (H2ObaBin obaBin in ThirdOba)
			{
				AddOba(sb, obaBin);
			}
			// The last element is the out-of-range bitmask, so it always comes after every octave
			// band value.
			sb.Append(',');
			sb.Append(GetOutOfRangeField());
			sb.Append(']');
		}

		private void AddOba(StringBuilder sb, H2ObaBin obaBin)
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
		/// Bit layout: 1/2/4 mark overload on X/Y/Z and 8/16/32 mark underrange on X/Y/Z. For
		/// example, overload on Y together with underrange on Z gives 2 + 32 = 34.
		/// </summary>
		private int GetOutOfRangeField()
		{
			int value = 0;
			if (OverloadX) value |= 1;
			if (OverloadY) value |= 2;
			if (OverloadZ) value |= 4;
			if (UnderrangeX) value |= 8;
			if (UnderrangeY) value |= 16;
			if (UnderrangeZ) value |= 32;
			return value;
		}
	}

	/// <summary>
	/// SummaryData
	/// </summary>
	public class SummaryData
	{
		#region Fields
		/// <summary>
		/// # of Points
		/// </summary>
		public double points = 0;
		/// <summary>
		/// Overall Starting Time
		/// </summary>
		public DateTime startTime;
		/// <summary>
		/// Overall Duration
		/// </summary>
		public TimeSpan duration;
		/// <summary>
		/// Over one day safe
		/// </summary>
		public bool over1DaySafe;
		/// <summary>
		/// Calculate RMS Values
		/// </summary>
		/// <param name="dest">Destination Array</param>
		/// <param name="x">X Axis Value</param>
		/// <param name="y">Y Axis Value</param>
		/// <param name="z">Z Axis Value</param>
		/// <param name="sum">Sum Axes Value</param>
		/// <param name="time">Total Time</param>
		/// <param name="timeWeighting">Time Weighting</param>
		public void ApplyRMSValues(double[] dest, double x, double y, double z, double sum, double time, double timeWeighting)
		{
			// Each axis and the sum are scaled by time / timeWeighting into dest[0..3], in the
			// order X, Y, Z, Sum. dest needs at least four elements. For example, x = 2, time = 8
			// and timeWeighting = 4 gives dest[0] = 4. A timeWeighting of zero gives infinity or
			// NaN, not an exception.
			dest[0] = x * time / timeWeighting;
			dest[1] = y * time / timeWeighting;
			dest[2] = z * time / timeWeighting;
			dest[3] = sum * time / timeWeighting;
		}
		/// <summary>
		/// Values for XYZ and Sum RMS
		/// </summary>
		public double[] rms = new double[4];
		/// <summary>
		/// Values for XYZ and Max RMS
		/// </summary>
		public double[] max = new double[4];
		/// <summary>
		/// Values for XYZ and Max Peak
		/// </summary>
		public double[] peak = new double[4];
		/// <summary>
		/// Values for XYZ and Min Min
		/// </summary>
		public double[] min = new double[4];
		/// <summary>
		/// Values for XYZ and Max VDV
		/// </summary>
		public double[] vdv = new double[4];
		/// <summary>
		/// Values for XYZ and A(1)
		/// </summary>
		public double[] a1 = new double[4];
		/// <summary>
		/// Values for XYZ and A(2)
		/// </summary>
		public double[] a2 = new double[4];
		/// <summary>
		/// Max for XYZ and A(4)
		/// </summary>
		public double[] a4 = new double[4];
		/// <summary>
		/// Max for XYZ and A(8)
		/// </summary>
		public double[] a8 = new double[4];
		/// <summary>
		/// Max for XYZ and A8 Actionable
		/// </summary>
		public double[] a8Act = new double[4];
		/// <summary>
		/// Max for XYZ and A8 Exposure
		/// </summary>
		public double[] a8Exp = new double[4];
		/// <summary>
		/// Max for XYZ and CFance Peaks
		/// </summary>
		public double[] cfmp = new double[4];
		#endregion
	}

	/// <summary>
	/// Cal Check Record.
	/// </summary>
	public class CalCheckRecord
	{
		/// <summary>
		/// Time
		/// </summary>
		public DateTime timestamp;
		/// <summary>
		/// Target
		/// </summary>
		public double reference;
		/// <summary>
		/// X RMS
		/// </summary>
		public double xRms;
		/// <summary>
		/// Y RMS
		/// </summary>
		public double yRms;
		/// <summary>
		/// Z RMS
		/// </summary>
		public double zRms;
		/// <summary>
		/// X Result
		/// </summary>
		public CalCheckResult xResult;
		/// <summary>
		/// Y Result
		/// </summary>
		public CalCheckResult yResult;
		/// <summary>
		/// Z Result
		/// </summary>
		public CalCheckResult zResult;
		/// <summary>
		/// Original
		/// </summary>
		public string OrginalString;

		/// <summary>
		/// To Json
		/// </summary>
		/// <param name="sb">String Builder</param>
		public void ToJson(StringBuilder sb)
		{
			// OrginalString is written unchanged inside the brackets, so it must already be valid
			// JSON array content. If it is null or empty, the output is "[]".
			sb.Append("[");
			sb.Append(this.OrginalString);
			sb.Append("]");
		}
	}
}
