/*
 * Reads the version 4 or 5 time-history section of a Spartan file into record.TimeHistory, along
 * with edit bands, metric flags, the metric mapping and the period. Parse seeks to the manifest
 * offset and checks the section's opening header. It then walks a run of blocks, each a header, a
 * data payload and a footer whose CRC must match the payload. Each payload opens with an overhead
 * struct whose flags fix the entry size through CalculateRecordSize and the metric layout through
 * TimeHistoryEntry_t.MapMetricData, both taken from the first good block only. Problems are
 * appended to record.Issues rather than thrown.
 */
namespace BrireTo.SDK.TelvoTec.SpartanFileParsers;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Base;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.MimeMex.Properties;
using Utilities;
    
   
/// <summary>
///     Parses the Spartan time history section.
/// </summary>
[FileVersion(Version = SpartanFileBlockVersion.TimeHist4)]
[FileVersion(Version = SpartanFileBlockVersion.TimeHist5)]
[FileSection(Section = SpartanFileBlock.TimeHistory)]
public class SpartanTimeHistParserV4 : SpartanRecordParser
{
    /// <summary>
    ///     Parse the specific file section.
    /// </summary>
    /// <param name="source">The file stream to parse.</param>
    /// <param name="blockVersion">Version ID of the source data block.</param>
    /// <param name="manifestEntry">The file manifest entry for this section.</param>
    /// <param name="record">The data record being parsed.</param>
    /// <returns>Parse result and parse error.</returns>
    public override (ParseResult result, ParseError error) Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry,
        ISpartanRecord record)
    {
        // Stays NoResult when the manifest gives the section no length. Otherwise it follows the
        // latest block, so a good block after a bad one sets Success again while error keeps
        // ParseError.TimeHistory.
        var result = ParseResult.NoResult;
        var error = ParseError.None;
        // Set while consecutive entries carry BACK_ERASE and null otherwise. It lives across
        // blocks, so a band can span a block boundary, and a band still open is closed after the
        // loop.
        EditBandInfo currentEditBand = null;

        // verify this section has data
        if (manifestEntry.length > 0)
        {
            // parse the file header
            source.Position = manifestEntry.startOffset;
            var startPosition = source.Position;
            var expectedTag = GetBlockStartTag(BlockTagSpartan.TimeHist);
            var endTag = GetBlockEndTag(BlockTagSpartan.TimeHist);
            // The block header and the file header are both read from the same start position; the
            // rewind between the two reads makes them two views of the same opening bytes.
            var blockHeader = source.ReadStruct<BlockHeaderSpartan_t>();
            source.Position = startPosition;
            var fileHeader = source.ReadStruct<FileInfoHeaderSpartan_t>();

            // -----------------------------------------------------
            // Kluge for files whose header tag starts with
            // "TIMEHIST" instead of the typical tag.
            // -----------------------------------------------------
            var hackForRanger1File = fileHeader.tag == expectedTag && fileHeader.name.StartsWith("TIMEHIST");
            // When the file header already names the section, the block-header check is skipped.
            // Otherwise a block header that verifies also lets parsing go on: an issue is recorded
            // and the position is rewound, so the loop re-reads that header as its first block.
            if (false == hackForRanger1File)
            {
                // verify this is the start tag for the file
                var (success, msg) = VerifyBlockHeader(blockHeader, record, BlockTagSpartan.TimeHist);
                if (success)
                {
                    hackForRanger1File = true;
                    var errmsg = string.Format(Resources.GIDS_ERROR_BAD_HEADER, $"{BlockTagSpartan.TimeHist.GetLocalizedDisplayString(true)} File Header",
                        $"{GetBlockTagFromStartTag(blockHeader.starttag).GetLocalizedDisplayString(true)} Block Header");
                    record.Issues.Add(errmsg);

                    // allow subsequent parsers to check the header
                    source.Position = startPosition;
                }
                else
                {
                    // Neither form matched, so no blocks are read and result stays NoResult.
                    record.Issues.Add(msg);
                }
            }

            if (hackForRanger1File)
            {
                // Replaces any earlier time history, so the list holds only this section's
                // entries, whose indexes the edit bands refer to.
                record.TimeHistory = new List<TimeHistoryEntry_t>();
                record.UsesTimeHistoryPeriodEnum = false;

                TimeHistoryBlockOverheadV5_t overhead;
                overhead = default;

                // size and first hold the entry size from the first good block. isFirstInterval
                // marks that a paused entry was already kept. The two indexes are looked up once,
                // from the metric mapping.
                var size = 0;
                var first = false;
                var isFirstInterval = false;
                var illuminatingBrightnessNMediumIndex = 0;
                var dippingBrightnessNMediumIndex = 0;

                // The bound is the original start plus the current manifest length, which
                // PanicInTheParser may change through its ref argument.
                while (source.Position < (startPosition + manifestEntry.length))
                {
                    blockHeader = source.ReadStruct<BlockHeaderSpartan_t>();
                    var (success, msg) = VerifyBlockHeader(blockHeader, record, BlockTagSpartan.TimeHist);
                    if (success)
                    {
                        var dataLen = blockHeader.length;
                        // A negative length, or one larger than the bytes left, ends parsing of
                        // the section instead of allocating or reading past the end.
                        if (dataLen < 0 || dataLen > source.Length - source.Position)
                        {
                            // block length runs past the end of the file
                            result = ParseResult.ParseError;
                            error = ParseError.TimeHistory;
                            record.Issues.Add(string.Format(Resources.GIDS_ERROR_IN_SECTION, BlockTagSpartan.TimeHist.GetLocalizedDisplayString(true)));
                            break;
                        }

                        var data = new byte[dataLen];
                        source.Read(data, 0, dataLen);
                        // The CRC is seeded with 0 over the payload and checked against the
                        // footer, which follows the payload directly.
                        var crc = Crc.Crc16(0, data);
                        var blockFooter = source.ReadStruct<BlockFooterSpartan_t>();
                        (success, msg) = VerifyBlockFooter(record, blockFooter, BlockTagSpartan.TimeHist, crc);

                        if (success)
                        {
                            // Entries are read from this copy of the payload, so stream.Length
                            // limits parsing to one block.
                            var stream = new MemoryStream(data);
                            switch (blockVersion)
                            {
                                case SpartanFileBlockVersion.TimeHist4:
                                    var overheadV4tmp = stream.ReadStruct<TimeHistoryBlockOverheadV4_t>();
                                    // Version 4 overhead is widened into the version 5 layout so
                                    // the code below handles one shape, period checks included.
                                    overhead = new TimeHistoryBlockOverheadV5_t
                                    {
                                        blockTimeStamp = overheadV4tmp.blockTimeStamp,
                                        tmsOffset = overheadV4tmp.tmsOffset,
                                        startStopFlags = overheadV4tmp.startStopFlags,
                                        period = overheadV4tmp.period,
                                        metricEnabledFlags = overheadV4tmp.metricEnabledFlags,
                                        metricEnabledFlags2 = overheadV4tmp.metricEnabledFlags2,
                                        metricEnabledFlags3 = overheadV4tmp.metricEnabledFlags3,
                                        metricEnabledFlags4 = overheadV4tmp.metricEnabledFlags4,
                                        numRecords = overheadV4tmp.numRecords
                                    };
                                    break;
                                case SpartanFileBlockVersion.TimeHist5:
                                    overhead = stream.ReadStruct<TimeHistoryBlockOverheadV5_t>();
                                        // the period may hold the bits of an integer value
                                        if (float.IsNaN(overhead.period) || 0 < overhead.period && overhead.period < 5e-40)
                                        {
                                            // An integer stored in the float field shows up as NaN
                                            // or as a tiny positive value. For example, integer 1
                                            // read as a float is about 1.4e-45, below 5e-40, so
                                            // its bits are reinterpreted and the period becomes
                                            // 1.0.
                                            int intVal = BitConverter.SingleToInt32Bits(overhead.period);
                                            overhead.period = intVal;
                                        }

                                    break;
                            }

                            // A negative period falls back to 0.1 s. A zero or sub-millisecond
                            // period is logged and set to 1 s so later division by periodMs cannot
                            // be by zero.
                            if (overhead.period < 0)
                            {
                                overhead.period = 0.1f;
                            }
                            else if (overhead.period * SlmConstants.MilliPerSecond < 1)
                            {
                                // For example, a period of 0.0005 s is 0.5 ms, which is under 1,
                                // so the block is marked as a parse error but is still read with a
                                // 1 s period.
                                result = ParseResult.ParseError;
                                error = ParseError.TimeHistory;
                                record.Issues.Add(string.Format(Resources.GIDS_ERROR_IN_SECTION + " 1", BlockTagSpartan.TimeHist.GetLocalizedDisplayString(true)));
                                overhead.period = 1;
                            }

                            // Written on every block, so the record keeps the last block's period.
                            record.ThPeriod = overhead.period;

                            // calculate size of time history entry
                            if (false == first)
                            {
                                first = true;
                                // Size and flags come from the first good block only; later blocks
                                // are read with the same entry size whatever their own flags say.
                                size = CalculateRecordSize(overhead, blockVersion);

                                // Bits 0x2100 of the first flag word are cleared. The second word
                                // keeps only the listed LZ minimum and maximum bits and
                                // ExternalVolts. The third and fourth words are masked with None.
                                record.TimeHistoryMetricFlags = overhead.metricEnabledFlags & ~(TimeHistoryMetricFlags)0x2100;
                                record.TimeHistoryMetricFlags_B2 = overhead.metricEnabledFlags2 &
                                                                   (TimeHistoryMetricFlags_B2.LZSmin |
                                                                    TimeHistoryMetricFlags_B2.LZSmax |
                                                                    TimeHistoryMetricFlags_B2.LZFmin |
                                                                    TimeHistoryMetricFlags_B2.LZFmax |
                                                                    TimeHistoryMetricFlags_B2.LZImin |
                                                                    TimeHistoryMetricFlags_B2.LZImax |
                                                                    TimeHistoryMetricFlags_B2.ExternalVolts);
                                record.TimeHistoryMetricFlags_B3 = overhead.metricEnabledFlags3 & TimeHistoryMetricFlags_B3.None;
                                record.TimeHistoryMetricFlags_B4 = overhead.metricEnabledFlags4 & TimeHistoryMetricFlags_B4.None;
                            }

                            // map meta data
                            var sub1 = overhead.period < 1;
                            // Counts entries taken from this block against overhead.numRecords;
                            // the post-increment in the loop test allows at most numRecords
                            // entries.
                            uint count = 0;
                            // The mapping is built once per record, from the first block that
                            // reaches this point, and the two indexes come from it. FindIndex
                            // gives -1 when TWA3 or TWA5 is not in the mapping.
                            if (null == record.MetricMetaMapping)
                            {
                                var map = TimeHistoryEntry_t.MapMetricData(
                                    overhead.metricEnabledFlags,
                                    overhead.metricEnabledFlags2,
                                    overhead.metricEnabledFlags3,
                                    overhead.metricEnabledFlags4,
                                    sub1,
                                    blockVersion);
                                record.MetricMetaMapping = map;
                                illuminatingBrightnessNMediumIndex =
                                    map.FindIndex(m => m.Id == MetricId.TWA3);
                                dippingBrightnessNMediumIndex = map.FindIndex(m => m.Id == MetricId.TWA5);
                            }

                            // Start time of the block in ms. For example, blockTimeStamp 1000 with
                            // tmsOffset 250 gives 1000250, which each entry splits into 1000
                            // seconds and ms 250.
                            var curTimeMs =
                                (long)overhead.blockTimeStamp * SlmConstants.MilliPerSecond + overhead.tmsOffset;
                            // For example, a period of 0.1 s gives 100 ms; the checks above keep it
                            // at 1 ms or more for the modulo below.
                            var periodMs = (uint)(overhead.period * SlmConstants.MilliPerSecond);

                            // parse the entries
                            while ((stream.Position < stream.Length) &&
                                   (count++ < overhead.numRecords))
                            {
                                TimeHistoryEntry_t th = null;

                                var ms = (uint)(curTimeMs % SlmConstants.MilliPerSecond);

                                // Version 4 entries carry a 16-bit time stamp and version 5
                                // entries a 32-bit one, matching the 2 or 4 bytes that
                                // CalculateRecordSize starts from.
                                if (blockVersion == SpartanFileBlockVersion.TimeHist4)
                                {
                                    th = TimeHistoryEntry_t.Deserialize_v4<ushort>(
                                        (uint)(curTimeMs / SlmConstants.MilliPerSecond), stream,
                                        record.MetricMetaMapping, size, sub1, ms);
                                }
                                else
                                {
                                    th = TimeHistoryEntry_t.Deserialize_v4<uint>(
                                        (uint)(curTimeMs / SlmConstants.MilliPerSecond), stream,
                                        record.MetricMetaMapping, size, sub1, ms);
                                }

                                // check for ann events
                                if (th.Flags.HasFlag(TimeHistoryFlags.BACK_ERASE) && (null == currentEditBand))
                                {
                                    // start of new band
                                    currentEditBand = new EditBandInfo
                                    {
                                        Begin = record.TimeHistory.Count,
                                        End = record.TimeHistory.Count,
                                        BeginTime = (long)(record.TimeHistory.LastOrDefault() ?? th).TimestampMs,
                                        EndTime = (long)(record.TimeHistory.LastOrDefault() ?? th).TimestampMs,
                                        Action = (EditBandAction)3,
                                        Id = record.EditBandArray.Count
                                    };
                                    // A band opens at the current list count. Both times come from
                                    // the last kept entry, or from this entry when the list is
                                    // empty. Id is the band's position in EditBandArray.
                                    record.EditBandArray.Add(currentEditBand);
                                }
                                else if (!th.Flags.HasFlag(TimeHistoryFlags.BACK_ERASE) && (null != currentEditBand))
                                {
                                    // end of current band
                                    currentEditBand.End = record.TimeHistory.Count;
                                    // The band closes at the first entry without BACK_ERASE. End
                                    // is the count before this entry is added, and EndTime is the
                                    // last kept entry's time.
                                    currentEditBand.EndTime = (long)record.TimeHistory.Last().TimestampMs;
                                    currentEditBand = null; // use null to detect
                                }

                                // The two mapping indexes go with every entry. The clock then
                                // advances: a PARTIAL entry steps to the next period boundary, so
                                // with periodMs 1000 and curTimeMs 1000250 it adds 750, giving
                                // 1001000; any other entry adds a full period.
                                SwapTwaOn730DueToThemBeingBackwards(record, th, illuminatingBrightnessNMediumIndex,
                                    dippingBrightnessNMediumIndex);

                                // calculate timestamp for next entry
                                curTimeMs += th.Flags.HasFlag(TimeHistoryFlags.PARTIAL)
                                    ? periodMs - (curTimeMs % periodMs)
                                    : periodMs;

                                // Of a run of consecutive PAUSED entries only the first is kept,
                                // so N, P, P, N keeps N, P, N. The clock was already advanced for
                                // the dropped ones.
                                if (th.Flags.HasFlag(TimeHistoryFlags.PAUSED))
                                {
                                    // skip if this is a repeat of last test record
                                    if (false == isFirstInterval)
                                    {
                                        isFirstInterval = true;
                                        record.TimeHistory.Add(th);
                                    }
                                }
                                else
                                {
                                    isFirstInterval = false;
                                    record.TimeHistory.Add(th);
                                }
                            } // while (stream.Position < stream.Length && count++ < overhead.numRecords)

                            // verify at least one record was parsed
                            if ((stream.Length > 0) &&
                                (stream.Position <= stream.Length))
                            {
                                // Set for any block whose payload is non-empty, whether or not an
                                // entry was read from it.
                                result = ParseResult.Success;
                            }
                        }
                        else
                        {
                            result = ParseResult.ParseError; // footer invalid
                            error = ParseError.TimeHistory;
                            record.Issues.Add(msg);
                        }
                    }
                    else
                    {
                        record.Issues.Add(msg);
                        result = ParseResult.ParseError; // header invalid
                        error = ParseError.TimeHistory;

                        // On a bad header, PanicInTheParser is asked for a recovery position
                        // through the ref manifest entry. If it finds one, reading resumes at the
                        // updated start offset; otherwise the section ends.
                        if (false == PanicInTheParser((int)source.Position, SpartanFileBlock.TimeHistory,
                                source, ref manifestEntry))
                        {
                            // couldn't find recovery section - return
                            break;
                        }

                        source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                    }
                }
            }
        }
        // A band still open at the end of the section closes at the final entry count, and its
        // EndTime keeps the value set when it opened.
        if (currentEditBand != null)
        {
            currentEditBand.End = record.TimeHistory.Count;
            currentEditBand = null;
        }
        
        return (result, error);
    }

    /// <summary>
    /// Returns the byte size of one entry: 2 or 4 bytes for the time stamp, plus 2 bytes for each
    /// enabled bit in the four flag words. Octave and third-octave bits are then resized to one
    /// value per bin.
    /// </summary>
    private int CalculateRecordSize(TimeHistoryBlockOverheadV5_t overhead, SpartanFileBlockVersion blockVersion)
    {
        // metricEnabledFlags[] is uint16
        int rs = 2;

        // stdTmsStampV4 is uint16; stdTmsStampV5 is uint32
        int size = blockVersion == SpartanFileBlockVersion.TimeHist4 ? 2 : 4;

        // These are 32 bits with bit masks enumerated in TimeHistoryMetricFlags, each one requires uint16 in time history record
        try
        {
            // Walks powers of two up to the enum's highest value; the i > 0 test ends the loop if
            // the shift overflows to 0. For example, version 5 with two bits set in this word
            // gives 4 + 2 + 2 = 8 bytes. An exception in any loop is swallowed, and the size
            // counted so far is kept.
            for (var i = 1u; i <= (uint)(int)HighestValue<TimeHistoryMetricFlags, DisplayStringAttribute>.Get() &&
                             i > 0; i = i << 1)
            {
                var flag = (TimeHistoryMetricFlags)i;
                if (overhead.metricEnabledFlags.HasFlag(flag))
                {
                    size += rs;
                }
            }

            for (var i = 1u; i <= (uint)(int)HighestValue<TimeHistoryMetricFlags_B2, DisplayStringAttribute>.Get() &&
                             i > 0; i = i << 1)
            {
                var flag = (TimeHistoryMetricFlags_B2)i;
                if (overhead.metricEnabledFlags2.HasFlag(flag))
                {
                    size += rs;
                }
            }

            for (var i = 1u; i <= (uint)(int)HighestValue<TimeHistoryMetricFlags_B3, DisplayStringAttribute>.Get() &&
                             i > 0; i = i << 1)
            {
                var flag = (TimeHistoryMetricFlags_B3)i;
                if (overhead.metricEnabledFlags3.HasFlag(flag))
                {
                    size += rs;
                }
            }

            for (var i = 1u; i <= (uint)(int)HighestValue<TimeHistoryMetricFlags_B4, DisplayStringAttribute>.Get() &&
                             i > 0; i = i << 1)
            {
                var flag = (TimeHistoryMetricFlags_B4)i;
                if (overhead.metricEnabledFlags4.HasFlag(flag))
                {
                    size += rs;
                }
            }
        }
        catch (Exception)
        {
            //ignore errors
        }

        // Each banded metric was counted above as one 2-byte value, so that value is replaced by
        // one per bin. With Oba11 also set, the 8 bytes from the example become 8 - 2 + 2 ×
        // Num821OctaveBins.
        if (overhead.metricEnabledFlags.HasFlag(TimeHistoryMetricFlags.Oba11))
        {
            size -= rs;
            size += rs * SpartanConstants.Num821OctaveBins;
        }

        if (overhead.metricEnabledFlags.HasFlag(TimeHistoryMetricFlags.Oba13))
        {
            size -= rs;
            size += rs * SpartanConstants.Num821ThirdBins;
        }

        if (overhead.metricEnabledFlags.HasFlag(TimeHistoryMetricFlags.ObaOctaveMin))
        {
            size -= rs;
            size += rs * SpartanConstants.Num821OctaveBins;
        }

        if (overhead.metricEnabledFlags.HasFlag(TimeHistoryMetricFlags.ObaOctaveMax))
        {
            size -= rs;
            size += rs * SpartanConstants.Num821OctaveBins;
        }

        if (overhead.metricEnabledFlags.HasFlag(TimeHistoryMetricFlags.ObaThirdMin))
        {
            size -= rs;
            size += rs * SpartanConstants.Num821ThirdBins;
        }

        if (overhead.metricEnabledFlags.HasFlag(TimeHistoryMetricFlags.ObaThirdMax))
        {
            size -= rs;
            size += rs * SpartanConstants.Num821ThirdBins;
        }

        return size;
    }
}
