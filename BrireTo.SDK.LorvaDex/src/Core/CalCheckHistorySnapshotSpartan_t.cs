/*
 * Ten calibration-check slots are held as three arrays of ten, laid out sequentially with 4-byte
 * packing. Each array must have exactly ten elements, since SizeConst fixes the marshaled length.
 */
using System;
using System.Runtime.InteropServices;

namespace BrireTo.SDK.LorvaDex.Core
{
	[Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct CalCheckHistorySnapshotSpartan_t : Interface.ISupportByteArrayConversion
	{
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
		public CalDataExSpartan_t[] data;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 10, ArraySubType = UnmanagedType.R4)]
		public float[] fStdLevel;  // reference level mic is calibrated at to determine offset
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 10, ArraySubType = UnmanagedType.U4)]
		public UInt32[] flags;
	};
}
