/*
 * One calibration record, laid out sequentially with 4-byte packing: preamp type, date, scale, bin
 * count and a spectrum of exactly 36 floats.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Core
{
	[Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct CalDataExSpartan_t : Interface.ISupportByteArrayConversion
	{
		public PreampType PreampType;
		public UInt32 CalibrationDate;
		public float CalibrationScale;
		public Int32 Bins;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 36, ArraySubType = UnmanagedType.R4)]
		public float[] SpectralData;
	};
}
