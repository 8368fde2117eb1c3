/*
 * Nested calibration history: five CalHistoryTypes_t entries, each an inline array of 11
 * CalData2_t, giving 5 × 11 = 55 records marshaled in place.
 */
using System.Runtime.InteropServices;

using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
	#region CalHistory2_t
	[Serializable]
	public struct CalHistory2_t : ISupportByteArrayConversion
	{
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
		public CalHistoryTypes_t[] type;
	}
	#endregion CalHistory2_t

	#region CalHistoryTypes_t
	[Serializable]
	public struct CalHistoryTypes_t
	{
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
		public CalData2_t[] data;
	}
	#endregion CalHistoryTypes_t
}
