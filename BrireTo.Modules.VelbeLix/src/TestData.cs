/*
 * Declares the fixed-layout structs and enums that describe an audiometer calibration test: its
 * setup, notes, results, sides and transducers. The structs use sequential layout, and every
 * string and array in them has a fixed marshaled size, so each struct marshals to the same number
 * of bytes every time. The flag enums pack several states into one integer.
 */
namespace BrireTo.Modules.VelbeLix;

using System;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

// 30 values maximum
[StructLayout( LayoutKind.Sequential )]
[Serializable]
public struct TestNoteData: ISupportByteArrayConversion
{
    /// <summary>
    /// ByValTStr stores the text inline in a 512-character buffer that includes the null
    /// terminator, so at most 511 characters survive and longer text is cut.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
    public string Comment;

    /// <summary>
    /// Each Bool marshals as 4 bytes, so this field is 120 bytes, and the array must hold exactly
    /// 30 elements when marshaled.
    /// </summary>
    [MarshalAs( UnmanagedType.ByValArray, ArraySubType = UnmanagedType.Bool, SizeConst = 30)]
    public Boolean[] Flags;
}

/// <summary>
/// Each side gets its own byte: left uses bits 0–7, right bits 8–15 and binaural bits 16–23. For
/// example, LeftPass|RightFail is 0x201, and 0x201 &amp; RightMask gives 0x200.
/// </summary>
[Flags]
public enum TestResult
{
    None = 0x0,
    LeftPass = 0x00000001,
    LeftFail = 0x00000002,
    LeftSelect = 0x00000004,
    LeftFuture = 0x00000008,
    LeftMask = 0x000000FF,
    RightPass = 0x00000100,
    RightFail = 0x00000200,
    RightSelect = 0x00000400,
    RightFuture = 0x00000800,
    RightMask = 0x0000FF00,
    BinauralPass = 0x00010000,
    BinauralFail = 0x00020000,
    BinauralSelect = 0x00040000,
    BinauralFuture = 0x00080000,
    BinauralMask = 0xFF0000,
};

/// <summary>
/// Bit n of each flag matches TestType value n; for example, Pulse is 4 there and 1&lt;&lt;4 = 0x10
/// here.
/// </summary>
[Flags]
public enum TestSelected
{
    None = 0x0,
    HarmonicDistortion = 0x00000001,
    Frequency = 0x00000002,
    HearingLevel = 0x00000004,
    Linearity = 0x00000008,
    Pulse = 0x00000010,
    CrossTalk = 0x00000020,
    FrequencyModulation = 0x00000040,
    NarrowBandLevel = 0x00000080,
    BroadBandNoise = 0x00000100,
    Speech = 0x00000200,
    SpeechDistortion = 0x00000400,
    FrequencyResponse = 0x00000800,
    MaskLinearity = 0x00001000,
    MicrophoneFrequencyResponse = 0x00002000,
};

/// <summary>
/// The nested info structs are stored inline, so their layouts add to this struct's fixed size.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
[Serializable]
public struct TestSetupData: ISupportByteArrayConversion
{
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 41)]
    public string              CalTechnician;

    public CustomerInfo        Customer;

    public SlmInfo             Slm;
    public PreampInfo          Preamp;

    /// <summary>
    /// Marshaling needs exactly 7 MicrophoneInfo entries, like the other ByValArray fields with
    /// their own counts.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
    public MicrophoneInfo [] Mic;

    public CalibratorInfo      Calibrator;
    public MastoidInfo         Mastoid;
    public AudiometerInfo      Audiometer;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 39, ArraySubType = UnmanagedType.Bool)]
    public Boolean[]            NotUsed_FreqsUsed;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
    public EarphoneInfo [] Phone;
    public VibratorInfo        Vibrator;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
    public SpeakerInfo [] Speaker;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
    public string              CalDueDate;      // mm/yy + null pad to even length

    public Int16                Channel;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
    public string              TestDate;       // mm/dd/yy + null pad to even length

    public Int16                Ver;

    public EnvironmentInfo     Environ;

}

public enum TestSide
{
    Left,
    Right,
    Binaural,
};

public enum TestStandard
{
    ANSI_S3_6_1996 =0,
    ANSI_S3_6_2004 = 1,
    ANSI_S3_6_2010 = 2
};

[Flags]
public enum TestStatus
{
    None = 0x0,
    Active = 0x00000001,
    NotUsedYet = 0x00000002,
    Finalized = 0x00000004,
    Legacy = 0x00000008,
    Started = 0x00000010,
    NotTested = 0x00000020,
    Normal = 0x00000040,
    LimitsViolated = 0x00000080
};

public enum TestSuiteType
{
    Audiometer = 0,
    Ambient = 1
};

public enum TestType   // realtime and cal test types
{
    HarmonicDistortion = 0,
    Frequency = 1,
    HearingLevel = 2,
    Linearity = 3,
    Pulse = 4,
    CrossTalk = 5,
    FrequencyModulation = 6,
    NarrowBandLevel = 7,
    BroadBandNoise = 8,
    Speech = 9,
    SpeechDistortion = 10,
    FrequencyResponse = 11,
    MaskLinearity = 12,
    MicrophoneFrequencyResponse = 13,
    /// <summary>
    /// Count is the number of real test types, 14, and matches the 14 flags in TestSelected.
    /// </summary>
    Count = 14
};

public enum TransTestSide
{
    SupraLeft = 0,
    SupraRight,
    InsertLeft,
    InsertRight,
    CircumLeft,
    CircumRight,
    Vibrator,
    SpeakerLeft,
    SpeakerRight,
    SpeakerBinaural,
    /// <summary>
    /// Count is 10, one for each transducer-and-side combination above it.
    /// </summary>
    Count
};

[StructLayout(LayoutKind.Sequential)]
public struct TransducerReceiverSetIdPair : ISupportByteArrayConversion
{
    /// <summary>
    /// Two Int64 fields in sequence give a 16-byte struct.
    /// </summary>
    public Int64 transducerId;
    public Int64 receiverSetId;
};

public enum TransducerType
{
    SupraAural = 0,
    Insert,
    CircumAural,
    Vibrator,
    Speaker,
    /// <summary>
    /// Count is 5 and comes before NA, so NA (6) is left out of the count.
    /// </summary>
    Count,
    NA
};

[StructLayout(LayoutKind.Sequential)]
[Serializable]
public struct VibratorInfo : ISupportByteArrayConversion
{
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 26)]
    public string   Manufacturer;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
    public string   Model;
    /// <summary>
    /// The 13-character buffer holds up to 12 characters plus the null terminator.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst=13)]
    public string   SerialNumber;
    public Int16       Coupler;
};
