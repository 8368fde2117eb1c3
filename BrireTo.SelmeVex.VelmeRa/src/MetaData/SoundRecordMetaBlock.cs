/*
 * Metadata block tagged SoundRecords that holds a list of SoundRecordInfo. The constructor sets
 * the tag and an empty list, and the setter replaces the whole list.
 */
using BrireTo.SelmeVex.VelmeRa.Interface;
using Newtonsoft.Json;
using System.Collections.Generic;
using BrireTo.SelmeVex.VelmeRa.Legacy;

namespace BrireTo.SelmeVex.VelmeRa.MetaData
{
    public class SoundRecordMetaBlock : IMetaBlock, ISoundRecordMetaBlock
    {
        private IList<SoundRecordInfo> _soundRecords;

        public BlockTag BlockTag { get; set; }

        public IList<SoundRecordInfo> SoundRecords
        {
            get => _soundRecords;
            set => _soundRecords = value;
        }

        public SoundRecordMetaBlock()
        {
            BlockTag = BlockTag.SoundRecords;
            SoundRecords = new List<SoundRecordInfo>();
        }
    }
}
