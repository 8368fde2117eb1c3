/*
 * Locates one stored metadata block by tag, offset and length, with optional extra text. The
 * parameterless constructor tags it InternalOnly.
 */
using BrireTo.SelmeVex.VelmeRa.Interface;
using BrireTo.SelmeVex.VelmeRa.Legacy;

namespace BrireTo.SelmeVex.VelmeRa.MetaData
{
    public class MetaBlockInfo : IMetaBlock, IMetaBlockInfo
    {
        // Properties
        public BlockTag BlockTag { get; set; }
        /// <summary>
        /// When blocks are appended, this is set just past the block header, at the start of the
        /// JSON payload.
        /// </summary>
        public long Offset { get; set; }
        public long Length { get; set; }
        public string ExtraInfo { get; set; }

        public MetaBlockInfo() : this(BlockTag.InternalOnly) { }

        public MetaBlockInfo(BlockTag tag)
        {
            BlockTag = tag;
        }

    }
}
