/*
 * Holds the fixed numbers and strings used to talk to a sound level meter and to read its files.
 * These include array sizes, block and file format versions, firmware version thresholds, and the
 * literal command strings sent to the device. Static field initializers run first, in textual
 * order. The static constructor then fills four lookup tables once. They map a meter setting name
 * to a tag, a tag to its settings command, a tag to a display label, and a live-data property name
 * to a numeric id. A caller can chain the first two tables, for example "Device Name" to
 * TAG_DEVICE_NAME to "S1". Constants are copied into callers at build time, while the readonly
 * fields and tables are read from this type at run time.
 */
using System;
using System.Collections.Generic;

namespace BrireTo.SDK.LorvaDex.Core
{
  using Properties = BrireTo.SDK.MimeMex.Properties;

  /// <summary>
  /// Commands you can send to the sound level meter.
  /// </summary>
  public static class SpartanConstants
  {
    // *************************************************** 
    // The following have the same values as their C counterparts
    // in 4261Constants.h.

    internal const int MaxDosFilenameLen_ = 16;
    /// <summary>
    /// Public wrappers expose the internal constants. The const values themselves are compiled into
    /// any assembly that reads them directly.
    /// </summary>
    public static int NumManifestEntries { get { return NumManifestEntries_; } }
    /// <summary>
    /// Six entries, which equals the length of Mx21ManifestSections. M730ManifestSections has five.
    /// Nothing in the code ties this number to either array, so adding a block to a list does not
    /// change it.
    /// </summary>
    internal const int NumManifestEntries_ = 6;
    /// <summary>
    /// Three weightings, matching the three letters A, C and Z that the static constructor uses to
    /// build property names. That loop has its own letter array and does not read this constant.
    /// </summary>
    internal const int NumWeightings_ = 3;
    /// <summary>
    /// Four detectors. DoseChannels also returns this value. The constructor's time weighting
    /// letters (S, F, I) are a separate three-element array and are not sized from this constant.
    /// </summary>
    internal const int NumDetectors_ = 4;
    /// <summary>
    /// Read through NumVirtDos, which bounds the loop that adds the Dos1 to Dos4 property ids. The
    /// Dose1 to Dose4 setting names and commands in the tables are written out by hand and would
    /// not follow a change here.
    /// </summary>
    internal const int NumDosTwas_ = 4;
    /// <summary>
    /// Two alarms. The Alarm1 and Alarm2 names, tags and commands in the tables are listed by hand
    /// rather than generated from this count.
    /// </summary>
    internal const int NumDosAlarms_ = 2;
    /// <summary>
    /// Nine bands. Valid band indices run 0 through 8, as given by the Oba*Band_ constants below.
    /// </summary>
    internal const int NumObaBands_ = 9;
    /// <summary>
    /// Twelve octave bins. The third-octave count on the next line is exactly three times this (3 ×
    /// 12 = 36), but each is declared separately.
    /// </summary>
    internal const int Num821OctaveBins_ = 12;
    internal const int Num821ThirdBins_ = 36;
    /// <summary>
    /// Exposed publicly as NumObaAllBins rather than under its own name.
    /// </summary>
    internal const int NumOba48Bands_ = 48;
    internal const int NumExcd_ = 6;
    /// <summary>
    /// Six Ln percentiles. This matches the six "Ln Perc" settings (S151 to S156) and the six
    /// LnPercent ids (119 to 124), which are written out one by one in the constructor.
    /// </summary>
    internal const int NumLn_ = 6;
    internal const int NumOptionsBanks_ = 8;

    /// <summary>
    /// Fixed string buffer lengths. MaxDosFilenameLen_ holds the same value, 16, as String16Len_,
    /// but it is a separate constant, so changing one does not change the other.
    /// </summary>
    internal const int String16Len_ = 16;
    internal const int String32Len_ = 32;
    internal const int String64Len_ = 64;
    internal const int String256Len_ = 256;
    /// <summary>
    /// Eleven calibration history entries, one more than CalCheckHistorySnapshotCount_. The two
    /// counts are independent constants.
    /// </summary>
    internal const int NumCalibrationHistory_ = 11;
    /// <summary>
    /// Besides giving the snapshot count, this value seeds _lnBinsPerdB. Changing it also changes
    /// the Ln bin resolution and the total number of Ln bins.
    /// </summary>
    internal const int CalCheckHistorySnapshotCount_ = 10;
    /// <summary>
    /// 0.01 s per update matches OverallUpdatesPerSec_ = 100; change both together.
    /// </summary>
    internal const float OverallUpdateTime_ = 0.01f;    // 10 ms.
    internal const int OverallUpdatesPerSec_ = 100;
    /// <summary>
    /// Indices into nine-element band arrays. They run in step from 0 to 8, so a band's index is
    /// its position in that order.
    /// </summary>
    internal const int Oba32Band_ = 0;
    internal const int Oba63Band_ = 1;
    internal const int Oba125Band_ = 2;
    internal const int Oba250Band_ = 3;
    internal const int Oba500Band_ = 4;
    internal const int Oba1000Band_ = 5;
    internal const int Oba2000Band_ = 6;
    internal const int Oba4000Band_ = 7;
    internal const int Oba8000Band_ = 8;
    /// <summary>
    /// Same value as NumObaBands_ (9), with indices 0 through 8 given by the Oba*Band_ constants
    /// above.
    /// </summary>
    internal const int ObaBands_ = NumObaBands_;
    /// <summary>
    /// Each of the values below is exposed only through a property of a similar name further down.
    /// The shown code gives no unit for them.
    /// </summary>
    internal const int SaxThreshold_ = 40000;
    internal const int ProfileGraphPoints_ = 120;
    internal const int RangeDataSize_ = 65;
    internal const int MaxDeviceDescLength_ = 2048;
    /// <summary>
    /// Float criterion level, returned unchanged by OshaHcCriterionLevel.
    /// </summary>
    internal const float OshaHcCriterionLevel_ = 90f;

    /// <summary>
    /// The fields below are static readonly rather than const, so they are read at run time and
    /// their values are not copied into calling assemblies.
    /// </summary>
    private static readonly int _maxStructVersion = 1;
    /// <summary>
    /// Version 2 of the manifest block. ManifestString gives the text "MANIFEST" that goes with it.
    /// </summary>
    private static readonly int _manifestVersion = 2;

    /// <summary>
    /// Two device info versions are kept, 3 and 1. No field holds version 2.
    /// </summary>
    private static readonly int _deviceInfoVersion = 3;          // new m730, is_5_device, hw_version
    private static readonly int _deviceInfoVersion1 = 1;         // hw_version

    /// <summary>
    /// The lowest system settings version held here is 2. SystemSettingsVersion returns the version
    /// 4 field, and only versions 2 and 3 have their own numbered properties.
    /// </summary>
    private static readonly int _systemSettingsVersion2 = 2;
    private static readonly int _systemSettingsVersion3 = 3;
    private static readonly int _systemSettingsVersion4 = 4;

    /// <summary>
    /// Four measurement settings versions. The same pattern as the system settings applies:
    /// MeasSettingsVersion returns version 4, and the numbered properties return versions 1 to 3.
    /// </summary>
    private static readonly int _measSettingsVersion1 = 1;
    private static readonly int _measSettingsVersion2 = 2;
    private static readonly int _measSettingsVersion3 = 3;
    private static readonly int _measSettingsVersion4 = 4;

    private static readonly int _customReportSettingsVersion = 1;

    /// <summary>
    /// Version 1 stays available as OverallDataVersionV1 alongside the current version 2. A reader
    /// can then tell both layouts apart.
    /// </summary>
    private static readonly int _overallDataVersionV1 = 1;    // Used in device_info structure
    private static readonly int _overallDataVersion = 2;

    /// <summary>
    /// Current OBA data version is 2, and version 1 remains exposed as ObaDataVersion1.
    /// </summary>
    private static readonly int _obaDataVersion1 = 1;
    private static readonly int _obaDataVersion = 2;

    private static readonly int _lnConfigVersion = 1;
    /// <summary>
    /// The Ln data version is also an addend of _measHistVersion below. Raising it raises the
    /// measurement history version too.
    /// </summary>
    private static readonly int _lnDataVersion = 1;

    private static readonly int _dailyDataVersion = 1;
    private static readonly int _excdDataVersion = 1;

    /// <summary>
    /// The same number, 2, is also declared as the public constant PrePostCalVersion2. The two are
    /// not linked, so changing this field leaves that constant at 2.
    /// </summary>
    private static readonly int _prePostCalVersion = 2;    // C side == 2

    private static readonly int _profileDataVersion = 1;
    private static readonly int _rangeDataVersion = 1;
    private static readonly int _deviceDescVersion = 1;
    private static readonly int _calCheckHistoryBlockVersion = 1;
    /// <summary>
    /// OverallFileVersion and Mx21OverallFileVersion both hold 8 but come from separate fields.
    /// M730OverallFileVersion is 7.
    /// </summary>
    private static readonly int _overallFileVersion = 8;

    // C# side...
    private static readonly int _m730overallFileVersion = 7;

    /// <summary>
    /// Paired file and time history versions per model family: 8 and 3 for the Mx21 fields, against
    /// 7 for M730 files and 2 for the plain time history version.
    /// </summary>
    private static readonly int _mx21overallFileVersion = 8;
    private static readonly int _slogVersion = 1;
    private static readonly int _thVersion = 2;
    private static readonly int _mx21thVersion = 3;
    private static readonly int _notesVersion = 1;
    // *************************************************** 
    // The following do not exist in 4261Constants.h.

    private static readonly string _manifestString = "MANIFEST";
    /// <summary>
    /// Tuning numbers for the bump check and spreadsheet export. Each is only read through its
    /// matching public property.
    /// </summary>
    private static readonly int _maxBumpSideSamples = 6;
    private static readonly int _bumpCheckRowsToAverage = 8;
    private static readonly int _bumpCheckMinDelta = 5;
    private static readonly int _spreadsheetDefaultLastColumn = 5;

    /// <summary>
    /// Holds 2, the same as _measHistAnyDataVersion, but the two are separate fields. Only the
    /// AnyData field feeds the computed _measHistVersion.
    /// </summary>
    private static readonly int _measHistVersion2 = 2;       // Legacy, not typically used anymore.
    private static readonly int _measHistAnyDataVersion = 2;
    /// <summary>
    /// Sum of the two data versions: 2 + 1 = 3. Bumping LnDataVersion also bumps this value.
    /// </summary>
    private static readonly int _measHistVersion = _measHistAnyDataVersion + _lnDataVersion;

    /// <summary>
    /// Unsigned, unlike the other counts here. The FirstMetricColumnOffset property keeps it as
    /// uint, so callers mixing it with int column numbers need a conversion.
    /// </summary>
    private static readonly uint _firstMetricColumnOffset = 2u;

    private static readonly int _agencyApprovalParserVersion = 1;

    /// <summary>
    /// Firmware version thresholds are kept as text, not numbers. Two of them carry letter suffixes
    /// ("B00", "R10"), so they cannot all be parsed as plain decimal values.
    /// </summary>
    private static readonly string _m730ISImprovedBatteryVersion = "1.202";
    private static readonly string _x21measHistLnAvailableVersion = "1.100";
    private static readonly string _x21measHistObaAvailableVersion = "1.202";
    private static readonly string _laieqAvailableVersion = "1.107B00";
    private static readonly string _roomsNrAvailableVersion = "1.500";
    private static readonly string _httpUpdateUploadAvailableVersion = "1.510R10";

    // L[n] field stuff. See esr.c.
    private static readonly int _lnBinsPerdB = CalCheckHistorySnapshotCount_;
    /// <summary>
    /// With LnBinsPerdB = 10, each bin covers 0.1 dB.
    /// </summary>
    private static readonly float _lnBinResolutiondB = 1.0f / _lnBinsPerdB;
    /// <summary>
    /// With 10 bins per dB, the 20 to 140 dB bounds give the 120 dB span used below. The
    /// bins-per-dB value comes from CalCheckHistorySnapshotCount_, so the Ln layout depends on that
    /// unrelated count.
    /// </summary>
    private static readonly float _lnLowerdB = 20.0f;
    private static readonly float _lnUpperdB = 140.0f;
    /// <summary>
    /// Computed from the two bounds declared just above. Initializers run in textual order, so
    /// moving this field above either bound would make it read 0 for that bound.
    /// </summary>
    private static readonly float _lnSpandB = _lnUpperdB - _lnLowerdB;
    /// <summary>
    /// 120 dB span × 10 bins per dB = 1200 in-range bins. The float product is exact here, so the
    /// cast does not truncate.
    /// </summary>
    private static readonly int _numStatBins = (int)(_lnSpandB * _lnBinsPerdB);
    /// <summary>
    /// 1200 + 2 = 1202 bins: index 0 holds levels under 20 dB and index 1201 holds levels over 140
    /// dB.
    /// </summary>
    private static readonly int _numLnStatBins = _numStatBins + 2; // Includes under and over bin.
    /// <summary>
    /// Fixed at 0 for below-range levels, while the over-range index depends on the bin count.
    /// </summary>
    private static readonly int _lnUnderBin = 0;
    /// <summary>
    /// The last index, 1201. It moves whenever the span or the bins per dB change.
    /// </summary>
    private static readonly int _lnOverBin = _numLnStatBins - 1;
    /// <summary>
    /// Percent limits for Ln percentiles, from 0 to 100 inclusive as floats.
    /// </summary>
    private static readonly float _lnMinPercent = 0.0f;
    private static readonly float _lnMaxPercent = 100.0f;

    /// <summary>
    /// Highest settings command number. It is spliced into AllX21SettingsCommand, so it must stay
    /// declared above that field. It also equals the command mapped from TAG_BACK_ERASE_ENABLE
    /// ("S242").
    /// </summary>
    private static readonly int _maxSettingsCmd = 242;
    /// <summary>
    /// Block order as listed here. The Mx21 list is the same five blocks plus MeasHist at the end.
    /// These arrays are public and mutable, so any caller can change their elements.
    /// </summary>
    public static SpartanFileBlock[] M730ManifestSections = { SpartanFileBlock.Overall, SpartanFileBlock.SessionLog, SpartanFileBlock.Note, SpartanFileBlock.TimeHistory, SpartanFileBlock.SoundRecords };
    /// <summary>
    /// Six blocks, the same count as NumManifestEntries_. The M730 list is five blocks, without
    /// MeasHist.
    /// </summary>
    public static SpartanFileBlock[] Mx21ManifestSections = { SpartanFileBlock.Overall, SpartanFileBlock.SessionLog, SpartanFileBlock.Note, SpartanFileBlock.TimeHistory, SpartanFileBlock.SoundRecords, SpartanFileBlock.MeasHist };

    /// <summary>
    /// Static field initializers run in textual order, so this reads _maxSettingsCmd, which is
    /// declared above, and yields "S1:242?!NVjb". If _maxSettingsCmd were moved below this line, it
    /// would still be 0 here and the command would become "S1:0?!NVjb".
    /// </summary>
    public static readonly string AllX21SettingsCommand = "S1:" + MaxSettingsCmd + "?!NVjb";
    /// <summary>
    /// Fixed range form of the settings read. Its upper bound 235 matches the last custom report
    /// flag command ("S235"), so settings mapped above that number are not covered by it.
    /// </summary>
    public const string AllSettingsCommand = "S1:235?!NVjb";
    /// <summary>
    /// Older, shorter range form. It stops at 133, so every setting mapped to S135 or higher in the
    /// command table is outside it.
    /// </summary>
    public const string LegacyAllSettingsCommand = "S1:133?!NVjb";
    // Internal System Commands
    // *************************************************** 
    public const string GetNotes = "S124?";
    /// <summary>
    /// Uses the same number, 124, as GetNotes. The pair differs only in the last character, "?"
    /// versus "=". GetSensitivity and SetEpochTime below follow the same pattern.
    /// </summary>
    public const string AddNote = "S124=";
    /// <summary>
    /// Single-letter and short "G" commands. GetAboutInfo and GetLiveData differ only in the digit
    /// after G.
    /// </summary>
    public const string GetMinStatus = "G";
    public const string GetAboutInfo = "G8";
    public const string GetLiveData = "G9";
    public const string GetFileList = "D2";
    /// <summary>
    /// The number 12 here matches id 12, which PropertyToId gives to "RunMode".
    /// </summary>
    public const string GetModeCommand = "R12!Vb";
    /// <summary>
    /// Run-control commands numbered M1 to M4 here. M10, M11 and M13 continue the same prefix
    /// further down.
    /// </summary>
    public const string RunCommand = "M1";
    public const string StopCommand = "M2";
    public const string PauseCommand = "M3";
    public const string ManualCalibrate = "M4";
    /// <summary>
    /// The suffix after "*" differs for each of these commands and is sent as part of the text.
    /// </summary>
    public const string PowerOff = "M5*130";
    public const string LockScreen = "M6*131";
    public const string UnlockScreen = "M7*132";
    public const string RebootMeter = "M8*133";
    public const string ResetUSB = "M9*134";
    /// <summary>
    /// Reset and store continue the M series at M10 and M11.
    /// </summary>
    public const string ResetMeasCommand = "M10";
    public const string StoreCommand = "M11";
    /// <summary>
    /// A fixed value follows "=" here. MassStorageMode and EnterDfuCommand end at "=" with no
    /// value.
    /// </summary>
    public const string FormatRestore = "S120=RESET";
    public const string MassStorageMode = "S119=";
    /// <summary>
    /// The D series. DeleteFile ends with a comma, and DeleteAllFiles carries a "*" suffix like the
    /// M5 to M9 commands.
    /// </summary>
    public const string DeleteFile = "D8,";
    public const string DeleteAllFiles = "D9*125";
    public const string GetTHGraphData = "D10";
    public const string GetNumTHRecs = "D11";
    /// <summary>
    /// Uses settings number 133, the same number that ends LegacyAllSettingsCommand's range.
    /// </summary>
    public const string EnterDfuCommand = "S133=";
    /// <summary>
    /// Read commands whose numbers match PropertyToId ids: R90 and CalDelta (90), R91 and CalLevel
    /// (91), R92 and CalHistory (92).
    /// </summary>
    public const string CalibrationDelta = "R90";
    public const string CalibrationLevel = "R91";
    public const string CalibrationHistory = "R92";
    /// <summary>
    /// No property in PropertyToId has id 167, unlike the neighbouring R commands, whose numbers
    /// match an id.
    /// </summary>
    public const string CalCheckHistory = "R167";
    /// <summary>
    /// The numbers match PropertyToId ids: Underrange 142, NoiseFloor 143, OverloadLevel 145 and
    /// BattHealth 157.
    /// </summary>
    public const string GetUnderrangeValues = "R142";
    public const string GetNoiseFloorValues = "R143";
    public const string GetPeakOverload = "R145";
    public const string GetBatteryHealth = "R157";
    /// <summary>
    /// Joins numbers 93 and 94 with ":" in one request. The next two constants ask for 93 and 94
    /// alone, and those numbers equal the ids of StoredCalRecords and CalHistoryNumber.
    /// </summary>
    public const string CalHistoryNumberAndStored = "R93:94!NVj";
    public const string NumberStoredCalibrationRecords = "R93!NVj";
    public const string LastCalHistoryNumber = "R94!NVj";
    /// <summary>
    /// Settings-number writes that have no entry in the tag-to-command table (121, 123, 245). They
    /// can only be sent through these constants.
    /// </summary>
    public const string AcceptCalibration = "S121=";
    public const string AcceptCalibrationWarning = "S123=";
    public const string StartCalCheck = "S245=";
    /// <summary>
    /// S12 and S13 are also the commands mapped from TAG_SENSITIVITY and TAG_EPOCH_TIME in the
    /// command table.
    /// </summary>
    public const string GetSensitivity = "S12?";
    public const string SetEpochTime = "S13=";
    /// <summary>
    /// An M command, distinct from the S242 setting that TAG_BACK_ERASE_ENABLE maps to.
    /// </summary>
    public const string BackErase = "M13";


    // RangeInfoTag are for Oba and Bb. There is no need for the actual depiction
    // of the spectrum.
    public const byte RangeOverloadInfoTag = 0x01;
    /// <summary>
    /// One-byte tag values 1 to 4, used to mark range info for broadband and OBA data.
    /// </summary>
    public const byte RangeBbNoiseFloorInfoTag = 0x02;
    public const byte RangeBbUnderrangeInfoTag = 0x03;
    public const byte RangeObaUnderrangeInfoTag = 0x04;

    // Values removed SRPC-324
    public const float EsrReplaceThreshold = 7.5f;
    /// <summary>
    /// The three thresholds descend, with Replace at 7.5, then Fair at 5.8, then Good at 3.0.
    /// </summary>
    public const float EsrFairThreshold = 5.8f;
    public const float EsrGoodThreshold = 3.0f;

    public const float NoiseFloorOffset = 6.94f;

    public static int MaxStructVersion { get { return _maxStructVersion; } }
    /// <summary>
    /// Static readonly getters run the static constructor on first use. This one is also read by
    /// the AllX21SettingsCommand initializer during that same initialization.
    /// </summary>
    public static int MaxSettingsCmd { get { return _maxSettingsCmd; } }
    public static int MaxDosFilenameLen { get { return MaxDosFilenameLen_; } }
    /// <summary>
    /// Returns NumDosTwas_ (4). The static constructor uses it as the bound of the dose id loop, so
    /// it sets how many Dos ids exist.
    /// </summary>
    public static int NumVirtDos { get { return NumDosTwas_; } }
    /// <summary>
    /// Reuses NumDetectors_ (4) as the number of dose channels; it equals NumDosTwas_.
    /// </summary>
    public static int DoseChannels { get { return NumDetectors_; } }     // SPL- Impulse, SPL - Fast, SPL - Slow, and Pk
    public static int DoseAlarms { get { return NumDosAlarms_; } }
    public static int NumWeightings { get { return NumWeightings_; } }
    public static int NumDetectors { get { return NumDetectors_; } }
    public static int NumLn { get { return NumLn_; } }
    public static float OverallUpdateTime { get { return OverallUpdateTime_; } }
    public static int OverallUpdatesPerSec { get { return OverallUpdatesPerSec_; } }
    public static int NumExcd { get { return NumExcd_; } }
    /// <summary>
    /// NumOba and ObaBands both return NumObaBands_ (9). They are two names for one value.
    /// </summary>
    public static int NumOba { get { return NumObaBands_; } }
    public static int Num821OctaveBins { get { return Num821OctaveBins_; } }
    public static int Num821ThirdBins { get { return Num821ThirdBins_; } }
    /// <summary>
    /// Returns the 48-band count, which is different from the nine octave bands that NumOba
    /// returns.
    /// </summary>
    public static int NumObaAllBins { get { return NumOba48Bands_; } }
    public static int NumOptionsBanks { get { return NumOptionsBanks_; } }

    public static int ProfileGraphPoints { get { return ProfileGraphPoints_; } }
    public static int RangeDataSize { get { return RangeDataSize_; } }

    public static int SpreadsheetDefaultLastColumn { get { return _spreadsheetDefaultLastColumn; } }
    public static float OshaHcCriterionLevel { get { return OshaHcCriterionLevel_; } }

    public static string M730ISImprovedBatteryVersion { get { return _m730ISImprovedBatteryVersion; } }
    public static string X21MeasHistLnAvailableVersion { get { return _x21measHistLnAvailableVersion; } }
    public static string X21MeasHistObaAvailableVersion { get { return _x21measHistObaAvailableVersion; } }
    public static string LAIeqAvailableVersion { get { return _laieqAvailableVersion; } }
    public static string RoomsNrAvailableVersion { get { return _roomsNrAvailableVersion; } }
    public static string HttpUpdateUploadAvailableVersion { get { return _httpUpdateUploadAvailableVersion; } }
    public static string ManifestString { get { return _manifestString; } }
    public static int ManifestVersion { get { return _manifestVersion; } }
    public static int OverallFileVersion { get { return _overallFileVersion; } }
    /// <summary>
    /// OverallFileVersion returns the same value, 8, but from its own field.
    /// </summary>
    public static int Mx21OverallFileVersion { get { return _mx21overallFileVersion; } }
    public static int M730OverallFileVersion { get { return _m730overallFileVersion; } }
    /// <summary>
    /// Same value as NumOba and as the internal ObaBands_ constant.
    /// </summary>
    public static int ObaBands { get { return NumObaBands_; } }
    public static int DeviceInfoVersion { get { return _deviceInfoVersion; } }
    public static int DeviceInfoVersion1 { get { return _deviceInfoVersion1; } }
    public static int SystemSettingsVersion2 { get { return _systemSettingsVersion2; } }
    public static int SystemSettingsVersion3 { get { return _systemSettingsVersion3; } }
    /// <summary>
    /// The unsuffixed property returns the newest version (4). The numbered ones return older
    /// versions.
    /// </summary>
    public static int SystemSettingsVersion { get { return _systemSettingsVersion4; } }
    public static int MeasSettingsVersion1 { get { return _measSettingsVersion1; } }
    public static int MeasSettingsVersion2 { get { return _measSettingsVersion2; } }
    public static int MeasSettingsVersion3 { get { return _measSettingsVersion3; } }
    /// <summary>
    /// The unsuffixed name returns the newest measurement settings version (4), as
    /// SystemSettingsVersion does for system settings.
    /// </summary>
    public static int MeasSettingsVersion { get { return _measSettingsVersion4; } }
    public static int CustomReportSettingsVersion { get { return _customReportSettingsVersion; } }
    public static int OverallDataVersionV1 { get { return _overallDataVersionV1; } }
    public static int OverallDataVersion { get { return _overallDataVersion; } }
    public static int ObaDataVersion1 { get { return _obaDataVersion1; } }
    public static int ObaDataVersion { get { return _obaDataVersion; } }
    public static int ExcdDataVersion { get { return _excdDataVersion; } }
    public static int LnConfigVersion { get { return _lnConfigVersion; } }
    public static int LnDataVersion { get { return _lnDataVersion; } }
    public static int DailyDataVersion { get { return _dailyDataVersion; } }
    public static int PrePostCalVersion { get { return _prePostCalVersion; } }
    public static int ProfileDataVersion { get { return _profileDataVersion; } }
    public static int RangeDataVersion { get { return _rangeDataVersion; } }
    public static int DeviceDescVersion { get { return _deviceDescVersion; } }
    public static int CalCheckHistoryBlockVersion { get { return _calCheckHistoryBlockVersion; } }
    /// <summary>
    /// Value 10, which is also the Ln bins-per-dB value that LnBinsPerdB returns.
    /// </summary>
    public static int CalCheckHistorySnapshotCount { get { return CalCheckHistorySnapshotCount_; } }
    public static int MaxBumpSideSamples { get { return _maxBumpSideSamples; } }
    public static int AgencyApprovalParserVersion { get { return _agencyApprovalParserVersion; } }
    public static int SLogVersion { get { return _slogVersion; } }
    public static int THVersion { get { return _thVersion; } }
    public static int Mx21THVersion { get { return _mx21thVersion; } }
    public static int NotesVersion { get { return _notesVersion; } }
    public static int SaxThreshold { get { return SaxThreshold_; } }
    public static int BumpCheckRowsToAverage { get { return _bumpCheckRowsToAverage; } }
    public static int BumpCheckMinDelta { get { return _bumpCheckMinDelta; } }
    public static int MeasHistVersionV2 { get { return _measHistVersion2; } }
    public static int MeasHistAnyDataVersion { get { return _measHistAnyDataVersion; } }
    /// <summary>
    /// Returns 3, computed as MeasHistAnyDataVersion (2) plus LnDataVersion (1).
    /// </summary>
    public static int MeasHistVersion { get { return _measHistVersion; } }
    /// <summary>
    /// First versions of the measurement-history sub-blocks and the sound-recording block
    /// (SpartanFileBlockVersion.SRec1), and the pre/post-cal block version 2 (_prePostCalVersion).
    /// </summary>
    public const int MeasHistAnyVersion1 = 1;
    public const int MeasHistLnVersion1 = 1;
    public const int MeasHistObaVersion1 = 1;
    /// <summary>
    /// A const can take an enum member cast to int because the enum value is itself a compile-time
    /// constant.
    /// </summary>
    public const int SoundRecordingVersionV1 = (int)SpartanFileBlockVersion.SRec1;
    public const int PrePostCalVersion2 = 2;
    /// <summary>
    /// Returned as uint, the same type as the backing field.
    /// </summary>
    public static uint FirstMetricColumnOffset { get { return _firstMetricColumnOffset; } }

    /// <summary>
    /// The Ln properties below return derived values: 10 bins per dB, 0.1 dB resolution, a 20 to
    /// 140 dB range, a 120 dB span, 1200 in-range bins, 1202 bins in total, and under and over
    /// indices 0 and 1201.
    /// </summary>
    public static int LnBinsPerdB { get { return _lnBinsPerdB; } }
    public static float LnBinResolutiondB { get { return _lnBinResolutiondB; } }
    public static float LnLowerdB { get { return _lnLowerdB; } }
    public static float LnUpperdB { get { return _lnUpperdB; } }
    public static float LnSpandB { get { return _lnSpandB; } }
    public static int NumStatBins { get { return _numStatBins; } }
    public static int NumLnStatBins { get { return _numLnStatBins; } }
    public static int LnUnderBin { get { return _lnUnderBin; } }
    public static int LnOverBin { get { return _lnOverBin; } }
    public static float LnMinPercent { get { return _lnMinPercent; } }
    public static float LnMaxPercent { get { return _lnMaxPercent; } }

    /// <summary>
    /// A public const is compiled into the caller. Reading it, like reading the command strings
    /// above, does not run the static constructor.
    /// </summary>
    public const int CustomConfigValue = 5;

    /// <summary>
    /// Each table is filled only by the static constructor and exposed as a read-only view. Callers
    /// cannot add entries, but the view shows the live dictionary.
    /// </summary>
    private static readonly Dictionary<string, string> _JavascriptFromMeterTags = new Dictionary<string, string>();
    /// <summary>
    /// The default string comparer is ordinal and case-sensitive, so "Time" and "time" are
    /// different keys. The read-only indexer throws KeyNotFoundException for an unknown key, while
    /// TryGetValue returns false.
    /// </summary>
    public static IReadOnlyDictionary<string, string> JavascriptFromMeterTags => _JavascriptFromMeterTags;

    private static readonly Dictionary<string, string> _MeterCommandFromJavascriptTags= new Dictionary<string, string>();
    /// <summary>
    /// Keys are tag strings taken from the values of JavascriptFromMeterTags. A tag without an
    /// entry here has no command.
    /// </summary>
    public static IReadOnlyDictionary<string, string> MeterCommandFromJavascriptTags => _MeterCommandFromJavascriptTags;

    private static readonly Dictionary<string, string> _translatedStringsFromMeterTags = new Dictionary<string, string>();
    /// <summary>
    /// Keyed by tag, like the command table. The label text does not have to match any meter name.
    /// </summary>
    public static IReadOnlyDictionary<string, string> TranslatedStringsFromMeterTags => _translatedStringsFromMeterTags;

    private static readonly Dictionary<string, int> s_propertyToId = new Dictionary<string, int>();
    /// <summary>
    /// An unknown name throws from the indexer and returns false from TryGetValue. Because several
    /// names share one id, the reverse lookup from id to name is not unique.
    /// </summary>
    public static IReadOnlyDictionary<string, int> PropertyToId => s_propertyToId;

    /// <summary>
    /// Fills every lookup table once, when the type is first used. Dictionary.Add throws on a
    /// repeated key, so any duplicate key added here makes the type initializer fail and every
    /// member of SpartanConstants unusable. Check a new key is not already present before adding
    /// it.
    /// </summary>
    static SpartanConstants()
    {
      // Section names map to the script object that owns them. Several sections map to the same
      // object, which is allowed because only keys must be unique, not values.
      _JavascriptFromMeterTags.Add("system", "SysProperties");
      // These six section keys share the dictionary with the setting names below. A setting whose
      // name equals one of them could not be added without throwing.
      _JavascriptFromMeterTags.Add("calibration", "SysProperties");
      _JavascriptFromMeterTags.Add("meas", "MeasProperties");
      _JavascriptFromMeterTags.Add("rpt", "RptProps");
      // Many of these properties were originally part of the DeviceSetting.js but since
      // none of the new JSON from the 821 depict wich JavaScript object they correspond to
      // i gave them all the SysProperties, I think it is possible that the other objects
      // could account for them, but until lack of optimum functioning is observed...
      // SRPC-317, SRPC-319, SRPC-324
      _JavascriptFromMeterTags.Add("device", "SysProperties");
      _JavascriptFromMeterTags.Add("UI", "SysProperties");

      // Keys are the setting names as the meter spells them, compared case-sensitively by the
      // default comparer. Spelling variants of one setting therefore each need their own entry
      // pointing to the same tag.
      _JavascriptFromMeterTags.Add("Auto Store Enable", "TAG_AUTO_STORE_ENABLE");
      // Worked chain: "Device Name" maps to TAG_DEVICE_NAME, which maps to "S1" in the command
      // table and to the GIDS_DeviceName label in the label table.
      _JavascriptFromMeterTags.Add("Device Name", "TAG_DEVICE_NAME");
      _JavascriptFromMeterTags.Add("Date Format", "TAG_DATE_FORMAT");
      _JavascriptFromMeterTags.Add("Noise Level", "TAG_NOISE_LEVEL");
      _JavascriptFromMeterTags.Add("dB Reference", "TAG_DB_REF");
      _JavascriptFromMeterTags.Add("Language", "TAG_LANGUAGE");
      _JavascriptFromMeterTags.Add("Decimal Separator", "TAG_DECIMAL_SEPARATOR");
      _JavascriptFromMeterTags.Add("Auto Off Time", "TAG_AUTO_OFF_TIME");
      _JavascriptFromMeterTags.Add("BLE Auth Key", "TAG_BLE_AUTH_KEY");
      // Time and Date map to S9 and S10, separate from Epoch Time, which maps to S13.
      _JavascriptFromMeterTags.Add("Time", "TAG_TIME");
      _JavascriptFromMeterTags.Add("Date", "TAG_DATE");
      _JavascriptFromMeterTags.Add("Calibration Level", "TAG_CAL_LEVEL");
      _JavascriptFromMeterTags.Add("Sensitivity", "TAG_SENSITIVITY");
      _JavascriptFromMeterTags.Add("Cert Sensitivity dB", "TAG_CERT_SENSITIVITY_DB");
      _JavascriptFromMeterTags.Add("Cert Sensitivity mV", "TAG_CERT_SENSITIVITY_MV");
      // Its command, S13, is the same number that SetEpochTime writes with "S13=".
      _JavascriptFromMeterTags.Add("Epoch Time", "TAG_EPOCH_TIME");
      _JavascriptFromMeterTags.Add("AdminPass", "TAG_ADMIN_PASS");
      _JavascriptFromMeterTags.Add("AdminFlags", "TAG_ADMIN_FLAGS");
      _JavascriptFromMeterTags.Add("Device Description", "TAG_DEVICE_DESCRIPTION");
      _JavascriptFromMeterTags.Add("Backlight", "TAG_BACKLIGHT");
      // This addresses the bizarre non-symetric JSON returned from PST SRPC-324, 801: S170... SRPC-317, SRPC-325
      _JavascriptFromMeterTags.Add("LED Status Light Enable", "TAG_LED_LIGHT_ENABLE");   // STB-234
      _JavascriptFromMeterTags.Add("Auto-Sleep Time", "TAG_AUTO_SLEEP_TIME");            // STB-234

      _JavascriptFromMeterTags.Add("Model Index", "TAG_MODEL_INDEX");
      // The key "Correction" maps to a *_SELECT tag (S193). Its label is the literal "Correction",
      // not a resource.
      _JavascriptFromMeterTags.Add("Correction", "TAG_CORRECTION_SELECT");
      _JavascriptFromMeterTags.Add("Preamp Serial Number", "TAG_PREAMP_SERIAL");
      _JavascriptFromMeterTags.Add("Microphone", "TAG_MIC_SELECT");
      _JavascriptFromMeterTags.Add("Microphone Serial Number", "TAG_MIC_SERIAL");
      _JavascriptFromMeterTags.Add("Microphone Model Name", "TAG_MIC_MODEL");
      _JavascriptFromMeterTags.Add("Microphone Sensitivity dB", "TAG_MIC_SENSITIVITY_DB");
      // The name without a unit maps to the mV tag, not to the dB tag on the previous line.
      _JavascriptFromMeterTags.Add("Microphone Sensitivity", "TAG_MIC_SENSITIVITY_MV");
      _JavascriptFromMeterTags.Add("Time Hist Graph Metric 1", "TAG_TH_METRIC_1");
      _JavascriptFromMeterTags.Add("Time Hist Graph Metric 2", "TAG_TH_METRIC_2");
      _JavascriptFromMeterTags.Add("Time Hist Graph Upper Bound", "TAG_TH_GRAPH_UP_BOUND");
      _JavascriptFromMeterTags.Add("Time Hist Graph Lower Bound", "TAG_TH_GRAPH_LOW_BOUND");
      _JavascriptFromMeterTags.Add("DC Output Enable", "TAG_DC_OUT_ENABLE");
      _JavascriptFromMeterTags.Add("DAC Output Adjust", "TAG_DAC_OUT_ADJUST");
      _JavascriptFromMeterTags.Add("Ext Shutoff Volt", "TAG_EXT_SHUTOFF_VOLT");
      _JavascriptFromMeterTags.Add("Custom Mic Model Name", "TAG_CUSTOM_MIC_NAME");
      // Second spelling for the same tag as "Custom Mic Model Name". Both keys must stay, because
      // a lookup by the other spelling would miss.
      _JavascriptFromMeterTags.Add("Custom Mic Name", "TAG_CUSTOM_MIC_NAME");
      _JavascriptFromMeterTags.Add("Custom Mic Sensitivity dB", "TAG_CUSTOM_MIC_SENS_DB");
      _JavascriptFromMeterTags.Add("Custom Mic Sensitivity mV", "TAG_CUSTOM_MIC_SENS_MV");
      // Same tag as "Custom Mic Sensitivity mV"; the unit-less name is accepted as an alias.
      _JavascriptFromMeterTags.Add("Custom Mic Sensitivity", "TAG_CUSTOM_MIC_SENS_MV");
      _JavascriptFromMeterTags.Add("Custom Mic Self Noise", "TAG_CUSTOM_MIC_NOISE");
      // Same tag as "Custom Mic Self Noise".
      _JavascriptFromMeterTags.Add("Custom Mic Noise Level", "TAG_CUSTOM_MIC_NOISE");
      _JavascriptFromMeterTags.Add("Preamp Heater", "TAG_PREAMP_HEATER_CONTROL");
      // The eight report flag tags map to S228 through S235 in order. Each has a second meter
      // spelling under "Custom Report Options" below.
      _JavascriptFromMeterTags.Add("Customized Reports 0", "TAG_REPORT_FLAGS0");
      _JavascriptFromMeterTags.Add("Customized Reports 1", "TAG_REPORT_FLAGS1");
      _JavascriptFromMeterTags.Add("Customized Reports 2", "TAG_REPORT_FLAGS2");
      _JavascriptFromMeterTags.Add("Customized Reports 3", "TAG_REPORT_FLAGS3");
      _JavascriptFromMeterTags.Add("Customized Reports 4", "TAG_REPORT_FLAGS4");
      _JavascriptFromMeterTags.Add("Customized Reports 5", "TAG_REPORT_FLAGS5");
      _JavascriptFromMeterTags.Add("Customized Reports 6", "TAG_REPORT_FLAGS6");
      _JavascriptFromMeterTags.Add("Customized Reports 7", "TAG_REPORT_FLAGS7");

      // bare topped versions of the above
      _JavascriptFromMeterTags.Add("Custom Report Options 0", "TAG_REPORT_FLAGS0");
      _JavascriptFromMeterTags.Add("Custom Report Options 1", "TAG_REPORT_FLAGS1");
      _JavascriptFromMeterTags.Add("Custom Report Options 2", "TAG_REPORT_FLAGS2");
      _JavascriptFromMeterTags.Add("Custom Report Options 3", "TAG_REPORT_FLAGS3");
      _JavascriptFromMeterTags.Add("Custom Report Options 4", "TAG_REPORT_FLAGS4");
      _JavascriptFromMeterTags.Add("Custom Report Options 5", "TAG_REPORT_FLAGS5");
      _JavascriptFromMeterTags.Add("Custom Report Options 6", "TAG_REPORT_FLAGS6");
      _JavascriptFromMeterTags.Add("Custom Report Options 7", "TAG_REPORT_FLAGS7");

      // Four time history flag words, mapped to S212 through S215.
      _JavascriptFromMeterTags.Add("TH Flags 0", "TAG_TIME_HIST_FLAGS_0");
      _JavascriptFromMeterTags.Add("TH Flags 1", "TAG_TIME_HIST_FLAGS_1");
      _JavascriptFromMeterTags.Add("TH Flags 2", "TAG_TIME_HIST_FLAGS_2");
      _JavascriptFromMeterTags.Add("TH Flags 3", "TAG_TIME_HIST_FLAGS_3");
      _JavascriptFromMeterTags.Add("Color Scheme", "TAG_COLOR_SCHEME");
      _JavascriptFromMeterTags.Add("BLE Control", "TAG_BLE_CONTROL");
      _JavascriptFromMeterTags.Add("Airplane Mode", "TAG_AIRPLANE_MODE");
      // These are capitalized differently
      _JavascriptFromMeterTags.Add("SR Sample Rate", "TAG_SOUND_RECORDER_SAMPLE_RATE");
      // The "Compression" setting maps to a tag named FORMAT (S224). Its display label is "Audio
      // Compression".
      _JavascriptFromMeterTags.Add("SR Compression", "TAG_SOUND_RECORDER_FORMAT");
      // Maps to S241, outside the S221 to S227 run used by the other sound recorder and radio
      // settings.
      _JavascriptFromMeterTags.Add("SR Gain", "TAG_SR_GAIN");
      _JavascriptFromMeterTags.Add("Interval Time Sync", "TAG_INTERVAL_TIME_SYNC");
      // The meter names use a hyphen ("Cal-Check"), while the labels later read "Cal Check"
      // without one. Lookups by meter name need the hyphen.
      _JavascriptFromMeterTags.Add("Cal-Check Enable", "TAG_CAL_CHECK_ENABLE");
      _JavascriptFromMeterTags.Add("Cal-Check Time", "TAG_CAL_CHECK_TIME");
      _JavascriptFromMeterTags.Add("SPL Freq Wt", "TAG_SPL_FREQ_WEIGHT");
      // Variant without the space. It maps to the same tag as "SPL Freq Wt".
      _JavascriptFromMeterTags.Add("SPL FreqWt", "TAG_SPL_FREQ_WEIGHT");
      // The detector setting maps to the time weighting tag, not a detector tag.
      _JavascriptFromMeterTags.Add("SPL Detector", "TAG_SPL_TIME_WEIGHT");
      _JavascriptFromMeterTags.Add("Pk Freq Wt", "TAG_PEAK_FREQ_WEIGHT");
      // Meter names spell "Dose1" while tags spell "DOS1". Each channel has thirteen settings in
      // the same order, which the command table maps to consecutive numbers.
      _JavascriptFromMeterTags.Add("Dose1 Enable", "TAG_DOS1_ENABLED");
      _JavascriptFromMeterTags.Add("Dose1 Config Select", "TAG_DOS1_CONFIG_SELECT");
      _JavascriptFromMeterTags.Add("Dose1 Mode", "TAG_DOS1_MODE");
      _JavascriptFromMeterTags.Add("Dose1 Title", "TAG_DOS1_TITLE");
      _JavascriptFromMeterTags.Add("Dose1 Freq Weight", "TAG_DOS1_FREQ_WEIGHT");
      _JavascriptFromMeterTags.Add("Dose1 Time Weight", "TAG_DOS1_TIME_WEIGHT");
      _JavascriptFromMeterTags.Add("Dose1 Peak Weight", "TAG_DOS1_PEAK_WEIGHT");
      _JavascriptFromMeterTags.Add("Dose1 Exch Rate", "TAG_DOS1_EXCH_RATE");
      _JavascriptFromMeterTags.Add("Dose1 Thresh Enable", "TAG_DOS1_THRES_ENABLE");
      _JavascriptFromMeterTags.Add("Dose1 Thresh Level", "TAG_DOS1_THRES_LEVEL");
      _JavascriptFromMeterTags.Add("Dose1 Crit Level", "TAG_DOS1_CRIT_LEVEL");
      _JavascriptFromMeterTags.Add("Dose1 Crit Time", "TAG_DOS1_CRIT_TIME");
      _JavascriptFromMeterTags.Add("Dose1 Shift Time", "TAG_DOS1_SHIFT_TIME");
      _JavascriptFromMeterTags.Add("Dose2 Enable", "TAG_DOS2_ENABLED");
      _JavascriptFromMeterTags.Add("Dose2 Config Select", "TAG_DOS2_CONFIG_SELECT");
      _JavascriptFromMeterTags.Add("Dose2 Mode", "TAG_DOS2_MODE");
      _JavascriptFromMeterTags.Add("Dose2 Title", "TAG_DOS2_TITLE");
      _JavascriptFromMeterTags.Add("Dose2 Freq Weight", "TAG_DOS2_FREQ_WEIGHT");
      _JavascriptFromMeterTags.Add("Dose2 Time Weight", "TAG_DOS2_TIME_WEIGHT");
      _JavascriptFromMeterTags.Add("Dose2 Peak Weight", "TAG_DOS2_PEAK_WEIGHT");
      _JavascriptFromMeterTags.Add("Dose2 Exch Rate", "TAG_DOS2_EXCH_RATE");
      _JavascriptFromMeterTags.Add("Dose2 Thresh Enable", "TAG_DOS2_THRES_ENABLE");
      _JavascriptFromMeterTags.Add("Dose2 Thresh Level", "TAG_DOS2_THRES_LEVEL");
      _JavascriptFromMeterTags.Add("Dose2 Crit Level", "TAG_DOS2_CRIT_LEVEL");
      _JavascriptFromMeterTags.Add("Dose2 Crit Time", "TAG_DOS2_CRIT_TIME");
      _JavascriptFromMeterTags.Add("Dose2 Shift Time", "TAG_DOS2_SHIFT_TIME");
      _JavascriptFromMeterTags.Add("Dose3 Enable", "TAG_DOS3_ENABLED");
      _JavascriptFromMeterTags.Add("Dose3 Config Select", "TAG_DOS3_CONFIG_SELECT");
      _JavascriptFromMeterTags.Add("Dose3 Mode", "TAG_DOS3_MODE");
      _JavascriptFromMeterTags.Add("Dose3 Title", "TAG_DOS3_TITLE");
      _JavascriptFromMeterTags.Add("Dose3 Freq Weight", "TAG_DOS3_FREQ_WEIGHT");
      _JavascriptFromMeterTags.Add("Dose3 Time Weight", "TAG_DOS3_TIME_WEIGHT");
      _JavascriptFromMeterTags.Add("Dose3 Peak Weight", "TAG_DOS3_PEAK_WEIGHT");
      _JavascriptFromMeterTags.Add("Dose3 Exch Rate", "TAG_DOS3_EXCH_RATE");
      _JavascriptFromMeterTags.Add("Dose3 Thresh Enable", "TAG_DOS3_THRES_ENABLE");
      _JavascriptFromMeterTags.Add("Dose3 Thresh Level", "TAG_DOS3_THRES_LEVEL");
      _JavascriptFromMeterTags.Add("Dose3 Crit Level", "TAG_DOS3_CRIT_LEVEL");
      _JavascriptFromMeterTags.Add("Dose3 Crit Time", "TAG_DOS3_CRIT_TIME");
      _JavascriptFromMeterTags.Add("Dose3 Shift Time", "TAG_DOS3_SHIFT_TIME");
      _JavascriptFromMeterTags.Add("Dose4 Enable", "TAG_DOS4_ENABLED");
      _JavascriptFromMeterTags.Add("Dose4 Config Select", "TAG_DOS4_CONFIG_SELECT");
      _JavascriptFromMeterTags.Add("Dose4 Mode", "TAG_DOS4_MODE");
      _JavascriptFromMeterTags.Add("Dose4 Title", "TAG_DOS4_TITLE");
      _JavascriptFromMeterTags.Add("Dose4 Freq Weight", "TAG_DOS4_FREQ_WEIGHT");
      _JavascriptFromMeterTags.Add("Dose4 Time Weight", "TAG_DOS4_TIME_WEIGHT");
      _JavascriptFromMeterTags.Add("Dose4 Peak Weight", "TAG_DOS4_PEAK_WEIGHT");
      _JavascriptFromMeterTags.Add("Dose4 Exch Rate", "TAG_DOS4_EXCH_RATE");
      _JavascriptFromMeterTags.Add("Dose4 Thresh Enable", "TAG_DOS4_THRES_ENABLE");
      _JavascriptFromMeterTags.Add("Dose4 Thresh Level", "TAG_DOS4_THRES_LEVEL");
      _JavascriptFromMeterTags.Add("Dose4 Crit Level", "TAG_DOS4_CRIT_LEVEL");
      _JavascriptFromMeterTags.Add("Dose4 Crit Time", "TAG_DOS4_CRIT_TIME");
      _JavascriptFromMeterTags.Add("Dose4 Shift Time", "TAG_DOS4_SHIFT_TIME");
      // Two alarms with five settings each. They map to S72 to S76 and S77 to S81.
      _JavascriptFromMeterTags.Add("Alarm1 Enable", "TAG_ALARM1_ENABLE");
      _JavascriptFromMeterTags.Add("Alarm1 LED Indicator", "TAG_ALARM1_LED_INDICATOR");
      _JavascriptFromMeterTags.Add("Alarm1 Source", "TAG_ALARM1_SOURCE");
      _JavascriptFromMeterTags.Add("Alarm1 Action Level", "TAG_ALARM1_ACTION_LEVEL");
      _JavascriptFromMeterTags.Add("Alarm1 Limit Level", "TAG_ALARM1_LIMIT_LEVEL");
      _JavascriptFromMeterTags.Add("Alarm2 Enable", "TAG_ALARM2_ENABLE");
      _JavascriptFromMeterTags.Add("Alarm2 LED Indicator", "TAG_ALARM2_LED_INDICATOR");
      _JavascriptFromMeterTags.Add("Alarm2 Source", "TAG_ALARM2_SOURCE");
      _JavascriptFromMeterTags.Add("Alarm2 Action Level", "TAG_ALARM2_ACTION_LEVEL");
      _JavascriptFromMeterTags.Add("Alarm2 Limit Level", "TAG_ALARM2_LIMIT_LEVEL");

      // The abbreviated "En" form is the only meter spelling listed for this tag.
      _JavascriptFromMeterTags.Add("Time Hist En", "TAG_TIME_HIST_ENABLE");
      _JavascriptFromMeterTags.Add("Time Hist Period", "TAG_TIME_HIST_PERIOD");
      _JavascriptFromMeterTags.Add("Time Hist Metric", "TAG_TIME_HIST_METRIC");
      // OBA enable and frequency weight map to S85 and S86, next to the time history commands S82
      // to S84.
      _JavascriptFromMeterTags.Add("OBA Enable", "TAG_OBA_ENABLE");
      _JavascriptFromMeterTags.Add("OBA Freq Weight", "TAG_OBA_FREQ_WEIGHT");

      // The event recorder settings appear under several capitalizations and abbreviations ("SR",
      // "Sr", "Src"). Every pair points at one tag, and because keys are case-sensitive, each
      // spelling needs its own entry.
      _JavascriptFromMeterTags.Add("Event SR Enable", "TAG_EVENT_SR_ENABLE");
      _JavascriptFromMeterTags.Add("Event Sr Enable", "TAG_EVENT_SR_ENABLE");
      _JavascriptFromMeterTags.Add("Event Src Trig Src", "TAG_EVENT_SR_TRIG_SRC");
      _JavascriptFromMeterTags.Add("Event SR Trig Src", "TAG_EVENT_SR_TRIG_SRC");
      _JavascriptFromMeterTags.Add("Event Src Trig Lvl", "TAG_EVENT_SR_TRIG_LVL");
      _JavascriptFromMeterTags.Add("Event SR Trig Lvl", "TAG_EVENT_SR_TRIG_LVL");
      _JavascriptFromMeterTags.Add("Event SR Min Interval", "TAG_EVENT_SR_MIN_INTERVAL");
      _JavascriptFromMeterTags.Add("Event Src Min Interval", "TAG_EVENT_SR_MIN_INTERVAL");
      _JavascriptFromMeterTags.Add("Event Sr Period", "TAG_EVENT_SR_PERIOD");
      _JavascriptFromMeterTags.Add("Event SR Period", "TAG_EVENT_SR_PERIOD");
      _JavascriptFromMeterTags.Add("Event Sr Pre Period", "TAG_EVENT_SR_PRE_PERIOD");
      _JavascriptFromMeterTags.Add("Event SR Pre Period", "TAG_EVENT_SR_PRE_PERIOD");
      // Spaced and unspaced forms ("SPL 1" and "SPL1") both resolve to the same level tag.
      _JavascriptFromMeterTags.Add("SPL 1", "TAG_SPL1_LVL");
      _JavascriptFromMeterTags.Add("SPL 2", "TAG_SPL2_LVL");
      _JavascriptFromMeterTags.Add("Peak 1", "TAG_PEAK1_LVL");
      _JavascriptFromMeterTags.Add("Peak 2", "TAG_PEAK2_LVL");
      _JavascriptFromMeterTags.Add("Peak 3", "TAG_PEAK3_LVL");
      _JavascriptFromMeterTags.Add("SPL1", "TAG_SPL1_LVL");
      _JavascriptFromMeterTags.Add("SPL2", "TAG_SPL2_LVL");
      _JavascriptFromMeterTags.Add("Peak1", "TAG_PEAK1_LVL");
      _JavascriptFromMeterTags.Add("Peak2", "TAG_PEAK2_LVL");
      _JavascriptFromMeterTags.Add("Peak3", "TAG_PEAK3_LVL");
      // Maps to TAG_AUTO_CAL_ENABLE even though the name carries no calibration word.
      _JavascriptFromMeterTags.Add("Auto Enable", "TAG_AUTO_CAL_ENABLE");
      // Timer settings map to the consecutive run S99 through S112 in the command table.
      _JavascriptFromMeterTags.Add("Timer Mode", "TAG_TIMER_MODE");
      _JavascriptFromMeterTags.Add("Start Date", "TAG_TIMER_START_DATE");
      _JavascriptFromMeterTags.Add("Stop Date", "TAG_TIMER_STOP_DATE");
      _JavascriptFromMeterTags.Add("Timer 1 Start", "TAG_TIMER1_START");
      _JavascriptFromMeterTags.Add("Timer 1 Stop", "TAG_TIMER1_STOP");
      _JavascriptFromMeterTags.Add("Timer 2 Enable", "TAG_TIMER2_ENABLE");
      _JavascriptFromMeterTags.Add("Timer 2 Start", "TAG_TIMER2_START");
      _JavascriptFromMeterTags.Add("Timer 2 Stop", "TAG_TIMER2_STOP");
      _JavascriptFromMeterTags.Add("Timer 3 Enable", "TAG_TIMER3_ENABLE");
      _JavascriptFromMeterTags.Add("Timer 3 Start", "TAG_TIMER3_START");
      _JavascriptFromMeterTags.Add("Timer 3 Stop", "TAG_TIMER3_STOP");
      _JavascriptFromMeterTags.Add("Timed Stop Duration", "TAG_TIMED_STOP_DURATION");
      // The meter calls this "Merge Files", but the tag is TAG_DAILY_TIMER_MERGE (S111).
      _JavascriptFromMeterTags.Add("Merge Files", "TAG_DAILY_TIMER_MERGE");
      _JavascriptFromMeterTags.Add("Continuous Run Mode Interval", "TAG_CONT_MODE_INTERVAL");
      // Modem enable, period, host and port are S141 to S144. The APN is mapped far from them, to
      // S187.
      _JavascriptFromMeterTags.Add("Modem Enable", "TAG_MODEM_ENABLE");
      _JavascriptFromMeterTags.Add("Modem Period", "TAG_MODEM_PERIOD");
      _JavascriptFromMeterTags.Add("Modem Host", "TAG_MODEM_HOST");
      _JavascriptFromMeterTags.Add("Modem Port", "TAG_MODEM_PORT");
      _JavascriptFromMeterTags.Add("Modem APN", "TAG_MODEM_APN");
      // Day, evening and night settings map to S145 through S149.
      _JavascriptFromMeterTags.Add("Day Time", "TAG_DAY_TIME");
      _JavascriptFromMeterTags.Add("Evening Time", "TAG_EVENING_TIME");
      _JavascriptFromMeterTags.Add("Night Time", "TAG_NIGHT_TIME");
      _JavascriptFromMeterTags.Add("Evening Penalty", "TAG_EVENING_PENALTY");
      _JavascriptFromMeterTags.Add("Night Penalty", "TAG_NIGHT_PENALTY");
      // Ln enable, six percentiles and the two weightings map to S150 through S158.
      _JavascriptFromMeterTags.Add("Ln Enable", "TAG_LN_ENABLE");
      _JavascriptFromMeterTags.Add("Ln Perc 1", "TAG_LN_PERC_1");
      _JavascriptFromMeterTags.Add("Ln Perc 2", "TAG_LN_PERC_2");
      _JavascriptFromMeterTags.Add("Ln Perc 3", "TAG_LN_PERC_3");
      _JavascriptFromMeterTags.Add("Ln Perc 4", "TAG_LN_PERC_4");
      _JavascriptFromMeterTags.Add("Ln Perc 5", "TAG_LN_PERC_5");
      _JavascriptFromMeterTags.Add("Ln Perc 6", "TAG_LN_PERC_6");
      _JavascriptFromMeterTags.Add("Ln Freq Weight", "TAG_LN_FREQ_WT");
      _JavascriptFromMeterTags.Add("Ln Time Weight", "TAG_LN_TIME_WT");
      // Measurement history enable and interval map to S159 and S160.
      _JavascriptFromMeterTags.Add("Meas Hist Enable", "TAG_MEAS_HIST_ENABLE");
      _JavascriptFromMeterTags.Add("Meas Hist Interval", "TAG_MEAS_HIST_INTERVAL");
      // The key "Gain Enable" reaches a tag whose name carries "20DB" (S161).
      _JavascriptFromMeterTags.Add("Gain Enable", "TAG_20DB_GAIN_ENABLE");
      // This key has no spaces, unlike most names here. The lookup must use it exactly as written.
      _JavascriptFromMeterTags.Add("TimeHistOBAEnable", "TAG_TIME_HIST_OBA_ENABLE");

      // Room Acoustics
      _JavascriptFromMeterTags.Add("Room Acoustics Enable", "TAG_ROOMS_ENABLE");
      _JavascriptFromMeterTags.Add("RA NC Enable", "TAG_ROOMS_NC_ENABLE");
      _JavascriptFromMeterTags.Add("RA RC Enable", "TAG_ROOMS_RC_ENABLE");
      _JavascriptFromMeterTags.Add("RA NR Enable", "TAG_ROOMS_NR_ENABLE");

      // Markers
      _JavascriptFromMeterTags.Add("Marker1", "TAG_MARKER_1_NAME");
      _JavascriptFromMeterTags.Add("Marker2", "TAG_MARKER_2_NAME");
      _JavascriptFromMeterTags.Add("Marker3", "TAG_MARKER_3_NAME");
      _JavascriptFromMeterTags.Add("Marker4", "TAG_MARKER_4_NAME");
      _JavascriptFromMeterTags.Add("Marker5", "TAG_MARKER_5_NAME");
      _JavascriptFromMeterTags.Add("Marker6", "TAG_MARKER_6_NAME");
      _JavascriptFromMeterTags.Add("Marker7", "TAG_MARKER_7_NAME");
      _JavascriptFromMeterTags.Add("Marker8", "TAG_MARKER_8_NAME");
      _JavascriptFromMeterTags.Add("Marker9", "TAG_MARKER_9_NAME");
      _JavascriptFromMeterTags.Add("Marker10", "TAG_MARKER_10_NAME");
      // Written without spaces, like TimeHistOBAEnable. It maps to S200.
      _JavascriptFromMeterTags.Add("TimeHistPwrEnable", "TAG_TIME_HIST_PWR_ENABLE");
      _JavascriptFromMeterTags.Add("OBA Time wt", "TAG_OBA_TIME_WT");
      _JavascriptFromMeterTags.Add("Time Hist Min Max Enable", "TAG_TIME_HIST_MIN_MAX");
      // Its command, S242, equals MaxSettingsCmd, the upper bound spliced into
      // AllX21SettingsCommand.
      _JavascriptFromMeterTags.Add("BE Enable", "TAG_BACK_ERASE_ENABLE");

      // None of these seven tags has a command entry. Of them, only TAG_MODEL has a label, so the
      // others resolve to a tag and stop there.
      _JavascriptFromMeterTags.Add("Options", "TAG_OPTIONS");
      _JavascriptFromMeterTags.Add("Cert Date", "TAG_CERT_DATE");
      _JavascriptFromMeterTags.Add("MFG Date", "TAG_MFG_DATE");
      _JavascriptFromMeterTags.Add("Serial", "TAG_SERIAL");
      _JavascriptFromMeterTags.Add("Volt Cal", "TAG_VOLT_CAL");
      _JavascriptFromMeterTags.Add("Range Cal", "TAG_RANGE_CAL");
      _JavascriptFromMeterTags.Add("Model", "TAG_MODEL");
      // Alternate names for the certificate sensitivity tags also reached from "Cert Sensitivity
      // dB" and "Cert Sensitivity mV".
      _JavascriptFromMeterTags.Add("Certified Sensitivity dB", "TAG_CERT_SENSITIVITY_DB");
      _JavascriptFromMeterTags.Add("Certified Sensitivity", "TAG_CERT_SENSITIVITY_MV");
      // The thirteen UI metric tags have neither a command nor a label in the shown tables.
      _JavascriptFromMeterTags.Add("UIMetric1", "TAG_UI_METRIC_1");
      _JavascriptFromMeterTags.Add("UIMetric2", "TAG_UI_METRIC_2");
      _JavascriptFromMeterTags.Add("UIMetric3", "TAG_UI_METRIC_3");
      _JavascriptFromMeterTags.Add("UIMetric4", "TAG_UI_METRIC_4");
      _JavascriptFromMeterTags.Add("UIMetric5", "TAG_UI_METRIC_5");
      _JavascriptFromMeterTags.Add("UIMetric6", "TAG_UI_METRIC_6");
      _JavascriptFromMeterTags.Add("UIMetric7", "TAG_UI_METRIC_7");
      _JavascriptFromMeterTags.Add("UIMetric8", "TAG_UI_METRIC_8");
      _JavascriptFromMeterTags.Add("UIMetric9", "TAG_UI_METRIC_9");
      _JavascriptFromMeterTags.Add("UIMetric10", "TAG_UI_METRIC_10");
      _JavascriptFromMeterTags.Add("UIMetric11", "TAG_UI_METRIC_11");
      _JavascriptFromMeterTags.Add("UIMetric12", "TAG_UI_METRIC_12");
      _JavascriptFromMeterTags.Add("UIMetric13", "TAG_UI_METRIC_13");
      // These general and OBA graph bounds have no command. The time history graph bounds
      // (TAG_TH_GRAPH_UP_BOUND and TAG_TH_GRAPH_LOW_BOUND) do have one, S205 and S206.
      _JavascriptFromMeterTags.Add("Graph Scale Upper Bound", "TAG_GRAPH_UP_BOUND");
      _JavascriptFromMeterTags.Add("Graph Scale Lower Bound", "TAG_GRAPH_LOW_BOUND");
      _JavascriptFromMeterTags.Add("OBA Graph Scale Upper Bound", "TAG_OBA_GRAPH_UP_BOUND");
      _JavascriptFromMeterTags.Add("OBA Graph Scale Lower Bound", "TAG_OBA_GRAPH_LOW_BOUND");

      // Maps a tag to the meter settings command number. Tags missing from this table cannot be
      // turned into a command. For example, TAG_MODEL, TAG_MODEL_INDEX and the UI metric or graph
      // bound tags have no entry, so a lookup for them finds nothing.
      _MeterCommandFromJavascriptTags.Add("TAG_DEVICE_NAME", "S1");
      _MeterCommandFromJavascriptTags.Add("TAG_DATE_FORMAT", "S2");
      _MeterCommandFromJavascriptTags.Add("TAG_NOISE_LEVEL", "S3");
      _MeterCommandFromJavascriptTags.Add("TAG_DB_REF", "S4");
      _MeterCommandFromJavascriptTags.Add("TAG_LANGUAGE", "S5");
      _MeterCommandFromJavascriptTags.Add("TAG_DECIMAL_SEPARATOR", "S6");
      _MeterCommandFromJavascriptTags.Add("TAG_AUTO_OFF_TIME", "S7");
      _MeterCommandFromJavascriptTags.Add("TAG_BLE_AUTH_KEY", "S8");
      _MeterCommandFromJavascriptTags.Add("TAG_TIME", "S9");
      _MeterCommandFromJavascriptTags.Add("TAG_DATE", "S10");
      _MeterCommandFromJavascriptTags.Add("TAG_CAL_LEVEL", "S11");
      _MeterCommandFromJavascriptTags.Add("TAG_SENSITIVITY", "S12");
      _MeterCommandFromJavascriptTags.Add("TAG_EPOCH_TIME", "S13");
      _MeterCommandFromJavascriptTags.Add("TAG_ADMIN_PASS", "S14");
      _MeterCommandFromJavascriptTags.Add("TAG_ADMIN_FLAGS", "S15");

      // Certificate sensitivity takes S135 and S136. Both meter spellings, "Cert Sensitivity" and
      // "Certified Sensitivity", reach these commands through the same tags.
      _MeterCommandFromJavascriptTags.Add("TAG_CERT_SENSITIVITY_DB", "S135");
      _MeterCommandFromJavascriptTags.Add("TAG_CERT_SENSITIVITY_MV", "S136");
      // Auto store uses S140, and the modem block follows at S141.
      _MeterCommandFromJavascriptTags.Add("TAG_AUTO_STORE_ENABLE", "S140");
      _MeterCommandFromJavascriptTags.Add("TAG_MODEM_ENABLE", "S141");
      _MeterCommandFromJavascriptTags.Add("TAG_MODEM_PERIOD", "S142");
      _MeterCommandFromJavascriptTags.Add("TAG_MODEM_HOST", "S143");
      _MeterCommandFromJavascriptTags.Add("TAG_MODEM_PORT", "S144");
      _MeterCommandFromJavascriptTags.Add("TAG_MODEM_APN", "S187");
      // Correction and microphone settings take the consecutive run S193 through S199.
      _MeterCommandFromJavascriptTags.Add("TAG_CORRECTION_SELECT", "S193");
      _MeterCommandFromJavascriptTags.Add("TAG_PREAMP_SERIAL", "S194");
      _MeterCommandFromJavascriptTags.Add("TAG_MIC_SELECT", "S195");
      _MeterCommandFromJavascriptTags.Add("TAG_MIC_SERIAL", "S196");
      _MeterCommandFromJavascriptTags.Add("TAG_MIC_MODEL", "S197");
      _MeterCommandFromJavascriptTags.Add("TAG_MIC_SENSITIVITY_DB", "S198");
      _MeterCommandFromJavascriptTags.Add("TAG_MIC_SENSITIVITY_MV", "S199");
      // Time history graph metrics, graph bounds and DC or DAC output take S203 through S208.
      _MeterCommandFromJavascriptTags.Add("TAG_TH_METRIC_1", "S203");
      _MeterCommandFromJavascriptTags.Add("TAG_TH_METRIC_2", "S204");
      _MeterCommandFromJavascriptTags.Add("TAG_TH_GRAPH_UP_BOUND", "S205");
      _MeterCommandFromJavascriptTags.Add("TAG_TH_GRAPH_LOW_BOUND", "S206");
      _MeterCommandFromJavascriptTags.Add("TAG_DC_OUT_ENABLE", "S207");
      _MeterCommandFromJavascriptTags.Add("TAG_DAC_OUT_ADJUST", "S208");
      // Each custom microphone tag has two meter spellings but only one command, in the run S216
      // through S219.
      _MeterCommandFromJavascriptTags.Add("TAG_CUSTOM_MIC_NAME", "S216");
      _MeterCommandFromJavascriptTags.Add("TAG_CUSTOM_MIC_SENS_DB", "S217");
      _MeterCommandFromJavascriptTags.Add("TAG_CUSTOM_MIC_SENS_MV", "S218");
      _MeterCommandFromJavascriptTags.Add("TAG_CUSTOM_MIC_NOISE", "S219");
      _MeterCommandFromJavascriptTags.Add("TAG_COLOR_SCHEME", "S220");
      _MeterCommandFromJavascriptTags.Add("TAG_PREAMP_HEATER_CONTROL", "S243");
      // The dose, alarm and timer commands run in blocks of consecutive numbers. Each dose channel
      // uses 13 commands, so channel 1 uses S20 through S32 and channel 4 uses S59 through S71.
      _MeterCommandFromJavascriptTags.Add("TAG_SPL_FREQ_WEIGHT", "S17");
      _MeterCommandFromJavascriptTags.Add("TAG_SPL_TIME_WEIGHT", "S18");
      _MeterCommandFromJavascriptTags.Add("TAG_PEAK_FREQ_WEIGHT", "S19");
      _MeterCommandFromJavascriptTags.Add("TAG_DOS1_ENABLED", "S20");
      _MeterCommandFromJavascriptTags.Add("TAG_DOS1_CONFIG_SELECT", "S21");
      _MeterCommandFromJavascriptTags.Add("TAG_DOS1_MODE", "S22");
      _MeterCommandFromJavascriptTags.Add("TAG_DOS1_TITLE", "S23");
      _MeterCommandFromJavascriptTags.Add("TAG_DOS1_FREQ_WEIGHT", "S24");
      _MeterCommandFromJavascriptTags.Add("TAG_DOS1_TIME_WEIGHT", "S25");
      _MeterCommandFromJavascriptTags.Add("TAG_DOS1_PEAK_WEIGHT", "S26");
      _MeterCommandFromJavascriptTags.Add("TAG_DOS1_EXCH_RATE", "S27");
      _MeterCommandFromJavascriptTags.Add("TAG_DOS1_THRES_ENABLE", "S28");
      _MeterCommandFromJavascriptTags.Add("TAG_DOS1_THRES_LEVEL", "S29");
      _MeterCommandFromJavascriptTags.Add("TAG_DOS1_CRIT_LEVEL", "S30");
      _MeterCommandFromJavascriptTags.Add("TAG_DOS1_CRIT_TIME", "S31");
      _MeterCommandFromJavascriptTags.Add("TAG_DOS1_SHIFT_TIME", "S32");
      _MeterCommandFromJavascriptTags.Add("TAG_DOS2_ENABLED", "S33");
      _MeterCommandFromJavascriptTags.Add("TAG_DOS2_CONFIG_SELECT", "S34");
      _MeterCommandFromJavascriptTags.Add("TAG_DOS2_MODE", "S35");
      _MeterCommandFromJavascriptTags.Add("TAG_DOS2_TITLE", "S36");
      _MeterCommandFromJavascriptTags.Add("TAG_DOS2_FREQ_WEIGHT", "S37");
      _MeterCommandFromJavascriptTags.Add("TAG_DOS2_TIME_WEIGHT", "S38");
      _MeterCommandFromJavascriptTags.Add("TAG_DOS2_PEAK_WEIGHT", "S39");
      _MeterCommandFromJavascriptTags.Add("TAG_DOS2_EXCH_RATE", "S40");
      _MeterCommandFromJavascriptTags.Add("TAG_DOS2_THRES_ENABLE", "S41");
      _MeterCommandFromJavascriptTags.Add("TAG_DOS2_THRES_LEVEL", "S42");
      _MeterCommandFromJavascriptTags.Add("TAG_DOS2_CRIT_LEVEL", "S43");
      _MeterCommandFromJavascriptTags.Add("TAG_DOS2_CRIT_TIME", "S44");
      _MeterCommandFromJavascriptTags.Add("TAG_DOS2_SHIFT_TIME", "S45");
      _MeterCommandFromJavascriptTags.Add("TAG_DOS3_ENABLED", "S46");
      _MeterCommandFromJavascriptTags.Add("TAG_DOS3_CONFIG_SELECT", "S47");
      _MeterCommandFromJavascriptTags.Add("TAG_DOS3_MODE", "S48");
      _MeterCommandFromJavascriptTags.Add("TAG_DOS3_TITLE", "S49");
      _MeterCommandFromJavascriptTags.Add("TAG_DOS3_FREQ_WEIGHT", "S50");
      _MeterCommandFromJavascriptTags.Add("TAG_DOS3_TIME_WEIGHT", "S51");
      _MeterCommandFromJavascriptTags.Add("TAG_DOS3_PEAK_WEIGHT", "S52");
      _MeterCommandFromJavascriptTags.Add("TAG_DOS3_EXCH_RATE", "S53");
      _MeterCommandFromJavascriptTags.Add("TAG_DOS3_THRES_ENABLE", "S54");
      _MeterCommandFromJavascriptTags.Add("TAG_DOS3_THRES_LEVEL", "S55");
      _MeterCommandFromJavascriptTags.Add("TAG_DOS3_CRIT_LEVEL", "S56");
      _MeterCommandFromJavascriptTags.Add("TAG_DOS3_CRIT_TIME", "S57");
      _MeterCommandFromJavascriptTags.Add("TAG_DOS3_SHIFT_TIME", "S58");
      _MeterCommandFromJavascriptTags.Add("TAG_DOS4_ENABLED", "S59");
      _MeterCommandFromJavascriptTags.Add("TAG_DOS4_CONFIG_SELECT", "S60");
      _MeterCommandFromJavascriptTags.Add("TAG_DOS4_MODE", "S61");
      _MeterCommandFromJavascriptTags.Add("TAG_DOS4_TITLE", "S62");
      _MeterCommandFromJavascriptTags.Add("TAG_DOS4_FREQ_WEIGHT", "S63");
      _MeterCommandFromJavascriptTags.Add("TAG_DOS4_TIME_WEIGHT", "S64");
      _MeterCommandFromJavascriptTags.Add("TAG_DOS4_PEAK_WEIGHT", "S65");
      _MeterCommandFromJavascriptTags.Add("TAG_DOS4_EXCH_RATE", "S66");
      _MeterCommandFromJavascriptTags.Add("TAG_DOS4_THRES_ENABLE", "S67");
      _MeterCommandFromJavascriptTags.Add("TAG_DOS4_THRES_LEVEL", "S68");
      _MeterCommandFromJavascriptTags.Add("TAG_DOS4_CRIT_LEVEL", "S69");
      _MeterCommandFromJavascriptTags.Add("TAG_DOS4_CRIT_TIME", "S70");
      _MeterCommandFromJavascriptTags.Add("TAG_DOS4_SHIFT_TIME", "S71");
      // Alarm 1 takes S72 to S76 and alarm 2 takes S77 to S81, following the last dose command,
      // S71.
      _MeterCommandFromJavascriptTags.Add("TAG_ALARM1_ENABLE", "S72");
      _MeterCommandFromJavascriptTags.Add("TAG_ALARM1_LED_INDICATOR", "S73");
      _MeterCommandFromJavascriptTags.Add("TAG_ALARM1_SOURCE", "S74");
      _MeterCommandFromJavascriptTags.Add("TAG_ALARM1_ACTION_LEVEL", "S75");
      _MeterCommandFromJavascriptTags.Add("TAG_ALARM1_LIMIT_LEVEL", "S76");
      _MeterCommandFromJavascriptTags.Add("TAG_ALARM2_ENABLE", "S77");
      _MeterCommandFromJavascriptTags.Add("TAG_ALARM2_LED_INDICATOR", "S78");
      _MeterCommandFromJavascriptTags.Add("TAG_ALARM2_SOURCE", "S79");
      _MeterCommandFromJavascriptTags.Add("TAG_ALARM2_ACTION_LEVEL", "S80");
      _MeterCommandFromJavascriptTags.Add("TAG_ALARM2_LIMIT_LEVEL", "S81");
      // Time history takes S82 to S84, followed by OBA at S85 and S86.
      _MeterCommandFromJavascriptTags.Add("TAG_TIME_HIST_ENABLE", "S82");
      _MeterCommandFromJavascriptTags.Add("TAG_TIME_HIST_PERIOD", "S83");
      _MeterCommandFromJavascriptTags.Add("TAG_TIME_HIST_METRIC", "S84");
      _MeterCommandFromJavascriptTags.Add("TAG_OBA_ENABLE", "S85");
      _MeterCommandFromJavascriptTags.Add("TAG_OBA_FREQ_WEIGHT", "S86");
      // Each event recorder tag is reached from two meter spellings but has a single command, in
      // the run S87 through S92.
      _MeterCommandFromJavascriptTags.Add("TAG_EVENT_SR_ENABLE", "S87");
      _MeterCommandFromJavascriptTags.Add("TAG_EVENT_SR_TRIG_SRC", "S88");
      _MeterCommandFromJavascriptTags.Add("TAG_EVENT_SR_TRIG_LVL", "S89");
      _MeterCommandFromJavascriptTags.Add("TAG_EVENT_SR_MIN_INTERVAL", "S90");
      _MeterCommandFromJavascriptTags.Add("TAG_EVENT_SR_PERIOD", "S91");
      _MeterCommandFromJavascriptTags.Add("TAG_EVENT_SR_PRE_PERIOD", "S92");
      // The level tags take S93 to S97. Each is reached by both a spaced and an unspaced meter
      // name.
      _MeterCommandFromJavascriptTags.Add("TAG_SPL1_LVL", "S93");
      _MeterCommandFromJavascriptTags.Add("TAG_SPL2_LVL", "S94");
      _MeterCommandFromJavascriptTags.Add("TAG_PEAK1_LVL", "S95");
      _MeterCommandFromJavascriptTags.Add("TAG_PEAK2_LVL", "S96");
      _MeterCommandFromJavascriptTags.Add("TAG_PEAK3_LVL", "S97");
      _MeterCommandFromJavascriptTags.Add("TAG_AUTO_CAL_ENABLE", "S98");
      // The timer mode, dates, three timers, stop duration, merge and interval run in order from
      // S99 through S112.
      _MeterCommandFromJavascriptTags.Add("TAG_TIMER_MODE", "S99");
      _MeterCommandFromJavascriptTags.Add("TAG_TIMER_START_DATE", "S100");
      _MeterCommandFromJavascriptTags.Add("TAG_TIMER_STOP_DATE", "S101");
      _MeterCommandFromJavascriptTags.Add("TAG_TIMER1_START", "S102");
      _MeterCommandFromJavascriptTags.Add("TAG_TIMER1_STOP", "S103");
      _MeterCommandFromJavascriptTags.Add("TAG_TIMER2_ENABLE", "S104");
      _MeterCommandFromJavascriptTags.Add("TAG_TIMER2_START", "S105");
      _MeterCommandFromJavascriptTags.Add("TAG_TIMER2_STOP", "S106");
      _MeterCommandFromJavascriptTags.Add("TAG_TIMER3_ENABLE", "S107");
      _MeterCommandFromJavascriptTags.Add("TAG_TIMER3_START", "S108");
      _MeterCommandFromJavascriptTags.Add("TAG_TIMER3_STOP", "S109");
      _MeterCommandFromJavascriptTags.Add("TAG_TIMED_STOP_DURATION", "S110");
      _MeterCommandFromJavascriptTags.Add("TAG_DAILY_TIMER_MERGE", "S111");
      _MeterCommandFromJavascriptTags.Add("TAG_CONT_MODE_INTERVAL", "S112");

      // Numbers from S145 onward are not contiguous with the block above, which ends at S112.
      _MeterCommandFromJavascriptTags.Add("TAG_DAY_TIME", "S145");
      _MeterCommandFromJavascriptTags.Add("TAG_EVENING_TIME", "S146");
      _MeterCommandFromJavascriptTags.Add("TAG_NIGHT_TIME", "S147");
      _MeterCommandFromJavascriptTags.Add("TAG_EVENING_PENALTY", "S148");
      _MeterCommandFromJavascriptTags.Add("TAG_NIGHT_PENALTY", "S149");
      _MeterCommandFromJavascriptTags.Add("TAG_LN_ENABLE", "S150");
      _MeterCommandFromJavascriptTags.Add("TAG_LN_PERC_1", "S151");
      _MeterCommandFromJavascriptTags.Add("TAG_LN_PERC_2", "S152");
      _MeterCommandFromJavascriptTags.Add("TAG_LN_PERC_3", "S153");
      _MeterCommandFromJavascriptTags.Add("TAG_LN_PERC_4", "S154");
      _MeterCommandFromJavascriptTags.Add("TAG_LN_PERC_5", "S155");
      _MeterCommandFromJavascriptTags.Add("TAG_LN_PERC_6", "S156");
      _MeterCommandFromJavascriptTags.Add("TAG_LN_FREQ_WT", "S157");
      _MeterCommandFromJavascriptTags.Add("TAG_LN_TIME_WT", "S158");
      _MeterCommandFromJavascriptTags.Add("TAG_MEAS_HIST_ENABLE", "S159");
      _MeterCommandFromJavascriptTags.Add("TAG_MEAS_HIST_INTERVAL", "S160");
      _MeterCommandFromJavascriptTags.Add("TAG_20DB_GAIN_ENABLE", "S161");
      _MeterCommandFromJavascriptTags.Add("TAG_BACKLIGHT", "S162");
      _MeterCommandFromJavascriptTags.Add("TAG_TIME_HIST_OBA_ENABLE", "S163");
      // Marker names 1 to 10 are one per command, from S164 to S173.
      _MeterCommandFromJavascriptTags.Add("TAG_MARKER_1_NAME", "S164");
      _MeterCommandFromJavascriptTags.Add("TAG_MARKER_2_NAME", "S165");
      _MeterCommandFromJavascriptTags.Add("TAG_MARKER_3_NAME", "S166");
      _MeterCommandFromJavascriptTags.Add("TAG_MARKER_4_NAME", "S167");
      _MeterCommandFromJavascriptTags.Add("TAG_MARKER_5_NAME", "S168");
      _MeterCommandFromJavascriptTags.Add("TAG_MARKER_6_NAME", "S169");
      _MeterCommandFromJavascriptTags.Add("TAG_MARKER_7_NAME", "S170");
      _MeterCommandFromJavascriptTags.Add("TAG_MARKER_8_NAME", "S171");
      _MeterCommandFromJavascriptTags.Add("TAG_MARKER_9_NAME", "S172");
      _MeterCommandFromJavascriptTags.Add("TAG_MARKER_10_NAME", "S173");
      // Scattered numbers that sit outside the nearby consecutive runs.
      _MeterCommandFromJavascriptTags.Add("TAG_LED_LIGHT_ENABLE", "S188");
      _MeterCommandFromJavascriptTags.Add("TAG_TIME_HIST_PWR_ENABLE", "S200");
      _MeterCommandFromJavascriptTags.Add("TAG_DEVICE_DESCRIPTION", "S201");
      _MeterCommandFromJavascriptTags.Add("TAG_AUTO_SLEEP_TIME", "S202");

      // OBA time weight, min/max, shutoff voltage and the four time history flag words fill S209
      // through S215.
      _MeterCommandFromJavascriptTags.Add("TAG_OBA_TIME_WT", "S209");
      _MeterCommandFromJavascriptTags.Add("TAG_TIME_HIST_MIN_MAX", "S210");
      _MeterCommandFromJavascriptTags.Add("TAG_EXT_SHUTOFF_VOLT", "S211");
      _MeterCommandFromJavascriptTags.Add("TAG_TIME_HIST_FLAGS_0", "S212");
      _MeterCommandFromJavascriptTags.Add("TAG_TIME_HIST_FLAGS_1", "S213");
      _MeterCommandFromJavascriptTags.Add("TAG_TIME_HIST_FLAGS_2", "S214");
      _MeterCommandFromJavascriptTags.Add("TAG_TIME_HIST_FLAGS_3", "S215");

      // Radio, sound recorder, time sync and cal check settings fill S221 through S227.
      _MeterCommandFromJavascriptTags.Add("TAG_BLE_CONTROL", "S221");
      _MeterCommandFromJavascriptTags.Add("TAG_AIRPLANE_MODE", "S222");
      _MeterCommandFromJavascriptTags.Add("TAG_SOUND_RECORDER_SAMPLE_RATE", "S223");
      _MeterCommandFromJavascriptTags.Add("TAG_SOUND_RECORDER_FORMAT", "S224");
      _MeterCommandFromJavascriptTags.Add("TAG_INTERVAL_TIME_SYNC", "S225");
      _MeterCommandFromJavascriptTags.Add("TAG_CAL_CHECK_ENABLE", "S226");
      _MeterCommandFromJavascriptTags.Add("TAG_CAL_CHECK_TIME", "S227");
      // These eight flags take S228 through S235. S235 is the upper bound used in
      // AllSettingsCommand.
      _MeterCommandFromJavascriptTags.Add("TAG_REPORT_FLAGS0", "S228");
      _MeterCommandFromJavascriptTags.Add("TAG_REPORT_FLAGS1", "S229");
      _MeterCommandFromJavascriptTags.Add("TAG_REPORT_FLAGS2", "S230");
      _MeterCommandFromJavascriptTags.Add("TAG_REPORT_FLAGS3", "S231");
      _MeterCommandFromJavascriptTags.Add("TAG_REPORT_FLAGS4", "S232");
      _MeterCommandFromJavascriptTags.Add("TAG_REPORT_FLAGS5", "S233");
      _MeterCommandFromJavascriptTags.Add("TAG_REPORT_FLAGS6", "S234");
      _MeterCommandFromJavascriptTags.Add("TAG_REPORT_FLAGS7", "S235");
      // Room acoustics takes S236 through S239, directly after the last report flag, S235.
      _MeterCommandFromJavascriptTags.Add("TAG_ROOMS_ENABLE", "S236");
      _MeterCommandFromJavascriptTags.Add("TAG_ROOMS_NC_ENABLE", "S237");
      _MeterCommandFromJavascriptTags.Add("TAG_ROOMS_RC_ENABLE", "S238");
      _MeterCommandFromJavascriptTags.Add("TAG_ROOMS_NR_ENABLE", "S239");
      _MeterCommandFromJavascriptTags.Add("TAG_SR_GAIN", "S241");
      // S242 equals MaxSettingsCmd. A tag mapped above this number would lie outside the range
      // that AllX21SettingsCommand reads.
      _MeterCommandFromJavascriptTags.Add("TAG_BACK_ERASE_ENABLE", "S242");

      // Display labels are read from the resources once, here, so they follow the UI culture in
      // effect when the type is first touched. A later culture change does not relabel them.
      _translatedStringsFromMeterTags.Add("TAG_DEVICE_NAME", Properties.Resources.GIDS_DeviceName);
      // Values come from generated resource properties. Each lookup runs once, while the static
      // constructor runs.
      _translatedStringsFromMeterTags.Add("TAG_DATE_FORMAT", Properties.Resources.GIDS_dateFormat);
      _translatedStringsFromMeterTags.Add("TAG_NOISE_LEVEL", Properties.Resources.GIDS_noiseLevel);
      _translatedStringsFromMeterTags.Add("TAG_DB_REF", Properties.Resources.GIDS_dBReference);
      _translatedStringsFromMeterTags.Add("TAG_LANGUAGE", Properties.Resources.GIDS_Language);
      _translatedStringsFromMeterTags.Add("TAG_DECIMAL_SEPARATOR", Properties.Resources.GIDS_DecimalSeparator);
      _translatedStringsFromMeterTags.Add("TAG_AUTO_OFF_TIME", Properties.Resources.GIDS_autoOffTime);
      _translatedStringsFromMeterTags.Add("TAG_BLE_AUTH_KEY", Properties.Resources.GIDS_BLEAuthKey);
      _translatedStringsFromMeterTags.Add("TAG_TIME", Properties.Resources.GIDS_time);
      _translatedStringsFromMeterTags.Add("TAG_DATE", Properties.Resources.GIDS_date);
      _translatedStringsFromMeterTags.Add("TAG_CAL_LEVEL", Properties.Resources.GIDS_CalibrationLevel);
      _translatedStringsFromMeterTags.Add("TAG_SENSITIVITY", Properties.Resources.GIDS_sensitivity);
      _translatedStringsFromMeterTags.Add("TAG_CERT_SENSITIVITY_DB", Properties.Resources.GIDS_certMicSensitivity_db);
      _translatedStringsFromMeterTags.Add("TAG_CERT_SENSITIVITY_MV", Properties.Resources.GIDS_certMicSensitivity_mv);
      _translatedStringsFromMeterTags.Add("TAG_EPOCH_TIME", Properties.Resources.GIDS_EpochTime1);
      _translatedStringsFromMeterTags.Add("TAG_ADMIN_PASS", Properties.Resources.GIDS_AdminPass);
      _translatedStringsFromMeterTags.Add("TAG_ADMIN_FLAGS", Properties.Resources.GIDS_AdminFlags);
      _translatedStringsFromMeterTags.Add("TAG_AUTO_STORE_ENABLE", Properties.Resources.GIDS_storeOnStop);
      // TAG_MODEL and TAG_MODEL_INDEX have labels here but no command entry, so they can be
      // displayed but not turned into a settings command.
      _translatedStringsFromMeterTags.Add("TAG_MODEL", Properties.Resources.GIDS_MODEL);
      _translatedStringsFromMeterTags.Add("TAG_MODEL_INDEX", Properties.Resources.GIDS_modelIndex);
      _translatedStringsFromMeterTags.Add("TAG_SPL_FREQ_WEIGHT", Properties.Resources.GIDS_SPLFreqWt);
      // The time weighting tag gets the "SPL Detector" label, matching the meter name "SPL
      // Detector" that maps to it.
      _translatedStringsFromMeterTags.Add("TAG_SPL_TIME_WEIGHT", Properties.Resources.GIDS_SPLDetector);
      _translatedStringsFromMeterTags.Add("TAG_PEAK_FREQ_WEIGHT", Properties.Resources.GIDS_PkFreqWt);
      _translatedStringsFromMeterTags.Add("TAG_DOS1_ENABLED", Properties.Resources.GIDS_Dose1Enable);
      _translatedStringsFromMeterTags.Add("TAG_DOS1_CONFIG_SELECT", Properties.Resources.GIDS_Dose1ConfigSelect);
      _translatedStringsFromMeterTags.Add("TAG_DOS1_MODE", Properties.Resources.GIDS_Dose1Mode);
      _translatedStringsFromMeterTags.Add("TAG_DOS1_TITLE", Properties.Resources.GIDS_Dose1Title);
      _translatedStringsFromMeterTags.Add("TAG_DOS1_FREQ_WEIGHT", Properties.Resources.GIDS_Dose1FreqWeight);
      _translatedStringsFromMeterTags.Add("TAG_DOS1_TIME_WEIGHT", Properties.Resources.GIDS_Dose1TimeWeight);
      _translatedStringsFromMeterTags.Add("TAG_DOS1_PEAK_WEIGHT", Properties.Resources.GIDS_Dose1PeakWeight);
      _translatedStringsFromMeterTags.Add("TAG_DOS1_EXCH_RATE", Properties.Resources.GIDS_Dose1ExchRate);
      _translatedStringsFromMeterTags.Add("TAG_DOS1_THRES_ENABLE", Properties.Resources.GIDS_Dose1ThreshEnable);
      _translatedStringsFromMeterTags.Add("TAG_DOS1_THRES_LEVEL", Properties.Resources.GIDS_Dose1ThreshLevel);
      _translatedStringsFromMeterTags.Add("TAG_DOS1_CRIT_LEVEL", Properties.Resources.GIDS_Dose1CritLevel);
      _translatedStringsFromMeterTags.Add("TAG_DOS1_CRIT_TIME", Properties.Resources.GIDS_Dose1CritTime);
      _translatedStringsFromMeterTags.Add("TAG_DOS1_SHIFT_TIME", Properties.Resources.GIDS_Dose1ShiftTime);
      _translatedStringsFromMeterTags.Add("TAG_DOS2_ENABLED", Properties.Resources.GIDS_Dose2Enable);
      _translatedStringsFromMeterTags.Add("TAG_DOS2_CONFIG_SELECT", Properties.Resources.GIDS_Dose2ConfigSelect);
      _translatedStringsFromMeterTags.Add("TAG_DOS2_MODE", Properties.Resources.GIDS_Dose2Mode);
      _translatedStringsFromMeterTags.Add("TAG_DOS2_TITLE", Properties.Resources.GIDS_Dose2Title);
      _translatedStringsFromMeterTags.Add("TAG_DOS2_FREQ_WEIGHT", Properties.Resources.GIDS_Dose2FreqWeight);
      _translatedStringsFromMeterTags.Add("TAG_DOS2_TIME_WEIGHT", Properties.Resources.GIDS_Dose2TimeWeight);
      _translatedStringsFromMeterTags.Add("TAG_DOS2_PEAK_WEIGHT", Properties.Resources.GIDS_Dose2PeakWeight);
      _translatedStringsFromMeterTags.Add("TAG_DOS2_EXCH_RATE", Properties.Resources.GIDS_Dose2ExchRate);
      _translatedStringsFromMeterTags.Add("TAG_DOS2_THRES_ENABLE", Properties.Resources.GIDS_Dose2ThreshEnable);
      _translatedStringsFromMeterTags.Add("TAG_DOS2_THRES_LEVEL", Properties.Resources.GIDS_Dose2ThreshLevel);
      _translatedStringsFromMeterTags.Add("TAG_DOS2_CRIT_LEVEL", Properties.Resources.GIDS_Dose2CritLevel);
      _translatedStringsFromMeterTags.Add("TAG_DOS2_CRIT_TIME", Properties.Resources.GIDS_Dose2CritTime);
      _translatedStringsFromMeterTags.Add("TAG_DOS2_SHIFT_TIME", Properties.Resources.GIDS_Dose2ShiftTime);
      _translatedStringsFromMeterTags.Add("TAG_DOS3_ENABLED", Properties.Resources.GIDS_Dose3Enable);
      _translatedStringsFromMeterTags.Add("TAG_DOS3_CONFIG_SELECT", Properties.Resources.GIDS_Dose3ConfigSelect);
      _translatedStringsFromMeterTags.Add("TAG_DOS3_MODE", Properties.Resources.GIDS_Dose3Mode);
      _translatedStringsFromMeterTags.Add("TAG_DOS3_TITLE", Properties.Resources.GIDS_Dose3Title);
      _translatedStringsFromMeterTags.Add("TAG_DOS3_FREQ_WEIGHT", Properties.Resources.GIDS_Dose3FreqWeight);
      _translatedStringsFromMeterTags.Add("TAG_DOS3_TIME_WEIGHT", Properties.Resources.GIDS_Dose3TimeWeight);
      _translatedStringsFromMeterTags.Add("TAG_DOS3_PEAK_WEIGHT", Properties.Resources.GIDS_Dose3PeakWeight);
      _translatedStringsFromMeterTags.Add("TAG_DOS3_EXCH_RATE", Properties.Resources.GIDS_Dose3ExchRate);
      _translatedStringsFromMeterTags.Add("TAG_DOS3_THRES_ENABLE", Properties.Resources.GIDS_Dose3ThreshEnable);
      _translatedStringsFromMeterTags.Add("TAG_DOS3_THRES_LEVEL", Properties.Resources.GIDS_Dose3ThreshLevel);
      _translatedStringsFromMeterTags.Add("TAG_DOS3_CRIT_LEVEL", Properties.Resources.GIDS_Dose3CritLevel);
      _translatedStringsFromMeterTags.Add("TAG_DOS3_CRIT_TIME", Properties.Resources.GIDS_Dose3CritTime);
      _translatedStringsFromMeterTags.Add("TAG_DOS3_SHIFT_TIME", Properties.Resources.GIDS_Dose3ShiftTime);
      _translatedStringsFromMeterTags.Add("TAG_DOS4_ENABLED", Properties.Resources.GIDS_Dose4Enable);
      _translatedStringsFromMeterTags.Add("TAG_DOS4_CONFIG_SELECT", Properties.Resources.GIDS_Dose4ConfigSelect);
      _translatedStringsFromMeterTags.Add("TAG_DOS4_MODE", Properties.Resources.GIDS_Dose4Mode);
      _translatedStringsFromMeterTags.Add("TAG_DOS4_TITLE", Properties.Resources.GIDS_Dose4Title);
      _translatedStringsFromMeterTags.Add("TAG_DOS4_FREQ_WEIGHT", Properties.Resources.GIDS_Dose4FreqWeight);
      _translatedStringsFromMeterTags.Add("TAG_DOS4_TIME_WEIGHT", Properties.Resources.GIDS_Dose4TimeWeight);
      _translatedStringsFromMeterTags.Add("TAG_DOS4_PEAK_WEIGHT", Properties.Resources.GIDS_Dose4PeakWeight);
      _translatedStringsFromMeterTags.Add("TAG_DOS4_EXCH_RATE", Properties.Resources.GIDS_Dose4ExchRate);
      _translatedStringsFromMeterTags.Add("TAG_DOS4_THRES_ENABLE", Properties.Resources.GIDS_Dose4ThreshEnable);
      _translatedStringsFromMeterTags.Add("TAG_DOS4_THRES_LEVEL", Properties.Resources.GIDS_Dose4ThreshLevel);
      _translatedStringsFromMeterTags.Add("TAG_DOS4_CRIT_LEVEL", Properties.Resources.GIDS_Dose4CritLevel);
      _translatedStringsFromMeterTags.Add("TAG_DOS4_CRIT_TIME", Properties.Resources.GIDS_Dose4CritTime);
      _translatedStringsFromMeterTags.Add("TAG_DOS4_SHIFT_TIME", Properties.Resources.GIDS_Dose4ShiftTime);
      _translatedStringsFromMeterTags.Add("TAG_ALARM1_ENABLE", Properties.Resources.GIDS_Alarm1Enable);
      _translatedStringsFromMeterTags.Add("TAG_ALARM1_LED_INDICATOR", Properties.Resources.GIDS_Alarm1LEDIndicator);
      _translatedStringsFromMeterTags.Add("TAG_ALARM1_SOURCE", Properties.Resources.GIDS_Alarm1Source);
      _translatedStringsFromMeterTags.Add("TAG_ALARM1_ACTION_LEVEL", Properties.Resources.GIDS_Alarm1ActionLevel);
      _translatedStringsFromMeterTags.Add("TAG_ALARM1_LIMIT_LEVEL", Properties.Resources.GIDS_Alarm1LimitLevel);
      _translatedStringsFromMeterTags.Add("TAG_ALARM2_ENABLE", Properties.Resources.GIDS_Alarm2Enable);
      _translatedStringsFromMeterTags.Add("TAG_ALARM2_LED_INDICATOR", Properties.Resources.GIDS_Alarm2LEDIndicator);
      _translatedStringsFromMeterTags.Add("TAG_ALARM2_SOURCE", Properties.Resources.GIDS_Alarm2Source);
      _translatedStringsFromMeterTags.Add("TAG_ALARM2_ACTION_LEVEL", Properties.Resources.GIDS_Alarm2ActionLevel);
      _translatedStringsFromMeterTags.Add("TAG_ALARM2_LIMIT_LEVEL", Properties.Resources.GIDS_Alarm2LimitLevel);
      _translatedStringsFromMeterTags.Add("TAG_TIME_HIST_ENABLE", Properties.Resources.GIDS_TimeHistEn);
      _translatedStringsFromMeterTags.Add("TAG_TIME_HIST_PERIOD", Properties.Resources.GIDS_TimeHistPeriod);
      _translatedStringsFromMeterTags.Add("TAG_TIME_HIST_METRIC", Properties.Resources.GIDS_TimeHistMetric);
      _translatedStringsFromMeterTags.Add("TAG_OBA_ENABLE", Properties.Resources.GIDS_OBAEnable);
      _translatedStringsFromMeterTags.Add("TAG_OBA_FREQ_WEIGHT", Properties.Resources.GIDS_obaFreqWeight);
      _translatedStringsFromMeterTags.Add("TAG_EVENT_SR_ENABLE", Properties.Resources.GIDS_EventSREnable);
      _translatedStringsFromMeterTags.Add("TAG_EVENT_SR_TRIG_SRC", Properties.Resources.GIDS_EventSRTrigSrc);
      _translatedStringsFromMeterTags.Add("TAG_EVENT_SR_TRIG_LVL", Properties.Resources.GIDS_EventSRTrigLvl);
      _translatedStringsFromMeterTags.Add("TAG_EVENT_SR_MIN_INTERVAL", Properties.Resources.GIDS_EventSRMinInterval);
      _translatedStringsFromMeterTags.Add("TAG_EVENT_SR_PERIOD", Properties.Resources.GIDS_EventSrPeriod);
      _translatedStringsFromMeterTags.Add("TAG_EVENT_SR_PRE_PERIOD", Properties.Resources.GIDS_EventSrPrePeriod);
      // Fixed text, not a resource, so these labels are the same in every language.
      _translatedStringsFromMeterTags.Add("TAG_SPL1_LVL", "SPL1");
      _translatedStringsFromMeterTags.Add("TAG_SPL2_LVL", "SPL2");
      _translatedStringsFromMeterTags.Add("TAG_PEAK1_LVL", "Peak1");
      _translatedStringsFromMeterTags.Add("TAG_PEAK2_LVL", "Peak2");
      _translatedStringsFromMeterTags.Add("TAG_PEAK3_LVL", "Peak3");
      // TAG_AUTO_CAL_ENABLE takes its label from GIDS_AutoEnable, in line with the meter name
      // "Auto Enable".
      _translatedStringsFromMeterTags.Add("TAG_AUTO_CAL_ENABLE", Properties.Resources.GIDS_AutoEnable);
      _translatedStringsFromMeterTags.Add("TAG_TIMER_MODE", Properties.Resources.GIDS_timerMode);
      _translatedStringsFromMeterTags.Add("TAG_TIMER_START_DATE", Properties.Resources.GIDS_StartDate);
      _translatedStringsFromMeterTags.Add("TAG_TIMER_STOP_DATE", Properties.Resources.GIDS_StopDate);
      _translatedStringsFromMeterTags.Add("TAG_TIMER1_START", Properties.Resources.GIDS_Timer1Start);
      _translatedStringsFromMeterTags.Add("TAG_TIMER1_STOP", Properties.Resources.GIDS_Timer1Stop);
      _translatedStringsFromMeterTags.Add("TAG_TIMER2_ENABLE", Properties.Resources.GIDS_Timer2Enable);
      _translatedStringsFromMeterTags.Add("TAG_TIMER2_START", Properties.Resources.GIDS_Timer2Start);
      _translatedStringsFromMeterTags.Add("TAG_TIMER2_STOP", Properties.Resources.GIDS_Timer2Stop);
      _translatedStringsFromMeterTags.Add("TAG_TIMER3_ENABLE", Properties.Resources.GIDS_Timer3Enable);
      _translatedStringsFromMeterTags.Add("TAG_TIMER3_START", Properties.Resources.GIDS_Timer3Start);
      _translatedStringsFromMeterTags.Add("TAG_TIMER3_STOP", Properties.Resources.GIDS_Timer3Stop);
      _translatedStringsFromMeterTags.Add("TAG_TIMED_STOP_DURATION", Properties.Resources.GIDS_TimedStopDuration);
      _translatedStringsFromMeterTags.Add("TAG_DAILY_TIMER_MERGE", Properties.Resources.GIDS_MergeFiles);
      _translatedStringsFromMeterTags.Add("TAG_CONT_MODE_INTERVAL", Properties.Resources.GIDS_ContinuousModeInterval);
      _translatedStringsFromMeterTags.Add("TAG_MODEM_ENABLE", Properties.Resources.GIDS_ModemEnable);
      _translatedStringsFromMeterTags.Add("TAG_MODEM_PERIOD", Properties.Resources.GIDS_ModemPeriod);
      _translatedStringsFromMeterTags.Add("TAG_MODEM_HOST", Properties.Resources.GIDS_ModemHost);
      _translatedStringsFromMeterTags.Add("TAG_MODEM_PORT", Properties.Resources.GIDS_ModemPort);
      _translatedStringsFromMeterTags.Add("TAG_MODEM_APN", Properties.Resources.GIDS_modemApn);
      _translatedStringsFromMeterTags.Add("TAG_DAY_TIME", Properties.Resources.GIDS_DayTime);
      _translatedStringsFromMeterTags.Add("TAG_EVENING_TIME", Properties.Resources.GIDS_EveningTime);
      _translatedStringsFromMeterTags.Add("TAG_NIGHT_TIME", Properties.Resources.GIDS_NightTime);
      _translatedStringsFromMeterTags.Add("TAG_EVENING_PENALTY", Properties.Resources.GIDS_EveningPenalty);
      _translatedStringsFromMeterTags.Add("TAG_NIGHT_PENALTY", Properties.Resources.GIDS_NightPenalty);
      _translatedStringsFromMeterTags.Add("TAG_LN_ENABLE", Properties.Resources.GIDS_LnEnable);
      _translatedStringsFromMeterTags.Add("TAG_LN_PERC_1", Properties.Resources.GIDS_LnPerc1);
      _translatedStringsFromMeterTags.Add("TAG_LN_PERC_2", Properties.Resources.GIDS_LnPerc2);
      _translatedStringsFromMeterTags.Add("TAG_LN_PERC_3", Properties.Resources.GIDS_LnPerc3);
      _translatedStringsFromMeterTags.Add("TAG_LN_PERC_4", Properties.Resources.GIDS_LnPerc4);
      _translatedStringsFromMeterTags.Add("TAG_LN_PERC_5", Properties.Resources.GIDS_LnPerc5);
      _translatedStringsFromMeterTags.Add("TAG_LN_PERC_6", Properties.Resources.GIDS_LnPerc6);
      _translatedStringsFromMeterTags.Add("TAG_LN_FREQ_WT", Properties.Resources.GIDS_LnFreqWeight);
      _translatedStringsFromMeterTags.Add("TAG_LN_TIME_WT", Properties.Resources.GIDS_LnTimeWeight);
      _translatedStringsFromMeterTags.Add("TAG_MEAS_HIST_ENABLE", Properties.Resources.GIDS_MeasHistEnable);
      _translatedStringsFromMeterTags.Add("TAG_MEAS_HIST_INTERVAL", Properties.Resources.GIDS_MeasHistInterval);
      _translatedStringsFromMeterTags.Add("TAG_20DB_GAIN_ENABLE", Properties.Resources.GIDS_GainEnable);
      _translatedStringsFromMeterTags.Add("TAG_BACKLIGHT", Properties.Resources.GIDS_Backlight);
      _translatedStringsFromMeterTags.Add("TAG_TIME_HIST_OBA_ENABLE", Properties.Resources.GIDS_timeHistObaEnable);
      _translatedStringsFromMeterTags.Add("TAG_LED_LIGHT_ENABLE", Properties.Resources.GIDS_ledStatusLightEnable);
      _translatedStringsFromMeterTags.Add("TAG_TIME_HIST_PWR_ENABLE", Properties.Resources.GIDS_timeHistoryPowerEnable);
      _translatedStringsFromMeterTags.Add("TAG_DEVICE_DESCRIPTION", Properties.Resources.GIDS_DeviceDescription);
      _translatedStringsFromMeterTags.Add("TAG_AUTO_SLEEP_TIME", Properties.Resources.GIDS_autoSleepTime);
      // From here on, most labels are literal English strings rather than resource lookups.
      _translatedStringsFromMeterTags.Add("TAG_CORRECTION_SELECT", "Correction");
      _translatedStringsFromMeterTags.Add("TAG_PREAMP_SERIAL", Properties.Resources.GIDS_preampSerial);
      _translatedStringsFromMeterTags.Add("TAG_MIC_SELECT", Properties.Resources.GIDS_microphone);
      _translatedStringsFromMeterTags.Add("TAG_MIC_SERIAL", "Microphone Serial Number");
      _translatedStringsFromMeterTags.Add("TAG_MIC_MODEL", "Microphone Model Number");
      _translatedStringsFromMeterTags.Add("TAG_MIC_SENSITIVITY_DB", "Microphone Sensitivity (dB)");
      _translatedStringsFromMeterTags.Add("TAG_MIC_SENSITIVITY_MV", "Microphone Sensitivity (mV/Pa)");
      // The label "Time Hist Graph Metric1" has no space before the digit, unlike the meter name
      // "Time Hist Graph Metric 1". The two strings live in different tables and are never
      // compared.
      _translatedStringsFromMeterTags.Add("TAG_TH_METRIC_1", "Time Hist Graph Metric1");
      _translatedStringsFromMeterTags.Add("TAG_TH_METRIC_2", "Time Hist Graph Metric2");
      _translatedStringsFromMeterTags.Add("TAG_TH_GRAPH_UP_BOUND", "Time Hist Graph Upper Bound");
      _translatedStringsFromMeterTags.Add("TAG_TH_GRAPH_LOW_BOUND", "Time Hist Graph Lower Bound");
      _translatedStringsFromMeterTags.Add("TAG_DC_OUT_ENABLE", "DC Output Enable");
      _translatedStringsFromMeterTags.Add("TAG_DAC_OUT_ADJUST", "DAC Output Adjust");
      _translatedStringsFromMeterTags.Add("TAG_OBA_TIME_WT", "OBA Time wt");
      _translatedStringsFromMeterTags.Add("TAG_TIME_HIST_MIN_MAX", "Time Hist Min Max Enable");
      _translatedStringsFromMeterTags.Add("TAG_EXT_SHUTOFF_VOLT", "Ext Shutoff Volt");
      // The label equals one of the tag's two meter spellings, "Custom Mic Model Name", and not
      // the other, "Custom Mic Name".
      _translatedStringsFromMeterTags.Add("TAG_CUSTOM_MIC_NAME", "Custom Mic Model Name");
      _translatedStringsFromMeterTags.Add("TAG_CUSTOM_MIC_SENS_DB", "Custom Mic Sensitivity dB");
      _translatedStringsFromMeterTags.Add("TAG_CUSTOM_MIC_SENS_MV", "Custom Mic Sensitivity mV");
      _translatedStringsFromMeterTags.Add("TAG_CUSTOM_MIC_NOISE", "Custom Mic Self Noise");
      _translatedStringsFromMeterTags.Add("TAG_COLOR_SCHEME", "Color Scheme");
      _translatedStringsFromMeterTags.Add("TAG_PREAMP_HEATER_CONTROL", "Preamp Heater");
      // The labels read "Custom Report Flag n", a third wording next to the two meter spellings
      // "Customized Reports n" and "Custom Report Options n".
      _translatedStringsFromMeterTags.Add("TAG_REPORT_FLAGS0", "Custom Report Flag 0");
      _translatedStringsFromMeterTags.Add("TAG_REPORT_FLAGS1", "Custom Report Flag 1");
      _translatedStringsFromMeterTags.Add("TAG_REPORT_FLAGS2", "Custom Report Flag 2");
      _translatedStringsFromMeterTags.Add("TAG_REPORT_FLAGS3", "Custom Report Flag 3");
      _translatedStringsFromMeterTags.Add("TAG_REPORT_FLAGS4", "Custom Report Flag 4");
      _translatedStringsFromMeterTags.Add("TAG_REPORT_FLAGS5", "Custom Report Flag 5");
      _translatedStringsFromMeterTags.Add("TAG_REPORT_FLAGS6", "Custom Report Flag 6");
      _translatedStringsFromMeterTags.Add("TAG_REPORT_FLAGS7", "Custom Report Flag 7");
      _translatedStringsFromMeterTags.Add("TAG_BLE_CONTROL", "BLE Control");
      _translatedStringsFromMeterTags.Add("TAG_AIRPLANE_MODE", "Airplane Mode");
      // The sound recorder labels say "Audio" while the meter names say "SR".
      _translatedStringsFromMeterTags.Add("TAG_SOUND_RECORDER_SAMPLE_RATE", "Audio Sample Rate");
      _translatedStringsFromMeterTags.Add("TAG_SOUND_RECORDER_FORMAT", "Audio Compression");
      _translatedStringsFromMeterTags.Add("TAG_SR_GAIN", "Audio Gain");
      _translatedStringsFromMeterTags.Add("TAG_INTERVAL_TIME_SYNC", "Interval Clock Sync");
      _translatedStringsFromMeterTags.Add("TAG_CAL_CHECK_ENABLE", "Cal Check Enable");
      _translatedStringsFromMeterTags.Add("TAG_CAL_CHECK_TIME", "Cal Check Time");
      _translatedStringsFromMeterTags.Add("TAG_ROOMS_ENABLE", "Rooms Acoustics Enable");
      _translatedStringsFromMeterTags.Add("TAG_ROOMS_NC_ENABLE", "RA NC Enable");
      _translatedStringsFromMeterTags.Add("TAG_ROOMS_RC_ENABLE", "RA RC Enable");
      _translatedStringsFromMeterTags.Add("TAG_ROOMS_NR_ENABLE", "RA NR Enable");
      // The last label entry. TAG_BACK_ERASE_ENABLE maps to S242.
      _translatedStringsFromMeterTags.Add("TAG_BACK_ERASE_ENABLE", "Back Erase Enable");

      // Maps live-data property names to numeric ids. Several names may share one id, but each
      // name may appear only once.
      s_propertyToId.Add("ModelDesc", 1);
      s_propertyToId.Add("SerialNumber", 2);
      s_propertyToId.Add("FwVer", 3);
      s_propertyToId.Add("HardwareVersion", 4);
      s_propertyToId.Add("BattVolts", 5);
      // Separate from "EstRunTimeOff", which has id 154.
      s_propertyToId.Add("EstRunTime", 6);
      s_propertyToId.Add("FreeMem", 7);
      // Shares id 7 with FreeMem, so either name resolves to the same item.
      s_propertyToId.Add("EstMemRunTime", 7);  // This one was changed to conform to the TP since at the time some TP were not using "EstMemRunTime"
      s_propertyToId.Add("TotMem", 8);
      // Id 12 matches the number in GetModeCommand, "R12!Vb".
      s_propertyToId.Add("RunMode", 12);
      s_propertyToId.Add("Overload", 13);
      s_propertyToId.Add("MeterTime", 14);
      s_propertyToId.Add("StartTime", 15);
      s_propertyToId.Add("StopTime", 16);
      s_propertyToId.Add("RunTime", 17);
      s_propertyToId.Add("MotionPerc", 18);

      // Frequency weighting letters (s) and time weighting letters (i) used to build key names.
      // With A, C, Z and S, F, I, the loops add 3 × (5 + 3 × 7) = 78 keys, for example "LAeq",
      // "LCS", "LZFMax", "TAIMin" and "OverallLASeq".
      char[] s = { 'A', 'C', 'Z' };  // Cweighting support circa V2.10
      char[] i = { 'S', 'F', 'I' };
      foreach (char n in s)
      {
        // For n = 'C' this adds "LCeq" (9), "LCPeak" (11), "LCeqOverall" (19), "LCPeakMax" (24)
        // and "TCPeakMax" (25). That is five keys per weighting letter.
        s_propertyToId.Add("L" + n + "eq", 9);
        s_propertyToId.Add("L" + n + "Peak", 11);
        s_propertyToId.Add("L" + n + "eqOverall", 19);
        s_propertyToId.Add("L" + n + "PeakMax", 24);
        s_propertyToId.Add("T" + n + "PeakMax", 25);
        // Every key built in this inner loop contains the time letter, so it cannot collide with
        // the keys added in the outer loop. All keys of one pattern share a single id; for
        // example, all nine "L" + n + t forms map to 10.
        foreach (char t in i)
        {
          // For n = 'Z' and t = 'F' this adds "LZFeq" (116), "LZF" (10), "LZFMin" (20), "TZFMin"
          // (21), "LZFMax" (22), "TZFMax" (23) and "OverallLZFeq" (117).
          s_propertyToId.Add("L" + n + t + "eq", 116);
          s_propertyToId.Add("L" + n + t, 10);
          s_propertyToId.Add("L" + n + t + "Min", 20);
          s_propertyToId.Add("T" + n + t + "Min", 21);
          s_propertyToId.Add("L" + n + t + "Max", 22);
          s_propertyToId.Add("T" + n + t + "Max", 23);
          s_propertyToId.Add("OverallL" + n + t + "eq", 117);
        }
      }

      // Separate name from "LCeq", which the loop already added. Both map to id 9.
      s_propertyToId.Add("LCeq2", 9);
      // Count and duration alternate: Spl1 is 26 and 27, Spl2 is 28 and 29, and Peak1 to Peak3 run
      // from 30 to 35.
      s_propertyToId.Add("ExcdCountSpl1", 26);
      s_propertyToId.Add("ExcdDurSpl1", 27);
      s_propertyToId.Add("ExcdCountSpl2", 28);
      s_propertyToId.Add("ExcdDurSpl2", 29);
      s_propertyToId.Add("ExcdCountPeak1", 30);
      s_propertyToId.Add("ExcdDurPeak1", 31);
      s_propertyToId.Add("ExcdCountPeak2", 32);
      s_propertyToId.Add("ExcdDurPeak2", 33);
      s_propertyToId.Add("ExcdCountPeak3", 34);
      s_propertyToId.Add("ExcdDurPeak3", 35);
      // Six percentile ids, 119 to 124, written out by hand rather than generated from NumLn.
      s_propertyToId.Add("LnPercent1", 119);
      s_propertyToId.Add("LnPercent2", 120);
      s_propertyToId.Add("LnPercent3", 121);
      s_propertyToId.Add("LnPercent4", 122);
      s_propertyToId.Add("LnPercent5", 123);
      s_propertyToId.Add("LnPercent6", 124);
      // Sound exposure names take 42 through 48.
      s_propertyToId.Add("SEL", 42);
      s_propertyToId.Add("SELPa2h", 43);
      s_propertyToId.Add("SEL8Pa2h", 44);
      s_propertyToId.Add("SEL40Pa2h", 45);
      s_propertyToId.Add("SELPa2s", 46);
      s_propertyToId.Add("SEL8Pa2s", 47);
      s_propertyToId.Add("SEL40Pa2s", 48);
      // Each dose channel takes 7 consecutive ids starting at 49. Channel 1 gets 49 to 55 and
      // channel 4 (ii = 3) gets 70 to 76, so the next fixed id, 77, follows directly. Raising
      // NumVirtDos would overlap ids 77 and up.
      for (int ii = 0; ii < NumVirtDos; ii++)
      {
        // Channel numbers in the names start at 1 while ii starts at 0, giving "Dos1LAvg" through
        // "Dos4LAvg".
        s_propertyToId.Add("Dos" + (ii + 1) + "LAvg", 49 + ii * 7);
        // For ii = 1 the seven names are "Dos2LAvg" (56), "Dos2Twa" (57), "Dos2PTwa" (58),
        // "Dos2Lepd" (59), "Dos2PLepd" (60), "Dos2Dose" (61) and "Dos2PDose" (62).
        s_propertyToId.Add("Dos" + (ii + 1) + "Twa", 50 + ii * 7);
        s_propertyToId.Add("Dos" + (ii + 1) + "PTwa", 51 + ii * 7);
        s_propertyToId.Add("Dos" + (ii + 1) + "Lepd", 52 + ii * 7);
        s_propertyToId.Add("Dos" + (ii + 1) + "PLepd", 53 + ii * 7);
        s_propertyToId.Add("Dos" + (ii + 1) + "Dose", 54 + ii * 7);
        s_propertyToId.Add("Dos" + (ii + 1) + "PDose", 55 + ii * 7);
      }
      // The fixed ids resume at 77, directly after the last dose id, 76.
      s_propertyToId.Add("ObaLiveLeq", 77);
      s_propertyToId.Add("ObaMeasLeq", 78);
      s_propertyToId.Add("ObaLMax", 79);
      s_propertyToId.Add("ObaLMin", 80);
      s_propertyToId.Add("TimeHistRecords", 81);
      s_propertyToId.Add("BatteryPercent", 86);
      s_propertyToId.Add("BatteryCap", 87);
      s_propertyToId.Add("MeterCurrent", 88);
      s_propertyToId.Add("MeterAvgCurrent", 89);
      // Ids 90 to 94 match the numbers in the calibration read commands R90, R91, R92 and R93:94.
      s_propertyToId.Add("CalDelta", 90);
      s_propertyToId.Add("CalLevel", 91);
      s_propertyToId.Add("CalHistory", 92);
      s_propertyToId.Add("StoredCalRecords", 93);
      s_propertyToId.Add("CalHistoryNumber", 94);
      // Timer and alarm state ids run from 95 to 102.
      s_propertyToId.Add("TimerNextEventDate", 95);
      s_propertyToId.Add("TimeNextEventTime", 96);
      s_propertyToId.Add("MeasTimerRem", 97);
      s_propertyToId.Add("LowPower", 98);
      s_propertyToId.Add("Alarm1Units", 99);
      s_propertyToId.Add("Alarm1LED", 100);
      s_propertyToId.Add("Alarm2Units", 101);
      s_propertyToId.Add("Alarm2LED", 102);
      s_propertyToId.Add("ErrorFlags", 104);
      s_propertyToId.Add("AccelData", 105);
      s_propertyToId.Add("Indicators", 106);
      s_propertyToId.Add("FileCount", 107);
      s_propertyToId.Add("Temperature", 108);
      s_propertyToId.Add("AlertState", 109);
      s_propertyToId.Add("BleFwVer", 110);
      s_propertyToId.Add("CertDate", 111);
      s_propertyToId.Add("MfgDate", 112);
      s_propertyToId.Add("OptionFlags", 113);
      s_propertyToId.Add("CMinusAOverall", 114);
      // Day-night (125 to 127) and day-evening-night (128 to 131) values each take consecutive
      // ids.
      s_propertyToId.Add("LDN", 125);
      s_propertyToId.Add("LDN_Day", 126);
      s_propertyToId.Add("LDN_Night", 127);
      s_propertyToId.Add("LDEN", 128);
      s_propertyToId.Add("LDEN_Day", 129);
      s_propertyToId.Add("LDEN_Evening", 130);
      s_propertyToId.Add("LDEN_Night", 131);
      // Measurement history intervals, data and plot take 132 to 134.
      s_propertyToId.Add("MeasHistIntervals", 132);
      s_propertyToId.Add("MeasHistData", 133);
      s_propertyToId.Add("MeasHistPlot", 134);
      // Modem status names take 135 through 139.
      s_propertyToId.Add("ModemICCID", 135);
      s_propertyToId.Add("ModemIMEI", 136);
      s_propertyToId.Add("ModemConnected", 137);
      s_propertyToId.Add("ModemNetworkName", 138);
      s_propertyToId.Add("ModemBars", 139);
      s_propertyToId.Add("PauseTime", 140);
      s_propertyToId.Add("OverallGraphData", 141);
      // Underrange (142), NoiseFloor (143) and OverloadLevel (145) match their R commands.
      // OBAUnderrange (144) has no command constant here.
      s_propertyToId.Add("Underrange", 142);
      s_propertyToId.Add("NoiseFloor", 143);
      s_propertyToId.Add("OBAUnderrange", 144);
      s_propertyToId.Add("OverloadLevel", 145);
      s_propertyToId.Add("PreampType", 146);
      s_propertyToId.Add("FWDate", 147);
      s_propertyToId.Add("FWInstallDate", 148);
      // Shares id 149 with the key on the next line.
      s_propertyToId.Add("OverloadDuration", 149);
      s_propertyToId.Add("OverloadPercentRuntime", 149);
      // The trailing apostrophe makes this key distinct from "OverloadPercentRuntime", so both can
      // be added. This key maps to 17, the same id as "RunTime".
      s_propertyToId.Add("OverloadPercentRuntime'", 17);
      s_propertyToId.Add("OverloadCount", 150);
      s_propertyToId.Add("LiveGraphData", 151);
      s_propertyToId.Add("EstRunTimeOff", 154);
      s_propertyToId.Add("PreampDCV", 155);
      s_propertyToId.Add("FlashInstallError", 156);
      // Id 157 matches GetBatteryHealth, "R157".
      s_propertyToId.Add("BattHealth", 157);
      s_propertyToId.Add("RoomsData", 158);
      s_propertyToId.Add("LnConfig", 159);
      s_propertyToId.Add("BackEraseGraphData", 163);
      // The highest id added, 169. A new name may reuse an existing id, but not an existing name.
      s_propertyToId.Add("EffectivePrmSn", 169);
    }
  }
}
