using System;
using System.Collections.Generic;
using System.IO;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.TelvoTec.Utilities;
using BrireTo.SDK.MimeMex.Properties;


namespace BrireTo.SDK.TelvoTec
{
    /// <summary>
    /// Reads the time history section in version 2 files. Unlike version 1, entry times are spaced
    /// by the block's period, and the entries carry the block's metric flags.
    /// </summary>
    [FileVersion(Version = 2), FileSection(Section = SpartanFileBlock.TmhstFileHeader)]
    public class SpartanTimeHistParserV2 : SpartanRecordParser
    {
        #region Methods
        protected override ParseResult Parse(Stream source, SpartanRecord dataRec, ManifestEntrySpartan_t manifestEntry)
        {
            ParseResult result = ParseResult.NoResult;

            if (manifestEntry.length <= 0)
                return result;

            bool headerFound = false;
            source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
            long startingPos = source.Position;

            BlockHeaderSpartan_t blockHeader = source.ReadStruct<BlockHeaderSpartan_t>();
            source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);

            FileInfoHeaderSpartan_t tmpFileInfo = source.ReadStruct<FileInfoHeaderSpartan_t>();

            if (tmpFileInfo.name.StartsWith("TIMEHIST") && tmpFileInfo.tag == 730000007)
            {//if this is a FileInfoHeader and not a BlockHeader...
                headerFound = true;
            }
            else if (VerifyBlockHeader(blockHeader, dataRec, BlockTagSpartan.TimeHistory))
            {
                headerFound = true;
                dataRec.Notes.Add(string.Format(Resources.GIDS_ERROR_BAD_HEADER, BlockTagSpartan.TimeHistory.GetLocalizedName() + " File Header", ((BlockTagSpartan)(blockHeader.starttag - 730000000)).GetLocalizedName() + " Block Header"));
                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
            }

            if (headerFound)
            {//attempt to parse the Time History

                dataRec.TimeHistory = new List<TimeHistoryEntry_t>();

                bool valueOutOfRange = false;
                while (source.Position < startingPos + manifestEntry.length)
                {
                    blockHeader = source.ReadStruct<BlockHeaderSpartan_t>();

                    // Check that this is a time history block header whose data fits in the stream
                    if (VerifyBlockHeader(blockHeader, dataRec, BlockTagSpartan.TimeHistory)
                        && blockHeader.length >= 0 && blockHeader.length <= source.Length - source.Position)
                    {
                        byte[] timeHistArr = new byte[blockHeader.length];
                        source.Read(timeHistArr, 0, blockHeader.length);
                        BlockFooterSpartan_t blockFooter = source.ReadStruct<BlockFooterSpartan_t>();

                        // Check that the block has the correct footer CRC, start block tag and end block tag
                        if (blockFooter.crc == Crc.Crc16(0, timeHistArr) && blockHeader.starttag == 730000007 && blockFooter.endtag == -729999993)
                        {
                            MemoryStream ms = new MemoryStream(timeHistArr);
                            TimeHistoryBlockOverhead_t overhead = ms.ReadStruct<TimeHistoryBlockOverhead_t>();
                            uint validationCount = 0;

                            // Copied so the start time can be aligned down to the period without
                            // changing overhead.
                            uint epoc = overhead.blockTimeStamp;
                            // Deserialize the time history entries
                            while (ms.Position < ms.Length && validationCount++ < overhead.numRecords)
                            {
                                // Undefined and unknown periods are treated as 1 second, so the
                                // modulo and multiply below never divide or multiply by zero.
                                uint wholeSecondPeriod = GetSecondsFromPeriodEnum(overhead.period);

                                // Entry time is epoc + period × index. For example, with epoc 1000
                                // and a 15 s period, entries fall at 1000, 1015, 1030.
                                var timeHistoryEntry = TimeHistoryEntry_t.Deserialize_v2(epoc + wholeSecondPeriod * (validationCount - 1), ms, overhead.metricEnabledFlags);
                                
                                // The first entry uses the unaligned stamp. Later entries use the
                                // stamp rounded down to a multiple of the period: 1007 with a 5 s
                                // period becomes 1005, so the following entries fall at 1010, 1015
                                // and so on.
                                if(epoc % wholeSecondPeriod != 0)
                                {
                                    epoc -= epoc % wholeSecondPeriod;
                                }

                                // Skip this time hist entry if it has a flag value of 8, it is a duplicate reading of record - 
                                // this is caused by a peculiarity of normal parsing the time history file (of V1), so
                                // it must be removed after the fact from the collection, if applicable.
                                if ((timeHistoryEntry.flags & 8) == 8)
                                {
                                    //if this is the first of a group of 8s...
                                    if (!valueOutOfRange)
                                    {
                                        valueOutOfRange = true;//prevent us from doing anymore flag 8's
                                        //save it, even though it's zero.  we want a nonRecording stop, if possible...
                                        dataRec.TimeHistory.Add(timeHistoryEntry);
                                    }
                                    // This is a duplicate, so find the first of them and ignore all but the first one
                                }
                                else
                                {
                                    valueOutOfRange = false;
                                    dataRec.TimeHistory.Add(timeHistoryEntry);
                                }
                            }

                            // Any block that gets through the checks sets Success. A later failure
                            // overwrites it with ParseError.
                            if (ms.Length > 0 && ms.Position <= ms.Length)
                                result = ParseResult.Success;

                        }
                        else
                        {
                            result = ParseResult.ParseError;
                            dataRec.Notes.Add(string.Format(Resources.GIDS_ERROR_IN_SECTION, BlockTagSpartan.TimeHistory.GetLocalizedName()));
                        }
                    }
                    else
                    {
                        result = ParseResult.ParseError;
                        // Recovery may move manifestEntry to a new start offset. When it reports
                        // failure, parsing of the section stops.
                        if (!PanicInTheParser((int)source.Position, SpartanFileBlock.TmhstFileHeader, source, ref manifestEntry)) break;
                        source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Maps the period code to whole seconds. The result is always at least 1.
        /// </summary>
        private uint GetSecondsFromPeriodEnum(UInt16 periodEnum)
        {
            uint wholeSecondPeriod = 1;
            switch ((DosTimeHistPeriod_t)periodEnum)
            {
                case (DosTimeHistPeriod_t.TH_PERIOD_5SEC):
                    wholeSecondPeriod = 5;
                    break;
                case (DosTimeHistPeriod_t.TH_PERIOD_15SEC):
                    wholeSecondPeriod = 15;
                    break;
                case (DosTimeHistPeriod_t.TH_PERIOD_30SEC):
                    wholeSecondPeriod = 30;
                    break;
                case (DosTimeHistPeriod_t.TH_PERIOD_60SEC):
                    wholeSecondPeriod = 60;
                    break;
                case (DosTimeHistPeriod_t.TH_PERIOD_UNDEFINED):
                case (DosTimeHistPeriod_t.TH_PERIOD_1SEC):
                default:
                    break;
            }

            return wholeSecondPeriod;
        }
        #endregion
    }
}
