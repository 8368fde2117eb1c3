namespace BrireTo.SDK.LorvaDex.Interface
{
	/// <summary>
	/// Playback states for audio.
	/// </summary>
	public enum LDPlaybackState
	{
		Stopped,
		Playing,
		Paused,
	}
}
