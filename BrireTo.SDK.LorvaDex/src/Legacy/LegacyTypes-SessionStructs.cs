/*
 * Declares fixed-layout records that convert to and from raw bytes: a measurement-properties file
 * that pairs a file header with its bare properties, a block header followed by a 16-character
 * name, and a table of noise-floor and under-range limits.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

[Serializable]
public struct MeasPropFile_t {
    public FileInfoHeader_t FileInfo;
    public BareMeasPropFile_t BareMeasProps;
}

[Serializable]
public struct PropertyHeaderBlock_t : ISupportByteArrayConversion {
    public BlockHeader_t BlockHead;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
    public string name;
}

/// <summary>
/// The offsets add up to 428 bytes, because the last 36-float array starts at 284 and 284 + 36 × 4
/// = 428, which is the size LegacyStructSize gives Noisefloor_t; changing any array length breaks
/// that match.
/// </summary>
[Serializable]
public unsafe struct Noisefloor_t : ISupportByteArrayConversion {
    public ushort PreampType;                               // 0
    public ushort Weighting;                                // 2
    public float fOverload;                                 // 4
    public fixed float fUnderRangeLimitsRms[3];             // 8
    public fixed float fUnderRangeLimitsPeak[3];            // 20
    public fixed float fUnderNoiseFloor[3];                 // 32
    public fixed float fUnderRangeLimitsOctave[12];         // 44
    public fixed float fUnderRangeLimitsThirdOctave[36];    // 92
    public fixed float fUnderNoiseFloorOctave[12];          // 236
    public fixed float fUnderNoiseFloorThirdOctave[36];     // 284 end
}
