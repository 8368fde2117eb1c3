/*
 * Merges two recordings of the same device format into one new file, provided both inputs parse,
 * their time spans do not overlap and the measurement settings it compares match. MergeFiles
 * parses both inputs with SpartanTranslator and keeps the parsed records and the translators'
 * manifests in fields. The Combine methods then fill the combined record's summary data in memory.
 * Next, a placeholder manifest is written at offset zero, followed by the overall-data block and
 * four sections copied from the sources in start-time order, with each section's offset and length
 * recorded. Finally the manifest is rewritten with those values and a CRC. The in-memory Combine
 * steps must finish before WriteCombinedOverallData, which reads only the combined record.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.TelvoTec.Interface;
using BrireTo.SDK.TelvoTec.Utilities;
using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SDK.TelvoTec.Utilities
{
    /// <summary>
    /// Holds the state of one merge in fields that MergeFiles sets before any helper runs, so the
    /// helpers take no input except the output stream.
    /// </summary>
    public class SpartanFileMerger
    {
        /// <summary>
        /// Parsed record of the first input; comparing its start time with file2's decides which
        /// input's data is written first in every combine and copy step.
        /// </summary>
        SpartanRecord file1;
        SpartanRecord file2;
        /// <summary>
        /// Output record assembled in memory by the Combine methods and serialized by
        /// WriteCombinedOverallData.
        /// </summary>
        SpartanRecord combined;
        /// <summary>
        /// The translators are kept after parsing because their FileManifest gives the offset and
        /// length of each raw section that the copy methods read back from the source files.
        /// </summary>
        SpartanTranslator trans1;
        SpartanTranslator trans2;

        /// <summary>
        /// Returns a JObject with a boolean Result and a Message; the checks made here are reported
        /// in that reply, while exceptions from parsing or file access are not caught.
        /// </summary>
        public JObject MergeFiles(string file1Path, string file2Path, string outFilePath)
        {
            var retReply = new JObject();

            // The output must not exist yet; FileMode.CreateNew below would otherwise throw, and
            // this check turns that case into a failure reply.
            if (File.Exists(file1Path) && File.Exists(file2Path) && !File.Exists(outFilePath))
            {
                this.trans1 = new SpartanTranslator();
                this.trans2 = new SpartanTranslator();

                // Each translator parses one whole file and keeps that file's manifest for the
                // section copiers used later.
                var reply1 = this.trans1.TranslateFileComplete(file1Path);
                var reply2 = this.trans2.TranslateFileComplete(file2Path);

                // Only the first entry of each record list is used; if either is not a
                // SpartanRecord the merge stops with a parse failure.
                if (reply1.Item2.RecordList[0].Record is SpartanRecord && reply2.Item2.RecordList[0].Record is SpartanRecord)
                {
                    this.file1 = (SpartanRecord)reply1.Item2.RecordList[0].Record;
                    this.file2 = (SpartanRecord)reply2.Item2.RecordList[0].Record;

                    // Computed before the time check so the failure branch can tell an overlap
                    // apart from a settings mismatch.
                    bool allSettingsMatch = CheckMatchingSettings(this.file1, this.file2);

                    // The two time spans must be disjoint: file1 starts after file2 stops or stops
                    // before file2 starts. For example, file1 from 100 to 200 and file2 from 250
                    // to 400 pass because 200 < 250, while file2 from 150 to 400 is refused as an
                    // overlap.
                    if (((this.file1.OverallData.startTime > this.file2.OverallData.stopTime || this.file1.OverallData.stopTime < this.file2.OverallData.startTime)) && allSettingsMatch)
                    {
                        // The manifest is filled in two passes: header fields now, and the five
                        // entry offsets and lengths after each section has been written.
                        var newManifest = new ManifestBlockSpartan_t();

                        newManifest.manifestHeader.name = SpartanConstants.ManifestString;
                        newManifest.blockHeader.starttag = 730000011;
                        newManifest.blockFooter.endtag = -729999989;
                        newManifest.blockHeader.ver = SpartanConstants.ManifestVersion;
                        // The block length counts only the manifest entries, not the block or
                        // manifest headers.
                        int manifestEntryTotalLength = Marshal.SizeOf<ManifestEntrySpartan_t>(newManifest.overallManifestEntry) * 5; // 5 entries
                        newManifest.blockHeader.length = manifestEntryTotalLength;

                        this.combined = new SpartanRecord();
                        // Settings and device info come from file1 alone; CheckMatchingSettings
                        // has already required the fields it compares to be equal in both inputs.
                        this.combined.MeasSettings = this.file1.MeasSettings;
                        this.combined.SysSettings = this.file1.SysSettings;
                        this.combined.FilePath = outFilePath;
                        // The output file name also becomes the name field of the overall data
                        // file header.
                        this.combined.DataFileName = Path.GetFileName(outFilePath);
                        this.combined.DeviceInfo = this.file1.DeviceInfo;

                        // These four in-memory steps fill the combined record and must finish
                        // before WriteCombinedOverallData serializes it.
                        CombineOverallData();
                        CombineExceedances();
                        CombineOBA();
                        CombinePrePostCal();

                        // CreateNew throws if the path has appeared since the existence check
                        // above.
                        FileStream outFile = new FileStream(outFilePath, FileMode.CreateNew);

                        // The first manifest write reserves its space at the start of the file and
                        // leaves the stream position just past it, so the first section begins
                        // there.
                        WriteManifest(outFile, newManifest);                        

                        // Each section records its start as the current stream position and its
                        // length as the distance the position advanced; Position is cast to int,
                        // so offsets and lengths are stored as 32-bit values.
                        newManifest.overallManifestEntry.startOffset = (int)outFile.Position;
                        newManifest.overallManifestEntry.tag = 0;
                        WriteCombinedOverallData(outFile);
                        newManifest.overallManifestEntry.length = (int)outFile.Position - newManifest.overallManifestEntry.startOffset;

                        // A section helper writes nothing when neither source has that section,
                        // leaving the entry with its start at the current position and a length of
                        // zero.
                        newManifest.sessionLogManifestEntry.startOffset = (int)outFile.Position;
                        newManifest.sessionLogManifestEntry.tag = 1;
                        CombineSessionLogData(outFile);
                        newManifest.sessionLogManifestEntry.length = (int)outFile.Position - newManifest.sessionLogManifestEntry.startOffset;


                        newManifest.notesManifestEntry.startOffset = (int)outFile.Position;
                        newManifest.notesManifestEntry.tag = 2;
                        CombineNotes(outFile);
                        newManifest.notesManifestEntry.length = (int)outFile.Position - newManifest.notesManifestEntry.startOffset;

                        // Tags 0 to 4 identify the five entries in the order their sections are
                        // written.
                        newManifest.timeHistManifestEntry.startOffset = (int)outFile.Position;
                        newManifest.timeHistManifestEntry.tag = 3;
                        CombineTimeHistoryData(outFile);
                        newManifest.timeHistManifestEntry.length = (int)outFile.Position - newManifest.timeHistManifestEntry.startOffset;

                        newManifest.soundRecordsManifestEntry.startOffset = (int)outFile.Position;
                        newManifest.soundRecordsManifestEntry.tag = 4;
                        CombineSoundRecords(outFile);
                        newManifest.soundRecordsManifestEntry.length = (int)outFile.Position - newManifest.soundRecordsManifestEntry.startOffset;

                        //Output manifest again but with validation CRC
                        byte[] retArray = TaldeFen.StructToByteArray(newManifest);
                        // The CRC is computed over the serialized manifest before the footer CRC
                        // is set, and covers only the bytes after the block header and manifest
                        // header, spanning the five entries.
                        newManifest.blockFooter.crc = Crc.Crc16(0, retArray, Marshal.SizeOf<BlockHeaderSpartan_t>(newManifest.blockHeader) + Marshal.SizeOf<FileInfoHeaderSpartan_t>(newManifest.manifestHeader), Marshal.SizeOf<ManifestEntrySpartan_t>(newManifest.overallManifestEntry) * 5);
                        // WriteManifest seeks back to offset zero, so this overwrites the
                        // placeholder with the final offsets, lengths and CRC; the struct is the
                        // same size, so no section bytes move.
                        WriteManifest(outFile, newManifest);

                        outFile.Close();

                        // Success is reported only after the final manifest write and the close.
                        retReply["Result"] = true;
                        retReply["Message"] = "Files merged successfully";
                    }
                    else
                    {
                        retReply["Result"] = false;

                        // Any false from CheckMatchingSettings leads to the message below,
                        // whichever of its checks failed.
                        if (allSettingsMatch)
                        {
                            retReply["Message"] = "Files overlap";
                        }
                        else
                        {
                            retReply["Message"] = "No virtual dosimeter settings match";
                        }
                    }
                }
                else
                {
                    retReply["Result"] = false;
                    retReply["Message"] = "Unable to parse input files";
                }
            }
            else
            {
                retReply["Result"] = false;
                retReply["Message"] = "Input files do not exist or output file already exists";
            }

            return retReply;
        }

        /// <summary>
        /// Copies each source's sound-record section byte for byte, headers included, and writes
        /// the earlier recording's bytes first; no new header, footer or CRC is built for this
        /// section.
        /// </summary>
        void CombineSoundRecords(FileStream outFile)
        {
            // Skipped when both sources report a zero length; if only one source has sound
            // records, the other contributes an empty array.
            if (trans1.FileManifest.soundRecordsManifestEntry.length > 0 || trans2.FileManifest.soundRecordsManifestEntry.length > 0)
            {
                var byteLen1 = trans1.FileManifest.soundRecordsManifestEntry.length;
                var byteLen2 = trans2.FileManifest.soundRecordsManifestEntry.length;

                // Arrays are sized from the manifest lengths, so a source without this section
                // gives an empty array and a zero-byte read.
                var byteArr1 = new byte[byteLen1];
                var byteArr2 = new byte[byteLen2];

                // Each source file is opened, read at its manifest offset and closed before
                // anything is written to the output.
                var file1Fs = File.OpenRead(this.file1.FilePath);

                file1Fs.Seek(trans1.FileManifest.soundRecordsManifestEntry.startOffset, SeekOrigin.Begin);
                file1Fs.Read(byteArr1, 0, byteLen1);
                file1Fs.Close();

                var file2Fs = File.OpenRead(this.file2.FilePath);

                file2Fs.Seek(trans2.FileManifest.soundRecordsManifestEntry.startOffset, SeekOrigin.Begin);
                file2Fs.Read(byteArr2, 0, byteLen2);
                file2Fs.Close();

                // When the start times are equal the else branch runs and file2's bytes come
                // first.
                if (this.file1.OverallData.startTime < this.file2.OverallData.startTime)
                {
                    outFile.Write(byteArr1, 0, byteLen1);
                    outFile.Write(byteArr2, 0, byteLen2);
                }
                else
                {
                    outFile.Write(byteArr2, 0, byteLen2);
                    outFile.Write(byteArr1, 0, byteLen1);
                }

                outFile.Flush();
            }
        }

        /// <summary>
        /// Rebuilds the notes section by stripping the file header, block header and block footer
        /// from each source section. It then writes one new file header, a block header whose
        /// length is the combined payload, both payloads in start-time order, and a footer whose
        /// CRC covers those payloads.
        /// </summary>
        void CombineNotes(FileStream outFile)
        {
            if (trans1.FileManifest.notesManifestEntry.length > 0 || trans2.FileManifest.notesManifestEntry.length > 0)
            {
                // Build file header
                FileInfoHeaderSpartan_t fileHeader = new FileInfoHeaderSpartan_t();
                fileHeader.name = "NOTE";
                fileHeader.tag = 730000010;
                fileHeader.ver = SpartanConstants.NotesVersion;
                fileHeader.size = 0;

                // Build block header
                BlockHeaderSpartan_t blockHeader = new BlockHeaderSpartan_t();
                blockHeader.starttag = 730000010;
                blockHeader.ver = SpartanConstants.NotesVersion;
                blockHeader.length = 0;

                BlockFooterSpartan_t blockFooter = new BlockFooterSpartan_t();
                blockFooter.endtag = -729999990;

                // Extract notes from file 1
                var byteLen = Math.Max(0, trans1.FileManifest.notesManifestEntry.length - Marshal.SizeOf(fileHeader) - Marshal.SizeOf(blockHeader) - Marshal.SizeOf(blockFooter));
                // Payload length is the section length minus the three framing structs, clamped at
                // zero. For example, if the structs total 60 bytes, a 200-byte section leaves 140
                // payload bytes, and an absent section of length 0 gives 0 rather than a negative
                // size.
                var byteLen2 = Math.Max(0, trans2.FileManifest.notesManifestEntry.length - Marshal.SizeOf(fileHeader) - Marshal.SizeOf(blockHeader) - Marshal.SizeOf(blockFooter));

                var byteArr = new byte[byteLen];
                var byteArr2 = new byte[byteLen2];

                // Set before the header is serialized below, so the written block header already
                // carries the summed payload length.
                blockHeader.length = byteLen + byteLen2;

                var file1Fs = File.OpenRead(this.file1.FilePath);

                // Reading starts past the source's file and block headers, so only the payload is
                // copied; the source footer is not copied because the read length already excludes
                // it.
                file1Fs.Seek(trans1.FileManifest.notesManifestEntry.startOffset + Marshal.SizeOf(fileHeader) + Marshal.SizeOf(blockHeader), SeekOrigin.Begin);
                file1Fs.Read(byteArr, 0, byteLen);
                file1Fs.Close();

                var file2Fs = File.OpenRead(this.file2.FilePath);

                file2Fs.Seek(trans2.FileManifest.notesManifestEntry.startOffset + Marshal.SizeOf(fileHeader) + Marshal.SizeOf(blockHeader), SeekOrigin.Begin);
                file2Fs.Read(byteArr2, 0, byteLen2);
                file2Fs.Close();

                // Write file header
                outFile.Write(TaldeFen.StructToByteArray(fileHeader), 0, Marshal.SizeOf(fileHeader));

                // Write block header
                outFile.Write(TaldeFen.StructToByteArray(blockHeader), 0, Marshal.SizeOf(blockHeader));
       
                // The CRC is chained through both payloads in the order they are written, so
                // swapping the order changes the value stored in the footer.
                var crc = (ushort)0;

                // Order notess and write to out file
                if (this.file1.OverallData.startTime < this.file2.OverallData.startTime)
                {
                    outFile.Write(byteArr, 0, byteLen);
                    crc = Crc.Crc16(crc, byteArr, 0, byteLen);
                    outFile.Write(byteArr2, 0, byteLen2);
                    crc = Crc.Crc16(crc, byteArr2, 0, byteLen2);
                }
                else
                {
                    outFile.Write(byteArr2, 0, byteLen2);
                    crc = Crc.Crc16(crc, byteArr2, 0, byteLen2);
                    outFile.Write(byteArr, 0, byteLen);
                    crc = Crc.Crc16(crc, byteArr, 0, byteLen);
                }

                // Write block footer
                blockFooter.crc = crc;
                // The footer directly follows the payloads and is serialized only after its CRC
                // has been set.
                outFile.Write(TaldeFen.StructToByteArray(blockFooter), 0, Marshal.SizeOf(blockFooter));

                outFile.Flush();
            }
        }

        /// <summary>
        /// Rebuilds the session-log section the same way as the notes section, using its own name,
        /// tag, version and end tag.
        /// </summary>
        void CombineSessionLogData(FileStream outFile)
        {
            if (trans1.FileManifest.sessionLogManifestEntry.length > 0 || trans2.FileManifest.sessionLogManifestEntry.length > 0)
            {
                // Build file header
                FileInfoHeaderSpartan_t fileHeader = new FileInfoHeaderSpartan_t();
                fileHeader.name = "SLOG";
                fileHeader.tag = 730000009;
                fileHeader.ver = SpartanConstants.SLogVersion;
                fileHeader.size = 0;

                // Build block header
                BlockHeaderSpartan_t blockHeader = new BlockHeaderSpartan_t();
                blockHeader.starttag = 730000009;
                blockHeader.ver = SpartanConstants.SLogVersion;
                blockHeader.length = 0;

                BlockFooterSpartan_t blockFooter = new BlockFooterSpartan_t();
                blockFooter.endtag = -729999991;

                // Extract session log from both files
                var byteLen = Math.Max(0, trans1.FileManifest.sessionLogManifestEntry.length - Marshal.SizeOf(fileHeader) - Marshal.SizeOf(blockHeader) - Marshal.SizeOf(blockFooter));
                // Payload lengths exclude the three framing structs and are clamped at zero, so a
                // source without a session log contributes nothing.
                var byteLen2 = Math.Max(0, trans2.FileManifest.sessionLogManifestEntry.length - Marshal.SizeOf(fileHeader) - Marshal.SizeOf(blockHeader) - Marshal.SizeOf(blockFooter));

                var byteArr = new byte[byteLen];
                var byteArr2 = new byte[byteLen2];

                // The header length is the sum of both payloads and does not include the framing
                // structs.
                blockHeader.length = byteLen + byteLen2;

                var file1Fs = File.OpenRead(this.file1.FilePath);

                file1Fs.Seek(trans1.FileManifest.sessionLogManifestEntry.startOffset + Marshal.SizeOf(fileHeader) + Marshal.SizeOf(blockHeader), SeekOrigin.Begin);
                file1Fs.Read(byteArr, 0, byteLen);
                file1Fs.Close();

                var file2Fs = File.OpenRead(this.file2.FilePath);

                file2Fs.Seek(trans2.FileManifest.sessionLogManifestEntry.startOffset + Marshal.SizeOf(fileHeader) + Marshal.SizeOf(blockHeader), SeekOrigin.Begin);
                file2Fs.Read(byteArr2, 0, byteLen2);
                file2Fs.Close();

                // Write file header
                outFile.Write(TaldeFen.StructToByteArray(fileHeader), 0, Marshal.SizeOf(fileHeader));

                // Write block header
                outFile.Write(TaldeFen.StructToByteArray(blockHeader), 0, Marshal.SizeOf(blockHeader));

                // Starts from zero and is carried through both payloads in the same order they are
                // written.
                var crc = (ushort)0;

                // Order session logs and write to out file
                if (this.file1.OverallData.startTime < this.file2.OverallData.startTime)
                {
                    outFile.Write(byteArr, 0, byteLen);
                    crc = Crc.Crc16(crc, byteArr, 0, byteLen);
                    outFile.Write(byteArr2, 0, byteLen2);
                    crc = Crc.Crc16(crc, byteArr2, 0, byteLen2);
                }
                else
                {
                    outFile.Write(byteArr2, 0, byteLen2);
                    crc = Crc.Crc16(crc, byteArr2, 0, byteLen2);
                    outFile.Write(byteArr, 0, byteLen);
                    crc = Crc.Crc16(crc, byteArr, 0, byteLen);
                }

                // Write block footer
                blockFooter.crc = crc;
                // The footer with the chained CRC closes the block.
                outFile.Write(TaldeFen.StructToByteArray(blockFooter), 0, Marshal.SizeOf(blockFooter));

                outFile.Flush();
            }
        }

        /// <summary>
        /// Rebuilds the time-history section as one new file header with size zero, followed by
        /// each source's section minus its file header. Unlike notes and session logs, no block
        /// header, footer or CRC is built here.
        /// </summary>
        void CombineTimeHistoryData(FileStream outFile)
        {
            if (trans1.FileManifest.timeHistManifestEntry.length > 0 || trans2.FileManifest.timeHistManifestEntry.length > 0)
            {
                // Build file header
                FileInfoHeaderSpartan_t fileHeader = new FileInfoHeaderSpartan_t();
                fileHeader.name = "TIMEHIST";
                fileHeader.tag = 730000007;
                fileHeader.ver = SpartanConstants.THVersion;
                fileHeader.size = 0;

                // Only the source file header is subtracted, so everything after it in each source
                // section, up to the manifest length, is copied unchanged.
                var byteLen1 = Math.Max(0, trans1.FileManifest.timeHistManifestEntry.length - Marshal.SizeOf(fileHeader));
                var byteLen2 = Math.Max(0, trans2.FileManifest.timeHistManifestEntry.length - Marshal.SizeOf(fileHeader));

                var file1Arr = new byte[byteLen1];
                var file2Arr = new byte[byteLen2];

                // Read time hist file 1
                var file1Fs = File.OpenRead(this.file1.FilePath);

                // Seeks past the source's file header to the start of its time-history body.
                file1Fs.Seek(trans1.FileManifest.timeHistManifestEntry.startOffset + Marshal.SizeOf(fileHeader), SeekOrigin.Begin);
                file1Fs.Read(file1Arr, 0, byteLen1);
                file1Fs.Close();

               // Read time hist file 2
                var file2Fs = File.OpenRead(this.file2.FilePath);

                file2Fs.Seek(trans2.FileManifest.timeHistManifestEntry.startOffset + Marshal.SizeOf(fileHeader), SeekOrigin.Begin);
                file2Fs.Read(file2Arr, 0, byteLen2);
                file2Fs.Close();

                // Order and write to output file
                outFile.Write(TaldeFen.StructToByteArray(fileHeader), 0, Marshal.SizeOf(fileHeader));

                // The earlier recording goes first; equal start times put file2 first.
                if (this.file1.OverallData.startTime < this.file2.OverallData.startTime)
                {
                    outFile.Write(file1Arr, 0, byteLen1);
                    outFile.Write(file2Arr, 0, byteLen2);
                }
                else
                { 
                    outFile.Write(file2Arr, 0, byteLen2);
                    outFile.Write(file1Arr, 0, byteLen1);
                }

                outFile.Flush();
            }
        }

        /// <summary>
        /// Serializes the manifest and writes it at offset zero, leaving the stream position just
        /// past it; MergeFiles relies on that position after the first call.
        /// </summary>
        void WriteManifest(FileStream file, ManifestBlockSpartan_t manifest)
        {
            file.Seek(0, SeekOrigin.Begin);
            var byteArr = TaldeFen.StructToByteArray(manifest);
            file.Write(byteArr, 0, byteArr.Length);
            file.Flush();
        }

        /// <summary>
        /// Serializes the combined record as one overall-data struct. Each sub-block gets its start
        /// tag and version, a length equal to the marshalled size of its payload, a CRC16 of that
        /// payload seeded with zero, and an end tag.
        /// </summary>
        void WriteCombinedOverallData(FileStream file)
        {
            var ret = new OverallDataFileSpartan_t();

            ret.fileHeader.tag = 730000004;
            ret.fileHeader.ver = SpartanConstants.OverallFileVersion;
            ret.fileHeader.name = combined.DataFileName;
            // The file header size counts everything in the struct after the file header itself.
            ret.fileHeader.size = Marshal.SizeOf(ret) - Marshal.SizeOf(ret.fileHeader);

            ret.deviceInfoHeader.starttag = 730000012;
            ret.deviceInfoHeader.ver = SpartanConstants.DeviceInfoVersion;
            ret.deviceInfo = combined.DeviceInfo;
            ret.deviceInfoHeader.length = Marshal.SizeOf(ret.deviceInfo);
            // The CRC is taken over the serialized device info for exactly its marshalled size.
            ret.deviceInfoFooter.crc = Crc.Crc16(0, TaldeFen.StructToByteArray(combined.DeviceInfo), 0, Marshal.SizeOf(ret.deviceInfo));
            ret.deviceInfoFooter.endtag = -729999988;

            ret.systemSettingsHeader.starttag = 730000001;
            ret.systemSettingsHeader.ver = SpartanConstants.SystemSettingsVersion;
            // System settings are rebuilt field by field from the combined record rather than
            // assigned whole, with AdminFlags set to zero; any field not assigned here keeps its
            // default value.
            ret.systemSettings = new SysSettingsSpartan_t();
            ret.systemSettings.AutoOffTime = combined.SysSettings.AutoOffTime;
            ret.systemSettings.BLEAuthKey = combined.SysSettings.BLEAuthKey;
            ret.systemSettings.CalLevel = combined.SysSettings.CalLevel;
            ret.systemSettings.DateFormat = combined.SysSettings.DateFormat;
            ret.systemSettings.dBReference = combined.SysSettings.dBReference;
            ret.systemSettings.DecimalChar = combined.SysSettings.DecimalChar;
            ret.systemSettings.Language = combined.SysSettings.Language;
            ret.systemSettings.NoiseLevel = combined.SysSettings.NoiseLevel;
            ret.systemSettings.UserDefinedName = combined.SysSettings.UserDefinedName;
            ret.systemSettings.AdminFlags = 0;

            ret.systemSettingsHeader.length = Marshal.SizeOf(ret.systemSettings);
            // The CRC is computed after every field is set, so it matches the bytes that get
            // written.
            ret.systemSettingsFooter.crc = Crc.Crc16(0, TaldeFen.StructToByteArray(ret.systemSettings), 0, Marshal.SizeOf(ret.systemSettings));
            ret.systemSettingsFooter.endtag = -729999999;

            ret.measurementSettingsHeader.starttag = 730000002;
            ret.measurementSettingsHeader.ver = SpartanConstants.MeasSettingsVersion;
            ret.measurementSettings = combined.MeasSettings;
            ret.measurementSettingsHeader.length = Marshal.SizeOf(ret.measurementSettings);
            ret.measurementSettingsFooter.crc = Crc.Crc16(0, TaldeFen.StructToByteArray(combined.MeasSettings), 0, Marshal.SizeOf(ret.measurementSettings));
            ret.measurementSettingsFooter.endtag = -729999998;

            ret.overallDataHeader.starttag = 730000004;
            ret.overallDataHeader.ver = SpartanConstants.OverallDataVersion;
            ret.overallDataHeader.length = Marshal.SizeOf(ret.overallData);
            ret.overallData = combined.OverallData;
            ret.overallDataFooter.crc = Crc.Crc16(0, TaldeFen.StructToByteArray(ret.overallData), 0, Marshal.SizeOf(ret.overallData));
            ret.overallDataFooter.endtag = -729999996;            

            ret.obaDataHeader.starttag = 730000006;
            ret.obaDataHeader.ver = SpartanConstants.ObaDataVersion;
            ret.obaData = combined.ObaData;
            ret.obaDataHeader.length = Marshal.SizeOf(ret.obaData);
            ret.obaDataFooter.crc = Crc.Crc16(0, TaldeFen.StructToByteArray(ret.obaData), 0, Marshal.SizeOf(ret.obaData));
            ret.obaDataFooter.endtag = -729999994;

            ret.excdDataHeader.starttag = 730000015;
            ret.excdDataHeader.ver = SpartanConstants.ExcdDataVersion;
            // Exceedance data comes from CombineExceedances, which may leave every record at zero.
            ret.excdData = combined.ExcdData;
            ret.excdDataHeader.length = Marshal.SizeOf(ret.excdData);
            ret.excdDataFooter.crc = Crc.Crc16(0, TaldeFen.StructToByteArray(ret.excdData), 0, Marshal.SizeOf(ret.excdData));
            ret.excdDataFooter.endtag = -729999985;

            ret.preCalDataHeader.starttag = 730000013;
            ret.preCalDataHeader.ver = SpartanConstants.PrePostCalVersion;
            // Pre- and post-calibration may come from different sources, as chosen by
            // CombinePrePostCal.
            ret.preCalData = combined.PreCal;
            ret.preCalDataHeader.length = Marshal.SizeOf(ret.preCalData);
            ret.preCalDataFooter.crc = Crc.Crc16(0, TaldeFen.StructToByteArray(ret.preCalData), 0, Marshal.SizeOf(ret.preCalData));
            ret.preCalDataFooter.endtag = -729999987;

            ret.postCalDataHeader.starttag = 730000014;
            ret.postCalDataHeader.ver = SpartanConstants.PrePostCalVersion;
            ret.postCalData = combined.PostCal;
            ret.postCalDataHeader.length = Marshal.SizeOf(ret.postCalData);
            ret.postCalDataFooter.crc = Crc.Crc16(0, TaldeFen.StructToByteArray(ret.postCalData), 0, Marshal.SizeOf(ret.postCalData));
            ret.postCalDataFooter.endtag = -729999986;

            // The whole struct is serialized in one piece and written at the current position,
            // which MergeFiles has recorded as the overall section's start.
            var byteArr = TaldeFen.StructToByteArray(ret);

            file.Write(byteArr, 0, byteArr.Length);
            file.Flush();
        }

        /// <summary>
        /// Builds the combined overall data. Start values come from the recording that starts first
        /// and stop values from the other; counters and durations are summed and flags are OR-ed.
        /// Per-weighting detectors are merged, and each virtual dosimeter's dose and level are
        /// combined.
        /// </summary>
        void CombineOverallData()
        {
            var tempOverallData = new OverallDataSpartan_t();
            tempOverallData.detectors = new DetectorTs_t[SpartanConstants.NumWeightings];
            tempOverallData.twa = new Twa_t[SpartanConstants.NumVirtDos];

            // For example, if file1 starts at 100 and file2 at 300, the result starts at 100 with
            // file1's battery estimate and stops at file2's stop time; because the spans are
            // disjoint, the later starter also stops later.
            if (this.file1.OverallData.startTime < this.file2.OverallData.startTime)
            {
                tempOverallData.startTime = this.file1.OverallData.startTime;
                tempOverallData.startBattRunTimeEst = this.file1.OverallData.startBattRunTimeEst;
                tempOverallData.stopTime = this.file2.OverallData.stopTime;
                tempOverallData.stopBattRunTimeEst = this.file2.OverallData.stopBattRunTimeEst;
            }
            else
            {
                tempOverallData.startTime = this.file2.OverallData.startTime;
                tempOverallData.startBattRunTimeEst = this.file2.OverallData.startBattRunTimeEst;
                tempOverallData.stopTime = this.file1.OverallData.stopTime;
                tempOverallData.stopBattRunTimeEst = this.file1.OverallData.stopBattRunTimeEst;
            }

            tempOverallData.overallBumpCount = this.file1.OverallData.overallBumpCount + this.file2.OverallData.overallBumpCount;
            tempOverallData.overallMotionCount = this.file1.OverallData.overallMotionCount + this.file2.OverallData.overallMotionCount;
            tempOverallData.overallCount = this.file1.OverallData.overallCount + this.file2.OverallData.overallCount;
            // Flags are OR-ed, so a flag set in either recording stays set.
            tempOverallData.overallFlags = this.file1.OverallData.overallFlags | this.file2.OverallData.overallFlags;
            tempOverallData.overloadCount = this.file1.OverallData.overloadCount + this.file2.OverallData.overloadCount;
            tempOverallData.overloadDuration = this.file1.OverallData.overloadDuration + this.file2.OverallData.overloadDuration;

            // Each weighting slot is merged on its own; the source detector arrays are indexed up
            // to NumWeightings.
            for (int d = 0; d < SpartanConstants.NumWeightings; d++)
            {
                CombineDetectors(ref tempOverallData.detectors[d], this.file1.OverallData.detectors[d], this.file2.OverallData.detectors[d]);                
            }

            for (int i = 0; i < SpartanConstants.NumVirtDos; i++)
            { 
                // dosefract and dose are summed separately; the check below detects when the
                // fraction sum exceeds UInt64.MaxValue and carries one into dose.
                tempOverallData.twa[i].dosefract = this.file1.OverallData.twa[i].dosefract + this.file2.OverallData.twa[i].dosefract;
                tempOverallData.twa[i].dose = this.file1.OverallData.twa[i].dose + this.file2.OverallData.twa[i].dose;

                // Detection of roll-over in dose fract
                if (UInt64.MaxValue - this.file1.OverallData.twa[i].dosefract < this.file2.OverallData.twa[i].dosefract)
                {
                    // For example, fractions of UInt64.MaxValue - 5 and 10 leave headroom of 5,
                    // which is less than 10, so the sum overflows and dose gains one.
                    tempOverallData.twa[i].dose += 1;
                }

                tempOverallData.twa[i].count = this.file1.OverallData.twa[i].count + this.file2.OverallData.twa[i].count;
                
                // Level is the count-weighted mean of the two levels: levels 80 and 90 with counts
                // 100 and 300 give (8000 + 27000) / 400 = 87.5. If both counts are zero, the
                // division is 0/0 in double and yields NaN.
                var levelCalc = ((double)this.file1.OverallData.twa[i].level) * ((double)this.file1.OverallData.twa[i].count);
                levelCalc += ((double)this.file2.OverallData.twa[i].level) * ((double)this.file2.OverallData.twa[i].count);

                tempOverallData.twa[i].time = this.file1.OverallData.twa[i].time + this.file2.OverallData.twa[i].time;
                tempOverallData.twa[i].level = (float)(levelCalc / tempOverallData.twa[i].count);
                // The stored time is the combined count multiplied by OverallUpdateTime.
                tempOverallData.twa[i].time = tempOverallData.twa[i].count * SpartanConstants.OverallUpdateTime;
            }

            // Assigned as a whole because the struct was built in a local first.
            this.combined.OverallData = tempOverallData;
        }

        /// <summary>
        /// Merges two detectors' statistics. For fast, slow, impulse and peak it keeps the larger
        /// max and the smaller min, each with the time from the same input, and ties go to in1. The
        /// linear level is the sum of both inputs, and fields of outDet not named here are left
        /// unchanged.
        /// </summary>
        void CombineDetectors(ref DetectorTs_t outDet, DetectorTs_t in1, DetectorTs_t in2)
        {
            // Fast
            if (in1.fast.max >= in2.fast.max)
            {
                outDet.fast.max = in1.fast.max;
                outDet.fast.tmax = in1.fast.tmax;
            }
            else
            {
                outDet.fast.max = in2.fast.max;
                outDet.fast.tmax = in2.fast.tmax;
            }

            // For example, mins of 40.2 in in1 and 38.9 in in2 give 38.9 with in2's tmin.
            if (in1.fast.min <= in2.fast.min)
            {
                outDet.fast.min = in1.fast.min;
                outDet.fast.tmin = in1.fast.tmin;
            }
            else
            {
                outDet.fast.min = in2.fast.min;
                outDet.fast.tmin = in2.fast.tmin;
            }

            // Slow
            if (in1.slow.max >= in2.slow.max)
            {
                outDet.slow.max = in1.slow.max;
                outDet.slow.tmax = in1.slow.tmax;
            }
            else
            {
                outDet.slow.max = in2.slow.max;
                outDet.slow.tmax = in2.slow.tmax;
            }

            if (in1.slow.min <= in2.slow.min)
            {
                outDet.slow.min = in1.slow.min;
                outDet.slow.tmin = in1.slow.tmin;
            }
            else
            {
                outDet.slow.min = in2.slow.min;
                outDet.slow.tmin = in2.slow.tmin;
            }

            // Impulse
            if (in1.impulse.max >= in2.impulse.max)
            {
                outDet.impulse.max = in1.impulse.max;
                outDet.impulse.tmax = in1.impulse.tmax;
            }
            else
            {
                outDet.impulse.max = in2.impulse.max;
                outDet.impulse.tmax = in2.impulse.tmax;
            }

            if (in1.impulse.min <= in2.impulse.min)
            {
                outDet.impulse.min = in1.impulse.min;
                outDet.impulse.tmin = in1.impulse.tmin;
            }
            else
            {
                outDet.impulse.min = in2.impulse.min;
                outDet.impulse.tmin = in2.impulse.tmin;
            }

            // Peak
            if (in1.peak.max >= in2.peak.max)
            {
                outDet.peak.max = in1.peak.max;
                outDet.peak.tmax = in1.peak.tmax;
            }
            else
            {
                outDet.peak.max = in2.peak.max;
                outDet.peak.tmax = in2.peak.tmax;
            }

            if (in1.peak.min <= in2.peak.min)
            {
                outDet.peak.min = in1.peak.min;
                outDet.peak.tmin = in1.peak.tmin;
            }
            else
            {
                outDet.peak.min = in2.peak.min;
                outDet.peak.tmin = in2.peak.tmin;
            }

            // Linear
            outDet.linear.level = in1.linear.level + in2.linear.level;
        }

        /// <summary>
        /// Takes the pre-calibration from the recording that starts first and the post-calibration
        /// from the other; with equal start times, file2's pre-calibration and file1's
        /// post-calibration are used.
        /// </summary>
        void CombinePrePostCal()
        {
            var preCalOut = new PrePostCalSpartan_v2_t();
            var postCalOut = new PrePostCalSpartan_v2_t();

            if (this.file1.OverallData.startTime < this.file2.OverallData.startTime)
            {
                preCalOut = this.file1.PreCal;
                postCalOut = this.file2.PostCal;
            }
            else
            { 
                preCalOut = this.file2.PreCal;
                postCalOut = this.file1.PostCal;
            }

            this.combined.PreCal = preCalOut;
            this.combined.PostCal = postCalOut;
        }

        /// <summary>
        /// Sums each exceedance record's count and duration across both inputs; if either input has
        /// no exceedance array, every record stays at its default of zero.
        /// </summary>
        void CombineExceedances()
        {
            var retData = new ExcdDataSpartan_t();

            retData.excd = new ExceedanceDataRecordSpartan_t[SpartanConstants.NumExcd];
            
            if (this.file1.ExcdData.excd != null && this.file2.ExcdData.excd != null)
            { 
                // Both source arrays are indexed up to NumExcd, the same length as the output
                // array.
                for (int i = 0; i < SpartanConstants.NumExcd; i++)
                {
                    retData.excd[i].count = this.file1.ExcdData.excd[i].count + this.file2.ExcdData.excd[i].count;
                    retData.excd[i].duration = this.file1.ExcdData.excd[i].duration + this.file2.ExcdData.excd[i].duration;
                }
            }

            this.combined.ExcdData = retData;
        }

        /// <summary>
        /// Merges each octave band with CombineDetectors, so each band keeps the extreme values and
        /// their times from whichever input holds them and sums the linear level.
        /// </summary>
        void CombineOBA()
        {
            var retData = new ObaDataSpartan_t();
            retData.oba = new DetectorTs_t[SpartanConstants.NumOba];

            for (int d = 0; d < SpartanConstants.NumOba; d++)
            {
                CombineDetectors(ref retData.oba[d], this.file1.ObaData.oba[d], this.file2.ObaData.oba[d]);
            }

            this.combined.ObaData = retData;
        }

        /// <summary>
        /// Determines if measurement configurations between the two record sets match for merging
        /// </summary>
        bool CheckMatchingSettings(SpartanRecord file1, SpartanRecord file2)
        {
            // Every check runs and any mismatch sets this to false; nothing returns early.
            var retBool = true;

            // Check weightings
            if (file1.MeasSettings.FrequencyWeighting != file2.MeasSettings.FrequencyWeighting || file1.MeasSettings.TimeWeighting != file2.MeasSettings.TimeWeighting || file1.MeasSettings.PeakWeighting != file2.MeasSettings.PeakWeighting)
            {
                retBool = false;
            }

            // Check octave band settings
            if (file1.MeasSettings.OBAEnable != file2.MeasSettings.OBAEnable || (file1.MeasSettings.OBAEnable != PropObaSetting_t.PROP_OFF && file1.MeasSettings.OBAFreqWeight != file2.MeasSettings.OBAFreqWeight))
            {
                // OBA frequency weighting is compared only when file1 has OBA on; the enable
                // values are already known to match at that point, so both have it on.
                retBool = false;
            }

            // Check time history settings
            if (file1.MeasSettings.TimeHistoryEnable != file2.MeasSettings.TimeHistoryEnable || (file1.MeasSettings.TimeHistoryEnable == PropOnOff_t.PROP_ON && (file1.MeasSettings.TimeHistoryFlags != file2.MeasSettings.TimeHistoryFlags || file1.MeasSettings.TimeHistoryPeriod != file2.MeasSettings.TimeHistoryPeriod)))
            {
                // Time history flags and period are compared only when time history is on in both
                // inputs.
                retBool = false;
            }

            // Check level settings
            if (file1.MeasSettings.SPL1 != file2.MeasSettings.SPL1 || file1.MeasSettings.SPL2 != file2.MeasSettings.SPL2 || file1.MeasSettings.Peak1 != file2.MeasSettings.Peak1 || file1.MeasSettings.Peak2 != file2.MeasSettings.Peak2 || file1.MeasSettings.Peak3 != file2.MeasSettings.Peak3)
            {
                retBool = false;
            }

            // Check sound recording settings
            if (file1.MeasSettings.EventSoundRecEnable != file2.MeasSettings.EventSoundRecEnable || (file1.MeasSettings.EventSoundRecEnable == PropOnOff_t.PROP_ON && (file1.MeasSettings.SoundRecEventPeriod != file2.MeasSettings.SoundRecEventPeriod || file1.MeasSettings.SoundRecPreEventPeriod != file2.MeasSettings.SoundRecPreEventPeriod || file1.MeasSettings.SoundRecMinInterval != file2.MeasSettings.SoundRecMinInterval || file1.MeasSettings.SoundRecTrigLvl != file2.MeasSettings.SoundRecTrigLvl || file1.MeasSettings.SoundRecTrigSrc != file2.MeasSettings.SoundRecTrigSrc)))
            {
                // The five sound recording parameters are compared only when event sound recording
                // is on in both.
                retBool = false;
            }

            // Check all virtual DOS settings
            for (int i = 0; i < SpartanConstants.NumVirtDos; i++)
            {
                // Holds one virtual dosimeter slot's settings from each input, filled by the
                // switch below from the matching Dos1 to Dos4 fields.
                var cfg1 = 0;
                var cfg2 = 0;
                ExchangeRateId_t rate1 = default(ExchangeRateId_t);
                ExchangeRateId_t rate2 = default(ExchangeRateId_t);
                float threshLvl1 = 0;
                float threshLvl2 = 0;
                float critLvl1 = 0;
                float critLvl2 = 0;

                switch (i)
                {
                    case 0:
                        cfg1 = file1.MeasSettings.Dos1ConfigSelect;
                        cfg2 = file2.MeasSettings.Dos1ConfigSelect;
                        rate1 = file1.MeasSettings.Dos1ExchangeRate;
                        rate2 = file2.MeasSettings.Dos1ExchangeRate;
                        threshLvl1 = file1.MeasSettings.Dos1ThresholdLevel;
                        threshLvl2 = file2.MeasSettings.Dos1ThresholdLevel;
                        critLvl1 = file1.MeasSettings.Dos1CriterionLevel;
                        critLvl2 = file2.MeasSettings.Dos1CriterionLevel;
                        break;
                    case 1:
                        cfg1 = file1.MeasSettings.Dos2ConfigSelect;
                        cfg2 = file2.MeasSettings.Dos2ConfigSelect;
                        rate1 = file1.MeasSettings.Dos2ExchangeRate;
                        rate2 = file2.MeasSettings.Dos2ExchangeRate;
                        threshLvl1 = file1.MeasSettings.Dos2ThresholdLevel;
                        threshLvl2 = file2.MeasSettings.Dos2ThresholdLevel;
                        critLvl1 = file1.MeasSettings.Dos2CriterionLevel;
                        critLvl2 = file2.MeasSettings.Dos2CriterionLevel;
                        break;
                    case 2:
                        cfg1 = file1.MeasSettings.Dos3ConfigSelect;
                        cfg2 = file2.MeasSettings.Dos3ConfigSelect;
                        rate1 = file1.MeasSettings.Dos3ExchangeRate;
                        rate2 = file2.MeasSettings.Dos3ExchangeRate;
                        threshLvl1 = file1.MeasSettings.Dos3ThresholdLevel;
                        threshLvl2 = file2.MeasSettings.Dos3ThresholdLevel;
                        critLvl1 = file1.MeasSettings.Dos3CriterionLevel;
                        critLvl2 = file2.MeasSettings.Dos3CriterionLevel;
                        break;
                    // Index 3 and any index beyond it read the Dos4 settings, so a NumVirtDos
                    // above four would compare Dos4 more than once.
                    case 3:
                    default:
                        cfg1 = file1.MeasSettings.Dos4ConfigSelect;
                        cfg2 = file2.MeasSettings.Dos4ConfigSelect;
                        rate1 = file1.MeasSettings.Dos4ExchangeRate;
                        rate2 = file2.MeasSettings.Dos4ExchangeRate;
                        threshLvl1 = file1.MeasSettings.Dos4ThresholdLevel;
                        threshLvl2 = file2.MeasSettings.Dos4ThresholdLevel;
                        critLvl1 = file1.MeasSettings.Dos4CriterionLevel;
                        critLvl2 = file2.MeasSettings.Dos4CriterionLevel;
                        break;
                }

                // Threshold and criterion levels are floats compared with !=, so any difference in
                // value counts as a mismatch.
                if (cfg1 != cfg2 || rate1 != rate2 || threshLvl1 != threshLvl2 || critLvl1 != critLvl2)
                {
                    retBool = false;
                }
            }

            // True only if every comparison above found equal values.
            return retBool;
        }
    }
}
