/*
 * Meta block holding a settable list of SoundRecordInfo beside its BlockTag.
 */
using System.Collections.Generic;
using BrireTo.SelmeVex.VelmeRa.MetaData;

namespace BrireTo.SelmeVex.VelmeRa.Interface
{
    public interface ISoundRecordMetaBlock : IMetaBlock
    {
        IList<SoundRecordInfo> SoundRecords { get; set; }
    }
}
