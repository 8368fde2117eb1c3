using BrireTo.SelmeVex.VelmeRa.Legacy;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using BrireTo.SelmeVex.VelmeRa.Core;

namespace BrireTo.SelmeVex.VelmeRa.MetaData
{
    /// <summary>
    /// Holds the optional blocks for one meter file. Only non-null blocks are written, in the fixed
    /// order general, edit bands, charts, sound records, with the manifest always last.
    /// </summary>
    public class MetaDataRecord
    {
        public GeneralMetaBlock GeneralBlock { get; set; }
        public EditBandMetaBlock EditBandBlock { get; set; }
        public ChartMetaBlock ChartBlock { get; set; }
        public SoundRecordMetaBlock SoundRecordBlock { get; set; }
        public ManifestMetaBlock ManifestBlock { get; set; }
        public string FileName { get; set; }
        public bool IsModified { get; set; }

        public MetaDataRecord()
        {

        }

        /// <summary>
        /// Writes to FileName, with the same result rules as the path overload.
        /// </summary>
        public Task<bool> AppendMetaBlocks()
        {
            return AppendMetaBlocks(FileName);
        }

        /// <summary>
        /// FileMode.Open needs an existing file; a missing one yields false instead of creating it.
        /// Others may read but not write while it is open. Any exception gives false, and the
        /// returned task is already complete.
        /// </summary>
        public Task<bool> AppendMetaBlocks(string fileName)
        {
            bool retval = true;
            TaskCompletionSource<bool> task = new TaskCompletionSource<bool>();

            try
            {
                using (FileStream fsMeter = File.Open(fileName, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                {
                    // The stream overload completes synchronously, so Result returns at once.
                    retval = AppendMetaBlocks(fsMeter).Result;
                }
            }
            catch (Exception ex)
            {
                string exMsg = ex.Message;
                retval = false;
            }

            task.SetResult(retval);
            return task.Task;
        }

        /// <summary>
        /// With a null ManifestBlock nothing is written and the result is true. Writing starts at
        /// ManifestBlock.NextMetaBlockPos, so it must point past the measurement data or those
        /// bytes are overwritten. On an exception the result is false, and blocks already written
        /// stay in the file.
        /// </summary>
        public Task<bool> AppendMetaBlocks(FileStream fs)
        {
            bool retval = true;
            TaskCompletionSource<bool> task = new TaskCompletionSource<bool>();

            try
            {
                if (ManifestBlock != null)
                {
                    BlockHeader_t blockHeader = new BlockHeader_t();
                    MetaBlockInfo blockInfo = null;
                    // Marshalled header size in bytes. It is counted into each header's length
                    // field.
                    int blockHeaderLength = Marshal.SizeOf(blockHeader);
                    string json = string.Empty;

                    if (GeneralBlock != null)
                    {
                        // Reuses an existing manifest entry for this tag, so writing again updates
                        // it instead of adding a second entry.
                        blockInfo = ManifestBlock.BlockList.Where(x => x.BlockTag == BlockTag.GeneralInfo).FirstOrDefault();
                        if (blockInfo == null)
                        {
                            blockInfo = new MetaBlockInfo(BlockTag.GeneralInfo);
                            ManifestBlock.BlockList.Add(blockInfo);
                        }

                        json = JsonConvert.SerializeObject(GeneralBlock);

                        blockHeader.tag = 42; //General Tag
                        // Covers header plus JSON. For example, a 200-character JSON with a
                        // 16-byte header gives 216.
                        blockHeader.length = (uint)(json.Length + blockHeaderLength); //Current Length of this json block
                        blockHeader.records = 1; //Always set to 1
                        blockHeader.this_prev = 0; //Always set to 0
                        blockHeader.ver = 1;

                        byte[] blockHeaderBuf = TaldeFen.StructToByteArray(blockHeader, 0);
                        byte[] jsonBuf = TaldeFen.StringToByteArray(json);

                        //Move to beginning of next entry
                        if (ManifestBlock.NextMetaBlockPos != fs.Position)
                        {
                            // Each block must start exactly where the previous one ended.
                            fs.Seek(ManifestBlock.NextMetaBlockPos, SeekOrigin.Begin);
                        }

                        //Append json block at end of meterdata file
                        fs.Write(blockHeaderBuf, 0, blockHeaderBuf.Length);

                        // Offset is taken after the header, so it points at the JSON text itself.
                        // Length counts JSON bytes only, not the header.
                        blockInfo.Offset = fs.Position;  //Add offset and length of the json block to the General Block in the Manifest
                        blockInfo.Length = jsonBuf.Length;

                        fs.Write(jsonBuf, 0, jsonBuf.Length);
                        // Advances the cursor so the next block, and finally the manifest, starts
                        // right after this one.
                        ManifestBlock.NextMetaBlockPos = fs.Position;
                    }

                    if (EditBandBlock != null)
                    {
                        blockInfo = ManifestBlock.BlockList.Where(x => x.BlockTag == BlockTag.EditBands).FirstOrDefault();
                        if (blockInfo == null)
                        {
                            blockInfo = new MetaBlockInfo(BlockTag.EditBands);
                            ManifestBlock.BlockList.Add(blockInfo);
                        }

                        json = JsonConvert.SerializeObject(EditBandBlock);

                        blockHeader.tag = 43; //Edit Bands Tag
                        blockHeader.length = (uint)(json.Length + blockHeaderLength); //Current Length of this json block
                        blockHeader.records = 1; //Always set to 1
                        blockHeader.this_prev = 0; //Always set to 0
                        blockHeader.ver = 1;

                        byte[] blockHeaderBuf = TaldeFen.StructToByteArray(blockHeader, 0);
                        byte[] jsonBuf = TaldeFen.StringToByteArray(json);

                        //Move to beginning of next entry
                        if (ManifestBlock.NextMetaBlockPos != fs.Position)
                        {
                            fs.Seek(ManifestBlock.NextMetaBlockPos, SeekOrigin.Begin);
                        }

                        //Append json block at end of meterdata file
                        fs.Write(blockHeaderBuf, 0, blockHeaderBuf.Length);

                        blockInfo.Offset = fs.Position;  //Add offset and length of the json block to the Edit Band Block in the Manifest
                        blockInfo.Length = jsonBuf.Length;

                        fs.Write(jsonBuf, 0, jsonBuf.Length);
                        ManifestBlock.NextMetaBlockPos = fs.Position;
                    }

                    if (ChartBlock != null)
                    {
                        blockInfo = ManifestBlock.BlockList.Where(x => x.BlockTag == BlockTag.ChartInfo).FirstOrDefault();
                        if (blockInfo == null)
                        {
                            blockInfo = new MetaBlockInfo(BlockTag.ChartInfo);
                            ManifestBlock.BlockList.Add(blockInfo);
                        }

                        json = JsonConvert.SerializeObject(ChartBlock);

                        blockHeader.tag = 44;
                        blockHeader.length = (uint)(json.Length + blockHeaderLength); //Current Length of this json block
                        blockHeader.records = 1; //Always set to 1
                        blockHeader.this_prev = 0; //Always set to 0
                        blockHeader.ver = 1;

                        byte[] blockHeaderBuf = TaldeFen.StructToByteArray(blockHeader, 0);
                        byte[] jsonBuf = TaldeFen.StringToByteArray(json);

                        //Move to beginning of next entry
                        if (ManifestBlock.NextMetaBlockPos != fs.Position)
                        {
                            fs.Seek(ManifestBlock.NextMetaBlockPos, SeekOrigin.Begin);
                        }

                        //Append json block at end of meterdata file
                        fs.Write(blockHeaderBuf, 0, blockHeaderBuf.Length);

                        blockInfo.Offset = fs.Position;  //Add offset and length of the json block to the Chart Block in the Manifest
                        blockInfo.Length = jsonBuf.Length;

                        fs.Write(jsonBuf, 0, jsonBuf.Length);
                        ManifestBlock.NextMetaBlockPos = fs.Position;
                    }

                    if (SoundRecordBlock != null)
                    {
                        blockInfo = ManifestBlock.BlockList.Where(x => x.BlockTag == BlockTag.SoundRecords).FirstOrDefault();
                        if (blockInfo == null)
                        {
                            blockInfo = new MetaBlockInfo(BlockTag.SoundRecords);
                            ManifestBlock.BlockList.Add(blockInfo);
                        }

                        json = JsonConvert.SerializeObject(SoundRecordBlock);

                        blockHeader.tag = 45;
                        blockHeader.length = (uint)(json.Length + blockHeaderLength); //Current Length of this json block
                        blockHeader.records = 1; //Always set to 1
                        blockHeader.this_prev = 0; //Always set to 0
                        blockHeader.ver = 1;

                        byte[] blockHeaderBuf = TaldeFen.StructToByteArray(blockHeader, 0);
                        byte[] jsonBuf = TaldeFen.StringToByteArray(json);

                        //Move to beginning of next entry
                        if (ManifestBlock.NextMetaBlockPos != fs.Position)
                        {
                            fs.Seek(ManifestBlock.NextMetaBlockPos, SeekOrigin.Begin);
                        }

                        //Append json block at end of meterdata file
                        fs.Write(blockHeaderBuf, 0, blockHeaderBuf.Length);

                        blockInfo.Offset = fs.Position;  //Add offset and length of the json block to the Sound Record Block in the Manifest
                        blockInfo.Length = jsonBuf.Length;

                        fs.Write(jsonBuf, 0, jsonBuf.Length);
                        ManifestBlock.NextMetaBlockPos = fs.Position;
                    }

                    //Write Manifest as a Super Block
                    json = JsonConvert.SerializeObject(ManifestBlock);

                    // The manifest is serialized only after every data block is written, so the
                    // offsets and lengths it lists are the ones just recorded.
                    blockHeader.tag = 46; //Manifest Tag
                    blockHeader.length = (uint)(json.Length + blockHeaderLength); //Current Length of this json block
                    blockHeader.records = 1; //Always set to 1
                    // The manifest header carries the marker in this_prev, where data blocks carry
                    // 0.
                    blockHeader.this_prev = 0x4D465354; //Always set to the manifest marker
                    blockHeader.ver = 1;

                    byte[] blockHdrBuf = TaldeFen.StructToByteArray(blockHeader, 0);
                    byte[] jsonBuffer = TaldeFen.StringToByteArray(json);

                    //Move to beginning of next entry
                    if (ManifestBlock.NextMetaBlockPos != fs.Position)
                    {
                        fs.Seek(ManifestBlock.NextMetaBlockPos, SeekOrigin.Begin);
                    }

                    //Write Manifest Block to End of Meter Data (TOF/Log) File
                    fs.Write(blockHdrBuf, 0, blockHdrBuf.Length);
                    // The manifest is followed by an 8-byte trailer: the marker, then a
                    // back-distance, both 4 bytes, so the manifest can be found from the end of
                    // the file.
                    fs.Write(jsonBuffer, 0, jsonBuffer.Length);

                    // NextMetaBlockPos still holds the manifest header start, so this is negative.
                    // Example: manifest at 5000, JSON ends at 5300, trailer ends at 5308, numBytes
                    // = -308.
                    long numBytes = ManifestBlock.NextMetaBlockPos - (fs.Position + 8);
                    fs.Write(BitConverter.GetBytes(0x4D465354), 0, sizeof(int)); //Store manifest marker
                    fs.Write(BitConverter.GetBytes((int)numBytes), 0, sizeof(int)); //Store number of bytes to decrement to get to start of manifest
                    fs.SetLength(fs.Position);

                    //Store file offset of the Manifest Section
                    ManifestBlock.NextMetaBlockPos = ManifestBlock.EndOfMeterDataPos;
                }
            }
            catch (Exception ex)
            {
                string exMsg = ex.Message;
                retval = false;
            }

            task.SetResult(retval);
            return task.Task;
        }
    }
}
