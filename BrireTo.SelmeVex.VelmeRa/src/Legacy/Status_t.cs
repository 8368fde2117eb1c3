/*
 * Sequential native status record: three 32-bit flag words, a mode, seconds and microseconds,
 * level, voltage and temperature floats, event fields and error flags, all 4 bytes each, which
 * totals 60 bytes before the pad.
 */
using System;
using System.Runtime.InteropServices;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	[Serializable]
	[StructLayout(LayoutKind.Sequential)]
	public unsafe struct Status_t
	{
		public UInt32 uiStatusFlags;
		public UInt32 uiLxTFlags;
		public UInt32 uiRunFlags;
		public Int32 nMode;
		public UInt32 tv_sec;
		public UInt32 tv_usec;
		public float fSPL;
		public float fPeak;
		public float fBatVolt;
		public float fExtVolt;
		public float fTemperature;
		public Int32 nEventNum;
		public float fEventLevel;
		public Int32 nEventTime;
		public Int32 nErrorFlags;
		/// <summary>
		/// This fixed buffer is why the struct must be declared unsafe, and it rounds the size up
		/// from 60 to 64 bytes.
		/// </summary>
		private fixed Byte pad[4];
	}
}
