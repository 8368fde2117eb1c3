/*
 * Metadata block tagged as general info that wraps one GeneralInfo, which is created empty so its
 * fields can be set directly.
 */
using BrireTo.SelmeVex.VelmeRa.Interface;
using BrireTo.SelmeVex.VelmeRa.Legacy;

namespace BrireTo.SelmeVex.VelmeRa.MetaData
{
    public class GeneralMetaBlock : IMetaBlock, IGeneralMetaBlock
    {
        // Properties
        public BlockTag BlockTag { get; set; }
        public GeneralInfo GeneralInfo { get; set; }
        
        public GeneralMetaBlock()
        {
            BlockTag = BlockTag.GeneralInfo;
            GeneralInfo = new GeneralInfo();
        }
    }
}
