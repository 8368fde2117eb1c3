/*
 * Declares the contract for one kind of measurement record: many settable properties holding
 * settings, results, spectra, calibration, weather, FFT and RT60 data, plus query and calculation
 * methods over them. It extends ILDRecordWithMetaRecord<MetaDataRecord> and ILDRecord, so an
 * implementer also has to satisfy both of those contracts. Many methods come as overload families:
 * a parameterless form sits beside forms that take an explicit MeasureRt60, period, weighting
 * index or enum value. Persistence goes through two Serialize overloads, one for IArchive and one
 * for MfcArchive.
 */
using System.Collections.Generic;
using BrireTo.SDK.LorvaDex.Archive;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Utilities;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface ISlmRecord : ILDRecordWithMetaRecord<MetaDataRecord>, ILDRecord
    {
        /// <summary>
        /// The public modifier here and on other members has no effect, since interface members are
        /// public by default. Members with and without it belong to the same contract.
        /// </summary>
        public SlmLnInfo_t LnInfo { get; set; }
        slm2 AnyData { get; set; }

        public SpectraInfo_t ThirdOctaveSpectra { get; set; }
        public SpectraInfo_t FullOctaveSpectra { get; set; }
        public TimeHistoryManager THMngr { get; set; }
        /// <summary>
        /// Only a getter is declared, so callers cannot replace the options object through this
        /// interface, unlike THMngr above it.
        /// </summary>
        public TimeHistoryOptions TimeHistOptions { get; }
        public UnitConversion UnitsSystem { get; set; }

        public WeatherData_t Weather { get; set; }
        public UserPreferences_t UserProperties { get; set; }
        public WeatherEnable WeatherOption { get; set; }
        public WindDirection WindDirection { get; set; }
        public MarineMammalsSummaryData MarineMammalsSummary { get; set; }
        List<MarineMammalsData> MarineMammalsResults { get; set; }
        /// <summary>
        /// These descriptions go with the ADC1 and ADC2 Offset, Scale and Units properties declared
        /// further down.
        /// </summary>
        string ADC1Description { get; set; }
        string ADC2Description { get; set; }
        SystemSettings_t SysProperties { get; set; }
        public SystemMetrics_t SystemMetrics { get; set; }
        WeightingNdx ObaWeightIndex { get; set; }
        IList<EventInfo> Events { get; set; }

        EnvPreampInfo_t EnvPreampInfo { get; set; }
        EnvPreampData_t EnvPreampData { get; set; }

        DoseCriteria_t[] Dose { get; set; }

        /// <summary>
        /// Four full-octave reference spectra are exposed as parallel array and name pairs. Arrays
        /// 3 and 4 are declared further down, next to FrequencyWeighting.
        /// </summary>
        float[] FullOctaveReferenceSpectra1 { get; set; }
        float[] FullOctaveReferenceSpectra2 { get; set; }
        string FullOctaveReferenceSpectra1Name { get; set; }
        string FullOctaveReferenceSpectra2Name { get; set; }
        string FullOctaveReferenceSpectra3Name { get; set; }
        string FullOctaveReferenceSpectra4Name { get; set; }
        Gps_t GPSData { get; set; }
        int GustDirectionColumn { get; set; }
        IList<IntervalInfo> Intervals { get; set; }
        IntegrationMethod Integration { get; set; }
        IRoomAcoustics Rooms { get; set; }
        string[] MarkerNames { get; set; }
        SessionLog SessionLog { get; set; }
        int WindDirectionColumn { get; set; }
        string WindUnits { get; set; }

        CalCheckHistory_t CalCheckHistory { get; set; }
        /// <summary>
        /// This is a jagged array, so each inner array can have its own length, and an inner slot
        /// left unassigned is null.
        /// </summary>
        CalData2_t[][] CalData { get; set; }
        
        uint DayTime { get; set; }
        DetectorId Detector { get; set; }
        DetectorNdx DetectorIndex { get; set; }
        bool EnableExceedAudioSnapshot { get; set; }
        long EndTime { get; set; }
        uint EveningTime { get; set; }
        int GPSControl { get; set; }
        /// <summary>
        /// This is a rectangular two-dimensional table. The CalcLn overload that takes an int[,]
        /// and an index accepts a table of this shape.
        /// </summary>
        int[,] SpectralLns { get; set; }
        WeightingNdx RmsWeightIndex { get; set; }
        WeightingNdx PeakWeightIndex { get; set; }
        int NumOBA { get; set; }
        bool MeasSnapShotEnable { get; set; }
        float[] TWA { get; set; }
        float PauseTime { get; set; }
        Overload_t OverLoads { get; set; }
        TimeHistoryPeriod ExcdTHPeriod { get; set; }
        int FirstStatisticsRow { get; set; }
        RmsWeightId FrequencyWeighting { get; set; }
        float[] FullOctaveReferenceSpectra3 { get; set; }
        float[] FullOctaveReferenceSpectra4 { get; set; }
        /// <summary>
        /// The method returns void, so its result comes back only through the ref quality_indicator
        /// argument, which the caller must initialise before passing it.
        /// </summary>
        void CalcQualityIndicators(float[] data, Rt60DataLimits_t limits, Rt60Data_t rt60_data, ref RT60_QI_t quality_indicator);
        /// <summary>
        /// The three CalcLn overloads accept the same value against different table shapes. The
        /// first takes a one-dimensional table with a sample count, the second a 2-D table with a
        /// row index, and the third an LnStatTable_t with a flag for spectral use.
        /// </summary>
        float CalcLn(float val, int samples, int[] table);
        float CalcLn(float val, int[,] spectra, int ndx);
        float CalcLn(float lnPercent, LnStatTable_t obaSpectraLn, bool spectralLn);

        float CalcTonality(float[] spectra);
        float ConvertToPreferredUnits(UnitType type, float val);
        float GetCritTwa(int ndx);
        float GetLevelFromLnBin(int bin);
        int GetLnBinFromLevel(float level);
        string GetDetectorString(bool longStr = false);
        float GetDose(int ndx);
        /// <summary>
        /// The method returns void, so its outputs are the two ref floats scale and diff.
        /// </summary>
        void GetEACalCheck(CalData2_t calData, float stdLevel, ref float scale, ref float diff);
        int GetEventTimeHistoryCount();
        /// <summary>
        /// The decay arrives as a Newtonsoft JObject rather than a typed value, and the method
        /// returns an EventInfo.
        /// </summary>
        EventInfo ExcludeIncludeDecay(JObject decay);
        /// <summary>
        /// Lden has three part getters (day, evening and night), while Ldn below has only day and
        /// night parts.
        /// </summary>
        float GetLden();
        float GetLdenDay();
        float GetLdenEve();
        float GetLdenNight();
        float GetLdn();
        float GetLdnDay();
        float GetLdnNight();
        float GetLepd(int ndx);
        float GetLn(int ndx);
        /// <summary>
        /// This is the fuller overload of GetLn(int), with explicit choices for legacy handling and
        /// spectral Ln.
        /// </summary>
        float GetLn(int ndx, bool useLegacy, bool spectralLn);
        string[] GetObaFrequencyLabels(int bins, bool localize = true);
        /// <summary>
        /// Besides the returned float, the method can overwrite the caller's format and units
        /// strings through ref. truncate defaults to false.
        /// </summary>
        float GetPaHrMagnitude(float sel, ref string format, ref string units, bool truncate = false);
        string GetPeakWeightString();
        Calibration GetPostCalData();
        PreampType GetCalTypeIndex(PreampType preampType);
        string GetPreferredUnits(UnitType type);
        float GetProjectedDose(int ndx);
        string GetRmsWeightString();
        /// <summary>
        /// The overloads range from no arguments up to explicit hours, leq and duration. The GetSEL
        /// pair likewise ends with a form taking leq and runTime directly.
        /// </summary>
        float GetSE();
        float GetSE(int hours);
        float GetSE(int hours, float leq, float duration);
        float GetSEL();
        float GetSEL(float leq, float runTime);
        int FindIndexOfTimeHistEntry(long timeMS);

        /// <summary>
        /// A version-taking overload sits beside a parameterless one, the same pattern as IsLxT
        /// further down.
        /// </summary>
        bool Is831(float ver);
        bool Is831();
        bool Is831C();

        bool IsEventHistoryAvailable();
        bool IsFrenchNf30Active();
        bool IsMeasSpectralLnAvailable();
        bool IsMeasurementHistoryAvailable();
        bool IsObaAvailable();
        bool IsSpectralLnAvailable();
        bool IsStatisticsAvailable();
        float ADC1Offset { get; set; }
        float ADC1Scale { get; set; }
        string ADC1Units { get; set; }
        float ADC2Offset { get; set; }
        float ADC2Scale { get; set; }
        string ADC2Units { get; set; }
        int AudioCompression { get; set; }
        /// <summary>
        /// Its type is CalHistory2_t. OldCalData further down uses the different type CalHistory_t.
        /// </summary>
        CalHistory2_t CalHistory { get; set; }
        int CalibrationLevelTenthsDB { get; set; }
        float CminusA { get; set; }
        int CurDose { get; set; }
        DailyNoise_t DailyNoise { get; set; }
        int DateFormat { get; set; }
        int DecimalFormat { get; set; }
        float EveningPenalty { get; set; }
        bool EventTimeHistoryTruncated { get; set; }
        IList<EventTriggerConfig_t> EventTriggers { get; set; }
        uint ExcdTHCount { get; set; }
        uint ExcdTHPreCount { get; set; }
        int ExcdTHSpectra { get; set; }
        uint ExcSnapShotPeriod { get; set; }
        int ExitTime { get; set; }
        FftFrequencySpan FftFreqSpan { get; set; }
        IList<MeasureFft> FftHistory { get; set; }
        FftLines FftLines { get; set; }
        MeasureFft FftOverall { get; set; }
        FftRunMode FftRunMode { get; set; }
        FftWindow FftWindow { get; set; }
        Frequency HiBand { get; set; }
        float LAeq { get; set; }
        int Language { get; set; }
        float LCeq { get; set; }
        string LdbinFileName { get; set; }
        float Leq { get; set; }
        /// <summary>
        /// This has both a getter and a setter, whereas OverallLns further down exposes only a
        /// getter.
        /// </summary>
        float[] LnValues { get; set; }
        Frequency LoBand { get; set; }
        float LTm5 { get; set; }
        float Lweq { get; set; }
        float LwIeq { get; set; }
        float Max { get; set; }
        long MaxTime { get; set; }
        uint MeasCounts { get; set; }
        int MeasHistEnabled { get; set; }
        MeasControls_t MeasProperties { get; set; }
        int MeasPropsStructSize { get; set; }
        int MeasPropsVersion { get; set; }
        uint MeasSnapShotPeriod { get; set; }
        int MeasSpectralLn { get; set; }
        uint MeasurementPeriod { get; set; }
        float Min { get; set; }
        long MinTime { get; set; }
        InstrumentMode Mode { get; set; }
        int NFWeighting { get; set; }
        float NightPenalty { get; set; }
        uint NightTime { get; set; }
        int NumberMeasurements { get; set; }
        ObaBandwidth ObaBandWidth { get; set; }
        int ObaMaxSpectra { get; set; }
        ObaRange ObaRange { get; set; }
        CalHistory_t OldCalData { get; set; }
        /// <summary>
        /// Only a getter is declared, so the array reference cannot be replaced through this
        /// interface, though its elements stay writable.
        /// </summary>
        float[] OverallLns { get; }
        string OverallTitle { get; set; }
        Partition P1 { get; set; }
        float Peak { get; set; }
        /// <summary>
        /// The three numbered peak triggers each have a count, a duration and a level (PeakTrig1 to
        /// PeakTrig3), declared as parallel numbered sets.
        /// </summary>
        int Peak1Count { get; set; }
        float Peak1Duration { get; set; }
        int Peak2Count { get; set; }
        float Peak2Duration { get; set; }
        int Peak3Count { get; set; }
        float Peak3Duration { get; set; }
        long PeakMaxTime { get; set; }
        float PeakTrig1 { get; set; }
        float PeakTrig2 { get; set; }
        float PeakTrig3 { get; set; }
        PeakWeightId PeakWeighting { get; set; }
        FftRegressionRange RegressionRange { get; set; }
        RandomCorrection RICorrection { get; set; }
        float Rt60Attenuation { get; set; }
        Rt60Bandwidth Rt60Bandwidth { get; set; }
        int Rt60BuildTime { get; set; }
        Rt60NoiseType Rt60NoiseType { get; set; }
        float RunTime { get; set; }
        int Rt60RunCount { get; set; }
        Rt60RunTime Rt60RunTime { get; set; }
        Rt60SamplePeriod Rt60SamplePeriod { get; set; }
        int Rt60SaveAll { get; set; }
        int Rt60SaveAverage { get; set; }
        float Rt60TriggerLevel { get; set; }
        Rt60Method Rt60TriggerMethod { get; set; }
        Frequency Rt60TriggerSource { get; set; }
        float RtaAttenuation { get; set; }
        int RtaB2Range { get; set; }
        /// <summary>
        /// The Rta settings reuse the Rt60Bandwidth and Rt60NoiseType enum types rather than having
        /// types of their own.
        /// </summary>
        Rt60Bandwidth RtaBandwidth { get; set; }
        int RtaL1Range { get; set; }
        int RtaL2Range { get; set; }
        Rt60NoiseType RtaNoiseType { get; set; }
        uint RunTimer { get; set; }
        TimeHistoryPeriod SamplePeriod { get; set; }
        float SEA { get; set; }
        int SerialNum { get; set; }
        string SetupName { get; set; }
        int SlmGain { get; set; }
        uint SnapShotPreTrig { get; set; }
        /// <summary>
        /// These two trigger levels sit beside the Trig1 and Trig2 count and duration properties
        /// declared below, which follow the same numbering.
        /// </summary>
        float SplTrig1 { get; set; }
        float SplTrig2 { get; set; }
        int SysPropsStructSize { get; set; }
        int SysPropsVersion { get; set; }
        int TaktMetricEnable { get; set; }

        float[] ThirdOctaveReferenceSpectra1 { get; set; }
        string ThirdOctaveReferenceSpectra1Name { get; set; }
        float[] ThirdOctaveReferenceSpectra2 { get; set; }
        string ThirdOctaveReferenceSpectra2Name { get; set; }
        float[] ThirdOctaveReferenceSpectra3 { get; set; }
        string ThirdOctaveReferenceSpectra3Name { get; set; }
        float[] ThirdOctaveReferenceSpectra4 { get; set; }
        string ThirdOctaveReferenceSpectra4Name { get; set; }
        bool TimeHistoryTruncated { get; set; }
        /// <summary>
        /// Every argument before numSamples is passed by ref, so the implementation may replace the
        /// MeasureRt60 value and the edt_indices and schroederSamples arrays themselves, not only
        /// their contents. The samples array is passed by value.
        /// </summary>
        int ReverseIntegrationImpulse(ref MeasureRt60 mainPosition, ref DataLimitsEDT_t[] edt_indices, ref float[] schroederSamples, int numSamples, int maxIndex, float maxVal, int band, float noiseFloor, float[] samples);
        /// <summary>
        /// The method takes an ISlmRecord argument, so it can work on a record other than the
        /// instance it is called on.
        /// </summary>
        void Rt60CalcData(ISlmRecord rec, int posIndex);
        /// <summary>
        /// Its results come back through the ref edt_indices and rt60_data arguments. The method is
        /// passed as a plain int here, whereas the other RT60 members take the Rt60Method enum.
        /// </summary>
        void rt60_calc_slopes(float[] data, Rt60DataLimits_t decay_indices, ref DataLimitsEDT_t edt_indices, int rt60_method, ref Rt60Data_t rt60_data);
        FftToneSeekDelta ToneSeekDelta { get; set; }
        int Trig1Count { get; set; }
        float Trig1Duration { get; set; }
        int Trig2Count { get; set; }
        float Trig2Duration { get; set; }
        int UserPropsStructSize { get; set; }
        int UserPropsVersion { get; set; }
        uint VaisalaHeaterDisTime { get; set; }
        uint VaisalaHeaterEnaTime { get; set; }
        HeaterState VaisalaHeaterState { get; set; }
        float Wimplminusleq { get; set; }
        float WindExcdLevel { get; set; }
        float WindHysteresis { get; set; }
        int WindPause { get; set; }
        float WindScale { get; set; }
        float WindThreshold { get; set; }
        /// <summary>
        /// Both transducer members are get-only, so this interface gives no way to change them.
        /// </summary>
        bool XducerEnable { get; }
        int XducerUnits { get; }

        void InitCalHistoryData();

        /// <summary>
        /// The method takes a second record, orgRec, as its source. Passing the same instance is
        /// not excluded by the signature.
        /// </summary>
        void InitModifiedSlmRecord(ISlmRecord orgRec);
        bool IsEventTimeHistoryAvailable();
        bool IsFftHistoryAvailable();
        bool IsFftTonalityAvailable();
        bool IsLnTableValid();
        bool IsLnStatTableValid();

        bool IsLxT();
        bool IsLxT(float ver);
        bool IsOutdoorPreampAvailable();
        bool IsSystemMetricsAvailable();
        bool IsTimeHistoryAvailable();
        bool IsValidCalCheckHistoryAvailable();
        bool IsValidCalHistoryAvailable();
        /// <summary>
        /// Only a getter is declared, unlike the other FFT settings, which have both a getter and a
        /// setter.
        /// </summary>
        FftTonalityStandard FftTonality { get; }
        JObject GetAudioData();
        DetectorId GetDetectorId(DetectorNdx nDx);
        DetectorNdx GetDetectorIndex(DetectorId id);
        string GetDetectorString(DetectorId id, bool longStr = false);
        string GetDetectorString(DetectorNdx ndx, bool longStr = false);
        uint GetFftArraySize();
        /// <summary>
        /// One getter covers every FFT level kind. levelId selects the kind, ndx the entry, and
        /// convert the conversion applied.
        /// </summary>
        float GetFftData(FftLevel levelId, int ndx, VsqConvert convert);
        float GetFftDuration();
        uint GetFftFlags();
        int GetFftFrequencySpan();
        int GetFftHistCount(int selectedHistory = 0);
        float GetFftLeq(VsqConvert convert);
        float GetFftLpeak(VsqConvert convert);
        int GetFftNumLines();
        int GetFftOverallCount();
        int GetFftOverloadCount();
        float GetFftOverloadDuration();
        /// <summary>
        /// Regression range, tone-seek delta and window correction each have a parameterless form
        /// and a form taking the matching enum. Those enums are also held in the RegressionRange,
        /// ToneSeekDelta and FftWindow properties.
        /// </summary>
        float GetFftRegressionRange();
        float GetFftRegressionRange(FftRegressionRange range);
        float GetFftResolution();
        string GetFftRunModeString();
        uint GetFftTimeMicro();
        uint GetFftTimeSeconds();
        float GetFftToneSeekDelta();
        float GetFftToneSeekDelta(FftToneSeekDelta delta);
        float GetFftWindowCorrection();
        float GetFftWindowCorrection(FftWindow window);
        string GetFftWindowString();
        float GetFrequencyFromLine(int line);
        /// <summary>
        /// These members convert peak and RMS weightings between their Id and Ndx enum forms, and
        /// give strings for either form. This parallels the GetDetectorId and GetDetectorIndex pair
        /// above.
        /// </summary>
        PeakWeightId GetPeakWeightId(WeightingNdx nDx);
        WeightingNdx GetPeakWeightIndex(PeakWeightId id);
        string GetPeakWeightString(PeakWeightId id);
        string GetPeakWeightString(WeightingNdx ndx);
        RmsWeightId GetRmsWeightId(WeightingNdx nDx);
        WeightingNdx GetRmsWeightIndex(RmsWeightId id);
        string GetRmsWeightString(RmsWeightId id);
        string GetRmsWeightString(WeightingNdx ndx);
        uint GetRT60AverageCount();
        Rt60Bandwidth GetRT60Bandwidth();
        string GetRT60BandwidthAsString();
        /// <summary>
        /// Most RT60 getters come in pairs or triples, where one overload takes an explicit
        /// MeasureRt60 t2 and the others omit it.
        /// </summary>
        string GetRT60BandwidthAsString(MeasureRt60 t2);
        float GetRT60Data(MeasureRt60 t2, Rt60RecType id, int bin, Rt60Method rt60Method);
        float GetRT60Data(Rt60RecType id, int bin, Rt60Method method);
        string GetRT60DataAsString(MeasureRt60 t2, Rt60RecType id, int bin, Rt60Method method);
        string GetRT60DataAsString(Rt60RecType id, int bin, Rt60Method method);
        int GetRT60DecaysPerPosition(int nDx);
        /// <summary>
        /// Index access to grade spec table
        /// </summary>
        /// <param name="gradeId">Grade</param> 
        int GetRT60GradeIndex(Rt60MeasurementGrade gradeId);

        /// <summary>
        /// Returns the least number of decays detected in any position
        /// </summary>
        int GetRT60LeastDecaysFromPositions();
        /// <summary>
        /// Besides the returned grade, the method can write back qualifying positions, qualifying
        /// decays and the grade setting through its three ref arguments.
        /// </summary>
        Rt60MeasurementGrade GetRT60MeasurementGrade(ref int qualPositions, ref int qualDecays, ref Rt60GradeSetting settingId);
        string GetRT60NoiseSourceAsString();
        string GetRT60NoiseSourceAsString(Rt60NoiseType source);
        uint GetRT60Positions();
        /// <summary>
        /// The position count is returned, and minDecays is passed by ref, so the caller's variable
        /// can be updated.
        /// </summary>
        int GetRT60QualifiedPositions(Rt60MeasurementGrade gradeId, ref int minDecays);
        Rt60QualityIndicator GetRT60Quality(MeasureRt60 t2, Rt60RecType id, int bin, Rt60Method method);
        Rt60QualityIndicator GetRT60Quality(Rt60RecType id, int bin, Rt60Method method);
        int GetRT60SampleCount();
        float GetRT60SampleData(int ndx, int bin);
        float GetRT60SampleData(MeasureRt60 t2, int ndx, int bin);
        string GetRT60SampleDataAsString(int row, int bin);
        string GetRT60SampleDataAsString(MeasureRt60 t2, int row, int bin);
        float GetRT60SamplePeriod();
        /// <summary>
        /// The t2-taking overloads of sample period and sample time also need an explicit
        /// Rt60SamplePeriod, while the shorter forms take the period alone or nothing at all.
        /// </summary>
        float GetRT60SamplePeriod(MeasureRt60 t2, Rt60SamplePeriod period);
        float GetRT60SamplePeriod(Rt60SamplePeriod period);
        string GetRT60SamplePeriodAsString(bool incUnits = true);
        string GetRT60SamplePeriodAsString(MeasureRt60 t2, Rt60SamplePeriod period, bool incUnits = true);
        string GetRT60SamplePeriodAsString(Rt60SamplePeriod period, bool incUnits = true);
        float GetRT60SampleTime(int ndx);
        float GetRT60SampleTime(MeasureRt60 t2, Rt60SamplePeriod period, int ndx);
        float GetRT60SampleTime(Rt60SamplePeriod period, int ndx);
        string GetRT60SampleTimeAsString(int row);
        string GetRT60SampleTimeAsString(MeasureRt60 t2, Rt60SamplePeriod period, int row);
        string GetRT60SampleTimeAsString(Rt60SamplePeriod period, int row);
        uint GetRT60TotalCount();
        string GetRT60TriggerMethodAsString();
        string GetRT60TriggerMethodAsString(Rt60Method method);
        string GetRT60TriggerSourceAsString();
        string GetRT60TriggerSourceAsString(Frequency source);
        int GetTimeHistoryCount();
        float GetTimeHistorySamplePeriod();
        float GetTimeHistorySamplePeriod(TimeHistoryPeriod period);
        float GetWindyDirPercentage(int ndx);
        /// <summary>
        /// This overload takes an explicit WeatherData_t, so the percentage can be worked out from
        /// weather data other than the Weather property.
        /// </summary>
        float GetWindyDirPercentage(WeatherData_t weather, int ndx);
        LnStatConfig LnStatConfig { get; set; }
        LnStatTable_t LnStats { get; set; }
        /// <summary>
        /// This is an array of the same table type as LnStats, and one element of it is what the
        /// third CalcLn overload accepts.
        /// </summary>
        LnStatTable_t[] ObaSpectraLn { get; set; }
        
        IAgencyApprovalInfo AgencyInfo { get;set; }
        
        void Serialize(IArchive ar);
        /// <summary>
        /// A call whose argument is statically typed MfcArchive binds to this overload rather than
        /// to the IArchive one.
        /// </summary>
        void Serialize(MfcArchive ar);
        /// <summary>
        /// Neither update method takes arguments or returns a value, so any effect is on the
        /// record's own state.
        /// </summary>
        void UpdateDecaysPerPositionWithMetaData();
        void UpdateDecaysWithMetaData();
    }
}
