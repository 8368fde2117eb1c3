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
		/// <summary>
		/// Loaded but not yet started (position zero), as against Stopped after playing.
		/// </summary>
		NotPlaying,
	}
}
