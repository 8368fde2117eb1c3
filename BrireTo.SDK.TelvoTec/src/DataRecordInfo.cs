/*
 * Describes one record's position and size within a data file, wrapping the ILDRecord it came
 * from.
 */
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.TelvoTec.Interface;
using System;

namespace BrireTo.SDK.TelvoTec
{
    public class DataRecordInfo : IDataRecordInfo
    {
        private string _name;
        public string Name
        {
            // Falls back to the record's DataFileName when no name was set, and yields null if
            // both are missing.
            get => _name ?? Record?.DataFileName;
            private set => _name = value;
        }
        public int Index { get; set; }
        public long StartPos { get; set; }
        public long EndPos { get; set; }
        public int Length { get; set; }

        public ILDRecord Record { get; set; }

        public DataRecordInfo(ILDRecord record)
        {
            Record = record;
        }
    }
}
