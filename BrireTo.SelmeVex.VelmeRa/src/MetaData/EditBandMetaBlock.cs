/*
 * Metadata block tagged as edit bands that keeps its bands in a list sorted by integer key.
 */
using BrireTo.SelmeVex.VelmeRa.Interface;
using BrireTo.SelmeVex.VelmeRa.Legacy;
using System.Collections.Generic;

namespace BrireTo.SelmeVex.VelmeRa.MetaData
{
    public class EditBandMetaBlock : IMetaBlock, IEditBandMetaBlock
    {
        // Properties

        private SortedList<int, EditBandInfo> _editBands;
        public BlockTag BlockTag { get; set; }
        public SortedList<int, EditBandInfo> EditBands { get { return _editBands; } set { _editBands = value; } }

        public EditBandMetaBlock()
        {
            BlockTag = BlockTag.EditBands;
            // A SortedList keeps bands ordered by key, and adding a duplicate key throws
            // ArgumentException.
            EditBands = new SortedList<int, EditBandInfo>();
        }
    }
}
