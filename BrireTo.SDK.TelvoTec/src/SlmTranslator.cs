/*
 * Reads meter data files in the ldbin format and turns them into record objects with their
 * metadata. TranslateFileComplete opens the file with retries, checks the three-word header with
 * ValidateFileHeader and reads the record-length table with GetDataRecords. A file with more than
 * one record is split by ExtractDataRecords, one file per record, and each listed file then goes
 * through TranslateFile. TranslateFile loads the trailing JSON manifest through GetManifestBlock.
 * ParseRecord then walks the block headers, hands each block to the shared SlmBlockParser and
 * scans forward with FindNextValidBlockHeader past damaged headers. DataRecords, ActualEndPos and
 * the Got* flags carry state between these steps, so ValidateFileHeader must run before
 * GetDataRecords.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.TelvoTec.Base;
using BrireTo.SDK.TelvoTec.Interface;
using BrireTo.SDK.LorvaDex.Exceptions;
using BrireTo.SDK.ZennoFenStd;
using Newtonsoft.Json;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.MimeMex.Properties;

namespace BrireTo.SDK.TelvoTec
{
    /// <summary>
    /// One instance keeps per-file state in its fields: the record table, the end position, the
    /// Got* flags and the list of reported block-header messages. Each translation overwrites that
    /// state, except the message list and MaxRecordLength, which persist for the life of the
    /// instance.
    /// </summary>
    public class SlmTranslator : TranslatorBase, ILDTranslator, ISlmTranslator
    {
        // Size of chunks used when scanning for the next valid block header in damaged files.
        // Reads a larger window at once instead of doing many tiny 4-byte peeks.
        private const int _blockScanChunkSize = 65536;

        /// <summary>
        /// Kept from the constructor argument; the same value is handed to the block parser when it
        /// is created.
        /// </summary>
        private bool _limitFor32Bit;
        /// <summary>
        /// A single parser handles every record and every file this instance translates, so any
        /// state it keeps, such as ExcessFftHistories, carries across them.
        /// </summary>
        private SlmBlockParser _blockParser;

        /// <summary>
        /// Replaced with a fresh DataFileInfo before each header pass. GetDataRecords fills its
        /// RecordList and DataStart, and TranslateFile returns it as the record list of its result.
        /// </summary>
        private IDataFileInfo DataRecords { get; set; }
        public string MachineName { get; set; }
        /// <summary>
        /// Set to the stream length by ValidateFileHeader. GetDataRecords clips record lengths and
        /// positions against it, so the header check must come first.
        /// </summary>
        public long ActualEndPos { get; set; }
        /// <summary>
        /// Largest record length seen by GetDataRecords. It only grows and is reset only by the
        /// constructor.
        /// </summary>
        public long MaxRecordLength { get; set; }
        /// <summary>
        /// Copied from the propsOnly argument at the start of ParseRecord. When true, the block
        /// walk stops as soon as the measurement, user, system and event-trigger flags are all set.
        /// </summary>
        public bool PropsOnly { get; set; }
        /// <summary>
        /// Each Got* flag records that the first block of its kind has been processed. ParseRecord
        /// clears them all for every record, and the switch there skips later blocks of a kind
        /// whose flag is already set.
        /// </summary>
        public bool GotMeasProps { get; set; }
        public bool GotUserProps { get; set; }
        public bool GotSysProps { get; set; }
        public bool GotOverallProps { get; set; }
        public bool GotSessionLog { get; set; }
        public bool GotEventTriggerProps { get; set; }
        public GeneralMetaBlock GeneralBlock { get; set; }
        public EditBandMetaBlock EditBandBlock { get; set; }
        public CommentMetaBlock CommentBlock { get; set; }
        public ChartMetaBlock ChartBlock { get; set; }
        public SoundRecordMetaBlock SoundRecordBlock { get; set; }
        public ManifestMetaBlock ManifestBlock { get; set; }

        /// <summary>
        /// The file trailer is the last 8 bytes: a 4-byte token, then a 4-byte position of the
        /// manifest block used with SeekOrigin.End. Reading the trailer therefore starts 8 bytes
        /// before the end.
        /// </summary>
        private readonly int _manifestTokenOffset = -8;
        /// <summary>
        /// Upper bound on one copy buffer in ExtractDataRecords, so a large record is moved in
        /// pieces rather than in a single allocation.
        /// </summary>
        private readonly int _maxBufferSize = 75000000;

        /// <summary>
        /// Line separator used when joining reply messages and error text.
        /// </summary>
        private readonly string cr = Environment.NewLine;
        private readonly int IntSize = 4;
        /// <summary>
        /// Block-header failure lines already reported. AppendIfUnique checks it
        /// case-insensitively, and nothing clears it, so a line reported for one file is not added
        /// again for a later file translated by the same instance.
        /// </summary>
        private List<string> blkHdrFailureMsgList = new List<string>();

        /// <summary>
        /// limitMeasHist goes both to the block parser and to _limitFor32Bit. All Got* flags and
        /// MaxRecordLength start cleared, and PropsOnly starts false.
        /// </summary>
        public SlmTranslator(bool limitMeasHist = true)
        {
            DataRecords = new DataFileInfo();

            PropsOnly = false; // false - only when the minimum data needed has been collected will parsing stop
            GotMeasProps = false;
            GotUserProps = false;
            GotSysProps = false;
            GotOverallProps = false;
            GotSessionLog = false;
            GotEventTriggerProps = false;
            MaxRecordLength = 0;
            _limitFor32Bit = limitMeasHist;
            _blockParser = new SlmBlockParser(limitMeasHist);
        }

        /// <summary>
        /// Property-only translation: propsOnly is true and overallOnly false, so ParseRecord stops
        /// once the measurement, user, system and event-trigger properties have been read, and the
        /// open is retried up to 21 times.
        /// </summary>
        public Tuple<ServiceReply, IDataFileInfo> TranslateFileExtractProperties(string fileName)
        {
            return TranslateFileComplete(fileName, true, false);
        }

        /// <summary>
        ///     Return complete results. Same as TranslateFileComplete(fileName, false);
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public override Tuple<ServiceReply, IDataFileInfo> TranslateFileComplete(string fileName)
        {
            return TranslateFileComplete(fileName, false);
        }

        /// <summary>
        ///     Return complete results or Limited results depending on propsOnly.
        /// </summary>
        /// <param name="fileName">fully qualified path to file being imported</param>
        /// <param name="propsOnly">If true, return results will include all meter properties. If false, the requested data fully retrieved.</param>
        /// <returns></returns>
        public Tuple<ServiceReply, IDataFileInfo> TranslateFileComplete(string fileName, bool propsOnly, bool overallOnly = false, bool getOptionsFromUser = false)
        {
            // The cast value -1 stands outside the named responses; each branch below assigns a
            // real response before returning.
            var retVal = new ServiceReply((ServiceResponse)(-1), string.Empty);
            var dataInfo = new DataFileInfo();
            if (!File.Exists(fileName))
            {
                retVal.Response = ServiceResponse.BadFileName;
                retVal.Message = "Error: Input file [" + fileName + "] does not exist";
                return new Tuple<ServiceReply, IDataFileInfo>(retVal, dataInfo);
            }

            // The do-while runs once more than this count, because it decrements before testing
            // against zero. The overall-only path gets 3 attempts and every other call gets 21,
            // with a 500 ms pause after each failed attempt.
            int retryCount = overallOnly ? 2 : 20;
            bool fileOpened = false;
            bool fileValid = false;
            IList<string> fileList = new List<string>();
            do
            {
                try
                {
                    using (var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) // use FileShare to allow viewing file properties (read-only) while file is recording
                    {
                        // Set as soon as the stream opens. An exception later in this block, such
                        // as a failed split, still ends the retry loop after one pause, so only
                        // failures to open are retried.
                        fileOpened = true;
                        // ValidateFileHeader sets ActualEndPos and leaves the stream after the
                        // third header word, which is where GetDataRecordCount reads the record
                        // count next.
                        fileValid = ValidateFileHeader(fs);
                        if (fileValid)
                        {
                            // A fresh table is needed because GetDataRecords appends to
                            // DataRecords.RecordList rather than replacing it.
                            DataRecords = new DataFileInfo();
                            int recCount = GetDataRecordCount(fs);
                            GetDataRecords(fs, recCount);
                            // A multi-record file is split into one file per record and each is
                            // translated separately; a single-record file is translated in place
                            // under its own name.
                            if (recCount > 1)
                            {
                                fileList = ExtractDataRecords(fs, fileName);
                            }
                            else
                            {
                                fileList.Add(fileName);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    Thread.Sleep(500);
                }

                if (fileOpened) break;
            }
            while (--retryCount >= 0);

            // Reached when splitting produced no files, for example when ExtractDataRecords threw
            // inside the retry loop and fileList kept its empty initial value.
            if (fileOpened && fileValid && fileList.Count == 0)
            {
                retVal.Response = ServiceResponse.TranslationCriticalFail;
                retVal.Message = "Error: Unable to extract the records of [" + fileName + "].";
            }
            else if (fileOpened && fileValid)
            {
                // Each file overwrites the response, so after the loop it holds the last file's
                // outcome. Messages are joined with line breaks instead.
                foreach (string aFile in fileList)
                {
                    var results = TranslateFile(aFile, propsOnly, overallOnly, getOptionsFromUser);
                    retVal.Response = results.Item1.Response;
                    retVal.Message += cr + results.Item1.Message;
                    // Removes the leading line break added when the accumulated message was still
                    // empty before this file.
                    while (retVal.Message.StartsWith(cr))
                    {
                        retVal.Message = retVal.Message.TrimStart('\r', '\n');
                    }
                    switch (retVal.Response)
                    {
                        case ServiceResponse.Success:
                        case ServiceResponse.SuccessWithTruncation:
                        case ServiceResponse.SuccessWithParseError:
                            // Only successful results contribute records. Each record is tagged
                            // with its own file path, and its note receives the message
                            // accumulated so far, which includes messages from earlier files as
                            // well.
                            foreach (IDataRecordInfo recInfo in results.Item2.RecordList)
                            {
                                recInfo.Record.FilePath = aFile;
                                recInfo.Record.GenInfoNote += !string.IsNullOrEmpty(recInfo.Record.GenInfoNote) ? cr + retVal.Message : retVal.Message;
                                dataInfo.RecordList.Add(recInfo);
                            }
                            break;
                        default:
                            break;
                    }
                }

                // A split into more than one file reports MultiRecord instead of the last file's
                // response, while the joined messages are kept.
                if (fileList.Count > 1) retVal.Response = ServiceResponse.MultiRecord;
            }
            else
            {
                // A file never opened after all attempts gives FileOpenFail. A file that opened
                // but failed ValidateFileHeader gives BadFileFormat.
                retVal.Response = !fileOpened ? ServiceResponse.FileOpenFail : ServiceResponse.BadFileFormat;
                retVal.Message = !fileOpened ? "Error: Unable to open file: [" + fileName + "]. File may be in use by another process." : "Error: Bad file format: [" + fileName + "] is not a valid ldbin file.";
            }
            return new Tuple<ServiceReply, IDataFileInfo>(retVal, dataInfo);
        }

        /// <summary>
        /// Writes each record of a multi-record file to its own file beside the source and returns
        /// their full paths. Each new file gets a five-word header followed by the raw record
        /// bytes, so it reads back as a one-record file. FileMode.Create overwrites any existing
        /// file with the same name.
        /// </summary>
        private IList<string> ExtractDataRecords(FileStream fs, string fileName)
        {
            IList<string> fileList = new List<string>();
            try
            {
                string dirPath = Path.GetDirectoryName(fileName) ?? string.Empty;
                string baseFileName = Path.GetFileNameWithoutExtension(fileName);
                string ext = Path.GetExtension(fileName);
                foreach (var dataRec in DataRecords.RecordList)
                {
                    // A record without a name uses its one-based index. For source data\run.ldbin
                    // and an unnamed record with index 0, the new file is data\run_1.ldbin.
                    string recPostfix = string.IsNullOrEmpty(dataRec.Name) ? (dataRec.Index + 1).ToString() : dataRec.Name;
                    string saveName = baseFileName + "_" + recPostfix + ext;
                    string saveFile = Path.Combine(dirPath, saveName);
                    var saveInfo = new FileInfo(saveFile);
                    using (var bw = new BinaryWriter(saveInfo.Open(FileMode.Create, FileAccess.ReadWrite, FileShare.Read)))
                    {
                        // Write header information to file.
                        bw.Write((Int32)LDBinHeader.Ld); // tag
                        bw.Write((Int32)LDBinHeader.Bin); // tag
                        bw.Write((Int32)1); // count
                        bw.Write((Int32)1); // version
                        // The five words read back in order: the two tags checked by
                        // ValidateFileHeader, a 1 that it checks as the version, a 1 read by
                        // GetDataRecordCount as the record count, and the single record length
                        // read by GetDataRecords.
                        bw.Write((Int32)dataRec.Length); // size
                        // ---------------------------- transfer the data record ----------------------
                        fs.Position = dataRec.StartPos;

                        long bytesStillToCopy = dataRec.Length;
                        long bytesAlreadyCopied = 0;

                        try
                        {
                            // Break up the copying of the file into chunks of size _maxBufferSize to avoid memory issues.
                            while (bytesAlreadyCopied < dataRec.Length && bytesAlreadyCopied < fs.Length)
                            {
                                // Each pass copies the smaller of what remains and _maxBufferSize.
                                // A 160,000,000-byte record goes out as 75,000,000, then
                                // 75,000,000, then 10,000,000 bytes. The loop also ends once the
                                // copied count reaches the source length.
                                bytesStillToCopy = dataRec.Length - bytesAlreadyCopied;
                                bytesStillToCopy = bytesStillToCopy > _maxBufferSize ? _maxBufferSize : bytesStillToCopy;
                                var buffer = new byte[bytesStillToCopy];

                                // read the bytes from the original file.
                                int bytesRead = fs.Read(buffer, 0, (Int32)bytesStillToCopy);

                                // write the bytes to the new file.
                                bw.Write(buffer);

                                // keep track of the bytes remaining to copy.
                                bytesAlreadyCopied += bytesRead;
                            }
                        }
                        catch (Exception ex)
                        {
                            // When a copy fails, an empty file named with _TOO_LARGE before the
                            // extension is created and this record's path is left out of the list.
                            // run_1.ldbin becomes run_1_TOO_LARGE.ldbin, and the partly written
                            // split file stays on disk.
                            Debug.WriteLine(ex.ToFullExceptionString());
                            int idx = saveFile.IndexOf(ext, StringComparison.InvariantCulture);
                            saveFile = idx >= 0 ? saveFile.Insert(idx, "_TOO_LARGE") : saveFile + "_TOO_LARGE";
                            var newInfo = new FileInfo(saveFile);
                            new BinaryWriter(newInfo.Open(FileMode.Create, FileAccess.ReadWrite, FileShare.Read)).Close(); // create an empty file as a result of this error
                            continue;
                        }

                        fileList.Add(saveInfo.FullName);
                    }
                }
            }
            catch (Exception extractException)
            {
                // Any other failure is logged and rethrown. The retry loop in
                // TranslateFileComplete catches it, which leads to the message that the records
                // could not be extracted.
                Debug.WriteLine(extractException.ToFullExceptionString());
                throw;
            }
            return fileList;
        }

        /// <summary>
        /// Translates one single-record or split file. It re-reads the header and record table,
        /// then for each record loads or creates the manifest, parses the blocks and sets the
        /// metadata flags. The reply reflects the last record's parse outcome plus truncation, and
        /// exceptions become reply codes instead of propagating.
        /// </summary>
        private Tuple<ServiceReply, IDataFileInfo> TranslateFile(string fileName, bool propsOnly, bool overallOnly = false, bool getOptionsFromUser = false)
        {
            Tuple<ServiceReply, IDataFileInfo> retVal = null;
            var serviceReply = new ServiceReply();
            var parseResult = ParseResult.NoResult;
            bool fileTruncated = false;
            // DataRecords is rebuilt for this file alone. The instance-level Got* flags are reset
            // for each record in ParseRecord.
            DataRecords = new DataFileInfo();
            try
            {
                using (FileStream fs = OpenFile(fileName))
                {
                    string otherErrorLogs = string.Empty;
                    // Validating again resets ActualEndPos to this file's length before its record
                    // table is read.
                    if (ValidateFileHeader(fs))
                    {
                        // True when a record length or position had to be clipped at the end of
                        // the file.
                        fileTruncated = GetDataRecords(fs);
                        foreach (var dataRec in DataRecords.RecordList)
                        {
                            // Item2 is true when no stored manifest was found, so the metadata has
                            // to be built from the record itself.
                            Tuple<ManifestMetaBlock, bool> res = GetManifestBlock(fs, dataRec);

                            var slmRec = dataRec.Record as SlmRecord;
                            if (slmRec != null)
                            {
                                // Overall-only translation skips reading and appending metadata.
                                var getMetaData = !overallOnly;
                                slmRec.MetaRec.ManifestBlock = res.Item1;

                                if (res.Item2)
                                    // No Meta Blocks exist.  Create, just load blocks starting at position zero
                                {
                                    // When the returned general info is not null, it seeds the
                                    // record's general metadata block.
                                    GeneralInfo gInfo = ReadMetaData(slmRec, fileName, getMetaData);
                                    if (gInfo != null)
                                    {
                                        slmRec.MetaRec.GeneralBlock = new GeneralMetaBlock() { GeneralInfo = gInfo };
                                    }
                                }

                                (var parseRes, var errLog) = ParseRecord(fs, dataRec, propsOnly, overallOnly);
                                // Each record overwrites these, so only the last record's result
                                // and error text reach the reply.
                                parseResult = parseRes;
                                otherErrorLogs = errLog;

                                if (1 == slmRec.MeasProperties.InstrumentMode.data)
                                    Rt60CalcData(slmRec, -1);

                                // A bad data header stops the loop before this record's metadata
                                // is appended or its flags are set.
                                if (ParseResult.BadFileHeader == parseResult) break;
                                // Blocks gathered into a new manifest are written to the file only
                                // when no manifest existed and metadata was requested.
                                if (res.Item2 && getMetaData) // No Meta Blocks exist.  Create, just load blocks starting at position zero
                                    slmRec.MetaRec.AppendMetaBlocks(fs);
                                // Freshly loaded metadata starts unmodified. IsReadOnlyFile
                                // follows whether the stream returned by OpenFile can write.
                                slmRec.MetaRec.IsModified = false;
                                slmRec.MetaRec.IsReadOnlyFile = !fs.CanWrite;
                            }
                        }

                        // NoResult and any other value leave the reply as constructed. The same
                        // happens when ValidateFileHeader fails, because this switch sits inside
                        // that check.
                        switch (parseResult)
                        {
                            case ParseResult.Success:
                                serviceReply.Response = ServiceResponse.Success;
                                serviceReply.Message = string.Empty;
                                if (fileTruncated)
                                {
                                    serviceReply.Response = ServiceResponse.SuccessWithTruncation;
                                    serviceReply.Message = $"Translate file: [{fileName}]: Success but file was truncated.{cr}{otherErrorLogs}";
                                }
                                break;
                            case ParseResult.ParseError:
                                serviceReply.Response = ServiceResponse.SuccessWithParseError;
                                serviceReply.Message = $"Translate file: [{fileName}]: Success with parse error(s).{cr}{otherErrorLogs}";
                                break;
                            case ParseResult.CriticalError:
                                serviceReply.Response = ServiceResponse.TranslationCriticalFail;
                                serviceReply.Message = $"Translate file: [{fileName}]: Fail - error(s) in critical section(s).{cr}{otherErrorLogs}";
                                break;
                            case ParseResult.BadFileHeader:
                                serviceReply.Response = ServiceResponse.BadFileFormat;
                                serviceReply.Message = $"Translate file: [{fileName}]: Fail - invalid data file header.{cr}{otherErrorLogs}";
                                break;
                            default:
                                break;
                        }
                    }
                }
            }
            catch (OutOfMemoryException memEx)
            {
                string exMsg = memEx.ToFullExceptionString();
                serviceReply.Response = ServiceResponse.OutOfMemoryError;
                serviceReply.Message = "Translate file: [" + fileName + "]: OutOfMemoryException: " + exMsg;
            }
            catch (LDRecordSizeException sizeEx)
            {
                string exMsg = sizeEx.ToFullExceptionString();
                serviceReply.Response = ServiceResponse.BadFileFormat;
                serviceReply.Message = $"Translate file: [{fileName}]: LDRecordSizeException: {exMsg}.";
            }
            catch (LDObsoleteFirmwareException fwEx)
            {
                string exMsg = fwEx.ToFullExceptionString();
                serviceReply.Response = ServiceResponse.ObsoleteFirmware;
                serviceReply.Message = $"Translate file: [{fileName}]: LDObsoleteFirmwareException: {exMsg}.";
            }
            catch (Exception ex)
            {
                string exMsg = ex.ToFullExceptionString();
                serviceReply.Response = ServiceResponse.TranslationCriticalFail;
                serviceReply.Message = $"Translate file: [{fileName}]: Exception:{cr}{exMsg}.";
            }
            finally
            {
                retVal = new Tuple<ServiceReply, IDataFileInfo>(serviceReply, DataRecords);
            }
            return retVal;
        }

        /// <summary>
        /// Removes the user-editable metadata blocks together with the manifest and trailer by
        /// truncating the file. It returns false when no stored manifest exists or when the trailer
        /// token doesn't match.
        /// </summary>
        public override bool ClearExistingMetadata(string filePath)
        {
            var res = false;

            using (var slmRec = new SlmRecord())
            {
                var dataRec = new DataRecordInfo(slmRec);
                // File.Open with only a mode requests read-write access, which SetLength below
                // needs.
                using (var fs = File.Open(filePath, FileMode.Open))
                {
                    (ManifestMetaBlock manifestBlock, var isNewManifest) = GetManifestBlock(fs, dataRec);
                    if (!isNewManifest)
                    {
                        int manSz = Marshal.SizeOf<BlockHeader_t>();
                        var b = new byte[sizeof(int)];
                        // Re-reads the trailer: the token first, then the manifest's position
                        // relative to the end of the file.
                        fs.Seek(_manifestTokenOffset, SeekOrigin.End); // read last token
                        fs.Read(b, 0, sizeof(int));

                        int token = BitConverter.ToInt32(b, 0);
                        if (0x4D465354 == token)
                        {
                            fs.Read(b, 0, sizeof(int));
                            // curPos starts at the manifest header, as an offset from the end of
                            // the file.
                            int curPos = BitConverter.ToInt32(b, 0);
                            foreach (MetaBlockInfo mbi in manifestBlock.BlockList)
                            {
                                // Only these five kinds move the cut point; other listed blocks,
                                // such as sound records, do not. Each match subtracts the block's
                                // Length plus one header size. With the manifest at -300 and two
                                // matching blocks of Length 100 and 50, the cut lands at -450
                                // minus two header sizes. The arithmetic treats these blocks as
                                // lying back to back just before the manifest.
                                if ((int)BlockTag.GeneralInfo == (int)mbi.BlockTag
                                    || (int)BlockTag.ChartInfo == (int)mbi.BlockTag
                                    || (int)BlockTag.EditBands == (int)mbi.BlockTag
                                    || (int)BlockTag.Comments == (int)mbi.BlockTag
                                    || (int)BlockTag.Rt60Decay == (int)mbi.BlockTag)
                                {
                                    curPos -= (int)mbi.Length;
                                    curPos -= manSz;
                                }
                            }
                            // Everything from the cut point to the end, including the matched
                            // blocks, the manifest and the trailer, is discarded.
                            fs.Seek(curPos, SeekOrigin.End);
                            fs.SetLength(fs.Position);
                            res = true;
                        }
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Looks for a manifest through the file trailer and returns it with a flag that is true
        /// when none was found and one must be created. When no manifest is read, a new empty
        /// ManifestMetaBlock is returned.
        /// </summary>
        private Tuple<ManifestMetaBlock, bool> GetManifestBlock(FileStream fs, IDataRecordInfo rec)
        {
            var manifestBlock = new ManifestMetaBlock();
            var okToCreate = true;
            try
            {
                var bh = new BlockHeader_t();
                int bhSz = Marshal.SizeOf(bh);
                var bytes = new byte[IntSize];
                // A file no longer than the 8-byte trailer gets the new manifest without any end
                // positions set.
                if (fs.Length > -_manifestTokenOffset)
                {
                    fs.Seek(_manifestTokenOffset, SeekOrigin.End); // read last token
                    fs.Read(bytes, 0, IntSize);

                    int token = BitConverter.ToInt32(bytes, 0);
                    // A matching token means the next word gives the manifest block's position for
                    // a seek from the end.
                    if (0x4D465354 == token)
                    {
                        fs.Read(bytes, 0, IntSize);
                        int tokenPosition = BitConverter.ToInt32(bytes, 0);
                        fs.Seek(tokenPosition, SeekOrigin.End);
                        // The manifest header must pass the normal header checks with Manifest as
                        // the previous tag and must also carry the same token in this_prev.
                        if (ValidateManifestHeader(fs, ref bh, bhSz))
                        {
                            // The JSON body fills the rest of the block after its header; TaldeFen
                            // converts the bytes to text before deserializing.
                            int size = (int)bh.length - bhSz;
                            bytes = new byte[size];
                            fs.Read(bytes, 0, size);
                            manifestBlock = JsonConvert.DeserializeObject<ManifestMetaBlock>(TaldeFen.ByteArrayToString(bytes));
                            okToCreate = false;
                        }
                    }
                    // Both positions are set to the record's end whether or not a manifest was
                    // read, replacing any values that came from the JSON.
                    manifestBlock.EndOfMeterDataPos = rec.EndPos;
                    manifestBlock.NextMetaBlockPos = rec.EndPos;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.ToFullExceptionString());
            }

            return new Tuple<ManifestMetaBlock, bool>(manifestBlock, okToCreate);
        }

        /// <summary>
        /// Runs the full header checks with Manifest as the previous tag, then additionally
        /// requires this_prev to equal the trailer token.
        /// </summary>
        private bool ValidateManifestHeader(FileStream fs, ref BlockHeader_t bh, int siz)
        {
            bool retVal = ReadBlockHeader(fs, ref bh, siz, BlockTag.Manifest);
            retVal = retVal ? 0x4D465354u == bh.this_prev : retVal;
            return retVal;
        }

        /// <summary>
        /// Reads the next 4-byte word at the current position; right after ValidateFileHeader, that
        /// word is the record count.
        /// </summary>
        private int GetDataRecordCount(Stream fs)
        {
            var bytes = new byte[IntSize];
            fs.Read(bytes, 0, IntSize);
            return BitConverter.ToInt32(bytes, 0);
        }

        private bool GetDataRecords(Stream fs)
        {
            int recCount = GetDataRecordCount(fs);
            return GetDataRecords(fs, recCount);
        }

        /// <summary>
        /// Reads up to recCount record lengths, then assigns each record a start and end position,
        /// with the records laid out back to back after the table. It returns true when any length
        /// or position had to be cut at ActualEndPos. Records are appended to
        /// DataRecords.RecordList.
        /// </summary>
        private bool GetDataRecords(Stream fs, int recCount)
        {
            var bytes = new byte[IntSize];
            long deltaPos = 0;
            bool truncated = false;
            try
            {
                // deltaPos sums the accepted lengths, so fs.Position + deltaPos is where the data
                // described so far would end. The table read stops early once that reaches the end
                // of the file.
                for (var i = 0; i < recCount && fs.Position + deltaPos < ActualEndPos; i++)
                {
                    var dataRec = new DataRecordInfo(new SlmRecord()) { Index = i };
                    fs.Read(bytes, 0, sizeof(int));
                    dataRec.Length = BitConverter.ToInt32(bytes, 0);
                    // Zero or negative lengths are skipped without being added, so a record's
                    // Index keeps its table position and the indexes can have gaps.
                    if (dataRec.Length > 0)
                    {
                        // Example: with a 1,000-byte file and two records, the first length 500 is
                        // read at position 20 and kept. The second length 600 is read at 24; since
                        // 24 + 500 + 600 passes 1,000, it is cut to 1,000 - 500 - 24 = 476.
                        if (fs.Position + deltaPos + dataRec.Length > ActualEndPos)
                        {
                            dataRec.Length = (int)(ActualEndPos - deltaPos - fs.Position);
                            truncated = true;
                        }
                        DataRecords.RecordList.Add(dataRec);
                        deltaPos += dataRec.Length;
                        if (dataRec.Length > MaxRecordLength)
                        {
                            MaxRecordLength = dataRec.Length;
                        }
                    }
                }

                // Record data starts right after the length table. In the example above, the
                // records span 24 to 524 and 524 to 1,000.
                DataRecords.DataStart = fs.Position;
                foreach (var dataRec in DataRecords.RecordList)
                {
                    dataRec.StartPos = fs.Position;

                    // A record that runs past the end of the file is cut there, and the records
                    // after it get no positions.
                    if (fs.Position + dataRec.Length <= ActualEndPos)
                    {
                        fs.Position += dataRec.Length;
                        dataRec.EndPos = fs.Position;
                    }
                    else
                    {
                        fs.Position = ActualEndPos;
                        dataRec.EndPos = fs.Position;
                        truncated = true;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.ToFullExceptionString());
                throw;
            }
            return truncated;
        }

        /// <summary>
        /// Reads the first three words from the start of the stream: both tags must match and the
        /// third word must be 1. It also stores the stream length in ActualEndPos and leaves the
        /// stream after the third word.
        /// </summary>
        private bool ValidateFileHeader(Stream fs)
        {
            ActualEndPos = fs.Length;
            fs.Seek(0, SeekOrigin.Begin);
            var bytes = new byte[IntSize * 3];
            fs.Read(bytes, 0, bytes.Length);
            int byteCounter = 0;
            var tag = BitConverter.ToInt32(bytes, byteCounter);
            byteCounter += IntSize;
            var tag2 = BitConverter.ToInt32(bytes, byteCounter);
            byteCounter += IntSize;
            var version = BitConverter.ToInt32(bytes, byteCounter);
            return ((int)LDBinHeader.Ld == tag
                    && (int)LDBinHeader.Bin == tag2
                    && 1 == version);
        }

        /// <summary>
        /// Parses one record: it reads the data header and checks the firmware, then walks the
        /// blocks from the end of that header to endPos and dispatches each to the block parser. It
        /// returns the outcome and any collected error text. The Got* flags, PropsOnly and
        /// blkHdrFailureMsgList are instance state touched here.
        /// </summary>
        private (ParseResult, string) ParseRecord(FileStream fs, IDataRecordInfo dataRec, bool propsOnly = false, bool overallOnly = false)
        {
            var parseResult = ParseResult.NoResult;
            var dfh = new DataFileHeader_t();
            var bh = new BlockHeader_t();
            var blk = new BlockInfo();
            var audioBlk = new AudioBlockInfo();
            string lclErrorMsg = string.Empty;
            bool tagOrderInitialized = false;
            bool badTimeHistory = false;
            var headerFailureLogMap = new Dictionary<BlockTag, Tuple<int, string>>();
            PropsOnly = propsOnly;
            // All Got* flags are cleared so that each record is scanned from scratch.
            GotMeasProps = GotUserProps = GotSysProps = GotOverallProps = GotSessionLog = GotEventTriggerProps = false;
            fs.Position = dataRec.StartPos;
            // ReadDataFileHeader leaves the stream at the end of the data header, where the first
            // block header begins.
            if (!ReadDataFileHeader(fs, dataRec.StartPos, ref dfh))
            {
                return (ParseResult.BadFileHeader, Resources.GIDS_foundBadFileHeader);
            }

            var rec = dataRec.Record as SlmRecord;
            if (rec != null)
            {
                // The firmware version string is split on every non-digit. The first number is
                // joined to the rest with a single dot, so "2.10.3" becomes 2.103.
                string[] version = Regex.Split(dfh.version, @"[^\d]");
                var versionStr = new StringBuilder();
                var init = true;
                foreach (string numStr in version)
                {
                    versionStr.Append(numStr);
                    if (init)
                    {
                        init = false;
                        versionStr.Append(@".");
                    }
                }
                float.TryParse(versionStr.ToString(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out float verNum);
                // For "2.1.5" the pieces are 2, 1 and 5, so verNum is 2.15 and minorNum is 1, and
                // the check below rejects it. "2.12" gives minorNum 12 and passes, and "1.9" fails
                // because 1.9 < 2.
                int.TryParse(version.Length > 1 ? version[1] : string.Empty, out int minorNum);
                // Records without the 831C ID tag and with a parsed version above 0 but below 2.2,
                // comparing the minor number as a whole number, are rejected. A version that fails
                // to parse gives 0 and is not rejected.
                if (dfh.IDtag != 0x38333143 && verNum > 0 && (verNum < 2 || ((int)verNum == 2 && minorNum < 2))) // look for 831C's IDtag
                {
                    throw new LDObsoleteFirmwareException("Firmware is obsolete. Unable to translate.");
                }
                else
                {
                    rec.FwVersion = dfh.version;
                    // int.Parse throws on a serial that is not a whole number; TranslateFile turns
                    // that exception into TranslationCriticalFail.
                    rec.SerialNumber = $"{dfh.serialnum:0000000}";
                    rec.SerialNum = int.Parse(dfh.serialnum);
                    rec.StartTime = dfh.began;
                    rec.EndTime = dfh.ended;
                    rec.RunTime = dfh.runtime;
                    rec.DataFileName = dfh.longname;
                    rec.Model = dfh.model;
                    rec.MeterType = TaldeFen.GetMeterTypeFromModel(rec.Model);
                    rec.PurOptions = dfh.options;

                    // A props-only scan of a record that is not an 831C treats the event-trigger
                    // properties as present, so the scan can stop without an EventTriggers block.
                    if (PropsOnly && !rec.Is831C())
                    {
                        GotEventTriggerProps = true;
                    }

                    rec.MetaRec.ManifestBlock.Version = rec.FwVersion;
                    // curPos marks where the next block header should start. Each successfully
                    // read block moves it to its start plus the block's length.
                    var notDone = true;
                    long curPos = fs.Position;
                    long deltaPos = 0; // the delta position is calculated from reading the event time history block headers
                    int bhSz = Marshal.SizeOf(bh);
                    BlockTag lastHdr = 0;
                    blk.lastType = 0;
                    blk.type = 0;
                    blk.len = 0;
                    blk.dataLen = 0;
                    blk.numRecords = 0;
                    blk.ver = 0;
                    blk.start = 0;
                    blk.dataStart = 0;
                    blk.boundary = 0;
                    audioBlk.firstRec = true;
                    audioBlk.audioRecord = 0;

                    // endPos is the later of the record's end and the point just before the 8-byte
                    // trailer. For a record ending at 1,000 in a 1,500-byte file, the walk
                    // continues to 1,492 so that metadata blocks after the meter data are parsed.
                    long endOfMeterDataPos = dataRec.EndPos;
                    long adjustedEndOfRecordData = fs.Length - Math.Abs(_manifestTokenOffset);

                    long endPos = Math.Max(endOfMeterDataPos, adjustedEndOfRecordData);
                    bool fftMeasHistTooMany = false;
                    while (curPos < endPos && fs.Position < fs.Length && notDone)
                    {
                        // ReadBlockHeader always consumes one header's worth of bytes, whether or
                        // not the header is valid.
                        if (ReadBlockHeader(fs, ref bh, bhSz))
                        {
                            blk.dataStart = fs.Position;
                            blk.start = blk.dataStart - bhSz;
                            blk.type = (BlockTag)bh.tag;
                            blk.len = (int)bh.length;
                            blk.dataLen = blk.len - bhSz;
                            blk.numRecords = (int)bh.records;
                            blk.ver = (int)bh.ver;
                            // The boundary given to the parser is the block's end, clipped to
                            // endPos.
                            blk.boundary = (blk.start + blk.len) <= endPos ? (blk.start + blk.len) : endPos;
                            // A header whose length covers only the header itself carries no data
                            // and is not dispatched.
                            if (blk.len > bhSz)
                            {
                                switch (blk.type)
                                {
                                    // System, Prefer, Settings, Overall and Session are taken from
                                    // their first block only; later blocks of those kinds are
                                    // passed over by the seek below. Every dispatched case except
                                    // LnTable... registers its block with AddManifestMetaBlock,
                                    // and LnTable does so after choosing its parser version.
                                    case BlockTag.System:
                                        if (!GotSysProps)
                                        {
                                            _blockParser.ProcessBlockSystem(fs, rec, blk);
                                            GotSysProps = true;
                                            _blockParser.AddManifestMetaBlock(fs, rec, blk);
                                        }
                                        break;
                                    case BlockTag.Prefer:
                                        if (!GotUserProps)
                                        {
                                            _blockParser.ProcessBlockPreference(fs, rec, blk);
                                            GotUserProps = true;
                                            _blockParser.AddManifestMetaBlock(fs, rec, blk);
                                        }
                                        break;
                                    case BlockTag.Settings:
                                        if (!GotMeasProps)
                                        {
                                            _blockParser.ProcessBlockControls(fs, rec, blk);
                                            GotMeasProps = true;
                                            _blockParser.AddManifestMetaBlock(fs, rec, blk);
                                        }
                                        break;
                                    case BlockTag.Cal:
                                        _blockParser.ProcessBlockCal(fs, rec, blk);
                                        _blockParser.AddManifestMetaBlock(fs, rec, blk);
                                        break;
                                    case BlockTag.Overall:
                                        if (!GotOverallProps)
                                        {
                                            // The FFT overall parser is chosen only in FFT mode
                                            // with the transducer enable setting at 1, which
                                            // depends on the System block having been read
                                            // earlier.
                                            if ((InstrumentMode.Fft == rec.Mode) && (1 == rec.SysProperties.XducerEnable.data))
                                            {
                                                _blockParser.ProcessBlockOverallFFT(fs, rec, blk);
                                            }
                                            else
                                            {
                                                _blockParser.ProcessBlockOverall(fs, rec, blk);
                                            }
                                            GotOverallProps = true;
                                            _blockParser.AddManifestMetaBlock(fs, rec, blk);
                                        }
                                        break;
                                    case BlockTag.Dose:
                                        _blockParser.ProcessBlockDose(fs, rec, blk);
                                        _blockParser.AddManifestMetaBlock(fs, rec, blk);
                                        break;
                                    // Version 1 LnTable and SpectralLn blocks go to the legacy
                                    // parsers; every other version goes to the current ones.
                                    case BlockTag.LnTable:
                                        if (1 == blk.ver)
                                        {
                                            _blockParser.ProcessBlockLegacyLnTable(fs, rec, blk);
                                        }
                                        else
                                        {
                                            _blockParser.ProcessBlockLnTable(fs, rec, blk);
                                        }
                                        _blockParser.AddManifestMetaBlock(fs, rec, blk);
                                        break;
                                    case BlockTag.Session:
                                        if (!GotSessionLog)
                                        {
                                            _blockParser.ProcessBlockSession(fs, rec, blk);
                                            GotSessionLog = true;
                                            _blockParser.AddManifestMetaBlock(fs, rec, blk);
                                        }
                                        break;
                                    case BlockTag.Voice:
                                        _blockParser.ProcessBlockVoice(fs, rec, blk);
                                        _blockParser.AddManifestMetaBlock(fs, rec, blk);
                                        break;
                                    case BlockTag.Audio:
                                        // valid is set before parsing so that ProcessBlockAudio,
                                        // which gets audioBlk by reference, can clear it. A
                                        // parsing exception marks the record ParseError and the
                                        // walk continues.
                                        audioBlk.valid = true;
                                        try
                                        {
                                            _blockParser.ProcessBlockAudio(fs, rec, blk, ref audioBlk);
                                        }
                                        catch (Exception bae)
                                        {
                                            Debug.WriteLine(bae.ToFullExceptionString());
                                            dataRec.Record.GenInfoNote += Environment.NewLine + "Error in Processing Audio";
                                            parseResult = ParseResult.ParseError;
                                        }
                                        audioBlk.audioRecord++;
                                        _blockParser.AddManifestMetaBlock(fs, rec, blk);
                                        break;
                                    case BlockTag.Excd:
                                        // Failures in event, time history, event-record and event
                                        // time history parsing are logged and noted on the record.
                                        // They turn the result into ParseError while the walk
                                        // carries on.
                                        try
                                        {
                                            _blockParser.ProcessBlockEvents(fs, rec, blk);
                                        }
                                        catch (Exception exx)
                                        {
                                            Debug.WriteLine(exx.ToFullExceptionString());
                                            dataRec.Record.GenInfoNote += Environment.NewLine + "Error in Processing Exceedances";
                                            parseResult = ParseResult.ParseError;
                                        }
                                        _blockParser.AddManifestMetaBlock(fs, rec, blk);
                                        break;
                                    case BlockTag.TimeHist:
                                        try
                                        {
                                            // The flag accumulates with OR, so one bad time
                                            // history block keeps the result at ParseError even if
                                            // later blocks are good.
                                            badTimeHistory |= _blockParser.ProcessBlockTimeHistory(fs, rec, blk);
                                            parseResult = badTimeHistory ? ParseResult.ParseError : parseResult; // if it was good before, it is no longer
                                        }
                                        catch (Exception exx)
                                        {
                                            Debug.WriteLine(exx.ToFullExceptionString());
                                            dataRec.Record.GenInfoNote += Environment.NewLine + "Error in Processing Time History";
                                            parseResult = ParseResult.ParseError;
                                        }
                                        _blockParser.AddManifestMetaBlock(fs, rec, blk);
                                        break;
                                    case BlockTag.Interval:
                                    case BlockTag.MHSimple:
                                        _blockParser.ProcessBlockIntervals(fs, rec, blk);
                                        _blockParser.AddManifestMetaBlock(fs, rec, blk);
                                        break;
                                    case BlockTag.ExcdRecord:
                                        try
                                        {
                                            _blockParser.ProcessBlockEventRecord(fs, rec, blk);
                                        }
                                        catch (Exception exx)
                                        {
                                            Debug.WriteLine(exx.ToFullExceptionString());
                                            dataRec.Record.GenInfoNote += Environment.NewLine + "Error in Processing Events";
                                            parseResult = ParseResult.ParseError;
                                        }
                                        _blockParser.AddManifestMetaBlock(fs, rec, blk);
                                        break;
                                    case BlockTag.ExcdTH:
                                        try
                                        {
                                            // deltaPos is the total length of the earlier event
                                            // time history blocks in this record. The first block
                                            // gets 0, and after one of 400 bytes the next gets
                                            // 400.
                                            _blockParser.ProcessBlockEventTimeHistory(fs, rec, blk, deltaPos);
                                        }
                                        catch (Exception exx)
                                        {
                                            Debug.WriteLine(exx.ToFullExceptionString());
                                            dataRec.Record.GenInfoNote += Environment.NewLine + "Error in Processing Event Time History";
                                            parseResult = ParseResult.ParseError;
                                        }
                                        _blockParser.AddManifestMetaBlock(fs, rec, blk);
                                        deltaPos += blk.len;
                                        break;
                                    case BlockTag.OverallOverload:
                                        _blockParser.ProcessBlockOverload(fs, rec, blk);
                                        _blockParser.AddManifestMetaBlock(fs, rec, blk);
                                        break;
                                    case BlockTag.DailyNoise:
                                        _blockParser.ProcessBlockDailyNoise(fs, rec, blk);
                                        _blockParser.AddManifestMetaBlock(fs, rec, blk);
                                        break;
                                    case BlockTag.GPS:
                                        _blockParser.ProcessBlockGPS(fs, rec, blk);
                                        _blockParser.AddManifestMetaBlock(fs, rec, blk);
                                        break;
                                    case BlockTag.SpectralLn:
                                        if (1 == blk.ver)
                                        {
                                            _blockParser.ProcessBlockLegacySpectralLn(fs, rec, blk);
                                        }
                                        else
                                        {
                                            _blockParser.ProcessBlockSpectralLn(fs, rec, blk);
                                        }
                                        _blockParser.AddManifestMetaBlock(fs, rec, blk);
                                        break;
                                    case BlockTag.NoiseFloors:
                                        _blockParser.ProcessBlockNoiseFloor(fs, rec, blk);
                                        _blockParser.AddManifestMetaBlock(fs, rec, blk);
                                        break;
                                    case BlockTag.Weather:
                                        _blockParser.ProcessBlockWeather(fs, rec, blk);
                                        _blockParser.AddManifestMetaBlock(fs, rec, blk);
                                        break;
                                    case BlockTag.CalHist:
                                        _blockParser.ProcessBlockCalHistory(fs, rec, blk);
                                        _blockParser.AddManifestMetaBlock(fs, rec, blk);
                                        break;
                                    case BlockTag.CalCheck:
                                        _blockParser.ProcessBlockCalCheckHistory(fs, rec, blk);
                                        _blockParser.AddManifestMetaBlock(fs, rec, blk);
                                        break;
                                    case BlockTag.EnvPreampInfo:
                                        _blockParser.ProcessBlockEnvPreampInfo(fs, rec, blk);
                                        _blockParser.AddManifestMetaBlock(fs, rec, blk);
                                        break;
                                    case BlockTag.EnvPreampData:
                                        _blockParser.ProcessBlockEnvPreampData(fs, rec, blk);
                                        _blockParser.AddManifestMetaBlock(fs, rec, blk);
                                        break;
                                    case BlockTag.RaT2:
                                        _blockParser.ProcessBlockRaT2(fs, rec, blk);
                                        _blockParser.AddManifestMetaBlock(fs, rec, blk);
                                        break;
                                    case BlockTag.RaRT60Record:
                                        _blockParser.ProcessBlockRaRt60Record(fs, rec, blk);
                                        _blockParser.AddManifestMetaBlock(fs, rec, blk);
                                        break;
                                    case BlockTag.RaAbtsLevel:
                                        _blockParser.ProcessBlockRaAbtsLevel(fs, rec, blk);
                                        _blockParser.AddManifestMetaBlock(fs, rec, blk);
                                        break;
                                    case BlockTag.FftOverallSpectraData:
                                        _blockParser.ProcessBlockFftOverallSpectraData(fs, rec, blk);
                                        _blockParser.AddManifestMetaBlock(fs, rec, blk);
                                        break;
                                    case BlockTag.FftOverallTriggerData:
                                        _blockParser.ProcessBlockFftOverallTriggerData(fs, rec, blk);
                                        _blockParser.AddManifestMetaBlock(fs, rec, blk);
                                        break;
                                    case BlockTag.FftMHData:
                                        // A false return only sets the flag that triggers the
                                        // warning after the walk; the block is still added to the
                                        // manifest.
                                        if (!_blockParser.ProcessBlockFftMeasurementHistoryData(fs, rec, blk)) // measurement history blocks are on the 'back burner' until history blocks are extracted
                                        {
                                            fftMeasHistTooMany = true;
                                        }
                                        _blockParser.AddManifestMetaBlock(fs, rec, blk);
                                        break;
                                    case BlockTag.SystemMetrics:
                                        _blockParser.ProcessBlockSystemMetricsData(fs, rec, blk);
                                        _blockParser.AddManifestMetaBlock(fs, rec, blk);
                                        break;
                                    case BlockTag.EventTriggers:
                                        _blockParser.ProcessBlockEventTriggers(fs, rec, blk);
                                        GotEventTriggerProps = true;
                                        _blockParser.AddManifestMetaBlock(fs, rec, blk);
                                        break;
                                    case BlockTag.PTBInfo:
                                        _blockParser.ProcessBlockPTBInfo(fs, rec, blk);
                                        _blockParser.AddManifestMetaBlock(fs, rec, blk);
                                        break;
                                    case BlockTag.LnConfig:
                                        _blockParser.ProcessBlockLnConfig(fs, rec, blk);
                                        _blockParser.AddManifestMetaBlock(fs, rec, blk);
                                        break;
                                    case BlockTag.RoomsOba:
                                        _blockParser.ProcessBlockRoomsOba(fs, rec, blk);
                                        _blockParser.AddManifestMetaBlock(fs, rec, blk);
                                        break;
                                    case BlockTag.RoomsNc:
                                        _blockParser.ProcessBlockRoomsNc(fs, rec, blk);
                                        _blockParser.AddManifestMetaBlock(fs, rec, blk);
                                        break;
                                    case BlockTag.RoomsRc:
                                        _blockParser.ProcessBlockRoomsRc(fs, rec, blk);
                                        _blockParser.AddManifestMetaBlock(fs, rec, blk);
                                        break;
                                    // Metadata block kinds are parsed as metadata and listed in
                                    // the manifest like any other block.
                                    case BlockTag.GeneralInfo:
                                    case BlockTag.EditBands:
                                    case BlockTag.ChartInfo:
                                    case BlockTag.Comments:
                                    case BlockTag.Rt60Decay:
                                    case BlockTag.SoundRecords:
                                        _blockParser.ProcessMetaBlock(fs, rec, blk);
                                        _blockParser.AddManifestMetaBlock(fs, rec, blk);
                                        break;
                                    default:
                                        break;
                                }

                                // An audio block left invalid by the parser is skipped by its
                                // length. The header-failure bookkeeping and stop checks below are
                                // bypassed for this pass.
                                if ((BlockTag.Audio == blk.type) && !audioBlk.valid)
                                {
                                    fs.Seek(curPos + blk.len, SeekOrigin.Begin);
                                    curPos = fs.Position;
                                    continue;
                                }

                                // account for "bit bucket" -  if we get a different size than we should have then we need to 
                                // reset to our last position + the size that we should have seen.
                                var savePos = curPos + blk.len;
                                // For a block starting at 5,000 with length 1,200, the next header
                                // is read at 6,200 however many bytes the parser consumed. This
                                // includes duplicate blocks that were skipped without being read.
                                if (savePos != fs.Position)
                                {
                                    fs.Seek(savePos, SeekOrigin.Begin);
                                }
                                curPos = fs.Position;
                            }
                            else
                            {
                                curPos = fs.Position; // corruption detected - it is known that the block length is larger than the header size
                            }

                            // The expected tag order depends on the options mask and the
                            // measurement settings, so it is built once the System, Settings and
                            // Prefer blocks have all been parsed. Before then, failure reports
                            // only produce a log line.
                            if (!tagOrderInitialized && GotMeasProps && GotSysProps && GotUserProps)
                            {
                                InitializeTagOrderDictionary(headerFailureLogMap, rec, dfh);
                                tagOrderInitialized = true;
                            }

                            // lastHdr is set only after a failed header. The first good header
                            // after the damage produces a report naming the block before the
                            // damage and the block found after it.
                            if (lastHdr != 0)
                            {
                                lclErrorMsg = AnalyzeBlockHeaderFailure(headerFailureLogMap, lastHdr, lclErrorMsg, blk.type);
                                LogFileStd.WriteLog("Error occurred while translating " + fs.Name + Environment.NewLine + lclErrorMsg);
                                lastHdr = 0; // reset lastHdr so errMsg doesn't get printed unless there is another error
                            }
                            blk.lastType = blk.type;
                        }
                        else
                        {
                            // On a bad header, the search goes forward from the current position
                            // for a header that ValidTag accepts after the last good block kind.
                            lastHdr = blk.lastType;
                            if (FindNextValidBlockHeader(fs, ref bh, blk.lastType, endPos, out long nextBlkStartPos))
                            {
                                // The search leaves the stream just after the header it found.
                                // Stepping back one header size puts the stream at that header, so
                                // the next pass reads it again.
                                fs.Seek(nextBlkStartPos - bhSz - nextBlkStartPos, SeekOrigin.Current);
                                curPos = fs.Position;
                            }
                            // Block header is bad. If type is audio we have stopped and readable data will be read below
                            else if ((BlockTag.Audio == blk.lastType || BlockTag.Voice == blk.lastType)) // reached end of good audio data. 
                                // or voice record at end of file
                            {
                                // After audio or voice, a failed search doesn't end the walk or
                                // record an error; the loop condition decides from the current
                                // position.
                                curPos = fs.Position;
                            }
                            else
                            {
                                // No recoverable header was found, so the walk ends and the
                                // failure report is appended. Any report text turns the result
                                // into ParseError.
                                notDone = false;
                                lclErrorMsg += AnalyzeBlockHeaderFailure(headerFailureLogMap, lastHdr, lclErrorMsg);
                                parseResult = string.IsNullOrEmpty(lclErrorMsg) ? parseResult : ParseResult.ParseError;
                            }
                        }

                        // Props-only and overall-only scans stop as soon as every property they
                        // need has been read. Overall-only additionally needs the overall block.
                        if (PropsOnly && GotMeasProps && GotUserProps && GotSysProps && GotEventTriggerProps)
                        {
                            notDone = false;
                        }

                        if (overallOnly && GotMeasProps && GotUserProps && GotSysProps && GotEventTriggerProps && GotOverallProps)
                        {
                            notDone = false;
                        }
                    }

                    // Warn the user that there are more fft measurement history blocks in the file than can be currently extracted
                    if (fftMeasHistTooMany && _blockParser.ExcessFftHistories > 0)
                    {
                        rec.GenInfoNote += Environment.NewLine + string.Format(Resources.GIDS_TOO_MANY_FFT_HISTORIES, _blockParser.ExcessFftHistories + 500);
                    }

                    // When this purchased-option bit is set, the record gets agency approval info
                    // built from the parsed record.
                    var applyAgency = (0x08000000 & rec.PurOptions) != 0;
                    if (applyAgency)
                    {
                        rec.AgencyInfo = new AgencyApprovalInfo(rec, applyAgency);
                    }

                    // A ParseError becomes a CriticalError when the user, system, overall or
                    // session data is missing, and the count mismatches are appended in either
                    // case. CriticalError, NoResult, Success and any other value are reported as
                    // Success.
                    switch (parseResult)
                    {
                        case ParseResult.BadFileHeader:
                            // break out. We shouldn't have corruption errors here.
                            break;
                        case ParseResult.ParseError:
                            // If an important piece of the meter's data is missing, then call it a Critical Error.
                            if (!GotUserProps || !GotSysProps || !GotOverallProps || !GotSessionLog)
                            {
                                parseResult = ParseResult.CriticalError;
                            }
                            string err = CheckOtherParseErrorConditions(rec, dfh, badTimeHistory);
                            lclErrorMsg += err;
                            break;
                        case ParseResult.CriticalError:
                        case ParseResult.NoResult:
                        case ParseResult.Success:
                        default:

                            parseResult = ParseResult.Success;
                            break;
                    }
                }
            }

            return (parseResult, lclErrorMsg);
        }

        /// <summary>
        ///     Finds next valid block header position after a Broken/Damaged file.
        /// </summary>
        /// <param name="fs">FileStream open for reading - seek head must be where search should begin</param>
        /// <param name="bh">BlockHeader_t to be populated</param>
        /// <param name="lastTag">Last valid BlockTag transferred before broken block. Used to validate the next header</param>
        /// <param name="endPos">End of Block Data in File</param>
        /// <param name="currPos">Position of Block if found</param>
        /// <returns>True if found</returns>
        private bool FindNextValidBlockHeader(Stream fs, ref BlockHeader_t bh, BlockTag lastTag, long endPos, out long currPos)
        {
            bool found = false;

            int bhSize = Marshal.SizeOf(bh);
            currPos = fs.Position;

            // Read in large chunks for speed.
            // - We still stop as soon as we decode a valid header.
            // - The overlap (bhSize - 1) ensures headers that straddle
            //   chunk boundaries are not missed.
            for (long chunkStart = currPos; chunkStart < endPos && !found; chunkStart += _blockScanChunkSize)
            {
                long remainingBytes = endPos - chunkStart;
                // Each chunk starts _blockScanChunkSize bytes after the previous one but reads
                // bhSize - 1 extra bytes. The last start tried in a chunk is therefore chunkStart
                // + 65535, and the next chunk begins at chunkStart + 65536, so each start before
                // endPos - bhSize is tried exactly once.
                int chunkLength = (int)Math.Min(_blockScanChunkSize + bhSize - 1, remainingBytes);
                // Fewer than one header's worth of bytes remaining before endPos ends the search.
                if (chunkLength < bhSize)
                    break;

                // Position file stream at the start of this chunk, then load it into memory.
                fs.Position = chunkStart;
                var buffer = new byte[chunkLength];
                int bytesRead = fs.Read(buffer, 0, chunkLength);
                if (bytesRead < bhSize)
                    break;

                // Slide through this chunk in memory (instead of doing 4-byte file reads),
                // checking plausible block header tags first.
                for (int i = 0; i <= bytesRead - bhSize && !found; i++)
                {
                    // Quick inline peek of tag value without fully deserializing
                    int tagCandidate = BitConverter.ToInt32(buffer, i);
                    // Only starts whose first word falls in these tag ranges get a full header
                    // read. Each candidate must then pass ValidTag with lastTag, plus the length,
                    // record-count and version checks.
                    if ((tagCandidate >= 0 && tagCandidate <= 46) || (tagCandidate >= 10000 && tagCandidate <= 10048))
                    {
                        fs.Position = chunkStart + i; // restore the file pointer to where this block read starts
                        found = ReadBlockHeader(fs, ref bh, bhSize, lastTag); // Full header deserialize + validation only for candidate positions
                        if (found)
                            break;
                    }
                }
            }

            // On success, the stream sits just after the found header, which the caller relies on
            // when stepping back. On failure, it sits wherever the last read left it.
            currPos = fs.Position;
            return found;
        }

        // Create report if file has corrupted block headers
        private string AnalyzeBlockHeaderFailure(Dictionary<BlockTag, Tuple<int, string>> dict, BlockTag prevHdr, string msg,
            BlockTag nextHdr = 0)
        {
            string tmpMsg = string.Empty;
            try
            {
                // A failure right after ChartInfo returns an empty message, discarding any text
                // that was passed in.
                if (BlockTag.ChartInfo != prevHdr)
                {
                    // The first report for a record opens with a general line, followed by the
                    // section lines.
                    if (string.Empty == msg)
                    {
                        msg = "The downloaded file contained one or more bad blocks of data.";
                    }

                    if (dict.ContainsKey(prevHdr))
                    {
                        // With no next tag supplied, a failure after the last tag in the order
                        // points at that tag itself. In every other case, the next tag is the one
                        // at the following order position, replacing any value passed in, and it
                        // is 0 when no tag holds that position.
                        if (0 == nextHdr && dict[prevHdr].Item1 == dict.Count)
                        {
                            nextHdr = prevHdr;
                        }
                        else
                        {
                            // Item1 of each dictionary entry is the position the tag takes in the sequence of blocks.
                            nextHdr = dict.FirstOrDefault(x => x.Value.Item1 == dict[prevHdr].Item1 + 1).Key;
                        }

                        if (0 == nextHdr) // This is a big 'and' statement to determine if missing tag is data related
                        {
                            if (dict[prevHdr].Item2 == dict[BlockTag.Session].Item2
                                && (dict[nextHdr].Item2 == dict[BlockTag.Voice].Item2 ||
                                    dict[nextHdr].Item2 == dict[BlockTag.Audio].Item2))
                            {
                                tmpMsg = Environment.NewLine + $"There may be missing {dict[nextHdr].Item2} data in the Session Log tab.";
                                msg = AppendIfUnique(msg, tmpMsg);
                            }
                            else
                            {
                                tmpMsg = Environment.NewLine + $"There may be missing data in the {dict[prevHdr].Item2} section.";
                                msg = AppendIfUnique(msg, tmpMsg);
                            }
                        }
                        else if (prevHdr == nextHdr)
                        {
                            tmpMsg = Environment.NewLine + $"There may be missing data in the {dict[prevHdr].Item2} section.";
                            msg = AppendIfUnique(msg, tmpMsg);
                        }
                        else
                        {
                            var curVal = dict[prevHdr].Item1;
                            var lastVal = dict[nextHdr].Item1;

                            // Tags in consecutive positions name both sections. For example, Cal
                            // at 4 and Overall at 5 produce "Calibration or Summary".
                            if (lastVal - curVal == 1)
                            {
                                tmpMsg = Environment.NewLine + $"There may be missing data in the {dict[prevHdr].Item2} or {dict[nextHdr].Item2} sections.";
                                msg = AppendIfUnique(msg, tmpMsg);
                            }
                            else
                            {
                                tmpMsg = Environment.NewLine + "There may be missing data in the ";
                                // Otherwise every section ordered strictly between the two is
                                // listed; positions 4 and 7 would list the labels at 5 and 6.
                                for (int idx = curVal + 1; idx < lastVal; idx++)
                                {
                                    BlockTag hdr = dict.FirstOrDefault(x => x.Value.Item1 == idx).Key;
                                    tmpMsg += $"{dict[hdr].Item2}, ";
                                }
                                tmpMsg = tmpMsg.TrimEnd(',', ' ');
                                tmpMsg += " sections.";
                                msg = AppendIfUnique(msg, tmpMsg);
                            }
                        }
                    }
                    else
                    {
                        // A tag missing from the order, including every tag before the order is
                        // built, adds nothing to the message and only writes a log line.
                        LogFileStd.WriteLog($"SlmTranslator.cs: AnalyzeBlockHeaderFailure(): Missing BlockTag in TagOrderDictionary: BlockTag = '{prevHdr}'");
                    }
                }
                else
                {
                    msg = string.Empty;
                }
            }
            catch (Exception ex)
            {
                // Any exception replaces the whole message with the exception text.
                msg = ex.ToFullExceptionString();
            }

            LogFileStd.WriteLog("Issue with Block Headers occurred while translating");

            return msg;
        }

        /// <summary>
        /// Appends tmpMsg only if this instance has not reported the same line before, ignoring
        /// case, and records it so that later calls skip it.
        /// </summary>
        private string AppendIfUnique(string msg, string tmpMsg)
        {
            if (!blkHdrFailureMsgList.Exists(x => string.Equals(x, tmpMsg, StringComparison.OrdinalIgnoreCase)))
            {
                blkHdrFailureMsgList.Add(tmpMsg);
                msg += tmpMsg;
            }
            return msg;
        }

        /// <summary>
        ///     Some times, if columns are unequal between Histories; we get a parse error
        ///     but we know it wasn't due to data file corruption.  We attempt to give
        ///     some information about why this error may have occurred so the user
        ///     has some indication it wasn't due to missing data from a buggy firmware.
        /// </summary>
        /// <param name="rec"></param>
        /// <param name="dfh"></param>
        /// <param name="badTimeHistoryData"></param>
        /// <returns>String with additional information if possible</returns>
        private string CheckOtherParseErrorConditions(SlmRecord rec, DataFileHeader_t dfh, bool badTimeHistoryData)
        {
            // Each count in the data header that differs from the parsed result adds one line.
            // Nothing is returned when all counts match and the time history flag is clear.
            string errLog = string.Empty;
            string cr = Environment.NewLine;

            // The other conditions could lead to data loss or only contribute to the error.
            // We'll list them all if detected.
            if (dfh.numvoice != rec.SessionLog.VoiceData.Count)
            {
                errLog += cr + Resources.GIDS_voiceRecordsMayBeMissing;
            }
            if (dfh.numaudio != rec.SessionLog.AudioData.Count)
            {
                errLog += cr + Resources.GIDS_audioRecordsMayBeMissing;
            }
            if (dfh.numtimehist != rec.THMngr.NumTHRecords)
            {
                errLog += cr + Resources.GIDS_timeHistoriesMayBeMissing;
            }
            if (dfh.numexcd != rec.Events.Count)
            {
                errLog += cr + Resources.GIDS_eventsMayBeMissing;
            }
            if (dfh.nummsmt != rec.Intervals.Count)
            {
                errLog += cr + Resources.GIDS_measurementsMayBeMissing;
            }
            if (badTimeHistoryData)
            {
                errLog += cr + Resources.GIDS_corrupTimeHistoryDetected;
            }

            return errLog;
        }

        /// <summary>
        /// Fills dict with the order in which blocks are expected for this record, together with a
        /// section label shown in failure reports. The dictionary must be empty, since Add throws
        /// on a duplicate tag; ParseRecord builds it only once per record.
        /// </summary>
        private void InitializeTagOrderDictionary(Dictionary<BlockTag, Tuple<int, string>> dict, SlmRecord rec, DataFileHeader_t dfh)
        {
            var pur = (PurchasedOption)(int)rec.PurOptions;
            var usr = (PurchasedOption)(int)rec.UserProperties.OptionsMask.data;
            // idx numbers the tags from 1 in the expected file order: System 1, Settings 2, Prefer
            // 3, Cal 4, Overall 5, and so on. Each optional tag that is included shifts every
            // later position by one.
            var idx = 1;

            // Each optional kind needs the option purchased, enabled in the user options mask and
            // switched on in the measurement settings. Event time history also needs events to
            // qualify.
            bool rec_MeasHist = pur.HasFlag(PurchasedOption.Intervals) && usr.HasFlag(PurchasedOption.Intervals) && rec.MeasProperties.MeasurementHistoryEnable.data > 0;
            bool rec_TimeHist = (pur.HasFlag(PurchasedOption.HSLog) || pur.HasFlag(PurchasedOption.DataLogging)) && (usr.HasFlag(PurchasedOption.HSLog) || usr.HasFlag(PurchasedOption.DataLogging)) && rec.MeasProperties.TimeHistoryEnable.data > 0;
            bool rec_Events = pur.HasFlag(PurchasedOption.Events) && usr.HasFlag(PurchasedOption.Events) && rec.MeasProperties.ExceedanceHistoryEnable.data > 0;
            bool rec_EventsTimeHist = rec_Events && rec.MeasProperties.ExceedanceTimeHistoryEnable.data > 0;

            // Generate the expected ordered BlockTag dictionary
            dict.Add(BlockTag.System, new Tuple<int, string>(idx++, "Summary"));
            // Several tags share a label such as "Summary", so reports can name the same section
            // for different blocks.
            dict.Add(BlockTag.Settings, new Tuple<int, string>(idx++, "Summary"));
            dict.Add(BlockTag.Prefer, new Tuple<int, string>(idx++, "Summary"));
            dict.Add(BlockTag.Cal, new Tuple<int, string>(idx++, "Calibration"));
            dict.Add(BlockTag.Overall, new Tuple<int, string>(idx++, "Summary"));
            dict.Add(BlockTag.OverallOverload, new Tuple<int, string>(idx++, "Summary"));
            dict.Add(BlockTag.GPS, new Tuple<int, string>(idx++, "GPS"));
            dict.Add(BlockTag.NoiseFloors, new Tuple<int, string>(idx++, "Noise Floors"));
            dict.Add(BlockTag.CalHist, new Tuple<int, string>(idx++, "Calibration History"));
            dict.Add(BlockTag.OverallProfile, new Tuple<int, string>(idx++, "Summary"));
            dict.Add(BlockTag.Dose, new Tuple<int, string>(idx++, "Dosimetry"));
            dict.Add(BlockTag.LnTable, new Tuple<int, string>(idx++, "LN Table"));
            if (rec_Events)
            {
                dict.Add(BlockTag.Excd, new Tuple<int, string>(idx++, "Events"));
            }
            dict.Add(BlockTag.Current, new Tuple<int, string>(idx++, "Summary"));
            dict.Add(BlockTag.DailyNoise, new Tuple<int, string>(idx++, "Daily Noise"));
            dict.Add(BlockTag.Weather, new Tuple<int, string>(idx++, "Weather"));
            dict.Add(BlockTag.CalCheck, new Tuple<int, string>(idx++, "Calibration Check"));
            dict.Add(BlockTag.EnvPreampInfo, new Tuple<int, string>(idx++, "Preamplifier"));
            dict.Add(BlockTag.EnvPreampData, new Tuple<int, string>(idx++, "SummaryPreamplifier"));
            dict.Add(BlockTag.SpectralLn, new Tuple<int, string>(idx++, "Spectral LN"));
            dict.Add(BlockTag.Session, new Tuple<int, string>(idx++, "Session Log"));
            // Voice and Audio positions exist only when the data header counts at least one voice
            // or audio record.
            if (0 < dfh.numvoice)
            {
                dict.Add(BlockTag.Voice, new Tuple<int, string>(idx++, "Voice Record"));
            }
            if (rec_TimeHist)
            {
                dict.Add(BlockTag.TimeHist, new Tuple<int, string>(idx++, "Time History"));
            }
            if (rec_Events)
            {
                dict.Add(BlockTag.ExcdRecord, new Tuple<int, string>(idx++, "Events"));
            }
            if (rec_MeasHist)
            {
                dict.Add(BlockTag.Interval, new Tuple<int, string>(idx++, "Measurement History"));
                // MHSimple is expected only when the model name contains lxt in any letter case.
                if (rec.Model.ToLower().Contains("lxt"))
                {
                    dict.Add(BlockTag.MHSimple, new Tuple<int, string>(idx++, "Measurement History"));
                }
            }
            if (rec_EventsTimeHist)
            {
                dict.Add(BlockTag.ExcdTH, new Tuple<int, string>(idx++, "Event Time History"));
            }
            if (0 < dfh.numaudio)
            {
                dict.Add(BlockTag.Audio, new Tuple<int, string>(idx++, "Sound Record"));
            }
            if (InstrumentMode.Fft == rec.Mode)
            {
                dict.Add(BlockTag.FftOverallSpectraData, new Tuple<int, string>(idx++, "FFT Overall Spectra"));
                dict.Add(BlockTag.FftOverallTriggerData, new Tuple<int, string>(idx++, "FFT Overall Trigger"));
                dict.Add(BlockTag.FftMHData, new Tuple<int, string>(idx++, "FFT Measurement History"));
            }
            dict.Add(BlockTag.GeneralInfo, new Tuple<int, string>(idx++, "General Information"));
            dict.Add(BlockTag.EditBands, new Tuple<int, string>(idx++, "Edit Bands"));
            dict.Add(BlockTag.Comments, new Tuple<int, string>(idx++, "Comments"));
            dict.Add(BlockTag.Rt60Decay, new Tuple<int, string>(idx++, "Rt60Decay"));
            dict.Add(BlockTag.ChartInfo, new Tuple<int, string>(idx++, "Chart Information"));
            // The last entry takes idx without incrementing it, so its position equals the entry
            // count, which is the value AnalyzeBlockHeaderFailure compares to find the last tag.
            dict.Add(BlockTag.SoundRecords, new Tuple<int, string>(idx, "Sound Records"));

        }

        /// <summary>
        /// Reads the data header at startPos, whose first word is the header's own size. It leaves
        /// the stream at startPos plus that size when the size exceeds the structure, otherwise at
        /// the end of the bytes read. It returns false for a size of zero or less, or when
        /// conversion to the structure fails.
        /// </summary>
        private bool ReadDataFileHeader(Stream fs, long startPos, ref DataFileHeader_t dfh)
        {
            var retVal = false;
            var intBytes = new byte[IntSize];
            fs.Position = startPos;
            fs.Read(intBytes, 0, intBytes.Length);
            var size = BitConverter.ToInt32(intBytes, 0);
            // The size word is part of the bytes read, since reading restarts at startPos. A
            // stored size of S + 88 with a structure of S bytes reads S bytes and skips the
            // remaining 88.
            int readSize = Math.Min(size, Marshal.SizeOf(dfh));
            if (readSize <= 0)
            {
                return false;
            }

            var structBytes = new byte[readSize];
            fs.Position = startPos;
            fs.Read(structBytes, 0, readSize);

            // go to end of block by skipping any unused bytes
            if (size > readSize)
            {
                fs.Seek(size - readSize, SeekOrigin.Current);
            }

            try
            {
                dfh = structBytes.ByteArrayToStruct<DataFileHeader_t>();
                retVal = true;
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.ToFullExceptionString());
                retVal = false;
            }
            return retVal;
        }

        /// <summary>
        /// Deserializes one header from the current position and validates it. The checks run in
        /// order, tag, length, records and version, and stop at the first failure, so ValidLength
        /// sees the stream already past the header.
        /// </summary>
        private bool ReadBlockHeader(Stream fs, ref BlockHeader_t bh, int bhSize, BlockTag lastTag = 0)
        {
            var bytes = new byte[bhSize];
            fs.Read(bytes, 0, bhSize);
            bh = bytes.ByteArrayToStruct<BlockHeader_t>();
            return ValidTag((BlockTag)bh.tag, lastTag) && ValidLength(fs, bh) && ValidRecords(bh) && ValidVersion(bh.ver);
        }

        /// <summary>
        /// lastTag narrows what may follow: after Voice or Audio, only Voice, Audio or tags of
        /// 10000 and above pass; after ExcdTH, only ExcdTH, Audio or Voice; after Manifest, only
        /// Manifest or 48. Any other lastTag accepts values 0 to 53, directly or after subtracting
        /// 10000.
        /// </summary>
        private bool ValidTag(BlockTag tag, BlockTag lastTag)
        {
            bool retVal;
            // Values above 54 are shifted down by 10000 before the range check, so 10005 is tested
            // as 5 and passes, while 20000 is tested as 10000 and fails.
            var utag = (int)tag > 54 ? tag - 10000 : tag;
            switch (lastTag)
            {
                case BlockTag.Voice: // will audio data/file always follow a voice tag?
                case BlockTag.Audio:
                    retVal = BlockTag.Audio == tag || BlockTag.Voice == tag || (int)tag >= 10000;
                    break;
                case BlockTag.ExcdTH:
                    retVal = BlockTag.ExcdTH == tag || BlockTag.Audio == tag || BlockTag.Voice == tag;
                    break;
                case BlockTag.Manifest: // Manifest Record
                    retVal = BlockTag.Manifest == tag || 48 == (int)tag;
                    break;
                default:
                    retVal = ((int)tag >= 0 && (int)tag < 54) ||
                             ((int)utag >= 0 && (int)utag < 54);
                    break;
            }

            return retVal;
        }

        /// <summary>
        /// After the header is read, the stream sits at start + bhSize, so blkEnd is start +
        /// length, the block's end. For a block at 1,000 with length 300, blkEnd is 1,300, which
        /// must not exceed the file length unless the block is TimeHist or Audio.
        /// </summary>
        private bool ValidLength(Stream fs, BlockHeader_t bh)
        {
            int bhSize = Marshal.SizeOf(bh);
            var blkEnd = fs.Position + bh.length - bhSize;
            int minLen = bhSize;
            var retVal = (int)bh.this_prev >= 0
                         && (int)bh.length >= minLen
                         && (blkEnd >= minLen && (blkEnd <= fs.Length || BlockTag.TimeHist == (BlockTag)bh.tag || BlockTag.Audio == (BlockTag)bh.tag));

            return retVal;
        }

        /// <summary>
        /// The record count must be at least 1 and strictly less than the block length in bytes.
        /// </summary>
        private bool ValidRecords(BlockHeader_t bh)
        {
            return bh.records > 0 && bh.records < bh.length;
        }

        /// <summary>
        /// Versions from 1 up to one below SlmConstants.MaxStructVersion pass; 0 and any value that
        /// is negative as an int fail.
        /// </summary>
        private bool ValidVersion(uint ver)
        {
            return 0 < (int)ver && (int)ver < SlmConstants.MaxStructVersion;
        }

        /// <summary>
        /// Merges the stored decay metadata into the record when there is any, then runs the
        /// record's own calculation when Rt60SaveAll is nonzero. posIndex is returned unchanged;
        /// TranslateFile passes -1.
        /// </summary>
        public int Rt60CalcData(SlmRecord rec, int posIndex)
        {
            if (0 < rec.MetaRec.Rt60DecayBlock.Decays.Count)
            {
                rec.UpdateDecaysWithMetaData();
            }
            if (0 != rec.Rt60SaveAll)
                rec.Rt60CalcData(rec, posIndex);
            return posIndex;
        }

        /// <summary>
        /// Adds up the marshaled sizes of a fixed sequence of settings entries to give a byte
        /// offset. Each line adds one entry's size, so adding or removing a line shifts the result,
        /// and the marker arrays contribute NumMarkers copies each.
        /// </summary>
        private long GetPercentileOffset()
        {
            long percentileOffset = 0;
            percentileOffset += Marshal.SizeOf<set_UnsignedInt>(); // Bit Pattern
            percentileOffset += Marshal.SizeOf<set_String>(); // Msmt. Tag
            percentileOffset += Marshal.SizeOf<set_UnsignedInt>(); // User Setting Offset
            percentileOffset += Marshal.SizeOf<set_UnsignedInt>(); // User Setting Mask
            percentileOffset += Marshal.SizeOf<set_Enum>(); // Mode
            percentileOffset += Marshal.SizeOf<set_Float>(); // Exchange Rate
            percentileOffset += Marshal.SizeOf<set_Enum>(); // Detector
            percentileOffset += Marshal.SizeOf<set_UnsignedInt>(); // Pre-Time
            percentileOffset += Marshal.SizeOf<set_UnsignedInt>(); // Applicable Detectors
            percentileOffset += Marshal.SizeOf<set_Enum>(); // Frequency Weighting
            percentileOffset += Marshal.SizeOf<set_Enum>(); // Time Weighting
            percentileOffset += Marshal.SizeOf<set_UnsignedInt>(); // Store Rate
            percentileOffset += Marshal.SizeOf<set_Enum>(); // Msmt Rec Filter Type
            percentileOffset += Marshal.SizeOf<set_UnsignedInt>(); // Spectrum Offset
            percentileOffset += Marshal.SizeOf<set_UnsignedInt>(); // AWF Spectrum Start Index
            percentileOffset += Marshal.SizeOf<set_UnsignedInt>(); // AWF Spectrum End Index
            percentileOffset += Marshal.SizeOf<set_UnsignedInt>(); // RTA Spectrum Start Index
            percentileOffset += Marshal.SizeOf<set_UnsignedInt>(); // RTA Spectrum End Index
            percentileOffset += Marshal.SizeOf<set_Enum>(); // SpectrumStandard
            percentileOffset += Marshal.SizeOf<set_UnsignedInt>(); // Store Enable
            percentileOffset += Marshal.SizeOf<set_UnsignedInt>(); // Outdoor
            percentileOffset += Marshal.SizeOf<set_Enum>(); // Write Cal Check Record
            percentileOffset += Marshal.SizeOf<set_UnsignedInt>();
            percentileOffset += Marshal.SizeOf<set_UnsignedInt>();
            percentileOffset += Marshal.SizeOf<set_Enum>();
            percentileOffset += Marshal.SizeOf<set_Enum>();
            percentileOffset += Marshal.SizeOf<set_Enum>();
            percentileOffset += Marshal.SizeOf<set_UnsignedInt>();
            percentileOffset += Marshal.SizeOf<set_UnsignedInt>();
            percentileOffset += Marshal.SizeOf<set_Enum>();
            percentileOffset += Marshal.SizeOf<set_UnsignedInt>();
            percentileOffset += Marshal.SizeOf<set_Enum>();
            percentileOffset += Marshal.SizeOf<set_Enum>();
            percentileOffset += Marshal.SizeOf<set_Enum>();
            percentileOffset += Marshal.SizeOf<set_Float>();
            percentileOffset += Marshal.SizeOf<set_Enum>();
            percentileOffset += Marshal.SizeOf<set_UnsignedInt>();
            percentileOffset += Marshal.SizeOf<set_Enum>();
            // The marker strings and marker states each count NumMarkers entries, sized from one
            // element.
            var marks = new set_String[SlmConstants.NumMarkers];
            percentileOffset += Marshal.SizeOf(marks[0]) * SlmConstants.NumMarkers; // Marks
            var states = new set_Enum[SlmConstants.NumMarkers];
            percentileOffset += Marshal.SizeOf(states[0]) * SlmConstants.NumMarkers; // Marker States
            percentileOffset += Marshal.SizeOf<set_UnsignedInt>(); // Channel Name Tags
            percentileOffset += Marshal.SizeOf<set_UnsignedInt>(); // Channel Ids
            percentileOffset += Marshal.SizeOf<set_UnsignedInt>(); // Independent Channel Map
            percentileOffset += Marshal.SizeOf<set_UnsignedInt>(); // Sum Channel Masks
            percentileOffset += Marshal.SizeOf<set_UnsignedInt>(); // Sum Channel Indices
            percentileOffset += Marshal.SizeOf<set_Float>(); // Leq Calc Levels
            percentileOffset += Marshal.SizeOf<set_Float>(); // Leq Calc Exponents
            percentileOffset += Marshal.SizeOf<set_Enum>(); // Band Dwell
            percentileOffset += Marshal.SizeOf<set_UnsignedInt>(); // Inter-Band Settling Time
            percentileOffset += Marshal.SizeOf<set_UnsignedInt>();
            percentileOffset += Marshal.SizeOf<set_Enum>();
            percentileOffset += Marshal.SizeOf<set_UnsignedInt>();
            percentileOffset += Marshal.SizeOf<set_Enum>();
            percentileOffset += Marshal.SizeOf<set_String>();
            percentileOffset += Marshal.SizeOf<set_Enum>();
            percentileOffset += Marshal.SizeOf<set_Enum>();
            percentileOffset += Marshal.SizeOf<set_Enum>();
            percentileOffset += Marshal.SizeOf<set_Enum>();
            percentileOffset += Marshal.SizeOf<set_Enum>();
            percentileOffset += Marshal.SizeOf<set_Int>();
            return percentileOffset;
        }
        /// <summary>
        /// Maps a model string to a MeterType by prefix, ignoring case. The longer prefixes are
        /// tested first because "831" and "LxT" would also match "831C" and "LxT se". "LxT SE2"
        /// gives LxTse, "LXT1" gives LxT, and anything else gives Unknown.
        /// </summary>
        private MeterType GetMeterType(string val)
        {
            var mtype = MeterType.Unknown;

            if (val.StartsWith("831C", StringComparison.OrdinalIgnoreCase))
            {
                mtype = MeterType.M831C;
            }
            else if (val.StartsWith("831", StringComparison.OrdinalIgnoreCase))
            {
                mtype = MeterType.M831;
            }
            else if (val.StartsWith("LxT se", StringComparison.OrdinalIgnoreCase))
            {
                mtype = MeterType.LxTse;
            }
            else if (val.StartsWith("LxT", StringComparison.OrdinalIgnoreCase))
            {
                mtype = MeterType.LxT;
            }
            return mtype;
        }

        /// <summary>
        /// Parses WAV bytes as an audio block into slmRec, using a new BlockInfo and an audio state
        /// marked as the first and valid record. No file header or block header is read; the bytes
        /// go to ProcessBlockAudio as they are.
        /// </summary>
        public void InsertAudioIntoSlmRecord(SlmRecord slmRec, byte[] wavFileBytes)
        {
            var ms = new MemoryStream(wavFileBytes);
            var dataRecInfo = new DataRecordInfo(slmRec);
            var blk = new BlockInfo();
            var audioBlk = new AudioBlockInfo();
            audioBlk.firstRec = true;
            audioBlk.audioRecord = 0;
            audioBlk.valid = true;
            _blockParser.ProcessBlockAudio(ms, slmRec, blk, ref audioBlk);
        }
    }
}
