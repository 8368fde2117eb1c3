/*
 * Plain data structs for Spartan meter records: system settings, dose criteria, pre/post
 * calibration records, room acoustics results, session log entries and time history block headers.
 * Most carry ISupportByteArrayConversion, and a C# struct lays out sequentially by default, so
 * field order and field types fix each byte layout; reordering or retyping a field changes the
 * marshalled record.
 */
using BrireTo.SDK.LorvaDex.Interface;
using System;
using System.Runtime.InteropServices;
using Language = BrireTo.SDK.LorvaDex.Legacy.Language;
using DecimalFormat = BrireTo.SDK.LorvaDex.Legacy.DecimalFormat;

namespace BrireTo.SDK.LorvaDex.Core
{
	/**
	 * Spartan system settings
	 */
	[Serializable]
	public struct SysSettingsSpartanNoAdmin_t : ISupportByteArrayConversion
	{
		/// <summary>
		/// ByValTStr with SizeConst 16 marshals as a fixed 16-character buffer that includes the
		/// terminator, so at most 15 characters are kept and longer names are cut.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string UserDefinedName;		// string[16]
		public DateFormatSpartan_t DateFormat;
		public float NoiseLevel;
		public float dBReference;
		public Language Language;
		public DecimalFormat DecimalChar;
		public DosAutoOff_t AutoOffTime;
		/// <summary>
		/// Same fixed 16-character buffer as UserDefinedName, so at most 15 characters are kept.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string BLEAuthKey;	// string[16]
		public float CalLevel;
	}

	/**
	 * Spartan dose criteria
	 */
	[Serializable]
	public struct SpartanDoseCriteria_t
	{
		public bool Enabled;
		public DoseConfig Config;
		public DoseMode Mode;
		/// <summary>
		/// Same fixed 16-character buffer, so at most 15 characters are kept.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string Title;
		public SpartanWeighting FreqWeighting;
		public DetectorSelect TimeWeighting;
		/// <summary>
		/// Typed as SpartanWeighting rather than PeakWeighting_t; both enums map A, C and Z to 0, 1
		/// and 2, so the stored value is the same.
		/// </summary>
		public SpartanWeighting PeakWeighting;
		/// <summary>
		/// Holds the dB step itself (3 to 6), not the 0 to 3 position given by IndexOf.
		/// </summary>
		public SpartanExchangeRate ExchangeRate;
		public bool ThresholdEnabled;
		public float ThresholdLevel;
		public float CriterionLevel;
		public int CriterionTime;
		public float ShiftTime;		/**< seconds */
	}

	/**
	 * Pre/post calibration record
	 */
	[Serializable]
	public struct PrePostCalSpartan_t : ISupportByteArrayConversion
	{
		/// <summary>
		/// Same fields in the same order as PrePostCalSpartan_v2_t, so both share one layout.
		/// </summary>
		public uint date;
		public float sensitivity;
		public float meas_level;
		public float cal_level;
		public float deviation;
	}

	/**
	 * Pre/post calibration record (version 1)
	 */
	[Serializable]
	public struct PrePostCalSpartan_v1_t : ISupportByteArrayConversion
	{
		/// <summary>
		/// Version 1 stops after sensitivity: two 4-byte fields, 8 bytes in all.
		/// </summary>
		public uint date;
		public float sensitivity;
	}

	/**
	 * Pre/post calibration record (version 2)
	 */
	[Serializable]
	public struct PrePostCalSpartan_v2_t : ISupportByteArrayConversion
	{
		public uint date;
		public float sensitivity;
		public float meas_level;
		public float cal_level;
		public float deviation;
	}

	/**
	 * Room acoustics curve data point
	 */
	public struct RaCurveDataPoint_t
	{
		public string Label;
		public int Index;
	}

	/**
	 * Room acoustics NC result
	 */
	[Serializable]
	public struct RaNcResult_t : ISupportByteArrayConversion
	{
		public int NumNc;
		public float Freq;
		public float Sil;
	}

	/**
	 * Room acoustics NR result
	 */
	[Serializable]
	public struct RaNrResult_t : ISupportByteArrayConversion
	{
		public int NumNr;
		public float Freq;
	}

	/**
	 * Room acoustics octave band result
	 */
	[Serializable]
	public struct RaObaResult_t : ISupportByteArrayConversion
	{
		/// <summary>
		/// Fixed at 10 floats, one per RaBin band from Freq16 (index 0) to Freq8000 (index 9),
		/// matching RaBin.Count.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 10, ArraySubType = UnmanagedType.R4)] public float[] Oba;
	}

	/**
	 * Room acoustics RC result
	 */
	[Serializable]
	public struct RaRcResult_t : ISupportByteArrayConversion
	{
		public int NumRc;
		public float Lmf;
		public float Qai;
		public int Classification;
	}

	/**
	 * Session log entry
	 */
	[Serializable]
	[StructLayout(LayoutKind.Sequential, Pack = 4)]
	public struct SessionLogEntryItem_t : ISupportByteArrayConversion
	{
		/// <summary>
		/// With Pack 4, the uint plus two ushort enums give 4 + 2 + 2 = 8 bytes with no padding.
		/// </summary>
		public uint Timestamp;
		public SpartanSLogType TypeId;
		public SpartanSLogCause CauseId;
	}

	/**
	 * Time history block overhead (version 4)
	 */
	[Serializable]
	public struct TimeHistoryBlockOverheadV4_t : ISupportByteArrayConversion
	{
		public uint blockTimeStamp;
		public uint tmsOffset;
		/// <summary>
		/// Version 4 keeps 16-bit startStopFlags and period; version 5 widens both to 32 bits,
		/// which moves every later field.
		/// </summary>
		public ushort startStopFlags;
		public short period;
		public TimeHistoryMetricFlags metricEnabledFlags;
		public TimeHistoryMetricFlags_B2 metricEnabledFlags2;
		public TimeHistoryMetricFlags_B3 metricEnabledFlags3;
		public TimeHistoryMetricFlags_B4 metricEnabledFlags4;
		public int numRecords;
	}

	/**
	 * Time history block overhead (version 5)
	 */
	[Serializable]
	public struct TimeHistoryBlockOverheadV5_t : ISupportByteArrayConversion
	{
		public uint blockTimeStamp;
		public uint tmsOffset;
		/// <summary>
		/// Widened to uint here, and period is a float, so this header is 4 bytes longer than
		/// version 4 before the flag fields.
		/// </summary>
		public uint startStopFlags;
		public float period;
		public TimeHistoryMetricFlags metricEnabledFlags;
		public TimeHistoryMetricFlags_B2 metricEnabledFlags2;
		public TimeHistoryMetricFlags_B3 metricEnabledFlags3;
		public TimeHistoryMetricFlags_B4 metricEnabledFlags4;
		public int numRecords;
	}

	/**
	 * Time history block overhead
	 */
	[Serializable]
	public struct TimeHistoryBlockOverhead_t : ISupportByteArrayConversion
	{
		public uint blockTimeStamp;
		/// <summary>
		/// The base header has no tmsOffset and only one metric flags field.
		/// </summary>
		public ushort startStopFlags;
		public short period;
		public TimeHistoryMetricFlags metricEnabledFlags;
		public int numRecords;
	}
}
