/*
 * Gathers the enums and small records that the legacy meter code shares: byte sizes of legacy
 * structures, status and option bit masks, the meter model list with its display, connection and
 * category attributes, settings stored as small integers, the ldbin header, and level and overload
 * records that convert to and from bytes. Most enums use implicit numbering, so their member order
 * fixes the stored values, and several enums give two names the same value.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

/// <summary>
/// Byte sizes of legacy structures, keyed by structure name. Noisefloor_t's 428 agrees with its
/// field offsets, and Overload_t's 16 is its four 4-byte fields, so a size and its structure's
/// layout have to change together.
/// </summary>
public enum LegacyStructSize {
    SystemSettings_t = 3784,
    UserPreferences_t = 6952,
    MeasControls_t = 6788,
    CalHistory_t = 440,
    slm2 = 4224,
    Twa_t = 64,
    LnTable = 8000,
    SessionLog_t = 12,
    EventCounter_t = 120,
    Measurement_t = 4896,
    Exceedance_t = 56,
    Overload_t = 16,
    DailyNoise_t = 236,
    Gps_t = 32,
    Noisefloor_t = 428,
    WeatherData_t = 140,
    CalHistory2_t = 8800,
    CalCheckHistory_t = 1848,
    EnvPreampInfo_t = 24,
    EnvPreampData_t = 24,
    Rt60_AverageT2_t = 1704,
    ByTimeSpectraLevel_t = 288000,
    FftRecord_t = 40,
}

public enum ObaSpectraMax {
    AtMax = 0,
    BinMax = 1,
}

[Flags]
public enum LxtFlags : uint {
    None                = 0,
    SlmOpen             = 0x00000001,
    SlmRun              = 0x00000002,
    SlmValid            = 0x00000004,
    SlmOverNow          = 0x00000008,
    SlmOverAll          = 0x00000010,
    SlmOverBlink        = 0x00000020,
    SlmObaOverNow       = 0x00000040,
    SlmObaOverAll       = 0x00000080,
    SlmObaOverBlink     = 0x00000100,
    SlmHigh             = 0x00000200,
    SlmReset            = 0x00000400,
    SlmPaused           = 0x00000800,
    SlmRecord           = 0x00001000,
    SlmPlay             = 0x00002000,
    SlmSleep            = 0x00004000,
    SlmTimerEnd         = 0x00008000,
    SlmStored           = 0x00010000,
    SlmStarted          = 0x00020000,
    SlmRevC             = 0x00040000,
    SlmAppReady         = 0x00080000,
    SlmBackErase        = 0x00100000,
    SoundRecording      = 0x00200000,
    SlmLowRangeOvld     = 0x00400000,
    SlmRevD             = 0x00800000,
    SlmFftEnable        = 0x01000000,
    SlmObaUnderLow      = 0x02000000,
    SlmUnderLow         = 0x04000000,
    SlmPreampLowRange   = 0x08000000,
    SlmPreampType1      = 0x10000000,
    SlmPreamp           = 0x20000000,
    SlmThirdEnable      = 0x40000000,
    SlmOctaveEnable     = 0x80000000,
}

[Flags]
public enum OptionFlag : uint {
    BitNone = 0u,
    Bit0    = 1u,
    Bit1    = 2u,
    Bit2    = 4u,
    Bit3    = 8u,
    Bit4    = 16u,
    Bit5    = 32u,
    Bit6    = 64u,
    Bit7    = 128u,
    Bit8    = 256u,
    Bit9    = 512u,
    Bit10   = 1024u,
    Bit11   = 2048u,
    Bit12   = 4096u,
    Bit13   = 8192u,
    Bit14   = 16384u,
    Bit15   = 32768u,
    Bit16   = 65536u,
    Bit17   = 131072u,
    Bit18   = 262144u,
    Bit19   = 524288u,
    Bit20   = 1048576u,
    Bit21   = 2097152u,
    Bit22   = 4194304u,
    Bit23   = 8388608u,
    Bit24   = 16777216u,
    Bit25   = 33554432u,
    Bit26   = 67108864u,
    Bit27   = 134217728u,
    Bit28   = 268435456u,
    Bit29   = 536870912u,
    Bit30   = 1073741824u,
    Bit31   = 2147483648u,
    Audio = 0, // the audio option bit; no file states which bit it is, so it matches none
    BitAll  = 0xffffffff,
}

[Serializable]
public struct IsoGrades_t {
    public Rt60MeasurementGrade id;
    public string str;
    public int srcMicPos;
    public int srcPos;
    public int micPos;
    public int decays;
    public Frequency loOctave;
    public Frequency hiOctave;
    public Frequency loThird;
    public Frequency hiThird;
}

/// <summary>
/// Stored as 0 to 4 in declaration order; Both is 3, which numerically equals FullOctave |
/// ThirdOctave (1 | 2), although the enum has no Flags attribute.
/// </summary>
public enum ObaBandwidth {
    Off,
    FullOctave,
    ThirdOctave,
    Both,
    LogSpline,
}

public enum ObaRange {
    High,
    Low,
}

/// <summary>
/// Implicit values run from Direct = 0 through Prm2105 = 16, which puts _831C_INTERNAL at 17.
/// </summary>
public enum PreampType {
    Direct,
    Prm831,
    Icp,
    Unknown,
    Prm2102,
    Prm2100,
    PrmLxT1,
    PrmLxT1L,
    PrmLxT2,
    PrmLxT2L,
    PrmLxT2B,
    Prm2103,
    PrmLxT2C,
    Prm821,
    Prm721,
    PrmTeds,
    Prm2105,
    /// <summary>
    /// The 831C's internal input; next value, stated nowhere.
    /// </summary>
    _831C_INTERNAL,

    /// <summary>
    /// These explicit values reuse 1 to 7, so LxT1 equals Prm831, LxT2 equals Unknown and Unknownx
    /// equals PrmLxT1L; a stored 1 parses to the same value under either name, and ToString of a
    /// shared value may return either name.
    /// </summary>
    LxT1 = 1,
    LxT1L = 2,
    LxT2 = 3,
    LxT2L = 4,
    LxT2Bx = 5,
    Prm831x = 6,
    Unknownx = 7,
}

public enum Language {
    English,
    French,
    German,
    Italian,
    Portuguese,
    Spanish,
    Swedish,
    Norwegian,
    PortugueseBr,
}

/// <summary>
/// Numbered from 26, so First = 26 up to Fifth = 30, and a cast from 0 gives an unnamed value.
/// </summary>
public enum Microphone {
    First = 26,
    Second,
    Third,
    Fourth,
    Fifth,
}

public enum MeasureType {
    None = 0,
    L1,
    L2,
    B2,
    T2,
    Fft,
}

public enum MeasureSubType {
    None = 0,
    Sample,
    Average,
}

/// <summary>
/// The attributes carry each model's display string, connection string and MeterCategory family.
/// Implicit numbering runs from LxT = 1 up to Pro616 = 17, and M831A = 18 follows on from it, so
/// inserting a member above Pro616 would shift every later value. LxTse connects with the same
/// "LxT" string as LxT, which carries only a category.
/// </summary>
public enum MeterType {
    [MeterCategory(MeterCategory.LegacyLxt)]
    LxT = 1,

    [DisplayString("LxT SE")]
    [ConnectionString("LxT")]
    [MeterCategory(MeterCategory.LegacyLxt)]
    LxTse,

    [DisplayString("831")]
    [ConnectionString("831")]
    [MeterCategory(MeterCategory.C831)]
    M831,

    [MeterCategory(MeterCategory.Hvm)]
    HVM100,

    [MeterCategory(MeterCategory.Hvm)]
    HVM200,

    [DisplayString("831C")]
    [ConnectionString("831C")]
    [MeterCategory(MeterCategory.C831)]
    M831C,

    [DisplayString("730")]
    [ConnectionString("730")]
    [MeterCategory(MeterCategory.C730)]
    M730,

    [DisplayString("730IS")]
    [ConnectionString("730IS")]
    [MeterCategory(MeterCategory.C730)]
    M730IS,

    [DisplayString("WD-730")]
    [ConnectionString("WD-730")]
    [MeterCategory(MeterCategory.C730)]
    MWD730,

    [DisplayString("821")]
    [ConnectionString("821")]
    [MeterCategory(MeterCategory.C821)]
    M821,

    [DisplayString("721")]
    [ConnectionString("721")]
    [MeterCategory(MeterCategory.C721)]
    M721,

    [DisplayString("821SE")]
    [ConnectionString("821SE")]
    [MeterCategory(MeterCategory.C821)]
    M821SE,

    [DisplayString("721SE")]
    [ConnectionString("721SE")]
    [MeterCategory(MeterCategory.C721)]
    M721SE,

    [DisplayString("CAL1150")]
    [ConnectionString("CAL1150")]
    [MeterCategory(MeterCategory.Calibrator)]
    MCAL1150,

    [DisplayString("CAL1200")]
    [ConnectionString("CAL1200")]
    [MeterCategory(MeterCategory.Calibrator)]
    MCAL1200,

    [DisplayString("CAL1250")]
    [ConnectionString("CAL1250")]
    [MeterCategory(MeterCategory.Calibrator)]
    MCAL1250,

    [DisplayString("Pro 616")]
    [ConnectionString("Pro 616")]
    [MeterCategory(MeterCategory.C821)]
    Pro616,

    Unknown = 0,
    DirectIo = -1,

    /// <summary>
    /// Models and families other parts name, numbered on from Pro616 (no value for them is stated
    /// elsewhere).
    /// </summary>
    [MeterCategory(MeterCategory.C831)]
    M831A = 18,
    [MeterCategory(MeterCategory.C831)]
    M831C_Legacy = 19,
    /// <summary>
    /// None of the values from 30 up has a display or connection string, and of the explicit values
    /// only M831A, M831C_Legacy and Calibrator carry a MeterCategory.
    /// </summary>
    SLM = 30,
    UnsupportedMeter = 31,
    LegacyMeter = 32,
    Blastware = 33,
    SENTRY = 34,
    LDT10 = 35,
    LDVerimetroN = 36,
    Ethyl = 37,
    X21plus = 38,
    RGP = 39,
    Phantom = 40,
    Pro7 = 41,
    LDAF1K = 42,
    LDAF2K3 = 43,
    LDTestManager = 44,
    [MeterCategory(MeterCategory.Calibrator)]
    Calibrator = 45,
    EnergyCalibrator = 46,
    ReferenceStandard = 47,
    Dnp3Meter = 48,
    S4Meter = 49,
    S4SMeter = 50,
    Spartan = 51,
    SpartanT = 52,
    RsNew = 53,
    SpartanRms = 54,
    RsNewMini = 55,
    Cmt4ch = 56,
    Cmt4chRms = 57,
    Transducer = 58,
    LC_Ex = 59,
    LD_823 = 60,
    /// <summary>
    /// Models no file of the product connects to or parses (a report check and an update check name
    /// them); 20-29 are left unused.
    /// </summary>
    Svan977c = 61,
    Svan979 = 62,
    SE4 = 63,
    SDC4 = 64,
    /// <summary>
    /// A noise probe (its FFT range labels differ); next value, stated nowhere.
    /// </summary>
    noiseprobe = 65,
    /// <summary>
    /// A meter found by its BLE advertisement before its model is known; next value, stated nowhere.
    /// </summary>
    Bluetooth = 66,
    /// <summary>
    /// Models the help manager names (it shows FUSION_PLUS and FUSION_P as SLM, SLMPLUS as SLMA);
    /// next values, stated nowhere.
    /// </summary>
    FUSION_PLUS = 67,
    FUSION_P = 68,
    SLMPLUS = 69,
    SLMA = 70,
}

public enum MeterCategory {
    None = 0,
    Hvm,
    C721,
    C821,
    C730,
    C831,
    LegacyLxt,
    Calibrator,
}

/// <summary>
/// Rt60 and RA share the value 1, so a stored 1 means either, and ToString may return either name.
/// </summary>
public enum MeterMode {
    Slm = 0,
    Rt60 = 1,
    RA = 1,
    Fft = 2,
    AudCal = 3,
}

public enum LDAxis {
    X,
    Y,
    Z,
    Sum,
}

public enum LockMode {
    Unlocked = 0,
    LockedWManualStop = 1,
    LockedWAutoStore = 2,
    FullyLocked = 3,
}

public enum Output {
    Off = 0,
    AcDc = 1,
    HeadSet = 2,
}

/// <summary>
/// The values are indices, not minutes: Min30 is stored as 2 and Never as 4, and PowerSleepTime
/// below uses the same 0 to 4 scale.
/// </summary>
public enum PowerOffTime {
    Min5 = 0,
    Min10 = 1,
    Min30 = 2,
    Min60 = 3,
    Never = 4,
}

public enum PowerSleepTime {
    Min5 = 0,
    Min10 = 1,
    Min30 = 2,
    Min60 = 3,
    Never = 4,
}

public enum PrefUnits {
    UNITS_SI,
    UNITS_ENGLISH,
}

public enum ObjectType {
    None = 0,
    RunRecord = 1,
    VoiceData = 2,
    AudioData = 3,
    Interval = 4,
    Exceedance = 5,
    FftHistory = 6,
}

public enum OperatingMode {
    Vibration = 0,
    HandArm = 1,
    WholeBody = 2,
    /// <summary>
    /// Vibration dose value mode; next value, stated nowhere.
    /// </summary>
    VDV = 3,
}

/// <summary>
/// Both = 3 equals Excd | Alarm (1 | 2), so a bit test for either one also succeeds on Both, even
/// though the enum has no Flags attribute.
/// </summary>
public enum ModemDialOut {
    None = 0,
    Excd = 1,
    Alarm = 2,
    Both = 3,
}

public enum OutFileType {
    ldbin,
    xml,
    json,
    xlsx,
}

public enum LogicOut {
    Off = 0,
    RunState,
    Event,
}

public enum LogicIn {
    None = 0,
    RunStop,
    Event,
    Alarm,
}

public enum ObaType {
    Full,
    Third,
}

public enum PartitionType {
    Airborne,
    Facade,
    Impact,
}

/// <summary>
/// Five consecutive ints, 20 bytes in sequential layout; LDBinHeader below holds constants named
/// like the first three fields.
/// </summary>
public struct LDBinFileHeader {
  public int ld;
  public int bin;
  public int version;
  public int count;
  public int size;
}

/// <summary>
/// Bin is written with a digit separator and equals 0x42494E; Ver is 1.
/// </summary>
public enum LDBinHeader : int {
    Ld = 0x4C44,
    Bin = 0x4249_4E,
    Ver = 1,
}

public enum PathType : int {
    FileNameOnly = 0,
    Primary,                    // "C:\data\LogFile_x.ldbin"
    Internal,                   // "/mnt/internal/LogFile_x.ldbin"
    USB,                        // "/mnt/USBDrive1/LogFile_x.ldbin"
    Merged,                     // "C:\data\USBDrive1\LogFile_x.ldbin"
}

/// <summary>
/// Stored in a single byte with gaps: only 2, 4 and 5 are named, so a cast from 0, 1 or 3 gives an
/// unnamed value.
/// </summary>
public enum PeakWeightId : byte {
    C = 2,
    A = 4,
    Z = 5,
}

[Serializable]
public struct LevelTs_t : ISupportByteArrayConversion {
    public float level;     // Leq
    public float dose;      // Lde "d.l.s."
    public float max;       // Lmax
    public float min;       // Lmin
    public uint tmax;
    public uint tmin;
}

[Serializable]
public struct Level_t : ISupportByteArrayConversion {
    public float level;     // Leq
    public float dose;      // Lde "d.l.s."
    public float max;       // Lmax
    public float min;       // Lmin
}

[Serializable]
public struct Metrics_t : ISupportByteArrayConversion {
    public float min;
    public float max;
    public float current;
    public float sum;
    public int count;
}

[Serializable]
public struct LnStatTable_t {
    public int version;
    public int numBins;
    public LnTable_t lnTable;
}

[Serializable]
public struct LnTable_t : ISupportByteArrayConversion {
    public int samples;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2002, ArraySubType = UnmanagedType.I4)]
    public int[] table;
}

/// <summary>
/// uniqueFileId is marshaled as a 56-character inline buffer, so a longer string is cut short when
/// the struct is written out.
/// </summary>
public struct PTBInfo_t : ISupportByteArrayConversion {
    public uint timestamp;
    public float certifiedMicSensitivity;
    public float actualMicSensitivity;
    public AgencySealUnion sealState;
    public AgencySealFlags sealStateFlags;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 56)]
    public string uniqueFileId;
}

[Serializable]
[StructLayout(LayoutKind.Explicit)]
public struct LoggedData_t : ISupportByteArrayConversion {
    [FieldOffset(0)] public float cal_level;
}

[Serializable]
public struct Overload_t : ISupportByteArrayConversion {
    public int count;
    public float duration;
    public int OBAcount;
    public float OBAduration;
}

/// <summary>
/// Several names share each value: Off, No, False and Low are 0, and On, Yes, True and High are 1,
/// so ToString of either value may return any of its names.
/// </summary>
public enum OptionEnable : int {
    Off = 0,
    On = 1,
    No = 0,
    Yes = 1,
    False = 0,
    True = 1,
    High = 1,
    Low = 0,
}
