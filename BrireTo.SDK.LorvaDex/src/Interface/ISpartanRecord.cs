/*
 * Declares the contract for one Spartan meter record, extending ILDRecordWithMetaRecord with
 * SpartanMetaRecord as its meta type. It pairs raw device structs with flattened scalar properties
 * such as LAeq, the timers and the dose settings. The raw structs cover device info, settings,
 * overall, OBA, exceedance, Ln, daily noise and calibration data. The AssignPropertiesFromStruct
 * overloads each take one of those structs as the source for the record's properties. Reader
 * methods page through time-history and session-log entries, and JSON builders turn settings,
 * summaries, calibration, dose and alarm data into JObjects. Helper methods compute
 * day-evening-night levels, dose, TWA and projected dose.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace BrireTo.SDK.LorvaDex.Interface
{
	public interface ISpartanRecord : ILDRecordWithMetaRecord<SpartanMetaRecord>
	{
		#region Properties

		IList<X21MetricMeta> MetricMetaMapping { get; set; }

		IList<TimeHistoryEntry_t> TimeHistory { get; set; }

		bool HasComments { get; }

		bool HasNotes { get; }

		IList<SpartanInterval> Intervals { get; }

		int NumThItems { get; }

		IList<uint> Options { get; set; }

		bool IsOptionsValid { get; set; }

		IList<string> Notes { get; set; }

		IList<SpartanSoundRecord> SoundRecords { get; set; }

		IList<SessionLogEntry_t> SessionLog { get; set; }

		bool UsesTimeHistoryPeriodEnum { get; set; }

		/// <summary>
		/// Nullable, so a missing period is distinct from zero; the period also appears as the int
		/// TimeHistoryPeriod property and as the float GetTimeHistoryPeriod result.
		/// </summary>
		float? ThPeriod { get; set; }

		DeviceInfoSpartan_t DeviceInfo { get; set; }

		SysSettingsSpartan_t SysSettings { get; set; }

		MeasSettingsSpartan_t MeasSettings { get; set; }

		CustomReportSettingsSpartan_t CustomReportSettings { get; set; }

		OverallDataSpartan_t OverallData { get; set; }

		ObaData48Bins_t ObaData { get; set; }

		ExcdDataSpartan_t ExcdData { get; set; }

		LnStatConfig LnStatConfig { get; set; }

		LnDataSpartan_t LnData { get; set; }

		DailyNoise_t DailyNoise { get; set; }

		float[] ProfileData { get; set; }

		Byte[] RangeData { get; set; }

		/// <summary>
		/// PreCal and PostCal share one struct type.
		/// </summary>
		PrePostCalSpartan_v2_t PreCal { get; set; }
		PrePostCalSpartan_v2_t PostCal { get; set; }

		CalCheckHistorySnapshotSpartan_t CalCheckHistory { get; set; }

		string DeviceDesc { get; set; }

		uint FwDateTime { get; set; }
		#endregion Properties


		#region Methods

		/// <summary>
		/// Takes a time in milliseconds as a 64-bit integer and returns an int index of a
		/// time-history entry.
		/// </summary>
		int FindIndexOfTimeHistEntry(Int64 timeMS);

		/// <summary>
		/// Lden splits into day, evening and night parts and Ldn into day and night only, the two
		/// common community-noise ratings; the period bounds and penalties sit in DayTime,
		/// EveningTime, NightTime, EveningPenalty and NightPenalty.
		/// </summary>
		float GetLden();
		float GetLdenDay();
		float GetLdenEve();
		float GetLdenNight();
		float GetLdn();
		float GetLdnDay();
		float GetLdnNight();

		JObject GetOverallDataJson();
		/// <summary>
		/// Paging pair of a start record, default 0, and a record count, default -1;
		/// GetTimeHistoryRecordsX21 takes the same pair.
		/// </summary>
		JObject GetSessionLogRecords(int startRecord = 0, int numRecords = -1);
		JObject GetAudioData();

		(TimeHistoryMetricFlags thFlags, IEnumerable<TimeHistoryEntry_t> thData) GetTimeHistoryRecords730(uint startRecord = 0, int stopRecord = -1);
		/// <summary>
		/// The 730 variant above takes a uint start and a stop record and also returns the metric
		/// flags in a tuple, while this one takes a start and a count and returns only the entries.
		/// </summary>
		IEnumerable<TimeHistoryEntry_t> GetTimeHistoryRecordsX21(int startRecord = 0, int numRecords = -1);

		bool IsObaAvailable();
		bool IsMeasHistEnabled();
		bool IsMeasHistAvailable();
		bool IsLnEnabled();
		bool IsMeasHistLnAvailable();
		bool IsMeasHistObaAvailable();
		bool IsCommunityNoiseAvailable();
		bool IsBackEraseEnabled();
		float GetTimeHistoryPeriod();
		/// <summary>
		/// Maps a level to an int bin index for the Ln data.
		/// </summary>
		int GetLnBinFromLevel(float level);
		/// <summary>
		/// Defaults give one decimal place and a limit of 999.
		/// </summary>
		String FormatValue(double value, int precision = 1, int limit = 999);

		/// <summary>
		/// Takes an int period, the type the TimeHistoryPeriod property holds, and returns a float.
		/// </summary>
		float GetDurationPeriod(int timeHistoryPeriod);

		Twa_t[] Twa	{ get; set; }

		float Leq { get; set; }

		float LAeq { get; set; }
		float LApk { get; set; }
		/// <summary>
		/// Each peak level (LApk, LCpk, LZpk) is followed by a uint T value, one per weighting.
		/// </summary>
		uint TApk { get; set; }
		float LCeq { get; set; }
		float LCpk { get; set; }
		uint TCpk { get; set; }
		float LZeq { get; set; }
		float LZpk { get; set; }
		uint TZpk { get; set; }
		float LAFmax { get; set; }
		float LCminusA { get; set; }
		float LAIeq { get; set; }
		float Dose { get; set; }
		float Lex { get; set; }
		uint OverloadCount { get; set; }
		float OverloadDuration { get; set; }
		uint MotionCount { get; set; }
		uint BumpCount { get; set; }

		SpartanWeighting FreqWeighting { get; set; }
		SpartanWeighting PeakWeighting { get; set; }
		DetectorSelect TimeWeighting { get; set; }

		SpartanDoseCriteria_t[] DoseCriteria { get; set; }
		AlarmConfig_t[] DoseAlarm { get; set; }
		bool AnyDoseEnabled { get; set; }
		bool AnyDoseModeDose { get; set; }
		bool AnyDoseModeIso { get; set; }

		bool TimeHistoryEnabled { get; set; }
		bool TimeHistoryObaEnabled { get; set; }
		int TimeHistoryPeriod { get; set; }
		/// <summary>
		/// A raw uint form of time-history flags, kept alongside the typed TimeHistoryMetricFlags
		/// properties further down.
		/// </summary>
		uint LegacyTimeHistoryFlags { get; set; }
		MinMax TimeHistoryMinMax { get; set; }

		bool ObaEnabled { get; set; }
		SpartanWeighting ObaFreqWeighting { get; set; }
		DetectorSelect ObaTimeWeighting { get; set; }

		bool EventSoundEnabled { get; set; }
		uint SoundRecTriggerSource { get; set; }
		float SoundRecTriggerLevel { get; set; }
		uint SoundRecMinInterval { get; set; }
		uint SoundRecEventPeriod { get; set; }
		uint SoundRecPreEventPeriod { get; set; }
		SoundRecSampleRate SoundRecSampleRate { get; set; }
		SoundRecFormat SoundRecFormat { get; set; }
		Int32 AudioSampleRate { get; set; }
		Int32 AudioBitRate { get; set; }
		bool SoundRecCompressed { get; set; }
		float SPL1 { get; set; }
		float SPL2 { get; set; }
		float Peak1 { get; set; }
		float Peak2 { get; set; }
		float Peak3 { get; set; }

		bool AutoCalEnabled { get; set; }
		bool CalCheckEnabled { get; set; }
		uint CalCheckTime { get; set; }

		TimerMode TimerMode { get; set; }
		uint TimerStartDate { get; set; }
		uint TimerStopDate { get; set; }
		/// <summary>
		/// Timer start and stop times are int while the dates are uint; only timers 2 and 3 carry
		/// an enabled flag.
		/// </summary>
		int Timer1StartTime { get; set; }
		int Timer1StopTime { get; set; }
		bool Timer2Enabled { get; set; }
		int Timer2StartTime { get; set; }
		int Timer2StopTime { get; set; }
		bool Timer3Enabled { get; set; }
		int Timer3StartTime { get; set; }
		int Timer3StopTime { get; set; }
		Int32 TimedStopDuration { get; set; }
		bool DailyTimerMerged { get; set; }
		ContinuousModeInterval ContinuousInterval { get; set; }
		bool IntervalTimeSynced { get; set; }
		Int32 DayTime { get; set; }
		Int32 EveningTime { get; set; }
		float EveningPenalty { get; set; }
		Int32 NightTime { get; set; }
		float NightPenalty { get; set; }

		bool LnEnabled { get; set; }
		Single[] LnPercentiles { get; set; }
		SpartanWeighting LnFreqWeighting { get; set; }
		DetectorSelect LnTimeWeighting { get; set; }

		bool MeasHistEnabled { get; set; }
		uint MeasHistInterval { get; set; }

		bool GainEnabled { get; set; }
		bool BackEraseEnabled { get; set; }

		#region Markers
		/// <summary>
		/// Ten single-marker properties, with Markers holding a string array beside them;
		/// ActionCause likewise defines ten marker causes.
		/// </summary>
		string	Marker1	{ get; set; }

		string Marker2 { get; set; }

		string Marker3 { get; set; }

		string Marker4 { get; set; }

		string Marker5 { get; set; }

		string Marker6 { get; set; }

		string Marker7 { get; set; }

		string Marker8 { get; set; }

		string Marker9 { get; set; }

		string Marker10 { get; set; }

		string[] Markers { get; set; }
		#endregion Markers

		#region Time History metric flags
		/// <summary>
		/// The metric flags are split over four properties of four distinct enum types: base, B2,
		/// B3 and B4.
		/// </summary>
		TimeHistoryMetricFlags TimeHistoryMetricFlags { get; set; }

		TimeHistoryMetricFlags_B2 TimeHistoryMetricFlags_B2 { get; set; }

		TimeHistoryMetricFlags_B3 TimeHistoryMetricFlags_B3 { get; set; }

		TimeHistoryMetricFlags_B4 TimeHistoryMetricFlags_B4 { get; set; }
		#endregion Time History metric flags

		IList<EditBandInfo> EditBandArray { get; set; }

		JObject GetMeasSettingsAsJson();

		/// <summary>
		/// The overloads differ by an added JObject argument; run time here is a nullable double,
		/// while GetDoseSummaryAsJson takes a nullable float.
		/// </summary>
		JObject GetOverallSummaryAsJson(OverallDataSpartan_t overallData, double? runTimeNullable = null);
		JObject GetOverallSummaryAsJson(OverallDataSpartan_t overallData, JObject summary, double? runTimeNullable = null);

		JObject GetPrePostCalibrationAsJson();
		JObject GetPrePostCalibrationAsJson(JObject calData);

		JObject GetAnyDataAsJson(JObject overallData, bool isModified);

		/// <summary>
		/// Overloads add a JObject and then an int dose; GetAlarmSettingsAsJson and
		/// GetDoseSummaryAsJson follow the same pattern.
		/// </summary>
		JObject GetDoseSettingsAsJson();
		JObject GetDoseSettingsAsJson(JObject settings);
		JObject GetDoseSettingsAsJson(JObject settings, int dose);

		JObject GetAlarmSettingsAsJson();
		JObject GetAlarmSettingsAsJson(JObject settings);
		JObject GetAlarmSettingsAsJson(JObject settings, int alarm);

		JObject GetDoseSummaryAsJson(OverallDataSpartan_t overallData, float? runTimeNullable = null);
		JObject GetDoseSummaryAsJson(OverallDataSpartan_t overallData, JObject summary, float? runTimeNullable = null);
		JObject GetDoseSummaryAsJson(OverallDataSpartan_t overallData, JObject summary, int dose, float? runTimeNullable = null);

		float GetDose();
		float GetDose(int ndx);
		float GetDoseLeq();
		float GetDoseLeq(int ndx);

		/// <summary>
		/// Each GetFormatted method takes the same arguments as its Calculate partner plus a
		/// precision that defaults to one; the projected-dose pair takes a shift time in place of a
		/// run time.
		/// </summary>
		String GetFormattedLepd(float spl, float runTime, float critTime, int precision = 1);
		float CalculateLepd(float spl, float runTime, float critTime);
		String GetFormattedTwa(float lavg, float runTime, float critTime, float exConst, int precision = 1);
		float CalculateTwa(float lavg, float runTime, float critTime, float exConst);
		String GetFormattedDose(float lavg, float runTime, float critTime, float exConst, float critLevel, int precision = 1);
		float CalculateDose(float lavg, float runTime, float critTime, float exConst, float critLevel);
		String GetFormattedProjectedDose(float lavg, float shiftTime, float critTime, float exConst, float critLevel, int precision = 1);
		float CalculateProjectedDose(float lavg, float shiftTime, float critTime, float exConst, float critLevel);

		/// <summary>
		/// Turns a SpartanExchangeRate into a float, the type of the exConst arguments above.
		/// </summary>
		float GetExchangeRateConstant(SpartanExchangeRate exchangeRate);

		/// <summary>
		/// There is one overload per raw struct, so the struct's static type picks the overload at
		/// compile time.
		/// </summary>
		void AssignPropertiesFromStruct(DeviceInfoSpartan_t deviceInfo);
		void AssignPropertiesFromStruct(SysSettingsSpartan_t sysSettings);
		void AssignPropertiesFromStruct(MeasSettingsSpartan_t measSettings);

		void AssignPropertiesFromStruct(OverallDataSpartan_t overallData);

		/// <summary>
		/// Both OBA layouts are accepted, while the ObaData property holds only the 48-bin one.
		/// </summary>
		void AssignPropertiesFromStruct(ObaDataSpartan_t obaData);
		void AssignPropertiesFromStruct(ObaData48Bins_t obaData);
		void AssignPropertiesFromStruct(ExcdDataSpartan_t excdData);
		void AssignPropertiesFromStruct(LnDataSpartan_t lnData);

		void AssignPropertiesFromStruct(DailyNoise_t dailyNoise);
		void AssignPropertiesFromStruct(PTBInfo_t ptbInfo);

		/// <summary>
		/// Takes the raw LnStatConfig_t, whereas the LnStatConfig property is typed LnStatConfig.
		/// </summary>
		void AssignPropertiesFromStruct(LnStatConfig_t lnConfig);

		void AssignPropertiesFromStruct(CustomReportSettingsSpartan_t customReport);

		void AssignPropertiesFromStruct(RaObaResult_t raOba);
		void AssignPropertiesFromStruct(RaNcResult_t raNc);
		void AssignPropertiesFromStruct(RaRcResult_t raRc);
		void AssignPropertiesFromStruct(RaNrResult_t raNr);

		void AssignPropertiesFromStruct(FileInfoHeaderSpartan_t fileHeader);
		#endregion Methods
	}
}
