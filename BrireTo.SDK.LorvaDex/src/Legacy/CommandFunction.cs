namespace BrireTo.SDK.LorvaDex.Legacy;

/// <summary>
/// Stored in one byte. Get functions start at 128 (high bit set), set and command functions stay
/// below it.
/// </summary>
public enum CommandFunction : byte
{
    Nop = 0,
    Command = 1,
    SetControls = 31,
    GetData = 128,
    GetChannelsInGroup = 129,
    GetStatusFlags = 130,
    GetSemaphore = 131,
    GetFirmwareVersion = 135,
    GetMemoryUsage = 156,
    DownloadDataFile = 158,
    GetControls = 159,
    DownloadInitiate = 160,
    DownloadDataBlock = 161,
    DownloadBlockNumber = 162,
    DownloadSettingsFile = 163,
    GetSettingsFileCount = 164,
    RestoreDefaultsMode = 165,
    RestoreDefaults = 166,
    BuildDataList = 167,
    GetPreampType = 168,
    GetCalibrationLevel = 169,
    ActivateFilelistBuild = 170,
    GetFilelistBuildStatus = 171,
    GetAvailableFilelist = 172,
    /// <summary>
    /// The gap from 173 to 175 has no names, so a byte there does not map to a named member.
    /// </summary>
    SetDownloadBlockNumber = 176,
    GetDownloadFileAttributes = 177,
    DownloadDataViaZmodem = 178,
    GetSystemId = 179,
    GetGroupChannelId = 189,
    GetControlTeds = 191,
    EdgeModemDebug = 199,
    /// <summary>
    /// The 831C restore from its internal copy G4's meter tab sends; no file states its value, so it follows on.
    /// </summary>
    RestoreInternal
}
