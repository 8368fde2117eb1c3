/*
 * Extends the IMetaBlock contract with a settable list of sound record entries.
 */
using System.Collections.Generic;
using BrireTo.SDK.LorvaDex.MetaData;

namespace BrireTo.SDK.LorvaDex.Interface;

public interface ISoundRecordMetaBlock : IMetaBlock
{
    IList<SoundRecordInfo> SoundRecords { get; set; }
}
