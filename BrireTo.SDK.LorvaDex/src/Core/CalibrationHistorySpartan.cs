/*
 * A history of eleven calibrations, each a float value with a 32-bit timestamp. Neither struct
 * sets StructLayout, and C# structs default to sequential layout.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Core
{
	[Serializable]
    public struct CalibrationHistorySpartan_t : Interface.ISupportByteArrayConversion
	{
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 11)]
		public CalibrationSpartan_t[] calibrations;
	}

	[Serializable]
    public struct CalibrationSpartan_t : Interface.ISupportByteArrayConversion
	{
		public float value;
		public UInt32 timestamp;
	};
}
