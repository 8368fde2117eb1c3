/*
 * Level snapshot: flags, run and pause times, a count, start and end times, two LevelTs_t blocks
 * and five level floats.
 */
using System;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	[Serializable]
	public struct SlmLevels_t
	{
		public UInt32 flags;
		public float runtime;
		public float pausetime;
		public UInt32 count;
		public UInt32 starttime;
		public UInt32 endtime;
		public LevelTs_t MHslm;
		public LevelTs_t MHpeak;
		public float LAeq;
		public float LCeq;
		public float LwIeq;
		public float Lweq;
		public float LZpeak;
	}
}
