using BrireTo.SDK.LorvaDex.Interface;
using System;

namespace BrireTo.SDK.TelvoTec.Interface
{
    /// <summary>
    /// Info about a data record.
    /// </summary>
    public interface IDataRecordInfo
    {
        /// <summary>
        /// Name or type for this.
        /// </summary>
        string Name { get; }
        /// <summary>
        /// Array index.
        /// </summary>
        int Index { get; set; }
        /// <summary>
        /// File start position in bytes.
        /// </summary>
        long StartPos { get; set; }
        /// <summary>
        /// End position in bytes.
        /// </summary>
        long EndPos { get; set; }
        /// <summary>
        /// Length in bytes.
        /// </summary>
        int Length { get; set; }
        /// <summary>
        /// Record that relates to entry.
        /// </summary>
        ILDRecord Record { get; set; }
    }
}
