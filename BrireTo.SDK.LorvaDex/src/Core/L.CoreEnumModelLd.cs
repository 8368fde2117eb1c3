/*
 * Defines the logging enums: severity levels, output targets, retention periods in months and log
 * categories. DisplayString and DisplayUnits attributes pair members with keys for the text users
 * see, so a member's name and its shown label are separate. Members take implicit values counted
 * from zero, so inserting one renumbers every later member.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Core;

public enum LogLevel
{
    [DisplayString("GIDS_Default", DisplayStringType.DisplayString)] Default,
    [DisplayString("GIDS_off", DisplayStringType.DisplayString)] Off,
    [DisplayString("GIDS_Critical", DisplayStringType.DisplayString)] Critical,
    [DisplayString("GIDS_ErrorLbl", DisplayStringType.DisplayString)] Error,
    [DisplayString("GIDS_WarningLbl", DisplayStringType.DisplayString)] Warning,
    [DisplayString("GIDS_InfoLbl", DisplayStringType.DisplayString)] Info,
    [DisplayString("GIDS_DebugLow", DisplayStringType.DisplayString)] DebugLow,
    [DisplayString("GIDS_DebugMedium", DisplayStringType.DisplayString)] DebugMedium,
    /// <summary>
    /// Debug is an alias of DebugMedium. Both are 7, counting Default 0 through DebugMedium 7, so
    /// they compare equal and can't be told apart once stored. DebugHigh still follows as 8,
    /// because an alias takes no new value.
    /// </summary>
    [DisplayString("GIDS_DebugMedium", DisplayStringType.DisplayString)] Debug = DebugMedium,
    [DisplayString("GIDS_DebugHigh", DisplayStringType.DisplayString)] DebugHigh,
    [DisplayString("GIDS_All", DisplayStringType.DisplayString)] All
}

/// <summary>
/// LogAndConsole is 3, the bitwise OR of LogFile 1 and Console 2, so testing it for either flag
/// succeeds.
/// </summary>
[Flags]
public enum LogOutputType { LogFile = 1, Console = 2, LogAndConsole = 3 }

/// <summary>
/// The enum carries a plural units key. Forever carries an empty one, OneMonth carries a singular
/// one, and the rest have none of their own. Values match month counts: Forever 0, OneMonth 1,
/// TwelveMonths 12.
/// </summary>
[DisplayUnits("GIDS_Months")]
public enum LogRetention
{
    [DisplayUnits(""), DisplayString("GIDS_Forever", DisplayStringType.DisplayString)] Forever,
    [DisplayUnits("GIDS_Month")] OneMonth,
    TwoMonths,
    ThreeMonths,
    FourMonths,
    FiveMonths,
    SixMonths,
    SevenMonths,
    EightMonths,
    NineMonths,
    TenMonths,
    ElevenMonths,
    TwelveMonths
}

public enum LogType
{
    [DisplayString("GIDS_none", DisplayStringType.DisplayString)] None,
    [DisplayString("GIDS_GeneralLog", DisplayStringType.DisplayString)] GeneralLog,
    [DisplayString("GIDS_ConnServerComm", DisplayStringType.DisplayString)] ConnServerComm,
    [DisplayString("GIDS_Initialization", DisplayStringType.DisplayString)] Initialization,
    [DisplayString("GIDS_JobMgr", DisplayStringType.DisplayString)] JobMgr,
    [DisplayString("GIDS_Monitors", DisplayStringType.DisplayString)] Monitors,
    [DisplayString("GIDS_BleComm", DisplayStringType.DisplayString)] BleComm,
    [DisplayString("GIDS_ResourceFileLog", DisplayStringType.DisplayString)] ResourceFile,
    [DisplayString("GIDS_Marinemammals", DisplayStringType.DisplayString)] MarineMammals,
    [DisplayString("GIDS_Autodownload", DisplayStringType.DisplayString)] Autodownload,
    [DisplayString("GIDS_UpgradeLog", DisplayStringType.DisplayString)] UpgradeLog,
    [DisplayString("GIDS_MeterComm", DisplayStringType.DisplayString)] MeterConnectionsLog,
    [DisplayString("GIDS_CommandLineLog", DisplayStringType.DisplayString)] CommandLineLog,
    [DisplayString("GIDS_FileProcessing", DisplayStringType.DisplayString)] FileProcessing,
    [DisplayString("GIDS_FileIndexing", DisplayStringType.DisplayString)] FileIndexing,
    [DisplayString("GIDS_FinalizeInstall", DisplayStringType.DisplayString)] FinalizeInstall,
    [DisplayString("GIDS_AutoUpdate", DisplayStringType.DisplayString)] AutoUpdate,
    [DisplayString("GIDS_AudCalDbSyncLog", DisplayStringType.DisplayString)] AudCalDbSync,
    [DisplayString("GIDS_AudioStreamingLog", DisplayStringType.DisplayString)] AudioStreaming
}
