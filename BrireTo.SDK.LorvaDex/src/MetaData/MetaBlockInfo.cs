/*
 * Locates one metadata block by tag, offset and length, with an extra-info string.
 */
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Core;

using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.MetaData
{
    public class MetaBlockInfo : IMetaBlockInfo
    {

        #region Properties

        public BlockTag BlockTag { get; set; }
        public long Offset { get; set; }
        public long Length { get; set; }

        public string ExtraInfo { get; set; }

        #endregion Properties


        #region Constructors

        /// <summary>
        /// Without a tag the entry is marked InternalOnly, and offset and length start at 0.
        /// </summary>
        public MetaBlockInfo() :
            this(BlockTag.InternalOnly)
        {
            // Nothing more to do here
        }

        public MetaBlockInfo(BlockTag tag)
        {
            this.BlockTag = tag;
            // ExtraInfo starts empty rather than null, whichever constructor is used.
            ExtraInfo = string.Empty;
        }
        #endregion

    }
}
