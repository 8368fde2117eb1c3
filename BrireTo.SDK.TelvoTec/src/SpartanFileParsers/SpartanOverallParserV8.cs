/*
 * Reads the Overall section of a Spartan data file from a stream into a SpartanRecord, walking it
 * as a run of tagged blocks that each have a header, a body and a CRC-checked footer. Parse seeks
 * to the manifest offset, reads the file header, then loops header by header and hands each known
 * tag to a private block parser. Each block parser reads its body into one shared byte buffer,
 * decodes it, checks the footer CRC, copies values onto the record and returns an updated success
 * count. Most block parsers also keep their header, body and footer in the _overallFile mirror,
 * and the post-cal parser reads the pre-cal values back from it, so block order in the stream
 * matters. Failures add a message to the record's Issues and set a flag in the returned
 * ParseError, and the final success count decides between Success, ParseError and CriticalError.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.ZennoFenStd;
using BrireTo.SDK.TelvoTec.Utilities;

namespace BrireTo.SDK.TelvoTec.SpartanFileParsers;

/// <summary>
/// Tags this parser for the Overall section and for the twelve block versions Overall8 through
/// Overall19; Parse itself branches on whatever version it is given, and its checks also name
/// versions below Overall8 and Overall738.
/// </summary>
[FileVersion(Version = SpartanFileBlockVersion.Overall8)]
[FileVersion(Version = SpartanFileBlockVersion.Overall9)]
[FileVersion(Version = SpartanFileBlockVersion.Overall10)]
[FileVersion(Version = SpartanFileBlockVersion.Overall11)]
[FileVersion(Version = SpartanFileBlockVersion.Overall12)]
[FileVersion(Version = SpartanFileBlockVersion.Overall13)]
[FileVersion(Version = SpartanFileBlockVersion.Overall14)]
[FileVersion(Version = SpartanFileBlockVersion.Overall15)]
[FileVersion(Version = SpartanFileBlockVersion.Overall16)]
[FileVersion(Version = SpartanFileBlockVersion.Overall17)]
[FileVersion(Version = SpartanFileBlockVersion.Overall18)]
[FileVersion(Version = SpartanFileBlockVersion.Overall19)]
[FileSection(Section = SpartanFileBlock.Overall)]
public class SpartanOverallParserV8 : SpartanOverallParserBase
{
    /// <summary>
    /// Mirror of the whole Overall section. Parse rebuilds it at the start of each call, and the
    /// block parsers fill in the header, body and footer of the blocks they read. ParsePostCal
    /// reads the pre-cal sensitivity back from it, and the default branch of the tag switch uses
    /// the size of its device-info footer field.
    /// </summary>
    OverallDataFileSpartan_t _overallFile;
    /// <summary>
    /// Holds blocks decoded with the older layouts. Only the overall-data, measurement-settings,
    /// system-settings and device-info parsers write it, and only on their older-version paths;
    /// Parse does not reset it between calls.
    /// </summary>
    OverallDataFileSpartanV7_t _overallV7;
    /// <summary>
    /// True when the block version is below Overall8 or equals Overall738. It is set at the start
    /// of Parse and read by the system-settings, device-info and measurement-settings parsers.
    /// </summary>
    bool _is730DataFile;
    /// <summary>
    /// Number of blocks that must pass both their header and footer checks before Parse can report
    /// Success; the grading at the end of Parse uses it.
    /// </summary>
    const int ExpectedSuccesses = 11;
    /// <summary>
    /// Version passed to the latest Parse call; the overall-data and measurement-settings parsers
    /// switch on it to choose a struct layout.
    /// </summary>
    SpartanFileBlockVersion _blockVersion;
    /// <summary>
    /// Reads the section described by manifestEntry and returns a grade together with the
    /// ParseError flags of every block that failed. When record is not a SpartanRecord, or the
    /// manifest length is zero or less, nothing is read and the result is NoResult with no flags.
    /// The stream must support setting Position and Seek, because blocks are located and skipped
    /// that way.
    /// </summary>
    public override (ParseResult, ParseError) Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
    {
        _blockVersion = blockVersion;
        // Versions below Overall8 and the Overall738 version use the older struct layouts. The
        // same test is the first case of the version switches in ParseOverallData and
        // ParseMeasSettings, so both places must agree.
        _is730DataFile = _blockVersion < SpartanFileBlockVersion.Overall8 || _blockVersion == SpartanFileBlockVersion.Overall738;

        ParseResult parseResult = ParseResult.NoResult;
        ParseError parseError = ParseError.None;
        // Only a SpartanRecord can receive the decoded values, and a section with no length has
        // nothing to read.
        if (record is SpartanRecord dataRec && manifestEntry.length > 0)
        {
            // The section starts at the manifest offset, and endOfData marks its end, where the
            // block loop stops. Example: an offset of 1000 and a length of 600 give an end of
            // 1600.
            source.Position = manifestEntry.startOffset;
            long endOfData = source.Position + manifestEntry.length;

            // One buffer the size of the whole section is reused for every block header, body and
            // footer. The length check in the loop keeps each body within it.
            byte[] overallBytes = new byte[manifestEntry.length];
            int parseSuccesses = 0;

            // Builds the mirror from the buffer before anything is read into it, so each call
            // starts from a fresh struct and not from the previous call's blocks.
            _overallFile = TaldeFen.ByteArrayToStruct<OverallDataFileSpartan_t>(overallBytes, 0);
            // The file header sits directly at the section start, ahead of the first block header.
            // It is read with its own struct size outside the block loop.
            _overallFile.fileHeader = source.ReadStruct<FileInfoHeaderSpartan_t>();
            dataRec.AssignPropertiesFromStruct(_overallFile.fileHeader);

            // Each pass reads one block header and then either dispatches the block or skips
            // ahead. Every branch moves the stream forward, at least through the header bytes just
            // read.
            while (source.Position < endOfData)
            {
                // The header is decoded from the start of the shared buffer, overwriting whatever
                // the previous block left there.
                source.Read(overallBytes, 0, BlockHeaderSize);
                BlockHeaderSpartan_t blockHeader = TaldeFen.ByteArrayToStruct<BlockHeaderSpartan_t>(overallBytes, 0);
                long blockLength = blockHeader.length;
                // Rejects a length that is negative, larger than the buffer, or longer than what
                // remains of the section. Example: with 100 bytes left after the header, a length
                // of 120 is rejected. The stream then moves one byte further, so the next header
                // read starts one byte past the rejected header bytes. No issue or error flag is
                // recorded for this.
                if (blockLength < 0 || blockLength > overallBytes.Length || blockLength > endOfData - source.Position)
                {
                    source.Seek(1, SeekOrigin.Current);
                    continue;
                }

                // The tag selects the block parser. Each parser takes the running success count
                // and returns it, raised by one only when both header and footer checks pass,
                // together with a flag. A false flag ORs that block's bit into parseError, so
                // several failing blocks combine into one flags value.
                var blockTag = GetBlockTagFromStartTag(blockHeader.starttag);
                switch (blockTag)
                {
                    case BlockTagSpartan.DeviceInfo :
                        bool result12;
                        (parseSuccesses, result12) = ParseDeviceInfo(source, dataRec, overallBytes, parseSuccesses, blockHeader);
                        if (!result12)
                            parseError |= ParseError.DeviceInfo;
                        break;
                    case BlockTagSpartan.SystemSettings :
                        bool result1;
                        (parseSuccesses, result1) = ParseSysSettings(source, dataRec, overallBytes, parseSuccesses, blockHeader);
                        if (!result1)
                            parseError |= ParseError.SystemSettings;
                        break;
                    case BlockTagSpartan.MeasSettings :
                        bool result2;
                        (parseSuccesses, result2) = ParseMeasSettings(source, dataRec, overallBytes, parseSuccesses, blockHeader);
                        if (!result2)
                            parseError |= ParseError.MeasSettings;
                        break;
                    case BlockTagSpartan.CustomReportSettings:
                        bool result26;
                        (parseSuccesses, result26) = ParseCustomReportSettings(source, dataRec, overallBytes, parseSuccesses, blockHeader);
                        if (!result26)
                            parseError |= ParseError.CustomReportSettings;
                        break;
                    case BlockTagSpartan.Overall :
                        bool result3;
                        (parseSuccesses, result3) = ParseOverallData(source, dataRec, overallBytes, parseSuccesses, blockHeader);
                        if (!result3)
                            parseError |= ParseError.Overall;
                        break;
                    case BlockTagSpartan.OBA :
                        bool result4;
                        (parseSuccesses, result4) = ParseOba(source, dataRec, overallBytes, parseSuccesses, blockHeader);
                        if (!result4)
                            parseError |= ParseError.OBA;
                        break;
                    case BlockTagSpartan.Excd :
                        bool result13;
                        (parseSuccesses, result13) = ParseExcd(source, dataRec, overallBytes, parseSuccesses, blockHeader);
                        if (!result13)
                            parseError |= ParseError.Excd;
                        break;
                    case BlockTagSpartan.LnConfig :
                        bool result25;
                        (parseSuccesses, result25) = ParseLnConfigData(source, dataRec, overallBytes, parseSuccesses, blockHeader);
                        if (!result25)
                            parseError |= ParseError.LnConfig;
                        break;
                    case BlockTagSpartan.Ln :
                        bool result14;
                        (parseSuccesses, result14) = ParseLnData(source, dataRec, overallBytes, parseSuccesses, blockHeader);
                        if (!result14)
                            parseError |= ParseError.Ln;
                        break;
                    case BlockTagSpartan.Daily :
                        bool result15;
                        (parseSuccesses, result15) = ParseDaily(source, dataRec, overallBytes, parseSuccesses, blockHeader);
                        if (!result15)
                            parseError |= ParseError.Daily;
                        break;
                    case BlockTagSpartan.ProfileData :
                        bool result16;
                        (parseSuccesses, result16) = ParseProfile(source, dataRec, overallBytes, parseSuccesses, blockHeader);
                        if (!result16)
                            parseError |= ParseError.ProfileData;
                        break;
                    case BlockTagSpartan.PreCal :
                        bool result7;
                        (parseSuccesses, result7) = ParsePreCal(source, dataRec, overallBytes, parseSuccesses, blockHeader);
                        if (!result7)
                            parseError |= ParseError.PreCal;
                        break;
                    case BlockTagSpartan.PostCal :
                        bool result8;
                        (parseSuccesses, result8) = ParsePostCal(source, dataRec, overallBytes, parseSuccesses, blockHeader);
                        if (!result8)
                            parseError |= ParseError.PostCal;
                        break;
                    case BlockTagSpartan.CalCheckHistory :
                        bool result31;
                        (parseSuccesses, result31) = ParseCalCheckHistory(source, dataRec, overallBytes, parseSuccesses, blockHeader);
                        if (!result31)
                            parseError |= ParseError.CalCheckHistory;
                        break;
                    case BlockTagSpartan.RangeData :
                        bool result9;
                        (parseSuccesses, result9) = ParseRange(source, dataRec, overallBytes, parseSuccesses, blockHeader);
                        if (!result9)
                            parseError |= ParseError.RangeData;
                        break;
                    case BlockTagSpartan.DeviceDesc :
                        bool result18;
                        (parseSuccesses, result18) = ParseDeviceDesc(source, dataRec, overallBytes, parseSuccesses, blockHeader);
                        if (!result18)
                            parseError |= ParseError.DeviceDesc;
                        break;
                    case BlockTagSpartan.AgencyApproval :
                        bool result24;
                        (parseSuccesses, result24) = ParseAgencyApproval(source, dataRec, overallBytes, parseSuccesses, blockHeader);
                        if (!result24)
                            parseError |= ParseError.AgencyApproval;
                        break;
                    case BlockTagSpartan.RoomsOba:
                        bool result27;
                        (parseSuccesses, result27) = ParseRoomsOba(source, dataRec, overallBytes, parseSuccesses, blockHeader);
                        if (!result27)
                            parseError |= ParseError.RoomsOba;
                        break;
                    case BlockTagSpartan.RoomsNc:
                        bool result28;
                        (parseSuccesses, result28) = ParseRoomsNc(source, dataRec, overallBytes, parseSuccesses, blockHeader);
                        if (!result28)
                            parseError |= ParseError.RoomsNc;
                        break;
                    case BlockTagSpartan.RoomsRc:
                        bool result29;
                        (parseSuccesses, result29) = ParseRoomsRc(source, dataRec, overallBytes, parseSuccesses, blockHeader);
                        if (!result29)
                            parseError |= ParseError.RoomsRc;
                        break;
                    case BlockTagSpartan.RoomsNr:
                        bool result30;
                        (parseSuccesses, result30) = ParseRoomsNr(source, dataRec, overallBytes, parseSuccesses, blockHeader);
                        if (!result30)
                            parseError |= ParseError.RoomsNr;
                        break;
                    // Unknown tags are skipped by seeking past the body and then a footer-sized
                    // gap, measured with the size of the mirror's device-info footer field. A
                    // length of zero, or one not smaller than the manifest length, moves the
                    // stream only one byte forward instead.
                    default:
                        if (blockHeader.length > 0 && blockHeader.length < manifestEntry.length)
                        {
                            source.Seek(blockHeader.length + Marshal.SizeOf(_overallFile.deviceInfoFooter),
                                SeekOrigin.Current);
                        }
                        else
                        {
                            source.Seek(1, SeekOrigin.Current);
                        }

                        break;
                }

            }

            // Sound Expert has a two byte operation attribute which specifies pre-loaded options
            if (dataRec.MeterType.IsSoundExpertX21())
            {
                // ParseDeviceInfo appends to this options list when the device-info block carries
                // options. An empty list gives false without indexing it; otherwise the first
                // option is tested for the Approval flag.
                var customerOptions = record.Options.Count > 0 &&
                                        ((SpartanOption)record.Options[0]).HasFlag(SpartanOption.Approval);
                dataRec.AgencyInfo = new AgencyApprovalInfo(dataRec, customerOptions);
            }

            // Grades the run by the success count: 11 or more is Success only when no block set an
            // error flag, and ParseError otherwise; 4 to 10 is ParseError; 3 or fewer is
            // CriticalError. Example: 12 successes plus one CRC failure in another block still
            // grades as ParseError.
            if (parseSuccesses >= ExpectedSuccesses)
                parseResult = parseError == ParseError.None ? ParseResult.Success : ParseResult.ParseError;
            else if (parseSuccesses > 3)
                parseResult = ParseResult.ParseError;
            else
                parseResult = ParseResult.CriticalError;
        }
        return (parseResult, parseError);
    }

    /// <summary>
    /// Reads the device description as UTF-8 text exactly as long as the block, so any padding
    /// bytes in the body become part of the string. The description reaches the record only when
    /// the footer CRC matches. Header and footer are always kept in the mirror, but the body is
    /// not. The header check here is given 0 and 1 where the other parsers pass 1 and 1.
    /// </summary>
    private (int, bool) ParseDeviceDesc(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
    {
        bool parsed = false;
        // When the header check fails, the body is not read. The issue is recorded and the main
        // loop's next header read starts at this block's first body byte.
        var (success, msg) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.DeviceDesc, 0, 1);
        if (success)
        {
            source.Read(overallBytes, 0, blockHeader.length);
            // Text and CRC are both taken from the buffer before the footer read below overwrites
            // its first bytes.
            string deviceDesc = Encoding.UTF8.GetString(overallBytes, 0, blockHeader.length);
            ushort crc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

            // The footer follows the body directly and is read into the start of the same buffer.
            source.Read(overallBytes, 0, BlockFooterSize);
            var blockFooter = TaldeFen.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes, 0);

            (success, msg) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.DeviceDesc, crc);
            if (success)
            {
                dataRec.DeviceDesc = deviceDesc;
                ++parseSuccesses;
                parsed = true;
            }
            else
            {
                dataRec.Issues.Add(msg);
            }

            _overallFile.deviceDescHeader = blockHeader;
            _overallFile.deviceDescFooter = blockFooter;
        }
        else
        {
            dataRec.Issues.Add(msg);
        }

        return (parseSuccesses, parsed);
    }

    /// <summary>
    /// Decodes the calibration-check history snapshot, sorts it newest first and assigns it to the
    /// record even when the footer CRC fails; only the success count, the returned flag and the
    /// issue list depend on the CRC. Nothing is written to the mirror. Its header check passes the
    /// CalCheckHistoryBlockVersion constant as the last argument.
    /// </summary>
    private (int, bool) ParseCalCheckHistory(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
    {
        bool parsed = false;
        var (success, msg) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.CalCheckHistory, 1,
            SpartanConstants.CalCheckHistoryBlockVersion);
        if (success)
        {
            var overall = new CalCheckHistorySnapshotSpartan_t();
            source.Read(overallBytes, 0, blockHeader.length);

            overall = TaldeFen.ByteArrayToStruct<CalCheckHistorySnapshotSpartan_t>(overallBytes, 0);
            // The sort works on the decoded struct, not the buffer, so the CRC below still covers
            // the bytes in the order they were stored in the file.
            SortCalCheckHistory(ref overall);
            ushort crc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

            source.Read(overallBytes, 0, BlockFooterSize);
            var blockFooter = TaldeFen.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes, 0);

            (success, msg) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.CalCheckHistory, crc);
            if (success)
            {
                ++parseSuccesses;
                parsed = true;
            }
            else
            {
                dataRec.Issues.Add(msg);
            }

            dataRec.CalCheckHistory = overall;
        }
        else
        {
            dataRec.Issues.Add(msg);
        }

        return (parseSuccesses, parsed);
    }

    /// <summary>
    /// Reorders the three parallel arrays together by calibration date, newest first, so each data
    /// entry keeps its own standard level and flags. If any array is null, the history is left as
    /// it is. Only the first min(data length, snapshot count) entries are sorted, and later entries
    /// stay in place. Example: dates in order 2, 5, 3 become 5, 3, 2, and their levels and flags
    /// move with them. OrderByDescending is stable, so equal dates keep their relative order.
    /// </summary>
    private static void SortCalCheckHistory(ref CalCheckHistorySnapshotSpartan_t history)
    {
        if (history.data == null || history.fStdLevel == null || history.flags == null)
        {
            return;
        }

        var dataCount = Math.Min(history.data.Length, SpartanConstants.CalCheckHistorySnapshotCount);
        var items = new List<(CalDataExSpartan_t data, float fStdLevel, uint flags)>(dataCount);
        for (var index = 0; index < dataCount; index++)
        {
            items.Add((history.data[index], history.fStdLevel[index], history.flags[index]));
        }

        items = items.OrderByDescending(x => x.data.CalibrationDate).ToList();
        for (var index = 0; index < dataCount; index++)
        {
            history.data[index] = items[index].data;
            history.fStdLevel[index] = items[index].fStdLevel;
            history.flags[index] = items[index].flags;
        }
    }

    /// <summary>
    /// Copies the range block's raw bytes, stores them on the record once the CRC matches, and
    /// walks them as typed entries that set the overload, noise-floor and under-range values. The
    /// mirror always gets the header, the footer and the same bytes viewed as floats, even when the
    /// footer check fails.
    /// </summary>
    private (int, bool) ParseRange(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
    {
        bool parsed = false;
        var (success, msg) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.RangeData, 1, 1);

        if (success)
        {
            byte[] rangeData = new byte[blockHeader.length];
            // Number of bytes that the entry walk below covers, four bytes per RangeDataSize unit.
            // It is fixed by the constant and not by the block length.
            int rangeDataTypes = SpartanConstants.RangeDataSize * 4;
            source.Read(overallBytes, 0, blockHeader.length);
            // The raw body is copied out before the footer read reuses the buffer's start.
            Buffer.BlockCopy(overallBytes, 0, rangeData, 0, rangeData.Length);
            ushort crc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

            source.Read(overallBytes, 0, BlockFooterSize);
            var blockFooter = TaldeFen.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes, 0);

            (success, msg) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.RangeData, crc);
            if (success)
            {
                dataRec.RangeData = rangeData;
                // Each entry is two skipped bytes, a two-byte value type, then its float payload.
                // Example: an Overload entry takes 2 + 2 + 4 = 8 bytes, and a NoiseFloorDb entry
                // takes 4 + 4 × NumWeightings bytes. An unrecognised type reads no payload, so the
                // walk continues four bytes later.
                int index = 0;
                while (index < rangeDataTypes)
                {
                    index += 2;
                    var datatype = BitConverter.ToUInt16(rangeData, index);
                    index += 2;
                    switch ((SpartanRangeDataValueType)datatype)
                    {
                        case SpartanRangeDataValueType.Overload :
                            dataRec.NFOverload = BitConverter.ToSingle(rangeData, index);
                            index += 4;
                            break;
                        case SpartanRangeDataValueType.NoiseFloorDb :
                            dataRec.NFUnderNoiseFloor = new float[SpartanConstants.NumWeightings];
                            for (int i = 0; i < SpartanConstants.NumWeightings; ++i)
                            {
                                dataRec.NFUnderNoiseFloor[i] = BitConverter.ToSingle(rangeData, index);
                                index += 4;
                            }
                            break;
                        // This entry carries two consecutive float arrays: first the RMS limits,
                        // then the peak limits, each NumWeightings long.
                        case SpartanRangeDataValueType.BelowRangeLimitDb :
                            dataRec.NFUnderRangeLimitsRms = new float[SpartanConstants.NumWeightings];
                            for (int i = 0; i < SpartanConstants.NumWeightings; ++i)
                            {
                                dataRec.NFUnderRangeLimitsRms[i] = BitConverter.ToSingle(rangeData, index);
                                index += 4;
                            }

                            dataRec.NFUnderRangeLimitsPeak = new float[SpartanConstants.NumWeightings];
                            for (int i = 0; i < SpartanConstants.NumWeightings; ++i)
                            {
                                dataRec.NFUnderRangeLimitsPeak[i] = BitConverter.ToSingle(rangeData, index);
                                index += 4;
                            }
                            break;
                        case SpartanRangeDataValueType.NoiseFloorDbUpperLowerOctave :
                            dataRec.NoiseFloorOctave = new float[SpartanConstants.Num821OctaveBins];
                            dataRec.NoiseFloorThirdOctave = new float[SpartanConstants.Num821ThirdBins];
                            dataRec.UnderRangeLimitsOctave = new float[SpartanConstants.Num821OctaveBins];
                            dataRec.UnderRangeLimitsThirdOctave = new float[SpartanConstants.Num821ThirdBins];
                            // The octave and third-octave noise floor is stored 6.94 below the raw
                            // value, and the raw value itself becomes the under-range limit.
                            // Example: a raw 20.0 gives a noise floor of 13.06 and an under-range
                            // limit of 20.0. The octave bins come first, then the third-octave
                            // bins.
                            float noise;
                            for (int i = 0; i < SpartanConstants.Num821OctaveBins; ++i)
                            {
                                noise = BitConverter.ToSingle(rangeData, index);
                                dataRec.NoiseFloorOctave[i] = noise - 6.94f;
                                dataRec.UnderRangeLimitsOctave[i] = noise;
                                index += 4;
                            }

                            for (int i = 0; i < SpartanConstants.Num821ThirdBins; ++i)
                            {
                                noise = BitConverter.ToSingle(rangeData, index);
                                dataRec.NoiseFloorThirdOctave[i] = noise - 6.94f;
                                dataRec.UnderRangeLimitsThirdOctave[i] = noise;
                                index += 4;
                            }

                            break;
                    }
                }

                ++parseSuccesses;
                parsed = true;
            }
            else
            {
                dataRec.Issues.Add(msg);
            }

            // Reinterprets the raw bytes as floats, one per four bytes, for the mirror's rangeData
            // field. Example: a 64-byte body gives 16 floats.
            float[] rangeBuffer = new float[rangeData.Length / 4];
            Buffer.BlockCopy(rangeData, 0, rangeBuffer, 0, rangeData.Length);
            _overallFile.rangeDataHeader = blockHeader;
            _overallFile.rangeData = rangeBuffer;
            _overallFile.rangeDataFooter = blockFooter;
        }
        else
        {
            dataRec.Issues.Add(msg);
        }

        return (parseSuccesses, parsed);
    }

    /// <summary>
    /// Decodes the post-calibration block and, when its CRC matches, corrects the stored deviation
    /// before saving it on the record. The correction reads the pre-calibration sensitivity from
    /// the mirror, so it depends on the pre-cal block coming earlier in the stream; otherwise the
    /// mirror still holds the value it was built with at the start of Parse.
    /// </summary>
    private (int, bool) ParsePostCal(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
    {
        bool parsed = false;
        var (success, msg) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.PostCal, 1, 1);

        if (success)
        {
            var overall = new PrePostCalSpartan_v2_t();
            source.Read(overallBytes, 0, blockHeader.length);

            overall = TaldeFen.ByteArrayToStruct<PrePostCalSpartan_v2_t>(overallBytes, 0);
            ushort crc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

            source.Read(overallBytes, 0, BlockFooterSize);
            var blockFooter = TaldeFen.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes, 0);

            (success, msg) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.PostCal, crc);
            if (success)
            {
                // Post Cal deviation was incorrectly calculated for awhile as a remnant of CAvarage deviation
                var expected = overall.sensitivity - _overallFile.preCalData.sensitivity;
                // Example: a post sensitivity of 10.5 and a pre sensitivity of 10.2 give 0.3. A
                // stored deviation of 0.8 differs by more than the fudge factor and is replaced
                // with 0.3, while one within the factor is kept as stored.
                if (Math.Abs(overall.deviation - expected) > SlmConstants.FloatFudgeFactor)
                    overall.deviation = expected;

                dataRec.PostCal = overall;
                ++parseSuccesses;
                parsed = true;
            }
            else
            {
                dataRec.Issues.Add(msg);
            }

            // The mirror receives the corrected struct when the CRC matched and the struct as
            // decoded when it did not.
            _overallFile.postCalDataHeader = blockHeader;
            _overallFile.postCalData = overall;
            _overallFile.postCalDataFooter = blockFooter;
        }
        else
        {
            dataRec.Issues.Add(msg);
        }

        return (parseSuccesses, parsed);
    }

    /// <summary>
    /// Decodes the pre-calibration block and stores it on the record only when the CRC matches. It
    /// always keeps the block in the mirror, where ParsePostCal later reads its sensitivity.
    /// </summary>
    private (int, bool) ParsePreCal(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
    {
        bool parsed = false;
        var (success, msg) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.PreCal, 1, 1);

        if (success)
        {
            var overall = new PrePostCalSpartan_v2_t();
            source.Read(overallBytes, 0, blockHeader.length);

            overall = TaldeFen.ByteArrayToStruct<PrePostCalSpartan_v2_t>(overallBytes, 0);
            ushort crc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

            source.Read(overallBytes, 0, BlockFooterSize);
            var blockFooter = TaldeFen.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes, 0);

            (success, msg) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.PreCal, crc);
            if (success)
            {
                dataRec.PreCal = overall;
                ++parseSuccesses;
                parsed = true;
            }
            else
            {
                dataRec.Issues.Add(msg);
            }

            _overallFile.preCalDataHeader = blockHeader;
            _overallFile.preCalData = overall;
            _overallFile.preCalDataFooter = blockFooter;
        }
        else
        {
            dataRec.Issues.Add(msg);
        }

        return (parseSuccesses, parsed);
    }

    /// <summary>
    /// Reads the profile curve as raw floats into a fixed array of ProfileGraphPoints values. The
    /// array reaches the record once the footer CRC matches, and the mirror gets it either way.
    /// </summary>
    private (int, bool) ParseProfile(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
    {
        bool parsed = false;
        var (success, msg) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.PostCal, 1, 1);

        if (success)
        {
            float[] profile = new float[SpartanConstants.ProfileGraphPoints];
            source.Read(overallBytes, 0, blockHeader.length);
            // Copies at most the array's size in bytes, so a shorter body leaves the trailing
            // points at zero and a longer one is cut off; the CRC still covers the full body.
            // Example: with 100 points, the copy stops at 400 bytes.
            Buffer.BlockCopy(overallBytes, 0, profile, 0, Math.Min(blockHeader.length, profile.Length * sizeof(float)));
            ushort crc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

            source.Read(overallBytes, 0, BlockFooterSize);
            var blockFooter = TaldeFen.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes, 0);

            (success, msg) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.PostCal, crc);
            if (success)
            {
                dataRec.ProfileData = profile;
                ++parseSuccesses;
                parsed = true;
            }
            else
            {
                dataRec.Issues.Add(msg);
            }

            _overallFile.profileDataHeader = blockHeader;
            _overallFile.profileData = profile;
            _overallFile.profileDataFooter = blockFooter;
        }
        else
        {
            dataRec.Issues.Add(msg);
        }

        return (parseSuccesses, parsed);
    }

    /// <summary>
    /// Decodes the daily noise block and copies its fields onto the record with
    /// AssignPropertiesFromStruct only when the footer CRC matches; the mirror keeps the decoded
    /// struct either way.
    /// </summary>
    private (int, bool) ParseDaily(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
    {
        bool parsed = false;
        var (success, msg) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.Daily, 1, 1);

        if (success)
        {
            var overall = new DailyNoise_t();
            source.Read(overallBytes, 0, blockHeader.length);

            // The struct is decoded from the start of the buffer, so it must happen before the
            // footer read reuses those bytes.
            overall = TaldeFen.ByteArrayToStruct<DailyNoise_t>(overallBytes, 0);
            ushort crc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

            source.Read(overallBytes, 0, BlockFooterSize);
            var blockFooter = TaldeFen.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes, 0);

            (success, msg) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.Daily, crc);
            if (success)
            {
                dataRec.AssignPropertiesFromStruct(overall);
                ++parseSuccesses;
                parsed = true;
            }
            else
            {
                dataRec.Issues.Add(msg);
            }

            _overallFile.dailyDataHeader = blockHeader;
            _overallFile.dailyData = overall;
            _overallFile.dailyDataFooter = blockFooter;
        }
        else
        {
            dataRec.Issues.Add(msg);
        }

        return (parseSuccesses, parsed);
    }

    /// <summary>
    /// Uses the same read, CRC and footer sequence for the Ln statistics configuration. Its values
    /// reach the record only on a matching CRC, and the mirror keeps them in every case where the
    /// header passed.
    /// </summary>
    private (int, bool) ParseLnConfigData(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
    {
        bool parsed = false;
        var (success, msg) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.LnConfig, 1, 1);

        if (success)
        {
            var overall = new LnStatConfig_t();
            source.Read(overallBytes, 0, blockHeader.length);

            overall = TaldeFen.ByteArrayToStruct<LnStatConfig_t>(overallBytes, 0);
            ushort crc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

            source.Read(overallBytes, 0, BlockFooterSize);
            var blockFooter = TaldeFen.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes, 0);

            (success, msg) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.LnConfig, crc);
            if (success)
            {
                dataRec.AssignPropertiesFromStruct(overall);
                ++parseSuccesses;
                parsed = true;
            }
            else
            {
                dataRec.Issues.Add(msg);
            }

            _overallFile.lnConfigHeader = blockHeader;
            _overallFile.lnConfig = overall;
            _overallFile.lnConfigFooter = blockFooter;
        }
        else
        {
            dataRec.Issues.Add(msg);
        }

        return (parseSuccesses, parsed);
    }

    /// <summary>
    /// Handles the Ln data block like its configuration block: decode from the shared buffer,
    /// compute the CRC over the body, verify the footer, and then assign to the record only on
    /// success. A failure adds the Ln flag in Parse.
    /// </summary>
    private (int, bool) ParseLnData(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
    {
        bool parsed = false;
        var (success, msg) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.Ln, 1, 1);

        if (success)
        {
            var overall = new LnDataSpartan_t();
            source.Read(overallBytes, 0, blockHeader.length);

            overall = TaldeFen.ByteArrayToStruct<LnDataSpartan_t>(overallBytes, 0);
            ushort crc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

            source.Read(overallBytes, 0, BlockFooterSize);
            var blockFooter = TaldeFen.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes, 0);

            (success, msg) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.Ln, crc);
            if (success)
            {
                dataRec.AssignPropertiesFromStruct(overall);
                ++parseSuccesses;
                parsed = true;
            }
            else
            {
                dataRec.Issues.Add(msg);
            }

            _overallFile.lnDataHeader = blockHeader;
            _overallFile.lnData = overall;
            _overallFile.lnDataFooter = blockFooter;
        }
        else
        {
            dataRec.Issues.Add(msg);
        }

        return (parseSuccesses, parsed);
    }

    /// <summary>
    /// Decodes the Excd block with the same sequence. A header rejection reads nothing further, so
    /// the main loop's next header read begins at this block's body.
    /// </summary>
    private (int, bool) ParseExcd(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
    {
        bool parsed = false;
        var (success, msg) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.Excd, 1, 1);

        if (success)
        {
            var overall = new ExcdDataSpartan_t();
            source.Read(overallBytes, 0, blockHeader.length);

            overall = TaldeFen.ByteArrayToStruct<ExcdDataSpartan_t>(overallBytes, 0);
            ushort crc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

            source.Read(overallBytes, 0, BlockFooterSize);
            var blockFooter = TaldeFen.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes, 0);

            (success, msg) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.Excd, crc);
            if (success)
            {
                dataRec.AssignPropertiesFromStruct(overall);
                ++parseSuccesses;
                parsed = true;
            }
            else
            {
                dataRec.Issues.Add(msg);
            }

            _overallFile.excdDataHeader = blockHeader;
            _overallFile.excdData = overall;
            _overallFile.excdDataFooter = blockFooter;
        }
        else
        {
            dataRec.Issues.Add(msg);
        }

        return (parseSuccesses, parsed);
    }

    /// <summary>
    /// Decodes the OBA block into the 48-bin struct. Unlike most blocks here, it assigns the struct
    /// to the record's ObaData whether or not the footer CRC matches; the CRC result affects only
    /// the success count, the returned flag and the issue list.
    /// </summary>
    private (int, bool) ParseOba(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
    {
        bool parsed = false;
        var (success, msg) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.OBA, 1, 1);

        if (success)
        {
            var overall = new ObaData48Bins_t();
            source.Read(overallBytes, 0, blockHeader.length);

            overall = TaldeFen.ByteArrayToStruct<ObaData48Bins_t>(overallBytes, 0);
            ushort crc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

            source.Read(overallBytes, 0, BlockFooterSize);
            var blockFooter = TaldeFen.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes, 0);

            (success, msg) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.OBA, crc);
            if (success)
            {
                ++parseSuccesses;
                parsed = true;
            }
            else
            {
                dataRec.Issues.Add(msg);
            }

            dataRec.ObaData = overall;
            _overallFile.obaDataHeader = blockHeader;
            _overallFile.obaData = overall;
            _overallFile.obaDataFooter = blockFooter;
        }
        else
        {
            dataRec.Issues.Add(msg);
        }

        return (parseSuccesses, parsed);
    }
    /// <summary>
    /// Decodes the overall data block with the layout that fits the block version and copies it
    /// onto the record before checking the footer, so the record gets these values even when the
    /// CRC fails.
    /// </summary>
    private (int, bool) ParseOverallData(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
    {
        bool parsed = false;
        var (success, msg) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.Overall, 1, 1);

        if (success)
        {
            OverallDataSpartan_t overall = new OverallDataSpartan_t();
            source.Read(overallBytes, 0, blockHeader.length);

            // Case order matters here. Overall738 is caught by the first case even if its value is
            // at or above Overall8. That case assigns the older layout to the current variable and
            // keeps the original in _overallV7.
            switch (_blockVersion)
            {
                case  < SpartanFileBlockVersion.Overall8 or SpartanFileBlockVersion.Overall738 :
                    var overallv1 = TaldeFen.ByteArrayToStruct<OverallDataSpartanv1_t>(overallBytes, 0);
                    overall = overallv1;
                    _overallV7.overallData = overallv1;
                    break;
                case  >= SpartanFileBlockVersion.Overall8 :
                    overall = TaldeFen.ByteArrayToStruct<OverallDataSpartan_t>(overallBytes, 0);
                    break;
            }

            // The CRC covers the full block length whichever layout was decoded, so body bytes
            // that neither struct uses are still checked.
            ushort crc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

            source.Read(overallBytes, 0, BlockFooterSize);
            var blockFooter = TaldeFen.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes, 0);

            (success, msg) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.Overall, crc);
            dataRec.AssignPropertiesFromStruct(overall);
            if (success)
            {
                ++parseSuccesses;
                parsed = true;
            }
            else
            {
                dataRec.Issues.Add(msg);
            }

            _overallFile.overallDataHeader = blockHeader;
            _overallFile.overallData = overall;
            _overallFile.overallDataFooter = blockFooter;
        }
        else
        {
            dataRec.Issues.Add(msg);
        }

        return (parseSuccesses, parsed);
    }

    /// <summary>
    /// Decodes measurement settings with the layout for the version and adjusts them on success.
    /// The settings fix-ups and the property copy then run whether or not the CRC matched.
    /// </summary>
    private (int, bool) ParseMeasSettings(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
    {
        bool parsed = false;
        var (success, msg) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.MeasSettings, 1, 1);

        if (success)
        {
            MeasSettingsSpartan_t overall = new MeasSettingsSpartan_t();
            source.Read(overallBytes, 0, blockHeader.length);

            switch (_blockVersion)
            {
                case  < SpartanFileBlockVersion.Overall8 or SpartanFileBlockVersion.Overall738 :
                    var measoverallv1 = TaldeFen.ByteArrayToStruct<MeasSettingsSpartanV2_t>(overallBytes, 0);
                    overall = measoverallv1;
                    _overallV7.measurementSettings = measoverallv1;
                    break;
                case  >= SpartanFileBlockVersion.Overall8 :
                    overall = TaldeFen.ByteArrayToStruct<MeasSettingsSpartan_t>(overallBytes, 0);
                    break;
            }
            
            ushort crc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

            source.Read(overallBytes, 0, BlockFooterSize);
            var blockFooter = TaldeFen.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes, 0);

            (success, msg) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.MeasSettings, crc);
            if (success)
            {
                // When the record's FwVersion, as set at this point, is below
                // RoomsNrAvailableVersion, RoomAcousticsEnableFlags is forced to 0b111, the lowest
                // three bits set, replacing the value read from the file.
                if (!dataRec.FwVersion.VersionGreaterOrEqualTo(SpartanConstants.RoomsNrAvailableVersion))
                {
                    overall.RoomAcousticsEnableFlags = 0b111;
                }
                dataRec.MeasSettings = overall;
                // Only older-layout files run the options copy, and it runs after MeasSettings has
                // been assigned.
                if (_is730DataFile)
                {
                    CopyOptionsToMeasProps(dataRec);
                }
                ++parseSuccesses;
                parsed = true;
            }
            else
            {
                dataRec.Issues.Add(msg);
            }

            // These run even when the CRC failed. The record's current MeasSettings, not the local
            // struct, is then copied onto its properties, so on a failed CRC that is whatever
            // MeasSettings held before this block.
            AdjustOddballSettings(dataRec);
            ApplyCorrectOshaStandards(dataRec);
            dataRec.AssignPropertiesFromStruct(dataRec.MeasSettings);
            _overallFile.measurementSettingsHeader = blockHeader;
            // The mirror stores the local struct as decoded, with the forced room flags if they
            // were applied.
            _overallFile.measurementSettings = overall;
            _overallFile.measurementSettingsFooter = blockFooter;
        }
        else
        {
            dataRec.Issues.Add(msg);
        }

        return (parseSuccesses, parsed);
    }

    /// <summary>
    /// Decodes custom report settings and, only when the CRC matches, sets the record's
    /// CustomReportSettings directly rather than through AssignPropertiesFromStruct.
    /// </summary>
    private (int, bool) ParseCustomReportSettings(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
    {
        bool parsed = false;
        var (success, msg) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.CustomReportSettings, 1, 1);

        if (success)
        {
            var overall = new CustomReportSettingsSpartan_t();
            source.Read(overallBytes, 0, blockHeader.length);

            overall = TaldeFen.ByteArrayToStruct<CustomReportSettingsSpartan_t>(overallBytes, 0);
            ushort crc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

            source.Read(overallBytes, 0, BlockFooterSize);
            var blockFooter = TaldeFen.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes, 0);

            (success, msg) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.CustomReportSettings, crc);
            if (success)
            {
                dataRec.CustomReportSettings = overall;
                ++parseSuccesses;
                parsed = true;
            }
            else
            {
                dataRec.Issues.Add(msg);
            }

            _overallFile.customReportSettingsHeader = blockHeader;
            _overallFile.customReportSettings = overall;
            _overallFile.customReportSettingsFooter = blockFooter;
        }
        else
        {
            dataRec.Issues.Add(msg);
        }

        return (parseSuccesses, parsed);
    }

    /// <summary>
    /// Decodes system settings. Older-layout files also decode the same bytes with the V3 layout
    /// into _overallV7. The current layout is decoded in every case, and it is what the record and
    /// the mirror receive.
    /// </summary>
    private (int, bool) ParseSysSettings(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
    {
        bool parsed = false;
        var (success, msg) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.SystemSettings, 1, 1);

        if (success)
        {
            var overall = new SysSettingsSpartan_t();
            source.Read(overallBytes, 0, blockHeader.length);
            if (_is730DataFile)
            {
                var overallv3 = TaldeFen.ByteArrayToStruct<SysSettingsSpartanV3_t>(overallBytes, 0);
                _overallV7.systemSettings = overallv3;
            }

            overall = TaldeFen.ByteArrayToStruct<SysSettingsSpartan_t>(overallBytes, 0);
            ushort crc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

            source.Read(overallBytes, 0, BlockFooterSize);
            var blockFooter = TaldeFen.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes, 0);

            (success, msg) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.SystemSettings, crc);
            if (success)
            {
                dataRec.AssignPropertiesFromStruct(overall);
                ++parseSuccesses;
                parsed = true;
            }
            else
            {
                dataRec.Issues.Add(msg);
            }

            _overallFile.systemSettingsHeader = blockHeader;
            _overallFile.systemSettings = overall;
            _overallFile.systemSettingsFooter = blockFooter;
        }
        else
        {
            dataRec.Issues.Add(msg);
        }

        return (parseSuccesses, parsed);
    }

    /// <summary>
    /// Decodes device information and, once the CRC matches, appends the option banks to the record
    /// and copies the other fields onto it. Options are present only when the block extends past
    /// the Options field's offset in the struct layout. Example: with Options at offset 48, a
    /// 48-byte body yields no options and a 64-byte body yields all NumOptionsBanks entries.
    /// </summary>
    private (int, bool) ParseDeviceInfo(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
    {
        bool parsed = false;
        var (success, msg) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.DeviceInfo, 1, 1);

        if (success)
        {
            var overall = new DeviceInfoSpartan_t();
            source.Read(overallBytes, 0, blockHeader.length);
            // Same older-layout side copy as in the system-settings parser, decoded from the same
            // bytes before the current layout.
            if (_is730DataFile)
            {
                var overallv1 = TaldeFen.ByteArrayToStruct<DeviceInfoSpartanV1_t>(overallBytes, 0);
                _overallV7.deviceInfo = overallv1;
            }
            overall = TaldeFen.ByteArrayToStruct<DeviceInfoSpartan_t>(overallBytes, 0);

            ushort crc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

            source.Read(overallBytes, 0, BlockFooterSize);
            var blockFooter = TaldeFen.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes, 0);

            (success, msg) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.DeviceInfo, crc);
            if (success)
            {
                // Cleared first so that a block too short for options reports them as invalid. The
                // Options list itself is appended to, not cleared.
                dataRec.IsOptionsValid = false;
                int offsetToOptions = Marshal.OffsetOf<DeviceInfoSpartan_t>("Options").ToInt32();
                if (blockHeader.length > offsetToOptions)
                {
                    for (int index = 0; index < SpartanConstants.NumOptionsBanks; ++index)
                    {
                        dataRec.Options.Add(overall.Options[index]);
                    }

                    dataRec.IsOptionsValid = true;
                }

                dataRec.AssignPropertiesFromStruct(overall);
                ++parseSuccesses;
                parsed = true;
            }
            else
            {
                dataRec.Issues.Add(msg);
            }

            _overallFile.deviceInfoHeader = blockHeader;
            _overallFile.deviceInfo = overall;
            _overallFile.deviceInfoFooter = blockFooter;
        }
        else
        {
            dataRec.Issues.Add(msg);
        }

        return (parseSuccesses, parsed);
    }

    /// <summary>
    /// Decodes the agency approval block into PTBInfo_t and copies it onto the record only on a CRC
    /// match. For Sound Expert X21 meters, Parse builds AgencyInfo separately after all blocks are
    /// read.
    /// </summary>
    private (int, bool) ParseAgencyApproval(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
    {
        bool parsed = false;
        var (success, msg) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.AgencyApproval, 1, 1);

        if (success)
        {
            var overall = new PTBInfo_t();
            source.Read(overallBytes, 0, blockHeader.length);

            overall = TaldeFen.ByteArrayToStruct<PTBInfo_t>(overallBytes, 0);
            ushort crc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

            source.Read(overallBytes, 0, BlockFooterSize);
            var blockFooter = TaldeFen.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes, 0);

            (success, msg) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.AgencyApproval, crc);
            if (success)
            {
                dataRec.AssignPropertiesFromStruct(overall);
                ++parseSuccesses;
                parsed = true;
            }
            else
            {
                dataRec.Issues.Add(msg);
            }


            _overallFile.agencyApprovalHeader = blockHeader;
            _overallFile.agencyApprovalData = overall;
            _overallFile.agencyApprovalFooter = blockFooter;
        }
        else
        {
            dataRec.Issues.Add(msg);
        }

        return (parseSuccesses, parsed);
    }

    /// <summary>
    /// Decodes the RoomsOba block into RaObaResult_t, copies it onto the record only when the
    /// footer CRC matches, and mirrors it in raOba either way.
    /// </summary>
    private (int, bool) ParseRoomsOba(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
    {
        bool parsed = false;
        var (success, msg) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.RoomsOba, 1, 1);

        if (success)
        {
            var overall = new RaObaResult_t();
            source.Read(overallBytes, 0, blockHeader.length);

            overall = TaldeFen.ByteArrayToStruct<RaObaResult_t>(overallBytes, 0);
            ushort crc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

            source.Read(overallBytes, 0, BlockFooterSize);
            var blockFooter = TaldeFen.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes, 0);

            (success, msg) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.RoomsOba, crc);
            if (success)
            {
                dataRec.AssignPropertiesFromStruct(overall);
                ++parseSuccesses;
                parsed = true;
            }
            else
            {
                dataRec.Issues.Add(msg);
            }

            _overallFile.raObaHeader = blockHeader;
            _overallFile.raOba = overall;
            _overallFile.raObaFooter = blockFooter;
        }
        else
        {
            dataRec.Issues.Add(msg);
        }

        return (parseSuccesses, parsed);
    }

    /// <summary>
    /// RoomsNc block, read with the same sequence into RaNcResult_t. A failed header or footer
    /// check adds an issue here and sets the RoomsNc flag in Parse.
    /// </summary>
    private (int, bool) ParseRoomsNc(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
    {
        bool parsed = false;
        var (success, msg) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.RoomsNc, 1, 1);

        if (success)
        {
            var overall = new RaNcResult_t();
            source.Read(overallBytes, 0, blockHeader.length);

            overall = TaldeFen.ByteArrayToStruct<RaNcResult_t>(overallBytes, 0);
            ushort crc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

            source.Read(overallBytes, 0, BlockFooterSize);
            var blockFooter = TaldeFen.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes, 0);

            (success, msg) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.RoomsNc, crc);
            if (success)
            {
                dataRec.AssignPropertiesFromStruct(overall);
                ++parseSuccesses;
                parsed = true;
            }
            else
            {
                dataRec.Issues.Add(msg);
            }

            _overallFile.raNcHeader = blockHeader;
            _overallFile.raNc = overall;
            _overallFile.raNcFooter = blockFooter;
        }
        else
        {
            dataRec.Issues.Add(msg);
        }

        return (parseSuccesses, parsed);
    }

    /// <summary>
    /// RoomsRc block, decoded into RaRcResult_t. The CRC is computed over the body bytes before the
    /// footer read reuses the start of the buffer.
    /// </summary>
    private (int, bool) ParseRoomsRc(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
    {
        bool parsed = false;
        var (success, msg) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.RoomsRc, 1, 1);

        if (success)
        {
            var overall = new RaRcResult_t();
            source.Read(overallBytes, 0, blockHeader.length);
            overall = TaldeFen.ByteArrayToStruct<RaRcResult_t>(overallBytes, 0);
            ushort crc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

            source.Read(overallBytes, 0, BlockFooterSize);
            var blockFooter = TaldeFen.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes, 0);

            (success, msg) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.RoomsRc, crc);
            if (success)
            {
                dataRec.AssignPropertiesFromStruct(overall);
                ++parseSuccesses;
                parsed = true;
            }
            else
            {
                dataRec.Issues.Add(msg);
            }

            _overallFile.raRcHeader = blockHeader;
            _overallFile.raRc = overall;
            _overallFile.raRcFooter = blockFooter;
        }
        else
        {
            dataRec.Issues.Add(msg);
        }

        return (parseSuccesses, parsed);
    }

    /// <summary>
    /// RoomsNr block, decoded into RaNrResult_t. This parser reads the block whenever its tag
    /// appears, separately from the firmware check in ParseMeasSettings that forces the room flags.
    /// </summary>
    private (int, bool) ParseRoomsNr(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses, BlockHeaderSpartan_t blockHeader)
    {
        bool parsed = false;
        var (success, msg) = VerifyBlockHeader(dataRec, blockHeader, BlockTagSpartan.RoomsNr, 1, 1);

        if (success)
        {
            var overall = new RaNrResult_t();
            source.Read(overallBytes, 0, blockHeader.length);

            overall = TaldeFen.ByteArrayToStruct<RaNrResult_t>(overallBytes, 0);
            ushort crc = Crc.Crc16(0, overallBytes, 0, blockHeader.length);

            source.Read(overallBytes, 0, BlockFooterSize);
            var blockFooter = TaldeFen.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes, 0);

            (success, msg) = VerifyBlockFooter(dataRec, blockFooter, BlockTagSpartan.RoomsNr, crc);
            if (success)
            {
                dataRec.AssignPropertiesFromStruct(overall);
                ++parseSuccesses;
                parsed = true;
            }
            else
            {
                dataRec.Issues.Add(msg);
            }

            _overallFile.raNrHeader = blockHeader;
            _overallFile.raNr = overall;
            _overallFile.raNrFooter = blockFooter;
        }
        else
        {
            dataRec.Issues.Add(msg);
        }

        return (parseSuccesses, parsed);
    }
}
