/*
 * Manifest metadata block that lists other blocks as MetaBlockInfo entries, along with two long
 * stream positions and a version string.
 */
using System;
using System.Collections.Generic;

using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Core;

using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.MetaData
{
    public class ManifestMetaBlock : IManifestMetaBlock
    {

        #region Properties

        /// <summary>
        /// This is read-only and not stored per instance. It always returns the build constant,
        /// independent of the Version property.
        /// </summary>
        public string AppVersion { 
            get
            {
                return BuildConstants.BuildVersion;
            }
               
        }
        public BlockTag BlockTag { get; set; }
        public long EndOfMeterDataPos { get; set; }

        private IList<MetaBlockInfo> _blockList;
        public IList<MetaBlockInfo> BlockList
        {
            get { return _blockList; }
            set { _blockList = value; }
        }

        public long NextMetaBlockPos { get; set; }
        public string Version { get; set; }

        #endregion Properties

        #region Constructors
        public ManifestMetaBlock()
        {
            BlockTag   = BlockTag.Manifest;
            // Only the tag and an empty block list are set here. Both positions start at 0 and
            // Version at null.
            _blockList = new List<MetaBlockInfo>();
        }
        #endregion
    }
}
