/*
 * BlockTagSpartan numbers the data blocks from 0 upward and pairs each with a name through
 * DisplayString. ByteOffset gives the byte positions of fields inside a few tagged values, and
 * several of those positions share one number.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Tags
    /// </summary>
    public enum BlockTagSpartan
    {
        /// <summary>
        /// Sits below every real tag, which run from DeviceSettings at 0 to CalCheckHistory at 31.
        /// </summary>
        Invalid = -1,
        [DisplayString(Name = "Device Settings")] DeviceSettings,
        [DisplayString(Name = "System Settings")] SystemSettings,
        [DisplayString(Name = "Meas Settings")] MeasSettings,
        [DisplayString(Name = "Calibration Settings")] CalHistory,
        [DisplayString(Name = "GIDS_OVERALL_DATA")] Overall,
        [DisplayString(Name = "LN Table")] LnTable,
        [DisplayString(Name = "OBA")] OBA,
        [DisplayString(Name = "GIDS_TIME_HISTORY")] TimeHist,
        [DisplayString(Name = "GIDS_SOUND_RECORDS")] SoundRecords,
        [DisplayString(Name = "GIDS_SESSION_LOG")] SessionLog,
        [DisplayString(Name = "GIDS_NOTES")] Notes,
        [DisplayString(Name = "File Contents")] Manifest,
        [DisplayString(Name = "Device Info")] DeviceInfo,
        [DisplayString(Name = "GIDS_PRE_CALIBRATION")] PreCal,
        [DisplayString(Name = "GIDS_POST_CALIBRATION")] PostCal,
        [DisplayString(Name = "GIDS_Exceedances")] Excd,
        [DisplayString(Name = "LN")] Ln,
        [DisplayString(Name = "DailyLevels")] Daily,
        [DisplayString(Name = "MeasHistData")] MeasHistData,
        [DisplayString(Name = "MeasHistAnyData")] MeasHistAnyData, // bit odd...not really a user to user string...make not an official HVM string
        [DisplayString(Name = "ProfileData")] ProfileData,
        [DisplayString(Name = "UISettings")] UISettings,
        [DisplayString(Name = "RangeData")] RangeData,
        [DisplayString(Name = "DeviceDesc")] DeviceDesc,
        [DisplayString(Name = "AgencyApproval")] AgencyApproval,
        [DisplayString(Name = "Ln Config")] LnConfig,
        [DisplayString(Name = "Custom Report Settings")] CustomReportSettings,
        [DisplayString(Name = "Rooms Oba")] RoomsOba,
        [DisplayString(Name = "Rooms Nc")] RoomsNc,
        [DisplayString(Name = "Rooms Rc")] RoomsRc,
        [DisplayString(Name = "Rooms Nr")] RoomsNr,
        [DisplayString(Name = "Cal Check History")] CalCheckHistory,

        /// <summary>
        /// LastMeterBlockTag and MaxTags both equal 31, the value of CalCheckHistory, so ToString
        /// on 31 may return any of the three names. MaxTags is a literal and will not follow a new
        /// last tag.
        /// </summary>
        LastMeterBlockTag = CalCheckHistory,
        MaxTags = 31,

        /// <summary>
        /// The two seeds are opposite in sign and far outside the range -1 to 31, so they cannot
        /// collide with a tag.
        /// </summary>
        StartTagSeed = 730000000,
        EndTagSeed = -730000000,
    }

    /// <summary>
    /// Each group belongs to the tag named in its trailing comment. Groups reuse numbers, so
    /// ToString can return another group's name.
    /// </summary>
    public enum ByteOffset
    {
        Zero = 0,
        FreeMemory = 0, // TAG_DEV_INFO
        TotalMemory = 4,
        NumberOfFiles = 8,

        RunTime = 0, // TAG_PWR_RUNTIME
        ExternalVolts = 4,
        UsbVolts = 8,
        BatteryVolts = 12,

        FileName = 4, // TAG_FILE_INFO
        NumBlocks = 0,
        BlockSize = 4,

        OneInt = 4,
    }
}
