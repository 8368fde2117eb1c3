using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using System;
using System.Linq;

namespace BrireTo.SDK.TelvoTec
{
    /// <summary>
    /// Information parsed from the file blocks.
    /// </summary>
    public struct BlockInfo : ISupportByteArrayConversion
    {
        /// <summary>
        /// Previous block tag.
        /// </summary>
        public BlockTag lastType;
        /// <summary>
        /// Type of block.
        /// </summary>
        public BlockTag type;
        /// <summary>
        /// Length of block data in bytes.
        /// </summary>
        public int len;
        /// <summary>
        /// Number of bytes of data in payload.
        /// </summary>
        public int dataLen;
        /// <summary>
        /// Number of records in block.  This was primarily intended for session and note types.
        /// </summary>
        public int numRecords;
        /// <summary>
        /// Version number of block.
        /// </summary>
        public int ver;
        /// <summary>
        /// Start of block in file in bytes.
        /// </summary>
        public long start;
        /// <summary>
        /// Start of block payload/data in file.  If the block is empty, value must be 0.
        /// </summary>
        public long dataStart;  // if block is empty, dataStart must be 0
        /// <summary>
        /// End of block in file in bytes.
        /// </summary>
        public long boundary;
    }
}
