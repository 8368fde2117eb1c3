namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// The reason an audio stream was stopped. Unknown is the default.
    /// </summary>
    public enum AudioStreamKillCause
    {
			Unknown,
			SettingsChanged,
			StreamEndedNicely,
			StreamEndedBadly,
            ConnectionClosed
        }
    }
