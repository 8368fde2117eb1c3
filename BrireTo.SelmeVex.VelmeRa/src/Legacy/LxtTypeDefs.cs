namespace BrireTo.SelmeVex.VelmeRa.Legacy {
	using System;
	using System.Runtime.InteropServices;

	#region Error Constants
	/// <summary>
	/// Bit flags; several may be set at once, so test with a mask rather than equality.
	/// </summary>
	[System.Flags]
	public enum ErrorFlags : uint {
		None                    = 0x00000000,
		FlashReadFailure        = 0x00000001,
		FlashReadDismissed      = 0x00000002,
		FileSystemCorrupt       = 0x00000004,

		SerialNumberError   = 0x2000000,
		NoUserSDCard        = 0x40000000,
		NoSensorConnected   = 0x80000000,
		UpgradeStat3        = 0x04000000,
		UpgradeStat2        = 0x08000000,
		UpgradeStat1        = 0x10000000,
		/// <summary>
		/// UpgradeType lies just above the update code field and is not part of UpdateCode_Mask.
		/// </summary>
		UpgradeType			= 0x20000000,
		/// <summary>
		/// Update codes share bits 26 to 28 with UpgradeStat1..3, so mask with UpdateCode_Mask
		/// (0x1C000000) and compare the result. For example, flags 0x8C000000 masked give
		/// 0x0C000000, which is Downgrade, and NoSensorConnected is ignored.
		/// </summary>
		UpdateCode_Mask		= 0x1C000000,
		UpdateCode_UpgStarted	= 0x04000000,
		UpdateCode_UpgSuccess	= 0x08000000,
		UpdateCode_Downgrade	= 0x0C000000,
		UpdateCode_SameVersion	= 0x10000000,
		/// <summary>
		/// Error equals the whole mask, so it also matches a value with all three UpgradeStat bits
		/// set.
		/// </summary>
		UpdateCode_Error	= 0x1C000000,
	}
	#endregion

	#region Structs
	/// <summary>
	/// Explicit layout: each field needs its own FieldOffset, and adding one without it will not
	/// compile.
	/// </summary>
	[ Serializable, StructLayout( LayoutKind.Explicit ) ]
	public struct LoggedData_t {
		[ FieldOffset( 0 ), ] public float cal_level; // * cal Level (dB)
	}

	[ Serializable ]
	public struct Exceedance_t {
		public uint flag;
		public uint timestamp;
		public float duration;
		public float level;
		public float pkmax;
		public float max;
		public uint tmax;
		public uint ExTHcount;
		public uint	ExTHpretrigger;
		public uint	THrecord;
		public float triglevel;
		public uint	NumSR;
		public uint	CurrExTHlocation;
		public uint	ExTHposttrigger;
	}

	[ Serializable ] public struct EventCounter_t {
		public int count;
		public float elapsed_time;
		private float levelup;
		private float leveldn;
		private int flag;
		private int p_event;
	}

	[ Serializable ] public struct EventCounts_t {
		public int count;
		public float duration;
	}

	[ Serializable ]
	public struct EventLevelInfo_t {
		public float a_leq;
		public float a_lmax;
		public float a_lpeak;
		public float c_leq;
		public float c_lmax;
		public float c_lpeak;
		public float z_leq;
		public float z_lmax;
		public float z_lpeak;
	}

	/// <summary>
	/// Starts with the same fields, in the same order, as Exceedance_t. Keep that shared prefix in
	/// step if either struct changes.
	/// </summary>
	[ Serializable ]
	public struct EventRecord_t {
		public uint flag;
		public uint timestamp;
		public float duration;
		public float level;
		public float pkmax;
		public float max;
		public uint tmax;
		public uint ExTHcount;
		public uint	ExTHpretrigger;
		public uint	THrecord;
		public float triglevel;
		public uint	NumSR;
		public uint	CurrExTHlocation;
		public uint	ExTHposttrigger;
		public uint timestamp_usec;
		public uint tmax_usec;
		public EventTriggerInfo_t	trigger;
		public EventLevelInfo_t	levels;
		public EventWeatherInfo_t	weather;
	}

	[ Serializable ]
	public struct EventTimeHistRec_t {
		public float level;
		/// <summary>
		/// Fixed-length array of 36 floats when marshaled. Assigning an array of another length
		/// makes marshaling fail or truncate.
		/// </summary>
		[ MarshalAs( UnmanagedType.ByValArray, ArraySubType = UnmanagedType.R4, SizeConst = 36 ) ] public float[ ] oba;
	};

	[ Serializable ] public struct EventTHWind_t {
		public float max_speed;
		public float direction;
	}

	[ Serializable ] public struct EventTHRecord_t {
		public float level;
		[ MarshalAs( UnmanagedType.ByValArray, ArraySubType = UnmanagedType.R4, SizeConst = 36 ) ] public float[ ] oba;
		public EventTHWind_t wind;
	};

	[ Serializable ]
	public struct EventTriggerConfig_t {
		public uint tag;
		public bool enabled;
		public float triggerLevel;
	}

	[ Serializable ]
	public struct EventTriggerInfo_t {
		public int source_id;
		public float level;
	}

	[ Serializable ]
	public struct EventWeatherInfo_t {
		public float lmax_wind_speed;
		public float lmax_wind_dir;
		public float max_wind_speed;
		public float max_wind_dir;
	}

	[ Serializable ]
	public struct IsoGrades_t {
		public Rt60MeasurementGrade id;				// Measurement Grade
		
		public string str;

		public int srcMicPos;						// Unique Src/Mic Positions
		public int srcPos;							// Unique Src Positions
		public int micPos;							// Unique Mic Positions
		public int decays;							// Number of Decays
		
		public Frequency loOctave;				// Lowest Octave Band
		public Frequency hiOctave;				// Highest Octave Band
		public Frequency loThird;					// Lowest Third-Octave Subband
		public Frequency hiThird;					// Highest Third-Octave Subband
	}

	/// <summary>
	/// Fixed buffers make this struct unsafe, so code that uses it must be compiled with unsafe
	/// code allowed.
	/// </summary>
	[ Serializable ]
	public unsafe struct DailyNoise_t {
		/// <summary>
		/// One entry per hour, 0 to 23.
		/// </summary>
		public fixed float HNL[ 24 ];
		public float Time;
		public fixed float TimeHr[ 24 ];  //  bit 0/31 = Hr 00,    bit 23/31 = Hr  23
		public float Lden_Day;
		public float T_Lden_Day;
		public float Lden_Eve;
		public float T_Lden_Eve;
		public float Lden_Night;
		public float T_Lden_Night;
		public float Ldn_Day;
		public float T_Ldn_Day;		
		public float Ldn_Night;
		public float T_Ldn_Night;
	};	

	[ Serializable ]
	public struct PTPOut_t {
		/// <summary>
		/// The marshaled length follows MaxOutputs.OBAMax, so changing that constant changes the
		/// size of this struct.
		/// </summary>
		[ MarshalAs( UnmanagedType.ByValArray, ArraySubType = UnmanagedType.R4, SizeConst = MaxOutputs.OBAMax/*36*/ ) ] public float[ ] ptp;
		public bool bOverload;
	};

	/// <summary>
	/// The ByValTStr lengths count the terminating null, so a 12-char buffer holds at most 11
	/// characters. Reordering or resizing fields moves every later offset in the file header.
	/// </summary>
	public struct DataFileHeader_t {
		public int length;			// size of data file
		public int ver;					// data file version
		public uint IDtag;
		
		[ MarshalAs( UnmanagedType.ByValTStr, SizeConst = 12 ) ]
		public string/* char*/ serialnum;
		
		public uint began;
		public uint ended;
		public float runtime;

		[ MarshalAs( UnmanagedType.ByValTStr, SizeConst = 13 ) ]
		public string/* char*/ name;		// project name

		[ MarshalAs( UnmanagedType.ByValTStr, SizeConst = 31 ) ]
		public string title;
		[ MarshalAs( UnmanagedType.ByValTStr, SizeConst = 11 ) ]
		public string model;
		[ MarshalAs( UnmanagedType.ByValTStr, SizeConst = 11 ) ]
		public string version;
		
		/// <summary>
		/// Padding to keep the following uint aligned; it carries no data.
		/// </summary>
		[ MarshalAs( UnmanagedType.ByValTStr, SizeConst = 2 ) ]
		public string pad;
		public uint options;

		public uint numlogs;
		public uint firstlog;
		public uint lastlog;

		public uint numvoice;
		public uint firstvoice;
		public uint lastvoice;

		public uint nummsmt;
		public uint firstmsmt;
		public uint lastmsmt;

		public uint numexcd;
		public uint firstexcd;
		public uint lastexcd;

		public uint numtimehist;
		public uint firsttimehist;
		public uint lasttimehist;

		public uint numaudio;
		public uint firstaudio;
		public uint lastaudio;

		[ MarshalAs( UnmanagedType.ByValTStr, SizeConst = 16 ) ]
		public string longname;
	};

	[ Serializable ]
	public struct CalData_t {
		/// <summary>
		/// 11 entries, matching the 11 entries of calibrationScale, with one date per scale.
		/// </summary>
		[ MarshalAs( UnmanagedType.ByValArray, SizeConst = 11, ArraySubType = UnmanagedType.U4 ) ]
		public uint[ ] calibrationDate;			// calibration date

		[ MarshalAs( UnmanagedType.ByValArray, SizeConst = 11, ArraySubType = UnmanagedType.R4 ) ]
		public float[ ] calibrationScale;       // calibration scale (pcnt of full scale)
	}

	[ Serializable ]
	public struct CalHistory_t {
		/// <summary>
		/// Five calibration types. Inner arrays must also be allocated at their full SizeConst
		/// before marshaling.
		/// </summary>
		[ MarshalAs( UnmanagedType.ByValArray, SizeConst = 5 ) ]
		public CalData_t[ ] types;
	}

	[ Serializable ]
	public struct CalHistoryTypes_t {
		/// <summary>
		/// Element type CalData2_t is defined elsewhere; 11 entries per type, as in CalData_t.
		/// </summary>
		[ MarshalAs( UnmanagedType.ByValArray, SizeConst = 11 ) ]
		public CalData2_t[ ] data;
	}
	
	[ Serializable ]
	public struct CalHistory2_t {
		[ MarshalAs( UnmanagedType.ByValArray, SizeConst = 5 ) ]
		public CalHistoryTypes_t[ ] type;
	}
	#endregion

	#region Diagnostics
	/// <summary>
	/// Cal reuses function code 169 (CommandFunction.GetCalibrationLevel) as a channel number.
	/// </summary>
	public enum CommandChannel : int
	{
		Default = 0,
		Level = 1,
		Peak = 2,
		Max = 3,
		Min = 4,
		Leq = 5,
		Cal = 169,              // GetCalibrationLevel
	}

	/// <summary>
	/// Byte-sized group codes. Numbers are sent to the device, so they must not be renumbered.
	/// </summary>
	public enum CommandGroup : byte
	{
		System = 0,
		SlmCurrent = 1,
		SlmHistory = 2,
		SlmOverall = 3,
		StatHistory = 4,        // statistics per interval
		StatOverall = 5,
		Oba11 = 6,
		Oba13 = 7,
		Dose1 = 8,                    // shares history with Cur1
		Dose2 = 9,                    // shares history with Cur2
		Event1 = 10,         //event by percent-over criteria
		Event2 = 11,         //event by SPL criteria
		Event3 = 12,         //event by SPL criteria
		Event4 = 13,         //event by SPL criteria
		Event5 = 14,		 //event by SPE criteria
		Marker1 = 15,
		Marker2 = 16,
		Marker3 = 17,
		Marker4 = 18,
		Marker5 = 19,
		Marker6 = 20,
		Marker7 = 21,
		Marker8 = 22,
		Marker9 = 23,
		Marker10 = 24,
		Stream = 25,
		InType = 26,       // Rt60 Impulsive Type History
	}

	/// <summary>
	/// Numbers are wire codes; keep them fixed. Gaps are codes not used here.
	/// </summary>
	public enum CommandFunction : byte
	{
		Nop = 0,
		Command = 1,
		SetControls = 31,
		GetData = 128,
		GetChannelsInGroup = 129,
		GetStatusFlags = 130,
		GetSemaphore = 131,
		GetFirmwareVersion = 135,
		GetMemoryUsage = 156,   /* all pre 3.82 devices */
		DownloadDataFile = 158,
		GetControls = 159,
		DownloadInitiate = 160,
		DownloadDataBlock = 161,
		DownloadBlockNumber = 162,
		DownloadSettingsFile = 163,
		GetSettingsFileCount = 164,
		RestoreDefaultsMode = 165,
		RestoreDefaults = 166,
		BuildDataList = 167,
		GetPreampType = 168,
		GetCalibrationLevel = 169,
		ActivateFilelistBuild = 170,
		GetFilelistBuildStatus = 171,
		GetAvailableFilelist = 172,
		SetDownloadBlockNumber = 176,
		GetDownloadFileAttributes = 177,
		DownloadDataViaZmodem = 178,
		GetSystemId      = 179,
		GetGroupChannelId = 189,
		GetControlTeds    = 191,
		EdgeModemDebug    = 199,
	}

	/// <summary>
	/// The high word groups tags: 2 for properties, 3 for connection operations, 4 for progress.
	/// </summary>
	public enum CommandTag
	{
		Unknown             =   0,
		Firmware            =   0x20000,
		Model               =   0x20001,
		SerialNumber        =   0x20002,
		Revision            =   0x20003,
		RunRecords          =   0x20004,
		FreeMemory          =   0x20005,
		BatteryInfo         =   0x20006,
		Status              =   0x20007,
		GetOptions          =   0x20008,
		SetOptions          =   0x20009,
		StatusFormat        =   0x2000A,
		PreampType          =   0x2000B,
		CalCheckStatus      =   0x2000C,
		GetOptionMask	    =   0x2000D,
		SetOptionMask	    =   0x2000E,
		Silicon             =   0x2000F,
		NumSettings         =   0x20010,
		ConnectWaitAvailable = 0x20011,
		InstrumentIndex     =   0x20012,
		ModemConnected      =   0x20013,
		LastBytesRead       =   0x20014,
		StatusEx            =   0x20015,
		SysConstants        =   0x20016,
		FirmwareString      =   0x20A01,
		SbcConnected        =   0x20A02,
		SbcFirmware         =   0x20A03,
		IsInBootMode        =   0x20A04,
		PreampMetrics       =   0x20A05,
		UseCache            =   0x20A06,
		Connect             =   0x30001,
		Disconnect          =   0x30002,
		LoadSector          =   0x30003,
		ConnectBootloader   =   0x30004,
		SetInterfaceInUse   =   0x30005,
		ConnectWait         =   0x30006,
		SetProgress         =   0x40001,
		UnsetProgress       =   0x40002,
	}

	public enum CommandType
	{
		Unknown                 = 0,
		Operation               = 1,
		OperationWithData       = 2,
		SetProperty             = 3,
		GetProperty             = 4,
		GetData                 = 5,
		GetBinaryData           = 6,
		GetDataZmodem           = 7,
		GetFileNames            = 8,
		BeginTransaction        = 9,
		EndTransaction          = 10,
		GetSystemInfo           = 11,
	}

	public enum ConnectMode
	{
		None = 0,
		USB     ,       // normal direct USB connection
		RS232   ,
		Modem   ,
		TCPIP   ,
		TAPI    ,
		IPSBC   ,       // modem through SBC over IP
		Direct  ,       // SBC Daemon - direct NAML-3/EM-200 connection
		IPC     ,       // Interprocess communication socket
	}

	public enum ConnectionType {
		Offline = 0,
		Direct  = 1,
		USB     = 2,
		UDP     = 3,    // not implemented
		TCPIP   = 4,
		Serial  = 5,
		Analog	= 6,    // unsupported
		BLE     = 7,    // not implemented (future)
		DFU     = 8,    // not implemented
	}

	/// <summary>
	/// Values are device control codes. Hex and decimal entries share one ushort space and must
	/// stay unique.
	/// </summary>
	public enum ControlCode : ushort {
		CmdReset                = 1,  // Reset System
		CmdPassword		= 35,
		CmdGetSbcTime		= 36,
		CmdRun			= 256,
		CmdStop			= 257,
		CmdDataLatch		= 262,
		CmdStore		= 263,
		CmdSettingStore		= 264,
		CmdDeleteSetting	= 265,
		CmdSettingFilename	= 266,
		CmdEaOn			= 267,
		CmdEaOff		= 268,
		CmdCalCheckInit		= 269,
		CmdCalCheckEnd		= 270,
		CmdCalCheckStore	= 271,
		CmdWake				= 0x203,        // wake up from sleep
		CmdSleep			= 0x204,        // put device to sleep
		CmdUploadRom		= 0x205,
		CmdDeleteRom		= 0x206,
		CmdUpgradeRom		= 0x207,
		CmdReboot831IntEt	= 0x208,	// reboot 831 into EnableTestmode mode
		CmdUploadSbcDaemon  = 0x209,
		CmdDeleteSbcDaemon  = 0x20A,
		CmdUpgradeSbcDaemon = 0x20B,
		CmdTestmodeDisable	= 0x807E,	// ALL instruments only
		CmdTestmodeEnable	= 0x807F,	// ALL instruments only
		CmdFlashToRam		= 0x80A0,
		CmdRamToFlash		= 0x81A1,
		CmdInvalidateRam	= 0x82A2,
		CmdReboot			= 0x83A3,
		CmdRamToFlashStatus	= 0x81A2,
		CmdFormat			= 0x9110,
		CmdDelete			= 0x9112,
		CmdRename			= 0x9113,
		CmdLatchSettings	= 0x9114,
		CmdFormatBySbc		= 0x9116,
		CmdFlagSettingsChanged = 0x9117,            // modem sets remote state of gSbcState.SettingsChanged = 1;
		CmdRestoreDefaultsMode = 0x9118,            // 0/1   get/set restore defaults on pwr up mode
		CmdRestoreDefaults = 0x9119,        // 1 = restore defaults on next power down
		CmdKey			= 0xAA00,	// change int key
	}

	#region SysLimits
	[ Serializable ]
	public struct DataLimits_t {
		public uint startPoint;  // * start of valid data 
		public uint twentydBPoint;  // * 20db point 
		public uint thirtydBPoint;  // * 30db point 
		public uint stopPoint; // * end of valid data 
	}

	[Serializable]
	public struct DataLimitsEdt_t {
		public uint peakPoint;
		public uint tendBPoint;
	}
	#endregion
	#endregion

	#region Enums
	public enum CalibrationType : int {
		Unknown = 0,
		Normal = 1,
		CalCheck = 2,
	}

	public enum CertInterval : int
	{
		CI1Year = 0,
		CI2Year,
		CI3Year,
		CI4Year,
		Never,
	}

	public enum CertReminder : int
	{
		CR15Days = 0,
		CR30Days,
		CR45Days,
		CR60Days,
		Never,
	}

	public enum CloudStorage : int
	{
		SFTP = 0,
		Dropbox = 1,
		GoogleDrive = 2
	}

	public enum DateFormat : int {
		DDMMYYYY = 0,
		YYYYMMDD = 1,
	}

	public enum DailyStore : int
	{
		Never = 0,
		OnePerDay,
		TwoPerDay,
		FourPerDay,
		SixPerDay,
		EightPerDay,
		TwelvePerDay,
		TwentyFourPerDay,
	}

	public enum DecimalFormat : int {
		Decimal = 0,
		Comma = 1,
	}

	/// <summary>
	/// DetectorId and DetectorNdx order the same detectors differently, so never cast one into the
	/// other directly.
	/// </summary>
	public enum DetectorId : byte
	{
		Fast = 1,
		Slow = 2,
		Impulse = 3,
	}

	public enum DetectorNdx : byte
	{
		Impulse = 0,
		Fast = 1,
		Slow = 2,
	}

	/// <summary>
	/// Alias names share values, so ToString on a value may return either name.
	/// </summary>
	public enum DeviceType : int
	{
		SoundLevelMeter = 0,
		Slm = 0,
		HumanVibrationMeter = 1,
		Hvm = 1,
		Dosimeter = 2,
		Spartan = 2,
	}

	/// <summary>
	/// Zero-based here, while CommandGroup uses Dose1 = 8 and Dose2 = 9.
	/// </summary>
	public enum Dose : int {
		Dose1 = 0,
		Dose2 = 1,
	}

	public enum DoseExchangeRate : int
	{
		Ex3dB = 0,
		Ex4dB = 1,
		Ex5dB = 2,
		Ex6dB = 3,
	}

	public enum EventTimeHistoryPeriod : int {
		P20ms = 0,
		P50ms = 1,
		P100ms = 2,
		P200ms = 3,
		P500ms = 4,
		P1s = 5,
		P2s = 6,
		P5s = 7,
		P10s = 8,
	}

	public enum ExportFileType {
		slmdl = 0,	// .slm.do
		ldbin = 1,	// .LDbin
		xlsx  = 2,	// .xlsx
		hvm2  = 3,	// .hvm2.txt
		hvm1  = 4,	// .hvm1.txt
		ld7   = 5,	// .ld7
		
	}

	/// <summary>
	/// Each name maps a criterion to its index; the comments give the reference level and exchange
	/// rate.
	/// </summary>
	public enum ExposureRef : int {
		R2_8 = 0,       // OSHA = 90 dBA,  3dB
		R2_5       ,    // DOD  = 85 dBA,  3dB
		R4_0       ,    // HSE  = 90 dBA,  3dB
		R5_0       ,    // ISO  = 90 dBA,  5dB
	}

	public struct FileInfoHeader_t {
		[ MarshalAs( UnmanagedType.ByValTStr, SizeConst = 13 ) ]
		public string/* char*/ name;		// project name
		
		public int tag;					// file tag
		public int ver;					// file version
		public int size;				// file size
		public int crc;					// file crc
	}

	public struct Filename_t {
		[ MarshalAs( UnmanagedType.ByValTStr, SizeConst = 9 ) ]
		public string name;		// project name
		public short ext;			// extension word    #define auto 		(short) 0x2A2A
	};

	[ Serializable ]
	public struct FilterFreqInfo_t {
		public Frequency id;
		public string str;
		public float filterFreq;
		public float filterBand;
	}

	[ Serializable ]
	public struct FirwareVersion_t {
		public int major;
		public int minor;
		public int build;
		[ MarshalAs( UnmanagedType.ByValTStr, SizeConst = 12)]
		public string date;					// YYYY-MM-DD
		[ MarshalAs( UnmanagedType.ByValTStr, SizeConst = 9) ]
		public string time;					// HH:MM:SS
		[ MarshalAs( UnmanagedType.ByValTStr, SizeConst = 13) ]
		public string ver;					// 0.0.0.0.0
	}

	/// <summary>
	/// FreqOffset equals Freq_6_3 and Max equals Freq_Invalid. Band index = value - FreqOffset, so
	/// Freq_1000 (24) is band 22. The bands 6.3 Hz to 20 kHz, values 2 to 37, give 36 bands,
	/// matching OBAOutputMax.
	/// </summary>
	public enum Frequency : int {
		Freq_Z = 0,
		Freq_Mid = 1,
		Freq_6_3 = 2,
		FreqOffset = 2,
		Freq_8 = 3,
		Freq_10 = 4,
		Freq_12_5 = 5,
		Freq_16 = 6,
		Freq_20 = 7,
		Freq_25 = 8,
		Freq_31_5 = 9,
		Freq_40 = 10,
		Freq_50 = 11,
		Freq_63 = 12,
		Freq_80 = 13,
		Freq_100 = 14,
		Freq_125 = 15,
		Freq_160 = 16,
		Freq_200 = 17,
		Freq_250 = 18,
		Freq_315 = 19,
		Freq_400 = 20,
		Freq_500 = 21,
		Freq_630 = 22,
		Freq_800 = 23,
		Freq_1000 = 24,
		Freq_1250 = 25,
		Freq_1600 = 26,
		Freq_2000 = 27,
		Freq_2500 = 28,
		Freq_3150 = 29,
		Freq_4000 = 30,
		Freq_5000 = 31,
		Freq_6300 = 32,
		Freq_8000 = 33,
		Freq_10000 = 34,
		Freq_12500 = 35,
		Freq_16000 = 36,
		Freq_20000 = 37,
		Freq_Invalid = 38,
		Max = 38,
	}

	/// <summary>
	/// Limits given as Frequency values: 11 is Freq_50 and 34 is Freq_10000.
	/// </summary>
	public enum FrequencyLimit : int {
		Lo = 11,
		Hi = 34,
	}

	public enum FullOctaveSpectralIndex : int {
		F8 = 0,
		F16 = 1,
		F31_5 = 2,
		F63 = 3,
		F125 = 4,
		F250 = 5,
		F500 = 6,
		F1000 = 7,
		F2000 = 8,
		F4000 = 9,
		F8000 = 10,
		F16000 = 11,
	}

	public enum Gain : int {
		None = 0,
		TwentydB = 1,
	}

	[ Serializable ]
	public struct Detector_t {
		public Level_t peak;
		public Level_t impulse;
		public Level_t fast;
		public Level_t slow;
		public Level_t linear;
	}

	[ Serializable ]
	public struct DetectorTs_t {
		public LevelTs_t peak;
		public LevelTs_t impulse;
		public LevelTs_t fast;
		public LevelTs_t slow;
		public LevelTs_t linear;
	}

	[ Serializable ]
	public struct DoseCriteria_t {
		public string doseName;
		public bool threshEnable;
		public byte exchRate;						// DoseExchangeRate 3,4,5,6
		public float threshold;
		public float critLevel;
		public float critDuration;
	}

	[ Serializable ]
	public struct EnvPreampData_t
	{
		public float RHMax;
		public float TempMax;
		public float DewMax;
		public float RHMin;
		public float TempMin;
		public float DewMin;
	}

	[ Serializable ]
	public struct EnvPreampInfoEx_t
	{
		public float RH;
		public float Temp;
		public float Dew;
		public uint modelnum;
		public uint serialnum;
		public uint flags;
		public uint version;	/* new values added for version 4.26 */
	}

	[ Serializable ]
	public struct EnvPreampInfo_t
	{
		public float   RH;
		public float   Temp;           // Preamp Temperature
		// Old RH preamp is giving an incorrrect reading using the formula Dew = Temp - ((100.0P - rh)/5.0P);
		// Therefore the filed "Dew" and "flag". The "flag" is used to determine whether the Dew returns from the Preamp is accurate or not
		public float   Dew;		  // Dew Point
		public uint  modelnum;
		public uint  serialnum;
		public uint  flags;					// defined in ..\libdll version 10.17
	};

	public struct GenericLookupFloat_t
	{
		public int id;

		public string str;

		public float val;
	}

	public struct GenericLookup_t
	{
		public int id;

		public string str;

		public int val;
	}

	public enum GpsMode : int {
		Off = 0,    // no gps, no lat/long, do not attempt to get a lock
		On = 1,     // gps enabled, do not capture lat/long, attempt to get lock if enabled 
		Auto = 2,   // gps enabled, capture lat/long on run,  attempt to get lock on run if enabled 
	}

	[ Serializable ]
	public struct Gps_t {
		public degmin latitude;
		public degmin longitude;
		public float altitude;
		public uint time;
		public uint date;
		public ushort flags;
	}

	/// <summary>
	/// Column indices into an H2 record. Each OBA block takes 78 columns, so secondOba = firstOba +
	/// 78 = 102.
	/// </summary>
	public static class H2Index
	{
		private const int LENGTH_OF_FIRST_OBA = 78;
		public const int timeStamp = 0;
		public const int rmsX = 1;     // css m/s2 x2/t
		public const int rmsY = 2;     // css m/s2 x2/t
		public const int rmsZ = 3;     // css m/s2 x2/t
		public const int rmsSum = 4;     // css m/s2 x2/t
		public const int peakX = 5;     // css m/s2 f peak
		public const int peakY = 6;     // css m/s2 f peak
		public const int peakZ = 7;     // css m/s2 f peak
		public const int peakSum = 8;     // css m/s2 f peak
		public const int vdvX = 9;     // css m/s^1.75 t
		public const int vdvY = 10;     // css m/s^1.75 t
		public const int vdvZ = 11;     // css m/s^1.75 t
		public const int minX = 12;     // css m/s2 x2/t
		public const int minY = 13;     // css m/s2 x2/t
		public const int minZ = 14;     // css m/s2 x2/t
		public const int minSum = 15;     // css m/s2 x2/t
		public const int maxX = 16;     // css m/s2 f max
		public const int maxY = 17;     // css m/s2 f max
		public const int maxZ = 18;     // css m/s2 f max
		public const int maxSum = 19;     // css m/s2 f max
		public const int rawX = 20;     // css counts raw
		public const int rawY = 21;     // css counts raw
		public const int rawZ = 22;     // css counts raw
		public const int rawSum = 23;     // css counts raw
		public const int firstOba = 24;     // css oba[36]
		public const int secondOba = 102;     // psd[36]
		public static object Layout;
	}

	public enum HeaterState : int {
		Off = 0,
		Enabled = 1,
		Timed = 2,
	}

	public enum HvmType : int {
		HVM100 = 0,
		HVM200 = 1,
	}

	public enum HvmUnits : int {
		M_PerSecSq = 0,     // m/s^2
		Cm_PerSecSq,        // cm/s^2
		Ft_PerSecSq,        // ft/s^2
		Inch_PerSecSq,      // in/s^2
		g,                  // g
		dB,                 // dB
	}

	/// <summary>
	/// Each value is the record's ASCII text packed big-endian, for example 0x4C583031 is "LX01".
	/// </summary>
	public enum IDTag {
		MLX01 = 0x4C583031,       // MLX01
		MLX02 = 0x4C583032,       // MLX02
		MLXSE = 0x4C585345,       // MLXSE
		M831A = 0x38333141,       // M831A
		M831C = 0x38333143,       // M831C
	}

	/// <summary>
	/// Several names share values, so the meaning depends on device type: 0 is Slm or Vibration, 1
	/// is RT60 or HandArm.
	/// </summary>
	public enum InstrumentMode :int
	{
		Slm = 0,
		Vibration = 0,
		RT60 = 1,
		HandArm = 1,
		Fft = 2,
		WholeBody = 2,
		AudCal = 3,
		Hvm = 100,
		Dosi = 200,
		Unknown = 10000,
	}

	public enum IntMethod : int {
		None = 0,
		Single = 1,
		Double = 2,
	}

	public enum IntegrationMethod : int {
		Linear = 0,
		Exponential = 1,
	}

	/// <summary>
	/// The mode names in the comments repeat across values, so they do not identify an interval.
	/// </summary>
	public enum IntervalTimeEnum : int
	{
		Slow = 0,         //slow
		A1Sec = 1,        //eightslow
		A2Sec = 2,        //fourslow
		A5Sec = 3,        //quadslow
		A10Sec = 4,       //halfslow
		A20Sec = 5,       //slow
		A30Sec = 6,       //dblslow
		A60Sec = 7,       //quadslow
		A2Min = 8,        //eightslow
		A5Min = 9,        //fourslow
		A10Min = 10,      //quadslow
		A20Min = 11,      //halfslow
		A30Min = 12,      //slow
		A60Min = 13,      //dblslow
	}

	public struct IoFileInfo_t {
		[ MarshalAs( UnmanagedType.ByValTStr, SizeConst = 16 ) ]
		public string/* char*/ name;		// project name
		
		public int size;					// file size in bytes
		public ulong start_time;			// file date/time in naml-3 format
		public uint index;
	};

	public enum LDAxis : int
	{
		X = 0,          // Spartan: Only Axis-X is available
		Y,
		Z,
		Sum,            // Spartan: Not Available
	}

	public enum Language : int
	{
		English,
		French,
		German,
		Italian,
		Portuguese,
		Spanish,
		Swedish,
		Norwegian,
		PortugueseBr,
	}

	[ Serializable ]
	public struct LevelTs_t {
		public float level;
		public float dose;
		public float max;
		public float min;
		public uint tmax;
		public uint tmin;
	}

	[Serializable]
	public struct Level_t
	{
		public float level;
		public float dose;
		public float max;
		public float min;
	}

	public enum LockMode : int {
		Unlocked = 0,							// No lock, start/stop and reset are not affected
		LockedWManualStop = 1,							// Reset closes file, 1=stop is allowed; sleep-wake does not change file
		LockedWAutoStore = 2,							// Reset closes file; sleep-wake opens new file;
		FullyLocked = 3,							// Reset breaks lock; sleep-wake opens new file
	}

	public enum LogicIn : int
	{
		None = 0,
		RunStop,
		Event,
		Alarm,
	}

	public enum LogicOut : int
	{
		Off = 0,
		RunState,
		Event,
	}

	public struct LDBinFileHeader {
		public int ld;
		public int bin;
		public int version;
		public int count;
		public int size;
	}

	public enum LDBinHeader : int {
		/// <summary>
		/// ASCII packed into ints: 0x4C44 is "LD" and 0x42494E is "BIN".
		/// </summary>
		Ld = 0x4C44,	// "LD"
		Bin = 0x42494E,	// raw device memory data "BIN"
		Ver = 1			// version of hearder file
	}

	/// <summary>
	/// Device status bits; every bit in the 32-bit word is assigned.
	/// </summary>
	[Flags]
	public enum LxtFlags : uint
	{
        None 					= 0x00000000,
        SlmOpen                 = 0x00000001,
        SlmRun                  = 0x00000002,
        SlmValid                = 0x00000004,
        SlmOverNow              = 0x00000008,
        SlmOverAll              = 0x00000010,
        SlmOverBlink            = 0x00000020,
        SlmObaOverNow           = 0x00000040,
        SlmObaOverAll           = 0x00000080,
        SlmObaOverBlink         = 0x00000100,
        SlmHigh                 = 0x00000200,
        SlmReset                = 0x00000400,
        SlmPaused               = 0x00000800,
        SlmRecord               = 0x00001000,
        SlmPlay                 = 0x00002000,
        SlmSleep                = 0x00004000,
        SlmTimerEnd             = 0x00008000,
        SlmStored               = 0x00010000,
        SlmStarted              = 0x00020000,
        SlmRevC                 = 0x00040000,
        SlmAppReady             = 0x00080000,
        SlmBackErase            = 0x00100000,
        SoundRecording          = 0x00200000,
        SlmLowRangeOvld         = 0x00400000,
        SlmRevD					= 0x00800000,
        SlmFftEnable            = 0x01000000,
        SlmObaUnderLow          = 0x02000000,
        SlmUnderLow             = 0x04000000,
        SlmPreampLowRange       = 0x08000000,
        SlmPreampType1          = 0x10000000,
        SlmPreamp               = 0x20000000,
        SlmThirdEnable          = 0x40000000,
        SlmOctaveEnable         = 0x80000000,
	};
	#endregion
}
