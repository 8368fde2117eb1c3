/*
 * Declares marker and PSD enums plus sequential structures for binary audio tags, timestamps and
 * task state. An audio tag starts with a sync word, followed at the same offset by either a GPS
 * block or a WAV header.
 */
namespace BrireTo.SelmeVex.VelmeRa.Legacy {
	using System;
	using System.Runtime.InteropServices;

	#region Enums
	/// <summary>
	/// Members take implicit values from 0 in declaration order, so reordering them changes the
	/// stored numbers.
	/// </summary>
	[ Serializable ]
	public enum MarkerType //reorder enum as per markerfunctions symbol ordering
	{
		Generic, Commercial, Industrial, Agricultural, Other, 
		TrafCont, Red, Green, Blue, Yellow, Target, 
		ClinicWard, Pharmacy, Waiting, Oper, Cubicle, 
		Exit, Reception, FrontDoor, Bldg, EDR, RestRoom, Male, 
		Female, Cab, Info, Lab, Fire, Office, Exam, Hallway, 
		Radio, Sensor, Misc, Star
	};

	/// <summary>
	/// Each value is a separate bit, so both types together combine to 3.
	/// </summary>
	[ Serializable, Flags ]
	public enum PsdTypes { // Channel 10.x - 20.x
		WeightedPsd = 1,			// Placed for backward compatibility 
		UnweightedPsd = 2	// DAQ Channels
	}
	#endregion

	#region Audio
	[ StructLayout( LayoutKind.Sequential ) ]
	struct PAUDIOGPSTAG {
		public uint sync; // 0xabbaface
		public uint size; // size in bytes of trailing data
		public float latitude;
		public float longitude;
		public uint time;
		public uint date;
		public ushort flags;
	};

	[ StructLayout( LayoutKind.Sequential ) ]
	struct PAUDIOHEADER {
		public uint length; // wav file length - 8 
		public uint type; // ('WAVE')
		public uint subtype; // ('fmt ')
		public uint subsize; // 16
		public ushort tag;  // 1 
		public ushort channels; // 1 
		public uint samprate; // 32768 
		public uint byterate; // 2 * nSamprate
		public ushort align; // 2 * nChannels
		public ushort bits; // ulBits & 0xFFFF0000
		public uint dtype; // ('data')
		public uint dsize; // wav data length - 44
	}

	/// <summary>
	/// gps and wav overlap at offset 4, so writing either overwrites the other, and the reader must
	/// decide which view applies.
	/// </summary>
	[ StructLayout( LayoutKind.Explicit ) ]
	struct PAUDIOTAG {
		[ FieldOffset( 0 ) ] public uint sync;			// 0xabbaface
		[ FieldOffset( 4 ) ] public PAUDIOGPSTAG gps;
		[ FieldOffset( 4 ) ] public PAUDIOHEADER wav;
	};
	#endregion Audio

	#region System Stuff
	/// <summary>
	/// Default packing adds one byte after sec, giving a 12-byte struct: year 0, day 2, hour 4, min
	/// 5, sec 6, msec 8, id 10, pad 11.
	/// </summary>
	[ StructLayout( LayoutKind.Sequential ) ]
	struct TIMESTAMP {
		public ushort year;
		public short day;
		public byte hour;
		public byte min;
		public byte sec;
		public short msec;
		public byte id;
		public byte pad;
	}

	[ StructLayout( LayoutKind.Sequential ) ]
	struct TASKINFO {
		public uint size;
		public uint run;
		public uint control;
	};
	#endregion
}
