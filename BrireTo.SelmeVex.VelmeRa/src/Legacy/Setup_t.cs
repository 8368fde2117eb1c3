/*
 * Byte-exact setup record: Pack = 1 removes all padding, so the declared field order and sizes
 * alone set the native layout, 56 bytes in total.
 */
using System;
using System.Runtime.InteropServices;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct Setup_t
	{
		public Byte startOfRecord;
		public Byte mode;
		public Byte averaging;
		public Byte gainX;
		public Byte gainY;
		public Byte gainZ;
		public Byte storeTimeHour;
		public Byte storeTimeMinute;
		public Byte sensor;
		public Byte selectedUnits;
		public Byte dbReference;
		public Byte integration;
		public Int16 sumX;
		public Int16 sumY;
		public Int16 sumZ;
		public Byte weightX;
		public Byte weightY;
		public Byte weightZ;
		public Byte acDcOutX;
		public Byte acDcOutY;
		public Byte acDcOutZ;
		public Byte autostore;
		public Byte storepeak;
		/// <summary>
		/// Removing or resizing nu1 or any other nu field shifts every later offset.
		/// </summary>
		public Int16 nu1;
		/// <summary>
		/// fileName marshals as exactly 12 inline bytes, at offsets 28 to 39.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 12, ArraySubType = UnmanagedType.U1)]
		public Byte[] fileName;
		/// <summary>
		/// Each sensitivity is an Int16 Mant field followed by a Byte Exp field, 3 bytes per axis;
		/// sensitivityMantY lands on odd offset 43, which is possible only because Pack = 1 adds no
		/// alignment.
		/// </summary>
		public Int16 sensitivityMantX;
		public Byte sensitivityExpX;
		public Int16 sensitivityMantY;
		public Byte sensitivityExpY;
		public Int16 sensitivityMantZ;
		public Byte sensitivityExpZ;
		public Byte nu2;
		public Byte nu3;
		public Byte nu4;
		public Byte exposureReference;
		public Byte nu5;
		public Byte nu6;
		public Byte nu7;
	};
}
