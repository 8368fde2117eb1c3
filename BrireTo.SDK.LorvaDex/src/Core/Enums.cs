/*
 * Declares the enums the SDK uses for time-history records, metric selection, timers, file
 * translation, firmware updates, permissions, version comparison and file transfer. The
 * time-history enums are uint-backed bit sets. TimeHistoryFlags marks the state of a record. The
 * selectable metrics are spread over one main word and the further words B2, B3 and B4, plus a
 * word for columns typed string or int. Attributes on these members give display text, units,
 * column order, graph and edit-band settings and OBA size for other code to read. Most of the
 * remaining enums leave their values implicit, so their numbers follow declaration order.
 */
namespace BrireTo.SDK.LorvaDex.Core;

/// <summary>
/// Apart from NONE, each member is one bit, from OVERLOAD at bit 0 to PRE_RUN at bit 31, so a
/// record's flags combine with |. For example, MOTION | START = 2 + 16 = 18.
/// </summary>
[Flags]
public enum TimeHistoryFlags : uint
{
    /// <summary>
    /// NONE sets no bit, and HasFlag(NONE) is true for every value, so test for it with == instead.
    /// </summary>
    NONE = 0,
    OVERLOAD = 1,
    MOTION = 2,
    BUMP = 4,
    /// <summary>
    /// PAUSED shares the value 8 with DUPLICATE, so HasFlag(PAUSED) and HasFlag(DUPLICATE) always
    /// agree. Formatting 8 may print either name.
    /// </summary>
    PAUSED = 8,
    START = 16,
    STOP = 32,
    SREC = 64,
    A1_ACT_TRIG = 128,
    A1_LIM_TRIG = 256,
    A2_ACT_TRIG = 512,
    A2_LIM_TRIG = 1024,
    SAMPLES_ERR = 2048,
    PARTIAL = 4096,
    USB_POWERED = 8192,
    QI_POWERED = 16384,
    EXT_V_POWERED = 32768,
    DATA_INVALID = 65536,
    BACK_ERASE = 131072,
    /// <summary>
    /// FUTURE_18 to FUTURE_30 name bits 18 to 30 by position (FUTURE_18 = 2^18 = 262144), so a raw
    /// value with these bits set still formats entirely by name.
    /// </summary>
    FUTURE_18 = 262144,
    FUTURE_19 = 524288,
    FUTURE_20 = 1048576,
    FUTURE_21 = 2097152,
    FUTURE_22 = 4194304,
    FUTURE_23 = 8388608,
    FUTURE_24 = 16777216,
    FUTURE_25 = 33554432,
    FUTURE_26 = 67108864,
    FUTURE_27 = 134217728,
    FUTURE_28 = 268435456,
    FUTURE_29 = 536870912,
    FUTURE_30 = 1073741824,
    /// <summary>
    /// 2147483648 is 1 &lt;&lt; 31, above int.MaxValue, so it fits only because the enum's base
    /// type is uint.
    /// </summary>
    PRE_RUN = 2147483648,
    /// <summary>
    /// Version-1 time-history files mark a duplicate reading with 8, the bit PAUSED holds in later
    /// versions (SpartanTimeHistParserV1).
    /// </summary>
    DUPLICATE = 8
}

/// <summary>
/// The enum-level attributes give dB units, linear-graph inclusion and edit-band adjustment.
/// Members that differ carry their own DisplayUnits, IncludeInLinearGraph or EditBandAdjustable
/// attribute.
/// </summary>
[Flags]
[DisplayUnits("dB")]
[IncludeInLinearGraph(true)]
[EditBandAdjustable(true)]
public enum TimeHistoryMetricFlags : uint
{
    [IncludeInLinearGraph(false)] None = 0,
    /// <summary>
    /// Members are listed out of value order (LCpk = 16 comes before LCeq = 2), but Enum.GetValues
    /// sorts by value. LCpk through Twa5 carry two ColumnOrder attributes, with second arguments 3
    /// and 4; every other member carries one with 0.
    /// </summary>
    [DisplayString("LAeq", DisplayStringType.DisplayString)] [MetricId(MetricId.LAeq)] [ColumnOrder(2, 0)] LAeq = 1,
    [DisplayString("LCpk", DisplayStringType.DisplayString)] [MetricId(MetricId.LCpeak)] [ColumnOrder(3, 3)] [ColumnOrder(5, 4)] LCpk = 16,
    [DisplayString("LCeq", DisplayStringType.DisplayString)] [MetricId(MetricId.LCeq)] [ColumnOrder(4, 3)] [ColumnOrder(4, 4)] LCeq = 2,
    [DisplayString("LASmax", DisplayStringType.DisplayString)] [MetricId(MetricId.LASmax)] [ColumnOrder(5, 3)] [ColumnOrder(15, 4)] LASmax = 4,
    [DisplayString("LAFmax", DisplayStringType.DisplayString)] [MetricId(MetricId.LAFmax)] [ColumnOrder(6, 3)] [ColumnOrder(17, 4)] LAFmax = 8,
    [DisplayString("LZpk", DisplayStringType.DisplayString)] [MetricId(MetricId.LZpeak)] [ColumnOrder(7, 3)] [ColumnOrder(7, 4)]LZpk = 32,
    [DisplayString("TWA3", DisplayStringType.DisplayString)] [MetricId(MetricId.TWA3)] [ColumnOrder(8, 3)] [ColumnOrder(8, 4)]Twa3 = 64,
    [DisplayString("TWA5", DisplayStringType.DisplayString)] [MetricId(MetricId.TWA5)] [ColumnOrder(9, 3)] [ColumnOrder(9, 4)]Twa5 = 128,
    /// <summary>
    /// InternalTemperature through AverageCurrent (bits 8 to 12) carry their own units and are not
    /// edit-band adjustable. Together they make up SystemMetrics: 256 + 512 + 1024 + 2048 + 4096 =
    /// 7936.
    /// </summary>
    [DisplayString("GIDS_internalTemp", DisplayStringType.DisplayString)] [DisplayUnits("°C")] [MetricId(MetricId.IntTemp)] [ColumnOrder(34, 0)] [EditBandAdjustable(false)] InternalTemperature = 256,
    [DisplayString("GIDS_GaugeTemp", DisplayStringType.DisplayString)] [DisplayUnits("°C")] [MetricId(MetricId.GaugeTemp)] [ColumnOrder(35, 0)] [EditBandAdjustable(false)] GaugeTemperature = 512,
    [DisplayString("GIDS_BATT_VOLT", DisplayStringType.DisplayString)] [DisplayUnits("V")] [MetricId(MetricId.BattVolt)] [ColumnOrder(32, 0)] [EditBandAdjustable(false)] BatteryVoltage = 1024,
    [DisplayString("GIDS_BATT_PCNT", DisplayStringType.DisplayString)] [DisplayUnits("%")] [MetricId(MetricId.BattPercent)] [ColumnOrder(11, 0)] [EditBandAdjustable(false)] BatteryPercent = 2048,
    [DisplayString("GIDS_AvgCurrent", DisplayStringType.DisplayString)] [DisplayUnits("A")] [MetricId(MetricId.AvgCurrent)] [ColumnOrder(33, 0)] [EditBandAdjustable(false)] AverageCurrent = 4096,
    /// <summary>
    /// EstimatedTime is bit 13, 8192. It keeps the enum's edit-band setting, and together with
    /// InternalTemperature it forms B2_BACKOFF_SETTING.
    /// </summary>
    [DisplayString("Estimated Time", DisplayStringType.DisplayString)] [MetricId(MetricId.EstTime)] [DisplayUnits("h")] [ColumnOrder(36, 0)] EstimatedTime = 8192,
    /// <summary>
    /// The six OBA members are kept off the linear graph. ObaSize is 12 on each 1/1 member and 36
    /// on each 1/3 member, three times as many.
    /// </summary>
    [DisplayString("1/1 OBA", DisplayStringType.DisplayString)][IncludeInLinearGraph(false)] [MetricId(MetricId.FullOba)] [ColumnOrder(37, 0)] [ObaSize(12)] Oba11 = 16384,
    [DisplayString("1/3 OBA", DisplayStringType.DisplayString)][IncludeInLinearGraph(false)] [MetricId(MetricId.ThirdOba)] [ColumnOrder(40, 0)] [ObaSize(36)] Oba13 = 32768,
    [DisplayString("1/1 OBA Min", DisplayStringType.DisplayString)][IncludeInLinearGraph(false)] [MetricId(MetricId.FullObaMin)] [ColumnOrder(38, 0)] [ObaSize(12)] ObaOctaveMin = 65536,
    [DisplayString("1/1 OBA Max", DisplayStringType.DisplayString)][IncludeInLinearGraph(false)] [MetricId(MetricId.FullObaMax)] [ColumnOrder(39, 0)] [ObaSize(12)] ObaOctaveMax = 131072,
    [DisplayString("1/3 OBA Min", DisplayStringType.DisplayString)][IncludeInLinearGraph(false)] [MetricId(MetricId.ThirdObaMin)] [ColumnOrder(41, 0)] [ObaSize(36)] ObaThirdMin = 262144,
    [DisplayString("1/3 OBA Max", DisplayStringType.DisplayString)][IncludeInLinearGraph(false)] [MetricId(MetricId.ThirdObaMax)] [ColumnOrder(42, 0)] [ObaSize(36)] ObaThirdMax = 524288,
    [DisplayString("LASmin", DisplayStringType.DisplayString)] [MetricId(MetricId.LASmin)] [ColumnOrder(14, 0)] LASmin = 1048576,
    [DisplayString("LAFmin", DisplayStringType.DisplayString)] [MetricId(MetricId.LAFmin)] [ColumnOrder(16, 0)] LAFmin = 2097152,
    [DisplayString("LAImin", DisplayStringType.DisplayString)] [MetricId(MetricId.LAImin)] [ColumnOrder(18, 0)] LAImin = 4194304,
    [DisplayString("LAImax", DisplayStringType.DisplayString)] [MetricId(MetricId.LAImax)] [ColumnOrder(19, 0)] LAImax = 8388608,
    [DisplayString("LApk", DisplayStringType.DisplayString)] [MetricId(MetricId.LApeak)] [ColumnOrder(3, 0)] LApk = 16777216,
    [DisplayString("LCSmin", DisplayStringType.DisplayString)] [MetricId(MetricId.LCSmin)] [ColumnOrder(20, 0)] LCSmin = 33554432,
    [DisplayString("LCSmax", DisplayStringType.DisplayString)] [MetricId(MetricId.LCSmax)] [ColumnOrder(21, 0)] LCSmax = 67108864,
    [DisplayString("LCFmin", DisplayStringType.DisplayString)] [MetricId(MetricId.LCFmin)] [ColumnOrder(22, 0)] LCFmin = 134217728,
    [DisplayString("LCFmax", DisplayStringType.DisplayString)] [MetricId(MetricId.LCFmax)] [ColumnOrder(23, 0)] LCFmax = 268435456,
    [DisplayString("LCImin", DisplayStringType.DisplayString)] [MetricId(MetricId.LCImin)] [ColumnOrder(24, 0)] LCImin = 536870912,
    [DisplayString("LCImax", DisplayStringType.DisplayString)] [MetricId(MetricId.LCImax)] [ColumnOrder(25, 0)] LCImax = 1073741824,
    [DisplayString("LZeq", DisplayStringType.DisplayString)] [MetricId(MetricId.LZeq)] [ColumnOrder(6, 0)] LZeq = 2147483648,
    /// <summary>
    /// MeasurementMetrics sets bits 0 to 7 (LAeq to Twa5) and bits 16 to 31 (ObaOctaveMin to LZeq).
    /// It leaves out bits 8 to 15: the system metrics, EstimatedTime, Oba11 and Oba13.
    /// </summary>
    [IncludeInLinearGraph(false)] MeasurementMetrics = 0b11111111_11111111_00000000_11111111,
    [IncludeInLinearGraph(false)] SystemMetrics = 0b00000000_00000000_00011111_00000000,
    /// <summary>
    /// SupportedFields is every bit except 8 and 13, which is the complement of B2_BACKOFF_SETTING:
    /// 0xFFFFFFFF minus 0x2100 gives 0xFFFFDEFF.
    /// </summary>
    [IncludeInLinearGraph(false)] SupportedFields = 0b11111111_11111111_11011110_11111111,
    /// <summary>
    /// UnitTestMetrics leaves out EstimatedTime (bit 13), Oba13 (bit 15), and ObaThirdMin and
    /// ObaThirdMax (bits 18 and 19).
    /// </summary>
    [IncludeInLinearGraph(false)] UnitTestMetrics = 0b11111111_11110011_01011111_11111111,
    /// <summary>
    /// The bits the time-history parsers clear from a record's metric flags (0x2100, as the
    /// version 2 to 4 parsers state); entries are still read with the full set.
    /// </summary>
    [IncludeInLinearGraph(false)] B2_BACKOFF_SETTING = InternalTemperature | EstimatedTime
}

/// <summary>
/// A further metric word whose bits restart at 1. It holds the LZ min and max metrics and
/// ExternalVolts, which has V units and no edit band.
/// </summary>
[Flags]
[DisplayUnits("dB")]
[IncludeInLinearGraph(true)]
[EditBandAdjustable(true)]
public enum TimeHistoryMetricFlags_B2 : uint
{
    [IncludeInLinearGraph(false)] None = 0,
    [DisplayString("LZSmin", DisplayStringType.DisplayString)] [MetricId(MetricId.LZSmin)] [ColumnOrder(26, 0)] LZSmin = 1,
    [DisplayString("LZSmax", DisplayStringType.DisplayString)] [MetricId(MetricId.LZSmax)] [ColumnOrder(27, 0)] LZSmax = 2,
    [DisplayString("LZFmin", DisplayStringType.DisplayString)] [MetricId(MetricId.LZFmin)] [ColumnOrder(28, 0)] LZFmin = 4,
    [DisplayString("LZFmax", DisplayStringType.DisplayString)] [MetricId(MetricId.LZFmax)] [ColumnOrder(29, 0)] LZFmax = 8,
    [DisplayString("LZImin", DisplayStringType.DisplayString)] [MetricId(MetricId.LZImin)] [ColumnOrder(30, 0)] LZImin = 16,
    [DisplayString("LZImax", DisplayStringType.DisplayString)] [MetricId(MetricId.LZImax)] [ColumnOrder(31, 0)] LZImax = 32,
    [DisplayString("GIDS_External_V", DisplayStringType.DisplayString)] [MetricId(MetricId.ExtVolts)] [ColumnOrder(10, 0)] [DisplayUnits("V")] [EditBandAdjustable(false)] ExternalVolts = 64,
    /// <summary>
    /// Both masks are 0b01111111 = 127, covering all seven members, so in this word ExternalVolts
    /// counts as a measurement metric.
    /// </summary>
    [IncludeInLinearGraph(false)] MeasurementMetrics = 0b01111111,
    [IncludeInLinearGraph(false)] SupportedFields = 0b01111111
}

/// <summary>
/// SupportedFields has the same value as None, so any value &amp; SupportedFields is 0. Formatting
/// 0 may print either name.
/// </summary>
[Flags]
public enum TimeHistoryMetricFlags_B3 : uint
{
    [IncludeInLinearGraph(false)] None = 0,
    SupportedFields = 0
}

/// <summary>
/// Same shape as B3: SupportedFields is 0, equal to None.
/// </summary>
[Flags]
public enum TimeHistoryMetricFlags_B4 : uint
{
    [IncludeInLinearGraph(false)] None = 0,
    SupportedFields = 0
}

/// <summary>
/// Each member is one bit, from 1 &lt;&lt; 0 to 1 &lt;&lt; 5, with a DataType of string (or int for
/// Tms) and no DisplayUnits. EditBandAdjustable(false) is set on the enum, and no member sets its
/// own.
/// </summary>
[Flags]
[EditBandAdjustable(false)]
public enum TimeHistoryMetricFlags_NoFlag : uint
{
    [IncludeInLinearGraph(false)] None = 0,
    [DisplayString("GIDS_powerSource", DisplayStringType.DisplayString)] [MetricId(MetricId.PwrSource)] [ColumnOrder(12, 0)] [DataType(typeof(string))] PwrSrc = 1 << 0,
    [DisplayString("GIDS_overload", DisplayStringType.DisplayString)] [MetricId(MetricId.Overload)] [ColumnOrder(13, 0)] [DataType(typeof(string))] Overload = 1 << 1,
    [DisplayString("Tms", DisplayStringType.DisplayString)] [MetricId(MetricId.Tms)] [ColumnOrder(1, 0)] [DataType(typeof(int))] Tms = 1 << 2,
    [DisplayString("GIDS_bump", DisplayStringType.DisplayString)] [MetricId(MetricId.Bump)] [ColumnOrder(11, 0)] [DataType(typeof(string))] Bump = 1 << 3,
    [DisplayString("GIDS_motion", DisplayStringType.DisplayString)] [MetricId(MetricId.Motion)] [ColumnOrder(12, 0)] [DataType(typeof(string))] Motion = 1 << 4,
    /// <summary>
    /// Invalid takes column order 255, far past the other orders here (1 to 13).
    /// </summary>
    [DisplayString("GIDS_invalid", DisplayStringType.DisplayString)] [MetricId(MetricId.Invalid)] [ColumnOrder(255, 0)] [DataType(typeof(string))] Invalid = 1 << 5
}

/// <summary>
/// Matches TimerMode_t member for member (0 to 3), so a cast between the two keeps the mode. The
/// display text sits in the Name property, with an empty first argument.
/// </summary>
public enum TimerMode
{
    [DisplayString("", DisplayStringType.DisplayString, Name = "Manual")] Manual = 0,
    [DisplayString("", DisplayStringType.DisplayString, Name = "Timed Stop")] TimedStop = 1,
    [DisplayString("", DisplayStringType.DisplayString, Name = "Daily")] Daily = 2,
    [DisplayString("", DisplayStringType.DisplayString, Name = "Continuous")] Continuous = 3
}

public enum TimerMode_t
{
    TIMER_MODE_MANUAL = 0,
    TIMER_MODE_TIMED_STOP = 1,
    TIMER_MODE_DAILY = 2,
    TIMER_MODE_CONT = 3
}

/// <summary>
/// Values are explicit. Invalid holds 6, between the older kinds and the kinds from 7 to 12, so it
/// does not mark the end of the range.
/// </summary>
public enum TranslateType
{
    LDBin = 0,
    Slmdl = 1,
    Hvm100 = 2,
    Hvm200 = 3,
    Spartan = 4,
    HVM200Raw = 5,
    Invalid = 6,
    /// <summary>
    /// Further data-file kinds the file index tells apart; Spartan (.ld7) stays the 7xx file.
    /// </summary>
    Spartan8xx = 7,
    SpartanRaw7xx = 8,
    SlmEncryptedBinary = 9,
    SlmRawBinary = 10,
    X2WaveBinary = 11,
    CSV_MODELINFO = 12
}

/// <summary>
/// Yes is 0, so default(TriState) is Yes, not Maybe.
/// </summary>
public enum TriState
{
    Yes = 0,
    No = 1,
    Maybe = 2
}

/// <summary>
/// Values are implicit from Downgrade = 0, so the default is Downgrade. Good to Rejected run from 5
/// to 8, which makes None 7, not 0.
/// </summary>
public enum UpdateDirection
{
    Downgrade,
    SameVersion,
    Upgrade,
    InvalidDowngrade,
    UpgradeWithWarning,
    /// <summary>
    /// Members the meter view models use; no file states their values, so they follow on.
    /// </summary>
    Good,
    Invalid,
    None,
    Rejected
}

/// <summary>
/// Unknown is 0 and the rest count up from 1 in listed order, ending with Count = 33, one past
/// FW_HD_BULK_UPDATE = 32. Inserting a member shifts Count and every later value.
/// </summary>
public enum UpdateFileType
{
    Unknown = 0,
    M831CFirmware,
    M831COptions,
    M831Firmware,
    M831Options,
    Mx21Firmware,
    Mx21Options,
    M730Firmware,
    M730Options,
    LxTFirmware,
    LxTOptions,
    Hvm200Firmware,
    Hvm200Options,
    Hvm100Firmware,
    IntEtFirmware,
    CalSirenFirmware,
    /// <summary>
    /// Update kinds without a per-model entry above: the 831C EarthTone file, a Spartan BLE
    /// firmware or injection ROM, an X21 PSD file, an energy calibrator's firmware and the
    /// history options of a legacy SLM.
    /// </summary>
    EarthTone,
    BleFw,
    InjectionROM,
    ePsdFile,
    EnergyCalibrator,
    HistoryOptions,
    /// <summary>
    /// The 831C's other upload kinds (each has its own DefaultUpdateTask), a zip archive of update
    /// files, and the firmware kinds the Spartan update path turns away.
    /// </summary>
    AnalogTransfer,
    Eula,
    AudioReportMemory,
    Nr831Support,
    PowerReset,
    Sp130,
    ShortRepAndTOF,
    Language,
    ZipArchive,
    FW_DustLX,
    FW_HD_BULK_UPDATE,
    Count
}

/// <summary>
/// Only Undefined has an explicit value; each later stage takes the previous value plus one, so
/// inserting or reordering renumbers every stage that follows.
/// </summary>
public enum UpdateProgressStage
{
    Undefined = 0,
    ShowDialog,
    PreBoot,
    AwaitingPreBoot,
    PreBootComplete,
    MassStorage,
    ExpectDfu,
    Idle,
    UpdateStart,
    InitialRunState,
    ResetMeter,
    DownloadFwSelectToInstall,
    UpdatingFirmware,
    Upload,
    UploadComplete,
    Unbundle,
    UnbundleStage2,
    UnbundleComplete,
    Reboot,
    TransferUpdate,
    TransferringDfuPackage,
    PostDfuMassStorageTransfer,
    EnteringDfuMode,
    PostDfuStart,
    PostDfuProcessing,
    CommunicationEstablished,
    MeterRestarted,
    FinalFirmwareVersionVerified,
    Error,
    AwaitingConnect,
    OnlineOffline,
    Reconnecting,
    Completed,
    WaitingMeterSend,
    FirmwareOnly,
    UpdateApplyStart,
    BleDfuStarted,
    BleDfuEnd,
    ReportResults,
    UploadFailed,
    Start,
    OfflineTimeout,
    OnlineTimeout,
    TimeoutReconnecting,
    ReportingError,
    WaitingForReboot,
    IdleLevelCalibration,
    CalibratingNc,
    CoolingAndAdjustingNc,
    SwitchToDfu,
    RestartRequired,
    DeviceAcknowledged,
    Online,
    Offline,
    OfflinePendingEvent,
    Setup,
    TurningMeterOn,
    Done,
    UpdateModule,
    UpdatingBle,
    RefreshingStatusFlags,
    PrepareToSend,
    HasDisconnected,
    Finished,
    GettingCalHistory,
    Finishing,
    OperationFailed,
    Stage1,
    Stage4,
    Stage5,
    Stage9,
    UpgradingMeter,
    DownloadingApplication,
    UploadingApplication,
    Canceled,
    CanceledByChild,
    Failed,
    DownloadComplete,
    Present1,
    Present2,
    BLEDFU_FU,
    WaitForComplete,
    CheckingIsBeginning,
    UpdatingFirmwareIsBeginning,
    InstallationIsBeginning,
    InstallationIsDone,
    ResetIsDone,
    ResetIsReconnecting,
    RebootIsBeginning,
    CompletingUnbundlingIsBeginning,
    CompletingUnbundlingIsDone,
    UploadFw,
    UploadOp,
    UploadInt,
    Extracting,
    Success,
    Initialization,
    Update,
    HwBooting,
    HwReboot,
    StartingUpload,
    FirmwareUpload,
    MeterUpdateFailed,
    StageNotStarted,
    StatusSent,
    Mounting,
    Duplicating,
    PauseForReconnect,
    Store,
    PrepForReboot,
    ReconnectMeter,
    GeneralFail,
    IncorrectFirmware,
    Dfu,
    DeviceBootload,
    WaitingForForwarderReboot,
    WaitingForReconnect,
    InstallInProgress9,
    InstallInProgress10,
    InstallInProgress14,
}

/// <summary>
/// None is 0, the default, and each later view counts up by one in listed order.
/// </summary>
public enum UpdateProgressView
{
    None = 0,
    Prepare,
    Update,
    Wait,
    Complete,
    Stages,
    OptionsProgressView,
    Progress,
    Progress2,
    Firmware,
    ProgressUpgrade,
    ProgressNormal,
    StatusFlags,
    Message,
    ErrorView,
    DisplayUpdateProgress,
    DisplayUpdateResult,
    DisplayUnbundling,
    ProgressOnly,
    SlimVert,
    Small,
    Large,
    Upload,
    Duplication,
    Operation,
    SimpleProgress,
    SuccessButtons,
    Modal,
    BottomBar,
}

/// <summary>
/// Implicit values run from Firmware = 0 to Count = 9, one past SettingsAndFirmware.
/// </summary>
public enum UpdateType
{
    Firmware,
    Options,
    IntEt,
    RebootOnly,
    /// <summary>
    /// Members the meter view models use; no file states their values, so they follow on.
    /// </summary>
    IntOptions,
    Fc,
    CommunicationFirmware,
    Recovery,
    SettingsAndFirmware,
    Count
}

/// <summary>
/// Invalid is the implicit 0, so default(UpdateUploadType) is Invalid.
/// </summary>
public enum UpdateUploadType
{
    Invalid,
    Options,
    FwImages,
    FwDate,
    FwBle1,
    FwBle2,
    /// <summary>
    /// Sent by name as the upload type: a file for the meter itself (an X21 PSD file).
    /// </summary>
    eSpartanMeter
}

/// <summary>
/// Firmware = 0 and Options = 1, the same numbers these names have in UpdateType.
/// </summary>
public enum UpgradeType
{
    Firmware,
    Options
}

[Flags]
public enum UserPermissions
{
    /// <summary>
    /// Each role is its own bit, so roles combine: User | Admin = 2 + 4 = 6.
    /// </summary>
    None = 0x00,
    Guest = 0x01,
    User = 0x02,
    Admin = 0x04,
    Super = 0x08,
    /// <summary>
    /// Reset is bit 31. The uint literal 0x80000000 exceeds int.MaxValue, so it is cast through
    /// unchecked and becomes int.MinValue, -2147483648.
    /// </summary>
    Reset = unchecked((int)0x80000000)
}

public enum VerCompare
{
    Less,
    Same,
    /// <summary>
    /// Equal is an alias of Same (both 1), and numbering continues from there, from Greater = 2 to
    /// Different = 6. A switch cannot list Same and Equal as separate cases.
    /// </summary>
    Equal = Same,
    Greater,
    GreaterOrEqual,
    LessOrEqual,
    Invalid,
    /// <summary>
    /// Not comparable as versions (e.g. BLE switched off), as against Invalid input.
    /// </summary>
    Different
}

/// <summary>
/// Numbering starts at 1, so 0, the default, matches no member. CaBundle is 12, and the three
/// members after it are 13 to 15.
/// </summary>
public enum VerbatimTransferFileType
{
    MeasurementProperties = 1,
    EventTriggers,
    DataInternal,
    DataUsb,
    Firmware,
    SslCertificate,
    SslPrivateKey,
    SslPemFile,
    EmailCertificate,
    SanitizedDatabase,
    ResourceFile,
    CaBundle,
    /// <summary>
    /// The unsanitized database, as against SanitizedDatabase.
    /// </summary>
    RawDbFile,
    /// <summary>
    /// An SSH authorized-keys file (G4's certificate upload); no file states its value, so it follows on.
    /// </summary>
    SshAuthorizedKeys,
    /// <summary>
    /// A system property file (.sp, G4's setup manager); no file states its value, so it follows on.
    /// </summary>
    SystemProperties
}

/// <summary>
/// Stored in one byte; the implicit values run from Visible = 0 to ShowChecked = 3.
/// </summary>
public enum VisibleState : byte
{
    Visible,
    Hidden,
    Collapsed,
    /// <summary>
    /// Members the meter view models use; no file states their values, so they follow on.
    /// </summary>
    ShowChecked
}

/// <summary>
/// Yes is the implicit 0, so default(YesNo) is Yes.
/// </summary>
public enum YesNo
{
    Yes,
    No
}
