/*
 * One session log entry: time, 16-bit flags, count, record number and a LoggedData_t payload.
 */
using BrireTo.SelmeVex.VelmeRa.Core;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	public struct SessionLog_t
	{
		public int time;
		public ushort flags;
		public short count;
		public int recNum;
		public LoggedData_t data;
	};
}
