/*
 * Reads the sections of a Spartan recording file from a stream into a legacy record, guided by a
 * manifest of section offsets and lengths. A static constructor finds each type in the assembly
 * that derives from this class and carries both a section and a version attribute, and files one
 * instance under that pair. Translate walks the manifest's attributed fields, and TranslateSection
 * reads each section's leading header, picks the subclass by the version found there and calls its
 * Parse. When a section's tag is not at the manifest offset, PanicInTheParser scans forward for it
 * and rewrites the entry's start. After the sections are read, Translate loads a metadata record
 * and, when the file has no post-calibration date, fills one in from that record or from
 * calibration history.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.TelvoTec.Utilities;
using A = BrireTo.SDK.LorvaDex.Legacy.SpartanRecord;

namespace BrireTo.SDK.TelvoTec
{
    /// <summary>
    /// Base for per-section, per-version parsers. Subclasses supply Parse and use the shared
    /// header, footer and CRC checks, while the static members dispatch to them.
    /// </summary>
    public abstract class SpartanRecordParser
    {
        /// <summary>
        /// Runs once, before the first static use, so the parser table is complete before Translate
        /// reads it. The query also matches this abstract class, which is skipped because it has
        /// neither attribute. Each kept type needs a public parameterless constructor. If two types
        /// share the same section and version, Add throws and the whole type fails to initialise.
        /// </summary>
        static SpartanRecordParser()
        {
            parsers = new Dictionary<SpartanFileBlock, Dictionary<int, SpartanRecordParser>>();

            var t = typeof(SpartanRecordParser);

            var q = from type in System.Reflection.Assembly.GetExecutingAssembly().GetTypes()
                where t.IsAssignableFrom(type)
                select type;

            foreach (var type in q)
            {
                var ver = type.GetCustomAttribute<FileVersionAttribute>();
                var sec = type.GetCustomAttribute<FileSectionAttribute>();

                if (ver == null || sec == null) continue;
                if (!parsers.ContainsKey(sec.Section)) parsers.Add(sec.Section, new Dictionary<int, SpartanRecordParser>());

                if (parsers.TryGetValue(sec.Section, out var vDict))
                    vDict.Add(ver.Version, (SpartanRecordParser)type.GetConstructor(Type.EmptyTypes).Invoke(null));
            }
        }

        /// <summary>
        /// Checks a block header against the tag the caller expects and adds a localized note to
        /// the record for each problem. Both checks always run, so a header with a zero length and
        /// a wrong tag yields two notes and returns false. A start tag is the tag's enum value plus
        /// 730000000, and the second note names the tag the header actually carried by subtracting
        /// that offset back.
        /// </summary>
        public bool VerifyBlockHeader(BlockHeaderSpartan_t header, A rec, BlockTagSpartan tagType)
        {
            var retVal = true;

            if (header.length <= 0)
            {
                rec.Notes.Add(string.Format(Resources.GIDS_ERROR_BAD_LENGTH, tagType.GetLocalizedName()));
                retVal = false; // negitive and zero length is not valid
            }

            if (header.starttag != (int)tagType + 730000000)
            {
                rec.Notes.Add(string.Format(Resources.GIDS_ERROR_BAD_HEADER,
                    tagType.GetLocalizedName(), ((BlockTagSpartan)header.starttag - 730000000).GetLocalizedName()));
                retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// Maps a manifest section to the block tag its header carries. OverallDataSpartan and any
        /// unlisted value fall through to setup, the same tag the file header uses.
        /// </summary>
        private static BlockTagSpartan ManifestTagToBlockTag(SpartanFileBlock manifestTag)
        {
            var retVal = BlockTagSpartan.setup;

            switch (manifestTag)
            {
                case SpartanFileBlock.FileHeaderSpartan:
                    retVal = BlockTagSpartan.setup;
                    break;
                case SpartanFileBlock.SessionLogSpartan:
                    retVal = BlockTagSpartan.slog;
                    break;
                case SpartanFileBlock.NoteFileSpartan:
                    retVal = BlockTagSpartan.note;
                    break;
                case SpartanFileBlock.LogSamplesSpartan:
                    retVal = BlockTagSpartan.log_header;
                    break;
                case SpartanFileBlock.SoundRecordSpartan:
                    retVal = BlockTagSpartan.srec;
                    break;
                case SpartanFileBlock.OverallDataSpartan:
                    break;
            }

            return retVal;
        }

        /// <summary>
        /// Gives the name PanicInTheParser expects in the field just before a section's tag. The
        /// file header maps to no name, and the scan then accepts a name ending in LD7 instead.
        /// OverallDataSpartan and unlisted values also map to no name.
        /// </summary>
        private static string ManifestTagToBlockName(SpartanFileBlock manifestTag)
        {
            var retVal = string.Empty;

            switch (manifestTag)
            {
                case SpartanFileBlock.FileHeaderSpartan:
                    retVal = "";
                    break;
                case SpartanFileBlock.SessionLogSpartan:
                    retVal = "SLOG";
                    break;
                case SpartanFileBlock.NoteFileSpartan:
                    retVal = "NOTE";
                    break;
                case SpartanFileBlock.LogSamplesSpartan:
                    retVal = "TIMEHIST";
                    break;
                case SpartanFileBlock.SoundRecordSpartan:
                    retVal = "SREC";
                    break;
                case SpartanFileBlock.OverallDataSpartan:
                    break;
            }

            return retVal;
        }

        /// <summary>
        /// Recovery scan used when a section is not where the manifest says. It reads from offset
        /// in 1024-byte chunks and looks for the section's start tag as a 32-bit int at each byte
        /// position, taking the MaxDosFilenameLen bytes before a hit as a NUL-terminated name. On a
        /// match it rewrites the entry's startOffset and returns true; false means the stream ran
        /// out with no match. The stream is left after the last chunk read.
        /// </summary>
        protected static unsafe bool PanicInTheParser(int offset, SpartanFileBlock needle, Stream source, ref ManifestEntrySpartan_t manifestEntry)
        {
            var d = new byte[1024];
            var tagValue = (int)ManifestTagToBlockTag(needle) + 730000000;
            var blockName = ManifestTagToBlockName(needle);
            source.Seek(offset, SeekOrigin.Begin);
            var foundIt = false;

            // Each chunk is scanned on its own. The scan starts at MaxDosFilenameLen so the name
            // field before a hit lies inside the buffer, and it stops four bytes before the end of
            // the bytes actually read so the int read stays in range, including on a short final
            // read.
            while (!foundIt && source.Position < source.Length)
            {
                var streamPos = source.Position;
                var i = source.Read(d, 0, d.Length);

                fixed (byte* p = d)
                {
                    for (var j = SpartanConstants.MaxDosFilenameLen; j <= i - sizeof(int) && !foundIt; j++)
                        if (*(int*)(p + j) == tagValue)
                        {
                            var namePtr = (sbyte*)(p + j - SpartanConstants.MaxDosFilenameLen);
                            var nameLen = 0;
                            while (nameLen < SpartanConstants.MaxDosFilenameLen && namePtr[nameLen] != 0) nameLen++;
                            var name = new string(namePtr, 0, nameLen);
                            if (name.Length > SpartanConstants.MaxDosFilenameLen)
                                name = name.Substring(0, SpartanConstants.MaxDosFilenameLen);
                            if (name == blockName || name.EndsWith("LD7") && blockName == "")
                            {
                                // The section starts at its name field, not at its tag. With a
                                // chunk read at 2048 and a hit at j = 40, startOffset becomes 2048
                                // + 40 - MaxDosFilenameLen.
                                manifestEntry.startOffset = (int)(streamPos + j - SpartanConstants.MaxDosFilenameLen);
                                foundIt = true;
                            }

                            // For the start tag 730000007 only, a hit whose name does not match is
                            // still accepted, and startOffset then points at the tag itself rather
                            // than at a name field.
                            if (foundIt || tagValue != 730000007) continue;
                            manifestEntry.startOffset = (int)(streamPos + j);
                            foundIt = true;
                        }
                }
            }

            return foundIt;
        }

        /// <summary>
        /// Parses the sections chosen by the blockSelection flags. It returns Success, or
        /// ParseError, or, when no section reached Success or ParseError and no file header was
        /// read, the highest other result seen.
        /// </summary>
        public static ParseResult Translate(Stream source, A rec, ManifestBlockSpartan_t manifest,
            SpartanFileBlock blockSelection)
        {
            var nextByte = 0;
            var retVal = ParseResult.NoResult;
            var filePropExists = false;

            // Visits the manifest's public fields that carry a FileSectionAttribute, in the order
            // reflection returns them. Fields that do not hold a ManifestEntrySpartan_t, or whose
            // length is zero or less, are skipped.
            foreach (var t in from t in (from field in manifest.GetType().GetFields()
                    select (field.GetCustomAttribute<FileSectionAttribute>(), field))
                where t.Item1 != null
                select t)
            {
                if (!blockSelection.HasFlag(t.Item1.Section)) continue;

                // A selected section with no registered parser sets the whole result to ParseError
                // and adds a note, but the remaining sections are still tried.
                if (parsers.TryGetValue(t.Item1.Section, out var vDict))
                {
                    if (t.Item2.GetValue(manifest) is ManifestEntrySpartan_t manifestEntry && manifestEntry.length > 0)
                    {
                        // The recovery scan for this section starts one byte after the previous
                        // successful section's start, for example at 5001 after a section found at
                        // 5000, or at 1 for the first section. An offset found by recovery comes
                        // back through the ref and becomes nextByte.
                        var q = TranslateSection(nextByte + 1, source, rec, t, vDict, ref manifestEntry);
                        if (q == ParseResult.Success) nextByte = manifestEntry.startOffset;
                        // Keeps the highest ParseResult seen, by the enum's numeric order.
                        if (q > retVal) retVal = q;
                        // A file header that was located, even if it then failed to parse, is
                        // enough to go on to the metadata and calibration steps below.
                        if (t.Item1.Section == SpartanFileBlock.FileHeaderSpartan &&
                            (q == ParseResult.Success || q == ParseResult.ParseError)) filePropExists = true;
                    }
                }
                else
                {
                    retVal = ParseResult.ParseError;
                    rec.Notes.Add(Resources.GIDS_COULD_NOT_PARSE);
                }
            }

            // With no Success or ParseError and no file header, the highest result is returned as
            // it is and the stream is not read further.
            if ((retVal != ParseResult.Success && retVal != ParseResult.ParseError) && !filePropExists) return retVal;
            // A metadata record read from the stream, when there is one, replaces the record's
            // MetaRec and marks that the file carried one.
            var metaRecord = SpartanMetaRecord.ReadFromStream(source);
            if (metaRecord != null)
            {
                rec.MetaRec = metaRecord;
                rec.SetFileHadMetaRecordProp(true);
            }

            // A zero date means the file holds no post-calibration. One is then taken from the
            // metadata record, or failing that from calibration history.
            if (rec.PostCal.date == 0)
            {
                // The null-conditional chain makes this false when there is no metadata record or
                // it has no PostCal. Sensitivity is -20 times log10 of the calibration scale: a
                // scale of 0.1 gives 20, a scale of 1 gives 0 and a scale of 10 gives -20.
                if (metaRecord?.PostCal?.CalibrationDate > 0)
                {
                    rec.PostCal = new PrePostCalSpartan_v2_t
                    {
                        date = metaRecord.PostCal.CalibrationDate,
                        cal_level = metaRecord.PostCal.CalibrationLevel,
                        sensitivity =
                            -(float)(20.0 *
                                     Math.Log10(metaRecord.PostCal.CalibrationScale)),
                        deviation = metaRecord.PostCal.Deviation
                    };
                }
                else
                {
                    // A failure in the history lookup or the write is printed to the console and
                    // leaves PostCal unset; Translate still goes on to return a result.
                    try
                    {
                        // Matches history entries for this serial number and model that were
                        // calibrated after the recording's stop time, and takes the last one in
                        // the history's order.
                        var model = rec.Model.ToString();
                        var c = CalHistoryAccessor.CalHistory.Where(d =>
                            d.SerialNumber == rec.SerialNumber &&
                            d.MeterModel == model &&
                            d.CalibrationDate > rec.OverallData.stopTime);
                        var findIt = c.LastOrDefault();
                        if (findIt != null)
                        {
                            rec.PostCal = new PrePostCalSpartan_v2_t
                            {
                                date = findIt.CalibrationDate,
                                cal_level = findIt.CalibrationLevel,
                                sensitivity =
                                    -(float)(20.0 * Math.Log10(findIt.CalibrationScale)),
                                deviation = findIt.Deviation
                            };

                            // The found calibration is stored in the metadata record, which is
                            // created when the file had none, then written to the source stream
                            // when there is one.
                            if (metaRecord == null)
                            {
                                metaRecord = new SpartanMetaRecord();
                            }
                            else
                            {
                                rec.SetFileHadMetaRecordProp(true);
                            }

                            metaRecord.PostCal = findIt;
                            metaRecord.FileName = rec.FilePath;
                            if (source != null)
                            {
                                metaRecord.WriteToStream(source);
                            }
                            rec.MetaRec = metaRecord;
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Unable to get calibration history");
                        Console.WriteLine(e.Message + e.StackTrace);
                    }
                }
            }

            rec.MetaRec.FileName = rec.FilePath;

            // From here on, any result other than Success, including NoResult or BadFileHeader
            // when a file header was found, is reported as ParseError.
            if (retVal == ParseResult.Success) return retVal;
            retVal = ParseResult.ParseError;

            return retVal;
        }

        /// <summary>
        /// Finds and parses one section, looping until a result other than NoResult is set. Each
        /// pass reads a FileInfoHeaderSpartan_t-sized buffer at the entry's start and tests its tag
        /// first as a file info header and then as a block header, so either kind of opening header
        /// is recognised. On a match, the version from that header selects the parser. With no
        /// match, the recovery scan moves startOffset and the loop retries there, returning
        /// BadFileHeader once the scan fails.
        /// </summary>
        private static ParseResult TranslateSection(int start, Stream source, A rec,
            (FileSectionAttribute, System.Reflection.FieldInfo) section, Dictionary<int, SpartanRecordParser> sectionParsers,
            ref ManifestEntrySpartan_t manifestEntry)
        {
            var parseResult = ParseResult.NoResult;
            while (parseResult == ParseResult.NoResult)
            {
                // An offset outside the stream ends the loop with ParseError instead of seeking
                // out of range.
                if (manifestEntry.startOffset < 0 || manifestEntry.startOffset >= source.Length)
                {
                    parseResult = ParseResult.ParseError;
                    continue;
                }

                var found = false;
                var tagVer = -1;
                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);

                var foo = new byte[System.Runtime.InteropServices.Marshal.SizeOf<FileInfoHeaderSpartan_t>()];
                source.Read(foo, 0, foo.Length);

                var fileInfoHeader = TaldeFen.ByteArrayToStruct<FileInfoHeaderSpartan_t>(foo);
                // Both views are taken from the same bytes; only the one whose tag matches is
                // used.
                var blockHeader = TaldeFen.ByteArrayToStruct<BlockHeaderSpartan_t>(foo);

                if ((int)ManifestTagToBlockTag(section.Item1.Section) == fileInfoHeader.tag - 730000000)
                {
                    found = true;
                    tagVer = fileInfoHeader.ver;
                }
                else if ((int)ManifestTagToBlockTag(section.Item1.Section) == blockHeader.starttag - 730000000)
                {
                    found = true;
                    tagVer = blockHeader.ver;
                }

                if (found)
                {
                    if (sectionParsers.TryGetValue(tagVer, out var parser))
                    {
                        // The file header's version is stored on the record as OverallDataVer
                        // before its parser runs.
                        if (section.Item1.Section == SpartanFileBlock.FileHeaderSpartan) rec.OverallDataVer = fileInfoHeader.ver;
                        parseResult = parser.Parse(source, rec, manifestEntry);
                        // A parser that returns NoResult is treated as ParseError, so the loop
                        // cannot repeat on it.
                        if (parseResult == ParseResult.NoResult) parseResult = ParseResult.ParseError;
                    }
                    else if (sectionParsers.Count > 0)
                    {
                        // The tag matched but no parser is registered for its version, so the
                        // result is ParseError with a note.
                        parseResult = ParseResult.ParseError;
                        rec.Notes.Add(Resources.GIDS_COULD_NOT_PARSE);
                    }
                }
                else if (!PanicInTheParser(start, section.Item1.Section, source, ref manifestEntry))
                {
                    parseResult = ParseResult.BadFileHeader;
                }
            }

            return parseResult;
        }

        /// <summary>
        /// A block is valid only when its header and footer agree with the tag and version and the
        /// footer CRC matches the body. The CRC is not computed when the header check fails.
        /// </summary>
        protected bool ValidateBlock(BlockHeaderSpartan_t header, BlockFooterSpartan_t footer,
            IEnumerable<byte> body, BlockTagSpartan tag, int version)
        {
            var retVal = false;

            if (ValidateHeaderFooter(header, footer, tag, version) &&
                ValidateCrc(footer, body))
                retVal = true;

            return retVal;
        }

        /// <summary>
        /// The start tag is the tag's value plus 730000000 and the end tag is the value minus
        /// 730000000, so a tag value of 9 needs 730000009 and -729999991. The header's version must
        /// equal the expected one and its length must be positive.
        /// </summary>
        protected static bool ValidateHeaderFooter(BlockHeaderSpartan_t header, BlockFooterSpartan_t footer,
            BlockTagSpartan tag, int version)
        {
            return (header.starttag == (int)tag + 730000000) &&
                   (footer.endtag == (int)tag + -730000000) &&
                   (header.ver == version) &&
                   (header.length > 0);
        }

        /// <summary>
        /// Computes a CRC-16 over the body, seeded with zero, and compares it with the value stored
        /// in the footer.
        /// </summary>
        protected bool ValidateCrc(BlockFooterSpartan_t footer, IEnumerable<byte> body)
        {
            return footer.crc == Crc.Crc16((ushort)0, body);
        }


        /// <summary>
        /// Gives the bytes one framed block takes: the marshalled size of the payload plus a block
        /// header and a block footer.
        /// </summary>
        protected int GetIncrement<T>(T block)
        {
            return System.Runtime.InteropServices.Marshal.SizeOf(block) +
                   System.Runtime.InteropServices.Marshal.SizeOf<BlockHeaderSpartan_t>() +
                   System.Runtime.InteropServices.Marshal.SizeOf<BlockFooterSpartan_t>();
        }

        /// <summary>
        /// Implemented per section and version. TranslateSection calls it with the entry after any
        /// recovery, and turns a NoResult return into ParseError.
        /// </summary>
        protected abstract ParseResult Parse(Stream source, A rec, ManifestEntrySpartan_t manefest);

        /// <summary>
        /// Holds parsers by section and then by version. The static constructor fills it once, and
        /// it is only read afterwards.
        /// </summary>
        private static Dictionary<SpartanFileBlock, Dictionary<int, SpartanRecordParser>> parsers;
    }

    /// <summary>
    /// Session log parser for block version 1, which expects one file info header, one block
    /// header, a body of fixed-size entries and a footer.
    /// </summary>
    [FileVersion(Version = 1)]
    [FileSection(Section = SpartanFileBlock.SessionLogSpartan)]
    public class SpartanSessionLogParserV1 : SpartanRecordParser
    {
        /// <summary>
        /// Replaces the record's SessionLog with the entries read. A manifest length of zero or
        /// less returns Success without reading. A missing SLOG name or tag gives BadFileHeader,
        /// and a header, length, CRC or tag mismatch gives ParseError.
        /// </summary>
        protected override ParseResult Parse(Stream source, A dataRec, ManifestEntrySpartan_t manifestEntry)
        {
            var retVal = ParseResult.Success;

            if (manifestEntry.length > 0)
            {
                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                var ffh = new byte[System.Runtime.InteropServices.Marshal.SizeOf<FileInfoHeaderSpartan_t>()];
                source.Read(ffh, 0, ffh.Length);
                var mainId = TaldeFen.ByteArrayToStruct<FileInfoHeaderSpartan_t>(ffh);

                if (mainId.name.StartsWith("SLOG") && mainId.tag == 730000009)
                {
                    dataRec.SessionLog = new List<SessionLogEntry_t>();

                    var header = source.ReadStruct<BlockHeaderSpartan_t>();

                    if (VerifyBlockHeader(header, dataRec, BlockTagSpartan.slog))
                    {
                        // The body length is what remains of the manifest length after the file
                        // info header, block header and footer. A 1000-byte entry with sizes F, H
                        // and T leaves 1000 - F - H - T bytes, which must fit between the current
                        // position and the end of the stream.
                        var bufferLength = manifestEntry.length -
                                           System.Runtime.InteropServices.Marshal
                                               .SizeOf<FileInfoHeaderSpartan_t>() -
                                           System.Runtime.InteropServices.Marshal
                                               .SizeOf<BlockHeaderSpartan_t>() -
                                           System.Runtime.InteropServices.Marshal
                                               .SizeOf<BlockFooterSpartan_t>();

                        if (bufferLength < 0 || bufferLength > source.Length - source.Position)
                        {
                            retVal = ParseResult.ParseError;
                        }
                        else
                        {
                            var buffer = new byte[bufferLength];
                            source.Read(buffer, 0, buffer.Length);

                            var footer = source.ReadStruct<BlockFooterSpartan_t>();
                            var crc = Crc.Crc16((ushort)0, buffer);

                            if (header.starttag == 730000009)
                            {
                                // A CRC or tag mismatch sets ParseError, but the entries in the
                                // buffer are still decoded and kept.
                                if (crc != footer.crc || header.starttag != 730000009 || footer.endtag != -729999991)
                                    retVal = ParseResult.ParseError;

                                var dataSource = new MemoryStream(buffer);

                                // Only whole entries are read. With an entry size of S, a buffer
                                // of 3S + 5 bytes gives three entries and the last 5 bytes are
                                // ignored.
                                while (dataSource.Length - dataSource.Position >= SessionLogEntry_t.SESSION_LOG_ENTRY_SIZE)
                                    dataRec.SessionLog.Add(SessionLogEntry_t.Deserialize(dataSource));
                            }
                            else
                            {
                                retVal = ParseResult.ParseError;
                            }
                        }
                    }
                    else
                    {
                        retVal = ParseResult.ParseError;
                    }
                }
                else
                {
                    retVal = ParseResult.BadFileHeader;
                }
            }

            return retVal;
        }
    }

    /// <summary>
    /// Sound record parser for block version 1. It reads a run of consecutive SREC records, each
    /// made of a file info header, a block header, a body and a footer, and adds each body to the
    /// record's SoundRecords as a SubStream.
    /// </summary>
    [FileVersion(Version = 1)]
    [FileSection(Section = SpartanFileBlock.SoundRecordSpartan)]
    public class SpartanSoundRecordParserV1 : SpartanRecordParser
    {
        /// <summary>
        /// The result starts at NoResult and becomes Success only with the first good record; once
        /// ParseError is set, a later good record does not clear it. If the first header is not an
        /// SREC record, the result stays NoResult.
        /// </summary>
        protected override ParseResult Parse(Stream source, A rec, ManifestEntrySpartan_t manifestEntry)
        {
            var retVal = ParseResult.NoResult;

            if (manifestEntry.length > 0)
            {
                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                var ffh = source.ReadStruct<FileInfoHeaderSpartan_t>();

                // The loop goes on only while the next file info header carries the SREC name and
                // tag, so records must follow one another directly.
                while (ffh.name.StartsWith("SREC") && ffh.tag == 730000008)
                {
                    var header = source.ReadStruct<BlockHeaderSpartan_t>();

                    if (VerifyBlockHeader(header, rec, BlockTagSpartan.srec))
                    {
                        var bodyBegin = source.Position;
                        var bodyLength = (long)header.length;

                        // The body is kept as a SubStream built from the source, its start and
                        // header.length. The source is then moved past the body to the footer.
                        var s = new SubStream(source, bodyBegin, bodyLength);

                        source.Seek(bodyBegin + bodyLength, SeekOrigin.Begin);

                        var footer = source.ReadStruct<BlockFooterSpartan_t>();

                        // Only the end tag is checked here. A record with a wrong end tag is not
                        // added and sets ParseError.
                        if (footer.endtag == -729999992)
                        {
                            rec.SoundRecords.Add(s);
                            if (retVal == ParseResult.NoResult) retVal = ParseResult.Success;
                        }
                        else
                        {
                            retVal = ParseResult.ParseError;
                        }
                    }
                    else
                    {
                        // A bad block header still adds a null entry for this record. The recovery
                        // scan then looks for the next SREC start from the current position and,
                        // if it finds one, seeks there before the next header is read.
                        rec.SoundRecords.Add(null);
                        if (PanicInTheParser((int)source.Position, SpartanFileBlock.SoundRecordSpartan, source,
                            ref manifestEntry)) source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                        retVal = ParseResult.ParseError;
                    }

                    ffh = source.ReadStruct<FileInfoHeaderSpartan_t>();
                }
            }

            return retVal;
        }
    }
}
