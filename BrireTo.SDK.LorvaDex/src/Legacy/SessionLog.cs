using BrireTo.SDK.LorvaDex.Archive;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// One session log entry: the action in the low byte of the flags, the cause in the high byte.
    /// </summary>
    [Serializable]
    public class RunRecord : IArchive
    {
        public int RecordDate { get; set; }
        public ActionCause Type { get; set; }
        public ActionCause Cause { get; set; }
        public short Count { get; set; }
        public int THRecord { get; set; }
        public float Data { get; set; }
        /// <summary>
        /// Index into SessionLog.AudioData or VoiceData for audio and voice entries, else -1.
        /// </summary>
        public int AudioDataIndex { get; set; } = -1;
        public int VoiceDataIndex { get; set; } = -1;

        public RunRecord() { }

        public RunRecord(SessionLog_t log)
        {
            RecordDate = log.time;
            Type = (ActionCause)(log.flags & (ushort)ActionCause.ActionMask);
            Cause = (ActionCause)(log.flags & (ushort)ActionCause.CauseMask);
            Count = log.count;
            THRecord = log.recNum;
            Data = log.data.cal_level;
        }

        public void Serialize(IArchive ar)
        {
            if (ar is MfcArchive mfcAr)
            {
                Serialize(mfcAr);
            }
        }

        public void Serialize(MfcArchive ar)
        {
            ar.Read(out int time);
            ar.Read(out ushort flags);
            ar.Read(out short count);
            ar.Read(out int recNum);
            ar.Read(out float data);
            var log = new SessionLog_t { time = time, flags = flags, count = count, recNum = recNum };
            log.data.cal_level = data;
            var rec = new RunRecord(log);
            RecordDate = rec.RecordDate;
            Type = rec.Type;
            Cause = rec.Cause;
            Count = rec.Count;
            THRecord = rec.THRecord;
            Data = rec.Data;
        }
    }

    /// <summary>
    /// The session log of a legacy SLM record: run records plus the audio and voice clips they point at.
    /// </summary>
    [Serializable]
    public class SessionLog : IArchive
    {
        public IList<RunRecord> RunRecords { get; } = new List<RunRecord>();
        public IList<SoundRecord> AudioData { get; } = new List<SoundRecord>();
        public IList<SoundRecord> VoiceData { get; } = new List<SoundRecord>();

        private int _audioCount;
        private int _voiceCount;

        public RunRecord AddRunRecord(SessionLog_t log)
        {
            return AddRunRecord(new RunRecord(log));
        }

        /// <summary>
        /// Audio and voice entries are numbered in the order they are logged, matching the order
        /// of the clips in AudioData and VoiceData.
        /// </summary>
        public RunRecord AddRunRecord(RunRecord rec)
        {
            if (rec.Type == ActionCause.ActionAudio)
            {
                rec.AudioDataIndex = _audioCount++;
            }
            else if (rec.Type == ActionCause.ActionVoice)
            {
                rec.VoiceDataIndex = _voiceCount++;
            }
            RunRecords.Add(rec);
            return rec;
        }

        /// <summary>
        /// Text of an entry's action: the ActionCause name without its "Action" prefix
        /// (ActionCalChange gives "CalChange"); an unknown code gives its number.
        /// </summary>
        public static string GetLogAction(ActionCause type)
        {
            var action = (ActionCause)((ushort)type & (ushort)ActionCause.ActionMask);
            var name = Enum.IsDefined(typeof(ActionCause), action) ? action.ToString() : ((ushort)action).ToString();
            return name.StartsWith("Action") ? name.Substring("Action".Length) : name;
        }

        /// <summary>
        /// Text of an entry's cause, read according to its action: the marker's name for markers,
        /// the sound-record and time-sync causes for audio and time changes, else the cause name
        /// without its "Cause" prefix; no cause gives an empty string.
        /// </summary>
        public static string GetLogCause(ISlmRecord rec, RunRecord runRec)
        {
            var cause = (ushort)runRec.Cause & (ushort)ActionCause.CauseMask;
            if (cause == 0)
                return string.Empty;

            string name;
            switch ((ActionCause)((ushort)runRec.Type & (ushort)ActionCause.ActionMask))
            {
                case ActionCause.ActionMarker:
                    var marker = (cause >> 8) - 1;
                    return rec?.MarkerNames != null && marker >= 0 && marker < rec.MarkerNames.Length && !string.IsNullOrEmpty(rec.MarkerNames[marker])
                        ? rec.MarkerNames[marker] : "Marker" + (marker + 1);
                case ActionCause.ActionAudio:
                case ActionCause.ActionVoice:
                    name = cause == (ushort)ActionCause.CauseSREvent ? nameof(ActionCause.CauseSREvent)
                        : cause == (ushort)ActionCause.CauseSRMeasurement ? nameof(ActionCause.CauseSRMeasurement)
                        : cause == (ushort)ActionCause.CauseSRTimeHistory ? nameof(ActionCause.CauseSRTimeHistory)
                        : ((ActionCause)cause).ToString();
                    break;
                case ActionCause.ActionTimeChange:
                case ActionCause.ActionNtpSync:
                case ActionCause.ActionGpsSync:
                    name = cause == (ushort)ActionCause.CauseTimeSyncPositive ? nameof(ActionCause.CauseTimeSyncPositive)
                        : cause == (ushort)ActionCause.CauseTimeSyncNegative ? nameof(ActionCause.CauseTimeSyncNegative)
                        : ((ActionCause)cause).ToString();
                    break;
                default:
                    name = Enum.IsDefined(typeof(ActionCause), (ActionCause)cause) ? ((ActionCause)cause).ToString() : cause.ToString();
                    break;
            }
            return name.StartsWith("Cause") ? name.Substring("Cause".Length) : name;
        }

        /// <summary>
        /// The entry's count, shown only for entries that carry a cause.
        /// </summary>
        public static string GetCauseCount(ISlmRecord rec, RunRecord runRec)
        {
            return ((ushort)runRec.Cause & (ushort)ActionCause.CauseMask) != 0 ? runRec.Count.ToString() : string.Empty;
        }

        public void Serialize(IArchive ar)
        {
            if (ar is MfcArchive mfcAr)
            {
                Serialize(mfcAr);
            }
        }

        /// <summary>
        /// Same list layout as the intervals that follow it: two leading ints, then the count and
        /// the entries.
        /// </summary>
        public void Serialize(MfcArchive ar)
        {
            ar.Read(out int dummy);
            ar.Read(out int dummyCount);
            ar.Read(out int recCount);
            for (var i = 0; i < recCount; i++)
            {
                var rec = new RunRecord();
                rec.Serialize(ar);
                AddRunRecord(rec);
            }
        }
    }
}
