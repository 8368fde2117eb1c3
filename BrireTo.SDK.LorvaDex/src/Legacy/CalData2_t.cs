using System.Runtime.InteropServices;

using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
	#region CalData2_t
	/// <summary>
	/// One calibration entry of the extended history: the preamp it was made with, its date and
	/// scale, and the third-octave spectrum taken with it (bins tells how many values are used).
	/// Same layout as CalDataExSpartan_t.
	/// </summary>
	[Serializable]
	public struct CalData2_t : ISupportByteArrayConversion
	{
		public PreampType preampType;
		public UInt32 calibrationDate;
		public float calibrationScale;
		public Int32 bins;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 36, ArraySubType = UnmanagedType.R4)]
		public float[] spectralData;

		/// <summary>
		/// The sensitivity in dB re 1 V/Pa of this calibration: the scale is linear, 10^(-dB / 20).
		/// </summary>
		public float GetCalScale() => (float)(-20.0 * Math.Log10(calibrationScale));
	}
	#endregion CalData2_t
}
