/*
 * Describes a marker: text content, worksheet with row and column, and a Unix timestamp in seconds
 * (uint) and milliseconds (ulong).
 */
namespace BrireTo.SDK.LorvaDex.Interface;

public interface IMarkerInfo
{
	public string Content { get; set; }
	public int Row { get; set; }
	public int Column { get; set; }
	public uint UnixTimeStamp { get; set; }
	public ulong UnixTimeStampMs { get; set; }
	public string Worksheet { get; set; }
}
