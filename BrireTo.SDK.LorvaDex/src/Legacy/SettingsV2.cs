/*
 * Lays out the legacy measurement-control settings and a live measurement snapshot as sequential
 * records that convert to and from bytes. MeasControls_t is a run of typed setting wrappers, one
 * per setting, whose declaration order is their byte order, and repeated settings are fixed-length
 * inline arrays. Measurement_t gathers the current level data, five event counters, the overload
 * totals and fixed float buffers.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

[Serializable]
public struct MeasControls_t : ISupportByteArrayConversion {
    public set_UnsignedInt AlarmDateTime;
    public set_String OverallTitle;
    public set_UnsignedInt StableTimer;
    public set_UnsignedInt RunTimer;
    public set_Enum RunMode;
    public set_Float StableDB;
    public set_Enum MeasurementHistoryEnable;
    public set_UnsignedInt MeasurementCounter;
    public set_UnsignedInt IntervalTime;
    public set_Enum ClockSync;
    public set_Enum DailyAutoStore;
    public set_UnsignedInt AutoStoreTime;
    public set_Enum AutoCalCheck;
    public set_UnsignedInt AutoCalCheckTime;
    public set_UnsignedInt StartDate;
    public set_UnsignedInt EndDate;
    public set_UnsignedInt RunTime1;
    public set_UnsignedInt StopTime1;
    public set_Enum EnableTimer2;
    public set_UnsignedInt RunTime2;
    public set_UnsignedInt StopTime2;
    public set_Enum EnableTimer3;
    public set_UnsignedInt RunTime3;
    public set_UnsignedInt StopTime3;
    public set_Enum LnTableEnable;
    public set_Enum TimeHistoryEnable;
    public set_Enum TimeHistoryPeriod;
    public set_UnsignedInt TimeHistoryOptions1;
    public set_UnsignedInt TimeHistoryOptions2;
    public set_Enum StreamHistoryPeriod;
    public set_UnsignedInt StreamHistoryOptions;
    public set_Enum ExceedanceHistoryEnable;
    public set_Enum ExceedanceTimeHistoryEnable;
    public set_Enum ExceedanceSpectralTimeHistoryEnable;
    public set_Float MinimumDuration;
    public set_Enum TriggerMethod;
    public set_UnsignedInt ContinuationPeriod;
    public set_Enum ExceedanceTimeHistoryPeriod;
    /// <summary>
    /// Ten marker slots held in two parallel arrays of equal length, MarkerNames and
    /// MarkerAudioRecord, each stored inline, so index i from 0 to 9 refers to the same slot in
    /// both.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
    public set_String[] MarkerNames;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
    public set_Enum[] MarkerAudioRecord;
    public set_UnsignedInt MarkerRecordPeriod;
    public set_UnsignedInt MarkerPreRecordPeriod;
    public set_UnsignedInt DayTime;
    public set_UnsignedInt EveningTime;
    public set_UnsignedInt NightTime;
    public set_Float EveningPenalty;
    public set_Float NightPenalty;
    public set_Enum SaveExcdAudioSnapshot;
    public set_UnsignedInt ExcdAudioSnapshotPeriod;
    public set_UnsignedInt ExcdAudioSnapshotPreTriggerPeriod;
    public set_Enum SaveMsmtAudioSnapshot;
    public set_UnsignedInt MsmtAudioSnapshotPeriod;
    public set_Enum AudioCompression;
    public set_String DefaultFileName;
    public set_Enum SlmFrequencyWeighting;
    public set_Enum SlmPeakFrequencyWeighting;
    public set_Enum SlmDetector;
    public set_Enum SlmGain;
    public set_Enum IntegrationInput;
    public set_Int HistPeriod;
    public set_TableFloatsLNS Percentiles;
    public set_Enum ObaRange;
    public set_Enum ObaBandwidth;
    public set_Enum ObaMaxSpectrumMode;
    public set_Enum ObaWeighting;
    /// <summary>
    /// All six Dose arrays hold two entries each and are indexed in parallel: index 0 holds every
    /// setting of the first dose and index 1 every setting of the second.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
    public set_String[] DoseName;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
    public set_Float[] DoseThreshold;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
    public set_Enum[] DoseThresholdEnable;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
    public set_EnumFloats[] DoseExRate;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
    public set_Float[] DoseCriterionLevel;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
    public set_Float[] DoseCriterionTime;
    /// <summary>
    /// Three parallel arrays of five event settings each; Measurement_t keeps the same count, five,
    /// of EventCounter_t records.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
    public set_Enum[] EventWeighting;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
    public set_Enum[] EventDetector;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
    public set_Float[] EventLevel;
    public set_Float DynamicTriggerOffsetLevel;
    public set_Int DynamicResponse;
    public set_Float WindScale;
    public set_String WindUnits;
    public set_Enum WindDirection;
    public set_Float WindThreshold;
    public set_Float WindExcdLevel;
    public set_Float WindHysteresis;
    public set_Enum WindPause;
    /// <summary>
    /// Each ADC input has the same four settings, scale, offset, units and description, and the two
    /// groups are laid out one after the other.
    /// </summary>
    public set_Float ADC1Scale;
    public set_Float ADC1Offset;
    public set_String ADC1Units;
    public set_String ADC1Description;
    public set_Float ADC2Scale;
    public set_Float ADC2Offset;
    public set_String ADC2Units;
    public set_String ADC2Description;
    public set_Enum SoundRecSampleRate;
    /// <summary>
    /// TimeHistoryOptions3 sits here, apart from Options1 and Options2, and it must stay here
    /// because its position, not its name, sets its offset.
    /// </summary>
    public set_UnsignedInt TimeHistoryOptions3;
    public set_Enum SpectralLnMode;
    public set_UnsignedInt EventTHCount;
    public set_UnsignedInt EventTHPreCount;
    public set_Enum SRRange;
    public set_Enum GraphRelative;
    public set_UnsignedInt EventTHPostCount;
    public set_Enum EnableWeather;
    public set_Enum InstrumentMode;
    public set_Int ExitTime;
    public set_Enum LowestFrequency;
    public set_Enum HighestFrequency;
    public set_Enum LinkSourceToControl;
    public set_Enum RT60_NoiseType;
    public set_Enum RA_MeasType;
    public set_Float RT60_NoiseAttenuation;
    public set_Enum RT60_Method;
    public set_Enum RT60_TriggerSource;
    public set_Float RT60_TriggerLevel;
    public set_Enum RT60_Bandwidth;
    public set_Int RT60_BuildTime;
    public set_Int RT60_RunTime;
    public set_Int RT60_RunCount;
    public set_Enum RT60_ByTimeSamplePeriod;
    public set_Enum RT60_SaveAverageTimeSeries;
    public set_Enum RT60_SaveAllTimeSeries;
    public set_Enum FFT_WindowType;
    public set_Enum FFT_FreqSpan;
    public set_Enum FFT_NumLines;
    public set_Enum FFT_RunMode;
    public set_Enum Tonality_1996_2;
    public set_Enum ToneSeekDelta;
    public set_Enum RegressionSpan;
    public set_Enum VaisalaHeaterState;
    public set_UnsignedInt VaisalaHeaterEnaTime;
    public set_UnsignedInt VaisalaHeaterDisTime;
    public set_UnsignedInt EventNotification;
    public set_UnsignedInt RunningLeqPeriod;
    public set_Enum MeasAlertTriggerSource;
    public set_Float MeasAlertTriggerLevel;
    public set_UnsignedInt FftMeasurementCount;
    public set_UnsignedInt FftHistoryControl;
    public set_Int FftIntegration;
    public set_Enum RunOnTrigger;
}

[Serializable]
public unsafe struct Measurement_t : ISupportByteArrayConversion {
    public Slm CurrentSlm;
    /// <summary>
    /// Five EventCounter_t records stored inline, the same count as each Event array in
    /// MeasControls_t.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
    public EventCounter_t[] CurrentEventCounter;
    public Overload_t CurrentOverloads;
    /// <summary>
    /// Two six-float buffers followed by a 120-float profile give 4 × (6 + 6 + 120) = 528 bytes of
    /// inline floats.
    /// </summary>
    public fixed float CurrentCentiles[6];
    public fixed float CurrentPercent[6];
    public fixed float CurrentProfile[120];
    public uint THrecord;
    public uint NumSR;
}
