/*
 * Stores a record's metadata as one JSON object at the end of a data file. The JSON is framed by a
 * four-byte start tag before it and an eight-byte trailer after it, made of the same tag and a
 * negative offset back to the start tag. SeekToStartOfMetaRec finds the record from the trailer
 * and is shared by reading, clearing and writing. Reading deserializes a new record from the bytes
 * between the tags, clearing truncates the file at the start tag, and writing truncates there and
 * appends a fresh record. ApplyModifiedSettings copies stored setting overrides into a
 * SpartanRecord.
 */
using System;
using Newtonsoft.Json;
using BrireTo.SDK.LorvaDex.Core;
using System.IO;
using System.Text;
using BrireTo.SDK.LorvaDex.Extension;
using Newtonsoft.Json.Linq;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LorvaDex.Interface;
using System.Collections.Generic;
using System.Linq;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.MetaData
{
    public class SpartanMetaRecord : IMetaDataRecord
    {
        #region Fields

        private const int META_TAG = 0x4D455441; // "META" in reversed order
        /// <summary>
        /// Trailer size: four bytes of tag plus four bytes of offset.
        /// </summary>
        private const int END_TAG_LENGTH = 8;

        private GeneralMetaBlock _generalInfo;
        private EditBandMetaBlock _editBands;
        private CommentMetaBlock _comments;
        private ChartMetaBlock _chartMeta;
        private string _fileName;
        private bool _isModified;
        public readonly string AppVersion = "5.3.0";

        #endregion
        #region Properties

        public List<string> MergeSources { get; } = new List<string>();
        /// <summary>
        /// The setter casts with as, so any implementation other than GeneralMetaBlock is stored as
        /// null. The three block properties below behave the same way.
        /// </summary>
        public IGeneralMetaBlock GeneralBlock { get { return _generalInfo; } set { _generalInfo = value as GeneralMetaBlock; } }
        public IEditBandMetaBlock EditBandBlock { get { return _editBands; } set { _editBands = value as EditBandMetaBlock; } }

        public IChartMetaBlock ChartBlock { get { return _chartMeta; } set { _chartMeta = value as ChartMetaBlock; } }

        public ICommentMetaBlock MarkersBlock { get { return _comments; } set { _comments = value as CommentMetaBlock; } }


        /// <summary>
        /// Overrides read by ApplyModifiedSettings; only a JObject value has any effect there.
        /// </summary>
        public JObject ModifiedSettings { get; set; }

        public Calibration PostCal { get; set; }

        /// <summary>
        /// FileName and IsModified are left out of the serialized record, so they are never read
        /// back from a file.
        /// </summary>
        [JsonIgnore]
        public string FileName { get { return _fileName; } set { _fileName = value; } }
        [JsonIgnore]
        public bool IsModified { get { return _isModified; } set { _isModified = value; } }
        public bool IsMerged { get; set; }
        public bool IsReadOnlyFile { get; set; }
        public string? Version { get; set; }
        public string UniqueFileId { get; set; }
        public bool OverrideNotes { get; set; }
        public bool Issue20389 { get; set; }
        #endregion

        #region Contructor

        public SpartanMetaRecord()
        {

            _generalInfo = new GeneralMetaBlock();
            _editBands = new EditBandMetaBlock();
            _comments = new CommentMetaBlock();
            _chartMeta = new ChartMetaBlock();
        }

        #endregion
        #region Methods
        /// <summary>
        /// Provide a file path and this method will try to read the metadata of a file
        /// and createnew classes with the values read from the file
        /// </summary>
        /// <param name="path"></param>
        /// <returns>SpartanMetaRecord object. Null if not successful.</returns>
        public SpartanMetaRecord ReadFromFile(string path)
        {
            // Returns a new record built from the file rather than filling this instance; the
            // result is null when the file can't be opened or holds no valid metadata.
            SpartanMetaRecord retValue = null;
            try
            {
                // ReadWrite is needed for the IsReadOnlyFile check. If it is an already opened csv, it will throw an exception. This is intended behavior
                using (FileStream fs = File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                    retValue = ReadFromStream(fs);
                }
            }
            catch (Exception ex)
            {
                ex.ToFullExceptionString();
            }
            return retValue;
        }

        public SpartanMetaRecord ReadFromStream(Stream stream)
        {
            SpartanMetaRecord retValue = null;
            if (stream != null)
            {
                try
                {
                    int metaRecordLength; // Instead of int could be long to get the max length of a data file.
                    if (SeekToStartOfMetaRec(stream, out metaRecordLength))
                    {
                        byte[] byteBlock = new byte[metaRecordLength]; // Meta record will be no larger than... 2 Gigs.
                        // SeekToStartOfMetaRec leaves the position on the start tag, so skipping
                        // four bytes reaches the first JSON byte, and metaRecordLength spans
                        // exactly the JSON.
                        stream.Position += 4; // Eat the TAG_LIST
                        stream.Read(byteBlock, 0, metaRecordLength);
                        retValue = JsonConvert.DeserializeObject<SpartanMetaRecord>(Encoding.UTF8.GetString(byteBlock));
                        // A record with no version, or one older than 4.0.8, has its edit bands
                        // shifted before Version is stamped with AppVersion. A record written back
                        // after this read is therefore not shifted a second time.
                        if (string.IsNullOrEmpty(retValue.Version) || !retValue.Version.VersionGreaterOrEqualTo(4, 0, 8))
                        {
                            // Version is not greater than or equal to based on the above...
                            FixEditBands((EditBandMetaBlock)retValue.EditBandBlock);
                        }
                        retValue.Version = AppVersion;
                    }
                }
                catch (Exception ex)
                {
                    ex.ToFullExceptionString();
                }
            }
            if (retValue != null)
            {
                // The previous-state fields of every edit band are reset on each read, so no prior
                // edit state survives loading.
                if (retValue.EditBandBlock != null && retValue.EditBandBlock.EditBands != null)
                {
                    foreach (var kvp in retValue.EditBandBlock.EditBands)
                    {
                        kvp.Value.PrevOffset = 0.0f;
                        kvp.Value.PrevAction = EditBandAction.Remove;
                        kvp.Value.PrevBegin = 0;
                        kvp.Value.PrevEnd = 0;
                    }
                }
            }
            return retValue;
        }
        public bool ClearFromFile(string filePath)
        {
            bool retValue = false;
            try
            {
                using (FileStream fs = File.Open(filePath, FileMode.Open))
                {
                    int metaRecordLength; // Instead of int could be long to get the max length of a data file.
                    if (SeekToStartOfMetaRec(fs, out metaRecordLength))
                    {
                        retValue = true;
                    }
                    // When a record was found, the position sits on its start tag and the
                    // truncation removes the whole record. When none was found in a file longer
                    // than eight bytes, the position is at the end and the length is kept.
                    fs.SetLength(fs.Position);
                    fs.Close();
                }
            }
            catch (Exception ex)
            {
                ex.ToFullExceptionString();
            }
            return retValue;
        }
        public bool WriteToFile()
        {
            return WriteToFile(FileName);
        }
        public bool WriteToFile(string path)
        {
            bool retValue = false;
            try
            {
                using (FileStream fs = File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                    retValue = WriteToStream(fs);
                }
            }
            catch (Exception ex)
            {
                ex.ToFullExceptionString();
            }
            return retValue;
        }

        public bool WriteToStream(Stream stream)
        {
            bool retValue = false;
            // A file flagged read-only is only logged and left untouched, returning false.
            if (!IsReadOnlyFile)
            {
                if (stream != null)
                {
                    try
                    {
                        int length;
                        // The result is ignored because either way the position marks where the
                        // new record starts. That is the old start tag, or, in a stream longer
                        // than eight bytes with no valid trailer, the stream's end.
                        SeekToStartOfMetaRec(stream, out length);
                        long oldPos = stream.Position;
                        // UTF-8 without a byte order mark, so the bytes between the tags are JSON
                        // alone. leaveOpen keeps the caller's stream open after the writer is
                        // disposed.
                        using (StreamWriter sw = new StreamWriter(stream, new UTF8Encoding(false), 2048, true))
                        {
                            //Truncate the stream so when we save out stuff, if two meta blocks are written,
                            //they arent doubled up.
                            stream.SetLength(stream.Position);
                            JsonSerializer ser = JsonSerializer.CreateDefault();

                            // The start tag goes straight to the stream before the writer has
                            // buffered anything, so it lands ahead of the JSON.
                            WriteStartTag(stream);
                            ser.Serialize(sw, this);
                            // Flush from the stream back to the filestream
                            sw.Flush();
                            // The flush above must come first so Position includes the JSON bytes.
                            // Example: old position 1000, a 4-byte tag and 200 bytes of JSON put
                            // Position at 1204, so the offset is 1000 - 1204 - 8 = -212. After the
                            // trailer the file ends at 1212, which is 212 bytes past the start
                            // tag.
                            WriteEndTag(stream, (int)(oldPos - stream.Position - END_TAG_LENGTH));
                        }
                        retValue = true;
                    }
                    catch (Exception ex)
                    {
                        var dataException = ex.ToFullExceptionString();
                        LogFileStd.WriteLog("EXCEPTION: " + dataException);
                    }
                }
            }
            else
            {
                LogFileStd.WriteLog("Can't update file MetaRec. File is READONLY");
            }
            return retValue;
        }

        /// <summary>
        /// This function adjusts the begin and end times of all edit bands.
        /// The edit band is matched to the procedure data by the index. There are
        /// currently two more procedure rows in the table storage.
        /// </summary>
        /// <param name="editBandBlock"></param>
        private void FixEditBands(EditBandMetaBlock editBandBlock)
        {
            foreach (var editBand in editBandBlock.EditBands)
            {
                // Begin 10 and End 20 become 8 and 18.
                editBand.Value.Begin -= 2;
                editBand.Value.End -= 2;
            }
        }

        private void WriteEndTag(Stream stream, int offset)
        {
            // Trailer: the tag, then the offset, each as four bytes in BitConverter's platform
            // byte order.
            stream?.Write(BitConverter.GetBytes(META_TAG), 0, 4);
            stream?.Write(BitConverter.GetBytes(offset), 0, 4);
        }


        private void WriteStartTag(Stream stream)
        {
            stream?.Write(BitConverter.GetBytes(META_TAG), 0, 4);
        }

        private bool SeekToStartOfMetaRec(Stream stream, out int length)
        {
            length = 0;
            bool retValue = false;
            int metaLength = 0;
            byte[] bytes = new byte[END_TAG_LENGTH];
            // Streams of eight bytes or less are rejected without moving the position.
            if (stream != null && stream.Length > END_TAG_LENGTH)
            {
                stream.Seek(-END_TAG_LENGTH, SeekOrigin.End);
                stream.Read(bytes, 0, bytes.Length);
                if (BitConverter.ToInt32(bytes, 0) == META_TAG)
                {
                    // Seek to found tag and verify it is the start of the record
                    metaLength = BitConverter.ToInt32(bytes, 4);
                    // The offset must reach back at least 12 bytes (start tag plus trailer around
                    // empty JSON) and must not point before the start of the stream.
                    bool inRange = metaLength <= -(END_TAG_LENGTH + 4) && -(long)metaLength <= stream.Length;
                    if (inRange)
                    {
                        stream.Seek(metaLength, SeekOrigin.End);
                    }
                    // The target must also read back as the start tag, so a trailer whose offset
                    // lands anywhere else is rejected.
                    if (inRange && stream.Read(bytes, 0, 4) == 4 && BitConverter.ToInt32(bytes, 0) == META_TAG)
                    {
                        // Now reset to the start of the TAG_LIST and calculate the length of the meta record
                        stream.Seek(metaLength, SeekOrigin.End);
                        // JSON length is the span minus both tags; an offset of -212 gives -(12 -
                        // 212) = 200.
                        length = -(12 + metaLength);
                        retValue = true;
                    }
                    else
                    {
                        // A trailer tag with a bad offset leaves the position at the end, the same
                        // as when no tag is found.
                        stream.Seek(0, System.IO.SeekOrigin.End);
                    }
                }
            }
            return retValue;
        }

        public void ApplyModifiedSettings(SpartanRecord rec)
        {
            // Does nothing unless ModifiedSettings is a JObject.
            if (ModifiedSettings is JObject settings)
            {
                // Takes the first key present among several alternative names. JObject's indexer
                // returns null for a missing key, which lets ?? move on to the next name.
                JToken? measProp = settings["MeasProps"] ?? settings["MeasurementProperties"] ?? settings["MeasSettings"] ?? settings["MeasurementSettings"];
                if (measProp != null)
                {
                    // The result is assigned back because the property holds a struct, which is
                    // copied by value.
                    rec.MeasSettings = ReflectionUtilities.CopyPropertiesFromJsonToStruct<MeasSettingsSpartan_t>(measProp, rec.MeasSettings);
                }

                // Report settings are read only from the RptProps key.
                JToken? rptProp = settings["RptProps"];
                if (rptProp != null)
                {
                    rec.CustomReportSettings = ReflectionUtilities.CopyPropertiesFromJsonToStruct<CustomReportSettingsSpartan_t>(rptProp, rec.CustomReportSettings);
                }

                JToken? sysProps = settings["SysProps"] ?? settings["SystemProperties"] ?? settings["SysSettings"] ?? settings["SystemSettings"];
                if (sysProps != null)
                {
                    rec.SysSettings = ReflectionUtilities.CopyPropertiesFromJsonToStruct<SysSettingsSpartan_t>(sysProps, rec.SysSettings);
                }
            }
        }
        #endregion
    }
}
