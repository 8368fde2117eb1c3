/*
 * Packed summary record of 130 Int16 fields, 260 bytes in total. It holds date and time, a
 * time-history index, a wrap count, per-axis Amin, Amax, Amp and Aeq values for X, Y, Z and Sum,
 * Avdv values, the run duration and a file id. Every field is 2 bytes with no padding, so a
 * field's byte offset is twice its position in the declaration.
 */
using System;
using System.Runtime.InteropServices;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct Summary_t
	{
		/// <summary>
		/// Each private nu field fills a 2-byte slot; dropping or adding one shifts every later
		/// offset by 2.
		/// </summary>
		private Int16 nu0;
		/// <summary>
		/// TimeHistoryIndex is the second field, so it sits at offset 2.
		/// </summary>
		public Int16 TimeHistoryIndex;
		public Int16 NumberofWraps;
		private Int16 nu1;
		private Int16 nu2;
		/// <summary>
		/// Year through Second are six consecutive fields at offsets 10 to 20.
		/// </summary>
		public Int16 Year;
		public Int16 Month;
		public Int16 Day;
		public Int16 Hour;
		public Int16 Minute;
		public Int16 Second;
		private Int16 nu3;
		private Int16 nu4;
		private Int16 nu5;
		private Int16 nu6;
		private Int16 nu7;
		private Int16 nu8;
		private Int16 nu9;
		private Int16 nu10;
		private Int16 nu11;
		private Int16 nu12;
		/// <summary>
		/// X block: Amin and Amax are at offsets 42 and 44, then come eight nu slots, then AmpXaxis
		/// and AeqXaxis at 62 and 64.
		/// </summary>
		public Int16 AminXaxis;
		public Int16 AmaxXaxis;
		private Int16 nu13;
		private Int16 nu14;
		private Int16 nu15;
		private Int16 nu16;
		private Int16 nu17;
		private Int16 nu18;
		private Int16 nu19;
		private Int16 nu20;
		public Int16 AmpXaxis;
		public Int16 AeqXaxis;
		private Int16 nu21;
		private Int16 nu22;
		private Int16 nu23;
		private Int16 nu24;
		private Int16 nu25;
		private Int16 nu26;
		private Int16 nu27;
		private Int16 nu28;
		private Int16 nu29;
		private Int16 nu30;
		private Int16 nu31;
		private Int16 nu32;
		/// <summary>
		/// The Y block repeats the X pattern 24 fields (48 bytes) later, so AminYaxis is at offset
		/// 90.
		/// </summary>
		public Int16 AminYaxis;
		public Int16 AmaxYaxis;
		private Int16 nu33;
		private Int16 nu34;
		private Int16 nu35;
		private Int16 nu36;
		private Int16 nu37;
		private Int16 nu38;
		private Int16 nu39;
		private Int16 nu40;
		public Int16 AmpYaxis;
		public Int16 AeqYaxis;
		private Int16 nu41;
		private Int16 nu42;
		private Int16 nu43;
		private Int16 nu44;
		private Int16 nu45;
		private Int16 nu46;
		private Int16 nu47;
		private Int16 nu48;
		private Int16 nu49;
		private Int16 nu50;
		private Int16 nu51;
		private Int16 nu52;
		/// <summary>
		/// The Z block keeps the same 48-byte stride: AminZaxis is at 138 and AmpZaxis at 158.
		/// </summary>
		public Int16 AminZaxis;
		public Int16 AmaxZaxis;
		private Int16 nu53;
		private Int16 nu54;
		private Int16 nu55;
		private Int16 nu56;
		private Int16 nu57;
		private Int16 nu58;
		private Int16 nu59;
		private Int16 nu60;
		public Int16 AmpZaxis;
		public Int16 AeqZaxis;
		private Int16 nu61;
		private Int16 nu62;
		private Int16 nu63;
		private Int16 nu64;
		private Int16 nu65;
		private Int16 nu66;
		private Int16 nu67;
		private Int16 nu68;
		private Int16 nu69;
		private Int16 nu70;
		private Int16 nu71;
		private Int16 nu72;
		/// <summary>
		/// The Sum block follows on the same stride, with AminSum at 186 and AeqSum at 208.
		/// </summary>
		public Int16 AminSum;
		public Int16 AmaxSum;
		private Int16 nu73;
		private Int16 nu74;
		private Int16 nu75;
		private Int16 nu76;
		private Int16 nu77;
		private Int16 nu78;
		private Int16 nu79;
		private Int16 nu80;
		public Int16 AmpSum;
		public Int16 AeqSum;
		private Int16 nu81;
		private Int16 nu82;
		private Int16 nu83;
		private Int16 nu84;
		private Int16 nu85;
		/// <summary>
		/// The four Avdv fields are four fields apart, at offsets 220, 228, 236 and 244.
		/// </summary>
		public Int16 AvdvX;
		private Int16 nu86;
		private Int16 nu87;
		private Int16 nu88;
		public Int16 AvdvY;
		private Int16 nu89;
		private Int16 nu90;
		private Int16 nu91;
		public Int16 AvdvZ;
		private Int16 nu92;
		private Int16 nu93;
		private Int16 nu94;
		public Int16 AvdvSum;
		/// <summary>
		/// The run duration takes offsets 246 to 250 for seconds, minutes and hours, and
		/// RunInterrupted follows at 252.
		/// </summary>
		public Int16 RunSeconds;
		public Int16 RunMinutes;
		public Int16 RunHours;
		public Int16 RunInterrupted;
		private Int16 nu95;
		private Int16 nu96;
		/// <summary>
		/// FileID is the last field, at offset 258, which ends the record at 260 bytes.
		/// </summary>
		public Int16 FileID;
	}
}
