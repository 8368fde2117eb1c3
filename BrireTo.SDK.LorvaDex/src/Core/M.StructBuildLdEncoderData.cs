/*
 * Describes the manifest block and the measurement-history record as sequential structs whose
 * field order is their byte order. A manifest is a file info header and a block header, then one
 * ManifestEntrySpartan_t per file section, then a footer; each entry is tagged with FileSection to
 * name its section. The V1 manifest has five entries, and the later one adds a measurement-history
 * entry. MeasHistSpartanV2_t nests a data block inside a record block.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

// ReSharper disable BuiltInTypeReferenceStyle
// ReSharper disable InconsistentNaming
namespace BrireTo.SDK.LorvaDex.Core;

[Serializable]
[StructLayout(LayoutKind.Sequential)]
public struct ManifestBlockSpartanV1_t : ISupportByteArrayConversion
{
    public FileInfoHeaderSpartan_t manifestHeader;
    public BlockHeaderSpartan_t blockHeader;
    [FileSection(Section = SpartanFileBlock.Overall)]
    public ManifestEntrySpartan_t overallManifestEntry;
    [FileSection(Section = SpartanFileBlock.SessionLog)]
    public ManifestEntrySpartan_t sessionLogManifestEntry;
    [FileSection(Section = SpartanFileBlock.Note)]
    public ManifestEntrySpartan_t notesManifestEntry;
    [FileSection(Section = SpartanFileBlock.TimeHistory)]
    public ManifestEntrySpartan_t timeHistManifestEntry;
    [FileSection(Section = SpartanFileBlock.SoundRecords)]
    public ManifestEntrySpartan_t soundRecordsManifestEntry;
    public BlockFooterSpartan_t blockFooter;
}

[Serializable]
[StructLayout(LayoutKind.Sequential)]
public struct ManifestBlockSpartan_t : ISupportByteArrayConversion
{
    public FileInfoHeaderSpartan_t manifestHeader;
    public BlockHeaderSpartan_t blockHeader;
    [FileSection(Section = SpartanFileBlock.Overall)]
    public ManifestEntrySpartan_t overallManifestEntry;
    [FileSection(Section = SpartanFileBlock.SessionLog)]
    public ManifestEntrySpartan_t sessionLogManifestEntry;
    [FileSection(Section = SpartanFileBlock.Note)]
    public ManifestEntrySpartan_t notesManifestEntry;
    [FileSection(Section = SpartanFileBlock.TimeHistory)]
    public ManifestEntrySpartan_t timeHistManifestEntry;
    [FileSection(Section = SpartanFileBlock.SoundRecords)]
    public ManifestEntrySpartan_t soundRecordsManifestEntry;
    /// <summary>
    /// This entry sits after the sound-records entry, so the first five entries line up with the V1
    /// layout. Only the footer moves later, by one entry.
    /// </summary>
    [FileSection(Section = SpartanFileBlock.MeasHist)]
    public ManifestEntrySpartan_t measHistManifestEntry;
    public BlockFooterSpartan_t blockFooter;
}

/// <summary>
/// Pack=4 caps field alignment at four bytes.
/// </summary>
[Serializable]
[StructLayout(LayoutKind.Sequential, Pack=4)]
public struct MeasAnyDataSpartan_t : ISupportByteArrayConversion
{
    public uint flags;
    public float runtime;
    public float pausetime;
    public uint starttime;
    public uint endtime;
    public uint count;
    public OverloadSpartan_t overloads;
    /// <summary>
    /// ByValArray embeds exactly 120 floats inline in the struct rather than as a reference.
    /// allData below embeds exactly three DetectorTs2_t the same way.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 120)]
    public float[] profile;
    public uint time_hist_record;
    public uint sound_record;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
    public DetectorTs2_t[] allData;
}

[Serializable]
[StructLayout(LayoutKind.Sequential, Pack=4)]
public struct MeasHistSpartanV2_t : ISupportByteArrayConversion
{
    /// <summary>
    /// The headers open the outer record and then the inner data, and the footers close them in
    /// reverse order, so the data block sits wholly inside the record block.
    /// </summary>
    public BlockHeaderSpartan_t measRecordHeader;
    public BlockHeaderSpartan_t measAnyDataHeader;
    public MeasAnyDataSpartan_t measAnyData;
    public BlockFooterSpartan_t measAnyDataFooter;
    public BlockFooterSpartan_t measRecordFooter;
}
