/*
 * Common base for parsed meter records: it keeps file, device and range-limit values, and exposes
 * user, location, job and note text by reading through to the T meta record created at
 * construction. Many virtual methods here throw NotImplementedException or return false, so a
 * concrete record must override whatever it relies on. Problems found while parsing are collected
 * in Issues. Newtonsoft serializes every public member unless one is excluded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MVVM;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LorvaDex.Base;

[JsonObject(MemberSerialization.OptOut)]
public abstract class LDRecordBase<T> : ReactiveObservableBase, ILDRecordWithMetaRecord<T>, ILDRecord
    where T : IMetaDataRecord, new()
{
    #region Fields

    /// <summary>
    /// Set by the first Dispose call; later calls skip the guarded block but still reach
    /// base.Dispose.
    /// </summary>
    bool _isDisposed = false;

    #endregion

    #region Properties

    public abstract bool TmsEnabled { get; }

    public abstract long GetTimeHistoryTimestamp(int entryNum);

    public string DataFileName { get; set; }
    public string Model { get; set; }

    public string Manufacturer { get; set; }
    public string SerialNumber { get; set; }
    public string FwVersion { get; set; }
    public string HwVersion { get; set; }

    /// <summary>
    /// Reads fall back to an empty string when MetaRec, GeneralBlock or GeneralInfo is null, and
    /// writes are dropped in that case. A value set before the meta record is filled in is
    /// therefore lost.
    /// </summary>
    public virtual string User
    {
        get => MetaRec?.GeneralBlock?.GeneralInfo?.User ?? "";
        set
        {
            if (MetaRec?.GeneralBlock?.GeneralInfo != null)
                MetaRec.GeneralBlock.GeneralInfo.User = value;
        }
    }
    /// <summary>
    /// Same null handling as User, applied to GeneralInfo.Location.
    /// </summary>
    public virtual string Location
    {
        get => MetaRec?.GeneralBlock?.GeneralInfo?.Location ?? "";
        set
        {
            if (MetaRec?.GeneralBlock?.GeneralInfo != null)
                MetaRec.GeneralBlock.GeneralInfo.Location = value;
        }
    }

    public virtual string JobDescription
    {
        get => MetaRec?.GeneralBlock?.GeneralInfo?.JobDescription ?? "";
        set
        {
            if (MetaRec?.GeneralBlock?.GeneralInfo != null)
                MetaRec.GeneralBlock.GeneralInfo.JobDescription = value;
        }
    }

    /// <summary>
    /// Unlike the text properties, the getter returns null rather than an empty dictionary when
    /// MetaRec or MarkersBlock is missing, and the setter is ignored then.
    /// </summary>
    public IDictionary<uint, string> SessionLogNotes
    {
        get => MetaRec?.MarkersBlock?.SessionLogNotes; 
        set
        {
            if (MetaRec?.MarkersBlock != null)
                MetaRec.MarkersBlock.SessionLogNotes = value;
        }
    }

    public virtual string GenInfoNote
    {
        get => MetaRec?.GeneralBlock?.GeneralInfo?.Note ?? "";
        set
        {
            if (MetaRec?.GeneralBlock?.GeneralInfo != null)
                MetaRec.GeneralBlock.GeneralInfo.Note = value;
        }
    }

    public virtual string FilePath { get; set; }
    public virtual long FileSize { get; set; }

    /// <summary>
    /// Both call methods that throw NotImplementedException in this class, so reading either one
    /// needs a derived override.
    /// </summary>
    public virtual string Metric1Type => GetMetricType();
    public virtual float Metric1Level => GetMetricValue();

    public virtual uint StartTimeSeconds { get; set; }
    public virtual uint RunTimeSeconds { get; set; }
    /// <summary>
    /// Both stay at -1 until a parser sets a count.
    /// </summary>
    public int NumEvents { get; set; } = -1;
    public int NumOverloads { get; set; } = -1;

    public int UserRow{ get; set; } = 0;
    public int LocationRow { get; set; } = 0;
    public int JobDescriptionRow { get; set; } = 0;
    public int NoteRow { get; set; } = 0;
    public int IssueRow { get; set; } = 0;

    /// <summary>
    /// True for any ParseErrors value other than ParseError.None.
    /// </summary>
    public bool ParseErrorOccurred{ get => (ParseErrors != ParseError.None ); } 
    public ParseError ParseErrors { get; set; }
    public virtual long LastModifiedTime {get;set;}

	public float[] NFUnderRangeLimitsRms { get; set; }
	public float[] NFUnderRangeLimitsPeak { get; set; }
	public float[] NFUnderNoiseFloor { get; set; }
	public float[] UnderRangeLimitsOctave { get; set; }
	public float[] UnderRangeLimitsThirdOctave { get; set; }
    public float[] NoiseFloorOctave { get; set; }
    public float[] NoiseFloorThirdOctave { get; set; }
    public float NFOverload { get; set; } = 0;
    public PreampType NFPreampType { get; set; }
    public MeterType MeterType { get; set; }
    public uint PurOptions {  get; set; }
    public PTBInfo_t PTBInfo { get; set; }
    public string PreampName { get; set; }
    public uint SequenceId { get; set; }
    public string UniqueFileId { get; set; }
    public IList<ParseIssue> Issues { get; set; } =new List<ParseIssue>();
    public IRoomAcoustics Rooms { get; set; }
    public uint RoomAcousticsEnable { get; set; }

    public int SkipThreshold { get; set; } = int.MaxValue - 1;

    /// <summary>
    /// Built with T's parameterless constructor, so it starts non-null; the pass-through properties
    /// still check for null in case it is replaced.
    /// </summary>
    public T MetaRec { get; set; } = new T();
    #endregion

    #region Constructors

    /// <summary>
    /// The limit and noise-floor arrays are sized by the SlmConstants counts so that parsers can
    /// index them without allocating first.
    /// </summary>
    protected LDRecordBase()
    {
		NFUnderRangeLimitsRms = new float[SlmConstants.NumWeights];
		NFUnderRangeLimitsPeak = new float[SlmConstants.NumWeights];
		NFUnderNoiseFloor = new float[SlmConstants.NumWeights];
		UnderRangeLimitsOctave = new float[SlmConstants.FullOctaveBins];
		UnderRangeLimitsThirdOctave = new float[SlmConstants.ThirdOctaveBins];
		NoiseFloorOctave = new float[SlmConstants.FullOctaveBins];
		NoiseFloorThirdOctave = new float[SlmConstants.ThirdOctaveBins];
	}

    #endregion

    #region Methods

	public virtual JObject GetChartInfo()
	{
		throw new NotImplementedException();
	}

	public virtual void UpdateChartInfo(JObject info)
	{
		throw new NotImplementedException();
	}

    public virtual string GetMetricType()
    {
        throw new NotImplementedException();
    }

    public virtual float GetMetricValue()
    {
        throw new NotImplementedException();
    }

    public virtual string GetDesiredMetricSetting()
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Passes empty settings to the overload below, which throws unless a derived record overrides
    /// it.
    /// </summary>
    public virtual JObject GetRoomsDataAsJson()
    {
        return GetRoomsDataAsJson(new JObject());
    }
    public virtual JObject GetRoomsDataAsJson(JObject settings)
    {
        throw new NotImplementedException();
    }
    public virtual string GetFullModelString()
    {
        // The model text depends only on MeterType, which is passed to TaldeFen.
        return TaldeFen.GetFullModelString(MeterType);
    }
    public virtual void SetPreampName()
    {
        
    }

    public virtual string GetMicrophoneInfo()
    {
        throw new NotImplementedException();
    }

    public virtual Calibration GetPreCalData(bool skipSessionLog = false)
    {
        throw new NotImplementedException();
    }
    /// <summary>
    /// All six room-acoustics queries return false here, so a record that does not override them
    /// reports the feature as absent.
    /// </summary>
    public virtual bool IsRoomAcousticsOptionInstalled()
    {
        return false;
    }
    public virtual bool IsRoomAcousticsAvailable()
    {
        return false;
    }

    public virtual bool IsRoomAcousticsEnabled()
    {
        return false;
    }
	public virtual bool IsRaNcEnabled()
	{
		return false;
	}

	public virtual bool IsRaRcEnabled()
	{
		return false;
	}

	public virtual bool IsRaNrEnabled()
	{
		return false;
	}

    /// <summary>
    /// Comparing with true turns a null Issues list into false instead of an exception.
    /// </summary>
    public bool HasSeriousIssues()
    {
        return Issues?.Any(i => i.Severity == IssueSeverity.Serious) == true;
    }

    /// <summary>
    /// Recreates the list if Issues was set to null. Severity defaults to Serious, so a call with
    /// only a message makes HasSeriousIssues return true.
    /// </summary>
    public void AddIssue(string message, IssueSeverity severity = IssueSeverity.Serious)
    {
        if (Issues == null)
            Issues = new List<ParseIssue>();

        Issues.Add(new ParseIssue(message, severity));
    }

    /// <summary>
    /// Returns an empty sequence when Issues is null. Select is lazy, so issues added before
    /// enumeration are included.
    /// </summary>
    public IEnumerable<string> GetIssueMessages()
    {
        return Issues?.Select(i => i.Message) ?? Enumerable.Empty<string>();
    }

    #region IDisposable


    /// <summary>
    /// Only the flag is set here; base.Dispose sits in finally, so it runs on every call, including
    /// repeats.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        try
        {
            if (!_isDisposed)
            {
                    _isDisposed = true;
            }
        }
        finally
        {
            base.Dispose(disposing);
        }
    }

    #endregion

    #endregion
}
