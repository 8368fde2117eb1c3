/*
 * Reads a binary record file, made of a manifest of sections each framed by tagged headers and
 * footers, into a SpartanRecord. The static constructor scans the executing assembly for parser
 * types that carry section and version attributes, and builds a table of factories keyed by
 * section and then by block version. Translate walks the manifest's attributed fields and calls
 * TranslateSection for each selected section whose length is non-zero. TranslateSection seeks to
 * the entry's offset, checks it for the expected tag and picks the exact or nearest lower version
 * parser, falling back to a byte scan when the tag is not there. Translate then completes
 * metadata, post-calibration values, notes and time history markers, and hands the metadata back
 * to the same stream; the tag helpers, validators and note parsing also serve derived section
 * parsers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.ZennoFenStd;
using BrireTo.SDK.TelvoTec.Interface;
using BrireTo.SDK.TelvoTec.Utilities;
using BrireTo.SDK.MimeMex.Properties;

namespace BrireTo.SDK.TelvoTec.SpartanFileParsers
{
    /// <summary>
    /// This is the base implementation of ISpartanRecordParser
    /// to be used with SpartanRecord for Reading/Writing a spartan file on disk.
    /// </summary>
    public class SpartanRecordParser : ISpartanRecordParser
    {
        /// <summary>
        /// A start tag is the enum value plus this offset, and an end tag is the enum value plus
        /// the negative offset below. For example, an enum value of 3 gives start tag 730000003 and
        /// end tag -729999997.
        /// </summary>
        private const int StartTagOffset = 730000000;
        private const int EndTagOffset = -730000000;
        /// <summary>
        /// Chunk size for the fallback scan in PanicInTheParser. Each chunk is searched on its own,
        /// from index MaxDosFilenameLen up to the last full int within the bytes read.
        /// </summary>
        private const int ReadBufferSize = 1024;

        /// <summary>
        /// Maps a section to a second map from block version to factory. It is filled once by the
        /// static constructor and only read afterwards by Translate and TranslateSection; each
        /// factory call builds a new parser instance.
        /// </summary>
        private static Dictionary<SpartanFileBlock, Dictionary<SpartanFileBlockVersion, Func<ISpartanRecordParser>>> s_parsers;

        /// <summary>
        /// Marshalled struct sizes set by the static constructor; TranslateSection reads the larger
        /// of the file and block header sizes when probing a section offset.
        /// </summary>
        public static int FileHeaderSize { get; }
        public static int BlockHeaderSize { get; }
        public static int BlockFooterSize { get; }

        static SpartanRecordParser()
        {
            // Use reflection to find every class that implements the ISpartanRecordParser interface and is annotated
            // with its section and versions. Bundle those together as a list of delegates to be invoked later.
            s_parsers = new Dictionary<SpartanFileBlock, Dictionary<SpartanFileBlockVersion, Func<ISpartanRecordParser>>>();
            Type parserInterfaceType = typeof(ISpartanRecordParser);
            // get all types that implement the ISpartanRecordParser interface
            var types = Assembly.GetExecutingAssembly().GetTypes().Where(t => parserInterfaceType.IsAssignableFrom(t));
            foreach (Type parserType in types)
            {
                IEnumerable<FileVersionAttribute> fileVersionAttributes = parserType.GetCustomAttributes<FileVersionAttribute>();
                FileSectionAttribute fileSectionAttribute = parserType.GetCustomAttribute<FileSectionAttribute>();
                // A type with a section attribute but no version attribute is never registered, so
                // Translate reports that section as having no parser.
                if (fileVersionAttributes != null && fileVersionAttributes.Any())
                {
                    if (!s_parsers.ContainsKey(fileSectionAttribute.Section))
                    {
                        s_parsers.Add(fileSectionAttribute.Section, new Dictionary<SpartanFileBlockVersion, Func<ISpartanRecordParser>>());
                    }
                    if (s_parsers.TryGetValue(fileSectionAttribute.Section, out var sectionParsers))
                    {
                        // One factory is built per type and shared by every version that type
                        // lists; it looks for a public parameterless constructor.
                        ConstructorInfo ctor = parserType.GetConstructor(Type.EmptyTypes);
                        Func<ISpartanRecordParser> creator = () => (ISpartanRecordParser)ctor?.Invoke(null);
                        foreach (var fileVersion in fileVersionAttributes)
                        {
                            // Dictionary.Add throws on a duplicate key, so two types claiming the
                            // same section and version make the static constructor throw, and the
                            // type then fails to initialise.
                            sectionParsers.Add(fileVersion.Version, creator);
                        }
                    }
                }
            }
            // The getter-only properties are still 0 at this point, so the sizes are assigned here
            // once per type initialisation.
            if (FileHeaderSize == 0)
            {
                FileHeaderSize = Marshal.SizeOf<FileInfoHeaderSpartan_t>();
                BlockHeaderSize = Marshal.SizeOf<BlockHeaderSpartan_t>();
                BlockFooterSize = Marshal.SizeOf<BlockFooterSpartan_t>();
            }
        }

        #region ISpartanRecordVersion

        /// <summary>
        /// The base Parse only returns NoResult; TranslateSection turns a NoResult from a parser
        /// into ParseError, so each registered section parser has to override this.
        /// </summary>
        public virtual (ParseResult result, ParseError error) Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifest, ISpartanRecord record)
        {
            return (ParseResult.NoResult, ParseError.None);
        }

        /// <summary>
        /// With a length floor of 1, a version floor of 0 and GreaterOrEqual, this overload
        /// effectively checks only the start tag and a positive length.
        /// </summary>
        public virtual (bool success, string reason) VerifyBlockHeader(BlockHeaderSpartan_t header, ISpartanRecord rec, BlockTagSpartan tag)
        {
            return VerifyBlockHeader(rec, header, tag, 1, 0, VerCompare.GreaterOrEqual);
        }

        /// <summary>
        /// All three checks are always evaluated, but the reason text is built only when one fails
        /// and rec is non-null. A null rec therefore yields false with an empty reason.
        /// </summary>
        public virtual (bool success, string reason) VerifyBlockHeader(ISpartanRecord rec, BlockHeaderSpartan_t header, BlockTagSpartan tag, int expectedLength = 1, int minVersion = 1, VerCompare compare = VerCompare.GreaterOrEqual)
        {
            bool startTagGood = (header.starttag == GetBlockStartTag(tag));
            bool lenGood = (header.length >= expectedLength);
            // Any compare value other than the five listed falls back to GreaterOrEqual. For
            // example, Less with minVersion 3 accepts header versions 0 to 2, and Equal with 3
            // accepts only 3.
            bool verGood = (compare == VerCompare.GreaterOrEqual ? header.ver >= minVersion :
                            (compare == VerCompare.Greater ? header.ver > minVersion :
                             (compare == VerCompare.Equal ? header.ver == minVersion :
                              (compare == VerCompare.LessOrEqual ? header.ver <= minVersion :
                               (compare == VerCompare.Less ? header.ver < minVersion : (header.ver >= minVersion))))));
            bool success = startTagGood && lenGood && verGood;
            string reason = string.Empty;
            if (!success && null != rec)
            {
                if (!startTagGood)
                {
                    // The second name is decoded from the header's own start tag, so a foreign or
                    // garbled tag shows as the -1 fallback from GetBlockTagFromStartTag.
                    reason = reason.AppendMessage(string.Format(Resources.GIDS_ERROR_BAD_HEADER, tag.GetLocalizedDisplayString(), GetBlockTagFromStartTag(header.starttag).GetLocalizedDisplayString()));
                }
                if (!lenGood)
                {
                    reason = reason.AppendMessage(string.Format(Resources.GIDS_ERROR_BAD_LENGTH, tag.GetLocalizedDisplayString()));
                }
                if (!verGood)
                {
                    // The message shows minVersion as the expected value whatever compare mode was
                    // used.
                    reason = reason.AppendMessage(string.Format(Resources.GIDS_ERROR_BAD_VERSION, minVersion, header.ver));
                }
            }
            return (success, reason);
        }

        /// <summary>
        /// The caller computes crc over the block body and passes it in; the footer's stored crc
        /// must match it exactly, and its end tag must match the negative-offset form for the same
        /// tag.
        /// </summary>
        public virtual (bool success, string reason) VerifyBlockFooter(ISpartanRecord rec, BlockFooterSpartan_t footer, BlockTagSpartan tag, uint crc)
        {
            bool bCrcGood = footer.crc == crc;
            bool endTagGood = (footer.endtag == GetBlockEndTag(tag));
            bool success = bCrcGood && endTagGood;
            string reason = string.Empty;
            if (!success && null != rec)
            {
                if (!bCrcGood)
                {
                    reason = reason.AppendMessage(string.Format(Resources.GIDS_ERROR_BAD_CRC, crc, footer.crc));
                }
                if (!endTagGood)
                {
                    reason = reason.AppendMessage(string.Format(Resources.GIDS_ERROR_BAD_FOOTER, tag.GetLocalizedDisplayString(), GetBlockTagFromEndTag(footer.endtag).GetLocalizedDisplayString()));
                }
            }
            return (success, reason);
        }

        public virtual int GetBlockStartTag(BlockTagSpartan tag)
        {
            // Enum values that are not defined map to -1 instead of being offset, so they can
            // never equal a real tag read from a file.
            return Enum.IsDefined(typeof(BlockTagSpartan), tag) ? (Int32)tag + StartTagOffset : -1;
        }

        public virtual int GetBlockEndTag(BlockTagSpartan tag)
        {
            return Enum.IsDefined(typeof(BlockTagSpartan), tag) ? (Int32)tag + EndTagOffset : -1;
        }

        /// <summary>
        /// Reverses GetBlockStartTag by subtracting the offset, so 730000003 gives 3 when 3 is a
        /// defined tag. Anything else yields the enum cast from -1, which is also what
        /// VerifyBlockHeader reports and TranslateSection compares against.
        /// </summary>
        public virtual BlockTagSpartan GetBlockTagFromStartTag(int tag)
        {
            int inTag = tag - StartTagOffset;
            return Enum.IsDefined(typeof(BlockTagSpartan), inTag) ? (BlockTagSpartan)inTag : unchecked((BlockTagSpartan)(-1));
        }

        public virtual BlockTagSpartan GetBlockTagFromEndTag(int tag)
        {
            // Subtracting the negative offset adds 730000000, so -729999997 gives 3 when 3 is
            // defined.
            int inTag = tag - EndTagOffset;
            return Enum.IsDefined(typeof(BlockTagSpartan), inTag) ? (BlockTagSpartan)inTag : unchecked((BlockTagSpartan)(-1));
        }

        public string GetUniqueFileId(ILDRecord record)
        {
            // The id depends on meter type, serial number, start time and sequence id, so those
            // must be filled in before this is called, as Translate does after parsing.
            return GetUniqueFileId(record.MeterType, record.SerialNumber, record.StartTimeSeconds, record.SequenceId);
        }

        public string GetUniqueFileId(MeterType type, string serial, uint timeStamp, uint sequenceId)
        {
            // A new AgencyApproval is created on each call and does all the work.
            return new AgencyApproval().GetUniqueFileId(type, serial, timeStamp, sequenceId);
        }

        /// <summary>
        /// Unlisted sections fall back to the overall file tag (730000004), the tag the overall writers put in its file header.
        /// </summary>
        public BlockTagSpartan ManifestTagToBlockTag(SpartanFileBlock manifestTag)
        {
            BlockTagSpartan blockTag = BlockTagSpartan.Overall;
            switch (manifestTag)
            {
                case SpartanFileBlock.Overall:
                    blockTag = BlockTagSpartan.Overall;
                    break;
                case SpartanFileBlock.SessionLog:
                    blockTag = BlockTagSpartan.SessionLog;
                    break;
                case SpartanFileBlock.Note:
                    blockTag = BlockTagSpartan.Notes;
                    break;
                case SpartanFileBlock.TimeHistory:
                    blockTag = BlockTagSpartan.TimeHist;
                    break;
                case SpartanFileBlock.SoundRecords:
                    blockTag = BlockTagSpartan.SoundRecords;
                    break;
                case SpartanFileBlock.MeasHist:
                    blockTag = BlockTagSpartan.MeasHistData;
                    break;
            }
            return blockTag;
        }

        /// <summary>
        /// These names are the prefixes PanicInTheParser compares against the name bytes stored
        /// just before a start tag. Overall and unlisted sections get an empty string, and
        /// StartsWith with an empty string is true for any text.
        /// </summary>
        public string ManifestTagToBlockName(SpartanFileBlock manifestTag)
        {
            string blockName = string.Empty;
            switch (manifestTag)
            {
                case SpartanFileBlock.Overall:
                    blockName = "";
                    break;
                case SpartanFileBlock.SessionLog:
                    blockName = "SLOG";
                    break;
                case SpartanFileBlock.Note:
                    blockName = "NOTE";
                    break;
                case SpartanFileBlock.TimeHistory:
                    blockName = "TIMEHIST";
                    break;
                case SpartanFileBlock.SoundRecords:
                    blockName = "SREC";
                    break;
                case SpartanFileBlock.MeasHist:
                    blockName = "Meas";
                    break;
            }
            return blockName;
        }

        /// <summary>
        /// Used when the manifest offset does not hold the expected header. From offset it reads
        /// chunks and looks for the section's start tag as a four-byte int in machine byte order,
        /// then reads the name stored in the MaxDosFilenameLen bytes before it. On a match it
        /// rewrites manifestEntry.startOffset through the ref and returns true; the stream is left
        /// wherever the last read stopped.
        /// </summary>
        unsafe protected bool PanicInTheParser(int offset, SpartanFileBlock needle, Stream source, ref ManifestEntrySpartan_t manifestEntry)
        {
            byte[] buffer = new byte[ReadBufferSize];
            // Built straight from the enum value, without the -1 guard of GetBlockStartTag.
            int desiredStartTag = (Int32)ManifestTagToBlockTag(needle) + StartTagOffset;
            string fileName = ManifestTagToBlockName(needle);
            source.Seek(offset, SeekOrigin.Begin);
            bool found = false;
            // The search stops at the first accepted match or at the end of the stream.
            while (!found && source.Position < source.Length)
            {
                long pos = source.Position;
                int bytes = source.Read(buffer, 0, buffer.Length);
                fixed (byte* pBuffer = buffer)
                {
                    // Starting at MaxDosFilenameLen leaves room to read a full name field before
                    // the tag.
                    for (int i = SpartanConstants.MaxDosFilenameLen; i <= bytes - sizeof(int) && !found; i++)
                    {
                        if (*(int*)(pBuffer + i) == desiredStartTag)
                        {
                            // The string runs up to the first zero byte, which may lie past the
                            // name field, so it is cut back to MaxDosFilenameLen characters.
                            string name = new string((sbyte*)(pBuffer + i - SpartanConstants.MaxDosFilenameLen));
                            if (name.Length > SpartanConstants.MaxDosFilenameLen)
                            {
                                name = name.Substring(0, SpartanConstants.MaxDosFilenameLen);
                            }
                            // The filename segments are TMP_RR and SS_nn.
                            if (name.StartsWith(fileName) || (name.ToUpper().EndsWith("LD7") && fileName == ""))
                            {
                                // The new offset points at the start of the name field in front of
                                // the tag, not at the tag itself.
                                manifestEntry.startOffset = (int)pos + i - SpartanConstants.MaxDosFilenameLen;
                                found = true;
                            }
                            // For this one start tag value, a tag whose preceding name does not
                            // match is still accepted, and the offset then points at the tag
                            // itself.
                            if (!found && desiredStartTag == 730000007)
                            {
                                manifestEntry.startOffset = (int)pos + i;
                                found = true;
                            }
                        }
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// This function should iterate over a spartan file like a tree.
        /// It should read the manifest and perform the parsing of all the blocks to the LDRecord.
        /// source: a stream for performing the reading of a file. 
        /// record: the LDRecord that this tree is parsed to.
        /// manifest: the manifest block at the top of the file specifying the ManifestEntryBlocks in the tree.
        /// blockSelection: the fields within manifest to parse blocks to https://stackoverflow.com/questions/8447/what-does-the-flags-enum-attribute-mean-in-c
        /// return: A parsing result enum value.
        /// description: THIS IS A GENERAL PARSER! THIS SHOULD NOT CONTAIN ANY SPECIALIZED LOGIC!
        /// </summary>
        public (ParseResult results, ParseError error) Translate(Stream source, ISpartanRecord record, ManifestBlockSpartan_t manifest, SpartanFileBlock blockSelection)
        {
            // Returns NoResult with no error when record is not a SpartanRecord. Otherwise it
            // reads the metadata first, parses each selected section in turn, and post-processes
            // the record when anything was parsed.
            string model;
            int startOffset = 0;
            ParseResult result = ParseResult.NoResult;
            ParseError error = ParseError.None;
            bool possibleMeasurementRecord = false;
            SpartanRecord rec = record as SpartanRecord;
            if (null != rec)
            {
                SpartanMetaRecord metaDataBlock = new SpartanMetaRecord();
                // When ReadFromStream returns null, the freshly built block is used, so
                // rec.MetaRec is set to a usable object either way.
                SpartanMetaRecord metaRec = (metaDataBlock.ReadFromStream(source) ?? metaDataBlock);
                rec.MetaRec = metaRec;

                // Get all of the fields in this type.
                foreach (var t in manifest.GetType().GetFields().Select(@field => (
                             sectionAtt: @field.GetCustomAttribute<FileSectionAttribute>(),
                             field: @field)).Where(t =>
                             t.sectionAtt != null))
                {
                    // Are we supposed to parse this section?
                    if (blockSelection.HasFlag(t.sectionAtt.Section))
                    {
                        // Get the corresponding parser for the section, it's value shouldn't be null due to our reflection on execution
                        // does not make sense for us to find a section attriute that we don't have a parser for.
                        if (s_parsers.TryGetValue(t.sectionAtt.Section, out var sectionParsers))
                        {
                            ManifestEntrySpartan_t blockEntry;
                            // A field whose value is not a ManifestEntrySpartan_t is skipped
                            // without affecting the result.
                            var maybe_blockEntry = t.field.GetValue(manifest);
                            if (maybe_blockEntry is ManifestEntrySpartan_t) {
                                blockEntry = (ManifestEntrySpartan_t)maybe_blockEntry;
                            } else {
                                continue;
                            }
                            // A zero length marks an absent section, which is skipped and leaves
                            // result unchanged.
                            if (blockEntry.length > 0)
                            {
                                (ParseResult readResult, ParseError parseError) = TranslateSection(startOffset + 1, source, rec, t, sectionParsers, ref blockEntry);
                                // Errors from all sections are combined bitwise, so no section's
                                // error is lost.
                                error |= parseError;
                                if (readResult == ParseResult.Success)
                                {
                                    // Remember where the last parsed block starts so the next search can pick up from there.
                                    startOffset = blockEntry.startOffset;
                                }
                                // The overall result keeps whichever section result has the
                                // largest underlying enum value.
                                if ((int)readResult > (int)result)
                                {
                                    result = readResult;
                                }
                                // Handle the case where we parsed the overall data only, that is technically a partial parse. Let's call it a success,
                                // but set the possible measurement flag.
                                if (t.sectionAtt.Section == SpartanFileBlock.Overall && (readResult == ParseResult.Success || readResult == ParseResult.ParseError))
                                {
                                    possibleMeasurementRecord = true;
                                }
                            }
                        }
                        else
                        {
                            // A selected section without any registered parser marks the whole
                            // translation as a parse error and records an issue, but the loop goes
                            // on with the remaining sections.
                            result = ParseResult.ParseError;
                            rec.Issues.Add((ParseIssue)Resources.GIDS_COULD_NOT_PARSE_UPDATE_G4);
                        }
                    }
                }
                // Post-processing runs when any section succeeded or partly parsed, or when the
                // overall section alone was parsed.
                if ((result == ParseResult.Success || result == ParseResult.ParseError) || possibleMeasurementRecord)
                {
                    // things that an event file has that a Spartan 4 record doesn't.
                    rec.SetOverloadInfo();

                    // some old log files will have postcalibration set wrong.
                    if (null != metaRec && null != metaRec.PostCal && 0.0f == metaRec.PostCal.Deviation)
                    {
                        // The deviation is rebuilt as the calibration offset minus the
                        // pre-calibration sensitivity, so an offset of 94.2 against a sensitivity
                        // of 94.0 gives 0.2.
                        metaRec.PostCal.Deviation = metaRec.PostCal.CalibrationOffset - rec.PreCal.sensitivity;
                    }

                    // do we have Meta data.
                    bool hasMetaDateData = (null != metaRec);
                    // The second argument is the name of the calling method.
                    rec.SetFileHadMetaRecordProp(hasMetaDateData, "Translate");
                    metaRec = metaRec ?? metaDataBlock;
                    metaRec.FileName = rec.FilePath;
                    // The id is derived only after the section parsers have filled the record's
                    // meter type, serial number, start time and sequence id.
                    metaRec.UniqueFileId = GetUniqueFileId(rec);
                    rec.UniqueFileId = metaRec.UniqueFileId;

                    // Each general info value from the parsed file fills only a blank metadata
                    // field; values already present in the metadata win.
                    if (string.IsNullOrEmpty(metaRec.GeneralBlock.GeneralInfo.User) && !string.IsNullOrEmpty(rec.User))
                    {
                        metaRec.GeneralBlock.GeneralInfo.User = rec.User;
                    }
                    if (string.IsNullOrEmpty(metaRec.GeneralBlock.GeneralInfo.JobDescription) && !string.IsNullOrEmpty(rec.JobDescription))
                    {
                        metaRec.GeneralBlock.GeneralInfo.JobDescription = rec.JobDescription;
                    }
                    if (string.IsNullOrEmpty(metaRec.GeneralBlock.GeneralInfo.Location) && !string.IsNullOrEmpty(rec.Location))
                    {
                        metaRec.GeneralBlock.GeneralInfo.Location = rec.Location;
                    }
                    if (string.IsNullOrEmpty(metaRec.GeneralBlock.GeneralInfo.Note) && !string.IsNullOrEmpty(rec.GenInfoNote))
                    {
                        metaRec.GeneralBlock.GeneralInfo.Note = rec.GenInfoNote;
                    }
                    // A post-calibration date of 0 means none was parsed. The metadata's own
                    // post-calibration is tried first, then the calibration history.
                    if (0 == rec.PostCal.date)
                    {
                        if (null != metaRec && null != metaRec.PostCal && metaRec.PostCal.CalibrationDate > 0)
                        {
                            PrePostCalSpartan_v2_t postCal = new PrePostCalSpartan_v2_t();
                            postCal.date = metaRec.PostCal.CalibrationDate;
                            postCal.cal_level = metaRec.PostCal.CalibrationLevel;
                            // Sensitivity is minus twenty times the base-10 log of the scale, so a
                            // scale of 0.5 gives about 6.02 and a scale of 10 gives -20.
                            postCal.sensitivity = -(float)(20 * Math.Log10(metaRec.PostCal.CalibrationScale));
                            postCal.deviation = metaRec.PostCal.Deviation;
                            rec.PostCal = postCal;
                        }
                        else
                        {
                            try
                            {
                                model = rec.Model ?? string.Empty;
                                CalHistoryAccessor.CalculateDeviations();
                                // Picks the last entry in history order for the same serial number
                                // and model whose calibration date is later than the record's stop
                                // time. CalculateDeviations is called first so the entry's
                                // Deviation is filled in.
                                var postCal = CalHistoryAccessor.CalHistory.LastOrDefault(d => d.SerialNumber == rec.SerialNumber && d.MeterModel == model && d.CalibrationDate > rec.OverallData.stopTime);
                                if (null != postCal)
                                {
                                    PrePostCalSpartan_v2_t postCalResult = new PrePostCalSpartan_v2_t();
                                    postCalResult.date = postCal.CalibrationDate;
                                    postCalResult.cal_level = postCal.CalibrationLevel;
                                    postCalResult.sensitivity = -(float)(20 * Math.Log10(postCal.CalibrationScale));
                                    postCalResult.deviation = postCal.Deviation;
                                    rec.PostCal = postCalResult;
                                    // The metadata gets the same history entry, so the record and
                                    // the metadata report one post-calibration.
                                    metaRec.PostCal = postCal;
                                }
                            }
                            catch (Exception e)
                            {
                                // Any failure in the history lookup leaves PostCal as it was and
                                // does not stop the translation.
                                e.ToFullExceptionString(int.MaxValue);
                            }
                        }
                    }
                    // HasFlag is true only when every bit of All is in the selection, so a partial
                    // selection skips notes and markers.
                    if (blockSelection.HasFlag(SpartanFileBlock.All))
                    {
                        ExtractNotesAndMarkers(rec);
                    }
                    // The record's settings are applied to the metadata before it is handed back
                    // to the same stream it was read from.
                    rec.MetaRec.ApplyModifiedSettings(rec);
                    rec.MetaRec.WriteToStream(source);
                    // Anything short of a full success is reported as a parse error.
                    if (result != ParseResult.Success) result = ParseResult.ParseError;
                }

            }
            // Errors are returned even when the result is Success, because section errors are
            // accumulated on their own.
            return (result, error);
        }

        /// <summary>
        /// Loops until the section yields a result. If the entry's offset holds the expected tag,
        /// as either a file header or a block header, a parser is chosen and run. Otherwise the
        /// fallback scan moves the offset and the loop retries. It ends with BadFileHeader when the
        /// scan finds nothing and with ParseError when the offset is outside the stream.
        /// </summary>
        public (ParseResult result, ParseError error) TranslateSection(int start, Stream source, ISpartanRecord record, (FileSectionAttribute section, FieldInfo field) section, Dictionary<SpartanFileBlockVersion, Func<ISpartanRecordParser>> sectionParsers, ref ManifestEntrySpartan_t manifestEntry)
        {
            ParseResult result = ParseResult.NoResult;
            ParseError error = ParseError.None;
            SpartanRecord rec = record as SpartanRecord;
            if (null != rec)
            {
                // A successful scan rewrites manifestEntry.startOffset but leaves result at
                // NoResult, which makes the next pass probe the new offset.
                while (ParseResult.NoResult == result)
                {
                    // Make sure we're trying to read a section that is worth something.
                    if (manifestEntry.startOffset >= 0 && manifestEntry.startOffset < source.Length)
                    {
                        SpartanFileBlockVersion ver = SpartanFileBlockVersion.Unknown;
                        bool bHeader = false;
                        source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                        // A short read near the end of the stream leaves the remaining bytes of
                        // the new buffer at zero.
                        byte[] buffer = new byte[Math.Max(FileHeaderSize, BlockHeaderSize)];
                        source.Read(buffer, 0, buffer.Length);
                        // Both header shapes are taken from the same bytes at offset 0, because it
                        // is not known in advance which form this section uses.
                        FileInfoHeaderSpartan_t fileHeader = TaldeFen.ByteArrayToStruct<FileInfoHeaderSpartan_t>(buffer, 0);
                        BlockHeaderSpartan_t blockHeader = TaldeFen.ByteArrayToStruct<BlockHeaderSpartan_t>(buffer, 0);
                        BlockTagSpartan desiredSectionTag = ManifestTagToBlockTag(section.section.Section);
                        // The file header form is checked first; the block header form is tried
                        // only when it does not match.
                        if (desiredSectionTag == GetBlockTagFromStartTag(fileHeader.tag))
                        {
                            bHeader = true;
                            ver = (SpartanFileBlockVersion)fileHeader.ver;
                        }
                        else if (desiredSectionTag == GetBlockTagFromStartTag(blockHeader.starttag))
                        {
                            bHeader = true;
                            ver = (SpartanFileBlockVersion)blockHeader.ver;
                        }

                        if (bHeader)
                        {
                            // Get the correct parser for that block and negotiate "downwards" in the case of a higher block version 
                            // than we support.
                            if (!sectionParsers.TryGetValue(ver, out Func<ISpartanRecordParser> parser))
                            {
                                // When the file's version has no exact parser, the highest
                                // registered version not above it is used. With parsers for 1 and
                                // 3, a file version of 5 gets 3 and a version of 2 gets 1; with
                                // none at or below the file version, the default pair's null Value
                                // leads to the error branch.
                                parser = sectionParsers.Where(p => p.Key <= ver).OrderBy(p => p.Key).LastOrDefault().Value;
                            }
                            if (null != parser)
                            {
                                if (section.section.Section == SpartanFileBlock.Overall) {
                                    // The overall section's version is always taken from the file
                                    // header form, even when the match came from the block header
                                    // form.
                                    rec.OverallDataVer = fileHeader.ver;
                                }
                            (ParseResult readResult, ParseError parseError) = parser().Parse(source, ver, manifestEntry, rec);
                                result = readResult;
                                error = parseError;
                                // A parser returning NoResult would otherwise keep the loop
                                // running, so it is turned into ParseError.
                                if (result == ParseResult.NoResult)
                                {
                                    result = ParseResult.ParseError;
                                }
                            }
                            else
                            {
                                result = ParseResult.ParseError;
                                rec.Issues.Add((ParseIssue)Resources.GIDS_COULD_NOT_PARSE_UPDATE_G4);
                            }
                        }
                        else
                        {
                            // resolve the "version" to a ParseError
                            if (Enum.TryParse<ParseError>(desiredSectionTag.ToString(), out ParseError err))
                            {
                                error = err;
                            }
                            // The scan starts from the start position passed by Translate, not
                            // from the entry's own offset.
                            if (!PanicInTheParser(start, section.section.Section, source, ref manifestEntry))
                            {
                                result = ParseResult.BadFileHeader;
                            }
                        }
                    }
                    else
                    {
                        // An offset outside the stream ends the loop with ParseError and no scan.
                        result = ParseResult.ParseError;
                    }
                }
            }
            return (result, error);
        }

        public virtual bool ValidateBlock(BlockHeaderSpartan_t header, BlockFooterSpartan_t footer, IEnumerable<byte> body, BlockTagSpartan tag, int version)
        {
            // The CRC is computed only when the header and footer checks pass, because of the
            // short-circuiting &&.
            return ValidateHeaderFooter(header, footer, tag, version) && ValidateCrc(footer, body);
        }

        /// <summary>
        /// Stricter than VerifyBlockHeader: the version must be exactly equal, the length strictly
        /// positive, and both tags must match. No -1 mapping is applied and no reason text is
        /// produced.
        /// </summary>
        public virtual bool ValidateHeaderFooter(BlockHeaderSpartan_t header, BlockFooterSpartan_t footer, BlockTagSpartan tag, int version)
        {
            return header.starttag == (Int32)tag + StartTagOffset &&
                    footer.endtag == (Int32)tag + EndTagOffset &&
                    header.ver == version &&
                    header.length > 0;
        }

        public virtual bool ValidateCrc(BlockFooterSpartan_t footer, IEnumerable<byte> body)
        {
            // CRC-16 with a seed of 0 over the whole body, compared against the footer's stored
            // crc.
            return footer.crc == Crc.Crc16(0, body.ToArray());
        }

        #endregion ISpartanRecordVersion

        protected int GetIncrement<T>(T block)
        {
            // Total bytes one block takes on disk: if the body struct were 40 bytes, the header 12
            // and the footer 8, the increment would be 60.
            return Marshal.SizeOf(block) + Marshal.SizeOf<BlockHeaderSpartan_t>() + Marshal.SizeOf<BlockFooterSpartan_t>();
        }

        /// <summary>
        /// Runs at most once per metadata record, because it sets OverrideNotes at the end. It
        /// rebuilds GenInfoNote from the summary lines plus rec.Notes, leaving out marker lines and
        /// the could-not-parse text. Timestamped marker notes that fall within the time history
        /// become markers, merged with existing ones.
        /// </summary>
        private void ExtractNotesAndMarkers(SpartanRecord rec)
        {
            if (!rec.MetaRec.OverrideNotes)
            {
                string notes = string.Empty;
                // This will manipulate the General Info Note to have only top
                // level user entered notes (and may contain the note from the 21).
                var noteItems = SplitSummaryNote(rec.GenInfoNote, rec.MeterType);
                foreach (string n in rec.Notes)
                {
                    // Notes are compared and stored trimmed, so copies that differ only in
                    // surrounding whitespace are added once.
                    if (!noteItems.Contains(n.Trim()))
                    {
                        noteItems.Add(n.Trim());
                    }
                }

                // Distinct also removes duplicates that were already inside the split summary
                // note.
                noteItems = noteItems.Distinct().ToList();
                // readd notes that aren't 21 markers.
                foreach (
                              string s in
                              noteItems.Where(
                                  s =>
                                      !s.Contains(string.Format("] {0}", SlmConstants.X21_MARKER_CHAR)) &&
                                      !s.Equals(Resources.GIDS_COULD_NOT_PARSE)))
                {
                    // Kept lines are joined through AppendMessage in the order they appear in
                    // noteItems.
                    notes = notes.AppendMessage(s);
                }
                rec.GenInfoNote = SpartanRecord.HandleLineFeeds(notes);

                // Marker creation from Notes only things with a timestamp.
                if (rec.TimeHistory.Count > 0)
                {
                    // Candidate markers are handled in ascending timestamp order.
                    foreach ((ulong mkr, string content) u in ExtractMarkersFromNoteItems(rec, noteItems).OrderBy((o) => o.Item1).ToList()
                   )
                    {
                        int lastIndex = rec.TimeHistory.Count - 1;
                        // Is the marker in *bounds* of data being displayed.
                        if (u.mkr >= rec.TimeHistory[0].TimestampMs && u.mkr <= rec.TimeHistory[lastIndex].TimestampMs)
                        {
                            // Seconds are the milliseconds divided by 1000 and truncated, so
                            // 12345678 ms becomes 12345 s.
                            MarkerInfo newMarker = new MarkerInfo(u.content, -1, -1,
                                                                  (uint)(u.mkr / 1000), u.mkr, "Time History");
                            // An existing marker on the same worksheet at the same millisecond is
                            // merged with the new one instead of being duplicated.
                            int index = rec.MetaRec.MarkersBlock.Markers.FindIndex(0,
                                rec.MetaRec.MarkersBlock.Markers.Count,
                                (x) => x.Worksheet == newMarker.Worksheet && x.UnixTimeStampMs == newMarker.UnixTimeStampMs);
                            if (index >= 0)
                            {
                                // Merge Markers match on Time!
                                if (rec.MetaRec.MarkersBlock.Markers[index].Content != newMarker.Content)
                                {
                                    // Different content is joined with a comma, so "A" merged with
                                    // "B" becomes "A, B"; identical content is left unchanged.
                                    rec.MetaRec.MarkersBlock.Markers[index].Content = $"{rec.MetaRec.MarkersBlock.Markers[index].Content}, {newMarker.Content}";
                                }
                            }
                            else
                            {
                                rec.MetaRec.MarkersBlock.Markers.Add(newMarker);
                            }
                        }
                    }
                    foreach (MarkerInfo marker in rec.MetaRec.MarkersBlock.Markers)
                    {
                        // Markers that only carry a millisecond timestamp get their seconds filled
                        // in the same truncating way.
                        if (0 == marker.UnixTimeStamp)
                        {
                            marker.UnixTimeStamp = (uint)(marker.UnixTimeStampMs / 1000);
                        }
                    }
                }
                // Set the flag indicating that notes have been overridden
                rec.MetaRec.OverrideNotes = true;
            }
        }

        /// <summary>
        /// Carriage returns are removed, the text is split on line feeds with empty lines dropped,
        /// and each line is trimmed. For meters where Is730 is true, a line that starts with a
        /// bracketed text parsing as a date also gets an extra copy with "^" inserted two
        /// characters after the closing bracket. For example, "[T] text" yields the extra line "[T]
        /// ^text", and the original line stays in the list.
        /// </summary>
        public static List<string> SplitSummaryNote(string summaryNote, MeterType model)
        {
            List<string> retList = new List<string>();
            string summaryNoteData = summaryNote.Replace("\r", "");
            // Split up the general note down
            string[] splitter = { "\n" };
            string[] splitNote = summaryNoteData.Split(splitter, StringSplitOptions.RemoveEmptyEntries);
            retList = splitNote.ToList();
            // Lets do a check to remove whitespaces on both sides for each segment
            for (int i = 0; i < retList.Count; i++ )
            {
                retList[i] = retList[i].Trim();
            }
            if (model.Is730())
            {
                string newFormattedString = string.Empty;
                foreach (string item in splitNote)
                {
                    int indexTag = item.IndexOf("[");
                    int indexTagEnd = item.IndexOf("]");
                    if (indexTag == 0 && indexTagEnd > -1)
                    {
                        DateTime dStamp;
                        // The length check guards the Insert, so a line that ends right at or
                        // after the closing bracket gets no copy.
                        if (DateTime.TryParse(item.Substring(1, indexTagEnd - 1), out dStamp) && indexTagEnd + 2 <= item.Length)
                        {
                            newFormattedString = item.Insert(indexTagEnd + 2, "^");
                            retList.Add(newFormattedString.Trim());
                        }
                    }
                }
            }
            return retList;
        }

        /// <summary>
        /// Adds error to the accumulated flags only when success is false. For example, an existing
        /// error A with a failed check B returns A|B, and a passing check returns A unchanged.
        /// </summary>
        public ParseError SetParseErrors(ParseError parseErrors, ParseError error, bool success)
        {
            if (!success)
            {
                parseErrors |= error;
            }
            return parseErrors;
        }

        /// <summary>
        /// Splits each note on "] ". The first part, with "[" removed and "/" turned into "-", is
        /// the timestamp text; the second part is the note text. Only notes whose text starts with
        /// the marker character yield a mark, stored without that first character. Notes with no "]
        /// " get timestamp 0, and parts after the second are dropped.
        /// </summary>
        List<(ulong mkr, string content)> ExtractMarkersFromNoteItems(ISpartanRecord rec, List<string> noteItems)
        {
            // Both slots are overwritten on every pass, so nothing carries over from a previous
            // note.
            string[] splitMkr = {"", ""};
            string[] splitter = {"] "};
            List<(ulong mkr, string content)> marks = new List<(ulong mkr, string content)>();

            // Millisecond timestamps are expected only when the record is a SpartanRecord with
            // TmsEnabled set.
            bool tmsEnabled = rec is SpartanRecord && rec.TmsEnabled;
            // Figure out Notes that are markers, then remove them from notes list.
            for (int i = 0; i < noteItems.Count; i++)
            {
                string[] splitNote = noteItems[i].Split(splitter, StringSplitOptions.RemoveEmptyEntries);
                if (splitNote.Length >= 2)
                {
                    splitMkr[0] = splitNote[0].Replace("[", "").Replace("/", "-").Trim();
                    splitMkr[1] = splitNote[1].Trim();
                }
                else
                {
                    splitMkr[0] = "";
                    splitMkr[1] = splitNote.Length > 0 ? splitNote[0] : "";
                }
                if (splitMkr[1].StartsWith(SlmConstants.X21_MARKER_CHAR))
                {
                    // Notes could be supplied by user to look like markers, even though markers are in the marker section.
                    ulong marker = 0;
                    if (!string.IsNullOrEmpty(splitMkr[0]))
                    {
                        marker = ConvertDateTimeStringToLong(splitMkr[0], tmsEnabled);
                    }
                    marks.Add((marker, splitMkr[1].Substring(1)));
                }
            }
            return marks;
        }

        /// <summary>
        /// Parses the timestamp exactly with the invariant culture, with or without milliseconds
        /// depending on tmsEnabled, and returns 0 when it cannot be parsed. ToLocalTime treats the
        /// unspecified parsed time as UTC, so the resulting Unix milliseconds are those of the text
        /// read as UTC.
        /// </summary>
        private ulong ConvertDateTimeStringToLong(string dateTimeStr, bool tmsEnabled)
        {
            ulong retVal = 0;
            dateTimeStr = dateTimeStr.Replace("[", "").Replace("]", "");
            if (!string.IsNullOrEmpty(dateTimeStr))
            {
                // TMS M3 Enabled Version.
                var dtMask = tmsEnabled ? "yyyy-MM-dd H:mm:ss.fff" : "yyyy-MM-dd H:mm:ss";
                if (tmsEnabled)
                {
                    int index = dateTimeStr.LastIndexOf(":");
                    // When three or fewer characters follow the last colon there are no
                    // milliseconds, so "10:20:30" becomes "10:20:30.000" to fit the mask.
                    if (dateTimeStr.Length - index <= 3)
                    {
                        dateTimeStr = dateTimeStr + ".000";
                    }
                }
                else
                {
                    int index = dateTimeStr.LastIndexOf(".");
                    if (index > 0)
                    {
                        // Any fraction is cut off at the last dot so the text fits the mask
                        // without milliseconds.
                        dateTimeStr = dateTimeStr.Substring(0, index);
                    }
                }
                dateTimeStr = dateTimeStr.Trim();
                DateTime parsed;
                if (DateTime.TryParseExact(dateTimeStr, dtMask,
                                           System.Globalization.CultureInfo.InvariantCulture,
                                           System.Globalization.DateTimeStyles.None, out parsed))
                {
                    retVal =
                        (ulong)
                        new DateTimeOffset(parsed
                            .ToLocalTime())
                            .ToUnixTimeMilliseconds();
                }
            }
            return retVal;
        }

        protected void SwapTwaOn730DueToThemBeingBackwards(ISpartanRecord record, TimeHistoryEntry_t entry, int indexTwa3, int indexTwa5)
        {
            // Applies only to meters where Is730 is true, running firmware below 1.118, when
            // indexTwa5 is positive and the list has an element past indexTwa5 + 1.
            if (record.MeterType.Is730() &&
                entry.X21MetricsList.Count > indexTwa5 + 1 && indexTwa5 > 0 &&
               !record.FwVersion.VersionGreaterOrEqualTo("1.118"))
            {
                (entry.Twa3, entry.Twa5) = (entry.Twa5, entry.Twa3);
                // The list positions are one past the given indexes, and each is rewritten with
                // the value now held in the swapped field.
                entry.X21MetricsList[indexTwa3 + 1] = entry.Twa3;
                entry.X21MetricsList[indexTwa5 + 1] = entry.Twa5;
            }
        }
    }
}
