/*
 * Declares version numbers for measurement properties, metric identifiers, calibrator model
 * indices and microphone models, plus a struct that pairs overall data with a runtime.
 */
using System;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Core;

#pragma warning disable 1591

/// <summary>
/// Base is 17 and later versions count up from it: RunningLeq 18, TriggerSource 19, XducerEnable
/// 20.
/// </summary>
public enum MeasPropsVersion
{
    Base = 17,
    RunningLeq,
    TriggerSource,
    XducerEnable
}

/// <summary>
/// This struct has no StructLayout attribute, but the C# compiler still lays it out sequentially,
/// so overallData comes before runtime.
/// </summary>
[Serializable]
public struct ModifiedDataSpartan_t : ISupportByteArrayConversion
{
    public OverallDataSpartan_t overallData;
    public double runtime;
}

public enum MetricId
{
    LAeq,
    LCeq,
    LASmax,
    LAFmax,
    LCpeak,
    /// <summary>
    /// LCpk shares LCpeak's value 4 and takes none of its own, so LZpeak is 5. LZpk and LApk behave
    /// the same way.
    /// </summary>
    LCpk = LCpeak,
    LZpeak,
    LZpk = LZpeak,
    TWA3,
    TWA5,
    IntTemp,
    GaugeTemp,
    BattVolt,
    BattPercent,
    AvgCurrent,
    EstTime,
    Tms,
    FullOba,
    ThirdOba,
    FullObaMin,
    FullObaMax,
    ThirdObaMin,
    ThirdObaMax,

    LASmin,
    LAFmin,
    LAImin,
    LAImax,
    LApeak,
    LApk = LApeak,
    LCSmin,
    LCSmax,
    LCFmin,
    LCFmax,
    LCImin,
    LCImax,
    LZeq,
    LZSmin,
    LZSmax,
    LZFmin,
    LZFmax,
    LZImin,
    LZImax,
    ExtVolts,
    PwrSource,
    Bump,
    Motion,
    /// <summary>
    /// Overload is 43, so Invalid below is 44, the same value it would get implicitly. Because it
    /// is written as Overload + 1, it stays one past Overload even if members are added above.
    /// </summary>
    Overload,
    /// <summary>
    /// The "data invalid" column, one past Overload; the X21 time-history metrics below follow it.
    /// </summary>
    Invalid = Overload + 1,
    InvalidMask,
    BatteryLife,
    USBState,
    PrimaryIndex,
    AWeightingSEL,
    CWeightingSEL,
    ZWeightingSEL,
    AWeightingPeak,
    CWeightingPeak,
    ZWeightingPeak,
    ZWeightingLpk,
    AWeightingLAeq,
    ZWeightingLAeq,
    RawPeakDb,
    Score60LPeak,
    Score60LEq,
    Score62PeakDb,
    OBA25Hz,
    OBA31Hz,
    OBA40Hz,
    OBA50Hz,
    OBA63Hz,
    OBA125Hz,
    OBA160Hz,
    OBA200Hz,
    OBA250Hz,
    OBA315Hz,
    OBA400Hz,
    TwentyOctaveSpl,
    ThirdOctaveSpl,
    Spl_1_1Oct,
    Spl_1_3Oct,
    Spl_821c1,
    Spl_821c3
}

public enum ModelIndex
{
    CAL1150 = 7,
    CAL1200,
    CAL1250
}

public enum MicModel
{
    [DisplayString("377B02", DisplayStringType.DisplayString)]
    MIC_377B02,
    [DisplayString("375A04", DisplayStringType.DisplayString)]
    MIC_375A04,
    [DisplayString("GIDS_Other", DisplayStringType.DisplayString)]
    MIC_OTHER,
    [DisplayString("377A12", DisplayStringType.DisplayString)]
    MIC_377A12,
    Unknown,
    /// <summary>
    /// X21 microphones; no file states their values.
    /// </summary>
    MX21_BSW3RV,
    MX21_MMA22378,
    /// <summary>
    /// Max is 7, equal to the number of members before it.
    /// </summary>
    Max
}
