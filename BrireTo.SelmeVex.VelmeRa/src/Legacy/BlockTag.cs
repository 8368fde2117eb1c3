namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
       /// <summary>
    /// Describes the older blocks in a legacy meter file
    /// </summary>
    public enum BlockTag
    {
        /// <summary>
        /// Tags 0 to 41 name blocks in legacy meter files. Keep every number as it is.
        /// </summary>
        System = 0,		// system info
        Prefer = 1,		// preference info
        Settings = 2,		// user settings info
        Cal = 3,		// calibration history
        Overall = 4,		// overall levels histories
        Current = 5,		// current parameters
        Dose = 6,		// noise dose histories
        LnTable = 7,		// Ln statistics
        Session = 8,		// Session file information
        Voice = 9,		// voice bloxk
        VoiceComp = 10,		// voice block in compatiable with Nt
        Audio = 11,		// audio block
        AudioComp = 12,		// audio block in compatiable with Nt
        Excd = 13,		// exceed block
        ExcdTH = 14,		// exceed block plus time history segment
        TimeHist = 15,		// spot time histories
        Interval = 16,		// interval sample
        ExcdRecord = 17,		// exceed record
        OverallOverload = 18,     // overall block with overload counting
        OverallProfile = 19,      // overall block with narrow profile
        DailyNoise = 20,          // DailyNoise section
        GPS = 21,		// GPS track log
        SpectralLn = 22,    // level dependent spectral statistics
        NoiseFloors = 23,	// noise floors log
        Weather = 24,		// Instrument and preamp sensor information
        MHSimple = 25,              // Measurement history report info
        CalHist = 26,				// Calibration Extended History
        CalCheck = 27,              // Calibration Check History
        InternalOnly = 28,          // for internal use such as data viz
        EnvPreampInfo = 29,			// Information about the environmant preamp(s) used
        EnvPreampData = 30,			// Data recorded by environmant preamp(s) used
        RaL1 = 31,                  // Reverb Level 1 Block
        RaL2 = 32,                  // Reverb Level 2 Block
        RaB2 = 33,                  // Reverb Band 2 Block
        RaT2 = 34,                  // Reverb Time Band 2 Block
        RaRT60Record = 35,          // Reverb RT60 Data record
        RaAbtsLevel = 36,           // Reverb Absorption Frequency Trigger Level
        FftOverallData = 37,       // Fft Summary Information
        FftMHData = 38,            // FFT Measurement History Data
        SystemMetrics = 39,         // System metrics: CPU usage, memory usage, memory recovered, etc.
        EventTriggers = 40,			// Event Trigger log
        PTBInfo = 41,               // PTB Compliance record
        /// <summary>
        /// LastMeterBlockTag and MaxTags both equal PTBInfo (41), so ToString on 41 may return any
        /// of the three. MaxTags is the highest tag, not a count.
        /// </summary>
        LastMeterBlockTag = 41,
        MaxTags = 41,

        // The these items are not blocks are here for
        // serialization purposes.  There are really items.
        GeneralInfo = 42,			// general information about measurement
        /// <summary>
        /// Values from 42 up are serialization items, not meter blocks, and follow MaxTags.
        /// </summary>
        EditBands = 43,	        // detail of an edit band removal
        ChartInfo = 44,			// detail of a chart plot
        SoundRecords = 45,			// detail of a sound record section
        Manifest = 46,
        /// <summary>
        /// One past Manifest, so this sizes an array indexed by every tag from 0 to 46.
        /// </summary>
        Count = 47
    }
}
