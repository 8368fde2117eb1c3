/*
 * Holds one flat set of meter measurement settings as a struct whose public fields are read and
 * written under fixed JSON tag names, with strings sized by MarshalAs for a fixed-width marshalled
 * layout. Four dose blocks, two alarm blocks and the timer, time-history, sound-recording and
 * marker groups sit side by side as plain fields, some marked with Supported attributes naming a
 * meter type or with JsonIgnore. Two implicit operators build an instance from
 * MeasSettingsSpartanV1_t or MeasSettingsSpartanV2_t. Each reflects over the source type's public
 * fields and copies each one into the same-named field here, converting CriterionTime floats or
 * mismatched enums along the way. After either copy, OBATimeWeight is overwritten from the
 * source's TimeWeighting.
 */
using System;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SDK.LorvaDex.Core;

/// <summary>
/// C# structs use sequential layout by default, so field declaration order is the marshalled layout
/// order. Inserting, removing or reordering a field shifts every later field. Serialized JSON keys
/// on the tag strings, not the C# field names.
/// </summary>
[Serializable]
public struct MeasSettingsSpartan_t : ISupportByteArrayConversion
{
    /// <summary>
    /// Main level weighting settings; the same weighting types recur in each dose block and in the
    /// LN and OBA groups below.
    /// </summary>
    [JsonProperty("TAG_SPL_FREQ_WEIGHT")]
	public FreqWeighting_t FrequencyWeighting;
    [JsonProperty("TAG_SPL_TIME_WEIGHT")]
	public DetectorSelect_t TimeWeighting;
    [JsonProperty("TAG_PEAK_FREQ_WEIGHT")]
    public PeakWeighting_t PeakWeighting;

    /// <summary>
    /// First of four dose blocks with identical field sequences under DOS1 to DOS4 tags. Only the
    /// number in the field and tag names differs between blocks.
    /// </summary>
    [JsonProperty("TAG_DOS1_ENABLED")]
    public PropOnOff_t Dos1Enable;
    [JsonProperty("TAG_DOS1_CONFIG_SELECT")]
    public Int32 Dos1ConfigSelect;
    [JsonProperty("TAG_DOS1_MODE")]
    public DoseMode_t Dos1Mode;
	/// <summary>
	/// ByValTStr with SizeConst 16 makes the title a fixed inline character buffer when marshalled.
	/// The terminator takes one slot, so at most 15 characters survive marshalling and longer
	/// titles are cut.
	/// </summary>
	[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
    [JsonProperty("TAG_DOS1_TITLE")]
    public string Dos1Title;
    [JsonProperty("TAG_DOS1_FREQ_WEIGHT")]
    public FreqWeighting_t Dos1FrequencyWeighting;
    [JsonProperty("TAG_DOS1_TIME_WEIGHT")]
    public DetectorSelect_t Dos1TimeWeighting;
    [JsonProperty("TAG_DOS1_PEAK_WEIGHT")]
    public PeakWeighting_t Dos1PeakWeighting;
    [JsonProperty("TAG_DOS1_EXCH_RATE")]
    public ExchangeRateId_t Dos1ExchangeRate;
    [JsonProperty("TAG_DOS1_THRES_ENABLE")]
    public PropOnOff_t Dos1ThresholdEnable;
    [JsonProperty("TAG_DOS1_THRES_LEVEL")]
    public float Dos1ThresholdLevel;
    [JsonProperty("TAG_DOS1_CRIT_LEVEL")]
    public float Dos1CriterionLevel;
    /// <summary>
    /// Stored as int here, while V1 carries this field as float; the V1 operator rounds it on the
    /// way in.
    /// </summary>
    [JsonProperty("TAG_DOS1_CRIT_TIME")]
    public int Dos1CriterionTime;
    [JsonProperty("TAG_DOS1_SHIFT_TIME")]
    public float Dos1ShiftTime;

    [JsonProperty("TAG_DOS2_ENABLED")]
    public PropOnOff_t Dos2Enable;
    [JsonProperty("TAG_DOS2_CONFIG_SELECT")]
    public Int32 Dos2ConfigSelect;
    [JsonProperty("TAG_DOS2_MODE")]
    public DoseMode_t Dos2Mode;
	[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
    [JsonProperty("TAG_DOS2_TITLE")]
    public string Dos2Title;
    [JsonProperty("TAG_DOS2_FREQ_WEIGHT")]
    public FreqWeighting_t Dos2FrequencyWeighting;
    [JsonProperty("TAG_DOS2_TIME_WEIGHT")]
    public DetectorSelect_t Dos2TimeWeighting;
    [JsonProperty("TAG_DOS2_PEAK_WEIGHT")]
    public PeakWeighting_t Dos2PeakWeighting;
    [JsonProperty("TAG_DOS2_EXCH_RATE")]
    public ExchangeRateId_t Dos2ExchangeRate;
    [JsonProperty("TAG_DOS2_THRES_ENABLE")]
    public PropOnOff_t Dos2ThresholdEnable;
    [JsonProperty("TAG_DOS2_THRES_LEVEL")]
    public float Dos2ThresholdLevel;
    [JsonProperty("TAG_DOS2_CRIT_LEVEL")]
    public float Dos2CriterionLevel;
    [JsonProperty("TAG_DOS2_CRIT_TIME")]
    public int Dos2CriterionTime;
    [JsonProperty("TAG_DOS2_SHIFT_TIME")]
    public float Dos2ShiftTime;

    [JsonProperty("TAG_DOS3_ENABLED")]
    public PropOnOff_t Dos3Enable;
    [JsonProperty("TAG_DOS3_CONFIG_SELECT")]
    public Int32 Dos3ConfigSelect;
    [JsonProperty("TAG_DOS3_MODE")]
    public DoseMode_t Dos3Mode;
	[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
    [JsonProperty("TAG_DOS3_TITLE")]
    public string Dos3Title;
    [JsonProperty("TAG_DOS3_FREQ_WEIGHT")]
    public FreqWeighting_t Dos3FrequencyWeighting;
    [JsonProperty("TAG_DOS3_TIME_WEIGHT")]
    public DetectorSelect_t Dos3TimeWeighting;
    [JsonProperty("TAG_DOS3_PEAK_WEIGHT")]
    public PeakWeighting_t Dos3PeakWeighting;
    [JsonProperty("TAG_DOS3_EXCH_RATE")]
    public ExchangeRateId_t Dos3ExchangeRate;
    [JsonProperty("TAG_DOS3_THRES_ENABLE")]
    public PropOnOff_t Dos3ThresholdEnable;
    [JsonProperty("TAG_DOS3_THRES_LEVEL")]
    public float Dos3ThresholdLevel;
    [JsonProperty("TAG_DOS3_CRIT_LEVEL")]
    public float Dos3CriterionLevel;
    [JsonProperty("TAG_DOS3_CRIT_TIME")]
    public int Dos3CriterionTime;
    [JsonProperty("TAG_DOS3_SHIFT_TIME")]
    public float Dos3ShiftTime;

    [JsonProperty("TAG_DOS4_ENABLED")]
    public PropOnOff_t Dos4Enable;
    [JsonProperty("TAG_DOS4_CONFIG_SELECT")]
    public Int32 Dos4ConfigSelect;
    [JsonProperty("TAG_DOS4_MODE")]
    public DoseMode_t Dos4Mode;
	[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
    [JsonProperty("TAG_DOS4_TITLE")]
    public string Dos4Title;
    [JsonProperty("TAG_DOS4_FREQ_WEIGHT")]
    public FreqWeighting_t Dos4FrequencyWeighting;
    [JsonProperty("TAG_DOS4_TIME_WEIGHT")]
    public DetectorSelect_t Dos4TimeWeighting;
    [JsonProperty("TAG_DOS4_PEAK_WEIGHT")]
    public PeakWeighting_t Dos4PeakWeighting;
    [JsonProperty("TAG_DOS4_EXCH_RATE")]
    public ExchangeRateId_t Dos4ExchangeRate;
    [JsonProperty("TAG_DOS4_THRES_ENABLE")]
    public PropOnOff_t Dos4ThresholdEnable;
    [JsonProperty("TAG_DOS4_THRES_LEVEL")]
    public float Dos4ThresholdLevel;
    [JsonProperty("TAG_DOS4_CRIT_LEVEL")]
    public float Dos4CriterionLevel;
    [JsonProperty("TAG_DOS4_CRIT_TIME")]
    public int Dos4CriterionTime;
    [JsonProperty("TAG_DOS4_SHIFT_TIME")]
    public float Dos4ShiftTime;

    /// <summary>
    /// Two alarm blocks follow, each with an on/off switch, an LED switch, a source selection and
    /// an action and a limit level.
    /// </summary>
    [JsonProperty("TAG_ALARM1_ENABLE")]
    public PropOnOff_t Alarm1Enable;
    [JsonProperty("TAG_ALARM1_LED_INDICATOR")]
    public PropOnOff_t Alarm1LEDIndicator;
    [JsonProperty("TAG_ALARM1_SOURCE")]
    public DosAlarmSrc_t Alarm1Source;
    [JsonProperty("TAG_ALARM1_ACTION_LEVEL")]
    public float Alarm1ActionLevel;
    [JsonProperty("TAG_ALARM1_LIMIT_LEVEL")]
    public float Alarm1LimitLevel;
    [JsonProperty("TAG_ALARM2_ENABLE")]
    public PropOnOff_t Alarm2Enable;
    [JsonProperty("TAG_ALARM2_LED_INDICATOR")]
    public PropOnOff_t Alarm2LEDIndicator;
    [JsonProperty("TAG_ALARM2_SOURCE")]
    public DosAlarmSrc_t Alarm2Source;
    [JsonProperty("TAG_ALARM2_ACTION_LEVEL")]
    public float Alarm2ActionLevel;
    /// <summary>
    /// Spelled with an underscore, unlike Alarm1LimitLevel. The conversions look fields up by exact
    /// C# name, so a source field must use this same spelling to land here.
    /// </summary>
    [JsonProperty("TAG_ALARM2_LIMIT_LEVEL")]
    public float Alarm2_LimitLevel;

    [JsonProperty("TAG_TIME_HIST_ENABLE")]
    public PropOnOff_t TimeHistoryEnable;
    [JsonProperty("TAG_TIME_HIST_PERIOD")]
    public Int32 TimeHistoryPeriod;
    /// <summary>
    /// A raw UInt32 tagged for M730. The M821-tagged TimeHistFlags1 to TimeHistFlags4 further down
    /// hold metric flags as four separate typed enums.
    /// </summary>
    [JsonProperty("TAG_TIME_HIST_METRIC")]
    [Supported(MeterType.M730)]
    public UInt32 TimeHistoryFlags;

    [JsonProperty("TAG_OBA_ENABLE")]
    public PropObaSetting_t OBAEnable;
    [JsonProperty("TAG_OBA_FREQ_WEIGHT")]
    public FreqWeighting_t OBAFreqWeight;

    [JsonProperty("TAG_EVENT_SR_ENABLE")]
    public PropOnOff_t EventSoundRecEnable;
    [JsonProperty("TAG_EVENT_SR_TRIG_SRC")]
    public UInt32 SoundRecTrigSrc;
    [JsonProperty("TAG_EVENT_SR_TRIG_LVL")]
    public float SoundRecTrigLvl;
    [JsonProperty("TAG_EVENT_SR_MIN_INTERVAL")]
    public UInt32 SoundRecMinInterval;
    [JsonProperty("TAG_EVENT_SR_PERIOD")]
    public UInt32 SoundRecEventPeriod;
    [JsonProperty("TAG_EVENT_SR_PRE_PERIOD")]
    public UInt32 SoundRecPreEventPeriod;
    [JsonProperty("TAG_SPL1_LVL")]
    public float SPL1;
    [JsonProperty("TAG_SPL2_LVL")]
    public float SPL2;
    [JsonProperty("TAG_PEAK1_LVL")]
    public float Peak1;
    [JsonProperty("TAG_PEAK2_LVL")]
    public float Peak2;
    [JsonProperty("TAG_PEAK3_LVL")]
    public float Peak3;

    [JsonProperty("TAG_AUTO_CAL_ENABLE")]
    public PropOnOff_t AutoCalEnable;
    [JsonProperty("TAG_TIMER_MODE")]
    public TimerMode_t TimerMode;
    /// <summary>
    /// The struct stores dates and times as plain integers. The JsonConverter attributes change
    /// only their JSON form, not the stored number.
    /// </summary>
    [JsonProperty("TAG_TIMER_START_DATE")]
    [JsonConverter(typeof(IntToYYYMMDDJsonConverter))]
    public UInt32 TimerStartDate;
    [JsonProperty("TAG_TIMER_STOP_DATE")]
    [JsonConverter(typeof(IntToYYYMMDDJsonConverter))]
    public UInt32 TimerStopDate;
    [JsonProperty("TAG_TIMER1_START")]
    [JsonConverter(typeof(IntToHHMMSSJsonConverter))]
    public Int32 Timer1StartTime;
    [JsonProperty("TAG_TIMER1_STOP")]
    [JsonConverter(typeof(IntToHHMMSSJsonConverter))]
    public Int32 Timer1StopTime;
    [JsonProperty("TAG_TIMER2_ENABLE")]
    public PropOnOff_t Timer2Enable;
    [JsonProperty("TAG_TIMER2_START")]
    [JsonConverter(typeof(IntToHHMMSSJsonConverter))]
    public Int32 Timer2StartTime;
    [JsonProperty("TAG_TIMER2_STOP")]
    [JsonConverter(typeof(IntToHHMMSSJsonConverter))]
    public Int32 Timer2StopTime;
    [JsonProperty("TAG_TIMER3_ENABLE")]
    public PropOnOff_t Timer3Enable;
    [JsonProperty("TAG_TIMER3_START")]
    [JsonConverter(typeof(IntToHHMMSSJsonConverter))]
    public Int32 Timer3StartTime;
    [JsonProperty("TAG_TIMER3_STOP")]
    [JsonConverter(typeof(IntToHHMMSSJsonConverter))]
    public Int32 Timer3StopTime;
    [JsonProperty("TAG_TIMED_STOP_DURATION")]
    [JsonConverter(typeof(IntToHHMMSSJsonConverter))]
    public Int32 TimedStopDuration;
    [JsonProperty("TAG_DAILY_TIMER_MERGE")]
    public PropOnOff_t DailyTimerMerge;

    /// <summary>
    /// From here on most fields carry Supported(MeterType.M821). They are still ordinary fields,
    /// present in every instance and in the marshalled layout whatever the meter type.
    /// </summary>
    [JsonProperty("TAG_CONT_MODE_INTERVAL")]
    [Supported(MeterType.M821)]
    public ContModeInterval_t ContModeInterval;
    [JsonProperty("TAG_DAY_TIME")]
    [Supported(MeterType.M821)]
    public Int32 DayTime;
    [JsonProperty("TAG_EVENING_TIME")]
    [Supported(MeterType.M821)]
    public Int32 EveningTime;
    [JsonProperty("TAG_EVENING_PENALTY")]
    [Supported(MeterType.M821)]
    public float EveningPenalty;
    [JsonProperty("TAG_NIGHT_TIME")]
    [Supported(MeterType.M821)]
    public Int32 NightTime;
    [JsonProperty("TAG_NIGHT_PENALTY")]
    [Supported(MeterType.M821)]
    public float NightPenalty;
    [JsonProperty("TAG_LN_ENABLE")]
    [Supported(MeterType.M821)]
    public PropOnOff_t LNEnable;
    [JsonProperty("TAG_LN_PERC_1")]
    [Supported(MeterType.M821)]
    public float LNPerc1;
    [JsonProperty("TAG_LN_PERC_2")]
    [Supported(MeterType.M821)]
    public float LNPerc2;
    [JsonProperty("TAG_LN_PERC_3")]
    [Supported(MeterType.M821)]
    public float LNPerc3;
    [JsonProperty("TAG_LN_PERC_4")]
    [Supported(MeterType.M821)]
    public float LNPerc4;
    [JsonProperty("TAG_LN_PERC_5")]
    [Supported(MeterType.M821)]
    public float LNPerc5;
    [JsonProperty("TAG_LN_PERC_6")]
    [Supported(MeterType.M821)]
    public float LNPerc6;
    [JsonProperty("TAG_LN_FREQ_WT")]
    [Supported(MeterType.M821)]
    public FreqWeighting_t LNFrequencyWeighting;
    [JsonProperty("TAG_LN_TIME_WT")]
    [Supported(MeterType.M821)]
    public DetectorSelect_t LNTimeWeighting;
    [JsonProperty("TAG_MEAS_HIST_ENABLE")]
    [Supported(MeterType.M821)]
    public PropOnOff_t MeasHistEnable;
    [JsonProperty("TAG_MEAS_HIST_INTERVAL")]
    [Supported(MeterType.M821)]
    public Int32 MeasHistInterval;
    [JsonProperty("TAG_20DB_GAIN_ENABLE")]
    [Supported(MeterType.M821)]
    public PropOnOff_t GainEnable;
    [JsonProperty("TAG_TIME_HIST_OBA_ENABLE")]
    [Supported(MeterType.M821)]
    public PropOnOff_t TimeHistOBAEnable;
    /// <summary>
    /// Ten marker names, each a 64-character inline buffer when marshalled. The same terminator and
    /// truncation rule applies as for the dose titles.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    [JsonProperty("TAG_MARKER_1_NAME")]
    [Supported(MeterType.M821)]
    public string Marker1;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    [JsonProperty("TAG_MARKER_2_NAME")]
    [Supported(MeterType.M821)]
    public string Marker2;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    [JsonProperty("TAG_MARKER_3_NAME")]
    [Supported(MeterType.M821)]
    public string Marker3;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    [JsonProperty("TAG_MARKER_4_NAME")]
    [Supported(MeterType.M821)]
    public string Marker4;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    [JsonProperty("TAG_MARKER_5_NAME")]
    [Supported(MeterType.M821)]
    public string Marker5;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    [JsonProperty("TAG_MARKER_6_NAME")]
    [Supported(MeterType.M821)]
    public string Marker6;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    [JsonProperty("TAG_MARKER_7_NAME")]
    [Supported(MeterType.M821)]
    public string Marker7;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    [JsonProperty("TAG_MARKER_8_NAME")]
    [Supported(MeterType.M821)]
    public string Marker8;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    [JsonProperty("TAG_MARKER_9_NAME")]
    [Supported(MeterType.M821)]
    public string Marker9;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    [JsonProperty("TAG_MARKER_10_NAME")]
    [Supported(MeterType.M821)]
    public string Marker10;
    [JsonProperty("TAG_TIME_HIST_PWR_ENABLE")]
    [Supported(MeterType.M821)]
    public PropOnOff_t TimeHistPwrEnable;
    [JsonProperty("TAG_OBA_TIME_WT")]
    [Supported(MeterType.M821)]
    public DetectorSelect_t OBATimeWeight;
    [JsonProperty("TAG_TIME_HIST_MIN_MAX")]
    [Supported(MeterType.M821)]
    public MinMaxSelect_t TimeHistMinMax;
    
    /// <summary>
    /// Four flag fields under consecutive tags TAG_TIME_HIST_FLAGS_0 to _3, each with its own enum
    /// type. If V2 declares one of these with another enum type, the V2 operator maps it through
    /// its enum branch.
    /// </summary>
    [Supported(MeterType.M821)]
    [JsonProperty("TAG_TIME_HIST_FLAGS_0")]
    [Supported(MeterType.M821)]
    public TimeHistoryMetricFlags TimeHistFlags1;
    
    [Supported(MeterType.M821)]
    [JsonProperty("TAG_TIME_HIST_FLAGS_1")]
    [Supported(MeterType.M821)]
    public TimeHistoryMetricFlags_B2 TimeHistFlags2;
    
    [Supported(MeterType.M821)]
    [JsonProperty("TAG_TIME_HIST_FLAGS_2")]
    [Supported(MeterType.M821)]
    public TimeHistoryMetricFlags_B3 TimeHistFlags3;
    
    [Supported(MeterType.M821)]
    [JsonProperty("TAG_TIME_HIST_FLAGS_3")]
    [Supported(MeterType.M821)]
    public TimeHistoryMetricFlags_B4 TimeHistFlags4;
    /// <summary>
    /// JsonIgnore keeps these out of JSON entirely. They remain struct fields, though, so they
    /// occupy the marshalled layout and the reflection copies fill them whenever the source type
    /// has a field of the same name.
    /// </summary>
    [Supported(MeterType.M730)]
    [JsonIgnore]
    public SoundRecSampleRate SoundRecSampleRate;
    [Supported(MeterType.M730)]
    [JsonIgnore]
    public SoundRecFormat SoundRecFormat;
    
    [JsonProperty("TAG_INTERVAL_TIME_SYNC")]
    [Supported(MeterType.M821)]
    public PropOnOff_t IntervalTimeSync;
    /// <summary>
    /// Like the two sound-recording fields above, these three exist only in the struct and never
    /// appear in a JSON document.
    /// </summary>
    [JsonIgnore]
    public PropOnOff_t CalCheckEnable;
    [JsonIgnore]
    public UInt32 CalCheckTime;
    [JsonIgnore]
    public UInt32 RoomAcousticsEnableFlags;
    
    [JsonProperty("TAG_SR_GAIN")]
    [Supported(MeterType.M821)]
    public DecibleGain SoundRecGain;
    [JsonProperty("TAG_BACK_ERASE_ENABLE")]
    [Supported(MeterType.M821)]
    public PropOnOff_t BackEraseEnable;

    /// <summary>
    /// Implicit conversion from MeasSettingsSpartanV1_t to MeasSettingsSpartan_t.
    /// </summary>
    /// <remarks>
    /// This provides a clean way to convert between the two versions of measurement settings.
    /// CriterionTime fields are converted from float in V1 to int.
    /// Note that OBATimeWeight is explicitly set from TimeWeighting to ensure OBA settings use the correct parameter in legacy systems.
    /// </remarks>
    public static implicit operator MeasSettingsSpartan_t(MeasSettingsSpartanV1_t v)
    {
        // Starts from all-zero values. A field that exists here but not in V1 keeps its default: 0
        // for numbers and enums, null for strings.
        MeasSettingsSpartan_t settings = default;

        // Copy all common fields using reflection
        object sourceObj = v;
        // FieldInfo.SetValue on a struct variable would write into a temporary boxed copy and lose
        // the change. So every write goes into this single boxed copy, which is unboxed back at
        // the end.
        object targetObj = settings;
        
        Type sourceType = typeof(MeasSettingsSpartanV1_t);
        Type targetType = typeof(MeasSettingsSpartan_t);

        // GetFields with no arguments returns V1's public fields, and each one drives exactly one
        // write, so V1's field list decides what is copied.
        System.Reflection.FieldInfo[] fields = sourceType.GetFields();

        foreach (var field in fields)
        {
            // Lookup is by exact name. If V1 has a public field with no namesake here, GetField
            // returns null, the SetValue call below throws NullReferenceException and the whole
            // conversion fails.
            System.Reflection.FieldInfo targetField = targetType.GetField(field.Name);

            // Matches any field whose name contains the substring, such as Dos1CriterionTime
            // through Dos4CriterionTime.
            if (field.Name.Contains("CriterionTime"))
            {
                // The unbox cast needs the boxed value to be exactly float. Convert.ToInt32 rounds
                // to nearest with ties to even: 7.4 gives 7, 7.5 gives 8, 8.5 gives 8. NaN or a
                // value outside the Int32 range throws OverflowException.
                float val = (float)field.GetValue(sourceObj);
                targetField.SetValue(targetObj, Convert.ToInt32(val));
            }
            else
            {
                // Copies the value unchanged, so the target field must accept the source field's
                // type; a value of another type makes SetValue throw ArgumentException.
                targetField.SetValue(targetObj, field.GetValue(sourceObj));
            }
        }

        // Unboxing copies the filled box back into the struct variable; without it, settings would
        // still hold the all-zero default.
        settings = (MeasSettingsSpartan_t)targetObj;

        // This runs after the loop so that it wins over any OBATimeWeight value the loop copied
        // from V1.
        settings.OBATimeWeight = v.TimeWeighting;


        return settings;
    }

    /// <summary>
    /// Implicit conversion from MeasSettingsSpartanV2_t to MeasSettingsSpartan_t.
    /// </summary>
    /// <remarks>
    /// This provides a clean way to convert between the two versions of measurement settings.
    /// Fields are copied by name; enum fields whose types differ are mapped by enum member name.
    /// Note that OBATimeWeight is explicitly set from TimeWeighting to ensure OBA settings use the correct parameter in legacy systems.
    /// </remarks>
    public static implicit operator MeasSettingsSpartan_t(MeasSettingsSpartanV2_t v)
    {
        // As in the V1 operator, fields absent from V2 keep their zero or null defaults, and all
        // writes go through the boxed copy below.
        MeasSettingsSpartan_t settings = default;

        object sourceObj = v;
        object targetObj = settings;

        Type sourceType = typeof(MeasSettingsSpartanV2_t);
        Type targetType = typeof(MeasSettingsSpartan_t);

        // Each public field of V2 needs a same-named field here. Otherwise targetField is null,
        // and reading its FieldType throws NullReferenceException.
        System.Reflection.FieldInfo[] fields = sourceType.GetFields();

        foreach (var field in fields)
        {
            System.Reflection.FieldInfo targetField = targetType.GetField(field.Name);

            // Handle enum conversions (e.g., TimeHistoryMetricFlags)
            if (targetField.FieldType.IsEnum && targetField.FieldType != field.FieldType)
            {
                var sourceValue = field.GetValue(sourceObj);
                // The source value is unboxed to int, so the source field must hold an int or an
                // int-based enum. GetName then finds the target member with that same number, so
                // the mapping goes by value: a source value of 4 becomes the target member equal
                // to 4.
                var enumName = Enum.GetName(targetField.FieldType, (int)sourceValue);
                // A number with no exactly equal member in the target enum yields null. An example
                // is two flag bits combined when only single bits are declared. The field then
                // stays at its default of zero, and no exception is raised.
                if (!string.IsNullOrEmpty(enumName))
                {
                    // Parsing the name back gives a value of the target enum type, which SetValue
                    // accepts where the raw source enum would be rejected.
                    targetField.SetValue(targetObj, Enum.Parse(targetField.FieldType, enumName));
                }
            }
            else
            {
                // Covers non-enum fields and enums of matching type. There is no CriterionTime
                // branch here, so any such field in V2 must already be int, or SetValue throws
                // ArgumentException.
                targetField.SetValue(targetObj, field.GetValue(sourceObj));
            }
        }

        // Copy to final struct
        settings = (MeasSettingsSpartan_t)targetObj;

        // Explicitly set OBA TimeWeight to match TimeWeighting
        settings.OBATimeWeight = v.TimeWeighting;

        // Because both operators are implicit, a plain assignment from a V1 or V2 value runs one
        // of these reflection copies. It can raise any of the exceptions above without a visible
        // method call.
        return settings;
    }
}
