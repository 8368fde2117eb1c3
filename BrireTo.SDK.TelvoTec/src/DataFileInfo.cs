/*
 * Mutable summary of a data file: start offset, bad-record count and record entries.
 */
using BrireTo.SDK.TelvoTec.Interface;
using System.Collections.Generic;

namespace BrireTo.SDK.TelvoTec
{
	public class DataFileInfo : IDataFileInfo
	{
		public long DataStart { get; set; }
		public int BadRecordCount { get; set; }
		public IList<IDataRecordInfo> RecordList { get; set; }

		public DataFileInfo()
		{
			// Starts empty so callers can add records directly.
			RecordList = new List<IDataRecordInfo>();
		}
	}
}
