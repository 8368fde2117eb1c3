/*
 * Defines the integer settings enums for FFT measurements and the structures for one FFT record,
 * where FftRecord_t joins a summary header with average and maximum level arrays. Enum members
 * carry explicit numbers, so a stored or exchanged int keeps its meaning even if members are
 * reordered.
 */
namespace BrireTo.SelmeVex.VelmeRa.Legacy {
	using System;
	using System.Runtime.InteropServices;

	// shared with MlxFft\FFT\FftSupport.cs

	// values MUST stay in synch with MlxFft\FFT\FftSupport.cs
	public enum FftLines : int {									// shared with MlxFft\FFT\FftSupport.cs
		L6400 = 0,
		L3200 = 1,
		L1600 = 2,
		L800 = 3,
		L400 = 4,
	}

	public enum FftRunMode : int {
		ManualStop = 0,
		CountStop = 1,
		/// <summary>
		/// No member has the value 2, so casting 2 gives an unnamed value instead of failing.
		/// </summary>
		TimedStop = 3,
	}


	public enum FftWindow : int {
		Hanning = 0,
		FlatTop = 1,
		Rectangle = 2,
	}

	// values MUST stay in synch with MlxFft\FFT\FftSupport.cs
	public enum FftLevel : int {						// shared with MlxFft\FFT\FftSupport.cs
		Avg = 0,
		Max = 1,
	}


	public enum FftTonalityStandard : int {
		None = 0,
		Tone1996_2 = 1,
	}

	public enum FftLabel : int {
		RecordNum = 0,
		Date = 1,
		Time = 2,
		Duration = 3,
		Overload = 4,
		OverloadDur = 5,
		Count = 6,
		Broadband = 7,
		Frequency = 8,
	}

	public enum FftExportSheet : int {
		Summary = 0,
		Tonality = 1,
		Other = 2,
	}

	public enum FftFrequencySpan : int {
		FS20000Hz = 0,
		FS10000Hz = 1,
		FS5000Hz = 2,
		FS2000Hz = 3,
		FS1000Hz = 4,
		FS500Hz = 5,
		FS200Hz = 6,
		FS100Hz = 7,
	}

	public enum FftRegressionRange : int {
		R50 = 0,
		R75 = 1,
		R100 = 2,
		R150 = 3,
		R200 = 4,
	}

	public enum FftToneSeekDelta : int {
		D1dB = 0,
		D2dB = 1,
		D3dB = 2,
		D4dB = 3,
	}

	public enum FftObaRange : int { /* OBA70-x */
		ObaNormalNoGain = 0,
		ObaNormalGain = 1,
		ObaLowNoGain = 2,
		ObaLowGain = 3,
		ObaRangeMax = 4,
	}

	/// <summary>
	/// Fields use the default sequential layout, so their declared order is also their marshaled
	/// byte order.
	/// </summary>
	[Serializable]
	public struct FftInfo_t {
		public uint flag;
		public uint startSec;
		public uint startMicroSec;
		public float duration;
		public int count;
		public int overloadCount;
		public float overloadDuration;
		public float leq;
		public float lpeak;
		public uint arrSize;
	}

	[Serializable]
	public struct FftLevels_t {
		/// <summary>
		/// Marshaling copies exactly 6401 floats, and StructureToPtr throws ArgumentException if
		/// the managed array has a different length.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.R4, SizeConst = 6401) ]
		public float[] levelAvg;
		[MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.R4, SizeConst = 6401) ]
		public float[] levelMax;
	}

	[Serializable]
	public struct FftRecord_t {
		public FftInfo_t stInfo;
		public FftLevels_t stLevels;
	}
}
