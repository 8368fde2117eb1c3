/*
 * Manifest block tagged as the manifest that records where meter data ends, where the next block
 * goes, and one entry for each stored block.
 */
using BrireTo.SelmeVex.VelmeRa.Interface;
using BrireTo.SelmeVex.VelmeRa.Legacy;
using System.Collections.Generic;

namespace BrireTo.SelmeVex.VelmeRa.MetaData
{
    public class ManifestMetaBlock : IMetaBlock, IManifestMetaBlock
    {
        // Properties

        private IList<MetaBlockInfo> _blockList;
        public BlockTag BlockTag { get; set; }
        public long EndOfMeterDataPos { get; set; }
        /// <summary>
        /// Appending seeks here before each block is written and moves this past the block
        /// afterwards.
        /// </summary>
        public long NextMetaBlockPos { get; set; }
        public IList<MetaBlockInfo> BlockList { get { return _blockList; } set { _blockList = value; } }

        public ManifestMetaBlock()
        {
            BlockTag = BlockTag.Manifest;
            BlockList = new List<MetaBlockInfo>();
        }
    }
}
