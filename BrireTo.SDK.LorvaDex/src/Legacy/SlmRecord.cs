/*
 * Holds one loaded sound-level measurement record and derives reporting values from it. The
 * constructor allocates every array and list at fixed sizes, and Serialize(MfcArchive) then fills
 * them in place from a versioned archive in one fixed field order. Most getters compute from the
 * loaded fields: day-night levels from DailyNoise energy sums, Ln statistics from the LnInfo
 * histogram, dose from Dose and TWA, and calibration lookups from the session log or CalData. RT60
 * and FFT values are forwarded to the objects loaded into P1 and FftOverall. Many results depend
 * on PurOptions bits and return SlmConstants.InvalidVal when no value can be formed.
 */
using System;
using System.Collections.Generic;

using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Archive;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.MetaData;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    [Serializable]
    public partial class SlmRecord : LDRecordBase<MetaDataRecord>, IArchive
    {
        /// <summary>
        /// Fixed scale applied to the accumulated energy before it is divided by time in the Ldn
        /// and Lden methods. With 0.1, a stored sum of 500 over 50 s gives 1.0 before conversion to
        /// dB. It is readonly, so it never changes after construction.
        /// </summary>
        private readonly float InvertSampleRate = 0.1f;

        /// <summary>
        /// Setting-name-to-evaluator tables per instrument mode, shared by all records, as HvmRecord's
        /// and SpartanRecord's; the options dialog lists their keys. They start empty.
        /// </summary>
        public static Dictionary<InstrumentMode, Dictionary<string, Func<ILDRecord, float>>> MetricLookup { get; } =
            new()
            {
                [InstrumentMode.Slm] = new(),
                [InstrumentMode.Fft] = new(),
                [InstrumentMode.RT60] = new()
            };

        /// <summary>
        /// Returns the setting names registered for one mode. Dictionary indexing throws
        /// KeyNotFoundException for any mode other than the three seeded in MetricLookup. For a
        /// seeded mode it yields nothing until evaluators are added.
        /// </summary>
        public static IEnumerable<string> GetMetrics(InstrumentMode code) => MetricLookup[code].Keys;

        /// <summary>
        /// _intervals and _events start as empty lists, and Serialize only ever appends to them.
        /// Loading into a record that already holds entries therefore adds to those entries instead
        /// of replacing them.
        /// </summary>
        private IList<IntervalInfo> _intervals;
        private IList<EventInfo> _events;
        private MeasControls_t _measProps;
        private UserPreferences_t _userProps;
        private SystemSettings_t _sysProps;

        // Version 11
        private CalHistory_t _oldCalData;
        private DailyNoise_t _dailyNoise;
        private Overload_t _overLoads;
        private Gps_t _gpsData;
        private SpectraInfo_t _fullOctaveSpectra;
        private SpectraInfo_t _thirdOctaveSpectra;
        private SlmLnInfo_t _lnInfo;
        /// <summary>
        /// _dose has one entry per dose channel and runs parallel to TWA by index. GetDose,
        /// GetProjectedDose, GetLepd and GetCritTwa all index both arrays with the same channel
        /// number.
        /// </summary>
        private DoseCriteria_t[] _dose;
        /// <summary>
        /// A jagged array with one row per calibration type, each row holding CalHists entries.
        /// InitCalHistoryData repoints the rows at the arrays inside CalHistory once that block has
        /// been loaded.
        /// </summary>
        private CalData2_t[][] _calData;
        private CalHistory2_t _calHistory;
        private CalCheckHistory_t _calCheckHistory;
        private WeatherData_t _weather;
        private EnvPreampInfo_t _envPreampInfo;
        private EnvPreampData_t _envPreampData;

        /// <summary>
        /// Both are filled by their own Serialize calls in the middle of the archive read. The
        /// session log supplies the calibration-change records that GetPreCalData and
        /// GetPostCalData check before falling back to CalData.
        /// </summary>
        private TimeHistoryManager _thManager;
        private SessionLog _sessionLog;

        // Version 25
        private MeasureFft _fft;

        // Version 27
        private IList<MeasureFft> _fftHistory;
        /// <summary>
        /// Serialize loads this before or after the FFT settings, depending on the archive version.
        /// Every RT60 getter reaches its data through the path P1.Rx.T2.
        /// </summary>
        private Partition _p1;
        private slm2 _anyData;

        // Version 32
        private SystemMetrics_t _systemMetrics;

        // Version 33
        private IList<EventTriggerConfig_t> _eventTriggers;

        // Version 33

        public FftTonalityStandard FftTonality { get; set; }

        public int MeasPropsVersion { get; set; }
        public int MeasPropsStructSize { get; set; }
        public MeasControls_t MeasProperties { get { return _measProps; } set { _measProps = value; } }

        public int UserPropsVersion { get; set; }
        public int UserPropsStructSize { get; set; }
        public UserPreferences_t UserProperties { get { return _userProps; } set { _userProps = value; } }

        public int SysPropsVersion { get; set; }
        public int SysPropsStructSize { get; set; }
        public SystemSettings_t SysProperties { get { return _sysProps; } set { _sysProps = value; } }
        public SystemMetrics_t SystemMetrics { get { return _systemMetrics; } set { _systemMetrics = value; } }

        public override string User { get; set; }
        public override string Location { get; set; }
        public override string JobDescription { get; set; }
        public string Note { get; set; }
        public string LdbinFileName { get; set; }
        public string FirmwareRev { get; set; }
        public string SerialNumberStr { get; set; }
        public string OverallTitle { get; set; }
        public string SetupName { get; set; }
        /// <summary>
        /// Always NumMarkers long, from the constructor. Serialize fills at most that many names
        /// and reads, then drops, any extra names found in the archive.
        /// </summary>
        public string[] MarkerNames { get; set; }

        /// <summary>
        /// The Id and Ndx forms of weighting and detector are kept side by side. Serialize derives
        /// each Ndx from its Id with the Get...Index converters, so the two forms agree after
        /// loading.
        /// </summary>
        public RmsWeightId FrequencyWeighting { get; set; }
        public PeakWeightId PeakWeighting { get; set; }
        public DetectorId Detector { get; set; }
        public WeightingNdx RmsWeightIndex { get; set; }
        public WeightingNdx PeakWeightIndex { get; set; }
        public DetectorNdx DetectorIndex { get; set; }

        public WeightingNdx ObaWeightIndex { get; set; }
        public int SerialNum { get; set; }
        public int CurDose { get; set; }
        public int NumberMeasurements { get; set; }
        public int CalibrationLevelTenthsDB { get; set; }
        public TimeHistoryPeriod SamplePeriod { get; set; }
        public IntegrationMethod Integration { get; set; }
        public IRoomAcoustics Rooms { get; set; }
        public ObaBandwidth ObaBandWidth { get; set; }
        public int ObaMaxSpectra { get; set; }
        public int Language { get; set; }
        public int DecimalFormat { get; set; }
        public int DateFormat { get; set; }
        public int TaktMetricEnable { get; set; }
        public RandomCorrection RICorrection { get; set; }
        public int AudioCompression { get; set; }
        public float FWVersion { get; set; }
        /// <summary>
        /// Percent values for the Ln statistics, one per slot up to NumLns. GetLn passes
        /// LnValues[ndx] to CalcLn as the percentage. The value must lie strictly between 0 and
        /// 100, or CalcLn returns InvalidVal.
        /// </summary>
        public float[] LnValues { get; set; }
        public float SplTrig1 { get; set; }
        public float SplTrig2 { get; set; }
        public float PeakTrig1 { get; set; }
        public float PeakTrig2 { get; set; }
        public float PeakTrig3 { get; set; }
        public float Trig1Duration { get; set; }
        public float Trig2Duration { get; set; }
        public float Peak1Duration { get; set; }
        public float Peak2Duration { get; set; }
        public float Peak3Duration { get; set; }
        public int Trig1Count { get; set; }
        public int Trig2Count { get; set; }
        public int Peak1Count { get; set; }
        public int Peak2Count { get; set; }
        public int Peak3Count { get; set; }
        public int SlmGain { get; set; }
        public float RunTime { get; set; }
        public float PauseTime { get; set; }
        public float Leq { get; set; }
        public float Max { get; set; }
        public float Peak { get; set; }
        public float Min { get; set; }
        public float LCeq { get; set; }
        public float LAeq { get; set; }
        public float SEA { get; set; }
        public float LTm5 { get; set; }
        public float LwIeq { get; set; }
        public float Lweq { get; set; }
        /// <summary>
        /// Penalties in dB for the evening and night periods. GetLdn and GetLden turn each into a
        /// linear weight 10^(P/10): 5 dB weighs about 3.16 and 10 dB weighs 10.
        /// </summary>
        public float EveningPenalty { get; set; }
        public float NightPenalty { get; set; }
        public bool MeasSnapShotEnable { get; set; }
        public bool EnableExceedAudioSnapshot { get; set; }
        public uint MeasSnapShotPeriod { get; set; }
        public uint MeasurementPeriod { get; set; }
        /// <summary>
        /// Period start times as seconds of the day. GetLdn and GetLden derive each period's length
        /// from their differences. For example, a day start of 25200 and a night start of 79200
        /// give a day period of 54000 s.
        /// </summary>
        public uint DayTime { get; set; }
        public uint EveningTime { get; set; }
        public uint NightTime { get; set; }
        public uint ExcSnapShotPeriod { get; set; }
        public uint SnapShotPreTrig { get; set; }
        public UnitConversion Units { get; set; }
        public int GPSControl { get; set; }
        public uint ExcdTHCount { get; set; }
        public uint ExcdTHPreCount { get; set; }
        public int ExcdTHSpectra { get; set; }
        public TimeHistoryPeriod ExcdTHPeriod { get; set; }
        public int NFWeighting { get; set; }
        public int MeasSpectralLn { get; set; }
        public int NumOBA { get; set; }
        /// <summary>
        /// Rows are bands (NumOBA) and columns are the 32-bit counts read per band. The array stays
        /// null until an archive supplies at least one band.
        /// </summary>
        public int[,] SpectralLns { get; set; }
        /// <summary>
        /// Parsed from the archive's time strings as seconds. The calibration lookups compare
        /// StartTime and EndTime against calibration dates and session-log record dates.
        /// </summary>
        public long StartTime { get; set; }
        /// <summary>
        /// The uint views truncate. A long outside the uint range keeps only its low 32 bits in the
        /// default unchecked context, and a RunTime of 12.7 reads back as 12.
        /// </summary>
        public override uint StartTimeSeconds { get => (uint)StartTime; set => StartTime = value; }
        public override uint RunTimeSeconds { get => (uint)RunTime; set => RunTime = value; }
        public long EndTime { get; set; }
        public long PeakMaxTime { get; set; }
        public long MaxTime { get; set; }
        public long MinTime { get; set; }
        public CalHistory_t OldCalData { get { return _oldCalData; } set { _oldCalData = value; } }
        public DailyNoise_t DailyNoise { get { return _dailyNoise; } set { _dailyNoise = value; } }
        public Overload_t OverLoads { get { return _overLoads; } set { _overLoads = value; } }
        public Gps_t GPSData { get { return _gpsData; } set { _gpsData = value; } }
        public SpectraInfo_t FullOctaveSpectra { get { return _fullOctaveSpectra; } set { _fullOctaveSpectra = value; } }
        public SpectraInfo_t ThirdOctaveSpectra { get { return _thirdOctaveSpectra; } set { _thirdOctaveSpectra = value; } }
        public SlmLnInfo_t LnInfo { get { return _lnInfo; } set { _lnInfo = value; } }
        public TimeHistoryManager THMngr { get { return _thManager; } set { _thManager = value; } }
        public SessionLog SessionLog { get { return _sessionLog; } set { _sessionLog = value; } }
        public IList<IntervalInfo> Intervals { get { return _intervals; } set { _intervals = value; } }
        public IList<EventInfo> Events { get { return _events; } set { _events = value; } }
        public IList<EventTriggerConfig_t> EventTriggers { get { return _eventTriggers; } set { _eventTriggers = value; } }
        public DoseCriteria_t[] Dose { get { return _dose; } set { _dose = value; } }
        /// <summary>
        /// One TWA value per dose channel, matched to Dose by index. Serialize reads it as the last
        /// value of each channel's group.
        /// </summary>
        public float[] TWA { get; set; }
        /// <summary>
        /// Four reference spectra per bandwidth, each with its own name string. The constructor
        /// sizes each array to its bin count, and Serialize overwrites the arrays element by
        /// element, ignoring any extra floats in the archive.
        /// </summary>
        public float[] FullOctaveReferenceSpectra1 { get; set; }
        public float[] FullOctaveReferenceSpectra2 { get; set; }
        public float[] FullOctaveReferenceSpectra3 { get; set; }
        public float[] FullOctaveReferenceSpectra4 { get; set; }
        public float[] ThirdOctaveReferenceSpectra1 { get; set; }
        public float[] ThirdOctaveReferenceSpectra2 { get; set; }
        public float[] ThirdOctaveReferenceSpectra3 { get; set; }
        public float[] ThirdOctaveReferenceSpectra4 { get; set; }
        public string FullOctaveReferenceSpectra1Name { get; set; }
        public string FullOctaveReferenceSpectra2Name { get; set; }
        public string FullOctaveReferenceSpectra3Name { get; set; }
        public string FullOctaveReferenceSpectra4Name { get; set; }
        public string ThirdOctaveReferenceSpectra1Name { get; set; }
        public string ThirdOctaveReferenceSpectra2Name { get; set; }
        public string ThirdOctaveReferenceSpectra3Name { get; set; }
        public string ThirdOctaveReferenceSpectra4Name { get; set; }
        public CalHistory2_t CalHistory { get { return _calHistory; } set { _calHistory = value; } }
        public CalCheckHistory_t CalCheckHistory { get { return _calCheckHistory; } set { _calCheckHistory = value; } }
        public CalData2_t[][] CalData { get { return _calData; } set { _calData = value; } }
        public WeatherData_t Weather { get { return _weather; } set { _weather = value; } }
        public EnvPreampInfo_t EnvPreampInfo { get { return _envPreampInfo; } set { _envPreampInfo = value; } }
        public EnvPreampData_t EnvPreampData { get { return _envPreampData; } set { _envPreampData = value; } }
        /// <summary>
        /// When this is WeatherInt, GetPreferredUnits reports the user-entered WindUnits, ADC1Units
        /// and ADC2Units instead of fixed unit names for wind, temperature and humidity.
        /// </summary>
        public WeatherEnable WeatherOption { get; set; }
        public WindDirection WindDirection { get; set; }
        public int WindPause { get; set; }
        public float WindScale { get; set; }
        public float WindThreshold { get; set; }
        public float WindExcdLevel { get; set; }
        public float WindHysteresis { get; set; }
        public float ADC1Scale { get; set; }
        public float ADC1Offset { get; set; }
        public float ADC2Scale { get; set; }
        public float ADC2Offset { get; set; }
        public string WindUnits { get; set; }
        public string ADC1Units { get; set; }
        public string ADC1Description { get; set; }
        public string ADC2Units { get; set; }
        public string ADC2Description { get; set; }
        /// <summary>
        /// Read second in the archive, immediately after the version number.
        /// </summary>
        public InstrumentMode Mode { get; set; }
        public int ExitTime { get; set; }
        /// <summary>
        /// Configured band limits. GetRT60MeasurementGrade compares them with each grade's required
        /// range using the ordering of the Frequency enum, so lower members must stand for lower
        /// bands.
        /// </summary>
        public Frequency LoBand { get; set; }
        public Frequency HiBand { get; set; }
        public Rt60NoiseType Rt60NoiseType { get; set; }
        public float Rt60Attenuation { get; set; }
        public Rt60Method Rt60TriggerMethod { get; set; }
        public Frequency Rt60TriggerSource { get; set; }
        public float Rt60TriggerLevel { get; set; }
        public Rt60Bandwidth Rt60Bandwidth { get; set; }
        public int Rt60BuildTime { get; set; }
        public Rt60RunTime Rt60RunTime { get; set; }
        public int Rt60RunCount { get; set; }
        public Rt60SamplePeriod Rt60SamplePeriod { get; set; }
        public int Rt60SaveAverage { get; set; }
        public int Rt60SaveAll { get; set; }
        public Rt60NoiseType RtaNoiseType { get; set; }
        public float RtaAttenuation { get; set; }
        public Rt60Bandwidth RtaBandwidth { get; set; }
        public int RtaL1Range { get; set; }
        public int RtaL2Range { get; set; }
        public int RtaB2Range { get; set; }
        public Partition P1 { get { return _p1; } set { _p1 = value; } }

        public FftWindow FftWindow { get; set; }
        public FftFrequencySpan FftFreqSpan { get; set; }
        public FftLines FftLines { get; set; }
        public FftRunMode FftRunMode { get; set; }

        public MeasureFft FftOverall { get { return _fft; } set { _fft = value; } }
        public IList<MeasureFft> FftHistory { get { return _fftHistory; } set { _fftHistory = value; } }

        /// <summary>
        /// These are read only from version 27 archives onward. Older archives leave them at their
        /// zero defaults.
        /// </summary>
        public uint RunTimer { get; set; }
        public int MeasHistEnabled { get; set; }
        public uint MeasCounts { get; set; }
        public ObaRange ObaRange { get; set; }
        public HeaterState VaisalaHeaterState { get; set; }
        public uint VaisalaHeaterEnaTime { get; set; }
        public uint VaisalaHeaterDisTime { get; set; }
        public FftToneSeekDelta ToneSeekDelta { get; set; }
        public FftRegressionRange RegressionRange { get; set; }

        public bool TimeHistoryTruncated { get; set; }
        public bool EventTimeHistoryTruncated { get; set; }
        public slm2 AnyData { get { return _anyData; } set { _anyData = value; } }

        /// <summary>
        /// The highest microphone-table slot that GetMicrophoneInfo will use. Any preamp type
        /// outside 0 to this value falls back to this slot.
        /// </summary>
        internal readonly int MaxMicInfoIndex = 4;

        // Meta Data


        public SlmRecord()
        {
            // Every string starts empty rather than null. This lets Is831, IsLxT and the other
            // string users run before an archive is loaded.
            Model = string.Empty;
            User = string.Empty;
            Location = string.Empty;
            JobDescription = string.Empty;
            Note = string.Empty;
            LdbinFileName = string.Empty;
            FirmwareRev = string.Empty;
            SerialNumberStr = string.Empty;
            DataFileName = string.Empty;
            OverallTitle = string.Empty;
            PreampName = string.Empty;
            SetupName = string.Empty;
            // Fixed-size arrays are allocated here because Serialize writes into them by index
            // instead of creating them. Their lengths cap how much of each archive block is kept.
            MarkerNames = new string[SlmConstants.NumMarkers];
            for (int i = 0; i < SlmConstants.NumMarkers; i++)
            {
                MarkerNames[i] = string.Empty;
            }
            LnValues = new float[SlmConstants.NumLns];
            TWA = new float[SlmConstants.DoseChannels];
            NFUnderRangeLimitsRms = new float[SlmConstants.NumWeights];
            NFUnderRangeLimitsPeak = new float[SlmConstants.NumWeights];
            NFUnderNoiseFloor = new float[SlmConstants.NumWeights];
            UnderRangeLimitsOctave = new float[SlmConstants.FullOctaveBins];
            UnderRangeLimitsThirdOctave = new float[SlmConstants.ThirdOctaveBins];
            NoiseFloorOctave = new float[SlmConstants.FullOctaveBins];
            NoiseFloorThirdOctave = new float[SlmConstants.ThirdOctaveBins];
            FullOctaveReferenceSpectra1 = new float[SlmConstants.FullOctaveBins];
            FullOctaveReferenceSpectra2 = new float[SlmConstants.FullOctaveBins];
            FullOctaveReferenceSpectra3 = new float[SlmConstants.FullOctaveBins];
            FullOctaveReferenceSpectra4 = new float[SlmConstants.FullOctaveBins];
            ThirdOctaveReferenceSpectra1 = new float[SlmConstants.ThirdOctaveBins];
            ThirdOctaveReferenceSpectra2 = new float[SlmConstants.ThirdOctaveBins];
            ThirdOctaveReferenceSpectra3 = new float[SlmConstants.ThirdOctaveBins];
            ThirdOctaveReferenceSpectra4 = new float[SlmConstants.ThirdOctaveBins];
            // SpectralLns stays null until Serialize sees at least one band, and
            // IsSpectralLnAvailable reports false in that state.
            SpectralLns = null;
            FullOctaveReferenceSpectra1Name = string.Empty;
            FullOctaveReferenceSpectra2Name = string.Empty;
            FullOctaveReferenceSpectra3Name = string.Empty;
            FullOctaveReferenceSpectra4Name = string.Empty;
            ThirdOctaveReferenceSpectra1Name = string.Empty;
            ThirdOctaveReferenceSpectra2Name = string.Empty;
            ThirdOctaveReferenceSpectra3Name = string.Empty;
            ThirdOctaveReferenceSpectra4Name = string.Empty;
            WindUnits = string.Empty;
            ADC1Units = string.Empty;
            ADC1Description = string.Empty;
            ADC2Units = string.Empty;
            ADC2Description = string.Empty;
            TimeHistoryTruncated = false;
            EventTimeHistoryTruncated = false;
            
            // Meta Data
            MetaRec = new MetaData.MetaDataRecord();

            // Initialize structures

            // Version 4
            _measProps = new MeasControls_t();
            _userProps = new UserPreferences_t();
            _sysProps = new SystemSettings_t();

            // Version 11
            _oldCalData = default(CalHistory_t);
            // Each struct field is set to default and then given its inner arrays. Code that
            // indexes those arrays before loading therefore sees zeros instead of a null
            // reference.
            _oldCalData.types = new CalData_t[SlmConstants.CalTypes];

            _dailyNoise = default(DailyNoise_t);
            _overLoads = default(Overload_t);
            _gpsData = default(Gps_t);
            _fullOctaveSpectra = default(SpectraInfo_t);
            // Both spectra structs get arrays of ThirdOctaveBins length. Serialize later replaces
            // each whole struct with the contents of its archive block.
            _fullOctaveSpectra.overallSpectra = new float[SlmConstants.ThirdOctaveBins];
            _fullOctaveSpectra.maxSpectra = new float[SlmConstants.ThirdOctaveBins];
            _fullOctaveSpectra.minSpectra = new float[SlmConstants.ThirdOctaveBins];
            _thirdOctaveSpectra = default(SpectraInfo_t);
            _thirdOctaveSpectra.overallSpectra = new float[SlmConstants.ThirdOctaveBins];
            _thirdOctaveSpectra.maxSpectra = new float[SlmConstants.ThirdOctaveBins];
            _thirdOctaveSpectra.minSpectra = new float[SlmConstants.ThirdOctaveBins];
            _lnInfo = default(SlmLnInfo_t);
            // Serialize writes into this same array, and GetLn temporarily uses slot 0 for the
            // sample total. The array must therefore exist before either runs.
            _lnInfo.lnTable = new int[SlmConstants.NumLnStatBins];

            _dose = new DoseCriteria_t[SlmConstants.DoseChannels];

            _calHistory = default(CalHistory2_t);
            _calCheckHistory = default(CalCheckHistory_t);
            _calCheckHistory.data = new CalData2_t[SlmConstants.CalHists];

            // Each calibration type gets its own row of CalHists default entries. Their zero
            // calibrationDate marks them as empty for IsValidCalHistoryAvailable and for both
            // calibration lookups.
            _calData = new CalData2_t[SlmConstants.CalTypes][];
            for (int i = 0; i < SlmConstants.CalTypes; i++)
            {
                _calData[i] = new CalData2_t[SlmConstants.CalHists];
            }

            _weather = default(WeatherData_t);
            _envPreampInfo = default(EnvPreampInfo_t);
            _envPreampData = default(EnvPreampData_t);

            // Version 24
            _thManager = new TimeHistoryManager();
            // The lists start empty, and Serialize appends the loaded intervals, events and FFT
            // history entries to them.
            _sessionLog = new SessionLog();
            _intervals = new List<IntervalInfo>();
            _events = new List<EventInfo>();

            // Version 25
            _fft = new MeasureFft();

            // Version 27
            _fftHistory = new List<MeasureFft>();
            _p1 = new Partition();
            _anyData = default(slm2);

            // Version 32
            _systemMetrics = default(SystemMetrics_t);

            // Version 33
            _eventTriggers = new List<EventTriggerConfig_t>();
        }

        /// <summary>
        /// Maps a weighting index to an RMS weighting id. Any index other than A or C becomes Z.
        /// </summary>
        public RmsWeightId GetRmsWeightId(WeightingNdx nDx)
        {
            RmsWeightId id = RmsWeightId.Z;

            switch (nDx)
            {
                case WeightingNdx.A:
                    id = RmsWeightId.A;
                    break;
                case WeightingNdx.C:
                    id = RmsWeightId.C;
                    break;
                case WeightingNdx.Z:
                    id = RmsWeightId.Z;
                    break;
                default:
                    id = RmsWeightId.Z;
                    break;
            }

            return id;
        }

        /// <summary>
        /// Same mapping for the peak weighting. Anything other than A or C becomes Z.
        /// </summary>
        public PeakWeightId GetPeakWeightId(WeightingNdx nDx)
        {
            PeakWeightId id = PeakWeightId.Z;

            switch (nDx)
            {
                case WeightingNdx.A:
                    id = PeakWeightId.A;
                    break;
                case WeightingNdx.C:
                    id = PeakWeightId.C;
                    break;
                case WeightingNdx.Z:
                    id = PeakWeightId.Z;
                    break;
                default:
                    id = PeakWeightId.Z;
                    break;
            }

            return id;
        }

        /// <summary>
        /// Maps a detector index to its id. Unknown indices map to Fast.
        /// </summary>
        public DetectorId GetDetectorId(DetectorNdx nDx)
        {
            DetectorId id = DetectorId.Fast;

            switch (nDx)
            {
                case DetectorNdx.Fast:
                    id = DetectorId.Fast;
                    break;
                case DetectorNdx.Slow:
                    id = DetectorId.Slow;
                    break;
                case DetectorNdx.Impulse:
                    id = DetectorId.Impulse;
                    break;
                default:
                    id = DetectorId.Fast;
                    break;
            }

            return id;
        }

        /// <summary>
        /// Converts an RMS id back to an index. An unrecognised id falls back to A here, whereas
        /// GetPeakWeightIndex falls back to Z.
        /// </summary>
        public WeightingNdx GetRmsWeightIndex(RmsWeightId id)
        {
            WeightingNdx nDx = WeightingNdx.A;

            switch (id)
            {
                case RmsWeightId.A:
                    nDx = WeightingNdx.A;
                    break;
                case RmsWeightId.C:
                    nDx = WeightingNdx.C;
                    break;
                case RmsWeightId.Z:
                    nDx = WeightingNdx.Z;
                    break;
                default:
                    nDx = WeightingNdx.A;
                    break;
            }

            return nDx;
        }

        /// <summary>
        /// Unrecognised peak ids map to Z.
        /// </summary>
        public WeightingNdx GetPeakWeightIndex(PeakWeightId id)
        {
            WeightingNdx nDx = WeightingNdx.Z;

            switch (id)
            {
                case PeakWeightId.A:
                    nDx = WeightingNdx.A;
                    break;
                case PeakWeightId.C:
                    nDx = WeightingNdx.C;
                    break;
                case PeakWeightId.Z:
                    nDx = WeightingNdx.Z;
                    break;
                default:
                    nDx = WeightingNdx.Z;
                    break;
            }

            return nDx;
        }

        /// <summary>
        /// Unrecognised detector ids map to Fast.
        /// </summary>
        public DetectorNdx GetDetectorIndex(DetectorId id)
        {
            DetectorNdx nDx = DetectorNdx.Fast;

            switch (id)
            {
                case DetectorId.Fast:
                    nDx = DetectorNdx.Fast;
                    break;
                case DetectorId.Slow:
                    nDx = DetectorNdx.Slow;
                    break;
                case DetectorId.Impulse:
                    nDx = DetectorNdx.Impulse;
                    break;
                default:
                    nDx = DetectorNdx.Fast;
                    break;
            }

            return nDx;
        }

        /// <summary>
        /// Chains the current FrequencyWeighting id through GetRmsWeightIndex to the shared Weights
        /// table. RMS and peak strings come from that same table.
        /// </summary>
        public string GetRmsWeightString()
        {
            return GetRmsWeightString(FrequencyWeighting);
        }

        public string GetRmsWeightString(RmsWeightId id)
        {
            WeightingNdx nDx = GetRmsWeightIndex(id);
            return GetRmsWeightString(nDx);
        }

        public string GetRmsWeightString(WeightingNdx ndx)
        {
            // Indexes the Weights table by the enum's byte value, so the table's order must follow
            // WeightingNdx.
            return SlmConstants.Weights[(byte)ndx];
        }

        public string GetPeakWeightString()
        {
            return GetPeakWeightString(PeakWeighting);
        }

        public string GetPeakWeightString(PeakWeightId id)
        {
            WeightingNdx nDx = GetPeakWeightIndex(id);
            return GetPeakWeightString(nDx);
        }

        public string GetPeakWeightString(WeightingNdx ndx)
        {
            return SlmConstants.Weights[(byte)ndx];
        }

        public string GetDetectorString(bool longStr = false)
        {
            return GetDetectorString(Detector, longStr);
        }

        public string GetDetectorString(DetectorId id, bool longStr = false)
        {
            DetectorNdx nDx = GetDetectorIndex(id);
            return GetDetectorString(nDx, longStr);
        }

        /// <summary>
        /// longStr picks DetectorsLong over Detectors. Both tables are indexed by the DetectorNdx
        /// byte value, so their order must follow that enum.
        /// </summary>
        public string GetDetectorString(DetectorNdx ndx, bool longStr = false)
        {
            if (!longStr)
            {
                return SlmConstants.Detectors[(byte)ndx];
            }
            else
            {
                return SlmConstants.DetectorsLong[(byte)ndx];
            }
        }

        /// <summary>
        /// Combines the day and night averages into one day-night level, weighting night energy by
        /// the night penalty. Each average is the stored energy sum over its stored time, spread
        /// over that period's share of the day. The total is scaled by InvertSampleRate and divided
        /// by the time covered. Without the Community option, or when the result is not positive,
        /// InvalidVal is returned.
        /// </summary>
        public float GetLdn()
        {
            float ldn = SlmConstants.InvalidVal;
            float ldnVsq = SlmConstants.InvalidVal;
            float nightWtVsq = 0.0f;
            float accumVsq = 0.0f;
            float totalTime = 0.0f;
            int elapsedSeconds = 0;

            nightWtVsq = (float)(Math.Pow(10.0, (double)(NightPenalty / 10.0)));
            // Night length is the day minus the day period. Taking SecondsPerDay as 86400, a
            // DayTime of 25200 and a NightTime of 79200 give 86400 - 54000 = 32400 s of night,
            // leaving 54000 s of day.
            elapsedSeconds = (int)(SlmConstants.SecondsPerDay - (NightTime - DayTime));
            if (elapsedSeconds < 0)
                elapsedSeconds += SlmConstants.SecondsPerDay;

            // Without the Community purchase bit, nothing is computed and the method returns
            // InvalidVal.
            if ((PurOptions & (uint)PurchasedOption.Community) > 0.0f)
            {
                // A period whose time total is zero adds neither energy nor time. A record with
                // only night data is therefore averaged over the night seconds alone.
                if (DailyNoise.T_Ldn_Day != 0.0f)
                {
                    totalTime = SlmConstants.SecondsPerDay - elapsedSeconds;
                    accumVsq = (DailyNoise.Ldn_Day / DailyNoise.T_Ldn_Day) * totalTime;
                }

                if (DailyNoise.T_Ldn_Night != 0.0f)
                {
                    totalTime += elapsedSeconds;
                    // With a 10 dB night penalty, nightWtVsq is 10. Each night second then counts
                    // ten times the energy of a day second with the same mean.
                    accumVsq += nightWtVsq * (DailyNoise.Ldn_Night / DailyNoise.T_Ldn_Night) * elapsedSeconds;
                }

                // If both time totals were zero, totalTime is 0 and 0/0 gives NaN. NaN fails the >
                // 0 test, so InvalidVal is returned.
                ldnVsq = accumVsq * InvertSampleRate / (totalTime);
                if (ldnVsq > 0.0f)
                {
                    ldn = SlmConvert.VsqTodB(ldnVsq);
                }
            }

            return ldn;
        }

        /// <summary>
        /// Average level over the day period alone, with no penalty: stored energy scaled by
        /// InvertSampleRate and divided by stored time. Returns InvalidVal without the option or
        /// with a non-positive time total.
        /// </summary>
        public float GetLdnDay()
        {
            float ldn = SlmConstants.InvalidVal;
            float ldnVsq = SlmConstants.InvalidVal;

            if ((PurOptions & (uint)PurchasedOption.Community) > 0 && DailyNoise.T_Ldn_Day > 0.0f)
            {
                ldnVsq = DailyNoise.Ldn_Day * InvertSampleRate / DailyNoise.T_Ldn_Day;
                ldn = SlmConvert.VsqTodB(ldnVsq);
            }

            return ldn;
        }

        /// <summary>
        /// Night counterpart of GetLdnDay. No night penalty is applied here; the penalty enters
        /// only in GetLdn and GetLden.
        /// </summary>
        public float GetLdnNight()
        {
            float ldn = SlmConstants.InvalidVal;
            float ldnVsq = SlmConstants.InvalidVal;

            if ((PurOptions & (uint)PurchasedOption.Community) > 0 && DailyNoise.T_Ldn_Night > 0.0f)
            {
                ldnVsq = DailyNoise.Ldn_Night * InvertSampleRate / DailyNoise.T_Ldn_Night;
                ldn = SlmConvert.VsqTodB(ldnVsq);
            }

            return ldn;
        }

        /// <summary>
        /// Three-period form of GetLdn. Day, evening and night averages are spread over their
        /// shares of the day, with evening and night weighted by their penalties. The evening runs
        /// from EveningTime to NightTime, and the night runs from NightTime round to DayTime.
        /// </summary>
        public float GetLden()
        {
            float lden = SlmConstants.InvalidVal;
            float ldenVsq = SlmConstants.InvalidVal;
            float totalTime = 0.0f;
            float accumVsq = 0.0f;
            float nightWtVsq = 0.0f;
            float eveningWtVsq = 0.0f;
            int nightSeconds = 0;
            int eveningSeconds = 0;

            nightWtVsq = (float)(Math.Pow(10.0, (double)(NightPenalty / 10.0)));
            eveningWtVsq = (float)(Math.Pow(10.0, (double)(EveningPenalty / 10.0)));

            // Taking SecondsPerDay as 86400, with DayTime 25200, EveningTime 68400 and NightTime
            // 82800: night is 86400 - 57600 = 28800 s, evening is 14400 s, and the day period left
            // over is 43200 s.
            nightSeconds = SlmConstants.SecondsPerDay - (int)(NightTime - DayTime);
            eveningSeconds = (int)(NightTime - EveningTime);

            if ((PurOptions & (uint)PurchasedOption.Community) > 0)
            {
                if (nightSeconds < 0)
                    nightSeconds += SlmConstants.SecondsPerDay;
                if (eveningSeconds < 0)
                    eveningSeconds += SlmConstants.SecondsPerDay;
                // If night and evening together would exceed a day, the evening is dropped and its
                // seconds fall to the day period instead.
                if (nightSeconds + eveningSeconds > SlmConstants.SecondsPerDay)
                    eveningSeconds = 0;

                if (DailyNoise.T_Lden_Day != 0)
                {
                    totalTime = SlmConstants.SecondsPerDay - (nightSeconds + eveningSeconds);
                    accumVsq = DailyNoise.Lden_Day / DailyNoise.T_Lden_Day * totalTime;
                }

                if (DailyNoise.T_Lden_Eve != 0)
                {
                    totalTime += eveningSeconds;
                    accumVsq += eveningWtVsq * DailyNoise.Lden_Eve / DailyNoise.T_Lden_Eve * eveningSeconds;
                }

                if (DailyNoise.T_Ldn_Night != 0)
                {
                    totalTime += nightSeconds;
                    accumVsq += nightWtVsq * DailyNoise.Ldn_Night / DailyNoise.T_Ldn_Night * nightSeconds;
                }

                // When no period has data, accumVsq and totalTime are both zero. 0/0 gives NaN,
                // and InvalidVal is returned.
                ldenVsq = accumVsq * InvertSampleRate / totalTime;
                if (ldenVsq > 0.0f)
                {
                    lden = SlmConvert.VsqTodB(ldenVsq);
                }
            }

            return lden;
        }

        /// <summary>
        /// Day average for the Lden set, from the Lden day sums, with no penalty. Returns
        /// InvalidVal without the option or a positive time total.
        /// </summary>
        public float GetLdenDay()
        {
            float lden = SlmConstants.InvalidVal;
            float ldenVsq = SlmConstants.InvalidVal;

            if ((PurOptions & (uint)PurchasedOption.Community) > 0 && DailyNoise.T_Lden_Day > 0)
            {
                ldenVsq = DailyNoise.Lden_Day * InvertSampleRate / DailyNoise.T_Lden_Day;
                lden = SlmConvert.VsqTodB(ldenVsq);
            }

            return lden;
        }

        /// <summary>
        /// Evening average from the Lden evening sums. The evening penalty is applied only in
        /// GetLden.
        /// </summary>
        public float GetLdenEve()
        {
            float lden = SlmConstants.InvalidVal;
            float ldenVsq = SlmConstants.InvalidVal;

            if ((PurOptions & (uint)PurchasedOption.Community) > 0 && DailyNoise.T_Lden_Eve > 0)
            {
                ldenVsq = DailyNoise.Lden_Eve * InvertSampleRate / DailyNoise.T_Lden_Eve;
                lden = SlmConvert.VsqTodB(ldenVsq);
            }

            return lden;
        }

        /// <summary>
        /// Night average from the Lden night sums, with no penalty applied.
        /// </summary>
        public float GetLdenNight()
        {
            float lden = SlmConstants.InvalidVal;
            float ldenVsq = SlmConstants.InvalidVal;

            if ((PurOptions & (uint)PurchasedOption.Community) > 0 && DailyNoise.T_Lden_Night > 0)
            {
                ldenVsq = DailyNoise.Lden_Night * InvertSampleRate / DailyNoise.T_Lden_Night;
                lden = SlmConvert.VsqTodB(ldenVsq);
            }

            return lden;
        }

        /// <summary>
        /// Passing 0 hours makes the three-argument form use the measured run time.
        /// </summary>
        public float GetSE()
        {
            return GetSE(0);
        }

        /// <summary>
        /// Feeds the overall Leq, and the run time converted to hours, into the three-argument
        /// form. The local named hourToSec holds Leq.
        /// </summary>
        public float GetSE(int hours)
        {
            float hourToSec = Leq;
            float runTimeHours = RunTime / SlmConstants.SecondsPerHour;

            return GetSE(hours, hourToSec, runTimeHours);
        }

        /// <summary>
        /// Converts leq to its squared linear form with dBToVsq, then multiplies by a duration in
        /// hours and a fixed factor. A positive hours argument overrides duration, so GetSE(8)
        /// gives the value for eight hours at the same Leq.
        /// </summary>
        public float GetSE(int hours, float leq, float duration)
        {
            float SE = 0.0f;
            float factor = 3.9999998E-10f;

            float Leqsq = SlmConvert.dBToVsq(leq);

            if (hours > 0)
            {
                SE = Leqsq * hours * factor;
            }
            else
            {
                SE = Leqsq * duration * factor;
            }

            return SE;
        }

        public float GetSEL()
        {
            return GetSEL(Leq, RunTime);
        }

        /// <summary>
        /// Adds the VsqTodB form of the run time in seconds to the level. It needs a positive run
        /// time and a level above InvalidVal; otherwise it returns InvalidVal.
        /// </summary>
        public float GetSEL(float leq, float runTime)
        {
            float sel = SlmConstants.InvalidVal;

            if (runTime > 0.0 && leq > SlmConstants.InvalidVal)
            {
                sel = leq + SlmConvert.VsqTodB(runTime);
            }

            return sel;
        }

        /// <summary>
        /// Rescales a Pa²h value into a readable unit and sets the matching unit and format
        /// strings. Below 0.001 it is multiplied by 1e6 (µPa²h); below 1 it is multiplied by 1e3
        /// (mPa²h); otherwise it stays in Pa²h. For example, 0.0005 becomes 500 µPa²h. Without
        /// truncate the format keeps three decimals; with truncate, GetMagnitude picks the decimals
        /// in a field 5 or 6 wide.
        /// </summary>
        public float GetPaHrMagnitude(float sel, ref string format, ref string units, bool truncate = false)
        {
            int mag = 0;

            format = "{0:F3}";
            if (sel < 0.001)
            {
                sel *= 1e6f;
                units = "µPa²h";

                if (truncate)
                {
                    mag = GetMagnitude(sel, SlmConstants.Magnitude4);
                    format = "{0,5:F" + mag.ToString() + "}";
                }
            }
            else if (sel < 1.0)
            {
                sel *= 1e3f;
                units = "mPa²h";

                if (truncate)
                {
                    mag = GetMagnitude(sel, SlmConstants.Magnitude4);
                    format = "{0,5:F" + mag.ToString() + "}";
                }
            }
            else
            {
                units = "Pa²h";

                if (truncate)
                {
                    mag = GetMagnitude(sel, SlmConstants.Magnitude5);
                    format = "{0,6:F" + mag.ToString() + "}";
                }
            }

            return sel;
        }

        /// <summary>
        /// Chooses how many decimals to show so that larger values get fewer. Starting from mag,
        /// each power of ten the value reaches removes one decimal, down to zero. With mag 4: 0.5
        /// gets 4, 5 gets 3, 50 gets 2, 500 gets 1 and 5000 gets 0. A starting mag of 5 gives 5000
        /// one decimal.
        /// </summary>
        private int GetMagnitude(float sel, int mag)
        {
            int magnitude = 0;
            

            if (sel < 1.0 && mag > 0)
            {
                magnitude = mag;
            }
            else
            {
                mag--;
                if (sel < 10.0 && mag > 0)
                {
                    magnitude = mag;
                }
                else
                {
                    mag--;
                    if (sel < 100.0 && mag > 0)
                    {
                        magnitude = mag;
                    }
                    else
                    {
                        mag--;
                        if (sel < 1000.0 && mag > 0)
                        {
                            magnitude = mag;
                        }
                        else
                        {
                            mag--;
                            if (sel < 10000.0 && mag > 0)
                            {
                                magnitude = mag;
                            }
                            else
                            {
                                magnitude = 0;
                            }
                        }
                    }
                }
            }

            return magnitude;
        }

        /// <summary>
        /// Computes the Ln statistic for LnValues[ndx] from the record's level histogram, then adds
        /// baseDB to turn the bin result into dB. Returns InvalidVal when the table holds no counts
        /// or when ndx is at or beyond NumLns.
        /// </summary>
        public float GetLn(int ndx)
        {
            float ln = SlmConstants.InvalidVal;
            float val = 0.0f;
            int temp = 0;

            if (IsLnTableValid() && ndx < SlmConstants.NumLns)
            {
                // CalcLn expects the total sample count in slot 0, so the stored slot-0 count is
                // swapped for LnInfo.samples and restored afterwards. The writes land in the
                // record's own lnTable array, so without the restore later calls would read the
                // altered table.
                temp = LnInfo.lnTable[0];
                LnInfo.lnTable[0] = LnInfo.samples;

                val = LnValues[ndx];
                ln = CalcLn(val, LnInfo.lnTable);
                ln += LnInfo.baseDB;

                LnInfo.lnTable[0] = temp;
            }

            return ln;
        }

        /// <summary>
        /// Bins are 0.1 dB wide, counted from baseDB. With baseDB 20, bin 355 is 55.5 dB.
        /// </summary>
        public float GetdBFromBin(int nBin)
        {
            return (float)((float)LnInfo.baseDB + ((float)nBin * 0.1));
        }

        /// <summary>
        /// Copies one band's row of a two-dimensional statistics table into a flat table and runs
        /// CalcLn on it. The row must have at least NumStatBins columns. An ndx outside 0 to
        /// ThirdOctaveBins-1 leaves the copy all zero, which CalcLn answers with InvalidVal.
        /// </summary>
        public float CalcLn(float val, int[,] spectra, int ndx)
        {
            float ln = SlmConstants.InvalidVal;
            int[] table = new int[SlmConstants.NumStatBins];

            if (ndx >= 0 && ndx < SlmConstants.ThirdOctaveBins)
            {
                for (int i = 0; i < SlmConstants.NumStatBins; i++)
                {
                    table[i] = spectra[ndx, i];
                }
            }

            return CalcLn(val, table);
        }

        /// <summary>
        /// Walks the histogram from bin 1 upward, adding counts until they reach (100 - val)% of
        /// the total held in table[0]. The bin where that happens, times 0.1, is the result in dB
        /// above the table base. Needs a non-null table, a positive total and a val strictly
        /// between 0 and 100.
        /// </summary>
        public float CalcLn(float val, int[] table)
        {
            float ln = SlmConstants.InvalidVal;
            int cntr = 1;
            int counts = 0;
            int target = 0;
            int maxVal = 0;
            int minVal = 0;

            if (table != null && table[0] > 0 && val > 0 && val < 100)
            {
                // The tiny addend and the 0.001 check round the target up only for a real
                // fraction. With a total of 1000 and val 10, temp is 900.000009 and the target
                // stays 900. With a total of 1001, temp is 900.9 and the target rounds up to 901.
                float temp = (table[0] + 0.00001f) * ((100.0f - val) / 100.0f);
                target = (int)temp;
                if (temp - target > 0.001f)
                {
                    target++;
                }

                counts = 0;
                cntr = 1;

                // cntr is incremented after each add, so it ends one past the bin whose count
                // reached the target. minVal and maxVal record the lowest and highest non-empty
                // bins seen during the walk.
                do
                {
                    if (table[cntr] > 0)
                    {
                        maxVal = cntr;
                        if (minVal == 0)
                            minVal = cntr;

                        counts += table[cntr];
                    }
                    cntr++;
                } while (counts < target && cntr < SlmConstants.NumStatBins);

                // The walk stops at the crossing bin, so maxVal is that bin and the clamp pulls
                // cntr back from one past it. If the walk runs out of bins first, the result is
                // the highest occupied bin. A crossing at bin 400 gives 40.0 dB above the base.
                if (cntr > maxVal)
                    cntr = maxVal;
                else if (cntr < minVal)
                    cntr = minVal;

                ln = (float)(cntr * 0.1f);
            }

            return ln;
        }

        /// <summary>
        /// Builds a level from a full-octave spectrum. Bands from index 2 on that stand out from
        /// their neighbours get 5 dB added, each band is offset by a fixed mask value, and the band
        /// energies are summed and converted back to dB. The input is cloned, so the caller's array
        /// is unchanged; a null spectra throws from Clone.
        /// </summary>
        public float CalcTonality(float[] spectra)
        {
            float tonality = SlmConstants.InvalidVal;
            float vsqTonality = 0.0f;
            float[] tmpSpectra = (float[])spectra.Clone();
            // The mask has 12 entries and is indexed by band number, so FullOctaveBins must not
            // exceed 12.
            float[] mask = { 0.0f, 0.0f, -39.4f, -26.2f, -16.1f, -8.6f, -3.2f, 0.0f, 
                                  1.2f, 1.0f, -1.1f, -6.6f };

            // Bands are raised in place while the loop runs, so when band i + 1 is tested, a band
            // raised at i is compared at its raised value. Band 2 and the last band need more than
            // 5 dB over their single neighbour. Inner bands need at least 4 dB over the
            // neighbours' mean and must exceed each. With neighbours of 60 and 62, a band at 65
            // qualifies (65 ≥ 61 + 4) and becomes 70.
            for (int i = 2; i < SlmConstants.FullOctaveBins; i++)
            {
                if (i == 2)
                {
                    if (tmpSpectra[i] > (tmpSpectra[i + 1] + 5))
                        tmpSpectra[i] += 5;
                }
                else if (i == (SlmConstants.FullOctaveBins - 1))
                {
                    if (tmpSpectra[i] > (tmpSpectra[i - 1] + 5))
                        tmpSpectra[i] += 5;
                }
                else
                {
                    if (((tmpSpectra[i] >= ((tmpSpectra[i - 1] + tmpSpectra[i + 1]) / 2) + 4)) &&
                         (tmpSpectra[i] > tmpSpectra[i - 1]) && (tmpSpectra[i] > tmpSpectra[i + 1]))
                    {
                        tmpSpectra[i] += 5;
                    }
                }
            }

            // Bands 0 and 1 are skipped in both loops, so they never contribute to the sum.
            for (int i = 2; i < SlmConstants.FullOctaveBins; i++)
            {
                vsqTonality += SlmConvert.dBToVsq(tmpSpectra[i] + mask[i]);
            }

            tonality = SlmConvert.VsqTodB(vsqTonality);

            return tonality;
        }

        /// <summary>
        /// Dose in percent for channel ndx. The run-time-adjusted TWA from GetCritTwa is compared
        /// with critLevel and scaled through the exchange-rate constant. An adjusted TWA of 81.99,
        /// critLevel 90 and eRate 10 give 100 × 10^(-0.801) ≈ 15.8%. Returns InvalidVal when the
        /// TWA is not valid.
        /// </summary>
        public float GetDose(int ndx)
        {
            float dose = SlmConstants.InvalidVal;
            float crit = GetCritTwa(ndx);
            float lvl = Dose[ndx].critLevel;
            int exchRate = Dose[ndx].exchRate;
            float eRate = GetExchangeRateConstant(exchRate);

            if (SlmLegacy.IsValid(crit))
            {
                dose = (float)(100.0 * Math.Pow(10.0, (crit - lvl) / eRate));
            }

            return dose;
        }

        /// <summary>
        /// Same formula using the stored TWA without the run-time adjustment. TWA 85, critLevel 90
        /// and eRate 10 give 100 × 10^(-0.5) ≈ 31.6%.
        /// </summary>
        public float GetProjectedDose(int ndx)
        {
            float dose = SlmConstants.InvalidVal;
            float lvl = Dose[ndx].critLevel;
            int exchRate = Dose[ndx].exchRate;
            float eRate = GetExchangeRateConstant(exchRate);

            if (SlmLegacy.IsValid(TWA[ndx]))
            {
                dose = (TWA[ndx] - lvl) / eRate;
                dose = (float)(100.0 * Math.Pow(10.0, dose));
            }

            return dose;
        }

        /// <summary>
        /// Adds to Leq the VsqTodB form of the run time as a fraction of the criterion duration.
        /// For example, a four-hour run against an eight-hour criterion uses the ratio 0.5.
        /// </summary>
        public float GetLepd(int ndx)
        {
            float lepd = SlmConstants.InvalidVal;
            float crit = Dose[ndx].critDuration;

            lepd = (float)(RunTime / (crit * SlmConstants.SecondsPerHour));
            lepd = Leq + SlmConvert.VsqTodB(lepd);

            return lepd;
        }

        /// <summary>
        /// Adjusts the stored TWA to the run time: TWA + eRate × log10(RunTime / critDuration
        /// hours). TWA 85, a 4-hour run, an 8-hour criterion and eRate 10 give 85 + 10 × log10(0.5)
        /// ≈ 81.99.
        /// </summary>
        public float GetCritTwa(int ndx)
        {
            float twa = SlmConstants.InvalidVal;
            float hours = Dose[ndx].critDuration;
            int exchRate = Dose[ndx].exchRate;
            float eRate = GetExchangeRateConstant(exchRate);

            if (SlmLegacy.IsValid(TWA[ndx]))
            {
                twa = (float)(Math.Log10(RunTime / (hours * SlmConstants.SecondsPerHour)));
                twa = TWA[ndx] + (eRate * twa);
            }

            return twa;
        }

        /// <summary>
        /// Turns the stored exchange-rate code into the divisor used by the dose formulas.
        /// Serialize stores the archive byte minus 3, so a byte of 4 becomes code 1; in the 4 dB
        /// case that gives (1 + 3) / log10(2) ≈ 13.29. The 3 dB and 6 dB cases use 10 and 20, close
        /// to 3 and 6 divided by log10(2). Unknown codes fall back to 10.
        /// </summary>
        private float GetExchangeRateConstant(int exchRate)
        {
            float eRate = 10.0f;

            switch ((DoseExchangeRate)exchRate)
            {
                case DoseExchangeRate.Ex4dB:
                case DoseExchangeRate.Ex5dB:
                    eRate = (float)((exchRate + 3) / Math.Log10(2.0));
                    break;
                case DoseExchangeRate.Ex6dB:
                    eRate = 20.0f;
                    break;
                default:
                case DoseExchangeRate.Ex3dB:
                    eRate = 10.0f;
                    break;
            }

            return eRate;
        }

        public float GetTimeHistorySamplePeriod()
        {
            return GetTimeHistorySamplePeriod(SamplePeriod);
        }

        /// <summary>
        /// Maps the time-history period setting to seconds. Unlisted values fall back to 1 s, the
        /// same as P1s.
        /// </summary>
        public float GetTimeHistorySamplePeriod(TimeHistoryPeriod period)
        {
            float ret = 1.0f;

            switch (period)
            {
                case TimeHistoryPeriod.P20ms:
                    ret = 0.020f;
                    break;
                case TimeHistoryPeriod.P50ms:
                    ret = 0.050f;
                    break;
                case TimeHistoryPeriod.P100ms:
                    ret = 0.100f;
                    break;
                case TimeHistoryPeriod.P200ms:
                    ret = 0.200f;
                    break;
                case TimeHistoryPeriod.P500ms:
                    ret = 0.500f;
                    break;
                case TimeHistoryPeriod.P1s:
                    ret = 1.0f;
                    break;
                case TimeHistoryPeriod.P2s:
                    ret = 2.0f;
                    break;
                case TimeHistoryPeriod.P5s:
                    ret = 5.0f;
                    break;
                case TimeHistoryPeriod.P10s:
                    ret = 10.0f;
                    break;
                case TimeHistoryPeriod.P15s:
                    ret = 15.0f;
                    break;
                case TimeHistoryPeriod.P20s:
                    ret = 20.0f;
                    break;
                case TimeHistoryPeriod.P30s:
                    ret = 30.0f;
                    break;
                case TimeHistoryPeriod.P1m:
                    ret = 60.0f;
                    break;
                case TimeHistoryPeriod.P2m:
                    ret = 120.0f;
                    break;
                case TimeHistoryPeriod.P5m:
                    ret = 300.0f;
                    break;
                case TimeHistoryPeriod.P10m:
                    ret = 600.0f;
                    break;
                case TimeHistoryPeriod.P15m:
                    ret = 900.0f;
                    break;
                case TimeHistoryPeriod.P20m:
                    ret = 1200.0f;
                    break;
                case TimeHistoryPeriod.P30m:
                    ret = 1800.0f;
                    break;
                case TimeHistoryPeriod.P1h:
                    ret = 3600.0f;
                    break;
                case TimeHistoryPeriod.P24h:
                    ret = 86400.0f;
                    break;
                case TimeHistoryPeriod.P2500us:
                    ret = 0.0025f;
                    break;
                case TimeHistoryPeriod.P5ms:
                    ret = 0.005f;
                    break;
                case TimeHistoryPeriod.P10ms:
                    ret = 0.010f;
                    break;
                default:
                    ret = 1.0f;
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Returns the unit label for a measured quantity under the record's English or SI setting.
        /// For wind, temperature and humidity, the WeatherInt option substitutes the user-entered
        /// WindUnits, ADC1Units and ADC2Units. The barometer is hPa in both systems. Any other
        /// Units value, or an unlisted type, yields an empty string.
        /// </summary>
        public string GetPreferredUnits(UnitType type)
        {
            string units = "";

            switch (Units)
            {
                case UnitConversion.English:
                    switch (type)
                    {
                        case UnitType.Wind:
                            if (WeatherOption == WeatherEnable.WeatherInt)
                            {
                                units = this.WindUnits;
                            }
                            else
                            {
                                units = "mi/h";
                            }

                            break;
                        case UnitType.Temp:
                            if (WeatherOption == WeatherEnable.WeatherInt)
                            {
                                units = this.ADC1Units;
                            }
                            else
                            {
                                units = "°F";
                            }

                            break;
                        case UnitType.Humidity:
                            if (WeatherOption == WeatherEnable.WeatherInt)
                            {
                                units = this.ADC2Units;
                            }
                            else
                            {
                                units = "%RH";
                            }

                            break;
                        case UnitType.Barometer:
                            units = "hPa";
                            break;
                        case UnitType.RainAccum:
                            units = "in";
                            break;
                        case UnitType.RainMaxIntensity:
                            units = "in/hr";
                            break;
                        case UnitType.HailAccum:
                            units = "hits/in²";
                            break;
                        case UnitType.HailMaxIntensity:
                            units = "hits/in²h";
                            break;
                        case UnitType.Altitude:
                            units = "ft";
                            break;
                        default:
                        case UnitType.None:
                            units = "";
                            break;
                    }
                    break;
                case UnitConversion.SI:
                    switch (type)
                    {
                        case UnitType.Wind:
                            if (WeatherOption == WeatherEnable.WeatherInt)
                            {
                                units = this.WindUnits;
                            }
                            else
                            {
                                units = "m/s";
                            }

                            break;
                        case UnitType.Temp:
                            if (WeatherOption == WeatherEnable.WeatherInt)
                            {
                                units = this.ADC1Units;
                            }
                            else
                            {
                                units = "°C";
                            }

                            break;
                        case UnitType.Humidity:
                            if (WeatherOption == WeatherEnable.WeatherInt)
                            {
                                units = this.ADC2Units;
                            }
                            else
                            {
                                units = "%RH";
                            }

                            break;
                        case UnitType.Barometer:
                            units = "hPa";
                            break;
                        case UnitType.RainAccum:
                            units = "mm";
                            break;
                        case UnitType.RainMaxIntensity:
                            units = "mm/hr";
                            break;
                        case UnitType.HailAccum:
                            units = "hits/cm²";
                            break;
                        case UnitType.HailMaxIntensity:
                            units = "hits/cm²h";
                            break;
                        case UnitType.Altitude:
                            units = "m";
                            break;
                        default:
                        case UnitType.None:
                            units = "";
                            break;
                    }
                    break;
            }

            return units;
        }

        /// <summary>
        /// Delegates the numeric conversion to SlmConvert with this record's Units. Labels from
        /// GetPreferredUnits and values from here therefore follow the same setting.
        /// </summary>
        public float ConvertToPreferredUnits(UnitType type, float val)
        {
            return SlmConvert.ConvertToPreferredUnits(Units, type, val);
        }

        public float GetWindyDirPercentage(int ndx)
        {
            WeatherData_t weather = Weather;

            return GetWindyDirPercentage(weather, ndx);
        }

        /// <summary>
        /// Share, in percent, of all wind-direction samples that fell in bin ndx. Bins holding 2
        /// and 6 with the rest empty give 75 for the second bin. Returns 0 for an empty total, an
        /// empty bin, or an ndx at or beyond WindDirStatsBins.
        /// </summary>
        public float GetWindyDirPercentage(WeatherData_t weather, int ndx)
        {
            float ret = 0.0f;
            uint totalData = 0;

            if (ndx < SlmConstants.WindDirStatsBins)
            {
                for (int i = 0; i < SlmConstants.WindDirStatsBins; i++)
                {
                    totalData += weather.WindDirStats[i];
                }

                if (weather.WindDirStats[ndx] > 0 && totalData > 0)
                {
                    ret = (((float)weather.WindDirStats[ndx] / (float)totalData) * 100.0f);
                }
            }

            return ret;
        }

        /// <summary>
        /// Builds frequency labels for either third-octave or full-octave display from the
        /// third-octave label tables. When bins equals ThirdOctaveBins, every label is taken. For
        /// any other count, the walk starts at index 1 and takes every third label. Labels beyond
        /// what the source holds stay null.
        /// </summary>
        public string[] GetObaFrequencyLabels(int bins, LabelFormat labelFormat, bool localize = true)
        {
            string[] labels = new string[bins];
            string[] srcLabels = new string[SlmConstants.ThirdOctaveBins];

            switch (labelFormat)
            {
                case LabelFormat.NoHz:
                    srcLabels = SlmConstants.ObaFrequency;
                    break;
                case LabelFormat.WithHz:
                    srcLabels = SlmConstants.ObaFrequencyHz;
                    break;
                case LabelFormat.Abreviated:
                    srcLabels = SlmConstants.ObaFrequencyAbreviated;
                    break;
                default:
                    srcLabels = SlmConstants.ObaFrequency;
                    break;
            }

            var invariant = System.Globalization.CultureInfo.InvariantCulture.NumberFormat;
            var current = System.Globalization.CultureInfo.CurrentCulture.NumberFormat;

            // Only localize the values if the characters are different:
            // Label splitting relies on a known separator (Ex: SelmeVex expects '.') so the labels must be in an invariant format.
            // For consistency, this is done when the separator is the same; otherwise each label must be manually localized.
            localize = localize && (invariant.NumberDecimalSeparator != current.NumberDecimalSeparator);

            // For a request of 3 full-octave bins, the labels come from source indices 1, 4 and 7.
            int x, xInc;
            x = (SlmConstants.ThirdOctaveBins == bins) ? 0 : 1;
            xInc = (SlmConstants.ThirdOctaveBins == bins) ? 1 : 3;

            for (int i = x, j = 0; i < SlmConstants.ThirdOctaveBins && j < bins; j++)
            {
                // Only the decimal separator is swapped, so the digits stay as stored. When the
                // separators already match, localize was forced false above and the source string
                // is used unchanged.
                labels[j] = localize ? srcLabels[i].Replace(invariant.NumberDecimalSeparator, current.NumberDecimalSeparator) : srcLabels[i];
                i += xInc;
            }

            return labels;
        }

        /// <summary>
        /// The base throws, so every record export and file summary of an SLM record failed; its
        /// metric is the overall Leq, labelled as the meter view models label it.
        /// </summary>
        public override string GetMetricType() => "dB (Leq)";
        public override float GetMetricValue() => Leq;

        public override string GetFullModelString()
        {
            return GetFullModelString(this.MeterType);
        }

        /// <summary>
        /// Maps a meter type to its display name. Unknown and unlisted types give an empty string.
        /// </summary>
        public string GetFullModelString(MeterType meterType)
        {
            string model = string.Empty;

            switch (meterType)
            {
                case Legacy.MeterType.M831C:
                    model = "SoundAdvisor™ Model 831C";
                    break;
                case Legacy.MeterType.M831:
                    model = "Model 831";
                    break;
                case Legacy.MeterType.LxT:
                    model = "SoundTrack LxT®";
                    break;
                case Legacy.MeterType.LxTse:
                    model = "SoundExpert® LxT";
                    break;
                case Legacy.MeterType.HVM200:
                    model = "HVM200";
                    break;
                case Legacy.MeterType.HVM100:
                    model = "HVM100";
                    break;
                default:
                case Legacy.MeterType.Unknown:
                    model = string.Empty;
                    break;
            }

            return model;
        }

        /// <summary>
        /// True as soon as any of the first NumLnStatBins bins holds a positive count; a null table
        /// counts as invalid. GetLn and IsStatisticsAvailable both depend on this check.
        /// </summary>
        public bool IsLnTableValid()
        {
            bool valid = false;

            if (LnInfo.lnTable != null)
            {
                for (int i = 0; i < SlmConstants.NumLnStatBins && !valid; i++)
                {
                    if (LnInfo.lnTable[i] > 0)
                    {
                        valid = true;
                    }
                }
            }

            return valid;
        }

        /// <summary>
        /// Compares the start of Model, ignoring case. Model must not be null, which the
        /// constructor ensures by setting it to an empty string.
        /// </summary>
        public bool Is831()
        {
            return Model.StartsWith("831", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Adds a minimum-firmware check against FWVersion, which Serialize reads from the archive
        /// as a float.
        /// </summary>
        public bool Is831(float ver)
        {
            return (Is831() && FWVersion >= ver);
        }

        public bool IsLxT()
        {
            return Model.StartsWith("LxT", StringComparison.OrdinalIgnoreCase);
        }

        public bool IsLxT(float ver)
        {
            return (IsLxT() && FWVersion >= ver);
        }

        /// <summary>
        /// True if at least one of full and third octave has both its purchase bit set and a
        /// non-zero bandwidth in the loaded spectra block.
        /// </summary>
        public bool IsObaAvailable()
        {
            bool val = false;

            val = ((((PurOptions & (uint)PurchasedOption.FullOctave) > 0) && (FullOctaveSpectra.bandWidth > 0)) ||
                    (((PurOptions & (uint)PurchasedOption.ThirdOctave) > 0) && (ThirdOctaveSpectra.bandWidth > 0)));

            return val;
        }

        /// <summary>
        /// SpectralLns.Length counts every element of the two-dimensional array (bands × columns).
        /// A single band of NumStatBins columns is therefore enough to pass.
        /// </summary>
        public bool IsSpectralLnAvailable()
        {
            bool avail = true;

            if (SpectralLns == null)
                avail = false;
            else if (SpectralLns.Length < SlmConstants.NumStatBins)
                avail = false;

            return avail;
        }

        public bool IsMeasSpectralLnAvailable()
        {
            return (MeasSpectralLn > 0);
        }

        public bool IsStatisticsAvailable()
        {
            bool avail = false;

            if (IsLnTableValid() == true)
            {
                avail = true;
            }

            return avail;
        }

        public bool IsTimeHistoryAvailable()
        {
            bool avail = false;

            if (GetTimeHistoryCount() > 0)
                avail = true;

            return avail;
        }

        /// <summary>
        /// Counts the records held by the time-history manager that Serialize loaded.
        /// </summary>
        public int GetTimeHistoryCount()
        {
            return THMngr.THRecs.Count;
        }

        public bool IsMeasurementHistoryAvailable()
        {
            bool avail = false;

            if (Intervals.Count > 0)
                avail = true;

            return avail;
        }

        public bool IsEventHistoryAvailable()
        {
            bool avail = false;

            if (Events.Count > 0)
                avail = true;

            return avail;
        }

        public bool IsEventTimeHistoryAvailable()
        {
            bool avail = false;

            if (GetEventTimeHistoryCount() > 0)
                avail = true;

            return avail;
        }

        /// <summary>
        /// Sums sample counts over all events, so a single event with samples is enough for
        /// IsEventTimeHistoryAvailable.
        /// </summary>
        public int GetEventTimeHistoryCount()
        {
            int count = 0;

            for (int i = 0; i < Events.Count; i++)
            {
                count += Events[i].ETHData.NumSamples;
            }

            return count;
        }

        /// <summary>
        /// Requires the NF30 statistics purchase bit and an octave-band setting that includes third
        /// octaves, either Both or ThirdOctave.
        /// </summary>
        public bool IsFrenchNf30Active()
        {
            bool activeFrNf30 = false;

            if ((PurOptions & (uint)PurchasedOption.NF30Stats) > 0)
            {
                if (ObaBandWidth == ObaBandwidth.Both || ObaBandWidth == ObaBandwidth.ThirdOctave)
                {
                    activeFrNf30 = true;
                }
            }

            return activeFrNf30;
        }

        /// <summary>
        /// Only records whose model passes Is831 qualify, and then only when EnvPreampInfo reports
        /// one of the four listed preamp model numbers.
        /// </summary>
        public bool IsOutdoorPreampAvailable()
        {
            bool avail = false;

            if (this.Is831())
            {
                if ((EnvPreampInfo.modelnum == (uint)Preamp.M426) ||
                    (EnvPreampInfo.modelnum == (uint)Preamp.M2102) ||
                    (EnvPreampInfo.modelnum == (uint)Preamp.M2103) ||
                    (EnvPreampInfo.modelnum == (uint)Preamp.M8451))
                {
                    avail = true;
                }
            }

            return avail;
        }

        /// <summary>
        /// Scans every type row and entry and stops at the first non-zero calibrationDate. Zero
        /// dates mark unused entries.
        /// </summary>
        public bool IsValidCalHistoryAvailable()
        {
            bool avail = false;

            for (int i = 0; i < SlmConstants.CalTypes && !avail; i++)
            {
                for (int j = 0; j < SlmConstants.CalHists && !avail; j++)
                {
                    avail = CalData[i][j].calibrationDate != 0;
                }
            }

            return avail;
        }

        /// <summary>
        /// Same test over the single calibration-check history, stopping at the first dated entry.
        /// </summary>
        public bool IsValidCalCheckHistoryAvailable()
        {
            bool avail = false;

            for (int i = 0; i < SlmConstants.CalHists && !avail; i++)
            {
                avail = CalCheckHistory.data[i].calibrationDate != 0;
            }

            return avail;
        }

        /// <summary>
        /// Needs both the history setting enabled and at least one loaded history spectrum.
        /// </summary>
        public bool IsFftHistoryAvailable()
        {
            bool isFFTHistoryAvailable = false;

            if (MeasHistEnabled > 0 && FftHistory.Count > 0)
            {
                isFFTHistoryAvailable = true;
            }

            return isFFTHistoryAvailable;
        }

        public bool IsFftTonalityAvailable()
        {
            bool avail = false;

            if (FftTonality != FftTonalityStandard.None)
            {
                avail = true;
            }

            return avail;
        }

        /// <summary>
        /// Samples in either the external-voltage or the internal-temperature statistic are enough.
        /// </summary>
        public bool IsSystemMetricsAvailable()
        {
            bool avail = false;

            if (SystemMetrics.ExternalVolts.count > 0 || SystemMetrics.InternalTemp.count > 0)
                avail = true;

            return avail;
        }

        /// <summary>
        /// Points each CalData row at the data array inside the matching CalHistory type, so
        /// CalData and CalHistory then share those arrays. Serialize calls this only when the
        /// history block was present.
        /// </summary>
        public void InitCalHistoryData()
        {
            for (int i = 0; i < SlmConstants.CalTypes; i++)
            {
                CalData[i] = CalHistory.type[i].data;
            }
        }

        /// <summary>
        /// Reports a calibration scale and its difference from a standard level. A scale magnitude
        /// above 1000 is treated as invalid: scale becomes InvalidVal and diff stays 0. Otherwise a
        /// scale of 94.2 against 94.0 gives a diff of about 0.2.
        /// </summary>
        public void GetEACalCheck(CalData2_t calData, float stdLevel, ref float scale, ref float diff)
        {
            scale = calData.calibrationScale;
            diff = 0.0f;

            if (Math.Abs(scale) > 1000.0f)
            {
                scale = SlmConstants.InvalidVal;
            }
            else
            {
                diff = scale - stdLevel;
            }
        }

        /// <summary>
        /// Finds the calibration in effect before the measurement started. The session log comes
        /// first: the latest calibration-change record dated before StartTime becomes a Calibration
        /// flagged SessionLog. Otherwise the first type whose first entry matches the preamp type
        /// is searched, and its first entry in array order dated above zero and before StartTime is
        /// used. If nothing matches, a default Calibration is returned.
        /// </summary>
        public override Calibration GetPreCalData(bool skipSessionLog = false)
        {
            RunRecord recPre = null;
            string preampName;
            string serialNumber;
            int iRec;
            RunRecord rcd;

            //PreStartCal
            for (iRec = 0; !skipSessionLog && iRec < SessionLog.RunRecords.Count; iRec++)
            {
                rcd = SessionLog.RunRecords[iRec];
                // Keeps the newest qualifying record, since a later RecordDate replaces the
                // candidate. With calibration changes at 100 and 180 and a start at 200, the one
                // at 180 is used.
                if ((ActionCause.ActionCalChange == rcd.Type) && (rcd.RecordDate < StartTime))
                {
                    if (recPre != null)
                    {
                        if (recPre.RecordDate < rcd.RecordDate)
                        {
                            recPre = rcd;
                        }
                    }
                    else
                    {
                        recPre = rcd;
                    }
                }
            }

            // An empty PreampName falls back to the name derived from the meter type and the
            // preamp type.
            preampName = string.IsNullOrEmpty(PreampName) ? SlmLegacy.GetPreampName(MeterType, NFPreampType) : PreampName;
            serialNumber = string.Format("{0:0000000}", SerialNumberStr);

            Calibration preCal = new Calibration();

            if (recPre != null)
            {
                preCal.CalibrationType = CalibrationType.Normal;
                preCal.PreampType = NFPreampType;
                preCal.PreampName = preampName;
                preCal.MeterModel = Model;
                preCal.SerialNumber = serialNumber;
                preCal.CalibrationDate = (uint)recPre.RecordDate;
                preCal.CalibrationOffset = (float)recPre.Data;
                preCal.SessionLog = true;
            }
            else
            {
                bool foundPre = false;
                bool foundDate = false;

                // Only the first type row whose first entry matches NFPreampType is searched.
                // foundPre stops the outer loop even when that row holds no suitable date.
                for (int i = 0; i < SlmConstants.CalTypes && !foundPre; i++)
                {
                    if (CalData[i][0].preampType == NFPreampType)
                    {
                        foundPre = true;

                        for (int j = 0; j < SlmConstants.CalHists && !foundDate; j++)
                        {
                            CalData2_t calDataItem = CalData[i][j];
                            if ((calDataItem.calibrationDate > 0) &&
                                (calDataItem.calibrationDate < StartTime))
                            {
                                foundDate = true;
                                preCal = new Calibration(CalibrationType.Normal, preampName, Model, serialNumber,
                                                            calDataItem, 0.0f, false);
                            }
                        }
                    }
                }
            }

            return preCal;
        }

        /// <summary>
        /// Finds the calibration in effect after the measurement ended. The session log comes
        /// first, with the earliest calibration-change record dated after EndTime. Otherwise the
        /// history row for the current preamp type is walked in array order. Entries dated after
        /// EndTime are remembered, and the first entry dated at or before EndTime ends the walk and
        /// selects the last remembered later-dated entry.
        /// </summary>
        public Calibration GetPostCalData()
        {
            RunRecord recPost = null;
            string preampName;
            string serialNumber;
            int iRec;
            RunRecord rcd;

            for (iRec = 0; iRec < SessionLog.RunRecords.Count; iRec++)
            {
                rcd = SessionLog.RunRecords[iRec];
                if ((ActionCause.ActionCalChange == rcd.Type) && (rcd.RecordDate > EndTime))
                {
                    if (recPost != null)
                    {
                        // Keeps the earliest qualifying record, since a smaller RecordDate
                        // replaces the candidate.
                        if (recPost.RecordDate > rcd.RecordDate)
                        {
                            recPost = rcd;
                        }
                    }
                    else
                    {
                        recPost = rcd;
                    }
                }
            }

            preampName = string.IsNullOrEmpty(PreampName) ? SlmLegacy.GetPreampName(MeterType, NFPreampType) : PreampName;
            serialNumber = string.Format("{0:0000000}", SerialNumberStr);

            Calibration postCal = new Calibration();

            if (recPost != null)
            {
                postCal.CalibrationType = CalibrationType.Normal;
                postCal.PreampType = NFPreampType;
                postCal.PreampName = preampName;
                postCal.MeterModel = Model;
                postCal.SerialNumber = serialNumber;
                postCal.CalibrationDate = (uint)recPost.RecordDate;
                postCal.CalibrationOffset = (float)recPost.Data;
                postCal.SessionLog = true;
            }
            else
            {
                bool foundPost = false;
                bool foundDate = false;
                bool findPrevPost = false;

                int nPrevndx = 0;//Previous Post ndx

                for (int i = 0; i < SlmConstants.CalTypes && !foundPost; i++)
                {
                    if (CalData[i][0].preampType == NFPreampType)
                    {
                        foundPost = true;

                        CalData2_t calDataItem = default(CalData2_t);
                        for (int j = 0; j < SlmConstants.CalHists && !foundDate; j++)
                        {
                            calDataItem = CalData[i][j];
                            // Take entries dated 300, 200 and 100 with EndTime 150. 300 and 200
                            // fall after the end, so nPrevndx becomes 1; 100 ends the walk, and
                            // the entry dated 200 is returned. If no dated entry is at or before
                            // EndTime, the walk never ends early and the default Calibration is
                            // returned.
                            if (calDataItem.calibrationDate > 0)
                            {
                                if (EndTime < calDataItem.calibrationDate)
                                {
                                    nPrevndx = j;
                                    findPrevPost = true;
                                }
                                else
                                {
                                    foundDate = true;

                                    if (findPrevPost)
                                    {
                                        postCal = new Calibration(CalibrationType.Normal, preampName, Model, serialNumber,
                                                                        CalData[i][nPrevndx], 0.0f, false);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return postCal;
        }

        public override string GetMicrophoneInfo()
        {
            string microphoneInfo = string.Empty;
            // Clamps the preamp type to 0 through MaxMicInfoIndex, sending negative or larger
            // values to the last slot, then reads that slot of the microphone table in the system
            // settings.
            int ndx = NFPreampType >= 0 && (int)NFPreampType <= MaxMicInfoIndex ? (int)NFPreampType : MaxMicInfoIndex;

            microphoneInfo = SysProperties.MicrophoneInfo[ndx].data;

            return microphoneInfo;
        }

        public Rt60Bandwidth GetRT60Bandwidth()
        {
            return Rt60Bandwidth;
        }
        /// <summary>
        /// The RT60 getters forward either to P1.Rx.T2 or to an explicit MeasureRt60 passed in. The
        /// parameterless forms read the loaded record's data.
        /// </summary>
        public uint GetRT60TotalCount()
        {
            return P1.Rx.T2.TotalCount;
        }
        public uint GetRT60AverageCount()
        {
            return P1.Rx.T2.AverageCount;
        }
        public uint GetRT60Positions()
        {
            return P1.Rx.T2.Positions;
        }
        public int GetRT60DecaysPerPosition(int nDx)
        {
            return P1.Rx.T2.GetDecaysPerPosition(nDx);
        }
        /// <summary>
        /// Smallest decay count over all positions, starting from MaxDecaysPerPosition; zero
        /// positions give 0. GetRT60MeasurementGrade uses it to choose between the two unqualified
        /// third-octave grades.
        /// </summary>
        public int GetRT60LeastDecaysFromPositions()
        {
            int least = SlmConstants.MaxDecaysPerPosition;
            int decays = 0;
            uint positions = 0;

            positions = GetRT60Positions();
            if (positions == 0)
            {
                least = 0;
            }

            for (int i = 0; i < positions; i++)
            {
                decays = GetRT60DecaysPerPosition(i);
                if (least > decays)
                {
                    least = decays;
                }
            }

            return least;
        }

        public int GetRT60SampleCount()
        {
            return P1.Rx.T2.SampleCount;
        }
        public float GetRT60Data(Rt60RecType id, int bin, Rt60Method method)
        {
            return GetRT60Data(P1.Rx.T2, id, bin, method);
        }
        public float GetRT60Data(MeasureRt60 t2, Rt60RecType id, int bin, Rt60Method rt60Method)
        {
            return t2.GetData(id, bin, rt60Method);
        }
        public float GetRT60SampleTime(int ndx)
        {
            return GetRT60SampleTime(Rt60SamplePeriod, ndx);
        }
        public float GetRT60SampleTime(Rt60SamplePeriod period, int ndx)
        {
            return GetRT60SampleTime(P1.Rx.T2, period, ndx);
        }
        public float GetRT60SampleTime(MeasureRt60 t2, Rt60SamplePeriod period, int ndx)
        {
            return t2.GetSampleTime(period, ndx);
        }
        public float GetRT60SamplePeriod()
        {
            return GetRT60SamplePeriod(Rt60SamplePeriod);
        }
        public float GetRT60SamplePeriod(Rt60SamplePeriod period)
        {
            return GetRT60SamplePeriod(P1.Rx.T2, period);
        }
        public float GetRT60SamplePeriod(MeasureRt60 t2, Rt60SamplePeriod period)
        {
            return t2.GetSamplePeriod(period);
        }
        public float GetRT60SampleData(int ndx, int bin)
        {
            return GetRT60SampleData(P1.Rx.T2, ndx, bin);
        }
        public float GetRT60SampleData(MeasureRt60 t2, int ndx, int bin)
        {
            return t2.GetSampleData(ndx, bin);
        }
        public string GetRT60DataAsString(Rt60RecType id, int bin, Rt60Method method)
        {
            return GetRT60DataAsString(P1.Rx.T2, id, bin, method);
        }
        public string GetRT60DataAsString(MeasureRt60 t2, Rt60RecType id, int bin, Rt60Method method)
        {
            return t2.GetDataAsString(id, bin, method);
        }
        public string GetRT60SampleTimeAsString(int row)
        {
            return GetRT60SampleTimeAsString(this.Rt60SamplePeriod, row);
        }
        public string GetRT60SampleTimeAsString(Rt60SamplePeriod period, int row)
        {
            return GetRT60SampleTimeAsString(P1.Rx.T2, period, row);
        }
        public string GetRT60SampleTimeAsString(MeasureRt60 t2, Rt60SamplePeriod period, int row)
        {
            // Sample times are formatted with four decimals here and sample data with one, both in
            // the current culture.
            return string.Format("{0:F4}", GetRT60SampleTime(t2, period, row));
        }
        public string GetRT60SampleDataAsString(int row, int bin)
        {
            return GetRT60SampleDataAsString(P1.Rx.T2, row, bin);
        }
        public string GetRT60SampleDataAsString(MeasureRt60 t2, int row, int bin)
        {
            return string.Format("{0:F1}", GetRT60SampleData(t2, row, bin));
        }
        public string GetRT60SamplePeriodAsString(bool incUnits = true)
        {
            return GetRT60SamplePeriodAsString(Rt60SamplePeriod, incUnits);
        }
        public string GetRT60SamplePeriodAsString(Rt60SamplePeriod period, bool incUnits = true)
        {
            return GetRT60SamplePeriodAsString(P1.Rx.T2, period, incUnits);
        }
        public string GetRT60SamplePeriodAsString(MeasureRt60 t2, Rt60SamplePeriod period, bool incUnits = true)
        {
            return t2.GetSamplePeriodString(period, incUnits);
        }
        public string GetRT60TriggerSourceAsString()
        {
            return GetRT60TriggerSourceAsString(Rt60TriggerSource);
        }
        public string GetRT60TriggerSourceAsString(Frequency source)
        {
            return SlmConstants.GetGenericStringValue(SlmConstants.SourceFrequency, (int)source, true);
        }

        public string GetRT60TriggerMethodAsString()
        {
            return GetRT60TriggerMethodAsString(Rt60TriggerMethod);
        }
        public string GetRT60TriggerMethodAsString(Rt60Method method)
        {
            return method.ToString();
        }
        public string GetRT60NoiseSourceAsString()
        {
            return GetRT60NoiseSourceAsString(Rt60NoiseType);
        }
        /// <summary>
        /// Off is reported as External, and any other noise type as its enum name.
        /// </summary>
        public string GetRT60NoiseSourceAsString(Rt60NoiseType source)
        {
            string ret = "External";

            if (source != Rt60NoiseType.Off)
            {
                ret = source.ToString();
            }

            return ret;
        }
        public string GetRT60BandwidthAsString()
        {
            return GetRT60BandwidthAsString(P1.Rx.T2);
        }
        public string GetRT60BandwidthAsString(MeasureRt60 t2)
        {
            return t2.GetBandwidthAsString();
        }
        public Rt60QualityIndicator GetRT60Quality(Rt60RecType id, int bin, Rt60Method method)
        {
            return GetRT60Quality(P1.Rx.T2, id, bin, method);
        }
        public Rt60QualityIndicator GetRT60Quality(MeasureRt60 t2, Rt60RecType id, int bin, Rt60Method method)
        {
            return t2.GetQualityIndicator(id, bin, method);
        }
        /// <summary>
        /// Builds a column header from the table entry for id: the name, then an optional :T20 or
        /// :T30 suffix for those types, then the units in parentheses when the table gives any. For
        /// the frequency column with units off and Tn on, the name is cut to four characters plus a
        /// period and units are forced on instead. That name must therefore be at least four
        /// characters long.
        /// </summary>
        public string GetRT60ColumnName(Rt60RecType id, bool addUnits = true, bool addTn = false)
        {
            Rt60ColInfo_t info = SlmConstants.GetRt60ColumnInfo(id);
            string columnName = info.str;
            if ((id == Rt60RecType.Freq) && (addUnits == false) && (addTn == true))
            {
                columnName = info.str.Substring(0, 4) + ".";
                addUnits = true;
                addTn = false;
            }

            string units = "";
            if (info.units.Length > 0)
            {
                units = string.Format(" ({0})", info.units);
            }
            string colTn = "";

            switch (id)
            {
                case Rt60RecType.BtT20:
                case Rt60RecType.CoT20:
                case Rt60RecType.CuT20:
                case Rt60RecType.SdT20:
                    colTn = ":T20";
                    break;
                case Rt60RecType.BkT20:
                    colTn = ":T20";
                    units.Trim();
                    break;
                case Rt60RecType.BtT30:
                case Rt60RecType.CoT30:
                case Rt60RecType.CuT30:
                case Rt60RecType.SdT30:
                    colTn = ":T30";
                    break;
                case Rt60RecType.BkT30:
                    colTn = ":T30";
                    units.Trim();
                    break;
                default:
                    colTn = "";
                    break;
            }

            if (addTn == true)
                columnName += colTn;

            if (addUnits == true)
                columnName += units;

            return columnName;
        }

        /// <summary>
        /// Finds the IsoGrades row for a grade. The grade's numeric value is tried first as the row
        /// index; if that row holds another grade, the table is searched, and a grade not found
        /// gives IsoGrades.Length. A value outside the table range is returned unchanged, so
        /// callers that index IsoGrades need a grade present in the table.
        /// </summary>
        public int GetRT60GradeIndex(Rt60MeasurementGrade gradeId)
        {
            int nDx = (int)gradeId;
            if ((nDx >= 0) && (nDx < SlmConstants.IsoGrades.Length))
            {
                if (SlmConstants.IsoGrades[nDx].id != gradeId)
                {
                    nDx = 0;
                    for (; nDx < SlmConstants.IsoGrades.Length; nDx++)
                    {
                        if (SlmConstants.IsoGrades[nDx].id == gradeId)
                        {
                            break;  // found it
                        }
                    }
                }
            }

            return nDx;
        }

        /// <summary>
        /// Counts positions with at least the grade's required decays, and sets minDecays to the
        /// fewest decays among those positions. minDecays stays at MaxDecaysPerPosition when none
        /// qualify. The loop also stops after MaxDecaysPerPosition positions.
        /// </summary>
        public int GetRT60QualifiedPositions(Rt60MeasurementGrade gradeId, ref int minDecays)
        {

            uint positions = 0;
            int checkForDecays = 1;
            int qualifiedPositions = 0;
            int decays = 0;
            int gradeNdx = 0;

            gradeNdx = GetRT60GradeIndex(gradeId);
            checkForDecays = SlmConstants.IsoGrades[gradeNdx].decays;
            positions = GetRT60Positions();

            minDecays = SlmConstants.MaxDecaysPerPosition;

            for (int i = 0; i < positions && i < SlmConstants.MaxDecaysPerPosition; i++)
            {
                decays = GetRT60DecaysPerPosition(i);
                if (decays >= checkForDecays)
                {
                    qualifiedPositions++;
                    if (decays < minDecays)
                    {
                        minDecays = decays;
                    }
                }
            }

            return qualifiedPositions;
        }

        /// <summary>
        /// Picks the best grade the loaded RT60 data meets. The walk starts at Precision12x3
        /// (Survey for the interrupted method) and steps through the grade enum in declared order
        /// until a grade qualifies or the setting stops being Ok. The declared order of
        /// Rt60MeasurementGrade and Frequency values is therefore part of the logic. The qualifying
        /// positions, decays and conflict state are returned through the ref parameters.
        /// </summary>
        public Rt60MeasurementGrade GetRT60MeasurementGrade(ref int qualPositions, ref int qualDecays, ref Rt60GradeSetting settingId)
        {
            Rt60MeasurementGrade gradeId = Rt60MeasurementGrade.Unqualified;
            Rt60MeasurementGrade gradeIdAlt = Rt60MeasurementGrade.Unqualified;
            Rt60MeasurementGrade gradeIdFirst = Rt60MeasurementGrade.Unqualified;
            Rt60Bandwidth bandwidth = Rt60Bandwidth.Off;
            Frequency loFreqNdx = Frequency.Freq_Invalid;
            Frequency hiFreqNdx = Frequency.Freq_Invalid;
            int qualPosAlt = 0;
            int qualDecAlt = 0;
            int gradeNdx = 0;
            bool qualified = false;

            bandwidth = GetRT60Bandwidth();
            settingId = Rt60GradeSetting.Ok;

            // gradeIdAlt marks the last fallback grade: Survey for full octave, Engineering12x1
            // otherwise. In third octave, reaching it with too few positions still yields one of
            // the unqualified third-octave grades.
            gradeIdAlt = Rt60MeasurementGrade.Engineering12x1;
            if (Rt60Bandwidth.FullOctave == bandwidth)
            {
                gradeIdAlt = Rt60MeasurementGrade.Survey;
            }

            gradeId = Rt60MeasurementGrade.Precision12x3;
            if (Rt60Method.Interrupted == Rt60TriggerMethod)
            {
                gradeId = Rt60MeasurementGrade.Survey;
            }

            do
            {
                loFreqNdx = Frequency.Freq_Invalid;
                hiFreqNdx = Frequency.Freq_Invalid;

                gradeNdx = GetRT60GradeIndex(gradeId);

                if (Rt60Bandwidth.FullOctave == bandwidth)
                {
                    loFreqNdx = SlmConstants.IsoGrades[gradeNdx].loOctave;
                    hiFreqNdx = SlmConstants.IsoGrades[gradeNdx].hiOctave;
                }
                else //3RD_OCTAVE == bandwidth
                {
                    // The interrupted method is not graded in third octave. The setting becomes
                    // NotApplicable and the grade InvalBand, and the settings check below then
                    // ends the walk at once.
                    if (Rt60Method.Interrupted == Rt60TriggerMethod)
                    {
                        settingId = Rt60GradeSetting.NotApplicable;
                        gradeId = Rt60MeasurementGrade.InvalBand;
                    }

                    // Band limits are looked up only for real grades below InvalFreq.
                    if ((int)gradeId < (int)Rt60MeasurementGrade.InvalFreq)
                    {
                        loFreqNdx = SlmConstants.IsoGrades[gradeNdx].loThird;
                        hiFreqNdx = SlmConstants.IsoGrades[gradeNdx].hiThird;
                    }
                }

                qualPositions = 0;
                qualDecays = 0;
                qualPositions = GetRT60QualifiedPositions(gradeId, ref qualDecays);

                if (Rt60GradeSetting.Ok == settingId)
                {
                    // A grade qualifies when enough positions meet its decay count. The first
                    // qualifying grade and its counts are kept for the conflict case.
                    if (qualPositions >= SlmConstants.IsoGrades[gradeNdx].srcMicPos)
                    {
                        qualified = true;
                        if (Rt60MeasurementGrade.Unqualified == gradeIdFirst)
                        {
                            gradeIdFirst = gradeId;
                            qualPosAlt = qualPositions;
                            qualDecAlt = qualDecays;
                        }
                    }
                    else if ((Rt60Bandwidth.ThirdOctave == bandwidth) && (gradeId == gradeIdAlt))
                    {
                        qualified = true;
                        gradeId = Rt60MeasurementGrade.Unqualified3rdOctave12x1;
                        // More than one decay at every position selects the 6x2 variant; otherwise
                        // the 12x1 variant is used.
                        if (GetRT60LeastDecaysFromPositions() > 1)
                        {
                            gradeId = Rt60MeasurementGrade.Unqualified3rdOctave6x2;
                        }
                        gradeIdFirst = gradeId;
                    }

                    if (qualified)
                    {
                        // The configured LoBand to HiBand must cover the grade's band range. In
                        // full octave a failing grade is dropped and the walk continues, unless it
                        // has reached gradeIdAlt or beyond; then the setting becomes Conflict and
                        // the walk ends. In third octave the grade is relabelled to an InvalFreq
                        // variant and returned.
                        if ((loFreqNdx >= LoBand) && (hiFreqNdx <= HiBand))
                        {
                            qualified = true;
                        }
                        else
                        {
                            if (Rt60Bandwidth.FullOctave == bandwidth)
                            {
                                qualified = false;
                                if (gradeId >= gradeIdAlt)
                                {
                                    settingId = Rt60GradeSetting.Conflict;
                                }
                            }
                            else if (Rt60MeasurementGrade.Unqualified3rdOctave12x1 == gradeId)
                            {
                                gradeId = Rt60MeasurementGrade.InvalFreq3rdOctave12x1;
                            }
                            else
                            {
                                gradeId = Rt60MeasurementGrade.InvalFreq3rdOctave6x2;
                            }
                        }
                    }
                }

                if ((qualified) || (Rt60GradeSetting.Ok != settingId))
                {
                    break;
                }

                // Relies on consecutive enum values. The walk ends at InvalBand when no grade has
                // qualified.
                gradeId = gradeId + 1;

            } while (gradeId < Rt60MeasurementGrade.InvalBand);

            // When the final grade is Unqualified and the band setting falls outside the last
            // range looked up, InvalFreq is reported instead.
            if (Rt60MeasurementGrade.Unqualified == gradeId)
            {
                if ((LoBand > loFreqNdx) || (hiFreqNdx > HiBand))
                {
                    gradeId = Rt60MeasurementGrade.InvalFreq;
                }
            }

            // A conflict reports the first grade that did qualify, with its position and decay
            // counts, instead of the grade the walk stopped on.
            if (Rt60GradeSetting.Conflict == settingId)
            {
                gradeId = gradeIdFirst;
                qualPositions = qualPosAlt;
                qualDecays = qualDecAlt;
            }

            return gradeId;
        }

        /// <summary>
        /// The FFT getters read the overall spectrum that Serialize loaded. The span, line-count,
        /// window and run-mode getters pass this record's settings to FftOverall to be decoded.
        /// </summary>
        public uint GetFftFlags()
        {
            return FftOverall.Flags;
        }
        public uint GetFftTimeSeconds()
        {
            return FftOverall.StartTimeSeconds;
        }
        public uint GetFftTimeMicro()
        {
            return FftOverall.StartTimeMicro;
        }
        public float GetFftDuration()
        {
            return FftOverall.Duration;
        }
        public int GetFftCount()
        {
            return FftOverall.FftCount;
        }
        public int GetFftOverloadCount()
        {
            return FftOverall.OverloadCount;
        }
        public float GetFftOverloadDuration()
        {
            return FftOverall.OverloadDuration;
        }
        /// <summary>
        /// convert chooses the form in which FftOverall returns the level; it defaults to dB.
        /// </summary>
        public float GetFftLeq(VsqConvert convert = VsqConvert.VsqAsdB)
        {
            return FftOverall.GetLeq(convert);
        }
        public float GetFftLpeak(VsqConvert convert = VsqConvert.VsqAsdB)
        {
            return FftOverall.GetLpeak(convert);
        }
        public uint GetFftArraySize()
        {
            return FftOverall.ArraySize;
        }
        public float GetFftData(FftLevel levelId, int ndx, VsqConvert convert = VsqConvert.VsqAsdB)
        {
            return FftOverall.GetData(levelId, ndx, convert);
        }
        public int GetFftFrequencySpan()
        {
            return FftOverall.GetFrequencySpan(FftFreqSpan);
        }
        public int GetFftNumLines()
        {
            return FftOverall.GetNumLines(FftLines);
        }
        public float GetFftResolution()
        {
            return FftOverall.GetResolution();
        }
        public string GetFftWindowString()
        {
            return FftOverall.GetWindowAsString(FftWindow);
        }
        public string GetFftRunModeString()
        {
            return FftOverall.GetRunModeAsString(FftRunMode);
        }
        public float GetFftToneSeekDelta()
        {
            return GetFftToneSeekDelta(ToneSeekDelta);
        }
        /// <summary>
        /// Tone-seek, regression-range and window-correction values come from SlmConstants lookup
        /// tables, indexed by the setting's integer value.
        /// </summary>
        public float GetFftToneSeekDelta(FftToneSeekDelta delta)
        {
            return SlmConstants.GetGenericFloatValue(SlmConstants.FftToneSeekDeltaLookup, (int)delta);
        }
        public float GetFftRegressionRange()
        {
            return GetFftRegressionRange(RegressionRange);
        }
        public float GetFftRegressionRange(FftRegressionRange range)
        {
            return SlmConstants.GetGenericFloatValue(SlmConstants.FftRegressionRangeLookup, (int)range);
        }
        public float GetFftWindowCorrection()
        {
            return GetFftWindowCorrection(FftWindow);
        }
        public float GetFftWindowCorrection(FftWindow window)
        {
            return SlmConstants.GetGenericFloatValue(SlmConstants.FftWindowLookup, (int)window);
        }

        public float GetFrequencyFromLine(int line)
        {
            float freq = 0;
            int total = GetFftNumLines();

            if (line <= total)
            {
                float res = FftOverall.GetResolution();
                freq = (float)(line * res);
            }

            return freq;
        }

        private void EventLeqTable(SlmRecord rec)
        {
            IList<float> eventLevels = new List<float>();

            foreach (var itEvent in rec.Events)
            {
                eventLevels.Clear();
                eventLevels = ExtractEventTHLeq(itEvent);
            }
        }

        private IList<float> ExtractEventTHLeq(EventInfo ei)
        {
            IList<float> eventLevels = new List<float>();

            for (uint i = ei.NumPreTrigTHSamples; i < (ei.ETHData.NumSamples - ei.NumPostTrigTHSamples) && i < ei.ETHData.ETHRecs.Length; i++)
            {
                eventLevels.Add(ei.ETHData.ETHRecs[i].level);
            }

            for (int i = 0; i < ei.ETHData.NumSamples && i < ei.ETHData.ETHRecs.Length; i++)
            {
                eventLevels.Add(ei.ETHData.ETHRecs[i].level);
            }

            return eventLevels;
        }

        /// <summary>
        /// Only MfcArchive is handled; any other IArchive leaves the record untouched.
        /// </summary>
        public void Serialize(IArchive ar)
        {
            if (ar is MfcArchive)
            {
                Serialize((MfcArchive)ar);
            }
        }

        /// <summary>
        /// Loads the record from an archive in one fixed field order. Every read consumes the next
        /// value, so adding, removing or moving a read here shifts every later field. Storing
        /// throws NotSupportedException. Later fields are gated on the version read first, and
        /// nested objects read their own sections in turn.
        /// </summary>
        public void Serialize(MfcArchive ar)
        {
            if (ar.IsStoring())
            {
                throw new NotSupportedException();
            }

            int version = 0;
            int nTemp = 0;
            uint ulTemp = 0;
            float tVal = 0.0f;
            bool btemp = false;
            byte char8 = 0;
            string str1 = string.Empty;

            // The version read first decides which optional blocks follow near the end of the
            // record.
            ar.Read(out version);

            ar.Read(out nTemp);
            Mode = (InstrumentMode)nTemp;

            ar.Read(out str1);                                  //m_Model
            Model = str1;

            ar.Read(out str1);                                  //m_User
            User = str1;

            ar.Read(out str1);                                  //m_Location
            Location = str1;

            ar.Read(out str1);                                  //m_JobDescription          
            JobDescription = str1;

            ar.Read(out str1);                                  //m_Note          
            Note = str1;

            ar.Read(out str1);                                  //m_FirmwareRev         
            FirmwareRev = str1;

            ar.Read(out str1);                                  //m_SerialNumberStr
            // SerialNumber, from the base class, is given the same text as SerialNumberStr.
            SerialNumberStr = string.Format("{0:0000000}", str1);
            SerialNumber = SerialNumberStr;

            ar.Read(out str1);                                 //m_DataFileName
            DataFileName = str1;

            ar.Read(out str1);                                 //m_OverallTitle
            OverallTitle = str1;

            ar.Read(out str1);                                  //m_PreampName          
            PreampName = str1;

            ar.Read(out str1);                                  //m_SetupName
            SetupName = str1;

            // The marker count in the archive can exceed NumMarkers. The first NumMarkers names
            // are kept, and the rest are read only to keep the position aligned.
            ar.Read(out nTemp);                                 //m_numMarkers
            int i = 0;
            for (i = 0; i < Math.Min(nTemp, SlmConstants.NumMarkers); i++)
            {
                ar.Read(out str1);
                MarkerNames[i] = str1;
            }
            for (; i < nTemp; i++)                              //catch up if we have too many markers in record 
            {
                ar.Read(out str1);
            }

            // Weighting and detector bytes are stored as ids. Each matching index is derived at
            // once so the two forms agree.
            ar.Read(out char8);
            FrequencyWeighting = (RmsWeightId)char8;
            RmsWeightIndex = GetRmsWeightIndex(FrequencyWeighting);

            ar.Read(out char8);
            PeakWeighting = (PeakWeightId)char8;
            PeakWeightIndex = GetPeakWeightIndex(PeakWeighting);

            ar.Read(out char8);
            ObaWeightIndex = (WeightingNdx)char8;

            ar.Read(out char8);
            Detector = (DetectorId)char8;
            DetectorIndex = GetDetectorIndex(Detector);

            ar.Read(out ulTemp);
            PurOptions = ulTemp;

            ar.Read(out nTemp);
            SerialNum = nTemp;

            ar.Read(out nTemp);
            CurDose = nTemp;

            ar.Read(out nTemp);
            NumberMeasurements = nTemp;

            ar.Read(out nTemp);
            CalibrationLevelTenthsDB = nTemp;

            ar.Read(out nTemp);
            SamplePeriod = (TimeHistoryPeriod)nTemp;

            ar.Read(out nTemp);
            Integration = (IntegrationMethod)nTemp;

            ar.Read(out nTemp);
            ObaBandWidth = (ObaBandwidth)nTemp;

            ar.Read(out nTemp);
            ObaMaxSpectra = nTemp;

            ar.Read(out nTemp);
            Language = nTemp;

            ar.Read(out nTemp);
            DecimalFormat = nTemp;

            ar.Read(out nTemp);
            DateFormat = nTemp;

            ar.Read(out nTemp);
            TaktMetricEnable = nTemp;

            ar.Read(out nTemp);
            AudioCompression = nTemp;

            ar.Read(out tVal);
            FWVersion = tVal;

            // This is a byte count, not an element count: 40 bytes yield ten floats, capped at
            // NumLns. LnValues slots beyond the data keep their earlier values.
            ar.Read(out nTemp);                                 //m_LnArraySize

            byte[] buf;
            if (nTemp > 0)
            {
                buf = new byte[nTemp];
                ar.Read(out buf, nTemp);
                i = 0;

                for (; i < SlmConstants.NumLns && (i * sizeof(float)) < buf.Length; i++)
                {
                    LnValues[i] = BitConverter.ToSingle(buf, (i * sizeof(float)));
                }
            }

            ar.Read(out tVal);
            SplTrig1 = tVal;

            ar.Read(out tVal);
            SplTrig2 = tVal;

            ar.Read(out tVal);
            PeakTrig1 = tVal;

            ar.Read(out tVal);
            PeakTrig2 = tVal;

            ar.Read(out tVal);
            PeakTrig3 = tVal;

            ar.Read(out tVal);
            Trig1Duration = tVal;

            ar.Read(out tVal);
            Trig2Duration = tVal;

            ar.Read(out tVal);
            Peak1Duration = tVal;

            ar.Read(out tVal);
            Peak2Duration = tVal;

            ar.Read(out tVal);
            Peak3Duration = tVal;

            ar.Read(out nTemp);
            Trig1Count = nTemp;

            ar.Read(out nTemp);
            Trig2Count = nTemp;

            ar.Read(out nTemp);
            Peak1Count = nTemp;

            ar.Read(out nTemp);
            Peak2Count = nTemp;

            ar.Read(out nTemp);
            Peak3Count = nTemp;

            ar.Read(out nTemp);
            SlmGain = nTemp;

            ar.Read(out tVal);
            RunTime = tVal;

            ar.Read(out tVal);
            PauseTime = tVal;

            ar.Read(out tVal);
            Leq = tVal;

            ar.Read(out tVal);
            Max = tVal;

            ar.Read(out tVal);
            Peak = tVal;

            ar.Read(out tVal);
            Min = tVal;

            ar.Read(out tVal);
            LCeq = tVal;

            ar.Read(out tVal);
            LAeq = tVal;

            ar.Read(out tVal);
            SEA = tVal;

            ar.Read(out tVal);
            LTm5 = tVal;

            ar.Read(out tVal);
            LwIeq = tVal;

            ar.Read(out tVal);
            Lweq = tVal;

            ar.Read(out tVal);
            NFOverload = tVal;

            ar.Read(out tVal);
            EveningPenalty = tVal;

            ar.Read(out tVal);
            NightPenalty = tVal;

            ar.Read(out btemp);
            MeasSnapShotEnable = btemp;

            ar.Read(out btemp);
            EnableExceedAudioSnapshot = btemp;

            ar.Read(out ulTemp);
            MeasSnapShotPeriod = ulTemp;

            ar.Read(out ulTemp);
            MeasurementPeriod = ulTemp;

            ar.Read(out ulTemp);
            DayTime = ulTemp;

            ar.Read(out ulTemp);
            EveningTime = ulTemp;

            ar.Read(out ulTemp);
            NightTime = ulTemp;

            ar.Read(out ulTemp);
            ExcSnapShotPeriod = ulTemp;

            ar.Read(out ulTemp);
            SnapShotPreTrig = ulTemp;

            ar.Read(out nTemp);
            Units = (UnitConversion)nTemp;

            ar.Read(out nTemp);
            GPSControl = nTemp;

            ar.Read(out ulTemp);
            ExcdTHCount = ulTemp;

            ar.Read(out ulTemp);
            ExcdTHPreCount = ulTemp;

            ar.Read(out nTemp);
            ExcdTHSpectra = nTemp;

            ar.Read(out nTemp);
            ExcdTHPeriod = (TimeHistoryPeriod)nTemp;

            ar.Read(out nTemp);
            NFPreampType = (PreampType)nTemp;

            ar.Read(out nTemp);
            NFWeighting = nTemp;

            ar.Read(out nTemp);
            MeasSpectralLn = nTemp;

            ar.Read(out nTemp);
            NumOBA = nTemp;

            // Each band's byte size follows the band count, and each of the NumOBA bands is a
            // block of that size holding 32-bit counts. A band count above ThirdOctaveBins, or a
            // negative size, stops the load with InvalidDataException. Ten bands of 4000 bytes
            // become 10 rows of 1000 counts.
            if (NumOBA > 0)
            {
                ar.Read(out nTemp);
                int datasize = nTemp;
                if (NumOBA > SlmConstants.ThirdOctaveBins || datasize < 0)
                {
                    throw new System.IO.InvalidDataException("Spectral Ln data size is out of range.");
                }
                int intPos = (int)(datasize / sizeof(int));

                SpectralLns = new int[NumOBA, intPos];

                buf = new byte[datasize];
                for (i = 0; i < NumOBA; i++)
                {
                    ar.Read(out buf, datasize);

                    for (int j = 0; j < intPos; j++)
                    {
                        SpectralLns[i, j] = BitConverter.ToInt32(buf, (j * sizeof(int)));
                    }
                }
            }

            // Times are stored as strings and converted to seconds by SlmConvert. The calibration
            // lookups and StartTimeSeconds use these values.
            ar.Read(out str1);
            StartTime = SlmConvert.GetSecondsFromArchiveString(str1);

            ar.Read(out str1);
            EndTime = SlmConvert.GetSecondsFromArchiveString(str1);

            ar.Read(out str1);
            PeakMaxTime = SlmConvert.GetSecondsFromArchiveString(str1);

            ar.Read(out str1);
            MaxTime = SlmConvert.GetSecondsFromArchiveString(str1);

            ar.Read(out str1);
            MinTime = SlmConvert.GetSecondsFromArchiveString(str1);

            //Some of the array items need some extra care:
            CalHistory_t calHistory = default(CalHistory_t);

            // Each struct block is a byte count followed by that many bytes, converted by
            // TaldeFen.ByteArrayToStruct. A count of zero or less leaves the default struct.
            ar.Read(out nTemp);
            if (nTemp > 0)
            {
                buf = new byte[nTemp];
                ar.Read(out buf, nTemp);
                calHistory = TaldeFen.ByteArrayToStruct<CalHistory_t>(buf, 0);
            }
            OldCalData = calHistory;

            DailyNoise_t dailyNoise = default(DailyNoise_t);

            ar.Read(out nTemp);
            if (nTemp > 0)
            {
                buf = new byte[nTemp];
                ar.Read(out buf, nTemp);
                dailyNoise = TaldeFen.ByteArrayToStruct<DailyNoise_t>(buf, 0);
            }
            DailyNoise = dailyNoise;

            Overload_t overload = default(Overload_t);

            ar.Read(out nTemp);
            if (nTemp > 0)
            {
                buf = new byte[nTemp];
                ar.Read(out buf, nTemp);
                overload = TaldeFen.ByteArrayToStruct<Overload_t>(buf, 0);
            }
            OverLoads = overload;

            // Unlike the other blocks, an absent GPS block keeps whatever GPSData already held
            // instead of resetting it.
            ar.Read(out nTemp);
            if (nTemp > 0)
            {
                buf = new byte[nTemp];
                ar.Read(out buf, nTemp);
                Gps_t gpsData = default(Gps_t);
                gpsData = TaldeFen.ByteArrayToStruct<Gps_t>(buf, 0);

                GPSData = gpsData;
            }

            SpectraInfo_t spectra = default(SpectraInfo_t);

            ar.Read(out nTemp);
            if (nTemp > 0)
            {
                buf = new byte[nTemp];
                ar.Read(out buf, nTemp);
                spectra = TaldeFen.ByteArrayToStruct<SpectraInfo_t>(buf, 0);
            }
            FullOctaveSpectra = spectra;

            // The third-octave block has no count of its own; it reuses the full-octave byte count
            // and buffer. When that count is zero, ThirdOctaveSpectra receives the same default
            // struct.
            if (nTemp > 0)
            {
                ar.Read(out buf, nTemp);
                spectra = TaldeFen.ByteArrayToStruct<SpectraInfo_t>(buf, 0);
            }
            ThirdOctaveSpectra = spectra;

            // The Ln table is read as NumLnStatBins 32-bit counts into the existing lnTable, so a
            // present block must hold at least that many bytes.
            ar.Read(out nTemp);
            if (nTemp > 0)
            {
                buf = new byte[nTemp];
                ar.Read(out buf, nTemp);
                i = 0;

                for (; i < SlmConstants.NumLnStatBins; i++)
                {
                    _lnInfo.lnTable[i] = BitConverter.ToInt32(buf, (i * sizeof(int)));
                }
            }

            ar.Read(out nTemp);
            _lnInfo.baseDB = nTemp;

            ar.Read(out nTemp);
            _lnInfo.status = nTemp;

            ar.Read(out nTemp);
            _lnInfo.samples = nTemp;

            // The nested sections follow in this order: time history, session log, interval list,
            // then event list.
            THMngr.Serialize(ar);

            SessionLog.Serialize(ar);
            int dummy = 0;
            int dummyCount = 0;
            int recCount = 0;
            // Each list is preceded by two values that are read only to keep the position, then by
            // its entry count.
            ar.Read(out dummy);
            ar.Read(out dummyCount);
            ar.Read(out recCount);
            for (i = 0; i < recCount; i++)
            {
                IntervalInfo ii = new IntervalInfo();
                ii.Serialize(ar);
                Intervals.Add(ii);
            }

            ar.Read(out dummy);
            ar.Read(out dummyCount);
            ar.Read(out recCount);
            for (i = 0; i < recCount; i++)
            {
                EventInfo ei = new EventInfo();
                ei.Serialize(ar);
                Events.Add(ei);
            }

            // Four further lists must be empty; any entry in them stops the load with
            // NotSupportedException.
            ar.Read(out recCount);
            if (recCount > 0)
            {
                throw new NotSupportedException();
            }

            ar.Read(out recCount);
            if (recCount > 0)
            {
                throw new NotSupportedException();
            }

            ar.Read(out recCount);
            if (recCount > 0)
            {
                throw new NotSupportedException();
            }

            ar.Read(out recCount);
            if (recCount > 0)
            {
                throw new NotSupportedException();
            }

            // Dose channels are read as a count, then one group per channel, capped at
            // DoseChannels. Array elements are assigned in place, so the struct fields keep their
            // new values.
            ar.Read(out nTemp);
            for (i = 0; i < nTemp && i < SlmConstants.DoseChannels; i++)
            {
                ar.Read(out str1);
                this.Dose[i].doseName = str1;
                ar.Read(out btemp);
                this.Dose[i].threshEnable = btemp;
                ar.Read(out char8);
                // The exchange-rate byte is stored minus 3 and floored at 0: a byte of 5 becomes
                // 2, and a byte of 2 becomes 0. GetExchangeRateConstant adds the 3 back for the 4
                // and 5 dB cases.
                this.Dose[i].exchRate = (byte)(char8 >= 3 ? char8 - 3 : 0);
                ar.Read(out tVal);
                this.Dose[i].threshold = tVal;
                ar.Read(out tVal);
                this.Dose[i].critLevel = tVal;
                ar.Read(out tVal);
                this.Dose[i].critDuration = tVal;
                ar.Read(out tVal);
                TWA[i] = tVal;
            }

            // Each group of limit arrays shares one byte count, and its blocks are read back to
            // back: RMS, peak and noise floor here, then two octave, two third-octave and four
            // reference spectra per bandwidth. Floats beyond a target array's length are ignored,
            // and missing ones keep their earlier values.
            ar.Read(out nTemp);
            if (nTemp > 0)
            {
                buf = new byte[nTemp];
                recCount = nTemp / sizeof(float);
                ar.Read(out buf, nTemp);
                i = 0;
                for (; i < recCount && i < SlmConstants.NumWeights; i++)
                {
                    NFUnderRangeLimitsRms[i] = BitConverter.ToSingle(buf, (i * sizeof(float)));
                }

                ar.Read(out buf, nTemp);
                i = 0;
                for (; (i < recCount) && (i < SlmConstants.NumWeights); i++)
                {
                    NFUnderRangeLimitsPeak[i] = BitConverter.ToSingle(buf, (i * sizeof(float)));
                }

                ar.Read(out buf, nTemp);
                i = 0;
                for (; i < recCount && i < SlmConstants.NumWeights; i++)
                {
                    NFUnderNoiseFloor[i] = BitConverter.ToSingle(buf, (i * sizeof(float)));
                }
            }

            ar.Read(out nTemp);
            if (nTemp > 0)
            {
                buf = new byte[nTemp];
                recCount = nTemp / sizeof(float);
                ar.Read(out buf, nTemp);
                i = 0;
                for (; i < recCount && i < SlmConstants.FullOctaveBins; i++)
                {
                    UnderRangeLimitsOctave[i] = BitConverter.ToSingle(buf, (i * sizeof(float)));
                }

                ar.Read(out buf, nTemp);
                i = 0;
                for (; i < recCount && i < SlmConstants.FullOctaveBins; i++)
                {
                    NoiseFloorOctave[i] = BitConverter.ToSingle(buf, (i * sizeof(float)));
                }
            }

            ar.Read(out nTemp);
            if (nTemp > 0)
            {
                buf = new byte[nTemp];
                recCount = nTemp / sizeof(float);
                ar.Read(out buf, nTemp);
                i = 0;
                for (; i < recCount && i < SlmConstants.ThirdOctaveBins; i++)
                {
                    UnderRangeLimitsThirdOctave[i] = BitConverter.ToSingle(buf, (i * sizeof(float)));
                }

                ar.Read(out buf, nTemp);
                i = 0;
                for (; i < recCount && i < SlmConstants.ThirdOctaveBins; i++)
                {
                    NoiseFloorThirdOctave[i] = BitConverter.ToSingle(buf, (i * sizeof(float)));
                }
            }

            ar.Read(out nTemp);
            if (nTemp > 0)
            {
                buf = new byte[nTemp];
                recCount = nTemp / sizeof(float);
                ar.Read(out buf, nTemp);
                i = 0;
                for (; i < recCount && i < SlmConstants.FullOctaveBins; i++)
                {
                    FullOctaveReferenceSpectra1[i] = BitConverter.ToSingle(buf, (i * sizeof(float)));
                }

                ar.Read(out buf, nTemp);
                i = 0;
                for (; i < recCount && i < SlmConstants.FullOctaveBins; i++)
                {
                    FullOctaveReferenceSpectra2[i] = BitConverter.ToSingle(buf, (i * sizeof(float)));
                }

                ar.Read(out buf, nTemp);
                i = 0;
                for (; i < recCount && i < SlmConstants.FullOctaveBins; i++)
                {
                    FullOctaveReferenceSpectra3[i] = BitConverter.ToSingle(buf, (i * sizeof(float)));
                }

                ar.Read(out buf, nTemp);
                i = 0;
                for (; i < recCount && i < SlmConstants.FullOctaveBins; i++)
                {
                    FullOctaveReferenceSpectra4[i] = BitConverter.ToSingle(buf, (i * sizeof(float)));
                }
            }

            ar.Read(out nTemp);
            if (nTemp > 0)
            {
                buf = new byte[nTemp];
                recCount = nTemp / sizeof(float);
                ar.Read(out buf, nTemp);
                i = 0;
                for (; i < recCount && i < SlmConstants.ThirdOctaveBins; i++)
                {
                    ThirdOctaveReferenceSpectra1[i] = BitConverter.ToSingle(buf, (i * sizeof(float)));
                }

                ar.Read(out buf, nTemp);
                i = 0;
                for (; i < recCount && i < SlmConstants.ThirdOctaveBins; i++)
                {
                    ThirdOctaveReferenceSpectra2[i] = BitConverter.ToSingle(buf, (i * sizeof(float)));
                }

                ar.Read(out buf, nTemp);
                i = 0;
                for (; i < recCount && i < SlmConstants.ThirdOctaveBins; i++)
                {
                    ThirdOctaveReferenceSpectra3[i] = BitConverter.ToSingle(buf, (i * sizeof(float)));
                }

                ar.Read(out buf, nTemp);
                i = 0;
                for (; i < recCount && i < SlmConstants.ThirdOctaveBins; i++)
                {
                    ThirdOctaveReferenceSpectra4[i] = BitConverter.ToSingle(buf, (i * sizeof(float)));
                }
            }

            ar.Read(out str1);
            FullOctaveReferenceSpectra1Name = str1;

            ar.Read(out str1);
            FullOctaveReferenceSpectra2Name = str1;

            ar.Read(out str1);
            FullOctaveReferenceSpectra3Name  = str1;

            ar.Read(out str1);
            FullOctaveReferenceSpectra4Name = str1;

            ar.Read(out str1);
            ThirdOctaveReferenceSpectra1Name = str1;

            ar.Read(out str1);
            ThirdOctaveReferenceSpectra2Name = str1;

            ar.Read(out str1);
            ThirdOctaveReferenceSpectra3Name = str1;

            ar.Read(out str1);
            ThirdOctaveReferenceSpectra4Name = str1;

            CalHistory2_t calHistory2 = default(CalHistory2_t);

            ar.Read(out nTemp);
            if (nTemp > 0)
            {
                buf = new byte[nTemp];
                ar.Read(out buf, nTemp);
                calHistory2 = TaldeFen.ByteArrayToStruct<CalHistory2_t>(buf, 0);
            }
            CalHistory = calHistory2;
            if (nTemp > 0) // an archive without the block leaves the default (empty) history
                InitCalHistoryData();

            CalCheckHistory_t calCheckHistory = default(CalCheckHistory_t);

            ar.Read(out nTemp);
            if (nTemp > 0)
            {
                buf = new byte[nTemp];
                ar.Read(out buf, nTemp);
                calCheckHistory = TaldeFen.ByteArrayToStruct<CalCheckHistory_t>(buf, 0);
            }
            CalCheckHistory = calCheckHistory;

            EnvPreampInfo_t envPreamp = default(EnvPreampInfo_t);

            ar.Read(out nTemp);
            if (nTemp > 0)
            {
                buf = new byte[nTemp];
                ar.Read(out buf, nTemp);
                envPreamp = TaldeFen.ByteArrayToStruct<EnvPreampInfo_t>(buf, 0);
            }
            EnvPreampInfo = envPreamp;

            EnvPreampData_t envPreampData = default(EnvPreampData_t);

            ar.Read(out nTemp);
            if (nTemp > 0)
            {
                buf = new byte[nTemp];
                ar.Read(out buf, nTemp);
                envPreampData = TaldeFen.ByteArrayToStruct<EnvPreampData_t>(buf, 0);
            }
            EnvPreampData = envPreampData;

            WeatherData_t weatherData = default(WeatherData_t);

            ar.Read(out nTemp);
            if (nTemp > 0)
            {
                buf = new byte[nTemp];
                ar.Read(out buf, nTemp);
                weatherData = TaldeFen.ByteArrayToStruct<WeatherData_t>(buf, 0);
            }
            Weather = weatherData;

            ar.Read(out nTemp);
            WeatherOption = (WeatherEnable)nTemp;

            ar.Read(out nTemp);
            WindDirection = (WindDirection)nTemp;

            ar.Read(out nTemp);
            WindPause = nTemp;

            ar.Read(out tVal);
            WindScale = tVal;

            ar.Read(out tVal);
            WindThreshold = tVal;

            ar.Read(out tVal);
            WindExcdLevel = tVal;

            ar.Read(out tVal);
            WindHysteresis = tVal;

            ar.Read(out tVal);
            ADC1Scale = tVal;

            ar.Read(out tVal);
            ADC1Offset = tVal;

            ar.Read(out tVal);
            ADC2Scale = tVal;

            ar.Read(out tVal);
            ADC2Offset = tVal;

            ar.Read(out str1);
            WindUnits = str1;

            ar.Read(out str1);
            ADC1Units = str1;

            ar.Read(out str1);
            ADC1Description = str1;

            ar.Read(out str1);
            ADC2Units = str1;

            ar.Read(out str1);
            ADC2Description = str1;

            // RT60 and RTA settings follow; the RTA bandwidth and ranges exist only from version
            // 2.
            ar.Read(out nTemp);
            ExitTime = nTemp;

            ar.Read(out nTemp);
            LoBand = (Frequency)nTemp;

            ar.Read(out nTemp);
            HiBand = (Frequency)nTemp;

            ar.Read(out nTemp);
            Rt60NoiseType = (Rt60NoiseType)nTemp;

            ar.Read(out tVal);
            Rt60Attenuation = tVal;

            ar.Read(out nTemp);
            Rt60TriggerMethod = (Rt60Method)nTemp;

            ar.Read(out nTemp);
            Rt60TriggerSource = (Frequency)nTemp;

            ar.Read(out tVal);
            Rt60TriggerLevel = tVal;

            ar.Read(out nTemp);
            Rt60Bandwidth = (Rt60Bandwidth)nTemp;

            ar.Read(out nTemp);
            Rt60BuildTime = nTemp;

            ar.Read(out nTemp);
            Rt60RunTime = (Rt60RunTime)nTemp;

            ar.Read(out nTemp);
            Rt60RunCount = nTemp;

            ar.Read(out nTemp);
            Rt60SamplePeriod = (Rt60SamplePeriod)nTemp;

            ar.Read(out nTemp);
            Rt60SaveAverage = nTemp;

            ar.Read(out nTemp);
            Rt60SaveAll = nTemp;
            
            ar.Read(out nTemp);
            RtaNoiseType = (Rt60NoiseType)nTemp;

            ar.Read(out tVal);
            RtaAttenuation = tVal;

            if (version >= 2)
            {
                ar.Read(out nTemp);
                RtaBandwidth = (Rt60Bandwidth)nTemp;

                ar.Read(out nTemp);
                RtaL1Range = nTemp;

                ar.Read(out nTemp);
                RtaL2Range = nTemp;

                ar.Read(out nTemp);
                RtaB2Range = nTemp;
            }

            // Before version 27, the FFT settings (present from version 26) come before the
            // partition. From version 27 on, the partition comes first, followed by the FFT
            // settings, timers, the overall FFT and the FFT history list.
            if (version < 27) // No partition data
            {
                if (version >= 26) // slmConstantSetup
                {
                    ar.Read(out nTemp);
                    FftWindow = (FftWindow)nTemp;

                    ar.Read(out nTemp);
                    FftFreqSpan = (FftFrequencySpan)nTemp;

                    ar.Read(out nTemp);
                    FftLines = (FftLines)nTemp;

                    ar.Read(out nTemp);
                    FftRunMode = (FftRunMode)nTemp;
                }
                
                P1.Serialize(ar);
            }
            else
            {
                P1.Serialize(ar);

                ar.Read(out nTemp);
                FftWindow = (FftWindow)nTemp;

                ar.Read(out nTemp);
                FftFreqSpan = (FftFrequencySpan)nTemp;

                ar.Read(out nTemp);
                FftLines = (FftLines)nTemp;

                ar.Read(out nTemp);
                FftRunMode = (FftRunMode)nTemp;

                if (version >= 30)
                {
                    ar.Read(out nTemp);
                    FftTonality = (FftTonalityStandard)nTemp;
                }

                if (version >= 31)
                {
                    ar.Read(out nTemp);
                    ToneSeekDelta = (FftToneSeekDelta)nTemp;
                    
                    ar.Read(out nTemp);
                    RegressionRange = (FftRegressionRange)nTemp;
                }

                ar.Read(out ulTemp);
                RunTimer = ulTemp;

                ar.Read(out nTemp);
                MeasHistEnabled = nTemp;

                ar.Read(out ulTemp);
                MeasCounts = ulTemp;

                if (version >= 28)
                {
                    ar.Read(out nTemp);
                    ObaRange = (ObaRange)nTemp;
                }

                // The overall FFT reads its own section. The history list then uses the same two
                // skipped values and count as the interval list.
                FftOverall.Serialize(ar);
                ar.Read(out dummy);
                ar.Read(out dummyCount);
                ar.Read(out recCount);
                for (i = 0; i < recCount; i++)
                {
                    MeasureFft mft = new MeasureFft();
                    mft.Serialize(ar);
                    FftHistory.Add(mft);
                }
            }

            // Heater settings are read last, from version 29, and the RI correction after them,
            // from version 32.
            if (version >= 29)
            {
                ar.Read(out nTemp);
                VaisalaHeaterState = (HeaterState)nTemp;

                ar.Read(out ulTemp);
                VaisalaHeaterEnaTime = ulTemp;

                ar.Read(out ulTemp);
                VaisalaHeaterDisTime = ulTemp;
            }

            if (version >= 32)
            {
                ar.Read(out nTemp);
                RICorrection = (RandomCorrection)nTemp;
            }

            // Runs for every version once loading ends, setting the subtype and display name on
            // P1.Rx.T2.
            P1.Rx.T2.SubType = MeasureSubType.Average;
            P1.Rx.T2.Name = "T2 Average";
        }

        /// <summary>
        /// Copies the summary levels, times, period settings, options and dose data from another
        /// record. Dose and TWA are assigned as array references, not cloned, so both records then
        /// share the same dose entries and TWA values.
        /// </summary>
        public void InitEditBandData(SlmRecord orgRec)
        {
            RmsWeightIndex = orgRec.RmsWeightIndex;
            Integration = orgRec.Integration;
            DetectorIndex = orgRec.DetectorIndex;
            Leq = orgRec.Leq;
            RunTime = orgRec.RunTime;

            PurOptions = orgRec.PurOptions;

            PeakWeightIndex = orgRec.PeakWeightIndex;
            PeakMaxTime = orgRec.PeakMaxTime;
            Peak = orgRec.Peak;
            DetectorIndex = orgRec.DetectorIndex;
            MaxTime = orgRec.MaxTime;
            Max = orgRec.Max;
            MinTime = orgRec.MinTime;
            Min = orgRec.Min;
            PurOptions = orgRec.PurOptions;
            EveningPenalty = orgRec.EveningPenalty;
            NightPenalty = orgRec.NightPenalty;
            DayTime = orgRec.DayTime;
            EveningTime = orgRec.EveningTime;
            NightTime = orgRec.NightTime;

            LCeq = orgRec.LCeq;

            LAeq = orgRec.LAeq;

            LwIeq = orgRec.LwIeq;
            Lweq = orgRec.Lweq;
            AnyData = orgRec.AnyData;

            this.Dose = orgRec.Dose;
            TWA = orgRec.TWA;
        }
    }
}
