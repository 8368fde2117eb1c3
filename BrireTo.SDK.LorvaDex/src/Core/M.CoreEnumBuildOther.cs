
/*
 * These enums give fixed names to user actions, command-line switches and NC rating curves.
 * NamedCommandLineArg pairs each argument with its switch text through DisplayString, and some
 * also get a fallback through DefaultValueString. NcCurve attaches a printable label to each
 * curve. All three are numbered by position from 0, so inserting or reordering members changes the
 * numeric value of every member after that point.
 */
namespace BrireTo.SDK.LorvaDex.Core;

/// <summary>
/// None is 0 and is therefore the default value of the type; AllMetersSelected, last at 13, is the
/// highest value.
/// </summary>
public enum MultiSelectEvent {None, AccountTransfer, NewUser, SettingsTransfer, FirmwareUpdate,
    DownloadFiles, Enable, EnterBootloaderMode, EnterDfu, IsAuthenticationOptional, IsAuthenticationRequired, IsOffline, ManageUsers,
    AllMetersSelected}

/// <summary>
/// Each member's display string is the switch text matched on the command line; DefaultValueString
/// applies when the switch is absent.
/// </summary>
public enum NamedCommandLineArg
{
    /// <summary>
    /// Unknown is 0, the value of default(NamedCommandLineArg), and carries neither switch text nor
    /// a default value.
    /// </summary>
    Unknown,
    /// <summary>
    /// HldPath and HldResourcePath use single-dash switches and have no DefaultValueString, unlike
    /// the double-dash switches that follow.
    /// </summary>
    [DisplayString("-hld",DisplayStringType.DisplayString)] HldPath,
    [DisplayString("-r",DisplayStringType.DisplayString)] HldResourcePath,
    /// <summary>
    /// Defaults are stored as strings, so a service name is plain text and the numeric defaults are
    /// text too.
    /// </summary>
    [DisplayString("--connsrvname",DisplayStringType.DisplayString), DefaultValueString("LDConnectionService")] ConnectionServerName,
    [DisplayString("--autosrvname",DisplayStringType.DisplayString), DefaultValueString("PelnoTix")] AutomationServerName,
    /// <summary>
    /// The retry default is the text "5", not an int, so code that reads it gets a string.
    /// </summary>
    [DisplayString("--uploadretries",DisplayStringType.DisplayString), DefaultValueString("5")] FileUploadRetries,
    /// <summary>
    /// The default is 51200 bytes, which is 50 × 1024.
    /// </summary>
    [DisplayString("--uploadblock",DisplayStringType.DisplayString), DefaultValueString("51200")] FileUploadBlockSize,
    /// <summary>
    /// ParentId is the only switch with mixed case in its text, "--parentId", and it has no default
    /// value.
    /// </summary>
    [DisplayString("--parentId",DisplayStringType.DisplayString)] ParentId
}

/// <summary>
/// Values run from NC-70 at 0 down to NC-15 at 55, so a higher enum value means a quieter curve.
/// </summary>
public enum NcCurve
{
    /// <summary>
    /// Each member's value equals 70 minus its rating. For example, Nc70 is 0 and Nc45 is 70 − 45 =
    /// 25, so a rating can be turned into a member and back with that subtraction.
    /// </summary>
    [DisplayString("NC-70", DisplayStringType.DisplayString)] Nc70,
    [DisplayString("NC-69", DisplayStringType.DisplayString)] Nc69,
    [DisplayString("NC-68", DisplayStringType.DisplayString)] Nc68,
    [DisplayString("NC-67", DisplayStringType.DisplayString)] Nc67,
    [DisplayString("NC-66", DisplayStringType.DisplayString)] Nc66,
    [DisplayString("NC-65", DisplayStringType.DisplayString)] Nc65,
    [DisplayString("NC-64", DisplayStringType.DisplayString)] Nc64,
    [DisplayString("NC-63", DisplayStringType.DisplayString)] Nc63,
    [DisplayString("NC-62", DisplayStringType.DisplayString)] Nc62,
    [DisplayString("NC-61", DisplayStringType.DisplayString)] Nc61,
    [DisplayString("NC-60", DisplayStringType.DisplayString)] Nc60,
    [DisplayString("NC-59", DisplayStringType.DisplayString)] Nc59,
    [DisplayString("NC-58", DisplayStringType.DisplayString)] Nc58,
    [DisplayString("NC-57", DisplayStringType.DisplayString)] Nc57,
    [DisplayString("NC-56", DisplayStringType.DisplayString)] Nc56,
    [DisplayString("NC-55", DisplayStringType.DisplayString)] Nc55,
    [DisplayString("NC-54", DisplayStringType.DisplayString)] Nc54,
    [DisplayString("NC-53", DisplayStringType.DisplayString)] Nc53,
    [DisplayString("NC-52", DisplayStringType.DisplayString)] Nc52,
    [DisplayString("NC-51", DisplayStringType.DisplayString)] Nc51,
    [DisplayString("NC-50", DisplayStringType.DisplayString)] Nc50,
    [DisplayString("NC-49", DisplayStringType.DisplayString)] Nc49,
    [DisplayString("NC-48", DisplayStringType.DisplayString)] Nc48,
    [DisplayString("NC-47", DisplayStringType.DisplayString)] Nc47,
    [DisplayString("NC-46", DisplayStringType.DisplayString)] Nc46,
    [DisplayString("NC-45", DisplayStringType.DisplayString)] Nc45,
    [DisplayString("NC-44", DisplayStringType.DisplayString)] Nc44,
    [DisplayString("NC-43", DisplayStringType.DisplayString)] Nc43,
    [DisplayString("NC-42", DisplayStringType.DisplayString)] Nc42,
    [DisplayString("NC-41", DisplayStringType.DisplayString)] Nc41,
    [DisplayString("NC-40", DisplayStringType.DisplayString)] Nc40,
    [DisplayString("NC-39", DisplayStringType.DisplayString)] Nc39,
    [DisplayString("NC-38", DisplayStringType.DisplayString)] Nc38,
    [DisplayString("NC-37", DisplayStringType.DisplayString)] Nc37,
    [DisplayString("NC-36", DisplayStringType.DisplayString)] Nc36,
    [DisplayString("NC-35", DisplayStringType.DisplayString)] Nc35,
    [DisplayString("NC-34", DisplayStringType.DisplayString)] Nc34,
    [DisplayString("NC-33", DisplayStringType.DisplayString)] Nc33,
    [DisplayString("NC-32", DisplayStringType.DisplayString)] Nc32,
    [DisplayString("NC-31", DisplayStringType.DisplayString)] Nc31,
    [DisplayString("NC-30", DisplayStringType.DisplayString)] Nc30,
    [DisplayString("NC-29", DisplayStringType.DisplayString)] Nc29,
    [DisplayString("NC-28", DisplayStringType.DisplayString)] Nc28,
    [DisplayString("NC-27", DisplayStringType.DisplayString)] Nc27,
    [DisplayString("NC-26", DisplayStringType.DisplayString)] Nc26,
    [DisplayString("NC-25", DisplayStringType.DisplayString)] Nc25,
    [DisplayString("NC-24", DisplayStringType.DisplayString)] Nc24,
    [DisplayString("NC-23", DisplayStringType.DisplayString)] Nc23,
    [DisplayString("NC-22", DisplayStringType.DisplayString)] Nc22,
    [DisplayString("NC-21", DisplayStringType.DisplayString)] Nc21,
    [DisplayString("NC-20", DisplayStringType.DisplayString)] Nc20,
    [DisplayString("NC-19", DisplayStringType.DisplayString)] Nc19,
    [DisplayString("NC-18", DisplayStringType.DisplayString)] Nc18,
    [DisplayString("NC-17", DisplayStringType.DisplayString)] Nc17,
    [DisplayString("NC-16", DisplayStringType.DisplayString)] Nc16,
    /// <summary>
    /// Nc15 is the last rating at 70 − 15 = 55, which leaves Count at 56, one past the final curve.
    /// </summary>
    [DisplayString("NC-15", DisplayStringType.DisplayString)] Nc15,
    /// <summary>
    /// Equals the number of curves, 56; it is not a rating.
    /// </summary>
    Count
}
