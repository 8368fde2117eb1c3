/*
 * Holds one decoded measurement file as a mutable record: device, settings and overall-result
 * blocks, plus lists of time-history entries, intervals, session-log entries and sound recordings.
 * Availability checks combine record-level flags with MeasSettings fields, the first word of
 * Options, the firmware version and whether the first interval carries data. GetTimeHistoryRecords
 * turns the time history into a JSON object of headers, units, adjustability and rows. It thins
 * the rows when the entry count exceeds SkipThreshold. The header objects are cached in private
 * fields on the first call and reused after that. GetAudioData reports each sound recording's
 * length in milliseconds from its stream size and the configured audio rates.
 */
using DynamicData;
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Services;
using Newtonsoft.Json.Linq;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    [Serializable]
    public partial class SpartanRecord : LDRecordBase<SpartanMetaRecord>, ISpartanRecord, ILDRecordWithMetaRecord<SpartanMetaRecord>, ILDRecord
    {
        private bool _isDisposed;
        /// <summary>
        /// Setting-name-to-evaluator tables shared by all records; key 0 holds the X21 table.
        /// </summary>
        public static Dictionary<int, Dictionary<string, Func<ILDRecord, float>>> MetricLookup { get; } =
            new()
            {
                [0] = new()
            };

        /// <summary>
        /// Returns a live view of the keys in table 0, so settings added to MetricLookup[0] later
        /// still show up. Table 0 exists from the static initializer; removing it would make this
        /// throw KeyNotFoundException.
        /// </summary>
        public static IEnumerable<string> GetMetrics()
        {
            return MetricLookup[0].Keys;
        }

        private readonly float _undefinedValue = -999.9f;
        private readonly string _cr = Environment.NewLine;
        private MarkerInfo[] _commentArray;

        private readonly float _invertSampleRate = 1;

        private IList<EditBandInfo> _editBandArray = new List<EditBandInfo>();

        /// <summary>
        /// These three caches are filled together by the first GetTimeHistoryRecords call with a
        /// non-negative start and are never rebuilt. Later changes to MetricMetaMapping or the
        /// metric flags therefore do not change the headers, units or adjustability that are
        /// returned.
        /// </summary>
        private JArray _thHeaders;
        private JObject _thEditBandAdjustable;
        private JObject _thUnits;
        private JObject _measHistJson;
        private JArray _intervalHeaders;
        private JArray _cellFormat;
        private JObject _overallFileJson;

        //File info, file manifest block derived members
        #region FileInfoMembers
        public CustomReportSettingsSpartan_t CustomReportSettings { get; set; } = new CustomReportSettingsSpartan_t()
        {
            CustomReportFlags0 = 0xFFFFFFFD,
            CustomReportFlags1 = 0xFFFFFFFF,
            CustomReportFlags2 = 0xFFFFFFFF,
            CustomReportFlags3 = 0xFFFFFFFF,
            CustomReportFlags4 = 0xFFFFFFFF,
            CustomReportFlags5 = 0xFFFFFFFF,
            CustomReportFlags6 = 0xFFFFFFFF,
            CustomReportFlags7 = 0xFFFFFFFF
        };
        /// <summary>
        /// Each list starts empty, so counts, LINQ queries and the availability checks work on a
        /// freshly constructed record before any data is loaded.
        /// </summary>
        public IList<TimeHistoryEntry_t> TimeHistory { get; set; } = new List<TimeHistoryEntry_t>();
        public IList<SessionLogEntry_t> SessionLog { get; set; } = new List<SessionLogEntry_t>();
        public IList<SpartanInterval> Intervals { get; set; } = new List<SpartanInterval>();
        public IList<string> Notes { get; set; } = new List<string>();
        public IList<SpartanSoundRecord> SoundRecords { get; set; } = new List<SpartanSoundRecord>();
        /// <summary>
        /// The option checks read only the first element, as a SpartanOption bit set; any further
        /// words are not consulted by this class.
        /// </summary>
        public IList<uint> Options { get; set; } = new List<uint>();
        public bool UsesTimeHistoryPeriodEnum { get; set; } = true;
        /// <summary>
        /// skipThreshold caps how many time-history rows GetTimeHistoryRecords emits before it
        /// starts stepping over entries. The dose arrays are sized by the SpartanConstants channel
        /// and alarm counts, and LnPercentiles gets six slots.
        /// </summary>
        public SpartanRecord(int skipThreshold = 100000) : base()
        {
            SkipThreshold = skipThreshold;
            LnPercentiles = new float[6];
            DoseCriteria = new SpartanDoseCriteria_t[SpartanConstants.DoseChannels];
            DoseAlarm = new AlarmConfig_t[SpartanConstants.DoseAlarms];
            Twa = new Twa_t[SpartanConstants.DoseChannels];
        }

        public ManifestBlockSpartan_t FileManifest { get; set; }

        public DeviceInfoSpartan_t DeviceInfo { get; set; }

        public SysSettingsSpartan_t SysSettings { get; set; }

        public MeasSettingsSpartan_t MeasSettings { get; set; }

        public OverallDataSpartan_t OverallData { get; set; }

        public int OverallDataVer { get; set; }

        public ModifiedDataSpartan_t ModOverallData { get; set; }

        public ObaData48Bins_t ObaData { get; set; }

        public ExcdDataSpartan_t ExcdData { get; set; }

        public LnDataSpartan_t LnData { get; set; }

        public DailyNoise_t DailyNoise { get; set; }

        public PrePostCalSpartan_v2_t PreCal { get; set; }

        public PrePostCalSpartan_v2_t PostCal { get; set; }

        public CalCheckHistorySnapshotSpartan_t CalCheckHistory { get; set; }

        public LnStatConfig LnStatConfig { get; set; }

        public float[] ProfileData { get; set; }

        public byte[] RangeData { get; set; }
        public string DeviceDesc { get; set; }
        public IAgencyApprovalInfo AgencyInfo { get; set; }
        public bool IsOptionsValid { get; set; }

        public override uint StartTimeSeconds { get; set; }
        public override uint RunTimeSeconds { get; set; }

        #endregion FileInfoMembers

        //Angular Data members
        #region AngularDataMembers
        public Twa_t[] Twa { get; set; }

        [DisplayableMetric] public float Leq { get; set; }
        [DisplayableMetric] public float LAeq { get; set; }
        public float LApk { get; set; }
        public uint TApk { get; set; }

        [DisplayableMetric] public float LCeq { get; set; }
        [DisplayableMetric] public float LCpk { get; set; }
        public uint TCpk { get; set; }

        [DisplayableMetric] public float LZeq { get; set; }
        [DisplayableMetric] public float LZpk { get; set; }
        public uint TZpk { get; set; }

        [DisplayableMetric] public float LAFmax { get; set; }
        [DisplayableMetric] public float LCminusA { get; set; }
        [DisplayableMetric] public float LAIeq { get; set; }
        [DisplayableMetric] public float Dose { get; set; }
        [DisplayString("Lex,8H", DisplayStringType.DisplayString)]
        [DisplayableMetric] public float Lex { get; set; }
        public uint OverloadCount { get; set; }
        public float OverloadDuration { get; set; }
        public uint MotionCount { get; set; }
        public uint BumpCount { get; set; }
        public SpartanWeighting FreqWeighting { get; set; }
        public SpartanWeighting PeakWeighting { get; set; }
        public DetectorSelect TimeWeighting { get; set; }

        #endregion AngularDataMembers

        //Excedance Data members

        public SpartanDoseCriteria_t[] DoseCriteria { get; set; }
        public AlarmConfig_t[] DoseAlarm { get; set; }
        public bool AnyDoseEnabled { get; set; }
        public bool AnyDoseModeDose { get; set; }
        public bool AnyDoseModeIso { get; set; }
        public bool TimeHistoryEnabled { get; set; }
        public bool TimeHistoryObaEnabled { get; set; }
        public int TimeHistoryPeriod { get; set; }
        public uint LegacyTimeHistoryFlags { get; set; }
        public MinMax TimeHistoryMinMax { get; set; }

        public bool ObaEnabled { get; set; }
        public SpartanWeighting ObaFreqWeighting { get; set; }
        public DetectorSelect ObaTimeWeighting { get; set; }

        public bool EventSoundEnabled { get; set; }
        public uint SoundRecTriggerSource { get; set; }
        public float SoundRecTriggerLevel { get; set; }
        public uint SoundRecMinInterval { get; set; }
        public uint SoundRecEventPeriod { get; set; }
        public uint SoundRecPreEventPeriod { get; set; }
        public SoundRecSampleRate SoundRecSampleRate { get; set; }
        public SoundRecFormat SoundRecFormat { get; set; }
        public int AudioSampleRate { get; set; }
        public int AudioBitRate { get; set; }
        public bool SoundRecCompressed { get; set; }

        public float SPL1 { get; set; }
        public float SPL2 { get; set; }
        public float Peak1 { get; set; }
        public float Peak2 { get; set; }
        public float Peak3 { get; set; }

        public bool AutoCalEnabled { get; set; }
        public bool CalCheckEnabled { get; set; }
        public uint CalCheckTime { get; set; }
        public TimerMode TimerMode { get; set; }
        public uint TimerStartDate { get; set; }
        public uint TimerStopDate { get; set; }
        public int Timer1StartTime { get; set; }
        public int Timer1StopTime { get; set; }
        public bool Timer2Enabled { get; set; }
        public int Timer2StartTime { get; set; }
        public int Timer2StopTime { get; set; }
        public bool Timer3Enabled { get; set; }
        public int Timer3StartTime { get; set; }
        public int Timer3StopTime { get; set; }
        public int TimedStopDuration { get; set; }
        public bool DailyTimerMerged { get; set; }
        public ContinuousModeInterval ContinuousInterval { get; set; }
        public bool IntervalTimeSynced { get; set; }

        public int DayTime { get; set; }
        public int EveningTime { get; set; }
        public float EveningPenalty { get; set; }
        public int NightTime { get; set; }
        public float NightPenalty { get; set; }

        public bool LnEnabled { get; set; }
        public float[] LnPercentiles { get; set; }
        public SpartanWeighting LnFreqWeighting { get; set; }
        public DetectorSelect LnTimeWeighting { get; set; }
        public bool MeasHistEnabled { get; set; }
        public uint MeasHistInterval { get; set; }
        public bool GainEnabled { get; set; }
        public bool BackEraseEnabled { get; set; }
        public string Marker1 { get; set; }
        public string Marker2 { get; set; }
        public string Marker3 { get; set; }
        public string Marker4 { get; set; }
        public string Marker5 { get; set; }
        public string Marker6 { get; set; }
        public string Marker7 { get; set; }
        public string Marker8 { get; set; }
        public string Marker9 { get; set; }
        public string Marker10 { get; set; }
        public string[] Markers { get; set; }

        public TimeHistoryMetricFlags TimeHistoryMetricFlags { get; set; }
        public TimeHistoryMetricFlags_B2 TimeHistoryMetricFlags_B2 { get; set; }
        public TimeHistoryMetricFlags_B3 TimeHistoryMetricFlags_B3 { get; set; }
        public TimeHistoryMetricFlags_B4 TimeHistoryMetricFlags_B4 { get; set; }
        public bool FileHadMetaRecord { get; private set; }

        /// <summary>
        /// CallerMemberName makes the compiler pass the calling member's name, so the flag changes
        /// only when this is called from a member named Translate. Calls from any other member are
        /// ignored without error, unless callerName is passed explicitly.
        /// </summary>
        public void SetFileHadMetaRecordProp(bool state, [CallerMemberName] string callerName = "")
        {
            if (callerName == "Translate")
            {
                FileHadMetaRecord = state;
            }
        }

        /// <summary>
        /// When any link of the chain is null the comparison is on a null int?, which is false, so
        /// a record without a meta record reports no edit bands. HasComments follows the same rule.
        /// </summary>
        public bool HasEditBands { get { return MetaRec?.EditBandBlock?.EditBands?.Count > 0; } }
        public bool HasComments { get { return MetaRec?.MarkersBlock?.Markers?.Count > 0; } }
        public bool HasNotes { get { return !string.IsNullOrEmpty(MetaRec?.GeneralBlock?.GeneralInfo?.Note); } }
        public string LocalDataFileName { get; set; }

        public uint FwDateTime { get; set; }

        /// <summary>
        /// User, Location, JobDescription and GenInfoNote share one pattern. The getter returns an
        /// empty string when MetaRec, its GeneralBlock or GeneralInfo is null. The setter drops the
        /// value in that case, so a value set before the meta record is attached is lost.
        /// </summary>
        public override string User
        {
            get { return MetaRec?.GeneralBlock?.GeneralInfo?.User ?? ""; }
            set
            {
                if (MetaRec?.GeneralBlock?.GeneralInfo != null)
                {
                    MetaRec.GeneralBlock.GeneralInfo.User = value;
                }
            }
        }

        public override string Location
        {
            get { return MetaRec?.GeneralBlock?.GeneralInfo?.Location ?? ""; }
            set
            {
                if (MetaRec?.GeneralBlock?.GeneralInfo != null)
                {
                    MetaRec.GeneralBlock.GeneralInfo.Location = value;
                }
            }
        }

        public override string JobDescription
        {
            get { return MetaRec?.GeneralBlock?.GeneralInfo?.JobDescription ?? ""; }
            set
            {
                if (MetaRec?.GeneralBlock?.GeneralInfo != null)
                {
                    MetaRec.GeneralBlock.GeneralInfo.JobDescription = value;
                }
            }
        }

        public override string GenInfoNote
        {
            get { return MetaRec?.GeneralBlock?.GeneralInfo?.Note ?? ""; }
            set
            {
                if (MetaRec?.GeneralBlock?.GeneralInfo != null)
                {
                    MetaRec.GeneralBlock.GeneralInfo.Note = value;
                }
            }
        }

        /// <summary>
        /// True when GetTimeHistoryPeriod returns less than 1, meaning a sub-second period. It also
        /// raises the minimum metric count a row needs in GetTimeHistoryRecords from more than 1 to
        /// more than 2.
        /// </summary>
        public override bool TmsEnabled
        {
            get { return this.GetTimeHistoryPeriod() < 1f; }
        }

        public IList<X21MetricMeta> MetricMetaMapping { get; set; }

        public int NumberTimeHistoryRecords
        {
            get { return TimeHistory.Count; }
        }

        public int NumberSessionLogEntries
        {
            get { return SessionLog.Count; }
        }

        public float? ThPeriod { get; set; }

        /// <summary>
        /// stopRecord is used as a count for Take, not as an end index. A value of -1, or one
        /// larger than the remaining entries, becomes the remainder. Example: with 10 entries,
        /// startRecord 3 and stopRecord -1 give 7, so entries 3 to 9 are returned. A start past the
        /// end gives a negative count, and Take then yields nothing.
        /// </summary>
        public (TimeHistoryMetricFlags, IEnumerable<TimeHistoryEntry_t>) GetTimeHistoryRecords730(uint startRecord = 0U, int stopRecord = -1)
        {
            if ((stopRecord == -1) || (stopRecord > (TimeHistory.Count - startRecord)))
            {
                stopRecord = ((int)TimeHistory.Count - (int)startRecord);
            }

            return (
                TimeHistoryMetricFlags,
                TimeHistory
                    .Skip((int)startRecord)
                    .Take(stopRecord)
            );
        }

        /// <summary>
        /// Takes a start and a count; a negative count, or one past the end, is clamped to the
        /// remainder. Example: with 10 entries, startRecord 4 and numRecords 20 gives 6. The result
        /// is lazy, so changes to TimeHistory before enumeration are seen.
        /// </summary>
        public IEnumerable<TimeHistoryEntry_t> GetTimeHistoryRecordsX21(int startRecord = 0, int numRecords = -1)
        {
            if ((numRecords < 0) || (numRecords > (TimeHistory.Count - startRecord)))
            {
                numRecords = ((int)TimeHistory.Count - (int)startRecord);
            }
            
            return TimeHistory
                    .Skip(startRecord)
                    .Take(numRecords);
        }

        /// <summary>
        /// Builds an object with Metrics, Units, Adjustable and Data, where each Data row is
        /// timestamp, flags and then metric values. A negative startRecord returns an empty object
        /// with none of these keys.
        /// </summary>
        public JObject GetTimeHistoryRecords(int startRecord = 0, int stopRecord = -1, bool fromJavascript = false)
        {
            JObject overall = new JObject();
            int valueCount = 0;

            if (startRecord >= 0)
            {
                // Unlike GetTimeHistoryRecords730, stopRecord is an exclusive end index here; -1
                // or any value above the count is clamped to the count.
                if (stopRecord == -1)
                {
                    stopRecord = this.TimeHistory.Count;
                }

                if (stopRecord > this.TimeHistory.Count)
                {
                    stopRecord = this.TimeHistory.Count;
                }

                if (_thHeaders == null)
                {
                    _thHeaders = new JArray();
                    _thEditBandAdjustable = new JObject();
                    _thUnits = new JObject();
                    // The first two headers match the first two cells of every row, the timestamp
                    // and the flags.
                    _thHeaders.Add("timestamp");
                    _thHeaders.Add("flags");
                    if (MetricMetaMapping != null)
                    {
                        // Only entries that are both IsMetric and IsLinear become columns, ordered
                        // by Column. This is the same filter and order as metricMetaList below, so
                        // headers line up with row values. JObject.Add throws on a duplicate
                        // Header.
                        foreach (var x21Meta in MetricMetaMapping.OrderBy(m => m.Column))
                        {
                            if (x21Meta.IsMetric && x21Meta.IsLinear)
                            {
                                var thUnitsKey = x21Meta.Header;
                                _thHeaders.Add(thUnitsKey);
                                _thUnits.Add(thUnitsKey, x21Meta.Units);
                                _thEditBandAdjustable.Add(thUnitsKey, x21Meta.Adjustable);
                            }
                        }
                    }
                    else
                    {
                        // Without a mapping, each of the four flag sets is passed to
                        // GetTimeHistHeaders in turn, in this order.
                        GetTimeHistHeaders(TimeHistoryMetricFlags);
                        GetTimeHistHeaders(TimeHistoryMetricFlags_B2);
                        GetTimeHistHeaders(TimeHistoryMetricFlags_B3);
                        GetTimeHistHeaders(TimeHistoryMetricFlags_B4);
                    }
                }

                overall["Metrics"] = _thHeaders;
                overall["Units"] = _thUnits;
                overall["Adjustable"] = _thEditBandAdjustable;

                JArray longData = new JArray();
                valueCount = this.TimeHistory.Count;
                if (this.TimeHistory.Count > 0 && startRecord < this.TimeHistory.Count)
                {
                    // Above the threshold, valueCount turns from a total into a step. Example:
                    // 250,000 entries with SkipThreshold 100,000 give a step of ceil(2.5) = 3,
                    // about 83,334 rows. A positive start is rounded up to a multiple of the step
                    // (10 becomes 12), so successive pages sample the same indices.
                    if (valueCount > SkipThreshold)
                    {
                        valueCount = (int)Math.Ceiling((double)valueCount / SkipThreshold);
                        if (startRecord > 0)
                        {
                            startRecord = (((startRecord + valueCount - 1) / valueCount) * valueCount);
                        }
                    }
                    else
                    {
                        // At or below the threshold every entry from startRecord to stopRecord is
                        // emitted.
                        valueCount = 1;
                    }

                    // A null mapping yields an empty list, so rows then hold only the timestamp
                    // and flags even when metric values exist.
                    var metricMetaList = MetricMetaMapping?.Where(m => m.IsMetric && m.IsLinear).OrderBy(m => m.Column).ToList() ?? new List<X21MetricMeta>();

                    long lastTimeStampMs = 0;

                    for (int i = startRecord; i < stopRecord; i += valueCount)
                    {
                        TimeHistoryEntry_t th = this.TimeHistory[i];
                        JArray row = new JArray();
                        long timestampMilliseconds = (long)th.TimestampMs;
                        // Emitted timestamps are forced to rise strictly: a value equal to or
                        // below the previous one becomes the previous plus 1. Example: 1000, 1000,
                        // 999 become 1000, 1001, 1002. Because the tracker starts at 0, a first
                        // timestamp of 0 is emitted as 1.
                        if (lastTimeStampMs >= timestampMilliseconds)
                        {
                            timestampMilliseconds = lastTimeStampMs + 1;
                        }
                        row.Add(timestampMilliseconds);
                        lastTimeStampMs = timestampMilliseconds;

                        row.Add(th.Flags);
                        // Metric cells are added only if the entry has more values than this start
                        // index. A value whose MetricListIndex is out of range is skipped instead
                        // of filled, so such a row has fewer cells than there are headers.
                        var metricStartIndex = TmsEnabled ? 2 : 1;
                        if (th.X21MetricsList.Count > metricStartIndex)
                        {
                            foreach (var metricMeta in metricMetaList)
                            {
                                if (metricMeta.IsMetric && th.X21MetricsList.Count > metricMeta.MetricListIndex)
                                {
                                    row.Add(th.X21MetricsList[metricMeta.MetricListIndex]);
                                }
                                else if (!metricMeta.IsMetric && th.X21SpecialList.Count > metricMeta.MetricListIndex)
                                {
                                    row.Add(th.X21SpecialList[metricMeta.MetricListIndex]);
                                }
                            }
                        }

                        longData.Add(row);
                    }
                }

                overall["Data"] = longData;
            }

            return overall;
        }

        /// <summary>
        /// Either the record-level flag or a nonzero MeasSettings.OBAEnable counts as enabled.
        /// IsMeasHistEnabled and IsLnEnabled follow the same either-or rule.
        /// </summary>
        public bool IsObaAvailable()
        {
            return ObaEnabled || ((uint)MeasSettings.OBAEnable) > 0;
        }

        public bool IsMeasHistEnabled()
        {
            return MeasHistEnabled || ((uint)MeasSettings.MeasHistEnable) > 0;
        }

        /// <summary>
        /// Enabled alone is not enough; at least one interval must have been loaded.
        /// </summary>
        public bool IsMeasHistAvailable()
        {
            return IsMeasHistEnabled() && Intervals.Any();
        }

        public bool IsLnEnabled()
        {
            return LnEnabled || ((uint)MeasSettings.LNEnable) > 0;
        }

        public bool IsMeasHistLnAvailable()
        {
            // Also requires the firmware version to reach the Ln history threshold. Only the first
            // interval is inspected, as the sample for all intervals.
            if (IsMeasHistAvailable() && IsLnEnabled() && FwVersion.VersionGreaterOrEqualTo(SpartanConstants.X21MeasHistLnAvailableVersion))
            {
                return Intervals[0]?.LnValues != null;
            }
            return false;
        }

        public bool IsMeasHistObaAvailable()
        {
            // Same gating as the Ln check, with the OBA version threshold. A null first interval
            // gives false rather than an exception, and then the oba array of its ObaData decides
            // the result.
            if (IsMeasHistAvailable() && IsObaAvailable() && FwVersion.VersionGreaterOrEqualTo(SpartanConstants.X21MeasHistObaAvailableVersion))
            {
                var intervalRec = Intervals[0];
                if (intervalRec == null)
                {
                    return false;
                }

                return intervalRec.ObaData.oba != null;
            }
            return false;
        }

        public bool IsCommunityNoiseAvailable()
        {
            // An empty Options list means no options, so this returns false instead of indexing
            // into it.
            return Options.Count > 0 && ((SpartanOption)Options[0]).HasFlag(SpartanOption.Community);
        }

        public bool IsBackEraseEnabled()
        {
            return BackEraseEnabled;
        }

        public override bool IsRoomAcousticsOptionInstalled()
        {
            return Options.Count > 0 && ((SpartanOption)Options[0]).HasFlag(SpartanOption.Rooms);
        }

        public override bool IsRoomAcousticsAvailable()
        {
            // Needs the option installed, at least one of the NC, RC or NR modes enabled, and room
            // data whose OBA is valid. A null Rooms gives false.
            if (IsRoomAcousticsOptionInstalled() && IsRoomAcousticsEnabled())
            {
                return Rooms?.IsObaValid ?? false;
            }

            return false;
        }

        public override bool IsRoomAcousticsEnabled()
        {
            return (IsRoomAcousticsOptionInstalled() &&
                    (IsRaNcEnabled() || IsRaRcEnabled() || IsRaNrEnabled()));
        }

        public override bool IsRaNcEnabled()
        {
            // Each room-acoustics mode needs both the general Ra bit and its own bit. With Nc set
            // but Ra clear, this returns false. The RC and NR checks follow the same rule.
            return RoomAcousticsEnable.HasFlag(RaEnable.Ra) && RoomAcousticsEnable.HasFlag(RaEnable.Nc);
        }

        public override bool IsRaRcEnabled()
        {
            return RoomAcousticsEnable.HasFlag(RaEnable.Ra) && RoomAcousticsEnable.HasFlag(RaEnable.Rc);
        }

        public override bool IsRaNrEnabled()
        {
            return RoomAcousticsEnable.HasFlag(RaEnable.Ra) && RoomAcousticsEnable.HasFlag(RaEnable.Nr);
        }

        /// <summary>
        /// Keys are each record's position in SoundRecords as a string, and each value is an object
        /// with length in milliseconds. Null records or null streams are skipped, so keys can have
        /// gaps. A failure on one record is written to the console and the loop continues without
        /// that key.
        /// </summary>
        public JObject GetAudioData()
        {
            JObject audioData = new JObject();

            foreach (SpartanSoundRecord soundRecord in this.SoundRecords)
            {
                if (soundRecord != null && soundRecord.DataStream != null)
                {
                    try
                    {
                        long length = this.GetAudioLength(soundRecord.DataStream);
                        // IndexOf returns the first match, so an instance listed twice writes both
                        // results to the first position's key.
                        string index = this.SoundRecords.IndexOf(soundRecord).ToString();

                        audioData[index] = new JObject { { "length", length } };
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Error processing sound record: " + ex.Message);
                    }
                }
            }

            return audioData;
        }

        /// <summary>
        /// Length is stream bytes times MilliPerSecond divided by bytes per second, where bytes per
        /// second is AudioBitRate times AudioSampleRate divided by BitsPerByte. Example, if
        /// BitsPerByte is 8 and MilliPerSecond is 1000: 16 and 48,000 give 96,000 bytes per second,
        /// and 960,000 bytes give 10,000 ms. A non-seekable stream gives 0.
        /// </summary>
        private long GetAudioLength(Stream dataStream)
        {
            long length = 0;
            if (dataStream.CanSeek)
            {
                long dataLength = dataStream.Length;
                long bitsPerSecond = (long)this.AudioBitRate * this.AudioSampleRate;
                // If this integer division comes to zero, for example when either rate is 0, the
                // next line throws DivideByZeroException. GetAudioData catches it and skips that
                // record.
                long bytesPerSecond = bitsPerSecond / SlmConstants.BitsPerByte;
                length = dataLength * (long)SlmConstants.MilliPerSecond / bytesPerSecond;
            }
            return length;
        }
    }
}
