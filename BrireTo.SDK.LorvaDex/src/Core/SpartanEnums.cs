using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using System;
using Language = BrireTo.SDK.LorvaDex.Legacy.Language;

namespace BrireTo.SDK.LorvaDex.Core
{
	/**
	 * Spartan meter type
	 */
	public enum SpartanMeterType : byte
	{
		/**
		 * Spartan 730
		 */
		M730 = 0,
		/**
		 * Spartan 730 Intrinsically Safe
		 */
		M730IS = 1,
		/**
		 * Spartan 730WD
		 */
		MWD730 = 2,
		/**
		 * Spartan 821
		 */
		M821 = 3,
		/**
		 * Spartan 721
		 */
		M721 = 4,
		/**
		 * Spartan 821 Standard Edition
		 */
		M821SE = 5,
		/**
		 * Spartan 721 Standard Edition
		 */
		M721SE = 6,
		/**
		 * CAL1150 Sound Level Calibrator
		 */
		CAL1150 = 7,
		/**
		 * CAL1200 Sound Level Calibrator
		 */
		CAL1200 = 8,
		/**
		 * CAL1250 Sound Level Calibrator
		 */
		CAL1250 = 9,
		/**
		 * Propel616
		 */
		Pro616 = 10,
		/// <summary>
		/// No model index read from the advertisement.
		/// </summary>
		Unknown = 0xFF,
	}

	/**
	 * Frequency weighting
	 */
	public enum SpartanWeighting : int
	{
		/// <summary>
		/// The enum values 0, 1 and 2 mirror PeakWeighting_t, so a value can be cast between the
		/// two enums.
		/// </summary>
		[DisplayString("", DisplayStringType.DisplayString, Name = "A")] A = 0,
		[DisplayString("", DisplayStringType.DisplayString, Name = "C")] C = 1,
		[DisplayString("", DisplayStringType.DisplayString, Name = "Z")] Z = 2,
	}

	/**
	 * Peak Weighting
	 */
	public enum PeakWeighting_t : int
	{
		[DisplayString("", DisplayStringType.DisplayString, Name = "A")] PEAKWT_A = 0,
		[DisplayString("", DisplayStringType.DisplayString, Name = "C")] PEAKWT_C = 1,
		[DisplayString("", DisplayStringType.DisplayString, Name = "Z")] PEAKWT_Z = 2,
	}

	/**
	 * Preamp heater control
	 */
	public enum PreampHeaterControl : int
	{
		/// <summary>
		/// Only Off and High carry off/on labels. Auto and Low have no DisplayString.
		/// </summary>
		[DisplayString("GIDS_off", DisplayStringType.DisplayString)] Off = 0,
		Auto = 1,
		Low = 2,
		[DisplayString("GIDS_on", DisplayStringType.DisplayString)] High = 3,
	}

	/**
	 * Sound recording sample rate
	 */
	public enum SoundRecSampleRate : int
	{
		/// <summary>
		/// The enum value is a list position. IndexOf holds the rate in Hz, so R16kHz is 2 but
		/// means 16000 samples per second.
		/// </summary>
		[DisplayString("48000", DisplayStringType.DisplayString)]
		[IndexOf(48000)]
		R48kHz = 0,
		[DisplayString("24000", DisplayStringType.DisplayString)]
		[IndexOf(24000)]
		R24kHz = 1,
		[DisplayString("16000", DisplayStringType.DisplayString)]
		[IndexOf(16000)]
		R16kHz = 2,
		[DisplayString("8000", DisplayStringType.DisplayString)]
		[IndexOf(8000)]
		R8kHz = 3
	}

	/**
	 * Sound recording format
	 */
	public enum SoundRecFormat : int
	{
		/// <summary>
		/// Invalid is 0, so a default or zeroed value reads as Invalid and not as a format.
		/// </summary>
		Invalid = 0,
		[DisplayString("16-bit", DisplayStringType.DisplayString)]
		[IndexOf(16)]
		Pcm16 = 1,
		/// <summary>
		/// Pcm32 and Ieee32 share the same label and the same IndexOf(32). Mapping from bit depth
		/// cannot tell them apart, so keep the enum value to know whether samples are integer or
		/// float.
		/// </summary>
		[DisplayString("32-bit", DisplayStringType.DisplayString)]
		[IndexOf(32)]
		Pcm32 = 2,
		[DisplayString("32-bit", DisplayStringType.DisplayString)]
		[IndexOf(32)]
		Ieee32 = 3
	}

	/**
	 * Sound recording trigger source
	 */
	public enum SoundRecTriggerSource : int
	{	LAS = 0,
		LCS = 1,
		LAF = 2,
		LCF = 3,
		LAeq = 4,
		LCeq = 5
	}

	/**
	 * Run states
	 */
	public enum RunState : int
	{
		/// <summary>
		/// None is -1, outside the 0 to 17 range of the other states. A zero-initialized RunState
		/// reads as Error, not None.
		/// </summary>
		None = -1,
		Error = 0,
		Initializing = 1,
		Stopped = 2,
		StopReset = 3,
		StopStored = 4,
		Waiting = 5,
		Running = 6,
		Paused = 7,
		Sleeping = 8,
		Calibrating = 9,
		Recording = 10,
		RecordDone = 11,
		Playing = 12,
		CheckingCal = 13,
		USBRC0 = 14,
		WaitFileRecovery = 15,
		Maintenance = 16,
		RestorePrev = 17,
		/// <summary>
		/// States other meter families report (831C indicator bits, SLM/HVM status, X21 run
		/// states, Spartan run/stop markers), after the Spartan states.
		/// </summary>
		Armed = 18,
		Ending = 19,
		NoData = 20,
		NoBattery = 21,
		NoAcPower = 22,
		Zeroing = 23,
		Downloading = 24,
		Reviewing = 25,
		Starting = 26,
		Idle = 27,
		eStoring = 28,
		eProcessing = 29,
		eArmedAuto = 30,
		eArmedManual = 31,
		eArmedPeak = 32,
		eNotStoring = 33,
		eInvalid = 34,
		eRunStart = 35,
		eRunStop = 36,
	}

	/**
	 * Spartan Log Entry types
	 */
	public enum SpartanSLogType : ushort
	{
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_Run")] Run = 0,
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_stop1")] Stop = 1,
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_pause")] Pause = 2,
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_resume")] Resume = 3,
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_SOUND_RECORD")] SoundRec = 4,
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_voiceAnnotation")] VoiceNote = 5,
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_preampDisconnect")] Disconnect = 6,
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_preampConnect")] Connect = 7,
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_fault")] Fault = 8,
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_backErase")] BackErase = 9,
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_calCheck")] CalCheck = 10,
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_calibrationChange")] Calibration = 11,
	}

	/**
	 * Cause of data file stop
	 */
	public enum SpartanSLogCause : ushort
	{
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_remote")] Remote = 0,
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_local")] Local = 1,
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_timer")] Timer = 2,
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_Power")] Power = 3,
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_Memory")] Memory = 4,
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_watchdog")] Watchdog = 5,
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_DataLoss")] DataLoss = 6,
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_preamp")] Preamp = 7,
		/// <summary>
		/// Event and Manual sit at the top of the ushort range, 65534 and 65535, away from the
		/// causes that count up from 0.
		/// </summary>
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_event")] Event = 65534,
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_Manual")] Manual = 65535,
	}

	/**
	 * Exchange rate
	 */
	public enum SpartanExchangeRate : int
	{
		/// <summary>
		/// The enum value is the exchange rate in dB. IndexOf gives the position in the choice
		/// list, 0 to 3. For example, Ex5dB is 5 with index 2. Do not use one in place of the
		/// other.
		/// </summary>
		[DisplayString("", DisplayStringType.DisplayString, Name = "3 dB")]
		[IndexOf(0)] Ex3dB = 3,
		[DisplayString("", DisplayStringType.DisplayString, Name = "4 dB")]
		[IndexOf(1)] Ex4dB = 4,
		[DisplayString("", DisplayStringType.DisplayString, Name = "5 dB")]
		[IndexOf(2)] Ex5dB = 5,
		[DisplayString("", DisplayStringType.DisplayString, Name = "6 dB")]
		[IndexOf(3)] Ex6dB = 6,
	}

	/**
	 * Spartan File Block(s)
	 */
	[Flags]
	public enum SpartanFileBlock : int
	{
		/**
		 * Every written file blocks
		 */
		All = Overall | SessionLog | Note | TimeHistory | SoundRecords | MeasHist | AgencyApproval,
		/**
		 * Overall data
		 */
		Overall = 0x00000001,
		/**
		 * Session Log
		 */
		SessionLog = 0x00000002,
		/**
		 * Note
		 */
		Note = 0x00000004,
		/**
		 * Time History
		 */
		TimeHistory = 0x00000008,
		/**
		 * Sound Records
		 */
		SoundRecords = 0x00000010,
		/**
		 * Measurement History
		 */
		MeasHist = 0x00000020,
		/**
		 * Agency Approval Settings
		 */
		AgencyApproval = 0x00000040,
		/**
		 * The blocks the record list of the 18B check reads: the overall data (settings, run time)
		 * and the measurement history.
		 */
		RecordList18BData = Overall | MeasHist,
	}

	/**
	 * Spartan File Block(s) version
	 */
	public enum SpartanFileBlockVersion : int
	{
		/// <summary>
		/// Names from several block kinds share numbers, so TimeHist1, MeasHist1, Overall1,
		/// SessLog1, SRec1, Note1 and AgencyApproval1 are all equal to 1. Compare a read version by
		/// its number against the constant for the block being parsed. ToString and Enum.Parse
		/// cannot tell these names apart.
		/// </summary>
		Unknown = 0,
		/// <summary>
		/// Time history layouts 4 and 5 have their own overhead structs,
		/// TimeHistoryBlockOverheadV4_t and TimeHistoryBlockOverheadV5_t. The unversioned
		/// TimeHistoryBlockOverhead_t is a narrower layout.
		/// </summary>
		TimeHist1 = 1,
		TimeHist2 = 2,
		TimeHist3 = 3,
		TimeHist4 = 4,
		TimeHist5 = 5,
		MeasHist1 = 1,
		MeasHist2 = 2,
		MeasHist3 = 3,
		MeasHist4 = 4,
		Overall1 = 1,
		Overall2 = 2,
		Overall3 = 3,
		Overall4 = 4,
		Overall5 = 5,
		Overall6 = 6,
		Overall7 = 7,
		Overall8 = 8,
		Overall9 = 9,
		Overall10 = 10,
		Overall11 = 11,
		Overall12 = 12,
		Overall13 = 13,
		Overall14 = 14,
		Overall15 = 15,
		Overall16 = 16,
		Overall17 = 17,
		Overall18 = 18,
		Overall19 = 19,
		/// <summary>
		/// This value stands well apart from the running 1 to 19 sequence. A new overall version
		/// added after 19 must not take this number.
		/// </summary>
		Overall738 = 738,
		/// <summary>
		/// Each of these single-version blocks has only version 1, which equals every other block's
		/// version 1 constant.
		/// </summary>
		SessLog1 = 1,
		SRec1 = 1,
		Note1 = 1,
		AgencyApproval1 = 1,
	}

	/// <summary>
	/// Spartan overall parse errors
	/// </summary>
	[Flags]
	public enum ParseError : uint
	{
		/**
		 * No errors
		 */
		None = 0,
		/**
		 * There was an issue reading or interpreting the device info
		 */
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_deviceInfo")] DeviceInfo = 0x0001,
		/**
		 * There was an issue reading or interpreting the system settings
		 */
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_systemSettings")] SystemSettings = 0x0002,
		/**
		 * There was an issue reading or interpreting the measurement settings
		 */
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_measurementSettings")] MeasSettings = 0x0004,
		/**
		 * There was an issue reading or interpreting the overall metrics
		 */
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_overall")] Overall = 0x0008,
		/**
		 * There was an issue reading or interpreting the oba metrics
		 */
		[DisplayString("", DisplayStringType.DisplayString, Name = "OBA")] OBA = 0x0010,
		/**
		 * There was an issue reading or interpreting the time above thresholds (exceedances)
		 */
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_Exceedances")] Excd = 0x0020,
		/**
		 * There was an issue reading or interpreting the user defined percentile (ln) metrics
		 */
		[DisplayString("", DisplayStringType.DisplayString, Name = "LNs")] Ln = 0x0040,
		/**
		 * There was an issue reading or interpreting the daily metrics
		 */
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_daily")] Daily = 0x0080,
		/**
		 * There was an issue reading or interpreting the profile data (strip chart)
		 */
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_profile")] ProfileData = 0x0100,
		/**
		 * There was an issue reading or interpreting the pre-calibration metrics
		 */
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_preCalibration")] PreCal = 0x0200,
		/**
		 * There was an issue reading or interpreting the post-calibration metrics
		 */
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_postCalibration")] PostCal = 0x0400,
		/**
		 * There was an issue reading or interpreting the calibration range
		 */
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_rangeData")] RangeData = 0x0800,
		/**
		 * There was an issue reading or interpreting the device description/configuration
		 */
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_DeviceDescription")] DeviceDesc = 0x1000,
		/**
		 * There was an issue reading or interpreting the agency approval details/configuration
		 */
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_agencyApproval")] AgencyApproval = 0x2000,
		/**
		 * There was an issue reading or interpreting the note details
		 */
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_NOTE")] Note = 0x4000,
		/**
		 * There was an issue reading or interpreting the measurement field
		 */
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_measurement")] MeasAnyData = 0x8000,
		/**
		 * There was an issue reading or interpreting time history
		 */
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_timeHistory")] TimeHistory = 0x10000,
		/**
		 * There was an issue reading or interpreting the session log
		 */
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_sessionLog")] SessionLog = 0x20000,
		/**
		 * There was an issue reading or interpreting the sound recording details
		 */
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_soundRecords")] SoundRec = 0x40000,
		/**
		 * There was an issue reading or interpreting Ln settings
		 */
		[DisplayString("", DisplayStringType.DisplayString, Name = "Ln Config")] LnConfig = 0x80000,
		/**
		 * There was an issue reading or interpreting Custom Report settings
		 */
		[DisplayString("", DisplayStringType.DisplayString, Name = "Custom Report Settings")] CustomReportSettings = 0x100000,
		/// <summary>
		/// The room acoustics and cal check history bits continue the same single-bit sequence. A
		/// new flag must take the next free bit, 0x4000000, so that combined errors stay distinct.
		/// </summary>
		[DisplayString("", DisplayStringType.DisplayString, Name = "Rooms Oba")] RoomsOba = 0x200000,
		[DisplayString("", DisplayStringType.DisplayString, Name = "Rooms Nc")] RoomsNc = 0x400000,
		[DisplayString("", DisplayStringType.DisplayString, Name = "Rooms Rc")] RoomsRc = 0x800000,
		[DisplayString("", DisplayStringType.DisplayString, Name = "Rooms Nr")] RoomsNr = 0x1000000,
		[DisplayString("", DisplayStringType.DisplayString, Name = "Cal Check History")] CalCheckHistory = 0x2000000,
		/// <summary>
		/// Data was deleted from the file and is left out.
		/// </summary>
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_dataOmitted")] deletedData = 0x4000000,
	}

	/// <summary>
	/// Spartan options returned by device status
	/// </summary>
	[Flags]
	public enum SpartanOption : uint
	{
		[DisplayString("Octave Band Analysis", DisplayStringType.DisplayString)]
		Oba = 0x00000001,			/**< Octave Band Analysis is enabled */
		[DisplayString("Sound Recording", DisplayStringType.DisplayString)]
		Sound = 0x00000002,			/**< Sound recording is enabled */
		[DisplayString("Community Noise", DisplayStringType.DisplayString)]
		Community = 0x00000004,		/**< Community noise is enabled */
		[DisplayString("No BLE", DisplayStringType.DisplayString)]
		NoBle = 0x00000008,			/**< No bluetooth */
		[DisplayString("Dosimeter", DisplayStringType.DisplayString)]
		Dose = 0x00000010,			/**< Dosimeter is enabled */
		[DisplayString("LTEM+GPS", DisplayStringType.DisplayString)]
		IoT = 0x00000020,			/**< LTEM and/or GPS is enabled */
		[DisplayString("Agency Approval", DisplayStringType.DisplayString)]
		Approval = 0x00000040,		/**< Agency approval is enabled */
		[DisplayString("QPR", DisplayStringType.DisplayString)]
		Qpr = 0x00000080,			/**< Qpr is enabled */
		[DisplayString("Room Acoustics", DisplayStringType.DisplayString)]
		Rooms = 0x00000100,			/**< Rooms acoustics enabled*/

		/// <summary>
		/// The demo marker uses the top bit, apart from the feature bits that count up from 0x1. A
		/// test for any enabled feature should mask it out.
		/// </summary>
		[DisplayString("Demo Unit", DisplayStringType.DisplayString)]
		DemoUnit = unchecked((uint)0x80000000),		/**< Demo instrument */
	}

	/// <summary>
	/// Spartan Status Items
	/// </summary>
	public enum StatusItem : int
	{
		None,
		Model,
		SerialNumber,
		FirmwareVersion,
		SbcVersion,
		BattPower,
		UsbPower,
		ExtPower,
		FreeMemory,
		TotalMemory,
		DataRecords,
		MeterTime,
		ComputerTime,
		PreampModel,
		PreampSerial,
		PreampFirmware,
		PreampDewpoint,
		PreampHumidity,
		PreampTemperature,
		PreampHeater,
		PreampMetrics,
		PreampCommError,
	}

	/**
	 * Power mode
	 */
	public enum PowerMode : int
	{
		Timeout = 0,
		Continuous = 1,
	}

	/**
	 * Octave band setting
	 */
	public enum PropObaSetting_t : int
	{
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_disabled")] PROP_OFF = 0,
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_fullOctave")] PROP_11 = 1,
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_thirdOctave")] PROP_13 = 2,
	}

	/**
	 * On/off setting
	 */
	public enum PropOnOff_t : int
	{
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_disabled")] PROP_OFF = 0,
		[DisplayString("", DisplayStringType.DisplayString, Name = "GIDS_enabled")] PROP_ON = 1,
	}

	/**
	 * Random incidence corrections
	 */
	public enum RICorrections : int
	{
		Off = 0,
		[DisplayString("", DisplayStringType.DisplayString, Name = "FF:FF")] FF_FF = 1,
		[DisplayString("", DisplayStringType.DisplayString, Name = "FF:RI")] FF_RI = 2,
		[DisplayString("", DisplayStringType.DisplayString, Name = "FF:RI 2116")] FF_RI_2116 = 3,
		[DisplayString("", DisplayStringType.DisplayString, Name = "FF:FF 2116")] FF_FF_2116 = 4,
		[DisplayString("", DisplayStringType.DisplayString, Name = "FF:90 2116")] FF_90_2116 = 5,
	}

	/**
	 * Room acoustics octave band
	 */
	public enum RaBin : int
	{
		/// <summary>
		/// The values run from 0 to 9 in ascending band order and index the Oba array of
		/// RaObaResult_t. Count = 10 must match that array's SizeConst.
		/// </summary>
		[LongDisplayString("16 Hz")]
		[DisplayString("16.0", DisplayStringType.DisplayString)]
		Freq16 = 0,
		[LongDisplayString("31.5 Hz")]
		[DisplayString("31.5", DisplayStringType.DisplayString)]
		Freq31_5 = 1,
		[LongDisplayString("63 Hz")]
		[DisplayString("63.0", DisplayStringType.DisplayString)]
		Freq63 = 2,
		[LongDisplayString("125 Hz")]
		[DisplayString("125", DisplayStringType.DisplayString)]
		Freq125 = 3,
		[LongDisplayString("250 Hz")]
		[DisplayString("250", DisplayStringType.DisplayString)]
		Freq250 = 4,
		[LongDisplayString("500 Hz")]
		[DisplayString("500", DisplayStringType.DisplayString)]
		Freq500 = 5,
		[LongDisplayString("1000 Hz")]
		[DisplayString("1000", DisplayStringType.DisplayString)]
		Freq1000 = 6,
		[LongDisplayString("2000 Hz")]
		[DisplayString("2000", DisplayStringType.DisplayString)]
		Freq2000 = 7,
		[LongDisplayString("4000 Hz")]
		[DisplayString("4000", DisplayStringType.DisplayString)]
		Freq4000 = 8,
		[LongDisplayString("8000 Hz")]
		[DisplayString("8000", DisplayStringType.DisplayString)]
		Freq8000 = 9,
		/// <summary>
		/// This is a loop bound and array length, not a band.
		/// </summary>
		Count = 10,
	}

	/**
	 * Room acoustics enabled results
	 */
	[Flags]
	public enum RaEnable : int
	{
		/// <summary>
		/// These are bits that may combine. For example, Ra | Nr = 9 enables the octave band and NR
		/// results.
		/// </summary>
		Ra = 1,
		Nc = 2,
		Rc = 4,
		Nr = 8,
	}

	/**
	 * Room acoustics measurement type
	 */
	public enum RaMeasType : int
	{
		Invalid = 0,
		L1 = 1,
		L2 = 2,
		B2 = 3,
		T2 = 4,
		Th = 5,
	}

	/**
	 * RC curve
	 */
	public enum RcCurve : int
	{
		/// <summary>
		/// Index n stands for curve RC-(25 + n). For example, Rc40 = 15 because 25 + 15 = 40. Count
		/// is the number of curves and is not itself a curve.
		/// </summary>
		[DisplayString("RC-25", DisplayStringType.DisplayString)] Rc25 = 0,
		[DisplayString("RC-26", DisplayStringType.DisplayString)] Rc26 = 1,
		[DisplayString("RC-27", DisplayStringType.DisplayString)] Rc27 = 2,
		[DisplayString("RC-28", DisplayStringType.DisplayString)] Rc28 = 3,
		[DisplayString("RC-29", DisplayStringType.DisplayString)] Rc29 = 4,
		[DisplayString("RC-30", DisplayStringType.DisplayString)] Rc30 = 5,
		[DisplayString("RC-31", DisplayStringType.DisplayString)] Rc31 = 6,
		[DisplayString("RC-32", DisplayStringType.DisplayString)] Rc32 = 7,
		[DisplayString("RC-33", DisplayStringType.DisplayString)] Rc33 = 8,
		[DisplayString("RC-34", DisplayStringType.DisplayString)] Rc34 = 9,
		[DisplayString("RC-35", DisplayStringType.DisplayString)] Rc35 = 10,
		[DisplayString("RC-36", DisplayStringType.DisplayString)] Rc36 = 11,
		[DisplayString("RC-37", DisplayStringType.DisplayString)] Rc37 = 12,
		[DisplayString("RC-38", DisplayStringType.DisplayString)] Rc38 = 13,
		[DisplayString("RC-39", DisplayStringType.DisplayString)] Rc39 = 14,
		[DisplayString("RC-40", DisplayStringType.DisplayString)] Rc40 = 15,
		[DisplayString("RC-41", DisplayStringType.DisplayString)] Rc41 = 16,
		[DisplayString("RC-42", DisplayStringType.DisplayString)] Rc42 = 17,
		[DisplayString("RC-43", DisplayStringType.DisplayString)] Rc43 = 18,
		[DisplayString("RC-44", DisplayStringType.DisplayString)] Rc44 = 19,
		[DisplayString("RC-45", DisplayStringType.DisplayString)] Rc45 = 20,
		[DisplayString("RC-46", DisplayStringType.DisplayString)] Rc46 = 21,
		[DisplayString("RC-47", DisplayStringType.DisplayString)] Rc47 = 22,
		[DisplayString("RC-48", DisplayStringType.DisplayString)] Rc48 = 23,
		[DisplayString("RC-49", DisplayStringType.DisplayString)] Rc49 = 24,
		[DisplayString("RC-50", DisplayStringType.DisplayString)] Rc50 = 25,
		Count = 26,
	}

	/**
	 * RC spectrum classification
	 */
	[Flags]
	public enum RcSpectrumClass : int
	{
		/// <summary>
		/// Neutral is 0, so HasFlag(Neutral) is always true. Test for neutral with equality to 0.
		/// The other classes are bits and can combine, for example Rumble | Hiss = 6.
		/// </summary>
		[ShortDisplayString("N")] Neutral = 0,
		[ShortDisplayString("RV")] Rattle = 1,
		[ShortDisplayString("R")] Rumble = 2,
		[ShortDisplayString("H")] Hiss = 4,
	}

	/**
	 * Property sets to refresh
	 */
	[Flags]
	public enum RefreshPropertySet : int
	{
		None = 0,
		Measurement = 1,
		System = 2,
		/// <summary>
		/// Both equals Measurement | System, which is 1 | 2 = 3.
		/// </summary>
		Both = 3,
	}

	/**
	 * Settings to refresh
	 */
	[Flags]
	public enum RefreshSettingsFlags : int
	{
		/// <summary>
		/// This enum has no combined member; Measurement | System gives 3.
		/// </summary>
		None = 0,
		Measurement = 1,
		System = 2,
		test = 4,
	}

	/**
	 * Security mode
	 */
	public enum Security : int
	{
		Off = 0,
		SslRequired = 1,
		OpenGuest = 2,
		AuthRequired = 3,
		/// <summary>
		/// 831C management (LD) security, unrestricted and restricted.
		/// </summary>
		LdEnabled = 4,
		LdEnabledRestricted = 5,
		/// <summary>
		/// Required authentication not yet verified by the one-time-password vault.
		/// </summary>
		TwoFactor = 6,
		/// <summary>
		/// Plain http with user login.
		/// </summary>
		Http = 7,
		/// <summary>
		/// Not yet known (a default connection parameter), as against Off.
		/// </summary>
		eUndefined = -1,
	}

	/**
	 * Security parameter
	 */
	public enum SecurityParameter : byte
	{
		InstallCert = 0,
		InstallPem = 1,
		// the install formats G4's certificate upload sends (one file, a zip set); no file states their values
		Certificate,
		Sensor,
	}

	/**
	 * Sensor status
	 */
	public enum SensorStatus : int
	{
		Disabled = 0,
		Enabled = 1,
	}

	/**
	 * Service toggle
	 */
	public enum ServiceToggle : int
	{
		Unchanged = 0,
		Enable = 1,
		Disable = 2,
	}

	/**
	 * Meter directory
	 */
	public enum SlmDirectory : int
	{
		Data = 0,
		Setup = 1,
	}

	/**
	 * Time history period
	 */
	public enum SpartanTimeHistoryPeriod : int
	{
		/// <summary>
		/// Off and 100 ms use negative sentinels because every positive value is the period in
		/// whole seconds. For example, 900 is 15 min and 3600 is 1 h. Code that turns the value
		/// into a duration must treat values of zero or below separately.
		/// </summary>
		[DisplayString("GIDS_off", DisplayStringType.DisplayString)]
		Period_Off = -10000,
		/// <summary>
		/// Value 0 here gives the alternate encoding for 100 ms. Visible is false for the listed
		/// legacy meter types, so those meters do not offer this period.
		/// </summary>
		[EnumAlternate("0.0", 0, true, new Legacy.MeterType[] { }, Value = 0, Visible = false, MeterTypes = new Legacy.MeterType[] { Legacy.MeterType.M721, Legacy.MeterType.M821, Legacy.MeterType.M730, Legacy.MeterType.MWD730, Legacy.MeterType.M730IS })]
		[DisplayString("", DisplayStringType.DisplayString, Name = "100 ms")]
		Period_100_MS = -1000,
		[EnumAlternate("0.0", 0, true, new Legacy.MeterType[] { }, Value = 0)]
		[DisplayString("", DisplayStringType.DisplayString, Name = "1 s")]
		Period_1_S = 1,
		[EnumAlternate("0.0", 0, true, new Legacy.MeterType[] { }, Visible = false)]
		[DisplayString("", DisplayStringType.DisplayString, Name = "2 s")]
		Period_2_S = 2,
		[EnumAlternate("0.0", 0, true, new Legacy.MeterType[] { }, Visible = false)]
		[DisplayString("", DisplayStringType.DisplayString, Name = "5 s")]
		Period_5_S = 5,
		[EnumAlternate("0.0", 0, true, new Legacy.MeterType[] { }, Visible = false)]
		[DisplayString("", DisplayStringType.DisplayString, Name = "10 s")]
		Period_10_S = 10,
		[EnumAlternate("0.0", 0, true, new Legacy.MeterType[] { }, Visible = false)]
		[DisplayString("", DisplayStringType.DisplayString, Name = "15 s")]
		Period_15_S = 15,
		[EnumAlternate("0.0", 0, true, new Legacy.MeterType[] { }, Visible = false)]
		[DisplayString("", DisplayStringType.DisplayString, Name = "30 s")]
		Period_30_S = 30,
		/// <summary>
		/// The second alternate applies from version 1.050 and gives 1 min the value 4 instead of
		/// 60.
		/// </summary>
		[EnumAlternate("0.0", 0, true, new Legacy.MeterType[] { }, Visible = false)]
		[EnumAlternate("0.0", 0, true, new Legacy.MeterType[] { }, Version = "1.050", Value = 4)]
		[DisplayString("", DisplayStringType.DisplayString, Name = "1 min")]
		Period_1_MIN = 60,
		[EnumAlternate("0.0", 0, true, new Legacy.MeterType[] { }, Visible = false)]
		[DisplayString("", DisplayStringType.DisplayString, Name = "2 min")]
		Period_2_MIN = 120,
		[EnumAlternate("0.0", 0, true, new Legacy.MeterType[] { }, Visible = false)]
		[DisplayString("", DisplayStringType.DisplayString, Name = "5 min")]
		Period_5_MIN = 300,
		[EnumAlternate("0.0", 0, true, new Legacy.MeterType[] { }, Visible = false)]
		[DisplayString("", DisplayStringType.DisplayString, Name = "10 min")]
		Period_10_MIN = 600,
		[EnumAlternate("0.0", 0, true, new Legacy.MeterType[] { }, Visible = false)]
		[DisplayString("", DisplayStringType.DisplayString, Name = "15 min")]
		Period_15_MIN = 900,
		[EnumAlternate("0.0", 0, true, new Legacy.MeterType[] { }, Visible = false)]
		[DisplayString("", DisplayStringType.DisplayString, Name = "30 min")]
		Period_30_MIN = 1800,
		[EnumAlternate("0.0", 0, true, new Legacy.MeterType[] { }, Visible = false)]
		[DisplayString("", DisplayStringType.DisplayString, Name = "1 h")]
		Period_1_HR = 3600,
	}

	/**
	 * Stability status
	 */
	public enum StabilityStatus : int
	{
		Unstable = 0,
		Stable = 1,
	}

	/**
	 * Status information level
	 */
	public enum StatusInfo : int
	{
		/// <summary>
		/// The legacy names are aliases, so Fast equals LegacyMin and Slow equals LegacyPage.
		/// ToString may return either name for 0 or 1.
		/// </summary>
		Fast = 0,
		LegacyMin = 0,
		Slow = 1,
		LegacyPage = 1,
		Full = 2,
		Conn = 3,
		DevicePanel = 4,
		All = 5,
		Battery = 6,
		Nmap = 7,
		/// <summary>
		/// Members the meter view models use; no file states their values, so they follow on.
		/// </summary>
		Status = 8,
		Clear = 9,
		Reconnect = 10,
		Stop = 11,
		StatusFlagsChanged = 12,
		UI = 13
	}

	/**
	 * Status information flags
	 */
	[Flags]
	public enum StatusInfoFlag : uint
	{
		/// <summary>
		/// These are bit flags, unlike the plain levels in StatusInfo.
		/// </summary>
		LegacyMin = 0x00000001,
		LegacyPage = 0x00000002,
		/// <summary>
		/// FullStatus is LegacyMin | LegacyPage, which is 1 | 2 = 3, not a bit of its own.
		/// HasFlag(FullStatus) is true only when both bits are set.
		/// </summary>
		FullStatus = 0x00000003,
		Conn = 0x00000004,
		DevicePanel = 0x00000008,
		/// <summary>
		/// All bits below the sign bit are set, which covers every current flag and any later ones
		/// up to 0x40000000.
		/// </summary>
		AllStatus = 0x7FFFFFFF,
	}

	/**
	 * Tab type
	 */
	public enum TabType : int
	{
		Unknown = 0,
		Setup = 1,
		CalHistory = 2,
		AudCal = 3,
		Meter = 4,
		Import = 5,
		Fft = 6,
		Xlsx = 7,
		Collection = 8,
		Project = 9,
		Help = 10,
		/// <summary>
		/// Tabs for a connection still being made to a new meter or project.
		/// </summary>
		NewMeterConnection = 11,
		NewProjectConnection = 12,
		SpartanFile = 13
	}
}
