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
    /// Reads the time history section in version 1 files. The section may open with a file info
    /// header or go straight into block headers, and runs of entries flagged 8 are kept only as
    /// their first entry.
    /// </summary>
    [FileVersion(Version = 1), FileSection(Section = SpartanFileBlock.TmhstFileHeader)]
    public class SpartanTimeHistParserV1 : SpartanRecordParser
    {
        #region Methods

        protected override ParseResult Parse(Stream source, SpartanRecord dataRec, ManifestEntrySpartan_t manifestEntry)
        {
            ParseResult result = ParseResult.NoResult;

            if (manifestEntry.length <= 0)
                return result;

            bool foundHeader = false;
            // The same start offset is read twice, once as a block header and once as a file info
            // header, so the stream is moved back here before the second read.
            source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
            long startingPos = source.Position;

            BlockHeaderSpartan_t blockHeader = source.ReadStruct<BlockHeaderSpartan_t>();
            source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);

            FileInfoHeaderSpartan_t tmpFileInfo = source.ReadStruct<FileInfoHeaderSpartan_t>();

            // The section is taken as opening with a file info header only when both the name
            // prefix and the tag match.
            if (tmpFileInfo.name.StartsWith("TIMEHIST") && tmpFileInfo.tag == 730000007)
            {//if this is a FileInfoHeader and not a BlockHeader...
                foundHeader = true;
            }
            else if (VerifyBlockHeader(blockHeader, dataRec, BlockTagSpartan.TimeHistory))
            {
                foundHeader = true;
                // The section opened with a block header instead of a file info header. This is
                // noted, but parsing goes on from the section start.
                dataRec.Notes.Add(string.Format(Resources.GIDS_ERROR_BAD_HEADER, BlockTagSpartan.TimeHistory.GetLocalizedName() + " File Header", ((BlockTagSpartan)(blockHeader.starttag - 730000000)).GetLocalizedName() + " Block Header"));
                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
            }

            if (foundHeader)
            {//attempt to parse the Time History

                dataRec.TimeHistory = new List<TimeHistoryEntry_t>();

                bool valueOutOfRange = false;
                // The loop stops once the section's length from the manifest has been consumed.
                // Any bytes of a block that runs past this boundary are still read.
                while (source.Position < startingPos + manifestEntry.length)
                {
                    blockHeader = source.ReadStruct<BlockHeaderSpartan_t>();

                    // Check that this is a time history block header whose data fits in the stream
                    if (VerifyBlockHeader(blockHeader, dataRec, BlockTagSpartan.TimeHistory)
                        && blockHeader.length >= 0 && blockHeader.length <= source.Length - source.Position)
                    {
                        // The length has already been checked against the bytes left in the
                        // stream, so this buffer can never be larger than the rest of the stream.
                        byte[] timeHistArr = new byte[blockHeader.length];
                        source.Read(timeHistArr, 0, blockHeader.length);
                        BlockFooterSpartan_t blockFooter = source.ReadStruct<BlockFooterSpartan_t>();

                        // Check that the block has the correct footer CRC, start block tag and end block tag
                        if (blockFooter.crc == Crc.Crc16(0, timeHistArr) && blockHeader.starttag == 730000007 && blockFooter.endtag == -729999993)
                        {
                            MemoryStream ms = new MemoryStream(timeHistArr);
                            TimeHistoryBlockOverhead_t overhead = ms.ReadStruct<TimeHistoryBlockOverhead_t>();
                            uint validationCount = 0;

                            // Deserialize the time history entries
                            while (ms.Position < ms.Length && validationCount++ < overhead.numRecords)
                            {

                                // In version 1 each entry is one second after the one before it.
                                // For example, a block stamped 1000 gives entries at 1000, 1001,
                                // 1002.
                                var timeHistoryEntry = TimeHistoryEntry_t.Deserialize_v1(overhead.blockTimeStamp + (validationCount - 1), ms);
                                // Skip this time hist entry if it has a flag value of 8, it is a duplicate reading of record - 
                                // this is caused by a peculiarity of normal parsing the time history file (of V1), so
                                // it must be removed after the fact from the collection, if applicable.
                                if ((timeHistoryEntry.flags & 8) == 8)
                                {
                                    //if this is the first of a group of 8s...
                                    if (!valueOutOfRange)
                                    {
                                        // This flag is not reset between blocks, so a run of
                                        // flag-8 entries that carries over into the next block is
                                        // still collapsed to its first entry.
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


                            // Any block that gets through the checks sets Success. If a later
                            // block fails, ParseError overwrites it, so the final result reflects
                            // the last block processed.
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

        #endregion
    }

}
