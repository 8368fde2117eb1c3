namespace BrireTo.SelmeVex.G4.Views.Dialogs
{
    /// <summary>
    /// Section and key names of the options store that the options dialog reads and writes; each
    /// value is the name the other readers of the store use as a literal ("Options", "DownloadFolder"...).
    /// </summary>
    public static class IniSectionKeys
    {
        // Sections
        public const string AudioPlayerDialog = "AudioPlayerDialog";
        /// <summary>
        /// The store holds these string values, not the constant names. Changing a value orphans
        /// settings already saved and breaks the match with readers that use the literal.
        /// </summary>
        public const string Debug = "Debug";
        public const string Options = "Options";
        public const string Position = "Position";

        // Keys
        public const string AllowMultiClientStreaming = "AllowMultiClientStreaming";
        public const string AmplifySoundRecord = "AmplifySoundRecord";
        public const string AudCalDataPath = "AudCalDataPath";
        public const string AutoDownloadAsService = "AutoDownloadAsService";
        public const string AutoOpenAudCalTab = "AutoOpenAudCalTab";
        public const string AutoSpectrogramScaling = "AutoSpectrogramScaling";
        public const string AutoSyncAudCalData = "AutoSyncAudCalData";
        public const string ConfigFolder = "ConfigFolder";
        public const string ConnServerAsService = "ConnServerAsService";
        public const string DefaultAudioInputFolder = "DefaultAudioInputFolder";
        public const string DefaultAudioSaveFileName = "DefaultAudioSaveFileName";
        public const string DefaultAudioSaveFolder = "DefaultAudioSaveFolder";
        public const string DownloadFolder = "DownloadFolder";
        public const string DumpCount = "DumpCount";
        public const string DumpPath = "DumpPath";
        public const string EnableAudCal = "EnableAudCal";
        public const string GroupMetrics = "GroupMetrics";
        /// <summary>
        /// Height and Width are key names only; the caller chooses which section they go under.
        /// </summary>
        public const string Height = "Height";
        public const string NicknameUserField = "NicknameUserField";
        public const string NotificationWindow = "NotificationWindow";
        public const string PinMetrics = "PinMetrics";
        public const string PushNicknameToUserField = "PushNicknameToUserField";
        public const string SpectrogramMaxScale = "SpectrogramMaxScale";
        public const string SpectrogramMinScale = "SpectrogramMinScale";
        public const string StartingPort = "StartingPort";
        public const string SyncMeterTime = "SyncMeterTime";
        public const string SyncOnTimeOfDay = "SyncOnTimeOfDay";
        public const string SyncTimeTotalMinutes = "SyncTimeTotalMinutes";
        public const string TrimMeterDB = "TrimMeterDB";
        public const string TrimOlderThan = "TrimOlderThan";
        public const string UnderwaterMammalProtection = "UnderwaterMammalProtection";
        public const string UseCmdLineFileNames = "UseCmdLineFileNames";
        public const string Width = "Width";
    }
}
