/*
 * Defines the size constants, enumerations and fixed-layout structs that hold calibration
 * measurement records: equipment details, environment readings and per-test results. Every struct
 * uses sequential or explicit layout, and its MarshalAs sizes come from AuditConstants or from
 * enum Count members, so each struct has one fixed unmanaged size that Marshal can copy to and
 * from unmanaged memory. The per-test result structs sit inside CalData in arrays of
 * NUMTRANSDUCERS (5) entries. Equipment records share one overlaid EquipUnion inside EquipList.
 * Changing a constant, an enum Count or the order of fields changes the byte layout of every
 * struct that uses it.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.Modules.VelbeLix
{
  /// <summary>
  /// These sizes feed MarshalAs SizeConst arguments below, and attribute arguments must be
  /// compile-time constants. NUMTOTFREQS works out to 25 + 14 = 39, which matches FreqIndex.Count.
  /// </summary>
  public static class AuditConstants
  {
    public const int NUMAUDTESTS = 16;
    /// <summary>
    /// Sizes every per-transducer array in CalData. LegacyTransducerType has the same five members
    /// before Count, so its values 0 to 4 fit those indices. CrossTalkData uses 5 - 2 = 3.
    /// </summary>
    public const int NUMTRANSDUCERS = 5;
    public const int NUMLOWFREQS = 25;
    public const int NUMHIFREQS = 14;
    public const int NUMTOTFREQS = NUMLOWFREQS + NUMHIFREQS;
    public const int NUM3RDOCTFREQS = 33;
    /// <summary>
    /// T_NUMTESTS (15) equals LegacyTestType.Count and NUMAUDTESTS - 1, which is the length of
    /// ReportOptionsInfo.IncludeTests.
    /// </summary>
    public const int T_NUMTESTS = 15;
    public const int NUMLINLEVELS = 141;
    public const int NUMSPEECHTESTS = 5;
  }

  #region --- Enums ---

  public enum ImageType
  {
    Signature,
    Logo
  };
  /// <summary>
  /// The order differs from LegacyEquipmentType, so a numeric cast between the two gives the wrong
  /// item: legacy Calibrator is 0, and 0 casts to Meter here. Count is 12, one past Speaker.
  /// </summary>
  public enum EquipmentType
  {
    Meter, // Sound Level Meter
    Preamp,
    Mastoid,
    Coupler,
    Microphone,
    Calibrator,
    Audiometer,
    SupraEarphone,
    InsertEarphone,
    CircumEarphone,
    Vibrator,
    Speaker,
    Count
  };
  /// <summary>
  /// Unlike EquipmentType, this enum has a Technician entry and a single Earphone entry where
  /// EquipmentType has three earphone kinds.
  /// </summary>
  public enum LegacyEquipmentType
  {
    Calibrator,
    Meter,
    Earphone,
    Microphone,
    Audiometer,
    Speaker,
    Vibrator,
    Mastoid,
    Technician,
    Preamp,
    Count
  };
 public enum ProviderType
  {
    Jet,
    Ace
  };
  /// <summary>
  /// LegacyIncidenceAngle is only used for Record.IncidenceAngle, as 0, 1 and 2
  /// </summary>
  public enum LegacyIncidenceAngle
  {
    /// <summary>
    /// The values are positions, not degrees. Converting to IncidenceAngle needs an explicit
    /// mapping, because a plain cast of Degrees45 gives 1, not 45.
    /// </summary>
    Degrees0,
    Degrees45,
    Degrees90
  };

  /// <summary>
  /// IncidenceAngle is used inside of Audiometry with its real measurements.
  /// When interacting with Record classes, it must be the LegacyIncidenceAngle values.
  /// </summary>
  public enum IncidenceAngle
  {
    Zero = 0,
    FortyFive = 45,
    Ninety = 90
  };
  /// <summary>
  /// Fifteen members come before Count, so Count equals T_NUMTESTS and NUMAUDTESTS - 1.
  /// </summary>
  public enum LegacyTestType
  {
    HearingLevel,
    Frequency,
    Linearity,
    HarmonicDistortion,
    Pulse,
    CrossTalk,
    FrequencyModulation,
    NarrowBandLevel,
    BroadBandNoise,
    Speech,
    SpeechDistortion,
    FrequencyResponse,
    MaskLinearity,
    MicrophoneFrequencyResponse,
    DisplayRETSPLMessage,
    Count
  };
  public enum TestDataType
  {
    HearingLevel,
    FrequencyAccuracy,
    FrequencyModulation,
    NarrowBand
  };
  /// <summary>
  /// The five members before Count match NUMSPEECHTESTS, the length of SpeechData.MeasuredSpl.
  /// SpeechDistortionData keeps one fewer entry.
  /// </summary>
  public enum SpeechTestType
  {
    Mic,
    ExternalA,
    ExternalB,
    Noise,
    White,
    Count
  }; // Count is for array sizing
  /// <summary>
  /// Count (3) sizes BroadBandData.SplAt1000Hz, so adding a source here grows that struct's
  /// marshaled layout.
  /// </summary>
  public enum BroadBandNoiseSource
  {
    WhiteNoise,
    ExternalA,
    ExternalB,
    Count
  }
  public enum BroadBandDataType
  {
    Analog,
    Analog1000Hz,
    Fft
  }
  public enum FrequencyRange
  {
    None,
    F125,
    F250,
    F500
  };
  public enum LegacyTransducerType
  {
    SupraAural,
    Vibrator, // Bone Conductor
    Speaker, // SRT tests
    Insert,
    CircumAural,
    Count
  }
  public enum LevelLimitType
  {
    Uncovered,
    Supra,
    Insert,
    Osha,
    Custom,
    Count,
  }
  /// <summary>
  /// None is 0 and C201 is 6, so Count is 7. CouplerType, by contrast, ends at Count 6.
  /// </summary>
  public enum LegacyCouplerType
  {
    None,
    C318, // ANSI1
    C9A, // ANSI2 Same as HDC-1 (8/28/2017)
    C711, // ANSI3
    CHA1, // ANSI4
    CHA2, // ANSI5
    C201, // ANSI6
    Count
  }
  /// <summary>
  /// NBS9A and IEC711 are aliases, not new values: they take the numbers of IEC60318_3 (2) and
  /// IEC60318_4 (3). C# allows this even though those members are declared later. Because several
  /// names share 2 and 3, ToString on those values may return either name. Count is 6, one past
  /// HA2.
  /// </summary>
  public enum CouplerType
  {
    None = 0,
    IEC60318_1 = 1,// Ear simulator
    NBS9A = IEC60318_3,	// National Bureau of Standards 9A (IEC 60126)
    IEC60318_3 = 2,
    IEC711 = IEC60318_4,	// IEC 60711
    IEC60318_4 = 3,
    HA1 = 4,
    HA2 = 5,
    Count
  }
  public enum EarphoneType
  {
    SupraAural,
    Insert,
    CircumAural,
    Count
  }
  /// <summary>
  /// Indexes the 39-element NUMTOTFREQS arrays, and Count is 39. The first NUMLOWFREQS entries run
  /// from F31_5 (0) to F8000 (24). The remaining NUMHIFREQS entries run from F9000 (25) to F20000
  /// (38).
  /// </summary>
  public enum FreqIndex
  {
    F31_5 = 0,
    F63,
    F120,
    F160,
    F200,
    F250,
    F315,
    F400,
    F500,
    F630,
    F750,
    F800,
    F1000,
    F1250,
    F1500,
    F1600,
    F2000,
    F2500,
    F3000,
    F3150,
    F4000,
    F5000,
    F6000,
    F6300,
    F8000,
    F9000,
    F10000,
    F11000,
    F11200,
    F12000,
    F12500,
    F13000,
    F14000,
    F15000,
    F16000,
    F17000,
    F18000,
    F19000,
    F20000,
    Count
  };
  /// <summary>
  /// This is not a zero-based range: Fail is -1 and NA is 99, so these values cannot be used as
  /// array indices. default(LegacyTestResult) is NotTested.
  /// </summary>
  public enum LegacyTestResult
  {
    Fail = -1,
    NotTested = 0,
    Pass = 1,
    Selected = 2,
    NA = 99
  }; // Test Results

  /// <summary>
  /// Under Flags, Superceeded (3) sets the same bits as InActive|Updated, and Removed (5) sets the
  /// same bits as InActive|User. A HasFlag(InActive) test is therefore true for both.
  /// HasFlag(Active) is true for every value because Active is 0. Legacy and UnderBench are single
  /// bits that can combine with the others.
  /// </summary>
  [Flags]
  public enum RecordStatus
  {
    Active = 0,
    InActive = 1,
    Updated = 2,
    Superceeded = 3,
    User  = 4,
    Removed = 5,
    Legacy = 8,
    UnderBench = 16,
  }

  #endregion // ENUMS

  #region --- Structs ---

  // For Draw Accuracy and Modulation
  [StructLayout(LayoutKind.Sequential)]
  [Serializable]
  public struct HearingLevelData : ISupportByteArrayConversion
  {
    /// <summary>
    /// Each ByValArray is copied inline with exactly SizeConst elements. An array of any other
    /// length makes Marshal.StructureToPtr throw, so all 39 slots must exist, one per FreqIndex
    /// value.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTOTFREQS, ArraySubType = UnmanagedType.R4)]
    public float[] Frequency;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTOTFREQS, ArraySubType = UnmanagedType.R4)]
    public float[] MeasuredSpl;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTOTFREQS, ArraySubType = UnmanagedType.I2 )]
    public short[] SelectedHL;
    /// <summary>
    /// Forehead marshals as one byte here. SpeechData and NarrowBandData marshal Forehead as a
    /// four-byte BOOL, so the three structs do not share a layout at this field.
    /// </summary>
    [MarshalAs(UnmanagedType.U1)]
    public bool Forehead;
    public short IncidenceAngle;
    /// <summary>
    /// UnmanagedType.Bool is the four-byte Win32 BOOL, so this flag takes four bytes, not one.
    /// </summary>
    [MarshalAs(UnmanagedType.Bool)]
    public bool Binaural;
  } // HearingLevelData

  [StructLayout(LayoutKind.Sequential)]
  [Serializable]
  public struct SpeechData : ISupportByteArrayConversion
  {
    public float SelectedHL;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMSPEECHTESTS, ArraySubType = UnmanagedType.R4)]
    public float[] MeasuredSpl;
    public float NotUsed_LevelAt1000Hz;    // Not currently used.  dB level at 1000Hz for this test.
    [MarshalAs(UnmanagedType.Bool)]
    public bool Forehead;
    public short IncidenceAngle;
    [MarshalAs(UnmanagedType.Bool)]
    public bool Binaural;
  }; // SpeechData
  [StructLayout(LayoutKind.Sequential)]
  [Serializable]
  public struct SpeechDistortionData : ISupportByteArrayConversion
  {
    /// <summary>
    /// NUMSPEECHTESTS - 1 gives 4 entries per array, one fewer than SpeechData.MeasuredSpl.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMSPEECHTESTS - 1, ArraySubType = UnmanagedType.R4)]
    public float[] FundamentalLevel;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMSPEECHTESTS - 1, ArraySubType = UnmanagedType.R4)]
    public float[] Harmonic2;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMSPEECHTESTS - 1, ArraySubType = UnmanagedType.R4)]
    public float[] Harmonic3;
  }; // SpeechDistortionData
  // For Draw Linearity and Distortion
  [StructLayout(LayoutKind.Sequential)]
  [Serializable]
  public struct LinearityData : ISupportByteArrayConversion
  {
    public float AcumError;
    public float Frequency;
    /// <summary>
    /// The short fields sit between floats, so sequential layout pads two bytes after MaxLevel
    /// before NoiseFloor. The marshaled size is larger than the field sizes added together.
    /// </summary>
    public short MaxLevel;
    public float NoiseFloor;
    /// <summary>
    /// Holds exactly NUMLINLEVELS (141) floats.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMLINLEVELS, ArraySubType = UnmanagedType.R4)]
    public float[] MeasuredSpl;
    public short TestType;
    public short dBstep;
  } // LinearityData
  [StructLayout(LayoutKind.Sequential)]
  [Serializable]
  public struct DistortionData : ISupportByteArrayConversion
  {
    /// <summary>
    /// Seven arrays of NUMLOWFREQS (25) floats, parallel by index, so all seven have to be
    /// allocated at full length together.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMLOWFREQS, ArraySubType = UnmanagedType.R4)]
    public float[] FundamentalFreq;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMLOWFREQS, ArraySubType = UnmanagedType.R4)]
    public float[] FundamentalLevel;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMLOWFREQS, ArraySubType = UnmanagedType.R4)]
    public float[] Harmonic2;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMLOWFREQS, ArraySubType = UnmanagedType.R4)]
    public float[] Harmonic3;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMLOWFREQS, ArraySubType = UnmanagedType.R4)]
    public float[] Harmonic4;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMLOWFREQS, ArraySubType = UnmanagedType.R4)]
    public float[] Harmonic5;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMLOWFREQS, ArraySubType = UnmanagedType.R4)]
    public float[] THDpercent;
  } // DistortionData

  // For Draw Pulse
  [StructLayout(LayoutKind.Sequential)]
  [Serializable]
  public struct PulseData : ISupportByteArrayConversion
  {
    public float RiseTime;
    public float FallTime;
    public float OnTime;
    public float OffTime;
    public float PlateauTime;
    public float Overshoot;
    public float Level;
    public int SetNumber;
    public short Flag0;
    public short Flag1;
  } // PulseData

  // For Draw CrossTalk
  [StructLayout(LayoutKind.Sequential)]
  [Serializable]
  public struct CrossTalkData : ISupportByteArrayConversion
  {
    public float Frequency;
    /// <summary>
    /// Three floats each (NUMTRANSDUCERS - 2) for ToneOn and ToneOff.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTRANSDUCERS - 2, ArraySubType = UnmanagedType.R4)]
    public float[] ToneOn;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTRANSDUCERS - 2, ArraySubType = UnmanagedType.R4)]
    public float[] ToneOff;
  } // CrossTalkData

  // For Draw Frequency Modulation
  [StructLayout(LayoutKind.Sequential)]
  [Serializable]
  public struct FreqModulationData : ISupportByteArrayConversion
  {
    /// <summary>
    /// Four float arrays and two short arrays, all 39 long and parallel by FreqIndex position.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTOTFREQS, ArraySubType = UnmanagedType.R4)]
    public float[] Frequency;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTOTFREQS, ArraySubType = UnmanagedType.R4)]
    public float[] ModulationRate;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTOTFREQS, ArraySubType = UnmanagedType.R4)]
    public float[] MinFrequency;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTOTFREQS, ArraySubType = UnmanagedType.R4)]
    public float[] MaxFrequency;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTOTFREQS, ArraySubType = UnmanagedType.I2)]
    public short[] Flag0;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTOTFREQS, ArraySubType = UnmanagedType.I2)]
    public short[] Flag1;
  } // FreqModulationData

  // For Narrow Band Levels
  [StructLayout(LayoutKind.Sequential)]
  [Serializable]
  public struct NarrowBandData : ISupportByteArrayConversion
  {
    // [NUMTOTFREQS]
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTOTFREQS, ArraySubType = UnmanagedType.R4)]
    public float[] MeasuredSpl;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTOTFREQS, ArraySubType = UnmanagedType.I2 )]
    public short[] SelectedHL;
    [MarshalAs(UnmanagedType.Bool)]
    public bool Forehead;
    public short IncidenceAngle;
    [MarshalAs(UnmanagedType.Bool)]
    public bool Binaural;
  } // NarrowBandData

  // For Broad Band Levels
  [StructLayout(LayoutKind.Sequential)]
  [Serializable]
  public struct BroadBandData : ISupportByteArrayConversion
  {
    /// <summary>
    /// Length comes from BroadBandNoiseSource.Count (3), so there is one slot per source value.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = (int)BroadBandNoiseSource.Count, ArraySubType = UnmanagedType.R4 )]
    public float[] SplAt1000Hz;
    public int SelectedHL;
    public byte Is1000Hz;
    /// <summary>
    /// Fixed at 1203 floats, which is 4812 bytes. That makes BroadBandData the largest block inside
    /// CalData.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1203, ArraySubType = UnmanagedType.R4)]
    public float[] FFTData;
  } // BroadBandData

  [StructLayout(LayoutKind.Sequential)]
  [Serializable]
  public struct CustomerInfo : ISupportByteArrayConversion
  {
    /// <summary>
    /// ByValTStr with SizeConst 41 reserves 41 characters including the terminating null, so at
    /// most 40 characters come back. Longer strings are cut off when marshaled. With the default
    /// Ansi charset each field takes 41 bytes.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 41)]
    public string Name;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 41)]
    public string Location1;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 41)]
    public string Location2;
  } // CustomerInfo

  [StructLayout(LayoutKind.Sequential)]
  [Serializable]
  public struct ReportOptionsInfo : ISupportByteArrayConversion
  {
    /// <summary>
    /// Fifteen four-byte BOOLs, one for each LegacyTestType member before Count.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMAUDTESTS - 1, ArraySubType = UnmanagedType.Bool)]
    public bool[] IncludeTests;
  } // ReportOptionsInfo

  [StructLayout(LayoutKind.Sequential)]
  [Serializable]
  public struct PreferencesData : ISupportByteArrayConversion
  {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 41)]
    public string OrganizationName;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 41)]
    public string Header1;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 41)]
    public string Header2;

    // What hardware the computer is attached to
    public short SlmComPort;
    /// <summary>
    /// C# long is 64-bit, so each baud field marshals as eight bytes. Under default packing it is
    /// aligned to an eight-byte boundary after the two-byte port, which leaves padding between
    /// them.
    /// </summary>
    public long SlmComBaud;
    public short AudComPort;
    public long AudComBaud;
  } // PreferencesData

  [StructLayout(LayoutKind.Sequential)]
  [Serializable]
  public struct SlmInfo : ISupportByteArrayConversion
  {
    /// <summary>
    /// The widths 13, 26, 16 and 13 each include the terminator. Six equipment structs open with
    /// CalDueDate, Manufacturer, Model and SerialNumber at these widths in this order, so inside
    /// EquipUnion those four fields share offsets across them.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
    public string CalDueDate;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 26)]
    public string Manufacturer;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
    public string Model;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
    public string SerialNumber;
  } // SlmInfo

  [StructLayout(LayoutKind.Sequential)]
  [Serializable]
  public struct PreampInfo : ISupportByteArrayConversion
  {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
    public string CalDueDate;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 26)]
    public string Manufacturer;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
    public string Model;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
    public string SerialNumber;
  } // PreampInfo

  [StructLayout(LayoutKind.Sequential)]
  [Serializable]
  public struct AudiometerInfo : ISupportByteArrayConversion
  {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
    public string CalDueDate;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 26)]
    public string Manufacturer;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
    public string Model;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
    public string SerialNumber;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 11)]
    public string Type;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
    public string InventoryNumber;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
    public string LastCalDate;
    /// <summary>
    /// A two-byte short, placed between string buffers and bool arrays, so its offset depends on
    /// every string width above it.
    /// </summary>
    public short NumberOfChannels;
    /// <summary>
    /// Ten four-byte BOOLs, set by ArraySubType Bool.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10, ArraySubType = UnmanagedType.Bool)]
    public bool[] Options;
    /// <summary>
    /// Thirty-nine BOOLs, one per FreqIndex value.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTOTFREQS, ArraySubType = UnmanagedType.Bool)]
    public bool[] FreqsAvail;
    public float FmModRate;
    public float FmDeviation;
  } // AudiometerInfo

  [StructLayout(LayoutKind.Sequential)]
  [Serializable]
  public struct EarphoneInfo : ISupportByteArrayConversion
  {
    /// <summary>
    /// This struct starts with Manufacturer rather than CalDueDate. Inside EquipUnion its fields
    /// therefore do not line up with the structs that begin with CalDueDate.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 26)]
    public string Manufacturer;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
    public string SerialNumberL;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
    public string SerialNumberR;
    public short Type;
    public short Coupler;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTOTFREQS, ArraySubType = UnmanagedType.R4)]
    public float[] Reference;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
    public string Model;
    /// <summary>
    /// U1 keeps this flag at one byte.
    /// </summary>
    [MarshalAs(UnmanagedType.U1)]
    public bool bIsPredefined;
  }

  [StructLayout(LayoutKind.Sequential)]
  [Serializable]
  public struct MicrophoneInfo : ISupportByteArrayConversion
  {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
    public string CalDueDate;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 26)]
    public string Manufacturer;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
    public string Model;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
    public string SerialNumber;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTOTFREQS, ArraySubType = UnmanagedType.R4)]
    public float[] Response;
    public float Sensitivity;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 14, ArraySubType = UnmanagedType.R4)]
    public float[] GridCorrection;
  } // MicrophoneInfo : ISupportByteArrayConversion

  [StructLayout(LayoutKind.Sequential)]
  [Serializable]
  public struct MastoidInfo : ISupportByteArrayConversion
  {

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
    public string CalDueDate;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 26)]
    public string Manufacturer;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
    public string Model;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
    public string SerialNumber;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTOTFREQS, ArraySubType = UnmanagedType.R4)]
    public float[] Response;
    public float Sensitivity;
    /// <summary>
    /// Embeds a whole MicrophoneInfo by value, so its layout is inlined here. Any change to
    /// MicrophoneInfo shifts the offsets of _318Response and _201Response.
    /// </summary>
    public MicrophoneInfo CalMic;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTOTFREQS, ArraySubType = UnmanagedType.R4)]
    public float[] _318Response;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTOTFREQS, ArraySubType = UnmanagedType.R4)]
    public float[] _201Response;
  } // MastoidInfo

  [StructLayout(LayoutKind.Sequential)]
  [Serializable]
  public struct CalibratorInfo : ISupportByteArrayConversion
  {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
    public string CalDueDate;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 26)]
    public string Manufacturer;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
    public string Model;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
    public string SerialNumber;
    public float Frequency;
    public float Level;
  } // CalibratorInfo

  [StructLayout(LayoutKind.Sequential)]
  [Serializable]
  public struct SpeakerInfo : ISupportByteArrayConversion
  {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 26)]
    public string Manufacturer;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
    public string Model;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
    public string SerialNumber;
  } // SpeakerInfo

  /// <summary>
  /// Explicit layout with every member at offset 0, so all members overlay the same bytes. Writing
  /// one member overwrites the others, and the union is as large as its largest member. Nothing in
  /// the union records which member holds valid data; EquipList carries an int Type next to it.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public struct EquipUnion : ISupportByteArrayConversion
  {
    [FieldOffset(0)]
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 41)]
    public string CalTechnician;

    [FieldOffset(0)]
    public CalibratorInfo Calibrator;

    [FieldOffset(0)]
    public SlmInfo Slm;

    [FieldOffset(0)]
    public PreampInfo Preamp;

    [FieldOffset(0)]
    public EarphoneInfo Phone;

    [FieldOffset(0)]
    public MicrophoneInfo Mic;

    [FieldOffset(0)]
    public AudiometerInfo Audiometer;

    [FieldOffset(0)]
    public SpeakerInfo Speaker;

    [FieldOffset(0)]
    public VibratorInfo Vibrator;

    [FieldOffset(0)]
    public MastoidInfo Mastoid;
  }

  /// <summary>
  /// Type and NextEquip are plain ints, with no enum type attached to them here.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  [Serializable]
  public struct EquipList : ISupportByteArrayConversion
  {
    public int Type;
    public int NextEquip;
    public EquipUnion Equip;
  } // EquipList

  [StructLayout(LayoutKind.Sequential)]
  [Serializable]
  public struct EnvironmentInfo : ISupportByteArrayConversion
  {
    /// <summary>
    /// The short Humidity between two floats leaves two bytes of padding before Pressure under
    /// sequential layout.
    /// </summary>
    public float Temperature;
    public short Humidity;
    public float Pressure;
  } // EnvironmentInfo

  // Results of tests for Auditometry application
  [StructLayout(LayoutKind.Sequential)]
  [Serializable]
  public struct CalData : ISupportByteArrayConversion
  {
    public int TestID;

    /// <summary>
    /// One flat block of NUMAUDTESTS × NUMTRANSDUCERS = 80 ints.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMAUDTESTS * AuditConstants.NUMTRANSDUCERS, ArraySubType = UnmanagedType.I4)]
    public int[] TestResults;
    public TestSetupData Setup;
    // Since arrays of structs and types require a separate attribute, statically declare

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTRANSDUCERS)]
    public HearingLevelData[] HLfreq;
    /// <summary>
    /// Arrays of structs marshal as five embedded copies each. A new HearingLevelData leaves its
    /// own arrays null, so each element needs every inner array allocated at full length before
    /// marshaling.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTRANSDUCERS)]
    public HearingLevelData[] HLfreqR;
    /// <summary>
    /// A single instance next to the arrays of five. NarrowBandB and SpeechB follow the same
    /// pattern.
    /// </summary>
    public HearingLevelData HLfreqB;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTRANSDUCERS)]
    public LinearityData[] Linearity;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTRANSDUCERS)]
    public LinearityData[] LinearityR;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTRANSDUCERS)]
    public DistortionData[] Distortion;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTRANSDUCERS)]
    public DistortionData[] DistortionR;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTRANSDUCERS)]
    public PulseData[] Pulse;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTRANSDUCERS)]
    public CrossTalkData[] CrossTalk;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTRANSDUCERS)]
    public FreqModulationData[] FreqMod;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTRANSDUCERS)]
    public FreqModulationData[] FreqModR;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTRANSDUCERS)]
    public NarrowBandData[] NarrowBand;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTRANSDUCERS)]
    public NarrowBandData[] NarrowBandR;
    public NarrowBandData NarrowBandB;
    /// <summary>
    /// The two BroadBand arrays together hold ten BroadBandData copies. That is 10 × 1203 FFT
    /// floats, about 48 KB of CalData's marshaled size.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTRANSDUCERS)]
    public BroadBandData[] BroadBand;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTRANSDUCERS)]
    public BroadBandData[] BroadBandR;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTRANSDUCERS)]
    public SpeechData[] Speech;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTRANSDUCERS)]
    public SpeechData[] SpeechR;
    public SpeechData SpeechB;
    public TestNoteData Notes;
  }; // CalData
  #endregion // STRUCTS
}
