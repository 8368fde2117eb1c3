/*
 * Holds the measurement settings as one flat sequential struct: main weightings, four dose
 * configurations, two alarms, time history, octave-band, event sound recording, calibration and
 * timer settings. Each dose block repeats the same field sequence in the same order, and so do the
 * two alarm blocks. Field order fixes the layout, so adding, removing or reordering any field
 * shifts the offset of every field after it.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Core;

[Serializable]
[StructLayout(LayoutKind.Sequential)]
public struct MeasSettingsSpartanV1_t : ISupportByteArrayConversion
{
    // Measurement Properties
    public FreqWeighting_t FrequencyWeighting;
    public DetectorSelect_t TimeWeighting;
    public PeakWeighting_t PeakWeighting;

    // Dose 1 Properties
    public PropOnOff_t Dos1Enable;
    public int Dos1ConfigSelect;
    public DoseMode_t Dos1Mode;
    /// <summary>
    /// ByValTStr embeds a fixed 16-character buffer. The count includes the terminating null, so at
    /// most 15 characters survive marshalling and longer titles are cut off. The other dose titles
    /// follow the same rule.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
    public string Dos1Title;
    public FreqWeighting_t Dos1FrequencyWeighting;
    public DetectorSelect_t Dos1TimeWeighting;
    public PeakWeighting_t Dos1PeakWeighting;
    public ExchangeRateId_t Dos1ExchangeRate;
    public PropOnOff_t Dos1ThresholdEnable;
    public float Dos1ThresholdLevel;
    public float Dos1CriterionLevel;
    public float Dos1CriterionTime;
    public float Dos1ShiftTime;

    // Dose 2 Properties
    public PropOnOff_t Dos2Enable;
    /// <summary>
    /// Dose 2 has the same fields in the same order as dose 1, so each dose block has the same size
    /// and dose 2 starts exactly one block after dose 1. Doses 3 and 4 continue the pattern.
    /// </summary>
    public int Dos2ConfigSelect;
    public DoseMode_t Dos2Mode;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
    public string Dos2Title;
    public FreqWeighting_t Dos2FrequencyWeighting;
    public DetectorSelect_t Dos2TimeWeighting;
    public PeakWeighting_t Dos2PeakWeighting;
    public ExchangeRateId_t Dos2ExchangeRate;
    public PropOnOff_t Dos2ThresholdEnable;
    public float Dos2ThresholdLevel;
    public float Dos2CriterionLevel;
    public float Dos2CriterionTime;
    public float Dos2ShiftTime;

    // Dose 3 Properties
    public PropOnOff_t Dos3Enable;
    public int Dos3ConfigSelect;
    public DoseMode_t Dos3Mode;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
    public string Dos3Title;
    public FreqWeighting_t Dos3FrequencyWeighting;
    public DetectorSelect_t Dos3TimeWeighting;
    public PeakWeighting_t Dos3PeakWeighting;
    public ExchangeRateId_t Dos3ExchangeRate;
    public PropOnOff_t Dos3ThresholdEnable;
    public float Dos3ThresholdLevel;
    public float Dos3CriterionLevel;
    public float Dos3CriterionTime;
    public float Dos3ShiftTime;

    // Dose 4 Properties
    public PropOnOff_t Dos4Enable;
    public int Dos4ConfigSelect;
    public DoseMode_t Dos4Mode;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
    public string Dos4Title;
    public FreqWeighting_t Dos4FrequencyWeighting;
    public DetectorSelect_t Dos4TimeWeighting;
    public PeakWeighting_t Dos4PeakWeighting;
    public ExchangeRateId_t Dos4ExchangeRate;
    public PropOnOff_t Dos4ThresholdEnable;
    public float Dos4ThresholdLevel;
    public float Dos4CriterionLevel;
    public float Dos4CriterionTime;
    public float Dos4ShiftTime;

    // Alarm 1 Properties
    public PropOnOff_t Alarm1Enable;
    public PropOnOff_t Alarm1LEDIndicator;
    public DosAlarmSrc_t Alarm1Source;
    public float Alarm1ActionLevel;
    public float Alarm1LimitLevel;

    // Alarm 2 Properties
    public PropOnOff_t Alarm2Enable;
    /// <summary>
    /// Alarm 2 mirrors alarm 1 field for field, types included.
    /// </summary>
    public PropOnOff_t Alarm2LEDIndicator;
    public DosAlarmSrc_t Alarm2Source;
    public float Alarm2ActionLevel;
    public float Alarm2_LimitLevel;

    // Time History Properties
    public PropOnOff_t TimeHistoryEnable;
    public DosTimeHistPeriod_t TimeHistoryPeriod;
    public uint TimeHistoryFlags;

    public PropOnOff_t OBAEnable;
    public FreqWeighting_t OBAFreqWeight;

    // Event Sound Recording Properties
    public PropOnOff_t EventSoundRecEnable;
    public uint SoundRecTrigSrc;
    public float SoundRecTrigLvl;
    public uint SoundRecMinInterval;
    public uint SoundRecEventPeriod;
    public uint SoundRecPreEventPeriod;

    // Calibration Properties
    public float SPL1;
    public float SPL2;
    public float Peak1;
    public float Peak2;
    public float Peak3;
    public PropOnOff_t AutoCalEnable;

    // Timer Properties
    public TimerMode_t TimerMode;           // Day Duration or Start/Stop
    /// <summary>
    /// The dates are uint while the daily times below are int. Both are four bytes, so swapping one
    /// type for the other would not move later fields, but it would change how those bytes are
    /// read.
    /// </summary>
    public uint TimerStartDate;               // Date
    public uint TimerStopDate;                // Date
    public int Timer1StartTime;             // Daily Start
    public int Timer1StopTime;              // Daily Stop
    public PropOnOff_t Timer2Enable;            // Enable Afternoon Timer
    public int Timer2StartTime;             // Afternoon Start
    public int Timer2StopTime;              // Afternoon Stop
    public PropOnOff_t Timer3Enable;            // Enable Evening
    public int Timer3StartTime;             // Evening Start
    public int Timer3StopTime;              // Evening Stop
    /// <summary>
    /// This is the last field, so a field added after it changes the total size but no earlier
    /// offset.
    /// </summary>
    public int TimedStopDuration;           // Measurement Time
}
