/*
 * Reads the note entries for one Spartan record from a stream and appends each decoded note to the
 * record's Notes list. It seeks to the manifest entry's offset, checks a file header, then walks
 * header, payload and footer blocks until the entry's byte length is used up. Header, length, CRC
 * or tag failures set the error flag and ParseError result without throwing, and a bad length ends
 * the walk. If the record is not a SpartanRecord, the entry is empty or the file header does not
 * match, nothing is read and Success is returned.
 */
using System;
using System.IO;
using System.Text;

using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Extension;

using BrireTo.SDK.TelvoTec.Utilities;

namespace BrireTo.SDK.TelvoTec.SpartanFileParsers
{
    [FileVersion(Version = SpartanFileBlockVersion.Note1)]
    [FileSection(Section = SpartanFileBlock.Note)]
    public class SpartanNoteParser : SpartanRecordParser
    {
        public SpartanNoteParser() { }

        public override (ParseResult, ParseError) Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
        {
            ParseResult psr = ParseResult.Success;
            ParseError err = ParseError.None;

            if (record is SpartanRecord dataRec && manifestEntry.length > 0)
            {
                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);

                // Start of the entry; every block's bounds are measured against startPtr plus
                // manifestEntry.length.
                int startPtr = (int)source.Position;
                FileInfoHeaderSpartan_t fileHdr = source.ReadStruct<FileInfoHeaderSpartan_t>();
                if (fileHdr.name.StartsWith("NOTE") && fileHdr.tag == 730000010)
                {
                    while (source.Position < startPtr + manifestEntry.length)
                    {
                        BlockHeaderSpartan_t noteHdr = source.ReadStruct<BlockHeaderSpartan_t>();

                        var (bResult, bMessage) = VerifyBlockHeader(noteHdr, dataRec, BlockTagSpartan.Notes);
                        if (bResult)
                        {
                            // Bytes left in the entry after the block header; for example, an
                            // entry at 100 with length 60 and position 130 leaves 30, so a note of
                            // length 40 is rejected.
                            long remaining = startPtr + manifestEntry.length - source.Position;
                            if (noteHdr.length < 0 || noteHdr.length > remaining)
                            {
                                psr = ParseResult.ParseError;
                                err |= ParseError.Note;
                                // A bad length stops the whole walk, because the stream position
                                // can no longer be trusted to land on the next block.
                                break;
                            }

                            byte[] bytes = new byte[noteHdr.length];
                            source.Read(bytes, 0, noteHdr.length);

                            BlockFooterSpartan_t noteFtr = source.ReadStruct<BlockFooterSpartan_t>();

                            // CRC16 seeded with 0 over the payload only, compared with the
                            // footer's stored value.
                            UInt16 crc = Crc.Crc16(0, bytes);

                            if (crc == noteFtr.crc && noteHdr.starttag == 730000010 && noteFtr.endtag == -729999990)
                            {
                                string txt = Encoding.UTF8.GetString(bytes);
                                // Drops NUL padding and turns the literal two-character sequences
                                // \r and \n into real line breaks before trimming.
                                txt = txt.Replace("\0", "").Replace("\\r", "\r").Replace("\\n", "\n").Trim();

                                dataRec.Notes.Add(txt);
                            }
                            else
                            {
                                psr = ParseResult.ParseError;
                                err |= ParseError.Note;
                            }
                        }
                        else
                        {
                            // On a failed header check the loop goes on, reading the next header
                            // from just after this one.
                            record.Issues.Add(bMessage);
                            psr = ParseResult.ParseError;
                            err |= ParseError.Note;
                        }

                    }
                }
            }

            return (psr, err);
        }
    }
}
