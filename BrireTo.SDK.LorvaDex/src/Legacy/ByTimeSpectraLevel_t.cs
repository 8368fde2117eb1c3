/*
 * Fixed-size interop layout for spectra levels over time. It holds two 36-element arrays of time
 * samples and index limits, followed by counts, band count, pre-trigger count, sample period,
 * method and timestamp. Twenty-eight UInt32 padding words close the layout.
 */
using System.Runtime.InteropServices;

using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
	#region ByTimeSpectraLevel_t
	[Serializable]
	public struct ByTimeSpectraLevel_t : ISupportByteArrayConversion
	{
		/// <summary>
		/// ByValArray with SizeConst 36 makes the marshaler copy 36 elements inline in the struct
		/// rather than a pointer.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
		public Rt60_TimeSample_t[] freq;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
		public DataLimits_t[] idxPts;
		public UInt32 totalCount;
		public UInt32 averageCount;
		public Int32 sampleCount;
		public UInt32 numFreqBands;
		public UInt32 preTriggerCount;
		public float samplePeriod;
		public UInt32 Rt60Method;
		public UInt32 timeStamp;

		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 28, ArraySubType = UnmanagedType.U4)]
		private UInt32[] not_used;
	}
	#endregion ByTimeSpectraLevel_t
}
