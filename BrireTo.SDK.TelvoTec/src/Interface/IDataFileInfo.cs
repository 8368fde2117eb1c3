using System.Collections.Generic;

namespace BrireTo.SDK.TelvoTec.Interface
{
    /// <summary>
    /// Data file info.
    /// </summary>
    /// <remarks>
    /// Binary data files consist of records.  This class contains start position of
    /// information start.
    /// </remarks>
    public interface IDataFileInfo
    {
        /// <summary>
        /// Start of data.
        /// </summary>
        /// <remarks>
        /// This is the start of the first data, in a broad sense, or usually the end
        /// of the header.
        /// </remarks>
        long DataStart { get; set; }
        /// <summary>
        /// Number of records that are damaged.
        /// </summary>
        /// <remarks>
        /// This is determined by the record parser, but not always computed.
        /// </remarks>
        int BadRecordCount { get; set; }
        /// <summary>
        /// Interval or individual record list.
        /// </summary>
        IList<IDataRecordInfo> RecordList { get; set; }
    }
}
