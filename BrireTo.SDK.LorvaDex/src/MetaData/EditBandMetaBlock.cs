/*
 * Metadata block under the EditBands tag that keeps bands in a SortedList keyed by int, so
 * enumeration runs in ascending key order.
 */
using System.Collections.Generic;
using Interface = BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.MetaData
{
    public class EditBandMetaBlock : Interface.IEditBandMetaBlock
    {
        #region Properties

        public Legacy.BlockTag BlockTag { get; set; }
        public SortedList<int, EditBandInfo> EditBands { get; set; }
        public bool EndAdjusted { get; set; }

        #endregion Properties

        #region Constructors
        public EditBandMetaBlock()
        {
            BlockTag  = Legacy.BlockTag.EditBands;
            // Add with a key that is already present throws, and EndAdjusted starts false.
            EditBands = new SortedList<int, EditBandInfo>();
        }
        #endregion
    }
}
