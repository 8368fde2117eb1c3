/*
 * Reads a version-3 TIMEHIST section into the record's time-history list, following the same
 * header check, block walk and CRC test as the version-2 reader. In addition, it works out the
 * payload offset that each entry is decoded from, using the enabled metric flags. For 730-type
 * meters, it takes the sample period from the record instead of from each block. The period sign
 * chooses how the metric mapping is built. Consecutive paused samples are kept only once, and
 * issues are logged on the record as text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.TelvoTec.Utilities;
using MetaData = BrireTo.SDK.LorvaDex.MetaData;

namespace BrireTo.SDK.TelvoTec.SpartanFileParsers
{
    [FileVersionAttribute(Version = SpartanFileBlockVersion.TimeHist3)]
    [FileSectionAttribute(Section = SpartanFileBlock.TimeHistory)]
    public class SpartanTimeHistParserV3 : SpartanRecordParser
    {
        /// <summary>
        /// Returns (NoResult, 0) when the record is not a SpartanRecord or the manifest length is
        /// not positive; otherwise result reflects the last block handled, while parseError stays
        /// TimeHistory after any failure.
        /// </summary>
        public override (ParseResult, ParseError) Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
        {
            var sourceRecord = record as SpartanRecord;
            ParseResult result = ParseResult.NoResult;
            ParseError parseError = 0;
            if (sourceRecord != null && manifestEntry.length > 0)
            {
                var metaDataValid = false;
                var positionResetIndex = source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                var positionBlock = source.Position;
                var blockHeader = source.ReadStruct<BlockHeaderSpartan_t>();
                positionResetIndex = source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                // A matching file info header leaves the stream after it; a valid block header in
                // its place is logged and the stream rewound so the loop reads it as the first
                // block.
                var fileInfoHeader = source.ReadStruct<FileInfoHeaderSpartan_t>();
                if (fileInfoHeader.name != null && fileInfoHeader.name.StartsWith("TIMEHIST") && fileInfoHeader.tag == 730000007)
                {
                    metaDataValid = true;
                }
                else
                {
                    var (blockHeaderValid, headerErrorString) = VerifyBlockHeader(blockHeader, sourceRecord, BlockTagSpartan.TimeHist);
                    if (blockHeaderValid)
                    {
                        metaDataValid = true;
                        sourceRecord.Issues.Add(string.Format(Resources.GIDS_ERROR_BAD_HEADER, BlockTagSpartan.TimeHist.GetLocalizedDisplayString() + " File Header", ((BlockTagSpartan)(blockHeader.starttag - 730000000)).GetLocalizedDisplayString() + " Block Header"));
                        positionResetIndex = source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                    }
                    else
                    {
                        sourceRecord.Issues.Add(headerErrorString);
                    }
                }

                if (metaDataValid)
                {
                    sourceRecord.TimeHistory = new List<TimeHistoryEntry_t>();
                    var continuedTimeHistoryLastEntry = false;
                    // For 730-type meters, every block's period is replaced by the record's own
                    // period, and UsesTimeHistoryPeriodEnum records this; ThPeriod is cleared so
                    // that only blocks parsed here set it.
                    var is730 = TaldeFen.GetMeterTypeFromModel(sourceRecord.Model).Is730();
                    sourceRecord.UsesTimeHistoryPeriodEnum = is730;
                    sourceRecord.ThPeriod = null;
                    var time2Index = 0;
                    var time8Index = 0;
                    while (source.Position < positionBlock + manifestEntry.length)
                    {
                        blockHeader = source.ReadStruct<BlockHeaderSpartan_t>();
                        var (blockHeaderValid, result1) = VerifyBlockHeader(blockHeader, sourceRecord, BlockTagSpartan.TimeHist);
                        if (blockHeaderValid)
                        {
                            // Guards against a negative length or one beyond the remaining stream
                            // before the payload buffer is allocated; the loop then goes on with
                            // the next header.
                            if (blockHeader.length < 0 || blockHeader.length > source.Length - source.Position)
                            {
                                result = ParseResult.ParseError;
                                parseError = ParseError.TimeHistory;
                                sourceRecord.Issues.Add(string.Format(Resources.GIDS_ERROR_IN_SECTION, BlockTagSpartan.TimeHist.GetLocalizedDisplayString()));
                                goto SkipToNextBlock;
                            }

                            var timeHistoryCrcBlock = new byte[blockHeader.length];
                            source.Read(timeHistoryCrcBlock, 0, blockHeader.length);

                            var fileFooter = source.ReadStruct<BlockFooterSpartan_t>();
                            // The CRC (seed 0), the start tag and the end tag must all match; a
                            // failing block has already been read past, so parsing continues with
                            // the next one.
                            if (Crc.Crc16(0, timeHistoryCrcBlock) != fileFooter.crc || blockHeader.starttag != 730000007 || fileFooter.endtag != -729999993)
                            {
                                result = ParseResult.ParseError;
                                parseError = ParseError.TimeHistory;
                                sourceRecord.Issues.Add(string.Format(Resources.GIDS_ERROR_IN_SECTION, BlockTagSpartan.TimeHist.GetLocalizedDisplayString()));
                                goto SkipToNextBlock;
                            }

                            var timeHistoryStream = new MemoryStream(timeHistoryCrcBlock);
                            var timeHistoryOverhead = timeHistoryStream.ReadStruct<TimeHistoryBlockOverhead_t>();
                            var metricFlags = timeHistoryOverhead.metricEnabledFlags;
                            // Offset starts at 2 and gains 2 bytes for each enabled flag bit up to
                            // the highest defined flag; the metricFlag > 0 test ends the loop if
                            // shifting pushes the bit out of the uint.
                            var timeHistOffset = 2;
                            for (uint metricFlag = 1;
                                 metricFlag <= (uint)HighestValue<TimeHistoryMetricFlags, DisplayStringAttribute>.Get()
                                 && metricFlag > 0;
                                 metricFlag = metricFlag << 1)
                            {
                                var metricFlagEnum = (TimeHistoryMetricFlags)metricFlag;
                                if (metricFlags.HasFlag(metricFlagEnum))
                                {
                                    timeHistOffset += 2;
                                }
                            }

                            // Each octave flag was counted as 2 bytes above; it is replaced by 2
                            // bytes per bin, so with three plain flags plus Oba11 the offset is 2
                            // + 8 - 2 + 2 * Num821OctaveBins.
                            if (metricFlags.HasFlag(TimeHistoryMetricFlags.Oba11))
                            {
                                timeHistOffset -= 2;
                                timeHistOffset += 2 * SpartanConstants.Num821OctaveBins;
                            }

                            if (metricFlags.HasFlag(TimeHistoryMetricFlags.Oba13))
                            {
                                timeHistOffset -= 2;
                                timeHistOffset += 2 * SpartanConstants.Num821ThirdBins;
                            }

                            sourceRecord.TimeHistoryMetricFlags = timeHistoryOverhead.metricEnabledFlags & ~(TimeHistoryMetricFlags)0x2100;
                            // The record's period is cast to short and overwrites the block's
                            // value before the seconds and the mapping sign are derived from it.
                            if (is730)
                            {
                                var period = sourceRecord.GetTimeHistoryPeriod();
                                timeHistoryOverhead.period = (short) period;
                            }

                            // Zero becomes 1 and a negative period uses its absolute value, so -5
                            // gives 5; this keeps the modulo steps below from dividing by zero.
                            uint period2 = (uint)(timeHistoryOverhead.period == 0 ? 1 : Math.Abs((int)timeHistoryOverhead.period)); 
                            sourceRecord.ThPeriod = period2;

                            IList<X21MetricMeta>? metricMapping;
                            if (sourceRecord.MetricMetaMapping == null)
                            {
                                // A negative period is passed as true; the mapping and the TWA
                                // indices are built only from the first block and reused
                                // afterwards.
                                metricMapping = TimeHistoryEntry_t.MapMetricData(timeHistoryOverhead.metricEnabledFlags,
                                                                                 0,
                                                                                 0,
                                                                                 0,
                                                                                 timeHistoryOverhead.period < 0,
                                                                                 SpartanFileBlockVersion.TimeHist3);
                                sourceRecord.MetricMetaMapping = metricMapping;
                                time2Index = metricMapping.FindIndex(m => m.Id == MetricId.TWA3);
                                time8Index = metricMapping.FindIndex(m => m.Id == MetricId.TWA5);
                            }

                            uint recCount = 0;
                            var blockTimeStamp = timeHistoryOverhead.blockTimeStamp;
                            // Enters at the counter check so recCount is 1 for the first entry,
                            // and no entry is read from an empty payload.
                            goto OnlyHereTo730;
                        // The timestamp is offset by recCount - 1 periods: with timestamp 2000 and
                        // period 60, the second entry gets 2000 + 60 = 2060.
                        GoForward:
                            var entryTime =
                                blockTimeStamp
                              + period2 * (recCount - 1);
                            // Unlike version 2, the decoder is also given the offset computed from
                            // the flags above.
                            var timeHistoryEntry =
                                TimeHistoryEntry_t.Deserialize_v3(
                                    entryTime,
                                    timeHistoryStream,
                                    sourceRecord.MetricMetaMapping,
                                    timeHistoryOverhead.metricEnabledFlags,
                                    timeHistOffset);
                            SwapTwaOn730DueToThemBeingBackwards(record, timeHistoryEntry, time2Index, time8Index);
                            // Rounding happens after the first entry, so the first entry keeps the
                            // raw timestamp and later entries step from the rounded one; 2010 with
                            // period 60 becomes 1980.
                            if (blockTimeStamp % period2 != 0)
                            {
                                blockTimeStamp = blockTimeStamp - blockTimeStamp % period2;
                            }

                            // A run of paused entries keeps only its first one; any unpaused entry
                            // is always stored and resets the run.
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

                        // The post-increment runs only while payload bytes remain, limiting a
                        // block to numRecords entries: with numRecords 3 the fourth check, 3<3,
                        // ends it.
                        OnlyHereTo730:
                            if (timeHistoryStream.Position < timeHistoryStream.Length && recCount++ < timeHistoryOverhead.numRecords)
                            {
                                goto GoForward;
                            }

                            // A non-empty payload sets Success even after an earlier block failed,
                            // though parseError still holds TimeHistory.
                            if (timeHistoryStream.Length > 0 && timeHistoryStream.Position <= timeHistoryStream.Length)
                            {
                                result = ParseResult.Success;
                            }
                        }
                        else
                        {
                            sourceRecord.Issues.Add(result1);
                            result = ParseResult.ParseError;
                            parseError = ParseError.TimeHistory;
                            // When PanicInTheParser returns true, the stream moves to the manifest
                            // start offset it may have changed; otherwise the section loop stops.
                            if (PanicInTheParser((int)source.Position, SpartanFileBlock.TimeHistory, source, ref manifestEntry))
                            {
                                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                            }
                            else
                            {
                                break;
                            }
                        }

                    SkipToNextBlock:;
                    }
                }
            }

            return (result, parseError);
        }
    }
}
