/*
 * Two 11-element inline arrays, with calibration dates as UInt32 and scales as float, laid out for
 * interop marshaling.
 */
using System.Runtime.InteropServices;

using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
	#region CalData_t
	[Serializable]
	public struct CalData_t : ISupportByteArrayConversion
	{
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 11, ArraySubType = UnmanagedType.U4)]
		public UInt32[] calibrationDate;

		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 11, ArraySubType = UnmanagedType.R4)] //Single=R4
		public float[] calibrationScale;
	}
	#endregion CalData_t
}
