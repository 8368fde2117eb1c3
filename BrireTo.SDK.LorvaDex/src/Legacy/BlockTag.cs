namespace BrireTo.SDK.LorvaDex.Legacy
{
	/// <summary>
	/// Meter block tags are 0x00 to 0x2E; software tags start at 10000 so the two never collide.
	/// </summary>
	public enum BlockTag
	{
		System = 0x00,          /* System structure */
		Prefer = 0x01,          /* Preference structure */

		Settings = 0x02,        /* Measurement settings */
		Cal = 0x03,             /* Calibration record */
		Overall = 0x04,         /* Overall data */
		Current = 0x05,         /* Currently running measurement */
		Dose = 0x06,            /* Dose settings */
		LnTable = 0x07,         /* LN Table */

		Session = 0x08,         /* Session log */
		Voice = 0x09,           /* Voice record */
		VoiceComp = 0x0a,       /* Voice compensation record */

		Audio = 0x0b,           /* Audio header and filename data */
		AudioComp = 0x0c,       /* Audio compensation data record */

		Excd = 0x0d,            /* Excd bin data */
		ExcdTH = 0x0e,          /* Excd Time History data */

		TimeHist = 0x0f,        /* Time History data */
		Interval = 0x10,        /* Interval data */
		ExcdRecord = 0x11,      /* Excd Record Data */

		OverallOverload = 0x12, /* Overall data overload data */
		OverallProfile = 0x13,  /* Overall data profile data */
		DailyNoise = 0x14,      /* Community Noise Monitor data */
		GPS = 0x15,             /* GPS data */
		SpectralLn = 0x16,      /* Spectral Percentile data */
		NoiseFloors = 0x17,     /* Never Saved  noise floors */
		Weather = 0x18,         /* Weather Record */
		MHSimple = 0x19,        /* Simplified Meas History Record */

		CalHist = 0x1a,         /* Calibration history */
		CalCheck = 0x1b,        /* Calibration check history */

		/// <summary>
		/// Marks a block as already exporting or in some other bad state.
		/// </summary>
		InternalOnly = 0x1c,    /* when set, already exporting or something else
                                bad */

		EnvPreampInfo = 0x1d,   /* environmental preamp information */
		EnvPreampData = 0x1e,   /* environmental preamp data */
		RaL1 = 0x1f,            /* Room Acoustics Session Log 1 */

		// RA/RT60
		// RT60, 102dB
		RaL2 = 0x20,            /* Room Acoustics Session Log 2 */
		RaB2 = 0x21,            /* Room Acoustics Band 2 */
		RaT2 = 0x22,            /* Room Acoustics Trigger 2 */
		RaRT60Record = 0x23,    /* RT60, 102dB Classical 5-term summary. */
								// RT60 ABTS 123
		RaAbtsLevel = 0x24,     /* RT60 ABTS 123, 50 dB windows */

		/// <summary>
		/// 37: FFT Overall Spectra Data
		/// </summary>
		FftOverallSpectraData = 0x25,

		/// <summary>
		/// 38: FFT Measurement History Data
		/// </summary>
		FftMHData = 0x26,

		/// <summary>
		/// 39: System Metrics
		/// </summary>
		SystemMetrics = 0x27,

		/// <summary>
		/// 40: EventTriggers
		/// </summary>
		EventTriggers = 0x28,

		/// <summary>
		/// 41: PTB Info
		/// </summary>
		PTBInfo = 0x29,

		/// <summary>
		/// 42: FFT overall Trigger Data
		/// </summary>
		FftOverallTriggerData = 0x2a,

		/// <summary>
		/// 43: Spectral Percentile - Metric Config
		/// </summary>
		LnConfig = 0x2b,

		/// <summary>
		/// 44: Rooms Oba
		/// </summary>
		RoomsOba = 0x2c,

		/// <summary>
		/// 45: Rooms Nc
		/// </summary>
		RoomsNc = 0x2d,

		/// <summary>
		/// 46: Rooms Rc
		/// </summary>
		RoomsRc = 0x2e,

		/// <summary>
		/// 46: Last Meter Block Tag
		/// </summary>
		LastMeterBlockTag = 0x2e,

		/// <summary>
		/// Marks the end of the meter block tags and is left out of MeterBlockTagCount.
		/// </summary>
		MaxTags = LastMeterBlockTag, /* Max value after Meter Block Tags, Not included in Count, since it is a special 0/1 case */

		/// <summary>
		/// 47 covers tags 0 to 46; keep it in step when tags are added.
		/// </summary>
		MeterBlockTagCount = 47, //...normal count

		/// <summary>
		/// 10000: Software-Only: Start of Meta Block Tags
		/// </summary>
		SoftwareBlockStart = 10000,

		/// <summary>
		/// 10042: General Info
		/// </summary>
		GeneralInfo = SoftwareBlockStart + 42,

		/// <summary>
		/// 10043: Edit Bands Info
		/// </summary>
		EditBands = SoftwareBlockStart + 43,

		/// <summary>
		/// 10044: Chart Info
		/// </summary>
		ChartInfo = SoftwareBlockStart + 44,

		/// <summary>
		/// 10045: Sound Recordings
		/// </summary>
		SoundRecords = SoftwareBlockStart + 45,

		/// <summary>
		/// 10046: Comments and Notes
		/// </summary>
		Comments = SoftwareBlockStart + 46,

		/// <summary>
		/// 10047: RT60 Decay
		/// </summary>
		Rt60Decay = SoftwareBlockStart + 47,

		/// <summary>
		/// 10048: Manifest
		/// </summary>
		Manifest = SoftwareBlockStart + 48,

		/// <summary>
		/// 10048: Manifest
		/// </summary>
		LastMetaBlockTag = Manifest,

		/// <summary>
		/// Counts 10042 to 10048; keep it in step with the software tags above.
		/// </summary>
		MetaBlockTagCount = 7, //...normal count

		/// <summary>
		/// Software Block Count
		/// </summary>
		Count = 54
	}
}
