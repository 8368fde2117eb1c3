/*
 * Log entry holding int time, ushort flags, short count and int record number, followed by one
 * LoggedData_t.
 */
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy;

public struct SessionLog_t : ISupportByteArrayConversion
{
	public int time;

	public ushort flags;

	public short count;

	public int recNum;

	public LoggedData_t data;
}
