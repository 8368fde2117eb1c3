/*
 * Block-location entry preset to the sound-records tag that adds no members of its own.
 */
using BrireTo.SelmeVex.VelmeRa.Interface;
using BrireTo.SelmeVex.VelmeRa.Legacy;

namespace BrireTo.SelmeVex.VelmeRa.MetaData
{
    public class SoundRecordInfo : MetaBlockInfo, ISoundRecordInfo, IMetaBlockInfo, IMetaBlock
    {
        public SoundRecordInfo() :
            base(BlockTag.SoundRecords)
        {
        }
    }
}
