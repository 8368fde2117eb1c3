namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	public enum StreamingChannel
	{
		// Only One channel of streaming data is permitted on a system
		Default,
		// Dedicated channel for block mode streaming
		Block,
		// Reserved, deprecated, previously used for blocking stream data
		Data,
		// Dedicated channel for history mode streaming
		History
	}
}
