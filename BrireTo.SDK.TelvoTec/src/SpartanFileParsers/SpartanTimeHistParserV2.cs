/*
 * Reads the TIMEHIST section of a Spartan file and fills the record's time-history list with one
 * entry per stored sample. Parse checks the section start, then walks the CRC-protected blocks up
 * to the manifest length. It decodes the entries of each block with the metric mapping built from
 * the first block, and GetSecondsFromPeriodEnum turns the block's period code into the seconds
 * between entries. Problems are logged as text in the record's Issues list, and the returned pair
 * reports the outcome.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.TelvoTec.Utilities;
using System.Collections.Generic;
using System.IO;
using MetaData = BrireTo.SDK.LorvaDex.MetaData;

namespace BrireTo.SDK.TelvoTec.SpartanFileParsers
{
    /// <summary>
    /// V2 time history parser.
    /// </summary>
    [FileVersionAttribute(Version = SpartanFileBlockVersion.TimeHist2)]
    [FileSectionAttribute(Section = SpartanFileBlock.TimeHistory)]
    public class SpartanTimeHistParserV2 : SpartanRecordParser
    {
        /// <summary>
        /// Returns (NoResult, 0) without reading anything when the record is not a SpartanRecord or
        /// the manifest length is zero or negative; otherwise the result reflects the last block
        /// handled, while parseError keeps TimeHistory once any block has failed.
        /// </summary>
        public override (ParseResult, ParseError) Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
        {
            var sourceRecord = record as SpartanRecord;
            ParseResult result = ParseResult.NoResult;
            ParseError parseError = 0;
            if (sourceRecord != null && manifestEntry.length > 0)
            {
                var metaDataValid = false;
                // positionBlock marks the section start, so the loop below stops once
                // manifestEntry.length bytes past it have been consumed.
                var positionResetIndex = source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                var positionBlock = source.Position;
                // The same starting bytes are read twice, once as a block header and once as a
                // file info header, because the section may begin with either.
                var blockHeader = source.ReadStruct<BlockHeaderSpartan_t>();
                positionResetIndex = source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                var fileInfoHeader = source.ReadStruct<FileInfoHeaderSpartan_t>();
                // When the file info header matches, the stream is left just after it, so the loop
                // starts at the first data block.
                if (fileInfoHeader.name != null && fileInfoHeader.name.StartsWith("TIMEHIST") && fileInfoHeader.tag == 730000007)
                {
                    metaDataValid = true;
                }
                else
                {
                    // Otherwise the start must itself be a valid block header; the stream is
                    // rewound so the loop rereads that header as its first block.
                    var (blockHeaderValid, result1) = VerifyBlockHeader(blockHeader, sourceRecord, BlockTagSpartan.TimeHist);
                    if (blockHeaderValid)
                    {
                        metaDataValid = true;
                        sourceRecord.Issues.Add(string.Format(Resources.GIDS_ERROR_BAD_HEADER, BlockTagSpartan.TimeHist.GetLocalizedDisplayString() + " File Header", ((BlockTagSpartan)(blockHeader.starttag - 730000000)).GetLocalizedDisplayString() + " Block Header"));
                        positionResetIndex = source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                    }
                    else
                    {
                        sourceRecord.Issues.Add(result1);
                    }
                }

                if (metaDataValid)
                {
                    sourceRecord.TimeHistory = new List<TimeHistoryEntry_t>();
                    // Set while the previous stored entry was paused, so a run of paused entries
                    // is collapsed to its first one.
                    var continuedTimeHistoryLastEntry = false;
                    var time2Index = 0;
                    var time8Index = 0;
                    while (source.Position < positionBlock + manifestEntry.length)
                    {
                        blockHeader = source.ReadStruct<BlockHeaderSpartan_t>();
                        var (blockHeaderValid1, result2) = VerifyBlockHeader(blockHeader, sourceRecord, BlockTagSpartan.TimeHist);
                        if (blockHeaderValid1)
                        {
                            // Rejects a negative length or one longer than the bytes left in the
                            // stream before any buffer is allocated.
                            if (blockHeader.length < 0 || blockHeader.length > source.Length - source.Position)
                            {
                                sourceRecord.Issues.Add(result2);
                                result = ParseResult.ParseError;
                                parseError = ParseError.TimeHistory;
                                sourceRecord.Issues.Add(string.Format(Resources.GIDS_ERROR_IN_SECTION, BlockTagSpartan.TimeHist.GetLocalizedDisplayString()));
                                goto Next;
                            }

                            var timeHistoryCrcBlock = new byte[blockHeader.length];
                            source.Read(timeHistoryCrcBlock, 0, blockHeader.length);

                            var fileFooter = source.ReadStruct<BlockFooterSpartan_t>();
                            // The payload must match the footer CRC (seed 0) and both fixed start
                            // and end tags; on failure the payload and footer have already been
                            // consumed, so the next pass reads the following block.
                            if (Crc.Crc16(0, timeHistoryCrcBlock) != fileFooter.crc || blockHeader.starttag != 730000007 || fileFooter.endtag != -729999993)
                            {
                                sourceRecord.Issues.Add(result2);
                                result = ParseResult.ParseError;
                                parseError = ParseError.TimeHistory;
                                sourceRecord.Issues.Add(string.Format(Resources.GIDS_ERROR_IN_SECTION, BlockTagSpartan.TimeHist.GetLocalizedDisplayString()));
                                goto Next;
                            }

                            var timeHistoryStream = new MemoryStream(timeHistoryCrcBlock);
                            var timeHistoryOverhead = timeHistoryStream.ReadStruct<TimeHistoryBlockOverhead_t>();
                            uint recCount = 0;
                            var blockTimeStamp = timeHistoryOverhead.blockTimeStamp;
                            IList<X21MetricMeta>? metricMapping;
                            // The mapping and the TWA indices are built once, from the first
                            // block's enabled flags, and reused for every later block.
                            if (sourceRecord.MetricMetaMapping == null)
                            {
                                metricMapping = TimeHistoryEntry_t.MapMetricData(timeHistoryOverhead.metricEnabledFlags,
                                                                                 0,
                                                                                 0,
                                                                                 0,
                                                                                 false,
                                                                                 SpartanFileBlockVersion.TimeHist2);
                                sourceRecord.MetricMetaMapping = metricMapping;
                                time2Index = metricMapping.FindIndex(m => m.Id == MetricId.TWA3);
                                time8Index = metricMapping.FindIndex(m => m.Id == MetricId.TWA5);
                            }

                            // Jumps to the counter check first, so recCount is already 1 when the
                            // first entry is decoded.
                            goto BlockProcessed;

                        GoForward:
                            var period = GetSecondsFromPeriodEnum(timeHistoryOverhead.period);
                            // recCount - 1 is the index of this entry in the block; with timestamp
                            // 1000 and period 5, the third entry gets 1000 + 2 * 5 = 1010.
                            var entryTime = blockTimeStamp + (recCount - 1) * period;
                            var timeHistoryEntry =
                                TimeHistoryEntry_t.Deserialize_v2(
                                    entryTime,
                                    timeHistoryStream,
                                    record.MetricMetaMapping,
                                    timeHistoryOverhead.metricEnabledFlags);
                            SwapTwaOn730DueToThemBeingBackwards(record, timeHistoryEntry, time2Index, time8Index);
                            // Bits 0x2100 are cleared from the stored flags; ThPeriod ends up
                            // holding the period of the last decoded block.
                            sourceRecord.TimeHistoryMetricFlags = timeHistoryOverhead.metricEnabledFlags & ~(TimeHistoryMetricFlags)0x2100;
                            sourceRecord.ThPeriod = period;
                            // The timestamp is rounded down only after the first entry: with 1003
                            // and period 5 the first entry gets 1003, and the second 1000 + 1 * 5
                            // = 1005.
                            if (blockTimeStamp % period != 0)
                            {
                                blockTimeStamp = blockTimeStamp - blockTimeStamp % period;
                            }

                            // Example: paused, paused, running, paused stores the first, third and
                            // fourth entries.
                            if (timeHistoryEntry.Flags.HasFlag(TimeHistoryFlags.PAUSED))
                            {
                                if (continuedTimeHistoryLastEntry == false)
                                {
                                    continuedTimeHistoryLastEntry = true;
                                    sourceRecord.TimeHistory.Add(timeHistoryEntry);
                                }
                            }
                            else
                            {
                                continuedTimeHistoryLastEntry = false;
                                sourceRecord.TimeHistory.Add((timeHistoryEntry));
                            }

                        BlockProcessed:
                            if (timeHistoryStream.Position < timeHistoryStream.Length && recCount++ < timeHistoryOverhead.numRecords)
                            {
                                goto GoForward;
                            }

                            // Any non-empty payload marks the block as a success, even if fewer
                            // entries than numRecords were read.
                            if (timeHistoryStream.Length > 0 && timeHistoryStream.Position <= timeHistoryStream.Length)
                            {
                                result = ParseResult.Success;
                            }
                        }
                        else
                        {
                            result = ParseResult.ParseError;
                            parseError = ParseError.TimeHistory;
                            // When PanicInTheParser returns true, parsing resumes at the manifest
                            // start offset it may have updated; otherwise the section is
                            // abandoned.
                            if (PanicInTheParser((int)source.Position, SpartanFileBlock.TimeHistory, source, ref manifestEntry))
                            {
                                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                            }
                            else
                            {
                                break;
                            }
                        }

                    Next:;
                    }
                }
            }

            return (result, parseError);
        }

        /// <summary>
        /// Unknown codes fall to the default like the 1 s code, so the result is never zero and the
        /// modulo steps in Parse cannot divide by zero.
        /// </summary>
        private uint GetSecondsFromPeriodEnum(short periodEnum)
        {
            uint seconds = 1;
            switch ((DosTimeHistPeriod_t)periodEnum)
            {
                case DosTimeHistPeriod_t.DTH_PERIOD_5S:

                    seconds = 5;
                    break;
                case DosTimeHistPeriod_t.DTH_PERIOD_15S:
                    seconds = 15;
                    break;
                case DosTimeHistPeriod_t.DTH_PERIOD_30S:
                    seconds = 30;
                    break;
                case DosTimeHistPeriod_t.DTH_PERIOD_60S:
                    seconds = 60;
                    break;
                case DosTimeHistPeriod_t.DTH_PERIOD_1S:
                default:
                    break;
            }

            return seconds;
        }
    }
}
