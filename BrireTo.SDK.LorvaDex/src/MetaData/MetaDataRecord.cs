/*
 * Writes a record's metadata blocks as a chain after the meter data in a file, with a manifest
 * that indexes them. The file-name overload of AppendMetaBlocks opens the file and hands it to the
 * stream overload. That overload seeks to the manifest's end-of-meter-data position and writes
 * each non-null block as JSON behind a binary header, recording in the manifest's block list where
 * each payload landed. It then writes the manifest and an eight-byte trailer holding the end tag
 * and a negative offset back to the manifest header. Failures are swallowed and reported only as
 * false.
 */
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Newtonsoft.Json;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BrireTo.SDK.LorvaDex.MetaData
{
    /// <summary>
    /// Each block property starts as an empty concrete block, so a fresh record writes General,
    /// EditBand, Comments, Rt60Decay and Chart blocks. SoundRecordBlock and ManifestBlock start
    /// null.
    /// </summary>
    public class MetaDataRecord: IMetaDataRecord
    {
        #region constructor
        public MetaDataRecord() { }
        #endregion
        #region public Properties
        //-------------------------------------------------------------------------------------
        public IGeneralMetaBlock GeneralBlock { get; set; } = new GeneralMetaBlock();
        public IEditBandMetaBlock EditBandBlock { get; set; } = new EditBandMetaBlock();
        public IChartMetaBlock ChartBlock { get; set; } = new ChartMetaBlock();
        public ICommentMetaBlock MarkersBlock { get; set; } = new CommentMetaBlock();
        public IRt60DecayMetaBlock Rt60DecayBlock { get; set; } = new Rt60DecayMetaBlock();
        //-------------------------------------------------------------------------------------
        #endregion

        #region public Methods
        //-------------------------------------------------------------------------------------

        public Task<bool> AppendMetaBlocks()
        {
            // Uses FileName as set by the caller; the Task is the file-opening overload's result.
            return AppendMetaBlocks(FileName);
        }

        //-------------------------------------------------------------------------------------
        public async Task<bool> AppendMetaBlocks(string fileName)
        {
            // Starts false, so an open failure or any exception reports failure; the formatted
            // exception text is discarded.
            bool b_retStatus = false;
            try
            {
                // Opened read/write with FileShare.Read, so others may read the file during the
                // append but may not write to it.
                using (FileStream fs = File.Open(fileName, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                {
                    // Awaited inside the using so the stream stays open until the stream overload
                    // has finished writing.
                    b_retStatus = await AppendMetaBlocks(fs);
                }
            }
            catch (Exception ex)
            {
                ex.ToFullExceptionString();
            }
            return b_retStatus;
        }

        //-------------------------------------------------------------------------------------
        public Task<bool> AppendMetaBlocks(FileStream fs)
        {
            // Starts true, so a record without a manifest, or a stream that can't be written,
            // returns success without writing anything. Only an exception turns it false.
            bool b_retStatus = true;
            try
            {
                if (ManifestBlock != null && fs.CanWrite)
                {
                    BlockHeader_t blockHeader = new BlockHeader_t();
                    MetaBlockInfo? blockInfo = null;
                    // Marshalled header size, added to each JSON length to fill the header's
                    // length field.
                    int hdrSize = Marshal.SizeOf(blockHeader);
                    string json = string.Empty;
                    int tag = (int)BlockTag.GeneralInfo;
                    // Writing always starts at the end of the meter data, so any metadata already
                    // stored after it is overwritten rather than extended.
                    if (ManifestBlock.EndOfMeterDataPos != fs.Position)
                    {
                        fs.Seek(ManifestBlock.EndOfMeterDataPos, SeekOrigin.Begin);
                    }
                    //------------------------Save GeneralInfo----------------------------------
                    if (GeneralBlock != null)
                    {
                        // Reuses the manifest entry for this block tag if one exists, so repeated
                        // appends update that entry in place. Failing that, it takes an entry
                        // tagged 42, and only then adds a new GeneralInfo entry.
                        blockInfo = ManifestBlock.BlockList.Where(x => (int)x.BlockTag == tag).FirstOrDefault();
                        if (blockInfo == null)
                        {
                            tag = 42;
                            blockInfo = ManifestBlock.BlockList.Where(x => (int)x.BlockTag == tag).FirstOrDefault();
                        }
                        if (blockInfo == null)
                        {
                            blockInfo = new MetaBlockInfo(BlockTag.GeneralInfo);
                            ManifestBlock.BlockList.Add(blockInfo);
                        }
                        json = JsonConvert.SerializeObject(GeneralBlock);
                        // The header tag is GeneralInfo even when the matched manifest entry
                        // carried tag 42.
                        blockHeader.tag = (int)BlockTag.GeneralInfo;
                        // Header length is the JSON's character count plus the header size, so a
                        // 100-character JSON gives 100 + hdrSize.
                        blockHeader.length = (uint)(json.Length + hdrSize);
                        blockHeader.records = 1;
                        blockHeader.this_prev = 0;
                        blockHeader.ver = 1; // This is new block format.
                        var byteBlockHdrArray = TaldeFen.StructToByteArray(blockHeader);
                        var byteBlockArray = TaldeFen.StringToByteArray(json);
                        fs.Write(byteBlockHdrArray, 0, byteBlockHdrArray.Length);
                        // Offset is taken after the header is written, so the manifest points at
                        // the JSON payload itself, and Length is the payload's byte count without
                        // the header.
                        blockInfo.Offset = fs.Position;
                        blockInfo.Length = byteBlockArray.Length;
                        fs.Write(byteBlockArray, 0, byteBlockArray.Length);
                        // Each block moves NextMetaBlockPos to just past its payload, so after the
                        // last block it marks where the manifest header will begin.
                        ManifestBlock.NextMetaBlockPos = fs.Position;
                    }
                    //------------------------Save EditBandInfo----------------------------------
                    if (EditBandBlock != null)
                    {
                        // Same lookup, header, payload and manifest-entry steps as the general
                        // block, here for the edit bands. The remaining blocks follow in this
                        // order: comments, RT60 decay, chart, sound records.
                        tag = (int)BlockTag.EditBands;
                        blockInfo = ManifestBlock.BlockList.Where(x => (int)x.BlockTag == tag).FirstOrDefault();
                        if (blockInfo == null)
                        {
                            tag = (int)BlockTag.EditBands;
                            blockInfo = ManifestBlock.BlockList.Where(x => (int)x.BlockTag == tag).FirstOrDefault();
                        }
                        if (blockInfo == null)
                        {
                            blockInfo = new MetaBlockInfo(BlockTag.EditBands);
                            ManifestBlock.BlockList.Add(blockInfo);
                        }
                        json = JsonConvert.SerializeObject(EditBandBlock);
                        blockHeader.tag = (int)BlockTag.EditBands;
                        blockHeader.length = (uint)(json.Length + hdrSize);
                        blockHeader.records = 1;
                        blockHeader.this_prev = 0;
                        blockHeader.ver = 1; // This is new block format.
                        var byteBlockHdrArray = TaldeFen.StructToByteArray(blockHeader);
                        var byteBlockArray = TaldeFen.StringToByteArray(json);
                        fs.Write(byteBlockHdrArray, 0, byteBlockHdrArray.Length);
                        blockInfo.Offset = fs.Position;
                        blockInfo.Length = byteBlockArray.Length;
                        fs.Write(byteBlockArray, 0, byteBlockArray.Length);
                        ManifestBlock.NextMetaBlockPos = fs.Position;
                    }
                    //------------------------Save Comments----------------------------------
                    if (MarkersBlock != null)
                    {
                        tag = (int)BlockTag.Comments;
                        blockInfo = ManifestBlock.BlockList.Where(x => (int)x.BlockTag == tag).FirstOrDefault();
                        if (blockInfo == null)
                        {
                            tag = (int)BlockTag.Comments;
                            blockInfo = ManifestBlock.BlockList.Where(x => (int)x.BlockTag == tag).FirstOrDefault();
                        }
                        if (blockInfo == null)
                        {
                            blockInfo = new MetaBlockInfo(BlockTag.Comments);
                            ManifestBlock.BlockList.Add(blockInfo);
                        }
                        json = JsonConvert.SerializeObject(MarkersBlock);
                        blockHeader.tag = (int)BlockTag.Comments;
                        blockHeader.length = (uint)(json.Length + hdrSize);
                        blockHeader.records = 1;
                        blockHeader.this_prev = 0;
                        blockHeader.ver = 1; // This is new block format.
                        var byteBlockHdrArray = TaldeFen.StructToByteArray(blockHeader);
                        var byteBlockArray = TaldeFen.StringToByteArray(json);
                        fs.Write(byteBlockHdrArray, 0, byteBlockHdrArray.Length);
                        blockInfo.Offset = fs.Position;
                        blockInfo.Length = byteBlockArray.Length;
                        fs.Write(byteBlockArray, 0, byteBlockArray.Length);
                        ManifestBlock.NextMetaBlockPos = fs.Position;
                    }
                    //------------------------Save RT60Decay----------------------------------
                    if (Rt60DecayBlock != null)
                    {
                        tag = (int)BlockTag.Rt60Decay;
                        blockInfo = ManifestBlock.BlockList.Where(x => (int)x.BlockTag == tag).FirstOrDefault();
                        if (blockInfo == null)
                        {
                            tag = (int)BlockTag.Rt60Decay;
                            blockInfo = ManifestBlock.BlockList.Where(x => (int)x.BlockTag == tag).FirstOrDefault();
                        }
                        if (blockInfo == null)
                        {
                            blockInfo = new MetaBlockInfo(BlockTag.Rt60Decay);
                            ManifestBlock.BlockList.Add(blockInfo);
                        }
                        json = JsonConvert.SerializeObject(Rt60DecayBlock);
                        blockHeader.tag = (int)BlockTag.Rt60Decay;
                        blockHeader.length = (uint)(json.Length + hdrSize);
                        blockHeader.records = 1;
                        blockHeader.this_prev = 0;
                        blockHeader.ver = 1; // This is new block format.
                        var byteBlockHdrArray = TaldeFen.StructToByteArray(blockHeader);
                        var byteBlockArray = TaldeFen.StringToByteArray(json);
                        fs.Write(byteBlockHdrArray, 0, byteBlockHdrArray.Length);
                        blockInfo.Offset = fs.Position;
                        blockInfo.Length = byteBlockArray.Length;
                        fs.Write(byteBlockArray, 0, byteBlockArray.Length);
                        ManifestBlock.NextMetaBlockPos = fs.Position;
                    }
                    //------------------------Save ChartBlock----------------------------------
                    if (ChartBlock != null)
                    {
                        tag = (int)BlockTag.ChartInfo;
                        blockInfo = ManifestBlock.BlockList.Where(x => (int)x.BlockTag == tag).FirstOrDefault();
                        if (blockInfo == null)
                        {
                            tag = (int)BlockTag.ChartInfo;
                            blockInfo = ManifestBlock.BlockList.Where(x => (int)x.BlockTag == tag).FirstOrDefault();
                        }
                        if (blockInfo == null)
                        {
                            blockInfo = new MetaBlockInfo(BlockTag.ChartInfo);
                            ManifestBlock.BlockList.Add(blockInfo);
                        }
                        json = JsonConvert.SerializeObject(ChartBlock);
                        blockHeader.tag = (int)BlockTag.ChartInfo;
                        blockHeader.length = (uint)(json.Length + hdrSize);
                        blockHeader.records = 1;
                        blockHeader.this_prev = 0;
                        blockHeader.ver = 1; // This is new block format.
                        var byteBlockHdrArray = TaldeFen.StructToByteArray(blockHeader);
                        var byteBlockArray = TaldeFen.StringToByteArray(json);
                        fs.Write(byteBlockHdrArray, 0, byteBlockHdrArray.Length);
                        blockInfo.Offset = fs.Position;
                        blockInfo.Length = byteBlockArray.Length;
                        fs.Write(byteBlockArray, 0, byteBlockArray.Length);
                        ManifestBlock.NextMetaBlockPos = fs.Position;
                    }
                    //------------------------Save SoundRecordBlock----------------------------------
                    if (SoundRecordBlock != null)
                    {
                        // Sound records are written only once SoundRecordBlock has been set, since
                        // it starts null.
                        tag = (int)BlockTag.SoundRecords;
                        blockInfo = ManifestBlock.BlockList.Where(x => (int)x.BlockTag == tag).FirstOrDefault();
                        if (blockInfo == null)
                        {
                            tag = (int)BlockTag.SoundRecords;
                            blockInfo = ManifestBlock.BlockList.Where(x => (int)x.BlockTag == tag).FirstOrDefault();
                        }
                        if (blockInfo == null)
                        {
                            blockInfo = new MetaBlockInfo(BlockTag.SoundRecords);
                            ManifestBlock.BlockList.Add(blockInfo);
                        }
                        json = JsonConvert.SerializeObject(SoundRecordBlock);
                        blockHeader.tag = (int)BlockTag.SoundRecords;
                        blockHeader.length = (uint)(json.Length + hdrSize);
                        blockHeader.records = 1;
                        blockHeader.this_prev = 0;
                        blockHeader.ver = 1; // This is new block format.
                        var byteBlockHdrArray = TaldeFen.StructToByteArray(blockHeader);
                        var byteBlockArray = TaldeFen.StringToByteArray(json);
                        fs.Write(byteBlockHdrArray, 0, byteBlockHdrArray.Length);
                        blockInfo.Offset = fs.Position;
                        blockInfo.Length = byteBlockArray.Length;
                        fs.Write(byteBlockArray, 0, byteBlockArray.Length);
                        ManifestBlock.NextMetaBlockPos = fs.Position;
                    }
                    //------------------------Save manifest----------------------------------
                    json = JsonConvert.SerializeObject(ManifestBlock);
                    // The manifest goes last so that its JSON carries the Offset and Length just
                    // recorded for every block written above.
                    blockHeader.tag = (int)BlockTag.Manifest;
                    blockHeader.length = (uint)(json.Length + hdrSize);
                    blockHeader.records = 1;
                    // Only the manifest header carries the end tag in this_prev; the data block
                    // headers above set it to 0.
                    blockHeader.this_prev = 1296454484; // End tag value.
                    blockHeader.ver = 1; // This is new block format.
                    var byteManifestHdrArray = TaldeFen.StructToByteArray(blockHeader);
                    var byteManifestArray = TaldeFen.StringToByteArray(json);
                    fs.Write(byteManifestHdrArray, 0, byteManifestHdrArray.Length);
                    fs.Write(byteManifestArray, 0, byteManifestArray.Length);
                    // Negative distance from the final end of file back to NextMetaBlockPos, which
                    // marks the manifest header when any block was written. Example:
                    // NextMetaBlockPos 1000 and a manifest ending at 1200 give 1000 - 1208 = -208.
                    // After the 8-byte trailer the file ends at 1208, and seeking -208 from the
                    // end lands on 1000.
                    int offset = (int)(ManifestBlock.NextMetaBlockPos - (fs.Position + 8)); // We subtract 8 bytes for the end block plus the length of that block too
                    fs.Write(BitConverter.GetBytes((int)1296454484), 0, 4);   // Write End tag
                    fs.Write(BitConverter.GetBytes(offset), 0, 4); // Write offset to get beginning of the meta blocks
                    // Reset so the manifest's next-block position points at the end of the meter
                    // data again for a later append.
                    ManifestBlock.NextMetaBlockPos = ManifestBlock.EndOfMeterDataPos;
                    // When earlier metadata ran longer than what was just written, its leftover
                    // tail is cut off so the trailer stays the last eight bytes of the file.
                    if (fs.Position != fs.Length)
                    {
                        fs.SetLength(fs.Position);
                    }
                }
            }
            catch (Exception ex)
            {
                // Bytes already written before the failure stay in the file; only the result
                // changes to false.
                ex.ToFullExceptionString();
                b_retStatus = false;
            }
            // All work above runs synchronously; the Task only wraps the finished result.
            return Task.FromResult(b_retStatus);
        }
        //-------------------------------------------------------------------------------------
        #endregion
        #region public properties
        //-------------------------------------------------------------------------------------
        public SoundRecordMetaBlock? SoundRecordBlock { get; set; }
        /// <summary>
        /// Supplies the end-of-meter-data position and the block list that AppendMetaBlocks
        /// updates; while it is null, appending writes nothing.
        /// </summary>
        public ManifestMetaBlock? ManifestBlock { get; set; }
        public string FileName { get; set; }
        public bool IsModified { get; set; }
        public bool IsReadOnlyFile { get; set; }
        public string UniqueFileId { get; set; }
        //-------------------------------------------------------------------------------------
        #endregion
    }
    #region Metadata Classes
    /// <summary>
    /// A manifest entry whose tag is fixed to SoundRecords by the base constructor.
    /// </summary>
    public class SoundRecordInfo : MetaBlockInfo, ISoundRecordInfo
    {
        public SoundRecordInfo() : base (BlockTag.SoundRecords) { }

    }

    public class Rt60DecayInfo : IRt60DecayInfo
    {
        public int WhichDecay { get; set; }

        public bool Excluded { get; set; }

        /// <summary>
        /// Defaults to decay 0, not excluded.
        /// </summary>
        public Rt60DecayInfo() : this(0, false) { }

        public Rt60DecayInfo(int whichDecay, bool excluded)
        {
            WhichDecay = whichDecay;
            Excluded = excluded;
        }
    }

    // Nothing but a list of sound records
    public class SoundRecordMetaBlock : IMetaBlock, ISoundRecordMetaBlock
    {
        /// <summary>
        /// Backing list for SoundRecords; the setter replaces it with whatever is assigned,
        /// including null.
        /// </summary>
        private IList<SoundRecordInfo> _soundRecords;

        // IMetaBlock
        public BlockTag BlockTag { get; set; }

        // ISoundRecordMetaBlock
        public IList<SoundRecordInfo> SoundRecords
        {
            get
            {
                return _soundRecords;
            }
            set
            {
                _soundRecords = value;
            }
        }

        // Constructor
        public SoundRecordMetaBlock()
        {
            // IMetaBlock
            BlockTag = BlockTag.SoundRecords;

            // ISoundRecordMetaBlock
            _soundRecords = new List<SoundRecordInfo>();
        }
    }

    /// <summary>
    /// Holds the RT60 decay entries that AppendMetaBlocks serializes under the Rt60Decay tag; the
    /// constructor fixes that tag and starts with an empty list.
    /// </summary>
    public class Rt60DecayMetaBlock : IMetaBlock, IRt60DecayMetaBlock
    {
        // IMetaBlock
        public BlockTag BlockTag { get; set; }

        public List<Rt60DecayInfo> Decays { get; set; }

        // Constructor
        public Rt60DecayMetaBlock()
        {
            // IMetaBlock
            BlockTag = BlockTag.Rt60Decay;

            Decays = new List<Rt60DecayInfo>();
        }
    }

    #endregion
}
