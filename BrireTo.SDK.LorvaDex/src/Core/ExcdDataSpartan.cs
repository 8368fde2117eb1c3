/*
 * Exceedance data as six records, each a 32-bit count and a 32-bit duration, with the outer struct
 * laid out sequentially.
 */
using System;
using System.Runtime.InteropServices;

namespace BrireTo.SDK.LorvaDex.Core
{
	[Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct ExcdDataSpartan_t : Interface.ISupportByteArrayConversion
	{
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
		public ExceedanceDataRecordSpartan_t[] excd;
	}

	[Serializable]
    public struct ExceedanceDataRecordSpartan_t : Interface.ISupportByteArrayConversion
	{
		public UInt32 count;
		public UInt32 duration;
	}
}
