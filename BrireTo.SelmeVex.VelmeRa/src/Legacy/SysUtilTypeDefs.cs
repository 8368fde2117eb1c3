/*
 * Declares two internal serializable structs holding preamp identification numbers and raw
 * humidity and temperature readings.
 */
namespace BrireTo.SelmeVex.VelmeRa.Legacy {
	using System;

	#region SubStructs
	[ Serializable ]
	struct PreampInfo_t
	{
		public uint model;
		public uint serial;
		public uint pad;
		public uint id; // oem preamp chip id
	}
	#endregion

	#region Preamp
	[ Serializable ]
	struct PREAMP_Dump
	{
		public double RHLevel;
		public double RHSum;
		public uint TmpLevel;
		public uint TmpSum;
	}
	#endregion
}
