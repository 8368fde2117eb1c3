using System.IO;
using System.Text;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.TelvoTec.Utilities;

namespace BrireTo.SDK.TelvoTec
{
    /// <summary>
    /// Reads the note section in version 1 files. Each block's text is added to the record's notes
    /// and appended to the general info note.
    /// </summary>
    [FileVersion(Version = 1), FileSection(Section = SpartanFileBlock.NoteFileHeader)]
    public class SpartanNoteParserV1 : SpartanRecordParser
    {
        #region Methods

        protected override ParseResult Parse(Stream source, SpartanRecord dataRec, ManifestEntrySpartan_t manifestEntry)
        {
            // Starts as Success, so an empty section, or one whose header doesn't match, still
            // reports success with no notes added.
            ParseResult result = ParseResult.Success;

            if (manifestEntry.length <= 0)
                return result;

            source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
            int startPos = (int)source.Position;
            FileInfoHeaderSpartan_t fileInfoHeader = source.ReadStruct<FileInfoHeaderSpartan_t>();

            // if this object failed to read correctly, then give back the previous success, otherwise, if it succeedes,
            // then start testing it for the conditions that are necessary to parse it out.
            if (fileInfoHeader.name.StartsWith("NOTE") && fileInfoHeader.tag == 730000010)
            {
                // A block that fails its checks only sets ParseError; the position still moves
                // forward past it. There is no recovery step here, unlike in the time history
                // parsers.
                while (source.Position < (startPos + manifestEntry.length))
                {
                    BlockHeaderSpartan_t blockHeader = source.ReadStruct<BlockHeaderSpartan_t>();

                    // Check that this is a note block header whose data fits in the stream
                    if (VerifyBlockHeader(blockHeader, dataRec, BlockTagSpartan.Note)
                        && blockHeader.length >= 0 && blockHeader.length <= source.Length - source.Position)
                    {
                        byte[] noteArr = new byte[blockHeader.length];
                        source.Read(noteArr, 0, blockHeader.length);
                        BlockFooterSpartan_t blockFooter = source.ReadStruct<BlockFooterSpartan_t>();

                        // Check that the block has the correct footer CRC, start block tag and end block tag
                        if (blockFooter.crc == Crc.Crc16(0, noteArr) && blockHeader.starttag == 730000010
                            && blockFooter.endtag == -729999990)
                        {
                            // Deserialize the note entry
                            string notes = Encoding.UTF8.GetString(noteArr);
                            // Zero bytes become spaces, and the two-character escape sequences \r
                            // and \n are turned into real carriage returns and line feeds.
                            notes = notes.Replace('\0', ' ').Replace(@"\r", "\r").Replace(@"\n", "\n");
                            dataRec.Notes.Add(notes);

                            // Add all notes to the metadata share
                            if (dataRec.MetaRec.GeneralBlock.GeneralInfo.Note != null)
                            {
                                // Every note ends with a newline, so appending the next note
                                // starts it on its own line.
                                dataRec.MetaRec.GeneralBlock.GeneralInfo.Note += notes + System.Environment.NewLine;
                            }
                            else
                            {
                                dataRec.MetaRec.GeneralBlock.GeneralInfo.Note = notes + System.Environment.NewLine;
                            }
                        }
                        else
                        {
                            result = ParseResult.ParseError;
                        }
                    }
                    else
                    {
                        result = ParseResult.ParseError;
                    }
                }
            }

            return result;

        }

        #endregion
    }
}
